/*
 * Extracts a ZIP archive into a destination directory and reports problems as a returned Turkish
 * message rather than an exception; null means success. Before extracting, DetectSingleRootPrefix
 * finds a top-level folder shared by every entry so that it can be stripped. Each entry path is
 * then checked for double dots, for being rooted and, once resolved, for staying under the
 * destination. Only after those checks are directories created and files written with overwrite.
 * LooksLikeZip separately inspects a file's first bytes.
 */
namespace BrilaTro.UpdateShared
{
    using System;
    using System.IO;
    using System.IO.Compression;

    /// <summary>
    /// Güvenli ZIP açma: path traversal kontrolü.
    /// Tüm girdiler tek bir üst klasör altındaysa bu klasör otomatik soyulur.
    /// </summary>
    public static class SafeZipExtract
    {
        public static string ExtractToDirectory(string zipPath, string destDirectory)
        {
            if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
            {
                return "ZIP bulunamadı.";
            }

            if (string.IsNullOrWhiteSpace(destDirectory))
            {
                return "Hedef klasör geçersiz.";
            }

            string fullDest = Path.GetFullPath(destDirectory);
            // The destination is created before the archive is opened, so it exists even when the
            // ZIP later turns out to be empty or unreadable.
            Directory.CreateDirectory(fullDest);

            // The trailing separator makes the containment check exact. With destination C:\dest,
            // a resolved C:\dest2\x would pass a bare prefix test but fails against C:\dest\.
            string destRoot = fullDest.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            try
            {
                using (var zip = ZipFile.OpenRead(zipPath))
                {
                    if (zip.Entries == null || zip.Entries.Count == 0)
                    {
                        return "ZIP boş veya bozuk.";
                    }

                    string prefixToStrip = DetectSingleRootPrefix(zip);

                    // Processing stops at the first rejected entry or exception, and files written
                    // before that point stay on disk.
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        string relative = (entry.FullName ?? string.Empty).Replace('/', Path.DirectorySeparatorChar);
                        if (relative.Length == 0)
                        {
                            continue;
                        }

                        if (prefixToStrip != null
                            && relative.StartsWith(prefixToStrip, StringComparison.OrdinalIgnoreCase))
                        {
                            // For example, with prefix app\, the entry app\lib\x.dll becomes
                            // lib\x.dll. The entry for the folder app\ itself becomes empty and is
                            // skipped below.
                            relative = relative.Substring(prefixToStrip.Length);
                        }

                        if (relative.Length == 0)
                        {
                            continue;
                        }

                        if (relative.IndexOf("..", StringComparison.Ordinal) >= 0)
                        {
                            return "ZIP path traversal engellendi.";
                        }

                        if (Path.IsPathRooted(relative))
                        {
                            return "ZIP mutlak yol içeriyor.";
                        }

                        string targetPath = Path.GetFullPath(Path.Combine(fullDest, relative));
                        if (!targetPath.StartsWith(destRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            return "ZIP path traversal engellendi.";
                        }

                        // Directory entries have an empty Name or end with a separator; they are
                        // created as folders and never extracted as files.
                        if (string.IsNullOrEmpty(entry.Name) || relative.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                            Directory.CreateDirectory(targetPath);
                            continue;
                        }

                        string parent = Path.GetDirectoryName(targetPath);
                        if (!string.IsNullOrEmpty(parent))
                        {
                            Directory.CreateDirectory(parent);
                        }

                        entry.ExtractToFile(targetPath, overwrite: true);
                    }
                }
            }
            catch (Exception ex)
            {
                return "ZIP açılamadı: " + ex.Message;
            }

            return null;
        }

        /// <summary>
        /// Returns the first path segment, with its trailing slash, when every non-empty entry
        /// starts with that same segment, compared case-insensitively. A single entry at the
        /// archive root, which has no slash, means nothing is stripped.
        /// </summary>
        private static string DetectSingleRootPrefix(ZipArchive zip)
        {
            string firstSegment = null;
            foreach (ZipArchiveEntry e in zip.Entries)
            {
                string name = (e.FullName ?? string.Empty).Replace('\\', '/').TrimStart('/');
                if (name.Length == 0)
                {
                    continue;
                }

                int slash = name.IndexOf('/');
                if (slash < 0)
                {
                    return null;
                }

                string segment = name.Substring(0, slash + 1);
                if (firstSegment == null)
                {
                    firstSegment = segment;
                    continue;
                }

                if (!string.Equals(firstSegment, segment, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }

            if (firstSegment != null)
            {
                return firstSegment.Replace('/', Path.DirectorySeparatorChar);
            }

            return null;
        }

        public static bool LooksLikeZip(string path)
        {
            try
            {
                using (FileStream fs = File.OpenRead(path))
                {
                    if (fs.Length < 4)
                    {
                        return false;
                    }

                    byte[] sig = new byte[4];
                    if (fs.Read(sig, 0, 4) < 4)
                    {
                        return false;
                    }

                    // At least four bytes must be readable, but only the first two are compared
                    // with the start of the standard ZIP signature.
                    return sig[0] == 0x50 && sig[1] == 0x4B;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
