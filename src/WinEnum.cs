/*
 * Finds the topmost foreign window under a screen point and renders a window into a bitmap through
 * the window itself. WindowAt walks top-level windows and filters out this process, the desktop
 * shell, cloaked windows and tool windows. It stops at the first window whose rectangle holds the
 * point and returns both its DWM-trimmed bounds and its full rectangle. PrintWindowCapture rejects
 * failed or nearly black renders through MostlyBlack. Coord maps an editor client point back to an
 * image pixel.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;

namespace Shot
{
    // ---------- 窗口识别 ----------
    // 坐标契约：这里一律返回「虚拟屏物理像素（屏幕绝对坐标）」。
    // 坐标→图片下标的缩放换算不在此处做（见 Coord.ClientToImage），因为那依赖编辑视图缩放比。
    public static class WinEnum
    {
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr l);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassNameW(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowTextW(IntPtr h, StringBuilder s, int n);
        [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr h, int attr, out RECT val, int size);
        [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")] static extern int DwmGetWindowAttributeInt(IntPtr h, int attr, out int val, int size);
        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr h, int idx);
        [DllImport("user32.dll")] static extern bool PrintWindow(IntPtr h, IntPtr hdc, uint flags);
        [DllImport("kernel32.dll")] static extern uint GetCurrentProcessId();

        // 按窗口截图：PrintWindow 让窗口自己渲染（PW_RENDERFULLCONTENT），不怕被遮挡。
        const int GWL_EXSTYLE = -20;
        const int WS_EX_TOOLWINDOW = 0x00000080;

        public static Bitmap PrintWindowCapture(IntPtr hwnd, Rectangle r)
        {
            // Returns null instead of throwing. Every null path disposes the bitmap it created, so
            // callers own only non-null results.
            if (hwnd == IntPtr.Zero || r.Width <= 0 || r.Height <= 0) return null;
            // Only the size of r is used; PrintWindow draws from the window's own origin, so r's
            // position plays no part.
            var bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
            try
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    // GetHdc locks the Graphics until ReleaseHdc is called, so finally releases
                    // the handle before the bitmap is disposed or sampled.
                    IntPtr hdc = g.GetHdc();
                    bool ok;
                    try { ok = PrintWindow(hwnd, hdc, 0x2); }     // PW_RENDERFULLCONTENT
                    finally { g.ReleaseHdc(hdc); }
                    if (!ok) { bmp.Dispose(); return null; }
                }
                // 有些窗口 PrintWindow 会返回全黑图而不报错。
                // 检测到大面积近黑就当截不到。
                if (MostlyBlack(bmp)) { bmp.Dispose(); return null; }
                return bmp;
            }
            catch { bmp.Dispose(); return null; }
        }

        static bool MostlyBlack(Bitmap b)
        {
            int dark = 0, total = 0;
            // Samples about a 12 by 12 grid; for example, 1200x600 gives steps of 100 and 50.
            // Sides under 12 pixels use step 1 and read every pixel.
            int stepX = Math.Max(1, b.Width / 12), stepY = Math.Max(1, b.Height / 12);
            for (int y = 0; y < b.Height; y += stepY)
            for (int x = 0; x < b.Width; x += stepX)
            {
                var c = b.GetPixel(x, y); total++;
                if (c.R < 8 && c.G < 8 && c.B < 8) dark++;
            }
            // The integer percentage must exceed 92. With 144 samples, 133 dark ones give 92 and
            // pass as not black, while 134 give 93. The total check covers zero-size bitmaps.
            return total > 0 && dark * 100 / total > 92;
        }

        // 返回最上层可见窗口句柄；找不到返回 IntPtr.Zero
        public static IntPtr WindowAt(Point pt, out Rectangle bounds, out string title)
        {
            // Same search, with the full window rectangle discarded.
            Rectangle foundFull;
            return WindowAt(pt, out bounds, out foundFull, out title);
        }
        // bounds = 可见边界（裁掉隐形阴影）；fullRect = 完整窗口矩形。
        public static IntPtr WindowAt(Point pt, out Rectangle bounds, out Rectangle fullRect, out string title)
        {
            IntPtr found = IntPtr.Zero;
            Rectangle fb = Rectangle.Empty, ff = Rectangle.Empty;
            string ft = "";
            uint myPid = GetCurrentProcessId();
            // EnumWindows visits top-level windows in Z order from the top. Returning true moves
            // on to the next window, and returning false stops at the first match, so the match is
            // the topmost one.
            EnumWindows((h, l) =>
            {
                if (!IsWindowVisible(h)) return true;
                uint pid; GetWindowThreadProcessId(h, out pid);
                if (pid == myPid) return true;                       // 跳过自己

                var cls = new StringBuilder(64); GetClassNameW(h, cls, 64);
                string c = cls.ToString();
                // 跳过桌面壳层，避免每个空旷位置都判定成「窗口 = 整个桌面」
                if (c == "Progman" || c == "WorkerW") return true;

                // 跳过被 DWM 隐藏（cloaked）的窗口（这种窗口虽然 IsWindowVisible 但实际不可见）
                int cloaked = 0;
                if (DwmGetWindowAttributeInt(h, 14, out cloaked, sizeof(int)) == 0 && cloaked != 0) return true;

                // 跳过工具窗
                int ex = GetWindowLong(h, GWL_EXSTYLE);
                if ((ex & WS_EX_TOOLWINDOW) != 0) return true;

                RECT full, fr;
                if (!GetWindowRect(h, out full)) return true;
                // Windows narrower or shorter than 8 pixels are ignored.
                if (full.Width < 8 || full.Height < 8) return true;
                // Right and Bottom are exclusive, matching Rectangle semantics.
                if (pt.X < full.Left || pt.X >= full.Right || pt.Y < full.Top || pt.Y >= full.Bottom) return true;

                // Falls back to the full rectangle when the DWM query fails or reports zero width.
                fr = full;
                RECT baseR;
                // 用实际可见边界：裁掉窗口阴影的隐形边缘
                if (DwmGetWindowAttribute(h, 9 /*EXTENDED_FRAME_BOUNDS*/, out baseR, Marshal.SizeOf(typeof(RECT))) == 0 && baseR.Width > 0)
                    fr = baseR;

                var tb = new StringBuilder(256); GetWindowTextW(h, tb, 256);
                found = h;
                fb = fr.ToRect();                                    // 裁掉阴影后的截图边界
                ff = full.ToRect();                                  // 完整窗口矩形
                ft = tb.ToString();
                return false;   // 停止枚举
            }, IntPtr.Zero);

            // With no match, returns IntPtr.Zero, empty rectangles and an empty title.
            bounds = fb; fullRect = ff; title = ft;
            return found;
        }

        delegate bool EnumProc(IntPtr h, IntPtr l);
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left, Top, Right, Bottom;
            public int Width { get { return Right - Left; } }
            public int Height { get { return Bottom - Top; } }
            /// <summary>
            /// Converts the edge form to the Rectangle used by callers.
            /// </summary>
            public Rectangle ToRect() { return new Rectangle(Left, Top, Width, Height); }
        }
    }

    // 坐标换算：窗口像素 → 图片下标
    // 窗口 → (减顶栏) → 除缩放 → 图片下标。
    public static class Coord
    {
        public static Point ClientToImage(Point client, float scale, int topBar)
        {
            // A non-positive scale is treated as 1 so the division below cannot fail.
            if (scale <= 0f) scale = 1f;
            // Points above the bar or left of the edge clamp to zero; there is no upper clamp. For
            // example, client (150,70) at scale 1.5 with topBar 40 maps to (100,20).
            int y = client.Y - topBar; if (y < 0) y = 0;
            int x = client.X; if (x < 0) x = 0;
            return new Point((int)Math.Round(x / scale), (int)Math.Round(y / scale));
        }
    }

}
