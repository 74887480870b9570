/*
 * Drives the folder-creation page through its controls: a target path and a multi-line list of
 * names go in. The test then reads back the create button's label and enabled state, the error
 * label and the folders on disk. The first case shows how the list is cleaned up before creation;
 * the second shows which names block it.
 */
using System.IO;
using System.Linq;
using CysaLin.Services;
using CysaLin.UI;
using CysaLin.Views;
using Xunit;

namespace CysaLin.Tests
{
    public class CreateFoldersTests
    {
        [Fact]
        public void CreatesEachListedFolderOnceAndSkipsExistingOnes()
        {
            var root = TestSupport.NewFolder();
            Directory.CreateDirectory(Path.Combine(root, "已有"));
            using (var view = new CreateFoldersView(new AppSettings { OpenFolderAfterCompletion = false }))
            {
                TestSupport.SetText(TestSupport.Find<PathField>(view).Single(), root);
                // Five lines give three new folders. The blank line is dropped and "  项目 B " is
                // trimmed. "项目 a" counts as a duplicate of "项目 A", so case is ignored. "已有"
                // already exists on disk.
                TestSupport.SetText(TestSupport.Find<MultiLineTextField>(view).Single(), "项目 A\r\n  项目 B \r\n\r\n项目 a\r\n已有");
                var button = TestSupport.Find<UiButton>(view).Single(item => item.Text.StartsWith("创建"));
                Assert.Equal("创建 3 个文件夹", button.Text);

                TestSupport.Click(button);

                Assert.Equal(new[] { "已有", "项目 A", "项目 B" }, Directory.GetDirectories(root).Select(Path.GetFileName).OrderBy(name => name));
            }
        }

        [Theory]
        [InlineData("con.txt")]
        [InlineData("COM1")]
        [InlineData("末尾点.")]
        [InlineData("a/b")]
        public void InvalidNamesDisableCreation(string name)
        {
            using (var view = new CreateFoldersView(new AppSettings()))
            {
                TestSupport.SetText(TestSupport.Find<MultiLineTextField>(view).Single(), "好名字\n" + name);
                Assert.False(TestSupport.Find<UiButton>(view).Single(item => item.Text.StartsWith("创建")).Enabled);
                Assert.Contains(TestSupport.Find<System.Windows.Forms.Label>(view), label => label.Text == "文件夹名称无效：" + name);
            }
        }
    }
}
