/*
 * Builds the window for preparing 100 × 38 mm shelf labels. Products picked from a searchable
 * catalog grid, or from a list of cloud pending labels, go into a queue of labels to print. A
 * right-hand panel previews the queue and holds the design, printer and orientation settings. The
 * constructor builds every control through InitializeLayout and can seed the queue, but it leaves
 * loading of printers, catalog, templates, saved settings and cloud items to the Load event. The
 * queue binding list is the hub: each change to it rebuilds the queued-product lookup sets,
 * repaints the catalog, and refreshes the summary and preview, and the catalog grid checks those
 * same sets to stop products from being queued twice.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using BrilaTro.Services;
using BrilaTro.Models;

namespace BrilaTro.Forms
{
    public sealed partial class FrmRafEtiketi : XtraForm
    {
        private readonly ProductLocalService _productSvc = new();
        private readonly AppSettingsService _settings = new();
        private List<LocalProduct> _catalog = new();
        /// <summary>
        /// The labels waiting to be printed. This list is bound directly as the queue grid's data
        /// source, and its ListChanged handler drives the cache rebuild, the catalog repaint, the
        /// summary and the preview, so any add or remove here updates the whole form.
        /// </summary>
        private readonly BindingList<ShelfLabelItem> _queue = new();
        /// <summary>
        /// Lookup sets rebuilt from the queue on every list change, giving quick membership checks
        /// by product id or by barcode. Barcode matching ignores letter case, so two codes that
        /// differ only in case count as the same product.
        /// </summary>
        private readonly HashSet<long> _queuedProductIds = new();
        private readonly HashSet<string> _queuedBarcodes = new(StringComparer.OrdinalIgnoreCase);
        private bool _suppressSelectionEvents;
        private readonly ReportDefinitionLocalService _reportSvc = new();
        private List<ShelfLabelTemplateItem> _shelfTemplates = new();
        private readonly ShelfLabelCloudSyncService _cloudSyncSvc = new(null);
        private readonly BindingList<CloudPendingShelfLabel> _cloudPendingList = new();
        private List<CloudPendingShelfLabel> _allCloudPending = new();
        /// <summary>
        /// Control fields are declared with null! because they are assigned by the layout-building
        /// code the constructor runs, not at declaration. Reading them before InitializeLayout has
        /// run would hit null.
        /// </summary>
        private TextEdit _txtSearch = null!;
        private System.Windows.Forms.Timer _searchDebounceTimer = null!;
        private SimpleButton _btnAddSelected = null!;
        private GridControl _gridCatalog = null!;
        private GridView _viewCatalog = null!;
        private GridControl _gridQueue = null!;
        private GridView _viewQueue = null!;
        private LabelControl _lblQueueSummary = null!;
        private SimpleButton _btnRemoveSelected = null!;
        private SimpleButton _btnClearQueue = null!;
        private PictureEdit _picPreview = null!;
        private LabelControl _lblPreviewInfo = null!;
        private SimpleButton _btnPrevPreview = null!;
        private SimpleButton _btnNextPreview = null!;
        private SimpleButton _btnFullPreview = null!;
        private LabelControl _lblDesign = null!;
        private ComboBoxEdit _cboDesign = null!;
        private SimpleButton _btnNewDesign = null!;
        private SimpleButton _btnEditDesign = null!;
        private SimpleButton _btnSaveAsNewDesign = null!;
        private SimpleButton _btnAddDesign = null!;
        private SimpleButton _btnDeleteDesign = null!;
        private LabelControl _lblPrinter = null!;
        private ComboBoxEdit _cboPrinter = null!;
        /// <summary>
        /// False means the form starts with the horizontal orientation choice.
        /// </summary>
        private bool _portraitOrientation = false;
        private SimpleButton _btnOrientHorizontal = null!;
        private SimpleButton _btnOrientVertical = null!;
        private SimpleButton _btnSaveSettings = null!;
        private SimpleButton _btnPrint = null!;
        private SimpleButton _btnExportPdf = null!;
        private SimpleButton _btnClose = null!;
        private PanelControl _pnlRight = null!;
        private PanelControl _pnlSettings = null!;
        private Panel _pnlFields = null!;
        private Panel _pnlPrintBar = null!;
        private bool _updatingPreview = false;
        /// <summary>
        /// Index into _queue of the item shown in the preview. It is reset to 0 after initial
        /// products are queued and moved by the queue grid's focused-row handler.
        /// </summary>
        private int _currentPreviewIndex = 0;
        private ShelfLabelDesignType _currentDesign;
        private DevExpress.XtraTab.XtraTabControl _tabLeft = null!;
        private DevExpress.XtraTab.XtraTabPage _tabManual = null!;
        private DevExpress.XtraTab.XtraTabPage _tabCloud = null!;
        private GridControl _gridCloud = null!;
        private GridView _viewCloud = null!;
        private TextEdit _txtCloudSearch = null!;
        private System.Windows.Forms.Timer _cloudSearchDebounceTimer = null!;
        private LabelControl _lblCloudBadge = null!;
        private LabelControl _lblCloudSignalR = null!;
        private LabelControl _lblCloudSummary = null!;
        private LabelControl _lblCloudStatus = null!;
        private SimpleButton _btnCloudRefresh = null!;
        private SimpleButton _btnCloudSelectAll = null!;
        private SimpleButton _btnCloudDeselectAll = null!;
        private SimpleButton _btnCloudAddToManual = null!;
        private SimpleButton _btnCloudPrintBottom = null!;
        private SimpleButton _btnCloudPreviewBottom = null!;
        private ShelfLabelItem? _cloudPreviewItem;

        /// <summary>
        /// The parameterless overload opens the form with an empty queue.
        /// </summary>
        public FrmRafEtiketi() : this(null) { }

        public FrmRafEtiketi(IEnumerable<LocalProduct>? initialProducts)
        {
            // DPI auto-scaling lets the fixed pixel sizes used throughout the layout grow on
            // high-DPI screens.
            AutoScaleMode      = AutoScaleMode.Dpi;
            Text               = "Raf Etiketleri (100 × 38 mm)";
            StartPosition      = FormStartPosition.CenterParent;
            MinimumSize        = new Size(720, 480);
            // ClientSize has to be set before InitializeLayout, because the right panel's starting
            // width is computed from it.
            ClientSize         = new Size(1220, 880);
            BackColor          = Color.FromArgb(248, 249, 252);
            Icon               = base.Icon;
            KeyPreview         = true;

            // The layout is built before any initial products are queued, so the queue grid and
            // its ListChanged handler already exist when items arrive.
            InitializeLayout();
            BrilaTro.Services.FormWorkingAreaFit.Attach(this);

            // Başlangıç boyutu sabit olsa bile, kullanıcı pencereyi büyütüp küçülttüğünde her iki panel yükseklik/genişlik olarak da dengeli, orantılı ve aşağıda boşluk bırakmadan modernize olur.
            this.Resize += (s, e) => { AdaptLayoutProportions(); AdaptSettingsPanelHeight(); };
            this.Shown  += (s, e) => { AdaptLayoutProportions(); AdaptSettingsPanelHeight(); };

            if (initialProducts != null)
            {
                foreach (var p in initialProducts)
                {
                    // Null entries in the sequence are skipped rather than passed to AddToQueue.
                    if (p != null)
                    {
                        AddToQueue(p, 1, false);
                    }
                }
                // The preview starts at the first queued item. If nothing was queued, the index
                // simply keeps its default of 0.
                if (_queue.Count > 0)
                {
                    _currentPreviewIndex = 0;
                }

                // Sol panelde listelenen ürünler Sağ Taraf Yazdırılacak Ürünler kutusunda varsa kilitli ve yeşil hale geldi.
                // Re-bind ile sol panelin son halini garanti çiziyoruz.
                RebuildQueuedProductCache();
                // Clearing the catalog selection and forcing a relayout and data refresh makes the
                // catalog redraw against the lookup sets just rebuilt, so the seeded products show
                // their queued state.
                _viewCatalog?.ClearSelection();
                _viewCatalog?.LayoutChanged();
                _gridCatalog?.RefreshDataSource();
            }

            // KeyPreview lets the form see Escape before the focused control does, so Escape
            // closes the window from anywhere. Marking the key handled stops it from going
            // further.
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    e.Handled = true;
                    Close();
                }
            };
            Load += (s, e) =>
            {
                // Data loading waits for Load. Printers, catalog and templates are filled before
                // the saved settings are restored. The summary and preview are computed after
                // that, from whatever state it leaves. The cloud list is fetched last, with
                // silently set to true.
                LoadPrinters();
                LoadCatalog();
                LoadTemplates(null);
                RestoreSavedShelfLabelSettings();
                UpdateQueueSummary();
                UpdatePreview();
                LoadCloudPendingLabelsAsync(silently: true);
            };

            // Barkod istasyonundan gelen etiket güncellemelerini dinle
            PosCatalogLiveSyncService.GlobalShelfLabelPendingChanged += OnGlobalShelfLabelPendingChanged;
        }

        // ==========================================
        // BUILD LAYOUT (Raf Garnisi Proportional Scaling)
        // ==========================================

        private void InitializeLayout()
        {
            // 1. Header Panel
            var header = new PanelControl
            {
                Dock        = DockStyle.Top,
                Height      = 84, // Arama + alt açıklama satırı için biraz daha yer açıldı
                BorderStyle = BorderStyles.NoBorder
            };
            // On DevExpress controls an Appearance colour or font takes effect only when its
            // matching Use option is set. That is why each colour below is paired with its Options
            // flag.
            header.Appearance.BackColor = Color.White;
            header.Appearance.Options.UseBackColor = true;

            var lblHeaderTitle = new LabelControl
            {
                Text     = "Raf Etiketleri",
                Location = new Point(20, 12)
            };
            lblHeaderTitle.Appearance.Font      = new Font("Segoe UI", 15f, FontStyle.Bold);
            lblHeaderTitle.Appearance.ForeColor = Color.FromArgb(30, 41, 59);
            lblHeaderTitle.Appearance.Options.UseFont = true;
            lblHeaderTitle.Appearance.Options.UseForeColor = true;

            var lblHeaderSub = new LabelControl
            {
                Text     = "100 × 38 mm raf etiketlerinizi hazırlayın, ürün adedi belirleyin, önizleyin ve yazdırın.",
                Location = new Point(21, 38)
            };
            lblHeaderSub.Appearance.Font      = new Font("Segoe UI", 9f);
            lblHeaderSub.Appearance.ForeColor = Color.FromArgb(100, 116, 139);
            lblHeaderSub.Appearance.Options.UseFont = true;
            lblHeaderSub.Appearance.Options.UseForeColor = true;

            // Arama Kutucuğu Etiketi
            var lblSearch = new LabelControl
            {
                Text     = "Ürün Ara:",
                Location = new Point(20, 58) // Taşmaları önlemek için Y=58'e taşındı
            };
            lblSearch.Appearance.Font      = new Font("Segoe UI Semibold", 9.5f);
            lblSearch.Appearance.ForeColor = Color.FromArgb(51, 65, 85);
            lblSearch.Appearance.Options.UseFont = true;
            lblSearch.Appearance.Options.UseForeColor = true;

            // The search box sits at x 90, right after its label, and is 340 px wide. The add
            // button at x 440 leaves a 10 px gap (90 + 340 + 10).
            _txtSearch = new TextEdit
            {
                Location = new Point(90, 53), // Etiketle yan yana dengeli
                Size     = new Size(340, 26),
                Anchor   = AnchorStyles.Top | AnchorStyles.Left
            };
            _txtSearch.Properties.NullValuePrompt = "Ürün adı, barkod veya kod yazın...";
            _txtSearch.Properties.Appearance.Font = new Font("Segoe UI", 9.5f);

            // Otomatik gecikmeli arama: kullanıcı yazmayı bıraktığı an filtreler
            _searchDebounceTimer = new System.Windows.Forms.Timer { Interval = 250 };
            // Debounce: each edit stops and restarts the 250 ms timer, so filtering runs only once
            // typing pauses that long. Five characters typed 100 ms apart filter a single time,
            // 250 ms after the last one. The tick stops the timer first, so it fires once per
            // pause instead of repeating.
            _searchDebounceTimer.Tick += (s, e) => { _searchDebounceTimer.Stop(); ApplyCatalogFilter(); };
            _txtSearch.EditValueChanged += (s, e) => { _searchDebounceTimer.Stop(); _searchDebounceTimer.Start(); };
            _txtSearch.KeyDown += (s, e) =>
            {
                // Enter bypasses the debounce. Handled and SuppressKeyPress keep the key from
                // going on to other handlers or producing a key press, and SelectAll makes the
                // next typing replace the whole query.
                if (e.KeyCode == Keys.Return)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    // Enter'a basınca KESİNLİKLE sunucuya (yerel DB -> bulut) git
                    RefreshCatalogForCurrentSearch();
                    _txtSearch.SelectAll();
                }
            };

            _btnAddSelected = new SimpleButton
            {
                Text     = "+ Seçilenleri Listeye Ekle",
                Location = new Point(440, 53), // Y=53 hizalamasına çekildi
                Size     = new Size(180, 26),
                Cursor   = Cursors.Hand
            };
            _btnAddSelected.Appearance.Font      = new Font("Segoe UI Semibold", 9.5f);
            _btnAddSelected.Appearance.BackColor = Color.FromArgb(239, 246, 255);
            _btnAddSelected.Appearance.ForeColor = Color.FromArgb(29, 78, 216);
            _btnAddSelected.Appearance.Options.UseBackColor = true;
            _btnAddSelected.Appearance.Options.UseForeColor = true;
            // This button passes isBulkButtonClick as true, while a double-click or Enter in the
            // catalog grid passes false.
            _btnAddSelected.Click += (s, e) => AddSelectedCatalogRowsToQueue(isBulkButtonClick: true);

            header.Controls.Add(lblHeaderTitle);
            header.Controls.Add(lblHeaderSub);
            header.Controls.Add(lblSearch);
            header.Controls.Add(_txtSearch);
            header.Controls.Add(_btnAddSelected);

            // 3. Right Side Preview Panel (Sağ Panel - Önizleme ve Tüm Ayarlar)
            _pnlRight = new PanelControl
            {
                Dock        = DockStyle.Right,
                BorderStyle = BorderStyles.NoBorder
            };
            _pnlRight.Appearance.BackColor = Color.FromArgb(248, 250, 252);
            _pnlRight.Appearance.Options.UseBackColor = true;
            _pnlRight.Padding = new Padding(12);

            // Pencere genişliğinin tam %42'si için başlangıç oranı
            float rightRatio = 0.42f;
            // The starting width is 42% of the client width, with a floor of 470 px. At 1220 px
            // that is Math.Round(512.4) = 512. A client width of 1119 px or less falls back to
            // 470.
            int initRightWidth = (int)Math.Round(this.ClientSize.Width * rightRatio);
            _pnlRight.Width = Math.Max(470, initRightWidth);

            BuildRightPreviewAndControlPanel(_pnlRight);

            // 4. Main Content Area
            var splitMain = new SplitContainerControl
            {
                Dock          = DockStyle.Fill,
                Horizontal    = false,
                SplitterPosition = 280,
                FixedPanel    = SplitFixedPanel.None
            };
            // With Horizontal false the two panels stack vertically: the catalog on top, starting
            // 280 px tall, and the queue below. FixedPanel None means neither panel keeps a fixed
            // size when the container resizes. Scrolling is off on both panels because each holds
            // one filling child.
            splitMain.BorderStyle     = BorderStyles.NoBorder;
            splitMain.Panel1.AutoScroll = false;
            splitMain.Panel2.AutoScroll = false;

            // 4a. Catalog Grid
            var grpCatalog = new GroupControl
            {
                Text = "Ürün Kataloğu (Çift tıklayarak listeye ekleyebilirsiniz)",
                Dock = DockStyle.Fill
            };
            grpCatalog.AppearanceCaption.Font = new Font("Segoe UI Semibold", 9.5f);
            grpCatalog.AppearanceCaption.ForeColor = Color.FromArgb(51, 65, 85);

            // The view created in code is made the grid's main view and registered in its view
            // collection, which is the usual DevExpress wiring for a code-built view.
            _gridCatalog = new GridControl { Dock = DockStyle.Fill };
            _viewCatalog = new GridView(_gridCatalog);
            _gridCatalog.MainView = _viewCatalog;
            _gridCatalog.ViewCollection.Add(_viewCatalog);

            ConfigureCatalogView(_viewCatalog);
            _viewCatalog.CustomUnboundColumnData += ViewCatalog_CustomUnboundColumnData;
            _viewCatalog.RowCellStyle += ViewCatalog_RowCellStyle;
            _viewCatalog.RowStyle += ViewCatalog_RowStyle;
            _viewCatalog.CustomDrawCell += ViewCatalog_CustomDrawCell;
            _viewCatalog.SelectionChanging += ViewCatalog_SelectionChanging;
            _viewCatalog.SelectionChanged += ViewCatalog_SelectionChanged;
            _viewCatalog.MouseDown += ViewCatalog_MouseDown;

            // Zaten listede olan ürünleri düzenleyiciyi açmadan seçilemez yap
            _viewCatalog.ShowingEditor += (s, e) =>
            {
                // ShowingEditor fires before a cell editor opens. Cancelling it when the focused
                // row is a queued product keeps that product's cells from being edited in place.
                if (_viewCatalog.GetFocusedRow() is LocalProduct p && IsProductInQueue(p))
                    e.Cancel = true;
            };

            // Çift tıklama ve Enter with CRITICAL checks
            _viewCatalog.DoubleClick += (s, e) =>
            {
                // Double-click and Enter share the same guard. If the focused row is already
                // queued nothing happens; otherwise the selected rows are added with
                // isBulkButtonClick false.
                if (_viewCatalog.GetFocusedRow() is LocalProduct p && IsProductInQueue(p))
                    return;
                AddSelectedCatalogRowsToQueue(isBulkButtonClick: false);
            };
            _gridCatalog.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    // Handled is set before the guard, so Enter is consumed even when the focused
                    // product is already in the queue.
                    e.Handled = true;
                    if (_viewCatalog.GetFocusedRow() is LocalProduct p && IsProductInQueue(p))
                        return;
                    AddSelectedCatalogRowsToQueue(isBulkButtonClick: false);
                }
            };

            _viewCatalog.RowCellClick += ViewCatalog_RowCellClick;

            // Klavye aksiyonlarının çalışması için fare üzerindeyken odak ver
            _gridCatalog.MouseEnter += (s, e) =>
            {
                // Focus is taken only while the grid exists, is not disposed and is not already
                // focused, so repeated mouse entries cause no extra focus changes. This also moves
                // focus away from the search box whenever the pointer enters the grid.
                if (_gridCatalog != null && !_gridCatalog.IsDisposed && !_gridCatalog.Focused)
                    _gridCatalog.Focus();
            };

            grpCatalog.Controls.Add(_gridCatalog);
            splitMain.Panel1.Controls.Add(grpCatalog);

            // 4b. Queue Panel
            var pnlQueueWrapper = new GroupControl
            {
                Text = "Yazdırılacak Ürünler ve Etiket Adetleri",
                Dock = DockStyle.Fill
            };
            pnlQueueWrapper.AppearanceCaption.Font = new Font("Segoe UI Semibold", 9.5f);
            pnlQueueWrapper.AppearanceCaption.ForeColor = Color.FromArgb(51, 65, 85);

            // 'Listeyi Temizle' butonu artık sol paneldeki 'Yazdırılacak Ürünler ve Etiket Adetleri' başlığının en sağ ucunda
            _btnClearQueue = new SimpleButton
            {
                Text     = "Listeyi Temizle",
                Anchor   = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(Math.Max(10, pnlQueueWrapper.Width - 142), 2),
                Size     = new Size(134, 21),
                Cursor   = Cursors.Hand
            };
            _btnClearQueue.Appearance.BackColor = Color.FromArgb(220, 53, 69);
            _btnClearQueue.Appearance.ForeColor = Color.White;
            _btnClearQueue.Appearance.Font      = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold);
            _btnClearQueue.Appearance.Options.UseBackColor = true;
            _btnClearQueue.Appearance.Options.UseForeColor = true;
            _btnClearQueue.Appearance.Options.UseFont = true;

            // InposUI ve Skin temaları tarafından ezilmeyi önlemek için Hover ve Pressed renkleri manuel sabitlendi
            _btnClearQueue.AppearanceHovered.BackColor = Color.FromArgb(200, 35, 51);
            _btnClearQueue.AppearanceHovered.ForeColor = Color.White;
            _btnClearQueue.AppearanceHovered.Options.UseBackColor = true;
            _btnClearQueue.AppearanceHovered.Options.UseForeColor = true;

            _btnClearQueue.AppearancePressed.BackColor = Color.FromArgb(189, 33, 48);
            _btnClearQueue.AppearancePressed.ForeColor = Color.White;
            _btnClearQueue.AppearancePressed.Options.UseBackColor = true;
            _btnClearQueue.AppearancePressed.Options.UseForeColor = true;

            // Turning off the default look-and-feel and switching to the Flat style lets the
            // Appearance back colours set above show instead of the skin's own.
            _btnClearQueue.LookAndFeel.UseDefaultLookAndFeel = false;
            _btnClearQueue.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            _btnClearQueue.Click += (s, e) => ClearQueueWithConfirmation();

            pnlQueueWrapper.Controls.Add(_btnClearQueue);
            // BringToFront puts the button above the group's other children, so it stays visible
            // over the caption strip at y 2.
            _btnClearQueue.BringToFront();

            pnlQueueWrapper.Resize += (s, e) =>
            {
                // Keeps the button 142 px from the right edge (its 134 px width plus an 8 px
                // margin) and never left of x 10. A client width of 700 puts it at x 558. The
                // starting location was computed from Width before the group had its final size,
                // so this handler corrects it.
                if (_btnClearQueue != null && !_btnClearQueue.IsDisposed && pnlQueueWrapper != null)
                {
                    _btnClearQueue.Location = new Point(Math.Max(10, pnlQueueWrapper.ClientSize.Width - 142), 2);
                }
            };

            var pnlQueueManage = new PanelControl { Dock = DockStyle.Top, Height = 36, BorderStyle = BorderStyles.NoBorder };
            pnlQueueManage.Appearance.BackColor = Color.White;
            pnlQueueManage.Appearance.Options.UseBackColor = true;

            // The initial text matches the empty state until UpdateQueueSummary replaces it.
            _lblQueueSummary = new LabelControl { Text = "0 ürün seçili · Toplam 0 adet etiket", Location = new Point(10, 10) };
            _lblQueueSummary.Appearance.Font      = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
            _lblQueueSummary.Appearance.ForeColor = Color.FromArgb(30, 41, 59);
            _lblQueueSummary.Appearance.Options.UseFont = true;
            _lblQueueSummary.Appearance.Options.UseForeColor = true;

            // 'Seçileni Çıkar' butonu da üst panele sağa yaslı ve hizalı hale getirildi
            _btnRemoveSelected = new SimpleButton
            {
                Text     = "Seçileni Çıkar",
                Anchor   = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(578, 5),
                Size     = new Size(110, 26),
                Cursor   = Cursors.Hand
            };
            _btnRemoveSelected.Appearance.Font = new Font("Segoe UI", 9f);
            _btnRemoveSelected.Click += (s, e) => RemoveSelectedQueueRow();

            pnlQueueManage.Controls.Add(_lblQueueSummary);
            pnlQueueManage.Controls.Add(_btnRemoveSelected);

            _gridQueue = new GridControl { Dock = DockStyle.Fill };
            _viewQueue = new GridView(_gridQueue);
            _gridQueue.MainView = _viewQueue;
            _gridQueue.ViewCollection.Add(_viewQueue);
            // Binding the BindingList directly means changes made to the list in code show up in
            // the grid, and edits made in the grid land in the same list.
            _gridQueue.DataSource = _queue;

            ConfigureQueueView(_viewQueue);
            _viewQueue.FocusedRowChanged += (s, e) =>
            {
                // Negative row handles, which the grid uses for non-data rows, and handles past
                // the end are ignored, so the preview index always points inside _queue.
                if (e.FocusedRowHandle >= 0 && e.FocusedRowHandle < _queue.Count)
                {
                    _currentPreviewIndex = e.FocusedRowHandle;
                    UpdatePreview();
                }
            };

            _queue.ListChanged += (s, e) =>
            {
                // The lookup sets are rebuilt first, so the catalog repaint, summary and preview
                // that follow all read the current queue membership.
                RebuildQueuedProductCache();

                // Kuyruğa eklenen/çıkarılan ürünleri sol katalogda anında KİLİTLİ + YEŞİL göster
                if (_viewCatalog != null && _gridCatalog != null && !_gridCatalog.IsDisposed)
                {
                    // LayoutChanged repaints the catalog so its style and draw handlers run again.
                    // The null and disposed checks keep a list change that arrives while the form
                    // is closing from touching a destroyed grid.
                    _viewCatalog.LayoutChanged();
                }

                UpdateQueueSummary();
                UpdatePreview();
            };

            // The grid is added before the strip. WinForms docks the last-added control first, so
            // the 36 px top strip takes its place and the grid fills the rest.
            pnlQueueWrapper.Controls.Add(_gridQueue);
            pnlQueueWrapper.Controls.Add(pnlQueueManage);
            splitMain.Panel2.Controls.Add(pnlQueueWrapper);

            // Main container panel
            _tabLeft = new DevExpress.XtraTab.XtraTabControl
            {
                Dock = DockStyle.Fill
            };
            _tabLeft.AppearancePage.Header.Font = new Font("Segoe UI Semibold", 9.5f);
            _tabLeft.AppearancePage.HeaderActive.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);

            // --- Sekme 1: Manuel Hazırlama ---
            _tabManual = new DevExpress.XtraTab.XtraTabPage
            {
                Text = "🏷️ Manuel Etiket Hazırlama"
            };
            _tabManual.Controls.Add(splitMain);

            // --- Sekme 2: Buluttan Bekleyen Etiketler ---
            _tabCloud = new DevExpress.XtraTab.XtraTabPage
            {
                Text = "☁️ Buluttan Bekleyen Etiketler (0)"
            };

            // The cloud tab's caption starts with a count of 0, and BuildCloudPendingPanel fills
            // the page's content.
            BuildCloudPendingPanel(_tabCloud);

            _tabLeft.TabPages.Add(_tabManual);
            _tabLeft.TabPages.Add(_tabCloud);

            _tabLeft.SelectedPageChanged += (s, e) =>
            {
                // Switching to the cloud tab reloads the pending labels with silently set to true.
                // The preview is refreshed on every tab switch, whichever tab ends up selected.
                if (_tabLeft.SelectedTabPage == _tabCloud)
                {
                    LoadCloudPendingLabelsAsync(silently: true);
                }
                UpdatePreview();
            };

            // Docking runs from the last-added control, so the header takes the full top strip
            // first, the right panel then takes the right side below it, and the tab control fills
            // what is left.
            Controls.Add(_tabLeft);
            Controls.Add(_pnlRight);
            Controls.Add(header);
        }
    }
}
