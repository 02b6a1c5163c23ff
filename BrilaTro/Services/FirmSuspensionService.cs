/*
 * Decides whether the firm is suspended and keeps an in-memory flag, the persisted setting and the
 * lock form in step. Answers come from three places: the polled firm-status endpoint (with a
 * fallback probe on 404), 403 bodies passed in through NotifySuspendedFromApi, and the value
 * stored at Initialize. Every route that changes the state goes through SetSuspendedState, which
 * updates the flag under SyncLock, writes it to settings, raises StatusChanged on a real change
 * and shows or hides the lock. Initialize should run before StartMonitoring or any check, so that
 * _settings and the stored flag are loaded; otherwise calls fall back to a fresh
 * AppSettingsService.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BrilaTro.Forms;

namespace BrilaTro.Services
{
    /// <summary>
    /// Firma aktif durum kilidi — polling, 403 algılama ve cloud firma-status kontrolü.
    /// Firma pasifken SADECE FirmSuspendedLockForm açılır.
    /// </summary>
    public static class FirmSuspensionService
    {
        public const string SuspendedMessage = "Uygulamanız kilitlenmiştir. Lütfen yetkili ile görüşün.";

        /// <summary>
        /// Raised only when the flag actually flips, carrying the new value; it may fire on a timer
        /// or pool thread, and exceptions thrown by handlers are swallowed.
        /// </summary>
        public static event Action<bool> StatusChanged;

        /// <summary>
        /// Used when callers pass no settings; set by Initialize and replaced by StartMonitoring
        /// when it receives a non-null instance.
        /// </summary>
        private static AppSettingsService _settings;
        private static Timer _monitorTimer;
        private static readonly object SyncLock = new object();
        /// <summary>
        /// 0 when idle and 1 while a poll runs; it is swapped atomically so overlapping timer ticks
        /// are skipped instead of stacking requests.
        /// </summary>
        private static int _pollBusy;

        /// <summary>
        /// Guarded by SyncLock, as is _isMonitoring; SetSuspendedState compares and sets it inside
        /// the lock.
        /// </summary>
        private static bool _isSuspended;
        private static bool _isMonitoring;

        /// <summary>Kontrol süresi (varsayılan 30 sn).</summary>
        public static TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(30);

        public static bool IsSuspended
        {
            get { lock (SyncLock) return _isSuspended; }
            private set { lock (SyncLock) _isSuspended = value; }
        }

        /// <summary>403 yanıtı pasif firma mı? LICENSE_EXPIRED hariç.</summary>
        public static bool IsPassiveFirmResponse(int statusCode, string responseBody)
        {
            // Only a non-empty 403 can mean a passive firm; any other status, such as 401 or 500,
            // returns false at once.
            if (statusCode != 403 || string.IsNullOrWhiteSpace(responseBody))
                return false;
            // A licence-expiry body is not treated as a passive firm unless it also carries a
            // passive marker, so the result equals whether a passive marker is present.
            if (IsLicenseExpiryBody(responseBody) && !ContainsFirmPassiveMarker(responseBody))
                return false;
            return ContainsFirmPassiveMarker(responseBody);
        }

        public static bool IsLicenseExpiryBody(string responseBody)
        {
            if (string.IsNullOrWhiteSpace(responseBody))
                return false;
            // The search is a case-insensitive substring match, so a marker counts whether it
            // appears as an error code, as a Turkish message with or without diacritics, or as a
            // JSON flag with or without a space after the colon.
            return responseBody.IndexOf("LICENSE_EXPIRED", StringComparison.OrdinalIgnoreCase) >= 0
                || responseBody.IndexOf("süresi dolmuştur", StringComparison.OrdinalIgnoreCase) >= 0
                || responseBody.IndexOf("suresi dolmustur", StringComparison.OrdinalIgnoreCase) >= 0
                || responseBody.IndexOf("licenseExpired\":true", StringComparison.OrdinalIgnoreCase) >= 0
                || responseBody.IndexOf("\"licenseExpired\": true", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool ContainsFirmPassiveMarker(string responseBody)
        {
            // Any single marker is enough; the firm-not-found and tenant-blocked codes count the
            // same as an explicit passivation message.
            return responseBody.IndexOf("FIRMA_PASSIVE", StringComparison.OrdinalIgnoreCase) >= 0
                || responseBody.IndexOf("pasife alınmıştır", StringComparison.OrdinalIgnoreCase) >= 0
                || responseBody.IndexOf("pasife alinmistir", StringComparison.OrdinalIgnoreCase) >= 0
                || responseBody.IndexOf("AUTH_FIRMA_NOT_FOUND", StringComparison.OrdinalIgnoreCase) >= 0
                || responseBody.IndexOf("Aktif firma bulunamadi", StringComparison.OrdinalIgnoreCase) >= 0
                || responseBody.IndexOf("Aktif firma bulunamadı", StringComparison.OrdinalIgnoreCase) >= 0
                || responseBody.IndexOf("TENANT_BLOCKED", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static void Initialize(AppSettingsService settings)
        {
            _settings = settings ?? new AppSettingsService();
            // Restores the last persisted state without raising StatusChanged or showing the lock;
            // the lock appears only once SetSuspendedState runs.
            IsSuspended = _settings.GetBool("FirmSuspended", false);
        }

        /// <summary>
        /// GET /api/pos-sync/firm-status — isActive / licenseExpired.
        /// 404 fallback: live POS endpoint + 403 passive body.
        /// </summary>
        public static async Task<FirmStatusCheckResult> CheckFirmStatusOnlineAsync(AppSettingsService settings = null, CancellationToken cancellationToken = default)
        {
            // Explicit settings win, then those from Initialize, then a fresh instance.
            var cfg = settings ?? _settings ?? new AppSettingsService();
            // Missing cloud configuration returns NotConfigured without sending a request and
            // leaves the suspended state untouched.
            if (!PosBootstrapGuard.HasMinimumCloudCatalogSettings(cfg))
                return FirmStatusCheckResult.NotConfigured;

            var baseUrl = CloudApiSettings.GetCloudBaseUrl(cfg);
            if (string.IsNullOrWhiteSpace(baseUrl))
                return FirmStatusCheckResult.NotConfigured;

            var url = baseUrl.TrimEnd('/') + "/api/pos-sync/firm-status";
            try
            {
                // The client has a ten-second timeout; a timeout or cancellation throws and ends
                // in the catch below as Offline.
                using (var http = CloudHttpClientFactory.Create(TimeSpan.FromSeconds(10)))
                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    CloudApiSettings.ApplyAuthHeaders(req, cfg);
                    using (var resp = await http.SendAsync(req, cancellationToken).ConfigureAwait(false))
                    {
                        var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var code = (int)resp.StatusCode;
                        FirmStatusResponse typed;
                        // The branches below run only for a 2xx response that parses. A 2xx whose
                        // body fails to parse, or whose fields match none of the three branches
                        // (for example IsActive null and Status null), falls through to the
                        // status-code checks and ends as Offline.
                        if (resp.IsSuccessStatusCode &&
                            CloudApiJson.TryDeserialize<FirmStatusResponse>(body, out typed) &&
                            typed != null)
                        {
                            // Licence expiry is kept apart from passivation. Unless IsActive is
                            // explicitly false, an expired licence reports Active and clears
                            // suspension, so this branch must stay ahead of the Passive check.
                            // Example: IsActive null with LicenseExpired true gives Active.
                            if (typed.IsActive != false && (typed.LicenseExpired == true || IsLicenseExpiryBody(body)))
                            {
                                SetSuspendedState(false, cfg);
                                return FirmStatusCheckResult.Active;
                            }
                            // Either an explicit false or a Status of "Passive" suspends. For
                            // example, IsActive null with Status "passive" gives Passive, because
                            // the comparison ignores case.
                            if (typed.IsActive == false || string.Equals(typed.Status, "Passive", StringComparison.OrdinalIgnoreCase))
                            {
                                SetSuspendedState(true, cfg);
                                return FirmStatusCheckResult.Passive;
                            }
                            if (typed.IsActive == true || string.Equals(typed.Status, "Active", StringComparison.OrdinalIgnoreCase))
                            {
                                SetSuspendedState(false, cfg);
                                return FirmStatusCheckResult.Active;
                            }
                        }

                        // A 403 without a passive marker means the credentials were rejected; the
                        // state is left unchanged and AuthFailed is returned.
                        if (code == 403)
                        {
                            if (IsPassiveFirmResponse(403, body))
                            {
                                SetSuspendedState(true, cfg);
                                return FirmStatusCheckResult.Passive;
                            }
                            return FirmStatusCheckResult.AuthFailed;
                        }

                        // A 404 means there is no firm-status route, so another endpoint is probed
                        // with the same HttpClient while it is still inside its using block.
                        if (code == 404)
                            return await ProbeLiveAccountEndpointAsync(http, baseUrl, cfg, cancellationToken).ConfigureAwait(false);

                        return FirmStatusCheckResult.Offline;
                    }
                }
            }
            catch (Exception)
            {
                // Network errors, exceptions and cancellation all collapse to Offline, and the
                // stored state is not changed.
                return FirmStatusCheckResult.Offline;
            }
        }

        /// <summary>Firma-status yoksa: canlı POS endpoint yoklaması.</summary>
        private static async Task<FirmStatusCheckResult> ProbeLiveAccountEndpointAsync(
            HttpClient http,
            string baseUrl,
            AppSettingsService cfg,
            CancellationToken cancellationToken)
        {
            try
            {
                // The since value reaches back to the earliest timestamp. Only reachability and
                // authorisation matter here; the body is read just for the 403 marker check.
                var url = baseUrl.TrimEnd('/') + "/api/pos-sync/pos-accounts/changes?since=1970-01-01T00:00:00Z";
                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    CloudApiSettings.ApplyAuthHeaders(req, cfg);
                    using (var resp = await http.SendAsync(req, cancellationToken).ConfigureAwait(false))
                    {
                        var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var code = (int)resp.StatusCode;

                        // Any 2xx proves the firm can still use the API, so suspension is cleared.
                        if (resp.IsSuccessStatusCode)
                        {
                            SetSuspendedState(false, cfg);
                            return FirmStatusCheckResult.Active;
                        }
                        if (code == 403 && IsPassiveFirmResponse(403, body))
                        {
                            SetSuspendedState(true, cfg);
                            return FirmStatusCheckResult.Passive;
                        }
                        // Other failures, including a 403 without passive markers, are reported as
                        // Offline rather than AuthFailed on this route.
                        return FirmStatusCheckResult.Offline;
                    }
                }
            }
            catch
            {
                return FirmStatusCheckResult.Offline;
            }
        }

        public static void SetSuspendedState(bool suspended, AppSettingsService settings = null)
        {
            var cfg = settings ?? _settings ?? new AppSettingsService();
            var changed = false;

            lock (SyncLock)
            {
                // The flag is compared and set under the lock, so when the timer and an API
                // notification race, only one of them sees the transition and raises the event.
                if (_isSuspended != suspended)
                {
                    _isSuspended = suspended;
                    changed = true;
                }
            }

            try
            {
                // The flag is written on every call, changed or not, so the UTC last-checked
                // timestamp (round-trip format) always advances. Write failures are ignored, so
                // the in-memory state still takes effect.
                cfg.Upsert("FirmSuspended", suspended ? "true" : "false");
                cfg.Upsert("FirmSuspendedLastCheckedUtc", DateTime.UtcNow.ToString("o"));
            }
            catch (Exception)
            {
            }

            if (changed)
            {
                try { StatusChanged?.Invoke(suspended); } catch { }

                if (suspended)
                {
                    // The lock is shown from a pool thread, so the caller is not blocked while
                    // MainForm is polled every 500 ms for a sale in progress. After the twentieth
                    // wait the lock is shown even if the sale is still running.
                    Task.Run(async () =>
                    {
                        // Devam eden bir satış varsa yarım bırakmamak için kilidi geciktir
                        for (int waitCount = 0; waitCount < 20; waitCount++) // en fazla 10 saniye bekle
                        {
                            var mf = MainForm.Current;
                            if (mf == null || !mf.IsSaleInProgress) break;
                            await Task.Delay(500).ConfigureAwait(false);
                        }

                        FirmSuspendedLockForm.ShowLock();
                    });
                }
                else
                {
                    FirmSuspendedLockForm.HideLock();
                }
            }
            else if (suspended && !FirmSuspendedLockForm.IsLockActive)
            {
                FirmSuspendedLockForm.ShowLock();
            }
        }

        public static void StartMonitoring(AppSettingsService settings = null)
        {
            lock (SyncLock)
            {
                // Calls after the first are ignored, including any settings they pass.
                if (_isMonitoring)
                    return;
                if (settings != null)
                    _settings = settings;
                _isMonitoring = true;
                // A due time of zero runs the first check immediately. The period is read from
                // PollInterval at this moment, so later changes to PollInterval do not affect a
                // running timer.
                _monitorTimer = new Timer(OnMonitorTick, null, TimeSpan.Zero, PollInterval);
            }
        }

        /// <summary>
        /// Declared async void because Timer callbacks return void; exceptions are caught inside so
        /// that none escape to the thread pool.
        /// </summary>
        private static async void OnMonitorTick(object state)
        {
            if (Interlocked.CompareExchange(ref _pollBusy, 1, 0) != 0)
                return;
            try
            {
                await CheckFirmStatusOnlineAsync(_settings).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
            finally
            {
                // Reset in finally so that a failed poll never blocks later ticks.
                Interlocked.Exchange(ref _pollBusy, 0);
            }
        }

        /// <summary>
        /// Lets other API callers report a failed response. Only a 403 with passive markers
        /// suspends, and this method never clears suspension.
        /// </summary>
        public static void NotifySuspendedFromApi(string responseBody, int httpStatusCode)
        {
            if (IsPassiveFirmResponse(httpStatusCode, responseBody))
                SetSuspendedState(true, _settings);
        }

        /// <summary>api/pos-sync/firm-status yanıtı.</summary>
        private sealed class FirmStatusResponse
        {
            public bool Success { get; set; }
            public int FirmaId { get; set; }
            public int TenantId { get; set; }
            /// <summary>
            /// Nullable so that a missing field can be told apart from false; the checks above
            /// compare explicitly against true and false.
            /// </summary>
            public bool? IsActive { get; set; }
            public bool? LicenseExpired { get; set; }
            public string Status { get; set; }
            public string Message { get; set; }
        }
    }
}
