// Cloud sync jobs through the program's own services, against the cloud stand-in (stubs/CloudApi),
// which each test starts on a free loopback port with its own data folder and its seed catalog.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BrilaTro.Data;
using BrilaTro.Services;
using BrilaTro.Services.DesktopUpdate;
using Dapper;
using Xunit;

namespace BrilaTro.Tests
{
    /// <summary>
    /// xUnit builds one instance per test and calls Dispose after it. Each test therefore gets its
    /// own database, settings profile and CloudApi process, and the shared "LocalDb" collection
    /// keeps it from running alongside the other class.
    /// </summary>
    [Collection("LocalDb")]
    public sealed class CloudSyncTests : IDisposable
    {
        /// <summary>
        /// This is the cloud id of a product in the server's seed catalog. A full sync stores it
        /// with price 10, and the incremental test raises that to 12.5.
        /// </summary>
        private const string Water = "5b1f7a10-8d2c-4e8e-b0a4-000000000001";
        /// <summary>
        /// This folder holds pos.db and, under "cloud", the server's data folder. Dispose deletes
        /// it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "cloudsync-" + Guid.NewGuid().ToString("N"));
        private readonly string _base;
        private readonly Process _server;
        private readonly AppSettingsService _settings = new AppSettingsService();

        /// <summary>
        /// The steps run in this order: pick a free port, point the database at this test's folder
        /// and initialize it, store the profile the sync services read, then start the server and
        /// wait for /health.
        /// </summary>
        public CloudSyncTests()
        {
            Directory.CreateDirectory(_dir);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _base = "http://127.0.0.1:" + port + "/";
            LocalDbContext.ConfigureDatabasePath(Path.Combine(_dir, "pos.db"));
            LocalDbInitializer.Initialize();
            // These are key/value rows. The key, tenant 4 and firm 90011 match the headers Send
            // uses. The device code gets a new GUID, so each test appears as a different till.
            string[,] profile =
            {
                { "CloudBaseUrl", _base }, { "ApiKey", "local-sync-test-key" }, { "PosApiKey", "local-sync-test-key" },
                { "TenantId", "4" }, { "PosTenantId", "4" }, { "FirmaId", "90011" }, { "PosFirmaId", "90011" },
                { "PosDeviceCode", "TORTADOR-POS-" + Guid.NewGuid().ToString().ToUpperInvariant() }, { "PosSyncEnabled", "true" }
            };
            for (int i = 0; i < profile.GetLength(0); i++)
                _settings.Upsert(profile[i, 0], profile[i, 1]);

            // Started last, so that nothing after it in the constructor can fail and leave it running.
            string dll = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "../../../../stubs/CloudApi/bin/Debug/net10.0/CloudApi.dll"));
            // stdout and stderr are redirected and read asynchronously below. That keeps both
            // pipes drained, so the child process does not stall on a full output buffer.
            _server = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --port " + port + " --data \"" + Path.Combine(_dir, "cloud") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            _server.BeginOutputReadLine();
            _server.BeginErrorReadLine();
            // Health is polled up to 100 times, 200 ms apart (about 20 s). If the server never
            // reports healthy, the constructor still returns and the test fails at its first call.
            for (int i = 0; i < 100 && !Healthy(); i++)
                Thread.Sleep(200);
        }

        public void Dispose()
        {
            // The process is killed and then given up to 5 s to exit. An InvalidOperationException
            // is ignored so the rest of the cleanup still runs.
            try { _server.Kill(); _server.WaitForExit(5000); } catch (InvalidOperationException) { }
            // The suspended state lives in static FirmSuspensionService, so it is cleared here.
            // Without this, a test that suspends the firm would affect the next one.
            if (FirmSuspensionService.IsSuspended)
                FirmSuspensionService.SetSuspendedState(false, _settings);
            // Connections are released before the folder is deleted so pos.db is not held open. An
            // IOException during the delete is ignored.
            LocalDbContext.ReleaseAllConnections();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void FullCatalogSync_StoresCloudProductsAndCategories()
        {
            // The expected values come from the server's seed catalog: 7 active products with a
            // cloud id, Water at 10, a group named Manav, and barcode 8690000000066 with
            // multiplier 6.
            ProductBootstrapResult result = FullSync();

            Assert.True(result.Success, result.Message);
            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                Assert.Equal(7, cn.ExecuteScalar<int>("SELECT COUNT(1) FROM Products WHERE CloudId IS NOT NULL AND IsActive = 1"));
                Assert.Equal(10.0, cn.ExecuteScalar<double>("SELECT Price FROM Products WHERE CloudId = @Water", new { Water }));
                Assert.Equal(1, cn.ExecuteScalar<int>("SELECT COUNT(1) FROM ProductGroups WHERE Name = 'Manav'"));
                Assert.Equal(6.0, cn.ExecuteScalar<double>("SELECT Multiplier FROM ProductAlternativeBarcodes WHERE Barcode = '8690000000066'"));
            }
        }

        [Fact]
        public void IncrementalSync_AppliesCloudPriceChangeAndAdvancesVersion()
        {
            Assert.True(FullSync().Success);
            // This is the change version left by the full sync. The incremental sync must raise it
            // after it picks up the change.
            long before = long.Parse(_settings.GetValue("ProductsLastChangeVersion"));
            // The product is changed on the server directly. The local Price must then take
            // salePrice (12.5), not salePrice2 (9.5) or salePrice3 (9).
            Send("api/pos-sync/products/upsert", "{\"products\":[{\"productId\":\"" + Water + "\",\"productName\":\"Su 0,5 L\","
                + "\"salePrice\":12.5,\"salePrice2\":9.5,\"salePrice3\":9,\"stockQuantity\":240,\"vatRate\":1,\"isActive\":true}]}");

            ProductBootstrapResult inc = new ProductIncrementalSyncService(_settings).SyncAsync("test").GetAwaiter().GetResult();

            Assert.NotNull(inc);
            Assert.True(inc.Success, inc.Message);
            using (var cn = LocalDbContext.CreateOpenConnection())
                Assert.Equal(12.5, cn.ExecuteScalar<double>("SELECT Price FROM Products WHERE CloudId = @Water", new { Water }));
            Assert.True(long.Parse(_settings.GetValue("ProductsLastChangeVersion")) > before);
        }

        [Fact]
        public void PendingSaleAndCustomerCollection_AreSentAndMarkedSynced()
        {
            // The seeded data holds local sale LOCAL-CASH-1. Customer 7 is given a cloud account
            // id so its 40 cash collection can go out in the same run.
            LocalIntegrationProfile.SeedPendingSales();
            using (var cn = LocalDbContext.CreateOpenConnection())
                cn.Execute("INSERT INTO Customers (Id, FullName, Balance, CloudCariId) VALUES (7, 'Ahmet Yılmaz', 90, 'c3d4e5f6-0000-4000-8000-000000000001')");
            CustomerCollectionService.RecordCollection(7, "Ahmet Yılmaz", 40m, "Cash", null, "Kasiyer", null, null, null);

            // A single run must send both the pending sale and the collection with no failures.
            PosSyncRunResult run = new PosSyncClientService(_settings).SyncPendingSalesAsync().GetAwaiter().GetResult();

            Assert.Equal(0, run.Failed);
            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                Assert.Equal("Synced", cn.ExecuteScalar<string>("SELECT SyncStatus FROM LocalSales WHERE LocalSaleId = 'LOCAL-CASH-1'"));
                // The document number the server assigns starts with "PSF". The sale must also
                // appear in the server's sales changes since 2000.
                Assert.StartsWith("PSF", cn.ExecuteScalar<string>("SELECT CloudDocumentNo FROM LocalSales WHERE LocalSaleId = 'LOCAL-CASH-1'"));
            }
            Assert.Contains("LOCAL-CASH-1", Send("api/pos-sync/sales/changes?since=2000-01-01T00:00:00Z", null));
            using (var cn = LocalDbContext.CreateOpenConnection())
                Assert.Equal("Synced", cn.ExecuteScalar<string>("SELECT SyncStatus FROM CustomerCollections WHERE CustomerId = 7"));
        }

        [Fact]
        public void PaymentsOfACustomerTheCloudRefuses_DoNotHoldBackALaterPayment()
        {
            // The cloud refuses a customer without a name, so its payments never get a cloud id.
            using (var cn = LocalDbContext.CreateOpenConnection())
                cn.Execute("INSERT INTO Customers (Id, FullName, Balance) VALUES (8, '', 0);"
                    + "INSERT INTO Customers (Id, FullName, Balance, CloudCariId) VALUES (7, 'Ahmet Yılmaz', 90, 'c3d4e5f6-0000-4000-8000-000000000001')");
            // Customer 8's 50 payments are recorded before customer 7's and are refused each time.
            // The later payment must still reach Synced.
            for (int i = 0; i < 50; i++)
                CustomerCollectionService.RecordCollection(8, "", 1m, "Cash", null, "Kasiyer", null, null, null);
            CustomerCollectionService.RecordCollection(7, "Ahmet Yılmaz", 40m, "Cash", null, "Kasiyer", null, null, null);

            // Two runs are allowed, so customer 7's payment may only go out on the second run.
            new PosSyncClientService(_settings).SyncPendingSalesAsync().GetAwaiter().GetResult();
            new PosSyncClientService(_settings).SyncPendingSalesAsync().GetAwaiter().GetResult();

            using (var cn = LocalDbContext.CreateOpenConnection())
                Assert.Equal("Synced", cn.ExecuteScalar<string>("SELECT SyncStatus FROM CustomerCollections WHERE CustomerId = 7"));
        }

        [Fact]
        public void RefusingLicenceServer_LocksStartupGate_AndPassiveFirmSuspends()
        {
            // Order matters here: each check sees the firm state set by the Send before it. The
            // first gate runs against an active firm and must lock for an expired licence.
            WorkPermitEvaluation expired = WorkPermitService.RunStartupGate(_settings);
            // The admin/firm call switches the firm's active flag on the server.
            Send("admin/firm", "{\"active\":false}");
            WorkPermitEvaluation passive = WorkPermitService.RunStartupGate(_settings);
            FirmStatusCheckResult whilePassive = FirmSuspensionService.CheckFirmStatusOnlineAsync(_settings).GetAwaiter().GetResult();
            Send("admin/firm", "{\"active\":true}");
            // After reactivation, the online check must report Active and also clear the static
            // suspended flag itself, before Dispose would reset it.
            FirmStatusCheckResult reactivated = FirmSuspensionService.CheckFirmStatusOnlineAsync(_settings).GetAwaiter().GetResult();

            Assert.Equal(WorkPermitKind.Locked, expired.Kind);
            Assert.Equal(WorkPermitFailureReason.LicenseExpired, expired.Reason);
            Assert.Equal(WorkPermitKind.Locked, passive.Kind);
            Assert.Equal(WorkPermitFailureReason.FirmSuspended, passive.Reason);
            Assert.Equal(FirmStatusCheckResult.Passive, whilePassive);
            Assert.Equal(FirmStatusCheckResult.Active, reactivated);
            Assert.False(FirmSuspensionService.IsSuspended);
        }

        [Fact]
        public void GoLiveMovedWhileTheTillHadNoSales_LaterSalesSurviveTheNextStart()
        {
            // The stored go-live is set far in the past. The first call runs while there are no
            // local sales and must return false.
            _settings.Upsert("LastKnownGoLiveUtc", "2000-01-01T00:00:00Z");
            var goLive = new FirmGoLiveLocalSyncService(_settings);
            Assert.False(goLive.TryPurgeLocalSalesIfCloudGoLiveChangedAsync().GetAwaiter().GetResult());
            LocalIntegrationProfile.SeedPendingSales();

            // After sales are seeded, a second call must not delete them, so the earlier go-live
            // change must not count again.
            Assert.False(goLive.TryPurgeLocalSalesIfCloudGoLiveChangedAsync().GetAwaiter().GetResult());
            using (var cn = LocalDbContext.CreateOpenConnection())
                Assert.Equal(1, cn.ExecuteScalar<int>("SELECT COUNT(1) FROM LocalSales WHERE LocalSaleId = 'LOCAL-CASH-1'"));
        }

        [Fact]
        public void QuickMenu_RevisionConflictKeepsLocalChanges()
        {
            Assert.True(FullSync().Success);
            var menu = new FastSaleMenuSyncService(_settings);
            // The initial menu sync records a revision. Local changes are marked before the server
            // simulates a concurrent edit.
            Assert.True(menu.SyncInitialAsync().GetAwaiter().GetResult().Success);
            long revision = FastSaleMenuSyncState.LastRevision(_settings);
            FastSaleMenuSyncState.MarkLocalChanged(_settings);
            Send("admin/quick-menu/concurrent-edit", "{}");

            // The server answers 409. The sync must fail, record an open conflict at revision + 1,
            // and keep the dirty flag so the local changes are not dropped.
            FastSaleMenuSyncResult live = menu.SyncLiveAsync().GetAwaiter().GetResult();

            Assert.False(live.Success);
            Assert.Contains("409", live.Message);
            Assert.True(FastSaleMenuSyncState.HasOpenConflict(_settings, revision + 1));
            Assert.True(FastSaleMenuSyncState.IsDirty(_settings));
        }

        [Fact]
        public void QuickMenu_PendingUnmatchedRetry_DoesNotPutBackAProductRemovedLocally()
        {
            const string Removed = "5b1f7a10-8d2c-4e8e-b0a4-000000000002";
            Assert.True(FullSync().Success);
            var menu = new FastSaleMenuSyncService(_settings);
            Assert.True(menu.SyncInitialAsync().GetAwaiter().GetResult().Success);
            // An unmatched entry for product …0003 waits for a retry. Product …0002 is then
            // removed from the local menu, matched with lower(CloudId) because Removed is lower
            // case.
            FastSaleMenuSyncState.SaveUnmatched(_settings, new[] { new FastSaleUnmatchedProduct
                { GroupId = Guid.Parse("f0e1d2c3-0000-4000-8000-000000000001"), ProductId = Guid.Parse("5b1f7a10-8d2c-4e8e-b0a4-000000000003") } });
            using (var cn = LocalDbContext.CreateOpenConnection())
                cn.Execute("DELETE FROM FastSaleItems WHERE ProductId = (SELECT Id FROM Products WHERE lower(CloudId) = @Removed)", new { Removed });
            FastSaleMenuSyncState.MarkLocalChanged(_settings);

            // The live sync, including that retry, must not put …0002 back locally or into the
            // server's quick menu.
            FastSaleMenuSyncResult live = menu.SyncLiveAsync().GetAwaiter().GetResult();

            Assert.True(live.Success, live.Message);
            using (var cn = LocalDbContext.CreateOpenConnection())
                Assert.Equal(0, cn.ExecuteScalar<int>("SELECT COUNT(1) FROM FastSaleItems WHERE ProductId = (SELECT Id FROM Products WHERE lower(CloudId) = @Removed)", new { Removed }));
            Assert.DoesNotContain(Removed, Send("api/pos-sync/quick-menu", null));
        }

        [Fact]
        public void DesktopUpdate_OffersNewerPackage_AndTheDownloadMatchesItsHash()
        {
            // The package goes straight into the server's data folder, the "cloud" folder passed
            // as --data. It carries version 9.9.9 in its file name and has a single entry.
            string package = Path.Combine(_dir, "cloud", "updates", "BrilaTro-9.9.9.zip");
            using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Create))
                zip.CreateEntry("publish/BrilaTro.exe");
            var client = new DesktopUpdateClient(_settings);
            string downloaded = Path.Combine(_dir, "download.zip");

            // The download uses the offer returned by the check; a null result means no error.
            DesktopUpdateCheckResult offer = client.CheckAsync(CancellationToken.None).GetAwaiter().GetResult();
            string error = client.DownloadAsync(offer, downloaded, null, CancellationToken.None).GetAwaiter().GetResult();

            Assert.True(offer.UpdateAvailable, offer.FailureReason);
            Assert.Equal("9.9.9", offer.Version);
            Assert.Null(error);
            // The SHA-256 of the downloaded file must match the hash the offer carried.
            Assert.True(DesktopUpdateClient.HashesMatch(DesktopUpdateClient.ComputeSha256Hex(downloaded), offer.Sha256));
        }

        [Fact]
        public void HubPersonnelChanged_BringsCloudStaffAndPermissionChangesToTheLoginStore()
        {
            // This is the first full personnel sync. The login yonetici must start out with the
            // Nakit permission.
            new PosPersonnelSyncService(_settings).SyncAllFromCloudAsync().GetAwaiter().GetResult();
            Assert.True(PosOperatorStore.ResolveLoginOperator("yonetici").HasPermission(DesktopPosPermissions.Nakit));
            using (var live = new PosCatalogLiveSyncService(_settings))
            {
                // Restart starts the live connection. The loop waits up to 100 × 100 ms (about 10
                // s) for the hub to connect before the change is pushed.
                live.Restart();
                for (int i = 0; i < 100 && !live.IsHubConnected; i++)
                    Thread.Sleep(100);
                // This replaces the server's personnel: yonetici keeps only DesktopSatis.SatisYap,
                // and a new cashier, mehmet, gets DesktopOdeme.Nakit.
                Send("admin/personnel", "[{\"cloudPersonelId\":\"9e8d7c6b-0000-4000-8000-000000000001\",\"kullaniciId\":1,\"fullName\":\"Yönetici Kullanıcı\",\"login\":\"yonetici\","
                    + "\"rol\":\"Admin\",\"yetkiGrubuAdi\":\"Yönetici\",\"permissions\":[\"DesktopSatis.SatisYap\"]},"
                    + "{\"fullName\":\"Kasiyer Mehmet\",\"login\":\"mehmet\",\"rol\":\"Kasiyer\",\"pin\":\"5678\",\"permissions\":[\"DesktopOdeme.Nakit\"]}]");
                // The loop waits up to about 10 s for the push to reach the login store. Login
                // items are matched by AdSoyad equal to the login "mehmet".
                for (int i = 0; i < 100 && !PosOperatorStore.GetLoginUserItems().Exists(u => u.AdSoyad == "mehmet"); i++)
                    Thread.Sleep(100);
            }

            // These checks run after the live service is disposed. The same push must also have
            // taken Nakit away from yonetici.
            Assert.Contains(PosOperatorStore.GetLoginUserItems(), u => u.AdSoyad == "mehmet");
            Assert.False(PosOperatorStore.ResolveLoginOperator("yonetici").HasPermission(DesktopPosPermissions.Nakit));
        }

        private ProductBootstrapResult FullSync() =>
            new ProductCatalogSyncService(_settings).SyncFromCloudAsync(true).GetAwaiter().GetResult();

        /// <summary>The test's own call to the stand-in: GET without a body, else POST JSON.</summary>
        private string Send(string path, string json)
        {
            using (var http = new HttpClient())
            using (var req = new HttpRequestMessage(json == null ? HttpMethod.Get : HttpMethod.Post, _base + path))
            {
                req.Headers.Add("X-Api-Key", "local-sync-test-key");
                req.Headers.Add("X-Tenant-Id", "4");
                req.Headers.Add("X-Firma-Id", "90011");
                if (json != null)
                    req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                using (HttpResponseMessage res = http.SendAsync(req).GetAwaiter().GetResult())
                {
                    string body = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    Assert.True(res.IsSuccessStatusCode, path + " " + (int)res.StatusCode + " " + body);
                    return body;
                }
            }
        }

        private bool Healthy()
        {
            try
            {
                // Each probe has a 2 s timeout. A refused connection or a timeout while the server
                // is still starting counts as not healthy.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) })
                    return http.GetAsync(_base + "health").GetAwaiter().GetResult().IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
