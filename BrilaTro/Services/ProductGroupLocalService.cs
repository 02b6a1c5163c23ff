/*
 * Keeps product groups in a local SQLite database through Dapper: it reads, creates, edits and
 * removes groups, and normalizes their fiscal section numbers and VAT rates. One system
 * "uncategorized" group is recognized by its cloud id or by its name. Editor reads hide it, writes
 * refuse to create or rename a group to it, and a merge routine collapses duplicates into one
 * keeper row before the editor list is loaded. Instance methods work on connections they open
 * themselves, while the static helpers take the caller's connection and transaction so they can
 * run inside a larger write. Inserts and edits enqueue the group for outbound sync, and removals
 * drop its pending SyncQueue rows.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;
using BrilaTro.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace BrilaTro.Services
{
    public sealed class ProductGroupLocalService
    {
        /// <summary>Sistem kategorisinin bulut kimliği.</summary>
        public const string UncategorizedCloudId = "__oblalia_uncategorized__";
        /// <summary>
        /// Matched after trimming and ignoring case, so "kategorisiz " also counts as the system
        /// group.
        /// </summary>
        public const string UncategorizedName = "Kategorisiz";

        /// <summary>
        /// Null inputs are treated as empty strings. Either test alone is enough: a row carrying
        /// the system cloud id counts whatever its name, and a row named like the system group
        /// counts whatever its cloud id.
        /// </summary>
        public static bool IsSystemUncategorized(string cloudId, string name)
        {
            if (string.Equals((cloudId ?? string.Empty).Trim(), UncategorizedCloudId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return string.Equals((name ?? string.Empty).Trim(), UncategorizedName, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSystemUncategorized(LocalProductGroup group)
        {
            // A null group is never the system group, which also covers lookups that found no row.
            return group != null && IsSystemUncategorized(group.CloudId, group.Name);
        }

        /// <summary>Aktif gruplar; Kategorisiz listelenmez.</summary>
        public List<LocalProductGroup> GetActiveGroups()
        {
            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                // Rows are normalized before the system group is filtered out, and the SQL
                // ordering by DisplayOrder then Name is kept. Unlike GetEditableGroups, no
                // duplicate merge runs first.
                return NormalizeLoadedGroups(cn.Query<LocalProductGroup>(@"
SELECT Id, CloudId, Name, Code, IsActive, DisplayOrder, FiscalSectionNo, VatRate, UpdatedAt
FROM ProductGroups
WHERE IsActive = 1
ORDER BY DisplayOrder, Name"))
                    .Where(g => !IsSystemUncategorized(g))
                    .ToList();
            }
        }

        /// <summary>Tüm gruplar (pasifler dahil).</summary>
        public List<LocalProductGroup> GetAllGroups()
        {
            // Builds its own connection instead of using the shared helper so each phase (create,
            // open, query, map, dispose) can be timed and written to the group diagnostics log,
            // together with any writer currently holding the database.
            var sw = Stopwatch.StartNew();
            SqliteDiagLog.Group("BEGIN");
            SqliteDiagLog.Group("db-path " + LocalDbContext.DatabaseFilePath);
            SqliteDiagLog.Group(string.Format(CultureInfo.InvariantCulture,
                "pre-open activeWriters={0} writerOp={1} writerThread={2} callerThread={3}",
                SqliteDiagLog.ActiveWriterCount,
                string.IsNullOrEmpty(SqliteDiagLog.CurrentWriterOp) ? "-" : SqliteDiagLog.CurrentWriterOp,
                SqliteDiagLog.CurrentWriterThread,
                Thread.CurrentThread.ManagedThreadId));

            var openSw = Stopwatch.StartNew();
            var cn = new SqliteConnection(LocalDbContext.ConnectionString);
            SqliteDiagLog.Group("connection-create ms=" + openSw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
            SqliteDiagLog.Group("connection-string-mode=ReadWriteCreate cache=Private");
            SqliteDiagLog.Group("default-timeout-sec=" + cn.DefaultTimeout.ToString(CultureInfo.InvariantCulture));

            SqliteDiagLog.Group("connection-open-start");
            openSw.Restart();
            try
            {
                cn.Open();
            }
            catch (SqliteException ex)
            {
                long openMs = openSw.ElapsedMilliseconds;
                SqliteDiagLog.Busy(string.Format(CultureInfo.InvariantCulture,
                    "operation=GetAllGroups.Open elapsed={0} dbPath={1} thread={2} sqliteCode={3} message={4} activeWriters={5} writerOp={6}",
                    openMs,
                    LocalDbContext.DatabaseFilePath,
                    Thread.CurrentThread.ManagedThreadId,
                    ex.SqliteErrorCode,
                    ex.Message,
                    SqliteDiagLog.ActiveWriterCount,
                    string.IsNullOrEmpty(SqliteDiagLog.CurrentWriterOp) ? "-" : SqliteDiagLog.CurrentWriterOp));
                cn.Dispose();
                throw;
            }

            long openElapsed = openSw.ElapsedMilliseconds;
            SqliteDiagLog.Group("connection-open-end ms=" + openElapsed.ToString(CultureInfo.InvariantCulture));
            // An open that succeeds but takes 500 ms or more, for example 730 ms, is also reported
            // as a busy wait.
            if (openElapsed >= 500)
            {
                SqliteDiagLog.Busy(string.Format(CultureInfo.InvariantCulture,
                    "operation=GetAllGroups.OpenWait elapsed={0} dbPath={1} thread={2} activeWriters={3} writerOp={4}",
                    openElapsed,
                    LocalDbContext.DatabaseFilePath,
                    Thread.CurrentThread.ManagedThreadId,
                    SqliteDiagLog.ActiveWriterCount,
                    string.IsNullOrEmpty(SqliteDiagLog.CurrentWriterOp) ? "-" : SqliteDiagLog.CurrentWriterOp));
            }

            try
            {
                SqliteDiagLog.Group("query-start");
                var querySw = Stopwatch.StartNew();
                // With buffered set to false, rows are streamed, which makes the first-row time
                // measurable. The foreach must finish before the connection is disposed, because
                // the reader depends on it staying open.
                var rows = cn.Query<LocalProductGroup>(@"
SELECT Id, CloudId, Name, Code, IsActive, DisplayOrder, FiscalSectionNo, VatRate, UpdatedAt
FROM ProductGroups
ORDER BY DisplayOrder, Name", buffered: false);
                var firstRowLogged = false;
                var buffered = new List<LocalProductGroup>();
                foreach (var row in rows)
                {
                    if (!firstRowLogged)
                    {
                        firstRowLogged = true;
                        SqliteDiagLog.Group("first-row ms=" + querySw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
                    }

                    buffered.Add(row);
                }

                // An empty table still logs a first-row entry, marked as empty.
                if (!firstRowLogged)
                {
                    SqliteDiagLog.Group("first-row ms=" + querySw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " (empty)");
                }

                SqliteDiagLog.Group("query-complete ms=" + querySw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)
                    + " rows=" + buffered.Count.ToString(CultureInfo.InvariantCulture));

                var mapSw = Stopwatch.StartNew();
                // A List is passed, so normalization changes these rows in place without copying
                // them.
                var result = NormalizeLoadedGroups(buffered);
                SqliteDiagLog.Group("mapping ms=" + mapSw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)
                    + " groups=" + result.Count.ToString(CultureInfo.InvariantCulture));

                var disposeSw = Stopwatch.StartNew();
                // Disposed explicitly rather than through using, so the dispose time can be
                // logged.
                cn.Dispose();
                SqliteDiagLog.Group("dispose ms=" + disposeSw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
                SqliteDiagLog.Group("TOTAL ms=" + sw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));

                return result;
            }
            catch
            {
                // A failure during dispose is swallowed so that the query or mapping exception is
                // the one rethrown.
                try
                {
                    cn.Dispose();
                }
                catch
                {
                }

                SqliteDiagLog.Group("TOTAL ms=" + sw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " (failed)");
                throw;
            }
        }

        /// <summary>Ürün Grupları ekranı — sistem Kategorisiz grubu ve pasif gruplar gizlenir.</summary>
        public List<LocalProductGroup> GetEditableGroups()
        {
            // Runs the duplicate merge in its own write transaction on every call. Products of
            // extra system groups are therefore already moved to the keeper before the list is
            // read and filtered.
            RelocateUncategorizedProductsAndRemoveGroups();
            return GetAllGroups()
                .Where(g => !IsSystemUncategorized(g) && g.IsActive)
                .ToList();
        }

        /// <summary>
        /// Materializes the rows only when they are not already a List. Each row's VAT rate and
        /// section number are rewritten in memory only. For example, a stored rate of 0.18 becomes
        /// 18 percent, which is 18, 17, 8 and 2 away from 0, 1, 10 and 20, so it is returned as 20.
        /// </summary>
        private static List<LocalProductGroup> NormalizeLoadedGroups(IEnumerable<LocalProductGroup> rows)
        {
            var list = rows as List<LocalProductGroup> ?? rows.ToList();
            foreach (var g in list)
            {
                g.VatRate = NormalizeGroupVatRate(g.VatRate);
                g.FiscalSectionNo = NormalizeFiscalSectionNo(g.FiscalSectionNo);
            }

            return list;
        }

        /// <summary>Sistem Kategorisiz grubunun id'si (yoksa oluşturur).</summary>
        public static long EnsureUnmatchedLocalGroup(SqliteConnection cn, SqliteTransaction tx)
        {
            // Looks first by cloud id, then by name, lowest Id first. A row found by name is
            // claimed by stamping the system cloud id and reactivating it. Otherwise a new row is
            // inserted with DisplayOrder 100000 and VAT 0. All statements run on tx, which must
            // belong to cn.
            if (cn == null)
            {
                throw new ArgumentNullException("cn");
            }

            var byCloud = cn.QueryFirstOrDefault<long?>(@"
SELECT Id FROM ProductGroups
WHERE lower(trim(COALESCE(CloudId,''))) = lower(@CloudId)
ORDER BY Id LIMIT 1;", new { CloudId = UncategorizedCloudId }, tx);
            if (byCloud.HasValue && byCloud.Value > 0)
            {
                return byCloud.Value;
            }

            var byName = cn.QueryFirstOrDefault<long?>(@"
SELECT Id FROM ProductGroups
WHERE lower(trim(COALESCE(Name,''))) = lower(@Name)
ORDER BY Id LIMIT 1;", new { Name = UncategorizedName }, tx);
            if (byName.HasValue && byName.Value > 0)
            {
                cn.Execute(@"
UPDATE ProductGroups
SET CloudId = @CloudId,
    IsActive = 1,
    UpdatedAt = @UpdatedAt
WHERE Id = @Id;", new
                {
                    CloudId = UncategorizedCloudId,
                    Id = byName.Value,
                    UpdatedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                }, tx);
                return byName.Value;
            }

            // The insert and last_insert_rowid() run in one command, so the scalar is the new
            // row's Id.
            return cn.ExecuteScalar<long>(@"
INSERT INTO ProductGroups (CloudId, Name, Code, IsActive, DisplayOrder, FiscalSectionNo, VatRate, UpdatedAt)
VALUES (@CloudId, @Name, NULL, 1, 100000, NULL, 0, @UpdatedAt);
SELECT last_insert_rowid();", new
            {
                CloudId = UncategorizedCloudId,
                Name = UncategorizedName,
                UpdatedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            }, tx);
        }

        /// <summary>Yinelenen Kategorisiz gruplarını tek gruba birleştirir, fazlalarını siler.</summary>
        public static void RelocateUncategorizedProductsAndRemoveGroups()
        {
            // Registers a named writer scope for the diagnostics log. The commit is reached only
            // if the merge completes; an exception disposes the transaction uncommitted.
            using (var cn = LocalDbContext.CreateOpenConnection("RelocateUncategorized"))
            using (SqliteDiagLog.BeginWriterScope("RelocateUncategorized", "cn#" + cn.GetHashCode().ToString("X", CultureInfo.InvariantCulture)))
            using (var tx = cn.BeginTransaction())
            {
                RelocateUncategorizedProductsAndRemoveGroups(cn, tx);
                tx.Commit();
            }
        }

        public static void RelocateUncategorizedProductsAndRemoveGroups(SqliteConnection cn, SqliteTransaction tx)
        {
            // A null connection is a silent no-op here, while EnsureUnmatchedLocalGroup throws for
            // the same input.
            if (cn == null)
            {
                return;
            }

            // Collects every row that matches by name or by cloud id, in ascending Id order.
            var uncategorizedIds = cn.Query<long>(@"
SELECT Id FROM ProductGroups
WHERE lower(trim(COALESCE(Name,''))) = lower(@Name)
   OR lower(trim(COALESCE(CloudId,''))) = lower(@CloudId)
ORDER BY Id;",
                new { Name = UncategorizedName, CloudId = UncategorizedCloudId },
                tx).ToList();

            if (uncategorizedIds.Count == 0)
            {
                return;
            }

            // The keeper is the lowest Id carrying the system cloud id, or else the lowest Id
            // matching by name. Example: rows 4 (name only) and 9 (cloud id) give keeper 9, and
            // row 4 is removed.
            var keeper = cn.QueryFirstOrDefault<long?>(@"
SELECT Id FROM ProductGroups
WHERE lower(trim(COALESCE(CloudId,''))) = lower(@CloudId)
ORDER BY Id LIMIT 1;", new { CloudId = UncategorizedCloudId }, tx);

            if (!keeper.HasValue || keeper.Value <= 0)
            {
                keeper = uncategorizedIds[0];
            }

            // The keeper is rewritten to the canonical cloud id and name and reactivated even when
            // it is the only match, so a lone name-only row gets the cloud id.
            cn.Execute(@"
UPDATE ProductGroups
SET CloudId = @CloudId,
    Name = @Name,
    IsActive = 1,
    UpdatedAt = @UpdatedAt
WHERE Id = @Id;",
                new
                {
                    Id = keeper.Value,
                    CloudId = UncategorizedCloudId,
                    Name = UncategorizedName,
                    UpdatedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                }, tx);

            var toRemove = uncategorizedIds.Where(id => id != keeper.Value).ToList();
            if (toRemove.Count == 0)
            {
                return;
            }

            // Products are repointed before any group row is deleted, so none is left referencing
            // a removed Id.
            cn.Execute(
                "UPDATE Products SET ProductGroupId=@Keeper WHERE ProductGroupId IN @Ids;",
                new { Keeper = keeper.Value, Ids = toRemove }, tx);

            // Pending sync entries are keyed by the group Id as an invariant-culture string, and
            // are deleted with one statement per removed group.
            foreach (var id in toRemove)
            {
                cn.Execute(@"
DELETE FROM SyncQueue
WHERE EntityType='ProductGroup' AND EntityId=@EntityId;",
                    new { EntityId = id.ToString(CultureInfo.InvariantCulture) }, tx);
            }

            // Dapper expands the Ids list into the IN clause.
            cn.Execute("DELETE FROM ProductGroups WHERE Id IN @Ids;", new { Ids = toRemove }, tx);
        }

        /// <summary>
        /// Returns the first group that is not the system group, taking active rows first (a NULL
        /// IsActive counts as active), then DisplayOrder, Name and Id. Returns null when no such
        /// row exists. The SQL requires both name and cloud id to differ, which mirrors
        /// IsSystemUncategorized.
        /// </summary>
        public static long? TryResolveFallbackRealGroupId(SqliteConnection cn, SqliteTransaction tx = null)
        {
            if (cn == null)
            {
                return null;
            }

            return cn.QuerySingleOrDefault<long?>(@"
SELECT Id FROM ProductGroups
WHERE lower(trim(COALESCE(Name,''))) != lower(@Name)
  AND lower(trim(COALESCE(CloudId,''))) != lower(@CloudId)
ORDER BY CASE WHEN COALESCE(IsActive, 1) = 1 THEN 0 ELSE 1 END, DisplayOrder, Name, Id
LIMIT 1;", new { Name = UncategorizedName, CloudId = UncategorizedCloudId }, tx);
        }

        public static bool IsUncategorizedGroupId(SqliteConnection cn, SqliteTransaction tx, long groupId)
        {
            // A non-positive Id, or an Id with no row, answers false.
            if (cn == null || groupId <= 0)
            {
                return false;
            }

            var g = cn.QueryFirstOrDefault<LocalProductGroup>(@"
SELECT Id, CloudId, Name FROM ProductGroups WHERE Id=@Id LIMIT 1;",
                new { Id = groupId }, tx);
            return IsSystemUncategorized(g);
        }

        public long InsertGroup(string name, string code, int displayOrder, bool isActive, int? fiscalSectionNo = null, decimal vatRate = 0m)
        {
            // Blank names are stored as "—" and blank codes as NULL, and the section and VAT
            // values are normalized before insert. The insert and the sync enqueue are not wrapped
            // in one transaction.
            if (IsSystemUncategorized(null, name))
            {
                throw new InvalidOperationException("Kategorisiz grubu oluşturulamaz. Ürünleri mevcut bir gruba atayın.");
            }

            var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                var id = cn.ExecuteScalar<long>(@"
INSERT INTO ProductGroups (CloudId, Name, Code, IsActive, DisplayOrder, FiscalSectionNo, VatRate, UpdatedAt)
VALUES (NULL, @Name, @Code, @IsActive, @DisplayOrder, @FiscalSectionNo, @VatRate, @UpdatedAt);
SELECT last_insert_rowid();",
                    new
                    {
                        Name = string.IsNullOrWhiteSpace(name) ? "—" : name.Trim(),
                        Code = string.IsNullOrWhiteSpace(code) ? null : code.Trim(),
                        IsActive = isActive ? 1 : 0,
                        DisplayOrder = displayOrder,
                        FiscalSectionNo = NormalizeFiscalSectionNo(fiscalSectionNo),
                        VatRate = (double)NormalizeGroupVatRate(vatRate),
                        UpdatedAt = now
                    });
                CategoryOutboundSyncService.EnqueueCategory(id);
                return id;
            }
        }

        /// <summary>
        /// A non-positive Id is ignored. Only the new name is checked against the system group, and
        /// the normalization rules match InsertGroup. Every call enqueues the group for sync.
        /// </summary>
        public void UpdateGroup(long id, string name, string code, int displayOrder, bool isActive, int? fiscalSectionNo = null, decimal vatRate = 0m)
        {
            if (id <= 0)
            {
                return;
            }

            if (IsSystemUncategorized(null, name))
            {
                throw new InvalidOperationException("Grup adı Kategorisiz olamaz. Ürünleri mevcut bir gruba atayın.");
            }

            var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                cn.Execute(@"
UPDATE ProductGroups SET
  Name=@Name, Code=@Code, IsActive=@IsActive, DisplayOrder=@DisplayOrder,
  FiscalSectionNo=@FiscalSectionNo, VatRate=@VatRate, UpdatedAt=@UpdatedAt
WHERE Id=@Id;",
                    new
                    {
                        Id = id,
                        Name = string.IsNullOrWhiteSpace(name) ? "—" : name.Trim(),
                        Code = string.IsNullOrWhiteSpace(code) ? null : code.Trim(),
                        IsActive = isActive ? 1 : 0,
                        DisplayOrder = displayOrder,
                        FiscalSectionNo = NormalizeFiscalSectionNo(fiscalSectionNo),
                        VatRate = (double)NormalizeGroupVatRate(vatRate),
                        UpdatedAt = now
                    });
                CategoryOutboundSyncService.EnqueueCategory(id);
            }
        }

        /// <summary>
        /// Writes only the fiscal columns and the timestamp, and enqueues nothing, so this change
        /// is not sent through the outbound sync queue.
        /// </summary>
        public void UpdateLocalFiscalMapping(long id, int? fiscalSectionNo, decimal vatRate)
        {
            if (id <= 0)
            {
                return;
            }

            var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                cn.Execute(@"
UPDATE ProductGroups SET
  FiscalSectionNo=@FiscalSectionNo, VatRate=@VatRate, UpdatedAt=@UpdatedAt
WHERE Id=@Id;",
                    new
                    {
                        Id = id,
                        FiscalSectionNo = NormalizeFiscalSectionNo(fiscalSectionNo),
                        VatRate = (double)NormalizeGroupVatRate(vatRate),
                        UpdatedAt = now
                    });
            }
        }

        /// <summary>
        /// A missing Id or the system group returns without committing, so nothing changes.
        /// Products are moved to another non-system group, preferring one with the same trimmed
        /// name ignoring case (a duplicate "Drinks", say), then an active one, then the lowest Id.
        /// The group row and its sync entries are then deleted in the same transaction.
        /// </summary>
        public void RemoveGroupFromEditor(long id)
        {
            if (id <= 0)
            {
                return;
            }

            using (var cn = LocalDbContext.CreateOpenConnection("RemoveGroupFromEditor"))
            using (SqliteDiagLog.BeginWriterScope("RemoveGroupFromEditor", "cn#" + cn.GetHashCode().ToString("X", CultureInfo.InvariantCulture)))
            using (var tx = cn.BeginTransaction())
            {
                var self = cn.QueryFirstOrDefault<LocalProductGroup>(
                    "\r\nSELECT Id, CloudId, Name, IsActive FROM ProductGroups WHERE Id=@Id LIMIT 1;",
                    new { Id = id }, tx);
                if (self == null)
                {
                    return;
                }

                if (IsSystemUncategorized(self))
                {
                    return;
                }

                var keepId = cn.QuerySingleOrDefault<long?>(@"
SELECT Id FROM ProductGroups
WHERE Id != @Id
  AND lower(trim(COALESCE(Name,''))) != lower(@UncatName)
  AND lower(trim(COALESCE(CloudId,''))) != lower(@UncatCloud)
ORDER BY CASE WHEN lower(trim(COALESCE(Name,''))) = lower(@Name) THEN 0 ELSE 1 END,
         CASE WHEN COALESCE(IsActive, 1) = 1 THEN 0 ELSE 1 END,
         Id
LIMIT 1;",
                    new
                    {
                        Id = id,
                        Name = (self.Name ?? string.Empty).Trim(),
                        UncatName = UncategorizedName,
                        UncatCloud = UncategorizedCloudId
                    }, tx);

                // Relocation is needed only when products reference the group. A group with no
                // products is deleted even when there is nowhere to move them.
                var usedByProducts = cn.ExecuteScalar<long>(
                    "\r\nSELECT COUNT(1) FROM Products WHERE ProductGroupId=@Id;",
                    new { Id = id }, tx);
                if (usedByProducts > 0)
                {
                    if (!keepId.HasValue || keepId.Value <= 0)
                    {
                        // Throwing disposes the transaction without a commit, so the database is
                        // left unchanged.
                        throw new InvalidOperationException(
                            "Bu grubun ürünleri var ve taşınacak başka ürün grubu yok. Önce başka bir grup ekleyin veya ürünleri başka gruba alın.");
                    }

                    cn.Execute(
                        "\r\nUPDATE Products SET ProductGroupId=@KeepId\r\nWHERE ProductGroupId=@Id;",
                        new { KeepId = keepId.Value, Id = id }, tx);
                }

                cn.Execute(@"
DELETE FROM SyncQueue
WHERE EntityType='ProductGroup' AND EntityId=@EntityId;",
                    new { EntityId = id.ToString(CultureInfo.InvariantCulture) }, tx);

                cn.Execute(
                    "DELETE FROM ProductGroups WHERE Id=@Id;",
                    new { Id = id }, tx);

                tx.Commit();
            }
        }

        /// <summary>
        /// Null, zero and negative values become null, and values above 99 are clamped. For
        /// example, 150 becomes 99 and 7 stays 7.
        /// </summary>
        public static int? NormalizeFiscalSectionNo(int? value)
        {
            if (!value.HasValue || value.Value <= 0)
            {
                return null;
            }

            return value.Value > 99 ? 99 : value.Value;
        }

        /// <summary>KDV oranını en yakın izinli değere (0 / 1 / 10 / 20) yuvarlar.</summary>
        public static decimal NormalizeGroupVatRate(decimal raw)
        {
            var pct = NormalizeVatRatePercent(raw);
            decimal bestDef = 0m;
            var bestDist = decimal.MaxValue;
            foreach (var d in AllowedGroupVatRates)
            {
                var dist = Math.Abs(pct - d);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestDef = d;
                }
            }

            return bestDef;
        }

        /// <summary>Oranı yüzdeye çevirir: 0–1 arası ×100, 100 üstü ÷100.</summary>
        public static decimal NormalizeVatRatePercent(decimal raw)
        {
            if (raw <= 0m)
            {
                return 0m;
            }

            var pct = raw;
            if (pct > 0m && pct < 1m)
            {
                pct = pct * 100m;
            }
            else if (pct > 100m)
            {
                pct = pct / 100m;
            }

            return Math.Round(pct, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The order of this array decides ties in NormalizeGroupVatRate.
        /// </summary>
        private static readonly decimal[] AllowedGroupVatRates = { 0m, 1m, 10m, 20m };

        public int? GetFiscalSectionNo(long localGroupId)
        {
            if (localGroupId <= 0) return null;
            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                // Returns the stored value without normalization. A missing row or a NULL column
                // gives null.
                return cn.ExecuteScalar<int?>("SELECT FiscalSectionNo FROM ProductGroups WHERE Id=@id LIMIT 1;", new { id = localGroupId });
            }
        }

        /// <summary>Ürünün grubundaki FM bölüm numarası.</summary>
        public int? GetFiscalSectionNoForProduct(long productLocalId)
        {
            if (productLocalId <= 0) return null;
            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                // The inner join makes a product with no matching group return null, the same as a
                // missing product.
                return cn.ExecuteScalar<int?>(@"
SELECT g.FiscalSectionNo
FROM Products p
INNER JOIN ProductGroups g ON g.Id = p.ProductGroupId
WHERE p.Id = @productId
LIMIT 1;", new { productId = productLocalId });
            }
        }

        public string GetGroupName(long localGroupId)
        {
            if (localGroupId <= 0) return null;
            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                // Returns null when no row has this Id.
                return cn.ExecuteScalar<string>("SELECT Name FROM ProductGroups WHERE Id=@id LIMIT 1;", new { id = localGroupId });
            }
        }

        /// <summary>
        /// Grup gerçek FM bölüm numaralarına göre toplu eşleme. Aynı bölüme sahip gruplar sıfırlanır;
        /// seçilen grup verilen bölüme atanır.
        /// </summary>
        public void ApplyFiscalSectionMappings(
            IReadOnlyDictionary<int, long> sectionToGroupId,
            IReadOnlyCollection<int> managedSections)
        {
            // When managedSections is non-empty, sectionToGroupId must not be null. Groups are
            // loaded once through GetAllGroups. For each section, every other group holding it is
            // cleared, then the selected group is assigned if it does not already hold the
            // section. Each change goes through UpdateGroup, so it opens its own connection and
            // enqueues sync.
            if (managedSections == null || managedSections.Count == 0)
            {
                return;
            }

            var managed = new HashSet<int>(managedSections);
            var groups = GetAllGroups();

            foreach (var section in managed)
            {
                // A section with no entry leaves selectedId at 0, which clears the section from
                // every group that holds it.
                sectionToGroupId.TryGetValue(section, out var selectedId);

                foreach (var grp in groups)
                {
                    // Example: section 3 is mapped to group 12, while groups 5 and 12 both hold 3.
                    // Group 5 is cleared and group 12 is left untouched.
                    if (grp.FiscalSectionNo == section && (selectedId <= 0 || grp.Id != selectedId))
                    {
                        UpdateGroup(grp.Id, grp.Name, grp.Code, grp.DisplayOrder, grp.IsActive, null, grp.VatRate);
                    }
                }

                if (selectedId > 0)
                {
                    var selected = groups.FirstOrDefault(x => x.Id == selectedId);
                    if (selected != null && selected.FiscalSectionNo != section)
                    {
                        UpdateGroup(selected.Id, selected.Name, selected.Code, selected.DisplayOrder, selected.IsActive, section, selected.VatRate);
                        // Keeps the in-memory snapshot in step with the database, so later
                        // sections compare against the new value.
                        selected.FiscalSectionNo = section;
                    }
                }
            }
        }
    }
}
