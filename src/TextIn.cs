/*
 * A small prompt for an annotation's text. The OK and Cancel buttons carry their DialogResult and
 * serve as AcceptButton and CancelButton, so Enter and Esc close the form with the matching
 * result. The caller reads Value afterwards.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Shot
{
    // 文字标注的输入框：回车确定，Esc 取消
    public class TextIn : Form
    {
        private readonly TextBox _box = new TextBox { Left = 12, Top = 12, Width = 296 };

        public TextIn()
        {
            Text = "输入文字";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(320, 80);
            Button ok = new Button { Text = "确定", Left = 152, Top = 44, Width = 75, DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "取消", Left = 233, Top = 44, Width = 75, DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { _box, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        // The overlay takes the keyboard back (Ctrl+Z, Ctrl+S, Esc). Windows returns it by itself;
        // Mono with no window manager leaves no control focused.
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            Form owner = Owner;
            // BeginInvoke posts the focus call to the owner's message loop, so it runs after this
            // close has been processed. With no owner, nothing is done.
            if (owner != null) owner.BeginInvoke(new Action(() => owner.Focus()));
        }

        public string Value
        {
            // Never null, so a caller can check the length directly.
            get { return _box.Text ?? ""; }
        }
    }
}
