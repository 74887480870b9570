using System;
using System.Drawing.Imaging;
using System.IO.Compression;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfDocumentOpenMode = PdfSharp.Pdf.IO.PdfDocumentOpenMode;

namespace CysaLin.Services
{
    /// <summary>
    /// Flags; several categories can be combined in one value for removal.
    /// </summary>
    [Flags]
    internal enum SensitiveInfoCategory
    {
        /// <summary>
        /// Marks entries that are shown only and never removed.
        /// </summary>
        None = 0,
        Identity = 1 << 0,
        DeviceSoftware = 1 << 1,
        Location = 1 << 2,
        ContentProperties = 1 << 3,
        Time = 1 << 4
    }
}
