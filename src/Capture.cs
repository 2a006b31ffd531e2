/*
 * Copies any rectangle of the virtual desktop into a new 32-bit ARGB bitmap whose origin is that
 * rectangle's top-left corner; the caller owns the returned bitmap.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace Shot
{
    // 跨显示器截取虚拟桌面（全物理像素）
    internal static class Capture
    {
        public static Rectangle VirtualScreen
        {
            // X and Y can be negative when a monitor sits left of or above the primary one.
            get { return new Rectangle(Win.GetSystemMetrics(Win.SM_XVIRTUALSCREEN), Win.GetSystemMetrics(Win.SM_YVIRTUALSCREEN), Win.GetSystemMetrics(Win.SM_CXVIRTUALSCREEN), Win.GetSystemMetrics(Win.SM_CYVIRTUALSCREEN)); }
        }

        public static Bitmap Region(Rectangle r)
        {
            var bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
                g.CopyFromScreen(r.X, r.Y, 0, 0, new Size(r.Width, r.Height), CopyPixelOperation.SourceCopy);
            return bmp;
        }
    }
}
