/*
 * Pushes local product changes from the SQLite SyncQueue to a cloud HTTP endpoint in batches of at
 * most 200 and writes the returned cloud ids back into Products. Callers enqueue Upsert rows, or
 * Delete rows that carry a JSON snapshot, and then either await DrainPendingAndWaitAsync or call
 * RequestBackgroundSync. Both drive SyncPendingProductsAsync in repeated rounds. That method loads
 * a batch, posts it as one envelope and, on success, marks as Synced the queue rows that the
 * response echoes back. Static flags are shared by every instance in the process: one lets a
 * single batch run at a time, and two others keep a single background worker alive. The static
 * batch timestamp ties each batch to the queue rows that were already written when it was loaded.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrilaTro.Services
{
    /// <summary>
    /// POS → Cloud ürün outbound: SyncQueue.Product (idempotent upsert).
    /// </summary>
    public sealed class ProductOutboundSyncService
    {
        /// <summary>
        /// Settings source for the sync switch, the cloud URL, the auth headers and the credentials
        /// used to validate the config.
        /// </summary>
        private readonly AppSettingsService _settings;
        /// <summary>
        /// Process-wide 0/1 flag taken with CompareExchange, so concurrent callers across all
        /// instances get a Skipped result instead of sending a second overlapping batch.
        /// </summary>
        private static int _syncGate;
        /// <summary>
        /// Set to 1 while a background worker task exists, so RequestBackgroundSync starts no
        /// second worker.
        /// </summary>
        private static int _bgDrainRunning;
        /// <summary>
        /// Set to 1 by a request that arrives while a worker is running, so that worker runs one
        /// more drain pass before it stops.
        /// </summary>
        private static int _bgNeedsRerun;
        // Written under the sync gate just before a batch is loaded and read when its response
        // is applied.
        private static string _batchLoadedAt;

        /// <summary>
        /// A null argument falls back to a fresh AppSettingsService, so the static helpers can pass
        /// through whatever settings they were given.
        /// </summary>
        public ProductOutboundSyncService(AppSettingsService settings = null)
        {
            _settings = settings ?? new AppSettingsService();
        }

        /// <summary>
        /// Sends one batch of up to 200 products and reports Skipped, failed or succeeded, with the
        /// Attempted and Synced counts. Most failures come back as a result and are not thrown, so
        /// the drain loops branch on its fields.
        /// </summary>
        public async Task<ProductOutboundSyncResult> SyncPendingProductsAsync()
        {
            // Only the caller that flips the gate from 0 to 1 continues. The drain loops recognise
            // the exact message text returned here and retry after a delay.
            if (Interlocked.CompareExchange(ref _syncGate, 1, 0) != 0)
            {
                return new ProductOutboundSyncResult { Skipped = true, Message = "Outbound sync already running." };
            }

            try
            {
                // Passes true as the default argument, and when the result is false the round ends
                // here without loading or sending anything.
                if (!_settings.GetBool("PosSyncEnabled", true))
                {
                    return new ProductOutboundSyncResult { Skipped = true, Message = "POS sync disabled." };
                }

                var cloudBase = CloudApiSettings.GetCloudBaseUrl(_settings);
                // The network state is refreshed against the cloud host only when a base URL is
                // configured. Otherwise IsOnline answers from whatever state it already holds.
                if (!string.IsNullOrWhiteSpace(cloudBase))
                {
                    await NetworkService.RefreshAsync(cloudBase).ConfigureAwait(false);
                }

                if (!NetworkService.IsOnline())
                {
                    return new ProductOutboundSyncResult { Skipped = true, Message = "Offline." };
                }

                // Validation happens after the online check, so missing credentials are reported
                // only while the machine is online.
                var cfg = BuildConfig();
                if (!cfg.IsValid)
                {
                    return new ProductOutboundSyncResult { Skipped = true, Message = cfg.ValidationError ?? "Missing sync settings." };
                }

                // Stamped before the batch is read. A queue row touched after this moment has
                // UpdatedAt >= this value, so ApplyCloudIds leaves it Pending for the next round
                // instead of marking a newer edit as synced.
                _batchLoadedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                var pending = LoadProductsNeedingOutbound();
                if (pending.Count == 0)
                {
                    return new ProductOutboundSyncResult { Success = true, Message = "No outbound products.", Attempted = 0 };
                }

                // Delete rows are sent with IsActive false and IsDeleted true. Upsert rows send
                // IsActive as stored, and a blank or unparsable CloudId or category id becomes
                // null, which the contract then omits.
                var json = SerializeJson(new PosSyncProductUpsertEnvelope
                {
                    PersonnelCloudId = DesktopPosPermissions.CurrentPersonnelCloudId(),
                    Products = pending.Select(p => new PosSyncProductUpsertItemDto
                    {
                        ProductId = TryParseGuid(p.CloudId),
                        LocalProductId = p.LocalId.ToString(CultureInfo.InvariantCulture),
                        ProductName = p.Name ?? string.Empty,
                        Barcode = p.Barcode,
                        SalePrice = p.Price,
                        SalePrice2 = p.Price2,
                        SalePrice3 = p.Price3,
                        StockQuantity = p.StockQuantity,
                        VatRate = p.VatRate,
                        IsActive = p.IsActive && !p.IsDeleted,
                        IsScaleProduct = p.IsScaleProduct,
                        IsDeleted = p.IsDeleted,
                        CategoryId = TryParseGuid(p.CategoryCloudId)
                    }).ToList()
                });

                // TrimEnd keeps a base URL that ends with "/" from producing a double slash in
                // front of the endpoint path.
                var url = cfg.BaseUrl.TrimEnd('/') + "/api/pos-sync/products/upsert";
                // Each batch uses its own client with a 30 second timeout. A timeout or network
                // error throws into the catch below.
                using (var http = CloudHttpClientFactory.Create(TimeSpan.FromSeconds(30)))
                using (var req = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    CloudApiSettings.ApplyAuthHeaders(req, _settings);
                    req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    using (var resp = await http.SendAsync(req).ConfigureAwait(false))
                    {
                        var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // A non-success status marks every row of the batch Failed and bumps its
                        // RetryCount. Failed rows are still picked up by the next load, so they
                        // are retried.
                        if (!resp.IsSuccessStatusCode)
                        {
                            MarkQueueFailed(pending, "HTTP " + (int)resp.StatusCode);
                            return new ProductOutboundSyncResult
                            {
                                Success = false,
                                Attempted = pending.Count,
                                Message = "HTTP " + (int)resp.StatusCode + ": " + body
                            };
                        }

                        // A blank body yields null here. Then nothing is applied and Synced is 0,
                        // but the round still counts as a success.
                        var parsed = DeserializeJson<PosSyncProductUpsertResponseDto>(body);
                        if (parsed?.Items != null)
                        {
                            // Only products echoed in Items get a cloud id and have their queue
                            // rows closed. Rows the server does not mention stay Pending or
                            // Failed.
                            ApplyCloudIds(parsed.Items);
                        }

                        SyncPerfLog.Write(
                            "ProductOutboundSyncCompleted",
                            "attempted=" + pending.Count.ToString(CultureInfo.InvariantCulture) + " synced=" + (parsed?.Items?.Count ?? 0).ToString(CultureInfo.InvariantCulture));
                        // The follow-up is requested only when at least one product came back in
                        // Items.
                        if ((parsed?.Items?.Count ?? 0) > 0)
                            FastSaleMenuSyncState.RequestFollowUpAfterProducts(_settings);

                        return new ProductOutboundSyncResult
                        {
                            Success = true,
                            Attempted = pending.Count,
                            Synced = parsed?.Items?.Count ?? 0,
                            Message = parsed?.Message ?? "OK"
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including timeouts and JSON parse errors, become a failed result.
                // MarkQueueFailed is not called on this path, so RetryCount is left unchanged.
                return new ProductOutboundSyncResult { Success = false, Message = ex.Message };
            }
            finally
            {
                // Releasing the gate in finally reopens it on every return path, including the
                // early Skipped returns inside the try.
                Interlocked.Exchange(ref _syncGate, 0);
            }
        }

        /// <summary>
        /// Runs one UPDATE per batch row on its own connection and without a transaction. Delete
        /// and Upsert queue rows of the same product are both marked, and rows already Synced are
        /// left as they are.
        /// </summary>
        private static void MarkQueueFailed(List<OutboundProductRow> pending, string error)
        {
            var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            using (var cn = Data.LocalDbContext.CreateOpenConnection())
            {
                foreach (var p in pending)
                {
                    cn.Execute(@"
UPDATE SyncQueue SET Status='Failed', LastError=@Err, RetryCount=RetryCount+1, UpdatedAt=@Now
WHERE EntityType='Product' AND EntityId=@EntityId AND Status IN ('Pending','Failed');",
                        new { EntityId = p.LocalId.ToString(CultureInfo.InvariantCulture), Err = error, Now = now });
                }
            }
        }

        /// <summary>
        /// Ids of zero or less are ignored. The single id is enqueued on a fresh connection without
        /// a transaction.
        /// </summary>
        public static void EnqueueProduct(long localProductId)
        {
            if (localProductId <= 0) return;
            using (var cn = Data.LocalDbContext.CreateOpenConnection())
            {
                EnqueueProducts(new[] { localProductId }, cn, null);
            }
        }

        /// <summary>Checkout / favori yolları için: SyncQueue'ya tek satır (tekrar yok); voidUi beklemez. Aynı transaction içinde çağrılmalıdır.</summary>
        public static int EnqueueProducts(
            IEnumerable<long> localProductIds,
            SqliteConnection cn,
            SqliteTransaction tx)
        {
            // The connection is required. A null id list and an empty filtered list both return 0
            // without touching the database.
            if (cn == null) throw new ArgumentNullException(nameof(cn));
            if (localProductIds == null) return 0;
            // Drops non-positive ids and duplicates. For example, [5, 5, 0, 7] becomes [5, 7], so
            // at most one insert is made per product.
            var distinct = localProductIds.Where(x => x > 0).Distinct().ToList();
            if (distinct.Count == 0) return 0;

            // Open rows are read once up front, so the loop can tell per id whether to insert a
            // row or only touch the existing one.
            var pendingSet = LoadPendingProductEntityIds(cn, tx);
            var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            var enqueued = 0;
            // A single command with typed parameters is reused for every insert. It is bound to
            // the caller's transaction when one is given.
            using (var cmd = cn.CreateCommand())
            {
                if (tx != null) cmd.Transaction = tx;
                cmd.CommandText = @"
INSERT INTO SyncQueue (LocalSaleId, EntityType, EntityId, Action, PayloadJson, Status, RetryCount, CreatedAt, UpdatedAt)
VALUES (NULL, 'Product', @EntityId, 'Upsert', NULL, 'Pending', 0, @Now, @Now);";
                var pEntityId = cmd.Parameters.Add("@EntityId", SqliteType.Text);
                var pNow = cmd.Parameters.Add("@Now", SqliteType.Text);

                foreach (var localId in distinct)
                {
                    var entityId = localId.ToString(CultureInfo.InvariantCulture);
                    // The product already has an open row of either action. Bumping UpdatedAt
                    // keeps a batch that is already in flight from marking this newer change
                    // Synced, and no second row is added.
                    if (pendingSet.Contains(entityId))
                    {
                        cn.Execute(@"
UPDATE SyncQueue SET UpdatedAt=@Now
WHERE EntityType='Product' AND EntityId=@EntityId AND Status IN ('Pending','Failed');",
                            new { EntityId = entityId, Now = now }, tx);
                        continue;
                    }
                    pEntityId.Value = entityId;
                    pNow.Value = now;
                    cmd.ExecuteNonQuery();
                    pendingSet.Add(entityId);
                    enqueued++;
                }
            }

            // Counts only the newly inserted rows, not the ones whose UpdatedAt was only
            // refreshed.
            return enqueued;
        }

        /// <summary>
        /// Collects the EntityIds of open Product queue rows, with null and blank values skipped
        /// and the rest trimmed, for ordinal lookups.
        /// </summary>
        private static HashSet<string> LoadPendingProductEntityIds(SqliteConnection cn, SqliteTransaction tx)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            using (var cmd = cn.CreateCommand())
            {
                if (tx != null) cmd.Transaction = tx;
                cmd.CommandText = @"
SELECT EntityId FROM SyncQueue
WHERE EntityType='Product' AND Status IN ('Pending','Failed');";
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        if (dr.IsDBNull(0)) continue;
                        var entityId = dr.GetString(0);
                        if (!string.IsNullOrWhiteSpace(entityId)) set.Add(entityId.Trim());
                    }
                }
            }

            return set;
        }

        /// <summary>Push all pending products and wait (startup first sync).</summary>
        public static async Task<ProductOutboundSyncResult> DrainPendingAndWaitAsync(AppSettingsService settings = null)
        {
            // Returned as is when SyncPendingProductsAsync yields null on the very first round.
            var last = new ProductOutboundSyncResult { Success = true, Attempted = 0, Message = "No outbound products." };
            var svc = new ProductOutboundSyncService(settings);
            // Caps the work at 80 rounds of at most 200 products each. That is about 16,000
            // products per call, after which the last result is returned even if rows remain.
            for (var round = 0; round < 80; round++)
            {
                ProductOutboundSyncResult result;
                try
                {
                    result = await svc.SyncPendingProductsAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    return new ProductOutboundSyncResult { Success = false, Message = ex.Message };
                }

                if (result == null) return last;
                last = result;

                if (result.Skipped)
                {
                    // Matches the gate-busy message by exact text. Any other Skipped reason, such
                    // as offline or sync disabled, ends the wait at once.
                    if (string.Equals(result.Message, "Outbound sync already running.", StringComparison.Ordinal))
                    {
                        // Waits 400 ms before retrying while another caller holds the gate. This
                        // round still counts toward the 80.
                        await Task.Delay(400).ConfigureAwait(false);
                        continue;
                    }

                    return result;
                }

                if (!result.Success)
                    return result;

                // Stops when the batch was empty or the queue holds no open Product rows, whether
                // Pending or Failed.
                if (result.Attempted <= 0 || CountPendingProductQueue() <= 0)
                    return result;
            }

            return last;
        }

        /// <summary>
        /// Fire-and-forget: this returns at once and the drain runs on the thread pool. The
        /// settings of the call that starts the worker are used for all of its passes.
        /// </summary>
        public static void RequestBackgroundSync(AppSettingsService settings = null)
        {
            SyncPerfLog.Write("[SYNC-BG]", "Queue triggered");
            // Only the caller that flips _bgDrainRunning from 0 to 1 starts a worker. Later
            // callers just set the rerun flag, so a burst of triggers collapses into at most one
            // extra pass.
            if (Interlocked.CompareExchange(ref _bgDrainRunning, 1, 0) != 0)
            {
                Interlocked.Exchange(ref _bgNeedsRerun, 1);
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    SyncPerfLog.Write("[SYNC-BG]", "Worker started");
                    do
                    {
                        // Cleared before each pass, so only a request that arrives during this
                        // pass causes another one.
                        Interlocked.Exchange(ref _bgNeedsRerun, 0);
                        await DrainPendingAsync(settings).ConfigureAwait(false);
                    } while (Interlocked.Exchange(ref _bgNeedsRerun, 0) == 1);
                }
                catch (Exception ex)
                {
                    SyncPerfLog.Write("[SYNC-BG]", "Failed " + (ex.Message ?? string.Empty));
                }
                finally
                {
                    Interlocked.Exchange(ref _bgDrainRunning, 0);
                    // A request can set the rerun flag after the loop's last check but before the
                    // running flag is cleared. Checking again here restarts a worker so that
                    // request is not lost.
                    if (Interlocked.Exchange(ref _bgNeedsRerun, 0) == 1)
                        RequestBackgroundSync(settings);
                }
            });
        }

        /// <summary>
        /// Category outbound runs first, and a failure there is only logged, so the product rounds
        /// still run. The product loop mirrors DrainPendingAndWaitAsync but logs the outcomes
        /// instead of returning them.
        /// </summary>
        private static async Task DrainPendingAsync(AppSettingsService settings)
        {
            try
            {
                await new CategoryOutboundSyncService(settings).SyncPendingCategoriesAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                SyncPerfLog.Write("[SYNC-BG]", "Category outbound failed " + (ex.Message ?? string.Empty));
            }

            var svc = new ProductOutboundSyncService(settings);
            for (var round = 0; round < 80; round++)
            {
                // Times one round, including any 400 ms busy wait, for the log line.
                var sw = Stopwatch.StartNew();
                ProductOutboundSyncResult result;
                try
                {
                    result = await svc.SyncPendingProductsAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    SyncPerfLog.Write("[SYNC-BG]", "Failed " + (ex.Message ?? string.Empty));
                    break;
                }

                if (result == null) return;

                if (result.Skipped)
                {
                    if (string.Equals(result.Message, "Outbound sync already running.", StringComparison.Ordinal))
                    {
                        await Task.Delay(400).ConfigureAwait(false);
                        continue;
                    }

                    SyncPerfLog.Write("[SYNC-BG]", "Skipped " + (result.Message ?? string.Empty));
                    return;
                }

                if (!result.Success)
                {
                    SyncPerfLog.Write("[SYNC-BG]", "Failed " + (result.Message ?? string.Empty));
                    return;
                }

                // An empty batch means nothing was left to send, so the drain ends with an
                // "(empty)" log entry.
                if (result.Attempted <= 0)
                {
                    SyncPerfLog.Write("[SYNC-BG]", "Completed " + sw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms (empty)");
                    return;
                }

                SyncPerfLog.Write(
                    "[SYNC-BG]",
                    "Batch count=" + result.Attempted.ToString(CultureInfo.InvariantCulture) +
                    " synced=" + result.Synced.ToString(CultureInfo.InvariantCulture) +
                    " Completed " + sw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms");

                // Open queue rows are counted after each batch, and the drain stops once none
                // remain.
                if (CountPendingProductQueue() <= 0)
                    return;
            }
        }

        /// <summary>
        /// Local row kept for sync queue; Cloud receives isActive=false + isDeleted=true (soft delete only).
        /// </summary>
        public static void EnqueueProductDelete(
            long localProductId,
            string cloudId,
            string name,
            string barcode,
            decimal price,
            decimal stockQuantity,
            decimal vatRate)
        {
            // Convenience overload that uses its own connection and no transaction.
            using (var cn = Data.LocalDbContext.CreateOpenConnection())
            {
                EnqueueProductDelete(localProductId, cloudId, name, barcode, price, stockQuantity, vatRate, cn, null);
            }
        }

        public static void EnqueueProductDelete(
            long localProductId,
            string cloudId,
            string name,
            string barcode,
            decimal price,
            decimal stockQuantity,
            decimal vatRate,
            SqliteConnection cn,
            SqliteTransaction tx)
        {
            // Nothing is queued without a cloud id. A product that never reached the cloud gets no
            // delete row.
            if (localProductId <= 0 || string.IsNullOrWhiteSpace(cloudId) || cn == null) return;

            var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            var entityId = localProductId.ToString(CultureInfo.InvariantCulture);
            // The delete is stored as a JSON snapshot. LoadProductsNeedingOutbound rebuilds the
            // batch row from this payload and does not read the Products table for it. SalePrice2,
            // SalePrice3 and the category id are not carried in it.
            var payload = SerializeJson(new PosSyncProductUpsertItemDto
            {
                ProductId = TryParseGuid(cloudId),
                LocalProductId = entityId,
                ProductName = name ?? string.Empty,
                Barcode = barcode,
                SalePrice = price,
                SalePrice2 = 0m,
                SalePrice3 = 0m,
                StockQuantity = stockQuantity,
                VatRate = vatRate,
                IsActive = false,
                IsDeleted = true
            });

            // Open Upsert and Delete rows for the product are removed first, so afterwards only
            // this Delete row is open for it.
            cn.Execute(@"
DELETE FROM SyncQueue
WHERE EntityType='Product' AND EntityId=@EntityId AND Status IN ('Pending','Failed');", new { EntityId = entityId }, tx);

            cn.Execute(@"
INSERT INTO SyncQueue (LocalSaleId, EntityType, EntityId, Action, PayloadJson, Status, RetryCount, CreatedAt, UpdatedAt)
VALUES (NULL, 'Product', @EntityId, 'Delete', @PayloadJson, 'Pending', 0, @Now, @Now);",
                new { EntityId = entityId, PayloadJson = payload, Now = now }, tx);
        }

        /// <summary>
        /// Builds the batch with Delete rows first, taken from the queue payloads, and then Upsert
        /// rows read from Products. The combined list is capped at 200.
        /// </summary>
        private static List<OutboundProductRow> LoadProductsNeedingOutbound()
        {
            using (var cn = Data.LocalDbContext.CreateOpenConnection())
            {
                var list = new List<OutboundProductRow>();

                foreach (var row in cn.Query<(string EntityId, string PayloadJson)>(
                             @"
SELECT EntityId, PayloadJson FROM SyncQueue
WHERE EntityType='Product' AND Action='Delete' AND Status IN ('Pending','Failed')
  AND PayloadJson IS NOT NULL AND TRIM(PayloadJson) != '';").AsList())
                {
                    // A blank payload yields null and is skipped, leaving the queue row open.
                    // Malformed JSON throws and ends the whole round in the caller's catch.
                    var dto = DeserializeJson<PosSyncProductUpsertItemDto>(row.PayloadJson);
                    if (dto == null) continue;
                    var localId = 0L;
                    // The queue EntityId is preferred. If it is not a positive integer, the id
                    // inside the payload is used, and 0 when that also fails.
                    if (!long.TryParse(row.EntityId, NumberStyles.Integer, CultureInfo.InvariantCulture, out localId))
                        localId = 0L;

                    list.Add(new OutboundProductRow
                    {
                        LocalId = localId > 0 ? localId : (long.TryParse(dto.LocalProductId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var x) ? x : 0L),
                        CloudId = dto.ProductId?.ToString("D"),
                        Name = dto.ProductName,
                        Barcode = dto.Barcode,
                        Price = dto.SalePrice,
                        Price2 = dto.SalePrice2,
                        Price3 = dto.SalePrice3,
                        StockQuantity = dto.StockQuantity,
                        VatRate = dto.VatRate,
                        IsActive = false,
                        IsDeleted = true,
                        QueueAction = "Delete"
                    });
                }

                var queuedIds = cn.Query<string>(
                    @"
SELECT DISTINCT EntityId FROM SyncQueue
WHERE EntityType='Product' AND Action='Upsert' AND Status IN ('Pending','Failed');").AsList();
                // The "-1" placeholder keeps the list non-empty, so Dapper's expansion of IN
                // @QueuedIds always has at least one value.
                var queuedList = queuedIds.Count > 0 ? queuedIds : new List<string> { "-1" };

                // Selects products that either have an open Upsert row or are active with a blank
                // CloudId, even when not queued. They are ordered by Id and limited to 200 before
                // the deletes are counted.
                var upserts = cn.Query<OutboundProductRow>(
                    @"
SELECT p.Id AS LocalId, p.CloudId, p.Name, p.Barcode, p.Price, p.Price2, p.Price3, p.StockQuantity, p.VatRate,
       COALESCE(p.IsActive, 1) AS IsActive, COALESCE(p.IsScaleProduct, 0) AS IsScaleProduct,
       g.CloudId AS CategoryCloudId
FROM Products p
LEFT JOIN ProductGroups g ON g.Id = p.ProductGroupId
WHERE CAST(p.Id AS TEXT) IN @QueuedIds
   OR (
     COALESCE(p.IsActive, 1) != 0
     AND (p.CloudId IS NULL OR TRIM(p.CloudId) = '')
   )
ORDER BY p.Id
LIMIT 200;", new { QueuedIds = queuedList }).AsList();

                // Keeps rows that have no CloudId or that are queued. A queued product that
                // already has a CloudId is still sent, and its productId is then included.
                if (queuedIds.Count > 0)
                {
                    var queuedSet = new HashSet<string>(queuedIds, StringComparer.Ordinal);
                    upserts = upserts
                        .Where(r => string.IsNullOrWhiteSpace(r.CloudId) ||
                                    queuedSet.Contains(r.LocalId.ToString(CultureInfo.InvariantCulture)))
                        .ToList();
                }
                else
                {
                    upserts = upserts.Where(r => string.IsNullOrWhiteSpace(r.CloudId)).ToList();
                }

                // Rows mapped from Products get the Upsert action and are never flagged as
                // deleted.
                foreach (var row in upserts)
                {
                    row.IsDeleted = false;
                    row.QueueAction = "Upsert";
                    list.Add(row);
                }

                // Deletes come first in the list. With 150 deletes and 200 upserts loaded, the
                // batch is the 150 deletes plus the first 50 upserts.
                return list.Take(200).ToList();
            }
        }

        /// <summary>
        /// Counts open Product rows of both actions, Failed ones included. The drain loops use this
        /// to decide whether another round is needed.
        /// </summary>
        public static int CountPendingProductQueue()
        {
            using (var cn = Data.LocalDbContext.CreateOpenConnection())
            {
                return cn.ExecuteScalar<int>(@"
SELECT COUNT(1) FROM SyncQueue
WHERE EntityType='Product' AND Status IN ('Pending','Failed');");
            }
        }

        /// <summary>
        /// Writes the cloud ids and closes the matching queue rows in a single transaction, so a
        /// failure part way through commits none of them.
        /// </summary>
        private static void ApplyCloudIds(IEnumerable<PosSyncProductUpsertResultItemDto> items)
        {
            var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            using (var cn = Data.LocalDbContext.CreateOpenConnection("ProductOutbound.ApplyCloudIds"))
            using (SqliteDiagLog.BeginWriterScope("ProductOutbound.ApplyCloudIds", "cn#" + cn.GetHashCode().ToString("X", CultureInfo.InvariantCulture)))
            using (var tx = cn.BeginTransaction())
            {
                foreach (var item in items)
                {
                    // A missing productId deserialises to Guid.Empty and is skipped. Items whose
                    // local id is unparsable or not positive are skipped too.
                    if (item.ProductId == Guid.Empty) continue;
                    if (!long.TryParse(item.LocalProductId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var localId)) continue;
                    if (localId <= 0) continue;

                    // Deleted products that are echoed back also have their CloudId rewritten
                    // here.
                    cn.Execute(@"
UPDATE Products SET CloudId=@CloudId, UpdatedAt=@Now WHERE Id=@Id;", new
                    {
                        CloudId = item.ProductId.ToString("D"),
                        Now = now,
                        Id = localId
                    }, tx);

                    // Every open queue row for this product last written before the batch was
                    // loaded is marked Synced, whether it is an Upsert or a Delete.
                    cn.Execute(@"
UPDATE SyncQueue SET Status='Synced', UpdatedAt=@Now
WHERE EntityType='Product' AND EntityId=@EntityId AND Status IN ('Pending','Failed')
  AND UpdatedAt < @LoadedAt;", new
                    {
                        EntityId = localId.ToString(CultureInfo.InvariantCulture),
                        Now = now,
                        LoadedAt = _batchLoadedAt
                    }, tx);
                }

                tx.Commit();
            }
        }

        /// <summary>
        /// Blank, unparsable and all-zero values become null, so the contract omits the field
        /// rather than sending an empty id.
        /// </summary>
        private static Guid? TryParseGuid(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            if (Guid.TryParse(value.Trim(), out var g) && g != Guid.Empty) return g;
            return null;
        }

        /// <summary>
        /// Reads the cloud URL again, using a built-in default when it is unset. Validation stops
        /// at the first problem, in this order: URL, ApiKey, TenantId, FirmaId.
        /// </summary>
        private OutboundHttpConfig BuildConfig()
        {
            var baseUrl = CloudApiSettings.GetCloudBaseUrl(_settings);
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                baseUrl = "https://api.pos-cloud.example";
            }

            var cfg = new OutboundHttpConfig
            {
                BaseUrl = baseUrl.Trim(),
                ApiKey = CloudApiSettings.GetApiKey(_settings),
                TenantId = CloudApiSettings.GetTenantId(_settings),
                FirmaId = CloudApiSettings.GetFirmaId(_settings)
            };
            // The URL must parse as an absolute URI. A relative value fails even if it is not
            // blank.
            if (string.IsNullOrWhiteSpace(cfg.BaseUrl) || !Uri.TryCreate(cfg.BaseUrl, UriKind.Absolute, out _))
            {
                cfg.ValidationError = "CloudBaseUrl invalid.";
            }
            else if (string.IsNullOrWhiteSpace(cfg.ApiKey))
            {
                cfg.ValidationError = "ApiKey missing.";
            }
            else if (string.IsNullOrWhiteSpace(cfg.TenantId))
            {
                cfg.ValidationError = "TenantId missing.";
            }
            else if (string.IsNullOrWhiteSpace(cfg.FirmaId))
            {
                cfg.ValidationError = "FirmaId missing.";
            }

            // IsValid is derived only from whether an error message was set.
            cfg.IsValid = string.IsNullOrWhiteSpace(cfg.ValidationError);
            return cfg;
        }

        /// <summary>
        /// Holds the resolved connection values together with the first validation error found, if
        /// any.
        /// </summary>
        private sealed class OutboundHttpConfig
        {
            public string BaseUrl;
            public string ApiKey;
            public string TenantId;
            public string FirmaId;
            public string ValidationError;
            public bool IsValid;
        }

        /// <summary>
        /// A batch entry. Dapper fills it from the Products query by matching column aliases, and
        /// Delete entries are filled from the queue payload.
        /// </summary>
        private sealed class OutboundProductRow
        {
            public long LocalId { get; set; }
            public string CloudId { get; set; }
            public string Name { get; set; }
            public string Barcode { get; set; }
            public decimal Price { get; set; }
            public decimal Price2 { get; set; }
            public decimal Price3 { get; set; }
            public decimal StockQuantity { get; set; }
            public decimal VatRate { get; set; }
            public bool IsActive { get; set; }
            public bool IsScaleProduct { get; set; }
            public bool IsDeleted { get; set; }
            public string CategoryCloudId { get; set; }
            public string QueueAction { get; set; }
        }

        /// <summary>
        /// Request body. A null personnelCloudId is left out of the JSON.
        /// </summary>
        [DataContract]
        private sealed class PosSyncProductUpsertEnvelope
        {
            [DataMember(Name = "personnelCloudId", EmitDefaultValue = false)]
            public Guid? PersonnelCloudId { get; set; }

            [DataMember(Name = "products")]
            public List<PosSyncProductUpsertItemDto> Products { get; set; }
        }

        /// <summary>
        /// Wire shape of one product. It is used in the request list and also as the stored Delete
        /// payload, so its field names must stay the same for already queued rows to read back.
        /// </summary>
        [DataContract]
        private sealed class PosSyncProductUpsertItemDto
        {
            [DataMember(Name = "productId", EmitDefaultValue = false)]
            public Guid? ProductId { get; set; }

            [DataMember(Name = "localProductId")]
            public string LocalProductId { get; set; }

            [DataMember(Name = "productName")]
            public string ProductName { get; set; }

            [DataMember(Name = "barcode", EmitDefaultValue = false)]
            public string Barcode { get; set; }

            [DataMember(Name = "salePrice")]
            public decimal SalePrice { get; set; }

            [DataMember(Name = "salePrice2")]
            public decimal SalePrice2 { get; set; }

            [DataMember(Name = "salePrice3")]
            public decimal SalePrice3 { get; set; }

            [DataMember(Name = "stockQuantity")]
            public decimal StockQuantity { get; set; }

            [DataMember(Name = "vatRate")]
            public decimal VatRate { get; set; }

            [DataMember(Name = "isActive")]
            public bool IsActive { get; set; }

            [DataMember(Name = "isScaleProduct")]
            public bool IsScaleProduct { get; set; }

            [DataMember(Name = "isDeleted")]
            public bool IsDeleted { get; set; }

            [DataMember(Name = "categoryId", EmitDefaultValue = false)]
            public Guid? CategoryId { get; set; }
        }

        /// <summary>
        /// Response body. Only Items and Message are read. The Success field is not consulted, so
        /// the HTTP status alone decides failure.
        /// </summary>
        [DataContract]
        private sealed class PosSyncProductUpsertResponseDto
        {
            [DataMember(Name = "success")]
            public bool Success { get; set; }

            [DataMember(Name = "message")]
            public string Message { get; set; }

            [DataMember(Name = "items")]
            public List<PosSyncProductUpsertResultItemDto> Items { get; set; }
        }

        /// <summary>
        /// The server echoes localProductId as a string. It is parsed back to a positive long
        /// before Products is updated.
        /// </summary>
        [DataContract]
        private sealed class PosSyncProductUpsertResultItemDto
        {
            [DataMember(Name = "productId")]
            public Guid ProductId { get; set; }

            [DataMember(Name = "localProductId")]
            public string LocalProductId { get; set; }

            [DataMember(Name = "created")]
            public bool Created { get; set; }
        }

        /// <summary>
        /// Serialises with DataContractJsonSerializer, so member names come from the DataMember
        /// attributes. The output is returned as a UTF-8 string.
        /// </summary>
        private static string SerializeJson<T>(T obj)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, obj);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Returns null for blank input or a root of the wrong type. Malformed JSON makes
        /// ReadObject throw a SerializationException.
        /// </summary>
        private static T DeserializeJson<T>(string json)
            where T : class
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return serializer.ReadObject(ms) as T;
            }
        }
    }
}
