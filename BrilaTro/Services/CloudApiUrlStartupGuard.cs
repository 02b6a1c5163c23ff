/*
 * At startup, this reads CloudBaseUrl both from the database only and through GetValue, and
 * normalizes the GetValue result. It appends one timestamped line with all three values to
 * cloud-api-url.log under the local application data folder, then writes the normalized URL, with
 * its trailing slash, back to the database when the stored value differs.
 */
using System;
using System.IO;

namespace BrilaTro.Services
{
    /// <summary>Proses başlangıcında kayıtlı CloudBaseUrl’ü tek biçime indirir (SignalR /account 405 riskini azaltır).
    /// Tek doğruluk kaynağı CloudApiUrlNormalizer.</summary>
    public static class CloudApiUrlStartupGuard
    {
        public static void NormalizeAndLog(AppSettingsService settings)
        {
            if (settings == null) return;
            var dbOnly = settings.GetValueDatabaseOnly("CloudBaseUrl");
            var raw = settings.GetValue("CloudBaseUrl");

            var normalized = CloudApiUrlNormalizer.Normalize(raw);
            // Logging failures are swallowed, so a missing or locked log file never stops the
            // write-back below.
            try
            {
                var logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro", "logs");
                Directory.CreateDirectory(logDir);
                SafeFileLogger.AppendText(Path.Combine(logDir, "cloud-api-url.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} | CloudBaseUrl raw(db)={dbOnly ?? string.Empty} | raw(effective)={raw ?? string.Empty} | normalized={normalized}{Environment.NewLine}");
            }
            catch
            {
            }

            if (!string.Equals((dbOnly ?? string.Empty).Trim(), normalized, StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(dbOnly))
            {
                settings.Upsert("CloudBaseUrl", normalized);
            }
        }
    }
}
