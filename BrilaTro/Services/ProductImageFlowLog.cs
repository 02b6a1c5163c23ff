/*
 * Appends timestamped, stage-tagged lines to a per-user log that traces product images, search
 * input and grid rendering. The small helpers only build a message and a stage tag. They all route
 * through Write, which creates the folder, serializes appends under one lock and swallows every
 * error. Numbers are formatted with the invariant culture so the lines stay comparable across
 * locales.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace BrilaTro.Services
{
    public static class ProductImageFlowLog
    {
        /// <summary>
        /// Shared by all writers in this process so that concurrent appends do not interleave.
        /// </summary>
        private static readonly object Lock = new object();

        /// <summary>
        /// Per-user log at %LocalAppData%\BrilaTro\logs\product-image-flow.log.
        /// </summary>
        public static string LogFilePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrilaTro", "logs", "product-image-flow.log");

        /// <summary>
        /// Each wrapper only fixes the stage tag placed between the timestamp and the message.
        /// </summary>
        public static void Panel(string message) => Write("PANEL", message);
        public static void Api(string message) => Write("API", message);
        public static void PosSync(string message) => Write("POS-SYNC", message);
        public static void Sqlite(string message) => Write("SQLITE", message);
        public static void Card(string message) => Write("CARD", message);
        public static void CardCheck(string message) => Write("CARD-CHECK", message);
        public static void CardDecodeOk(string message) => Write("CARD-DECODE-OK", message);
        public static void CardDecodeFail(string message) => Write("CARD-DECODE-FAIL", message);

        public static void SearchChanged(string text)
        {
            // The text is shortened for the log, while length reports the full original length.
            Write("SEARCH", "changed text=" + SanitizeSearchLog(text) + " length=" + (text?.Length ?? 0).ToString(CultureInfo.InvariantCulture));
        }

        public static void SearchDebounceApply(string text)
        {
            Write("SEARCH", "debounce apply text=" + SanitizeSearchLog(text) + " length=" + (text?.Length ?? 0).ToString(CultureInfo.InvariantCulture));
        }

        public static void RenderStart(int renderCount, int matchedCount)
        {
            Write("RENDER", "start count=" + renderCount.ToString(CultureInfo.InvariantCulture) + " matched=" + matchedCount.ToString(CultureInfo.InvariantCulture));
        }

        public static void RenderSkippedReentry()
        {
            Write("RENDER", "skipped reentry");
        }

        public static void RenderComplete(long elapsedMs, string mode = "")
        {
            // " mode=..." is appended only when a mode is given.
            Write("RENDER", "complete ms=" + elapsedMs.ToString(CultureInfo.InvariantCulture) + (string.IsNullOrEmpty(mode) ? "" : " mode=" + mode));
        }

        public static void RenderMode(string mode)
        {
            Write("RENDER", "mode=" + (mode ?? string.Empty));
        }

        public static void RenderVisibility(int visible, int pool, int added, int hidden, long elapsedMs)
        {
            Write("RENDER", "visibility visible=" + visible.ToString(CultureInfo.InvariantCulture)
                + " pool=" + pool.ToString(CultureInfo.InvariantCulture)
                + " added=" + added.ToString(CultureInfo.InvariantCulture)
                + " hidden=" + hidden.ToString(CultureInfo.InvariantCulture)
                + " ms=" + elapsedMs.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Null or "" becomes "(empty)", while whitespace-only text is kept. A 60-character input
        /// becomes its first 48 characters plus "…".
        /// </summary>
        private static string SanitizeSearchLog(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "(empty)";
            const int max = 48;
            return text.Length <= max ? text : text.Substring(0, max) + "…";
        }

        /// <summary>
        /// The line format is "local timestamp | STAGE | message". Local time is used here, whereas
        /// SyncPerfLog stamps lines in UTC. A null message is written as empty, and failures never
        /// reach the caller.
        /// </summary>
        public static void Write(string stage, string message)
        {
            try
            {
                var dir = Path.GetDirectoryName(LogFilePath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                    + " | " + stage + " | " + (message ?? string.Empty) + Environment.NewLine;
                lock (Lock)
                    SafeFileLogger.AppendText(LogFilePath, line, Encoding.UTF8);
            }
            catch
            {
            }
        }
    }
}
