/*
 * A top-bar tab: its text in the colour LauncherForm sets, with an accent underline while Active.
 * Click is the ordinary Control.Click, which LauncherForm turns into ShowPage.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FendaNix.App
{
    sealed class NavigationTab : Control
    {
        bool active;

        /// <summary>
        /// Setting it repaints the tab, so ShowPage only has to flip the flags.
        /// </summary>
        public bool Active
        {
            get { return active; }
            set { active = value; Invalidate(); }
        }

        public NavigationTab()
        {
            SetStyle(ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnTextChanged(System.EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        protected override void OnForeColorChanged(System.EventArgs e) { Invalidate(); base.OnForeColorChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(0, 0, Width, Height - 4), ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // The underline is 3 px high and spans the middle 60% of the tab.
            if (active) using (var underline = new SolidBrush(Color.FromArgb(145, 124, 255)))
                e.Graphics.FillRectangle(underline, Width / 5, Height - 4, Width * 3 / 5, 3);
        }
    }
}
