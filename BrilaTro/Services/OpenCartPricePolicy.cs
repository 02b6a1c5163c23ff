/*
 * Decides whether a cloud list price should overwrite a cart line's unit price, and computes line
 * totals rounded to two decimals.
 */
using System;

namespace BrilaTro.Services
{
    /// <summary>
    /// Bulut liste fiyatı hücre fiyatının üzerine yazıyor mu (OpenCart / manuel fiyat koruması).
    /// </summary>
    public static class OpenCartPricePolicy
    {
        public static bool ShouldReplaceUnitPrice(
            decimal cellPrice,
            decimal previousCatalogPrice,
            decimal nextCatalogPrice)
        {
            // A cell more than 0.009 away from the old catalog price counts as manually set and is
            // kept. For example, a cell of 12.50 against an old price of 12.00 returns false.
            if (Math.Abs(cellPrice - previousCatalogPrice) > 0.009m)
            {
                return false;
            }

            // With a cell of 12.00, an old price of 12.00 and a new price of 12.50, the price is
            // replaced.
            return Math.Abs(cellPrice - nextCatalogPrice) > 0.009m;
        }

        public static decimal LineTotal(decimal quantity, decimal unitPrice, decimal lineDiscount)
        {
            var total = quantity * unitPrice - lineDiscount;
            if (total < 0m)
            {
                total = 0m;
            }

            // Negative totals become zero first, and midpoints round away from zero, so 2.345
            // becomes 2.35.
            return Math.Round(total, 2, MidpointRounding.AwayFromZero);
        }
    }
}
