/*
 * Handles cancelling a fiscal receipt on the Paygo device, saving a cleared cart as a cancelled
 * sale, guarding application close, and picking a customer. A receipt cancel runs the device call
 * on a background task while the UI thread keeps pumping messages. The cart is cleared only after
 * the device reports success. On close, FormClosing first refuses while any basket holds items,
 * then asks once about an open shift, then logs out of or disconnects from the fiscal device by
 * brand. One CustomersForm instance is reused, and two pending flags tell OnCustomerSelected
 * whether to continue a credit sale or a customer collection after the pick.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using DevExpress.XtraEditors;
using DevExpress.Drawing;
using Microsoft.AspNetCore.SignalR.Client;
using BrilaTro.Models;
using BrilaTro.Services;
using BrilaTro.Forms;

namespace BrilaTro
{
    public partial class MainForm : DevExpress.XtraEditors.XtraForm, IMessageFilter
    {
        /// <summary>
        /// Bekleyen veya aktif fiş için Paygo iptal.
        /// Sepet sonucu ile doğrulanmadan satırlar silinmez.
        /// </summary>
        private void RunReceiptCancelPaygo()
        {
            // The result and any exception are held outside the try so the message boxes below
            // appear only after the wait form is closed and the UI lock is released.
            PaygoConnectResult result = null;
            Exception threadEx = null;
            YazarkasaConnectingForm wait = null;
            // The lock is taken before the try, and the finally always releases it, even if
            // creating or showing the wait form throws.
            EnterYazarkasaUiLock();
            try
            {
                wait = new YazarkasaConnectingForm("Paygo");
                wait.SetStatus("Fiş iptal ediliyor...");
                wait.Show(this);
                // The device call runs on a thread-pool task. The loop waits in 50 ms slices and
                // calls Application.DoEvents, so the UI thread keeps processing messages and the
                // wait form can repaint.
                Task<PaygoConnectResult> task = Task.Run(() => PaygoFiscalService.Instance.CancelCurrentSale());
                while (!task.Wait(50))
                    Application.DoEvents();
                // If CancelCurrentSale throws, Wait rethrows it wrapped in an AggregateException,
                // and the catch below stores it in threadEx.
                result = task.Result;
            }
            catch (Exception ex)
            {
                threadEx = ex;
            }
            finally
            {
                // Closing the wait form is guarded on its own, so a failure there cannot skip
                // LeaveYazarkasaUiLock.
                try
                {
                    if (wait != null && !wait.IsDisposed)
                        wait.Close();
                }
                catch
                {
                    /* ignore */
                }

                LeaveYazarkasaUiLock();
            }

            if (threadEx != null)
            {
                TortadorMessageBox.Show(this, "Fiş iptal edilemedi." + Environment.NewLine + threadEx.Message,
                    "Fiş İptal", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // A null result counts as a failure, the same as Ok == false. The device message is
            // used when it is not blank; otherwise PaygoStatusCodes describes the VOID status,
            // with a null status when there is no result.
            if (result == null || !result.Ok)
            {
                string m = result != null && !string.IsNullOrWhiteSpace(result.Message)
                    ? result.Message
                    : PaygoStatusCodes.Describe("VOID", result != null ? result.Status : null);
                TortadorMessageBox.Show(this, "Fiş iptal edilemedi." + Environment.NewLine + m,
                    "Fiş İptal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Every failure path returns before this line, so cart lines are never removed unless
            // the device confirms the cancel.
            ApplySuccessfulReceiptCancelUi();
        }

        private void ApplySuccessfulReceiptCancelUi()
        {
            // The open-receipt-awaiting-payment flag is cleared before the cart is emptied. A
            // later sale then does not treat this cancelled receipt as still open.
            _paygoOpenReceiptAwaitingPayment = false;
            ClearActiveCartUiAfterCancelledSaleRecorded();
            FiscalDiagnosticLog.Info("TORTADOR", "CART_CLEAR", "SUCCESS",
                "Reason=ReceiptCancel");
        }

        /// <summary>
        /// Sepet temizlenmeden önce iptal satış kaydı oluşturur.
        /// allocateGlobalDiscount: genel indirim satırlara dağıtılır.
        /// </summary>
        private bool TryPersistActiveCartAsCancelledSale(
            List<CartLineRow> lines,
            string reason,
            bool allocateGlobalDiscount,
            out string errorMessage)
        {
            errorMessage = null;
            // A null or empty list fails with the message "Sepet boş.", and no record is written.
            if (lines == null || lines.Count == 0)
            {
                errorMessage = "Sepet boş.";
                return false;
            }

            // gross and lineDisc are summed over all lines. The global discount applies only when
            // allocateGlobalDiscount is true, and it is capped at gross. For example, gross 100
            // with a global discount of 120 gives overall 100 and net 0.
            decimal gross = lines.Sum(x => x.LineTotal);
            decimal lineDisc = lines.Sum(x => x.Discount);
            decimal overall = allocateGlobalDiscount ? _globalDiscountAmount : 0m;
            if (overall > gross)
                overall = gross;

            // discountTotal counts both line discounts and the global discount, but net subtracts
            // only the global part from gross. Line discounts are not taken from the line totals a
            // second time.
            decimal discountTotal = lineDisc + overall;
            decimal net = gross - overall;
            // overall never exceeds gross, so net can only fall below zero when gross itself is
            // negative; it is then clamped to 0.
            if (net < 0m)
                net = 0m;
            decimal vatTotal = 0m;
            var linesIn = new List<CancelledSaleLocalService.CancelledSaleLineInput>(lines.Count);
            foreach (var ln in lines)
            {
                if (ln == null)
                    continue;
                // Each line takes a share of the global discount in proportion to its total.
                // Example: gross 200, overall 20, a line of 50 gives part 0.25, extra 5 and
                // ltAfter 45, and VAT is extracted from 45 at that line's rate.
                decimal part = allocateGlobalDiscount && gross > 0m ? ln.LineTotal / gross : 0m;
                decimal extra = overall * part;
                decimal ltAfter = ln.LineTotal - extra;
                if (ltAfter < 0m)
                    ltAfter = 0m;
                // Per-line VAT is summed unrounded and rounded once afterwards, to 2 decimals with
                // midpoints away from zero. This avoids adding up per-line rounding errors.
                decimal lineVat = ExtractVatFromInclusiveAmount(ltAfter, ln.VatRate);
                vatTotal += lineVat;
                // The stock key falls back in order: Code, then Barcode, then ProductId, each
                // trimmed. It is an empty string when all three are blank.
                string stockKey =
                    !string.IsNullOrWhiteSpace(ln.Code) ? ln.Code.Trim() :
                    !string.IsNullOrWhiteSpace(ln.Barcode) ? ln.Barcode.Trim() :
                    !string.IsNullOrWhiteSpace(ln.ProductId) ? ln.ProductId.Trim() :
                    string.Empty;
                // The stored Discount is the line's own discount plus its allocated share of the
                // global discount, which equals extra above. LineTotal is the total after that
                // share.
                linesIn.Add(new CancelledSaleLocalService.CancelledSaleLineInput
                {
                    ProductId = ln.ProductId,
                    LocalProductId = ln.LocalDbId,
                    StockCode = stockKey,
                    Barcode = ln.Barcode,
                    ProductName = ln.ProductName,
                    Quantity = ln.Quantity,
                    UnitPrice = ln.UnitPrice,
                    Discount = ln.Discount + overall * part,
                    LineTotal = ltAfter,
                    VatRate = ln.VatRate,
                    VatAmount = lineVat
                });
            }

            vatTotal = Math.Round(vatTotal, 2, MidpointRounding.AwayFromZero);

            var cancelledAt = DateTime.Now;
            // The operator is resolved through ResolveLoginOperator first, then by a
            // case-insensitive display-name match among login operators. The cashier name falls
            // back to the trimmed current user name, and the cloud personnel id is null when there
            // is no operator or id.
            var op = PosOperatorStore.ResolveLoginOperator(CurrentUserDisplayName)
                     ?? PosOperatorStore.GetLoginOperators().FirstOrDefault(x =>
                         string.Equals(x.DisplayName, CurrentUserDisplayName, StringComparison.OrdinalIgnoreCase));
            string cashierName = op != null && !string.IsNullOrWhiteSpace(op.DisplayName)
                ? op.DisplayName.Trim()
                : (CurrentUserDisplayName ?? string.Empty).Trim();
            string persCloud = op != null && !string.IsNullOrWhiteSpace(op.CloudPersonelId)
                ? op.CloudPersonelId.Trim()
                : null;

            // Baskets are initialized before _activeBasketIndex is read. BasketNo is stored
            // 1-based, so index 0 becomes basket 1.
            EnsurePosBasketsInitialized();
            // Each call builds a fresh idempotency key. A blank reason is stored as "Sepet
            // temizlendi", and the source is always "Hızlı Satış".
            var header = new CancelledSaleLocalService.CancelledSaleHeaderInput
            {
                IdempotencyKey = CancelledSaleLocalService.NewIdempotencyKey(),
                CancelledAt = cancelledAt,
                BasketNo = _activeBasketIndex + 1,
                CashierName = cashierName,
                PersonnelCloudId = persCloud,
                CustomerId = _selectedCustomer != null ? (long?)_selectedCustomer.Id : null,
                CustomerName = _selectedCustomer?.FullName,
                GrossTotal = gross,
                DiscountTotal = discountTotal,
                VatTotal = vatTotal,
                NetTotal = net,
                ShiftId = PosShiftService.GetOpenShiftId(),
                Reason = string.IsNullOrWhiteSpace(reason) ? "Sepet temizlendi" : reason.Trim(),
                Source = "Hızlı Satış",
                Lines = linesIn
            };

            // The success flag and errorMessage come straight from the service, which overwrites
            // the null set at the top.
            return CancelledSaleLocalService.TryPersistCartClearCancellation(header, out errorMessage);
        }

        /// <summary>
        /// Resets only the active basket: grid rows, the snapshot's lines, customer, service fee
        /// and global discount. Other baskets are left as they are.
        /// </summary>
        private void ClearActiveCartUiAfterCancelledSaleRecorded()
        {
            // Both the grid and the snapshot lines must be emptied. GetFilledBaskets counts the
            // active basket from its snapshot lines or, failing that, from the grid rows, so
            // either one left filled keeps the basket counted as filled.
            gridCart.Rows.Clear();
            _globalDiscountAmount = 0m;
            EnsurePosBasketsInitialized();
            _posBaskets[_activeBasketIndex].Lines.Clear();
            _posBaskets[_activeBasketIndex].SelectedCustomer = null;
            _posBaskets[_activeBasketIndex].ServiceFeeActive = false;
            _posBaskets[_activeBasketIndex].GlobalDiscountAmount = 0m;
            _selectedCustomer = null;
            UpdateSelectedCustomerPanel();
            RecalcTotals();
            ScheduleFocusBarcodeInput();
        }
        private void btnReports_Click(object sender, EventArgs e)
        {
            // The permission check happens before the reports modal is built. The modal receives
            // callbacks for opening and closing a shift.
            if (!CurrentUserHasReportPermission())
            {
                TortadorMessageBox.Show(this, "Raporlar için yetkiniz yok.",
                    "POS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using (var form = new ReportsModalForm(CurrentUserDisplayName)
            {
                OpenShift = TryOpenShiftNow,
                CloseShift = () =>
                {
                    // The close-shift callback closes and archives the current open shift. With no
                    // open shift it shows an info box and returns false.
                    var open = PosShiftService.GetOpenShift();
                    if (open != null) return TryCloseShiftAndArchive(open);
                    TortadorMessageBox.Show(this, "Açık vardiya yok.", "Vardiya Kapat", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                },
            })
                form.ShowDialog(this);

            // A shift may have been opened or closed inside the modal, so the shift status display
            // is refreshed after it returns.
            RefreshShiftStatusChrome();
            ScheduleFocusBarcodeInput();
        }

        /// <summary>
        /// Maps each report kind to its Turkish label; any kind not listed returns "Rapor".
        /// </summary>
        internal static string GetPosReportLabel(PosReportKind kind)
        {
            switch (kind)
            {
                case PosReportKind.DayEnd: return "Gün sonu";
                case PosReportKind.ProductSales: return "Ürün satış raporu";
                case PosReportKind.DepartmentSales: return "Departman satış raporu";
                case PosReportKind.CashRegister: return "Kasa raporu";
                case PosReportKind.CancelledSales: return "İptal satışlar";
                case PosReportKind.XReport: return "X raporu";
                case PosReportKind.ZReport: return "Z raporu";
                default: return "Rapor";
            }
        }

        private void btnHeaderClose_Click(object sender, EventArgs e)
        {
            // Close raises FormClosing, so the basket and shift checks in
            // MainForm_FormClosing_ShiftGuard run before the form actually closes.
            Close();
        }

        /// <summary>
        /// Order matters: an earlier cancellation is respected, then filled baskets block the
        /// close, then the open shift is confirmed once, and only a close that goes ahead
        /// disconnects the fiscal device.
        /// </summary>
        private void MainForm_FormClosing_ShiftGuard(object sender, FormClosingEventArgs e)
        {
            // If another handler has already cancelled the close, this handler shows no prompt and
            // does not disconnect the device.
            if (e.Cancel) return;

            if (TryBlockClosingIfBasketsFilled(e.CloseReason))
            {
                e.Cancel = true;
                return;
            }

            if (!_allowApplicationExitWithoutShiftPrompt)
            {
                if (!TryConfirmApplicationExit())
                {
                    e.Cancel = true;
                    return;
                }

                // Once the user has confirmed exit, the flag stops the shift prompt from appearing
                // again on a later pass through this handler.
                _allowApplicationExitWithoutShiftPrompt = true;
            }

            TryDisconnectYazarkasaOnSaleExit();
        }

        /// <summary>
        /// Builds the warning text with one line per basket, showing its number and item count. A
        /// null list still yields the header, "Toplam: 0 dolu sepet" and the closing instruction.
        /// </summary>
        internal static string FormatBasketClosingWarningMessage(IReadOnlyList<PosFilledBasketInfo> filledBaskets)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Sepetlerinizde tamamlanmamış satış işlemleri bulunuyor.");
            sb.AppendLine();
            if (filledBaskets != null)
            {
                foreach (var basket in filledBaskets)
                    sb.AppendLine($"- Sepet {basket.BasketNumber} — {basket.ItemCount} ürün");
            }

            sb.AppendLine();
            sb.AppendLine($"Toplam: {(filledBaskets != null ? filledBaskets.Count : 0)} dolu sepet");
            sb.AppendLine();
            sb.Append("Programı kapatmadan önce bu sepetlerdeki satışları tamamlayın veya ürünleri sepetlerden kaldırın.");
            return sb.ToString();
        }

        /// <summary>
        /// Builds filledCount entries numbered 1 to n, each with an item count of 1. A count of
        /// zero or less gives an empty list.
        /// </summary>
        internal static string FormatBasketClosingWarningMessage(int filledCount)
        {
            var infos = new List<PosFilledBasketInfo>();
            for (int i = 1; i <= filledCount; i++)
                infos.Add(new PosFilledBasketInfo(i, 1));
            return FormatBasketClosingWarningMessage(infos);
        }

        internal bool TryBlockClosingIfBasketsFilled(CloseReason closeReason)
        {
            // Windows shutdown and Task Manager closes are never blocked, even when baskets are
            // filled.
            if (closeReason == CloseReason.WindowsShutDown || closeReason == CloseReason.TaskManagerClosing)
                return false;

            // While the warning box is open, another close attempt is refused without showing a
            // second box. The flag is reset in the finally, even if the message box throws.
            if (_basketClosingWarningActive)
                return true;

            var filled = GetFilledBaskets();
            if (filled == null || filled.Count <= 0)
                return false;

            _basketClosingWarningActive = true;
            try
            {
                string message = FormatBasketClosingWarningMessage(filled);
                TortadorMessageBox.Show(
                    this,
                    message,
                    BasketClosingWarningTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1,
                    "Tamam",
                    null,
                    false);
            }
            finally
            {
                _basketClosingWarningActive = false;
            }

            // Returning true tells the FormClosing handler to cancel the close.
            return true;
        }

        internal List<PosFilledBasketInfo> GetFilledBaskets()
        {
            try
            {
                // The active basket is saved from the UI first. Any failure is ignored, and
                // counting continues with whatever snapshots already exist.
                EnsurePosBasketsInitialized();
                PersistActiveBasketFromUi();
            }
            catch { /* ignore */ }

            var infos = new List<PosFilledBasketInfo>();
            for (int i = 0; i < PosBasketCount; i++)
            {
                int count = 0;
                PosBasketSnapshot snap = _posBaskets[i];
                // For the active basket, snapshot lines are preferred. Only when the snapshot is
                // empty are grid rows counted by quantity, rounded with midpoints away from zero,
                // and any quantity of zero or less counts as 1. For example, 2.5 counts as 3.
                if (i == _activeBasketIndex)
                {
                    if (snap != null && snap.Lines != null && snap.Lines.Count > 0)
                    {
                        // The second out value of ComputeBasketSummary is the item count. If it
                        // comes back 0 while lines exist, the line count is used, so a basket with
                        // lines is never reported as empty.
                        ComputeBasketSummary(snap, out _, out count, out _);
                        if (count == 0 && snap.Lines.Count > 0)
                            count = snap.Lines.Count;
                    }
                    else if (gridCart != null)
                    {
                        foreach (DataGridViewRow row in gridCart.Rows)
                        {
                            if (row == null || row.IsNewRow)
                                continue;
                            decimal q = ParseMoneyStatic(Convert.ToString(row.Cells["ColQty"].Value));
                            count += (int)Math.Max(1M, Math.Round(q > 0 ? q : 1M, MidpointRounding.AwayFromZero));
                        }
                    }
                }
                else if (snap != null && snap.Lines != null && snap.Lines.Count > 0)
                {
                    ComputeBasketSummary(snap, out _, out count, out _);
                    if (count == 0 && snap.Lines.Count > 0)
                        count = snap.Lines.Count;
                }

                // Only baskets with a positive count are reported. Numbers are 1-based to match
                // the basket labels shown to the user.
                if (count > 0)
                    infos.Add(new PosFilledBasketInfo(i + 1, count));
            }

            infos.Sort((a, b) => a.BasketNumber.CompareTo(b.BasketNumber));
            return infos;
        }

        internal int GetFilledBasketCount()
        {
            var list = GetFilledBaskets();
            return list == null ? 0 : list.Count;
        }

        /// <summary>
        /// A pure counter with no access to form state. The active basket is filled if its grid has
        /// rows or its stored count is positive. A null or empty array yields 1 if the grid has
        /// rows, else 0. Example: counts [0,3,0], active 0, grid 2 gives 2.
        /// </summary>
        internal static int CountFilledBaskets(int[] basketLineCounts, int activeIndex, int activeGridRowCount)
        {
            if (basketLineCounts == null || basketLineCounts.Length == 0)
                return activeGridRowCount > 0 ? 1 : 0;

            int filled = 0;
            for (int i = 0; i < basketLineCounts.Length; i++)
            {
                bool hasLines = false;
                if (i == activeIndex)
                {
                    if (activeGridRowCount > 0 || basketLineCounts[i] > 0)
                        hasLines = true;
                }
                else if (basketLineCounts[i] > 0)
                {
                    hasLines = true;
                }

                if (hasLines)
                    filled++;
            }

            return filled;
        }

        /// <summary>
        /// Programdan çıkarken aktif yazarkasa markasına göre kasiyer çıkışı / bağlantı kapatma yapar.
        /// </summary>
        private void TryDisconnectYazarkasaOnSaleExit()
        {
            // Nothing happens when the fiscal device is disabled. A Paygo brand gets a cashier
            // logout, an Inpos brand gets a disconnect, and any other brand gets nothing.
            if (!YazarkasaIniStore.IsYazarkasaEnabled())
                return;
            string brand = YazarkasaIniStore.GetActiveBrand();

            if (YazarkasaIniStore.IsPaygoBrand(brand))
            {
                TryPaygoCashierLogoutOnExit();
                return;
            }

            if (YazarkasaIniStore.IsInposBrand(brand))
            {
                TryInposDisconnectOnExit();
            }
        }

        /// <summary>
        /// The logout is started from the Shown event, so the modal wait form is visible before the
        /// device call begins. The continuation posts Close back to the form's thread with
        /// BeginInvoke, which ends ShowDialog. Every exception is swallowed, so exit always
        /// proceeds.
        /// </summary>
        private void TryPaygoCashierLogoutOnExit()
        {
            try
            {
                if (!YazarkasaIniStore.IsPaygoYazarkasaActive())
                    return;
                // The logout is attempted only when a Paygo service instance already exists.
                if (!PaygoFiscalService.HasInstance)
                    return;
                var paygo = PaygoFiscalService.Instance;
                using (var wait = new YazarkasaConnectingForm("Paygo"))
                {
                    wait.SetStatus("Kasiyer çıkışı yapılıyor");
                    wait.Shown += delegate
                    {
                        Task.Run(() =>
                        {
                            try { paygo.CashierLogout(); }
                            catch { /* ignore */ }
                        }).ContinueWith(_ =>
                        {
                            try
                            {
                                // IsDisposed is checked before BeginInvoke and again on the UI
                                // thread, because the form may be disposed between the two.
                                if (!wait.IsDisposed)
                                    wait.BeginInvoke((Action)(() =>
                                    {
                                        try
                                        {
                                            if (!wait.IsDisposed)
                                                wait.Close();
                                        }
                                        catch { /* ignore */ }
                                    }));
                            }
                            catch { /* ignore */ }
                        });
                    };
                    wait.ShowDialog(this);
                }
            }
            catch
            {
                /* ignore */
            }
        }

        /// <summary>
        /// Returns true to let the application exit. With no open shift, exit is allowed without
        /// any prompt.
        /// </summary>
        private bool TryConfirmApplicationExit()
        {
            var open = PosShiftService.GetOpenShift();
            if (open == null) return true;

            // When shift mode is off, a Yes/No box is shown. No exits and leaves the shift open.
            // Yes closes and archives the shift, and exit depends on that succeeding. Any other
            // result cancels the exit.
            if (!PosShiftService.IsShiftModeEnabled())
            {
                DialogResult legacy = TortadorMessageBox.Show(
                    this,
                    "Açık vardiya kapanmamış (" + open.ShiftCode + ")." + Environment.NewLine + Environment.NewLine +
                    "Programı kapatmadan önce vardiyayı kapatmak istiyor musunuz?" + Environment.NewLine + Environment.NewLine +
                    "Evet: Vardiya kapatılır, vardiya kapanış raporu gösterilir." + Environment.NewLine +
                    "Hayır: Program kapanır; sonra tekrar açıp aynı vardiyaya devam edebilirsiniz.",
                    "Vardiya kapanmadı",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                if (legacy == DialogResult.No)
                    return true;
                if (legacy != DialogResult.Yes)
                    return false;

                return TryCloseShiftAndArchive(open);
            }

            // When shift mode is on, exit proceeds without a prompt and the shift stays open.
            if (PosShiftService.IsShiftModeEnabled())
                return true;

            var result = TortadorMessageBox.Show(
                this,
                "AKTİF VARDİYA VAR" + Environment.NewLine + Environment.NewLine +
                open.ShiftCode + Environment.NewLine +
                "Kasiyer: " + (open.OpenedBy ?? CurrentUserDisplayName) + Environment.NewLine +
                "Açılış: " + open.OpenedAt.ToString("dd.MM.yyyy HH:mm") + Environment.NewLine + Environment.NewLine +
                "Program kapanıyor." + Environment.NewLine +
                "Vardiyayı kapatmak ister misiniz?",
                "Aktif vardiya",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button3,
                "Vardiyayı Kapat",
                "Vardiyayı Açık Bırak",
                false);

            if (result == DialogResult.No)
                return true;
            if (result != DialogResult.Yes)
                return false;

            return TryCloseShiftAndArchive(open);
        }

        /// <summary>
        /// Closes the shift, reloads it, and runs the close report only if the reload finds it. Any
        /// exception shows a warning and returns false, which makes the exit and report callers
        /// stop.
        /// </summary>
        private bool TryCloseShiftAndArchive(PosShift open)
        {
            try
            {
                PosShiftService.CloseShift(open.Id, CurrentUserDisplayName);
                PosShift closed = PosShiftService.GetShift(open.Id);
                if (closed != null)
                    PosFastReportService.RunShiftCloseReport(closed, CurrentUserDisplayName, this);

                RefreshShiftStatusChrome();
                return true;
            }
            catch (Exception shiftEx)
            {
                TortadorMessageBox.Show(this, shiftEx.Message,
                    "Vardiya kapat", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        private void btnActionCustomer_Click(object sender, EventArgs e)
        {
            // Both pending flags are reset, so a plain pick from this button only sets the
            // customer and starts no follow-up sale or collection.
            if (!CurrentUserHasCustomerSelectPermission())
            {
                TortadorMessageBox.Show(
                    this,
                    "Müşteri seçimi için yetkiniz bulunmamaktadır.",
                    "Yetki Hatası",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            _pendingCreditSaleAfterCustomerPick = false;
            _pendingCustomerCollectionAfterPick = false;
            ShowCustomersForm();
        }

        /// <summary>
        /// A single CustomersForm is reused while it is alive. Its FormClosed handler clears both
        /// pending flags and drops the reference, so the next call creates a new form.
        /// </summary>
        private void ShowCustomersForm()
        {
            if (_customersForm == null || _customersForm.IsDisposed)
            {
                _customersForm = new CustomersForm();
                _customersForm.CustomerSelected += OnCustomerSelected;
                _customersForm.FormClosed += (_, __) =>
                {
                    if (_pendingCreditSaleAfterCustomerPick)
                        _pendingCreditSaleAfterCustomerPick = false;
                    if (_pendingCustomerCollectionAfterPick)
                        _pendingCustomerCollectionAfterPick = false;
                    _customersForm = null;
                };
            }

            // The pending flags are copied onto the form on every call. A credit-sale pick
            // auto-selects a newly created customer, and either pending flow turns on selection
            // mode.
            _customersForm.AutoSelectNewlyCreatedCustomer = _pendingCreditSaleAfterCustomerPick;
            _customersForm.CreditSaleSelection = _pendingCreditSaleAfterCustomerPick;
            _customersForm.CustomerSelectionMode = _pendingCustomerCollectionAfterPick || _pendingCreditSaleAfterCustomerPick;

            // The form is positioned and shown only the first time. Later calls just reload the
            // customer list and bring the form to the front.
            if (!_customersForm.Visible)
            {
                _customersForm.StartPosition = FormStartPosition.CenterScreen;
                _customersForm.Show(this);
            }

            _customersForm.ReloadCustomers();
            _customersForm.Activate();
        }

        /// <summary>
        /// A customer counts as valid only with a positive Id, active, and not deleted.
        /// </summary>
        private static bool HasValidSelectedCustomer(Customer customer)
        {
            return customer != null && customer.Id > 0 && customer.IsActive && !customer.IsDeleted;
        }

        /// <summary>
        /// Returning false stops the current sale. The credit sale resumes later in
        /// OnCustomerSelected once a valid customer is picked.
        /// </summary>
        private bool TryEnsureCustomerForCreditSale()
        {
            if (HasValidSelectedCustomer(_selectedCustomer))
                return true;

            _pendingCreditSaleAfterCustomerPick = true;
            ShowCustomersForm();
            return false;
        }

        private void OnCustomerSelected(Customer customer)
        {
            // The panel update may replace _selectedCustomer with a fresh database copy, so the
            // validity checks below run on that refreshed record.
            _selectedCustomer = customer;
            UpdateSelectedCustomerPanel();
            Activate();

            // The pending flag is cleared first, so any early return ends the credit-sale flow.
            // The fiscal step must succeed before the sale is saved locally as "Credit" with a
            // paid amount of 0.
            if (_pendingCreditSaleAfterCustomerPick)
            {
                _pendingCreditSaleAfterCustomerPick = false;
                if (!HasValidSelectedCustomer(_selectedCustomer))
                    return;

                if (IsSaleOperationsBlocked())
                    return;

                if (!TryPrepareShiftForSale())
                    return;

                if (!TryBekoCreditSaleFiscalBeforeLocalSave())
                    return;

                SaveLocalSale("Credit", 0m);
                return;
            }

            // The customer collection resumes only for a valid customer and when sale operations
            // are not blocked.
            if (_pendingCustomerCollectionAfterPick)
            {
                _pendingCustomerCollectionAfterPick = false;
                if (!HasValidSelectedCustomer(_selectedCustomer))
                    return;
                if (IsSaleOperationsBlocked())
                    return;
                TryRunCustomerCollection();
            }
        }

        private void UpdateSelectedCustomerPanel()
        {
            // If any of the three labels is missing, nothing is updated. Label styling is
            // reapplied on every call.
            if (lblSelectedCustomerName == null || lblSelectedCustomerPhone == null || lblSelectedCustomerBalance == null)
                return;

            lblSelectedCustomerName.AutoSize = false;
            lblSelectedCustomerName.AutoEllipsis = true;
            lblSelectedCustomerName.Dock = DockStyle.Fill;
            lblSelectedCustomerName.ForeColor = Color.FromArgb(17, 24, 39);

            lblSelectedCustomerPhone.AutoSize = false;
            lblSelectedCustomerPhone.AutoEllipsis = true;
            lblSelectedCustomerPhone.Dock = DockStyle.Fill;
            lblSelectedCustomerPhone.ForeColor = Color.FromArgb(55, 65, 81);

            lblSelectedCustomerBalance.AutoSize = false;
            lblSelectedCustomerBalance.Dock = DockStyle.Fill;
            lblSelectedCustomerBalance.ForeColor = Color.FromArgb(180, 40, 70);
            AdaptSelectedCustomerChrome();

            if (_customerNameToolTip == null)
            {
                _customerNameToolTip = new ToolTip
                {
                    ShowAlways = true,
                    AutomaticDelay = 400
                };
            }

            if (_selectedCustomer == null)
            {
                lblSelectedCustomerName.Text = "Müşteri seçilmedi";
                lblSelectedCustomerPhone.Text = "Telefon: -";
                lblSelectedCustomerBalance.Text = "₺0,00";
                _customerNameToolTip.SetToolTip(lblSelectedCustomerName, "Müşteri seçilmedi");
                if (_lblHeaderCustomerBadge != null)
                {
                    _lblHeaderCustomerBadge.Text = "👤 Müşteri Seç";
                    _lblHeaderCustomerBadge.BackColor = Color.FromArgb(240, 244, 248);
                    _lblHeaderCustomerBadge.ForeColor = Color.FromArgb(25, 118, 210);
                    _customerNameToolTip.SetToolTip(_lblHeaderCustomerBadge, "Müşteri Seç");
                }
                return;
            }

            decimal balance = _selectedCustomer.Balance;
            // The customer is reloaded by Id so the shown balance is current. If the reload finds
            // nothing, the in-memory record and balance are kept.
            if (_selectedCustomer.Id > 0)
            {
                Customer latest = new CustomerService().GetById(_selectedCustomer.Id);
                if (latest != null)
                {
                    _selectedCustomer = latest;
                    balance = latest.Balance;
                }
            }

            string fullName = string.IsNullOrWhiteSpace(_selectedCustomer.FullName) ? "-" : _selectedCustomer.FullName.Trim();
            lblSelectedCustomerName.Text = fullName;
            _customerNameToolTip.SetToolTip(lblSelectedCustomerName, fullName);
            lblSelectedCustomerPhone.Text = string.IsNullOrWhiteSpace(_selectedCustomer.Phone)
                ? "Telefon: -"
                : "Telefon: " + _selectedCustomer.Phone;
            // N2 and C2 both format with the current culture; the panel adds its own ₺ sign to the
            // N2 value.
            lblSelectedCustomerBalance.Text = "₺" + balance.ToString("N2");

            // Header badge — müşteri adı + bakiye
            if (_lblHeaderCustomerBadge != null)
            {
                // The header badge leaves out the balance when it is zero. Its tooltip always
                // shows the balance and adds the phone only when one is set.
                string balPart = balance != 0m ? (" (" + balance.ToString("C2") + ")") : "";
                _lblHeaderCustomerBadge.Text = "👤 " + fullName + balPart;
                _lblHeaderCustomerBadge.BackColor = Color.FromArgb(235, 245, 255);
                _lblHeaderCustomerBadge.ForeColor = Color.FromArgb(13, 71, 161);
                _customerNameToolTip.SetToolTip(_lblHeaderCustomerBadge,
                    fullName + (string.IsNullOrWhiteSpace(_selectedCustomer.Phone) ? "" : " | " + _selectedCustomer.Phone) + " | " + balance.ToString("C2"));
            }
        }
        private void btnActionHold_Click(object sender, EventArgs e)
        {
            // This button opens the definitions screen. Access is allowed when the user has
            // definitions permission or when any single definition screen is allowed.
            if (!CurrentUserHasDefinitionsPermission() && !DesktopPosPermissions.AllowsAnyDefinitionScreen())
            {
                TortadorMessageBox.Show(this, "Tanımlamalar ekranı için yetkiniz yok.",
                    "POS",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The callback passed in refreshes the POS catalog after definitions change.
            using (var form = new FrmTanimlamalar(RefreshPosCatalogAfterDefinitionsChange))
            {
                form.ShowDialog(this);
            }

            ScheduleFocusBarcodeInput();
        }

        private void btnActionCustomerCollection_Click(object sender, EventArgs e)
        {
            // The checks run in order: sale block, permission, then shift preparation, all before
            // the customer is checked. Without a valid customer, the collection is marked pending
            // and resumes in OnCustomerSelected after the pick.
            if (IsSaleOperationsBlocked())
                return;

            if (!CurrentUserHasCustomerCollectionPermission())
            {
                TortadorMessageBox.Show(
                    this,
                    "Müşteri tahsilatı için yetkiniz bulunmamaktadır.",
                    "Yetki Hatası",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            if (!TryPrepareShiftForSale())
                return;

            if (!HasValidSelectedCustomer(_selectedCustomer))
            {
                _pendingCustomerCollectionAfterPick = true;
                ShowCustomersForm();
                return;
            }

            TryRunCustomerCollection();
        }
    }
}
