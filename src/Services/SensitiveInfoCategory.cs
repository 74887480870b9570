using System;
using System.Collections.Generic;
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

    /// <summary>
    /// One file in the sensitive-information list, with what Inspect read from it.
    /// </summary>
    internal sealed class SensitiveFileItem
    {
        public string Path { get; set; }
        public string FormatName { get; set; }
        public string Status { get; set; }
        public string Error { get; set; }
        public bool Selected { get; set; } = true;
        public List<SensitiveInfoEntry> Entries { get; } = new List<SensitiveInfoEntry>();
        public string FileName { get { return System.IO.Path.GetFileName(Path); } }
    }

    internal sealed class SensitiveInfoEntry
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public SensitiveInfoCategory Category { get; set; }
    }

    internal sealed class SensitiveRemovalResult
    {
        public int SuccessCount { get; set; }
        public List<string> OutputFiles { get; } = new List<string>();
        public List<string> Errors { get; } = new List<string>();
    }
}
