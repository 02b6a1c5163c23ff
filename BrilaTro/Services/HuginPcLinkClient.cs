/*
 * Wraps one HttpClient bound to the device base URI taken from the settings, with the proxy off
 * and certificate acceptance handed to HuginPcLinkCertificateValidator. Each public method maps to
 * one device endpoint and passes its method, path and JSON body to SendAsync. SendAsync adds
 * identification headers, sends the request and turns every outcome into a HuginHttpResult,
 * setting flags and an error text where other code would throw. Settings GETs also write their
 * request headers and raw response to a diagnostics log next to the executable. One instance
 * serves many calls until it is disposed.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrilaTro.Services
{
    internal sealed class HuginPcLinkClient : IDisposable
    {
        private readonly HttpClient _http;
        private readonly HuginPcLinkSettings _cfg;
        private bool _disposed;

        /// <summary>
        /// A null cfg becomes default settings, but those must still yield a base URI or
        /// construction throws InvalidOperationException, so a bad address fails here rather than
        /// on the first request.
        /// </summary>
        public HuginPcLinkClient(HuginPcLinkSettings cfg)
        {
            _cfg = cfg ?? new HuginPcLinkSettings();
            Uri baseUri;
            if (!HuginPcLinkSettings.TryCreateBaseUri(_cfg, out baseUri))
                throw new InvalidOperationException("Hugin cihaz IP adresi gerekli veya geçersiz. Hugin sekmesine IP yazıp kaydedin.");

            // The callback reads _cfg's device IP and thumbprint each time a certificate is
            // checked. The proxy is turned off so requests go straight to the device address.
            var handler = new HttpClientHandler
            {
                UseProxy = false,
                Proxy = null,
                CheckCertificateRevocationList = false,
                ServerCertificateCustomValidationCallback = (request, cert, chain, errors) =>
                    HuginPcLinkCertificateValidator.Validate(_cfg.DeviceIp, _cfg.CertificateThumbprint, request, cert, chain, errors),
            };

            // The larger of the two timeouts becomes the single HttpClient timeout for the whole
            // request. For example, operation 30000 and connection 5000 gives 30000 ms; if both
            // are zero or negative, the default operation timeout is used.
            int timeoutMs = Math.Max(_cfg.OperationTimeoutMs, _cfg.ConnectionTimeoutMs);
            if (timeoutMs <= 0)
                timeoutMs = HuginPcLinkSettings.DefaultOperationTimeoutMs;

            // disposeHandler true means disposing _http also disposes the handler and its
            // certificate callback.
            _http = new HttpClient(handler, disposeHandler: true)
            {
                BaseAddress = baseUri,
                Timeout = TimeSpan.FromMilliseconds(timeoutMs),
            };
        }

        /// <summary>
        /// includeSerial lets pairing query settings before a serial number is stored.
        /// </summary>
        public Task<HuginHttpResult> GetSettingsAsync(bool includeSerial, CancellationToken ct)
            => SendAsync(HttpMethod.Get, "/v1/settings", null, includeSerial, ct);

        public Task<HuginHttpResult> GetStatusAsync(CancellationToken ct)
            => SendAsync(HttpMethod.Get, "/v1/status", null, true, ct);

        /// <summary>
        /// The three Start methods differ only in the docCategory value posted to the same
        /// collection.
        /// </summary>
        public Task<HuginHttpResult> StartSaleAsync(CancellationToken ct)
            => SendAsync(HttpMethod.Post, "/v1/documents", "{\"docCategory\":\"SALE\"}", true, ct);

        public Task<HuginHttpResult> StartChargeAccountDocumentAsync(CancellationToken ct)
            => SendAsync(HttpMethod.Post, "/v1/documents", "{\"docCategory\":\"CHARGE_ACCOUNT\"}", true, ct);

        public Task<HuginHttpResult> StartCustomDocumentAsync(CancellationToken ct)
            => SendAsync(HttpMethod.Post, "/v1/documents", "{\"docCategory\":\"CUSTOM\"}", true, ct);

        public Task<HuginHttpResult> CompleteDocumentAsync(string documentId, string jsonBody, CancellationToken ct)
        {
            // A null id becomes empty and is appended to the path as it stands; jsonBody is sent
            // unchanged.
            string id = (documentId ?? "").Trim();
            return SendAsync(HttpMethod.Put, "/v1/documents/" + id, jsonBody, true, ct);
        }

        public Task<HuginHttpResult> AddEftPosPaymentAsync(string documentId, string jsonBody, CancellationToken ct)
        {
            string id = (documentId ?? "").Trim();
            return SendAsync(HttpMethod.Post, "/v1/documents/" + id + "/payments/EFT_POS", jsonBody, true, ct);
        }

        public Task<HuginHttpResult> CancelDocumentAsync(string documentId, CancellationToken ct)
        {
            string id = (documentId ?? "").Trim();
            // Rejecting empty ids and slashes keeps the id a single path segment; an empty id
            // would otherwise produce the path /v1/documents//cancel.
            if (id.Length == 0 || id.IndexOf('/') >= 0 || id.IndexOf('\\') >= 0)
                throw new InvalidOperationException("Hugin documentId geçersiz.");
            return SendAsync(HttpMethod.Post, "/v1/documents/" + id + "/cancel", null, true, ct);
        }

        public Task<HuginHttpResult> ResumeDocumentAsync(string documentId, CancellationToken ct)
        {
            string id = (documentId ?? "").Trim();
            if (id.Length == 0 || id.IndexOf('/') >= 0 || id.IndexOf('\\') >= 0)
                throw new InvalidOperationException("Hugin documentId geçersiz.");
            return SendAsync(HttpMethod.Post, "/v1/documents/" + id + "/resume", null, true, ct);
        }

        public Task<HuginHttpResult> PrintXReportAsync(CancellationToken ct)
            => SendAsync(HttpMethod.Get, "/v1/reports/X/print", null, true, ct);

        /// <summary>
        /// Unlike the X report, which is a bodiless GET, the Z report is a POST carrying an empty
        /// JSON object.
        /// </summary>
        public Task<HuginHttpResult> PrintZReportAsync(CancellationToken ct)
            => SendAsync(HttpMethod.Post, "/v1/reports/Z/print", "{}", true, ct);

        /// <summary>
        /// Network failures, timeouts and other exceptions are caught and reported through the
        /// result's TimedOut, ConnectionFailed and Error fields. Non-2xx responses still fill
        /// HttpStatus and Body, and Elapsed is set on every path.
        /// </summary>
        private async Task<HuginHttpResult> SendAsync(HttpMethod method, string path, string jsonBody, bool includeSerial, CancellationToken ct)
        {
            var r = new HuginHttpResult();
            var started = DateTime.UtcNow;
            HttpRequestMessage request = null;
            try
            {
                // The leading slash is trimmed so the path resolves relative to BaseAddress
                // instead of replacing its path. When the base ends in a slash, "v1/status" keeps
                // any base path segment, whereas "/v1/status" would drop it.
                var uri = new Uri(_http.BaseAddress, path.TrimStart('/'));
                request = new HttpRequestMessage(method, uri);
                // Each header is added only when configured, with trimmed values;
                // TryAddWithoutValidation skips header format checks.
                if (!string.IsNullOrWhiteSpace(_cfg.SoftwareId))
                    request.Headers.TryAddWithoutValidation("X-SoftwareId", _cfg.SoftwareId.Trim());
                if (!string.IsNullOrWhiteSpace(_cfg.HardwareId))
                    request.Headers.TryAddWithoutValidation("X-HardwareId", _cfg.HardwareId.Trim());
                if (includeSerial && !string.IsNullOrWhiteSpace(_cfg.SerialNo))
                    request.Headers.TryAddWithoutValidation("X-SerialNo", _cfg.SerialNo.Trim());

                // Any GET whose path contains "/settings" counts, not only the exact settings
                // endpoint.
                bool isSettingsGet = method == HttpMethod.Get && path.Contains("/settings");

                if (isSettingsGet)
                {
                    // Logging errors are swallowed so diagnostics can never change the request's
                    // outcome.
                    try
                    {
                        string headerLog = "[HUGIN SETTINGS GET] Method=GET Endpoint=" + path + "\n";
                        headerLog += "Headers: ";
                        foreach (var header in request.Headers)
                        {
                            headerLog += header.Key + "=" + string.Join(",", header.Value) + " ";
                        }
                        headerLog += "\nBody: " + (jsonBody ?? "null");
                        
                        string logPath = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "HuginDiagnostics.log");
                        SafeFileLogger.AppendText(logPath, headerLog + "\n", null);
                    }
                    catch { }
                }

                // A body is attached only when jsonBody is non-null, so "{}" still sends content
                // while null sends none.
                if (jsonBody != null)
                    request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                using (var response = await _http.SendAsync(request, ct).ConfigureAwait(false))
                {
                    // HttpClient does not throw on error status codes, so the status and body are
                    // recorded for any response.
                    r.HttpStatus = (int)response.StatusCode;
                    r.Body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (isSettingsGet)
                    {
                        try
                        {
                            string respLog = "[HUGIN SETTINGS GET RESPONSE] HTTP " + r.HttpStatus + "\nRaw JSON:\n" + r.Body;
                            string logPath = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "HuginDiagnostics.log");
                            SafeFileLogger.AppendText(logPath, respLog + "\n---------------------------\n", null);
                        }
                        catch { }
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // HttpClient signals an elapsed Timeout as TaskCanceledException, and cancelling
                // ct lands here too, so both are reported as TimedOut.
                r.TimedOut = true;
                r.Error = "Hugin işlem zaman aşımı.";
            }
            catch (HttpRequestException ex)
            {
                r.ConnectionFailed = true;
                r.Error = string.IsNullOrWhiteSpace(ex.Message)
                    ? "Hugin cihaza ulaşılamadı."
                    : "Hugin cihaza ulaşılamadı: " + SanitizeNetworkError(ex.Message);
            }
            catch (Exception ex)
            {
                // Anything else, such as a failure while building the URI, is also reported as a
                // connection failure.
                r.ConnectionFailed = true;
                r.Error = "Hugin cihaza ulaşılamadı: " + SanitizeNetworkError(ex.Message);
            }
            finally
            {
                // request is created inside the try, so it may still be null here.
                if (request != null)
                    request.Dispose();
                r.Elapsed = DateTime.UtcNow - started;
            }
            return r;
        }

        /// <summary>
        /// Raw exception text is never passed on; it is reduced to one of three fixed phrases. A
        /// message containing SSL, certificate or sertifika in any case maps to the TLS phrase.
        /// </summary>
        private static string SanitizeNetworkError(string message)
        {
            if (string.IsNullOrEmpty(message))
                return "bağlantı hatası";

            string msg = message;
            if (msg.IndexOf("SSL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                msg.IndexOf("certificate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                msg.IndexOf("sertifika", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "TLS/sertifika hatası";
            }
            return "cihaza ulaşılamadı";
        }

        public void Dispose()
        {
            // _disposed makes repeated Dispose calls harmless.
            if (_disposed)
                return;
            _disposed = true;
            _http.Dispose();
        }
    }
}
