using System;
using System.Collections.Generic;
using System.Globalization;
using BrilaTro.Data;

namespace BrilaTro.Services
{
    /// <summary>
    /// Cloud stok — bekleyen outbound satış kuyruğu sonraya bırakılır; iade kuyruğu stoğu hemen geri ekler.
    /// Cloud stok katalog indirmesinde bekleyen satış tükenmez; iade kuyruğu hemen yerel stoğa döner.
    /// </summary>
    public static class PendingSaleStockGuard
    {
        /// <summary>
        /// Cloud'a henüz gitmemiş satış + iade satırları — cloud stoktan düşülür.
        /// İade = net negatif satır (artırım sorgusu kullanılmaz).
        /// </summary>
        public const string PendingQueueSql = @"
SELECT l.ProductId AS ProductId, SUM(l.Quantity) AS Qty
FROM SyncQueue q
INNER JOIN LocalSales s ON s.LocalSaleId = q.LocalSaleId
INNER JOIN LocalSaleLines l ON l.LocalSaleId = s.LocalSaleId
WHERE q.EntityType IN ('Sale', 'SaleReturn')
  AND q.Action = 'Upsert'
  AND q.Status IN ('Pending', 'Failed')
  AND s.SyncStatus IN ('Pending', 'Failed')
  AND l.ProductId IS NOT NULL
  AND length(trim(l.ProductId)) > 0
GROUP BY l.ProductId;";

        /// <summary>
        /// Keys are compared without case and trimmed, so lookups must match on ProductId text
        /// only.
        /// </summary>
        public static Dictionary<string, decimal> LoadPendingQtyByCloudProductId()
        {
            var map = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var cn = LocalDbContext.CreateOpenConnection())
                {
                    // SQLite returns SUM as a real number, hence double before conversion to
                    // decimal.
                    var rows = Dapper.SqlMapper.Query<(string ProductId, double Qty)>(cn, PendingQueueSql);
                    foreach (var row in rows)
                    {
                        var key = (row.ProductId ?? string.Empty).Trim();
                        if (key.Length == 0)
                        {
                            continue;
                        }

                        // Returns add negative quantities into the same sum, so a product's net
                        // can be zero or negative.
                        map[key] = Convert.ToDecimal(row.Qty, CultureInfo.InvariantCulture);
                    }
                }
            }
            catch
            {
                // SyncQueue yoksa boş — migration sonrası dolar
            }

            return map;
        }

        /// <summary>
        /// Guards against edits to the query that drop either entity type from the stock hold.
        /// </summary>
        public static void RunSelfCheck()
        {
            if (PendingQueueSql.IndexOf("SaleReturn", StringComparison.Ordinal) < 0)
            {
                throw new InvalidOperationException("Bekleyen iade stok korumasında yok.");
            }

            if (PendingQueueSql.IndexOf("'Sale'", StringComparison.Ordinal) < 0)
            {
                throw new InvalidOperationException("Bekleyen satış stok korumasında yok.");
            }
        }

        public static bool HasPending(IReadOnlyDictionary<string, decimal> pending, string cloudProductId)
        {
            if (pending == null || string.IsNullOrWhiteSpace(cloudProductId))
            {
                return false;
            }

            decimal qty;
            // Only a positive net counts as pending; a net zero or net return is not held back.
            return pending.TryGetValue(cloudProductId.Trim(), out qty) && qty > 0m;
        }
    }
}
