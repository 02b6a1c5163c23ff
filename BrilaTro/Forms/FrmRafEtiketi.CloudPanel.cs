/*
 * Builds a tab that lists price-changed shelf labels waiting in the cloud, lets the user search,
 * tick and preview them, and offers buttons to print them or move them to the manual queue.
 * LoadCloudPendingLabelsAsync fetches the pending labels into _allCloudPending. ApplyCloudFilter
 * copies the rows that match the search box into _cloudPendingList, which is the list the grid is
 * bound to. Focusing or clicking a row calls SetCloudPreviewFromFocusedRow, which turns that row
 * into _cloudPreviewItem and refreshes the shared preview. BuildCloudPendingPanel must run before
 * any load or filter can show anything, because it creates the grid, view and labels that those
 * methods update.
 */
using System;
using System.Linq;
using FastReport;
using FastReport.Export.Pdf;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using BrilaTro.Models;
using BrilaTro.Services;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using DevExpress.XtraTab;
using DevExpress.Utils;

namespace BrilaTro.Forms
{
    public sealed partial class FrmRafEtiketi : XtraForm
    {
        /// <summary>
        /// Fills the given tab page with three parts: a toolbar docked to the top, a status bar
        /// docked to the bottom and a grid filling the rest. Every control that later code updates
        /// is kept in a field, so the load, filter and summary methods can reach it after this
        /// method returns.
        /// </summary>
        private void BuildCloudPendingPanel(XtraTabPage page)
        {
            var toolbarPanel = new PanelControl { Dock = DockStyle.Top, Height = 44, BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder };
            toolbarPanel.Appearance.BackColor = System.Drawing.Color.White;
            toolbarPanel.Appearance.Options.UseBackColor = true;

            _lblCloudBadge = new LabelControl { Text = "Bekleyen Etiket: 0 adet", Location = new System.Drawing.Point(12, 12) };
            _lblCloudBadge.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 9.5f, System.Drawing.FontStyle.Bold);
            _lblCloudBadge.Appearance.ForeColor = System.Drawing.Color.FromArgb(30, 41, 59);
            _lblCloudBadge.Appearance.Options.UseFont = true;
            _lblCloudBadge.Appearance.Options.UseForeColor = true;

            _lblCloudSignalR = new LabelControl { Text = "● Canlı Senkron", Location = new System.Drawing.Point(180, 13) };
            _lblCloudSignalR.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 8.5f, System.Drawing.FontStyle.Bold);
            _lblCloudSignalR.Appearance.ForeColor = System.Drawing.Color.FromArgb(22, 163, 74);
            _lblCloudSignalR.Appearance.Options.UseFont = true;
            _lblCloudSignalR.Appearance.Options.UseForeColor = true;
            _lblCloudSignalR.ToolTip = "SignalR bulut fiyat farkı dinleyicisi devrede.";

