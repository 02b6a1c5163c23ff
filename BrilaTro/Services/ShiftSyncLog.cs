/*
 * Writes multi-line shift sync entries to shift-sync.log under LocalApplicationData. Appends are
 * serialized by a static lock and failures are swallowed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace BrilaTro.Services
{
    public static class ShiftSyncLog
    {
        private static readonly object Lock = new object();

        public static string LogFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrilaTro", "logs", "shift-sync.log");

        public static void Write(string message)
        {
            try
            {
                var path = LogFilePath;
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                // The timestamp sits on its own line, followed by the message with trailing
                // whitespace trimmed and then a blank line, so entries are separated by empty
                // lines.
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + Environment.NewLine
                           + (message ?? string.Empty).TrimEnd() + Environment.NewLine + Environment.NewLine;
                lock (Lock)
                {
                    SafeFileLogger.AppendText(path, line, Encoding.UTF8);
                }
            }
            catch { /* logging failure must not affect ops */ }
        }
    }
}
