/*
 * Computes service fee amounts for either a single line or the whole basket, rounded to two
 * decimals with midpoints away from zero. The mode is compared with ServiceFeeSettings.ModeFixed,
 * and any other text is treated as a percentage.
 */
using System;

namespace BrilaTro.Services
{
    /// <summary>Hizmet bedeli satırı (KDV içermez).</summary>
    public static class ServiceFeeCalculator
    {
        public const decimal VatRatePercent = 20m;
        public const string LineName = "HİZMET BEDELİ";

        /// <summary>
        /// Fixed mode charges value per unit: 3 units at 2.50 give 7.50. Percent mode takes value
        /// percent of the discounted line net: 10% of 45.55 is 4.555, which rounds to 4.56. A
        /// non-positive value, quantity (in fixed mode) or line net (in percent mode) gives 0.
        /// </summary>
        public static decimal ComputeLineFee(string mode, decimal value, decimal quantity, decimal lineNetAfterDiscounts)
        {
            if (value <= 0)
            {
                return 0m;
            }

            decimal gross;
            if (string.Equals(mode, ServiceFeeSettings.ModeFixed, StringComparison.OrdinalIgnoreCase))
            {
                if (quantity <= 0)
                {
                    return 0m;
                }
                gross = quantity * value;
            }
            else
            {
                if (lineNetAfterDiscounts <= 0)
                {
                    return 0m;
                }
                gross = lineNetAfterDiscounts * value / 100m;
            }

            return Math.Round(gross, 2, MidpointRounding.AwayFromZero);
        }

        public static decimal ComputeBasketFee(string mode, decimal value, decimal basketNetAfterDiscounts)
        {
            if (value <= 0)
            {
                return 0m;
            }

            if (basketNetAfterDiscounts <= 0)
            {
                return 0m;
            }

            // In fixed mode the basket fee is value charged once, whatever the basket size, but it
            // is still 0 when the basket net is not positive.
            var gross = string.Equals(mode, ServiceFeeSettings.ModeFixed, StringComparison.OrdinalIgnoreCase)
                ? value
                : basketNetAfterDiscounts * value / 100m;
            return Math.Round(gross, 2, MidpointRounding.AwayFromZero);
        }
    }
}
