/*
 * Runs one sale each through the InPos, Paygo and BekoX30 fiscal service singletons against their
 * SDK-side counterparts, plus one money-parsing check. Every sale test first calls UseBrand, which
 * points LocalDbContext and YazarkasaIniStore at files in this instance's folder and saves the
 * brand as active. That setup must come before the service is used. The LocalDb collection
 * attribute keeps these tests from running in parallel with other test classes in the same
 * collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrilaTro.Data;
using BrilaTro.Services;
using Xunit;

namespace BrilaTro.Tests
{
    /// <summary>
    /// One sale through each SDK-driven fiscal service (InPos, Paygo, Beko X30), on the SDK
    /// stand-ins, with the active brand set in a test yazarkasa.ini. The basket is 2 × 12.50 and
    /// 1.5 × 10.00 = 40.00.
    /// </summary>
    [Collection("LocalDb")]
    public sealed class FiscalSdkTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "brilatro-fiscal-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Sets the database path, initializes the database, then sets the ini path. The ini path
        /// must be set before TrySaveActiveBrand so the brand is written into this folder. The
        /// discarded out value is not checked.
        /// </summary>
        private void UseBrand(string brand)
        {
            LocalDbContext.ConfigureDatabasePath(Path.Combine(_dir, "pos.db"));
            LocalDbInitializer.Initialize();
            YazarkasaIniStore.ConfigureFilePathForTests(Path.Combine(_dir, "yazarkasa.ini"));
            Assert.True(YazarkasaIniStore.TrySaveActiveBrand(brand, true, out _, out string error), error);
        }

        [Fact]
        public void InPosCashSaleClosesTheReceiptWithTheSentItems()
        {
            UseBrand("INPOS");
            var service = InPosFiscalService.Instance;
            // Loopback address and port 59000; Shutdown at the end of the test releases the
            // singleton's connection.
            service.ApplySettings("AB1234567890", "127.0.0.1", 59000, 2000, 1);
            Assert.True(service.ConnectAndLogin(true).Ok);

            var lines = new List<InPosSaleLine>
            {
                new InPosSaleLine { ProductName = "ELMA", Quantity = 2, UnitPrice = 12.50m, Section = 1 },
                new InPosSaleLine { ProductName = "ARMUT", Quantity = 1.5m, UnitPrice = 10m, Section = 2 }
            };
            InPosFiscalResult result = service.PrintFiscalReceipt(lines, 40m, 50m, 0m);

            Assert.True(result.Success, result.Message);
            Assert.True(result.SaleCompleted);
            Assert.Equal("2800", result.StatusCode);
            // The closed receipt on the register holds what the service sent, in kuruş.
            var receipt = new Inpos.InposSaleReceipt();
            var totals = new Inpos.InposEcrSaleTotals();
            // ReadReceiptData reads the last receipt straight through the SDK, bypassing the
            // service. 40.00 appears as 4000, and amountToPay 0 shows nothing left unpaid even
            // though 50 was passed to PrintFiscalReceipt.
            Assert.Equal(Inpos.InposExtError.InposNoError, Inpos.InposExt.ReceiptData(1000, ref receipt, ref totals));
            Assert.True(receipt.receiptNo > 0);
            Assert.Equal(4000UL, totals.totalAmount);
            Assert.Equal(4000UL, totals.cashPaymentAmount);
            Assert.Equal(0UL, totals.amountToPay);
            service.Shutdown();
        }

        [Fact]
        public void PaygoSplitSaleLeavesTheRestOpenThenSettles()
        {
            UseBrand("PAYGO");
            var service = PaygoFiscalService.Instance;
            // A first connect may answer "pair first" (1101); after pairing it is paired (1100).
            service.OpenTcpAndEcho("", "127.0.0.1", "41200");
            // The first connect's result is ignored because either answer is allowed there.
            // Pairing then makes the second connect succeed, and the cashier login must follow
            // before printing.
            Assert.True(service.Gmp3Pair().Ok);
            Assert.True(service.OpenTcpAndEcho("", "127.0.0.1", "41200").Ok);
            Assert.True(service.CashierLogin().Ok);

            var lines = new List<PaygoSaleLine>
            {
                new PaygoSaleLine { ProductName = "ELMA", Quantity = 2, UnitPrice = 12.50m, VatRate = 1, Barcode = "8690000000001" },
                new PaygoSaleLine { ProductName = "ARMUT", Quantity = 1.5m, UnitPrice = 10m, VatRate = 10 }
            };
            // Pays 15 of the 40 total; the receipt stays open with status 2600 and 25 remaining.
            PaygoConnectResult first = service.PrintFiscalReceipt(false, lines, 15m, false);
            Assert.True(first.Ok, first.Message);
            Assert.Equal("2600", first.Status);
            Assert.Equal(25m, first.RemainAmount);

            // Paying the remaining 25 closes the receipt: status 2800 and nothing left to pay.
            PaygoConnectResult rest = service.PrintReceiptDoPayment(true, 25m);
            Assert.True(rest.Ok, rest.Message);
            Assert.Equal("2800", rest.Status);
            Assert.Equal(25m, rest.PaidAmount);
            Assert.Equal(0m, rest.RemainAmount);
            service.CloseComm();
        }

        [Fact]
        public void PaygoAmountsWithADotOrAsKurusDigitsAreReadAsLira()
        {
            // A dot or a comma is read as the decimal separator; plain digits are read as kuruş,
            // so 150 becomes 1.50.
            Assert.Equal(1.50m, PaygoFiscalService.ParsePaygoMoney("1.50"));
            Assert.Equal(1.50m, PaygoFiscalService.ParsePaygoMoney("150"));
            Assert.Equal(1.50m, PaygoFiscalService.ParsePaygoMoney("1,50"));
        }

        [Fact]
        public void BekoX30SaleReturnsReceiptAndZNumbers()
        {
            UseBrand("BEKOX30");
            var service = BekoX30FiscalService.Instance;
            var lines = new List<BekoSaleLine>
            {
                new BekoSaleLine { ProductName = "ELMA", Quantity = 2, UnitPrice = 12.50m, VatRate = 1 },
                new BekoSaleLine { ProductName = "ARMUT", Quantity = 1.5m, UnitPrice = 10m, VatRate = 10 }
            };

            // 30 + 10 covers the 40 total; callback status 0 together with receipt and Z numbers
            // marks success.
            BekoX30FiscalResult sale = service.SendSale(lines, 30m, 10m, 40m);
            Assert.True(sale.Success, sale.Message);
            Assert.Equal(0, sale.CallbackStatus);
            Assert.False(string.IsNullOrEmpty(sale.ReceiptNo));
            Assert.Equal("1", sale.ZNo);

            // Payments below the basket total never reach the register as a sale.
            BekoX30FiscalResult shortPaid = service.SendSale(lines, 10m, 0m, 40m);
            Assert.False(shortPaid.Success);
            // Disconnect releases the singleton before the next test uses it.
            service.Disconnect();
        }

        [Fact]
        public void BekoX30CardSaleOfThreeUnitsForARoundTotalIsPaidInFull()
        {
            UseBrand("BEKOX30");
            var service = BekoX30FiscalService.Instance;
            // 20.00 for 3 units does not divide into kuruş; the items must still add up to 20.00.
            var lines = new List<BekoSaleLine>
            {
                new BekoSaleLine { ProductName = "ELMA", Quantity = 3, UnitPrice = 6.67m, LineTotal = 20m, VatRate = 1 }
            };

            // Paid as 0 and 20. LineTotal 20 is given alongside the rounded unit price, because 3
            // × 6.67 would give 20.01.
            BekoX30FiscalResult sale = service.SendSale(lines, 0m, 20m, 20m);
            Assert.True(sale.Success, sale.Message);
            service.Disconnect();
        }

        [Fact]
        public void BekoX30ConnectNamesTheDeviceKeepsItsIdAndReportsTheState()
        {
            UseBrand("BEKOX30");
            var service = BekoX30FiscalService.Instance;
            var states = new List<string>();
            // Records each state change as "connected id"; the list is locked because the event
            // arrives on another thread.
            Action<bool, string> record = (connected, id) => { lock (states) states.Add(connected + " " + id); };
            service.DeviceStateChanged += record;
            try
            {
                // Connect names the device in its message and, as the form check below shows,
                // saves the id in yazarkasa.ini.
                Assert.True(service.Connect(out string message), message);
                Assert.Equal("Beko bağlı. Cihaz: AV00000001", message);
                // The hub's state callback raises the event on its own thread.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => { lock (states) return states.Contains("True AV00000001"); }, 2000));
                service.Disconnect();
            }
            finally
            {
                // Removing the handler in finally stops this list from collecting events in later
                // tests on the same singleton.
                service.DeviceStateChanged -= record;
            }

            lock (states)
                Assert.Equal("False ", states[states.Count - 1]);

            // The settings form, with the device not connected (as after a restart), shows the id
            // the connect saved in yazarkasa.ini.
            Assert.Equal("AV00000001", StartTests.OnThisThreadsQueue(() =>
            {
                using (var form = new BrilaTro.Forms.FrmYazarkasaAyarlari())
                {
                    // Show followed by DoEvents lets the form's load logic fill its labels before
                    // the private _lblBekoDeviceId is read by reflection.
                    form.Show();
                    System.Windows.Forms.Application.DoEvents();
                    return ((DevExpress.XtraEditors.LabelControl)typeof(BrilaTro.Forms.FrmYazarkasaAyarlari)
                        .GetField("_lblBekoDeviceId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                        .GetValue(form)).Text;
                }
            }));
        }
    }
}
