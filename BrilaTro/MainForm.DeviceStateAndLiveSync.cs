/*
 * Keeps the main form's header, shutdown and focus in step with the external yazarkasa device
 * services, and merges live catalog changes from SQLite into the product list held in memory.
 * Blocking Hugin work runs on the thread pool while the UI thread keeps pumping messages behind a
 * modal-like status form. Beko device events and catalog sync callbacks can arrive off the UI
 * thread, so they are sent back to it with BeginInvoke before they touch controls. When
 * performance profiling is on, a first-cart probe waits for product cards and can then start a
 * scripted stress audit that closes the form at the end. The SQLite merge updates, adds and
 * removes entries in _products, rebuilds the barcode index when needed, and then refreshes the
 * cards and cart rows it affects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using BrilaTro.Forms;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro
{
    public partial class MainForm : XtraForm, IMessageFilter
    {
        /// <summary>
        /// Runs work on a thread-pool task while the UI thread polls until it completes, pumping
        /// messages so the window stays responsive. A status form the user cannot cancel stays on
        /// screen for the whole run. Any exception, from the work or from the UI setup, is held
        /// until the form is closed and the UI lock is released, and is then rethrown to the
        /// caller.
        /// </summary>
        private T RunHuginRecoveryWork<T>(string status, Func<T> work)
        {
            Exception ex = null;
            T result = default(T);
            YazarkasaConnectingForm frm = null;
            // The lock is taken before the try, so the finally releases it only after it was
            // actually taken.
            EnterYazarkasaUiLock();
            try
            {
                frm = new YazarkasaConnectingForm("Hugin");
                frm.PreventUserCancel = true;
                frm.SetStatus(status);
                // The form is shown modeless with this form as owner, and DoEvents lets it paint
                // before the background work begins.
                frm.Show(this);
                Application.DoEvents();

                // Work runs off the UI thread, so it must not touch controls. Only the polling
                // loop below touches the form.
                Task<T> task = Task.Run(work);
                while (!task.IsCompleted)
                {
                    Application.DoEvents();
                    // If something hides the status form during the wait, it is shown again so the
                    // user keeps seeing that work is still running.
                    if (frm != null && !frm.IsDisposed && !frm.Visible)
                        frm.Show(this);
                    // Each pass pumps messages and then sleeps 25 ms, which gives about 40 UI
                    // refreshes per second while the task is busy.
                    Thread.Sleep(25);
                }

                // GetAwaiter().GetResult() rethrows the task's own exception rather than an
                // AggregateException, so the catch below sees the real error type.
                result = task.GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                ex = e;
            }
            finally
            {
                // Failures while closing the form are swallowed so that LeaveYazarkasaUiLock in
                // the same finally always runs.
                try
                {
                    if (frm != null && !frm.IsDisposed)
                        frm.Close();
                }
                catch { }
                LeaveYazarkasaUiLock();
            }

            // The exception is rethrown only after the form is closed and the lock is released, so
            // a failure never leaves the UI locked.
            if (ex != null)
                throw ex;
            return result;
        }

        /// <summary>
        /// Subscribes to Beko X30 device state changes at most once, guarded by
        /// _bekoDeviceUiHooked. If no service instance exists yet, it returns without setting the
        /// flag, so a later call can still hook the event.
        /// </summary>
        private void HookBekoDeviceStateUi()
        {
            if (_bekoDeviceUiHooked || !BekoX30FiscalService.HasInstance)
                return;
            _bekoDeviceUiHooked = true;
            // The event may fire on a non-UI thread. The handler checks IsDisposed, sends the
            // header update through BeginInvoke, and swallows the exception BeginInvoke throws
            // when the handle is already gone.
            BekoX30FiscalService.Instance.DeviceStateChanged += delegate(bool connected, string id)
            {
                try
                {
                    if (IsDisposed) return;
                    BeginInvoke(new System.Action(delegate
                    {
                        if (connected)
                        {
                            // On connect, the online flag is stored first and the header chrome is
                            // applied after it, and then the button shows the Beko X30 label.
                            YazarkasaIniStore.SetFiscalOnline(true);
                            ApplyFiscalOnlineHeaderChrome();
                            UpdateYazarkasaHeaderConnectedStatus("BEKOX30");
                        }
                        else
                        {
                            // On disconnect, the flag is cleared, the chrome is reapplied and the
                            // header button text goes back to the connect prompt.
                            YazarkasaIniStore.SetFiscalOnline(false);
                            ApplyFiscalOnlineHeaderChrome();
                            if (btnHeaderSettings != null && !btnHeaderSettings.IsDisposed)
                                btnHeaderSettings.Text = "Yazarkasa Bağlan";
                        }
                    }));
                }
                catch { }
            };
        }

        /// <summary>
        /// Disconnects the Beko X30 service on exit only when that device is configured and an
        /// instance already exists, so no instance is created just to close it. Errors are caught
        /// so shutdown can go on.
        /// </summary>
        private void TryBekoDisconnectOnExit()
        {
            try
            {
                if (!YazarkasaIniStore.IsBekoX30YazarkasaActive())
                    return;
                if (!BekoX30FiscalService.HasInstance)
                    return;
                BekoX30FiscalService.Instance.Disconnect();
            }
            catch (Exception)
            {
                try
                {
                }
                catch { }
            }
        }

        /// <summary>
        /// Maps a brand code, ignoring case, to the header button label. For example "hugin" gives
        /// "Bağlı · HUGIN". PAVO uses a different word order. An unknown brand is appended as
        /// given, and null gives just "Bağlı · ".
        /// </summary>
        private void UpdateYazarkasaHeaderConnectedStatus(string brand)
        {
            try
            {
                // The method can run from a BeginInvoke callback while the form is closing, so a
                // missing or disposed button ends it quietly.
                if (btnHeaderSettings == null || btnHeaderSettings.IsDisposed)
                    return;

                string label;
                if (string.Equals(brand, "INPOS", StringComparison.OrdinalIgnoreCase))
                    label = "Bağlı · INPOS";
                else if (string.Equals(brand, "PAYGO", StringComparison.OrdinalIgnoreCase))
                    label = "Bağlı · PAYGO";
                else if (string.Equals(brand, "BEKOX30", StringComparison.OrdinalIgnoreCase))
                    label = "Bağlı · BEKO X30";
                else if (string.Equals(brand, "HUGIN", StringComparison.OrdinalIgnoreCase))
                    label = "Bağlı · HUGIN";
                else if (string.Equals(brand, "PAVO", StringComparison.OrdinalIgnoreCase))
                    label = "PAVO Bağlı";
                else
                    label = "Bağlı · " + (brand ?? string.Empty);

                btnHeaderSettings.Text = label;
            }
            catch { }
        }

        /// <summary>
        /// Shuts down the INPOS service on exit under the same guards as the Beko path, and any
        /// exception is swallowed so closing the form is not interrupted.
        /// </summary>
        private void TryInposDisconnectOnExit()
        {
            try
            {
                // Only shut down when INPOS is configured — otherwise it is unnecessary work.
                if (!YazarkasaIniStore.IsInposYazarkasaActive())
                    return;
                // Avoid spawning an instance just to shut it down.
                if (!InPosFiscalService.HasInstance)
                    return;
                InPosFiscalService.Instance.Shutdown();
            }
            catch { }
        }

        /// <summary>
        /// Returns the first argument that is not null, empty or whitespace, trimmed. For example
        /// (null, "  ", " A1 ") gives "A1". A null array, or one where every value is blank, gives
        /// an empty string.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null) return string.Empty;
            foreach (string s in values)
            {
                if (!string.IsNullOrWhiteSpace(s))
                    return s.Trim();
            }
            return string.Empty;
        }

        private void MainForm_Shown_FocusBarcode(object sender, EventArgs e)
        {
            // The handler unsubscribes itself so the focus and sync start-up runs only on the
            // first Shown event.
            this.Shown -= MainForm_Shown_FocusBarcode;

            ScheduleFocusBarcodeInput();
            // The pending sales sync is scheduled after the barcode focus is queued, so the
            // cashier's input field is ready first.
            TrySchedulePendingSalesSync(true);
        }

        /// <summary>
        /// Starts the first-cart timing probe only when the profiler is enabled. BeginInvoke defers
        /// it until the current message has finished.
        /// </summary>
        private void SchedulePerfFirstCartProbe()
        {
            if (!PosUiPerfProfiler.Enabled)
                return;

            BeginInvoke(new System.Action(() => PerfTryFirstCartAdd(0)));
        }

        /// <summary>
        /// Times adding one product to the cart as the first cart action. While products are loaded
        /// but no cards exist yet, it retries every 50 ms for up to 40 attempts, about 2 seconds,
        /// and then goes on with whatever is available. An empty _products skips the wait entirely.
        /// </summary>
        private void PerfTryFirstCartAdd(int attempt)
        {
            if (IsDisposed)
                return;

            if ((flowProducts == null || flowProducts.Controls.Count == 0) && _products.Count > 0 && attempt < 40)
            {
                // Filtering is rerun only when the panel exists but is empty. If flowProducts is
                // null, the retry just waits.
                if (flowProducts != null && flowProducts.Controls.Count == 0)
                    ApplyGroupFilter("PerfTryFirstCartAdd");
                // Each retry uses its own one-shot timer, which stops and disposes itself on its
                // first tick before the next attempt.
                System.Windows.Forms.Timer retry = new System.Windows.Forms.Timer { Interval = 50 };
                retry.Tick += delegate(object _, EventArgs __)
                {
                    retry.Stop();
                    retry.Dispose();
                    if (!IsDisposed)
                        PerfTryFirstCartAdd(attempt + 1);
                };
                retry.Start();
                return;
            }

            try
            {
                PosUiPerfProfiler.OnFirstCartAddStart();

                // If sales are locked, the probe records a skipped report instead of adding
                // anything, and closes the form when auto-exit is set.
                if (IsSaleOperationsBlocked())
                {
                    PosUiPerfProfiler.Mark("FirstCart skipped: sale-locked");
                    PosUiPerfProfiler.FinishReport("first-cart-skipped-sale-locked");
                    if (PosUiPerfProfiler.AutoExitAfterFirstCart)
                        BeginInvoke(new System.Action(Close));
                    return;
                }

                // The stopwatch starts before the card scan, so the time it reports covers
                // choosing the product as well as AddProductToCart.
                Stopwatch addWatch = Stopwatch.StartNew();
                ProductDto product = null;
                if (flowProducts != null)
                {
                    // Picks the first visible card whose Tag is a ProductDto, which is what a user
                    // would tap first. If there is none, it falls back to the first loaded
                    // product.
                    foreach (Control c in flowProducts.Controls)
                    {
                        if (!c.Visible)
                            continue;
                        PosProductCardControl card = c as PosProductCardControl;
                        ProductDto p = card != null ? card.Tag as ProductDto : null;
                        if (p != null)
                        {
                            product = p;
                            break;
                        }
                    }
                }

                if (product == null && _products.Count > 0)
                    product = _products[0];

                if (product == null)
                {
                    PosUiPerfProfiler.Mark("FirstCart skipped: no-products");
                    PosUiPerfProfiler.FinishReport("first-cart-skipped-no-products");
                    if (PosUiPerfProfiler.AutoExitAfterFirstCart)
                        BeginInvoke(new System.Action(Close));
                    return;
                }

                AddProductToCart(product);

                PosUiPerfProfiler.MarkPhaseMs("FirstCart.AddProductToCart", addWatch.ElapsedMilliseconds);
                PosUiPerfProfiler.OnFirstCartAddEnd();
                PosStartupPerfLog.MarkMs("First cart item", addWatch.ElapsedMilliseconds);

                // The stress audit starts at most once, guarded by _qualityStressCompleted. The
                // audit closes the form itself, so this returns before the exit timer is created.
                if (PosUiPerfProfiler.QualityAudit && !_qualityStressCompleted)
                {
                    _qualityStressCompleted = true;
                    BeginInvoke(new System.Action(RunQualityStressAudit));
                    return;
                }

                // Closes the form 200 ms after a successful probe when auto-exit or audit mode is
                // on, using a one-shot timer that disposes itself.
                if (PosUiPerfProfiler.AutoExitAfterFirstCart || PosUiPerfProfiler.QualityAudit)
                {
                    System.Windows.Forms.Timer exitTimer = new System.Windows.Forms.Timer { Interval = 200 };
                    exitTimer.Tick += delegate(object _, EventArgs __)
                    {
                        exitTimer.Stop();
                        exitTimer.Dispose();
                        if (!IsDisposed)
                            Close();
                    };
                    exitTimer.Start();
                }
            }
            catch (Exception ex)
            {
                PosUiPerfProfiler.Mark("FirstCart error " + ex.GetType().Name + ": " + ex.Message);
                // In audit mode the report is not finished here, so an audit run does not end with
                // a first-cart error report.
                if (!PosUiPerfProfiler.QualityAudit)
                    PosUiPerfProfiler.FinishReport("first-cart-error");
                if (PosUiPerfProfiler.AutoExitAfterFirstCart && !IsDisposed)
                    BeginInvoke(new System.Action(Close));
            }
        }

        /// <summary>
        /// Runs a scripted stress sequence: 100 cart adds, clearing the cart, 500 group switches
        /// and 100 searches. Each phase is timed with the same stopwatch, restarted between phases,
        /// and sampled afterwards. The finally block closes the form whether the audit succeeds or
        /// fails.
        /// </summary>
        private void RunQualityStressAudit()
        {
            if (IsDisposed || !PosUiPerfProfiler.QualityAudit)
                return;

            try
            {
                PosUiPerfProfiler.Mark("Audit.stress.start");
                PosUiPerfProfiler.Sample("Audit.after-open");

                // Takes up to 20 non-null products. If none are found it falls back to the whole
                // list, and an empty list makes the add loop stop at once.
                List<ProductDto> productSample = _products
                    .Where(p => p != null)
                    .Take(20)
                    .ToList();
                if (productSample.Count == 0)
                    productSample = _products.ToList();

                // 1) Sepet stresi: 100 ekleme.
                Stopwatch addWatch = Stopwatch.StartNew();
                int addTarget = 100;
                for (int i = 0; i < addTarget; i++)
                {
                    if (productSample.Count == 0)
                        break;
                    // Products are used round-robin. With 20 sample products, each one is added 5
                    // times across the 100 adds.
                    ProductDto p = productSample[i % productSample.Count];
                    AddProductToCart(p, false, null, false, false);
                }
                PosUiPerfProfiler.MarkPhaseMs("Audit.add100", addWatch.ElapsedMilliseconds);
                PosUiPerfProfiler.Sample("Audit.after-add100");

                // 2) Sepet temizle: son satırdan başlayarak tüm sepet satırları silinir.
                addWatch.Restart();
                // Rows are removed from the end. The placeholder new row is skipped, the loop
                // stops when only that row is left, and it gives up after 60 seconds.
                while (gridCart != null && gridCart.Rows.Count > 0)
                {
                    DataGridViewRow row = gridCart.Rows[gridCart.Rows.Count - 1];
                    if (row.IsNewRow)
                    {
                        if (gridCart.Rows.Count <= 1)
                            break;
                        row = gridCart.Rows[gridCart.Rows.Count - 2];
                    }
                    gridCart.Rows.Remove(row);
                    if (addWatch.ElapsedMilliseconds > 60000L)
                        break;
                }
                // Footer totals are refreshed once after the bulk removal rather than once per
                // row.
                RefreshCartFooterTotals();
                PosUiPerfProfiler.MarkPhaseMs("Audit.removeAll", addWatch.ElapsedMilliseconds);
                PosUiPerfProfiler.Sample("Audit.after-remove");

                // 3) Kategori stresi: 500 kategori değişimi. Kodla aktif grubu döngüde değiştiriyoruz
                // ApplyGroupFilter, kullanıcı etkileşimini simüle ediyor.
                List<string> groups = _groupButtons.Keys.ToList();
                // With no group buttons, the loop cycles through the single id "all".
                if (groups.Count == 0)
                    groups.Add("all");
                addWatch.Restart();
                for (int i = 0; i < 500; i++)
                {
                    string g = groups[i % groups.Count];
                    // Each pass copies a group click: set the active id, highlight the button,
                    // then refilter.
                    _activeGroupId = g;
                    HighlightActiveGroup();
                    ApplyGroupFilter("RunQualityStressAudit");
                }
                PosUiPerfProfiler.MarkPhaseMs("Audit.category500", addWatch.ElapsedMilliseconds);
                PosUiPerfProfiler.Sample("Audit.after-category500");

                // 4) Arama stresi: 100 arama.
                addWatch.Restart();
                for (int i = 0; i < 100; i++)
                {
                    // Searches alternate between "a" and empty, 50 of each. The search is cleared
                    // afterwards and filtering runs once more so the full list is restored.
                    string q = (i % 2 == 0) ? "a" : string.Empty;
                    if (txtProductSearch != null)
                        txtProductSearch.Text = q;
                    ApplyGroupFilter("RunQualityStressAudit");
                }
                if (txtProductSearch != null)
                    txtProductSearch.Text = string.Empty;
                ApplyGroupFilter("RunQualityStressAudit");
                PosUiPerfProfiler.MarkPhaseMs("Audit.search100", addWatch.ElapsedMilliseconds);
                PosUiPerfProfiler.Sample("Audit.after-search100");

                // 5)-6) Ödeme/müşteri modal açılışları bu testte açılmıyor; atlandıkları log'a yazılır.
                PosUiPerfProfiler.Mark("Audit.paymentDialogs skipped (ShowDialog not stressed; UX-safe)");
                PosUiPerfProfiler.Mark("Audit.customerDialogs skipped (ShowDialog not stressed; UX-safe)");
                PosUiPerfProfiler.Sample("Audit.after-modals-skipped");

                PosUiPerfProfiler.Mark("Audit.stress.done");
                PosUiPerfProfiler.Sample("Audit.stress.done");
            }
            catch (Exception ex)
            {
                PosUiPerfProfiler.Mark("Audit.stress.error " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                // Audit tamamlandı; form kapatılır.
                if (!IsDisposed)
                    Close();
            }
        }


        /// <summary>
        /// Queues the barcode focus through BeginInvoke, which needs a window handle. The
        /// exceptions that a closing form can raise at that point are ignored.
        /// </summary>
        private void ScheduleFocusBarcodeInput()
        {
            if (IsDisposed || !IsHandleCreated)
                return;

            try
            {
                BeginInvoke(new System.Action(FocusBarcodeInput));
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Moves keyboard focus to the barcode editor unless a definitions session is blocking the
        /// main form, sales are locked, or the editor is hidden, disabled or cannot take focus.
        /// </summary>
        private void FocusBarcodeInput()
        {
            if (IsDisposed || txtBarcode == null)
                return;
            if (PosModalUiGuard.IsDefinitionsSessionBlockingMainFormWork())
                return;
            if (_saleOperationsLocked)
                return;

            try
            {
                if (!txtBarcode.Visible || !txtBarcode.Enabled)
                    return;

                // TabIndex 0 with TabStop on makes tabbing through the form start at the barcode
                // field.
                txtBarcode.TabStop = true;
                txtBarcode.TabIndex = 0;

                if (!txtBarcode.CanFocus)
                    return;

                ActiveControl = txtBarcode;
                txtBarcode.Select();
                txtBarcode.Focus();
                // The inner MaskBox is focused as well so keystrokes reach the text area itself.
                if (txtBarcode.MaskBox != null && txtBarcode.MaskBox.CanFocus)
                    txtBarcode.MaskBox.Focus();

                // The caret goes to the end with nothing selected, so typed or scanned input is
                // appended to the existing text rather than replacing it.
                string text = txtBarcode.Text ?? string.Empty;
                txtBarcode.SelectionStart = text.Length;
                txtBarcode.SelectionLength = 0;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts catalog live sync, or restarts the existing service if there already is one. A
        /// new service gets its hub-state and quick-menu handlers and a refresh callback that can
        /// be called from any thread.
        /// </summary>
        private void StartCatalogLiveSync()
        {
            FastSalePanelRenderLog.Write(nameof(StartCatalogLiveSync),
                BuildFastSaleRenderState("start-live-sync", null));
            if (_catalogLiveSync != null)
            {
                _catalogLiveSync.Restart();
                return;
            }

            _catalogLiveSync = new PosCatalogLiveSyncService(_appSettings);
            _catalogLiveSync.HubConnectionStateChanged += OnCatalogHubConnectionChanged;
            // The static LocalMenuApplied event is unsubscribed before it is subscribed, so
            // repeated calls never attach the handler twice.
            FastSaleMenuSyncService.LocalMenuApplied -= OnQuickMenuLocalApplied;
            FastSaleMenuSyncService.LocalMenuApplied += OnQuickMenuLocalApplied;
            // The callback drops the refresh if the form is disposed, and when it runs off the UI
            // thread it sends RefreshCatalogAfterLiveSync through BeginInvoke.
            _catalogLiveSync.Start(() =>
            {
                if (IsDisposed)
                    return;
                if (InvokeRequired)
                    BeginInvoke(new System.Action(RefreshCatalogAfterLiveSync));
                else
                    RefreshCatalogAfterLiveSync();
            });
            // A background quick-menu sync is requested each time a new service is created.
            FastSaleMenuSyncService.RequestBackgroundSync(_appSettings);
        }

        /// <summary>
        /// SQLite'taki güncel ürün verilerini bellekteki ürün listesine sessizce yansıtır:
        /// değişen alanları günceller, yeni ürünleri ekler, silinenleri çıkarır; değişen
        /// ürün kartlarını ve sepet satırlarının birim/fiyat bilgisini yeniler.
        /// </summary>
        private void ApplySilentProductFieldUpdatesFromSqlite()
        {
            // Products are matched by local database id first and by cloud id, ignoring case,
            // second. Any exception is written to the sync log and does not reach the caller.
            try
            {
                List<LocalProduct> snap = _productLocalService.GetActiveProductsForPosGrid();
                if (snap == null)
                    return;
                // Indexes the snapshot by both ids. If an id appears more than once, the last row
                // with that id wins.
                Dictionary<long, LocalProduct> byLocalId = new Dictionary<long, LocalProduct>();
                Dictionary<string, LocalProduct> byCloudId = new Dictionary<string, LocalProduct>(StringComparer.OrdinalIgnoreCase);
                foreach (LocalProduct lp in snap)
                {
                    if (lp == null) continue;
                    if (lp.Id > 0) byLocalId[lp.Id] = lp;
                    string ck = lp.GetUiProductId();
                    if (!string.IsNullOrWhiteSpace(ck)) byCloudId[ck] = lp;
                }
                // These sets record which ids are already in memory. They grow as new products are
                // added below, so a duplicate row in the snapshot is added only once.
                HashSet<long> memLocal = new HashSet<long>();
                HashSet<string> memCloud = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ProductDto memProduct in _products)
                {
                    if (memProduct == null) continue;
                    if (memProduct.LocalDbId > 0) memLocal.Add(memProduct.LocalDbId);
                    if (!string.IsNullOrWhiteSpace(memProduct.Id)) memCloud.Add(memProduct.Id);
                }
                List<ProductDto> changed = new List<ProductDto>();
                Dictionary<ProductDto, decimal> oldActivePriceByProduct = new Dictionary<ProductDto, decimal>();
                bool barcodeIndexChanged = false;
                foreach (ProductDto memProduct in _products)
                {
                    if (memProduct == null) continue;
                    LocalProduct src = null;
                    if (memProduct.LocalDbId > 0) byLocalId.TryGetValue(memProduct.LocalDbId, out src);
                    if (src == null && !string.IsNullOrWhiteSpace(memProduct.Id)) byCloudId.TryGetValue(memProduct.Id, out src);
                    if (src == null) continue;

                    // The old active-level price is saved before any field changes, so cart rows
                    // can be compared against it later.
                    decimal oldActivePrice = PriceForActiveLevel(memProduct);
                    decimal newP1 = src.Price, newP2 = src.Price2, newP3 = src.Price3, newStock = src.StockQuantity;
                    decimal newVat = ProductGroupLocalService.NormalizeVatRatePercent(src.VatRate);
                    // A blank name becomes "-" and a blank unit becomes "Adet". Units are compared
                    // ignoring case, so "adet" against "Adet" is not a change, while name, barcode
                    // and code are compared exactly.
                    string newName = string.IsNullOrWhiteSpace(src.Name) ? "-" : src.Name.Trim();
                    string newBarcode = src.Barcode ?? string.Empty;
                    string newCode = src.Code ?? string.Empty;
                    bool nameChanged = !string.Equals(memProduct.Name ?? string.Empty, newName, StringComparison.Ordinal);
                    bool barcodeChanged = !string.Equals(memProduct.Barcode ?? string.Empty, newBarcode, StringComparison.Ordinal);
                    bool codeChanged = !string.Equals(memProduct.Code ?? string.Empty, newCode, StringComparison.Ordinal);
                    bool scaleChanged = memProduct.IsScaleProduct != src.IsScaleProduct;
                    bool autoScaleChanged = memProduct.AutoScaleEnabled != src.AutoScaleEnabled;
                    string newUnit = string.IsNullOrWhiteSpace(src.Unit) ? "Adet" : src.Unit.Trim();
                    bool unitChanged = !string.Equals(memProduct.Unit ?? string.Empty, newUnit, StringComparison.OrdinalIgnoreCase);
                    // If any field differs, prices, stock, VAT, the scale flags and the unit are
                    // all overwritten. Name, barcode and code are written only when they
                    // themselves changed.
                    if (memProduct.Price != newP1 || memProduct.Price2 != newP2 || memProduct.Price3 != newP3 || memProduct.StockQty != newStock || memProduct.VatRate != newVat || nameChanged || barcodeChanged || codeChanged || scaleChanged || autoScaleChanged || unitChanged)
                    {
                        oldActivePriceByProduct[memProduct] = oldActivePrice;
                        memProduct.Price = newP1;
                        memProduct.Price2 = newP2;
                        memProduct.Price3 = newP3;
                        memProduct.StockQty = newStock;
                        memProduct.VatRate = newVat;
                        memProduct.IsScaleProduct = src.IsScaleProduct;
                        memProduct.AutoScaleEnabled = src.AutoScaleEnabled;
                        memProduct.Unit = newUnit;
                        if (nameChanged) memProduct.Name = newName;
                        if (barcodeChanged) memProduct.Barcode = newBarcode;
                        if (codeChanged) memProduct.Code = newCode;
                        // Only barcode, code or scale-flag changes require rebuilding the barcode
                        // index. A change to price alone does not.
                        if (barcodeChanged || codeChanged || scaleChanged) barcodeIndexChanged = true;
                        changed.Add(memProduct);
                    }
                }
                int added = 0;
                foreach (LocalProduct lp in snap)
                {
                    if (lp == null) continue;
                    // A snapshot row is skipped if either of its ids is already in memory, and the
                    // mapped DTO's ids are checked again before it is added.
                    if (lp.Id > 0 && memLocal.Contains(lp.Id)) continue;
                    string ck = lp.GetUiProductId();
                    if (!string.IsNullOrWhiteSpace(ck) && memCloud.Contains(ck)) continue;
                    ProductDto mapped = MapLocalProductToCartDto(lp);
                    if (mapped == null) continue;
                    if (mapped.LocalDbId > 0 && memLocal.Contains(mapped.LocalDbId)) continue;
                    if (!string.IsNullOrWhiteSpace(mapped.Id) && memCloud.Contains(mapped.Id)) continue;
                    _products.Add(mapped);
                    if (mapped.LocalDbId > 0) memLocal.Add(mapped.LocalDbId);
                    if (!string.IsNullOrWhiteSpace(mapped.Id)) memCloud.Add(mapped.Id);
                    added++;
                    barcodeIndexChanged = true;
                    SyncPerfLog.Write(
                        "[PRODUCT-REALTIME-SYNC]",
                        "cache-add name=" + mapped.Name +
                        " barcode=" + mapped.Barcode +
                        " localId=" + mapped.LocalDbId.ToString(CultureInfo.InvariantCulture) +
                        " cloudId=" + mapped.Id);
                }
                // Null entries are removed. A product that has a local id stays only if that local
                // id is in the snapshot. Otherwise a product with a cloud id stays only if that
                // cloud id is present. A product with neither id is kept.
                int removed = _products.RemoveAll(p =>
                {
                    if (p == null) return true;
                    if (p.LocalDbId > 0) return !byLocalId.ContainsKey(p.LocalDbId);
                    if (!string.IsNullOrWhiteSpace(p.Id)) return !byCloudId.ContainsKey(p.Id);
                    return false;
                });
                if (removed > 0) barcodeIndexChanged = true;
                if (barcodeIndexChanged)
                    RebuildBarcodeIndex();
                SyncPerfLog.Write(
                    "[PRODUCT-REALTIME-SYNC]",
                    "cache-refresh added=" + added.ToString(CultureInfo.InvariantCulture) +
                    " updated=" + changed.Count.ToString(CultureInfo.InvariantCulture) +
                    " removed=" + removed.ToString(CultureInfo.InvariantCulture) +
                    " memProducts=" + _products.Count.ToString(CultureInfo.InvariantCulture));
                // Only additions trigger a refilter, so new cards appear. _catalogLoadToken is
                // incremented atomically first, and a failure here is swallowed.
                if (added > 0)
                {
                    try
                    {
                        System.Threading.Interlocked.Increment(ref _catalogLoadToken);
                        ApplyGroupFilter("ApplySilentProductFieldUpdatesFromSqlite");
                    }
                    catch
                    {
                    }
                }
                // With no changed products, neither cards nor cart rows need updating.
                if (changed.Count == 0)
                    return;

                // Changed products are indexed by cloud id and by local id, keeping the first
                // entry when ids repeat, so cards and rows can be matched the same way as above.
                Dictionary<string, ProductDto> changedById = changed
                    .Where(t => !string.IsNullOrWhiteSpace(t.Id))
                    .GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                Dictionary<long, ProductDto> changedByLocal = changed
                    .Where(t => t.LocalDbId > 0)
                    .GroupBy(t => t.LocalDbId)
                    .ToDictionary(g => g.Key, g => g.First());

                if (flowProducts != null)
                {
                    // Cards are matched by id rather than by reference, so a card whose Tag is a
                    // different instance of the same product is still updated.
                    foreach (Control ctl in flowProducts.Controls)
                    {
                        PosProductCardControl card = ctl as PosProductCardControl;
                        if (card == null)
                            continue;
                        ProductDto cardP = card.Tag as ProductDto;
                        if (cardP == null)
                            continue;
                        ProductDto changedProduct = null;
                        if (cardP.LocalDbId > 0)
                            changedByLocal.TryGetValue(cardP.LocalDbId, out changedProduct);
                        if (changedProduct == null && !string.IsNullOrWhiteSpace(cardP.Id))
                            changedById.TryGetValue(cardP.Id, out changedProduct);
                        if (changedProduct != null)
                            card.UpdateFromProduct(changedProduct);
                    }
                }

                if (gridCart != null && changed.Count > 0)
                {
                    foreach (DataGridViewRow row in gridCart.Rows)
                    {
                        if (row.IsNewRow)
                            continue;
                        ProductDto rowProduct = row.Tag as ProductDto;
                        if (rowProduct == null)
                            continue;
                        ProductDto changedProduct = null;
                        if (rowProduct.LocalDbId > 0)
                            changedByLocal.TryGetValue(rowProduct.LocalDbId, out changedProduct);
                        if (changedProduct == null && !string.IsNullOrWhiteSpace(rowProduct.Id))
                            changedById.TryGetValue(rowProduct.Id, out changedProduct);
                        if (changedProduct == null)
                            continue;
                        // The row's product takes the new unit, and the unit cell is reformatted
                        // from it.
                        rowProduct.Unit = changedProduct.Unit;
                        if (gridCart.Columns.Contains("ColUnit"))
                            row.Cells["ColUnit"].Value = FormatCartUnit(rowProduct);
                        decimal oldActive;
                        bool hasOldActive = oldActivePriceByProduct.TryGetValue(changedProduct, out oldActive);
                        // A row's price is reconsidered only when its product's fields changed in
                        // this pass. OpenCartPricePolicy decides from the row price, the old
                        // active price and the new active price. For example, a row at ₺10.00 with
                        // old 10 and new 12 is replaced only if the policy agrees.
                        if (hasOldActive && gridCart.Columns.Contains("ColPrice"))
                        {
                            decimal oldUnit = ParseMoney(row.Cells["ColPrice"].Value);
                            decimal newActive = PriceForActiveLevel(changedProduct);
                            if (OpenCartPricePolicy.ShouldReplaceUnitPrice(oldUnit, oldActive, newActive))
                            {
                                // The new price is written with the ₺ sign and two decimals in the
                                // current culture, and the row's line total is recalculated from
                                // it.
                                row.Cells["ColPrice"].Value = "₺" + newActive.ToString("N2");
                                UpdateCartRowLineTotal(row);
                            }
                        }
                    }
                    // Cart totals are recalculated once after all rows are updated.
                    if (gridCart != null)
                        RecalcTotals();
                }
            }
            catch (Exception ex)
            {
                SyncPerfLog.Write("[PRODUCT-REALTIME-SYNC]", "cache-refresh-error=" + ex.Message);
            }
        }

        /// <summary>
        /// Refreshes the first card whose local id or cloud id, ignoring case, matches the product,
        /// and then stops. If more cards show the same product, only that first one is updated.
        /// </summary>
        private void UpdateVisibleProductCardFields(ProductDto product)
        {
            if (product == null || flowProducts == null)
                return;
            foreach (Control ctl in flowProducts.Controls)
            {
                PosProductCardControl card = ctl as PosProductCardControl;
                if (card == null)
                    continue;
                ProductDto tag = card.Tag as ProductDto;
                if (tag == null)
                    continue;
                if ((product.LocalDbId > 0 && tag.LocalDbId == product.LocalDbId) ||
                    (!string.IsNullOrWhiteSpace(product.Id) && string.Equals(tag.Id, product.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    card.UpdateFromProduct(product);
                    break;
                }
            }
        }

    }
}
