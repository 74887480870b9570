/*
 * Builds the PDF merge and split pages on one shared base control. The drop zone feeds chosen
 * paths into an ordered file list, and each file's page count is read once and cached as display
 * text. The run button passes the output folder to the subclass's Prepare, which runs on the UI
 * thread where it can validate options or ask a question. The delegate Prepare returns then runs
 * on a thread-pool task while the page is marked busy, and the list of written files is reported
 * in the status line and a message box. The merge page collects many files in order, while the
 * split page keeps one file and adds a method choice and a ranges box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CysaLin.Services;
using CysaLin.UI;

namespace CysaLin.Views
{
    /// <summary>
    /// What the two PDF pages share: header, drop zone, file list, output folder and action bar,
    /// with the work run off the UI thread.
    /// </summary>
    internal abstract class PdfToolView : UserControl, IBusyView
    {
        public event EventHandler BackRequested;
        protected readonly AppSettings settings;
        /// <summary>
        /// Full paths in display order, which is also the merge order; in single-file mode it holds
        /// at most one entry.
        /// </summary>
        protected readonly List<string> files = new List<string>();
        /// <summary>
        /// Keyed case-insensitively and holding either "N 页" or a "无法读取：" message. RefreshFiles
        /// looks up every listed path, so each path must get an entry before a refresh. Entries are
        /// never removed, so a file that is removed and added again reuses its earlier text.
        /// </summary>
        protected readonly Dictionary<string, string> pageCounts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        protected readonly TableLayoutPanel options;
        protected readonly PathField output;
        protected readonly Label status;
        protected readonly UiButton runButton;
        private readonly ModernScrollHost scroll;
        private readonly TableLayoutPanel page;
        private readonly DropZone dropZone;
        private readonly Control filesCard;
        private readonly ResourceCardList fileList;
        private readonly bool multiple;
        /// <summary>
        /// Set only through SetBusy around the background work. AddFiles, the remove handler and
        /// RunAsync check it so the list cannot change while work runs.
        /// </summary>
        private bool busy;

        protected PdfToolView(string title, string action, bool multiple, AppSettings settings)
        {
            this.settings = settings;
            this.multiple = multiple;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Window;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            scroll = new ModernScrollHost { Dock = DockStyle.Fill };
            page = UiFactory.Stack(Theme.Window);
            scroll.Content.Controls.Add(page);
            Controls.Add(scroll);
            // The header's back action raises BackRequested with this view as sender.
            UiLayout.AddRow(page, UiFactory.ToolPageHeader(title, (sender, args) => BackRequested?.Invoke(this, EventArgs.Empty)), Padding.Empty);

            dropZone = new DropZone { Multiple = multiple, AllowedExtensions = FileTypePolicy.PdfExtensions, Filter = FileTypePolicy.PdfFilter, DialogTitle = "选择 PDF", Prompt = "拖放 PDF 到这里", ActionText = multiple ? "添加 PDF" : "选择 PDF" };
            dropZone.FilesChosen += (sender, paths) => AddFiles(paths);
            UiLayout.AddRow(page, dropZone, new Padding(0, Theme.HeaderGap, 0, Theme.SectionGap));

            filesCard = UiFactory.Card(18);
            var filesStack = UiFactory.Stack(Theme.Surface);
            UiLayout.AddRow(filesStack, UiFactory.SectionHeader(multiple ? "合并顺序" : "文件"), new Padding(0, 0, 0, 12));
            fileList = new ResourceCardList { Dock = DockStyle.Top };
            // Removal is posted with BeginInvoke so the list is rebuilt after the card's own event
            // handler returns, and busy is checked at the moment it actually runs.
            fileList.RemoveRequested += (sender, item) => BeginInvoke(new Action(() => { if (!busy) { files.Remove((string)item.Tag); RefreshFiles(); } }));
            UiLayout.AddRow(filesStack, fileList, Padding.Empty);
            filesCard.Controls.Add(filesStack);
            UiLayout.AddRow(page, filesCard, new Padding(0, 0, 0, Theme.SectionGap));

            var optionsCard = UiFactory.Card(20);
            options = UiFactory.Stack(Theme.Surface);
            output = new PathField { PickFolder = true };
            UiLayout.AddRow(options, UiFactory.FieldBlock("输出文件夹", output, Theme.Surface), Padding.Empty);
            optionsCard.Controls.Add(options);
            UiLayout.AddRow(page, optionsCard, new Padding(0, 0, 0, Theme.SectionGap));

            status = new Label { AutoSize = false, Font = Theme.UiFont(9f), ForeColor = Theme.TextSecondary, BackColor = Theme.Window, TextAlign = ContentAlignment.MiddleLeft };
            runButton = new UiButton { Text = action, Tone = ButtonTone.Primary, MinimumSize = new Size(120, 42) };
            // RunAsync catches failures from the work itself and shows them, so they do not escape
            // this handler.
            runButton.Click += async (sender, args) => await RunAsync();
            UiLayout.AddRow(page, UiFactory.ActionBar(status, runButton, Theme.Window), new Padding(0, 0, 0, 24));

            scroll.ViewportSizeChanged += (sender, args) => LayoutPage();
            DpiChangedAfterParent += (sender, args) => LayoutPage();
            // Keeps the scroll height in step when the page resizes by itself, outside a
            // LayoutPage call.
            page.SizeChanged += (sender, args) => scroll.SetContentHeight(page.Bottom + UiLayout.Scale(scroll, Theme.PageTop));
        }

        public bool IsBusy { get { return busy; } }

        /// <summary>
        /// Checks the options on the UI thread and returns the work, which gives the files it wrote.
        /// </summary>
        protected abstract Func<List<string>> Prepare(string folder);

        /// <summary>
        /// Keeps only existing PDFs, turns them into full paths, skips any already listed
        /// regardless of case and caps the count. With multiple set, at most MaxBatchFiles minus
        /// the current count are added. Without it, the list is cleared and only the first new path
        /// is kept.
        /// </summary>
        private void AddFiles(IEnumerable<string> paths)
        {
            if (busy) return;
            var added = FileTypePolicy.ExistingAllowedFiles(paths, FileTypePolicy.PdfExtensions).Select(Path.GetFullPath).ToList();
            // Returning before the clear means a drop with no usable PDF leaves the current single
            // file in place.
            if (added.Count == 0) return;
            if (!multiple) files.Clear();
            files.AddRange(added.Where(path => !files.Contains(path, StringComparer.OrdinalIgnoreCase)).Take(multiple ? FileTypePolicy.MaxBatchFiles - files.Count : 1).ToList());
            // In single mode the output folder always follows the new file; when adding more files
            // it is filled only if still blank.
            if (string.IsNullOrWhiteSpace(output.Value) || !multiple) output.Value = settings.ResolveOutputDirectory(files[0]);
            foreach (var path in files.Where(path => !pageCounts.ContainsKey(path)))
            {
                // Page counts are read synchronously on the UI thread. A failure is stored as text
                // rather than thrown, so one unreadable file does not stop the others.
                try { pageCounts[path] = PdfService.GetPageCount(path) + " 页"; }
                catch (Exception ex) { pageCounts[path] = "无法读取：" + ex.Message; }
            }
            RefreshFiles();
        }

        /// <summary>
        /// Rebuilds every card from files. Merge cards are numbered, for example "2. b.pdf", and
        /// HasError picks up the failure prefix that AddFiles stored.
        /// </summary>
        protected void RefreshFiles()
        {
            fileList.SetItems(files.Select((path, index) => new ResourceCardItem
            {
                Tag = path,
                Title = (multiple ? (index + 1) + ". " : string.Empty) + Path.GetFileName(path),
                Detail = Path.GetDirectoryName(path),
                TrailingText = pageCounts[path],
                HasError = pageCounts[path].StartsWith("无法读取", StringComparison.Ordinal),
                Icon = "\uE8A5",
                CanRemove = true
            }));
            fileList.Height = fileList.PreferredViewportHeight(1, 5);
            // An empty list hides the card and disables running.
            filesCard.Visible = files.Count > 0;
            runButton.Enabled = !busy && files.Count > 0;
            LayoutPage();
        }

        /// <summary>
        /// Both a missing folder and any validation error from Prepare go through the same
        /// ShowError path, before the page turns busy. A null result from Prepare means the user
        /// declined, and nothing happens.
        /// </summary>
        private async Task RunAsync()
        {
            if (busy || files.Count == 0) return;
            // The folder is read once, so later edits to the field do not change where completion
            // opens.
            string folder = output.Value;
            Func<List<string>> work;
            try
            {
                if (string.IsNullOrWhiteSpace(folder)) throw new FormatException("请选择输出文件夹。");
                work = Prepare(folder);
            }
            catch (Exception ex)
            {
                ShowError(ex);
                return;
            }
            if (work == null) return;
            SetBusy(true);
            List<string> written = null;
            Exception failure = null;
            try { written = await Task.Run(work); }
            catch (Exception ex) { failure = ex; }
            finally { SetBusy(false); }
            if (failure != null)
            {
                status.ForeColor = Theme.Error;
                status.Text = "处理失败";
                ShowError(failure);
                return;
            }
            status.ForeColor = Theme.Success;
            status.Text = "已生成 " + written.Count + " 个文件";
            // The dialog lists at most the first eight written paths, while the count covers all
            // of them.
            MessageBox.Show("已生成 " + written.Count + " 个文件：\r\n" + string.Join("\r\n", written.Take(8)), "小L工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
            if (settings.OpenFolderAfterCompletion) OpenFolder(folder);
        }

        /// <summary>
        /// PdfService's own message; an ArgumentException's added parameter line is left off.
        /// </summary>
        private static void ShowError(Exception ex)
        {
            MessageBox.Show(ex.Message.Split('\n')[0].Trim(), "小L工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The status text is set only when entering busy; RunAsync writes the success or failure
        /// text afterwards.
        /// </summary>
        private void SetBusy(bool value)
        {
            busy = value;
            Cursor = value ? Cursors.WaitCursor : Cursors.Default;
            dropZone.Enabled = !value;
            fileList.Enabled = !value;
            runButton.Enabled = !value && files.Count > 0;
            if (value) { status.ForeColor = Theme.TextSecondary; status.Text = "正在处理…"; }
        }

        protected void LayoutPage()
        {
            // Centres the page up to the workspace width, fits the table rows to that width, then
            // sets the scroll height to the page bottom plus the scaled top margin.
            UiLayout.LayoutCenteredPage(scroll, page, Theme.WorkspaceMaxWidth, Theme.PageTop, Theme.PageGutter);
            UiLayout.FitVerticalTable(page, page.Width);
            scroll.SetContentHeight(page.Bottom + UiLayout.Scale(scroll, Theme.PageTop));
        }

        private static void OpenFolder(string path)
        {
            // The path is quoted for Explorer's command line, and any failure to start it is
            // ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "explorer.exe", Arguments = MediaJobFactory.Quote(path), UseShellExecute = true }); }
            catch { }
        }
    }

    internal sealed class PdfMergeView : PdfToolView
    {
        public PdfMergeView(AppSettings settings) : base("PDF 合并", "合并", true, settings)
        {
            // Called once the base is built, so the empty file card starts hidden and the run
            // button disabled.
            RefreshFiles();
        }

        /// <summary>
        /// The merged file is named after the first PDF; an existing one is replaced only after a
        /// question when the settings ask for it.
        /// </summary>
        protected override Func<List<string>> Prepare(string folder)
        {
            // The delegate keeps its own copy of the input order.
            var inputs = files.ToList();
            // A first input "报告.pdf" with folder "out" gives "out\报告_合并.pdf".
            var target = Path.Combine(folder, Path.GetFileNameWithoutExtension(inputs[0]) + "_合并.pdf");
            if (File.Exists(target) && settings.ConfirmBeforeOverwrite &&
                MessageBox.Show("输出文件已存在，是否覆盖？\r\n" + target, "小L工具箱", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return null;
            // The merge gives one output path, wrapped as a one-item list for RunAsync.
            return () => new List<string> { PdfService.Merge(inputs, target) };
        }
    }

    internal sealed class PdfSplitView : PdfToolView
    {
        private readonly ChoiceStrip method;
        /// <summary>
        /// Enabled only while the second method, page ranges, is chosen.
        /// </summary>
        private readonly TextBox ranges;

        public PdfSplitView(AppSettings settings) : base("PDF 拆分", "拆分", false, settings)
        {
            method = new ChoiceStrip();
            method.SetItems(new[] { "每页一个文件", "按页码范围" });
            ranges = new TextBox { BorderStyle = BorderStyle.FixedSingle, Font = Theme.UiFont(9.5f), ForeColor = Theme.Text, BackColor = Theme.Surface, Enabled = false };
            method.SelectedIndexChanged += (sender, args) => ranges.Enabled = method.SelectedIndex == 1;
            // Inserted above the output folder, which the base class put in the first row.
            var folderRow = options.GetControlFromPosition(0, 0);
            options.Controls.Remove(folderRow);
            // Row styles and the row count are reset so the next AddRow calls start again from the
            // first row, and the removed folder block is appended last.
            options.RowStyles.Clear();
            options.RowCount = 0;
            UiLayout.AddRow(options, UiFactory.FieldBlock("拆分方式", method, Theme.Surface), new Padding(0, 0, 0, 18));
            UiLayout.AddRow(options, UiFactory.FieldBlock("页码范围（如 1-3，5：每段一个文件）", ranges, Theme.Surface), new Padding(0, 0, 0, 18));
            UiLayout.AddRow(options, folderRow, Padding.Empty);
            RefreshFiles();
        }

        protected override Func<List<string>> Prepare(string folder)
        {
            // RunAsync only calls this when files is non-empty, and this page keeps one file.
            string input = files[0];
            if (method.SelectedIndex == 0) return () => PdfService.SplitEveryPage(input, folder);
            // The ranges are checked against the page count before anything is written.
            string text = ranges.Text;
            // The result is discarded; only a thrown error matters here, which RunAsync shows
            // without going busy. The page count is read on the UI thread for this check.
            PdfService.ParseRanges(text, PdfService.GetPageCount(input));
            // The text is captured now, so edits to the box during the work do not change it.
            return () => PdfService.SplitRanges(input, folder, text);
        }
    }
}
