/*
 * One version tile in the library: the version id, its type and whether it is installed, on a
 * rounded face that is outlined in the accent colour while Selected. A click anywhere on the tile
 * raises Click, which LauncherForm turns into SelectTile.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using FendaNix.Core;

namespace FendaNix.App
{
    /// <summary>
    /// The tile has no child controls and draws its texts itself, so the whole face belongs to this
    /// one control and is repainted as one piece.
    /// </summary>
    sealed class VersionTile : Control
    {
        static readonly Color Accent = Color.FromArgb(145, 124, 255);
        /// <summary>
        /// Set only in the constructor, so a tile cannot change its install mark later; a new tile
        /// has to be built to show a new state.
        /// </summary>
        readonly bool installed;
        bool selected;

        public VersionInfo Info { get; }

        /// <summary>
        /// Setting it repaints the tile.
        /// </summary>
        public bool Selected
        {
            get { return selected; }
            set { selected = value; Invalidate(); }
        }

        /// <summary>
        /// Height is fixed at 118 px, which the bottom row relies on when it is placed 30 px above
        /// the bottom edge. The selected flag is stored straight into the field, not through
        /// Selected.
        /// </summary>
        public VersionTile(VersionInfo info, int width, bool selected, bool installed)
        {
            SetStyle(ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.SupportsTransparentBackColor, true);
            Info = info;
            this.selected = selected;
            this.installed = installed;
            Width = width; Height = 118;
            // The 12 px right margin leaves a gap between neighbouring tiles when they are laid
            // out in a row.
            Margin = new Padding(0, 0, 12, 0);
            // With the transparent style, the parent shows in the corners outside the rounded
            // shape.
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The path is one pixel smaller than the control, so the outline's right and bottom
            // edges stay inside it.
            using (GraphicsPath path = RoundedPanel.Shape(new Rectangle(0, 0, Width - 1, Height - 1), 12))
            {
                // A selected tile gets a darker violet fill and a 2 px accent outline; any other
                // tile gets a grey 1 px outline.
                using (var fill = new SolidBrush(selected ? Color.FromArgb(44, 38, 72) : Color.FromArgb(28, 31, 44))) graphics.FillPath(fill, path);
                using (var outline = new Pen(selected ? Accent : Color.FromArgb(52, 55, 70), selected ? 2f : 1f)) graphics.DrawPath(outline, path);
            }
            using (var idFont = new Font("Segoe UI", 12F, FontStyle.Bold))
            using (var smallFont = new Font("Segoe UI", 7.5F, FontStyle.Bold))
            {
                // Each text sits 12 px in from both sides; a null Type is drawn as an empty line,
                // and EndEllipsis cuts long ids.
                TextRenderer.DrawText(graphics, (Info.Type ?? "").ToUpperInvariant(), smallFont, new Rectangle(12, 12, Width - 24, 16), Accent, TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(graphics, Info.Id, idFont, new Rectangle(12, 36, Width - 24, 28), Color.White, TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(graphics, installed ? "● УСТАНОВЛЕНА" : "○ НЕ УСТАНОВЛЕНА", smallFont, new Rectangle(12, Height - 30, Width - 24, 16), installed ? Color.FromArgb(120, 220, 170) : Color.FromArgb(145, 147, 161), TextFormatFlags.Left);
            }
        }
    }
}
