using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BrilaTro.Data;
using BrilaTro.Forms;
using BrilaTro.Services;
using DevExpress.XtraEditors;
using Xunit;

namespace BrilaTro.Tests
{
    /// <summary>
    /// The start of the program: the login, the licence gate with its lock and renewal screens,
    /// and the /db: switch, run on a fresh local database.
    /// </summary>
    [Collection("LocalDb")]
    public sealed class StartTests : IDisposable
    {
        /// <summary>
        /// Program is looked up by name in the main form's assembly so that its private static
        /// methods can be invoked by reflection.
        /// </summary>
        private static readonly Type ProgramType = typeof(MainForm).Assembly.GetType("BrilaTro.Program");
        /// <summary>
        /// Texts of every message box shown during a test, in order; null texts are stored as empty
        /// strings.
        /// </summary>
        private readonly List<string> _messages = new List<string>();

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own database folder
        /// and its own empty message list.
        /// </summary>
        public StartTests()
        {
            LocalDbContext.ConfigureDatabasePath(Path.Combine(Path.GetTempPath(), "brilatro-start-" + Guid.NewGuid().ToString("N"), "pos.db"));
            LocalDbInitializer.Initialize();
            // The sink answers OK to every box, so no test blocks on a dialog.
            TortadorMessageBox.UiTestSink = text => { _messages.Add(text ?? string.Empty); return DialogResult.OK; };
        }

        public void Dispose()
        {
            // Cleared so that later tests in the process are not routed into this instance's list.
            TortadorMessageBox.UiTestSink = null;
        }

        [Fact]
        public void Login_refuses_a_wrong_pin_and_opens_the_sale_screen_with_the_right_one()
        {
            // Every path answers with success false; nothing sent to the cloud during login is
            // asserted.
            using (var cloud = new LocalCloud(path => "{\"success\":false}"))
            {
                cloud.Settings();
                // The operator as the personnel sync stores it: a cloud row with a PIN hash.
                using (var cn = LocalDbContext.CreateOpenConnection())
                using (var cmd = cn.CreateCommand())
                {
                    // The row has an empty Pin and only a PinHash computed from "1234", so a
                    // successful login has to check the hash; AllowDesktopLogin and AuthSatisYap
                    // are both set to 1.
                    cmd.CommandText = "INSERT INTO t_kullanici(DisplayName, Pin, IsCloudUser, CloudPersonelId, AllowDesktopLogin, PinHash, AuthSatisYap) VALUES(@n, '', 1, @p, 1, @h, 1)";
                    cmd.Parameters.AddWithValue("@n", "Ayşe Kasiyer");
                    // A fresh GUID in "D" form fills CloudPersonelId.
                    cmd.Parameters.AddWithValue("@p", Guid.NewGuid().ToString("D"));
                    cmd.Parameters.AddWithValue("@h", PosPinHashHelper.ComputeHash("1234"));
                    cmd.ExecuteNonQuery();
                }

                using (var login = new Form1())
                {
                    // Show followed by DoEvents lets pending messages, such as the load event, run
                    // before the private controls are read.
                    login.Show();
                    Application.DoEvents();
                    var users = Field<ComboBoxEdit>(login, "comboBoxEditUsers");
                    var pin = Field<TextEdit>(login, "textEditPassword");
                    var button = Field<SimpleButton>(login, "simpleButtonLogin");
                    // The operator is picked by AdSoyad among the PosLoginUserItem entries; First
                    // throws if the inserted row did not reach the list.
                    users.SelectedItem = users.Properties.Items.Cast<object>().OfType<PosLoginUserItem>().First(u => u.AdSoyad == "Ayşe Kasiyer");

                    pin.Text = "9999";
                    button.PerformClick();
                    // A wrong PIN must produce exactly this text through the sink and open no
                    // MainForm.
                    Assert.Contains("Pin hatalı.", _messages);
                    Assert.Empty(Application.OpenForms.OfType<MainForm>());

                    pin.Text = "1234";
                    button.PerformClick();
                    // Assert.Single fails on zero and on two MainForms, so the right PIN must open
                    // exactly one.
                    var main = Assert.Single(Application.OpenForms.OfType<MainForm>());
                    main.Dispose();
                    // Closing the sale screen ends the application (Application.Exit); a short loop
                    // takes that quit message so that later dialogs in this process still run.
                    using (var context = new ApplicationContext())
                    using (var stop = new System.Windows.Forms.Timer { Interval = 100 })
                    {
                        stop.Tick += (_, __) => context.ExitThread();
                        stop.Start();
                        Application.Run(context);
                    }
                }
            }
        }

