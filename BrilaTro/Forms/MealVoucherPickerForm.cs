/*
 * Lets the cashier split a sale between a meal-voucher company and cash. TryPick loads the active
 * voucher companies, refuses to open when there are none, and otherwise shows this dialog modally
 * over the owner. The dialog lists the companies in a read-only grid, prefills the voucher amount
 * with the full sale total and redraws the cash remainder on every edit. Confirm runs from the OK
 * button or the Enter key: it checks the focused company and the amount, builds Result and closes
 * with OK. TryPick hands Result back only for that outcome.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    /// <summary>
    /// Yemek çeki: the voucher company and the amount paid by voucher are picked; what the voucher
    /// does not cover is left as a cash remainder.
    /// </summary>
    public sealed class MealVoucherPickerForm : XtraForm
    {
        /// <summary>
        /// Fixed for the dialog's life; every remainder and the upper bound in Confirm are measured
        /// against it.
        /// </summary>
        private readonly decimal _saleTotal;
        private readonly GridControl _grid;
        private readonly GridView _view;
        private readonly TextEdit _txtAmount;
        private readonly LabelControl _lblRemainder;

        /// <summary>
        /// Null until Confirm succeeds; TryPick also treats a null Result after OK as a cancel.
        /// </summary>
        public MealVoucherPickerResult Result { get; private set; }

        private MealVoucherPickerForm(List<LocalMealVoucherOrganization> organizations, decimal saleTotal)
        {
            _saleTotal = saleTotal;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Text = "Yemek Çeki";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(520, 460);
            BackColor = Color.FromArgb(245, 246, 248);
            Padding = new Padding(16);
            // KeyPreview routes Escape and Enter to the form's KeyDown handler even while the
            // amount box has focus.
            KeyPreview = true;

            var lblTotal = new LabelControl { Dock = DockStyle.Top, Height = 34, AutoSizeMode = LabelAutoSizeMode.None, Text = "Sepet toplamı: ₺" + saleTotal.ToString("N2") };
            lblTotal.Appearance.Font = new Font("Segoe UI Semibold", 13F, FontStyle.Bold);
            lblTotal.Appearance.Options.UseFont = true;

            // The grid shows the list passed in. With editing off, a row can only be focused, and
            // Confirm takes the focused row as the chosen company.
            _grid = new GridControl { Dock = DockStyle.Fill, DataSource = organizations };
            _view = new GridView(_grid);
            _grid.MainView = _view;
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.OptionsView.ColumnAutoWidth = true;
            _view.Columns.AddVisible("OrganizationName", "Yemek çeki firması");
            _view.Columns.AddVisible("Code", "Kod");

            var amountRow = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 70, ColumnCount = 2, RowCount = 2 };
            amountRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            amountRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Prefilled with the whole total formatted in the current culture. In a culture with
            // comma decimals this shows e.g. 250,00, which TryReadAmount turns back into 250.00.
            _txtAmount = new TextEdit { Dock = DockStyle.Fill, Text = saleTotal.ToString("0.00", CultureInfo.CurrentCulture) };
            // Each edit recomputes the remainder label, including partial text that does not
            // parse.
            _txtAmount.EditValueChanged += (_, __) => UpdateRemainder();
            _lblRemainder = new LabelControl { Dock = DockStyle.Fill };
            amountRow.Controls.Add(new LabelControl { Text = "Yemek çeki tutarı:", Dock = DockStyle.Fill }, 0, 0);
            amountRow.Controls.Add(_txtAmount, 1, 0);
            amountRow.Controls.Add(_lblRemainder, 1, 1);

            var buttons = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 46, ColumnCount = 2 };
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            var btnCancel = new SimpleButton { Dock = DockStyle.Fill, Text = "İptal" };
            btnCancel.Click += (_, __) => { DialogResult = DialogResult.Cancel; Close(); };
            var btnOk = new SimpleButton { Dock = DockStyle.Fill, Text = "Onayla" };
            btnOk.Appearance.BackColor = Color.FromArgb(16, 185, 129);
            btnOk.Appearance.ForeColor = Color.White;
            btnOk.Appearance.Options.UseBackColor = true;
            btnOk.Appearance.Options.UseForeColor = true;
            btnOk.Click += (_, __) => Confirm();
            buttons.Controls.Add(btnCancel, 0, 0);
            buttons.Controls.Add(btnOk, 1, 0);

            // The Fill grid is added first and so laid out last: the top label and the two bottom
            // rows dock first, and the grid takes the space they leave.
            Controls.Add(_grid);
            Controls.Add(amountRow);
            Controls.Add(buttons);
            Controls.Add(lblTotal);
            KeyDown += (_, e) =>
            {
                // Escape cancels without a result. Enter is marked handled before Confirm, so the
                // focused control does not also process the key.
                if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
                else if (e.KeyCode == Keys.Enter) { e.Handled = true; Confirm(); }
            };
            // Fills the remainder label once, because the prefill text was set before the change
            // handler was attached.
            UpdateRemainder();
        }

        /// <summary>
        /// Accepts either decimal style. When the text has a comma, dots are read as thousands
        /// separators and dropped, and the comma becomes the decimal point; otherwise a dot is the
        /// decimal point. Example: 1.234,50 becomes 1234.50, and 12.50 stays 12.50. Only a decimal
        /// point is allowed, so a sign or any other character makes the parse fail.
        /// </summary>
        private bool TryReadAmount(out decimal amount)
        {
            string text = (_txtAmount.Text ?? string.Empty).Trim();
            if (text.Contains(","))
                text = text.Replace(".", string.Empty).Replace(',', '.');
            return decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount);
        }

        /// <summary>
        /// Shows the cash left after the voucher, floored at zero. With a total of 100, typing 60
        /// shows 40.00 and typing 120 shows 0.00; text that does not parse shows an error text
        /// instead.
        /// </summary>
        private void UpdateRemainder()
        {
            _lblRemainder.Text = TryReadAmount(out var amount)
                ? "Nakit kalan: ₺" + Math.Max(0m, _saleTotal - amount).ToString("N2")
                : "Geçersiz tutar";
        }

        private void Confirm()
        {
            var org = _view.GetFocusedRow() as LocalMealVoucherOrganization;
            if (org == null)
            {
                XtraMessageBox.Show(this, "Yemek çeki firması seçin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The voucher must be above zero and no more than the total. With a total of 100, both
            // 0 and 100.01 are refused, while 100 is accepted and leaves no cash.
            if (!TryReadAmount(out var amount) || amount <= 0m || amount > _saleTotal)
            {
                XtraMessageBox.Show(this, "Yemek çeki tutarı 0'dan büyük ve sepet toplamından küçük veya eşit olmalıdır.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Rounded to two places only after the check. Math.Round's default rounds halves to
            // even, so 10.125 becomes 10.12.
            amount = Math.Round(amount, 2);
            // CashRemainder is derived from the rounded amount, so MealAmount plus CashRemainder
            // equals SaleTotal.
            Result = new MealVoucherPickerResult
            {
                Organization = org,
                MealAmount = amount,
                CashRemainder = _saleTotal - amount,
                SaleTotal = _saleTotal
            };
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// False with a message when no voucher company is defined; false with no message when
        /// the user cancels.
        /// </summary>
        public static bool TryPick(IWin32Window owner, decimal saleTotal, out MealVoucherPickerResult result, out string message)
        {
            result = null;
            message = null;
            // With no active company the dialog is never opened, and the message tells the caller
            // why.
            var organizations = PosMealVoucherSyncService.GetActiveOrganizations();
            if (organizations.Count == 0)
            {
                message = "Tanımlı yemek çeki firması yok. Yemek çeki firmaları bulut bağlantısıyla eşitlenir.";
                return false;
            }
            // The using block disposes the dialog after it closes; Result is read before that
            // happens.
            using (var dlg = new MealVoucherPickerForm(organizations, saleTotal))
            {
                if (dlg.ShowDialog(owner) != DialogResult.OK || dlg.Result == null)
                    return false;
                result = dlg.Result;
                return true;
            }
        }
    }
}
