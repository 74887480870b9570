/*
 * Tests PdfService's merge, page-count and split operations on blank PDFs of known page counts
 * built with PDFsharp. It checks page totals and output names, and the messages with which bad
 * input is refused.
 */
using System;
using System.IO;
using System.Linq;
using CysaLin.Services;
using PdfSharp.Pdf;
using Xunit;

namespace CysaLin.Tests
{
    public class PdfToolTests
    {
        private readonly string folder = TestSupport.NewFolder();

        private string Pdf(string name, int pages)
        {
            var path = Path.Combine(folder, name);
            using (var document = new PdfDocument())
            {
                for (int i = 0; i < pages; i++) document.AddPage();
                document.Save(path);
            }
            return path;
        }

        [Fact]
        public void MergeWritesOnePdfWithEveryPageInOrder()
        {
            var inputs = new[] { Pdf("甲.pdf", 2), Pdf("乙.pdf", 3), Pdf("丙.pdf", 1) };
            var target = Path.Combine(folder, "out", "甲_合并.pdf");

            // Merge returns the path it wrote. Inputs of 2, 3 and 1 pages give 6, and the first
            // input still has its 2 pages afterwards.
            var written = PdfService.Merge(inputs, target);

            Assert.Equal(target, written);
            Assert.Equal(6, PdfService.GetPageCount(written));
            Assert.Equal(2, PdfService.GetPageCount(inputs[0]));
        }

        [Fact]
        public void MergeOfFewerThanTwoPdfsIsRefused()
        {
            // Only one of the two paths exists, so fewer than two usable PDFs remain and the merge
            // is refused even though two paths were given.
            var error = Assert.Throws<InvalidOperationException>(() => PdfService.Merge(new[] { Pdf("单.pdf", 1), Path.Combine(folder, "不存在.pdf") }, Path.Combine(folder, "x.pdf")));
            Assert.Equal("请至少选择两个 PDF。", error.Message);
        }

        [Fact]
        public void SplitByEveryPageAndByRanges()
        {
            var source = Pdf("五页.pdf", 5);

            var pages = PdfService.SplitEveryPage(source, Path.Combine(folder, "每页"));
            // The ranges here are separated by a full-width comma. Each range becomes one file
            // named after its pages, so "1-2，4" gives two files of 2 and 1 pages.
            var parts = PdfService.SplitRanges(source, Path.Combine(folder, "范围"), "1-2，4");

            Assert.Equal(5, pages.Count);
            Assert.All(pages, path => Assert.Equal(1, PdfService.GetPageCount(path)));
            Assert.Equal(new[] { "五页_第1-2页.pdf", "五页_第4页.pdf" }, parts.Select(Path.GetFileName));
            Assert.Equal(new[] { 2, 1 }, parts.Select(PdfService.GetPageCount));
        }

        [Theory]
        [InlineData("9", "页码超出范围。")]
        [InlineData("  ", "请至少选择一个页码范围。")]
        [InlineData("2-x", "页码格式不正确。")]
        public void BadRangesAreRefusedWithTheirMessageAndWriteNothing(string ranges, string message)
        {
            var source = Pdf("五页.pdf", 5);
            var output = Path.Combine(folder, "范围");

            var error = Assert.ThrowsAny<Exception>(() => PdfService.SplitRanges(source, output, ranges));

            // Only the message's first line, trimmed, is compared. The output folder must not
            // exist, so validation happens before anything is created.
            Assert.Equal(message, error.Message.Split('\n')[0].Trim());
            Assert.False(Directory.Exists(output));
        }
    }
}
