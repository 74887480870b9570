using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CysaLin.Services;
using CysaLin.UI;

namespace CysaLin.Views
{
    /// <summary>
    /// Which operation the image tool view performs.
    /// </summary>
    internal enum ImageToolMode
    {
        Resize,
        Convert,
        Compress,
        Watermark
    }

    /// <summary>
    /// The page of the four image tools: a batch of images, the mode's options, an output folder,
    /// and a run off the UI thread.
    /// </summary>
    internal sealed class ImageToolView : UserControl, IBusyView
    {
        private static readonly string[] FormatNames = { "JPG", "PNG", "BMP", "GIF", "TIFF" };
        private static readonly string[] QualityNames = { "高质量", "均衡", "高压缩" };
        private static readonly long[] Qualities = { 85, 70, 50 };
        private static readonly string[] PositionNames = { "右下", "左下", "右上", "左上", "居中" };
        private static readonly string[] OpacityNames = { "30%", "50%", "80%" };
        private static readonly int[] Opacities = { 30, 50, 80 };

        public event EventHandler BackRequested;
        private readonly ImageToolMode mode;
        private readonly AppSettings settings;
        private readonly ModernScrollHost scroll;
        private readonly TableLayoutPanel page;
        private readonly List<string> files = new List<string>();
        private readonly string[] extensions;
        private readonly DropZone dropZone;
        private readonly Control filesCard;
        private readonly ResourceCardList fileList;
        private readonly ChoiceStrip choice;
        private readonly ChoiceStrip opacity;
        private readonly TextBox widthBox;
        private readonly TextBox heightBox;
        private readonly TextBox textBox;
        private readonly PathField output;
        private readonly Label status;
        private readonly UiButton runButton;
        private bool busy;

        public ImageToolView(ImageToolMode mode, AppSettings settings)
        {
            this.mode = mode;
            this.settings = settings;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Window;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            scroll = new ModernScrollHost { Dock = DockStyle.Fill };
            page = UiFactory.Stack(Theme.Window);
            scroll.Content.Controls.Add(page);
            Controls.Add(scroll);
            string[] titles = { "调整尺寸", "图片格式转换", "图片压缩", "添加水印" };
            UiLayout.AddRow(page, UiFactory.ToolPageHeader(titles[(int)mode], (sender, args) => BackRequested?.Invoke(this, EventArgs.Empty)), Padding.Empty);

            bool compress = mode == ImageToolMode.Compress;
            extensions = compress ? FileTypePolicy.CompressibleImageExtensions : FileTypePolicy.ImageExtensions;
            dropZone = new DropZone
            {
                Multiple = true,
                AllowedExtensions = extensions,
                Filter = compress ? FileTypePolicy.CompressibleImageFilter : FileTypePolicy.ImageFilter,
                DialogTitle = "选择图片",
                Prompt = "拖放图片到这里",
                ActionText = "添加图片"
            };
            dropZone.FilesChosen += (sender, paths) => AddFiles(paths);
            UiLayout.AddRow(page, dropZone, new Padding(0, Theme.HeaderGap, 0, Theme.SectionGap));

            filesCard = UiFactory.Card(18);
            var filesStack = UiFactory.Stack(Theme.Surface);
            UiLayout.AddRow(filesStack, UiFactory.SectionHeader("图片"), new Padding(0, 0, 0, 12));
            fileList = new ResourceCardList { Dock = DockStyle.Top };
            fileList.RemoveRequested += (sender, item) => BeginInvoke(new Action(() => { if (!busy) { files.Remove((string)item.Tag); RefreshFiles(); } }));
            UiLayout.AddRow(filesStack, fileList, Padding.Empty);
            filesCard.Controls.Add(filesStack);
            UiLayout.AddRow(page, filesCard, new Padding(0, 0, 0, Theme.SectionGap));

            var optionsCard = UiFactory.Card(20);
            var options = UiFactory.Stack(Theme.Surface);
            switch (mode)
            {
                case ImageToolMode.Resize:
                    widthBox = NewBox("1920");
                    heightBox = NewBox("1080");
                    UiLayout.AddRow(options, UiFactory.FieldBlock("最大宽度（像素，留空不限）", widthBox, Theme.Surface), new Padding(0, 0, 0, 14));
                    UiLayout.AddRow(options, UiFactory.FieldBlock("最大高度（像素，留空不限）", heightBox, Theme.Surface), new Padding(0, 0, 0, 18));
                    break;
                case ImageToolMode.Convert:
                    choice = NewChoice(options, "输出格式", FormatNames);
                    break;
                case ImageToolMode.Compress:
                    choice = NewChoice(options, "压缩程度（JPG 按质量重新保存，PNG 转为 256 色）", QualityNames);
                    choice.SelectedIndex = 1;
                    break;
                default:
                    textBox = NewBox(AppInfo.ProductName);
                    UiLayout.AddRow(options, UiFactory.FieldBlock("水印文字", textBox, Theme.Surface), new Padding(0, 0, 0, 14));
                    choice = NewChoice(options, "位置", PositionNames);
                    opacity = NewChoice(options, "不透明度", OpacityNames);
                    opacity.SelectedIndex = 1;
                    break;
            }
            output = new PathField { PickFolder = true };
            UiLayout.AddRow(options, UiFactory.FieldBlock("输出文件夹", output, Theme.Surface), Padding.Empty);
            optionsCard.Controls.Add(options);
            UiLayout.AddRow(page, optionsCard, new Padding(0, 0, 0, Theme.SectionGap));

            status = new Label { AutoSize = false, Font = Theme.UiFont(9f), ForeColor = Theme.TextSecondary, BackColor = Theme.Window, TextAlign = ContentAlignment.MiddleLeft };
            runButton = new UiButton { Text = "开始处理", Tone = ButtonTone.Primary, MinimumSize = new Size(132, 42) };
            runButton.Click += async (sender, args) => await RunAsync();
            UiLayout.AddRow(page, UiFactory.ActionBar(status, runButton, Theme.Window), new Padding(0, 0, 0, 24));

            scroll.ViewportSizeChanged += (sender, args) => LayoutPage();
            DpiChangedAfterParent += (sender, args) => LayoutPage();
            page.SizeChanged += (sender, args) => scroll.SetContentHeight(page.Bottom + UiLayout.Scale(scroll, Theme.PageTop));
            RefreshFiles();
        }

