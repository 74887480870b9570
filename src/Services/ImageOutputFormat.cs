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
}
