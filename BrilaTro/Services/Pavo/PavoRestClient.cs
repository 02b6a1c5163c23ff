/*
 * Sends JSON POST requests to a payment device's REST endpoint and returns each outcome, including
 * failures, as a PavoHttpResult instead of an exception. The constructor builds one HttpClient
 * from the settings' base URI and a timeout, and adds a certificate callback when HTTPS is used.
 * SendAsync resolves each relative path against that base. Its catch blocks pass network failures
 * to ApplyNetworkException, which sorts them into timeout, TLS, refused or generic connection
 * errors using the exception type and keywords in the flattened inner-exception chain. The
 * certificate callback delegates to PavoRestCertificateValidator and stores the validator's report
 * in shared state, which each result copies. PavoRestLogger appends redacted lines to a log file
 * in the data directory.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Security;
using System.Net.Sockets;

namespace BrilaTro.Services.Pavo
{
    /// <summary>
    /// Bankadaki PAVO POS cihazının resmi REST API'si (https://{IP}:{PORT}) için minimal istemci.
    /// Connection refused / reset / timeout durumları kullanıcı dostu hata üretir.
    /// </summary>
    internal sealed class PavoRestClient : IDisposable
    {
        private readonly HttpClient _http;
        private readonly HttpClientHandler _handler;
        private readonly PavoRestIniSettings _cfg;
        /// <summary>
        /// Set on the first handshake so that only the first certificate report is logged; later
        /// handshakes still update _tlsReport.
        /// </summary>
        private bool _tlsLogged;
        private bool _disposed;
        private readonly object _tlsLock = new object();
        /// <summary>
        /// Holds the latest validator report, written under _tlsLock by the callback and copied
        /// into every result, so a plain HTTP client always reports an empty string.
        /// </summary>
        private string _tlsReport = "";

        // Bankadaki PAVO cihazları genellikle kendi imzalı (self-signed) veya builtin sertifika kullanıyor olabiliyor.
        // Bu istemci sadece private/local IP'ye HTTPS/HTTP ile bağlanmak üzere tasarlandığı için
        // özel IP'de policy error toleransı gerektirebilir.
        // Parmak izi tanımlıysa yalnız DOĞRU eşleşmeyi kabul ediyoruz.
        public PavoRestClient(PavoRestIniSettings cfg)
        {
            // A null settings object falls back to defaults, and those defaults must still yield a
            // valid base URI or construction throws.
            _cfg = cfg ?? new PavoRestIniSettings();
            Uri baseUri;
            if (!PavoRestIniSettings.TryCreateBaseUri(_cfg, out baseUri))
                throw new InvalidOperationException("PAVO cihaz IP/port gerekli veya geçersiz.");

            _handler = new HttpClientHandler();
            if (_cfg.UseHttps)
            {
                // The callback is attached only for HTTPS, so plain HTTP connections never run
                // certificate validation.
                _handler.ServerCertificateCustomValidationCallback = OnServerCertificate;
            }

            // The longer of the two configured timeouts covers the whole request. For example, an
            // operation timeout of 30000 ms and a connection timeout of 5000 ms give 30000 ms. If
            // both are zero or negative, the settings' default is used.
            int timeout = Math.Max(_cfg.OperationTimeoutMs, _cfg.ConnectionTimeoutMs);
            if (timeout <= 0) timeout = PavoRestIniSettings.DefaultOperationTimeoutMs;

            // Passing true makes the client own the handler, so disposing the client also disposes
            // the handler.
            _http = new HttpClient(_handler, true);
            _http.BaseAddress = baseUri;
            _http.Timeout = TimeSpan.FromMilliseconds(timeout);
        }

        public string BaseUrl
        {
            // Returns only the scheme, host and port, without any path, or an empty string when no
            // base address is set.
            get { return _http.BaseAddress == null ? "" : _http.BaseAddress.GetLeftPart(UriPartial.Authority); }
        }

        public Task<PavoHttpResult> PostAsync(string path, string jsonBody, CancellationToken ct)
        {
            return SendAsync(path, jsonBody, ct);
        }

        /// <summary>
        /// Network problems never escape as exceptions: each failure is recorded on the returned
        /// result, and the finally block fills Elapsed and TlsReport on every path.
        /// </summary>
        private async Task<PavoHttpResult> SendAsync(string path, string jsonBody, CancellationToken ct)
        {
            var result = new PavoHttpResult();
            var started = DateTime.UtcNow;
            HttpRequestMessage request = null;
            try
            {
                string rel = (path ?? "").Trim();
                // The leading slash is removed so the path is appended to the base path instead of
                // replacing it. For example, a base ending in "/api/" with "/sale" gives
                // ".../api/sale".
                if (rel.StartsWith("/")) rel = rel.Substring(1);
                var uri = new Uri(_http.BaseAddress, rel);
                request = new HttpRequestMessage(HttpMethod.Post, uri);
                // Asks the server to close the connection after the response, so each request
                // opens a new connection, which over HTTPS also means a new handshake that
                // refreshes _tlsReport.
                request.Headers.ConnectionClose = true;
                // A null body is sent as an empty JSON object.
                request.Content = new StringContent(jsonBody ?? "{}", Encoding.UTF8, "application/json");

                using (var response = await _http.SendAsync(request, ct).ConfigureAwait(false))
                {
                    result.HttpStatus = (int)response.StatusCode;
                    result.Body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // HttpClient's own timeout surfaces as a cancellation, so any cancellation,
                // including one requested through ct, is reported as a timeout.
                result.TimedOut = true;
                result.ErrorKind = "timeout";
                result.Error = "Zaman aşımı (timeout).";
            }
            catch (HttpRequestException httpEx)
            {
                ApplyNetworkException(result, httpEx);
            }
            catch (AuthenticationException authEx)
            {
                // The exception message is sanitised and cut to 240 characters before it is placed
                // in the user-facing error.
                result.ConnectionFailed = true;
                result.ErrorKind = "tls";
                result.Error = "TLS/sertifika hatası: " + SanitizeNetworkError(authEx.Message);
            }
            catch (IOException ioEx)
            {
                ApplyNetworkException(result, ioEx);
            }
            catch (Exception ex)
            {
                // Unexpected exception types go through the same keyword classification, so every
                // failure ends up with one of the four error kinds.
                ApplyNetworkException(result, ex);
            }
            finally
            {
                if (request != null) { request.Dispose(); }
                result.Elapsed = DateTime.UtcNow - started;
                result.TlsReport = _tlsReport;
            }
            return result;
        }

        private bool OnServerCertificate(HttpRequestMessage request, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            string report;
            // The report is stored even when the certificate is rejected, so a failed request can
            // still show why the handshake failed.
            bool accept = PavoRestCertificateValidator.Validate(_cfg.DeviceIp, _cfg.CertificateThumbprint, request, certificate, chain, sslPolicyErrors, out report);
            lock (_tlsLock)
            {
                _tlsReport = report;
                if (!_tlsLogged)
                {
                    _tlsLogged = true;
                    PavoRestLogger.Write("TLS handshake " + report + " accepted=" + accept);
                }
            }
            return accept;
        }

        private static void ApplyNetworkException(PavoHttpResult result, Exception ex)
        {
            // Every path marks the connection as failed. The checks run in a fixed order (timeout,
            // TLS, refused, then generic), so a chain matching several keywords takes the first
            // kind; for example, text containing both "timeout" and "SSL" is reported as a
            // timeout.
            result.ConnectionFailed = true;
            // Matching covers type names and messages of the whole inner-exception chain, because
            // the socket or TLS detail is often on an inner exception.
            string combined = FlattenException(ex);

            if (IsTimeout(combined, ex))
            {
                result.TimedOut = true;
                result.ErrorKind = "timeout";
                result.Error = "Zaman aşımı (timeout).";
                return;
            }

            if (IsTls(combined, ex))
            {
                result.ErrorKind = "tls";
                result.Error = "TLS/sertifika hatası: " + SanitizeNetworkError(combined);
                return;
            }

            if (IsRefused(combined, ex))
            {
                result.ErrorKind = "connection_refused";
                result.Error = "Bağlantı reddedildi (connection refused). IP/port/HTTP-HTTPS ayarını kontrol edin.";
                return;
            }

            result.ErrorKind = "connection";
            result.Error = "PAVO cihazına ulaşılamadı: " + SanitizeNetworkError(combined);
        }

        private static string FlattenException(Exception ex)
        {
            // Joins the chain outer to inner. For example, an HttpRequestException wrapping a
            // SocketException becomes "HttpRequestException: ... | SocketException: ...".
            var sb = new StringBuilder();
            Exception cur = ex;
            while (cur != null)
            {
                if (sb.Length > 0) sb.Append(" | ");
                sb.Append(cur.GetType().Name).Append(": ").Append(cur.Message);
                cur = cur.InnerException;
            }
            return sb.ToString();
        }

        private static bool IsTimeout(string combined, Exception ex)
        {
            // Only the outer exception's type is checked here; inner timeouts are caught only
            // through the message text.
            if (ex is TimeoutException || ex is TaskCanceledException || ex is OperationCanceledException) return true;
            return Contains(combined, "timed out", "timeout", "zaman aşımı");
        }

        private static bool IsTls(string combined, Exception ex)
        {
            if (ex is AuthenticationException) return true;
            // Matching is broad: any chain text containing "ssl", "tls" or "trust" in any case
            // counts as a TLS failure.
            return Contains(combined, "ssl", "tls", "certificate", "sertifika", "trust", "authenticationexception", "the remote certificate", "could not establish trust");
        }

        private static bool IsRefused(string combined, Exception ex)
        {
            // A refusal is recognised either from a SocketException anywhere in the chain or from
            // message text, because the socket error is usually wrapped.
            SocketException se = FindSocketException(ex);
            if (se != null)
            {
                if (se.SocketErrorCode == SocketError.ConnectionRefused || se.ErrorCode == 10061) return true;
            }
            return Contains(combined, "actively refused", "connection refused", "bağlantı reddedildi", "10061");
        }

        private static SocketException FindSocketException(Exception ex)
        {
            Exception cur = ex;
            while (cur != null)
            {
                var se = cur as SocketException;
                if (se != null) return se;
                cur = cur.InnerException;
            }
            return null;
        }

        private static bool Contains(string text, params string[] tokens)
        {
            // Uses case-insensitive substring search. Empty tokens are skipped, and empty text
            // never matches.
            if (string.IsNullOrEmpty(text) || tokens == null) return false;
            foreach (var t in tokens)
            {
                if (!string.IsNullOrEmpty(t) && text.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private static string SanitizeNetworkError(string message)
        {
            // Messages that mention a password, OTP or token are replaced entirely with generic
            // text; all other messages are cut to 240 characters.
            if (string.IsNullOrEmpty(message)) return "bağlantı hatası";
            string safe = message;
            if (safe.IndexOf("Password", StringComparison.OrdinalIgnoreCase) >= 0
                || safe.IndexOf("OTP", StringComparison.OrdinalIgnoreCase) >= 0
                || safe.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "bağlantı hatası";
            }
            if (safe.Length > 240) safe = safe.Substring(0, 240);
            return safe;
        }

        public void Dispose()
        {
            // Repeated calls do nothing after the first.
            if (_disposed) return;
            _disposed = true;
            _http.Dispose();
        }
    }

    /// <summary>
    /// PAVO self-signed / builtin TLS sertifikası için doğrulama.
    /// Parmak izi tanımlıysa yalnız eşleşen sertifika kabul edilir; değilse geçerli zincir
    /// veya özel/yerel IP yeterlidir.
    /// </summary>
    internal static class PavoRestCertificateValidator
    {
        /// <summary>
        /// A configured thumbprint, when present, decides the result on its own. Otherwise a chain
        /// with no policy errors is accepted. Otherwise the certificate is accepted only when the
        /// host is a private or local address. The report is built before the decision and extended
        /// with the reason.
        /// </summary>
        public static bool Validate(string requestHost, string expectedThumbprint, HttpRequestMessage request, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors, out string report)
        {
            report = "";
            if (certificate == null) { report = "certificate=null sslErrors=" + sslPolicyErrors.ToString(); return false; }
            string host = requestHost;
            // The configured device IP takes priority as the host; the request URI's host is used
            // only when that IP is blank.
            if (string.IsNullOrWhiteSpace(host) && request != null && request.RequestUri != null) host = request.RequestUri.Host;

            string certHash = NormalizeThumbprint(certificate.Thumbprint);
            string subject = certificate.Subject ?? "";
            bool localPeer = IsPrivateOrLocalHost(host);
            report = "host=" + host + " sslErrors=" + sslPolicyErrors.ToString() + " thumbprint=" + certHash + " subject=" + subject + " privateOrLocal=" + localPeer;

            string expected = NormalizeThumbprint(expectedThumbprint);
            if (!string.IsNullOrEmpty(expected))
            {
                // With a thumbprint set, neither a valid chain nor a private address is enough: a
                // mismatch rejects the certificate.
                bool match = string.Equals(expected, certHash, StringComparison.OrdinalIgnoreCase);
                report += " thumbprintMatch=" + match;
                return match;
            }

            // Builtin/self-signed üzerinde zincir policy hataları normaldir. Özel LAN IP’de güven açılabilir.
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                report += " accepted=chainValid";
                return true;
            }

            if (localPeer)
            {
                report += " accepted=privateIpSelfSigned";
                return true;
            }

            report += " accepted=false";
            return false;
        }

        /// <summary>
        /// Accepts only literal loopback values, IPv4 private and link-local ranges, and IPv6
        /// link-local, site-local and unique-local addresses. Host names other than localhost are
        /// not resolved and return false.
        /// </summary>
        public static bool IsPrivateOrLocalHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return false;
            // Brackets are stripped so that an IPv6 literal written in URI form still parses.
            host = host.Trim().Trim('[', ']');
            if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
            if (host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)) return true;
            if (host.Equals("::1", StringComparison.OrdinalIgnoreCase)) return true;

            IPAddress ip;
            if (!IPAddress.TryParse(host, out ip)) return false;

            byte[] b = ip.GetAddressBytes();
            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal) return true;
                if ((b.Length > 0 && (b[0] & 0xFE) == 0xFC)) return true; // fc00::/7
                return false;
            }

            if (b.Length != 4) return false;
            if (b[0] == 10) return true;
            // A second octet from 16 to 31 selects the 172.16/12 block.
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
            if (b[0] == 192 && b[1] == 168) return true;
            if (b[0] == 169 && b[1] == 254) return true;
            return false;
        }

        public static string NormalizeThumbprint(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            // Separators are removed and letters uppercased, so "ab:cd-ef" and "ABCDEF" compare
            // equal. Blank input gives an empty string, which turns off thumbprint pinning.
            return value.Replace(" ", "").Replace(":", "").Replace("-", "").Trim().ToUpperInvariant();
        }
    }

    internal static class PavoRestLogger
    {
        public static string LogPath { get { return Path.Combine(PavoDataPaths.DataDirectory, "pavo-rest.log"); } }
        /// <summary>
        /// Logging is best-effort: any failure, including directory creation, is swallowed so that
        /// it cannot disturb the caller. Each line gets a local timestamp and passes through
        /// PavoRestJson.Redact.
        /// </summary>
        public static void Write(string message)
        {
            try
            {
                PavoDataPaths.EnsureDataDirectory();
                var sb = new StringBuilder();
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                sb.Append(" [PAVO] ");
                sb.Append(PavoRestJson.Redact(message ?? ""));
                File.AppendAllText(LogPath, sb.ToString() + Environment.NewLine, new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
