/*
 * Builds new names for files and folders from a list of tokens, renames them on disk and can move
 * the last batch back. Preview fills each item's ProposedName and Error, which Apply relies on.
 * Apply acts only on selected items with no Error and a changed name, and updates their Path. Each
 * Apply that renames anything overwrites one JSON history file in the settings directory, which
 * UndoLast reads, reverses and deletes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace CysaLin.Services
{
    /// <summary>
    /// Part compares Mode with "replace"; any other value, including the default "keep", leaves the
    /// name unchanged.
    /// </summary>
    internal sealed class OriginalNameExpression
    {
        public string Mode { get; set; } = "keep";
        public string FindText { get; set; } = string.Empty;
        public string ReplacementText { get; set; } = string.Empty;
    }

    /// <summary>
    /// Kind picks which fields Part reads: Start and Digits for a sequence, Value as a date format
    /// for a date or as literal text otherwise, and the name fields for the original name.
    /// OriginalNameMode, FindText and ReplacementText are used only when OriginalNameExpressions is
    /// null or empty.
    /// </summary>
    internal sealed class RenameToken
    {
        public RenameTokenKind Kind { get; set; }
        public string Value { get; set; } = string.Empty;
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
        public bool Selected { get; set; } = true;
        public string ProposedName { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// The trailing separator is trimmed first, so a folder path ending in one still gives the
        /// folder's own name.
        /// </summary>
        public string CurrentName { get { return System.IO.Path.GetFileName(Path.TrimEnd(System.IO.Path.DirectorySeparatorChar)); } }
        /// <summary>
        /// Returns the folder label for directories, a no-extension label when the extension is
        /// blank, or else the extension without its dot in upper case, so "a.pdf" gives "PDF".
        /// </summary>
        public string TypeKey
        {
            get
            {
                if (IsDirectory) return "文件夹";
                string extension = System.IO.Path.GetExtension(Path);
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

    /// <summary>
    /// Proposes new names from a pattern of tokens, renames on disk, and keeps the last batch as
    /// JSON beside the settings so that it can be undone.
    /// </summary>
    internal static class RenameService
    {
        /// <summary>
        /// This one file holds only the most recent batch.
        /// </summary>
        private static readonly string HistoryPath = Path.Combine(AppSettings.SettingsDirectory, "rename-history.json");

        /// <summary>
        /// Sets each item's ProposedName, and an Error where that name can't be used: empty,
        /// holding characters a file name can't, or taken by another selected item or by a file
        /// already there.
        /// </summary>
        public static void Preview(IList<RenameItem> items, IList<RenameToken> tokens)
        {
            // Both slashes are added so a proposed name containing either is flagged rather than
            // pointing into another folder.
            char[] invalid = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/' }).ToArray();
            for (int index = 0; index < items.Count; index++)
            {
                var item = items[index];
                // Files keep their current extension after the generated part, and folders use
                // their whole name as the stem; the extension is appended only when the generated
                // part is not empty.
                string extension = item.IsDirectory ? string.Empty : Path.GetExtension(item.CurrentName);
                string stem = item.IsDirectory ? item.CurrentName : Path.GetFileNameWithoutExtension(item.CurrentName);
                string name = string.Concat(tokens.Select(token => Part(token, item, stem, index)));
                item.ProposedName = name.Length == 0 ? string.Empty : name + extension;
                item.Error = null;
                // A name of only spaces counts as empty.
                if (name.Trim().Length == 0) item.Error = "新名称为空";
                else if (item.ProposedName.IndexOfAny(invalid) >= 0) item.Error = "新名称含有不能用于文件名的字符";
                else if (!string.Equals(item.ProposedName, item.CurrentName, StringComparison.OrdinalIgnoreCase) && Exists(NewPath(item)))
                    item.Error = "已存在同名文件";
            }
            // Only selected items that passed the checks above are compared, and every item in a
            // group sharing a target path, ignoring case, gets the error.
            foreach (var group in items.Where(item => item.Selected && item.Error == null)
                         .GroupBy(item => NewPath(item), StringComparer.OrdinalIgnoreCase).Where(group => group.Count() > 1))
                foreach (var item in group) item.Error = "与其他项目的新名称相同";
        }

        /// <summary>
        /// Renames the selected items that have no Error and saves what was done as the last
        /// batch; what fails is added to failures.
        /// </summary>
        public static RenameHistory Apply(IList<RenameItem> items, List<string> failures)
        {
            var history = new RenameHistory { CreatedAt = DateTime.Now };
            // This comparison is ordinal, so a change only in letter case is carried out while an
            // identical name is skipped.
            foreach (var item in items.Where(item => item.Selected && item.Error == null && !string.IsNullOrEmpty(item.ProposedName) && item.ProposedName != item.CurrentName))
            {
                string target = NewPath(item);
                try
                {
                    if (item.IsDirectory) Directory.Move(item.Path, target);
                    else File.Move(item.Path, target);
                    history.Records.Add(new RenameRecord { OldPath = item.Path, NewPath = target, IsDirectory = item.IsDirectory });
                    // Path changes only after a successful move, so the item keeps pointing at
                    // where it actually is.
                    item.Path = target;
                }
                catch (Exception ex)
                {
                    failures.Add(item.CurrentName + "：" + ex.Message);
                }
            }
            // A batch with no successful rename leaves the previous history file in place, so undo
            // still refers to the earlier batch.
            if (history.Records.Count > 0)
            {
                Directory.CreateDirectory(AppSettings.SettingsDirectory);
                File.WriteAllText(HistoryPath, new JavaScriptSerializer().Serialize(history));
            }
            return history;
        }

        public static bool CanUndo
        {
            get { return File.Exists(HistoryPath); }
        }

        /// <summary>
        /// Moves every item of the saved last batch back, newest rename first; returns the
        /// records put back. The batch is forgotten afterwards.
        /// </summary>
        public static List<RenameRecord> UndoLast(List<string> failures)
        {
            var restored = new List<RenameRecord>();
            if (!File.Exists(HistoryPath)) return restored;
            var history = new JavaScriptSerializer().Deserialize<RenameHistory>(File.ReadAllText(HistoryPath));
            foreach (var record in Enumerable.Reverse(history.Records))
            {
                try
                {
                    // A move back is refused when a file or folder already sits at the old path.
                    // The failure is reported under the item's current name, and the remaining
                    // records are still tried.
                    if (Exists(record.OldPath)) throw new IOException("原名称已被占用");
                    if (record.IsDirectory) Directory.Move(record.NewPath, record.OldPath);
                    else File.Move(record.NewPath, record.OldPath);
                    restored.Add(record);
                }
                catch (Exception ex)
                {
                    failures.Add(Path.GetFileName(record.NewPath) + "：" + ex.Message);
                }
            }
            File.Delete(HistoryPath);
            return restored;
        }

        /// <summary>
        /// Returns the text one token contributes for the item at position index.
        /// </summary>
        private static string Part(RenameToken token, RenameItem item, string stem, int index)
        {
            switch (token.Kind)
            {
                case RenameTokenKind.OriginalName:
                    // Expressions apply in order, each replacing every ordinal, case-sensitive
                    // match in the previous result; stem "a_b_a" with "a"→"x" then "x_"→"y" gives
                    // "yb_x".
                    var expressions = token.OriginalNameExpressions != null && token.OriginalNameExpressions.Count > 0
                        ? token.OriginalNameExpressions
                        : new List<OriginalNameExpression> { new OriginalNameExpression { Mode = token.OriginalNameMode, FindText = token.FindText, ReplacementText = token.ReplacementText } };
                    foreach (var expression in expressions)
                        if (expression.Mode == "replace" && !string.IsNullOrEmpty(expression.FindText))
                            stem = stem.Replace(expression.FindText, expression.ReplacementText ?? string.Empty);
                    return stem;
                case RenameTokenKind.Sequence:
                    // Digits below 1 count as 1, and padding adds zeros but never truncates: Start
                    // 98, index 3 and Digits 2 give "101".
                    return (token.Start + index).ToString("D" + Math.Max(1, token.Digits), CultureInfo.InvariantCulture);
                case RenameTokenKind.Date:
                    var time = item.IsDirectory ? Directory.GetLastWriteTime(item.Path) : File.GetLastWriteTime(item.Path);
                    // Uses Value as the format, or "yyyyMMdd" when it is blank, under the
                    // invariant culture.
                    return time.ToString(string.IsNullOrWhiteSpace(token.Value) ? "yyyyMMdd" : token.Value, CultureInfo.InvariantCulture);
                default:
                    // Literal text, with null treated as empty.
                    return token.Value ?? string.Empty;
            }
        }

        private static string NewPath(RenameItem item)
        {
            // The target stays in the item's current folder; only the last path segment changes.
            return Path.Combine(Path.GetDirectoryName(item.Path.TrimEnd(Path.DirectorySeparatorChar)), item.ProposedName);
        }

        private static bool Exists(string path)
        {
            // A name counts as taken whether a file or a folder holds it.
            return File.Exists(path) || Directory.Exists(path);
        }
    }
}
