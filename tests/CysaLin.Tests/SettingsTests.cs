using System.IO;
using System.Linq;
using System.Windows.Forms;
using CysaLin.Services;
using CysaLin.UI;
using CysaLin.Views;
using Xunit;

namespace CysaLin.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ChoicesOnThePageAreSavedAndReachTheCodeThatReadsThem()
        {
            var root = new DirectoryInfo(System.AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "CysaLin.csproj"))) root = root.Parent;
            var custom = TestSupport.NewFolder();
            var other = Path.Combine(TestSupport.NewFolder(), "ffmpeg");
            File.WriteAllText(other, string.Empty);
            var settings = new AppSettings { FfmpegPath = other };
            var ffmpeg = new FfmpegService(settings);
            using (var view = new SettingsView(settings, ffmpeg))
            {
                TestSupport.Find<ChoiceStrip>(view).Single().SelectedIndex = 1;
                var fields = TestSupport.Find<PathField>(view).ToList();
                TestSupport.SetText(fields[0], custom);
                TestSupport.Find<CheckBox>(view).Single(box => box.Text == "覆盖已有文件前确认").Checked = false;
                var apply = TestSupport.Find<UiButton>(view).Single(button => button.Text == "使用此文件");

                TestSupport.SetText(fields[1], other);
                TestSupport.Click(apply);
                Assert.Contains(TestSupport.Find<Label>(view), label => label.Text == "请选择有效的 ffmpeg.exe。");
                Assert.False(ffmpeg.IsAvailable);

                TestSupport.SetText(fields[1], Path.Combine(root.FullName, "stubs", "ffmpeg.exe"));
                TestSupport.Click(apply);
                Assert.True(ffmpeg.IsAvailable);
                Assert.Contains(TestSupport.Find<Label>(view), label => label.Text.StartsWith("FFmpeg 5") || label.Text.StartsWith("FFmpeg 6"));
            }

            var saved = AppSettings.Load();
            Assert.Equal(custom, saved.ResolveOutputDirectory("/别处/视频.mp4"));
            Assert.False(saved.ConfirmBeforeOverwrite);
            Assert.True(new FfmpegService(saved).IsAvailable);
        }

        [Fact]
        public void TemporaryFilesAreCountedAndCleared()
        {
            Directory.CreateDirectory(AppSettings.GetTemporaryRoot());
            File.WriteAllBytes(Path.Combine(AppSettings.GetTemporaryRoot(), "left-over.tmp"), new byte[2048]);
            using (var view = new SettingsView(new AppSettings(), new FfmpegService(new AppSettings())))
            {
                var size = TestSupport.Find<Label>(view).Single(label => label.Text.StartsWith("占用"));
                Assert.NotEqual("占用 0 B", size.Text);

                TestSupport.Click(TestSupport.Find<UiButton>(view).Single(button => button.Text == "清理"));

                Assert.Equal("占用 0 B", size.Text);
                Assert.Equal(0, AppSettings.GetTemporaryBytes());
            }
        }
    }
}
