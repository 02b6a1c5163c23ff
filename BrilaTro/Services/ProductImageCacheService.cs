/*
 * Keeps a disk cache of product images under the local application data folder, one JPEG per http
 * or https URL, named by the SHA-256 of the resolved URL. On a miss, EnsureCachedAsync downloads
 * the image, converts the body to JPEG through ProductImageFileLoader and checks that the result
 * opens in GDI+; the sync and byte-returning methods wrap it. Lookups return only files that GDI+
 * can open, and they delete cache files it cannot. Downloads share one lazily created HttpClient,
 * run at most four at a time, and admit only one caller per target file at once.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrilaTro.Services
{
    public static class ProductImageCacheService
    {
        /// <summary>
        /// Caps simultaneous downloads across all URLs at four; further callers wait on it.
        /// </summary>
        private static readonly SemaphoreSlim DownloadGate = new SemaphoreSlim(4, 4);
        /// <summary>
        /// Holds one single-slot semaphore per target path, keyed without case, so paths that
        /// differ only in case share a gate.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> TargetGates =
            new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
        private static readonly object HttpLock = new object();
        private static readonly string CacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrilaTro",
            "product-images");

        private static HttpClient _http;

        /// <summary>
        /// The client is created on first use under HttpLock, with a second null check inside the
        /// lock, so concurrent first callers end up sharing one client.
        /// </summary>
        private static HttpClient Http
        {
            get
            {
                if (_http != null)
                    return _http;
                lock (HttpLock)
                {
                    if (_http == null)
                        _http = CreateHttpClient();
                    return _http;
                }
            }
        }

        /// <summary>Path for a URL whether or not the file exists.</summary>
        public static string GetCachedFilePath(string imageUrl)
        {
            return GetCachedJpegPath(imageUrl);
        }

        public static string GetCachedJpegPath(string imageUrl)
        {
            string resolved = ProductImageRuntime.Resolve(imageUrl);
            if (resolved.Length == 0)
                return string.Empty;

            // An existing local file with a .jpg, .jpeg or .png extension serves as its own cache
            // path, and no copy is made.
            if (File.Exists(resolved) && IsAllowedLocalImagePath(resolved))
                return resolved;

            if (!IsHttpUrl(resolved))
                return string.Empty;

            // SHA-256 yields 32 bytes, written as 64 lowercase hex digits, so each URL maps to a
            // 68-character name ending in .jpg. The same resolved URL always gives the same name.
            string key = Sha256Hex(resolved);
            return Path.Combine(CacheDir, key + ".jpg");
        }

        /// <summary>
        /// Returns a readable JPEG path or empty string. Removes corrupt cache files automatically.
        /// </summary>
        public static bool TryGetExistingCachedPath(string imageUrl, out string localPath)
        {
            localPath = GetCachedJpegPath(imageUrl);
            if (string.IsNullOrWhiteSpace(localPath))
                return false;

            if (!File.Exists(localPath))
                return false;

            // Must be opened with GDI before PictureBox.Image — never trust extension alone.
            if (ProductImageFileLoader.CanOpenWithGdi(localPath))
                return true;

            // Only files under the cache directory are deleted. A local image outside it that
            // fails to open is reported as missing but left alone.
            if (IsCacheFilePath(localPath))
                TryDeleteFile(localPath);
            localPath = string.Empty;
            return false;
        }

        public static void InvalidateCachedUrl(string imageUrl)
        {
            string path = GetCachedJpegPath(imageUrl);
            if (path.Length > 0 && IsCacheFilePath(path))
                TryDeleteFile(path);
        }

        public static bool IsCacheFilePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;
            // Any path containing the cache directory string, ignoring case, counts as a cache
            // file.
            return path.IndexOf(CacheDir, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static async Task<string> EnsureCachedAsync(string imageUrl, System.Threading.CancellationToken cancellationToken = default)
        {
            // A readable cached file is returned at once, without taking any gate.
            if (TryGetExistingCachedPath(imageUrl, out string existing))
                return existing;

            string resolved = ProductImageRuntime.Resolve(imageUrl);
            if (!IsHttpUrl(resolved))
                return string.Empty;

            string targetJpeg = GetCachedJpegPath(resolved);
            if (string.IsNullOrWhiteSpace(targetJpeg))
                return string.Empty;

            // One caller per target file at a time, so the same URL never shares a temp or target.
            SemaphoreSlim targetGate = TargetGates.GetOrAdd(targetJpeg, _ => new SemaphoreSlim(1, 1));
            // The per-target gate is taken before the shared download gate. If waiting for the
            // download gate throws, for example on cancellation, the target gate is released
            // before rethrowing so that the target is not left locked.
            await targetGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await DownloadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                targetGate.Release();
                throw;
            }
            try
            {
                // This check repeats once both gates are held, because another caller for the same
                // target may have finished the download while this one waited.
                if (TryGetExistingCachedPath(imageUrl, out existing))
                    return existing;

                Directory.CreateDirectory(CacheDir);
                // The body is streamed to a temp file beside the target and converted only
                // afterwards, so a partial download never appears under the .jpg name.
                string tmp = targetJpeg + ".download.tmp";
                try
                {
                    // ResponseHeadersRead returns as soon as the headers arrive, so the body can
                    // be copied straight to disk. A non-success status throws and ends in the
                    // catch below.
                    using (var response = await Http.GetAsync(resolved, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        using (var fs = File.Create(tmp))
                        {
                            await response.Content.CopyToAsync(fs).ConfigureAwait(false);
                        }
                    }

                    // Cancellation after the copy throws here, and the catch below turns it into
                    // an empty result.
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!ProductImageFileLoader.NormalizeDownloadToJpeg(tmp, targetJpeg))
                        return string.Empty;

                    // The converted file is checked again with GDI+ and removed if it still cannot
                    // be opened, so the cache never keeps a file that lookups would reject.
                    if (!ProductImageFileLoader.CanOpenWithGdi(targetJpeg))
                    {
                        TryDeleteFile(targetJpeg);
                        return string.Empty;
                    }

                    return targetJpeg;
                }
                catch
                {
                    // Any failure in download or conversion, cancellation included, yields an
                    // empty string. Only cancellation while waiting for a gate escapes as an
                    // exception.
                    return string.Empty;
                }
                finally
                {
                    TryDeleteFile(tmp);
                }
            }
            finally
            {
                // Both gates are released, in the reverse of the order they were taken, on every
                // path after both were acquired.
                DownloadGate.Release();
                targetGate.Release();
            }
        }

        /// <summary>Deletes all files in the product image disk cache.</summary>
        public static void PurgeAllCachedFiles()
        {
            try
            {
                if (!Directory.Exists(CacheDir))
                    return;

                // Only files directly in the cache directory are removed, and a file that cannot
                // be deleted is skipped.
                foreach (string file in Directory.GetFiles(CacheDir))
                    TryDeleteFile(file);
            }
            catch
            {
                // ignore
            }
        }

        public static string EnsureCachedSync(string imageUrl)
        {
            try
            {
                // Blocks the calling thread until the download and conversion finish; any
                // exception yields an empty string.
                return EnsureCachedAsync(imageUrl, System.Threading.CancellationToken.None)
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();
            }
            catch
            {
                return string.Empty;
            }
        }

        public static async Task<byte[]> DownloadBytesAsync(string imageUrl, System.Threading.CancellationToken cancellationToken = default)
        {
            // Returns the bytes of the converted cached JPEG, not the original response body. Null
            // means nothing could be cached or read.
            string path = await EnsureCachedAsync(imageUrl, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;

            try
            {
                return File.ReadAllBytes(path);
            }
            catch
            {
                return null;
            }
        }

        private static HttpClient CreateHttpClient()
        {
            // Passes a 45-second timeout to the factory and adds a User-Agent header without
            // format validation.
            var http = CloudHttpClientFactory.Create(TimeSpan.FromSeconds(45));
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "BrilaTro/1.0");
            return http;
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // ignore
            }
        }

        private static bool IsAllowedLocalImagePath(string path)
        {
            string ext = Path.GetExtension(path);
            if (string.IsNullOrEmpty(ext))
                return false;
            ext = ext.ToLowerInvariant();
            return ext == ".jpg" || ext == ".jpeg" || ext == ".png";
        }

        private static bool IsHttpUrl(string u)
        {
            return u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                   || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        private static string Sha256Hex(string value)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
                var sb = new StringBuilder(bytes.Length * 2);
                foreach (byte b in bytes)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
