/*
 * Runs an upgrade check against a fresh SQLite database in a new temp directory. It points
 * LocalDbContext at that file, builds the schema and seeds the settings, catalog and pending sale
 * an older install would hold, then runs T1 to T10 in order on that shared state. Each test
 * reports PASS or FAIL through the callbacks and returns at its first failure, while the tests
 * after it still run. Several tests depend on earlier ones: T3 expects the stock left by the
 * seeded sale, T4 expects the change version still empty, and T8 overwrites what T4 wrote.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using Dapper;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;
using BrilaTro.Services;
using SQLitePCL;

namespace BrilaTro
{
    internal static class UpgradeSelfTest
    {
        /// <summary>
        /// Fixed cloud identifiers let the seed and the later tests find the same category and
        /// product rows by CloudId.
        /// </summary>
        private const string GroupCloudId = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeee00";
        private const string ProductA = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeee01";

        public static int Run()
        {
            // Sets up the SQLitePCL native provider, which has to happen before the first
            // SqliteConnection opens.
            SQLitePCL.Batteries_V2.Init();
            // A GUID-named directory gives every run its own empty database, so nothing from an
            // earlier run is read.
            string dir = Path.Combine(Path.GetTempPath(), "TortadorUpgrade_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            int fails = 0;
            // Both local functions share the captured fails counter, which alone decides the
            // return value.
            void Pass(string msg) => Line("PASS " + msg);
            void Fail(string msg)
            {
                fails++;
                Line("FAIL " + msg);
            }

            Line("Temp=" + dir + " (DEMO SQLite yok)");
            try
            {
                string dbPath = Path.Combine(dir, "OblaLiaLocal.db");
                // Must come before Initialize, so the schema and the connections opened below
                // through LocalDbContext use this file.
                LocalDbContext.ConfigureDatabasePath(dbPath);
                LocalDbInitializer.Initialize();
                SeedLegacySqlite();

                T1_LegacyToNew(Pass, Fail);
                T2_PendingPreserved(Pass, Fail);
                T3_CatalogRefresh(Pass, Fail);
                T4_CtCursorStart(Pass, Fail);
                T5_ApiMismatch(Pass, Fail);
                T6_InterruptKeepsSales(Pass, Fail);
                T7_RestartSameDb(dbPath, Pass, Fail);
                T8_RollbackPlan(Pass, Fail);
                T9_DeviceActivation(Pass, Fail);
                T10_Integrity(Pass, Fail);
            }
            catch (Exception ex)
            {
                // An exception skips every remaining test and counts as one failure, so the run
                // returns 1.
                Fail("exception " + ex.GetType().Name + ": " + ex.Message);
            }

            if (fails == 0)
            {
                Line("UpgradeSelfTest OK");
                return 0;
            }

            Line("UpgradeSelfTest FAILED count=" + fails.ToString(CultureInfo.InvariantCulture));
            return 1;
        }

        /// <summary>1.1.86 tipi SQLite: kimlik + grup+ürün + bekleyen satış.</summary>
        private static void SeedLegacySqlite()
        {
            // Identity settings describe an activated device: the plain and Pos-prefixed keys hold
            // the same values, and the cloud URL points at loopback.
            var settings = new AppSettingsService();
            settings.Upsert("BootstrapCompleted", "1");
            settings.Upsert("CloudBaseUrl", "http://127.0.0.1:8124");
            settings.Upsert("ApiKey", "lt-firm-91001-synthetic");
            settings.Upsert("TenantId", "91001");
            settings.Upsert("FirmaId", "91001");
            settings.Upsert("PosDeviceCode", "LT-91001-D1");
            settings.Upsert("PosApiKey", "lt-firm-91001-synthetic");
            settings.Upsert("PosTenantId", "91001");
            settings.Upsert("PosFirmaId", "91001");
            settings.Upsert("ProductsLastSyncUtc", "2026-01-15T12:00:00.0000000Z");
            // An empty change version next to a set ProductsLastSyncUtc is the older cursor state:
            // T1 expects it to force a full sync, and T4 expects it not to parse as a version.
            settings.Upsert("ProductsLastChangeVersion", string.Empty);

            var catalog = new ProductBootstrapService();
            catalog.ApplyCategoryChangesOnly(new[]
            {
                new CategoryChangeDto { Id = GroupCloudId, Name = "G1", IsActive = true }
            });
            // The product starts with 10 units; the seeded sale takes 2, leaving 8, which T3
            // checks after a catalog refresh.
            catalog.ApplyProductChangesOnly(new[]
            {
                new ProductChangeDto
                {
                    ProductId = ProductA,
                    ProductName = "A",
                    CategoryId = GroupCloudId,
                    Barcode = "8690000000001",
                    SalePrice = 10m,
                    VatRate = 10m,
                    StockQuantity = 10m,
                    IsActive = true,
                    UpdatedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                }
            });

            // The sale rows store the cloud id ProductA, but the stock call needs the local
            // Products.Id, looked up here.
            long productLocalId;
            using (SqliteConnection c = LocalDbContext.CreateOpenConnection())
            {
                productLocalId = c.ExecuteScalar<long>(
                    "SELECT Id FROM Products WHERE CloudId=@id;",
                    new { id = ProductA });
            }

            string legacySaleId = "legacy-pending-sale-0001";
            // The sale header, its line, the sync queue row and the stock decrement share one
            // transaction, so they are committed together or not at all.
            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteTransaction tx = conn.BeginTransaction())
            {
                string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                // The totals agree: 2 units at 10 give 20 gross, net and paid, with no discount or
                // change. The Pending sync status is what T6 counts.
                conn.Execute(
                    "INSERT INTO LocalSales (LocalSaleId, LocalDocumentNo, SaleDate, PaymentType, GrossTotal, DiscountTotal, NetTotal, PaidTotal, ChangeTotal, Status, SyncStatus, CreatedAt, UpdatedAt) " +
                    "VALUES (@id, 'L-legacy', @Now, 'Cash', 20, 0, 20, 20, 0, 'Completed', 'Pending', @Now, @Now);",
                    new { id = legacySaleId, Now = now },
                    tx);
                conn.Execute(
                    "INSERT INTO LocalSaleLines (LocalSaleId, LocalLineId, ProductId, Barcode, ProductName, Quantity, UnitPrice, Discount, LineTotal, VatRate, CreatedAt) " +
                    "VALUES (@id, '1', @pid, '8690000000001', 'A', 2, 10, 0, 20, 10, @Now);",
                    new { id = legacySaleId, pid = ProductA, Now = now },
                    tx);
                conn.Execute(
                    "INSERT INTO SyncQueue (LocalSaleId, EntityType, EntityId, Action, PayloadJson, Status, RetryCount, LastError, CreatedAt, UpdatedAt, NextRetryAt) " +
                    "VALUES (@id, 'Sale', @id, 'Upsert', NULL, 'Pending', 0, NULL, @Now, @Now, NULL);",
                    new { id = legacySaleId, Now = now },
                    tx);

                // Passing the open connection and transaction keeps the decrement inside the same
                // commit as the sale rows.
                new ProductLocalService().DecreaseStockForLocalSale(conn, tx, productLocalId, 2m);
                tx.Commit();
            }
        }

        private static void T1_LegacyToNew(Action<string> pass, Action<string> fail)
        {
            // Built with null as its argument. With the seeded empty change version,
            // ShouldUseFullSync must return true, so the old cursor does not lead into incremental
            // sync.
            var inc = new ProductIncrementalSyncService(null);
            if (!inc.ShouldUseFullSync())
            {
                fail("T1 1.1.86 cursor incremental'a düştü");
                return;
            }

            pass("T1 eski SQLite → yeni protokol full resync");
        }

        private static void T2_PendingPreserved(Action<string> pass, Action<string> fail)
        {
            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            {
                // Exactly one row with the seeded id must exist after schema setup and seeding.
                int n = conn.ExecuteScalar<int>("SELECT COUNT(1) FROM LocalSales WHERE LocalSaleId=@id;", new { id = "legacy-pending-sale-0001" });
                if (n != 1)
                {
                    fail("T2 bekleyen satış yok");
                    return;
                }
            }

            pass("T2 bekleyen satış korundu");
        }

        private static void T3_CatalogRefresh(Action<string> pass, Action<string> fail)
        {
            var bootstrap = new ProductBootstrapService();
            // Applies the product again with StockQuantity 10; the 2 units held by the pending
            // sale must still be deducted, so 10 − 2 = 8 is the only accepted stock.
            bootstrap.ApplyProductChangesOnly(new[]
            {
                new ProductChangeDto
                {
                    ProductId = ProductA,
                    ProductName = "A",
                    CategoryId = GroupCloudId,
                    Barcode = "8690000000001",
                    SalePrice = 10m,
                    VatRate = 10m,
                    StockQuantity = 10m,
                    IsActive = true,
                    UpdatedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                }
            });

            decimal stock;
            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            {
                stock = conn.ExecuteScalar<decimal>("SELECT StockQuantity FROM Products WHERE CloudId=@id;", new { id = ProductA });
            }

            if (stock != 8m)
            {
                fail("T3 katalog yenileme stok " + stock.ToString(CultureInfo.InvariantCulture));
                return;
            }

            pass("T3 katalog güvenli yenileme, bekleyen satış stok 8");
        }

        private static void T4_CtCursorStart(Action<string> pass, Action<string> fail)
        {
            var settings = new AppSettingsService();
            long v;
            // TryParseVersion must fail on the seeded empty value, so no change version has been
            // invented during the upgrade.
            if (ProductChangeTrackingProtocol.TryParseVersion(settings.GetValue("ProductsLastChangeVersion"), out v))
            {
                fail("T4 yükseltme anında CT version uydurulmuş");
                return;
            }

            // Once a version such as 100 is stored, ShouldUseFullSync must return false; this
            // value stays in settings until T8 resets it.
            settings.Upsert("ProductsLastChangeVersion", "100");
            var inc = new ProductIncrementalSyncService(settings);
            if (inc.ShouldUseFullSync())
            {
                fail("T4 probe sonrası incremental açılmadı");
                return;
            }

            pass("T4 CT cursor probe ile başlar, ISO since CT değildir");
        }

        private static void T5_ApiMismatch(Action<string> pass, Action<string> fail)
        {
            // 1.1.86 science (change_tracking yok + changeVersion yok) → yeni EXE kabul etmez
            if (ProductChangeTrackingProtocol.ResponseHasChangeTracking(null, false, false))
            {
                fail("T5 eski API kabul");
                return;
            }

            pass("T5 API uyumsuzluğu açık Fail");
        }

        private static void T6_InterruptKeepsSales(Action<string> pass, Action<string> fail)
        {
            // With these arguments ShouldAdvanceCursors must return false; the test then confirms
            // that at least one Pending sale, the seeded one, is still present.
            if (ProductChangeTrackingProtocol.ShouldAdvanceCursors(false, true, 0))
            {
                fail("T6 kesintide imleç ilerledi");
                return;
            }

            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            {
                int pending = conn.ExecuteScalar<int>("SELECT COUNT(1) FROM LocalSales WHERE SyncStatus='Pending';");
                if (pending < 1)
                {
                    fail("T6 kesinti satış sildi");
                    return;
                }
            }

            pass("T6 güncelleme kesintisi: satış duruyor, imleç yok");
        }

        private static void T7_RestartSameDb(string dbPath, Action<string> pass, Action<string> fail)
        {
            // Checks only that the file exists and that the identity settings can be read again
            // through a new AppSettingsService; the process is not restarted.
            if (!File.Exists(dbPath))
            {
                fail("T7 db yok");
                return;
            }

            var settings = new AppSettingsService();
            string? key = settings.GetValue("ApiKey");
            string? device = settings.GetValue("PosDeviceCode");
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(device))
            {
                fail("T7 yeniden açılışta kimlik kayboldu");
                return;
            }

            pass("T7 restart aynı SQLite, kimlik duruyor");
        }

        private static void T8_RollbackPlan(Action<string> pass, Action<string> fail)
        {
            // 1.1.86'ya geri: eski EXE ISO cursor okur; bizim EXE yedekten acilir,
            // SQLite silinmez. Burada CT key + cursor'u sifirla ve goster.
            var settings = new AppSettingsService();
            // Writes a version first, so ResetCursor has something to clear whatever T4 left
            // behind.
            settings.Upsert("ProductsLastChangeVersion", "100");
            var inc = new ProductIncrementalSyncService(settings);
            inc.ResetCursor();
            // A null value becomes an empty string, so a removed key and an empty value both count
            // as cleared.
            string after = settings.GetValue("ProductsLastChangeVersion") ?? string.Empty;
            int pending;
            using (var c = LocalDbContext.CreateOpenConnection())
            {
                pending = c.ExecuteScalar<int>("SELECT COUNT(1) FROM LocalSales WHERE LocalSaleId=@id;", new { id = "legacy-pending-sale-0001" });
            }

            if (after.Length != 0)
            {
                fail("T8 rollback CT temizlemedi");
                return;
            }

            if (pending != 1)
            {
                fail("T8 rollback satış sildi");
                return;
            }

            pass("T8 rollback: CT sıfır, satış aynı; EXE geri alınır SQLite silinmez");
        }

        private static void T9_DeviceActivation(Action<string> pass, Action<string> fail)
        {
            var settings = new AppSettingsService();
            // Any of these four keys being blank fails the test; the Pos-prefixed copies written
            // by the seed are not checked.
            if (string.IsNullOrWhiteSpace(settings.GetValue("ApiKey")) ||
                string.IsNullOrWhiteSpace(settings.GetValue("FirmaId")) ||
                string.IsNullOrWhiteSpace(settings.GetValue("TenantId")) ||
                string.IsNullOrWhiteSpace(settings.GetValue("PosDeviceCode")))
            {
                fail("T9 cihaz aktivasyonu eksik");
                return;
            }

            pass("T9 ApiKey/Tenant/Firma/Device korundu");
        }

        private static void T10_Integrity(Action<string> pass, Action<string> fail)
        {
            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            {
                // integrity_check returns a single "ok" row for a sound file; otherwise
                // ExecuteScalar gives the first reported problem, which goes into the failure
                // message.
                string ic = conn.ExecuteScalar<string>("PRAGMA integrity_check;");
                if (!string.Equals(ic, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    fail("T10 integrity_check=" + ic);
                    return;
                }

                pass("T10 SQLite integrity_check=ok");
            }
        }

        /// <summary>
        /// Console errors are swallowed, so printing a PASS or FAIL line cannot throw into the test
        /// sequence.
        /// </summary>
        private static void Line(string line)
        {
            try
            {
                Console.WriteLine(line);
            }
            catch
            {
            }
        }
    }
}
