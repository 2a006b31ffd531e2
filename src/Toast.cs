/*
 * A borderless, topmost notice placed at the bottom-right of the primary screen's working area. A
 * one-shot WinForms timer closes it, and ShowWithoutActivation keeps focus where it was when it
 * appears.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Shot
{
    // 右下角小提示：无边框、置顶、不抢焦点，ms 毫秒后自己关掉
    public class Toast : Form
    {
        public Toast(string title, string body, int ms)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.FromArgb(40, 40, 44);
            Size = new Size(320, 70);
            Controls.Add(new Label
            {
                Text = body, ForeColor = Color.Gainsboro, Font = new Font("微软雅黑", 9f),
                Dock = DockStyle.Fill, Padding = new Padding(12, 4, 12, 0)
            });
            // Added after the body label, so docking gives the title the top 30 px and the body
            // fills the rest.
            Controls.Add(new Label
            {
                Text = title, ForeColor = Color.White, Font = new Font("微软雅黑", 10f, FontStyle.Bold),
                Dock = DockStyle.Top, Height = 30, Padding = new Padding(12, 10, 12, 0)
            });
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Sits 12 px in from the working area's corner; for example, a 1280x680 area puts the
            // 320x70 toast at (948, 598).
            Location = new Point(wa.Right - Width - 12, wa.Bottom - Height - 12);
            Timer t = new Timer { Interval = ms };
            // The tick disposes the timer before closing, so it fires only once.
            t.Tick += (s, e) => { t.Dispose(); Close(); };
            t.Start();
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }
    }
}
