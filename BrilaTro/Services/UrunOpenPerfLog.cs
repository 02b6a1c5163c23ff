using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace BrilaTro.Services
{
    internal static class UrunOpenPerfLog
    {
        private static readonly object Gate = new object();
        private static Stopwatch _session;
        private static string _sessionLabel = "OPEN";
        private static int _openOrdinal;

        private static string LogPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro", "logs", "urun-open-perf.log");
            }
        }

        public static void BeginOpenSession(string label)
        {
            _openOrdinal++;
            _sessionLabel = string.IsNullOrWhiteSpace(label) ? "OPEN#" + _openOrdinal : label;
            _session = Stopwatch.StartNew();
            Write("SESSION START " + _sessionLabel);
        }

        public static long ElapsedMs
        {
            get { return _session == null ? 0 : _session.ElapsedMilliseconds; }
        }

        public static void Mark(string phase, string detail = null)
        {
            long ms = ElapsedMs;
            string line = "[URUN-OPEN] " + phase + " = " + ms.ToString(CultureInfo.InvariantCulture)
                + " ms" + (string.IsNullOrWhiteSpace(detail) ? string.Empty : " | " + detail)
                + " | session=" + _sessionLabel;
            Write(line);
#if DEBUG
            try { System.Diagnostics.Debug.WriteLine(line); } catch { }
#endif
            try { Console.WriteLine(line); } catch { }
        }

        public static void MarkDelta(string phase, long deltaMs, string detail = null)
        {
            string line = "[URUN-OPEN] " + phase + " = " + deltaMs.ToString(CultureInfo.InvariantCulture)
                + " ms" + (string.IsNullOrWhiteSpace(detail) ? string.Empty : " | " + detail)
                + " | session=" + _sessionLabel + " | total=" + ElapsedMs.ToString(CultureInfo.InvariantCulture) + " ms";
            Write(line);
#if DEBUG
            try { System.Diagnostics.Debug.WriteLine(line); } catch { }
#endif
            try { Console.WriteLine(line); } catch { }
        }

        public static void Write(string message)
        {
            try
            {
                string dir = Path.GetDirectoryName(LogPath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                StringBuilder sb = new StringBuilder(160);
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
                sb.Append(" | ");
                sb.Append(message ?? string.Empty);
                sb.AppendLine();
                lock (Gate)
                {
                    SafeFileLogger.AppendText(LogPath, sb.ToString(), null);
                }
            }
            catch { }
        }
    }

    internal static class SqliteDiagLog
    {
        public const string DiagBuildId = "GROUP-PERF-DIAG-20260821B";
        private static readonly object Gate = new object();
        private static int _activeWriters;
        private static string _currentWriterOp = string.Empty;
        private static int _currentWriterThread;

        public static int ActiveWriterCount { get { return System.Threading.Volatile.Read(ref _activeWriters); } }
        public static string CurrentWriterOp { get { lock (Gate) return _currentWriterOp ?? string.Empty; } }
        public static int CurrentWriterThread { get { return System.Threading.Volatile.Read(ref _currentWriterThread); } }

        public static string LogsDirectory
        {
            get
            {
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro", "logs");
            }
        }

        public static string DiagPath { get { return System.IO.Path.Combine(LogsDirectory, "sqlite-diag.log"); } }

        public static string UrunOpenPath { get { return System.IO.Path.Combine(LogsDirectory, "urun-open-perf.log"); } }

        private static int _started;

        public static void EnsureStarted()
        {
            if (System.Threading.Interlocked.Exchange(ref _started, 1) == 1)
                return;
            string version = "?";
            string exePath = "?";
            string exeLastWrite = "?";
            string assemblyPath = "?";
            try
            {
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                assemblyPath = asm.Location ?? "?";
                exePath = assemblyPath;
                try
                {
                    var ver = asm.GetName().Version;
                    if (ver != null) version = ver.ToString();
                }
                catch { }
                try
                {
                    System.Diagnostics.FileVersionInfo info = System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location);
                    if (!string.IsNullOrWhiteSpace(info.ProductVersion))
                        version = info.ProductVersion.Trim();
                    else if (!string.IsNullOrWhiteSpace(info.FileVersion))
                        version = info.FileVersion.Trim();
                }
                catch { }
                try
                {
                    if (!string.IsNullOrEmpty(asm.Location) && System.IO.File.Exists(asm.Location))
                        exeLastWrite = System.IO.File.GetLastWriteTime(asm.Location).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                catch { }
            }
            catch { }
            try { System.IO.Directory.CreateDirectory(LogsDirectory); } catch { }
            string startup = "[SQLITE-DIAG] START" + Environment.NewLine
                + "AppVersion=" + version + Environment.NewLine
                + "ExePath=" + exePath + Environment.NewLine
                + "BuildTimestamp=" + exeLastWrite + Environment.NewLine
                + "DiagBuildId=" + DiagBuildId;
            AppendRaw(DiagPath, startup);
            string identity = "[BUILD-IDENTITY]" + Environment.NewLine
                + "Version=" + version + Environment.NewLine
                + "ExeLastWriteTime=" + exeLastWrite + Environment.NewLine
                + "AssemblyLocation=" + assemblyPath + Environment.NewLine
                + "DiagBuildId=" + DiagBuildId;
            AppendRaw(DiagPath, identity);
            AppendRaw(UrunOpenPath, identity);
            try { UrunOpenPerfLog.Write(identity.Replace(Environment.NewLine, " | ")); } catch { }
            try { LocalAppDataBootstrap.TryAppendLog("startup-db-init.log", identity.Replace(Environment.NewLine, " | ")); } catch { }
        }

        public static void Group(string message)
        {
            EnsureStarted();
            WriteForced("[GROUP-PERF] " + (message ?? string.Empty), true);
        }

        public static void Writer(string message)
        {
            EnsureStarted();
            WriteForced("[SQLITE-WRITER] " + (message ?? string.Empty), false);
        }

        public static void Busy(string message)
        {
            EnsureStarted();
            WriteForced("[SQLITE-BUSY] " + (message ?? string.Empty), true);
        }

        public static void OpenSlowOrTagged(string operation, long createMs, long openMs, int defaultTimeoutSec, string dbPath)
        {
            EnsureStarted();
            int writers = ActiveWriterCount;
            string wop = CurrentWriterOp;
            string line = string.Format(CultureInfo.InvariantCulture,
                "[SQLITE-OPEN] op={0} createMs={1} openMs={2} defaultTimeoutSec={3} activeWriters={4} writerOp={5} writerThread={6} dbPath={7} thread={8}",
                string.IsNullOrWhiteSpace(operation) ? "(untagged)" : operation,
                createMs,
                openMs,
                defaultTimeoutSec,
                writers,
                (string.IsNullOrEmpty(wop) ? "-" : wop),
                CurrentWriterThread,
                dbPath ?? string.Empty,
                Thread.CurrentThread.ManagedThreadId);
            if (!string.IsNullOrWhiteSpace(operation) || openMs >= 200)
            {
                WriteForced(line, openMs >= 200 || string.Equals(operation, "GetAllGroups", StringComparison.Ordinal));
                if (openMs >= 500)
                {
                    Busy(string.Format(CultureInfo.InvariantCulture,
                        "operation={0} elapsed={1} dbPath={2} thread={3} hint=OpenWaitLikelyLock activeWriters={4} writerOp={5}",
                        operation ?? "Open",
                        openMs,
                        dbPath ?? string.Empty,
                        Thread.CurrentThread.ManagedThreadId,
                        writers,
                        (string.IsNullOrEmpty(wop) ? "-" : wop)));
                }
            }
        }

        public static IDisposable BeginWriterScope(string operation, string connectionHint = null)
        {
            EnsureStarted();
            return new WriterScope(operation, connectionHint);
        }

        private static void WriteForced(string line, bool alsoUrunOpen)
        {
            AppendRaw(DiagPath, line);
            if (alsoUrunOpen)
            {
                AppendRaw(UrunOpenPath, line);
                try { UrunOpenPerfLog.Write(line); } catch { }
            }
        }

        private static void AppendRaw(string path, string content)
        {
            try
            {
                string dir = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    System.IO.Directory.CreateDirectory(dir);
                System.Text.StringBuilder sb = new System.Text.StringBuilder(content.Length + 40);
                sb.Append(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
                sb.Append(" | ");
                sb.Append(content ?? string.Empty);
                sb.AppendLine();
                lock (Gate)
                {
                    SafeFileLogger.AppendText(path, sb.ToString(), System.Text.Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                try { LocalAppDataBootstrap.TryAppendLog("startup-db-init.log", "SqliteDiagLog.AppendRaw FAILED path=" + path + " err=" + ex.Message); } catch { }
            }
        }

        private sealed class WriterScope : IDisposable
        {
            private readonly string _operation;
            private readonly System.Diagnostics.Stopwatch _sw;
            private bool _disposed;

            public WriterScope(string operation, string connectionHint)
            {
                _operation = operation ?? "writer";
                _sw = System.Diagnostics.Stopwatch.StartNew();
                System.Threading.Interlocked.Increment(ref _activeWriters);
                lock (Gate)
                    _currentWriterOp = _operation;
                System.Threading.Volatile.Write(ref _currentWriterThread, System.Threading.Thread.CurrentThread.ManagedThreadId);
                Writer(string.Format(CultureInfo.InvariantCulture,
                    "operation={0} transaction-begin=1 thread={1} connection={2} activeWriters={3}",
                    _operation,
                    Thread.CurrentThread.ManagedThreadId,
                    connectionHint ?? "-",
                    ActiveWriterCount));
            }

            public void Dispose()
            {
                if (_disposed)
                    return;
                _disposed = true;
                long ms = _sw.ElapsedMilliseconds;
                Writer(string.Format(CultureInfo.InvariantCulture,
                    "operation={0} transaction-end=1 duration={1} thread={2} activeWriters={3}",
                    _operation,
                    ms,
                    Thread.CurrentThread.ManagedThreadId,
                    ActiveWriterCount));
                System.Threading.Interlocked.Decrement(ref _activeWriters);
                if (ActiveWriterCount <= 0)
                {
                    lock (Gate)
                        _currentWriterOp = string.Empty;
                    System.Threading.Volatile.Write(ref _currentWriterThread, 0);
                }
            }
        }
    }
}
