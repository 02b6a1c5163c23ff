/*
 * Downloads the full customer list from the cloud customers endpoint and reconciles it into the
 * local SQLite Customers table inside one transaction. SyncFromCloudAsync checks the settings,
 * sends an authenticated GET, validates the response envelope and logs each outcome. It then
 * passes the rows to ApplyCloudCustomers and stores the last-sync time only after that call
 * returns. ApplyCloudCustomers loads local customers, queued pushes, customers with sales or
 * collection history, and four per-customer ledger sums. It matches each cloud row by cloud id or
 * normalized code, then inserts, updates or refreshes finance columns. A second pass removes or
 * soft-deletes local customers the cloud did not list, but keeps reserved cash customers and rows
 * still waiting to be pushed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using BrilaTro.Data;

namespace BrilaTro.Services
{
    /// <summary>
    /// Masaüstü cari masterdata yalnız bulut GET /api/customers kaynağından gelir.
    /// Inpos ve diğer ERP kataloglarından bu servis cari okumaz.
    /// </summary>
    public sealed class CustomerCatalogSyncService
    {
        /// <summary>
        /// Supplies the cloud settings and auth headers, and receives the CustomersLastSyncUtc
        /// timestamp after a successful run.
        /// </summary>
        private readonly AppSettingsService _settings;

        /// <summary>
        /// When no settings service is passed, the service creates its own AppSettingsService.
        /// </summary>
        public CustomerCatalogSyncService(AppSettingsService settings = null)
        {
            _settings = settings ?? new AppSettingsService();
        }

        /// <summary>
        /// Checked at the start of every SyncFromCloudAsync call, so the result reflects the
        /// settings at that moment.
        /// </summary>
        public bool CanSync => PosBootstrapGuard.HasMinimumCloudCatalogSettings(_settings);

        /// <summary>
        /// Returns true only when the download, the envelope check and the local apply all succeed.
        /// The failure paths shown here log through CustomerSyncLog.Failed and return false instead
        /// of throwing. The token reaches only SendAsync, and a cancellation there is caught below
        /// and reported as a failure.
        /// </summary>
        public async Task<bool> SyncFromCloudAsync(CancellationToken cancellationToken = default)
        {
            // Start is logged before the settings check, so a run that stops on missing settings
            // still shows up as a started and failed run.
            CustomerSyncLog.Start();
            var sw = Stopwatch.StartNew();

            if (!CanSync)
            {
                CustomerSyncLog.Failed("Bulut API ayarları eksik.");
                return false;
            }

            var baseUrl = CloudApiSettings.GetCloudBaseUrl(_settings);
            // A blank configured base URL falls back to a built-in default rather than aborting
            // the sync.
            if (string.IsNullOrWhiteSpace(baseUrl))
                baseUrl = "https://api.pos-cloud.example";

            // TrimEnd removes trailing slashes, so a base URL ending in "/" does not produce a
            // double slash before api/customers.
            var url = baseUrl.TrimEnd('/') + "/api/customers";
            string json;
            try
            {
                // Each sync builds its own client with a 60-second timeout and disposes it when
                // the request finishes.
                using (var client = CloudHttpClientFactory.Create(TimeSpan.FromSeconds(60)))
                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    CloudApiSettings.ApplyAuthHeaders(req, _settings);

                    using (var res = await client.SendAsync(req, cancellationToken).ConfigureAwait(false))
                    {
                        // The body is read before the status check so that an error response body
                        // can be handed to the connection reset service.
                        json = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!res.IsSuccessStatusCode)
                        {
                            // The status code, the error body and the URL are passed on so the
                            // reset service can decide whether the cloud connection needs
                            // resetting. The sync itself fails either way.
                            CloudConnectionResetService.TryResetRevokedCloudConnection(_settings, (int)res.StatusCode, json, url);
                            CustomerSyncLog.Failed("HTTP " + ((int)res.StatusCode).ToString(CultureInfo.InvariantCulture));
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CustomerSyncLog.Failed(ex.Message);
                return false;
            }

            // A body that does not parse, a null envelope and success=false are all treated the
            // same way, and no local rows are touched.
            if (!CloudApiJson.TryDeserialize(json, out CloudCariListEnvelope envelope) ||
                envelope == null ||
                !envelope.Success)
            {
                CustomerSyncLog.Failed("invalid JSON or success=false");
                return false;
            }

            // A missing data array becomes an empty list and still reaches ApplyCloudCustomers.
            // Its second pass then treats every local customer as unlisted.
            var cloudRows = envelope.Data ?? new CloudCariDto[0];
            // Counted on a separate connection, outside the apply transaction, and used only for
            // the log line.
            var localBefore = CountLocalCustomers();
            CustomerSyncLog.Counts(cloudRows.Length, localBefore);

            CustomerSyncMetrics metrics;
            try
            {
                // If applying throws, the transaction is disposed without Commit. The Customers
                // table keeps its previous rows, apart from any schema changes, which were made
                // earlier on their own connection.
                metrics = ApplyCloudCustomers(cloudRows);
            }
            catch (Exception ex)
            {
                CustomerSyncLog.Failed(ex.Message);
                return false;
            }

            sw.Stop();
            CustomerSyncLog.Metrics(metrics, sw.ElapsedMilliseconds);
            CustomerSyncLog.Success();

            // The timestamp uses the round-trip "o" format in UTC and is written only on the
            // success path.
            _settings.Upsert("CustomersLastSyncUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>
        /// Runs the whole reconciliation against the local database and returns the insert, update,
        /// unchanged and deactivate counts. A null list is treated as empty.
        /// </summary>
        internal CustomerSyncMetrics ApplyCloudCustomers(IReadOnlyList<CloudCariDto> cloudRows)
        {
            var metrics = new CustomerSyncMetrics();
            if (cloudRows == null)
                cloudRows = new CloudCariDto[0];

            // The schema is ensured on its own connection before the transaction opens, so every
            // column read by the SELECT below exists.
            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var initCmd = cn.CreateCommand())
            {
                CustomerService.EnsureSchema(initCmd);
            }

            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var tx = cn.BeginTransaction())
            {
                // IFNULL defaults turn nulls into empty strings or zeros, so NeedsUpdate compares
                // plain values. IsDeleted is folded to 0 or 1. A missing SyncStatus reads as
                // 'Pending', which matters to IsPendingLocalPush.
                var localRows = cn.Query<LocalCustomerRow>(@"
SELECT Id,
       FullName,
       IFNULL(Phone,'') AS Phone,
       IFNULL(Email,'') AS Email,
       IFNULL(Address,'') AS Address,
       IFNULL(IsActive,1) AS IsActive,
       CASE WHEN IFNULL(IsDeleted,0) <> 0 THEN 1 ELSE 0 END AS IsDeleted,
       IFNULL(CloudCariId,'') AS CloudCariId,
       IFNULL(CariKodu,'') AS CariKodu,
       IFNULL(CariTipi,'') AS CariTipi,
       IFNULL(CustomerGroupId,'') AS CustomerGroupId,
       IFNULL(VergiDairesi,'') AS VergiDairesi,
       IFNULL(VergiNo,'') AS VergiNo,
       IFNULL(Tckn,'') AS Tckn,
       IFNULL(SyncStatus,'Pending') AS SyncStatus,
       IFNULL(OpeningDebt,0) AS OpeningDebt,
       IFNULL(OpeningCredit,0) AS OpeningCredit,
       IFNULL(CloudFinanceSyncedUtc,'') AS CloudFinanceSyncedUtc
FROM Customers;", transaction: tx).ToList();

                // Collects the ids of customers that still have a Pending or Failed SyncQueue
                // entry. EntityId is cast to an integer to match Customers.Id.
                var pendingPushIds = new HashSet<int>();
                foreach (var pid in cn.Query<int>(@"
SELECT CAST(q.EntityId AS INTEGER)
FROM SyncQueue q
WHERE q.EntityType = 'Customer'
  AND q.Status IN ('Pending','Failed');", transaction: tx))
                    pendingPushIds.Add(pid);

                // These are customers referenced by sales or collections. They are soft-deleted
                // rather than removed, so that history rows keep pointing at an existing customer.
                var idsWithHistory = new HashSet<int>();
                foreach (var id in cn.Query<int>("SELECT DISTINCT CustomerId FROM LocalSales WHERE CustomerId IS NOT NULL;", transaction: tx))
                    idsWithHistory.Add(id);
                foreach (var id in cn.Query<int>("SELECT DISTINCT CustomerId FROM CustomerCollections WHERE CustomerId IS NOT NULL;", transaction: tx))
                    idsWithHistory.Add(id);

                // Loads four per-customer sums: credit-sale debt overall, credit-sale debt already
                // in the cloud, collections overall, and collections already in the cloud. A
                // customer without entries is simply absent from the maps.
                LoadLedgerMaps(cn, tx, out var localSalesDebt, out var inCloudSalesDebt, out var localCollections, out var inCloudCollections);

                // One timestamp is shared by every row written in this run, so all rows touched
                // together carry the same CloudFinanceSyncedUtc.
                var syncNow = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

                // Both lookups ignore case. When two local rows share a cloud id or a code, the
                // first row loaded wins and the later one cannot be reached through the map.
                var localByCloudId = new Dictionary<string, LocalCustomerRow>(StringComparer.OrdinalIgnoreCase);
                var localByKod = new Dictionary<string, LocalCustomerRow>(StringComparer.OrdinalIgnoreCase);
                foreach (var row in localRows)
                {
                    // Local ids are only trimmed, while cloud ids are normalized to the lowercase
                    // "D" GUID form. A match ignores case, so it needs the stored value in that
                    // form, which is what inserts and updates here write.
                    var cid = (row.CloudCariId ?? string.Empty).Trim();
                    if (cid.Length > 0 && !localByCloudId.ContainsKey(cid))
                        localByCloudId[cid] = row;

                    var kodKey = NormalizeKod(row.CariKodu);
                    if (kodKey.Length > 0 && !localByKod.ContainsKey(kodKey))
                        localByKod[kodKey] = row;
                }

                // matchedLocalIds stops two cloud rows from binding to the same local row and
                // shields matched rows in the cleanup pass. The seen sets record every key the
                // cloud listed, so unmatched local duplicates of those keys are spared later.
                var matchedLocalIds = new HashSet<int>();
                var seenCloudIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var seenKodKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var cloud in cloudRows)
                {
                    // Cloud rows whose id is null, not a GUID or the empty GUID are skipped. They
                    // add nothing to the seen sets, so their local counterparts can be removed in
                    // the second pass.
                    var cloudId = NormalizeCloudId(cloud?.Id);
                    if (cloudId.Length == 0)
                        continue;

                    var kod = NormalizeKod(cloud.CariKodu);

                    LocalCustomerRow local = null;
                    // The code is only a fallback when the cloud id finds nothing. For example, a
                    // local row without a CloudCariId and code "c001" matches a cloud row with
                    // code " C001 ", because both normalize to "C001". The update that follows
                    // then writes the cloud id onto the local row.
                    if (!localByCloudId.TryGetValue(cloudId, out local) && kod.Length > 0)
                        localByKod.TryGetValue(kod, out local);

                    // A local row already claimed by an earlier cloud row is not reused. For
                    // example, two cloud rows with different ids but the same code leave the
                    // second one to be inserted as a new customer.
                    if (local != null && matchedLocalIds.Contains(local.Id))
                        local = null;

                    // A local row still waiting to be pushed is not overwritten by cloud data. It
                    // is marked matched so the cleanup pass keeps it, and it counts as unchanged.
                    if (local != null && IsPendingLocalPush(local, pendingPushIds))
                    {
                        matchedLocalIds.Add(local.Id);
                        seenCloudIds.Add(cloudId);
                        if (kod.Length > 0)
                            seenKodKeys.Add(kod);
                        metrics.Unchanged++;
                        continue;
                    }

                    // New rows start with zero ledger sums, because no local sale or collection
                    // can reference an id that did not exist yet.
                    if (local == null)
                    {
                        var newId = InsertCustomer(cn, tx, cloud, cloudId, kod, 0m, 0m, 0m, 0m, syncNow);
                        var preview = new LocalCustomerRow
                        {
                            Id = newId,
                            CloudCariId = cloudId,
                            CariKodu = kod,
                            FullName = (cloud.CariAdi ?? string.Empty).Trim(),
                            IsActive = cloud.Durum ? 1 : 0,
                            IsDeleted = 0,
                            CloudFinanceSyncedUtc = syncNow
                        };
                        // The preview row is registered under its id and code and marked matched.
                        // It is not in localRows, so the cleanup pass never sees rows inserted in
                        // this run.
                        localByCloudId[cloudId] = preview;
                        if (kod.Length > 0)
                            localByKod[kod] = preview;
                        matchedLocalIds.Add(newId);
                        metrics.Inserted++;
                        seenCloudIds.Add(cloudId);
                        if (kod.Length > 0)
                            seenKodKeys.Add(kod);
                        continue;
                    }

                    matchedLocalIds.Add(local.Id);
                    seenCloudIds.Add(cloudId);
                    if (kod.Length > 0)
                        seenKodKeys.Add(kod);

                    // Each TryGetValue leaves 0 when the customer has no entry in that ledger map.
                    localSalesDebt.TryGetValue(local.Id, out var localSales);
                    inCloudSalesDebt.TryGetValue(local.Id, out var inCloudSales);
                    localCollections.TryGetValue(local.Id, out var localCols);
                    inCloudCollections.TryGetValue(local.Id, out var inCloudCols);

                    // The metadata and finance checks are separate, but either one on its own
                    // triggers the full update below.
                    bool metaChanged = NeedsUpdate(local, cloud, cloudId, kod);
                    bool financeChanged = FinanceChanged(local, cloud, localSales, inCloudSales, localCols, inCloudCols);

                    if (metaChanged || financeChanged)
                    {
                        // After the write, the in-memory row is given the same resolved debt,
                        // credit and timestamp, so it matches what was stored.
                        UpdateCustomer(cn, tx, local.Id, cloud, cloudId, kod, true, localSales, inCloudSales, localCols, inCloudCols, syncNow);
                        local.OpeningDebt = (double)ResolveOpeningDebtPreview(cloud, localSales, inCloudSales, localCols, inCloudCols);
                        local.OpeningCredit = (double)ResolveOpeningCreditPreview(cloud, localSales, inCloudSales, localCols, inCloudCols);
                        local.CloudFinanceSyncedUtc = syncNow;
                        metrics.Updated++;
                    }
                    else
                    {
                        // Even when nothing compared as changed, the finance columns and timestamp
                        // are rewritten with freshly resolved values. That includes Balance, which
                        // FinanceChanged does not compare.
                        cn.Execute(@"
UPDATE Customers
SET CloudFinanceSyncedUtc = @Utc,
    Balance = @Balance,
    OpeningDebt = @OpeningDebt,
    OpeningCredit = @OpeningCredit
WHERE Id = @Id;", BuildFinanceParams(local.Id, cloud, localSales, inCloudSales, localCols, inCloudCols, syncNow), transaction: tx);
                        metrics.Unchanged++;
                    }
                }

                // This pass runs over the rows loaded at the start, so it judges each local
                // customer against what the cloud listed.
                foreach (var local in localRows)
                {
                    // Demo seed customers are handled before the matched check, so they are
                    // removed even if a cloud row matched them. They are hard-deleted without
                    // history and soft-deleted with history, and both cases count as deactivated.
                    if (CustomerService.IsDemoSeedCustomer(local.FullName, local.Phone, local.Email))
                    {
                        if (!idsWithHistory.Contains(local.Id))
                        {
                            cn.Execute("DELETE FROM Customers WHERE Id = @Id;", new { Id = local.Id }, transaction: tx);
                        }
                        else
                        {
                            cn.Execute(@"
UPDATE Customers
SET IsDeleted = 1, IsActive = 0, SyncStatus = 'Synced'
WHERE Id = @Id;", new { Id = local.Id }, transaction: tx);
                        }
                        metrics.Deactivated++;
                        continue;
                    }

                    // Rows claimed by a cloud row, including rows kept back as pending pushes,
                    // were already handled in the first pass.
                    if (matchedLocalIds.Contains(local.Id))
                        continue;

                    // Reserved cash customers are kept even though the cloud does not list them.
                    if (CustomerService.IsReservedCashCustomer(local.CariKodu, local.FullName))
                    {
                        metrics.Unchanged++;
                        continue;
                    }

                    // Unsent local customers are kept, so a customer created at the till is not
                    // lost before its push reaches the cloud.
                    if (IsPendingLocalPush(local, pendingPushIds))
                    {
                        metrics.Unchanged++;
                        continue;
                    }

                    // An unmatched row that shares a listed cloud id or code is a local duplicate
                    // and is left as it is. For example, with two local rows coded "C001", the map
                    // held the first and this check spares the second.
                    var localCloudId = (local.CloudCariId ?? string.Empty).Trim();
                    var localKod = NormalizeKod(local.CariKodu);
                    if (localCloudId.Length > 0 && seenCloudIds.Contains(localCloudId))
                        continue;
                    if (localKod.Length > 0 && seenKodKeys.Contains(localKod))
                        continue;

                    // A row that is already soft-deleted is hard-deleted only when nothing
                    // references it. Otherwise it stays as it is and counts as unchanged.
                    if (local.IsDeleted != 0)
                    {
                        if (!idsWithHistory.Contains(local.Id))
                        {
                            cn.Execute("DELETE FROM Customers WHERE Id = @Id;", new { Id = local.Id }, transaction: tx);
                            metrics.Deactivated++;
                        }
                        else
                        {
                            metrics.Unchanged++;
                        }
                        continue;
                    }

                    // An active customer the cloud no longer lists is soft-deleted when it has
                    // history, and deleted outright when it has none.
                    if (idsWithHistory.Contains(local.Id))
                    {
                        cn.Execute(@"
UPDATE Customers
SET IsDeleted = 1,
    IsActive = 0,
    SyncStatus = 'Synced'
WHERE Id = @Id;", new { Id = local.Id }, transaction: tx);
                        metrics.Deactivated++;
                    }
                    else
                    {
                        cn.Execute("DELETE FROM Customers WHERE Id = @Id;", new { Id = local.Id }, transaction: tx);
                        metrics.Deactivated++;
                    }
                }

                // The commit comes after both passes, so a failure anywhere above leaves the table
                // as it was before this run.
                tx.Commit();
            }

            return metrics;
        }

        /// <summary>
        /// Cloud values are trimmed but local values are not, so stray whitespace stored locally
        /// counts as a change. Ids, code, type and group are compared ignoring case, the other text
        /// fields exactly. A soft-deleted local row always needs an update, because UpdateCustomer
        /// clears IsDeleted and so brings the row back.
        /// </summary>
        private static bool NeedsUpdate(
            LocalCustomerRow local,
            CloudCariDto cloud,
            string cloudId,
            string kod)
        {
            var isActive = cloud.Durum ? 1 : 0;
            return !string.Equals((local.CloudCariId ?? string.Empty).Trim(), cloudId, StringComparison.OrdinalIgnoreCase) ||
                   !string.Equals(NormalizeKod(local.CariKodu), kod, StringComparison.OrdinalIgnoreCase) ||
                   !string.Equals(local.FullName ?? string.Empty, (cloud.CariAdi ?? string.Empty).Trim(), StringComparison.Ordinal) ||
                   !string.Equals(local.Phone ?? string.Empty, (cloud.Telefon ?? string.Empty).Trim(), StringComparison.Ordinal) ||
                   !string.Equals(local.Email ?? string.Empty, (cloud.Email ?? string.Empty).Trim(), StringComparison.Ordinal) ||
                   !string.Equals(local.Address ?? string.Empty, (cloud.Adres ?? string.Empty).Trim(), StringComparison.Ordinal) ||
                   !string.Equals(local.CariTipi ?? string.Empty, (cloud.CariTipi ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase) ||
                   !string.Equals(local.CustomerGroupId ?? string.Empty, NormalizeCloudId(cloud.CustomerGroupId), StringComparison.OrdinalIgnoreCase) ||
                   !string.Equals(local.VergiDairesi ?? string.Empty, (cloud.VergiDairesi ?? string.Empty).Trim(), StringComparison.Ordinal) ||
                   !string.Equals(local.VergiNo ?? string.Empty, (cloud.VergiNo ?? string.Empty).Trim(), StringComparison.Ordinal) ||
                   !string.Equals(local.Tckn ?? string.Empty, (cloud.Tckn ?? string.Empty).Trim(), StringComparison.Ordinal) ||
                   local.IsActive != isActive ||
                   local.IsDeleted != 0;
        }

        /// <summary>
        /// Inserts a cloud customer as 'Synced' and not deleted, with the finance columns resolved
        /// from the given sums, and returns the new row id.
        /// </summary>
        private static int InsertCustomer(
            SqliteConnection cn,
            SqliteTransaction tx,
            CloudCariDto cloud,
            string cloudId,
            string kod,
            decimal localSales,
            decimal inCloudSales,
            decimal localCols,
            decimal inCloudCols,
            string financeSyncedUtc)
        {
            cn.Execute(@"
INSERT INTO Customers (
    FullName, Phone, Email, Address, Balance, OpeningDebt, OpeningCredit, CloudFinanceSyncedUtc,
    IsActive, CloudCariId, SyncStatus,
    CariKodu, CariTipi, CustomerGroupId, VergiDairesi, VergiNo, Tckn, IsDeleted)
VALUES (
    @FullName, @Phone, @Email, @Address, @Balance, @OpeningDebt, @OpeningCredit, @CloudFinanceSyncedUtc,
    @IsActive, @CloudCariId, 'Synced',
    @CariKodu, @CariTipi, @CustomerGroupId, @VergiDairesi, @VergiNo, @Tckn, 0);",
                MapParams(cloud, cloudId, kod, localSales, inCloudSales, localCols, inCloudCols, financeSyncedUtc), transaction: tx);
            // last_insert_rowid is scoped to the connection, so it must run on the same connection
            // right after the INSERT.
            return Convert.ToInt32(cn.ExecuteScalar<long>("SELECT last_insert_rowid();", transaction: tx));
        }

        /// <summary>
        /// Overwrites every metadata column from the cloud row, clears IsDeleted and sets 'Synced'.
        /// The finance columns are appended to the SET list only when writeFinance is true, which
        /// is the value passed by the one call here.
        /// </summary>
        private static void UpdateCustomer(
            SqliteConnection cn,
            SqliteTransaction tx,
            int id,
            CloudCariDto cloud,
            string cloudId,
            string kod,
            bool writeFinance,
            decimal localSales,
            decimal inCloudSales,
            decimal localCols,
            decimal inCloudCols,
            string financeSyncedUtc)
        {
            var p = MapParams(cloud, cloudId, kod, localSales, inCloudSales, localCols, inCloudCols, financeSyncedUtc);
            p.Add("Id", id);
            string financeSql = writeFinance
                ? @",
    Balance = @Balance,
    OpeningDebt = @OpeningDebt,
    OpeningCredit = @OpeningCredit,
    CloudFinanceSyncedUtc = @CloudFinanceSyncedUtc"
                : "";
            cn.Execute(@"
UPDATE Customers
SET FullName = @FullName,
    Phone = @Phone,
    Email = @Email,
    Address = @Address,
    IsActive = @IsActive,
    IsDeleted = 0,
    CloudCariId = @CloudCariId,
    SyncStatus = 'Synced',
    CariKodu = @CariKodu,
    CariTipi = @CariTipi,
    CustomerGroupId = @CustomerGroupId,
    VergiDairesi = @VergiDairesi,
    VergiNo = @VergiNo,
    Tckn = @Tckn" + financeSql + @"
WHERE Id = @Id;", p, transaction: tx);
        }

        /// <summary>
        /// Compares the stored opening debt and credit with freshly resolved values, using a
        /// tolerance of 0.009. For example, a stored 100.00 against a resolved 100.005 is not a
        /// change, but against 100.01 it is. Balance is not compared.
        /// </summary>
        private static bool FinanceChanged(
            LocalCustomerRow local,
            CloudCariDto cloud,
            decimal localSales,
            decimal inCloudSales,
            decimal localCols,
            decimal inCloudCols)
        {
            ResolveResidualFinance(cloud, localSales, inCloudSales, localCols, inCloudCols,
                out var openingDebt, out var openingCredit, out _);
            return Math.Abs(Convert.ToDecimal(local.OpeningDebt) - openingDebt) > 0.009m ||
                   Math.Abs(Convert.ToDecimal(local.OpeningCredit) - openingCredit) > 0.009m;
        }

        /// <summary>
        /// Returns only the debt part of the residual calculation. Each call recomputes the whole
        /// calculation.
        /// </summary>
        private static decimal ResolveOpeningDebtPreview(
            CloudCariDto cloud,
            decimal localSales,
            decimal inCloudSales,
            decimal localCols,
            decimal inCloudCols)
        {
            ResolveResidualFinance(cloud, localSales, inCloudSales, localCols, inCloudCols,
                out var openingDebt, out _, out _);
            return openingDebt;
        }

        /// <summary>
        /// Returns only the credit part of the residual calculation. Like the debt preview, it
        /// recomputes everything on each call.
        /// </summary>
        private static decimal ResolveOpeningCreditPreview(
            CloudCariDto cloud,
            decimal localSales,
            decimal inCloudSales,
            decimal localCols,
            decimal inCloudCols)
        {
            ResolveResidualFinance(cloud, localSales, inCloudSales, localCols, inCloudCols,
                out _, out var openingCredit, out _);
            return openingCredit;
        }

        /// <summary>
        /// Feeds the cloud totals (ToplamBorc, ToplamAlacak, Bakiye) and the four local ledger sums
        /// into CustomerCloudFinanceMath.ResolveResidual. A null cloud row contributes zeros.
        /// </summary>
        private static void ResolveResidualFinance(
            CloudCariDto cloud,
            decimal localSales,
            decimal inCloudSales,
            decimal localCols,
            decimal inCloudCols,
            out decimal openingDebt,
            out decimal openingCredit,
            out decimal openBalance)
        {
            CustomerCloudFinanceMath.ResolveResidual(
                cloud == null ? 0m : cloud.ToplamBorc,
                cloud == null ? 0m : cloud.ToplamAlacak,
                cloud == null ? 0m : cloud.Bakiye,
                localSales,
                inCloudSales,
                localCols,
                inCloudCols,
                out openingDebt,
                out openingCredit,
                out openBalance);
        }

        /// <summary>
        /// Builds the parameters for the finance-only UPDATE. The timestamp is bound as Utc to
        /// match that statement's parameter name.
        /// </summary>
        private static object BuildFinanceParams(
            int id,
            CloudCariDto cloud,
            decimal localSales,
            decimal inCloudSales,
            decimal localCols,
            decimal inCloudCols,
            string financeSyncedUtc)
        {
            ResolveResidualFinance(cloud, localSales, inCloudSales, localCols, inCloudCols,
                out var openingDebt, out var openingCredit, out var openBalance);
            // A negative open balance is clamped to zero, so -25 is stored as 0 while 40 stays 40.
            var balance = openBalance > 0m ? openBalance : 0m;
            return new
            {
                Id = id,
                Utc = financeSyncedUtc,
                Balance = (double)balance,
                OpeningDebt = (double)openingDebt,
                OpeningCredit = (double)openingCredit
            };
        }

        /// <summary>
        /// Shared by the insert and the full update, so both write identically trimmed text and the
        /// same resolved finance values. Decimals are bound as doubles, the type LocalCustomerRow
        /// reads these columns back as.
        /// </summary>
        private static DynamicParameters MapParams(
            CloudCariDto cloud,
            string cloudId,
            string kod,
            decimal localSales,
            decimal inCloudSales,
            decimal localCols,
            decimal inCloudCols,
            string financeSyncedUtc)
        {
            var p = new DynamicParameters();
            p.Add("FullName", (cloud.CariAdi ?? string.Empty).Trim());
            p.Add("Phone", (cloud.Telefon ?? string.Empty).Trim());
            p.Add("Email", (cloud.Email ?? string.Empty).Trim());
            p.Add("Address", (cloud.Adres ?? string.Empty).Trim());
            p.Add("IsActive", cloud.Durum ? 1 : 0);
            p.Add("CloudCariId", cloudId);
            p.Add("CariKodu", kod);
            p.Add("CariTipi", (cloud.CariTipi ?? string.Empty).Trim());
            // The group id goes through the same GUID normalization as the customer id, so
            // anything that is not a GUID is stored as an empty string.
            p.Add("CustomerGroupId", NormalizeCloudId(cloud.CustomerGroupId));
            p.Add("VergiDairesi", (cloud.VergiDairesi ?? string.Empty).Trim());
            p.Add("VergiNo", (cloud.VergiNo ?? string.Empty).Trim());
            p.Add("Tckn", (cloud.Tckn ?? string.Empty).Trim());

            ResolveResidualFinance(cloud, localSales, inCloudSales, localCols, inCloudCols,
                out var openingDebt, out var openingCredit, out var openBalance);
            var balance = openBalance > 0m ? openBalance : 0m;
            p.Add("OpeningDebt", (double)openingDebt);
            p.Add("OpeningCredit", (double)openingCredit);
            p.Add("Balance", (double)balance);
            // A null timestamp is stored as an empty string, which is also what the SELECT's
            // IFNULL yields for a missing value.
            p.Add("CloudFinanceSyncedUtc", financeSyncedUtc ?? string.Empty);
            return p;
        }

        /// <summary>
        /// Credit debt per customer counts a sale's whole NetTotal when its own payment type is
        /// 'credit' or 'veresiye', in any case. Otherwise only the credit portions of its split
        /// payments count. For example, a 100 sale paid 60 in cash and 40 as 'veresiye' adds 40.
        /// Cancelled and refund sales are excluded.
        /// </summary>
        private static void LoadLedgerMaps(
            SqliteConnection cn,
            SqliteTransaction tx,
            out Dictionary<int, decimal> localSalesDebt,
            out Dictionary<int, decimal> inCloudSalesDebt,
            out Dictionary<int, decimal> localCollections,
            out Dictionary<int, decimal> inCloudCollections)
        {
            localSalesDebt = new Dictionary<int, decimal>();
            inCloudSalesDebt = new Dictionary<int, decimal>();
            localCollections = new Dictionary<int, decimal>();
            inCloudCollections = new Dictionary<int, decimal>();

            foreach (var row in cn.Query<LedgerSumRow>(@"
SELECT s.CustomerId AS CustomerId,
       SUM(
           CASE
               WHEN LOWER(IFNULL(s.PaymentType,'')) IN ('credit','veresiye') THEN IFNULL(s.NetTotal, 0)
               ELSE IFNULL((
                   SELECT SUM(p.Amount) FROM LocalSalePayments p
                   WHERE p.LocalSaleId = s.LocalSaleId
                     AND LOWER(IFNULL(p.PaymentType,'')) IN ('credit','veresiye')
               ), 0)
           END
       ) AS Total
FROM LocalSales s
WHERE s.CustomerId IS NOT NULL
  AND IFNULL(s.Status,'') <> 'Cancelled'
  AND LOWER(IFNULL(s.PaymentType,'')) <> 'refund'
  AND (
        LOWER(IFNULL(s.PaymentType,'')) IN ('credit','veresiye')
        OR EXISTS (
            SELECT 1 FROM LocalSalePayments p
            WHERE p.LocalSaleId = s.LocalSaleId
              AND LOWER(IFNULL(p.PaymentType,'')) IN ('credit','veresiye')
        )
      )
GROUP BY s.CustomerId;", transaction: tx))
            {
                if (row != null)
                    localSalesDebt[row.CustomerId] = Convert.ToDecimal(row.Total);
            }

            // This is the same sum as above, limited to sales marked synced or already carrying a
            // CloudSaleId, which treats them as present in the cloud totals.
            foreach (var row in cn.Query<LedgerSumRow>(@"
SELECT s.CustomerId AS CustomerId,
       SUM(
           CASE
               WHEN LOWER(IFNULL(s.PaymentType,'')) IN ('credit','veresiye') THEN IFNULL(s.NetTotal, 0)
               ELSE IFNULL((
                   SELECT SUM(p.Amount) FROM LocalSalePayments p
                   WHERE p.LocalSaleId = s.LocalSaleId
                     AND LOWER(IFNULL(p.PaymentType,'')) IN ('credit','veresiye')
               ), 0)
           END
       ) AS Total
FROM LocalSales s
WHERE s.CustomerId IS NOT NULL
  AND IFNULL(s.Status,'') <> 'Cancelled'
  AND LOWER(IFNULL(s.PaymentType,'')) <> 'refund'
  AND (
        LOWER(IFNULL(s.SyncStatus,'')) = 'synced'
        OR length(trim(IFNULL(s.CloudSaleId,''))) > 0
      )
  AND (
        LOWER(IFNULL(s.PaymentType,'')) IN ('credit','veresiye')
        OR EXISTS (
            SELECT 1 FROM LocalSalePayments p
            WHERE p.LocalSaleId = s.LocalSaleId
              AND LOWER(IFNULL(p.PaymentType,'')) IN ('credit','veresiye')
        )
      )
GROUP BY s.CustomerId;", transaction: tx))
            {
                if (row != null)
                    inCloudSalesDebt[row.CustomerId] = Convert.ToDecimal(row.Total);
            }

            // Sums every collection per customer, whatever its sync state.
            foreach (var row in cn.Query<LedgerSumRow>(@"
SELECT CustomerId AS CustomerId, SUM(IFNULL(Amount, 0)) AS Total
FROM CustomerCollections
WHERE CustomerId IS NOT NULL
GROUP BY CustomerId;", transaction: tx))
            {
                if (row != null)
                    localCollections[row.CustomerId] = Convert.ToDecimal(row.Total);
            }

            // This is limited to collections marked synced or already carrying a CloudPaymentId.
            foreach (var row in cn.Query<LedgerSumRow>(@"
SELECT CustomerId AS CustomerId, SUM(IFNULL(Amount, 0)) AS Total
FROM CustomerCollections
WHERE CustomerId IS NOT NULL
  AND (
        LOWER(IFNULL(SyncStatus,'')) = 'synced'
        OR length(trim(IFNULL(CloudPaymentId,''))) > 0
      )
GROUP BY CustomerId;", transaction: tx))
            {
                if (row != null)
                    inCloudCollections[row.CustomerId] = Convert.ToDecimal(row.Total);
            }
        }

        /// <summary>
        /// Dapper maps each grouped sum into this row. Total is read as a double and then converted
        /// to decimal when stored in the maps.
        /// </summary>
        private sealed class LedgerSumRow
        {
            public int CustomerId { get; set; }
            public double Total { get; set; }
        }

        /// <summary>
        /// A row counts as pending when it has a queued push, or when it has no cloud id, a code
        /// starting with "CR" and a Pending or Failed status. Because a null status reads as
        /// 'Pending', a "CR" row with no status and no cloud id also counts.
        /// </summary>
        private static bool IsPendingLocalPush(LocalCustomerRow local, HashSet<int> pendingPushIds)
        {
            if (local == null)
                return false;
            if (pendingPushIds != null && pendingPushIds.Contains(local.Id))
                return true;

            var cloudId = (local.CloudCariId ?? string.Empty).Trim();
            var kod = NormalizeKod(local.CariKodu);
            var sync = (local.SyncStatus ?? string.Empty).Trim();
            return cloudId.Length == 0 &&
                   kod.StartsWith("CR", StringComparison.OrdinalIgnoreCase) &&
                   (sync.Equals("Pending", StringComparison.OrdinalIgnoreCase) ||
                    sync.Equals("Failed", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Mirrors the columns of the SELECT in ApplyCloudCustomers, with their IFNULL defaults
        /// already applied. The finance fields are changed in memory after an update.
        /// </summary>
        private sealed class LocalCustomerRow
        {
            public int Id { get; set; }
            public string FullName { get; set; }
            public string Phone { get; set; }
            public string Email { get; set; }
            public string Address { get; set; }
            public int IsActive { get; set; }
            public int IsDeleted { get; set; }
            public string CloudCariId { get; set; }
            public string CariKodu { get; set; }
            public string CariTipi { get; set; }
            public string CustomerGroupId { get; set; }
            public string VergiDairesi { get; set; }
            public string VergiNo { get; set; }
            public string Tckn { get; set; }
            public string SyncStatus { get; set; }
            public double OpeningDebt { get; set; }
            public double OpeningCredit { get; set; }
            public string CloudFinanceSyncedUtc { get; set; }
        }

        /// <summary>
        /// OptIn binds only the annotated properties to the success, message and data fields of the
        /// response.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        private sealed class CloudCariListEnvelope
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("data")]
            public CloudCariDto[] Data { get; set; }
        }

        /// <summary>
        /// Parses a trimmed GUID, braces included, and returns it in the lowercase hyphenated "D"
        /// form. Invalid input and Guid.Empty both return an empty string, which callers treat as
        /// having no id.
        /// </summary>
        private static string NormalizeCloudId(string id)
        {
            if (Guid.TryParse((id ?? string.Empty).Trim(), out var g) && g != Guid.Empty)
                return g.ToString("D");
            return string.Empty;
        }

        /// <summary>
        /// Trims and upper-cases with the invariant culture, so " c001 " becomes "C001" and
        /// comparisons are stable across machine cultures.
        /// </summary>
        private static string NormalizeKod(string kod)
        {
            return (kod ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Uses its own connection outside the apply transaction, and any error returns 0, since
        /// the count only feeds a log line.
        /// </summary>
        private static int CountLocalCustomers()
        {
            try
            {
                using (var cn = LocalDbContext.CreateOpenConnection())
                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(1) FROM Customers;";
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }
            }
            catch
            {
                return 0;
            }
        }
    }
}
