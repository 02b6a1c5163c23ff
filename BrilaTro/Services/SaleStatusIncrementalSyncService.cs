/*
 * Polls the cloud for sale changes since the "SalesStatusLastSyncUtc" cursor. Each change is
 * turned into a Completed or Deleted status and written to the matching LocalSales rows in SQLite.
 * The cursor then advances to the newest updatedAt received. The poll runs only when sync is
 * enabled, the base URL is valid and an API key is set; otherwise it returns 0. The result is the
 * number of local rows actually changed.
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
    /// Lightweight sale-status polling (Completed / Deleted). Separate from product incremental and deferred full catalog sync.
    /// </summary>
    public sealed class SaleStatusIncrementalSyncService
    {
        /// <summary>
        /// Values written to LocalSales.Status: Deleted when the cloud row has isDeleted set,
        /// Completed otherwise.
        /// </summary>
        public const string StatusCompleted = "Completed";
        public const string StatusDeleted = "Deleted";

        private const string FullSyncSinceIso = "1970-01-01T00:00:00Z";
        private readonly AppSettingsService _settings;

        public SaleStatusIncrementalSyncService(AppSettingsService settings = null)
        {
            _settings = settings ?? new AppSettingsService();
        }

        public async Task<int> SyncAsync(CancellationToken cancellationToken = default)
        {
            // A missing PosSyncEnabled setting counts as enabled.
            if (!_settings.GetBool("PosSyncEnabled", true))
                return 0;

            if (!CloudApiSettings.HasValidCloudBaseUrl(_settings))
                return 0;

            if (string.IsNullOrWhiteSpace(CloudApiSettings.GetApiKey(_settings)))
                return 0;

            // A trimmed blank cursor falls back to the epoch, which requests the full change
            // history.
            var since = (_settings.GetValue("SalesStatusLastSyncUtc", null) ?? string.Empty).Trim();
            if (since.Length == 0)
                since = FullSyncSinceIso;

            var baseUrl = CloudApiSettings.GetCloudBaseUrl(_settings).TrimEnd('/');
            var url = baseUrl + "/api/pos-sync/sales/changes?since=" + Uri.EscapeDataString(since);
            using (var http = CloudHttpClientFactory.Create(TimeSpan.FromSeconds(45)))
            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                CloudApiSettings.ApplyAuthHeaders(req, _settings);
                using (var res = await http.SendAsync(req, cancellationToken).ConfigureAwait(false))
                {
                    var text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!res.IsSuccessStatusCode)
                    {
                        // The body is logged truncated to 200 characters on one line; the cursor
                        // is not moved, so the next poll retries the same window.
                        SaleSyncLog.Sync("sale-status HTTP " + (int)res.StatusCode + " body=" + Truncate(text, 200));
                        return 0;
                    }

                    SaleChangesEnvelope envelope;
                    // A missing data array is not a failure here; it is treated as an empty list
                    // below.
                    if (!CloudApiJson.TryDeserialize(text, out envelope) || envelope == null)
                    {
                        SaleSyncLog.Sync("sale-status parse failed");
                        return 0;
                    }

                    var received = envelope.Data ?? new List<SaleChangeApiRow>();
                    var applied = ApplyChanges(received);
                    // Advances even when no local row matched, so changes for sales that do not
                    // exist locally are not fetched again.
                    var maxUpdated = SyncCursor.FromMax(received.Select(r => r.UpdatedAt));
                    if (!string.IsNullOrWhiteSpace(maxUpdated))
                        _settings.Upsert("SalesStatusLastSyncUtc", maxUpdated);

                    if (applied > 0)
                        SaleSyncLog.Sync("sale-status applied=" + applied.ToString(CultureInfo.InvariantCulture) + " received=" + received.Count.ToString(CultureInfo.InvariantCulture));

                    return applied;
                }
            }
        }

        /// <summary>
        /// Uses one connection and one UPDATE per row, with a single UpdatedAt timestamp shared by
        /// the whole batch.
        /// </summary>
        private static int ApplyChanges(IReadOnlyList<SaleChangeApiRow> rows)
        {
            if (rows == null || rows.Count == 0)
                return 0;

            var applied = 0;
            var updatedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                foreach (var row in rows)
                {
                    if (row == null)
                        continue;

                    var localId = (row.LocalSaleId ?? string.Empty).Trim();
                    // An empty Guid is treated as "no cloud id".
                    var cloudId = row.CloudSaleId == Guid.Empty ? string.Empty : row.CloudSaleId.ToString("D");
                    if (localId.Length == 0 && cloudId.Length == 0)
                        continue;

                    var status = row.IsDeleted ? StatusDeleted : StatusCompleted;

                    int updated;
                    // With both ids, a row matching either one is updated. "Status <> @Status"
                    // skips rows that already have the status, so a repeated poll counts 0 and
                    // does not rewrite UpdatedAt. Refund rows are never touched.
                    if (localId.Length > 0 && cloudId.Length > 0)
                    {
                        updated = conn.Execute(@"
UPDATE LocalSales
SET Status = @Status, UpdatedAt = @UpdatedAt
WHERE PaymentType <> 'Refund'
  AND Status <> @Status
  AND (LocalSaleId = @LocalSaleId OR CloudSaleId = @CloudSaleId);",
                            new { Status = status, UpdatedAt = updatedAt, LocalSaleId = localId, CloudSaleId = cloudId });
                    }
                    else if (localId.Length > 0)
                    {
                        updated = conn.Execute(@"
UPDATE LocalSales
SET Status = @Status, UpdatedAt = @UpdatedAt
WHERE PaymentType <> 'Refund'
  AND Status <> @Status
  AND LocalSaleId = @LocalSaleId;",
                            new { Status = status, UpdatedAt = updatedAt, LocalSaleId = localId });
                    }
                    else
                    {
                        updated = conn.Execute(@"
UPDATE LocalSales
SET Status = @Status, UpdatedAt = @UpdatedAt
WHERE PaymentType <> 'Refund'
  AND Status <> @Status
  AND CloudSaleId = @CloudSaleId;",
                            new { Status = status, UpdatedAt = updatedAt, CloudSaleId = cloudId });
                    }

                    // Execute returns affected rows, so one change can add more than 1 when the OR
                    // matches several sales.
                    if (updated > 0)
                        applied += updated;
                }
            }

            return applied;
        }

        /// <summary>
        /// Newlines become spaces so the body stays on one log line. Blank input gives empty. A
        /// 250-character body keeps its first 200 characters.
        /// </summary>
        private static string Truncate(string value, int max)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var t = value.Replace("\r", " ").Replace("\n", " ").Trim();
            return t.Length <= max ? t : t.Substring(0, max);
        }

        private sealed class SaleChangesEnvelope
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("data")]
            public List<SaleChangeApiRow> Data { get; set; }
        }

        private sealed class SaleChangeApiRow
        {
            [JsonProperty("cloudSaleId")]
            public Guid CloudSaleId { get; set; }

            [JsonProperty("localSaleId")]
            public string LocalSaleId { get; set; }

            [JsonProperty("cloudDocumentNo")]
            public string CloudDocumentNo { get; set; }

            [JsonProperty("isDeleted")]
            public bool IsDeleted { get; set; }

            [JsonProperty("updatedAt")]
            public DateTime UpdatedAt { get; set; }
        }
    }
}
