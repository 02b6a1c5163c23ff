/*
 * A modal DevExpress dialog that either creates a customer or edits the one passed to its
 * constructor. The constructor builds every control first and then copies the existing record into
 * the editors. Some editors are locked for reserved or cloud-linked customers. On save, the raw
 * editor text goes to CustomerService for an insert or an update. The result is exposed through
 * SavedCustomer together with DialogResult.OK, while any exception is shown as a warning and
 * leaves the dialog open. The file also declares a plain snapshot type with no behaviour.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using BrilaTro.Forms;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    /// <summary>
    /// Mutable bag of public fields with no logic of its own. It records an action button's
    /// visibility, parent, bounds, text and icon, a search box's bounds, overlap and inset
    /// measurements, the form's client size and the device DPI.
    /// </summary>
    internal sealed class CustomersFormActionRowSnapshot
    {
        public bool ButtonVisible;
        public bool ButtonEnabled;
        public string ButtonParent;
        public Point ButtonLocation;
        public Size ButtonSize;
        public Point SearchLocation;
        public Size SearchSize;
        public bool SearchOverlapsButton;
        public bool OverlapsHeaderText;
        public bool ButtonInsideHeader;
        public int RightInset;

        public string ButtonText;
        public bool HasIcon;
        public Size FormClientSize;
        public int DeviceDpi;
    }

    public sealed class CustomerEditForm : XtraForm
    {
        /// <summary>
        /// Null means create mode. It decides the window and header text, whether LoadExisting
        /// fills anything, and whether saving calls insert or update.
        /// </summary>
        private readonly Customer _existing;
        private readonly CustomerService _service = new CustomerService();

        private TextEdit _txtCariKodu;
        private TextEdit _txtFullName;
        private TextEdit _txtPhone;
        private TextEdit _txtEmail;
        private MemoEdit _txtAddress;
        private SimpleButton _btnSave;
        private SimpleButton _btnCancel;

        /// <summary>
        /// Assigned only after the service call returns without throwing. It stays null when the
        /// dialog is cancelled or every save attempt fails, so callers should read it only after
        /// DialogResult.OK.
        /// </summary>
        public Customer SavedCustomer { get; private set; }

        /// <summary>
        /// InitializeUi must run before LoadExisting, because LoadExisting writes into and locks
        /// editors that only exist once InitializeUi has created them.
        /// </summary>
        public CustomerEditForm(Customer existing = null)
        {
            _existing = existing;
            InitializeUi();
            LoadExisting();
        }

        private void InitializeUi()
        {
            // Dpi scaling against a 96 DPI baseline resizes the fixed pixel sizes below. At 144
            // DPI the factor is 1.5, so the 520x470 client area becomes 780x705.
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new System.Drawing.Size(520, 470);
            Text = _existing == null ? "Yeni Müşteri" : "Müşteri Düzenle";
            BackColor = Color.FromArgb(245, 246, 248);

            Padding = new Padding(20);

            var lblTitle = new LabelControl
            {
                Text = _existing == null ? "Yeni müşteri kaydı" : "Müşteri bilgilerini güncelle",
                AutoSizeMode = LabelAutoSizeMode.None,
                Dock = DockStyle.Top,
                Height = 32
            };
            lblTitle.Appearance.Font = new Font("Segoe UI Semibold", 14F, FontStyle.Bold);
            lblTitle.Appearance.ForeColor = Color.FromArgb(31, 41, 55);
            lblTitle.Appearance.Options.UseFont = true;
            lblTitle.Appearance.Options.UseForeColor = true;

            var lblHint = new LabelControl
            {
                Text = "Cari kodu boş bırakılırsa CR00001 formatında otomatik üretilir.",
                AutoSizeMode = LabelAutoSizeMode.None,
                Dock = DockStyle.Top,
                Height = 22
            };
            lblHint.Appearance.Font = new Font("Segoe UI", 9F);
            lblHint.Appearance.ForeColor = Color.FromArgb(75, 85, 99);
            lblHint.Appearance.Options.UseFont = true;
            lblHint.Appearance.Options.UseForeColor = true;

            // Single-column grid of ten rows that alternate caption and editor. AddField places
            // the controls and the RowStyles below give the heights, both by the same row indexes.
            var form = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 10,
                Padding = new Padding(0, 12, 0, 8)
            };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            _txtCariKodu = CreateTextEdit();
            _txtCariKodu.Properties.NullValuePrompt = "Boş bırakılırsa otomatik (CR00001)";
            _txtCariKodu.Properties.NullValuePromptShowForEmptyValue = true;

            _txtFullName = CreateTextEdit();
            _txtPhone = CreateTextEdit();
            _txtEmail = CreateTextEdit();

            _txtAddress = new MemoEdit { Dock = DockStyle.Fill };
            _txtAddress.Properties.NullValuePrompt = "Adres";
            _txtAddress.Properties.NullValuePromptShowForEmptyValue = true;

            AddField(form, "Cari Kodu", _txtCariKodu, 0, 1);
            AddField(form, "Ad Soyad / Cari Adı *", _txtFullName, 2, 3);
            AddField(form, "Telefon", _txtPhone, 4, 5);
            AddField(form, "E-Posta", _txtEmail, 6, 7);
            AddField(form, "Adres", _txtAddress, 8, 9);

            // Row styles are matched to rows by position, so this sequence must stay in step with
            // the row numbers passed to AddField. Caption rows get 22 pixels and editor rows 32.
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            // The last row, holding the address memo, takes all remaining height. After 4 x 22 + 4
            // x 32 + 22 = 238 pixels plus the table padding, the memo gets whatever the filled
            // area has left.
            form.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var buttons = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 48,
                ColumnCount = 2,
                RowCount = 1
            };
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            _btnCancel = new SimpleButton { Dock = DockStyle.Fill, Text = "İptal" };
            _btnCancel.Appearance.BackColor = Color.FromArgb(229, 231, 235);
            _btnCancel.Appearance.ForeColor = Color.FromArgb(31, 41, 55);
            _btnCancel.Appearance.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
            _btnCancel.Appearance.Options.UseBackColor = true;
            _btnCancel.Appearance.Options.UseForeColor = true;
            _btnCancel.Appearance.Options.UseFont = true;
            // Setting DialogResult before Close lets a caller using ShowDialog tell cancellation
            // apart from a successful save.
            _btnCancel.Click += (_, __) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            _btnSave = new SimpleButton { Dock = DockStyle.Fill, Text = "Kaydet" };
            _btnSave.Appearance.BackColor = Color.FromArgb(16, 185, 129);
            _btnSave.Appearance.ForeColor = Color.White;
            _btnSave.Appearance.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
            _btnSave.Appearance.Options.UseBackColor = true;
            _btnSave.Appearance.Options.UseForeColor = true;
            _btnSave.Appearance.Options.UseFont = true;
            _btnSave.Click += BtnSave_Click;

            // The two 50 percent columns put Cancel on the left and Save on the right. The inner
            // margins leave a 16 pixel gap between them.
            buttons.Controls.Add(_btnCancel, 0, 0);
            buttons.Controls.Add(_btnSave, 1, 0);
            _btnCancel.Margin = new Padding(0, 0, 8, 0);
            _btnSave.Margin = new Padding(8, 0, 0, 0);

            // Docking is laid out from the last-added control backward. The title takes the top
            // edge first, the hint sits under it, the button row takes the bottom, and the fill
            // table gets what is left, so changing this order rearranges the dialog.
            Controls.Add(form);
            Controls.Add(buttons);
            Controls.Add(lblHint);
            Controls.Add(lblTitle);

            // Enter runs the same handler as clicking Save, and Escape runs the Cancel button.
            AcceptButton = _btnSave;
            CancelButton = _btnCancel;
        }

        /// <summary>
        /// Puts a bold caption in labelRow and the editor, stretched to fill, in editorRow of the
        /// single column. Callers pass consecutive row pairs.
        /// </summary>
        private static void AddField(TableLayoutPanel panel, string caption, Control editor, int labelRow, int editorRow)
        {
            var lbl = new LabelControl
            {
                Text = caption,
                Dock = DockStyle.Fill
            };
            lbl.Appearance.Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold);
            lbl.Appearance.ForeColor = Color.FromArgb(55, 65, 81);
            lbl.Appearance.Options.UseFont = true;
            lbl.Appearance.Options.UseForeColor = true;

            editor.Dock = DockStyle.Fill;
            panel.Controls.Add(lbl, 0, labelRow);
            panel.Controls.Add(editor, 0, editorRow);
        }

        /// <summary>
        /// Shared factory so all single-line editors use the same 10 point font. Per-field settings
        /// such as prompts are applied by the caller afterwards.
        /// </summary>
        private static TextEdit CreateTextEdit()
        {
            var t = new TextEdit();
            t.Properties.Appearance.Font = new Font("Segoe UI", 10F);
            t.Properties.Appearance.Options.UseFont = true;
            return t;
        }

        /// <summary>
        /// Copies the record's fields into the editors, turning null values into empty strings. It
        /// then locks editors according to the kind of customer.
        /// </summary>
        private void LoadExisting()
        {
            if (_existing == null)
                return;

            _txtCariKodu.Text = _existing.CariKodu ?? string.Empty;
            _txtFullName.Text = _existing.FullName ?? string.Empty;
            _txtPhone.Text = _existing.Phone ?? string.Empty;
            _txtEmail.Text = _existing.Email ?? string.Empty;
            _txtAddress.Text = _existing.Address ?? string.Empty;

            // For the reserved cash customer both the code and the name are locked. The early
            // return skips the cloud check, which would only lock the code again.
            if (CustomerService.IsReservedCashCustomer(_existing))
            {
                _txtCariKodu.ReadOnly = true;
                _txtFullName.ReadOnly = true;
                return;
            }

            // A non-blank cloud identifier locks only the code. Name, phone, e-mail and address
            // stay editable.
            if (!string.IsNullOrWhiteSpace(_existing.CloudCariId))
                _txtCariKodu.ReadOnly = true;
        }

        /// <summary>
        /// Passes the editor text to the service as typed; the form itself does no trimming or
        /// checks. Any exception from the service is shown and the dialog stays open with the
        /// entries intact, so the user can correct them and try again.
        /// </summary>
        private void BtnSave_Click(object sender, EventArgs e)
        {
            try
            {
                if (_existing == null)
                {
                    // In both service calls the code is the last argument, after the address,
                    // unlike the order of the fields on screen.
                    SavedCustomer = _service.InsertLocalCustomer(
                        _txtFullName.Text,
                        _txtPhone.Text,
                        _txtEmail.Text,
                        _txtAddress.Text,
                        _txtCariKodu.Text);
                }
                else
                {
                    // Updates are keyed by the original record's Id, so the code typed here is
                    // passed as data rather than used to find the row.
                    SavedCustomer = _service.UpdateLocalCustomer(
                        _existing.Id,
                        _txtFullName.Text,
                        _txtPhone.Text,
                        _txtEmail.Text,
                        _txtAddress.Text,
                        _txtCariKodu.Text);
                }

                // Reached only when the service call did not throw, so OK always comes with
                // SavedCustomer set from that call.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // Shows only the exception message, titled with the window caption, which reads
                // differently in create and edit mode.
                XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
