/*
 * Splits POS input written as quantity*code into a positive quantity and the text after the
 * separator, and formats quantities back for display. TrySplit relies on TryParseQuantity, which
 * accepts comma or dot decimals. IsPrefixOnly is true when only the quantity part was typed.
 * FormatWaitingHint builds its message from FormatQuantityText.
 */
using System;
using System.Globalization;

namespace BrilaTro.Services
{
    /// <summary>POS'ta <c>2*barkod</c> / <c>1*4560000</c> yazımı — barkod okutulunca ardından adet uygulanır.</summary>
    internal static class PosQuantityPrefix
    {
        public const char Separator = '*';

        public static bool TrySplit(string raw, out decimal quantity, out string remainder)
        {
            quantity = 0m;
            // On any false return, remainder keeps the untrimmed raw input (empty for null); only
            // a successful split trims it to the text after the separator.
            remainder = raw ?? string.Empty;
            var text = remainder.Trim();
            if (text.Length == 0)
                return false;

            var sepIndex = text.IndexOf(Separator);
            // A missing separator gives -1 and a leading one gives 0, so "*123" is rejected
            // because it has no quantity.
            if (sepIndex <= 0)
                return false;

            var qtyText = text.Substring(0, sepIndex).Trim();
            if (qtyText.Length == 0)
                return false;

            if (!TryParseQuantity(qtyText, out quantity) || quantity <= 0m)
            {
                quantity = 0m;
                return false;
            }

            remainder = text.Substring(sepIndex + 1).Trim();
            return true;
        }

        public static bool IsPrefixOnly(string raw)
            => TrySplit(raw, out _, out var r) && r.Length == 0;

        public static string FormatQuantityText(decimal quantity)
        {
            // Whole numbers print with no decimals, so 3 shows as "3"; 2.5 shows as "2,5" with the
            // Turkish comma.
            if (quantity == decimal.Truncate(quantity))
                return decimal.Truncate(quantity).ToString("0", CultureInfo.InvariantCulture);
            return quantity.ToString("0.###", CultureInfo.GetCultureInfo("tr-TR"));
        }

        public static string FormatWaitingHint(decimal quantity)
            => FormatQuantityText(quantity) + " adet bekleniyor";

        public static bool TryParseQuantity(string text, out decimal quantity)
        {
            quantity = 0m;
            text = (text ?? string.Empty).Trim().Replace(" ", string.Empty);
            if (text.Length == 0)
                return false;

            var comma = text.LastIndexOf(',');
            var dot = text.LastIndexOf('.');
            // When both marks appear, the later one is the decimal point: "1.234,5" becomes
            // "1234.5", and "1,234.5" also becomes "1234.5".
            if (comma >= 0 && dot >= 0)
            {
                text = comma > dot
                    ? text.Replace(".", string.Empty).Replace(',', '.')
                    : text.Replace(",", string.Empty);
            }
            else if (comma >= 0)
            {
                text = text.Replace(',', '.');
            }

            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out quantity);
        }
    }
}
