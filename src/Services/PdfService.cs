/*
 * Merges and splits PDF files through PdfSharp, working with page ranges that are 1-based and
 * inclusive. Both merge overloads reach the range-based Merge. It checks each source's ranges
 * against that file's page count and copies the pages into a new document. It saves the result to
 * a hidden temporary file beside the target, then moves or replaces the target with it. The split
 * methods open the input once, turn a page count, range text or range list into checked ranges,
 * and hand them to SplitInternal, which writes one new file per range. ParseRanges and
 * NormalizeRanges are public and can check ranges against a page count on their own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace CysaLin.Services
{
    internal static class PdfService
    {
        public static int GetPageCount(string path)
        {
            // Opens the file only to read its count and disposes it at once, so a caller that
            // copies pages opens the file again.
            using (PdfDocument document = PdfReader.Open(path, PdfDocumentOpenMode.Import))
            {
                return document.PageCount;
            }
        }

        /// <summary>
        /// Merges whole files in list order. Paths that don't exist are dropped without error, and
        /// each remaining file gets one range from page 1 to its last page. Each file is therefore
        /// opened here for its count and again while merging. If fewer than two files remain, the
        /// other overload throws InvalidOperationException.
        /// </summary>
        public static string Merge(IList<string> inputFiles, string outputPath)
        {
            IList<PdfMergeSource> sources = (inputFiles ?? new List<string>())
                .Where(File.Exists)
                .Select(path => new PdfMergeSource
                {
                    Path = path,
                    Ranges = new List<PdfPageRange> { new PdfPageRange { Start = 1, End = GetPageCount(path) } }
                })
                .ToList();
            return Merge(sources, outputPath);
        }

        public static string Merge(IList<PdfMergeSource> inputSources, string outputPath)
        {
            // Null sources and sources whose file is missing are dropped before the count check,
            // so a list naming three files of which two are missing still fails.
            List<PdfMergeSource> sources = (inputSources ?? new List<PdfMergeSource>()).Where(source => source != null && File.Exists(source.Path)).ToList();
            if (sources.Count < 2)
            {
                throw new InvalidOperationException("请至少选择两个 PDF。");
            }

            // The full path gives a directory even for a bare file name such as "out.pdf", which
            // resolves against the current directory; a path such as a drive root has no directory
            // and throws.
            outputPath = Path.GetFullPath(outputPath);
            string outputDirectory = Path.GetDirectoryName(outputPath);
            if (string.IsNullOrWhiteSpace(outputDirectory))
            {
                throw new InvalidOperationException("无法确定输出文件夹。");
            }
            Directory.CreateDirectory(outputDirectory);
            // The temporary file sits in the output directory, named with a leading dot, the
            // target's file name and a new GUID for each call. Keeping it on the same volume as
            // the target is what File.Replace needs.
            string temporaryOutput = Path.Combine(outputDirectory, "." + Path.GetFileName(outputPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");

            try
            {
                using (PdfDocument merged = new PdfDocument())
                {
                    foreach (PdfMergeSource source in sources)
                    {
                        // PdfSharp only lets pages be added to another document from a document
                        // opened in Import mode.
                        using (PdfDocument input = PdfReader.Open(source.Path, PdfDocumentOpenMode.Import))
                        {
                            // preserveOrder is true, so pages go in the order the caller listed
                            // the ranges, and overlapping ranges copy a page more than once;
                            // ranges 3-4 then 1-3 give pages 3, 4, 1, 2, 3.
                            foreach (PdfPageRange range in NormalizeRanges(source.Ranges, input.PageCount, true))
                            {
                                for (int page = range.Start; page <= range.End; page++)
                                {
                                    // Pages is indexed from zero while ranges are 1-based.
                                    merged.AddPage(input.Pages[page - 1]);
                                }
                            }
                        }
                    }

                    if (merged.PageCount == 0)
                    {
                        throw new InvalidOperationException("没有可合并的页面。");
                    }
                    // Saving goes to the temporary file, so a failure here leaves any existing
                    // file at outputPath untouched.
                    merged.Save(temporaryOutput);
                }

                ReplaceOutput(temporaryOutput, outputPath);
                return outputPath;
            }
            finally
            {
                // After a successful move or replace the temporary file is already gone and this
                // does nothing; after a failure it removes the partial file, and TryDelete
                // swallows its own errors so the original exception is the one that propagates.
                TryDelete(temporaryOutput);
            }
        }

        public static List<string> SplitEveryPage(string inputPath, string outputDirectory)
        {
            using (PdfDocument input = PdfReader.Open(inputPath, PdfDocumentOpenMode.Import))
            {
                // A document reporting zero pages gives an empty list, so no files are written and
                // an empty list is returned.
                List<PdfPageRange> ranges = Enumerable.Range(1, input.PageCount)
                    .Select(page => new PdfPageRange { Start = page, End = page })
                    .ToList();
                return SplitInternal(input, inputPath, outputDirectory, ranges);
            }
        }

        public static List<string> SplitRanges(string inputPath, string outputDirectory, string rangeText)
        {
            using (PdfDocument input = PdfReader.Open(inputPath, PdfDocumentOpenMode.Import))
            {
                // ParseRanges sorts the parsed ranges, so the output files follow page order
                // whatever order the text gave.
                List<PdfPageRange> ranges = ParseRanges(rangeText, input.PageCount);
                return SplitInternal(input, inputPath, outputDirectory, ranges);
            }
        }

        public static List<string> SplitRanges(string inputPath, string outputDirectory, IList<PdfPageRange> ranges)
        {
            using (PdfDocument input = PdfReader.Open(inputPath, PdfDocumentOpenMode.Import))
            {
                // Unlike the text overload, this keeps the caller's order; it throws
                // FormatException when no non-null range is given.
                List<PdfPageRange> normalized = NormalizeRanges(ranges, input.PageCount, true);
                return SplitInternal(input, inputPath, outputDirectory, normalized);
            }
        }

        /// <summary>
        /// Splits on ASCII or full-width commas and semicolons, reads each part as one page or
        /// start-dash-end, then checks and sorts. Example: "5, 1-3; 2" with pageCount 10 gives 5-5,
        /// 1-3, 2-2, returned as 1-3, 2-2, 5-5. Overlaps are kept, and "3-1", "0" or "11" throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static List<PdfPageRange> ParseRanges(string text, int pageCount)
        {
            if (pageCount < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(pageCount));
            }

            List<PdfPageRange> ranges = new List<PdfPageRange>();
            string[] parts = (text ?? string.Empty).Split(new[] { ',', '，', ';', '；' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string rawPart in parts)
            {
                string part = rawPart.Trim();
                if (part.Length == 0)
                {
                    continue;
                }
                // A hyphen is looked for first, the em dash only when there is none, and only the
                // first dash splits. So "1-2-3" fails because its end "2-3" doesn't parse, and
                // "-3" fails because its start is empty.
                int dash = part.IndexOf('-');
                if (dash < 0)
                {
                    dash = part.IndexOf('—');
                }
                int start;
                int end;
                if (dash < 0)
                {
                    if (!int.TryParse(part, out start))
                    {
                        throw new FormatException("页码格式不正确。");
                    }
                    end = start;
                }
                else if (!int.TryParse(part.Substring(0, dash).Trim(), out start) || !int.TryParse(part.Substring(dash + 1).Trim(), out end))
                {
                    throw new FormatException("页码格式不正确。");
                }
                ranges.Add(new PdfPageRange { Start = start, End = end });
            }

            return NormalizeRanges(ranges, pageCount, false);
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for any range outside 1..pageCount or with End before
        /// Start, and skips null entries. The rest are copied, so later changes to the caller's
        /// objects don't alter the result. With preserveOrder false the copies are sorted by Start,
        /// then End; duplicates are never merged or removed.
        /// </summary>
        public static List<PdfPageRange> NormalizeRanges(IList<PdfPageRange> ranges, int pageCount, bool preserveOrder)
        {
            if (pageCount < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(pageCount));
            }
            List<PdfPageRange> normalized = new List<PdfPageRange>();
            foreach (PdfPageRange range in ranges ?? new List<PdfPageRange>())
            {
                if (range == null)
                {
                    continue;
                }
                if (range.Start < 1 || range.End < range.Start || range.End > pageCount)
                {
                    throw new ArgumentOutOfRangeException(nameof(ranges), "页码超出范围。");
                }
                normalized.Add(range.Clone());
            }
            // Null or all-null input arrives here empty and throws FormatException.
            if (normalized.Count == 0)
            {
                throw new FormatException("请至少选择一个页码范围。");
            }
            if (!preserveOrder)
            {
                normalized = normalized.OrderBy(range => range.Start).ThenBy(range => range.End).ToList();
            }
            return normalized;
        }

        /// <summary>
        /// Ranges are not checked here, so callers pass ranges already valid for input. Each range
        /// becomes its own file named from the input's base name plus a page or span suffix; range
        /// 2-4 of "report.pdf" gives "report_第2-4页.pdf". UniquePath picks a numbered variant
        /// instead of overwriting an existing file. The returned paths are the files written, in
        /// range order.
        /// </summary>
        private static List<string> SplitInternal(PdfDocument input, string inputPath, string outputDirectory, IList<PdfPageRange> ranges)
        {
            outputDirectory = Path.GetFullPath(outputDirectory);
            Directory.CreateDirectory(outputDirectory);
            List<string> results = new List<string>();
            string baseName = Path.GetFileNameWithoutExtension(inputPath);
            foreach (PdfPageRange range in ranges)
            {
                string suffix = range.Start == range.End
                    ? "_第" + range.Start + "页"
                    : "_第" + range.Start + "-" + range.End + "页";
                string output = UniquePath(Path.Combine(outputDirectory, baseName + suffix + ".pdf"));
                using (PdfDocument split = new PdfDocument())
                {
                    for (int page = range.Start; page <= range.End; page++)
                    {
                        split.AddPage(input.Pages[page - 1]);
                    }
                    split.Save(output);
                }
                results.Add(output);
            }
            return results;
        }

        /// <summary>
        /// With no file at outputPath the temporary file is simply moved there. Otherwise
        /// File.Replace swaps it in, keeping the old target at a .bak path that is deleted
        /// afterwards. The true argument tells Replace to ignore metadata merge errors.
        /// </summary>
        private static void ReplaceOutput(string temporaryPath, string outputPath)
        {
            if (!File.Exists(outputPath))
            {
                File.Move(temporaryPath, outputPath);
                return;
            }
            string backupPath = temporaryPath + ".bak";
            try
            {
                File.Replace(temporaryPath, outputPath, backupPath, true);
            }
            finally
            {
                TryDelete(backupPath);
            }
        }

        /// <summary>
        /// Returns the path unchanged if no file has it, else tries "name (1).ext", "name (2).ext"
        /// and so on up to 99999, throwing IOException if all are taken.
        /// </summary>
        private static string UniquePath(string path)
        {
            if (!File.Exists(path))
            {
                return path;
            }
            string directory = Path.GetDirectoryName(path) ?? string.Empty;
            string baseName = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            for (int i = 1; i < 100000; i++)
            {
                string candidate = Path.Combine(directory, baseName + " (" + i + ")" + extension);
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
            }
            throw new IOException("无法生成可用的输出文件名。");
        }

        /// <summary>
        /// Ignores blank paths and any exception from the check or delete, so it can run in finally
        /// blocks without replacing an exception already in flight.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Pages Start to End, both 1-based and inclusive.
    /// </summary>
    internal sealed class PdfPageRange
    {
        public int Start { get; set; }
        public int End { get; set; }

        /// <summary>
        /// NormalizeRanges stores copies made here, so a checked list never shares instances with
        /// its input.
        /// </summary>
        public PdfPageRange Clone()
        {
            return new PdfPageRange { Start = Start, End = End };
        }
    }

    /// <summary>
    /// One merge input: the file and the ranges of its pages, in the order they are added to the
    /// merged document.
    /// </summary>
    internal sealed class PdfMergeSource
    {
        public string Path { get; set; }
        public List<PdfPageRange> Ranges { get; set; } = new List<PdfPageRange>();
    }
}
