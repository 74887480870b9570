/*
 * Builds the app's recurring WinForms layout blocks (page and section headers, an empty-state
 * placeholder, cards, labelled fields, vertical stacks and two-part action bars) from Theme's
 * sizes, colors and fonts. Most return a single-row or single-column table layout docked to the
 * top, so a page stacks them vertically in the order added. Several builders take caller-owned
 * controls and overwrite their Dock, Anchor or Margin before placing them, so earlier settings on
 * those properties are lost. Each call creates new controls and fonts; nothing is cached or shared
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CysaLin.UI
{
    internal static class UiFactory
    {
        public static Control PageHeader(string title, EventHandler backRequested, Control trailing = null)
        {
            // Fixed height; the MinimumSize below matches it so the layout cannot shrink the
            // header.
            const int height = 76;
            var hasBack = backRequested != null;
            // Column count depends on which optional parts are present: with both a back handler
            // and a trailing control it is 3 (back, title, trailing); with neither it is 1,
            // holding only the title.
            var columnCount = 1 + (hasBack ? 1 : 0) + (trailing != null ? 1 : 0);
            var panel = new BufferedTableLayoutPanel
            {
                AutoSize = false,
                Height = height,
                MinimumSize = new Size(0, height),
                ColumnCount = columnCount,
                RowCount = 1,
                Dock = DockStyle.Top,
                BackColor = Theme.Window,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            // Tracks the next free column; column styles are added in the same order as controls,
            // so style i applies to column i.
            var column = 0;

            if (hasBack)
            {
                // AutoSize keeps the back column as narrow as the button, leaving the rest of the
                // width to the 100% title column.
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                var back = new BackButton
                {
                    Anchor = AnchorStyles.Left,
                    Margin = new Padding(0, 0, 20, 0)
                };
                // The caller's handler is attached directly; a null handler never gets here
                // because hasBack is then false.
                back.Click += backRequested;
                panel.Controls.Add(back, column++, 0);
            }

            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var titleLabel = new Label
            {
                Text = title,
                AutoSize = false,
                Dock = DockStyle.Fill,
                Font = Theme.UiFont(18.5f, FontStyle.Bold),
                ForeColor = Theme.Text,
                BackColor = Theme.Window,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty
            };
            panel.Controls.Add(titleLabel, column++, 0);

            if (trailing != null)
            {
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                // The caller's control is changed in place: its Anchor and Margin are replaced so
                // it sits against the right edge of its auto-sized column.
                trailing.Anchor = AnchorStyles.Right;
                trailing.Margin = new Padding(16, 2, 0, 0);
                // Column is not incremented here because the trailing control is always the last
                // column.
                panel.Controls.Add(trailing, column, 0);
            }

            return panel;
        }

        /// <summary>
        /// Builds the same layout as PageHeader, differing only in showing an empty title instead
        /// of null when title is null.
        /// </summary>
        public static Control ToolPageHeader(string title, EventHandler backRequested, Control trailing = null)
        {
            const int height = 76;
            var hasBack = backRequested != null;
            var columnCount = 1 + (hasBack ? 1 : 0) + (trailing != null ? 1 : 0);
            var panel = new BufferedTableLayoutPanel
            {
                AutoSize = false,
                Height = height,
                MinimumSize = new Size(0, height),
                ColumnCount = columnCount,
                RowCount = 1,
                Dock = DockStyle.Top,
                BackColor = Theme.Window,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            var column = 0;

            if (hasBack)
            {
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                var back = new BackButton
                {
                    Anchor = AnchorStyles.Left,
                    Margin = new Padding(0, 0, 20, 0)
                };
                back.Click += backRequested;
                panel.Controls.Add(back, column++, 0);
            }

            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var titleLabel = new Label
            {
                Text = title ?? string.Empty,
                AutoSize = false,
                Dock = DockStyle.Fill,
                Font = Theme.UiFont(18.5f, FontStyle.Bold),
                ForeColor = Theme.Text,
                BackColor = Theme.Window,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty
            };
            panel.Controls.Add(titleLabel, column++, 0);

            if (trailing != null)
            {
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                trailing.Anchor = AnchorStyles.Right;
                trailing.Margin = new Padding(16, 2, 0, 0);
                panel.Controls.Add(trailing, column, 0);
            }

            return panel;
        }

        public static Control SectionHeader(string title, Control trailing = null, Color? background = null)
        {
            // Defaults to Theme.Surface; the label reuses the same color so label and panel show
            // one uniform background.
            var bg = background ?? Theme.Surface;
            // GrowAndShrink lets this header's height follow the bold label rather than a fixed
            // value, unlike the page headers.
            var panel = new BufferedTableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = trailing == null ? 1 : 2,
                RowCount = 1,
                Dock = DockStyle.Top,
                BackColor = bg,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            if (trailing != null) panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            var label = new Label
            {
                Text = title ?? string.Empty,
                AutoSize = true,
                Font = Theme.UiFont(10.4f, FontStyle.Bold),
                ForeColor = Theme.Text,
                BackColor = bg,
                Margin = Padding.Empty
            };
            panel.Controls.Add(label, 0, 0);
            if (trailing != null)
            {
                // Top | Right pins the trailing control to the header's upper-right corner.
                trailing.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                trailing.Margin = new Padding(16, 0, 0, 0);
                panel.Controls.Add(trailing, 1, 0);
            }
            return panel;
        }

        /// <summary>
        /// Produces a fixed 72-pixel muted placeholder with an icon badge and a bold message; icon
        /// is glyph text drawn in Theme.IconFont, so callers pass a character from that font.
        /// </summary>
        public static SurfacePanel EmptyState(string title, string icon = "\uE8A5")
        {
            var panel = new SurfacePanel
            {
                AutoSize = false,
                Height = 72,
                MinimumSize = new Size(0, 72),
                CornerRadius = Theme.RadiusMedium,
                BackColor = Theme.SurfaceMuted,
                BorderColor = Theme.Border,
                BorderThickness = 1,
                Padding = new Padding(16),
                Margin = Padding.Empty
            };
            var stack = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Theme.SurfaceMuted,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            // A 42-pixel column holds the 34-pixel badge, leaving 8 pixels before the label, which
            // takes the remaining width.
            stack.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42));
            stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            var badge = new IconBadge
            {
                Text = icon,
                Size = new Size(34, 34),
                Anchor = AnchorStyles.Left,
                Font = Theme.IconFont(11.5f),
                ForeColor = Theme.TextMuted,
                BackColor = Theme.Surface,
                CornerRadius = 9,
                Margin = Padding.Empty
            };
            stack.Controls.Add(badge, 0, 0);

            var label = new Label
            {
                Text = title ?? string.Empty,
                AutoSize = false,
                Dock = DockStyle.Fill,
                Font = Theme.UiFont(9.1f, FontStyle.Bold),
                ForeColor = Theme.TextSecondary,
                BackColor = Theme.SurfaceMuted,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty
            };
            stack.Controls.Add(label, 1, 0);
            panel.Controls.Add(stack);
            return panel;
        }

        /// <summary>
        /// Returns an empty auto-sizing rounded card docked to the top; the padding argument
        /// applies equally to all four sides and defaults to 22 through Theme.StandardCardPadding.
        /// </summary>
        public static SurfacePanel Card(int padding = Theme.StandardCardPadding)
        {
            return new SurfacePanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top,
                CornerRadius = Theme.RadiusLarge,
                BorderColor = Theme.Border,
                BorderThickness = 1,
                Padding = new Padding(padding)
            };
        }

        /// <summary>
        /// Stacks a bold title over caller-supplied content in two auto-sized rows; the content's
        /// Dock and Margin are overwritten so it spans the block's width.
        /// </summary>
        public static Control FieldBlock(string title, Control content, Color background)
        {
            var panel = new BufferedTableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Dock = DockStyle.Top,
                BackColor = background,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                RowStyles = { new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize) }
            };
            // The title's 8-pixel bottom margin is the only gap between title and content, since
            // the content's margin is cleared below.
            panel.Controls.Add(new Label
            {
                Text = title,
                AutoSize = true,
                Font = Theme.UiFont(9f, FontStyle.Bold),
                ForeColor = Theme.Text,
                BackColor = background,
                Margin = new Padding(1, 0, 0, 8)
            }, 0, 0);
            content.Dock = DockStyle.Top;
            content.Margin = Padding.Empty;
            panel.Controls.Add(content, 0, 1);
            return panel;
        }

        /// <summary>
        /// Returns an empty one-column stack with zero rows; callers add controls and the table
        /// appends rows as needed, each full width through the single 100% column.
        /// </summary>
        public static TableLayoutPanel Stack(Color background)
        {
            return new BufferedTableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 0,
                Dock = DockStyle.Top,
                BackColor = background,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100) }
            };
        }

        /// <summary>
        /// Lays two caller controls in one fixed-height row: left fills the 100% column, and right
        /// sits in an auto-sized column pinned to the right edge; the Dock of left and the Anchor
        /// of right are overwritten.
        /// </summary>
        public static Control ActionBar(Control left, Control right, Color background)
        {
            var panel = new BufferedTableLayoutPanel
            {
                AutoSize = false,
                Height = Theme.ActionHeight,
                MinimumSize = new Size(0, Theme.ActionHeight),
                ColumnCount = 2,
                RowCount = 1,
                Dock = DockStyle.Top,
                BackColor = background,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100), new ColumnStyle(SizeType.AutoSize) }
            };
            left.Dock = DockStyle.Fill;
            right.Anchor = AnchorStyles.Right;
            panel.Controls.Add(left, 0, 0);
            panel.Controls.Add(right, 1, 0);
            return panel;
        }
    }
}