            _txtCloudSearch = new TextEdit { Location = new System.Drawing.Point(295, 8), Size = new System.Drawing.Size(180, 26) };
            _txtCloudSearch.Properties.NullValuePrompt = "Bulut listesinde ara...";
            _txtCloudSearch.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 9f);

            // Debounce: each edit restarts the 250 ms timer, so the filter runs once the user
            // pauses typing rather than on every keystroke. The Tick handler stops the timer
            // first, so one pause gives exactly one filter pass and not a repeat every 250 ms.
            _cloudSearchDebounceTimer = new System.Windows.Forms.Timer { Interval = 250 };
            _cloudSearchDebounceTimer.Tick += (s, e) => { _cloudSearchDebounceTimer.Stop(); ApplyCloudFilter(); };
            _txtCloudSearch.EditValueChanged += (s, e) => { _cloudSearchDebounceTimer.Stop(); _cloudSearchDebounceTimer.Start(); };

            _btnCloudRefresh = new SimpleButton { Text = "🔄 Yenile", Location = new System.Drawing.Point(482, 8), Size = new System.Drawing.Size(82, 26), Cursor = System.Windows.Forms.Cursors.Hand };
            _btnCloudRefresh.Appearance.Font = new System.Drawing.Font("Segoe UI", 9f);
            // Passes false so that a manual refresh shows the loading text and an error message
            // box, unlike silent loads.
            _btnCloudRefresh.Click += async (s, e) => { await LoadCloudPendingLabelsAsync(false); };

            _btnCloudSelectAll = new SimpleButton { Text = "☑ Tümünü Seç", Location = new System.Drawing.Point(570, 8), Size = new System.Drawing.Size(100, 26), Cursor = System.Windows.Forms.Cursors.Hand };
            _btnCloudSelectAll.Appearance.Font = new System.Drawing.Font("Segoe UI", 8.5f);
            _btnCloudSelectAll.Click += (s, e) => { SelectAllCloud(true); };

            _btnCloudDeselectAll = new SimpleButton { Text = "☐ Temizle", Location = new System.Drawing.Point(676, 8), Size = new System.Drawing.Size(85, 26), Cursor = System.Windows.Forms.Cursors.Hand };
            _btnCloudDeselectAll.Appearance.Font = new System.Drawing.Font("Segoe UI", 8.5f);
            _btnCloudDeselectAll.Click += (s, e) => { SelectAllCloud(false); };

            _btnCloudAddToManual = new SimpleButton { Text = "📋 Manuel Kuyruğa Aktar", Location = new System.Drawing.Point(767, 8), Size = new System.Drawing.Size(155, 26), Cursor = System.Windows.Forms.Cursors.Hand };
            _btnCloudAddToManual.Appearance.Font = new System.Drawing.Font("Segoe UI", 8.5f);
            _btnCloudAddToManual.ToolTip = "Seçili etiketleri manuel düzenleme/baskı kuyruğuna aktarır.";
            _btnCloudAddToManual.Click += (s, e) => { AddSelectedCloudToManualQueue(); };

            toolbarPanel.Controls.Add(_lblCloudBadge);
            toolbarPanel.Controls.Add(_lblCloudSignalR);
            toolbarPanel.Controls.Add(_txtCloudSearch);
            toolbarPanel.Controls.Add(_btnCloudRefresh);
            toolbarPanel.Controls.Add(_btnCloudSelectAll);
            toolbarPanel.Controls.Add(_btnCloudDeselectAll);
            toolbarPanel.Controls.Add(_btnCloudAddToManual);

            var statusBarPanel = new PanelControl { Dock = DockStyle.Bottom, Height = 44, BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder };
            statusBarPanel.Appearance.BackColor = System.Drawing.Color.White;
            statusBarPanel.Appearance.Options.UseBackColor = true;

            _lblCloudSummary = new LabelControl { Text = "Seçili: 0 / Toplam: 0 adet etiket", Location = new System.Drawing.Point(12, 13) };
            _lblCloudSummary.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 9.5f, System.Drawing.FontStyle.Bold);
            _lblCloudSummary.Appearance.ForeColor = System.Drawing.Color.FromArgb(30, 41, 59);
            _lblCloudSummary.Appearance.Options.UseFont = true;
            _lblCloudSummary.Appearance.Options.UseForeColor = true;

            _lblCloudStatus = new LabelControl { Text = "", Location = new System.Drawing.Point(230, 14) };
            _lblCloudStatus.Appearance.Font = new System.Drawing.Font("Segoe UI", 8.5f);
            _lblCloudStatus.Appearance.ForeColor = System.Drawing.Color.FromArgb(100, 116, 139);
            _lblCloudStatus.Appearance.Options.UseFont = true;
            _lblCloudStatus.Appearance.Options.UseForeColor = true;

            // The starting X is the page width minus 365, but never less than 10, so a page that
            // has no real size yet cannot place the button off to the left. The Resize handler
            // below moves it once the page has a size. For a 1000 px page, Preview sits at 635 and
            // ends at 720, and Print sits at 730 and ends at 990, leaving a 10 px gap between them
            // and a 10 px margin on the right.
            _btnCloudPreviewBottom = new SimpleButton
            {
                Text = "👁\uFE0F Önizle",
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new System.Drawing.Point(Math.Max(10, page.Width - 365), 8),
                Size = new System.Drawing.Size(85, 28),
                Cursor = System.Windows.Forms.Cursors.Hand
            };
            _btnCloudPreviewBottom.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 9f);
            _btnCloudPreviewBottom.Appearance.BackColor = System.Drawing.Color.FromArgb(239, 246, 255);
            _btnCloudPreviewBottom.Appearance.ForeColor = System.Drawing.Color.FromArgb(29, 78, 216);
            _btnCloudPreviewBottom.Appearance.Options.UseBackColor = true;
            _btnCloudPreviewBottom.Appearance.Options.UseForeColor = true;
            _btnCloudPreviewBottom.Click += (s, e) => { OnCloudPreview(); };

            _btnCloudPrintBottom = new SimpleButton
            {
                Text = "🖨\uFE0F Seçilenleri Yazdır ve Buluta Onayla",
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new System.Drawing.Point(Math.Max(100, page.Width - 270), 8),
                Size = new System.Drawing.Size(260, 28),
                Cursor = System.Windows.Forms.Cursors.Hand
            };
            _btnCloudPrintBottom.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 9.5f, System.Drawing.FontStyle.Bold);
            _btnCloudPrintBottom.Appearance.BackColor = System.Drawing.Color.FromArgb(37, 99, 235);
            _btnCloudPrintBottom.Appearance.ForeColor = System.Drawing.Color.White;
            _btnCloudPrintBottom.Appearance.Options.UseBackColor = true;
            _btnCloudPrintBottom.Appearance.Options.UseForeColor = true;
            _btnCloudPrintBottom.Click += async (s, e) => { await PrintSelectedCloudLabelsAsync(); };

            statusBarPanel.Controls.Add(_lblCloudSummary);
            statusBarPanel.Controls.Add(_lblCloudStatus);
            statusBarPanel.Controls.Add(_btnCloudPreviewBottom);
            statusBarPanel.Controls.Add(_btnCloudPrintBottom);

            // Keeps both bottom buttons pinned to the right edge, using the same offsets of 270
            // and 365 as the starting layout. For widths of 400 or less the buttons keep their
            // last position, so they are not pushed left over the summary label.
            page.Resize += (s, e) =>
            {
                if (page.Width > 400)
                {
                    _btnCloudPrintBottom.Location = new System.Drawing.Point(page.ClientSize.Width - 270, 8);
                    _btnCloudPreviewBottom.Location = new System.Drawing.Point(page.ClientSize.Width - 365, 8);
                }
            };

            // The grid is bound to _cloudPendingList, not to _allCloudPending, so filtering
            // changes what is shown by refilling that list in place.
            _gridCloud = new GridControl { Dock = DockStyle.Fill };
            _viewCloud = new GridView(_gridCloud);
            _gridCloud.MainView = _viewCloud;
            _gridCloud.ViewCollection.Add(_viewCloud);
            _gridCloud.DataSource = _cloudPendingList;

            // This call has to come after _gridCloud is assigned, because ConfigureCloudView adds
            // its check editor to _gridCloud.RepositoryItems.
            ConfigureCloudView(_viewCloud);

            _viewCloud.FocusedRowChanged += (s, e) => SetCloudPreviewFromFocusedRow();
            _viewCloud.RowClick += (s, e) => SetCloudPreviewFromFocusedRow();
            // Double-clicking flips the selection flag on the data object itself, repaints just
            // that row and then updates the selected and total counts. Rows that are not
            // CloudPendingShelfLabel objects are ignored.
            _viewCloud.DoubleClick += (s, e) =>
            {
                var row = _viewCloud.GetFocusedRow() as CloudPendingShelfLabel;
                if (row != null)
                {
                    row.IsSelected = !row.IsSelected;
                    _viewCloud.RefreshRow(_viewCloud.FocusedRowHandle);
                    UpdateCloudSummary();
                }
            };

            // The Fill grid is added first, so WinForms docks it last, and it takes only the space
            // left over after the top and bottom panels.
            page.Controls.Add(_gridCloud);
            page.Controls.Add(toolbarPanel);
            page.Controls.Add(statusBarPanel);
        }

        /// <summary>
        /// Only the selection column can be edited. The view as a whole is editable, but every
        /// other column turns AllowEdit off, so the checkbox is the one cell that accepts input.
        /// </summary>
        private void ConfigureCloudView(GridView view)
        {
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ShowIndicator = false;
            view.OptionsView.ColumnAutoWidth = true;
            view.OptionsBehavior.Editable = true;
            view.OptionsBehavior.AllowPixelScrolling = DefaultBoolean.True;
            view.RowHeight = 32;

            view.Appearance.HeaderPanel.Font = new System.Drawing.Font("Segoe UI Semibold", 9.5f, System.Drawing.FontStyle.Bold);
            view.Appearance.HeaderPanel.Options.UseFont = true;
            view.Appearance.Row.Font = new System.Drawing.Font("Segoe UI", 9.5f);
            view.Appearance.Row.Options.UseFont = true;

            var riCheck = new DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit { AutoHeight = false, Caption = "" };
            // PostEditor writes the checkbox value into IsSelected right away instead of waiting
            // for the editor to close. The summary update is queued with BeginInvoke, so it runs
            // after the grid has finished handling the edit and counts the value just posted.
            riCheck.EditValueChanged += (s, e) =>
            {
                view.PostEditor();
                this.BeginInvoke(new Action(UpdateCloudSummary));
            };
            _gridCloud.RepositoryItems.Add(riCheck);

            var colSel = new GridColumn
            {
                FieldName = "IsSelected",
                Caption = "Seç",
                Visible = true,
                VisibleIndex = 0,
                Width = 42,
                MinWidth = 40,
                MaxWidth = 50,
                ColumnEdit = riCheck
            };
            colSel.OptionsColumn.AllowEdit = true;
            colSel.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            view.Columns.Add(colSel);

            var colBarcode = new GridColumn { FieldName = "Barcode", Caption = "Barkod", Visible = true, VisibleIndex = 1, Width = 115, MinWidth = 90 };
            colBarcode.OptionsColumn.AllowEdit = false;
            view.Columns.Add(colBarcode);

            var colName = new GridColumn { FieldName = "ProductName", Caption = "Ürün Adı", Visible = true, VisibleIndex = 2, Width = 240, MinWidth = 140 };
            colName.OptionsColumn.AllowEdit = false;
            view.Columns.Add(colName);

            // The price, difference and date columns are bound to the model's Formatted* string
            // properties, so their text comes from the model's own formatting, and this code only
            // aligns and colours them.
            var colOldPrice = new GridColumn { FieldName = "FormattedOldPrice", Caption = "Eski Fiyat", Visible = true, VisibleIndex = 3, Width = 85, MinWidth = 75 };
            colOldPrice.OptionsColumn.AllowEdit = false;
            colOldPrice.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            colOldPrice.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            colOldPrice.AppearanceCell.ForeColor = System.Drawing.Color.FromArgb(100, 116, 139);
            colOldPrice.AppearanceCell.Options.UseForeColor = true;
            view.Columns.Add(colOldPrice);

            var colNewPrice = new GridColumn { FieldName = "FormattedNewPrice", Caption = "Yeni Fiyat", Visible = true, VisibleIndex = 4, Width = 95, MinWidth = 80 };
            colNewPrice.OptionsColumn.AllowEdit = false;
            colNewPrice.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            colNewPrice.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            colNewPrice.AppearanceCell.ForeColor = System.Drawing.Color.FromArgb(29, 78, 216);
            colNewPrice.AppearanceCell.Font = new System.Drawing.Font("Segoe UI Semibold", 9.5f, System.Drawing.FontStyle.Bold);
            colNewPrice.AppearanceCell.Options.UseForeColor = true;
            colNewPrice.AppearanceCell.Options.UseFont = true;
            view.Columns.Add(colNewPrice);

            var colDiff = new GridColumn { FieldName = "FormattedDifference", Caption = "Fark (₺)", Visible = true, VisibleIndex = 5, Width = 80, MinWidth = 70 };
            colDiff.OptionsColumn.AllowEdit = false;
            colDiff.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            colDiff.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            view.Columns.Add(colDiff);

            // The percentage column is bound to the raw PriceDifferencePercent value and not to a
            // formatted string, so it shows whatever the grid's default display gives for that
            // value.
            var colDiffPct = new GridColumn { FieldName = "PriceDifferencePercent", Caption = "Fark (%)", Visible = true, VisibleIndex = 6, Width = 70, MinWidth = 60 };
            colDiffPct.OptionsColumn.AllowEdit = false;
            colDiffPct.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            colDiffPct.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            view.Columns.Add(colDiffPct);

            var colChangedAt = new GridColumn { FieldName = "FormattedChangedAt", Caption = "Değişiklik Tarihi", Visible = true, VisibleIndex = 7, Width = 120, MinWidth = 100 };
            colChangedAt.OptionsColumn.AllowEdit = false;
            colChangedAt.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            colChangedAt.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            view.Columns.Add(colChangedAt);

            var colStatus = new GridColumn { FieldName = "Status", Caption = "Durum", Visible = true, VisibleIndex = 8, Width = 105, MinWidth = 90 };
            colStatus.OptionsColumn.AllowEdit = false;
            colStatus.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            colStatus.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            colStatus.AppearanceCell.ForeColor = System.Drawing.Color.FromArgb(202, 138, 4);
            colStatus.AppearanceCell.Font = new System.Drawing.Font("Segoe UI Semibold", 9f, System.Drawing.FontStyle.Bold);
            colStatus.AppearanceCell.Options.UseForeColor = true;
            colStatus.AppearanceCell.Options.UseFont = true;
            view.Columns.Add(colStatus);

            // Colours only the two difference columns: a positive PriceDifference is shown in bold
            // green and a negative one in bold red. A difference of exactly zero keeps the default
            // look. Negative row handles are skipped, because they do not map to a data row.
            view.RowCellStyle += (s, e) =>
            {
                if (e.RowHandle < 0) return;
                var row = view.GetRow(e.RowHandle) as CloudPendingShelfLabel;
                if (row == null) return;

                if (e.Column == colDiff || e.Column == colDiffPct)
                {
                    if (row.PriceDifference > 0)
                    {
                        e.Appearance.ForeColor = System.Drawing.Color.FromArgb(22, 101, 52);
                        e.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 9f, System.Drawing.FontStyle.Bold);
                    }
                    else if (row.PriceDifference < 0)
                    {
                        e.Appearance.ForeColor = System.Drawing.Color.FromArgb(185, 28, 28);
                        e.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 9f, System.Drawing.FontStyle.Bold);
                    }
                }
            };
        }

        /// <summary>
        /// Turns the focused grid row into the item the shared preview draws. It does nothing
        /// unless the cloud tab is the selected left tab, so focus changes in this grid cannot
        /// replace the preview of another tab.
        /// </summary>
        private void SetCloudPreviewFromFocusedRow()
        {
            if (_tabLeft?.SelectedTabPage != _tabCloud) return;

            var focusedRow = _viewCloud?.GetFocusedRow() as CloudPendingShelfLabel;
            if (focusedRow == null) return;

            // The first catalog product wins if either its barcode matches the row's barcode,
            // ignoring case and only when the row has a non-empty barcode, or its CloudId equals
            // the text of the row's ProductId. For example, a row with an empty barcode and
            // ProductId 42 matches a product whose CloudId is "42".
            var product = _catalog?.FirstOrDefault(p =>
                (!string.IsNullOrEmpty(focusedRow.Barcode) && string.Equals(p.Barcode, focusedRow.Barcode, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(p.CloudId) && string.Equals(p.CloudId, focusedRow.ProductId.ToString(), StringComparison.OrdinalIgnoreCase)));

            // A new item is built each time. Its price is the row's NewPrice, and its price date
            // comes from ChangedAt while its print date is today. VAT, unit and origin come from
            // the matched product; with no match they fall back to 20, "Adet" and "TÜRKİYE".
            _cloudPreviewItem = new ShelfLabelItem
            {
                Product = product,
                Barcode = focusedRow.Barcode ?? string.Empty,
                Name = focusedRow.ProductName ?? string.Empty,
                Code = focusedRow.ProductCode ?? string.Empty,
                Price = focusedRow.NewPrice,
                VatRate = product?.VatRate ?? 20m,
                Unit = product?.Unit ?? "Adet",
                Origin = product?.Origin ?? "TÜRKİYE",
                PriceDate = focusedRow.ChangedAt.ToString("dd.MM.yyyy"),
                PrintDate = DateTime.Now.ToString("dd.MM.yyyy"),
                Quantity = 1
            };

            UpdatePreview();
        }

        /// <summary>
        /// Fetches the pending labels with a single service call, then refilters the grid and
        /// updates the tab title, badge, status text and summary from the count returned. With
        /// silently set to true, the loading text and the error message box are left out, but the
        /// status label is still updated on both success and failure.
        /// </summary>
        private async Task LoadCloudPendingLabelsAsync(bool silently = false)
        {
            try
            {
                if (_lblCloudStatus != null && !silently)
                {
                    _lblCloudStatus.Text = "Buluttan bekleyen etiketler yükleniyor...";
                }

                var result = await _cloudSyncSvc.GetPendingAsync(null, 1, 500);
                // Item2 of the result is the label list. A null list becomes empty, so the counts
                // below show 0 instead of throwing.
                _allCloudPending = result.Item2 ?? new List<CloudPendingShelfLabel>();

                // Filtering runs before the labels and summary are updated, so those counts read
                // the newly filled list.
                ApplyCloudFilter();

                if (_tabCloud != null)
                {
                    _tabCloud.Text = $"☁\uFE0F Buluttan Bekleyen Etiketler ({_allCloudPending.Count})";
                }

                if (_lblCloudBadge != null)
                {
                    _lblCloudBadge.Text = $"Bekleyen Etiket: {_allCloudPending.Count} adet";
                }

                if (_lblCloudStatus != null)
                {
                    _lblCloudStatus.Text = $"Son güncelleme: {DateTime.Now:HH:mm:ss} ({_allCloudPending.Count} kayıt)";
                }

                UpdateCloudSummary();

                // The offline queue flush starts only after a successful fetch and is not awaited.
                // Any exception it raises therefore escapes this try block and never reaches the
                // catch below.
                _ = _cloudSyncSvc.FlushOfflineQueueAsync();
            }
            catch (Exception ex)
            {
                // On failure _allCloudPending keeps its previous contents, so the grid goes on
                // showing the last rows that loaded; only the status text changes to the offline
                // message.
                if (!silently)
                {
                    XtraMessageBox.Show(this, "Bulut etiketleri alınırken hata oluştu: " + ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                if (_lblCloudStatus != null)
                {
                    _lblCloudStatus.Text = "Buluta ulaşılamadı (Çevrimdışı)";
                }
            }
        }

        /// <summary>
        /// Rebuilds the bound list from _allCloudPending using a case-insensitive substring search
        /// over product name, barcode and product code. A keyword that is empty or only spaces
        /// keeps every row. For example, typing " AB " trims and lowers to "ab", which matches the
        /// barcode "869AB1".
        /// </summary>
        private void ApplyCloudFilter()
        {
            if (_viewCloud == null) return;

            var keyword = (_txtCloudSearch?.Text ?? string.Empty).Trim().ToLowerInvariant();
            IEnumerable<CloudPendingShelfLabel> filtered = _allCloudPending;

            if (keyword.Length > 0)
            {
                filtered = filtered.Where(x =>
                    (x.ProductName ?? string.Empty).ToLowerInvariant().Contains(keyword) ||
                    (x.Barcode ?? string.Empty).ToLowerInvariant().Contains(keyword) ||
                    (x.ProductCode ?? string.Empty).ToLowerInvariant().Contains(keyword));
            }

            // The lazy query is enumerated only in the loop after Clear. This works because the
            // query reads _allCloudPending and not the list being cleared. Refilling in place
            // keeps the grid bound to the same list object.
            _cloudPendingList.Clear();
            foreach (var item in filtered)
            {
                _cloudPendingList.Add(item);
            }

            // A preview is set only when rows exist and no preview item exists yet, so a refresh
            // or a new search does not replace a preview the user already chose. When the list
            // becomes empty, the old preview stays as it was.
            if (_cloudPendingList.Count > 0)
            {
                if (_cloudPreviewItem == null)
                {
                    SetCloudPreviewFromFocusedRow();
                }
            }
        }
    }
}
