/*
 * Writes HTTP and TLS diagnostics to CatalogBootstrapFileLog around a category request.
 * CloudHttpRequestDiagnostics records process-wide and handler settings before a send, and it
 * records exception chains. CloudTlsProbe runs an unauthenticated GET on the API root, an
 * authenticated GET on the category URL, then a raw SslStream handshake, gathering everything in
 * one StringBuilder that is flushed in a single append. CloudTlsCertificateLog formats certificate
 * subject, issuer, thumbprint and extension text, and flags whether either of two fixed host names
 * appears. Probe failures are caught and written as text rather than thrown.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrilaTro.Services
{
    /// <summary>Kategori / API isteği öncesi proses ve handler ayarları (adb tcpdump yok).</summary>
    internal static class CloudHttpRequestDiagnostics
    {
        /// <summary>HTTP DIAG: istek öncesi proses, istemci ve handler ayarlarını log dosyasına yazar.</summary>
        public static void LogBeforeSend(HttpClient http, HttpRequestMessage request, HttpClientHandler handler)
        {
            // A null handler is allowed here and is logged as "Handler=(null)"; only a missing
            // client or request skips logging.
            if (http == null || request == null) return;

            var sb = new StringBuilder();
            sb.AppendLine("HTTP DIAG (before category/API request)");
            sb.AppendLine($"ProcessArch={(Environment.Is64BitProcess ? "x64" : "x86")}");
            // ServicePointManager values are static, process-wide settings, so they show the
            // global state rather than anything set on this client.
            sb.AppendLine($"Expect100Continue={ServicePointManager.Expect100Continue}");
            sb.AppendLine($"HttpClient.BaseAddress={http.BaseAddress?.ToString() ?? "(null)"}");
            sb.AppendLine($"HttpRequestMessage.RequestUri={request.RequestUri?.ToString() ?? "(null)"}");
            AppendHandlerVerification(handler, sb);
            sb.AppendLine($"ServicePointManager.SecurityProtocol={ServicePointManager.SecurityProtocol}");
            // The whole block goes out in one AppendRaw call so its lines stay together in the
            // log.
            CatalogBootstrapFileLog.AppendRaw(sb.ToString());
        }

        /// <summary>
        /// This is shared with CloudTlsProbe so both logs describe the handler in the same format.
        /// It records only the certificate count, never the client certificates themselves.
        /// </summary>
        internal static void AppendHandlerVerification(HttpClientHandler handler, StringBuilder sb)
        {
            if (handler == null)
            {
                sb.AppendLine("Handler=(null)");
                return;
            }
            sb.AppendLine($"HandlerType={handler.GetType().FullName}");
            sb.AppendLine($"Handler.UseProxy={handler.UseProxy}");
            sb.AppendLine($"Handler.Proxy={(handler.Proxy == null ? "(null)" : handler.Proxy.GetType().FullName)}");
            sb.AppendLine($"Handler.CheckCertificateRevocationList={handler.CheckCertificateRevocationList}");
            sb.AppendLine($"Handler.ClientCertificates.Count={handler.ClientCertificates.Count}");
        }

        public static void LogException(string title, Exception ex)
        {
            if (ex == null) return;
            var sb = new StringBuilder();
            // The timestamp uses local time with milliseconds, matching the probe header format.
            sb.AppendLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} | EXCEPTION {title}");
            CloudTlsProbe.AppendExceptionChain(sb, ex);
            CatalogBootstrapFileLog.AppendRaw(sb.ToString());
        }
    }

    /// <summary>SslStream ile sunucu sertifikasını logcat'e benzer şekilde dosyaya yazar.</summary>
    internal static class CloudTlsProbe
    {
        /// <summary>
        /// The steps run one after another, each awaited before the next, so only one step writes
        /// to the shared StringBuilder at a time. The log is written once, after the SslStream
        /// step.
        /// </summary>
        public static async Task RunPreCategoryProbeAsync(
            HttpClient http,
            HttpClientHandler handler,
            string apiRootUrl,
            string categoryUrl,
            string apiKey,
            string tenantId,
            string firmaId,
            string deviceCode,
            CancellationToken cancellationToken)
        {
            var root = (apiRootUrl ?? string.Empty).TrimEnd('/') + "/";
            var sb = new StringBuilder();
            sb.AppendLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} | TLS PROBE (before category)");
            sb.AppendLine($"ProcessArch={(Environment.Is64BitProcess ? "x64" : "x86")}");
            sb.AppendLine($"Expect100Continue={ServicePointManager.Expect100Continue}");
            CloudHttpRequestDiagnostics.AppendHandlerVerification(handler, sb);

            // Passing null for configure sends the root GET without any auth headers.
            await ProbeHttpGetAsync(http, root, "TLS PROBE root", sb, null, cancellationToken).ConfigureAwait(false);
            // Headers come from the explicit parameters, so this probe never calls
            // PosDeviceIdentity.Ensure or touches settings.
            await ProbeHttpGetAsync(http, categoryUrl, "TLS PROBE categories", sb,
                BuildAuthHeaders(apiKey, tenantId, firmaId, deviceCode),
                cancellationToken).ConfigureAwait(false);

            if (Uri.TryCreate(root, UriKind.Absolute, out var uri))
            {
                // The port is fixed at 443, independent of the root's scheme or port.
                ProbeSslStreamCertificate(uri.Host, 443, sb);
            }

            CatalogBootstrapFileLog.AppendRaw(sb.ToString());
        }

        private static Action<HttpRequestMessage> BuildAuthHeaders(string apiKey, string tenantId, string firmaId, string deviceCode)
        {
            // The lambda captures the four strings, so every invocation applies the same values.
            return req => CloudApiSettings.ApplyAuthHeaders(req, apiKey, tenantId, firmaId, deviceCode);
        }

        private static async Task ProbeHttpGetAsync(
            HttpClient http,
            string url,
            string label,
            StringBuilder sb,
            Action<HttpRequestMessage> configure,
            CancellationToken cancellationToken)
        {
            // The URL line is written before sending, so a failed or hanging request still shows
            // what was attempted.
            sb.AppendLine($"{label} GET {url ?? string.Empty}");
            try
            {
                // Only the status code and reason phrase are kept; the response body is never
                // read, and both objects are disposed on exit.
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                configure?.Invoke(req);
                using var resp = await http.SendAsync(req, cancellationToken).ConfigureAwait(false);
                sb.AppendLine($"{label} status={(int)resp.StatusCode} {resp.ReasonPhrase}");
            }
            catch (Exception x)
            {
                // Any exception, including cancellation from the token, is recorded here and not
                // rethrown, so the next probe step still runs.
                sb.AppendLine($"{label} FAILED");
                AppendExceptionChain(sb, x);
                CloudTlsCertificateLog.AppendFromException(x, sb);
            }
        }

        private static void ProbeSslStreamCertificate(string host, int port, StringBuilder sb)
        {
            sb.AppendLine($"TLS PROBE SslStream host={host} port={port}");
            // These locals are filled by the validation callback and read after the handshake or
            // in the catch block.
            X509Certificate2 seenCert = null;
            SslPolicyErrors seenErrors = SslPolicyErrors.None;
            try
            {
                using var tcp = new System.Net.Sockets.TcpClient();
                // Connect and handshake are synchronous, so this step blocks the calling thread
                // until it finishes or fails.
                tcp.Connect(host, port);
                using var ssl = new System.Net.Security.SslStream(
                    tcp.GetStream(),
                    false,
                    (sender, cert, chain, errors) =>
                    {
                        if (cert != null)
                        {
                            // The certificate is copied into an X509Certificate2; if the copy
                            // throws, nothing is logged from the callback.
                            try { seenCert = new X509Certificate2(cert); } catch { seenCert = null; }
                        }
                        seenErrors = errors;
                        if (seenCert != null)
                        {
                            CloudTlsCertificateLog.AppendCertificateDetails(seenCert, chain, errors, sb, "SslStream callback");
                        }
                        // Returning false on any policy error makes AuthenticateAsClient throw. An
                        // untrusted or mismatched certificate then lands in the catch, which logs
                        // the last-seen certificate with the saved errors.
                        return errors == SslPolicyErrors.None;
                    });

                // This forces TLS 1.2, sends no client certificates and skips revocation checking,
                // matching CheckCertificateRevocationList=false in CloudHttpClientFactory.
                ssl.AuthenticateAsClient(host, null, SslProtocols.Tls12, checkCertificateRevocation: false);
                sb.AppendLine("TLS PROBE SslStream handshake=OK");
                if (seenCert != null)
                {
                    // On success the certificate is logged a second time, labelled "negotiated",
                    // with no chain and no errors.
                    CloudTlsCertificateLog.AppendCertificateDetails(seenCert, null, SslPolicyErrors.None, sb, "SslStream negotiated");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("TLS PROBE SslStream FAILED");
                AppendExceptionChain(sb, ex);
                if (seenCert != null)
                {
                    CloudTlsCertificateLog.AppendCertificateDetails(seenCert, null, seenErrors, sb, "SslStream last-seen");
                }
                CloudTlsCertificateLog.AppendFromException(ex, sb);
            }
        }

        /// <summary>
        /// The walk follows only InnerException. Depth 0 is the outermost exception, and for an
        /// AggregateException only its first inner exception is followed.
        /// </summary>
        internal static void AppendExceptionChain(StringBuilder sb, Exception ex)
        {
            var depth = 0;
            var current = ex;
            while (current != null)
            {
                sb.AppendLine($"[{depth}] {current.GetType().FullName}: {current.Message}");
                // The X8 format prints the 32-bit value as eight hex digits, so an HResult of -1
                // appears as 0xFFFFFFFF.
                sb.AppendLine($"[{depth}] HResult=0x{current.HResult:X8}");
                // Exception.ToString includes the stack trace and inner exceptions, so deeper
                // levels repeat text already shown here.
                sb.AppendLine($"[{depth}] ToString={current}");
                if (current is WebException web)
                {
                    sb.AppendLine($"[{depth}] WebException.Status={web.Status}");
                }
                if (current is System.ComponentModel.Win32Exception win)
                {
                    sb.AppendLine($"[{depth}] Win32Error={win.NativeErrorCode}");
                }
                current = current.InnerException;
                depth++;
            }

            try
            {
                // This reads the calling thread's last Win32 error, writes it only when it is
                // non-zero, and ignores any failure to read it.
                var last = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                if (last != 0)
                {
                    sb.AppendLine($"Marshal.GetLastWin32Error={last}");
                }
            }
            catch
            {
            }
        }
    }

    internal static class CloudTlsCertificateLog
    {
        /// <summary>
        /// No certificate is pulled from the exception; the note only points the reader to the
        /// SslStream section.
        /// </summary>
        public static void AppendFromException(Exception ex, StringBuilder sb)
        {
            if (ex == null) return;
            CloudTlsProbe.AppendExceptionChain(sb, ex);
            sb.AppendLine("CERT note=see SslStream probe for server certificate Subject/SAN if TLS failed.");
        }

        public static void AppendCertificateDetails(X509Certificate2 cert, X509Chain chain, SslPolicyErrors errors, StringBuilder sb, string label)
        {
            // The policy errors are written even when the certificate is null.
            sb.AppendLine($"CERT {label} SslPolicyErrors={errors}");
            if (cert == null)
            {
                sb.AppendLine($"CERT {label} (null)");
                return;
            }

            sb.AppendLine($"CERT {label} Subject={cert.Subject}");
            sb.AppendLine($"CERT {label} Issuer={cert.Issuer}");
            sb.AppendLine($"CERT {label} Thumbprint={cert.Thumbprint}");
            var san = TryGetSubjectAlternativeNames(cert);
            sb.AppendLine($"CERT {label} SAN={(string.IsNullOrEmpty(san) ? "(none parsed)" : san)}");
            // Both checks are case-insensitive substring searches on the subject and the extension
            // text; an empty SAN string leaves only the subject test.
            var subjectLegacy = cert.Subject.IndexOf("wph1.trdns.com", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                (!string.IsNullOrEmpty(san) && san.IndexOf("wph1.trdns.com", StringComparison.OrdinalIgnoreCase) >= 0);
            var subjectApi = cert.Subject.IndexOf("api.tillcloud.example", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             (!string.IsNullOrEmpty(san) && san.IndexOf("api.tillcloud.example", StringComparison.OrdinalIgnoreCase) >= 0);
            sb.AppendLine($"CERT {label} matches CN=wph1.trdns.com => {(subjectLegacy ? "YES" : "NO")}");
            sb.AppendLine($"CERT {label} matches CN=api.tillcloud.example => {(subjectApi ? "YES" : "NO")}");
        }

        /// <summary>
        /// Returns the formatted text of the first extension whose OID equals the constant,
        /// flattened onto one line by replacing CR and LF with spaces. Any exception or no match
        /// yields an empty string, which the caller logs as "(none parsed)".
        /// </summary>
        private static string TryGetSubjectAlternativeNames(X509Certificate2 cert)
        {
            if (cert == null) return string.Empty;
            try
            {
                var en = cert.Extensions.GetEnumerator();
                while (en.MoveNext())
                {
                    var ext = en.Current;
                    if (ext.Oid != null && ext.Oid.Value == "2.5.29.17")
                    {
                        return new AsnEncodedData(ext.Oid, ext.RawData).Format(true).Replace("\r", " ").Replace("\n", " ").Trim();
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }
    }
}
