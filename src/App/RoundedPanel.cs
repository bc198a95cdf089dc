/*
 * A panel that paints its BackColor as a rounded rectangle of the given Radius over its parent's
 * background; cards and badges are built from it and hold child controls. The shape is painted in
 * OnPaintBackground through the Graphics it is handed, so it also comes out right in DrawToBitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FendaNix.App
{
    class RoundedPanel : BufferedPanel
    {
        /// <summary>
        /// Corner radius in pixels; 0 paints a plain rectangle.
        /// </summary>
        public int Radius { get; set; }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The parent's colour fills the corners that the rounded shape leaves open.
            Color outside = Parent != null ? Parent.BackColor : Color.Transparent;
            if (outside.A == 255) using (var corners = new SolidBrush(outside)) e.Graphics.FillRectangle(corners, ClientRectangle);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var fill = new SolidBrush(BackColor))
            using (GraphicsPath path = Shape(new Rectangle(0, 0, Width - 1, Height - 1), Radius))
                e.Graphics.FillPath(fill, path);
        }

        /// <summary>
        /// Rounded rectangle path; the diameter is kept within the rectangle's smaller side.
        /// </summary>
        internal static GraphicsPath Shape(Rectangle bounds, int radius)
        {
            var path = new GraphicsPath();
            int diameter = Math.Min(Math.Min(bounds.Width, bounds.Height), radius * 2);
            if (diameter < 1) { path.AddRectangle(bounds); return path; }
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
