/*
 * Collects UI startup measurements for the point-of-sale main form when a command-line flag or
 * environment variable turns it on, and writes them to a log and a final report. Configure must
 * run first: it starts the session stopwatch, records baseline CPU time, sets the log path and
 * hooks a message filter and an Application.Idle sampler, and every other entry point returns
 * early while Enabled is false. Hooks called around the form (constructor start, Shown, first cart
 * add) store resource snapshots, while counters and per-control paint figures build up in
 * concurrent dictionaries shared across threads. PosUiPerfRunner drives the form through one or
 * more open/close cycles and then calls FinishReport, which runs at most once per _finished reset,
 * unhooks the sampling and writes diffs, counters, paint tables and the timeline.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using BrilaTro.Data;

namespace BrilaTro.Services
{
    /// <summary>
    /// POS UI cold-start performance profiler.
    ///
    /// Enable via /perf (or /perf-audit / OBLALIA_PERF=1).
    ///
    /// Output files in %LOCALAPPDATA%\BrilaTro\logs\:
    ///   - pos-ui-perf.log            (timeline of phases + snapshots)
    ///   - pos-ui-perf-report.txt     (single summary at exit)
    /// In quality-audit mode (/perf-audit) the files are
    /// pos-ui-quality-audit.log and pos-ui-quality-audit-report.txt,
    /// and the main form is opened and closed repeatedly with snapshots
    /// before construction, after close and after GC.
    /// </summary>
    internal static class PosUiPerfProfiler
    {
        // Win32 GUI resource counters
        private const int GrGdiObjects = 0;
        private const int GrUserObjects = 1;

        // message-pump paint count
        private const int WmPaint = 15;
        private const int WmEraseBkgnd = 20;

        // thread-safe state
        private static readonly object Sync = new object();
        /// <summary>
        /// Keys are free-form strings such as "Bitmap:where" or "WM_PAINT"; ordinal comparison
        /// keeps keys that differ only in case as separate entries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, long> Counters = new ConcurrentDictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Milliseconds summed per name passed to MeasurePaintBody; only that method writes here.
        /// </summary>
        private static readonly ConcurrentDictionary<string, long> PaintMsByControl = new ConcurrentDictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Holds paint counts keyed by ControlKey from the Paint hook and by the names given to
        /// MeasurePaintBody, so a name equal to a ControlKey value shares one entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, long> PaintCountByControl = new ConcurrentDictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Per-phase totals from MarkPhaseMs; a repeated phase adds to its total instead of
        /// replacing it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, long> PhaseMs = new ConcurrentDictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Ordered "ms | phase" lines; List is not thread-safe, so every access to it is under
        /// Sync.
        /// </summary>
        private static readonly List<string> Timeline = new List<string>(256);

        /// <summary>
        /// Null until Configure runs, which is why readers fall back to -1 ms.
        /// </summary>
        private static Stopwatch _session;
        private static Process _proc;
        /// <summary>
        /// CPU time at Configure, subtracted in each snapshot so CPU_ms counts only time spent
        /// since the session began.
        /// </summary>
        private static TimeSpan _cpuAtStart;
        /// <summary>
        /// Endpoints for the report's DIFF lines; ResetFinishedFlagForNextForm clears them so each
        /// cycle's form fills them again.
        /// </summary>
        private static Snapshot _atMainFormCtor;
        private static Snapshot _atShown;
        private static Snapshot _atFirstCart;

        private static PaintMessageFilter _filter;
        private static int _attachedForms;
        /// <summary>
        /// Set by FinishReport under Sync and cleared only by ResetFinishedFlagForNextForm;
        /// volatile so the idle handler and message filter see the change without taking the lock.
        /// </summary>
        private static volatile bool _finished;
        /// <summary>
        /// Null until Configure runs, which turns WriteRaw into a no-op.
        /// </summary>
        private static string _logPath;

        // quality audit sampling counters
        private static int _idleSamples;

        public static bool Enabled { get; private set; }
        public static bool AutoExitAfterFirstCart { get; private set; } = true;
        public static bool SkipWorkPermitGate { get; private set; }
        public static bool QualityAudit { get; private set; }
        public static int UserSwitchCycles { get; private set; }

        public static void Configure(string[] args)
        {
            var env = (Environment.GetEnvironmentVariable("OBLALIA_PERF") ?? string.Empty).Trim();
            // Only "1" or "true" in any letter case switch the variable on; other values leave it
            // off.
            bool envOn = env == "1" || env.Equals("true", StringComparison.OrdinalIgnoreCase);
            bool cmdOn = args != null && args.Any(a =>
                string.Equals(a, "/perf", StringComparison.OrdinalIgnoreCase)
                || string.Equals(a, "--perf", StringComparison.OrdinalIgnoreCase)
                || string.Equals(a, "/perf-audit", StringComparison.OrdinalIgnoreCase));
            // Audit mode is a trigger of its own and also implies Enabled below.
            QualityAudit = (args != null && args.Any(a => string.Equals(a, "/perf-audit", StringComparison.OrdinalIgnoreCase)))
                                || string.Equals(Environment.GetEnvironmentVariable("OBLALIA_PERF_AUDIT"), "1", StringComparison.OrdinalIgnoreCase);
            Enabled = envOn || cmdOn || QualityAudit;
            // When disabled nothing else is set, so SkipWorkPermitGate stays false and
            // AutoExitAfterFirstCart keeps its initial true.
            if (!Enabled)
                return;
            // Audit mode always skips the gate, whatever the other flags say.
            SkipWorkPermitGate = (args != null && args.Any(a => string.Equals(a, "/perf-skip-gate", StringComparison.OrdinalIgnoreCase)))
                                 || string.Equals(Environment.GetEnvironmentVariable("OBLALIA_PERF_SKIP_GATE"), "1", StringComparison.OrdinalIgnoreCase)
                                 || QualityAudit;
            // Keep-open is read only from the command line, and audit mode overrides it to false
            // just below.
            AutoExitAfterFirstCart = args == null || !args.Any(a => string.Equals(a, "/perf-keep-open", StringComparison.OrdinalIgnoreCase));
            if (QualityAudit)
                AutoExitAfterFirstCart = false;
            // Ten open/close cycles in audit mode, none otherwise; the runner raises this to at
            // least one.
            UserSwitchCycles = QualityAudit ? 10 : 0;

            // Process and baseline CPU are captured before the stopwatch starts, so later
            // snapshots measure from this point.
            _proc = Process.GetCurrentProcess();
            _cpuAtStart = _proc.TotalProcessorTime;
            _session = Stopwatch.StartNew();
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrilaTro", "logs");
            Directory.CreateDirectory(dir);
            _logPath = Path.Combine(dir, QualityAudit ? "pos-ui-quality-audit.log" : "pos-ui-perf.log");
            try {
                // WriteAllText truncates, so each session starts a fresh log; later lines are
                // appended through WriteRaw.
                File.WriteAllText(_logPath, DateTime.UtcNow.ToString("o") + " | PERF SESSION START audit=" + QualityAudit + Environment.NewLine);
            } catch { }
            // Hooks go in only after _logPath is set, so their first samples can already be
            // written.
            _filter = new PaintMessageFilter();
            Application.AddMessageFilter(_filter);
            Application.Idle += Application_Idle_Sample;
            // Mark and Sample need _session and _logPath, which is why they come last.
            Mark("session-configured");
            Sample("configure");
        }

        /// <summary>Call between user-switch cycles so MainForm-specific handlers are active on each form.</summary>
        public static void ResetFinishedFlagForNextForm()
        {
            // Does not reinstall the idle handler or the message filter; those stay attached until
            // FinishReport runs, which the runner does in audit mode only after its last cycle.
            _finished = false;
            _atMainFormCtor = null;
            _atShown = null;
            _atFirstCart = null;
        }

        public static void Mark(string phase)
        {
            if (!Enabled || string.IsNullOrEmpty(phase))
                return;
            // -1 marks a call made before the stopwatch exists.
            var ms = _session?.ElapsedMilliseconds ?? -1;
            // Each line goes to the in-memory timeline, replayed in the report, and straight to
            // the log; phase "x" at 1234 ms becomes "1234 | x".
            lock (Sync)
                Timeline.Add(ms.ToString(CultureInfo.InvariantCulture) + " | " + phase);
            WriteRaw(ms.ToString(CultureInfo.InvariantCulture) + " | " + phase);
        }

        /// <summary>Phase with explicit ms measurement. Used for accumulating user-visible buckets.</summary>
        public static void MarkPhaseMs(string phase, long ms)
        {
            if (!Enabled)
                return;
            // The first call stores ms and later calls add to it, so 120 then 80 gives 200, while
            // the timeline keeps two separate entries.
            PhaseMs.AddOrUpdate(phase, ms, (_, old) => old + ms);
            Mark(phase + " ms=" + ms.ToString(CultureInfo.InvariantCulture));
        }

        public static void Inc(string key, long delta = 1)
        {
            if (!Enabled || string.IsNullOrEmpty(key))
                return;
            // AddOrUpdate is atomic per key, so increments from concurrent callers are not lost.
            Counters.AddOrUpdate(key, delta, (_, old) => old + delta);
        }

        /// <summary>
        /// The four Note methods share one pattern: a per-location counter plus a .Total counter,
        /// with a null location keyed as "?", and Inc does the Enabled check.
        /// </summary>
        public static void NoteBitmap(string where)
        {
            Inc("Bitmap:" + (where ?? "?"));
            Inc("Bitmap.Total");
        }

        public static void NoteInvalidate(string where)
        {
            Inc("Invalidate:" + (where ?? "?"));
            Inc("Invalidate.Total");
        }

        public static void NoteRefresh(string where)
        {
            Inc("Refresh:" + (where ?? "?"));
            Inc("Refresh.Total");
        }

        public static void NoteCreateGraphics(string where)
        {
            Inc("CreateGraphics:" + (where ?? "?"));
            Inc("CreateGraphics.Total");
        }

        public static Snapshot TakeSnapshot(string label)
        {
            // Captures even when disabled, where a null _proc leaves every resource field zero;
            // only the log write depends on Enabled.
            var snap = Snapshot.Capture(_proc, label, _session?.ElapsedMilliseconds ?? -1, _cpuAtStart);
            if (Enabled)
                WriteRaw(snap.ToLogLine());
            return snap;
        }

        public static void Sample(string label)
        {
            if (!Enabled)
                return;
            TakeSnapshot(label);
        }

        public static void OnMainFormCtorStart()
        {
            if (!Enabled)
                return;
            Mark("MainForm.ctor.start");
            // Kept for the ctor→Shown and ctor→FirstCart diffs in FinishReport.
            _atMainFormCtor = TakeSnapshot("MainForm.ctor.start");
        }

        public static void OnMainFormShown(Form form)
        {
            if (!Enabled)
                return;
            Mark("MainForm.Shown");
            _atShown = TakeSnapshot("MainForm.Shown");
            // The inventory at Shown records how many controls the finished form holds.
            if (form != null)
                DumpControlInventory(form, "Shown");
        }

        public static void OnFirstCartAddStart()
        {
            if (!Enabled)
                return;
            Mark("FirstCart.start");
            Sample("FirstCart.start");
        }

        public static void OnFirstCartAddEnd()
        {
            // In audit mode _finished stays false until the end, so each cart end replaces
            // _atFirstCart; otherwise the first one finishes the report and later calls return
            // here.
            if (!Enabled || _finished)
                return;
            Mark("FirstCart.end");
            _atFirstCart = TakeSnapshot("FirstCart.end");
            // Outside audit mode the first completed cart add ends the session, and the runner's
            // own FinishReport call then returns because _finished is set.
            if (!QualityAudit)
                FinishReport("first-cart-complete");
        }

        public static void AttachPaintHooks(Control root)
        {
            if (!Enabled || root == null)
                return;
            Interlocked.Increment(ref _attachedForms);
            // Only controls present now are hooked; children added later get no handler, and
            // hooking the same tree twice subscribes twice, doubling its counts.
            AttachRecursive(root);
        }

        private static void AttachRecursive(Control c)
        {
            if (c == null)
                return;
            // A failure to subscribe on one control is ignored so the walk still reaches its
            // children.
            try {
                c.Paint += Control_Paint_Timed;
            } catch { }
            foreach (Control child in c.Controls)
                AttachRecursive(child);
        }

        private static void Control_Paint_Timed(object sender, PaintEventArgs e)
        {
            if (!Enabled)
                return;
            var sw = Stopwatch.StartNew();
            // pure counter; actual body cost is measured by caller via MeasurePaintBody
            sw.Stop();
            // Only a count is kept here; unnamed controls of one type share a key, so their counts
            // merge.
            var key = ControlKey(sender as Control);
            PaintCountByControl.AddOrUpdate(key, 1, (_, old) => old + 1);
            Inc("Control.Paint.Total");
        }

        public static void MeasurePaintBody(string name, Action body)
        {
            // When disabled the body still runs, so callers can wrap paint code unconditionally.
            if (!Enabled)
            {
                body();
                return;
            }
            var sw = Stopwatch.StartNew();
            // The finally block records the time even if body throws, and the exception still
            // reaches the caller.
            try
            {
                body();
            }
            finally
            {
                sw.Stop();
                var key = name ?? "?";
                // Elapsed time is read after Stop, so both AddOrUpdate arguments see the same
                // number.
                PaintMsByControl.AddOrUpdate(key, sw.ElapsedMilliseconds, (_, old) => old + sw.ElapsedMilliseconds);
                PaintCountByControl.AddOrUpdate(key, 1, (_, old) => old + 1);
                Inc("MeasuredPaint.Total");
            }
        }

        public static void DumpControlInventory(Control root, string phase)
        {
            if (!Enabled || root == null)
                return;
            var byType = new Dictionary<string, int>(StringComparer.Ordinal);
            int total = 0;
            int dxButtons = 0;
            int panels = 0;
            int pictureBoxes = 0;
            // Walk visits the root and every descendant depth-first, so total includes the root
            // itself.
            Walk(root, c =>
            {
                total++;
                var t = c.GetType().Name;
                if (!byType.ContainsKey(t))
                    byType[t] = 0;
                byType[t]++;
                // The is-tests also match subclasses, so a type derived from Panel adds to Panel,
                // while byType keys on the exact runtime type name.
                if (c is SimpleButton)
                    dxButtons++;
                if (c is Panel)
                    panels++;
                if (c is PictureBox)
                    pictureBoxes++;
            });
            var sb = new System.Text.StringBuilder();
            sb.Append(phase).Append(" controls.total=").Append(total.ToString(CultureInfo.InvariantCulture));
            sb.Append(" SimpleButton=").Append(dxButtons.ToString(CultureInfo.InvariantCulture));
            sb.Append(" Panel=").Append(panels.ToString(CultureInfo.InvariantCulture));
            sb.Append(" PictureBox=").Append(pictureBoxes.ToString(CultureInfo.InvariantCulture));
            Mark(sb.ToString());
            // Only the 25 most frequent type names are logged, each as its own timeline entry.
            foreach (var kv in byType.OrderByDescending(x => x.Value).Take(25))
                Mark("ctrl." + kv.Key + "=" + kv.Value.ToString(CultureInfo.InvariantCulture));
        }

        private static void Walk(Control c, Action<Control> visit)
        {
            if (c == null)
                return;
            visit(c);
            foreach (Control child in c.Controls)
                Walk(child, visit);
        }

        private static string ControlKey(Control c)
        {
            if (c == null)
                return "?";
            string name = c.Name;
            if (!string.IsNullOrEmpty(name))
                return c.GetType().Name + "#" + name;
            return c.GetType().Name + "@" + c.GetType().FullName;
        }

        private static void Application_Idle_Sample(object sender, EventArgs e)
        {
            if (!Enabled || _finished)
                return;
            int n = Interlocked.Increment(ref _idleSamples);
            // Samples come on idle events 1, 5, 20 and every 50th (50, 100, 150…), thinning out so
            // the log doesn't grow with every idle tick.
            if (n == 1 || n == 5 || n == 20 || n % 50 == 0)
                Sample("Idle#" + n.ToString(CultureInfo.InvariantCulture));
        }

        public static void FinishReport(string reason)
        {
            if (!Enabled)
                return;
            // Check-and-set under Sync lets the report run only once even if two threads call it
            // together.
            lock (Sync)
            {
                if (_finished)
                    return;
                _finished = true;
            }
            try {
                // Unhooking first keeps idle samples and message counts from changing while the
                // report is built.
                Application.Idle -= Application_Idle_Sample;
                if (_filter != null)
                    Application.RemoveMessageFilter(_filter);
            } catch { }
            // The FINISH snapshot always appears, even when no form snapshot was taken.
            var fin = TakeSnapshot("FINISH:" + reason);
            var sb = new System.Text.StringBuilder(8000);
            sb.AppendLine("==== POS UI PERF REPORT ====");
            sb.AppendLine("reason=" + reason);
            sb.AppendLine("sessionMs=" + (_session?.ElapsedMilliseconds ?? -1).ToString(CultureInfo.InvariantCulture));
            sb.AppendLine();
            sb.AppendLine("-- Snapshots --");
            if (_atMainFormCtor != null)
                sb.AppendLine(_atMainFormCtor.ToLogLine());
            if (_atShown != null)
                sb.AppendLine(_atShown.ToLogLine());
            if (_atFirstCart != null)
                sb.AppendLine(_atFirstCart.ToLogLine());
            sb.AppendLine(fin.ToLogLine());
            // Each DIFF needs both endpoints, so a missing snapshot, such as no cart add, drops
            // every line that uses it.
            if (_atMainFormCtor != null && _atShown != null)
            {
                sb.AppendLine(DiffLine("ctor→Shown", _atMainFormCtor, _atShown));
            }
            if (_atShown != null && _atFirstCart != null)
                sb.AppendLine(DiffLine("Shown→FirstCart", _atShown, _atFirstCart));
            if (_atMainFormCtor != null && _atFirstCart != null)
                sb.AppendLine(DiffLine("ctor→FirstCart", _atMainFormCtor, _atFirstCart));
            sb.AppendLine();
            sb.AppendLine("-- Counters --");
            // Counters are listed by value, largest first.
            foreach (var kv in Counters.OrderByDescending(x => x.Value))
                sb.AppendLine(kv.Key + "=" + kv.Value.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine();
            sb.AppendLine("-- Measured Paint ms (top) --");
            // Top 30 by summed measured ms, each paired with the count under the same key;
            // TryGetValue leaves count at 0 when the key is absent.
            foreach (var kv in PaintMsByControl.OrderByDescending(x => x.Value).Take(30))
            {
                long count;
                PaintCountByControl.TryGetValue(kv.Key, out count);
                sb.AppendLine(kv.Key + " ms=" + kv.Value.ToString(CultureInfo.InvariantCulture) + " count=" + count.ToString(CultureInfo.InvariantCulture));
            }
            sb.AppendLine();
            sb.AppendLine("-- Paint counts (top) --");
            foreach (var kv in PaintCountByControl.OrderByDescending(x => x.Value).Take(30))
                sb.AppendLine(kv.Key + " count=" + kv.Value.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine();
            sb.AppendLine("-- Timeline --");
            // Timeline is read under Sync because Mark may still add lines from other threads.
            lock (Sync)
            {
                foreach (var line in Timeline)
                    sb.AppendLine(line);
            }
            sb.AppendLine("==== END REPORT ====");
            // The report is appended to the running log and also written to its own file, which
            // each finish overwrites.
            WriteRaw(sb.ToString());
            try {
                // The report file sits beside the log, named by mode.
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(_logPath) ?? ".", QualityAudit ? "pos-ui-quality-audit-report.txt" : "pos-ui-perf-report.txt"), sb.ToString());
            } catch { }
        }

        private static string DiffLine(string name, Snapshot a, Snapshot b)
        {
            // Each delta is b minus a, and bytes become MiB by dividing by 1048576: working sets
            // of 104857600 and 157286400 give ΔWS_MB=50.00.
            return string.Format(CultureInfo.InvariantCulture, "DIFF {0}: ms={1} ΔWS_MB={2:F2} ΔPrivate_MB={3:F2} ΔGDI={4} ΔUSER={5} ΔHandles={6} ΔCPU_ms={7:F1}",
                name, b.ElapsedMs - a.ElapsedMs, (b.WorkingSetBytes - a.WorkingSetBytes) / (1024.0 * 1024.0),
                (b.PrivateBytes - a.PrivateBytes) / (1024.0 * 1024.0), b.GdiObjects - a.GdiObjects,
                b.UserObjects - a.UserObjects, b.HandleCount - a.HandleCount, b.CpuTotalMs - a.CpuTotalMs);
        }

        private static void WriteRaw(string text)
        {
            if (string.IsNullOrEmpty(_logPath) || string.IsNullOrEmpty(text))
                return;
            try {
                // Sync serializes appends from all threads; a failed write is dropped rather than
                // thrown to the caller.
                lock (Sync) {
                    // Trailing whitespace is trimmed so each entry ends with exactly one newline.
                    SafeFileLogger.AppendText(_logPath, text.TrimEnd() + Environment.NewLine, null);
                }
            } catch { }
        }

        /// <summary>
        /// Point-in-time process figures; a field left at zero means its value could not be read.
        /// </summary>
        internal sealed class Snapshot
        {
            public string Label;
            public long ElapsedMs;
            public long WorkingSetBytes;
            public long PrivateBytes;
            public long VirtualBytes;
            public int GdiObjects;
            public int UserObjects;
            public int HandleCount;
            public double CpuTotalMs;
            public int ThreadCount;

            public static Snapshot Capture(Process proc, string label, long elapsedMs, TimeSpan cpuAtStart)
            {
                var s = new Snapshot { Label = label, ElapsedMs = elapsedMs };
                try {
                    if (proc != null) {
                        // Refresh is needed because Process caches its property values after the
                        // first read.
                        proc.Refresh();
                        s.WorkingSetBytes = proc.WorkingSet64;
                        s.PrivateBytes = proc.PrivateMemorySize64;
                        s.VirtualBytes = proc.VirtualMemorySize64;
                        s.HandleCount = proc.HandleCount;
                        s.ThreadCount = proc.Threads.Count;
                        // CPU time since Configure, not since process start.
                        s.CpuTotalMs = (proc.TotalProcessorTime - cpuAtStart).TotalMilliseconds;

                        // A separate try keeps the memory and handle figures already read if the
                        // GUI-resource query fails.
                        try {
                            s.GdiObjects = GetGuiResources(proc.Handle, GrGdiObjects);
                            s.UserObjects = GetGuiResources(proc.Handle, GrUserObjects);
                        } catch { }
                    }
                } catch { }
                // After an outer failure the snapshot keeps whatever was filled, with the rest at
                // zero.
                return s;
            }

            public string ToLogLine()
            {
                // Bytes are shown in MiB with two decimals, in invariant culture so the decimal
                // separator is always '.'.
                return string.Format(CultureInfo.InvariantCulture,
                    "SNAP {0} ms={1} WS_MB={2:F2} Private_MB={3:F2} Virt_MB={4:F2} GDI={5} USER={6} Handles={7} Threads={8} CPU_ms={9:F1}",
                    Label ?? "?", ElapsedMs,
                    WorkingSetBytes / (1024.0 * 1024.0), PrivateBytes / (1024.0 * 1024.0), VirtualBytes / (1024.0 * 1024.0),
                    GdiObjects, UserObjects, HandleCount, ThreadCount, CpuTotalMs);
            }
        }

        private sealed class PaintMessageFilter : IMessageFilter
        {
            public bool PreFilterMessage(ref Message m)
            {
                // Counting stops once the report is done.
                if (!Enabled || _finished)
                    return false;
                if (m.Msg == WmPaint)
                    Inc("WM_PAINT");
                else if (m.Msg == WmEraseBkgnd)
                    Inc("WM_ERASEBKGND");
                // Returning false lets every message go on to its window; the filter only counts.
                return false;
            }
        }

        /// <summary>
        /// Returns the number of GDI or USER objects the process holds, chosen by uiFlags.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetGuiResources(IntPtr hProcess, int uiFlags);
    }

    /// <summary>
    /// Runs the main form under the /perf profiler: opens it once (or several
    /// times in quality-audit mode), samples resources around each open/close
    /// and writes the final report.
    /// </summary>
    internal static class PosUiPerfRunner
    {
        /// <summary>
        /// Returns false and does nothing when profiling is off; otherwise runs all cycles, writes
        /// the report and returns true.
        /// </summary>
        public static bool TryRun()
        {
            if (!PosUiPerfProfiler.Enabled) return false;

            PosUiPerfProfiler.Mark("PerfRunner.start");
            PosUiPerfProfiler.Sample("PerfRunner.start");

            // Ensure DB schema is ready before MainForm is constructed.
            try { LocalDbInitializer.Initialize(); }
            catch (Exception ex)
            {
                // A database init failure is only marked; the run goes on and the form is still
                // built.
                PosUiPerfProfiler.Mark("PerfRunner.db-init-fail " + ex.GetType().Name);
            }

            // Use the first operator's name, fall back to "PerfUser" otherwise.
            string perfUser = "PerfUser";
            try
            {
                PosOperatorStore.EnsureSeededDefaults();
                // Takes the first item the store returns; an empty list, a blank AdSoyad or any
                // exception keeps "PerfUser".
                var firstUser = System.Linq.Enumerable.FirstOrDefault(PosOperatorStore.GetLoginUserItems());
                if (firstUser != null && !string.IsNullOrWhiteSpace(firstUser.AdSoyad))
                    perfUser = firstUser.AdSoyad.Trim();
            }
            catch { /* keep default */ }

            // At least one cycle runs even when UserSwitchCycles is 0; audit mode gives 10.
            int userSwitchCycles = Math.Max(1, PosUiPerfProfiler.QualityAudit ? PosUiPerfProfiler.UserSwitchCycles : 1);
            PosUiPerfProfiler.Sample("user-switch.baseline");

            for (int cycle = 0; cycle < userSwitchCycles; cycle++)
            {
                // The first pass keeps the state from Configure; later passes clear _finished and
                // the stored snapshots for the new form.
                if (cycle > 0)
                    PosUiPerfProfiler.ResetFinishedFlagForNextForm();
                PosStartupPerfLog.PinApproved();
                var cycleTag = "PerfRunner.cycle=" + cycle + " user=" + perfUser;
                PosUiPerfProfiler.Mark(cycleTag);

                PosUiPerfProfiler.Sample("user-switch." + cycle + ".before-ctor");
                // The stopwatch starts before OnMainFormCtorStart, so the measured wall time
                // covers that snapshot as well as the constructor.
                var sw = Stopwatch.StartNew();
                PosUiPerfProfiler.OnMainFormCtorStart();
                var frm = new MainForm(perfUser);
                PosUiPerfProfiler.MarkPhaseMs("MainForm.ctor.wall", sw.ElapsedMilliseconds);
                PosStartupPerfLog.MarkMs("MainForm constructor end", sw.ElapsedMilliseconds);

                // After the form closes: sample, force a full GC, sample again and leave the message loop.
                int cyCopy = cycle;
                // The handler reads cyCopy, a fresh copy each pass, because a lambda capturing the
                // for variable would see its final value.
                frm.FormClosed += (_, __) =>
                {
                    PosUiPerfProfiler.Sample("user-switch." + cyCopy + ".after-closed");
                    try {
                        // Collect, wait for finalizers, collect again: objects freed only through
                        // finalizers are reclaimed by the second pass before the after-gc sample.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        GC.Collect();
                    } catch { }
                    PosUiPerfProfiler.Sample("user-switch." + cyCopy + ".after-gc");
                    // ExitThread ends the message loop started by Application.Run below, letting
                    // the for loop move to the next cycle.
                    Application.ExitThread();
                };

                // Blocks until the FormClosed handler calls ExitThread.
                Application.Run(frm);
            }

            // Outside audit mode this returns at once if the first cart add already wrote the
            // report.
            PosUiPerfProfiler.FinishReport(PosUiPerfProfiler.QualityAudit ? "quality-audit-complete" : "perf-complete");
            return true;
        }
    }
}
