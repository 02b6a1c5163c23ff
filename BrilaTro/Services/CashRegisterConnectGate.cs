using System;

namespace BrilaTro.Services
{
    /// <summary>
    /// Pure gate helpers for cash register connect: offline register probe is allowed
    /// for HUGIN|PAVO|BEKOX30 (legacy) and for any enabled Inpos-bridged model.
    /// </summary>
    internal static class CashRegisterConnectGate
    {
        internal static bool AllowConnectWhenSalesOffline(string brand, bool yazarkasaEnabled)
        {
            // The brand is normalized before the legacy check. The Inpos check also runs on the
            // normalized value.
            string normalized = YazarkasaIniStore.NormalizeBrand(brand);
            // Legacy brands may probe even when the register is disabled.
            if (IsLegacyOfflineProbeBrand(normalized)) return true;
            return yazarkasaEnabled && YazarkasaIniStore.IsInposBrand(normalized);
        }

        /// <summary>
        /// Startup retry outside sales only applies when the register is enabled.
        /// </summary>
        internal static bool AllowStartupConnectWhenSalesOffline(string brand, bool yazarkasaEnabled)
        {
            // The enabled flag is checked first, so disabled legacy brands are kept out of startup
            // retries.
            if (!yazarkasaEnabled) return false;
            return AllowConnectWhenSalesOffline(brand, yazarkasaEnabled);
        }

        /// <summary>
        /// Connect button: live sales session, or enabled Inpos-bridged probe.
        /// </summary>
        internal static bool ShouldEnableConnectButton(bool fiscalOnline, bool yazarkasaEnabled, string brand, bool connectInProgress)
        {
            // An in-flight connect always disables the button, even during a live session.
            if (connectInProgress) return false;
            if (fiscalOnline) return true;
            // This passes the brand without normalizing it, unlike AllowConnectWhenSalesOffline.
            // Legacy brands are not offered here while sales are offline.
            return yazarkasaEnabled && YazarkasaIniStore.IsInposBrand(brand);
        }

        private static bool IsLegacyOfflineProbeBrand(string normalized)
        {
            return string.Equals(normalized, "HUGIN", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "PAVO", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "BEKOX30", StringComparison.OrdinalIgnoreCase);
        }
    }
}
