/*
 * Keeps the local SQLite table LocalPosAccounts in step with the cloud's POS account list through
 * a since-cursor delta sync, stricter than the meal-voucher service about empty results.
 * EnsureSyncedAsync treats either an empty table or zero active accounts as needing a full
 * download, runs the private SyncFromCloudAsync, and retries a full sync once whenever no active
 * account remains. SyncFromCloudAsync picks the since value, fetches the changes, passes them to
 * UpsertLocal inside one transaction, and advances the "PosAccountsLastSyncUtc" setting, the
 * cursor it shares with ResetSyncCursor. Active rows are upserted, while inactive ones only switch
 * off an existing local row. GetActiveAccounts and GetAllAccounts read the table back, and
 * PosAccountSyncLog records each step.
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
    /// POS kasa hesapları — GET /api/pos-sync/pos-accounts/changes?since=
    /// </summary>
    public sealed class PosPosAccountSyncService
    {
        /// <summary>
        /// Sent as the since value, in place of the stored cursor, whenever a full download is
        /// wanted.
        /// </summary>
        private static readonly string FullSyncSinceIso = "1970-01-01T00:00:00Z";
        private readonly AppSettingsService _settings;

        /// <summary>
        /// A null argument falls back to a fresh AppSettingsService.
        /// </summary>
        public PosPosAccountSyncService(AppSettingsService settings = null)
        {
            _settings = settings ?? new AppSettingsService();
        }

        public bool CanSync
        {
            get { return PosBootstrapGuard.HasMinimumCloudCatalogSettings(_settings); }
        }

        public static int GetActiveAccountCount()
        {
            return GetActiveAccounts().Count;
        }

        /// <summary>
        /// Counts every row, inactive ones included; callers pair it with GetActiveAccountCount to
        /// also catch a table holding only inactive accounts.
        /// </summary>
        public static bool IsLocalStoreEmpty()
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(1) FROM LocalPosAccounts;";
                return Convert.ToInt32(cmd.ExecuteScalar()) == 0;
            }
        }

        /// <summary>Hesap yoksa delta cursor sıfırlanır ve tam sync yapılır.</summary>
        public async Task<int> EnsureSyncedAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Unlike the meal-voucher service, this returns 0 instead of the local count, so
            // callers see no accounts until the settings are complete.
            if (!CanSync)
            {
                PosAccountSyncLog.Error("ensure-sync CanSync=false");
                return 0;
            }

            // A table with rows but none active also counts as needing a full download; either
            // condition clears the cursor before the first attempt.
            bool needsFull = IsLocalStoreEmpty() || GetActiveAccountCount() == 0;
            if (needsFull)
            {
                ResetSyncCursor();
                PosAccountSyncLog.Write("| ensure-sync local empty → full sync (cursor reset)");
            }

            // Failures are logged and swallowed so the method always returns a count.
            try
            {
                await SyncFromCloudAsync(cancellationToken, needsFull).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                PosAccountSyncLog.Error("ensure-sync first attempt " + ex.Message);
            }

            int count = GetActiveAccountCount();
            // Any active account ends the method after one attempt. A zero result always leads to
            // the retry below, even after a delta sync that switched every account off.
            if (count > 0)
            {
                PosAccountSyncLog.Complete(count);
                return count;
            }

            // Example: the first attempt times out and count is 0, so the cursor is cleared and,
            // after 400 ms, a forced full sync runs; if that still leaves 0, the failure is logged
            // and 0 is returned.
            PosAccountSyncLog.Write("| ensure-sync retry full sync");
            ResetSyncCursor();
            try
            {
                // A cancelled token makes Task.Delay throw; the catch below logs it like any other
                // error, and the local count is still returned.
                await Task.Delay(400, cancellationToken).ConfigureAwait(false);
                await SyncFromCloudAsync(cancellationToken, true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                PosAccountSyncLog.Error("ensure-sync retry " + ex.Message);
            }

            count = GetActiveAccountCount();
            if (count == 0)
            {
                PosAccountSyncLog.Error("ensure-sync failed: no active POS accounts after retry");
            }
            PosAccountSyncLog.Complete(count);
            return count;
        }

        public void ResetSyncCursor()
        {
            // An empty value makes the next sync fall back to FullSyncSinceIso.
            _settings.Upsert("PosAccountsLastSyncUtc", string.Empty);
            PosAccountSyncLog.Write("| reset PosAccountsLastSyncUtc");
        }

        /// <summary>
        /// Delta sync from the stored cursor; it turns into a full download when the table is
        /// empty, has no active account, or the cursor is blank.
        /// </summary>
        public async Task<int> SyncFromCloudAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return await SyncFromCloudAsync(cancellationToken, false).ConfigureAwait(false);
        }

        private async Task<int> SyncFromCloudAsync(CancellationToken cancellationToken, bool forceFullSync)
        {
            PosAccountSyncLog.Start();
            if (!CanSync)
            {
                // Returns 0 without making a request.
                PosAccountSyncLog.Error("CanSync=false (CloudBaseUrl, ApiKey, TenantId veya FirmaId eksik)");
                return 0;
            }

            var cloudBase = CloudApiSettings.GetCloudBaseUrl(_settings);
            if (string.IsNullOrWhiteSpace(cloudBase))
            {
                cloudBase = "https://api.cloud-pos.example";
            }

            // These values are read only for logging; Request receives whether an API key is set,
            // not the key itself.
            var apiKey = CloudApiSettings.GetApiKey(_settings);
            var tenantId = CloudApiSettings.GetTenantId(_settings);
            var firmaId = CloudApiSettings.GetFirmaId(_settings);

            bool tableEmpty = IsLocalStoreEmpty();
            int activeBefore = GetActiveAccountCount();
            var since = _settings.GetValue("PosAccountsLastSyncUtc");
            // activeBefore == 0 widens the meal-voucher rule, so a table of inactive-only rows is
            // refetched in full even through the public delta overload.
            if (forceFullSync || tableEmpty || activeBefore == 0 || string.IsNullOrWhiteSpace(since))
            {
                since = FullSyncSinceIso;
                PosAccountSyncLog.Write("| full sync since=" + since + " (force=" + (forceFullSync ? "1" : "0") + " tableEmpty=" + (tableEmpty ? "1" : "0") + ")");
            }

            // TrimEnd stops a doubled slash, and EscapeDataString percent-encodes the colons of
            // the cursor.
            var url = cloudBase.TrimEnd('/')
                      + "/api/pos-sync/pos-accounts/changes?since="
                      + Uri.EscapeDataString(since);

            PosAccountSyncLog.Request(url, tenantId, firmaId, !string.IsNullOrWhiteSpace(apiKey));

            // A new client with a 60-second timeout is created and disposed on each call.
            using (var client = CloudHttpClientFactory.Create(TimeSpan.FromSeconds(60)))
            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                CloudApiSettings.ApplyAuthHeaders(req, _settings);
                using (var res = await client.SendAsync(req, cancellationToken).ConfigureAwait(false))
                {
                    // The body is read before the status check so it can be logged and given to
                    // the reset service.
                    var json = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    PosAccountSyncLog.Response((int)res.StatusCode, json?.Length ?? 0);
                    if (!res.IsSuccessStatusCode)
                    {
                        // The returned flag picks only the exception message: an authorization
                        // failure when the reset service reports a revoked connection, a plain
                        // HTTP error otherwise. The log keeps at most 400 characters of the body.
                        var revoked = CloudConnectionResetService.TryResetRevokedCloudConnection(
                            _settings,
                            (int)res.StatusCode,
                            json,
                            url);
                        PosAccountSyncLog.Error("HTTP " + (int)res.StatusCode + " body=" + Truncate(json, 400));
                        if (revoked)
                        {
                            throw new InvalidOperationException(
                                "Bulut yetkilendirmesi başarısız (HTTP " + (int)res.StatusCode + "). " +
                                "Firma bağlantı bilgileri korundu; internet/API erişimini kontrol edip tekrar deneyin.");
                        }
                        throw new InvalidOperationException("POS hesapları alınamadı: HTTP " + (int)res.StatusCode);
                    }

                    PosAccountChangesResponse data;
                    // A parse failure logs the first 400 characters of the body and throws, so the
                    // cursor is not moved.
                    if (!CloudApiJson.TryDeserialize<PosAccountChangesResponse>(json, out data) || data == null)
                    {
                        PosAccountSyncLog.Error("JSON parse failed body=" + Truncate(json, 400));
                        throw new InvalidOperationException("POS hesap yanıtı okunamadı.");
                    }
                    var rows = data.Data ?? new List<PosAccountChangeDto>();
                    PosAccountSyncLog.Received(rows.Count);
                    var saved = UpsertLocal(rows);

                    // The cursor advances to the newest UpdatedAt among all received rows,
                    // inactive ones included, even though those are not inserted.
                    if (rows.Count > 0)
                    {
                        var nextSince = SyncCursor.FromMax(rows.Select(r => r.UpdatedAt));
                        if (!string.IsNullOrWhiteSpace(nextSince))
                        {
                            _settings.Upsert("PosAccountsLastSyncUtc", nextSince);
                        }
                    }
                    else if (tableEmpty || activeBefore == 0)
                    {
                        // The stored cursor is left unchanged, and because the table still has no
                        // active row, the next run again uses FullSyncSinceIso.
                        PosAccountSyncLog.Error("API 0 aktif hesap; PosAccountsLastSyncUtc güncellenmedi");
                    }

                    // The count covers only active rows upserted; deactivations are not counted.
                    return saved;
                }
            }
        }

        /// <summary>
        /// Opens its own connection per call; only IsActive = 1 rows are returned, sorted by
        /// AccountName.
        /// </summary>
        public static List<LocalPosAccount> GetActiveAccounts()
        {
            var list = new List<LocalPosAccount>();
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
SELECT Id, CloudId, AccountName, BankName, CommissionRate, BlockDay, IsActive, UpdatedAt
FROM LocalPosAccounts
WHERE IsActive = 1
ORDER BY AccountName;";
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Ordinals follow the SELECT column order. CommissionRate is stored as a
                        // double and cast back to decimal, so only the precision a double holds
                        // survives, and NULL numeric columns read as 0.
                        list.Add(new LocalPosAccount
                        {
                            Id = r.GetInt32(0),
                            CloudId = r.IsDBNull(1) ? null : r.GetString(1),
                            AccountName = r.IsDBNull(2) ? "" : r.GetString(2),
                            BankName = r.IsDBNull(3) ? "" : r.GetString(3),
                            CommissionRate = r.IsDBNull(4) ? 0m : (decimal)r.GetDouble(4),
                            BlockDay = r.IsDBNull(5) ? 0 : r.GetInt32(5),
                            IsActive = !r.IsDBNull(6) && r.GetInt32(6) != 0,
                            UpdatedAt = r.IsDBNull(7) ? null : r.GetString(7)
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>Tüm yerel POS hesapları (aktif + pasif).</summary>
        public static List<LocalPosAccount> GetAllAccounts()
        {
            var list = new List<LocalPosAccount>();
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                // Has no IsActive filter and sorts by bank, then account name. The mapping below
                // repeats the one in GetActiveAccounts, so a column change must be made in both.
                cmd.CommandText = @"
SELECT Id, CloudId, AccountName, BankName, CommissionRate, BlockDay, IsActive, UpdatedAt
FROM LocalPosAccounts
ORDER BY BankName, AccountName;";
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        list.Add(new LocalPosAccount
                        {
                            Id = r.GetInt32(0),
                            CloudId = r.IsDBNull(1) ? null : r.GetString(1),
                            AccountName = r.IsDBNull(2) ? "" : r.GetString(2),
                            BankName = r.IsDBNull(3) ? "" : r.GetString(3),
                            CommissionRate = r.IsDBNull(4) ? 0m : (decimal)r.GetDouble(4),
                            BlockDay = r.IsDBNull(5) ? 0 : r.GetInt32(5),
                            IsActive = !r.IsDBNull(6) && r.GetInt32(6) != 0,
                            UpdatedAt = r.IsDBNull(7) ? null : r.GetString(7)
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns how many rows were written. Inactive rows are not inserted; an account switched
        /// off in the cloud has its existing local row marked inactive.
        /// </summary>
        private static int UpsertLocal(IEnumerable<PosAccountChangeDto> rows)
        {
            var count = 0;
            // All writes share one transaction, which is rolled back on dispose if an exception
            // comes before Commit.
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var tx = conn.BeginTransaction())
            {
                foreach (var row in rows)
                {
                    // Rows without an id cannot be matched on CloudId, so they are skipped.
                    if (row == null || string.IsNullOrWhiteSpace(row.Id)) continue;
                    var cloudId = row.Id.Trim();
                    // Example: an inactive row with CloudId "A7" and no local "A7" matches nothing
                    // in the UPDATE, so nothing is inserted or counted. If "A7" exists locally,
                    // only IsActive and UpdatedAt change, and the name, bank and rate keep their
                    // stored values.
                    if (!row.IsActive)
                    {
                        using (var deactivate = conn.CreateCommand())
                        {
                            deactivate.Transaction = tx;
                            deactivate.CommandText = "UPDATE LocalPosAccounts SET IsActive = 0, UpdatedAt = @UpdatedAt WHERE CloudId = @CloudId;";
                            deactivate.Parameters.AddWithValue("@CloudId", cloudId);
                            // The timestamp is written with "o" as deserialized, with no
                            // conversion to UTC, so its text ends in Z, an offset or nothing,
                            // depending on its Kind.
                            deactivate.Parameters.AddWithValue("@UpdatedAt", row.UpdatedAt.ToString("o", CultureInfo.InvariantCulture));
                            deactivate.ExecuteNonQuery();
                        }
                        continue;
                    }

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // ON CONFLICT(CloudId) needs a unique constraint on CloudId; a known
                        // account is updated in place and keeps its local Id. A CloudId repeated
                        // in one batch is written and counted twice, and the later row wins.
                        cmd.CommandText = @"
INSERT INTO LocalPosAccounts (CloudId, AccountName, BankName, CommissionRate, BlockDay, IsActive, UpdatedAt)
VALUES (@CloudId, @AccountName, @BankName, @CommissionRate, @BlockDay, @IsActive, @UpdatedAt)
ON CONFLICT(CloudId) DO UPDATE SET
  AccountName = excluded.AccountName,
  BankName = excluded.BankName,
  CommissionRate = excluded.CommissionRate,
  BlockDay = excluded.BlockDay,
  IsActive = excluded.IsActive,
  UpdatedAt = excluded.UpdatedAt;";
                        cmd.Parameters.AddWithValue("@CloudId", cloudId);
                        cmd.Parameters.AddWithValue("@AccountName", row.AccountName ?? "");
                        cmd.Parameters.AddWithValue("@BankName", row.BankName ?? "");
                        // The decimal rate is stored as a double; GetActiveAccounts and
                        // GetAllAccounts cast it back to decimal.
                        cmd.Parameters.AddWithValue("@CommissionRate", (double)row.CommissionRate);
                        cmd.Parameters.AddWithValue("@BlockDay", row.BlockDay);
                        cmd.Parameters.AddWithValue("@IsActive", row.IsActive ? 1 : 0);
                        cmd.Parameters.AddWithValue("@UpdatedAt", row.UpdatedAt.ToString("o", CultureInfo.InvariantCulture));
                        cmd.ExecuteNonQuery();
                    }
                    // Reached only for active rows, so the count and the per-row Saved log skip
                    // deactivations.
                    count++;
                    PosAccountSyncLog.Saved(cloudId, row.AccountName);
                }
                tx.Commit();
            }
            return count;
        }

        /// <summary>
        /// Null becomes "", strings up to max characters come back whole, and longer ones are cut
        /// to their first max characters with no marker; a 1000-character body becomes 400
        /// characters at max 400.
        /// </summary>
        private static string Truncate(string value, int max)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= max)
            {
                return value ?? "";
            }
            return value.Substring(0, max);
        }

        /// <summary>
        /// Only Data is read from this envelope.
        /// </summary>
        private sealed class PosAccountChangesResponse
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("data")]
            public List<PosAccountChangeDto> Data { get; set; }
        }

        /// <summary>
        /// Absent JSON fields keep their defaults, so a row without isActive is handled as a
        /// deactivation, and one without updatedAt is written with default(DateTime).
        /// </summary>
        private sealed class PosAccountChangeDto
        {
            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("accountName")]
            public string AccountName { get; set; }

            [JsonProperty("bankName")]
            public string BankName { get; set; }

            /// <summary>
            /// Received as decimal but stored locally as a double.
            /// </summary>
            [JsonProperty("commissionRate")]
            public decimal CommissionRate { get; set; }

            [JsonProperty("blockDay")]
            public int BlockDay { get; set; }

            [JsonProperty("isActive")]
            public bool IsActive { get; set; }

            [JsonProperty("updatedAt")]
            public DateTime UpdatedAt { get; set; }
        }
    }
}
