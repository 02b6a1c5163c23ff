/*
 * Recognises the main-app and updater executables by either of two names each, ignoring case, and
 * picks the main executable name that applies to a folder. The staged lookup trusts files actually
 * present over the supplied name. The installed lookup checks the supplied name first. Both fall
 * back to the supplied name and then to the current main name when the folder yields nothing.
 */
using System;
using System.IO;

namespace BrilaTro.UpdateShared
{
    /// <summary>
    /// Support PelvaZaPOS.exe (canonical) and legacy BrilaTro.exe in the
    /// same install folder.
    /// </summary>
    public static class AppExeNames
    {
        public const string MainExeName = "PelvaZaPOS.exe";
        public const string LegacyMainExeName = "BrilaTro.exe";
        public const string UpdaterExeName = "ObmeTor.exe";
        public const string LegacyUpdaterExeName = "SelraRen.exe";

        /// <summary>
        /// Only the leaf is compared, so a full path such as C:\app\brilatro.exe also matches.
        /// </summary>
        public static bool IsMainExeName(string? fileName)
        {
            var leaf = SafeLeaf(fileName);
            return string.Equals(leaf, MainExeName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(leaf, LegacyMainExeName, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsUpdaterExeName(string? fileName)
        {
            var leaf = SafeLeaf(fileName);
            return string.Equals(leaf, UpdaterExeName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(leaf, LegacyUpdaterExeName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Staging dizininde gerçekten hangi main exe var? Manifest Main alanı eski olsa bile bul.
        /// </summary>
        public static string ResolveStagedMainExeName(string? stagingDirectory, string? preferredExeName)
        {
            // When both names are staged, the current name wins over the legacy one. The preferred
            // name is used only when neither file is present.
            if (!string.IsNullOrWhiteSpace(stagingDirectory))
            {
                if (File.Exists(Path.Combine(stagingDirectory, MainExeName)))
                    return MainExeName;
                if (File.Exists(Path.Combine(stagingDirectory, LegacyMainExeName)))
                    return LegacyMainExeName;
            }

            if (!string.IsNullOrWhiteSpace(preferredExeName))
                return preferredExeName!;

            return MainExeName;
        }

        public static string ResolveInstalledMainExeName(string? targetDirectory, string? preferredExeName)
        {
            if (!string.IsNullOrWhiteSpace(targetDirectory))
            {
                // A preferred name wins whenever that file exists, even when it is neither known
                // main name.
                if (!string.IsNullOrWhiteSpace(preferredExeName)
                    && File.Exists(Path.Combine(targetDirectory, preferredExeName!)))
                    return preferredExeName!;
                if (File.Exists(Path.Combine(targetDirectory, MainExeName)))
                    return MainExeName;
                if (File.Exists(Path.Combine(targetDirectory, LegacyMainExeName)))
                    return LegacyMainExeName;
            }

            // This value is returned without checking that the file exists.
            if (!string.IsNullOrWhiteSpace(preferredExeName))
                return preferredExeName!;

            return MainExeName;
        }

        /// <summary>
        /// Null or blank input becomes an empty string, which matches no name. If GetFileName
        /// throws on malformed input, the trimmed raw string is compared instead.
        /// </summary>
        private static string SafeLeaf(string? fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return "";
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
