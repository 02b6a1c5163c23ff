/*
 * Runs against a fresh temp SQLite database and checks how product bootstrap handles cloud
 * categories. After one category is created, it applies three products in turn: one in that
 * category, one with no category, and one pointing at a category id that was never sent. For each,
 * no product may be skipped for lacking a group, and each must be found by its barcode. An unknown
 * category must never produce a ProductGroups row carrying its id. The null-category product must
 * also show in the POS grid and survive RelocateUncategorizedProductsAndRemoveGroups. All steps
 * share one database in order, so later group counts depend on earlier ones; Run returns 0 when
 * there are no fails, otherwise 1.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BrilaTro.Data;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro
{
    /// <summary>Regression for products with missing or unmatched cloud categories.</summary>
    internal static class CatalogUnmatchedProductSelfTest
    {
        /// <summary>
        /// Only GroupCloudId is ever sent as a category. UnknownCategoryId never is, so any group
        /// row with that id can only come from an automatic insert.
        /// </summary>
        private const string GroupCloudId = "aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaaa";
        private const string MatchedProductId = "bbbbbbbb-bbbb-bbbb-bbbb-bbbbbbbbbbbb";
        private const string NullCatProductId = "54885863-5d42-4389-8e02-6c27ef6d3bbb";
        private const string UnknownCatProductId = "dddddddd-dddd-dddd-dddd-dddddddddddd";
        private const string UnknownCategoryId = "eeeeeeee-eeee-eeee-eeee-eeeeeeeeeeee";
        private const string NullCatBarcode = "8697432340280";

        public static int Run()
        {
            // Initializes the bundled SQLite native provider before the database is created.
            SQLitePCL.Batteries_V2.Init();
            var fails = 0;
            var temp = Path.Combine(Path.GetTempPath(), "TortadorUnmatchedProd_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            Log("Temp=" + temp);
            try
            {
                // The path is set before Initialize so the schema lands in this run's temp file.
                LocalDbContext.ConfigureDatabasePath(Path.Combine(temp, "OblaLiaLocal.db"));
                LocalDbInitializer.Initialize();
                var bootSvc = new ProductBootstrapService();
                var productSvc = new ProductLocalService();
                // One active category, which the checks below expect to be the only ProductGroups
                // row.
                bootSvc.ApplyCategoryChangesOnly(new CategoryChangeDto[] { new()
                {
                    Id = GroupCloudId,
                    Name = "DONDURMA",
                    IsActive = true
                }});

                // TEST3: a product whose CategoryId matches the category created above.
                var matched = bootSvc.ApplyProductChangesOnly(new ProductChangeDto[] { new()
                {
                    ProductId = MatchedProductId,
                    ProductName = "Dondurma 100ml",
                    CategoryId = GroupCloudId,
                    Barcode = "1111111111111",
                    SalePrice = 10m,
                    IsActive = true
                }});
                // A matched product must never be counted as skipped for lacking a group.
                if (matched.ProductsSkippedNoGroup != 0)
                    fails = Fail("TEST3 skip=" + matched.ProductsSkippedNoGroup.ToString(CultureInfo.InvariantCulture), fails);
                // Exactly one group must exist, so the matched product has to reuse the category's
                // group rather than add its own.
                var groupsAfterMatched = CountGroups();
                if (groupsAfterMatched != 1)
                    fails = Fail("TEST3 extra group after matched persist count=" +
                        groupsAfterMatched.ToString(CultureInfo.InvariantCulture), fails);
                // The product must be found by barcode, and its group must not be one that
                // IsUncategorizedGroupId reports.
                var matchedPersisted = productSvc.GetActiveByBarcode("1111111111111");
                if (matchedPersisted == null)
                    fails = Fail("TEST3 matched barcode missing", fails);
                else if (IsUncategorizedGroup(matchedPersisted.ProductGroupId))
                    fails = Fail("TEST3 matched product landed in sentinel", fails);
                else
                    Log("PASS TEST3 matched category persist");

                // TEST1: the same bootstrap call with CategoryId null.
                var r1 = bootSvc.ApplyProductChangesOnly(new ProductChangeDto[] { new()
                {
                    ProductId = NullCatProductId,
                    ProductName = "SIRMAKEŞ 1,5 LT SU",
                    CategoryId = null,
                    Barcode = NullCatBarcode,
                    SalePrice = 15m,
                    IsActive = true
                }});
                // It must not be skipped, and the null-category counter must read exactly 1 for
                // this single product.
                if (r1.ProductsSkippedNoGroup != 0)
                    fails = Fail("TEST1 skip should be 0 actual=" + r1.ProductsSkippedNoGroup.ToString(CultureInfo.InvariantCulture), fails);
                if (r1.ProductsRoutedNullApiCategory != 1)
                    fails = Fail("TEST1 routedNull=" + r1.ProductsRoutedNullApiCategory.ToString(CultureInfo.InvariantCulture), fails);
                if (productSvc.GetActiveByBarcode(NullCatBarcode) == null)
                    fails = Fail("TEST1 barcode lookup missed " + NullCatBarcode, fails);
                else
                    Log("PASS TEST1 SQLite + barcode lookup");
                // Barcodes are compared ordinally after trimming, with a null barcode treated as
                // empty, so only an exact match passes.
                var fastRows = productSvc.GetActiveProductsForPosGrid();
                if (fastRows == null || !fastRows.Any(p =>
                    string.Equals((p.Barcode ?? string.Empty).Trim(), NullCatBarcode, StringComparison.Ordinal)))
                    fails = Fail("TEST1 Fast Sale grid missed barcode", fails);
                else
                    Log("PASS TEST1 Fast Sale grid");
                // The unknown category has not been sent yet at this point, so any group row with
                // its id would already be wrong.
                if (CountCloudGroups(UnknownCategoryId) != 0)
                    fails = Fail("TEST1 unexpected unknown category group", fails);

                // Products must still resolve after uncategorized groups are relocated
                ProductGroupLocalService.RelocateUncategorizedProductsAndRemoveGroups();
                // TEST2: after relocation the product must still be found by barcode.
                if (productSvc.GetActiveByBarcode(NullCatBarcode) == null)
                    fails = Fail("TEST2 missing after relocate/restart path", fails);
                else
                    Log("PASS TEST2 persist after relocate");

                // Group count before TEST4, compared against the count taken afterwards.
                var groupsBefore = CountGroups();
                // TEST4: a product naming a category id for which no group exists.
                var r4 = bootSvc.ApplyProductChangesOnly(new ProductChangeDto[] { new()
                {
                    ProductId = UnknownCatProductId,
                    ProductName = "Unknown category SKU",
                    CategoryId = UnknownCategoryId,
                    Barcode = "2222222222222",
                    SalePrice = 8m,
                    IsActive = true
                }});
                if (r4.ProductsSkippedNoGroup != 0)
                    fails = Fail("TEST4 skip=" + r4.ProductsSkippedNoGroup.ToString(CultureInfo.InvariantCulture), fails);
                // The count matches CloudId after trimming and lowercasing both sides, so a row
                // differing only in case or surrounding spaces still counts as an auto insert.
                if (CountCloudGroups(UnknownCategoryId) != 0)
                    fails = Fail("TEST4 AUTO GROUP INSERT for unmatched Cloud category", fails);
                else
                    Log("PASS TEST4 no auto ProductGroup insert");
                // The product itself must still be stored and be found by its barcode.
                if (productSvc.GetActiveByBarcode("2222222222222") == null)
                    fails = Fail("TEST4 unmatched category product missing", fails);
                else
                    Log("PASS TEST4 unmatched category product persisted");

                var groupsAfter = CountGroups();
                // One new group is tolerated; for example, 2 before allows 3 after but fails at 4.
                // The check above already rules out that extra row carrying the unknown id.
                if (groupsAfter > groupsBefore + 1)
                    fails = Fail("TEST4 unexpected extra groups " +
                        groupsAfter.ToString(CultureInfo.InvariantCulture), fails);
            }
            catch (Exception ex)
            {
                // An exception counts as one fail and skips every remaining step.
                fails++;
                Log("EXCEPTION " + ex);
            }
            Log("Fails=" + fails.ToString(CultureInfo.InvariantCulture));
            return fails == 0 ? 0 : 1;
        }

        private static int CountGroups()
        {
            using var cn = LocalDbContext.CreateOpenConnection();
            // SQLite returns COUNT as a 64-bit integer, so it is read as long and then converted
            // to int.
            return Convert.ToInt32(Dapper.SqlMapper.ExecuteScalar<long>(cn, "SELECT COUNT(1) FROM ProductGroups;"), CultureInfo.InvariantCulture);
        }

        private static int CountCloudGroups(string cloudId)
        {
            using var cn = LocalDbContext.CreateOpenConnection();
            // COALESCE turns a NULL CloudId into '', which never equals the non-empty id passed
            // in.
            return Convert.ToInt32(Dapper.SqlMapper.ExecuteScalar<long>(
                cn,
                "SELECT COUNT(1) FROM ProductGroups WHERE lower(trim(COALESCE(CloudId,''))) = lower(@c);",
                new { c = cloudId }), CultureInfo.InvariantCulture);
        }

        private static bool IsUncategorizedGroup(long groupId)
        {
            using var cn = LocalDbContext.CreateOpenConnection();
            // Opens its own connection and passes null as the second argument.
            return ProductGroupLocalService.IsUncategorizedGroupId(cn, null, groupId);
        }

        private static void Log(string line)
        {
            // Console failures are swallowed so that logging never ends a run.
            try { Console.WriteLine(line); } catch { }
        }

        private static int Fail(string msg, int fails)
        {
            // Returns the incremented count; callers must assign it back because the int is passed
            // by value.
            fails++;
            Log("FAIL " + msg);
            return fails;
        }
    }
}
