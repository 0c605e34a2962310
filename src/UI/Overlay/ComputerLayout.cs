/*
 * Value type bundling the overlay's layout rectangles in floating-point coordinates with a
 * fullscreen flag.
 */
using System.Drawing;

namespace pdComp.UI.Overlay
{
    internal struct ComputerLayout
    {
        public RectangleF Full;
        public RectangleF Terminal;
        public RectangleF Screen;
        public RectangleF WorkArea;
        public RectangleF Taskbar;
        public bool Fullscreen;
    }
}
