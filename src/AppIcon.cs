/*
 * Each call opens a new manifest resource stream for shot-tray.ico and disposes it. Load builds
 * the Icon from that stream at the requested square size. EmbeddedBytes reports the stream's
 * length, or 0 when the assembly has no such resource.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Shot
{
    // 托盘图标：内嵌的 shot-tray.ico，缺失时退到 exe 自身图标
    internal static class AppIcon
    {
        static Stream Open()
        {
            return typeof(AppIcon).Assembly.GetManifestResourceStream("shot-tray.ico");
        }

        public static int EmbeddedBytes
        {
            get { using (Stream s = Open()) return s == null ? 0 : (int)s.Length; }
        }

        public static Icon Load(int size)
        {
            using (Stream s = Open())
            {
                if (s == null) return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                // Icon picks the image inside the .ico closest to size by size; the tray asks for
                // 16.
                return new Icon(s, size, size);
            }
        }
    }
}
