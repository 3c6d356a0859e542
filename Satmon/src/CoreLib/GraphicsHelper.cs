using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace GALNONIX.Satmon.CoreLib
{
    public static class GraphicsHelper
    {
        private const int DSTINVERT = 0x00550009;

        [DllImport("gdi32.dll")]
        private static extern bool PatBlt(IntPtr hdc, int x, int y, int width, int height, int rop);

        /// <summary>
        /// Inverts the pixels of r on g, so that the same call again restores them.
        /// </summary>
        public static void FillReversibleRectangle(Graphics g, Rectangle r)
        {
            IntPtr hdc = g.GetHdc();
            PatBlt(hdc, r.X, r.Y, r.Width, r.Height, DSTINVERT);
            g.ReleaseHdc(hdc);
        }
    }
}
