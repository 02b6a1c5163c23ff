/*
 * Checks the open-cart price rules, failing on the first broken one. A line priced 100 takes the
 * new catalog price 120 when 100 was also the previous catalog price, but a line priced 90 keeps
 * its price. A line total is quantity times unit price, less the discount.
 */
using System;
using BrilaTro.Services;

namespace BrilaTro
{
    public static class OpenCartPriceSelfTest
    {
        public static int Run()
        {
            // Runs before the price checks; nothing it returns is checked here, so only an
            // exception from it stops this test.
            PendingSaleStockGuard.RunSelfCheck();
            if (!OpenCartPricePolicy.ShouldReplaceUnitPrice(100m, 100m, 120m))
            {
                return Fail("katalog fiyatı sepete yazılmadı");
            }

            if (OpenCartPricePolicy.LineTotal(2m, 120m, 0m) != 240m)
            {
                return Fail("satır toplamı 240 değil");
            }

            if (OpenCartPricePolicy.ShouldReplaceUnitPrice(90m, 100m, 120m))
            {
                return Fail("manuel fiyat ezildi");
            }

            // 2 × 120 − 10 = 230, so the discount is taken once from the line, not per unit (which
            // would give 220).
            if (OpenCartPricePolicy.LineTotal(2m, 120m, 10m) != 230m)
            {
                return Fail("indirim korunmadı");
            }

            Console.WriteLine("OPEN CART PRICE SELFTEST PASS");
            return 0;
        }

        private static int Fail(string message)
        {
            Console.Error.WriteLine("OPEN CART PRICE SELFTEST FAIL " + message);
            return 1;
        }
    }
}
