/*
 * Saves a finished point-of-sale basket to the local SQLite database, then handles the follow-up
 * work: in-memory stock refresh, logging, immediate cloud sync, receipt printing and clearing the
 * basket. SaveLocalSale first runs a series of guards: a one-shot skip flag, firm suspension, a
 * blocked catalog, a re-entry gate and cloud authorization. It then computes totals from
 * BuildCartLines and writes the sale header, product lines, stock decrements, payments, customer
 * balance reconciliation and a SyncQueue row inside one transaction. After the commit it sets
 * _localSaleCommitReached and _lastCommittedLocalSaleId, which its own catch block reads to tell a
 * saved sale from a failed one.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.Sql;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Net.Http;
using Newtonsoft.Json;
using DevExpress.XtraEditors;
using DevExpress.XtraTab;
using BrilaTro.Data;
using BrilaTro.Forms;
using BrilaTro.Models;
using BrilaTro.Services;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using System.Net.Http.Headers;
using Microsoft.Data.Sqlite;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Reflection.Emit;
using System.Globalization;

namespace BrilaTro
{
    public partial class MainForm
    {
        /// <summary>
        /// The payment overrides let a caller that already knows the paid amount, payment rows or
        /// fiscal outcome supply them instead of having them derived from paymentType and the net
        /// total. The method returns nothing, so its outcome is reported through
        /// _localSaleCommitReached and _lastCommittedLocalSaleId, or through a message box.
        /// </summary>
        private void SaveLocalSale(string paymentType, decimal? paidTotalOverride = null, List<PaymentRow> paymentRowsOverride = null, PosAccountSelection posSelection = null, string posAccountInfo = null, bool? fiscalReceiptIssuedOverride = null)
        {
            // One-shot flag: when it is set, this call only clears it and returns, so exactly one
            // save request is swallowed and the next call proceeds normally.
            if (_huginSkipDuplicateLocalSave)
            {
                _huginSkipDuplicateLocalSave = false;
                return;
            }

            // The suspension check runs before the commit flags are reset, so on this path the
            // flags keep the values left by the previous call.
            if (global::BrilaTro.Services.FirmSuspensionService.IsSuspended)
            {
                BrilaTro.Forms.FirmSuspendedLockForm.ShowLock();
                return;
            }

            // Reset state
            _localSaleCommitReached = false;
            // Cleared before any further return so that a caller reading these fields after a
            // rejected or failed save does not see the previous sale as committed.
            _lastCommittedLocalSaleId = null;

            // These early returns come before the gate is taken, so they do not need to release
            // _salePersistGate.
            if (IsSaleOperationsBlocked())
            {
                TortadorMessageBox.Show(this, "Ürün kataloğu yok. En az bir kez internet varken buluttan katalog indirin veya Bulut Bağlantı ayarlarını yapın.", "POS", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // Atomically sets the gate to 1 and returns its previous value. A previous value of 1
            // means another save holds the gate, so this call leaves without touching it and the
            // holder releases it.
            if (Interlocked.Exchange(ref _salePersistGate, 1) == 1)
            {
                return;
            }

            // Check Yetki
            if (_appSettings.GetBool("PosSyncEnabled", false))
            {
                // Only when cloud sync is enabled: an operator resolved from the display name
                // without a CloudPersonelId is refused. A null operator is not refused here.
                var op = PosOperatorStore.ResolveLoginOperator(this.CurrentUserDisplayName);
                if (op != null && string.IsNullOrWhiteSpace(op.CloudPersonelId))
                {
                    TortadorMessageBox.Show(this, "Bu cihaz buluta bağlıdır. Sadece bulut üzerinden yetkilendirilmiş personeller satış yapabilir. Lütfen güncel PIN'iniz ile giriş yapın.", "Yetki Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // This refusal happens outside the try/finally below, so the gate must be
                    // released by hand; without this line every later sale would return at the
                    // gate check.
                    Interlocked.Exchange(ref _salePersistGate, 0);
                    return;
                }
            }

            // Built outside the try, but the pending-clear path below returns before lines is
            // used, so an already-saved sale is finished even when the basket builds as empty.
            List<CartLineRow> lines = BuildCartLines();
            try
            {
                // Satış zaten kaydedilmiş ama sepet silinmemişse → sadece sepeti temizle, tekrar kaydetme
                string pendingSaleId = global::BrilaTro.Services.InPosCardAttemptStore.LocalSaleIdAwaitingCartClear();
                // In this recovery path the already-saved id is reported as committed, so the
                // caller treats it like a fresh successful save. The empty-cart check and all
                // totals logic are skipped.
                if (!string.IsNullOrEmpty(pendingSaleId))
                {
                    ClearActiveBasketAfterSavedSale(pendingSaleId);
                    global::BrilaTro.Services.InPosCardAttemptStore.Complete();
                    _localSaleCommitReached = true;
                    _lastCommittedLocalSaleId = pendingSaleId;
                    return;
                }
                // Returns inside the try, so the finally below still releases the gate; the same
                // applies to every later early return.
                if (lines.Count == 0)
                {
                    TortadorMessageBox.Show(this, "Sepet boş, satış kaydedilemedi.", "POS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // shiftIdForLocal is used further down only when shift mode is off and the value
                // is positive.
                if (!TryRequireActiveOpenShiftForSale(out long shiftIdForLocal))
                {
                    return; // shift messagebox already shown
                }
                // The gross total includes service-fee lines. serviceFeeTotal isolates them for
                // the header column, because those lines are not written to LocalSaleLines.
                decimal grossTotal = lines.Sum(x => x.LineTotal);
                decimal serviceFeeTotal = lines.Where(x => x.IsServiceFee).Sum(x => x.LineTotal);
                decimal discountLines = lines.Sum(x => x.Discount);

                // The global discount is capped at the gross total. Example: gross 100 and global
                // discount 120 gives discountGlobal 100 and a net total of 0.
                decimal discountGlobal = _globalDiscountAmount;
                if (discountGlobal > grossTotal)
                {
                    discountGlobal = grossTotal;
                }

                // discountTotal records both line and global discounts, but the net total
                // subtracts only the global discount from the sum of line totals.
                decimal discountTotal = discountLines + discountGlobal;
                decimal netTotal = grossTotal - discountGlobal;
                if (netTotal < 0m)
                {
                    netTotal = 0m;
                }

                // Without an override the customer is assumed to pay exactly the net total, so the
                // change is 0.
                decimal paidTotal = paidTotalOverride ?? netTotal;
                decimal changeTotal = paidTotal > netTotal ? paidTotal - netTotal : 0m;
                // A tolerance of one cent: with net 50.00, a paid amount of 50.01 passes and
                // yields change 0.01, while 50.02 is rejected. The change stored can therefore
                // never exceed 0.01.
                if (paidTotal > netTotal + 0.01m)
                {
                    TortadorMessageBox.Show(this, "Fazla ödeme yapılamaz.", "POS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // A credit sale needs a customer; TryEnsureCustomerForCreditSale is expected to
                // leave one selected or return false.
                if (string.Equals(paymentType, "Credit", StringComparison.OrdinalIgnoreCase))
                {
                    if (!TryEnsureCustomerForCreditSale())
                    {
                        return;
                    }
                }

                string branchBlock;
                // branchBlock carries the refusal text shown to the user when the current branch
                // may not sell.
                if (!PosDesktopBranch.CanSell(out branchBlock))
                {
                    TortadorMessageBox.Show(this, branchBlock, "Şube", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // A single timestamp is captured once and reused for SaleDate, CreatedAt and
                // UpdatedAt on the header, the lines and the queue row, so every row of this sale
                // carries the same time.
                DateTime now = DateTime.Now;
                string dbNow = PosReportDataService.FormatSaleDateTime(now);
                // The "N" format gives a 32-character hex id with no hyphens. The same value keys
                // the header, lines, payments and SyncQueue entity.
                string saleId = Guid.NewGuid().ToString("N");
                // "SATIŞ YAPAN" — önce operatör kaydındaki AD SOYAD
                PosOperatorRecord opForSale = PosOperatorStore.ResolveLoginOperator(this.CurrentUserDisplayName);
                // Fallback: if the login operator cannot be resolved, take the first login
                // operator whose DisplayName matches the current user's name, ignoring case.
                if (opForSale == null)
                {
                    var loginList = PosOperatorStore.GetLoginOperators();
                    opForSale = loginList.FirstOrDefault(x =>
                        string.Equals(x.DisplayName, this.CurrentUserDisplayName, StringComparison.OrdinalIgnoreCase));
                }

                // Operatörde bulut PersonelId yoksa null yaz.
                string personnelCloudId = opForSale != null && !string.IsNullOrWhiteSpace(opForSale.CloudPersonelId)
                    ? opForSale.CloudPersonelId.Trim()
                    : null;

                // The cashier name prefers the operator record's display name and otherwise falls
                // back to the current user's display name. An empty result is stored as NULL
                // below.
                string cashierName = opForSale != null && !string.IsNullOrWhiteSpace(opForSale.DisplayName)
                    ? opForSale.DisplayName.Trim()
                    : (this.CurrentUserDisplayName ?? string.Empty).Trim();
                Customer bankrollCreditCustomer = null;
                bool isCreditSalePm = string.Equals(paymentType, "Credit", StringComparison.OrdinalIgnoreCase);
                string creditCustDisplayName = _selectedCustomer != null ? (_selectedCustomer.FullName ?? string.Empty).Trim() : string.Empty;

                // The credit customer is reloaded by id for the receipt's account section. Any
                // lookup failure is swallowed and leaves null, which FillCreditAccountOnReceipt
                // then receives instead of aborting the sale.
                if (isCreditSalePm && _selectedCustomer != null && _selectedCustomer.Id > 0)
                {
                    try
                    {
                        bankrollCreditCustomer = new BrilaTro.Services.CustomerService().GetById(_selectedCustomer.Id);
                    }
                    catch
                    {
                        bankrollCreditCustomer = null;
                    }
                }

                // Every write below shares this connection and transaction, so the header, lines,
                // stock, payments, balance and queue row commit or roll back together.
                using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
                {
                    using (SqliteTransaction tx = conn.BeginTransaction())
                    {
                        try
                        {
                            global::BrilaTro.Services.FiscalDiagnosticLog.Info("TORTADOR", "SALE_PERSIST", "START", "PaymentType=" + (paymentType ?? string.Empty) + "; " + global::BrilaTro.Services.FiscalDiagnosticLog.MoneyPair("Net", netTotal) + "; " + global::BrilaTro.Services.FiscalDiagnosticLog.MoneyPair("Paid", paidTotal));
                            // The document number is generated on the same connection and
                            // transaction, so it is produced inside the sale's own transaction.
                            string localDocumentNo = GenerateLocalDocumentNo(conn, tx, now);

                            using (SqliteCommand cmd = conn.CreateCommand())
                            {
                            cmd.Transaction = tx;
                            cmd.CommandText =
                                @"
INSERT INTO LocalSales
(LocalSaleId, LocalDocumentNo, SaleDate, PaymentType, CustomerId, CustomerName, GrossTotal, DiscountTotal, NetTotal, PaidTotal, ChangeTotal, Status, SyncStatus, ShiftId, PersonnelCloudId, CashierName, ClaimedBranchId, PriceLevel, ServiceFeeTotal, CreatedAt, UpdatedAt)
VALUES
(@LocalSaleId, @LocalDocumentNo, @SaleDate, @PaymentType, @CustomerId, @CustomerName, @GrossTotal, @DiscountTotal, @NetTotal, @PaidTotal, @ChangeTotal, 'Completed', 'Pending', @ShiftId, @PersonnelCloudId, @CashierName, @ClaimedBranchId, @PriceLevel, @ServiceFeeTotal, @CreatedAt, @UpdatedAt);";

                            // The header is inserted with Status 'Completed' and SyncStatus
                            // 'Pending' hard-coded in the SQL.
                            cmd.Parameters.AddWithValue("@LocalSaleId", saleId);
                            cmd.Parameters.AddWithValue("@LocalDocumentNo", localDocumentNo);
                            cmd.Parameters.AddWithValue("@SaleDate", dbNow);
                            cmd.Parameters.AddWithValue("@PaymentType", paymentType);
                            cmd.Parameters.AddWithValue("@CustomerId", _selectedCustomer != null ? _selectedCustomer.Id : (object)DBNull.Value);
                            cmd.Parameters.AddWithValue("@CustomerName", _selectedCustomer == null ? (object)DBNull.Value : _selectedCustomer.FullName);
                            // Money values are converted from decimal to double before being bound
                            // as parameters.
                            cmd.Parameters.AddWithValue("@GrossTotal", (double)grossTotal);
                            cmd.Parameters.AddWithValue("@ServiceFeeTotal", (double)serviceFeeTotal);
                            cmd.Parameters.AddWithValue("@DiscountTotal", (double)discountTotal);
                            cmd.Parameters.AddWithValue("@NetTotal", (double)netTotal);
                            cmd.Parameters.AddWithValue("@PaidTotal", (double)paidTotal);
                            cmd.Parameters.AddWithValue("@ChangeTotal", (double)changeTotal);
                            // NULL unless a shift is resolved. In shift mode the shift is looked
                            // up again inside the transaction rather than reusing shiftIdForLocal.
                            object saleShiftId = DBNull.Value;
                            if (PosShiftService.IsShiftModeEnabled())
                            {
                                PosShift shiftToUse;
                                // If no open shift is found, EnsureOpenShiftForSale is tried, and
                                // any exception from it is ignored; the null-or-nonpositive check
                                // below then decides.
                                if (!PosShiftService.TryGetRequiredOpenShift(out shiftToUse))
                                {
                                    // Açık vardiya bulunamazsa satış için vardiyayı sağlamayı dene.
                                    try { bool reused; shiftToUse = PosShiftService.EnsureOpenShiftForSale(this.CurrentUserDisplayName, out reused); }
                                    catch { }
                                }
                                // Without a valid shift the transaction is rolled back before
                                // anything is committed, and the status chrome is refreshed so the
                                // UI reflects the missing shift. The return still runs the outer
                                // finally that releases the gate.
                                if (shiftToUse == null || shiftToUse.Id <= 0)
                                {
                                    try { tx.Rollback(); } catch { }
                                    TortadorMessageBox.Show(this, "Aktif vardiya bulunamadı. Satış vardiyasız kaydedilemez.", "Vardiya Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    RefreshShiftStatusChrome();
                                    return;
                                }
                                saleShiftId = shiftToUse.Id;
                            }
                            else if (shiftIdForLocal > 0L)
                                saleShiftId = shiftIdForLocal;
                            cmd.Parameters.AddWithValue("@ShiftId", saleShiftId);
                            cmd.Parameters.AddWithValue("@PersonnelCloudId", !string.IsNullOrWhiteSpace(personnelCloudId) ? personnelCloudId : (object)DBNull.Value);
                            string claimedBranch = PosDesktopBranch.CurrentBranchId();
                            // An empty branch id is written as NULL rather than an empty string.
                            cmd.Parameters.AddWithValue("@ClaimedBranchId", claimedBranch.Length > 0 ? (object)claimedBranch : DBNull.Value);
                            cmd.Parameters.AddWithValue("@PriceLevel", ActiveSalePriceLevel);
                            cmd.Parameters.AddWithValue("@CashierName", !string.IsNullOrWhiteSpace(cashierName) ? cashierName : (object)DBNull.Value);
                            cmd.Parameters.AddWithValue("@CreatedAt", dbNow);
                            cmd.Parameters.AddWithValue("@UpdatedAt", dbNow);

                                cmd.ExecuteNonQuery();
                            }

                            // Numbering skips service-fee lines. For cart rows [A, fee, B], A is
                            // stored as line "1" and B as "2", so the stored ids stay contiguous.
                            int lineIndex = 0;
                            for (int i = 0; i < lines.Count; i++)
                            {
                                CartLineRow row = lines[i];

                                if (row.IsServiceFee)
                                {
                                    continue;
                                }

                                lineIndex++;

                                using (SqliteCommand lineCmd = conn.CreateCommand())
                                {
                                    lineCmd.Transaction = tx;
                                    lineCmd.CommandText =
                                        @"
INSERT INTO LocalSaleLines
(LocalSaleId, LocalLineId, ProductId, Barcode, ProductName, Quantity, UnitPrice, Discount, LineTotal, VatRate, Multiplier, AlternativeBarcode, CreatedAt)
VALUES
(@LocalSaleId, @LocalLineId, @ProductId, @Barcode, @ProductName, @Quantity, @UnitPrice, @Discount, @LineTotal, @VatRate, @Multiplier, @AlternativeBarcode, @CreatedAt);";

                                    lineCmd.Parameters.AddWithValue("@LocalSaleId", saleId);
                                    // The line id is stored as invariant-culture text.
                                    lineCmd.Parameters.AddWithValue("@LocalLineId", lineIndex.ToString(CultureInfo.InvariantCulture));
                                    lineCmd.Parameters.AddWithValue("@ProductId", row.ProductId == null ? (object)DBNull.Value : row.ProductId);
                                    lineCmd.Parameters.AddWithValue("@Barcode", row.Barcode == null ? (object)DBNull.Value : row.Barcode);
                                    lineCmd.Parameters.AddWithValue("@ProductName", row.ProductName);
                                    lineCmd.Parameters.AddWithValue("@Quantity", (double)row.Quantity);
                                    lineCmd.Parameters.AddWithValue("@UnitPrice", (double)row.UnitPrice);
                                    lineCmd.Parameters.AddWithValue("@Discount", (double)row.Discount);
                                    lineCmd.Parameters.AddWithValue("@LineTotal", (double)row.LineTotal);
                                    lineCmd.Parameters.AddWithValue("@VatRate", (double)row.VatRate);
                                    // A multiplier of zero or below is stored as 1.
                                    lineCmd.Parameters.AddWithValue("@Multiplier", (double)(row.Multiplier > 0m ? row.Multiplier : 1m));
                                    lineCmd.Parameters.AddWithValue("@AlternativeBarcode", !string.IsNullOrWhiteSpace(row.AlternativeBarcode) ? row.AlternativeBarcode : (object)DBNull.Value);
                                    lineCmd.Parameters.AddWithValue("@CreatedAt", dbNow);

                                    lineCmd.ExecuteNonQuery();
                                }
                            }

                            ProductLocalService productLocalService = new ProductLocalService();
                            // This loop has no IsServiceFee filter; a line reduces stock only when
                            // it has a positive LocalDbId and a positive quantity.
                            foreach (CartLineRow row in lines)
                            {
                                if (row.LocalDbId > 0 && row.Quantity > 0m)
                                {
                                    productLocalService.DecreaseStockForLocalSale(conn, tx, row.LocalDbId, row.Quantity);
                                }

                                // Variant stock is reduced in addition to product stock only when
                                // the sector feature is on and the row carries a variant.
                                if (Services.RetailSectorSettings.Features.UsesColorSizeVariants &&
                                    row.VariantId > 0 &&
                                    row.Quantity > 0m)
                                {
                                    new ProductVariantLocalService().DecreaseStock(conn, tx, row.VariantId, row.Quantity);
                                }
                            }

                            // Caller-supplied rows win. Otherwise the rows are built from the
                            // payment type and totals and stamped with the same dbNow.
                            List<PaymentRow> payments = paymentRowsOverride ?? BuildPayments(paymentType, netTotal, paidTotal, dbNow, posSelection);

                            foreach (PaymentRow pay in payments)
                            {
                                using (SqliteCommand cmd = conn.CreateCommand())
                                {
                                    cmd.Transaction = tx;
                                    cmd.CommandText =
                                        @"
INSERT INTO LocalSalePayments
(LocalSaleId, PaymentType, Amount, CashBankId, PosAccountCloudId, AccountCloudId, PosAccountName, MealVoucherOrganizationId, MealVoucherOrganizationName, CreatedAt)
VALUES
(@LocalSaleId, @PaymentType, @Amount, @CashBankId, @PosAccountCloudId, @AccountCloudId, @PosAccountName, @MealVoucherOrganizationId, @MealVoucherOrganizationName, @CreatedAt);";

                                    // Each payment keeps its own CreatedAt, taken from the row
                                    // rather than from dbNow.
                                    cmd.Parameters.AddWithValue("@LocalSaleId", saleId);
                                    cmd.Parameters.AddWithValue("@PaymentType", pay.PaymentType);
                                    cmd.Parameters.AddWithValue("@Amount", (double)pay.Amount);
                                    cmd.Parameters.AddWithValue("@CashBankId", !string.IsNullOrWhiteSpace(pay.CashBankId) ? pay.CashBankId : (object)DBNull.Value);
                                    cmd.Parameters.AddWithValue("@PosAccountCloudId", !string.IsNullOrWhiteSpace(pay.PosAccountCloudId) ? pay.PosAccountCloudId : (object)DBNull.Value);
                                    cmd.Parameters.AddWithValue("@AccountCloudId", !string.IsNullOrWhiteSpace(pay.AccountCloudId) ? pay.AccountCloudId : (object)DBNull.Value);
                                    cmd.Parameters.AddWithValue("@PosAccountName", !string.IsNullOrWhiteSpace(pay.PosAccountName) ? pay.PosAccountName : (object)DBNull.Value);
                                    cmd.Parameters.AddWithValue("@MealVoucherOrganizationId", !string.IsNullOrWhiteSpace(pay.MealVoucherOrganizationId) ? pay.MealVoucherOrganizationId : (object)DBNull.Value);
                                    cmd.Parameters.AddWithValue("@MealVoucherOrganizationName", !string.IsNullOrWhiteSpace(pay.MealVoucherOrganizationName) ? pay.MealVoucherOrganizationName : (object)DBNull.Value);
                                    cmd.Parameters.AddWithValue("@CreatedAt", pay.CreatedAt);

                                    cmd.ExecuteNonQuery();
                                }
                            }

                            // Reconciliation is decided by the payment rows, not by paymentType,
                            // so a split payment containing a "Credit" or "Veresiye" row also
                            // updates the balance. It runs inside the transaction, so it rolls
                            // back with the sale.
                            if (_selectedCustomer != null && _selectedCustomer.Id > 0)
                            {
                                bool anyCreditPayment = payments.Any(p =>
                                    string.Equals(p.PaymentType, "Credit", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(p.PaymentType, "Veresiye", StringComparison.OrdinalIgnoreCase));
                                if (anyCreditPayment)
                                {
                                    global::BrilaTro.Services.CustomerService.ReconcileBalanceAfterCreditSale(conn, tx, _selectedCustomer.Id);
                                }
                            }

                            // One queue row per sale, keyed by the sale id, with no payload, zero
                            // retries and status 'Pending'.
                            using (SqliteCommand cmd = conn.CreateCommand())
                            {
                                cmd.Transaction = tx;
                                cmd.CommandText =
                                    @"
INSERT INTO SyncQueue
(LocalSaleId, EntityType, EntityId, Action, PayloadJson, Status, RetryCount, LastError, CreatedAt, UpdatedAt, NextRetryAt)
VALUES
(@LocalSaleId, 'Sale', @EntityId, 'Upsert', NULL, 'Pending', 0, NULL, @CreatedAt, @UpdatedAt, NULL);";

                                cmd.Parameters.AddWithValue("@LocalSaleId", saleId);
                                cmd.Parameters.AddWithValue("@EntityId", saleId);
                                cmd.Parameters.AddWithValue("@CreatedAt", dbNow);
                                cmd.Parameters.AddWithValue("@UpdatedAt", dbNow);
                                cmd.ExecuteNonQuery();
                            }

                            // Past this point the sale is durable; later failures must not roll
                            // back and are reported as post-commit warnings by the catch block
                            // below.
                            tx.Commit();

                            // Set right after the commit so that any exception from the follow-up
                            // steps is classified by the catch block as happening after the sale
                            // was saved.
                            _localSaleCommitReached = true;
                            _lastCommittedLocalSaleId = saleId;

                            // After a credit sale an open customers form is refreshed so it shows
                            // the new balance. Any error is ignored because the sale is already
                            // saved.
                            if (isCreditSalePm && this._customersForm != null && !this._customersForm.IsDisposed)
                            {
                                try
                                {
                                    this._customersForm.ReloadCustomers();
                                }
                                catch
                                {
                                }
                            }

                            if (YazarkasaIniStore.IsHuginYazarkasaActive())
                            {
                                HuginPcLinkPending.NoteLocalSaleSaved();
                            }

                            // True only for "Card" sales where NoteLocalSale reports success; any
                            // exception leaves it false. It decides below whether the card attempt
                            // is completed.
                            bool cardAttemptNoted = false;
                            try
                            {
                                cardAttemptNoted = string.Equals(paymentType, "Card", StringComparison.OrdinalIgnoreCase)
                                    && global::BrilaTro.Services.InPosCardAttemptStore.NoteLocalSale(saleId);
                            }
                            catch { }

                            try
                            {
                                // Paired with LeaveReceiptPrintUiLock in the finally block, so the
                                // lock is released even when printing or syncing throws.
                                EnterReceiptPrintUiLock();
                                foreach (CartLineRow line in lines)
                                {
                                    if (line.LocalDbId > 0)
                                    {
                                        // Mirrors the database decrement in memory using the first
                                        // product with a matching LocalDbId, floored at zero.
                                        // Example: a stock of 2 and a quantity of 3 shows 0.
                                        ProductDto prodInMem = _products.FirstOrDefault(x => x.LocalDbId == line.LocalDbId);
                                        if (prodInMem != null)
                                        {
                                            prodInMem.StockQty = Math.Max(0m, prodInMem.StockQty - line.Quantity);
                                            // Ekranda listelenmiş ürün kartlarını da anlık güncelle
                                            UpdateVisibleProductCardFields(prodInMem);
                                        }
                                    }
                                }

                                SyncPerfLog.SaleCreatedLocalAt(saleId, dbNow);
                                global::BrilaTro.Services.SaleSyncLog.Save(
                                    "saleId=" + saleId
                                    + " receiptNo=" + localDocumentNo
                                    + " paymentType=" + paymentType
                                    + " total=" + netTotal.ToString("N2", CultureInfo.InvariantCulture));
                                global::BrilaTro.Services.SaleSyncLog.Queue(
                                    "queued saleId=" + saleId + " queueEntity=Sale");
                                // An exception from this sync call is not caught here. It runs the
                                // finally block, then reaches the outer catch, which shows the
                                // "saved but incomplete" warning.
                                SyncPendingSalesImmediately();
                                global::BrilaTro.Services.FiscalDiagnosticLog.Info("TORTADOR", "SALE_PERSIST", "SUCCESS", "SaleId=" + saleId + "; InvoiceNo=" + localDocumentNo + "; PaymentType=" + (paymentType ?? string.Empty) + "; " + global::BrilaTro.Services.FiscalDiagnosticLog.MoneyPair("Net", netTotal));

                                try
                                {
                                    // The customer name prefers the trimmed name captured before
                                    // the transaction and falls back to the selected customer's
                                    // FullName.
                                    InfoReceiptModel info = new InfoReceiptModel
                                    {
                                        LocalSaleId = saleId.ToString(),
                                        AmountDue = netTotal,
                                        PaidTotal = paidTotal,
                                        PaymentType = paymentType,
                                        CustomerName = !string.IsNullOrEmpty(creditCustDisplayName) ? creditCustDisplayName : (_selectedCustomer != null ? _selectedCustomer.FullName : null),
                                        ReceiptNo = localDocumentNo,
                                        LocalDocumentNo = localDocumentNo,
                                        CashierName = cashierName,
                                        IsCreditSale = isCreditSalePm
                                    };
                                    // Receipt lines include service-fee rows, unlike
                                    // LocalSaleLines, so the printed lines add up to the gross
                                    // total.
                                    foreach (CartLineRow row in lines)
                                    {
                                        info.Lines.Add(new InfoReceiptLine
                                        {
                                            ProductName = row.ProductName,
                                            Barcode = row.Barcode,
                                            Quantity = row.Quantity,
                                            Unit = row.Unit,
                                            UnitPrice = row.UnitPrice,
                                            LineTotal = row.LineTotal,
                                            VatRate = row.VatRate,
                                            Discount = row.Discount
                                        });
                                    }
                                    foreach (PaymentRow paymentRow in payments)
                                    {
                                        info.Payments.Add(new InfoReceiptPayment
                                        {
                                            PaymentType = paymentRow.PaymentType,
                                            Amount = paymentRow.Amount
                                        });
                                    }
                                    {
                                        // The fiscal flag is used only for non-credit receipts.
                                        bool fiscalReceiptIssued = fiscalReceiptIssuedOverride ?? YazarkasaIniStore.UseFiscalDevice();
                                        // A credit sale prints only when
                                        // PrintCreditInfoReceiptEnabled is on, and then fills in
                                        // the customer account details first. Every other sale
                                        // always goes to PrintAfterLocalSale.
                                        if (isCreditSalePm)
                                        {
                                            if (new BrilaTro.Services.AppSettingsService().GetBool("PrintCreditInfoReceiptEnabled", false))
                                            {
                                                FillCreditAccountOnReceipt(info, bankrollCreditCustomer, _selectedCustomer, payments, netTotal);
                                                global::BrilaTro.Services.InfoReceiptPrintService.PrintAfterCreditSale(info, this);
                                            }
                                        }
                                        else
                                        {
                                            global::BrilaTro.Services.InfoReceiptPrintService.PrintAfterLocalSale(info, fiscalReceiptIssued, this);
                                        }
                                    }
                                }
                                catch (Exception pex)
                                {
                                    // Receipt failures are only logged; no message is shown and
                                    // the sale stays committed.
                                    global::BrilaTro.Services.FiscalDiagnosticLog.Exception("TORTADOR", "INFO_RECEIPT", pex);
                                }
                            }
                            finally
                            {
                                // Runs whether or not printing, logging or sync threw, so the
                                // basket of a committed sale is always cleared here.
                                try
                                {
                                    ClearActiveBasketAfterSavedSale(saleId);
                                    // Complete is reached only after a successful clear; if
                                    // ClearActiveBasketAfterSavedSale throws, the noted card
                                    // attempt is left open and the failure is only logged.
                                    if (cardAttemptNoted)
                                        global::BrilaTro.Services.InPosCardAttemptStore.Complete();
                                }
                                catch
                                {
                                    global::BrilaTro.Services.FiscalDiagnosticLog.Error("TORTADOR", "CART_CLEAR", "FAIL", "SaleId=" + saleId);
                                }
                                LeaveReceiptPrintUiLock();
                                // Ends the diagnostic sale scope opened by the START entry.
                                global::BrilaTro.Services.FiscalDiagnosticLog.EndSale();
                            }
                            return;
                        }
                        catch (Exception ex)
                        {
                            // After a commit the transaction must not be rolled back; the user is
                            // told the sale was saved and that only the follow-up work failed.
                            if (_localSaleCommitReached)
                            {
                                global::BrilaTro.Services.FiscalDiagnosticLog.Error("TORTADOR", "SALE_PERSIST", "AFTER_COMMIT", "ExceptionType=" + ex.GetType().Name + "; Message=" + ex.Message + "; SaleId=" + (_lastCommittedLocalSaleId ?? string.Empty));
                                TortadorMessageBox.Show(this, "Satış kaydedildi. Bilgi fişi veya bulut gönderimi tamamlanamadı: " + ex.Message, "POS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                            else
                            {
                                // Before a commit every write is undone. A rollback error is
                                // ignored so that the original exception is the one logged and
                                // shown.
                                try { tx.Rollback(); } catch { }
                                global::BrilaTro.Services.FiscalDiagnosticLog.Error("TORTADOR", "SALE_PERSIST", "FAIL", "ExceptionType=" + ex.GetType().Name + "; Message=" + ex.Message);
                                global::BrilaTro.Services.FiscalDiagnosticLog.Exception("TORTADOR", "SALE_PERSIST", ex);
                                TortadorMessageBox.Show(this, "Lokal satış kaydedilemedi: " + ex.Message, "POS", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                            return;
                        }
                    }
                }
            } finally {
                // Releases the gate for every path that entered the try, including the early
                // returns inside it, so the next SaveLocalSale call can proceed.
                Interlocked.Exchange(ref _salePersistGate, 0);
            }
        }

        }
}