        [Fact]
        public void The_licence_gate_locks_when_the_validation_is_refused_and_the_lock_is_not_retried()
        {
            // Only work-permit/validate is refused, with a message; every other path answers
            // success.
            using (var cloud = new LocalCloud(path => path.Contains("work-permit/validate")
                ? "{\"success\":false,\"message\":\"Cihaz eşleşmesi hatalı.\"}"
                : "{\"success\":true}"))
            {
                var settings = cloud.Settings();
                var lockTexts = new List<string>();
                bool passed;
                // The driver collects every Label text on the lock form and then presses its
                // cancel button; the using block disposes the timer once the gate returns.
                using (var driver = Drive<WorkPermitLockForm>(form =>
                {
                    lockTexts.AddRange(form.Controls.OfType<Label>().Select(l => l.Text));
                    ((Button)form.CancelButton).PerformClick();
                }))
                {
                    // TryPassWorkPermitGate is private static, so it is invoked by reflection, and
                    // any exception it throws arrives wrapped in TargetInvocationException.
                    passed = (bool)ProgramType.GetMethod("TryPassWorkPermitGate", BindingFlags.NonPublic | BindingFlags.Static)
                        .Invoke(null, new object[] { settings });
                }

                Assert.False(passed);
                // Among its labels, the lock form must show the title chosen for DeviceMismatch.
                Assert.Contains(WorkPermitOnlineInterpreter.TitleFor(WorkPermitFailureReason.DeviceMismatch), lockTexts);
                // Exactly one validate request is expected: after the cancel, the gate returns
                // without a second check.
                Assert.Equal(1, cloud.Count("work-permit/validate"));
            }
        }

        [Fact]
        public void The_renewal_is_not_ok_while_the_payment_stays_unpaid()
        {
            // The answers describe a renewal whose quote is ready, whose session is created as M1,
            // and whose status stays pending and not applied.
            using (var cloud = new LocalCloud(path =>
                path.Contains("/quote") ? "{\"success\":true,\"paymentReady\":true,\"formattedPrice\":\"1.200,00 TL\",\"packageName\":\"Yıllık\"}"
                : path.Contains("/create-session") ? "{\"success\":true,\"merchantOid\":\"M1\",\"iframeUrl\":\"http://127.0.0.1:9/odeme/M1\"}"
                : path.Contains("/check-status/") ? "{\"success\":true,\"status\":\"pending\",\"applied\":false,\"testMode\":false}"
                : "{\"success\":true}"))
            {
                var settings = cloud.Settings();
                // The form is modal and posts continuations back from its status check; running
                // inside OnThisThreadsQueue keeps them on this thread's queue.
                DialogResult result = OnThisThreadsQueue(() =>
                {
                    // The ready predicate does the clicking here: on each tick it presses the pay
                    // button only while no create-session request is recorded and the button is
                    // enabled. It reports ready only after a check-status/M1 request is recorded
                    // and the private _checking flag is false; the act then closes the form.
                    using (Drive<PayTrPaymentForm>(form =>
                    {
                        var pay = form.Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<Button>())
                            .First(b => b.Text == WorkPermitLockPresenter.PayButtonText);
                        if (cloud.Count("/create-session") == 0 && pay.Enabled) pay.PerformClick();
                        // Closed only once the status answer is handled: a check still in flight would post
                        // its continuation to this test's queue after it is gone.
                        return cloud.Count("/check-status/M1") >= 1 && !Field<bool>(form, "_checking");
                    }, form => form.Close()))
                    {
                        // ShowRenewalModal runs its modal loop on this thread, so the driver's
                        // ticks fire inside it.
                        return PayTrPaymentForm.ShowRenewalModal(null, settings, "Lisans süresi doldu.");
                    }
                });

                // With the status still pending, the modal must not end with OK, and exactly one
                // payment session must have been created.
                Assert.NotEqual(DialogResult.OK, result);
                Assert.Equal(1, cloud.Count("/create-session"));
            }
        }

