/*
 * Provides flicker-reduced WinForms containers, mouse-wheel chaining between nested scroll areas,
 * an owner-drawn scrollable card list, and DPI and table-layout helpers. Inner scrollers such as
 * ChainedScrollPanel and ResourceCardList scroll themselves while they can. At an edge they mark
 * the wheel event handled and hand it to MouseWheelRouter, which passes it to the nearest
 * ModernScrollHost or auto-scrolling ancestor. ResourceCardList keeps its own pixel scroll offset
 * and derives painting, hit-testing and its scrollbar from the same row stride, so what is drawn
 * and what is clicked stay aligned. UiLayout scales 96-DPI logical values and sizes single-column
 * vertical tables, which LayoutCenteredPage then centers inside a ModernScrollHost.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace CysaLin.UI
{
    internal class BufferedPanel : Panel
    {
        /// <summary>
        /// Double buffering plus AllPaintingInWmPaint draws into an offscreen buffer and skips the
        /// separate background erase, ResizeRedraw repaints the whole surface on resize, and
        /// UpdateStyles applies the styles to an already created window.
        /// </summary>
        public BufferedPanel() { SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true); UpdateStyles(); }
    }

    /// <summary>
    /// Applies the same buffering styles as BufferedPanel to a table layout.
    /// </summary>
    internal class BufferedTableLayoutPanel : TableLayoutPanel
    {
        public BufferedTableLayoutPanel() { SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true); UpdateStyles(); }
    }

    /// <summary>
    /// Applies the same buffering styles as BufferedPanel to a flow layout.
    /// </summary>
    internal class BufferedFlowLayoutPanel : FlowLayoutPanel
    {
        public BufferedFlowLayoutPanel() { SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true); UpdateStyles(); }
    }

    /// <summary>
    /// Routes a wheel event away from the inner control to the nearest ModernScrollHost
    /// or auto-scrolling ancestor.
    /// </summary>
    internal static class MouseWheelRouter
    {
        private const int WmMouseWheel = 0x20A;
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Only HandledMouseEventArgs carries a Handled flag, and WinForms uses it for wheel
        /// events; setting it stops the default handling from also processing the wheel, leaving
        /// forwarding to the calling control.
        /// </summary>
        public static void MarkHandled(MouseEventArgs e)
        {
            if (e is HandledMouseEventArgs handled) handled.Handled = true;
        }
        /// <summary>
        /// Walks up from the source's parent. The first ModernScrollHost found takes the raw delta
        /// directly. Otherwise the first AutoScroll ScrollableControl receives a synthesized wheel
        /// message. If the chain ends without either, the wheel is dropped.
        /// </summary>
        public static void ForwardToScrollableParent(Control source, MouseEventArgs e)
        {
            if (source == null || e == null) return;
            Control parent = source.Parent;
            while (parent != null)
            {
                var scrollHost = parent as ModernScrollHost;
                if (scrollHost != null) { scrollHost.ScrollByWheel(e.Delta); return; }
                var scrollable = parent as ScrollableControl;
                if (scrollable != null && scrollable.AutoScroll) break;
                parent = parent.Parent;
            }
            // Checking IsHandleCreated avoids creating a window handle only to deliver this
            // message.
            if (parent == null || !parent.IsHandleCreated) return;
            var screenPoint = source.PointToScreen(e.Location);
            // The delta goes in the high word of wParam and the key-state word stays zero, e.g.
            // 120 becomes 0x00780000. lParam packs screen Y high and X low, each masked to 16 bits
            // so negative coordinates on monitors left of or above the primary keep their
            // encoding.
            var wParam = new IntPtr(e.Delta << 16);
            var lParam = new IntPtr(((screenPoint.Y & 0xFFFF) << 16) | (screenPoint.X & 0xFFFF));
            SendMessage(parent.Handle, WmMouseWheel, wParam, lParam);
        }
    }

    /// <summary>
    /// AutoScroll panel that scrolls only while it has room and passes the wheel to its ancestors
    /// at either end. It focuses itself on hover so wheel input routed to the focused control
    /// reaches the panel under the pointer.
    /// </summary>
    internal class ChainedScrollPanel : BufferedPanel, IChainedMouseWheelTarget
    {
        public ChainedScrollPanel()
        {
            // Selectable is needed for Focus to work on a Panel; TabStop false keeps it out of
            // keyboard tab order.
            SetStyle(ControlStyles.Selectable, true);
            AutoScroll = true; TabStop = false;
            MouseEnter += delegate { if (CanFocus && !Focused) Focus(); };
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // AutoScrollPosition.Y is zero or negative when scrolled, so it is negated. The
            // highest reachable value is Maximum - LargeChange + 1, e.g. 999 and 400 give 600. A
            // positive delta (wheel up) is consumed only below the top, a negative one only above
            // that maximum.
            int top = Math.Max(0, -AutoScrollPosition.Y);
            int max = VerticalScroll.Visible ? Math.Max(0, VerticalScroll.Maximum - VerticalScroll.LargeChange + 1) : 0;
            bool willScroll = e.Delta > 0 ? top > 0 : top < max;
            if (willScroll) { base.OnMouseWheel(e); MouseWheelRouter.MarkHandled(e); }
            else { MouseWheelRouter.MarkHandled(e); MouseWheelRouter.ForwardToScrollableParent(this, e); }
        }
    }

    /// <summary>
    /// Plain data for one card. ResourceCardList reads every field on each paint, flips Selected on
    /// checkbox clicks, and matches Tag against its active tag.
    /// </summary>
    internal sealed class ResourceCardItem
    {
        public object Tag { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public string TrailingText { get; set; }
        public string Icon { get; set; } = "\uE8A5";
        public bool Selected { get; set; }
        public bool ShowCheckBox { get; set; }
        public bool CanRemove { get; set; }
        public bool HasError { get; set; }
    }

    /// <summary>Scrollable card list for resources and results.</summary>
    internal sealed class ResourceCardList : Control, IChainedMouseWheelTarget
    {
        /// <summary>
        /// Sizes at 96 DPI; RowHeight and RowGap scale them to the control's DPI.
        /// </summary>
        public const int LogicalRowHeight = 68, LogicalRowGap = 8;
        readonly List<ResourceCardItem> rows = new List<ResourceCardItem>();
        public event Action<object, ResourceCardItem> SelectionChanged;
        public event Action<object, ResourceCardItem> ActiveItemChanged;
        public event Action<object, ResourceCardItem> RemoveRequested;
        public bool AllowActivation { get; set; }
        public object ActiveTag { get { return activeTag; } }
        /// <summary>
        /// hoveredRow is -1 when no card is under the pointer. scrollOffset is in device pixels
        /// from the content top and stays within 0..MaxScroll. dragStartY and dragStartOffset
        /// record the pointer and offset at the start of a thumb drag.
        /// </summary>
        int hoveredRow = -1, scrollOffset; bool hoveredRemove, hoveredCheck, draggingThumb; int dragStartY, dragStartOffset;
        /// <summary>
        /// Compared with TagsEqual rather than by reference, so an equal tag in a fresh item list
        /// keeps its row active.
        /// </summary>
        object activeTag;

        public ResourceCardList()
        {
            // Selectable lets the list take focus on hover so it receives wheel input, as
            // ChainedScrollPanel does.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
            BackColor = Theme.Surface;
            TabStop = false;
            Cursor = Cursors.Default;
            AccessibleRole = System.Windows.Forms.AccessibleRole.List;
            MouseEnter += delegate { if (CanFocus && !Focused) Focus(); };
            // A DPI change rescales RowHeight and the content height, so the offset is clamped to
            // the new MaxScroll.
            DpiChangedAfterParent += delegate { ClampScroll(); Invalidate(); };
        }
        /// <summary>
        /// Replaces the rows while keeping the scroll position, hover state and active tag where
        /// they still fit. A null sequence gives an empty list and null items are dropped.
        /// </summary>
        public void SetItems(IEnumerable<ResourceCardItem> values)
        {
            int preservedScroll = scrollOffset;
            // The old offset is kept and clamped against the new content height, so a refresh does
            // not jump to the top unless the content shrank.
            rows.Clear(); if (values != null) rows.AddRange(values.Where(item => item != null)); scrollOffset = preservedScroll; ClampScroll();
            if (hoveredRow >= rows.Count) { hoveredRow = -1; hoveredRemove = false; hoveredCheck = false; }
            // The active tag is cleared once no row carries an equal tag.
            if (activeTag != null && !rows.Any(item => TagsEqual(item.Tag, activeTag))) activeTag = null;
            Invalidate();
        }
        /// <summary>
        /// Raises no ActiveItemChanged and accepts a tag that matches no row; the row is
        /// highlighted only while a matching tag exists.
        /// </summary>
        public void SetActiveTag(object value) { activeTag = value; Invalidate(); }

        /// <summary>Returns a viewport height that fits a whole number of cards between the given limits.</summary>
        public int PreferredViewportHeight(int minimumRows, int maximumRows)
        {
            int min = Math.Max(1, minimumRows);
            int max = Math.Max(min, maximumRows);
            // The row count is clamped into [min, max], with zero rows counted as one. At 96 DPI
            // with limits 2 and 5 and three rows this gives 3*68 + 2*8 = 220.
            int visibleCount = Math.Max(min, Math.Min(max, Math.Max(1, rows.Count)));
            return (visibleCount * RowHeight) + (Math.Max(0, visibleCount - 1) * RowGap);
        }

        /// <summary>
        /// A new height changes MaxScroll, so the offset is pulled back into range.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); ClampScroll(); }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            MouseWheelRouter.MarkHandled(e);
            // Each notch moves exactly one row stride whatever the delta's size, upward for
            // positive deltas. The wheel is forwarded only when the list cannot move further in
            // that direction.
            int unit = -Math.Sign(e.Delta); bool canConsume = unit < 0 ? scrollOffset > 0 : scrollOffset < MaxScroll;
            if (MaxScroll > 0 && canConsume) { scrollOffset += unit * RowStride; ClampScroll(); Invalidate(); }
            else MouseWheelRouter.ForwardToScrollableParent(this, e);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Maps pointer travel over the track's free space onto the scroll range. With a 200 px
            // track, a 50 px thumb and MaxScroll 600, dragging 30 px moves 30*600/150 = 120 px.
            if (draggingThumb)
            {
                var track = ScrollTrack; var thumb = ScrollThumb;
                float available = Math.Max(1, track.Height - thumb.Height);
                scrollOffset = dragStartOffset + (int)Math.Round((e.Y - dragStartY) * MaxScroll / available);
                ClampScroll(); Invalidate(); return;
            }
            int row = HitTestRow(e.Location);
            bool remove = row >= 0 && rows[row].CanRemove && RemoveBounds(row).Contains(e.Location);
            bool check = row >= 0 && rows[row].ShowCheckBox && CheckBoxBounds(row).Contains(e.Location);
            // Repaints and updates the cursor only when the hovered row or sub-target changes, not
            // on every move. The hand cursor marks the remove text, a checkbox, or any row when
            // activation is enabled.
            if (row != hoveredRow || remove != hoveredRemove || check != hoveredCheck) { hoveredRow = row; hoveredRemove = remove; hoveredCheck = check; Cursor = (remove || check || (AllowActivation && row >= 0)) ? Cursors.Hand : Cursors.Default; Invalidate(); }
            base.OnMouseMove(e);
        }
        /// <summary>
        /// While dragging the thumb, capture keeps the drag going outside the bounds, so hover
        /// state is left intact.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { if (!draggingThumb) { hoveredRow = -1; hoveredRemove = false; hoveredCheck = false; Cursor = Cursors.Default; Invalidate(); } base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) { base.OnMouseDown(e); return; }
            Focus();
            // The thumb is tested before rows. Capture keeps move and up events arriving after the
            // pointer leaves the control.
            if (MaxScroll > 0 && ScrollThumb.Contains(e.Location)) { draggingThumb = true; dragStartY = e.Y; dragStartOffset = scrollOffset; Capture = true; return; }
            int row = HitTestRow(e.Location); if (row < 0) { base.OnMouseDown(e); return; }
            var item = rows[row];
            // A remove click only raises the event and skips activation and toggling; the row
            // stays until the owner calls SetItems.
            if (item.CanRemove && RemoveBounds(row).Contains(e.Location)) { RemoveRequested?.Invoke(this, item); return; }
            // Activation happens for a click anywhere on the row, including the checkbox, so a
            // checkbox click both activates and toggles, in that order.
            if (AllowActivation) { activeTag = item.Tag; ActiveItemChanged?.Invoke(this, item); }
            if (item.ShowCheckBox && CheckBoxBounds(row).Contains(e.Location)) { item.Selected = !item.Selected; SelectionChanged?.Invoke(this, item); }
            Invalidate(); base.OnMouseDown(e);
        }
        /// <summary>
        /// Any button release ends a thumb drag.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) { draggingThumb = false; Capture = false; base.OnMouseUp(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            e.Graphics.Clear(Theme.Surface);
            // A 12 logical-pixel strip is kept for the scrollbar only when the content overflows;
            // RemoveBounds uses the same rule so the drawn and clickable remove areas agree.
            int scrollAllowance = MaxScroll > 0 ? UiLayout.Scale(this, 12) : 0;
            int rowRight = Math.Max(1, Width - scrollAllowance);
            using (var nameFont = Theme.UiFont(8.9f, FontStyle.Bold))
            using (var detailFont = Theme.UiFont(8.25f, FontStyle.Regular))
            using (var trailingFont = Theme.UiFont(8.25f, FontStyle.Regular))
            using (var removeFont = Theme.UiFont(8.3f, FontStyle.Bold))
            using (var iconFont = Theme.IconFont(11.5f))
                for (int i = 0; i < rows.Count; i++)
            {
                // Uses the same offset formula as HitTestRow and the bounds helpers, and skips
                // cards fully outside the viewport.
                int y = (i * RowStride) - scrollOffset;
                if (y + RowHeight < 0 || y > Height) continue;
                // Fill precedence is active, then hovered, then the default; the border gives an
                // error highest priority and draws it slightly thicker.
                var item = rows[i]; bool hovered = i == hoveredRow; bool activeRow = activeTag != null && TagsEqual(item.Tag, activeTag);
                var rowRect = new RectangleF(0.75f, y + 0.75f, Math.Max(1, rowRight - 1.5f), Math.Max(1, RowHeight - 1.5f));
                using (var fill = new SolidBrush(activeRow ? Theme.TableSelected : hovered ? Theme.TableHover : Theme.TableAlternate)) e.Graphics.FillRoundedRectangle(fill, rowRect, UiLayout.ScaleFloat(this, 9));
                using (var pen = new Pen(item.HasError ? Theme.Error : activeRow ? Theme.Focus : hovered ? Theme.BorderStrong : Theme.Border, item.HasError ? 1.25f : 1f)) e.Graphics.DrawRoundedRectangle(pen, rowRect, UiLayout.ScaleFloat(this, 9));
                int left = UiLayout.Scale(this, 12);
                // The checkbox pushes the icon and text right by 32 logical pixels.
                if (item.ShowCheckBox) { DrawCheckBox(e.Graphics, CheckBoxBounds(i), item.Selected); left += UiLayout.Scale(this, 32); }
                int icon = UiLayout.Scale(this, 28);
                // A blank Icon falls back to the same glyph as the property's default.
                TextRenderer.DrawText(e.Graphics, string.IsNullOrWhiteSpace(item.Icon) ? "\uE8A5" : item.Icon, iconFont, new Rectangle(left, y, icon, RowHeight), item.HasError ? Theme.Error : Theme.Accent, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                left += icon + UiLayout.Scale(this, 7);
                Rectangle removeRect = item.CanRemove ? RemoveBounds(i) : Rectangle.Empty;
                if (item.CanRemove) TextRenderer.DrawText(e.Graphics, "移除", removeFont, removeRect, hovered && hoveredRemove ? Theme.Accent : Theme.TextSecondary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // trailingRight is the right limit for text and moves left as the remove text and
                // trailing text take space.
                int trailingRight = item.CanRemove ? removeRect.Left - UiLayout.Scale(this, 8) : rowRight - UiLayout.Scale(this, 12);
                if (!string.IsNullOrWhiteSpace(item.TrailingText))
                {
                    // Trailing text gets at most 112 logical pixels and at most a third of the
                    // free width. At 96 DPI with left 47 and trailingRight 400, the third is 117,
                    // so 112 is used, the rect starts at 288, and the title then ends at 278.
                    int trailingWidth = Math.Min(UiLayout.Scale(this, 112), Math.Max(0, trailingRight - left) / 3);
                    var trailingRect = new Rectangle(Math.Max(left, trailingRight - trailingWidth), y, trailingWidth, RowHeight);
                    TextRenderer.DrawText(e.Graphics, item.TrailingText, trailingFont, trailingRect, Theme.TextSecondary, TextFormatFlags.EndEllipsis | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    trailingRight = trailingRect.Left - UiLayout.Scale(this, 10);
                }
                string detail = item.Detail ?? string.Empty;
                // Without detail the title is centered on the full row. With detail the row is
                // split at half height. A title is muted only when its checkbox is shown and
                // unchecked.
                if (string.IsNullOrWhiteSpace(detail))
                    TextRenderer.DrawText(e.Graphics, item.Title ?? string.Empty, nameFont, new Rectangle(left, y, Math.Max(1, trailingRight - left), RowHeight), item.Selected || !item.ShowCheckBox ? Theme.Text : Theme.TextMuted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                else
                {
                    // At 96 DPI with a 68 px row, the title box starts 8 px down and is 32 px
                    // tall; the detail box starts at 33 and is 28 px tall.
                    int textTop = y + UiLayout.Scale(this, 8), lineHeight = RowHeight / 2;
                    TextRenderer.DrawText(e.Graphics, item.Title ?? string.Empty, nameFont, new Rectangle(left, textTop, Math.Max(1, trailingRight - left), lineHeight - UiLayout.Scale(this, 2)), item.Selected || !item.ShowCheckBox ? Theme.Text : Theme.TextMuted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(e.Graphics, detail, detailFont, new Rectangle(left, y + lineHeight - UiLayout.Scale(this, 1), Math.Max(1, trailingRight - left), RowHeight - lineHeight - UiLayout.Scale(this, 6)), item.HasError ? Theme.Error : Theme.TextSecondary, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }
            // The scrollbar is drawn last so it sits on top of the cards.
            if (MaxScroll > 0)
            {
                var track = ScrollTrack; var thumb = ScrollThumb;
                using (var trackBrush = new SolidBrush(Theme.Divider)) e.Graphics.FillRoundedRectangle(trackBrush, track, track.Width / 2);
                using (var thumbBrush = new SolidBrush(Theme.TextMuted)) e.Graphics.FillRoundedRectangle(thumbBrush, thumb, thumb.Width / 2);
            }
        }
        void DrawCheckBox(Graphics graphics, Rectangle bounds, bool isChecked)
        {
            // Centers an 18 logical-pixel box inside the 28-wide checkbox area returned by
            // CheckBoxBounds.
            int size = UiLayout.Scale(this, 18); RectangleF box = new RectangleF(bounds.Left + (bounds.Width - size) / 2f, bounds.Top + (bounds.Height - size) / 2f, size, size);
            using (var fill = new SolidBrush(isChecked ? Theme.Accent : Theme.Surface)) graphics.FillRoundedRectangle(fill, box, UiLayout.ScaleFloat(this, 4));
            using (var pen = new Pen(isChecked ? Theme.Accent : Theme.BorderStrong, 1)) graphics.DrawRoundedRectangle(pen, box, UiLayout.ScaleFloat(this, 4));
            if (isChecked) using (var f = Theme.UiFont(8.5f, FontStyle.Bold)) TextRenderer.DrawText(graphics, "✓", f, Rectangle.Round(box), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
        /// <summary>
        /// Converts the pointer to content Y and divides by the stride, and a remainder past
        /// RowHeight falls in a gap. At 96 DPI (stride 76, offset 0), Y 100 gives row 1, while Y
        /// 150 leaves remainder 74 and returns -1.
        /// </summary>
        int HitTestRow(Point point) { int y = point.Y + scrollOffset; if (y < 0) return -1; int i = y / RowStride; return i >= 0 && i < rows.Count && y % RowStride < RowHeight ? i : -1; }
        /// <summary>
        /// The checkbox hit area spans the full row height from 8 to 36 logical pixels, wider than
        /// the drawn box.
        /// </summary>
        Rectangle CheckBoxBounds(int index)
        {
            int y = (index * RowStride) - scrollOffset;
            return new Rectangle(UiLayout.Scale(this, 8), y, UiLayout.Scale(this, 28), RowHeight);
        }
        Rectangle RemoveBounds(int index)
        {
            int y = (index * RowStride) - scrollOffset, width = UiLayout.Scale(this, 58);
            // The remove area is 58 logical pixels wide and ends 8 pixels left of the scrollbar
            // strip, clamped so it never starts left of zero.
            int right = Width - (MaxScroll > 0 ? UiLayout.Scale(this, 12) : 0) - UiLayout.Scale(this, 8);
            return new Rectangle(Math.Max(0, right - width), y, width, RowHeight);
        }
        int RowHeight { get { return UiLayout.Scale(this, LogicalRowHeight); } }
        int RowGap { get { return UiLayout.Scale(this, LogicalRowGap); } }
        int RowStride { get { return RowHeight + RowGap; } }
        /// <summary>
        /// No gap is counted after the last card, matching PreferredViewportHeight.
        /// </summary>
        int ContentHeight { get { return rows.Count == 0 ? 0 : (rows.Count * RowHeight) + Math.Max(0, rows.Count - 1) * RowGap; } }
        /// <summary>
        /// Zero when all cards fit, which hides the scrollbar and disables wheel and thumb
        /// scrolling.
        /// </summary>
        int MaxScroll { get { return Math.Max(0, ContentHeight - Height); } }
        RectangleF ScrollTrack
        {
            get
            {
                int inset = UiLayout.Scale(this, 4), width = UiLayout.Scale(this, 4);
                // A 4-pixel track, 2 pixels from the right edge, inset 4 pixels at top and bottom.
                return new RectangleF(Width - width - UiLayout.Scale(this, 2), inset, width, Math.Max(1, Height - inset * 2));
            }
        }
        RectangleF ScrollThumb
        {
            get
            {
                var track = ScrollTrack;
                // Thumb length is track height times the viewport-to-content ratio, but at least
                // 28 logical pixels. At 96 DPI a 200 px control over 800 px of content gives
                // 192*200/800 = 48.
                float thumbHeight = Math.Max(UiLayout.Scale(this, 28), track.Height * Height / Math.Max(1, ContentHeight));
                float travel = Math.Max(0, track.Height - thumbHeight);
                float y = track.Top + (MaxScroll == 0 ? 0 : travel * scrollOffset / MaxScroll);
                return new RectangleF(track.Left, y, track.Width, thumbHeight);
            }
        }
        /// <summary>
        /// Must run after anything that changes rows, Height or DPI, since MaxScroll is derived
        /// from them.
        /// </summary>
        void ClampScroll() { scrollOffset = Math.Max(0, Math.Min(MaxScroll, scrollOffset)); }
        /// <summary>
        /// Reference equality first, then Equals, so value-equal tags such as equal strings match
        /// and two nulls match.
        /// </summary>
        static bool TagsEqual(object left, object right) { return ReferenceEquals(left, right) || (left != null && right != null && left.Equals(right)); }
    }

    internal static class UiLayout
    {
        /// <summary>
        /// Records which controls PrepareForParentDpi has already scaled, without keeping them
        /// alive, so no control is scaled twice.
        /// </summary>
        static readonly ConditionalWeakTable<Control, object> DpiPreparedControls = new ConditionalWeakTable<Control, object>();
        const int WmSetRedraw = 0x0B;
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage")]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// DPI below 96 and null or disposed controls use 96, so values never shrink. Nonzero
        /// inputs never round to zero and keep their sign. At 144 DPI, 12 becomes 18.
        /// </summary>
        public static int Scale(Control control, int logicalPixels)
        {
            if (logicalPixels == 0) return 0;
            int dpi = control == null || control.IsDisposed ? 96 : Math.Max(96, control.DeviceDpi);
            int scaled = (int)Math.Round(logicalPixels * dpi / 96f);
            return logicalPixels > 0 ? Math.Max(1, scaled) : Math.Min(-1, scaled);
        }
        /// <summary>
        /// Unlike Scale, this returns no value under 0.5 for nonzero input.
        /// </summary>
        public static float ScaleFloat(Control control, float logicalPixels)
        {
            if (logicalPixels == 0) return 0;
            int dpi = control == null || control.IsDisposed ? 96 : Math.Max(96, control.DeviceDpi);
            return Math.Max(0.5f, logicalPixels * dpi / 96f);
        }
        /// <summary>
        /// Returned unchanged without a handle or at 96 DPI; otherwise each side goes through
        /// Scale.
        /// </summary>
        public static Padding ScalePadding(Control control, Padding logicalPadding)
        {
            if (control == null || control.IsDisposed || !control.IsHandleCreated || control.DeviceDpi == 96) return logicalPadding;
            return new Padding(Scale(control, logicalPadding.Left), Scale(control, logicalPadding.Top), Scale(control, logicalPadding.Right), Scale(control, logicalPadding.Bottom));
        }
        /// <summary>
        /// Scales a control once by the parent's DPI over 96, e.g. 1.5 at 144 DPI, through
        /// Control.Scale, which also moves and resizes its children. It does nothing until the
        /// parent has a handle.
        /// </summary>
        public static void PrepareForParentDpi(Control parent, Control control)
        {
            if (parent == null || control == null || parent.IsDisposed || control.IsDisposed) return;
            if (!parent.IsHandleCreated || parent.DeviceDpi == 96) return;
            object alreadyPrepared;
            if (DpiPreparedControls.TryGetValue(control, out alreadyPrepared)) return;
            float factor = parent.DeviceDpi / 96f;
            control.Scale(new SizeF(factor, factor));
            DpiPreparedControls.Add(control, new object());
        }
        public static void WithRedrawSuspended(Control control, Action action)
        {
            if (action == null) return;
            // A null or disposed control still runs the action; the lock then does nothing.
            using (SuspendRedraw(control)) action();
        }
        public static IDisposable SuspendRedraw(Control control)
        {
            return new RedrawLock(control);
        }
        /// <summary>
        /// Suspends layout, and redraw when a handle exists. Dispose undoes only what the
        /// constructor did, then repaints the control and its children.
        /// </summary>
        private sealed class RedrawLock : IDisposable
        {
            private readonly Control control;
            private readonly bool layoutSuspended;
            private readonly bool redrawSuspended;
            public RedrawLock(Control control)
            {
                this.control = control;
                layoutSuspended = control != null && !control.IsDisposed;
                if (!layoutSuspended) return;
                control.SuspendLayout();
                redrawSuspended = control.IsHandleCreated;
                if (redrawSuspended) SendMessage(control.Handle, WmSetRedraw, IntPtr.Zero, IntPtr.Zero);
            }
            public void Dispose()
            {
                if (!layoutSuspended || control == null || control.IsDisposed) return;
                // Layout resumes with a pass before redraw is re-enabled, so the intermediate
                // state is not shown.
                control.ResumeLayout(true);
                if (redrawSuspended && control.IsHandleCreated)
                    SendMessage(control.Handle, WmSetRedraw, new IntPtr(1), IntPtr.Zero);
                control.Invalidate(true);
            }
        }
        public static void DisposeChildren(Control parent)
        {
            if (parent == null || parent.IsDisposed) return;
            // Copies the children first because Clear empties the collection, and detaches them
            // before disposing.
            var children = parent.Controls.Cast<Control>().ToArray();
            parent.Controls.Clear();
            foreach (var control in children) control.Dispose();
        }
        public static void ResetTable(TableLayoutPanel table)
        {
            if (table == null || table.IsDisposed) return;
            // ResumeLayout(false) skips a layout pass; callers lay the table out after refilling
            // it, for example with FitVerticalTable.
            table.SuspendLayout(); DisposeChildren(table); table.RowStyles.Clear(); table.ColumnStyles.Clear(); table.RowCount = 0; table.ColumnCount = 0; table.ResumeLayout(false);
        }
        public static void ResetRows(TableLayoutPanel table)
        {
            if (table == null || table.IsDisposed) return;
            // Same as ResetTable but keeps the column styles and column count.
            table.SuspendLayout(); DisposeChildren(table); table.RowStyles.Clear(); table.RowCount = 0; table.ResumeLayout(false);
        }
        public static void AddRow(TableLayoutPanel table, Control control, Padding margin)
        {
            if (table == null || control == null) return;
            PrepareForParentDpi(table, control);
            // Appends one AutoSize row in column 0; the control is DPI-scaled before being added
            // and its margin is scaled for the table.
            int row = table.RowCount; table.RowCount = row + 1; table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            control.Dock = DockStyle.Top; control.Margin = ScalePadding(table, margin); table.Controls.Add(control, 0, row);
        }
        /// <summary>
        /// Sizes a single-column table by hand. Each visible control gets the content width and its
        /// measured height, and each row gets a fixed height including margins. The table height
        /// becomes the sum of rows plus padding. Empty or hidden rows collapse to zero height and
        /// missing row styles are added.
        /// </summary>
        public static void FitVerticalTable(TableLayoutPanel table, int width)
        {
            if (table == null || table.IsDisposed) return;
            width = Math.Max(1, width);
            table.SuspendLayout(); 
            if (table.Width != width) table.Width = width;
            int contentWidth = Math.Max(1, width - table.Padding.Horizontal);
            int y = table.Padding.Top;
            for (int row = 0; row < table.RowCount; row++)
            {
                var control = table.GetControlFromPosition(0, row);
                while (table.RowStyles.Count <= row) table.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
                if (control == null || !control.Visible) { table.RowStyles[row].SizeType = SizeType.Absolute; table.RowStyles[row].Height = 0; continue; }
                int requestedWidth = Math.Max(1, contentWidth - control.Margin.Horizontal);
                if (control.Width != requestedWidth) { control.Width = requestedWidth; control.PerformLayout(); }
                // An AutoSize label can wrap to a taller height after its width is fixed,
                // so the preferred size is measured again at the final width.
                var preferred = control.GetPreferredSize(new Size(requestedWidth, 0));
                // AutoSize controls use the preferred height and others keep their own, both no
                // lower than MinimumSize. A result of zero falls back to the preferred height, and
                // then to 1.
                int height = control.AutoSize ? Math.Max(control.MinimumSize.Height, preferred.Height) : Math.Max(control.MinimumSize.Height, control.Height);
                if (height <= 0) height = Math.Max(1, preferred.Height);
                if (control.Height != height) control.Height = height;
                int rowHeight = control.Margin.Top + height + control.Margin.Bottom;
                table.RowStyles[row].SizeType = SizeType.Absolute;
                table.RowStyles[row].Height = rowHeight;
                y += rowHeight;
            }
            // With top and bottom padding 10 and rows of 40 and 60, the table becomes 120 pixels
            // tall.
            int requiredHeight = Math.Max(1, y + table.Padding.Bottom);
            if (table.Height != requiredHeight) table.Height = requiredHeight;
            table.ResumeLayout(true);
        }
        /// <summary>
        /// Centers a page at up to maxWidth inside the scroll host's viewport. It widens visible
        /// children to the page width, fits the rows, and reports the page bottom plus the top gap
        /// as content height. For a 1000 px viewport at 96 DPI with maxWidth 880 and gutter 24, and
        /// 1000 at or above the compact breakpoint, the width is 880 and left is 60.
        /// </summary>
        public static void LayoutCenteredPage(ModernScrollHost scroll, TableLayoutPanel page, int maxWidth, int top, int gutter)
        {
            if (scroll == null || page == null || scroll.IsDisposed || page.IsDisposed) return;
            int viewportWidth = Math.Max(1, scroll.ViewportWidth);
            int preferredWidth = Scale(scroll, maxWidth);
            int topGap = Scale(scroll, top);
            // Side margin: 16 DIP below 760, at least 30 DIP from 1160 up, otherwise the given gutter.
            int compactThreshold = Scale(scroll, Theme.CompactBreakpoint), wideThreshold = Scale(scroll, 1160);
            int bandGutter = viewportWidth < compactThreshold ? 16 : viewportWidth >= wideThreshold ? Math.Max(gutter, 30) : gutter;
            int margin = Scale(scroll, bandGutter);
            int availableWidth = Math.Max(1, viewportWidth - margin * 2);
            int width = Math.Min(preferredWidth, availableWidth);
            int left = Math.Max(0, (viewportWidth - width) / 2);
            page.SuspendLayout();
            page.AutoSize = false;
            // The page is placed explicitly, so docking and stretching are cleared.
            page.Dock = DockStyle.None;
            page.Anchor = AnchorStyles.Top;
            // Keeps the current height; FitVerticalTable sets the real height afterwards.
            if (page.Left != left || page.Top != topGap || page.Width != width) page.SetBounds(left, topGap, width, Math.Max(1, page.Height));
            foreach (Control control in page.Controls)
            {
                if (!control.Visible) continue;
                int childWidth = Math.Max(1, width - control.Margin.Horizontal);
                if (control.Width != childWidth) control.Width = childWidth;
            }
            page.ResumeLayout(false);
            FitVerticalTable(page, width);
            // Adding topGap again leaves the same space below the page as above it.
            scroll.SetContentHeight(page.Bottom + topGap);
        }
    }
}
