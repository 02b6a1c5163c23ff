/*
 * Checks how ProductBootstrapService maps cloud categories onto local ProductGroups rows in a
 * fresh temp SQLite database. It covers insert when nothing matches, match by stored CloudId,
 * binding an existing row by name while keeping its local fiscal section, and refusing to insert
 * when a name matches several rows. Run executes the scenarios in sequence on shared database
 * state, so each one relies on rows left by the one before. Fail counts a failure and the run
 * continues; only an exception skips the remaining steps. The small helpers each open their own
 * connection to read or change a single value.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;
using BrilaTro.Services;
using SQLitePCL;

namespace BrilaTro
{
    /// <summary>Katalog bulut eşleme: MATCH_BY_CLOUDID / RECONCILE_BY_NAME / INSERT / ambiguous</summary>
    internal static class ProductGroupCatalogSyncSelfTest
    {
        /// <summary>
        /// Fixed, distinct cloud ids: X is the category that gets matched and reconciled, Y is the
        /// product id, and Z is an id that no local row carries.
        /// </summary>
        private const string GuidX = "aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaaa";
        private const string GuidY = "bbbbbbbb-bbbb-bbbb-bbbb-bbbbbbbbbbbb";
        private const string GuidZ = "cccccccc-cccc-cccc-cccc-cccccccccccc";

        /// <summary>
        /// Returns 0 only when no Fail call or exception happened; fails is shared with the local
        /// Fail helper.
        /// </summary>
        public static int Run()
        {
            Batteries_V2.Init();
            string temp = Path.Combine(Path.GetTempPath(), "TortadorPgSync_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            string reportPath = Path.Combine(temp, "result.txt");
            int fails = 0;

            void Line(string line)
            {
                SafeFileLogger.AppendText(reportPath, line + Environment.NewLine);
                try { Console.WriteLine(line); }
                catch { }
            }

            void Fail(string msg)
            {
                fails++;
                Line("FAIL " + msg);
            }

            Line("Temp=" + temp);
            try
            {
                LocalDbContext.ConfigureDatabasePath(Path.Combine(temp, "OblaLiaLocal.db"));
                LocalDbInitializer.Initialize();

                var groupSvc = new ProductGroupLocalService();
                var bootstrap = new ProductBootstrapService();

                // Empty database and unknown id GuidX: expects exactly one inserted row, zero
                // missing categories, and GuidX stored as that row's CloudId.
                var r2 = bootstrap.ApplyCategoryChangesOnly(new[]
                {
                    new CategoryChangeDto { Id = GuidX, Name = "DONDURMA", IsActive = true },
                });
                if (CountGroups() != 1)
                {
                    Fail("Test2 INSERT olmadı count=" + CountGroups().ToString(CultureInfo.InvariantCulture));
                }

                if (r2.CategoriesInserted != 1 || r2.CategoriesMissing != 0)
                {
                    Fail("Test2 inserted/missing metrics inserted=" + r2.CategoriesInserted.ToString(CultureInfo.InvariantCulture)
                        + " missing=" + r2.CategoriesMissing.ToString(CultureInfo.InvariantCulture));
                }

                // FirstGroupId returns the lowest Id; with a single row that is the row just
                // inserted.
                if (!string.Equals(GetCloudId(FirstGroupId()), GuidX, StringComparison.OrdinalIgnoreCase))
                {
                    Fail("Test2 CloudId yazılmadı");
                }
                else
                {
                    Line("PASS Test2 INSERT_MISSING_PRODUCT_GROUP");
                }

                // The product's CategoryId is GuidX, so it must find the group stored above and be
                // saved instead of skipped for having no group.
                var r3 = bootstrap.ApplyProductChangesOnly(new[]
                {
                    new ProductChangeDto
                    {
                        ProductId = GuidY,
                        ProductName = "Dondurma 100ml",
                        CategoryId = GuidX,
                        SalePrice = 10m,
                        IsActive = true,
                    },
                });
                if (CountProducts() != 1)
                {
                    Fail("Test2 ürün INSERT olmadı");
                }

                if (r3.ProductsSkippedNoGroup > 0)
                {
                    Fail("Test2 ürün skip olmamalıydı");
                }
                else
                {
                    Line("PASS Test2 ürün persist");
                }

                // Sending the same category again must find the row by CloudId: matched is 1,
                // inserted is 0, and the row count stays at 1.
                var r1 = bootstrap.ApplyCategoryChangesOnly(new[]
                {
                    new CategoryChangeDto { Id = GuidX, Name = "DONDURMA", IsActive = true },
                });
                if (CountGroups() != 1)
                {
                    Fail("Test1 extra INSERT count=" + CountGroups().ToString(CultureInfo.InvariantCulture));
                }

                if (r1.CategoriesMatchedByCloudId != 1 || r1.CategoriesInserted != 0)
                {
                    Fail("Test1 MATCH_BY_CLOUDID beklenirdi matched=" + r1.CategoriesMatchedByCloudId.ToString(CultureInfo.InvariantCulture)
                        + " inserted=" + r1.CategoriesInserted.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    Line("PASS Test1 MATCH_BY_CLOUDID");
                }

                // Products are deleted before groups, so no product is left pointing at a removed
                // group; the next scenario then starts from a group created only locally.
                ExecSql("DELETE FROM Products; DELETE FROM ProductGroups;");
                long seedId = groupSvc.InsertGroup("DONDURMA", "D", 0, true, 7, 10m);
                // Sets the local fiscal section to 7 directly, so that later checks can tell a
                // kept local value from an overwritten one.
                SetFiscal(seedId, 7);

                // Inbound FiscalSectionNo is null. The expected result is a name match on DONDURMA
                // that stores GuidX on seedId, with no new row and fiscal still 7.
                CatalogPersistMetrics r5 = bootstrap.ApplyCategoryChangesOnly(new[]
                {
                    new CategoryChangeDto
                    {
                        Id = GuidX,
                        Name = "DONDURMA",
                        IsActive = true,
                        FiscalSectionNo = null,
                    },
                });

                if (CountGroups() != 1)
                {
                    Fail("Test3 ikinci satır açıldı count=" + CountGroups().ToString(CultureInfo.InvariantCulture));
                }

                if (r5.CategoriesReconciledByName != 1 || r5.CategoriesInserted != 0)
                {
                    Fail("Test3 reconcile metrics");
                }

                string cid3 = GetCloudId(seedId);
                if (!string.Equals(cid3, GuidX, StringComparison.OrdinalIgnoreCase))
                {
                    Fail("Test3 CloudId bağlanmadı actual=" + (cid3 ?? "null"));
                }

                int? fis3 = GetFiscal(seedId);
                if (fis3 != 7)
                {
                    Fail("Test3 FiscalSectionNo ezildi");
                }
                else
                {
                    Line("PASS Test3 RECONCILE_BY_NAME CloudId + Fiscal korundu");
                }

                // The row now carries GuidX and the cloud sends fiscal 1. Expected: no insert, and
                // the local 7 is kept rather than replaced with 1.
                var r6 = bootstrap.ApplyCategoryChangesOnly(new[]
                {
                    new CategoryChangeDto
                    {
                        Id = GuidX,
                        Name = "DONDURMA",
                        IsActive = true,
                        FiscalSectionNo = 1,
                    },
                });
                if (r6.CategoriesInserted != 0)
                {
                    Fail("Test5 extra INSERT");
                }

                int? fis5 = GetFiscal(seedId);
                if (fis5 != 7)
                {
                    Fail("Test5 FiscalSectionNo bulut değeri ile ezildi actual=" + (fis5.HasValue ? fis5.Value.ToString(CultureInfo.InvariantCulture) : "null"));
                }
                else
                {
                    Line("PASS Test5 inbound FiscalSectionNo yerel eşleşmeyi ezmedi");
                }

                // Adds a second group with the same name. GuidZ then matches no CloudId, and the
                // name matches two rows.
                groupSvc.InsertGroup("DONDURMA", "D2", 1, true, null, decimal.Zero);
                if (CountGroups() != 2)
                {
                    Fail("Test4 setup iki satır değil");
                }

                // With two name candidates the service must count one ambiguous category and
                // insert nothing, so the row count stays at 2.
                var r7 = bootstrap.ApplyCategoryChangesOnly(new[]
                {
                    new CategoryChangeDto { Id = GuidZ, Name = "DONDURMA", IsActive = true },
                });
                if (CountGroups() != 2)
                {
                    Fail("Test4 INSERT oldu count=" + CountGroups().ToString(CultureInfo.InvariantCulture));
                }

                if (r7.CategoriesAmbiguous != 1 || r7.CategoriesInserted != 0)
                {
                    Fail("Test4 ambiguous metrics");
                }

                // The alert text is built from both result lists, and the test expects the phrase
                // it searches for to appear when an ambiguous group is reported.
                string alert = ProductGroupSyncAlert.BuildMessage(r7.MissingProductGroups, r7.AmbiguousProductGroups);
                if (alert.IndexOf("birden fazla", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    Fail("Test4 duplicate uyarısı yok: " + alert);
                }
                else
                {
                    Line("PASS Test4 AMBIGUOUS_PRODUCT_GROUP");
                }
            }
            catch (Exception exInst)
            {
                fails++;
                Line("EXCEPTION " + exInst);
            }

            // Runs even after an exception, so the report always ends with the failure count and
            // its own path.
            Line("Fails=" + fails.ToString(CultureInfo.InvariantCulture));
            Line("Report=" + reportPath);
            return fails == 0 ? 0 : 1;
        }

        private static int CountGroups()
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(1) FROM ProductGroups;";
                    return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
            }
        }

        private static long FirstGroupId()
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT Id FROM ProductGroups ORDER BY Id LIMIT 1;";
                    // On an empty table ExecuteScalar returns null and Convert.ToInt64 turns that
                    // into 0.
                    return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
            }
        }

        private static int CountProducts()
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(1) FROM Products;";
                    return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
            }
        }

        private static string GetCloudId(long id)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT CloudId FROM ProductGroups WHERE Id=@id;";
                    cmd.Parameters.AddWithValue("@id", id);
                    // Convert.ToString returns an empty string both for a missing row and for a
                    // NULL column, so either case fails the GUID comparison.
                    return Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
            }
        }

        private static int? GetFiscal(long id)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT FiscalSectionNo FROM ProductGroups WHERE Id=@id;";
                    cmd.Parameters.AddWithValue("@id", id);
                    object value = cmd.ExecuteScalar();
                    // Null means no matching row and DBNull means a NULL column. Both become null,
                    // so callers comparing against 7 treat them the same.
                    if (value == null || value == DBNull.Value)
                    {
                        return null;
                    }

                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Writes the fiscal section directly, outside ProductGroupLocalService, so Run controls
        /// the exact starting value.
        /// </summary>
        private static void SetFiscal(long id, int section)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "UPDATE ProductGroups SET FiscalSectionNo=@s WHERE Id=@id;";
                    cmd.Parameters.AddWithValue("@s", section);
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Runs raw SQL with no parameters; Run passes two statements in one string, separated by
        /// semicolons.
        /// </summary>
        private static void ExecSql(string sql)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
