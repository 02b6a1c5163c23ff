/*
 * Caches the service fee configuration from three app settings on the first access of Mode, Value
 * or Scope: the mode (Percent or Fixed), a numeric value and the scope (PerProduct or PerBasket).
 * Reload parses and normalizes the stored text and clamps out-of-range values. TrySave instead
 * rejects invalid input, writes all three settings in one SaveMany call, then updates the cache.
 * Unrecognized mode or scope text falls back to Percent and PerProduct.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BrilaTro.Services
{
    /// <summary>
    /// Hizmet Bedeli (KDV'siz): ServiceFeeType = Percent | Fixed, ServiceFeeValue = sayısal.
    /// ServiceFeeScope = PerProduct | PerBasket.
    /// </summary>
    public static class ServiceFeeSettings
    {
        public const string ModePercent = "Percent";
        public const string ModeFixed = "Fixed";
        public const string ScopePerProduct = "PerProduct";
        public const string ScopePerBasket = "PerBasket";
        private static readonly object Gate = new object();
        private static string _mode = ModePercent;
        /// <summary>
        /// Stays 0 until the settings are loaded. In Percent mode it is kept between 0 and 100.
        /// </summary>
        private static decimal _value;
        private static string _scope = ScopePerProduct;
        private static bool _loaded;

        public static string Mode
        {
            get { EnsureLoaded(); return _mode; }
        }

        public static decimal Value
        {
            get { EnsureLoaded(); return _value; }
        }

        /// <summary>
        /// Any mode other than Fixed, compared case-insensitively, counts as percent.
        /// </summary>
        public static bool IsPercent => !string.Equals(Mode, ModeFixed, StringComparison.OrdinalIgnoreCase);

        public static string Scope
        {
            get { EnsureLoaded(); return _scope; }
        }

        public static bool IsPerBasket => string.Equals(Scope, ScopePerBasket, StringComparison.OrdinalIgnoreCase);

        public static void Reload()
        {
            var repo = new AppSettingsService();
            var rawMode = repo.GetValue("ServiceFeeType", ModePercent);
            var rawValue = repo.GetValue("ServiceFeeValue", "0");
            var rawScope = repo.GetValue("ServiceFeeScope", ScopePerProduct);
            decimal storedValue;
            // The invariant-culture parse comes first because TrySave stores values with a dot as
            // the decimal separator. Only text that fails it, such as "12,5", goes through the
            // culture-aware ParseValue.
            var parsedValue = decimal.TryParse((rawValue ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out storedValue)
                ? storedValue
                : ParseValue(rawValue);
            // Reading and parsing happen before the lock is taken. Gate only covers the four
            // assignments, so they change together.
            lock (Gate)
            {
                // Mode is normalized case-insensitively: "fixed" becomes ModeFixed, and any other
                // text, including null, becomes ModePercent.
                _mode = string.Equals(rawMode, ModeFixed, StringComparison.OrdinalIgnoreCase) ? ModeFixed : ModePercent;
                _scope = NormalizeScope(rawScope);
                // Clamping uses the already normalized mode. A stored 150 in Percent mode is
                // cached as 100, and -5 is cached as 0 in either mode.
                _value = Clamp(_mode, parsedValue);
                _loaded = true;
            }
        }

        public static string NormalizeScope(string scope)
        {
            return string.Equals(scope, ScopePerBasket, StringComparison.OrdinalIgnoreCase)
                ? ScopePerBasket
                : ScopePerProduct;
        }

        /// <summary>
        /// Keeps the currently cached scope, loading the settings first if needed.
        /// </summary>
        public static bool TrySave(string mode, decimal value, out string error)
        {
            return TrySave(mode, value, Scope, out error);
        }

        public static bool TrySave(string mode, decimal value, string scope, out string error)
        {
            error = null;
            var normalizedMode = string.Equals(mode, ModeFixed, StringComparison.OrdinalIgnoreCase) ? ModeFixed : ModePercent;
            var normalizedScope = NormalizeScope(scope);
            // Negative values, and percentages above 100, are rejected with a message and nothing
            // is written. A fixed value has no upper limit.
            if (value < 0)
            {
                error = "Hizmet bedeli değeri negatif olamaz.";
                return false;
            }

            if (string.Equals(normalizedMode, ModePercent, StringComparison.OrdinalIgnoreCase) && value > 100m)
            {
                error = "Yüzde oranı 0-100 arasında olmalıdır.";
                return false;
            }

            new AppSettingsService().SaveMany(new[]
            {
                new KeyValuePair<string, string>("ServiceFeeType", normalizedMode),
                new KeyValuePair<string, string>("ServiceFeeValue", value.ToString("0.####", CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("ServiceFeeScope", normalizedScope)
            });
            // The cache is updated only after SaveMany, so an exception there leaves the cached
            // values unchanged.
            lock (Gate)
            {
                _mode = normalizedMode;
                _scope = normalizedScope;
                _value = value;
                _loaded = true;
            }
            return true;
        }

        /// <summary>Ondalık virgül/nokta hem geçerli kültür hem InvariantCulture ile.</summary>
        public static decimal ParseValue(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return 0m;
            }

            // Strips the ₺ and % signs, then tries the current culture without group separators,
            // the invariant one, and finally the current culture with group separators.
            // Unparseable text gives 0.
            var s = raw.Trim().Replace("₺", "").Replace("%", "").Trim();
            decimal d;
            // Thousands separators are disallowed on this first attempt. In a culture with comma
            // decimals and dot grouping, "12,5" parses here as 12.5. "1.5" fails here and is then
            // read through the invariant culture as 1.5 rather than 15.
            if (decimal.TryParse(s, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out d))
            {
                return d;
            }

            if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d))
            {
                return d;
            }

            if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out d))
            {
                return d;
            }

            return 0m;
        }

        private static decimal Clamp(string mode, decimal value)
        {
            if (value < 0) { return 0m; }
            if (!string.Equals(mode, ModeFixed, StringComparison.OrdinalIgnoreCase) && value > 100m) { return 100m; }
            return value;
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
