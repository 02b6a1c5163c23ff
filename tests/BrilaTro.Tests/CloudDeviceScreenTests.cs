// The services behind the cloud, update and register screens (CloudConnectionForm, WebShortcutPromptForm,
// the Pavo test/customer/history screens, the Hugin slip screens), against the stand-ins in stubs/.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BrilaTro.Data;
using BrilaTro.Services;
using BrilaTro.Services.DesktopUpdate;
using BrilaTro.Services.Pavo;
using Xunit;

namespace BrilaTro.Tests
{
    /// <summary>
    /// Both test classes use the "LocalDb" collection, so xUnit runs them one after another rather
    /// than in parallel. Each constructor points the static LocalDbContext at its own file, and a
    /// parallel run would switch that path under another test.
    /// </summary>
    [Collection("LocalDb")]
    public class CloudDeviceScreenTests : IClassFixture<DeviceStandIn>
    {
        /// <summary>
        /// xUnit creates this DeviceStandIn once per class through IClassFixture and shares it with
        /// every test. Its Output is only added to assertion messages, so a failure shows what it
        /// gathered.
        /// </summary>
        private readonly DeviceStandIn _devices;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a new temporary folder and
        /// its own pos.db. The path has to be set before Initialize runs against it.
        /// </summary>
        public CloudDeviceScreenTests(DeviceStandIn devices)
        {
            _devices = devices;
            string dir = Path.Combine(Path.GetTempPath(), "cloudscreens-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            LocalDbContext.ConfigureDatabasePath(Path.Combine(dir, "pos.db"));
            LocalDbInitializer.Initialize();
        }

        [Fact]
        public void CloudConnection_probe_takes_the_firm_key_and_refuses_another_or_a_blank_field()
        {
            int port;
            // Binding to port 0 lets the OS pick a free loopback port. The listener is stopped at
            // once so that the server process can bind that number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Going four levels up from the test output folder reaches the folder that holds
            // stubs/, where the built CloudApi.dll is expected.
            string dll = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "../../../../stubs/CloudApi/bin/Debug/net10.0/CloudApi.dll"));
            string url = "http://127.0.0.1:" + port + "/";
            // The server runs as its own dotnet process with the chosen port and a data folder
            // named after that port. Its stdout is redirected so it does not mix into the console.
            using (var server = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --port " + port + " --data \"" +
                       Path.Combine(Path.GetTempPath(), "cloudprobe-" + port) + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                try
                {
                    CloudCredentialProbeService.ProbeResult wrong = null;
                    // The server needs time to start. The wrong-key call is retried up to 100
                    // times, 200 ms apart (about 20 s), while it gives no result or status 0,
                    // which this loop treats as no HTTP answer yet.
                    for (int i = 0; i < 100 && (wrong == null || wrong.StatusCode == 0); i++, Thread.Sleep(200))
                        wrong = CloudCredentialProbeService.ValidateAsync(url, "wrong-key", "4", "90011").GetAwaiter().GetResult();
                    // The right-key and blank-tenant probes are only sent once the server has
                    // answered. Key "local-sync-test-key", tenant "4" and firm "90011" are the
                    // values the server accepts.
                    var right = CloudCredentialProbeService.ValidateAsync(url, "local-sync-test-key", "4", "90011").GetAwaiter().GetResult();
                    var blank = CloudCredentialProbeService.ValidateAsync(url, "local-sync-test-key", " ", "90011").GetAwaiter().GetResult();

                    Assert.False(wrong.Success);
                    Assert.Equal(401, wrong.StatusCode);
                    Assert.True(right.Success, right.Message);
                    Assert.False(blank.Success);
                    // A tenant that is only a space must be refused with status 0, the same value
                    // the loop above reads as "no HTTP answer". The probe has to reject a blank
                    // field on its own.
                    Assert.Equal(0, blank.StatusCode);
                }
                finally
                {
                    // The kill is in finally so that a failed assertion does not leave the server
                    // process running.
                    server.Kill();
                }
            }
        }

