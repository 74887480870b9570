using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CysaLin.Services
{
    internal sealed class FileMovePlan
    {
        public string SourcePath { get; set; }
        public string Category { get; set; }
        public string TargetPath { get; set; }
    }

    internal sealed class FileClassificationResult
    {
        public int Moved { get; set; }
        public int Failed { get; set; }
        public List<string> Errors { get; } = new List<string>();
    }

    /// <summary>
    /// Sorts the files that lie directly in a folder into category folders beside them.
    /// </summary>
    internal static class FileClassificationService
    {
        public static List<FileMovePlan> BuildPlan(string root, FileClassificationMode mode)
        {
            return Directory.EnumerateFiles(root)
                .OrderBy(path => path, StringComparer.CurrentCultureIgnoreCase)
                .Select(path =>
                {
                    string category = Category(path, mode);
                    return new FileMovePlan { SourcePath = path, Category = category, TargetPath = Path.Combine(root, category, Path.GetFileName(path)) };
                })
                .ToList();
        }

        /// <summary>
        /// A file whose target name is already taken is left where it is and counted as failed.
        /// </summary>
        public static FileClassificationResult Execute(IEnumerable<FileMovePlan> plans)
        {
            var result = new FileClassificationResult();
            foreach (var plan in plans ?? Enumerable.Empty<FileMovePlan>())
            {
                try
                {
                    if (File.Exists(plan.TargetPath) || Directory.Exists(plan.TargetPath))
                        throw new IOException("目标位置已有同名文件");
                    Directory.CreateDirectory(Path.GetDirectoryName(plan.TargetPath));
                    File.Move(plan.SourcePath, plan.TargetPath);
                    result.Moved++;
                }
                catch (Exception ex)
                {
                    result.Failed++;
                    result.Errors.Add(Path.GetFileName(plan.SourcePath) + "：" + ex.Message);
                }
            }
            return result;
        }

        private static string Category(string path, FileClassificationMode mode)
        {
            switch (mode)
            {
                case FileClassificationMode.ByExtension:
                    return new RenameItem { Path = path }.TypeKey;
                case FileClassificationMode.ByDay:
                    return File.GetLastWriteTime(path).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                case FileClassificationMode.ByMonth:
                    return File.GetLastWriteTime(path).ToString("yyyy-MM", CultureInfo.InvariantCulture);
                case FileClassificationMode.ByYear:
                    return File.GetLastWriteTime(path).ToString("yyyy", CultureInfo.InvariantCulture);
                default:
                    if (FileTypePolicy.IsAllowedFile(path, FileTypePolicy.VideoExtensions)) return "视频";
                    if (FileTypePolicy.IsAllowedFile(path, FileTypePolicy.AudioExtensions)) return "音频";
                    if (FileTypePolicy.IsAllowedFile(path, FileTypePolicy.ImageExtensions)) return "图片";
                    if (FileTypePolicy.IsAllowedFile(path, FileTypePolicy.PdfExtensions)) return "PDF";
                    return "其他";
            }
        }
    }
}
