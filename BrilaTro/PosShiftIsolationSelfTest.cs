/*
 * Runs a self test of shift isolation against a fresh local SQLite database built in a unique temp
 * folder, and returns an exit code. Run points the database context at that file, creates the
 * schemas, then calls each test in a fixed order. The tests share that one database, the static
 * fail counter and the report path. Each test closes the shifts it opens, because a later test
 * expects a second OpenShift to be rejected while one is open. Test rows go straight into the
 * sales, payment and line tables by SQL, or through the cancellation service, and are read back
 * through the shift and report services.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro
{
    /// <summary>
    /// Static test harness; all state lives in the two static fields below, so the tests are not
    /// independent and must run in Run's order.
    /// </summary>
    internal static class PosShiftIsolationSelfTest
    {
        /// <summary>
        /// Incremented only by Check on a failed condition; Run turns a non-zero value into exit
        /// code 1.
        /// </summary>
        private static int _fails;
        /// <summary>
        /// Set by Run before any test logs; Log and CopyReport both read it.
        /// </summary>
        private static string _reportPath;

        /// <summary>
        /// Returns 0 when every check passed, and 1 when any check failed or a test threw.
        /// </summary>
        public static int Run()
        {
            // Registers the native SQLite provider before the first connection is opened.
            SQLitePCL.Batteries_V2.Init();
            // The "N" GUID format is 32 hex digits with no hyphens, so each run gets its own
            // folder and starts from an empty database with no rows from earlier runs.
            var workDirectory = Path.Combine(Path.GetTempPath(), "TortadorShiftIso_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workDirectory);
            _reportPath = Path.Combine(workDirectory, "result.txt");
            // Must come before Initialize and the EnsureSchema calls, so that they create their
            // tables in this temporary file.
            LocalDbContext.ConfigureDatabasePath(Path.Combine(workDirectory, "OblaLiaLocal.db"));
            LocalDbInitializer.Initialize();
            // Shift and cancellation tables are created explicitly, after the base local schema.
            PosShiftService.EnsureSchema();
            CancelledSaleLocalService.EnsureSchema();

            try
            {
                // The order below matters: each test assumes that no shift is left open by the one
                // before, and TestRequireOpenShiftRejectsClosedAndMissing begins by asserting that
                // none is open.
                CheckSchemaHasNoTenantOrKasaOnSales();
                TestConsecutiveShiftsNoLeak();
                TestOvernightShift();
                TestCancelledDoesNotLeakByDate();
                TestDoubleClose();
                TestPdfFileName();
                TestPaymentBreakdown();
                TestSingleOpenShift();
                TestListDisplayFields();
                TestRequireOpenShiftRejectsClosedAndMissing();
                // Runs last because it switches the shift-mode setting on and then sets it back to
                // false.
                TestAutomaticAndMandatoryShiftManagement();

                if (_fails == 0)
                {
                    Log("ALL SHIFT ISOLATION TESTS PASSED");
                    CopyReport();
                    return 0;
                }

                Log("SHIFT ISOLATION FAILS=" + _fails.ToString(CultureInfo.InvariantCulture));
                CopyReport();
                return 1;
            }
            catch (Exception ex)
            {
                // An exception from any test skips all remaining tests; it is logged and forces
                // exit code 1 even though _fails is not incremented.
                Log("FAIL exception: " + ex);
                CopyReport();
                return 1;
            }
        }

        /// <summary>
        /// Copies the per-run report to a fixed file name in the temp folder, overwriting any
        /// earlier copy, so results can be found without knowing the GUID folder. Errors are
        /// swallowed so that reporting never changes the exit code.
        /// </summary>
        private static void CopyReport()
        {
            try
            {
                File.Copy(_reportPath, Path.Combine(Path.GetTempPath(), "TortadorShiftIsolationResult.txt"), true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes to the report file and to the console in separate try blocks, so a failure in one
        /// sink does not stop the other and never fails a test.
        /// </summary>
        private static void Log(string line)
        {
            try
            {
                SafeFileLogger.AppendText(_reportPath, line + Environment.NewLine, null);
            }
            catch
            {
            }

            try
            {
                Console.WriteLine(line);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs the detail text on a pass as well as on a failure, so the report shows the observed
        /// values either way.
        /// </summary>
        private static void Check(string name, bool ok, string detail)
        {
            if (ok)
            {
                Log("PASS " + name + " " + detail);
                return;
            }

            _fails++;
            Log("FAIL " + name + " " + detail);
        }

        /// <summary>
        /// Asserts the schema shape the isolation relies on: sales carry no tenant columns, shifts
        /// carry no register column, and sales are tied to a shift through LocalSales.ShiftId.
        /// </summary>
        private static void CheckSchemaHasNoTenantOrKasaOnSales()
        {
            using (var connection = LocalDbContext.CreateOpenConnection(null))
            {
                Check("schema-sales-no-tenant", !ColumnExists(connection, "LocalSales", "TenantId") && !ColumnExists(connection, "LocalSales", "FirmaId"), "LocalSales tenant kolonları yok; izolasyon yerel DB + tenant reset.");
                Check("schema-shifts-no-kasa", !ColumnExists(connection, "PosShifts", "CashRegisterId"), "PosShifts.CashRegisterId yok; bir yerel DB'de tek açık vardiya.");
                Check("schema-sales-shiftid", ColumnExists(connection, "LocalSales", "ShiftId"), "LocalSales.ShiftId var.");
            }
        }

        private static bool ColumnExists(SqliteConnection connection, string table, string column)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM pragma_table_info(@t) WHERE name = @n;";
                command.Parameters.AddWithValue("@t", table);
                command.Parameters.AddWithValue("@n", column);
                return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
            }
        }

        /// <summary>
        /// Trace: shift A gets one 100 cash sale and is closed; shift B gets a 50 cash sale and a
        /// 25 card sale. Expected for B is count 2, cash 50, card 25, net 75, while A keeps count 1
        /// and cash 100. If A's sale leaked into B, B would show count 3 and net 175.
        /// </summary>
        private static void TestConsecutiveShiftsNoLeak()
        {
            var shiftA = PosShiftService.OpenShift("KasiyerA", 0m);
            InsertCompletedSale(shiftA.Id, "2026-09-19 10:30:00", "Cash", 100m, "A-1");
            PosShiftService.CloseShift(shiftA.Id, "KasiyerA");

            var shiftB = PosShiftService.OpenShift("KasiyerB", 0m);
            InsertCompletedSale(shiftB.Id, "2026-09-19 12:30:00", "Cash", 50m, "B-1");
            InsertCompletedSale(shiftB.Id, "2026-09-19 13:00:00", "Card", 25m, "B-2");

            var summaryA = PosShiftService.GetShiftSummary(shiftA.Id);
            var summaryB = PosShiftService.GetShiftSummary(shiftB.Id);
            Check("leak-sale-count-B", summaryB.SaleCount == 2, "B satış adedi=" + summaryB.SaleCount);
            Check("leak-cash-B", summaryB.CashTotal == 50m, "B nakit=" + summaryB.CashTotal);
            Check("leak-card-B", summaryB.CardTotal == 25m, "B kart=" + summaryB.CardTotal);
            Check("leak-A-untouched", summaryA.SaleCount == 1 && summaryA.CashTotal == 100m, "A nakit=" + summaryA.CashTotal);
            Check("leak-B-excludes-A-net", summaryB.NetTotal == 75m, "B net=" + summaryB.NetTotal);

            // Runs the same check through the report layer: the cash section for B's report range
            // is summed over the nk_tut column and must come to 50, B's cash sale alone.
            var cashSectionTotal = SumColumn(
                PosReportDataService.GetCashSection(
                    PosShiftService.GetReportRangeForShift(PosShiftService.GetShift(shiftB.Id)),
                    "Cash",
                    "nk_tut",
                    "(Nakit)"),
                "nk_tut");
            Check("leak-cash-section-B", Math.Abs(cashSectionTotal - 50d) < 0.001, "nakit bölümü=" + cashSectionTotal);
            // B is closed only after the report check, because the range is built from B while it
            // is still open.
            PosShiftService.CloseShift(shiftB.Id, "KasiyerB");
        }

        /// <summary>
        /// Sales are stamped on both sides of midnight: 40 cash before, 60 card after. Both must
        /// count in one shift (count 2, net 100), which a calendar-day filter would split.
        /// </summary>
        private static void TestOvernightShift()
        {
            var shift = PosShiftService.OpenShift("Gece", 0m);
            InsertCompletedSale(shift.Id, "2026-09-18 23:15:00", "Cash", 40m, "N-1");
            InsertCompletedSale(shift.Id, "2026-09-19 01:40:00", "Card", 60m, "N-2");

            var summary = PosShiftService.GetShiftSummary(shift.Id);
            Check("overnight-count", summary.SaleCount == 2, "adet=" + summary.SaleCount);
            Check("overnight-totals", summary.CashTotal == 40m && summary.CardTotal == 60m && summary.NetTotal == 100m, "nakit=" + summary.CashTotal + " kart=" + summary.CardTotal);

            var range = PosShiftService.GetReportRangeForShift(shift);
            // The report range for the shift must carry its ShiftId, so reports filter by shift
            // rather than by time window.
            Check("overnight-filter-is-shiftid", range.ShiftId == shift.Id, "ShiftId=" + range.ShiftId);
            PosShiftService.CloseShift(shift.Id, "Gece");
        }

        /// <summary>
        /// Cancellations must be selected by ShiftId, not by date. A's cancel and a cancel with a
        /// null ShiftId share B's calendar day, but only B's own cancel may appear in B's report.
        /// </summary>
        private static void TestCancelledDoesNotLeakByDate()
        {
            var shiftA = PosShiftService.OpenShift("IptalA", 0m);
            InsertCancel(shiftA.Id, "2026-09-19 11:00:00", "Ürün A", 10m);
            PosShiftService.CloseShift(shiftA.Id, "IptalA");

            var shiftB = PosShiftService.OpenShift("IptalB", 0m);
            // A null ShiftId stands for a cancellation that belongs to no shift; it must not be
            // picked up by B's date range.
            InsertCancel(null, "2026-09-19 12:30:00", "Eski NULL iptal", 99m);
            InsertCancel(shiftB.Id, "2026-09-19 13:10:00", "Ürün B", 5m);

            var cancelledSales = PosReportDataService.GetCancelledSales(PosShiftService.GetReportRangeForShift(shiftB), "IptalB");
            var rowNames = "";
            var shiftBCount = 0;
            // Each returned row is matched on its adi column. A row from A or from the null-shift
            // cancel logs its own FAIL, so one leak can add several failures.
            foreach (DataRow row in cancelledSales.Rows)
            {
                var name = Convert.ToString(row["adi"]) ?? "";
                rowNames = rowNames + name + ";";
                if (name.IndexOf("Ürün B", StringComparison.Ordinal) >= 0)
                {
                    shiftBCount++;
                }

                if (name.IndexOf("Ürün A", StringComparison.Ordinal) >= 0 || name.IndexOf("NULL iptal", StringComparison.Ordinal) >= 0)
                {
                    Check("cancel-leak-row", false, "sızan satır=" + name);
                }
            }

            // Exactly one B row is expected; none or two would both fail.
            Check("cancel-only-B", shiftBCount == 1, "satırlar=" + rowNames);
            PosShiftService.CloseShift(shiftB.Id, "IptalB");
        }

        /// <summary>
        /// A second close of the same shift must throw InvalidOperationException. Any other
        /// exception type is not caught here and ends the whole run through Run's catch.
        /// </summary>
        private static void TestDoubleClose()
        {
            var shift = PosShiftService.OpenShift("Cift", 0m);
            PosShiftService.CloseShift(shift.Id, "Cift");

            var secondCloseRejected = false;
            try
            {
                PosShiftService.CloseShift(shift.Id, "Cift");
            }
            catch (InvalidOperationException)
            {
                secondCloseRejected = true;
            }

            // Re-reads the shift from the database to confirm that the rejected second close left
            // its status as Closed.
            var reloaded = PosShiftService.GetShift(shift.Id);
            Check("double-close-blocked", secondCloseRejected, "ikinci kapatma reddedildi");
            Check("double-close-status", string.Equals(reloaded.Status, "Closed", StringComparison.OrdinalIgnoreCase), "status=" + reloaded.Status);
        }

        /// <summary>
        /// Checks the mapping from report kind to file prefix, and the name pattern
        /// prefix_ddMMyyyy_HHmm. The seconds flag appends _ss, so the 10:30:35 report time gives a
        /// name ending in 1030 or in 1030_35.
        /// </summary>
        private static void TestPdfFileName()
        {
            var reportTime = new DateTime(2026, 9, 19, 10, 30, 35);
            Check("pdf-type-gunsonu", GunSonuArchiveService.GetArchiveReportType(PosReportKind.DayEnd) == "GunSonu", "GunSonu");
            Check("pdf-type-z", GunSonuArchiveService.GetArchiveReportType(PosReportKind.ZReport) == "ZRaporu", "ZRaporu");
            Check("pdf-type-vardiya", GunSonuArchiveService.GetArchiveReportType(PosReportKind.ShiftClose) == "Vardiya", "Vardiya");
            Check("pdf-name-gunsonu", GunSonuArchiveService.BuildReportFileName("GunSonu", reportTime, false) == "GunSonu_19092026_1030", GunSonuArchiveService.BuildReportFileName("GunSonu", reportTime, false));
            Check("pdf-name-z", GunSonuArchiveService.BuildReportFileName("ZRaporu", reportTime, false) == "ZRaporu_19092026_1030", GunSonuArchiveService.BuildReportFileName("ZRaporu", reportTime, false));
            Check("pdf-name-vardiya", GunSonuArchiveService.BuildReportFileName("Vardiya", reportTime, false) == "Vardiya_19092026_1030", GunSonuArchiveService.BuildReportFileName("Vardiya", reportTime, false));

            var baseName = GunSonuArchiveService.BuildShiftCloseBaseName(reportTime, false);
            var baseNameWithSeconds = GunSonuArchiveService.BuildShiftCloseBaseName(reportTime, true);
            Check("pdf-name", baseName == "Vardiya_19092026_1030", baseName);
            Check("pdf-name-seconds", baseNameWithSeconds == "Vardiya_19092026_1030_35", baseNameWithSeconds);

            // Uses a separate temp folder so the collision test writes no files next to the test
            // database; the finally block deletes it and ignores errors.
            var pdfDirectory = Path.Combine(Path.GetTempPath(), "OblaLia-pdf-name-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pdfDirectory);
            try
            {
                // Pre-creating the minute-level file forces ResolveUniquePdfPath to fall back to
                // the seconds-suffixed name instead of reusing the existing one.
                File.WriteAllText(Path.Combine(pdfDirectory, "ZRaporu_19092026_1030.pdf"), "keep");
                var uniquePath = GunSonuArchiveService.ResolveUniquePdfPath(pdfDirectory, "ZRaporu", reportTime);
                Check("pdf-collision-seconds", Path.GetFileName(uniquePath) == "ZRaporu_19092026_1030_35.pdf", Path.GetFileName(uniquePath));
                // The existing minute-level file must still be present, so the resolver chose a
                // new name and did not replace it.
                Check("pdf-no-overwrite", File.Exists(Path.Combine(pdfDirectory, "ZRaporu_19092026_1030.pdf")), "ilk dosya duruyor");
            }
            finally
            {
                try
                {
                    Directory.Delete(pdfDirectory, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Trace: cash is 10 plus the partial sale's 7, giving 17; card is 20 plus 3, giving 23;
        /// credit is 30. The count is 4, so the split sale counts once even though it has two
        /// payment rows.
        /// </summary>
        private static void TestPaymentBreakdown()
        {
            var shift = PosShiftService.OpenShift("Odeme", 0m);
            InsertCompletedSale(shift.Id, "2026-09-19 14:00:00", "Cash", 10m, "P-1");
            InsertCompletedSale(shift.Id, "2026-09-19 14:01:00", "Card", 20m, "P-2");
            InsertCompletedSale(shift.Id, "2026-09-19 14:02:00", "Credit", 30m, "P-3");
            InsertPartialSale(shift.Id, "2026-09-19 14:03:00", 7m, 3m, "P-4");

            var summary = PosShiftService.GetShiftSummary(shift.Id);
            Check("pay-cash", summary.CashTotal == 17m, "nakit=" + summary.CashTotal);
            Check("pay-card", summary.CardTotal == 23m, "kart=" + summary.CardTotal);
            Check("pay-credit", summary.CreditTotal == 30m, "veresiye=" + summary.CreditTotal);
            Check("pay-count", summary.SaleCount == 4, "adet=" + summary.SaleCount);
            PosShiftService.CloseShift(shift.Id, "Odeme");
        }

        /// <summary>
        /// With a shift open, a second OpenShift must throw an InvalidOperationException whose
        /// message contains the open-shift phrase. A throw with different text leaves the flag
        /// false and the check fails.
        /// </summary>
        private static void TestSingleOpenShift()
        {
            var shift = PosShiftService.OpenShift("Tek", 0m);

            var secondOpenRejected = false;
            try
            {
                PosShiftService.OpenShift("Tek2", 0m);
            }
            catch (InvalidOperationException ex)
            {
                secondOpenRejected = ex.Message.IndexOf("açık bir vardiya", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            // EnsureOpenShiftForSale must return the existing open shift with created false,
            // rather than opening another.
            var ensured = PosShiftService.EnsureOpenShiftForSale("Tek", out var created);
            Check("single-open-insert", secondOpenRejected, "ikinci OpenShift reddedildi");
            Check("single-open-ensure", ensured != null && ensured.Id == shift.Id && !created, "Ensure mevcut vardiyayı kullandı");
            PosShiftService.CloseShift(shift.Id, "Tek");
        }

        /// <summary>
        /// The first check relies on the two previous tests having closed their shifts, so that no
        /// open shift exists yet.
        /// </summary>
        private static void TestRequireOpenShiftRejectsClosedAndMissing()
        {
            Check("require-none", !PosShiftService.TryGetRequiredOpenShift(out var noShift) && noShift == null, "açık yok");

            var shift = PosShiftService.OpenShift("Require", 0m);
            // An open shift must come back with a positive Id, status Open and no ClosedAt value.
            Check(
                "require-open",
                PosShiftService.TryGetRequiredOpenShift(out var openShift)
                    && openShift != null
                    && openShift.Id == shift.Id
                    && openShift.Id > 0L
                    && string.Equals(openShift.Status, "Open", StringComparison.OrdinalIgnoreCase)
                    && !openShift.ClosedAt.HasValue,
                openShift == null ? "yok" : openShift.Id.ToString(CultureInfo.InvariantCulture));
            PosShiftService.CloseShift(shift.Id, "Require");

            // After the close, no shift may be returned; closedShift is only used for the detail
            // text.
            Check("require-after-close", !PosShiftService.TryGetRequiredOpenShift(out var closedShift), closedShift == null ? "null" : closedShift.Id.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Shift list display rules: the newest shift comes first among up to 20 rows. An open
        /// shift shows "-" for its closing date and time and AÇIK as its status; after closing, the
        /// status text changes and both closing fields are filled.
        /// </summary>
        private static void TestListDisplayFields()
        {
            var open = PosShiftService.OpenShift("Liste", 0m);
            List<PosShiftListRow> rows = PosShiftService.ListShifts(20);
            Check("list-newest-first", rows.Count > 0 && rows[0].Id == open.Id, "en yeni üstte id=" + (rows.Count > 0 ? rows[0].Id.ToString() : "-"));

            // The row is found by Id rather than by position, so the field checks hold even if the
            // ordering check fails.
            var row = rows.Find(r => r.Id == open.Id);
            Check(
                "list-fields",
                row != null
                    && !string.IsNullOrEmpty(row.ShiftCode)
                    && !string.IsNullOrEmpty(row.OpenedDateDisplay)
                    && !string.IsNullOrEmpty(row.OpenedTimeDisplay)
                    && row.ClosedTimeDisplay == "-"
                    && row.ClosedDateDisplay == "-"
                    && row.StatusDisplay == "AÇIK"
                    && !string.IsNullOrEmpty(row.OpenedBy),
                row == null ? "satır yok" : row.ShiftCode + " " + row.StatusDisplay + " kapanış=" + row.ClosedTimeDisplay);

            PosShiftService.CloseShift(open.Id, "Liste");
            // The list is fetched again because rows read before the close still hold the
            // open-state display values.
            rows = PosShiftService.ListShifts(20);
            row = rows.Find(r => r.Id == open.Id);
            Check("list-closed-time", row != null && row.StatusDisplay == "Kapalı" && row.ClosedTimeDisplay != "-" && row.ClosedDateDisplay != "-", row == null ? "yok" : row.StatusDisplay + " " + row.ClosedTimeDisplay);
        }

        /// <summary>
        /// Writes a sale header directly, with PaidTotal equal to net, no change given, gross equal
        /// to net and status Completed. The sale date is reused for CreatedAt and UpdatedAt, and
        /// the sale is tied to the given shift.
        /// </summary>
        private static void InsertCompletedSale(long shiftId, string saleDate, string paymentType, decimal net, string doc)
        {
            var localSaleId = Guid.NewGuid().ToString("N");
            using (var connection = LocalDbContext.CreateOpenConnection(null))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
INSERT INTO LocalSales
(LocalSaleId, LocalDocumentNo, SaleDate, PaymentType, NetTotal, PaidTotal, ChangeTotal, Status, SyncStatus, ShiftId, CreatedAt, UpdatedAt, GrossTotal, DiscountTotal)
VALUES
(@Id, @Doc, @SaleDate, @Pay, @Net, @Net, 0, 'Completed', 'Pending', @ShiftId, @SaleDate, @SaleDate, @Net, 0);";
                command.Parameters.AddWithValue("@Id", localSaleId);
                command.Parameters.AddWithValue("@Doc", "DOC-" + doc);
                command.Parameters.AddWithValue("@SaleDate", saleDate);
                command.Parameters.AddWithValue("@Pay", paymentType);
                // Amounts are bound as double, so SQLite stores a REAL; Microsoft.Data.Sqlite
                // would otherwise bind a decimal as text.
                command.Parameters.AddWithValue("@Net", (double)net);
                command.Parameters.AddWithValue("@ShiftId", shiftId);
                command.ExecuteNonQuery();
            }

            // Each completed sale gets one payment row of the same type and amount, plus one line
            // row. Each insert opens its own connection, with no shared transaction.
            InsertPayment(localSaleId, paymentType, net, saleDate);
            InsertLine(localSaleId, net, saleDate);
        }

        /// <summary>
        /// Writes a split-payment sale: the header has type Partial and net equal to cash plus card
        /// (7 + 3 = 10 in the payment test), while the two payment rows carry the per-type amounts.
        /// </summary>
        private static void InsertPartialSale(long shiftId, string saleDate, decimal cash, decimal card, string doc)
        {
            var localSaleId = Guid.NewGuid().ToString("N");
            var total = cash + card;
            using (var connection = LocalDbContext.CreateOpenConnection(null))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
INSERT INTO LocalSales
(LocalSaleId, LocalDocumentNo, SaleDate, PaymentType, NetTotal, PaidTotal, ChangeTotal, Status, SyncStatus, ShiftId, CreatedAt, UpdatedAt, GrossTotal, DiscountTotal)
VALUES
(@Id, @Doc, @SaleDate, 'Partial', @Net, @Net, 0, 'Completed', 'Pending', @ShiftId, @SaleDate, @SaleDate, @Net, 0);";
                command.Parameters.AddWithValue("@Id", localSaleId);
                command.Parameters.AddWithValue("@Doc", "DOC-" + doc);
                command.Parameters.AddWithValue("@SaleDate", saleDate);
                command.Parameters.AddWithValue("@Net", (double)total);
                command.Parameters.AddWithValue("@ShiftId", shiftId);
                command.ExecuteNonQuery();
            }

            InsertPayment(localSaleId, "Cash", cash, saleDate);
            InsertPayment(localSaleId, "Card", card, saleDate);
            InsertLine(localSaleId, total, saleDate);
        }

        /// <summary>
        /// Adds one payment row for the sale; summary totals per payment type are expected to come
        /// from these rows for split sales.
        /// </summary>
        private static void InsertPayment(string localSaleId, string type, decimal amount, string at)
        {
            using (var connection = LocalDbContext.CreateOpenConnection(null))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
INSERT INTO LocalSalePayments (LocalSaleId, PaymentType, Amount, CreatedAt)
VALUES (@Id, @Type, @Amt, @At);";
                command.Parameters.AddWithValue("@Id", localSaleId);
                command.Parameters.AddWithValue("@Type", type);
                command.Parameters.AddWithValue("@Amt", (double)amount);
                command.Parameters.AddWithValue("@At", at);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds a single line: quantity 1, unit price and line total equal to the sale total, VAT
        /// rate 20, line id '1'.
        /// </summary>
        private static void InsertLine(string localSaleId, decimal total, string at)
        {
            using (var connection = LocalDbContext.CreateOpenConnection(null))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
INSERT INTO LocalSaleLines
(LocalSaleId, LocalLineId, ProductName, Quantity, UnitPrice, Discount, LineTotal, VatRate, CreatedAt)
VALUES
(@Id, '1', 'Test', 1, @Total, 0, @Total, 20, @At);";
                command.Parameters.AddWithValue("@Id", localSaleId);
                command.Parameters.AddWithValue("@Total", (double)total);
                command.Parameters.AddWithValue("@At", at);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Records a cancellation through the service rather than by raw SQL. A fresh idempotency
        /// key on every call keeps repeated test cancels from being treated as duplicates.
        /// </summary>
        private static void InsertCancel(long? shiftId, string at, string name, decimal total)
        {
            var header = new CancelledSaleLocalService.CancelledSaleHeaderInput
            {
                IdempotencyKey = Guid.NewGuid().ToString("N"),
                CancelledAt = DateTime.Parse(at, CultureInfo.InvariantCulture),
                BasketNo = 1,
                CashierName = "test",
                NetTotal = total,
                GrossTotal = total,
                ShiftId = shiftId,
                Reason = "Sepet temizlendi",
                Source = "Hızlı Satış",
                Lines = new List<CancelledSaleLocalService.CancelledSaleLineInput>
                {
                    new CancelledSaleLocalService.CancelledSaleLineInput
                    {
                        // The product name is what TestCancelledDoesNotLeakByDate later matches in
                        // the adi column.
                        ProductName = name,
                        Quantity = 1m,
                        UnitPrice = total,
                        LineTotal = total
                    }
                }
            };

            // A failed write throws, which aborts the remaining tests through Run's catch rather
            // than counting as one failed check.
            if (!CancelledSaleLocalService.TryPersistCartClearCancellation(header, out var error))
            {
                throw new InvalidOperationException("İptal kaydı yazılamadı: " + error);
            }
        }

        /// <summary>
        /// Sums a column across all rows, skipping DBNull values; an empty table gives 0.
        /// </summary>
        private static double SumColumn(DataTable table, string column)
        {
            var sum = 0d;
            foreach (DataRow row in table.Rows)
            {
                if (row[column] != DBNull.Value)
                {
                    sum += Convert.ToDouble(row[column]);
                }
            }

            return sum;
        }

        /// <summary>
        /// Turns the shift-mode setting on, then closes any shift left open, so that the first
        /// EnsureOpenShiftForSale call has to create a new one.
        /// </summary>
        private static void TestAutomaticAndMandatoryShiftManagement()
        {
            var settings = new AppSettingsService();
            settings.Upsert("PosShiftModeEnabled", "true");
            Check("auto-shift-setting-enabled", PosShiftService.IsShiftModeEnabled(), "Vardiyalı çalışma ayarı aktif");

            var existingOpen = PosShiftService.GetOpenShift();
            if (existingOpen != null)
            {
                PosShiftService.CloseShift(existingOpen.Id, "Cleanup");
            }

            var autoShift = PosShiftService.EnsureOpenShiftForSale("KasiyerOto", out var autoCreated);
            Check("auto-open-on-sale", autoShift != null && autoCreated && autoShift.Status == "Open", "Açık vardiya yokken EnsureOpenShiftForSale yeni vardiya açtı: " + (autoShift != null ? autoShift.ShiftCode : "null"));

            var sameShift = PosShiftService.EnsureOpenShiftForSale("KasiyerOto", out var sameCreated);
            // The second call must reuse the shift from the first call and report created false.
            Check("auto-open-no-duplicate", sameShift != null && !sameCreated && sameShift.Id == autoShift.Id, "Açık vardiya varken mükerrer açılmadı, mevcut kullanıldı");

            InsertCompletedSale(autoShift.Id, "2026-10-23 12:30:00", "Cash", 150m, "O-1");
            // Trace: the auto shift has one 150 cash sale. The close-and-reopen result must hold
            // the closed shift with its closer and close time, a summary with cash 150, and a new
            // open shift with a different Id.
            PosShiftCloseAndReopenResult result = PosShiftService.CloseAndAutoReopenShift(autoShift.Id, "KasiyerKapatan");
            Check("auto-reopen-closed-ok", result.ClosedShift != null && result.ClosedShift.Status == "Closed" && result.ClosedShift.ClosedAt.HasValue, "Eski vardiya başarıyla kapatıldı: " + (result.ClosedShift != null ? result.ClosedShift.ShiftCode : "null"));
            Check("auto-reopen-closed-by", result.ClosedShift != null && result.ClosedShift.ClosedBy == "KasiyerKapatan", "Kapatan kasiyer doğru kaydedildi");
            Check("auto-reopen-summary", result.Summary != null && result.Summary.CashTotal == 150m, "Kapatılan vardiyanın satış toplamı korundu: " + (result.Summary != null ? result.Summary.CashTotal.ToString() : "null"));
            Check("auto-reopen-new-opened", result.NewShift != null && result.NewShift.Status == "Open" && result.NewShift.Id != autoShift.Id, "Yeni vardiya otomatik olarak açıldı: " + (result.NewShift != null ? result.NewShift.ShiftCode : "null"));

            var activeShift = PosShiftService.GetOpenShift();
            // The service's current open shift must be the new one, not the one just closed.
            Check("auto-reopen-active-is-new", activeShift != null && activeShift.Id == result.NewShift.Id, "Sistemdeki güncel aktif vardiya yeni açılan vardiya");

            InsertCompletedSale(result.NewShift.Id, "2026-10-23 12:45:00", "Cash", 80m, "O-2");
            var oldSummary = PosShiftService.GetShiftSummary(autoShift.Id);
            var newSummary = PosShiftService.GetShiftSummary(result.NewShift.Id);
            // An 80 sale on the new shift must not change the old one: old count 1 and net 150,
            // new count 1 and net 80.
            Check("auto-reopen-isolation", oldSummary.SaleCount == 1 && oldSummary.NetTotal == 150m && newSummary.SaleCount == 1 && newSummary.NetTotal == 80m, "Eski ve yeni vardiya satışları birbirine sızmadı (izolasyon korundu)");

            PosShiftService.CloseShift(result.NewShift.Id, "Cleanup");
            // Sets shift mode back to false after closing the last open shift, and checks that the
            // service reads it as disabled.
            settings.Upsert("PosShiftModeEnabled", "false");
            Check("auto-shift-setting-disabled", !PosShiftService.IsShiftModeEnabled(), "Vardiyalı çalışma ayarı kapatıldı ve korundu");
        }
    }
}
