/*
 * Runs an offline self-test of the local sale queue against a throwaway SQLite database in a fresh
 * temp folder, and returns 0 when every check passes and 1 otherwise. Run points LocalDbContext at
 * that file, checks the WAL journal mode, and then calls each scenario in a fixed order on the
 * same database. Each scenario writes sales through InsertCompletedSale or InsertSaleRows, drives
 * the sync or product services, and reads the tables back. Each scenario gets a report callback
 * for PASS lines and a fail callback that adds to one shared failure count.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Dapper;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;
using BrilaTro.Services;
using SQLitePCL;

namespace BrilaTro
{
    internal static class OfflineSaleQueueSelfTest
    {
        /// <summary>
        /// Fixed cloud id of the product that the last scenario creates; every scenario writes it
        /// as the sale line's ProductId.
        /// </summary>
        private const string CloudProductId = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeee1";
        /// <summary>
        /// Fixed cloud id of the category that the test product is attached to.
        /// </summary>
        private const string GroupCloudId = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeee0";

        /// <summary>
        /// Returns a process-style exit code: 0 when no failure was counted, 1 otherwise, with the
        /// count logged.
        /// </summary>
        public static int Run()
        {
            int fails = 0;
            // The SQLitePCL native provider must be initialised before the first SqliteConnection
            // is opened.
            Batteries_V2.Init();
            // A new GUID in the folder name gives each run its own database, so rows from an
            // earlier run cannot affect these counts.
            string temp = Path.Combine(Path.GetTempPath(), "TortadorOfflineSaleQueue_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            Log("Temp=" + temp);

            try
            {
                // The path must be set before Initialize, so the schema is created in the temp
                // file and each later CreateOpenConnection opens that same file.
                LocalDbContext.ConfigureDatabasePath(Path.Combine(temp, "OblaLiaLocal.db"));
                LocalDbInitializer.Initialize();

                using (SqliteConnection cn = LocalDbContext.CreateOpenConnection())
                {
                    string mode = cn.ExecuteScalar<string>("PRAGMA journal_mode;");
                    if (mode == null || mode.IndexOf("wal", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        Fail(ref fails, "journal_mode expected WAL, got " + mode);
                    }
                    else
                    {
                        Log("PASS sqlite journal_mode=" + mode);
                    }
                }

                // Each delegate captures the local fails, so Fail's increments through ref reach
                // the check after the try block. The scenarios share one database, and the last
                // one is the one that creates the product row.
                PersistSaleAndQueueSameTransaction(Log, delegate (string m) { Fail(ref fails, m); });
                RollbackLeavesNeither(Log, delegate (string m) { Fail(ref fails, m); });
                RestartKeepsSameGuid(Log, delegate (string m) { Fail(ref fails, m); });
                AckNotOverwrittenByTimeout(Log, delegate (string m) { Fail(ref fails, m); });
                PermanentErrorDoesNotFastLoop(Log, delegate (string m) { Fail(ref fails, m); });
                PendingLocalSaleStockNotDoubleDropped(Log, delegate (string m) { Fail(ref fails, m); });
                // Any exception this check throws lands in the catch below and is counted as a
                // failure.
                PendingSaleStockGuard.RunSelfCheck();
                Log("PASS PendingSaleStockGuard SQL self-check");
            }
            catch (Exception ex)
            {
                // An exception from any step skips the remaining scenarios and counts as a single
                // failure.
                Fail(ref fails, "exception " + ex.GetType().Name + ": " + ex.Message);
            }

            if (fails == 0)
            {
                Log("OfflineSaleQueueSelfTest OK");
                return 0;
            }

            Log("OfflineSaleQueueSelfTest FAILED count=" + fails.ToString(CultureInfo.InvariantCulture));
            return 1;
        }

        /// <summary>
        /// Every failure is counted and logged with a FAIL prefix, so the log shows each failing
        /// check, not just the total.
        /// </summary>
        private static void Fail(ref int fails, string message)
        {
            fails++;
            Log("FAIL " + message);
        }

        /// <summary>
        /// Commits a sale and its queue row in one transaction, then checks that exactly one row of
        /// each exists and both are Pending.
        /// </summary>
        private static void PersistSaleAndQueueSameTransaction(Action<string> report, Action<string> fail)
        {
            string saleId = Guid.NewGuid().ToString("N");
            InsertCompletedSale(saleId, CloudProductId, 2m, commit: true);

            using (SqliteConnection cn = LocalDbContext.CreateOpenConnection())
            {
                int sales = cn.ExecuteScalar<int>("SELECT COUNT(1) FROM LocalSales WHERE LocalSaleId=@id;", new { id = saleId });
                int queue = cn.ExecuteScalar<int>("SELECT COUNT(1) FROM SyncQueue WHERE LocalSaleId=@id AND EntityType='Sale';", new { id = saleId });
                string sSt = cn.ExecuteScalar<string>("SELECT SyncStatus FROM LocalSales WHERE LocalSaleId=@id;", new { id = saleId });
                string qSt = cn.ExecuteScalar<string>("SELECT Status FROM SyncQueue WHERE LocalSaleId=@id AND EntityType='Sale';", new { id = saleId });
                // Counts are checked before statuses, so a missing row is reported as a count
                // instead of as a null status.
                if (sales != 1 || queue != 1)
                {
                    fail("persist expected 1 sale+queue, sales=" + sales + " queue=" + queue);
                    return;
                }

                if (!string.Equals(sSt, "Pending", StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(qSt, "Pending", StringComparison.OrdinalIgnoreCase))
                {
                    fail("persist status sale=" + sSt + " queue=" + qSt);
                    return;
                }

                report("PASS Test1 offline persist LocalSales+SyncQueue same commit");
            }
        }

        /// <summary>
        /// Writes the LocalSales and LocalSaleLines rows without a queue row, rolls back, and
        /// expects no trace of the sale in either table.
        /// </summary>
        private static void RollbackLeavesNeither(Action<string> report, Action<string> fail)
        {
            string saleId = Guid.NewGuid().ToString("N");
            using (SqliteConnection cn = LocalDbContext.CreateOpenConnection())
            using (SqliteTransaction tx = cn.BeginTransaction())
            {
                InsertSaleRows(cn, tx, saleId, CloudProductId, 1m, includeQueue: false);
                tx.Rollback();
            }

            using (SqliteConnection cn = LocalDbContext.CreateOpenConnection())
            {
                int sales = cn.ExecuteScalar<int>("SELECT COUNT(1) FROM LocalSales WHERE LocalSaleId=@id;", new { id = saleId });
                // No EntityType filter is applied here, so a queue row of any type for this id
                // would count as leftover.
                int queue = cn.ExecuteScalar<int>("SELECT COUNT(1) FROM SyncQueue WHERE LocalSaleId=@id;", new { id = saleId });
                if (sales != 0 || queue != 0)
                {
                    fail("rollback leftover sales=" + sales + " queue=" + queue);
                    return;
                }

                report("PASS Test12 rollback leaves no half record");
            }
        }

        /// <summary>
        /// Commits a sale, then reads its id back on a fresh connection from both tables; the queue
        /// row must still be Pending and carry the identical 32-character id.
        /// </summary>
        private static void RestartKeepsSameGuid(Action<string> report, Action<string> fail)
        {
            string saleId = Guid.NewGuid().ToString("N");
            InsertCompletedSale(saleId, CloudProductId, 1m, commit: true);

            using (SqliteConnection cn = LocalDbContext.CreateOpenConnection())
            {
                string saleGuid = cn.ExecuteScalar<string>("SELECT LocalSaleId FROM LocalSales WHERE LocalSaleId=@id;", new { id = saleId });
                string queueGuid = cn.ExecuteScalar<string>("SELECT LocalSaleId FROM SyncQueue WHERE LocalSaleId=@id AND Status='Pending';", new { id = saleId });
                // An ordinal comparison is used because the id must come back character for
                // character as it was written.
                if (!string.Equals(saleGuid, saleId, StringComparison.Ordinal)
                    || !string.Equals(queueGuid, saleId, StringComparison.Ordinal))
                {
                    fail("restart GUID changed sale=" + saleGuid + " queue=" + queueGuid);
                    return;
                }
            }

            report("PASS Test4 reopen keeps same LocalSaleId");
        }

        /// <summary>
        /// Marks the sale as acknowledged and then records a timeout failure on the same queue row;
        /// the later failure must leave both the sale and the queue row at Synced.
        /// </summary>
        private static void AckNotOverwrittenByTimeout(Action<string> report, Action<string> fail)
        {
            string saleId = Guid.NewGuid().ToString("N");
            InsertCompletedSale(saleId, CloudProductId, 1m, commit: true);

            long queueId;
            using (SqliteConnection cn = LocalDbContext.CreateOpenConnection())
            {
                // The queue row's Id is read up front because RecordSaleSyncFailure addresses the
                // row by this key as well as by sale id.
                queueId = cn.ExecuteScalar<long>(
                    "SELECT Id FROM SyncQueue WHERE LocalSaleId=@id AND EntityType='Sale';",
                    new { id = saleId });
            }

            PosSyncClientService svc = new PosSyncClientService();
            svc.MarkSyncedByLocalSaleId(saleId, "PS-TEST-0001");
            // Simulate stale HttpClient.Timeout after server ACK (must not overwrite Synced).
            svc.RecordSaleSyncFailure(queueId, saleId, 0,
                "The request was canceled due to the configured HttpClient.Timeout");

            using (SqliteConnection cn = LocalDbContext.CreateOpenConnection())
            {
                string sSt = cn.ExecuteScalar<string>("SELECT SyncStatus FROM LocalSales WHERE LocalSaleId=@id;", new { id = saleId });
                string qSt = cn.ExecuteScalar<string>("SELECT Status FROM SyncQueue WHERE Id=@id;", new { id = queueId });
                if (!string.Equals(sSt, "Synced", StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(qSt, "Synced", StringComparison.OrdinalIgnoreCase))
                {
                    fail("ACK overwritten sale=" + sSt + " queue=" + qSt);
                    return;
                }

                if (!PosSyncClientService.IsSaleSynced(saleId))
                {
                    fail("IsSaleSynced false after ACK");
                    return;
                }
            }

            report("PASS Test3 ACK preserved after timeout MarkFailed");
        }

        /// <summary>
        /// Records a business-rule error on a fresh queue row and requires NextRetryAt to lie at
        /// least 60 minutes after the clock reading taken just before the call.
        /// </summary>
        private static void PermanentErrorDoesNotFastLoop(Action<string> report, Action<string> fail)
        {
            string saleId = Guid.NewGuid().ToString("N");
            InsertCompletedSale(saleId, CloudProductId, 1m, commit: true);
            long queueId;
            using (SqliteConnection cn = LocalDbContext.CreateOpenConnection())
            {
                queueId = cn.ExecuteScalar<long>(
                    "SELECT Id FROM SyncQueue WHERE LocalSaleId=@id AND EntityType='Sale';",
                    new { id = saleId });
            }

            PosSyncClientService svc = new PosSyncClientService();
            DateTime beforeUtc = DateTime.UtcNow;
            svc.RecordSaleSyncFailure(queueId, saleId, 0, "HTTP 400 BUSINESS_RULE | Urun bulunamadi");

            using (SqliteConnection cn = LocalDbContext.CreateOpenConnection())
            {
                string next = cn.ExecuteScalar<string>("SELECT NextRetryAt FROM SyncQueue WHERE Id=@id;", new { id = queueId });
                DateTime nextUtc;
                // The row starts with NextRetryAt NULL (see InsertSaleRows), so if the failure
                // path never sets it, the parse fails here and is reported.
                if (!DateTime.TryParse(
                        next,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind,
                        out nextUtc))
                {
                    fail("NextRetryAt parse " + next);
                    return;
                }

                // The wait is measured against the clock read just before the failure was
                // recorded, so a slow test run does not make it shorter than 60 minutes.
                TimeSpan wait = nextUtc.ToUniversalTime() - beforeUtc;
                // For example, with beforeUtc 10:00:00, a NextRetryAt of 11:00:00 passes, and
                // 10:59:00 fails with waitMin=59.0.
                if (wait.TotalMinutes < 60)
                {
                    fail("permanent error retried too soon waitMin="
                        + wait.TotalMinutes.ToString("0.0", CultureInfo.InvariantCulture));
                    return;
                }

                report("PASS Test11 permanent error backoff minutes="
                    + wait.TotalMinutes.ToString("0.0", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Creates the product with cloud stock 10, commits a pending local sale of 2 that lowers
        /// stock to 8, and then applies a newer cloud change that still says 10. The stock must
        /// stay at 8 because the sale is not yet synced.
        /// </summary>
        private static void PendingLocalSaleStockNotDoubleDropped(Action<string> report, Action<string> fail)
        {
            ProductBootstrapService boot = new ProductBootstrapService();
            // The category is applied first, so the product change below has a category row to
            // refer to.
            boot.ApplyCategoryChangesOnly(new[] { new CategoryChangeDto { Id = GroupCloudId, Name = "TEST", IsActive = true } });

            boot.ApplyProductChangesOnly(new[]
            {
                new ProductChangeDto
                {
                    ProductId = CloudProductId,
                    ProductName = "Test Urun",
                    CategoryId = GroupCloudId,
                    Barcode = "8690000000999",
                    SalePrice = 10m,
                    StockQuantity = 10m,
                    IsActive = true,
                    UpdatedAt = DateTime.UtcNow.AddMinutes(-5).ToString("o", CultureInfo.InvariantCulture)
                }
            });

            // The stock decrease takes the local row id, while the sale line and the queries use
            // the cloud id.
            long productLocalId;
            using (SqliteConnection cn = LocalDbContext.CreateOpenConnection())
            {
                productLocalId = cn.ExecuteScalar<long>(
                    "SELECT Id FROM Products WHERE CloudId=@id;",
                    new { id = CloudProductId });
            }

            string saleId = Guid.NewGuid().ToString("N");
            using (SqliteConnection cn = LocalDbContext.CreateOpenConnection())
            using (SqliteTransaction tx = cn.BeginTransaction())
            {
                // The sale rows, the queue row and the stock decrease share one transaction, so
                // the stock drop and the pending queue entry commit together.
                InsertSaleRows(cn, tx, saleId, CloudProductId, 2m, includeQueue: true);
                new ProductLocalService().DecreaseStockForLocalSale(cn, tx, productLocalId, 2m);
                tx.Commit();
            }

            using (SqliteConnection cn = LocalDbContext.CreateOpenConnection())
            {
                decimal stock = cn.ExecuteScalar<decimal>(
                    "SELECT StockQuantity FROM Products WHERE CloudId=@id;",
                    new { id = CloudProductId });
                // This is 10 from the first product change minus the quantity of 2 sold.
                if (stock != 8m)
                {
                    fail("local stock after pending sale expected 8 got " + stock.ToString(CultureInfo.InvariantCulture));
                    return;
                }
            }

            boot.ApplyProductChangesOnly(new[]
            {
                new ProductChangeDto
                {
                    ProductId = CloudProductId,
                    ProductName = "Test Urun",
                    CategoryId = GroupCloudId,
                    Barcode = "8690000000999",
                    SalePrice = 10m,
                    StockQuantity = 10m,
                    IsActive = true,
                    UpdatedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                }
            });

            decimal after;
            using (SqliteConnection cn = LocalDbContext.CreateOpenConnection())
            {
                after = cn.ExecuteScalar<decimal>(
                    "SELECT StockQuantity FROM Products WHERE CloudId=@id;",
                    new { id = CloudProductId });
            }

            // Still 8 means the cloud value of 10 was not applied while the sale is pending; a
            // value of 10 would count the sale out of stock zero times, and a value of 6 would
            // count it twice.
            if (after != 8m)
            {
                fail("cloud stock apply overwrote pending sale expected 8 got "
                    + after.ToString(CultureInfo.InvariantCulture));
                return;
            }

            report("PASS Test10 pending sale stock kept at 8 (cloud 10 not applied)");
        }

        /// <summary>
        /// Opens its own connection and transaction, so the rows are visible to later connections
        /// only when commit is true.
        /// </summary>
        private static void InsertCompletedSale(string saleId, string productId, decimal qty, bool commit)
        {
            using (SqliteConnection cn = LocalDbContext.CreateOpenConnection())
            using (SqliteTransaction tx = cn.BeginTransaction())
            {
                InsertSaleRows(cn, tx, saleId, productId, qty, includeQueue: true);
                if (commit)
                {
                    tx.Commit();
                }
                else
                {
                    tx.Rollback();
                }
            }
        }

        /// <summary>
        /// Every statement is bound to tx, because Microsoft.Data.Sqlite rejects a command on a
        /// connection with an active transaction unless that transaction is set on it.
        /// </summary>
        private static void InsertSaleRows(
            SqliteConnection cn,
            SqliteTransaction tx,
            string saleId,
            string productId,
            decimal qty,
            bool includeQueue)
        {
            // One timestamp is reused for the sale, the line and the queue row, so all three carry
            // identical CreatedAt values.
            string nowUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            cn.Execute(@"
INSERT INTO LocalSales
(LocalSaleId, LocalDocumentNo, SaleDate, PaymentType, GrossTotal, DiscountTotal, NetTotal, PaidTotal, ChangeTotal, Status, SyncStatus, CreatedAt, UpdatedAt)
VALUES
(@LocalSaleId, @Doc, @Now, 'Cash', @Amt, 0, @Amt, @Amt, 0, 'Completed', 'Pending', @Now, @Now);",
                new { LocalSaleId = saleId, Doc = "L-" + saleId.Substring(0, 8), Now = nowUtc, Amt = (double)(qty * 10m) },
                transaction: tx);

            cn.Execute(@"
INSERT INTO LocalSaleLines
(LocalSaleId, LocalLineId, ProductId, Barcode, ProductName, Quantity, UnitPrice, Discount, LineTotal, VatRate, CreatedAt)
VALUES
(@LocalSaleId, '1', @ProductId, '8690000000999', 'Test Urun', @Qty, 10, 0, @Line, 10, @Now);",
                new { LocalSaleId = saleId, ProductId = productId, Qty = (double)qty, Line = (double)(qty * 10m), Now = nowUtc },
                transaction: tx);

            // With includeQueue false, only the sale and its line are written, which is what the
            // rollback scenario needs.
            if (!includeQueue)
            {
                return;
            }

            // The queue row uses the sale id as both LocalSaleId and EntityId, starts Pending with
            // RetryCount 0, and has no NextRetryAt.
            cn.Execute(@"
INSERT INTO SyncQueue
(LocalSaleId, EntityType, EntityId, Action, PayloadJson, Status, RetryCount, LastError, CreatedAt, UpdatedAt, NextRetryAt)
VALUES
(@LocalSaleId, 'Sale', @LocalSaleId, 'Upsert', NULL, 'Pending', 0, NULL, @Now, @Now, NULL);",
                new { LocalSaleId = saleId, Now = nowUtc },
                transaction: tx);
        }

        /// <summary>
        /// Exceptions from the console write are swallowed, so logging can never end the run or add
        /// a failure.
        /// </summary>
        private static void Log(string line)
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
