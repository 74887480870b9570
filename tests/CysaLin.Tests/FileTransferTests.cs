/*
 * Tests the LAN send session by acting as the receiver. A UDP probe carrying the six-digit code
 * goes to the discovery port, and the reply gives the HTTP port and an access token. The manifest
 * and each file are then fetched over HTTP with that token. A session answers only after Start and
 * stops answering on both channels once disposed. The second test checks that only one session at
 * a time can hold the discovery port.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using CysaLin.Services;
using CysaLin.Views;
using Xunit;

namespace CysaLin.Tests
{
    /// <summary>
    /// The test plays the receiving device, on 127.0.0.1 only.
    /// </summary>
    public class FileTransferTests
    {
        /// <summary>
        /// Sends one discovery datagram and returns the reply split on '|', or null when nothing
        /// arrives within 1.5 seconds. A wrong code or a stopped session shows up as null. The
        /// reply fields used are prefix, kind, code, the echoed "n42", port and token.
        /// </summary>
        private static string[] Probe(string code)
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                udp.Client.ReceiveTimeout = 1500;
                var probe = Encoding.UTF8.GetBytes("LLTB1|DISCOVER|" + code + "|n42");
                udp.Send(probe, probe.Length, new IPEndPoint(IPAddress.Loopback, LanTransferSession.DiscoveryPort));
                try
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    return Encoding.UTF8.GetString(udp.Receive(ref from)).Split('|');
                }
                catch (SocketException)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Fetches a path from the session's HTTP server. A range string becomes a Range header
        /// starting at that byte offset, which is used to test resuming. Error statuses surface
        /// from GetResponse as a WebException.
        /// </summary>
        private static byte[] Get(int port, string target, string range = null)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + target);
            if (range != null) request.AddRange(long.Parse(range));
            using (var response = request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        [Fact]
        public void AReceiverFindsTheSessionByCodeAndDownloadsEveryFile()
        {
            var folder = TestSupport.NewFolder();
            var one = Path.Combine(folder, "一.txt");
            File.WriteAllText(one, "第一个文件");
            var two = Path.Combine(folder, "two.bin");
            // 300000 bytes of a repeating pattern, large enough that a ranged read from offset
            // 100000 is a real partial download.
            File.WriteAllBytes(two, Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray());
            var album = Path.Combine(folder, "相册");
            Directory.CreateDirectory(Path.Combine(album, "子"));
            File.WriteAllText(Path.Combine(album, "子", "照片.jpg"), "jpeg");

            // The folder is walked so that its nested file becomes one entry whose relative path
            // starts with the folder's own name: "相册/子/照片.jpg".
            var files = FileTransferView.CollectFiles(new[] { one, two, album });
            long progressed = 0;
            using (var session = new LanTransferSession(files))
            {
                // Adds TotalBytes whenever a report shows a finished transfer. Interlocked is used
                // because the handler may run on a thread other than the test's.
                session.TransferProgressChanged += (sender, progress) => { if (progress.CompletedBytes == progress.TotalBytes) Interlocked.Add(ref progressed, progress.TotalBytes); };
                session.Start();
                Assert.Matches("^[0-9]{6}$", session.Code);

                // A code that differs from the session's must get no reply at all.
                Assert.Null(Probe(session.Code == "111111" ? "222222" : "111111"));
                var offer = Probe(session.Code);
                Assert.Equal(new[] { "LLTB1", "OFFER", session.Code, "n42" }, offer.Take(4));
                int port = int.Parse(offer[4]);
                string token = offer[5];

                var manifest = new JavaScriptSerializer().Deserialize<LanTransferManifest>(Encoding.UTF8.GetString(Get(port, "/manifest?token=" + token)));
                Assert.Equal(new[] { "一.txt", "two.bin", "相册/子/照片.jpg" }, manifest.Files.Select(file => file.RelativePath));
                Assert.Equal(new[] { new FileInfo(one).Length, 300000L, 4L }, manifest.Files.Select(file => file.Length));

                foreach (var item in manifest.Files)
                    Assert.Equal(File.ReadAllBytes(files.Single(file => file.Id == item.Id).SourcePath), Get(port, "/file/" + item.Id + "?token=" + token));
                // Resumes the second file from byte 100000; the body must be exactly the remaining
                // 200000 bytes.
                var resumed = Get(port, "/file/" + manifest.Files[1].Id + "?token=" + token, "100000");
                Assert.Equal(File.ReadAllBytes(two).Skip(100000), resumed);

                var forbidden = Assert.Throws<WebException>(() => Get(port, "/manifest?token=wrong"));
                Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)forbidden.Response).StatusCode);
                // Waits up to 2 seconds, because completion reports may arrive after the client
                // has read the response.
                SpinWait.SpinUntil(() => Interlocked.Read(ref progressed) >= session.TotalBytes, 2000);
                // Each full download adds its file's length once, and the ranged read of two.bin
                // adds a further 300000. Subtracting that must leave the session total. The
                // forbidden request adds nothing.
                Assert.Equal(session.TotalBytes, Interlocked.Read(ref progressed) - 300000);

                // Disposed inside the using block so the test can check that discovery and HTTP
                // both stop; the using disposes it again afterwards.
                session.Dispose();
                Assert.Null(Probe(session.Code));
                Assert.Throws<WebException>(() => Get(port, "/manifest?token=" + token));
            }
        }

        [Fact]
        public void ASecondSessionCannotStartWhileTheFirstHoldsThePortButCanOnceItIsFree()
        {
            var file = Path.Combine(TestSupport.NewFolder(), "a.txt");
            File.WriteAllText(file, "a");
            using (var first = new LanTransferSession(FileTransferView.CollectFiles(new[] { file })))
            using (var second = new LanTransferSession(FileTransferView.CollectFiles(new[] { file })))
            {
                first.Start();
                // The second Start fails with a socket error while the first session holds the
                // port, and the session is left not running.
                Assert.ThrowsAny<SocketException>(() => second.Start());
                Assert.False(second.IsRunning);

                // Once the port is free, the session that failed starts and answers.
                first.Dispose();
                second.Start();
                Assert.Equal(second.Code, Probe(second.Code)[2]);
            }
        }
    }
}
