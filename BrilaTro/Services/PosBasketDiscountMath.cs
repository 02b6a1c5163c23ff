using System;

namespace BrilaTro.Services
{
    /// <summary>
    /// POS global tutar indirimi.
    ///
    /// Fiş ekranındaki birleşik tutar:
    ///   grandTotal = (lineSubtotal - globalDiscount) + serviceFeeInclusive
    /// Varsayılan globalDiscount = 0, serviceFeeInclusive = 0 → fiş ekranı mevcut satır toplamı.
    /// </summary>
    public static class PosBasketDiscountMath
    {
        /// <summary>
        /// Midpoint values round away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
        /// </summary>
        public static decimal RoundMoney(decimal value)
            => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

        public static decimal NormalizeDiscount(decimal amount)
        {
            // A negative discount becomes zero, so a discount can never raise the total.
            if (amount < 0) amount = 0;
            return RoundMoney(amount);
        }

        /// <summary>İndirim satırdaki brüt ara toplamı aşamaz.</summary>
        public static decimal CapDiscountToSubtotal(decimal lineSubtotal, decimal globalDiscount)
        {
            var sub = lineSubtotal < 0 ? 0 : RoundMoney(lineSubtotal);
            var disc = NormalizeDiscount(globalDiscount);
            // Example: a subtotal of 100.00 with a discount of 150.00 is capped to a discount of
            // 100.00.
            if (disc > sub) disc = sub;
            return disc;
        }

        public static decimal ComputeGrandTotal(decimal lineSubtotal, decimal globalDiscount, decimal serviceFeeInclusive)
        {
            var sub = lineSubtotal < 0 ? 0 : RoundMoney(lineSubtotal);
            // The subtotal passed here is already rounded and clamped, so the cap compares rounded
            // values.
            var disc = CapDiscountToSubtotal(sub, globalDiscount);
            var fee = serviceFeeInclusive < 0 ? 0 : RoundMoney(serviceFeeInclusive);

            // Example: a subtotal of 100.00, a discount of 15.50 and a fee of 5.00 give 89.50.
            var grand = RoundMoney((sub - disc) + fee);
            // The inputs are already clamped, so this guard only matters if that clamping changes.
            if (grand < 0) grand = 0;
            return grand;
        }

        /// <summary>
        /// Hugin'e giden "ödenecek toplam" (paketleme ücreti dahil, indirim düşülmüş).
        /// </summary>
        public static decimal ComputeHuginPayable(decimal productSubtotal, decimal globalDiscount, decimal serviceFeeInclusive)
            => ComputeGrandTotal(productSubtotal, globalDiscount, serviceFeeInclusive);

        /// <summary>İndirim uygulanıyorsa Hugin'e giden o kalemin <b>Discount</b> değeri (brüte göre sınırlı). İndirim yoksa 0.</summary>
        public static decimal DiscountForHuginPayload(decimal productSubtotal, decimal globalDiscount)
            => CapDiscountToSubtotal(productSubtotal, globalDiscount);
    }
}
