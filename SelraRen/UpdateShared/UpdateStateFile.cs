/*
 * Stores update progress as a small key=value text file that each Write replaces in full. The
 * constants are the status values written. ReadStatus and ReadValue scan the lines for a key
 * prefix, and the first match wins. Every method swallows I/O errors: a failed write silently
 * loses the state, and reads fall back to Idle or null.
 */
using System;
using System.IO;
using System.Text;

namespace BrilaTro.UpdateShared
{
    public static class UpdateStateFile
    {
        public const string Idle = "Idle";
        public const string Downloaded = "Downloaded";
        public const string Verified = "Verified";
        public const string Installing = "Installing";
        public const string Replacing = "Replacing";
        public const string Installed = "Installed";
        public const string Rollback = "Rollback";
        public const string Failed = "Failed";

        public static void Write(string status, string fromVersion, string toVersion, string? zipPath)
        {
            try
            {
                UpdatePaths.EnsureDirectories();
                var sb = new StringBuilder();
                // A null status is written as Idle. A null zipPath writes an empty value, which
                // ReadValue("ZipPath") returns as "" rather than null.
                sb.AppendLine("Status=" + (status ?? Idle));
                sb.AppendLine("FromVersion=" + fromVersion);
                sb.AppendLine("ToVersion=" + toVersion);
                sb.AppendLine("ZipPath=" + zipPath);
                sb.AppendLine("Utc=" + DateTime.UtcNow.ToString("o"));
                File.WriteAllText(UpdatePaths.StateFilePath, sb.ToString(), Encoding.UTF8);
            }
            catch
            {
            }
        }

        public static string ReadStatus()
        {
            try
            {
                if (!File.Exists(UpdatePaths.StateFilePath))
                    return Idle;
                var lines = File.ReadAllLines(UpdatePaths.StateFilePath);
                foreach (var line in lines)
                {
                    // The key is matched without case and the value is trimmed. A missing file or
                    // a missing Status line gives Idle.
                    if (line.StartsWith("Status=", StringComparison.OrdinalIgnoreCase))
                        return line.Substring("Status=".Length).Trim();
                }
            }
            catch
            {
            }

            return Idle;
        }

        public static string? ReadValue(string key)
        {
            try
            {
                if (!File.Exists(UpdatePaths.StateFilePath))
                    return null;
                // Matching uses the prefix key + "=", ignoring case; for example,
                // ReadValue("toversion") returns the ToVersion value. An unknown key or a missing
                // file gives null.
                var prefix = key + "=";
                foreach (var line in File.ReadAllLines(UpdatePaths.StateFilePath))
                {
                    if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        return line.Substring(prefix.Length).Trim();
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
