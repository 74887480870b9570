using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace CysaLin.Services
{
    /// <summary>
    /// The image tools' work. Each method reads a source and writes a new file; the output must
    /// not be the source.
    /// </summary>
    internal static class ImageService
    {
        private const long DefaultJpegQuality = 92;

        /// <summary>
        /// The copy's path: the source's name with a suffix, in the output folder.
        /// </summary>
        public static string OutputPath(string source, string directory, string suffix, string extension)
        {
            return Path.Combine(directory, Path.GetFileNameWithoutExtension(source) + suffix + extension);
        }

        /// <summary>
        /// Scales down to fit within maxWidth × maxHeight, keeping the aspect ratio; a picture that
        /// already fits keeps its size. A limit of 0 or less means no limit on that side.
        /// </summary>
        public static void Resize(string source, string output, int maxWidth, int maxHeight)
        {
            if (maxWidth <= 0 && maxHeight <= 0) throw new ArgumentException("请填写宽度或高度。");
            using (var image = Load(source, output))
            {
                double scale = Math.Min(1, Math.Min(maxWidth > 0 ? (double)maxWidth / image.Width : double.MaxValue, maxHeight > 0 ? (double)maxHeight / image.Height : double.MaxValue));
                int width = Math.Max(1, (int)Math.Round(image.Width * scale)), height = Math.Max(1, (int)Math.Round(image.Height * scale));
                using (var resized = new Bitmap(width, height, PixelFormat.Format32bppArgb))
                {
                    using (var graphics = Graphics.FromImage(resized))
                    {
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        graphics.DrawImage(image, new Rectangle(0, 0, width, height));
                    }
                    Save(resized, output, ImageOutputFormatExtensions.FromPath(output), DefaultJpegQuality);
                }
            }
        }

        public static void Convert(string source, string output, ImageOutputFormat format)
        {
            using (var image = Load(source, output))
            using (var copy = Flatten(image, format))
                Save(copy, output, format, DefaultJpegQuality);
        }

        /// <summary>
        /// A JPEG is saved again at the given quality; a PNG becomes a 256-colour palette PNG.
        /// </summary>
        public static void Compress(string source, string output, long quality)
        {
            var format = ImageOutputFormatExtensions.FromPath(source);
            using (var image = Load(source, output))
            {
                if (format == ImageOutputFormat.Jpeg)
                {
                    Save(image, output, format, quality);
                    return;
                }
                using (var argb = new Bitmap(image))
                using (var indexed = ToPalette(argb))
                    indexed.Save(output, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Draws the text at the position, its size following the image's width; opacity runs from
        /// 0 to 100.
        /// </summary>
        public static void Watermark(string source, string output, string text, WatermarkPosition position, int opacity)
        {
            if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("请输入水印文字。");
            using (var image = Load(source, output))
            using (var canvas = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb))
            {
                using (var graphics = Graphics.FromImage(canvas))
                using (var font = new Font("Microsoft YaHei UI", Math.Max(8f, image.Width / 24f), FontStyle.Bold, GraphicsUnit.Pixel))
                {
                    graphics.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height));
                    graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    var size = graphics.MeasureString(text, font);
                    float margin = Math.Max(4f, image.Width / 40f);
                    float x = position == WatermarkPosition.BottomLeft || position == WatermarkPosition.TopLeft ? margin
                        : position == WatermarkPosition.Center ? (image.Width - size.Width) / 2 : image.Width - size.Width - margin;
                    float y = position == WatermarkPosition.TopLeft || position == WatermarkPosition.TopRight ? margin
                        : position == WatermarkPosition.Center ? (image.Height - size.Height) / 2 : image.Height - size.Height - margin;
                    int alpha = (int)Math.Round(255 * Math.Max(0, Math.Min(100, opacity)) / 100.0);
                    // A dark shadow under white text keeps it readable on light and dark pictures.
                    using (var shadow = new SolidBrush(Color.FromArgb(alpha / 2, Color.Black)))
                        graphics.DrawString(text, font, shadow, x + 2, y + 2);
                    using (var brush = new SolidBrush(Color.FromArgb(alpha, Color.White)))
                        graphics.DrawString(text, font, brush, x, y);
                }
                var format = ImageOutputFormatExtensions.FromPath(output);
                using (var flat = Flatten(canvas, format))
                    Save(flat, output, format, DefaultJpegQuality);
            }
        }

        private static Image Load(string source, string output)
        {
            if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(output), StringComparison.OrdinalIgnoreCase))
                throw new IOException("输出文件不能覆盖原图。");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)));
            // Read through memory, so the source file is not held open while the copy is written.
            return Image.FromStream(new MemoryStream(File.ReadAllBytes(source)));
        }

        /// <summary>
        /// JPEG, BMP and GIF (no partial transparency here) are drawn on white, so transparent parts
        /// don't turn black.
        /// </summary>
        private static Bitmap Flatten(Image image, ImageOutputFormat format)
        {
            var copy = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(copy))
            {
                if (format == ImageOutputFormat.Jpeg || format == ImageOutputFormat.Bmp || format == ImageOutputFormat.Gif) graphics.Clear(Color.White);
                graphics.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height));
            }
            return copy;
        }

        private static void Save(Image image, string output, ImageOutputFormat format, long quality)
        {
            if (format != ImageOutputFormat.Jpeg)
            {
                image.Save(output, format.ToImageFormat());
                return;
            }
            var encoder = ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == ImageFormat.Jpeg.Guid);
            using (var parameters = new EncoderParameters(1))
            {
                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, Math.Max(1, Math.Min(100, quality)));
                image.Save(output, encoder, parameters);
            }
        }

        /// <summary>
        /// An 8-bit palette copy: the image's own colours when there are fewer than 256 of them,
        /// otherwise the nearest of its 255 most frequent colours, counted with the low three bits
        /// of each channel dropped and each taken as the average of its pixels. Mostly transparent
        /// pixels take the one transparent entry.
        /// </summary>
        private static Bitmap ToPalette(Bitmap source)
        {
            int width = source.Width, height = source.Height;
            var pixels = new int[width * height];
            var data = source.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            for (int row = 0; row < height; row++) Marshal.Copy(data.Scan0 + row * data.Stride, pixels, row * width, width);
            source.UnlockBits(data);

            var distinct = pixels.Select(Opaque).Where(color => color != 0).Distinct().Take(256).ToList();
            List<int> colors;
            if (distinct.Count < 256)
                colors = distinct;
            else
            {
                var buckets = new Dictionary<int, long[]>();
                foreach (var pixel in pixels)
                {
                    int key = Opaque(pixel);
                    if (key == 0) continue;
                    if (!buckets.TryGetValue(key & 0xF8F8F8, out var sum)) buckets[key & 0xF8F8F8] = sum = new long[4];
                    sum[0] += (key >> 16) & 255;
                    sum[1] += (key >> 8) & 255;
                    sum[2] += key & 255;
                    sum[3]++;
                }
                colors = buckets.Values.OrderByDescending(sum => sum[3]).Take(255)
                    .Select(sum => Color.FromArgb((int)(sum[0] / sum[3]), (int)(sum[1] / sum[3]), (int)(sum[2] / sum[3])).ToArgb()).ToList();
            }
            int transparent = colors.Count;
            colors.Add(Color.Transparent.ToArgb());
            var lookup = new Dictionary<int, byte>();
            var indices = new byte[width * height];
            for (int i = 0; i < pixels.Length; i++)
            {
                int key = Opaque(pixels[i]);
                if (key == 0) { indices[i] = (byte)transparent; continue; }
                if (!lookup.TryGetValue(key, out var index)) lookup[key] = index = Nearest(colors, transparent, key);
                indices[i] = index;
            }

            var result = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
            var palette = result.Palette;
            for (int i = 0; i < palette.Entries.Length; i++) palette.Entries[i] = i < colors.Count ? Color.FromArgb(colors[i]) : Color.Black;
            result.Palette = palette;
            var target = result.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
            for (int row = 0; row < height; row++) Marshal.Copy(indices, row * width, target.Scan0 + row * target.Stride, width);
            result.UnlockBits(target);
            return result;
        }

        /// <summary>
        /// The pixel as an opaque colour, or 0 when it is mostly transparent.
        /// </summary>
        private static int Opaque(int argb)
        {
            return ((uint)argb >> 24) < 128 ? 0 : argb | unchecked((int)0xFF000000);
        }

        private static byte Nearest(List<int> colors, int count, int argb)
        {
            int best = 0, bestDistance = int.MaxValue;
            for (int i = 0; i < count; i++)
            {
                int dr = ((colors[i] >> 16) & 255) - ((argb >> 16) & 255), dg = ((colors[i] >> 8) & 255) - ((argb >> 8) & 255), db = (colors[i] & 255) - (argb & 255);
                int distance = dr * dr + dg * dg + db * db;
                if (distance < bestDistance) { bestDistance = distance; best = i; }
            }
            return (byte)best;
        }
    }
}
