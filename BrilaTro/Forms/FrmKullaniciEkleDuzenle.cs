/*
 * Dialog that edits one operator's name, code, PIN and desktop login flag. Fields start from the
 * given record, or empty with login allowed when none is given. Save checks that the trimmed name
 * and PIN are not blank, writes the values into the record and closes with OK. Cancel or closing
 * leaves OperatorRecord null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    /// <summary>
    /// Kullanıcı ekle / düzenle: name, code, PIN and desktop login of one operator. With OK,
    /// OperatorRecord holds the new record, or the given record updated in place; the caller
    /// stores the list through PosOperatorStore.
    /// </summary>
    public sealed class FrmKullaniciEkleDuzenle : XtraForm
    {
        /// <summary>
        /// Null means a new operator; otherwise Save writes into this same object, so the caller's
        /// instance changes only when Save succeeds.
        /// </summary>
        private readonly PosOperatorRecord _existing;
        private readonly TextEdit _txtName;
        private readonly TextEdit _txtCode;
        private readonly TextEdit _txtPin;
        private readonly CheckEdit _chkLogin;

        /// <summary>
        /// Set only by a successful Save; null after cancel.
        /// </summary>
        public PosOperatorRecord OperatorRecord { get; private set; }

        public FrmKullaniciEkleDuzenle(PosOperatorRecord existing)
        {
            _existing = existing;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Text = existing == null ? "Yeni Kullanıcı" : "Kullanıcı Düzenle";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(420, 330);
            BackColor = Color.FromArgb(245, 246, 248);
            Padding = new Padding(20);

            // Seven rows hold three caption and editor pairs plus the check box, in the order they
            // are added.
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7 };
            _txtName = new TextEdit { Dock = DockStyle.Fill, Text = existing?.DisplayName ?? string.Empty };
            _txtCode = new TextEdit { Dock = DockStyle.Fill, Text = existing?.UserCode ?? string.Empty };
            // The existing PIN is loaded as is and shown masked.
            _txtPin = new TextEdit { Dock = DockStyle.Fill, Text = existing?.Pin ?? string.Empty };
            _txtPin.Properties.PasswordChar = '*';
            // A new operator defaults to being allowed to log in.
            _chkLogin = new CheckEdit { Dock = DockStyle.Fill, Text = "Desktop POS girişine izin ver", Checked = existing?.AllowDesktopLogin ?? true };
            AddField(table, "Ad Soyad *", _txtName);
            AddField(table, "Kullanıcı Kodu", _txtCode);
            AddField(table, "PIN *", _txtPin);
            table.Controls.Add(_chkLogin);

            var buttons = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 46, ColumnCount = 2 };
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            var btnCancel = new SimpleButton { Dock = DockStyle.Fill, Text = "İptal" };
            btnCancel.Click += (_, __) => { DialogResult = DialogResult.Cancel; Close(); };
            var btnSave = new SimpleButton { Dock = DockStyle.Fill, Text = "Kaydet" };
            btnSave.Appearance.BackColor = Color.FromArgb(16, 185, 129);
            btnSave.Appearance.ForeColor = Color.White;
            btnSave.Appearance.Options.UseBackColor = true;
            btnSave.Appearance.Options.UseForeColor = true;
            btnSave.Click += (_, __) => Save();
            buttons.Controls.Add(btnCancel, 0, 0);
            buttons.Controls.Add(btnSave, 1, 0);

            Controls.Add(table);
            Controls.Add(buttons);
            // Enter runs Save and Escape cancels.
            AcceptButton = btnSave;
            CancelButton = btnCancel;
        }

        private static void AddField(TableLayoutPanel table, string caption, Control editor)
        {
            table.Controls.Add(new LabelControl { Text = caption, Dock = DockStyle.Fill });
            table.Controls.Add(editor);
        }

        private void Save()
        {
            string name = (_txtName.Text ?? string.Empty).Trim();
            string pin = (_txtPin.Text ?? string.Empty).Trim();
            // The name is checked first, so with both fields blank only the name message appears
            // and the name box gets focus.
            if (name.Length == 0 || pin.Length == 0)
            {
                XtraMessageBox.Show(this, name.Length == 0 ? "Ad Soyad boş olamaz." : "PIN boş olamaz.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                (name.Length == 0 ? _txtName : _txtPin).Focus();
                return;
            }
            // Reuses the record being edited, or creates one when adding.
            var op = _existing ?? new PosOperatorRecord();
            op.DisplayName = name;
            // The code is optional and is stored trimmed, possibly empty.
            op.UserCode = (_txtCode.Text ?? string.Empty).Trim();
            op.Pin = pin;
            op.AllowDesktopLogin = _chkLogin.Checked;
            OperatorRecord = op;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
