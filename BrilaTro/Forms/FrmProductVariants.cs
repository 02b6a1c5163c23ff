/*
 * Shows and edits the colour/size variants of one product in a grid and saves them as a whole set.
 * The constructor loads the product's active variants into `_rows`, and that list is bound to the
 * grid, so grid edits, added rows and deleted rows all act on the same list. On save, blank rows
 * are dropped and duplicates are rejected within the list. Each barcode is then checked against
 * the database, and only after that is the cleaned list handed to the service in one call. A
 * failure at any step shows a warning and leaves the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    /// <summary>Ürün renk/beden kartlarını düzenler.</summary>
    public sealed class FrmProductVariants : XtraForm
    {
        private readonly long _productId;
        private readonly string _productName;
        /// <summary>
        /// The service both loads the rows in the constructor and writes the final list on save.
        /// </summary>
        private readonly ProductVariantLocalService _svc = new ProductVariantLocalService();
        private DataGridView _grid;
        private BindingSource _bind;
        /// <summary>
        /// This is the list behind the grid binding; the add, delete and save handlers all read and
        /// change it directly.
        /// </summary>
        private List<LocalProductVariant> _rows;

        public FrmProductVariants(long productId, string productName)
        {
            _productId = productId;
            _productName = productName ?? string.Empty;
            Text = "Renk / Beden";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(720, 460);
            LookAndFeel.UseDefaultLookAndFeel = true;

            var header = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(16, 12, 16, 8) };
            var lbl = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                Text = "Renk ve beden — " + _productName,
                Font = new Font("Segoe UI Semibold", 13f, FontStyle.Bold),
                ForeColor = Color.FromArgb(32, 36, 44),
                TextAlign = ContentAlignment.MiddleLeft
            };
            header.Controls.Add(lbl);

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 64 };
            var btnAdd = CreateButton("Satır ekle", bold: false);
            var btnDel = CreateButton("Satır sil", bold: false);
            var btnSave = CreateButton("Kaydet", bold: true);
            var btnClose = CreateButton("Kapat", bold: false);
            btnClose.DialogResult = DialogResult.Cancel;
            btnAdd.Click += (_, __) => AddRow();
            btnDel.Click += (_, __) => DeleteSelected();
            btnSave.Click += BtnSave_Click;
            // The buttons are added in any order because LayoutBottomButtons places each one
            // explicitly; its array order decides left-to-right placement.
            bottom.Controls.Add(btnClose);
            bottom.Controls.Add(btnSave);
            bottom.Controls.Add(btnDel);
            bottom.Controls.Add(btnAdd);
            bottom.Resize += (_, __) => LayoutBottomButtons(btnAdd, btnDel, btnSave, btnClose, bottom);

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoGenerateColumns = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false
            };
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Color", HeaderText = "Renk", Width = 160 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Size", HeaderText = "Beden", Width = 100 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Barcode", HeaderText = "Barkod", Width = 180 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "StockQuantity", HeaderText = "Stok", Width = 90 });

            // Docking is laid out from the last-added control backwards, so header and bottom take
            // their edges first and the Fill grid gets the space between them.
            Controls.Add(_grid);
            Controls.Add(bottom);
            Controls.Add(header);

            _rows = _svc.GetActiveByProduct(_productId);
            // A product with no variants still opens with one empty row to type into; if it is
            // left blank, save drops it.
            if (_rows.Count == 0)
            {
                _rows.Add(new LocalProductVariant { ProductId = _productId, IsActive = 1 });
            }

            _bind = new BindingSource { DataSource = _rows };
            _grid.DataSource = _bind;
            LayoutBottomButtons(btnAdd, btnDel, btnSave, btnClose, bottom);
            FormWorkingAreaFit.Attach(this);
        }

        private void AddRow()
        {
            // Commits a cell that is still being edited into its object before the list changes,
            // so the typed value is not lost when the bindings reset.
            _grid.EndEdit();
            _rows.Add(new LocalProductVariant { ProductId = _productId, IsActive = 1 });
            // A plain List raises no change events, so the binding must be reset for the grid to
            // show the new item.
            _bind.ResetBindings(false);
            _grid.ClearSelection();
            if (_grid.Rows.Count > 0)
            {
                _grid.Rows[_grid.Rows.Count - 1].Selected = true;
            }
        }

        private void DeleteSelected()
        {
            if (_grid.CurrentRow == null || _grid.CurrentRow.Index < 0) return;
            // Grid row index equals list index because the grid shows `_rows` in list order
            // through the binding.
            int idx = _grid.CurrentRow.Index;
            if (idx >= 0 && idx < _rows.Count)
            {
                _rows.RemoveAt(idx);
                _bind.ResetBindings(false);
            }
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            _grid.EndEdit();
            var cleaned = new List<LocalProductVariant>();
            var colorSizeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var barcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // This first pass normalises the rows in place and stops at the first duplicate.
            // Trimmed values are already written back to `_rows` even when it then returns without
            // saving.
            foreach (var row in _rows)
            {
                string c = (row.Color ?? string.Empty).Trim();
                string s = (row.Size ?? string.Empty).Trim();
                // A row with neither colour nor size is treated as blank and is neither validated
                // nor saved, even if it has a barcode or stock.
                if (c.Length == 0 && s.Length == 0)
                {
                    continue;
                }

                row.Color = c.Length == 0 ? null : c;
                row.Size = s.Length == 0 ? null : s;
                var ck = c + "\u0001" + s;
                if (!colorSizeKeys.Add(ck))
                {
                    XtraMessageBox.Show(this, "Aynı renk / beden birden fazla satırda olamaz: " + RetailSectorFeatures.FormatColorSize(c, s), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                string bc = (row.Barcode ?? string.Empty).Trim();
                // An empty barcode is allowed on any number of rows; only non-empty barcodes must
                // be unique, ignoring case.
                if (bc.Length > 0 && !barcodes.Add(bc))
                {
                    XtraMessageBox.Show(this, "Aynı barkod birden fazla varyantta olamaz: " + bc, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                cleaned.Add(row);
            }

            // The second pass runs only after the whole list passed the in-memory checks. It asks
            // the database about each non-empty barcode, passing the product id and the row's Id,
            // and stops at the first one reported in use.
            using (var db = Data.LocalDbContext.CreateOpenConnection())
            {
                foreach (var row in cleaned)
                {
                    string bc = (row.Barcode ?? string.Empty).Trim();
                    if (bc.Length == 0)
                    {
                        continue;
                    }

                    if (ProductVariantLocalService.IsBarcodeInUse(db, bc, _productId, row.Id))
                    {
                        XtraMessageBox.Show(this, "Barkod zaten kullanılıyor: " + bc, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }
            }

            try
            {
                // The cleaned list, without blank rows, goes to the service in a single call. On
                // an exception the dialog stays open with the user's edits intact, so saving can
                // be retried.
                _svc.ReplaceForProduct(_productId, cleaned);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "Kaydedilemedi: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void LayoutBottomButtons(SimpleButton btnAdd, SimpleButton btnDel, SimpleButton btnSave, SimpleButton btnClose, Panel bottom)
        {
            var buttons = new[] { btnAdd, btnDel, btnSave, btnClose };
            int total = 0;
            foreach (var b in buttons) total += b.Width;
            total += 10 * (buttons.Length - 1);
            // The row of buttons is centred but never starts left of 12 px. Example: four 118 px
            // buttons plus three 10 px gaps make 502 px; a 720 px panel gives x = (720-502)/2 =
            // 109. A 64 px panel gives y = (64-40)/2 = 12.
            int x = Math.Max(12, (bottom.ClientSize.Width - total) / 2);
            int y = Math.Max(10, (bottom.ClientSize.Height - btnSave.Height) / 2);
            foreach (var b in buttons)
            {
                b.Location = new Point(x, y);
                x += b.Width + 10;
            }
        }

        private static SimpleButton CreateButton(string text, bool bold)
        {
            var btn = new SimpleButton { Text = text, Size = new Size(118, 40) };
            // The default look and feel is switched off so the Flat style below applies to this
            // button.
            btn.LookAndFeel.UseDefaultLookAndFeel = false;
            btn.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btn.Appearance.Font = new Font(bold ? "Segoe UI Semibold" : "Segoe UI", 11f, bold ? FontStyle.Bold : FontStyle.Regular);
            btn.Appearance.BackColor = Color.White;
            btn.Appearance.BorderColor = Color.FromArgb(210, 214, 222);
            btn.Appearance.ForeColor = Color.FromArgb(40, 44, 52);
            // Each appearance value takes effect only with its matching Use flag set.
            btn.Appearance.Options.UseFont = true;
            btn.Appearance.Options.UseBackColor = true;
            btn.Appearance.Options.UseBorderColor = true;
            btn.Appearance.Options.UseForeColor = true;
            return btn;
        }
    }
}
