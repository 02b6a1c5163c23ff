/*
 * Runs the program's register services end to end against a separate Devices process. The
 * DeviceStandIn fixture starts that process once for the whole test class and stops it when
 * disposed. Before starting it, the fixture points XDG_DATA_HOME and the yazarkasa.ini path at a
 * new temporary folder and writes loopback entries that match the command-line ports. The
 * constructor then blocks until every port accepts TCP. The tests pair, sell, report or get
 * refused through the HuginPcLink, Pavo and ProPay classes, and add the process's captured output
 * to failure messages. Because the fixture is shared, all tests in the class use the same process
 * and settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BrilaTro.Data;
using BrilaTro.Services;
using BrilaTro.Services.Pavo;
using BrilaTro.Services.ProPay;
using Xunit;

namespace BrilaTro.Tests
{
    /// <summary>
    /// Starts the device stand-in (stubs/Devices, built by build.sh) on ports of its own, and points the
    /// program's register settings (yazarkasa.ini, local data) at a temporary folder.
    /// </summary>
    public sealed class DeviceStandIn : IDisposable
    {
        /// <summary>
        /// Fixed loopback ports used both in yazarkasa.ini and on the Devices command line, so the
        /// services and the process meet on the same numbers. ProPayPairPort is not in the ini; the
        /// ProPay test passes it to ProPayWebSocketClient.PairAsync directly.
        /// </summary>
        public const int HuginPort = 24443, PavoPort = 24567, ProPayPairPort = 23001, ProPayWssPort = 23002;
        /// <summary>
        /// A unique folder for each fixture instance; the Guid in N format is 32 hex digits with no
        /// dashes.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "devices-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Saved so Dispose can put the caller's value back; if the variable was unset this is
        /// null, and setting null removes it again.
        /// </summary>
        private readonly string _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        /// <summary>
        /// Collects stdout and stderr lines from the process. It is locked because the output
        /// events fire on background threads while tests may read Output.
        /// </summary>
        private readonly StringBuilder _output = new StringBuilder();
        private readonly Process _process;

        public DeviceStandIn()
        {
            Directory.CreateDirectory(_dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
            string ini = Path.Combine(_dir, "yazarkasa.ini");
            File.WriteAllText(ini,
                "[Hugin]\nDEVICEIP=127.0.0.1\nPORT=" + HuginPort + "\nSOFTWAREID=1234567890\n" +
                "[PAVO]\nDEVICEIP=127.0.0.1\nPORT=" + PavoPort + "\nUSEHTTPS=true\nSERIALNUMBER=PAVO-STUB-0001\n");
            // Points YazarkasaIniStore at this file; Dispose passes null to undo it.
            YazarkasaIniStore.ConfigureFilePathForTests(ini);

            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' folder until it finds one that contains
            // stubs/Devices. TrimEnd removes a trailing separator so GetDirectoryName moves up a
            // folder; for example, /repo/tests/bin/Debug/ becomes /repo/tests/bin.
            while (root != null && !Directory.Exists(Path.Combine(root, "stubs", "Devices")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            // If no ancestor has the folder, root is null and the path resolves against the
            // working directory. The Debug net10.0 build of Devices.dll must already exist.
            string dll = Path.Combine(root ?? ".", "stubs", "Devices", "bin", "Debug", "net10.0", "Devices.dll");
            // pavo-http, inpos and scale are given port 0; the fixture waits only on the four
            // ports it names.
            var psi = new ProcessStartInfo("dotnet", "\"" + dll + "\" --hugin " + HuginPort + " --pavo-https " + PavoPort +
                " --pavo-http 0 --propay-pair " + ProPayPairPort + " --propay-wss " + ProPayWssPort + " --inpos 0 --scale 0")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            _process = Process.Start(psi);
            // Handlers are attached before BeginOutputReadLine and BeginErrorReadLine, so no early
            // lines are lost. At end of stream e.Data is null, which appends an empty line.
            _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // The constructor returns only once all four ports accept a connection, so no test
            // races the process start-up.
            foreach (int port in new[] { HuginPort, PavoPort, ProPayPairPort, ProPayWssPort })
                WaitForPort(port);
        }

        /// <summary>
        /// Tries a TCP connect, and on a refused connection (SocketException) sleeps 200 ms and
        /// tries again, for up to 60 s. It stops early if the process has exited. A timeout or an
        /// exit both end in the exception, which carries the captured output so the start-up
        /// failure is visible.
        /// </summary>
        private void WaitForPort(int port)
        {
            for (var sw = Stopwatch.StartNew(); sw.Elapsed < TimeSpan.FromSeconds(60); Thread.Sleep(200))
            {
                if (_process.HasExited)
                    break;
                try { using (var c = new TcpClient()) { c.Connect("127.0.0.1", port); return; } }
                catch (SocketException) { }
            }
            throw new InvalidOperationException("Device stand-in did not listen on " + port + ":\n" + Output);
        }

        /// <summary>
        /// Snapshot taken under the same lock the output handlers use; tests append it to assertion
        /// messages.
        /// </summary>
        public string Output { get { lock (_output) return _output.ToString(); } }

        /// <summary>
        /// Order matters: stop the process, then restore the ini path and XDG_DATA_HOME, then
        /// delete the folder. A failed delete, for example while a file is still held, is ignored.
        /// </summary>
        public void Dispose()
        {
            // SIGTERM lets the stand-in take its root CA out of Mono's trust store.
            try { Process.Start("kill", _process.Id.ToString()).WaitForExit(); } catch { }
            // If the process has not exited within 10 seconds, it is killed. A failing kill
            // command also falls through to this wait.
            if (!_process.WaitForExit(10000))
                _process.Kill();
            YazarkasaIniStore.ConfigureFilePathForTests(null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
            try { Directory.Delete(_dir, true); } catch { }
        }
    }

    /// <summary>The program's register services against the device stand-in; one sale per register.</summary>
    public class DeviceTests : IClassFixture<DeviceStandIn>
    {
        private readonly DeviceStandIn _devices;

        /// <summary>
        /// xUnit passes in the single shared fixture; its Output is used only in failure messages.
        /// </summary>
        public DeviceTests(DeviceStandIn devices)
        {
            _devices = devices;
        }

        /// <summary>
        /// Builds a basket of 20 + 10 = 30. The first line uses VAT rate 1 and the second uses the
        /// given rate. It asserts that TryBuildCompleteBody accepts the basket with 0 as its second
        /// argument, then executes the resulting JSON. The rate decides the outcome: 20 is accepted
        /// and 18 is refused.
        /// </summary>
        private static HuginPcLinkCashSale.Result HuginCashSale(decimal vatRate)
        {
            var lines = new List<HuginPcLinkCashSale.ItemInput>
            {
                new HuginPcLinkCashSale.ItemInput { Name = "Elma", Quantity = 2m, LineTotal = 20m, VatRate = 1m },
                new HuginPcLinkCashSale.ItemInput { Name = "Su", Quantity = 1m, LineTotal = 10m, VatRate = vatRate },
            };
            string json, error;
            decimal payable;
            Assert.True(HuginPcLinkCashSale.TryBuildCompleteBody(lines, 0m, out json, out payable, out error), error);
            return HuginPcLinkCashSale.Execute(json, null);
        }

        [Fact]
        public void Hugin_pairs_and_sells_for_cash()
        {
            string serial, message;
            // Pairing comes first and stores the device serial, which HuginPcLinkSettings.Load
            // then reads back.
            Assert.True(HuginPcLinkConnection.Pair(out serial, out message), message);
            Assert.Equal("HUGIN-STUB-0001", HuginPcLinkSettings.Load().SerialNo);

            var sale = HuginCashSale(20m);

            Assert.True(sale.Success, sale.ErrorMessage + "\n" + _devices.Output);
            Assert.Equal("1", sale.ReceiptNo);
            // 30.00 is the basket's 20 + 10, formatted with two decimals.
            Assert.Equal("30.00", sale.DocumentTotal);
        }

        [Fact]
        public void Hugin_refusal_shows_device_error_and_the_unpaid_document_can_be_cancelled()
        {
            string serial, message;
            Assert.True(HuginPcLinkConnection.Pair(out serial, out message), message);

            // At 18% the device refuses the sale, but the result still carries the DocumentId of
            // the open, unpaid document.
            var sale = HuginCashSale(18m);

            Assert.False(sale.Success);
            Assert.Equal("[ERR_INVALID_VAT] Geçersiz KDV oranı - %18 KDV oranı cihazda tanımlı değil.", sale.ErrorMessage);
            // Cancels by that id; Probe then confirms that no document is left open on the device.
            var cancel = HuginPcLinkOpenDocument.CancelUnpaidOpenDocument(sale.DocumentId);
            Assert.True(cancel.Success, cancel.ErrorMessage);
            Assert.False(HuginPcLinkOpenDocument.Probe().HasOpenDocument);
        }

        /// <summary>
        /// The total is 15 for two lines at 7.5 plus the cheese price; for example, cheese 10 gives
        /// toplamTutar 25. vat applies only to the second line, since the first is fixed at 1.
        /// </summary>
        private static PavoReceiptJson PavoReceipt(string order, int vat, decimal cheese)
        {
            return new PavoReceiptJson
            {
                siparisId = order,
                odemeTipi = "NAKIT",
                toplamTutar = 15m + cheese,
                satirlar = new List<PavoReceiptItem>
                {
                    new PavoReceiptItem { urunAdi = "Ekmek", miktar = 2m, fiyat = 7.5m, toplam = 15m, kdvOrani = 1 },
                    new PavoReceiptItem { urunAdi = "Peynir", miktar = 1m, fiyat = cheese, toplam = cheese, kdvOrani = vat },
                },
            };
        }

        [Fact]
        public void Pavo_sells_for_cash_through_the_sale_engine_and_by_card_through_the_sale_helper()
        {
            // The engine is disposed before the card path starts, and that path loads its own
            // settings.
            using (var engine = new PavoRestSaleEngine())
            {
                var result = engine.RunSale(PavoReceipt("T-PAVO-1", 10, 10m));

                Assert.True(result.Success, result.Message + "\n" + _devices.Output);
                // Receipt 1 comes from the engine path and receipt 2 from the helper path below,
                // both within this test.
                Assert.Equal("1", result.ReceiptNo);
                Assert.Equal("SUCCESS", result.Phase);
            }

            // The sale screen's card path: the device must list the card payment as approved.
            var cfg = PavoRestIniSettings.Load();
            var items = new List<PavoSaleHelper.ItemInput> { new PavoSaleHelper.ItemInput { Name = "Kola", Qty = 1m, UnitPrice = 45m, LineTotal = 45m, VatRate = 20 } };
            var pays = new List<PavoSaleHelper.PaymentInput> { new PavoSaleHelper.PaymentInput { Amount = 45m, IsCard = true } };
            string json, error;
            decimal payable;
            // One item of 45 at 20%, paid entirely by card, so the payable amount equals the card
            // amount.
            Assert.True(PavoSaleHelper.TryBuildCompleteBody(items, pays, cfg, out json, out payable, out error), error);
            var card = PavoSaleHelper.ExecuteSale(json, cfg, true);
            Assert.True(card.Success, card.Message + "\n" + _devices.Output);
            Assert.Equal("2", card.ReceiptNo);
            // Only a non-zero HTTP status is checked, not its value; .Result blocks until the
            // async query returns.
            Assert.NotEqual(0, PavoSaleHelper.CheckPendingSaleAsync("T-PAVO-1", cfg).Result.HttpStatus); // reached the configured port
        }

        [Fact]
        public void Pavo_report_is_taken_from_the_device_and_refused_when_its_certificate_is_not_the_pinned_one()
        {
            // The same report first runs with the loaded settings and succeeds. It then fails once
            // the copy carries a thumbprint that the test expects not to match the device's
            // certificate.
            Assert.True(PavoSaleHelper.ExecuteReport(false, PavoRestIniSettings.Load()).Success);
            var pinned = PavoRestIniSettings.Load();
            pinned.CertificateThumbprint = "00112233445566778899AABBCCDDEEFF00112233";
            Assert.False(PavoSaleHelper.ExecuteReport(false, pinned).Success);
        }

        [Fact]
        public void Pavo_refusal_shows_device_error()
        {
            using (var engine = new PavoRestSaleEngine())
            {
                var result = engine.RunSale(PavoReceipt("T-PAVO-2", 18, 12m));

                // The refusal comes back as a FAILED phase with the device's message, not as an
                // exception.
                Assert.False(result.Success);
                Assert.Equal("Vergi grubu cihazda tanımlı değil: KDV18", result.Message);
                Assert.Equal("FAILED", result.Phase);
            }
        }

        [Fact]
        public void Pavo_settings_saved_from_a_copy_read_before_sales_keep_the_transaction_sequence()
        {
            // The register refuses a sequence that goes back before it looks at the sale.
            var readBefore = PavoRestIniSettings.Load();
            using (var engine = new PavoRestSaleEngine())
            {
                // Both sales use 18% and are refused; they run only so the engine moves the
                // sequence forward, and their results are not checked.
                engine.RunSale(PavoReceipt("T-PAVO-3", 18, 7m));
                engine.RunSale(PavoReceipt("T-PAVO-4", 18, 8m));
            }
            // Saving the stale copy must not write the older sequence back. If it did, the next
            // sale would be refused for its sequence rather than with the VAT message asserted
            // below.
            PavoRestIniSettings.Save(readBefore);
            using (var engine = new PavoRestSaleEngine())
                Assert.Equal("Vergi grubu cihazda tanımlı değil: KDV18", engine.RunSale(PavoReceipt("T-PAVO-5", 18, 9m)).Message);
        }

        /// <summary>
        /// Pairs on ProPayPairPort before each sale. The basket is 3 × 5 = 15 plus 12.5, which is
        /// 27.5, and the two amounts passed to ExecuteSaleAsync, 20 and 7.5, add up to the same
        /// 27.5. .Result blocks the test thread on both async calls.
        /// </summary>
        private static ProPaySaleService.ProPaySaleResult ProPaySale(int vat)
        {
            var pair = ProPayWebSocketClient.PairAsync("127.0.0.1", "KASA-1", "02:00:00:00:00:01", DeviceStandIn.ProPayPairPort).Result;
            Assert.True(pair.IsSuccess, pair.ErrorMessage);
            var items = new List<ProPaySaleService.CartItemInput>
            {
                new ProPaySaleService.CartItemInput { Name = "Çay", Quantity = 3m, UnitPrice = 5m, LineTotal = 15m, VatRate = 10 },
                new ProPaySaleService.CartItemInput { Name = "Simit", Quantity = 1m, UnitPrice = 12.5m, LineTotal = 12.5m, VatRate = vat },
            };
            return ProPaySaleService.ExecuteSaleAsync(items, 20m, 7.5m).Result;
        }

        [Fact]
        public void ProPay_pairs_and_sells_over_the_pinned_connection_and_cash_with_change_from_the_sale_screen()
        {
            // With rate 1 on the second line the sale is accepted; both the fiscal receipt number
            // and the Z number are 1.
            var sale = ProPaySale(1);

            Assert.True(sale.Success, sale.ErrorMessage + "\n" + _devices.Output);
            Assert.Equal("1", sale.FiscalReceiptNo);
            Assert.Equal("1", sale.ZNo);

            // The sale screen's cash path with change: 100 handed over for a 10 sale sends 10.
            LocalDbContext.ConfigureDatabasePath(Path.Combine(Path.GetTempPath(), "brilatro-propay-" + Guid.NewGuid().ToString("N"), "pos.db"));
            LocalDbInitializer.Initialize();
            // Inserts one product priced 10 into a new group; the value returned by InsertGroup is
            // passed as the product's group argument.
            new ProductLocalService().InsertProduct("Su", "8690000000028", new ProductGroupLocalService().InsertGroup("Genel", "G1", 0, true), 10m, 10m, true);
            // Any message box the form would show throws instead, so the test fails rather than
            // blocking on a dialog; the finally clears the sink.
            TortadorMessageBox.UiTestSink = text => { throw new Xunit.Sdk.XunitException(text); };
            try
            {
                // The form is created and used inside OnThisThreadsQueue, and the lambda's return
                // value is what Assert.True checks.
                Assert.True(StartTests.OnThisThreadsQueue(() =>
                {
                    using (var form = new MainForm(string.Empty))
                    {
                        // Reads the private _products list by reflection; Single requires exactly
                        // the one product inserted above.
                        var product = ((System.Collections.IEnumerable)Field(form, "_products")).Cast<object>().Single();
                        Assert.True((bool)Call(form, "AddProductToCart", product, false, (decimal?)1m, false, false));
                        // Pays 100 in cash for the single 10 line. The loop pumps messages with
                        // DoEvents until the task completes, so work it posts back to this thread
                        // can run.
                        var task = (System.Threading.Tasks.Task<bool>)Call(form, "TryProPayCashSaleBeforeLocalSave", (decimal?)100m);
                        while (!task.IsCompleted)
                            System.Windows.Forms.Application.DoEvents();
                        return task.Result;
                    }
                }));
            }
            finally
            {
                TortadorMessageBox.UiTestSink = null;
            }
            // The Devices process logs the sale it received; receipt 2 follows the first sale made
            // at the top of this test.
            Assert.Contains("receipt 2 total 10.00", _devices.Output);
        }

        /// <summary>
        /// Reads a private instance field by name; if no such field exists, GetField returns null
        /// and the GetValue call throws.
        /// </summary>
        private static object Field(object o, string name)
            => o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

        /// <summary>
        /// Invokes the first private instance method with that name and argument count, so
        /// overloads with the same count are not told apart. Exceptions thrown inside arrive
        /// wrapped in TargetInvocationException.
        /// </summary>
        private static object Call(object o, string name, params object[] args)
            => o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(o, args);

        [Fact]
        public void ProPay_refusal_shows_device_message()
        {
            // 18% on the second line is refused, and the device's own message is passed through as
            // ErrorMessage.
            var sale = ProPaySale(18);

            Assert.False(sale.Success);
            Assert.Equal("KDV oranı %18 cihazda tanımlı değil.", sale.ErrorMessage);
        }

        [Fact]
        public void Settings_form_report_buttons_run_the_chosen_brands_report()
        {
            string serial, message;
            Assert.True(HuginPcLinkConnection.Pair(out serial, out message), message);

            // Hugin must be paired first. Passing true to RunBrandReport for HUGIN yields the Z
            // report message, and false for PAVO yields the X report message. An unknown brand
            // string returns false.
            Assert.True(BrilaTro.Forms.FrmYazarkasaAyarlari.RunBrandReport("HUGIN", true, out message), message + "\n" + _devices.Output);
            Assert.Equal("Z raporu yazarkasaya gönderildi.", message);
            Assert.True(BrilaTro.Forms.FrmYazarkasaAyarlari.RunBrandReport("PAVO", false, out message), message + "\n" + _devices.Output);
            Assert.Equal("X Raporu başarılı.", message);
            Assert.False(BrilaTro.Forms.FrmYazarkasaAyarlari.RunBrandReport("BekoX30", true, out message));
        }

        [Fact]
        public void Scale_lines_of_each_brand_are_read_as_kilograms()
        {
            decimal kg;
            // A line starting with S is read, and a US line is rejected. TryParseSelesLine reads
            // both kg and g values, with or without STX/ETX framing, so 95 g gives 0.095.
            // TryParseIScaleWeight reads digits as grams, so 01234 gives 1.234.
            Assert.True(ScaleService.TryParseStableKgLine("S  1.234 kg", out kg));
            Assert.Equal(1.234m, kg);
            Assert.False(ScaleService.TryParseStableKgLine("US 1.234 kg", out kg));
            Assert.True(ScaleService.TryParseSelesLine("ST,GS,+1.234kg", out kg));
            Assert.Equal(1.234m, kg);
            Assert.True(ScaleService.TryParseSelesLine("\u0002ST,NT: +95 g\u0003", out kg));
            Assert.Equal(0.095m, kg);
            Assert.True(ScaleService.TryParseIScaleWeight("01234\r\n", out kg));
            Assert.Equal(1.234m, kg);
        }
    }
}
