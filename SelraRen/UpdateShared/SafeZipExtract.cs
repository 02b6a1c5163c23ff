/*
 * Extracts a zip into a folder, refusing entries that would land outside it, and drops a single
 * top-level folder shared by every entry. ExtractToDirectory returns null on success or a message
 * string otherwise. It detects the shared prefix first, then for each entry strips it, rejects
 * ".." segments, rooted paths and resolved paths outside the destination, creates folders, and
 * overwrites files. It stops at the first rejected entry, and files written before that stay on
 * disk. LooksLikeZip is a separate check of the first bytes only.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace BrilaTro.UpdateShared
{
    /// <summary>Zip-slip korumalı çıkarma + tek kök klasör tespiti.</summary>
    public static class SafeZipExtract
    {
        public static string? ExtractToDirectory(string zipPath, string destDirectory)
        {
            if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
                return "ZIP bulunamadı.";
            if (string.IsNullOrWhiteSpace(destDirectory))
                return "Hedef klasör geçersiz.";

            var destFull = Path.GetFullPath(destDirectory);
            Directory.CreateDirectory(destFull);
            // The trailing separator stops a sibling such as C:\dest2 from passing the prefix
            // check meant for C:\dest.
            var destRoot = destFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            try
            {
                using var zip = ZipFile.OpenRead(zipPath);
                if (zip.Entries == null || zip.Entries.Count == 0)
                    return "ZIP boş veya bozuk.";

                var rootPrefix = DetectSingleRootPrefix(zip);

                foreach (var entry in zip.Entries)
                {
                    // '/' becomes the platform separator, so the prefix comparison below uses the
                    // same form that DetectSingleRootPrefix returns.
                    var rel = (entry.FullName ?? string.Empty).Replace('/', Path.DirectorySeparatorChar);
                    if (rel.Length == 0)
                        continue;

                    // With prefix "app\", the entry "app/bin/x.dll" becomes "bin\x.dll", and the
                    // folder entry "app/" becomes empty and is skipped below.
                    if (rootPrefix != null && rel.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                        rel = rel.Substring(rootPrefix.Length);

                    if (rel.Length == 0)
                        continue;

                    // One bad entry aborts the whole extraction rather than being skipped.
                    if (rel.IndexOf("..", StringComparison.Ordinal) >= 0)
                        return "ZIP path traversal engellendi.";
                    if (Path.IsPathRooted(rel))
                        return "ZIP mutlak yol içeriyor.";

                    // The resolved full path is checked against the destination root as a second
                    // guard after the text checks.
                    var combined = Path.GetFullPath(Path.Combine(destFull, rel));
                    if (!combined.StartsWith(destRoot, StringComparison.OrdinalIgnoreCase))
                        return "ZIP path traversal engellendi.";

                    // Folder entries have an empty Name or end with a separator.
                    if (string.IsNullOrEmpty(entry.Name) || rel.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        Directory.CreateDirectory(combined);
                        continue;
                    }

                    var parent = Path.GetDirectoryName(combined);
                    if (!string.IsNullOrEmpty(parent))
                        Directory.CreateDirectory(parent);

                    // Existing files are replaced; preserved file names are not consulted here.
                    entry.ExtractToFile(combined, overwrite: true);
                }

                return null;
            }
            catch (Exception ex)
            {
                // Any I/O or archive error is turned into a message, and content already extracted
                // stays in place.
                return "ZIP açılamadı: " + ex.Message;
            }
        }

        /// <summary>Tüm girişler tek top-level klasör altındaysa o prefix.</summary>
        private static string? DetectSingleRootPrefix(ZipArchive zip)
        {
            string? first = null;
            foreach (var entry in zip.Entries)
            {
                // {"app/a.txt", "app/b/c.txt"} gives "app/"; {"app/a.txt", "readme.txt"} gives
                // null because of the root file; {"app/x", "lib/y"} gives null.
                var name = (entry.FullName ?? string.Empty).Replace('\\', '/').TrimStart('/');
                if (name.Length == 0)
                    continue;
                var slash = name.IndexOf('/');
                if (slash < 0)
                    return null; // root file in zip

                var top = name.Substring(0, slash + 1);
                if (first == null)
                    first = top;
                else if (!string.Equals(first, top, StringComparison.OrdinalIgnoreCase))
                    return null;
            }

            // Returns null when every entry name is empty.
            return first == null ? null : first.Replace('/', Path.DirectorySeparatorChar);
        }

        public static bool LooksLikeZip(string path)
        {
            try
            {
                using var fs = File.OpenRead(path);
                // Files shorter than four bytes fail. Four bytes are read, but only the first two
                // are compared.
                if (fs.Length < 4)
                    return false;
                var b = new byte[4];
                if (fs.Read(b, 0, 4) < 4)
                    return false;
                return b[0] == 0x50 && b[1] == 0x4B;
            }
            catch
            {
                return false;
            }
        }
    }
}
