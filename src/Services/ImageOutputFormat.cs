using System.Drawing.Imaging;

namespace CysaLin.Services
{
    /// <summary>
    /// Encodings the image tools can write.
    /// </summary>
    internal enum ImageOutputFormat
    {
        Jpeg,
        Png,
        Bmp,
        Gif,
        Tiff
    }

    internal static class ImageOutputFormatExtensions
    {
        public static string Extension(this ImageOutputFormat format)
        {
            switch (format)
            {
                case ImageOutputFormat.Jpeg: return ".jpg";
                case ImageOutputFormat.Png: return ".png";
                case ImageOutputFormat.Bmp: return ".bmp";
                case ImageOutputFormat.Gif: return ".gif";
                default: return ".tif";
            }
        }

        public static ImageFormat ToImageFormat(this ImageOutputFormat format)
        {
            switch (format)
            {
                case ImageOutputFormat.Jpeg: return ImageFormat.Jpeg;
                case ImageOutputFormat.Png: return ImageFormat.Png;
                case ImageOutputFormat.Bmp: return ImageFormat.Bmp;
                case ImageOutputFormat.Gif: return ImageFormat.Gif;
                default: return ImageFormat.Tiff;
            }
        }

        /// <summary>
        /// The format of a file name's extension; an unknown one counts as PNG.
        /// </summary>
        public static ImageOutputFormat FromPath(string path)
        {
            switch ((System.IO.Path.GetExtension(path) ?? string.Empty).ToLowerInvariant())
            {
                case ".jpg": case ".jpeg": case ".jpe": case ".jfif": return ImageOutputFormat.Jpeg;
                case ".bmp": return ImageOutputFormat.Bmp;
                case ".gif": return ImageOutputFormat.Gif;
                case ".tif": case ".tiff": return ImageOutputFormat.Tiff;
                default: return ImageOutputFormat.Png;
            }
        }
    }
}
