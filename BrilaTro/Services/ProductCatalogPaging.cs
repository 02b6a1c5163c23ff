/*
 * Builds the request URLs for paged full-catalog downloads and for product change queries, and
 * keeps a resume file of product ids already seen during a full catalog sync. Page sizes are
 * clamped to 1..1000, and a non-positive size means 500. CatalogFullSyncProgress keeps one id per
 * line in a file beside the local database. That file is read into a case-insensitive set,
 * appended to page by page, and deleted by Clear together with two settings.
 */
using System;
using System.Globalization;

namespace BrilaTro.Services
{
    /// <summary>İstemci tarafı katalog sayfa URL'leri (API max 1000).</summary>
    public static class ProductCatalogPaging
    {
        public const int DefaultPageSize = 500;
        public const int MaxPageSize = 1000;

        public static string BuildFullCatalogUrl(string baseUrl, int limit, string cursor)
        {
            // Trailing slashes are trimmed so a base ending in '/' produces no double slash; a
            // null base yields a relative path.
            string normalized = (baseUrl ?? string.Empty).TrimEnd('/');
            int cap = ClampPageSize(limit);
            // Invariant culture keeps the number free of group separators.
            string url = normalized + "/api/products?limit=" + cap.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(cursor))
            {
                // A blank cursor means the first page; otherwise it is trimmed and
                // percent-escaped.
                url += "&cursor=" + Uri.EscapeDataString(cursor.Trim());
            }

            return url;
        }

        public static string BuildChangesUrl(
            string baseUrl,
            string since,
            int? limit,
            Guid? afterId,
            long? sinceVersion = null)
        {
            string normalized = (baseUrl ?? string.Empty).TrimEnd('/');
            // The since parameter is always sent, as an empty value when null.
            string url = normalized
                + "/api/pos-sync/products/changes?since="
                + Uri.EscapeDataString(since ?? string.Empty);

            if (limit.HasValue)
            {
                url += "&limit=" + ClampPageSize(limit.Value).ToString(CultureInfo.InvariantCulture);
            }

            // Guid.Empty is treated as absent; format D writes the 36-character hyphenated form.
            if (afterId.HasValue && afterId.Value != Guid.Empty)
            {
                url += "&afterId=" + afterId.Value.ToString("D");
            }

            // Version 0 is sent, and a negative value is left out.
            if (sinceVersion.HasValue && sinceVersion.Value >= 0)
            {
                url += "&sinceVersion=" + sinceVersion.Value.ToString(CultureInfo.InvariantCulture);
            }

            return url;
        }

        /// <summary>
        /// Example: 0 gives 500, 1500 gives 1000 and 250 stays 250.
        /// </summary>
        public static int ClampPageSize(int limit)
        {
            if (limit < 1)
            {
                return DefaultPageSize;
            }

            if (limit > MaxPageSize)
            {
                return MaxPageSize;
            }

            return limit;
        }

        public static bool TryParseCursor(string cursor, out Guid afterId)
        {
            afterId = Guid.Empty;
            if (string.IsNullOrWhiteSpace(cursor))
            {
                return false;
            }

            // False for a non-Guid or all-zero value, and in both cases afterId ends as
            // Guid.Empty.
            return Guid.TryParse(cursor.Trim(), out afterId) && afterId != Guid.Empty;
        }

        public static bool HasAnotherPage(bool hasMore, string nextCursor)
        {
            // Paging continues only when both hold; hasMore with a blank cursor ends the loop.
            return hasMore && !string.IsNullOrWhiteSpace(nextCursor);
        }
    }

    /// <summary>Tam katalog resume ve yerel ID kümesi.</summary>
    internal static class CatalogFullSyncProgress
    {
        public const string SeenFileName = "catalog-full-sync-seen.ids";

        public static string SeenFilePath()
        {
            // The resume file sits beside this database path and falls back to the temp folder
            // when the path has no directory part.
            string dbPath = BrilaTro.Data.LocalDbContext.DatabaseFilePath;
            string dir = System.IO.Path.GetDirectoryName(dbPath);
            if (string.IsNullOrEmpty(dir))
            {
                dir = System.IO.Path.GetTempPath();
            }

            return System.IO.Path.Combine(dir, SeenFileName);
        }

        public static System.Collections.Generic.HashSet<string> LoadSeen()
        {
            // Case-insensitive, so the same Guid written in different case counts once.
            var set = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string path = SeenFilePath();
            if (!System.IO.File.Exists(path))
            {
                return set;
            }

            // An unreadable file yields an empty set, which restarts the seen-id tracking.
            try
            {
                foreach (string line in System.IO.File.ReadAllLines(path))
                {
                    string id = (line ?? string.Empty).Trim();
                    if (id.Length > 0)
                    {
                        set.Add(id);
                    }
                }
            }
            catch
            {
                // ignore corrupt resume file
            }

            return set;
        }

        /// <summary>
        /// Duplicates are not filtered here; LoadSeen's set collapses them. Null or all-blank input
        /// writes nothing, although the folder is still created.
        /// </summary>
        public static void AppendSeen(System.Collections.Generic.IEnumerable<string> ids)
        {
            if (ids == null)
            {
                return;
            }

            string path = SeenFilePath();
            string dir = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }

            var lines = new System.Collections.Generic.List<string>();
            foreach (string raw in ids)
            {
                string id = (raw ?? string.Empty).Trim();
                if (id.Length > 0)
                {
                    lines.Add(id);
                }
            }

            if (lines.Count == 0)
            {
                return;
            }

            // Creates the file when it is missing.
            System.IO.File.AppendAllLines(path, lines);
        }

        /// <summary>
        /// Blanks both resume settings when settings is given, then deletes the seen file. Delete
        /// errors are ignored, while errors from Upsert are not caught here.
        /// </summary>
        public static void Clear(AppSettingsService settings)
        {
            if (settings != null)
            {
                settings.Upsert("ProductsFullSyncPageCursor", string.Empty);
                settings.Upsert("ProductsFullSyncStartUtc", string.Empty);
            }

            try
            {
                string path = SeenFilePath();
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
            }
            catch
            {
                // ignore
            }
        }
    }
}
