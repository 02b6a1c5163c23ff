/*
 * Keeps update progress in one small key=value text file at UpdatePaths.StateFilePath. Write
 * replaces the whole file with a status, both versions, the zip path and a UTC timestamp.
 * ReadStatus and ReadValue scan its lines for a case-insensitive key prefix. Every call catches
 * its own exceptions: a failed write leaves the file unchanged, and a failed read returns Idle or
 * null.
 */
using System;
using System.IO;

namespace BrilaTro.UpdateShared
{
    /// <summary>
    /// Updater ↔ PelvaZa arasında durum dosyası.
    /// </summary>
    public static class UpdateStateFile
    {
        /// <summary>
        /// Callers compare ReadStatus results against these values, because it returns whatever
        /// text follows "Status=".
        /// </summary>
        public const string Idle = "Idle";
        public const string Downloaded = "Downloaded";
        public const string Verified = "Verified";
        public const string Installing = "Installing";
        public const string Replacing = "Replacing";
        public const string Installed = "Installed";
        public const string Rollback = "Rollback";
        public const string Failed = "Failed";

        public static void Write(string status, string fromVersion, string toVersion, string zipPath)
        {
            try
            {
                UpdatePaths.EnsureDirectories();
                var sb = new System.Text.StringBuilder();
                // A null status is stored as Idle. Null versions or path are written as empty
                // values, so ReadValue then returns "" rather than null.
                sb.AppendLine("Status=" + (status ?? Idle));
                sb.AppendLine("FromVersion=" + fromVersion);
                sb.AppendLine("ToVersion=" + toVersion);
                sb.AppendLine("ZipPath=" + zipPath);
                // The round-trip "o" format records the time in ISO 8601 with full precision.
                sb.AppendLine("Utc=" + DateTime.UtcNow.ToString("o"));
                File.WriteAllText(UpdatePaths.StateFilePath, sb.ToString(), System.Text.Encoding.UTF8);
            }
            catch { /* best-effort */ }
        }

        public static string ReadStatus()
        {
            try
            {
                if (!File.Exists(UpdatePaths.StateFilePath))
                    return Idle;
                foreach (var line in File.ReadAllLines(UpdatePaths.StateFilePath))
                {
                    // The first matching line wins, and its value is trimmed.
                    if (line.StartsWith("Status=", StringComparison.OrdinalIgnoreCase))
                        return line.Substring("Status=".Length).Trim();
                }
            }
            catch { }
            // A file that exists but has no Status line also reads as Idle.
            return Idle;
        }

        public static string ReadValue(string key)
        {
            try
            {
                if (!File.Exists(UpdatePaths.StateFilePath))
                    return null;
                // The prefix includes "=", so "Zip" does not match "ZipPath=". "toversion" does
                // match "ToVersion=2.1" and returns "2.1".
                var prefix = key + "=";
                foreach (var line in File.ReadAllLines(UpdatePaths.StateFilePath))
                {
                    if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        return line.Substring(prefix.Length).Trim();
                }
            }
            catch { }
            return null;
        }
    }
}
