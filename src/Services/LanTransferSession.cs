using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CysaLin.Services
{
    internal sealed class LanTransferSession : IDisposable
    {
        internal const int DiscoveryPort = 45127;
        private const string Protocol = "LLTB1";
        private readonly IReadOnlyList<LanTransferFile> files;
        private readonly Dictionary<string, LanTransferFile> fileMap;
        private CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        private TcpListener server;
        private UdpClient discovery;
        private bool disposed;

        public string Code { get; }
        public string Token { get; }
        public int Port { get; private set; }
        public bool IsRunning { get; private set; }
        public long TotalBytes { get { return files.Sum(file => file.Length); } }
        public event EventHandler<LanTransferProgress> TransferProgressChanged;

        public LanTransferSession(IReadOnlyList<LanTransferFile> files)
        {
            if (files == null || files.Count == 0) throw new ArgumentException("请先添加要发送的文件。", "files");
            this.files = files;
            fileMap = files.ToDictionary(file => file.Id, StringComparer.Ordinal);
            Code = CreateCode();
            Token = CreateToken();
        }

        public void Start()
        {
            if (disposed) throw new ObjectDisposedException("LanTransferSession");
            if (IsRunning) return;
            try
            {
                // Port 0 lets the system pick a free TCP port; the chosen port is read back and
                // announced in discovery replies.
                server = new TcpListener(IPAddress.Any, 0);
                server.Start();
                Port = ((IPEndPoint)server.LocalEndpoint).Port;
                discovery = new UdpClient(AddressFamily.InterNetwork);
                // Address reuse is turned off so a second session on this machine fails to bind
                // the discovery port instead of sharing it.
                discovery.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                discovery.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
                // Stop cancels the token for good, so a start after a stop or a failed start needs a fresh one.
                if (cancellation.IsCancellationRequested) cancellation = new CancellationTokenSource();
                IsRunning = true;
                _ = Task.Run(() => AcceptLoopAsync(cancellation.Token));
                _ = Task.Run(() => DiscoveryLoopAsync(cancellation.Token));
            }
            catch
            {
                // Any failure partway through closes whatever was already opened before the
                // exception is rethrown, so a failed start leaves no socket bound.
                Stop();
                throw;
            }
        }

        public void Stop()
        {
            // Stop runs during a failed Start and again from Dispose; repeated calls are tolerated
            // because every close is guarded.
            if (!IsRunning && disposed) return;
            IsRunning = false;
            try { cancellation.Cancel(); } catch { }
            try { discovery?.Close(); } catch { }
            try { server?.Stop(); } catch { }
        }

        private async Task DiscoveryLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested && IsRunning)
            {
                try
                {
                    var result = await discovery.ReceiveAsync().ConfigureAwait(false);
                    var text = Encoding.UTF8.GetString(result.Buffer);
                    var parts = text.Split('|');
                    // A probe must be exactly "LLTB1|DISCOVER|code|nonce" with an exact code
                    // match; anything else is dropped without a reply, so other traffic on the
                    // port is ignored.
                    if (parts.Length != 4 || parts[0] != Protocol || parts[1] != "DISCOVER" || !string.Equals(parts[2], Code, StringComparison.Ordinal)) continue;
                    var name = (Environment.MachineName ?? "Windows 设备").Replace("|", string.Empty);
                    // The fourth probe field is echoed back so a receiver can match this offer to
                    // its own query; the machine name goes last and has '|' stripped so it cannot
                    // add fields.
                    var response = string.Join("|", Protocol, "OFFER", Code, parts[3], Port, Token, name);
                    var bytes = Encoding.UTF8.GetBytes(response);
                    await discovery.SendAsync(bytes, bytes.Length, result.RemoteEndPoint).ConfigureAwait(false);
                }
                catch (ObjectDisposedException) { break; }
                catch (SocketException) { if (!IsRunning) break; }
                catch { if (!IsRunning) break; }
            }
        }

        private async Task AcceptLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested && IsRunning)
            {
                try
                {
                    var client = await server.AcceptTcpClientAsync().ConfigureAwait(false);
                    _ = Task.Run(() => HandleClientAsync(client, token));
                }
                catch (ObjectDisposedException) { break; }
                catch (SocketException) { if (!IsRunning) break; }
                catch { if (!IsRunning) break; }
            }
        }

        private async Task HandleClientAsync(TcpClient client, CancellationToken token)
        {
            using (client)
            {
                client.NoDelay = true;
                using (var stream = client.GetStream())
                {
                    try
                    {
                        var request = await ReadRequestAsync(stream, token).ConfigureAwait(false);
                        if (request == null) return;
                        string queryToken;
                        var path = SplitTarget(request.Target, out queryToken);
                        // Every route, the manifest included, requires the session token; a
                        // mismatch gets 403 before the path is examined.
                        if (!string.Equals(queryToken, Token, StringComparison.Ordinal))
                        {
                            await WriteTextResponseAsync(stream, 403, "Forbidden", "传输码已失效。", token).ConfigureAwait(false);
                            return;
                        }

                        if (string.Equals(path, "/manifest", StringComparison.OrdinalIgnoreCase))
                        {
                            var manifest = new LanTransferManifest
                            {
                                SenderName = Environment.MachineName,
                                FileCount = files.Count,
                                TotalBytes = TotalBytes,
                                Files = files.Select(file => new LanTransferManifestItem { Id = file.Id, RelativePath = file.RelativePath, Length = file.Length }).ToList()
                            };
                            var json = serializer.Serialize(manifest);
                            await WriteBytesResponseAsync(stream, 200, "OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json), token).ConfigureAwait(false);
                            return;
                        }

                        if (path.StartsWith("/file/", StringComparison.OrdinalIgnoreCase))
                        {
                            var id = Uri.UnescapeDataString(path.Substring("/file/".Length));
                            LanTransferFile file;
                            // The id must be one of the session's own files, and the source must
                            // still exist on disk at request time.
                            if (!fileMap.TryGetValue(id, out file) || !File.Exists(file.SourcePath))
                            {
                                await WriteTextResponseAsync(stream, 404, "Not Found", "文件不存在。", token).ConfigureAwait(false);
                                return;
                            }
                            await SendFileAsync(stream, file, request.Headers, token).ConfigureAwait(false);
                            return;
                        }

                        await WriteTextResponseAsync(stream, 404, "Not Found", "找不到请求内容。", token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { }
                    catch { }
                }
            }
        }

        private async Task SendFileAsync(NetworkStream output, LanTransferFile file, IDictionary<string, string> headers, CancellationToken token)
        {
            long start = 0;
            string range;
            if (headers.TryGetValue("Range", out range) && range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
            {
                long parsed;
                var first = range.Substring(6).Split('-')[0];
                // Only the first number of "bytes=N-..." is used; an end position is ignored, and
                // a start that is negative, unparsable or at or past the file length falls back to
                // sending the whole file.
                if (long.TryParse(first, out parsed) && parsed >= 0 && parsed < file.Length) start = parsed;
            }
            var length = file.Length - start;
            var status = start > 0 ? "206 Partial Content" : "200 OK";
            var fileName = Uri.EscapeDataString(Path.GetFileName(file.RelativePath));
            var header = new StringBuilder()
                .Append("HTTP/1.1 ").Append(status).Append("\r\n")
                .Append("Content-Type: application/octet-stream\r\n")
                .Append("Content-Length: ").Append(length).Append("\r\n")
                .Append("Content-Disposition: attachment; filename*=UTF-8''").Append(fileName).Append("\r\n")
                .Append("Accept-Ranges: bytes\r\n");
            // Content-Range is sent only for a resumed transfer; for example, a 1000-byte file
            // resumed at 400 gives "bytes 400-999/1000" with Content-Length 600.
            if (start > 0) header.Append("Content-Range: bytes ").Append(start).Append('-').Append(file.Length - 1).Append('/').Append(file.Length).Append("\r\n");
            header.Append("Connection: close\r\n\r\n");
            var headerBytes = Encoding.ASCII.GetBytes(header.ToString());
            await output.WriteAsync(headerBytes, 0, headerBytes.Length, token).ConfigureAwait(false);

            using (var input = new FileStream(file.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                input.Position = start;
                var buffer = new byte[128 * 1024];
                long sent = start;
                while (sent < file.Length)
                {
                    // Each read is capped at the bytes still owed, so the body never exceeds the
                    // Content-Length already sent even if the file grew after it was listed.
                    var count = await input.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, file.Length - sent), token).ConfigureAwait(false);
                    // If the file is shorter than its recorded length, the loop stops early and
                    // the connection closes with fewer bytes than promised.
                    if (count <= 0) break;
                    await output.WriteAsync(buffer, 0, count, token).ConfigureAwait(false);
                    sent += count;
                    // Progress is raised on a thread-pool thread after every chunk, with
                    // CompletedBytes counted from the start of the file rather than from the
                    // resume point.
                    if (TransferProgressChanged != null)
                        TransferProgressChanged(this, new LanTransferProgress { FileName = file.RelativePath, CompletedBytes = sent, TotalBytes = file.Length });
                }
            }
        }

        private static async Task<HttpRequest> ReadRequestAsync(NetworkStream stream, CancellationToken token)
        {
            var bytes = new List<byte>(1024);
            var one = new byte[1];
            // Reads one byte at a time so nothing after the blank line that ends the headers is
            // consumed; the header block is capped at 32 KB, and a longer one is parsed as it
            // stands.
            while (bytes.Count < 32 * 1024)
            {
                if (await stream.ReadAsync(one, 0, 1, token).ConfigureAwait(false) <= 0) return null;
                bytes.Add(one[0]);
                int count = bytes.Count;
                if (count >= 4 && bytes[count - 4] == 13 && bytes[count - 3] == 10 && bytes[count - 2] == 13 && bytes[count - 1] == 10) break;
            }
            var text = Encoding.ASCII.GetString(bytes.ToArray());
            var lines = text.Split(new[] { "\r\n" }, StringSplitOptions.None);
            var first = lines[0].Split(' ');
            // Only GET is served; any other method or a malformed request line makes the caller
            // close the connection without a response.
            if (first.Length < 2 || first[0] != "GET") return null;
            var request = new HttpRequest { Target = first[1] };
            for (int i = 1; i < lines.Length; i++)
            {
                var colon = lines[i].IndexOf(':');
                // A later header with the same name replaces an earlier one, and lines without a
                // colon, such as the request line, are skipped.
                if (colon > 0) request.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }
            return request;
        }

        private static string SplitTarget(string target, out string token)
        {
            token = string.Empty;
            var parts = (target ?? string.Empty).Split(new[] { '?' }, 2);
            if (parts.Length == 2)
            {
                foreach (var pair in parts[1].Split('&'))
                {
                    var item = pair.Split(new[] { '=' }, 2);
                    // When "token" appears more than once, the last value wins; a missing token
                    // leaves an empty string, which never matches the generated token.
                    if (item.Length == 2 && item[0] == "token") token = Uri.UnescapeDataString(item[1]);
                }
            }
            // The path is unescaped here and the file id is unescaped once more later, so an id
            // containing '%' sequences is decoded twice.
            return Uri.UnescapeDataString(parts[0]);
        }

        private static Task WriteTextResponseAsync(NetworkStream stream, int code, string status, string text, CancellationToken token)
        {
            return WriteBytesResponseAsync(stream, code, status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text ?? string.Empty), token);
        }

        private static async Task WriteBytesResponseAsync(NetworkStream stream, int code, string status, string contentType, byte[] data, CancellationToken token)
        {
            var header = Encoding.ASCII.GetBytes("HTTP/1.1 " + code + " " + status + "\r\nContent-Type: " + contentType + "\r\nContent-Length: " + data.Length + "\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(header, 0, header.Length, token).ConfigureAwait(false);
            await stream.WriteAsync(data, 0, data.Length, token).ConfigureAwait(false);
        }

        private static string CreateCode()
        {
            var bytes = new byte[4];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            // Maps any 32-bit value into 100000..999999, so the code always has six digits; for
            // example 1234567 % 900000 = 334567, plus 100000 gives 434567.
            var value = BitConverter.ToUInt32(bytes, 0) % 900000 + 100000;
            return value.ToString();
        }

        private static string CreateToken()
        {
            var bytes = new byte[24];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            // 24 random bytes become 48 lowercase hex characters, which the receiver sends back in
            // the query string and which is compared ordinally.
            return string.Concat(bytes.Select(value => value.ToString("x2")));
        }

        public void Dispose()
        {
            // Stop runs before the token source is disposed, because loops still running may read
            // its token until cancellation completes.
            if (disposed) return;
            Stop();
            disposed = true;
            cancellation.Dispose();
        }

        private sealed class HttpRequest
        {
            public string Target { get; set; }
            public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    internal sealed class LanTransferFile
    {
        public string Id { get; set; }
        public string SourcePath { get; set; }
        public string RelativePath { get; set; }
        public long Length { get; set; }
    }

    internal sealed class LanTransferProgress : EventArgs
    {
        public string FileName { get; set; }
        public long CompletedBytes { get; set; }
        public long TotalBytes { get; set; }
    }

    internal sealed class LanTransferManifest
    {
        public string SenderName { get; set; }
        public int FileCount { get; set; }
        public long TotalBytes { get; set; }
        public List<LanTransferManifestItem> Files { get; set; } = new List<LanTransferManifestItem>();
    }

    internal sealed class LanTransferManifestItem
    {
        public string Id { get; set; }
        public string RelativePath { get; set; }
        public long Length { get; set; }
    }
}
