/*
 * Appends timestamped lines to yazarkasa-startup.log in the local application data folder.
 * WriteSettingContext records where the enabled flag is read from, its value, and the tenant, firm
 * and cash register identifiers. Logging never throws to callers: Write swallows every exception,
 * and the context method falls back to a fixed line when reading the identifiers fails.
 */
using System;
using System.IO;

namespace BrilaTro.Services
{
    /// <summary>
    /// Merkezi ödeme POS soket denemelerinin kök nedenini izlemek için
    /// yazarkasa açılış akışını ayrı bir log dosyasına yazar.
    /// </summary>
    internal static class YazarkasaStartupLog
    {
        public static void Write(string line)
        {
            try
            {
                var logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro",
                    "logs");
                // The directory is created on every call, so the first write works on a new
                // machine. CreateDirectory does nothing when the folder exists.
                Directory.CreateDirectory(logDir);
                var logPath = Path.Combine(logDir, "yazarkasa-startup.log");
                // Each line carries a UTC timestamp in round-trip "o" format. A null line is
                // written as empty.
                string text = DateTime.UtcNow.ToString("o") + " | " + (line ?? string.Empty) + Environment.NewLine;
                // The lock serialises appends from threads of this process to the shared file.
                lock (Sync)
                {
                    SafeFileLogger.AppendText(logPath, text);
                }
            }
            catch
            {
            }
        }

        public static void WriteSettingContext(AppSettingsService settings, bool enabled)
        {
            string settingSource = YazarkasaIniStore.FilePath + " [General].Enabled";
            Write("CashRegister setting source=" + settingSource);
            Write("CashRegisterEnabled=" + (enabled ? "true" : "false"));

            try
            {
                // Null settings yields empty identifiers instead of an exception. A missing
                // CashRegisterId also becomes empty, and a present one is trimmed.
                string tenantId = settings != null ? CloudApiSettings.GetTenantId(settings) : string.Empty;
                string firmaId = settings != null ? CloudApiSettings.GetFirmaId(settings) : string.Empty;
                string cashRegisterId = (settings != null ? settings.GetValue("CashRegisterId") : null)?.Trim() ?? string.Empty;
                Write("CashRegister scope TenantId=" + tenantId + " FirmaId=" + firmaId + " CashRegisterId=" + cashRegisterId
                      + " (Enabled bayrağı bu kayıtlardan okunmaz; yalnızca INI)");
            }
            catch
            {
                // This goes through Write, so the fallback cannot throw either.
                Write("CashRegister scope=(unavailable)");
            }
        }

        /// <summary>
        /// A single lock object is shared by every Write call.
        /// </summary>
        private static readonly object Sync = new object();
    }
}
