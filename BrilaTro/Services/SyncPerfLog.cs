/*
 * Writes UTC-timestamped event lines to a per-user perf log covering sale sync, catalog pulls and
 * cache rebuilds. It also measures the delay from a SignalR products-changed signal to the next
 * successful incremental pull that changed items. One lock guards both the file appends and the
 * stored signal time.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace BrilaTro.Services
{
    public static class SyncPerfLog
    {
        private static readonly object Lock = new object();
        /// <summary>
        /// Set by SignalRProductsChangedReceivedAt and read-and-cleared by CatalogPullCompleted; a
        /// newer signal overwrites an older unconsumed one.
        /// </summary>
        private static DateTime? _lastProductsChangedSignalUtc;

        /// <summary>
        /// Per-user log at %LocalAppData%\BrilaTro\logs\sync-perf.log.
        /// </summary>
        public static string LogFilePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrilaTro", "logs", "sync-perf.log");

        /// <summary>
        /// The format is "UTC timestamp | event | details", and the details segment is dropped when
        /// blank. Errors are swallowed.
        /// </summary>
        public static void Write(string eventName, string details = null)
        {
            try
            {
                var line = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                    + " | " + (eventName ?? string.Empty)
                    + (string.IsNullOrWhiteSpace(details) ? string.Empty : " | " + details)
                    + Environment.NewLine;
                var dir = Path.GetDirectoryName(LogFilePath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                lock (Lock)
                    SafeFileLogger.AppendText(LogFilePath, line, Encoding.UTF8);
            }
            catch
            {
            }
        }

        public static void SaleCreatedLocalAt(string localSaleId, string createdAtIso)
        {
            Write("SaleCreatedLocalAt", "localSaleId=" + localSaleId + " at=" + createdAtIso);
        }

        public static void SaleSyncStartedAt(string localSaleId)
        {
            Write("SaleSyncStartedAt", "localSaleId=" + localSaleId + " at=" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        }

        public static void SaleSyncCompleted(string localSaleId, long durationMs, bool success, bool duplicate, string cloudDoc = null)
        {
            Write(
                "SaleSyncCompletedAt",
                "localSaleId=" + localSaleId
                + " SaleSyncDurationMs=" + durationMs.ToString(CultureInfo.InvariantCulture)
                + " success=" + (success ? "1" : "0")
                + " duplicate=" + (duplicate ? "1" : "0")
                + (string.IsNullOrWhiteSpace(cloudDoc) ? string.Empty : " cloudDoc=" + cloudDoc));
        }

        public static void SignalRProductsChangedReceivedAt(string reason)
        {
            var now = DateTime.UtcNow;
            // Updated under the lock because CatalogPullCompleted reads and clears it under the
            // same lock; Write is called only after the lock is released.
            lock (Lock)
                _lastProductsChangedSignalUtc = now;
            Write("SignalRProductsChangedReceivedAt", "reason=" + (reason ?? string.Empty) + " at=" + now.ToString("o", CultureInfo.InvariantCulture));
        }

        public static void CatalogPullStarted(string mode, string reason)
        {
            Write("CatalogPullStartedAt", "mode=" + mode + " reason=" + (reason ?? string.Empty));
        }

        public static void CatalogPullCompleted(string mode, long durationMs, int productCount, int changedCount, bool success)
        {
            Write(
                "CatalogPullCompletedAt",
                "mode=" + mode
                + " CatalogPullDurationMs=" + durationMs.ToString(CultureInfo.InvariantCulture)
                + " ProductCount=" + productCount.ToString(CultureInfo.InvariantCulture)
                + " ChangedProductCount=" + changedCount.ToString(CultureInfo.InvariantCulture)
                + " success=" + (success ? "1" : "0"));
            // Only a successful pull with mode "incremental" (case-insensitive) and at least one
            // change consumes the signal, so "category-incremental" pulls never do. Example: a
            // signal at T and a pull completing at T+1500 ms log
            // ProductPriceChangeDurationMs=1500. Clearing the field ensures each signal is
            // reported at most once.
            if (success && changedCount > 0 && string.Equals(mode, "incremental", StringComparison.OrdinalIgnoreCase))
            {
                DateTime? signal;
                lock (Lock)
                {
                    signal = _lastProductsChangedSignalUtc;
                    _lastProductsChangedSignalUtc = null;
                }

                if (signal.HasValue)
                    ProductPriceChangeCompleted((long)(DateTime.UtcNow - signal.Value).TotalMilliseconds);
            }
        }

        public static void ProductCacheRebuilt(int productCount, long durationMs)
        {
            Write(
                "ProductCacheRebuiltAt",
                "ProductCount=" + productCount.ToString(CultureInfo.InvariantCulture)
                + " rebuildMs=" + durationMs.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// productId and newPrice are appended only when supplied.
        /// </summary>
        public static void ProductPriceChangeCompleted(long durationMs, string productId = null, decimal? newPrice = null)
        {
            Write(
                "ProductPriceChangeCompletedAt",
                "ProductPriceChangeDurationMs=" + durationMs.ToString(CultureInfo.InvariantCulture)
                + (string.IsNullOrWhiteSpace(productId) ? string.Empty : " productId=" + productId)
                + (newPrice.HasValue ? " newPrice=" + newPrice.Value.ToString(CultureInfo.InvariantCulture) : string.Empty));
        }

        public static Stopwatch StartTimer()
        {
            return Stopwatch.StartNew();
        }
    }
}
