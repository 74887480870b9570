/*
 * Lets the user pick files and folders to share over the LAN, lists them, and while a transfer
 * session runs shows its code and per-file progress. Chosen paths go through AddPaths, which
 * expands folders with CollectFiles and drops paths already listed. The start button then creates
 * a LanTransferSession over a copy of the list, and pressing it again disposes that session. The
 * session field is the one switch for the page: while it is set, adding and removing files is
 * refused, the code card shows, and the list shows progress instead of source paths. The add,
 * remove, start, stop and progress paths each end in RefreshFiles, which rebuilds the list and
 * lays out the page again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CysaLin.Services;
using CysaLin.UI;

namespace CysaLin.Views
{
    /// <summary>
    /// LAN file sending: the files to offer, then a session whose six-digit code the receiving
    /// device asks for.
    /// </summary>
    internal sealed class FileTransferView : UserControl, IBusyView
    {
        public event EventHandler BackRequested;
        private readonly ModernScrollHost scroll;
        private readonly TableLayoutPanel page;
        private readonly DropZone dropZone;
        private readonly Control filesCard;
        private readonly Label summary;
        private readonly ResourceCardList fileList;
        private readonly Control codeCard;
        private readonly Label codeLabel;
        private readonly Label senderLabel;
        private readonly Label status;
        private readonly UiButton startButton;
        /// <summary>
        /// Files offered, in the order added; each card's Tag points back to one of these objects,
        /// which is how a removal finds its entry.
        /// </summary>
        private readonly List<LanTransferFile> files = new List<LanTransferFile>();
        /// <summary>
        /// Bytes reported so far in the current session, keyed by the file name in each progress
        /// report; cleared on each start so totals begin at zero.
        /// </summary>
        private readonly Dictionary<string, long> sent = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Null while idle; set only after Start succeeds and cleared by StopSession or Dispose.
        /// </summary>
        private LanTransferSession session;

        public FileTransferView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Window;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            scroll = new ModernScrollHost { Dock = DockStyle.Fill };
            page = UiFactory.Stack(Theme.Window);
            scroll.Content.Controls.Add(page);
            Controls.Add(scroll);
            UiLayout.AddRow(page, UiFactory.ToolPageHeader("局域网传文件", (sender, args) => BackRequested?.Invoke(this, EventArgs.Empty)), Padding.Empty);

            dropZone = new DropZone { Multiple = true, AllowDirectories = true, ShowFolderButton = true, Filter = "所有文件|*.*", DialogTitle = "选择要发送的文件", Prompt = "拖放要发送的文件或文件夹", ActionText = "添加文件", FolderActionText = "添加文件夹" };
            dropZone.FilesChosen += (sender, paths) => AddPaths(paths);
            // The folder button opens a folder picker owned by the form; a cancelled dialog adds
            // nothing.
            dropZone.FolderRequested += (sender, args) =>
            {
                using (var dialog = new FolderBrowserDialog { Description = "添加文件夹", ShowNewFolderButton = false })
                    if (dialog.ShowDialog(FindForm()) == DialogResult.OK) AddPaths(new[] { dialog.SelectedPath });
            };
            UiLayout.AddRow(page, dropZone, new Padding(0, Theme.HeaderGap, 0, Theme.SectionGap));

            codeCard = UiFactory.Card();
            var codeStack = UiFactory.Stack(Theme.Surface);
            UiLayout.AddRow(codeStack, UiFactory.SectionHeader("在接收设备上输入传输码"), new Padding(0, 0, 0, 8));
            codeLabel = new Label { AutoSize = true, Font = Theme.UiFont(30f, FontStyle.Bold), ForeColor = Theme.Accent, BackColor = Theme.Surface };
            senderLabel = new Label { AutoSize = true, Font = Theme.UiFont(9f), ForeColor = Theme.TextSecondary, BackColor = Theme.Surface };
            UiLayout.AddRow(codeStack, codeLabel, new Padding(0, 0, 0, 4));
            UiLayout.AddRow(codeStack, senderLabel, Padding.Empty);
            codeCard.Controls.Add(codeStack);
            UiLayout.AddRow(page, codeCard, new Padding(0, 0, 0, Theme.SectionGap));

            filesCard = UiFactory.Card(18);
            var filesStack = UiFactory.Stack(Theme.Surface);
            summary = new Label { AutoSize = true, Font = Theme.UiFont(8.8f, FontStyle.Bold), ForeColor = Theme.TextSecondary, BackColor = Theme.Surface };
            UiLayout.AddRow(filesStack, UiFactory.SectionHeader("要发送的文件", summary), new Padding(0, 0, 0, 12));
            fileList = new ResourceCardList { Dock = DockStyle.Top };
            // Deferred with BeginInvoke so the list is rebuilt only after the card list's own
            // event returns; the session is checked again at that point, so a removal queued just
            // before a start is ignored.
            fileList.RemoveRequested += (sender, item) => BeginInvoke(new Action(() => { if (session == null) { files.Remove((LanTransferFile)item.Tag); RefreshFiles(); } }));
            UiLayout.AddRow(filesStack, fileList, Padding.Empty);
            filesCard.Controls.Add(filesStack);
            UiLayout.AddRow(page, filesCard, new Padding(0, 0, 0, Theme.SectionGap));

            status = new Label { AutoSize = false, Font = Theme.UiFont(9f), ForeColor = Theme.TextSecondary, BackColor = Theme.Window, TextAlign = ContentAlignment.MiddleLeft };
            startButton = new UiButton { Text = "开始发送", Tone = ButtonTone.Primary, MinimumSize = new Size(132, 42) };
            // One button both starts and stops, chosen by whether a session exists.
            startButton.Click += (sender, args) => { if (session == null) StartSession(); else StopSession(); };
            UiLayout.AddRow(page, UiFactory.ActionBar(status, startButton, Theme.Window), new Padding(0, 0, 0, 24));

            scroll.ViewportSizeChanged += (sender, args) => LayoutPage();
            DpiChangedAfterParent += (sender, args) => LayoutPage();
            // Keeps the scroll extent equal to the page bottom plus the scaled top margin whenever
            // rows grow or shrink, giving the same gap below as above.
            page.SizeChanged += (sender, args) => scroll.SetContentHeight(page.Bottom + UiLayout.Scale(scroll, Theme.PageTop));
            // Puts the page in its idle, empty state: files card hidden, start button disabled.
            RefreshFiles();
        }

        /// <summary>
        /// True for as long as a transfer session is live.
        /// </summary>
        public bool IsBusy { get { return session != null; } }

        /// <summary>
        /// A file is offered under its name; a folder offers every file under it, each under the
        /// folder's name and its path inside the folder.
        /// </summary>
        internal static List<LanTransferFile> CollectFiles(IEnumerable<string> paths)
        {
            var result = new List<LanTransferFile>();
            // Each path is made absolute and loses a trailing separator, so a folder given as
            // C:\Data\Photos\ gets the parent C:\Data rather than itself.
            foreach (var path in paths.Select(value => Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar)))
            {
                // Paths that are neither an existing file nor a folder are skipped without notice.
                if (File.Exists(path))
                    result.Add(NewFile(path, Path.GetFileName(path)));
                else if (Directory.Exists(path))
                {
                    var parent = Path.GetDirectoryName(path) ?? string.Empty;
                    // Files are sorted ordinally for a fixed order; the name is the part after the
                    // parent with forward slashes, so C:\Data\Photos\trip\a.jpg under the folder
                    // C:\Data\Photos becomes Photos/trip/a.jpg.
                    foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).OrderBy(file => file, StringComparer.Ordinal))
                        result.Add(NewFile(file, file.Substring(parent.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/')));
                }
            }
            return result;
        }

        private static LanTransferFile NewFile(string path, string relativePath)
        {
            // Each entry gets a fresh random id, and its length is read once here, so a file that
            // changes size later keeps the length it had when added.
            return new LanTransferFile { Id = Guid.NewGuid().ToString("N"), SourcePath = path, RelativePath = relativePath, Length = new FileInfo(path).Length };
        }

        private void AddPaths(IEnumerable<string> paths)
        {
            // The list is frozen while a session is running.
            if (session != null) return;
            // A file whose source path is already listed, compared ignoring case, is not added a
            // second time.
            files.AddRange(CollectFiles(paths).Where(file => !files.Any(known => string.Equals(known.SourcePath, file.SourcePath, StringComparison.OrdinalIgnoreCase))));
            RefreshFiles();
        }

        private void StartSession()
        {
            // Nothing to offer, so no session is created.
            if (files.Count == 0) return;
            // The session gets its own copy of the list.
            var started = new LanTransferSession(files.ToList());
            try
            {
                started.Start();
            }
            catch (Exception ex)
            {
                // A session that fails to start is disposed and never stored, so the page stays
                // idle and the user can try again.
                started.Dispose();
                MessageBox.Show("无法开始发送：" + ex.Message, "小L工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            session = started;
            sent.Clear();
            // Raised on a pool thread as bytes go out.
            session.TransferProgressChanged += (sender, progress) =>
            {
                // BeginInvoke needs a live window handle, so reports arriving after the page has
                // closed are dropped.
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(new Action(() =>
                {
                    // Drops reports queued by a session that has since been stopped or replaced.
                    if (sender != session) return;
                    // The stored value is the file's completed byte count as reported, not an
                    // increment.
                    sent[progress.FileName] = progress.CompletedBytes;
                    RefreshFiles();
                }));
            };
            codeLabel.Text = session.Code;
            senderLabel.Text = "发送方：" + Environment.MachineName;
            RefreshFiles();
        }

        private void StopSession()
        {
            // Disposing ends the session; clearing the field unlocks the file list, and the
            // refresh hides the code card and restores the start button.
            session?.Dispose();
            session = null;
            RefreshFiles();
        }

        private void RefreshFiles()
        {
            // Idle rows show the source path and can be removed; during a session each row shows
            // bytes sent over its length, looked up by relative path, or a waiting note if nothing
            // was reported for it yet.
            fileList.SetItems(files.Select(file => new ResourceCardItem
            {
                Tag = file,
                Title = file.RelativePath,
                Detail = session == null ? file.SourcePath : (sent.TryGetValue(file.RelativePath, out var done) ? "已发送 " + FormatSize(done) + " / " + FormatSize(file.Length) : "等待接收"),
                TrailingText = FormatSize(file.Length),
                Icon = "\uE8A5",
                CanRemove = session == null
            }));
            fileList.Height = fileList.PreferredViewportHeight(1, 6);
            long total = files.Sum(file => file.Length);
            summary.Text = files.Count + " 个文件，共 " + FormatSize(total);
            filesCard.Visible = files.Count > 0;
            codeCard.Visible = session != null;
            dropZone.Enabled = session == null;
            // Stays enabled during a session, since files cannot be removed then, so the button
            // can always stop it.
            startButton.Enabled = files.Count > 0;
            startButton.Text = session == null ? "开始发送" : "停止发送";
            startButton.Tone = session == null ? ButtonTone.Primary : ButtonTone.Danger;
            status.ForeColor = Theme.TextSecondary;
            // While sending, the status sums every per-file count against the total, so 3 MB and 1
            // MB done of 10 MB reads as 4 MB of 10 MB in the form FormatBytes gives.
            status.Text = session == null ? (files.Count == 0 ? "请添加要发送的文件" : "准备就绪") : "正在等待接收… 已发送 " + FormatSize(sent.Values.Sum()) + " / " + FormatSize(total);
            LayoutPage();
        }

        private static string FormatSize(long bytes)
        {
            return SensitiveInfoService.FormatBytes(bytes);
        }

        private void LayoutPage()
        {
            // Centres the page in the viewport up to the maximum width, fits the table rows to
            // that width, then sets the scroll extent from the new bottom.
            UiLayout.LayoutCenteredPage(scroll, page, Theme.WorkspaceMaxWidth, Theme.PageTop, Theme.PageGutter);
            UiLayout.FitVerticalTable(page, page.Width);
            scroll.SetContentHeight(page.Bottom + UiLayout.Scale(scroll, Theme.PageTop));
        }

        protected override void Dispose(bool disposing)
        {
            // Leaving the page ends the session.
            if (disposing) session?.Dispose();
            session = null;
            base.Dispose(disposing);
        }
    }
}
