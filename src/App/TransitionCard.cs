/*
 * Snapshot of one card for the page slide: its bitmap and its bounds inside main. The caller owns
 * the bitmap, disposes it and sets Image to null.
 */
using System.Drawing;

namespace FendaNix.App
{
    sealed class TransitionCard
    {
        public Bitmap? Image;
        public Rectangle Bounds;
    }
}
