/*
 * Appends timestamped POS-ACCOUNT-SYNC lines to a per-user log file under LocalApplicationData.
 * Each helper formats one event as "| key=value" text and passes it through Write to WriteLine.
 * WriteLine swallows every exception so logging cannot break a sync. A static lock serializes
 * writes within the process.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace BrilaTro.Services
{
    /// <summary>
    /// POS-cloud hesab sinxronizasiyası logu (POS-ACCOUNT-SYNC).
    /// </summary>
    public static class PosAccountSyncLog
    {
        /// <summary>
        /// Serializes directory creation and appends across threads in this process.
        /// </summary>
        private static readonly object Lock = new object();

        /// <summary>
        /// The path is recomputed on each access from the current user's local application data
        /// folder.
        /// </summary>
        public static string LogFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrilaTro", "logs", "pos-account-sync.log");

        public static void Write(string message)
        {
            WriteLine("POS-ACCOUNT-SYNC", message);
        }

        public static void Start() => Write("| start");

        public static void Complete(int count) =>
            Write("| complete count=" + count.ToString(CultureInfo.InvariantCulture));

        /// <summary>
        /// Records only whether an API key is present, as 1 or 0, never its value.
        /// </summary>
        public static void Request(string url, string tenantId, string firmaId, bool hasApiKey) =>
            Write("| request url=" + url + " tenantId=" + tenantId + " firmaId=" + firmaId
                  + " hasApiKey=" + (hasApiKey ? "1" : "0"));

        public static void Response(int statusCode, int bodyLength) =>
            Write("| response status=" + statusCode.ToString(CultureInfo.InvariantCulture)
                  + " bodyLen=" + bodyLength.ToString(CultureInfo.InvariantCulture));

        public static void Received(int count) =>
            Write("| received count=" + count.ToString(CultureInfo.InvariantCulture));

        public static void Saved(string cloudId, string name) =>
            Write("| saved cloudId=" + cloudId + " name=" + name);

        public static void Error(string message) => Write("| error " + message);

        private static void WriteLine(string tag, string message)
        {
            try
            {
                // Local time with milliseconds and invariant culture, for example "2024-01-05
                // 13:04:09.120 POS-ACCOUNT-SYNC | start".
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                           + " " + tag + " " + (message ?? string.Empty);
                lock (Lock)
                {
                    // The directory is created inside the lock before each append, so a deleted
                    // logs folder is recreated.
                    var dir = Path.GetDirectoryName(LogFilePath);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    SafeFileLogger.AppendText(LogFilePath, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { /* logging failure must not affect sync */ }
        }
    }
}
