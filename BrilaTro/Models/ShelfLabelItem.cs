/*
 * Builds one shelf-label row from a local product and turns its raw values into the text pieces a
 * label layout prints. The constructor copies and trims product fields and clamps the number of
 * copies. The read-only properties split the price into integer and cent parts, build a per-unit
 * price, normalize origin text and reparse dates into day.month.year form. All numbers use one
 * fixed Turkish-style format. Clone gives an editable copy that still shares the same Product
 * reference.
 */
using System;
using System.Globalization;

namespace BrilaTro.Models
{
    /// <summary>
    /// PLU raf etiketi yazdırma için ürün satırı. Seçili ürünlerden üretilir.
    /// </summary>
    public sealed class ShelfLabelItem
    {
        /// <summary>
        /// May be null; Id then reads 0, and the text fields keep their defaults.
        /// </summary>
        public LocalProduct Product { get; set; }

        /// <summary>Ürün kimliği (ürün yoksa 0).</summary>
        public long Id => Product?.Id ?? 0L;
        public string Name { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public decimal Price { get; set; }
        public string Unit { get; set; } = "Adet";
        public decimal VatRate { get; set; }
        public int Quantity { get; set; } = 1;
        public string Origin { get; set; } = string.Empty;
        public string PriceDate { get; set; } = string.Empty;
        public string PrintDate { get; set; } = string.Empty;

        /// <summary>
        /// Used for tr-TR upper-casing, where "i" becomes "İ", and as the first culture tried when
        /// parsing dates.
        /// </summary>
        public static readonly CultureInfo TrCulture = CultureInfo.GetCultureInfo("tr-TR");

        /// <summary>
        /// Hand-built format with comma decimals, dot grouping and the lira sign. Because it does
        /// not depend on the machine culture, prices print the same on every machine.
        /// </summary>
        public static readonly NumberFormatInfo TrNumberFormat = new NumberFormatInfo
        {
            NumberDecimalSeparator = ",",
            NumberGroupSeparator = ".",
            CurrencyDecimalSeparator = ",",
            CurrencyGroupSeparator = ".",
            CurrencySymbol = "₺"
        };

        /// <summary>
        /// Fixed glyph for a remove button in the label list.
        /// </summary>
        public string DeleteText => "×";

        /// <summary>
        /// Leaves every default in place: unit "Adet", quantity 1 and empty texts. Clone builds its
        /// copy through this form.
        /// </summary>
        public ShelfLabelItem() { }

        public ShelfLabelItem(LocalProduct p, int quantity = 1)
        {
            Product = p;
            // Copies are clamped to 1 through 999, so 0 becomes 1 and 5000 becomes 999.
            Quantity = Math.Max(1, Math.Min(quantity, 999));
            if (p != null)
            {
                Name = (p.Name ?? string.Empty).Trim();
                Barcode = (p.Barcode ?? string.Empty).Trim();
                Code = (p.Code ?? string.Empty).Trim();
                Price = p.Price;
                Unit = string.IsNullOrWhiteSpace(p.Unit) ? "Adet" : p.Unit.Trim();
                VatRate = p.VatRate;
                Origin = (p.Origin ?? string.Empty).Trim();
                PriceDate = (p.PriceDate ?? string.Empty).Trim();
                // Taken when the row is built, not at print time, and only when a product is
                // given.
                PrintDate = DateTime.Now.ToString("dd.MM.yyyy");
            }
        }

        public string PriceIntegerPart
        {
            get
            {
                // Rounding before truncation keeps the integer part and the cents consistent. For
                // example 9.995 rounds away from zero to 10.00, which gives "10" and ",00" rather
                // than "9" with 100 cents. Grouping turns 1234 into "1.234".
                decimal rounded = Math.Round(Price, 2, MidpointRounding.AwayFromZero);
                decimal integer = Math.Truncate(rounded);
                return integer.ToString("#,##0", TrNumberFormat);
            }
        }

        public string PriceDecimalPart
        {
            get
            {
                decimal rounded = Math.Round(Price, 2, MidpointRounding.AwayFromZero);
                decimal integer = Math.Truncate(rounded);
                // Abs keeps the cents positive for a negative price, so -3.45 gives an integer
                // part of "-3" and cents of ",45".
                int cents = (int)Math.Round((Math.Abs(rounded - integer)) * 100);
                return "," + cents.ToString("00", TrNumberFormat);
            }
        }

        /// <summary>
        /// For example 1234.5 gives "1.234,50 ₺".
        /// </summary>
        public string FormattedPrice => Price.ToString("N2", TrNumberFormat) + " ₺";

        /// <summary>
        /// Birim fiyat metni, ör. "145,55 ₺/KG" veya "5,59 ₺/LT".
        /// </summary>
        public string UnitPriceFormatted
        {
            get
            {
                // Units are matched after tr-TR upper-casing, so "litre" becomes "LİTRE"; this is
                // why both dotted and dotless spellings are listed.
                var u = (Unit ?? string.Empty).Trim().ToUpper(TrCulture);
                if (u == "KG" || u == "KILOGRAM" || u == "KİLOGRAM")
                    return Price.ToString("N2", TrNumberFormat) + " ₺/KG";
                if (u == "LT" || u == "L" || u == "LİTRE" || u == "LITRE")
                    return Price.ToString("N2", TrNumberFormat) + " ₺/LT";
                // Gram and millilitre prices are multiplied by 1000 to give a per-kilo or
                // per-litre price, so 0.15 per GR shows "150,00 ₺/KG".
                if (u == "GR" || u == "GRAM")
                    return (Price * 1000m).ToString("N2", TrNumberFormat) + " ₺/KG";
                if (u == "ML" || u == "MILILITRE" || u == "MİLİLİTRE")
                    return (Price * 1000m).ToString("N2", TrNumberFormat) + " ₺/LT";
                if (u == "ADET" || u == "AD." || u == "AD" || u == "PK" || u == "PAKET")
                    return Price.ToString("N2", TrNumberFormat) + " ₺/ADET";
                // Any other non-blank unit is shown upper-cased as given; only a blank unit gives
                // "-".
                if (!string.IsNullOrWhiteSpace(Unit))
                    return Price.ToString("N2", TrNumberFormat) + " ₺/" + Unit.Trim().ToUpper(TrCulture);
                return "-";
            }
        }

        public string VatFormatted
        {
            get
            {
                // A zero or negative rate shows "-". The "0.##" pattern drops trailing zeros, so 8
                // gives "%8" and 1.5 gives "%1,5".
                if (VatRate > 0)
                    return "%" + VatRate.ToString("0.##", TrNumberFormat);
                return "-";
            }
        }

        public string CleanOrigin
        {
            get
            {
                // Blank or "-" means no origin and gives empty text, which also makes HasOrigin
                // false.
                if (string.IsNullOrWhiteSpace(Origin) || Origin.Trim() == "-")
                    return string.Empty;

                string o = Origin.Trim().ToUpper(TrCulture);
                // Normalize variants to full "TÜRKİYE".
                if (o == "TR" || o == "TUR" || o == "TURKEY" || o == "TÜRKİYE" || o == "TURKIYE")
                    return "TÜRKİYE";
                // Every other origin comes back trimmed and upper-cased by tr-TR rules.
                return o;
            }
        }

        public string OriginFormatted => CleanOrigin;

        public string CleanPriceDate
        {
            get
            {
                // Blank or "-" gives empty text. Otherwise tr-TR parsing is tried first, so
                // day-first text is read day-first before the invariant reading is tried. Text
                // that neither culture can parse is returned trimmed, as typed.
                if (string.IsNullOrWhiteSpace(PriceDate) || PriceDate.Trim() == "-")
                    return string.Empty;

                DateTime dt;
                if (DateTime.TryParse(PriceDate, TrCulture, DateTimeStyles.None, out dt) ||
                    DateTime.TryParse(PriceDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                {
                    return dt.ToString("dd.MM.yyyy");
                }
                return PriceDate.Trim();
            }
        }

        public string PriceDateFormatted => CleanPriceDate;

        /// <summary>
        /// Unlike CleanPriceDate, a blank PrintDate falls back to today's date, so a row built
        /// without a product still prints a date.
        /// </summary>
        public string PrintDateFormatted
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(PrintDate))
                {
                    DateTime dt;
                    if (DateTime.TryParse(PrintDate, TrCulture, DateTimeStyles.None, out dt) ||
                        DateTime.TryParse(PrintDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                    {
                        return dt.ToString("dd.MM.yyyy");
                    }
                    return PrintDate.Trim();
                }
                return DateTime.Now.ToString("dd.MM.yyyy");
            }
        }

        public bool HasOrigin => !string.IsNullOrEmpty(CleanOrigin);
        public bool HasPriceDate => !string.IsNullOrEmpty(CleanPriceDate);

        /// <summary>
        /// True for any cleaned origin that contains "TÜRK" or "TURK", which covers every value
        /// CleanOrigin turns into "TÜRKİYE". An empty origin gives false.
        /// </summary>
        public bool IsYerli
        {
            get
            {
                string o = CleanOrigin;
                if (string.IsNullOrEmpty(o)) return false;
                return o == "TÜRKİYE" || o.Contains("TÜRK") || o.Contains("TURK") || o == "TR";
            }
        }

        /// <summary>Toplu etiket düzenleme listesi için kopya.</summary>
        public ShelfLabelItem Clone() =>
            new ShelfLabelItem
            {
                Product = Product,
                Name = Name,
                Barcode = Barcode,
                Code = Code,
                Price = Price,
                Unit = Unit,
                VatRate = VatRate,
                Quantity = Quantity,
                Origin = Origin,
                PriceDate = PriceDate,
                PrintDate = PrintDate,
            };
    }
}
