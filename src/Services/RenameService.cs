using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace CysaLin.Services
{
    internal sealed class OriginalNameExpression
    {
        /// <summary>
        /// Defaults to "keep"; other mode strings are interpreted outside this class.
        /// </summary>
        public string Mode { get; set; } = "keep";
        public string FindText { get; set; } = string.Empty;
        public string ReplacementText { get; set; } = string.Empty;
    }

    internal sealed class RenameToken
    {
        public RenameTokenKind Kind { get; set; }
        public string Value { get; set; } = string.Empty;
        /// <summary>
        /// Start and Digits default to 1 and 3, so a counter token with no settings would start at
        /// 1 with width 3.
        /// </summary>
        public int Start { get; set; } = 1;
        public int Digits { get; set; } = 3;
        public string OriginalNameMode { get; set; } = "keep";
        public string FindText { get; set; } = string.Empty;
        public string ReplacementText { get; set; } = string.Empty;
        public List<OriginalNameExpression> OriginalNameExpressions { get; set; } = new List<OriginalNameExpression>();
    }

    internal sealed class RenameItem
    {
        public string Path { get; set; }
        public bool IsDirectory { get; set; }
        /// <summary>
        /// New items are selected by default.
        /// </summary>
        public bool Selected { get; set; } = true;
        public string ProposedName { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Trailing separators are trimmed so a directory path like "C:\a\b\" still yields "b".
        /// </summary>
        public string CurrentName { get { return System.IO.Path.GetFileName(Path.TrimEnd(System.IO.Path.DirectorySeparatorChar)); } }
        public string TypeKey
        {
            get
            {
                if (IsDirectory) return "文件夹";
                string extension = System.IO.Path.GetExtension(Path);
                // Files without an extension group under one label; others group by extension in
                // upper case, so "x.pdf" and "y.PDF" share "PDF".
                return string.IsNullOrWhiteSpace(extension) ? "无扩展名" : extension.TrimStart('.').ToUpperInvariant();
            }
        }
    }

    internal sealed class RenameRecord
    {
        public string OldPath { get; set; }
        public string NewPath { get; set; }
        public bool IsDirectory { get; set; }
    }

    internal sealed class RenameHistory
    {
        public DateTime CreatedAt { get; set; }
        public List<RenameRecord> Records { get; set; } = new List<RenameRecord>();
    }
}
