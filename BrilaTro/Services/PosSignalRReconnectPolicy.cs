/*
 * Supplies SignalR automatic-reconnect delays: a base delay taken from a table indexed by earlier
 * attempts, stopping at the last entry, plus random jitter. NextRetryDelay never returns null, so
 * the client keeps retrying. Two further helpers give the delay before retrying a closed
 * connection and the debounce after reconnecting, and they share the same locked random source.
 */
using System;
using Microsoft.AspNetCore.SignalR.Client;

namespace BrilaTro.Services
{
    /// <summary>Fixed backoff: 0s, 2s, 5s, 10s, 30s — capped at 30s.</summary>
    internal sealed class PosSignalRReconnectPolicy : IRetryPolicy
    {
        private static readonly int[] BaseSeconds = { 0, 2, 5, 10, 30 };
        private static readonly object RngGate = new object();
        /// <summary>
        /// System.Random is not thread-safe, so every draw goes through the RngGate lock.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        /// <summary>Maksimum ek bekleme (ms) — Closed/retry fırtınasını dağıtır.</summary>
        internal const int MaxJitterMs = 1500;
        internal const int ClosedRetryBaseMs = 5000;
        internal const int ClosedRetryJitterMs = 2500;
        /// <summary>Reconnect sonrası katalog çakışmasını önlemek için taban gecikme.</summary>
        internal const int ReconnectedCatalogBaseMs = 500;
        internal const int ReconnectedCatalogJitterMs = 2000;

        public TimeSpan? NextRetryDelay(RetryContext retryContext)
        {
            // A null context counts as the first attempt, and the long count is clamped to int.
            int previous = retryContext == null ? 0 : (int)Math.Min(retryContext.PreviousRetryCount, int.MaxValue);
            return TimeSpan.FromMilliseconds(BaseDelayMs(previous) + NextJitterMs(MaxJitterMs));
        }

        internal static int BaseDelayMs(int previousRetryCount)
        {
            if (previousRetryCount < 0)
            {
                previousRetryCount = 0;
            }

            // Example: two earlier retries give 5000 ms; seven give index 4 and 30000 ms.
            int idx = previousRetryCount >= BaseSeconds.Length ? BaseSeconds.Length - 1 : previousRetryCount;
            return BaseSeconds[idx] * 1000;
        }

        internal static int NextJitterMs(int maxInclusive)
        {
            if (maxInclusive <= 0)
            {
                return 0;
            }

            lock (RngGate)
            {
                // The upper bound of Next is exclusive, hence the +1; a max of 1500 yields 0 to
                // 1500.
                return Rng.Next(0, maxInclusive + 1);
            }
        }

        internal static int ClosedRetryDelayMs()
        {
            // Gives 5000 to 7500 ms.
            return ClosedRetryBaseMs + NextJitterMs(ClosedRetryJitterMs);
        }

        internal static int ReconnectedCatalogDebounceMs()
        {
            // Gives 500 to 2500 ms.
            return ReconnectedCatalogBaseMs + NextJitterMs(ReconnectedCatalogJitterMs);
        }
    }
}
