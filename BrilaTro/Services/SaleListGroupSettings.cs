/*
 * Caches the on/off flag from the "SaleListGroupEnabled" app setting, which defaults to enabled,
 * and loads it on the first read of Enabled. Save persists the flag as "true" or "false" and
 * updates the cache, while Reload re-reads the setting.
 */
namespace BrilaTro.Services
{
    public static class SaleListGroupSettings
    {
        private static readonly object Gate = new object();
        private static bool _enabled = true;
        private static bool _loaded;

        public static bool Enabled
        {
            get
            {
                EnsureLoaded();
                return _enabled;
            }
        }

        public static void Reload()
        {
            lock (Gate)
            {
                _enabled = new AppSettingsService().GetBool("SaleListGroupEnabled", true);
                _loaded = true;
            }
        }

        public static void Save(bool enabled)
        {
            new AppSettingsService().Upsert("SaleListGroupEnabled", enabled ? "true" : "false");
            lock (Gate)
            {
                _enabled = enabled;
                _loaded = true;
            }
        }

        private static void EnsureLoaded()
        {
            if (_loaded)
            {
                return;
            }

            Reload();
        }
    }
}
