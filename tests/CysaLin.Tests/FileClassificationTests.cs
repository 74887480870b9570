/*
 * Checks the two-step sorting service. BuildPlan reads a folder and gives one plan per top-level
 * file with its target category. Execute carries the plans out and returns moved and failed counts
 * with error texts. Each test builds its own folder of small files, so only the name or the write
 * time decides each category.
 */
using System;
using System.IO;
using System.Linq;
using CysaLin.Services;
using Xunit;

namespace CysaLin.Tests
{
    public class FileClassificationTests
    {
        /// <summary>
        /// Creates a fresh folder holding one file per given name, each file containing its own
        /// name as text.
        /// </summary>
        private static string Folder(params string[] names)
        {
            var root = TestSupport.NewFolder();
            foreach (var name in names) File.WriteAllText(Path.Combine(root, name), name);
            return root;
        }

        [Fact]
        public void ByTypeMovesEachTopLevelFileIntoItsCategoryFolder()
        {
            var root = Folder("a.MP4", "b.mp3", "c.jpeg", "d.pdf", "e.txt", "readme");
            Directory.CreateDirectory(Path.Combine(root, "子文件夹"));
            File.WriteAllText(Path.Combine(root, "子文件夹", "inner.mp4"), "x");

            // Six top-level files give six moves; the file inside the subfolder is not planned, as
            // the later check that it stays in place shows.
            var plans = FileClassificationService.BuildPlan(root, FileClassificationMode.ByType);
            var result = FileClassificationService.Execute(plans);

            Assert.Equal(6, result.Moved);
            Assert.Equal(0, result.Failed);
            Assert.True(File.Exists(Path.Combine(root, "视频", "a.MP4")));
            Assert.True(File.Exists(Path.Combine(root, "音频", "b.mp3")));
            Assert.True(File.Exists(Path.Combine(root, "图片", "c.jpeg")));
            Assert.True(File.Exists(Path.Combine(root, "PDF", "d.pdf")));
            Assert.True(File.Exists(Path.Combine(root, "其他", "e.txt")));
            Assert.True(File.Exists(Path.Combine(root, "其他", "readme")));
            Assert.True(File.Exists(Path.Combine(root, "子文件夹", "inner.mp4")));
            Assert.Empty(Directory.GetFiles(root));
        }

        [Fact]
        public void ExtensionAndDateCategoriesFollowTheNameAndLastWriteTime()
        {
            var root = Folder("x.pdf", "y.PDF", "z");
            // All three files share one write time, so each date mode yields exactly one category.
            // By extension, "x.pdf" and "y.PDF" share one category because case is ignored, and
            // "z" falls into the no-extension one.
            foreach (var file in Directory.GetFiles(root)) File.SetLastWriteTime(file, new DateTime(2024, 3, 9, 10, 0, 0));

            Func<FileClassificationMode, string[]> categories = mode => FileClassificationService.BuildPlan(root, mode).Select(plan => plan.Category).Distinct().ToArray();

            Assert.Equal(new[] { "PDF", "无扩展名" }, categories(FileClassificationMode.ByExtension));
            Assert.Equal(new[] { "2024-03-09" }, categories(FileClassificationMode.ByDay));
            Assert.Equal(new[] { "2024-03" }, categories(FileClassificationMode.ByMonth));
            Assert.Equal(new[] { "2024" }, categories(FileClassificationMode.ByYear));
        }

        [Fact]
        public void ATakenTargetIsNotOverwrittenAndCountsAsFailed()
        {
            var root = Folder("a.txt", "b.txt");
            Directory.CreateDirectory(Path.Combine(root, "其他"));
            File.WriteAllText(Path.Combine(root, "其他", "a.txt"), "older");

            // The target for "a.txt" is already taken, so that move fails without replacing the
            // older copy. "b.txt" still moves, so one failure does not stop the rest, and its
            // error text starts with the file name.
            var result = FileClassificationService.Execute(FileClassificationService.BuildPlan(root, FileClassificationMode.ByType));

            Assert.Equal(1, result.Moved);
            Assert.Equal(1, result.Failed);
            Assert.StartsWith("a.txt：", result.Errors.Single());
            Assert.Equal("older", File.ReadAllText(Path.Combine(root, "其他", "a.txt")));
            Assert.True(File.Exists(Path.Combine(root, "a.txt")));
        }
    }
}
