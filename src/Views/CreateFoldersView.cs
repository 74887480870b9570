/*
 * Hosts a page that creates many subfolders at once under one chosen folder, from a multi-line
 * list of names. Every edit to the location or the name list calls RefreshAction, which runs the
 * same TryGetFolderNames check that CreateFolders runs again on click. The button enable state and
 * the status label therefore follow the inputs as they are typed. CreateFolders creates the root
 * if it is absent, then makes each folder in its own try block, so one bad name does not stop the
 * rest. It reports the created, skipped and failed counts in the status label.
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
    /// Scrollable tool page whose single-column page table sits inside a ModernScrollHost and is
    /// re-centred by LayoutPage whenever the viewport or DPI changes.
    /// </summary>
    internal sealed class CreateFoldersView : UserControl
    {
        public event EventHandler BackRequested;
        private readonly AppSettings settings;
        private readonly ModernScrollHost scroll;
        private readonly TableLayoutPanel page;
        private readonly PathField rootPath;
        private readonly MultiLineTextField names;
        private readonly UiButton createButton;
        private readonly Label statusLabel;

        public CreateFoldersView(AppSettings settings)
        {
            this.settings = settings;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Window;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            scroll = new ModernScrollHost { Dock = DockStyle.Fill };
            page = new BufferedTableLayoutPanel { AutoSize = false, ColumnCount = 1, RowCount = 0, BackColor = Theme.Window, Margin = Padding.Empty, Padding = Padding.Empty };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            scroll.Content.Controls.Add(page);
            Controls.Add(scroll);

            AddRow(UiFactory.ToolPageHeader("批量创建文件夹", (sender, args) => { if (BackRequested != null) BackRequested(this, EventArgs.Empty); }, null), Padding.Empty);
            var card = UiFactory.Card(24);
            var stack = NewStack();
            AddRow(stack, UiFactory.SectionHeader("创建清单", null, Theme.Surface), new Padding(0, 0, 0, 20));
            // Value is set in the initializer, before the ValueChanged handler below is attached,
            // so the desktop default does not trigger RefreshAction while the later fields are
            // still unassigned.
            rootPath = new PathField { PickFolder = true, Dock = DockStyle.Top, Value = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) };
            rootPath.ValueChanged += (sender, args) => RefreshAction();
            AddRow(stack, UiFactory.FieldBlock("创建位置", rootPath, Theme.Surface), new Padding(0, 0, 0, 22));
            names = new MultiLineTextField { Dock = DockStyle.Top };
            names.ValueChanged += (sender, args) => RefreshAction();
            AddRow(stack, UiFactory.FieldBlock("文件夹名称", names, Theme.Surface), Padding.Empty);
            card.Controls.Add(stack);
            AddRow(card, new Padding(0, Theme.HeaderGap, 0, Theme.SectionGap));

            var actionRow = new BufferedTableLayoutPanel
            {
                AutoSize = false,
                Height = Theme.ActionHeight,
                MinimumSize = new Size(0, Theme.ActionHeight),
                ColumnCount = 2,
                RowCount = 1,
                Dock = DockStyle.Top,
                BackColor = Theme.Window,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            actionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            actionRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            statusLabel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                Font = Theme.UiFont(9F),
                ForeColor = Theme.TextSecondary,
                BackColor = Theme.Window,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty
            };
            createButton = new UiButton { Tone = ButtonTone.Primary, MinimumSize = new Size(138, 42) };
            createButton.Click += (sender, args) => CreateFolders();
            actionRow.Controls.Add(statusLabel, 0, 0);
            actionRow.Controls.Add(createButton, 1, 0);
            AddRow(actionRow, new Padding(0, 0, 0, 24));
            scroll.ViewportSizeChanged += (sender, args) => LayoutPage();
            DpiChangedAfterParent += (sender, args) => LayoutPage();
            // Keeps the scroll extent in step with the page: its bottom edge plus the top margin
            // scaled for the scroll host's DPI.
            page.SizeChanged += (sender, args) => scroll.SetContentHeight(page.Bottom + UiLayout.Scale(scroll, Theme.PageTop));
            // Sets the initial button caption and status hint once the button and label both
            // exist.
            RefreshAction();
        }

        private void CreateFolders()
        {
            string root = rootPath.Value;
            // Blank or whitespace-only locations are refused with a dialog before any disk access.
            if (string.IsNullOrWhiteSpace(root))
            {
                MessageBox.Show("请选择创建位置。", "小L工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            List<string> folderNames;
            string validation;
            // Names are parsed again here rather than cached, so the click acts on exactly the
            // text now in the box.
            if (!TryGetFolderNames(out folderNames, out validation))
            {
                MessageBox.Show(validation, "小L工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Creates the root and any missing parents; this does nothing if the root already
                // exists. A failure here lands in the outer catch and only updates the status
                // label.
                Directory.CreateDirectory(root);
                int created = 0;
                int skipped = 0;
                var failed = new List<string>();
                foreach (string name in folderNames)
                {
                    try
                    {
                        string folderPath = Path.Combine(root, name);
                        // An existing folder counts as skipped, not failed. For example, names a,
                        // b and c with b already present give created 2 and skipped 1.
                        if (Directory.Exists(folderPath))
                        {
                            skipped++;
                            continue;
                        }
                        Directory.CreateDirectory(folderPath);
                        created++;
                    }
                    catch (Exception ex)
                    {
                        // Each failure is recorded as the name followed by the exception message,
                        // and the loop continues with the next name.
                        failed.Add(name + "：" + ex.Message);
                    }
                }
                statusLabel.ForeColor = failed.Count == 0 ? Theme.Success : Theme.Error;
                // When any name failed, the skipped count is left out of the text; only created
                // and failed are reported.
                statusLabel.Text = failed.Count == 0
                    ? skipped == 0 ? "已创建 " + created.ToString() + " 个文件夹" : "已创建 " + created.ToString() + " 个，跳过 " + skipped.ToString() + " 个"
                    : "已创建 " + created.ToString() + " 个，失败 " + failed.Count.ToString() + " 个";
                if (failed.Count > 0)
                {
                    // Only the first eight failure lines go into the dialog, which keeps it small
                    // for long lists.
                    MessageBox.Show(string.Join(Environment.NewLine, failed.Take(8)), "小L工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                // Explorer opens only when at least one new folder was made, so a run that only
                // skipped folders does not open a window.
                if (created > 0 && settings.OpenFolderAfterCompletion)
                {
                    OpenFolder(root);
                }
            }
            catch (Exception ex)
            {
                statusLabel.ForeColor = Theme.Error;
                statusLabel.Text = ex.Message;
            }
        }

        private void RefreshAction()
        {
            List<string> folderNames;
            string validation;
            // Valid means at least one acceptable name and a non-blank location. The null check on
            // rootPath guards calls made before that field is assigned.
            bool valid = TryGetFolderNames(out folderNames, out validation) && !string.IsNullOrWhiteSpace(rootPath == null ? string.Empty : rootPath.Value);
            createButton.Enabled = valid;
            createButton.Text = valid ? "创建 " + folderNames.Count.ToString() + " 个文件夹" : "创建文件夹";
            if (statusLabel == null) return;
            if (valid)
            {
                statusLabel.ForeColor = Theme.TextSecondary;
                statusLabel.Text = "已识别 " + folderNames.Count.ToString() + " 个有效名称";
            }
            else if (names != null && names.Lines.Any(line => !string.IsNullOrWhiteSpace(line)))
            {
                statusLabel.ForeColor = Theme.Warning;
                statusLabel.Text = string.IsNullOrWhiteSpace(validation) ? "请选择创建位置" : validation;
            }
            else
            {
                statusLabel.ForeColor = Theme.TextMuted;
                statusLabel.Text = "每行输入一个文件夹名称";
            }
        }

        private bool TryGetFolderNames(out List<string> folderNames, out string validation)
        {
            // Lines are trimmed, blanks are dropped and duplicates are merged without regard to
            // case. For example, "Docs", " docs " and "" become the single entry "Docs".
            folderNames = names == null ? new List<string>() : names.Lines
                .Select(line => (line ?? string.Empty).Trim())
                .Where(line => line.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            validation = string.Empty;
            if (folderNames.Count == 0)
            {
                validation = "请输入文件夹名称。";
                return false;
            }
            char[] invalidChars = Path.GetInvalidFileNameChars();
            // Returns the first name that breaks any rule: "." or "..", a trailing dot or space, a
            // reserved device name, a character in GetInvalidFileNameChars, or a path separator.
            string invalid = folderNames.FirstOrDefault(name =>
                name == "." ||
                name == ".." ||
                name.EndsWith(".", StringComparison.Ordinal) ||
                name.EndsWith(" ", StringComparison.Ordinal) ||
                IsReservedWindowsName(name) ||
                name.IndexOfAny(invalidChars) >= 0 ||
                name.Contains("\\") ||
                name.Contains("/"));
            // Only the first offending name is reported, not all of them.
            if (invalid != null)
            {
                validation = "文件夹名称无效：" + invalid;
                return false;
            }
            return true;
        }

        private static bool IsReservedWindowsName(string name)
        {
            // Only the part before the first dot is checked, trimmed and upper-cased, so "con.txt"
            // and "Nul " both count as reserved.
            string root = (name ?? string.Empty).Split('.')[0].Trim().ToUpperInvariant();
            if (root == "CON" || root == "PRN" || root == "AUX" || root == "NUL")
            {
                return true;
            }
            // COM and LPT are reserved only with one trailing digit from 1 to 9. "COM1" and "lpt9"
            // match, while "COM0" fails the digit test and "COM10" fails the length test.
            if (root.Length == 4 && (root.StartsWith("COM", StringComparison.Ordinal) || root.StartsWith("LPT", StringComparison.Ordinal)))
            {
                return root[3] >= '1' && root[3] <= '9';
            }
            return false;
        }

        /// <summary>
        /// Builds an auto-sizing one-column stack on the surface colour, which fills the card.
        /// </summary>
        private static TableLayoutPanel NewStack()
        {
            return new BufferedTableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 0,
                Dock = DockStyle.Top,
                BackColor = Theme.Surface,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F) }
            };
        }

        /// <summary>
        /// Adds a row to the page table; the static overload takes any target table, such as the
        /// card stack.
        /// </summary>
        private void AddRow(Control control, Padding margin) { AddRow(page, control, margin); }
        private static void AddRow(TableLayoutPanel parent, Control control, Padding margin) { UiLayout.AddRow(parent, control, margin); }

        /// <summary>
        /// Centres the page at no more than the workspace width, fits the table rows to that width,
        /// and then updates the scroll height to match.
        /// </summary>
        private void LayoutPage()
        {
            UiLayout.LayoutCenteredPage(scroll, page, Theme.WorkspaceMaxWidth, Theme.PageTop, Theme.PageGutter);
            UiLayout.FitVerticalTable(page, page.Width);
            scroll.SetContentHeight(page.Bottom + UiLayout.Scale(scroll, Theme.PageTop));
        }

        private static void OpenFolder(string path)
        {
            // Starts Explorer on the quoted path. Any exception from starting the process is
            // ignored, so the status already shown is kept.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "explorer.exe", Arguments = MediaJobFactory.Quote(path), UseShellExecute = true }); }
            catch { }
        }
    }
}
