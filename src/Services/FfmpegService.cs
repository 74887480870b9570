/*
 * Wraps an external ffmpeg.exe. It finds the executable in three places, in this order: the
 * configured path, folders above the application base directory, then PATH. It reads the
 * executable's version and license text, and it probes media files by parsing the stream banner
 * that ffmpeg writes to stderr. RunAsync runs a job's stages in order, each through
 * RunFfmpegProcessAsync, and maps ffmpeg's stdout progress lines onto one weighted overall
 * percentage. The running stage process is stored in currentProcess under processSync, so Cancel
 * can kill it from another thread. On failure or cancellation, outputs that are new or changed
 * since the job began are deleted, and temporary files are removed on every outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CysaLin.Services
{
    internal sealed class FfmpegService
    {
        public const string OfficialDownloadUrl = "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip";
        public const string AlternativeDownloadUrl = "https://files.example/s/ffmpeg-share";

        /// <summary>
        /// Matches the "Duration: HH:MM:SS.ff" line ffmpeg prints for an input; the groups are
        /// hours, minutes and fractional seconds, e.g. "Duration: 01:02:03.50" gives 1, 2 and 3.50.
        /// </summary>
        private static readonly Regex DurationRegex = new Regex(
            @"Duration:\s*(\d{2}):(\d{2}):(\d{2}(?:\.\d+)?)",
            RegexOptions.Compiled);

        /// <summary>
        /// Guards currentProcess, which RunFfmpegProcessAsync writes and Cancel reads, possibly on
        /// different threads.
        /// </summary>
        private readonly object processSync = new object();
        private readonly AppSettings settings;
        /// <summary>
        /// Set only while a job stage runs; probe processes are never stored here, so they stop
        /// through their cancellation token, not through Cancel.
        /// </summary>
        private Process currentProcess;

        public FfmpegService(AppSettings settings)
        {
            this.settings = settings;
            // Resolves ExecutablePath at once, so IsAvailable is meaningful right after
            // construction.
            Refresh();
        }

        public string ExecutablePath { get; private set; }

        /// <summary>
        /// Checked against the disk on every read. LocateExecutable can return a path that does not
        /// exist, so a non-empty ExecutablePath alone does not mean ffmpeg is present.
        /// </summary>
        public bool IsAvailable => !string.IsNullOrWhiteSpace(ExecutablePath) && File.Exists(ExecutablePath);

        public void Refresh()
        {
            // A null settings object is treated as having no configured path, and the search
            // starts from the directory scan.
            ExecutablePath = LocateExecutable(settings == null ? string.Empty : settings.FfmpegPath);
        }

        public bool SetExecutable(string path, out string error)
        {
            error = string.Empty;
            // Validation runs before anything is saved, so a rejected choice leaves both the
            // settings and ExecutablePath unchanged.
            if (!IsValidExecutable(path))
            {
                error = "请选择有效的 ffmpeg.exe。";
                return false;
            }

            // Stored as an absolute path so a relative pick keeps working if the working directory
            // changes; Refresh then accepts it as the first candidate.
            settings.FfmpegPath = Path.GetFullPath(path);
            settings.Save();
            Refresh();
            return true;
        }

        public static bool IsValidExecutable(string path)
        {
            // The file name must be exactly ffmpeg.exe in any casing, so a renamed binary is
            // rejected even if it exists.
            return !string.IsNullOrWhiteSpace(path) &&
                   File.Exists(path) &&
                   string.Equals(Path.GetFileName(path), "ffmpeg.exe", StringComparison.OrdinalIgnoreCase);
        }

        private static string LocateExecutable(string configuredPath)
        {
            if (IsValidExecutable(configuredPath))
            {
                return Path.GetFullPath(configuredPath);
            }

            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Checks the base directory and up to five of its parents, six levels in all, and
            // stops early at the root, where Parent is null. For a base of C:\a\b\bin it checks
            // bin, b, a, then C:\.
            for (int i = 0; i < 6 && directory != null; i++, directory = directory.Parent)
            {
                var candidate = Path.Combine(directory.FullName, "ffmpeg.exe");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            foreach (var folder in path.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    // PATH entries may carry spaces or quotes, which are stripped. An entry with
                    // invalid path characters makes Path.Combine throw; the empty catch skips that
                    // entry so the search goes on.
                    var candidate = Path.Combine(folder.Trim().Trim('\"'), "ffmpeg.exe");
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
                catch
                {
                }
            }

            // When nothing is found, returns a default path in the base directory that does not
            // exist rather than null, so IsAvailable is false but error messages still name a
            // concrete location.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
        }

        public string GetDisplayVersion()
        {
            if (!IsAvailable)
            {
                return "未找到 FFmpeg";
            }

            try
            {
                using (var process = Process.Start(CreateStartInfo("-hide_banner -version")))
                {
                    // Only the first stdout line is read, since that is where -version prints the
                    // version string.
                    var first = process.StandardOutput.ReadLine() ?? string.Empty;
                    // Waits at most two seconds; the answer already comes from the first line, so
                    // a slow exit does not hold up the caller.
                    process.WaitForExit(2000);
                    var match = Regex.Match(first, @"ffmpeg version\s+([^\s]+)", RegexOptions.IgnoreCase);
                    // Falls back to a generic "ready" label when the first line does not have the
                    // expected "ffmpeg version X" shape, and also when starting the process fails.
                    return match.Success ? "FFmpeg " + match.Groups[1].Value : "FFmpeg（已就绪）";
                }
            }
            catch
            {
                return "FFmpeg（已就绪）";
            }
        }

        public string GetLicenseText()
        {
            // A license file shipped next to the application takes priority over asking the
            // executable.
            var packaged = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LICENSE-FFmpeg-GPLv3.txt");
            try
            {
                if (File.Exists(packaged))
                {
                    return File.ReadAllText(packaged, Encoding.UTF8);
                }

                if (!IsAvailable)
                {
                    return "未找到随软件提供的 FFmpeg GPLv3 许可证文件。";
                }

                using (var process = Process.Start(CreateStartInfo("-hide_banner -L")))
                {
                    var text = process.StandardOutput.ReadToEnd();
                    var error = process.StandardError.ReadToEnd();
                    process.WaitForExit(5000);
                    // Uses stdout when it has text, otherwise stderr; if both are blank, returns a
                    // fixed message.
                    var value = string.IsNullOrWhiteSpace(text) ? error : text;
                    return string.IsNullOrWhiteSpace(value) ? "当前 FFmpeg 构建未返回许可证文本。" : value.Trim();
                }
            }
            catch (Exception exception)
            {
                // Every failure comes back as text that includes the exception message, so callers
                // never receive an exception from this method.
                return "读取 FFmpeg 许可证失败。\r\n\r\n" + exception.Message;
            }
        }

        /// <summary>
        /// Runs ffmpeg with an input and no output and parses only the stderr text.
        /// RunProbeProcessAsync ignores the exit code, so a nonzero exit still yields a result.
        /// </summary>
        public async Task<MediaInfo> ProbeAsync(string filePath, CancellationToken cancellationToken)
        {
            if (!IsAvailable)
            {
                throw new FileNotFoundException("未找到 ffmpeg.exe。", ExecutablePath);
            }
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("找不到所选文件。", filePath);
            }

            var output = await RunProbeProcessAsync("-hide_banner -i " + MediaJobFactory.Quote(filePath), cancellationToken);
            var result = new MediaInfo
            {
                HasAudio = Regex.IsMatch(output, @"Stream\s+#.*Audio:", RegexOptions.IgnoreCase),
                HasVideo = Regex.IsMatch(output, @"Stream\s+#.*Video:", RegexOptions.IgnoreCase)
            };

            // When no numeric Duration line is present, for example "Duration: N/A", Duration is
            // left unset.
            var match = DurationRegex.Match(output);
            if (match.Success)
            {
                int hours = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                int minutes = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                double seconds = double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
                // E.g. 01:02:03.50 gives 3600 + 120 + 3.5 = 3723.5 seconds.
                result.Duration = TimeSpan.FromHours(hours) + TimeSpan.FromMinutes(minutes) + TimeSpan.FromSeconds(seconds);
            }
            return result;
        }

        /// <summary>
        /// Errors raised inside the try block are not thrown to the caller; they come back in the
        /// returned JobResult as Success, Cancelled, ErrorMessage and TechnicalDetails.
        /// </summary>
        public async Task<JobResult> RunAsync(
            MediaJob job,
            IProgress<JobProgress> progress,
            CancellationToken cancellationToken)
        {
            var stopwatch = Stopwatch.StartNew();
            var result = new JobResult { OutputFiles = new List<string>(job.OutputFiles) };
            var technical = new StringBuilder();
            // The snapshot is taken before any stage runs, so cleanup can tell files that already
            // existed from files this job created or overwrote.
            var originalOutputs = RecordExistingOutputs(job.OutputFiles);

            try
            {
                if (!IsAvailable)
                {
                    throw new FileNotFoundException("尚未部署 FFmpeg，请前往设置完成部署。", ExecutablePath);
                }
                if (job.Stages.Count == 0)
                {
                    throw new InvalidOperationException("没有可执行的处理步骤。");
                }

                // Each weight is raised to at least 0.01, so zero or negative weights still count
                // and totalWeight is never zero. E.g. weights 3 and 1 give a total of 4, and the
                // second stage starts at prefix 0.75 with span 0.25.
                double totalWeight = job.Stages.Sum(stage => Math.Max(0.01, stage.Weight));
                double completedWeight = 0;
                for (int index = 0; index < job.Stages.Count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var stage = job.Stages[index];
                    // A stage without ExpectedDuration is probed from its progress inputs. If that
                    // sum is zero, the stage reports no intermediate progress, only its
                    // completion.
                    var expected = stage.ExpectedDuration ?? await GetExpectedDurationAsync(stage, cancellationToken);
                    double prefix = completedWeight / totalWeight;
                    double span = Math.Max(0.01, stage.Weight) / totalWeight;
                    progress?.Report(new JobProgress
                    {
                        Percent = Math.Min(99, (int)Math.Round(prefix * 100)),
                        Stage = stage.Name,
                        Detail = string.Format("步骤 {0}/{1}", index + 1, job.Stages.Count)
                    });

                    var output = await RunFfmpegProcessAsync(
                        stage.Arguments,
                        expected,
                        value =>
                        {
                            // value is the stage's own fraction from 0 to 1. With prefix 0.75,
                            // span 0.25 and value 0.5, total is 0.875, which reports 88%.
                            double total = prefix + span * value;
                            progress?.Report(new JobProgress
                            {
                                Percent = Math.Min(99, Math.Max(0, (int)Math.Round(total * 100))),
                                Stage = stage.Name,
                                Detail = string.Format("步骤 {0}/{1}", index + 1, job.Stages.Count)
                            });
                        },
                        cancellationToken);

                    technical.AppendLine(output);
                    completedWeight += Math.Max(0.01, stage.Weight);
                }

                foreach (var file in job.OutputFiles)
                {
                    // A stage can exit with code 0 and still leave a missing or empty file; that
                    // case fails the whole job.
                    if (!File.Exists(file) || new FileInfo(file).Length == 0)
                    {
                        throw new InvalidOperationException("处理已结束，但没有生成有效的输出文件。\r\n" + file);
                    }
                }

                result.Success = true;
                progress?.Report(new JobProgress { Percent = 100, Stage = "处理完成", Detail = "输出文件已保存" });
            }
            catch (OperationCanceledException)
            {
                // Reached when the token is cancelled. Cancel() on its own kills the process,
                // which gives a nonzero exit and takes the general error branch instead.
                result.Cancelled = true;
                result.ErrorMessage = "任务已取消。";
                CleanupFailedOutputs(job.OutputFiles, originalOutputs);
            }
            catch (Exception exception)
            {
                technical.AppendLine(exception.ToString());
                // FriendlyError receives the message together with all collected stderr, so its
                // keyword matching also sees ffmpeg's own text.
                result.ErrorMessage = FriendlyError(exception.Message + "\r\n" + technical);
                CleanupFailedOutputs(job.OutputFiles, originalOutputs);
            }
            finally
            {
                stopwatch.Stop();
                result.Elapsed = stopwatch.Elapsed;
                result.TechnicalDetails = technical.ToString();
                // Temporary files are removed on every outcome, including success.
                Cleanup(job.TemporaryFiles);
            }
            return result;
        }

        public void Cancel()
        {
            // Kills only the stage process running now. Races where the process exits between the
            // HasExited check and Kill are swallowed.
            lock (processSync)
            {
                try
                {
                    if (currentProcess != null && !currentProcess.HasExited)
                    {
                        currentProcess.Kill();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Sums the probed durations of ProgressInput and of any existing ProgressInputs, with
        /// duplicates removed case-insensitively. E.g. inputs of 30 s and 45 s give 75 s.
        /// </summary>
        private async Task<TimeSpan> GetExpectedDurationAsync(JobStage stage, CancellationToken token)
        {
            var paths = new List<string>();
            if (!string.IsNullOrWhiteSpace(stage.ProgressInput))
            {
                paths.Add(stage.ProgressInput);
            }
            paths.AddRange(stage.ProgressInputs.Where(File.Exists));

            TimeSpan total = TimeSpan.Zero;
            foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    total += (await ProbeAsync(path, token)).Duration;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so it is not lost. Any other probe failure, such as
                    // a missing ProgressInput, simply adds nothing to the total.
                    throw;
                }
                catch
                {
                }
            }
            return total;
        }

        /// <summary>
        /// Collects stderr only, and does not check the exit code. The caller decides what the
        /// output means.
        /// </summary>
        private async Task<string> RunProbeProcessAsync(string arguments, CancellationToken token)
        {
            var stderr = new StringBuilder();
            using (var process = new Process { StartInfo = CreateStartInfo(arguments), EnableRaisingEvents = true })
            {
                var completion = new TaskCompletionSource<int>();
                process.ErrorDataReceived += (sender, args) =>
                {
                    if (args.Data != null)
                    {
                        stderr.AppendLine(args.Data);
                    }
                };
                // Completion depends on the Exited event, which fires only because
                // EnableRaisingEvents is set.
                process.Exited += (sender, args) => completion.TrySetResult(process.ExitCode);

                process.Start();
                process.BeginErrorReadLine();
                // On cancellation the process is killed, so Exited fires and the await returns;
                // ThrowIfCancellationRequested then turns that into OperationCanceledException.
                using (token.Register(() =>
                {
                    try { if (!process.HasExited) process.Kill(); } catch { }
                }))
                {
                    await completion.Task;
                    // The parameterless WaitForExit also waits for the asynchronous stderr reader
                    // to reach end of stream, so no trailing lines are missing when the builder is
                    // read.
                    process.WaitForExit();
                    token.ThrowIfCancellationRequested();
                }
            }
            return stderr.ToString();
        }

        /// <summary>
        /// Progress comes from key=value lines on stdout, and diagnostics from stderr. A nonzero
        /// exit throws with the stderr text as the message.
        /// </summary>
        private async Task<string> RunFfmpegProcessAsync(
            string arguments,
            TimeSpan expected,
            Action<double> progress,
            CancellationToken token)
        {
            var stderr = new StringBuilder();
            int exitCode;

            using (var process = new Process { StartInfo = CreateStartInfo(arguments), EnableRaisingEvents = true })
            {
                // Published before the process starts so Cancel can reach it; it is cleared again
                // after a normal finish.
                lock (processSync)
                {
                    currentProcess = process;
                }

                var completion = new TaskCompletionSource<int>();
                process.OutputDataReceived += (sender, args) =>
                {
                    if (args.Data == null) return;
                    if (args.Data.StartsWith("out_time=", StringComparison.OrdinalIgnoreCase) &&
                        expected.TotalMilliseconds > 1)
                    {
                        TimeSpan current;
                        // Substring(9) removes "out_time=". E.g. "out_time=00:00:30.000000"
                        // against an expected 60 s reports 0.5. The value is capped at 0.99, so
                        // only progress=end or a clean exit reports completion.
                        if (TimeSpan.TryParse(args.Data.Substring(9), CultureInfo.InvariantCulture, out current))
                        {
                            progress(Math.Min(0.99, current.TotalMilliseconds / expected.TotalMilliseconds));
                        }
                    }
                    else if (args.Data.Equals("progress=end", StringComparison.OrdinalIgnoreCase))
                    {
                        progress(1.0);
                    }
                };
                process.ErrorDataReceived += (sender, args) =>
                {
                    if (args.Data == null) return;
                    // The handler runs on a thread-pool thread, and the caller reads the builder
                    // afterwards. Lines are appended only while the log is under 120000
                    // characters, so the start of a long log is kept and later lines are dropped.
                    lock (stderr)
                    {
                        if (stderr.Length < 120000)
                        {
                            stderr.AppendLine(args.Data);
                        }
                    }
                };
                process.Exited += (sender, args) => completion.TrySetResult(process.ExitCode);

                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                using (token.Register(() =>
                {
                    try { if (!process.HasExited) process.Kill(); } catch { }
                }))
                {
                    exitCode = await completion.Task;
                    process.WaitForExit();
                    token.ThrowIfCancellationRequested();
                }

                lock (processSync)
                {
                    currentProcess = null;
                }
            }

            var details = stderr.ToString();
            // Any nonzero exit becomes an exception carrying ffmpeg's stderr, which RunAsync turns
            // into a friendly message.
            if (exitCode != 0)
            {
                throw new InvalidOperationException(details);
            }

            // Reports completion even if ffmpeg never printed progress=end.
            progress(1.0);
            return details;
        }

        /// <summary>
        /// Both streams are decoded as UTF-8 and no console window is shown. The working directory
        /// is the executable's folder, or the base directory when the path has no directory part.
        /// </summary>
        private ProcessStartInfo CreateStartInfo(string arguments)
        {
            return new ProcessStartInfo
            {
                FileName = ExecutablePath,
                Arguments = arguments,
                WorkingDirectory = Path.GetDirectoryName(ExecutablePath) ?? AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
        }

        /// <summary>
        /// The checks run in order and the first match wins: text containing both "permission
        /// denied" and "concat" gets the write-location message. With no match, up to three lines
        /// containing "error" or "failed" are quoted, otherwise a generic message is returned.
        /// </summary>
        private static string FriendlyError(string details)
        {
            string lower = details.ToLowerInvariant();
            if (lower.Contains("matches no streams") || lower.Contains("does not contain any stream") ||
                (lower.Contains("stream map") && lower.Contains("no streams")))
            {
                return "所选文件缺少此操作需要的音频或视频轨道。请检查素材后重试。";
            }
            if (lower.Contains("invalid data found") || lower.Contains("could not find codec parameters"))
            {
                return "无法识别这个媒体文件，文件可能损坏或格式不受支持。";
            }
            if (lower.Contains("permission denied") || lower.Contains("error opening output") || lower.Contains("access is denied"))
            {
                return "无法写入输出位置。请关闭正在占用输出文件的程序，或选择其他文件夹。";
            }
            if (lower.Contains("no space left on device"))
            {
                return "磁盘剩余空间不足，请清理空间或更换输出位置。";
            }
            if (lower.Contains("concat") || lower.Contains("non-monotonous dts") || lower.Contains("parameters do not match"))
            {
                return "这些视频的编码参数不一致，无法快速合并。请选择“兼容合并”后重试。";
            }

            var brief = details.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(line => line.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               line.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0)
                .Take(3)
                .ToArray();
            return brief.Length == 0
                ? "处理失败，请检查输入文件和输出设置后重试。"
                : "处理失败。FFmpeg 返回：\r\n" + string.Join("\r\n", brief);
        }

        private static void Cleanup(IEnumerable<string> paths)
        {
            // Longest paths go first, so items nested inside a temporary directory are handled
            // before the directory itself. Null entries sort last and match neither File.Exists
            // nor Directory.Exists.
            foreach (var path in paths.OrderByDescending(value => value?.Length ?? 0))
            {
                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                    else if (Directory.Exists(path))
                    {
                        Directory.Delete(path, true);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Records the length and last-write ticks of each output that exists before the job, keyed
        /// case-insensitively.
        /// </summary>
        private static Dictionary<string, Tuple<long, long>> RecordExistingOutputs(IEnumerable<string> paths)
        {
            var result = new Dictionary<string, Tuple<long, long>>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in paths)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        var info = new FileInfo(path);
                        result[path] = Tuple.Create(info.Length, info.LastWriteTimeUtc.Ticks);
                    }
                }
                catch
                {
                }
            }
            return result;
        }

        /// <summary>
        /// Deletes outputs that were missing from the snapshot (created by the job) or whose size
        /// or write time changed (overwritten). An overwritten original is deleted, not restored;
        /// untouched files are left in place.
        /// </summary>
        private static void CleanupFailedOutputs(
            IEnumerable<string> paths,
            IDictionary<string, Tuple<long, long>> originalOutputs)
        {
            foreach (string path in paths)
            {
                try
                {
                    if (!File.Exists(path))
                    {
                        continue;
                    }
                    Tuple<long, long> original;
                    if (!originalOutputs.TryGetValue(path, out original))
                    {
                        File.Delete(path);
                        continue;
                    }
                    var info = new FileInfo(path);
                    if (info.Length != original.Item1 || info.LastWriteTimeUtc.Ticks != original.Item2)
                    {
                        File.Delete(path);
                    }
                }
                catch
                {
                }
            }
        }
    }
}
