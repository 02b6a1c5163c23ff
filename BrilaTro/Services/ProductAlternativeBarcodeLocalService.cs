/*
 * Reads active alternative barcodes from the local SQLite table ProductAlternativeBarcodes,
 * opening and disposing a connection on each call. A row whose IsActive is NULL counts as active
 * in every query.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using BrilaTro.Data;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    public sealed class ProductAlternativeBarcodeLocalService
    {
        public List<LocalProductAlternativeBarcode> GetActiveByProduct(long productId)
        {
            // Ids of zero or below give an empty list without touching the database.
            if (productId <= 0)
            {
                return new List<LocalProductAlternativeBarcode>();
            }

            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                var rows = cn.Query<LocalProductAlternativeBarcode>(@"
SELECT Id, ProductId, CloudProductId, Barcode, Unit, Multiplier, IsActive, UpdatedAt
FROM ProductAlternativeBarcodes
WHERE ProductId = @productId AND COALESCE(IsActive, 1) != 0
ORDER BY Id", new { productId });
                return rows.ToList();
            }
        }

        public List<LocalProductAlternativeBarcode> GetAllActive()
        {
            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                var rows = cn.Query<LocalProductAlternativeBarcode>(@"
SELECT Id, ProductId, CloudProductId, Barcode, Unit, Multiplier, IsActive, UpdatedAt
FROM ProductAlternativeBarcodes
WHERE COALESCE(IsActive, 1) != 0");
                return rows.ToList();
            }
        }

        public LocalProductAlternativeBarcode FindActiveByBarcode(string barcode)
        {
            // Null or whitespace input returns null. Otherwise the stored value is trimmed and
            // lowercased and the input is lowercased after trimming, so " ab12 " finds a stored
            // "AB12". When several rows match, LIMIT 1 with no ORDER BY returns one of them in no
            // defined order.
            var bc = (barcode ?? string.Empty).Trim();
            if (bc.Length == 0)
            {
                return null;
            }

            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                return cn.QueryFirstOrDefault<LocalProductAlternativeBarcode>(@"
SELECT Id, ProductId, CloudProductId, Barcode, Unit, Multiplier, IsActive, UpdatedAt
FROM ProductAlternativeBarcodes
WHERE COALESCE(IsActive, 1) != 0
  AND lower(trim(COALESCE(Barcode,''))) = lower(@bc)
LIMIT 1;", new { bc });
            }
        }
    }
}
