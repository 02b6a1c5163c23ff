/*
 * Runs the fiscal part of a sale on a cash register device (PAVO, ProPay or Hugin) before the
 * caller saves the sale locally; each entry method returns true only when that local save may go
 * ahead. Each one follows the same path: read the cart through BuildCartLines, take the amount
 * from the grand total label or from the caller, map the lines to the device's item type, send the
 * sale while a wait form is shown, then turn the result into true or a message box and false. The
 * ProPay methods share the _proPaySaleInProgress flag, so only one ProPay sale runs at a time.
 * PAVO and Hugin sales hold the Yazarkasa UI lock while they pump messages. Hugin sales must build
 * the request, match its total to the label, and prepare the device, in that order, before
 * anything is printed.
 */
using DevExpress.XtraEditors;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.Utils;
using BrilaTro.Controls;
using BrilaTro.Forms;
using BrilaTro.Models;
using BrilaTro.Services;
using BrilaTro.Services.Pavo;
using BrilaTro.Services.ProPay;

namespace BrilaTro
{
    public partial class MainForm : XtraForm, IMessageFilter
    {
        /// <summary>
        /// Sends a mixed cash and card sale to PAVO and returns true only when the device reports
        /// success. The method contains no await; it blocks the calling thread and keeps the UI
        /// alive only through the message pump below.
        /// </summary>
        private async Task<bool> TryPavoPartialSaleBeforeLocalSave(PartialPaymentResult partial)
        {
            var cartLines = BuildCartLines();
            // An empty cart stops here, before any request is built or the device is contacted.
            if (cartLines.Count == 0)
            {
                TortadorMessageBox.Show(this, "Sepet boş, satış kaydedilemedi.", "POS",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            var items = new List<PavoSaleHelper.ItemInput>(cartLines.Count);
            foreach (var line in cartLines)
            {
                // Null lines are skipped, so items can end up shorter than cartLines; the list
                // capacity is only a hint.
                if (line == null) continue;
                // VAT is rounded to a whole percent, with halves rounded away from zero: 7.5
                // becomes 8 and 7.4 becomes 7.
                items.Add(new PavoSaleHelper.ItemInput
                {
                    Name = line.ProductName,
                    LineTotal = line.LineTotal,
                    VatRate = (int)Math.Round(line.VatRate, 0, MidpointRounding.AwayFromZero),
                    Qty = line.Quantity,
                    UnitPrice = line.UnitPrice,
                    Barcode = line.Barcode
                });
            }

            // The settings are loaded again for every sale and supply the mediator id for each
            // payment type.
            var cfg = PavoRestIniSettings.Load();
            var payments = new List<PavoSaleHelper.PaymentInput>();
            // Only positive parts become payment entries. A split of 40 cash and 60 card sends two
            // entries; 0 cash and 100 card sends only the card entry.
            if (partial.CashAmount > 0)
                payments.Add(new PavoSaleHelper.PaymentInput { Amount = partial.CashAmount, IsCard = false, MediatorId = cfg.MediatorNakit });
            if (partial.CardAmount > 0)
                payments.Add(new PavoSaleHelper.PaymentInput { Amount = partial.CardAmount, IsCard = true, MediatorId = cfg.MediatorKrediKarti });

            // The second out value is discarded. When buildError is null or blank, a fixed message
            // is shown instead.
            if (!PavoSaleHelper.TryBuildCompleteBody(items, payments, cfg,
                    out var completeJson, out _, out var buildError))
            {
                TortadorMessageBox.Show(this, string.IsNullOrWhiteSpace(buildError)
                    ? "PAVO parçalı satış isteği oluşturulamadı."
                    : buildError,
                    "Yazarkasa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
                return false;
            }

            // The sale lock keeps the pay buttons from starting another sale while the loop
            // below pumps messages.
            EnterYazarkasaUiLock();
            try
            {
            using (var wait = new YazarkasaConnectingForm("Paygo"))
            {
                wait.SetStatus("Parçalı ödeme işlemi başlatılıyor...");
                wait.Show(this);
                // DoEvents lets the wait form paint before the polling loop starts.
                Application.DoEvents();

                // Any card amount at all tells ExecuteSale that a card step is part of this sale.
                var expectCard = partial.CardAmount > 0m;
                // The device call runs on a thread-pool thread so that the UI thread can keep
                // pumping messages.
                var t = Task.Run(() => PavoSaleHelper.ExecuteSale(completeJson, cfg, expectCard));
                // Polling every 50 ms keeps the wait form responsive; the UI thread never waits
                // longer than one sleep plus the queued messages.
                while (!t.IsCompleted)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }

                // If ExecuteSale throws, t.Result rethrows the error wrapped in an
                // AggregateException. The using block still disposes the wait form, the finally
                // still releases the lock, and the exception leaves this method.
                var opRes = t.Result;
                wait.Close();

                // The wait form is already closed at this point, so the message box is not hidden
                // behind it. A null Message falls back to a fixed text.
                if (!opRes.Success)
                {
                    TortadorMessageBox.Show(this, opRes.Message ?? "PAVO parçalı ödeme işlemi başarısız.",
                        "Yazarkasa",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation);
                    return false;
                }
            }
            }
            finally
            {
                // Runs on every exit path, including the early failure return and exceptions, so
                // the pay buttons are never left locked.
                LeaveYazarkasaUiLock();
            }

            return true;
        }

        /// <summary>
        /// Chooses the ProPay card or cash path. cashOverride matters only for cash.
        /// ConfigureAwait(true) resumes on the UI thread, so the caller can touch controls after
        /// awaiting this.
        /// </summary>
        private async Task<bool> TryProPayFiscalSaleBeforeLocalSave(bool creditCard, decimal? cashOverride = null)
        {
            if (creditCard)
            {
                return await TryProPayCardSaleBeforeLocalSave().ConfigureAwait(true);
            }

            return await TryProPayCashSaleBeforeLocalSave(cashOverride).ConfigureAwait(true);
        }

        private async Task<bool> TryProPayCashSaleBeforeLocalSave(decimal? cashOverride)
        {
            // A call made while any ProPay sale is still running returns false with no message.
            // The card and partial methods check the same flag, so no two ProPay sales can
            // overlap.
            if (_proPaySaleInProgress) return false;
            _proPaySaleInProgress = true;
            try
            {
                var cartLines = BuildCartLines();
                if (cartLines.Count == 0)
                {
                    TortadorMessageBox.Show(this, "Sepet boş, satış kaydedilemedi.", "POS",
                        MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }

                // An override is used only when it is positive. A null, zero or negative override
                // falls back to the grand total shown on screen. The override is the amount handed
                // over, so the device gets at most the grand total (the payments must equal it).
                var cashAmount = cashOverride.HasValue && cashOverride.Value > 0m
                    ? Math.Min(cashOverride.Value, ParseLabelMoney(lblGrandValue?.Text))
                    : ParseLabelMoney(lblGrandValue?.Text);

                // Example: with a grand total of 100.00, an override of 150 sends 100 and an
                // override of 60 sends 60. When the label parses to zero, even a positive override
                // gives Min(override, 0) = 0 and the sale stops here.
                if (cashAmount <= 0m)
                {
                    TortadorMessageBox.Show(this, "Ödeme tutarı geçersiz.", "Yazarkasa",
                        MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }

                // Unlike the Hugin and PAVO items, ProPay items also carry the unit price and the
                // service-fee flag.
                var items = new List<BrilaTro.Services.ProPay.ProPaySaleService.CartItemInput>(cartLines.Count);
                foreach (var line in cartLines)
                {
                    if (line == null) continue;
                    items.Add(new BrilaTro.Services.ProPay.ProPaySaleService.CartItemInput
                    {
                        Name = line.ProductName,
                        Quantity = line.Quantity,
                        UnitPrice = line.UnitPrice,
                        LineTotal = line.LineTotal,
                        VatRate = (int)Math.Round(line.VatRate, 0, MidpointRounding.AwayFromZero),
                        Barcode = line.Barcode,
                        IsServiceFee = line.IsServiceFee
                    });
                }

                BrilaTro.Services.ProPay.ProPaySaleService.ProPaySaleResult proPayResult;
                using (var wait = new YazarkasaConnectingForm("Paygo"))
                {
                    wait.SetStatus("ProPay nakit satış işlemi yapılıyor...\nCihaz yanıtı bekleniyor...");
                    wait.Show(this);
                    Application.DoEvents();

                    // Awaiting keeps the UI thread free without a polling loop, and the
                    // continuation runs back on the UI thread.
                    try
                    {
                        // A cash sale sends the cash amount with a card amount of zero.
                        proPayResult = await BrilaTro.Services.ProPay.ProPaySaleService
                            .ExecuteSaleAsync(items, cashAmount, 0m);
                    }
                    catch (Exception ex)
                    {
                        // An exception is turned into a failed result, so thrown errors and device
                        // refusals share the single message path below.
                        proPayResult = new BrilaTro.Services.ProPay.ProPaySaleService.ProPaySaleResult
                        {
                            Success = false,
                            ErrorMessage = "ProPay nakit satış hatası: " + ex.Message
                        };
                    }
                    finally
                    {
                        // Closing the wait form in finally removes it on both the success path and
                        // the exception path, before any message box is shown.
                        wait.Close();
                    }
                }

                if (!proPayResult.Success)
                {
                    TortadorMessageBox.Show(this, string.IsNullOrWhiteSpace(proPayResult.ErrorMessage)
                        ? "ProPay nakit satış işlemi başarısız."
                        : proPayResult.ErrorMessage,
                        "ProPay Yazarkasa",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation);
                    return false;
                }

                return true;
            }
            finally
            {
                // Clears the guard on every exit, including the early returns for an empty cart or
                // an invalid amount.
                _proPaySaleInProgress = false;
            }
        }

        /// <summary>
        /// Card counterpart of the cash method. It charges the whole grand total to the card and
        /// accepts no override.
        /// </summary>
        private async Task<bool> TryProPayCardSaleBeforeLocalSave()
        {
            if (_proPaySaleInProgress) return false;
            _proPaySaleInProgress = true;
            try
            {
                var cartLines = BuildCartLines();
                if (cartLines.Count == 0)
                {
                    TortadorMessageBox.Show(this, "Sepet boş, satış kaydedilemedi.", "POS",
                        MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }

                // The label is the only source of the amount, so the screen total is exactly what
                // the card is charged.
                var cardAmount = ParseLabelMoney(lblGrandValue?.Text);
                if (cardAmount <= 0m)
                {
                    TortadorMessageBox.Show(this, "Ödeme tutarı geçersiz.", "Yazarkasa",
                        MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }

                var items = new List<BrilaTro.Services.ProPay.ProPaySaleService.CartItemInput>(cartLines.Count);
                foreach (var line in cartLines)
                {
                    if (line == null) continue;
                    items.Add(new BrilaTro.Services.ProPay.ProPaySaleService.CartItemInput
                    {
                        Name = line.ProductName,
                        Quantity = line.Quantity,
                        UnitPrice = line.UnitPrice,
                        LineTotal = line.LineTotal,
                        VatRate = (int)Math.Round(line.VatRate, 0, MidpointRounding.AwayFromZero),
                        Barcode = line.Barcode,
                        IsServiceFee = line.IsServiceFee
                    });
                }

                BrilaTro.Services.ProPay.ProPaySaleService.ProPaySaleResult proPayResult;
                using (var wait = new YazarkasaConnectingForm("Paygo"))
                {
                    wait.SetStatus("ProPay kredi kartı ödemesi alınıyor...\nLütfen cihazı takip edin...");
                    wait.Show(this);
                    Application.DoEvents();

                    try
                    {
                        // A card sale sends a cash amount of zero and the full total as the card
                        // amount.
                        proPayResult = await BrilaTro.Services.ProPay.ProPaySaleService
                            .ExecuteSaleAsync(items, 0m, cardAmount);
                    }
                    catch (Exception ex)
                    {
                        proPayResult = new BrilaTro.Services.ProPay.ProPaySaleService.ProPaySaleResult
                        {
                            Success = false,
                            ErrorMessage = "ProPay kart ödeme hatası: " + ex.Message
                        };
                    }
                    finally
                    {
                        wait.Close();
                    }
                }

                if (!proPayResult.Success)
                {
                    TortadorMessageBox.Show(this, string.IsNullOrWhiteSpace(proPayResult.ErrorMessage)
                        ? "ProPay kart ödeme işlemi reddedildi veya başarısız oldu."
                        : proPayResult.ErrorMessage,
                        "ProPay Yazarkasa",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation);
                    return false;
                }

                return true;
            }
            finally
            {
                _proPaySaleInProgress = false;
            }
        }

        /// <summary>
        /// ProPay için parçalı ödeme (nakit + kart)
        /// </summary>
        private async Task<bool> TryProPayPartialSaleBeforeLocalSave(decimal cashAmount, decimal cardAmount)
        {
            // Uses the same guard as the other ProPay methods. A second click during a sale
            // returns false silently.
            if (_proPaySaleInProgress) return false;
            _proPaySaleInProgress = true;
            try
            {
                var cartLines = BuildCartLines();
                if (cartLines.Count == 0)
                {
                    TortadorMessageBox.Show(this, "Sepet boş, satış kaydedilemedi.", "POS",
                        MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }

                var items = new List<BrilaTro.Services.ProPay.ProPaySaleService.CartItemInput>(cartLines.Count);
                foreach (var line in cartLines)
                {
                    if (line == null) continue;
                    items.Add(new BrilaTro.Services.ProPay.ProPaySaleService.CartItemInput
                    {
                        Name = line.ProductName,
                        Quantity = line.Quantity,
                        UnitPrice = line.UnitPrice,
                        LineTotal = line.LineTotal,
                        VatRate = (int)Math.Round(line.VatRate, 0, MidpointRounding.AwayFromZero),
                        Barcode = line.Barcode,
                        IsServiceFee = line.IsServiceFee
                    });
                }

                BrilaTro.Services.ProPay.ProPaySaleService.ProPaySaleResult proPayResult;
                using (var wait = new YazarkasaConnectingForm("Paygo"))
                {
                    // Both parts are shown with two decimals in the current culture. Cash 40 and
                    // card 60.5 appear as 40.00 and 60.50, with the culture's decimal separator.
                    wait.SetStatus($"ProPay parçalı ödeme alınıyor...\nNakit: {cashAmount:N2} ₺, Kart: {cardAmount:N2} ₺");
                    wait.Show(this);
                    Application.DoEvents();

                    try
                    {
                        // The caller's cash and card amounts go to the device as given; this
                        // method does not compare them with the grand total.
                        proPayResult = await BrilaTro.Services.ProPay.ProPaySaleService
                            .ExecuteSaleAsync(items, cashAmount, cardAmount);
                    }
                    catch (Exception ex)
                    {
                        proPayResult = new BrilaTro.Services.ProPay.ProPaySaleService.ProPaySaleResult
                        {
                            Success = false,
                            ErrorMessage = "ProPay parçalı ödeme hatası: " + ex.Message
                        };
                    }
                    finally
                    {
                        wait.Close();
                    }
                }

                if (!proPayResult.Success)
                {
                    TortadorMessageBox.Show(this, string.IsNullOrWhiteSpace(proPayResult.ErrorMessage)
                        ? "ProPay parçalı ödeme işlemi reddedildi veya başarısız oldu."
                        : proPayResult.ErrorMessage,
                        "ProPay Yazarkasa",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation);
                    return false;
                }

                return true;
            }
            finally
            {
                _proPaySaleInProgress = false;
            }
        }

        /// <summary>
        /// Prints a cash receipt on the Hugin device through PC-Link and returns true when the
        /// local save may follow. That includes the case where the device had already printed this
        /// same basket.
        /// </summary>
        private bool TryHuginCashSaleBeforeLocalSave()
        {
            var cartLines = BuildCartLines();
            if (cartLines.Count == 0)
            {
                TortadorMessageBox.Show(this, "Sepet boş, satış kaydedilemedi.", "POS",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            // The label total is kept so it can be compared with the total the request builder
            // computes.
            var expectedTotal = ParseLabelMoney(lblGrandValue?.Text);
            if (expectedTotal <= 0m)
            {
                TortadorMessageBox.Show(this, "Ödeme tutarı geçersiz.", "Yazarkasa",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            var items = new List<HuginPcLinkCashSale.ItemInput>(cartLines.Count);
            foreach (var line in cartLines)
            {
                if (line == null) continue;
                // Hugin items take the VAT rate unrounded and carry no unit price; the line total
                // is what reaches the builder.
                items.Add(new HuginPcLinkCashSale.ItemInput
                {
                    Name = line.ProductName,
                    Quantity = line.Quantity,
                    LineTotal = line.LineTotal,
                    VatRate = line.VatRate
                });
            }

            // The discount sent to the device is worked out from the cart and the form-wide
            // discount field, not taken from that field as is.
            var effectiveGlobalDiscount = ResolveHuginGlobalDiscount(cartLines, _globalDiscountAmount);

            // CASH selects the payment type in the built body. builtTotal is the receipt total as
            // the builder computed it.
            if (!HuginPcLinkCashSale.TryBuildCompleteBody(items, effectiveGlobalDiscount,
                    out var completeJson, out var builtTotal, out var buildError, "CASH"))
            {
                TortadorMessageBox.Show(this, string.IsNullOrWhiteSpace(buildError)
                    ? "Hugin satış isteği oluşturulamadı."
                    : buildError,
                    "Yazarkasa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
                return false;
            }

            // Totals may differ by less than one cent. Example: a label of 100.00 against a built
            // total of 99.995 passes, while 99.99 differs by exactly 0.01 and is refused.
            if (Math.Abs(expectedTotal - builtTotal) >= 0.01m)
            {
                TortadorMessageBox.Show(this, "Hugin tutarı satış toplamı ile eşleşmiyor. Satış gönderilmedi.",
                    "Yazarkasa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
                return false;
            }

            // A false result stops the sale. huginAlreadyFiscalized reports that the device
            // already holds this exact request.
            if (!TryPrepareHuginDeviceForNewSale(completeJson, out var huginAlreadyFiscalized))
                return false;

            // In that case nothing is sent again, so the same basket is never printed twice.
            if (huginAlreadyFiscalized)
                return FinishAlreadyFiscalizedHuginSale(completeJson);

            HuginPcLinkCashSale.Result res = null;
            Exception ex = null;

            YazarkasaConnectingForm wait = null;
            EnterYazarkasaUiLock();
            try
            {
                // PreventUserCancel stops the user from dismissing the wait form while the device
                // is printing.
                wait = new YazarkasaConnectingForm("Hugin")
                {
                    PreventUserCancel = true
                };
                wait.SetStatus("Nakit fiş yazarkasaya gönderiliyor...");
                wait.Show(this);
                Application.DoEvents();

                // The progress callback runs on the worker thread, so it posts to the UI thread
                // with BeginInvoke. BeginInvoke needs a created handle, which is checked first.
                // The empty catch covers a form disposed between that check and the post, so a
                // progress update can never break the sale.
                var waitPanel = wait;
                var task = Task.Run(() => HuginPcLinkCashSale.Execute(completeJson, text =>
                {
                    try
                    {
                        if (waitPanel == null || waitPanel.IsDisposed || !waitPanel.IsHandleCreated) return;
                        waitPanel.BeginInvoke(new Action(() =>
                        {
                            // Checked again inside the posted action, because the form can close
                            // before the action runs.
                            if (waitPanel.IsDisposed) return;
                            waitPanel.SetStatus("Nakit fiş yazarkasaya gönderiliyor...");
                            waitPanel.SetFooter(text);
                        }));
                    }
                    catch { }
                }));

                // Polls every 25 ms and shows the wait form again if anything hid it during the
                // pumped messages.
                while (!task.IsCompleted)
                {
                    Application.DoEvents();
                    if (waitPanel != null && !waitPanel.IsDisposed && !waitPanel.Visible) waitPanel.Show(this);
                    Thread.Sleep(25);
                }

                // GetAwaiter().GetResult() rethrows the original exception rather than an
                // AggregateException, so ex.Message below holds the device's own error text.
                res = task.GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                ex = exception;
            }
            finally
            {
                // The close call has its own try/catch, so a failure there cannot skip releasing
                // the lock.
                try
                {
                    if (wait != null && !wait.IsDisposed) wait.Close();
                }
                catch { }
                LeaveYazarkasaUiLock();
            }

            // Exceptions from creating the wait form or from Execute end here, and the local sale
            // is not saved.
            if (ex != null)
            {
                TortadorMessageBox.Show(this,
                    "Hugin satış hatası:" + Environment.NewLine + ex.Message,
                    "Yazarkasa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return false;
            }

            return ApplyHuginDeviceSaleResult(res);
        }

        /// <summary>
        /// The device already printed this very basket. When its local sale was saved too, only
        /// the basket is cleared; otherwise the local save goes ahead without a second receipt.
        /// </summary>
        private bool FinishAlreadyFiscalizedHuginSale(string completeJson)
        {
            // The check is keyed by the request JSON. If a local sale for this same body is
            // already recorded, the basket is only cleared.
            if (HuginPcLinkPending.HasLocalSaleSaved(completeJson))
            {
                // Peek can return null, and so can its SaleId; both null cases are passed on as a
                // null id.
                ClearActiveBasketAfterSavedSale(HuginPcLinkPending.Peek()?.SaleId);
                TortadorMessageBox.Show(this, "Bu satış yazarkasada ve bu bilgisayarda zaten kayıtlı. Sepet temizlendi.",
                    "Hugin Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Returning false stops the caller from saving the sale a second time.
                return false;
            }
            // The device answered, so the fiscal status is marked online before the local save
            // proceeds.
            YazarkasaIniStore.SetFiscalOnline(true);
            ApplyFiscalOnlineHeaderChrome();
            return true;
        }

        /// <summary>
        /// The local sale may be saved only when the device confirmed the receipt, or when a
        /// paper-out stop was resumed to completion.
        /// </summary>
        private bool ApplyHuginDeviceSaleResult(HuginPcLinkCashSale.Result res)
        {
            // Only a confirmed success marks the device online and shows it as connected in the
            // header.
            if (res != null && res.Success)
            {
                YazarkasaIniStore.SetFiscalOnline(true);
                ApplyFiscalOnlineHeaderChrome();
                UpdateYazarkasaHeaderConnectedStatus("HUGIN");
                return true;
            }
            // A paper-out stop counts as success only when the resume dialog returns true and also
            // reports the receipt as completed.
            if (res != null && res.NeedsResume)
                return TryHuginPaperResumeUi(res.DocumentId, out var resumeDone) && resumeDone;

            // Precedence: a null result comes first, then an uncertain payment (whose fixed text
            // replaces any error message), then the device's error text, then a default text.
            string message = res == null
                ? "Hugin satış sonucu alınamadı. Satış kaydedilmedi."
                : res.PaymentUncertain
                    ? HuginPcLinkResume.UnverifiedMessage
                    : !string.IsNullOrWhiteSpace(res.ErrorMessage) ? res.ErrorMessage : "Hugin satışı tamamlanamadı. Satış kaydedilmedi.";
            TortadorMessageBox.Show(this, message, "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return false;
        }

        /// <summary>
        /// Returns the Hugin bank id mapped to the selected POS account, or null when there is no
        /// selection or no mapping.
        /// </summary>
        private static int? ResolveHuginAcquirerBankId(PosAccountSelection posSelection)
        {
            if (posSelection == null)
                return null;

            // The POS account id is used, with the account id as the fallback only when the POS
            // account id is null; an empty string is looked up as it is.
            return HuginBankMappingStore.TryGetBankId(
                posSelection.PosAccountCloudId ?? posSelection.AccountCloudId,
                out var bankId)
                ? bankId
                : (int?)null;
        }

        private bool EnsureHuginBankMappedOrWarn(PosAccountSelection posSelection)
        {
            var bankId = ResolveHuginAcquirerBankId(posSelection);
            // Zero or negative ids count as unmapped, just like a missing mapping.
            if (bankId.HasValue && bankId.Value > 0)
                return true;

            TortadorMessageBox.Show(this, HuginBankUnmappedMessage, "Yazarkasa",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Card counterpart of the Hugin cash sale. It needs a POS account mapped to a bank; with
        /// the default null selection it always stops at the bank warning.
        /// </summary>
        private bool TryHuginCardSaleBeforeLocalSave(PosAccountSelection posSelection = null)
        {
            var cartLines = BuildCartLines();
            if (cartLines.Count == 0)
            {
                TortadorMessageBox.Show(this, "Sepet boş, satış kaydedilemedi.", "POS",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            var expectedTotal = ParseLabelMoney(lblGrandValue?.Text);
            if (expectedTotal <= 0m)
            {
                TortadorMessageBox.Show(this, "Ödeme tutarı geçersiz.", "Yazarkasa",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            // The mapping is checked before any request is built, so an unmapped bank never
            // reaches the device.
            if (!EnsureHuginBankMappedOrWarn(posSelection))
                return false;

            var items = new List<HuginPcLinkCashSale.ItemInput>(cartLines.Count);
            foreach (var line in cartLines)
            {
                if (line == null) continue;
                items.Add(new HuginPcLinkCashSale.ItemInput
                {
                    Name = line.ProductName,
                    Quantity = line.Quantity,
                    LineTotal = line.LineTotal,
                    VatRate = line.VatRate
                });
            }

            // Resolved again so the bank id can be passed to ExecuteCard.
            var acquirerBankId = ResolveHuginAcquirerBankId(posSelection);

            var effectiveGlobalDiscount = ResolveHuginGlobalDiscount(cartLines, _globalDiscountAmount);

            // EFT_POS marks the body as a card payment; the total check and device preparation
            // that follow are the same as for cash.
            if (!HuginPcLinkCashSale.TryBuildCompleteBody(items, effectiveGlobalDiscount,
                    out var completeJson, out var builtTotal, out var buildError, "EFT_POS"))
            {
                TortadorMessageBox.Show(this, string.IsNullOrWhiteSpace(buildError)
                    ? "Hugin satış isteği oluşturulamadı."
                    : buildError,
                    "Yazarkasa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
                return false;
            }

            if (Math.Abs(expectedTotal - builtTotal) >= 0.01m)
            {
                TortadorMessageBox.Show(this, "Hugin tutarı satış toplamı ile eşleşmiyor. Satış gönderilmedi.",
                    "Yazarkasa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
                return false;
            }

            if (!TryPrepareHuginDeviceForNewSale(completeJson, out var huginAlreadyFiscalized))
                return false;

            if (huginAlreadyFiscalized)
                return FinishAlreadyFiscalizedHuginSale(completeJson);

            HuginPcLinkCashSale.Result res = null;
            Exception ex = null;

            YazarkasaConnectingForm wait = null;
            EnterYazarkasaUiLock();
            try
            {
                wait = new YazarkasaConnectingForm("Hugin")
                {
                    PreventUserCancel = true
                };
                wait.SetStatus("Kredi kartı işlemi yazarkasaya gönderiliyor...");
                wait.Show(this);
                Application.DoEvents();

                var waitPanel = wait;
                // ExecuteCard takes the acquirer bank id in addition to the request and the
                // progress callback.
                var task = Task.Run(() => HuginPcLinkCashSale.ExecuteCard(completeJson, text =>
                {
                    try
                    {
                        if (waitPanel == null || waitPanel.IsDisposed || !waitPanel.IsHandleCreated) return;
                        waitPanel.BeginInvoke(new Action(() =>
                        {
                            if (waitPanel.IsDisposed) return;
                            waitPanel.SetStatus("Kredi kartı işlemi yazarkasaya gönderiliyor...");
                            waitPanel.SetFooter(text);
                        }));
                    }
                    catch { }
                }, acquirerBankId));

                while (!task.IsCompleted)
                {
                    Application.DoEvents();
                    if (waitPanel != null && !waitPanel.IsDisposed && !waitPanel.Visible) waitPanel.Show(this);
                    Thread.Sleep(25);
                }

                res = task.GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                ex = exception;
            }
            finally
            {
                try
                {
                    if (wait != null && !wait.IsDisposed) wait.Close();
                }
                catch { }
                LeaveYazarkasaUiLock();
            }

            if (ex != null)
            {
                TortadorMessageBox.Show(this,
                    "Hugin satış hatası:" + Environment.NewLine + ex.Message,
                    "Yazarkasa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return false;
            }

            // The same result rules apply as for cash, including the paper-out resume.
            return ApplyHuginDeviceSaleResult(res);
        }
    }
}