        public bool IsBusy { get { return busy; } }

        private static TextBox NewBox(string text)
        {
            return new TextBox { Text = text, BorderStyle = BorderStyle.FixedSingle, Font = Theme.UiFont(9.5f), ForeColor = Theme.Text, BackColor = Theme.Surface };
        }

        private static ChoiceStrip NewChoice(TableLayoutPanel options, string title, string[] items)
        {
            var strip = new ChoiceStrip();
            strip.SetItems(items);
            UiLayout.AddRow(options, UiFactory.FieldBlock(title, strip, Theme.Surface), new Padding(0, 0, 0, 18));
            return strip;
        }

        private void AddFiles(IEnumerable<string> paths)
        {
            if (busy) return;
            bool first = files.Count == 0;
            files.AddRange(FileTypePolicy.ExistingAllowedFiles(paths, extensions).Select(Path.GetFullPath)
                .Where(path => !files.Contains(path, StringComparer.OrdinalIgnoreCase)).Take(FileTypePolicy.MaxBatchFiles - files.Count).ToList());
            if (files.Count == 0) return;
            if (first)
            {
                output.Value = settings.ResolveOutputDirectory(files[0]);
                if (mode == ImageToolMode.Convert) choice.SelectedIndex = FileTypePolicy.DefaultImageOutputIndex(files);
            }
            RefreshFiles();
        }

        private void RefreshFiles()
        {
            fileList.SetItems(files.Select(path => new ResourceCardItem { Tag = path, Title = Path.GetFileName(path), Detail = Path.GetDirectoryName(path), Icon = "\uEB9F", CanRemove = true }));
            fileList.Height = fileList.PreferredViewportHeight(1, 5);
            filesCard.Visible = files.Count > 0;
            runButton.Enabled = !busy && files.Count > 0;
            if (!busy) { status.ForeColor = Theme.TextSecondary; status.Text = files.Count == 0 ? "请添加图片" : "共 " + files.Count + " 张图片"; }
            LayoutPage();
        }

