/*
 * Edits working copies of the save folder, hotkey and auto-start flag, and commits them to Cfg
 * only when OK passes validation. The hotkey box turns the next non-modifier key press into _mods
 * and _vk. OK writes these with the folder to the ini file, then sets the registry auto-start
 * entry, and returns DialogResult.OK so the caller can re-register the hotkey. Cancel leaves Cfg
 * untouched.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Shot
{
    // 设置：保存目录、截图热键、开机自启
    public class SettingsForm : Form
    {
        private readonly TextBox _dir = new TextBox { Left = 96, Top = 14, Width = 236 };
        private readonly TextBox _hotkey = new TextBox { Left = 96, Top = 48, Width = 236, ReadOnly = true, BackColor = SystemColors.Window };
        private readonly CheckBox _auto = new CheckBox { Text = "开机自动启动", Left = 96, Top = 80, Width = 200 };
        /// <summary>
        /// Pending hotkey values. Cfg changes only in OnOk, so cancelling discards a captured key.
        /// </summary>
        private uint _mods = Cfg.Mods, _vk = Cfg.Vk;

        public SettingsForm()
        {
            Text = "Shot 设置";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(420, 150);
            _dir.Text = Cfg.SaveDir;
            _hotkey.Text = Cfg.HotkeyText;
            _auto.Checked = Cfg.AutoStart;
            _hotkey.KeyDown += OnHotkeyKey;

            Button browse = new Button { Text = "浏览…", Left = 338, Top = 13, Width = 70 };
            browse.Click += (s, e) =>
            {
                using (FolderBrowserDialog d = new FolderBrowserDialog { SelectedPath = _dir.Text })
                    if (d.ShowDialog(this) == DialogResult.OK) _dir.Text = d.SelectedPath;
            };
            Button ok = new Button { Text = "确定", Left = 252, Top = 112, Width = 75 };
            ok.Click += OnOk;
            Button cancel = new Button { Text = "取消", Left = 333, Top = 112, Width = 75, DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[]
            {
                new Label { Text = "保存目录", Left = 12, Top = 17, Width = 80 }, _dir, browse,
                new Label { Text = "截图热键", Left = 12, Top = 51, Width = 80 }, _hotkey,
                _auto, ok, cancel
            });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        // 热键框：按下的下一个键（连同修饰键）就是新热键
        private void OnHotkeyKey(object sender, KeyEventArgs e)
        {
            // Stops the key from being typed into the box.
            e.SuppressKeyPress = true;
            Keys k = e.KeyCode;
            // A lone Ctrl, Shift or Alt (Menu) press is ignored, so the user can hold the
            // modifiers first and then press the key.
            if (k == Keys.ControlKey || k == Keys.ShiftKey || k == Keys.Menu) return;
            // For example, Ctrl+Shift+F9 sets the Ctrl and Shift bits with vk 120. A key pressed
            // with no modifier gives mods 0.
            _mods = (e.Control ? Win.MOD_CONTROL : 0) | (e.Alt ? Win.MOD_ALT : 0) | (e.Shift ? Win.MOD_SHIFT : 0);
            _vk = (uint)k;
            _hotkey.Text = Cfg.FormatHotkey(_mods, _vk);
        }

        private void OnOk(object sender, EventArgs e)
        {
            // A blank or whitespace-only folder is refused, and nothing is written.
            if (_dir.Text.Trim().Length == 0)
            {
                MessageBox.Show(this, "请填写保存目录", "Shot");
                _dir.Focus();
                return;
            }
            Cfg.SaveDir = _dir.Text.Trim();
            Cfg.Mods = _mods;
            Cfg.Vk = _vk;
            // Save writes only the ini file; auto-start goes to the registry on the next line.
            Cfg.Save();
            Cfg.AutoStart = _auto.Checked;
            // Setting DialogResult closes a modal dialog; when the form is shown modelessly, it
            // needs the explicit Close.
            DialogResult = DialogResult.OK;
            if (!Modal) Close();
        }
    }
}
