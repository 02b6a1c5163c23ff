/*
 * Mirrors the cloud's meal-voucher organization list into the local SQLite table
 * LocalMealVoucherOrganizations through a since-cursor delta sync. EnsureSyncedAsync decides
 * whether the cursor must be cleared for a full download, calls the private SyncFromCloudAsync,
 * and retries once after a pause if an empty table is still empty. SyncFromCloudAsync builds the
 * request URL from the stored cursor, fetches the JSON, hands the rows to UpsertLocal inside one
 * transaction, and then moves the cursor forward. The cursor lives in the app setting
 * "MealVouchersLastSyncUtc", which ResetSyncCursor and every sync share, and reads go through
 * GetActiveOrganizations. MealVoucherSyncLog appends a timestamped line for each step to a
 * per-user log file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using BrilaTro.Data;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    /// <summary>
    /// Yemek çeki kuruluşları — GET /api/pos-sync/meal-vouchers/changes?since=
    /// </summary>
    public sealed class PosMealVoucherSyncService
    {
        /// <summary>
        /// Sent as the since value, in place of the stored cursor, whenever a full download is
        /// wanted.
        /// </summary>
        private static readonly string FullSyncSinceIso = "1970-01-01T00:00:00Z";
        private readonly AppSettingsService _settings;

        /// <summary>
        /// A null argument falls back to a fresh AppSettingsService, so the service can be built
        /// without one.
        /// </summary>
        public PosMealVoucherSyncService(AppSettingsService settings = null)
        {
            _settings = settings ?? new AppSettingsService();
        }

        /// <summary>
        /// False when PosBootstrapGuard finds the cloud catalog settings incomplete; both
        /// EnsureSyncedAsync and the sync method check it before any network call.
        /// </summary>
        public bool CanSync
        {
            get { return PosBootstrapGuard.HasMinimumCloudCatalogSettings(_settings); }
        }

        public static int GetActiveOrganizationCount()
        {
            return GetActiveOrganizations().Count;
        }

        /// <summary>
        /// Counts every row, inactive ones included, so a table holding only inactive organizations
        /// is not treated as empty here.
        /// </summary>
        public static bool IsLocalStoreEmpty()
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(1) FROM LocalMealVoucherOrganizations;";
                return Convert.ToInt32(cmd.ExecuteScalar()) == 0;
            }
        }

        /// <summary>Yerel tablo boşsa tam sync yapılır.</summary>
        public async Task<int> EnsureSyncedAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // No request is made without settings; the caller still gets the number of active
            // organizations already stored locally.
            if (!CanSync)
            {
                MealVoucherSyncLog.Error("ensure-sync CanSync=false");
                return GetActiveOrganizationCount();
            }

            // With no local rows a delta sync from an old cursor could miss organizations changed
            // before it, so the cursor is cleared and a full sync is forced.
            bool needsFull = IsLocalStoreEmpty();
            if (needsFull)
            {
                ResetSyncCursor();
            }

            // Failures are logged and swallowed so the caller always gets a count back instead of
            // an exception.
            try
            {
                await SyncFromCloudAsync(cancellationToken, needsFull).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                MealVoucherSyncLog.Error("ensure-sync first attempt " + ex.Message);
            }

            int count = GetActiveOrganizationCount();
            // A retry follows only a full sync that left no active rows; a delta sync, or a table
            // that already had rows, returns the count as it stands, even when that is zero.
            if (count > 0 || !needsFull)
            {
                return count;
            }

            // Example: the table is empty, the first attempt fails with HTTP 500, count is 0 and
            // needsFull is true, so the cursor is cleared again, the method waits 400 ms and
            // downloads everything once more.
            ResetSyncCursor();
            try
            {
                // A cancelled token makes Task.Delay throw; that exception is caught below like
                // any other, so cancellation ends in a logged error and the final local count.
                await Task.Delay(400, cancellationToken).ConfigureAwait(false);
                await SyncFromCloudAsync(cancellationToken, true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                MealVoucherSyncLog.Error("ensure-sync retry " + ex.Message);
            }

            return GetActiveOrganizationCount();
        }

        public void ResetSyncCursor()
        {
            // An empty value makes the next SyncFromCloudAsync fall back to FullSyncSinceIso.
            _settings.Upsert("MealVouchersLastSyncUtc", string.Empty);
        }

        /// <summary>
        /// Delta sync from the stored cursor; it still becomes a full sync when the table is empty
        /// or the cursor is blank.
        /// </summary>
        public async Task<int> SyncFromCloudAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return await SyncFromCloudAsync(cancellationToken, false).ConfigureAwait(false);
        }

        private async Task<int> SyncFromCloudAsync(CancellationToken cancellationToken, bool forceFullSync)
        {
            // Returns 0 with no log entry, unlike EnsureSyncedAsync, which logs this case.
            if (!CanSync)
            {
                return 0;
            }

            // A blank configured base URL falls back to a fixed default host.
            var cloudBase = CloudApiSettings.GetCloudBaseUrl(_settings);
            if (string.IsNullOrWhiteSpace(cloudBase))
            {
                cloudBase = "https://api.cloud-pos.example";
            }

            bool tableEmpty = IsLocalStoreEmpty();
            var since = _settings.GetValue("MealVouchersLastSyncUtc");
            // Any one of a forced full sync, an empty table or a blank cursor replaces the stored
            // value with FullSyncSinceIso.
            if (forceFullSync || tableEmpty || string.IsNullOrWhiteSpace(since))
            {
                since = FullSyncSinceIso;
            }

            // TrimEnd stops a trailing slash in the base URL from doubling up, and
            // EscapeDataString percent-encodes the cursor, so the colons in a value like
            // FullSyncSinceIso travel as %3A.
            var url = cloudBase.TrimEnd('/')
                      + "/api/pos-sync/meal-vouchers/changes?since="
                      + Uri.EscapeDataString(since);

            MealVoucherSyncLog.Request(url);

            // A new client with a 60-second timeout is created and disposed on each call.
            using (var client = CloudHttpClientFactory.Create(TimeSpan.FromSeconds(60)))
            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                CloudApiSettings.ApplyAuthHeaders(req, _settings);
                using (var res = await client.SendAsync(req, cancellationToken).ConfigureAwait(false))
                {
                    // The body is read before the status check so its length can be logged and an
                    // error body can be handed to the reset service.
                    var json = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    MealVoucherSyncLog.Response((int)res.StatusCode, json != null ? json.Length : 0);
                    if (!res.IsSuccessStatusCode)
                    {
                        // Lets the reset service inspect the failed status and body; whatever it
                        // decides, the sync then throws, and EnsureSyncedAsync logs that.
                        CloudConnectionResetService.TryResetRevokedCloudConnection(
                            _settings,
                            (int)res.StatusCode,
                            json,
                            url);
                        throw new InvalidOperationException("Yemek çeki kuruluşları alınamadı: HTTP " + (int)res.StatusCode);
                    }

                    MealVoucherChangesResponse data;
                    if (!CloudApiJson.TryDeserialize(json, out data) || data == null)
                    {
                        throw new InvalidOperationException("Yemek çeki kuruluş yanıtı okunamadı.");
                    }

                    // A missing data array counts as an empty batch, which saves nothing and
                    // leaves the cursor unchanged.
                    var rows = data.Data ?? new List<MealVoucherChangeDto>();
                    var saved = UpsertLocal(rows);

                    // The cursor moves to the newest UpdatedAt of all received rows, including
                    // rows UpsertLocal skipped for lacking an id or a name, so the next delta
                    // request starts after those too.
                    if (rows.Count > 0)
                    {
                        var nextSince = SyncCursor.FromMax(rows.Select(r => r.UpdatedAt));
                        if (!string.IsNullOrWhiteSpace(nextSince))
                        {
                            _settings.Upsert("MealVouchersLastSyncUtc", nextSince);
                        }
                    }

                    MealVoucherSyncLog.Write("| saved=" + saved.ToString(CultureInfo.InvariantCulture) +
                                             " received=" + rows.Count.ToString(CultureInfo.InvariantCulture));
                    // The result counts rows written, which can be fewer than rows received.
                    return saved;
                }
            }
        }

        /// <summary>
        /// Opens its own connection per call; only IsActive = 1 rows come back, sorted by
        /// organization name.
        /// </summary>
        public static List<LocalMealVoucherOrganization> GetActiveOrganizations()
        {
            var list = new List<LocalMealVoucherOrganization>();
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
SELECT Id, CloudId, Code, OrganizationName, Description, IsActive, UpdatedAt
FROM LocalMealVoucherOrganizations
WHERE IsActive = 1
ORDER BY OrganizationName;";
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        list.Add(ReadOrganization(r));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Ordinals 0 to 6 follow the SELECT column order in GetActiveOrganizations, so both must
        /// change together. Null text columns become "" except CloudId and UpdatedAt, which stay
        /// null, and a null IsActive reads as false.
        /// </summary>
        private static LocalMealVoucherOrganization ReadOrganization(System.Data.Common.DbDataReader r)
        {
            return new LocalMealVoucherOrganization
            {
                Id = r.GetInt32(0),
                CloudId = r.IsDBNull(1) ? null : r.GetString(1),
                Code = r.IsDBNull(2) ? "" : r.GetString(2),
                OrganizationName = r.IsDBNull(3) ? "" : r.GetString(3),
                Description = r.IsDBNull(4) ? "" : r.GetString(4),
                IsActive = !r.IsDBNull(5) && r.GetInt32(5) != 0,
                UpdatedAt = r.IsDBNull(6) ? null : r.GetString(6)
            };
        }

        /// <summary>
        /// All writes share one transaction; an exception before Commit leaves it uncommitted, and
        /// disposing it rolls back, so a failing batch leaves the table as it was.
        /// </summary>
        private static int UpsertLocal(IEnumerable<MealVoucherChangeDto> rows)
        {
            int count = 0;
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var tx = conn.BeginTransaction())
            {
                foreach (var row in rows)
                {
                    // Rows without an id cannot be matched on CloudId, so they are dropped and not
                    // counted.
                    if (row == null || string.IsNullOrWhiteSpace(row.Id))
                    {
                        continue;
                    }

                    string cloudId = row.Id.Trim();
                    // Example: OrganizationName "  " with Code " SX " stores the name "SX", while
                    // the Code column keeps " SX " untrimmed; if both are blank the row is
                    // skipped.
                    string name = (row.OrganizationName ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        name = (row.Code ?? string.Empty).Trim();
                    }

                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // ON CONFLICT(CloudId) needs a unique constraint on CloudId; with it, a
                        // known organization is updated in place and keeps its local Id. Inactive
                        // rows are written too, with IsActive 0. A CloudId repeated within one
                        // batch is written and counted twice, and the later row wins.
                        cmd.CommandText = @"
INSERT INTO LocalMealVoucherOrganizations (CloudId, Code, OrganizationName, Description, IsActive, UpdatedAt)
VALUES (@CloudId, @Code, @OrganizationName, @Description, @IsActive, @UpdatedAt)
ON CONFLICT(CloudId) DO UPDATE SET
  Code = excluded.Code,
  OrganizationName = excluded.OrganizationName,
  Description = excluded.Description,
  IsActive = excluded.IsActive,
  UpdatedAt = excluded.UpdatedAt;";
                        cmd.Parameters.AddWithValue("@CloudId", cloudId);
                        cmd.Parameters.AddWithValue("@Code", row.Code ?? "");
                        cmd.Parameters.AddWithValue("@OrganizationName", name);
                        // Blank descriptions are stored as NULL, which ReadOrganization turns back
                        // into "".
                        cmd.Parameters.AddWithValue(
                            "@Description",
                            string.IsNullOrWhiteSpace(row.Description) ? (object)DBNull.Value : row.Description.Trim());
                        cmd.Parameters.AddWithValue("@IsActive", row.IsActive ? 1 : 0);
                        // A missing timestamp (default DateTime) is replaced by the current UTC
                        // time. Other values are converted to UTC, with an Unspecified Kind
                        // treated as local time by ToUniversalTime, and written in round-trip "o"
                        // format ending in Z.
                        cmd.Parameters.AddWithValue(
                            "@UpdatedAt",
                            row.UpdatedAt == default(DateTime)
                                ? DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                                : row.UpdatedAt.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
                        cmd.ExecuteNonQuery();
                        count++;
                    }
                }

                tx.Commit();
            }

            return count;
        }

        /// <summary>
        /// Only Data is read from this envelope.
        /// </summary>
        private sealed class MealVoucherChangesResponse
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("data")]
            public List<MealVoucherChangeDto> Data { get; set; }
        }

        /// <summary>
        /// One change row from the server; an absent updatedAt leaves UpdatedAt at
        /// default(DateTime), which UpsertLocal replaces with the current time.
        /// </summary>
        private sealed class MealVoucherChangeDto
        {
            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("code")]
            public string Code { get; set; }

            [JsonProperty("organizationName")]
            public string OrganizationName { get; set; }

            [JsonProperty("description")]
            public string Description { get; set; }

            [JsonProperty("isActive")]
            public bool IsActive { get; set; }

            [JsonProperty("updatedAt")]
            public DateTime UpdatedAt { get; set; }
        }
    }

    /// <summary>
    /// Appends to meal-voucher-sync.log in the user's local application data folder under
    /// BrilaTro\logs.
    /// </summary>
    internal static class MealVoucherSyncLog
    {
        /// <summary>
        /// Serializes appends from concurrent callers within this process.
        /// </summary>
        private static readonly object Lock = new object();

        public static void Request(string url)
        {
            Write("| request url=" + url);
        }

        public static void Response(int statusCode, int bodyLength)
        {
            Write("| response status=" + statusCode.ToString(CultureInfo.InvariantCulture) + " bodyLen=" + bodyLength.ToString(CultureInfo.InvariantCulture));
        }

        public static void Error(string message)
        {
            Write("| ERROR " + message);
        }

        /// <summary>
        /// The directory is created on every call, which does nothing when it already exists. Any
        /// failure, whether path, permission or I/O, is swallowed so logging never throws into a
        /// sync.
        /// </summary>
        public static void Write(string message)
        {
            try
            {
                var dir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro", "logs");
                System.IO.Directory.CreateDirectory(dir);
                // Each line is a UTC round-trip timestamp, the fixed MEAL-VOUCHER-SYNC tag, then
                // the message.
                var line = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " MEAL-VOUCHER-SYNC " + message + Environment.NewLine;
                lock (Lock)
                {
                    System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "meal-voucher-sync.log"), line, System.Text.Encoding.UTF8);
                }
            }
            catch
            {
                // ignore
            }
        }
    }
}
