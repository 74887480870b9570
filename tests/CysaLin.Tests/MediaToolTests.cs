/*
 * Runs media jobs end to end through FfmpegService. MediaJobFactory builds a job for extract,
 * remux, audio-video merge, cut or video merge. RunAsync executes the job, reports JobProgress and
 * returns a result with Success, Cancelled and ErrorMessage. ProbeAsync then reads the streams and
 * duration of the single output. Inputs are short clips that the system ffmpeg generates from
 * lavfi sources into a per-instance folder, and duration checks allow a margin of about 0.2
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CysaLin.Services;
using Xunit;

namespace CysaLin.Tests
{
    public class MediaToolTests
    {
        private readonly string folder = TestSupport.NewFolder();
        private readonly FfmpegService ffmpeg;

        /// <summary>
        /// Walks up from the test binary's folder until it reaches the one holding CysaLin.csproj,
        /// then points the service at ffmpeg.exe under its stubs folder.
        /// </summary>
        public MediaToolTests()
        {
            // The repository's stubs/ffmpeg.exe, as the settings page would set it.
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "CysaLin.csproj"))) root = root.Parent;
            ffmpeg = new FfmpegService(new AppSettings { FfmpegPath = Path.Combine(root.FullName, "stubs", "ffmpeg.exe") });
        }

        /// <summary>
        /// A short test video made with ffmpeg's lavfi sources.
        /// </summary>
        private string Make(string name, string sources, double seconds = 3)
        {
            var path = Path.Combine(folder, name);
            // "{d}" in the source arguments becomes the duration in invariant culture, so a
            // decimal comma never reaches ffmpeg. -shortest ends the file with the shorter input,
            // and -y replaces any earlier file of the same name.
            var info = new ProcessStartInfo("/usr/bin/ffmpeg", "-v error -y " + sources.Replace("{d}", seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)) + " -shortest \"" + path + "\"") { UseShellExecute = false };
            using (var process = Process.Start(info)) process.WaitForExit();
            // Fails with the file name as the message if ffmpeg produced nothing.
            Assert.True(File.Exists(path), name);
            return path;
        }

        private string Video(string name = "源视频.mp4", double seconds = 3)
        {
            // A 320×240 test pattern at 25 fps plus a sine tone, both lasting the given seconds,
            // with yuv420p pixels.
            return Make(name, "-f lavfi -i testsrc=duration={d}:size=320x240:rate=25 -f lavfi -i sine=duration={d} -pix_fmt yuv420p", seconds);
        }

        /// <summary>
        /// Runs the job and fails the test with the service's error text if the run did not
        /// succeed, then probes the job's only output file. When a list is given, it collects every
        /// reported percentage.
        /// </summary>
        private async Task<MediaInfo> Run(MediaJob job, List<int> percents = null, CancellationToken token = default(CancellationToken))
        {
            var result = await ffmpeg.RunAsync(job, new SyncProgress(value => percents?.Add(value.Percent)), token);
            Assert.True(result.Success, result.ErrorMessage);
            return await ffmpeg.ProbeAsync(job.OutputFiles.Single(), CancellationToken.None);
        }

        [Fact]
        public async Task ExtractWritesTheSoundAloneAndReportsProgressTo100()
        {
            var percents = new List<int>();
            var info = await Run(MediaJobFactory.Extract(Video(), Path.Combine(folder, "音频.mp3")), percents);

            Assert.True(info.HasAudio);
            Assert.False(info.HasVideo);
            Assert.InRange(info.Duration.TotalSeconds, 2.8, 3.2);
            // Progress must end at exactly 100 and include at least one value strictly between 0
            // and 100, so reports arrive during the run and not only at its end.
            Assert.Equal(100, percents.Last());
            Assert.Contains(percents, value => value > 0 && value < 100);
        }

        [Fact]
        public async Task ExtractFromAVideoWithoutSoundGivesTheMissingTrackMessage()
        {
            var silent = Make("无声.mp4", "-f lavfi -i testsrc=duration={d}:size=320x240:rate=25 -pix_fmt yuv420p");
            var output = Path.Combine(folder, "无声.mp3");

            // No progress reporter is passed. With no audio stream the run fails with the fixed
            // missing-track message and leaves no output file.
            var result = await ffmpeg.RunAsync(MediaJobFactory.Extract(silent, output), null, CancellationToken.None);

            Assert.False(result.Success);
            Assert.Equal("所选文件缺少此操作需要的音频或视频轨道。请检查素材后重试。", result.ErrorMessage);
            Assert.False(File.Exists(output));
        }

        [Fact]
        public async Task RemuxCopiesBothStreamsIntoTheOtherContainer()
        {
            var info = await Run(MediaJobFactory.Remux(Video(), Path.Combine(folder, "转换.mkv")));

            Assert.True(info.HasVideo && info.HasAudio);
            Assert.InRange(info.Duration.TotalSeconds, 2.8, 3.2);
        }

        [Fact]
        public async Task AudioVideoMergeTakesThePictureOfOneAndTheSoundOfTheOther()
        {
            var silent = Make("画面.mp4", "-f lavfi -i testsrc=duration={d}:size=320x240:rate=25 -pix_fmt yuv420p");
            var sound = Make("声音.m4a", "-f lavfi -i sine=duration={d}");
            // WebM holds no AAC: its sound is encoded as Opus.
            var webm = Make("画面.webm", "-f lavfi -i testsrc=duration={d}:size=160x120:rate=25 -f lavfi -i sine=duration={d} -c:v libvpx-vp9 -deadline realtime -c:a libopus");
            var mp3 = Make("声音.mp3", "-f lavfi -i sine=duration={d}");

            var info = await Run(MediaJobFactory.AudioVideoMerge(silent, sound, Path.Combine(folder, "合并.mp4")));
            // The second pair combines a VP9/Opus WebM picture with an MP3 sound, and the result
            // must still be a WebM holding both streams.
            var webmInfo = await Run(MediaJobFactory.AudioVideoMerge(webm, mp3, Path.Combine(folder, "合并.webm")));

            Assert.True(info.HasVideo && info.HasAudio);
            Assert.InRange(info.Duration.TotalSeconds, 2.8, 3.2);
            Assert.True(webmInfo.HasVideo && webmInfo.HasAudio);
            Assert.InRange(webmInfo.Duration.TotalSeconds, 2.8, 3.2);
        }

        [Fact]
        public async Task CutKeepsThePartBetweenStartAndEnd()
        {
            // Cutting from 0.5 s to 2 s of a 3-second clip should give about 1.5 s, allowing 0.1 s
            // either way.
            var info = await Run(MediaJobFactory.Cut(Video(), Path.Combine(folder, "剪切.mp4"), TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(2)));

            Assert.True(info.HasVideo && info.HasAudio);
            Assert.InRange(info.Duration.TotalSeconds, 1.4, 1.6);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task VideoMergeJoinsTheVideosAndRemovesItsListFile(bool compatible)
        {
            // Clips of 2 s and 1 s joined give about 3 s. The temporary list is copied before the
            // run so the paths can still be checked after it. Without the compatible flag the job
            // carries exactly one temporary file, and with it a count other than one. Any
            // temporary file must be gone once the run ends.
            var job = MediaJobFactory.VideoMerge(new[] { Video("一.mp4", 2), Video("二.mp4", 1) }, Path.Combine(folder, "合并.mp4"), compatible);
            var temporary = job.TemporaryFiles.ToList();

            var info = await Run(job);

            Assert.True(info.HasVideo && info.HasAudio);
            Assert.InRange(info.Duration.TotalSeconds, 2.8, 3.2);
            Assert.Equal(!compatible, temporary.Count == 1);
            Assert.All(temporary, path => Assert.False(File.Exists(path)));
        }

        [Fact]
        public async Task CancelStopsTheRunAndLeavesNoPartialOutput()
        {
            // A 30-second source merged with itself under the compatible flag runs long enough for
            // progress to be reported before the end. The first positive percentage cancels the
            // token.
            var source = Video("长.mp4", 30);
            var output = Path.Combine(folder, "长_兼容.mp4");
            using (var cancellation = new CancellationTokenSource())
            {
                var job = MediaJobFactory.VideoMerge(new[] { source, source }, output, true);
                var run = ffmpeg.RunAsync(job, new SyncProgress(value => { if (value.Percent > 0) cancellation.Cancel(); }), cancellation.Token);
                var result = await run;

                // Cancellation is reported through Cancelled with its own message, and no output
                // file remains.
                Assert.True(result.Cancelled);
                Assert.Equal("任务已取消。", result.ErrorMessage);
                Assert.False(File.Exists(output));
            }
        }

        /// <summary>
        /// Reports on the caller's thread, so the values are all there when the run ends.
        /// </summary>
        private sealed class SyncProgress : IProgress<JobProgress>
        {
            private readonly Action<JobProgress> report;
            public SyncProgress(Action<JobProgress> report) { this.report = report; }
            /// <summary>
            /// Calls the action straight away inside Report instead of posting to a captured
            /// context as Progress&lt;T&gt; does. The lock keeps calls from different threads from
            /// overlapping on a caller's List.
            /// </summary>
            public void Report(JobProgress value) { lock (this) report(value); }
        }
    }
}