        [Fact]
        public void The_start_merges_a_product_stored_twice_under_one_cloud_id_and_keeps_its_fast_sale_item()
        {
            // A database from before the unique index: one cloud product stored twice, the fast
            // menu holding the later copy.
            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var cmd = cn.CreateCommand())
            {
                // Dropping both unique indexes lets the same CloudId be inserted twice; each
                // MAX(Id) ties the fast-sale item to the second product row and both products to
                // the one group.
                cmd.CommandText = @"DROP INDEX IF EXISTS IX_Products_CloudId_uq; DROP INDEX IF EXISTS IX_Products_CloudId_uq_fallback;
INSERT INTO ProductGroups(Name, UpdatedAt) VALUES('Genel', '');
INSERT INTO Products(CloudId, ProductGroupId, Name, UpdatedAt) VALUES('c-1', (SELECT MAX(Id) FROM ProductGroups), 'Çay', '');
INSERT INTO Products(CloudId, ProductGroupId, Name, UpdatedAt) VALUES('c-1', (SELECT MAX(Id) FROM ProductGroups), 'Çay', '');
INSERT INTO FastSaleGroups(Name) VALUES('Sıcak');
INSERT INTO FastSaleItems(FastSaleGroupId, ProductId) VALUES((SELECT MAX(Id) FROM FastSaleGroups), (SELECT MAX(Id) FROM Products));";
                cmd.ExecuteNonQuery();
            }

