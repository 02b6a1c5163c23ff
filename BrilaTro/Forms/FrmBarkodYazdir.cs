/*
 * Prints barcode labels for products through a chosen report design and printer. The constructor
 * picks one of two layouts: a fixed compact dialog that prints the products it was given, or a
 * resizable window where rows are ticked in a searchable grid over the full product catalog. On
 * Load, LoadCombos fills the design and printer lists, and then, in the grid layout, LoadCatalog
 * binds the catalog. GetProductsToPrint decides which products the info label, the preview and
 * printing act on. Preview and print both pass the chosen design, the products and a quantity
 * clamped to 1–500 to BarcodeLabelPrintService; print also stores the printer in settings, and
 * when design mode is ticked it opens the design instead of printing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    /// <summary>
    /// All controls are fields created in the constructor, so either layout builder can position
    /// and style the same instances before they are added to a container.
    /// </summary>
    public sealed class FrmBarkodYazdir : XtraForm
    {
        private readonly AppSettingsService _settings = new AppSettingsService();
        private readonly ReportDefinitionLocalService _reportSvc = new ReportDefinitionLocalService();
        private readonly ProductLocalService _productSvc = new ProductLocalService();
        /// <summary>
        /// Products passed in by the caller, with nulls removed. Only the compact layout uses them,
        /// because there no grid exists to select from.
        /// </summary>
        private readonly List<LocalProduct> _products;
        /// <summary>
        /// Every product returned by ProductLocalService, loaded on Load only when search is
        /// allowed; the grid always shows a filtered copy of this list, never the list itself.
        /// </summary>
        private List<LocalProduct> _catalog = new List<LocalProduct>();
        private readonly ComboBoxEdit _cboDesign;
        private readonly ComboBoxEdit _cboPrinter;
        private readonly SpinEdit _spnQty;
        private readonly CheckEdit _chkDesignMode;
        private readonly LabelControl _lblInfo;
        private readonly SimpleButton _btnPrint;
        private readonly SimpleButton _btnPreview;
        /// <summary>
        /// Kept in the same order as the design combo items, so the combo's SelectedIndex can index
        /// straight into this list in OnPreview and OnPrint.
        /// </summary>
        private List<LocalReportDefinition> _designs = new List<LocalReportDefinition>();
        /// <summary>
        /// Never empty after construction, because a blank argument falls back to the default
        /// design file name.
        /// </summary>
        private readonly string _preferredDesignFileName;
        private readonly bool _allowProductSearch;
        /// <summary>
        /// _txtSearch and _view are created only by BuildListLayout and stay null in the compact
        /// layout; several methods test _view for null to tell the two layouts apart.
        /// </summary>
        private TextEdit _txtSearch;
        private GridView _view;

        /// <summary>Ürünlerden gelen yazdırma (tasarım mutlaka seçilmeli).</summary>
        public FrmBarkodYazdir(IEnumerable<LocalProduct> products)
            : this(products, null, null, false)
        {
        }

        /// <summary>
        /// Order matters here: _products and _allowProductSearch must be set before a layout is
        /// built, because StyleInfoLabel reads both, and Text must be set first because MakeTitle
        /// copies it into the title label.
        /// </summary>
        public FrmBarkodYazdir(
            IEnumerable<LocalProduct> products,
            string preferredDesignFileName,
            string windowTitle,
            bool allowProductSearch = false)
        {
            // A null sequence becomes empty and null entries are dropped, so later code can read
            // p.Barcode without null checks.
            _products = (products ?? Enumerable.Empty<LocalProduct>()).Where(p => p != null).ToList();
            _preferredDesignFileName = (preferredDesignFileName ?? "").Trim();
            if (string.IsNullOrEmpty(_preferredDesignFileName))
                _preferredDesignFileName = "50x30_barkod_etiketi.frx";
            _allowProductSearch = allowProductSearch;

            AutoScaleMode = AutoScaleMode.Dpi;
            Text = string.IsNullOrWhiteSpace(windowTitle) ? "Barkod Yazdır" : windowTitle.Trim();
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            // KeyPreview lets the form's KeyDown see Escape even while an editor or the grid has
            // focus.
            KeyPreview = true;
            BackColor = Color.White;

            _cboDesign = new ComboBoxEdit();
            _cboPrinter = new ComboBoxEdit();
            _spnQty = new SpinEdit();
            _chkDesignMode = new CheckEdit();
            _lblInfo = new LabelControl();
            _btnPrint = new SimpleButton();
            _btnPreview = new SimpleButton();

            // Either builder only positions controls that already exist; the search box and grid
            // view exist only after BuildListLayout.
            if (_allowProductSearch)
                BuildListLayout();
            else
                BuildCompactLayout();

            FormWorkingAreaFit.Attach(this);

            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    e.Handled = true;
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
            };

            // Runs once when the form first loads. LoadCombos refreshes the info label, and in the
            // grid layout LoadCatalog refreshes it again after the rows are bound.
            Load += (_, __) =>
            {
                LoadCombos();
                if (_allowProductSearch)
                    LoadCatalog();
            };
        }

        /// <summary>
        /// Fixed-size dialog with absolute positions for the given product list; no grid or search
        /// box is created.
        /// </summary>
        private void BuildCompactLayout()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            ClientSize = new Size(500, 360);

            var title = MakeTitle(new Point(24, 18));

            _lblInfo.Location = new Point(24, 52);
            _lblInfo.AutoSizeMode = LabelAutoSizeMode.Horizontal;
            _lblInfo.Size = new Size(450, 22);
            StyleInfoLabel();

            var lblDesign = MakeLabel("Tasarım", new Point(24, 90));
            StyleCombo(_cboDesign, new Point(24, 118), new Size(450, 32));

            var lblPrinter = MakeLabel("Yazıcı", new Point(24, 160));
            StyleCombo(_cboPrinter, new Point(24, 188), new Size(450, 32));

            var lblQty = MakeLabel("Yazdırılacak adet", new Point(24, 230));
            StyleQty(new Point(24, 258));
            StyleDesignMode(new Point(160, 260));

            // Positions for preview, print and cancel. In this layout StylePrintButtons adds the
            // cancel button straight to the form.
            StylePrintButtons(
                new Point(155, 300),
                new Point(270, 300),
                new Point(390, 300));

            Controls.Add(title);
            Controls.Add(_lblInfo);
            Controls.Add(lblDesign);
            Controls.Add(_cboDesign);
            Controls.Add(lblPrinter);
            Controls.Add(_cboPrinter);
            Controls.Add(lblQty);
            Controls.Add(_spnQty);
            Controls.Add(_chkDesignMode);
            Controls.Add(_btnPreview);
            Controls.Add(_btnPrint);
        }

        /// <summary>
        /// Resizable window docked as a header with search, a bottom panel with the print options,
        /// and the product grid filling the rest.
        /// </summary>
        private void BuildListLayout()
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimumSize = new Size(640, 400);
            ClientSize = new Size(980, 700);

            // The header keeps its 92-pixel height while the window resizes; only the info label
            // stretches, through its right anchor.
            var header = new PanelControl { Dock = DockStyle.Top, Height = 92, BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder };
            header.Appearance.BackColor = Color.White;
            header.Appearance.Options.UseBackColor = true;

            var title = MakeTitle(new Point(20, 12));
            var lblSearch = MakeLabel("Ara:", new Point(20, 56));
            _txtSearch = new TextEdit
            {
                Location = new Point(58, 52),
                Size = new Size(360, 32),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            _txtSearch.Properties.Appearance.Font = new Font("Segoe UI", 10.5f);
            _txtSearch.EditValueChanged += (_, __) => ApplyCatalogFilter();

            _lblInfo.Location = new Point(432, 58);
            _lblInfo.AutoSizeMode = LabelAutoSizeMode.Horizontal;
            _lblInfo.Size = new Size(520, 22);
            _lblInfo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            StyleInfoLabel();

            header.Controls.Add(title);
            header.Controls.Add(lblSearch);
            header.Controls.Add(_txtSearch);
            header.Controls.Add(_lblInfo);

            var bottom = new PanelControl { Dock = DockStyle.Bottom, Height = 210, BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder };
            bottom.Appearance.BackColor = Color.White;
            bottom.Appearance.Options.UseBackColor = true;

            var lblDesign = MakeLabel("Tasarım", new Point(20, 10));
            StyleCombo(_cboDesign, new Point(20, 34), new Size(440, 32));

            var lblPrinter = MakeLabel("Yazıcı", new Point(480, 10));
            StyleCombo(_cboPrinter, new Point(480, 34), new Size(440, 32));

            var lblQty = MakeLabel("Yazdırılacak adet", new Point(20, 80));
            StyleQty(new Point(20, 104));
            StyleDesignMode(new Point(160, 106));

            StylePrintButtons(
                new Point(330, 100),
                new Point(475, 100),
                new Point(620, 100));

            bottom.Controls.Add(lblDesign);
            bottom.Controls.Add(_cboDesign);
            bottom.Controls.Add(lblPrinter);
            bottom.Controls.Add(_cboPrinter);
            bottom.Controls.Add(lblQty);
            bottom.Controls.Add(_spnQty);
            bottom.Controls.Add(_chkDesignMode);
            bottom.Controls.Add(_btnPreview);
            bottom.Controls.Add(_btnPrint);
            // StylePrintButtons stores the cancel button in _btnPrint.Tag and does not add it in
            // this layout, so it is added to the bottom panel here; this must stay after the
            // StylePrintButtons call.
            if (_btnPrint.Tag is SimpleButton cancel)
                bottom.Controls.Add(cancel);

            var grid = new GridControl { Dock = DockStyle.Fill };
            _view = new GridView(grid);
            grid.MainView = _view;
            grid.ViewCollection.Add(_view);
            ConfigureProductView(_view);

            // The grid is added before the docked panels. WinForms docks the last-added controls
            // first, so the header and bottom panel claim their edges and the Fill grid takes the
            // remaining space.
            Controls.Add(grid);
            Controls.Add(bottom);
            Controls.Add(header);
        }

        /// <summary>
        /// Read-only grid where rows are picked with a checkbox column, including a select-all box
        /// in the header. The checked rows are what GetSelectedRows returns to GetProductsToPrint.
        /// </summary>
        private static void ConfigureProductView(GridView view)
        {
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ShowIndicator = false;
            view.OptionsBehavior.Editable = false;
            view.OptionsSelection.MultiSelect = true;
            view.OptionsSelection.MultiSelectMode = GridMultiSelectMode.CheckBoxRowSelect;
            view.OptionsSelection.ShowCheckBoxSelectorInColumnHeader = DefaultBoolean.True;
            view.OptionsSelection.CheckBoxSelectorColumnWidth = 42;
            view.RowHeight = 40;
            view.Appearance.HeaderPanel.Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold);
            view.Appearance.HeaderPanel.Options.UseFont = true;
            view.Appearance.Row.Font = new Font("Segoe UI", 11f);
            view.Appearance.Row.Options.UseFont = true;

            // FieldName values bind by property name to LocalProduct, so a renamed property would
            // leave its column empty.
            view.Columns.Add(new GridColumn { FieldName = "Name", Caption = "Ürün Adı", Visible = true, VisibleIndex = 0, Width = 320 });
            view.Columns.Add(new GridColumn { FieldName = "Barcode", Caption = "Barkod", Visible = true, VisibleIndex = 1, Width = 160 });
            var priceCol = new GridColumn { FieldName = "Price", Caption = "Fiyat", Visible = true, VisibleIndex = 2, Width = 110 };
            priceCol.DisplayFormat.FormatType = FormatType.Numeric;
            priceCol.DisplayFormat.FormatString = "n2";
            view.Columns.Add(priceCol);
            view.Columns.Add(new GridColumn { FieldName = "Unit", Caption = "Birim", Visible = true, VisibleIndex = 3, Width = 80 });
        }

        private LabelControl MakeTitle(Point location)
        {
            // Takes the form's current Text, so the title matches the window caption only if Text
            // was set before the layout was built.
            var lbl = new LabelControl { Text = Text, Location = location };
            lbl.Appearance.Font = new Font("Segoe UI", 16f, FontStyle.Bold);
            lbl.Appearance.ForeColor = Color.FromArgb(32, 36, 44);
            lbl.Appearance.Options.UseFont = true;
            lbl.Appearance.Options.UseForeColor = true;
            return lbl;
        }

        private static LabelControl MakeLabel(string text, Point location)
        {
            var lbl = new LabelControl { Text = text, Location = location };
            lbl.Appearance.Font = new Font("Segoe UI Semibold", 9.5f);
            lbl.Appearance.ForeColor = Color.FromArgb(71, 85, 105);
            lbl.Appearance.Options.UseFont = true;
            lbl.Appearance.Options.UseForeColor = true;
            return lbl;
        }

        private void StyleInfoLabel()
        {
            _lblInfo.Appearance.Font = new Font("Segoe UI", 9.5f);
            _lblInfo.Appearance.ForeColor = Color.FromArgb(100, 103, 112);
            _lblInfo.Appearance.Options.UseFont = true;
            _lblInfo.Appearance.Options.UseForeColor = true;
            // Initial text only. In the compact layout the count includes products without a
            // barcode; RefreshProductInfo replaces it on Load.
            _lblInfo.Text = _allowProductSearch
                ? "Yazdırılacak ürünleri soldaki kutudan seçin."
                : _products.Count + " ürün seçili";
        }

        private static void StyleCombo(ComboBoxEdit cbo, Point location, Size size)
        {
            cbo.Location = location;
            cbo.Size = size;
            // With typing disabled the user can only pick listed items, which keeps SelectedIndex
            // aligned with _designs and the printer text limited to installed printer names.
            cbo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cbo.Properties.Appearance.Font = new Font("Segoe UI", 10.5f);
        }

        private void StyleQty(Point location)
        {
            _spnQty.Location = location;
            _spnQty.Size = new Size(120, 32);
            _spnQty.EditValue = 1;
            // Whole numbers from 1 to 500, the same bounds that OnPreview and OnPrint clamp to.
            _spnQty.Properties.MinValue = 1;
            _spnQty.Properties.MaxValue = 500;
            _spnQty.Properties.IsFloatValue = false;
            _spnQty.Properties.Appearance.Font = new Font("Segoe UI", 10.5f);
        }

        private void StyleDesignMode(Point location)
        {
            _chkDesignMode.Location = location;
            _chkDesignMode.Size = new Size(160, 28);
            _chkDesignMode.Text = "Tasarım modu";
            _chkDesignMode.Properties.Caption = "Tasarım modu";
            _chkDesignMode.Properties.Appearance.Font = new Font("Segoe UI", 10f);
            // Toggling design mode only relabels the print button; OnPrint reads the checkbox
            // again when it runs.
            _chkDesignMode.CheckedChanged += (_, __) => UpdatePrintButtonText();
        }

        private void StylePrintButtons(Point previewLoc, Point printLoc, Point cancelLoc)
        {
            _btnPreview.Text = "Önizleme";
            _btnPreview.Location = previewLoc;
            _btnPreview.Size = _allowProductSearch ? new Size(130, 44) : new Size(105, 40);
            _btnPreview.Cursor = Cursors.Hand;
            _btnPreview.Appearance.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            _btnPreview.Appearance.BackColor = Color.FromArgb(16, 185, 129);
            _btnPreview.Appearance.ForeColor = Color.White;
            _btnPreview.Appearance.Options.UseBackColor = true;
            _btnPreview.Appearance.Options.UseForeColor = true;
            _btnPreview.Appearance.Options.UseFont = true;
            _btnPreview.Click += (_, __) => OnPreview();

            _btnPrint.Text = "Yazdır";
            _btnPrint.Location = printLoc;
            _btnPrint.Size = _allowProductSearch ? new Size(130, 44) : new Size(110, 40);
            _btnPrint.Cursor = Cursors.Hand;
            _btnPrint.Appearance.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            _btnPrint.Appearance.BackColor = Color.FromArgb(37, 99, 235);
            _btnPrint.Appearance.ForeColor = Color.White;
            _btnPrint.Appearance.Options.UseBackColor = true;
            _btnPrint.Appearance.Options.UseForeColor = true;
            _btnPrint.Appearance.Options.UseFont = true;
            _btnPrint.Click += (_, __) => OnPrint();

            var btnCancel = new SimpleButton
            {
                Text = "İptal",
                Location = cancelLoc,
                Size = _allowProductSearch ? new Size(90, 44) : new Size(85, 40),
                Cursor = Cursors.Hand
            };
            btnCancel.Appearance.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            btnCancel.Appearance.Options.UseFont = true;
            btnCancel.Click += (_, __) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            // The cancel button is carried in the print button's Tag so BuildListLayout can place
            // it in its bottom panel.
            _btnPrint.Tag = btnCancel;
            // In the compact layout the cancel button goes directly on the form.
            if (!_allowProductSearch)
                Controls.Add(btnCancel);
        }

        /// <summary>
        /// A null result or an exception both leave an empty catalog; on failure a warning is shown
        /// and the form stays usable.
        /// </summary>
        private void LoadCatalog()
        {
            try
            {
                _catalog = _productSvc.GetAllProductsForEdit() ?? new List<LocalProduct>();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "Ürün listesi yüklenemedi.\r\n" + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _catalog = new List<LocalProduct>();
            }

            // Binds the first rows before the selection handler is attached. Load runs once, so
            // the handler is subscribed only once.
            ApplyCatalogFilter();
            if (_view != null)
                _view.SelectionChanged += (_, __) => RefreshProductInfo();
        }

        private void ApplyCatalogFilter()
        {
            if (_view == null)
                return;

            // Matching is a case-insensitive substring test. For example, typing " ABC " gives
            // "abc", which matches a product whose Name, Barcode or Code contains "Abc" anywhere.
            var kw = (_txtSearch?.Text ?? "").Trim().ToLowerInvariant();
            IEnumerable<LocalProduct> list = _catalog.Where(p => p != null);
            // An empty keyword skips the Where, so the grid shows every non-null catalog product.
            if (kw.Length > 0)
            {
                list = list.Where(p =>
                    (p.Name ?? "").ToLowerInvariant().Contains(kw)
                    || (p.Barcode ?? "").ToLowerInvariant().Contains(kw)
                    || (p.Code ?? "").ToLowerInvariant().Contains(kw));
            }

            // Binds a new list on each keystroke, then updates the label for whatever selection
            // remains.
            _view.GridControl.DataSource = list.ToList();
            RefreshProductInfo();
        }

        private List<LocalProduct> GetProductsToPrint()
        {
            // Compact layout: print the caller's products.
            if (_view == null)
                return _products.Where(p => p != null).ToList();

            var rows = new List<LocalProduct>();
            // These are grid row handles. Negative handles belong to group rows, not data rows, so
            // they are skipped.
            var indexes = _view.GetSelectedRows();
            if (indexes == null)
                return rows;

            foreach (var rowHandle in indexes)
            {
                if (rowHandle < 0)
                    continue;
                if (_view.GetRow(rowHandle) is LocalProduct p)
                    rows.Add(p);
            }

            return rows;
        }

        /// <summary>
        /// Fills both combo lists. Design items are added in _designs order, which is what lets
        /// SelectedIndex serve as an index into _designs.
        /// </summary>
        private void LoadCombos()
        {
            _designs = _reportSvc.GetAll();
            _cboDesign.Properties.Items.Clear();
            foreach (var d in _designs)
                _cboDesign.Properties.Items.Add(d.DisplayName ?? "");
            if (_designs.Count > 0)
            {
                int pick = -1;
                // Always true, because the constructor never leaves the preferred name empty.
                if (_preferredDesignFileName.Length > 0)
                {
                    for (int i = 0; i < _designs.Count; i++)
                    {
                        var fn = _designs[i].FileName ?? "";
                        var dn = _designs[i].DisplayName ?? "";
                        // The first design whose FileName or DisplayName equals the preferred
                        // name, ignoring case, wins. For the default name only, a display name
                        // "50x30_barkod_etiketi" or a file "barkod_etiketi.frx" also matches. With
                        // designs [a.frx, barkod_etiketi.frx] and the default preference, pick
                        // becomes 1.
                        if (string.Equals(fn, _preferredDesignFileName, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(dn, _preferredDesignFileName, StringComparison.OrdinalIgnoreCase)
                            || (string.Equals(_preferredDesignFileName, "50x30_barkod_etiketi.frx", StringComparison.OrdinalIgnoreCase)
                                && (string.Equals(dn, "50x30_barkod_etiketi", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(fn, "barkod_etiketi.frx", StringComparison.OrdinalIgnoreCase))))
                        {
                            pick = i;
                            break;
                        }
                    }
                }

                // With no match the first design is selected. With no designs at all nothing is
                // selected and SelectedIndex stays -1.
                _cboDesign.SelectedIndex = pick >= 0 ? pick : 0;
            }

            string pref = "";
            try
            {
                // The barcode printer setting is preferred, with the invoice printer setting as
                // fallback. Any settings error is ignored and leaves pref empty.
                var eff = _settings.GetAllEffective();
                if (eff.ContainsKey("BarcodePrinterName"))
                    pref = eff["BarcodePrinterName"] ?? "";
                if (string.IsNullOrWhiteSpace(pref) && eff.ContainsKey("InvoicePrinterName"))
                    pref = eff["InvoicePrinterName"] ?? "";
            }
            catch { }

            _cboPrinter.Properties.Items.Clear();
            foreach (var pn in BarcodeLabelPrintService.GetInstalledPrinters())
                _cboPrinter.Properties.Items.Add(pn);
            // If no printer is resolved, the first installed printer is selected. If none are
            // installed, the combo stays empty and OnPrint asks for a printer.
            string selPrinter = BarcodeLabelPrintService.ResolvePreferredPrinter(pref);
            if (!string.IsNullOrWhiteSpace(selPrinter))
                _cboPrinter.EditValue = selPrinter;
            else if (_cboPrinter.Properties.Items.Count > 0)
                _cboPrinter.SelectedIndex = 0;

            RefreshProductInfo();
        }

        /// <summary>
        /// Counts what printing would use. For example, 5 selected products of which 3 have a
        /// barcode show "3 ürün barkodlu · 2 ürün barkodsuz (atlanır)".
        /// </summary>
        private void RefreshProductInfo()
        {
            // Guards against calls from control events raised before the label exists.
            if (_lblInfo == null)
                return;

            var toPrint = GetProductsToPrint();
            int withBarcode = toPrint.Count(p => !string.IsNullOrWhiteSpace(p.Barcode));
            int skipped = toPrint.Count - withBarcode;

            // In the grid layout an empty selection shows a hint instead of "0 ürün barkodlu".
            if (_allowProductSearch && toPrint.Count == 0)
            {
                _lblInfo.Text = "Yazdırılacak ürünleri soldaki kutudan seçin.";
                return;
            }

            _lblInfo.Text = withBarcode + " ürün barkodlu" + (skipped > 0 ? " · " + skipped + " ürün barkodsuz (atlanır)" : "");
        }

        private void UpdatePrintButtonText()
        {
            if (_btnPrint == null)
                return;
            _btnPrint.Text = (_chkDesignMode != null && _chkDesignMode.Checked) ? "Tasarla" : "Yazdır";
        }

        /// <summary>
        /// Previews the chosen design without printing; printer and design mode are not used.
        /// </summary>
        private void OnPreview()
        {
            LocalReportDefinition design = null;
            // The bounds check covers SelectedIndex -1 when no design is chosen or none exist.
            if (_cboDesign.SelectedIndex >= 0 && _cboDesign.SelectedIndex < _designs.Count)
                design = _designs[_cboDesign.SelectedIndex];

            if (design == null)
            {
                XtraMessageBox.Show(this, "Tasarım seçin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Products without a barcode are left out of the preview. If none remain, one
            // hard-coded product is used so the design still renders a record.
            var toPrint = GetProductsToPrint().Where(p => !string.IsNullOrWhiteSpace(p.Barcode)).ToList();
            if (toPrint.Count == 0)
                toPrint = new List<LocalProduct>
                {
                    new LocalProduct
                    {
                        Name = "4 MEVSİM CAM SUYU 1 LT",
                        Barcode = "7041068138765",
                        Price = 1200.00m,
                        Code = "OM-0001",
                        Unit = "Adet"
                    }
                };

            int qty = 1;
            // Convert.ToInt32 rounds the decimal to the nearest even integer. The result is then
            // clamped, so 0 becomes 1 and 750 becomes 500.
            try { qty = Convert.ToInt32(_spnQty.Value); } catch { qty = 1; }
            qty = Math.Max(1, Math.Min(qty, 500));

            try
            {
                BarcodeLabelPrintService.ShowPreview(design, toPrint, qty, this);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "Önizleme oluşturulamadı.\r\n" + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Prints labels, or in design mode opens the chosen design. Validation and settings steps
        /// differ between the two modes.
        /// </summary>
        private void OnPrint()
        {
            LocalReportDefinition design = null;
            if (_cboDesign.SelectedIndex >= 0 && _cboDesign.SelectedIndex < _designs.Count)
                design = _designs[_cboDesign.SelectedIndex];

            if (design == null)
            {
                // Without a design nothing else is checked or saved.
                XtraMessageBox.Show(this, "Tasarım seçin. Tanımlamalar → Rapor Tanımlama’dan ekleyebilirsiniz.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var toPrint = GetProductsToPrint();
            // Design mode skips the barcode and printer checks below, because opening a design
            // needs neither.
            bool designMode = _chkDesignMode != null && _chkDesignMode.Checked;

            if (!designMode)
            {
                if (toPrint.Count(p => !string.IsNullOrWhiteSpace(p.Barcode)) == 0)
                {
                    XtraMessageBox.Show(this,
                        _allowProductSearch
                            ? "Yazdırılacak ürünleri listeden seçin (soldaki kutu)."
                            : "Yazdırılacak barkodlu ürün yok.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }

            // A null EditValue converts to an empty string, which the next check rejects outside
            // design mode.
            string printerName = Convert.ToString(_cboPrinter.EditValue) ?? "";
            if (!designMode && string.IsNullOrWhiteSpace(printerName))
            {
                XtraMessageBox.Show(this, "Yazıcı seçin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            int qty = 1;
            try { qty = Convert.ToInt32(_spnQty.Value); } catch { qty = 1; }
            qty = Math.Max(1, Math.Min(qty, 500));

            if (!designMode)
            {
                try
                {
                    // Stores the chosen printer as the barcode printer so the next LoadCombos
                    // preselects it. A failure here is ignored so printing still goes ahead.
                    _settings.SaveMany(new[]
                    {
                        new KeyValuePair<string, string>("BarcodePrinterName", printerName.Trim())
                    });
                }
                catch { }
            }

            // Outside design mode this is the full selection, including products without a
            // barcode. Products without barcodes are not filtered out here.
            IList<LocalProduct> dataSource = toPrint;
            if (designMode)
            {
                // In design mode with no barcoded product, one hard-coded product gives the
                // designer a record to bind to.
                if (toPrint.Count(p => !string.IsNullOrWhiteSpace(p.Barcode)) == 0)
                {
                    dataSource = new List<LocalProduct>
                    {
                        new LocalProduct
                        {
                            Name = "ÖRNEK ÜRÜN",
                            Barcode = "8690000000000",
                            Price = 99.90m,
                            Code = "0001",
                            Unit = "Adet"
                        }
                    };
                }
            }

            try
            {
                // Only a print that returns without an exception closes the form with OK. Design
                // mode keeps the form open, and any failure shows a message and leaves the form
                // open for another try.
                BarcodeLabelPrintService.Print(design, dataSource, printerName, qty, this, designMode);
                if (!designMode)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this,
                    (designMode ? "Tasarım açılamadı." : "Yazdırılamadı.") + "\r\n" + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
