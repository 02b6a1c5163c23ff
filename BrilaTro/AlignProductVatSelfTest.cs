/*
 * Builds a throwaway SQLite database in a fresh temp folder and checks that product VAT rates
 * follow their group's rate. Before touching the database, it checks that the department label "5.
 * TEKEL %0" parses to 0 and outweighs a stored rate of 20. It then seeds one group at 0% with
 * products at 20, 20 and 0, aligns them, and expects two changes and one unchanged. Cloud changes
 * dated two hours back, all carrying 20, are then applied, and every local rate must still read 0.
 * Failures are counted rather than thrown, Run returns 0 or 1, and the temp folder is removed at
 * the end.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro
{
    /// <summary>Local group VAT align + Paygo/inbound regression.</summary>
    internal static class AlignProductVatSelfTest
    {
        public static int Run()
        {
            // Initializes the bundled SQLite native provider before any connection is opened.
            SQLitePCL.Batteries_V2.Init();
            var fails = 0;
            // The "N" format gives 32 hex digits with no hyphens, so each run gets its own folder
            // and database file.
            var temp = Path.Combine(Path.GetTempPath(), "TortadorAlignVat_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            Log("Temp=" + temp);
            try
            {
                // The path is set before Initialize, so the schema used by every later step is
                // created in the temp file.
                LocalDbContext.ConfigureDatabasePath(Path.Combine(temp, "OblaLiaLocal.db"));
                LocalDbInitializer.Initialize();

                // The check fails if parsing returns false or yields any rate other than 0.
                if (!PaygoFiscalService.TryParseVatPercentFromDepartmentDisplay("5. TEKEL %0", out var pct0) || pct0 != 0)
                    fails = Fail("Paygo %0 parse", fails);
                else
                    Log("PASS Paygo %0 parse");

                // The stored rate is 20 but the label says %0; the expected result of 0 means the
                // label decides.
                if (FiscalDepartmentProvider.ResolveVatRate(20m, "5. TEKEL %0") != 0m)
                    fails = Fail("display %0 should win over stale VatRate=20", fails);
                else
                    Log("PASS display %0 wins over VatRate=20");

                long gid;
                // Ten minutes ago in round-trip "o" format with invariant culture; this becomes
                // the group's UpdatedAt.
                var then = DateTime.UtcNow.AddMinutes(-10).ToString("o", CultureInfo.InvariantCulture);
                using (var cn = LocalDbContext.CreateOpenConnection())
                {
                    // The group has section 5 and VatRate 0. last_insert_rowid() runs in the same
                    // batch, so it returns this row's id for the product inserts.
                    const string insG = @"
INSERT INTO ProductGroups (CloudId, Name, Code, IsActive, DisplayOrder, FiscalSectionNo, VatRate, UpdatedAt)
VALUES (@CloudId, 'TEKEL', NULL, 1, 1, 5, 0, @Now);
SELECT last_insert_rowid();";
                    gid = cn.ExecuteScalar<long>(insG, new { CloudId = Guid.NewGuid().ToString("D"), Now = then });
                    // A and B at 20 do not match the group's 0, while C already does. Their fixed
                    // cloud ids are reused by the inbound changes below.
                    InsertProduct(cn, gid, "A", 20m, "aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaa1");
                    InsertProduct(cn, gid, "B", 20m, "aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaa2");
                    InsertProduct(cn, gid, "C", 0m, "aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaa3");
                }

                var svc = new ProductLocalService();
                // The single target pairs the group id with 0. The expected counts are Checked 3
                // (A, B, C), Changed 2 (A, B) and Unchanged 1 (C); each count is checked on its
                // own, so one bad call can add up to three fails.
                var result = svc.AlignProductVatRatesToGroups(new[] { (gid, 0m) });
                if (result.Checked != 3)
                    fails = Fail("checked=" + result.Checked.ToString(), fails);
                if (result.Changed != 2)
                    fails = Fail("changed=" + result.Changed.ToString() + " expected 2", fails);
                if (result.Unchanged != 1)
                    fails = Fail("unchanged=" + result.Unchanged.ToString() + " expected 1", fails);

                using (var cn = LocalDbContext.CreateOpenConnection())
                {
                    // Rows come back ordered A, B, C. Each rate is normalized before it is
                    // compared with 0, and exactly three rows are required.
                    var products = cn.Query<decimal>(
                        "SELECT VatRate FROM Products ORDER BY Name").ToList();
                    if (products.Count != 3 || products.Any(v => ProductGroupLocalService.NormalizeGroupVatRate(v) != 0m))
                        fails = Fail("local vat after align: " + string.Join(",", products.Select(v => v.ToString(CultureInfo.InvariantCulture))), fails);
                    else
                        Log("PASS local A/B/C all %0");
                }

                // Older inbound cloud changes must not revert local VAT
                var olderInbound = DateTime.UtcNow.AddHours(-2).ToString("o", CultureInfo.InvariantCulture);
                // The inbound timestamps are older than the products' own UpdatedAt of about five
                // minutes ago, so these 20% values must lose.
                var boot = new ProductBootstrapService();
                boot.ApplyProductChangesOnly(new ProductChangeDto[]
                {
                    Change("aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaa1", "A", 20m, olderInbound),
                    Change("aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaa2", "B", 20m, olderInbound),
                    Change("aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaa3", "C", 20m, olderInbound)
                });

                using (var cn = LocalDbContext.CreateOpenConnection())
                {
                    var products = cn.Query<decimal>(
                        "SELECT VatRate FROM Products ORDER BY Name").ToList();
                    // C is included even though it never changed locally, so an inbound 20
                    // overwriting it also fails.
                    if (products.Any(v => ProductGroupLocalService.NormalizeGroupVatRate(v) != 0m))
                        fails = Fail("inbound reverted vat: " + string.Join(",", products.Select(v => v.ToString(CultureInfo.InvariantCulture))), fails);
                    else
                        Log("PASS inbound older %20 did not revert local %0");
                }
            }
            catch (Exception ex)
            {
                // Any exception counts as one fail and logs its full text; the steps after it are
                // skipped.
                fails = Fail(ex.ToString(), fails);
            }
            finally
            {
                // Runs even after an exception, and errors from deleting the folder are swallowed
                // so they cannot change the result.
                try { Directory.Delete(temp, recursive: true); } catch { }
            }
            Log(fails == 0 ? "PASS AlignProductVatSelfTest" : "FAIL count=" + fails.ToString(CultureInfo.InvariantCulture));
            // Exit-code style: 0 when every check passed, 1 otherwise.
            return fails == 0 ? 0 : 1;
        }

        /// <summary>
        /// Adds an active product under the given group with price 10, stock 1 and unit 'Adet'. Its
        /// UpdatedAt is five minutes ago, which is newer than both the group row and the inbound
        /// changes.
        /// </summary>
        private static void InsertProduct(IDbConnection cn, long groupId, string name, decimal vat, string cloudId)
        {
            cn.Execute(@"
INSERT INTO Products (CloudId, ProductGroupId, Barcode, Code, Name, Unit, Price, VatRate, StockQuantity, IsActive, IsScaleProduct, AutoScaleEnabled, UpdatedAt)
VALUES (@CloudId, @Gid, NULL, NULL, @Name, 'Adet', 10, @Vat, 1, 1, 0, 0, @Now);",
                new { CloudId = cloudId, Gid = groupId, Name = name, Vat = (double)vat, Now = DateTime.UtcNow.AddMinutes(-5).ToString("o", CultureInfo.InvariantCulture) });
        }

        /// <summary>
        /// Builds a cloud change with no category, price 10, stock 1 and active, using the caller's
        /// VAT rate and timestamp string as given.
        /// </summary>
        private static ProductChangeDto Change(string id, string name, decimal vat, string updatedAt)
        {
            return new ProductChangeDto
            {
                ProductId = id,
                ProductName = name,
                CategoryId = null,
                SalePrice = 10m,
                VatRate = vat,
                StockQuantity = 1m,
                IsActive = true,
                UpdatedAt = updatedAt
            };
        }

        private static void Log(string line)
        {
            // Console failures are swallowed so that logging never ends a run.
            try { Console.WriteLine(line); } catch { }
        }

        /// <summary>
        /// Returns the incremented count; callers must assign it back because the int is passed by
        /// value.
        /// </summary>
        private static int Fail(string msg, int fails)
        {
            fails++;
            Log("FAIL " + msg);
            return fails;
        }
    }
}
