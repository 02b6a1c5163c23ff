/*
 * Appends timestamped, tagged lines to a per-user card/POS log file under the local application
 * data folder. Info and Error differ only in the tag they pass to Write. Write formats the line,
 * guards file access with a process-wide lock and swallows every exception, so logging never fails
 * the caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace BrilaTro.Services
{
    /// <summary>Kart / ödeme POS + Integration Hub (diğer projeler ile aynı desen).</summary>
    public static class CardPosLog
    {
        private static readonly object Lock = new object();

        public static string LogFilePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro",
                    "logs",
                    "card-pos.log");
            }
        }

        public static void Info(string message)
        {
            Write("CARD-POS", message);
        }

        public static void Error(string message)
        {
            Write("CARD-POS-ERR", message);
        }

        private static void Write(string tag, string message)
        {
            try
            {
                // Invariant culture keeps the timestamp layout fixed whatever the machine's
                // regional settings are. A null message becomes empty text after the tag.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                              + " | " + tag + " | " + (message ?? string.Empty);

                // Directory creation and the append run under one lock, so concurrent callers in
                // this process don't interleave writes to the file.
                lock (Lock)
                {
                    string dir = Path.GetDirectoryName(LogFilePath);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    SafeFileLogger.AppendText(LogFilePath, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                /* log yapıcısı asla baskına bloklamasın */
            }
        }
    }
}
