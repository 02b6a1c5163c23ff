/*
 * Decides whether a cloud HTTP response means authorization was refused, and records that outcome
 * in app settings without removing the stored credentials. A failure is a 401 or 403 status, or a
 * response body that contains either of two fixed markers, matched case-insensitively.
 * TryResetRevokedCloudConnection runs that check, writes the failed state, notifies
 * FirmSuspensionService and appends a log line, while MarkCloudAuthorizationOk clears the state
 * again. The shared state is four settings keys (CloudAuthState and the three CloudAuthLastFailure
 * keys), which IsCloudAuthorizationFailed reads back.
 */
using System;
using System.Globalization;
using System.Net.Http;

namespace BrilaTro.Services
{
    /// <summary>POS↔Bulut: yalnızca HTTP auth durumu.</summary>
    public static class CloudConnectionResetService
    {
        /// <summary>
        /// Value stored under the CloudAuthState key. IsCloudAuthorizationFailed trims the stored
        /// value and compares it to the failure value ignoring case.
        /// </summary>
        public const string AuthStateOk = "Ok";
        public const string AuthStateCloudAuthorizationFailed = "CloudAuthorizationFailed";

        /// <summary>Yalnızca 401/403.</summary>
        public static bool IsAuthRevokedStatus(int statusCode)
        {
            return statusCode == 401 || statusCode == 403;
        }

        /// <summary>
        /// This is a substring search, so a marker anywhere in a larger JSON or text body counts.
        /// Null or whitespace-only text never matches.
        /// </summary>
        public static bool IsStructuredAuthErrorCode(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            return text.IndexOf("TENANT_BLOCKED", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Firma doğrulaması başarısız", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Yalnız yapılandırılmış iptal/firma bloğu (<c>TENANT_BLOCKED</c>, firma doğrulama).</summary>
        public static bool IsAuthRevokedMessage(string text)
        {
            return IsStructuredAuthErrorCode(text);
        }

        /// <summary>
        /// Either signal is enough. A 500 whose body contains TENANT_BLOCKED is a failure, and so
        /// is a 401 with an empty body.
        /// </summary>
        public static bool IsAuthFailure(int statusCode, string responseText)
        {
            return IsAuthRevokedStatus(statusCode) || IsStructuredAuthErrorCode(responseText);
        }

        /// <returns>true = yetki hatası; bağlantı sıfırlanmadı, firma bloke sinyali işlendi.</returns>
        public static bool TryResetRevokedCloudConnection(
            AppSettingsService settings,
            int statusCode,
            string responseText,
            string source)
        {
            // A non-auth response returns false before any settings object is created or written.
            if (!IsAuthFailure(statusCode, responseText)) return false;

            settings = settings ?? new AppSettingsService();
            string firmaId = CloudApiSettings.GetFirmaId(settings) ?? string.Empty;
            string tenantId = CloudApiSettings.GetTenantId(settings) ?? string.Empty;
            // Only the presence of the API key is logged. The firma and tenant IDs go into the log
            // line as they are.
            bool apiKeyPresent = !string.IsNullOrWhiteSpace(CloudApiSettings.GetApiKey(settings));
            bool hadCredentials = apiKeyPresent
                || !string.IsNullOrWhiteSpace(tenantId)
                || !string.IsNullOrWhiteSpace(firmaId);
            // If no API key, tenant or firma ID is configured there is nothing to mark, so an auth
            // failure on an unconfigured install returns false and writes nothing.
            if (!hadCredentials) return false;

            // Settings are written first. Then the suspension service gets the raw body and the
            // status.
            MarkCloudAuthorizationFailed(settings, statusCode, source);
            FirmSuspensionService.NotifySuspendedFromApi(responseText, statusCode);

            CatalogBootstrapFileLog.AppendLine(
                "AUTH FAILED - CREDENTIALS PRESERVED"
                + " Source=" + (source ?? string.Empty)
                + " StatusCode=" + statusCode.ToString(CultureInfo.InvariantCulture)
                + " FirmaId=" + firmaId
                + " TenantId=" + tenantId
                + " ApiKeyPresent=" + (apiKeyPresent ? "true" : "false")
                + " authFailure=true"
                + " credentialsPreserved=true"
                + " Action=CredentialsPreserved");
            return true;
        }

        public static void MarkCloudAuthorizationFailed(AppSettingsService settings, int statusCode, string source)
        {
            settings = settings ?? new AppSettingsService();
            // All four keys are saved in one SaveMany call. The timestamp is round-trip ("o") UTC
            // text.
            settings.SaveMany(
                Pair("CloudAuthState", AuthStateCloudAuthorizationFailed),
                Pair("CloudAuthLastFailureUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)),
                Pair("CloudAuthLastFailureSource", source ?? string.Empty),
                Pair("CloudAuthLastFailureStatus", statusCode.ToString(CultureInfo.InvariantCulture)));
        }

        public static void MarkCloudAuthorizationOk(AppSettingsService settings)
        {
            settings = settings ?? new AppSettingsService();
            // Sets the state back to Ok and blanks the three failure fields, undoing
            // MarkCloudAuthorizationFailed.
            settings.SaveMany(
                Pair("CloudAuthState", AuthStateOk),
                Pair("CloudAuthLastFailureUtc", string.Empty),
                Pair("CloudAuthLastFailureSource", string.Empty),
                Pair("CloudAuthLastFailureStatus", string.Empty));
        }

        public static bool IsCloudAuthorizationFailed(AppSettingsService settings)
        {
            // Unlike the writer methods, this one does not replace a null settings object; null
            // simply reads as not failed.
            if (settings == null) return false;
            // A missing key defaults to Ok, so an install that never recorded a failure counts as
            // authorized.
            string state = (settings.GetValue("CloudAuthState", AuthStateOk) ?? string.Empty).Trim();
            return string.Equals(state, AuthStateCloudAuthorizationFailed, StringComparison.OrdinalIgnoreCase);
        }

        private static System.Collections.Generic.KeyValuePair<string, string> Pair(string key, string value)
        {
            // Null values become empty strings, so SaveMany never receives a null value.
            return new System.Collections.Generic.KeyValuePair<string, string>(key, value ?? string.Empty);
        }
    }
}
