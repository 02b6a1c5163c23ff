/*
 * Decides which Hugin document a meal-voucher sale may get and, through ExecuteForSale, sends it.
 * ResolveMealSale loads the sale and stops early in any of these cases: there is no meal amount, a
 * fiscal receipt already exists, or the slip status already blocks a request. It chooses
 * CHARGE_ACCOUNT with AutoSend only when an eligible account collection loads and its amount
 * matches the meal amount or the grand total. ExecuteForSale sends only that case, folds the
 * device result into the same decision through ApplyChargeResult, and then persists the route and
 * the document status. ExecuteMealInfoSlip skips the sale lookup and sends a charge for a bare
 * amount and organization name.
 */
using System;

namespace BrilaTro.Services
{
    /// <summary>
    /// Yemek Çeki satışını akıllı adaptörle uygular:
    /// cariye bağlı tahsilat varsa CHARGE_ACCOUNT; yoksa veya tutar uyuşmazsa belge gönderilmez.
    /// </summary>
    internal static class HuginMealDocumentRouter
    {
        public static HuginMealDocumentDecision ResolveMealSale(string localSaleId)
        {
            // Starting as None with AutoSend off means every early return below yields a decision
            // that ExecuteForSale will not send.
            HuginMealDocumentDecision decision = new HuginMealDocumentDecision
            {
                Kind = HuginMealDocumentKind.None,
                AutoSend = false
            };

            string loadError;
            if (!HuginShoppingInfoSlipBuilder.TryLoad(localSaleId, out HuginShoppingInfoSlipContent content, out loadError))
            {
                // The loader's message is kept when it gives one. Otherwise a generic message is
                // used.
                decision.Reason = loadError ?? "Satış okunamadı.";
                return decision;
            }

            decision.Content = content;
            // ReceiptNo is filled before the meal check, so even a sale without meal payment
            // reports any existing receipt number, trimmed.
            decision.ReceiptNo = string.IsNullOrWhiteSpace(content.FiscalReceiptNo)
                ? null
                : content.FiscalReceiptNo.Trim();

            if (content.MealAmount <= 0m)
            {
                decision.Reason = "Bu satışta yemek kartı tahsilatı yok.";
                return decision;
            }

            // An existing fiscal receipt is reported as ApiSuccess. HasExistingFiscal stops
            // ExecuteForSale from sending and PersistSaleOutcome from writing a status.
            if (!string.IsNullOrWhiteSpace(content.FiscalReceiptNo))
            {
                decision.HasExistingFiscal = true;
                decision.ApiSuccess = true;
                decision.Reason = "Bu satış için Hugin belgesi zaten var (" + content.FiscalReceiptNo.Trim()
                                  + "). İkinci belge oluşturulmadı.";
                return decision;
            }

            // Statuses Created, Printed and Unknown stop a new request. Because Unknown is
            // included, a send whose result was never confirmed is not repeated automatically.
            if (AlreadyBlocked(content.MealSlipStatus))
            {
                decision.Reason = "Bu satış için Hugin belge isteği daha önce işlendi. Yeni belge başlatılmadı.";
                return decision;
            }

            string chargeError;
            // All three conditions must hold. A collection that loads but does not match the
            // amount falls through to the message below, possibly with an empty chargeError.
            if (HuginPcLinkChargeAccount.TryLoadEligibleCollectionForSale(
                    localSaleId, out HuginPcLinkChargeAccount.Source src, out chargeError)
                && src != null
                && AmountMatchesSale(src.Amount, content))
            {
                decision.Kind = HuginMealDocumentKind.ChargeAccount;
                decision.ChargeSource = src;
                decision.AutoSend = true;
                // The body is prepared now so the decision carries it before sending.
                // ApplyChargeResult replaces it with the actual request body when the result has
                // one.
                decision.PreparedCompleteJson = HuginPcLinkChargeAccount.BuildCompleteJson(src);
                decision.Reason = "Satışın ilişkili gerçek cari tahsilatı ve ekstresi var.";
                return decision;
            }

            // An empty chargeError, as after an amount mismatch, gives the generic text. Otherwise
            // the charge error is prefixed to the note that no document was sent.
            decision.Reason = string.IsNullOrWhiteSpace(chargeError)
                ? "CHARGE_ACCOUNT için gerçek cari borç ve ekstre yok. Sahte cari üretilmedi; SALE+VOUCHER gönderilmedi."
                : chargeError + " CHARGE_ACCOUNT yazdırma amacıyla kullanılmadı; SALE+VOUCHER yok.";
            return decision;
        }

        /// <summary>
        /// Sends unconditionally, with no sale lookup and no persisted route or status.
        /// </summary>
        public static HuginMealDocumentDecision ExecuteMealInfoSlip(decimal amount, string organizationName)
        {
            HuginMealDocumentDecision decision = new HuginMealDocumentDecision
            {
                Kind = HuginMealDocumentKind.ChargeAccount,
                AutoSend = true
            };
            HuginPcLinkChargeAccount.Result charge =
                HuginPcLinkChargeAccount.ExecuteMealInfoSlip(amount, organizationName);
            ApplyChargeResult(decision, charge);
            return decision;
        }

