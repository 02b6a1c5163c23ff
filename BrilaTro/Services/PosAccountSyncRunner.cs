/*
 * Starts account sync on a thread-pool task, followed by meal voucher sync, and logs failures.
 * EnsureSyncedBlocking does not wait: it reads the local active account count, starts the same
 * background run and returns that count.
 */
using System;
using System.Threading.Tasks;

namespace BrilaTro.Services
{
    public static class PosAccountSyncRunner
    {
        public static void RunInBackground(AppSettingsService settings, string reason)
        {
            // Without the four cloud catalog settings, nothing starts.
            if (settings == null || !PosBootstrapGuard.HasMinimumCloudCatalogSettings(settings))
                return;

            // Fire-and-forget: the caller gets no task and no result.
            Task.Run(async () =>
            {
                try
                {
                    PosAccountSyncLog.Write("| background start reason=" + reason);
                    var svc = new PosPosAccountSyncService(settings);
                    await svc.EnsureSyncedAsync().ConfigureAwait(false);
                    try
                    {
                        // Runs only after account sync completes without throwing. Its own failure
                        // goes to the meal voucher log and does not stop the account log entry.
                        var mv = new PosMealVoucherSyncService(settings);
                        await mv.EnsureSyncedAsync().ConfigureAwait(false);
                    }
                    catch (Exception mvEx)
                    {
                        MealVoucherSyncLog.Error("background " + reason + " " + mvEx.Message);
                    }
                }
                catch (Exception ex)
                {
                    PosAccountSyncLog.Error("background " + reason + " " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Returns the count read before the background sync starts. Zero adds the "-bg-empty"
        /// suffix to the reason, so "login" becomes "login-bg-empty".
        /// </summary>
        public static int EnsureSyncedBlocking(AppSettingsService settings, string reason)
        {
            if (settings == null || !PosBootstrapGuard.HasMinimumCloudCatalogSettings(settings))
                return 0;

            try
            {
                PosAccountSyncLog.Write("| blocking start reason=" + reason);
                var count = PosPosAccountSyncService.GetActiveAccountCount();
                if (count == 0)
                    RunInBackground(settings, reason + "-bg-empty");
                else
                    RunInBackground(settings, reason + "-bg");
                return count;
            }
            catch (Exception ex)
            {
                PosAccountSyncLog.Error("blocking " + reason + " " + ex.Message);
                // Recounts after a failure. An exception from this second count propagates to the
                // caller.
                return PosPosAccountSyncService.GetActiveAccountCount();
            }
        }
    }
}
