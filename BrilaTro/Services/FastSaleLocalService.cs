/*
 * Reads and edits the local quick-sale menu tables (FastSaleGroups, FastSaleItems) and the
 * Products they point to, using Dapper on a new connection from LocalDbContext for each call. Rows
 * whose IsActive is NULL count as active. Group and item edits made through InsertGroup,
 * UpdateGroup, DeleteGroup and SaveItemsForGroup call FastSaleMenuSyncState.MarkLocalChanged and
 * then FastSaleMenuSyncService.RequestBackgroundSync. The GUID-based writers
 * (AssignMissingCloudGroupIds, InsertCloudGroup, EnsureItem, ReplaceGroupItems, TryBindCloudId)
 * write without marking anything. The lookup methods pair local product ids with Products.CloudId
 * and build barcode and code maps to CloudId, where a key counts only when exactly one product has
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using BrilaTro.Data;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    public sealed class FastSaleLocalService
    {
        /// <summary>
        /// COALESCE treats a NULL IsActive as active. Groups with the same DisplayOrder are sorted
        /// by Name.
        /// </summary>
        public List<FastSaleGroup> GetActiveGroupsOrdered()
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
                return conn.Query<FastSaleGroup>(@"
SELECT Id, Name, DisplayOrder, IsActive, CloudGroupId
FROM FastSaleGroups
WHERE COALESCE(IsActive, 1) != 0
ORDER BY DisplayOrder, Name").ToList();
        }

        /// <summary>
        /// Same columns and order as GetActiveGroupsOrdered, but inactive groups are included.
        /// </summary>
        public List<FastSaleGroup> GetAllGroupsOrdered()
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
                return conn.Query<FastSaleGroup>(@"
SELECT Id, Name, DisplayOrder, IsActive, CloudGroupId
FROM FastSaleGroups
ORDER BY DisplayOrder, Name").ToList();
        }

        /// <summary>
        /// Counts every group row, active or not.
        /// </summary>
        public int CountGroups()
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
                return conn.ExecuteScalar<int>("SELECT COUNT(1) FROM FastSaleGroups;");
        }

        /// <summary>Active quick-sale items for a group (for menu buttons).</summary>
        public List<long> GetActiveProductIdsForGroup(long groupId)
        {
            // The inner join drops items whose product row is gone. Inactive items and inactive
            // products are filtered out, but the group's own IsActive is not checked here. Ties in
            // DisplayOrder fall back to the item Id, so the order stays stable.
            using (var conn = LocalDbContext.CreateOpenConnection())
                return conn.Query<long>(@"
SELECT fi.ProductId
FROM FastSaleItems fi
INNER JOIN Products p ON p.Id = fi.ProductId
WHERE fi.FastSaleGroupId = @g
  AND COALESCE(fi.IsActive, 1) != 0
  AND COALESCE(p.IsActive, 1) != 0
ORDER BY fi.DisplayOrder, fi.Id", new { g = groupId }).ToList();
        }

        /// <summary>
        /// Union of active quick-sale products across groups that are part of the quick-sale menu.
        /// </summary>
        public HashSet<long> GetUnionActiveProductIdsAllGroups()
        {
            // An item counts only when the item, its group and its product are all active.
            // DISTINCT and the HashSet both fold a product listed in several groups into one id.
            using (var conn = LocalDbContext.CreateOpenConnection())
                return new HashSet<long>(conn.Query<long>(@"
SELECT DISTINCT fi.ProductId
FROM FastSaleItems fi
INNER JOIN FastSaleGroups g ON g.Id = fi.FastSaleGroupId
INNER JOIN Products p ON p.Id = fi.ProductId
WHERE COALESCE(fi.IsActive, 1) != 0
  AND COALESCE(g.IsActive, 1) != 0
  AND COALESCE(p.IsActive, 1) != 0"));
        }

        /// <summary>
        /// Active group members with CloudId / Barcode / Code.
        /// </summary>
        public List<FastSaleMenuProductLink> GetActiveItemLinksForGroup(long groupId)
        {
            // Unlike GetActiveProductIdsForGroup, this does not filter on Products.IsActive, so
            // members with inactive products still come back. The alias LocalProductId maps onto
            // the FastSaleMenuProductLink property of that name.
            using (var conn = LocalDbContext.CreateOpenConnection())
                return conn.Query<FastSaleMenuProductLink>(@"
SELECT fi.ProductId AS LocalProductId, p.CloudId, p.Barcode, p.Code, fi.DisplayOrder
FROM FastSaleItems fi
INNER JOIN Products p ON p.Id = fi.ProductId
WHERE fi.FastSaleGroupId = @g
  AND COALESCE(fi.IsActive, 1) != 0
ORDER BY fi.DisplayOrder, fi.Id", new { g = groupId }).ToList();
        }

        /// <summary>Local product ids on the quick menu that still lack a valid Products.CloudId.</summary>
        public List<long> GetMenuProductIdsMissingCloudId()
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                // Uses the same three-way active filter as GetUnionActiveProductIdsAllGroups.
                // CloudId is read as raw text so it can be validated in C#.
                var rows = conn.Query<(long Id, string CloudId)>(@"
SELECT DISTINCT p.Id, p.CloudId
FROM FastSaleItems fi
INNER JOIN FastSaleGroups g ON g.Id = fi.FastSaleGroupId
INNER JOIN Products p ON p.Id = fi.ProductId
WHERE COALESCE(fi.IsActive, 1) != 0
  AND COALESCE(g.IsActive, 1) != 0
  AND COALESCE(p.IsActive, 1) != 0").ToList();

                var result = new List<long>();
                foreach (var row in rows)
                {
                    // A CloudId counts as missing when it is null, blank, not a parseable GUID
                    // after trimming, or Guid.Empty. For example, "  " trims to "", TryParse
                    // fails, and the product id is added.
                    if (!Guid.TryParse((row.CloudId ?? string.Empty).Trim(), out var cid) || cid == Guid.Empty)
                        result.Add(row.Id);
                }
                return result;
            }
        }

        /// <summary>
        /// Trimmed barcode (ordinal ignore case) → single Products.CloudId for rows that have a valid GUID CloudId.
        /// </summary>
        public Dictionary<string, Guid> GetUniqueCloudIdByBarcode()
        {
            // The key is lowercased and trimmed in SQL, and products with a blank barcode are
            // skipped before any counting.
            return BuildUniqueCloudIdMap(@"
SELECT lower(trim(COALESCE(Barcode,''))) AS MapKey, CloudId
FROM Products
WHERE Barcode IS NOT NULL AND length(trim(Barcode)) > 0");
        }

        /// <summary>
        /// Trimmed product code (ordinal ignore case) → single Products.CloudId for rows that have a valid GUID CloudId.
        /// </summary>
        public Dictionary<string, Guid> GetUniqueCloudIdByCode()
        {
            return BuildUniqueCloudIdMap(@"
SELECT lower(trim(COALESCE(Code,''))) AS MapKey, CloudId
FROM Products
WHERE Code IS NOT NULL AND length(trim(Code)) > 0");
        }

        /// <summary>
        /// Counts how many product rows share each key. A key is returned only when exactly one row
        /// has it and that row's CloudId is a non-empty GUID. For example, two products with
        /// barcode "abc" give a count of 2, so the key is dropped. One product with key "xyz" and
        /// CloudId "x" is counted once but never enters firstCloud, so it is dropped as well.
        /// </summary>
        private static Dictionary<string, Guid> BuildUniqueCloudIdMap(string sql)
        {
            var occurrence = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var firstCloud = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                foreach (var row in conn.Query<(string MapKey, string CloudId)>(sql))
                {
                    // Trimmed again in C#, so a key that is empty after trimming is skipped and
                    // never counted.
                    var k = (row.MapKey ?? string.Empty).Trim();
                    if (k.Length == 0)
                        continue;
                    occurrence.TryGetValue(k, out var n);
                    occurrence[k] = n + 1;
                    // Only the first row seen for a key can record a GUID. Any later row removes
                    // the key, and the count stays above 1, so the key cannot come back.
                    if (n == 0)
                    {
                        if (Guid.TryParse((row.CloudId ?? string.Empty).Trim(), out var g) && g != Guid.Empty)
                            firstCloud[k] = g;
                    }
                    else if (n > 0)
                        firstCloud.Remove(k);
                }
            }

            var result = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in firstCloud)
            {
                // Keeps only keys whose count ended at exactly one.
                if (occurrence.TryGetValue(kv.Key, out var occ) && occ == 1)
                    result[kv.Key] = kv.Value;
            }

            return result;
        }

        /// <summary>Sets Products.CloudId only when still NULL or blank.</summary>
        public void TryBindCloudId(long localProductId, Guid cloudId)
        {
            // Non-positive ids and Guid.Empty do nothing.
            if (localProductId <= 0 || cloudId == Guid.Empty)
                return;
            // The WHERE guard leaves any non-blank CloudId as it is. The GUID is stored in
            // hyphenated "D" form, which matches the form that the GUID lookups in this class
            // query with.
            using (var conn = LocalDbContext.CreateOpenConnection())
                conn.Execute(@"
UPDATE Products SET CloudId = @cid
WHERE Id = @id
  AND (CloudId IS NULL OR length(trim(CloudId)) = 0)",
                    new { cid = cloudId.ToString("D"), id = localProductId });
        }

        /// <summary>
        /// Builds a map from each valid, non-empty CloudId GUID to a local product id. When several
        /// products parse to the same GUID, the first row the query returns wins and the rest are
        /// ignored.
        /// </summary>
        public Dictionary<Guid, long> GetLocalProductIdsByCloudId()
        {
            var dict = new Dictionary<Guid, long>();
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                foreach (var row in conn.Query<(string CloudId, long Id)>(@"
SELECT CloudId, Id
FROM Products
WHERE CloudId IS NOT NULL AND length(trim(CloudId)) > 0").ToList())
                {
                    if (Guid.TryParse((row.CloudId ?? string.Empty).Trim(), out var g)
                        && g != Guid.Empty
                        && !dict.ContainsKey(g))
                        dict[g] = row.Id;
                }
            }

            return dict;
        }

        /// <summary>
        /// A null name is stored as "—". Every new group gets a fresh random CloudGroupId in "D"
        /// form.
        /// </summary>
        public long InsertGroup(string name, int displayOrder, bool isActive = true)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                conn.Execute(@"
INSERT INTO FastSaleGroups (Name, DisplayOrder, IsActive, CloudGroupId)
VALUES (@Name, @DisplayOrder, @IsActive, @CloudGroupId)",
                    new
                    {
                        Name = name?.Trim() ?? "—",
                        DisplayOrder = displayOrder,
                        IsActive = isActive ? 1 : 0,
                        CloudGroupId = Guid.NewGuid().ToString("D"),
                    });
                // last_insert_rowid is per connection, so it has to be read on the same open
                // connection that ran the INSERT.
                var id = conn.QuerySingle<long>("SELECT last_insert_rowid();");
                FastSaleMenuSyncState.MarkLocalChanged();
                FastSaleMenuSyncService.RequestBackgroundSync();
                return id;
            }
        }

        /// <summary>
        /// Updates only name, order and active flag. CloudGroupId is never changed here, so the
        /// group's GUID stays the same across edits.
        /// </summary>
        public void UpdateGroup(long id, string name, int displayOrder, bool isActive)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                conn.Execute(@"
UPDATE FastSaleGroups SET Name = @Name, DisplayOrder = @DisplayOrder, IsActive = @IsActive
WHERE Id = @Id",
                    new
                    {
                        Id = id,
                        Name = name?.Trim() ?? "—",
                        DisplayOrder = displayOrder,
                        IsActive = isActive ? 1 : 0,
                    });
            }

            FastSaleMenuSyncState.MarkLocalChanged();
            FastSaleMenuSyncService.RequestBackgroundSync();
        }

        /// <summary>
        /// Deletes the group's items before the group itself, so no FastSaleItems rows are left
        /// pointing at the removed group.
        /// </summary>
        public void DeleteGroup(long id)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                conn.Execute("DELETE FROM FastSaleItems WHERE FastSaleGroupId = @Id", new { Id = id });
                conn.Execute("DELETE FROM FastSaleGroups WHERE Id = @Id", new { Id = id });
            }
            FastSaleMenuSyncState.MarkLocalChanged();
            FastSaleMenuSyncService.RequestBackgroundSync();
        }

        /// <summary>
        /// Replaces the group's item list inside one transaction. Non-positive and repeated ids are
        /// skipped, and DisplayOrder counts up from 0 over the ids that are kept. For example, [5,
        /// 0, 7, 5] stores 5 with order 0 and 7 with order 1. A null list just empties the group.
        /// </summary>
        public void SaveItemsForGroup(long groupId, IReadOnlyList<long> orderedProductLocalIds)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var tx = conn.BeginTransaction())
            {
                conn.Execute("DELETE FROM FastSaleItems WHERE FastSaleGroupId = @g", new { g = groupId }, tx);
                var seen = new HashSet<long>();
                int order = 0;
                foreach (var pid in orderedProductLocalIds ?? Array.Empty<long>())
                {
                    if (pid <= 0 || !seen.Add(pid))
                        continue;
                    conn.Execute(@"
INSERT INTO FastSaleItems (FastSaleGroupId, ProductId, DisplayOrder, IsActive)
VALUES (@g, @p, @o, 1)",
                        new { g = groupId, p = pid, o = order++ }, tx);
                }
                tx.Commit();
            }
            // Sync is marked only after the commit, so a failed save does not flag the menu as
            // changed.
            FastSaleMenuSyncState.MarkLocalChanged();
            FastSaleMenuSyncService.RequestBackgroundSync();
        }

        /// <summary>Ensures each group has a stable GUID.</summary>
        public void AssignMissingCloudGroupIds()
        {
            // Gives a new random GUID to every group whose CloudGroupId is null, blank,
            // unparseable or Guid.Empty. The rows are loaded with ToList before any UPDATE runs on
            // the same transaction.
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var tx = conn.BeginTransaction())
            {
                foreach (var row in conn.Query<(long Id, string CloudGroupId)>(@"
SELECT Id, CloudGroupId FROM FastSaleGroups", transaction: tx).ToList())
                {
                    if (!Guid.TryParse((row.CloudGroupId ?? string.Empty).Trim(), out var g) || g == Guid.Empty)
                    {
                        conn.Execute("UPDATE FastSaleGroups SET CloudGroupId = @cid WHERE Id = @id",
                            new { cid = Guid.NewGuid().ToString("D"), id = row.Id }, tx);
                    }
                }
                tx.Commit();
            }
        }

        /// <summary>Local group id for a cloud group GUID, or null when unknown on this register.</summary>
        public long? FindGroupIdByCloudGroupId(Guid cloudGroupId)
        {
            // Guid.Empty never matches a group.
            if (cloudGroupId == Guid.Empty)
                return null;
            var cidStr = cloudGroupId.ToString("D");
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                // The stored text is trimmed and compared without regard to case, so a GUID stored
                // in upper case still matches the lowercase "D" string.
                var id = conn.QueryFirstOrDefault<long?>(@"
SELECT Id FROM FastSaleGroups
WHERE CloudGroupId IS NOT NULL AND lower(trim(CloudGroupId)) = lower(@cid)
LIMIT 1",
                    new { cid = cidStr });
                // A missing row or a non-positive id both come back as null.
                return id is > 0 ? id : null;
            }
        }

        /// <summary>Inserts a group with an explicit cloud GUID, or returns the existing one.</summary>
        public long InsertCloudGroup(Guid cloudGroupId, string name, int displayOrder, bool isActive)
        {
            // Returns the local id of a group that already has this GUID, so calling it again is
            // idempotent. Otherwise it inserts a new group. Unlike InsertGroup, a blank or
            // whitespace name also becomes "—".
            if (cloudGroupId == Guid.Empty)
                throw new ArgumentException("cloudGroupId");
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                var existing = conn.QueryFirstOrDefault<long?>(@"
SELECT Id FROM FastSaleGroups
WHERE CloudGroupId IS NOT NULL AND lower(trim(CloudGroupId)) = lower(@cid)
LIMIT 1",
                    new { cid = cloudGroupId.ToString("D") });
                if (existing is > 0)
                    return existing.Value;

                conn.Execute(@"
INSERT INTO FastSaleGroups (Name, DisplayOrder, IsActive, CloudGroupId)
VALUES (@Name, @DisplayOrder, @IsActive, @CloudGroupId)",
                    new
                    {
                        Name = string.IsNullOrWhiteSpace(name) ? "—" : name.Trim(),
                        DisplayOrder = displayOrder,
                        IsActive = isActive ? 1 : 0,
                        CloudGroupId = cloudGroupId.ToString("D"),
                    });
                return conn.QuerySingle<long>("SELECT last_insert_rowid();");
            }
        }

        /// <summary>
        /// Inserts the (group, product) pair only if it does not exist yet. An existing row keeps
        /// its DisplayOrder and IsActive. Non-positive ids do nothing.
        /// </summary>
        public void EnsureItem(long groupId, long localProductId, int displayOrder)
        {
            if (groupId <= 0 || localProductId <= 0)
                return;
            using (var conn = LocalDbContext.CreateOpenConnection())
                conn.Execute(@"
INSERT INTO FastSaleItems (FastSaleGroupId, ProductId, DisplayOrder, IsActive)
SELECT @g, @p, @o, 1
WHERE NOT EXISTS (
    SELECT 1 FROM FastSaleItems WHERE FastSaleGroupId = @g AND ProductId = @p
);",
                    new { g = groupId, p = localProductId, o = displayOrder });
        }

        /// <summary>Replaces all items for a group with an explicit ordered list.</summary>
        public void ReplaceGroupItems(long groupId, IReadOnlyList<Tuple<long, int>> orderedLocalIds)
        {
            // DisplayOrder comes from Item2 as given. Unlike SaveItemsForGroup, repeated product
            // ids are not filtered out, and the menu is not marked as changed. Null entries and
            // non-positive product ids are skipped.
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var tx = conn.BeginTransaction())
            {
                conn.Execute("DELETE FROM FastSaleItems WHERE FastSaleGroupId = @g", new { g = groupId }, tx);
                foreach (var pair in orderedLocalIds ?? Array.Empty<Tuple<long, int>>())
                {
                    if (pair == null || pair.Item1 <= 0)
                        continue;
                    conn.Execute(@"
INSERT INTO FastSaleItems (FastSaleGroupId, ProductId, DisplayOrder, IsActive)
VALUES (@g, @p, @o, 1)",
                        new { g = groupId, p = pair.Item1, o = pair.Item2 }, tx);
                }
                tx.Commit();
            }
        }
    }
}