        public static HuginMealDocumentDecision ExecuteForSale(string localSaleId)
        {
            HuginMealDocumentDecision decision = ResolveMealSale(localSaleId);
            // Decisions that will not be sent still get their route persisted, but no document
            // status is written for them.
            if (decision.HasExistingFiscal || !decision.AutoSend)
            {
                HuginMealVoucherInfoSlip.PersistRouteOnce(localSaleId, decision.Kind);
                return decision;
            }

            // ResolveMealSale sets AutoSend only together with ChargeAccount and a non-null
            // source, so this branch runs only if those ever diverge.
            if (decision.Kind != HuginMealDocumentKind.ChargeAccount || decision.ChargeSource == null)
            {
                decision.Reason = decision.Reason ?? "Gönderilecek desteklenen Hugin belgesi yok.";
                HuginMealVoucherInfoSlip.PersistRouteOnce(localSaleId, decision.Kind);
                return decision;
            }

            HuginPcLinkChargeAccount.Result charge =
                HuginPcLinkChargeAccount.Execute(decision.ChargeSource);
            ApplyChargeResult(decision, charge);
            // The route is stored first. The outcome status depends on the fields
            // ApplyChargeResult just set.
            HuginMealVoucherInfoSlip.PersistRouteOnce(localSaleId, decision.Kind);
            PersistSaleOutcome(localSaleId, decision);
            return decision;
        }

        private static void ApplyChargeResult(
            HuginMealDocumentDecision decision,
            HuginPcLinkChargeAccount.Result charge)
        {
            // Sent only means the request reached the device, whatever the outcome. A null result
            // counts as not sent.
            decision.Sent = charge != null && charge.ReachedDevice;
            if (charge == null)
            {
                decision.Reason = "CHARGE_ACCOUNT sonucu yok.";
                return;
            }

            decision.HttpStatus = charge.HttpStatus;
            decision.HuginStatus = charge.HuginStatus;
            decision.DocumentId = charge.DocumentId;
            decision.ReceiptNo = charge.ReceiptNo;
            // If the result carries no request body, the JSON prepared during resolution is kept.
            decision.PreparedCompleteJson = charge.RequestBody ?? decision.PreparedCompleteJson;
            // Success needs all three conditions: the API flag, a HuginStatus of SUCCESS in any
            // letter case, and a non-blank receipt number. A SUCCESS status with an empty
            // ReceiptNo is therefore not a success.
            decision.ApiSuccess = charge.ApiSuccess
                                  && string.Equals(charge.HuginStatus, "SUCCESS", StringComparison.OrdinalIgnoreCase)
                                  && !string.IsNullOrWhiteSpace(charge.ReceiptNo);
            // A request that reached the device and returned a DocumentId but no receipt number
            // may have created a document. PersistSaleOutcome stores it as Unknown, which
            // AlreadyBlocked then treats as final.
            decision.Uncertain = charge.ReachedDevice && !decision.ApiSuccess
                                 && !string.IsNullOrWhiteSpace(charge.DocumentId)
                                 && string.IsNullOrWhiteSpace(charge.ReceiptNo);

            if (decision.ApiSuccess)
            {
                decision.Reason = "Hugin CHARGE_ACCOUNT belgesi oluşturuldu.";
                return;
            }

            decision.Reason = string.IsNullOrWhiteSpace(charge.Error)
                ? "CHARGE_ACCOUNT belgesi oluşturulamadı."
                : charge.Error;
        }

        private static void PersistSaleOutcome(string localSaleId, HuginMealDocumentDecision decision)
        {
            // A sale that already had a receipt is never given a new status.
            if (decision.HasExistingFiscal)
            {
                return;
            }

            // Created takes precedence, then Unknown, then Failed. Failed is not in
            // AlreadyBlocked, so that sale can be tried again. A request that never reached the
            // device leaves the stored status unchanged.
            string status;
            if (decision.ApiSuccess && !string.IsNullOrWhiteSpace(decision.ReceiptNo))
            {
                status = "Created";
            }
            else if (decision.Uncertain)
            {
                status = "Unknown";
            }
            else if (decision.Sent)
            {
                status = "Failed";
            }
            else
            {
                return;
            }

            HuginMealVoucherInfoSlip.PersistDocument(
                localSaleId,
                status,
                decision.ReceiptNo,
                decision.DocumentId);
        }

        private static bool AmountMatchesSale(
            decimal collectionAmount,
            HuginShoppingInfoSlipContent content)
        {
            if (content == null)
            {
                return false;
            }

            // Each value is rounded to cents away from zero, and the collection matches when it is
            // within a cent of the meal amount or the grand total. For example, 50.004 rounds to
            // 50.00 and matches a 50.00 meal amount, while 50.005 rounds to 50.01, differs by 0.01
            // and does not match it.
            decimal a = decimal.Round(collectionAmount, 2, MidpointRounding.AwayFromZero);
            decimal meal = decimal.Round(content.MealAmount, 2, MidpointRounding.AwayFromZero);
            decimal grand = decimal.Round(content.GrandTotal, 2, MidpointRounding.AwayFromZero);
            return Math.Abs(a - meal) < 0.01m || Math.Abs(a - grand) < 0.01m;
        }

        private static bool AlreadyBlocked(string status)
        {
            // The comparison ignores letter case. A null or unrecognised status matches nothing
            // and returns false.
            return string.Equals(status, "Created", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(status, "Printed", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(status, "Unknown", StringComparison.OrdinalIgnoreCase);
        }
    }
}
