/*
 * A modal password prompt that ends with DialogResult.OK only when
 * PosSalesResetService.IsAuthorizedResetPassword accepts the typed text. A wrong entry shows a
 * warning and keeps the dialog open, while the cancel button or Esc closes it with
 * DialogResult.Cancel without checking anything. Only an OK result means the password was
 * accepted.
 */
using System.Drawing;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    internal sealed class SalesResetPasswordForm : XtraForm
    {
        private readonly TextEdit _txtPassword;

        public SalesResetPasswordForm()
        {
            Text = "Yetki doğrulama";
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new System.Drawing.Size(380, 168);
            BackColor = Color.FromArgb(248, 249, 252);
            KeyPreview = true;

            var lbl = new LabelControl
            {
                Text = "Satış verilerini sıfırlamak için yönetici şifresini girin.",
                Location = new System.Drawing.Point(20, 18),
                Size = new System.Drawing.Size(340, 36)
            };
            lbl.Appearance.Font = new System.Drawing.Font("Segoe UI", 9.5f);
            lbl.Appearance.ForeColor = Color.FromArgb(78, 84, 96);
            // Vertical auto-size keeps the 340-pixel width and grows the label's height, so the
            // message wraps instead of running past the form.
            lbl.AutoSizeMode = LabelAutoSizeMode.Vertical;

            _txtPassword = new TextEdit
            {
                Location = new System.Drawing.Point(20, 62),
                Size = new System.Drawing.Size(340, 34)
            };
            _txtPassword.Properties.UseSystemPasswordChar = true;
            _txtPassword.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 12f);
            // Enter in the password box runs the same check as the continue button.
            // SuppressKeyPress stops the key from being processed any further, so the key press
            // does not continue on to the text box or the form.
            _txtPassword.KeyDown += (_, e) =>
            {
                if (e.KeyCode == System.Windows.Forms.Keys.Return)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    TryOk();
                }
            };

            // The continue button has no DialogResult of its own, so clicking it never closes the
            // dialog directly; TryOk alone decides whether it closes.
            var btnOk = new SimpleButton
            {
                Text = "Devam",
                Location = new System.Drawing.Point(198, 112),
                Size = new System.Drawing.Size(78, 36)
            };
            btnOk.LookAndFeel.Style = LookAndFeelStyle.Flat;
            btnOk.LookAndFeel.UseDefaultLookAndFeel = false;
            btnOk.Appearance.BackColor = Color.FromArgb(140, 48, 48);
            btnOk.Appearance.ForeColor = Color.White;
            btnOk.Appearance.Options.UseBackColor = true;
            btnOk.Appearance.Options.UseForeColor = true;
            btnOk.Click += (_, __) => TryOk();

            // Because this button has DialogResult.Cancel and is also the form's CancelButton,
            // both a click and Esc close the modal dialog as cancelled.
            var btnCancel = new SimpleButton
            {
                Text = "Vazgeç",
                DialogResult = System.Windows.Forms.DialogResult.Cancel,
                Location = new System.Drawing.Point(282, 112),
                Size = new System.Drawing.Size(78, 36)
            };
            btnCancel.LookAndFeel.Style = LookAndFeelStyle.Flat;
            btnCancel.LookAndFeel.UseDefaultLookAndFeel = false;

            AcceptButton = btnOk;
            CancelButton = btnCancel;
            Controls.Add(lbl);
            Controls.Add(_txtPassword);
            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            // Focus is set on Shown rather than in the constructor, because the text box can only
            // take focus once the form is visible.
            Shown += (_, __) => _txtPassword.Focus();
        }

        private void TryOk()
        {
            if (!PosSalesResetService.IsAuthorizedResetPassword(_txtPassword.Text))
            {
                TortadorMessageBox.Show(
                    this,
                    "Şifre hatalı.",
                    "Yetki doğrulama",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                // Selecting the rejected text lets the next keystrokes replace it rather than
                // append to it.
                _txtPassword.SelectAll();
                _txtPassword.Focus();
                return;
            }

            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }
    }
}
