/*
 * The panel that holds every page. It is double-buffered, so the world background that
 * LauncherForm paints in its Paint handler is drawn off-screen and shown in one step, without
 * flicker.
 */
using System.Windows.Forms;

namespace FendaNix.App
{
    class BufferedPanel : Panel
    {
        public BufferedPanel()
        {
            SetStyle(ControlStyles.UserPaint |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.ResizeRedraw, true);
        }
    }
}
