/*
 * Opens SQLite connections to one local database file, resolving its path lazily and tuning each
 * connection. CreateOpenConnection reads DatabaseFilePath and ConnectionString, opens the
 * connection, and logs busy or locked open failures before rethrowing. On success it switches the
 * file to WAL journaling, checked once per path, then sets synchronous and busy_timeout on that
 * connection. The configured path, the set of WAL-checked paths and a one-shot log flag are shared
 * static state. ReleaseAllConnections empties the pools and resets the last two, so the file and
 * the sidecars named by DatabaseSidecarPaths can be deleted or replaced.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Data.Sqlite;
using BrilaTro.Services;

namespace BrilaTro.Data
{
    public static class LocalDbContext
    {
        /// <summary>
        /// Clears the pools at process exit so pooled connections release their file handles. Every
        /// failure is swallowed, because an exception escaping a static constructor would leave the
        /// whole type unusable.
        /// </summary>
        static LocalDbContext()
        {
            try
            {
                AppDomain.CurrentDomain.ProcessExit += (s, e) =>
                {
                    try { SqliteConnection.ClearAllPools(); } catch { }
                };
            }
            catch { }
        }

        /// <summary>
        /// Null until ConfigureDatabasePath runs or the getter first caches the fallback. A later
        /// ConfigureDatabasePath call simply replaces it.
        /// </summary>
        private static string _databaseFilePath;

        public static void ConfigureDatabasePath(string absoluteFilePath)
        {
            if (string.IsNullOrWhiteSpace(absoluteFilePath))
                throw new ArgumentException("Database path required.", "absoluteFilePath");
            // For a bare file name such as "pos.db" this is empty, so no directory is created and
            // GetFullPath resolves the name against the current directory.
            string dir = Path.GetDirectoryName(absoluteFilePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            _databaseFilePath = Path.GetFullPath(absoluteFilePath);
        }

        public static string DatabaseFilePath
        {
            get
            {
                if (!string.IsNullOrEmpty(_databaseFilePath))
                    return _databaseFilePath;
                // The root directory must exist before the path is handed out, because
                // ReadWriteCreate can create the file but not its parent folder.
                Directory.CreateDirectory(LocalAppDataBootstrap.RootDirectory);
                _databaseFilePath = LocalAppDataBootstrap.DatabaseFilePath;
                return _databaseFilePath;
            }
        }

        public static string ConnectionString
        {
            get
            {
                // A new builder is made on every call, so it always reflects the current
                // DatabaseFilePath.
                var b = new SqliteConnectionStringBuilder
                {
                    DataSource = DatabaseFilePath,
                    Mode = SqliteOpenMode.ReadWriteCreate,
                    Cache = SqliteCacheMode.Private,
                    // 5s busy timeout gives the writer queue room to drain
                    // without letting individual writers block the POS UI thread for long.
                    DefaultTimeout = 5
                };
                return b.ToString();
            }
        }

        // SQLite connection pool (Microsoft.Data.Sqlite).
        public static SqliteConnection CreateOpenConnection(string operation = null)
        {
            // The path is resolved before timing starts, so any lazy directory creation is not
            // counted in the open timings.
            string dbPath = DatabaseFilePath;
            var openSw = Stopwatch.StartNew();
            var conn = new SqliteConnection(ConnectionString);
            long afterCtor = openSw.ElapsedMilliseconds;
            int configuredTimeout = conn.DefaultTimeout;
            // The restart makes afterOpenMs measure only Open(), separate from the constructor
            // time held in afterCtor.
            openSw.Restart();
            try
            {
                conn.Open();
            }
            catch (SqliteException sx)
            {
                long elapsedMs = openSw.ElapsedMilliseconds;
                string code = sx.SqliteErrorCode.ToString();
                // Contention is recognised when the error code's text equals Busy or Locked, or
                // when the message contains "busy" or "locked". Any other SqliteException is
                // rethrown without a log entry.
                if (string.Equals(code, "Busy", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(code, "Locked", StringComparison.OrdinalIgnoreCase) ||
                    (sx.Message != null && (sx.Message.IndexOf("busy", StringComparison.OrdinalIgnoreCase) >= 0
                        || sx.Message.IndexOf("locked", StringComparison.OrdinalIgnoreCase) >= 0)))
                {
                    SqliteDiagLog.Busy(string.Format(CultureInfo.InvariantCulture,
                        "operation={0} elapsed={1} dbPath={2} thread={3} sqliteCode={4} message={5} activeWriters={6} writerOp={7}",
                        operation ?? "CreateOpenConnection",
                        elapsedMs,
                        dbPath,
                        Thread.CurrentThread.ManagedThreadId,
                        code,
                        sx.Message,
                        SqliteDiagLog.ActiveWriterCount,
                        SqliteDiagLog.CurrentWriterOp));
                }
                throw;
            }
            long afterOpenMs = openSw.ElapsedMilliseconds;
            EnsureWalMode(conn, dbPath);
            ApplyConnectionPragmas(conn, operation);
            SqliteDiagLog.OpenSlowOrTagged(operation,
                afterCtor,
                afterOpenMs,
                configuredTimeout,
                dbPath);
            return conn;
        }

        // Double-checked WAL verification per path. The inner lock
        // guarantees only one thread issues the PRAGMA read/write per path even with
        // many concurrent openers on first app start.
        private static readonly ConcurrentDictionary<string, bool> _walVerifiedPaths =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _walInitLock = new object();

        /// <summary>
        /// The ContainsKey check outside the lock keeps later opens lock-free. The second check
        /// inside the lock stops a thread that waited from probing again.
        /// </summary>
        public static void EnsureWalMode(SqliteConnection cn, string path)
        {
            if (cn == null || string.IsNullOrEmpty(path)) return;
            if (_walVerifiedPaths.ContainsKey(path)) return;

            lock (_walInitLock)
            {
                if (_walVerifiedPaths.ContainsKey(path)) return;

                try
                {
                    string current = null;
                    using (var probe = cn.CreateCommand())
                    {
                        probe.CommandText = "PRAGMA journal_mode;";
                        current = Convert.ToString(probe.ExecuteScalar());
                    }
                    // A file that is already in WAL is only recorded, not logged, so the
                    // transition message appears only when the mode actually changes.
                    if (string.Equals(current, "wal", StringComparison.OrdinalIgnoreCase))
                    {
                        _walVerifiedPaths[path] = true;
                        return;
                    }
                    using (var cmd = cn.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA journal_mode=WAL;";
                        string after = Convert.ToString(cmd.ExecuteScalar());
                        // If the switch returns another mode, for example while another connection
                        // blocks it, the path is not recorded and the next open retries.
                        if (string.Equals(after, "wal", StringComparison.OrdinalIgnoreCase))
                        {
                            _walVerifiedPaths[path] = true;
                            try { SqliteDiagLog.Writer(string.Format(CultureInfo.InvariantCulture,
                                "EnsureWalMode: journal_mode transitioned from {0} to {1} for {2}",
                                current ?? "?", after ?? "?", path)); } catch { }
                        }
                    }
                }
                catch (Exception ex)
                {
                    try { SqliteDiagLog.Writer("EnsureWalMode fail for " + path + ": " + ex.Message); } catch { }
                }
            }
        }

        // Per-connection pragmas. cache_size is left at its default.
        // synchronous=NORMAL removes the per-commit durability flush on writers.
        private static void ApplyConnectionPragmas(SqliteConnection cn, string operation)
        {
            if (cn == null) return;
            try
            {
                using (var synchronousCmd = cn.CreateCommand())
                {
                    synchronousCmd.CommandText = "PRAGMA synchronous=NORMAL;";
                    synchronousCmd.ExecuteNonQuery();
                }
                using (var busyTimeoutCmd = cn.CreateCommand())
                {
                    // Per-connection busy_timeout matching DefaultTimeout in ConnectionString.
                    busyTimeoutCmd.CommandText = "PRAGMA busy_timeout=5000;";
                    busyTimeoutCmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // The early return on failure skips the flag below, so a failed attempt does not
                // use up the single success log line.
                try { SqliteDiagLog.Writer("pragma-fail op=" + (operation ?? "-") + " err=" + ex.Message); } catch { }
                return;
            }
            // Exchange returns the old value. Only the first caller to see 0 logs, once per
            // process start or per ReleaseAllConnections reset.
            if (Interlocked.Exchange(ref _pragmaLogged, 1) == 0)
            {
                try
                {
                    SqliteDiagLog.Writer(string.Format(
                        CultureInfo.InvariantCulture,
                        "pragma synchronous=NORMAL busy_timeout=5000 cache=Private op={0}",
                        operation ?? "-"));
                }
                catch { }
            }
        }

        private static int _pragmaLogged;

        // Release every pooled SQLite connection. Required before any caller
        // attempts to delete or overwrite the .db file, since a pooled
        // connection may still hold an OS file handle on it.
        // Idempotent; safe to call any time.
        public static void ReleaseAllConnections()
        {
            try { SqliteConnection.ClearAllPools(); } catch { }
            // Collecting and waiting for finalizers between the two pool clears lets unreachable
            // connections be finalized before the pools are emptied a second time.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            try { SqliteConnection.ClearAllPools(); } catch { }
            _walVerifiedPaths.Clear();
            Interlocked.Exchange(ref _pragmaLogged, 0);
        }

        public static System.Collections.Generic.IReadOnlyList<string> DatabaseSidecarPaths(string databaseFilePath)
        {
            // Null falls back to the current database path. For "pos.db" the result is "pos.db",
            // "pos.db-wal", "pos.db-shm" and "pos.db-journal", whether or not those files exist.
            string p = databaseFilePath ?? DatabaseFilePath;
            return new[]
            {
                p,
                p + "-wal",
                p + "-shm",
                p + "-journal"
            };
        }
    }
}
