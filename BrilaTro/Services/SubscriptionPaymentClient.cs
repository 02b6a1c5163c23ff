/*
 * Calls three cloud endpoints for subscription renewal: it fetches a price quote, starts a payment
 * session that returns an iframe URL and a merchant reference, and polls the status of that
 * reference. Each public method goes through SendAsync, which builds the URL from the configured
 * cloud base URL, applies auth headers and retries timeouts and connection errors. SendAsync
 * reports every outcome as a RawResult instead of throwing. The body is then parsed leniently into
 * a private DTO and copied into a result model, where Success needs both a 2xx status and the
 * body's own success flag. Error text comes from the body's message first, then the transport
 * error, then a fixed fallback carrying the HTTP code.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace BrilaTro.Services
{
    internal static class SubscriptionPaymentClient
    {
        /// <summary>
        /// Per-attempt budget shared by the quote and status GETs. There is no pause between
        /// attempts, so a quote call with 4 attempts of 4 s each spends at most about 16 s waiting
        /// on the network.
        /// </summary>
        private static readonly TimeSpan QuoteAttemptTimeout = TimeSpan.FromSeconds(4);
        private static readonly TimeSpan SessionAttemptTimeout = TimeSpan.FromSeconds(8);

        /// <summary>
        /// Success is true only for a 2xx status whose body parses and sets success. When the body
        /// is missing or malformed, PaymentReady is false and Amount is 0.
        /// </summary>
        public static async Task<SubscriptionQuoteResult> GetQuoteAsync(
            AppSettingsService settings,
            CancellationToken cancellationToken = default)
        {
            var raw = await SendAsync(
                settings,
                HttpMethod.Get,
                "/api/pos-sync/subscription-payment/quote",
                body: null,
                attemptTimeout: QuoteAttemptTimeout,
                maxAttempts: 4,
                cancellationToken).ConfigureAwait(false);

            // Deserialize returns null for an empty or malformed body, so every field read below
            // is null-guarded. A non-2xx body that still parses supplies its own message.
            var dto = Deserialize<QuoteDto>(raw.Body);
            var result = new SubscriptionQuoteResult
            {
                HttpStatus = raw.Status,
                Success = raw.Ok && dto != null && dto.Success,
                Message = FirstMessage(dto?.Message, raw.Error),
                FormattedPrice = dto?.FormattedPrice,
                Amount = dto?.Amount ?? 0,
                PaymentReady = dto != null && dto.PaymentReady,
                LicenseEndDate = dto?.LicenseEndDate,
                PackageName = dto?.PackageName,
                FirmaAdi = dto?.FirmaAdi
            };

            // Fallback text is used only when neither the body nor SendAsync gave a message. For
            // example, a 500 with an empty body becomes the fixed text plus " (HTTP 500)".
            if (!result.Success && string.IsNullOrWhiteSpace(result.Message))
                result.Message = FormatHttpError(raw.Status, "Abonelik bilgisi alınamadı.");

            return result;
        }

        /// <summary>
        /// Posts an empty JSON object with fewer attempts (3) but a longer per-attempt budget (8 s)
        /// than the quote.
        /// </summary>
        public static async Task<SubscriptionSessionResult> CreateSessionAsync(
            AppSettingsService settings,
            CancellationToken cancellationToken = default)
        {
            var raw = await SendAsync(
                settings,
                HttpMethod.Post,
                "/api/pos-sync/subscription-payment/create-session",
                body: "{}",
                attemptTimeout: SessionAttemptTimeout,
                maxAttempts: 3,
                cancellationToken).ConfigureAwait(false);

            var dto = Deserialize<SessionDto>(raw.Body);
            var result = new SubscriptionSessionResult
            {
                HttpStatus = raw.Status,
                Success = raw.Ok && dto != null && dto.Success
                    && !string.IsNullOrWhiteSpace(dto.IframeUrl),
                Message = FirstMessage(dto?.Message, raw.Error),
                MerchantOid = dto?.MerchantOid,
                IframeUrl = dto?.IframeUrl,
                FormattedPrice = dto?.FormattedPrice,
                PackageName = dto?.PackageName,
                IsTestMode = dto != null && dto.IsTestMode
            };

            if (!result.Success && string.IsNullOrWhiteSpace(result.Message))
                result.Message = FormatHttpError(raw.Status, "PayTR ödeme oturumu başlatılamadı.");

            return result;
        }

        /// <summary>
        /// A blank reference returns at once without any network call: Status is "pending" and
        /// HttpStatus stays 0.
        /// </summary>
        public static async Task<SubscriptionStatusResult> CheckStatusAsync(
            AppSettingsService settings,
            string? merchantOid,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(merchantOid))
            {
                return new SubscriptionStatusResult
                {
                    Success = false,
                    Status = "pending",
                    Message = "Ödeme referansı yok."
                };
            }

            // The reference is trimmed and escaped as one path segment, so a '/' or a space in it
            // becomes %2F or %20 and cannot change the route.
            var path = "/api/pos-sync/subscription-payment/check-status/"
                     + Uri.EscapeDataString(merchantOid.Trim());

            var raw = await SendAsync(
                settings,
                HttpMethod.Get,
                path,
                body: null,
                attemptTimeout: QuoteAttemptTimeout,
                maxAttempts: 3,
                cancellationToken).ConfigureAwait(false);

            var dto = Deserialize<StatusDto>(raw.Body);
            // Status defaults to "pending" when no body parsed, so a poller sees pending on
            // transport failure rather than a final state. FailedReason takes the transport error
            // only when there is no DTO. Unlike the other two methods, Message is never filled
            // here.
            var result = new SubscriptionStatusResult
            {
                HttpStatus = raw.Status,
                Success = raw.Ok && dto != null && dto.Success,
                Status = dto != null && !string.IsNullOrWhiteSpace(dto.Status) ? dto.Status : "pending",
                Applied = dto != null && dto.Applied,
                TestMode = dto != null && dto.TestMode,
                FailedReason = dto != null ? dto.FailedReason : raw.Error,
                FormattedPrice = dto?.FormattedPrice,
                NewValidUntilUtc = dto?.NewValidUntilUtc
            };

            return result;
        }

        /// <summary>
        /// Single place for HTTP I/O. It never throws to callers: a status of 0 means no HTTP
        /// response was received. Only exceptions are retried, not HTTP error statuses.
        /// </summary>
        private static async Task<RawResult> SendAsync(
            AppSettingsService settings,
            HttpMethod method,
            string path,
            string? body,
            TimeSpan attemptTimeout,
            int maxAttempts,
            CancellationToken cancellationToken)
        {
            // With no settings or no valid base URL, it returns without sending anything, and
            // callers still build a failed result from this.
            if (settings == null || !CloudApiSettings.HasValidCloudBaseUrl(settings))
                return new RawResult { Status = 0, Error = "Bulut API adresi eksik." };

            // Trimming the trailing slash stops a base URL ending in '/' from joining a path
            // starting with '/' into '//'.
            var baseUrl = CloudApiSettings.GetCloudBaseUrl(settings).TrimEnd('/');
            var url = baseUrl + path;

            RawResult? last = null;
            // A maxAttempts of zero or less still makes one attempt.
            var attempts = maxAttempts < 1 ? 1 : maxAttempts;

            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                // Caller cancellation is checked before each attempt and turned into a status-0
                // result rather than an exception.
                if (cancellationToken.IsCancellationRequested)
                    return new RawResult { Status = 0, Error = "İstek iptal edildi." };

                try
                {
                    // The linked source fires on caller cancellation or on the per-attempt
                    // timeout. The exception filter below tells the two apart by checking the
                    // caller's token.
                    using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    attemptCts.CancelAfter(attemptTimeout);

                    // A fresh client is created for each attempt with a timeout one second longer
                    // than the attempt token, so the CancelAfter token is meant to fire first.
                    using var http = CloudHttpClientFactory.Create(attemptTimeout + TimeSpan.FromSeconds(1));
                    using var req = new HttpRequestMessage(method, url);
                    CloudApiSettings.ApplyAuthHeaders(req, settings);
                    if (body != null)
                        req.Content = new StringContent(body, Encoding.UTF8, "application/json");

                    // Any HTTP response, including 4xx and 5xx, returns at once below. Only the
                    // exceptions caught further down lead to another attempt.
                    using var response = await http.SendAsync(req, attemptCts.Token).ConfigureAwait(false);
                    var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    // Error is filled only for non-success statuses, from the body's message
                    // field, and may still be null.
                    return new RawResult
                    {
                        Status = (int)response.StatusCode,
                        Ok = response.IsSuccessStatusCode,
                        Body = raw,
                        Error = response.IsSuccessStatusCode ? null : ExtractMessage(raw)
                    };
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Only a per-attempt timeout reaches here, because the caller's token is not
                    // cancelled. The error is kept and the loop tries again.
                    last = new RawResult { Status = 0, Error = "API yanıt vermedi (zaman aşımı)." };
                }
                catch (HttpRequestException)
                {
                    // Connection failures are also kept and retried.
                    last = new RawResult { Status = 0, Error = "API sunucusuna ulaşılamıyor." };
                }
                catch (Exception ex)
                {
                    // Any other exception ends the loop at once. This includes an
                    // OperationCanceledException raised after the caller cancelled mid-request,
                    // which the filter above rejects.
                    return new RawResult { Status = 0, Error = "Sunucu bağlantı hatası: " + ex.Message };
                }
            }

            // After the final attempt, this returns the error kept from that attempt.
            return last ?? new RawResult { Status = 0, Error = "API yanıt vermedi (zaman aşımı)." };
        }

        /// <summary>
        /// Any parse exception is swallowed and yields null. A JSON literal null also yields null.
        /// </summary>
        private static T? Deserialize<T>(string? json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds error text for non-2xx responses. It returns null when the body has no non-blank
        /// message, so FirstMessage or FormatHttpError decide instead.
        /// </summary>
        private static string? ExtractMessage(string? json)
        {
            var err = Deserialize<ErrorDto>(json);
            if (err != null && !string.IsNullOrWhiteSpace(err.Message))
                return err.Message.Trim();
            return null;
        }

        /// <summary>
        /// Returns the first non-blank argument, trimmed, or null when both are blank.
        /// </summary>
        private static string? FirstMessage(string? a, string? b)
        {
            if (!string.IsNullOrWhiteSpace(a)) return a.Trim();
            if (!string.IsNullOrWhiteSpace(b)) return b.Trim();
            return null;
        }

        /// <summary>
        /// For example, (404, text) gives text + " (HTTP 404)", while a status of 0 or less returns
        /// the text unchanged.
        /// </summary>
        private static string FormatHttpError(int status, string fallback)
        {
            if (status <= 0) return fallback;
            return fallback + " (HTTP " + status.ToString(CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// Transport-level outcome shared by the three public methods. Ok mirrors a 2xx status and
        /// is false whenever Status is 0.
        /// </summary>
        private sealed class RawResult
        {
            public int Status { get; set; }
            public bool Ok { get; set; }
            public string? Body { get; set; }
            public string? Error { get; set; }
        }

        /// <summary>
        /// Error body shape used only by ExtractMessage. It accepts both "message" and "Message"
        /// keys.
        /// </summary>
        private sealed class ErrorDto
        {
            [JsonProperty("message")]
            public string? Message { get; set; }

            /// <summary>
            /// This setter-only private property catches a Pascal-case key. It copies the value
            /// only while Message is still blank, so a non-blank camel-case value read earlier is
            /// kept.
            /// </summary>
            [JsonProperty("Message")]
            private string? MessagePascal
            {
                set { if (string.IsNullOrWhiteSpace(Message)) Message = value; }
            }
        }

        /// <summary>
        /// Quote body. Fields absent from the JSON keep their defaults: false, 0 or null.
        /// </summary>
        private sealed class QuoteDto
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("message")]
            public string? Message { get; set; }

            [JsonProperty("formattedPrice")]
            public string? FormattedPrice { get; set; }

            [JsonProperty("amount")]
            public decimal Amount { get; set; }

            [JsonProperty("paymentReady")]
            public bool PaymentReady { get; set; }

            [JsonProperty("licenseEndDate")]
            public DateTime? LicenseEndDate { get; set; }

            [JsonProperty("packageName")]
            public string? PackageName { get; set; }

            [JsonProperty("firmaAdi")]
            public string? FirmaAdi { get; set; }
        }

        /// <summary>
        /// Session body. MerchantOid is the reference that CheckStatusAsync later polls.
        /// </summary>
        private sealed class SessionDto
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("message")]
            public string? Message { get; set; }

            [JsonProperty("merchantOid")]
            public string? MerchantOid { get; set; }

            [JsonProperty("iframeUrl")]
            public string? IframeUrl { get; set; }

            [JsonProperty("formattedPrice")]
            public string? FormattedPrice { get; set; }

            [JsonProperty("packageName")]
            public string? PackageName { get; set; }

            [JsonProperty("isTestMode")]
            public bool IsTestMode { get; set; }
        }

        /// <summary>
        /// Status body. Status text and Applied together feed the payment confirmation checks in
        /// WorkPermitLockPresenter.
        /// </summary>
        private sealed class StatusDto
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("status")]
            public string? Status { get; set; }

            [JsonProperty("applied")]
            public bool Applied { get; set; }

            [JsonProperty("testMode")]
            public bool TestMode { get; set; }

            [JsonProperty("failedReason")]
            public string? FailedReason { get; set; }

            [JsonProperty("formattedPrice")]
            public string? FormattedPrice { get; set; }

            [JsonProperty("newValidUntilUtc")]
            public DateTime? NewValidUntilUtc { get; set; }
        }
    }
}
