/*
 * Builds a scrollable home page of tool tiles grouped into titled sections, stacked in one centred
 * column. Each section is a title row above a ResponsiveToolGrid that picks one to three columns
 * from its width, sizes itself to its rows and raises LayoutHeightChanged so the section's height
 * follows. LayoutPage re-centres the page, reflows every grid and then sets the scroll content
 * height from the page bottom. Scrolling picks the section whose top is nearest a line just below
 * the viewport top and raises ActiveSectionChanged. Tile clicks are re-raised as ToolInvoked with
 * this view as sender.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CysaLin.UI;

namespace CysaLin.Views
{
    internal sealed class HomeView : UserControl
    {
        private readonly ModernScrollHost scroll;
        private readonly TableLayoutPanel page;
        /// <summary>
        /// Maps each section key to its panel; "utilities" is the fallback key for both scrolling
        /// and active-section tracking.
        /// </summary>
        private readonly Dictionary<string, Control> sections = new Dictionary<string, Control>();
        /// <summary>
        /// Kept so LayoutPage can reflow every grid after the page width changes.
        /// </summary>
        private readonly List<ResponsiveToolGrid> toolGrids = new List<ResponsiveToolGrid>();
        /// <summary>
        /// Last reported section, so ActiveSectionChanged fires only when the nearest section
        /// actually changes.
        /// </summary>
        private string activeSection = "utilities";
        /// <summary>
        /// Set only while QueueLayout runs LayoutPage synchronously, so a nested request can defer
        /// its callback instead of re-entering layout.
        /// </summary>
        private bool layoutQueued;

        public event ToolInvokedEventHandler ToolInvoked;
        public event Action<object, string> ActiveSectionChanged;

        public HomeView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Window;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;

            scroll = new ModernScrollHost { Dock = DockStyle.Fill };
            page = new BufferedTableLayoutPanel
            {
                AutoSize = false,
                ColumnCount = 1,
                RowCount = 0,
                BackColor = Theme.Window,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            // A single 100% column makes each section span the full centred page width.
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            scroll.Content.Controls.Add(page);
            Controls.Add(scroll);

            // Call order sets top-to-bottom section order; only the last section passes true,
            // giving it 20 instead of 26 units of bottom padding.
            AddSection("utilities", "实用工具", ToolCatalog.Utilities);
            AddSection("video", "视频工具", ToolCatalog.Videos);
            AddSection("audio", "音频工具", ToolCatalog.Audios);
            AddSection("images", "图像处理", ToolCatalog.Images);
            AddSection("files", "文件工具", ToolCatalog.Files);
            AddSection("pdfs", "PDF 工具", ToolCatalog.Pdfs, true);

            scroll.ViewportSizeChanged += (sender, args) => LayoutPage();
            scroll.ScrollPositionChanged += (sender, args) => UpdateActiveSection();
            VisibleChanged += (sender, args) =>
            {
                if (Visible)
                {
                    QueueLayout();
                }
            };
            HandleCreated += (sender, args) => QueueLayout();
            DpiChangedAfterParent += (sender, args) => QueueLayout();
            // Same formula as the end of LayoutPage, so content height tracks the page bottom even
            // when the page resizes outside a full layout.
            page.SizeChanged += (sender, args) => scroll.SetContentHeight(page.Bottom + UiLayout.Scale(scroll, Theme.PageTop));
        }

        public void ScrollToSection(string key)
        {
            // An unknown key falls back to the utilities section instead of throwing.
            var target = sections.TryGetValue(key, out var section) ? section : sections["utilities"];
            // The scroll runs after a layout pass so the target's position is current; before the
            // handle exists it runs at once without layout.
            QueueLayout(() => scroll.ScrollTo(target));
        }

        private void AddSection(string key, string title, IEnumerable<ToolDefinition> definitions, bool last = false)
        {
            var section = BuildToolSection(title, definitions);
            UiLayout.AddRow(page, section, new Padding(0, 0, 0, last ? 20 : 26));
            sections[key] = section;
        }

        private Control BuildToolSection(string title, IEnumerable<ToolDefinition> definitions)
        {
            var section = new BufferedTableLayoutPanel
            {
                AutoSize = false,
                ColumnCount = 1,
                RowCount = 2,
                Dock = DockStyle.Top,
                BackColor = Theme.Window,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            section.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Second-row height is a placeholder; UpdateSectionHeight replaces it with the grid's
            // real height.
            section.RowStyles.Add(new RowStyle(SizeType.Absolute, UiLayout.Scale(this, 36)));
            section.RowStyles.Add(new RowStyle(SizeType.Absolute, UiLayout.Scale(this, 100)));
            section.Controls.Add(new Label
            {
                Text = title,
                AutoSize = false,
                Dock = DockStyle.Fill,
                Font = Theme.UiFont(12.3F, FontStyle.Bold),
                ForeColor = Theme.Text,
                BackColor = Theme.Window,
                TextAlign = ContentAlignment.TopLeft,
                Margin = new Padding(2, 0, 0, 10)
            }, 0, 0);

            var grid = new ResponsiveToolGrid();
            foreach (var definition in definitions)
            {
                var tile = new ToolTile(definition);
                tile.ToolInvoked += (sender, kind) => ToolInvoked?.Invoke(this, kind);
                grid.AddTile(tile);
            }

            // Whenever the grid rebuilds to a new height, the section's rows and total height are
            // resized to match.
            grid.LayoutHeightChanged += (sender, args) => UpdateSectionHeight(section, grid);
            toolGrids.Add(grid);
            section.Controls.Add(grid, 0, 1);
            // Sizes the section from the grid's initial 100-unit height, before any reflow has
            // run.
            UpdateSectionHeight(section, grid);
            return section;
        }

        /// <summary>
        /// Section height is the scaled title row plus the grid height, floored at 1 for the grid;
        /// for example, a title row of 36 and a grid of 200 give 236.
        /// </summary>
        private static void UpdateSectionHeight(TableLayoutPanel section, ResponsiveToolGrid grid)
        {
            if (section == null || section.IsDisposed || grid == null || grid.IsDisposed)
            {
                return;
            }

            int titleHeight = UiLayout.Scale(section, 36);
            if (section.RowStyles.Count >= 2)
            {
                section.RowStyles[0].Height = titleHeight;
                section.RowStyles[1].Height = grid.Height;
            }

            int targetHeight = titleHeight + Math.Max(1, grid.Height);
            // Height is assigned only when it differs, avoiding a redundant resize.
            if (section.Height != targetHeight)
            {
                section.Height = targetHeight;
            }
        }

        private void QueueLayout(Action completed = null)
        {
            if (IsDisposed)
            {
                return;
            }
            // Without a handle there is nothing to lay out and no message loop for BeginInvoke, so
            // only the callback runs.
            if (!IsHandleCreated)
            {
                completed?.Invoke();
                return;
            }
            // A request that arrives while a layout is running posts its callback to run after the
            // current one finishes, instead of starting a nested layout.
            if (layoutQueued)
            {
                if (completed != null)
                {
                    BeginInvoke(completed);
                }
                return;
            }

            layoutQueued = true;
            try
            {
                LayoutPage();
                completed?.Invoke();
            }
            finally
            {
                layoutQueued = false;
            }
        }

        private void LayoutPage()
        {
            // A viewport of width 1 or less has not been sized yet, so centring would compute a
            // useless width.
            if (scroll.ViewportWidth <= 1)
            {
                return;
            }

            UiLayout.LayoutCenteredPage(scroll, page, Theme.PageMaxWidth, Theme.PageTop, Theme.PageGutter);
            page.PerformLayout();
            // Grids must reflow after the page is centred because their column choice depends on
            // the new width.
            foreach (var grid in toolGrids)
            {
                grid.Reflow();
                if (grid.Parent is TableLayoutPanel section)
                {
                    UpdateSectionHeight(section, grid);
                }
            }
            // Sections are refitted after their heights change, then the scroll extent is set from
            // the new page bottom.
            UiLayout.FitVerticalTable(page, page.Width);
            scroll.SetContentHeight(page.Bottom + UiLayout.Scale(scroll, Theme.PageTop));
        }

        private void UpdateActiveSection()
        {
            if (sections.Count == 0)
            {
                return;
            }

            // The reference line sits 64 scaled units below the scroll offset. With ScrollY 500,
            // it is at 564; section tops of 0, 300 and 600 lie 564, 264 and 36 away, so the third
            // section becomes active.
            int viewportTop = scroll.ScrollY + UiLayout.Scale(scroll, 64);
            var current = sections
                .OrderBy(pair => Math.Abs((page.Top + pair.Value.Top) - viewportTop))
                .FirstOrDefault();
            string next = current.Key ?? "utilities";
            if (next == activeSection)
            {
                return;
            }
            activeSection = next;
            ActiveSectionChanged?.Invoke(this, next);
        }

        private sealed class ResponsiveToolGrid : BufferedTableLayoutPanel
        {
            /// <summary>
            /// Tiles in display order; Controls is cleared and refilled on each rebuild, so this
            /// list holds the real set.
            /// </summary>
            private readonly List<ToolTile> tiles = new List<ToolTile>();
            /// <summary>
            /// A value of 0 never matches a computed column count (1 to 3), so resetting it forces
            /// the next reflow to rebuild.
            /// </summary>
            private int lastColumns;
            /// <summary>
            /// Merges several reflow requests into one posted call.
            /// </summary>
            private bool reflowQueued;

            public event EventHandler LayoutHeightChanged;

            public ResponsiveToolGrid()
            {
                AutoSize = false;
                ColumnCount = 1;
                RowCount = 1;
                Dock = DockStyle.Fill;
                BackColor = Theme.Window;
                Margin = Padding.Empty;
                Padding = Padding.Empty;
                Height = 100;
                Resize += (sender, args) => Reflow();
                VisibleChanged += (sender, args) =>
                {
                    if (Visible)
                    {
                        QueueReflow(force: true);
                    }
                };
                HandleCreated += (sender, args) => QueueReflow(force: true);
                DpiChangedAfterParent += (sender, args) => QueueReflow(force: true);
            }

            public void AddTile(ToolTile tile)
            {
                if (tile == null)
                {
                    return;
                }
                tiles.Add(tile);
                // Hidden until a reflow gives the tile its cell and margins.
                tile.Visible = false;
                Controls.Add(tile);
                QueueReflow(force: true);
            }

            public void Reflow()
            {
                Reflow(false);
            }

            private void QueueReflow(bool force = false)
            {
                // BeginInvoke needs a handle, so the forced reset of lastColumns is still kept;
                // the reflow after HandleCreated then rebuilds.
                if (IsDisposed || !IsHandleCreated)
                {
                    if (force)
                    {
                        lastColumns = 0;
                    }
                    return;
                }
                if (force)
                {
                    lastColumns = 0;
                }
                if (reflowQueued)
                {
                    return;
                }
                reflowQueued = true;
                BeginInvoke(new Action(() =>
                {
                    // Cleared before reflowing so requests made during this reflow can post
                    // another one.
                    reflowQueued = false;
                    if (!IsDisposed)
                    {
                        Reflow(false);
                    }
                }));
            }

            private void Reflow(bool force)
            {
                if (IsDisposed || Width <= 1)
                {
                    return;
                }

                int threeColumnWidth = UiLayout.Scale(this, 760);
                int twoColumnWidth = UiLayout.Scale(this, 520);
                // Column count comes from scaled width thresholds. If the thresholds scale to 760
                // and 520, then a width of 800 gives 3 columns, 600 gives 2 and 400 gives 1.
                int next = Width >= threeColumnWidth ? 3 : Width >= twoColumnWidth ? 2 : 1;
                // The rebuild is skipped only when the column count is unchanged and every tile is
                // already placed.
                if (!force && next == lastColumns && Controls.Count == tiles.Count)
                {
                    return;
                }
                lastColumns = next;

                SuspendLayout();
                // Layout is suspended while tiles are removed and re-added, so the table is laid
                // out once at ResumeLayout(true).
                Controls.Clear();
                ColumnStyles.Clear();
                RowStyles.Clear();
                ColumnCount = next;
                // At least one row is kept even with no tiles; 7 tiles in 3 columns give 3 rows.
                RowCount = Math.Max(1, (int)Math.Ceiling(tiles.Count / (double)next));
                for (int i = 0; i < next; i++)
                {
                    ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / next));
                }
                int tileHeight = UiLayout.Scale(this, Theme.HomeTileHeight);
                int rowGap = UiLayout.Scale(this, Theme.HomeGridGap);
                for (int row = 0; row < RowCount; row++)
                {
                    // Every row except the last includes the gap, which the tiles fill with their
                    // bottom margin.
                    int rowHeight = tileHeight + (row < RowCount - 1 ? rowGap : 0);
                    RowStyles.Add(new RowStyle(SizeType.Absolute, rowHeight));
                }

                for (int i = 0; i < tiles.Count; i++)
                {
                    var tile = tiles[i];
                    int col = i % next;
                    int row = i / next;
                    // The gap between columns is split between neighbouring tiles. With a gap of
                    // 15, the left tile gets a right margin of 8 and the next tile a left margin
                    // of 7, which still adds up to 15 for odd gaps.
                    int horizontalGap = rowGap / 2;
                    tile.Dock = DockStyle.Fill;
                    tile.Margin = new Padding(
                        col == 0 ? 0 : horizontalGap,
                        0,
                        col == next - 1 ? 0 : rowGap - horizontalGap,
                        row < RowCount - 1 ? rowGap : 0);
                    tile.Visible = true;
                    Controls.Add(tile, col, row);
                }

                // Equals the sum of the row heights above: for example, 3 rows of 100 with a gap
                // of 16 give 332. An empty grid still gets one tile's height.
                int contentHeight = RowCount * tileHeight + Math.Max(0, RowCount - 1) * rowGap;
                bool heightChanged = Height != contentHeight;
                Height = contentHeight;
                ResumeLayout(true);
                // The event is raised only when the height really changed, so sections are not
                // resized for rebuilds that keep the same height.
                if (heightChanged || force)
                {
                    LayoutHeightChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
