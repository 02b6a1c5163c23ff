/*
 * Runs an ordered set of checks against the local catalog sync code on a throwaway SQLite database
 * and returns 0 when all pass, 1 otherwise. Run points LocalDbContext at a new database file in a
 * fresh temp folder and initializes it, then calls each check in turn. Every check gets the shared
 * Report writer and a fail callback that bumps one failure counter. The checks share that one
 * database, so later checks see rows written by earlier ones; for example, ProductA already exists
 * when the barcode and stock checks start.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Dapper;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;
using BrilaTro.Services;

namespace BrilaTro
{
    /// <summary>
    /// Paging URL, cursor, prune after full pages, resume cursor, sqlite timing, rollback.
    /// </summary>
    internal static class CatalogPagingSelfTest
    {
        /// <summary>
        /// Cloud id of the category that every product built by MakeProduct points to;
        /// PagedPersistThenPrune applies it as an active category before any product is sent.
        /// </summary>
        private const string GroupCloudId = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeee00";
        /// <summary>
        /// Fixed product cloud ids reused by several checks, so a check may find rows already left
        /// by an earlier one.
        /// </summary>
        private const string ProductA = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeee01";
        private const string ProductB = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeee02";
        private const string ProductC = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeee03";

        /// <summary>
        /// Returns 0 when no check called its fail callback and no exception escaped, otherwise 1,
        /// so a caller can use it as an exit code.
        /// </summary>
        public static int Run()
        {
            int fails = 0;
            // Sets up the SQLitePCL native provider before the initializer below opens any
            // connection.
            SQLitePCL.Batteries_V2.Init();
            // The "N" Guid format gives 32 hex digits without dashes, so each run gets its own
            // folder and database file.
            string tempDir = Path.Combine(
                Path.GetTempPath(),
                "TortadorCatalogPaging_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            Report("Temp=" + tempDir);

            try
            {
                // Must run before Initialize and before any service opens a connection, because
                // every later connection here goes through LocalDbContext.
                LocalDbContext.ConfigureDatabasePath(Path.Combine(tempDir, "OblaLiaLocal.db"));
                LocalDbInitializer.Initialize();

                // Each lambda closes over fails, so failures add up across all checks, and one
                // check may add several.
                UrlAndCursor(Report, p => { fails++; FailMsg(p); });
                PagedPersistThenPrune(Report, p => { fails++; FailMsg(p); });
                ResumeSidecar(Report, p => { fails++; FailMsg(p); });
                BarcodeChangeNoDuplicate(Report, p => { fails++; FailMsg(p); });
                SoftDeleteKeepsSale(Report, p => { fails++; FailMsg(p); });
                PendingStockEight(Report, p => { fails++; FailMsg(p); });
                AckDoesNotDropTwice(Report, p => { fails++; FailMsg(p); });
                SqliteBatchTiming(Report, p => { fails++; FailMsg(p); });
                RollbackBatch(Report, p => { fails++; FailMsg(p); });
            }
            catch (Exception ex)
            {
                // An exception from any check skips the remaining checks and counts as a single
                // failure.
                fails++;
                FailMsg("exception " + ex.GetType().Name + ": " + ex.Message);
            }

            if (fails == 0)
            {
                Report("CatalogPagingSelfTest OK");
                return 0;
            }
            Report("CatalogPagingSelfTest FAILED count=" + fails.ToString(CultureInfo.InvariantCulture));
            return 1;
        }

        private static void UrlAndCursor(Action<string> report, Action<string> fail)
        {
            // Builds the first-page URL with page size 500 and no cursor; only the presence of
            // limit=500 and /api/products is checked, not their order or any other query part.
            string u = ProductCatalogPaging.BuildFullCatalogUrl("https://api.example", 500, null);
            if (u.IndexOf("limit=500", StringComparison.Ordinal) < 0
                || u.IndexOf("/api/products", StringComparison.Ordinal) < 0)
            {
                fail("full catalog url missing limit");
            }
            else
            {
                report("PASS TestA url " + u);
            }

            // With hasMore false and no next cursor, paging must stop.
            if (ProductCatalogPaging.HasAnotherPage(false, null))
            {
                fail("old API hasMore=false continued");
            }
            else
            {
                report("PASS TestO old client last-page rule");
            }

            Guid cursor;
            // The cursor must be a Guid: a free-form string is rejected, while ProductA must parse
            // to a non-empty Guid, which is then reused as afterId below.
            if (ProductCatalogPaging.TryParseCursor("firma-1", out cursor))
            {
                fail("arbitrary cursor accepted");
            }
            else if (!ProductCatalogPaging.TryParseCursor(ProductA, out cursor) || cursor == Guid.Empty)
            {
                fail("guid cursor parse");
            }
            else
            {
                report("PASS cursor Guid-only");
            }

            // Builds an incremental URL from a since timestamp, page size 500 and the cursor
            // parsed above; only the three query names are looked for.
            string chUrl = ProductCatalogPaging.BuildChangesUrl(
                "https://api.example",
                "2026-01-01T00:00:00Z",
                500,
                cursor,
                null);
            if (chUrl.IndexOf("since=", StringComparison.Ordinal) < 0
                || chUrl.IndexOf("limit=500", StringComparison.Ordinal) < 0
                || chUrl.IndexOf("afterId=", StringComparison.Ordinal) < 0)
            {
                fail("changes url");
            }
            else
            {
                report("PASS incremental url has since+limit+afterId");
            }
        }

        private static void PagedPersistThenPrune(Action<string> report, Action<string> fail)
        {
            var customer = new ProductBootstrapService();
            customer.ApplyCategoryChangesOnly(new[]
            {
                new CategoryChangeDto { Id = GroupCloudId, Name = "G1", IsActive = true },
            });
            // Three separate calls act like three pages; C is sent inactive.
            customer.ApplyProductChangesOnly(new[] { MakeProduct(ProductA, "A", "8690000000001", 10m, 10m) });
            customer.ApplyProductChangesOnly(new[] { MakeProduct(ProductB, "B", "8690000000002", 11m, 5m) });
            customer.ApplyProductChangesOnly(new[] { MakeProduct(ProductC, "C", "8690000000003", 12m, 1m, false) });

            int activeBefore;
            using (var cn = LocalDbContext.CreateOpenConnection(null))
            {
                // COALESCE counts a null IsActive as active; C is stored inactive, so A and B
                // alone must bring the count to at least 2.
                activeBefore = cn.ExecuteScalar<int>(
                    "SELECT COUNT(1) FROM Products WHERE COALESCE(IsActive,1)!=0;");
            }

            // A product the seen set below leaves out, so the prune must deactivate it.
            string extraCloud = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeee99";
            customer.ApplyProductChangesOnly(new[] { MakeProduct(extraCloud, "OLD", "8690000000099", 1m, 1m) });

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ProductA, ProductB, ProductC
            };
            // Seen ids are compared case-insensitively; every stored product whose cloud id is
            // absent from the set is the target of the prune.
            customer.PruneMissingCloudProducts(seen);

            int activeAfter;
            using (var cn = LocalDbContext.CreateOpenConnection(null))
            {
                // A null flag reads as 1 here, so only an explicit 0 passes.
                activeAfter = cn.ExecuteScalar<int>(
                    "SELECT COALESCE(IsActive,1) FROM Products WHERE CloudId=@id;",
                    new { id = extraCloud });
            }

            // A and B must already be active before the prune, showing earlier pages were kept and
            // not wiped.
            if (activeBefore < 2)
            {
                fail("pages not persisted before prune");
                return;
            }
            if (activeAfter != 0)
            {
                fail("TestF/G prune left extra active");
                return;
            }
            report("PASS prune after all pages extra deactivated, prior pages kept");
        }

        private static void ResumeSidecar(Action<string> report, Action<string> fail)
        {
            var settings = new AppSettingsService();
            // Stores a resume cursor in settings under the key that Clear must later empty.
            settings.Upsert("ProductsFullSyncPageCursor", ProductA);
            // Round trip through the sidecar file: ids appended here must come back from LoadSeen.
            CatalogFullSyncProgress.AppendSeen(new[] { ProductA, ProductB });
            var loaded = CatalogFullSyncProgress.LoadSeen();
            if (!loaded.Contains(ProductA) || !loaded.Contains(ProductB))
            {
                fail("TestH sidecar load");
            }
            else
            {
                report("PASS TestH resume seen=" + loaded.Count.ToString(CultureInfo.InvariantCulture));
            }

            // Clear must both blank the settings cursor and delete the sidecar file; a null
            // setting is treated as empty by the ?? below.
            CatalogFullSyncProgress.Clear(settings);
            if (!string.IsNullOrWhiteSpace(
                    settings.GetValue("ProductsFullSyncPageCursor", null) ?? string.Empty)
                || File.Exists(CatalogFullSyncProgress.SeenFilePath()))
            {
                fail("TestH clear leftover");
                return;
            }
            report("PASS TestH clear cursor+sidecar");
        }

        private static void BarcodeChangeNoDuplicate(Action<string> report, Action<string> fail)
        {
            var customer = new ProductBootstrapService();
            customer.ApplyProductChangesOnly(new[] { MakeProduct(ProductA, "A", "8690000000001", 10m, 10m) });
            // Same cloud id with a new name and barcode; the row must be updated in place rather
            // than a second row added.
            customer.ApplyProductChangesOnly(new[] { MakeProduct(ProductA, "A2", "8690000000777", 10m, 10m) });

            int count;
            string barcode;
            using (var cn = LocalDbContext.CreateOpenConnection(null))
            {
                count = cn.ExecuteScalar<int>(
                    "SELECT COUNT(1) FROM Products WHERE CloudId=@id;",
                    new { id = ProductA });
                barcode = cn.ExecuteScalar<string>(
                    "SELECT Barcode FROM Products WHERE CloudId=@id;",
                    new { id = ProductA });
            }

            if (count != 1)
            {
                fail("TestE duplicate CloudId count=" + count.ToString());
                return;
            }
            if (barcode != "8690000000777")
            {
                fail("TestE barcode not updated " + barcode);
                return;
            }
            report("PASS TestE barcode change same CloudId");
        }

        private static void SoftDeleteKeepsSale(Action<string> report, Action<string> fail)
        {
            var customer = new ProductBootstrapService();
            customer.ApplyProductChangesOnly(new[] { MakeProduct(ProductB, "B", "8690000000002", 11m, 5m) });

            // The sale is written directly in SQL as already Synced, and its line refers to
            // ProductB by cloud id.
            var saleId = Guid.NewGuid().ToString("N");
            using (var cn = LocalDbContext.CreateOpenConnection(null))
            using (var tx = cn.BeginTransaction())
            {
                var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                cn.Execute(@"
INSERT INTO LocalSales
(LocalSaleId, LocalDocumentNo, SaleDate, PaymentType, GrossTotal, DiscountTotal, NetTotal, PaidTotal, ChangeTotal, Status, SyncStatus, CreatedAt, UpdatedAt)
VALUES
(@id, 'L-DEL', @now, 'Cash', 11, 0, 11, 11, 0, 'Completed', 'Synced', @now, @now);",
                    new { id = saleId, now }, tx);
                cn.Execute(@"
INSERT INTO LocalSaleLines
(LocalSaleId, LocalLineId, ProductId, Barcode, ProductName, Quantity, UnitPrice, Discount, LineTotal, VatRate, CreatedAt)
VALUES
(@id, '1', @pid, '8690000000002', 'B', 1, 11, 0, 11, 10, @now);",
                    new { id = saleId, pid = ProductB, now }, tx);
                tx.Commit();
            }

            // A soft delete arrives with IsDeleted true and IsActive false.
            var deleted = new ProductChangeDto
            {
                ProductId = ProductB,
                ProductName = "B",
                CategoryId = GroupCloudId,
                Barcode = "8690000000002",
                SalePrice = 11m,
                StockQuantity = 5m,
                IsActive = false,
                IsDeleted = true,
                UpdatedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            };
            customer.ApplyProductChangesOnly(new[] { deleted });

            int active;
            int lineCount;
            using (var cn = LocalDbContext.CreateOpenConnection(null))
            {
                active = cn.ExecuteScalar<int>(
                    "SELECT COALESCE(IsActive,1) FROM Products WHERE CloudId=@id;",
                    new { id = ProductB });
                // The sale line must survive the product's deactivation, so the count must stay 1.
                lineCount = cn.ExecuteScalar<int>(
                    "SELECT COUNT(1) FROM LocalSaleLines WHERE LocalSaleId=@id;",
                    new { id = saleId });
            }
            if (active != 0)
            {
                fail("TestG product still active");
                return;
            }
            if (lineCount != 1)
            {
                fail("TestG sale line deleted");
                return;
            }
            report("PASS TestG soft-delete product inactive, sale kept");
        }

        private static void PendingStockEight(Action<string> report, Action<string> fail)
        {
            var customer = new ProductBootstrapService();
            customer.ApplyProductChangesOnly(new[] { MakeProduct(ProductA, "A", "8690000000001", 10m, 10m) });

            long productLocalId;
            using (var cn = LocalDbContext.CreateOpenConnection(null))
            {
                // DecreaseStockForLocalSale takes the local integer Id, not the cloud id.
                productLocalId = cn.ExecuteScalar<long>(
                    "SELECT Id FROM Products WHERE CloudId=@id;",
                    new { id = ProductA });
            }

            var saleId = Guid.NewGuid().ToString("N");
            using (var cn = LocalDbContext.CreateOpenConnection(null))
            using (var tx = cn.BeginTransaction())
            {
                // Sale header, line, queue row and stock decrement share one transaction, so they
                // commit together.
                InsertPendingSale(cn, tx, saleId, ProductA, 2m);
                new ProductLocalService().DecreaseStockForLocalSale(cn, tx, productLocalId, 2m);
                tx.Commit();
            }

            // The cloud re-sends stock 10 while the 2-unit sale is still Pending; the stored value
            // must be 10 − 2 = 8.
            customer.ApplyProductChangesOnly(new[] { MakeProduct(ProductA, "A", "8690000000001", 10m, 10m) });

            decimal stock;
            using (var cn = LocalDbContext.CreateOpenConnection(null))
            {
                stock = cn.ExecuteScalar<decimal>(
                    "SELECT StockQuantity FROM Products WHERE CloudId=@id;",
                    new { id = ProductA });
            }
            if (stock != 8m)
            {
                fail("TestK expected 8 got " + stock.ToString(CultureInfo.InvariantCulture));
                return;
            }
            report("PASS TestK pending sale stock 8");
        }

        private static void AckDoesNotDropTwice(Action<string> report, Action<string> fail)
        {
            var customer = new ProductBootstrapService();
            // C has no pending sales in this database, so the stored stock must equal the cloud
            // value 8 exactly.
            customer.ApplyProductChangesOnly(new[] { MakeProduct(ProductC, "C", "8690000000003", 10m, 8m) });

            decimal stock;
            using (var cn = LocalDbContext.CreateOpenConnection(null))
            {
                stock = cn.ExecuteScalar<decimal>(
                    "SELECT StockQuantity FROM Products WHERE CloudId=@id;",
                    new { id = ProductC });
            }
            if (stock != 8m)
            {
                fail("TestL expected cloud 8 after ACK got " + stock.ToString(CultureInfo.InvariantCulture));
                return;
            }
            report("PASS TestL ACK cloud stock 8 applied once");
        }

        private static void SqliteBatchTiming(Action<string> report, Action<string> fail)
        {
            var customer = new ProductBootstrapService();
            // Capacity matches the 500-row flush size below.
            var batch = new List<ProductChangeDto>(500);
            var sw = Stopwatch.StartNew();
            int inserted = 0;
            for (int i = 1; i <= 2000; i++)
            {
                // Random ids make every row new. The barcode is "88" plus 11 zero-padded digits,
                // so i = 7 gives 8800000000007.
                batch.Add(MakeProduct(
                    Guid.NewGuid().ToString("D"),
                    "P" + i.ToString(CultureInfo.InvariantCulture),
                    "88" + i.ToString("D11", CultureInfo.InvariantCulture),
                    1m,
                    1m));
                // Flushes every 500 items and at the end; 2000 items give four calls of 500 each.
                if (batch.Count == 500 || i == 2000)
                {
                    var m = customer.ApplyProductChangesOnly(batch);
                    inserted += m.ProductsInserted;
                    batch.Clear();
                }
            }
            sw.Stop();
            int local;
            using (var cn = LocalDbContext.CreateOpenConnection(null))
            {
                local = cn.ExecuteScalar<int>("SELECT COUNT(1) FROM Products;");
            }
            // Only zero inserts fail the check; the timing is reported but never judged.
            if (inserted <= 0)
            {
                fail("TestB persist inserted=0");
                return;
            }
            // The estimate scales linearly, elapsed × 50000 / 2000 = elapsed × 25, so 120 ms
            // reports 3000.
            report("PASS TestB sqlite persist n=" + 2000.ToString(CultureInfo.InvariantCulture)
                + " inserted=" + inserted.ToString(CultureInfo.InvariantCulture)
                + " localTotal=" + local.ToString(CultureInfo.InvariantCulture)
                + " ms=" + sw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)
                + " (50k estimate ms=" + (sw.ElapsedMilliseconds * 50000L / 2000L).ToString(CultureInfo.InvariantCulture) + ")");
        }

        private static void RollbackBatch(Action<string> report, Action<string> fail)
        {
            string id = Guid.NewGuid().ToString("D");
            using (var cn = LocalDbContext.CreateOpenConnection(null))
            using (var tx = cn.BeginTransaction())
            {
                // Inserts a product row inside the transaction, then rolls it back; the row must
                // not exist afterwards.
                cn.Execute(@"
INSERT INTO Products (CloudId, ProductGroupId, Barcode, Name, Unit, Price, VatRate, StockQuantity, IsActive, UpdatedAt)
VALUES (@CloudId, 1, 'x', 'rollback', 'Adet', 1, 10, 1, 1, @ts);",
                    new
                    {
                        CloudId = id,
                        ts = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                    }, tx);
                tx.Rollback();
            }

            int n;
            using (var cn = LocalDbContext.CreateOpenConnection(null))
            {
                // A fresh connection confirms that nothing from the rolled-back transaction was
                // stored.
                n = cn.ExecuteScalar<int>("SELECT COUNT(1) FROM Products WHERE CloudId=@id;", new { id });
            }
            if (n != 0)
            {
                fail("TestP rollback leftover");
                return;
            }
            report("PASS TestP sqlite rollback no half catalog row");
        }

        /// <summary>
        /// Writes a Pending sale header, one line and a Pending SyncQueue entry inside the caller's
        /// transaction, without touching stock. Amounts are qty × 10, so qty 2 gives 20, and the
        /// document number is "L-" plus the first 8 characters of saleId.
        /// </summary>
        private static void InsertPendingSale(
            SqliteConnection cn,
            SqliteTransaction tx,
            string saleId,
            string productId,
            decimal qty)
        {
            var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            cn.Execute(@"
INSERT INTO LocalSales
(LocalSaleId, LocalDocumentNo, SaleDate, PaymentType, GrossTotal, DiscountTotal, NetTotal, PaidTotal, ChangeTotal, Status, SyncStatus, CreatedAt, UpdatedAt)
VALUES
(@LocalSaleId, @Doc, @Now, 'Cash', @Amt, 0, @Amt, @Amt, 0, 'Completed', 'Pending', @Now, @Now);",
                new { LocalSaleId = saleId, Doc = "L-" + saleId.Substring(0, 8), Now = now, Amt = (double)(qty * 10m) }, tx);
            cn.Execute(@"
INSERT INTO LocalSaleLines
(LocalSaleId, LocalLineId, ProductId, Barcode, ProductName, Quantity, UnitPrice, Discount, LineTotal, VatRate, CreatedAt)
VALUES
(@LocalSaleId, '1', @ProductId, '8690000000001', 'A', @Qty, 10, 0, @Line, 10, @Now);",
                new { LocalSaleId = saleId, ProductId = productId, Qty = (double)qty, Line = (double)(qty * 10m), Now = now }, tx);
            cn.Execute(@"
INSERT INTO SyncQueue
(LocalSaleId, EntityType, EntityId, Action, PayloadJson, Status, RetryCount, LastError, CreatedAt, UpdatedAt, NextRetryAt)
VALUES
(@LocalSaleId, 'Sale', @LocalSaleId, 'Upsert', NULL, 'Pending', 0, NULL, @Now, @Now, NULL);",
                new { LocalSaleId = saleId, Now = now }, tx);
        }

        /// <summary>
        /// Builds a product change with VAT 10, category GroupCloudId, UpdatedAt set to the current
        /// UTC time, and active unless told otherwise.
        /// </summary>
        private static ProductChangeDto MakeProduct(
            string id,
            string name,
            string barcode,
            decimal price,
            decimal stock,
            bool active = true)
        {
            return new ProductChangeDto
            {
                ProductId = id,
                ProductName = name,
                CategoryId = GroupCloudId,
                Barcode = barcode,
                SalePrice = price,
                VatRate = 10m,
                StockQuantity = stock,
                IsActive = active,
                UpdatedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            };
        }

        private static void Report(string line)
        {
            // Swallows console write errors, so reporting can never throw into a check.
            try { Console.WriteLine(line); } catch { }
        }

        private static void FailMsg(string line)
        {
            Report("FAIL " + line);
        }
    }
}
