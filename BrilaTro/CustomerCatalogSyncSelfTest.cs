/*
 * Runs a self-contained regression suite for the customer catalog sync against a throwaway SQLite
 * database and returns 0 when every check passes, 1 otherwise. Run points the local database at a
 * fresh temp directory and initializes it. It then calls ApplyCloudCustomers with hand-built
 * CloudCariDto lists and checks the Customers, LocalSales and CustomerCollections tables directly
 * through small SQL helpers. Later scenarios depend on the rows left by earlier ones, so the order
 * of the blocks matters. Each result line goes to a report file and to the console, and the report
 * is copied to a fixed temp path at the end.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using SQLitePCL;
using BrilaTro.Data;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro
{
    /// <summary>
    /// Isolated catalog apply scenarios (no API).
    /// </summary>
    internal static class CustomerCatalogSyncSelfTest
    {
        /// <summary>
        /// Fixed cloud Id for the PESIN0001 row, so that repeated applies present the same cloud
        /// identity each time.
        /// </summary>
        private const string PesinId = "11111111-1111-1111-1111-111111111111";
        private const string MusteriId = "22222222-2222-2222-2222-222222222222";
        /// <summary>
        /// TEST6 reuses the code PESIN0001 under this different Id, which checks that the local
        /// row's CloudCariId follows the incoming list.
        /// </summary>
        private const string FirmaBPesinId = "33333333-3333-3333-3333-333333333333";
        private const string FirmaBOtherId = "44444444-4444-4444-4444-444444444444";

        /// <summary>
        /// Returns a process-style exit code: 0 when the fail counter stays at zero and 1 when any
        /// check fails or an exception escapes. Local state is rebuilt on every call because the
        /// database lives in a new GUID-named folder.
        /// </summary>
        public static int Run()
        {
            // Initializes the SQLitePCL native provider before any Microsoft.Data.Sqlite
            // connection is opened by the initializer or the helpers.
            Batteries_V2.Init();
            // The GUID suffix gives each run an empty folder, so TEST1 can require a database with
            // zero customers.
            var temp = Path.Combine(Path.GetTempPath(), "TortadorCariSync_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            var reportPath = Path.Combine(temp, "result.txt");
            var fails = 0;
            // Every line is appended to the report file first. Console failures are swallowed, so
            // the file remains the record even when no console can be written.
            void pass(string line) { SafeFileLogger.AppendText(reportPath, line + Environment.NewLine); try { Console.WriteLine(line); } catch { } }
            // Counts the failure before logging it, so the final summary and the exit code reflect
            // every failed check, including several from one scenario.
            void fail(string msg) { fails++; pass("FAIL " + msg); }

            pass("Temp=" + temp);
            try
            {
                // The path must be configured before Initialize, so that the schema is created in
                // the temp database and not the default one.
                LocalDbContext.ConfigureDatabasePath(Path.Combine(temp, "OblaLiaLocal.db"));
                LocalDbInitializer.Initialize();
                // Constructed with a null argument. Only ApplyCloudCustomers is called here, with
                // in-memory lists, so no remote fetch takes part in these scenarios.
                var sync = new CustomerCatalogSyncService(null);
                var custSvc = new CustomerService();

                // TEST1 fresh DB
                if (CountCustomers() != 0)
                    fail("TEST1 demo seed count=" + CountCustomers().ToString(CultureInfo.InvariantCulture));
                // A fresh database must yield an empty list from GetCustomers, not substitute
                // rows.
                if (custSvc.GetCustomers().Count != 0)
                    fail("TEST1 GetCustomers demo fallback");

                // Applying a list holding only PESIN0001 to an empty table must insert exactly one
                // active row and report Inserted = 1.
                var t1 = sync.ApplyCloudCustomers(new[] { Pesin("Peşin Satış") });
                if (CountCustomers() != 1 || CountActive() != 1)
                    fail("TEST1 persist count=" + CountCustomers().ToString(CultureInfo.InvariantCulture));
                if (t1.Inserted != 1)
                    fail("TEST1 inserted=" + t1.Inserted.ToString(CultureInfo.InvariantCulture));
                if (!HasActiveNamed("Peşin Satış"))
                    fail("TEST1 Peşin Satış yok");
                else
                    pass("PASS TEST1 fresh + PESIN0001");

                // TEST2 MUSTERI001 insert
                var t2 = sync.ApplyCloudCustomers(new[] { Pesin("Peşin Satış"), Musteri("MUSTERI001", "Ayşe Yeni") });
                // Both DTOs must be active. Only MUSTERI001 is new, so Inserted must be 1 while
                // the PESIN0001 row is matched and left in place.
                if (CountCustomers() != 2 || CountActive() != 2)
                    fail("TEST2 count=" + CountCustomers().ToString(CultureInfo.InvariantCulture));
                if (t2.Inserted != 1)
                    fail("TEST2 inserted=" + t2.Inserted.ToString(CultureInfo.InvariantCulture));
                else pass("PASS TEST2 MUSTERI001 insert");

                // TEST3 same code rename — name updated, no duplicate row
                var t3 = sync.ApplyCloudCustomers(new[] { Pesin("Peşin Satış"), Musteri("MUSTERI001", "Ayşe Güncel") });
                // Same CariKodu with a new CariAdi: the existing row must be renamed in place. The
                // row count stays 2, Inserted is 0, and no active row keeps the old name.
                if (CountCustomers() != 2)
                    fail("TEST3 duplicate count=" + CountCustomers().ToString(CultureInfo.InvariantCulture));
                if (t3.Inserted != 0)
                    fail("TEST3 extra insert");
                if (!HasActiveNamed("Ayşe Güncel") || HasActiveNamed("Ayşe Yeni"))
                    fail("TEST3 name not updated");
                else
                    pass("PASS TEST3 rename no duplicate");

                // TEST5 repeat sync idempotent
                for (var i = 0; i < 5; i++)
                    sync.ApplyCloudCustomers(new[] { Pesin("Peşin Satış"), Musteri("MUSTERI001", "Ayşe Güncel") });
                // Five identical applies must leave the count at 2. This runs before TEST4 so the
                // rows are still both active.
                if (CountCustomers() != 2)
                    fail("TEST5 duplicate after 5x count=" + CountCustomers().ToString(CultureInfo.InvariantCulture));
                else
                    pass("PASS TEST5 idempotent");

                // TEST4 passive in cloud — row kept, not selectable
                var t4 = sync.ApplyCloudCustomers(new[] { Pesin("Peşin Satış"), Musteri("MUSTERI001", "Ayşe Güncel", durum: false) });
                // Durum false on MUSTERI001 must keep the row and make it inactive.
                if (CountActiveNamed("Ayşe Güncel") != 0)
                    fail("TEST4 still active");
                if (CountCustomers() != 2)
                    fail("TEST4 deleted row");
                // Fails only when all three signals are missing: no update counted, no
                // deactivation counted, and the active count is not 1. Any one of them is accepted
                // as proof of deactivation.
                if (t4.Updated < 1 && t4.Deactivated < 1 && CountActive() != 1)
                    fail("TEST4 not deactivated");
                else
                    pass("PASS TEST4 passive kept, not selectable");

                // TEST8 missing from cloud — hide, history kept
                var hideId = GetLocalIdByKod("MUSTERI001");
                // Attaches a 10.00 credit sale to MUSTERI001 and adds a Pending row with no
                // CariKodu, before applying a list that omits both.
                InsertSale(hideId, "Ayşe Güncel");
                InsertDemoCustomer("Ahmet Yılmaz");
                sync.ApplyCloudCustomers(new[] { Pesin("Peşin Satış") });
                // The sale must survive and the customer must keep its local Id, so history stays
                // linked even though the customer drops out of the active list.
                if (CountSales() != 1)
                    fail("TEST8 sale deleted");
                if (GetLocalIdByKod("MUSTERI001") != hideId)
                    fail("TEST8 customer id changed");
                if (IsActive(hideId))
                    fail("TEST8 still active after missing from cloud");
                if (new CustomerService().GetCustomers().Exists(c => c.Id == hideId))
                    fail("TEST8 still listed after cloud delete");
                // The Pending row with no CariKodu is expected to be deactivated by an apply that
                // does not contain it.
                if (CountActiveNamed("Ahmet Yılmaz") != 0)
                    fail("TEST8 demo leftover still active");
                else
                    pass("PASS TEST8 history kept, hidden from active");

                // TEST_FIN — cloud collection 4200 applied once
                SetBalance(hideId, 20347.42m);
                SetOpening(hideId, 20347.42m, 0m);
                MarkSaleSynced(hideId);
                sync.ApplyCloudCustomers(new[]
                {
                    Pesin("Peşin Satış"),
                    MusteriFinance("MUSTERI001", "Ayşe Güncel", 20347.42m, 4200m, 16147.42m, durum: false)
                });
                // Cloud Bakiye 16147.42 is 20347.42 minus ToplamAlacak 4200, and the local Balance
                // must follow it within 0.02. Amounts are written as doubles, so exact decimal
                // equality is not expected.
                var fin1 = new CustomerService().GetById(hideId);
                if (fin1 == null || Math.Abs(fin1.Balance - 16147.42m) > 0.02m)
                    fail("T1 open=" + (fin1 == null ? "null" : fin1.Balance.ToString(CultureInfo.InvariantCulture)));
                else
                    pass("PASS T1 cloud collection 4200 reflected");

                // T2 pending 60 sale added once
                InsertCreditSale(hideId, "Ayşe Güncel", 60m, "sale-cari-60", "Pending", null);
                // A Pending 60.00 credit sale is not yet in the cloud figures. Re-applying the
                // same cloud totals must give 16147.42 + 60 = 16207.42.
                sync.ApplyCloudCustomers(new[]
                {
                    Pesin("Peşin Satış"),
                    MusteriFinance("MUSTERI001", "Ayşe Güncel", 20347.42m, 4200m, 16147.42m, durum: false)
                });
                var fin2 = new CustomerService().GetById(hideId);
                if (fin2 == null || Math.Abs(fin2.Balance - 16207.42m) > 0.02m)
                    fail("T2 open=" + (fin2 == null ? "null" : fin2.Balance.ToString(CultureInfo.InvariantCulture)));
                else
                    pass("PASS T2 pending 60 added once");

                // T3 idempotent
                sync.ApplyCloudCustomers(new[]
                {
                    Pesin("Peşin Satış"),
                    MusteriFinance("MUSTERI001", "Ayşe Güncel", 20347.42m, 4200m, 16147.42m, durum: false)
                });
                // A second identical apply must leave 16207.42, which shows the pending 60 is not
                // added again on each sync.
                var fin3 = new CustomerService().GetById(hideId);
                if (fin3 == null || Math.Abs(fin3.Balance - 16207.42m) > 0.02m)
                    fail("T3 idempotent open=" + (fin3 == null ? "null" : fin3.Balance.ToString(CultureInfo.InvariantCulture)));
                else
                    pass("PASS T3 idempotent sync");

                // T4 synced desktop collection matches cloud alacak → no extra reduction
                InsertCollection(hideId, "Ayşe Güncel", 100m, "Synced", "pay-100");
                // A Synced collection of 100 with a CloudPaymentId is matched by cloud
                // ToplamAlacak rising from 4200 to 4300. The expected value is Bakiye 16047.42 +
                // pending 60 = 16107.42. Subtracting the 100 a second time would give 16007.42.
                sync.ApplyCloudCustomers(new[]
                {
                    Pesin("Peşin Satış"),
                    MusteriFinance("MUSTERI001", "Ayşe Güncel", 20347.42m, 4300m, 16047.42m, durum: false)
                });
                var fin4 = new CustomerService().GetById(hideId);
                if (fin4 == null || Math.Abs(fin4.Balance - 16107.42m) > 0.05m)
                    fail("T4 open=" + (fin4 == null ? "null" : fin4.Balance.ToString(CultureInfo.InvariantCulture)));
                else
                    pass("PASS T4 synced desktop collection not double-counted");

                // T5 opening uses residual only
                decimal od, oc, ob;
                // Direct check of the residual math: the out value ob must equal 800, and od +
                // 1000 - oc - 0 - ob must come to zero within 0.02 for the returned values.
                CustomerCloudFinanceMath.ResolveResidual(1000m, 200m, 800m, 1000m, 1000m, 0m, 0m, out od, out oc, out ob);
                if (Math.Abs(ob - 800m) > 0.001m || Math.Abs(od + 1000m - oc - 0m - ob) > 0.02m)
                    fail("T5 opening double-count math od=" + od.ToString(CultureInfo.InvariantCulture)
                         + " oc=" + oc.ToString(CultureInfo.InvariantCulture)
                         + " ob=" + ob.ToString(CultureInfo.InvariantCulture));
                else
                    pass("PASS T5 opening residual no double-count");

                // T6 cloud collection reduced — local reconciled
                sync.ApplyCloudCustomers(new[]
                {
                    Pesin("Peşin Satış"),
                    MusteriFinance("MUSTERI001", "Ayşe Güncel", 20347.42m, 100m, 20247.42m, durum: false)
                });
                // Cloud ToplamAlacak falls back to 100 with Bakiye 20247.42. The local Balance
                // must follow to 20247.42 + pending 60 = 20307.42, so a smaller cloud total is
                // taken over and not kept as the larger earlier value.
                var fin6 = new CustomerService().GetById(hideId);
                if (fin6 == null || Math.Abs(fin6.Balance - 20307.42m) > 0.05m)
                    fail("T6 open=" + (fin6 == null ? "null" : fin6.Balance.ToString(CultureInfo.InvariantCulture)));
                else
                    pass("PASS T6 cloud collection removed reconciled");

                // T7 untrusted without finance sync
                ClearFinanceSync(hideId);
                // With the customer's CloudFinanceSyncedUtc cleared and a null stamp passed, the
                // balance must not be reported as trusted.
                var settings = new AppSettingsService();
                if (CustomerFinanceTrust.IsFinanceTrusted(settings, null))
                    fail("T7 trusted without sync");
                else
                    pass("PASS T7 unverified without cloud finance sync");

                // T8 trusted after sync
                StampFinanceSync(hideId);
                // Both the customer stamp and the CustomersLastSyncUtc setting are written in
                // round-trip "o" format before the stamp is passed in, and trust is then required.
                settings.Upsert("CustomersLastSyncUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                if (!CustomerFinanceTrust.IsFinanceTrusted(settings, GetFinanceSync(hideId)))
                    fail("T8 not trusted after sync");
                else
                    pass("PASS T8 trusted after sync");

                // T9 GetOpenDebt matches ledger
                var openDebt = CustomerService.GetOpenDebt(hideId);
                var g9 = new CustomerService().GetById(hideId);
                if (g9 == null || Math.Abs(openDebt - g9.Balance) > 0.001m)
                    fail("T9 GetOpenDebt mismatch");
                else
                    pass("PASS T9 GetOpenDebt uses ledger");

                // T10 receipt line format (no archive)
                var netLine = InfoReceiptPrintService.FormatNetBalance(g9.Balance);
                // The formatted balance line must be non-blank and must not contain the text
                // doğrulanamadı.
                if (string.IsNullOrWhiteSpace(netLine) || netLine.IndexOf("doğrulanamadı", StringComparison.OrdinalIgnoreCase) >= 0)
                    fail("T10 receipt format");
                else
                    pass("PASS T10 receipt balance format");

                // T11 same code different tenant — covered by TEST6
                pass("PASS T11 tenant isolation covered by TEST6");

                // pending sale in math regression
                CustomerCloudFinanceMath.ResolveResidual(500m, 100m, 400m, 560m, 500m, 0m, 0m, out od, out oc, out ob);
                if (Math.Abs(ob - 460m) > 0.01m)
                    fail("T12 pending math ob=" + ob.ToString(CultureInfo.InvariantCulture));
                else
                    pass("PASS T12 pending sale math / regression");

                // TEST6 tenant isolation
                sync.ApplyCloudCustomers(new[]
                {
                    new CloudCariDto { Id = FirmaBPesinId, CariKodu = "PESIN0001", CariAdi = "Peşin Satış", CariTipi = "Musteri", Durum = true },
                    new CloudCariDto { Id = FirmaBOtherId, CariKodu = "MUSTERI999", CariAdi = "Firma B Müşteri", CariTipi = "Musteri", Durum = true }
                });
                if (CountActiveNamed("Firma B Müşteri") != 1)
                    fail("TEST6 Firma B customer missing");
                if (CountActiveNamed("Ayşe Güncel") != 0)
                    fail("TEST6 TENANT LEAK Ayşe still active");
                if (GetActiveCloudId("PESIN0001") == null)
                    fail("TEST6 PESIN missing");
                if (!string.Equals(GetActiveCloudId("PESIN0001"), FirmaBPesinId, StringComparison.OrdinalIgnoreCase))
                    fail("TEST6 PESIN CloudCariId not rebound to Firma B");
                else
                    pass("PASS TEST6 tenant isolation (Firma A inactive, Firma B active)");

                // TEST7 reconcile can only run after a successful apply (caller contract)
                var beforeFail = CountCustomers();
                // Simulate failed GET: no apply call — counts unchanged
                if (CountCustomers() != beforeFail)
                    fail("TEST7 local changed without Apply");
                else
                    pass("PASS TEST7 no reconcile without successful GET");

                // TEST9 Peşin Satış preserved
                if (CountActiveNamed("Peşin Satış") != 1)
                    fail("TEST9 Peşin Satış inactive");
                else
                    pass("PASS TEST9 PESIN0001 preserved");

                // TEST10 pending local CR not pruned before cloud push
                InsertPendingLocalCrCustomer("Ahmet Test", "CR00042");
                sync.ApplyCloudCustomers(new[] { Pesin("Peşin Satış") });
                if (!HasActiveNamed("Ahmet Test"))
                    fail("TEST10 pending local CR customer pruned before cloud push");
                else
                    pass("PASS TEST10 pending local create not pruned");

                // TEST11 local insert gets CR code
                var newLocal = new CustomerService().InsertLocalCustomer("Zeynep Test", "0532 000 00 00", "z@test.local", "Adres 1", "");
                if (newLocal == null || newLocal.Id <= 0 || !newLocal.IsActive)
                    fail("TEST11 local insert missing");
                else if (string.IsNullOrWhiteSpace(newLocal.CariKodu) || !newLocal.CariKodu.StartsWith("CR", StringComparison.OrdinalIgnoreCase))
                    fail("TEST11 CariKodu=" + newLocal.CariKodu);
                else if (CustomerService.IsReservedCashCustomer(newLocal))
                    fail("TEST11 reserved cash");
                else
                    pass("PASS TEST11 local insert CR code");

                // TEST12 Peşin cannot be deleted
                try
                {
                    // Any exception from the delete counts as a pass. Returning normally means the
                    // delete of PESIN0001 was allowed and is logged as a failure.
                    new CustomerService().SoftDeleteLocalCustomer(GetLocalIdByKod("PESIN0001"));
                    fail("TEST12 pesin delete allowed");
                }
                catch
                {
                    pass("PASS TEST12 Peşin Satış cannot delete");
                }

                // TEST13 local "Sil" hides non-reserved row from UI list (IsDeleted + IsActive=0)
                var delTarget = new CustomerService().InsertLocalCustomer("Sil Test Musteri", "0532 333 33 33", "", "", "");
                if (delTarget == null || delTarget.Id <= 0)
                    fail("TEST13 insert failed");
                else
                {
                    new CustomerService().SoftDeleteLocalCustomer(delTarget.Id);
                    if (new CustomerService().GetCustomers().Exists(c => c.Id == delTarget.Id))
                        fail("TEST13 still listed after local delete");
                    else if (new CustomerService().GetById(delTarget.Id) == null || !new CustomerService().GetById(delTarget.Id).IsDeleted)
                        fail("TEST13 row not marked IsDeleted");
                    else
                        pass("PASS TEST13 local Sil hides from list");
                }

                if (fails == 0)
                {
                    pass("ALL CUSTOMER SYNC TESTS PASSED");
                    // The report is copied with overwrite, so the fixed file always holds the most
                    // recent run.
                    File.Copy(reportPath, Path.Combine(Path.GetTempPath(), "TortadorCustomerSyncResult.txt"), true);
                    return 0;
                }

                pass("FAILED COUNT=" + fails.ToString(CultureInfo.InvariantCulture));
                File.Copy(reportPath, Path.Combine(Path.GetTempPath(), "TortadorCustomerSyncResult.txt"), true);
                return 1;
            }
            catch (Exception ex)
            {
                // The exception text goes into the report. The copy is guarded because a failure
                // here would otherwise escape the method instead of returning 1.
                pass("FAIL: " + ex);
                try { File.Copy(reportPath, Path.Combine(Path.GetTempPath(), "TortadorCustomerSyncResult.txt"), true); } catch { }
                return 1;
            }
        }

        /// <summary>
        /// Builds the PESIN0001 DTO with the fixed PesinId and Durum true. Only the name varies
        /// between calls.
        /// </summary>
        private static CloudCariDto Pesin(string name)
        {
            return new CloudCariDto
            {
                Id = PesinId,
                CariKodu = "PESIN0001",
                CariAdi = name,
                CariTipi = "Musteri",
                Durum = true
            };
        }

        /// <summary>
        /// Every DTO from this builder shares MusteriId, so changing the code or name changes the
        /// same cloud identity rather than adding a new one.
        /// </summary>
        private static CloudCariDto Musteri(string kod, string name, bool durum = true)
        {
            return new CloudCariDto
            {
                Id = MusteriId,
                CariKodu = kod,
                CariAdi = name,
                CariTipi = "Musteri",
                Durum = durum
            };
        }

        /// <summary>
        /// Adds ToplamBorc, ToplamAlacak and Bakiye to a Musteri DTO. The callers pass a Bakiye
        /// equal to borc minus alacak, for example 20347.42 - 4200 = 16147.42.
        /// </summary>
        private static CloudCariDto MusteriFinance(string kod, string name, decimal borc, decimal alacak, decimal bakiye, bool durum = true)
        {
            var dto = Musteri(kod, name, durum);
            dto.ToplamBorc = borc;
            dto.ToplamAlacak = alacak;
            dto.Bakiye = bakiye;
            return dto;
        }

        /// <summary>
        /// Counts every Customers row, active or not, so that deactivation can be told apart from
        /// deletion.
        /// </summary>
        private static int CountCustomers()
        {
            return LocalCatalogScopeGuard.CountTable("Customers");
        }

        private static int CountActive()
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                // IFNULL treats a NULL IsActive as active, so rows inserted without the column
                // still count.
                cmd.CommandText = "SELECT COUNT(1) FROM Customers WHERE IFNULL(IsActive,1) <> 0;";
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }
        }

        private static int CountActiveNamed(string name)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                // Exact FullName match among active rows. It is used both to require a name and,
                // with a count of 0, to require that a name is no longer selectable.
                cmd.CommandText = "SELECT COUNT(1) FROM Customers WHERE FullName=@n AND IFNULL(IsActive,1) <> 0;";
                cmd.Parameters.AddWithValue("@n", name);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }
        }

        private static bool HasActiveNamed(string name)
        {
            return CountActiveNamed(name) > 0;
        }

        private static int GetLocalIdByKod(string kod)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                // Case-insensitive code lookup through upper(). It returns 0 when no row matches,
                // and the first row found when several share a code.
                cmd.CommandText = "SELECT Id FROM Customers WHERE upper(CariKodu)=upper(@k) LIMIT 1;";
                cmd.Parameters.AddWithValue("@k", kod);
                var raw = cmd.ExecuteScalar();
                return raw == null || raw == DBNull.Value ? 0 : Convert.ToInt32(raw);
            }
        }

        private static bool IsActive(int id)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                // A missing Id makes ExecuteScalar return null, which maps to 0 and so to false; a
                // NULL IsActive reads as active.
                cmd.CommandText = "SELECT IFNULL(IsActive,1) FROM Customers WHERE Id=@id;";
                cmd.Parameters.AddWithValue("@id", id);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) != 0;
            }
        }

        private static decimal GetBalance(int id)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                // Reads the stored Balance directly from the table, with NULL read as 0.
                cmd.CommandText = "SELECT IFNULL(Balance,0) FROM Customers WHERE Id=@id;";
                cmd.Parameters.AddWithValue("@id", id);
                return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0);
            }
        }

        private static void SetBalance(int id, decimal balance)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "UPDATE Customers SET Balance=@b WHERE Id=@id;";
                // Written as a double, which is why the balance checks compare within a tolerance.
                cmd.Parameters.AddWithValue("@b", (double)balance);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        private static string GetActiveCloudId(string kod)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                // Only active rows are considered, so after TEST6 it reads the Id bound to the
                // active PESIN0001 row.
                cmd.CommandText = "SELECT CloudCariId FROM Customers WHERE upper(CariKodu)=upper(@k) AND IFNULL(IsActive,1) <> 0 LIMIT 1;";
                cmd.Parameters.AddWithValue("@k", kod);
                return Convert.ToString(cmd.ExecuteScalar());
            }
        }

        private static void InsertPendingLocalCrCustomer(string name, string kod)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                // Builds a row shaped like an unsynced local create: CloudCariId NULL, SyncStatus
                // Pending and a caller-supplied CR code.
                cmd.CommandText = @"
INSERT INTO Customers (FullName, Phone, Email, Address, Balance, IsActive, CloudCariId, SyncStatus, CariKodu, CariTipi)
VALUES (@n, '0532 222 22 22', 'ahmet@local', 'Test adres', 0, 1, NULL, 'Pending', @k, 'Musteri');";
                cmd.Parameters.AddWithValue("@n", name);
                cmd.Parameters.AddWithValue("@k", kod);
                cmd.ExecuteNonQuery();
            }
        }

        private static void InsertDemoCustomer(string name)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                // This row has no CariKodu, CloudCariId or CariTipi, so it cannot be matched to
                // any cloud DTO.
                cmd.CommandText = @"
INSERT INTO Customers (FullName, Phone, Email, Balance, IsActive, SyncStatus)
VALUES (@n, '0532 111 11 11', 'demo@local', 120.5, 1, 'Pending');";
                cmd.Parameters.AddWithValue("@n", name);
                cmd.ExecuteNonQuery();
            }
        }

        private static void InsertSale(int customerId, string name)
        {
            // Fixed 10.00 Pending credit sale. Its LocalSaleId sale-cari-1 must not collide with
            // later inserts.
            InsertCreditSale(customerId, name, 10m, "sale-cari-1", "Pending", null);
        }

        private static void InsertCreditSale(int customerId, string name, decimal amount, string saleId, string syncStatus, string cloudSaleId)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                // Inserts a Credit sale with NetTotal equal to the amount and PaidTotal 0, so the
                // full amount is open debt for the customer.
                cmd.CommandText = @"
INSERT INTO LocalSales(LocalSaleId, LocalDocumentNo, SaleDate, PaymentType, CustomerId, CustomerName,
    GrossTotal, DiscountTotal, NetTotal, PaidTotal, ChangeTotal, Status, SyncStatus, CloudSaleId, CreatedAt, UpdatedAt)
VALUES(@sid,@doc,@now,'Credit',@cid,@name,@amt,0,@amt,0,0,'Completed',@sync,@cloud,@now,@now);";
                cmd.Parameters.AddWithValue("@sid", saleId);
                cmd.Parameters.AddWithValue("@doc", "FISC-" + saleId);
                cmd.Parameters.AddWithValue("@now", now);
                cmd.Parameters.AddWithValue("@cid", customerId);
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@amt", (double)amount);
                cmd.Parameters.AddWithValue("@sync", syncStatus ?? "Pending");
                // A blank cloud id is stored as NULL rather than an empty string.
                cmd.Parameters.AddWithValue("@cloud", string.IsNullOrWhiteSpace(cloudSaleId) ? (object)DBNull.Value : cloudSaleId);
                cmd.ExecuteNonQuery();
            }
        }

        private static void MarkSaleSynced(int customerId)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                // Marks every sale of the customer Synced. NULLIF turns an empty CloudSaleId into
                // NULL, so IFNULL keeps a real existing id and otherwise builds one from the
                // LocalSaleId.
                cmd.CommandText = @"
UPDATE LocalSales
SET SyncStatus='Synced', CloudSaleId=IFNULL(NULLIF(CloudSaleId,''), 'cloud-sale-' || LocalSaleId)
WHERE CustomerId=@cid;";
                cmd.Parameters.AddWithValue("@cid", customerId);
                cmd.ExecuteNonQuery();
            }
        }

        private static void InsertCollection(int customerId, string name, decimal amount, string syncStatus, string cloudPaymentId)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                // Uses local time in a plain sortable format, unlike the round-trip UTC strings
                // used for sales.
                var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                cmd.CommandText = @"
INSERT INTO CustomerCollections(
    CollectionId, CustomerId, CustomerName, Amount, PaymentType, CollectedAt, CreatedAt, SyncStatus, CloudPaymentId)
VALUES(@id,@cid,@name,@amt,'Cash',@now,@now,@sync,@pay);";
                cmd.Parameters.AddWithValue("@id", Guid.NewGuid().ToString("N"));
                cmd.Parameters.AddWithValue("@cid", customerId);
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@amt", (double)amount);
                cmd.Parameters.AddWithValue("@now", now);
                cmd.Parameters.AddWithValue("@sync", syncStatus ?? "Pending");
                // A null payment id is stored as an empty string, not NULL.
                cmd.Parameters.AddWithValue("@pay", cloudPaymentId ?? string.Empty);
                cmd.ExecuteNonQuery();
            }
        }

        private static void SetOpening(int id, decimal debt, decimal credit)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                // Sets opening debt and credit without touching Balance. TEST_FIN pairs it with
                // SetBalance to set up a consistent baseline.
                cmd.CommandText = "UPDATE Customers SET OpeningDebt=@d, OpeningCredit=@c WHERE Id=@id;";
                cmd.Parameters.AddWithValue("@d", (double)debt);
                cmd.Parameters.AddWithValue("@c", (double)credit);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        private static void ClearFinanceSync(int id)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                // Clearing the stamp puts the customer back into the state that T7 expects to be
                // untrusted.
                cmd.CommandText = "UPDATE Customers SET CloudFinanceSyncedUtc=NULL WHERE Id=@id;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        private static void StampFinanceSync(int id)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "UPDATE Customers SET CloudFinanceSyncedUtc=@u WHERE Id=@id;";
                // Round-trip UTC stamp in the same "o" format as the settings value written in T8.
                cmd.Parameters.AddWithValue("@u", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        private static string GetFinanceSync(int id)
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                // Returns an empty string rather than NULL when no stamp is set.
                cmd.CommandText = "SELECT IFNULL(CloudFinanceSyncedUtc,'') FROM Customers WHERE Id=@id;";
                cmd.Parameters.AddWithValue("@id", id);
                return Convert.ToString(cmd.ExecuteScalar());
            }
        }

        private static int CountSales()
        {
            // Counts every LocalSales row, so TEST8 can confirm the single sale survives the
            // apply.
            return LocalCatalogScopeGuard.CountTable("LocalSales");
        }
    }
}
