/*
 * Declares the annotation tool kinds, plus the user32 and kernel32 calls and constants the app
 * uses for virtual-screen size, DPI awareness, global hotkeys and attaching to a console.
 */
using System;
using System.Runtime.InteropServices;

namespace Shot {

    public enum Tool { Rect, Ellipse, Arrow, Pen, Highlighter, Text, Mosaic }

    internal static class Win {
        public const int SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77, SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79;
        public const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// The modifier flags are separate bits that are OR-ed together for RegisterHotKey, so
        /// MOD_CONTROL | MOD_SHIFT gives 0x6.
        /// </summary>
        public const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4;

        [DllImport("user32.dll")] public static extern int GetSystemMetrics(int i);
        [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr ctx);
        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mod, uint vk);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        [DllImport("kernel32.dll")] public static extern bool AttachConsole(int pid);
    }
}
