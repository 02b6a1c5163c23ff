/*
 * Turns a sale's content into a PC-Link JSON body of items, one per sale line, and payments. The
 * payments are a VOUCHER entry for the meal amount plus a CASH entry when cash is above 0.009. The
 * text is built by hand with a StringBuilder, and names and amounts are quoted through
 * HuginPcLinkJson.Quote. The JSON is returned only when every line is valid and the rounded line
 * totals equal the rounded meal plus cash within a cent; otherwise an error message is set
 * instead.
 */
using System;
using System.Globalization;
using System.Text;

namespace BrilaTro.Services
{
    /// <summary>
    /// Yemek Çeki tahsilatını doğrulanmış mali akış için SALE + VOUCHER ödeme gövdesine çevirir.
    /// </summary>
    internal static class HuginSaleVoucherMapper
    {
        public static bool TryBuildCompleteJson(
            HuginShoppingInfoSlipContent content,
            out string json,
            out string error)
        {
            // The outputs are cleared first, so every false return leaves json null with a
            // message.
            json = null;
            error = null;
            if (content == null || content.Lines == null || content.Lines.Count == 0)
            {
                error = "Satış ürün satırı yok.";
                return false;
            }

            if (content.MealAmount <= 0m)
            {
                error = "Yemek kartı tutarı yok.";
                return false;
            }

            StringBuilder body = new StringBuilder();
            body.Append("{\"items\":[");
            for (int i = 0; i < content.Lines.Count; i++)
            {
                HuginShoppingInfoSlipLine ln = content.Lines[i];
                // One invalid line fails the whole build, even after earlier lines were appended.
                if (ln == null || string.IsNullOrWhiteSpace(ln.ProductName) || ln.LineTotal <= 0m)
                {
                    error = "Ürün satırı geçersiz.";
                    return false;
                }

                if (i > 0)
                {
                    body.Append(',');
                }

                // A non-positive quantity is sent as 1, written with up to three decimals: 2.5
                // gives "2.5" and 1 gives "1".
                decimal qty = ln.Quantity <= 0m ? 1m : ln.Quantity;
                // The VAT rate is rounded to a whole percent, so 7.5 gives 8 and 0.4 gives 0.
                // Negative results are clamped to 0.
                int vatPercent = (int)decimal.Round(ln.VatRate, 0, MidpointRounding.AwayFromZero);
                if (vatPercent < 0)
                {
                    vatPercent = 0;
                }

                body.Append("{\"name\":").Append(HuginPcLinkJson.Quote(ln.ProductName.Trim()));
                // Amounts are sent as quoted JSON strings with two decimals in invariant culture,
                // not as JSON numbers.
                body.Append(",\"amount\":").Append(HuginPcLinkJson.Quote(Money(ln.LineTotal)));
                body.Append(",\"vatRate\":").Append(vatPercent.ToString(CultureInfo.InvariantCulture));
                body.Append(",\"quantity\":").Append(HuginPcLinkJson.Quote(qty.ToString("0.###", CultureInfo.InvariantCulture)));
                body.Append(",\"unitPrice\":").Append(HuginPcLinkJson.Quote(Money(ln.UnitPrice)));
                body.Append('}');
            }

            body.Append("],\"payments\":[{\"type\":").Append(HuginPcLinkJson.Quote("VOUCHER"));
            body.Append(",\"amount\":").Append(HuginPcLinkJson.Quote(Money(content.MealAmount)));
            body.Append('}');
            // Cash of 0.009 or less gets no CASH entry but is still counted in the total check
            // below.
            if (content.CashAmount > 0.009m)
            {
                body.Append(",{\"type\":").Append(HuginPcLinkJson.Quote("CASH"));
                body.Append(",\"amount\":").Append(HuginPcLinkJson.Quote(Money(content.CashAmount)));
                body.Append('}');
            }

            body.Append("]}");

            // The balance check runs after the body is built. For example, lines of 30.00 and
            // 20.00 with meal 45.00 and cash 5.00 balance, while cash 4.99 leaves a 0.01 gap and
            // fails.
            decimal lineSum = 0m;
            for (int i = 0; i < content.Lines.Count; i++)
            {
                if (content.Lines[i] != null)
                {
                    lineSum += content.Lines[i].LineTotal;
                }
            }

            decimal payTotal = decimal.Round(content.MealAmount + content.CashAmount, 2, MidpointRounding.AwayFromZero);
            lineSum = decimal.Round(lineSum, 2, MidpointRounding.AwayFromZero);
            if (Math.Abs(lineSum - payTotal) >= 0.01m)
            {
                error = "Yemek kartı ve nakit toplamı ürün satırlarıyla eşleşmiyor.";
                return false;
            }

            json = body.ToString();
            return true;
        }

        /// <summary>
        /// Rounds to cents away from zero and formats with a dot, so 12.345 gives "12.35".
        /// </summary>
        private static string Money(decimal amount)
        {
            return decimal.Round(amount, 2, MidpointRounding.AwayFromZero)
                .ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
