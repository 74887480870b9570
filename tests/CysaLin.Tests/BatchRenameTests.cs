/*
 * Tests RenameService against real files in a fresh folder from TestSupport.NewFolder. The File
 * helper creates a file, whose content is its own name, or a folder. It pins the last-write time
 * to one fixed moment so the Date token gives the same text on every run. Names lists what is on
 * disk in ordinal order for exact comparison. One test runs Preview, Apply and UndoLast in turn;
 * the other checks the error texts Preview assigns and that Apply skips an item that has one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CysaLin.Services;
using Xunit;

namespace CysaLin.Tests
{
    public class BatchRenameTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string folder = TestSupport.NewFolder();

        private RenameItem File(string name, bool directory = false)
        {
            var path = Path.Combine(folder, name);
            if (directory) Directory.CreateDirectory(path);
            else System.IO.File.WriteAllText(path, name);
            var time = new DateTime(2025, 6, 1, 8, 0, 0);
            if (directory) Directory.SetLastWriteTime(path, time);
            else System.IO.File.SetLastWriteTime(path, time);
            return new RenameItem { Path = path, IsDirectory = directory };
        }

        private string[] Names()
        {
            // Ordinal ordering keeps the expected arrays independent of culture.
            return Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void PatternRenamesTickedItemsOnDiskAndUndoBringsTheOldNamesBack()
        {
            var items = new List<RenameItem> { File("旅行 照片.jpg"), File("旅行 视频.MP4"), File("旅行 资料", true), File("不动.txt") };
            // The last item is unticked, so Apply must leave it alone.
            items[3].Selected = false;
            var tokens = new List<RenameToken>
            {
                new RenameToken { Kind = RenameTokenKind.OriginalName, OriginalNameMode = "replace", FindText = "旅行 ", ReplacementText = "trip-" },
                new RenameToken { Kind = RenameTokenKind.Separator, Value = "_" },
                new RenameToken { Kind = RenameTokenKind.Sequence, Start = 1, Digits = 3 },
                new RenameToken { Kind = RenameTokenKind.Text, Value = "_" },
                new RenameToken { Kind = RenameTokenKind.Date, Value = "yyyyMMdd" }
            };
            var before = Names();

            RenameService.Preview(items, tokens);
            // Preview still proposes a name for the unticked item and numbers it fourth. "旅行 "
            // becomes "trip-", the extension keeps its case and the folder gets none: "trip-" +
            // "照片" + "_" + "001" + "_" + date + ".jpg".
            Assert.Equal(new[] { "trip-照片_001_20250601.jpg", "trip-视频_002_20250601.MP4", "trip-资料_003_20250601", "不动_004_20250601.txt" }, items.Select(item => item.ProposedName));
            var failures = new List<string>();
            var history = RenameService.Apply(items, failures);

            Assert.Empty(failures);
            // Only the three ticked items are renamed and recorded.
            Assert.Equal(3, history.Records.Count);
            Assert.Equal(new[] { "trip-照片_001_20250601.jpg", "trip-视频_002_20250601.MP4", "trip-资料_003_20250601", "不动.txt" }, Names());
            Assert.True(RenameService.CanUndo);

            var restored = RenameService.UndoLast(failures);

            Assert.Empty(failures);
            Assert.Equal(3, restored.Count);
            Assert.Equal(before, Names());
            Assert.False(RenameService.CanUndo);
        }

        [Fact]
        public void NamesThatCannotBeUsedGetAnErrorAndAreNotRenamed()
        {
            var items = new List<RenameItem> { File("a.txt"), File("b.txt"), File("c.txt"), File("taken.doc"), File("d.doc") };
            RenameService.Preview(items, new List<RenameToken> { new RenameToken { Kind = RenameTokenKind.Text, Value = "same" } });
            // All three .txt files would become "same.txt", so each one is marked as a clash.
            Assert.All(items.Take(3), item => Assert.Equal("与其他项目的新名称相同", item.Error));

            items[1].Selected = items[2].Selected = false;
            RenameService.Preview(items, new List<RenameToken> { new RenameToken { Kind = RenameTokenKind.Text, Value = "same" } });
            // With the other two unticked, a.txt no longer clashes, so unticked items do not count
            // as duplicates.
            Assert.Null(items[0].Error);

            RenameService.Preview(items, new List<RenameToken> { new RenameToken { Kind = RenameTokenKind.Text, Value = "a/b" } });
            Assert.Equal("新名称含有不能用于文件名的字符", items[0].Error);
            RenameService.Preview(items, new List<RenameToken> { new RenameToken { Kind = RenameTokenKind.Text, Value = " " } });
            // A name made only of a space is reported as empty.
            Assert.Equal("新名称为空", items[0].Error);
            RenameService.Preview(items, new List<RenameToken> { new RenameToken { Kind = RenameTokenKind.Text, Value = "taken" } });
            // d.doc would become "taken.doc", which already exists on disk.
            Assert.Equal("已存在同名文件", items[4].Error);

            var failures = new List<string>();
            // Apply skips the item with an error, returns no records and leaves d.doc in place.
            Assert.Empty(RenameService.Apply(items.Skip(4).ToList(), failures).Records);
            Assert.True(System.IO.File.Exists(Path.Combine(folder, "d.doc")));
        }
    }
}
