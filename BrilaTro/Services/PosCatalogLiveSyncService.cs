/*
 * Keeps a point-of-sale catalog in step with a cloud service using three inputs: a SignalR hub
 * connection, a periodic poll timer and debounced sync requests. Hub messages and polls call
 * RequestSync, which merges bursts into one timer-driven run. When that timer fires, RunSyncSafe
 * pushes pending local categories and products and then pulls the cloud catalog on a background
 * task. Category changes use their own debounce timer but share the _syncRunning gate, so at most
 * one product or category sync runs at a time, and a blocked request is replayed when the running
 * one ends. Hub start and stop are serialized by _lifecycleLock, while timers, the hub reference
 * and the debounce schedule are guarded by _gate.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using BrilaTro.Data;

namespace BrilaTro.Services
{
    /// <summary>
    /// Every public entry point and timer callback first checks _disposed, so calls made after
    /// Dispose return without side effects.
    /// </summary>
    public sealed class PosCatalogLiveSyncService : IDisposable
    {
        /// <summary>
        /// Default debounce for catalog requests. Polls, startup and non-product hub reasons use
        /// it.
        /// </summary>
        private const int DebounceMs = 2000;
        /// <summary>
        /// Shorter debounce for product-related changes. RequestSync also treats it as the
        /// threshold under which an already scheduled run is kept rather than pushed later.
        /// </summary>
        private const int ProductDebounceMs = 600;
        /// <summary>
        /// Caps how far later requests can move a batch's fire time, measured from the first
        /// request of the batch.
        /// </summary>
        private const int MaxDebounceMs = 1500;
        /// <summary>
        /// Poll interval used when the setting is absent. RestartPollTimer clamps the value to
        /// 10..3600 seconds.
        /// </summary>
        private const int DefaultPollSeconds = 30;

        private readonly AppSettingsService _settings;
        /// <summary>
        /// Current hub connection. It is swapped under _gate, and StopHubConnectionInternalAsync
        /// takes it out before closing so that only one caller disposes a given connection.
        /// </summary>
        private HubConnection _hub;
        private Timer _pollTimer;
        private Timer _debounceTimer;
        private Timer _categoryDebounceTimer;
        private Timer _reconnectTimer;
        private string _pendingSyncReason;
        /// <summary>
        /// Set to 1 while a background restart loop runs. _restartPending records restarts
        /// requested during that loop so they collapse into one extra pass.
        /// </summary>
        private int _restarting;
        private int _restartPending;
        /// <summary>
        /// Shared busy flag for product and category syncs. The two pending flags remember a
        /// request that arrived while it was set.
        /// </summary>
        private int _syncRunning;
        private int _syncPending;
        private int _categorySyncPending;
        private int _disposed;
        private Action _onCatalogRefreshed;
        /// <summary>
        /// Guards the timers, _hub and the debounce schedule fields. Sync work itself runs outside
        /// this lock.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Serializes hub stop/start sequences between RestartAsync and the background restart loop
        /// so that two connections are never built at once.
        /// </summary>
        private readonly SemaphoreSlim _lifecycleLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Monotonic clock for debounce arithmetic, so wall-clock changes cannot shift scheduled
        /// fire times.
        /// </summary>
        private readonly Stopwatch _lifecycleSw = Stopwatch.StartNew();
        /// <summary>
        /// Absolute fire time of the pending batch on _lifecycleSw, or -1 when no batch is pending.
        /// _firstRequestMs marks when the batch began.
        /// </summary>
        private long _scheduledTargetMs = -1;
        private long _firstRequestMs = -1;

        public PosCatalogLiveSyncService(AppSettingsService settings = null)
        {
            // A null argument falls back to a fresh settings instance, so _settings is never null.
            _settings = settings ?? new AppSettingsService();
        }

        /// <summary>
        /// False while the hub is reconnecting, after a stop, or before the first connection.
        /// </summary>
        public bool IsHubConnected => _hub != null && _hub.State == HubConnectionState.Connected;
        public event Action<bool> HubConnectionStateChanged;

        public void Start(Action onCatalogRefreshed)
        {
            // Order matters here: the hub restart is queued on a background task, then polling
            // starts, then a first sync is requested. The hub's own "hub-connected" request, which
            // has a shorter 800 ms debounce, can later pull that batch earlier and replace its
            // reason.
            if (Interlocked.CompareExchange(ref _disposed, 0, 0) != 0) return;
            _onCatalogRefreshed = onCatalogRefreshed;
            Restart();
            RestartPollTimer();
            // Both branches use the same debounce and differ only in reason text. Both "initial"
            // and "startup" count as a startup sync in RunSyncSafe.
            if (NeedsInitialCatalog())
            {
                RequestSync("initial", DebounceMs);
                return;
            }
            RequestSync("startup", DebounceMs);
        }

        public void Restart()
        {
            if (Interlocked.CompareExchange(ref _disposed, 0, 0) != 0) return;
            // Single-flight guard. A second caller only raises _restartPending, and the running
            // loop performs one more restart for it instead of starting a parallel one.
            if (Interlocked.CompareExchange(ref _restarting, 1, 0) != 0)
            {
                Interlocked.Exchange(ref _restartPending, 1);
                return;
            }
            _ = Task.Run(async () =>
            {
                try
                {
                    do
                    {
                        // The pending flag is cleared before each pass, so a request made during
                        // the pass is seen by the loop condition and causes exactly one more pass.
                        Interlocked.Exchange(ref _restartPending, 0);
                        await RestartInternalAsync().ConfigureAwait(false);
                    }
                    while (Interlocked.CompareExchange(ref _restartPending, 0, 1) == 1
                           && Interlocked.CompareExchange(ref _disposed, 0, 0) == 0);
                }
                finally
                {
                    // Cleared in finally so that an unexpected exception cannot leave future
                    // Restart calls permanently ignored.
                    Interlocked.Exchange(ref _restarting, 0);
                }
            });
        }

        /// <summary>Ayarlar sonrası mevcut hub bağlantısını kapatıp yeni URL/key ile yeniden başlatır.</summary>
        public async Task RestartAsync(CancellationToken cancellationToken = default)
        {
            // Unlike Restart, this method is awaitable and lets the caller's token cancel the wait
            // for the lifecycle lock. Errors from starting are not caught here.
            if (Interlocked.CompareExchange(ref _disposed, 0, 0) != 0) return;
            await _lifecycleLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await StopHubConnectionInternalAsync().ConfigureAwait(false);
                // Dispose may run while the old connection is stopping. Checking again prevents a
                // new hub from being built after disposal.
                if (Interlocked.CompareExchange(ref _disposed, 0, 0) != 0) return;
                await StartHubConnectionInternalAsync().ConfigureAwait(false);
            }
            finally
            {
                _lifecycleLock.Release();
            }
        }

        private async Task RestartInternalAsync()
        {
            // Runs inside Restart's background loop, so every exception is logged and swallowed.
            // An escaped exception would only be lost on the discarded task.
            await _lifecycleLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await StopHubConnectionInternalAsync().ConfigureAwait(false);
                if (Interlocked.CompareExchange(ref _disposed, 0, 0) != 0) return;
                await StartHubConnectionInternalAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                SyncPerfLog.Write("[SIGNALR]", "RestartException " + ex.Message);
            }
            finally
            {
                _lifecycleLock.Release();
            }
        }

        /// <summary>Hub tetiklerini debounce ile birleştir; uzun katalog işini UI thread dışında çalıştır.</summary>
        public void RequestSync(string reason, int debounceMs = DebounceMs)
        {
            // Returns without scheduling when disposed or when the minimum cloud settings are
            // missing, so no timer exists in either case.
            if (Interlocked.CompareExchange(ref _disposed, 0, 0) != 0) return;
            if (!PosBootstrapGuard.HasMinimumCloudCatalogSettings(_settings)) return;

            lock (_gate)
            {
                var now = _lifecycleSw.ElapsedMilliseconds;
                // Starts a new batch when none is pending or the scheduled time has already
                // passed. Example: at now=0 with 2000 ms, target=2000 and the timer fires in 2000
                // ms.
                if (_debounceTimer == null || _scheduledTargetMs <= now)
                {
                    _firstRequestMs = now;
                    _scheduledTargetMs = now + debounceMs;
                    _pendingSyncReason = reason;
                    _debounceTimer?.Dispose();
                    _debounceTimer = new Timer(_ => OnDebounceTimerFired(), null, debounceMs, Timeout.Infinite);
                    return;
                }

                // Requests that would fire sooner win. Example: the batch targets 2000 and a
                // product event at now=100 with 600 ms proposes 700, so the timer is moved to fire
                // in 600 ms and takes the new reason.
                var proposedTarget = now + debounceMs;
                if (proposedTarget < _scheduledTargetMs)
                {
                    _scheduledTargetMs = proposedTarget;
                    _pendingSyncReason = reason;
                    var delay = Math.Max(1, (int)(_scheduledTargetMs - now));
                    _debounceTimer.Change(delay, Timeout.Infinite);
                    return;
                }

                // Ürün/ödeme için daha kısa debounce varsa ≤600ms timer korunur — 2000ms ile ezme
                if (debounceMs > ProductDebounceMs && (_scheduledTargetMs - now) <= ProductDebounceMs)
                {
                    SyncPerfLog.Write("[PRODUCT-REALTIME-SYNC]",
                        "preserved-fast-debounce remaining=" + (_scheduledTargetMs - now)
                        + " incomingReason=" + reason);
                    return;
                }

                // Aynı batch içinde sınırlı ek pencere (sonsuz gecikme yok).
                if (now - _firstRequestMs < MaxDebounceMs)
                {
                    _scheduledTargetMs = Math.Min(proposedTarget, _firstRequestMs + MaxDebounceMs);
                    _pendingSyncReason = reason;
                    var delay = Math.Max(1, (int)(_scheduledTargetMs - now));
                    _debounceTimer.Change(delay, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Runs on a timer thread. It takes the batch's last reason and resets the schedule under
        /// _gate, so a request arriving during the sync opens a new batch.
        /// </summary>
        private void OnDebounceTimerFired()
        {
            if (Interlocked.CompareExchange(ref _disposed, 0, 0) != 0) return;
            string reason;
            lock (_gate)
            {
                reason = _pendingSyncReason ?? "sync";
                _pendingSyncReason = null;
                _scheduledTargetMs = -1;
                _firstRequestMs = -1;
                _debounceTimer?.Dispose();
                _debounceTimer = null;
            }

            // Called outside _gate, because RunSyncSafe may re-enter RequestSync and raises events
            // to outside code.
            RunSyncSafe(reason);
        }

        public void Dispose()
        {
            // Exchange makes disposal run once even with concurrent callers.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            lock (_gate)
            {
                _debounceTimer?.Dispose();
                _debounceTimer = null;
                _categoryDebounceTimer?.Dispose();
                _categoryDebounceTimer = null;
                _pollTimer?.Dispose();
                _pollTimer = null;
                _reconnectTimer?.Dispose();
                _reconnectTimer = null;
                _scheduledTargetMs = -1;
                _firstRequestMs = -1;
            }

            // The hub is stopped on a background task, so Dispose returns before the connection is
            // closed. Events keep their subscribers.
            _ = Task.Run(async () =>
            {
                try { await StopHubConnectionInternalAsync().ConfigureAwait(false); }
                catch { }
            });
            _onCatalogRefreshed = null;
        }

        private bool NeedsInitialCatalog()
        {
            // An initial catalog is needed only before bootstrap completes and only when no active
            // product exists. A NULL IsActive counts as active.
            if (PosBootstrapGuard.IsBootstrapCompleted(_settings)) return false;

            try
            {
                using (var conn = LocalDbContext.CreateOpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(1) FROM Products WHERE COALESCE(IsActive, 1) != 0;";
                    var count = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                    return count == 0;
                }
            }
            catch
            {
                // A database error is treated as an empty catalog, which selects the "initial"
                // reason.
                return true;
            }
        }

        private void RestartPollTimer()
        {
            // The old timer is removed first, so even when cloud settings are missing the result
            // is no polling rather than a stale poller.
            lock (_gate)
            {
                _pollTimer?.Dispose();
                _pollTimer = null;
            }

            if (!PosBootstrapGuard.HasMinimumCloudCatalogSettings(_settings)) return;

            var seconds = _settings.GetInt("CatalogPollIntervalSeconds", DefaultPollSeconds);
            // Clamp example: a setting of 5 becomes 10 seconds, and a setting of 7200 becomes
            // 3600.
            if (seconds < 10) seconds = 10;
            if (seconds > 3600) seconds = 3600;
            var interval = TimeSpan.FromSeconds(seconds);
            lock (_gate)
            {
                _pollTimer = new Timer(
                    _ =>
                    {
                        if (Interlocked.CompareExchange(ref _disposed, 0, 0) == 0)
                            PollTick();
                    },
                    null,
                    interval,
                    interval);
            }
        }

        private void PollTick()
        {
            if (Interlocked.CompareExchange(ref _disposed, 0, 0) != 0) return;
            // Polls go through the normal debounce, so a poll landing inside a pending batch
            // merges into it.
            RequestSync("poll");
        }

        private async Task StartHubConnectionInternalAsync()
        {
            if (Interlocked.CompareExchange(ref _disposed, 0, 0) != 0) return;
            if (!PosBootstrapGuard.HasMinimumCloudCatalogSettings(_settings))
            {
                SyncPerfLog.Write("[SIGNALR]", "Skipped: Missing minimum cloud settings");
                return;
            }

            var baseUrl = CloudApiSettings.GetCloudBaseUrl(_settings);
            // A blank base URL also returns without building a hub or scheduling any retry.
            if (string.IsNullOrWhiteSpace(baseUrl)) return;

            // TrimEnd keeps exactly one slash before the hub path when the configured base ends
            // with one or more slashes.
            var hubUrl = baseUrl.TrimEnd('/') + "/hubs/pos-catalog";
            var apiKey = CloudApiSettings.GetApiKey(_settings);
            var deviceCode = CloudApiSettings.GetDeviceCode(_settings);
            HubConnection hub;
            try
            {
                var tenantId = CloudApiSettings.GetTenantId(_settings);
                var firmaId = CloudApiSettings.GetFirmaId(_settings);
                hub = new HubConnectionBuilder()
                    .WithUrl(hubUrl, options =>
                    {
                        // Auth headers from settings are applied first. The device and tenant
                        // headers below then overwrite same-named entries, and blank values never
                        // overwrite them. The dictionary ignores key case.
                        if (options.Headers == null)
                            options.Headers = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        CloudApiSettings.ApplyAuthHeaders(options.Headers, _settings);
                        if (!string.IsNullOrWhiteSpace(apiKey))
                            options.Headers["X-Pos-Key"] = apiKey;
                        if (!string.IsNullOrWhiteSpace(deviceCode))
                            options.Headers["X-Pos-Device"] = deviceCode;
                        if (!string.IsNullOrWhiteSpace(tenantId)) options.Headers["X-Tenant-Id"] = tenantId;
                        if (!string.IsNullOrWhiteSpace(firmaId)) options.Headers["X-Firma-Id"] = firmaId;
                    })
                    .WithAutomaticReconnect(new PosSignalRReconnectPolicy())
                    .Build();
            }
            catch (Exception ex)
            {
                SyncPerfLog.Write("[SIGNALR]", "BuildFailed " + ex.Message);
                return;
            }

            // Handlers are registered before StartAsync so that no server message sent right after
            // connecting is missed.
            RegisterHubHandlers(hub);

            // The hub is published before starting, so a concurrent or later stop can close it
            // even if starting fails or hangs.
            lock (_gate) _hub = hub;

            try
            {
                // Starting gives up after 10 seconds, and the resulting cancellation is handled by
                // the failure branch below.
                using (var startCts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                    await hub.StartAsync(startCts.Token).ConfigureAwait(false);
                SyncPerfLog.Write("[SIGNALR]", "Connected");
                RaiseHubState(true);
                // A successful connect asks for a catalog sync with an 800 ms debounce, which
                // usually pulls an earlier 2000 ms startup batch forward. It also triggers pushing
                // pending local products.
                RequestSync("hub-connected", 800);
                ProductOutboundSyncService.RequestBackgroundSync(_settings);
            }
            catch (Exception ex)
            {
                var msg = ex.Message ?? string.Empty;
                SyncPerfLog.Write("[SIGNALR]", "ConnectFailed " + msg);
                RaiseHubState(false);
                // Automatic reconnect in SignalR covers only connections that were once
                // established, so a failed first start relies on this timer-based retry.
                ScheduleReconnectRetry();
            }
        }

        public void HandleProductsChanged(string reason)
        {
            var r = reason ?? "products";
            SyncPerfLog.Write("[PRODUCT-SIGNALR-DESKTOP]",
                "event=ProductsChanged reason=" + r
                + " firmaId=" + CloudApiSettings.GetFirmaId(_settings)
                + " at=" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            SyncPerfLog.SignalRProductsChangedReceivedAt(r);

            // Changes this device pushed itself come back through the hub. Such echoes are ignored
            // so a device does not re-pull its own upload.
            if (IsOwnOutboundEcho(r))
            {
                SyncPerfLog.Write("[PRODUCT-REALTIME-SYNC]", "skipped=own-echo reason=" + r);
                return;
            }

            SyncPerfLog.Write("[PRODUCT-REALTIME-SYNC]", "sync-requested reason=signalr:products:" + r);
            RequestSync("signalr:products:" + r, ProductDebounceMs);
        }

        public void HandleCatalogChanged(string reason)
        {
            var r = reason ?? "updated";
            SyncPerfLog.Write("[PRODUCT-SIGNALR-DESKTOP]",
                "event=CatalogChanged reason=" + r
                + " at=" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            if (IsOwnOutboundEcho(r)) return;
            // Example: the reason "price-update" matches the fast list and gets 600 ms. A null
            // reason becomes "updated" and gets 2000 ms.
            var delay = IsProductOrFastReason(r) ? ProductDebounceMs : DebounceMs;
            RequestSync("signalr:" + r, delay);
        }

        public void HandleCategoriesChanged(string reason)
        {
            // Category changes bypass RequestSync and use their own trailing debounce timer.
            RequestCategorySync("signalr:categories:" + (reason ?? "categories"));
        }

        public void HandlePersonnelChanged(string reason)
        {
            SyncPerfLog.Write("[PERMISSION-SIGNALR]", "PersonnelChanged received reason=" + (reason ?? "personnel"));
            // Personnel changes run through a separate runner, outside the debounce and outside
            // the _syncRunning gate.
            PosPersonnelSyncRunner.RunInBackground(_settings, "signalr:personnel:" + (reason ?? "personnel"));
        }

        public void HandleQuickMenuChanged(string reason)
        {
            var r = reason ?? "quick-menu";
            FastSaleMenuSyncLog.Info("signalr QuickMenuChanged reason=" + r);

            var tenantId = CloudApiSettings.GetTenantId(_settings);
            var firmaId = CloudApiSettings.GetFirmaId(_settings);
            // The quick menu is scoped by tenant and firm, so without both values no sync is
            // requested.
            if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(firmaId))
            {
                FastSaleMenuSyncLog.Info("signalr QuickMenuChanged skipped=missing-tenant-firma");
                return;
            }

            var scope = FastSaleMenuSyncState.CurrentScope(_settings);
            var storedScope = (_settings.GetValue("QuickMenuSyncScope", string.Empty) ?? string.Empty).Trim();
            // A differing stored scope is only logged and re-ensured. Processing continues, and
            // this happens before the echo check, so even an own echo can reset the scope.
            if (!string.IsNullOrWhiteSpace(storedScope)
                && !string.Equals(storedScope, scope, StringComparison.OrdinalIgnoreCase))
            {
                FastSaleMenuSyncState.EnsureScope(_settings);
                FastSaleMenuSyncLog.Info("signalr QuickMenuChanged scope-mismatch tenant=" + tenantId + " firma=" + firmaId);
            }

            if (IsOwnOutboundEcho(r))
            {
                FastSaleMenuSyncLog.Info("signalr QuickMenuChanged skipped=own-echo reason=" + r);
                return;
            }

            FastSaleMenuSyncService.RequestBackgroundSync(_settings);
        }

        public void HandleShelfLabelPendingChanged(string reason)
        {
            var r = reason ?? "shelf-labels";
            SyncPerfLog.Write("[SHELF-LABEL-SIGNALR]", "ShelfLabelPendingChanged received reason=" + r);
            try
            {
                // Both events share one try. An exception from an instance subscriber therefore
                // skips the static event.
                ShelfLabelSyncTriggered?.Invoke(r);
                GlobalShelfLabelPendingChanged?.Invoke(r);
            }
            catch (Exception ex) { SyncPerfLog.Write("[SHELF-LABEL-SIGNALR]", "ShelfLabelSyncTriggered handler error: " + ex.Message); }
        }

        /// <summary>
        /// Static, so subscribers see refreshes from every instance. It is raised after each
        /// successful product or category sync.
        /// </summary>
        public static event Action CatalogDataRefreshed;

        private void RegisterHubHandlers(HubConnection hub)
        {
            hub.On<string>("ShelfLabelPendingChanged", reason => { HandleShelfLabelPendingChanged(reason); return Task.CompletedTask; });
            hub.On<string>("ProductsChanged", reason => { HandleProductsChanged(reason); return Task.CompletedTask; });
            hub.On<string>("CatalogChanged", reason => { HandleCatalogChanged(reason); return Task.CompletedTask; });
            hub.On<string>("CategoriesChanged", reason => { HandleCategoriesChanged(reason); return Task.CompletedTask; });
            hub.On<string>("PersonnelChanged", reason => { HandlePersonnelChanged(reason); return Task.CompletedTask; });
            hub.On<string>("QuickMenuChanged", reason => { HandleQuickMenuChanged(reason); return Task.CompletedTask; });
            // The cloud confirms a sale with the local sale id and the cloud document number, and
            // the local record is marked synced. Failures are swallowed so the hub callback never
            // throws.
            hub.On<string, string>("SaleAcknowledged", (localSaleId, cloudDocNo) =>
            {
                try
                {
                    new PosSyncClientService(null).MarkSyncedByLocalSaleId(localSaleId, cloudDocNo);
                }
                catch { }
                return Task.CompletedTask;
            });

            hub.Reconnecting += _ =>
            {
                SyncPerfLog.Write("[SIGNALR]", "Reconnecting");
                RaiseHubState(false);
                return Task.CompletedTask;
            };
            // After an automatic reconnect with sales sync enabled (the default is true),
            // transient failures are unblocked and pending sales are pushed. Only then is the
            // catalog sync requested and product and quick-menu background syncs triggered.
            hub.Reconnected += connectionId =>
            {
                SyncPerfLog.Write("[SIGNALR]", "Reconnected");
                RaiseHubState(true);
                if (_settings.GetBool("PosSyncEnabled", true))
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var posSync = new PosSyncClientService(_settings);
                        posSync.UnblockTransientFailuresAfterReconnect();
                        await posSync.SyncPendingSalesAsync().ConfigureAwait(false);
                    }
                    catch { }
                    RequestSync(
                        "reconnected",
                        PosSignalRReconnectPolicy.ReconnectedCatalogDebounceMs());
                    try
                    {
                        ProductOutboundSyncService.RequestBackgroundSync(_settings);
                    }
                    catch { }
                    FastSaleMenuSyncService.RequestBackgroundSync(_settings);
                });
                else
                {
                    RequestSync(
                        "reconnected",
                        PosSignalRReconnectPolicy.ReconnectedCatalogDebounceMs());
                    FastSaleMenuSyncService.RequestBackgroundSync(_settings);
                }
                return Task.CompletedTask;
            };
            // Closed is detached in StopHubConnectionInternalAsync before a deliberate stop, so
            // only unexpected closures reach the retry logic.
            hub.Closed += OnHubClosed;
        }

        /// <summary>
        /// Case-insensitive substring match. "products" also matches longer reasons such as
        /// "signalr:products:x".
        /// </summary>
        private static bool IsProductOrFastReason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason)) return false;
            return reason.IndexOf("pos-sale-stock", StringComparison.OrdinalIgnoreCase) >= 0
                   || reason.IndexOf("products", StringComparison.OrdinalIgnoreCase) >= 0
                   || reason.IndexOf("pos-upsert", StringComparison.OrdinalIgnoreCase) >= 0
                   || reason.IndexOf("pos-return", StringComparison.OrdinalIgnoreCase) >= 0
                   || reason.IndexOf("price", StringComparison.OrdinalIgnoreCase) >= 0
                   || reason.IndexOf("barcode", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private Task OnHubClosed(Exception error)
        {
            SyncPerfLog.Write("[SIGNALR]", "Closed");
            RaiseHubState(false);
            // SignalR raises Closed when automatic reconnect gives up or the connection ends. A
            // full rebuild is then scheduled unless the service is disposed.
            if (Interlocked.CompareExchange(ref _disposed, 0, 0) == 0)
                ScheduleReconnectRetry();
            return Task.CompletedTask;
        }

        private void ScheduleReconnectRetry()
        {
            if (Interlocked.CompareExchange(ref _disposed, 0, 0) != 0) return;
            lock (_gate)
            {
                // Only one retry timer exists. A newer closure replaces any pending one.
                _reconnectTimer?.Dispose();
                _reconnectTimer = new Timer(_ =>
                {
                    // The restart is attempted only when the network is reported online. If it is
                    // not, this timer does nothing further and no new timer is set here.
                    if (Interlocked.CompareExchange(ref _disposed, 0, 0) == 0
                        && NetworkService.IsOnline())
                        Restart();
                }, null, PosSignalRReconnectPolicy.ClosedRetryDelayMs(), Timeout.Infinite);
            }
        }

        private async Task StopHubConnectionInternalAsync()
        {
            HubConnection hub;
            // Taking and clearing _hub in one locked step means that when two stops race, only one
            // of them sees and disposes the connection.
            lock (_gate)
            {
                hub = _hub;
                _hub = null;
            }
            if (hub == null) return;
            // Detaching Closed before StopAsync stops a deliberate stop from scheduling a
            // reconnect retry.
            try { hub.Closed -= OnHubClosed; } catch { }
            RaiseHubState(false);
            try
            {
                // The stop is bounded at 3 seconds. Disposal follows whether or not the stop
                // succeeded or timed out.
                using (var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
                    await hub.StopAsync(stopCts.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                SyncPerfLog.Write("[SIGNALR]", "StopException " + ex.Message);
            }
            try { await hub.DisposeAsync().ConfigureAwait(false); }
            catch (Exception ex)
            {
                SyncPerfLog.Write("[SIGNALR]", "DisposeException " + ex.Message);
            }
        }

        private void StopHubConnection()
        {
            _ = Task.Run(async () =>
            {
                try { await StopHubConnectionInternalAsync().ConfigureAwait(false); }
                catch { }
            });
        }

        private void RaiseHubState(bool connected)
        {
            // May be called from timer, task or SignalR threads. Subscriber exceptions are
            // swallowed so state changes never break the connection flow.
            try { HubConnectionStateChanged?.Invoke(connected); }
            catch { }
        }

        /// <summary>
        /// Reads the origin id that follows "pos-upsert:" or "pos-sale-stock:" anywhere in the
        /// reason, ending at the first space, semicolon, pipe or comma. Example: "pos-upsert: ABC
        /// 7" yields "ABC". A match requires a non-blank id that passes IsPersistentUnique and
        /// equals the device code, ignoring case.
        /// </summary>
        private bool IsOwnOutboundEcho(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason)) return false;
            const string upsertPrefix = "pos-upsert:";
            var i = reason.IndexOf(upsertPrefix, StringComparison.OrdinalIgnoreCase);
            if (i >= 0)
            {
                var start = i + upsertPrefix.Length;
                var rest = reason.Substring(start).Trim();
                var end = rest.IndexOfAny(new[] { ' ', ';', '|', ',' });
                var originId = (end >= 0 ? rest.Substring(0, end) : rest).Trim();
                var localId = CloudApiSettings.GetDeviceCode(_settings);
                if (!string.IsNullOrWhiteSpace(originId)
                    && !string.IsNullOrWhiteSpace(localId)
                    && PosDeviceIdentity.IsPersistentUnique(originId)
                    && string.Equals(originId, localId, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                // When the upsert prefix is present but does not match, the result is false
                // without checking the sale-stock prefix.
                return false;
            }

            const string saleStockPrefix = "pos-sale-stock:";
            var j = reason.IndexOf(saleStockPrefix, StringComparison.OrdinalIgnoreCase);
            if (j >= 0)
            {
                var start = j + saleStockPrefix.Length;
                var rest = reason.Substring(start).Trim();
                var end = rest.IndexOfAny(new[] { ' ', ';', '|', ',' });
                var origin = (end >= 0 ? rest.Substring(0, end) : rest).Trim();
                var localId = CloudApiSettings.GetDeviceCode(_settings);
                if (!string.IsNullOrWhiteSpace(origin)
                    && !string.IsNullOrWhiteSpace(localId)
                    && PosDeviceIdentity.IsPersistentUnique(origin)
                    && string.Equals(origin, localId, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static void RaiseCatalogDataRefreshed()
        {
            // The local copy avoids a race where the last subscriber is removed between the null
            // check and the call.
            var handler = CatalogDataRefreshed;
            if (handler == null) return;
            try
            {
                handler();
            }
            catch
            {
                // UI aboneleri tasarım zamanı / test ortamında hata atabilir — sync devam etsin.
            }
        }

        private void RequestCategorySync(string reason)
        {
            if (Interlocked.CompareExchange(ref _disposed, 0, 0) != 0) return;
            if (!PosBootstrapGuard.HasMinimumCloudCatalogSettings(_settings)) return;
            lock (_gate)
            {
                // Each call restarts the 600 ms timer, so a burst of category events runs once,
                // 600 ms after the last one, with that call's reason. Unlike RequestSync, this
                // delay has no upper cap.
                _categoryDebounceTimer?.Dispose();
                _categoryDebounceTimer = new Timer(_ => RunCategorySyncSafe(reason ?? "categories"), null, ProductDebounceMs, Timeout.Infinite);
            }
        }

        private void RunCategorySyncSafe(string reason)
        {
            if (Interlocked.CompareExchange(ref _disposed, 0, 0) != 0) return;
            // Shares _syncRunning with product syncs. If one is running, this request is
            // remembered and replayed from the running sync's finally block.
            if (Interlocked.CompareExchange(ref _syncRunning, 1, 0) != 0)
            {
                Interlocked.Exchange(ref _categorySyncPending, 1);
                SyncPerfLog.Write("[PRODUCT-REALTIME-SYNC]", "category-sync-skipped=busy reason=" + reason);
                return;
            }

            try
            {
                // Raised synchronously before the background work starts, so subscribers are
                // notified even if the sync is later skipped as offline.
                CategorySyncTriggered?.Invoke(reason ?? "categories");
            }
            catch
            {
                // Ignore.
            }

            _ = Task.Run(async () =>
            {
            try
            {
                // The network is re-probed only when it is reported offline and the hub is also
                // disconnected. A still-offline result returns early, and finally clears the busy
                // flag.
                if (!NetworkService.IsOnline() && !IsHubConnected)
                {
                    await NetworkService.RefreshAsync(CloudApiSettings.GetCloudBaseUrl(_settings)).ConfigureAwait(false);
                    if (!NetworkService.IsOnline()) return;
                }

                var catOnly = new CategoryIncrementalSyncService(_settings);
                await catOnly.SyncAsync(reason, CancellationToken.None).ConfigureAwait(false);
                ProductGroupSyncAlert.ShowBackground(
                    catOnly.LastMetrics?.MissingProductGroups,
                    catOnly.LastMetrics?.AmbiguousProductGroups);
                try
                {
                    _onCatalogRefreshed?.Invoke();
                }
                catch
                {
                    // ignore
                }

                RaiseCatalogDataRefreshed();
            }
            catch
            {
                // ignore category sync failures on realtime path
            }
            finally
            {
                // Pending category work is replayed first here, and pending product work only when
                // none exists. RunSyncSafe uses the opposite order.
                Interlocked.Exchange(ref _syncRunning, 0);
                if (Interlocked.Exchange(ref _categorySyncPending, 0) != 0)
                    RequestCategorySync("retry-pending");
                else if (Interlocked.Exchange(ref _syncPending, 0) != 0)
                    RequestSync("retry-pending", 200);
            }
            });
        }

        private void RunSyncSafe(string reason)
        {
            if (Interlocked.CompareExchange(ref _disposed, 0, 0) != 0) return;

            if (Interlocked.CompareExchange(ref _syncRunning, 1, 0) != 0)
            {
                Interlocked.Exchange(ref _syncPending, 1);
                SyncPerfLog.Write("[PRODUCT-REALTIME-SYNC]", "sync-skipped=busy reason=" + reason);
                return;
            }

            // Own echoes and category reasons leave skipInboundProducts set. In that case the task
            // below only logs, and none of the push or pull steps run.
            var isOwnEcho = IsOwnOutboundEcho(reason);
            var skipInboundProducts = isOwnEcho
                || (reason != null
                    && reason.IndexOf("signalr:categories", StringComparison.OrdinalIgnoreCase) >= 0);

            // Raised before the online check, so it fires even for syncs that end up skipped.
            try { SyncTriggered?.Invoke(reason ?? "sync"); } catch { }

            _ = Task.Run(async () =>
            {
            try
            {
                SyncPerfLog.Write("[PRODUCT-REALTIME-SYNC]", "sync-started reason=" + reason);
                if (!NetworkService.IsOnline() && !IsHubConnected)
                {
                    await NetworkService.RefreshAsync(CloudApiSettings.GetCloudBaseUrl(_settings)).ConfigureAwait(false);
                    if (!NetworkService.IsOnline())
                    {
                        SyncPerfLog.Write("[PRODUCT-REALTIME-SYNC]", "sync-skipped=offline");
                        return;
                    }
                }

                // Local pending categories and then products are pushed before the cloud pull.
                // Each push's failure is swallowed so the pull still runs.
                if (!skipInboundProducts)
                {
                    try
                    {
                        var catOut = new CategoryOutboundSyncService(_settings);
                        await catOut.SyncPendingCategoriesAsync().ConfigureAwait(false);
                    }
                    catch
                    {
                    }

                    try
                    {
                        var outbound = new ProductOutboundSyncService(_settings);
                        await outbound.SyncPendingProductsAsync().ConfigureAwait(false);
                    }
                    catch
                    {
                        // best-effort
                    }

                    var sync = new ProductCatalogSyncService(_settings);
                    // The reason reaching here is the last one that moved the debounce target. For
                    // example, if "hub-connected" replaced "startup" in the same batch, this value
                    // is false.
                    var isStartupSync = reason != null
                                        && (reason.IndexOf("startup", StringComparison.OrdinalIgnoreCase) >= 0
                                            || reason.IndexOf("initial", StringComparison.OrdinalIgnoreCase) >= 0);
                    var bootstrap = await sync.SyncFromCloudAsync(isStartupSync, CancellationToken.None).ConfigureAwait(false);
                    // On failure the UI callbacks and follow-ups are skipped and only the message
                    // is logged. The next poll or hub event retries.
                    if (bootstrap.Success)
                    {
                        ProductGroupSyncAlert.ShowBackground(
                            bootstrap.MissingProductGroups,
                            bootstrap.AmbiguousProductGroups);
                        SyncPerfLog.Write("[PRODUCT-REALTIME-SYNC]", "sync-completed ok products="
                                                                     + bootstrap.ProductCount.ToString(CultureInfo.InvariantCulture)
                                                                     + " cats="
                                                                     + bootstrap.CategoryCount.ToString(CultureInfo.InvariantCulture)
                                                                     + " reason=" + reason);
                        try
                        {
                            _onCatalogRefreshed?.Invoke();
                        }
                        catch
                        {
                            // ignore UI callback failures
                        }

                        RaiseCatalogDataRefreshed();
                        // A quick-menu follow-up is requested only after a successful product
                        // pull.
                        FastSaleMenuSyncState.RequestFollowUpAfterProducts(_settings);
                    }
                    else
                    {
                        SyncPerfLog.Write("[PRODUCT-REALTIME-SYNC]", "sync-failed reason=" + reason + " msg=" + bootstrap.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                SyncPerfLog.Write("[PRODUCT-REALTIME-SYNC]", "sync-exception " + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _syncRunning, 0);
                // Pending product work is replayed first, with a 200 ms debounce, and category
                // work only when no product request is waiting.
                if (Interlocked.Exchange(ref _syncPending, 0) != 0)
                    RequestSync("retry-pending", 200);
                else if (Interlocked.Exchange(ref _categorySyncPending, 0) != 0)
                    RequestCategorySync("retry-pending");
            }
            });
        }

        /// <summary>
        /// Instance events raised from timer threads before a product or category sync starts. The
        /// reason string is passed through.
        /// </summary>
        public event Action<string> SyncTriggered;
        public event Action<string> CategorySyncTriggered;
        public event Action<string> ShelfLabelSyncTriggered;
        /// <summary>
        /// Static counterpart of ShelfLabelSyncTriggered for listeners that hold no service
        /// instance.
        /// </summary>
        public static event Action<string> GlobalShelfLabelPendingChanged;
    }
}
