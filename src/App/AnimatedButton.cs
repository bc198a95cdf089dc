/*
 * A hand-painted button. Primary buttons are filled with the accent colour, the others are
 * outlined; a disabled button is dimmed. A 15 ms timer fades a hover highlight in and out, and a
 * press darkens the face while the mouse button is down. Click is the ordinary Control.Click.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FendaNix.App
{
    sealed class AnimatedButton : Control
    {
        static readonly Color Accent = Color.FromArgb(145, 124, 255);
        readonly Timer fade = new Timer { Interval = 15 };
        /// <summary>
        /// Hover highlight from 0 to 1; it moves toward 1 while the mouse is over the button.
        /// </summary>
        float hover;
        bool over, pressed;

        /// <summary>
        /// Filled accent look when true, outline look when false; callers flip it and invalidate.
        /// </summary>
        public bool Primary { get; set; }

        public AnimatedButton()
        {
            SetStyle(ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            fade.Tick += delegate
            {
                // One step is 0.15, so a full fade takes about 100 ms.
                hover = Math.Max(0f, Math.Min(1f, hover + (over ? 0.15f : -0.15f)));
                if (hover <= 0f || hover >= 1f) fade.Stop();
                Invalidate();
            };
        }

        protected override void OnMouseEnter(EventArgs e) { over = true; fade.Start(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { over = false; pressed = false; fade.Start(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { pressed = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
            // Disabled buttons are drawn at about 40% opacity.
            int alpha = Enabled ? 255 : 100;
            int lift = (int)(40 * hover) - (pressed ? 35 : 0);
            Color face = Primary ? Shift(Accent, lift) : Color.FromArgb(30 + Math.Max(0, lift / 2), 33 + Math.Max(0, lift / 2), 45 + Math.Max(0, lift / 2));
            using (GraphicsPath path = RoundedPanel.Shape(bounds, Math.Min(12, Height / 2)))
            {
                using (var fill = new SolidBrush(Color.FromArgb(alpha, face))) graphics.FillPath(fill, path);
                if (!Primary) using (var outline = new Pen(Color.FromArgb(alpha * 3 / 5, Accent))) graphics.DrawPath(outline, path);
            }
            TextRenderer.DrawText(graphics, Text, Font, ClientRectangle, Color.FromArgb(alpha, ForeColor),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        static Color Shift(Color color, int amount)
        {
            return Color.FromArgb(Math.Max(0, Math.Min(255, color.R + amount)), Math.Max(0, Math.Min(255, color.G + amount)), Math.Max(0, Math.Min(255, color.B + amount)));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) fade.Dispose();
            base.Dispose(disposing);
        }
    }
}
