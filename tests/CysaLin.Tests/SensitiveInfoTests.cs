/*
 * Tests the metadata clean-up service and its page. Inspect reads a file into an item listing
 * named entries with a value and category, or a read-failure status. Remove writes cleaned copies
 * of the items into an output folder with the chosen categories stripped. Inputs are a DOCX
 * assembled as a zip of XML parts, a JPEG with one EXIF tag spliced in, and a PDF saved by
 * PDFsharp with document info set. The tests check that sources stay byte for byte, that only
 * chosen categories go, how copies are named, and that one unreadable file fails alone.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using CysaLin.Services;
using CysaLin.UI;
using CysaLin.Views;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace CysaLin.Tests
{
    public class SensitiveInfoTests
    {
        /// <summary>
        /// Four category flags combined, used by the second-run test so that the title in the copy
        /// is removed too.
        /// </summary>
        private const SensitiveInfoCategory Chosen = SensitiveInfoCategory.Identity | SensitiveInfoCategory.DeviceSoftware | SensitiveInfoCategory.Location | SensitiveInfoCategory.ContentProperties;

        /// <summary>
        /// Builds a minimal DOCX: a document part with an empty body, core properties with author,
        /// title and creation time, and app properties with application and company.
        /// </summary>
        private static string Docx(string folder)
        {
            var path = Path.Combine(folder, "报告.docx");
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                Write(archive, "word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body/></w:document>");
                Write(archive, "docProps/core.xml", "<cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:dcterms=\"http://purl.org/dc/terms/\"><dc:creator>张三</dc:creator><dc:title>季度报告</dc:title><dcterms:created>2024-01-02T03:04:05Z</dcterms:created></cp:coreProperties>");
                Write(archive, "docProps/app.xml", "<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/extended-properties\"><Application>Word</Application><Company>某公司</Company></Properties>");
            }
            return path;
        }

        private static void Write(ZipArchive archive, string name, string xml)
        {
            // UTF-8 without a byte-order mark, so each part starts directly with its XML.
            using (var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false))) writer.Write(xml);
        }

        /// <summary>
        /// A JPEG with an EXIF block holding only the Artist tag (0x013B); System.Drawing writes no
        /// EXIF of its own here.
        /// </summary>
        private static string JpegWithArtist(string folder, string artist)
        {
            byte[] jpeg;
            using (var bitmap = new Bitmap(8, 8))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Jpeg);
                jpeg = stream.ToArray();
            }
            // The tag value as ASCII text ending in a NUL, the form EXIF strings take.
            var text = Encoding.ASCII.GetBytes(artist + "\0");
            var tiff = new MemoryStream();
            var writer = new BinaryWriter(tiff);
            // Header bytes, then 8 as the offset of the first directory, which starts right after
            // the 8 bytes written so far.
            writer.Write(new byte[] { 0x49, 0x49, 0x2A, 0x00 });
            writer.Write(8);
            // One directory entry: tag, type 2 for ASCII, the value's byte count and offset 26
            // where the text is written. That offset is 8 header bytes, 2 for the entry count, 12
            // for the entry and 4 for the zero next-directory offset.
            writer.Write((short)1);
            writer.Write((short)0x013B);
            writer.Write((short)2);
            writer.Write(text.Length);
            writer.Write(26);
            writer.Write(0);
            writer.Write(text);
            var body = Encoding.ASCII.GetBytes("Exif\0\0").Concat(tiff.ToArray()).ToArray();
            // The segment length counts its own two length bytes plus the body but not the APP1
            // marker, and is written high byte first.
            int length = body.Length + 2;
            var segment = new byte[] { 0xFF, 0xE1, (byte)(length >> 8), (byte)length }.Concat(body);
            var path = Path.Combine(folder, "照片.jpg");
            // The EXIF segment goes after the JFIF one.
            int at = 4 + (jpeg[4] << 8 | jpeg[5]);
            File.WriteAllBytes(path, jpeg.Take(at).Concat(segment).Concat(jpeg.Skip(at)).ToArray());
            return path;
        }

        /// <summary>
        /// A one-page PDF whose document info has author, title and creating software set.
        /// </summary>
        private static string Pdf(string folder)
        {
            var path = Path.Combine(folder, "文档.pdf");
            using (var document = new PdfDocument())
            {
                document.AddPage();
                document.Info.Author = "李四";
                document.Info.Title = "计划书";
                document.Info.Creator = "Acme Writer";
                document.Save(path);
            }
            return path;
        }

        [Fact]
        public void CleanedCopiesLoseTheChosenCategoriesAndSourcesStay()
        {
            var folder = TestSupport.NewFolder();
            var output = Path.Combine(folder, "out");
            var sources = new[] { Docx(folder), JpegWithArtist(folder, "Wang Wu"), Pdf(folder) };
            // A read-only DOCX source checks that Remove still copies it and that the copy comes
            // out writable.
            File.SetAttributes(sources[0], FileAttributes.ReadOnly);
            var sourceBytes = sources.Select(File.ReadAllBytes).ToList();
            // Every source must be read without error before removal, and the DOCX author must be
            // listed under Identity.
            var items = sources.Select(SensitiveInfoService.Inspect).ToList();
            Assert.All(items, item => Assert.Null(item.Error));
            Assert.Contains(items[0].Entries, entry => entry.Name == "作者" && entry.Value == "张三" && entry.Category == SensitiveInfoCategory.Identity);
            // libgdiplus reads EXIF only through Image.FromFile, not the stream Inspect opens.
            using (var image = Image.FromFile(sources[1])) Assert.Contains(0x013B, image.PropertyIdList);
            Assert.Contains(items[2].Entries, entry => entry.Name == "作者" && entry.Value == "李四");

            // Removes two of the categories. The result lists errors, a success count and output
            // paths in input order.
            var result = SensitiveInfoService.Remove(items, SensitiveInfoCategory.Identity | SensitiveInfoCategory.DeviceSoftware, output);

            Assert.Empty(result.Errors);
            Assert.Equal(3, result.SuccessCount);
            // The sources match the bytes read before Remove, so nothing was written to them.
            Assert.Equal(sourceBytes, sources.Select(File.ReadAllBytes).ToList());
            // The copies are inspected with the same service, so the checks cover what Inspect can
            // still find in them.
            var cleaned = result.OutputFiles.Select(SensitiveInfoService.Inspect).ToList();
            // PDFsharp puts its own name in a PDF it saves, so the original software's is looked for.
            Assert.All(cleaned, item => Assert.DoesNotContain(item.Entries, entry => entry.Category == SensitiveInfoCategory.Identity || entry.Value.Contains("Acme")));
            // Only the chosen categories go: the title and the creation time stay.
            using (var image = Image.FromFile(result.OutputFiles[1])) Assert.DoesNotContain(0x013B, image.PropertyIdList);
            Assert.Contains(cleaned[0].Entries, entry => entry.Value == "季度报告");
            Assert.Contains(cleaned[0].Entries, entry => entry.Name == "文档创建时间");
            Assert.Contains(cleaned[2].Entries, entry => entry.Value == "计划书");
            Assert.Equal(new[] { "报告_已清理.docx", "照片_已清理.jpg", "文档_已清理.pdf" }, result.OutputFiles.Select(Path.GetFileName));
            // The copy of the read-only source can be rewritten.
            Assert.False(File.GetAttributes(result.OutputFiles[0]).HasFlag(FileAttributes.ReadOnly));
        }

        [Fact]
        public void TheFolderTypedOnThePageStaysWhenMoreFilesAreAdded()
        {
            var folder = TestSupport.NewFolder();
            var chosen = TestSupport.NewFolder();
            using (var view = new SensitiveInfoView(new AppSettings()))
            {
                // As a drop does; the page finishes its work through the message loop.
                void Add(string path)
                {
                    // AddPathsAsync is non-public, so reflection invokes it with a one-path array.
                    // Pumping DoEvents lets its continuations run on this thread until the task
                    // completes.
                    var adding = (Task)typeof(SensitiveInfoView).GetMethod("AddPathsAsync", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(view, new object[] { new[] { path } });
                    while (!adding.IsCompleted) Application.DoEvents();
                }
                Add(Docx(folder));
                // The first added file fills the output path with its own folder. The test then
                // types another folder, and the second add must keep it rather than reset it.
                Assert.Equal(folder, TestSupport.Find<PathField>(view).Single().Value);
                TestSupport.SetText(TestSupport.Find<PathField>(view).Single(), chosen);

                Add(Pdf(folder));

                Assert.Equal(chosen, TestSupport.Find<PathField>(view).Single().Value);
            }
        }

        [Fact]
        public void ASecondRunDoesNotOverwriteTheFirstCopyAndAnUnreadableFileFailsAlone()
        {
            var folder = TestSupport.NewFolder();
            var docx = Docx(folder);
            var broken = Path.Combine(folder, "坏.pdf");
            File.WriteAllText(broken, "not a pdf");
            var items = new[] { docx, broken }.Select(SensitiveInfoService.Inspect).ToList();
            // A text file named .pdf is inspected without throwing and comes back marked with the
            // read-failure status.
            Assert.Equal("读取失败", items[1].Status);

            // The first run writes "报告_已清理.docx" into the source folder itself. The second run,
            // with both items, must number its DOCX copy "(2)" instead of overwriting. It must
            // also report the broken PDF as its only error, prefixed by the file name, and write
            // no copy for it.
            SensitiveInfoService.Remove(items.Take(1), Chosen, folder);
            var second = SensitiveInfoService.Remove(items, Chosen, folder);

            Assert.Equal("报告_已清理 (2).docx", Path.GetFileName(second.OutputFiles.Single()));
            Assert.StartsWith("坏.pdf：", second.Errors.Single());
            Assert.False(File.Exists(Path.Combine(folder, "坏_已清理.pdf")));
            // Reading the copy's core properties shows the title is gone as well, because
            // ContentProperties is among the chosen flags.
            using (var archive = ZipFile.OpenRead(second.OutputFiles.Single()))
            using (var stream = archive.GetEntry("docProps/core.xml").Open())
                Assert.DoesNotContain("季度报告", XDocument.Load(stream).ToString());
        }
    }
}
