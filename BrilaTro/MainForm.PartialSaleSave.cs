/*
 * Records a split cash/card sale locally and then resets the basket that held it.
 * SaveLocalSalePartial builds payment rows that all share one timestamp and passes them to
 * SaveLocalSale as a "Partial" sale. The rows come from the payment pieces when any are given, or
 * else from the plain cash and card amounts. Two static helpers read the card pieces of a partial
 * result: one picks a POS account and the other builds the POS info text.
 * ClearActiveBasketAfterSavedSale empties the active basket and the form state that mirrors it,
 * then refreshes the totals and focus.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Newtonsoft.Json;
using BrilaTro.Models;
using BrilaTro.Services;
using Microsoft.Data.Sqlite;

namespace BrilaTro
{
    public partial class MainForm : DevExpress.XtraEditors.XtraForm, IMessageFilter
    {
        private void SaveLocalSalePartial(decimal cashAmount, decimal cardAmount, PosAccountSelection posSel, string posInfo, IList<PartialPaymentPiece> pieces = null)
        {
            var payments = new List<PaymentRow>();
            // One timestamp is stamped on every row of this sale.
            var createdAt = PosReportDataService.FormatSaleDateTime(DateTime.Now);

            // When pieces are given they alone decide the rows, but the total passed below is
            // still cashAmount plus cardAmount.
            if (pieces != null && pieces.Count > 0)
            {
                foreach (var piece in pieces)
                {
                    // Null pieces and pieces of zero or less add no row.
                    if (piece == null || piece.Amount <= 0m)
                        continue;
                    if (piece.CreditCard)
                        payments.Add(BuildCardPaymentRow(piece.Amount, piece.PosAccount, createdAt));
                    else
                        payments.Add(new PaymentRow { PaymentType = "Cash", Amount = piece.Amount, CreatedAt = createdAt });
                }
            }
            else
            {
                // For example, cash 30 and card 70 give two rows, while cash 0 and card 100 give
                // only the card row.
                if (cashAmount > 0m)
                    payments.Add(new PaymentRow { PaymentType = "Cash", Amount = cashAmount, CreatedAt = createdAt });
                if (cardAmount > 0m)
                    payments.Add(BuildCardPaymentRow(cardAmount, posSel, createdAt));
            }

            SaveLocalSale("Partial", cashAmount + cardAmount, payments, posSel, posInfo);
        }

        private static PosAccountSelection FirstInposCardPos(PartialPaymentResult partial)
        {
            if (partial == null || partial.Pieces == null)
                return null;
            // The first card piece with a POS account wins and later ones are ignored; the result
            // is null if there is none.
            for (var i = 0; i < partial.Pieces.Count; i++)
            {
                var p = partial.Pieces[i];
                if (p == null || !p.CreditCard || p.PosAccount == null)
                    continue;
                return p.PosAccount;
            }
            return null;
        }

        private static string InposPosInfo(PartialPaymentResult partial)
        {
            var parts = new List<string>();
            if (partial == null || partial.Pieces == null)
                return null;
            for (var i = 0; i < partial.Pieces.Count; i++)
            {
                var p = partial.Pieces[i];
                if (p == null || !p.CreditCard || p.PosAccount == null)
                    continue;
                var line = p.PosAccount.CompletionLine;
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                // Duplicates are dropped in first-seen order, so two pieces on the same POS give
                // one line.
                if (!parts.Contains(line))
                    parts.Add(line);
            }
            // Returns null rather than an empty string when no line was collected.
            return parts.Count == 0 ? null : string.Join("; ", parts.ToArray());
        }

        #region Parallel POS Management

        private void ClearActiveBasketAfterSavedSale(string localSaleId)
        {
            Services.Pavo.PavoSaleGuard.MarkLocalSaveConsumed();
            // Makes sure _posBaskets exists before it is indexed by _activeBasketIndex.
            EnsurePosBasketsInitialized();
            _posBaskets[_activeBasketIndex].Lines.Clear();
            _posBaskets[_activeBasketIndex].SelectedCustomer = null;
            _posBaskets[_activeBasketIndex].ServiceFeeActive = false;
            _posBaskets[_activeBasketIndex].GlobalDiscountAmount = 0m;
            gridCart.Rows.Clear();
            // The form-level copies of the discount and customer are reset so they match the
            // cleared basket.
            _globalDiscountAmount = 0;
            _selectedCustomer = null;
            UpdateSelectedCustomerPanel();

            // Discount input modes go back to Normal, since no cart rows are left to discount.
            if (_currentInputMode == InputMode.GlobalDiscount || _currentInputMode == InputMode.RowDiscount)
                SetInputMode(InputMode.Normal);

            RecalcTotals();
            RefreshShiftStatusChrome();
            ScheduleFocusBarcodeInput();
            FiscalDiagnosticLog.Info("TORTADOR", "CART_CLEAR", "SUCCESS", "SaleId=" + (localSaleId ?? ""));
        }
        #endregion

    }
}
