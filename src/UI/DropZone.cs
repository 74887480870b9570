using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CysaLin.UI
{
    /// <summary>
    /// The upload area of a tool page: files are dropped on it or picked with its button, and
    /// FilesChosen hands on their paths. Dropped paths are kept when they are files with an
    /// allowed extension, or folders when AllowDirectories is set.
    /// </summary>
    internal sealed class DropZone : SurfacePanel
    {
        private readonly Label promptLabel;
        private readonly Label hintLabel;
        private readonly UiButton fileButton;
        private readonly UiButton folderButton;
        private bool expandedEmptyState;
        private string[] allowedExtensions = new string[0];

        public event Action<object, string[]> FilesChosen;
        public event EventHandler FolderRequested;

        public DropZone()
        {
            AutoSize = false;
            BorderColor = Theme.BorderStrong;
            CornerRadius = Theme.RadiusLarge;
            AllowDrop = true;
            Padding = new Padding(20);
            Height = Theme.UploadAreaHeight;
            MinimumSize = new Size(0, Theme.UploadAreaHeight);

            var layout = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = Theme.Surface, Margin = Padding.Empty, Padding = Padding.Empty };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            promptLabel = new Label { AutoSize = true, Anchor = AnchorStyles.None, Font = Theme.UiFont(11f, FontStyle.Bold), ForeColor = Theme.Text, BackColor = Theme.Surface, Margin = new Padding(0, 0, 0, 6), Text = "拖放文件到这里" };
            hintLabel = new Label { AutoSize = true, Anchor = AnchorStyles.None, Font = Theme.UiFont(8.6f), ForeColor = Theme.TextMuted, BackColor = Theme.Surface, Margin = new Padding(0, 0, 0, 14) };
            fileButton = new UiButton { Text = "添加文件", Tone = ButtonTone.Primary, MinimumSize = new Size(112, 40), Margin = new Padding(0, 0, 10, 0) };
            folderButton = new UiButton { Text = "添加文件夹", Tone = ButtonTone.Secondary, MinimumSize = new Size(112, 40), Margin = Padding.Empty, Visible = false };
            fileButton.Click += (sender, args) => PickFiles();
            folderButton.Click += (sender, args) => FolderRequested?.Invoke(this, EventArgs.Empty);
            var buttons = new BufferedFlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Anchor = AnchorStyles.None, WrapContents = false, BackColor = Theme.Surface, Margin = Padding.Empty, Padding = Padding.Empty };
            buttons.Controls.Add(fileButton);
            buttons.Controls.Add(folderButton);
            layout.Controls.Add(promptLabel, 0, 1);
            layout.Controls.Add(hintLabel, 0, 2);
            layout.Controls.Add(buttons, 0, 3);
            Controls.Add(layout);

            // Drops land on whichever child is under the pointer, so every part takes them.
            foreach (var control in new Control[] { this, layout, promptLabel, hintLabel, buttons })
            {
                control.AllowDrop = true;
                control.DragEnter += OnDragEnter;
                control.DragDrop += OnDragDrop;
            }
        }

        /// <summary>
        /// The tall form shown while a page has no files yet.
        /// </summary>
        public bool ExpandedEmptyState
        {
            get { return expandedEmptyState; }
            set
            {
                expandedEmptyState = value;
                int height = UiLayout.Scale(this, value ? Theme.EmptyUploadAreaHeight : Theme.UploadAreaHeight);
                MinimumSize = new Size(0, height);
                Height = height;
            }
        }

        public bool Multiple { get; set; }
        public bool AllowDirectories { get; set; }
        public bool ShowFolderButton { get { return folderButton.Visible; } set { folderButton.Visible = value; } }
        public string Filter { get; set; }
        public string DialogTitle { get; set; }
        public string Prompt { get { return promptLabel.Text; } set { promptLabel.Text = value; } }
        public string ActionText { get { return fileButton.Text; } set { fileButton.Text = value; } }
        public string FolderActionText { get { return folderButton.Text; } set { folderButton.Text = value; } }

        public IEnumerable<string> AllowedExtensions
        {
            get { return allowedExtensions; }
            set
            {
                allowedExtensions = (value ?? Enumerable.Empty<string>()).ToArray();
                hintLabel.Text = allowedExtensions.Length == 0 ? string.Empty
                    : "支持 " + string.Join("、", allowedExtensions.Select(item => item.TrimStart('.').ToUpperInvariant()).Distinct());
            }
        }

        private void PickFiles()
        {
            using (var dialog = new OpenFileDialog { Multiselect = Multiple, Filter = Filter ?? string.Empty, Title = DialogTitle ?? string.Empty, CheckFileExists = true })
            {
                if (dialog.ShowDialog(FindForm()) == DialogResult.OK && dialog.FileNames.Length > 0)
                    FilesChosen?.Invoke(this, dialog.FileNames);
            }
        }

        private void OnDragEnter(object sender, DragEventArgs e)
        {
            e.Effect = Enabled && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void OnDragDrop(object sender, DragEventArgs e)
        {
            if (!Enabled || !(e.Data.GetData(DataFormats.FileDrop) is string[] dropped)) return;
            var accepted = dropped
                .Where(path => (File.Exists(path) && (allowedExtensions.Length == 0 || allowedExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)))
                               || (AllowDirectories && Directory.Exists(path)))
                .Take(Multiple ? int.MaxValue : 1)
                .ToArray();
            if (accepted.Length > 0) FilesChosen?.Invoke(this, accepted);
        }
    }
}
