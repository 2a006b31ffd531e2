/*
 * Test helpers that launch Shot.exe through mono in an isolated HOME and drive it by running
 * xdotool and xwininfo against the X display. Tests observe Shot by polling window names and
 * geometry with WaitFor, and read saved PNGs pixel by pixel with the colour helpers. Kill ends
 * whatever a test started. The assembly attribute runs tests one at a time, so no two tests drive
 * the shared display or hold global hotkeys at once.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Shot.Tests
{
    // Starts Shot.exe under Mono as a user does, each with a HOME of its own (config.ini lands in
    // ~/.config/Shot, Mono's registry in ~/.mono), and drives the X display with xdotool.
    static class Run
    {
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Shot.exe");

        public static string NewHome(string ini = null)
        {
            // A fresh GUID-named folder per call, so no test sees another test's config.
            string home = Path.Combine(Path.GetTempPath(), "shot-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(home, ".config", "Shot"));
            // With no ini, the program starts from its built-in defaults.
            if (ini != null) File.WriteAllText(IniPath(home), ini);
            return home;
        }

        public static string IniPath(string home)
        {
            return Path.Combine(home, ".config", "Shot", "config.ini");
        }

        public static Process Start(string home, string file, string args)
        {
            var psi = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // HOME moves config.ini and Mono's registry into the test folder. Removing
            // XDG_CONFIG_HOME keeps an inherited value from sending the config elsewhere.
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            Process p = Process.Start(psi);
            p.ErrorDataReceived += (s, e) => { };
            // Stderr is read and dropped so the child never blocks on a full pipe; stdout is left
            // for the caller.
            p.BeginErrorReadLine();
            return p;
        }

        public static Process Shot(string home, string args = "")
        {
            // The exe path is quoted, and args follow it unquoted.
            return Start(home, "mono", "\"" + Exe + "\" " + args);
        }

        /// <summary>Runs a self-check to its end; returns the exit code and what it printed.</summary>
        public static int Check(string home, string args, out string output)
        {
            using (Process p = Shot(home, args))
            {
                // Reads all output before waiting, because waiting first could stall on a full
                // stdout pipe. The 60 s limit fails the test instead of hanging it.
                output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000), "timed out: " + args);
                return p.ExitCode;
            }
        }

        public static string X(string tool, string args)
        {
            // Tools run with the temp folder as HOME; only their stdout is returned.
            using (Process p = Start(Path.GetTempPath(), tool, args))
            {
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return o;
            }
        }

        /// <summary>
        /// The sleep gives the program time to handle the key before the next step.
        /// </summary>
        public static void Key(string keys) { X("xdotool", "key " + keys); Thread.Sleep(300); }

        public static void Click(int x, int y, int button = 1)
        {
            // Button 1 is the left button and 3 the right.
            X("xdotool", "mousemove " + x + " " + y + " click " + button);
            Thread.Sleep(400);
        }

        public static void Drag(int x0, int y0, int x1, int y1)
        {
            X("xdotool", "mousemove " + x0 + " " + y0 + " mousedown 1");
            Thread.Sleep(150);
            // The midway move, for example (250,200) for a drag from (100,100) to (400,300), gives
            // the program a motion event between press and release.
            X("xdotool", "mousemove " + (x0 + x1) / 2 + " " + (y0 + y1) / 2);
            Thread.Sleep(150);
            X("xdotool", "mousemove " + x1 + " " + y1 + " mouseup 1");
            Thread.Sleep(400);
        }

        /// <summary>Mono names each control's X window after its text, so a toast's words show here.</summary>
        public static string Windows()
        {
            return X("xwininfo", "-root -tree");
        }

        public static bool WaitFor(Func<bool> done, int ms = 10000)
        {
            // Polls every 200 ms until ms has elapsed, then checks once more, so a condition that
            // turns true at the deadline still counts.
            for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < ms; Thread.Sleep(200))
                if (done()) return true;
            return done();
        }

        public static bool OverlayOpen()
        {
            // An overlay is a window of the root's size at the origin, for example "1280x720+0+0
            // +0+0" in xwininfo's tree.
            return Windows().Contains(Screen + "+0+0  +0+0");
        }

        /// <summary>The root window's size as xwininfo gives it ("1280x720"), the size of an overlay.</summary>
        public static string Screen
        {
            get
            {
                string root = X("xwininfo", "-root");
                Func<string, string> field = name =>
                {
                    // Takes the text after "Width: " or "Height: " up to the end of that line.
                    int at = root.IndexOf(name + ": ") + name.Length + 2;
                    return root.Substring(at, root.IndexOf('\n', at) - at).Trim();
                };
                return field("Width") + "x" + field("Height");
            }
        }

        /// <summary>
        /// Strong red passes; orange, yellow and white fail on their green channel.
        /// </summary>
        public static bool IsRed(Color c) { return c.R > 200 && c.G < 80 && c.B < 80; }

        public static int CountRed(Bitmap b, Rectangle r)
        {
            int n = 0;
            for (int y = r.Top; y < r.Bottom; y++)
                for (int x = r.Left; x < r.Right; x++)
                    if (IsRed(b.GetPixel(x, y))) n++;
            return n;
        }

        /// <summary>
        /// The largest red channel in r, which tells sharp red text (high) from text blurred by the
        /// mosaic (low).
        /// </summary>
        public static int MaxRed(Bitmap b, Rectangle r)
        {
            int max = 0;
            for (int y = r.Top; y < r.Bottom; y++)
                for (int x = r.Left; x < r.Right; x++)
                    max = Math.Max(max, b.GetPixel(x, y).R);
            return max;
        }

        public static void Kill(Process p)
        {
            if (p == null) return;
            // Errors are swallowed because the process may exit between the check and the kill.
            try { if (!p.HasExited) p.Kill(); p.WaitForExit(5000); } catch { }
            p.Dispose();
        }
    }
}
