/*
 * Checks a candidate cloud URL and credential set against the server before they are saved, by
 * sending one authenticated GET to the first page of the product catalog. Nothing is persisted.
 * The caller gets a ProbeResult whose Success flag, HTTP status and Turkish message describe the
 * outcome. Missing inputs, 401/403, other non-success statuses and transport errors each produce a
 * distinct message.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BrilaTro.Services
{
    /// <summary>Kaydet öncesi sunucuya gidip URL + x-api-key geçerli mi kontrol eder (GET yetkili tenant uçları).</summary>
    public static class CloudCredentialProbeService
    {
        /// <summary>
        /// StatusCode stays 0 when no HTTP response was received, either because input was missing
        /// or because an exception was caught.
        /// </summary>
        public sealed class ProbeResult
        {
            public bool Success { get; set; }
            public int StatusCode { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Katalog ucuna api key/tenant/firma ile GET atar; 401/403 = kimlik uyuşmazlığı.
        /// </summary>
        public static async Task<ProbeResult> ValidateAsync(string cloudBaseUrl, string apiKey, string tenantId, string firmaId, CancellationToken cancellationToken = default)
        {
            // The URL is normalized and cut down to its request root before the blank check. An
            // input that normalizes to empty is therefore rejected like a missing one.
            string root = CloudApiUrlNormalizer.ToRequestRoot(CloudApiUrlNormalizer.Normalize(cloudBaseUrl ?? string.Empty));
            if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(firmaId))
            {
                return new ProbeResult { Success = false, Message = "API Adresi, API Key, Tenant ID ve Firma ID gereklidir." };
            }

            string url = ProductCatalogPaging.BuildFullCatalogUrl(root, 1, null);

            try
            {
                // A new client with a 20-second timeout is created for each probe and disposed
                // afterwards.
                using (HttpClient http = CloudHttpClientFactory.Create(System.TimeSpan.FromSeconds(20)))
                using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    // The credential values are trimmed so surrounding whitespace is not sent in
                    // the headers. The device identity comes from PosDeviceIdentity.Ensure over a
                    // fresh settings object.
                    CloudApiSettings.ApplyAuthHeaders(
                        req,
                        apiKey.Trim(),
                        tenantId.Trim(),
                        firmaId.Trim(),
                        PosDeviceIdentity.Ensure(new AppSettingsService()));
                    using (HttpResponseMessage resp = await http.SendAsync(req, cancellationToken).ConfigureAwait(false))
                    {
                        int code = (int)resp.StatusCode;
                        // Any 2xx status means the credentials are valid; the body is not read.
                        if (resp.IsSuccessStatusCode)
                        {
                            return new ProbeResult { Success = true, StatusCode = code, Message = "OK" };
                        }

                        // 401 and 403 are reported as a credential mismatch without reading the
                        // body.
                        if (resp.StatusCode == HttpStatusCode.Forbidden || resp.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            return new ProbeResult
                            {
                                Success = false,
                                StatusCode = code,
                                Message = "API kimliği doğrulanamadı. API Key, Firma ID ve Tenant ID aynı firmaya ait olmalıdır. Eski bağlantı korundu.",
                            };
                        }

                        string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // An empty body falls back to the reason phrase. A 1000-character body is
                        // cut to its first 400 characters plus an ellipsis.
                        string bodyTrim = string.IsNullOrWhiteSpace(body) ? resp.ReasonPhrase : body.Trim();
                        if (bodyTrim != null && bodyTrim.Length > 400) bodyTrim = bodyTrim.Substring(0, 400) + "…";
                        return new ProbeResult
                        {
                            Success = false,
                            StatusCode = code,
                            Message = "Bulut doğrulama başarısız (HTTP " + code.ToString(CultureInfo.InvariantCulture) + "): " + bodyTrim
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception, including cancellation through the token or the timeout,
                // becomes a failed result instead of being rethrown, and StatusCode stays 0.
                return new ProbeResult
                {
                    Success = false,
                    Message = "Bulut sunucusuna ulaşılamadı. Ayarlar değiştirilmedi. " + ex.Message
                };
            }
        }
    }
}
