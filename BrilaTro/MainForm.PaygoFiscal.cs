/*
 * Gates each local sale or customer collection on the active fiscal cash register (Hugin, Beko X30
 * or Paygo). Each Try method returns true when the local record may be written, and returns false
 * after telling the cashier why it may not. Hugin and Paygo device calls run on a thread-pool task
 * while the UI thread pumps messages in a 25 ms polling loop behind a YazarkasaConnectingForm;
 * Beko calls run directly on the UI thread once the wait form is shown. Each wait-form block is
 * bracketed by EnterYazarkasaUiLock and a LeaveYazarkasaUiLock in finally. Paygo sales share two
 * fields across calls: _paygoOpenReceiptAwaitingPayment marks a receipt already open on the device
 * so the next attempt sends only the payment, and _paygoPaperOutPrintBusy guards the paper-out
 * retry loop.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BrilaTro.Services;

namespace BrilaTro;

public partial class MainForm
{
    /// <summary>Hugin: gerekirse açık belgeyi kapatır; ok ise yeni satış başlatılabilir.</summary>
    private bool TryPrepareHuginDeviceForNewSale(string currentCompleteJson, out bool alreadyCompleted)
    {
        // alreadyCompleted stays false except on the two resume paths, where it follows the
        // fingerprint match, and when the close step reports AlreadyFiscalized.
        alreadyCompleted = false;
        BrilaTro.Services.HuginPcLinkOpenDocument.ProbeResult probe;
        try
        {
            // The probe runs synchronously on the UI thread, with no wait form or UI lock; any
            // exception is shown to the cashier and blocks the sale.
            probe = BrilaTro.Services.HuginPcLinkOpenDocument.Probe();
        }
        catch (Exception ex)
        {
            TortadorMessageBox.Show(this,
                string.IsNullOrWhiteSpace(ex.Message)
                    ? "Hugin durum sorgusu başarısız."
                    : ex.Message,
                "Hugin Yazarkasa",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        // A null probe or a failed transport blocks the sale, using the probe's own error text
        // when it has one.
        if (probe == null || !probe.TransportOk)
        {
            TortadorMessageBox.Show(this,
                probe != null && !string.IsNullOrWhiteSpace(probe.ErrorMessage)
                    ? probe.ErrorMessage
                    : "Hugin durum sorgusu başarısız.",
                "Hugin Yazarkasa",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        // The device reports that an interrupted receipt was resumed and finished. The method
        // returns true either way; alreadyCompleted is true only when that receipt's fingerprint
        // equals the one computed from currentCompleteJson, so a finished receipt from a different
        // sale still lets the new sale go ahead.
        if (probe.ResumeResolvedComplete)
        {
            alreadyCompleted = IsSameHuginSaleFingerprint(currentCompleteJson, probe.SaleFingerprint);
            return true;
        }

        // Checked before NeedsResume and before the open-document checks: when the resume outcome
        // is unconfirmed the method stops with the device's reason or the default do-not-resend
        // warning.
        if (probe.ResumeUncertain)
        {
            TortadorMessageBox.Show(this,
                string.IsNullOrWhiteSpace(probe.BlockedReason)
                    ? "Yazarkasa fişi yazdırdı ancak işlem sonucu uygulama tarafından henüz doğrulanamadı. Lütfen aynı satışı yeniden göndermeyin."
                    : probe.BlockedReason,
                "Hugin Yazarkasa",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        // Paper-out interruption: the cashier must confirm and the resume must finish on the
        // device; a cancel, a failed resume call or an unfinished receipt returns false. Once
        // finished, the same fingerprint comparison as above decides alreadyCompleted.
        if (probe.NeedsResume)
        {
            if (!TryHuginPaperResumeUi(probe.DocumentId, out var paperAlreadyCompleted) || !paperAlreadyCompleted)
                return false;
            alreadyCompleted = IsSameHuginSaleFingerprint(currentCompleteJson, probe.SaleFingerprint);
            return true;
        }

        // No open document and none of the resume states: the device is free for a new sale.
        if (!probe.HasOpenDocument)
            return true;

        // An open document that already holds a captured card payment, or whose payment state is
        // unknown, is not offered for closing here, unlike a plain open document below; the
        // device's reason or a default warning is shown instead.
        if (probe.HasCapturedCard || probe.PaymentUncertain)
        {
            TortadorMessageBox.Show(this,
                string.IsNullOrWhiteSpace(probe.BlockedReason)
                    ? "Önceki belgede tahsilat var veya sonuç belirsiz. Yeni satış gönderilmedi."
                    : probe.BlockedReason,
                "Hugin Yazarkasa",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        // Button2 ("Vazgeç") is the default, so pressing Enter does not close the open document.
        var proceed = TortadorMessageBox.Show(this,
            "Hugin yazarkasada açık belge bulunmaktadır. Yeni satışa devam edebilmek için mevcut belgenin kapatılması gerekiyor." + Environment.NewLine
            + Environment.NewLine
            + "Önceki kart komutu tekrar gönderilmeyecek. Tahsilat yoksa belge nakit olarak sonlandırılır veya iptal edilir.",
            "Hugin Yazarkasa",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2,
            "Belgeyi Kapat ve Devam Et",
            "Vazgeç");
        if (proceed != DialogResult.Yes)
            return false;

        BrilaTro.Services.HuginPcLinkOpenDocument.CloseResult? closeResult = null;
        Exception? closeFailure = null;
        Forms.YazarkasaConnectingForm? closeWait = null;

        // The UI lock is taken before the wait form is created and released in finally, so it is
        // released even if creating or showing the form throws.
        EnterYazarkasaUiLock();
        try
        {
            closeWait = new Forms.YazarkasaConnectingForm("Hugin");
            // PreventUserCancel keeps the cashier from dismissing the wait while the close runs;
            // the polling loop also re-shows the form if it becomes hidden.
            closeWait.PreventUserCancel = true;
            closeWait.SetStatus("Açık belge kontrol ediliyor...");
            closeWait.Show(this);
            Application.DoEvents();

            // The JSON is copied into a local that the task lambda captures.
            var closeJson = currentCompleteJson;
            var closeTask = Task.Run(() =>
            {
                return BrilaTro.Services.HuginPcLinkOpenDocument.ResolveAfterConfirm(closeJson);
            });

            // DoEvents keeps the window responsive and the 25 ms sleep spaces out the polls while
            // the background close runs. GetResult afterwards rethrows a task exception unwrapped,
            // and the catch below records it.
            while (!closeTask.IsCompleted)
            {
                Application.DoEvents();
                if (closeWait is { IsDisposed: false, Visible: false })
                    closeWait.Show(this);
                Thread.Sleep(25);
            }

            closeResult = closeTask.GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            closeFailure = ex;
        }
        finally
        {
            // Closing the form is wrapped so a failure there cannot skip LeaveYazarkasaUiLock.
            try { if (closeWait is { IsDisposed: false }) closeWait.Close(); } catch { }
            LeaveYazarkasaUiLock();
        }

        // Errors are reported only after the finally block has closed the wait form and released
        // the lock, so the message box appears once the wait window is gone.
        if (closeFailure != null)
        {
            TortadorMessageBox.Show(this,
                "Hugin belge kapatılamadı." + Environment.NewLine + closeFailure.Message,
                "Hugin Yazarkasa",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return false;
        }

        if (closeResult == null || !closeResult.Success)
        {
            TortadorMessageBox.Show(this,
                closeResult != null && !string.IsNullOrWhiteSpace(closeResult.ErrorMessage)
                    ? closeResult.ErrorMessage
                    : "Açık belge kapatılamadı. Yeni satış gönderilmedi.",
                "Hugin Yazarkasa",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        // The close step reports the open document as already fiscalised; alreadyCompleted is set
        // here without any fingerprint check.
        if (closeResult.AlreadyFiscalized)
        {
            alreadyCompleted = true;
            return true;
        }

        // A successful close can still forbid a new sale; only AllowNewSale lets the method reach
        // the final true.
        if (!closeResult.AllowNewSale)
        {
            TortadorMessageBox.Show(this,
                "Önceki işlem tamamlandı veya yeni satış güvenli değil. İkinci mali fiş gönderilmedi.",
                "Hugin Yazarkasa",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        return true;
    }

    /// <summary>Beko X30: mali fiş başarılıysa yerel kayıt yapılabilir.</summary>
    private bool TryBekoFiscalSaleBeforeLocalSave(bool creditCard, decimal? cashOverride = null, decimal? cardOverride = null)
        => TryBekoFiscalSaleBeforeLocalSave(creditCard, cashOverride, cardOverride, false);

    /// <summary>
    /// Wrapper for credit (veresiye) sales: it does nothing unless a fiscal device is in use and
    /// Beko X30 is the active one. It then records the sale on the device as a cash receipt with no
    /// overrides, using the credit-sale error wording.
    /// </summary>
    private bool TryBekoCreditSaleFiscalBeforeLocalSave()
    {
        if (!YazarkasaIniStore.UseFiscalDevice() || !YazarkasaIniStore.IsBekoX30YazarkasaActive())
            return true;

        return TryBekoFiscalSaleBeforeLocalSave(
            creditCard: false,
            cashOverride: null,
            cardOverride: null,
            creditSaleAsNakitFiscal: true);
    }

    /// <summary>
    /// Builds the Beko sale lines from the cart, sends the sale, and returns true only on a Success
    /// result; every failure shows one message and returns false. This overload checks only the
    /// Beko flag, not UseFiscalDevice.
    /// </summary>
    private bool TryBekoFiscalSaleBeforeLocalSave(
        bool creditCard,
        decimal? cashOverride,
        decimal? cardOverride,
        bool creditSaleAsNakitFiscal)
    {
        if (!YazarkasaIniStore.IsBekoX30YazarkasaActive())
            return true;

        // Cart and total are validated before the device is touched, so an empty cart or a zero
        // total never opens a wait form or takes the UI lock.
        var cartLines = BuildCartLines();
        if (cartLines.Count == 0)
        {
            TortadorMessageBox.Show(this, "Sepet boş, satış kaydedilemedi.", "POS", MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        // The payment amount is read back from the grand-total label text, not recomputed from the
        // cart lines.
        var paymentAmount = ParseLabelMoney(lblGrandValue?.Text);
        if (paymentAmount <= 0)
        {
            TortadorMessageBox.Show(this, "Ödeme tutarı geçersiz.", "Yazarkasa", MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        // With no overrides, the whole amount goes to card or cash according to creditCard. If
        // either override is given, the missing one becomes 0 instead of the default. For example,
        // creditCard false, total 100 and cardOverride 40 first give cash 100 and card 40, then
        // the reset gives cash 0 and card 40; paymentAmount is still passed as the total.
        var cash = cashOverride ?? (creditCard ? 0m : paymentAmount);
        var card = cardOverride ?? (creditCard ? paymentAmount : 0m);
        if (cashOverride.HasValue || cardOverride.HasValue)
        {
            cash = cashOverride ?? 0m;
            card = cardOverride ?? 0m;
        }

        // Fields are copied one to one, including LineTotal and FiscalSectionNo.
        var bekoLines = new List<BrilaTro.Services.BekoSaleLine>();
        foreach (var line in cartLines)
        {
            bekoLines.Add(new BrilaTro.Services.BekoSaleLine
            {
                ProductName = line.ProductName,
                Barcode = line.Barcode,
                Quantity = line.Quantity,
                UnitPrice = line.UnitPrice,
                LineTotal = line.LineTotal,
                VatRate = line.VatRate,
                FiscalSectionNo = line.FiscalSectionNo
            });
        }

        BrilaTro.Services.BekoX30FiscalResult? bekoResult = null;
        Forms.YazarkasaConnectingForm? bekoWait = null;

        EnterYazarkasaUiLock();
        try
        {
            // Unlike the Hugin and Paygo paths, SendSale runs on the UI thread after a single
            // DoEvents, so the wait form is painted once and no further messages are pumped until
            // the call returns.
            bekoWait = new Forms.YazarkasaConnectingForm("Beko X30");
            // Status text is the card wording when card is positive and cash is not, the split
            // wording when both are positive, and the cash wording otherwise, including when both
            // are zero.
            bekoWait.SetStatus(
                card > 0 && cash <= 0
                    ? "Kredi kartı fişi yazarkasaya gönderiliyor"
                    : cash > 0 && card > 0
                        ? "Parçalı ödeme yazarkasaya gönderiliyor"
                        : "Nakit fiş yazarkasaya gönderiliyor");
            bekoWait.Show(this);
            Application.DoEvents();
            bekoResult = BrilaTro.Services.BekoX30FiscalService.Instance.SendSale(
                bekoLines, cash, card, paymentAmount);
        }
        catch (Exception ex)
        {
            // For a credit sale the exception text is not shown; it goes to FiscalDiagnosticLog,
            // and the cashier sees the fixed credit-sale message.
            TortadorMessageBox.Show(this,
                creditSaleAsNakitFiscal
                    ? "BEKO X30 mali fişi oluşturulamadı." + Environment.NewLine +
                      "Veresiye satış kaydedilmedi."
                    : "Beko X30 satış hatası:" + Environment.NewLine + ex.Message,
                "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Error);
            if (creditSaleAsNakitFiscal)
                BrilaTro.Services.FiscalDiagnosticLog.Error("TORTADOR", "BEKO_CREDIT_FISCAL", "EX", ex.Message);
            return false;
        }
        finally
        {
            try { if (bekoWait is { IsDisposed: false }) bekoWait.Close(); } catch { }
            LeaveYazarkasaUiLock();
        }

        // Any result without Success true, including a null result, falls through to the failure
        // message.
        if (bekoResult is { Success: true })
            return true;

        var caption = "Ödeme";
        string message;
        // Credit-sale wording: a device message containing "mali kısım" or "KDV oranı" is shown as
        // is, with the not-saved suffix. TIMEOUT, BASKET_QUEUED and DEVICE_DISCONNECTED phases,
        // compared case-insensitively, get the cannot-verify, do-not-resend warning. Anything else
        // gets the generic message.
        if (creditSaleAsNakitFiscal)
        {
            caption = "Yazarkasa";
            var phase = bekoResult?.Phase;
            var isDeviceUncertain =
                string.Equals(phase, "TIMEOUT", StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "BASKET_QUEUED", StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "DEVICE_DISCONNECTED", StringComparison.OrdinalIgnoreCase);
            var body = bekoResult?.Message;
            if (!string.IsNullOrWhiteSpace(body) &&
                (body.IndexOf("mali kısım", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 body.IndexOf("KDV oranı", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                message = body + Environment.NewLine + "Veresiye satış kaydedilmedi.";
            }
            else if (isDeviceUncertain)
            {
                message = "Mali işlem sonucu doğrulanamadı." + Environment.NewLine +
                          "Yazarkasa fişini kontrol etmeden işlemi tekrar göndermeyiniz.";
            }
            else
            {
                message = "BEKO X30 mali fişi oluşturulamadı." + Environment.NewLine +
                          "Veresiye satış kaydedilmedi.";
            }
        }
        else if (creditCard && bekoResult is { IsDefinitePaymentFailure: true })
        {
            message = "Ödeme alınamadı. Lütfen tekrar deneyiniz.";
        }
        else
        {
            message = bekoResult != null && !string.IsNullOrWhiteSpace(bekoResult.Message)
                ? bekoResult.Message
                : "Beko X30 mali işlem başarısız. Satış kaydedilmedi.";
        }

        // For non-credit sales, a message mentioning "mali kısım" or "KDV oranı" switches the
        // caption from "Ödeme" to "Yazarkasa".
        if (!creditSaleAsNakitFiscal && !string.IsNullOrWhiteSpace(message) &&
            (message.IndexOf("mali kısım", StringComparison.OrdinalIgnoreCase) >= 0 ||
             message.IndexOf("KDV oranı", StringComparison.OrdinalIgnoreCase) >= 0))
        {
            caption = "Yazarkasa";
        }

        TortadorMessageBox.Show(this, message, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);

        return false;
    }

    /// <summary>Beko / Hugin cari tahsilat — mali fiş kapanmadan yerel tahsilat kaydedilmez.</summary>
    private bool TryFiscalCollectionBeforeLocalSave(
        Models.Customer? customer,
        CustomerCollectionResult collected)
    {
        // Beko X30 is checked before Hugin; with neither active, the collection is saved locally
        // without a fiscal document.
        if (!YazarkasaIniStore.UseFiscalDevice())
            return true;

        if (YazarkasaIniStore.IsBekoX30YazarkasaActive())
            return TryBekoCollectionBeforeLocalSave(customer, collected);

        if (YazarkasaIniStore.IsHuginYazarkasaActive())
            return TryHuginCollectionBeforeLocalSave(customer, collected);

        return true;
    }

    /// <summary>Beko X30 — POS satışıyla aynı BekoX30FiscalService.</summary>
    private bool TryBekoCollectionBeforeLocalSave(
        Models.Customer? customer,
        CustomerCollectionResult collected)
    {
        if (!YazarkasaIniStore.UseFiscalDevice() || !YazarkasaIniStore.IsBekoX30YazarkasaActive())
            return true;

        // A null collection or a zero or negative amount needs no fiscal document and is let
        // through.
        if (collected == null || collected.Amount <= 0)
            return true;

        // Identity sent to the device is the trimmed TCKN when present, otherwise the trimmed tax
        // number, otherwise an empty string.
        var currentIdentity =
            !string.IsNullOrWhiteSpace(customer?.Tckn)
                ? customer!.Tckn!.Trim()
                : (customer?.VergiNo ?? "").Trim();

        var cash = collected.CashAmount;
        var card = collected.CardAmount;
        // When the collection carries no split, the whole Amount goes to one side by PaymentType:
        // "Card" in any case goes to card, and any other value goes to cash. For example, Amount
        // 250 with type "card" gives card 250 and cash 0.
        if (cash <= 0 && card <= 0)
        {
            if (string.Equals(collected.PaymentType, "Card", StringComparison.OrdinalIgnoreCase))
                card = collected.Amount;
            else
                cash = collected.Amount;
        }

        BrilaTro.Services.BekoX30FiscalResult? bekoResult = null;
        Forms.YazarkasaConnectingForm? bekoWait = null;

        EnterYazarkasaUiLock();
        try
        {
            // As in the Beko sale, the call runs on the UI thread after the wait form is shown;
            // the customer name falls back to the customer's FullName when the collection has
            // none.
            bekoWait = new Forms.YazarkasaConnectingForm("Beko X30");
            bekoWait.SetStatus(
                card > 0 && cash <= 0
                    ? "Cari tahsilat (kredi kartı) yazarkasaya gönderiliyor"
                    : cash > 0 && card > 0
                        ? "Cari tahsilat (parçalı) yazarkasaya gönderiliyor"
                        : "Cari tahsilat (nakit) yazarkasaya gönderiliyor");
            bekoWait.Show(this);
            Application.DoEvents();

            bekoResult = BrilaTro.Services.BekoX30FiscalService.Instance.SendCurrentAccountCollection(
                collected.CustomerName ?? customer?.FullName,
                currentIdentity,
                cash,
                card);
        }
        catch (Exception ex)
        {
            TortadorMessageBox.Show(this,
                "Beko X30 cari tahsilat hatası:" + Environment.NewLine + ex.Message,
                "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        finally
        {
            try { if (bekoWait is { IsDisposed: false }) bekoWait.Close(); } catch { }
            LeaveYazarkasaUiLock();
        }

        // Only Success true passes; otherwise the device message or a default is shown and the
        // local collection is refused.
        if (bekoResult is { Success: true })
            return true;

        var message =
            bekoResult != null && !string.IsNullOrWhiteSpace(bekoResult.Message)
                ? bekoResult.Message
                : "Beko X30 mali işlem başarısız. Tahsilat kaydedilmedi.";

        TortadorMessageBox.Show(this, message, "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }

    /// <summary>Yalnız Hugin — nakit cari tahsilat yazarkasaya gönderilir; kart/karma bilerek kapalı.</summary>
    private bool TryHuginCollectionBeforeLocalSave(
        Models.Customer? customer,
        CustomerCollectionResult collected)
    {
        if (!YazarkasaIniStore.UseFiscalDevice() || !YazarkasaIniStore.IsHuginYazarkasaActive())
            return true;

        if (collected == null || collected.Amount <= 0)
            return true;

        // Same split rule as the Beko collection: with no split, PaymentType decides which side
        // gets the whole Amount.
        var cash = collected.CashAmount;
        var card = collected.CardAmount;
        if (cash <= 0 && card <= 0)
        {
            if (string.Equals(collected.PaymentType, "Card", StringComparison.OrdinalIgnoreCase))
                card = collected.Amount;
            else
                cash = collected.Amount;
        }

        if (card > 0)
            return true; // Kart / parçalı — yazarkasaya gönderilmez

        if (cash <= 0)
            return true;

        // Reachability is checked before the probe, so an offline register lets the cash
        // collection be saved without a fiscal document, while a reachable one in any blocking
        // state refuses it.
        if (!CheckCashRegisterReachableSync())
            return true; // Yazarkasa hazır değil — yerel kayıt

        BrilaTro.Services.HuginPcLinkOpenDocument.ProbeResult probe;
        try
        {
            // The probe checks here are stricter than for sales: a resume state, a captured or
            // uncertain payment, or any open document blocks the collection, with no offer to
            // resume or close.
            probe = BrilaTro.Services.HuginPcLinkOpenDocument.Probe();
        }
        catch (Exception ex)
        {
            TortadorMessageBox.Show(this,
                "Hugin durum sorgusu başarısız:" + Environment.NewLine + ex.Message,
                "Hugin Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        if (probe == null || !probe.TransportOk)
        {
            TortadorMessageBox.Show(this,
                "Hugin yazarkasaya ulaşılamadı. Cari tahsilat başlatılamadı.",
                "Hugin Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        if (probe.NeedsResume)
        {
            TortadorMessageBox.Show(this,
                "Hugin yazarkasada rulo kağıdı bitmiş veya kapak açık. Lütfen yazarkasayı kontrol ediniz.",
                "Hugin Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        if (probe.HasCapturedCard || probe.PaymentUncertain)
        {
            TortadorMessageBox.Show(this,
                "Hugin yazarkasada önceki işlemden kalan belirsiz veya kartlı kayıt var. Yeni cari tahsilat başlatılamadı.",
                "Hugin Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        if (probe.HasOpenDocument)
        {
            TortadorMessageBox.Show(this,
                "Hugin yazarkasada açık belge bulunmaktadır. Yeni cari tahsilat başlatılamadı.",
                "Hugin Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // Device data for the charge is built from the customer and the cash amount before the
        // lock is taken; a build failure shows its own error text when present.
        if (!BrilaTro.Services.HuginPcLinkChargeAccount.TryBuildSourceFromCustomer(
                customer,
                cash,
                out var source,
                out var prepareError))
        {
            TortadorMessageBox.Show(this,
                string.IsNullOrWhiteSpace(prepareError)
                    ? "Hugin cari tahsilat bilgisi hazırlanamadı."
                    : prepareError,
                "Hugin Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        BrilaTro.Services.HuginPcLinkChargeAccount.Result? chargeResult = null;
        Forms.YazarkasaConnectingForm? chargeWait = null;

        EnterYazarkasaUiLock();
        try
        {
            chargeWait = new Forms.YazarkasaConnectingForm("Hugin");
            // Same pattern as the Hugin close: cancel is disabled, and the background Execute is
            // polled every 25 ms while the form is kept visible.
            chargeWait.PreventUserCancel = true;
            chargeWait.SetStatus("Nakit cari tahsilat yazarkasaya gönderiliyor...");
            chargeWait.Show(this);
            Application.DoEvents();

            var task = Task.Run(() =>
            {
                return BrilaTro.Services.HuginPcLinkChargeAccount.Execute(source);
            });

            while (!task.IsCompleted)
            {
                Application.DoEvents();
                if (chargeWait is { IsDisposed: false, Visible: false })
                    chargeWait.Show(this);
                Thread.Sleep(25);
            }

            chargeResult = task.GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            TortadorMessageBox.Show(this,
                "Hugin nakit cari tahsilat hatası:" + Environment.NewLine + ex.Message,
                "Hugin Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        finally
        {
            try { if (chargeWait is { IsDisposed: false }) chargeWait.Close(); } catch { }
            LeaveYazarkasaUiLock();
        }

        // Success needs both ApiSuccess and a non-empty receipt number; the document id, receipt
        // number and "Printed" status are then written onto the collection object.
        if (chargeResult is { ApiSuccess: true } &&
            !string.IsNullOrWhiteSpace(chargeResult.ReceiptNo))
        {
            collected.HuginDocumentId = chargeResult.DocumentId;
            collected.HuginReceiptNo = chargeResult.ReceiptNo;
            collected.HuginStatus = "Printed";
            return true;
        }

        var message =
            chargeResult != null && !string.IsNullOrWhiteSpace(chargeResult.Error)
                ? chargeResult.Error
                : "Hugin cari tahsilat işlemi tamamlanamadı. Tahsilat kaydedilmedi.";

        TortadorMessageBox.Show(this, message, "Hugin Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }

    /// <summary>
    /// Paygo: mali fiş ve ödeme yazarkasaya gönderilir; kalan tutar kapanırsa yerel kayıt yapılabilir.
    /// </summary>
    private bool TryPaygoFiscalSaleBeforeLocalSave(bool creditCard)
    {
        // Only the Paygo flag is checked here; with Paygo inactive the sale goes straight to local
        // save.
        if (!YazarkasaIniStore.IsPaygoYazarkasaActive())
            return true;

        var cartLines = BuildCartLines();
        if (cartLines.Count == 0)
        {
            TortadorMessageBox.Show(this, "Sepet boş, satış kaydedilemedi.", "POS", MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        // The cart is read again through BuildPaygoSaleLinesFromCart, which drops lines with zero
        // or negative quantity, so a cart with lines can still yield no Paygo lines and is stopped
        // here.
        var paygoLines = BuildPaygoSaleLinesFromCart();
        if (paygoLines is not { Count: > 0 })
        {
            TortadorMessageBox.Show(this, "Sepet boş, satış kaydedilemedi.", "POS", MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        var paymentAmount = ParseLabelMoney(lblGrandValue?.Text);
        if (paymentAmount <= 0)
        {
            TortadorMessageBox.Show(this, "Ödeme tutarı geçersiz.", "Yazarkasa", MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        // The flag is read once. When a receipt is already open from an earlier attempt, only the
        // payment is sent through PrintReceiptDoPayment. Otherwise the full receipt with lines is
        // printed with requireFullySettled false, and the remaining amount is checked below.
        var wasOpenReceiptResume = _paygoOpenReceiptAwaitingPayment;

        BrilaTro.Services.PaygoConnectResult? openResult;
        bool cancelled;
        Exception? openFailure;

        if (wasOpenReceiptResume)
        {
            openResult = RunPaygoPrintReceiptDialog(
                () => BrilaTro.Services.PaygoFiscalService.Instance.PrintReceiptDoPayment(creditCard, paymentAmount),
                creditCard
                    ? "Kredi kartı ödemesi yazarkasaya gönderiliyor"
                    : "Nakit ödeme yazarkasaya gönderiliyor",
                out cancelled,
                out openFailure);
        }
        else
        {
            openResult = RunPaygoPrintReceiptDialog(
                () => BrilaTro.Services.PaygoFiscalService.Instance.PrintFiscalReceipt(
                    creditCard,
                    paygoLines,
                    paymentAmount,
                    requireFullySettled: false),
                creditCard
                    ? "Kredi kartı fişi yazarkasaya gönderiliyor"
                    : "Nakit fiş yazarkasaya gönderiliyor",
                out cancelled,
                out openFailure);
        }

        // A cancelled wait returns a null result, so ShouldOfferPaygoRetryOrVoid gets null and
        // answers with creditCard. A cancelled card sale, or any cancel while resuming, marks the
        // receipt as awaiting payment so the next attempt sends only the payment; a cancelled
        // fresh cash sale leaves the flag false.
        if (cancelled)
        {
            if (wasOpenReceiptResume || ShouldOfferPaygoRetryOrVoid(creditCard, openResult))
            {
                _paygoOpenReceiptAwaitingPayment = true;
                TortadorMessageBox.Show(this,
                    "Yazarkasa işlemi iptal edildi. Ödeme alınamadı; nakit veya kart ile tekrar deneyin.",
                    "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                TortadorMessageBox.Show(this, "Yazarkasa işlemi iptal edildi. Satış kaydedilmedi.", "Yazarkasa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            return false;
        }

        if (openFailure != null)
        {
            TortadorMessageBox.Show(this, "Yazarkasa satış hatası:" + Environment.NewLine + openFailure.Message,
                "Yazarkasa",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        // Paper-out is checked before Ok: the retry loop decides the outcome, and its return value
        // becomes this method's result.
        if (openResult != null && BrilaTro.Services.PaygoStatusCodes.IsPaperOut(openResult.Status))
            return TryCompletePaygoPaperOutUntilSettled(creditCard, paygoLines, paymentAmount, wasOpenReceiptResume);

        if (openResult is { Ok: true })
        {
            // An Ok receipt with money still due is not saved: the cashier is told, the open
            // receipt is voided, and the flag is cleared so the next attempt starts a new receipt.
            if (!BrilaTro.Services.PaygoStatusCodes.IsRemainAmountSettled(openResult.RemainAmount))
            {
                _paygoOpenReceiptAwaitingPayment = true;
                PromptPaygoRetryPaymentOrVoidReceipt(openResult);
                TryVoidPaygoOpenReceipt();
                _paygoOpenReceiptAwaitingPayment = false;
                return false;
            }

            // Fully settled: clearing the flag means the next sale prints a fresh receipt.
            _paygoOpenReceiptAwaitingPayment = false;
            return true;
        }

        // A failure that falls under the retry-or-void rule, or any failure while resuming, also
        // ends with the open receipt voided. TryVoidPaygoOpenReceipt reports a failed void itself,
        // and this method returns false either way.
        if (ShouldOfferPaygoRetryOrVoid(creditCard, openResult) || wasOpenReceiptResume)
        {
            PromptPaygoRetryPaymentOrVoidReceipt(openResult);
            TryVoidPaygoOpenReceipt();
            _paygoOpenReceiptAwaitingPayment = false;
            return false;
        }

        // Reaching here requires wasOpenReceiptResume false, so the flag stays false; the device
        // message or the described PAYMENT status is shown.
        TortadorMessageBox.Show(this,
            openResult?.Message ?? BrilaTro.Services.PaygoStatusCodes.Describe("PAYMENT", openResult?.Status),
            "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);

        return false;
    }

    /// <summary>
    /// Decides whether a failed or cancelled attempt goes down the pay-or-void path. With no
    /// result, a card sale does and a cash sale does not; paper-out never does, since it has its
    /// own loop; a payment-not-taken status always does; any other non-empty status does only for
    /// card sales.
    /// </summary>
    private static bool ShouldOfferPaygoRetryOrVoid(
        bool creditCard,
        BrilaTro.Services.PaygoConnectResult? openResult)
    {
        if (openResult == null)
            return creditCard;

        if (BrilaTro.Services.PaygoStatusCodes.IsPaperOut(openResult.Status))
            return false;

        if (BrilaTro.Services.PaygoStatusCodes.IsPaymentNotTaken(openResult.Status))
            return true;

        return creditCard && !string.IsNullOrWhiteSpace(openResult.Status);
    }

    /// <summary>The cart lines as Paygo receipt lines; the service fee line goes on the receipt too.</summary>
    private List<BrilaTro.Services.PaygoSaleLine> BuildPaygoSaleLinesFromCart()
    {
        // Each call re-reads the cart; null lines and lines with quantity zero or less are
        // skipped, and LineTotal is not copied, unlike the Beko lines.
        var lines = new List<BrilaTro.Services.PaygoSaleLine>();
        foreach (var line in BuildCartLines())
        {
            if (line == null || line.Quantity <= 0m) continue;
            lines.Add(new BrilaTro.Services.PaygoSaleLine
            {
                ProductName = line.ProductName,
                Barcode = line.Barcode,
                Quantity = line.Quantity,
                UnitPrice = line.UnitPrice,
                VatRate = line.VatRate,
                FiscalSectionNo = line.FiscalSectionNo
            });
        }
        return lines;
    }

    /// <summary>
    /// Runs one Paygo receipt call off the UI thread behind the connecting window. The cashier
    /// may cancel the wait; the call itself is left to finish.
    /// </summary>
    private BrilaTro.Services.PaygoConnectResult? RunPaygoPrintReceiptDialog(
        Func<BrilaTro.Services.PaygoConnectResult> work,
        string status,
        out bool cancelled,
        out Exception? failure)
    {
        // The outs are reset first so every return path leaves them defined: a cancel returns null
        // with cancelled true, and an exception returns null with failure set.
        cancelled = false;
        failure = null;
        Forms.YazarkasaConnectingForm? wait = null;
        EnterYazarkasaUiLock();
        try
        {
            wait = new Forms.YazarkasaConnectingForm("Paygo");
            wait.SetStatus(status);
            wait.Show(this);
            Application.DoEvents();
            var task = Task.Run(work);
            while (!task.IsCompleted)
            {
                Application.DoEvents();
                // Disposing the wait window counts as a cancel, the same as its own cancel flag.
                if (wait.IsDisposed || wait.WasCancelled)
                {
                    cancelled = true;
                    return null;
                }
                Thread.Sleep(25);
            }
            // GetResult rethrows a task exception without AggregateException wrapping, so the
            // catch below records the original exception.
            return task.GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            failure = ex;
            return null;
        }
        finally
        {
            // The form close is guarded so the UI lock is always released.
            try { if (wait is { IsDisposed: false }) wait.Close(); } catch { }
            LeaveYazarkasaUiLock();
        }
    }

    /// <summary>Tells the cashier the payment was not taken; the caller then voids the open receipt.</summary>
    private void PromptPaygoRetryPaymentOrVoidReceipt(BrilaTro.Services.PaygoConnectResult? openResult)
    {
        // The reason is the device message when present, otherwise the described PAYMENT status;
        // an empty reason leaves only the fixed lines.
        string reason = openResult != null && !string.IsNullOrWhiteSpace(openResult.Message)
            ? openResult.Message
            : BrilaTro.Services.PaygoStatusCodes.Describe("PAYMENT", openResult?.Status);
        TortadorMessageBox.Show(this,
            "Ödeme alınamadı." + (string.IsNullOrWhiteSpace(reason) ? string.Empty : Environment.NewLine + reason)
            + Environment.NewLine + "Yazarkasadaki açık fiş iptal edilecek; satışı nakit veya kart ile tekrar deneyin.",
            "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>Cancels the receipt left open on the Paygo device; a failure is only reported.</summary>
    private void TryVoidPaygoOpenReceipt()
    {
        // The cancel and failure outs are discarded: a cancelled wait or an exception both give
        // null, which counts as a failed void and shows the check-the-device warning.
        BrilaTro.Services.PaygoConnectResult? result = null;
        try
        {
            result = RunPaygoPrintReceiptDialog(
                () => BrilaTro.Services.PaygoFiscalService.Instance.CancelOpenReceipt(),
                "Açık fiş iptal ediliyor",
                out _,
                out _);
        }
        catch { }
        if (result is not { Ok: true })
            TortadorMessageBox.Show(this,
                result?.Message ?? "Yazarkasadaki açık fiş iptal edilemedi. Lütfen cihazdan kontrol edin.",
                "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Fingerprints are compared ordinally; an empty or whitespace fingerprint computed from the
    /// current JSON never matches, even against an equally empty stored one.
    /// </summary>
    private static bool IsSameHuginSaleFingerprint(string currentCompleteJson, string storedFingerprint)
    {
        var fingerprint = BrilaTro.Services.HuginPcLinkPending.ComputeFingerprint(currentCompleteJson);
        return !string.IsNullOrWhiteSpace(fingerprint)
            && string.Equals(fingerprint, storedFingerprint, StringComparison.Ordinal);
    }

    /// <summary>
    /// Paper ran out in the middle of a Hugin receipt: once the cashier has loaded paper the
    /// document is resumed. True when the resume call ran; resumeDone tells whether the device
    /// finished the receipt.
    /// </summary>
    private bool TryHuginPaperResumeUi(string documentId, out bool resumeDone)
    {
        // The cashier must confirm the paper is loaded; "Fişe Devam Et" is the default button, and
        // any other answer returns false with resumeDone false.
        resumeDone = false;
        if (TortadorMessageBox.Show(this,
                "Yazarkasada kağıt bitti veya kapak açık. Kağıdı takıp kapağı kapattıktan sonra fişe devam edin.",
                "Hugin Yazarkasa", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button1, "Fişe Devam Et", "Vazgeç") != DialogResult.OK)
            return false;

        BrilaTro.Services.HuginPcLinkResume.Result? result;
        try
        {
            result = RunHuginRecoveryWork("Hugin fişe devam ediliyor...", () => BrilaTro.Services.HuginPcLinkResume.Execute(documentId));
        }
        catch (Exception ex)
        {
            TortadorMessageBox.Show(this, "Hugin fişe devam edilemedi." + Environment.NewLine + ex.Message,
                "Hugin Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // A result flagged Uncertain shows HuginPcLinkResume.UnverifiedMessage instead of the
        // device error; any other failure shows the error text or a default.
        resumeDone = result is { Success: true };
        if (!resumeDone)
            TortadorMessageBox.Show(this,
                result is { Uncertain: true } ? BrilaTro.Services.HuginPcLinkResume.UnverifiedMessage
                    : result?.ErrorMessage ?? "Hugin fişi tamamlanamadı.",
                "Hugin Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return true;
    }

    /// <summary>
    /// Shows the Paygo paper-out message as an error box with a single "Tamam" button; being
    /// static, it needs only an owner window.
    /// </summary>
    private static void ShowPaygoPaperOutPanel(IWin32Window owner)
    {
        TortadorMessageBox.Show(
            owner,
            BrilaTro.Services.PaygoStatusCodes.PaperOutUserMessage,
            "Dikkat — Yazarkasa Kağıdı Bitti",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error,
            MessageBoxDefaultButton.Button1,
            "Tamam",
            null,
            true);
    }

    /// <summary>Kağıt bittiğinde kalan tutar kapanana kadar fişi tamamlamayı yeniden dener.</summary>
    private bool TryCompletePaygoPaperOutUntilSettled(
        bool creditCard,
        IReadOnlyList<BrilaTro.Services.PaygoSaleLine> paygoLines,
        decimal paymentAmount,
        bool openReceiptPaymentOnly)
    {
        // Loops until a retry both succeeds and settles the remaining amount; a cancel or an
        // exception leaves the loop without saving, and a non-paper-out failure leads back to the
        // paper-out panel.
        while (true)
        {
            // The panel is shown at the top of every pass, so the cashier sees it again after each
            // failed or unsettled retry.
            ShowPaygoPaperOutPanel(this);

            // If a retry is already marked as running, this pass skips the device call and shows
            // the panel again.
            if (_paygoPaperOutPrintBusy)
                continue;

            // The busy flag is set before the call and cleared in finally, including on the early
            // returns.
            _paygoPaperOutPrintBusy = true;
            BrilaTro.Services.PaygoConnectResult? retryResult = null;
            try
            {
                // openReceiptPaymentOnly passes on whether the interrupted attempt was only the
                // payment for an already open receipt; requireFullySettled stays false, so
                // settlement is checked here.
                retryResult = RunPaygoPrintReceiptDialog(
                    () => BrilaTro.Services.PaygoFiscalService.Instance.CompletePendingReceipt(
                        creditCard,
                        paygoLines,
                        paymentAmount,
                        openReceiptPaymentOnly,
                        requireFullySettled: false),
                    "Yazarkasa fişi tamamlanıyor",
                    out var cancelled,
                    out var failure);

                if (cancelled)
                    return false;

                if (failure != null)
                    return false;

                // The sale is allowed only when the result is Ok and the remaining amount is
                // settled; only then is the open-receipt flag cleared.
                if (retryResult is { Ok: true, } &&
                    BrilaTro.Services.PaygoStatusCodes.IsRemainAmountSettled(retryResult.RemainAmount))
                {
                    _paygoOpenReceiptAwaitingPayment = false;
                    return true;
                }

                // A paper-out result, an Ok result that still leaves money due, or a null result
                // also fall out of this block and loop back to the panel, the same as this
                // continue.
                if (retryResult is { } failed
                    && !BrilaTro.Services.PaygoStatusCodes.IsPaperOut(failed.Status))
                {
                    continue;
                }
            }
            finally
            {
                _paygoPaperOutPrintBusy = false;
            }
        }
    }
}
