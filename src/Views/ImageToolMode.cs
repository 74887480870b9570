using System;
using System.Drawing.Imaging;
using System.Windows.Forms;
using CysaLin.Services;
using CysaLin.UI;

namespace CysaLin.Views
{
    /// <summary>
    /// Which operation the image tool view performs.
    /// </summary>
    internal enum ImageToolMode
    {
        Resize,
        Convert,
        Compress,
        Watermark
    }
}
