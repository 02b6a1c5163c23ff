/*
 * Pushes local product groups to the cloud in one JSON batch and stores the cloud ids it gets
 * back. EnqueueCategory adds a Pending SyncQueue row for a group. SyncPendingCategoriesAsync first
 * runs its guards: a static run gate, the PosSyncEnabled setting, the network state and the config
 * check. It then loads up to 200 candidates and posts them. On a non-success HTTP status every
 * batched queue row is marked Failed. On success ApplyCloudIds writes the ids back and marks those
 * rows Synced in one transaction. System "uncategorized" groups are filtered out when enqueuing,
 * loading and applying.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using BrilaTro.Data;

namespace BrilaTro.Services
{
    /// <summary>
    /// POS tərəfdə yaradılan/yenilənən məhsul qruplarını OblaLiaPOS-a göndərir və CloudId alır.
    /// </summary>
    public sealed class CategoryOutboundSyncService
    {
        /// <summary>
        /// Process-wide run flag shared by every instance: 0 means idle and 1 means a sync is
        /// running.
        /// </summary>
        private static int _syncGate;
        private readonly AppSettingsService _settings;

        public CategoryOutboundSyncService(AppSettingsService settings = null)
        {
            // A null argument makes the service build its own AppSettingsService.
            _settings = settings ?? new AppSettingsService();
        }

        /// <summary>
        /// Never throws, because the catch below turns any exception into a failed result. Guard
        /// exits return Skipped=true with Success left false.
        /// </summary>
        public async Task<CategoryOutboundSyncResult> SyncPendingCategoriesAsync()
        {
            // A second caller returns straight away instead of waiting. It returns before the try
            // block, so the finally does not clear the gate that the running call still holds.
            if (Interlocked.CompareExchange(ref _syncGate, 1, 0) != 0)
                return new CategoryOutboundSyncResult { Skipped = true, Message = "Outbound sync already running." };

            try
            {
                // The default is true, so sync runs when the setting is absent.
                if (!_settings.GetBool("PosSyncEnabled", true))
                    return new CategoryOutboundSyncResult { Skipped = true, Message = "POS sync disabled." };

                var baseUrl = CloudApiSettings.GetCloudBaseUrl(_settings);
                // The network state is refreshed only when a base URL is configured, even though
                // BuildConfig falls back to a default URL.
                if (!string.IsNullOrWhiteSpace(baseUrl))
                    await NetworkService.RefreshAsync(baseUrl).ConfigureAwait(false);

                if (!NetworkService.IsOnline())
                    return new CategoryOutboundSyncResult { Skipped = true, Message = "Offline." };

                var cfg = BuildConfig();
                if (!cfg.IsValid)
                    return new CategoryOutboundSyncResult { Skipped = true, Message = cfg.ValidationError ?? "Missing sync settings." };

                var pending = LoadCategoriesNeedingOutbound();
                if (pending.Count == 0)
                    return new CategoryOutboundSyncResult { Success = true, Message = "No outbound categories.", Attempted = 0 };

                // CategoryId becomes null when CloudId is blank or not a usable GUID, and the DTO
                // then leaves categoryId out of the JSON. A null Name is sent as an empty string.
                var batch = new PosSyncCategoryUpsertEnvelope
                {
                    Categories = pending.Select(p => new PosSyncCategoryUpsertItemDto
                    {
                        CategoryId = TryParseGuid(p.CloudId),
                        LocalCategoryId = p.LocalId.ToString(CultureInfo.InvariantCulture),
                        Name = p.Name ?? string.Empty,
                        Code = p.Code,
                        IsActive = p.IsActive,
                        FiscalSectionNo = p.FiscalSectionNo
                    }).ToList()
                };

                var json = SerializeJson(batch);
                var url = cfg.BaseUrl.TrimEnd('/') + "/api/pos-sync/product-categories/upsert";

                using (var http = CloudHttpClientFactory.Create(TimeSpan.FromSeconds(30)))
                using (var req = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    CloudApiSettings.ApplyAuthHeaders(req, _settings);
                    req.Content = new StringContent(json, Encoding.UTF8, "application/json");

                    using (var resp = await http.SendAsync(req).ConfigureAwait(false))
                    {
                        // The body is read before the status check so that a failure message can
                        // include the server's text.
                        var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!resp.IsSuccessStatusCode)
                        {
                            // The whole batch is one request, so every pending row is marked
                            // Failed together.
                            MarkQueueFailed(pending, "HTTP " + (int)resp.StatusCode);
                            return new CategoryOutboundSyncResult
                            {
                                Success = false,
                                Attempted = pending.Count,
                                Message = "HTTP " + (int)resp.StatusCode + ": " + body
                            };
                        }

                        // An empty body deserializes to null, which gives Synced=0 and the message
                        // "OK". Synced counts the returned items, including ones ApplyCloudIds
                        // later skips.
                        var result = DeserializeJson<PosSyncCategoryUpsertResponseDto>(body);
                        if (result?.Items != null)
                            ApplyCloudIds(result.Items);

                        return new CategoryOutboundSyncResult
                        {
                            Success = true,
                            Attempted = pending.Count,
                            Synced = result?.Items?.Count ?? 0,
                            Message = result?.Message ?? "OK"
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from serialization, HTTP, JSON parsing or the database land here.
                // Their queue rows keep whatever status they had.
                return new CategoryOutboundSyncResult { Success = false, Message = ex.Message };
            }
            finally
            {
                // Releases the gate only for the call that acquired it.
                Interlocked.Exchange(ref _syncGate, 0);
            }
        }

        public static void EnqueueCategory(long localGroupId)
        {
            // Non-positive ids are ignored.
            if (localGroupId <= 0) return;

            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                var meta = cn.QueryFirstOrDefault<(string CloudId, string Name)>(@"
SELECT CloudId, Name FROM ProductGroups WHERE Id=@Id LIMIT 1;", new { Id = localGroupId });
                // When no row exists, both tuple fields are null and the uncategorized check is
                // skipped, so the id is still enqueued.
                if ((meta.CloudId != null || meta.Name != null)
                    && ProductGroupLocalService.IsSystemUncategorized(meta.CloudId, meta.Name))
                    return;
            }

            // UTC round-trip ISO 8601 text, the same format used for every UpdatedAt written in
            // this class.
            var nowText = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            var idText = localGroupId.ToString(CultureInfo.InvariantCulture);

            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                // Allows at most one open (Pending or Failed) queue entry per group. Synced rows
                // do not block a new entry.
                var dup = cn.ExecuteScalar<int>(@"
SELECT COUNT(1) FROM SyncQueue
WHERE EntityType='ProductGroup' AND EntityId=@EntityId AND Status IN ('Pending','Failed');", new { EntityId = idText });
                if (dup > 0) return;

                // No payload is stored: the sync reads the current ProductGroups row when it
                // sends.
                cn.Execute(@"
INSERT INTO SyncQueue (LocalSaleId, EntityType, EntityId, Action, PayloadJson, Status, RetryCount, CreatedAt, UpdatedAt)
VALUES (NULL, 'ProductGroup', @EntityId, 'Upsert', NULL, 'Pending', 0, @Now, @Now);",
                    new { EntityId = idText, Now = nowText });
            }
        }

        /// <summary>
        /// Runs one UPDATE per group on a single connection with no transaction. Each update
        /// increments RetryCount and records the error. Groups batched only for a blank CloudId
        /// have no queue row and match nothing.
        /// </summary>
        private static void MarkQueueFailed(List<OutboundCategoryRow> pending, string error)
        {
            var nowText = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                foreach (var p in pending)
                {
                    cn.Execute(@"
UPDATE SyncQueue SET Status='Failed', LastError=@Err, RetryCount=RetryCount+1, UpdatedAt=@Now
WHERE EntityType='ProductGroup' AND EntityId=@EntityId AND Status IN ('Pending','Failed');",
                    new { EntityId = p.LocalId.ToString(CultureInfo.InvariantCulture), Err = error, Now = nowText });
                }
            }
        }

        /// <summary>
        /// Returns the union of queued group ids and active groups without a CloudId, ordered by Id
        /// and capped at 200 rows.
        /// </summary>
        private static List<OutboundCategoryRow> LoadCategoriesNeedingOutbound()
        {
            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                var queuedIds = cn.Query<string>(@"
SELECT DISTINCT EntityId FROM SyncQueue
WHERE EntityType='ProductGroup' AND Action='Upsert' AND Status IN ('Pending','Failed');").ToList();

                // The placeholder keeps the IN list non-empty when nothing is queued.
                var idList = queuedIds.Count > 0 ? queuedIds : new List<string> { "-1" };

                // EntityId is stored as text, so Id is cast for the IN test. A null IsActive
                // counts as active. Inactive groups with no CloudId are included only if queued.
                var rows = cn.Query<OutboundCategoryRow>(@"
SELECT g.Id AS LocalId, g.CloudId, g.Name, g.Code, COALESCE(g.IsActive, 1) AS IsActive, g.FiscalSectionNo
FROM ProductGroups g
WHERE CAST(g.Id AS TEXT) IN @QueuedIds
   OR (
     COALESCE(g.IsActive, 1) != 0
     AND (g.CloudId IS NULL OR TRIM(g.CloudId) = '')
   )
ORDER BY g.Id
LIMIT 200;",
                    new { QueuedIds = idList }).ToList();

                // Filters the SQL result again in memory. Queued ids are matched with an ordinal
                // comparison against the invariant-culture text of LocalId.
                if (queuedIds.Count > 0)
                {
                    var queuedSet = new HashSet<string>(queuedIds, StringComparer.Ordinal);
                    rows = rows.Where(r => string.IsNullOrWhiteSpace(r.CloudId)
                           || queuedSet.Contains(r.LocalId.ToString(CultureInfo.InvariantCulture))).ToList();
                }
                else
                {
                    rows = rows.Where(r => string.IsNullOrWhiteSpace(r.CloudId)).ToList();
                }

                // This filter runs after LIMIT 200, so a batch can hold fewer than 200 rows even
                // when more candidates exist.
                return rows.Where(r => !ProductGroupLocalService.IsSystemUncategorized(r.CloudId, r.Name)).ToList();
            }
        }

        /// <summary>
        /// All updates share one transaction. An exception before Commit leaves it uncommitted, and
        /// disposal rolls it back.
        /// </summary>
        private static void ApplyCloudIds(IEnumerable<PosSyncCategoryUpsertResultItemDto> items)
        {
            var nowText = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            // The named connection and writer scope label these writes in the SQLite diagnostics.
            // The connection is tagged by its hash code in hex.
            using (var cn = LocalDbContext.CreateOpenConnection("CategoryOutbound.ApplyCloudIds"))
            using (SqliteDiagLog.BeginWriterScope("CategoryOutbound.ApplyCloudIds",
                       "cn#" + cn.GetHashCode().ToString("X", CultureInfo.InvariantCulture)))
            using (var tx = cn.BeginTransaction())
            {
                foreach (var item in items)
                {
                    // A response item with no categoryId deserializes to Guid.Empty and is
                    // skipped.
                    if (item.CategoryId == Guid.Empty) continue;

                    // The echoed local id must parse as a positive integer, for example "42".
                    // Items with "abc" or "0" are skipped.
                    if (!long.TryParse(item.LocalCategoryId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var localId)
                        || localId <= 0)
                        continue;

                    var meta = cn.QueryFirstOrDefault<(string CloudId, string Name)>(@"
SELECT CloudId, Name FROM ProductGroups WHERE Id=@Id LIMIT 1;", new { Id = localId }, tx);
                    // Reads inside the transaction so the check sees this transaction's earlier
                    // writes.
                    if (ProductGroupLocalService.IsSystemUncategorized(meta.CloudId, meta.Name))
                        continue;

                    // Stores the GUID in "D" form: 36 characters with hyphens.
                    cn.Execute(@"
UPDATE ProductGroups SET CloudId=@CloudId, UpdatedAt=@Now WHERE Id=@Id;",
                        new { CloudId = item.CategoryId.ToString("D"), Now = nowText, Id = localId }, tx);

                    // Only open queue rows become Synced. Groups sent only for a blank CloudId
                    // just receive the id.
                    cn.Execute(@"
UPDATE SyncQueue SET Status='Synced', UpdatedAt=@Now
WHERE EntityType='ProductGroup' AND EntityId=@EntityId AND Status IN ('Pending','Failed');",
                        new { EntityId = localId.ToString(CultureInfo.InvariantCulture), Now = nowText }, tx);
                }

                tx.Commit();
            }
        }

        /// <summary>
        /// Blank text, unparseable text and Guid.Empty all give null, so the item is sent without a
        /// categoryId.
        /// </summary>
        private static Guid? TryParseGuid(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            return Guid.TryParse(value.Trim(), out var g) && g != Guid.Empty ? g : (Guid?)null;
        }

        /// <summary>
        /// Checks run in order and only the first failure is recorded: URL, then ApiKey, then
        /// TenantId, then FirmaId.
        /// </summary>
        private OutboundHttpConfig BuildConfig()
        {
            var baseUrl = CloudApiSettings.GetCloudBaseUrl(_settings);
            // Without a configured URL a built-in default is used, so the URL check below rarely
            // fails for a missing value.
            if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = "https://api.pos-cloud.example";

            var cfg = new OutboundHttpConfig
            {
                BaseUrl = baseUrl.Trim(),
                ApiKey = CloudApiSettings.GetApiKey(_settings),
                TenantId = CloudApiSettings.GetTenantId(_settings),
                FirmaId = CloudApiSettings.GetFirmaId(_settings)
            };

            // A relative value such as "api/host" fails the absolute-URI test.
            if (string.IsNullOrWhiteSpace(cfg.BaseUrl) || !Uri.TryCreate(cfg.BaseUrl, UriKind.Absolute, out _))
                cfg.ValidationError = "CloudBaseUrl invalid.";
            else if (string.IsNullOrWhiteSpace(cfg.ApiKey))
                cfg.ValidationError = "ApiKey missing.";
            else if (string.IsNullOrWhiteSpace(cfg.TenantId))
                cfg.ValidationError = "TenantId missing.";
            else if (string.IsNullOrWhiteSpace(cfg.FirmaId))
                cfg.ValidationError = "FirmaId missing.";

            cfg.IsValid = string.IsNullOrWhiteSpace(cfg.ValidationError);
            return cfg;
        }

        /// <summary>
        /// DataContractJsonSerializer writes the DataMember names, such as "categories", and the
        /// bytes are decoded as UTF-8.
        /// </summary>
        private static string SerializeJson<T>(T obj)
        {
            var ser = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                ser.WriteObject(ms, obj);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        private static T DeserializeJson<T>(string json) where T : class
        {
            // A blank body returns null without running the serializer. An object of another type
            // also yields null through the as cast.
            if (string.IsNullOrWhiteSpace(json)) return null;
            var ser = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return ser.ReadObject(ms) as T;
        }

        /// <summary>
        /// Holds the resolved settings. IsValid is true only when ValidationError is empty.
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
        /// Dapper fills this from the column aliases in LoadCategoriesNeedingOutbound.
        /// </summary>
        private sealed class OutboundCategoryRow
        {
            public long LocalId { get; set; }
            public string CloudId { get; set; }
            public string Name { get; set; }
            public string Code { get; set; }
            public bool IsActive { get; set; }
            public int? FiscalSectionNo { get; set; }
        }

        /// <summary>
        /// Root JSON object of the form {"categories":[...]}.
        /// </summary>
        [DataContract]
        private sealed class PosSyncCategoryUpsertEnvelope
        {
            [DataMember(Name = "categories")]
            public List<PosSyncCategoryUpsertItemDto> Categories { get; set; }
        }

        [DataContract]
        private sealed class PosSyncCategoryUpsertItemDto
        {
            /// <summary>
            /// With EmitDefaultValue=false, null fields are left out of the JSON instead of being
            /// sent as null.
            /// </summary>
            [DataMember(Name = "categoryId", EmitDefaultValue = false)]
            public Guid? CategoryId { get; set; }

            [DataMember(Name = "localCategoryId")]
            public string LocalCategoryId { get; set; }

            [DataMember(Name = "name")]
            public string Name { get; set; }

            [DataMember(Name = "code", EmitDefaultValue = false)]
            public string Code { get; set; }

            [DataMember(Name = "isActive")]
            public bool IsActive { get; set; }

            [DataMember(Name = "fiscalSectionNo", EmitDefaultValue = false)]
            public int? FiscalSectionNo { get; set; }
        }

        [DataContract]
        private sealed class PosSyncCategoryUpsertResponseDto
        {
            [DataMember(Name = "success")]
            public bool Success { get; set; }

            [DataMember(Name = "message")]
            public string Message { get; set; }

            [DataMember(Name = "items")]
            public List<PosSyncCategoryUpsertResultItemDto> Items { get; set; }
        }

        [DataContract]
        private sealed class PosSyncCategoryUpsertResultItemDto
        {
            /// <summary>
            /// Non-nullable: a missing field becomes Guid.Empty, which ApplyCloudIds skips.
            /// </summary>
            [DataMember(Name = "categoryId")]
            public Guid CategoryId { get; set; }

            [DataMember(Name = "localCategoryId")]
            public string LocalCategoryId { get; set; }

            [DataMember(Name = "created")]
            public bool Created { get; set; }
        }
    }

    /// <summary>
    /// Guard exits set Skipped and leave Success false. Attempted is the batch size and Synced is
    /// the returned item count.
    /// </summary>
    public sealed class CategoryOutboundSyncResult
    {
        public bool Success { get; set; }
        public bool Skipped { get; set; }
        public int Attempted { get; set; }
        public int Synced { get; set; }
        public string Message { get; set; }
    }
}
