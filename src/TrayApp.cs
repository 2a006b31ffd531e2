/*
 * An invisible main form that owns the tray icon and menu, receives WM_HOTKEY for the global
 * hotkey, and starts captures. A capture grabs the whole virtual screen into one bitmap, which is
 * shared by one OverlayForm per screen. _open counts those overlays: it blocks a new capture while
 * any is open, and the bitmap is disposed when the last one closes. The settings dialog
 * re-registers the hotkey when it returns OK. Dispose releases the hotkey, the icon and the menu.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Shot
{
    // 托盘常驻：图标 + 右键菜单 + 全局热键；热键或左键单击图标 → 冻结全屏，每块屏一个 OverlayForm
    public class TrayApp : Form
    {
        private const int HotkeyId = 1;
        private readonly NotifyIcon _icon;
        private readonly ContextMenuStrip _menu = new ContextMenuStrip();
        private bool _started;
        private int _open;   // overlays still open; the frozen bitmap lives until the last one closes

        public TrayApp()
        {
            Program.Tray = this;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            // Off-screen 1x1 bounds, so the brief show from Application.Run is never seen.
            Bounds = new Rectangle(-32000, -32000, 1, 1);
            _menu.Items.Add("设置…", null, (s, e) => OpenSettings());
            _menu.Items.Add("退出", null, (s, e) => ExitApp());
            _icon = new NotifyIcon { Icon = AppIcon.Load(16), Text = "Shot", ContextMenuStrip = _menu };
            _icon.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) StartCapture(); };
        }

        /// <summary>
        /// Returns the menu captions in order: 设置… then 退出.
        /// </summary>
        public string[] MenuTexts()
        {
            string[] items = new string[_menu.Items.Count];
            for (int i = 0; i < items.Length; i++) items[i] = _menu.Items[i].Text;
            return items;
        }

        // Application.Run shows the main form once: it is shown off-screen and hidden at once
        // (Mono's message loop runs no timers, so no toast closes, until its main form was shown).
        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(value);
            if (!value) return;
            base.SetVisibleCore(false);
            // Later shows only hide the form again; the icon, the toast and the hotkey are set up
            // once.
            if (_started) return;
            _started = true;
            _icon.Visible = true;
            Program.ShowToast("Shot 已在托盘运行", Cfg.HotkeyText + " 截图 · 右键托盘图标退出", 4000);
            RegisterHotkey();   // after the start toast, so that a failure toast shows on top of it
        }

        private void RegisterHotkey()
        {
            // Releases id 1 first, so after a settings change the old combination is dropped
            // before the new one is registered.
            Win.UnregisterHotKey(Handle, HotkeyId);
            if (!Win.RegisterHotKey(Handle, HotkeyId, Cfg.Mods, Cfg.Vk))
                Program.ShowToast("Shot 热键注册失败", Cfg.HotkeyText + " 已被占用，可在托盘菜单「设置…」里更换", 4000);
        }

        protected override void WndProc(ref Message m)
        {
            // The hotkey message carries the registered id in WParam. Every message, this one
            // included, still goes to the base handler.
            if (m.Msg == Win.WM_HOTKEY && m.WParam.ToInt32() == HotkeyId) StartCapture();
            base.WndProc(ref m);
        }

        private void StartCapture()
        {
            // A hotkey press or icon click while overlays are open is ignored.
            if (_open > 0) return;
            Rectangle vs = Shot.Capture.VirtualScreen;
            Bitmap full = Shot.Capture.Region(vs);
            List<OverlayForm> list = new List<OverlayForm>();
            foreach (Screen s in Screen.AllScreens)
            {
                // Every overlay gets the same bitmap and virtual-screen rectangle, its own
                // screen's bounds, and the list that collects all overlays of this capture.
                OverlayForm f = new OverlayForm(full, vs, s.Bounds, list);
                // Each close decrements the count, and the close that brings it to zero disposes
                // the shared bitmap. _open is raised before Show, so every overlay created is
                // counted.
                f.FormClosed += (o, e) => { if (--_open == 0) full.Dispose(); };
                list.Add(f);
                _open++;
                f.Show();
            }
        }

        private void OpenSettings()
        {
            using (SettingsForm f = new SettingsForm())
                if (f.ShowDialog() == DialogResult.OK) RegisterHotkey();
        }

        private void ExitApp()
        {
            // Takes the icon out of the tray before the message loop ends.
            _icon.Visible = false;
            Application.Exit();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Checks IsHandleCreated because reading Handle would create a window just to
                // unregister.
                if (IsHandleCreated) Win.UnregisterHotKey(Handle, HotkeyId);
                _icon.Dispose();
                _menu.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
