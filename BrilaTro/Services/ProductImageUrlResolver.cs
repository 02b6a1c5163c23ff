using System;
using System.IO;

namespace BrilaTro.Services
{
    /// <summary>
    /// Normalizes product image paths from SQLite/API for display and optional panel downloads.
    /// </summary>
    public static class ProductImageUrlResolver
    {
        public const string DefaultPanelBaseUrl = "https://pos-panel.example";

        public static string NormalizeForStorage(string url)
        {
            var s = (url ?? string.Empty).Trim();
            return s.Length == 0 ? string.Empty : s;
        }

        /// <summary>
        /// Absolute URL for HTTP download when the path is relative and not a local file.
        /// </summary>
        public static string ResolveForDisplay(string url, AppSettingsService settings = null)
        {
            var raw = NormalizeForStorage(url);
            if (raw.Length == 0)
                return string.Empty;

            if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return raw;

            // Touches the file system on every call.
            if (File.Exists(raw))
                return raw;

            var panel = DefaultPanelBaseUrl;
            if (settings != null)
            {
                var configured = (settings.GetValue("PanelBaseUrl", null) ?? string.Empty).Trim();
                if (configured.Length > 0)
                    panel = configured.TrimEnd('/');
            }

            if (!raw.StartsWith("/", StringComparison.Ordinal))
                return panel + "/" + raw;

            return panel + raw;
        }
    }
}
