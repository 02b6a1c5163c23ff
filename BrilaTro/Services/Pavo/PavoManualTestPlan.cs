using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BrilaTro.Services.Pavo
{
    /// <summary>
    /// The PAVO manual fiscal test receipts (cash, card, split, meal card): the three test lines,
    /// the payment split, how a device answer is classified, and the hold file that stops a second
    /// receipt from being sent while the first one's outcome is unknown.
    /// </summary>
    internal static class PavoManualTestPlan
    {
        /// <summary>Captions of the NAKIT, KREDI_KARTI, PARCALI and YEMEK_KARTI test buttons, in that order.</summary>
        public static readonly string[] ButtonCaptions = { "NAKİT FİŞ", "KREDİ KARTI FİŞ", "PARÇALI FİŞ", "YEMEK KARTI FİŞ" };

        private static readonly string[] Kinds = { "NAKIT", "KREDI_KARTI", "PARCALI", "YEMEK_KARTI" };
        private static readonly string[] MealWords = { "YEMEK", "MEAL", "MULTINET", "SODEXO", "PLUXEE", "TICKET", "EDENRED", "SETCARD", "METROPOL" };
        private static readonly string[] FinishedPhases = { "IDLE", "SUCCESS", "CANCELLED", "FAILED" };
        private static readonly string[] TransportKinds = { "timeout", "connection", "tls", "connection_refused" };
        private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

        /// <summary>The configured tax group codes (0, 1, 8, 10, 18, 20 %), blanks and repeats left out.</summary>
        public static List<string> KnownTaxGroups(params string[] groups)
        {
            var list = new List<string>();
            foreach (var g in groups ?? new string[0])
            {
                var t = (g ?? string.Empty).Trim();
                if (t.Length > 0 && !list.Contains(t, StringComparer.OrdinalIgnoreCase))
                    list.Add(t);
            }

            return list;
        }

        /// <summary>Gives the three test lines the first three known groups, repeating from the start when fewer are known.</summary>
        public static void AssignTaxGroups(IList<string> groups, out string taxGroupA, out string taxGroupB, out string taxGroupC)
        {
            if (groups == null || groups.Count == 0)
                throw new ArgumentException("No tax group.", nameof(groups));
            taxGroupA = groups[0];
            taxGroupB = groups[1 % groups.Count];
            taxGroupC = groups[2 % groups.Count];
        }

        /// <summary>
        /// The test receipt of a kind: three lines (1 × 1,00; 2 × 0,50; 1 × 1,50 = 4,00) paid in
        /// full by the kind's payment, or half cash and half card for PARCALI. A missing payment
        /// mediator or tax group leaves WillSend false with the reason in Error.
        /// </summary>
        public static PavoManualTestDraft Build(string kind, string taxGroupA, string taxGroupB, string taxGroupC, IList<string> knownTaxGroups,
            string cashMediator, string cardMediator, string mealMediator)
        {
            int index = Array.IndexOf(Kinds, (kind ?? string.Empty).Trim().ToUpperInvariant());
            var draft = new PavoManualTestDraft
            {
                Kind = index >= 0 ? Kinds[index] : kind,
                Label = index >= 0 ? ButtonCaptions[index] : kind,
                Lines = new List<PavoManualTestLine>
                {
                    Line("TEST ÜRÜN 1", 1m, 1.00m, taxGroupA),
                    Line("TEST ÜRÜN 2", 2m, 0.50m, taxGroupB),
                    Line("TEST ÜRÜN 3", 1m, 1.50m, taxGroupC)
                },
                UsedCashMediator = Blank(cashMediator),
                UsedCardMediator = Blank(cardMediator),
                UsedMealMediator = Blank(mealMediator)
            };
            draft.Total = draft.Lines.Sum(l => l.Total);

            if (index < 0)
                draft.Error = "Bilinmeyen test fişi türü: " + kind;
            else if (knownTaxGroups == null || knownTaxGroups.Count == 0 || draft.Lines.Any(l => string.IsNullOrWhiteSpace(l.TaxGroup)))
                draft.Error = "PAVO vergi grubu (TaxGroup) tanımlı değil. Test fişi gönderilmedi.";
            else
            {
                switch (draft.Kind)
                {
                    case "NAKIT": draft.Cash = draft.Total; break;
                    case "KREDI_KARTI": draft.Card = draft.Total; break;
                    case "YEMEK_KARTI": draft.Meal = draft.Total; break;
                    default:
                        draft.Cash = Math.Round(draft.Total / 2m, 2);
                        draft.Card = draft.Total - draft.Cash;
                        break;
                }

                if (draft.Cash > 0m && draft.UsedCashMediator.Length == 0)
                    draft.Error = "MEDIATOR_NAKIT tanımlı değil. Test fişi gönderilmedi.";
                else if (draft.Card > 0m && draft.UsedCardMediator.Length == 0)
                    draft.Error = "MEDIATOR_KREDI_KARTI tanımlı değil. Test fişi gönderilmedi.";
                else if (draft.Meal > 0m && draft.UsedMealMediator.Length == 0)
                    draft.Error = "MEDIATOR_YEMEK_KARTI tanımlı değil. Test fişi gönderilmedi.";
            }

            draft.WillSend = string.IsNullOrEmpty(draft.Error);
            return draft;
        }

        public static bool IsMealMediatorName(string name)
        {
            var n = (name ?? string.Empty).ToUpper(Tr);
            return n.Length > 0 && MealWords.Any(w => n.Contains(w));
        }

        public static string MealListLine(string id, string name, string paymentTypeId)
        {
            return (id ?? string.Empty).Trim() + " - " + (name ?? string.Empty).Trim()
                + (string.IsNullOrWhiteSpace(paymentTypeId) ? string.Empty : " (tip " + paymentTypeId.Trim() + ")");
        }

        public static string MealMissingMessage(IList<string> deviceMediators)
        {
            var msg = "Cihazda yemek kartı ödeme aracı bulunamadı. MEDIATOR_YEMEK_KARTI yazılmadı. Satış gönderilmedi.";
            if (deviceMediators != null && deviceMediators.Count > 0)
                msg += Environment.NewLine + "Cihazdaki ödeme araçları:" + Environment.NewLine + string.Join(Environment.NewLine, deviceMediators);
            return msg;
        }

        /// <summary>A sale the device closed: no error, not suspended, nothing left to pay, and a sale or receipt number.</summary>
        public static bool IsCompletedSale(bool hasError, bool? isSuspendedSale, decimal? remainingAmount, string saleNumber, string receiptNo)
        {
            return !hasError && isSuspendedSale != true && (remainingAmount ?? 0m) <= 0m
                && (!string.IsNullOrWhiteSpace(saleNumber) || !string.IsNullOrWhiteSpace(receiptNo));
        }

        public static string OpenSaleMessage(string saleNumber, decimal? paidAmount, decimal? remainingAmount)
        {
            var no = string.IsNullOrWhiteSpace(saleNumber) ? string.Empty : " (No: " + saleNumber.Trim() + ")";
            return "Cihazda açık satış var" + no + ". Ödenen: " + (paidAmount ?? 0m).ToString("N2", Tr)
                + " TL, kalan: " + (remainingAmount ?? 0m).ToString("N2", Tr) + " TL. Yeni fiş gönderilmedi.";
        }

        /// <summary>
        /// SUCCESS with a sale number; UNKNOWN when the answer may not tell the truth (recovery
        /// needed, transport failure, no HTTP answer); OPEN for a confirmed sale still awaiting
        /// payment; FAILED for a confirmed refusal; UNKNOWN otherwise.
        /// </summary>
        public static string ClassifyOutcome(bool success, bool definitive, bool recoveryRequired, string saleNumber, string errorKind, int httpStatus)
        {
            bool hasSale = !string.IsNullOrWhiteSpace(saleNumber);
            if (success && hasSale && !recoveryRequired)
                return "SUCCESS";
            if (recoveryRequired || httpStatus == 0 || TransportKinds.Contains((errorKind ?? string.Empty).Trim().ToLowerInvariant()))
                return "UNKNOWN";
            if (definitive)
                return hasSale && !success ? "OPEN" : success ? "SUCCESS" : "FAILED";
            if (httpStatus >= 400 && httpStatus < 500)
                return "FAILED";
            return "UNKNOWN";
        }

        /// <summary>Writes the hold (phase, fiscal id, time) before a test sale is sent.</summary>
        public static void SaveHold(string holdPath, string fiscalId, string phase)
        {
            File.WriteAllLines(holdPath, new[]
            {
                (phase ?? "UNKNOWN").Trim(),
                (fiscalId ?? string.Empty).Trim(),
                DateTime.Now.ToString("o", CultureInfo.InvariantCulture)
            });
        }

        /// <summary>The phase of the hold, or "" when there is none.</summary>
        public static string ReadHoldPhase(string holdPath)
        {
            try
            {
                return File.Exists(holdPath) ? (File.ReadAllLines(holdPath).FirstOrDefault() ?? string.Empty).Trim() : string.Empty;
            }
            catch (IOException)
            {
                return "UNKNOWN";
            }
        }

        public static void ClearHold(string holdPath)
        {
            if (!string.IsNullOrWhiteSpace(holdPath) && File.Exists(holdPath))
                File.Delete(holdPath);
        }

        /// <summary>A new test sale may start only with no hold, or a hold whose outcome was settled.</summary>
        public static bool NewSaleAllowed(string holdPhase)
        {
            var p = (holdPhase ?? string.Empty).Trim().ToUpperInvariant();
            return p.Length == 0 || FinishedPhases.Contains(p);
        }

        /// <summary>The stored last transaction lets a new sale start once it finished with nothing left to pay.</summary>
        public static bool StoredSaleAllowsNext(string phase, decimal remaining)
        {
            var p = (phase ?? string.Empty).Trim().ToUpperInvariant();
            return (p.Length == 0 || FinishedPhases.Contains(p)) && remaining <= 0m;
        }

        private static PavoManualTestLine Line(string name, decimal qty, decimal price, string taxGroup)
        {
            return new PavoManualTestLine { Name = name, Quantity = qty, UnitPrice = price, Total = qty * price, TaxGroup = (taxGroup ?? string.Empty).Trim() };
        }

        private static string Blank(string value) => (value ?? string.Empty).Trim();
    }
}
