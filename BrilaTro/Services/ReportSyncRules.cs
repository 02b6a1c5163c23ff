using System;

namespace BrilaTro.Services
{
    /// <summary>
    /// Outbound report queue decisions. Kept free of SQLite / WinForms so it is unit-testable on any host.
    /// </summary>
    public static class ReportSyncRules
    {
        public const string DeviceMismatchError = "DEVICE_CODE_MISMATCH";

        /// <summary>
        /// True when the sales snapshot is non-empty and looks like a JSON object.
        /// </summary>
        public static bool SnapshotIsValid(string snapshotJson)
        {
            if (string.IsNullOrWhiteSpace(snapshotJson))
                return false;
            string t = snapshotJson.Trim();
            // Trimmed text longer than two characters that opens with a brace, so "{}" counts as
            // empty and fails. The closing brace and the JSON itself are not checked.
            return t.Length > 2 && t[0] == '{';
        }

        /// <summary>Case-insensitive, trim-safe current cashier device match.</summary>
        public static bool DeviceCodesMatch(string storedDeviceCode, string currentDeviceCode)
        {
            // A blank code on either side never matches, so two blank codes do not count as the
            // same device.
            if (string.IsNullOrWhiteSpace(storedDeviceCode) || string.IsNullOrWhiteSpace(currentDeviceCode))
                return false;
            return string.Equals(
                storedDeviceCode.Trim(),
                currentDeviceCode.Trim(),
                StringComparison.OrdinalIgnoreCase);
        }

        public enum LegacyAction
        {
            Enqueue,
            StampAndEnqueue,
            SkipMissingSnapshot,
            SkipUncertainDevice,
            SkipDeviceMismatch
        }

        /// <summary>
        /// Decides what the startup replay should do with one historical sale row.
        /// rowDeviceCode      = device code stored on the sale (authoritative when present)
        /// persistedDeviceBeforeEnsure = device captured before any startup rewrite
        /// currentSendDevice  = effective device of the running cashier
        /// </summary>
        public static LegacyAction DecideLegacy(
            bool snapshotValid,
            string rowDeviceCode,
            string persistedDeviceBeforeEnsure,
            string currentSendDevice)
        {
            if (!snapshotValid)
                return LegacyAction.SkipMissingSnapshot;

            // Null codes become empty and every code is trimmed, so the length checks below treat
            // whitespace-only codes as missing.
            string row = (rowDeviceCode ?? string.Empty).Trim();
            string persisted = (persistedDeviceBeforeEnsure ?? string.Empty).Trim();
            string current = (currentSendDevice ?? string.Empty).Trim();

            // A device code stored on the row decides alone. The persisted device is consulted
            // only when the row has none.
            if (row.Length > 0)
            {
                if (DeviceCodesMatch(row, current))
                    return LegacyAction.Enqueue;
                return LegacyAction.SkipDeviceMismatch;
            }

            // Row device missing: only safe to stamp when pre-ensure device matches current send device.
            if (persisted.Length == 0 || current.Length == 0 || !DeviceCodesMatch(persisted, current))
                return LegacyAction.SkipUncertainDevice;

            // Reached only when the row has no device, and the device captured before any startup
            // rewrite equals the current send device, both non-empty.
            return LegacyAction.StampAndEnqueue;
        }

        /// <summary>
        /// Confirmed persistence: 2xx status and a body containing "success": true.
        /// </summary>
        public static bool IsConfirmedSuccess(int statusCode, string body)
        {
            // Any status outside 200..299 fails, whatever the body says.
            if (statusCode < 200 || statusCode > 299)
                return false;
            if (string.IsNullOrWhiteSpace(body))
                return false;
            // Accept compact {"success":true} or spaced {"success": true}
            return body.IndexOf("\"success\":true", StringComparison.OrdinalIgnoreCase) >= 0
                || body.IndexOf("\"success\": true", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
