/*
 * Pre-warms the DevExpress skin, grid and editor code paths for the products form by building a
 * throwaway grid inside an invisible off-screen form once the UI goes idle. A shared integer state
 * (NotStarted, Scheduled, Running, Completed, Failed, Aborted) and an abort flag coordinate this
 * with the products form. ScheduleAfterPosUsable hooks Application.Idle once, and the handler
 * hands off to RunWarmupSteps. RequestAbortForProductsForm and NotifyProductsFormInitialized set
 * the abort flag, so a pending run never starts and a running one stops at its next checkpoint.
 * ConfigureFromArgs only has an effect if it runs before scheduling, and each step logs timings to
 * a local file and the console.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;

namespace BrilaTro.Services
{
    /// <summary>
    /// Ürünler formu için DevExpress skin/grid ısıtması (isteğe bağlı, uygulama boştayken).
    /// </summary>
    internal static class DevExpressUrunWarmup
    {
        /// <summary>
        /// Serializes appends to the log file when Write is called from more than one thread.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Holds a WarmupState cast to int so Interlocked and Volatile can read and swap it
        /// atomically.
        /// </summary>
        private static int _state = (int)WarmupState.NotStarted;
        /// <summary>
        /// Varsayılan açık; /no-devexpress-warmup veya /no-warmup ile kapatılır.
        /// </summary>
        private static int _enabled = 1;

        /// <summary>
        /// Ürünler formu açılırken 1 olur; bekleyen ısınma başlamaz, çalışan ısınma sonraki adımda durur.
        /// </summary>
        private static int _abort;

        /// <summary>
        /// Kept in a field so the lambda can remove itself from Application.Idle, which makes the
        /// handler fire only once.
        /// </summary>
        private static EventHandler _idleHandler;

        /// <summary>
        /// Recomputed on every access: LocalApplicationData\BrilaTro\logs\devexpress-warmup.log.
        /// </summary>
        private static string LogPath
        {
            get
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(localAppData, "BrilaTro", "logs", "devexpress-warmup.log");
            }
        }

        public static WarmupState State
        {
            get { return (WarmupState)Volatile.Read(ref _state); }
        }

        public static bool Enabled
        {
            get { return Volatile.Read(ref _enabled) != 0; }
            set { Volatile.Write(ref _enabled, value ? 1 : 0); }
        }

        /// <summary>Kısa durum etiketi (örn. NotStarted, Completed, Aborted).</summary>
        public static string StateLabel { get { return State.ToString(); } }

        /// <summary>
        /// Scans every argument and ignores a null array. Matching ignores case, so "/NO-WARMUP"
        /// also disables. This method can only switch the feature off, never back on.
        /// </summary>
        public static void ConfigureFromArgs(string[] args)
        {
            if (args == null) return;
            foreach (var a in args)
            {
                if (string.Equals(a, "/no-devexpress-warmup", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(a, "/no-warmup", StringComparison.OrdinalIgnoreCase))
                {
                    Enabled = false;
                    Write("[DEVEXPRESS-WARMUP] disabled by args");
                }
            }
        }

        /// <summary>Isınmayı ilk <c>Application.Idle</c> anına planlar; <paramref name="uiHost"/> varsa
        /// <see cref="Control.BeginInvoke(Delegate)"/> ile, yoksa doğrudan çalıştırır.</summary>
        public static void ScheduleAfterPosUsable(Control uiHost)
        {
            if (!Enabled)
            {
                Write("[DEVEXPRESS-WARMUP] skip schedule (disabled)");
                return;
            }

            // Only the first call can move NotStarted to Scheduled and subscribe; any later call,
            // including one after a finished run, just logs the current state and returns.
            if (Interlocked.CompareExchange(ref _state, (int)WarmupState.Scheduled, (int)WarmupState.NotStarted) !=
                (int)WarmupState.NotStarted)
            {
                Write("[DEVEXPRESS-WARMUP] skip schedule (state=" + StateLabel + ")");
                return;
            }

            Write("[DEVEXPRESS-WARMUP] scheduled");
            UrunOpenPerfLog.Write("[DEVEXPRESS-WARMUP] scheduled");

            // The lambda captures uiHost, so the host is checked when Idle fires, not when
            // scheduling happens.
            _idleHandler = (s, e) =>
            {
                // Unsubscribing first means later Idle events cannot start the warmup again, even
                // if the code below throws.
                try { Application.Idle -= _idleHandler; } catch { }
                _idleHandler = null;
                // If the products form began opening before the first idle moment, the run is
                // recorded as Aborted and no grid is ever built.
                if (Volatile.Read(ref _abort) != 0)
                {
                    TrySetState(WarmupState.Aborted);
                    Write("[DEVEXPRESS-WARMUP] aborted before start (products form opening)");
                    return;
                }

                // With a live host that has a handle, the run is queued on the host's UI thread
                // via BeginInvoke. If there is no usable host, or BeginInvoke throws, execution
                // falls through and the run happens synchronously inside the Idle handler.
                if (uiHost != null && !uiHost.IsDisposed && uiHost.IsHandleCreated)
                {
                    try
                    {
                        uiHost.BeginInvoke(new Action(RunWarmupSteps));
                        return;
                    }
                    catch { }
                }
                RunWarmupSteps();
            };
            Application.Idle += _idleHandler;
        }

        /// <summary>
        /// Self-test için: abort bayrağını sıfırlar ve ısınmayı hemen, senkron çalıştırır.
        /// </summary>
        public static void RunNowForSelfTest()
        {
            if (!Enabled)
            {
                Write("[DEVEXPRESS-WARMUP] RunNow skip (disabled)");
                return;
            }

            // Clearing the flag stops an earlier products-form abort from cancelling the
            // self-test. Exchange forces Scheduled from any state, so the warmup runs again even
            // after Completed or Aborted.
            Volatile.Write(ref _abort, 0);
            Interlocked.Exchange(ref _state, (int)WarmupState.Scheduled);
            Write("[DEVEXPRESS-WARMUP] scheduled (RunNowForSelfTest)");
            UrunOpenPerfLog.Write("[DEVEXPRESS-WARMUP] scheduled (RunNowForSelfTest)");
            RunWarmupSteps();
        }

        /// <summary>
        /// Ürünler formu açılırken çağrılır; <see cref="_abort"/> bayrağını kurar. Bekleyen ısınma başlamaz,
        /// çalışan ısınma sonraki adımda durur. Idempotent.
        /// </summary>
        public static void RequestAbortForProductsForm()
        {
            // Only raises the flag and leaves the state untouched. A later idle handler or run
            // entry turns the flag into Aborted, and the log line is written only while a run is
            // still possible.
            Volatile.Write(ref _abort, 1);
            var st = State;
            if (st == WarmupState.Scheduled || st == WarmupState.Running || st == WarmupState.NotStarted)
            {
                Write("[DEVEXPRESS-WARMUP] abort requested (products form) state=" + st);
            }
        }

        /// <summary>Ürünler formu hazır olduğunda çağrılır; ısınma henüz bitmemişse Completed olarak işaretlenir.
        /// Idempotent.</summary>
        public static void NotifyProductsFormInitialized()
        {
            // Raising the flag here as well makes a run in progress stop at its next checkpoint.
            // The state is then overwritten with Completed unless it is already in a terminal
            // state.
            Volatile.Write(ref _abort, 1);
            var st = State;
            if (st == WarmupState.Completed || st == WarmupState.Failed || st == WarmupState.Aborted) return;
            TrySetState(WarmupState.Completed);
            Write("[DEVEXPRESS-WARMUP] completed via FrmUrunler InitializeComponent (race)");
        }

        private static void RunWarmupSteps()
        {
            // Entry is accepted from Scheduled or NotStarted through compare-and-swap. If two
            // queued calls race, the second finds Running and skips. A state already set to
            // Completed by NotifyProductsFormInitialized also skips.
            if (!TrySetState(WarmupState.Running, WarmupState.Scheduled)
                && !TrySetState(WarmupState.Running, WarmupState.NotStarted))
            {
                Write("[DEVEXPRESS-WARMUP] skip run (state=" + StateLabel + ")");
                return;
            }

            // Catches an abort raised between scheduling and execution, for example while the
            // BeginInvoke call was still queued.
            if (Volatile.Read(ref _abort) != 0)
            {
                TrySetState(WarmupState.Aborted);
                Write("[DEVEXPRESS-WARMUP] aborted at run entry");
                return;
            }

            Write("[DEVEXPRESS-WARMUP] started");
            UrunOpenPerfLog.Write("[DEVEXPRESS-WARMUP] started");

            // Baselines stay 0 if the Process query throws, in which case the later delta reflects
            // the whole working set.
            long memBefore = 0;
            int handlesBefore = 0;
            try
            {
                memBefore = Process.GetCurrentProcess().WorkingSet64;
                handlesBefore = Process.GetCurrentProcess().HandleCount;
            }
            catch { }

            var total = Stopwatch.StartNew();
            try
            {
                WarmSkin();
                // Abort checkpoints sit between the steps, so a running step is never interrupted
                // part-way through.
                if (IsAbort()) { FinishAborted(total.ElapsedMilliseconds); return; }
                WarmGridAndEditors();
                if (IsAbort()) { FinishAborted(total.ElapsedMilliseconds); return; }
                TrySetState(WarmupState.Completed);
                var elapsed = total.ElapsedMilliseconds;
                Write("[DEVEXPRESS-WARMUP] TOTAL = " + elapsed.ToString(CultureInfo.InvariantCulture) + " ms");
                Write("[DEVEXPRESS-WARMUP] completed");
                UrunOpenPerfLog.Write("[DEVEXPRESS-WARMUP] TOTAL = " + elapsed.ToString(CultureInfo.InvariantCulture) + " ms");
                UrunOpenPerfLog.Write("[DEVEXPRESS-WARMUP] completed");
                try
                {
                    long memAfter = Process.GetCurrentProcess().WorkingSet64;
                    int handlesAfter = Process.GetCurrentProcess().HandleCount;
                    // The delta uses integer division. For example, 100,000,000 before and
                    // 102,048,000 after gives 2,048,000 / 1024 = 2000 KB. A shrinking working set
                    // yields a negative value.
                    Write("[DEVEXPRESS-WARMUP] resource memBefore=" + memBefore +
                          " memAfter=" + memAfter +
                          " deltaKB=" + (((memAfter - memBefore) / 1024L).ToString(CultureInfo.InvariantCulture)) +
                          " handlesBefore=" + handlesBefore + " handlesAfter=" + handlesAfter);
                }
                catch { }
            }
            catch (Exception ex)
            {
                // WarmSkin catches its own errors, so only exceptions from WarmGridAndEditors
                // reach this block and mark the run Failed.
                TrySetState(WarmupState.Failed);
                Write("[DEVEXPRESS-WARMUP] FAILED " + ex.GetType().Name + ": " + ex.Message);
                UrunOpenPerfLog.Write("[DEVEXPRESS-WARMUP] FAILED " + ex.Message);
            }
        }

        /// <summary>
        /// Records Aborted together with the time spent before the checkpoint that noticed the
        /// flag.
        /// </summary>
        private static void FinishAborted(long ms)
        {
            TrySetState(WarmupState.Aborted);
            Write("[DEVEXPRESS-WARMUP] aborted mid-run after " + ms.ToString(CultureInfo.InvariantCulture) + " ms");
        }

        private static bool IsAbort()
        {
            return Volatile.Read(ref _abort) != 0;
        }

        /// <summary>
        /// Only reads properties of the default look-and-feel. The skin name and style are logged,
        /// and a missing name prints "?". Errors are logged rather than thrown, so a skin problem
        /// never marks the run Failed.
        /// </summary>
        private static void WarmSkin()
        {
            var sw = Stopwatch.StartNew();
            try
            {
                var name = UserLookAndFeel.Default.ActiveSkinName;
                var style = UserLookAndFeel.Default.Style;
                var laf = UserLookAndFeel.Default.ActiveLookAndFeel;
                Write("[DEVEXPRESS-WARMUP] skin = " + sw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)
                      + " ms | active=" + (name ?? "?") + " style=" + style);
            }
            catch (Exception ex) { Write("[DEVEXPRESS-WARMUP] skin error " + ex.Message); }
        }

        /// <summary>
        /// Builds a grid whose columns, lookup and check editors match the product fields, then
        /// shows it briefly on a hidden form. Each abort check returns early, and the outer finally
        /// disposes whatever had been created up to that point.
        /// </summary>
        private static void WarmGridAndEditors()
        {
            Form host = null;
            GridControl grid = null;
            try
            {
                if (IsAbort()) { return; }
                var swGrid = Stopwatch.StartNew();
                grid = new GridControl();
                var view = new GridView(grid);
                grid.MainView = view;

                view.OptionsView.ShowGroupPanel = false;
                view.OptionsBehavior.Editable = true;
                view.OptionsSelection.MultiSelect = true;
                view.OptionsSelection.MultiSelectMode = GridMultiSelectMode.CheckBoxRowSelect;
                view.OptionsSelection.ShowCheckBoxSelectorInColumnHeader = DevExpress.Utils.DefaultBoolean.True;

                view.Columns.AddField("Id").Visible = false;
                view.Columns.AddField("Name").Visible = true;
                view.Columns.AddField("Barcode").Visible = true;
                view.Columns.AddField("ProductGroupId").Visible = true;
                view.Columns.AddField("Price").Visible = true;
                view.Columns.AddField("VatRate").Visible = true;
                view.Columns.AddField("IsScaleProduct").Visible = true;
                view.Columns.AddField("IsActive").Visible = true;
                // Both lines read the same stopwatch, so they report the same cumulative time for
                // building the control, the view and the columns.
                Write("[DEVEXPRESS-WARMUP] GridControl = " + swGrid.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms");
                Write("[DEVEXPRESS-WARMUP] GridView = " + swGrid.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms");

                if (IsAbort()) { return; }
                var swRepo = Stopwatch.StartNew();
                // The lookup is bound to a one-row array, with Id as the value and Name as the
                // display text. The cell's long ProductGroupId of 1 therefore resolves to "G".
                var repoGroup = new RepositoryItemLookUpEdit();
                repoGroup.DataSource = new[] { new WarmLookupRow { Id = 1, Name = "G" } };
                repoGroup.DisplayMember = "Name";
                repoGroup.ValueMember = "Id";
                repoGroup.NullText = "—";
                repoGroup.Columns.Clear();
                repoGroup.Columns.Add(new LookUpColumnInfo("Name", "Grup"));
                grid.RepositoryItems.Add(repoGroup);
                var colGroup = view.Columns["ProductGroupId"];
                // The null guard keeps the editor assignment harmless if the column lookup by
                // field name returns nothing.
                if (colGroup != null) { colGroup.ColumnEdit = repoGroup; }

                var repoVariantToggle = new RepositoryItemCheckEdit();
                grid.RepositoryItems.Add(repoVariantToggle);
                var colVariant = view.Columns["IsActive"];
                if (colVariant != null) { colVariant.ColumnEdit = repoVariantToggle; }
                Write("[DEVEXPRESS-WARMUP] repository = " + swRepo.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms");

                if (IsAbort()) { return; }
                // Zero opacity, no border, no taskbar entry and a position far off screen mean
                // that Show creates real window handles while nothing visible appears.
                host = new Form
                {
                    ShowInTaskbar = false,
                    FormBorderStyle = FormBorderStyle.None,
                    Opacity = 0.0,
                    StartPosition = FormStartPosition.Manual,
                    Location = new System.Drawing.Point(-20000, -20000),
                    Size = new System.Drawing.Size(64, 64),
                    Width = 64,
                    Height = 64
                };
                grid.Dock = DockStyle.Fill;
                host.Controls.Add(grid);
                // Showing the form creates handles for the form and for the docked grid.
                // ForceInitialize and the data binding below depend on this.
                host.Show();
                try
                {
                    grid.ForceInitialize();
                    // The single row has one property per column field, so every column, including
                    // both repository editors, gets a value to format.
                    grid.DataSource = new[] { new WarmGridRow { Id = 1, Name = "w", Barcode = "0", ProductGroupId = 1, Price = 1, VatRate = 0, IsScaleProduct = false, IsActive = true } };
                    // Update forces a synchronous repaint of any invalidated area instead of
                    // waiting for a later paint message.
                    host.Update();
                }
                finally { host.Hide(); }
            }
            finally
            {
                // Each cleanup step is wrapped separately, so a failure while disposing the grid
                // still lets the host be closed and disposed.
                try
                {
                    if (grid != null)
                    {
                        // The grid is unbound and detached from its parent before Dispose, so the
                        // form's own disposal does not touch it again.
                        grid.DataSource = null;
                        if (grid.Parent != null) grid.Parent.Controls.Remove(grid);
                        grid.Dispose();
                    }
                }
                catch { }
                try { if (host != null) { host.Close(); host.Dispose(); } } catch { }
            }
        }

        /// <summary>
        /// A plain write that always returns true. It is used for terminal states that may
        /// overwrite any current state.
        /// </summary>
        private static bool TrySetState(WarmupState next)
        {
            Volatile.Write(ref _state, (int)next);
            return true;
        }

        /// <summary>
        /// Succeeds only if the current state equals expected. For example, Scheduled to Running
        /// fails once the state has already become Running or Completed.
        /// </summary>
        private static bool TrySetState(WarmupState next, WarmupState expected)
        {
            return Interlocked.CompareExchange(ref _state, (int)next, (int)expected) == (int)expected;
        }

        /// <summary>
        /// Each call ensures that the directory exists and prefixes a local timestamp with
        /// milliseconds. Every failure, in the file or the console, is swallowed so that logging
        /// never breaks the warmup.
        /// </summary>
        private static void Write(string message)
        {
            try
            {
                var directory = Path.GetDirectoryName(LogPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                           + " | " + (message ?? string.Empty) + Environment.NewLine;
                lock (Gate)
                {
                    SafeFileLogger.AppendText(LogPath, line);
                }
                try { Console.WriteLine(message); } catch { }
            }
            catch
            {
            }
        }

        /// <summary>Lookup ısınması için küçük satır (Id+Name).</summary>
        private sealed class WarmLookupRow
        {
            public long Id { get; set; }
            public string Name { get; set; }
        }

        /// <summary>Grid ısınması için örnek satır; salt DevExpress model ısıtma (DB/UI veri yok).</summary>
        private sealed class WarmGridRow
        {
            /// <summary>
            /// The property names match the AddField names, so the binding fills each column of the
            /// warmup grid.
            /// </summary>
            public long Id { get; set; }
            public string Name { get; set; }
            public string Barcode { get; set; }
            public long ProductGroupId { get; set; }
            public decimal Price { get; set; }
            public decimal VatRate { get; set; }
            public bool IsScaleProduct { get; set; }
            public bool IsActive { get; set; }
        }

        /// <summary>
        /// The values are stored as int in _state. NotStarted = 0 matches the field's default.
        /// </summary>
        public enum WarmupState
        {
            NotStarted = 0,
            Scheduled = 1,
            Running = 2,
            Completed = 3,
            Failed = 4,
            // Ürünler formu açıldığı için ısınma iptal edildi.
            Aborted = 5,
        }
    }
}
