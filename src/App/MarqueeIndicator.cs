/*
 * The thin indeterminate bar shown while mods are searched. A 30 ms timer slides an accent segment
 * across a dim track; it runs only while the control is visible and stops when it is hidden or
 * disposed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FendaNix.App
{
    sealed class MarqueeIndicator : Control
    {
        readonly Timer animation = new Timer { Interval = 30 };
        /// <summary>
        /// Segment position from 0 to 1 across the track plus the segment's own width.
        /// </summary>
        float offset;

        public MarqueeIndicator()
        {
            SetStyle(ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(40, 38, 58);
            animation.Tick += delegate
            {
                offset += 0.025f;
                if (offset > 1f) offset -= 1f;
                Invalidate();
            };
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            if (Visible) animation.Start(); else animation.Stop();
            base.OnVisibleChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The segment is a third of the width and enters from the left edge.
            int segment = Math.Max(1, Width / 3);
            int left = (int)(offset * (Width + segment)) - segment;
            using (var bar = new SolidBrush(Color.FromArgb(145, 124, 255))) e.Graphics.FillRectangle(bar, left, 0, segment, Height);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) animation.Dispose();
            base.Dispose(disposing);
        }
    }
}
