/*
 * Turns the cart grid into sale lines, builds payment rows, fills customer credit fields on an
 * info receipt, numbers local sales per day in SQLite, and keeps the sale price level.
 * BuildCartLines sends each grid row to the strict builder first and then to the lenient one, and
 * adds a service fee line last. The fee uses ServiceFeeSettings and the shared
 * _globalDiscountAmount. Changing the price level updates _activeSalePriceLevel and reprices every
 * cart row that was not priced by hand, writing the decimal into the price cell Tag that the line
 * builders read first.
 */
using System;


using System.Collections.Concurrent;

using System.Collections.Generic;



using System.Drawing;

using System.Globalization;


using System.Linq;


using System.Net.Http;

using System.Net.Http.Headers;

using BrilaTro.Services;

using System.Resources;





using System.Web;

using System.Web.Script.Serialization;

using System.Windows.Forms;



using Microsoft.AspNetCore.SignalR.Client;

using Microsoft.Data.Sqlite;

using Microsoft.Web.WebView2.Core;

using Microsoft.Web.WebView2.WinForms;

using Newtonsoft.Json.Linq;

using BrilaTro.Models;



using DevExpress.Data;

using DevExpress.LookAndFeel;

using DevExpress.Utils;


using DevExpress.XtraEditors;


using DevExpress.XtraLayout;


using DevExpress.XtraTab;


using DevExpress.XtraEditors.Repository;

using DevExpress.XtraGrid;

using DevExpress.XtraGrid.Columns;

