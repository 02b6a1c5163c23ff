/*
 * Supplies the fixed texts for an expired-license lock and makes small decisions around it. It
 * decides whether a locked evaluation opens the renewal screen, picks which license end date to
 * show and formats it in Turkey time, and judges whether a payment status counts as confirmed
 * success or failure. It keeps no state. When the failure reason alone does not decide,
 * ShouldOpenRenewalScreen falls back on WorkPermitOnlineInterpreter's phrase matching.
 */
using System;
using System.Globalization;

namespace BrilaTro.Services
{
    /// <summary>
    /// Kilit durumunda kullanıcıya gösterilecek başlık/metin (teknik iç kod yok).
    /// </summary>
    internal static class WorkPermitLockPresenter
    {
        public const string ExpiredTitle = "PelvaZa POS – Lisans Süresi Doldu";
        public const string ExpiredBody =
            "Lisansınızın süresi dolmuştur. Uygulamayı kullanmaya devam etmek için lisansınızı yenileyiniz.";
        public const string PayButtonText = "PayTR ile Güvenli Ödeme Yap";

        public static bool ShowsRenewalPayment(WorkPermitFailureReason reason)
        {
            return reason == WorkPermitFailureReason.LicenseExpired;
        }

        /// <summary>
        /// The order matters. A suspended firm never opens renewal, even if its message mentions
        /// expiry, and network reasons never do. Any other locked reason is decided by the message
        /// text; for example, ExpiredBody lowercased contains a phrase IsExpiredMessage looks for,
        /// so it returns true.
        /// </summary>
        public static bool ShouldOpenRenewalScreen(WorkPermitEvaluation eval)
        {
            if (eval == null || eval.Kind != WorkPermitKind.Locked)
                return false;

            if (eval.Reason == WorkPermitFailureReason.FirmSuspended)
                return false;

            if (eval.Reason == WorkPermitFailureReason.LicenseExpired)
                return true;

            if (eval.Reason == WorkPermitFailureReason.NoInternet
                || eval.Reason == WorkPermitFailureReason.ApiUnreachable)
                return false;

            return WorkPermitOnlineInterpreter.IsExpiredMessage(eval.Message);
        }

        public static DateTime? ResolveLicenseEndUtc(WorkPermitEvaluation? eval)
        {
            if (eval == null) return null;
            // Dates before year 2000, such as DateTime.MinValue, count as unset. The evaluation's
            // own date is preferred over the grant's.
            if (eval.LicenseValidUntilUtc.HasValue && eval.LicenseValidUntilUtc.Value.Year >= 2000)
                return AsUtc(eval.LicenseValidUntilUtc.Value);
            if (eval.Grant != null && eval.Grant.ValidUntilUtc.Year >= 2000)
                return AsUtc(eval.Grant.ValidUntilUtc);
            return null;
        }

        /// <summary>
        /// Returns an empty string for a missing date or one before 2000. If the time zone lookup
        /// fails, the catch shows the UTC date instead, which can differ by a day. With Turkey at
        /// UTC+3, an end time of 22:30 UTC shows the next day in Turkey time but the same day in
        /// the fallback.
        /// </summary>
        public static string FormatLicenseEndDate(DateTime? utc)
        {
            if (!utc.HasValue || utc.Value.Year < 2000)
                return string.Empty;

            try
            {
                var tz = TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time");
                var local = TimeZoneInfo.ConvertTimeFromUtc(AsUtc(utc.Value), tz);
                return local.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("tr-TR"));
            }
            catch
            {
                var d = AsUtc(utc.Value);
                return d.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("tr-TR"));
            }
        }

        /// <summary>
        /// Yalnız status=success + applied + gerçek PayTR (sahte değil).
        /// </summary>
        public static bool IsConfirmedPaymentSuccess(string? status, bool applied, bool testMode)
        {
            // Test mode rules out success even when status is success and applied is true. The
            // status check ignores case, and a null status is never a success.
            if (testMode) return false;
            if (!applied) return false;
            return string.Equals(status, "success", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches "failed" in any case. Every other status, including "pending" and null, is
        /// neither success nor failure.
        /// </summary>
        public static bool IsConfirmedPaymentFailure(string? status)
        {
            return string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An Unspecified kind is assumed to be UTC already and is relabelled, not shifted. Only
        /// Local values are converted.
        /// </summary>
        private static DateTime AsUtc(DateTime value)
        {
            if (value.Kind == DateTimeKind.Utc) return value;
            if (value.Kind == DateTimeKind.Local) return value.ToUniversalTime();
            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }
    }
}
