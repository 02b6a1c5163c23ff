/*
 * Decides which bare file names count as protected client data and builds the full preserve list.
 * A name is first reduced by SanitizeCloudPreserveName to a single file name or null. It is then
 * matched case-insensitively against the built-in names, or accepted because of its .ECR
 * extension. MergePreserveList starts from the built-in names and adds each cloud name that
 * survives sanitizing.
 */
namespace BrilaTro.UpdateShared
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Güncelleme/kurulum sırasında müşteri veri ve cihaz ayar dosyalarını koruyan liste (SSOT).
    /// </summary>
    public static class ProtectedClientFiles
    {
        /// <summary>
        /// This set holds the same six names as ExactNameList. Lookups use the set, while
        /// MergePreserveList and BuiltInExactNames use the array, so a name added to only one of
        /// them is protected on one path and not the other.
        /// </summary>
        private static readonly HashSet<string> ExactNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CommConfig.ini",
            "server.ini",
            "yazarkasa.ini",
            "OblaLiaLocal.db",
            "GMP3PRMS.ECR",
            "NPTEXTDEVICE.ECR",
        };

        private static readonly string[] ExactNameList = new string[]
        {
            "CommConfig.ini",
            "server.ini",
            "yazarkasa.ini",
            "OblaLiaLocal.db",
            "GMP3PRMS.ECR",
            "NPTEXTDEVICE.ECR",
        };

        /// <summary>Yerleşik korunan tam dosya adı listesi.</summary>
        public static IReadOnlyList<string> BuiltInExactNames => ExactNameList;

        /// <summary>
        /// Dosya adı korunan listedeyse veya .ECR uzantılıysa true döner.
        /// Sabit liste büyük/küçük harfe duyarsız; .ECR uzantılı tüm dosyalar korunur.
        /// </summary>
        public static bool IsProtectedFileName(string fileName)
        {
            // Anything with a path component sanitizes to null, so a full path ending in
            // server.ini is not treated as protected; only bare names are.
            string leaf = SanitizeCloudPreserveName(fileName);
            if (string.IsNullOrEmpty(leaf))
            {
                return false;
            }

            if (ExactNames.Contains(leaf))
            {
                return true;
            }

            // This covers .ECR names outside the fixed list, for example ABC.ecr, in any case.
            if (leaf.EndsWith(".ECR", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Yalnız dosya adı kabul edilir — path bileşeni yok; yol geçişi ret.
        /// </summary>
        public static string SanitizeCloudPreserveName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            string t = raw.Trim();
            // Any double dot is refused, including one inside an ordinary name such as a..b.ini.
            if (t.IndexOf("..", StringComparison.Ordinal) >= 0)
            {
                return null;
            }

            if (t.IndexOf('/') >= 0 || t.IndexOf('\\') >= 0)
            {
                return null;
            }

            if (t.IndexOf(':') >= 0)
            {
                return null;
            }

            string fromPath = Path.GetFileName(t);
            if (string.IsNullOrWhiteSpace(fromPath))
            {
                return null;
            }

            // GetFileName must return the trimmed input unchanged, which rejects any input it
            // would have shortened.
            if (!string.Equals(fromPath, t, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return fromPath;
        }

        /// <summary>
        /// BuiltIn + cloud birleşimi; sanitize edilmiş tek başına dosya adları.
        /// </summary>
        public static HashSet<string> MergePreserveList(IEnumerable<string> cloudNames)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string n in ExactNameList)
            {
                set.Add(n);
            }

            if (cloudNames == null)
            {
                return set;
            }

            // Invalid cloud entries are dropped without notice, and duplicates of built-in names
            // collapse because the set ignores case.
            foreach (string raw in cloudNames)
            {
                string safe = SanitizeCloudPreserveName(raw);
                if (!string.IsNullOrEmpty(safe))
                {
                    set.Add(safe);
                }
            }

            return set;
        }
    }
}
