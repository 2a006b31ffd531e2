/*
 * Keeps the hotkey and save folder as static fields, which the static constructor fills from the
 * ini file on first use and Save writes back. Auto-start has no field: it is read from and written
 * to the registry on every access. Mods holds RegisterHotKey modifier bits and Vk a Keys value, so
 * the defaults are stored as Mods=3 and Vk=65.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Shot
{
    // 用户配置：%APPDATA%\Shot\config.ini（key=value），开机自启在 HKCU\...\Run
    public static class Cfg
    {
        public static string SaveDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Shot");
        public static uint Mods = Win.MOD_CONTROL | Win.MOD_ALT;
        public static uint Vk = (uint)Keys.A;

        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        static Cfg() { Load(); }

        static string IniPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Shot", "config.ini"); }
        }

        public static string HotkeyText { get { return FormatHotkey(Mods, Vk); } }

        /// <summary>
        /// Modifiers always come out in Ctrl, Alt, Shift order before the key name. For example,
        /// mods 6 (the Ctrl and Shift bits) with vk 120 gives "Ctrl+Shift+F9".
        /// </summary>
        public static string FormatHotkey(uint mods, uint vk)
        {
            string s = "";
            if ((mods & Win.MOD_CONTROL) != 0) s += "Ctrl+";
            if ((mods & Win.MOD_ALT) != 0) s += "Alt+";
            if ((mods & Win.MOD_SHIFT) != 0) s += "Shift+";
            return s + (Keys)vk;
        }

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(IniPath));
            // Overwrites the whole file with the three keys in a fixed order; Load accepts them in
            // any order.
            File.WriteAllLines(IniPath, new[] { "SaveDir=" + SaveDir, "Mods=" + Mods, "Vk=" + Vk });
        }

        /// <summary>A missing or unreadable file leaves the values as they are.</summary>
        public static void Load()
        {
            string[] lines;
            // Any read failure, a missing file included, keeps the current values.
            try { lines = File.ReadAllLines(IniPath); }
            catch { return; }
            foreach (string line in lines)
            {
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                // Splits at the first '=' only, so "SaveDir=a=b" gives the folder "a=b". When a
                // key appears twice, the later line wins.
                string key = line.Substring(0, eq).Trim(), val = line.Substring(eq + 1).Trim();
                uint n;
                // An empty SaveDir, or a Mods or Vk that is not an unsigned number, is skipped and
                // the earlier value stays; for example, Mods=abc keeps Ctrl+Alt.
                if (key == "SaveDir" && val.Length > 0) SaveDir = val;
                else if (key == "Mods" && uint.TryParse(val, out n)) Mods = n;
                else if (key == "Vk" && uint.TryParse(val, out n)) Vk = n;
            }
        }

        public static bool AutoStart
        {
            get
            {
                // Only the presence of the Shot value counts, not which path it holds.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                    return k != null && k.GetValue("Shot") != null;
            }
            set
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // The path is written in quotes. DeleteValue with false makes switching off an
                    // absent entry a no-op.
                    if (value) k.SetValue("Shot", "\"" + Application.ExecutablePath + "\"");
                    else k.DeleteValue("Shot", false);
                }
            }
        }
    }
}
