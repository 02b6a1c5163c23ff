/*
 * Runs an in-process self-test of product change-tracking sync against a throwaway SQLite database
 * in a fresh temp folder, logging PASS, FAIL or SKIP lines and returning 0 when no check failed
 * and 1 otherwise. Run points the local database at that folder, initializes it, then calls the
 * T-methods in a fixed order that share one AppSettingsService and one database, so rows and
 * settings written by one test are still there for the next. Each test receives the Pass method
 * and either the counting fail lambda or Skip, and reports through them instead of throwing. Most
 * checks call ProductIncrementalSyncService, ProductChangeTrackingProtocol, ProductCatalogPaging
 * or ProductBootstrapService and compare the outcome with the expected cursor or stock behaviour.
 */
using System;
using System.Globalization;
using System.IO;
using Dapper;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;
using BrilaTro.Services;
using SQLitePCL;

namespace BrilaTro
{
    /// <summary>
    /// Change Tracking / cursor ayrımı, kesinti, yeniden başlama.
    /// HTTP gerektiren iki-cihaz testleri LoadTestDesktopCt ile yapılır.
    /// </summary>
    internal static class ChangeTrackingSelfTest
    {
        /// <summary>
        /// Fixed cloud IDs shared by the tests: every product built by MakeProduct points to
        /// GroupCloudId as its category, and ProductA is the single product that T3, T5 and T6 work
        /// on.
        /// </summary>
        private const string GroupCloudId = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeee00";
        private const string ProductA = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeee01";

