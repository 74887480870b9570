/*
 * Hosts one ffmpeg tool chosen by the ToolKind passed in, which decides which drop zones, option
 * controls and start rules the page has. Dropped files go through AddAsync into the video or audio
 * list, then each new file is probed with ffmpeg and the result is kept in probed for the list's
 * descriptions. RunAsync reads the output folder, has BuildJob turn inputs and options into a
 * MediaJob, asks before overwriting, and runs it through FfmpegService with a progress reporter
 * and a cancellation source that the cancel button triggers. The busy flag, set by SetBusy around
 * a run, blocks input changes and, through RefreshInputs, disables the start button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CysaLin.Services;
using CysaLin.UI;

namespace CysaLin.Views
{
    /// <summary>
    /// The page of the five FFmpeg tools (Extract, Remux, AudioVideoMerge, Cut, VideoMerge): inputs,
    /// what ffmpeg probed in them, the tool's options, an output folder, and a run with progress
    /// and cancel.
    /// </summary>
    internal sealed class MediaToolView : UserControl, IBusyView
    {
        /// <summary>
        /// For Extract, BuildJob indexes this array with the choice index, and the lower-cased
        /// entry becomes the output extension.
        /// </summary>
        private static readonly string[] AudioFormats = { "MP3", "M4A", "WAV", "FLAC" };
        // Starts with MP4 and MKV: FileTypePolicy.DefaultVideoOutputIndex picks by that order.
        private static readonly string[] VideoFormats = { "MP4", "MKV", "MOV", "TS" };

        public event EventHandler BackRequested;
        private readonly ToolKind kind;
        private readonly AppSettings settings;
        private readonly FfmpegService ffmpeg;
        private readonly ModernScrollHost scroll;
        private readonly TableLayoutPanel page;
        /// <summary>
        /// Full paths of chosen videos; the first one names the outputs and is the source for every
        /// tool.
        /// </summary>
        private readonly List<string> videos = new List<string>();
        /// <summary>
        /// Only the AudioVideoMerge page adds here.
        /// </summary>
        private readonly List<string> audios = new List<string>();
        /// <summary>
        /// Probe results by full path, compared ignoring case; entries are never removed, so a file
        /// added again is not probed again.
        /// </summary>
        private readonly Dictionary<string, MediaInfo> probed = new Dictionary<string, MediaInfo>(StringComparer.OrdinalIgnoreCase);
        private readonly ResourceCardList inputList;
        private readonly Control filesCard;
        private readonly DropZone videoZone;
        private readonly DropZone audioZone;
        /// <summary>
        /// Null on the AudioVideoMerge and Cut pages; Extract lists audio formats, Remux video
        /// formats, VideoMerge the two merge modes.
        /// </summary>
        private readonly ChoiceStrip choice;
        /// <summary>
        /// Both time boxes exist only on the Cut page.
        /// </summary>
        private readonly TextBox startBox;
        private readonly TextBox endBox;
        private readonly PathField output;
        private readonly ProgressBar progressBar;
        private readonly Label progressLabel;
        private readonly UiButton startButton;
        private readonly UiButton cancelButton;
        /// <summary>
        /// Set only while a run is in progress and null at other times, so a cancel click outside a
        /// run does nothing.
        /// </summary>
        private CancellationTokenSource cancellation;
        private bool busy;

        public MediaToolView(ToolKind kind, AppSettings settings, FfmpegService ffmpeg)
        {
            this.kind = kind;
            this.settings = settings;
            this.ffmpeg = ffmpeg;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Window;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            scroll = new ModernScrollHost { Dock = DockStyle.Fill };
            page = UiFactory.Stack(Theme.Window);
            scroll.Content.Controls.Add(page);
            Controls.Add(scroll);
            UiLayout.AddRow(page, UiFactory.ToolPageHeader(Title(kind), (sender, args) => BackRequested?.Invoke(this, EventArgs.Empty)), Padding.Empty);

            // Without ffmpeg the page is still built, with a warning on top; probing is then
            // skipped and rows show folders instead of media details.
            if (!ffmpeg.IsAvailable)
            {
                var warning = UiFactory.EmptyState("未找到 FFmpeg，请前往“设置”部署 FFmpeg 后再使用此工具。", "\uE7BA");
                warning.BackColor = Theme.WarningSoft;
                UiLayout.AddRow(page, warning, new Padding(0, Theme.HeaderGap, 0, 0));
            }

            // Only VideoMerge accepts several videos and appends them; other tools replace their
            // one video.
            bool several = kind == ToolKind.VideoMerge;
            videoZone = NewZone(several, FileTypePolicy.VideoExtensions, FileTypePolicy.VideoFilter, several ? "拖放多个视频到这里" : "拖放视频到这里", several ? "添加视频" : "选择视频");
            videoZone.FilesChosen += async (sender, paths) => await AddAsync(videos, paths, FileTypePolicy.VideoExtensions, several);
            UiLayout.AddRow(page, videoZone, new Padding(0, Theme.HeaderGap, 0, Theme.SectionGap));
            if (kind == ToolKind.AudioVideoMerge)
            {
                audioZone = NewZone(false, FileTypePolicy.AudioExtensions, FileTypePolicy.AudioFilter, "拖放音频到这里", "选择音频");
                audioZone.FilesChosen += async (sender, paths) => await AddAsync(audios, paths, FileTypePolicy.AudioExtensions, false);
                UiLayout.AddRow(page, audioZone, new Padding(0, 0, 0, Theme.SectionGap));
            }

            filesCard = UiFactory.Card(18);
            var filesStack = UiFactory.Stack(Theme.Surface);
            UiLayout.AddRow(filesStack, UiFactory.SectionHeader("文件信息"), new Padding(0, 0, 0, 12));
            inputList = new ResourceCardList { Dock = DockStyle.Top };
            // Deferred so the list is rebuilt only after the card list's own event returns.
            inputList.RemoveRequested += (sender, item) => BeginInvoke(new Action(() => RemoveInput((string)item.Tag)));
            UiLayout.AddRow(filesStack, inputList, Padding.Empty);
            filesCard.Controls.Add(filesStack);
            UiLayout.AddRow(page, filesCard, new Padding(0, 0, 0, Theme.SectionGap));

            var optionsCard = UiFactory.Card(20);
            var options = UiFactory.Stack(Theme.Surface);
            if (kind == ToolKind.Extract || kind == ToolKind.Remux || kind == ToolKind.VideoMerge)
            {
                choice = new ChoiceStrip();
                // For VideoMerge, index 0 is the fast merge and index 1 the compatible one;
                // BuildJob passes index 1 as true.
                choice.SetItems(kind == ToolKind.Extract ? AudioFormats : kind == ToolKind.Remux ? VideoFormats : new[] { "快速合并", "兼容合并" });
                UiLayout.AddRow(options, UiFactory.FieldBlock(kind == ToolKind.VideoMerge ? "合并方式" : "输出格式", choice, Theme.Surface), new Padding(0, 0, 0, 18));
            }
            if (kind == ToolKind.Cut)
            {
                startBox = NewTimeBox("00:00:00");
                // The end box starts empty and is filled with the probed duration of the first
                // video.
                endBox = NewTimeBox(string.Empty);
                UiLayout.AddRow(options, UiFactory.FieldBlock("开始时间（时:分:秒）", startBox, Theme.Surface), new Padding(0, 0, 0, 14));
                UiLayout.AddRow(options, UiFactory.FieldBlock("结束时间（时:分:秒）", endBox, Theme.Surface), new Padding(0, 0, 0, 18));
            }
            output = new PathField { PickFolder = true };
            UiLayout.AddRow(options, UiFactory.FieldBlock("输出文件夹", output, Theme.Surface), Padding.Empty);
            optionsCard.Controls.Add(options);
            UiLayout.AddRow(page, optionsCard, new Padding(0, 0, 0, Theme.SectionGap));

            var progressStack = UiFactory.Stack(Theme.Window);
            progressBar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 10, Margin = Padding.Empty };
            progressLabel = new Label { AutoSize = true, Font = Theme.UiFont(9f), ForeColor = Theme.TextSecondary, BackColor = Theme.Window, Text = "等待开始" };
            UiLayout.AddRow(progressStack, progressLabel, new Padding(0, 0, 0, 6));
            UiLayout.AddRow(progressStack, progressBar, new Padding(0, 0, 24, 0));
            startButton = new UiButton { Text = "开始", Tone = ButtonTone.Primary, MinimumSize = new Size(120, 42), Margin = new Padding(10, 0, 0, 0) };
            cancelButton = new UiButton { Text = "取消", Tone = ButtonTone.Secondary, MinimumSize = new Size(96, 42), Enabled = false };
            // RunAsync returns at once if a run is already going, so repeated clicks start only
            // one job.
            startButton.Click += async (sender, args) => await RunAsync();
            cancelButton.Click += (sender, args) => cancellation?.Cancel();
            var buttons = new BufferedFlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, BackColor = Theme.Window, Margin = Padding.Empty };
            // Cancel is added first so it sits to the left of start in the flow.
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(startButton);
            UiLayout.AddRow(page, UiFactory.ActionBar(progressStack, buttons, Theme.Window), new Padding(0, 0, 0, 24));

            scroll.ViewportSizeChanged += (sender, args) => LayoutPage();
            DpiChangedAfterParent += (sender, args) => LayoutPage();
            page.SizeChanged += (sender, args) => scroll.SetContentHeight(page.Bottom + UiLayout.Scale(scroll, Theme.PageTop));
            // Runs once with no inputs, which hides the files card and leaves start disabled.
            RefreshInputs();
        }

        public bool IsBusy { get { return busy; } }

        private static string Title(ToolKind kind)
        {
            switch (kind)
            {
                case ToolKind.Extract: return "提取音频";
                case ToolKind.Remux: return "转换格式";
                case ToolKind.AudioVideoMerge: return "音视频合并";
                case ToolKind.Cut: return "视频剪切";
                // Any other kind, VideoMerge included, gets the video-merge title.
                default: return "视频合并";
            }
        }

        private static DropZone NewZone(bool multiple, string[] extensions, string filter, string prompt, string action)
        {
            return new DropZone { Multiple = multiple, AllowedExtensions = extensions, Filter = filter, DialogTitle = action, Prompt = prompt, ActionText = action };
        }

        private static TextBox NewTimeBox(string text)
        {
            return new TextBox { Text = text, BorderStyle = BorderStyle.FixedSingle, Font = Theme.UiFont(9.5f), ForeColor = Theme.Text, BackColor = Theme.Surface };
        }

        /// <summary>
        /// A tool that takes one file of a kind replaces it; VideoMerge appends in the order added.
        /// A replaced video sets the output folder again; VideoMerge keeps its first video's.
        /// </summary>
        private async Task AddAsync(List<string> target, IEnumerable<string> paths, string[] extensions, bool append)
        {
            if (busy) return;
            // Only existing files with an allowed extension are kept, made absolute so they match
            // the probe keys and the duplicate checks.
            var accepted = FileTypePolicy.ExistingAllowedFiles(paths, extensions).Select(Path.GetFullPath).ToList();
            if (accepted.Count == 0) return;
            if (!append) target.Clear();
            // Without append the list was cleared and only the first accepted path is kept, so
            // dropping b.mp4 and c.mp4 on Extract leaves just b.mp4; with append, paths already
            // listed are skipped, ignoring case.
            target.AddRange(accepted.Where(path => !target.Contains(path, StringComparer.OrdinalIgnoreCase)).Take(append ? int.MaxValue : 1));
            // && binds tighter than ||: the folder is set when it is empty or when a single video
            // was replaced, and it is resolved from the first video, else the audio.
            if (string.IsNullOrWhiteSpace(output.Value) || target == videos && !append) output.Value = settings.ResolveOutputDirectory(videos.Concat(audios).FirstOrDefault());
            // Remux resets the format to the default picked for the first video's type.
            if (choice != null && kind == ToolKind.Remux && videos.Count > 0) choice.SelectedIndex = FileTypePolicy.DefaultVideoOutputIndex(videos[0]);
            // This first refresh shows the new files right away, with placeholder details, before
            // the slower probing.
            RefreshInputs();
            if (!ffmpeg.IsAvailable) return;
            // Probes run one at a time and only for paths not yet known; a failing probe is
            // swallowed and leaves no entry.
            foreach (var path in accepted.Where(path => !probed.ContainsKey(path)))
            {
                try { probed[path] = await ffmpeg.ProbeAsync(path, CancellationToken.None); }
                catch { }
            }
            // On the Cut page the end time defaults to the first video's full duration, so 3723.5
            // s shows as 01:02:03.50.
            if (endBox != null && videos.Count > 0 && probed.TryGetValue(videos[0], out var info)) endBox.Text = FormatTime(info.Duration);
            RefreshInputs();
        }

        private void RemoveInput(string path)
        {
            if (busy) return;
            // The path is removed from whichever list holds it.
            videos.Remove(path);
            audios.Remove(path);
            RefreshInputs();
        }

        private void RefreshInputs()
        {
            inputList.SetItems(videos.Concat(audios).Select(path => new ResourceCardItem
            {
                Tag = path,
                Title = Path.GetFileName(path),
                Detail = Describe(path),
                TrailingText = audios.Contains(path) ? "音频" : "视频",
                Icon = audios.Contains(path) ? "\uE8D6" : "\uE714",
                CanRemove = true
            }));
            inputList.Height = inputList.PreferredViewportHeight(1, 5);
            filesCard.Visible = videos.Count + audios.Count > 0;
            // Start needs no run in progress, at least two videos for VideoMerge or one otherwise,
            // and exactly one audio on AudioVideoMerge.
            startButton.Enabled = !busy && videos.Count >= (kind == ToolKind.VideoMerge ? 2 : 1) && (kind != ToolKind.AudioVideoMerge || audios.Count == 1);
            LayoutPage();
        }

        private string Describe(string path)
        {
            // Before a probe result exists the row says details are being read; without ffmpeg it
            // shows the file's folder instead.
            if (!probed.TryGetValue(path, out var info)) return ffmpeg.IsAvailable ? "正在读取信息…" : Path.GetDirectoryName(path);
            return "时长 " + FormatTime(info.Duration) + "  ·  视频 " + (info.HasVideo ? "有" : "无") + "  ·  音频 " + (info.HasAudio ? "有" : "无");
        }

        private async Task RunAsync()
        {
            if (busy) return;
            string folder = output.Value;
            // The folder is checked before anything is built.
            if (string.IsNullOrWhiteSpace(folder))
            {
                MessageBox.Show("请选择输出文件夹。", "小L工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            MediaJob job;
            try
            {
                // Creating the folder and building the job share one catch, so a folder that
                // cannot be created or a bad cut time shows its message and nothing runs.
                Directory.CreateDirectory(folder);
                job = BuildJob(folder);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "小L工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The prompt lists every planned output that already exists, and is skipped when the
            // setting is off.
            var existing = job.OutputFiles.Where(File.Exists).ToList();
            if (existing.Count > 0 && settings.ConfirmBeforeOverwrite &&
                MessageBox.Show("输出文件已存在，是否覆盖？\r\n" + string.Join("\r\n", existing), "小L工具箱", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            SetBusy(true);
            JobResult result;
            // Set once the run returns, before the final state is drawn.
            bool ended = false;
            // The token source is disposed when the run returns, and the field is cleared right
            // after.
            using (cancellation = new CancellationTokenSource())
            {
                var progress = new Progress<JobProgress>(value =>
                {
                    // Reports still queued when the run has ended change nothing.
                    if (ended) return;
                    progressBar.Value = Math.Max(0, Math.Min(100, value.Percent));
                    progressLabel.Text = value.Stage + "  " + value.Percent + "%";
                });
                // The await resumes on the UI thread, so the controls below are updated directly.
                result = await ffmpeg.RunAsync(job, progress, cancellation.Token);
                ended = true;
            }
            cancellation = null;
            // Clearing busy first re-enables the inputs and the start button before the result is
            // shown.
            SetBusy(false);
            if (result.Success)
            {
                progressBar.Value = 100;
                progressLabel.ForeColor = Theme.Success;
                progressLabel.Text = "已完成，用时 " + FormatTime(result.Elapsed);
                MessageBox.Show("处理完成，输出文件：\r\n" + string.Join("\r\n", result.OutputFiles), "小L工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (settings.OpenFolderAfterCompletion) OpenFolder(folder);
            }
            else
            {
                progressBar.Value = 0;
                // Cancellation is shown quietly in grey; a failure shows in red and also pops up
                // its error text.
                progressLabel.ForeColor = result.Cancelled ? Theme.TextSecondary : Theme.Error;
                progressLabel.Text = result.Cancelled ? "已取消" : "处理失败";
                if (!result.Cancelled) MessageBox.Show(result.ErrorMessage, "小L工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Outputs are named after the (first) input with a suffix, so a source is never written
        /// over.
        /// </summary>
        private MediaJob BuildJob(string folder)
        {
            // Every tool reads the first video; the start button that leads here needs at least
            // one.
            string source = videos[0];
            // Builds output paths, e.g. folder D:\Out, source clip.mov, suffix _转换 and .mkv give
            // D:\Out\clip_转换.mkv.
            Func<string, string, string> target = (suffix, extension) => Path.Combine(folder, Path.GetFileNameWithoutExtension(source) + suffix + extension);
            switch (kind)
            {
                case ToolKind.Extract:
                    // Math.Max turns a missing selection (-1) into the first format.
                    return MediaJobFactory.Extract(source, target("_音频", "." + AudioFormats[Math.Max(0, choice.SelectedIndex)].ToLowerInvariant()));
                case ToolKind.Remux:
                    return MediaJobFactory.Remux(source, target("_转换", "." + VideoFormats[Math.Max(0, choice.SelectedIndex)].ToLowerInvariant()));
                case ToolKind.AudioVideoMerge:
                    // The merged file keeps the video's own extension.
                    return MediaJobFactory.AudioVideoMerge(source, audios[0], target("_合并", Path.GetExtension(source)));
                case ToolKind.Cut:
                    TimeSpan start = ParseTime(startBox.Text), end = ParseTime(endBox.Text);
                    // Thrown as FormatException so RunAsync shows it like a time format error.
                    if (end <= start) throw new FormatException("结束时间必须晚于开始时间。");
                    return MediaJobFactory.Cut(source, target("_剪切", ".mp4"), start, end);
                default:
                    // All videos are passed, in the order they were added.
                    return MediaJobFactory.VideoMerge(videos, target("_合并", ".mp4"), choice.SelectedIndex == 1);
            }
        }

        /// <summary>
        /// Reads “时:分:秒”, “分:秒” or plain seconds, each part possibly with decimals.
        /// </summary>
        private static TimeSpan ParseTime(string text)
        {
            double seconds = 0;
            // Full-width colons are accepted; each part multiplies the running total by 60, so
            // 1:02:03.5 gives 1, then 62, then 3723.5 seconds, and 90 alone is 90 seconds.
            foreach (var part in (text ?? string.Empty).Trim().Replace('：', ':').Split(':'))
            {
                // An empty box splits into one empty part and fails here, as do negative or
                // non-numeric parts; parts above 59 pass, so 1:75 is 135 seconds.
                if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || value < 0)
                    throw new FormatException("时间格式不正确，请按“时:分:秒”填写。");
                seconds = seconds * 60 + value;
            }
            return TimeSpan.FromSeconds(seconds);
        }

        private static string FormatTime(TimeSpan value)
        {
            // Hours come from TotalHours so spans past a day still show, e.g. 26:00:00.00, and the
            // rest uses invariant culture with two decimals.
            return ((int)value.TotalHours).ToString("00") + value.ToString(@"\:mm\:ss\.ff", CultureInfo.InvariantCulture);
        }

        private void SetBusy(bool value)
        {
            busy = value;
            Cursor = value ? Cursors.AppStarting : Cursors.Default;
            videoZone.Enabled = !value;
            if (audioZone != null) audioZone.Enabled = !value;
            inputList.Enabled = !value;
            // Cancel is enabled only while busy.
            cancelButton.Enabled = value;
            if (value)
            {
                progressBar.Value = 0;
                progressLabel.ForeColor = Theme.TextSecondary;
                progressLabel.Text = "正在准备…";
            }
            // The refresh disables start while busy and re-enables it afterwards by the usual
            // rules.
            RefreshInputs();
        }

        private void LayoutPage()
        {
            // Centres the page up to the maximum width, fits the rows to it, then sets the scroll
            // extent from the new bottom.
            UiLayout.LayoutCenteredPage(scroll, page, Theme.WorkspaceMaxWidth, Theme.PageTop, Theme.PageGutter);
            UiLayout.FitVerticalTable(page, page.Width);
            scroll.SetContentHeight(page.Bottom + UiLayout.Scale(scroll, Theme.PageTop));
        }

        private static void OpenFolder(string path)
        {
            // Opens Explorer on the output folder; a failed launch is ignored so a finished job is
            // not reported as an error.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "explorer.exe", Arguments = MediaJobFactory.Quote(path), UseShellExecute = true }); }
            catch { }
        }
    }
}
