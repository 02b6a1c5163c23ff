using System;
using System.IO;

namespace BrilaTro.UpdateShared
{
    public static class UpdatePaths
    {
        /// <summary>
        /// The Local\ namespace limits the mutex to the current session.
        /// </summary>
        public const string MutexName = @"Local\BrilaTro.Updater.V1";

        public const string AfterUpdateArg = "--after-update";
        public const string SkipUpdateArg = "--skip-update-check";
        public const string RollbackDoneArg = "--rollback-done";

        public static string AppDataRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrilaTro");

        public static string UpdatesRoot => Path.Combine(AppDataRoot, "updates");

        public static string DownloadsDirectory => Path.Combine(UpdatesRoot, "downloads");

        public static string StagingDirectory => Path.Combine(UpdatesRoot, "staging");

        public static string BackupDirectory => Path.Combine(UpdatesRoot, "backup");

        public static string UpdaterRuntimeDirectory => Path.Combine(UpdatesRoot, "runtime");

        public static string UpdaterAckFilePath => Path.Combine(UpdatesRoot, "updater-ack.txt");

        public static string StateFilePath => Path.Combine(UpdatesRoot, "state.txt");

        public static string LogFileName => "desktop-update.log";

        /// <summary>
        /// For example, version "1.0.1+abc" maps to health-1.0.1_abc.ok.
        /// </summary>
        public static string HealthFile(string version)
        {
            var safe = SanitizeVersionFolder(version);
            return Path.Combine(UpdatesRoot, "health-" + safe + ".ok");
        }

        public static string StagingVersionDirectory(string version) =>
            Path.Combine(StagingDirectory, SanitizeVersionFolder(version));

        public static string BackupVersionDirectory(string version) =>
            Path.Combine(BackupDirectory, SanitizeVersionFolder(version));

        /// <summary>
        /// Letters, digits and dots are kept and every other character becomes '_', so "1.0 beta"
        /// gives "1.0_beta". Blank or null gives "unknown". char.IsLetterOrDigit also accepts
        /// non-ASCII letters.
        /// </summary>
        public static string SanitizeVersionFolder(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return "unknown";
            var chars = version.Trim().ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '.')
                    chars[i] = '_';
            }

            return new string(chars);
        }

        public static void EnsureDirectories()
        {
            // CreateDirectory does nothing for folders that already exist and also creates missing
            // parents, so repeated calls are harmless.
            Directory.CreateDirectory(UpdatesRoot);
            Directory.CreateDirectory(DownloadsDirectory);
            Directory.CreateDirectory(StagingDirectory);
            Directory.CreateDirectory(BackupDirectory);
            Directory.CreateDirectory(UpdaterRuntimeDirectory);
        }
    }
}
