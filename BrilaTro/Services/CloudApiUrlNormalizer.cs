using System;
using System.Globalization;
using System.Net;

namespace BrilaTro.Services
{
    /// <summary>Bulut API taban URL’ini tek biçime indirir. Eski/hatalı sabit host'lar (ör. api.tillstore.example)
    /// varsa PosIntegration şifresi doğru olsa da host var olmadığı için "şifre hatalı" aldatmacası oluşur.
    /// Bu nedenle (varsayılan değil, zorunlu olduğu için) geçersiz ya da eski hostlar otomatik olarak kanonik host'a çevrilir.</summary>
    public static class CloudApiUrlNormalizer
    {
        public const string CanonicalBaseUrl = "https://api.tillcloud.example/";

        /// <summary>
        /// Input that can't be used falls back to the canonical URL, so the result is never null.
        /// </summary>
        public static string Normalize(string raw)
        {
            if (!TryNormalize(raw, out var normalized))
                return CanonicalBaseUrl;
            return normalized;
        }

        public static bool TryNormalize(string raw, out string normalized)
        {
            normalized = null;
            var trimmed = (raw ?? string.Empty).Trim();
            // An empty or blank value counts as valid and becomes the canonical URL.
            if (trimmed.Length == 0)
            {
                normalized = CanonicalBaseUrl;
                return true;
            }

            var effective = trimmed;
            if (!effective.Contains("://"))
                effective = "https://" + effective.TrimStart('/');

            if (!Uri.TryCreate(effective, UriKind.Absolute, out var uri))
                return false;

            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                return false;

            var host = (uri.Host ?? string.Empty).Trim();
            if (host.Length == 0)
                return false;

            if (IsLegacyOrInvalidHost(host))
                host = "api.tillcloud.example";

            var scheme = uri.Scheme == Uri.UriSchemeHttps ? "https" : "http";
            var isLocalhost = host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                              || host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase);
            var port = isLocalhost && !uri.IsDefaultPort ? ":" + uri.Port.ToString(CultureInfo.InvariantCulture) : string.Empty;

            normalized = scheme + "://" + host.ToLowerInvariant() + port + "/";
            return true;
        }

        /// <summary>Normalize edilmiş URL'den sondaki '/' karakterlerini kaldırır; null ise kanonik taban kullanılır.</summary>
        public static string ToRequestRoot(string normalizedWithTrailingSlash)
        {
            return (normalizedWithTrailingSlash ?? CanonicalBaseUrl).Trim().TrimEnd('/');
        }

        /// <summary>Eski / şablon hostları ve IP adreslerini geçersiz sayar; kanonik host ile localhost/127.0.0.1 olduğu gibi kalır.</summary>
        private static bool IsLegacyOrInvalidHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return true;

            // Tam eşleşme olanlar
            if (host.Equals("api.tillcloud.example", StringComparison.OrdinalIgnoreCase)) return false;

            // Eski/yanlış host fragmentleri — her zaman geçersiz
            if (host.IndexOf("tillcloud.example", StringComparison.OrdinalIgnoreCase) >= 0
                && !host.Equals("api.tillcloud.example", StringComparison.OrdinalIgnoreCase))
                return true;

            // Any host containing these fragments is replaced, even if the user typed it on
            // purpose.
            if (host.IndexOf("tillstore.example", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            if (host.IndexOf("wph1.trdns.com", StringComparison.OrdinalIgnoreCase) >= 0
                || host.IndexOf("trdns.com", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            // localhost/127.0.0.1 mutlak ise OK (dev scenario)
            if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase))
                return false;

            // IP adres (v4/v6) → eski
            if (IPAddress.TryParse(host, out _)) return true;

            return false;
        }
    }
}
