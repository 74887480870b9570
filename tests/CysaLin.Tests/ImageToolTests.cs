/*
 * Tests the image service's resize, convert, compress and watermark operations on pictures drawn
 * in memory and saved to a per-test folder. Outputs go to an "out" subfolder that the tests never
 * create, so each operation must create its output folder itself. Results are read back with
 * System.Drawing to check size, format, pixel format, file size and pixel colours. The last test
 * checks that a source is never overwritten and that unreadable input throws.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using CysaLin.Services;
using Xunit;

namespace CysaLin.Tests
{
    public class ImageToolTests
    {
        /// <summary>
        /// A new folder per test instance. xUnit builds one instance per test method, so the tests
        /// never share files.
        /// </summary>
        private readonly string folder = TestSupport.NewFolder();

        /// <summary>
        /// A colourful picture, so that compression has something to lose.
        /// </summary>
        private string Picture(string name, ImageFormat format, int width = 400, int height = 300)
        {
            var path = Path.Combine(folder, name);
            using (var bitmap = new Bitmap(width, height))
            {
                for (int x = 0; x < width; x++)
                    for (int y = 0; y < height; y++)
                        bitmap.SetPixel(x, y, Color.FromArgb((x * 7 + y) % 256, (y * 5 + x / 3) % 256, (x * y) % 256));
                bitmap.Save(path, format);
            }
            return path;
        }

        private string Out(string name)
        {
            return Path.Combine(folder, "out", name);
        }

        [Fact]
        public void ResizeFitsTheBoxKeepingTheAspectRatio()
        {
            var source = Picture("宽图.png", ImageFormat.Png);

            // A 400×300 source fits a 200×200 box as 200×150, because width is the limiting side.
            // A zero width lets only the height limit, so 300→60 scales by one fifth, giving
            // 80×60. A box larger than the source leaves it at 400×300, so images are not
            // enlarged. Both limits at zero are refused with ArgumentException.
            ImageService.Resize(source, Out("宽图.png"), 200, 200);
            ImageService.Resize(source, Out("只限高.png"), 0, 60);
            ImageService.Resize(source, Out("小图.png"), 1920, 1080);

            using (var image = Image.FromFile(Out("宽图.png"))) Assert.Equal(new Size(200, 150), image.Size);
            using (var image = Image.FromFile(Out("只限高.png"))) Assert.Equal(new Size(80, 60), image.Size);
            using (var image = Image.FromFile(Out("小图.png"))) Assert.Equal(new Size(400, 300), image.Size);
            Assert.Throws<ArgumentException>(() => ImageService.Resize(source, Out("无.png"), 0, 0));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(3)]
        [InlineData(4)]
        public void ConvertWritesTheChosenFormat(int index)
        {
            // The index is cast to the output-format enum. Its Extension and ToImageFormat
            // extension methods give the expected file suffix and GDI+ format for each chosen
            // value.
            var format = (ImageOutputFormat)index;
            var source = Picture("图.bmp", ImageFormat.Bmp);
            // OutputPath joins the output folder, the source name without extension, the suffix
            // and the new extension, as the final assert checks with "图_转换".
            var output = ImageService.OutputPath(source, Path.Combine(folder, "out"), "_转换", format.Extension());

            ImageService.Convert(source, output, format);

            // The written file must decode as the chosen format, compared through the format GUID.
            using (var image = Image.FromFile(output)) Assert.Equal(format.ToImageFormat().Guid, image.RawFormat.Guid);
            Assert.Equal("图_转换" + format.Extension(), Path.GetFileName(output));
        }

        [Fact]
        public void CompressMakesJpegAndPngSmallerAndPngAPalettePng()
        {
            var jpeg = Picture("照片.jpg", ImageFormat.Jpeg);
            var png = Picture("截图.png", ImageFormat.Png);
            // A flat background under shapes with smooth edges and a gradient: far more than 256 colours.
            var flat = Path.Combine(folder, "纯色底.png");
            using (var bitmap = new Bitmap(400, 300))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                using (var gradient = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 250, 400, 50), Color.Black, Color.Orange, 0f))
                {
                    graphics.Clear(Color.FromArgb(0xE8, 0xE8, 0xFF));
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    graphics.FillRectangle(Brushes.Red, 20, 20, 120, 80);
                    graphics.FillEllipse(Brushes.Blue, 200, 40, 150, 150);
                    graphics.FillRectangle(gradient, 0, 250, 400, 50);
                }
                bitmap.Save(flat, ImageFormat.Png);
            }

            // The same quality of 50 is used for the JPEG, the noisy PNG and the flat-background
            // PNG.
            ImageService.Compress(jpeg, Out("照片.jpg"), 50);
            ImageService.Compress(png, Out("截图.png"), 50);
            ImageService.Compress(flat, Out("纯色底.png"), 50);

            // The JPEG and the noisy PNG must both shrink, and the noisy PNG must come back as an
            // 8-bit palette image.
            Assert.True(new FileInfo(Out("照片.jpg")).Length < new FileInfo(jpeg).Length);
            Assert.True(new FileInfo(Out("截图.png")).Length < new FileInfo(png).Length);
            using (var image = Image.FromFile(Out("截图.png"))) Assert.Equal(PixelFormat.Format8bppIndexed, image.PixelFormat);
            // The flat-background PNG is checked only for colour. A corner pixel must stay within
            // 4 of the original background in each channel, so palette reduction must keep large
            // flat areas close to their colour.
            using (var image = new Bitmap(Out("纯色底.png")))
            {
                var background = image.GetPixel(5, 5);
                Assert.InRange(background.R, 0xE8 - 4, 0xE8 + 4);
                Assert.InRange(background.G, 0xE8 - 4, 0xE8 + 4);
                Assert.InRange(background.B, 0xFF - 4, 0xFF);
            }
        }

        [Fact]
        public void WatermarkDrawsTheTextAtThePositionAndLeavesTheRestAlone()
        {
            var source = Path.Combine(folder, "黑.png");
            // A black 480×320 source, so any bright pixel afterwards can only come from the drawn
            // watermark.
            using (var bitmap = new Bitmap(480, 320))
            {
                using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.Black);
                bitmap.Save(source, ImageFormat.Png);
            }

            ImageService.Watermark(source, Out("右下.png"), "WATERMARK", WatermarkPosition.BottomRight, 80);
            ImageService.Watermark(source, Out("左上.png"), "WATERMARK", WatermarkPosition.TopLeft, 80);

            // Scans a rectangle pixel by pixel and returns true at the first pixel whose red
            // channel exceeds 100, otherwise false.
            Func<string, Rectangle, bool> lit = (path, area) =>
            {
                using (var image = new Bitmap(path))
                    for (int x = area.Left; x < area.Right; x++)
                        for (int y = area.Top; y < area.Bottom; y++)
                            if (image.GetPixel(x, y).R > 100) return true;
                return false;
            };
            // The two rectangles are the top-left and bottom-right quarters. A bottom-right mark
            // must light only the second, and a top-left mark only the first.
            var topLeft = new Rectangle(0, 0, 240, 160);
            var bottomRight = new Rectangle(240, 160, 240, 160);
            Assert.True(lit(Out("右下.png"), bottomRight));
            Assert.False(lit(Out("右下.png"), topLeft));
            Assert.True(lit(Out("左上.png"), topLeft));
            Assert.False(lit(Out("左上.png"), bottomRight));
        }

        [Fact]
        public void TheSourceIsNeverWrittenOverAndABrokenImageFails()
        {
            var source = Picture("原图.png", ImageFormat.Png, 20, 20);
            var before = File.ReadAllBytes(source);
            var broken = Path.Combine(folder, "坏.jpg");
            File.WriteAllText(broken, "not an image");

            // Converting onto the source's own path throws IOException, and a text file named .jpg
            // makes Compress throw. The byte comparison shows the source survived untouched.
            Assert.Throws<IOException>(() => ImageService.Convert(source, source, ImageOutputFormat.Png));
            Assert.ThrowsAny<Exception>(() => ImageService.Compress(broken, Out("坏.jpg"), 50));
            Assert.Equal(before, File.ReadAllBytes(source));
        }
    }
}
