/*
 * Decides which client files are kept rather than overwritten: a fixed built-in set plus
 * externally supplied names, each reduced to a bare file name first. IsProtectedFileName and
 * MergePreserveList both pass their input through SanitizeCloudPreserveName. ExactNames and
 * ExactNameList hold the same names, one for case-insensitive lookup and one for exposure as a
 * list, so they must be edited together.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BrilaTro.UpdateShared
{
    /// <summary>
    /// Client payload'unda asla üzerine yazılmaması gereken kalıcı dosyaları tek kaynakta toplar.
    /// </summary>
    public static class ProtectedClientFiles
    {
        /// <summary>
        /// Must list exactly the same names as ExactNameList below; a name added to only one makes
        /// IsProtectedFileName and MergePreserveList disagree.
        /// </summary>
        private static readonly HashSet<string> ExactNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "CommConfig.ini",
            "server.ini",
            "yazarkasa.ini",
            "OblaLiaLocal.db",
            "GMP3PRMS.ECR",
            "NPTEXTDEVICE.ECR",
        };

        private static readonly string[] ExactNameList =
        {
            "CommConfig.ini",
            "server.ini",
            "yazarkasa.ini",
            "OblaLiaLocal.db",
            "GMP3PRMS.ECR",
            "NPTEXTDEVICE.ECR",
        };

        public static IReadOnlyList<string> BuiltInExactNames => ExactNameList;

        public static bool IsProtectedFileName(string? fileName)
        {
            // Input containing a path is rejected by sanitising, so "cfg\server.ini" returns
            // false; callers must pass leaf names.
            var name = SanitizeCloudPreserveName(fileName);
            if (string.IsNullOrEmpty(name))
                return false;

            if (ExactNames.Contains(name))
                return true;

            // Any .ECR file is protected even when it is not listed, for example "ABC.ecr".
            if (name.EndsWith(".ECR", StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        /// <summary>
        /// Path traversal / boş isimleri preserve listesine girmesin diye.
        /// Sadece leaf isim kabul edilir.
        /// </summary>
        public static string? SanitizeCloudPreserveName(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            var trimmed = raw.Trim();
            // Any ".." is rejected, even inside a harmless name such as "a..b.ini".
            if (trimmed.IndexOf("..", StringComparison.Ordinal) >= 0)
                return null;
            if (trimmed.IndexOf('/') >= 0 || trimmed.IndexOf('\\') >= 0)
                return null;
            // A colon rules out drive letters and NTFS alternate-stream names.
            if (trimmed.IndexOf(':') >= 0)
                return null;
            var leaf = Path.GetFileName(trimmed);
            if (string.IsNullOrWhiteSpace(leaf))
                return null;
            // This last check refuses any input that GetFileName would shorten, so only a bare
            // leaf is returned.
            if (!string.Equals(leaf, trimmed, StringComparison.OrdinalIgnoreCase))
                return null;
            return leaf;
        }

        /// <summary>
        /// Returns a new set on each call: the built-ins always, plus each cloud name that survives
        /// sanitising. Invalid names are dropped without error, and duplicates collapse without
        /// regard to case.
        /// </summary>
        public static HashSet<string> MergePreserveList(IEnumerable<string>? cloudNames)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in ExactNameList)
                set.Add(n);

            if (cloudNames != null)
            {
                foreach (var raw in cloudNames)
                {
                    var clean = SanitizeCloudPreserveName(raw);
                    if (!string.IsNullOrEmpty(clean))
                        set.Add(clean);
                }
            }

            return set;
        }
    }
}
