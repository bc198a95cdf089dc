/*
 * The control that shows a page slide. It covers the union of both pages' cards inside main and
 * paints the outgoing snapshots sliding out and the incoming ones sliding in, each at its recorded
 * bounds shifted by Progress. Direction 1 moves the pages to the left (forward), −1 to the right.
 * It owns no bitmaps: the snapshots belong to LauncherForm's page cache.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FendaNix.App
{
    sealed class PageTransitionLayer : Control
    {
        readonly TransitionCard[] outgoing, incoming;
        readonly int direction;
        float progress;

        /// <summary>
        /// Slide position from 0 (outgoing page in place) to 1 (incoming page in place); setting it
        /// repaints at once.
        /// </summary>
        public float Progress
        {
            get { return progress; }
            set { progress = Math.Max(0f, Math.Min(1f, value)); Invalidate(); Update(); }
        }

        public PageTransitionLayer(TransitionCard[] outgoing, TransitionCard[] incoming, Rectangle bounds, int direction)
        {
            SetStyle(ControlStyles.UserPaint |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            this.outgoing = outgoing;
            this.incoming = incoming;
            this.direction = direction;
            Bounds = bounds;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The parent's background shows through the gaps between the moving cards.
            if (Parent == null) { base.OnPaintBackground(e); return; }
            e.Graphics.TranslateTransform(-Left, -Top);
            InvokePaintBackground(Parent, new PaintEventArgs(e.Graphics, new Rectangle(Location, Size)));
            InvokePaint(Parent, new PaintEventArgs(e.Graphics, new Rectangle(Location, Size)));
            e.Graphics.ResetTransform();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Ease-out cubic, so the slide starts quickly and settles gently.
            float eased = 1f - (float)Math.Pow(1f - progress, 3);
            int travel = Width;
            Draw(e.Graphics, outgoing, (int)(-direction * travel * eased));
            Draw(e.Graphics, incoming, (int)(direction * travel * (1f - eased)));
        }

        void Draw(Graphics graphics, TransitionCard[] cards, int shift)
        {
            foreach (TransitionCard card in cards)
                if (card != null && card.Image != null)
                    graphics.DrawImageUnscaled(card.Image, card.Bounds.X - Left + shift, card.Bounds.Y - Top);
        }
    }
}
