/*
 * Decodes 13-digit scale labels using a per-brand definition that gives a start code, 1-based
 * positions for the product code and value fields, a divisor, and whether the value is a price or
 * a weight. TryParseForSales first sorts out codes that do not belong to the definition as
 * NotApplicable, so only codes carrying its start code can come back as Invalid. TryParse fills a
 * result with a Turkish message for each failure, or with the product barcode, the computed value
 * and the weight in kilograms and grams.
 */
using System;
using System.Globalization;

namespace BrilaTro.Services
{
    public static class ScaleBrandBarcodeParser
    {
        public static ScaleBrandParseStatus TryParseForSales(
            ScaleBarcodeDefinition def,
            string barcode,
            out ScaleBarcodeResult result)
        {
            result = null;
            if (def == null)
                return ScaleBrandParseStatus.NotApplicable;

            var raw = (barcode ?? string.Empty).Trim();
            if (raw.Length != 13 || !IsAllDigits(raw))
                return ScaleBrandParseStatus.NotApplicable;

            // A blank StartCode skips this filter, so every 13-digit code reaches TryParse, which
            // then reports the empty start code as Invalid.
            if (!string.IsNullOrWhiteSpace(def.StartCode)
                && !raw.StartsWith(def.StartCode.Trim(), StringComparison.Ordinal))
                return ScaleBrandParseStatus.NotApplicable;

            return TryParse(def, raw, out result)
                ? ScaleBrandParseStatus.Parsed
                : ScaleBrandParseStatus.Invalid;
        }

        public static bool TryParse(ScaleBarcodeDefinition def, string barcode, out ScaleBarcodeResult result)
        {
            // The result is created before any check so a caller can read ErrorMessage on every
            // failure path; RawBarcode is replaced by the trimmed text once def is known.
            result = new ScaleBarcodeResult { RawBarcode = barcode ?? string.Empty, IsValid = false };
            if (def == null)
            {
                result.ErrorMessage = "Terazi barkod formatı seçilmedi.";
                return false;
            }

            result.BrandDefinitionId = def.Id;
            result.BrandName = def.BrandName ?? string.Empty;

            var raw = (barcode ?? string.Empty).Trim();
            result.RawBarcode = raw;

            if (raw.Length != 13 || !IsAllDigits(raw))
            {
                result.ErrorMessage = "Barkod uzunluğu hatalı. EAN-13 barkod 13 rakamdan oluşmalıdır.";
                return false;
            }

            var startCode = (def.StartCode ?? string.Empty).Trim();
            if (startCode.Length == 0 || !IsAllDigits(startCode))
            {
                result.ErrorMessage = "Başlangıç kodu geçersiz. Rakamlardan oluşan bir başlangıç kodu girin.";
                return false;
            }

            if (!raw.StartsWith(startCode, StringComparison.Ordinal))
            {
                result.ErrorMessage = "Barkod başlangıç kodu uyuşmuyor. Beklenen başlangıç: " + startCode;
                return false;
            }

            // The check digit is verified only when the definition enables it; on failure the
            // digit that was read is still recorded for display.
            if (def.CheckDigitEnabled && !ScaleBarcodeParser.IsValidEan13(raw))
            {
                result.CheckDigit = raw[12] - '0';
                result.ErrorMessage = "EAN-13 kontrol hanesi hatalı.";
                return false;
            }

            if (!TrySlice(raw, def.ProductCodeStart, def.ProductCodeLength, out var productCode))
            {
                result.ErrorMessage = "Ürün kodu ayrıştırılamadı. Ürün kodu başlangıç/uzunluk ayarlarını kontrol edin.";
                return false;
            }

            if (!TrySlice(raw, def.ValueStart, def.ValueLength, out var valuePart))
            {
                result.ErrorMessage = def.IsPriceType
                    ? "Tutar alanı geçersiz. Tutar başlangıç/uzunluk ayarlarını kontrol edin."
                    : "Ağırlık alanı geçersiz. Ağırlık başlangıç/uzunluk ayarlarını kontrol edin.";
                return false;
            }

            // NumberStyles.None accepts bare digits only, which TrySlice has already guaranteed,
            // so a leading-zero field such as "01250" parses as 1250.
            if (!decimal.TryParse(valuePart, NumberStyles.None, CultureInfo.InvariantCulture, out var rawNum))
            {
                result.ErrorMessage = def.IsPriceType ? "Tutar alanı geçersiz." : "Ağırlık alanı geçersiz.";
                return false;
            }

            if (def.Divisor <= 0)
            {
                result.ErrorMessage = "Bölen geçersiz. Sıfırdan büyük bir bölen girin.";
                return false;
            }

            // For example, a value field "01250" with divisor 1000 gives 1.25 kg, and the same
            // field with divisor 100 as a price gives 12.50.
            var computedValue = rawNum / def.Divisor;
            if (computedValue <= 0)
            {
                result.ErrorMessage = def.IsPriceType
                    ? "Tutar değeri geçersiz (sıfır). İşlem yapılmadı."
                    : "Ağırlık değeri geçersiz (sıfır). İşlem yapılmadı.";
                return false;
            }

            result.BrandProductCode = productCode;
            result.ValuePart = valuePart;
            result.Divisor = def.Divisor;
            result.ComputedValue = computedValue;
            // The start code and product code are joined to form the lookup barcode: start "27"
            // with product "01234" gives "2701234", without the value digits or the check digit.
            result.ProductBarcode = startCode + productCode;
            result.WeightPart = def.IsPriceType ? string.Empty : valuePart;
            result.CheckDigit = raw[12] - '0';

            if (def.IsPriceType)
            {
                result.IsPriceBarcode = true;
                result.PriceAmount = computedValue;
                result.WeightGrams = 0;
                result.WeightKg = 0;
            }
            else
            {
                result.IsPriceBarcode = false;
                result.PriceAmount = 0;
                result.WeightKg = computedValue;
                var grams = computedValue * 1000m;
                // Grams are rounded half away from zero, so 0.0125 kg becomes 12.5 g and is stored
                // as 13.
                result.WeightGrams = (int)decimal.Round(grams, 0, MidpointRounding.AwayFromZero);
            }

            result.IsValid = true;
            result.ErrorMessage = null;
            return true;
        }

        /// <summary>
        /// Positions are 1-based: start 3 with length 5 reads characters 3 to 7. A zero or negative
        /// argument, a slice running past the end, or any non-digit character makes it fail.
        /// </summary>
        private static bool TrySlice(string raw, int startOneBased, int length, out string slice)
        {
            slice = null;
            if (startOneBased < 1 || length < 1)
                return false;

            var start = startOneBased - 1;
            if (start + length > raw.Length)
                return false;

            slice = raw.Substring(start, length);
            return slice.Length > 0 && IsAllDigits(slice);
        }

        private static bool IsAllDigits(string s)
        {
            if (string.IsNullOrEmpty(s))
                return false;
            for (var i = 0; i < s.Length; i++)
            {
                if (s[i] < '0' || s[i] > '9')
                    return false;
            }
            return true;
        }
    }
}
