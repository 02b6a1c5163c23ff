/*
 * Starts the desktop point-of-sale application and doubles as a command-line harness: arguments
 * beginning with "/" pick a self-test, diagnostic dump, seeding task or headless sync that runs
 * and ends the process with an exit code. A normal launch goes through several steps in order.
 * These are the working-directory fix, update health and single-instance checks, recovery of an
 * interrupted file replace, logging, TLS and DevExpress DPI setup, then local SQLite and settings
 * bootstrap. After that come cloud-settings collection, the work-permit gate and finally the login
 * form. The gate shares static state with the OnlineLockRequired listener: StartupGateInProgress,
 * the recorded authoritative deny and two Interlocked flags decide which side reacts to a cloud
 * lock. Failures in most startup steps are swallowed or logged so the login form can still open.
 */
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using FastReport;
using BrilaTro.Data;
using BrilaTro.Forms;
using BrilaTro.Services;
using BrilaTro.Services.DesktopUpdate;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace BrilaTro
{
    static class Program
    {
        /// <summary>
        /// Named mutex held for the whole process lifetime once acquired; keeping it in a static
        /// field prevents it from being collected and released early. Only
        /// ReleaseSingleInstanceMutex disposes it, on the path where this copy gives way to a
        /// running one.
        /// </summary>
        private static Mutex _singleInstanceMutex;
        /// <summary>
        /// 0/1 flag flipped with Interlocked.Exchange so the OnlineLockRequired handler is attached
        /// at most once per process.
        /// </summary>
        private static int _startupLicenseListener;
        /// <summary>
        /// 0/1 flag marking that a renewal flow started by OnStartupOnlineLock is open; later lock
        /// events are dropped until it is reset to 0 in that flow's finally block or its failure
        /// path.
        /// </summary>
        private static int _startupLockUi;

        /// <summary>
        /// Gives verify runs a console window; their Console output is then redirected to the temp
        /// verify log, so text lands in the file rather than the window.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AllocConsole();

        /// <summary>
        /// WinForms, the common dialogs and DevExpress need the single-threaded apartment on the UI
        /// thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Runs before anything else so that relative paths used later, including a relative
            // "/db:" path, resolve against the executable's folder instead of wherever the
            // shortcut or shell started the process.
            EnsurePaygoWorkingDirectory();
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                // Non-Exception throw objects are wrapped so the crash log still gets their text.
                WriteStartupCrash(e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject)));
            };

            try
            {
                // Everything else lives in RunMain so one catch covers the whole startup; an
                // exception there is logged and shown, and then Main returns and the process ends.
                RunMain(args);
            }
            catch (Exception ex)
            {
                WriteStartupCrash(ex);
                try
                {
                    // The dialog itself is wrapped because it may fail when the exception came
                    // from UI or DevExpress initialization.
                    MessageBox.Show("PelvaZa POS açılırken hata oluştu." + Environment.NewLine + Environment.NewLine + ex.Message + Environment.NewLine + Environment.NewLine + "Ayrıntılar: %LOCALAPPDATA%\\BrilaTro\\logs\\startup-crash.log",
                        "PelvaZa POS", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Walks the launch pipeline top to bottom; every special argument branch either exits the
        /// process or returns before Application.Run, so only a plain launch reaches the login
        /// form.
        /// </summary>
        private static void RunMain(string[] args)
        {
            // Falls back to the raw command line, dropping element 0 (the executable path), when
            // the runtime passed no arguments.
            if (args == null || args.Length == 0)
            {
                try
                {
                    args = Environment.GetCommandLineArgs().Skip(1).ToArray();
                }
                catch
                {
                }
            }

            // Dev/verify: CLI başlangıç + DevExpress + veritabanı yok (aksi halde exit 0, log oluşmaz).
            if (args != null && args.Any(a => a != null && a.StartsWith("/verify-", StringComparison.OrdinalIgnoreCase)))
            {
                // Any argument starting with "/verify-" enters this block, but only the names
                // listed inside it exit here; others such as "/verify-desktop-update" fall through
                // to the later checks with the console and log already redirected.
                try
                {
                    AllocConsole();
                }
                catch
                {
                }

                try
                {
                    // The log is truncated with the argument list first, then reopened for append
                    // with AutoFlush so every line is on disk even when Environment.Exit ends the
                    // process without disposing the writer.
                    var verifyLog = Path.Combine(Path.GetTempPath(), "tortador-desktop-verify.log");
                    File.WriteAllText(verifyLog, "started args=" + string.Join(" ", args) + Environment.NewLine, Encoding.UTF8);
                    var verifyWriter = new StreamWriter(verifyLog, append: true, encoding: Encoding.UTF8) { AutoFlush = true };
                    Console.SetOut(verifyWriter);
                    Console.SetError(verifyWriter);
                }
                catch
                {
                }

                if (args.Any(a => string.Equals(a, "/verify-quick-menu-sync", StringComparison.OrdinalIgnoreCase)))
                {
                    // This branch runs before the normal database bootstrap further down, so the
                    // SQLite provider has to be registered here itself.
                    SQLitePCL.Batteries_V2.Init();
                    // Test sadece başarılı menü sync sonucuyla geçer.
                    var settings = new AppSettingsService();
                    var sync = new FastSaleMenuSyncService(settings);
                    var result = sync
                        .SyncInitialAsync(CancellationToken.None)
                        .GetAwaiter()
                        .GetResult();
                    // Exit code is 0 only when the sync result reports success, 1 otherwise.
                    Console.WriteLine($"RESULT: Success={result.Success} Scenario={result.Scenario} Message={result.Message}");
                    Environment.Exit(result.Success ? 0 : 1);
                    return;
                }

                if (args.Any(a => string.Equals(a, "/verify-sale-sync", StringComparison.OrdinalIgnoreCase)))
                {
                    // The self-test's return value becomes the process exit code; the following
                    // branches work the same way, and the first matching argument wins in the
                    // order written.
                    Environment.Exit(SaleSyncSelfTest.Run());
                    return;
                }

                if (args.Any(a => string.Equals(a, "/verify-stage4-sync", StringComparison.OrdinalIgnoreCase)))
                {
                    Environment.Exit(OfflineSaleQueueSelfTest.Run());
                    return;
                }

                if (args.Any(a => string.Equals(a, "/verify-stage5-catalog", StringComparison.OrdinalIgnoreCase)))
                {
                    Environment.Exit(CatalogPagingSelfTest.Run());
                    return;
                }

                if (args.Any(a => string.Equals(a, "/verify-stage6-signalr", StringComparison.OrdinalIgnoreCase)))
                {
                    Environment.Exit(SignalRReconnectSelfTest.Run());
                    return;
                }

                if (args.Any(a => string.Equals(a, "/verify-change-tracking", StringComparison.OrdinalIgnoreCase)))
                {
                    Environment.Exit(ChangeTrackingSelfTest.Run());
                    return;
                }

                if (args.Any(a => string.Equals(a, "/verify-upgrade", StringComparison.OrdinalIgnoreCase)))
                {
                    Environment.Exit(UpgradeSelfTest.Run());
                    return;
                }

                if (args.Any(a => string.Equals(a, "/verify-raf-etiketi", StringComparison.OrdinalIgnoreCase)))
                {
                    Environment.Exit(ShelfLabelSelfTest.Run());
                    return;
                }
                if (args.Any(a => string.Equals(a, "/verify-cash-sale-fallback", StringComparison.OrdinalIgnoreCase)))
                {
                    Environment.Exit(CashSaleOfflineFallbackSelfTest.Run());
                    return;
                }
                if (args.Any(a => string.Equals(a, "/verify-info-receipt-print", StringComparison.OrdinalIgnoreCase)))
                {
                    Environment.Exit(InfoReceiptPrintDecisionSelfTest.Run());
                    return;
                }
                if (args.Any(a => string.Equals(a, "/verify-basket-closing-guard", StringComparison.OrdinalIgnoreCase)))
                {
                    Environment.Exit(BasketClosingGuardSelfTest.Run());
                    return;
                }
            }

            // Runs for every launch that reaches this point, before the single-instance check can
            // end the process.
            DesktopUpdateCoordinator.NotifyStartupHealthIfNeeded(args);

            // A false result means another copy already owns the mutex and was brought to the
            // front, so this copy just returns and the process ends.
            if (!EnsureSingleInstance(args))
            {
                return;
            }

            // When an update was left mid-replace, the updater has been relaunched in recovery
            // mode with this process id, and this process exits so it stops holding the
            // application files.
            if (TryRecoverIncompleteReplace(args))
            {
                Environment.Exit(0);
                return;
            }

            try
            {
                FiscalDiagnosticLog.Initialize();
            }
            catch
            {
            }

            try
            {
                PdfLauncherService.InitializeFastReportPreviewHooks();
            }
            catch
            {
            }

            // DevExpress/FastReport yüklenmeden önce: .NET TLS varsayılanı (IIS 1.2 zorunluysa bağlantı hatası).
            ServicePointManager.Expect100Continue = false;
            // Assigning the enum replaces the whole allowed set, so outgoing HTTPS from this
            // process uses TLS 1.2 only; Expect100Continue=false above skips the extra
            // 100-continue round trip before request bodies.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Both read their own switches from the arguments here, before any UI exists;
            // PosUiPerfProfiler.Enabled later decides between the profiling branch and the normal
            // startup.
            PosUiPerfProfiler.Configure(args);
            Services.DevExpressUrunWarmup.ConfigureFromArgs(args);

            if (args != null && args.Any(a => string.Equals(a, "/verify-desktop-update", StringComparison.OrdinalIgnoreCase)))
            {
                // These later verify branches run after logging and TLS are configured but before
                // DevExpress, visual styles or the local database are set up.
                Environment.Exit(DesktopUpdateSelfTest.Run());
                return;
            }
            if (args != null && args.Any(a => string.Equals(a, "/verify-inpos-card", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(InPosCardFinalizerSelfTest.Run());
                return;
            }
            if (args != null && args.Any(a => string.Equals(a, "/verify-cart-fluid", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(CartFluidLayoutSelfTest.Run());
                return;
            }
            if (args != null && args.Any(a => string.Equals(a, "/verify-definitions-fluid", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(DefinitionsFluidLayoutSelfTest.Run());
                return;
            }
            if (args != null && args.Any(a => string.Equals(a, "/verify-fastsale-fluid", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(FastSaleFluidSelfTest.Run());
                return;
            }
            if (args != null && args.Any(a => string.Equals(a, "/verify-inpos-connect-gate", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(InPosConnectGateSelfTest.Run());
                return;
            }
            if (args != null && args.Any(a => string.Equals(a, "/verify-yazarkasa-baglan", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(YazarkasaBaglanButtonSelfTest.Run());
                return;
            }
            if (args != null && args.Any(a => string.Equals(a, "/verify-barcode-scan", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(BarcodeScanSelfTest.Run());
                return;
            }
            if (args != null && args.Any(a => string.Equals(a, "/verify-yazarkasa-defaults", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(YazarkasaDefaultsSelfTest.Run());
                return;
            }
            if (args != null && args.Any(a => string.Equals(a, "/verify-shift-isolation", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(PosShiftIsolationSelfTest.Run());
                return;
            }
            if (args != null && args.Any(a => string.Equals(a, "/verify-shiftid-migration", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(LocalDbShiftIdMigrationSelfTest.Run());
                return;
            }
            if (args != null && args.Any(a => string.Equals(a, "/verify-unmatched-product", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(CatalogUnmatchedProductSelfTest.Run());
                return;
            }
            if (args != null && args.Any(a => string.Equals(a, "/verify-align-product-vat", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(AlignProductVatSelfTest.Run());
                return;
            }
            if (args != null && args.Any(a => string.Equals(a, "/verify-device-identity", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(PosDeviceIdentitySelfTest.Run());
                return;
            }
            if (args != null && args.Any(a => string.Equals(a, "/verify-work-permit-gate", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(WorkPermitGateSelfTest.Run());
                return;
            }
            if (args != null && args.Any(a => string.Equals(a, "/verify-product-group-sync", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(ProductGroupCatalogSyncSelfTest.Run());
                return;
            }
            if (args != null && args.Any(a => string.Equals(a, "/verify-open-cart-price", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(OpenCartPriceSelfTest.Run());
                return;
            }
            if (args != null && args.Any(a => string.Equals(a, "/verify-customer-sync", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(CustomerCatalogSyncSelfTest.Run());
                return;
            }
            if (args != null && args.Any(a => string.Equals(a, "/verify-basket-discount", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(PosBasketDiscountSelfTest.Run());
                return;
            }
            if (args != null && args.Any(a => string.Equals(a, "/verify-tenant-reset", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(LocalTenantResetSelfTest.Run());
                return;
            }
            if (args != null && args.Any(a => string.Equals(a, "/test-products-form-hold", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(ProductsFormLifecycleSelfTest.Run());
                return;
            }
            if (args != null && args.Any(a => string.Equals(a, "/test-urun-open-perf", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(UrunOpenPerfSelfTest.Run(withWarmup: false));
                return;
            }
            if (args != null && args.Any(a => string.Equals(a, "/test-fast-sale-card-perf", StringComparison.OrdinalIgnoreCase)))
            {
                // Returning lets Mono abort the sale screen's sync threads, whose usings roll their
                // transactions back; Environment.Exit left them open for the finalizers to close.
                Environment.ExitCode = FastSaleCardOpenPerfSelfTest.Run();
                return;
            }
            if (args != null && args.Any(a => string.Equals(a, "/test-urun-open-perf-warmup", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(UrunOpenPerfSelfTest.Run(withWarmup: true));
                return;
            }

            // These three flags are read now but acted on only after the local database bootstrap,
            // so the dumps see an initialized data folder.
            bool dumpResponsiveUi = args != null
                                     && args.Any(a => string.Equals(a, "/dump-responsive-ui", StringComparison.OrdinalIgnoreCase));
            bool dumpUiVersion = args != null
                                     && args.Any(a => string.Equals(a, "/dump-ui-version", StringComparison.OrdinalIgnoreCase));
            bool runCustomersUiSelfTest = args != null
                                     && args.Any(a => string.Equals(a, "/dump-customers-ui", StringComparison.OrdinalIgnoreCase));

            try
            {
                DevExpress.XtraEditors.WindowsFormsSettings.LoadApplicationSettings();
                OperatingSystem os = Environment.OSVersion;
                // NT 6.1 and earlier (Windows 7 and older) get system-wide DPI awareness; newer
                // versions get per-monitor awareness. Example: 6.1 takes the first branch, 6.2 and
                // 10.0 the second.
                if (os.Platform == PlatformID.Win32NT && (os.Version.Major < 6 || (os.Version.Major == 6 && os.Version.Minor <= 1)))
                {
                    DevExpress.XtraEditors.WindowsFormsSettings.SetDPIAware();
                }
                else
                {
                    DevExpress.XtraEditors.WindowsFormsSettings.SetPerMonitorDpiAware();
                }
                DevExpress.XtraEditors.WindowsFormsSettings.AllowAutoScale = DevExpress.Utils.DefaultBoolean.True;
            }
            catch
            {
            }

            // Both calls have to happen before the first form or control is created, or they have
            // no effect on it.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // Archive-folder, diagnostic-log and logging failures here are ignored so they
                // cannot stop the application from opening.
                GunSonuArchiveService.EnsureArchiveFolder();
            }
            catch
            {
            }

            try
            {
                SqliteDiagLog.EnsureStarted();
            }
            catch
            {
            }

            try
            {
                // Runs first inside the database try: a "/db:" path equal to the default database
                // throws, landing in the catch below, which reports it, and the rest of the local
                // setup is skipped.
                ApplyIsolatedTestDatabaseArgument(args);

                LocalAppDataBootstrap.EnsureResult bootstrapResult = LocalAppDataBootstrap.EnsureReady();
                try
                {
                    // Repeated after EnsureReady, since the earlier attempt's failure was
                    // swallowed; this gives the SQLite diagnostic log another start now that the
                    // local data folder has been prepared.
                    SqliteDiagLog.EnsureStarted();
                }
                catch
                {
                }
                LocalAppDataBootstrap.TryAppendLog(
                    "startup-db-init.log",
                    "LocalAppData ready root=" + LocalAppDataBootstrap.RootDirectory +
                    " logsWritable=" + bootstrapResult.LogsWritable + " db=" + LocalAppDataBootstrap.DatabaseFilePath);
                LocalAppDataBootstrap.TryAppendLog("startup-db-init.log", "Program.Main calling SQLitePCL.Batteries_V2.Init()");
                // The SQLite native provider must be registered before LocalDbInitializer or any
                // other code opens a connection.
                SQLitePCL.Batteries_V2.Init();
                LocalAppDataBootstrap.TryAppendLog("startup-db-init.log", "Program.Main calling LocalDbInitializer.Initialize()");
                Data.LocalDbInitializer.Initialize();
                RetailSectorSettings.Reload();
                // "/seed-local-profile" seeds here, then lets identity, catalog and URL
                // normalization run before the second check below prints the profile and exits.
                if (HasArg(args, "/seed-local-profile"))
                {
                    LocalIntegrationProfile.Seed();
                }
                try
                {
                    // Device identity and catalog-scope failures are only logged, so startup
                    // continues with whatever identity is already stored.
                    PosDeviceIdentity.Ensure(new AppSettingsService());
                }
                catch (Exception idEx)
                {
                    LocalAppDataBootstrap.TryAppendLog("startup-db-init.log", "PosDeviceIdentity: " + idEx.Message);
                }

                YazarkasaIniStore.EnsureDefaultsIfMissing();
                try
                {
                    LocalCatalogScopeGuard.EnsureBoundIdentityOrResetIfDrift(new AppSettingsService());
                }
                catch (Exception catGuardEx)
                {
                    LocalAppDataBootstrap.TryAppendLog("startup-db-init.log", "Bound identity check: " + catGuardEx.Message);
                }
                CloudApiUrlStartupGuard.NormalizeAndLog(new AppSettingsService());
                if (HasArg(args, "/seed-local-profile"))
                {
                    LocalIntegrationProfile.PrintProfile();
                    Environment.Exit(0);
                    return;
                }
                if (HasArg(args, "/enqueue-offline-reports"))
                {
                    LocalIntegrationProfile.EnqueueOfflineReports();
                    Environment.Exit(0);
                    return;
                }
                if (HasArg(args, "/seed-local-sales"))
                {
                    LocalIntegrationProfile.SeedPendingSales();
                    Environment.Exit(0);
                    return;
                }
                if (HasArg(args, "/queue-status"))
                {
                    LocalIntegrationProfile.PrintQueueStatus();
                    Environment.Exit(0);
                    return;
                }
                // Headless sync path; it exits inside RunHeadlessPosSyncAndExit, so the return
                // only ends this method's flow on paper.
                if (args != null && args.Any(a => string.Equals(a, "/sync-now", StringComparison.OrdinalIgnoreCase)))
                {
                    RunHeadlessPosSyncAndExit();
                    return;
                }

                if (!PosUiPerfProfiler.Enabled)
                {
                    // Skipped in profiling mode so the diagnostic does not add time to the
                    // measured startup.
                    ProductImageCardStartupDiagnostic.RunOnce();
                }
                try
                {
                    // Eski, senkronize edilmiş satışları retention'a göre temizler (başarısız olursa uygulamayı bloklamaz)
                    new PosLocalSalesRetentionService(null).PurgeSyncedOlderThanRetention();
                }
                catch
                {
                    // ignored
                }
            }
            catch (Exception dbEx)
            {
                // In profiling mode the error is recorded as a profiler mark instead of a modal
                // box, which would stall an unattended run; either way startup continues past the
                // failure.
                if (!PosUiPerfProfiler.Enabled)
                {
                    XtraMessageBox.Show("Yerel veri / veritabanı hazırlanamadı:\n\n" + dbEx.Message + "\n\nBeklenen klasör:\n" + LocalAppDataBootstrap.RootDirectory,
                        "PelvaZa POS", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    PosUiPerfProfiler.Mark("db-init-error " + dbEx.Message);
                }
            }

            if (dumpUiVersion)
            {
                DumpLoginUiVersionAndExit();
                return;
            }

            if (runCustomersUiSelfTest)
            {
                Environment.Exit(CustomersFormUiSelfTest.Run());
                return;
            }

            if (dumpResponsiveUi)
            {
                try
                {
                    // Opens the main window at a fixed 1366x768 size, pumps messages 40 times with
                    // 50 ms sleeps (about 2 seconds) so layout settles, writes the runtime layout
                    // log and exits 0, or 1 if anything throws.
                    using (var main = new MainForm("layout-dump"))
                    {
                        main.StartPosition = FormStartPosition.Manual;
                        main.WindowState = FormWindowState.Normal;
                        main.FormBorderStyle = FormBorderStyle.Sizable;
                        main.Bounds = new Rectangle(40, 40, 1366, 768);
                        main.Show();
                        for (int i = 0; i < 40; i++)
                        {
                            Application.DoEvents();
                            System.Threading.Thread.Sleep(50);
                        }

                        main.LogResponsiveUiRuntime("dump-responsive-ui-1366x768");
                        Console.WriteLine("Runtime log: %LOCALAPPDATA%\\BrilaTro\\logs\\responsive-ui-runtime.log");
                        main.Close();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("dump-responsive-ui failed: " + ex);
                    Environment.Exit(1);
                    return;
                }

                Environment.Exit(0);
                return;
            }

            if (PosUiPerfProfiler.Enabled)
            {
                try
                {
                    AppSettingsService profSettings = new AppSettingsService();
                    // Network state starts from the last persisted online flag, defaulting to
                    // offline when none was saved.
                    NetworkService.SeedFromPersistedState(profSettings.GetBool("LastOnlineState", false));
                    // In profiling mode the work-permit gate runs without any lock or renewal UI
                    // and its errors are ignored; the runner then takes over and the login form is
                    // never shown.
                    if (!PosUiPerfProfiler.SkipWorkPermitGate && PosBootstrapGuard.HasMinimumCloudCatalogSettings(profSettings))
                    {
                        try { WorkPermitService.RunStartupGate(profSettings); } catch { /* perf mod */ }
                    }
                }
                catch
                {
                }

                PosUiPerfRunner.TryRun();
                return;
            }

            try
            {
                AppSettingsService appSettings = new AppSettingsService();
                // The identity log is written before and after the connection form so the two
                // entries show whether the form changed the stored cloud settings.
                NetworkService.SeedFromPersistedState(appSettings.GetBool("LastOnlineState", false));
                LogStartupCloudIdentity(appSettings);
                if (!PosBootstrapGuard.HasMinimumCloudCatalogSettings(appSettings))
                {
                    // Missing API key, tenant or firm settings open the connection form once; the
                    // check after it decides whether the gate runs at all.
                    using (var settingsForm = new CloudConnectionForm())
                    {
                        settingsForm.ShowDialog();
                    }
                    LogStartupCloudIdentity(appSettings, "after-cloud-form");
                }

                if (!PosBootstrapGuard.HasMinimumCloudCatalogSettings(appSettings))
                {
                    // With settings still missing, only a warning is shown: account sync, the
                    // license listener, the gate and suspension monitoring are all skipped, and
                    // the login form still opens.
                    XtraMessageBox.Show("Bulut API ayarları eksik.\n\nAPI Key, Tenant ID ve Firma ID değerlerini \"Bulut Bağlantı\" ekranından kaydedin.", "PelvaZa POS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    // Account sync and the license listener start before the gate, so an online
                    // lock raised during the gate reaches OnStartupOnlineLock.
                    PosAccountSyncRunner.RunInBackground(appSettings, "program-startup");
                    EnsureStartupLicenseListener();

                    // A failed gate returns before Application.Run, so the process ends without
                    // showing the login form.
                    if (!TryPassWorkPermitGate(appSettings))
                    {
                        return;
                    }

                    // Suspension monitoring starts only after the gate has let startup continue.
                    FirmSuspensionService.Initialize(appSettings);
                    FirmSuspensionService.StartMonitoring(appSettings);
                }
            }
            catch (Exception uiEx)
            {
                // Any exception in the connection or gate sequence is shown as a warning, and
                // startup still proceeds to the update check and login.
                XtraMessageBox.Show("Bağlantı ekranı açılamadı:\n" + uiEx.Message, "PelvaZa POS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // The update check starts whether or not cloud settings or the gate succeeded.
            DesktopUpdateCoordinator.BeginCheckWithoutBlocking();

            Form1 login = new Form1();
            DesktopUpdateCoordinator.AttachLogin(login);
            // The login form is the application's main form; the message loop, and with it the
            // process, ends when it closes.
            Application.Run(login);
        }

        /// <summary>
        /// Writes one line per phase: only presence flags for the base URL and API key, while
        /// tenant id, firm id, the minimum-settings result and CloudAuthState (defaulting to "Ok")
        /// are written as values. Errors are swallowed.
        /// </summary>
        private static void LogStartupCloudIdentity(AppSettingsService appSettings, string phase = "startup")
        {
            try
            {
                bool hasMin = PosBootstrapGuard.HasMinimumCloudCatalogSettings(appSettings);
                string baseUrlNorm = CloudApiSettings.GetCloudBaseUrl(appSettings) ?? string.Empty;
                LocalAppDataBootstrap.TryAppendLog(
                    "startup-cloud-identity.log",
                    phase +
                    " CloudBaseUrlPresent=" + (!string.IsNullOrWhiteSpace(baseUrlNorm) ? "true" : "false") +
                    " ApiKeyPresent=" + (!string.IsNullOrWhiteSpace(CloudApiSettings.GetApiKey(appSettings)) ? "true" : "false") +
                    " TenantId=" + (CloudApiSettings.GetTenantId(appSettings) ?? string.Empty) +
                    " FirmaId=" + (CloudApiSettings.GetFirmaId(appSettings) ?? string.Empty) +
                    " HasMinimumCloudCatalogSettings=" + (hasMin ? "true" : "false") +
                    " CloudAuthState=" + (appSettings.GetValue("CloudAuthState", "Ok") ?? string.Empty));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps StartupGateInProgress true for the full gate, including its dialogs, so
        /// OnStartupOnlineLock closes the open dialog instead of opening its own renewal flow;
        /// finally resets it even when the gate throws.
        /// </summary>
        private static bool TryPassWorkPermitGate(AppSettingsService appSettings)
        {
            WorkPermitService.StartupGateInProgress = true;
            try
            {
                return TryPassWorkPermitGateCore(appSettings);
            }
            finally
            {
                WorkPermitService.StartupGateInProgress = false;
            }
        }

        /// <summary>
        /// Returns true when startup may continue to login and false when the process should end.
        /// Suspension is checked first, then the renewal decision, the generic lock, the advance
        /// expiry warning and the offline warning.
        /// </summary>
        private static bool TryPassWorkPermitGateCore(AppSettingsService appSettings)
        {

            WorkPermitEvaluation eval;
            try
            {
                // The gate runs while the intro form is shown; an exception is logged by type name
                // only, with a UTC ISO timestamp, and replaced by a Locked/Unknown evaluation
                // flagged NeedsOnlineRefresh, which then flows through the same checks below.
                eval = StartupIntroForm.RunWhile(() => WorkPermitService.RunStartupGate(appSettings));
            }
            catch (Exception gateEx)
            {
                try
                {
                    string glDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrilaTro", "logs");
                    Directory.CreateDirectory(glDir);
                    SafeFileLogger.AppendText(Path.Combine(glDir, "work-permit.log"),
                        DateTime.UtcNow.ToString("o") + " | startup-gate-error | " + gateEx.GetType().Name + Environment.NewLine, null);
                }
                catch { }

                eval = new WorkPermitEvaluation
                {
                    Kind = WorkPermitKind.Locked,
                    Reason = WorkPermitFailureReason.Unknown,
                    Message = "Çalışma izni kontrolü yapılamadı.",
                    NeedsOnlineRefresh = true
                };
            }

            // A LicenseExpired lock that came with an HTTP status above 0 clears the stored
            // suspended flag. Example: a status of 402 resets FirmSuspended so the suspended
            // screen below is not shown and the renewal path is considered instead.
            bool localSuspended = appSettings.GetBool("FirmSuspended", false);
            if (eval.Kind == WorkPermitKind.Locked
                && eval.Reason == WorkPermitFailureReason.LicenseExpired
                && eval.HttpStatus > 0)
            {
                FirmSuspensionService.SetSuspendedState(false, appSettings);
                localSuspended = false;
            }

            // The stored suspended flag counts only for a lock with no HTTP status (0 or below),
            // meaning no server answer was used. Example: FirmSuspended true plus a Locked
            // evaluation with status 0 shows the suspended screen even when Reason is something
            // else.
            bool treatStaleCacheSuspended = localSuspended
                                            && eval.Kind == WorkPermitKind.Locked
                                            && !(eval.HttpStatus > 0);
            if (eval.Kind == WorkPermitKind.Locked
                && (eval.Reason == WorkPermitFailureReason.FirmSuspended || treatStaleCacheSuspended))
            {
                FirmSuspensionService.SetSuspendedState(true, appSettings);
                // The suspended screen always ends startup here, whatever the dialog returns.
                using (var susLock = new FirmSuspendedLockForm(appSettings))
                {
                    susLock.ShowDialog();
                }
                return false;
            }

            // WorkPermitLockPresenter decides which evaluations go to the payment renewal flow
            // instead of the plain lock form.
            if (WorkPermitLockPresenter.ShouldOpenRenewalScreen(eval))
            {
                return OpenRenewalFromGate(appSettings, eval);
            }

            if (eval.Kind == WorkPermitKind.Locked)
            {
                // The lock form must return OK to let startup continue; any other result,
                // including Abort from TryCloseStartupDialog, ends it.
                using (var lockForm = new WorkPermitLockForm(appSettings, eval))
                {
                    if (lockForm.ShowDialog() != DialogResult.OK)
                    {
                        return false;
                    }
                }
                return true;
            }

            // The advance warning appears only for 1 to 5 remaining days and only once per
            // process. Example: 3 shows it, while 0 or 6 skip it.
            if (eval.Kind == WorkPermitKind.Ok && eval.RenewalWarningDays >= 1 && eval.RenewalWarningDays <= 5 && !WorkPermitService.StartupWarningShown)
            {
                WorkPermitService.StartupWarningShown = true;
                WorkPermitLockForm.ShowAdvanceWarning(appSettings, eval.RenewalWarningDays);
                // A cloud deny that OnStartupOnlineLock recorded through NoteAuthoritativeDeny
                // while the warning was open is acted on here: suspension shows the suspended
                // screen, anything else goes to renewal.
                WorkPermitEvaluation pending = WorkPermitService.PeekAuthoritativeDeny();
                if (WorkPermitService.IsAuthoritativeCloudDeny(pending))
                {
                    if (pending.Reason == WorkPermitFailureReason.FirmSuspended)
                    {
                        FirmSuspensionService.SetSuspendedState(true, appSettings);
                        using (var susLock = new FirmSuspendedLockForm(appSettings))
                        {
                            susLock.ShowDialog();
                        }
                        return false;
                    }
                    return OpenRenewalFromGate(appSettings, pending);
                }
            }

            if (eval.Kind == WorkPermitKind.WarningOffline && !WorkPermitService.StartupWarningShown)
            {
                WorkPermitService.StartupWarningShown = true;
                // The evaluation's own message is preferred; an empty one is replaced by text
                // built from RemainingOffline.
                TortadorMessageBox.Show(null, string.IsNullOrWhiteSpace(eval.Message)
                    ? WorkPermitService.BuildWarningMessage(eval.RemainingOffline)
                    : eval.Message,
                    "PelvaZa POS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // Clears any recorded deny once startup is allowed, so a stale one is not acted on
            // later.
            WorkPermitService.ClearAuthoritativeDeny();
            return true;
        }

        /// <summary>
        /// Shared by the gate and the startup lock listener; a false result means the user did not
        /// end up with a valid permit and the caller ends the process.
        /// </summary>
        private static bool OpenRenewalFromGate(AppSettingsService appSettings, WorkPermitEvaluation eval)
        {
            if (eval == null) eval = new WorkPermitEvaluation();
            // The passed evaluation object itself is changed to LicenseExpired, and the suspended
            // flag is cleared, so whatever follows treats this as an expiry and not a suspension.
            eval.Reason = WorkPermitFailureReason.LicenseExpired;

            FirmSuspensionService.SetSuspendedState(false, appSettings);

            DialogResult pay = PayTrPaymentForm.ShowRenewalModal(null, appSettings,
                                                                 "Lisansınızın süresi dolmuştur. Uygulamayı kullanmaya devam etmek için lisansınızı yenileyiniz.");
            if (pay != DialogResult.OK)
            {
                return false;
            }

            WorkPermitEvaluation pos;
            try
            {
                // Payment success is confirmed with a blocking online check; an exception becomes
                // null, and the lock form below then uses the original evaluation.
                pos = WorkPermitService.ValidateOnlineAsync(appSettings).GetAwaiter().GetResult();
            }
            catch
            {
                pos = null;
            }

            // Only an Ok result skips the lock form; any other result, or no result, still gets
            // one chance to unlock there.
            if (pos != null && pos.Kind == WorkPermitKind.Ok)
            {
                WorkPermitService.ClearAuthoritativeDeny();
                return true;
            }

            using (var lockForm = new WorkPermitLockForm(appSettings, pos ?? eval))
            {
                if (lockForm.ShowDialog() != DialogResult.OK)
                {
                    return false;
                }
            }

            WorkPermitService.ClearAuthoritativeDeny();
            return true;
        }

        private static bool HasArg(string[] args, string name)
        {
            // Exact, case-insensitive match on a whole argument; null entries never match and a
            // null array returns false.
            return args != null && args.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// "/db:&lt;path&gt;" points the local database elsewhere. Example: /db:"tmp\t.db" loses
        /// its four-character prefix and quotes, then resolves against the executable folder set at
        /// startup.
        /// </summary>
        private static void ApplyIsolatedTestDatabaseArgument(string[] args)
        {
            string arg = args == null
                ? null
                : args.FirstOrDefault(a => a != null && a.StartsWith("/db:", StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(arg))
            {
                return;
            }

            string requested = Path.GetFullPath(arg.Substring(4).Trim().Trim('"'));
            string current = Path.GetFullPath(LocalAppDataBootstrap.DatabaseFilePath);
            if (string.Equals(requested, current, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Test profili mevcut masaüstü veritabanını kullanamaz.");
            }

            // This changed path is what RunHeadlessPosSyncAndExit later compares with the default
            // to treat the run as an isolated test profile.
            LocalDbContext.ConfigureDatabasePath(requested);
        }

        /// <summary>
        /// Exit codes: 0 when the first pass had no failures, 1 when it had failures or anything
        /// threw, 3 when an isolated profile points at a non-local API.
        /// </summary>
        private static void RunHeadlessPosSyncAndExit()
        {
            try
            {
                string db = LocalDbContext.DatabaseFilePath;
                string defaultDb = Path.GetFullPath(LocalAppDataBootstrap.DatabaseFilePath);
                bool isolated = !string.Equals(Path.GetFullPath(db), defaultDb,
                    StringComparison.OrdinalIgnoreCase);
                string url = CloudApiSettings.GetCloudBaseUrl(new AppSettingsService());
                Console.WriteLine("SYNC-DB=" + db);
                Console.WriteLine("SYNC-URL=" + url);
                if (isolated)
                {
                    if (!Uri.TryCreate(url, UriKind.Absolute, out Uri probeUri) ||
                        (probeUri.Host != "127.0.0.1" && !probeUri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)))
                    {
                        Console.WriteLine("REFUSE test profile would not stay on the local API.");
                        Environment.Exit(3);
                        return;
                    }
                }

                LocalAppDataBootstrap.TryAppendLog("shift-sync-now.log", "begin db=" + db + " url=" + url);
                PosSyncClientService sync = new PosSyncClientService(null);
                // The same client runs two passes; only the first decides the exit code and is
                // printed, while the repeat pass is only written to the log.
                PosSyncRunResult result = sync.SyncPendingSalesAsync().GetAwaiter().GetResult();
                Console.WriteLine("SYNC-PASS skipped=" + result.Skipped + " attempted=" + result.Attempted +
                                  " synced=" + result.Synced + " failed=" + result.Failed + " reason=" + result.SkipReason);
                LocalAppDataBootstrap.TryAppendLog("shift-sync-now.log",
                    "pass1 skipped=" + result.Skipped + " attempted=" + result.Attempted +
                    " synced=" + result.Synced + " failed=" + result.Failed + " reason=" + result.SkipReason);

                PosSyncRunResult result2 = sync.SyncPendingSalesAsync().GetAwaiter().GetResult();
                LocalAppDataBootstrap.TryAppendLog("shift-sync-now.log",
                    "passRepeat skipped=" + result2.Skipped + " synced=" + result2.Synced + " failed=" + result2.Failed);

                Environment.Exit(result.Failed > 0 ? 1 : 0);
            }
            catch (Exception ex)
            {
                LocalAppDataBootstrap.TryAppendLog("shift-sync-now.log", "error=" + ex);
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Shows the real login form, pumps messages 20 times at 50 ms (about 1 second), reads
        /// labelVersion by a recursive control search and writes it with the file, product,
        /// informational and AppVersionInfo versions.
        /// </summary>
        private static void DumpLoginUiVersionAndExit()
        {
            string exe = Application.ExecutablePath;
            FileVersionInfo fv = FileVersionInfo.GetVersionInfo(exe);
            string informational = null;
            try
            {
                AssemblyInformationalVersionAttribute info =
                    typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                informational = info != null ? info.InformationalVersion : null;
            }
            catch
            {
            }

            string labelVersionText = null;
            using (Form1 login = new Form1())
            {
                login.StartPosition = FormStartPosition.Manual;
                login.WindowState = FormWindowState.Normal;
                login.Show();
                for (int i = 0; i < 20; i++)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(50);
                }

                Control[] found = login.Controls.Find("labelVersion", true);
                Label versionLabel = found != null && found.Length > 0 ? found[0] as Label : null;
                labelVersionText = versionLabel != null ? versionLabel.Text : null;
                login.Close();
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("exe=" + exe);
            sb.AppendLine("ProductVersion=" + (fv.ProductVersion ?? string.Empty));
            sb.AppendLine("FileVersion=" + (fv.FileVersion ?? string.Empty));
            sb.AppendLine("InformationalVersion=" + (informational ?? string.Empty));
            sb.AppendLine("AppVersionInfo.Canonical=" + AppVersionInfo.Canonical);
            sb.AppendLine("AppVersionInfo.Display=" + AppVersionInfo.Display);
            sb.AppendLine("labelVersion.Text=" + (labelVersionText ?? string.Empty));

            // The copy next to the executable is written outside any try, so a failure there goes
            // to Main's crash handling; the temp copy's failure is ignored.
            string sideFile = Path.Combine(Path.GetDirectoryName(exe) ?? Path.GetTempPath(), "tortador-desktop-ui-version.txt");
            File.WriteAllText(sideFile, sb.ToString(), Encoding.UTF8);
            try
            {
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "tortador-desktop-ui-version.txt"), sb.ToString(), Encoding.UTF8);
            }
            catch
            {
            }

            Environment.Exit(0);
        }

        /// <summary>
        /// Sets the current directory to the executable's folder, falling back to the app domain
        /// base directory; when neither is available, or setting it fails, the directory stays
        /// unchanged.
        /// </summary>
        private static void EnsurePaygoWorkingDirectory()
        {
            try
            {
                string exeDir = Path.GetDirectoryName(Application.ExecutablePath);
                if (string.IsNullOrWhiteSpace(exeDir))
                {
                    exeDir = AppDomain.CurrentDomain.BaseDirectory;
                }

                if (string.IsNullOrWhiteSpace(exeDir))
                {
                    return;
                }

                Directory.SetCurrentDirectory(exeDir);
            }
            catch
            {
            }
        }

        #region Single instance

        /// <summary>
        /// İkinci kopyanın açılmasını engeller; varsa açık pencereyi öne alır.
        /// </summary>
        /// <returns>True ise devam et; false ise ikinci kopya kapatilmali.</returns>
        private static bool EnsureSingleInstance(string[] args)
        {
            // Launches coming from the updater with "--after-update" or "--rollback-done" wait for
            // the previous copy to let go of the mutex instead of giving up at once.
            bool afterUpdate = DesktopUpdateCoordinator.HasArg(args, "--after-update")
                               || DesktopUpdateCoordinator.HasArg(args, "--rollback-done");

            try
            {
                // Any argument starting with "/" skips the mutex entirely, so self-tests and dumps
                // can run beside an open copy; the updater flags start with "-" and do not.
                if (args != null && args.Any(a => a != null && a.StartsWith("/", StringComparison.Ordinal)))
                {
                    return true;
                }

                _singleInstanceMutex = new Mutex(false, "Local\\BrilaTro.SingleInstance.V1");
                // A normal launch tries once without waiting; an after-update launch waits up to
                // 30 s, then up to 10 s more below, about 40 s in total, before continuing anyway
                // with a log entry.
                if (TryAcquireSingleInstanceMutex(afterUpdate ? 30000 : 0))
                {
                    return true;
                }
            }
            catch
            {
                // Failing to create or wait on the mutex lets the launch continue rather than
                // blocking it.
                return true;
            }

            if (afterUpdate)
            {
                if (TryAcquireSingleInstanceMutex(10000))
                {
                    return true;
                }

                try
                {
                    LocalAppDataBootstrap.TryAppendLog("startup-crash.log",
                        "after-update mutex wait expired; continuing so updated EXE can open");
                }
                catch
                {
                }

                return true;
            }

            try
            {
                // Reached only for a normal launch that found the mutex owned: the user is told,
                // the other copy's window is raised, and this copy drops its mutex handle and
                // stops.
                MessageBox.Show("PelvaZa POS zaten çalışıyor.", "PelvaZa POS",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch
            {
            }

            BringExistingInstanceToFront();
            ReleaseSingleInstanceMutex();
            return false;
        }

        /// <summary>
        /// Appends a local-time ISO timestamp and the full exception text; any failure, even
        /// creating the logs folder, is swallowed so crash logging cannot throw.
        /// </summary>
        private static void WriteStartupCrash(Exception ex)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro", "logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "startup-crash.log"),
                    DateTime.Now.ToString("o") + " " + (ex != null ? ex.ToString() : "unknown") + Environment.NewLine);
            }
            catch
            {
            }
        }

        private static bool TryAcquireSingleInstanceMutex(int milliseconds)
        {
            try
            {
                // Returns true when ownership was obtained within the timeout; 0 means test once
                // without waiting.
                return _singleInstanceMutex.WaitOne(milliseconds);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means the previous owner ended without releasing it; the wait
                // still grants ownership, so this counts as acquired.
                return true;
            }
        }

        /// <summary>
        /// Closes this process's handle to the mutex and drops the reference; called only on the
        /// path where the wait failed.
        /// </summary>
        private static void ReleaseSingleInstanceMutex()
        {
            try
            {
                if (_singleInstanceMutex != null)
                {
                    _singleInstanceMutex.Dispose();
                }
            }
            catch
            {
            }

            _singleInstanceMutex = null;
        }

        /// <summary>
        /// Returns Process objects the caller must dispose; entries that are skipped or rejected
        /// are disposed here.
        /// </summary>
        private static List<Process> FindOtherInstances()
        {
            List<Process> result = new List<Process>();

            try
            {
                string selfPath = Application.ExecutablePath;
                int selfId = Process.GetCurrentProcess().Id;

                List<Process> sameName = new List<Process>();
                // Collects processes with this executable's name plus those with the two fixed
                // names in the list, skipping a listed name equal to this executable's file name
                // so it is not gathered twice.
                sameName.AddRange(Process.GetProcessesByName(Path.GetFileNameWithoutExtension(selfPath)));
                string[] legacyExeNames = new[] { "EllaRix.exe", "BrilaTro.exe" };
                for (int li = 0; li < legacyExeNames.Length; li++)
                {
                    string legacyName = legacyExeNames[li];
                    if (string.Equals(legacyName, Path.GetFileName(selfPath), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    sameName.AddRange(Process.GetProcessesByName(Path.GetFileNameWithoutExtension(legacyName)));
                }

                foreach (Process proc in sameName)
                {
                    try
                    {
                        if (proc.Id == selfId)
                        {
                            proc.Dispose();
                            continue;
                        }

                        // Starts as true so a process whose MainModule cannot be read, for example
                        // when access is denied, still counts as another instance.
                        bool sameFile = true;
                        try
                        {
                            string otherPath = proc.MainModule != null ? proc.MainModule.FileName : null;
                            if (!string.IsNullOrEmpty(otherPath))
                            {
                                sameFile = string.Equals(Path.GetFullPath(otherPath), Path.GetFullPath(selfPath), StringComparison.OrdinalIgnoreCase);
                                // A different file in the same folder still counts when
                                // UpdateShared recognises it as a main application executable.
                                if (!sameFile && UpdateShared.AppExeNames.IsMainExeName(otherPath) &&
                                    string.Equals(Path.GetDirectoryName(Path.GetFullPath(otherPath)), Path.GetDirectoryName(Path.GetFullPath(selfPath)), StringComparison.OrdinalIgnoreCase))
                                {
                                    sameFile = true;
                                }
                            }
                        }
                        catch
                        {
                        }

                        if (sameFile)
                        {
                            result.Add(proc);
                        }
                        else
                        {
                            proc.Dispose();
                        }
                    }
                    catch
                    {
                        try
                        {
                            proc.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Asks every other instance to close by sending a close message to its main window,
        /// without waiting for it to exit.
        /// </summary>
        private static void RequestCloseOtherInstances()
        {
            foreach (Process other in FindOtherInstances())
            {
                try
                {
                    other.CloseMainWindow();
                }
                catch
                {
                }

                try
                {
                    other.Dispose();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Kills every other instance that has not exited yet; errors for each process are ignored.
        /// </summary>
        private static void ForceCloseOtherInstances()
        {
            foreach (Process other in FindOtherInstances())
            {
                try
                {
                    if (!other.HasExited)
                    {
                        other.Kill();
                    }
                }
                catch
                {
                }

                try
                {
                    other.Dispose();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Raises the first other instance that has a main window handle and stops there; processes
        /// without a window are skipped.
        /// </summary>
        private static void BringExistingInstanceToFront()
        {
            foreach (Process other in FindOtherInstances())
            {
                try
                {
                    IntPtr handle = other.MainWindowHandle;
                    if (handle != IntPtr.Zero)
                    {
                        // 9 is SW_RESTORE, which brings back a minimized window before it is moved
                        // to the foreground.
                        ShowWindow(handle, 9);
                        SetForegroundWindow(handle);
                        return;
                    }
                }
                catch
                {
                }
                finally
                {
                    try
                    {
                        other.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        #endregion Single instance
        /// <summary>
        /// Interlocked.Exchange returns the previous value, so only the first caller sees 0 and
        /// subscribes.
        /// </summary>
        private static void EnsureStartupLicenseListener()
        {
            if (Interlocked.Exchange(ref _startupLicenseListener, 1) != 0)
            {
                return;
            }

            WorkPermitService.OnlineLockRequired += OnStartupOnlineLock;
        }

        /// <summary>
        /// Reacts only to authoritative cloud denies and records each one first. It then does
        /// nothing more once a main window exists, closes the open dialog while the gate runs, or
        /// else opens one renewal flow at a time.
        /// </summary>
        private static void OnStartupOnlineLock(WorkPermitEvaluation eval)
        {
            if (!WorkPermitService.IsAuthoritativeCloudDeny(eval))
            {
                return;
            }

            WorkPermitService.NoteAuthoritativeDeny(eval);

            if (MainForm.Current != null)
            {
                return;
            }

            // Açılış kapısı sürerken açık diyaloğu kapat; kapı bekleyen sonucu kendisi işler.
            if (WorkPermitService.StartupGateInProgress)
            {
                TryCloseStartupDialog();
                return;
            }

            // A second deny arriving while a renewal flow is already pending or open is dropped.
            if (Interlocked.Exchange(ref _startupLockUi, 1) != 0)
            {
                return;
            }

            Action openRenewal = () =>
            {
                try
                {
                    // A failed renewal ends the whole process, asking the message loop to stop
                    // first and then forcing the exit.
                    if (!OpenRenewalFromGate(new AppSettingsService(), eval))
                    {
                        try { Application.Exit(); } catch { }
                        Environment.Exit(0);
                        return;
                    }

                    WorkPermitService.ClearAuthoritativeDeny();
                }
                finally
                {
                    Interlocked.Exchange(ref _startupLockUi, 0);
                }
            };

            // When an active form has a live handle, the renewal runs on that form's UI thread
            // through BeginInvoke; otherwise it runs right away on the thread that raised the
            // event.
            Form active = Form.ActiveForm;
            try
            {
                if (active != null && active.IsHandleCreated && !active.IsDisposed)
                {
                    active.BeginInvoke(openRenewal);
                }
                else
                {
                    openRenewal();
                }
            }
            catch
            {
                // Resets the flag if scheduling fails, so a later deny can still open a renewal
                // flow.
                Interlocked.Exchange(ref _startupLockUi, 0);
            }
        }

        /// <summary>
        /// Closes whatever form is active with DialogResult.Abort, so a modal opened by the gate
        /// returns from ShowDialog and the gate can act on the recorded deny.
        /// </summary>
        private static void TryCloseStartupDialog()
        {
            try
            {
                Form active = Form.ActiveForm;
                if (active == null || active.IsDisposed || !active.IsHandleCreated)
                {
                    return;
                }

                Action close = () =>
                {
                    try
                    {
                        active.DialogResult = DialogResult.Abort;
                        active.Close();
                    }
                    catch
                    {
                    }
                };

                // The close is marshalled to the form's thread when the event arrived on another
                // thread.
                if (active.InvokeRequired)
                {
                    active.BeginInvoke(close);
                }
                else
                {
                    close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true only when an interrupted replace was found and the recovery updater was
        /// started, which tells RunMain to exit.
        /// </summary>
        private static bool TryRecoverIncompleteReplace(string[] args)
        {
            try
            {
                // Launches coming from the updater are skipped, so they never start recovery again
                // themselves.
                if (DesktopUpdateCoordinator.HasArg(args, "--after-update")
                    || DesktopUpdateCoordinator.HasArg(args, "--rollback-done"))
                {
                    return false;
                }

                // Recovery applies only when the update state file reports "Replacing", matched
                // case-insensitively.
                if (!string.Equals(UpdateShared.UpdateStateFile.ReadStatus(), "Replacing", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                string current = Path.GetDirectoryName(Application.ExecutablePath);
                // Looks for the updater in the application folder under its current name, then
                // under the second name UpdateShared provides.
                string updater = Path.Combine(current ?? "", UpdateShared.AppExeNames.UpdaterExeName);
                if (!File.Exists(updater))
                {
                    updater = Path.Combine(current ?? "", UpdateShared.AppExeNames.LegacyUpdaterExeName);
                }

                string runtimeUpdater = Path.Combine(UpdateShared.UpdatePaths.UpdaterRuntimeDirectory, UpdateShared.AppExeNames.UpdaterExeName);
                UpdateShared.UpdatePaths.EnsureDirectories();
                if (File.Exists(updater))
                {
                    // The updater is copied, overwriting any earlier copy, into the separate
                    // runtime directory and started from there rather than from the application
                    // folder it targets.
                    File.Copy(updater, runtimeUpdater, true);
                }

                // With no updater in either place, normal startup continues.
                if (!File.Exists(runtimeUpdater))
                {
                    return false;
                }

                string from = UpdateShared.UpdateStateFile.ReadValue("FromVersion") ?? "";
                string to = UpdateShared.UpdateStateFile.ReadValue("ToVersion") ?? "";
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = runtimeUpdater;
                // Passes the recorded from/to versions, the application folder, the executable
                // file name and this process id. Example: --recover --from "A" --to "B" --target
                // "C:\App" --exe "App.exe" --pid 4321.
                psi.Arguments =
                    "--recover --from \"" + from + "\" --to \"" + to + "\" --target \""
                    + current + "\" --exe \"" + Path.GetFileName(Application.ExecutablePath)
                    + "\" --pid " + Process.GetCurrentProcess().Id;
                psi.WorkingDirectory = UpdateShared.UpdatePaths.UpdaterRuntimeDirectory;
                psi.UseShellExecute = false;
                Process.Start(psi);
                return true;
            }
            catch
            {
                // Any error while reading state, copying or starting the updater falls back to
                // normal startup.
                return false;
            }
        }
    }
}
