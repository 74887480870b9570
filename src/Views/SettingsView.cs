/*
 * Builds the settings page as a scroll host holding a column of cards: output location,
 * after-completion behaviour, FFmpeg, temporary files and about. Checkboxes and the output
 * controls write into AppSettings and call Save inside their own event handlers, so there is no
 * separate apply step. The FFmpeg path is the exception: it is handed to
 * FfmpegService.SetExecutable only when its button is pressed. RefreshFfmpeg and RefreshTemporary
 * re-read state from the services to update their labels. LayoutPage keeps the page centred and
 * the scroll height matched to the page.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CysaLin.Services;
using CysaLin.UI;

namespace CysaLin.Views
{
    /// <summary>
    /// The settings page. Every change is saved at once into the program's one AppSettings, so the
    /// next page opened reads it.
    /// </summary>
    internal sealed class SettingsView : UserControl
    {
        private readonly AppSettings settings;
        private readonly FfmpegService ffmpeg;
        private readonly ModernScrollHost scroll;
        private readonly TableLayoutPanel page;
        /// <summary>
        /// Shows the version text from FfmpegService, coloured by whether it is available.
        /// </summary>
        private readonly Label ffmpegState;
        /// <summary>
        /// Holds the last error from SetExecutable and is emptied after a success.
        /// </summary>
        private readonly Label ffmpegError;
        /// <summary>
        /// The formatted size of the temporary files, re-read after clearing.
        /// </summary>
        private readonly Label temporarySize;

        public SettingsView(AppSettings settings, FfmpegService ffmpeg)
        {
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
            UiLayout.AddRow(page, UiFactory.ToolPageHeader("设置", null), Padding.Empty);

            var location = UiFactory.Stack(Theme.Surface);
            // Index 0 means the source file's folder and index 1 means the custom folder, matching
            // UseSourceDirectory.
            var where = new ChoiceStrip();
            where.SetItems(new[] { "源文件所在文件夹", "自定义文件夹" });
            where.SelectedIndex = settings.UseSourceDirectory ? 0 : 1;
            // The custom folder field is enabled only while the custom choice is selected.
            var custom = new PathField { PickFolder = true, Value = settings.CustomOutputDirectory, Enabled = !settings.UseSourceDirectory };
            where.SelectedIndexChanged += (sender, args) =>
            {
                // The setting is written first because the next line reads it back to enable the
                // custom field.
                settings.UseSourceDirectory = where.SelectedIndex == 0;
                custom.Enabled = !settings.UseSourceDirectory;
                settings.Save();
            };
            // Each change to the folder is saved straight away.
            custom.ValueChanged += (sender, args) => { settings.CustomOutputDirectory = custom.Value; settings.Save(); };
            UiLayout.AddRow(location, where, new Padding(0, 0, 0, 12));
            UiLayout.AddRow(location, UiFactory.FieldBlock("自定义文件夹", custom, Theme.Surface), Padding.Empty);
            AddCard("输出位置", location);

            var behaviour = UiFactory.Stack(Theme.Surface);
            UiLayout.AddRow(behaviour, Toggle("完成后打开文件夹", settings.OpenFolderAfterCompletion, value => settings.OpenFolderAfterCompletion = value), new Padding(0, 0, 0, 8));
            UiLayout.AddRow(behaviour, Toggle("覆盖已有文件前确认", settings.ConfirmBeforeOverwrite, value => settings.ConfirmBeforeOverwrite = value), Padding.Empty);
            AddCard("处理完成后", behaviour);

            var tools = UiFactory.Stack(Theme.Surface);
            ffmpegState = Caption(string.Empty, 9.5f, FontStyle.Bold, Theme.Text);
            ffmpegError = Caption(string.Empty, 9f, FontStyle.Regular, Theme.Error);
            // Shows the path actually in use when FFmpeg is available; otherwise it shows the
            // stored setting.
            var executable = new PathField { PickFolder = false, Filter = "ffmpeg.exe|ffmpeg.exe", Value = ffmpeg.IsAvailable ? ffmpeg.ExecutablePath : settings.FfmpegPath };
            var apply = Button("使用此文件", ButtonTone.Primary, () =>
            {
                string error;
                // On success the error label is emptied; otherwise it shows the reason. The state
                // label is refreshed in both cases.
                ffmpegError.Text = ffmpeg.SetExecutable(executable.Value, out error) ? string.Empty : error;
                RefreshFfmpeg();
            });
            UiLayout.AddRow(tools, ffmpegState, new Padding(0, 0, 0, 12));
            UiLayout.AddRow(tools, UiFactory.FieldBlock("ffmpeg.exe 位置", executable, Theme.Surface), new Padding(0, 0, 0, 6));
            UiLayout.AddRow(tools, ffmpegError, new Padding(0, 0, 0, 8));
            // The flow row wraps the four buttons onto more lines when the card is narrow.
            UiLayout.AddRow(tools, Row(apply,
                Button("官方下载", ButtonTone.Secondary, () => OpenAddress(FfmpegService.OfficialDownloadUrl)),
                Button("备用下载", ButtonTone.Secondary, () => OpenAddress(FfmpegService.AlternativeDownloadUrl)),
                Button("许可证", ButtonTone.Quiet, ShowLicense)), Padding.Empty);
            AddCard("FFmpeg", tools);

            var temporary = UiFactory.Stack(Theme.Surface);
            // Starts empty and is filled by RefreshTemporary at the end of the constructor.
            temporarySize = Caption(string.Empty, 9.5f, FontStyle.Regular, Theme.TextSecondary);
            UiLayout.AddRow(temporary, temporarySize, new Padding(0, 0, 0, 12));
            UiLayout.AddRow(temporary, Row(Button("清理", ButtonTone.Secondary, ClearTemporary)), Padding.Empty);
            AddCard("临时文件", temporary);

            var about = UiFactory.Stack(Theme.Surface);
            UiLayout.AddRow(about, Caption(AppInfo.ProductName, 11f, FontStyle.Bold, Theme.Text), new Padding(0, 0, 0, 6));
            UiLayout.AddRow(about, Caption("版本 " + AppInfo.VersionLabel + "    发布日期 " + AppInfo.ReleaseDate + "    作者 " + AppInfo.Author, 9f, FontStyle.Regular, Theme.TextSecondary), Padding.Empty);
            AddCard("关于", about);

            scroll.ViewportSizeChanged += (sender, args) => LayoutPage();
            DpiChangedAfterParent += (sender, args) => LayoutPage();
            page.SizeChanged += (sender, args) => scroll.SetContentHeight(page.Bottom + UiLayout.Scale(scroll, Theme.PageTop));
            RefreshFfmpeg();
            RefreshTemporary();
        }

        /// <summary>
        /// Wraps content in a card under a section header; every card gets the section gap above
        /// it.
        /// </summary>
        private void AddCard(string title, Control content)
        {
            var card = UiFactory.Card(20);
            var stack = UiFactory.Stack(Theme.Surface);
            UiLayout.AddRow(stack, UiFactory.SectionHeader(title), new Padding(0, 0, 0, 14));
            UiLayout.AddRow(stack, content, Padding.Empty);
            card.Controls.Add(stack);
            UiLayout.AddRow(page, card, new Padding(0, Theme.SectionGap, 0, 0));
        }

        /// <summary>
        /// The box starts at the stored value, and each change runs the setter and then saves all
        /// settings.
        /// </summary>
        private CheckBox Toggle(string text, bool value, Action<bool> changed)
        {
            var box = new CheckBox { Text = text, Checked = value, AutoSize = true, Font = Theme.UiFont(9.5f), ForeColor = Theme.Text, BackColor = Theme.Surface };
            box.CheckedChanged += (sender, args) => { changed(box.Checked); settings.Save(); };
            return box;
        }

        private static Label Caption(string text, float size, FontStyle style, Color color)
        {
            return new Label { Text = text, AutoSize = true, Font = Theme.UiFont(size, style), ForeColor = color, BackColor = Theme.Surface };
        }

        /// <summary>
        /// The right margin of 10 spaces out the buttons placed side by side in a row.
        /// </summary>
        private static UiButton Button(string text, ButtonTone tone, Action click)
        {
            var button = new UiButton { Text = text, Tone = tone, Margin = new Padding(0, 0, 10, 0) };
            button.Click += (sender, args) => click();
            return button;
        }

        private static Control Row(params Control[] controls)
        {
            var row = new BufferedFlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, BackColor = Theme.Surface, Margin = Padding.Empty };
            row.Controls.AddRange(controls);
            return row;
        }

        /// <summary>
        /// Laid out again because the new version text can change the card's height.
        /// </summary>
        private void RefreshFfmpeg()
        {
            ffmpegState.Text = ffmpeg.GetDisplayVersion();
            ffmpegState.ForeColor = ffmpeg.IsAvailable ? Theme.Success : Theme.Warning;
            LayoutPage();
        }

        private void RefreshTemporary()
        {
            temporarySize.Text = "占用 " + SensitiveInfoService.FormatBytes(AppSettings.GetTemporaryBytes());
        }

        /// <summary>
        /// A failure is shown as a warning, and the size is re-read whether or not clearing threw.
        /// </summary>
        private void ClearTemporary()
        {
            try
            {
                AppSettings.ClearTemporaryFiles();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "小L工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            RefreshTemporary();
        }

        private void ShowLicense()
        {
            using (var dialog = new Form { Text = "FFmpeg 许可证", Size = new Size(720, 560), StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, MinimizeBox = false })
            {
                // First turns CRLF into LF, then every LF into CRLF, so mixed endings all become
                // CRLF, which a multiline TextBox needs for line breaks. For example, "a\nb\r\nc"
                // becomes "a\r\nb\r\nc".
                dialog.Controls.Add(new TextBox { Text = ffmpeg.GetLicenseText().Replace("\r\n", "\n").Replace("\n", "\r\n"), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = Theme.UiFont(9f) });
                // Shown modally over the form that holds this page; the using block disposes it
                // when closed.
                dialog.ShowDialog(FindForm());
            }
        }

        /// <summary>
        /// A browser that fails to open is ignored, as OpenFolder does.
        /// </summary>
        private static void OpenAddress(string address)
        {
            // UseShellExecute lets the shell open the address with its default handler.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = address, UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Uses the same centring and height steps as the PDF pages.
        /// </summary>
        private void LayoutPage()
        {
            UiLayout.LayoutCenteredPage(scroll, page, Theme.WorkspaceMaxWidth, Theme.PageTop, Theme.PageGutter);
            UiLayout.FitVerticalTable(page, page.Width);
            scroll.SetContentHeight(page.Bottom + UiLayout.Scale(scroll, Theme.PageTop));
        }
    }
}
