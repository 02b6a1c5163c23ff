/*
 * Recognizes cloud error text that signals a blocked tenant or a failed company check, builds the
 * multi-line guidance shown to the user, and writes the sent connection values to the console.
 * Both log methods pass the API key through FingerprintApiKey, so the output shows the key's
 * length and, for keys longer than eight characters, also its first and last four characters.
 */
using System;
using System.Globalization;
using System.Text;

namespace BrilaTro.Services
{
    internal static class PosTenantBlockedDiagnostics
    {
        public const string GuidanceMessage =
            "Bulut API doğrulaması başarısız. SuperAdmin > Firma Düzenle > Firma API Key bölümünden API Key, Tenant ID ve Firma ID değerlerini alın; Desktop'ta birebir aynı olduğundan emin olun.";

        /// <summary>
        /// Returns true when the text contains either marker, compared ordinally and ignoring case;
        /// null or empty text returns false without searching.
        /// </summary>
        public static bool IsTenantBlockedScenario(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            if (text.IndexOf("TENANT_BLOCKED", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (text.IndexOf("Firma doğrulaması başarısız", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Puts the guidance message first, then a blank line and three numbered checks; AppendLine
        /// ends each line with the platform's newline.
        /// </summary>
        public static string BuildTenantBlockedUserText()
        {
            var sb = new StringBuilder();
            sb.AppendLine(GuidanceMessage);
            sb.AppendLine();
            sb.AppendLine("Kontrol edilecekler:");
            sb.AppendLine("1. API Key (X-Api-Key) firma için en son üretilen düz anahtar mı?");
            sb.AppendLine("2. Tenant ID ve Firma ID, web paneldeki değerlerle birebir aynı mı?");
            sb.AppendLine("3. API Adresi doğru kök mü? (ör. https://api.kasa-bulut.example)");
            return sb.ToString();
        }

        public static string FingerprintApiKey(string apiKey)
        {
            if (string.IsNullOrEmpty(apiKey))
            {
                return "len=0 (boş)";
            }

            // Length and slices come from the trimmed key, so surrounding whitespace is neither
            // counted nor shown.
            string t = apiKey.Trim();
            int n = t.Length;
            // Keys of eight characters or fewer report only their length; longer ones keep at
            // least one middle character hidden, e.g. a 12-character key shows characters 1–4 and
            // 9–12.
            if (n <= 8)
            {
                return string.Format(CultureInfo.InvariantCulture, "len={0} (çok kısa, tamamı redacted)", n);
            }

            return string.Format(
                CultureInfo.InvariantCulture,
                "len={0} first4={1} last4={2}",
                n,
                t.Substring(0, 4),
                t.Substring(n - 4, 4));
        }

        /// <summary>
        /// Null arguments print as empty text instead of throwing.
        /// </summary>
        public static void LogSentValues(string prefix, string cloudBaseUrl, string deviceCode, string apiKey)
        {
            Console.WriteLine(string.Format(
                CultureInfo.InvariantCulture,
                "{0} CloudBaseUrl={1} | (legacy deviceCode)={2} | ApiKey={3}",
                prefix ?? string.Empty,
                cloudBaseUrl ?? string.Empty,
                deviceCode ?? string.Empty,
                FingerprintApiKey(apiKey)));
        }

        public static void LogCatalogHeaders(string prefix, string cloudBaseUrl, string tenantId, string firmaId, string apiKey)
        {
            Console.WriteLine(string.Format(
                CultureInfo.InvariantCulture,
                "{0} CloudBaseUrl={1} | TenantId={2} | FirmaId={3} | ApiKey={4}",
                prefix ?? string.Empty,
                cloudBaseUrl ?? string.Empty,
                tenantId ?? string.Empty,
                firmaId ?? string.Empty,
                FingerprintApiKey(apiKey)));
        }
    }
}
