using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace CysaLin.UI
{
    /// <summary>
    /// Rounded-rectangle drawing for the custom-painted controls.
    /// </summary>
    internal static class GraphicsExtensions
    {
        public static GraphicsPath RoundedPath(RectangleF bounds, float radius)
        {
            var path = new GraphicsPath();
            // The radius is held to half the shorter side, so a small box becomes a pill, not a
            // broken shape.
            float diameter = Math.Min(Math.Max(0, radius) * 2, Math.Min(bounds.Width, bounds.Height));
            if (diameter <= 0.5f)
            {
                path.AddRectangle(bounds);
                return path;
            }
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        public static void FillRoundedRectangle(this Graphics graphics, Brush brush, RectangleF bounds, float radius)
        {
            using (var path = RoundedPath(bounds, radius)) graphics.FillPath(brush, path);
        }

        public static void DrawRoundedRectangle(this Graphics graphics, Pen pen, RectangleF bounds, float radius)
        {
            using (var path = RoundedPath(bounds, radius)) graphics.DrawPath(pen, path);
        }
    }
}
