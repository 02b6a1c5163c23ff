/*
 * Hosts the main point-of-sale sales screen. It holds the form state for carts, baskets, product
 * cards, search and device links, and wires up startup, license locks and the payment shortcuts.
 * The constructor builds the layout while the window is fully transparent. The Shown handler runs
 * once: it makes the form visible, then posts a callback that renders product cards, probes
 * status, sets up the customer display and starts device connections. F5, F7 and F9 reach
 * TryHandleSalePayShortcut by three routes: a system hot key while the form is active, an
 * application message filter, and ProcessCmdKey.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using BrilaTro.Controls;
using BrilaTro.Forms;
using BrilaTro.Models;
using BrilaTro.Services;
using DevExpress.XtraEditors;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrilaTro
{
    /// <summary>Ana POS satış ekranı.</summary>
    public partial class MainForm : XtraForm, IMessageFilter
    {
        /// <summary>
        /// Makes sure Application.AddMessageFilter runs once per window handle. OnHandleDestroyed
        /// clears it after removing the filter, so a recreated handle adds the filter again.
        /// </summary>
        private bool _payShortcutFilterAdded;
        /// <summary>
        /// Set when at least one of the three hot keys registered. It blocks repeated
        /// RegisterHotKey calls on each activation until UnregisterSalePayHotKeys clears it.
        /// </summary>
        private bool _payHotKeysRegistered;
        private int _payShortcutTick;
        /// <summary>
        /// Read by IsSaleInProgress, so a running pay shortcut counts as a sale in progress.
        /// </summary>
        private bool _payShortcutBusy;
        /// <summary>
        /// These ids are passed to RegisterHotKey and UnregisterHotKey, and WndProc matches
        /// WM_HOTKEY's WParam against them. The three must stay distinct and the same across all
        /// three places.
        /// </summary>
        private const int HotKeyIdF5 = 17909;
        private const int HotKeyIdF7 = 17911;
        private const int HotKeyIdF9 = 17913;
        /// <summary>
        /// WM_HOTKEY. The F5, F7 and F9 virtual-key codes below are compared both with hot key
        /// registrations and with WM_KEYDOWN WParam values.
        /// </summary>
        private const int WmHotKey = 0x0312;
        private const uint VkF5 = 0x74;
        private const uint VkF7 = 0x76;
        private const uint VkF9 = 0x78;
        /// <summary>
        /// MOD_NOREPEAT: holding the key raises no repeated WM_HOTKEY messages, so WndProc passes
        /// isRepeat as false.
        /// </summary>
        private const uint ModNoRepeat = 0x4000;

        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.Timer? _clockTimer;
        private System.Windows.Forms.Timer? _networkStatusTimer;
        private System.Windows.Forms.Timer? _pendingSalesSyncTimer;
        private int _networkProbeGate;
        private bool _wasOnlineLastProbe;
        private bool? _lastCloudCatalogHttp200Ok;
        private ToolTip? _headerCloudBadgeTip;
        private CustomersForm? _customersForm;
        private Customer? _selectedCustomer;
        private bool _pendingCreditSaleAfterCustomerPick;
        private bool _pendingCustomerCollectionAfterPick;
        private static bool _qualityStressCompleted;
        private int _clearCartGate;
        private int _receiptCancelBusy;
        private int _pendingSyncGate;
        private bool _bootstrapTableLayoutPrepared;
        private Panel? _panelBootstrapStrip;
        private Label? _lblBootstrapWarning;
        private Panel? _panelAppStatusBar;
        private Label? _lblAppVersionStatus;
        private bool _saleOperationsLocked;
        private int _yazarkasaUiLock;
        private int _receiptPrintUiLock;
        private bool _paygoOpenReceiptAwaitingPayment;
        private bool _paygoPaperOutPrintBusy;
        private ContextMenuStrip? _cmsFastSaleQuickAdd;
        private int _catalogLoadToken;
        private InputMode _currentInputMode;
        private bool _inlineInputNeedsClear;
        private bool _isDiscountPercentage;
        private DataGridViewRow? _qtyEditRow;
        private DataGridViewRow? _qtyPulseRow;
        private System.Windows.Forms.Timer? _cartQtyPulseTimer;
        private System.Windows.Forms.Timer? _cartBtnPressTimer;
        private Bitmap? _cartPlaceholderThumb;
        private bool _touchCartConfigured;
        private FlowLayoutPanel? _flowHeaderRow2;
        private Label? _lblHeaderCompany;
        private TableLayoutPanel? _panelHeaderIdentity;
        private FormWindowState _lastWindowState;
        private PremiumMenuButton btnPosMenu;
        private PremiumMenuButton btnHeaderPriceView;
        private Label? _lblHeaderCustomerBadge;

        private TableLayoutPanel _tableLayoutPinPadCombined;
        private Panel _panelOperationHost;
        private Label _lblNormalInput;
        private TableLayoutPanel _panelInlineOp;
        private Label _lblInlineTitle;
        private TableLayoutPanel _panelPinpadMode;
        private SimpleButton _btnPinpadMiktar;
        private SimpleButton _btnPinpadIndirim;
        private TableLayoutPanel _panelInlineType;
        private SimpleButton _btnInlineTypeTutar;
        private SimpleButton _btnInlineTypeYuzde;
        private Label _txtInlineInput;
        private Label _lblScanQtyHint;
        private Control _barcodeSearchContainer;
        private bool _barcodeQtyPrefixArmed;
        private SimpleButton _btnNumpadClear;
        private SimpleButton _btnNumpadEnter;

        private const int PosBasketCount = 4;
        private const int PosBasketStripHeight = 52;
        private Panel _panelBasketStrip;
        private TableLayoutPanel _tableBasketTabs;
        private int _activeBasketIndex;
        private bool _posBasketStripPrepared;
        /// <summary>
        /// Four parallel arrays, indexed by basket number from 0 to PosBasketCount - 1. Changing
        /// PosBasketCount resizes all of them together.
        /// </summary>
        private readonly PosBasketSnapshot[] _posBaskets = new PosBasketSnapshot[PosBasketCount];
        private readonly Panel[] _posBasketCells = new Panel[PosBasketCount];
        private readonly PremiumCartTab[] _posBasketButtons = new PremiumCartTab[PosBasketCount];
        private readonly Label[] _posBasketBadges = new Label[PosBasketCount];
        private bool _cartTotalsChromeApplied;
        private bool _paymentButtonsCompactGrid;
        private int _posBasketUiRefreshGate;

        private Label _lblHeaderShift;

        private bool _shiftStartupNoticeShown;

        private bool _allowApplicationExitWithoutShiftPrompt;

        private bool _basketClosingWarningActive;

        internal const string BasketClosingWarningTitle = "Bekleyen Sepet İşlemleri";

        private const int ProductSearchDebounceMs = 300;
        private const int MaxProductCardsOnScreen = 150;

        private System.Windows.Forms.Timer? _productSearchDebounceTimer;

        private bool _hasFastSaleGroups;

        private bool _groupButtonsBuilt;

        private bool _isRenderingProducts;

        private bool _isBuildingProductCards;

        /// <summary>
        /// Product ids are compared case-insensitively, so "ab12" and "AB12" share one card.
        /// </summary>
        private readonly Dictionary<string, PosProductCardControl> _productCardsById =
            new Dictionary<string, PosProductCardControl>(StringComparer.OrdinalIgnoreCase);

        private string _productCardScopeKey = "";
        private bool _pendingProductRender;
        private string _pendingProductRenderCaller = "";
        private bool _fastSaleFirstRenderLogged;
        private int _productHostLayoutPassCount;
        private int _cardVatMemoryResolveCount;
        private int _cardVatSqlQueryCount;
        private int _productPanelRequestVersion;
        private int _productPanelAppliedVersion;

        private bool _hasRenderedVisibleProductsAtLeastOnce;

        private int _initialFastSaleRenderStage;

        private PosCatalogLiveSyncService? _catalogLiveSync;

        private int _barcodeScanGate;

        private readonly List<CategoryDto> _categories = new List<CategoryDto>();
        private readonly List<ProductDto> _products = new List<ProductDto>();

        /// <summary>
        /// One barcode maps to a list, so several products can share a barcode. Lookups ignore
        /// case.
        /// </summary>
        private readonly Dictionary<string, List<ProductDto>> _barcodeIndex =
            new Dictionary<string, List<ProductDto>>(StringComparer.OrdinalIgnoreCase);

        private int _barcodeIndexCatalogVersion = -1;

        private readonly Dictionary<string, FastSaleCategoryChip> _groupButtons = new();

        private readonly FastSaleLocalService _fastSaleLocalService = new FastSaleLocalService();
        private readonly Dictionary<long, List<string>> _fastSaleGroupOrderedUiIds = new Dictionary<long, List<string>>();
        /// <summary>
        /// Unlike the card dictionary, this set compares ids case-sensitively.
        /// </summary>
        private readonly HashSet<string> _fastSaleUnionUiIds = new HashSet<string>(StringComparer.Ordinal);

        private string _categoryButtonsFingerprint = "";

        private int _groupRowHeightCategoryCount = -1;

        private readonly ProductGroupLocalService _productGroupLocalService = new ProductGroupLocalService();
        private readonly ProductLocalService _productLocalService = new ProductLocalService();

        private readonly Dictionary<string, Font> _uiFontCache = new Dictionary<string, Font>(StringComparer.Ordinal);

        private bool _legacyProductImagesCleared;
        private bool _openingLayoutReady;

        private int _layoutFingerprint = int.MinValue;
        private int _lastProductHostInnerWidth = -1;
        private int _cartSizedForWidth = -1;
        private int _lastProductCardLayoutWidth = -1;
        private int _lastProductCardLayoutHeight = -1;
        private string _lastSearchText = "";
        private int _activeSalePriceLevel = 1;

        // Responsive ürün paneli sabitleri.
        private const int PosLayoutRefWidth = 1920;
        private const int PosLayoutRefHeight = 1080;
        private const int ProductCardMargin = 2;
        private const int ProductCardVisualMargin = 5;
        private const int ProductCardFluidMinColumns = 3;
        private const float ProductCardDesignWidth = 168f;
        private const int ProductCardHGap = 2;
        private const int ProductCardVGap = 2;
        private const int ProductCardDesignHeight = 148;
        private const int ProductCardMinWidth = 108;
        private const int ProductCardIdealWidth = 112;
        private const int ProductCardMaxWidth = 130;
        private const int ProductCardMinColumns = 2;
        private const int ProductCardMaxColumns = 8;
        private const int ProductCardCornerRadius = 16;
        private const int ProductCardFooterPriceRowHeight = 26;
        private const int ProductCardFooterNameRowHeight = 36;
        private const int ProductCardFooterInnerPadV = 8;
        private const int ProductTouchScrollWidth = 40;
        private TouchVScrollBar? _productTouchScroll;
        private IMessageFilter? _productHostWheelFilter;
        private bool _syncingProductTouchScroll;
        private bool _productHostWheelFilterAdded;
        private bool _productHostLayoutBusy;
        private System.Windows.Forms.Timer? _responsiveLayoutTimer;
        private bool _cartColumnSizing;
        private System.Windows.Forms.Timer? _applyGroupFilterTimer;
        private bool _suppressResponsiveLayout;

        private int _numpadFitLock;
        private bool _bekoStartupConnectDone;
        private bool _proPayStartupConnectDone;
        private bool _inposStartupConnectDone;
        private bool _yazarkasaConnectInProgress;

        private int _yazarkasaConnectDeferAttempts;
        private bool _bekoDeviceUiHooked;

        private const int FastSaleGroupChipMinW = 72;
        private const int FastSaleGroupChipMaxW = 220;
        private const int FastSaleGroupChipMinH = 40;
        private const int FastSaleGroupChipMaxH = 52;
        private const int FastSaleGroupChipPadX = 12;
        private const int FastSaleGroupChipPadY = 8;
        private CartRowPricePopup? _cartRowPricePopup;
        private Font? _cartActionFontPlus;
        private Font? _cartActionFontDelete;
        private int? _serviceFeeSectionCache;
        private bool _serviceFeeSectionCached;
        private DateTime _serviceFeeSectionCacheUtc;
        private System.Windows.Forms.Timer? _liveSearchTimer;
        private CancellationTokenSource? _liveSearchCts;
        private DataGridView? _liveSearchGrid;
        private bool _ignoreNextBarcodeTextChange;
        private int _productNotFoundModalOpen;

        private ToolTip? _customerNameToolTip;
        private const string HuginBankUnmappedMessage = "Seçilen banka Hugin cihazıyla eşleştirilmemiş. Tanımlamalar → Bankalar bölümünden eşleştirme yapınız.";
        private bool _localSaleCommitReached;
        private string? _lastCommittedLocalSaleId;
        private SimpleButton btnIade;
        private SimpleButton btnGlobalDiscount;
        private SimpleButton btnPriceView;
        private SimpleButton btnChangePrice;
        private decimal _globalDiscountAmount;
        private int _mealPayBusy;
        private const int DigitalTotalPanelHeight = 96;
        private DigitalTotalDisplay? _panelDigitalTotal;

        private DateTime _lastPendingSyncAtUtc = DateTime.MinValue;
        private readonly AppSettingsService _appSettings = new AppSettingsService();
        private readonly PosSyncClientService _posSyncClient = new PosSyncClientService(null);
        private string _activeGroupId = "all";
        private int _cartPressedRow = -1;
        private int _cartPressedCol = -1;

        private int _salePersistGate;
        private bool _huginSkipDuplicateLocalSave;

        /// <summary>
        /// <see cref="BrilaTro.Forms.WorkPermitLockForm"/> modalının tekrar tekrar açılmasını bastırır.
        /// </summary>
        private int _workPermitLockOpen;

        [DllImport("user32.dll", EntryPoint = "RegisterHotKey", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", EntryPoint = "UnregisterHotKey", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);


        /// <summary>
        /// Static pointer to the live sales form. It is set in the constructor and cleared in
        /// OnFormClosed only if it still points at this instance.
        /// </summary>
        public static MainForm? Current { get; private set; }

        /// <summary>
        /// True while the sale-persist gate is held (non-zero) or a pay shortcut is being handled.
        /// </summary>
        public bool IsSaleInProgress => _salePersistGate != 0 || _payShortcutBusy;

        /// <summary>
        /// Never null: the constructor turns a null argument into an empty string.
        /// </summary>
        public string CurrentUserDisplayName { get; }

        public MainForm(string userDisplayName)
        {
            // Published at the very start of construction, before any layout work runs.
            Current = this;
            PosStartupPerfLog.Mark("[POS-UI-PERF] Constructor");
            PosStartupPerfLog.Mark("MainForm constructor start");
            var ctorWatch = Stopwatch.StartNew();
            CurrentUserDisplayName = userDisplayName ?? string.Empty;
            // The same name is copied to the permission helper's static so permission checks see
            // the signed-in user.
            DesktopPosPermissions.CurrentDisplayName = CurrentUserDisplayName;
            // Starts fully transparent so the half-built layout is never shown.
            // MainForm_Shown_StartupPerf raises it to 1.
            Opacity = 0d;

            var initWatch = Stopwatch.StartNew();
            InitializeComponent();
            try
            {
                // Paints the whole form during WM_PAINT, double-buffered, to cut flicker. A
                // failure here is swallowed, so construction goes on with the default styles.
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                UpdateStyles();
            }
            catch
            {
            }
            PosStartupPerfLog.MarkMs("InitializeComponent", initWatch.ElapsedMilliseconds);
            PosStartupPerfLog.Mark("[POS-UI-PERF] InitializeComponent");

            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // With an empty user name the title is the bare product name; otherwise the name is
            // appended after a dash.
            Text = string.IsNullOrEmpty(CurrentUserDisplayName)
                ? "PelvaZa POS"
                : "PelvaZa POS — " + CurrentUserDisplayName;

            var layoutWatch = Stopwatch.StartNew();
            InitializeFastSaleLayout();
            PosStartupPerfLog.MarkMs("InitializeFastSaleLayout", layoutWatch.ElapsedMilliseconds);
            PosStartupPerfLog.MarkMs("MainForm constructor body", ctorWatch.ElapsedMilliseconds);

            // Startup work is postponed to Shown, after the form's handle and first layout exist.
            Shown += MainForm_Shown_StartupPerf;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Cleared only if Current is still this form, so closing an older instance never wipes
            // out a newer one.
            if (ReferenceEquals(Current, this))
                Current = null;
            base.OnFormClosed(e);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // 0x02000000 is WS_EX_COMPOSITED, which double-buffers the window together with
                // its child controls. It is left off when IsWindows7OrOlder is true.
                if (!IsWindows7OrOlder)
                    cp.ExStyle |= 0x02000000;
                return cp;
            }
        }

        private void MainForm_Shown_StartupPerf(object? sender, EventArgs e)
        {
            // Detaches itself so the startup work and the event subscriptions below are attached
            // only once.
            Shown -= MainForm_Shown_StartupPerf;
            PosStartupPerfLog.Mark("[POS-UI-PERF] Shown");
            FastSalePanelRenderLog.Write("MainForm_Shown_StartupPerf", "stage=shown-handler");
            PosStartupPerfLog.FormShown();
            PosStartupPerfLog.Mark("Products visible");
            PosUiPerfProfiler.OnMainFormShown(this);
            PosUiPerfProfiler.AttachPaintHooks(this);

            // Undoes the zero opacity set in the constructor, making the form fully visible here.
            if (Opacity < 0.99)
                Opacity = 1d;

            // The current suspension state is checked before subscribing, so a suspension already
            // active when the form appears shows the lock at once. Later changes arrive through
            // StatusChanged.
            if (FirmSuspensionService.IsSuspended)
                FirmSuspendedLockForm.ShowLock();

            FirmSuspensionService.StatusChanged += suspended =>
            {
                if (suspended)
                    FirmSuspendedLockForm.ShowLock();
                else
                    FirmSuspendedLockForm.HideLock();
            };
            WorkPermitService.OnlineLockRequired += OnWorkPermitLockRequired;

            // BeginInvoke posts this work to the message queue, so it runs after the Shown event
            // returns and the visible form has had a chance to paint.
            BeginInvoke(new Action(() =>
            {
                try
                {
                    // Applies the responsive layout only if the opening layout was not already
                    // prepared. It runs before EnsureProductCardsAfterShown so the card build sees
                    // the applied layout.
                    if (!_openingLayoutReady)
                        ApplyResponsiveLayout();
                }
                catch { }

                EnsureProductCardsAfterShown();

                try { LogResponsiveUiRuntime("MainForm_Shown_after_cards"); }
                catch { }

                PosStartupPerfLog.Mark("First products rendered");
                PosStartupPerfLog.Mark("[POS-UI-PERF] TOTAL first-usable");
                PosUiPerfProfiler.Mark("FirstProducts.rendered");
                PosUiPerfProfiler.Sample("FirstProducts.rendered");

                // Each optional step has its own try/catch, so a failure in one still lets the
                // later steps, including the device connections, run.
                try { ScheduleNetworkStatusProbe(); }
                catch { }

                SchedulePerfFirstCartProbe();

                try { DevExpressUrunWarmup.ScheduleAfterPosUsable(this); }
                catch { }

                try
                {
                    // Settings are applied to the customer display before the first refresh, so
                    // the refresh targets the configured display.
                    CustomerDisplayService.ApplyFromSettings();
                    RefreshCustomerDisplay();
                }
                catch { }

                // Three separate device connections are scheduled one after another. Each is
                // isolated, so one throwing does not stop the others from being scheduled.
                try { ScheduleBekoStartupConnectAfterShown(); }
                catch { }

                try { ScheduleProPayStartupConnectAfterShown(); }
                catch { }

                try { ScheduleInposStartupConnectAfterShown(); }
                catch { }
            }));
        }

        /// <summary>Lisans/izin kilidi gerektiğinde uygun kilit veya yenileme ekranını açar.</summary>
        private void OnWorkPermitLockRequired(BrilaTro.Services.WorkPermitEvaluation eval)
        {
            // A null evaluation is ignored.
            if (eval == null)
                return;

            // The event may arrive on a worker thread. The call re-posts itself to the UI thread
            // and returns, so the gate and all the modals below run only on the UI thread.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => OnWorkPermitLockRequired(eval)));
                return;
            }

            // Yeniden giriş koruması: modal zaten açıksa yenisi açılmasın.
            // Finally bloğu bayrağı her durumda temizler.
            if (System.Threading.Interlocked.CompareExchange(ref _workPermitLockOpen, 1, 0) != 0)
                return;

            // Three outcomes in priority order: firm suspension, license renewal, then the generic
            // lock modal. Early returns still pass through finally, so the gate is always
            // released.
            try
            {
                if (eval.Reason == WorkPermitFailureReason.FirmSuspended)
                {
                    // Suspension wins over any permit screen. The state is recorded first, then
                    // the suspension lock is shown.
                    FirmSuspensionService.SetSuspendedState(true, null);
                    FirmSuspendedLockForm.ShowLock();
                    return;
                }

                if (WorkPermitLockPresenter.ShouldOpenRenewalScreen(eval))
                {
                    // Before offering renewal, the suspended state is cleared so a suspension lock
                    // does not stay up alongside the renewal screen.
                    FirmSuspensionService.SetSuspendedState(false, null);
                    if (PayTrPaymentForm.ShowRenewalModal(this, new AppSettingsService(), "Lisansınızın süresi dolmuştur. Uygulamayı kullanmaya devam etmek için lisansınızı yenileyiniz.") == DialogResult.OK)
                    {
                        // On OK the permit is revalidated synchronously, blocking the UI thread
                        // until it finishes. Any exception is swallowed.
                        try { WorkPermitService.ValidateOnlineAsync(new AppSettingsService()).GetAwaiter().GetResult(); } catch { }
                    }
                    return;
                }

                // Any other reason shows the lock form modally. The using statement disposes it
                // once ShowDialog returns.
                using var lockForm = new WorkPermitLockForm(
                    new AppSettingsService(),
                    eval);
                lockForm.ShowDialog(this);
            }
            finally
            {
                System.Threading.Interlocked.Exchange(ref _workPermitLockOpen, 0);
            }
        }

        /// <summary>
        /// Both setups need the window handle: RegisterHotKey binds to hWnd, and the flag prevents
        /// adding the message filter twice if the handle is recreated.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (!_payShortcutFilterAdded)
            {
                Application.AddMessageFilter(this);
                _payShortcutFilterAdded = true;
            }
            RegisterSalePayHotKeys();
        }

        /// <summary>
        /// Unregisters before base.OnHandleDestroyed, while Handle still refers to the window the
        /// keys were registered on.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e)
        {
            UnregisterSalePayHotKeys();
            if (_payShortcutFilterAdded)
            {
                Application.RemoveMessageFilter(this);
                _payShortcutFilterAdded = false;
            }
            base.OnHandleDestroyed(e);
        }

        /// <summary>
        /// Hot keys registered through RegisterHotKey are system-wide. They are claimed when the
        /// form becomes active and released in OnDeactivate, so other windows get F5/F7/F9 while
        /// this form is inactive.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            RegisterSalePayHotKeys();
        }

        protected override void OnDeactivate(EventArgs e)
        {
            UnregisterSalePayHotKeys();
            base.OnDeactivate(e);
        }

        /// <summary>
        /// WM_HOTKEY carries the registered id in WParam. A matched id is handled and not passed on
        /// to base; unknown ids and all other messages fall through to base.WndProc.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WmHotKey)
            {
                int hotKeyId = m.WParam.ToInt32();
                if (hotKeyId == HotKeyIdF5)
                {
                    TryHandleSalePayShortcut(Keys.F5, false);
                    return;
                }
                if (hotKeyId == HotKeyIdF7)
                {
                    TryHandleSalePayShortcut(Keys.F7, false);
                    return;
                }
                if (hotKeyId == HotKeyIdF9)
                {
                    TryHandleSalePayShortcut(Keys.F9, false);
                    return;
                }
            }
            base.WndProc(ref m);
        }

        private void RegisterSalePayHotKeys()
        {
            // Registration happens on handle creation and again on every activation. The flag
            // stops a second RegisterHotKey for the same ids on one handle. Off Windows there is
            // no user32 hot key; the message filter still handles F5/F7/F9.
            if (!IsHandleCreated || IsDisposed || _payHotKeysRegistered || Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;

            bool f5 = RegisterHotKey(Handle, HotKeyIdF5, ModNoRepeat, VkF5);
            bool f7 = RegisterHotKey(Handle, HotKeyIdF7, ModNoRepeat, VkF7);
            bool f9 = RegisterHotKey(Handle, HotKeyIdF9, ModNoRepeat, VkF9);
            // The flag is true if any registration succeeded. For example, if F5 registers but
            // another window owns F7 and F9, the flag is true, and those two are not retried until
            // the next unregister and activation.
            _payHotKeysRegistered = f5 | f7 | f9;
        }

        private void UnregisterSalePayHotKeys()
        {
            // No platform check is needed here, because the flag is only ever set on Win32NT.
            if (!IsHandleCreated || !_payHotKeysRegistered)
                return;

            // All three ids are released even if only some registered, and then the flag is reset
            // for the next activation.
            UnregisterHotKey(Handle, HotKeyIdF5);
            UnregisterHotKey(Handle, HotKeyIdF7);
            UnregisterHotKey(Handle, HotKeyIdF9);
            _payHotKeysRegistered = false;
        }

        /// <summary>
        /// Runs for every message in this thread's loop before dispatch. Returning true consumes
        /// the key, so ProcessCmdKey never sees it.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            // WM_KEYDOWN / WM_SYSKEYDOWN
            if (m.Msg != 0x0100 && m.Msg != 0x0104)
                return false;

            // Acts only while this form is the active form. When a modal dialog or another form
            // has focus, F5/F7/F9 are left alone.
            if (IsDisposed || !IsHandleCreated || !ReferenceEquals(Form.ActiveForm, this))
                return false;

            // The virtual-key code sits in the low byte of WParam, for example 0x74 for F5.
            int vk = m.WParam.ToInt32() & 0xFF;
            Keys key;
            if (vk == (int)VkF5)
                key = Keys.F5;
            else if (vk == (int)VkF7)
                key = Keys.F7;
            else if (vk == (int)VkF9)
                key = Keys.F9;
            else
                return false;

            // Bit 30: tuş zaten basılıydı (otomatik tekrar).
            bool isRepeat = (m.LParam.ToInt64() & 0x40000000L) != 0L;
            return TryHandleSalePayShortcut(key, isRepeat);
        }

        /// <summary>
        /// A third route for the shortcuts, used when the message filter did not consume the key.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            Keys keyCode = keyData & Keys.KeyCode;
            switch (keyCode)
            {
                case Keys.F5:
                case Keys.F7:
                case Keys.F9:
                    // A modified key such as Ctrl+F5 is not a pay shortcut and goes to the base
                    // handling unchanged.
                    if ((keyData & Keys.Modifiers) != Keys.None)
                        return base.ProcessCmdKey(ref msg, keyData);

                    bool isRepeat = (msg.LParam.ToInt64() & 0x40000000L) != 0L;
                    // Returns true only if the shortcut handler took the key. Otherwise normal
                    // command-key processing continues.
                    if (TryHandleSalePayShortcut(keyCode, isRepeat))
                        return true;

                    return base.ProcessCmdKey(ref msg, keyData);
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
