/*
 * Shows a modal dialog that lists every active product in the local catalog, lets the user tick
 * any number of them and pick a destination fast-sale group, and returns the ticked product IDs
 * when it closes with OK. The real selection is a set of product IDs. The grid shows a filtered
 * list of shared row objects: their check states are copied into that set before each refilter and
 * read back from it afterwards, so ticks survive a search. Changing the destination group reloads
 * that group's members from the fast-sale service and replaces the selection with them. Search
 * input is debounced by a timer, and a static catalog-refresh event rebuilds the rows while
 * keeping the search text and the selection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    /// <summary>Hızlı ürünler: stok ürünlerinden toplu ekleme (çoklu seçim).</summary>
    public sealed class FastSaleProductPickForm : XtraForm
    {
        /// <summary>
        /// One grid row per catalog product. The same instances are kept in the full list and in
        /// each filtered binding list, so a change to IsSelected on a visible row also changes the
        /// master row.
        /// </summary>
        private sealed class FastSalePickRow
        {
            /// <summary>
            /// Bound to the only editable column. It is rewritten from the selection set on every
            /// filter pass, so on its own it does not hold selection state.
            /// </summary>
            public bool IsSelected { get; set; }
            public long Id { get; set; }
            public long ProductGroupId { get; set; }
            public string Barcode { get; set; }
            public string Code { get; set; }
            public string Name { get; set; }
            public string ProductGroupName { get; set; }
            public IReadOnlyList<string> AlternativeBarcodes { get; set; }
            public decimal Price { get; set; }
            public decimal StockQuantity { get; set; }
            public bool IsScaleProduct { get; set; }
            public bool AutoScaleEnabled { get; set; }
            public bool IsAlreadyInGroup { get; set; }

            /// <summary>
            /// Shows the status label for every ticked row, whether it was already in the group or
            /// was ticked in this session, and empty text otherwise. The RowCellStyle handler
            /// colours and bolds this cell under the same condition.
            /// </summary>
            public string StatusText
            {
                get
                {
                    if (!IsSelected)
                        return string.Empty;
                    return "Ekli";
                }
            }

            /// <summary>
            /// Normalises text fields: blank barcode, code and group name become empty strings and
            /// a blank name becomes a dash, so the grid and the search helper get trimmed values.
            /// In this form the caller passes whether the ID is in the current selection, so
            /// IsSelected and IsAlreadyInGroup both start from that value. AlternativeBarcodes is
            /// not set here; the caller assigns it afterwards.
            /// </summary>
            public static FastSalePickRow FromProduct(LocalProduct p, string groupName, bool isAlreadyInGroup) =>
                new FastSalePickRow
                {
                    IsSelected = isAlreadyInGroup,
                    Id = p.Id,
                    ProductGroupId = p.ProductGroupId,
                    Barcode = string.IsNullOrWhiteSpace(p.Barcode) ? string.Empty : p.Barcode.Trim(),
                    Code = string.IsNullOrWhiteSpace(p.Code) ? string.Empty : p.Code.Trim(),
                    Name = string.IsNullOrWhiteSpace(p.Name) ? "—" : p.Name.Trim(),
                    ProductGroupName = string.IsNullOrWhiteSpace(groupName) ? string.Empty : groupName.Trim(),
                    Price = p.Price,
                    StockQuantity = p.StockQuantity,
                    IsScaleProduct = p != null && p.IsScaleProduct,
                    AutoScaleEnabled = p != null && p.AutoScaleEnabled,
                    IsAlreadyInGroup = isAlreadyInGroup
                };
        }

        /// <summary>
        /// Full list of active catalog rows, rebuilt in place by LoadCatalogRows. Filtering only
        /// selects subsets of it.
        /// </summary>
        private readonly List<FastSalePickRow> _allRows;
        /// <summary>
        /// Product IDs ticked across all filters. This is the set TryConfirmMultiSelection returns,
        /// and it may include IDs hidden by the current search.
        /// </summary>
        private readonly HashSet<long> _selectedIds = new HashSet<long>();
        /// <summary>
        /// Members of the current destination group. LoadCatalogRows uses it to keep those IDs
        /// selected even when they are no longer in the catalog.
        /// </summary>
        private HashSet<long> _alreadyInGroupIds;
        /// <summary>
        /// Rows currently bound to the grid; null until the first ApplyFilter. Select-all and the
        /// capture step only act on these rows.
        /// </summary>
        private BindingList<FastSalePickRow> _filtered;
        private GridControl _grid;
        private GridView _view;
        private TextEdit _search;
        private CheckEdit _chkSelectAll;
        /// <summary>
        /// Set while the checkbox or the grid data source is changed from code, so
        /// ChkSelectAll_CheckedChanged does not push a programmatic change back onto the rows.
        /// </summary>
        private bool _suppressSelectAllEvent;
        private LookUpEdit _destFastSaleGroup;

        /// <summary>Hızlı menü grubu listesinde seçili hedef grup.</summary>
        public long? SelectedDestinationFastSaleGroupId { get; private set; }

        /// <summary>Tek seçim (uyumluluk). Çoklu seçimde ilk öğe.</summary>
        public long? SelectedLocalProductId { get; private set; }

        /// <summary>Seçilen satırların POS ürün kimlikleri.</summary>
        public IReadOnlyList<long> SelectedLocalProductIds { get; private set; } = Array.Empty<long>();

        /// <summary>
        /// Restarted on every keystroke. The filter runs only after 160 ms pass with no further
        /// input.
        /// </summary>
        private System.Windows.Forms.Timer _debounce;
        /// <summary>
        /// Last search text typed. It is also the filter used when the form is first shown and
        /// after a group change.
        /// </summary>
        private string _pendingSearch = string.Empty;
        /// <summary>
        /// Set when a catalog refresh arrives before the window handle exists. The Shown handler
        /// then reloads instead of just filtering.
        /// </summary>
        private bool _catalogRefreshPending;

        /// <summary>
        /// Both ID sets are filled before LoadCatalogRows, so the first rows are built with the
        /// seeded ticks. Grid, search box and timer do not exist yet at this point, so nothing is
        /// bound until the Shown handler calls ApplyFilter or ReloadCatalogPreserveUi.
        /// </summary>
        public FastSaleProductPickForm(UserLookAndFeel parentLook, ISet<long> alreadyInGroupIds, IList<FastSaleGroup> destinationGroups = null,
            long? selectedDestinationGroupId = null)
        {
            // Products passed in are not hidden. They are seeded into the selection and show as
            // ticked.
            _alreadyInGroupIds = alreadyInGroupIds != null ? new HashSet<long>(alreadyInGroupIds) : new HashSet<long>();
            foreach (var id in _alreadyInGroupIds)
                _selectedIds.Add(id);

            _allRows = new List<FastSalePickRow>();
            LoadCatalogRows();
            // Null entries and groups with non-positive IDs are dropped. If none remain, the
            // active groups are read from the local fast-sale service instead, so the lookup is
            // empty only when both sources are empty.
            var groups = (destinationGroups ?? Array.Empty<FastSaleGroup>()).Where(g => g != null && g.Id > 0).ToList();
            if (groups.Count == 0)
                groups = new FastSaleLocalService().GetActiveGroupsOrdered() ?? new List<FastSaleGroup>();

            Text = "Ürün seç";
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Font;
            AutoScaleDimensions = new SizeF(96f, 96f);
            KeyPreview = true;
            BackColor = Color.FromArgb(244, 246, 250);
            LookAndFeel.ParentLookAndFeel = parentLook ?? UserLookAndFeel.Default;
            LookAndFeel.UseDefaultLookAndFeel = true;
            LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Skin;
            Font = new Font("Segoe UI", 10f, FontStyle.Regular, GraphicsUnit.Point);
            // Sizing runs here, again on Load and again on Shown, because Owner is usually
            // assigned only by ShowDialog, which changes which monitor and parent the form is
            // centred on.
            FitToWorkingArea();
            // The form starts fully transparent and the Shown handler fades it in.
            Opacity = 0d;
            Load += (_, __) => FitToWorkingArea();
            Resize += (_, __) => RelayoutPickGridColumns();
            Shown += (sForm, eForm) =>
            {
                FitToWorkingArea();
                RelayoutPickGridColumns();

                // Each 20 ms tick adds 0.14 opacity, so it reaches 1 on the eighth tick, about 160
                // ms: seven ticks give 0.98 and the eighth is capped from 1.12 to 1. The timer
                // then stops and disposes itself.
                var fade = new System.Windows.Forms.Timer { Interval = 20 };
                fade.Tick += (sTick, eTick) =>
                {
                    Opacity = Math.Min(1d, Opacity + 0.14);
                    if (Opacity >= 1d)
                    {
                        fade.Stop();
                        fade.Dispose();
                    }
                };
                fade.Start();

                // If the catalog changed before the handle existed, rows are reloaded; otherwise
                // the rows built in the constructor are filtered and bound for the first time.
                if (_catalogRefreshPending)
                {
                    _catalogRefreshPending = false;
                    ReloadCatalogPreserveUi();
                }
                else
                {
                    ApplyFilter(_pendingSearch ?? string.Empty, preserveSelections: true);
                }

                _search.Focus();
            };

            var pnlBottom = new PanelControl
            {
                Dock = DockStyle.Bottom,
                Height = 72,
                BorderStyle = BorderStyles.NoBorder,
                Padding = new Padding(16, 12, 16, 12)
            };
            pnlBottom.LookAndFeel.ParentLookAndFeel = LookAndFeel;
            pnlBottom.LookAndFeel.UseDefaultLookAndFeel = true;
            pnlBottom.Appearance.BackColor = Color.White;
            pnlBottom.Appearance.Options.UseBackColor = true;

            var flow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = Color.Transparent
            };
            flow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            flow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            flow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            flow.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent }, 0, 0);

            var btnPick = new SimpleButton
            {
                Text = "Seç",
                MinimumSize = new Size(128, 42),
                Height = 42,
                Margin = new Padding(10, 0, 0, 0)
            };
            btnPick.LookAndFeel.ParentLookAndFeel = LookAndFeel;
            btnPick.LookAndFeel.UseDefaultLookAndFeel = true;
            btnPick.Appearance.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            btnPick.Appearance.BackColor = Color.FromArgb(37, 99, 235);
            btnPick.Appearance.ForeColor = Color.White;
            btnPick.Appearance.Options.UseBackColor = true;
            btnPick.Appearance.Options.UseForeColor = true;
            btnPick.LookAndFeel.UseDefaultLookAndFeel = false;
            btnPick.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            // Confirms with whatever is ticked, including an empty selection. The Enter key takes
            // the same path.
            btnPick.Click += (sPick, ePick) => TryConfirmMultiSelection();

            var btnCancel = new SimpleButton
            {
                Text = "Kapat",
                MinimumSize = new Size(128, 42),
                Height = 42,
                DialogResult = DialogResult.Cancel,
                Margin = new Padding(10, 0, 0, 0)
            };
            btnCancel.LookAndFeel.ParentLookAndFeel = LookAndFeel;
            btnCancel.LookAndFeel.UseDefaultLookAndFeel = true;
            btnCancel.Appearance.Font = new Font("Segoe UI", 10.5f, FontStyle.Regular);
            btnCancel.AppearanceHovered.BackColor = Color.FromArgb(238, 242, 252);
            btnCancel.AppearanceHovered.Options.UseBackColor = true;
            flow.Controls.Add(btnPick, 1, 0);
            flow.Controls.Add(btnCancel, 2, 0);
            pnlBottom.Controls.Add(flow);

            var pnlFilters = new PanelControl
            {
                Dock = DockStyle.Top,
                Height = 92,
                BorderStyle = BorderStyles.NoBorder,
                Padding = new Padding(16, 10, 16, 12)
            };
            pnlFilters.LookAndFeel.ParentLookAndFeel = LookAndFeel;
            pnlFilters.LookAndFeel.UseDefaultLookAndFeel = true;
            pnlFilters.Appearance.BackColor = Color.White;
            pnlFilters.Appearance.Options.UseBackColor = true;

            var flowFilters = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.White,
                GrowStyle = TableLayoutPanelGrowStyle.FixedSize
            };
            // Two fixed columns hold the select-all box and the group lookup, and the third takes
            // the remaining width for the search box. Row 0 holds the captions and row 1 the
            // editors.
            flowFilters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 148f));
            flowFilters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 248f));
            flowFilters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            flowFilters.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f));
            flowFilters.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));

            _chkSelectAll = new CheckEdit
            {
                Text = "Tümünü seç",
                Dock = DockStyle.Fill,
                AutoSize = false,
                Margin = new Padding(0, 0, 12, 0)
            };
            _chkSelectAll.Properties.Caption = "Tümünü seç";
            _chkSelectAll.Properties.AutoWidth = true;
            _chkSelectAll.Properties.AutoHeight = false;
            _chkSelectAll.Properties.Appearance.Font = new Font("Segoe UI", 10f);
            _chkSelectAll.Properties.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            // Acts on the visible rows only; see ChkSelectAll_CheckedChanged.
            _chkSelectAll.CheckedChanged += ChkSelectAll_CheckedChanged;

            var lblGroup = new LabelControl
            {
                Text = "Hızlı menü grubu",
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 16, 0)
            };
            lblGroup.Appearance.Font = new Font("Segoe UI Semibold", 9f);
            lblGroup.Appearance.ForeColor = Color.FromArgb(71, 85, 105);
            lblGroup.Appearance.Options.UseFont = true;
            lblGroup.Appearance.Options.UseForeColor = true;
            lblGroup.Appearance.TextOptions.VAlignment = VertAlignment.Bottom;

            _destFastSaleGroup = new LookUpEdit
            {
                Dock = DockStyle.Fill,
                Height = 36,
                Margin = new Padding(0, 0, 16, 0)
            };
            _destFastSaleGroup.Properties.AutoHeight = false;
            _destFastSaleGroup.Properties.NullText = "Grup seçin";
            _destFastSaleGroup.Properties.ShowHeader = false;
            _destFastSaleGroup.Properties.ShowFooter = false;
            // With null input disabled, the user can only switch between groups, never clear the
            // choice.
            _destFastSaleGroup.Properties.AllowNullInput = DefaultBoolean.False;
            _destFastSaleGroup.Properties.TextEditStyle = TextEditStyles.HideTextEditor;
            _destFastSaleGroup.Properties.DataSource = groups;
            _destFastSaleGroup.Properties.DisplayMember = "Name";
            _destFastSaleGroup.Properties.ValueMember = "Id";
            _destFastSaleGroup.Properties.Columns.Clear();
            _destFastSaleGroup.Properties.Columns.Add(new LookUpColumnInfo("Name", "Grup"));
            _destFastSaleGroup.Properties.Appearance.Font = new Font("Segoe UI", 10f);
            // With no groups at all, no value is set, SelectedDestinationFastSaleGroupId stays
            // null and no change handler is attached.
            if (groups.Count > 0)
            {
                // Falls back to the first group when the caller passed no ID or one that is not in
                // the list. Example: groups with IDs 3 and 8 and a requested 5 select 3.
                var destPick = selectedDestinationGroupId;
                if (destPick == null || groups.All(g => g.Id != destPick.Value))
                    destPick = groups[0].Id;
                // The value is assigned before the change handler is attached, so this first
                // assignment does not reload membership and the caller's seeded IDs are kept.
                _destFastSaleGroup.EditValue = destPick.Value;
                SelectedDestinationFastSaleGroupId = destPick.Value;
                // Every later change of group reloads that group's members and discards ticks made
                // for the previous group.
                _destFastSaleGroup.EditValueChanged += (_, __) =>
                {
                    try
                    {
                        var id = Convert.ToInt64(_destFastSaleGroup.EditValue);
                        SelectedDestinationFastSaleGroupId = id;
                        ApplyDestinationGroupMembership(id);
                    }
                    catch
                    {
                        // If the value cannot be converted, the reported ID reverts to the
                        // initially selected group and the membership is not reloaded.
                        SelectedDestinationFastSaleGroupId = destPick;
                    }
                };
            }

            _search = new TextEdit
            {
                Dock = DockStyle.Fill,
                Height = 36,
                Margin = new Padding(0)
            };
            _search.Properties.NullText = "Ad veya barkod…";
            _search.Properties.NullValuePrompt = "Ad veya barkod…";
            _search.Properties.BorderStyle = BorderStyles.Simple;
            _search.Properties.AutoHeight = false;
            _search.Properties.Appearance.Font = new Font("Segoe UI", 10.5f);
            // Only records the text and restarts the debounce timer. The timer is created further
            // down in the constructor, before any user input can raise this event.
            _search.EditValueChanged += (_, __) =>
            {
                _pendingSearch = Convert.ToString(_search.EditValue) ?? string.Empty;
                _debounce.Stop();
                _debounce.Start();
            };

            var lblSearch = new LabelControl
            {
                Text = "Ara",
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            lblSearch.Appearance.Font = new Font("Segoe UI Semibold", 9f);
            lblSearch.Appearance.ForeColor = Color.FromArgb(71, 85, 105);
            lblSearch.Appearance.Options.UseFont = true;
            lblSearch.Appearance.Options.UseForeColor = true;
            lblSearch.Appearance.TextOptions.VAlignment = VertAlignment.Bottom;

            flowFilters.Controls.Add(_chkSelectAll, 0, 1);
            flowFilters.Controls.Add(lblGroup, 1, 0);
            flowFilters.Controls.Add(_destFastSaleGroup, 1, 1);
            flowFilters.Controls.Add(lblSearch, 2, 0);
            flowFilters.Controls.Add(_search, 2, 1);

            pnlFilters.Controls.Add(flowFilters);

            var pnlFill = new PanelControl
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyles.NoBorder,
                Padding = new Padding(16, 10, 16, 8)
            };
            pnlFill.LookAndFeel.ParentLookAndFeel = LookAndFeel;
            pnlFill.LookAndFeel.UseDefaultLookAndFeel = true;
            pnlFill.Appearance.BackColor = Color.FromArgb(244, 246, 250);
            pnlFill.Appearance.Options.UseBackColor = true;

            var pnlGridFrame = new PanelControl
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyles.Simple,
                Padding = new Padding(1)
            };
            pnlGridFrame.LookAndFeel.ParentLookAndFeel = LookAndFeel;
            pnlGridFrame.LookAndFeel.UseDefaultLookAndFeel = true;
            pnlGridFrame.Appearance.BackColor = Color.White;
            pnlGridFrame.Appearance.BorderColor = Color.FromArgb(226, 232, 240);
            pnlGridFrame.Appearance.Options.UseBackColor = true;
            pnlGridFrame.Appearance.Options.UseBorderColor = true;

            _grid = new GridControl { Dock = DockStyle.Fill };
            _grid.LookAndFeel.ParentLookAndFeel = LookAndFeel;
            _grid.LookAndFeel.UseDefaultLookAndFeel = true;
            _view = new GridView(_grid);
            _grid.MainView = _view;
            _view.OptionsView.ShowIndicator = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.OptionsBehavior.Editable = true;
            _view.OptionsSelection.EnableAppearanceFocusedCell = false;
            _view.OptionsView.ColumnAutoWidth = true;
            _view.RowHeight = 36;
            _view.Appearance.Row.Font = new Font("Segoe UI", 9.75f);
            _view.Appearance.HeaderPanel.Font = new Font("Segoe UI Semibold", 10f);
            _view.OptionsView.ColumnHeaderAutoHeight = DefaultBoolean.True;
            ApplyPremiumPickGridChrome(_view);

            // The only column left editable by the loop below. CellValueChanged copies its changes
            // into the ID set.
            var colSel = _view.Columns.AddVisible("IsSelected", " ");
            colSel.Width = 44;
            colSel.MinWidth = 40;
            colSel.OptionsColumn.FixedWidth = true;
            colSel.OptionsColumn.AllowEdit = true;
            colSel.ColumnEdit = new RepositoryItemCheckEdit { ValueChecked = true, ValueUnchecked = false };

            var colBc = _view.Columns.AddVisible("Barcode", "Barkod");
            colBc.Width = 110;
            colBc.MinWidth = 90;
            colBc.OptionsColumn.FixedWidth = true;

            var colName = _view.Columns.AddVisible("Name", "Ürün adı");
            colName.MinWidth = 140;
            colName.OptionsColumn.FixedWidth = false;

            var colGroup = _view.Columns.AddVisible("ProductGroupName", "Grup");
            colGroup.Width = 140;
            colGroup.MinWidth = 100;

            var colStatus = _view.Columns.AddVisible("StatusText", "Durum");
            colStatus.Width = 85;
            colStatus.MinWidth = 75;
            colStatus.OptionsColumn.FixedWidth = true;
            colStatus.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            colStatus.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            // Only the status cell of ticked rows gets the accent colour and bold font; every
            // other cell keeps the view's appearance.
            _view.RowCellStyle += (s, e) =>
            {
                if (e.Column?.FieldName == "StatusText")
                {
                    if (_view.GetRow(e.RowHandle) is FastSalePickRow row && row.IsSelected)
                    {
                        e.Appearance.ForeColor = Color.FromArgb(16, 149, 193);
                        e.Appearance.Font = new Font(_view.Appearance.Row.Font, FontStyle.Bold);
                    }
                }
            };
            // One check editor is shared by the two read-only weighing flag columns.
            var repoCheck = new RepositoryItemCheckEdit { ValueChecked = true, ValueUnchecked = false };
            var colIsScaleProduct = _view.Columns.AddVisible("IsScaleProduct", "Tartım");
            colIsScaleProduct.Width = 72;
            colIsScaleProduct.MinWidth = 64;
            colIsScaleProduct.OptionsColumn.FixedWidth = true;
            colIsScaleProduct.ColumnEdit = repoCheck;
            colIsScaleProduct.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            colIsScaleProduct.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;

            var colAutoScale = _view.Columns.AddVisible("AutoScaleEnabled", "Otomatik Tartım");
            colAutoScale.Width = 110;
            colAutoScale.MinWidth = 96;
            colAutoScale.OptionsColumn.FixedWidth = true;
            colAutoScale.ColumnEdit = repoCheck;
            colAutoScale.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            colAutoScale.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;

            var colPrice = _view.Columns.AddVisible("Price", "Satış fiyatı");
            colPrice.Width = 100;
            colPrice.MinWidth = 88;
            colPrice.OptionsColumn.FixedWidth = true;
            colPrice.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colPrice.DisplayFormat.FormatString = "n2";
            colPrice.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;

            var colStock = _view.Columns.AddVisible("StockQuantity", "Stok");
            colStock.Width = 80;
            colStock.MinWidth = 70;
            colStock.OptionsColumn.FixedWidth = true;
            colStock.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colStock.DisplayFormat.FormatString = "n2";
            colStock.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;

            // Locks every column except the selection checkbox, including the two boolean flag
            // columns that use check editors.
            foreach (GridColumn col in _view.Columns)
            {
                if (col.FieldName != "IsSelected")
                    col.OptionsColumn.AllowEdit = false;
            }

            // Raised after the checkbox edit is posted to the row, so row.IsSelected already holds
            // the new value. The set is updated and the select-all box is brought in line with the
            // visible rows.
            _view.CellValueChanged += (_, e) =>
            {
                if (e.Column == null || e.Column.FieldName != nameof(FastSalePickRow.IsSelected))
                    return;
                if (_view.GetRow(e.RowHandle) is FastSalePickRow row)
                {
                    if (row.IsSelected)
                        _selectedIds.Add(row.Id);
                    else
                        _selectedIds.Remove(row.Id);
                    _view.RefreshRow(e.RowHandle);
                }

                SyncSelectAllCheckboxFromGrid();
            };

            // Double-clicking toggles the focused row's tick; it does not close the dialog.
            _view.DoubleClick += (_, __) => TryConfirmDoubleClickSingle();

            pnlGridFrame.Controls.Add(_grid);
            pnlFill.Controls.Add(pnlGridFrame);

            // Docking runs from the back of the z-order, so the fill panel is brought to the
            // front: the docked edges are laid out before the fill takes the remaining space, and
            // the grid is not covered.
            Controls.Add(pnlFill);
            Controls.Add(pnlBottom);
            Controls.Add(pnlFilters);
            pnlFill.BringToFront();

            // Fires once per pause in typing. The timer is stopped first so the filter is not
            // repeated while the text stays the same.
            _debounce = new System.Windows.Forms.Timer { Interval = 160 };
            _debounce.Tick += (_, __) =>
            {
                _debounce.Stop();
                ApplyFilter(_pendingSearch);
            };
            // Subscribing to a static event keeps the form reachable from that event until Dispose
            // removes the handler.
            PosCatalogLiveSyncService.CatalogDataRefreshed += OnCatalogDataRefreshed;

            // KeyPreview lets the form see these keys before the focused editor. Escape cancels
            // and closes; Enter without modifiers confirms the whole selection, even while the
            // search box has focus.
            KeyDown += (sKey, eKey) =>
            {
                if (eKey.KeyCode == Keys.Escape)
                {
                    eKey.Handled = true;
                    DialogResult = DialogResult.Cancel;
                    Close();
                }

                if (eKey.KeyCode == Keys.Return && eKey.Modifiers == Keys.None)
                {
                    eKey.Handled = true;
                    TryConfirmMultiSelection();
                }
            };
        }

        /// <summary>
        /// Sizes the form to about three quarters of the width and four fifths of the height of the
        /// monitor's working area, between 680x420 and 980x640, and never closer than 16 px to the
        /// edges. Example: a 1280x680 working area gives 947x557; an 800x500 one gives the 680x420
        /// minimum.
        /// </summary>
        private void FitToWorkingArea()
        {
            // Her zaman imlecin / diyalogun içinde olduğu monitörün çalışma alanı (ilk monitör hatası engellenir).
            var anchor = Owner != null
                ? System.Windows.Forms.Screen.FromControl(Owner)
                : System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position);
            var wa = anchor.WorkingArea;
            if (wa.Width <= 0 || wa.Height <= 0)
                return;

            var idealW = Math.Min(980, Math.Max(680, (int)(wa.Width * 0.74)));
            var idealH = Math.Min(640, Math.Max(420, (int)(wa.Height * 0.82)));
            idealW = Math.Min(idealW, wa.Width - 16);
            idealH = Math.Min(idealH, wa.Height - 16);

            // On a working area smaller than 680x420 the minimum shrinks to fit that area.
            MinimumSize = new Size(Math.Min(680, wa.Width), Math.Min(420, wa.Height));
            MaximumSize = new Size(wa.Width, wa.Height);
            Size = new Size(idealW, idealH);

            // The centre of the owner is clamped into the working area. Math.Max is applied last,
            // so when the form is wider than the area it is pinned to the area's left or top edge.
            if (Owner != null && StartPosition == FormStartPosition.CenterParent)
            {
                var desiredLeft = Owner.Left + (Owner.Width - Width) / 2;
                var desiredTop = Owner.Top + (Owner.Height - Height) / 2;
                Left = Math.Max(wa.Left, Math.Min(desiredLeft, wa.Right - Width));
                Top = Math.Max(wa.Top, Math.Min(desiredTop, wa.Bottom - Height));
            }
            else
            {
                Left = wa.Left + Math.Max(0, (wa.Width - Width) / 2);
                Top = wa.Top + Math.Max(0, (wa.Height - Height) / 2);
            }
        }

        /// <summary>
        /// Forces auto-width and unfixes the name column so it takes the width left over after the
        /// fixed columns. Errors during layout are swallowed because this runs on every resize.
        /// </summary>
        private void RelayoutPickGridColumns()
        {
            if (_view == null || _view.Columns.Count == 0)
                return;

            try
            {
                _view.OptionsView.ColumnAutoWidth = true;
                var colName = _view.Columns["Name"];
                if (colName != null)
                    colName.OptionsColumn.FixedWidth = false;
                _view.LayoutChanged();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Striped even rows, a tinted focused row and a taller, coloured header panel. This only
        /// sets appearance and does not touch data.
        /// </summary>
        private static void ApplyPremiumPickGridChrome(GridView view)
        {
            view.OptionsView.EnableAppearanceEvenRow = true;
            view.Appearance.EvenRow.BackColor = Color.FromArgb(250, 251, 254);
            view.Appearance.EvenRow.Options.UseBackColor = true;

            view.OptionsSelection.EnableAppearanceFocusedRow = true;
            view.Appearance.FocusedRow.BackColor = Color.FromArgb(224, 234, 252);
            view.Appearance.FocusedRow.ForeColor = Color.FromArgb(28, 32, 42);
            view.Appearance.FocusedRow.Options.UseBackColor = true;
            view.Appearance.FocusedRow.Options.UseForeColor = true;

            view.Appearance.HeaderPanel.BackColor = Color.FromArgb(244, 246, 252);
            view.Appearance.HeaderPanel.ForeColor = Color.FromArgb(52, 58, 72);
            view.Appearance.HeaderPanel.Options.UseBackColor = true;
            view.Appearance.HeaderPanel.Options.UseForeColor = true;

            view.ColumnPanelRowHeight = 38;
        }

        /// <summary>
        /// Reads the group's active product IDs from the fast-sale service and makes them both the
        /// group membership and the whole selection, then updates every row and not just the
        /// visible ones. The capture step is skipped in the refilter because the set was just
        /// rebuilt and the visible rows still hold ticks for the previous group.
        /// </summary>
        private void ApplyDestinationGroupMembership(long groupId)
        {
            var ids = new FastSaleLocalService().GetActiveProductIdsForGroup(groupId);
            _alreadyInGroupIds = new HashSet<long>(ids);
            _selectedIds.Clear();
            foreach (var id in _alreadyInGroupIds)
                _selectedIds.Add(id);
            foreach (var r in _allRows)
            {
                r.IsAlreadyInGroup = _alreadyInGroupIds.Contains(r.Id);
                r.IsSelected = _selectedIds.Contains(r.Id);
            }

            ApplyFilter(_pendingSearch, preserveSelections: false);
        }

        /// <summary>
        /// Copies the tick state of each visible row into the ID set, adding or removing it. Ticks
        /// on hidden rows are left as they are in the set.
        /// </summary>
        private void CaptureVisibleSelectionsIntoSet()
        {
            if (_filtered == null)
                return;
            foreach (var r in _filtered)
            {
                if (r.IsSelected)
                    _selectedIds.Add(r.Id);
                else
                    _selectedIds.Remove(r.Id);
            }
        }

        /// <summary>
        /// Ticks or unticks only the rows matching the current search. Example: a search that
        /// leaves three rows visible adds exactly those three IDs, and selections hidden by the
        /// filter are kept.
        /// </summary>
        private void ChkSelectAll_CheckedChanged(object sender, EventArgs e)
        {
            if (_suppressSelectAllEvent || _filtered == null)
                return;
            var on = _chkSelectAll.Checked;
            foreach (var r in _filtered)
            {
                r.IsSelected = on;
                if (on)
                    _selectedIds.Add(r.Id);
                else
                    _selectedIds.Remove(r.Id);
            }

            _view.RefreshData();
        }

        /// <summary>
        /// Checks the box only when every visible row is ticked. An empty list, or a call made
        /// while suppression is on, leaves it unchecked. The suppression flag is set around the
        /// assignment so ChkSelectAll_CheckedChanged returns without changing any row.
        /// </summary>
        private void SyncSelectAllCheckboxFromGrid()
        {
            if (_suppressSelectAllEvent || _filtered == null || _filtered.Count == 0)
            {
                _suppressSelectAllEvent = true;
                _chkSelectAll.Checked = false;
                _suppressSelectAllEvent = false;
                return;
            }

            var allSel = _filtered.All(r => r.IsSelected);
            _suppressSelectAllEvent = true;
            _chkSelectAll.Checked = allSel;
            _suppressSelectAllEvent = false;
        }

        /// <summary>
        /// preserveSelections first saves the visible ticks into the set. The new subset is then
        /// built from the full list, and each row's IsSelected is reset from the set, so a row that
        /// comes back into view shows its earlier tick.
        /// </summary>
        private void ApplyFilter(string raw, bool preserveSelections = true)
        {
            if (preserveSelections)
                CaptureVisibleSelectionsIntoSet();

            // An empty or whitespace query shows the whole catalog, in catalog load order.
            var q = (raw ?? string.Empty).Trim();
            IEnumerable<FastSalePickRow> src = _allRows;
            if (q.Length > 0)
                src = src.Where(r => Matches(r, q));
            var list = src.Select(r =>
            {
                r.IsSelected = _selectedIds.Contains(r.Id);
                return r;
            }).ToList();

            // Suppression covers the data source swap, in case the grid raises events while it
            // rebinds. The select-all box is synced once afterwards.
            _suppressSelectAllEvent = true;
            _filtered = new BindingList<FastSalePickRow>(list);
            _grid.DataSource = _filtered;
            _grid.RefreshDataSource();
            _suppressSelectAllEvent = false;
            SyncSelectAllCheckboxFromGrid();
        }

        /// <summary>
        /// Text matching is left to the shared search helper. It receives name, barcode, code and
        /// the alternative barcodes, which are null for products that have none.
        /// </summary>
        private static bool Matches(FastSalePickRow r, string q)
        {
            if (string.IsNullOrEmpty(q))
                return true;
            return TurkishSearchHelper.MatchesProduct(r.Name, r.Barcode, r.Code, r.AlternativeBarcodes, q);
        }

        /// <summary>
        /// Toggles the focused row and updates the set directly, because this change does not go
        /// through the cell editor and CellValueChanged is not raised. Nothing happens when no data
        /// row has focus.
        /// </summary>
        private void TryConfirmDoubleClickSingle()
        {
            if (_view.GetRow(_view.FocusedRowHandle) is FastSalePickRow row)
            {
                row.IsSelected = !row.IsSelected;
                if (row.IsSelected)
                    _selectedIds.Add(row.Id);
                else
                    _selectedIds.Remove(row.Id);
                _view.RefreshRow(_view.FocusedRowHandle);
                SyncSelectAllCheckboxFromGrid();
            }
        }

        /// <summary>
        /// The visible rows are captured first so the latest ticks are included. The IDs are sorted
        /// ascending. Example: ticks on 42, 7 and 15 return [7, 15, 42].
        /// </summary>
        private void TryConfirmMultiSelection()
        {
            CaptureVisibleSelectionsIntoSet();
            var ids = _selectedIds.OrderBy(id => id).ToList();
            ConfirmAndClose(ids);
        }

        /// <summary>
        /// Copies the IDs into a new list, exposes the first one for single-selection callers (null
        /// when nothing is ticked) and closes the dialog with OK.
        /// </summary>
        private void ConfirmAndClose(IReadOnlyList<long> ids)
        {
            SelectedLocalProductIds = ids != null ? ids.ToList() : new List<long>();
            SelectedLocalProductId = SelectedLocalProductIds.Count > 0 ? SelectedLocalProductIds[0] : (long?)null;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Builds lookups first: group ID to trimmed name, where a later duplicate ID overwrites an
        /// earlier one, and product ID to trimmed alternative barcodes, skipping blank ones. It
        /// then creates one row per active product with a positive ID. Each row's tick comes from
        /// the current selection set, so a reload keeps earlier choices.
        /// </summary>
        private void LoadCatalogRows()
        {
            var groupService = new ProductGroupLocalService();
            var groupNameById = new Dictionary<long, string>();
            foreach (var pg in groupService.GetAllGroups())
            {
                if (pg == null || pg.Id <= 0)
                    continue;
                groupNameById[pg.Id] = (pg.Name ?? string.Empty).Trim();
            }

            var altSvc = new ProductAlternativeBarcodeLocalService();
            var allAlt = altSvc.GetAllActive();
            var altByProductId = new Dictionary<long, List<string>>();
            foreach (var a in allAlt)
            {
                if (a == null || a.ProductId <= 0 || string.IsNullOrWhiteSpace(a.Barcode))
                    continue;
                if (!altByProductId.TryGetValue(a.ProductId, out var list))
                {
                    list = new List<string>();
                    altByProductId[a.ProductId] = list;
                }

                list.Add(a.Barcode.Trim());
            }

            var products = new ProductLocalService().GetAllProductsForEdit().Where(p => p != null && p.Id > 0 && p.IsActive).ToList();
            // Cleared in place rather than replaced, because the field is readonly and every other
            // method reads this same list.
            _allRows.Clear();
            foreach (var p in products)
            {
                // A product whose group is not found gets an empty group name, and one with no
                // alternative barcodes gets null.
                groupNameById.TryGetValue(p.ProductGroupId, out var gn);
                altByProductId.TryGetValue(p.Id, out var alts);
                var row = FastSalePickRow.FromProduct(p, gn, _selectedIds.Contains(p.Id));
                row.AlternativeBarcodes = alts;
                _allRows.Add(row);
            }

            // Artık katalogda bulunmayanları seçim listesinden düş, gruptaki mevcut üyelikleri koru.
            var alive = new HashSet<long>(_allRows.Select(r => r.Id));
            _selectedIds.RemoveWhere(id => !alive.Contains(id) && (_alreadyInGroupIds == null || !_alreadyInGroupIds.Contains(id)));
        }

        /// <summary>
        /// The event may arrive on any thread. Calls on a disposed form are ignored. Before the
        /// handle exists, only the pending flag is set for the Shown handler. From another thread
        /// it re-enters itself on the UI thread through BeginInvoke.
        /// </summary>
        private void OnCatalogDataRefreshed()
        {
            if (IsDisposed)
                return;

            if (!IsHandleCreated)
            {
                _catalogRefreshPending = true;
                return;
            }

            if (InvokeRequired)
            {
                try
                {
                    // BeginInvoke can throw when the handle is destroyed between the checks above
                    // and this call; that refresh is then dropped.
                    BeginInvoke(new Action(OnCatalogDataRefreshed));
                }
                catch (InvalidOperationException)
                {
                }
                return;
            }

            ReloadCatalogPreserveUi();
        }

        /// <summary>
        /// Saves the visible ticks, then takes the search text from the box itself rather than from
        /// the debounced copy, because a pending debounce may not have stored the latest keystrokes
        /// yet. The catalog is then reloaded and the filter re-applied. Before the grid is built,
        /// only the rows are rebuilt.
        /// </summary>
        private void ReloadCatalogPreserveUi()
        {
            CaptureVisibleSelectionsIntoSet();
            var q = _search == null
                ? (_pendingSearch ?? string.Empty)
                : (Convert.ToString(_search.EditValue) ?? string.Empty);
            _pendingSearch = q;
            LoadCatalogRows();
            if (_grid != null)
                ApplyFilter(q);
        }

        /// <summary>
        /// Removing the handler stops the static event from keeping this form alive or calling it
        /// after disposal, and the debounce timer is released with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                PosCatalogLiveSyncService.CatalogDataRefreshed -= OnCatalogDataRefreshed;
                _debounce?.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
