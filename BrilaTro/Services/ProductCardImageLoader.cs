/*
 * Turns a product image reference into a GDI+ Bitmap for a product card using only local files,
 * never the network. Byte arrays go to ProductImageBytesLoader. A URL or path is tried first as a
 * disk path, then in its resolved form, and then through ProductImageCacheService's disk cache for
 * each of the two forms. TryGetCachedPath runs the same cache lookups but returns the path instead
 * of loading it.
 */
using System;
using System.Drawing;

namespace BrilaTro.Services
{
    public static class ProductCardImageLoader
    {
        public static Bitmap TryLoadFromBytes(byte[] imageBytes)
        {
            return ProductImageBytesLoader.TryLoadBitmap(imageBytes);
        }

        /// <summary>Local disk only (cache + file URL). No network.</summary>
        public static Bitmap TryLoadFromCacheOnly(string imageUrl)
        {
            string url = (imageUrl ?? string.Empty).Trim();
            if (url.Length == 0)
                return null;

            Bitmap bmp = TryLoadFromDiskPath(url);
            if (bmp != null)
                return bmp;

            string resolved = ProductImageRuntime.Resolve(url);
            // The resolved form is tried as a path only when it differs from the input, ignoring
            // case, so the same file is not read twice.
            if (resolved.Length > 0 && !string.Equals(resolved, url, StringComparison.OrdinalIgnoreCase))
            {
                bmp = TryLoadFromDiskPath(resolved);
                if (bmp != null)
                    return bmp;
            }

            string cachedPath;
            // The cache lookup opens the file with GDI+ and deletes an unreadable cache file, so
            // this method can remove files from the cache even though it never downloads.
            if (ProductImageCacheService.TryGetExistingCachedPath(url, out cachedPath) && cachedPath.Length > 0)
            {
                bmp = TryLoadFromDiskPath(cachedPath);
                if (bmp != null)
                    return bmp;
            }

            // A second lookup under the resolved form finds entries that were stored under the
            // resolved URL rather than the one passed in.
            if (resolved.Length > 0 && ProductImageCacheService.TryGetExistingCachedPath(resolved, out cachedPath) && cachedPath.Length > 0)
            {
                bmp = TryLoadFromDiskPath(cachedPath);
                if (bmp != null)
                    return bmp;
            }

            return null;
        }

        /// <summary>Same as <see cref="TryLoadFromCacheOnly"/> (no HTTP on main thread).</summary>
        public static Bitmap TryLoadFromUrl(string imageUrl)
        {
            return TryLoadFromCacheOnly(imageUrl);
        }

        public static string TryGetCachedPath(string imageUrl)
        {
            string url = (imageUrl ?? string.Empty).Trim();
            if (url.Length == 0)
                return string.Empty;

            // The cache is checked here before resolving, and no direct disk-path load is tried.
            // An empty string, not null, means nothing usable is cached.
            if (ProductImageCacheService.TryGetExistingCachedPath(url, out string cachedPath) && cachedPath.Length > 0)
                return cachedPath;

            string resolved = ProductImageRuntime.Resolve(url);
            if (resolved.Length > 0 && ProductImageCacheService.TryGetExistingCachedPath(resolved, out cachedPath) && cachedPath.Length > 0)
                return cachedPath;

            return string.Empty;
        }

        private static Bitmap TryLoadFromDiskPath(string path)
        {
            string p = (path ?? string.Empty).Trim();
            if (p.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                // A well-formed file URI is turned into its local path, which also unescapes it.
                // Otherwise the seven-character prefix is simply cut off.
                if (Uri.TryCreate(p, UriKind.Absolute, out Uri fileUri) && fileUri.IsFile)
                    p = fileUri.LocalPath;
                else
                    p = p.Substring(7);
            }
            if (p.Length == 0 || !System.IO.File.Exists(p))
                return null;

            // Conversion in place is allowed only for files under the cache directory, so a user's
            // own file is read but never rewritten.
            bool allowConvert = ProductImageCacheService.IsCacheFilePath(p);
            return ProductImageFileLoader.LoadFromFile(p, allowConvert: allowConvert);
        }
    }
}
