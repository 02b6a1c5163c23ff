/*
 * Provides reads, searches, inserts, updates, stock changes and deletes for the local SQLite
 * Products table through Dapper. Each public method opens its own connection from LocalDbContext,
 * except the two stock methods, which run on the caller's connection and transaction. Writes that
 * change product data queue the affected ids with ProductOutboundSyncService. Batch writes do this
 * inside their own transaction, so the queue entries and the row changes commit together. Reads
 * that fetch ImageBlob pass it through SqliteBlobReader.Normalize; the grid and edit listings skip
 * the blob and carry a HasLocalImage flag instead.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    /// <summary>Yerel SQLite ürün tablosu üzerindeki okuma, arama, kayıt ve stok işlemleri.</summary>
    public sealed class ProductLocalService
    {
        /// <summary>
        /// Shared column list for the full product queries. COALESCE turns null scale flags into 0
        /// and null Origin or PriceDate into an empty string, so mapped objects never get nulls
        /// there. The list includes ImageBlob, so every query using it normalizes the blob
        /// afterwards.
        /// </summary>
        private static readonly string ProductSelectColumns = @"
p.Id, p.CloudId, p.ProductGroupId, p.Barcode, p.Code, p.Name, p.Unit, p.Price, p.Price2, p.Price3, p.VatRate,
p.StockQuantity, p.ImageUrl, p.ImageBlob, p.IsActive, COALESCE(p.IsScaleProduct, 0) AS IsScaleProduct, COALESCE(p.AutoScaleEnabled, 0) AS AutoScaleEnabled, p.UpdatedAt,
COALESCE(p.Origin, '') AS Origin, COALESCE(p.PriceDate, '') AS PriceDate";

        /// <summary>
        /// Returns every product whose IsActive is not 0, ordered by name; a NULL IsActive counts
        /// as active through the COALESCE default of 1.
        /// </summary>
        public List<LocalProduct> GetActiveProducts()
        {
            using var cn = LocalDbContext.CreateOpenConnection();
            var rows = cn.Query<LocalProduct>(
                "\r\nSELECT " + ProductSelectColumns + @"
FROM Products p
WHERE COALESCE(p.IsActive, 1) != 0
ORDER BY p.Name").ToList();
            NormalizeImageBlobs(rows);
            return rows;
        }

        /// <summary>POS ürün ızgarası: ImageBlob tam BLOB okunmaz (yapışma); HasLocalImage ile yerel gösterim.</summary>
        public List<LocalProduct> GetActiveProductsForPosGrid()
        {
            using var cn = LocalDbContext.CreateOpenConnection();
            // The blob column itself is not selected. The CASE yields 1 only when the blob is
            // non-null and longer than zero bytes, so an empty blob counts as no image. ImageBlob
            // stays unset on these rows, which is why no normalization pass follows.
            return cn.Query<LocalProduct>(@"
SELECT p.Id, p.CloudId, p.ProductGroupId, p.Barcode, p.Code, p.Name, p.Unit, p.Price, p.Price2, p.Price3, p.VatRate,
       p.StockQuantity, p.ImageUrl, p.IsActive, COALESCE(p.IsScaleProduct, 0) AS IsScaleProduct, COALESCE(p.AutoScaleEnabled, 0) AS AutoScaleEnabled, p.UpdatedAt,
       COALESCE(p.Origin, '') AS Origin, COALESCE(p.PriceDate, '') AS PriceDate,
       CASE WHEN p.ImageBlob IS NOT NULL AND length(p.ImageBlob) > 0 THEN 1 ELSE 0 END AS HasLocalImage
FROM Products p
WHERE COALESCE(p.IsActive, 1) != 0
ORDER BY p.Name").ToList();
        }

        public decimal? TryGetProductVatRate(long productLocalId)
        {
            // Returns null for a non-positive id, for an id with no row, and for a row whose
            // VatRate is NULL.
            if (productLocalId <= 0)
                return null;
            using var cn = LocalDbContext.CreateOpenConnection();
            return cn.ExecuteScalar<decimal?>("SELECT VatRate FROM Products WHERE Id=@id LIMIT 1;",
                new { id = productLocalId });
        }

        public List<LocalProduct> GetProductsByGroup(string groupId)
        {
            // A blank id or "all" in any letter case means no group filter, and the full active
            // list is returned.
            if (string.IsNullOrWhiteSpace(groupId) || string.Equals(groupId, "all", StringComparison.OrdinalIgnoreCase))
                return GetActiveProducts();

            using var cn = LocalDbContext.CreateOpenConnection();
            var gid = ResolveGroupLocalId(cn, groupId.Trim());
            // An id that matches no group gives an empty list rather than falling back to all
            // products.
            if (gid == null)
                return new List<LocalProduct>();

            var rows = cn.Query<LocalProduct>(@"
SELECT " + ProductSelectColumns + @"
FROM Products p
WHERE COALESCE(p.IsActive, 1) != 0 AND p.ProductGroupId = @gid
ORDER BY p.Name", new { gid = gid.Value }).ToList();
            NormalizeImageBlobs(rows);
            return rows;
        }

        public void ClearAllImageBlobs()
        {
            using var cn = LocalDbContext.CreateOpenConnection();
            // Clears the blob on every row, inactive ones included; UpdatedAt is left alone and
            // nothing is queued for sync.
            cn.Execute("UPDATE Products SET ImageBlob = NULL;");
        }

        public byte[] GetImageBlob(long localProductId)
        {
            if (localProductId <= 0)
                return null;
            using var cn = LocalDbContext.CreateOpenConnection();
            using var cmd = cn.CreateCommand();
            // The IS NOT NULL filter makes a missing row and a row without an image both return a
            // null scalar, which is then handed to SqliteBlobReader.ToByteArray.
            cmd.CommandText = "SELECT ImageBlob FROM Products WHERE Id = @id AND ImageBlob IS NOT NULL LIMIT 1;";
            cmd.Parameters.AddWithValue("@id", localProductId);
            return SqliteBlobReader.ToByteArray(cmd.ExecuteScalar());
        }

        public List<LocalProduct> GetAllProductsForEdit()
        {
            // No IsActive filter, so inactive products are listed too. HasLocalImage is fixed at 0
            // and Origin and PriceDate are not selected, so these rows carry less data than the
            // other reads.
            using var cn = LocalDbContext.CreateOpenConnection(nameof(GetAllProductsForEdit));
            var sw = Stopwatch.StartNew();
            var query = cn.Query<LocalProduct>(@"
SELECT p.Id, p.CloudId, p.ProductGroupId, p.Barcode, p.Code, p.Name, p.Unit, p.Price, p.Price2, p.Price3, p.VatRate,
       p.StockQuantity, p.ImageUrl, p.IsActive, COALESCE(p.IsScaleProduct, 0) AS IsScaleProduct, COALESCE(p.AutoScaleEnabled, 0) AS AutoScaleEnabled, p.UpdatedAt,
       0 AS HasLocalImage
FROM Products p
ORDER BY p.Name");
            // Both perf marks report milliseconds since the stopwatch started, one before and one
            // after ToList, and the second also carries the row count.
            UrunOpenPerfLog.MarkDelta("Product SELECT (Dapper enumerate start)", sw.ElapsedMilliseconds);
            var list = query.ToList();
            UrunOpenPerfLog.MarkDelta("Product mapping ToList", sw.ElapsedMilliseconds, "count=" + list.Count);
            return list;
        }

        public int GetProductCount()
        {
            // Any exception, such as a failed open or a missing table, returns 0, so a 0 cannot
            // tell an empty table from a failure.
            try
            {
                using var cn = LocalDbContext.CreateOpenConnection(nameof(GetProductCount));
                return cn.ExecuteScalar<int>("SELECT COUNT(1) FROM Products;");
            }
            catch { return 0; }
        }

        public long InsertProduct(string name, string barcode, long productGroupId, decimal price, decimal vatRate, bool isActive, bool isScaleProduct = false, string code = null)
        {
            // Stored as UTC in round-trip ISO 8601 with invariant culture, the same format every
            // write in this class uses for UpdatedAt.
            var now = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            using var cn = LocalDbContext.CreateOpenConnection();
            // A non-positive group id is replaced by the fallback group. If none exists, the
            // insert is refused with an exception before any row is written.
            if (productGroupId <= 0)
            {
                productGroupId = ProductGroupLocalService.TryResolveFallbackRealGroupId(cn) ?? 0L;
                if (productGroupId <= 0)
                    throw new InvalidOperationException("Önce en az bir ürün grubu ekleyin.");
            }
            // New rows start with no CloudId, Unit or ImageUrl and a stock of 0; Price2, Price3
            // and the other columns not listed get the table's defaults.
            const string sql = @"
INSERT INTO Products (CloudId, ProductGroupId, Barcode, Code, Name, Unit, Price, VatRate, StockQuantity, ImageUrl, IsActive, IsScaleProduct, UpdatedAt)
VALUES (NULL, @ProductGroupId, @Barcode, @Code, @Name, NULL, @Price, @VatRate, 0, NULL, @IsActive, @IsScaleProduct, @UpdatedAt);
SELECT last_insert_rowid();";
            // last_insert_rowid is per connection, so running it in the same batch on this
            // connection returns this insert's id. Blank barcode and code become NULL and a blank
            // name becomes "Yeni ürün". Decimals are sent as doubles for the REAL columns.
            var newId = cn.ExecuteScalar<long>(sql, new
            {
                ProductGroupId = productGroupId,
                Barcode = string.IsNullOrWhiteSpace(barcode) ? null : barcode.Trim(),
                Code = string.IsNullOrWhiteSpace(code) ? null : code.Trim(),
                Name = string.IsNullOrWhiteSpace(name) ? "Yeni ürün" : name.Trim(),
                Price = (double)price,
                VatRate = (double)vatRate,
                IsActive = isActive ? 1 : 0,
                IsScaleProduct = isScaleProduct ? 1 : 0,
                UpdatedAt = now
            });
            ProductOutboundSyncService.EnqueueProduct(newId);
            return newId;
        }

        /// <summary>Barkod başka bir üründe (ana veya alternatif) kayıtlı mı.</summary>
        public bool IsBarcodeInUse(string barcode, long excludeProductId = 0)
        {
            // A blank barcode is never treated as in use. Main and variant barcodes are checked by
            // ProductVariantLocalService, active alternative barcodes here, with the given excluded
            // product id.
            if (string.IsNullOrWhiteSpace(barcode))
                return false;
            // The trimmed value is what gets compared: the SQL also trims and lowercases the
            // stored barcode, so " ABC " and "abc" count as the same barcode.
            var bc = barcode.Trim();
            using var cn = LocalDbContext.CreateOpenConnection();
            if (ProductVariantLocalService.IsBarcodeInUse(cn, bc, excludeProductId: excludeProductId))
                return true;
            // An excludeId of 0 or less turns the exclusion off, so alternative barcodes of every
            // product are checked.
            return cn.ExecuteScalar<int>(@"SELECT COUNT(1) FROM ProductAlternativeBarcodes
WHERE COALESCE(IsActive, 1) != 0 AND LOWER(TRIM(Barcode)) = LOWER(@bc) AND (@excludeId <= 0 OR ProductId <> @excludeId);",
                new { bc, excludeId = excludeProductId }) > 0;
        }

        /// <summary>
        /// Bulut senkronunda kullanılır; null gelen alanlar mevcut değerleriyle korunur, diğerleri güncellenir.
        /// </summary>
        public bool TryUpdateProductForCloudSync(
            long localProductId,
            decimal? price = null,
            string productName = null,
            string barcode = null,
            decimal? stockQuantity = null,
            bool? isActive = null,
            long? productGroupId = null,
            decimal? vatRate = null,
            bool? isScaleProduct = null)
        {
            // Returns false without writing for a non-positive id or an id that has no row.
            if (localProductId <= 0)
                return false;

            using var cn = LocalDbContext.CreateOpenConnection();
            const string cntSql = "SELECT COUNT(1) FROM Products WHERE Id=@id;";
            if (cn.ExecuteScalar<int>(cntSql, new { id = localProductId }) == 0)
                return false;

            // COALESCE gives the tuple non-null defaults, so every field can be used as a fallback
            // value below.
            const string currentSql = @"SELECT COALESCE(CloudId,'') CloudId, COALESCE(Name,'') Name, COALESCE(Barcode,'') Barcode,
                             COALESCE(Price,0) Price, COALESCE(Price2,0) Price2, COALESCE(Price3,0) Price3,
                             COALESCE(StockQuantity,0) StockQuantity, COALESCE(IsActive,1) IsActive,
                             COALESCE(ProductGroupId,0) ProductGroupId, COALESCE(VatRate,0) VatRate,
                             COALESCE(IsScaleProduct,0) IsScaleProduct
                      FROM Products WHERE Id=@id LIMIT 1;";

            var current = cn.QueryFirstOrDefault<(string CloudId, string Name, string Barcode, decimal Price, decimal Price2, decimal Price3, decimal StockQuantity, int IsActive, long ProductGroupId, decimal VatRate, int IsScaleProduct)>(
                currentSql,
                new { id = localProductId });

            // barcode param: null = değiştirme, "" = barkodu kaldır, dolu = barkodu ata
            var resolvedName = string.IsNullOrWhiteSpace(productName) ? current.Name : productName.Trim();
            // A blank product name keeps the current name, but a blank barcode clears it. The two
            // parameters treat empty input differently.
            var resolvedBarcode = barcode == null ? current.Barcode : string.IsNullOrWhiteSpace(barcode) ? null : barcode.Trim();
            var resolvedPrice = price ?? current.Price;
            var resolvedStock = stockQuantity ?? current.StockQuantity;
            // != binds tighter than ??, so this reads as isActive ?? (current.IsActive != 0). A
            // null argument keeps the stored flag.
            var resolvedIsActive = isActive ?? current.IsActive != 0;
            var resolvedGroupId = productGroupId ?? current.ProductGroupId;
            var resolvedVatRate = vatRate ?? current.VatRate;
            var resolvedIsScaleProduct = isScaleProduct ?? (current.IsScaleProduct != 0);
            var now = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            // Only an explicitly supplied, different price counts. With a stored 10, passing 10
            // keeps PriceDate; passing 12 stamps today's date.
            var priceChanged = price.HasValue && price.Value != current.Price;
            // PriceDate uses local time as dd.MM.yyyy, unlike the UTC round-trip stamp in
            // UpdatedAt.
            var todayStr = DateTime.Now.ToString("dd.MM.yyyy");
            // Price2 and Price3 are written back with their current values, so this method never
            // changes them. Code, Unit, ImageUrl and the blob are not touched.
            cn.Execute(@"
UPDATE Products SET
  Name=@Name, Barcode=@Barcode, Price=@Price, Price2=@Price2, Price3=@Price3, StockQuantity=@StockQuantity,
  ProductGroupId=@ProductGroupId, VatRate=@VatRate,
  IsActive=@IsActive, IsScaleProduct=@IsScaleProduct, UpdatedAt=@UpdatedAt,
  PriceDate = CASE WHEN @PriceChanged = 1 THEN @PriceDate ELSE PriceDate END
WHERE Id=@Id;",
                new
                {
                    Id = localProductId,
                    Name = resolvedName,
                    Barcode = resolvedBarcode,
                    Price = (double)resolvedPrice,
                    Price2 = (double)current.Price2,
                    Price3 = (double)current.Price3,
                    StockQuantity = (double)resolvedStock,
                    ProductGroupId = resolvedGroupId,
                    VatRate = (double)resolvedVatRate,
                    IsActive = resolvedIsActive ? 1 : 0,
                    IsScaleProduct = resolvedIsScaleProduct ? 1 : 0,
                    UpdatedAt = now,
                    PriceChanged = priceChanged ? 1 : 0,
                    PriceDate = todayStr
                });
            // Queued after every successful update, even when every argument was null and no value
            // changed.
            ProductOutboundSyncService.EnqueueProduct(localProductId);
            return true;
        }

        /// <summary>
        /// Ürünleri tek bir işlem içinde toplu günceller ve senkron kuyruğuna ekler; güncellenen satır sayısını döner.
        /// </summary>
        public int UpdateProductsForCloudSyncBatch(IReadOnlyList<LocalProduct> products)
        {
            // Null or empty input returns 0 without opening a connection; null entries and
            // non-positive ids are dropped next.
            if (products == null || products.Count == 0)
                return 0;

            var valid = products.Where(p => p != null && p.Id > 0).ToList();
            if (valid.Count == 0)
                return 0;

            var now = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            var todayStr = DateTime.Now.ToString("dd.MM.yyyy");
            var n = 0;
            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var tx = cn.BeginTransaction())
            {
                // One command is built with typed parameters, and only their values change per
                // product, so the SQL is set up once for the whole batch.
                using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                // Unlike the single-product update, every listed column is overwritten from the
                // object, Price2 and Price3 included. In the CASE, Price is the stored value
                // before this update, so a changed price stamps today. A NULL stored price makes
                // the comparison NULL, which keeps the old PriceDate.
                cmd.CommandText = @"
UPDATE Products SET
  Name=@Name, Barcode=@Barcode, Price=@Price, Price2=@Price2, Price3=@Price3, StockQuantity=@StockQuantity,
  ProductGroupId=@ProductGroupId, VatRate=@VatRate,
  IsActive=@IsActive, IsScaleProduct=@IsScaleProduct, UpdatedAt=@UpdatedAt,
  PriceDate = CASE WHEN Price != @Price THEN @PriceDate ELSE PriceDate END
WHERE Id=@Id;";
                var idP = cmd.Parameters.Add("@Id", SqliteType.Integer);
                var nameP = cmd.Parameters.Add("@Name", SqliteType.Text);
                var barP = cmd.Parameters.Add("@Barcode", SqliteType.Text);
                var priceP = cmd.Parameters.Add("@Price", SqliteType.Real);
                var price2P = cmd.Parameters.Add("@Price2", SqliteType.Real);
                var price3P = cmd.Parameters.Add("@Price3", SqliteType.Real);
                var stockP = cmd.Parameters.Add("@StockQuantity", SqliteType.Real);
                var gidP = cmd.Parameters.Add("@ProductGroupId", SqliteType.Integer);
                var vatP = cmd.Parameters.Add("@VatRate", SqliteType.Real);
                var activeP = cmd.Parameters.Add("@IsActive", SqliteType.Integer);
                var scaleP = cmd.Parameters.Add("@IsScaleProduct", SqliteType.Integer);
                var updP = cmd.Parameters.Add("@UpdatedAt", SqliteType.Text);
                // Every row in the batch gets the same PriceDate, because the day string is
                // computed once before the loop.
                cmd.Parameters.Add("@PriceDate", SqliteType.Text).Value = todayStr;
                foreach (var p in valid)
                {
                    idP.Value = p.Id;
                    // A blank name is stored as "—" rather than NULL, and a blank barcode is
                    // stored as NULL.
                    nameP.Value = string.IsNullOrWhiteSpace(p.Name) ? "—" : p.Name.Trim();
                    barP.Value = !string.IsNullOrWhiteSpace(p.Barcode) ? p.Barcode.Trim() : (object)DBNull.Value;
                    priceP.Value = (double)p.Price;
                    price2P.Value = (double)p.Price2;
                    price3P.Value = (double)p.Price3;
                    stockP.Value = (double)p.StockQuantity;
                    gidP.Value = p.ProductGroupId;
                    vatP.Value = (double)p.VatRate;
                    activeP.Value = p.IsActive ? 1 : 0;
                    scaleP.Value = p.IsScaleProduct ? 1 : 0;
                    updP.Value = now;
                    // Only ids that matched a row are counted, so the return value can be lower
                    // than the number of valid entries.
                    if (cmd.ExecuteNonQuery() > 0)
                        n++;
                }
                // All valid ids are queued, including any whose UPDATE matched no row.
                ProductOutboundSyncService.EnqueueProducts(valid.Select(p => p.Id), cn, tx);
                // Committed only after queueing. An exception before this point disposes the
                // uncommitted transaction, which rolls back the updates and the queue entries
                // together.
                tx.Commit();
            }

            return n;
        }

        //The section is added for decrementing product stock when it is sold.
        //It is called within the same transaction as the sale item insertion to ensure consistency.
        public void DecreaseStockForLocalSale(SqliteConnection cn, SqliteTransaction tx, long localProductId, decimal quantity)
        {
            // A non-positive id or quantity is ignored. No lower bound is checked, so stock can go
            // below zero.
            if (localProductId <= 0 || quantity <= 0m) return;

            var now = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);

            // A NULL stock counts as 0: selling 2 of it leaves -2. Nothing is queued for sync
            // here, and the caller owns the connection and transaction.
            const string sqlDecStock = @"
UPDATE Products
SET StockQuantity = COALESCE(StockQuantity, 0) - @qty,
    UpdatedAt = @UpdatedAt
WHERE Id = @id;";

            cn.Execute(sqlDecStock, new
            {
                id = localProductId,
                qty = (double)quantity,
                UpdatedAt = now
            }, tx);
        }

        /// <summary>Satış satırı iadesi — <see cref="DecreaseStockForLocalSale"/> ile simetrik.</summary>
        public void IncreaseStockForLocalReturn(SqliteConnection cn, SqliteTransaction tx, long localProductId, decimal quantity)
        {
            // Same guards as the decrease. A stock of 3 with a return of 2 becomes 5, and a NULL
            // stock becomes 2.
            if (localProductId <= 0 || quantity <= 0m) return;

            var now = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);

            const string sqlIncStock = @"
UPDATE Products
SET StockQuantity = COALESCE(StockQuantity, 0) + @qty,
    UpdatedAt = @UpdatedAt
WHERE Id = @id;";

            cn.Execute(sqlIncStock, new
            {
                id = localProductId,
                qty = (double)quantity,
                UpdatedAt = now
            }, tx);
        }

        public void DeleteProduct(long localProductId)
        {
            // Runs a single id through the batch path with no progress callback, so it gets the
            // same transaction and sync handling.
            DeleteProducts(new[] { localProductId }, null);
        }

        public void DeleteProducts(IList<long> localProductIds, Action<int, int> progress)
        {
            if (localProductIds == null || localProductIds.Count == 0)
                return;
            // Non-positive ids are dropped and duplicates removed, so each product is handled
            // once.
            var ids = localProductIds.Where(x => x > 0).Distinct().ToList();
            if (ids.Count == 0)
                return;
            using var cn = LocalDbContext.CreateOpenConnection();
            // All deletes share one transaction, so a failure on any id leaves every product in
            // place.
            using var tx = cn.BeginTransaction();
            var total = ids.Count;
            for (int i = 0; i < ids.Count; i++)
            {
                var id = ids[i];
                const string prodSql = @"
SELECT Id, CloudId, Name, Barcode, Price, StockQuantity, VatRate
FROM Products WHERE Id=@id LIMIT 1;";
                // Read inside the transaction to get the CloudId and the field values carried by
                // the delete message.
                var p = cn.QueryFirstOrDefault<LocalProduct>(prodSql, new { id }, tx);
                if (p != null)
                {
                    // A delete is queued only for products that have a CloudId; products that
                    // exist only locally are just removed.
                    if (!string.IsNullOrWhiteSpace(p.CloudId))
                        ProductOutboundSyncService.EnqueueProductDelete(
                            id,
                            p.CloudId,
                            p.Name,
                            p.Barcode,
                            p.Price,
                            p.StockQuantity,
                            p.VatRate,
                            cn,
                            tx);
                    // Rows in FastSaleItems and ProductVariants that point at the product are
                    // removed before the product row itself.
                    cn.Execute("DELETE FROM FastSaleItems WHERE ProductId=@id;", new { id }, tx);
                    cn.Execute("DELETE FROM ProductVariants WHERE ProductId=@id;", new { id }, tx);
                    cn.Execute("DELETE FROM Products WHERE Id=@id;", new { id }, tx);
                }
                // Reports every tenth id and the last one, so 25 ids report 10, 20 and 25. Ids
                // with no row are counted too.
                if ((i + 1) % 10 == 0 || i + 1 == total)
                    progress?.Invoke(i + 1, total);
            }
            tx.Commit();
        }

        /// <summary>
        /// Replaces each blob in place with its normalized form and skips null entries.
        /// </summary>
        private static void NormalizeImageBlobs(IList<LocalProduct> products)
        {
            if (products == null || products.Count == 0)
                return;
            foreach (var p in products)
            {
                if (p != null)
                    p.ImageBlob = SqliteBlobReader.Normalize(p.ImageBlob);
            }
        }

        public List<LocalProduct> SearchProducts(string keywordOrBarcode)
        {
            // A null or blank keyword returns an empty list instead of matching everything.
            var kw = (keywordOrBarcode ?? string.Empty).Trim();
            if (kw.Length == 0)
                return new List<LocalProduct>();

            using var cn = LocalDbContext.CreateOpenConnection();
            // Case-insensitive substring match on name, barcode or code, because both sides are
            // lowercased before instr. Results are not limited in number.
            var rows = cn.Query<LocalProduct>(@"
SELECT " + ProductSelectColumns + @"
FROM Products p
WHERE COALESCE(p.IsActive, 1) != 0
  AND (
    instr(lower(COALESCE(p.Name,'')), lower(@kw)) > 0
    OR instr(lower(COALESCE(p.Barcode,'')), lower(@kw)) > 0
    OR instr(lower(COALESCE(p.Code,'')), lower(@kw)) > 0
  )
ORDER BY p.Name",
                new { kw }).ToList();
            NormalizeImageBlobs(rows);
            return rows;
        }

        public List<LocalProduct> SearchProductsLive(string keywordOrBarcode)
        {
            var kw = (keywordOrBarcode ?? string.Empty).Trim();
            if (kw.Length == 0)
                return new List<LocalProduct>();

            using var cn = LocalDbContext.CreateOpenConnection();
            // I, İ, ı and i all end up as plain i on both sides. "KIRMIZI" becomes "kirmizi" here,
            // and a stored "Kırmızı" folds to "kirmizi" in the SQL, so they match.
            var normalizedKw = kw.Replace("I", "ı").Replace("İ", "i").ToLowerInvariant();

            // At most 10 rows for live typing. Only the name is folded for dotted and dotless i;
            // barcode and code use the original keyword with plain lower.
            var rowsLive = cn.Query<LocalProduct>(@"
SELECT " + ProductSelectColumns + @"
FROM Products p
WHERE COALESCE(p.IsActive, 1) != 0
  AND (
    instr(replace(replace(lower(COALESCE(p.Name,'')), 'İ', 'i'), 'ı', 'i'), @kw) > 0
    OR instr(lower(COALESCE(p.Barcode,'')), lower(@kw_orig)) > 0
    OR instr(lower(COALESCE(p.Code,'')), lower(@kw_orig)) > 0
  )
ORDER BY p.Name LIMIT 10",
                new { kw = normalizedKw.Replace("ı", "i"), kw_orig = kw }).ToList();
            NormalizeImageBlobs(rowsLive);
            return rowsLive;
        }

        /// <summary>
        /// Yerel SQLite üzerinde, tam barkod eşleşmesiyle aktif bir ürün getirir.
        /// Ana barkodda bulunamazsa alternatif barkodlarda arar.
        /// </summary>
        public LocalProduct GetActiveByBarcode(string barcode)
        {
            // The input is trimmed and the stored barcode is trimmed and lowercased, so the match
            // is exact apart from case and surrounding spaces.
            var bc = (barcode ?? string.Empty).Trim();
            if (bc.Length == 0)
                return null;

            using var cn = LocalDbContext.CreateOpenConnection();
            var main = cn.QueryFirstOrDefault<LocalProduct>(@"
SELECT " + ProductSelectColumns + @"
FROM Products p
WHERE COALESCE(p.IsActive, 1) != 0
  AND lower(trim(COALESCE(p.Barcode,''))) = lower(@bc)
LIMIT 1;",
                new { bc });
            // Alternative barcodes are tried only when no main barcode matched. Both the product
            // and the alternative entry must be active.
            if (main == null)
            {
                main = cn.QueryFirstOrDefault<LocalProduct>(@"
SELECT " + ProductSelectColumns + @"
FROM Products p
INNER JOIN ProductAlternativeBarcodes a ON a.ProductId = p.Id
WHERE COALESCE(p.IsActive, 1) != 0 AND COALESCE(a.IsActive, 1) != 0
  AND lower(trim(COALESCE(a.Barcode,''))) = lower(@bc)
LIMIT 1;",
                    new { bc });
            }
            if (main != null)
                main.ImageBlob = SqliteBlobReader.Normalize(main.ImageBlob);
            return main;
        }

        /// <summary>Ürün gruplarının KDV oranını kaydeder ve gruptaki ürünlerin VatRate değerlerini bu orana eşitler.</summary>
        public ProductVatAlignResult AlignProductVatRatesToGroups(
            IReadOnlyList<(long GroupId, decimal VatRate)> groupVatRates)
        {
            // Null or empty input returns an empty result without opening a connection.
            var result = new ProductVatAlignResult();
            if (groupVatRates == null || groupVatRates.Count == 0)
                return result;

            var now = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            var changedIds = new List<long>();

            using var cn = LocalDbContext.CreateOpenConnection();
            using var tx = cn.BeginTransaction();
            // Non-positive group ids are skipped. Each remaining group's rate is first written to
            // ProductGroups, then checked against its products.
            foreach (var (groupId, groupVatRawRaw) in groupVatRates)
            {
                if (groupId <= 0)
                    continue;

                var groupVatRaw = ProductGroupLocalService.NormalizeGroupVatRate(groupVatRawRaw);
                cn.Execute(
                    "UPDATE ProductGroups SET VatRate=@vat, UpdatedAt=@now WHERE Id=@gid;",
                    new { vat = (double)groupVatRaw, now, gid = groupId },
                    tx);

                // All products in the group are read, inactive ones included, and a NULL VatRate
                // is read as 0.
                var products = cn.Query<(long Id, decimal VatRate)>(
                    "SELECT Id, COALESCE(VatRate, 0) AS VatRate FROM Products WHERE ProductGroupId=@gid;",
                    new { gid = groupId },
                    tx).ToList();

                foreach (var p in products)
                {
                    result.Checked++;
                    // Both rates go through the same normalizer, so products already equal after
                    // normalization are counted as Unchanged and not rewritten. Checked always
                    // equals Unchanged plus Changed.
                    if (ProductGroupLocalService.NormalizeGroupVatRate(p.VatRate) == groupVatRaw)
                    {
                        result.Unchanged++;
                        continue;
                    }

                    cn.Execute(
                        "UPDATE Products SET VatRate=@vat, UpdatedAt=@now WHERE Id=@id;",
                        new { vat = (double)groupVatRaw, now, id = p.Id },
                        tx);
                    changedIds.Add(p.Id);
                    result.Changed++;
                }
            }
            // Only products whose rate was rewritten are queued, inside the same transaction, so
            // the rate changes and the queue entries commit or roll back together.
            ProductOutboundSyncService.EnqueueProducts(changedIds, cn, tx);
            tx.Commit();

            result.ChangedLocalIds = changedIds;
            return result;
        }

        public LocalProduct GetById(long localProductId)
        {
            // No IsActive filter here, so inactive products are returned as well.
            if (localProductId <= 0)
                return null;
            using var cn = LocalDbContext.CreateOpenConnection();
            var p = cn.QueryFirstOrDefault<LocalProduct>(@"
SELECT " + ProductSelectColumns + @"
FROM Products p
WHERE p.Id = @id
LIMIT 1;",
                new { id = localProductId });
            if (p != null)
                p.ImageBlob = SqliteBlobReader.Normalize(p.ImageBlob);
            return p;
        }

        private static long? ResolveGroupLocalId(SqliteConnection cn, string groupId)
        {
            // An "L" prefix followed by a number looks up the local primary key: "L15" resolves to
            // Id 15 if that row exists. A bare "L" or "Lx" falls through and is looked up as a
            // CloudId.
            if (groupId.Length > 1 && groupId.StartsWith("L", StringComparison.OrdinalIgnoreCase) && long.TryParse(groupId.Substring(1), out var ln))
            {
                var byPk = cn.Query<long>("SELECT Id FROM ProductGroups WHERE Id = @id LIMIT 1", new { id = ln }).ToList();
                return byPk.Count > 0 ? byPk[0] : (long?)null;
            }
            // Any other string is compared as the group's CloudId; no match returns null.
            var r = cn.Query<long>("SELECT Id FROM ProductGroups WHERE CloudId = @c LIMIT 1", new { c = groupId }).ToList();
            return r.Count > 0 ? r[0] : (long?)null;
        }
    }
}
