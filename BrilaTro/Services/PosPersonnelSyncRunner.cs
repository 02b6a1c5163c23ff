/*
 * Runs a full personnel sync from the cloud on a thread-pool task when the cloud catalog settings
 * are present. It writes one OK line with the merged count or one FAIL line with the exception
 * message to a text log. The optional callback runs only after a successful sync.
 */
using System;
using System.Threading.Tasks;

namespace BrilaTro.Services
{
    public static class PosPersonnelSyncRunner
    {
        /// <summary>
        /// The path is recomputed on each access under the user's local application data folder.
        /// </summary>
        private static string LogPath => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrilaTro", "logs", "personnel_sync_error.txt");

        public static void RunInBackground(AppSettingsService settings, string reason, Action onCompleted = null)
        {
            if (settings == null || !PosBootstrapGuard.HasMinimumCloudCatalogSettings(settings))
                return;

            // Fire-and-forget: the caller gets no task. onCompleted runs on a thread-pool thread,
            // and an exception inside it is logged as FAIL.
            Task.Run(async () =>
            {
                try
                {
                    var svc = new PosPersonnelSyncService(settings);
                    var n = await svc.SyncAllFromCloudAsync().ConfigureAwait(false);
                    WriteLog("OK reason=" + reason + " merged=" + n);
                    onCompleted?.Invoke();
                }
                catch (Exception ex)
                {
                    WriteLog("FAIL reason=" + reason + " " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Uses no lock, unlike the other sync logs, and swallows every error.
        /// </summary>
        private static void WriteLog(string line)
        {
            try
            {
                var dir = System.IO.Path.GetDirectoryName(LogPath);
                if (!string.IsNullOrEmpty(dir))
                    System.IO.Directory.CreateDirectory(dir);
                // Each line starts with a round-trip local timestamp, then " | " and the text.
                SafeFileLogger.AppendText(LogPath,
                    DateTime.Now.ToString("o") + " | " + line + Environment.NewLine);
            }
            catch { }
        }
    }
}
