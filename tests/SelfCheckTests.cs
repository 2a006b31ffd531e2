/*
 * Runs Shot's command-line self-checks in fresh homes and checks their exit codes, printed lines
 * and written files. Simple commands share one theory. The config, demo, render and window checks
 * also read the ini or PNG they leave behind. Two tests start a second process, a tray or xlogo,
 * to give the check something to find.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

namespace Shot.Tests
{
    // The self-check commands that Main lists, run as `mono Shot.exe --xxx`.
    public class SelfCheckTests
    {
        /// <summary>
        /// The expected text only has to appear somewhere in stdout; "--toast-test" passes an empty
        /// string, so only its exit code counts. The auto-start line expects a registry value that
        /// starts with a quote and a slash, a quoted Unix path. An unknown command and "--demo"
        /// without a path both exit with 2 and print the usage banner.
        /// </summary>
        [Theory]
        [InlineData("--coordtest", 0, "坐标换算全部通过")]
        [InlineData("--cfgtest", 0, "配置自检通过")]
        [InlineData("--autostarttest", 0, "设为开 → 状态=True   注册表=\"/")]
        [InlineData("--menutest", 0, "菜单自检通过（有「设置…」）")]
        [InlineData("--icontest", 0, "图标自检通过")]
        [InlineData("--perftest", 0, "PNG 编码+落盘")]
        [InlineData("--toast-test", 0, "")]
        [InlineData("--nonsense", 2, "Shot 截图工具 v0.3")]
        [InlineData("--demo", 2, "Shot 截图工具 v0.3")]
        public void CommandEndsWithItsVerdict(string command, int code, string line)
        {
            string output;
            Assert.Equal(code, Run.Check(Run.NewHome(), command, out output));
            Assert.Contains(line, output);
        }

        /// <summary>
        /// In the first case, Mods=6 and Vk=120 read as Ctrl+Shift+F9. In the second, "abc" does
        /// not parse and "noise" has no '=', so the defaults stay (~/Pictures/Shot, Ctrl+Alt+A) and
        /// the restored file holds them as Mods=3 and Vk=65.
        /// </summary>
        [Theory]
        [InlineData("SaveDir=/data/shots\nMods=6\nVk=120\n", "/data/shots  ·  Ctrl+Shift+F9", "SaveDir=/data/shots|Mods=6|Vk=120")]
        [InlineData("Mods=abc\nnoise\n", "{home}/Pictures/Shot  ·  Ctrl+Alt+A", "SaveDir={home}/Pictures/Shot|Mods=3|Vk=65")]
        public void CfgTestReadsAndRestoresTheUsersConfigIni(string ini, string current, string restored)
        {
            string home = Run.NewHome(ini), output;
            Assert.Equal(0, Run.Check(home, "--cfgtest", out output));
            Assert.Contains("当前配置： " + current.Replace("{home}", home) + "  ·  自启=False", output);
            // In between, the check writes its own probe values to the file and prints what it
            // reads back.
            Assert.Contains("文件内容： SaveDir=" + Path.Combine(Path.GetTempPath(), "ShotCfgProbe") + " | Mods=6 | Vk=120", output);
            // Afterwards the user's file holds the values the check first loaded, in Save's key
            // order.
            Assert.Equal(restored.Replace("{home}", home), string.Join("|", File.ReadAllLines(Run.IniPath(home))));
        }

        [Fact]
        public void DemoDrawsTheShapes()
        {
            string home = Run.NewHome(), png = Path.Combine(home, "demo.png"), output;
            Assert.Equal(0, Run.Check(home, "--demo \"" + png + "\"", out output));
            using (var b = new Bitmap(png))
            {
                // (40,150) lies on the red rectangle's left edge, and (300,150) on the yellow
                // ellipse's.
                Assert.Equal(new Size(900, 520), b.Size);
                Assert.True(Run.IsRed(b.GetPixel(40, 150)), "rectangle's left edge");
                Color ellipse = b.GetPixel(300, 150);
                Assert.True(ellipse.R > 200 && ellipse.G > 200 && ellipse.B < 80, "ellipse's left edge");
            }
        }

        [Fact]
        public void RenderDemoMosaicHidesTheTextUnderIt()
        {
            string home = Run.NewHome(), png = Path.Combine(home, "render.png"), output;
            Assert.Equal(0, Run.Check(home, "--render-demo \"" + png + "\"", out output));
            using (var b = new Bitmap(png))
            {
                Assert.True(Run.IsRed(b.GetPixel(330, 250)), "rectangle drawn in the selection");
                // Red text outside the mosaic keeps bright pixels above 150; under the mosaic
                // stroke, the brightest red must stay below 120.
                Assert.True(Run.MaxRed(b, new Rectangle(340, 350, 140, 20)) > 150, "text lines outside the mosaic stay sharp");
                Assert.True(Run.MaxRed(b, new Rectangle(340, 182, 140, 26)) < 120, "the mosaic stroke covers the text lines");
            }
        }

        [Fact]
        public void SelfTestProbesTheHotkeyAndSeesAnotherClientHoldIt()
        {
            string output;
            Assert.Equal(0, Run.Check(Run.NewHome(), "--selftest", out output));
            Assert.Contains("抓屏     64x64", output);
            Assert.Contains("探测 Ctrl+Alt+B 可注册 OK", output);

            // Hotkeys are global to the X display, so a tray running in another HOME still holds
            // the combination.
            string home = Run.NewHome("Mods=3\nVk=66\n");   // a tray that holds Ctrl+Alt+B
            Process tray = Run.Shot(home);
            try
            {
                // The start toast is shown in the same step that registers the hotkey, so its
                // window appearing means Ctrl+Alt+B is taken.
                Assert.True(Run.WaitFor(() => Run.Windows().Contains("Ctrl+Alt+B 截图")), "tray started");
                Assert.Equal(0, Run.Check(Run.NewHome(), "--selftest", out output));
                Assert.Contains("探测 Ctrl+Alt+B 被占用", output);
            }
            finally { Run.Kill(tray); }
        }

        [Fact]
        public void WinTestAndPrintWinTestFindAnotherProgramsWindow()
        {
            // xlogo draws an orange 400x300 window at (440,210), whose centre is (640,360).
            Process logo = Run.Start(Path.GetTempPath(), "xlogo", "-geometry 400x300+440+210 -bw 0 -bg orange");
            try
            {
                string home = Run.NewHome(), output = "";
                // Retried until xlogo's window is mapped and found; output keeps the last run's
                // text for the failure message.
                Assert.True(Run.WaitFor(() => Run.Check(home, "--wintest", out output) == 0
                                               && output.Contains("(640,360)  {X=440,Y=210,Width=400,Height=300}  标题「xlogo」")), output);
                Assert.Contains("(5,5)  没找到窗口", output);

                string png = Path.Combine(home, "window.png");
                Assert.Equal(0, Run.Check(home, "--printwintest \"" + png + "\"", out output));
                using (var b = new Bitmap(png))
                {
                    Assert.Equal(new Size(400, 300), b.Size);
                    // The top-left pixel is xlogo's orange background, so the PNG holds that
                    // window's own pixels at its own size.
                    Assert.Equal(Color.FromArgb(255, 255, 165, 0), b.GetPixel(5, 5));
                }
            }
            finally { Run.Kill(logo); }
        }
    }
}