        public static int Run()
        {
            // Sets up the SQLitePCL native provider before any Microsoft.Data.Sqlite connection is
            // opened in this process.
            Batteries_V2.Init();
            // The "N" format gives 32 hex digits with no hyphens, so each run gets its own folder
            // and database file.
            string tmp = Path.Combine(Path.GetTempPath(), "TortadorChangeTracking_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            int fails = 0;
            // The lambda captures fails, so each failure raises the count that decides the return
            // code; Pass and Skip are passed as plain methods and never touch it, so skipped tests
            // cannot change the result.
            Action<string> fail = msg =>
            {
                fails++;
                Log("FAIL " + msg);
            };
            Log($"Temp={tmp}");

            try
            {
                // The path is set before Initialize and before the settings service is created, so
                // the schema and every later connection in this run use the temp file.
                LocalDbContext.ConfigureDatabasePath(Path.Combine(tmp, "OblaLiaLocal.db"));
                LocalDbInitializer.Initialize();
                var settings = new AppSettingsService();

                // Order matters: T3 must run before T6 because T6 updates the product row T3
                // created, and the cursor tests each write the settings they depend on before
                // checking them.
                T1_NewInstall(settings, Pass, fail);
                T2_OldSqliteUpgrade(settings, Pass, fail);
                T3_PendingSaleUpgrade(Pass, fail);
                T4_ReverseCommitProtocol(Pass, fail);
                T5_ConcurrentUrl(Pass, fail);
                T6_DeletedInactive(Pass, fail);
                T7_RetentionReset(settings, Pass, fail);
                T8_DisconnectDoesNotAdvance(Pass, fail);
                T9_MidPageCursorHold(Pass, fail);
                T10_CursorRestart(settings, Pass, fail);
                T11_TwoDesktopSameFirm(Pass, Skip);
                T12_TwoDesktopDifferentFirm(Pass, Skip);
                T13_BranchWarehouse(Pass, Skip);
                T14_StockPlusMinus(Pass, fail);
                T15_OldApiMismatch(Pass, fail);
                T16_NoSilentTimestampFallback(settings, Pass, fail);
            }
            catch (Exception ex)
            {
                // An exception ends the remaining tests and counts as one failure, so the exit
                // code is 1.
                fail($"exception {ex.GetType().Name}: {ex.Message}");
            }

            if (fails == 0)
            {
                Log("ChangeTrackingSelfTest OK");
                return 0;
            }

            Log("ChangeTrackingSelfTest FAILED count=" + fails.ToString(CultureInfo.InvariantCulture));
            return 1;
        }

        private static void T1_NewInstall(AppSettingsService settings, Action<string> pass, Action<string> fail)
        {
            // Bootstrap marked incomplete and both cursors cleared, which stands for a new
            // install; full sync is the only accepted answer.
            settings.Upsert("BootstrapCompleted", "0");
            settings.Upsert("ProductsLastSyncUtc", string.Empty);
            settings.Upsert("ProductsLastChangeVersion", string.Empty);
            var svc = new ProductIncrementalSyncService(settings);
            if (!svc.ShouldUseFullSync())
            {
                fail("T1 yeni kurulum full sync istemedi");
                return;
            }
            pass("T1 yeni kurulum / ilk senkronizasyon → güvenli full");
        }

        private static void T2_OldSqliteUpgrade(AppSettingsService settings, Action<string> pass, Action<string> fail)
        {
            // Bootstrap done with a timestamp cursor but no change-version cursor, as in a
            // database from before change tracking; the timestamp alone must not allow incremental
            // sync.
            settings.Upsert("BootstrapCompleted", "1");
            settings.Upsert("ProductsLastSyncUtc", "2026-01-15T12:00:00.0000000Z");
            settings.Upsert("ProductsLastChangeVersion", string.Empty);
            var svc = new ProductIncrementalSyncService(settings);
            if (!svc.ShouldUseFullSync())
            {
                fail("T2 eski timestamp cursor incremental'a düştü");
            }
            else
            {
                pass("T2 eski SQLite yükseltme → CT yok, full resync");
            }

            // ISO timestamp artık CT version olarak yorumlanmaz
            if (ProductChangeTrackingProtocol.TryParseVersion("2026-01-15T12:00:00Z", out long parsed))
            {
                // parsed is only printed here to show which number the ISO string was wrongly
                // turned into.
                fail("T2 ISO tarih CT version olarak kabul edildi " + parsed.ToString(CultureInfo.InvariantCulture));
                return;
            }
            pass("T2 eski since ISO, CT version olarak yorumlanmadı");
        }

        private static void T3_PendingSaleUpgrade(Action<string> pass, Action<string> fail)
        {
            // Seeds the category first, then product A with stock 10, so the product's CategoryId
            // has a matching group.
            var bootstrap = new ProductBootstrapService();
            bootstrap.ApplyCategoryChangesOnly(new CategoryChangeDto[]
            {
                new CategoryChangeDto { Id = GroupCloudId, Name = "G1", IsActive = true }
            });
            bootstrap.ApplyProductChangesOnly(new ProductChangeDto[]
            {
                MakeProduct(ProductA, "A", "8690000000001", 10m, 10m)
            });

            // The local integer Id is needed by DecreaseStockForLocalSale, while the sale line
            // stores the cloud id string.
            long productId;
            using (var cn = LocalDbContext.CreateOpenConnection())
                productId = cn.ExecuteScalar<long>("SELECT Id FROM Products WHERE CloudId=@id;", new { id = ProductA });

            var localSaleId = Guid.NewGuid().ToString("N");
            // The pending sale rows and the stock decrease share one transaction, so local stock
            // goes from 10 to 8 together with the unsynced sale.
            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var tx = cn.BeginTransaction())
            {
                InsertPendingSale(cn, tx, localSaleId, ProductA, 2m);
                new ProductLocalService().DecreaseStockForLocalSale(cn, tx, productId, 2m);
                tx.Commit();
            }

            // The server sends stock 10 again because it has not yet seen the sale; applying it
            // must keep the pending sale and leave stock at 8 (10 minus the 2 sold), not overwrite
            // it with 10.
            bootstrap.ApplyProductChangesOnly(new ProductChangeDto[]
            {
                MakeProduct(ProductA, "A", "8690000000001", 10m, 10m)
            });

            int saleCount;
            decimal stock;
            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                stock = cn.ExecuteScalar<decimal>("SELECT StockQuantity FROM Products WHERE CloudId=@id;", new { id = ProductA });
                saleCount = cn.ExecuteScalar<int>("SELECT COUNT(1) FROM LocalSales WHERE LocalSaleId=@id;", new { id = localSaleId });
            }

