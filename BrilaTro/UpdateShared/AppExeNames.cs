/*
 * Knows the current and legacy file names of the main executable and the updater, and picks which
 * main executable to launch. The name checks reduce any path to its file name and compare it
 * case-insensitively with both the current and the legacy name. The two resolvers probe a
 * directory on disk in a fixed order, then fall back to the caller's preferred name and finally to
 * the current main name, so they never return null or blank.
 */
namespace BrilaTro.UpdateShared
{
    using System;
    using System.IO;

    /// <summary>
    /// Ana uygulama / updater exe adı — un-tenant MSI (EllaRix.exe) ve eski build (BrilaTro.exe) uyumu.
    /// </summary>
    public static class AppExeNames
    {
        public const string MainExeName = "EllaRix.exe";

        public const string LegacyMainExeName = "BrilaTro.exe";

        public const string UpdaterExeName = "PelvaZaUpdater.exe";

        public const string LegacyUpdaterExeName = "SelraRen.exe";

        /// <summary>
        /// True for either the current or the legacy main name, in any case; for example, a full
        /// path ending in BRILATRO.EXE matches.
        /// </summary>
        public static bool IsMainExeName(string fileName)
        {
            string leaf = SafeLeaf(fileName);
            return string.Equals(leaf, MainExeName, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(leaf, LegacyMainExeName, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsUpdaterExeName(string fileName)
        {
            string leaf = SafeLeaf(fileName);
            return string.Equals(leaf, UpdaterExeName, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(leaf, LegacyUpdaterExeName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Staged ZIP içinde başlatılacak ana exe.</summary>
        public static string ResolveStagedMainExeName(string stagingDirectory, string preferredExeName)
        {
            // The order here is: current name on disk, legacy name on disk, the preferred name
            // without checking the disk, then the current name.
            if (!string.IsNullOrWhiteSpace(stagingDirectory))
            {
                if (File.Exists(Path.Combine(stagingDirectory, MainExeName)))
                {
                    return MainExeName;
                }

                if (File.Exists(Path.Combine(stagingDirectory, LegacyMainExeName)))
                {
                    return LegacyMainExeName;
                }
            }

            if (!string.IsNullOrWhiteSpace(preferredExeName))
            {
                return preferredExeName;
            }

            return MainExeName;
        }

        /// <summary>Kurulu hedef dizinde çalıştırılacak ana exe.</summary>
        public static string ResolveInstalledMainExeName(string targetDirectory, string preferredExeName)
        {
            if (!string.IsNullOrWhiteSpace(targetDirectory))
            {
                // Unlike the staged resolver, the preferred name wins first here, but only if that
                // file exists in the target directory. For example, a missing preferred name with
                // only BrilaTro.exe present yields BrilaTro.exe.
                if (!string.IsNullOrWhiteSpace(preferredExeName))
                {
                    string preferredPath = Path.Combine(targetDirectory, preferredExeName);
                    if (File.Exists(preferredPath))
                    {
                        return preferredExeName;
                    }
                }

                if (File.Exists(Path.Combine(targetDirectory, MainExeName)))
                {
                    return MainExeName;
                }

                if (File.Exists(Path.Combine(targetDirectory, LegacyMainExeName)))
                {
                    return LegacyMainExeName;
                }
            }

            if (!string.IsNullOrWhiteSpace(preferredExeName))
            {
                return preferredExeName;
            }

            return MainExeName;
        }

        /// <summary>
        /// Blank input yields an empty string, which matches none of the constants. If
        /// Path.GetFileName throws, the trimmed input is compared as it is.
        /// </summary>
        private static string SafeLeaf(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return "";
            }

            try
            {
                return Path.GetFileName(fileName.Trim());
            }
            catch
            {
                return fileName.Trim();
            }
        }
    }
}
