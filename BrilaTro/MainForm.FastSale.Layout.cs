/*
 * Sets up the main form's fast-sale screen. InitializeFastSaleLayout runs a fixed sequence of
 * named steps through a local Try helper, which logs the exception type and message and moves on,
 * so a failing step does not stop the later ones. The steps hook up paint, input, resize, DPI,
 * load, show and close handlers, and style and double-buffer the product panels. They also rebuild
 * the root table into four rows (warning strip, header, body, version bar), load the catalog with
 * timing logged, and start timers for the clock, network probing and pending-sale sync.
 * RefreshBootstrapSaleStateAfterSettings repeats the sync, scale and catalog-lock steps after a
 * settings change.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Diagnostics;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using System.Collections.Generic;
using BrilaTro.Services;

namespace BrilaTro
{
    /// <summary>
    /// Hızlı satış ekran düzeni ve davranışı.
    /// </summary>
    public partial class MainForm
    {
        /// <summary>
        /// Layout initialization.
        /// </summary>
        private void InitializeFastSaleLayout()
        {
            // Because each step is isolated, a step that throws partway can leave its own controls
            // or handlers only partly set up while the rest of the screen still initializes.
            Try("ProductImageRuntime", () =>
            {
                // Image runtime is configured from settings ahead of the catalog load further
                // down.
                Services.ProductImageRuntime.Configure(_appSettings);
            });
            Try("HeaderUserLabel", () =>
            {
                // ApplyCompactHeaderIdentity catches all of its own exceptions, so this step never
                // reaches the Try log.
                ApplyCompactHeaderIdentity();
            });

            Try("PanelPaintHooks", () =>
            {

                // The header gets a bottom hairline, and all three column cards share one outline
                // handler that takes its size from the sender.
                panelHeader.Paint += HeaderPanel_Paint;
                panelLeftCard.Paint += CardPanel_Paint;
                panelCenterCard.Paint += CardPanel_Paint;
                panelRightCard.Paint += CardPanel_Paint;
            });

            Try("BasketStrip", () =>
            {
                // Basket state is ensured before the strip that shows it is built.
                EnsurePosBasketsInitialized();
                EnsurePosBasketStrip();
            });

            Try("EventSubscriptions", () =>
            {

                // Tus eventleri (gerçek barkod cihazı da çalışır)
                txtBarcode.KeyDown += Barcode_KeyDown;
                // The live-search grid and its TextChanged hookup are only set up when the barcode
                // box exists.
                if (txtBarcode != null)
                {
                    txtBarcode.TextChanged += TxtBarcode_TextChanged;
                    InitLiveSearchGrid();
                }

                // Ürün arama kutusunun dinleyicisi
                txtProductSearch.EditValueChanged += ProductSearch_EditValueChanged;
                txtProductSearch.KeyDown += ProductSearch_KeyDown;

                // Orta paneldeki button container boyutu değişince otomatik yerleşim güncelle
                panelProductHost.Resize += PanelProductHost_Resize;
                panelGroupScroll.Resize += PanelGroupScroll_Resize;
                // The quick-add context menu is ensured alongside the product panel resize hooks.
                EnsureFastSaleQuickAddContextMenu();

                // Form boyutu değişince tüm layout tek seferde yeniden oturtulur.
                this.Resize += MainForm_Resize_ResponsiveLayout;
                // DPI değişince (kaynak ölçek değişimi) de aynı responsive akış tetiklenir.
                Try("DpiChanged", () => this.DpiChanged += MainForm_DpiChanged_ResponsiveLayout);
                // Both this lambda and MainForm_Shown_FocusBarcode run on Shown, in the order they
                // were subscribed: the bounds are fitted to the working area first, then the
                // barcode focus is set.
                this.Shown += (_, __) => EnsureFormFitsWorkingArea();
                this.Load += MainForm_Load_FastSaleLayout;

                // Form shown + barkod klavye odağı güvenli şekilde çözülür.
                this.Shown += MainForm_Shown_FocusBarcode;
                // FormClosing is raised before FormClosed, so the closing guard runs before the
                // timer handler.
                this.FormClosing += MainForm_FormClosing_ShiftGuard;
                this.FormClosed += MainForm_FormClosed_FastSaleTimer;
            });

            Try("ProductPanelChrome", () =>
            {

                // The product host and group strip share the page background so the cards sit on
                // one continuous surface.
                panelProductHost.BackColor = ProductCardPageBack;
                panelProductHost.Padding = new Padding(6, 4, 6, 6);
                if (panelGroupScroll != null) panelGroupScroll.BackColor = ProductCardPageBack;
                if (flowGroups != null)
                {
                    flowGroups.BackColor = ProductCardPageBack;
                    // Groups sit in a single non-wrapping row with built-in scrolling off, and
                    // PanelGroupScroll_Resize reacts to size changes.
                    flowGroups.WrapContents = false;
                    flowGroups.FlowDirection = FlowDirection.LeftToRight;
                    flowGroups.AutoScroll = false;
                }
                // Built-in scrolling is turned off on the product host, and
                // EnsureProductTouchScrollBar is called right after flowProducts is
                // double-buffered.
                panelProductHost.AutoScroll = false;
                // Double buffering on the frequently repainted panels and the cart grid reduces
                // flicker during resize and redraw.
                EnableDoubleBuffered(panelProductHost);
                EnableDoubleBuffered(flowProducts);
                EnsureProductTouchScrollBar();
                EnableDoubleBuffered(panelRoot);
                EnableDoubleBuffered(tableLayoutMain);
                EnableDoubleBuffered(panelLeftCard);
                EnableDoubleBuffered(panelCenterCard);
                EnableDoubleBuffered(panelRightCard);
                EnableDoubleBuffered(gridCart);

                if (flowProducts != null)
                {
                    // With no padding or margin and left-to-right wrapping, product cards start
                    // flush at the panel edge and flow into rows.
                    flowProducts.Padding = Padding.Empty;
                    flowProducts.Margin = Padding.Empty;
                    flowProducts.WrapContents = true;
                    flowProducts.FlowDirection = FlowDirection.LeftToRight;
                }
            });

            Try("BootstrapStrip+Layout", () =>
            {
                // This runs only once per form, because the method guards itself with
                // _bootstrapTableLayoutPrepared.
                EnsureBootstrapWarningStripInTableLayoutRoot();
            });

            Try("CatalogSqliteLoad", () =>
            {
                PosUiPerfLog("Quick groups", null);
                // The local catalog is checked before it is reloaded and before the online state
                // is recorded.
                PosLocalCatalogGuard.EnsureBootstrapFromLocalCatalog(_appSettings);
                // The first online probe result is stored before the catalog load.
                _wasOnlineLastProbe = NetworkService.IsOnline();
                var swCatalog = Stopwatch.StartNew();
                ReloadBootstrapCatalogAndLockFlag(true);
                // The same stopwatch, still running, is read three times: twice for the startup
                // log under different labels and once for the UI log.
                PosStartupPerfLog.MarkMs("CatalogLoad", swCatalog.ElapsedMilliseconds);
                PosStartupPerfLog.MarkMs("LoadProducts+categories (ReloadBootstrapCatalog)", swCatalog.ElapsedMilliseconds);
                PosUiPerfLog("Quick products data", "ms=" + swCatalog.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
            });

            Try("NumpadBuild", BuildRightPanelNumpad);
            Try("SaleLockChrome", ApplySaleOperationLockChrome);

            Try("Timers", () =>
            {

                // Saat
                _clockTimer = new System.Windows.Forms.Timer();
                // The clock ticks every second and is drawn once straight away, so the label has a
                // value before the first tick.
                _clockTimer.Interval = 1000;
                _clockTimer.Tick += (_, __) => UpdateClock();
                _clockTimer.Start();
                UpdateClock();

                _networkStatusTimer = new System.Windows.Forms.Timer();
                // Every 5000 ms the timer only schedules a network probe; the probe itself is run
                // by ScheduleNetworkStatusProbe.
                _networkStatusTimer.Interval = 5000;
                _networkStatusTimer.Tick += (_, __) => ScheduleNetworkStatusProbe();
                _networkStatusTimer.Start();

                // SyncIntervalSeconds defaults to 60 and has a floor of 15. For example, a setting
                // of 5 becomes 15 and gives an interval of 15000 ms, while 60 gives 60000 ms.
                int syncSeconds = Math.Max(15, _appSettings.GetInt("SyncIntervalSeconds", 60));
                _pendingSalesSyncTimer = new System.Windows.Forms.Timer();
                _pendingSalesSyncTimer.Interval = syncSeconds * 1000;
                _pendingSalesSyncTimer.Tick += (_, __) => TrySchedulePendingSalesSync(false);
                _pendingSalesSyncTimer.Start();
            });

            Try("CartChrome+Touch", () =>
            {
                PosUiPerfLog("Cart init", null);
                ApplyCartTotalsChrome();
                ConfigureTouchCartGrid();
                ApplyPosTouchFeedback();
                UpdateSelectedCustomerPanel();
            });

            Try("HeaderExtras", () =>
            {
                // The tooltip is created before the cached cloud badge is applied to the header.
                _headerCloudBadgeTip = new ToolTip();
                ApplyHeaderCloudBadgeFromCache();
                ApplyFiscalOnlineHeaderChrome();
                // The shift status label is ensured before RefreshShiftStatusChrome updates it.
                EnsureHeaderShiftStatusLabel();
                RefreshShiftStatusChrome();
            });

            Try("DiscountButtons", InitializeDiscountButtons);

            // Catches any exception from the step and logs the step name with the exception type
            // and message. It does not rethrow, so initialization continues.
            void Try(string step, Action action)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    PosUiPerfLog("InitializeFastSaleLayout step failed: " + step, ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        private void UpdateClock()
        {
            // Skips the update when the label is missing or disposed, since a timer tick can
            // arrive while the form is being torn down.
            if (lblClock != null && !lblClock.IsDisposed)
                lblClock.Text = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>A hairline under the header separates it from the sale area.</summary>
        private void HeaderPanel_Paint(object? sender, PaintEventArgs e)
        {
            // Draws at Height - 1, the last pixel row inside the header. For example, a height of
            // 78 draws the line at y = 77.
            if (sender is not Control header) return;
            using (var pen = new Pen(ProductCardBorder))
                e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
        }

        /// <summary>The three column cards get a rounded outline in the product card border colour.</summary>
        private void CardPanel_Paint(object? sender, PaintEventArgs e)
        {
            // Cards under 4 px in either dimension are not outlined. Anti-aliasing smooths the
            // curves of the rounded corners.
            if (sender is not Control card || card.Width < 4 || card.Height < 4) return;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var path = RoundedRect(new Rectangle(0, 0, card.Width, card.Height), ProductCardCornerRadius))
            using (var pen = new Pen(ProductCardBorder))
                e.Graphics.DrawPath(pen, path);
        }

        /// <summary>
        /// Ayarlar veya bulut bağlantısı değiştikten sonra senkronu, teraziyi ve katalog kilit durumunu yeniler.
        /// </summary>
        public void RefreshBootstrapSaleStateAfterSettings()
        {
            // The order matters: account sync runs in the background, then live catalog sync
            // starts, then the scale is started. Scale errors are ignored so the catalog reload
            // and lock chrome still run. The chrome is applied last, after the reload.
            PosAccountSyncRunner.RunInBackground(_appSettings, "settings-or-cloud-connection");
            StartCatalogLiveSync();
            try { ScaleService.Instance.EnsureStarted(_appSettings); } catch { }
            ReloadBootstrapCatalogAndLockFlag(true);
            ApplySaleOperationLockChrome();
        }

        // Uyarı şeridi en üstte, sürüm durum çubuğu en altta; ana gövde tam genişlik kalır.
        private void EnsureBootstrapWarningStripInTableLayoutRoot()
        {
            // The flag is set before any work is done, so a second call returns at once even if
            // this call throws partway.
            if (_bootstrapTableLayoutPrepared) return;
            _bootstrapTableLayoutPrepared = true;

            // The header and main body are detached so they can be placed in the new rows 1 and 2.
            tableLayoutRoot.SuspendLayout();
            tableLayoutRoot.Controls.Remove(panelHeader);
            tableLayoutRoot.Controls.Remove(tableLayoutMain);

            tableLayoutRoot.RowCount = 4;
            tableLayoutRoot.RowStyles.Clear();
            // Rows are 0 px, 78 px, the remaining percent, and 28 px. For example, a root 900 px
            // tall gives the body 900 - 78 - 28 = 794 px.
            tableLayoutRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 0f));
            tableLayoutRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 78f));
            tableLayoutRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tableLayoutRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));

            // The warning strip starts hidden and sits in the 0 px row.
            _panelBootstrapStrip = new Panel
            {
                Margin     = new Padding(0),
                Padding    = new Padding(12, 6, 12, 6),
                BackColor  = Color.FromArgb(255, 243, 205),
                Dock       = DockStyle.Fill,
                Visible    = false
            };
            _lblBootstrapWarning = new Label
            {
                Dock       = DockStyle.Fill,
                ForeColor  = Color.FromArgb(102, 60, 0),
                BackColor  = Color.FromArgb(255, 243, 205),
                TextAlign  = ContentAlignment.MiddleCenter,
                Font       = new Font("Segoe UI", 10f, FontStyle.Regular),
                Text       =
                    "Yerel ürün kataloğu yok. İnternet varken Bulut Bağlantı > katalog senkronunu çalıştırın; sonrasında internet kesilse de satış yapılabilir."
            };
            _panelBootstrapStrip.Controls.Add(_lblBootstrapWarning);

            _panelAppStatusBar = new Panel
            {
                Margin = new Padding(0),
                Padding = new Padding(14, 0, 14, 0),
                BackColor = Color.FromArgb(245, 245, 247),
                Dock = DockStyle.Fill
            };
            // The version label is docked right at a fixed width of 320 px inside the status bar.
            _lblAppVersionStatus = new Label
            {
                Dock = DockStyle.Right,
                AutoSize = false,
                Width = 320,
                TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Segoe UI Semibold", 8.75f),
                ForeColor = Color.FromArgb(72, 76, 86),
                BackColor = Color.FromArgb(245, 245, 247),
                Text = "NexaShop POS  " + AppVersionInfo.Display
            };
            _panelAppStatusBar.Controls.Add(_lblAppVersionStatus);

            // The column index is 0 for every control, so the four controls stack in one column in
            // row order.
            tableLayoutRoot.Controls.Add(_panelBootstrapStrip, 0, 0);
            tableLayoutRoot.Controls.Add(panelHeader, 0, 1);
            tableLayoutRoot.Controls.Add(tableLayoutMain, 0, 2);
            tableLayoutRoot.Controls.Add(_panelAppStatusBar, 0, 3);

            // Layout is resumed with an immediate pass, so the new rows take effect straight away.
            tableLayoutRoot.ResumeLayout(performLayout: true);
        }

        private void ApplyCompactHeaderIdentity()
        {
            try
            {
                // Returns without changes when either header control is missing.
                if (flowHeaderMid == null || lblHeaderUser == null)
                    return;

                // The company label and identity panel are created only on the first call and
                // reused afterwards.
                if (_lblHeaderCompany == null)
                {
                    _lblHeaderCompany = new Label
                    {
                        AutoSize = true,
                        AutoEllipsis = true,
                        TextAlign = ContentAlignment.TopLeft,
                        Margin = new Padding(0, 0, 0, 1)
                    };
                }
                if (_panelHeaderIdentity == null)
                {
                    _panelHeaderIdentity = new TableLayoutPanel
                    {
                        AutoSize = true,
                        AutoSizeMode = AutoSizeMode.GrowAndShrink,
                        ColumnCount = 1,
                        RowCount = 2,
                        Margin = new Padding(0),
                        Padding = Padding.Empty,
                        BackColor = Color.White
                    };
                    _panelHeaderIdentity.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                    _panelHeaderIdentity.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    _panelHeaderIdentity.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                }

                flowHeaderMid.SuspendLayout();
                try
                {
                    // Each control is added only when it is not already parented here. A WinForms
                    // control added to a new parent leaves its old one, so lblHeaderUser moves
                    // into the identity panel.
                    if (!ReferenceEquals(_lblHeaderCompany.Parent, _panelHeaderIdentity))
                        _panelHeaderIdentity.Controls.Add(_lblHeaderCompany, 0, 0);
                    if (!ReferenceEquals(lblHeaderUser.Parent, _panelHeaderIdentity))
                        _panelHeaderIdentity.Controls.Add(lblHeaderUser, 0, 1);
                    if (!ReferenceEquals(_panelHeaderIdentity.Parent, flowHeaderMid))
                        flowHeaderMid.Controls.Add(_panelHeaderIdentity);

                    // The identity panel is moved to the first position, and the branch label goes
                    // second only when it is a direct child of flowHeaderMid.
                    flowHeaderMid.Controls.SetChildIndex(_panelHeaderIdentity, 0);
                    if (lblHeaderBranch != null && ReferenceEquals(lblHeaderBranch.Parent, flowHeaderMid))
                        flowHeaderMid.Controls.SetChildIndex(lblHeaderBranch, 1);
                    flowHeaderMid.WrapContents = false;
                }
                finally
                {
                    flowHeaderMid.ResumeLayout(performLayout: false);
                }

                // The company name uses the first non-blank trimmed value of FirmaDisplayName,
                // then FirmaAdi, then CustomerDisplayCompanyName. If all of them are blank, the
                // label is hidden.
                var settings = new AppSettingsService();
                string companyDisplay = (settings.GetValue("FirmaDisplayName", null) ?? string.Empty).Trim();
                if (companyDisplay.Length == 0)
                    companyDisplay = (settings.GetValue("FirmaAdi", null) ?? string.Empty).Trim();
                if (companyDisplay.Length == 0)
                    companyDisplay = (settings.GetValue("CustomerDisplayCompanyName", null) ?? string.Empty).Trim();
                _lblHeaderCompany.Text = companyDisplay;
                _lblHeaderCompany.Visible = companyDisplay.Length > 0;

                // A blank user name is shown as a dash; otherwise the name is trimmed.
                lblHeaderUser.Text = string.IsNullOrWhiteSpace(CurrentUserDisplayName) ? "—" : CurrentUserDisplayName.Trim();
                lblHeaderUser.AutoEllipsis = true;
                lblHeaderUser.TextAlign = ContentAlignment.TopLeft;
                lblHeaderUser.Margin = new Padding(0);

                string branch = (settings.GetValue("BranchName", null) ?? string.Empty).Trim();
                // The branch text is only replaced when BranchName is non-blank; otherwise the
                // label keeps its current text. The register suffix is always Kasa 1.
                if (branch.Length > 0 && lblHeaderBranch != null)
                    lblHeaderBranch.Text = "Şube / Kasa: " + branch + " · Kasa 1";
                if (lblHeaderBranch != null)
                    lblHeaderBranch.AutoEllipsis = true;
            }
            catch
            {
                // Yalnızca başlık görünümü; hata satış akışını etkilemez.
            }
        }
    }
}