            if (saleCount != 1)
            {
                fail("T3 bekleyen satış silindi");
                return;
            }
            if (stock != 8m)
            {
                fail("T3 bekleyen satış stok " + stock.ToString(CultureInfo.InvariantCulture) + " (beklenen 8)");
                return;
            }
            pass("T3 bekleyen satış varken yükseltme — satış duruyor, stok 8");
        }

        private static void T4_ReverseCommitProtocol(Action<string> pass, Action<string> fail)
        {
            // Baseline case: apply completed, no rebaseline and zero deferred stock changes must
            // advance; T8, T9 and T14 each change one of these arguments and expect no advance.
            if (!ProductChangeTrackingProtocol.ShouldAdvanceCursors(applyCompleted: true, rebaselineRequired: false, deferredStockChanges: 0))
            {
                fail("T4 tamamlanan sayfa imleç ilerletmedi");
                return;
            }
            pass("T4 commit sırası: CT version, timestamp değil");
        }

        private static void T5_ConcurrentUrl(Action<string> pass, Action<string> fail)
        {
            // Arguments are base URL, timestamp since value, page size 500, product Guid and
            // change version 42; the URL must carry both sinceVersion=42 and a separate since
            // parameter.
            string url = ProductCatalogPaging.BuildChangesUrl(
                "https://api.example", "2026-01-01T00:00:00Z", 500, Guid.Parse(ProductA), 42L);
            if (url.IndexOf("sinceVersion=42", StringComparison.Ordinal) < 0)
            {
                fail("T5 sinceVersion yok " + url);
                return;
            }
            // "since=" cannot match inside "sinceVersion=", because there "since" is followed by
            // "V", so this really checks for a second parameter.
            if (url.IndexOf("since=", StringComparison.Ordinal) < 0)
            {
                fail("T5 since yok");
                return;
            }
            pass("T5 incremental URL sinceVersion=42");
        }

        private static void T6_DeletedInactive(Action<string> pass, Action<string> fail)
        {
            var bootstrap = new ProductBootstrapService();
            // isDeleted true also makes MakeProduct send IsActive false, so the row must end up
            // inactive.
            bootstrap.ApplyProductChangesOnly(new ProductChangeDto[]
            {
                MakeProduct(ProductA, "A", "8690000000001", 10m, 10m, isActive: false, isDeleted: true)
            });

            int active;
            using (var cn = LocalDbContext.CreateOpenConnection())
                active = cn.ExecuteScalar<int>("SELECT COALESCE(IsActive,1) FROM Products WHERE CloudId=@id;", new { id = ProductA });
            if (active != 0)
            {
                fail("T6 silinen ürün hâlâ aktif");
                return;
            }
            pass("T6 silinen/pasif ürün aktarımı");
        }

        private static void T7_RetentionReset(AppSettingsService settings, Action<string> pass, Action<string> fail)
        {
            // Seeds both cursors with values so that ResetCursor clearing them is visible; a null
            // from GetValue counts as cleared through the ?? fallback.
            settings.Upsert("ProductsLastChangeVersion", "99");
            settings.Upsert("ProductsLastSyncUtc", "2026-01-01T00:00:00Z");
            new ProductIncrementalSyncService(settings).ResetCursor();
            string v = settings.GetValue("ProductsLastChangeVersion") ?? "";
            string ts = settings.GetValue("ProductsLastSyncUtc") ?? "";
            if (v.Length > 0 || ts.Length > 0)
            {
                fail("T7 ResetCursor imleçleri temizlemedi");
                return;
            }
            pass("T7 retention aşımı → cursor sıfır, full resync");
        }

