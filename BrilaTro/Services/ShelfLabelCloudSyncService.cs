/*
 * Fetches price-changed shelf labels from a cloud POS API and reports back which ones were
 * printed. A local queue lets print confirmations survive lost connectivity. Every network request
 * first builds an AuthConfig from app settings, and nothing is sent when it is incomplete.
 * Non-success status, bad JSON and exceptions become error tuples or log entries instead of being
 * thrown. ConfirmPrintedAsync writes IDs to the local PendingShelfLabelConfirmations table before
 * posting and deletes them only after a successful response, and FlushOfflineQueueAsync resends
 * whatever is left.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json;
using BrilaTro.Data;

namespace BrilaTro.Services
{
    /// <summary>
    /// Row model for one pending label as it arrives in the pending endpoint's JSON. It adds
    /// display-ready text properties, most of them formatted with Turkish culture.
    /// </summary>
    public sealed class CloudPendingShelfLabel
    {
        /// <summary>
        /// Turkish culture gives comma decimals and dot group separators in the formatted
        /// properties below.
        /// </summary>
        private static readonly CultureInfo TrCulture = CultureInfo.GetCultureInfo("tr-TR");

        public Guid AlertId { get; set; }
        public Guid ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string ProductCode { get; set; } = string.Empty;
        public int PriceField { get; set; }
        public decimal OldPrice { get; set; }
        public decimal NewPrice { get; set; }
        public int PriceVersion { get; set; }
        public DateTime ChangedAt { get; set; }
        /// <summary>
        /// This default stays in place when the JSON carries no status field.
        /// </summary>
        public string Status { get; set; } = "Etiket Bekliyor";
        public bool IsSelected { get; set; }

        /// <summary>
        /// Positive for increases and negative for decreases. For example, 10.00 → 12.50 gives
        /// 2.50.
        /// </summary>
        public decimal PriceDifference => NewPrice - OldPrice;
        public string PriceDifferencePercent
        {
            get
            {
                // This branch avoids dividing by zero. With no positive old price, any positive
                // new price shows as +%100 and anything else as %0.
                if (OldPrice <= 0)
                {
                    return NewPrice > 0 ? "+%100" : "%0";
                }

                // Relative change in percent with one decimal. For example, 10 → 12 gives 20,
                // shown as "+20,0%". 12 → 10 gives -16.67, shown as "-16,7%", with the minus
                // supplied by ToString.
                decimal diff = ((NewPrice - OldPrice) / OldPrice) * 100m;
                return (diff > 0 ? "+" : "") + diff.ToString("F1", TrCulture) + "%";
            }
        }
        /// <summary>
        /// N2 in tr-TR renders 1234.5 as 1.234,50, followed by the lira sign.
        /// </summary>
        public string FormattedOldPrice => OldPrice.ToString("N2", TrCulture) + " ₺";
        public string FormattedNewPrice => NewPrice.ToString("N2", TrCulture) + " ₺";
        /// <summary>
        /// Only positive differences get an explicit plus, because negatives already carry their
        /// minus.
        /// </summary>
        public string FormattedDifference => (PriceDifference > 0 ? "+" : "") + PriceDifference.ToString("N2", TrCulture) + " ₺";
        /// <summary>
        /// This date text uses the current thread culture, not TrCulture.
        /// </summary>
        public string FormattedChangedAt => ChangedAt.ToString("dd.MM.yyyy HH:mm");
    }

    /// <summary>
    /// Client for the shelf-label endpoints. It holds only settings, so each call re-reads
    /// credentials and creates its own HTTP client and request.
    /// </summary>
    public sealed class ShelfLabelCloudSyncService
    {
        private readonly AppSettingsService _settings;
        /// <summary>
        /// Process-wide 0/1 flag shared by all instances, so the offline table creation is
        /// attempted at most once per process.
        /// </summary>
        private static int _schemaInitialized;

        public ShelfLabelCloudSyncService(AppSettingsService settings = null)
        {
            // Without injected settings, a fresh AppSettingsService is used.
            _settings = settings ?? new AppSettingsService();
            EnsureOfflineTable();
        }

        private void EnsureOfflineTable()
        {
            // The flag flips to 1 before the attempt. Only the first caller runs the CREATE, and
            // later callers return at once whatever the outcome was.
            if (Interlocked.CompareExchange(ref _schemaInitialized, 1, 0) != 0)
            {
                return;
            }

            try
            {
                using (var conn = LocalDbContext.CreateOpenConnection())
                {
                    // AlertId is the primary key, so each alert is queued at most once. FirmaId
                    // and TenantId scope the rows, so a flush only resends the current account's
                    // rows. CreatedAtUtc holds ISO 8601 text.
                    const string sql = @"
CREATE TABLE IF NOT EXISTS PendingShelfLabelConfirmations (
    AlertId TEXT NOT NULL PRIMARY KEY,
    FirmaId TEXT NOT NULL,
    TenantId TEXT NOT NULL,
    CreatedAtUtc TEXT NOT NULL
);";
                    conn.Execute(sql);
                }
            }
            catch (Exception ex)
            {
                // Failure is only logged, so construction does not throw from here. Later queue
                // reads and writes would then fail inside their own catch blocks.
                SyncPerfLog.Write("[SHELF-LABEL-CLOUD]", "EnsureOfflineTable error: " + ex.Message);
            }
        }

        /// <summary>
        /// Fiyatı değişmiş bekleyen etiketleri bulut API'sinden sessizce çeker.
        /// </summary>
        public async Task<(bool Success, List<CloudPendingShelfLabel> Items, int Total, string Error)> GetPendingAsync(
            string query = null,
            int page = 1,
            int pageSize = 100,
            CancellationToken cancellationToken = default)
        {
            // A missing key, tenant or firm ID ends the call with the config's error text, and no
            // request is made.
            AuthConfig cfg = GetAuthConfig();
            if (!cfg.IsValid)
            {
                return (false, new List<CloudPendingShelfLabel>(), 0, cfg.Error);
            }

            // The trimmed query is percent-escaped, and a null or blank query yields an empty
            // query= parameter. page and pageSize are sent unchanged.
            string q = string.IsNullOrWhiteSpace(query) ? "" : Uri.EscapeDataString(query.Trim());
            string url = $"{cfg.BaseUrl}/api/pos/shelf-labels/pending?query={q}&page={page}&pageSize={pageSize}";

            try
            {
                // 15 seconds is passed to the client factory. The client, request and response are
                // all disposed when the call ends.
                using (var http = CloudHttpClientFactory.Create(TimeSpan.FromSeconds(15)))
                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    ApplyHeaders(req, cfg);
                    using (HttpResponseMessage res = await http.SendAsync(req, cancellationToken).ConfigureAwait(false))
                    {
                        // The body is read before the status check but is only used on success.
                        string json = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!res.IsSuccessStatusCode)
                        {
                            return (false, new List<CloudPendingShelfLabel>(), 0, $"Sunucu hatası: {(int)res.StatusCode}");
                        }

                        PendingResponseDto parsed;
                        // Unparsable JSON, a null result and Success=false from the server all
                        // yield the same invalid-response error.
                        if (!CloudApiJson.TryDeserialize(json, out parsed) || parsed == null || !parsed.Success)
                        {
                            return (false, new List<CloudPendingShelfLabel>(), 0, "Geçersiz sunucu yanıtı.");
                        }

                        // A successful reply with no data array becomes an empty list. Total comes
                        // straight from the server, not from the list length.
                        List<CloudPendingShelfLabel> list = parsed.Data ?? new List<CloudPendingShelfLabel>();
                        return (true, list, parsed.Total, string.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                // Network failures, timeouts and cancellation all land here. They come back as a
                // connection error with the exception message instead of being thrown.
                return (false, new List<CloudPendingShelfLabel>(), 0, "Bağlantı hatası: " + ex.Message);
            }
        }

        /// <summary>
        /// Anlık bekleyen "Etiket Bekliyor" fiyat sayısını döndürür
        /// (Bildirimler rozeti için).
        /// </summary>
        public async Task<(bool Success, int Count, string Error)> GetPendingCountAsync(CancellationToken cancellationToken = default)
        {
            AuthConfig cfg = GetAuthConfig();
            if (!cfg.IsValid)
            {
                return (false, 0, cfg.Error);
            }

            // This call passes a 10-second value to the client factory instead of the 15 used
            // elsewhere.
            string url = $"{cfg.BaseUrl}/api/pos/shelf-labels/pending-count";
            try
            {
                using (var http = CloudHttpClientFactory.Create(TimeSpan.FromSeconds(10)))
                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    ApplyHeaders(req, cfg);
                    using (HttpResponseMessage res = await http.SendAsync(req, cancellationToken).ConfigureAwait(false))
                    {
                        string json = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!res.IsSuccessStatusCode)
                        {
                            return (false, 0, $"Sunucu hatası: {(int)res.StatusCode}");
                        }

                        PendingCountResponseDto parsed;
                        if (!CloudApiJson.TryDeserialize(json, out parsed) || parsed == null || !parsed.Success)
                        {
                            return (false, 0, "Geçersiz sunucu yanıtı.");
                        }

                        // A successful reply without a data object counts as zero pending labels.
                        return (true, parsed.Data?.Count ?? 0, string.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                return (false, 0, "Bağlantı hatası: " + ex.Message);
            }
        }

        /// <summary>
        /// Yazdırılan ID'lerini "Yazdırıldı" olarak onaylar. Bağlantı yoksa yerel kuyruğa kaydeder.
        /// </summary>
        public async Task<(bool Success, int ConfirmedCount, int RemainingCount, string Error)> ConfirmPrintedAsync(
            IReadOnlyList<Guid> alertIds,
            CancellationToken cancellationToken = default)
        {
            // Null or empty input is a successful no-op: no settings are read and nothing is
            // queued.
            if (alertIds == null || alertIds.Count == 0)
            {
                return (true, 0, 0, string.Empty);
            }

            // Empty GUIDs are dropped and duplicates removed. For example, [A, A, Empty, B]
            // becomes [A, B].
            var validIds = alertIds.Where(x => x != Guid.Empty).Distinct().ToList();
            if (validIds.Count == 0)
            {
                return (true, 0, 0, string.Empty);
            }

            AuthConfig cfg = GetAuthConfig();
            // IDs are queued before the config check and before sending, so the confirmation
            // survives a missing config, a failed request or a crash. Null firm or tenant IDs are
            // stored as empty text.
            QueueOfflineConfirmations(validIds, cfg.FirmaId, cfg.TenantId);

            // With incomplete settings the IDs stay queued but are reported as not sent, with
            // ConfirmedCount 0.
            if (!cfg.IsValid)
            {
                return (false, 0, 0, "Bulut bağlantı ayarları eksik. Onay yerel kuyruğa alındı.");
            }

            string url = $"{cfg.BaseUrl}/api/pos/shelf-labels/confirm";
            // The body has the shape {"alertIds": [...]}, and Json.NET serialises the GUIDs.
            string body = JsonConvert.SerializeObject(new { alertIds = validIds });

            try
            {
                using (var http = CloudHttpClientFactory.Create(TimeSpan.FromSeconds(15)))
                using (var req = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    ApplyHeaders(req, cfg);
                    req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                    using (var res = await http.SendAsync(req, cancellationToken).ConfigureAwait(false))
                    {
                        string json = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!res.IsSuccessStatusCode)
                        {
                            // A non-success status leaves the queued rows in place for a later
                            // FlushOfflineQueueAsync.
                            return (false, 0, 0, $"Bulut onay sunucu hatası ({(int)res.StatusCode}). Yerel kuyrukta saklandı.");
                        }

                        // Rows are removed only after the server accepted the batch. A crash
                        // before this point at worst leaves rows that a later flush sends again.
                        RemoveOfflineConfirmations(validIds);

                        // Boşta kalan eski kayıtları da buluta yolla
                        _ = Task.Run(() => FlushOfflineQueueAsync(CancellationToken.None));

                        ConfirmResponseDto parsed;
                        // Only the presence of Data is checked here, not Success. When Data is
                        // present, the server's counts and message are passed through.
                        if (CloudApiJson.TryDeserialize(json, out parsed) && parsed?.Data != null)
                        {
                            return (true, parsed.Data.ConfirmedCount, parsed.Data.RemainingCount, parsed.Message ?? string.Empty);
                        }

                        // Fallback when the body yields no data: every sent ID is reported as
                        // confirmed with none remaining, e.g. 2 for [A, B].
                        return (true, validIds.Count, 0, "Yazdırıldı olarak güncellendi.");
                    }
                }
            }
            catch (Exception ex)
            {
                // The IDs were queued before sending, so this branch only writes a log entry.
                SyncPerfLog.Write("[SHELF-LABEL-CLOUD]", "ConfirmPrintedAsync network exception: " + ex.Message);
                return (false, 0, 0, "Buluta erişilemedi. Onay yerel kuyrukta saklandı ve bağlantı kurulunca otomatik iletilecek.");
            }
        }

        /// <summary>
        /// Ağ geri geldiğinde yerel kuyruktaki eski onayları buluta yolla.
        /// Sessizce çalışır; hatalar yalnızca loglanır.
        /// </summary>
        public async Task FlushOfflineQueueAsync(CancellationToken cancellationToken = default)
        {
            // Without complete settings nothing is sent, and the queue is left untouched.
            AuthConfig cfg = GetAuthConfig();
            if (!cfg.IsValid)
            {
                return;
            }

            List<Guid> pendingIds;
            try
            {
                using (var conn = LocalDbContext.CreateOpenConnection())
                {
                    // Reads at most 200 IDs that belong to the current firm and tenant. Rows
                    // queued under other or empty IDs are not picked up, and any rows beyond 200
                    // wait for later calls.
                    IEnumerable<string> rows = conn.Query<string>(
                        @"
SELECT AlertId FROM PendingShelfLabelConfirmations
WHERE FirmaId = @firmaId AND TenantId = @tenantId
LIMIT 200",
                        new { firmaId = cfg.FirmaId, tenantId = cfg.TenantId });
                    // Text that doesn't parse as a GUID is left out of the batch but stays in the
                    // table.
                    pendingIds = rows.Select(s => { Guid g; return Guid.TryParse(s, out g) ? g : Guid.Empty; })
                                     .Where(g => g != Guid.Empty)
                                     .ToList();
                }
            }
            catch
            {
                // Any database error ends the flush quietly.
                return;
            }

            if (pendingIds.Count == 0)
            {
                return;
            }

            string url = $"{cfg.BaseUrl}/api/pos/shelf-labels/confirm";
            string body = JsonConvert.SerializeObject(new { alertIds = pendingIds });

            try
            {
                using (var http = CloudHttpClientFactory.Create(TimeSpan.FromSeconds(15)))
                using (var req = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    ApplyHeaders(req, cfg);
                    req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                    using (var res = await http.SendAsync(req, cancellationToken).ConfigureAwait(false))
                    {
                        // Only a success status removes the batch, and the response body is not
                        // read. A failed status leaves the rows for the next flush and writes no
                        // log entry.
                        if (res.IsSuccessStatusCode)
                        {
                            RemoveOfflineConfirmations(pendingIds);
                            SyncPerfLog.Write("[SHELF-LABEL-CLOUD]", $"FlushOfflineQueueAsync ok count={pendingIds.Count}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including cancellation, are logged and not rethrown.
                SyncPerfLog.Write("[SHELF-LABEL-CLOUD]", "FlushOfflineQueueAsync error: " + ex.Message);
            }
        }

        /// <summary>
        /// All inserts run in one transaction, so after an error none of the batch is committed.
        /// The error is only logged.
        /// </summary>
        private void QueueOfflineConfirmations(IEnumerable<Guid> alertIds, string firmaId, string tenantId)
        {
            try
            {
                using (var conn = LocalDbContext.CreateOpenConnection())
                using (var tx = conn.BeginTransaction())
                {
                    foreach (Guid id in alertIds)
                    {
                        // OR IGNORE keeps the first row for an AlertId that is already queued,
                        // including its original firm, tenant and timestamp.
                        const string insertSql = @"
INSERT OR IGNORE INTO PendingShelfLabelConfirmations (AlertId, FirmaId, TenantId, CreatedAtUtc)
VALUES (@id, @firmaId, @tenantId, @now)";
                        // ToString("D") stores the hyphenated form, the same form
                        // RemoveOfflineConfirmations matches on. The timestamp is UTC in
                        // round-trip "o" format.
                        conn.Execute(insertSql, new
                        {
                            id = id.ToString("D"),
                            firmaId = firmaId ?? string.Empty,
                            tenantId = tenantId ?? string.Empty,
                            now = DateTime.UtcNow.ToString("o")
                        }, tx);
                    }

                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                SyncPerfLog.Write("[SHELF-LABEL-CLOUD]", "QueueOfflineConfirmations error: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes by AlertId alone, regardless of firm or tenant, in one transaction. Any failure
        /// is ignored, and the rows stay queued.
        /// </summary>
        private void RemoveOfflineConfirmations(IEnumerable<Guid> alertIds)
        {
            try
            {
                using (var conn = LocalDbContext.CreateOpenConnection())
                using (var tx = conn.BeginTransaction())
                {
                    foreach (Guid id in alertIds)
                    {
                        const string delSql = @"DELETE FROM PendingShelfLabelConfirmations WHERE AlertId = @id";
                        conn.Execute(delSql, new { id = id.ToString("D") }, tx);
                    }

                    tx.Commit();
                }
            }
            catch
            {
                /* yok saymaca */
            }
        }

        /// <summary>
        /// TryAddWithoutValidation adds the values as given, without header format checks. The
        /// device header is sent only when a device code is set.
        /// </summary>
        private static void ApplyHeaders(HttpRequestMessage req, AuthConfig cfg)
        {
            req.Headers.TryAddWithoutValidation("X-Api-Key", cfg.ApiKey);
            req.Headers.TryAddWithoutValidation("X-Tenant-Id", cfg.TenantId);
            req.Headers.TryAddWithoutValidation("X-Firma-Id", cfg.FirmaId);
            if (!string.IsNullOrWhiteSpace(cfg.DeviceCode))
            {
                req.Headers.TryAddWithoutValidation("X-Pos-Device", cfg.DeviceCode);
            }
        }

        private AuthConfig GetAuthConfig()
        {
            // A blank configured URL falls back to a built-in default. Trailing slashes are
            // trimmed so that appending "/api/..." does not produce a double slash.
            string baseUrl = CloudApiSettings.GetCloudBaseUrl(_settings);
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                baseUrl = "https://api.shelfcloud.example";
            }

            baseUrl = baseUrl.TrimEnd('/');
            string apiKey = CloudApiSettings.GetApiKey(_settings);
            string tenantId = CloudApiSettings.GetTenantId(_settings);
            string firmaId = CloudApiSettings.GetFirmaId(_settings);
            string deviceCode = CloudApiSettings.GetDeviceCode(_settings);

            string err = null;
            // Values are checked in this order, so only the first missing one is reported. For
            // example, a missing key hides a missing tenant ID.
            if (string.IsNullOrWhiteSpace(apiKey)) err = "API anahtarı eksik.";
            else if (string.IsNullOrWhiteSpace(tenantId)) err = "Tenant ID eksik.";
            else if (string.IsNullOrWhiteSpace(firmaId)) err = "Firma ID eksik.";

            // DeviceCode is optional and never affects IsValid.
            return new AuthConfig
            {
                BaseUrl = baseUrl,
                ApiKey = apiKey,
                TenantId = tenantId,
                FirmaId = firmaId,
                DeviceCode = deviceCode,
                IsValid = string.IsNullOrWhiteSpace(err),
                Error = err
            };
        }

        /// <summary>
        /// Snapshot of the base URL and credentials for a single call, rebuilt by GetAuthConfig
        /// every time.
        /// </summary>
        private sealed class AuthConfig
        {
            public string BaseUrl { get; set; } = "";
            public string ApiKey { get; set; } = "";
            public string TenantId { get; set; } = "";
            public string FirmaId { get; set; } = "";
            public string DeviceCode { get; set; } = "";
            public bool IsValid { get; set; }
            public string Error { get; set; }
        }

        /// <summary>
        /// Mirrors the pending endpoint's JSON. Page and PageSize are deserialised but not read
        /// here.
        /// </summary>
        private sealed class PendingResponseDto
        {
            public bool Success { get; set; }
            public List<CloudPendingShelfLabel> Data { get; set; }
            public int Total { get; set; }
            public int Page { get; set; }
            public int PageSize { get; set; }
        }

        /// <summary>
        /// The count endpoint wraps the number inside a data object.
        /// </summary>
        private sealed class PendingCountResponseDto
        {
            public bool Success { get; set; }
            public PendingCountData Data { get; set; }
        }

        private sealed class PendingCountData
        {
            public int Count { get; set; }
        }

        /// <summary>
        /// Confirm response. ConfirmPrintedAsync reads Data and Message but not Success.
        /// </summary>
        private sealed class ConfirmResponseDto
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public ConfirmData Data { get; set; }
        }

        private sealed class ConfirmData
        {
            public int ConfirmedCount { get; set; }
            public int RemainingCount { get; set; }
        }
    }
}
