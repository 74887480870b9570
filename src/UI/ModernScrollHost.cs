using System;
using System.Drawing;
using System.Windows.Forms;

namespace CysaLin.UI
{
    /// <summary>
    /// Marks a control that scrolls itself with the wheel and passes the wheel on at its ends, so
    /// ModernScrollHost leaves its wheel events alone.
    /// </summary>
    internal interface IChainedMouseWheelTarget
    {
    }

    /// <summary>
    /// Vertical scroller with a thin custom bar. The page lives in Content, moved up by ScrollY;
    /// its height is told through SetContentHeight. The wheel anywhere over the content scrolls it.
    /// </summary>
    internal sealed class ModernScrollHost : BufferedPanel
    {
        private const int WheelStep = 96;
        private readonly BufferedPanel content;
        private int contentHeight;
        private int scrollY;
        private bool dragging;
        private int dragStartY;
        private int dragStartScroll;

        public event EventHandler ViewportSizeChanged;
        public event EventHandler ScrollPositionChanged;

        public ModernScrollHost()
        {
            BackColor = Theme.Window;
            content = new BufferedPanel { BackColor = Theme.Window, Location = Point.Empty, Margin = Padding.Empty };
            Controls.Add(content);
            HookWheel(content);
        }

        public Panel Content { get { return content; } }
        public int ViewportWidth { get { return Math.Max(0, ClientSize.Width - BarWidth); } }
        public int ScrollY { get { return scrollY; } }

        private int BarWidth { get { return UiLayout.Scale(this, 12); } }
        private int MaxScroll { get { return Math.Max(0, contentHeight - ClientSize.Height); } }

        public void SetContentHeight(int height)
        {
            contentHeight = Math.Max(0, height);
            SetScrollY(scrollY, true);
        }

        public void SetScrollY(int value)
        {
            SetScrollY(value, false);
        }

        public void ScrollByWheel(int delta)
        {
            SetScrollY(scrollY - (int)Math.Round(delta / 120.0 * UiLayout.Scale(this, WheelStep)));
        }

        /// <summary>
        /// Brings the target's top edge, a page-top gap below the viewport's top, into view.
        /// </summary>
        public void ScrollTo(Control target)
        {
            if (target == null) return;
            int y = 0;
            for (var control = target; control != null && control != content; control = control.Parent) y += control.Top;
            SetScrollY(y - UiLayout.Scale(this, Theme.PageTop));
        }

        private void SetScrollY(int value, bool relayout)
        {
            int next = Math.Max(0, Math.Min(MaxScroll, value));
            bool moved = next != scrollY;
            scrollY = next;
            if (moved || relayout) ApplyLayout();
            if (moved) ScrollPositionChanged?.Invoke(this, EventArgs.Empty);
        }

        private void ApplyLayout()
        {
            int width = ViewportWidth, height = Math.Max(contentHeight, ClientSize.Height);
            if (content.Left != 0 || content.Top != -scrollY || content.Width != width || content.Height != height)
                content.SetBounds(0, -scrollY, width, height);
            Invalidate(new Rectangle(width, 0, BarWidth, ClientSize.Height));
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            SetScrollY(scrollY, true);
            ViewportSizeChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            ScrollByWheel(e.Delta);
            MouseWheelRouter.MarkHandled(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || MaxScroll == 0 || e.X < ViewportWidth) return;
            var thumb = Thumb;
            if (thumb.Contains(e.Location))
            {
                dragging = true;
                dragStartY = e.Y;
                dragStartScroll = scrollY;
                Capture = true;
            }
            else
            {
                // A click on the track moves one viewport towards the click.
                SetScrollY(scrollY + (e.Y < thumb.Top ? -1 : 1) * ClientSize.Height);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!dragging) return;
            float travel = Math.Max(1, ClientSize.Height - Thumb.Height);
            SetScrollY(dragStartScroll + (int)Math.Round((e.Y - dragStartY) * MaxScroll / travel));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            dragging = false;
            Capture = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (MaxScroll == 0) return;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var thumb = Thumb;
            using (var brush = new SolidBrush(dragging ? Theme.TextMuted : Theme.BorderStrong))
                e.Graphics.FillRoundedRectangle(brush, thumb, thumb.Width / 2f);
        }

        private RectangleF Thumb
        {
            get
            {
                int height = ClientSize.Height;
                int width = UiLayout.Scale(this, 6);
                float thumbHeight = Math.Max(UiLayout.Scale(this, 36), height * (float)height / Math.Max(1, contentHeight));
                float y = MaxScroll == 0 ? 0 : (height - thumbHeight) * scrollY / MaxScroll;
                return new RectangleF(ViewportWidth + (BarWidth - width) / 2f, y, width, thumbHeight);
            }
        }

        /// <summary>
        /// Every control put into the content passes its wheel here, except those that scroll
        /// themselves and forward the wheel at their ends.
        /// </summary>
        private void HookWheel(Control control)
        {
            control.ControlAdded -= OnContentControlAdded;
            control.ControlAdded += OnContentControlAdded;
            if (!(control is IChainedMouseWheelTarget))
            {
                control.MouseWheel -= OnContentWheel;
                control.MouseWheel += OnContentWheel;
            }
            foreach (Control child in control.Controls) HookWheel(child);
        }

        private void OnContentControlAdded(object sender, ControlEventArgs e)
        {
            HookWheel(e.Control);
        }

        private void OnContentWheel(object sender, MouseEventArgs e)
        {
            if (e is HandledMouseEventArgs handled && handled.Handled) return;
            ScrollByWheel(e.Delta);
            MouseWheelRouter.MarkHandled(e);
        }
    }
}
