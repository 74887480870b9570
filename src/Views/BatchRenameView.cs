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
    /// Batch rename: files and folders, a pattern of parts, a live preview, rename and undo.
    /// </summary>
    internal sealed class BatchRenameView : UserControl
    {
        private static readonly string[] KindNames = { "原文件名", "分隔符", "文字", "序号", "日期" };

        public event EventHandler BackRequested;
        private readonly ModernScrollHost scroll;
        private readonly TableLayoutPanel page;
        private readonly TableLayoutPanel tokenRows;
        private readonly Control itemsCard;
        private readonly ResourceCardList itemList;
        private readonly Label status;
        private readonly UiButton renameButton;
        private readonly UiButton undoButton;
        private readonly List<RenameItem> items = new List<RenameItem>();
        private readonly List<RenameToken> tokens = new List<RenameToken> { new RenameToken { Kind = RenameTokenKind.OriginalName } };

        public BatchRenameView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Window;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            scroll = new ModernScrollHost { Dock = DockStyle.Fill };
            page = UiFactory.Stack(Theme.Window);
            scroll.Content.Controls.Add(page);
            Controls.Add(scroll);
            UiLayout.AddRow(page, UiFactory.ToolPageHeader("批量重命名", (sender, args) => BackRequested?.Invoke(this, EventArgs.Empty)), Padding.Empty);

            var dropZone = new DropZone { Multiple = true, AllowDirectories = true, ShowFolderButton = true, Filter = "所有文件|*.*", DialogTitle = "选择文件", Prompt = "拖放文件或文件夹到这里", ActionText = "添加文件", FolderActionText = "添加文件夹" };
            dropZone.FilesChosen += (sender, paths) => AddPaths(paths);
            dropZone.FolderRequested += (sender, args) =>
            {
                using (var dialog = new FolderBrowserDialog { Description = "添加文件夹", ShowNewFolderButton = false })
                    if (dialog.ShowDialog(FindForm()) == DialogResult.OK) AddPaths(new[] { dialog.SelectedPath });
            };
            UiLayout.AddRow(page, dropZone, new Padding(0, Theme.HeaderGap, 0, Theme.SectionGap));

            var patternCard = UiFactory.Card(20);
            var pattern = UiFactory.Stack(Theme.Surface);
            UiLayout.AddRow(pattern, UiFactory.SectionHeader("命名规则"), new Padding(0, 0, 0, 12));
            tokenRows = UiFactory.Stack(Theme.Surface);
            UiLayout.AddRow(pattern, tokenRows, new Padding(0, 0, 0, 6));
            var addButtons = new BufferedFlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, BackColor = Theme.Surface, Margin = Padding.Empty };
            for (int i = 0; i < KindNames.Length; i++)
            {
                var kind = (RenameTokenKind)i;
                var add = new UiButton { Text = "+ " + KindNames[i], Tone = ButtonTone.Secondary, Margin = new Padding(0, 0, 8, 8), Padding = new Padding(14, 8, 14, 8) };
                add.Click += (sender, args) => { tokens.Add(new RenameToken { Kind = kind, Value = kind == RenameTokenKind.Separator ? "_" : kind == RenameTokenKind.Date ? "yyyyMMdd" : string.Empty }); RebuildTokens(); };
                addButtons.Controls.Add(add);
            }
            UiLayout.AddRow(pattern, addButtons, Padding.Empty);
            patternCard.Controls.Add(pattern);
            UiLayout.AddRow(page, patternCard, new Padding(0, 0, 0, Theme.SectionGap));

            itemsCard = UiFactory.Card(18);
            var itemsStack = UiFactory.Stack(Theme.Surface);
            UiLayout.AddRow(itemsStack, UiFactory.SectionHeader("预览（勾选的项目会被重命名）"), new Padding(0, 0, 0, 12));
            itemList = new ResourceCardList { Dock = DockStyle.Top };
            itemList.SelectionChanged += (sender, row) => { ((RenameItem)row.Tag).Selected = row.Selected; RefreshPreview(); };
            itemList.RemoveRequested += (sender, row) => BeginInvoke(new Action(() => { items.Remove((RenameItem)row.Tag); RefreshPreview(); }));
            UiLayout.AddRow(itemsStack, itemList, Padding.Empty);
            itemsCard.Controls.Add(itemsStack);
            UiLayout.AddRow(page, itemsCard, new Padding(0, 0, 0, Theme.SectionGap));

            status = new Label { AutoSize = false, Font = Theme.UiFont(9f), ForeColor = Theme.TextSecondary, BackColor = Theme.Window, TextAlign = ContentAlignment.MiddleLeft };
            renameButton = new UiButton { Text = "重命名", Tone = ButtonTone.Primary, MinimumSize = new Size(120, 42), Margin = new Padding(10, 0, 0, 0) };
            undoButton = new UiButton { Text = "撤销", Tone = ButtonTone.Secondary, MinimumSize = new Size(96, 42) };
            renameButton.Click += (sender, args) => Rename();
            undoButton.Click += (sender, args) => Undo();
            var buttons = new BufferedFlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, BackColor = Theme.Window, Margin = Padding.Empty };
            buttons.Controls.Add(undoButton);
            buttons.Controls.Add(renameButton);
            UiLayout.AddRow(page, UiFactory.ActionBar(status, buttons, Theme.Window), new Padding(0, 0, 0, 24));

            scroll.ViewportSizeChanged += (sender, args) => LayoutPage();
            DpiChangedAfterParent += (sender, args) => LayoutPage();
            page.SizeChanged += (sender, args) => scroll.SetContentHeight(page.Bottom + UiLayout.Scale(scroll, Theme.PageTop));
            RebuildTokens();
        }

        /// <summary>
        /// A folder is an item itself, not the files in it.
        /// </summary>
        private void AddPaths(IEnumerable<string> paths)
        {
            foreach (var path in paths.Select(value => Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar)))
            {
                bool directory = Directory.Exists(path);
                if ((directory || File.Exists(path)) && !items.Any(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase)))
                    items.Add(new RenameItem { Path = path, IsDirectory = directory });
            }
            RefreshPreview();
        }

        private void RebuildTokens()
        {
            UiLayout.WithRedrawSuspended(tokenRows, () =>
            {
                UiLayout.ResetRows(tokenRows);
                foreach (var token in tokens) UiLayout.AddRow(tokenRows, TokenRow(token), new Padding(0, 0, 0, 8));
            });
            RefreshPreview();
        }

        /// <summary>
        /// One part of the pattern: its kind, its fields, and a remove button.
        /// </summary>
        private Control TokenRow(RenameToken token)
        {
            var row = new BufferedFlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, BackColor = Theme.Surface, Margin = Padding.Empty };
            row.Controls.Add(new Label { Text = KindNames[(int)token.Kind], AutoSize = false, Size = new Size(76, 36), TextAlign = ContentAlignment.MiddleLeft, Font = Theme.UiFont(9f, FontStyle.Bold), ForeColor = Theme.Text, BackColor = Theme.Surface });
            switch (token.Kind)
            {
                case RenameTokenKind.OriginalName:
                    var mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90, Font = Theme.UiFont(9f), Margin = new Padding(0, 6, 8, 0) };
                    mode.Items.AddRange(new object[] { "保留", "替换" });
                    mode.SelectedIndex = token.OriginalNameMode == "replace" ? 1 : 0;
                    row.Controls.Add(mode);
                    var find = Field(row, "查找", token.FindText, value => token.FindText = value);
                    var replacement = Field(row, "替换为", token.ReplacementText, value => token.ReplacementText = value);
                    find.Enabled = replacement.Enabled = mode.SelectedIndex == 1;
                    mode.SelectedIndexChanged += (sender, args) =>
                    {
                        token.OriginalNameMode = mode.SelectedIndex == 1 ? "replace" : "keep";
                        find.Enabled = replacement.Enabled = mode.SelectedIndex == 1;
                        RefreshPreview();
                    };
                    break;
                case RenameTokenKind.Sequence:
                    Field(row, "起始", token.Start.ToString(), value => token.Start = int.TryParse(value, out var start) ? start : 1);
                    Field(row, "位数", token.Digits.ToString(), value => token.Digits = int.TryParse(value, out var digits) ? Math.Max(1, Math.Min(9, digits)) : 1);
                    break;
                case RenameTokenKind.Date:
                    Field(row, "格式", token.Value, value => token.Value = value);
                    break;
                default:
                    Field(row, "内容", token.Value, value => token.Value = value);
                    break;
            }
            var remove = new UiButton { Text = "移除", Tone = ButtonTone.Quiet, MinimumSize = new Size(0, 36), Padding = new Padding(10, 6, 10, 6), Margin = Padding.Empty };
            remove.Click += (sender, args) => BeginInvoke(new Action(() => { tokens.Remove(token); RebuildTokens(); }));
            row.Controls.Add(remove);
            return row;
        }

        private TextBox Field(Control row, string caption, string value, Action<string> changed)
        {
            row.Controls.Add(new Label { Text = caption, AutoSize = false, Size = new Size(52, 36), TextAlign = ContentAlignment.MiddleRight, Font = Theme.UiFont(8.6f), ForeColor = Theme.TextSecondary, BackColor = Theme.Surface, Margin = new Padding(0, 0, 6, 0) });
            var box = new TextBox { Text = value, Width = 120, BorderStyle = BorderStyle.FixedSingle, Font = Theme.UiFont(9.5f), Margin = new Padding(0, 6, 10, 0) };
            box.TextChanged += (sender, args) => { changed(box.Text); RefreshPreview(); };
            row.Controls.Add(box);
            return box;
        }

        private void RefreshPreview()
        {
            RenameService.Preview(items, tokens);
            itemList.SetItems(items.Select(item => new ResourceCardItem
            {
                Tag = item,
                Title = item.CurrentName,
                Detail = item.Error ?? "→ " + item.ProposedName,
                TrailingText = item.TypeKey,
                Icon = item.IsDirectory ? "\uE8B7" : "\uE8A5",
                Selected = item.Selected,
                ShowCheckBox = true,
                CanRemove = true,
                HasError = item.Error != null && item.Selected
            }));
            itemList.Height = itemList.PreferredViewportHeight(1, 8);
            itemsCard.Visible = items.Count > 0;
            renameButton.Enabled = items.Any(item => item.Selected && item.Error == null && item.ProposedName != item.CurrentName);
            undoButton.Enabled = RenameService.CanUndo;
            LayoutPage();
        }

        private void Rename()
        {
            var failures = new List<string>();
            var history = RenameService.Apply(items, failures);
            ShowOutcome("已重命名 " + history.Records.Count + " 项", failures);
        }

        private void Undo()
        {
            var failures = new List<string>();
            var restored = RenameService.UndoLast(failures);
            // Items still shown under a new name get their old path back.
            foreach (var record in restored)
                foreach (var item in items.Where(item => string.Equals(item.Path, record.NewPath, StringComparison.OrdinalIgnoreCase)))
                    item.Path = record.OldPath;
            ShowOutcome("已撤销 " + restored.Count + " 项", failures);
        }

        private void ShowOutcome(string done, List<string> failures)
        {
            RefreshPreview();
            status.ForeColor = failures.Count == 0 ? Theme.Success : Theme.Error;
            status.Text = failures.Count == 0 ? done : done + "，失败 " + failures.Count + " 项";
            if (failures.Count > 0)
                MessageBox.Show(string.Join(Environment.NewLine, failures.Take(8)), "小L工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void LayoutPage()
        {
            UiLayout.LayoutCenteredPage(scroll, page, Theme.WorkspaceMaxWidth, Theme.PageTop, Theme.PageGutter);
            UiLayout.FitVerticalTable(page, page.Width);
            scroll.SetContentHeight(page.Bottom + UiLayout.Scale(scroll, Theme.PageTop));
        }
    }
}
