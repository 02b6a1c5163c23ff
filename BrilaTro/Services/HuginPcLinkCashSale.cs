/*
 * Builds the JSON bodies for fiscal sales on the device and drives the HTTP sequence that records
 * them: a status check, POST /v1/documents to open a document, optional POSTs of EFT_POS card
 * payments, then a PUT of the full body to finish. TryBuildCompleteBody and TryBuildPaymentsBody
 * turn cart lines and a global discount into that body through TryPrepareItems. Execute,
 * ExecuteCard and ExecutePartial then run it as a new sale, and Resume finishes an already open
 * document from a stored HuginPcLinkPending record. Each run hands its progress to
 * HuginPcLinkPending and returns a Result whose flags separate success, an incomplete 206 answer,
 * a resume-needed state, an uncertain card charge and a card-unpaid open document. Diagnostics go
 * to a log file under local application data and to FiscalDiagnosticLog, and any error while
 * logging or recording is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BrilaTro.Services
{
    /// <summary>
    /// Hugin PC-Link nakit satış mali akışı.
    /// </summary>
    internal static class HuginPcLinkCashSale
    {
        /// <summary>
        /// One cart line as the caller supplies it, before the global discount is spread over the
        /// lines.
        /// </summary>
        public sealed class ItemInput
        {
            public string Name;
            /// <summary>
            /// A zero or negative quantity is replaced by 1 before the unit price is computed.
            /// </summary>
            public decimal Quantity;
            /// <summary>
            /// Rounded to 2 decimals away from zero, and a line that rounds to 0.00 or less is
            /// dropped from the sale without an error.
            /// </summary>
            public decimal LineTotal;
            /// <summary>
            /// Rounded to a whole percent by TryParseVat; for example 17.5 becomes 18, and a result
            /// outside 0..100 fails the whole build.
            /// </summary>
            public decimal VatRate;
        }

        /// <summary>
        /// One tender in a split payment; a Type equal to EFT_POS, in any case, is a card, and
        /// every other Type is written as CASH by BuildPaymentsJson.
        /// </summary>
        public sealed class PaymentInput
        {
            public string Type;
            /// <summary>
            /// Must be greater than zero; TryBuildPaymentsBody rounds it to 2 decimals before
            /// comparing the sum with the payable total.
            /// </summary>
            public decimal Amount;
            /// <summary>EFT_POS için acquirer bankası (Hugin paymentRules.bankId).</summary>
            public int? BankId;
        }

        /// <summary>
        /// Outcome of one run. Several flags can be set together, and the string fields are copied
        /// as text from the device's JSON by ReadReceiptFields without being parsed.
        /// </summary>
        public sealed class Result
        {
            /// <summary>
            /// True only when the final PUT reports success and also returns a non-blank receipt
            /// number.
            /// </summary>
            public bool Success;
            /// <summary>
            /// Set both by MarkIncomplete (a 206 answer when the document is opened) and by
            /// MarkNeedsResume.
            /// </summary>
            public bool Incomplete;
            /// <summary>
            /// Set by ApplyTransportFailure only when a response arrived; it stays 0 after a
            /// timeout, and MarkIncomplete uses 206 when there is no response.
            /// </summary>
            public int HttpStatus;
            /// <summary>
            /// Starts as the id from the opening POST, but any later response that carries its own
            /// document id replaces it.
            /// </summary>
            public string DocumentId;
            /// <summary>
            /// Its presence is the second condition for success; a success status without a receipt
            /// number is treated as a failure.
            /// </summary>
            public string ReceiptNo;
            /// <summary>
            /// Totals are kept as the strings the device returned, so callers must parse them if
            /// they need numbers.
            /// </summary>
            public string DocumentTotal;
            public string VatTotal;
            public string CashReturn;
            /// <summary>
            /// Filled from a separate EFT_POS POST response or from the PUT response, whichever
            /// provides it last.
            /// </summary>
            public string EftTransactionId;
            public string EftAmount;
            public string EftAuthorizationCode;
            /// <summary>
            /// In ExecutePartial, a note listing the card charges already taken is appended to this
            /// message.
            /// </summary>
            public string ErrorMessage;
            /// <summary>Kullanıcı müdahalesi gereken süreli mesaj (206) veya yönetici kapatmadı; resume ile devam.</summary>
            public bool NeedsResume;
            /// <summary>Timeout / bağlantı koptu; kart tahsilatı belirsiz, yinelenmemeli.</summary>
            public bool PaymentUncertain;
            /// <summary>Kart çekildi (veya olası çekildi) ancak belge sonlanmadı; resume için belgeyi açık tut.</summary>
            public bool UnpaidCardOpenDocument;

            /// <summary>Resume POST için aynı documentId ile tutulan tam gövde.</summary>
            public string CompleteJson;
        }

        /// <summary>Ödeme tipine göre Hugin PUT gövdesi (items + KDV + payments.amount).</summary>
        public static bool TryBuildCompleteBody(IList<ItemInput> lines, decimal globalDiscount, out string json, out decimal payable, out string error, string paymentType = "CASH")
        {
            // All outputs are reset first so a failed build leaves json null and payable 0. Any
            // paymentType other than EFT_POS, compared without case, produces a single CASH entry.
            json = null;
            payable = 0m;
            error = null;
            List<PreparedItem> items;
            // Validates the lines and spreads the discount; payable comes back as the whole amount
            // due after the discount.
            if (!TryPrepareItems(lines, globalDiscount, out items, out payable, out error))
                return false;
            // The single payment entry carries the entire payable, so its amount always equals the
            // sum of the item amounts.
            json = BuildCompleteJson(items, payable, paymentType);
            return true;
        }

        /// <summary>
        /// Parçalı ödeme: complete gövdesi aynı items; payments Hugin PaymentValidation ile eşleşmeli
        /// (nakit + EFT_POS toplamı = items amount toplamı).
        /// </summary>
        public static bool TryBuildPaymentsBody(IList<ItemInput> lines, decimal globalDiscount, IList<PaymentInput> payments,
            out string json, out decimal payable, out string error)
        {
            // Builds a body with several payment entries, which must add up to the discounted
            // total of the cart.
            json = null;
            payable = 0m;
            error = null;
            // An empty payment list is rejected before the cart lines are even checked.
            if (payments == null || payments.Count == 0)
            {
                error = "Hugin ödeme bilgisi yok.";
                return false;
            }

            List<PreparedItem> items;
            if (!TryPrepareItems(lines, globalDiscount, out items, out payable, out error))
                return false;

            decimal paymentSum = 0m;
            for (int i = 0; i < payments.Count; i++)
            {
                PaymentInput p = payments[i];
                // A single null entry or non-positive amount fails the whole build rather than
                // being skipped.
                if (p == null || p.Amount <= 0m)
                {
                    error = "Hugin ödeme tutarı geçersiz.";
                    return false;
                }

                // Each amount is rounded the same way FormatMoney later writes it, so the
                // comparison uses the values that will be sent; for example 30.005 + 69.994
                // becomes 30.01 + 69.99 = 100.00.
                paymentSum += decimal.Round(p.Amount, 2, MidpointRounding.AwayFromZero);
            }

            paymentSum = decimal.Round(paymentSum, 2, MidpointRounding.AwayFromZero);
            // Both sides have 2 decimals, so this requires exact equality; for example, a payable
            // of 100.00 against payments of 60.00 + 39.99 = 99.99 is rejected.
            if (Math.Abs(paymentSum - payable) >= 0.01m)
            {
                error = "Hugin ödeme toplamı satış toplamı ile eşleşmiyor. Belge sonlandırılmadı.";
                return false;
            }

            // BuildPaymentsJson formats the raw amounts with FormatMoney, which gives the same
            // rounded values that were checked above.
            json = BuildPaymentsJson(items, payments);
            return true;
        }

        private static bool TryPrepareItems(IList<ItemInput> lines, decimal globalDiscount,
            out List<PreparedItem> prepared, out decimal payable, out string error)
        {
            prepared = new List<PreparedItem>();
            payable = 0m;
            error = null;
            // A null or empty list is rejected with the same message used later when every line
            // has been skipped.
            if (lines == null || lines.Count == 0)
            {
                error = "Sepet boş, satış kaydedilemedi.";
                return false;
            }

            decimal grossSum = 0m;
            for (int i = 0; i < lines.Count; i++)
            {
                ItemInput line = lines[i];
                // Null lines are skipped rather than treated as errors.
                if (line == null)
                    continue;
                decimal lineAmt = decimal.Round(line.LineTotal, 2, MidpointRounding.AwayFromZero);
                // Lines worth 0.00 or less after rounding, such as 0.004, never reach the device
                // and do not count toward the gross total.
                if (lineAmt <= 0m)
                    continue;
                int vat;
                // One bad VAT rate aborts the whole preparation, even if the other lines are
                // valid.
                if (!TryParseVat(line.VatRate, out vat))
                {
                    error = "Hugin KDV oranı geçersiz.";
                    return false;
                }

                string name = (line.Name ?? "").Trim();
                // A blank name is replaced by a fixed placeholder, so every item sent has a name.
                if (name.Length == 0)
                    name = "Ürün";
                prepared.Add(new PreparedItem
                {
                    Name = name,
                    Quantity = line.Quantity,
                    Amount = lineAmt,
                    VatRate = vat
                });
                grossSum += lineAmt;
            }

            // Reached when every line was null or non-positive.
            if (prepared.Count == 0)
            {
                error = "Sepet boş, satış kaydedilemedi.";
                return false;
            }

            grossSum = decimal.Round(grossSum, 2, MidpointRounding.AwayFromZero);
            // The discount is clamped into 0..grossSum, so a negative discount is ignored; a
            // discount larger than the cart becomes the full gross, which makes payable 0 and
            // fails below.
            decimal disc = globalDiscount;
            if (disc < 0m)
                disc = 0m;
            if (disc > grossSum)
                disc = grossSum;
            disc = decimal.Round(disc, 2, MidpointRounding.AwayFromZero);

            payable = decimal.Round(grossSum - disc, 2, MidpointRounding.AwayFromZero);
            // A fully discounted sale is refused, because nothing could be paid on the device.
            if (payable <= 0m)
            {
                error = "Ödeme tutarı geçersiz.";
                return false;
            }

            decimal allocated = 0m;
            // Only the lines before the last are given a proportional amount; the last line is
            // settled from the remainder afterwards.
            for (int i = 0; i < prepared.Count - 1; i++)
            {
                decimal amt = prepared[i].Amount;
                if (disc > 0m && grossSum > 0m)
                    amt = decimal.Round(prepared[i].Amount - disc * (prepared[i].Amount / grossSum), 2, MidpointRounding.AwayFromZero);
                if (amt < 0m)
                    amt = 0m;
                // Keeps the running total from ever passing payable, so the remainder for the last
                // line cannot go negative through this loop.
                if (allocated + amt > payable)
                    amt = payable - allocated;
                prepared[i].Amount = amt;
                allocated += amt;
            }

            // Continuing the example, the last line gets 89.99 − 60.00 = 29.99, so the item
            // amounts add up exactly to payable.
            prepared[prepared.Count - 1].Amount = decimal.Round(payable - allocated, 2, MidpointRounding.AwayFromZero);

            for (int i = 0; i < prepared.Count; i++)
            {
                if (prepared[i].Amount <= 0m)
                {
                    error = "Hugin satır tutarı geçersiz.";
                    return false;
                }

                if (prepared[i].Quantity <= 0m)
                    prepared[i].Quantity = 1m;
                // The unit price is rounded on its own, so unitPrice × quantity need not equal the
                // amount; for example, 10.00 over 3 gives 3.33. The amount stays as the line total
                // sent to the device.
                prepared[i].UnitPrice = decimal.Round(prepared[i].Amount / prepared[i].Quantity, 2, MidpointRounding.AwayFromZero);
                // A tiny amount over a large quantity can round to 0.00 (0.01 over 3), and then
                // the line amount is used as the unit price.
                if (prepared[i].UnitPrice <= 0m)
                    prepared[i].UnitPrice = prepared[i].Amount;
            }

            return true;
        }

        /// <summary>
        /// PC-Link POST + PUT nakit sonlandırma (HTTP 206 / açık belge varken devam edilmez).
        /// <paramref name="onDeviceCompleting"/>: PUT cihaz yazdırması sırasında UI durumu (yatay ilerleme).
        /// </summary>
        public static Result Execute(string completeJson, Action<string> onDeviceCompleting)
        {
            // Cash flow: status check, POST to open, PUT with the full body. The body is kept on
            // the result so a caller can resume with it.
            Result result = new Result { CompleteJson = completeJson };
            if (string.IsNullOrWhiteSpace(completeJson))
            {
                result.ErrorMessage = "Hugin satış isteği boş.";
                return result;
            }

            // Settings are loaded and validated again on every call, so changes take effect at the
            // next sale.
            HuginPcLinkSettings settings = HuginPcLinkSettings.Load();
            string cfgError = HuginPcLinkSettings.Validate(settings, true);
            if (!string.IsNullOrEmpty(cfgError))
            {
                result.ErrorMessage = cfgError;
                return result;
            }

            HuginPcLinkClient client;
            try
            {
                // The client constructor can throw on bad settings; the exception text is used, or
                // a fixed message when it has none.
                client = new HuginPcLinkClient(settings);
            }
            catch (Exception ex)
            {
                result.ErrorMessage = string.IsNullOrWhiteSpace(ex.Message)
                    ? "Hugin cihaz adresi geçersiz."
                    : ex.Message;
                return result;
            }

            // The client is disposed on every return path below, including the early error
            // returns.
            using (client)
            {
                // No new document is opened while the device reports one already open, so a
                // pending sale is never left behind by a second one.
                if (!TryEnsureIdleForNewSale(client, result))
                    return result;

                HuginHttpResult openHttp;
                try
                {
                    // RunSync blocks the calling thread until the device answers or the call
                    // throws.
                    openHttp = RunSync(ct => client.StartSaleAsync(ct));
                }
                catch (Exception ex)
                {
                    result.ErrorMessage = ex.Message;
                    return result;
                }

                Log("POST", "/v1/documents", openHttp, null);
                // A timeout or lost connection ends the run with PaymentUncertain set, even for a
                // cash sale; otherwise the HTTP status is recorded on the result.
                if (!ApplyTransportFailure(openHttp, result))
                    return result;

                // A 206 on opening gives no usable document id here; MarkIncomplete gets no id and
                // only picks one up if the response itself carries it.
                if (openHttp.IsHttp206)
                {
                    MarkIncomplete(openHttp, null, result);
                    return result;
                }

                string documentId = HuginPcLinkJson.ParseDocumentId(openHttp);
                result.DocumentId = documentId;
                // A reported success without a document id is still a failure, because the PUT
                // needs that id.
                if (!openHttp.IsHuginSuccess || string.IsNullOrWhiteSpace(documentId))
                {
                    result.ErrorMessage = FirstError(openHttp) ?? "Hugin documentId dönmedi.";
                    return result;
                }

                // The id, sale type and body are handed to HuginPcLinkPending before the PUT, so
                // the record exists whatever the PUT does; errors there are swallowed by
                // RememberOpenDocument.
                RememberOpenDocument(documentId, "CASH", completeJson);

                if (onDeviceCompleting != null)
                {
                    // An exception from the UI callback is swallowed so a display error cannot
                    // stop a sale the device has already opened.
                    try { onDeviceCompleting("Cihaz işlemi tamamlıyor..."); }
                    catch { }
                }

                LogCashRequest(documentId, completeJson);

                HuginHttpResult done;
                try
                {
                    done = RunSync(ct => client.CompleteDocumentAsync(documentId, completeJson, ct));
                }
                catch (Exception ex)
                {
                    // HttpClient timeout / boş yanıt — Hugin yanıt gönderildikten sonra takılmış olabilir.
                    NotePendingOutcome("uncertain", null);
                    result.ErrorMessage = ex.Message;
                    return result;
                }

                // Receipt fields are read before logging so the log line can include the receipt
                // number.
                ReadReceiptFields(done, result);
                Log("PUT", "/v1/documents/" + documentId, done, documentId, result.ReceiptNo);
                // The pending outcome is noted before the transport check, so a timed-out PUT is
                // still recorded as uncertain.
                NotePendingFromPut(done, result);

                if (!ApplyTransportFailure(done, result))
                    return result;

                // A 206 or a response that HuginPcLinkResume.IsEligible accepts leaves the
                // document open for Resume instead of failing the sale.
                if (done.IsHttp206 || HuginPcLinkResume.IsEligible(done))
                {
                    MarkNeedsResume(done, documentId, result);
                    return result;
                }

                if (done.IsHuginSuccess && !string.IsNullOrWhiteSpace(result.ReceiptNo))
                {
                    result.Success = true;
                    result.DocumentId = documentId;
                    // The pending record is cleared only here, after a success with a receipt
                    // number; every failure path keeps it.
                    ForgetPending();
                    return result;
                }

                // Reached when the device answered but did not report success, or reported success
                // without a receipt number.
                result.Success = false;
                result.DocumentId = documentId;
                string err = FirstError(done);
                result.ErrorMessage = string.IsNullOrWhiteSpace(err)
                    ? "Hugin belge sonlandırmadı."
                    : err;
                return result;
            }
        }

        /// <summary>
        /// Kart / EFT_POS mali akışı.
        /// Başlat → (opsiyonel acquirerBankId: ayrı EFT_POS ödeme adımı) → complete.
        /// Complete timeout sonrası kart tutarı aynı belgede tekrar EFT_POS gönderilmez.
        /// </summary>
        /// <param name="onCardWaiting">PUT sırasında (kullanıcı kartı çekince) özet.</param>
        /// <param name="acquirerBankId">Verilirse kart tutarı bu bankId ile PUT öncesi ayrı gönderilir; null ise kart PUT içinde kalır.</param>
        public static Result ExecuteCard(string completeJson, Action<string> onCardWaiting, int? acquirerBankId = null)
        {
            // Card flow: the same steps as Execute, but with an optional separate EFT_POS POST
            // when acquirerBankId is positive. Without it, the card charge happens inside the PUT.
            Result result = new Result { CompleteJson = completeJson };
            if (string.IsNullOrWhiteSpace(completeJson))
            {
                result.ErrorMessage = "Hugin satış isteği boş.";
                return result;
            }

            HuginPcLinkSettings settings = HuginPcLinkSettings.Load();
            string cfgError = HuginPcLinkSettings.Validate(settings, true);
            if (!string.IsNullOrEmpty(cfgError))
            {
                result.ErrorMessage = cfgError;
                return result;
            }

            HuginPcLinkClient client;
            try
            {
                client = new HuginPcLinkClient(settings);
            }
            catch (Exception ex)
            {
                result.ErrorMessage = string.IsNullOrWhiteSpace(ex.Message)
                    ? "Hugin cihaz adresi geçersiz."
                    : ex.Message;
                return result;
            }

            using (client)
            {
                if (!TryEnsureIdleForNewSale(client, result))
                    return result;

                HuginHttpResult openHttp;
                try
                {
                    openHttp = RunSync(ct => client.StartSaleAsync(ct));
                }
                catch (Exception ex)
                {
                    result.ErrorMessage = ex.Message;
                    return result;
                }

                LogCard("POST", "/v1/documents", openHttp, result);
                if (!ApplyTransportFailure(openHttp, result))
                    return result;

                if (openHttp.IsHttp206)
                {
                    MarkIncomplete(openHttp, null, result);
                    return result;
                }

                string documentId = HuginPcLinkJson.ParseDocumentId(openHttp);
                result.DocumentId = documentId;
                if (!openHttp.IsHuginSuccess || string.IsNullOrWhiteSpace(documentId))
                {
                    result.ErrorMessage = FirstError(openHttp) ?? "Hugin documentId dönmedi.";
                    return result;
                }

                RememberOpenDocument(documentId, "EFT_POS", completeJson);
                // The bank id is handed to the pending store before any card step, so a Resume
                // after a failure can use the same bank.
                if (acquirerBankId.HasValue && acquirerBankId.Value > 0)
                    HuginPcLinkPending.SetUncapturedEftBankId(acquirerBankId.Value);

                if (onCardWaiting != null)
                {
                    try { onCardWaiting("Kart işlemi bekleniyor..."); }
                    catch { }
                }

                // A zero or negative bank id is treated as absent, so the card stays inside the
                // PUT.
                if (acquirerBankId.HasValue && acquirerBankId.Value > 0)
                {
                    decimal cardAmount;
                    // The card amount comes from the first EFT_POS entry of the body; a body built
                    // as CASH has none, and the document is left open on the device with
                    // UnpaidCardOpenDocument set.
                    if (!TryReadFirstEftAmount(completeJson, out cardAmount))
                    {
                        result.ErrorMessage = "Hugin kart tutarı okunamadı.";
                        result.UnpaidCardOpenDocument = true;
                        return result;
                    }

                    string eftBody = BuildEftPosBody(cardAmount, acquirerBankId);
                    string eftEndpoint = "/v1/documents/" + documentId + "/payments/EFT_POS";
                    LogEftPosRequestDiag(documentId, eftEndpoint, eftBody);

                    HuginHttpResult eftHttp;
                    try
                    {
                        // A throw here means the card may or may not have been charged, so
                        // PaymentUncertain is set and the PUT is not attempted.
                        eftHttp = RunSync(ct => client.AddEftPosPaymentAsync(documentId, eftBody, ct));
                    }
                    catch (Exception ex)
                    {
                        result.ErrorMessage = ex.Message;
                        result.PaymentUncertain = true;
                        return result;
                    }

                    // The ids are read straight from this POST's response data; a null response
                    // gives null ids instead of an exception.
                    string trxId = HuginPcLinkJson.GetString(eftHttp == null ? null : eftHttp.Json, "data", "transactionId");
                    string authCode = HuginPcLinkJson.GetString(eftHttp == null ? null : eftHttp.Json, "data", "authorizationCode");
                    LogCard("POST", eftEndpoint, eftHttp, result);

                    if (!ApplyTransportFailure(eftHttp, result))
                        return result;

                    // A 206 from the EFT_POS POST counts as accepted, and the flow continues to
                    // the PUT.
                    if (!eftHttp.IsHuginSuccess && !eftHttp.IsHttp206)
                    {
                        string eftErr = FirstError(eftHttp);
                        result.ErrorMessage = string.IsNullOrWhiteSpace(eftErr)
                            ? "Hugin kart tahsilatı başarısız."
                            : eftErr;
                        // A declined card leaves an open document with no charge;
                        // MarkUnpaidCardOpenDocument sets the flag only if no card ids are known.
                        MarkUnpaidCardOpenDocument(result);
                        return result;
                    }

                    // The ids are passed on before the PUT, so the pending record holds them even
                    // if the PUT times out.
                    RememberEft(trxId, authCode);

                    if (!string.IsNullOrWhiteSpace(trxId))
                        result.EftTransactionId = trxId;
                    if (!string.IsNullOrWhiteSpace(authCode))
                        result.EftAuthorizationCode = authCode;
                }

                LogCardRequest(documentId, completeJson);

                HuginHttpResult done;
                try
                {
                    done = RunSync(ct => client.CompleteDocumentAsync(documentId, completeJson, ct));
                }
                catch (Exception ex)
                {
                    // Kart çekildi ama yanıt okunamadı — aynı kartı tekrar tahsil etme.
                    NotePendingOutcome("uncertain", null);
                    result.ErrorMessage = ex.Message;
                    result.PaymentUncertain = true;
                    return result;
                }

                ReadReceiptFields(done, result);
                LogCard("PUT", "/v1/documents/" + documentId, done, result);
                NotePendingFromPut(done, result);

                if (!ApplyTransportFailure(done, result))
                    return result;

                // On resume-needed, any EFT ids are passed on even when both are blank, because
                // partialContent is true.
                if (done.IsHttp206 || HuginPcLinkResume.IsEligible(done))
                {
                    MarkNeedsResume(done, documentId, result);
                    RememberEftIfPresent(result, partialContent: true);
                    return result;
                }

                if (done.IsHuginSuccess && !string.IsNullOrWhiteSpace(result.ReceiptNo))
                {
                    result.Success = true;
                    result.DocumentId = documentId;
                    ForgetPending();
                    return result;
                }

                result.Success = false;
                result.DocumentId = documentId;
                // After a plain failure, ids are passed on only if at least one of them is
                // present.
                RememberEftIfPresent(result, partialContent: false);
                string err = FirstError(done);
                result.ErrorMessage = string.IsNullOrWhiteSpace(err)
                    ? "Hugin belge sonlandırmadı."
                    : err;
                // The document is flagged as card-unpaid only when the body asks for a card and no
                // card ids came back; MarkUnpaidCardOpenDocument checks the ids.
                if (HuginPcLinkPending.JsonHasEft(completeJson))
                    MarkUnpaidCardOpenDocument(result);
                return result;
            }
        }

        /// <summary>
        /// Parçalı ödeme: nakit + kart veya iki kart. Gerekirse EFT_POS tutarları PUT öncesi
        /// ayrı POST edilir; çekilen kartlar hata mesajına eklenir. <paramref name="progress"/> ile durum bildirilir.
        /// </summary>
        public static Result ExecutePartial(string completeJson, IList<PaymentInput> payments, Action<string> progress)
        {
            // Cards charged during this call are collected so that every later error message can
            // list them, which keeps a retry from charging them again.
            Result result = new Result { CompleteJson = completeJson };
            List<CapturedEft> captured = new List<CapturedEft>();
            if (string.IsNullOrWhiteSpace(completeJson))
            {
                result.ErrorMessage = "Hugin satış isteği boş.";
                return result;
            }

            // Each payment is logged and the EFT_POS entries are counted before the settings
            // check; the count only chooses the progress texts.
            int eftCount = 0;
            if (payments != null)
            {
                for (int i = 0; i < payments.Count; i++)
                {
                    PaymentInput p = payments[i];
                    if (p == null)
                        continue;
                    LogPartialPayment(p.Type, p.Amount, null);
                    if (string.Equals(p.Type, "EFT_POS", StringComparison.OrdinalIgnoreCase))
                        eftCount++;
                }
            }

            HuginPcLinkSettings settings = HuginPcLinkSettings.Load();
            string cfgError = HuginPcLinkSettings.Validate(settings, true);
            if (!string.IsNullOrEmpty(cfgError))
            {
                result.ErrorMessage = cfgError;
                return result;
            }

            HuginPcLinkClient client;
            try
            {
                client = new HuginPcLinkClient(settings);
            }
            catch (Exception ex)
            {
                result.ErrorMessage = string.IsNullOrWhiteSpace(ex.Message)
                    ? "Hugin cihaz adresi geçersiz."
                    : ex.Message;
                return result;
            }

            using (client)
            {
                if (progress != null)
                    progress("Hugin parçalı ödeme başlatılıyor...");

                if (!TryEnsureIdleForNewSale(client, result))
                    return result;

                HuginHttpResult openHttp;
                try
                {
                    openHttp = RunSync(ct => client.StartSaleAsync(ct));
                }
                catch (Exception ex)
                {
                    result.ErrorMessage = ex.Message;
                    return result;
                }

                // The id is parsed before the transport check here, so the POST log line can show
                // it.
                string documentId = HuginPcLinkJson.ParseDocumentId(openHttp);
                result.DocumentId = documentId;
                LogPartial("POST", "/v1/documents", openHttp, documentId, null, null, null);

                if (!ApplyTransportFailure(openHttp, result))
                    return result;

                if (!openHttp.IsHuginSuccess || string.IsNullOrWhiteSpace(documentId))
                {
                    result.Success = false;
                    result.ErrorMessage = string.IsNullOrWhiteSpace(FirstError(openHttp))
                        ? "Hugin documentId dönmedi."
                        : FirstError(openHttp);
                    return result;
                }

                // The sale type given to the pending store is PARTIAL, while the other entry
                // points use CASH or EFT_POS.
                RememberOpenDocument(documentId, "PARTIAL", completeJson);

                // Only the first positive bank id among the payments is handed to the pending
                // store.
                NotePendingEftBankIds(payments);

                // With two or more cards, or any card with a bank id, each card is charged by its
                // own POST before the PUT; otherwise the single card stays inside the PUT.
                if (ShouldPostEftPosBeforeComplete(payments) && payments != null)
                {
                    for (int i = 0; i < payments.Count; i++)
                    {
                        PaymentInput pay = payments[i];
                        if (pay == null || !string.Equals(pay.Type, "EFT_POS", StringComparison.OrdinalIgnoreCase))
                            continue;

                        if (progress != null)
                            progress("Kart ödemesi bekleniyor...");

                        // Each card uses its own amount and bank id; BuildEftPosBody rounds the
                        // amount to 2 decimals.
                        string eftBody = BuildEftPosBody(pay.Amount, pay.BankId);
                        string eftEndpoint = "/v1/documents/" + documentId + "/payments/EFT_POS";
                        LogEftPosRequestDiag(documentId, eftEndpoint, eftBody);

                        HuginHttpResult eftHttp;
                        try
                        {
                            eftHttp = RunSync(ct => client.AddEftPosPaymentAsync(documentId, eftBody, ct));
                        }
                        catch (Exception ex)
                        {
                            // A throw during a card charge returns at once; cards charged earlier
                            // in the loop are listed in the message.
                            result.Success = false;
                            result.DocumentId = documentId;
                            result.ErrorMessage = AppendCapturedNote(ex.Message, captured);
                            result.PaymentUncertain = true;
                            return result;
                        }

                        string trxId = HuginPcLinkJson.GetString(eftHttp == null ? null : eftHttp.Json, "data", "transactionId");
                        string authCode = HuginPcLinkJson.GetString(eftHttp == null ? null : eftHttp.Json, "data", "authorizationCode");
                        LogPartial("POST", eftEndpoint, eftHttp, documentId, null, trxId, authCode);

                        // A transport failure keeps the message set by ApplyTransportFailure and
                        // adds the list of cards already charged.
                        if (!ApplyTransportFailure(eftHttp, result))
                        {
                            result.ErrorMessage = AppendCapturedNote(result.ErrorMessage, captured);
                            return result;
                        }

                        if (!eftHttp.IsHuginSuccess && !eftHttp.IsHttp206)
                        {
                            result.Success = false;
                            result.Incomplete = false;
                            result.DocumentId = documentId;
                            string eftErr = FirstError(eftHttp);
                            if (string.IsNullOrWhiteSpace(eftErr))
                                eftErr = "Hugin kart tahsilatı başarısız.";
                            result.ErrorMessage = AppendCapturedNote(eftErr, captured);
                            // After an earlier card was charged, the document is not flagged as
                            // card-unpaid, because part of it is already paid.
                            if (captured.Count == 0)
                                MarkUnpaidCardOpenDocument(result);
                            return result;
                        }

                        // Only accepted charges are recorded; the HTTP and device status are kept
                        // for the note in the error message.
                        captured.Add(new CapturedEft
                        {
                            Amount = pay.Amount,
                            TransactionId = trxId,
                            AuthorizationCode = authCode,
                            HttpStatus = eftHttp.HttpStatus,
                            HuginStatus = eftHttp.HuginStatus
                        });

                        // Each accepted charge is passed to HuginPcLinkPending.MarkNextEft, one
                        // call per card in payment order.
                        RememberEft(trxId, authCode);

                        if (!string.IsNullOrWhiteSpace(trxId))
                            result.EftTransactionId = trxId;
                        if (!string.IsNullOrWhiteSpace(authCode))
                            result.EftAuthorizationCode = authCode;
                    }
                }

                // The progress text depends on how many cards were in the payment list; with no
                // card, two messages are sent one after the other.
                if (progress != null)
                {
                    if (eftCount > 1)
                        progress("Mali belge sonlandırılıyor...");
                    else if (eftCount == 1)
                        progress("Kart ödemesi bekleniyor...");
                    else
                    {
                        progress("Ödemeler tamamlanıyor...");
                        progress("Mali belge sonlandırılıyor...");
                    }
                }

                LogPartialRequest(documentId, completeJson);

                HuginHttpResult done;
                try
                {
                    done = RunSync(ct => client.CompleteDocumentAsync(documentId, completeJson, ct));
                }
                catch (Exception ex)
                {
                    NotePendingOutcome("uncertain", null);
                    result.Success = false;
                    result.DocumentId = documentId;
                    // A throw during the PUT after cards were charged leaves their payment
                    // uncertain; the message lists every charged card.
                    result.ErrorMessage = AppendCapturedNote(ex.Message, captured);
                    result.PaymentUncertain = true;
                    return result;
                }

                ReadReceiptFields(done, result);
                LogPartial("PUT", "/v1/documents/" + documentId, done, result.DocumentId ?? documentId, result.ReceiptNo, result.EftTransactionId, result.EftAuthorizationCode);
                NotePendingFromPut(done, result);

                if (!ApplyTransportFailure(done, result))
                {
                    result.ErrorMessage = AppendCapturedNote(result.ErrorMessage, captured);
                    return result;
                }

                // On resume-needed, the list of charged cards is appended after MarkNeedsResume
                // has built its message.
                if (done.IsHttp206 || HuginPcLinkResume.IsEligible(done))
                {
                    MarkNeedsResume(done, documentId, result);
                    RememberEftIfPresent(result, partialContent: true);
                    result.ErrorMessage = AppendCapturedNote(result.ErrorMessage, captured);
                    return result;
                }

                if (done.IsHuginSuccess && !string.IsNullOrWhiteSpace(result.ReceiptNo))
                {
                    result.Success = true;
                    result.DocumentId = documentId;
                    ForgetPending();
                    return result;
                }

                result.Success = false;
                result.DocumentId = documentId;
                RememberEftIfPresent(result, partialContent: false);
                string err = FirstError(done);
                if (string.IsNullOrWhiteSpace(err))
                    err = "Hugin belge sonlandırmadı.";
                result.ErrorMessage = AppendCapturedNote(err, captured);
                // Flagged as card-unpaid only when no card was charged in this call and the body
                // contains a card payment.
                if (captured.Count == 0 && HuginPcLinkPending.JsonHasEft(completeJson))
                    MarkUnpaidCardOpenDocument(result);
                return result;
            }
        }

        /// <summary>
        /// Açık Hugin belgesini yerel kayıttaki gövdeyle PUT ile sonlandırmaya devam eder.
        /// Gerekirse önce çekilmemiş kayıtlı EFT_POS ödemeleri gönderilir — sonra PUT.
        /// </summary>
        public static Result Resume(HuginPcLinkPending.Record pending)
        {
            // Continues an existing document, so there is no idle check and no new POST; the same
            // documentId and stored body are used.
            Result result = new Result();
            if (pending == null || string.IsNullOrWhiteSpace(pending.DocumentId))
            {
                result.ErrorMessage = "Yerel Hugin işlem kaydı yok. Devam edilmedi.";
                return result;
            }

            if (string.IsNullOrWhiteSpace(pending.CompleteJson))
            {
                result.ErrorMessage = "Kayıtlı fiş gövdesi yok. Yeni satış açılmadı.";
                return result;
            }

            // The stored id is trimmed before it is used in any endpoint.
            string documentId = pending.DocumentId == null ? "" : pending.DocumentId.Trim();
            result.DocumentId = documentId;
            result.CompleteJson = pending.CompleteJson;

            HuginPcLinkSettings settings = HuginPcLinkSettings.Load();
            string cfgError = HuginPcLinkSettings.Validate(settings, true);
            if (!string.IsNullOrEmpty(cfgError))
            {
                result.ErrorMessage = cfgError;
                return result;
            }

            HuginPcLinkClient client;
            try
            {
                client = new HuginPcLinkClient(settings);
            }
            catch (Exception ex)
            {
                result.ErrorMessage = string.IsNullOrWhiteSpace(ex.Message)
                    ? "Hugin cihaz adresi geçersiz."
                    : ex.Message;
                return result;
            }

            using (client)
            {
                // Uses the same rule as ShouldPostEftPosBeforeComplete, applied to the stored
                // payment steps.
                if (ShouldPostPendingEft(pending) && pending.Payments != null)
                {
                    for (int i = 0; i < pending.Payments.Count; i++)
                    {
                        HuginPcLinkPending.PaymentStep step = pending.Payments[i];
                        // Steps already marked Captured are skipped, so a card charged before the
                        // interruption is not charged again.
                        if (step == null || step.Captured || !string.Equals(step.Type, "EFT_POS", StringComparison.OrdinalIgnoreCase))
                            continue;

                        decimal eftAmount;
                        // Stored amounts are strings parsed with invariant culture; a missing or
                        // non-positive amount stops the run before any request is sent.
                        if (!decimal.TryParse(step.Amount, NumberStyles.Number, CultureInfo.InvariantCulture, out eftAmount) || eftAmount <= 0m)
                        {
                            result.ErrorMessage = "Kayıtlı kart tutarı geçersiz. Yeni satış açılmadı.";
                            return result;
                        }

                        string eftBody = BuildEftPosBody(eftAmount, step.BankId);
                        string eftEndpoint = "/v1/documents/" + documentId + "/payments/EFT_POS";
                        LogEftPosRequestDiag(documentId, eftEndpoint, eftBody);

                        HuginHttpResult eftHttp;
                        try
                        {
                            // A throw leaves the charge unknown, so PaymentUncertain is set and
                            // the PUT is skipped.
                            eftHttp = RunSync(ct => client.AddEftPosPaymentAsync(documentId, eftBody, ct));
                        }
                        catch (Exception ex)
                        {
                            result.ErrorMessage = ex.Message;
                            result.PaymentUncertain = true;
                            return result;
                        }

                        string trxId = HuginPcLinkJson.GetString(eftHttp == null ? null : eftHttp.Json, "data", "transactionId");
                        string authCode = HuginPcLinkJson.GetString(eftHttp == null ? null : eftHttp.Json, "data", "authorizationCode");
                        LogPartial("POST", eftEndpoint, eftHttp, documentId, null, trxId, authCode);

                        if (!ApplyTransportFailure(eftHttp, result))
                            return result;

                        if (!eftHttp.IsHuginSuccess && !eftHttp.IsHttp206)
                        {
                            result.Success = false;
                            string eftErr = FirstError(eftHttp);
                            result.ErrorMessage = string.IsNullOrWhiteSpace(eftErr)
                                ? "Hugin kart tahsilatı başarısız. Kayıt silinmedi."
                                : eftErr;
                            // Flagged as card-unpaid only when the stored record has no captured
                            // card.
                            if (pending == null || !pending.HasCapturedCard)
                                MarkUnpaidCardOpenDocument(result);
                            return result;
                        }

                        // The step in the caller's record object is updated with the charge and
                        // its ids.
                        step.Captured = true;
                        step.TransactionId = trxId;
                        step.AuthorizationCode = authCode;
                        RememberEft(trxId, authCode);

                        if (!string.IsNullOrWhiteSpace(trxId))
                            result.EftTransactionId = trxId;
                        if (!string.IsNullOrWhiteSpace(authCode))
                            result.EftAuthorizationCode = authCode;
                    }
                }

                HuginHttpResult done;
                try
                {
                    // The stored body is sent again unchanged, with the same document id.
                    done = RunSync(ct => client.CompleteDocumentAsync(documentId, pending.CompleteJson, ct));
                }
                catch (Exception ex)
                {
                    // Unlike the Execute methods, no pending outcome is noted here; the error
                    // message and PaymentUncertain carry the state.
                    result.ErrorMessage = ex.Message;
                    result.PaymentUncertain = true;
                    return result;
                }

                // Resume does not call NotePendingFromPut; the pending store is updated only
                // through MarkNeedsResume, RememberEft or ForgetPending.
                ReadReceiptFields(done, result);
                LogPartial("PUT", "/v1/documents/" + documentId, done, documentId, result.ReceiptNo, result.EftTransactionId, result.EftAuthorizationCode);

                if (!ApplyTransportFailure(done, result))
                    return result;

                if (done.IsHttp206 || HuginPcLinkResume.IsEligible(done))
                {
                    MarkNeedsResume(done, documentId, result);
                    RememberEftIfPresent(result, partialContent: true);
                    return result;
                }

                if (done.IsHuginSuccess && !string.IsNullOrWhiteSpace(result.ReceiptNo))
                {
                    result.Success = true;
                    result.DocumentId = documentId;
                    ForgetPending();
                    return result;
                }

                // DocumentId is not reassigned on failure, but ReadReceiptFields may already have
                // replaced it with the id from the response.
                result.Success = false;
                RememberEftIfPresent(result, partialContent: false);
                string err = FirstError(done);
                result.ErrorMessage = string.IsNullOrWhiteSpace(err)
                    ? "Hugin belge sonlandırmadı. Kayıt silinmedi."
                    : err;
                // Same rule as ExecuteCard: an open document is flagged as card-unpaid only if the
                // body has a card payment and no card was captured.
                if ((pending == null || !pending.HasCapturedCard)
                    && HuginPcLinkPending.JsonHasEft(pending == null ? null : pending.CompleteJson))
                    MarkUnpaidCardOpenDocument(result);
                return result;
            }
        }

        /// <summary>
        /// Wraps HuginPcLinkPending.Begin so a failure to record cannot stop a sale the device has
        /// already opened.
        /// </summary>
        private static void RememberOpenDocument(string documentId, string saleType, string completeJson)
        {
            try { HuginPcLinkPending.Begin(documentId, saleType, completeJson); }
            catch { }
        }

        /// <summary>
        /// Passes one charge's ids to HuginPcLinkPending.MarkNextEft and swallows any error.
        /// </summary>
        private static void RememberEft(string transactionId, string authorizationCode)
        {
            try { HuginPcLinkPending.MarkNextEft(transactionId, authorizationCode); }
            catch { }
        }

        /// <summary>
        /// With partialContent true the ids are always passed on, even when both are blank;
        /// otherwise at least one must be present.
        /// </summary>
        private static void RememberEftIfPresent(Result result, bool partialContent)
        {
            if (result == null)
                return;
            if (!partialContent && string.IsNullOrWhiteSpace(result.EftTransactionId)
                && string.IsNullOrWhiteSpace(result.EftAuthorizationCode))
                return;
            RememberEft(result.EftTransactionId, result.EftAuthorizationCode);
        }

        /// <summary>
        /// The outcome is noted as completed before the record is deleted; if NoteOutcome throws,
        /// Delete is skipped as well.
        /// </summary>
        private static void ForgetPending()
        {
            try
            {
                HuginPcLinkPending.NoteOutcome("completed", null);
                HuginPcLinkPending.Delete();
            }
            catch { }
        }

        /// <summary>
        /// PUT sonucu yerel kayda yazılmadan önce (ForgetPending / DB uzlaşması öncesi).
        /// HTTP / transport hata sınıflandırması.
        /// </summary>
        private static void NotePendingFromPut(HuginHttpResult done, Result result)
        {
            // Order of precedence: a transport failure is uncertain; any 206 is card_captured,
            // even for cash; then any card id present is card_captured; then a success with a
            // receipt number is completed.
            if (done != null && (done.TimedOut || done.ConnectionFailed))
            {
                NotePendingOutcome("uncertain", null);
                return;
            }

            if (done != null && done.IsHttp206)
            {
                NotePendingOutcome("card_captured", result == null ? null : result.ReceiptNo);
                return;
            }

            if (result != null
                && (!string.IsNullOrWhiteSpace(result.EftTransactionId)
                    || !string.IsNullOrWhiteSpace(result.EftAuthorizationCode)))
            {
                NotePendingOutcome("card_captured", result.ReceiptNo);
                return;
            }

            if (result != null && result.Success && !string.IsNullOrWhiteSpace(result.ReceiptNo))
                NotePendingOutcome("completed", result.ReceiptNo);
        }

        /// <summary>
        /// Forwards the status text and receipt number to HuginPcLinkPending.NoteOutcome and
        /// swallows any error.
        /// </summary>
        private static void NotePendingOutcome(string status, string receiptNo)
        {
            try { HuginPcLinkPending.NoteOutcome(status, receiptNo); }
            catch { }
        }

        /// <summary>
        /// Example: an amount of 25.5 with bank 7 gives an amount field holding the quoted string
        /// 25.50 and a paymentRules object with bankId 7. A missing or non-positive bank id omits
        /// paymentRules.
        /// </summary>
        private static string BuildEftPosBody(decimal amount, int? bankId = null)
        {
            System.Text.StringBuilder eftBody = new System.Text.StringBuilder();
            eftBody.Append("{\"amount\":").Append(HuginPcLinkJson.Quote(FormatMoney(amount)));
            if (bankId.HasValue && bankId.Value > 0)
            {
                eftBody.Append(",\"paymentRules\":{\"bankId\":");
                eftBody.Append(bankId.Value.ToString(CultureInfo.InvariantCulture));
                eftBody.Append('}');
            }

            eftBody.Append('}');
            return eftBody.ToString();
        }

        /// <summary>EFT_POS istek gövdesinin tutar ve bankId özetini Hugin loguna yazar.</summary>
        private static void LogEftPosRequestDiag(string documentId, string endpoint, string eftBody)
        {
            // Parses the body again with Newtonsoft.Json to log the amount and bank id; the bank
            // is written as the text null when absent, and a parse error means nothing is logged.
            try
            {
                string amountPart = null;
                string bankPart = "null";
                if (!string.IsNullOrWhiteSpace(eftBody))
                {
                    Newtonsoft.Json.Linq.JObject o = Newtonsoft.Json.Linq.JObject.Parse(eftBody);
                    Newtonsoft.Json.Linq.JToken amt = o["amount"];
                    if (amt != null && amt.Type != Newtonsoft.Json.Linq.JTokenType.Null)
                    {
                        amountPart = amt.Type == Newtonsoft.Json.Linq.JTokenType.String
                            ? amt.Value<string>()
                            : Convert.ToString(amt, CultureInfo.InvariantCulture);
                    }

                    Newtonsoft.Json.Linq.JObject rule = o["paymentRules"] as Newtonsoft.Json.Linq.JObject;
                    if (rule != null)
                    {
                        Newtonsoft.Json.Linq.JToken bid = rule["bankId"];
                        if (bid != null && bid.Type != Newtonsoft.Json.Linq.JTokenType.Null)
                        {
                            bankPart = bid.Type == Newtonsoft.Json.Linq.JTokenType.String
                                ? bid.Value<string>()
                                : Convert.ToString(bid, CultureInfo.InvariantCulture);
                        }
                    }
                }

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine("[HUGIN EFT REQUEST]");
                sb.Append("Time: ").AppendLine(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture));
                sb.Append("DocumentId: ").AppendLine(documentId ?? "");
                sb.Append("Endpoint: POST ").AppendLine(endpoint ?? "");
                sb.Append("Amount: ").AppendLine(amountPart ?? "");
                sb.Append("PaymentRules.BankId: ").Append(bankPart);
                AppendHuginLog(sb);
            }
            catch { }
        }

        /// <summary>
        /// 2+ EFT_POS (tam / parçalı) veya acquirerBankId → kart tutarı önce POST,
        /// sonra PUT. Tek EFT_POS + bankId yoksa kart PUT içinde kalır.
        /// </summary>
        private static bool ShouldPostEftPosBeforeComplete(IList<PaymentInput> payments)
        {
            // Examples: CASH 50 with EFT_POS 50 and no bank gives false; EFT_POS 30 with EFT_POS
            // 70 gives true; CASH with an EFT_POS that has bank 3 gives true.
            if (payments == null)
                return false;
            int eftCount = 0;
            bool hasExplicitBank = false;
            for (int i = 0; i < payments.Count; i++)
            {
                PaymentInput p = payments[i];
                if (p == null || !string.Equals(p.Type, "EFT_POS", StringComparison.OrdinalIgnoreCase))
                    continue;
                eftCount++;
                if (p.BankId.HasValue && p.BankId.Value > 0)
                    hasExplicitBank = true;
            }

            return eftCount > 1 || hasExplicitBank;
        }

        /// <summary>
        /// Captured steps are counted too, so a stored two-card sale still takes the POST path on
        /// Resume even if one card has already been charged.
        /// </summary>
        private static bool ShouldPostPendingEft(HuginPcLinkPending.Record pending)
        {
            if (pending == null || pending.Payments == null)
                return false;
            int eftCount = 0;
            bool hasExplicitBank = false;
            for (int i = 0; i < pending.Payments.Count; i++)
            {
                HuginPcLinkPending.PaymentStep step = pending.Payments[i];
                if (step == null || !string.Equals(step.Type, "EFT_POS", StringComparison.OrdinalIgnoreCase))
                    continue;
                eftCount++;
                if (step.BankId.HasValue && step.BankId.Value > 0)
                    hasExplicitBank = true;
            }

            return eftCount > 1 || hasExplicitBank;
        }

        /// <summary>
        /// Only the first positive bank id is forwarded; for example, banks null, 4 and 9 give 4.
        /// </summary>
        private static void NotePendingEftBankIds(IList<PaymentInput> payments)
        {
            if (payments == null)
                return;
            int? bankId = null;
            for (int i = 0; i < payments.Count; i++)
            {
                PaymentInput p = payments[i];
                if (p != null && p.BankId.HasValue && p.BankId.Value > 0)
                {
                    bankId = p.BankId.Value;
                    break;
                }
            }

            if (!bankId.HasValue)
                return;
            try { HuginPcLinkPending.SetUncapturedEftBankId(bankId.Value); }
            catch { }
        }

        /// <summary>
        /// Returns the first EFT_POS entry whose amount parses as a positive invariant number;
        /// entries that fail this are skipped, and invalid JSON returns false.
        /// </summary>
        private static bool TryReadFirstEftAmount(string completeJson, out decimal amount)
        {
            amount = 0m;
            try
            {
                Newtonsoft.Json.Linq.JObject o = Newtonsoft.Json.Linq.JObject.Parse(completeJson ?? "");
                Newtonsoft.Json.Linq.JArray payments = o["payments"] as Newtonsoft.Json.Linq.JArray;
                if (payments == null)
                    return false;
                for (int i = 0; i < payments.Count; i++)
                {
                    Newtonsoft.Json.Linq.JObject pay = payments[i] as Newtonsoft.Json.Linq.JObject;
                    if (pay == null)
                        continue;
                    string type = pay.Value<string>("type");
                    if (!string.Equals(type, "EFT_POS", StringComparison.OrdinalIgnoreCase))
                        continue;
                    string amtRaw = pay.Value<string>("amount");
                    decimal parsed;
                    if (decimal.TryParse(amtRaw, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed) && parsed > 0m)
                    {
                        amount = parsed;
                        return true;
                    }
                }
            }
            catch { }

            return false;
        }
        /// <summary>
        /// Shape: items array, then one payment whose type is EFT_POS or CASH and whose amount is
        /// the whole payable; card payments also ask for detailedResponse.
        /// </summary>
        private static string BuildCompleteJson(IList<PreparedItem> items, decimal payable, string paymentType)
        {
            bool isEftPos = string.Equals(paymentType, "EFT_POS", StringComparison.OrdinalIgnoreCase);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("{\"items\":[");
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0)
                    sb.Append(',');
                AppendPreparedItemJson(sb, items[i]);
            }

            sb.Append("],\"payments\":[{\"type\":");
            sb.Append(HuginPcLinkJson.Quote(isEftPos ? "EFT_POS" : "CASH"));
            sb.Append(",\"amount\":");
            sb.Append(HuginPcLinkJson.Quote(FormatMoney(payable)));
            if (isEftPos)
                sb.Append(",\"detailedResponse\":true");
            sb.Append("}]}");
            return sb.ToString();
        }

        /// <summary>
        /// Entries are assumed non-null because TryBuildPaymentsBody has rejected null payments
        /// before calling this.
        /// </summary>
        private static string BuildPaymentsJson(IList<PreparedItem> items, IList<PaymentInput> payments)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("{\"items\":[");
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0)
                    sb.Append(',');
                AppendPreparedItemJson(sb, items[i]);
            }

            sb.Append("],\"payments\":[");
            for (int i = 0; i < payments.Count; i++)
            {
                if (i > 0)
                    sb.Append(',');
                PaymentInput p = payments[i];
                // Any type other than EFT_POS, compared without case, is written as CASH.
                bool isEftPos = string.Equals(p.Type, "EFT_POS", StringComparison.OrdinalIgnoreCase);
                sb.Append("{\"type\":").Append(HuginPcLinkJson.Quote(isEftPos ? "EFT_POS" : "CASH"));
                sb.Append(",\"amount\":").Append(HuginPcLinkJson.Quote(FormatMoney(p.Amount)));
                if (isEftPos)
                    sb.Append(",\"detailedResponse\":true");
                sb.Append('}');
            }

            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Amounts are written as quoted strings, while quantity and VAT are bare numbers. The unit
        /// is always the fixed code AD, and the quantity and unit-price fallbacks repeat the guards
        /// of TryPrepareItems.
        /// </summary>
        private static void AppendPreparedItemJson(System.Text.StringBuilder sb, PreparedItem item)
        {
            decimal qty = item.Quantity > 0m ? item.Quantity : 1m;
            decimal unitPrice = item.UnitPrice > 0m ? item.UnitPrice : item.Amount;
            sb.Append("{\"name\":").Append(HuginPcLinkJson.Quote(item.Name));
            sb.Append(",\"amount\":").Append(HuginPcLinkJson.Quote(FormatMoney(item.Amount)));
            sb.Append(",\"vatRate\":").Append(item.VatRate.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"quantity\":").Append(FormatQuantityJson(qty));
            sb.Append(",\"unit\":").Append(HuginPcLinkJson.Quote("AD"));
            sb.Append(",\"unitPrice\":").Append(HuginPcLinkJson.Quote(FormatMoney(unitPrice)));
            sb.Append('}');
        }

        /// <summary>
        /// Always 2 decimals with a dot: 2.005 gives 2.01 and 7 gives 7.00.
        /// </summary>
        private static string FormatMoney(decimal amount)
        {
            return decimal.Round(amount, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Whole quantities lose their trailing zeros (2.000 gives 2), and fractional ones keep up
        /// to three decimals (1.5000 gives 1.5).
        /// </summary>
        private static string FormatQuantityJson(decimal quantity)
        {
            if (quantity == decimal.Truncate(quantity))
                return decimal.Truncate(quantity).ToString("0", CultureInfo.InvariantCulture);
            return quantity.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Used only in the diagnostic summary, where whole numbers also print without decimals.
        /// </summary>
        private static string FormatQuantity(decimal quantity)
        {
            return quantity.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rounds to a whole percent and accepts 0..100; for example, 17.5 gives 18 and 150 gives
        /// false. vat is assigned even when false is returned, and values beyond the int range
        /// throw OverflowException at the cast.
        /// </summary>
        private static bool TryParseVat(decimal raw, out int vat)
        {
            vat = (int)decimal.Round(raw, 0, MidpointRounding.AwayFromZero);
            return vat >= 0 && vat <= 100;
        }

        /// <summary>
        /// Returns false when no usable answer exists (null, timeout or failed connection) and sets
        /// PaymentUncertain; otherwise it only records the HTTP status.
        /// </summary>
        private static bool ApplyTransportFailure(HuginHttpResult http, Result result)
        {
            if (http == null)
            {
                result.ErrorMessage = "Hugin cihaza ulaşılamadı.";
                result.PaymentUncertain = true;
                return false;
            }

            if (http.TimedOut || http.ConnectionFailed)
            {
                result.ErrorMessage = string.IsNullOrWhiteSpace(http.Error)
                    ? "Hugin cihaza ulaşılamadı."
                    : http.Error;
                result.PaymentUncertain = true;
                return false;
            }

            result.HttpStatus = http.HttpStatus;
            return true;
        }

        /// <summary>
        /// Does not override the resume, incomplete or uncertain states, and is skipped when any
        /// card id is known, since the card was then charged.
        /// </summary>
        private static void MarkUnpaidCardOpenDocument(Result result)
        {
            if (result == null || result.NeedsResume || result.Incomplete || result.PaymentUncertain)
                return;
            if (!string.IsNullOrWhiteSpace(result.EftTransactionId)
                || !string.IsNullOrWhiteSpace(result.EftAuthorizationCode))
                return;
            result.UnpaidCardOpenDocument = true;
        }

        /// <summary>
        /// Used for a 206 when opening a document; 206 is assumed as the status if there is no
        /// response. The message ends with whatever receipt fields were read.
        /// </summary>
        private static void MarkIncomplete(HuginHttpResult http, string documentId, Result result)
        {
            result.Success = false;
            result.Incomplete = true;
            result.HttpStatus = http == null ? 206 : http.HttpStatus;
            if (!string.IsNullOrWhiteSpace(documentId))
                result.DocumentId = documentId;
            ReadReceiptFields(http, result);

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("Hugin belgesi tamamlanmadı (HTTP 206). Satış kaydedilmedi.");
            string cashMsg = FirstError(http);
            if (!string.IsNullOrWhiteSpace(cashMsg))
            {
                sb.AppendLine();
                sb.Append(cashMsg);
            }

            AppendReceipt(sb, result);
            result.ErrorMessage = sb.ToString();
        }

        /// <summary>
        /// Notes needs_resume with the receipt number before calling NoteNeedsResume; the status is
        /// 0 when there is no response.
        /// </summary>
        private static void MarkNeedsResume(HuginHttpResult http, string documentId, Result result)
        {
            result.Success = false;
            result.Incomplete = true;
            result.NeedsResume = true;
            result.HttpStatus = http == null ? 0 : http.HttpStatus;
            if (!string.IsNullOrWhiteSpace(documentId))
                result.DocumentId = documentId;
            ReadReceiptFields(http, result);

            NotePendingOutcome("needs_resume", result.ReceiptNo);

            try { HuginPcLinkPending.NoteNeedsResume(); }
            catch { }

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("Hugin belgesi kullanıcı müdahalesi bekliyor. Yeni satış gönderilmedi.");
            string msg = FirstError(http);
            if (!string.IsNullOrWhiteSpace(msg))
            {
                sb.AppendLine();
                sb.Append(msg);
            }

            AppendReceipt(sb, result);
            result.ErrorMessage = sb.ToString();
        }

        /// <summary>
        /// Only non-blank values overwrite the result, so a sparse response never clears fields set
        /// earlier. Nested eftPayment values take priority over flat values in data.
        /// </summary>
        private static void ReadReceiptFields(HuginHttpResult http, Result result)
        {
            if (http == null || result == null)
                return;
            System.Collections.Generic.Dictionary<string, object> js = http.Json;
            string receipt = HuginPcLinkJson.GetString(js, "data", "receiptNo");
            string docTotal = HuginPcLinkJson.GetString(js, "data", "totals", "documentTotal");
            string vatTotal = HuginPcLinkJson.GetString(js, "data", "totals", "vatTotal");
            string cashReturn = HuginPcLinkJson.GetString(js, "data", "totals", "cashReturn");
            string eftTrx = HuginPcLinkJson.GetString(js, "data", "eftPayment", "transactionId")
                ?? HuginPcLinkJson.GetString(js, "data", "transactionId");
            string eftAmount = HuginPcLinkJson.GetString(js, "data", "eftPayment", "amount")
                ?? HuginPcLinkJson.GetString(js, "data", "amount");
            string eftAuth = HuginPcLinkJson.GetString(js, "data", "eftPayment", "authorizationCode")
                ?? HuginPcLinkJson.GetString(js, "data", "authorizationCode");
            // A document id in this response replaces the one on the result.
            string docId = HuginPcLinkJson.ParseDocumentId(http);
            if (!string.IsNullOrWhiteSpace(receipt))
                result.ReceiptNo = receipt;
            if (!string.IsNullOrWhiteSpace(docTotal))
                result.DocumentTotal = docTotal;
            if (!string.IsNullOrWhiteSpace(vatTotal))
                result.VatTotal = vatTotal;
            if (!string.IsNullOrWhiteSpace(cashReturn))
                result.CashReturn = cashReturn;
            if (!string.IsNullOrWhiteSpace(eftTrx))
                result.EftTransactionId = eftTrx;
            if (!string.IsNullOrWhiteSpace(eftAmount))
                result.EftAmount = eftAmount;
            if (!string.IsNullOrWhiteSpace(eftAuth))
                result.EftAuthorizationCode = eftAuth;
            if (!string.IsNullOrWhiteSpace(docId))
                result.DocumentId = docId;
        }

        /// <summary>
        /// Adds one line for each non-blank field, in a fixed order, to a user-facing message.
        /// </summary>
        private static void AppendReceipt(System.Text.StringBuilder sb, Result result)
        {
            if (result == null)
                return;
            if (!string.IsNullOrWhiteSpace(result.DocumentId))
            {
                sb.AppendLine();
                sb.Append("documentId: ").Append(result.DocumentId);
            }

            if (!string.IsNullOrWhiteSpace(result.ReceiptNo))
            {
                sb.AppendLine();
                sb.Append("receiptNo: ").Append(result.ReceiptNo);
            }

            if (!string.IsNullOrWhiteSpace(result.DocumentTotal))
            {
                sb.AppendLine();
                sb.Append("documentTotal: ").Append(result.DocumentTotal);
            }

            if (!string.IsNullOrWhiteSpace(result.VatTotal))
            {
                sb.AppendLine();
                sb.Append("vatTotal: ").Append(result.VatTotal);
            }

            if (!string.IsNullOrWhiteSpace(result.CashReturn))
            {
                sb.AppendLine();
                sb.Append("cashReturn: ").Append(result.CashReturn);
            }

            if (!string.IsNullOrWhiteSpace(result.EftTransactionId))
            {
                sb.AppendLine();
                sb.Append("transactionId: ").Append(result.EftTransactionId);
            }

            if (!string.IsNullOrWhiteSpace(result.EftAmount))
            {
                sb.AppendLine();
                sb.Append("eftAmount: ").Append(result.EftAmount);
            }

            if (!string.IsNullOrWhiteSpace(result.EftAuthorizationCode))
            {
                sb.AppendLine();
                sb.Append("authorizationCode: ").Append(result.EftAuthorizationCode);
            }
        }

        /// <summary>
        /// Returns null without a response; otherwise HuginPcLinkJson.FormatHuginError builds the
        /// text from the JSON and the transport error.
        /// </summary>
        private static string FirstError(HuginHttpResult http)
        {
            if (http == null)
                return null;
            return HuginPcLinkJson.FormatHuginError(http.Json, http.Error);
        }

        /// <summary>
        /// The observed state is reported to HuginPcLinkConnection even when an open document then
        /// blocks the sale. A throw or transport failure also returns false.
        /// </summary>
        private static bool TryEnsureIdleForNewSale(HuginPcLinkClient client, Result result)
        {
            HuginHttpResult statusHttp;
            try
            {
                statusHttp = RunSync(ct => client.GetStatusAsync(ct));
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                return false;
            }

            // Logged through Log, so the status check is labelled cash in the log even when a card
            // or split sale is starting.
            Log("GET", "/v1/status", statusHttp, null);
            if (!ApplyTransportFailure(statusHttp, result))
                return false;

            HuginDeviceStatus status = HuginPcLinkJson.ParseStatus(statusHttp);
            HuginPcLinkConnection.NoteObservedStatus(status.State, status.ActiveDocumentId);
            if (!status.HasOpenDocument)
                return true;

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("Hugin yazarkasada açık belge bulunmaktadır. Yeni satış başlatılmadı.");
            if (!string.IsNullOrWhiteSpace(status.ActiveDocumentId))
            {
                sb.AppendLine();
                sb.Append("documentId: ").Append(status.ActiveDocumentId);
            }

            result.ErrorMessage = sb.ToString();
            return false;
        }

        /// <summary>
        /// The full request body is written to the log file before the PUT is sent.
        /// </summary>
        private static void LogCashRequest(string documentId, string requestJson)
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                sb.Append(" [Hugin] txn=cash PUT /v1/documents/");
                sb.Append(documentId ?? "");
                sb.Append(" documentId=").Append(documentId ?? "");
                sb.AppendLine();
                sb.Append("request=").Append(requestJson ?? "");
                AppendHuginLog(sb);
                LogFiscalSaleDiagnostic("SALE_COMPLETE", "START", "PUT /v1/documents/" + documentId, documentId, requestJson, null);
            }
            catch { }
        }

        /// <summary>
        /// The work runs on a thread-pool thread and is waited on synchronously, so its
        /// continuations do not need the calling thread. GetResult rethrows the original exception,
        /// and the token is never cancelled.
        /// </summary>
        private static T RunSync<T>(Func<CancellationToken, Task<T>> work)
        {
            using (CancellationTokenSource cts = new CancellationTokenSource())
                return Task.Run(() => work(cts.Token)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The response body is written only when the device did not report success, and it is
        /// written without redaction, unlike LogCard and LogPartial.
        /// </summary>
        private static void Log(string method, string endpoint, HuginHttpResult http, string documentId, string receiptNo = null)
        {
            try
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro",
                    "logs");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "hugin-pclink.log");
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                sb.Append(" [Hugin] txn=cash");
                if (!string.IsNullOrWhiteSpace(method))
                    sb.Append(' ').Append(method);
                if (!string.IsNullOrWhiteSpace(endpoint))
                    sb.Append(' ').Append(endpoint);
                if (!string.IsNullOrWhiteSpace(documentId))
                    sb.Append(" documentId=").Append(documentId);
                if (!string.IsNullOrWhiteSpace(receiptNo))
                    sb.Append(" receipt=").Append(receiptNo);
                if (http != null)
                {
                    sb.Append(" http=").Append(http.HttpStatus.ToString(CultureInfo.InvariantCulture));
                    if (!string.IsNullOrWhiteSpace(http.HuginStatus))
                        sb.Append(" status=").Append(http.HuginStatus);
                    sb.Append(" ms=").Append(((int)http.Elapsed.TotalMilliseconds).ToString(CultureInfo.InvariantCulture));
                    if (!http.IsHuginSuccess && !string.IsNullOrEmpty(http.Body))
                    {
                        sb.AppendLine();
                        sb.Append("body=").Append(http.Body);
                    }
                }

                SafeFileLogger.AppendText(path, sb.ToString() + Environment.NewLine, new System.Text.UTF8Encoding(false));
                // Also forwards the call to LogFiscalHttp, which ignores the status GET.
                LogFiscalHttp(method, endpoint, documentId, http);
            }
            catch { }
        }

        /// <summary>
        /// Same as LogCashRequest but labelled as a card transaction.
        /// </summary>
        private static void LogCardRequest(string documentId, string requestJson)
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                sb.Append(" [Hugin] txn=card PUT /v1/documents/");
                sb.Append(documentId ?? "");
                sb.Append(" documentId=").Append(documentId ?? "");
                sb.AppendLine();
                sb.Append("request=").Append(requestJson ?? "");
                AppendHuginLog(sb);
                LogFiscalSaleDiagnostic("SALE_COMPLETE", "START", "PUT /v1/documents/" + documentId, documentId, requestJson, null);
            }
            catch { }
        }

        /// <summary>
        /// The response body is always logged here, with card fields masked by RedactCardSecrets;
        /// the document and card ids come from the Result as it stands at that moment.
        /// </summary>
        private static void LogCard(string method, string endpoint, HuginHttpResult http, Result parsed)
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                sb.Append(" [Hugin] txn=card");
                if (!string.IsNullOrWhiteSpace(method))
                    sb.Append(' ').Append(method);
                if (!string.IsNullOrWhiteSpace(endpoint))
                    sb.Append(' ').Append(endpoint);
                if (parsed != null && !string.IsNullOrWhiteSpace(parsed.DocumentId))
                    sb.Append(" documentId=").Append(parsed.DocumentId);
                if (parsed != null && !string.IsNullOrWhiteSpace(parsed.ReceiptNo))
                    sb.Append(" receipt=").Append(parsed.ReceiptNo);
                if (parsed != null && !string.IsNullOrWhiteSpace(parsed.EftTransactionId))
                    sb.Append(" transactionId=").Append(parsed.EftTransactionId);
                if (parsed != null && !string.IsNullOrWhiteSpace(parsed.EftAuthorizationCode))
                    sb.Append(" authorizationCode=").Append(parsed.EftAuthorizationCode);
                if (http != null)
                {
                    sb.Append(" http=").Append(http.HttpStatus.ToString(CultureInfo.InvariantCulture));
                    if (!string.IsNullOrWhiteSpace(http.HuginStatus))
                        sb.Append(" status=").Append(http.HuginStatus);
                    sb.Append(" ms=").Append(((int)http.Elapsed.TotalMilliseconds).ToString(CultureInfo.InvariantCulture));
                    sb.AppendLine();
                    sb.Append("body=").Append(RedactCardSecrets(http.Body));
                }

                AppendHuginLog(sb);
                string docId = parsed == null ? null : parsed.DocumentId;
                LogFiscalHttp(method, endpoint, docId, http);
            }
            catch { }
        }

        /// <summary>
        /// Masks only string values for the listed keys, matching the key name without case; for
        /// example, a pan value of 1234 becomes ***. Numeric values are left untouched.
        /// </summary>
        private static string RedactCardSecrets(string body)
        {
            if (string.IsNullOrEmpty(body))
                return "";
            string[] secrets = { "pan", "cardNo", "maskedPan", "cvv", "cvc", "track2" };
            string redacted = body;
            for (int i = 0; i < secrets.Length; i++)
            {
                string key = secrets[i];
                redacted = System.Text.RegularExpressions.Regex.Replace(
                    redacted,
                    "(\"" + key + "\"\\s*:\\s*\")[^\"]*(\")",
                    "$1***$2",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }

            return redacted;
        }

        /// <summary>
        /// Called once per payment before any request, so documentId is always null at its only
        /// call site.
        /// </summary>
        private static void LogPartialPayment(string type, decimal amount, string documentId)
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                sb.Append(" [Hugin] txn=partial payment");
                sb.Append(" type=").Append(string.IsNullOrWhiteSpace(type) ? "" : type);
                sb.Append(" amount=").Append(FormatMoney(amount));
                if (!string.IsNullOrWhiteSpace(documentId))
                    sb.Append(" documentId=").Append(documentId);
                AppendHuginLog(sb);
            }
            catch { }
        }

        /// <summary>
        /// Same as LogCashRequest but labelled as a partial transaction.
        /// </summary>
        private static void LogPartialRequest(string documentId, string requestJson)
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                sb.Append(" [Hugin] txn=partial PUT /v1/documents/");
                sb.Append(documentId ?? "");
                sb.Append(" documentId=").Append(documentId ?? "");
                sb.AppendLine();
                sb.Append("request=").Append(requestJson ?? "");
                AppendHuginLog(sb);
                LogFiscalSaleDiagnostic("SALE_COMPLETE", "START", "PUT /v1/documents/" + documentId, documentId, requestJson, null);
            }
            catch { }
        }

        /// <summary>
        /// Unlike Log, a non-empty body is written whether or not the call succeeded, and it is
        /// always masked.
        /// </summary>
        private static void LogPartial(string method, string endpoint, HuginHttpResult http, string documentId, string receiptNo, string transactionId, string authorizationCode)
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                sb.Append(" [Hugin] txn=partial");
                if (!string.IsNullOrWhiteSpace(method))
                    sb.Append(' ').Append(method);
                if (!string.IsNullOrWhiteSpace(endpoint))
                    sb.Append(' ').Append(endpoint);
                if (!string.IsNullOrWhiteSpace(documentId))
                    sb.Append(" documentId=").Append(documentId);
                if (!string.IsNullOrWhiteSpace(receiptNo))
                    sb.Append(" receipt=").Append(receiptNo);
                if (!string.IsNullOrWhiteSpace(transactionId))
                    sb.Append(" transactionId=").Append(transactionId);
                if (!string.IsNullOrWhiteSpace(authorizationCode))
                    sb.Append(" authorizationCode=").Append(authorizationCode);
                if (http != null)
                {
                    sb.Append(" http=").Append(http.HttpStatus.ToString(CultureInfo.InvariantCulture));
                    if (!string.IsNullOrWhiteSpace(http.HuginStatus))
                        sb.Append(" status=").Append(http.HuginStatus);
                    sb.Append(" ms=").Append(((int)http.Elapsed.TotalMilliseconds).ToString(CultureInfo.InvariantCulture));
                    if (!string.IsNullOrEmpty(http.Body))
                    {
                        sb.AppendLine();
                        sb.Append("body=").Append(RedactCardSecrets(http.Body));
                    }
                }

                AppendHuginLog(sb);
                LogFiscalHttp(method, endpoint, documentId, http);
            }
            catch { }
        }

        /// <summary>
        /// Example: one charged card of 40 with a transaction id adds a fixed note line, then a
        /// line with the EFT_POS amount 40.00, the HTTP status and the id. With no charged cards,
        /// the message is returned unchanged.
        /// </summary>
        private static string AppendCapturedNote(string message, IList<CapturedEft> captured)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (!string.IsNullOrWhiteSpace(message))
                sb.Append(message);
            if (captured == null || captured.Count == 0)
                return sb.ToString();
            sb.AppendLine();
            sb.Append("Gerçekleşen kart tahsilatı tekrar çekilmedi.");
            for (int i = 0; i < captured.Count; i++)
            {
                CapturedEft c = captured[i];
                if (c == null)
                    continue;
                sb.AppendLine();
                sb.Append("EFT_POS ").Append(FormatMoney(c.Amount));
                sb.Append(" http=").Append(c.HttpStatus.ToString(CultureInfo.InvariantCulture));
                if (!string.IsNullOrWhiteSpace(c.HuginStatus))
                    sb.Append(" status=").Append(c.HuginStatus);
                if (!string.IsNullOrWhiteSpace(c.TransactionId))
                    sb.Append(" transactionId=").Append(c.TransactionId);
                if (!string.IsNullOrWhiteSpace(c.AuthorizationCode))
                    sb.Append(" authorizationCode=").Append(c.AuthorizationCode);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Not wrapped in try; every caller in this class already catches exceptions around it.
        /// </summary>
        private static void AppendHuginLog(System.Text.StringBuilder sb)
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrilaTro",
                "logs");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "hugin-pclink.log");
            SafeFileLogger.AppendText(path, sb.ToString() + Environment.NewLine, new System.Text.UTF8Encoding(false));
        }

        /// <summary>
        /// One card charge accepted during ExecutePartial, kept only for the error note.
        /// </summary>
        private sealed class CapturedEft
        {
            public decimal Amount;
            public string TransactionId;
            public string AuthorizationCode;
            /// <summary>
            /// The HTTP and device status of the EFT_POS POST that took this charge.
            /// </summary>
            public int HttpStatus;
            public string HuginStatus;
        }

        /// <summary>
        /// Working copy of a cart line; Amount is replaced by its discounted share, and UnitPrice
        /// is set last.
        /// </summary>
        private sealed class PreparedItem
        {
            public string Name;
            public decimal Quantity;
            public decimal Amount;
            public decimal UnitPrice;
            public int VatRate;
        }

        /// <summary>
        /// Only the PUT (complete) and a POST to the documents path without /payments/ (open)
        /// produce entries; the status GET and card POSTs are skipped. The outcome is SUCCESS, else
        /// the error code, else the device status, else FAIL.
        /// </summary>
        private static void LogFiscalHttp(string method, string endpoint, string documentId, HuginHttpResult http)
        {
            if (string.IsNullOrWhiteSpace(endpoint))
                return;
            bool isComplete = string.Equals(method, "PUT", StringComparison.OrdinalIgnoreCase);
            bool isOpen = string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase)
                && endpoint.IndexOf("/v1/documents", StringComparison.OrdinalIgnoreCase) >= 0
                && endpoint.IndexOf("/payments/", StringComparison.OrdinalIgnoreCase) < 0;
            if (!isComplete && !isOpen)
                return;

            bool success = http != null && http.IsHuginSuccess;
            string op = isComplete ? "SALE_COMPLETE" : "SALE_OPEN";
            string errCode = HuginPcLinkJson.ParseErrorCode(http);
            string outcome = success ? "SUCCESS" : (!string.IsNullOrWhiteSpace(errCode)
                ? errCode
                : (http != null && !string.IsNullOrWhiteSpace(http.HuginStatus) ? http.HuginStatus : "FAIL"));
            LogFiscalSaleDiagnostic(op, outcome, method + " " + endpoint, documentId, null, http);
        }

        /// <summary>
        /// Goes to the error log only when a response exists and failed; request-start entries,
        /// which have no response, go to the info log.
        /// </summary>
        private static void LogFiscalSaleDiagnostic(string operation, string outcome, string endpoint, string documentId,
            string requestJson, HuginHttpResult http)
        {
            try
            {
                System.Text.StringBuilder detail = new System.Text.StringBuilder();
                detail.Append("Endpoint=").Append(endpoint ?? "");
                if (!string.IsNullOrWhiteSpace(documentId))
                    detail.Append("; DocumentId=").Append(documentId);
                if (!string.IsNullOrWhiteSpace(requestJson))
                    detail.Append("; ").Append(SummarizeSaleJson(requestJson));
                if (http != null)
                {
                    detail.Append("; Http=").Append(http.HttpStatus.ToString(CultureInfo.InvariantCulture));
                    if (!string.IsNullOrWhiteSpace(http.HuginStatus))
                        detail.Append("; Status=").Append(http.HuginStatus);
                    string errCode = HuginPcLinkJson.ParseErrorCode(http);
                    if (!string.IsNullOrWhiteSpace(errCode))
                        detail.Append("; ErrorCode=").Append(errCode);
                }

                if (http != null && !http.IsHuginSuccess)
                    FiscalDiagnosticLog.Error("HUGIN", operation, outcome, detail.ToString());
                else
                    FiscalDiagnosticLog.Info("HUGIN", operation, outcome, detail.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Example: two items of 10.00 and one CASH payment of 20.00 give ItemCount=2, totals of
        /// 20.00 each, and one Amt/Qty/Unit/Vat group per item. A parse error keeps the partial
        /// totals gathered so far.
        /// </summary>
        private static string SummarizeSaleJson(string requestJson)
        {
            decimal items = 0m;
            decimal payments = 0m;
            int lines = 0;
            System.Text.StringBuilder pairs = new System.Text.StringBuilder();
            try
            {
                Newtonsoft.Json.Linq.JObject o = Newtonsoft.Json.Linq.JObject.Parse(requestJson);
                Newtonsoft.Json.Linq.JArray itemArr = o["items"] as Newtonsoft.Json.Linq.JArray;
                if (itemArr != null)
                {
                    for (int i = 0; i < itemArr.Count; i++)
                    {
                        Newtonsoft.Json.Linq.JObject line = itemArr[i] as Newtonsoft.Json.Linq.JObject;
                        if (line == null)
                            continue;
                        lines++;
                        decimal amt = ParseJsonDecimal(line["amount"]);
                        decimal qty = ParseJsonDecimal(line["quantity"]);
                        decimal unit = ParseJsonDecimal(line["unitPrice"]);
                        int vat = 0;
                        int.TryParse(Convert.ToString(line["vatRate"], CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out vat);
                        items += amt;
                        if (pairs.Length > 0)
                            pairs.Append(" | ");
                        pairs.Append("Amt=").Append(FormatMoney(amt));
                        pairs.Append(";Qty=").Append(FormatQuantity(qty > 0m ? qty : 1m));
                        pairs.Append(";Unit=").Append(FormatMoney(unit));
                        pairs.Append(";Vat=").Append(vat.ToString(CultureInfo.InvariantCulture));
                    }
                }

                Newtonsoft.Json.Linq.JArray payArr = o["payments"] as Newtonsoft.Json.Linq.JArray;
                if (payArr != null)
                {
                    for (int i = 0; i < payArr.Count; i++)
                    {
                        Newtonsoft.Json.Linq.JObject pay = payArr[i] as Newtonsoft.Json.Linq.JObject;
                        if (pay == null)
                            continue;
                        payments += ParseJsonDecimal(pay["amount"]);
                    }
                }
            }
            catch { }

            items = decimal.Round(items, 2, MidpointRounding.AwayFromZero);
            payments = decimal.Round(payments, 2, MidpointRounding.AwayFromZero);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("ItemCount=").Append(lines.ToString(CultureInfo.InvariantCulture));
            sb.Append("; ").Append(FiscalDiagnosticLog.MoneyPair("ItemsTotal", items));
            sb.Append("; ").Append(FiscalDiagnosticLog.MoneyPair("PaymentTotal", payments));
            if (pairs.Length > 0)
                sb.Append("; Items=[").Append(pairs).Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Both quoted and numeric tokens parse with invariant culture; a null, missing or
        /// unparseable token counts as 0.
        /// </summary>
        private static decimal ParseJsonDecimal(Newtonsoft.Json.Linq.JToken token)
        {
            if (token == null || token.Type == Newtonsoft.Json.Linq.JTokenType.Null)
                return 0m;
            decimal v;
            string raw = Convert.ToString(token, CultureInfo.InvariantCulture);
            if (decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out v))
                return v;
            return 0m;
        }
    }
}
