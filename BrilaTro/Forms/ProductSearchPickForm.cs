/*
 * Lets the cashier find products and pick one or more for the cart. The full list given to the
 * constructor is kept, and ApplyFilter rebuilds the shown subset on every edit of the search box
 * and binds it to a read-only multi-select grid. Confirm runs from the button, a double-click or
 * Enter: it gathers the selected rows, falling back to the focused one, stores them in
 * SelectedForCart and closes with OK. Escape or Cancel closes without a selection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using BrilaTro.Models;

namespace BrilaTro.Forms
{
    /// <summary>
    /// Ürün ara: the catalog is filtered by name, code or barcode; the chosen rows are returned
    /// in SelectedForCart with OK.
    /// </summary>
    public sealed class ProductSearchPickForm : XtraForm
    {
        private readonly List<PosProductPickItem> _items;
        private readonly TextEdit _txtSearch;
        private readonly GridControl _grid;
        private readonly GridView _view;
        /// <summary>
        /// The list currently bound to the grid, replaced whole by each ApplyFilter call.
        /// </summary>
        private List<PosProductPickItem> _shown = new List<PosProductPickItem>();

        public List<PosProductPickItem> SelectedForCart { get; private set; }

        public ProductSearchPickForm(List<PosProductPickItem> items, string initialFilter)
        {
            // A null list is treated as an empty catalog.
            _items = items ?? new List<PosProductPickItem>();
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Text = "Ürün Ara";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 600);
            BackColor = Color.FromArgb(245, 246, 248);
            KeyPreview = true;

            var top = new Panel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(12, 10, 12, 6) };
            // The initial filter is set before the change handler is attached. It is applied by
            // the ApplyFilter call at the end of the constructor, once the grid exists.
            _txtSearch = new TextEdit { Dock = DockStyle.Fill, Text = initialFilter ?? string.Empty };
            _txtSearch.Properties.NullValuePrompt = "Ürün adı, kodu veya barkodu";
            _txtSearch.Properties.NullValuePromptShowForEmptyValue = true;
            _txtSearch.Properties.Appearance.Font = new Font("Segoe UI", 12F);
            _txtSearch.Properties.Appearance.Options.UseFont = true;
            _txtSearch.EditValueChanged += (_, __) => ApplyFilter();
            top.Controls.Add(_txtSearch);

            _grid = new GridControl { Dock = DockStyle.Fill };
            _view = new GridView(_grid);
            _grid.MainView = _view;
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.OptionsView.ColumnAutoWidth = true;
            _view.OptionsSelection.MultiSelect = true;
            _view.Columns.AddVisible("Name", "Ürün adı");
            _view.Columns.AddVisible("Code", "Kod");
            _view.Columns.AddVisible("Barcode", "Barkod");
            _view.Columns.AddVisible("Price", "Fiyat");
            _view.Columns.AddVisible("StockQty", "Stok");
            _view.DoubleClick += (_, __) => Confirm();

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(12, 8, 12, 8), FlowDirection = FlowDirection.RightToLeft };
            var btnCancel = new SimpleButton { Text = "İptal", Size = new Size(120, 38) };
            btnCancel.Click += (_, __) => { DialogResult = DialogResult.Cancel; Close(); };
            var btnAdd = new SimpleButton { Text = "Sepete Ekle", Size = new Size(140, 38) };
            btnAdd.Appearance.BackColor = Color.FromArgb(16, 185, 129);
            btnAdd.Appearance.ForeColor = Color.White;
            btnAdd.Appearance.Options.UseBackColor = true;
            btnAdd.Appearance.Options.UseForeColor = true;
            btnAdd.Click += (_, __) => Confirm();
            buttons.Controls.Add(btnCancel);
            buttons.Controls.Add(btnAdd);

            Controls.Add(_grid);
            Controls.Add(buttons);
            Controls.Add(top);
            KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
                else if (e.KeyCode == Keys.Enter) { e.Handled = true; Confirm(); }
            };
            // Selecting the search text on show lets the first keystroke replace the initial
            // filter.
            Shown += (_, __) => { _txtSearch.Focus(); _txtSearch.SelectAll(); };
            ApplyFilter();
        }

        /// <summary>
        /// Case-insensitive substring match under the current culture; a null or empty field never
        /// matches. Example: the query süt matches both Süt 1L and Sütlaç.
        /// </summary>
        private static bool Has(string value, string q) =>
            !string.IsNullOrEmpty(value) && value.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0;

        private void ApplyFilter()
        {
            string q = (_txtSearch.Text ?? string.Empty).Trim();
            // An empty or all-space query shows every item. Otherwise a product is kept when its
            // name, code, main barcode or any alternative barcode contains the query.
            _shown = q.Length == 0
                ? _items.ToList()
                : _items.Where(p => Has(p.Name, q) || Has(p.Code, q) || Has(p.Barcode, q)
                                    || (p.AlternativeBarcodes != null && p.AlternativeBarcodes.Any(b => Has(b, q)))).ToList();
            _grid.DataSource = _shown;
            // RefreshDataSource makes the grid redraw from the newly bound list.
            _grid.RefreshDataSource();
        }

        private void Confirm()
        {
            // Handles below zero do not point at data rows and are skipped. Rows that are not
            // PosProductPickItem are dropped.
            var rows = _view.GetSelectedRows().Where(h => h >= 0).Select(h => _view.GetRow(h) as PosProductPickItem).Where(p => p != null).ToList();
            // With no selected row, the focused row is used. With neither, the form stays open and
            // nothing is returned.
            if (rows.Count == 0 && _view.GetFocusedRow() is PosProductPickItem focused)
                rows.Add(focused);
            if (rows.Count == 0)
                return;
            SelectedForCart = rows;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
