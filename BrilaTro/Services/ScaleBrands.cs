/*
 * Holds the display names of the supported scale brands, with All collecting them as a list.
 */
using BrilaTro.Services;

namespace BrilaTro.Services
{
    public static class ScaleBrands
    {
        public const string SerialTerazi = "Serial Terazi";
        public const string IScale = "I SCALE";
        public const string Seles = "SELES";
        public const string AsiSeles = "SELES";

        public static readonly string[] All = { SerialTerazi, IScale, Seles };
    }
}
