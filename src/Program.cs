/*
 * Runs either as a tray-resident screenshot app or, when given a command-line switch, as one of
 * several console self-checks. Main sets DPI awareness and visual styles first. It then either
 * sends the switch to a test method and returns that method's exit code, or takes a named mutex
 * and runs TrayApp until the message loop ends. The Tray field is the handle ShowToast uses to
 * post toasts to the UI thread; in this file it is only read. The tests drive Cfg, WinEnum,
 * AppIcon, Coord, Capture and OverlayForm directly, and the two that change user settings put them
 * back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Shot {
    public static class Program {
        /// <summary>
        /// This is assigned outside this file. While it is null, or before its handle exists,
        /// ShowToast shows the toast on the calling thread instead of posting it.
        /// </summary>
        public static TrayApp Tray;

        /// <summary>截图/复制完成的提示。ms 是窗口可见时间。
        /// 托盘窗体句柄已建好时统一 BeginInvoke 回 UI 线程，否则就地显示。</summary>
        public static void ShowToast(string title, string body, int ms) {
            try {
                // Failures are swallowed at two levels: the inner catch covers building or showing
                // the Toast, and the outer one covers BeginInvoke itself, so a toast error never
                // reaches the caller.
                Action show = delegate {
                    try { new Toast(title, body, ms).Show(); } catch { }
                };
                // BeginInvoke needs a created window handle, hence the IsHandleCreated check. It
                // posts without waiting, so the caller returns before the toast appears.
                if (Tray != null && Tray.IsHandleCreated) Tray.BeginInvoke(show);
                else show();
            } catch { }
        }

        /// <summary>把一次性工作推到线程池；工作里的异常在这里吞掉。</summary>
        public static void RunInBackground(Action work) {
            // The work runs on a pool thread, so it must not touch WinForms controls directly. Any
            // exception is dropped silently, leaving no trace of a failed job.
            ThreadPool.QueueUserWorkItem(delegate { try { work(); } catch { } });
        }

        // ─── 入口：托盘常驻 / 自检 ────────────────────────────
        [STAThread]
        public static int Main(string[] args) {
            // Tries the awareness context -4 first. Only if that call throws does it fall back to
            // the process-wide SetProcessDPIAware, and a throw from that is ignored as well. Both
            // run before any window is created, which is when the setting takes effect.
            try { Win.SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { try { Win.SetProcessDPIAware(); } catch { } }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Any argument at all means console mode, so the tray and the single-instance mutex
            // are skipped entirely.
            if (args.Length > 0) {
                // 自检命令行：挂上父控制台，让日志实时可见（WinExe 默认没有控制台）
                try {
                    // Passing -1 attaches to the parent process's console. AutoFlush makes each
                    // WriteLine appear at once instead of when the buffer fills.
                    Win.AttachConsole(-1);
                    Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
                } catch { }
                // Only the switch is lowercased, so "--SELFTEST" works while a path argument keeps
                // its case. A switch that needs a path falls through to Usage when the path is
                // missing.
                string cmd = args[0].ToLowerInvariant();
                if (cmd == "--selftest") return SelfTest();
                if (cmd == "--coordtest") return CoordTest();
                if (cmd == "--demo" && args.Length >= 2) return Demo(args[1]);
                if (cmd == "--render-demo" && args.Length >= 2) return RenderDemo(args[1]);
                if (cmd == "--wintest") return WinTest();
                if (cmd == "--icontest") return IconTest();
                if (cmd == "--perftest") return PerfTest();
                if (cmd == "--cfgtest") return CfgTest();
                if (cmd == "--menutest") return MenuTest();
                if (cmd == "--autostarttest") return AutoStartTest();
                if (cmd == "--settingstest") { Application.Run(new SettingsForm()); return 0; }
                if (cmd == "--printwintest" && args.Length >= 2) return PrintWinTest(args[1]);
                if (cmd == "--toast-test") {
                    Application.Run(new Toast("Shot 已在托盘运行", "Ctrl+Alt+A 截图 · 右键托盘图标退出", 4000));
                    return 0;
                }
                // An unknown switch, or a missing path, prints the help text and exits with 2.
                Usage();
                return 2;
            }

            // 单实例：第二次启动不再弹一个没用的 Shot 窗口。
            bool single;
            // The mutex is created with initial ownership. single is true only when this process
            // created it, so a second launch gets false, prints a note and exits with 0 without
            // opening anything.
            Mutex mtx = new Mutex(true, "Shot_SingleInstance", out single);
            if (!single) { Console.WriteLine("Shot 已在运行（托盘图标 / Ctrl+Alt+A）"); return 0; }

            Application.Run(new TrayApp());
            // Keeps the mutex reachable until Application.Run returns. Otherwise it could be
            // collected during the message loop, which would release the name and let another
            // instance start.
            GC.KeepAlive(mtx);
            return 0;
        }

        static void Usage() {
            Console.WriteLine("Shot 截图工具 v0.3");
            Console.WriteLine("  Shot.exe                     启动托盘（Ctrl+Alt+A 截图）");
            Console.WriteLine("  Shot.exe --selftest          环境自检");
            Console.WriteLine("  Shot.exe --coordtest         坐标换算自测");
            Console.WriteLine("  Shot.exe --demo <out.png>    标注渲染自检");
            Console.WriteLine("  Shot.exe --icontest          图标自检（内嵌资源 + 各尺寸）");
            Console.WriteLine("  Shot.exe --perftest          保存/复制耗时拆解");
            Console.WriteLine("  Shot.exe --cfgtest           配置读写自检");
            Console.WriteLine("  Shot.exe --menutest          托盘菜单自检");
        }

        // PrintWindow 自检：抓一扇指定窗口 → 裁掉不可见边框 → 存 PNG（真机目检）。
        static int PrintWinTest(string outPath) {
            Rectangle vis, full; string title;
            // Probes the fixed point (640, 360). vis is the visible bounds and full is the whole
            // window bounds, which is larger by the invisible border on each side, printed on the
            // next line.
            IntPtr hwnd = WinEnum.WindowAt(new Point(640, 360), out vis, out full, out title);
            if (hwnd == IntPtr.Zero) { Console.WriteLine("没找到窗口"); return 1; }
            Console.WriteLine("可见矩形 " + vis + "   整窗矩形 " + full + "   「" + title + "」");
            Console.WriteLine("隐形边框 左" + (vis.X - full.X) + " 上" + (vis.Y - full.Y) + " 右" + (full.Right - vis.Right) + " 下" + (full.Bottom - vis.Bottom));

            // A null result means the capture failed. Exit code 2 separates this case from "no
            // window" (1) and "empty crop" (3).
            Bitmap big = WinEnum.PrintWindowCapture(hwnd, full);
            if (big == null) { Console.WriteLine("PrintWindow 失败（黑图/不支持）→ 需要抬窗口再截屏兜底"); return 2; }
            // 把可见矩区域从全尺寸图里裁出来
            Rectangle crop = new Rectangle(vis.X - full.X, vis.Y - full.Y, vis.Width, vis.Height);
            crop.Intersect(new Rectangle(0, 0, big.Width, big.Height));
            if (crop.Width <= 0 || crop.Height <= 0) { Console.WriteLine("裁剪区为空"); return 3; }
            // Clone copies the pixels into a new bitmap, which is why big can be disposed before
            // shot is saved.
            Bitmap shot = big.Clone(crop, big.PixelFormat);
            try {
                big.Dispose();
                shot.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
                Console.WriteLine("抓取 " + full.Width + "x" + full.Height + " → 裁 " + crop + " → " + shot.Width + "x" + shot.Height + "  " + outPath);
            } finally { if (shot != null) shot.Dispose(); }
            return 0;
        }

        /// <summary>开机自启：写 HKCU\Run 的读回验证，结束后还原原来的状态。</summary>
        static int AutoStartTest() {
            // The sequence is: remember the current state, switch on and read back, read the Run
            // key's "Shot" value directly, switch off and read back, then restore the remembered
            // state. Passing needs both read-backs to be right; the registry text is only printed,
            // never checked.
            bool before = Cfg.AutoStart;
            Console.WriteLine("当前自启: " + before);
            Cfg.AutoStart = true;
            bool on = Cfg.AutoStart;
            string val = "(打不开)";
            // OpenSubKey without the writable flag opens the key read-only. A missing key keeps
            // the "(打不开)" text, and a missing or non-string value gives "(无)".
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run"))
                if (key != null) val = key.GetValue("Shot") as string ?? "(无)";
            Console.WriteLine("设为开 → 状态=" + on + "   注册表=" + val);
            Cfg.AutoStart = false;
            bool off = !Cfg.AutoStart;
            Console.WriteLine("设为关 → 状态=" + Cfg.AutoStart);
            Cfg.AutoStart = before;
            Console.WriteLine("已还原为 " + Cfg.AutoStart);
            bool ok = on && off;
            Console.WriteLine(ok ? "自启自检通过" : "自启自检失败");
            return ok ? 0 : 1;
        }

        /// <summary>托盘菜单自检：列出 TrayApp 的实际菜单项（读运行时的菜单，不是末尾手写的一份）。</summary>
        static int MenuTest() {
            // Builds a real TrayApp so the listed texts are the menu as it exists at runtime, and
            // the using block disposes it on return. Passing needs an item exactly equal to "设置…",
            // including the ellipsis character.
            using (TrayApp t = new TrayApp()) {
                t.CreateControl();
                Console.WriteLine("托盘右键菜单：");
                string[] items = t.MenuTexts();
                foreach (string s in items) Console.WriteLine("  " + s);
                bool hasSettings = Array.IndexOf(items, "设置…") >= 0;
                Console.WriteLine(hasSettings ? "菜单自检通过（有「设置…」）" : "菜单自检失败：没有「设置…」");
                return hasSettings ? 0 : 1;
            }
        }

        static int CfgTest() {
            // 保存 → 改 → 读回 → 还原（不污染用户真实配置）
            string savedDir = Cfg.SaveDir;
            uint savedMods = Cfg.Mods, savedVk = Cfg.Vk;
            // This path is read only to print the file's contents. Pass or fail is decided by the
            // Load read-back further down.
            string file = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Shot", "config.ini");
            int bad = 0;

            Console.WriteLine("当前配置： " + Cfg.SaveDir + "  ·  " + Cfg.HotkeyText + "  ·  自启=" + Cfg.AutoStart);

            string probe = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ShotCfgProbe");
            Cfg.SaveDir = probe;
            // Encodes Ctrl+Shift+F9 as OR-ed MOD_ flags plus the F9 virtual-key code, a
            // combination that differs from the snapshot restored later.
            Cfg.Mods = Win.MOD_CONTROL | Win.MOD_SHIFT; Cfg.Vk = (uint)Keys.F9;   // Ctrl+Shift+F9，换一个验证用的
            Cfg.Save();
            Console.WriteLine("写入探针： " + probe + "  ·  " + Cfg.FormatHotkey(Cfg.Mods, Cfg.Vk));
            Console.WriteLine("文件内容： " + (System.IO.File.Exists(file) ? string.Join(" | ", System.IO.File.ReadAllLines(file)) : "（没有文件）"));

            // 故意乱塞，再读回来看东西是不是真的从文件来的
            Cfg.SaveDir = "x"; Cfg.Mods = 1; Cfg.Vk = 1;
            Cfg.Load();
            bool dirOk = Cfg.SaveDir == probe;
            bool hotOk = Cfg.Mods == (Win.MOD_CONTROL | Win.MOD_SHIFT) && Cfg.Vk == (uint)Keys.F9;
            Console.WriteLine("读回验证： saveDir=" + (dirOk ? "✓" : "✗ 得 " + Cfg.SaveDir)
                              + "  hotkey=" + (hotOk ? "✓ " + Cfg.HotkeyText : "✗ 得 " + Cfg.HotkeyText));
            // Each mismatched group counts once, so bad ends up as 0, 1 or 2.
            if (!dirOk) bad++;
            if (!hotOk) bad++;

            // The snapshot is restored and saved whether or not the checks passed, so the probe
            // values do not stay in the user's file.
            Cfg.SaveDir = savedDir; Cfg.Mods = savedMods; Cfg.Vk = savedVk;
            Cfg.Save();
            Console.WriteLine("已还原： " + Cfg.SaveDir + "  ·  " + Cfg.HotkeyText);

            Console.WriteLine(bad == 0 ? "配置自检通过" : "配置自检失败 " + bad + " 项");
            return bad == 0 ? 0 : 1;
        }

        /// <summary>保存/复制逐段计时。最后一行是旧的关窗等待 —— 以前 FinishWithToast 是
        /// 定时器先关窗再做保存/复制，用户其实等的是那一段。</summary>
        static int PerfTest() {
            // 1600x900 的渐变图，近似一张全屏截图
            int w = 1600, h = 900;
            // The gradient fill gives the PNG encoder non-uniform content, so the encoding times
            // are not trivially small.
            using (Bitmap src = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
                using (Graphics g = Graphics.FromImage(src))
                using (System.Drawing.Drawing2D.LinearGradientBrush br = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Rectangle(0, 0, w, h), Color.SteelBlue, Color.DarkSlateGray, 35f))
                    g.FillRectangle(br, 0, 0, w, h);

                // The stopwatch is restarted before each stage, so every printed figure covers
                // that stage alone, in milliseconds.
                var sw = System.Diagnostics.Stopwatch.StartNew();

                // 1) Flatten：桌面副本上重绘一张干净图（SaveCurrent / DoCopy 都先做这一步）
                Bitmap clean = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(clean))
                    g.DrawImage(src, new Rectangle(0, 0, w, h), new Rectangle(0, 0, w, h), GraphicsUnit.Pixel);
                Console.WriteLine("Flatten 合成           " + sw.ElapsedMilliseconds.ToString().PadLeft(4) + " ms");

                // 2) 剪贴板 —— 原来的写法，单独量出多花在哪
                sw.Restart();
                // Clipboard calls need an STA thread, which Main's [STAThread] provides. With true
                // the clipboard is asked to keep the data after the process exits; with false it
                // is not. Both runs copy the same bitmap so the two times are comparable.
                Clipboard.SetDataObject(clean, true);
                Console.WriteLine("Clipboard copy=true    " + sw.ElapsedMilliseconds.ToString().PadLeft(4) + " ms   ← 原来的写法（同步等 OLE flush）");
                sw.Restart();
                Clipboard.SetDataObject(clean, false);
                Console.WriteLine("Clipboard copy=false   " + sw.ElapsedMilliseconds.ToString().PadLeft(4) + " ms   ← 现在的写法");

                // 3) PNG 编码 + 落盘
                sw.Restart();
                using (MemoryStream ms = new MemoryStream()) {
                    // Encoding to memory first separates the encoder's cost from the disk write
                    // timed next. The size is printed in whole KB because Length / 1024 is integer
                    // division.
                    clean.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    Console.Write("PNG 编码(内存)         " + sw.ElapsedMilliseconds.ToString().PadLeft(4) + " ms   " + (ms.Length / 1024) + " KB");
                }
                Console.WriteLine();
                string f = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "shot-perf.png");
                sw.Restart();
                clean.Save(f, System.Drawing.Imaging.ImageFormat.Png);
                Console.WriteLine("PNG 编码+落盘          " + sw.ElapsedMilliseconds.ToString().PadLeft(4) + " ms   ← 原来在主线程做（现在改后台）");

                // This figure is a fixed printed number, not a measurement.
                Console.WriteLine("旧的关窗等待           1100 ms   ← FinishWithToast 的定时器，用户实际等的是这段");
                // clean is not inside a using block, so it is disposed explicitly here.
                clean.Dispose();
            }
            return 0;
        }

        /// <summary>托盘图标：每个尺寸是否真的取到，以及内嵌资源是否存在。</summary>
        static int IconTest() {
            // bad counts one for missing embedded bytes and one for each size that is null or the
            // wrong width.
            int bad = 0;
            Console.WriteLine("内嵌 shot-tray.ico 字节数: " + AppIcon.EmbeddedBytes);
            if (AppIcon.EmbeddedBytes == 0) { Console.WriteLine("  ✗ 资源缺失，会退到 exe 图标"); bad++; }
            string outDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "shot-icons");
            System.IO.Directory.CreateDirectory(outDir);
            int[] sizes = { 16, 20, 24, 32, 40, 48 };
            foreach (int s in sizes) {
                using (Icon ic = AppIcon.Load(s)) {
                    if (ic == null) { Console.WriteLine("  ✗ " + s + "px 取不到图标"); bad++; continue; }
                    // A size passes only on an exact width match. A nearest-size substitute is
                    // marked "!" and counted as a failure.
                    bool ok = ic.Width == s;
                    Console.WriteLine("  " + (ok ? "✓" : "!") + " 请求 " + s + "px → 实得 " + ic.Width + "x" + ic.Height);
                    if (!ok) bad++;
                    // The PNG dumps exist only for checking by eye. Save errors are ignored and do
                    // not change the result.
                    try {
                        using (Bitmap bmp = ic.ToBitmap())
                            bmp.Save(System.IO.Path.Combine(outDir, "icon-" + s + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                    } catch { }
                }
            }
            // 参考：请求 256px 实际取到多大
            using (Icon ic = AppIcon.Load(256)) Console.WriteLine("  参考：Load(256) → " + ic.Width + "px（托盘图标最大 48，窗口不需要更大）");
            Console.WriteLine(bad == 0 ? "图标自检通过 → " + outDir : "图标自检失败 " + bad + " 项");
            return bad == 0 ? 0 : 1;
        }

        // 窗口反查自检：几个屏幕点能不能正确反查到窗口
        static int WinTest() {
            // Uses three fixed screen points. The results depend on which windows are open, so the
            // test only prints them and always returns 0.
            Point[] pts = { new Point(640, 360), new Point(200, 80), new Point(5, 5) };
            foreach (Point p in pts) {
                Rectangle r; string title;
                // This overload returns a single rectangle, unlike the visible-plus-full overload
                // used by PrintWinTest.
                IntPtr h = WinEnum.WindowAt(p, out r, out title);
                if (h == IntPtr.Zero) Console.WriteLine("  (" + p.X + "," + p.Y + ")  没找到窗口");
                else Console.WriteLine("  (" + p.X + "," + p.Y + ")  " + r + "  标题「" + title + "」");
            }
            return 0;
        }

        /// <summary>
        /// The cases expect image = (client − (0, top)) / scale, with negative values clamped to 0.
        /// For example, (100,142) with top 42 and scale 0.5 gives (100/0.5, 100/0.5) = (200,200),
        /// and a y of 30, which lies above the 42-pixel top, clamps to 0.
        /// </summary>
        static int CoordTest() {
            int bad = 0;
            bad += Check(new Point(100, 142), 1f, 42, new Point(100, 100), "1:1 点在图内");
            bad += Check(new Point(0, 42), 1f, 42, new Point(0, 0), "1:1 左上角");
            bad += Check(new Point(100, 30), 1f, 42, new Point(100, 0), "工具条上→夹到 0");
            bad += Check(new Point(100, 142), 0.5f, 42, new Point(200, 200), "0.5 缩放");
            Console.WriteLine(bad == 0 ? "坐标换算全部通过" : "坐标换算失败 " + bad + " 项");
            return bad == 0 ? 0 : 1;
        }

        /// <summary>
        /// Returns 1 on a mismatch so callers can add up the failures.
        /// </summary>
        static int Check(Point client, float scale, int top, Point expect, string name) {
            Point got = Coord.ClientToImage(client, scale, top);
            bool ok = got == expect;
            Console.WriteLine("  " + (ok ? "✓ " : "✗ ") + name + "  client=" + client + " → " + got + (ok ? "" : "  期望 " + expect));
            return ok ? 0 : 1;
        }

        // 模拟"冻结帧 + 选区 + 标注" → 真实走一遍 RenderFrozen
        static int RenderDemo(string outPath) {
            // Builds a desktop-like frozen frame, chooses a selection, renders it through
            // RenderFrozen the same way the overlay does, and saves the result.
            int w = 1200, h = 700;
            Bitmap frozen = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(frozen)) {
                using (System.Drawing.Drawing2D.LinearGradientBrush br = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Rectangle(0, 0, w, h), Color.FromArgb(35, 55, 85), Color.FromArgb(12, 22, 34), 40f))
                    g.FillRectangle(br, 0, 0, w, h);
                // 模拟窗口/文字背景
                using (Font f = new Font("微软雅黑", 18f))
                using (SolidBrush b = new SolidBrush(Color.White))
                    g.DrawString("模拟桌面（冻结帧）", f, b, 40, 40);
                using (Font f = new Font("Consolas", 10f))
                using (SolidBrush b = new SolidBrush(Color.FromArgb(200, 230, 245)))
                    for (int i = 0; i < 14; i++)
                        g.DrawString("card 6222 0212 3456 7890  phone 13800138000  id 110101199001011234", f, b, 320, 170 + i * 18);
            }
            // The selection is in frame coordinates. The shape points below are passed to
            // RenderFrozen as given, without any offset applied here.
            Rectangle sel = new Rectangle(300, 150, 520, 300);
            var shapes = new List<Shape>();
            var rect = new Shape { Kind = Tool.Rect, Color = Color.Red, Width = 3 };
            rect.Pts.Add(new Point(30, 30)); rect.Pts.Add(new Point(200, 120));
            shapes.Add(rect);
            var arrow = new Shape { Kind = Tool.Arrow, Color = Color.Lime, Width = 4 };
            arrow.Pts.Add(new Point(230, 60)); arrow.Pts.Add(new Point(400, 200));
            shapes.Add(arrow);
            var text = new Shape { Kind = Tool.Text, Color = Color.Yellow, Text = "原地标注 OK" };
            text.Pts.Add(new Point(30, 220));
            shapes.Add(text);
            var mos = new Shape { Kind = Tool.Mosaic, Width = 8 };
            // Adds 34 points spaced 8 px apart along a shallow sine wave (amplitude 9), matching
            // the mosaic Width of 8.
            for (int x = 0; x < 34; x++) mos.Pts.Add(new Point(30 + x * 8, 45 + (int)(9 * Math.Sin(x / 5.0))));
            shapes.Add(mos);

            Bitmap result = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(result))
                OverlayForm.RenderFrozen(g, frozen, new Rectangle(0, 0, w, h), new Size(w, h), sel, shapes);
            result.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
            Console.WriteLine("render-demo 已保存 " + outPath + "  选区 " + sel);
            return 0;
        }

        /// <summary>
        /// Draws each non-mosaic tool type directly onto a generated frame and saves it, following
        /// the same per-shape path as flattening.
        /// </summary>
        static int Demo(string outPath) {
            // 模拟一张"冻结帧"：渐变背景 + 文字
            Bitmap frozen = new Bitmap(900, 520, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(frozen)) {
                using (System.Drawing.Drawing2D.LinearGradientBrush br = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Rectangle(0, 0, 900, 520), Color.FromArgb(40, 60, 90), Color.FromArgb(10, 20, 30), 45f))
                    g.FillRectangle(br, 0, 0, 900, 520);
                using (Font f = new Font("微软雅黑", 20f))
                using (SolidBrush b = new SolidBrush(Color.White))
                    g.DrawString("Shot 标注渲染自检", f, b, 30, 30);
            }
            var shapes = new List<Shape>();
            var rect = new Shape { Kind = Tool.Rect, Color = Color.Red, Width = 3 };
            rect.Pts.Add(new Point(40, 100)); rect.Pts.Add(new Point(240, 200));
            shapes.Add(rect);
            var ell = new Shape { Kind = Tool.Ellipse, Color = Color.Yellow, Width = 3 };
            ell.Pts.Add(new Point(300, 100)); ell.Pts.Add(new Point(460, 200));
            shapes.Add(ell);
            var arrow = new Shape { Kind = Tool.Arrow, Color = Color.Lime, Width = 4 };
            arrow.Pts.Add(new Point(500, 150)); arrow.Pts.Add(new Point(660, 260));
            shapes.Add(arrow);
            var pen = new Shape { Kind = Tool.Pen, Color = Color.DeepSkyBlue, Width = 3 };
            // Adds 40 points spaced 6 px apart along a sine wave of amplitude 30 around y=300.
            for (int x = 0; x < 40; x++) pen.Pts.Add(new Point(60 + x * 6, (int)(300 + 30 * Math.Sin(x / 4.0))));
            shapes.Add(pen);
            var hl = new Shape { Kind = Tool.Highlighter, Color = Color.Yellow, Width = 4 };
            hl.Pts.Add(new Point(380, 320)); hl.Pts.Add(new Point(640, 320));
            shapes.Add(hl);
            var text = new Shape { Kind = Tool.Text, Color = Color.White, Text = "文字标注 OK" };
            text.Pts.Add(new Point(380, 400));
            shapes.Add(text);

            // 模拟 OverlayForm.Flatten 的逐形状路径
            using (Graphics g = Graphics.FromImage(frozen))
                foreach (Shape s in shapes) {
                    // Mosaic shapes need the frame's pixels, so they go through DrawMosaic with
                    // the frame itself as the source; every other shape draws itself at scale 1.
                    // Because each shape draws into frozen, later shapes land on top of earlier
                    // ones.
                    if (s.Kind == Tool.Mosaic) OverlayForm.DrawMosaic(g, frozen, new Rectangle(0, 0, 900, 520), new Rectangle(0, 0, 900, 520), s);
                    else s.Draw(g, 1f);
                }
            frozen.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
            Console.WriteLine("demo 已保存 " + outPath);
            return 0;
        }

        static int SelfTest() {
            Console.WriteLine("── Shot 自检 ─────────────────────────");
            Console.WriteLine("  虚拟桌面 " + Capture.VirtualScreen);
            Console.WriteLine("  屏幕数   " + System.Windows.Forms.Screen.AllScreens.Length);

            // Captures a 64x64 block at the virtual-desktop origin (0,0) and prints its top-left
            // pixel.
            using (Bitmap b = Capture.Region(new Rectangle(0, 0, 64, 64)))
                Console.WriteLine("  抓屏     " + b.Width + "x" + b.Height + " 像素=" + b.GetPixel(0, 0));

            // A temporary TrayApp is created only to get a window handle for the hotkey probe, and
            // it is disposed in finally.
            TrayApp t = new TrayApp();
            try {
                t.CreateControl();
                IntPtr h = t.Handle;
                // Probes with id 2 and Ctrl+Alt+B. A successful registration is undone
                // immediately, so the probe leaves nothing registered; a false return is reported
                // as the combination being taken.
                bool ok = Win.RegisterHotKey(h, 2, Win.MOD_CONTROL | Win.MOD_ALT, (uint)Keys.B);
                Console.WriteLine("  热键     探测 Ctrl+Alt+B " + (ok ? "可注册 OK" : "被占用"));
                if (ok) Win.UnregisterHotKey(h, 2);
            } finally { t.Dispose(); }
            Console.WriteLine("──────────────────────────────────────");
            return 0;
        }
    }
}
