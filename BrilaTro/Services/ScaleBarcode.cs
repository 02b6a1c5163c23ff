/*
 * Reads in-store scale labels and stores brand-specific scale barcode layouts. ScaleBarcodeParser
 * accepts only 13-digit codes that start with '2' and pass the EAN-13 check. It splits them at
 * fixed positions into a 7-digit product part and a 5-digit amount, which it reads as grams or,
 * when the ScaleBarcodeAsPrice app setting is true, as a price in hundredths. ScaleBarcodeResult
 * carries those parts and derives Prefix and ProductCode from them. ScaleBarcodeDefinitionStore
 * keeps user-defined layouts in a SQLite table, creating or extending the schema on every call and
 * keeping at most one definition active through Save. FindProductByScaleCode then looks up an
 * active product by the candidate keys a caller extracts.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    /// <summary>
    /// EAN-13 ağırlık etiket çözümleyici (terazi barkodları).
    /// 7 hane ürün kodu + 5 hane ağırlık + 1 hane kontrol rakamı = 13 hane.
    /// </summary>
    public sealed class ScaleBarcodeResult
    {
        /// <summary>
        /// On success this holds the trimmed barcode. On failure it keeps the input exactly as
        /// given, with null turned into "".
        /// </summary>
        public string RawBarcode { get; set; }

        /// <summary>13 haneli barkodun ilk 7 hanesi (Products.Barcode ile eşleştirilir).</summary>
        public string ProductBarcode { get; set; }

        /// <summary>5 haneli ağırlık kodu (gramaj).</summary>
        public string WeightPart { get; set; }

        /// <summary>Ağırlık gram cinsinden (00030 → 30 gr).</summary>
        public int WeightGrams { get; set; }

        /// <summary>Ağırlık kg cinsinden (1.2 kg ise 1,2).</summary>
        public decimal WeightKg { get; set; }

        /// <summary>EAN-13 kontrol rakamı (son hane).</summary>
        public int CheckDigit { get; set; }

        /// <summary>
        /// Set to true only by a successful TryParse.
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// Null both on success and when the input is not a scale barcode at all. It is set only
        /// when a scale-shaped code fails the check digit or has a zero amount, which lets callers
        /// tell "not a scale label" apart from "bad scale label".
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Tutar tipi tartı barkodu (örn. 2820026007690) - <see cref="PriceAmount"/> satır satış fiyatını belirler.
        /// Bu modda barkod üzerindeki tutar hanesi **fiyat** olarak kullanılır (örn. 600,76 ₺).
        /// </summary>
        public bool IsPriceBarcode { get; set; }

        /// <summary>Tutar tipi barkoddan çözülen TL (son 5 hane / 100).</summary>
        public decimal PriceAmount { get; set; }

        /// <summary>Çözülen terazi tanım kaydı Id'si (varsa).</summary>
        public long BrandDefinitionId { get; set; }

        /// <summary>Çözülen terazi markası (varsa).</summary>
        public string BrandName { get; set; }

        /// <summary>Üretici ürün kısa kodu (varsa). Boşsa <see cref="ProductCode"/> fallback'e düşer.</summary>
        public string BrandProductCode { get; set; }

        /// <summary>Tanımdaki ValueStart/ValueLength ile okunan ham değer (ör. tutar tipinde hane).</summary>
        public string ValuePart { get; set; }

        /// <summary>Tanımdaki Divisor.</summary>
        public decimal Divisor { get; set; }

        /// <summary>ValuePart / Divisor (tip = Tutar ise TL, Ağırlık ise kg).</summary>
        public decimal ComputedValue { get; set; }

        /// <summary>
        /// The first two digits of the product part, for example "28" for "2812345". Shorter values
        /// are returned whole.
        /// </summary>
        public string Prefix
        {
            get
            {
                string code = ProductBarcode ?? string.Empty;
                if (code.Length < 2) return code;
                return code.Substring(0, 2);
            }
        }

        /// <summary>
        /// A brand product code, when present, takes priority. Otherwise this is the last five
        /// digits of the 7-digit product part, so "2812345" gives "12345".
        /// </summary>
        public string ProductCode
        {
            get
            {
                if (!string.IsNullOrEmpty(BrandProductCode)) return BrandProductCode;
                string code = ProductBarcode ?? string.Empty;
                if (code.Length < 5) return code;
                return code.Substring(code.Length - 5);
            }
        }
    }

    public static class ScaleBarcodeParser
    {
        /// <summary>13 haneli sayısal barkod (terazi formatı denemesine elverişli).</summary>
        public static bool IsDefinedScaleFormat(string barcode)
        {
            string clean = (barcode ?? string.Empty).Trim();
            // Scale labels use the in-store prefixes 20-29; a retail EAN such as 869… is not one.
            return clean.Length == 13 && IsAllDigits(clean) && clean[0] == '2';
        }

        /// <summary>
        /// Returns false with a null ErrorMessage for anything that is not 13 digits starting with
        /// '2'. It returns false with a message for a failed check digit or a zero amount. On
        /// success exactly one of the weight fields or PriceAmount is filled, depending on the app
        /// setting read on every call.
        /// </summary>
        public static bool TryParse(string barcode, out ScaleBarcodeResult result)
        {
            result = new ScaleBarcodeResult { RawBarcode = barcode ?? string.Empty, IsValid = false };

            string clean = (barcode ?? string.Empty).Trim();
            if (!IsDefinedScaleFormat(clean))
            {
                result.ErrorMessage = null;
                return false;
            }

            if (!IsValidEan13(clean))
            {
                result.ErrorMessage = "Terazi barkodu geçersiz.";
                return false;
            }

            // Fixed split: digits 1-7 are the product part, digits 8-12 the amount, and digit 13
            // the check digit.
            string productCode = clean.Substring(0, 7);
            string weightPart = clean.Substring(7, 5);
            int checkDigit = clean[12] - '0';

            int amount;
            // NumberStyles.None accepts digits only. An all-zero amount such as "00000" is
            // rejected, although the product and amount parts are still put on the result for
            // display.
            if (!int.TryParse(weightPart, NumberStyles.None, CultureInfo.InvariantCulture, out amount) || amount <= 0)
            {
                result.ProductBarcode = productCode;
                result.WeightPart = weightPart;
                result.CheckDigit = checkDigit;
                result.WeightGrams = 0;
                result.WeightKg = 0m;
                result.ErrorMessage = "Tartım miktarı geçersiz.";
                return false;
            }

            result.RawBarcode = clean;
            result.ProductBarcode = productCode;
            result.WeightPart = weightPart;
            result.CheckDigit = checkDigit;

            bool scaleBarcodeAsPrice = false;
            string priceFlag = ConfigurationManager.AppSettings["ScaleBarcodeAsPrice"];
            if (!string.IsNullOrWhiteSpace(priceFlag))
                bool.TryParse(priceFlag.Trim(), out scaleBarcodeAsPrice);

            if (scaleBarcodeAsPrice)
            {
                // Tutar tartı barkodunda son 5 hane tutar (örn. 60076 → 600,76 ₺).
                result.IsPriceBarcode = true;
                // Example: an amount part of "01250" gives 12.50 here.
                result.PriceAmount = amount / 100m;
                result.WeightGrams = 0;
                result.WeightKg = 0m;
            }
            else
            {
                result.IsPriceBarcode = false;
                result.PriceAmount = 0m;
                // Example: an amount part of "01250" gives 1250 grams, or 1.25 kg.
                result.WeightGrams = amount;
                result.WeightKg = amount / 1000m;
            }

            result.IsValid = true;
            result.ErrorMessage = null;
            return true;
        }

        /// <summary>
        /// Standard EAN-13 check: the first 12 digits are weighted 1,3,1,3… from the left and
        /// summed, and the check digit makes the total a multiple of ten.
        /// </summary>
        public static bool IsValidEan13(string barcode)
        {
            string clean = (barcode ?? string.Empty).Trim();
            if (clean.Length != 13 || !IsAllDigits(clean))
                return false;

            int sum = 0;
            for (int i = 0; i < 12; i++)
            {
                int digit = clean[i] - '0';
                sum += (i % 2 == 0) ? digit : digit * 3;
            }

            // A sum of 94 gives (10-4)%10 = 6. The outer modulo keeps a sum of 90 at 0 instead of
            // 10.
            int checkDigit = (10 - (sum % 10)) % 10;
            int actual = clean[12] - '0';
            return checkDigit == actual;
        }

        /// <summary>
        /// A plain ASCII range check, so Unicode digits from other scripts that char.IsDigit would
        /// accept are rejected here.
        /// </summary>
        private static bool IsAllDigits(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] < '0' || s[i] > '9')
                    return false;
            }
            return true;
        }
    }

    /// <summary>Tutar / Ağırlık tipi tartı.</summary>
    public static class ScaleBarcodeValueTypes
    {
        public const string Weight = "WEIGHT";
        public const string Price = "PRICE";

        /// <summary>
        /// PRICE in any case maps to "Tutar". Every other value, including null, maps to "Ağırlık".
        /// FromDisplay reverses this, so unknown display text becomes WEIGHT.
        /// </summary>
        public static string Display(string valueType)
        {
            return string.Equals(valueType, Price, StringComparison.OrdinalIgnoreCase) ? "Tutar" : "Ağırlık";
        }

        public static string FromDisplay(string display)
        {
            return string.Equals((display ?? "").Trim(), "Tutar", StringComparison.OrdinalIgnoreCase)
                ? Price
                : Weight;
        }
    }

    /// <summary>Kullanıcı tanımlı terazi barkod formatı (marka bazlı konumlar).</summary>
    public sealed class ScaleBarcodeDefinition
    {
        public long Id { get; set; }
        public string BrandName { get; set; }
        public string BarcodeType { get; set; } = "EAN-13";

        /// <summary>Opsiyonel sabit başlangıç (ör. "26"). Doluysa barkodun başı bu değerle eşleşmeli.</summary>
        public string StartCode { get; set; }

        /// <summary>1-based, dahil. Ürün kodu konumu.</summary>
        public int ProductCodeStart { get; set; }

        /// <summary>Ürün kodu uzunluğu.</summary>
        public int ProductCodeLength { get; set; }

        /// <summary>1-based, dahil. Tutar/ağırlık konumu.</summary>
        public int ValueStart { get; set; }

        /// <summary>Tutar/ağırlık uzunluğu.</summary>
        public int ValueLength { get; set; }

        /// <summary>"WEIGHT" veya "PRICE".</summary>
        public string ValueType { get; set; } = ScaleBarcodeValueTypes.Weight;

        /// <summary>Ağırlık tipi: değer / Divisor = kg. PRICE tipinde: değer / Divisor = TL (örn. 100).</summary>
        public decimal Divisor { get; set; } = 1000m;

        /// <summary>EAN-13 kontrol hanesi (son hane) doğrulansın mı?</summary>
        public bool CheckDigitEnabled { get; set; } = true;

        public bool IsActive { get; set; }

        /// <summary>Örnek barkod — test doğrulamasında kullanılır (opsiyonel).</summary>
        public string ExampleBarcode { get; set; }

        public string UpdatedAt { get; set; }

        public bool IsPriceType
        {
            get { return string.Equals(ValueType, ScaleBarcodeValueTypes.Price, StringComparison.OrdinalIgnoreCase); }
        }

        public ScaleBarcodeDefinition Clone()
        {
            // A shallow copy. Every property is a string or a value type, so changing a property
            // on the copy does not change the original.
            return (ScaleBarcodeDefinition)MemberwiseClone();
        }
    }

    public static class ScaleBarcodeDefinitionStore
    {
        /// <summary>
        /// Column defaults describe a layout with the product code at positions 3-7, the value at
        /// positions 8-12 and a divisor of 1000. Save always supplies every column, so these
        /// defaults apply only to rows inserted by other means.
        /// </summary>
        public const string CreateTableSql = @"
CREATE TABLE IF NOT EXISTS ScaleBarcodeDefinitions (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    BrandName TEXT NOT NULL,
    BarcodeType TEXT NOT NULL DEFAULT 'EAN-13',
    StartCode TEXT,
    ProductCodeStart INTEGER NOT NULL DEFAULT 3,
    ProductCodeLength INTEGER NOT NULL DEFAULT 5,
    ValueStart INTEGER NOT NULL DEFAULT 8,
    ValueLength INTEGER NOT NULL DEFAULT 5,
    ValueType TEXT NOT NULL DEFAULT 'WEIGHT',
    Divisor REAL NOT NULL DEFAULT 1000,
    CheckDigitEnabled INTEGER NOT NULL DEFAULT 1,
    IsActive INTEGER NOT NULL DEFAULT 0,
    ExampleBarcode TEXT,
    UpdatedAt TEXT NOT NULL
);";

        public static void EnsureSchema()
        {
            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            {
                conn.Execute(CreateTableSql);
                // The case-insensitive unique index means "Acme" and "ACME" cannot both exist.
                // Save checks for this first so it can report a readable message.
                conn.Execute("CREATE UNIQUE INDEX IF NOT EXISTS IX_ScaleBarcodeDefinitions_BrandName ON ScaleBarcodeDefinitions(BrandName COLLATE NOCASE);");

                // Eski kurulumlarda ExampleBarcode kolonu yok — eksikse ekle
                int hasExample = conn.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM pragma_table_info('ScaleBarcodeDefinitions') WHERE name = 'ExampleBarcode';");
                if (hasExample == 0)
                    conn.Execute("ALTER TABLE ScaleBarcodeDefinitions ADD COLUMN ExampleBarcode TEXT;");
            }
        }

        public static List<ScaleBarcodeDefinition> GetAll()
        {
            EnsureSchema();
            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            {
                // Active definitions come first, then the rest by brand name.
                return conn.Query<ScaleBarcodeDefinition>(@"
SELECT Id, BrandName, BarcodeType, StartCode, ProductCodeStart, ProductCodeLength,
       ValueStart, ValueLength, ValueType, Divisor, CheckDigitEnabled, IsActive, ExampleBarcode, UpdatedAt
FROM ScaleBarcodeDefinitions
ORDER BY IsActive DESC, BrandName").ToList();
            }
        }

        public static ScaleBarcodeDefinition GetActive()
        {
            EnsureSchema();
            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            {
                // Returns null when no definition is active. If several rows are flagged active,
                // the lowest Id wins.
                return conn.QueryFirstOrDefault<ScaleBarcodeDefinition>(@"
SELECT Id, BrandName, BarcodeType, StartCode, ProductCodeStart, ProductCodeLength,
       ValueStart, ValueLength, ValueType, Divisor, CheckDigitEnabled, IsActive, ExampleBarcode, UpdatedAt
FROM ScaleBarcodeDefinitions
WHERE IsActive != 0
ORDER BY Id
LIMIT 1;");
            }
        }

        /// <summary>
        /// Normalizes the definition in place: it trims the brand and start code, forces the value
        /// type to PRICE or WEIGHT, and stamps UpdatedAt. It then updates the row when Id &gt; 0,
        /// or inserts one and writes the new Id back to def. Everything runs in one transaction, so
        /// a duplicate-name exception disposes it without committing.
        /// </summary>
        public static long Save(ScaleBarcodeDefinition def)
        {
            if (def == null)
                throw new ArgumentNullException("def");

            def.BrandName = (def.BrandName ?? "").Trim();
            if (def.BrandName.Length == 0)
                throw new InvalidOperationException("Terazi markası girin.");

            def.BarcodeType = string.IsNullOrWhiteSpace(def.BarcodeType) ? "EAN-13" : def.BarcodeType.Trim();
            def.StartCode = (def.StartCode ?? "").Trim();
            def.ValueType = string.Equals(def.ValueType, ScaleBarcodeValueTypes.Price, StringComparison.OrdinalIgnoreCase)
                ? ScaleBarcodeValueTypes.Price
                : ScaleBarcodeValueTypes.Weight;
            // This sortable invariant format keeps text ordering the same as time ordering.
            def.UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            EnsureSchema();
            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteTransaction tx = conn.BeginTransaction())
            {
                // The definition's own row is excluded so that re-saving an existing brand is
                // allowed. For a new definition, Id 0 matches no row.
                int dup = conn.ExecuteScalar<int>(
                    "SELECT COUNT(1) FROM ScaleBarcodeDefinitions WHERE BrandName = @BrandName COLLATE NOCASE AND Id <> @Id;",
                    new { def.BrandName, Id = def.Id }, tx);
                if (dup > 0)
                    throw new InvalidOperationException("Bu marka adı zaten kayıtlı: " + def.BrandName);

                if (def.IsActive)
                    conn.Execute("UPDATE ScaleBarcodeDefinitions SET IsActive = 0 WHERE Id <> @Id;", new { Id = def.Id }, tx);

                if (def.Id > 0)
                {
                    conn.Execute(@"
UPDATE ScaleBarcodeDefinitions SET
  BrandName=@BrandName, BarcodeType=@BarcodeType, StartCode=@StartCode,
  ProductCodeStart=@ProductCodeStart, ProductCodeLength=@ProductCodeLength,
  ValueStart=@ValueStart, ValueLength=@ValueLength, ValueType=@ValueType,
  Divisor=@Divisor, CheckDigitEnabled=@CheckDigitEnabled, IsActive=@IsActive, ExampleBarcode=@ExampleBarcode, UpdatedAt=@UpdatedAt
WHERE Id=@Id;",
                        new
                        {
                            def.Id,
                            def.BrandName,
                            def.BarcodeType,
                            def.StartCode,
                            def.ProductCodeStart,
                            def.ProductCodeLength,
                            def.ValueStart,
                            def.ValueLength,
                            def.ValueType,
                            Divisor = (double)def.Divisor,
                            CheckDigitEnabled = def.CheckDigitEnabled ? 1 : 0,
                            IsActive = def.IsActive ? 1 : 0,
                            ExampleBarcode = string.IsNullOrWhiteSpace(def.ExampleBarcode) ? null : def.ExampleBarcode.Trim(),
                            def.UpdatedAt
                        }, tx);
                }
                else
                {
                    // last_insert_rowid runs on the same connection in the same batch, so it
                    // returns this insert's Id.
                    def.Id = conn.ExecuteScalar<long>(@"
INSERT INTO ScaleBarcodeDefinitions
  (BrandName, BarcodeType, StartCode, ProductCodeStart, ProductCodeLength, ValueStart, ValueLength, ValueType, Divisor, CheckDigitEnabled, IsActive, ExampleBarcode, UpdatedAt)
VALUES
  (@BrandName, @BarcodeType, @StartCode, @ProductCodeStart, @ProductCodeLength, @ValueStart, @ValueLength, @ValueType, @Divisor, @CheckDigitEnabled, @IsActive, @ExampleBarcode, @UpdatedAt);
SELECT last_insert_rowid();",
                        new
                        {
                            def.BrandName,
                            def.BarcodeType,
                            def.StartCode,
                            def.ProductCodeStart,
                            def.ProductCodeLength,
                            def.ValueStart,
                            def.ValueLength,
                            def.ValueType,
                            Divisor = (double)def.Divisor,
                            CheckDigitEnabled = def.CheckDigitEnabled ? 1 : 0,
                            IsActive = def.IsActive ? 1 : 0,
                            ExampleBarcode = string.IsNullOrWhiteSpace(def.ExampleBarcode) ? null : def.ExampleBarcode.Trim(),
                            def.UpdatedAt
                        }, tx);
                }
                tx.Commit();
                return def.Id;
            }
        }

        public static void Delete(long id)
        {
            // Ids of zero or less never exist in the table, so the call does nothing for them.
            if (id <= 0L)
                return;
            EnsureSchema();
            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
                conn.Execute("DELETE FROM ScaleBarcodeDefinitions WHERE Id=@id;", new { id });
        }

        /// <summary>Satışta ürün bulmak için <c>Products.Barcode</c> veya <c>Code</c> ile eşleşen ilk kaydı döner.</summary>
        public static LocalProduct FindProductByScaleCode(params string[] candidates)
        {
            if (candidates == null)
                return null;

            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            {
                foreach (string raw in candidates)
                {
                    string key = (raw ?? "").Trim();
                    if (key.Length == 0)
                        continue;

                    // Products with a null IsActive count as active. When one key matches both a
                    // barcode and another product's code, the ORDER BY prefers the barcode match.
                    LocalProduct p = conn.QueryFirstOrDefault<LocalProduct>(@"
SELECT p.Id, p.CloudId, p.ProductGroupId, p.Barcode, p.Code, p.Name, p.Unit, p.Price, p.Price2, p.Price3, p.VatRate,
       p.StockQuantity, p.ImageUrl, p.IsActive, COALESCE(p.IsScaleProduct, 0) AS IsScaleProduct,
       COALESCE(p.AutoScaleEnabled, 0) AS AutoScaleEnabled, p.UpdatedAt
FROM Products p
WHERE COALESCE(p.IsActive, 1) != 0
  AND (trim(COALESCE(p.Barcode,'')) = @key OR trim(COALESCE(p.Code,'')) = @key)
ORDER BY CASE WHEN trim(COALESCE(p.Barcode,'')) = @key THEN 0 ELSE 1 END
LIMIT 1;", new { key });
                    if (p != null)
                        return p;
                }
            }
            return null;
        }
    }
}
