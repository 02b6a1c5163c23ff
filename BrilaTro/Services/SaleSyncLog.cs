/*
 * Appends sale lifecycle lines to sale-sync.log under LocalApplicationData. Save, Queue and Sync
 * differ only in the tag they pass to Write. Each line reads "yyyy-MM-dd HH:mm:ss.fff | TAG |
 * message". A static lock serializes appends, and any failure is swallowed so logging cannot
 * disturb sync.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace BrilaTro.Services
{
    /// <summary>
    /// POS satış sinxronizasiya logu (SALE-SAVE, SALE-QUEUE, SALE-SYNC).
    /// </summary>
    public static class SaleSyncLog
    {
        private static readonly object Lock = new object();

        public static string LogFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrilaTro", "logs", "sale-sync.log");

        public static void Save(string message) => Write("SALE-SAVE", message);
        public static void Queue(string message) => Write("SALE-QUEUE", message);
        public static void Sync(string message) => Write("SALE-SYNC", message);

        private static void Write(string tag, string message)
        {
            try
            {
                // A null message is written as empty, for example "2024-01-05 13:04:09.120 |
                // SALE-QUEUE | ".
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                           + " | " + tag + " | " + (message ?? string.Empty) + Environment.NewLine;
                var path = LogFilePath;
                var dir = Path.GetDirectoryName(path);
                // The directory is created outside the lock, since concurrent CreateDirectory
                // calls on an existing folder do not conflict.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                lock (Lock)
                {
                    SafeFileLogger.AppendText(path, line, Encoding.UTF8);
                }
            }
            catch { /* logging failure must not affect sync */ }
        }
    }
}
