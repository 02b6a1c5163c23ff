/*
 * Lists local products in an editable grid with search, add, delete, bulk price update, save and
 * label printing, and asks a background service to push changes to the cloud. Load sets up the
 * group lookup, the extra price columns and a 700 ms debounce timer, then leaves the first grid
 * bind to the first Shown event. ReloadGrid re-reads every product, filters in memory and binds a
 * fresh BindingList, after which CaptureSnapshots stores a per-row baseline. The save,
 * price-update and inbound-merge paths compare rows with those baselines to decide which rows are
 * edited. Layout follows a resolved profile on resize and DPI change, and many steps write timing
 * and event-count logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrilaTro.Forms
{
    public class FrmUrunler : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Rows bound to the grid. Null until the first ReloadGrid, and the Shown handler and the
        /// save and price buttons use that to tell whether a bind has happened. Every reload
        /// replaces it with a new list, so a reference kept from an earlier list no longer belongs
        /// to the grid.
        /// </summary>
        private System.ComponentModel.BindingList<BrilaTro.Models.LocalProduct> _rows;

        /// <summary>
        /// Total shown by the counter label. It is set from GetProductCount on load, merge and
        /// delete, and from the unfiltered list count in ReloadGrid, so it stays the whole-table
        /// total while a search narrows the rows.
        /// </summary>
        private int _totalDbProductCount;

        /// <summary>
        /// Lookup editor that shows group names in the ProductGroupId column; its group list is
        /// read once, during Load.
        /// </summary>
        private DevExpress.XtraEditors.Repository.RepositoryItemLookUpEdit _groupLookup;

        /// <summary>
        /// Combines bursts of sync requests: each ScheduleOutboundSync restarts it, and one
        /// background sync fires only after 700 ms pass with no new request. It is null before Load
        /// and after the form closes.
        /// </summary>
        private System.Windows.Forms.Timer _outboundDebounce;

        /// <summary>
        /// Set only by RequestUserClose, so OnFormClosing can tell a close from the Kapat button or
        /// Escape apart from other user closes.
        /// </summary>
        private bool _userRequestedClose;

        /// <summary>
        /// True from the start of Load until the deferred Shown bind ends, so search-box changes in
        /// that window do not start a reload before the first bind.
        /// </summary>
        private bool _suppressSearchReload;

        /// <summary>
        /// Makes ArmBindEventCounters attach its handlers once; attaching on every reload would
        /// stack duplicate handlers and multiply each count.
        /// </summary>
        private bool _bindEventCountersArmed;

        /// <summary>
        /// Diagnostic counters. ResetBindEventCounters zeroes the grid and list counters at each
        /// reload, while the form-level ones (handle, load, shown, visible, resize) keep counting
        /// for the form's lifetime. LogBindEventCounters prints all of them.
        /// </summary>
        private int _evtCellValueChanged;

        private int _evtFocusedRowChanged;

        private int _evtSelectionChanged;

        private int _evtCustomColumnDisplayText;

        private int _evtRowCellStyle;

        private int _evtCustomDrawCell;

        private int _evtDataSourceChanged;

        private int _evtRowCountChanged;

        private int _evtListChanged;

        private int _evtCustomRowCellEdit;

        private int _evtValidatingEditor;

        private int _evtHandleCreated;

        private int _evtLoad;

        private int _evtShown;

        private int _evtVisibleChanged;

        private int _evtResize;

        /// <summary>
        /// Lets the responsive-layout open log fire only on the first ApplyResponsiveChrome call.
        /// </summary>
        private bool _layoutLogOnce;

        /// <summary>
        /// Created only when the sector uses color/size variants, and null otherwise; the layout
        /// and click code check for null.
        /// </summary>
        private DevExpress.XtraEditors.SimpleButton _btnVariants;

        private System.ComponentModel.IContainer components;

        private DevExpress.XtraEditors.PanelControl pnlTop;

        private DevExpress.XtraEditors.LabelControl lblTitle;

        private DevExpress.XtraEditors.SimpleButton btnFiyatlariGuncelle;

        private DevExpress.XtraEditors.SimpleButton btnKapat;

        private DevExpress.XtraEditors.PanelControl pnlMain;

        private DevExpress.XtraEditors.PanelControl pnlSearch;

        private DevExpress.XtraEditors.TextEdit txtSearch;

        private DevExpress.XtraEditors.LabelControl lblSearch;

        private DevExpress.XtraEditors.PanelControl pnlGrid;

        private DevExpress.XtraGrid.GridControl gridProducts;

        /// <summary>
        /// Uses check-box row selection, so GetSelectedRows returns the checked rows, and the
        /// delete, print and variant actions act on them.
        /// </summary>
        private DevExpress.XtraGrid.Views.Grid.GridView viewProducts;

        private DevExpress.XtraGrid.Columns.GridColumn colId;

        private DevExpress.XtraGrid.Columns.GridColumn colName;

        private DevExpress.XtraGrid.Columns.GridColumn colBarcode;

        private DevExpress.XtraGrid.Columns.GridColumn colProductGroupId;

        private DevExpress.XtraGrid.Columns.GridColumn colPrice;

        private DevExpress.XtraGrid.Columns.GridColumn colVatRate;

        private DevExpress.XtraGrid.Columns.GridColumn colIsScaleProduct;

        private DevExpress.XtraGrid.Columns.GridColumn colIsActive;

        private DevExpress.XtraEditors.PanelControl pnlCount;

        private DevExpress.XtraEditors.LabelControl lblProductCount;

        private DevExpress.XtraEditors.PanelControl pnlBottom;

        private DevExpress.XtraEditors.SimpleButton btnAdd;

        private DevExpress.XtraEditors.SimpleButton btnBarkodYazdir;

        private DevExpress.XtraEditors.SimpleButton btnRafEtiketiYazdir;

        private DevExpress.XtraEditors.SimpleButton btnDel;

        private DevExpress.XtraEditors.SimpleButton btnSave;

        /// <summary>
        /// Product data access. It is called both on the UI thread and inside Task.Run workers
        /// (delete and batch update).
        /// </summary>
        private readonly BrilaTro.Services.ProductLocalService _productSvc;

        private readonly BrilaTro.Services.ProductGroupLocalService _groupSvc;

        private readonly BrilaTro.Services.AppSettingsService _settings;

        /// <summary>
        /// Fiyat 1 (Price) for each saved product id as of the last capture. Price update picks
        /// rows whose Price differs from this value or that have no entry here.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<long, decimal> _priceSnapshot;

        /// <summary>
        /// Baseline of every editable field for each saved product id, taken at the last capture or
        /// merge. A row that differs from it counts as edited, so save includes it and the inbound
        /// merge leaves it alone.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<long, BrilaTro.Forms.FrmUrunler.ProductEditSnapshot> _rowSnapshot;

        /// <summary>
        /// Caller tag added to each lifecycle log entry; it stays empty until SetLifecycleCaller is
        /// called.
        /// </summary>
        private string _lifecycleCaller;

        /// <summary>
        /// Hash of the last applied layout inputs. The constructor forces the first apply, so this
        /// starting value is never compared against.
        /// </summary>
        private int _layoutFingerprint;

        public FrmUrunler() {
            this._productSvc = new BrilaTro.Services.ProductLocalService();
            this._groupSvc = new BrilaTro.Services.ProductGroupLocalService();
            this._settings = new BrilaTro.Services.AppSettingsService();
            this._priceSnapshot = new System.Collections.Generic.Dictionary<long, decimal>();
            this._rowSnapshot = new System.Collections.Generic.Dictionary<long, BrilaTro.Forms.FrmUrunler.ProductEditSnapshot>();
            this._lifecycleCaller = string.Empty;
            this._layoutFingerprint = int.MinValue;
            // Tells the warmup service about this form before any control is built; the warmup
            // state is then logged, so the log shows the state at the moment the form began
            // opening.
            BrilaTro.Services.DevExpressUrunWarmup.RequestAbortForProductsForm();
            System.Diagnostics.Stopwatch constructorStopwatch = System.Diagnostics.Stopwatch.StartNew();
            BrilaTro.Services.UrunOpenPerfLog.Mark("ctor start");
            BrilaTro.Services.UrunOpenPerfLog.Write("[URUN-OPEN] warmupState=" + BrilaTro.Services.DevExpressUrunWarmup.StateLabel);
            System.Diagnostics.Stopwatch initializeComponentStopwatch = System.Diagnostics.Stopwatch.StartNew();
            this.InitializeComponent();
            BrilaTro.Services.DevExpressUrunWarmup.NotifyProductsFormInitialized();
            BrilaTro.Services.UrunOpenPerfLog.MarkDelta("InitializeComponent", initializeComponentStopwatch.ElapsedMilliseconds);
            // Wired before the handle exists, so the first HandleCreated, VisibleChanged and
            // Resize events are counted.
            this.WireOpenDiagnostics();
            // Forced, because nothing has been applied yet and the fingerprint check must not skip
            // this pass.
            this.ApplyResponsiveChrome(true);
            // Subscribed in a step of its own: a runtime without DpiChanged (Mono) fails only here.
            try { new System.Action(() => this.DpiChanged += this.FrmUrunler_DpiChanged)(); } catch (System.Exception) { }
            // Runs after the first chrome pass, when the variant button did not exist yet. It is
            // placed here at its default size and gets the profile height on the next
            // ApplyResponsiveChrome that passes the fingerprint check.
            this.WireClothingVariantButton();
            BrilaTro.Services.FormWorkingAreaFit.Attach(this);
            BrilaTro.Services.ProductsFormLifecycleLog.LogFormEvent(this, "Constructor", this._lifecycleCaller);
            BrilaTro.Services.UrunOpenPerfLog.MarkDelta("Constructor total", constructorStopwatch.ElapsedMilliseconds);
        }

        private void ApplyResponsiveChrome(bool force = false) {
            BrilaTro.Services.UiLayoutProfile profile = BrilaTro.Services.ResponsiveLayoutService.Resolve(this);
            // Mixes layout kind, short-window flag, client size and DPI into one value. For
            // example, kind 1, not short, 1100x700 at 96 DPI combines 31, 0, 436700, 5543300 and
            // 1632 by XOR. A resize that leaves all of these unchanged returns early and skips
            // rebuilding fonts.
            int fingerprint = ((int)profile.Kind * 31)
                ^ (profile.IsShortWindow ? 1 : 0)
                ^ (ClientSize.Width * 397)
                ^ (ClientSize.Height * 7919)
                ^ (profile.DeviceDpi * 17);
            if (!force && fingerprint == _layoutFingerprint) {
                return;
            }
            _layoutFingerprint = fingerprint;
            // Minimum width is 900 for kind 0 and 1000 otherwise; minimum height is 560 for a
            // short window and 650 otherwise. ClampMin receives both together with the form.
            MinimumSize = BrilaTro.Services.FormWorkingAreaFit.ClampMin(
                this,
                profile.Kind == 0 ? 900 : 1000,
                profile.IsShortWindow ? 560 : 650);
            // Padding is the profile value plus 4. The header is tall enough for a button plus
            // that padding above and below: padding 12 gives 16, and a 40 px button gives
            // max(HeaderRowMinHeight, 72).
            int pad = profile.PanelPadding + 4;
            pnlTop.Padding = new System.Windows.Forms.Padding(pad);
            pnlTop.Height = System.Math.Max(profile.HeaderRowMinHeight, profile.HeaderButtonHeight + pad * 2);
            pnlMain.Padding = new System.Windows.Forms.Padding(pad);
            pnlSearch.Height = System.Math.Max(40, profile.ModalSearchRowHeight + 4);
            pnlBottom.Height = System.Math.Max(52, profile.ClearCartButtonHeight + 16);
            if (pnlCount != null) {
                // Scales with the body font: 11 pt gives round(23.1) = 23, which is raised to the
                // 24 minimum.
                pnlCount.Height = System.Math.Max(24, (int)System.Math.Round(profile.BodyFontPt * 2.1f));
            }
            // One shared height for every chrome button, the larger of the header and clear-cart
            // heights, so the top and bottom rows match.
            int buttonHeight = System.Math.Max(profile.HeaderButtonHeight, profile.ClearCartButtonHeight);
            ApplyChromeButton(btnKapat, buttonHeight, profile);
            ApplyChromeButton(btnFiyatlariGuncelle, buttonHeight, profile);
            ApplyChromeButton(btnAdd, buttonHeight, profile);
            ApplyChromeButton(btnBarkodYazdir, buttonHeight, profile);
            ApplyChromeButton(btnRafEtiketiYazdir, buttonHeight, profile);
            ApplyChromeButton(btnDel, buttonHeight, profile);
            ApplyChromeButton(btnSave, buttonHeight, profile);
            // Gives the variant button the same height, then chains the bottom buttons' Left
            // positions after it again.
            LayoutClothingVariantButton(buttonHeight, profile);
            // Title is six points above the profile title size, capped at 20 pt; a 16 pt title
            // size gives 20.
            lblTitle.Appearance.Font = BrilaTro.Services.ResponsiveLayoutService.UiFont(
                "Segoe UI", System.Math.Min(20f, profile.TitleFontPt + 6f), System.Drawing.FontStyle.Bold);
            lblSearch.Appearance.Font = BrilaTro.Services.ResponsiveLayoutService.UiFont(
                "Segoe UI", profile.BodyFontPt, System.Drawing.FontStyle.Regular);
            txtSearch.Properties.Appearance.Font = BrilaTro.Services.ResponsiveLayoutService.UiFont(
                "Segoe UI", profile.BodyFontPt, System.Drawing.FontStyle.Regular);
            if (lblProductCount != null) {
                // The count label never goes below 9.5 pt.
                lblProductCount.Appearance.Font = BrilaTro.Services.ResponsiveLayoutService.UiFont(
                    "Segoe UI Semibold", System.Math.Max(9.5f, profile.BodyFontPt), System.Drawing.FontStyle.Bold);
            }
            if (gridProducts != null) {
                gridProducts.Dock = System.Windows.Forms.DockStyle.Fill;
            }
            if (!_layoutLogOnce) {
                _layoutLogOnce = true;
                BrilaTro.Services.ResponsiveLayoutService.LogFormOpen(this, "FrmUrunler", profile);
            }
        }

        /// <summary>
        /// Sets the height and a bold font 0.75 pt above the body size. Width and position are left
        /// to the caller, and a null button is skipped.
        /// </summary>
        private static void ApplyChromeButton(DevExpress.XtraEditors.SimpleButton btn, int height, BrilaTro.Services.UiLayoutProfile p) {
            if (btn == null) {
                return;
            }
            btn.Height = height;
            btn.Appearance.Font = BrilaTro.Services.ResponsiveLayoutService.UiFont(
                "Segoe UI", p.BodyFontPt + 0.75f, System.Drawing.FontStyle.Bold);
        }

        private void WireClothingVariantButton() {
            // Without the variant feature no button is created, and LayoutClothingVariantButton
            // then leaves the designer positions as they are.
            if (!BrilaTro.Services.RetailSectorSettings.Features.UsesColorSizeVariants || pnlBottom == null) {
                return;
            }
            // Placed 10 px right of the add button with the same size as the designer buttons. The
            // layout call at the end moves the buttons after it to make room.
            _btnVariants = new DevExpress.XtraEditors.SimpleButton {
                Text = "Renk / Beden",
                Size = new System.Drawing.Size(148, 46),
                Location = new System.Drawing.Point(btnAdd.Right + 10, btnAdd.Top),
                Cursor = System.Windows.Forms.Cursors.Hand
            };
            _btnVariants.Appearance.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Bold);
            _btnVariants.Appearance.Options.UseFont = true;
            _btnVariants.Click += BtnVariants_Click;
            pnlBottom.Controls.Add(_btnVariants);
            LayoutClothingVariantButton(null, null);
        }

        /// <summary>
        /// Chains the bottom buttons with 10 px gaps after the add button: variant, barcode, shelf
        /// label, delete, save. With add at 0 and width 148, variant lands at 158; barcode moves
        /// from 158 to 316, shelf label to 474, delete to 652 and save to 774. Chrome is applied
        /// only when both a height and a profile are passed.
        /// </summary>
        private void LayoutClothingVariantButton(int? buttonHeight = null, BrilaTro.Services.UiLayoutProfile profile = null) {
            if (_btnVariants == null || btnAdd == null) {
                return;
            }
            if (profile != null && buttonHeight.HasValue) {
                ApplyChromeButton(_btnVariants, buttonHeight.Value, profile);
            }
            _btnVariants.Location = new System.Drawing.Point(btnAdd.Right + 10, btnAdd.Top);
            if (btnBarkodYazdir != null) {
                btnBarkodYazdir.Left = _btnVariants.Right + 10;
            }
            if (btnRafEtiketiYazdir != null) {
                btnRafEtiketiYazdir.Left = (btnBarkodYazdir != null ? btnBarkodYazdir.Right : _btnVariants.Right) + 10;
            }
            if (btnDel != null) {
                btnDel.Left = (btnRafEtiketiYazdir != null ? btnRafEtiketiYazdir.Right : btnBarkodYazdir.Right) + 10;
            }
            if (btnSave != null) {
                btnSave.Left = btnDel.Right + 10;
            }
        }

        private void BtnVariants_Click(object sender, System.EventArgs e) {
            // Only rows with a database id count, because the variant dialog is opened for that
            // id.
            var selected = GetSelectedProducts().Where(p => p.Id > 0).ToList();
            // Exactly one product must be selected; zero or several show the same notice.
            if (selected.Count != 1) {
                DevExpress.XtraEditors.XtraMessageBox.Show(this, "Renk / beden için tek bir ürün seçin.", Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            using (var vf = new FrmProductVariants(selected[0].Id, selected[0].Name)) {
                if (vf.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) {
                    // The grid reloads only on OK, using the current search text so the result
                    // matches what was shown.
                    ReloadGrid(txtSearch.Text);
                }
            }
        }

        /// <summary>
        /// Invalidates the layout cache before the forced re-apply, so Resolve runs again for the
        /// new DPI; forcing skips the fingerprint check.
        /// </summary>
        private void FrmUrunler_DpiChanged(object sender,
            System.Windows.Forms.DpiChangedEventArgs e)
        {
            BrilaTro.Services.ResponsiveLayoutService.InvalidateCache();
            ApplyResponsiveChrome(true);
        }

        protected override void OnResize(
            System.EventArgs e)
        {
            base.OnResize(e);
            // No layout before the handle exists, and none while minimized, when the client area
            // is not the real layout size.
            if (!IsHandleCreated || WindowState == System.Windows.Forms.FormWindowState.Minimized) {
                return;
            }
            ApplyResponsiveChrome(false);
        }

        public void SetLifecycleCaller(string caller) {
            // Null is stored as empty, so later log calls always get a string.
            _lifecycleCaller = caller ?? string.Empty;
            BrilaTro.Services.ProductsFormLifecycleLog.LogFormEvent(this, "SetLifecycleCaller", _lifecycleCaller);
        }

        /// <summary>
        /// Counts form-level events for the open-time log. HandleCreated and Shown are logged every
        /// time; VisibleChanged is logged only for its first four occurrences and Resize for its
        /// first six, which limits entries from repeated layout passes.
        /// </summary>
        private void WireOpenDiagnostics() {
            HandleCreated += (s, e) => {
                _evtHandleCreated++;
                BrilaTro.Services.UrunOpenPerfLog.Mark(
                    "HandleCreated",
                    "count=" + _evtHandleCreated.ToString(
                        System.Globalization.CultureInfo.InvariantCulture));
                };
            Shown += (s, e) => {
                _evtShown++;
                BrilaTro.Services.UrunOpenPerfLog.Mark(
                    "Shown",
                    "count=" + _evtShown.ToString(
                        System.Globalization.CultureInfo.InvariantCulture));
                };
            VisibleChanged += (s, e) => {
                _evtVisibleChanged++;
                if (_evtVisibleChanged <= 4) {
                    BrilaTro.Services.UrunOpenPerfLog.Mark(
                        "VisibleChanged",
                        "visible=" + Visible + " count=" + _evtVisibleChanged);
                }
                };
            Resize += (s, e) => {
                _evtResize++;
                if (_evtResize <= 6) {
                    BrilaTro.Services.UrunOpenPerfLog.Mark(
                        "Resize",
                        "count=" + _evtResize + " size="
                        + ClientSize.Width + "x" + ClientSize.Height);
                }
                };
        }

        /// <summary>
        /// Attaches counting handlers to the view and grid once. ReloadGrid calls it on every
        /// reload, but only the first call after the controls exist attaches anything; later calls
        /// return at the armed check.
        /// </summary>
        private void ArmBindEventCounters() {
            if (_bindEventCountersArmed || viewProducts == null || gridProducts == null) {
                return;
            }
            _bindEventCountersArmed = true;
            viewProducts.CellValueChanged += (s, e) => { _evtCellValueChanged++; };
            viewProducts.FocusedRowChanged += (s, e) => { _evtFocusedRowChanged++; };
            viewProducts.SelectionChanged += (s, e) => { _evtSelectionChanged++; };
            viewProducts.CustomColumnDisplayText += (s, e) => { _evtCustomColumnDisplayText++; };
            viewProducts.RowCellStyle += (s, e) => { _evtRowCellStyle++; };
            viewProducts.CustomDrawCell += (s, e) => { _evtCustomDrawCell++; };
            viewProducts.CustomRowCellEdit += (s, e) => { _evtCustomRowCellEdit++; };
            viewProducts.ValidatingEditor += (s, e) => { _evtValidatingEditor++; };
            viewProducts.RowCountChanged += (s, e) => { _evtRowCountChanged++; };
            gridProducts.DataSourceChanged += (s, e) => { _evtDataSourceChanged++; };
        }

        /// <summary>
        /// Zeroes only the grid and list counters. The form-level counters keep running, so the log
        /// still shows their totals since construction.
        /// </summary>
        private void ResetBindEventCounters() {
            _evtCellValueChanged = 0;
            _evtFocusedRowChanged = 0;
            _evtSelectionChanged = 0;
            _evtCustomColumnDisplayText = 0;
            _evtRowCellStyle = 0;
            _evtCustomDrawCell = 0;
            _evtDataSourceChanged = 0;
            _evtRowCountChanged = 0;
            _evtListChanged = 0;
            _evtCustomRowCellEdit = 0;
            _evtValidatingEditor = 0;
        }

        /// <summary>
        /// Writes every counter on one line, tagged with the phase, so the before and after states
        /// of one reload can be compared.
        /// </summary>
        private void LogBindEventCounters(string phase) {
            BrilaTro.Services.UrunOpenPerfLog.Write(
                "[URUN-OPEN] EVENT COUNT @ " + phase
                + " CellValueChanged=" + _evtCellValueChanged
                + " FocusedRowChanged=" + _evtFocusedRowChanged
                + " SelectionChanged=" + _evtSelectionChanged
                + " CustomColumnDisplayText=" + _evtCustomColumnDisplayText
                + " RowCellStyle=" + _evtRowCellStyle
                + " CustomDrawCell=" + _evtCustomDrawCell
                + " CustomRowCellEdit=" + _evtCustomRowCellEdit
                + " ValidatingEditor=" + _evtValidatingEditor
                + " DataSourceChanged=" + _evtDataSourceChanged
                + " RowCountChanged=" + _evtRowCountChanged
                + " ListChanged=" + _evtListChanged
                + " HandleCreated=" + _evtHandleCreated
                + " Load=" + _evtLoad
                + " Shown=" + _evtShown
                + " VisibleChanged=" + _evtVisibleChanged
                + " Resize=" + _evtResize);
        }

        private void FrmUrunler_Load(object sender, System.EventArgs e) {
            _evtLoad++;
            // Search reloads stay off until the deferred Shown bind has run; that handler clears
            // the flag.
            _suppressSearchReload = true;
            BrilaTro.Services.UrunOpenPerfLog.Mark(
                "Load start",
                "count="
                + _evtLoad.ToString(
                    System.Globalization.CultureInfo.InvariantCulture));
            BrilaTro.Services.ProductsFormLifecycleLog.LogFormEvent(this, "Load", _lifecycleCaller);
            // Armed here, so events raised while the lookup and columns are set up are already
            // counted.
            ArmBindEventCounters();
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            SetupGroupLookup();
            BrilaTro.Services.UrunOpenPerfLog.MarkDelta(
                "SetupGroupLookup total", stopwatch.ElapsedMilliseconds);
            if (colPrice != null) {
                // A newly constructed CultureInfo is writable, which is why its currency symbol
                // can be set. The c2 format then shows two decimals with Turkish separators, e.g.
                // 1234.5 as 1.234,50 with the lira sign.
                var tr = new System.Globalization.CultureInfo("tr-TR");
                tr.NumberFormat.CurrencySymbol = "₺";
                colPrice.Caption = "Fiyat 1";
                colPrice.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                colPrice.DisplayFormat.FormatString = "c2";
                colPrice.DisplayFormat.Format = tr;
                colPrice.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
                // Fiyat 2 and Fiyat 3 are added only when the view has no column under the
                // "colPrice2" key.
                if (viewProducts.Columns["colPrice2"] == null) {
                    // Visible indexes 4 and 5 are the slots after Fiyat 1 at index 3, where the
                    // designer had VAT % and Tartım.
                    var colPrice2 = new DevExpress.XtraGrid.Columns.GridColumn {
                        Name = "colPrice2",
                        Caption = "Fiyat 2",
                        FieldName = "Price2",
                        Visible = true,
                        VisibleIndex = 4,
                        Width = 100
                    };
                    colPrice2.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    colPrice2.DisplayFormat.FormatString = "c2";
                    colPrice2.DisplayFormat.Format = tr;
                    colPrice2.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
                    var colPrice3 = new DevExpress.XtraGrid.Columns.GridColumn {
                        Name = "colPrice3",
                        Caption = "Fiyat 3",
                        FieldName = "Price3",
                        Visible = true,
                        VisibleIndex = 5,
                        Width = 100
                    };
                    colPrice3.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    colPrice3.DisplayFormat.FormatString = "c2";
                    colPrice3.DisplayFormat.Format = tr;
                    colPrice3.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
                    viewProducts.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colPrice2, colPrice3 });
                }
            }
            // Edit permission is checked per cell when an editor is about to open.
            viewProducts.ShowingEditor += viewProducts_ShowingEditor;
            viewProducts.CellValueChanged += viewProducts_CellValueChanged;
            // Until this point ScheduleOutboundSync has no timer and starts a sync at once.
            _outboundDebounce = new System.Windows.Forms.Timer { Interval = 700 };
            _outboundDebounce.Tick += (s, ev) => {
                _outboundDebounce.Stop();
                BrilaTro.Services.ProductOutboundSyncService.RequestBackgroundSync(_settings);
                };
            // The counter comes from a count query before any rows load, so the label is right
            // while the grid is still empty.
            _totalDbProductCount = _productSvc.GetProductCount();
            UpdateProductCounter();
            // Removing before adding keeps exactly one subscription even if Load runs more than
            // once.
            Shown -= FrmUrunler_Shown_InitialGridBind;
            Shown += FrmUrunler_Shown_InitialGridBind;
            BrilaTro.Services.UrunOpenPerfLog.Mark("Load end (grid bind deferred to Shown)");
        }

        private void FrmUrunler_Shown_InitialGridBind(object sender, System.EventArgs e) {
            // Unsubscribes itself, so the initial bind is tried only on the first Shown.
            Shown -= FrmUrunler_Shown_InitialGridBind;
            // If a reload already bound rows, only search is turned back on.
            if (_rows != null) {
                _suppressSearchReload = false;
                return;
            }
            BrilaTro.Services.UrunOpenPerfLog.Mark("Shown-initial-bind start");
            var prevCursor = System.Windows.Forms.Cursor.Current;
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            try {
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                // Runs after the form is visible, so the full product read and bind happen behind
                // a wait cursor instead of delaying the first paint.
                ReloadGrid(null);
                BrilaTro.Services.UrunOpenPerfLog.MarkDelta(
                    "ReloadGrid total", sw.ElapsedMilliseconds);
                LogBindEventCounters("after Shown/ReloadGrid");
            }
            finally {
                // Cleared in finally, so search works again even if the reload throws.
                _suppressSearchReload = false;
                System.Windows.Forms.Cursor.Current = prevCursor;
            }
            BrilaTro.Services.UrunOpenPerfLog.Mark("Shown-initial-bind end");
        }

        /// <summary>
        /// Reads all groups once and binds them to a lookup editor in which Id is the stored value
        /// and Name is displayed; a null value shows an em dash. The DB time and the bind time are
        /// logged separately.
        /// </summary>
        private void SetupGroupLookup() {
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            var groups = _groupSvc.GetAllGroups();
            BrilaTro.Services.UrunOpenPerfLog.MarkDelta(
                "SetupGroupLookup DB", sw.ElapsedMilliseconds,
                "groups=" + (groups?.Count ?? 0));
            sw = System.Diagnostics.Stopwatch.StartNew();
            _groupLookup = new DevExpress.XtraEditors.Repository.RepositoryItemLookUpEdit {
                DataSource = groups,
                DisplayMember = "Name",
                ValueMember = "Id",
                NullText = "—"
            };
            // Clears any column list so the dropdown shows only the name, under the Grup header.
            _groupLookup.Columns.Clear();
            _groupLookup.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Name", "Grup"));
            // Registered in the grid's repository before it is assigned to the group column.
            gridProducts.RepositoryItems.Add(_groupLookup);
            colProductGroupId.ColumnEdit = _groupLookup;
            BrilaTro.Services.UrunOpenPerfLog.MarkDelta(
                "SetupGroupLookup bind", sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Restarting the timer moves the sync 700 ms past the latest call. For example, calls at
        /// 0, 300 and 600 ms produce one sync at about 1300 ms. With no timer (before Load or after
        /// close) the sync is requested at once.
        /// </summary>
        private void ScheduleOutboundSync() {
            if (_outboundDebounce == null) {
                BrilaTro.Services.ProductOutboundSyncService.RequestBackgroundSync(_settings);
                return;
            }
            _outboundDebounce.Stop();
            _outboundDebounce.Start();
        }

        private void viewProducts_CellValueChanged(object sender, DevExpress.XtraGrid.Views.Base.CellValueChangedEventArgs e) {
        }

        /// <summary>
        /// Re-reads every product on each call and filters in memory, so a search keystroke costs a
        /// full read. A null or whitespace filter shows all rows. The previous list is dropped, and
        /// with it any edits not yet saved.
        /// </summary>
        private void ReloadGrid(string filter = null) {
            ResetBindEventCounters();
            ArmBindEventCounters();
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            var products = _productSvc.GetAllProductsForEdit();
            // Total taken before filtering, so the counter can show filtered count over total.
            _totalDbProductCount = products?.Count ?? 0;
            BrilaTro.Services.UrunOpenPerfLog.MarkDelta(
                "Product SELECT+mapping", sw.ElapsedMilliseconds,
                "count=" + (products?.Count ?? 0).ToString(
                    System.Globalization.CultureInfo.InvariantCulture));
            if (!string.IsNullOrWhiteSpace(filter)) {
                sw = System.Diagnostics.Stopwatch.StartNew();
                // The trimmed keyword is matched by TurkishSearchHelper against name, barcode and
                // code, with null passed as the fourth argument.
                string kw = filter.Trim();
                products = products.Where(p =>
                    BrilaTro.Services.TurkishSearchHelper.MatchesProduct(p.Name, p.Barcode, p.Code, null, kw)).ToList();
                BrilaTro.Services.UrunOpenPerfLog.MarkDelta(
                    "Product filter", sw.ElapsedMilliseconds,
                    "count=" + products.Count);
            }
            sw = System.Diagnostics.Stopwatch.StartNew();
            _rows = new System.ComponentModel.BindingList<BrilaTro.Models.LocalProduct>(products);
            // Attached per list, because every reload binds a new list object.
            _rows.ListChanged += (s, e) => { _evtListChanged++; };
            BrilaTro.Services.UrunOpenPerfLog.MarkDelta(
                "BindingList create", sw.ElapsedMilliseconds,
                "count=" + _rows.Count);
            sw = System.Diagnostics.Stopwatch.StartNew();
            // Taken right after the list is built and before any edit, so every row starts
            // unedited.
            CaptureSnapshots();
            BrilaTro.Services.UrunOpenPerfLog.MarkDelta(
                "CaptureSnapshots", sw.ElapsedMilliseconds);
            // Sort state and selection mode are only logged here; nothing is changed.
            string sortBefore = viewProducts != null
                ? "sortCount=" + viewProducts.SortInfo.Count
                    + (viewProducts.SortInfo.Count > 0
                        ? " first=" + viewProducts.SortInfo[0].Column?.FieldName + ":" + viewProducts.SortInfo[0].SortOrder
                        : string.Empty)
                : "no-view";
            BrilaTro.Services.UrunOpenPerfLog.Write(
                "[URUN-OPEN] Grid sort state before bind | " + sortBefore
                + " | MultiSelectMode=" + (viewProducts != null
                    ? viewProducts.OptionsSelection.MultiSelectMode.ToString() : "?"));
            System.Diagnostics.Stopwatch bindSw = System.Diagnostics.Stopwatch.StartNew();
            // The grid and view updates are paired so the grid lays out once for the assignment,
            // and finally ends both even if binding throws.
            gridProducts.BeginUpdate();
            viewProducts.BeginDataUpdate();
            try {
                // Without a handle, ForceInitialize is called first so the view is initialized
                // before the data source is set.
                if (!gridProducts.IsHandleCreated) {
                    gridProducts.ForceInitialize();
                }
                gridProducts.DataSource = _rows;
            }
            finally {
                viewProducts.EndDataUpdate();
                gridProducts.EndUpdate();
            }
            BrilaTro.Services.UrunOpenPerfLog.MarkDelta(
                "DataSource assignment", bindSw.ElapsedMilliseconds);
            LogBindEventCounters("after DataSource");
            System.Diagnostics.Stopwatch layoutSw = System.Diagnostics.Stopwatch.StartNew();
            try {
                // A layout failure is swallowed, so the counter update after it still runs.
                viewProducts.LayoutChanged();
            } catch {
            }
            BrilaTro.Services.UrunOpenPerfLog.MarkDelta(
                "Grid first layout", layoutSw.ElapsedMilliseconds);
            LogBindEventCounters("after LayoutChanged");
            UpdateProductCounter();
        }

        /// <summary>
        /// Rebuilds both baselines from the current rows. Clearing first drops ids no longer in the
        /// list, for example rows hidden by a filter. Rows without a positive id get no entry and
        /// are handled as new rows by id.
        /// </summary>
        private void CaptureSnapshots() {
            _priceSnapshot.Clear();
            _rowSnapshot.Clear();
            if (_rows == null) {
                return;
            }
            foreach (var p in _rows) {
                if (p != null && p.Id > 0) {
                    _priceSnapshot[p.Id] = p.Price;
                    _rowSnapshot[p.Id] = CaptureRow(p);
                }
            }
        }

        /// <summary>
        /// Copies current database values into grid rows the user has not edited. Off the UI thread
        /// it queues itself with BeginInvoke and returns at once; a failed BeginInvoke or a failed
        /// read is ignored. Rows are changed in place, and the grid refreshes once if any row
        /// changed.
        /// </summary>
        public void MergeInboundProductsFromLocalDb() {
            if (IsDisposed) {
                return;
            }
            if (InvokeRequired) {
                try {
                    BeginInvoke(new Action(MergeInboundProductsFromLocalDb));
                } catch {
                }
                return;
            }
            // Nothing is merged before the first bind or when the filter leaves no rows.
            if (_rows == null || _rows.Count == 0) {
                return;
            }
            List<BrilaTro.Models.LocalProduct> fresh;
            try {
                fresh = _productSvc.GetAllProductsForEdit();
            } catch {
                return;
            }
            // Indexes the fresh rows by id; a repeated id keeps the last one read.
            var byId = new Dictionary<long, BrilaTro.Models.LocalProduct>();
            foreach (var fp in fresh) {
                if (fp != null && fp.Id > 0) {
                    byId[fp.Id] = fp;
                }
            }
            int updated = 0;
            foreach (var row in _rows) {
                if (row == null || row.Id <= 0) {
                    continue;
                }
                FrmUrunler.ProductEditSnapshot snap;
                // Rows that differ from their snapshot hold user edits and are skipped, so a merge
                // never overwrites them. A row with no snapshot entry is not skipped here.
                if (_rowSnapshot.TryGetValue(row.Id, out snap) && IsRowDirty(row, snap)) {
                    continue;
                }
                BrilaTro.Models.LocalProduct up;
                // A row whose id is missing from the fresh read stays in the grid unchanged.
                if (!byId.TryGetValue(row.Id, out up) || up == null) {
                    continue;
                }
                // StockQuantity is not part of this comparison, so a change only there does not
                // trigger a merge.
                if (row.Price == up.Price && row.Price2 == up.Price2 && row.Price3 == up.Price3
                    && row.VatRate == up.VatRate
                    && row.IsActive == up.IsActive && row.IsScaleProduct == up.IsScaleProduct
                    && row.ProductGroupId == up.ProductGroupId
                    && string.Equals(row.Name ?? string.Empty, up.Name ?? string.Empty, System.StringComparison.Ordinal)
                    && string.Equals(row.Barcode ?? string.Empty, up.Barcode ?? string.Empty, System.StringComparison.Ordinal)) {
                    continue;
                }
                // Copies every field, including StockQuantity and CloudId, which the snapshot does
                // not track, then retakes both baselines so the merged values count as unedited.
                row.Name = up.Name;
                row.Barcode = up.Barcode;
                row.ProductGroupId = up.ProductGroupId;
                row.Price = up.Price;
                row.Price2 = up.Price2;
                row.Price3 = up.Price3;
                row.VatRate = up.VatRate;
                row.IsActive = up.IsActive;
                row.IsScaleProduct = up.IsScaleProduct;
                row.StockQuantity = up.StockQuantity;
                row.CloudId = up.CloudId;
                _priceSnapshot[row.Id] = row.Price;
                _rowSnapshot[row.Id] = CaptureRow(row);
                updated++;
            }
            // Refresh and a new total happen only when at least one row changed.
            if (updated > 0) {
                gridProducts.RefreshDataSource();
                _totalDbProductCount = _productSvc.GetProductCount();
                UpdateProductCounter();
                BrilaTro.Services.SyncPerfLog.Write(
                    "[SIGNALR]",
                    "Local product rows merged count="
                    + updated.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Copies exactly the fields that IsRowDirty compares, with null name and barcode stored as
        /// empty to match its normalization.
        /// </summary>
        private static FrmUrunler.ProductEditSnapshot CaptureRow(BrilaTro.Models.LocalProduct p) {
            return new ProductEditSnapshot {
                Name = p.Name ?? string.Empty,
                Barcode = p.Barcode ?? string.Empty,
                ProductGroupId = p.ProductGroupId,
                Price = p.Price,
                Price2 = p.Price2,
                Price3 = p.Price3,
                VatRate = p.VatRate,
                IsActive = p.IsActive,
                IsScaleProduct = p.IsScaleProduct
            };
        }

        /// <summary>
        /// True when there is no snapshot or any tracked field differs. Text is compared ordinally
        /// after null becomes empty, so null and empty are equal but a case change counts as an
        /// edit. A price going from 10.00 to 10.50 makes the row dirty; a stock change does not.
        /// </summary>
        private static bool IsRowDirty(BrilaTro.Models.LocalProduct p, FrmUrunler.ProductEditSnapshot snap) {
            if (snap == null) {
                return true;
            }
            return !string.Equals(p.Name ?? string.Empty, snap.Name ?? string.Empty, System.StringComparison.Ordinal)
                || !string.Equals(p.Barcode ?? string.Empty, snap.Barcode ?? string.Empty, System.StringComparison.Ordinal)
                || p.ProductGroupId != snap.ProductGroupId
                || p.Price != snap.Price
                || p.Price2 != snap.Price2
                || p.Price3 != snap.Price3
                || p.VatRate != snap.VatRate
                || p.IsActive != snap.IsActive
                || p.IsScaleProduct != snap.IsScaleProduct;
        }

        private void txtSearch_EditValueChanged(object sender, System.EventArgs e) {
            // Skipped during the open sequence; otherwise every text change reloads the grid with
            // the new filter.
            if (_suppressSearchReload) {
                return;
            }
            ReloadGrid(txtSearch.Text);
        }

        /// <summary>
        /// Marshals to the UI thread when needed, ignoring a failed BeginInvoke. With search text
        /// it shows shown/total, e.g. 12 matches among 840 give "Gösterilen: 12 / 840"; without it,
        /// only the total.
        /// </summary>
        private void UpdateProductCounter() {
            if (lblProductCount == null) {
                return;
            }
            if (InvokeRequired) {
                try {
                    BeginInvoke(new System.Action(UpdateProductCounter));
                } catch {
                }
                return;
            }
            int dbTotal = _totalDbProductCount;
            if (!string.IsNullOrWhiteSpace(txtSearch?.Text)) {
                // Uses the view's row count only when no list has been bound yet.
                int shown = _rows != null ? _rows.Count : (viewProducts != null ? viewProducts.DataRowCount : 0);
                lblProductCount.Text = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Gösterilen: {0} / {1}",
                    shown,
                    dbTotal);
                return;
            }
            lblProductCount.Text = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Toplam Ürün: {0}",
                dbTotal);
        }

        /// <summary>
        /// Price columns need only the price-update permission, and every other column needs the
        /// edit permission. Cancelling keeps the cell editor from opening.
        /// </summary>
        private void viewProducts_ShowingEditor(object sender, System.ComponentModel.CancelEventArgs e) {
            string colName = viewProducts.FocusedColumn == null ? string.Empty : viewProducts.FocusedColumn.FieldName;
            if (colName == "Price" || colName == "Price2" || colName == "Price3") {
                if (!BrilaTro.Services.DesktopPosPermissions.Allows("DesktopUrun.FiyatGuncelle")) {
                    e.Cancel = true;
                }
                return;
            }
            if (!BrilaTro.Services.DesktopPosPermissions.Allows("DesktopUrun.Duzenle")) {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Puts Fiyat 1–3 back to their snapshot values. Rows without an id or without a snapshot
        /// are left alone. Save uses this when price permission is off, so price edits drop while
        /// other edits still go through.
        /// </summary>
        private void RestoreSavedPrices(BrilaTro.Models.LocalProduct p) {
            FrmUrunler.ProductEditSnapshot snap;
            if (p == null || p.Id <= 0 || !_rowSnapshot.TryGetValue(p.Id, out snap)) {
                return;
            }
            p.Price = snap.Price;
            p.Price2 = snap.Price2;
            p.Price3 = snap.Price3;
        }

        private void btnAdd_Click(object sender, System.EventArgs e) {
            if (BrilaTro.Services.DesktopPosPermissions.Deny(this, "DesktopUrun.Ekle", "Ürün Ekle")) {
                return;
            }
            // At least one product group must exist before the add dialog opens.
            if (_groupSvc.GetAllGroups().Count == 0) {
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    this,
                    "Önce Ürün Grupları menüsünden en az bir grup ekleyin.",
                    Text,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Exclamation);
                return;
            }
            using (var frm = new FrmUrunEkle()) {
                // A cancelled dialog or a non-positive created id leaves the grid as it is.
                if (frm.ShowDialog(this) != System.Windows.Forms.DialogResult.OK || frm.CreatedProductId <= 0) {
                    return;
                }
                string keepSearch = txtSearch.Text;
                // The reload keeps the current search, so the new product gets focus only if it
                // matches that search.
                ReloadGrid(keepSearch);
                int focus = -1;
                // Scans row handles in view order and focuses the first row carrying the new id.
                for (int i = 0; i < viewProducts.RowCount; i++) {
                    var p = viewProducts.GetRow(i) as BrilaTro.Models.LocalProduct;
                    if (p != null && p.Id == frm.CreatedProductId) {
                        focus = i;
                        break;
                    }
                }
                if (focus >= 0) {
                    viewProducts.FocusedRowHandle = focus;
                    viewProducts.MakeRowVisible(focus);
                }
                ScheduleOutboundSync();
                // With the variant feature on, the variant dialog opens for the new product at
                // once; an empty name is shown as "Yeni ürün".
                if (BrilaTro.Services.RetailSectorSettings.Features.UsesColorSizeVariants) {
                    string variantName = string.IsNullOrWhiteSpace(frm.CreatedProductName) ? "Yeni ürün" : frm.CreatedProductName;
                    using (var vf = new FrmProductVariants(frm.CreatedProductId, variantName)) {
                        vf.ShowDialog(this);
                    }
                }
                DevExpress.XtraEditors.XtraMessageBox.Show(this, "Ürün kaydedildi.", Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Deletes the selected products locally on a worker thread, removes them from the grid,
        /// then sends the pending cloud queue in rounds until it is empty. The buttons that change
        /// data stay disabled meanwhile.
        /// </summary>
        private async void btnDel_Click(object sender, System.EventArgs e) {
            if (BrilaTro.Services.DesktopPosPermissions.Deny(this, "DesktopUrun.Sil", "Ürün Sil")) {
                return;
            }
            var selected = GetSelectedProducts();
            if (selected.Count == 0) {
                DevExpress.XtraEditors.XtraMessageBox.Show(this, "Silmek için en az bir ürün seçin (soldaki kutu).", Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            string confirmText = selected.Count == 1
                ? "Seçili ürün silinsin mi? (Buluttan da silinir)"
                : selected.Count + " ürün silinsin mi? (Buluttan da silinir)";
            var confirm = DevExpress.XtraEditors.XtraMessageBox.Show(this, confirmText, Text, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);
            if (confirm != System.Windows.Forms.DialogResult.Yes) {
                return;
            }
            var toDelete = selected.ToList();
            // Rows without a database id are still removed from the grid but are not sent for
            // deletion.
            var ids = toDelete
                .Where(p => p.Id > 0)
                .Select(p => p.Id)
                .ToList();
            btnDel.Enabled = false;
            btnAdd.Enabled = false;
            btnSave.Enabled = false;
            btnFiyatlariGuncelle.Enabled = false;
            using (var progress = new BrilaTro.Forms.BulkDeleteProgressForm()) {
                progress.ShowCentered(this);
                // Max(1, …) keeps the progress total above zero when no selected row had an id.
                progress.SetProgress(0, System.Math.Max(1, ids.Count), "Yerel ürünler siliniyor...");
                // Lets the progress form paint before the worker starts.
                System.Windows.Forms.Application.DoEvents();
                try {
                    await System.Threading.Tasks.Task.Run(() => {
                        _productSvc.DeleteProducts(ids, (cur, tot) => {
                            progress.SetProgress(cur, tot, "Yerel ürünler siliniyor...");
                        });
                    }).ConfigureAwait(true);
                    foreach (var p in toDelete) {
                        // Removes the same objects that were selected, so it also removes unsaved
                        // rows.
                        _rows.Remove(p);
                    }
                    viewProducts.ClearSelection();
                    gridProducts.RefreshDataSource();
                    _totalDbProductCount = _productSvc.GetProductCount();
                    UpdateProductCounter();
                    var outbound = new BrilaTro.Services.ProductOutboundSyncService(_settings);
                    int round = 0;
                    // Stops when the queue is empty, when a sync is skipped, when it fails (after
                    // a warning), when it attempts nothing, or after the 51st round.
                    while (true) {
                        int pending = BrilaTro.Services.ProductOutboundSyncService.CountPendingProductQueue();
                        if (pending <= 0) {
                            break;
                        }
                        // Progress is ids minus pending, e.g. 10 deleted with 4 pending shows 6 of
                        // 10. The floor at zero covers a queue holding more entries than this
                        // delete added.
                        progress.SetProgress(
                            System.Math.Max(0, ids.Count - pending),
                            ids.Count,
                            "Buluta silme gönderiliyor... (tur " + (++round) + ")");
                        System.Windows.Forms.Application.DoEvents();
                        var sync = await outbound.SyncPendingProductsAsync().ConfigureAwait(true);
                        if (sync != null && sync.Skipped) {
                            break;
                        }
                        if (sync != null && !sync.Success) {
                            DevExpress.XtraEditors.XtraMessageBox.Show(
                                this,
                                "Yerelde silindi; bulut senkronu: " + (sync.Message ?? "hata"),
                                Text,
                                System.Windows.Forms.MessageBoxButtons.OK,
                                System.Windows.Forms.MessageBoxIcon.Warning);
                            break;
                        }
                        if (sync != null && sync.Attempted == 0) {
                            break;
                        }
                        if (round > 50) {
                            break;
                        }
                    }
                } catch (System.Exception ex) {
                    DevExpress.XtraEditors.XtraMessageBox.Show(this, "Silme hatası: " + ex.Message, Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                } finally {
                    progress.Close();
                }
            }
            // Reached after success and after a handled error alike, since the catch swallows the
            // exception.
            btnDel.Enabled = true;
            btnAdd.Enabled = true;
            btnSave.Enabled = true;
            btnFiyatlariGuncelle.Enabled = true;
        }

        /// <summary>
        /// Maps selected row handles to products and skips negative handles, which belong to
        /// non-data rows. Returns an empty list when nothing is selected.
        /// </summary>
        private System.Collections.Generic.List<BrilaTro.Models.LocalProduct> GetSelectedProducts() {
            var list = new System.Collections.Generic.List<BrilaTro.Models.LocalProduct>();
            int[] rows = viewProducts.GetSelectedRows();
            if (rows == null) {
                return list;
            }
            foreach (int h in rows) {
                if (h < 0) {
                    continue;
                }
                if (viewProducts.GetRow(h) is BrilaTro.Models.LocalProduct p) {
                    list.Add(p);
                }
            }
            return list;
        }

        /// <summary>
        /// Saved rows whose Fiyat 1 differs from the snapshot or that have no snapshot. Only Price
        /// is compared, so a row where only Fiyat 2 or 3 changed is not returned.
        /// </summary>
        private System.Collections.Generic.List<BrilaTro.Models.LocalProduct> GetPriceChangedProducts() {
            var list = new System.Collections.Generic.List<BrilaTro.Models.LocalProduct>();
            if (_rows == null) {
                return list;
            }
            foreach (var p in _rows) {
                if (p == null || p.Id <= 0) {
                    continue;
                }
                decimal baseline;
                if (!_priceSnapshot.TryGetValue(p.Id, out baseline) || baseline != p.Price) {
                    list.Add(p);
                }
            }
            return list;
        }

        /// <summary>
        /// New rows (id ≤ 0) are always included; saved rows are included when their snapshot is
        /// missing or IsRowDirty reports a difference.
        /// </summary>
        private System.Collections.Generic.List<BrilaTro.Models.LocalProduct> GetDirtyProductsForSave() {
            var list = new System.Collections.Generic.List<BrilaTro.Models.LocalProduct>();
            if (_rows == null) {
                return list;
            }
            foreach (var p in _rows) {
                if (p == null) {
                    continue;
                }
                if (p.Id <= 0) {
                    list.Add(p);
                    continue;
                }
                FrmUrunler.ProductEditSnapshot snap;
                if (!_rowSnapshot.TryGetValue(p.Id, out snap) || IsRowDirty(p, snap)) {
                    list.Add(p);
                }
            }
            return list;
        }

        private async void btnFiyatlariGuncelle_Click(object sender, System.EventArgs e) {
            if (_rows == null) {
                return;
            }
            // Both the bulk-update and the single price-update permission are required.
            if (BrilaTro.Services.DesktopPosPermissions.Deny(this, "DesktopUrun.FiyatlariGuncelle", "Fiyatları Güncelle")) {
                return;
            }
            if (BrilaTro.Services.DesktopPosPermissions.Deny(this, "DesktopUrun.FiyatGuncelle", "Fiyat Güncelle")) {
                return;
            }
            // Commits any open cell edit into the row object before prices are compared.
            viewProducts.CloseEditor();
            viewProducts.UpdateCurrentRow();
            var selected = GetSelectedProducts().Where(p => p.Id > 0).ToList();
            List<BrilaTro.Models.LocalProduct> priceTargets;
            // With a selection, only the selected saved rows whose price changed are sent; with
            // none, every changed row is sent. If three rows are edited but one is selected, only
            // that one is sent.
            if (selected.Count > 0) {
                priceTargets = selected
                    .Where(p => {
                        decimal baseline;
                        return !_priceSnapshot.TryGetValue(p.Id, out baseline) || baseline != p.Price;
                    })
                    .ToList();
            } else {
                priceTargets = GetPriceChangedProducts();
            }
            if (priceTargets.Count == 0) {
                DevExpress.XtraEditors.XtraMessageBox.Show(this, "Güncellenecek fiyat bulunamadı.", Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            btnFiyatlariGuncelle.Enabled = false;
            btnSave.Enabled = false;
            try {
                var batchTargets = priceTargets.ToList();
                // The batch update runs off the UI thread; the count it returns is shown in the
                // message.
                int changed = await System.Threading.Tasks.Task.Run(() =>
                    _productSvc.UpdateProductsForCloudSyncBatch(batchTargets)).ConfigureAwait(true);
                // Only the rows just sent in the batch are snapshotted again; other rows keep
                // their baselines, so their unsaved edits still count as dirty.
                foreach (var bt in batchTargets) {
                    _priceSnapshot[bt.Id] = bt.Price;
                    _rowSnapshot[bt.Id] = CaptureRow(bt);
                }
                BrilaTro.Services.ProductOutboundSyncService.RequestBackgroundSync(_settings);
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    this,
                    "Fiyatlar kaydedildi. (" + changed + " ürün) Buluta gönderim arka planda devam ediyor.",
                    Text,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
            } catch (System.Exception ex) {
                DevExpress.XtraEditors.XtraMessageBox.Show(this, "Fiyat güncelleme hatası: " + ex.Message, Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            } finally {
                btnFiyatlariGuncelle.Enabled = true;
                btnSave.Enabled = true;
            }
        }

        private async void btnSave_Click(object sender, System.EventArgs e) {
            if (_rows == null) {
                return;
            }
            viewProducts.CloseEditor();
            viewProducts.UpdateCurrentRow();
            // Without price permission every row's three prices go back to the snapshot before the
            // dirty check. A row whose only edit was a price is then no longer dirty, and the
            // message explains that the prices were not saved.
            bool allowPriceChange = BrilaTro.Services.DesktopPosPermissions.Allows("DesktopUrun.FiyatGuncelle");
            if (!allowPriceChange) {
                foreach (var p in _rows) {
                    RestoreSavedPrices(p);
                }
                viewProducts.RefreshData();
            }
            var allDirty = GetDirtyProductsForSave();
            if (allDirty.Count == 0) {
                DevExpress.XtraEditors.XtraMessageBox.Show(this, allowPriceChange ? "Kaydedilecek değişiklik yok." : "Fiyat Güncelle yetkisi kapalı. Fiyat 1, Fiyat 2 ve Fiyat 3 kaydedilmedi.", Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            var toInsert = allDirty.Where(p => p.Id <= 0).ToList();
            var toUpdate = allDirty.Where(p => p.Id > 0).ToList();
            // Each kind of change has its own check: inserts need Ekle and updates need Duzenle,
            // and either refusal cancels the whole save.
            if (toInsert.Count > 0 && BrilaTro.Services.DesktopPosPermissions.Deny(this, "DesktopUrun.Ekle", "Ürün Ekle")) {
                return;
            }
            if (toUpdate.Count > 0 && BrilaTro.Services.DesktopPosPermissions.Deny(this, "DesktopUrun.Duzenle", "Ürün Düzenle")) {
                return;
            }
            btnSave.Enabled = false;
            btnFiyatlariGuncelle.Enabled = false;
            try {
                // Inserts run one at a time on the UI thread. The returned id is written back so
                // the row becomes a saved row, and an empty name is stored as an em dash.
                foreach (var p in toInsert) {
                    if (string.IsNullOrWhiteSpace(p.Name)) {
                        p.Name = "—";
                    }
                    p.Id = _productSvc.InsertProduct(p.Name, p.Barcode, p.ProductGroupId, p.Price, p.VatRate, p.IsActive, p.IsScaleProduct);
                }
                foreach (var p in toUpdate) {
                    if (string.IsNullOrWhiteSpace(p.Name)) {
                        p.Name = "—";
                    }
                }
                // Updates go in one batch off the UI thread.
                if (toUpdate.Count > 0) {
                    await System.Threading.Tasks.Task.Run(() =>
                        _productSvc.UpdateProductsForCloudSyncBatch(toUpdate)).ConfigureAwait(true);
                }
                // Baselines are retaken, and the reload after them rebuilds the rows and snapshots
                // again from the database with the current search.
                CaptureSnapshots();
                BrilaTro.Services.ProductOutboundSyncService.RequestBackgroundSync(_settings);
                ReloadGrid(txtSearch.Text);
                DevExpress.XtraEditors.XtraMessageBox.Show(this, "Ürünler kaydedildi. Buluta gönderim arka planda devam ediyor.", Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            } catch (System.Exception ex) {
                DevExpress.XtraEditors.XtraMessageBox.Show(this, "Kaydetme hatası: " + ex.Message, Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            } finally {
                btnSave.Enabled = true;
                btnFiyatlariGuncelle.Enabled = true;
            }
        }

        private void btnBarkodYazdir_Click(object sender, System.EventArgs e) {
            if (BrilaTro.Services.DesktopPosPermissions.Deny(this, "DesktopUrun.BarkodYazdir", "Barkod Yazdır")) {
                return;
            }
            OpenLabelPrint(null, "Barkod Yazdır", "Barkod yazdırmak");
        }

        private void btnRafEtiketiYazdir_Click(object sender, System.EventArgs e) {
            if (BrilaTro.Services.DesktopPosPermissions.Deny(this, "DesktopUrun.RafEtiketiYazdir", "Raf Etiketleri")) {
                return;
            }
            // The selection is passed even when empty; the shelf-label dialog receives the list as
            // it is.
            var selectedRows = GetSelectedProducts();
            using (var frm = new BrilaTro.Forms.FrmRafEtiketi(selectedRows)) {
                frm.ShowDialog(this);
            }
        }

        /// <summary>
        /// Needs a selection with at least one barcode, but the whole selection, with or without
        /// barcodes, goes to the print dialog. The design file name is passed through unchanged;
        /// the barcode button passes null.
        /// </summary>
        private void OpenLabelPrint(string preferredDesignFileName, string windowTitle, string actionPhrase) {
            var selected = GetSelectedProducts();
            if (selected.Count == 0) {
                DevExpress.XtraEditors.XtraMessageBox.Show(this, actionPhrase + " için en az bir ürün seçin (soldaki kutu).", Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            if (!selected.Any(p => !string.IsNullOrWhiteSpace(p.Barcode))) {
                DevExpress.XtraEditors.XtraMessageBox.Show(this, "Seçili ürünlerde barkod yok.", Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            using (var frm = new BrilaTro.Forms.FrmBarkodYazdir(selected, preferredDesignFileName, windowTitle)) {
                frm.ShowDialog(this);
            }
        }

        private void btnKapat_Click(object sender, System.EventArgs e) {
            RequestUserClose("btnKapat_Click");
        }

        /// <summary>
        /// KeyPreview is on, so Escape reaches this handler whichever control has focus.
        /// </summary>
        private void FrmUrunler_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e) {
            if (e.KeyCode == System.Windows.Forms.Keys.Escape) {
                e.Handled = true;
                RequestUserClose("FrmUrunler_KeyDown.Escape");
            }
        }

        /// <summary>
        /// The flag is set before Close, so OnFormClosing sees it and does not log an unexpected
        /// close.
        /// </summary>
        private void RequestUserClose(string source) {
            _userRequestedClose = true;
            BrilaTro.Services.ProductsFormLifecycleLog.LogFormEvent(
                this, "UserClose", _lifecycleCaller, "source=" + source);
            Close();
        }

        protected override void OnShown(EventArgs e) {
            BrilaTro.Services.ProductsFormLifecycleLog.LogFormEvent(
                this, "Shown", _lifecycleCaller);
            base.OnShown(e);
        }

        protected override void OnActivated(EventArgs e) {
            BrilaTro.Services.ProductsFormLifecycleLog.LogFormEvent(
                this, "Activated", _lifecycleCaller);
            base.OnActivated(e);
        }

        protected override void OnDeactivate(EventArgs e) {
            BrilaTro.Services.ProductsFormLifecycleLog.LogFormEvent(
                this, "Deactivate", _lifecycleCaller);
            base.OnDeactivate(e);
        }

        protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e) {
            // The dialog result is logged only when one was set.
            if (DialogResult != System.Windows.Forms.DialogResult.None) {
                BrilaTro.Services.ProductsFormLifecycleLog.LogDialogResult(
                    this, DialogResult, _lifecycleCaller);
            }
            BrilaTro.Services.ProductsFormLifecycleLog.LogFormClosing(
                this, e, _lifecycleCaller);
            // Logs a user close that came neither from Kapat nor from Escape and had not been
            // cancelled at this point.
            if (!_userRequestedClose
                && e.CloseReason == System.Windows.Forms.CloseReason.UserClosing
                && !e.Cancel) {
                BrilaTro.Services.ProductsFormLifecycleLog.Log(
                    "UnexpectedUserClose",
                    "userRequestedClose=false — modal may have been disrupted by owner UI work",
                    _lifecycleCaller);
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Stops, disposes and nulls the debounce timer. A debounced sync that has not ticked yet
        /// is dropped, and any later ScheduleOutboundSync call syncs at once.
        /// </summary>
        protected override void OnFormClosed(System.Windows.Forms.FormClosedEventArgs e) {
            BrilaTro.Services.ProductsFormLifecycleLog.LogFormEvent(
                this, "FormClosed", _lifecycleCaller, "reason=" + e.CloseReason);
            if (_outboundDebounce != null) {
                _outboundDebounce.Stop();
                _outboundDebounce.Dispose();
                _outboundDebounce = null;
            }
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                // The lifecycle entry here passes null as the caller tag.
                BrilaTro.Services.ProductsFormLifecycleLog.LogFormEvent(
                    this, "Dispose", null);
            }
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Builds the fixed layout, whose sizes and fonts ApplyResponsiveChrome later overrides.
        /// Docked controls are laid out from the last one added, so pnlBottom and pnlSearch take
        /// their edges first, pnlCount sits above pnlBottom and pnlGrid fills the rest; on the
        /// form, pnlTop docks before pnlMain fills. The view starts with eight columns, and Load
        /// adds Fiyat 2 and 3.
        /// </summary>
        private void InitializeComponent() {
            pnlTop = new DevExpress.XtraEditors.PanelControl();
            lblTitle = new DevExpress.XtraEditors.LabelControl();
            btnFiyatlariGuncelle = new DevExpress.XtraEditors.SimpleButton();
            btnKapat = new DevExpress.XtraEditors.SimpleButton();
            pnlMain = new DevExpress.XtraEditors.PanelControl();
            pnlSearch = new DevExpress.XtraEditors.PanelControl();
            txtSearch = new DevExpress.XtraEditors.TextEdit();
            lblSearch = new DevExpress.XtraEditors.LabelControl();
            pnlGrid = new DevExpress.XtraEditors.PanelControl();
            gridProducts = new DevExpress.XtraGrid.GridControl();
            viewProducts = new DevExpress.XtraGrid.Views.Grid.GridView();
            colId = new DevExpress.XtraGrid.Columns.GridColumn();
            colName = new DevExpress.XtraGrid.Columns.GridColumn();
            colBarcode = new DevExpress.XtraGrid.Columns.GridColumn();
            colProductGroupId = new DevExpress.XtraGrid.Columns.GridColumn();
            colPrice = new DevExpress.XtraGrid.Columns.GridColumn();
            colVatRate = new DevExpress.XtraGrid.Columns.GridColumn();
            colIsScaleProduct = new DevExpress.XtraGrid.Columns.GridColumn();
            colIsActive = new DevExpress.XtraGrid.Columns.GridColumn();
            pnlCount = new DevExpress.XtraEditors.PanelControl();
            lblProductCount = new DevExpress.XtraEditors.LabelControl();
            pnlBottom = new DevExpress.XtraEditors.PanelControl();
            btnAdd = new DevExpress.XtraEditors.SimpleButton();
            btnBarkodYazdir = new DevExpress.XtraEditors.SimpleButton();
            btnRafEtiketiYazdir = new DevExpress.XtraEditors.SimpleButton();
            btnDel = new DevExpress.XtraEditors.SimpleButton();
            btnSave = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)pnlTop).BeginInit();
            pnlTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pnlMain).BeginInit();
            pnlMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pnlSearch).BeginInit();
            pnlSearch.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtSearch.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pnlGrid).BeginInit();
            pnlGrid.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridProducts).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewProducts).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pnlCount).BeginInit();
            pnlCount.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pnlBottom).BeginInit();
            pnlBottom.SuspendLayout();
            SuspendLayout();
            // 
            // pnlTop
            // 
            pnlTop.Appearance.BackColor = System.Drawing.Color.White;
            pnlTop.Appearance.Options.UseBackColor = true;
            pnlTop.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            pnlTop.Controls.Add(lblTitle);
            pnlTop.Controls.Add(btnFiyatlariGuncelle);
            pnlTop.Controls.Add(btnKapat);
            pnlTop.Dock = System.Windows.Forms.DockStyle.Top;
            pnlTop.Location = new System.Drawing.Point(0, 0);
            pnlTop.Name = "pnlTop";
            pnlTop.Padding = new System.Windows.Forms.Padding(20);
            pnlTop.Size = new System.Drawing.Size(1100, 80);
            pnlTop.TabIndex = 0;
            // 
            // lblTitle
            // 
            lblTitle.Appearance.Font = new System.Drawing.Font("Segoe UI", 20.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 162);
            lblTitle.Appearance.ForeColor = System.Drawing.Color.FromArgb(32, 36, 44);
            lblTitle.Appearance.Options.UseFont = true;
            lblTitle.Appearance.Options.UseForeColor = true;
            lblTitle.Location = new System.Drawing.Point(23, 22);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new System.Drawing.Size(98, 37);
            lblTitle.TabIndex = 1;
            lblTitle.Text = "Ürünler";
            // 
            // btnFiyatlariGuncelle
            // 
            btnFiyatlariGuncelle.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            btnFiyatlariGuncelle.Appearance.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 162);
            btnFiyatlariGuncelle.Appearance.Options.UseFont = true;
            btnFiyatlariGuncelle.Cursor = System.Windows.Forms.Cursors.Hand;
            btnFiyatlariGuncelle.Location = new System.Drawing.Point(745, 17);
            btnFiyatlariGuncelle.Name = "btnFiyatlariGuncelle";
            btnFiyatlariGuncelle.Size = new System.Drawing.Size(186, 46);
            btnFiyatlariGuncelle.TabIndex = 2;
            btnFiyatlariGuncelle.Text = "Fiyatları güncelle";
            btnFiyatlariGuncelle.Click += btnFiyatlariGuncelle_Click;
            // 
            // btnKapat
            // 
            btnKapat.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            btnKapat.Appearance.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 162);
            btnKapat.Appearance.Options.UseFont = true;
            btnKapat.Cursor = System.Windows.Forms.Cursors.Hand;
            btnKapat.Location = new System.Drawing.Point(945, 17);
            btnKapat.Name = "btnKapat";
            btnKapat.Size = new System.Drawing.Size(132, 46);
            btnKapat.TabIndex = 0;
            btnKapat.Text = "Kapat";
            btnKapat.Click += btnKapat_Click;
            // 
            // pnlMain
            // 
            pnlMain.Appearance.BackColor = System.Drawing.Color.FromArgb(248, 249, 252);
            pnlMain.Appearance.Options.UseBackColor = true;
            pnlMain.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            pnlMain.Controls.Add(pnlGrid);
            pnlMain.Controls.Add(pnlCount);
            pnlMain.Controls.Add(pnlSearch);
            pnlMain.Controls.Add(pnlBottom);
            pnlMain.Dock = System.Windows.Forms.DockStyle.Fill;
            pnlMain.Location = new System.Drawing.Point(0, 80);
            pnlMain.Name = "pnlMain";
            pnlMain.Padding = new System.Windows.Forms.Padding(20);
            pnlMain.Size = new System.Drawing.Size(1100, 620);
            pnlMain.TabIndex = 1;
            // 
            // pnlSearch
            // 
            pnlSearch.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            pnlSearch.Controls.Add(txtSearch);
            pnlSearch.Controls.Add(lblSearch);
            pnlSearch.Dock = System.Windows.Forms.DockStyle.Top;
            pnlSearch.Location = new System.Drawing.Point(20, 20);
            pnlSearch.Name = "pnlSearch";
            pnlSearch.Size = new System.Drawing.Size(1060, 48);
            pnlSearch.TabIndex = 0;
            // 
            // lblSearch
            // 
            lblSearch.Appearance.Font = new System.Drawing.Font("Segoe UI", 11.25F);
            lblSearch.Appearance.Options.UseFont = true;
            lblSearch.Location = new System.Drawing.Point(0, 12);
            lblSearch.Name = "lblSearch";
            lblSearch.Size = new System.Drawing.Size(42, 20);
            lblSearch.TabIndex = 0;
            lblSearch.Text = "Ara:";
            // 
            // txtSearch
            // 
            txtSearch.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            txtSearch.Location = new System.Drawing.Point(52, 8);
            txtSearch.Name = "txtSearch";
            txtSearch.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 11.25F);
            txtSearch.Properties.Appearance.Options.UseFont = true;
            txtSearch.Size = new System.Drawing.Size(1000, 28);
            txtSearch.TabIndex = 1;
            txtSearch.EditValueChanged += txtSearch_EditValueChanged;
            // 
            // pnlGrid
            // 
            pnlGrid.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            pnlGrid.Controls.Add(gridProducts);
            pnlGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            pnlGrid.Location = new System.Drawing.Point(20, 68);
            pnlGrid.Name = "pnlGrid";
            pnlGrid.Size = new System.Drawing.Size(1060, 472);
            pnlGrid.TabIndex = 1;
            // 
            // gridProducts
            // 
            gridProducts.Dock = System.Windows.Forms.DockStyle.Fill;
            gridProducts.Location = new System.Drawing.Point(2, 2);
            gridProducts.MainView = viewProducts;
            gridProducts.Name = "gridProducts";
            gridProducts.Size = new System.Drawing.Size(1056, 468);
            gridProducts.TabIndex = 0;
            gridProducts.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewProducts });
            // 
            // viewProducts
            // 
            viewProducts.Appearance.HeaderPanel.Font = new System.Drawing.Font("Segoe UI Semibold", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 162);
            viewProducts.Appearance.HeaderPanel.Options.UseFont = true;
            viewProducts.Appearance.Row.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 162);
            viewProducts.Appearance.Row.Options.UseFont = true;
            viewProducts.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colId, colName, colBarcode, colProductGroupId, colPrice, colVatRate, colIsScaleProduct, colIsActive });
            viewProducts.GridControl = gridProducts;
            viewProducts.Name = "viewProducts";
            viewProducts.OptionsBehavior.Editable = true;
            viewProducts.OptionsSelection.CheckBoxSelectorColumnWidth = 42;
            viewProducts.OptionsSelection.MultiSelect = true;
            viewProducts.OptionsSelection.MultiSelectMode = DevExpress.XtraGrid.Views.Grid.GridMultiSelectMode.CheckBoxRowSelect;
            viewProducts.OptionsSelection.ShowCheckBoxSelectorInColumnHeader = DevExpress.Utils.DefaultBoolean.True;
            viewProducts.OptionsView.ShowGroupPanel = false;
            viewProducts.RowHeight = 44;
            // 
            // colId
            // 
            colId.FieldName = "Id";
            colId.Name = "colId";
            colId.Visible = false;
            // 
            // colName
            // 
            colName.Caption = "Ürün Adı";
            colName.FieldName = "Name";
            colName.Name = "colName";
            colName.Visible = true;
            colName.VisibleIndex = 0;
            colName.Width = 260;
            // 
            // colBarcode
            // 
            colBarcode.Caption = "Barkod";
            colBarcode.FieldName = "Barcode";
            colBarcode.Name = "colBarcode";
            colBarcode.Visible = true;
            colBarcode.VisibleIndex = 1;
            colBarcode.Width = 140;
            // 
            // colProductGroupId
            // 
            colProductGroupId.Caption = "Grup";
            colProductGroupId.FieldName = "ProductGroupId";
            colProductGroupId.Name = "colProductGroupId";
            colProductGroupId.Visible = true;
            colProductGroupId.VisibleIndex = 2;
            colProductGroupId.Width = 160;
            // 
            // colPrice
            // 
            colPrice.Caption = "Fiyat";
            colPrice.FieldName = "Price";
            colPrice.Name = "colPrice";
            colPrice.Visible = true;
            colPrice.VisibleIndex = 3;
            colPrice.Width = 100;
            // 
            // colVatRate
            // 
            colVatRate.Caption = "KDV %";
            colVatRate.FieldName = "VatRate";
            colVatRate.Name = "colVatRate";
            colVatRate.Visible = true;
            colVatRate.VisibleIndex = 4;
            colVatRate.Width = 80;
            // 
            // colIsScaleProduct
            // 
            colIsScaleProduct.Caption = "Tartım";
            colIsScaleProduct.FieldName = "IsScaleProduct";
            colIsScaleProduct.Name = "colIsScaleProduct";
            colIsScaleProduct.Visible = true;
            colIsScaleProduct.VisibleIndex = 5;
            colIsScaleProduct.Width = 70;
            // 
            // colIsActive
            // 
            colIsActive.Caption = "Aktif";
            colIsActive.FieldName = "IsActive";
            colIsActive.Name = "colIsActive";
            colIsActive.Visible = true;
            colIsActive.VisibleIndex = 6;
            colIsActive.Width = 60;
            // 
            // pnlCount
            // 
            pnlCount.Appearance.BackColor = System.Drawing.Color.Transparent;
            pnlCount.Appearance.Options.UseBackColor = true;
            pnlCount.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            pnlCount.Controls.Add(lblProductCount);
            pnlCount.Dock = System.Windows.Forms.DockStyle.Bottom;
            pnlCount.Location = new System.Drawing.Point(20, 514);
            pnlCount.Name = "pnlCount";
            pnlCount.Size = new System.Drawing.Size(1060, 26);
            pnlCount.TabIndex = 3;
            // 
            // lblProductCount
            // 
            lblProductCount.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 162);
            lblProductCount.Appearance.ForeColor = System.Drawing.Color.FromArgb(70, 74, 82);
            lblProductCount.Appearance.Options.UseFont = true;
            lblProductCount.Appearance.Options.UseForeColor = true;
            lblProductCount.Location = new System.Drawing.Point(0, 4);
            lblProductCount.Name = "lblProductCount";
            lblProductCount.Size = new System.Drawing.Size(95, 17);
            lblProductCount.TabIndex = 0;
            lblProductCount.Text = "Toplam Ürün: 0";
            // 
            // pnlBottom
            // 
            pnlBottom.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            pnlBottom.Controls.Add(btnAdd);
            pnlBottom.Controls.Add(btnBarkodYazdir);
            pnlBottom.Controls.Add(btnRafEtiketiYazdir);
            pnlBottom.Controls.Add(btnDel);
            pnlBottom.Controls.Add(btnSave);
            pnlBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            pnlBottom.Location = new System.Drawing.Point(20, 540);
            pnlBottom.Name = "pnlBottom";
            pnlBottom.Size = new System.Drawing.Size(1060, 60);
            pnlBottom.TabIndex = 2;
            // 
            // btnAdd
            // 
            btnAdd.Appearance.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Bold);
            btnAdd.Appearance.Options.UseFont = true;
            btnAdd.Cursor = System.Windows.Forms.Cursors.Hand;
            btnAdd.Location = new System.Drawing.Point(0, 10);
            btnAdd.Name = "btnAdd";
            btnAdd.Size = new System.Drawing.Size(148, 46);
            btnAdd.TabIndex = 0;
            btnAdd.Text = "Ürün ekle";
            btnAdd.Click += btnAdd_Click;
            // 
            // btnBarkodYazdir
            // 
            btnBarkodYazdir.Appearance.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Bold);
            btnBarkodYazdir.Appearance.Options.UseFont = true;
            btnBarkodYazdir.Cursor = System.Windows.Forms.Cursors.Hand;
            btnBarkodYazdir.Location = new System.Drawing.Point(158, 10);
            btnBarkodYazdir.Name = "btnBarkodYazdir";
            btnBarkodYazdir.Size = new System.Drawing.Size(148, 46);
            btnBarkodYazdir.TabIndex = 3;
            btnBarkodYazdir.Text = "Barkod yazdır";
            btnBarkodYazdir.Click += btnBarkodYazdir_Click;
            // 
            // btnRafEtiketiYazdir
            // 
            btnRafEtiketiYazdir.Appearance.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Bold);
            btnRafEtiketiYazdir.Appearance.Options.UseFont = true;
            btnRafEtiketiYazdir.Cursor = System.Windows.Forms.Cursors.Hand;
            btnRafEtiketiYazdir.Location = new System.Drawing.Point(316, 10);
            btnRafEtiketiYazdir.Name = "btnRafEtiketiYazdir";
            btnRafEtiketiYazdir.Size = new System.Drawing.Size(168, 46);
            btnRafEtiketiYazdir.TabIndex = 4;
            btnRafEtiketiYazdir.Text = "Raf etiketi yazdır";
            btnRafEtiketiYazdir.Click += btnRafEtiketiYazdir_Click;
            // 
            // btnDel
            // 
            btnDel.Appearance.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Bold);
            btnDel.Appearance.Options.UseFont = true;
            btnDel.Cursor = System.Windows.Forms.Cursors.Hand;
            btnDel.Location = new System.Drawing.Point(494, 10);
            btnDel.Name = "btnDel";
            btnDel.Size = new System.Drawing.Size(112, 46);
            btnDel.TabIndex = 1;
            btnDel.Text = "Sil";
            btnDel.Click += btnDel_Click;
            // 
            // btnSave
            // 
            btnSave.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            btnSave.Appearance.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Bold);
            btnSave.Appearance.Options.UseFont = true;
            btnSave.Cursor = System.Windows.Forms.Cursors.Hand;
            btnSave.Location = new System.Drawing.Point(920, 10);
            btnSave.Name = "btnSave";
            btnSave.Size = new System.Drawing.Size(132, 46);
            btnSave.TabIndex = 2;
            btnSave.Text = "Kaydet";
            btnSave.Click += btnSave_Click;
            // 
            // FrmUrunler
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            BackColor = System.Drawing.Color.FromArgb(248, 249, 252);
            ClientSize = new System.Drawing.Size(1100, 700);
            Controls.Add(pnlMain);
            Controls.Add(pnlTop);
            KeyPreview = true;
            MinimumSize = new System.Drawing.Size(1000, 650);
            Name = "FrmUrunler";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "Ürünler";
            Load += FrmUrunler_Load;
            KeyDown += FrmUrunler_KeyDown;
            ((System.ComponentModel.ISupportInitialize)pnlTop).EndInit();
            pnlTop.ResumeLayout(false);
            pnlTop.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pnlMain).EndInit();
            pnlMain.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)pnlSearch).EndInit();
            pnlSearch.ResumeLayout(false);
            pnlSearch.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtSearch.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)pnlGrid).EndInit();
            pnlGrid.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridProducts).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewProducts).EndInit();
            ((System.ComponentModel.ISupportInitialize)pnlCount).EndInit();
            pnlCount.ResumeLayout(false);
            pnlCount.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pnlBottom).EndInit();
            pnlBottom.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion

        /// <summary>
        /// Value copy of the editable fields, used as the dirty-check baseline; StockQuantity and
        /// CloudId are not part of it.
        /// </summary>
        private sealed class ProductEditSnapshot {
            public string Name;
            public string Barcode;
            public long ProductGroupId;
            public decimal Price;
            public decimal Price2;
            public decimal Price3;
            public decimal VatRate;
            public bool IsActive;
            public bool IsScaleProduct;
        }
    }
}