        [Fact]
        public void WebShortcut_choice_none_removes_the_desktop_shortcut()
        {
            // This test uses the real desktop folder of the account running the tests.
            // CreateDirectory does nothing if the folder already exists.
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Directory.CreateDirectory(desktop);
            string path = Path.Combine(desktop, WebShortcutService.ShortcutName + ".desktop");
            File.WriteAllText(path, "[Desktop Entry]\n");

            // Apply returns null when it succeeds. Choice None must delete an existing file named
            // ShortcutName plus ".desktop".
            Assert.Null(WebShortcutService.Apply(WebShortcutChoice.None));
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void Pavo_customer_party_needs_an_eleven_digit_id_and_both_names()
        {
            // "123" has three digits and both names are given, so the only error expected is the
            // eleven-digit rule.
            var party = new PavoCustomerParty { CustomerType = PavoCustomerParty.TypeIndividual, TaxNumber = "123", FirstName = "Ali", FamilyName = "Veli" };
            Assert.Equal("T.C. Kimlik Numarası 11 haneli rakam olmalıdır.", party.Validate());
            party.TaxNumber = "10000000146";
            // A first name made only of whitespace counts as missing.
            party.FirstName = " ";
            Assert.Equal("Ad zorunludur.", party.Validate());
            party.FirstName = "Ali";
            Assert.Null(party.Validate());
        }

        private static PavoReceiptJson Receipt(string order)
        {
            // Every receipt has the same single line, 2 × 7.5 = 15, which equals toplamTutar. Only
            // the order id differs, so the test can tell a repeat of the same lines from a new
            // order.
            return new PavoReceiptJson
            {
                siparisId = order,
                odemeTipi = "NAKIT",
                toplamTutar = 15m,
                satirlar = new System.Collections.Generic.List<PavoReceiptItem>
                {
                    new PavoReceiptItem { urunAdi = "Ekmek", miktar = 2m, fiyat = 7.5m, toplam = 15m, kdvOrani = 1 },
                },
            };
        }

        [Fact]
        public void Pavo_test_receipts_with_the_same_lines_go_out_once_consumed_and_show_in_history_for_cancel()
        {
            using (var engine = new PavoRestSaleEngine())
            {
                var party = new PavoCustomerParty { CustomerType = PavoCustomerParty.TypeIndividual, TaxNumber = "10000000146", FirstName = "Ali", FamilyName = "Veli" };
                // Every sale step runs before any assertion. The first sale passes a customer
                // party; the later ones pass none.
                var first = engine.RunSale(Receipt("T-SCREEN-1"), party);
                // A different order id with the same lines is refused with AlreadyCompletedMessage
                // while the first sale is not yet marked as consumed.
                var replay = engine.RunSale(Receipt("T-SCREEN-2"));
                // Marking the local save as consumed releases the guard, so the same lines go out
                // again and get a new receipt number.
                PavoSaleGuard.MarkLocalSaveConsumed();
                var second = engine.RunSale(Receipt("T-SCREEN-3"));
                // The history loaded through the engine must list the second receipt, and
                // cancelling by its invoice number must succeed.
                var history = PavoSaleQuery.Load(engine);
                var cancel = engine.CancelCompletedSaleByInvoiceNo(second.ReceiptNo);

                Assert.True(first.Success, first.Message + "\n" + _devices.Output);
                Assert.Equal(PavoSaleGuard.AlreadyCompletedMessage, replay.Message);
                Assert.True(second.Success, second.Message);
                Assert.NotEqual(first.ReceiptNo, second.ReceiptNo);
                Assert.Contains(history.Rows, r => r.InvoiceNo == second.ReceiptNo);
                Assert.True(cancel.Success, cancel.Message);
            }
        }

        [Fact]
        public void Hugin_custom_slip_reaches_the_register_and_a_charge_slip_needs_a_collection()
        {
            string serial, message;
            // Pairing has to succeed before either slip is sent.
            Assert.True(HuginPcLinkConnection.Pair(out serial, out message), message);

            var slip = HuginPcLinkCustomSlip.Execute();
            var charge = HuginPcLinkChargeAccount.Execute();

            Assert.True(slip.ApiSuccess, slip.Error + "\n" + _devices.Output);
            Assert.False(string.IsNullOrEmpty(slip.DocumentId));
            // The new database holds no customer collection, so the charge-account slip is
            // expected to fail with this message instead of being sent.
            Assert.Equal("Gönderilebilir gerçek cari tahsilat kaydı yok.", charge.Error);
        }
    }
}