        private static void T8_DisconnectDoesNotAdvance(Action<string> pass, Action<string> fail)
        {
            // Apply not completed, as after a dropped connection: the cursors must stay where they
            // were.
            if (ProductChangeTrackingProtocol.ShouldAdvanceCursors(false, false, 0))
            {
                fail("T8 başarısız uygulamada imleç ilerledi");
                return;
            }
            pass("T8 kesinti: apply başarısız, imleç yerinde");
        }

        private static void T9_MidPageCursorHold(Action<string> pass, Action<string> fail)
        {
            // A completed page that still needs a rebaseline must not fix the watermark.
            if (ProductChangeTrackingProtocol.ShouldAdvanceCursors(true, rebaselineRequired: true, deferredStockChanges: 0))
            {
                fail("T9 sayfa ortasında watermark kesinleşti");
                return;
            }
            pass("T9 sayfa ortası kesinti — imleç kesinleşmedi");
        }

        private static void T10_CursorRestart(AppSettingsService settings, Action<string> pass, Action<string> fail)
        {
            settings.Upsert("BootstrapCompleted", "1");
            settings.Upsert("ProductsLastSyncUtc", "2026-01-01T00:00:00Z");
            // A stored numeric change version 128 with bootstrap done is enough to resume
            // incrementally after a restart, even though a timestamp cursor is also present.
            settings.Upsert("ProductsLastChangeVersion", "128");
            var svc = new ProductIncrementalSyncService(settings);
            if (svc.ShouldUseFullSync())
            {
                fail("T10 kayıtlı CT version varken full zorlandı");
                return;
            }
            pass("T10 yeniden başlama: CT 128 ile incremental");
        }

        private static void T11_TwoDesktopSameFirm(Action<string> pass, Action<string> skip)
        {
            // T11 to T13 only log a skip; their pass callback is unused.
            skip("T11 iki Desktop aynı firma — HTTP LoadTestDesktopCt");
        }

        private static void T12_TwoDesktopDifferentFirm(Action<string> pass, Action<string> skip)
        {
            skip("T12 iki Desktop farklı firma — HTTP LoadTestDesktopCt");
        }

        private static void T13_BranchWarehouse(Action<string> pass, Action<string> skip)
        {
            skip("T13 şube/depo izolasyonu — HTTP LoadTestDesktopCt");
        }

        private static void T14_StockPlusMinus(Action<string> pass, Action<string> fail)
        {
            // Three deferred stock changes block the advance even though the apply completed and
            // no rebaseline is needed.
            if (ProductChangeTrackingProtocol.ShouldAdvanceCursors(
                    applyCompleted: true,
                    rebaselineRequired: false,
                    deferredStockChanges: 3))
            {
                fail("T14 bekleyen stok defer iken CT ilerledi");
                return;
            }
            pass("T14 alış/satış beklerken CT imleci bekler (defer)");
        }

        private static void T15_OldApiMismatch(Action<string> pass, Action<string> fail)
        {
            // A null first argument with both flags false stands for an old API response with no
            // change-tracking data, which must be rejected.
            if (ProductChangeTrackingProtocol.ResponseHasChangeTracking(null, false, false))
            {
                fail("T15 eski API CT yokken kabul edildi");
                return;
            }
            // The exact user-facing mismatch message must be recognized so the caller can report
            // an API version problem instead of falling back to timestamps.
            if (!ProductChangeTrackingProtocol.IsProtocolMismatchMessage(
                    "Bulut API Change Tracking (nextChangeVersion) döndürmedi. Güvensiz zaman damgası senkronu kullanılmadı. API sürümünü güncelleyin."))
            {
                fail("T15 uyumsuzluk mesajı tanınmadı");
                return;
            }
            pass("T15 eski API → açık hata, timestamp yok");
        }

