using System;
using System.Globalization;

namespace BrilaTro.Services;

/// <summary>POS istemci kimliği — mağaza (firma) ile aynı DB'yi kullanan tüm PC'ler için benzersiz cihaz kodu.
/// Eski FIRMA-{firmaId} kodu yalnızca tek masaüstü veritabanında üretildiğinden mağaza ağı setleri aynı faturada çakıştırıyordu.</summary>
public static class PosDeviceIdentity
{
    public const string Prefix = "TORTADOR-POS-";
    public const string HeaderName = "X-Device-Code";

    /// <summary>Kayıtlı kod yoksa veya <c>FIRMA-{firmaId}</c> stili paylaşılan kod ise yeni benzersiz kod üretip ayarlara yazar.</summary>
    public static string Ensure(AppSettingsService settings)
    {
        // Creates a new code when the stored one fails IsPersistentUnique or equals "FIRMA-" plus
        // the company id; in that case the new code is saved right away.
        if (settings == null)
            return string.Empty;

        var current = (settings.GetValueDatabaseOnly("PosDeviceCode") ?? string.Empty).Trim();
        var firma = CloudApiSettings.GetFirmaId(settings);
        if (IsPersistentUnique(current) && !IsLegacySharedFirmaCode(current, firma))
            return current;

        var fresh = CreateNew();
        settings.Upsert("PosDeviceCode", fresh);

        return fresh;
    }

    /// <summary>
    /// Example: "TORTADOR-POS-" followed by an uppercase GUID with dashes, 45 characters in all.
    /// </summary>
    public static string CreateNew() => Prefix + Guid.NewGuid().ToString("D").ToUpperInvariant();

    /// <summary>Sunucu / ekip ile uyumlu aynı kaynak kod doğrulaması — masaüstü ile tam aynı basamak tabanı.</summary>
    public static bool IsLegacySharedFirmaCode(string deviceCode, string firmaId)
    {
        var dc = (deviceCode ?? string.Empty).Trim();
        var fid = (firmaId ?? string.Empty).Trim();
        // When either value is empty the result is always false, so an empty company id never
        // counts as a legacy match.
        if (dc.Length == 0 || fid.Length == 0) return false;
        return string.Equals(dc, "FIRMA-" + fid, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Codes with the prefix must have a GUID after it; any other "FIRMA-" code is rejected; any
    /// remaining code must be at least 8 characters and pass IsSafeDeviceCode.
    /// </summary>
    public static bool IsPersistentUnique(string deviceCode)
    {
        var t = (deviceCode ?? string.Empty).Trim();
        if (t.Length < 8)
            return false;

        if (t.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            return Guid.TryParse(t.Substring(Prefix.Length), out _);
        }

        if (t.StartsWith("FIRMA-", StringComparison.OrdinalIgnoreCase))
            return false;

        return IsSafeDeviceCode(t);
    }

    public static bool IsSafeDeviceCode(string deviceCode)
    {
        var t = (deviceCode ?? string.Empty).Trim();
        // Allows 3 to 80 characters, using only letters, digits, '-', '_' and '.'.
        // char.IsLetterOrDigit also accepts non-ASCII letters.
        if (t.Length < 3 || t.Length > 80)
            return false;
        foreach (var ch in t)
        {
            if (!(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' || ch == '.'))
                return false;
        }
        return true;
    }

    /// <summary>Sunucu <c>Invoice.PosDeviceId</c> ile eşleşme (kayıtlı GUID) veya eski masaüstü/firma kodu.</summary>
    public static bool InvoiceMatchesDevice(Guid requestDeviceId, string requestDeviceCode, int firmaId, Guid? invoicePosDeviceId)
    {
        // An empty request id never matches. An invoice with no device GUID falls back to
        // comparing the legacy "FIRMA-{firmaId}" code.
        if (requestDeviceId == Guid.Empty)
            return false;

        if (!invoicePosDeviceId.HasValue || invoicePosDeviceId.Value == Guid.Empty)
            return IsLegacySharedFirmaCode(requestDeviceCode, firmaId.ToString(CultureInfo.InvariantCulture));

        return invoicePosDeviceId.Value == requestDeviceId;
    }
}
