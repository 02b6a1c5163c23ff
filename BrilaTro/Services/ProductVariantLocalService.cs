/*
 * Manages the colour/size variants of products in the local SQLite database and keeps each parent
 * product's StockQuantity equal to the sum of its active variants' stock. Read methods open their
 * own connection. DecreaseStock and IncreaseStockByBarcode take the caller's connection and
 * transaction, so their stock changes join a larger unit of work. Every stock-changing path ends
 * in RecalcParentStock, and IsBarcodeInUse checks products and variants together for a barcode
 * collision.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    public sealed class ProductVariantLocalService
    {
        public List<LocalProductVariant> GetActiveByProduct(long productId)
        {
            if (productId <= 0)
            {
                return new List<LocalProductVariant>();
            }

            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                var rows = cn.Query<LocalProductVariant>(@"
SELECT Id, ProductId, Color, Size, Barcode, StockQuantity, IsActive, UpdatedAt
FROM ProductVariants
WHERE ProductId = @productId AND COALESCE(IsActive, 1) != 0
ORDER BY Color, Size", new { productId });
                return rows.ToList();
            }
        }

        public List<LocalProductVariant> GetAllActive()
        {
            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                var rows = cn.Query<LocalProductVariant>(@"
SELECT Id, ProductId, Color, Size, Barcode, StockQuantity, IsActive, UpdatedAt
FROM ProductVariants
WHERE COALESCE(IsActive, 1) != 0");
                return rows.ToList();
            }
        }

        public LocalProductVariant FindActiveByBarcode(string barcode)
        {
            var bc = (barcode ?? string.Empty).Trim();
            if (bc.Length == 0)
            {
                return null;
            }

            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                return cn.QueryFirstOrDefault<LocalProductVariant>(@"
SELECT Id, ProductId, Color, Size, Barcode, StockQuantity, IsActive, UpdatedAt
FROM ProductVariants
WHERE COALESCE(IsActive, 1) != 0
  AND lower(trim(COALESCE(Barcode,''))) = lower(@bc)
LIMIT 1;", new { bc });
            }
        }

        /// <summary>
        /// Replaces all variants of a product in one transaction: existing rows are deleted, the
        /// incoming ones are inserted as active, and the parent stock is recomputed before commit.
        /// A null list only deletes; RecalcParentStock then finds no active variants and leaves the
        /// product's stock as it was.
        /// </summary>
        public void ReplaceForProduct(long productId, IList<LocalProductVariant> rows)
        {
            if (productId <= 0)
            {
                return;
            }

            var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var tx = cn.BeginTransaction())
            {
                cn.Execute("DELETE FROM ProductVariants WHERE ProductId = @productId;", new { productId }, tx);

                if (rows != null)
                {
                    foreach (var v in rows)
                    {
                        var color = (v.Color ?? string.Empty).Trim();
                        var size = (v.Size ?? string.Empty).Trim();
                        // Rows whose colour and size are both blank after trimming are dropped. A
                        // row with only one side blank is kept, with the blank side stored as
                        // NULL.
                        if (color.Length == 0 && size.Length == 0)
                        {
                            continue;
                        }

                        // Stock is floored at zero, so an incoming -3 is stored as 0, and it is
                        // converted to double for the SQLite parameter. All rows from one call
                        // share the same UTC round-trip timestamp.
                        cn.Execute(@"
INSERT INTO ProductVariants (ProductId, Color, Size, Barcode, StockQuantity, IsActive, UpdatedAt)
VALUES (@ProductId, @Color, @Size, @Barcode, @StockQuantity, 1, @UpdatedAt);",
                            new
                            {
                                ProductId = productId,
                                Color = color.Length == 0 ? null : color,
                                Size = size.Length == 0 ? null : size,
                                Barcode = string.IsNullOrWhiteSpace(v.Barcode) ? null : v.Barcode.Trim(),
                                StockQuantity = (double)Math.Max(0m, v.StockQuantity),
                                UpdatedAt = now
                            }, tx);
                    }
                }

                RecalcParentStock(cn, tx, productId);
                tx.Commit();
            }
        }

        /// <summary>
        /// Subtracts quantity from one variant inside the caller's transaction, and non-positive
        /// ids or quantities are ignored. The subtraction has no lower bound: a variant holding 2
        /// that sells 3 ends at -1.
        /// </summary>
        public void DecreaseStock(SqliteConnection cn, SqliteTransaction tx, long variantId, decimal quantity)
        {
            if (variantId <= 0 || quantity <= 0)
            {
                return;
            }

            var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            cn.Execute(@"
UPDATE ProductVariants
SET StockQuantity = COALESCE(StockQuantity, 0) - @qty, UpdatedAt = @UpdatedAt
WHERE Id = @id;",
                new { id = variantId, qty = (double)quantity, UpdatedAt = now }, transaction: tx);

            // The parent id is read back after the update. For an unknown variant id Dapper yields
            // 0, and RecalcParentStock then returns without changes.
            var productId = cn.ExecuteScalar<long>("SELECT ProductId FROM ProductVariants WHERE Id = @id LIMIT 1;", new { id = variantId }, tx);
            RecalcParentStock(cn, tx, productId);
        }

        public void IncreaseStockByBarcode(SqliteConnection cn, SqliteTransaction tx, string barcode, decimal quantity)
        {
            if (quantity <= 0 || string.IsNullOrWhiteSpace(barcode))
            {
                return;
            }

            var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            // Finds an active variant by barcode using the same trimmed, case-insensitive match as
            // FindActiveByBarcode. When nothing matches, stock is left untouched.
            var variantId = cn.ExecuteScalar<long?>(@"
SELECT Id FROM ProductVariants
WHERE COALESCE(IsActive, 1) != 0 AND lower(trim(COALESCE(Barcode,''))) = lower(@bc)
LIMIT 1;", new { bc = barcode.Trim() }, tx);

            if (!variantId.HasValue || variantId.Value <= 0)
            {
                return;
            }

            cn.Execute(@"
UPDATE ProductVariants
SET StockQuantity = COALESCE(StockQuantity, 0) + @qty, UpdatedAt = @UpdatedAt
WHERE Id = @id;",
                new { id = variantId.Value, qty = (double)quantity, UpdatedAt = now }, transaction: tx);

            var productId = cn.ExecuteScalar<long>("SELECT ProductId FROM ProductVariants WHERE Id = @id LIMIT 1;", new { id = variantId.Value }, tx);
            RecalcParentStock(cn, tx, productId);
        }

        /// <summary>
        /// Returns true if any product or any variant already carries the barcode (trimmed,
        /// case-insensitive). The product with excludeProductId and the variant with
        /// excludeVariantId are ignored, and an id of zero or below excludes nothing. The variant
        /// count does not filter on IsActive.
        /// </summary>
        public static bool IsBarcodeInUse(SqliteConnection cn, string barcode, long excludeProductId, long excludeVariantId = 0)
        {
            if (string.IsNullOrWhiteSpace(barcode))
            {
                return false;
            }

            var bc = barcode.Trim();
            var productCount = cn.ExecuteScalar<int>(@"
SELECT COUNT(1) FROM Products
WHERE LOWER(TRIM(COALESCE(Barcode,''))) = LOWER(@bc)
  AND (@excludeId <= 0 OR Id <> @excludeId);", new { bc, excludeId = excludeProductId });
            if (productCount > 0)
            {
                return true;
            }

            var variantCount = cn.ExecuteScalar<int>(@"
SELECT COUNT(1) FROM ProductVariants
WHERE LOWER(TRIM(COALESCE(Barcode,''))) = LOWER(@bc)
  AND (@excludeVariant <= 0 OR Id <> @excludeVariant);", new { bc, excludeVariant = excludeVariantId });

            return variantCount > 0;
        }

        /// <summary>
        /// Sets the product's StockQuantity to the sum of its active variants' stock, with NULL
        /// counted as 0: variants holding 4 and 6 give 10. A product with no active variants
        /// returns early, so it keeps its own stock figure.
        /// </summary>
        private static void RecalcParentStock(SqliteConnection cn, SqliteTransaction tx, long productId)
        {
            if (productId <= 0)
            {
                return;
            }

            var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            var variantCount = cn.ExecuteScalar<int>("SELECT COUNT(1) FROM ProductVariants WHERE ProductId = @id AND COALESCE(IsActive, 1) != 0;", new { id = productId }, tx);
            if (variantCount <= 0)
            {
                return;
            }

            cn.Execute(@"
UPDATE Products
SET StockQuantity = (
    SELECT COALESCE(SUM(COALESCE(StockQuantity, 0)), 0)
    FROM ProductVariants
    WHERE ProductId = @id AND COALESCE(IsActive, 1) != 0
), UpdatedAt = @UpdatedAt
WHERE Id = @id;",
                new { id = productId, UpdatedAt = now }, transaction: tx);
        }
    }
}
