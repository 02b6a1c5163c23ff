/*
 * Runs an end-to-end check on a fresh SQLite database in a unique temp folder: local data must
 * survive an API key change but be wiped when the cloud tenant identity changes. Run points the
 * database at the temp file and builds the schema. It seeds tenant A through SeedTenantA and asks
 * LocalCatalogScopeGuard to classify two settings changes. It then resets and rebinds for tenant
 * B, checks that the listed tables are empty and the stored fingerprint matches, and uses
 * SeedOneProductForBootstrapCheck to prove writes still work. Each check throws on failure, so the
 * first failure ends the run with exit code 1, and Line records every step to a report file and
 * the console.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;
using BrilaTro.Services;
using SQLitePCL;

namespace BrilaTro
{
    /// <summary>Tenant A→B cross-data önleme testi.</summary>
    internal static class LocalTenantResetSelfTest
    {
        /// <summary>
        /// Returns 0 only when every check passes and 1 as soon as any step throws. Later checks
        /// depend on the state earlier steps leave behind, so they cannot be run on their own.
        /// </summary>
        public static int Run()
        {
            // Initializes the SQLitePCL native provider before any connection is opened.
            Batteries_V2.Init();
            // The "N" format gives 32 hex digits with no dashes, so each run gets its own database
            // and report and never reuses another run's data.
            string temp = Path.Combine(Path.GetTempPath(), "TortadorTenantReset_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            string reportPath = Path.Combine(temp, "result.txt");

            // Writes to the report file first, then to the console. Console errors are swallowed
            // so a process without a usable console still finishes the test.
            void Line(string line)
            {
                SafeFileLogger.AppendText(reportPath, line + Environment.NewLine);
                try { Console.WriteLine(line); }
                catch { }
            }

            Line("Temp=" + temp);
            try
            {
                // Must come before Initialize and before every CreateOpenConnection call, so that
                // every step here works on the temp database.
                LocalDbContext.ConfigureDatabasePath(Path.Combine(temp, "OblaLiaLocal.db"));
                LocalDbInitializer.Initialize();
                // The later check that tenant B has zero customers only proves something if a
                // freshly initialized database starts with none.
                if (LocalCatalogScopeGuard.CountTable("Customers") != 0)
                {
                    throw new InvalidOperationException("TEST FAIL: fresh DB seeded demo customers.");
                }

                var settings = new AppSettingsService();
                SeedTenantA(settings);
                // These counts are the baseline for the key-rotation check below; SeedTenantA
                // inserts one row into each of these tables.
                int pA = LocalCatalogScopeGuard.CountTable("Products");
                int sA = LocalCatalogScopeGuard.CountTable("LocalSales");
                int qA = LocalCatalogScopeGuard.CountTable("SyncQueue");
                int fA = LocalCatalogScopeGuard.CountTable("FastSaleItems");
                // Guards against a seed that silently inserted nothing, which would make the later
                // "reset to zero" checks pass trivially.
                if (pA < 1 || sA < 1 || qA < 1 || fA < 1)
                {
                    throw new InvalidOperationException("TEST seed failed. products=" + pA + " sales=" + sA + " queue=" + qA + " menu=" + fA);
                }

                Line("SEEDED A products=" + pA + " sales=" + sA + " queue=" + qA + " menu=" + fA);

                // Passes the same URL, tenant id and firma id that SeedTenantA stored (10/10),
                // with an empty last argument, so this must not count as an identity change.
                bool identityA = LocalCatalogScopeGuard.IsTenantIdentityChange(
                    settings,
                    "https://api.cloudpos.example/",
                    "10",
                    "10",
                    "");
                // Same identity with only the key changed must be reported as a rotation and not
                // as a tenant switch.
                bool apiRotate = LocalCatalogScopeGuard.IsApiKeyRotationOnly(
                    settings,
                    "https://api.cloudpos.example/",
                    "10",
                    "10",
                    "new-key-rotated",
                    "");
                if (identityA)
                {
                    throw new InvalidOperationException("TEST A FAIL: same tenant treated as identity change.");
                }

                if (!apiRotate)
                {
                    throw new InvalidOperationException("TEST A FAIL: API key rotation not detected.");
                }

                // Saves only the key settings, then binds again. The data counts must stay at the
                // baseline, because a rotation must not clear local sales or the queue.
                settings.SaveMany(
                    new KeyValuePair<string, string>("ApiKey", "new-key-rotated"),
                    new KeyValuePair<string, string>("PosApiKey", "new-key-rotated"));
                LocalCatalogScopeGuard.PersistBoundIdentity(settings);

                // Any drop below the numbers captured right after seeding means the rotation path
                // cleared data.
                if (LocalCatalogScopeGuard.CountTable("Products") != pA
                    || LocalCatalogScopeGuard.CountTable("LocalSales") != sA
                    || LocalCatalogScopeGuard.CountTable("SyncQueue") != qA)
                {
                    throw new InvalidOperationException("TEST A FAIL: SQLite was reset on API key rotation.");
                }

                Line("TEST A PASS: SQLite korundu (API key rotation)");

                // Tenant and firma id 20 differ from the bound 10, so this comparison must report
                // an identity change.
                bool identityB = LocalCatalogScopeGuard.IsTenantIdentityChange(
                    settings,
                    "https://api.cloudpos.example/",
                    "20",
                    "20",
                    "");
                if (!identityB)
                {
                    throw new InvalidOperationException("TEST B FAIL: A→B not detected as tenant change.");
                }

                // Resets before B's settings are saved and bound, so the fingerprint read below
                // can only come from the binding written after the reset.
                LocalCatalogScopeGuard.ResetLocalDatabaseForTenantChange();
                settings.SaveMany(
                    new KeyValuePair<string, string>("CloudBaseUrl", "https://api.cloudpos.example/"),
                    new KeyValuePair<string, string>("ApiKey", "firma-b-key"),
                    new KeyValuePair<string, string>("TenantId", "20"),
                    new KeyValuePair<string, string>("FirmaId", "20"),
                    new KeyValuePair<string, string>("PosApiKey", "firma-b-key"),
                    new KeyValuePair<string, string>("PosTenantId", "20"),
                    new KeyValuePair<string, string>("PosFirmaId", "20"));
                LocalCatalogScopeGuard.PersistBoundIdentity(settings);

                // Also checks the child tables LocalSaleLines and LocalSalePayments, which the
                // tenant-A seed filled, plus Customers. All seven must be 0, or A's rows would be
                // visible to B.
                int pB = LocalCatalogScopeGuard.CountTable("Products");
                int sB = LocalCatalogScopeGuard.CountTable("LocalSales");
                int qB = LocalCatalogScopeGuard.CountTable("SyncQueue");
                int fB = LocalCatalogScopeGuard.CountTable("FastSaleItems");
                int lB = LocalCatalogScopeGuard.CountTable("LocalSaleLines");
                int payB = LocalCatalogScopeGuard.CountTable("LocalSalePayments");
                int cB = LocalCatalogScopeGuard.CountTable("Customers");
                if (pB != 0 || sB != 0 || qB != 0 || fB != 0 || lB != 0 || payB != 0 || cB != 0)
                {
                    throw new InvalidOperationException(
                        "TEST B FAIL leftovers products=" + pB + " sales=" + sB + " queue=" + qB + " menu=" + fB
                        + " lines=" + lB + " pay=" + payB + " customers=" + cB);
                }

                // The stored binding must equal a fingerprint built from B's values (URL, 20, 20,
                // empty); the comparison ignores case.
                string bound = settings.GetValueDatabaseOnly("BoundCloudIdentity");
                string expected = LocalCatalogScopeGuard.BuildIdentityFingerprint(
                    "https://api.cloudpos.example/", "20", "20", "");
                if (!string.Equals(bound, expected, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("TEST B FAIL bound identity=" + bound + " expected=" + expected);
                }

                // Confirms the reset left a working schema: one insert must raise the product
                // count from 0 to exactly 1.
                SeedOneProductForBootstrapCheck();
                if (LocalCatalogScopeGuard.CountTable("Products") != 1)
                {
                    throw new InvalidOperationException("TEST B FAIL: new tenant bootstrap insert failed.");
                }

                Line("TEST B PASS: old products=0 sales=0 queue=0 menu=0; new bootstrap insert OK");
                Line("CROSS-TENANT=HAYIR");
                Line("ALL TENANT RESET TESTS PASSED");
                // Copies the report to a fixed name in the temp root so the result can be found
                // without the random folder name; an earlier run's copy is overwritten.
                File.Copy(reportPath, Path.Combine(Path.GetTempPath(), "TortadorTenantResetResult.txt"), overwrite: true);
                return 0;
            }
            catch (Exception exInst)
            {
                Line("FAIL: " + exInst);
                // A failed copy is ignored here so that the exit code 1 is still returned.
                try { File.Copy(reportPath, Path.Combine(Path.GetTempPath(), "TortadorTenantResetResult.txt"), overwrite: true); }
                catch { }
                return 1;
            }
        }

        /// <summary>
        /// Binds tenant A (ids 10) and then, on one connection, inserts one row each into
        /// ProductGroups, Products, FastSaleGroups, FastSaleItems, LocalSales, LocalSaleLines,
        /// LocalSalePayments and SyncQueue.
        /// </summary>
        private static void SeedTenantA(AppSettingsService settings)
        {
            settings.SaveMany(
                new KeyValuePair<string, string>("CloudBaseUrl", "https://api.cloudpos.example/"),
                new KeyValuePair<string, string>("ApiKey", "firma-a-key"),
                new KeyValuePair<string, string>("TenantId", "10"),
                new KeyValuePair<string, string>("FirmaId", "10"),
                new KeyValuePair<string, string>("PosApiKey", "firma-a-key"),
                new KeyValuePair<string, string>("PosTenantId", "10"),
                new KeyValuePair<string, string>("PosFirmaId", "10"));
            LocalCatalogScopeGuard.PersistBoundIdentity(settings);

            using (var conn = LocalDbContext.CreateOpenConnection("seed-a"))
            {
                using (var cmd = conn.CreateCommand())
                {
                    // last_insert_rowid is read in the same command on the same connection, so it
                    // returns the id of the group just inserted.
                    cmd.CommandText = "INSERT INTO ProductGroups(Name, Code, IsActive, DisplayOrder, UpdatedAt) VALUES('G','G',1,0,@now); SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                    long gid = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);

                    // The command object is reused; clearing the parameters stops "@now" from
                    // being added twice and stops stale values from carrying into the next
                    // statement.
                    cmd.Parameters.Clear();
                    cmd.CommandText =
@"INSERT INTO Products(ProductGroupId, Barcode, Code, Name, Unit, Price, VatRate, StockQuantity, IsActive, UpdatedAt)
VALUES(@g,'111','P1','Urun A','Adet',10,20,5,1,@now);";
                    cmd.Parameters.AddWithValue("@g", gid);
                    cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                    cmd.ExecuteNonQuery();

                    cmd.Parameters.Clear();
                    cmd.CommandText = "INSERT INTO FastSaleGroups(Name, DisplayOrder, IsActive) VALUES('Hizli',0,1); SELECT last_insert_rowid();";
                    // CommandText is replaced without clearing because this statement added no
                    // parameters.
                    long fg = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                    // The subquery picks the only product in this fresh database, which is the one
                    // inserted above.
                    cmd.CommandText = "INSERT INTO FastSaleItems(FastSaleGroupId, ProductId, DisplayOrder, IsActive) VALUES(@fg, (SELECT Id FROM Products LIMIT 1), 0, 1);";
                    cmd.Parameters.AddWithValue("@fg", fg);
                    cmd.ExecuteNonQuery();

                    cmd.Parameters.Clear();
                    // One id ties the sale, its line, its payment and its queue row together, so
                    // the reset has to clear linked rows across all four tables.
                    var saleId = "sale-a-1";
                    cmd.CommandText =
@"INSERT INTO LocalSales(LocalSaleId, LocalDocumentNo, SaleDate, PaymentType, GrossTotal, DiscountTotal, NetTotal, PaidTotal, ChangeTotal, Status, SyncStatus, CreatedAt, UpdatedAt)
VALUES(@id,'FISA',@now,'Cash',10,0,10,10,0,'Completed','Pending',@now,@now);";
                    cmd.Parameters.AddWithValue("@id", saleId);
                    cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                    cmd.ExecuteNonQuery();

                    cmd.Parameters.Clear();
                    cmd.CommandText =
@"INSERT INTO LocalSaleLines(LocalSaleId, LocalLineId, ProductName, Quantity, UnitPrice, Discount, LineTotal, VatRate, CreatedAt)
VALUES(@id,'L1','Urun A',1,10,0,10,20,@now);";
                    cmd.Parameters.AddWithValue("@id", saleId);
                    cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                    cmd.ExecuteNonQuery();

                    cmd.Parameters.Clear();
                    cmd.CommandText = "INSERT INTO LocalSalePayments(LocalSaleId, PaymentType, Amount, CreatedAt) VALUES(@id,'Cash',10,@now);";
                    cmd.Parameters.AddWithValue("@id", saleId);
                    cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                    cmd.ExecuteNonQuery();

                    cmd.Parameters.Clear();
                    cmd.CommandText =
@"INSERT INTO SyncQueue(LocalSaleId, EntityType, EntityId, Action, PayloadJson, Status, RetryCount, CreatedAt, UpdatedAt)
VALUES(@id,'Sale',@id,'Upsert','{""firmaId"":10}', 'Pending', 0, @now, @now);";
                    cmd.Parameters.AddWithValue("@id", saleId);
                    cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Inserts one group and one product under tenant B after the reset; Run expects the
        /// product count to be exactly 1 afterwards.
        /// </summary>
        private static void SeedOneProductForBootstrapCheck()
        {
            using (var conn = LocalDbContext.CreateOpenConnection("seed-b"))
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "INSERT INTO ProductGroups(Name, Code, IsActive, DisplayOrder, UpdatedAt) VALUES('GB','GB',1,0,@now); SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                    long gid = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);

                    cmd.Parameters.Clear();
                    cmd.CommandText =
@"INSERT INTO Products(ProductGroupId, Barcode, Code, Name, Unit, Price, VatRate, StockQuantity, IsActive, UpdatedAt)
VALUES(@g,'222','P2','Urun B','Adet',20,20,1,1,@now);";
                    cmd.Parameters.AddWithValue("@g", gid);
                    cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
