using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BrilaTro.Services
{
    /// <summary>
    /// Türkçe karakter duyarlı arama (İ/i, ı/I).
    /// tr-TR CompareInfo kullanılır.
    /// </summary>
    public static class TurkishSearchHelper
    {
        private static readonly CultureInfo TrCulture = CultureInfo.GetCultureInfo("tr-TR");

        /// <summary>
        /// Kaynak metin sorgu içeriyor mu (Türkçe duyarlı, küçük/büyük harf yok sayılır).
        /// Boş sorgu her zaman true döndürür.
        /// </summary>
        public static bool ContainsTurkish(string source, string query)
        {
            // A null or empty query matches everything, even when the source is null.
            if (string.IsNullOrEmpty(query)) return true;
            if (string.IsNullOrEmpty(source)) return false;

            // tr-TR karşılaştırma ile I/İ sorununu çöz
            try
            {
                // Up to three tries in order: tr-TR case-insensitive, then ordinal ignore-case,
                // then both sides normalized to ASCII. Example: "ŞEKER" matches "seker" only at
                // the last step.
                if (TrCulture.CompareInfo.IndexOf(source, query, CompareOptions.IgnoreCase) >= 0)
                    return true;
            }
            catch { }

            if (source.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            // Fallback: manuel normalize
            return NormalizeForSearch(source).IndexOf(
                NormalizeForSearch(query), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Sorgu boşlukla ayrılmışsa: TÜM kelimeler kaynakta olmalı (AND mantığı).
        /// </summary>
        public static bool MatchesAllWords(string source, string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return true;
            if (string.IsNullOrWhiteSpace(source)) return false;

            // Splits only on spaces, so tabs stay inside a word.
            var words = query.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length <= 1) return ContainsTurkish(source, query.Trim());

            return words.All(w => ContainsTurkish(source, w));
        }

        /// <summary>
        /// Ürünü barkod, kod veya ad üzerinden filtrele. Barkod ve kod doğrulama boşluk içermez;
        /// bu yüzden tüm sorgu önce barkod/kod'da aranır, yoksa kelime arama yapılır.
        /// </summary>
        public static bool MatchesProduct(string name, string barcode, string code, IEnumerable<string> altBarcodes, string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return true;

            var trimmed = query.Trim();

            // Barkod veya kod tam sorgu ile eşleşiyor mu?
            if (!string.IsNullOrEmpty(barcode) && ContainsTurkish(barcode, trimmed)) return true;
            if (!string.IsNullOrEmpty(code) && ContainsTurkish(code, trimmed)) return true;
            if (altBarcodes != null && altBarcodes.Any(b => !string.IsNullOrEmpty(b) && ContainsTurkish(b, trimmed))) return true;

            // Kelime arama: HER kelime ad, barkod veya kod'da bulunmalı
            var words = trimmed.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;

            // Each word may match a different field. Example: "elma 869" matches the name "Elma"
            // together with a barcode that contains "869".
            return words.All(w =>
                (!string.IsNullOrEmpty(name) && ContainsTurkish(name, w)) ||
                (!string.IsNullOrEmpty(barcode) && ContainsTurkish(barcode, w)) ||
                (!string.IsNullOrEmpty(code) && ContainsTurkish(code, w)) ||
                (altBarcodes != null && altBarcodes.Any(b => !string.IsNullOrEmpty(b) && ContainsTurkish(b, w))));
        }

        /// <summary>
        /// Ürün eşleşme önceliği döndürür (sıralama için):
        ///   0 = barkod tam eşleşmesi  → her zaman en üstte
        ///   1 = kod tam eşleşmesi
        ///   2 = ad başlangıç eşleşmesi (StartsWith)
        ///   3 = ad içinde geçiyor (Contains)
        ///   4 = filtresiz (boş sorgu)
        /// </summary>
        public static int GetMatchRank(string name, string barcode, string code, IEnumerable<string> altBarcodes, string query)
        {
            // Lower ranks sort first; a blank query gives 4, the same as no match.
            if (string.IsNullOrWhiteSpace(query)) return 4;
            var q = query.Trim();

            // Barkod tam eşleşmesi → her zaman ilk sırada
            if (string.Equals(barcode, q, StringComparison.OrdinalIgnoreCase)) return 0;
            // Exact matches compare ordinally with case ignored, so Turkish İ/i differences aren't
            // treated as equal here, unlike in the rank-3 check.
            if (altBarcodes != null && altBarcodes.Any(b => string.Equals(b, q, StringComparison.OrdinalIgnoreCase))) return 0;
            // Kod tam eşleşmesi
            if (string.Equals(code, q, StringComparison.OrdinalIgnoreCase)) return 1;
            // Ad başlangıcı veya içinde
            if (!string.IsNullOrEmpty(name))
            {
                // StartsWith uses the current culture and not tr-TR, so rank 2 depends on the
                // machine's locale.
                if (name.StartsWith(q, StringComparison.CurrentCultureIgnoreCase)) return 2;
                if (ContainsTurkish(name, q)) return 3;
            }
            return 4;
        }

        /// <summary>
        /// Türkçe karakterleri ASCII karşılıklarına normalize et.
        /// I→i, İ→i, ı→i, ğ→g, ü→u, ş→s, ö→o, ç→c
        /// </summary>
        public static string NormalizeForSearch(string text)
        {
            // Each character maps to exactly one character, so positions in the output match
            // positions in the input.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                var c = text[i];
                switch (c)
                {
                    case 'I': case 'i': case 'İ': case 'ı': sb.Append('i'); break;
                    case 'Ğ': case 'ğ': sb.Append('g'); break;
                    case 'Ü': case 'ü': sb.Append('u'); break;
                    case 'Ş': case 'ş': sb.Append('s'); break;
                    case 'Ö': case 'ö': sb.Append('o'); break;
                    case 'Ç': case 'ç': sb.Append('c'); break;
                    default: sb.Append(char.ToLowerInvariant(c)); break;
                }
            }
            return sb.ToString();
        }
    }
}
