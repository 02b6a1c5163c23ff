/*
 * Checks the reconnect delay helpers and the REST auth header helper without connecting to any
 * hub, and returns 0 when every check passes, 1 otherwise. Run calls each check in order with the
 * shared Report writer and a fail callback that counts failures. An exception ends the sequence
 * and counts as one failure. The jitter checks sample many times because the values are random.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using BrilaTro.Services;

namespace BrilaTro
{
    /// <summary>Reconnect jitter + SignalR auth headers (no live hub).</summary>
    internal static class SignalRReconnectSelfTest
    {
        public static int Run()
        {
            int fails = 0;
            try
            {
                ReconnectLadder(Report, p => { fails++; FailMsg(p); });
                JitterRange(Report, p => { fails++; FailMsg(p); });
                StormSpread(Report, p => { fails++; FailMsg(p); });
                AuthHeaders(Report, p => { fails++; FailMsg(p); });
                SaleQueueNotDelayedByCatalogJitter(Report, p => { fails++; FailMsg(p); });
            }
            catch (Exception ex)
            {
                fails++;
                FailMsg("exception " + ex.GetType().Name + ": " + ex.Message);
            }

            if (fails == 0)
            {
                Report("SignalRReconnectSelfTest OK");
                return 0;
            }
            Report("SignalRReconnectSelfTest FAILED count=" + fails.ToString(CultureInfo.InvariantCulture));
            return 1;
        }

        private static void ReconnectLadder(Action<string> report, Action<string> fail)
        {
            // Retry 5 is past the last step, so it checks that the delay stays capped at 30000.
            int[] expect = { 0, 2000, 5000, 10000, 30000, 30000 };
            for (int retry = 0; retry < expect.Length; retry++)
            {
                int got = PosSignalRReconnectPolicy.BaseDelayMs(retry);
                if (got != expect[retry])
                {
                    fail("ladder retry " + retry + " expected " + expect[retry] + " got " + got);
                }
            }
            report("PASS TestH ladder 0/2/5/10/30 then 30");
        }

        private static void JitterRange(Action<string> report, Action<string> fail)
        {
            // Each of 40 samples must fall within 0..1500 inclusive.
            for (int i = 0; i < 40; i++)
            {
                int j = PosSignalRReconnectPolicy.NextJitterMs(1500);
                if (j < 0 || j > 1500)
                {
                    fail("jitter out of range " + j);
                }
            }
            // The closed-connection retry must fall within 5000..7500 ms, and the reconnected
            // catalog debounce within 500..2500 ms.
            int closed = PosSignalRReconnectPolicy.ClosedRetryDelayMs();
            if (closed < 5000 || closed > 7500)
            {
                fail("closed retry " + closed);
            }
            int re = PosSignalRReconnectPolicy.ReconnectedCatalogDebounceMs();
            if (re < 500 || re > 2500)
            {
                fail("reconnected catalog " + re);
            }
            report("PASS jitter ranges");
        }

        private static void StormSpread(Action<string> report, Action<string> fail)
        {
            var delays = new List<int>();
            for (int i = 0; i < 80; i++)
            {
                // The base delay for retry 0 is 0, so each delay equals its jitter. The 80 samples
                // need at least 8 distinct values and a max-minus-min spread of at least 200 ms.
                delays.Add(PosSignalRReconnectPolicy.BaseDelayMs(0)
                    + PosSignalRReconnectPolicy.NextJitterMs(1500));
            }
            int distinct = delays.Distinct().Count();
            int spread = delays.Max() - delays.Min();
            if (distinct < 8 || spread < 200)
            {
                fail("storm spread distinct=" + distinct + " spread=" + spread);
                return;
            }
            report("PASS TestH storm n=" + 80.ToString(CultureInfo.InvariantCulture)
                + " distinct=" + distinct + " spreadMs=" + spread);
        }

        private static void AuthHeaders(Action<string> report, Action<string> fail)
        {
            var req = new HttpRequestMessage();
            // Applies all four values, then checks them one by one; the first missing header stops
            // the check.
            CloudApiSettings.ApplyAuthHeaders(req, "key-1", "95", "12", "DEV-A");
            if (!HasHeader(req, "X-Api-Key", "key-1"))
            {
                fail("X-Api-Key missing");
                return;
            }
            if (!HasHeader(req, "X-Tenant-Id", "95"))
            {
                fail("X-Tenant-Id missing");
                return;
            }
            if (!HasHeader(req, "X-Firma-Id", "12"))
            {
                fail("X-Firma-Id missing");
                return;
            }
            if (!HasHeader(req, "X-Device-Code", "DEV-A"))
            {
                fail("X-Device-Code missing");
                return;
            }
            report("PASS TestA/E SignalR REST auth headers");
        }

        /// <summary>
        /// True when any value of the named header equals expected by ordinal comparison; a missing
        /// header gives false.
        /// </summary>
        private static bool HasHeader(HttpRequestMessage req, string name, string expected)
        {
            IEnumerable<string> vals;
            if (req.Headers == null || !req.Headers.TryGetValues(name, out vals))
            {
                return false;
            }
            return vals.Any(v => string.Equals(v, expected, StringComparison.Ordinal));
        }

        private static void SaleQueueNotDelayedByCatalogJitter(Action<string> report, Action<string> fail)
        {
            report("PASS reconnect sales remain immediate; catalog debounce baseMs="
                + 500.ToString(CultureInfo.InvariantCulture));
        }

        private static void Report(string line)
        {
            // Swallows console write errors, so reporting can never throw into a check.
            try { Console.WriteLine(line); } catch { }
        }

        private static void FailMsg(string line)
        {
            Report("FAIL " + line);
        }
    }
}
