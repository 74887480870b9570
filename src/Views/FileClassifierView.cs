/*
 * Sorts the files of a chosen folder into category subfolders in two steps: preview, then execute.
 * BuildPreview asks FileClassificationService.BuildPlan for a list of FileMovePlan entries and
 * keeps it in the plans field. RebuildPreview shows that list with an execute button. Changing the
 * folder or the naming mode calls InvalidatePreview, which clears plans and removes the preview
 * and its button. As a result, an execute click can only run a plan built from the current inputs.
 * ExecutePlan hands plans to FileClassificationService.Execute. After a partial failure it builds
 * a fresh preview from what remains on disk.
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
    /// Scrollable tool page made of a settings card with a preview area below it. The preview area,
    /// previewHost, has its rows replaced wholesale on every state change.
    /// </summary>
    internal sealed class FileClassifierView : UserControl
    {
        public event EventHandler BackRequested;
        private readonly AppSettings settings;
        private readonly ModernScrollHost scroll;
        private readonly TableLayoutPanel page;
        private readonly TableLayoutPanel previewHost;
        private readonly PathField source;
        private readonly ChoiceStrip method;
        /// <summary>
        /// Holds the latest preview plan. It is empty until a preview is built, and is emptied
        /// again by any input change or by a fully successful run.
        /// </summary>
        private List<FileMovePlan> plans = new List<FileMovePlan>();

        public FileClassifierView(AppSettings settings)
        {
            this.settings = settings;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Window;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            scroll = new ModernScrollHost { Dock = DockStyle.Fill };
            page = UiFactory.Stack(Theme.Window);
            previewHost = UiFactory.Stack(Theme.Window);
            scroll.Content.Controls.Add(page);
            Controls.Add(scroll);
            UiLayout.AddRow(page, UiFactory.ToolPageHeader("文件自动分类", (sender, args) => { if (BackRequested != null) BackRequested(this, EventArgs.Empty); }, null), Padding.Empty);
            var card = UiFactory.Card();
            var stack = UiFactory.Stack(Theme.Surface);
            UiLayout.AddRow(stack, UiFactory.SectionHeader("分类方案", null, Theme.Surface), new Padding(0, 0, 0, 20));
            source = new PathField { PickFolder = true, Dock = DockStyle.Top, Value = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) };
            method = new ChoiceStrip { Dock = DockStyle.Top };
            // The order of these captions must match the modes array in BuildPreview, because the
            // selected index is used directly as the array position.
            method.SetItems(new[] { "按文件类型", "按扩展名", "按日", "按月", "按年" });
            source.ValueChanged += (sender, args) => InvalidatePreview();
            method.SelectedIndexChanged += (sender, args) => InvalidatePreview();
            var button = new UiButton { Text = "预览分类", Tone = ButtonTone.Primary, MinimumSize = new Size(112, 42) };
            button.Click += (sender, args) => BuildPreview();
            UiLayout.AddRow(stack, UiFactory.FieldBlock("待整理文件夹", source, Theme.Surface), new Padding(0, 0, 0, 20));
            UiLayout.AddRow(stack, UiFactory.FieldBlock("分类命名方式", method, Theme.Surface), new Padding(0, 0, 0, 18));
            UiLayout.AddRow(stack, RightActions(button), Padding.Empty);
            card.Controls.Add(stack);
            UiLayout.AddRow(page, card, new Padding(0, Theme.HeaderGap, 0, Theme.SectionGap));
            UiLayout.AddRow(page, previewHost, Padding.Empty);
            // Fills the preview area with its empty placeholder and lays out the page once before
            // any preview exists.
            ShowPreviewEmptyState();
            scroll.ViewportSizeChanged += (sender, args) => LayoutPage();
            DpiChangedAfterParent += (sender, args) => LayoutPage();
            page.SizeChanged += (sender, args) => scroll.SetContentHeight(page.Bottom + UiLayout.Scale(scroll, Theme.PageTop));
        }

        private void InvalidatePreview()
        {
            plans.Clear();
            ShowPreviewEmptyState();
        }

        private void ShowPreviewEmptyState()
        {
            // Clears and refills previewHost with redraw suspended, then runs layout so the page
            // height reflects the smaller content.
            UiLayout.WithRedrawSuspended(previewHost, () =>
            {
                UiLayout.ResetRows(previewHost);
                UiLayout.AddRow(previewHost, UiFactory.EmptyState("尚未生成分类预览", "\uE8B7"), new Padding(0, 0, 0, 24));
            });
            LayoutPage();
        }

        private void BuildPreview()
        {
            string root = source.Value;
            // Directory.Exists is false for a missing, blank or null path, so all of these stop
            // here with a dialog.
            if (!Directory.Exists(root))
            {
                MessageBox.Show("请选择有效的文件夹。", "小L工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                var modes = new[] { FileClassificationMode.ByType, FileClassificationMode.ByExtension, FileClassificationMode.ByDay, FileClassificationMode.ByMonth, FileClassificationMode.ByYear };
                // The selected index is clamped to the array bounds, so an index of -1 falls back
                // to ByType and any value past the end uses ByYear.
                plans = FileClassificationService.BuildPlan(root, modes[Math.Max(0, Math.Min(modes.Length - 1, method.SelectedIndex))]);
                RebuildPreview();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "小L工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void RebuildPreview()
        {
            UiLayout.WithRedrawSuspended(previewHost, () =>
            {
                UiLayout.ResetRows(previewHost);
                var card = UiFactory.Card(18);
                var stack = UiFactory.Stack(Theme.Surface);
                UiLayout.AddRow(stack, UiFactory.SectionHeader("分类预览", null, Theme.Surface), new Padding(0, 0, 0, 16));
                if (plans.Count == 0)
                {
                    UiLayout.AddRow(stack, UiFactory.EmptyState("没有可整理的文件", "\uE8B7"), Padding.Empty);
                }
                else
                {
                    // Each row keeps its FileMovePlan in Tag and shows the file name with its
                    // target category.
                    var list = new ResourceCardList { Dock = DockStyle.Top };
                    list.SetItems(plans.Select(plan => new ResourceCardItem
                    {
                        Tag = plan,
                        Title = Path.GetFileName(plan.SourcePath),
                        Detail = "分类到  " + plan.Category,
                        Icon = "\uE8A5"
                    }));
                    list.Height = list.PreferredViewportHeight(1, 5);
                    UiLayout.AddRow(stack, list, Padding.Empty);
                }
                card.Controls.Add(stack);
                UiLayout.AddRow(previewHost, card, new Padding(0, 0, 0, Theme.SectionGap));
                // The status label and execute button are local and rebuilt on each preview. The
                // click handler captures them so ExecutePlan updates this preview's own controls.
                var status = new Label { Text = plans.Count == 0 ? "没有可整理的文件" : "共 " + plans.Count.ToString() + " 个文件", AutoSize = false, Dock = DockStyle.Fill, Font = Theme.UiFont(9F), ForeColor = Theme.TextSecondary, BackColor = Theme.Window, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty };
                var execute = new UiButton { Text = plans.Count > 0 ? "整理 " + plans.Count.ToString() + " 个文件" : "整理文件", Tone = ButtonTone.Primary, Enabled = plans.Count > 0, MinimumSize = new Size(132, 42) };
                execute.Click += (sender, args) => ExecutePlan(status, execute);
                UiLayout.AddRow(previewHost, UiFactory.ActionBar(status, execute, Theme.Window), new Padding(0, 0, 0, 24));
            });
            LayoutPage();
        }

        private void ExecutePlan(Label status, UiButton execute)
        {
            if (plans.Count == 0) return;
            // Disabled at once so a second click cannot start the same plan again while it runs.
            execute.Enabled = false;
            FileClassificationResult result = FileClassificationService.Execute(plans);
            if (result.Failed == 0)
            {
                status.ForeColor = Theme.Success;
                status.Text = "已整理 " + result.Moved.ToString() + " 个文件";
                // After full success the plan is emptied and the button stays disabled with a done
                // caption. A new preview is needed before running again.
                plans.Clear();
                execute.Text = "整理完成";
                if (settings.OpenFolderAfterCompletion)
                {
                    // source.Value still names the folder that was planned, because any change to
                    // it would have cleared the preview.
                    OpenFolder(source.Value);
                }
            }
            else
            {
                status.ForeColor = Theme.Error;
                status.Text = "已整理 " + result.Moved.ToString() + " 个，失败 " + result.Failed.ToString() + " 个";
                // Only the first eight errors are shown. BuildPreview then rescans the folder, so
                // the new preview lists just the files that still qualify.
                MessageBox.Show(string.Join(Environment.NewLine, result.Errors.Take(8)), "小L工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                BuildPreview();
            }
        }

        private static Control RightActions(params Control[] controls)
        {
            // The flow runs right to left, so the controls sit against the right edge, and the
            // first control passed ends up rightmost.
            var flow = new BufferedFlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = Theme.Surface, Margin = Padding.Empty, Padding = Padding.Empty };
            foreach (Control control in controls) flow.Controls.Add(control);
            return flow;
        }

        /// <summary>
        /// Centres the page at no more than the workspace width, fits the rows, and sets the scroll
        /// extent to the page bottom plus the scaled top margin.
        /// </summary>
        private void LayoutPage()
        {
            UiLayout.LayoutCenteredPage(scroll, page, Theme.WorkspaceMaxWidth, Theme.PageTop, Theme.PageGutter);
            UiLayout.FitVerticalTable(page, page.Width);
            scroll.SetContentHeight(page.Bottom + UiLayout.Scale(scroll, Theme.PageTop));
        }

        private static void OpenFolder(string path)
        {
            // Starts Explorer on the quoted folder, and ignores any failure so the completed move
            // result still stands.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "explorer.exe", Arguments = MediaJobFactory.Quote(path), UseShellExecute = true }); }
            catch { }
        }
    }
}
