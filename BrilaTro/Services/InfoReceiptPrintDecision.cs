using System;

namespace BrilaTro.Services
{
    /// <summary>
    /// Bilgi fişi (info receipt) basımına karar verir. Mevcut bilgi fişi yazıcı
    /// akışıyla davranış aynı kalır; fiskal satış akışı değiştirilmez.
    /// </summary>
    public static class InfoReceiptPrintDecision
    {
        /// <summary>Karar girdileri.</summary>
        public sealed class Input
        {
            /// <summary>Veresiye (açık hesap) satışıysa <c>true</c>.</summary>
            public bool IsCreditSale { get; set; }
            /// <summary>LocalSettings["PrintInfoReceipt"] = "1" ise <c>true</c>.</summary>
            public bool PrintInfoReceiptEnabled { get; set; }
            /// <summary>LocalSettings["PrintCreditInfoReceipt"] = "1" ise <c>true</c>.</summary>
            public bool PrintCreditInfoReceiptEnabled { get; set; }
            /// <summary>LocalSettings["AskInfoReceiptBeforePrint"] = "1" ise <c>true</c>; aksi hâlde otomatik basım.</summary>
            public bool AskBeforePrint { get; set; }
            /// <summary>Bu satış için fiskal yazar kasada fiş daha önce basıldıysa <c>true</c>; normal nakit/kart yolunda bilgi fişi basılmaz.</summary>
            public bool FiscalReceiptAlreadyIssued { get; set; }
            /// <summary>Bu ödeme akışının satış kimliği (varsa).</summary>
            public string SaleId { get; set; }
            /// <summary>Motorun en son basmış olduğu bilgi fişinin satış kimliği; aynı satışa yönelik ikinci basım önlenir.</summary>
            public string LastPrintedSaleId { get; set; }
        }

        /// <summary>
        /// Tüm geçerli senaryoları kapsayan tek giriş noktası; bilgi fişi kararını döndürür.
        /// <paramref name="input"/> null ise güvenli varsayılan olarak basım engellenir.
        /// </summary>
        public static Outcome Evaluate(Input input)
        {
            // A null input is treated as disabled, so nothing is printed.
            if (input == null) return Outcome.SkipDisabled;

            // 1) Aynı satışa yönelik ikinci basım engellenir (sadece bilgi fişi).
            var saleId = (input.SaleId ?? string.Empty).Trim();
            // This check runs before any setting, so a repeat of the same sale reports
            // SkipDuplicate even when printing is turned off. A blank or whitespace SaleId never
            // counts as a duplicate. SaleId is trimmed but LastPrintedSaleId is not, and the
            // comparison ignores case.
            if (saleId.Length > 0 && !string.IsNullOrEmpty(input.LastPrintedSaleId) &&
                string.Equals(saleId, input.LastPrintedSaleId, StringComparison.OrdinalIgnoreCase))
            {
                return Outcome.SkipDuplicate;
            }

            // 2) Açık satışlar için ayrı bir ayar; yoksa nakit/kart için ayrı ayar.
            if (input.IsCreditSale)
            {
                // Credit sales look only at the credit setting. PrintInfoReceiptEnabled and
                // FiscalReceiptAlreadyIssued have no effect on this path.
                if (!input.PrintCreditInfoReceiptEnabled) return Outcome.SkipDisabled;
                return input.AskBeforePrint ? Outcome.AskThenPrint : Outcome.Print;
            }

            // 3) Nakit/kart satışı: önce ana ayar; fiskal yazar kasa fiş çıkardıysa bilgi fişi basılmaz.
            if (!input.PrintInfoReceiptEnabled) return Outcome.SkipDisabled;
            // This runs after the main setting, so a disabled setting reports SkipDisabled even
            // when the fiscal receipt was already issued.
            if (input.FiscalReceiptAlreadyIssued) return Outcome.SkipFiscalAlreadyIssued;

            // AskBeforePrint only chooses how printing happens; both outcomes lead
            // ShouldAttemptPrint to call the printer.
            return input.AskBeforePrint ? Outcome.AskThenPrint : Outcome.Print;
        }

        /// <summary>
        /// Sonuç bilgi fişi yazıcısının çağrılmasını gerektiriyorsa <c>true</c>.
        /// </summary>
        public static bool ShouldAttemptPrint(Outcome outcome)
            => outcome == Outcome.Print || outcome == Outcome.AskThenPrint;

        /// <summary>
        /// Bilgi fişi karar motorunun ürettiği olası sonuçlar.
        /// </summary>
        public enum Outcome
        {
            /// <summary>İlgili ayar (Ana / Veresiye) kapalı; bilgi fişi yazıcısı çağrılmayacak.</summary>
            SkipDisabled = 0,

            /// <summary>Nakit/kart yolunda, yazar kasada fiskal onaylı fiş satışla eşleştiğinden bilgi fişi gereksizdir.</summary>
            SkipFiscalAlreadyIssued = 1,

            /// <summary>Aynı satış için bilgi fişi zaten basıldı (engel).</summary>
            SkipDuplicate = 2,

            /// <summary>Kullanıcı "hayır" diyerek bilgi fişi basımını iptal etti.</summary>
            SkipUserDeclined = 3,

            /// <summary>Otomatik basım; sormadan basılır.</summary>
            Print = 4,

            /// <summary>Sor → "Evet" akışı; onaylanırsa basım yapılır.</summary>
            AskThenPrint = 5,
        }
    }
}
