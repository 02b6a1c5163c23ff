/*
 * Resolves the cloud API key, tenant id, firma id, base URL and device code from
 * AppSettingsService and writes them as X-* headers onto an HttpRequestMessage or a header
 * dictionary. Each id lookup tries database-only keys first and falls through to the next source
 * only when the trimmed value is empty. The base URL passes through CloudApiUrlNormalizer, so a
 * non-null settings object always yields an absolute http/https root without a trailing slash.
 * Reading the device code goes through PosDeviceIdentity.Ensure, which may Upsert a newly
 * generated code, so applying headers can write to settings.
 */
using System;
using System.Net.Http;

namespace BrilaTro.Services;

/// <summary>Bulut API başlıkları ve kayıtlı taban URL (read-only AppSettings).</summary>
public static class CloudApiSettings
{
    public static string GetApiKey(AppSettingsService settings)
    {
        // A null settings object yields an empty string, so the header overloads below send empty
        // X-Api-Key values rather than throwing.
        if (settings == null) return string.Empty;
        var v = (settings.GetValueDatabaseOnly("ApiKey") ?? string.Empty).Trim();
        if (v.Length > 0) return v;
        // The fallback reads a different key name, "PosApiKey", through GetValue; a blank database
        // "ApiKey" is treated the same as a missing one.
        return (settings.GetValue("PosApiKey") ?? string.Empty).Trim();
    }

    public static string GetTenantId(AppSettingsService settings)
    {
        if (settings == null) return string.Empty;
        // Order is database "TenantId", then database "PosTenantId", then GetValue("TenantId");
        // the first non-blank trimmed value wins.
        var v = (settings.GetValueDatabaseOnly("TenantId") ?? string.Empty).Trim();
        if (v.Length > 0) return v;
        v = (settings.GetValueDatabaseOnly("PosTenantId") ?? string.Empty).Trim();
        if (v.Length > 0) return v;
        return (settings.GetValue("TenantId") ?? string.Empty).Trim();
    }

    public static string GetFirmaId(AppSettingsService settings)
    {
        if (settings == null) return string.Empty;
        var v = (settings.GetValueDatabaseOnly("FirmaId") ?? string.Empty).Trim();
        if (v.Length > 0) return v;
        v = (settings.GetValueDatabaseOnly("PosFirmaId") ?? string.Empty).Trim();
        if (v.Length > 0) return v;
        return (settings.GetValue("FirmaId") ?? string.Empty).Trim();
    }

    /// <summary>Kayıtlı CloudBaseUrl normalize edilip sonunda '/' olmadan istek kökü olarak döner.</summary>
    public static string GetCloudBaseUrl(AppSettingsService settings)
    {
        if (settings == null) return string.Empty;
        var raw = (settings.GetValue("CloudBaseUrl") ?? string.Empty).Trim();
        var url = CloudApiUrlNormalizer.Normalize(raw);
        return CloudApiUrlNormalizer.ToRequestRoot(url);
    }

    /// <summary>Kayıtlı taban URL mutlak HTTP(S) olarak çözülüyor mu.</summary>
    public static bool HasValidCloudBaseUrl(AppSettingsService settings)
    {
        var trimmed = GetCloudBaseUrl(settings);
        // With non-null settings GetCloudBaseUrl already returns a normalized http/https root. The
        // parse and scheme test re-checks that result rather than the raw stored text.
        if (string.IsNullOrWhiteSpace(trimmed)) return false;
        return Uri.TryCreate(trimmed, UriKind.Absolute, out var u)
               && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>POS cihaz benzersizliği (fiş doğrulama ile uyumlu). FIRMA-{firmaId} legacy değerleri yeni kodla değiştirilir.</summary>
    public static string GetDeviceCode(AppSettingsService settings)
        => PosDeviceIdentity.Ensure(settings);

    public static void ApplyAuthHeaders(HttpRequestMessage req, AppSettingsService settings)
    {
        // Returning before the settings are read means no device code is generated for a null
        // request.
        if (req == null) return;
        ApplyAuthHeaders(
            req,
            GetApiKey(settings),
            GetTenantId(settings),
            GetFirmaId(settings),
            GetDeviceCode(settings));
    }

    public static void ApplyAuthHeaders(HttpRequestMessage req, string apiKey, string tenantId, string firmaId, string deviceCode)
    {
        if (req == null) return;
        // TryAddWithoutValidation adds to an existing header instead of replacing it, so applying
        // twice to the same request sends duplicate values.
        req.Headers.TryAddWithoutValidation("X-Api-Key", apiKey ?? string.Empty);
        req.Headers.TryAddWithoutValidation("X-Tenant-Id", tenantId ?? string.Empty);
        req.Headers.TryAddWithoutValidation("X-Firma-Id", firmaId ?? string.Empty);
        // The device header is left out when it is blank, while the other three headers are always
        // sent, even when empty.
        var dev = (deviceCode ?? string.Empty).Trim();
        if (dev.Length > 0)
            req.Headers.TryAddWithoutValidation("X-Device-Code", dev);
    }

    /// <summary>SignalR kimlik doğrulama başlıkları; cihaz kodu fiş doğrulama ile uyumlu.</summary>
    public static void ApplyAuthHeaders(System.Collections.Generic.IDictionary<string, string> headers, AppSettingsService settings)
    {
        if (headers == null) return;
        // Unlike the request overload, the indexer overwrites any existing entry, so repeated
        // calls leave one value per header.
        headers["X-Api-Key"] = GetApiKey(settings) ?? string.Empty;
        headers["X-Tenant-Id"] = GetTenantId(settings) ?? string.Empty;
        headers["X-Firma-Id"] = GetFirmaId(settings) ?? string.Empty;
        var dc = GetDeviceCode(settings);
        if (!string.IsNullOrWhiteSpace(dc))
            headers["X-Device-Code"] = dc;
    }
}