        /// <summary>
        /// The output path and the work for one source, as the mode and its options ask.
        /// </summary>
        private Func<string, string> Plan(string folder, out Action<string, string> work)
        {
            switch (mode)
            {
                case ImageToolMode.Resize:
                    int width = ReadSize(widthBox), height = ReadSize(heightBox);
                    if (width <= 0 && height <= 0) throw new FormatException("请填写宽度或高度。");
                    work = (source, target) => ImageService.Resize(source, target, width, height);
                    return source => ImageService.OutputPath(source, folder, "_调整尺寸", Path.GetExtension(source));
                case ImageToolMode.Convert:
                    var format = (ImageOutputFormat)choice.SelectedIndex;
                    work = (source, target) => ImageService.Convert(source, target, format);
                    return source => ImageService.OutputPath(source, folder, "_转换", format.Extension());
                case ImageToolMode.Compress:
                    long quality = Qualities[choice.SelectedIndex];
                    work = (source, target) => ImageService.Compress(source, target, quality);
                    return source => ImageService.OutputPath(source, folder, "_压缩", Path.GetExtension(source));
                default:
                    string text = textBox.Text.Trim();
                    if (text.Length == 0) throw new FormatException("请输入水印文字。");
                    var position = (WatermarkPosition)choice.SelectedIndex;
                    int alpha = Opacities[opacity.SelectedIndex];
                    work = (source, target) => ImageService.Watermark(source, target, text, position, alpha);
                    return source => ImageService.OutputPath(source, folder, "_水印", Path.GetExtension(source));
            }
        }

        private static int ReadSize(TextBox box)
        {
            var text = box.Text.Trim();
            if (text.Length == 0) return 0;
            if (!int.TryParse(text, out var value) || value <= 0) throw new FormatException("尺寸请填写正整数。");
            return value;
        }

        private async Task RunAsync()
        {
            if (busy || files.Count == 0) return;
            string folder = output.Value;
            Func<string, string> target;
            Action<string, string> work;
            try
            {
                if (string.IsNullOrWhiteSpace(folder)) throw new FormatException("请选择输出文件夹。");
                target = Plan(folder, out work);
            }
            catch (FormatException ex)
            {
                MessageBox.Show(ex.Message, "小L工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var sources = files.ToList();
            var existing = sources.Select(target).Where(File.Exists).ToList();
            if (existing.Count > 0 && settings.ConfirmBeforeOverwrite &&
                MessageBox.Show("有 " + existing.Count + " 个输出文件已存在，是否覆盖？", "小L工具箱", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            SetBusy(true);
            var failures = new List<string>();
            int written = 0;
            try
            {
                await Task.Run(() =>
                {
                    foreach (var source in sources)
                    {
                        try { work(source, target(source)); written++; }
                        catch (Exception ex) { failures.Add(Path.GetFileName(source) + "：" + ex.Message); }
                    }
                });
            }
            finally
            {
                SetBusy(false);
            }
            status.ForeColor = failures.Count == 0 ? Theme.Success : Theme.Error;
            status.Text = failures.Count == 0 ? "已处理 " + written + " 张图片" : "已处理 " + written + " 张，失败 " + failures.Count + " 张";
            if (failures.Count > 0)
                MessageBox.Show(string.Join(Environment.NewLine, failures.Take(8)), "小L工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            if (written > 0 && settings.OpenFolderAfterCompletion) OpenFolder(folder);
        }

        private void SetBusy(bool value)
        {
            busy = value;
            Cursor = value ? Cursors.WaitCursor : Cursors.Default;
            dropZone.Enabled = !value;
            fileList.Enabled = !value;
            runButton.Enabled = !value && files.Count > 0;
            runButton.Text = value ? "正在处理" : "开始处理";
        }

        private void LayoutPage()
        {
            UiLayout.LayoutCenteredPage(scroll, page, Theme.WorkspaceMaxWidth, Theme.PageTop, Theme.PageGutter);
            UiLayout.FitVerticalTable(page, page.Width);
            scroll.SetContentHeight(page.Bottom + UiLayout.Scale(scroll, Theme.PageTop));
        }

        private static void OpenFolder(string path)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "explorer.exe", Arguments = MediaJobFactory.Quote(path), UseShellExecute = true }); }
            catch { }
        }
    }
}
