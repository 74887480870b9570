using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace CysaLin.Services
{
    /// <summary>
    /// Where a watermark is placed on an image.
    /// </summary>
    internal enum WatermarkPosition
    {
        BottomRight,
        BottomLeft,
        TopRight,
        TopLeft,
        Center
    }
}
