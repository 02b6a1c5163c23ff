/*
 * Keeps the settings passed to Configure and hands them to
 * ProductImageUrlResolver.ResolveForDisplay. Until Configure runs, the settings are null, so the
 * resolver falls back to its default panel base URL.
 */
using System.Net.Http;

namespace BrilaTro.Services
{
    public static class ProductImageRuntime
    {
        private static AppSettingsService _settings;

        public static void Configure(AppSettingsService settings)
        {
            _settings = settings;
        }

        public static string Resolve(string imageUrl)
        {
            return ProductImageUrlResolver.ResolveForDisplay(imageUrl, _settings);
        }
    }
}