using DevExpress.XtraGrid.Views.Grid;
namespace BrilaTro
{
    /// <summary>
    /// Ana POS formu: sepet satırları, ödeme satırları ve fiyat kademeleri.
    /// </summary>
    public partial class MainForm : DevExpress.XtraEditors.XtraForm, System.Windows.Forms.IMessageFilter
    {
        /// <summary>Satış fişine eklenen müşterinin veresiye bilgileri.</summary>
        private void FillCreditAccountOnReceipt(InfoReceiptModel infoModel, Customer previousCari, Customer selectedCustomer, List<PaymentRow> paymentRows, decimal amountDue)
        {
            // A null model means there is nothing to fill, so no customer lookup is made.
            if (infoModel == null)
                return;

            // Adds up every row whose type is Credit or Veresiye, ignoring case. For example, rows
            // of Cash 50, Credit 30 and veresiye 20 give 50.
            decimal creditSale = 0m;
            if (paymentRows != null)
            {
                foreach (var row in paymentRows)
                {
                    if (row == null)
                        continue;
                    if (string.Equals(row.PaymentType, "Credit", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(row.PaymentType, "Veresiye", StringComparison.OrdinalIgnoreCase))
                    {
                        creditSale += row.Amount;
                    }
                }
            }

            // If there are no credit rows, or they sum to zero or less, the whole amountDue counts
            // as the credit sale. For example, only a Cash row with amountDue 120 gives 120.
            if (creditSale <= 0m)
                creditSale = amountDue;

            infoModel.CreditSaleAmount = creditSale;

            // previousCari's debt is taken as it is, even if negative, while selectedCustomer's
            // debt is clamped to zero. If both are null, PreviousDebt keeps whatever it held.
            if (previousCari != null)
                infoModel.PreviousDebt = previousCari.Debt;
            else if (selectedCustomer != null)
                infoModel.PreviousDebt = selectedCustomer.Debt > 0m ? selectedCustomer.Debt : 0m;

            // previousCari's name wins over selectedCustomer's, and either may be replaced below
            // by the name from a fresh lookup.
            if (!string.IsNullOrWhiteSpace(previousCari?.FullName))
                infoModel.CustomerName = previousCari.FullName.Trim();
            else if (!string.IsNullOrWhiteSpace(selectedCustomer?.FullName))
                infoModel.CustomerName = selectedCustomer.FullName.Trim();

            Customer refreshed = null;
            // Any exception from the lookup leaves refreshed null, so the method falls through to
            // the estimated balance path.
            try
            {
                // Uses selectedCustomer when its Id is positive, else previousCari's Id, else 0,
                // and 0 skips the lookup entirely.
                var customerId = selectedCustomer != null && selectedCustomer.Id > 0
                    ? selectedCustomer.Id
                    : previousCari?.Id ?? 0;
                if (customerId > 0)
                    refreshed = new CustomerService().GetById(customerId);
            }
            catch
            {
                refreshed = null;
            }

            // With a fresh record, balances come from its stored Debt and Credit, and creditSale
            // is not added on top. For example, Debt 500 and Credit 120 give a net of 380.
            if (refreshed != null)
            {
                if (!string.IsNullOrWhiteSpace(refreshed.FullName))
                    infoModel.CustomerName = refreshed.FullName.Trim();
                infoModel.TotalDebt = refreshed.Debt;
                infoModel.CreditBalance = refreshed.Credit;
                infoModel.CurrentNetBalance = refreshed.Debt - refreshed.Credit;
                // The result of the CustomerFinanceTrust check on CloudFinanceSyncedUtc decides
                // whether the formatted net balance or a fixed unverified text is printed.
                var balanceTrusted = CustomerFinanceTrust.IsFinanceTrusted(new AppSettingsService(), refreshed.CloudFinanceSyncedUtc);
                infoModel.BalanceVerified = balanceTrusted;
                infoModel.CurrentBalanceText = balanceTrusted
                    ? InfoReceiptPrintService.FormatNetBalance(infoModel.CurrentNetBalance, null)
                    : "Bakiye doğrulanamadı";
                return;
            }

            // Fallback estimate: TotalDebt is PreviousDebt plus creditSale, e.g. 200 + 120 = 320.
            // Credit comes only from previousCari, and the balance is always marked unverified.
            var cardCredit = previousCari != null ? previousCari.Credit : 0m;
            infoModel.TotalDebt = infoModel.PreviousDebt + creditSale;
            infoModel.CreditBalance = cardCredit;
            infoModel.CurrentNetBalance = infoModel.TotalDebt - infoModel.CreditBalance;
            infoModel.BalanceVerified = false;
            infoModel.CurrentBalanceText = "Bakiye doğrulanamadı";
        }

        /// <summary>
        /// Finds the highest existing number with today's prefix, reads its last four characters as
        /// a counter and returns the prefix with the counter plus one, padded to four digits. If
        /// the day's last number ends in 0041, the result ends in 0042; with none, it ends in 0001.
        /// </summary>
        private static string GenerateLocalDocumentNo(Microsoft.Data.Sqlite.SqliteConnection cn, Microsoft.Data.Sqlite.SqliteTransaction tx, DateTime now)
        {
            // v2 formatı: LS-yyyyMMdd-NNNN (gün başına sayaç)
            var day = now.ToString("yyyyMMdd");
            var prefix = "LS-" + day + "-";
            int next = 0;

            using (var cmd = cn.CreateCommand())
            {
                // Microsoft.Data.Sqlite refuses to run a command on a connection with an open
                // transaction unless the command is bound to that transaction.
                cmd.Transaction = tx;
                // Sorting text descending finds the highest counter because every match shares the
                // prefix and has a fixed-width four-digit suffix.
                cmd.CommandText =
@"
SELECT LocalDocumentNo
FROM LocalSales
WHERE LocalDocumentNo LIKE @Prefix || '%'
ORDER BY LocalDocumentNo DESC
LIMIT 1;";
                cmd.Parameters.AddWithValue("@Prefix", prefix);
                // ExecuteScalar returns null when no row matches, so the counter stays 0.
                var last = cmd.ExecuteScalar() as string;
                if (!string.IsNullOrWhiteSpace(last) && last.Length >= 4)
                {
                    // Son 4 hane seq kabul edilir
                    var seqStr = last.Substring(last.Length - 4);
                    // A tail that is not numeric leaves the counter at 0, so numbering restarts at
                    // 0001.
                    if (int.TryParse(seqStr, out var seq)) next = seq;
                }
            }

            next++;
            return prefix + next.ToString("D4", System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// A row is dropped only when both builders return null. The placeholder new row is
        /// skipped, and the service fee line is added after all product lines.
        /// </summary>
        private List<CartLineRow> BuildCartLines()
        {
            var lines = new List<CartLineRow>();
            foreach (DataGridViewRow row in gridCart.Rows)
            {
                if (row.IsNewRow)
                    continue;
                var line = BuildCartLineFromRow(row) ?? BuildCartLineFromRowLenient(row);
                if (line != null)
                    lines.Add(line);
            }

            AppendServiceFeeCartLines(lines);
            return lines;
        }

        /// <summary>
        /// Rejects rows whose quantity or line total is zero or less, returning null so the lenient
        /// builder gets a chance at them.
        /// </summary>
        private CartLineRow BuildCartLineFromRow(DataGridViewRow row)
        {
            if (row == null || row.IsNewRow)
                return null;
            var prod = row.Tag as ProductDto;
            var qty = ParseMoney(row.Cells["ColQty"].Value);
            decimal price;
            // The decimal kept in the cell Tag is preferred over parsing the formatted display
            // text in Value.
            if (!(row.Cells["ColPrice"].Tag is decimal tag))
            {
                price = ParseMoney(row.Cells["ColPrice"].Value);
            }
            else
                price = tag;
            var disc = ParseMoney(row.Cells["ColDisc"].Value);
            var lineTotal = ParseMoney(row.Cells["ColLine"].Value);
            if (qty <= 0 || lineTotal <= 0)
                return null;
            // This temporary line only carries the product's LocalDbId and section into
            // ResolveFiscalSectionForPaygoLine.
            var line = new CartLineRow
            {
                LocalDbId = prod != null ? prod.LocalDbId : 0L,
                FiscalSectionNo = prod?.FiscalSectionNo
            };
            var fiscalSectionNo = ResolveFiscalSectionForPaygoLine(line);
            // Writes the resolved section back onto the ProductDto held in the row Tag, so later
            // reads of that product see it.
            if (prod != null && fiscalSectionNo.HasValue)
                prod.FiscalSectionNo = fiscalSectionNo;
            return new CartLineRow
            {
                ProductId = prod?.Id,
                LocalDbId = prod != null ? prod.LocalDbId : 0L,
                Barcode = prod?.Barcode,
                Code = prod?.Code,
                ProductName = GetCartLineProductName(row),
                Quantity = qty,
                Unit = ResolveCartLineUnit(prod, row),
                UnitPrice = price,
                Discount = disc,
                LineTotal = lineTotal,
                VatRate = ResolveDisplayVatPercent(prod),
                FiscalSectionNo = fiscalSectionNo,
                VariantId = prod?.VariantId ?? 0L,
                Multiplier = prod?.Multiplier > 0 ? prod.Multiplier : 1m,
                AlternativeBarcode = prod?.AlternativeBarcode
            };
        }

        /// <summary>
        /// Adds nothing when the list is empty, the basket fee is off or the configured value is
        /// zero or less.
        /// </summary>
        private void AppendServiceFeeCartLines(List<CartLineRow> lines)
        {
            if (lines == null || lines.Count == 0)
                return;

            if (!IsActiveBasketServiceFeeEnabled())
                return;

            if (ServiceFeeSettings.Value <= 0m)
                return;

            var basketSubtotal = 0m;
            foreach (var row in lines)
                basketSubtotal += row.LineTotal;

            // The global discount is capped at the subtotal. Per-basket mode charges on the
            // subtotal minus that discount, while per-row mode passes both values to
            // ComputeRowServiceFee for each line.
            var discountOnPay = PosBasketDiscountMath.CapDiscountToSubtotal(basketSubtotal, _globalDiscountAmount);

            decimal serviceFeeAmount;
            if (ServiceFeeSettings.IsPerBasket)
            {
                serviceFeeAmount = ServiceFeeCalculator.ComputeBasketFee(
                    ServiceFeeSettings.Mode,
                    ServiceFeeSettings.Value,
                    basketSubtotal - discountOnPay);
            }
            else
            {
                serviceFeeAmount = 0m;
                foreach (var row in lines)
                {
                    serviceFeeAmount += ComputeRowServiceFee(row.Quantity, row.LineTotal, basketSubtotal, discountOnPay);
                }
            }

            // A fee of zero or less adds no line.
            if (serviceFeeAmount <= 0m)
                return;

            // The fee line has no product identifiers, quantity 1 and a unit price equal to its
            // total, and IsServiceFee marks it apart from product lines.
            lines.Add(new CartLineRow
            {
                ProductName = "HİZMET BEDELİ",
                Quantity = 1m,
                Multiplier = 1m,
                UnitPrice = serviceFeeAmount,
                LineTotal = serviceFeeAmount,
                Discount = 0m,
                VatRate = ServiceFeeCalculator.VatRatePercent,
                FiscalSectionNo = ResolveServiceFeeFiscalSectionNo(),
                IsServiceFee = true
            });
        }

        /// <summary>
        /// Fills gaps instead of rejecting. A missing quantity becomes 1, and a missing line total
        /// becomes price times quantity minus discount, floored at 0: price 10, qty 0 and disc 2
        /// give 8. Unlike the strict builder, it takes the product's section without the local
        /// lookup.
        /// </summary>
        private CartLineRow BuildCartLineFromRowLenient(DataGridViewRow row)
        {
            if (row == null || row.IsNewRow)
                return null;

            var prod = row.Tag as ProductDto;
            var qty = ParseMoney(row.Cells["ColQty"].Value);
            if (qty <= 0)
                qty = 1m;

            decimal price;
            if (!(row.Cells["ColPrice"].Tag is decimal tag))
                price = ParseMoney(row.Cells["ColPrice"].Value);
            else
                price = tag;

            var disc = ParseMoney(row.Cells["ColDisc"].Value);
            var lineTotal = ParseMoney(row.Cells["ColLine"].Value);
            if (lineTotal <= 0)
                lineTotal = Math.Max(0m, price * qty - disc);

            // The row is dropped only when both the line total and the price are zero or less.
            if (lineTotal <= 0 && price <= 0)
                return null;

            return new CartLineRow
            {
                ProductId = prod?.Id,
                LocalDbId = prod != null ? prod.LocalDbId : 0L,
                Barcode = prod?.Barcode,
                Code = prod?.Code,
                ProductName = GetCartLineProductName(row),
                Quantity = qty,
                Unit = ResolveCartLineUnit(prod, row),
                UnitPrice = price,
                Discount = disc,
                LineTotal = lineTotal,
                VatRate = ResolveDisplayVatPercent(prod),
                FiscalSectionNo = prod?.FiscalSectionNo,
                VariantId = prod?.VariantId ?? 0L,
                Multiplier = prod?.Multiplier > 0 ? prod.Multiplier : 1m,
                AlternativeBarcode = prod?.AlternativeBarcode
            };
        }

        /// <summary>
        /// Order of sources: the product's Unit, then the ColUnit cell if that column exists, then
        /// "Adet". Any exception while reading the cell falls through to the default.
        /// </summary>
        private static string ResolveCartLineUnit(ProductDto product, DataGridViewRow row)
        {
            if (product != null && !string.IsNullOrWhiteSpace(product.Unit))
                return product.Unit.Trim();

            try
            {
                if (row?.DataGridView != null && row.DataGridView.Columns.Contains("ColUnit"))
                {
                    var cell = Convert.ToString(row.Cells["ColUnit"].Value);
                    if (!string.IsNullOrWhiteSpace(cell))
                        return cell.Trim();
                }
            }
            catch { }

            return "Adet";
        }

        /// <summary>
        /// Ödeme anında önce yerel ürün / grup kaydındaki mali bölüm okunur; yoksa satırdaki değer kullanılır.
        /// </summary>
        private int? ResolveFiscalSectionForPaygoLine(CartLineRow line)
        {
            if (line == null)
                return null;

            // The local group lookup runs only for a positive LocalDbId. If it yields no
            // normalized section, the line's own value is normalized and returned, which may be
            // null.
            if (line.LocalDbId > 0)
            {
                var local = ProductGroupLocalService.NormalizeFiscalSectionNo(
                    _productGroupLocalService.GetFiscalSectionNoForProduct(line.LocalDbId));
                if (local.HasValue)
                    return local;
            }

            return ProductGroupLocalService.NormalizeFiscalSectionNo(line.FiscalSectionNo);
        }

        private static string GetCartLineProductName(DataGridViewRow row)
        {
            // With a named product in the Tag, the name is formatted with its colour and size;
            // otherwise the ColProduct cell text is used, or an empty string.
            var tag = row?.Tag as ProductDto;
            if (tag != null && !string.IsNullOrWhiteSpace(tag.Name))
                return RetailSectorFeatures.FormatCartName(tag.Name, tag.Color, tag.Size);
            return Convert.ToString(row?.Cells["ColProduct"]?.Value) ?? string.Empty;
        }


        /// <summary>
        /// Without a POS selection, the row has only type, amount and timestamp; with one, it also
        /// carries the POS account ids and name.
        /// </summary>
        private static PaymentRow BuildCardPaymentRow(decimal amount, PosAccountSelection pos, string nowIso)
        {
            var row = new PaymentRow { PaymentType = "Card", Amount = amount, CreatedAt = nowIso };
            if (pos == null)
                return row;

            row.CashBankId = pos.CashBankIdForSync;
            row.PosAccountCloudId = pos.PosAccountCloudId;
            row.AccountCloudId = pos.AccountCloudId;
            row.PosAccountName = pos.PosAccountName;
            return row;
        }

        /// <summary>
        /// Credit gives one credit row of netTotal and ignores paidTotal. Partial puts the paid
        /// part on card when a POS is chosen, else cash, and the rest on credit: net 100 and paid
        /// 60 give 60 plus credit 40. Paid at or above net adds no credit row. Card gives one card
        /// row, and any other type gives one row of that type, both for paidTotal.
        /// </summary>
        private static List<PaymentRow> BuildPayments(string paymentType, decimal netTotal, decimal paidTotal, string nowIso, PosAccountSelection posSelection = null)
        {
            var rows = new List<PaymentRow>();
            if (string.Equals(paymentType, "Credit", StringComparison.OrdinalIgnoreCase))
            {
                rows.Add(new PaymentRow { PaymentType = "Credit", Amount = netTotal, CreatedAt = nowIso });
                return rows;
            }

            if (string.Equals(paymentType, "Partial", StringComparison.OrdinalIgnoreCase))
            {
                if (paidTotal > 0)
                {
                    if (posSelection != null)
                        rows.Add(BuildCardPaymentRow(paidTotal, posSelection, nowIso));
                    else
                        rows.Add(new PaymentRow { PaymentType = "Cash", Amount = paidTotal, CreatedAt = nowIso });
                }

                var remainder = netTotal - paidTotal;
                if (remainder > 0)
                    rows.Add(new PaymentRow { PaymentType = "Credit", Amount = remainder, CreatedAt = nowIso });
                return rows;
            }

            if (string.Equals(paymentType, "Card", StringComparison.OrdinalIgnoreCase))
            {
                rows.Add(BuildCardPaymentRow(paidTotal, posSelection, nowIso));
                return rows;
            }

            rows.Add(new PaymentRow { PaymentType = paymentType, Amount = paidTotal, CreatedAt = nowIso });
            return rows;
        }
        /// <summary>
        /// Blank text returns 0 without calling ParseMoney.
        /// </summary>
        private static decimal ParseLabelMoney(string text) { if (string.IsNullOrWhiteSpace(text)) return 0m; return ParseMoney(text); }
        /// <summary>
        /// Strips the lira sign and spaces, then accepts the value if either the current or the
        /// invariant culture parses it, with the current culture tried first.
        /// </summary>
        private static bool TryParseDecimal(string text, out decimal value) { text = (text ?? string.Empty).Trim().Replace("₺", ""); return decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out value) || decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value); }

        /// <summary>
        /// Any stored value other than 2 or 3 reads as level 1.
        /// </summary>
        private int ActiveSalePriceLevel
        {
            get { return (_activeSalePriceLevel == 2 || _activeSalePriceLevel == 3) ? _activeSalePriceLevel : 1; }
        }

        /// <summary>
        /// A level 2 or 3 price is used only when it is positive; otherwise the base Price applies.
        /// For example, level 3 with a Price3 of 0 returns Price.
        /// </summary>
        private decimal PriceForActiveLevel(ProductDto p)
        {
            if (p == null) return 0m;
            if (ActiveSalePriceLevel == 2 && p.Price2 > 0m) return p.Price2;
            if (ActiveSalePriceLevel == 3 && p.Price3 > 0m) return p.Price3;
            return p.Price;
        }

        /// <summary>Kaydedilen fiyat kademesi değiştirildiğinde, zaten sepette duran satırları hemen o kademeye çeker.</summary>
        private void ApplySalePriceLevel(int level)
        {
            // Out-of-range levels become 1, and an unchanged level returns early without repricing
            // the cart.
            var normalized = (level == 2 || level == 3) ? level : 1;
            if (_activeSalePriceLevel == normalized) return;
            _activeSalePriceLevel = normalized;
            RepriceOpenCartToActiveLevel();
        }

        private void RepriceOpenCartToActiveLevel()
        {
            // Does nothing when the grid is missing or has no price column.
            if (gridCart == null || !gridCart.Columns.Contains("ColPrice"))
                return;

            foreach (DataGridViewRow row in gridCart.Rows)
            {
                if (row.IsNewRow) continue;
                var prod = row.Tag as ProductDto;
                if (prod == null) continue;
                // Rows whose price cell tooltip is "MANUAL" keep the price typed in by hand.
                if (row.Cells["ColPrice"].ToolTipText == "MANUAL") continue;

                var newUnitPrice = PriceForActiveLevel(prod);
                // Value gets display text with the currency sign and two decimals, Tag gets the
                // raw decimal that the line builders read first, and each line total is recomputed
                // before the footer is refreshed once after the loop.
                row.Cells["ColPrice"].Value = "₺" + newUnitPrice.ToString("N2");
                row.Cells["ColPrice"].Tag = newUnitPrice;
                UpdateCartRowLineTotal(row);
            }
            RefreshCartFooterTotals();
        }
    }
}
