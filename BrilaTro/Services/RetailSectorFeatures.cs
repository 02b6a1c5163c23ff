/*
 * Maps a retail sector to its fixed feature set, such as whether products use colour/size variants
 * and which login image key applies. It also formats the variant text shown on cart lines.
 */
using System;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    public sealed class RetailSectorFeatures
    {
        public RetailSectorType Sector { get; private set; }
        public bool UsesColorSizeVariants { get; private set; }
        public string LoginDecorKey { get; private set; }
        public string DisplayName { get; private set; }

        /// <summary>
        /// Only Clothing gets the variant-enabled profile. Any other value, including undefined
        /// enum values, maps to StandardRetail, so the returned Sector can differ from the
        /// argument.
        /// </summary>
        public static RetailSectorFeatures For(RetailSectorType sector)
        {
            if (sector == RetailSectorType.Clothing)
            {
                return new RetailSectorFeatures
                {
                    Sector = sector,
                    UsesColorSizeVariants = true,
                    LoginDecorKey = "clothing",
                    DisplayName = "Giyim / Tekstil"
                };
            }

            return new RetailSectorFeatures
            {
                Sector = RetailSectorType.StandardRetail,
                UsesColorSizeVariants = false,
                LoginDecorKey = "standard-retail",
                DisplayName = "Standart Perakende"
            };
        }

        /// <summary>Tek satır görünür ad (RENK / BEDEN).</summary>
        public static string FormatCartName(string productName, string color, string size)
        {
            var baseName = (productName ?? string.Empty).Trim();
            // For example, ("Shirt", "Red", "M") gives "Shirt — Red / M", ("Shirt", "", "") gives
            // "Shirt", and a blank name with "Red" gives just "Red".
            var suffix = FormatColorSize(color, size);
            if (suffix.Length == 0)
            {
                return baseName;
            }

            if (baseName.Length == 0)
            {
                return suffix;
            }

            return baseName + " — " + suffix;
        }

        public static string FormatColorSize(string color, string size)
        {
            var c = (color ?? string.Empty).Trim();
            var s = (size ?? string.Empty).Trim();
            // A blank side is left out together with the separator, so when both sides are blank
            // the result is an empty string.
            if (c.Length == 0)
            {
                return s;
            }

            if (s.Length == 0)
            {
                return c;
            }

            return c + " / " + s;
        }
    }
}
