using System;

namespace BrilaTro.Services
{
    /// <summary>Resolves SignalR products-changed hub URL from settings or the cloud base URL.</summary>
    public static class CloudCatalogHubUrl
    {
        public const string DefaultHubPath = "/hubs/pos-catalog";

        public static string Resolve(AppSettingsService settings)
        {
            if (settings == null)
                return string.Empty;

            var explicitUrl = (settings.GetValue("SignalRHubUrl", null) ?? string.Empty).Trim();
            if (explicitUrl.Length > 0)
                return explicitUrl;

            var host = CloudApiSettings.GetCloudBaseUrl(settings);
            // Checked after the read, so an invalid base URL returns empty rather than a partial
            // hub path.
            if (!CloudApiSettings.HasValidCloudBaseUrl(settings))
                return string.Empty;

            return host.TrimEnd('/') + DefaultHubPath;
        }
    }
}
