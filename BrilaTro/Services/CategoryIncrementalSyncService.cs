/*
 * Pulls category changes from the cloud since a stored cursor and turns each usable row into a
 * CategoryChangeDto. It passes those rows to ProductBootstrapService.ApplyCategoryChangesOnly,
 * then moves the "CategoriesLastSyncUtc" cursor to the newest updatedAt it received. Every exit
 * after the request logs a completion through SyncPerfLog, with success set to false for HTTP or
 * parse failures. The return value is the number of rows handed on, and it is 0 when settings are
 * missing, on failure, or when nothing changed. LastMetrics is reset at the start of each call.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using BrilaTro.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BrilaTro.Services
{
    /// <summary>
    /// Polls product categories only. Does not call product catalog sync or sale-status sync.
    /// </summary>
    public sealed class CategoryIncrementalSyncService
    {
        /// <summary>
        /// Epoch cursor used when no cursor is stored, so the first poll asks the server for every
        /// category.
        /// </summary>
        private const string FullSyncSinceIso = "1970-01-01T00:00:00Z";
        private readonly AppSettingsService _settings;

        /// <summary>
        /// A null argument falls back to a fresh AppSettingsService, so _settings is never null.
        /// </summary>
        public CategoryIncrementalSyncService(AppSettingsService settings = null)
        {
            _settings = settings ?? new AppSettingsService();
        }

        public bool CanSync =>
            PosBootstrapGuard.HasMinimumCloudCatalogSettings(_settings);
        /// <summary>
        /// Replaced with an empty instance at the start of every SyncAsync and filled only after
        /// rows are applied, so a failed or empty poll leaves empty metrics.
        /// </summary>
        internal CatalogPersistMetrics LastMetrics { get; private set; }

        public async Task<int> SyncAsync(string reason, CancellationToken cancellationToken = default)
        {
            LastMetrics = new CatalogPersistMetrics();
            if (!CanSync)
                return 0;

            // Written back only after a successful apply, so any failure before that makes the
            // next poll repeat the same window.
            var since = _settings.GetValue("CategoriesLastSyncUtc", null);
            if (string.IsNullOrWhiteSpace(since))
                since = FullSyncSinceIso;

            var sw = SyncPerfLog.StartTimer();
            SyncPerfLog.CatalogPullStarted("category-incremental", reason ?? "sync");
            var baseUrl = CloudApiSettings.GetCloudBaseUrl(_settings).TrimEnd('/');
            // The cursor is escaped because ISO timestamps contain ':' and may contain '+'.
            var url = baseUrl + "/api/pos-sync/product-categories/changes?since=" + Uri.EscapeDataString(since);

            using (var http = CloudHttpClientFactory.Create(TimeSpan.FromSeconds(60)))
            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                CloudApiSettings.ApplyAuthHeaders(req, _settings);
                using (var res = await http.SendAsync(req, cancellationToken).ConfigureAwait(false))
                {
                    var text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!res.IsSuccessStatusCode)
                    {
                        // Passes the status code, body and URL to the reset service, which decides
                        // whether the cloud connection must be reset; the cursor is left
                        // untouched.
                        CloudConnectionResetService.TryResetRevokedCloudConnection(_settings, (int)res.StatusCode, text, url);
                        SyncPerfLog.CatalogPullCompleted("category-incremental", sw.ElapsedMilliseconds, 0, 0, success: false);
                        return 0;
                    }

                    CategoryChangesEnvelope envelope;
                    // A parse failure or a missing data array counts as a failed pull; the
                    // envelope's success flag is not consulted.
                    if (!CloudApiJson.TryDeserialize(text, out envelope) || envelope?.Data == null)
                    {
                        SyncPerfLog.CatalogPullCompleted("category-incremental", sw.ElapsedMilliseconds, 0, 0, success: false);
                        return 0;
                    }

                    // An empty change list is still a successful pull, but the cursor stays where
                    // it was.
                    if (envelope.Data.Count == 0)
                    {
                        SyncPerfLog.CatalogPullCompleted("category-incremental", sw.ElapsedMilliseconds, CountGroups(), 0, success: true);
                        return 0;
                    }

                    // Drops null rows and rows with an empty Guid. The Id becomes the hyphenated
                    // "D" form. FiscalSectionNo falls back to YazarkasaKisimNo when it is null,
                    // and a default UpdatedAt is replaced by the current UTC time.
                    var rows = envelope.Data
                        .Where(r => r != null && r.Id != Guid.Empty)
                        .Select(r => new CategoryChangeDto
                        {
                            Id = r.Id.ToString("D"),
                            Name = r.Name ?? string.Empty,
                            IsActive = r.IsActive,
                            Code = r.Code,
                            FiscalSectionNo = ProductGroupLocalService.NormalizeFiscalSectionNo(r.FiscalSectionNo ?? r.YazarkasaKisimNo),
                            UpdatedAt = r.UpdatedAt == default
                                ? DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                                : r.UpdatedAt.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)
                        })
                        .ToList();

                    LastMetrics = new ProductBootstrapService().ApplyCategoryChangesOnly(rows);
                    // The cursor is the maximum of the received UpdatedAt values and is stored
                    // only when non-blank; applying the rows first means an exception in the apply
                    // step leaves the cursor unchanged.
                    var maxUpdated = SyncCursor.FromMax(envelope.Data.Select(r => r.UpdatedAt));
                    if (!string.IsNullOrWhiteSpace(maxUpdated))
                        _settings.Upsert("CategoriesLastSyncUtc", maxUpdated);

                    SyncPerfLog.CatalogPullCompleted("category-incremental", sw.ElapsedMilliseconds, CountGroups(), rows.Count, success: true);
                    // This counts mapped rows, not how many local records the apply step actually
                    // changed.
                    return rows.Count;
                }
            }
        }

        /// <summary>
        /// Counts active categories for the perf log, with a NULL IsActive treated as active; any
        /// error yields 0 so logging cannot break the sync.
        /// </summary>
        private static int CountGroups()
        {
            try
            {
                using (var conn = LocalDbContext.CreateOpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(1) FROM ProductGroups WHERE COALESCE(IsActive, 1) != 0;";
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }
            }
            catch
            {
                return 0;
            }
        }

        private sealed class CategoryChangesEnvelope
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("data")]
            public List<CategoryChangeApiRow> Data { get; set; }
        }

        /// <summary>
        /// Wire shape of one category change; both fiscal-section fields are read so that either
        /// name supplies the value.
        /// </summary>
        private sealed class CategoryChangeApiRow
        {
            [JsonProperty("id")]
            public Guid Id { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("isActive")]
            public bool IsActive { get; set; }

            [JsonProperty("updatedAt")]
            public DateTime UpdatedAt { get; set; }

            [JsonProperty("code")]
            public string Code { get; set; }

            [JsonProperty("fiscalSectionNo")]
            public int? FiscalSectionNo { get; set; }

            [JsonProperty("yazarkasaKisimNo")]
            public int? YazarkasaKisimNo { get; set; }
        }
    }
}
