/*
 * Records how long the POS takes from PIN approval to the main form being shown, appending
 * UTC-timestamped lines to pos-startup-perf.log under the local application data folder.
 * PinApproved starts the stopwatch, Mark and MarkMs add step lines, and FormShown writes the
 * elapsed total. Write failures are swallowed.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace BrilaTro.Services
{
    /// <summary>PIN → Ana ekran süresi (yerel %LocalAppData%\BrilaTro\logs).</summary>
    internal static class PosStartupPerfLog
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Null until PinApproved; each call replaces it, so FormShown measures from the most
        /// recent approval.
        /// </summary>
        private static Stopwatch _pinToShown;

        public static void PinApproved()
        {
            _pinToShown = Stopwatch.StartNew();
            Write("PIN approved");
        }

        public static void Mark(string step)
        {
            Write(step);
        }

        public static void MarkMs(string step, long ms)
        {
            Write(step + " ms=" + ms.ToString(CultureInfo.InvariantCulture));
        }

        public static void FormShown()
        {
            // -1 marks FormShown without an earlier PinApproved, and then only the Shown line is
            // written.
            var total = _pinToShown != null ? _pinToShown.ElapsedMilliseconds : -1;
            Write("MainForm Shown");
            if (total >= 0)
                Write("Total PIN → FormShown ms=" + total.ToString(CultureInfo.InvariantCulture));
        }

        public static void Write(string line)
        {
            try
            {
                // The actual folder is LocalAppData\BrilaTro\logs, whatever the summary above says.
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro", "logs");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "pos-startup-perf.log");
                // Uses the round-trip "o" format in UTC, unlike the local times in the other logs.
                var text = DateTime.UtcNow.ToString("o") + " | " + (line ?? string.Empty) + Environment.NewLine;
                lock (Sync)
                    SafeFileLogger.AppendText(path, text);
            }
            catch
            {
            }
        }
    }
}
