/*
 * Holds the accepted media extensions and the matching open-file dialog filter strings, plus
 * helpers that filter paths by extension and pick default output indices. Array entries carry a
 * leading dot. NormalizeExtension adds a dot to any entry that lacks one, so comparisons with
 * Path.GetExtension work, and all comparisons ignore case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CysaLin.Services
{
    internal static class FileTypePolicy
    {
        /// <summary>
        /// Upper limit on the files ExistingAllowedFiles yields; any paths beyond it are dropped
        /// without notice.
        /// </summary>
        public const int MaxBatchFiles = 2000;

        public static readonly string[] VideoExtensions = { ".mp4", ".mkv", ".mov", ".avi", ".webm", ".m4v", ".ts", ".flv", ".wmv", ".mts", ".m2ts" };
        public static readonly string[] AudioExtensions = { ".mp3", ".m4a", ".aac", ".wav", ".flac", ".ogg", ".opus", ".wma", ".ape" };
        public static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".bmp", ".gif", ".tif", ".tiff" };
        public static readonly string[] JpegExtensions = { ".jpg", ".jpeg", ".jpe", ".jfif" };
        public static readonly string[] CompressibleImageExtensions = { ".jpg", ".jpeg", ".jpe", ".jfif", ".png" };
        public static readonly string[] PdfExtensions = { ".pdf" };

        /// <summary>
        /// Each filter uses "label|patterns" form, and its patterns repeat the arrays above, so
        /// adding an extension means editing both places.
        /// </summary>
        public const string VideoFilter = "视频文件|*.mp4;*.mkv;*.mov;*.avi;*.webm;*.m4v;*.ts;*.flv;*.wmv;*.mts;*.m2ts";
        public const string AudioFilter = "音频文件|*.mp3;*.m4a;*.aac;*.wav;*.flac;*.ogg;*.opus;*.wma;*.ape";
        public const string ImageFilter = "图片文件|*.jpg;*.jpeg;*.jpe;*.jfif;*.png;*.bmp;*.gif;*.tif;*.tiff";
        public const string JpegFilter = "JPG 图片|*.jpg;*.jpeg;*.jpe;*.jfif";
        public const string CompressibleImageFilter = "JPG 或 PNG 图片|*.jpg;*.jpeg;*.jpe;*.jfif;*.png";
        public const string PdfFilter = "PDF 文件|*.pdf";

        /// <summary>
        /// The file must exist. A null extension list allows nothing, and "mp4" and ".mp4" both
        /// match a .mp4 file.
        /// </summary>
        public static bool IsAllowedFile(string path, IEnumerable<string> allowedExtensions)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return false;
            }
            var extension = Path.GetExtension(path);
            return (allowedExtensions ?? Enumerable.Empty<string>())
                .Any(item => string.Equals(NormalizeExtension(item), extension, StringComparison.OrdinalIgnoreCase));
        }

        public static IEnumerable<string> ExistingAllowedFiles(IEnumerable<string> paths, IEnumerable<string> allowedExtensions)
        {
            // The query is lazy, so existence is checked when the caller enumerates it. Paths keep
            // their input order, duplicates are removed case-insensitively, and only the first
            // MaxBatchFiles remain.
            var allowed = new HashSet<string>((allowedExtensions ?? Enumerable.Empty<string>()).Select(NormalizeExtension), StringComparer.OrdinalIgnoreCase);
            return (paths ?? Enumerable.Empty<string>())
                .Where(File.Exists)
                .Where(path => allowed.Contains(Path.GetExtension(path)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaxBatchFiles);
        }

        public static int DefaultVideoOutputIndex(string sourcePath)
        {
            // Only .mp4 gives 1; every other extension, and a missing one, gives 0.
            string extension = (Path.GetExtension(sourcePath) ?? string.Empty).ToLowerInvariant();
            switch (extension)
            {
                case ".mp4": return 1;
                case ".mkv": return 0;
                case ".mov": return 0;
                case ".ts": return 0;
                default: return 0;
            }
        }

        public static int DefaultImageOutputIndex(IEnumerable<string> sourcePaths)
        {
            // Only a single shared extension changes the result. All JPEG-family files or all BMP
            // files give 1, while all PNG, mixed or empty input gives 0. E.g. a.jpg with b.jpeg is
            // two distinct extensions and gives 0.
            var extensions = (sourcePaths ?? Enumerable.Empty<string>())
                .Select(path => (Path.GetExtension(path) ?? string.Empty).ToLowerInvariant())
                .Where(item => item.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (extensions.Count == 1 && (extensions[0] == ".jpg" || extensions[0] == ".jpeg" || extensions[0] == ".jpe" || extensions[0] == ".jfif"))
            {
                return 1;
            }
            if (extensions.Count == 1 && extensions[0] == ".png")
            {
                return 0;
            }
            if (extensions.Count == 1 && extensions[0] == ".bmp")
            {
                return 1;
            }
            return 0;
        }

        private static string NormalizeExtension(string extension)
        {
            // Null or blank entries become an empty string, and anything without a leading dot
            // gets one, e.g. "png" becomes ".png".
            if (string.IsNullOrWhiteSpace(extension))
            {
                return string.Empty;
            }
            return extension[0] == '.' ? extension : "." + extension;
        }
    }
}
