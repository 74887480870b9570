using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CysaLin.UI
{
    /// <summary>
    /// A path text box with a browse button that picks a folder, or a file when PickFolder is
    /// false.
    /// </summary>
    internal sealed class PathField : BufferedTableLayoutPanel
    {
        private readonly TextBox box;

        public event EventHandler ValueChanged;

        public PathField()
        {
            AutoSize = false;
            Height = 42;
            MinimumSize = new Size(0, 42);
            ColumnCount = 2;
            RowCount = 1;
            BackColor = Theme.Surface;
            Margin = Padding.Empty;
            Padding = Padding.Empty;
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            box = new TextBox
            {
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                BorderStyle = BorderStyle.FixedSingle,
                Font = Theme.UiFont(9.5f),
                ForeColor = Theme.Text,
                BackColor = Theme.Surface,
                Margin = new Padding(0, 0, 10, 0)
            };
            box.TextChanged += (sender, args) => ValueChanged?.Invoke(this, EventArgs.Empty);
            var browse = new UiButton { Text = "浏览", Tone = ButtonTone.Secondary, MinimumSize = new Size(84, 40), Anchor = AnchorStyles.Right, Margin = Padding.Empty };
            browse.Click += (sender, args) => Browse();
            Controls.Add(box, 0, 0);
            Controls.Add(browse, 1, 0);
        }

        public bool PickFolder { get; set; }

        /// <summary>
        /// The file dialog's filter when PickFolder is false.
        /// </summary>
        public string Filter { get; set; }

        public string Value
        {
            get { return box.Text.Trim(); }
            set { box.Text = value ?? string.Empty; }
        }

        private void Browse()
        {
            if (PickFolder)
            {
                using (var dialog = new FolderBrowserDialog { SelectedPath = Value, ShowNewFolderButton = true })
                    if (dialog.ShowDialog(FindForm()) == DialogResult.OK) Value = dialog.SelectedPath;
                return;
            }
            using (var dialog = new OpenFileDialog { Filter = Filter ?? string.Empty, FileName = Value, CheckFileExists = true })
                if (dialog.ShowDialog(FindForm()) == DialogResult.OK) Value = dialog.FileName;
        }
    }

    /// <summary>
    /// A row of buttons of which exactly one is chosen.
    /// </summary>
    internal sealed class ChoiceStrip : BufferedFlowLayoutPanel
    {
        private readonly List<UiButton> buttons = new List<UiButton>();
        private int selectedIndex = -1;

        public event EventHandler SelectedIndexChanged;

        public ChoiceStrip()
        {
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            FlowDirection = FlowDirection.LeftToRight;
            WrapContents = true;
            BackColor = Theme.Surface;
            Margin = Padding.Empty;
            Padding = Padding.Empty;
        }

        /// <summary>
        /// Replaces the choices; the first one is chosen.
        /// </summary>
        public void SetItems(IEnumerable<string> items)
        {
            UiLayout.DisposeChildren(this);
            buttons.Clear();
            foreach (var text in items ?? Enumerable.Empty<string>())
            {
                var index = buttons.Count;
                var button = new UiButton { Text = text, Tone = ButtonTone.Secondary, Margin = new Padding(0, 0, 8, 8), Padding = new Padding(16, 8, 16, 8) };
                button.Click += (sender, args) => SelectedIndex = index;
                buttons.Add(button);
                Controls.Add(button);
            }
            selectedIndex = -1;
            SelectedIndex = buttons.Count > 0 ? 0 : -1;
        }

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                int next = value >= 0 && value < buttons.Count ? value : -1;
                if (next == selectedIndex) return;
                selectedIndex = next;
                for (int i = 0; i < buttons.Count; i++) buttons[i].IsSelected = i == next;
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// A bordered text box of several lines.
    /// </summary>
    internal sealed class MultiLineTextField : BufferedPanel
    {
        private readonly TextBox box;

        public event EventHandler ValueChanged;

        public MultiLineTextField()
        {
            Height = 168;
            MinimumSize = new Size(0, 120);
            BackColor = Theme.Surface;
            box = new TextBox
            {
                Multiline = true,
                AcceptsReturn = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                Font = Theme.UiFont(9.5f),
                ForeColor = Theme.Text,
                BackColor = Theme.Surface
            };
            box.TextChanged += (sender, args) => ValueChanged?.Invoke(this, EventArgs.Empty);
            Controls.Add(box);
        }

        public string[] Lines { get { return box.Text.Replace("\r\n", "\n").Split('\n'); } }
    }
}
