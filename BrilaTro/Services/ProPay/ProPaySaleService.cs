/*
 * Turns a cart and a cash/card split into a batch_sale message for the ProPay device, and also
 * runs X and Z reports, each through one WebSocket operation call. Amounts become whole kurus
 * (hundredths) held in longs, and item and payment totals must agree exactly. A gap of up to 5
 * kurus is absorbed by repricing the last non-service item; any other gap is rejected before the
 * device is contacted. Both operations first make the ProPay session ready, then send one message
 * and wait until a terminal-status predicate accepts a response. The result maps device status and
 * receipt fields into ProPaySaleResult, taking error text from the device message, then the client
 * error, then a default.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BrilaTro.Services.ProPay
{
    public static class ProPaySaleService
    {
        /// <summary>
        /// ErrorMessage is set on failure; FiscalReceiptNo and ZNo are filled only by a successful
        /// sale, as empty strings when the device omits them.
        /// </summary>
        public class ProPaySaleResult
        {
            public bool Success { get; set; }
            public string ErrorMessage { get; set; }
            public string DeviceStatus { get; set; }
            public string FiscalReceiptNo { get; set; }
            public string ZNo { get; set; }
        }

        /// <summary>
        /// A positive UnitPrice wins over LineTotal, and IsServiceFee lines are never repriced to
        /// absorb a rounding gap.
        /// </summary>
        public class CartItemInput
        {
            public string Name { get; set; }
            public decimal Quantity { get; set; }
            public decimal UnitPrice { get; set; }
            public decimal LineTotal { get; set; }
            public int VatRate { get; set; }
            public string Barcode { get; set; }
            public bool IsServiceFee { get; set; }
        }

        public static async Task<ProPaySaleResult> ExecuteSaleAsync(
            IList<CartItemInput> items,
            decimal cashAmount,
            decimal cardAmount,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (items == null || items.Count == 0)
            {
                return new ProPaySaleResult { Success = false, ErrorMessage = "Sepette ürün bulunamadı." };
            }

            // Validate totals
            decimal totalPayment = cashAmount + cardAmount;
            // Only the combined amount is checked here; each amount is later sent only if it
            // rounds to a positive kurus value.
            if (totalPayment <= 0m)
            {
                return new ProPaySaleResult { Success = false, ErrorMessage = "Ödeme tutarı 0 veya negatif olamaz." };
            }

            // Build ProPay items
            var propayItems = new List<Dictionary<string, object>>();
            // Appended together with propayItems, and null items are skipped for both, so index i
            // refers to the same line in the correction loop.
            var itemIsService = new List<bool>();
            long totalSaleKurus = 0;

            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                if (it == null) continue;

                string itemName = string.IsNullOrWhiteSpace(it.Name) ? "Ürün" : it.Name.Trim();
                // A zero or negative quantity is sent as 1.
                decimal itemQty = it.Quantity > 0 ? it.Quantity : 1m;
                
                // Use UnitPrice directly if it's > 0, else calculate from LineTotal
                decimal unitPrice = it.UnitPrice;
                if (unitPrice <= 0m && it.LineTotal > 0m)
                {
                    // Example: LineTotal 10.00 with quantity 3 gives 3.333..., rounded to 3.33,
                    // i.e. 333 kurus per unit and a 999 kurus line.
                    unitPrice = Math.Round(it.LineTotal / itemQty, 2, MidpointRounding.AwayFromZero);
                }

                // Converts to kurus with halves rounded away from zero: 12.345 becomes 1234.5,
                // then 1235.
                long priceKurus = (long)Math.Round(unitPrice * 100m, 0, MidpointRounding.AwayFromZero);

                // price is boxed as long and quantity as double, and the correction step unboxes
                // them with exactly those types.
                var dict = new Dictionary<string, object>
                {
                    { "vat", it.VatRate },
                    { "price", priceKurus },
                    { "name", itemName },
                    { "quantityUnit", 0 },
                    { "quantity", (double)itemQty }
                };

                if (!string.IsNullOrWhiteSpace(it.Barcode))
                {
                    dict["barcode"] = it.Barcode.Trim();
                }

                propayItems.Add(dict);
                itemIsService.Add(it.IsServiceFee);

                // Lines are rounded one by one before summing, e.g. 199 kurus × 1.5 = 298.5 counts
                // as 299.
                long lineKurus = (long)Math.Round((decimal)priceKurus * itemQty, 0, MidpointRounding.AwayFromZero);
                totalSaleKurus += lineKurus;
            }

            if (propayItems.Count == 0)
            {
                return new ProPaySaleResult { Success = false, ErrorMessage = "Geçerli ürün bulunamadı." };
            }

            // Build ProPay payments
            var propayPayments = new List<Dictionary<string, object>>();
            long totalPaymentKurus = 0;

            // A cash amount of 0.004 rounds to 0 and is left out; if both amounts drop out, the
            // sale fails below.
            long cashKurus = (long)Math.Round(cashAmount * 100m, 0, MidpointRounding.AwayFromZero);
            if (cashKurus > 0)
            {
                propayPayments.Add(new Dictionary<string, object>
                {
                    { "type", 0 }, // PAY_CASH - Nakit
                    { "price", cashKurus },
                    { "inputAmount", cashKurus },
                    { "acquireId", "" }
                });
                totalPaymentKurus += cashKurus;
            }

            long cardKurus = (long)Math.Round(cardAmount * 100m, 0, MidpointRounding.AwayFromZero);
            if (cardKurus > 0)
            {
                propayPayments.Add(new Dictionary<string, object>
                {
                    { "type", 4 }, // PAY_CARD - Kredi Kartı
                    { "price", cardKurus },
                    { "inputAmount", cardKurus },
                    { "acquireId", "" }
                });
                totalPaymentKurus += cardKurus;
            }

            if (propayPayments.Count == 0)
            {
                return new ProPaySaleResult { Success = false, ErrorMessage = "Ödeme yöntemi seçilmedi." };
            }

            // Check sums match (PAVO requires payment == item total!)
            if (totalSaleKurus != totalPaymentKurus)
            {
                // A positive diff means payment exceeds the items, e.g. items 999 and payment 1000
                // give +1.
                long diffKurus = totalPaymentKurus - totalSaleKurus;
                Dictionary<string, object> targetItem = null;

                // Only gaps of at most 5 kurus either way are corrected. Larger gaps, or carts
                // whose items are all service fees, leave targetItem null and end in the mismatch
                // error.
                if (Math.Abs(diffKurus) <= 5L)
                {
                    // Adjust last stock (non-service) product's price to match payment total exactly
                    for (int i = propayItems.Count - 1; i >= 0; i--)
                    {
                        if (!itemIsService[i])
                        {
                            targetItem = propayItems[i];
                            break;
                        }
                    }
                }

                if (targetItem != null)
                {
                    long currentPriceKurus = (long)targetItem["price"];
                    // The unit price is chosen so that the line total (unit price × quantity)
                    // moves by diffKurus; the resulting line total is checked below.
                    decimal targetQty = (decimal)(double)targetItem["quantity"];
                    long oldLineKurus = (long)Math.Round((decimal)currentPriceKurus * targetQty, 0, MidpointRounding.AwayFromZero);
                    // Example: price 999, quantity 1, diff +1 gives 1000 and an exact 1000 line,
                    // which is accepted. With 333 × 3 = 999 and diff +1, 1000 / 3 rounds back to
                    // 333, so the line stays 999 and the correction is refused.
                    long newPriceKurus = (long)Math.Round((oldLineKurus + diffKurus) / targetQty, 0, MidpointRounding.AwayFromZero);
                    long newLineKurus = (long)Math.Round((decimal)newPriceKurus * targetQty, 0, MidpointRounding.AwayFromZero);
                    // A correction that would make the price zero or negative, or that cannot
                    // make the line total match exactly, is refused.
                    if (newPriceKurus > 0 && newLineKurus - oldLineKurus == diffKurus)
                    {
                        targetItem["price"] = newPriceKurus;
                    }
                    else
                    {
                        targetItem = null; // fall through to error
                    }
                }

                if (targetItem == null)
                {
                    // Totals are shown in lira using the current culture's number format.
                    return new ProPaySaleResult
                    {
                        Success = false,
                        ErrorMessage = string.Format("Satış tutarı ({0:N2} TL) ile ödeme toplamı ({1:N2} TL) eşleşmiyor.", totalSaleKurus / 100.0, totalPaymentKurus / 100.0)
                    };
                }
            }

            // Ensure ProPay session is ready
            if (!ProPaySession.IsReady)
            {
                // The session is prepared only when not already ready, waiting up to five seconds;
                // failure stops the sale before anything is sent.
                var pairResult = await ProPaySession.EnsureReadyAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                if (!pairResult.IsSuccess)
                {
                    return new ProPaySaleResult { Success = false, ErrorMessage = pairResult.ErrorMessage ?? "ProPay cihazı hazır değil." };
                }
            }

            // Prepare batch_sale message
            string orderNo = "TORTADOR_" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
            // The device receives the possibly corrected item prices and the payments in kurus;
            // orderNo is built from local time to the millisecond and also tags the log lines.
            var data = new Dictionary<string, object>
            {
                { "orderNo", orderNo },
                { "item", propayItems },
                { "payments", propayPayments }
            };

            var message = new Dictionary<string, object>
            {
                { "type", "batch_sale" },
                { "data", data }
            };

            // After the correction step the logged payment total equals the item total.
            ProPayLogger.Log("PROPAY BATCH SALE START. OrderNo: " + orderNo + ", Items: " + propayItems.Count + ", Payments: " + propayPayments.Count + ", TotalKurus: " + totalPaymentKurus);

            // Send message and await fiscal receipt printed confirmation
            var result = await ProPayWebSocketClient.SendOperationAsync(
                message,
                IsBatchTerminal,
                cancellationToken).ConfigureAwait(false);

            // The call waits until IsBatchTerminal accepts a response; a null result is reported
            // as no reply.
            if (result == null)
            {
                return new ProPaySaleResult { Success = false, ErrorMessage = "ProPay cihazından yanıt alınamadı." };
            }

            // Success needs both the client's IsSuccess and a device status of "success"
            // (case-insensitive); anything else goes to the failure path.
            if (result.IsSuccess && string.Equals(result.DeviceStatus, "success", StringComparison.OrdinalIgnoreCase))
            {
                ProPayLogger.Log("PROPAY BATCH SALE SUCCESS. OrderNo: " + orderNo);
                
                // Extract receipt and Z numbers from ProPay response
                string fiscalReceiptNo = "";
                string zNo = "";

                // Receipt numbers come from data.receipt; any missing level leaves them as empty
                // strings rather than null.
                if (result.Response != null)
                {
                    var respData = ProPayJson.GetDictionary(result.Response, "data");
                    var receipt = respData == null ? null : ProPayJson.GetDictionary(respData, "receipt");
                    if (receipt != null)
                    {
                        fiscalReceiptNo = ProPayJson.GetString(receipt, "fiscalReceiptNo") ?? "";
                        zNo = ProPayJson.GetString(receipt, "zNo") ?? "";
                    }
                }

                return new ProPaySaleResult
                {
                    Success = true,
                    DeviceStatus = result.DeviceStatus,
                    FiscalReceiptNo = fiscalReceiptNo,
                    ZNo = zNo
                };
            }

            // Error text prefers the device's message, then the client's error, then a fixed
            // default; DeviceStatus is returned either way.
            string error = !string.IsNullOrWhiteSpace(result.DeviceMessage) ? result.DeviceMessage :
                           (!string.IsNullOrWhiteSpace(result.ErrorMessage) ? result.ErrorMessage :
                            "ProPay satış işlemi reddedildi veya tamamlanamadı.");

            ProPayLogger.Log("PROPAY BATCH SALE FAILED. OrderNo: " + orderNo + ", Error: " + error);

            return new ProPaySaleResult
            {
                Success = false,
                ErrorMessage = error,
                DeviceStatus = result.DeviceStatus
            };
        }

        /// <summary>
        /// itemSuccess and paymentSuccess are progress updates that keep the wait going. Any other
        /// non-blank status ends it, while a missing or blank status keeps waiting.
        /// </summary>
        private static bool IsBatchTerminal(IDictionary<string, object> response)
        {
            if (response == null) return false;
            string status = ProPayJson.GetString(response, "status") ?? "";
            if (string.Equals(status, "itemSuccess", StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(status, "paymentSuccess", StringComparison.OrdinalIgnoreCase)) return false;
            return !string.IsNullOrWhiteSpace(status);
        }

        public static async Task<ProPaySaleResult> ExecuteReportAsync(
            bool isZ,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // isZ selects the message type and the title used in errors and logs; the flow mirrors
            // the sale, without items or receipt parsing.
            var reportType = isZ ? "z_report" : "x_report";
            var reportTitle = isZ ? "Z Raporu" : "X Raporu";

            if (!ProPaySession.IsReady)
            {
                var pairResult = await ProPaySession.EnsureReadyAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                if (!pairResult.IsSuccess)
                {
                    return new ProPaySaleResult { Success = false, ErrorMessage = pairResult.ErrorMessage ?? "ProPay " + reportTitle + " için cihaz hazır değil." };
                }
            }

            var message = new Dictionary<string, object>
            {
                { "type", reportType }
            };

            ProPayLogger.Log("PROPAY " + reportTitle.ToUpper() + " START. Type: " + reportType);

            var result = await ProPayWebSocketClient.SendOperationAsync(
                message,
                response => IsReportTerminal(response, reportType),
                cancellationToken).ConfigureAwait(false);

            if (result == null)
            {
                return new ProPaySaleResult { Success = false, ErrorMessage = "ProPay " + reportTitle + " için cihazdan yanıt alınamadı." };
            }

            // Same success rule as the sale; no receipt or Z number is read for reports.
            if (result.IsSuccess && string.Equals(result.DeviceStatus, "success", StringComparison.OrdinalIgnoreCase))
            {
                ProPayLogger.Log("PROPAY " + reportTitle.ToUpper() + " SUCCESS.");
                return new ProPaySaleResult
                {
                    Success = true,
                    DeviceStatus = result.DeviceStatus
                };
            }

            string err = !string.IsNullOrWhiteSpace(result.DeviceMessage) ? result.DeviceMessage :
                           (!string.IsNullOrWhiteSpace(result.ErrorMessage) ? result.ErrorMessage :
                            "ProPay " + reportTitle + " alınamadı veya başarısız oldu.");

            ProPayLogger.Log("PROPAY " + reportTitle.ToUpper() + " FAILED. Error: " + err);

            return new ProPaySaleResult
            {
                Success = false,
                ErrorMessage = err,
                DeviceStatus = result.DeviceStatus
            };
        }

        /// <summary>
        /// Skips responses whose type differs from the requested report, then ends the wait on any
        /// non-blank status, failures included, leaving the caller to classify them.
        /// </summary>
        private static bool IsReportTerminal(IDictionary<string, object> response, string reportType)
        {
            if (response == null) return false;
            string type = ProPayJson.GetString(response, "type") ?? "";
            if (!string.Equals(type, reportType, StringComparison.OrdinalIgnoreCase)) return false;
            string status = ProPayJson.GetString(response, "status") ?? "";
            return !string.IsNullOrWhiteSpace(status);
        }
    }
}
