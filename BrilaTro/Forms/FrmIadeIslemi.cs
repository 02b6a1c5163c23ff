/*
 * Records returns against saved sales through PosReturnService. A search lists sales in the chosen
 * date range. Focusing one loads its detail into LineRow wrappers and creates a new idempotency
 * key. The user sets a ReturnQty per line, by typing or with "Tümünü İade". SaveReturn sends the
 * lines above zero with that key. On success it passes the stock increases to the caller's
 * callback, then searches again and reloads the sale so the updated returned amounts show.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    /// <summary>
    /// İade işlemi: a saved sale is found, the lines and quantities to return are set, and the
    /// return is saved through PosReturnService. The stock increases go to the caller's callback.
    /// </summary>
    public sealed class FrmIadeIslemi : XtraForm
    {
        /// <summary>
        /// Exposes the sale line's values as properties so the grid columns bind by name. ReturnQty
        /// is the only value this form sets, starting at 0.
        /// </summary>
        private sealed class LineRow
        {
            public PosReturnService.SaleLineDetail Line;
            public string ProductName => Line.ProductName;
            public decimal SoldQty => Line.SoldQty;
            public decimal AlreadyReturnedQty => Line.AlreadyReturnedQty;
            public decimal ReturnableQty => Line.ReturnableQty;
            public decimal UnitPrice => Line.UnitPrice;
            /// <summary>
            /// Only lines above zero are sent by SaveReturn; this form sets no upper limit against
            /// ReturnableQty itself.
            /// </summary>
            public decimal ReturnQty { get; set; }
        }

        private readonly PosReturnService _service = new PosReturnService();
        /// <summary>
        /// Receives the product id and quantity pairs from a successful result; it may be null,
        /// which the invoke checks.
        /// </summary>
        private readonly Action<List<(long LocalProductId, decimal Quantity)>> _onStockIncreased;
        private readonly string _operatorName;
        private readonly string _operatorCloudId;
        private readonly DateTimePicker _dtStart;
        private readonly DateTimePicker _dtEnd;
        private readonly TextEdit _txtSearch;
        private readonly GridControl _gridSales;
        private readonly GridView _viewSales;
        private readonly GridControl _gridLines;
        private readonly GridView _viewLines;
        private readonly TextEdit _txtQty;
        private readonly TextEdit _txtReason;
        private readonly LabelControl _lblSale;
        private List<LineRow> _lines = new List<LineRow>();
        /// <summary>
        /// Null means no sale is selected; SaveReturn refuses to run then.
        /// </summary>
        private PosReturnService.SaleDetail _detail;
        /// <summary>
        /// Set anew on every LoadSelectedSale. After a failed save it is left as is, so pressing
        /// save again sends the same key.
        /// </summary>
        private string _idempotencyKey;

        public FrmIadeIslemi(Action<List<(long LocalProductId, decimal Quantity)>> onStockIncreased, string operatorName, string operatorCloudId)
        {
            _onStockIncreased = onStockIncreased;
            _operatorName = operatorName;
            _operatorCloudId = operatorCloudId;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Text = "İade İşlemi";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1100, 680);
            BackColor = Color.FromArgb(245, 246, 248);
            KeyPreview = true;
            KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(10, 10, 10, 4), WrapContents = false };
            // The default range is the last 30 days up to today.
            _dtStart = new DateTimePicker { Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-30) };
            _dtEnd = new DateTimePicker { Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            _txtSearch = new TextEdit { Width = 300 };
            _txtSearch.Properties.NullValuePrompt = "Fiş no, müşteri veya tutar";
            _txtSearch.Properties.NullValuePromptShowForEmptyValue = true;
            // Enter runs the search; Handled keeps the key from going further.
            _txtSearch.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; SearchSales(); } };
            var btnSearch = MakeButton("Ara", Color.FromArgb(25, 118, 210), SearchSales);
            top.Controls.AddRange(new Control[] { new Label { Text = "Tarih:", AutoSize = true, Margin = new Padding(0, 8, 4, 0) }, _dtStart, _dtEnd, _txtSearch, btnSearch });

            _gridSales = new GridControl { Dock = DockStyle.Top, Height = 240 };
            _viewSales = new GridView(_gridSales);
            _gridSales.MainView = _viewSales;
            _viewSales.OptionsBehavior.Editable = false;
            _viewSales.OptionsView.ShowGroupPanel = false;
            _viewSales.OptionsView.ColumnAutoWidth = true;
            _viewSales.Columns.AddVisible("LocalDocumentNo", "Fiş No");
            _viewSales.Columns.AddVisible("SaleDate", "Tarih");
            _viewSales.Columns.AddVisible("PaymentType", "Ödeme");
            _viewSales.Columns.AddVisible("CustomerName", "Müşteri");
            _viewSales.Columns.AddVisible("NetTotal", "Tutar");
            _viewSales.Columns.AddVisible("ReturnStatusLabel", "İade Durumu");
            // Focusing another sale reloads its lines, discarding quantities entered for the
            // previous one.
            _viewSales.FocusedRowChanged += (_, __) => LoadSelectedSale();

            _lblSale = new LabelControl { Dock = DockStyle.Top, Height = 30, AutoSizeMode = LabelAutoSizeMode.None, Padding = new Padding(10, 6, 0, 0) };
            _lblSale.Appearance.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
            _lblSale.Appearance.Options.UseFont = true;

            _gridLines = new GridControl { Dock = DockStyle.Fill };
            _viewLines = new GridView(_gridLines);
            _gridLines.MainView = _viewLines;
            _viewLines.OptionsBehavior.Editable = false;
            _viewLines.OptionsView.ShowGroupPanel = false;
            _viewLines.OptionsView.ColumnAutoWidth = true;
            _viewLines.Columns.AddVisible("ProductName", "Ürün");
            _viewLines.Columns.AddVisible("SoldQty", "Satılan");
            _viewLines.Columns.AddVisible("AlreadyReturnedQty", "İade Edilen");
            _viewLines.Columns.AddVisible("ReturnableQty", "İade Edilebilir");
            _viewLines.Columns.AddVisible("UnitPrice", "Birim Fiyat");
            _viewLines.Columns.AddVisible("ReturnQty", "İade Miktarı");

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(10, 8, 10, 8), WrapContents = false };
            _txtQty = new TextEdit { Width = 90 };
            _txtQty.Properties.NullValuePrompt = "Miktar";
            _txtQty.Properties.NullValuePromptShowForEmptyValue = true;
            _txtReason = new TextEdit { Width = 260 };
            _txtReason.Properties.NullValuePrompt = "İade nedeni";
            _txtReason.Properties.NullValuePromptShowForEmptyValue = true;
            bottom.Controls.AddRange(new Control[]
            {
                _txtQty,
                MakeButton("Miktarı Uygula", Color.FromArgb(55, 65, 81), SetQuantityOnFocusedLine),
                MakeButton("Tümünü İade", Color.FromArgb(55, 65, 81), () => { foreach (var l in _lines) l.ReturnQty = l.ReturnableQty; _gridLines.RefreshDataSource(); }),
                _txtReason,
                MakeButton("İadeyi Kaydet", Color.FromArgb(220, 38, 38), SaveReturn),
                MakeButton("Kapat", Color.FromArgb(107, 114, 128), Close)
            });

            // Docking runs from the last-added control: top, then bottom, then the sales grid
            // under top, then the label under the sales grid, and the lines grid fills the rest.
            Controls.Add(_gridLines);
            Controls.Add(_lblSale);
            Controls.Add(_gridSales);
            Controls.Add(bottom);
            Controls.Add(top);
            // The first search runs on Shown, when the form is visible, and focus then goes to the
            // search box.
            Shown += (_, __) => { SearchSales(); _txtSearch.Focus(); };
        }

        private static SimpleButton MakeButton(string text, Color back, Action onClick)
        {
            var b = new SimpleButton { Text = text, Size = new Size(130, 36) };
            b.Appearance.BackColor = back;
            b.Appearance.ForeColor = Color.White;
            b.Appearance.Options.UseBackColor = true;
            b.Appearance.Options.UseForeColor = true;
            b.Click += (_, __) => onClick();
            return b;
        }

        private void SearchSales()
        {
            var filter = new PosReturnService.SaleSearchFilter
            {
                Start = _dtStart.Value.Date,
                End = _dtEnd.Value.Date.AddDays(1).AddSeconds(-1),
                SearchText = _txtSearch.Text,
                ReturnStatus = PosReturnService.ReturnStatusFilter.All,
                Limit = 200
            };
            _gridSales.DataSource = _service.SearchSales(filter);
            _gridSales.RefreshDataSource();
            // Loads the focused sale from the new results, or clears the lines when nothing is
            // found.
            LoadSelectedSale();
        }

        private void LoadSelectedSale()
        {
            var item = _viewSales.GetFocusedRow() as PosReturnService.SaleListItem;
            _detail = item == null ? null : _service.GetSaleDetail(item.LocalSaleId);
            // A fresh key per loaded sale, so two different returns never share one.
            _idempotencyKey = Guid.NewGuid().ToString("N");
            _lines = _detail == null ? new List<LineRow>() : _detail.Lines.Select(l => new LineRow { Line = l }).ToList();
            _gridLines.DataSource = _lines;
            _gridLines.RefreshDataSource();
            _lblSale.Text = _detail == null
                ? "Satış seçilmedi"
                : "Fiş " + _detail.LocalDocumentNo + "  ·  " + _detail.SaleDate + "  ·  ₺" + _detail.NetTotal.ToString("N2") +
                  "  ·  " + _detail.PreviousReturnSummary;
        }

        private void SetQuantityOnFocusedLine()
        {
            var row = _viewLines.GetFocusedRow() as LineRow;
            if (row == null)
                return;
            // A comma becomes a dot so "1,5" and "1.5" both parse as 1.5 with the invariant
            // culture; zero is accepted and clears the line, negatives are rejected.
            string text = (_txtQty.Text ?? string.Empty).Trim().Replace(',', '.');
            if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var qty) || qty < 0m)
            {
                XtraMessageBox.Show(this, "Geçerli bir miktar girin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            row.ReturnQty = qty;
            _gridLines.RefreshDataSource();
        }

        private void SaveReturn()
        {
            if (_detail == null)
            {
                XtraMessageBox.Show(this, "Önce bir satış seçin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var result = _service.CompleteReturn(new PosReturnService.CompleteReturnRequest
            {
                OriginalLocalSaleId = _detail.LocalSaleId,
                Reason = _txtReason.Text,
                Lines = _lines.Where(l => l.ReturnQty > 0m)
                    .Select(l => new PosReturnService.ReturnLineRequest { LocalLineId = l.Line.LocalLineId, Quantity = l.ReturnQty })
                    .ToList(),
                CashierName = _operatorName,
                PersonnelCloudId = _operatorCloudId,
                IdempotencyKey = _idempotencyKey
            });
            // On failure the error is shown and lines, quantities and key stay as they are.
            if (!result.Ok)
            {
                XtraMessageBox.Show(this, result.Error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Stock is reported to the caller only after the service confirms the return.
            _onStockIncreased?.Invoke(result.StockIncreases);
            _txtQty.Text = string.Empty;
            _txtReason.Text = string.Empty;
            XtraMessageBox.Show(this, "İade kaydedildi." + Environment.NewLine + "Belge No: " + result.LocalDocumentNo +
                                      Environment.NewLine + "İade tutarı: ₺" + result.NetTotal.ToString("N2"),
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The focused row handle is a position, so after the new search the same position is
            // refocused, which may hold a different sale if the results changed.
            int focused = _viewSales.FocusedRowHandle;
            SearchSales();
            if (focused >= 0 && focused < _viewSales.RowCount)
                _viewSales.FocusedRowHandle = focused;
            // Called explicitly because refocusing the same handle may raise no focus change; this
            // reloads the returned amounts and makes a new key.
            LoadSelectedSale();
        }
    }
}
