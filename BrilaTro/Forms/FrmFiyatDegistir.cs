/*
 * Builds a dialog in code whose one action depends on the mode. Enter or the Bul button turns the
 * typed text into a product: first an exact active barcode match, then the first name-search hit.
 * The labels are then filled in. RunAction then does one of two things: it hands the product to
 * the caller's action, or it parses the typed price into NewPrice, and in both cases it closes
 * with OK. SelectedProduct is the state both steps share. RunAction does nothing while it is null,
 * so no price is accepted without a product.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    /// <summary>
    /// Fiyat gör / Fiyat değiştir: a product is looked up by barcode (or name). In View mode it
    /// can be added to the cart through the caller's action; in Change mode a new price is typed
    /// and the dialog returns OK with SelectedProduct and NewPrice for the caller to save.
    /// </summary>
    public sealed class FrmFiyatDegistir : XtraForm
    {
        public enum PanelMode
        {
            View,
            Change
        }

        /// <summary>
        /// Fixed at construction; it sets the window height, the action button text, whether the
        /// price row shows and which branch RunAction takes.
        /// </summary>
        private readonly PanelMode _mode;
        /// <summary>
        /// May be null; View mode then just closes with OK without calling anything.
        /// </summary>
        private readonly Action<LocalProduct> _selectProductAction;
        private readonly ProductLocalService _products = new ProductLocalService();
        private readonly TextEdit _txtBarcode;
        private readonly TextEdit _txtNewPrice;
        private readonly LabelControl _lblName;
        private readonly LabelControl _lblPrice;
        private readonly SimpleButton _btnAction;

        /// <summary>
        /// Set by every lookup, to null when nothing matches, so a failed search clears an earlier
        /// hit and disables the action.
        /// </summary>
        public LocalProduct SelectedProduct { get; private set; }

        /// <summary>
        /// Only set in Change mode after a valid entry; in View mode it stays 0 even when the
        /// dialog returns OK.
        /// </summary>
        public decimal NewPrice { get; private set; }

        public FrmFiyatDegistir(PanelMode mode, bool isEmbedded, string currentBarcode, Action<LocalProduct> selectProductAction)
        {
            _mode = mode;
            _selectProductAction = selectProductAction;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Text = mode == PanelMode.Change ? "Fiyat Değiştir" : "Fiyat Gör";
            StartPosition = FormStartPosition.CenterParent;
            // With isEmbedded the form has no border or caption bar.
            FormBorderStyle = isEmbedded ? FormBorderStyle.None : FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // The Change layout is 60 pixels taller to make room for the 44-pixel price row.
            ClientSize = new Size(520, mode == PanelMode.Change ? 330 : 270);
            BackColor = Color.FromArgb(245, 246, 248);
            Padding = new Padding(20);
            // KeyPreview lets the form-level Escape handler see keys even while a text box has
            // focus.
            KeyPreview = true;

            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5 };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The fixed 110-pixel column holds the Bul button; the other rows span both columns.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));

            _txtBarcode = new TextEdit { Dock = DockStyle.Fill, Text = currentBarcode ?? string.Empty };
            _txtBarcode.Properties.NullValuePrompt = "Barkod veya ürün adı okutun";
            _txtBarcode.Properties.NullValuePromptShowForEmptyValue = true;
            _txtBarcode.Properties.Appearance.Font = new Font("Segoe UI", 12F);
            _txtBarcode.Properties.Appearance.Options.UseFont = true;
            var btnFind = new SimpleButton { Text = "Bul", Dock = DockStyle.Fill };
            btnFind.Click += (_, __) => FindProduct();

            _lblName = new LabelControl { Dock = DockStyle.Fill, AutoSizeMode = LabelAutoSizeMode.None, Text = "Ürün seçilmedi" };
            _lblName.Appearance.Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold);
            _lblName.Appearance.Options.UseFont = true;
            _lblPrice = new LabelControl { Dock = DockStyle.Fill, AutoSizeMode = LabelAutoSizeMode.None };
            _lblPrice.Appearance.Font = new Font("Segoe UI Semibold", 20F, FontStyle.Bold);
            _lblPrice.Appearance.ForeColor = Color.FromArgb(13, 71, 161);
            _lblPrice.Appearance.Options.UseFont = true;
            _lblPrice.Appearance.Options.UseForeColor = true;

            _txtNewPrice = new TextEdit { Dock = DockStyle.Fill, Visible = mode == PanelMode.Change };
            _txtNewPrice.Properties.NullValuePrompt = "Yeni fiyat";
            _txtNewPrice.Properties.NullValuePromptShowForEmptyValue = true;
            _txtNewPrice.Properties.Appearance.Font = new Font("Segoe UI", 14F);
            _txtNewPrice.Properties.Appearance.Options.UseFont = true;

            // Disabled until FindProduct finds a product.
            _btnAction = new SimpleButton { Dock = DockStyle.Fill, Text = mode == PanelMode.Change ? "Kaydet" : "Sepete Ekle", Enabled = false };
            _btnAction.Appearance.BackColor = Color.FromArgb(16, 185, 129);
            _btnAction.Appearance.ForeColor = Color.White;
            _btnAction.Appearance.Options.UseBackColor = true;
            _btnAction.Appearance.Options.UseForeColor = true;
            _btnAction.Click += (_, __) => RunAction();
            var btnClose = new SimpleButton { Dock = DockStyle.Fill, Text = "Kapat" };
            btnClose.Click += (_, __) => { DialogResult = DialogResult.Cancel; Close(); };

            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
            // In View mode this row has zero height, so the hidden price box takes no space.
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, mode == PanelMode.Change ? 44 : 0));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            table.Controls.Add(_txtBarcode, 0, 0);
            table.Controls.Add(btnFind, 1, 0);
            table.Controls.Add(_lblName, 0, 1);
            table.SetColumnSpan(_lblName, 2);
            table.Controls.Add(_lblPrice, 0, 2);
            table.SetColumnSpan(_lblPrice, 2);
            table.Controls.Add(_txtNewPrice, 0, 3);
            table.SetColumnSpan(_txtNewPrice, 2);
            var buttons = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 48, ColumnCount = 2 };
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            buttons.Controls.Add(btnClose, 0, 0);
            buttons.Controls.Add(_btnAction, 1, 0);

            // The Fill table is added before the Bottom strip; WinForms docks the last-added
            // control first, so the button strip claims the bottom and the table fills what is
            // left.
            Controls.Add(table);
            Controls.Add(buttons);

            // Enter is marked handled so it does not also reach other key handlers.
            _txtBarcode.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; FindProduct(); } };
            _txtNewPrice.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; RunAction(); } };
            KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
            Shown += (_, __) =>
            {
                // A barcode passed in by the caller is looked up once the form is visible.
                if (!string.IsNullOrWhiteSpace(currentBarcode))
                    FindProduct();
                _txtBarcode.Focus();
            };
        }

        private void FindProduct()
        {
            string text = (_txtBarcode.Text ?? string.Empty).Trim();
            // Blank or whitespace input leaves the current selection and labels as they were.
            if (text.Length == 0)
                return;
            // An exact active barcode wins. Otherwise a partial name takes whichever match
            // SearchProducts lists first.
            var p = _products.GetActiveByBarcode(text) ?? _products.SearchProducts(text).FirstOrDefault();
            SelectedProduct = p;
            _btnAction.Enabled = p != null;
            if (p == null)
            {
                _lblName.Text = "Ürün bulunamadı: " + text;
                _lblPrice.Text = string.Empty;
                // Selecting the text lets the next typed or scanned entry replace it.
                _txtBarcode.SelectAll();
                return;
            }
            _lblName.Text = p.Name + (string.IsNullOrWhiteSpace(p.Barcode) ? string.Empty : "  (" + p.Barcode + ")");
            // Both numbers use the current culture: under Turkish culture a price of 1234.5 shows
            // as 1.234,50, and stock of 3.50 shows as 3,5 because "0.##" drops trailing zeros.
            _lblPrice.Text = "₺" + p.Price.ToString("N2") + "   Stok: " + p.StockQuantity.ToString("0.##");
            if (_mode == PanelMode.Change)
            {
                // Prefilled in the current culture, so under Turkish culture 12.5 shows as 12,50.
                // The comma rule in RunAction turns this back into 12.50.
                _txtNewPrice.Text = p.Price.ToString("0.00", CultureInfo.CurrentCulture);
                _txtNewPrice.Focus();
                _txtNewPrice.SelectAll();
            }
        }

        private void RunAction()
        {
            // Needed because Enter in the price box reaches here even while the action button is
            // disabled.
            if (SelectedProduct == null)
                return;
            if (_mode == PanelMode.View)
            {
                _selectProductAction?.Invoke(SelectedProduct);
                // OK here only means the action ran; NewPrice is not set on this path.
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            string text = (_txtNewPrice.Text ?? string.Empty).Trim();
            // A comma is the decimal separator (Turkish entry); dots are then group separators.
            if (text.Contains(","))
                text = text.Replace(".", string.Empty).Replace(',', '.');
            // Invariant culture with only AllowDecimalPoint rejects signs, spaces and group
            // separators. After the comma rewrite, "1.234,5" becomes "1234.5" and parses, while
            // "-5" fails; zero is refused by the second check.
            if (!decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var price) || price <= 0m)
            {
                XtraMessageBox.Show(this, "Geçerli bir fiyat girin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtNewPrice.Focus();
                return;
            }
            // Math.Round on decimal rounds half to even by default, e.g. 2.345 becomes 2.34 and
            // 2.355 becomes 2.36.
            NewPrice = Math.Round(price, 2);
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
