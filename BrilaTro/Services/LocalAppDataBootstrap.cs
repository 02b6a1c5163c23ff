/*
 * Creates the per-user data folders under the local application-data directory, copies a seed
 * database from the install folder when none exists yet, and checks that the folders can be
 * written. EnsureReady first creates all five directories, then tries the seed copy, then writes
 * and deletes a probe file in root, data and logs. A failure to create the folders, or to write
 * root or data, stops startup with an InvalidOperationException that names the failing path. A
 * logs failure is only recorded in the returned EnsureResult. Every path is recomputed from the
 * environment on each property read, so the returned result is the only state carried between
 * steps.
 */
using System;
using System.IO;

namespace BrilaTro.Services
{
    /// <summary>
    /// Desktop yerel veri dizinleri: %LocalAppData%\BrilaTro\ (logs, data, backup, temp).
    /// Kurulum klasörü yalnızca uygulama ikilileri içindir; kullanıcı verisi buraya yazılmaz.
    /// </summary>
    public static class LocalAppDataBootstrap
    {
        public const string RootFolderName = "BrilaTro";

        /// <summary>
        /// Each of the other paths is built from this one, so changing the root moves logs, data,
        /// backup, temp and the database together, for example &lt;LocalAppData&gt;\BrilaTro\logs.
        /// </summary>
        public static string RootDirectory
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    RootFolderName);
            }
        }

        public static string LogsDirectory
        {
            get { return Path.Combine(RootDirectory, "logs"); }
        }

        public static string DataDirectory
        {
            get { return Path.Combine(RootDirectory, "data"); }
        }

        public static string BackupDirectory
        {
            get { return Path.Combine(RootDirectory, "backup"); }
        }

        public static string TempDirectory
        {
            get { return Path.Combine(RootDirectory, "temp"); }
        }

        /// <summary>
        /// The database file lives directly in the root, not in the data folder, and the seed copy
        /// writes to exactly this path.
        /// </summary>
        public static string DatabaseFilePath
        {
            get { return Path.Combine(RootDirectory, "OblaLiaLocal.db"); }
        }

        public sealed class EnsureResult
        {
            /// <summary>Kök + veri yazılabilir mi (logs ayrı — boot önce loglayabilmesi için).</summary>
            public bool RootWritable { get; set; }

            /// <summary>
            /// Defaults to true so that a result whose probes have not yet run does not report a
            /// logs fault.
            /// </summary>
            public bool LogsWritable { get; set; } = true;
            public string RootError { get; set; }
            public string LogsError { get; set; }
            /// <summary>
            /// Set only when a copy actually happened; a missing seed leaves both this flag false
            /// and SeedCopyError null.
            /// </summary>
            public bool SeedDatabaseCopied { get; set; }
            public string SeedCopyError { get; set; }
        }

        /// <summary>
        /// Startup ilk satırı: LocalAppData klasörlerini oluşturup yazılabilirliği kontrol eder.
        /// </summary>
        public static EnsureResult EnsureReady()
        {
            var result = new EnsureResult();

            try
            {
                // CreateDirectory succeeds on folders that already exist, so repeated startups
                // pass through; any failure is rethrown with the root path and the original
                // exception kept as the inner exception.
                Directory.CreateDirectory(RootDirectory);
                Directory.CreateDirectory(LogsDirectory);
                Directory.CreateDirectory(DataDirectory);
                Directory.CreateDirectory(BackupDirectory);
                Directory.CreateDirectory(TempDirectory);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Kullanıcı veri klasörleri oluşturulamadı:" + Environment.NewLine + RootDirectory
                    + Environment.NewLine + Environment.NewLine + ex.Message,
                    ex);
            }

            // Runs before the probes and never throws, because its own errors go into
            // SeedCopyError.
            TryCopySeedDatabaseIfMissing(result);

            string rootError;
            string dataError;
            string logsError;
            bool rootWritable = TryProbeWrite(RootDirectory, out rootError);
            bool dataWritable = TryProbeWrite(DataDirectory, out dataError);
            bool logsWritable = TryProbeWrite(LogsDirectory, out logsError);

            // Root and data are judged together. Example: root probe succeeds and data probe
            // fails, so RootWritable is false, RootError holds the data message and failPath below
            // is DataDirectory.
            result.RootWritable = rootWritable && dataWritable;
            result.LogsWritable = logsWritable;
            result.RootError = rootWritable ? dataError : rootError;
            result.LogsError = logsError;

            if (!result.RootWritable)
            {
                string failPath = rootWritable ? DataDirectory : RootDirectory;

                throw new InvalidOperationException(
                    "Yerel veri klasörüne yazılamıyor:" + Environment.NewLine + failPath
                    + Environment.NewLine + Environment.NewLine
                    + "Kurulumu yönetici olarak yeniden çalıştırın veya klasör izinlerini kontrol edin."
                    + (string.IsNullOrEmpty(result.RootError) ? string.Empty : Environment.NewLine + result.RootError));
            }

            // TryAppendLog swallows its own failures, so this attempt cannot throw even though the
            // logs folder just failed its probe.
            if (!result.LogsWritable)
            {
                TryAppendLog(
                    "startup-db-init.log",
                    "WARN logs not writable: " + LogsDirectory + " | " + (result.LogsError ?? string.Empty));
            }

            return result;
        }

        /// <summary>
        /// Recreates the logs folder, falls back to app.log for a null name and stamps the line
        /// with local time in milliseconds; any exception is discarded.
        /// </summary>
        public static void TryAppendLog(string fileName, string message)
        {
            try
            {
                Directory.CreateDirectory(LogsDirectory);
                string logPath = Path.Combine(LogsDirectory, fileName ?? "app.log");
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " | "
                    + (message ?? string.Empty) + Environment.NewLine;
                SafeFileLogger.AppendText(logPath, line, System.Text.Encoding.UTF8);
            }
            catch
            {
                // disk log optional
            }
        }

        /// <summary>
        /// Returns early when a database already exists or no seed sits beside the binaries.
        /// Because overwrite is false, a database appearing between the check and the copy raises
        /// an exception that is recorded, not overwritten.
        /// </summary>
        private static void TryCopySeedDatabaseIfMissing(EnsureResult result)
        {
            try
            {
                if (File.Exists(DatabaseFilePath))
                {
                    return;
                }

                string baseDir = AppDomain.CurrentDomain.BaseDirectory ?? string.Empty;
                string seed = Path.Combine(baseDir, "OblaLiaLocal.db");
                if (!File.Exists(seed))
                {
                    return;
                }

                File.Copy(seed, DatabaseFilePath, overwrite: false);
                result.SeedDatabaseCopied = true;
                TryAppendLog("startup-db-init.log", "Seed DB copied from install folder to " + DatabaseFilePath);
            }
            catch (Exception ex)
            {
                result.SeedCopyError = ex.Message;
                TryAppendLog("startup-db-init.log", "Seed DB copy skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// A failure in either the write or the delete of the probe file counts as not writable and
        /// returns the exception message.
        /// </summary>
        private static bool TryProbeWrite(string directory, out string error)
        {
            error = null;
            string probe = Path.Combine(directory, ".write-probe");
            try
            {
                File.WriteAllText(probe, DateTime.UtcNow.ToString("o"), System.Text.Encoding.UTF8);
                File.Delete(probe);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
