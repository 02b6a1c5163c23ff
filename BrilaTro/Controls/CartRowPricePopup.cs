using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace BrilaTro.Controls
{
    /// <summary>
    /// The keypad that opens under a cart cell to change a line's unit price (BindRow) or quantity
    /// (BindQuantity). Save hands the row and the typed amount to OnSaveAction; Cancel and Esc run
    /// OnCancelAction. The first key replaces the shown value; later keys append.
    /// </summary>
    public class CartRowPricePopup : UserControl
    {
        private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
        private readonly Label _lblTitle;
        private readonly Label _lblCaption;
        private readonly TextBox _txtValue;
        private DataGridViewRow _row;
        private bool _replaceOnNext;

        public Action<DataGridViewRow, decimal> OnSaveAction { get; set; }
        public Action OnCancelAction { get; set; }

        public CartRowPricePopup()
        {
            Size = new Size(300, 400);
            BackColor = Color.White;
            BorderStyle = BorderStyle.FixedSingle;
            Padding = new Padding(10);
            Visible = false;

            _lblTitle = new Label { Dock = DockStyle.Top, Height = 26, Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 41, 59), AutoEllipsis = true };
            _lblCaption = new Label { Dock = DockStyle.Top, Height = 20, Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(100, 116, 139) };
            _txtValue = new TextBox { Dock = DockStyle.Top, Font = new Font("Segoe UI", 20f, FontStyle.Bold), TextAlign = HorizontalAlignment.Right };
            _txtValue.KeyPress += (s, e) => { if (!char.IsControl(e.KeyChar)) { e.Handled = true; PressKey(e.KeyChar.ToString()); } };

            var keys = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 5, Padding = new Padding(0, 8, 0, 0) };
            for (int i = 0; i < 3; i++) keys.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            for (int i = 0; i < 5; i++) keys.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));
            foreach (var k in new[] { "7", "8", "9", "4", "5", "6", "1", "2", "3", ",", "0", "⌫" })
                keys.Controls.Add(MakeKey(k, Color.FromArgb(241, 245, 249), Color.FromArgb(30, 41, 59), () => PressKey(k)));
            keys.Controls.Add(MakeKey("İptal", Color.FromArgb(226, 232, 240), Color.FromArgb(51, 65, 85), Cancel));
            var save = MakeKey("Kaydet", Color.FromArgb(22, 163, 74), Color.White, Save);
            keys.Controls.Add(save);
            keys.SetColumnSpan(save, 2);

            Controls.Add(keys);
            Controls.Add(_txtValue);
            Controls.Add(_lblCaption);
            Controls.Add(_lblTitle);
        }

        private static Button MakeKey(string text, Color back, Color fore, Action click)
        {
            var b = new Button
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = new Padding(3),
                FlatStyle = FlatStyle.Flat,
                BackColor = back,
                ForeColor = fore,
                Font = new Font("Segoe UI Semibold", 13f, FontStyle.Bold),
                TabStop = false,
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            b.Click += (s, e) => click();
            return b;
        }

        /// <summary>Opens the popup on the unit price of <paramref name="row"/>.</summary>
        public void BindRow(DataGridViewRow row)
        {
            var cell = row?.Cells["ColPrice"];
            decimal price;
            if (cell?.Tag is decimal tagged) price = tagged;
            else TryParseKeypadAmount(Convert.ToString(cell?.Value), out price);
            Bind(row, "Birim fiyat (₺)", price.ToString("0.00", Tr));
        }

        /// <summary>Opens the popup on the quantity of <paramref name="row"/>, shown as <paramref name="quantityText"/>.</summary>
        public void BindQuantity(DataGridViewRow row, string quantityText, string unit)
        {
            Bind(row, string.IsNullOrWhiteSpace(unit) ? "Miktar" : "Miktar (" + unit.Trim() + ")", quantityText ?? "0");
        }

        private void Bind(DataGridViewRow row, string caption, string value)
        {
            _row = row;
            _lblTitle.Text = row != null && row.DataGridView != null && row.DataGridView.Columns.Contains("ColProduct")
                ? Convert.ToString(row.Cells["ColProduct"].Value) : string.Empty;
            _lblCaption.Text = caption;
            _txtValue.Text = value;
            _txtValue.BackColor = Color.White;
            _replaceOnNext = true;
            _txtValue.Focus();
            _txtValue.SelectAll();
        }

        private void PressKey(string key)
        {
            string text = _replaceOnNext ? string.Empty : _txtValue.Text;
            _replaceOnNext = false;
            if (key == "⌫" || key == "\b")
                text = text.Length > 0 ? text.Substring(0, text.Length - 1) : string.Empty;
            else if (key == "," || key == ".")
            {
                if (text.IndexOf(',') < 0) text = (text.Length == 0 ? "0" : text) + ",";
            }
            else if (key.Length == 1 && char.IsDigit(key[0]))
                text += key;
            _txtValue.BackColor = Color.White;
            _txtValue.Text = text;
            _txtValue.SelectionStart = text.Length;
        }

        private void Save()
        {
            decimal value;
            if (_row == null || !TryParseKeypadAmount(_txtValue.Text, out value))
            {
                _txtValue.BackColor = Color.FromArgb(254, 226, 226);
                return;
            }
            OnSaveAction?.Invoke(_row, value);
        }

        private void Cancel()
        {
            if (OnCancelAction != null) OnCancelAction();
            else Visible = false;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Enter) { Save(); return true; }
            if (keyData == Keys.Escape) { Cancel(); return true; }
            if (keyData == Keys.Back) { PressKey("⌫"); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Reads an amount typed on the keypad or shown in the cart: "₺", "TL" and spaces are
        /// ignored; with both separators the last one is the decimal mark ("1.234,50" and
        /// "1,234.50"); a lone comma or a single dot is the decimal mark; several dots are
        /// thousands separators.
        /// </summary>
        public static bool TryParseKeypadAmount(string text, out decimal value)
        {
            value = 0m;
            if (text == null) return false;
            string s = text.Replace("₺", "").Replace("TL", "").Replace(" ", "").Replace("\u00A0", "").Trim();
            if (s.Length == 0) return false;
            int comma = s.LastIndexOf(','), dot = s.LastIndexOf('.');
            if (comma >= 0 && dot >= 0)
                s = comma > dot ? s.Replace(".", "").Replace(',', '.') : s.Replace(",", "");
            else if (comma >= 0)
            {
                if (s.IndexOf(',') != comma) return false;
                s = s.Replace(',', '.');
            }
            else if (dot >= 0 && s.IndexOf('.') != dot)
                s = s.Replace(".", "");
            return decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
        }
    }
}
