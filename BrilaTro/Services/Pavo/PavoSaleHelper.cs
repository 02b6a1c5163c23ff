/*
 * Turns a POS cart and its payments into a CompleteSale JSON body for the fiscal device, sends
 * sales, X/Z reports and pending-sale checks to it over HTTP or HTTPS, and holds serial-number
 * comparison helpers and receipt data classes. TryBuildCompleteBody stores the order number,
 * fingerprint, total and payment type of the body it builds in static fields, and ExecuteSale
 * passes those fields on, so a body must be built before it is executed. ExecuteSaleAsync posts
 * the body and then, while the device reports an amount still due, calls CheckPendingSaleAsync
 * every three seconds. Report and sale responses that carry a positive transaction sequence write
 * it back into the settings and save them.
 */
using BrilaTro.Services.Pavo;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace BrilaTro.Services.Pavo
{
    /// <summary>
    /// POS sepeti → PAVO CompleteSale isteği.
    /// </summary>
    internal static class PavoSaleHelper
    {
        /// <summary>
        /// These static fields describe only the most recently built body and are shared by the
        /// whole process, not kept per call. Building a second body before executing the first
        /// replaces them.
        /// </summary>
        internal static string LastBuiltOrderNo;
        internal static string LastBuiltFingerprint;
        internal static decimal LastBuiltTotal;
        /// <summary>
        /// Holds one of NAKIT, KREDI_KARTI or PARCALI, as chosen by InferOdemeTipi.
        /// </summary>
        internal static string LastBuiltOdeme;

        /// <summary>
        /// One cart line as the POS supplies it. Qty, UnitPrice or LineTotal may be zero, and
        /// TryBuildCompleteBody fills in what it can from the others. VatRate is a whole percent
        /// that is mapped to a device tax group.
        /// </summary>
        public class ItemInput
        {
            public string Name { get; set; }
            public decimal Qty { get; set; }
            public decimal UnitPrice { get; set; }
            public decimal LineTotal { get; set; }
            public int VatRate { get; set; }
            public string Barcode { get; set; }
        }

        /// <summary>
        /// One payment. When MediatorId is blank, IsCard picks a default id. Amount is sent
        /// unchanged and is not compared with the cart total.
        /// </summary>
        public class PaymentInput
        {
            public string MediatorId { get; set; }
            public decimal Amount { get; set; }
            public bool IsCard { get; set; }
        }

        /// <summary>
        /// Returns false with errorMessage set for an empty or null cart, for a line whose total
        /// cannot be made positive, or for a positive VAT rate with no tax group. On success,
        /// completeJson holds a root made of TransactionHandle and Sale, and payableAmount is the
        /// sum of the line totals. As a side effect it overwrites the LastBuilt fields.
        /// </summary>
        public static bool TryBuildCompleteBody(
            List<ItemInput> cartLines,
            List<PaymentInput> payments,
            PavoRestIniSettings cfg,
            out string completeJson,
            out decimal payableAmount,
            out string errorMessage)
        {
            // The out values are cleared first, so every false return leaves them null or zero.
            completeJson = null;
            payableAmount = 0m;
            errorMessage = null;
            if (cartLines == null || cartLines.Count == 0)
            {
                errorMessage = "Sepet boş.";
                return false;
            }

            var items = new List<object>();
            decimal gross = 0m;
            foreach (var it in cartLines)
            {
                // A zero or negative quantity counts as 1. This keeps the unit-price division
                // below from dividing by zero.
                decimal qty = it.Qty <= 0m ? 1m : it.Qty;
                decimal lineTotal = it.LineTotal;
                decimal unitPrice = it.UnitPrice;

                if (lineTotal <= 0m)
                {
                    // The line total is derived from price and quantity only when it was not
                    // given. For example, 12.345 × 2 = 24.69.
                    lineTotal = decimal.Round(unitPrice * qty, 2, MidpointRounding.AwayFromZero);
                }

                if (unitPrice <= 0m && qty > 0m && lineTotal > 0m)
                {
                    // The unit price is derived back from the total when it is missing. For
                    // example, total 10 and qty 3 give 3.33, while the line keeps 10, so unit ×
                    // qty may differ from the total by rounding.
                    unitPrice = decimal.Round(lineTotal / qty, 2, MidpointRounding.AwayFromZero);
                }

                // This is reached when both the price and the total were zero or negative.
                if (lineTotal <= 0m)
                {
                    errorMessage = "PAVO satır tutarı geçersiz.";
                    return false;
                }

                // Line totals add up before the tax check. A failing line returns at once, so no
                // partial sum leaves the method.
                gross += lineTotal;
                string taxGroupCode = null;
                // The mapping from settings is tried first. Only rates 1, 10 and 20 have a
                // built-in fallback code.
                if (!PavoRestIniSettings.TryMapTaxGroup(cfg, it.VatRate, out taxGroupCode) || string.IsNullOrWhiteSpace(taxGroupCode))
                {
                    // Fallback is acceptable only because product VAT rate directly selects the explicit device tax group.
                    if (it.VatRate == 1) taxGroupCode = "KDV1";
                    else if (it.VatRate == 10) taxGroupCode = "KDV10";
                    else if (it.VatRate == 20) taxGroupCode = "KDV20";
                }
                // Rates of zero or below may go without a tax group. In that case the TaxGroupCode
                // key is simply left out of the line.
                if (string.IsNullOrWhiteSpace(taxGroupCode) && it.VatRate > 0)
                {
                    errorMessage = "PAVO KDV TaxGroupCode eşlenemedi: %" + it.VatRate.ToString(CultureInfo.InvariantCulture);
                    return false;
                }
                // Gross and total price are both the line total, so no per-line discount is sent.
                // The unit code is the same for every line, and a blank name becomes a default
                // product name.
                var lineItem = new Dictionary<string, object>
                {
                    ["Name"] = string.IsNullOrWhiteSpace(it.Name) ? "Ürün" : it.Name.Trim(),
                    ["IsGeneric"] = false,
                    ["UnitCode"] = "KGM",
                    ["ItemQuantity"] = qty,
                    ["UnitPriceAmount"] = unitPrice,
                    ["GrossPriceAmount"] = lineTotal,
                    ["TotalPriceAmount"] = lineTotal,
                };
                if (!string.IsNullOrWhiteSpace(taxGroupCode))
                {
                    lineItem["TaxGroupCode"] = taxGroupCode;
                }
                // The barcode is added only when it is non-blank, so the key is absent rather than
                // empty.
                if (!string.IsNullOrWhiteSpace(it.Barcode))
                {
                    lineItem["Barcode"] = it.Barcode;
                }
                items.Add(lineItem);
            }

            // The payable amount comes from the cart lines alone. The payment amounts below do not
            // change it.
            payableAmount = gross;

            var payInfos = new List<object>();
            foreach (var pm in payments)
            {
                // A blank id defaults to "2" for card payments and "1" for others. An id that is
                // given is trimmed.
                var medId = string.IsNullOrWhiteSpace(pm.MediatorId)
                    ? (pm.IsCard ? "2" : "1")
                    : pm.MediatorId.Trim();
                int mid;
                object medObj = medId;
                // An id that parses as an integer is sent as a JSON number, and any other id is
                // sent as a string. For example, " 3 " becomes the number 3, while "x3" stays the
                // text "x3".
                if (int.TryParse(medId, out mid))
                {
                    medObj = mid;
                }

                payInfos.Add(new Dictionary<string, object>
                {
                    ["Mediator"] = medObj,
                    ["Amount"] = pm.Amount,
                });
            }

            // The sale handle always sends sequence 0. ExecuteReport sends the stored sequence
            // instead.
            int seq = 0;
            // A blank configured fingerprint is replaced by "dev" in the handle.
            var fp = string.IsNullOrWhiteSpace(cfg.Fingerprint) ? "dev" : cfg.Fingerprint;

            // PavoSaleGuard builds a fingerprint from the cart, the payments and the total. The
            // order number placed in Sale.OrderNo is then resolved from that fingerprint.
            string posFp = PavoSaleGuard.FromPosInputs(cartLines, payments, payableAmount);
            string orderNo = PavoSaleGuard.ResolvePosOrderNo(posFp);
            // ExecuteSale passes these four values to CompletePreparedSale, so they must describe
            // the body returned by this call.
            LastBuiltOrderNo = orderNo;
            LastBuiltFingerprint = posFp;
            LastBuiltTotal = payableAmount;
            LastBuiltOdeme = InferOdemeTipi(payments);

            // TransactionDate is local time, to the second, with no time-zone offset.
            var transactionHandle = new Dictionary<string, object>
            {
                ["SerialNumber"] = cfg.SerialNumber ?? "",
                ["TransactionDate"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                ["TransactionSequence"] = seq,
                ["Fingerprint"] = fp,
            };

            // GrossPrice and TotalPrice are both the summed line totals. The currency is fixed and
            // the exchange rate is 1.
            var sale = new Dictionary<string, object>
            {
                ["RefererApp"] = "OblaLiaPOS",
                ["RefererAppVersion"] = "1.0",
                ["MainDocumentType"] = 1,
                ["GrossPrice"] = payableAmount,
                ["TotalPrice"] = payableAmount,
                ["CurrencyCode"] = "TRY",
                ["ExchangeRate"] = 1D,
                ["AddedSaleItems"] = items,
                ["PaymentInformations"] = payInfos,
                ["SendResponseBeforePrint"] = true,
                ["OrderNo"] = orderNo,
            };

            // A merchant receipt is requested only when at least one payment is a card payment. A
            // customer receipt is always requested.
            var receiptInfo = new Dictionary<string, object>
            {
                ["ReceiptImageEnabled"] = false,
                ["ReceiptWidth"] = "58mm",
                ["PrintCustomerReceipt"] = true,
                ["PrintCustomerReceiptCopy"] = false,
                ["PrintMerchantReceipt"] = HasCardPayment(payments),
                ["EnableExchangeRateField"] = false,
            };

            // The receipt settings go inside Sale, not at the root.
            sale["ReceiptInformation"] = receiptInfo;

            var root = new Dictionary<string, object>
            {
                ["TransactionHandle"] = transactionHandle,
                ["Sale"] = sale,
            };

            completeJson = PavoRestJson.Serialize(root);
            return true;
        }

        /// <summary>
        /// Walks Data.AddedPayments and skips entries that are not objects or that carry a
        /// CashPayment key. It sums each positive PaymentAmount whose StatusId is 2 and returns
        /// true if any was added. Example: a cash entry plus entries with status 2 and amounts 50
        /// and 30 gives 80 and true. A missing list gives false.
        /// </summary>
        private static bool TryGetApprovedCardAmount(Dictionary<string, object> json, out decimal amount)
        {
            amount = 0m;
            var payments = PavoRestJson.AsList(PavoRestJson.Get(json, "Data", "AddedPayments"));
            if (payments == null)
            {
                return false;
            }

            bool found = false;
            foreach (var paymentObj in payments)
            {
                var payment = PavoRestJson.AsDictionary(paymentObj);
                if (payment == null || PavoRestJson.Get(payment, "CashPayment") != null)
                {
                    continue;
                }

                if (PavoRestJson.GetInt(payment, "StatusId") == 2)
                {
                    var payAmount = PavoRestJson.GetDecimal(payment, "PaymentAmount");
                    if (payAmount.HasValue && payAmount.Value > 0m)
                    {
                        amount += payAmount.Value;
                        found = true;
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Hands the body and the LastBuilt fields to the shared engine's CompletePreparedSale, so
        /// it must follow TryBuildCompleteBody for this same body. A result that succeeded with no
        /// error marks the fiscal device online in the ini store.
        /// </summary>
        public static PavoOperationResult ExecuteSale(string jsonBody, PavoRestIniSettings cfg, bool checkCardApproval)
        {
            var result = PavoRuntime.SharedEngine.CompletePreparedSale(
                jsonBody,
                LastBuiltOrderNo,
                LastBuiltFingerprint,
                LastBuiltTotal,
                LastBuiltOdeme,
                checkCardApproval);

            // A null result is returned as it is, and the online flag is left untouched.
            if (result != null && result.Success && !result.HasError)
            {
                YazarkasaIniStore.SetFiscalOnline(true);
            }

            return result;
        }

        /// <summary>
        /// Returns true as soon as a non-null payment has IsCard set. A null or empty list, or one
        /// with only nulls, gives false.
        /// </summary>
        private static bool HasCardPayment(List<PaymentInput> payments)
        {
            if (payments == null)
            {
                return false;
            }

            for (int i = 0; i < payments.Count; i++)
            {
                if (payments[i] != null && payments[i].IsCard)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Counts card payments and non-card payments, skipping nulls. Both kinds give PARCALI,
        /// only cards gives KREDI_KARTI, and anything else gives NAKIT, including a null, empty or
        /// all-null list. Example: card plus cash gives PARCALI.
        /// </summary>
        private static string InferOdemeTipi(List<PaymentInput> payments)
        {
            if (payments == null || payments.Count == 0)
            {
                return "NAKIT";
            }

            int card = 0;
            int cash = 0;
            for (int i = 0; i < payments.Count; i++)
            {
                if (payments[i] == null)
                {
                    continue;
                }

                if (payments[i].IsCard)
                {
                    card++;
                }
                else
                {
                    cash++;
                }
            }

            if (card > 0 && cash > 0)
            {
                return "PARCALI";
            }

            if (card > 0)
            {
                return "KREDI_KARTI";
            }

            return "NAKIT";
        }

        /// <summary>
        /// Posts a ZReport or XReport request to /CreateReport and blocks the calling thread until
        /// the response is read. The response maps to a success or failure result.
        /// </summary>
        public static PavoOperationResult ExecuteReport(bool isZ, PavoRestIniSettings cfg)
        {
            string type = isZ ? "ZReport" : "XReport";
            // A stored sequence of zero or below is sent as 1.
            int seq = cfg.TransactionSequence > 0 ? cfg.TransactionSequence : 1;
            var fp = string.IsNullOrWhiteSpace(cfg.Fingerprint) ? "dev" : cfg.Fingerprint;
            var transactionHandle = new Dictionary<string, object>
            {
                ["SerialNumber"] = cfg.SerialNumber ?? "",
                ["TransactionDate"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                ["TransactionSequence"] = seq,
                ["Fingerprint"] = fp,
            };
            var root = new Dictionary<string, object>
            {
                ["ReportType"] = type,
                ["TransactionHandle"] = transactionHandle,
            };
            string json = PavoRestJson.Serialize(root);
            bool https = cfg != null && cfg.UseHttps;
            // A configured port of zero or below falls back to the suggested port for the chosen
            // scheme. For example, HTTPS with port 0 uses SuggestedHttpsPort.
            int port = cfg.Port > 0 ? cfg.Port : (https ? PavoRestIniSettings.SuggestedHttpsPort : PavoRestIniSettings.SuggestedHttpPort);
            string scheme = https ? "https" : "http";
            // The device IP is trimmed, and a null IP becomes an empty host part of the URL.
            string url = scheme + "://" + (cfg.DeviceIp ?? "").Trim() + ":" + port.ToString(CultureInfo.InvariantCulture) + "/CreateReport";

            var handler = new HttpClientHandler();
            // Server certificates are judged by PavoRestCertificateValidator against the device IP
            // and the configured thumbprint. Its out detail is discarded.
            handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => PavoRestCertificateValidator.Validate(cfg.DeviceIp, cfg.CertificateThumbprint, message, cert, chain, errors, out _);

            using (var http = new HttpClient(handler))
            {
                // The report call may take up to 60 seconds before the timeout throws into the
                // catch below.
                http.Timeout = TimeSpan.FromSeconds(60);
                using (var req = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    try
                    {
                        var resp = http.SendAsync(req).GetAwaiter().GetResult();
                        string text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        var dict = PavoRestJson.ParseObject(text);
                        // HasError counts only when the field reads true. A missing or unreadable
                        // field counts as no error.
                        bool hasError = PavoRestJson.GetBool(dict, "HasError") == true;
                        // The message is the first non-null of ErrorMessage, Message and
                        // Data.ErrorMessage.
                        string msg = PavoRestJson.GetString(dict, "ErrorMessage")
                            ?? PavoRestJson.GetString(dict, "Message")
                            ?? PavoRestJson.GetString(dict, "Data", "ErrorMessage");
                        int? err = PavoRestJson.GetInt(dict, "ErrorCode");
                        // The next sequence is read from the root handle or from Data's handle. It
                        // is saved before success is decided, so an error response that carries a
                        // sequence still advances the stored value.
                        int? nextSeq = PavoRestJson.GetInt(dict, "TransactionHandle", "TransactionSequence")
                            ?? PavoRestJson.GetInt(dict, "Data", "TransactionHandle", "TransactionSequence");
                        if (nextSeq.HasValue && nextSeq.Value > 0)
                        {
                            cfg.TransactionSequence = nextSeq.Value;
                            PavoRestIniSettings.Save(cfg);
                        }

                        // Either a device-reported error or a non-success HTTP status makes the
                        // result a failure. A generic message is used when the device gave none.
                        if (hasError || !resp.IsSuccessStatusCode)
                        {
                            return new PavoOperationResult
                            {
                                Success = false,
                                Message = string.IsNullOrWhiteSpace(msg) ? "PAVO cihazı hata döndürdü." : msg,
                                HttpStatus = (int)resp.StatusCode,
                                ErrorCode = err,
                            };
                        }

                        return new PavoOperationResult
                        {
                            Success = true,
                            Message = isZ ? "Z Raporu başarılı." : "X Raporu başarılı.",
                            HttpStatus = (int)resp.StatusCode,
                        };
                    }
                    catch (Exception ex)
                    {
                        // POST is not idempotent: an exception after bytes left this machine means the
                        // device may already have completed the report. Never auto-resend.
                        return new PavoOperationResult
                        {
                            Success = false,
                            Message = "PAVO işlem sonucu kesin olarak doğrulanamadı. İşlemi tekrar göndermeden önce cihazdaki fiş durumunu kontrol edin.\n(" + ex.Message + ")",
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Appends a timestamped line to PavoDiagnostics.log in the application's startup folder.
        /// Every exception is swallowed, so a logging problem does not stop a sale or a check.
        /// </summary>
        private static void LogDiagnostic(string message)
        {
            try
            {
                SafeFileLogger.AppendText(
                    Path.Combine(System.Windows.Forms.Application.StartupPath, "PavoDiagnostics.log"),
                    "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "] " + message + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Asks the device for the state of an open sale. Success means no error and a
        /// Data.RemainingAmount at or below 0.0005, so a missing amount is not a success. Network
        /// or parse exceptions come back as HasError results rather than being thrown.
        /// </summary>
        public static async Task<PavoOperationResult> CheckPendingSaleAsync(string saleNumber, PavoRestIniSettings cfg)
        {
            LogDiagnostic("[PAVO CheckPendingSale] Requesting for SaleNumber: " + (saleNumber ?? "null"));

            // The request is logged before this check, so a blank number is still recorded before
            // returning without any network call.
            if (string.IsNullOrWhiteSpace(saleNumber))
            {
                return new PavoOperationResult { Success = false, Message = "SaleNumber bos." };
            }

            bool https = cfg != null && cfg.UseHttps;
            int port = cfg.Port > 0 ? cfg.Port : (https ? PavoRestIniSettings.SuggestedHttpsPort : PavoRestIniSettings.SuggestedHttpPort);
            string scheme = https ? "https" : "http";
            string url = scheme + "://" + (cfg.DeviceIp ?? "").Trim() + ":" + port.ToString(CultureInfo.InvariantCulture) + "/CheckPendingSale";
            // The handle sends the stored sequence plus one without saving it back. The
            // fingerprint here is the raw configured value, or empty, not "dev".
            var root = new Dictionary<string, object>
            {
                ["Sale"] = new Dictionary<string, object>
                {
                    ["SaleNumber"] = saleNumber,
                },
                ["TransactionHandle"] = new Dictionary<string, object>
                {
                    ["SerialNumber"] = cfg.SerialNumber ?? "",
                    ["TransactionDate"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                    ["TransactionSequence"] = cfg.TransactionSequence + 1,
                    ["Fingerprint"] = cfg.Fingerprint ?? "",
                }
            };
            // This body is serialized with Newtonsoft.Json rather than PavoRestJson.
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(root);
            LogDiagnostic("[PAVO CheckPendingSale] Request JSON: " + json);

            var handler = new HttpClientHandler();
            handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => PavoRestCertificateValidator.Validate(cfg.DeviceIp, cfg.CertificateThumbprint, message, cert, chain, errors, out _);

            using (var client = new HttpClient(handler))
            {
                // A single check may take up to 20 seconds, which is shorter than a sale's
                // 90-second wait.
                client.Timeout = TimeSpan.FromSeconds(20);
                using (var req = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    try
                    {
                        var response = await client.SendAsync(req).ConfigureAwait(false);
                        string respText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        LogDiagnostic("[PAVO CheckPendingSale] Response JSON: " + respText);

                        var dict = PavoRestJson.ParseObject(respText);
                        bool hasError = PavoRestJson.GetBool(dict, "HasError") == true;
                        string msg = PavoRestJson.GetString(dict, "ErrorMessage")
                            ?? PavoRestJson.GetString(dict, "Message");
                        int? err = PavoRestJson.GetInt(dict, "ErrorCode");
                        decimal? remaining = PavoRestJson.GetDecimal(dict, "Data", "RemainingAmount");

                        LogDiagnostic(string.Format("[PAVO CheckPendingSale] Parsed -> HasError: {0}, RemainingAmount: {1}, ErrorCode: {2}, Message: {3}", hasError, remaining, err, msg));

                        // The 0.0005 threshold treats a rounding remainder below half a tenth of a
                        // cent as fully paid. For example, 0.0004 counts as paid and 0.01 does
                        // not.
                        return new PavoOperationResult
                        {
                            Success = !hasError && remaining.HasValue && remaining.Value <= 0.0005m,
                            HasError = hasError,
                            Message = msg,
                            HttpStatus = (int)response.StatusCode,
                            ErrorCode = err,
                            RemainingAmount = remaining,
                            RawBody = respText
                        };
                    }
                    catch (Exception ex)
                    {
                        // An exception here yields HasError true, which ends the polling loop in
                        // ExecuteSaleAsync.
                        LogDiagnostic("[PAVO CheckPendingSale] EXCEPTION: " + ex.ToString());
                        return new PavoOperationResult
                        {
                            Success = false,
                            HasError = true,
                            Message = "PAVO CheckPendingSale hatasi: " + ex.Message
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Posts the prepared body to /CompleteSale and reads HasError, SaleNumber and
        /// Data.RemainingAmount from the response. It returns at once on an error with no sale
        /// number, on nothing remaining, or when there is no sale number. Otherwise it polls until
        /// the device reports the sale paid or an error. It does not read the LastBuilt fields and
        /// does not set the online flag.
        /// </summary>
        public static async Task<PavoOperationResult> ExecuteSaleAsync(string jsonBody, PavoRestIniSettings cfg, bool checkCardApproval)
        {
            LogDiagnostic("------------------------------------------------");
            LogDiagnostic("[PAVO ExecuteSale] Start. Requested CardApprovalCheck: " + checkCardApproval);
            LogDiagnostic("[PAVO ExecuteSale] Request JSON: " + jsonBody);

            bool https = cfg != null && cfg.UseHttps;
            int port = cfg.Port > 0 ? cfg.Port : (https ? PavoRestIniSettings.SuggestedHttpsPort : PavoRestIniSettings.SuggestedHttpPort);
            string scheme = https ? "https" : "http";
            string url = scheme + "://" + (cfg.DeviceIp ?? "").Trim() + ":" + port.ToString(CultureInfo.InvariantCulture) + "/CompleteSale";

            var handler = new HttpClientHandler();
            handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => PavoRestCertificateValidator.Validate(cfg.DeviceIp, cfg.CertificateThumbprint, message, cert, chain, errors, out _);

            using (var client = new HttpClient(handler))
            {
                // The 90-second timeout covers the device waiting on the customer before it
                // answers.
                client.Timeout = TimeSpan.FromSeconds(90);
                using (var req = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    req.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                    PavoOperationResult finalRes = null;

                    try
                    {
                        var response = await client.SendAsync(req).ConfigureAwait(false);
                        string respText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        LogDiagnostic("[PAVO ExecuteSale] Initial Response JSON: " + respText);

                        var dict = PavoRestJson.ParseObject(respText);
                        bool hasError = PavoRestJson.GetBool(dict, "HasError") == true;
                        string msg = PavoRestJson.GetString(dict, "ErrorMessage")
                            ?? PavoRestJson.GetString(dict, "Message")
                            ?? PavoRestJson.GetString(dict, "Data", "ErrorMessage");
                        int? err = PavoRestJson.GetInt(dict, "ErrorCode");
                        // The sale number is taken from Data first and from the root otherwise.
                        // Polling needs it.
                        string saleNum = PavoRestJson.GetString(dict, "Data", "SaleNumber")
                            ?? PavoRestJson.GetString(dict, "SaleNumber");
                        decimal? remain = PavoRestJson.GetDecimal(dict, "Data", "RemainingAmount");

                        LogDiagnostic(string.Format("[PAVO ExecuteSale] Parsed -> HasError: {0}, RemainingAmount: {1}, SaleNumber: {2}", hasError, remain, saleNum));

                        // As in ExecuteReport, a positive returned sequence is saved before the
                        // result is judged.
                        var seqNext = PavoRestJson.GetInt(dict, "TransactionHandle", "TransactionSequence")
                            ?? PavoRestJson.GetInt(dict, "Data", "TransactionHandle", "TransactionSequence");
                        if (seqNext.HasValue && seqNext.Value > 0)
                        {
                            cfg.TransactionSequence = seqNext.Value;
                            PavoRestIniSettings.Save(cfg);
                        }

                        // A default message is filled in only for an error without text. A
                        // response with no error keeps the device message, even when it is null.
                        finalRes = new PavoOperationResult
                        {
                            Success = !hasError && remain.HasValue && remain.Value <= 0.0005m,
                            HasError = hasError,
                            Message = string.IsNullOrWhiteSpace(msg) && hasError ? "PAVO cihazi hata dondurdu." : msg,
                            HttpStatus = (int)response.StatusCode,
                            ErrorCode = err,
                            SaleNumber = saleNum,
                            RemainingAmount = remain,
                            RawBody = respText
                        };

                        // Phase 1: Missing SaleNumber returned -> Error
                        if (hasError && string.IsNullOrWhiteSpace(saleNum))
                        {
                            // An error with no sale number leaves nothing to poll, so the device's
                            // error result is final.
                            LogDiagnostic("[PAVO ExecuteSale] NO SALENUMBER RETURNED. Quitting.");
                            return finalRes;
                        }

                        // Phase 2: RemainingAmount is 0 (Immediate completion, e.g. Cash)
                        if (remain.HasValue && remain.Value <= 0.0005m)
                        {
                            LogDiagnostic("[PAVO ExecuteSale] Remaining is 0! Finished!");
                            decimal approvedCardAmount;
                            // A failed card check only adds a log warning. The same result is
                            // returned either way.
                            if (checkCardApproval && !TryGetApprovedCardAmount(dict, out approvedCardAmount))
                            {
                                LogDiagnostic("[PAVO ExecuteSale] Warning: checkCardApproval requested, but no card payment found in final JSON.");
                            }
                            return finalRes;
                        }

                        // Phase 3: RemainingAmount > 0 (e.g. Card awaiting swipe)
                        LogDiagnostic("[PAVO ExecuteSale] Remaining > 0. Document is still open on device.");
                    }
                    catch (Exception ex)
                    {
                        LogDiagnostic("[PAVO ExecuteSale] EXCEPTION: " + ex.ToString());
                        // A failure before any response means there is no sale number, so no
                        // polling follows.
                        return new PavoOperationResult
                        {
                            Success = false,
                            HasError = true,
                            Message = "PAVO baglanti hatasi (Timeout olabilir): " + ex.Message
                        };
                    }

                    // Start polling loop if we have a sale number
                    string activeSaleNum = finalRes.SaleNumber;
                    // This covers a response with no error and no sale number, whether the
                    // remaining amount is above zero or missing. The initial result is returned,
                    // and it is not a success.
                    if (string.IsNullOrWhiteSpace(activeSaleNum))
                    {
                        LogDiagnostic("[PAVO ExecuteSale] Returning initial result because activeSaleNum is null/empty.");
                        return finalRes;
                    }

                    LogDiagnostic("[PAVO ExecuteSale] Entering POLLING LOOP for SaleNumber: " + activeSaleNum);

                    // The loop exits only through the two returns below. A check that reports no
                    // error and a remaining amount above the threshold, or none at all, keeps it
                    // going.
                    while (true)
                    {
                        // The three-second wait also comes before the first check, giving the
                        // device time to take the card.
                        await Task.Delay(3000).ConfigureAwait(false);

                        var checkRes = await CheckPendingSaleAsync(activeSaleNum, cfg).ConfigureAwait(false);
                        if (checkRes.RemainingAmount.HasValue)
                        {
                            // A paid state counts only without an error. The check result itself,
                            // with its own SaleNumber left unset, is returned to the caller.
                            if (checkRes.RemainingAmount.Value <= 0.0005m && !checkRes.HasError)
                            {
                                LogDiagnostic("[PAVO ExecuteSale] POLLING finished with SUCCESS! RemainingAmount = 0.");
                                return checkRes;
                            }
                        }
                        // HasError is also set when CheckPendingSaleAsync caught an exception, so
                        // a dropped connection during polling ends the sale as failed.
                        if (checkRes.HasError)
                        {
                            LogDiagnostic("[PAVO ExecuteSale] POLLING returned HasError = true. Assuming cancelled or definitively failed!");
                            return checkRes;
                        }

                        LogDiagnostic("[PAVO ExecuteSale] POLLING continues... RemainingAmount is " + checkRes.RemainingAmount);
                    }
                }
            }
        }
    }

    /// <summary>Pavo verisi: uygulama baslangic/kurulum dizini (portatif).</summary>
    internal static class PavoDataPaths
    {
        /// <summary>
        /// Uses the folder holding the ini file. If that path has no directory part, for example a
        /// bare file name, it falls back to a BrilaTro folder under local application data.
        /// </summary>
        public static string DataDirectory
        {
            get
            {
                string dir = System.IO.Path.GetDirectoryName(YazarkasaIniStore.FilePath);
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    return dir;
                }

                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro");
            }
        }

        /// <summary>
        /// CreateDirectory also succeeds when the folder already exists, so this can be called
        /// before every write.
        /// </summary>
        public static void EnsureDataDirectory()
        {
            System.IO.Directory.CreateDirectory(DataDirectory);
        }
    }

    /// <summary>
    /// Compares a stored fiscal serial with one read from the device after normalizing both. The
    /// two messages are the texts shown when a sale is blocked.
    /// </summary>
    internal static class PavoSerialGuard
    {
        public const string MismatchMessage = "Kayıtlı mali sicil ile cihazdan okunan sicil farklı. Mali satış engellendi.";
        public const string UnverifiedMessage = "Mali sicil doğrulanmadı. Mali satış engellendi.";
        /// <summary>
        /// Drops whitespace, '-', '_' and '.', then upper-cases the rest. For example, "ab-12 3.x"
        /// becomes "AB123X", and null becomes an empty string.
        /// </summary>
        public static string CompactSerial(string value)
        {
            StringBuilder sb = new StringBuilder();
            string raw = value ?? "";
            for (int i = 0; i < raw.Length; i++)
            {
                char ch = raw[i];
                if (char.IsWhiteSpace(ch) || ch == '-' || ch == '_' || ch == '.')
                {
                    continue;
                }

                sb.Append(char.ToUpperInvariant(ch));
            }

            return sb.ToString();
        }
        /// <summary>
        /// True only when both normalized serials are non-empty and equal. For example, "ab-123"
        /// and "AB 123" match.
        /// </summary>
        public static bool FiscalVerified(string stored, string device)
        {
            string lhs = CompactSerial(stored);
            string rhs = CompactSerial(device);
            return lhs.Length > 0 && rhs.Length > 0 && string.Equals(lhs, rhs, StringComparison.Ordinal);
        }

        /// <summary>
        /// True only when both normalized serials are non-empty and differ. When either side is
        /// empty, this and FiscalVerified both return false.
        /// </summary>
        public static bool SerialMismatch(string stored, string device)
        {
            string lhs = CompactSerial(stored);
            string rhs = CompactSerial(device);
            return lhs.Length > 0 && rhs.Length > 0 && !string.Equals(lhs, rhs, StringComparison.Ordinal);
        }
    }
}
namespace BrilaTro.Services.Pavo
{
    /// <summary>
    /// A receipt line with lower-case and Turkish property names, shaped for JSON binding by name.
    /// The object-typed fields can hold whatever JSON value arrives, number or text. Both barkod
    /// and barcode are kept.
    /// </summary>
    internal sealed class PavoReceiptItem
    {
        public string urunAdi { get; set; }
        public object fiyat { get; set; }
        public object miktar { get; set; }
        public object kdvOrani { get; set; }
        public object kdv { get; set; }
        public object toplam { get; set; }
        public object departmanNo { get; set; }
        public string pavoTaxGroupCode { get; set; }
        public string barkod { get; set; }
        public string barcode { get; set; }
    }
    /// <summary>
    /// A whole receipt document with two item lists, satirlar and items, and several total fields.
    /// The @ prefix lets a property use the C# keyword not as its name. The class holds data only,
    /// with no logic.
    /// </summary>
    internal sealed class PavoReceiptJson
    {
        public string type { get; set; }
        public string fisNo { get; set; }
        public string masaAd { get; set; }
        public string masaNo { get; set; }
        public string siparisId { get; set; }
        public string requestId { get; set; }
        public string fiscalRequestId { get; set; }
        public string islemTuru { get; set; }
        public string odemeTipi { get; set; }
        public object toplamTutar { get; set; }
        public object toplam { get; set; }
        public object nakitToplam { get; set; }
        public object kartToplam { get; set; }
        public object yemekToplam { get; set; }
        public object alinanTutar { get; set; }
        public string fisAciklamasi { get; set; }
        public bool skipItems { get; set; }
        public int? operatorId { get; set; }
        public object indirimToplam { get; set; }
        public PavoReceiptAdjustment adjustment { get; set; }
        public System.Collections.Generic.List<PavoReceiptItem> satirlar { get; set; }
        public System.Collections.Generic.List<PavoReceiptItem> items { get; set; }
        public System.Collections.Generic.List<PavoReceiptPaymentLine> odemeler { get; set; }
        public string tarih { get; set; }
        public string @not { get; set; }
        public string yazarkasaMarkasi { get; set; }
        public string marka { get; set; }
    }

    /// <summary>
    /// One payment line of a receipt, giving its type, its amount as any JSON value and an
    /// acquireId text.
    /// </summary>
    internal sealed class PavoReceiptPaymentLine
    {
        public string type { get; set; }
        public object amount { get; set; }
        public string acquireId { get; set; }
    }
    /// <summary>
    /// One receipt-level adjustment, made of operation and calculation texts, a value of any JSON
    /// type and a description.
    /// </summary>
    internal sealed class PavoReceiptAdjustment
    {
        public string operation { get; set; }
        public string calculation { get; set; }
        public object value { get; set; }
        public string description { get; set; }
    }
}
