/*
 * Decides whether the device has enough cloud settings to sync and whether it may sell. Both
 * settings checks need a valid base URL plus a non-blank API key, tenant id and firma id. Sales
 * are allowed when BootstrapCompleted is set. Otherwise, when local products exist,
 * CanOperateSales calls EnsureBootstrapFromLocalCatalog and then allows selling.
 */
using System;

namespace BrilaTro.Services
{
    /// <summary>
    /// Device-level bootstrap (BootstrapCompleted) yoxlamaları.
    /// </summary>
    public static class PosBootstrapGuard
    {
        /// <summary>
        /// Checks run in order and the first missing value returns false.
        /// </summary>
        public static bool HasMinimumCloudCatalogSettings(AppSettingsService settings)
        {
            if (settings == null) return false;

            if (!CloudApiSettings.HasValidCloudBaseUrl(settings))
                return false;

            if (string.IsNullOrWhiteSpace(CloudApiSettings.GetApiKey(settings)))
                return false;

            if (string.IsNullOrWhiteSpace(CloudApiSettings.GetTenantId(settings)))
                return false;

            if (string.IsNullOrWhiteSpace(CloudApiSettings.GetFirmaId(settings)))
                return false;

            return true;
        }

        /// <summary>
        /// Uses exactly the same rule as the catalog check.
        /// </summary>
        public static bool HasMinimumCloudDeviceSettings(AppSettingsService settings)
        {
            return HasMinimumCloudCatalogSettings(settings);
        }

        public static bool IsBootstrapCompleted(AppSettingsService settings)
        {
            if (settings == null) return false;
            // A missing value becomes empty and counts as false. The value is trimmed and compared
            // case-insensitively to "1", "true" or "yes", so " TRUE " passes.
            var raw = (settings.GetValue("BootstrapCompleted", null) ?? string.Empty).Trim();
            if (string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)) return true;
            return string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase);
        }

        public static bool AllowDemoCatalog(AppSettingsService settings)
        {
            if (settings == null) return false;
            // Demo catalog is off unless the setting is explicitly enabled.
            return settings.GetBool("AllowDemoCatalog", false);
        }

        /// <summary>
        /// Satış/icazə üçün: yerli kataloq sübut olunursa BootstrapCompleted avtomatik yazılır.
        /// </summary>
        public static bool CanOperateSales(AppSettingsService settings)
        {
            if (settings == null) return false;
            if (IsBootstrapCompleted(settings)) return true;
            if (PosLocalCatalogGuard.HasLocalProducts())
            {
                // Returns true whatever the outcome of this call.
                PosLocalCatalogGuard.EnsureBootstrapFromLocalCatalog(settings);
                return true;
            }
            return false;
        }
    }
}