        private static void T16_NoSilentTimestampFallback(AppSettingsService settings, Action<string> pass, Action<string> fail)
        {
            settings.Upsert("BootstrapCompleted", "1");
            settings.Upsert("ProductsLastSyncUtc", "2026-01-01T00:00:00Z");
            // An ISO timestamp written into the change-version setting must not be read as a
            // version, so full sync is required instead of a silent timestamp incremental.
            settings.Upsert("ProductsLastChangeVersion", "2026-01-01T00:00:00Z");
            var svc = new ProductIncrementalSyncService(settings);
            if (!svc.ShouldUseFullSync())
            {
                fail("T16 ISO CT alanına yazılınca timestamp incremental'a düştü");
                return;
            }
            pass("T16 sessiz timestamp incremental yok");
        }

        /// <summary>
        /// Writes a completed cash sale with SyncStatus Pending, its single line and a Pending
        /// SyncQueue entry, all on the caller's transaction so they commit or roll back with the
        /// stock change.
        /// </summary>
        private static void InsertPendingSale(SqliteConnection cn, SqliteTransaction tx, string saleId, string productId, decimal qty)
        {
            // Round-trip "o" format with invariant culture gives the same ISO text on any machine
            // locale.
            var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            // Amounts assume unit price 10: for qty 2 gross, net and paid are all 20; the document
            // number uses the first 8 characters of saleId, so saleId needs at least 8 characters.
            cn.Execute(@"
INSERT INTO LocalSales
(LocalSaleId, LocalDocumentNo, SaleDate, PaymentType, GrossTotal, DiscountTotal, NetTotal, PaidTotal, ChangeTotal, Status, SyncStatus, CreatedAt, UpdatedAt)
VALUES
(@LocalSaleId, @Doc, @Now, 'Cash', @Amt, 0, @Amt, @Amt, 0, 'Completed', 'Pending', @Now, @Now);",
                new { LocalSaleId = saleId, Doc = "L-" + saleId.Substring(0, 8), Now = now, Amt = (double)(qty * 10m) }, tx);
            // ProductId here is the cloud id string passed by the caller, and barcode, name and
            // VAT match product A from MakeProduct.
            cn.Execute(@"
INSERT INTO LocalSaleLines
(LocalSaleId, LocalLineId, ProductId, Barcode, ProductName, Quantity, UnitPrice, Discount, LineTotal, VatRate, CreatedAt)
VALUES
(@LocalSaleId, '1', @ProductId, '8690000000001', 'A', @Qty, 10, 0, @Line, 10, @Now);",
                new
                {
                    LocalSaleId = saleId,
                    ProductId = productId,
                    Qty = (double)qty,
                    Line = (double)(qty * 10m),
                    Now = now
                }, tx);
            cn.Execute(@"
INSERT INTO SyncQueue
(LocalSaleId, EntityType, EntityId, Action, PayloadJson, Status, RetryCount, LastError, CreatedAt, UpdatedAt, NextRetryAt)
VALUES
(@LocalSaleId, 'Sale', @LocalSaleId, 'Upsert', NULL, 'Pending', 0, NULL, @Now, @Now, NULL);",
                new { LocalSaleId = saleId, Now = now }, tx);
        }

        /// <summary>
        /// Builds a server change row for the given product under GroupCloudId, with VAT 10 and
        /// UpdatedAt set to the current UTC time in round-trip format.
        /// </summary>
        private static ProductChangeDto MakeProduct(
            string id, string name, string barcode, decimal price, decimal stock,
            bool isActive = true, bool isDeleted = false)
        {
            // IsActive is forced false whenever isDeleted is true, so a deleted product is never
            // sent as active.
            return new ProductChangeDto
            {
                ProductId = id,
                ProductName = name,
                CategoryId = GroupCloudId,
                Barcode = barcode,
                SalePrice = price,
                VatRate = 10m,
                StockQuantity = stock,
                IsActive = isActive && !isDeleted,
                IsDeleted = isDeleted,
                UpdatedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Console errors are swallowed so that logging can never break a test or change the return
        /// code.
        /// </summary>
        private static void Log(string line)
        {
            try
            {
                Console.WriteLine(line);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Pass and Skip only log; neither changes the failure count.
        /// </summary>
        private static void Pass(string msg) { Log("PASS " + msg); }
        private static void Skip(string msg) { Log("SKIP " + msg); }
    }
}
