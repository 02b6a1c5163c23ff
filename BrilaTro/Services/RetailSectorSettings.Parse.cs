/*
 * Caches the store's retail sector, read lazily from the "RetailSectorType" app setting the first
 * time Current is accessed. Save writes the setting and updates the cache, while Reload re-reads
 * it. Features rebuilds the feature profile from the cached value on every access.
 */
using System;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    public static class RetailSectorSettings
    {
        private static readonly object Gate = new object();
        private static RetailSectorType _current = RetailSectorType.StandardRetail;
        private static bool _loaded;

        public static RetailSectorType Current
        {
            get
            {
                EnsureLoaded();
                return _current;
            }
        }

        public static RetailSectorFeatures Features => RetailSectorFeatures.For(Current);

        public static void Reload()
        {
            lock (Gate)
            {
                _current = Parse(new AppSettingsService().GetValue("RetailSectorType", null));
                _loaded = true;
            }
        }

        public static void Save(RetailSectorType sector)
        {
            // Any value other than StandardRetail or Clothing is saved as StandardRetail.
            if (!IsSelectable(sector))
            {
                sector = RetailSectorType.StandardRetail;
            }

            // The setting is persisted before the cache changes, so if Upsert throws, the cached
            // sector stays as it was.
            new AppSettingsService().Upsert("RetailSectorType", ToStorage(sector));
            lock (Gate)
            {
                _current = sector;
                _loaded = true;
            }
        }

        public static bool IsSelectable(RetailSectorType sector)
        {
            return sector == RetailSectorType.StandardRetail || sector == RetailSectorType.Clothing;
        }

        public static string ToStorage(RetailSectorType sector)
        {
            return sector == RetailSectorType.Clothing ? "Clothing" : "StandardRetail";
        }

        /// <summary>
        /// "Clothing" or "Giyim" in any letter case, or exactly "1", parse as Clothing. Blank, null
        /// and any other text give StandardRetail.
        /// </summary>
        public static RetailSectorType Parse(string raw)
        {
            var v = (raw ?? string.Empty).Trim();
            if (v.Length == 0)
            {
                return RetailSectorType.StandardRetail;
            }

            if (v.Equals("Clothing", StringComparison.OrdinalIgnoreCase)
                || v.Equals("Giyim", StringComparison.OrdinalIgnoreCase)
                || v == "1")
            {
                return RetailSectorType.Clothing;
            }

            return RetailSectorType.StandardRetail;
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
