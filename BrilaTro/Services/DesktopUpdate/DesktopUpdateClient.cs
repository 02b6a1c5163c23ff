/*
 * Checks a cloud endpoint for a newer desktop release and downloads its package, with helpers for
 * hashing, version comparison, URL vetting and log-safe formatting. CheckAsync builds the check
 * URL from settings and sends an authenticated GET under an 8-second bound. It maps 403, 404,
 * unparsable bodies and any exception to failure results tagged with a FailureReason. Otherwise it
 * returns the server's model, but clears UpdateAvailable when the offered version is not newer or
 * the download host differs from the cloud host. DownloadAsync re-vets the URL, streams the
 * package to disk and returns null or a user-facing message. Log lines go through
 * DesktopUpdateLog, and URLs, bodies and auth are reduced to summaries first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BrilaTro.UpdateShared;

namespace BrilaTro.Services.DesktopUpdate
{
    /// <summary>
    /// Holds both the server's deserialized check response and locally built failure results.
    /// FailureReason values set here are "no-cloud-settings", "forbidden", "http-404", "bad-json",
    /// "unsafe-url" and "network".
    /// </summary>
    public sealed class DesktopUpdateCheckResult
    {
        public bool Success { get; set; }
        public bool UpdateAvailable { get; set; }
        public string Version { get; set; }
        public bool Mandatory { get; set; }
        public string ReleaseNotes { get; set; }
        public string PackageFileName { get; set; }
        public long? PackageSize { get; set; }
        public string Sha256 { get; set; }
        public string DownloadUrl { get; set; }
        public string ReleaseId { get; set; }
        public List<string> PreserveClientFiles { get; set; }
        public string ManifestJson { get; set; }
        public string ErrorCode { get; set; }
        public string Message { get; set; }
        public string FailureReason { get; set; }
    }

    /// <summary>Diagnostic-only logging for the desktop update path (no secrets, headers or full bodies).</summary>
    internal static class DesktopUpdateLog
    {
        /// <summary>
        /// Builds a single line of the event name, joined to the detail by " | " only when the
        /// detail is not blank, and appends it to the update log file.
        /// </summary>
        public static void Write(string eventName, string detail)
        {
            string line = eventName;
            if (!string.IsNullOrWhiteSpace(detail))
                line += " | " + detail;
            LocalAppDataBootstrap.TryAppendLog(UpdatePaths.LogFileName, line);
        }
    }

    public sealed class DesktopUpdateClient
    {
        /// <summary>Bounded wait for the startup check. Network failure never blocks the user.</summary>
        public static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(8);
        /// <summary>
        /// Passed to the HttpClient for the whole download. Unlike the check, the download has no
        /// linked CancelAfter, so only this timeout and the caller's token stop it.
        /// </summary>
        public static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(15);

        private readonly AppSettingsService _settings;

        public DesktopUpdateClient(AppSettingsService settings)
        {
            // A null settings argument falls back to a fresh AppSettingsService, so later calls
            // never dereference null.
            _settings = settings ?? new AppSettingsService();
        }

        public async Task<DesktopUpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
        {
            DesktopUpdateLog.Write("UPDATE_CHECK_START", "version=" + AppVersionInfo.Canonical);

            // Without the minimum cloud settings the check reports Success with no update, so a
            // device that has no cloud configuration is not treated as failing.
            if (!PosBootstrapGuard.HasMinimumCloudCatalogSettings(_settings))
                return new DesktopUpdateCheckResult { Success = true, UpdateAvailable = false, FailureReason = "no-cloud-settings" };

            string current = AppVersionInfo.Canonical;
            string baseUrl = CloudApiSettings.GetCloudBaseUrl(_settings);
            // The current version is URL-escaped so that characters in the version string cannot
            // break the query.
            string url = CloudApiUrlNormalizer.ToRequestRoot(baseUrl)
                         + "/api/desktop-update/check?currentVersion=" + Uri.EscapeDataString(current);

            DesktopUpdateLog.Write("UPDATE_CHECK_START",
                "currentVersion=" + current + " url=" + SafeUrlForLog(url) + " " + DescribeAuthPresence(_settings));

            try
            {
                // The linked source cancels on whichever comes first, the caller's token or the
                // 8-second CheckTimeout. Example: if the caller never cancels and the server
                // stalls, SendAsync is cancelled at 8 s, the catch below runs and "network" is
                // returned.
                using (CancellationTokenSource bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    bounded.CancelAfter(CheckTimeout);
                    using (HttpClient http = CloudHttpClientFactory.Create(CheckTimeout))
                    using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        CloudApiSettings.ApplyAuthHeaders(req, _settings);
                        using (HttpResponseMessage resp = await http.SendAsync(req, bounded.Token).ConfigureAwait(false))
                        {
                            // The whole body is read before any status is checked, so even 403,
                            // 404 and other error responses can be classified and sized for the
                            // log.
                            string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            int statusCode = (int)resp.StatusCode;
                            string contentType = resp.Content != null && resp.Content.Headers.ContentType != null
                                ? resp.Content.Headers.ContentType.MediaType
                                : "";
                            string bodyKind = ClassifyBody(body);
                            DesktopUpdateLog.Write("UPDATE_CHECK_START",
                                "http=" + statusCode + " contentType=" + contentType + " kind=" + bodyKind
                                + " bytes=" + (body == null ? 0 : body.Length) + " url=" + SafeUrlForLog(url));

                            // Only 403 and 404 are handled ahead of parsing. Other non-2xx
                            // statuses, such as 500, fall through, so a JSON error body is
                            // returned as the server's own result.
                            if (statusCode == 403)
                            {
                                DesktopUpdateLog.Write("UPDATE_CHECK_FAILED", "TENANT_BLOCKED http=403");
                                return new DesktopUpdateCheckResult { Success = false, FailureReason = "forbidden" };
                            }
                            if (statusCode == 404)
                            {
                                DesktopUpdateLog.Write("UPDATE_CHECK_FAILED",
                                    "http=404 route-missing-or-not-found kind=" + bodyKind
                                    + " bytes=" + (body == null ? 0 : body.Length));
                                return new DesktopUpdateCheckResult { Success = false, FailureReason = "http-404" };
                            }

                            DesktopUpdateCheckResult model;
                            // A body that fails to deserialize, or deserializes to null (for
                            // example an HTML error page), becomes a "bad-json" failure.
                            if (!CloudApiJson.TryDeserialize(body, out model) || model == null)
                            {
                                DesktopUpdateLog.Write("UPDATE_CHECK_FAILED",
                                    "bad-json http=" + statusCode + " kind=" + bodyKind + " " + SafeBodyHint(body));
                                return new DesktopUpdateCheckResult { Success = false, FailureReason = "bad-json" };
                            }

                            DesktopUpdateLog.Write("UPDATE_CHECK_START",
                                "parsed success=" + model.Success + " updateAvailable=" + model.UpdateAvailable
                                + " serverVersion=" + model.Version + " mandatory=" + model.Mandatory
                                + " releaseId=" + model.ReleaseId + " errorCode=" + model.ErrorCode);

                            if (!model.Success)
                            {
                                DesktopUpdateLog.Write("UPDATE_CHECK_FAILED",
                                    "success=false http=" + statusCode + " errorCode=" + model.ErrorCode);
                                return model;
                            }
                            if (!model.UpdateAvailable)
                            {
                                DesktopUpdateLog.Write("UPDATE_CHECK_NO_UPDATE",
                                    "http=" + statusCode + " currentVersion=" + current);
                                return model;
                            }

                            // The server's flag is not taken on trust. If the offered version is
                            // not strictly newer by AppVersionInfo.Compare, UpdateAvailable is
                            // cleared, so an equal or older version returns no update.
                            if (!ShouldInstall(current, model.Version))
                            {
                                DesktopUpdateLog.Write("UPDATE_AVAILABLE",
                                    "skipped not-newer server=" + model.Version);
                                model.UpdateAvailable = false;
                                return model;
                            }

                            // The server's URL is vetted against the configured cloud host. A
                            // failure keeps Success true but clears UpdateAvailable and sets
                            // "unsafe-url".
                            if (!IsDownloadUrlSafe(model.DownloadUrl, baseUrl))
                            {
                                DesktopUpdateLog.Write("UPDATE_AVAILABLE", "unsafe-download-url");
                                model.UpdateAvailable = false;
                                model.FailureReason = "unsafe-url";
                                return model;
                            }

                            DesktopUpdateLog.Write("UPDATE_AVAILABLE",
                                "version=" + model.Version
                                + " mandatory=" + model.Mandatory + " downloadUrl=" + SafeUrlForLog(model.DownloadUrl));
                            return model;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation from the bounded token, is turned into a
                // "network" failure result rather than thrown to the caller.
                DesktopUpdateLog.Write("UPDATE_CHECK_START", "error " + ex.GetType().Name);
                return new DesktopUpdateCheckResult { Success = false, FailureReason = "network" };
            }
        }

        /// <summary>
        /// Returns null on success and a user-facing message on any failure. The Sha256 from the
        /// release is not checked here; ComputeSha256Hex and HashesMatch below do that separately.
        /// </summary>
        public async Task<string> DownloadAsync(DesktopUpdateCheckResult release, string destZipPath,
            IProgress<long> progress, CancellationToken cancellationToken)
        {
            if (release == null || string.IsNullOrWhiteSpace(release.DownloadUrl))
                return "İndirme adresi yok.";
            // The URL is vetted again against the current settings, so a result object that did
            // not come through CheckAsync still cannot direct the download to another host.
            if (!IsDownloadUrlSafe(release.DownloadUrl, CloudApiSettings.GetCloudBaseUrl(_settings)))
                return "İndirme adresi güvenli değil.";

            DesktopUpdateLog.Write("UPDATE_DOWNLOAD_START",
                "version=" + release.Version + " url=" + SafeUrlForLog(release.DownloadUrl) + " " + DescribeAuthPresence(_settings));

            // GetDirectoryName returns null for a root path, and the downloads directory is used
            // then. This line sits outside the try, so a failure here reaches the caller as an
            // exception.
            Directory.CreateDirectory(Path.GetDirectoryName(destZipPath) ?? UpdatePaths.DownloadsDirectory);
            try
            {
                using (HttpClient http = CloudHttpClientFactory.Create(DownloadTimeout))
                using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, release.DownloadUrl))
                {
                    CloudApiSettings.ApplyAuthHeaders(req, _settings);
                    // ResponseHeadersRead lets the status be inspected and the body streamed to
                    // disk instead of being buffered whole in memory.
                    using (HttpResponseMessage resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                    {
                        if (!resp.IsSuccessStatusCode)
                        {
                            string errBody = "";
                            // Reading the error body is best effort; if it throws, the body stays
                            // empty and the log records kind=empty.
                            try { errBody = await resp.Content.ReadAsStringAsync().ConfigureAwait(false); } catch { }
                            DesktopUpdateLog.Write("UPDATE_DOWNLOAD_FAILED",
                                "http=" + (int)resp.StatusCode + " kind=" + ClassifyBody(errBody) + " " + SafeBodyHint(errBody)
                                + " url=" + SafeUrlForLog(release.DownloadUrl));
                            return "Güncelleme paketi indirilemedi.";
                        }

                        using (Stream src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (FileStream dest = new FileStream(destZipPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            // Copies in 81,920-byte chunks. Progress receives the running byte
                            // total, not a percentage; for example, after two full chunks it
                            // receives 163840.
                            byte[] buffer = new byte[81920];
                            long total = 0;
                            int read;
                            while ((read = await src.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                            {
                                await dest.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                                total += read;
                                if (progress != null)
                                    progress.Report(total);
                            }
                        }
                    }
                }

                DesktopUpdateLog.Write("UPDATE_DOWNLOAD_COMPLETE", "bytes-ok");
                return null;
            }
            catch (Exception ex)
            {
                DesktopUpdateLog.Write("UPDATE_DOWNLOAD_START", "error " + ex.GetType().Name);
                // A partially written package is deleted after an exception so that a truncated
                // file is not left at destZipPath. Failure to delete is ignored.
                try { if (File.Exists(destZipPath)) File.Delete(destZipPath); } catch { }
                return "Güncelleme paketi indirilemedi.";
            }
        }

        /// <summary>
        /// Hashes the file as a stream and renders each byte as two lowercase hex digits, giving 64
        /// characters for SHA-256.
        /// </summary>
        public static string ComputeSha256Hex(string filePath)
        {
            using (FileStream fs = File.OpenRead(filePath))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                    sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        public static bool HashesMatch(string actual, string expected)
        {
            // A blank value on either side never counts as a match, so a missing expected hash
            // fails.
            if (string.IsNullOrWhiteSpace(actual) || string.IsNullOrWhiteSpace(expected))
                return false;
            // Both values are trimmed and compared case-insensitively, so an uppercase published
            // hash still matches the lowercase output of ComputeSha256Hex.
            return string.Equals(actual.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public static bool ShouldInstall(string currentVersion, string serverVersion)
        {
            return AppVersionInfo.Compare(serverVersion, currentVersion) > 0;
        }

        public static bool IsDownloadUrlSafe(string downloadUrl, string cloudBaseUrl)
        {
            if (string.IsNullOrWhiteSpace(downloadUrl))
                return false;
            Uri u;
            if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out u))
                return false;
            // HTTPS required; HTTP permitted only for loopback.
            bool isLoopback = u.IsLoopback;
            // Example: an https URL on any host passes this step, an http URL passes only if its
            // host is loopback, and any other scheme is rejected.
            if (!(u.Scheme == Uri.UriSchemeHttps || (u.Scheme == Uri.UriSchemeHttp && isLoopback)))
                return false;
            Uri baseUri;
            if (!Uri.TryCreate(CloudApiUrlNormalizer.ToRequestRoot(cloudBaseUrl), UriKind.Absolute, out baseUri))
                return false;
            // Only the hosts are compared, case-insensitively. The port, the path and the base
            // URL's own scheme play no part in the decision.
            return string.Equals(u.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>URL without fragment, for logs.</summary>
        internal static string SafeUrlForLog(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u))
                return "(invalid-url)";
            // Keeps the scheme, authority, path and query and drops any fragment. An unparsable
            // URL is logged as a fixed placeholder instead of raw text.
            return u.GetLeftPart(UriPartial.Path) + (string.IsNullOrEmpty(u.Query) ? "" : u.Query);
        }

        internal static string ClassifyBody(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
                return "empty";
            // Leading whitespace is ignored, so a body starting with a newline and then "{" is
            // still classified as json. Only the first character decides the kind.
            string trimmed = body.TrimStart();
            if (trimmed.StartsWith("<", StringComparison.Ordinal))
                return "html";
            if (trimmed.StartsWith("{", StringComparison.Ordinal) || trimmed.StartsWith("[", StringComparison.Ordinal))
                return "json";
            return "other";
        }

        /// <summary>First 80 chars, no secrets. HTML bodies are summarised, never dumped.</summary>
        internal static string SafeBodyHint(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
                return "hint=empty";
            string trimmed = body.Trim();
            if (trimmed.StartsWith("<", StringComparison.Ordinal))
                return "hint=html";
            // Example: a 200-character JSON body is cut to its first 80 characters, line breaks
            // become spaces, and the result is logged as "hint=" plus that text, unless the
            // redaction check below matches.
            int len = Math.Min(80, trimmed.Length);
            string hint = trimmed.Substring(0, len).Replace('\r', ' ').Replace('\n', ' ');
            // Redact anything that looks like a secret/header leak.
            if (hint.IndexOf("apiKey", StringComparison.OrdinalIgnoreCase) >= 0
                || hint.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0
                || hint.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0)
                return "hint=redacted";
            return "hint=" + hint;
        }

        internal static string DescribeAuthPresence(AppSettingsService settings)
        {
            // Logs only whether each credential is non-blank, never its value.
            return "ApiKeyPresent=" + Present(CloudApiSettings.GetApiKey(settings))
                   + " TenantIdPresent=" + Present(CloudApiSettings.GetTenantId(settings))
                   + " FirmaIdPresent=" + Present(CloudApiSettings.GetFirmaId(settings))
                   + " DeviceCodePresent=" + Present(CloudApiSettings.GetDeviceCode(settings));
        }

        private static string Present(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "false" : "true";
        }
    }
}
