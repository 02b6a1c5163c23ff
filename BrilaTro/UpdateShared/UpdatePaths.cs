/*
 * Builds every path used by the update flow under the per-user local application data folder, and
 * holds the shared mutex name and command-line argument strings. The path properties are
 * recomputed on each access. Version-specific paths first pass the version through
 * SanitizeVersionFolder, so the health marker, the staging folder and the backup folder all use
 * the same name for the same version string.
 */
namespace BrilaTro.UpdateShared
{
    using System;
    using System.IO;

    /// <summary>
    /// LocalAppData/BrilaTro/updates içindeki ortak yollar.
    /// Rollback, mutex, handshake ve log için sabitler.
    /// </summary>
    public static class UpdatePaths
    {
        /// <summary>
        /// The Local\ prefix puts the mutex in the current session's namespace, so processes in
        /// other sessions do not contend for it.
        /// </summary>
        public const string MutexName = @"Local\BrilaTro.Updater.V1";
        public const string AfterUpdateArg = "--after-update";
        public const string SkipUpdateArg = "--skip-update-check";
        public const string RollbackDoneArg = "--rollback-done";

        public static string AppDataRoot =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrilaTro");

        public static string UpdatesRoot => Path.Combine(AppDataRoot, "updates");

        public static string DownloadsDirectory => Path.Combine(UpdatesRoot, "downloads");
        public static string StagingDirectory => Path.Combine(UpdatesRoot, "staging");
        public static string BackupDirectory => Path.Combine(UpdatesRoot, "backup");
        public static string UpdaterRuntimeDirectory => Path.Combine(UpdatesRoot, "runtime");
        public static string UpdaterAckFilePath => Path.Combine(UpdatesRoot, "updater-ack.txt");
        public static string StateFilePath => Path.Combine(UpdatesRoot, "state.txt");
        public static string LogFileName => "desktop-update.log";

        public static string HealthFile(string version)
        {
            string v = SanitizeVersionFolder(version);
            return Path.Combine(UpdatesRoot, "health-" + v + ".ok");
        }

        public static string StagingVersionDirectory(string version)
        {
            return Path.Combine(StagingDirectory, SanitizeVersionFolder(version));
        }

        public static string BackupVersionDirectory(string version)
        {
            return Path.Combine(BackupDirectory, SanitizeVersionFolder(version));
        }

        /// <summary>
        /// Trims the version, then replaces every character that is not a letter, digit or dot with
        /// an underscore: 1.2.3-beta becomes 1.2.3_beta. Null or blank becomes unknown, so all
        /// blank versions share one name.
        /// </summary>
        public static string SanitizeVersionFolder(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return "unknown";
            }

            char[] chars = version.Trim().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '.')
                {
                    chars[i] = '_';
                }
            }

            return new string(chars);
        }

        /// <summary>
        /// Creates folders only; the ack and state file paths are not created here.
        /// Directory.CreateDirectory does nothing for a folder that already exists, so repeat calls
        /// are harmless.
        /// </summary>
        public static void EnsureDirectories()
        {
            Directory.CreateDirectory(UpdatesRoot);
            Directory.CreateDirectory(DownloadsDirectory);
            Directory.CreateDirectory(StagingDirectory);
            Directory.CreateDirectory(BackupDirectory);
            Directory.CreateDirectory(UpdaterRuntimeDirectory);
        }
    }
}
