/*
 * End-to-end tests that start the tray in a fresh home and wait for its start toast. They then
 * press keys, click and drag with xdotool, and check windows, the ini file and saved PNGs. An
 * overlay is recognised by its full-screen geometry and the settings form by its title. Each test
 * kills the processes it started in finally, so a failed assertion leaves nothing running.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Shot.Tests
{
    // The tray program started as the README starts it, driven with the keyboard and mouse.
    public class TrayTests
    {
        /// <summary>
        /// The start toast's body for the default Ctrl+Alt+A hotkey; a window named with it means
        /// the tray is up.
        /// </summary>
        const string Started = "Ctrl+Alt+A 截图 · 右键托盘图标退出";

        static Process StartTray(string home, string started = Started)
        {
            Process tray = Run.Shot(home);
            Assert.True(Run.WaitFor(() => Run.Windows().Contains(started)), "start toast");
            return tray;
        }

        static void OpenOverlay(string keys = "ctrl+alt+a")
        {
            Run.Key(keys);
            // Fails the test unless a full-screen overlay appears within WaitFor's 10 s.
            Assert.True(Run.WaitFor(Run.OverlayOpen), "overlay opened");
        }

        static int Overlays()
        {
            // Counts root children with the overlay geometry; with one screen, a single capture
            // makes exactly one.
            return Regex.Matches(Run.X("xwininfo", "-root -children"), Regex.Escape(Run.Screen + "+0+0  +0+0")).Count;
        }

        /// <summary>The settings form's X window id, or null while it is not open.</summary>
        static string SettingsWindow()
        {
            // Matches xwininfo's line where a window id is followed by the quoted title.
            Match m = Regex.Match(Run.X("xwininfo", "-root -children"), @"(0x[0-9a-f]+) ""Shot 设置""");
            return m.Success ? m.Groups[1].Value : null;
        }

        [Fact]
        public void HotkeySelectAnnotateAndSaveWritesThePng()
        {
            // The folder two levels below home does not exist yet, so saving must create it.
            string home = Run.NewHome(), dir = Path.Combine(home, "out", "new");
            File.WriteAllText(Run.IniPath(home), "SaveDir=" + dir + "\n");
            Process tray = StartTray(home);
            try
            {
                OpenOverlay();
                Run.Drag(100, 100, 400, 300);      // the selection: 300x200 at (100,100)
                Run.Drag(120, 120, 220, 200);      // a rectangle, the default tool, in red
                Run.Click(385, 327);               // 文字 on the toolbar under the selection
                // This click is at (150,130) inside the 300x200 selection, where CountRed later
                // looks for the typed letters.
                Run.Click(250, 230);
                Assert.True(Run.WaitFor(() => Run.Windows().Contains("\"输入文字\"")), "TextIn asks for the text");
                // Gives the text box time to take focus before typing.
                Thread.Sleep(300);
                Run.X("xdotool", "type Hi");
                Run.Key("Return");
                Run.Key("ctrl+s");

                string png = null;
                // Polls until the folder exists and holds a file; png keeps the first file found.
                Assert.True(Run.WaitFor(() => (png = Directory.Exists(dir) ? Directory.GetFiles(dir).FirstOrDefault() : null) != null));
                // The name is Shot_ followed by digit groups of 8, 6 and 3, then .png.
                Assert.Matches(@"^Shot_\d{8}_\d{6}_\d{3}\.png$", Path.GetFileName(png));
                Assert.True(Run.WaitFor(() => Run.Windows().Contains("已保存 " + Path.GetFileName(png))), "saved toast");
                Assert.False(Run.OverlayOpen());
                using (var b = new Bitmap(png))
                {
                    Assert.Equal(new Size(300, 200), b.Size);
                    // Image point (20,60) is screen point (120,160), on the left edge of the
                    // rectangle dragged from (120,120).
                    Assert.True(Run.IsRed(b.GetPixel(20, 60)), "rectangle's left edge");
                    Assert.True(Run.CountRed(b, new Rectangle(150, 130, 40, 30)) > 10, "the text typed into TextIn");
                }
            }
            finally { Run.Kill(tray); }
        }

        [Fact]
        public void OverlayCancelsOrCopiesAndIgnoresASecondHotkey()
        {
            Process tray = StartTray(Run.NewHome());
            try
            {
                OpenOverlay();
                // A second hotkey while the overlay is open must add no overlay; the pause gives
                // one time to appear if it would.
                Run.Key("ctrl+alt+a");
                Thread.Sleep(1500);
                Assert.Equal(1, Overlays());
                Run.Key("Escape");
                Assert.True(Run.WaitFor(() => !Run.OverlayOpen()), "Esc cancels");

                OpenOverlay();
                Run.Drag(100, 100, 102, 102);
                Assert.True(Run.WaitFor(() => !Run.OverlayOpen()), "a drag under 4 px cancels");

                OpenOverlay();
                Run.Click(300, 300, 3);
                Assert.True(Run.WaitFor(() => !Run.OverlayOpen()), "right click cancels");

                OpenOverlay();
                Run.Drag(100, 100, 400, 300);
                // A double click inside the selection copies it, closes the overlay and shows a
                // toast.
                Run.X("xdotool", "mousemove 250 200 click --repeat 2 --delay 80 1");
                Assert.True(Run.WaitFor(() => Run.Windows().Contains("已复制到剪贴板")), "copied toast");
                Assert.False(Run.OverlayOpen());
                // The toast closes itself within WaitFor's 10 s.
                Assert.True(Run.WaitFor(() => !Run.Windows().Contains("已复制到剪贴板")), "the toast closes itself");
            }
            finally { Run.Kill(tray); }
        }

        [Fact]
        public void SaveIntoAnUnusableFolderSaysSoInAToast()
        {
            string home = Run.NewHome(), file = Path.Combine(home, "a-file");
            // SaveDir points below a regular file, so that folder can never be created.
            File.WriteAllText(file, "");
            File.WriteAllText(Run.IniPath(home), "SaveDir=" + Path.Combine(file, "sub") + "\n");
            Process tray = StartTray(home);
            try
            {
                OpenOverlay();
                Run.Drag(100, 100, 400, 300);
                Run.Key("ctrl+s");
                Assert.True(Run.WaitFor(() => Run.Windows().Contains("保存目录不可用")), "toast names the failure");
                Assert.False(Run.OverlayOpen());
            }
            finally { Run.Kill(tray); }
        }

        [Fact]
        public void TrayIconCapturesAndItsMenuChangesTheHotkeyAndExits()
        {
            // trayer puts a 120x32 system tray at the top right of the X display, where the icon
            // is looked for.
            Process trayer = Run.Start(Path.GetTempPath(), "trayer", "--edge top --align right --widthtype pixel --width 120 --height 32 --transparent false");
            string home = Run.NewHome();
            Process tray = null;
            try
            {
                Thread.Sleep(1000);
                tray = StartTray(home);
                // For example, a 1280-wide root puts the icon click at (1267,16), at the tray's
                // right end.
                int iconX = int.Parse(Run.Screen.Split('x')[0]) - 13, iconY = 16;
                Thread.Sleep(1000);
                Run.Click(iconX, iconY);
                Assert.True(Run.WaitFor(Run.OverlayOpen), "left click on the icon captures");
                Run.Key("Escape");
                Assert.True(Run.WaitFor(() => !Run.OverlayOpen()));

                // A right click opens the context menu, and the next click picks an item by its
                // offset from the icon.
                Run.Click(iconX, iconY, 3);
                Run.Click(iconX - 70, 26);         // 设置…
                string id = "";
                Assert.True(Run.WaitFor(() => (id = SettingsWindow()) != null), "settings open");
                // Window-relative (200,58) falls in the hotkey box (left 96, top 48, width 236);
                // (290,123) falls on OK (left 252, top 112, width 75).
                Run.X("xdotool", "mousemove --window " + id + " 200 58 click 1");
                Run.Key("ctrl+shift+F9");
                Run.X("xdotool", "mousemove --window " + id + " 290 123 click 1");   // 确定
                Assert.True(Run.WaitFor(() => File.Exists(Run.IniPath(home))), "settings saved");
                // Mods=6 is Ctrl+Shift, written when OK saved the settings.
                Assert.Contains("Mods=6", File.ReadAllLines(Run.IniPath(home)));
                // The new combination opens an overlay, which shows that OK re-registered the
                // hotkey.
                OpenOverlay("ctrl+shift+F9");
                Run.Key("Escape");

                Run.Click(iconX, iconY, 3);
                Run.Click(iconX - 70, 49);         // 退出
                // Exit must end the process by itself; the Kill in finally only cleans up after a
                // failure.
                Assert.True(tray.WaitForExit(10000), "exit ends the process");
            }
            finally { Run.Kill(tray); Run.Kill(trayer); }
        }

        [Fact]
        public void SettingsTestRefusesAnEmptyFolderThenSaves()
        {
            string home = Run.NewHome();
            // --settingstest shows the settings form alone, and the process ends once OK closes
            // the form.
            Process p = Run.Shot(home, "--settingstest");
            try
            {
                string id = "";
                Assert.True(Run.WaitFor(() => (id = SettingsWindow()) != null), "settings open");
                Thread.Sleep(500);
                Run.Key("BackSpace");              // the folder field opens focused, its text selected
                Run.X("xdotool", "mousemove --window " + id + " 290 123 click 1");
                Thread.Sleep(1000);
                // The refused OK leaves the form open and writes no ini.
                Assert.False(p.HasExited, "an empty folder is refused");
                Assert.False(File.Exists(Run.IniPath(home)));
                Run.Key("Return");                 // closes the message

                Thread.Sleep(500);
                // OnOk focused the folder field again, so the typed path goes there.
                Run.X("xdotool", "type /data/shots");
                Run.X("xdotool", "mousemove --window " + id + " 200 58 click 1");
                Run.Key("ctrl+shift+F9");
                Run.X("xdotool", "mousemove --window " + id + " 290 123 click 1");
                Assert.True(p.WaitForExit(10000), "OK closes the form");
                // The lines follow Cfg.Save's order: the folder, the modifiers (Ctrl+Shift = 6),
                // then the key (F9 = 120).
                Assert.Equal("SaveDir=/data/shots|Mods=6|Vk=120", string.Join("|", File.ReadAllLines(Run.IniPath(home))));
            }
            finally { Run.Kill(p); }
        }
    }
}
