/*
 * Decides whether a customer's financial figures may be shown as verified. It reads the customer
 * sync time from app settings and requires it to be recent. It also requires the finance sync time
 * passed in to be a parseable timestamp.
 */
using System;
using System.Globalization;

namespace BrilaTro.Services;

/// <summary>
/// Müşteri finansal veri güvenilirliği. Son müşteri senkronu 72 saatten eskiyse
/// ya da zaman damgaları çözümlenemezse bakiye doğrulanmamış sayılır.
/// </summary>
public static class CustomerFinanceTrust
{
    /// <summary>
    /// Label text for callers to show in place of a balance that fails this check.
    /// </summary>
    public const string UnverifiedBalanceText = "Bakiye doğrulanamadı";

    public static bool IsFinanceTrusted(AppSettingsService settings, string? customerCloudFinanceSyncedUtc)
    {
        if (string.IsNullOrWhiteSpace(customerCloudFinanceSyncedUtc)) return false;
        if (settings == null) return false;

        string? last = settings.GetValue("CustomersLastSyncUtc", null);
        if (string.IsNullOrWhiteSpace(last)) return false;
        DateTime lastUtc;
        // Round-trip parsing keeps any offset or Z suffix. Text without one is then retried as
        // universal time.
        if (!DateTime.TryParse(last.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out lastUtc)
            && !DateTime.TryParse(last.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out lastUtc))
            return false;
        // A time with no zone is taken as UTC, so ToUniversalTime below does not shift it by the
        // local offset.
        if (lastUtc.Kind == DateTimeKind.Unspecified) lastUtc = DateTime.SpecifyKind(lastUtc, DateTimeKind.Utc);
        // Anything older than 72 hours fails. For example, a sync 73 hours ago gives false, and
        // one 71 hours ago passes to the next check.
        if ((DateTime.UtcNow - lastUtc.ToUniversalTime()).TotalHours > 72) return false;

        DateTime fin;
        // The finance timestamp only has to parse; its age is not compared.
        if (!DateTime.TryParse(customerCloudFinanceSyncedUtc.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out fin)
            && !DateTime.TryParse(customerCloudFinanceSyncedUtc.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out fin))
            return false;
        return true;
    }
}
