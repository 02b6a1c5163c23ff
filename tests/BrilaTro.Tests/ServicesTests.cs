/*
 * Checks service logic on a new temp database: barcode scan rules, shift and Z-period figures,
 * catalog change handling, work permit replies, update version checks and service fee parsing. The
 * constructor points both the local database and the INI store into one unique temp folder, so no
 * test sees another's files. InsertSale writes a completed sale straight to the tables, with one
 * line and one payment row per given tender. The shift, day-end and Z figures therefore come only
 * from those rows. Some tests call static services with no database at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using BrilaTro.Data;
using BrilaTro.Models;
using BrilaTro.Services;
using Xunit;

namespace BrilaTro.Tests
{
    /// <summary>
    /// The services' jobs: barcode scans, shift and day-end/Z figures, catalog persistence, the
    /// work-permit refusals, on a fresh local database. (Paygo and Beko sale lines: FiscalSdkTests.)
    /// </summary>
    [Collection("LocalDb")]
    public sealed class ServicesTests
    {
        /// <summary>
        /// Set before the constructor runs, so the database and INI paths share one folder for each
        /// test instance.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "brilatro-services-" + Guid.NewGuid().ToString("N"));

        public ServicesTests()
        {
            LocalDbContext.ConfigureDatabasePath(Path.Combine(_dir, "pos.db"));
            LocalDbInitializer.Initialize();
            YazarkasaIniStore.ConfigureFilePathForTests(Path.Combine(_dir, "yazarkasa.ini"));
        }

        /// <summary>
        /// The sale's PaymentType is stored separately from its payment rows, so a "Partial" sale
        /// can carry both cash and card tenders.
        /// </summary>
        private static void InsertSale(long shiftId, string paymentType, params (string Type, decimal Amount)[] payments)
        {
            var id = Guid.NewGuid().ToString("N");
            decimal net = 0m;
            // The net total is the sum of the tenders, for example 7 + 3 = 10 for the partial sale
            // below.
            foreach (var p in payments) net += p.Amount;
            var at = PosReportDataService.FormatSaleDateTime(DateTime.Now);
            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = @"
INSERT INTO LocalSales (LocalSaleId, LocalDocumentNo, SaleDate, PaymentType, GrossTotal, DiscountTotal, NetTotal, PaidTotal, ChangeTotal, Status, SyncStatus, ShiftId, CreatedAt, UpdatedAt)
VALUES (@id, @id, @at, @pay, @net, 0, @net, @net, 0, 'Completed', 'Pending', @shift, @at, @at);
INSERT INTO LocalSaleLines (LocalSaleId, LocalLineId, ProductName, Quantity, UnitPrice, Discount, LineTotal, VatRate, CreatedAt)
VALUES (@id, '1', 'Test', 1, @net, 0, @net, 20, @at);";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@at", at);
                cmd.Parameters.AddWithValue("@pay", paymentType);
                // Amounts are passed as double, the form the reports later return them in.
                cmd.Parameters.AddWithValue("@net", (double)net);
                cmd.Parameters.AddWithValue("@shift", shiftId);
                cmd.ExecuteNonQuery();
                foreach (var p in payments)
                {
                    // The same command is reused for each payment, so the sale's parameters are
                    // cleared before the payment ones are added.
                    cmd.Parameters.Clear();
                    cmd.CommandText = "INSERT INTO LocalSalePayments (LocalSaleId, PaymentType, Amount, CreatedAt) VALUES (@id, @t, @a, @at);";
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@t", p.Type);
                    cmd.Parameters.AddWithValue("@a", (double)p.Amount);
                    cmd.Parameters.AddWithValue("@at", at);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        [Fact]
        public void BarcodeScan_PlainScaleAndQuantityPrefix()
        {
            // Only this one prefix counts as a scale prefix in this test.
            Func<string, bool> isScale = prefix => prefix == "2500017";

            // The same plain barcode is an exact product when tartiVarsayilan is true and not
            // found when it is false.
            Assert.Equal(PosBarcodeScanKind.ExactProduct, PosBarcodeScanResolver.Resolve("8697432340280", tartiVarsayilan: true, isScale));
            Assert.Equal(PosBarcodeScanKind.NotFound, PosBarcodeScanResolver.Resolve("8697432340280", tartiVarsayilan: false, isScale));
            Assert.Equal(PosBarcodeScanKind.ScaleBarcode, PosBarcodeScanResolver.Resolve("2500017006654", tartiVarsayilan: false, isScale));
            // The barcode differs only in the prefix, which isScale rejects, so it is not treated
            // as weighed.
            Assert.Equal(PosBarcodeScanKind.NotFound, PosBarcodeScanResolver.Resolve("2500018006654", tartiVarsayilan: false, isScale));
            Assert.False(ScaleBarcodeParser.TryParse("8697432340280", out var retail));
            // A barcode that is not a scale code fails parsing without an error message, so it is
            // not reported as a fault.
            Assert.Null(retail.ErrorMessage);
            Assert.True(ScaleBarcodeParser.TryParse("2500017006654", out var weighed));
            Assert.Equal(0.665m, weighed.WeightKg);

            // The quantity before the star is split off, and the rest resolves like any scan.
            Assert.True(PosQuantityPrefix.TrySplit("3*2500017006654", out var qty, out var body));
            Assert.Equal(3m, qty);
            Assert.Equal(PosBarcodeScanKind.ScaleBarcode, PosBarcodeScanResolver.Resolve(body, false, isScale));
            // A quantity with a comma decimal and a star but no barcode counts as a prefix waiting
            // for a scan.
            Assert.True(PosQuantityPrefix.IsPrefixOnly("2,5*"));
            // A zero quantity is refused, so no split happens.
            Assert.False(PosQuantityPrefix.TrySplit("0*8697432340280", out _, out _));
        }

        [Fact]
        public void ShiftSummaryAndDayEndAndZFigures_ComeFromTheSavedSales()
        {
            // Opens a shift with 50 of opening cash.
            var shift = PosShiftService.OpenShift("Kasiyer", 50m);
            InsertSale(shift.Id, "Cash", ("Cash", 100m));
            InsertSale(shift.Id, "Card", ("Card", 40m));
            InsertSale(shift.Id, "Partial", ("Cash", 7m), ("Card", 3m));
            InsertSale(shift.Id, "Refund", ("Cash", 30m));

            var summary = PosShiftService.CloseShift(shift.Id, "Kasiyer");
            // The refund is not counted as a sale, so 3 of the 4 rows count.
            Assert.Equal(3, summary.SaleCount);
            Assert.Equal(107m, summary.CashTotal);
            Assert.Equal(43m, summary.CardTotal);
            Assert.Equal(30m, summary.RefundTotal);
            // 107 cash + 43 card − 30 refund = 120; the 50 opening cash stays out of the net and
            // is reported on its own.
            Assert.Equal(120m, summary.NetTotal);
            Assert.Equal(50m, summary.OpeningCash);

            var range = PosZReportService.GetCurrentPeriodRange();
            // The first period on a fresh database has Z number 1.
            Assert.Equal(1, range.ZNo);
            var dayEnd = PosReportDataService.GetDayEndSummary(range, "Kasiyer").Rows[0];
            // The day-end table gives the count as text and the money columns as doubles, with the
            // same figures as the shift summary.
            Assert.Equal("3", dayEnd["satis_adedi"]);
            Assert.Equal(107d, (double)dayEnd["nakit"]);
            Assert.Equal(43d, (double)dayEnd["kart"]);
            Assert.Equal(30d, (double)dayEnd["iade"]);
            Assert.Equal(120d, (double)dayEnd["genel_toplam"]);

            PosZReportService.CloseCurrentPeriod("Kasiyer", range, "DEV1");
            // Closing the period moves the current range on to Z number 2.
            Assert.Equal(2, PosZReportService.GetCurrentPeriodRange().ZNo);

            var pdf = PosFastReportService.RunShiftCloseReport(PosShiftService.GetShift(shift.Id), "Kasiyer", null);
            Assert.StartsWith("Vardiya_", Path.GetFileName(pdf));
            Assert.True(new FileInfo(pdf).Length > 0);
            // The report is written to a file, checked for a name and content, then deleted.
            File.Delete(pdf);
        }

        [Fact]
        public void ZClose_ConfirmedAfterAFurtherSale_LeavesThatSaleToTheNextPeriod()
        {
            var shift = PosShiftService.OpenShift("Kasiyer", 0m);
            var shown = PosZReportService.GetCurrentPeriodRange();
            // A sleep of more than a second on each side keeps the sale's time apart from both the
            // range read and the close.
            System.Threading.Thread.Sleep(1100);
            InsertSale(shift.Id, "Cash", ("Cash", 25m));
            System.Threading.Thread.Sleep(1100);
            // The close uses the range read before the sale, not a fresh one.
            PosZReportService.CloseCurrentPeriod("Kasiyer", shown, "DEV1");

            var next = PosZReportService.GetCurrentPeriodRange();
            // The later sale is counted in the next period, so the close did not take it into the
            // one it closed.
            Assert.Equal("1", PosReportDataService.GetDayEndSummary(next, "Kasiyer").Rows[0]["satis_adedi"]);
        }

        [Fact]
        public void CatalogPage_IsPersistedAndCounted()
        {
            var service = new ProductBootstrapService();
            var category = Guid.NewGuid().ToString("D");
            // One category is inserted, and the first product on the page below refers to it.
            var groups = service.ApplyCategoryChangesOnly(new[] { new CategoryChangeDto { Id = category, Name = "İçecek", IsActive = true, UpdatedAt = "2026-01-01T00:00:00Z" } });
            Assert.Equal(1, groups.CategoriesInserted);

            ProductChangeDto Product(string barcode, string categoryId) => new ProductChangeDto
            {
                ProductId = Guid.NewGuid().ToString("D"), ProductName = "Ürün " + barcode, Barcode = barcode, CategoryId = categoryId,
                SalePrice = 12.5m, VatRate = 10m, StockQuantity = 3m, IsActive = true, UpdatedAt = "2026-01-02T00:00:00Z"
            };
            // The second product's category id is new to the database, so it has no local group.
            var page = new[] { Product("8690000000011", category), Product("8690000000028", Guid.NewGuid().ToString("D")) };

            var first = service.ApplyProductChangesOnly(page);
            Assert.Equal(2, first.ProductsInserted);
            // That product is still inserted, but routed and reported as having an unknown
            // category.
            Assert.Equal(1, first.ProductsRoutedUnknownApiCategory);
            Assert.Equal(page[1].ProductId, Assert.Single(first.UnknownCategoryRoutedRows).ProductId);
            Assert.Equal(0, first.TotalProductsSkipped);

            var again = service.ApplyProductChangesOnly(page);
            Assert.Equal(0, again.ProductsInserted);
            // The same page again inserts nothing; each row counts as either unchanged or updated.
            Assert.Equal(2, again.ProductsSkippedUnchanged + again.ProductsUpdated);
        }

        [Fact]
        public void CatalogChange_OlderThanTheLocalRow_DoesNotRevertIt()
        {
            var service = new ProductBootstrapService();
            var id = Guid.NewGuid().ToString("D");
            ProductChangeDto Change(decimal vat, string at) => new ProductChangeDto
            {
                ProductId = id, ProductName = "Ürün", SalePrice = 10m, VatRate = vat, StockQuantity = 1m, IsActive = true, UpdatedAt = at
            };
            // Reads the VAT of the single product row, which is the only one in this test's
            // database.
            double Vat()
            {
                using (var cn = LocalDbContext.CreateOpenConnection())
                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = "SELECT VatRate FROM Products;";
                    return Convert.ToDouble(cmd.ExecuteScalar());
                }
            }

            service.ApplyProductChangesOnly(new[] { Change(10m, "2026-01-02T00:00:00Z") });
            // This change has an earlier UpdatedAt than the stored row, so it is skipped and
            // counted as unchanged, not applied.
            Assert.Equal(1, service.ApplyProductChangesOnly(new[] { Change(20m, "2026-01-01T00:00:00Z") }).ProductsSkippedUnchanged);
            Assert.Equal(10d, Vat());
            // A later UpdatedAt is applied, and the VAT becomes 20.
            Assert.Equal(1, service.ApplyProductChangesOnly(new[] { Change(20m, "2026-01-03T00:00:00Z") }).ProductsUpdated);
            Assert.Equal(20d, Vat());
        }

        [Fact]
        public void WorkPermitInterpreter_Refusals()
        {
            // A forbidden reply naming the firm as passive means suspension: no grant is accepted
            // and the stored grant is kept.
            var suspended = WorkPermitOnlineInterpreter.Interpret(HttpStatusCode.Forbidden, "{\"errorCode\":\"FIRMA_PASSIVE\"}", null, hasEnvelope: false);
            Assert.Equal(WorkPermitFailureReason.FirmSuspended, suspended.Reason);
            Assert.False(suspended.CanAcceptGrant);
            Assert.False(suspended.ShouldClearGrant);

            var expiredBody = WorkPermitOnlineInterpreter.Interpret(HttpStatusCode.Unauthorized, "{\"errorCode\":\"LICENSE_EXPIRED\"}", null, hasEnvelope: false);
            Assert.Equal(WorkPermitFailureReason.LicenseExpired, expiredBody.Reason);
            // An expired licence, unlike a suspension, clears the stored grant.
            Assert.True(expiredBody.ShouldClearGrant);

            // Any other auth error code on 403 is treated as transient, keeps the grant, and shows
            // the status code in its message.
            var otherAuth = WorkPermitOnlineInterpreter.Interpret(HttpStatusCode.Forbidden, "{\"errorCode\":\"AUTH_APIKEY_MISMATCH\"}", null, hasEnvelope: false);
            Assert.True(otherAuth.IsTransient);
            Assert.False(otherAuth.ShouldClearGrant);
            Assert.Contains("HTTP 403", otherAuth.Message);

            var expired = new WorkPermitApiEnvelope
            {
                Success = false,
                Message = "Firmanızın abonelik / kullanım süresi dolmuştur.",
                Data = new WorkPermitApiData { Active = false, Ok = false, ServerUtc = DateTime.UtcNow, ValidUntilUtc = DateTime.UtcNow.AddDays(-2) }
            };
            // A 200 reply can still refuse: an inactive envelope whose validity ended two days ago
            // reads as an expired licence.
            var lapsed = WorkPermitOnlineInterpreter.Interpret(HttpStatusCode.OK, "{}", expired, hasEnvelope: true);
            Assert.Equal(WorkPermitFailureReason.LicenseExpired, lapsed.Reason);
            Assert.False(lapsed.CanAcceptGrant);

            // A 503 with no body and no envelope counts as an unreachable, transient failure.
            var unreachable = WorkPermitOnlineInterpreter.Interpret(HttpStatusCode.ServiceUnavailable, null, null, hasEnvelope: false);
            Assert.True(unreachable.IsTransient);
            Assert.Equal(WorkPermitFailureReason.ApiUnreachable, unreachable.Reason);
        }

        [Fact]
        public void UpdateCheck_OffersANewerTwoPartServerVersion()
        {
            // The server's two-part version 2.0 is newer than 1.1.2, so it is offered.
            Assert.True(BrilaTro.Services.DesktopUpdate.DesktopUpdateClient.ShouldInstall("1.1.2", "2.0"));
            // 2.0.0 and 2.0 compare as equal, so nothing is installed.
            Assert.False(BrilaTro.Services.DesktopUpdate.DesktopUpdateClient.ShouldInstall("2.0.0", "2.0"));
        }

        [Fact]
        public void ServiceFee_TypedWithADecimalDot_UnderTurkishCulture()
        {
            var saved = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Under tr-TR the decimal separator is a comma, so "12.5" would not parse as 12.5 by
            // culture alone.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("tr-TR");
            try
            {
                Assert.Equal(12.5m, ServiceFeeSettings.ParseValue("12.5"));
                Assert.Equal(12.5m, ServiceFeeSettings.ParseValue("12,5"));
            }
            finally
            {
                // The thread's culture is restored in finally so later tests on this thread are
                // not affected.
                System.Threading.Thread.CurrentThread.CurrentCulture = saved;
            }
        }
    }
}