            // Running the initializer a second time is the start under test, this time on a
            // database that already holds data.
            LocalDbInitializer.Initialize();

            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var cmd = cn.CreateCommand())
            {
                // Exactly one product row for c-1 must remain.
                cmd.CommandText = "SELECT COUNT(*) FROM Products WHERE CloudId = 'c-1'";
                Assert.Equal(1L, Convert.ToInt64(cmd.ExecuteScalar()));
                // The fast-sale item must still join to a c-1 product, so it points at whichever
                // copy was kept.
                cmd.CommandText = "SELECT COUNT(*) FROM FastSaleItems f JOIN Products p ON p.Id = f.ProductId WHERE p.CloudId = 'c-1'";
                Assert.Equal(1L, Convert.ToInt64(cmd.ExecuteScalar()));
            }
        }

        [Fact]
        public void The_db_switch_refuses_the_real_database_and_takes_another_path()
        {
            // The switch handler is private static on Program; exceptions from it surface wrapped
            // in TargetInvocationException.
            var apply = ProgramType.GetMethod("ApplyIsolatedTestDatabaseArgument", BindingFlags.NonPublic | BindingFlags.Static);
            var real = LocalAppDataBootstrap.DatabaseFilePath;
            // The real database path, given in quotes, must be refused with
            // InvalidOperationException.
            var error = Assert.Throws<TargetInvocationException>(() => apply.Invoke(null, new object[] { new[] { "/db:\"" + real + "\"" } }));
            Assert.IsType<InvalidOperationException>(error.InnerException);

            var other = Path.Combine(Path.GetTempPath(), "brilatro-db-switch-" + Guid.NewGuid().ToString("N") + ".db");
            // An unquoted temp path is accepted, and LocalDbContext then points at its full form.
            apply.Invoke(null, new object[] { new[] { "/db:" + other } });
            Assert.Equal(Path.GetFullPath(other), LocalDbContext.DatabaseFilePath);
        }

        /// <summary>
        /// Mono's WinForms context posts every continuation to the thread that first made it, which under
        /// xunit may be another test's thread; the body runs with continuations posted to this thread's
        /// own queue, as in the program's single UI thread.
        /// </summary>
        internal static T OnThisThreadsQueue<T>(Func<T> body)
        {
            // The current context and the AutoInstall setting are saved here and restored in the
            // finally block, so a failing body still leaves the thread as it found it.
            var previous = SynchronizationContext.Current;
            bool autoInstall = WindowsFormsSynchronizationContext.AutoInstall;
            // CreateControl forces the control's handle onto this thread, so BeginInvoke and
            // Invoke on it run callbacks through this thread's message queue.
            using (var marshal = new Control())
            {
                marshal.CreateControl();
                // AutoInstall is turned off so that forms created inside the body do not replace
                // the context installed on the next line.
                WindowsFormsSynchronizationContext.AutoInstall = false;
                SynchronizationContext.SetSynchronizationContext(new ControlQueueContext(marshal));
                try { return body(); }
                finally
                {
                    WindowsFormsSynchronizationContext.AutoInstall = autoInstall;
                    SynchronizationContext.SetSynchronizationContext(previous);
                }
            }
        }

        /// <summary>
        /// Post goes through BeginInvoke and does not wait; Send goes through Invoke and waits.
        /// CreateCopy returns the same instance, so every copy still targets the one control.
        /// </summary>
        private sealed class ControlQueueContext : SynchronizationContext
        {
            private readonly Control _marshal;
            public ControlQueueContext(Control marshal) { _marshal = marshal; }
            public override void Post(SendOrPostCallback d, object state) => _marshal.BeginInvoke(d, state);
            public override void Send(SendOrPostCallback d, object state) => _marshal.Invoke(d, state);
            public override SynchronizationContext CreateCopy() => this;
        }

        /// <summary>
        /// Reads a private instance field by name; with a wrong name GetField returns null, and the
        /// call throws NullReferenceException.
        /// </summary>
        private static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>Acts on the first open form of type T from a UI timer, as a user would.</summary>
        private static System.Windows.Forms.Timer Drive<T>(Action<T> act) where T : Form =>
            Drive<T>(f => true, act);

        /// <summary>
        /// Every 200 ms the tick takes the first visible open form of type T and passes it to
        /// ready; the timer stops before act, so act runs at most once. Ticks need a running
        /// message loop, such as a modal dialog's. The caller owns the returned timer and disposes
        /// it.
        /// </summary>
        private static System.Windows.Forms.Timer Drive<T>(Func<T, bool> ready, Action<T> act) where T : Form
        {
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (_, __) =>
            {
                var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (form != null && ready(form))
                {
                    timer.Stop();
                    act(form);
                }
            };
            timer.Start();
            return timer;
        }

        /// <summary>A cloud on this machine that answers every path with the JSON the test gives.</summary>
        private sealed class LocalCloud : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            /// <summary>
            /// Absolute path of every request received; the listener thread writes it and Count
            /// reads it, hence the lock.
            /// </summary>
            private readonly List<string> _paths = new List<string>();
            private readonly string _root;

            public LocalCloud(Func<string, string> answer)
            {
                int port = FreePort();
                _root = "http://127.0.0.1:" + port + "/";
                // A prefix ending in a slash sends every path under the root to this listener.
                _listener.Prefixes.Add(_root);
                _listener.Start();
                // The background thread serves one request at a time and does not keep the test
                // process alive.
                new Thread(() =>
                {
                    while (_listener.IsListening)
                    {
                        // A request that the program still sends while the test closes the listener is dropped;
                        // the loop ends with the listener.
                        try
                        {
                            HttpListenerContext ctx = _listener.GetContext();
                            lock (_paths) _paths.Add(ctx.Request.Url.AbsolutePath);
                            // The answer function sees only the path, which is why each test
                            // chooses its answers by substring checks on it.
                            var body = Encoding.UTF8.GetBytes(answer(ctx.Request.Url.AbsolutePath));
                            ctx.Response.ContentType = "application/json";
                            ctx.Response.OutputStream.Write(body, 0, body.Length);
                            ctx.Response.Close();
                        }
                        catch { }
                    }
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Saves the base URL, key, tenant and firm settings through AppSettingsService into
            /// the current database, so it has to run after the constructor has configured that
            /// database.
            /// </summary>
            public AppSettingsService Settings()
            {
                var settings = new AppSettingsService();
                settings.SaveMany(new[]
                {
                    new KeyValuePair<string, string>("CloudBaseUrl", _root),
                    new KeyValuePair<string, string>("ApiKey", "test-key"),
                    new KeyValuePair<string, string>("TenantId", "1"),
                    new KeyValuePair<string, string>("FirmaId", "1")
                });
                return settings;
            }

            public int Count(string part)
            {
                // Counts recorded paths that contain the text anywhere, so "/create-session"
                // matches any path with that segment.
                lock (_paths) return _paths.Count(p => p.Contains(part));
            }

            /// <summary>
            /// Closing the listener makes GetContext throw; the loop swallows that, then finds
            /// IsListening false and ends.
            /// </summary>
            public void Dispose() => _listener.Close();

            private static int FreePort()
            {
                // Port 0 lets the system pick a free loopback port; the port is read and released
                // so HttpListener can take it.
                var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                l.Start();
                int port = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                return port;
            }
        }
    }
}
