/*
 * Drives a fiscal cash register through the native InposExt bindings: connecting, cashier login,
 * sales, single and split payments, cancellation, department lookup and X/Z reports. Every device
 * call is marshalled through RunOnStaThread onto one invisible WinForms form that runs its own STA
 * message loop. Long waits call Pump to keep that loop processing messages, which also lets other
 * queued calls run nested; _fiscalSaleRunning turns such nested sale calls into INPOS_BUSY. The
 * flags _connected, _loggedIn and _saleReady mirror the device and are resynced from EcrState
 * queries, mostly through PerformExtTestStartup. A sale is StartSale, then AddSaleItem for each
 * line, then either EndSale or AddPayment calls, each followed by a polling loop that judges
 * success, decline or timeout from ECR state and kuruş totals. Those loops publish what they see
 * into the _live* fields under _liveDeviceLock, so the UI thread can call EvaluateSafeCancel and
 * RequestSafeCancel while a payment is in flight.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Inpos;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    /// <summary>
    /// ExtTest ile ayni InPosExt.dll pinvoke cagrilari.
    /// WinForms Application.Run STA thread.
    /// Hybrid x64 InPosExt cagrilari Task.Run/MTA'dan yapilmaz (ExtTest STA main thread).
    /// </summary>
    public sealed class InPosFiscalService
    {
        /// <summary>
        /// Outcome of EvaluateSafeCancel, tested in this order: a bank-approved card payment
        /// outranks everything, then an in-progress bank step, then states where cancelling is
        /// allowed; anything else is Uncertain.
        /// </summary>
        public enum InPosSafeCancelResult { AlreadyApproved = 0, DeviceBusyWithBank = 1, SafeToCancel = 2, Uncertain = 3 }

        /// <summary>
        /// Set to 1 by the first EnsureNativeDllSearchPath call through Interlocked.Exchange, so
        /// the DLL directory and PATH are adjusted once per process even if several threads race on
        /// construction.
        /// </summary>
        private static int _nativePathReady;
        /// <summary>
        /// Lock for creating the singleton in Instance; _instance is created lazily there, and
        /// HasInstance reports whether that has happened without creating it.
        /// </summary>
        private static readonly object InstanceLock = new object();
        private static InPosFiscalService _instance;

        /// <summary>
        /// Lock used only by LastStatus, IsConnected, ApplySettings and CancelConnect; the device
        /// methods read and write the same fields on the STA thread without taking it.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Connection settings; ApplySettings replaces the whole object, while TryInitialize writes
        /// the normalized IP back into it.
        /// </summary>
        private Cfg _cfg = new Cfg();
        /// <summary>
        /// _connected means a native handle was opened with Initialize and not yet closed;
        /// _loggedIn and _saleReady track the cashier login and an open sale on that handle. All
        /// three are reset whenever the handle is closed or a liveness probe fails.
        /// </summary>
        private bool _connected;
        private bool _loggedIn;
        private bool _saleReady;
        /// <summary>
        /// Ends the Initialize retry loop in TryInitialize; CancelConnect sets it from the waiting
        /// screen, and TryInitialize sets it itself after a non-retryable error or a successful
        /// connect.
        /// </summary>
        private bool _closing;
        /// <summary>
        /// Makes ShutdownCore run once; every fresh connect clears it again so a later shutdown
        /// performs the full logout and close.
        /// </summary>
        private bool _shutdownCompleted;
        /// <summary>
        /// Last device error code as text, or a status word; copied into StatusCode when an
        /// operation fails.
        /// </summary>
        private string _lastStatus = "INPOS_READY";
        /// <summary>
        /// _staThread, _staForm and _staThreadId describe the dedicated STA thread that runs every
        /// native call: _staForm is the Invoke target, and _staThreadId lets RunOnStaThread and
        /// Pump tell whether they are already on that thread.
        /// </summary>
        private Thread _staThread;
        private Form _staForm;
        private int _staThreadId;
        /// <summary>
        /// Receipt and Z numbers last reported by the device. They are passed back into SaleState
        /// and ReceiptData calls, and replaced by an empty receipt when a single-payment sale
        /// starts, succeeds or is declined.
        /// </summary>
        private Inpos.InposSaleReceipt _receipt = new Inpos.InposSaleReceipt();
        /// <summary>
        /// Re-entry guard for the sale methods: set inside each method and cleared in its finally
        /// block, it makes a nested call reached through Pump return INPOS_BUSY instead of sending
        /// a second receipt.
        /// </summary>
        private bool _fiscalSaleRunning;
        /// <summary>
        /// True once TryOpenNextSaleAfterPartialFiscal has issued StartSale; cleared when
        /// PreparePartialSaleItemsCore succeeds for the next split sale.
        /// </summary>
        private bool _partialNextSaleIssued;
        /// <summary>
        /// Set just before a card AddPayment or EndSale is sent during FisKesCore; after that point
        /// its exceptions end in FinishCardUncertain instead of CancelSale.
        /// </summary>
        private bool _cardCommandSent;
        /// <summary>
        /// True after the split-payment lines were added to the open sale, so later pieces skip
        /// AddSaleItem; ResetPartialSessionFlags clears it.
        /// </summary>
        private bool _kalemlerYuklendi;
        /// <summary>
        /// Fingerprint and UTC time of the last completed sale; FisKesCore refuses an identical
        /// fingerprint within 4 seconds of it.
        /// </summary>
        private string _lastFiscalFingerprint = string.Empty;
        private DateTime _lastFiscalUtc;
        /// <summary>
        /// Held in a readonly field of the singleton so the delegate passed to SetEcrStateCallback
        /// stays reachable; a delegate referenced only from native code can be garbage collected.
        /// </summary>
        private readonly InposExt.EcrStateChangeCallback _stateCallback;

        /// <summary>
        /// Guards the _live* snapshot so EvaluateSafeCancel, called on the UI thread, sees one
        /// consistent set of states, totals and thresholds written by the polling loops on the STA
        /// thread.
        /// </summary>
        private readonly object _liveDeviceLock = new object();
        /// <summary>
        /// -1 lies outside the device enums and marks a state that has not been read yet; while
        /// these sentinels stand, no SafeToCancel rule matches, so EvaluateSafeCancel reports
        /// Uncertain until a poll has happened.
        /// </summary>
        private volatile Inpos.InposEcrState _liveEcrState = (Inpos.InposEcrState)(-1);
        private volatile Inpos.InposEcrSaleState _liveSaleState = unchecked((Inpos.InposEcrSaleState)(-1));
        private Inpos.InposEcrSaleTotals _liveTotals = new Inpos.InposEcrSaleTotals();
        /// <summary>
        /// The card total before the current payment and the amount sent, both in kuruş;
        /// EvaluateSafeCancel compares the live card total against them to detect a completed card
        /// collection.
        /// </summary>
        private ulong _liveCardBefore;
        private ulong _livePayKurus;
        /// <summary>
        /// Sticky approval flag: UpdateLiveDeviceState can only set it, and only
        /// ResetLiveDeviceState or the start of a new payment wait clears it.
        /// </summary>
        private volatile bool _liveCardApproved;
        /// <summary>
        /// Records whether the payment now being waited on is a card payment.
        /// </summary>
        private volatile bool _liveCreditCardInFlight;
        /// <summary>
        /// Raised by RequestSafeCancel on the UI thread and consumed by the polling loops in
        /// WaitOpenSaleCollection and FinishSingleWithEndSale, which abort their wait when they see
        /// it.
        /// </summary>
        private volatile bool _safeCancelRequested;
        /// <summary>
        /// Milliseconds that ExtendActiveWait adds to the 180 s or 90 s limit of
        /// WaitOpenSaleCollection. That limit is computed once when the wait begins, and
        /// ResetLiveDeviceState sets this back to 0.
        /// </summary>
        private volatile int _extraWaitMs;

        /// <summary>
        /// Builds the "key=value; " device summary that prefixes many diagnostic log entries; an
        /// empty or missing model setting is written as NotConfigured.
        /// </summary>
        private string InPosDeviceData()
        {
            // ReadInposModel is called twice, once for the test and once for the value, and each
            // call opens the ini store again.
            return "Model=" + (string.IsNullOrWhiteSpace(ReadInposModel()) ? "NotConfigured" : ReadInposModel()) +
                "; IP=" + (_cfg.Ip ?? string.Empty) +
                "; Port=" + _cfg.Port.ToString(CultureInfo.InvariantCulture) +
                "; Serial=" + (_cfg.SicilNo ?? string.Empty) +
                "; ApplicationNo=" + _cfg.UygulamaNo.ToString(CultureInfo.InvariantCulture) +
                "; TimeoutMs=" + _cfg.TimeoutMs.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the Model key of the InPOS section, trimmed; any failure to open or read the ini
        /// yields an empty string rather than an exception.
        /// </summary>
        private static string ReadInposModel()
        {
            try
            {
                return (YazarkasaIniStore.Open().Read("InPOS", "Model", "") ?? string.Empty).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes one INPOS diagnostic entry with the ECR and sale state, the three totals
        /// converted from kuruş and the current receipt numbers. Outcomes FAIL and TIMEOUT, in any
        /// letter case, are logged at ERROR level and everything else at INFO.
        /// </summary>
        private void LogInposState(string operation, string outcome, InposEcrState ecr, InposEcrSaleState sale, InposEcrSaleTotals totals, string extra = null)
        {
            bool isError = string.Equals(outcome, "FAIL", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(outcome, "TIMEOUT", StringComparison.OrdinalIgnoreCase);
            FiscalDiagnosticLog.Write(isError ? "ERROR" : "INFO", "INPOS", operation, outcome,
                "EcrState=" + ecr + "; SaleState=" + sale + "; " +
                FiscalDiagnosticLog.FromKurus("AmountToPay", totals.amountToPay) + "; " +
                FiscalDiagnosticLog.FromKurus("Cash", totals.cashPaymentAmount) + "; " +
                FiscalDiagnosticLog.FromKurus("Card", totals.creditCardPaymentAmount) +
                "; ReceiptNo=" + _receipt.receiptNo.ToString(CultureInfo.InvariantCulture) +
                "; ZNo=" + _receipt.zNo.ToString(CultureInfo.InvariantCulture) +
                (string.IsNullOrEmpty(extra) ? string.Empty : "; " + extra));
        }

        /// <summary>
        /// Returns the live snapshot to the -1 sentinels and zero totals, withdraws any pending
        /// cancel request and drops the extra wait time; FisKesCore calls this before each new
        /// receipt.
        /// </summary>
        internal void ResetLiveDeviceState()
        {
            lock (_liveDeviceLock)
            {
                _liveEcrState = (Inpos.InposEcrState)(-1);
                _liveSaleState = unchecked((Inpos.InposEcrSaleState)(-1));
                _liveTotals = new Inpos.InposEcrSaleTotals();
                _liveCardBefore = 0;
                _livePayKurus = 0;
                _liveCardApproved = false;
                _liveCreditCardInFlight = false;
                _safeCancelRequested = false;
                _extraWaitMs = 0;
            }
        }

        /// <summary>
        /// Publishes one poll result for EvaluateSafeCancel. cardApproved is OR-ed into the flag,
        /// so a poll that cannot confirm approval never undoes an earlier confirmation.
        /// </summary>
        internal void UpdateLiveDeviceState(Inpos.InposEcrState ecr, Inpos.InposEcrSaleState sale, Inpos.InposEcrSaleTotals totals, ulong cardBefore, ulong payKurus, bool cardApproved)
        {
            lock (_liveDeviceLock)
            {
                _liveEcrState = ecr;
                _liveSaleState = sale;
                _liveTotals = totals;
                _liveCardBefore = cardBefore;
                _livePayKurus = payKurus;
                if (cardApproved)
                    _liveCardApproved = true;
            }
        }

        public void ExtendActiveWait(int additionalSeconds)
        {
            // Math.Max turns a negative argument into 0, so the extra time only grows. For
            // example, two calls with 30 let the next card WaitOpenSaleCollection run up to 180000
            // + 60000 ms.
            _extraWaitMs += Math.Max(0, additionalSeconds) * 1000;
            LogSale($"Active wait extended by user interface timer: +{additionalSeconds}s.");
        }

        /// <summary>
        /// Only raises a flag; the running poll loop notices it at the start of its next round,
        /// after the current round's device calls and pause.
        /// </summary>
        public void RequestSafeCancel()
        {
            _safeCancelRequested = true;
            LogSale("Safe cancel requested via UI.");
        }

        /// <summary>
        /// Classifies the current payment from the live snapshot without calling the device, so it
        /// can run on the UI thread while the STA thread is blocked in a payment wait. canCancelNow
        /// is true only for SafeToCancel.
        /// </summary>
        public InPosSafeCancelResult EvaluateSafeCancel(out string message, out bool canCancelNow)
        {
            lock (_liveDeviceLock)
            {
                // 1. Kart tahsilati banka tarafindan onaylandi
                if (_liveCardApproved || (_livePayKurus > 0 && CardCollectionIncreased(_liveCardBefore, _liveTotals.creditCardPaymentAmount, _livePayKurus)))
                {
                    // Approval holds when the flag is set, or when the card total grew by at least
                    // the amount sent less one kuruş. Example: before 1000, amount 2500 and now
                    // 3499 gives 2499 + 1 >= 2500.
                    canCancelNow = false;
                    message = "Kart tahsilatı banka tarafından onaylanmıştır! Satış iptal edilemez, fiş tamamlanıyor...";
                    return InPosSafeCancelResult.AlreadyApproved;
                }

                // 2. SDK döngüsü aktif ve banka işlemi sürüyor
                if (_fiscalSaleRunning && IsOpenSaleCardWork(_liveEcrState, _liveSaleState))
                {
                    // Requires both a sale method that is running and a bank or card state from
                    // IsOpenSaleCardWork; the message tells the operator to cancel on the device
                    // itself.
                    canCancelNow = false;
                    message = "Yazarkasa POS cihazı şu anda banka provizyon / kart işlemi yapmaktadır.\n\n" +
                              "İşlem güvenliği için kart çekimini iptal etmek istiyorsanız lütfen YAZARKASA CİHAZI ÜZERİNDEKİ KIRMIZI [İPTAL] TUŞUNA basınız.\n\n" +
                              "Cihaz işlemi sonlandırdığında ekran otomatik güncellenecektir.";
                    return InPosSafeCancelResult.DeviceBusyWithBank;
                }

                // 3. Kart ödemesi iptal edilmiş, cihaz ödeme bekliyor veya ana menüde (kart tahsilatı yok)
                if (_liveEcrState == InposEcrState.InposEcrSaleWithCardPaymentCanceled ||
                    (_liveEcrState == InposEcrState.InposEcrSaleStarted && _liveSaleState == InposEcrSaleState.InposSaleWaitingForSalePayment &&
                    _liveTotals.creditCardPaymentAmount <= _liveCardBefore) ||
                    (_liveEcrState == InposEcrState.InposEcrMainMenu && _liveSaleState == InposEcrSaleState.InposSaleIdle &&
                    _liveTotals.creditCardPaymentAmount <= _liveCardBefore))
                {
                    // Reached when the device reports a cancelled card payment, or when it waits
                    // for payment or is back at the main menu with no card total above the
                    // pre-payment value; the <= test means any increase rules this case out.
                    canCancelNow = true;
                    message = "İşlem güvenli şekilde iptal edilebilir. Sepetiniz korunacaktır.";
                    return InPosSafeCancelResult.SafeToCancel;
                }

                // 4. Belirsiz / Timeout / Bağlantı Koptu
                canCancelNow = false;
                // Everything else ends here, including the -1 "not read yet" states and timeouts;
                // the receipt is left untouched.
                message = "Cihaz ile bağlantı veya durum doğrulanamadı. Lütfen yazarkasa ekranını kontrol ediniz. Fiş iptal edilmedi.";
                return InPosSafeCancelResult.Uncertain;
            }
        }

        /// <summary>
        /// Shows the dialog that fits EvaluateSafeCancel's result, parented to the wait window when
        /// one is given. Returns true only for SafeToCancel when the operator chose Yes, in which
        /// case RequestSafeCancel has been raised; No is the default button.
        /// </summary>
        public bool TryPromptSafeCancel(System.Windows.Forms.IWin32Window owner, System.Windows.Forms.IWin32Window waitWindow)
        {
            var parent = waitWindow ?? owner;
            var res = EvaluateSafeCancel(out var statusMsg, out bool canCancel);

            if (res == InPosSafeCancelResult.AlreadyApproved)
            {
                TortadorMessageBox.Show(parent,
                    "Ödeme banka tarafından onaylanmıştır!\n" +
                    "Satış iptal edilemez, fiş tamamlanıyor...",
                    "Yazarkasa",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return false;
            }

            if (res == InPosSafeCancelResult.DeviceBusyWithBank)
            {
                TortadorMessageBox.Show(parent, statusMsg,
                    "Banka İletişimi Sürüyor",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return false;
            }

            if (res == InPosSafeCancelResult.SafeToCancel)
            {
                var prompt = TortadorMessageBox.Show(parent,
                    "Kart işlemi iptal edilsin mi?\n\n(Sepetiniz korunacak ve silinmeyecektir.)",
                    "Fiş İptali",
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Question,
                    System.Windows.Forms.MessageBoxDefaultButton.Button2);
                if (prompt == System.Windows.Forms.DialogResult.Yes)
                {
                    RequestSafeCancel();
                    return true;
                }
                return false;
            }

            // Belirsiz / Timeout / Bağlantı kopmuş durum - fişi iptal etme, sadece bilgilendir
            TortadorMessageBox.Show(parent, statusMsg,
                "Durum Belirsiz",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Lets callers check for the singleton without creating it, and so without touching the
        /// native DLL path.
        /// </summary>
        public static bool HasInstance
        {
            get { return _instance != null; }
        }

        public static InPosFiscalService Instance
        {
            get
            {
                // Double-checked locking: the unlocked test skips the lock once the instance
                // exists, and the second test inside the lock stops two racing threads from both
                // constructing it.
                if (_instance == null)
                {
                    lock (InstanceLock)
                    {
                        if (_instance == null)
                            _instance = new InPosFiscalService();
                    }
                }
                return _instance;
            }
        }

        private InPosFiscalService()
        {
            // The DLL search path is set before any InposExt call can load the native library.
            EnsureNativeDllSearchPath();
            // The callback ignores its ecr and state arguments; this class reads device state by
            // polling instead.
            _stateCallback = delegate(int ecr, int state) { };
        }

        public string LastStatus
        {
            get { lock (_sync) { return _lastStatus; } }
        }

        /// <summary>
        /// True only when the handle is open and a cashier is logged in.
        /// </summary>
        public bool IsConnected
        {
            get { lock (_sync) { return _connected && _loggedIn; } }
        }

        /// <summary>
        /// Normalizes and stores settings without touching the device: the serial is trimmed and
        /// upper-cased, the IP is padded by FormatInposIp, a port of 0 becomes 59000 and a timeout
        /// of 0 becomes 5000 ms. The new values take effect at the next connect.
        /// </summary>
        public void ApplySettings(string sicil, string ip, ushort port, uint timeoutMs, uint uygulamaNo)
        {
            lock (_sync)
            {
                _cfg = new Cfg
                {
                    SicilNo = (sicil ?? string.Empty).Trim().ToUpperInvariant(),
                    Ip = FormatInposIp(ip),
                    Port = port == 0 ? (ushort)59000 : port,
                    TimeoutMs = timeoutMs == 0 ? 5000u : timeoutMs,
                    UygulamaNo = uygulamaNo
                };
            }
        }

        public static string FormatInposIp(string ip)
        {
            string raw = (ip ?? string.Empty).Replace(" ", "").Trim();
            if (string.IsNullOrEmpty(raw))
                return string.Empty;
            string[] parts = raw.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 4)
                return raw;
            string[] paddedOctets = new string[4];
            for (int i = 0; i < 4; i++)
            {
                int octet;
                if (!int.TryParse(parts[i], out octet) || octet < 0 || octet > 255)
                    return raw;
                // The "000" format pads to three digits; an octet written as "007" parses as 7 and
                // is written back as "007".
                paddedOctets[i] = octet.ToString("000");
            }
            return string.Join(".", paddedOctets);
        }

        /// <summary>Bekleme penceresi kapandiginda baglantiyi iptal et.</summary>
        public void CancelConnect()
        {
            // Only raises the flag; a running TryInitialize loop stops before its next Initialize
            // attempt.
            lock (_sync) { _closing = true; }
        }

        /// <summary>Acik satis var ise iptal eder (sessiz).</summary>
        public void CancelOpenSale()
        {
            // Sends CancelSale on the STA thread whatever the device state and swallows any error;
            // it also clears _saleReady and the split-sale flags.
            RunOnStaThread(() =>
            {
                TryCancelSaleQuiet();
                return true;
            });
        }

        public InPosFiscalResult CancelCurrentSale()
        {
            InPosFiscalResult result = null;
            RunOnStaThread(() =>
            {
                result = CancelCurrentSaleCore();
                return true;
            });
            // An exception from RunOnStaThread reaches the caller; the fallback result covers only
            // a null result.
            return result ?? new InPosFiscalResult { Success = false, Message = "INPOS iptal sonucu alınamadı.", StatusCode = "INPOS_EX" };
        }

        /// <summary>
        /// Cancels the open receipt and opens a fresh one. After connecting without starting a
        /// sale, it reads the ECR and sale state. At MainMenu with an idle sale nothing is sent;
        /// otherwise CancelSale is sent and the state is read again after 300 ms. On success
        /// StartSale is tried, and NextSaleStarted reports whether it worked.
        /// </summary>
        private InPosFiscalResult CancelCurrentSaleCore()
        {
            InPosFiscalResult result = new InPosFiscalResult();
            try
            {
                string startupMessage;
                // false means reconnect and log in if needed but do not start a sale, so an
                // existing receipt stays open to be cancelled here.
                if (!PerformExtTestStartup(out startupMessage, false))
                {
                    result.Message = startupMessage ?? "INPOS bağlantı hazır değil.";
                    result.StatusCode = _lastStatus;
                    return result;
                }

                InposEcrState financeState;
                InposEcrSaleState saleState;
                InposExt.EcrSaleState(_cfg.TimeoutMs, out financeState, out saleState);
                LogSale("CancelCurrentSale before ECR=" + financeState + " Sale=" + saleState);
                FiscalDiagnosticLog.Info("INPOS", "CANCEL_SALE", "START", this.InPosDeviceData() + "; EcrState=" + financeState + "; SaleState=" + saleState);

                InposExtError cancelErr;
                int detail;

                if (financeState == InposEcrState.InposEcrMainMenu && saleState == InposEcrSaleState.InposSaleIdle)
                {
                    // Cihaz ana menüde ve satış yokken CancelSale gönderilmez.
                    // Yalnızca yerel oturum temizlenir, yeni fiş hazırlanır.
                    ResetPartialSessionFlags();
                    // _saleReady is cleared before TryStartSale so that NextSaleStarted reflects
                    // only this StartSale attempt.
                    _saleReady = false;
                    string startMsg;
                    TryStartSale(out startMsg);
                    result.Success = true;
                    result.Message = "Satış iptal edildi.";
                    result.StatusCode = "OK";
                    result.NextSaleStarted = _saleReady;
                    LogSale("CancelCurrentSale idle → StartSale nextSale=" + _saleReady);
                    FiscalDiagnosticLog.Info("INPOS", "CANCEL_SALE", "SUCCESS", "Error=InposNoError; EcrState=InposEcrMainMenu; SaleState=InposSaleIdle; AlreadyIdle=true");
                    FiscalDiagnosticLog.EndSale();
                    return result;
                }
                else
                {
                    cancelErr = InposExt.CancelSale(_cfg.TimeoutMs);
                    detail = (int)InposExt.ErrorDetail();
                    LogSale("CancelCurrentSale CancelSale=" + (int)cancelErr + " (" + cancelErr + ") detail=" + detail);
                    // The pause gives the device time to leave the sale before its state is read
                    // again for the success test below.
                    Thread.Sleep(300);
                    InposExt.EcrSaleState(_cfg.TimeoutMs, out financeState, out saleState); // yeniden güncelle
                    LogSale("CancelCurrentSale after ECR=" + financeState + " Sale=" + saleState);
                }

                // cancelOk depends only on the re-read states; the error code passed in does not
                // affect it.
                bool cancelOk = IsSatisBasariylaKapandi(financeState, saleState, cancelErr);
                // Fails only when CancelSale returned an error and the device is not at MainMenu
                // with an idle sale.
                if (!(cancelErr == InposExtError.InposNoError || cancelOk || (IsBenign(cancelErr) && cancelOk)))
                {
                    result.Message = "Fiş iptal edilemedi. Hata: " + (int)cancelErr + " (" + cancelErr + ")" + ErrorDetail();
                    result.StatusCode = ((int)cancelErr).ToString(CultureInfo.InvariantCulture);
                    FiscalDiagnosticLog.Error("INPOS", "CANCEL_SALE", "FAIL", "ErrorCode=" + ((int)cancelErr).ToString(CultureInfo.InvariantCulture) + "; Error=" + cancelErr + "; Detail=" + ErrorDetail() + "; EcrState=" + financeState + "; SaleState=" + saleState);
                    return result;
                }

                ResetPartialSessionFlags();
                _saleReady = false;
                string nextSaleMsg;
                TryStartSale(out nextSaleMsg);
                result.Success = true;
                result.Message = "Satış iptal edildi.";
                result.StatusCode = "OK";
                result.NextSaleStarted = _saleReady;
                FiscalDiagnosticLog.Info("INPOS", "CANCEL_SALE", "SUCCESS", "Error=" + cancelErr + "; EcrState=" + financeState + "; SaleState=" + saleState);
                FiscalDiagnosticLog.EndSale();
                return result;
            }
            catch (Exception ex)
            {
                // Any exception, native or managed, becomes a failed result with INPOS_EX instead
                // of propagating to the caller.
                result.Message = "Fiş iptal edilemedi. " + ex.Message;
                result.StatusCode = "INPOS_EX";
                LogSale("CancelCurrentSale EX: " + ex.Message);
                FiscalDiagnosticLog.Exception("INPOS", "CANCEL_SALE", ex);
                return result;
            }
        }

        public void StartSaleReady()
        {
            // Tries StartSale on the STA thread and ignores the message; _saleReady records
            // whether it worked.
            RunOnStaThread(delegate
            {
                string message;
                TryStartSale(out message);
                return true;
            });
        }

        public bool CancelPartialSaleAfterCardDecline()
        {
            // For a declined split card piece: sends CancelSale, clears the split-sale flags, then
            // polls up to 20 times (a 1 s state query plus a 200 ms pause each) until the device
            // is Idle or at MainMenu. If polling never sees that, the result is true only when
            // CancelSale returned no error and one last check passes. No new sale is started.
            return RunOnStaThread(delegate
            {
                InposExtError err = InposExt.CancelSale(_cfg.TimeoutMs);
                _saleReady = false;
                ResetPartialSessionFlags();
                LogSale("Partial CancelSale: " + (int)err + " (" + err + ")");
                for (int i = 0; i < 20; i++)
                {
                    if (IsOpenSaleCleared(1000))
                        return true;
                    Thread.Sleep(200);
                }
                return err == InposExtError.InposNoError && IsOpenSaleCleared(1000);
            });
        }

        private bool IsOpenSaleCleared(uint timeoutMs)
        {
            InposEcrState ecr;
            InposEcrSaleState sale;
            // Only Idle and MainMenu count as cleared; the earlier tests name the sale,
            // card-cancelled, bank and slip-printing states that must not.
            InposExt.EcrSaleState(timeoutMs, out ecr, out sale);
            if (IsSaleActive(ecr) || ecr == InposEcrState.InposEcrSaleWithCardPaymentCanceled)
                return false;
            if (ecr == InposEcrState.InposEcrBankConnection || ecr == InposEcrState.InposEcrPrintBank ||
                ecr == InposEcrState.InposEcrPrintingMerchantSlip)
                return false;
            return ecr == InposEcrState.InposEcrMainMenu || ecr == InposEcrState.InposEcrIdle;
        }

        public bool CancelDeclinedCardReceipt()
        {
            // Clears a receipt left open after a card decline. Keys are unblocked first because
            // the card path in FinishSingleWithEndSale blocks them. Then comes CancelSale, up to
            // 20 checks 150 ms apart, and StartSale only once the device is confirmed clear.
            return RunOnStaThread(delegate
            {
                TryUnblockKeys();
                InposExtError err = InposExt.CancelSale(_cfg.TimeoutMs);
                _saleReady = false;
                ResetPartialSessionFlags();
                bool cleared = false;
                for (int i = 0; i < 20; i++)
                {
                    if (IsDeclinedReceiptCleared())
                    {
                        cleared = true;
                        break;
                    }
                    Thread.Sleep(150);
                }
                if (!cleared)
                    cleared = err == InposExtError.InposNoError && IsDeclinedReceiptCleared();
                if (!cleared)
                    return false;
                string message;
                TryStartSale(out message);
                return true;
            });
        }

        private bool IsDeclinedReceiptCleared()
        {
            InposEcrState ecr;
            InposEcrSaleState sale;
            // Same Idle-or-MainMenu test as IsOpenSaleCleared, but the query uses the configured
            // timeout.
            InposExt.EcrSaleState(_cfg.TimeoutMs, out ecr, out sale);
            if (IsSaleActive(ecr) || ecr == InposEcrState.InposEcrSaleWithCardPaymentCanceled)
                return false;
            if (ecr == InposEcrState.InposEcrBankConnection || ecr == InposEcrState.InposEcrPrintBank ||
                ecr == InposEcrState.InposEcrPrintingMerchantSlip)
                return false;
            return ecr == InposEcrState.InposEcrMainMenu || ecr == InposEcrState.InposEcrIdle;
        }

        public void CancelSaleThenStartSale()
        {
            // Quiet cancel followed by StartSale, both on the STA thread; errors from either are
            // only logged or left in _saleReady.
            RunOnStaThread(delegate
            {
                TryCancelSaleQuiet();
                string message;
                TryStartSale(out message);
                return true;
            });
        }

        /// <summary>
        /// Connects, logs in and, when startSale is true, opens a sale. onStep receives step
        /// numbers 1 to 3 with a progress text and is invoked on thread-pool threads, so a UI
        /// handler must marshal to its own thread.
        /// </summary>
        public InPosConnectResult ConnectAndLogin(bool startSale = true, Action<int, string> onStep = null)
        {
            var msg = string.Empty;
            // The lambda assigns msg on the STA thread; Invoke blocks until it finishes, so msg is
            // set when it is read below.
            bool ok = RunOnStaThread(() => PerformExtTestStartup(out msg, startSale, onStep));
            return new InPosConnectResult { Ok = ok, Message = msg };
        }

        /// <summary>The settings screen's connection test: the device link only, no login or sale.</summary>
        public InPosConnectResult Connect() => ConnectDevice();

        /// <summary>
        /// Runs only TryInitialize: validates the settings and opens or reuses the handle, with no
        /// login and no StartSale.
        /// </summary>
        public InPosConnectResult ConnectDevice()
        {
            var msg = string.Empty;
            bool ok = RunOnStaThread(() => TryInitialize(out msg));
            return new InPosConnectResult { Ok = ok, Message = msg };
        }

        /// <summary>
        /// Cancels any active sale, then logs the cashier out. Ok is always true; Message says
        /// whether Logout returned no error or NotLogged, which IsBenign accepts, or carries the
        /// error or exception text.
        /// </summary>
        public InPosConnectResult Logout()
        {
            var msg = string.Empty;
            RunOnStaThread(delegate
            {
                try
                {
                    EnsureReadyForLogout();
                    InposExtError err = InposExt.Logout(_cfg.TimeoutMs);
                    _loggedIn = false;
                    _saleReady = false;
                    msg = (err == InposExtError.InposNoError || IsBenign(err)) ? "Kasiyer çıkışı yapıldı." : "Logout: " + (int)err + " (" + err + ")";
                }
                catch (Exception ex) { msg = ex.Message; }
                return true;
            });
            return new InPosConnectResult { Ok = true, Message = msg };
        }

        /// <summary>
        /// If the STA call throws, for example because the STA thread cannot be started,
        /// ShutdownCore runs on the calling thread instead. The STA thread is then stopped either
        /// way and the result is always Ok.
        /// </summary>
        public InPosConnectResult Shutdown()
        {
            try
            {
                RunOnStaThread(delegate
                {
                    ShutdownCore();
                    return true;
                });
            }
            catch { ShutdownCore(); }
            StopStaThread();
            return new InPosConnectResult { Ok = true, Message = "InPOS kapatıldı." };
        }

        /// <summary>
        /// Sağ üst InPOS butonu: ECR durumu + gerekirse Login + StartSale (ExtTest penceresi YAZARKASA YOK).
        /// </summary>
        private bool PerformExtTestStartup(out string message, bool startSale, Action<int, string> onStep = null)
        {
            // Brings the device and the flags to "connected and logged in" and, when asked, "sale
            // open". A live handle is reused; a dead one is closed and rebuilt through
            // TryInitialize. The ECR state then decides whether Login is sent. Before StartSale,
            // an old open receipt with no cash or card collected is cancelled, while one with any
            // collection stops the method so that it is never cancelled automatically.
            message = string.Empty;
            // Progress callbacks are queued to the thread pool so a slow or throwing UI handler
            // cannot block or break the STA thread; their exceptions are swallowed.
            Action<int, string> step = delegate(int n, string text)
            {
                if (onStep == null) return;
                var captured = onStep;
                ThreadPool.QueueUserWorkItem(delegate { try { captured(n, text); } catch { } });
            };

            // Ag baglantisi acik olsa da handle kopmus olabilir; bu durumda baglanti sifirdan kurulur.
            bool wasConnected = _connected;
            // IsConnectionAlive sends one 800 ms EcrState probe and resets the flags when it
            // fails, which the else branch relies on.
            bool handleAlive = wasConnected && IsConnectionAlive();
            if (handleAlive)
            {
                step(1, "Mevcut bağlantı kullanılıyor...");
            }
            else
            {
                step(1, "Yazarkasaya bağlanılıyor...");
                if (wasConnected)
                {
                    try { InposExt.Close(); } catch { }
                }
                // Resets all flags, including _closing, so the retry loop in TryInitialize can
                // run.
                CloseNativeForFreshConnect();
            }
            if (!TryInitialize(out message, delegate(string text) { step(1, text); }))
                return false;

            InposEcrState ecr;
            string ecrMsg;
            // If the state cannot be read, the method logs in without checking and goes straight
            // to StartSale, skipping the old-receipt check below.
            bool queried = TryQueryEcrStateQuiet(out ecr, out ecrMsg);
            if (!queried)
            {
                step(2, "Kasiyer girişi yapılıyor...");
                if (!TryLogin(out message))
                    return false;
                if (!startSale)
                {
                    step(3, "Hazır");
                    message = "Bağlı — kasiyer girişi OK.";
                    return true;
                }

                step(3, "Satış başlatılıyor...");
                // Waits up to 4 s for Idle, MainMenu or an active sale before StartSale; a timeout
                // is not an error here, and TryStartSale decides.
                WaitForEcrState(CanStartSaleFromState, 4000);
                return TryStartSale(out message);
            }

            // Cihaz InposEcrLogin durumundaysa once Login gonderilir, sonra gercek state'e gore devam edilir.
            SyncFlagsFromEcrState(ecr);
            if (ecr == InposEcrState.InposEcrLogin)
            {
                step(2, "Kasiyer girişi yapılıyor...");
                if (!TryLogin(out message))
                    return false;
                // Waits up to 4 s for a state from which StartSale is accepted.
                WaitForEcrState(CanStartSaleFromState, 4000);
                TryQueryEcrStateQuiet(out ecr, out ecrMsg); // Login sonrasi gercek state'i al
                SyncFlagsFromEcrState(ecr);
            }
            else if (IsLoggedIn(ecr))
            {
                step(2, "Kasiyer zaten girişli");
            }
            else if (!_loggedIn)
            {
                // State giris yapilmis gorunmuyor ve bu oturumda giris yapilmadi: Login gonderilir.
                step(2, "Kasiyer girişi yapılıyor...");
                if (!TryLogin(out message))
                    return false;
                WaitForEcrState(CanStartSaleFromState, 4000);
                TryQueryEcrStateQuiet(out ecr, out ecrMsg);
                SyncFlagsFromEcrState(ecr);
            }
            else
            {
                // _loggedIn is already true on this handle while the state is outside IsLoggedIn's
                // list, for example Idle, so Login is not sent again.
                step(2, "Kasiyer zaten girişli");
            }

            if (!startSale)
            {
                step(3, "Hazır");
                message = "Bağlı — kasiyer girişi OK.";
                return true;
            }

            // Sadece cihazda TAMAMEN tahsilatsız (0 TL) olan eski açık fiş iptal edilir.
            // Tahsilatı başlamış fiş için hiçbir zaman otomatik olarak CancelSale gönderilmez.
            if (IsSaleActive(ecr))
            {
                InposEcrSaleTotals totals;
                InposEcrSaleState stateOut;
                string saleMsg;
                // If SaleState cannot be read the receipt is cancelled anyway; only a readable
                // non-zero cash or card total prevents the cancel.
                if (QuerySaleState(out stateOut, out totals, out saleMsg))
                {
                    if (totals.cashPaymentAmount == 0 && totals.creditCardPaymentAmount == 0)
                    {
                        step(3, "Cihazda tahsilatsız eski açık fiş tespit edildi, iptal ediliyor...");
                        TryCancelSaleQuiet();
                    }
                    else
                    {
                        // Returns false without cancelling; the open receipt has to be cancelled
                        // on the device.
                        step(3, "Cihazda tahsilatı başlamış eski açık fiş tespit edildi. Lütfen cihazdan manuel iptal ediniz.");
                        message = "Cihazda tahsilatı başlamış açık fiş var. İşlem engellendi. (Lütfen yazarkasadan manuel iptal ediniz.)";
                        return false;
                    }
                }
                else
                {
                    step(3, "Açık fiş durumu okunamadı, iptal deneniyor...");
                    TryCancelSaleQuiet();
                }
            }

            step(3, "Satış başlatılıyor...");
            WaitForEcrState(CanStartSaleFromState, 4000);
            if (!TryStartSale(out message))
                return false;

            message = "Bağlı — satış hazır.";
            return true;
        }

        /// <summary>
        /// Cihazdan okunan EcrState'e gore baglanti/giris/satis bayraklarini gunceller.
        /// </summary>
        private void SyncFlagsFromEcrState(InposEcrState state)
        {
            _connected = true; // istemci yanitiyor => handle ayakta
            if (state == InposEcrState.InposEcrLogin)
            {
                // Cihaz "login bekliyor"; bu handle'da giris henuz yapilmadi.
                _loggedIn = false;
                _saleReady = false;
                return;
            }
            // States outside Login and IsLoggedIn's list, such as Idle or PaperOut, leave
            // _loggedIn and _saleReady as they were.
            if (IsLoggedIn(state))
            {
                _loggedIn = true;
                // _saleReady follows whether the device has a sale open: MainMenu gives false,
                // SaleStarted or PaymentSelect gives true.
                _saleReady = IsSaleActive(state);
            }
        }

        /// <summary>
        /// Never throws; returns true only on InposNoError, and message holds either the state or
        /// the error text. Callers that ignore the return value read whatever state the call
        /// produced, or Idle if it threw before writing one.
        /// </summary>
        private bool TryQueryEcrStateQuiet(out InposEcrState state, out string message)
        {
            state = InposEcrState.InposEcrIdle;
            message = string.Empty;
            try
            {
                InposExtError err = InposExt.EcrState(_cfg.TimeoutMs, out state);
                if (err == InposExtError.InposNoError)
                {
                    message = "Yazarkasa durumu: " + (int)state + " (" + state + ")";
                    return true;
                }
                message = "Yazarkasa durumu sorgulanamadı. Hata: " + (int)err + " (" + err + ") " + ErrorDetail();
                return false;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Closes the native handle if one is open, ignoring errors, and in every case resets all
        /// connection flags so the next TryInitialize starts from scratch.
        /// </summary>
        private void CloseNativeForFreshConnect()
        {
            try
            {
                if (_connected)
                {
                    try { InposExt.Close(); } catch { }
                }
            }
            finally
            {
                _connected = false;
                _loggedIn = false;
                _saleReady = false;
                _closing = false;
                _shutdownCompleted = false;
            }
        }

        /// <summary>
        /// Validates the settings, then reuses a live handle or opens a new one. Initialize is
        /// retried up to 15 times with a 700 ms native timeout and 500 ms pauses, but only while it
        /// returns a communication error; any other error ends the attempt at once. After success
        /// it reads the sale limit, last Z date and ECR date for the message, registers the state
        /// callback and marks the handle connected.
        /// </summary>
        private bool TryInitialize(out string message, Action<string> onProgress = null)
        {
            message = string.Empty;
            FiscalDiagnosticLog.Info("INPOS", "CONNECT", "START", this.InPosDeviceData());
            // The serial must be exactly 12 characters after trimming; the IP is padded again and
            // written back into _cfg, and an application number of 0 is rejected.
            string sicil = (_cfg.SicilNo ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(sicil))
            {
                message = "Cihaz sicil no girilmemiş.";
                FiscalDiagnosticLog.Error("INPOS", "CONNECT", "FAIL", this.InPosDeviceData() + "; Error=SerialMissing");
                return false;
            }
            if (sicil.Length != 12)
            {
                message = "Cihaz sicil no geçerli değil.";
                FiscalDiagnosticLog.Error("INPOS", "CONNECT", "FAIL", this.InPosDeviceData() + "; Error=SerialInvalid");
                return false;
            }
            string ip = FormatInposIp(_cfg.Ip);
            if (string.IsNullOrWhiteSpace(ip))
            {
                message = "InPOS IP tanımlı değil.";
                FiscalDiagnosticLog.Error("INPOS", "CONNECT", "FAIL", this.InPosDeviceData() + "; Error=IpMissing");
                return false;
            }
            _cfg.Ip = ip;
            if (_cfg.UygulamaNo == 0)
            {
                message = "InPOS uygulama no tanımlı değil.";
                FiscalDiagnosticLog.Error("INPOS", "CONNECT", "FAIL", this.InPosDeviceData() + "; Error=ApplicationNoMissing");
                return false;
            }

            // The already-connected path sends no Initialize, so the session on the device,
            // including an open sale, is kept.
            if (_connected && IsConnectionAlive())
            {
                // Baglanti ayakta: yeniden Initialize yapilmaz, yalnizca durum callback'i yeniden kaydedilir.
                InposExt.SetEcrStateCallback(_stateCallback);
                message = "Bağlı.";
                InposEcrState ecrKontrol;
                string ecrMsgKontrol;
                TryQueryEcrStateQuiet(out ecrKontrol, out ecrMsgKontrol);
                FiscalDiagnosticLog.Info("INPOS", "CONNECT", "SUCCESS", this.InPosDeviceData() + "; EcrState=" + ecrKontrol + "; AlreadyConnected=true");
                return true;
            }

            // Flags are reset before the loop so a failed connect leaves the service disconnected;
            // a previous handle is closed first.
            bool hadHandle = _connected;
            _connected = false;
            _loggedIn = false;
            _saleReady = false;
            _closing = false;
            _shutdownCompleted = false;
            if (hadHandle)
            {
                try { InposExt.Close(); } catch { }
            }

            InposExtError err = InposExtError.InposErrorCommunicationError;
            int last = 0;
            // The loop stops on success, when _closing is set, or after 15 attempts; a device that
            // stays unreachable therefore costs about 15 × (up to 700 ms + 500 ms) before the
            // failure message.
            while (!_closing && last < 15)
            {
                last++;
                if (onProgress != null)
                {
                    onProgress("Yazarkasaya bağlanılıyor... (" + last + "/" + 15 + ")");
                }
                err = InposExt.Initialize(_cfg.UygulamaNo, sicil, ip, _cfg.Port, 700U);
                if (err == InposExtError.InposNoError)
                    break;
                // Only communication errors are retried; any other error code is final and stops
                // the loop at once.
                if (err != InposExtError.InposErrorCommunicationError)
                {
                    message = "Hata: " + (int)err + " (" + err + ")\n" + ErrorDetail();
                    _lastStatus = ((int)err).ToString();
                    _closing = true;
                    FiscalDiagnosticLog.Error("INPOS", "CONNECT", "FAIL", this.InPosDeviceData() + "; ErrorCode=" + ((int)err).ToString(CultureInfo.InvariantCulture) + "; Error=" + err + "; Detail=" + ErrorDetail());
                    return false;
                }
                Thread.Sleep(500);
                // Pump processes pending messages of the STA message loop between attempts.
                Pump();
            }
            // Reached when CancelConnect stopped the loop while the last attempt still failed.
            if (_closing && err != InposExtError.InposNoError)
            {
                message = "Yazarkasaya bağlanılamadı. IP, sicil no, uygulama no ve cihaz bağlantısını kontrol edin. (IP=" + ip + ", Port=" + _cfg.Port + ", Sicil=" + sicil + ")";
                FiscalDiagnosticLog.Error("INPOS", "CONNECT", "FAIL", this.InPosDeviceData() + "; ErrorCode=" + ((int)err).ToString(CultureInfo.InvariantCulture) + "; Error=" + err + "; Detail=" + ErrorDetail());
                return false;
            }
            if (err != InposExtError.InposNoError)
            {
                message = "Yazarkasaya bağlanılamadı. IP, sicil no, uygulama no ve cihaz bağlantısını kontrol edin. (IP=" + ip + ", Port=" + _cfg.Port + ", Sicil=" + sicil + ")";
                FiscalDiagnosticLog.Error("INPOS", "CONNECT", "FAIL", this.InPosDeviceData() + "; ErrorCode=" + ((int)err).ToString(CultureInfo.InvariantCulture) + "; Error=" + err + "; Detail=" + ErrorDetail());
                return false;
            }

            // The info queries run in order and stop at the first error. They only shape the
            // message, so their failure, or an exception, still counts as connected.
            try
            {
                ulong saleLimit = 0;
                int lastZDate = 0;
                int ecrDate = 0;
                InposExtError infErr = InposExt.SaleLimit(_cfg.TimeoutMs, ref saleLimit);
                if (infErr == InposExtError.InposNoError)
                    infErr = InposExt.LastZDateTime(_cfg.TimeoutMs, ref lastZDate);
                if (infErr == InposExtError.InposNoError)
                    infErr = InposExt.EcrDateTime(_cfg.TimeoutMs, ref ecrDate);
                string activeDevice;
                InposExt.ActiveDevice(out activeDevice);
                // saleLimit is in kuruş, so 1250000 is shown as 12500.00 TL.
                message = infErr == InposExtError.InposNoError
                    ? "Bağlı. Satış limiti: " + (saleLimit / 100.0).ToString("0.00", CultureInfo.InvariantCulture) + " TL Etkin Cihaz: " + activeDevice
                    : "Bağlı.";
            }
            catch { message = "Bağlı."; }

            InposExt.SetEcrStateCallback(_stateCallback);
            _connected = true;
            _closing = true; // bekleme ekranindaki baglanti dongusu kapansin
            InposEcrState ecrSonDurum;
            string ecrMsgSonDurum;
            TryQueryEcrStateQuiet(out ecrSonDurum, out ecrMsgSonDurum);
            FiscalDiagnosticLog.Info("INPOS", "CONNECT", "SUCCESS", this.InPosDeviceData() + "; EcrState=" + ecrSonDurum);
            return true;
        }

        /// <summary>
        /// Sends Login. A NotLogged reply still counts as success when a state query shows a
        /// logged-in state. On success _loggedIn is set; on failure _lastStatus gets the numeric
        /// code and the state is logged.
        /// </summary>
        private bool TryLogin(out string message)
        {
            message = string.Empty;
            FiscalDiagnosticLog.Info("INPOS", "LOGIN", "START", this.InPosDeviceData());
            InposExtError err = InposExt.Login(_cfg.TimeoutMs);
            if (err == InposExtError.InposNoError)
            {
                _loggedIn = true;
                message = "Kasiyer hesabına girildi.";
                InposEcrState stateEcr;
                string stateMsg;
                TryQueryEcrStateQuiet(out stateEcr, out stateMsg);
                FiscalDiagnosticLog.Info("INPOS", "LOGIN", "SUCCESS", "EcrState=" + stateEcr);
                return true;
            }
            if (err == InposExtError.InposErrorNotLogged)
            {
                InposEcrState ecr;
                string qm;
                if (TryQueryEcrStateQuiet(out ecr, out qm) && IsLoggedIn(ecr))
                {
                    _loggedIn = true;
                    message = "Kasiyer zaten girişli.";
                    FiscalDiagnosticLog.Info("INPOS", "LOGIN", "SUCCESS", "EcrState=" + ecr + "; AlreadyLoggedIn=true");
                    return true;
                }
            }
            _lastStatus = ((int)err).ToString();
            message = "Kasiyer hesabına girilemedi. Hata: " + (int)err + " (" + err + ")" + ErrorDetail();
            InposEcrState errEcr;
            string errMsg;
            TryQueryEcrStateQuiet(out errEcr, out errMsg);
            FiscalDiagnosticLog.Error("INPOS", "LOGIN", "FAIL", "ErrorCode=" + ((int)err).ToString(CultureInfo.InvariantCulture) + "; Error=" + err + "; Detail=" + ErrorDetail() + "; EcrState=" + errEcr);
            return false;
        }

        /// <summary>
        /// Sends StartSale; InvalidCommand gets one retry after waiting up to 3 s for a startable
        /// state. If the retry also fails with InvalidCommand while the device already shows an
        /// open sale, the failure is reported as a leftover receipt and _lastStatus is left
        /// unchanged.
        /// </summary>
        private bool TryStartSale(out string message)
        {
            message = string.Empty;
            FiscalDiagnosticLog.Info("INPOS", "START_SALE", "START", this.InPosDeviceData());
            InposExtError err = InposExt.StartSale(_cfg.TimeoutMs);
            if (err == InposExtError.InposErrorInvalidCommand)
            {
                // Cihaz henuz satis baslatabilecek durumda degil - kisa beklemeden sonra tekrar dene
                WaitForEcrState(CanStartSaleFromState, 3000);
                err = InposExt.StartSale(_cfg.TimeoutMs);
            }
            if (err == InposExtError.InposNoError)
            {
                _saleReady = true;
                message = "Satış başladı.";
                InposEcrState stateEcr;
                InposEcrSaleState stateSale;
                InposExt.EcrSaleState(_cfg.TimeoutMs, out stateEcr, out stateSale);
                FiscalDiagnosticLog.Info("INPOS", "START_SALE", "SUCCESS", "EcrState=" + stateEcr + "; SaleState=" + stateSale);
                return true;
            }
            if (err == InposExtError.InposErrorInvalidCommand)
            {
                InposEcrState ecr;
                string em;
                if (TryQueryEcrStateQuiet(out ecr, out em) && IsSaleActive(ecr))
                {
                    _saleReady = false;
                    message = "Yazarkasada tamamlanmamış bir fiş bulunmaktadır. Lütfen fiş durumunu kontrol ediniz.";
                    FiscalDiagnosticLog.Info("INPOS", "START_SALE", "FAIL_GHOST_SALE", "EcrState=" + ecr + "; AlreadyOpen=true");
                    return false;
                }
            }
            _lastStatus = ((int)err).ToString();
            message = "Satış başlatılamadı. Hata: " + (int)err + " (" + err + ")" + ErrorDetail();
            InposEcrState ecrErr;
            InposEcrSaleState saleErr;
            InposExt.EcrSaleState(_cfg.TimeoutMs, out ecrErr, out saleErr);
            FiscalDiagnosticLog.Error("INPOS", "START_SALE", "FAIL", "ErrorCode=" + ((int)err).ToString(CultureInfo.InvariantCulture) + "; Error=" + err + "; Detail=" + ErrorDetail() + "; EcrState=" + ecrErr + "; SaleState=" + saleErr);
            return false;
        }

        /// <summary>
        /// Sends CancelSale and allows 300 ms if the device shows an active sale; errors are
        /// ignored and no result is checked.
        /// </summary>
        private void EnsureReadyForLogout()
        {
            try
            {
                InposEcrState ecr;
                string msg;
                if (TryQueryEcrStateQuiet(out ecr, out msg) && IsSaleActive(ecr))
                {
                    InposExt.CancelSale(_cfg.TimeoutMs);
                    Thread.Sleep(300);
                }
            }
            catch { }
        }

        /// <summary>
        /// Gets the device to the cashier Login screen, cancelling any sale on the way. After a
        /// quiet cancel and up to 5 s of waiting, it tries Logout up to 3 times from Idle or
        /// MainMenu, cancels again if a sale reappears, and otherwise waits. It then waits up to 4
        /// s for Login; seeing Login, or a Logout that returned no error or NotLogged, counts as
        /// success.
        /// </summary>
        private bool TryLeaveSaleAndLogoutCashier(out string message)
        {
            message = string.Empty;

            TryCancelSaleQuiet();
            WaitForEcrState(delegate(InposEcrState s)
            {
                switch (s)
                {
                    case InposEcrState.InposEcrIdle:
                    case InposEcrState.InposEcrMainMenu:
                        return true;
                }
                return s == InposEcrState.InposEcrLogin;
            },
            5000);

            InposEcrState ecrState;
            string qm;
            if (TryQueryEcrStateQuiet(out ecrState, out qm) && ecrState == InposEcrState.InposEcrLogin)
            {
                _loggedIn = false;
                _saleReady = false;
                FiscalDiagnosticLog.Info("INPOS", "LOGOUT", "SUCCESS", "EcrState=InposEcrLogin; AlreadyLoggedOut=true");
                return true;
            }
            if (IsSaleActive(ecrState))
            {
                InposExt.CancelSale(_cfg.TimeoutMs);
                Thread.Sleep(400);
                Pump();
                WaitForEcrState(delegate(InposEcrState s) { return !IsSaleActive(s); }, 4000);
            }

            // Starts as NotLogged, which IsBenign accepts, so if the loop breaks before any
            // Logout, for example when the first state query fails, the method still returns true
            // with an empty message.
            InposExtError err = InposExtError.InposErrorNotLogged;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (!TryQueryEcrStateQuiet(out ecrState, out qm))
                    break;
                if (ecrState == InposEcrState.InposEcrLogin)
                {
                    _loggedIn = false;
                    _saleReady = false;
                    return true;
                }
                // Logout is sent only from Idle or MainMenu; other states cancel or wait, and each
                // such round uses up one of the three attempts.
                switch (ecrState)
                {
                    case InposEcrState.InposEcrIdle:
                        break;
                    case InposEcrState.InposEcrMainMenu:
                        break;
                    default:
                        if (IsSaleActive(ecrState))
                        {
                            InposExt.CancelSale(_cfg.TimeoutMs);
                            Thread.Sleep(400);
                            Pump();
                            continue;
                        }
                        Thread.Sleep(300);
                        Pump();
                        continue;
                }
                err = InposExt.Logout(_cfg.TimeoutMs);
                FiscalDiagnosticLog.Info("INPOS", "LOGOUT", err == InposExtError.InposNoError || IsBenign(err) ? "SUCCESS" : "FAIL", "Attempt=" + (attempt + 1).ToString(CultureInfo.InvariantCulture) + "; Error=" + err + "; Detail=" + ErrorDetail() + "; EcrStateBefore=" + ecrState);
                if (err == InposExtError.InposNoError || IsBenign(err))
                    break;
                Thread.Sleep(400);
                Pump();
            }

            // Flags are cleared even when Logout failed, so the next operation logs in again.
            _loggedIn = false;
            _saleReady = false;

            // Allows up to 4 s for the device to show the Login screen after Logout.
            WaitForEcrState(delegate(InposEcrState s) { return s == InposEcrState.InposEcrLogin; }, 4000);
            if (TryQueryEcrStateQuiet(out ecrState, out qm) && ecrState == InposEcrState.InposEcrLogin)
                return true;

            if (err != InposExtError.InposNoError && !IsBenign(err))
            {
                message = "Kasiyer hesabına çıkılamadı. Hata: " + (int)err + " (" + err + ")" + ErrorDetail();
                return false;
            }
            return true;
        }

        /// <summary>Cihaz durumu kosulu saglayana kadar bekle (max timeoutMs).</summary>
        private bool WaitForEcrState(Func<InposEcrState, bool> match, int timeoutMs)
        {
            // Polls EcrState about every 200 ms plus query time until match accepts a state or
            // timeoutMs passes on the stopwatch; a failed query counts as no match. Returns false
            // on timeout or for a null match.
            if (match == null)
                return false;
            var waitSw = Stopwatch.StartNew();
            for (int elapsed = 0; elapsed < timeoutMs; elapsed = (int)waitSw.ElapsedMilliseconds)
            {
                InposEcrState s;
                string msg;
                if (TryQueryEcrStateQuiet(out s, out msg) && match(s))
                    return true;
                Thread.Sleep(200);
                Pump();
            }
            return false;
        }

        /// <summary>
        /// Rapor komutundan sonra cihaz yazdirmayi bitirip ana menu / login durumuna donene kadar beklenir;
        /// boylece sonraki komutun reddedilmesi onlenir.
        /// </summary>
        private void WaitForReportPrintToFinish(bool isZ)
        {
            // An 800 ms head start, then up to 4 s for printing to begin, so the finish test below
            // does not succeed on the state from before printing started. A Z report then gets up
            // to 180 s to finish and an X report 90 s; a timeout is logged but not reported to the
            // caller.
            Thread.Sleep(800);
            Pump();
            WaitForEcrState(delegate(InposEcrState s) { return s == InposEcrState.InposEcrReportPrinting || s == InposEcrState.InposEcrPrintingMerchantSlip; }, 4000);
            int printTimeoutMs = isZ ? 180000 : 90000;
            bool done = WaitForEcrState(IsReportPrintFinished, printTimeoutMs);
            FiscalDiagnosticLog.Info("INPOS", (isZ ? "Z_REPORT" : "X_REPORT"), done ? "PRINT_DONE" : "PRINT_WAIT_TIMEOUT", this.InPosDeviceData());
        }

        /// <summary>
        /// Printing states return false, and Idle, MainMenu and Login count as finished; any other
        /// state keeps the wait going.
        /// </summary>
        private static bool IsReportPrintFinished(InposEcrState s)
        {
            if (s == InposEcrState.InposEcrReportPrinting || s == InposEcrState.InposEcrPrintingMerchantSlip)
                return false;
            switch (s)
            {
                case InposEcrState.InposEcrIdle:
                case InposEcrState.InposEcrMainMenu:
                    return true;
            }
            return s == InposEcrState.InposEcrLogin;
        }

        /// <summary>
        /// Runs at most once per connection: cancels an active sale, sends Logout, and closes the
        /// handle only if one was open, each step ignoring errors. The finally block leaves the
        /// flags disconnected and marks the shutdown done even if a step throws.
        /// </summary>
        private void ShutdownCore()
        {
            if (_shutdownCompleted)
                return;
            bool wasConnected = _connected;
            _closing = true;
            try
            {
                try { EnsureReadyForLogout(); }
                catch { }
                try { InposExt.Logout(_cfg.TimeoutMs); }
                catch { }
                if (wasConnected)
                {
                    try { InposExt.Close(); }
                    catch { }
                }
            }
            finally
            {
                _connected = false;
                _loggedIn = false;
                _saleReady = false;
                _shutdownCompleted = true;
            }
        }

        /// <summary>
        /// Probes with a fixed 800 ms timeout rather than the configured one. A good answer marks
        /// the handle connected and updates _loggedIn for Login or logged-in states; an error or
        /// exception clears all three flags.
        /// </summary>
        private bool IsConnectionAlive()
        {
            try
            {
                InposEcrState state;
                InposExtError err = InposExt.EcrState(800, out state);
                if (err == InposExtError.InposNoError)
                {
                    _connected = true;
                    if (IsLoggedIn(state))
                        _loggedIn = true;
                    else if (state == InposEcrState.InposEcrLogin)
                        _loggedIn = false;
                    return true;
                }
                if (_connected)
                {
                    _connected = false;
                    _loggedIn = false;
                    _saleReady = false;
                }
                return false;
            }
            catch
            {
                _connected = false;
                _loggedIn = false;
                _saleReady = false;
                return false;
            }
        }

        /// <summary>
        /// MainMenu, SaleStarted, PaymentSelect and BankConnection mean a cashier is logged in;
        /// Idle and Login do not.
        /// </summary>
        private static bool IsLoggedIn(InposEcrState s)
        {
            return s == InposEcrState.InposEcrMainMenu || s == InposEcrState.InposEcrSaleStarted ||
                   s == InposEcrState.InposEcrPaymentSelect || s == InposEcrState.InposEcrBankConnection;
        }

        private static bool IsSaleActive(InposEcrState s)
        {
            // Only SaleStarted and PaymentSelect count as an open sale; bank and printing states
            // are tested separately where they matter.
            return s == InposEcrState.InposEcrSaleStarted || s == InposEcrState.InposEcrPaymentSelect;
        }

        private static bool CanStartSaleFromState(InposEcrState s)
        {
            // Idle or MainMenu allow StartSale, and an already open sale also matches, so waits
            // end at once when a sale exists.
            switch (s)
            {
                case InposEcrState.InposEcrIdle:
                case InposEcrState.InposEcrMainMenu:
                    return true;
            }
            return IsSaleActive(s);
        }

        private static bool IsBenign(InposExtError e)
        {
            // NotLogged is the only error treated as harmless; it is used for Logout and
            // CancelSale results.
            return e == InposExtError.InposErrorNotLogged;
        }

        private static string ErrorDetail()
        {
            // Appends the native error detail code as " detail=N"; an exception while reading it
            // gives an empty string.
            try { int d = (int)InposExt.ErrorDetail(); return " detail=" + d; }
            catch { return string.Empty; }
        }

        private static void EnsureNativeDllSearchPath()
        {
            // Runs once per process. SetDllDirectory and a PATH entry both point at the
            // application folder, so the native library and any DLLs it loads are found there;
            // PATH is only prefixed when it does not already contain that folder.
            if (Interlocked.Exchange(ref _nativePathReady, 1) == 1) return;
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                SetDllDirectory(baseDir);
                string envPath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
                if (envPath.IndexOf(baseDir, StringComparison.OrdinalIgnoreCase) < 0)
                    Environment.SetEnvironmentVariable("PATH", baseDir.TrimEnd('\\', '/') + Path.PathSeparator + envPath);
            }
            catch { }
        }

        /// <summary>
        /// kernel32 SetDllDirectory adds a folder to the search order used by later LoadLibrary
        /// calls, which P/Invoke uses to load native DLLs.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool SetDllDirectory(string lpPathName);

        private void EnsureStaThread()
        {
            // Starts the STA thread on first use, or again after the form was closed or disposed.
            // The caller waits up to 10 s for the form's Load event, so Invoke has a window handle
            // to post to, and gets a TimeoutException otherwise.
            if (_staForm != null && !_staForm.IsDisposed)
                return;

            var ready = new ManualResetEventSlim(false);
            Exception bootEx = null;
            _staThread = new Thread(delegate()
            {
                try
                {
                    _staThreadId = Thread.CurrentThread.ManagedThreadId;
                    // A minimized, zero-size, fully transparent form with no taskbar button gives
                    // the thread a window handle and a message loop without showing anything.
                    _staForm = new Form
                    {
                        ShowInTaskbar = false,
                        WindowState = FormWindowState.Minimized,
                        FormBorderStyle = FormBorderStyle.FixedToolWindow,
                        Opacity = 0,
                        Width = 0,
                        Height = 0
                    };
                    // Load fires once the message loop is running, which releases the caller of
                    // EnsureStaThread.
                    _staForm.Load += delegate { ready.Set(); };
                    Application.Run(_staForm);
                }
                catch (Exception)
                {
                    // A failure inside the thread still releases the waiting caller instead of
                    // leaving it for the full 10 s.
                    ready.Set();
                }
            });
            _staThread.SetApartmentState(ApartmentState.STA);
            // A background thread, so it never keeps the process alive at exit.
            _staThread.IsBackground = true;
            _staThread.Name = "InPOS-STA";
            _staThread.Start();
            if (!ready.Wait(10000))
                throw new TimeoutException("InPOS STA thread başlamadı.");
            if (bootEx != null)
                throw bootEx;
        }

        /// <summary>
        /// Closes the form and ends its message loop. Clearing _staForm makes the next
        /// RunOnStaThread start a new thread.
        /// </summary>
        private void StopStaThread()
        {
            try
            {
                Form f = _staForm;
                if (f != null && !f.IsDisposed)
                {
                    // Close and ExitThread must run on the STA thread itself, so they are posted
                    // with BeginInvoke when called from another thread.
                    if (f.InvokeRequired)
                        f.BeginInvoke((Action)(() => { f.Close(); Application.ExitThread(); }));
                    else
                    {
                        f.Close();
                        Application.ExitThread();
                    }
                }
            }
            catch { }
            _staForm = null;
        }

        private bool IsOnStaThread
        {
            get { return Thread.CurrentThread.ManagedThreadId == _staThreadId; }
        }

        /// <summary>
        /// Runs func on the STA thread and returns its value; a call already on that thread runs
        /// inline. Otherwise Control.Invoke blocks until the delegate finishes. An exception from
        /// the delegate is captured and rethrown to the caller, with access violations and SEH
        /// exceptions logged first.
        /// </summary>
        private bool RunOnStaThread(Func<bool> func)
        {
            EnsureStaThread();
            if (IsOnStaThread)
                return func();
            if (_staForm == null || _staForm.IsDisposed)
                throw new InvalidOperationException("InPOS STA thread kullanılamıyor.");
            bool result = false;
            Exception caught = null;
            // Control.Invoke posts to the form's message queue and blocks the calling thread until
            // the STA thread has run the delegate.
            _staForm.Invoke((Action)(() =>
            {
                try { result = func(); }
                catch (Exception ex) { caught = ex; }
            }));
            if (caught != null)
            {
                if (caught is AccessViolationException || caught is System.Runtime.InteropServices.SEHException)
                {
                    FiscalDiagnosticLog.Exception("INPOS", "NATIVE_CALL", caught, "Method=STAInvoke");
                }
                throw caught;
            }
            return result;
        }

        private void Pump()
        {
            // Application.DoEvents runs only on the STA thread. It keeps the form's message loop
            // alive during long polling, which also means Invoke calls queued from other threads
            // can run inside the current operation.
            if (IsOnStaThread)
                Application.DoEvents();
        }

        /// <summary>Cihazda tanimli kisim/departmanlar: SectionData (Command 47).</summary>
        public InPosConnectResult GetDepartmentList(out IReadOnlyList<FiscalDepartmentRow> departmentRows)
        {
            // Reads departments 1 to 8 from the device. Settings are reloaded from the ini, the
            // handle is opened if needed, and the cashier is logged out through
            // TryLeaveSaleAndLogoutCashier before any SectionData call. A section whose read fails
            // is skipped and its error remembered; one with no name and a multiplier of 0 counts
            // as undefined. The list stays empty on an early failure.
            departmentRows = Array.Empty<FiscalDepartmentRow>();
            if (!YazarkasaIniStore.IsInposYazarkasaActive())
                return new InPosConnectResult { Ok = false, Message = "Yazarkasa (INPOS) aktif değil." };

            var collected = new List<FiscalDepartmentRow>();
            string msg = string.Empty;
            InposExtError lastErr = InposExtError.InposNoError;
            bool ok = RunOnStaThread(delegate
            {
                try
                {
                    string settingsErr;
                    if (!TryApplySettingsFromIni(out settingsErr))
                    {
                        msg = settingsErr ?? "INPOS ayarları eksik veya geçersiz (IP, port, sicil, uygulama no).";
                        return false;
                    }

                    if (!_connected || !IsConnectionAlive())
                    {
                        if (!TryInitialize(out msg))
                            return false;
                    }
                    if (!TryLeaveSaleAndLogoutCashier(out msg))
                        return false;

                    collected.Clear();
                    lastErr = InposExtError.InposNoError;
                    // A byte counter from 1 to 8 inclusive; the section number is set on the item
                    // before SectionData fills in the rest.
                    for (byte bolum = 1; bolum <= 8; bolum++)
                    {
                        var item = new Inpos.InposEcrSaleItem();
                        item.section = bolum;
                        // ref item: SectionData fills in name and multiplier for the section set
                        // above.
                        var sectionErr = InposExt.SectionData(_cfg.TimeoutMs, ref item);
                        if (sectionErr != InposExtError.InposNoError)
                        {
                            lastErr = sectionErr;
                            FiscalDiagnosticLog.Error("INPOS", "SECTIONDATA", "FAIL", this.InPosDeviceData() + "; Section=" + bolum.ToString(CultureInfo.InvariantCulture) + "; Error=" + sectionErr + "; Detail=" + ErrorDetail());
                            continue;
                        }
                        // Trims whitespace and then NUL padding from the native name buffer.
                        string name = (item.name ?? string.Empty).Trim().Trim(new char[] { '\0' });
                        if (name.Length == 0 && item.multiplier == 0)
                            continue;
                        // A multiplier of 1800 gives VatRate 18 and a DisplayText such as "2.
                        // <name> %18".
                        collected.Add(new FiscalDepartmentRow
                        {
                            SectionNo = bolum,
                            DisplayText = FormatInposSectionDisplay(bolum, name, item.multiplier),
                            VatRate = DecodeSectionVatPercent(item.multiplier)
                        });
                    }
                    // With nothing collected, the last section error is reported if there was one;
                    // otherwise the device has no defined sections.
                    if (collected.Count == 0)
                    {
                        msg = lastErr != InposExtError.InposNoError ? FormatSectionDataError(lastErr) : "Cihazda tanımlı kısım bulunamadı.";
                        return false;
                    }
                    msg = "Departman listesi alındı.";
                    FiscalDiagnosticLog.Info("INPOS", "SECTIONDATA", "SUCCESS", this.InPosDeviceData() + "; Count=" + collected.Count.ToString(CultureInfo.InvariantCulture));
                    return true;
                }
                catch (Exception ex) { msg = ex.Message; FiscalDiagnosticLog.Exception("INPOS", "SECTIONDATA", ex, this.InPosDeviceData()); return false; }
            });

            // Assigned whatever the outcome, so an exception after some rows were added still
            // hands those rows back.
            departmentRows = collected;
            return new InPosConnectResult { Ok = ok, Message = msg };
        }

        /// <summary>X Raporu - Command 60 PTkXReport.</summary>
        public InPosConnectResult PrintXReport()
        {
            return PrintDailyReport(false);
        }

        /// <summary>Z Raporu - Command 61 PTkZReport.</summary>
        public InPosConnectResult PrintZReport()
        {
            return PrintDailyReport(true);
        }

        /// <summary>X/Z raporu aldiktan sonra gerekirse kasiyer girisi yapip satis modunu yeniden acar.</summary>
        public void RestoreSaleModeAfterReport()
        {
            // Does nothing unless INPOS is enabled in the ini. If the state cannot be read and the
            // handle does not answer, it stops quietly; otherwise any state outside IsLoggedIn's
            // list leads to Login and a wait for a startable state. It then starts a sale unless
            // one is already active, and every failure is swallowed or logged.
            if (!YazarkasaIniStore.IsInposYazarkasaActive())
                return;
            RunOnStaThread(delegate
            {
                try
                {
                    InposEcrState ecr;
                    string msg;
                    if (!TryQueryEcrStateQuiet(out ecr, out msg))
                    {
                        if (!_connected || !IsConnectionAlive())
                            return true;
                    }
                    if (ecr == InposEcrState.InposEcrLogin || !IsLoggedIn(ecr))
                    {
                        string loginMsg;
                        if (!TryLogin(out loginMsg))
                            return true;
                        WaitForEcrState(CanStartSaleFromState, 4000);
                        TryQueryEcrStateQuiet(out ecr, out msg);
                    }
                    if (!IsSaleActive(ecr))
                    {
                        string startMsg;
                        TryStartSale(out startMsg);
                    }
                }
                catch (Exception ex)
                {
                    FiscalDiagnosticLog.Exception("INPOS", "REPORT_RESTORE", ex, this.InPosDeviceData());
                }
                return true;
            });
        }

        /// <summary>
        /// Reads IP, port, serial and application number from the ini and applies them with a fixed
        /// 5000 ms timeout, replacing any timeout set earlier through ApplySettings.
        /// </summary>
        private bool TryApplySettingsFromIni(out string error)
        {
            string ip;
            ushort port;
            string sicil;
            uint uygulamaNo;
            if (!YazarkasaIniStore.TryReadInposConnection(out ip, out port, out sicil, out uygulamaNo, out error))
                return false;
            ApplySettings(sicil, ip, port, 5000u, uygulamaNo);
            error = null;
            return true;
        }

        private InPosConnectResult PrintDailyReport(bool isZ)
        {
            // Loads settings from the ini, connects if needed, makes sure a cashier is logged in,
            // cancels any open sale and waits up to 5 s for Idle or MainMenu, then sends XReport
            // or ZReport and waits for printing to end. The success message means the command was
            // accepted; WaitForReportPrintToFinish only logs whether printing finished in time.
            string msg = string.Empty;
            bool ok = RunOnStaThread(delegate
            {
                try
                {
                    string settingsErr;
                    if (!TryApplySettingsFromIni(out settingsErr))
                    {
                        msg = settingsErr ?? "INPOS ayarları eksik veya geçersiz (IP, port, sicil, uygulama no).";
                        return false;
                    }

                    if (!_connected || !IsConnectionAlive())
                    {
                        if (!TryInitialize(out msg))
                            return false;
                    }
                    InposEcrState ecr;
                    string stateMsg;
                    if (!TryQueryEcrStateQuiet(out ecr, out stateMsg) || ecr == InposEcrState.InposEcrLogin || !IsLoggedIn(ecr))
                    {
                        if (!TryLogin(out msg))
                            return false;
                        WaitForEcrState(CanStartSaleFromState, 4000);
                    }
                    else
                    {
                        // The device already shows a logged-in state, so the flag is brought in
                        // line without sending Login.
                        _loggedIn = true;
                    }
                    // The quiet cancel is sent even when no sale is open; its error is only
                    // logged.
                    TryCancelSaleQuiet();
                    WaitForEcrState(delegate(InposEcrState s) { return s == InposEcrState.InposEcrIdle || s == InposEcrState.InposEcrMainMenu; }, 5000);
                    FiscalDiagnosticLog.Info("INPOS", (isZ ? "Z_REPORT" : "X_REPORT"), "START", this.InPosDeviceData());
                    InposExtError err = isZ ? InposExt.ZReport() : InposExt.XReport();
                    if (err != InposExtError.InposNoError)
                    {
                        msg = FormatXzReportError(isZ, err);
                        FiscalDiagnosticLog.Error("INPOS", (isZ ? "Z_REPORT" : "X_REPORT"), "FAIL", "Error=" + err + "; Detail=" + ErrorDetail());
                        return false;
                    }

                    WaitForReportPrintToFinish(isZ);
                    msg = isZ ? "Z raporu yazarkasaya gönderildi." : "X raporu yazarkasaya gönderildi.";
                    FiscalDiagnosticLog.Info("INPOS", (isZ ? "Z_REPORT" : "X_REPORT"), "SUCCESS", this.InPosDeviceData());
                    return true;
                }
                catch (Exception ex)
                {
                    msg = ex.Message;
                    FiscalDiagnosticLog.Exception("INPOS", (isZ ? "Z_REPORT" : "X_REPORT"), ex, this.InPosDeviceData());
                    return false;
                }
            });
            return new InPosConnectResult { Ok = ok, Message = msg };
        }

        /// <summary>
        /// The detail line is added only when the device reports a detail other than None.
        /// </summary>
        private static string FormatXzReportError(bool isZ, InposExtError err)
        {
            string reportName = isZ ? "Z" : "X";
            string detail = string.Empty;
            try
            {
                InposExtErrorDetail d = InposExt.ErrorDetail();
                if (d != InposExtErrorDetail.InposErrorDetailNone)
                    detail = Environment.NewLine + "Hata Detayı: " + (int)d + " (" + d + ")";
            }
            catch { }
            return reportName + " raporu komutu gönderme başarısız. Hata: " + (int)err + " (" + err + ")" + detail;
        }

        /// <summary>
        /// Example: section 3 with an empty name and multiplier 850 gives "3. Kısım 3 %8,5" under
        /// Turkish number formatting; a VAT of 0 drops the percentage.
        /// </summary>
        private static string FormatInposSectionDisplay(byte section, string name, uint multiplier)
        {
            string label = string.IsNullOrWhiteSpace(name) ? ("Kısım " + section.ToString(CultureInfo.InvariantCulture)) : name.Trim();
            decimal vat = DecodeSectionVatPercent(multiplier);
            if (vat <= 0)
                return section.ToString(CultureInfo.InvariantCulture) + ". " + label;
            return section.ToString(CultureInfo.InvariantCulture) + ". " + label + " %" + vat.ToString("0.##", CultureInfo.GetCultureInfo("tr-TR"));
        }

        /// <summary>
        /// Divides by 100 and rounds to two decimals: 1800 gives 18 and 850 gives 8.5.
        /// </summary>
        private static decimal DecodeSectionVatPercent(uint multiplier)
        {
            if (multiplier == 0)
                return 0m;
            return Math.Round(multiplier / 100m, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Same detail rule as FormatXzReportError.
        /// </summary>
        private static string FormatSectionDataError(InposExtError err)
        {
            string detail = string.Empty;
            try
            {
                InposExtErrorDetail d = InposExt.ErrorDetail();
                if (d != InposExtErrorDetail.InposErrorDetailNone)
                    detail = Environment.NewLine + "Hata Detayı: " + (int)d + " (" + d + ")";
            }
            catch { }
            return "Kısım bilgisi alınamadı. Hata: " + (int)err + " (" + err + ")" + detail;
        }

        public InPosFiscalResult PrintFiscalReceipt(IReadOnlyList<InPosSaleLine> lines, decimal netTotal, decimal cashAmount, decimal cardAmount)
        {
            // Runs a complete fiscal receipt on the STA thread through FisKesCore. The delegate's
            // bool is ignored, and the fallback result, carrying msg when it is set, is used only
            // if no result was assigned.
            string msg = string.Empty;
            InPosFiscalResult result = null;
            RunOnStaThread(delegate
            {
                result = FisKesCore(lines, netTotal, cashAmount, cardAmount, out msg);
                return result != null && result.Success;
            });
            return result ?? new InPosFiscalResult
            {
                Success = false,
                Message = string.IsNullOrEmpty(msg) ? "INPOS fiş sonucu alınamadı." : msg,
                StatusCode = "INPOS_EX"
            };
        }

        // ------------------------------------------------------------------
        // Parcali odeme: once kalemler yuklenir, sonra her parca AddPayment ile gonderilir.
        // ------------------------------------------------------------------

        public InPosFiscalResult PreparePartialSaleItems(IReadOnlyList<InPosSaleLine> lines)
        {
            // First call of a split payment: makes sure a sale is open and the lines are added,
            // and returns the device's remaining amount.
            InPosFiscalResult result = null;
            RunOnStaThread(delegate
            {
                result = PreparePartialSaleItemsCore(lines);
                return true;
            });
            return result ?? new InPosFiscalResult { Success = false, Message = "INPOS kalem yükleme sonucu alınamadı.", StatusCode = "INPOS_EX" };
        }

        public InPosFiscalResult AddOpenSalePayment(decimal amountTl, bool creditCard)
        {
            // Adds one payment piece to a sale that is already open on the device, without loading
            // items or starting a sale.
            InPosFiscalResult result = null;
            RunOnStaThread(delegate
            {
                result = AddOpenSalePaymentCore(amountTl, creditCard);
                return true;
            });
            return result ?? new InPosFiscalResult { Success = false, Message = "INPOS parça ödeme sonucu alınamadı.", StatusCode = "INPOS_EX" };
        }

        public InPosFiscalResult AddPartialPayment(IReadOnlyList<InPosSaleLine> lines, decimal amountTl, bool creditCard)
        {
            // Adds one payment piece, first loading the lines if this split sale has not loaded
            // them yet.
            InPosFiscalResult result = null;
            RunOnStaThread(delegate
            {
                result = AddPartialPaymentCore(lines, amountTl, creditCard);
                return true;
            });
            return result ?? new InPosFiscalResult { Success = false, Message = "INPOS parça ödeme sonucu alınamadı.", StatusCode = "INPOS_EX" };
        }

        private InPosFiscalResult PreparePartialSaleItemsCore(IReadOnlyList<InPosSaleLine> lines)
        {
            // Guarded by _fiscalSaleRunning. On success RemainingAmount is the device's
            // amountToPay in TL and _partialNextSaleIssued is cleared for the next
            // TryOpenNextSaleAfterPartialFiscal. A diagnostic sale is begun when CorrelationId is
            // "-".
            InPosFiscalResult result = new InPosFiscalResult();
            if (_fiscalSaleRunning)
            {
                result.Message = "INPOS fiş zaten çalışıyor; tekrar gönderilmedi.";
                result.StatusCode = "INPOS_BUSY";
                return result;
            }

            _fiscalSaleRunning = true;
            try
            {
                string message;
                InposEcrSaleTotals totals;
                if (!TryEnsurePartialItemsLoaded(lines, out totals, out message))
                {
                    result.Message = message ?? "INPOS kalemler yüklenemedi.";
                    result.StatusCode = _lastStatus;
                    return result;
                }

                _partialNextSaleIssued = false;
                result.Success = true;
                result.RemainingAmount = KurusToTl(totals.amountToPay);
                result.Message = "INPOS satış kalemleri yüklendi.";
                LogSale("Partial prepare OK amountToPayKurus=" + totals.amountToPay);
                if (string.Equals(FiscalDiagnosticLog.CorrelationId, "-", StringComparison.Ordinal))
                    FiscalDiagnosticLog.BeginSale();
                FiscalDiagnosticLog.Info("INPOS", "PARTIAL_PAYMENT", "START",
                    FiscalDiagnosticLog.FromKurus("Total", totals.totalAmount) + "; " + FiscalDiagnosticLog.FromKurus("Remaining", totals.amountToPay));
                return result;
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
                result.StatusCode = "INPOS_EX";
                FiscalDiagnosticLog.Exception("INPOS", "PARTIAL_PAYMENT", ex);
                return result;
            }
            finally
            {
                _fiscalSaleRunning = false;
            }
        }

        /// <summary>
        /// Reads SaleState, then ReceiptData for the receipt number it returned, keeping the
        /// receipt numbers in _receipt either way. When ReceiptData succeeds, its totals replace
        /// the SaleState totals. When it fails, the result is false only if requireReceiptData is
        /// set; otherwise the SaleState totals stand and message still holds the error.
        /// </summary>
        private bool TryExtTestPaymentSnapshot(bool requireReceiptData, out InposEcrSaleTotals totals, out string message)
        {
            message = null;
            totals = new InposEcrSaleTotals();
            InposEcrSaleState saleState;
            var receipt = new Inpos.InposSaleReceipt { receiptNo = _receipt.receiptNo, zNo = _receipt.zNo };
            // Receipt numbers go in and come back by ref; they are copied into _receipt only after
            // a successful call.
            InposExtError err = InposExt.SaleState(_cfg.TimeoutMs, out saleState, ref totals, ref receipt);
            if (err != InposExtError.InposNoError)
            {
                _lastStatus = ((int)err).ToString(CultureInfo.InvariantCulture);
                message = "Satış durumu sorgulanamadı. Hata: " + (int)err + " (" + err + ")" + ErrorDetail();
                LogSale("ExtTest SaleState fail " + (int)err + " sale=" + saleState);
                return false;
            }

            _receipt.receiptNo = receipt.receiptNo;
            _receipt.zNo = receipt.zNo;

            LogSale("ExtTest SaleState amountToPay=" + totals.amountToPay +
                " cash=" + totals.cashPaymentAmount + " card=" + totals.creditCardPaymentAmount + " sale=" + saleState);

            var fiscalInfo = new InposSaleReceipt { receiptNo = receipt.receiptNo, zNo = receipt.zNo };
            var receiptTotals = new InposEcrSaleTotals();
            InposExtError fisErr = InposExt.ReceiptData(_cfg.TimeoutMs, ref fiscalInfo, ref receiptTotals);
            if (fisErr != InposExtError.InposNoError)
            {
                _lastStatus = ((int)fisErr).ToString(CultureInfo.InvariantCulture);
                message = "ReceiptData hata: " + (int)fisErr + " (" + fisErr + ")" + ErrorDetail();
                LogSale("ExtTest ReceiptData fail " + (int)fisErr);
                return requireReceiptData ? false : true;
            }

            totals = receiptTotals;
            _receipt.receiptNo = fiscalInfo.receiptNo;
            _receipt.zNo = fiscalInfo.zNo;
            LogSale("ExtTest ReceiptData amountToPay=" + totals.amountToPay +
                " cash=" + totals.cashPaymentAmount + " card=" + totals.creditCardPaymentAmount);
            return true;
        }

        /// <summary>
        /// True when the card total rose by the amount sent, allowing one kuruş short: before 1000,
        /// after 1999 and amount 1000 gives 999 + 1 &gt;= 1000. No rise, or an amount of 0, gives
        /// false.
        /// </summary>
        private static bool CardCollectionIncreased(ulong before, ulong after, ulong payKurus)
        {
            if (after <= before || payKurus == 0)
                return false;
            return (after - before) + 1UL >= payKurus;
        }

        /// <summary>
        /// Cash plus card covers the total with one kuruş of slack, so total 5000 with cash 2000
        /// and card 2999 is covered. With a total of 0, some payment must exist and nothing may be
        /// left to pay.
        /// </summary>
        private static bool OfficialPaymentsCoverTotal(InposEcrSaleTotals totals)
        {
            ulong paid = totals.cashPaymentAmount + totals.creditCardPaymentAmount;
            if (totals.totalAmount > 0)
                return paid + 1UL >= totals.totalAmount;
            return paid > 0 && totals.amountToPay == 0;
        }

        /// <summary>
        /// Maps ECR state, sale state, two codes and payment type to an outcome. MainMenu with an
        /// idle sale and both codes 0 is success for any type, and card-specific rules follow.
        /// PaperOut with an idle sale and code 6 in either field gives KagitYok for both types;
        /// anything unmatched is Beklemede.
        /// </summary>
        private static InposSatisSonucu InposSatisSonucunuDegerlendir(
            InposEcrState yazarkasaDurumu,
            InposEcrSaleState satisDurumu,
            int hataKodu,
            int fisYanitKodu,
            InposOdemeTipi odemeTipi)
        {
            if (yazarkasaDurumu == InposEcrState.InposEcrMainMenu &&
                satisDurumu == InposEcrSaleState.InposSaleIdle &&
                hataKodu == 0 &&
                fisYanitKodu == 0)
            {
                return InposSatisSonucu.Basarili;
            }

            bool isKart = odemeTipi == InposOdemeTipi.KrediKarti;
            bool isNakit = odemeTipi == InposOdemeTipi.Nakit;

            if (isKart && yazarkasaDurumu == InposEcrState.InposEcrSaleWithCardPaymentCanceled)
                return InposSatisSonucu.Basarisiz;
            if (isKart && yazarkasaDurumu == InposEcrState.InposEcrIdle)
                return InposSatisSonucu.Basarili;
            if (isKart && yazarkasaDurumu == InposEcrState.InposEcrMainMenu && satisDurumu == InposEcrSaleState.InposSaleIdle)
                return InposSatisSonucu.Basarili;
            if (isKart && yazarkasaDurumu == InposEcrState.InposEcrPaperOut && satisDurumu == InposEcrSaleState.InposSaleIdle)
            {
                if (hataKodu == 6 || fisYanitKodu == 6)
                    return InposSatisSonucu.KagitYok;
            }
            if (isNakit && yazarkasaDurumu == InposEcrState.InposEcrPaperOut && satisDurumu == InposEcrSaleState.InposSaleIdle)
            {
                if (hataKodu == 6 || fisYanitKodu == 6)
                    return InposSatisSonucu.KagitYok;
            }
            if (isNakit && yazarkasaDurumu == InposEcrState.InposEcrMainMenu && satisDurumu == InposEcrSaleState.InposSaleIdle)
                return InposSatisSonucu.Basarili;

            return InposSatisSonucu.Beklemede;
        }

        private bool TryReadOfficialPaymentTotals(InposEcrState ecr, InposEcrSaleState sale, out InposEcrSaleTotals totals)
        {
            // While a sale or payment step is visible, SaleState totals are used if they already
            // cover the total; otherwise, and in any other state, ReceiptData totals are read.
            totals = new InposEcrSaleTotals();
            if (ecr == InposEcrState.InposEcrSaleStarted || ecr == InposEcrState.InposEcrPaymentSelect ||
                sale == InposEcrSaleState.InposSaleWaitingForReceiptReceive)
            {
                InposEcrSaleState saleState;
                if (TryReadSaleTotals(_cfg.TimeoutMs, out saleState, out totals) && OfficialPaymentsCoverTotal(totals))
                    return true;
            }
            return TryReadReceiptTotals(out totals);
        }

        /// <summary>
        /// Same one-kuruş tolerance as CardCollectionIncreased, applied to the cash total.
        /// </summary>
        private static bool CashCollectionIncreased(ulong before, ulong after, ulong payKurus)
        {
            if (after <= before || payKurus == 0)
                return false;
            return (after - before) + 1UL >= payKurus;
        }

        private bool WaitOpenSaleCollection(bool creditCard, ulong amountBefore, ulong payKurus, ulong cashBefore, ulong cardBefore,
            out InposEcrSaleTotals totals, out OpenSaleCollect collected)
        {
            // Polls an open sale after AddPayment until the piece is proven collected, declined or
            // cancelled by the user, or the time limit passes. Bank and printing states only
            // extend the wait. With readable totals, a rise in the paid type decides; without
            // them, an Idle or MainMenu device means the receipt closed and the piece is taken as
            // collected. Returns true only for Approved, with totals.amountToPay as the remaining
            // amount.
            totals = new InposEcrSaleTotals();
            collected = OpenSaleCollect.StillOpen;
            // A card piece with 30 s added through ExtendActiveWait waits up to 210000 ms; cash
            // waits 90000 ms plus any extension.
            int waitMs = (creditCard ? 180000 : 90000) + _extraWaitMs;

            // Primes the live snapshot so EvaluateSafeCancel measures approval against this
            // piece's card baseline and amount.
            lock (_liveDeviceLock)
            {
                _liveCardApproved = false;
                _liveCardBefore = cardBefore;
                _livePayKurus = payKurus;
                _liveCreditCardInFlight = creditCard;
            }

            bool sawFiscalClose = false;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < waitMs)
            {
                Pump();
                // A user cancel is reported as Declined. The request is consumed here so it does
                // not also end the next wait.
                if (_safeCancelRequested)
                {
                    LogSale("Safe cancel requested by user confirmed in open sale loop");
                    _safeCancelRequested = false;
                    collected = OpenSaleCollect.Declined;
                    return false;
                }
                InposEcrState ecr;
                InposEcrSaleState sale;
                // A 1 s read keeps the loop responsive; its error code is not checked, only the
                // states are used.
                InposExt.EcrSaleState(1000, out ecr, out sale);
                // Publishes the new states with the totals from the previous poll; the totals are
                // replaced below once a fresh read succeeds.
                UpdateLiveDeviceState(ecr, sale, totals, cardBefore, payKurus, false);
                if (IsFiscalCloseActivity(ecr, sale))
                {
                    if (!sawFiscalClose)
                        LogPartial("FISCAL_CLOSE_SEEN ecr=" + ecr + " sale=" + sale);
                    sawFiscalClose = true;
                }
                // While the bank or printer is busy, totals are not read, so a half-finished
                // transaction is never judged.
                if (IsOpenSaleCardWork(ecr, sale))
                {
                    LogSale("OpenSale card work ECR=" + ecr + " Sale=" + sale +
                        " detail=" + ((int)InposExt.ErrorDetail()).ToString(CultureInfo.InvariantCulture));
                    Thread.Sleep(300);
                    continue;
                }

                InposEcrSaleState stOut;
                InposEcrSaleTotals t;
                // Totals are read with a 1 s timeout; a failed read goes to the branch that judges
                // by ECR state alone.
                if (TryReadSaleTotals(1000, out stOut, out t))
                {
                    totals = t;
                    LogSale("OpenSale poll amountToPay=" + t.amountToPay + " total=" + t.totalAmount +
                        " cash=" + t.cashPaymentAmount + " card=" + t.creditCardPaymentAmount +
                        " sale=" + stOut + " ecr=" + ecr + " detail=" + ((int)InposExt.ErrorDetail()).ToString(CultureInfo.InvariantCulture));

                    bool cardUp = CardCollectionIncreased(cardBefore, t.creditCardPaymentAmount, payKurus);
                    UpdateLiveDeviceState(ecr, stOut, t, cardBefore, payKurus, creditCard && cardUp);
                    // Cash also counts when this piece was meant to cover everything left and the
                    // device now shows nothing to pay, even if the cash total did not rise by the
                    // full amount.
                    bool cashUp = CashCollectionIncreased(cashBefore, t.cashPaymentAmount, payKurus) ||
                        (payKurus >= amountBefore && t.amountToPay == 0);

                    if ((creditCard && cardUp) || (!creditCard && cashUp))
                    {
                        // Works out the remaining amount from the deltas and prefers the device's
                        // value only if it already dropped and is not above the computed one.
                        // Example: 5000 left, a card piece of 2000, card total 0 → 2000, device
                        // still showing 5000: the computed 3000 is used; if the device shows 3000,
                        // that is used too.
                        ulong paidDeltaTotal = 0;
                        if (t.cashPaymentAmount >= cashBefore) paidDeltaTotal += t.cashPaymentAmount - cashBefore;
                        if (t.creditCardPaymentAmount >= cardBefore) paidDeltaTotal += t.creditCardPaymentAmount - cardBefore;
                        ulong logicalRemain = amountBefore > paidDeltaTotal ? amountBefore - paidDeltaTotal : 0;
                        ulong effectiveRemain = logicalRemain;
                        if (t.amountToPay < amountBefore && t.amountToPay <= logicalRemain)
                            effectiveRemain = t.amountToPay;
                        LogPartial("COLLECT cardUp=" + cardUp + " cashUp=" + cashUp + " deviceAmountToPay=" + t.amountToPay +
                            " logicalRemain=" + effectiveRemain + " cardBefore=" + cardBefore + " cardAfter=" + t.creditCardPaymentAmount +
                            " cashBefore=" + cashBefore + " cashAfter=" + t.cashPaymentAmount + " sale=" + stOut + " ecr=" + ecr);
                        // Something is still left to pay: the piece is approved and the sale stays
                        // open for the next piece.
                        if (effectiveRemain > 0)
                        {
                            t.amountToPay = effectiveRemain;
                            totals = t;
                            collected = OpenSaleCollect.Approved;
                            LogPartial((creditCard ? "CARD_APPROVED=TRUE" : "CASH_APPROVED=TRUE") +
                                " remain=" + effectiveRemain);
                            if (creditCard)
                            {
                                LogCard("CARD_APPROVED=TRUE");
                                LogCard("SALE_STATE=" + stOut + " ecr=" + ecr);
                                LogCard("CARD_TOTAL_AFTER=" + t.creditCardPaymentAmount.ToString(CultureInfo.InvariantCulture));
                                LogCard("WAIT_EXIT_REASON=APPROVED");
                            }
                            return true;
                        }
                        // Nothing is left by the deltas: approved when the device shows 0 to pay
                        // or is back at MainMenu with an idle sale; otherwise polling continues
                        // until the receipt closes.
                        if (t.amountToPay == 0 || (ecr == InposEcrState.InposEcrMainMenu && sale == InposEcrSaleState.InposSaleIdle))
                        {
                            t.amountToPay = 0;
                            totals = t;
                            collected = OpenSaleCollect.Approved;
                            LogPartial((creditCard ? "CARD_APPROVED=TRUE" : "CASH_APPROVED=TRUE") +
                                " SALE_CLOSED ecr=" + ecr + " sale=" + sale);
                            return true;
                        }
                        LogPartial("COVERED_WAIT_CLOSE ecr=" + ecr + " sale=" + sale);
                    }

                    // A card-cancelled state with no rise in the card total is a decline; a rise
                    // would have been handled above.
                    if (creditCard && ecr == InposEcrState.InposEcrSaleWithCardPaymentCanceled &&
                        t.creditCardPaymentAmount <= cardBefore)
                    {
                        collected = OpenSaleCollect.Declined;
                        LogCard("SALE_STATE=" + stOut + " ecr=" + ecr);
                        LogCard("CARD_TOTAL_AFTER=" + t.creditCardPaymentAmount.ToString(CultureInfo.InvariantCulture));
                        LogCard("CARD_APPROVED=FALSE");
                        LogCard("DECLINE_EVIDENCE=InposEcrSaleWithCardPaymentCanceled card=" + t.creditCardPaymentAmount.ToString(CultureInfo.InvariantCulture));
                        LogCard("WAIT_EXIT_REASON=DECLINED");
                        return false;
                    }
                }
                else
                {
                    // SaleState is unreadable: an Idle or MainMenu device is taken as a finished
                    // receipt, and TryAcceptFiscalClose fills in the totals from the baselines.
                    if (TryAcceptFiscalClose(creditCard, amountBefore, payKurus, cashBefore, cardBefore,
                        ecr, sale, sawFiscalClose, ref totals, ref collected))
                        return true;
                    if (creditCard && ecr == InposEcrState.InposEcrSaleWithCardPaymentCanceled)
                    {
                        LogSale("OpenSale card canceled ecr=" + ecr + " sale=" + sale +
                            " detail=" + ((int)InposExt.ErrorDetail()).ToString(CultureInfo.InvariantCulture) +
                            " lastCard=" + totals.creditCardPaymentAmount.ToString(CultureInfo.InvariantCulture));
                        // The decline is judged on the last totals that were read, which are zeros
                        // if no read succeeded during this wait.
                        if (totals.creditCardPaymentAmount <= cardBefore)
                        {
                            collected = OpenSaleCollect.Declined;
                            LogCard("SALE_STATE=" + sale + " ecr=" + ecr);
                            LogCard("CARD_TOTAL_AFTER=" + totals.creditCardPaymentAmount.ToString(CultureInfo.InvariantCulture));
                            LogCard("CARD_APPROVED=FALSE");
                            LogCard("DECLINE_EVIDENCE=InposEcrSaleWithCardPaymentCanceled");
                            LogCard("WAIT_EXIT_REASON=DECLINED");
                            return false;
                        }
                    }
                    else
                        LogSale("OpenSale unread ecr=" + ecr + " sale=" + sale +
                            " detail=" + ((int)InposExt.ErrorDetail()).ToString(CultureInfo.InvariantCulture));
                }
                Thread.Sleep(300);
            }

            // A timeout leaves StillOpen, which the caller reports as a payment still in progress
            // rather than a failure or a decline.
            collected = OpenSaleCollect.StillOpen;
            if (creditCard)
            {
                LogCard("CARD_APPROVED=UNKNOWN");
                LogCard("WAIT_EXIT_REASON=TIMEOUT");
            }
            return false;
        }

        /// <summary>
        /// Accepts the piece only for Idle or MainMenu. The totals are built, not read: nothing
        /// left to pay, totalAmount set to amountBefore, and the paid type's total raised by
        /// payKurus. Example: a card piece of 3000 with card 2000 and cash 500 before gives card
        /// 5000 and cash 500.
        /// </summary>
        private bool TryAcceptFiscalClose(bool creditCard, ulong amountBefore, ulong payKurus, ulong cashBefore, ulong cardBefore,
            InposEcrState ecr, InposEcrSaleState sale, bool sawFiscalClose, ref InposEcrSaleTotals totals, ref OpenSaleCollect collected)
        {
            // Cihaz bosta / ana menude ise fis kapanmis kabul edilir ve gonderilen parca tahsil edilmis sayilir.
            if (ecr != InposEcrState.InposEcrIdle &&
                ecr != InposEcrState.InposEcrMainMenu)
            {
                return false;
            }
            totals.amountToPay = 0;
            totals.totalAmount = amountBefore;
            if (creditCard)
            {
                totals.creditCardPaymentAmount = cardBefore + payKurus;
                totals.cashPaymentAmount = cashBefore;
            }
            else
            {
                totals.cashPaymentAmount = cashBefore + payKurus;
                totals.creditCardPaymentAmount = cardBefore;
            }
            collected = OpenSaleCollect.Approved;
            LogPartial("FISCAL_COMPLETION_VERIFIED=TRUE ecr=" + ecr + " sale=" + sale +
                " sawClose=" + sawFiscalClose +
                " cash=" + totals.cashPaymentAmount.ToString(CultureInfo.InvariantCulture) +
                " card=" + totals.creditCardPaymentAmount.ToString(CultureInfo.InvariantCulture) +
                " amountToPay=0");
            LogSale("OpenSale closed after fiscal finalize ECR=" + ecr + " card=" + creditCard);
            return true;
        }

        /// <summary>
        /// Either state shows the receipt being finished: the sale is waiting for the receipt, or
        /// the merchant slip is printing.
        /// </summary>
        private static bool IsFiscalCloseActivity(InposEcrState ecr, InposEcrSaleState sale)
        {
            if (sale == InposEcrSaleState.InposSaleWaitingForReceiptReceive)
                return true;
            return ecr == InposEcrState.InposEcrPrintingMerchantSlip;
        }

        /// <summary>
        /// Sale states waiting for the transaction or the receipt, and ECR states for bank
        /// connection, bank or merchant-slip printing, or waiting for a card, all count as card
        /// work in progress.
        /// </summary>
        private static bool IsOpenSaleCardWork(InposEcrState ecr, InposEcrSaleState sale)
        {
            switch (sale)
            {
                case InposEcrSaleState.InposSaleWaitingForTransactionCompleted:
                case InposEcrSaleState.InposSaleWaitingForReceiptReceive:
                {
                    return true;
                }
            }
            if (ecr == InposEcrState.InposEcrBankConnection || ecr == InposEcrState.InposEcrPrintBank ||
                ecr == InposEcrState.InposEcrPrintingMerchantSlip)
            {
                return true;
            }
            return ecr == InposEcrState.InposEcrWaitingForCard;
        }

        /// <summary>
        /// SaleState with the caller's timeout; on success the receipt numbers are updated. Unlike
        /// QuerySaleStateRaw, it leaves _lastStatus alone.
        /// </summary>
        private bool TryReadSaleTotals(uint timeoutMs, out InposEcrSaleState saleState, out InposEcrSaleTotals totals)
        {
            totals = new InposEcrSaleTotals();
            saleState = InposEcrSaleState.InposSaleIdle;
            var receipt = new Inpos.InposSaleReceipt { receiptNo = _receipt.receiptNo, zNo = _receipt.zNo };
            InposExtError err = InposExt.SaleState(timeoutMs, out saleState, ref totals, ref receipt);
            if (err != InposExtError.InposNoError)
            {
                LogSale("OpenSale SaleState " + (int)err + " (" + err + ") sale=" + saleState);
                return false;
            }
            _receipt.receiptNo = receipt.receiptNo;
            _receipt.zNo = receipt.zNo;
            return true;
        }

        /// <summary>
        /// ReceiptData for the current receipt and Z numbers with the configured timeout; updates
        /// them on success and logs the totals.
        /// </summary>
        private bool TryReadReceiptTotals(out InposEcrSaleTotals totals)
        {
            totals = new InposEcrSaleTotals();
            var receipt = new Inpos.InposSaleReceipt { receiptNo = _receipt.receiptNo, zNo = _receipt.zNo };
            InposExtError err = InposExt.ReceiptData(_cfg.TimeoutMs, ref receipt, ref totals);
            if (err != InposExtError.InposNoError)
            {
                LogSale("OpenSale ReceiptData " + (int)err + " (" + err + ")");
                return false;
            }
            _receipt.receiptNo = receipt.receiptNo;
            _receipt.zNo = receipt.zNo;
            LogSale("OpenSale ReceiptData amountToPay=" + totals.amountToPay +
                " cash=" + totals.cashPaymentAmount + " card=" + totals.creditCardPaymentAmount);
            return true;
        }

        private InPosFiscalResult AddOpenSalePaymentCore(decimal amountTl, bool creditCard)
        {
            // One piece on an already open receipt; the device must show an active sale, and no
            // StartSale is ever sent here. Baselines come from ReceiptData and, if readable, the
            // fresher SaleState totals, and the amount is capped to what is left. After
            // AddPayment, only a LocalReject classification fails at once; anything else goes to
            // WaitOpenSaleCollection, which decides.
            InPosFiscalResult result = new InPosFiscalResult();
            if (_fiscalSaleRunning)
            {
                result.Message = "INPOS fiş zaten çalışıyor; tekrar gönderilmedi.";
                result.StatusCode = "INPOS_BUSY";
                return result;
            }

            _fiscalSaleRunning = true;
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                LogPartial("START exe=" + assembly.Location + " build=" + 
                    (assembly.GetName().Version == null ? "-" : assembly.GetName().Version.ToString()) +
                    " pay=" + (creditCard ? "CARD" : "CASH") + " amountKurus=" + TlToKurus(amountTl).ToString(CultureInfo.InvariantCulture));

                InposEcrState currentEcr;
                string st;
                if (!TryQueryEcrStateQuiet(out currentEcr, out st) || !IsSaleActive(currentEcr))
                {
                    result.Message = "INPOS açık satışı yok. Yeni satış başlatılmadı.";
                    result.StatusCode = "INPOS_NO_SALE";
                    return result;
                }

                InposEcrSaleTotals totals;
                string message;
                var payType = creditCard ? PaymentType.PaymentTypeCreditCard : PaymentType.PaymentTypeCash;
                ulong cardBefore = 0;
                ulong payKurus = TlToKurus(amountTl);
                InposEcrState ecrBefore;
                InposExt.EcrState(_cfg.TimeoutMs, out ecrBefore);

                // requireReceiptData is true, so no payment is sent unless ReceiptData for the
                // open receipt can be read.
                if (!TryExtTestPaymentSnapshot(requireReceiptData: true, out totals, out message))
                {
                    result.Message = message ?? "ReceiptData okunamadı. AddPayment gönderilmedi.";
                    result.StatusCode = _lastStatus;
                    return result;
                }

                InposEcrSaleState saleStateBefore;
                InposEcrSaleTotals saleTotals;
                // SaleState totals, when readable, replace the ReceiptData ones as the baseline.
                if (TryReadSaleTotals(_cfg.TimeoutMs, out saleStateBefore, out saleTotals))
                    totals = saleTotals;

                ulong cashBefore = totals.cashPaymentAmount;
                cardBefore = totals.creditCardPaymentAmount;
                ulong amountBefore = totals.amountToPay;
                // The cap stops a piece from overpaying: 80.00 TL against 50.00 TL left sends 5000
                // kuruş. With 0 left the cap is skipped and the amount is sent as given.
                if (amountBefore > 0 && payKurus > amountBefore)
                    payKurus = amountBefore;
                if (payKurus == 0)
                {
                    result.Message = "Geçerli ödeme tutarı yok.";
                    result.StatusCode = "INPOS_ODEME";
                    result.RemainingAmount = KurusToTl(amountBefore);
                    return result;
                }

                LogSale("OpenSale AddPayment type=" + payType + " kurus=" + payKurus +
                    " amountBefore=" + amountBefore + " cashBefore=" + cashBefore + " cardBefore=" + cardBefore + " sale=" + saleStateBefore);
                var stType = InposSaleType.InposSaleTypeNone;
                InposExt.SaleType(_cfg.TimeoutMs, ref stType);

                string pieceLabel = creditCard ? "CARD" : "CASH";
                var sw = Stopwatch.StartNew();
                LogPartial("BEFORE AddPayment " + pieceLabel + " type=" + (int)payType +
                    " amount=" + payKurus.ToString(CultureInfo.InvariantCulture) + " amountToPay=" + amountBefore.ToString(CultureInfo.InvariantCulture) +
                    " cardBefore=" + cardBefore.ToString(CultureInfo.InvariantCulture) + " cashBefore=" + cashBefore.ToString(CultureInfo.InvariantCulture) + " sale=" + saleStateBefore);
                // AddPayment takes no timeout argument; its duration is measured for the trace
                // log.
                InposExtError err = InposExt.AddPayment(payType, payKurus);
                sw.Stop();
                int addPayDetail = (int)InposExt.ErrorDetail();
                LogPartial("AFTER AddPayment " + pieceLabel + " result=" + (int)err + " (" + err + ")" +
                    " detail=" + addPayDetail.ToString(CultureInfo.InvariantCulture) + " durationMs=" + sw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
                if (creditCard)
                {
                    LogCard("PAYMENT_SENT amount=" + payKurus.ToString(CultureInfo.InvariantCulture));
                    LogCard("SDK_RESULT=" + (int)err + " (" + err + ") detail=" + addPayDetail.ToString(CultureInfo.InvariantCulture));
                    LogCard("CARD_TOTAL_BEFORE=" + cardBefore.ToString(CultureInfo.InvariantCulture));
                }
                LogSale("OpenSale AddPayment ret=" + (int)err + " (" + err + ") detail=" + addPayDetail + " type=" + payType + " (" + (int)payType + ")");

                // The error code alone does not decide: InPosCardFinalizer.ClassifyAddPayment
                // combines code and detail, and only LocalReject ends the piece before any wait.
                if (InPosCardFinalizer.ClassifyAddPayment((int)err, addPayDetail) == InPosAddPaymentKind.LocalReject)
                {
                    result.Message = "Ödeme eklenemedi: " + (int)err + " (" + err + ")" + ErrorDetail();
                    result.StatusCode = ((int)err).ToString(CultureInfo.InvariantCulture);
                    result.RemainingAmount = KurusToTl(amountBefore);
                    return result;
                }

                InposEcrSaleTotals t;
                OpenSaleCollect collected;
                // On success WaitOpenSaleCollection returns the remaining amount in t.amountToPay.
                if (!WaitOpenSaleCollection(creditCard, amountBefore, payKurus, cashBefore, cardBefore, out t, out collected))
                {
                    result.Success = false;
                    result.SaleCompleted = false;
                    // A decline maps to 2601; a timeout becomes INPOS_CARD_OPEN or
                    // INPOS_CASH_OPEN, meaning the outcome is still unknown. In both cases
                    // RemainingAmount is the amount before this piece.
                    result.CardDeclined = collected == OpenSaleCollect.Declined;
                    result.RemainingAmount = KurusToTl(amountBefore);
                    if (result.CardDeclined)
                    {
                        result.Message = "Ödeme alınamadı. Yeniden deneyebilirsiniz.";
                        result.StatusCode = "2601";
                    }
                    else
                    {
                        result.CardDeclined = false;
                        result.Message = creditCard
                            ? "Kart işlemi devam ediyor. Nakit gönderilmedi."
                            : "Nakit tahsilatı henüz doğrulanmadı.";
                        result.StatusCode = creditCard ? "INPOS_CARD_OPEN" : "INPOS_CASH_OPEN";
                    }
                    LogPartial((creditCard ? "CARD_APPROVED=" : "CASH_APPROVED=") +
                        (collected == OpenSaleCollect.Declined ? "FALSE" : "UNKNOWN") +
                        " collected=" + collected);
                    LogSale("OpenSale collect " + collected + " card=" + creditCard);
                    return result;
                }

                // EndSale(InposSaleComplete) cagrisi oturumu kapatir; acik satis devam
                // ederken yalniz AddPayment ile kalan tutar ekleniyor.
                InposEcrSaleTotals itemTotals;
                // Refreshes the _receipt numbers through ReceiptData; its totals are not used for
                // the result.
                TryReadReceiptTotals(out itemTotals);
                result.Success = true;
                result.RemainingAmount = KurusToTl(t.amountToPay);
                // The sale counts as complete when the remaining amount reached 0; completion
                // resets the split-sale flags, but no EndSale or StartSale is sent.
                result.SaleCompleted = t.amountToPay == 0;
                result.NextSaleStarted = false;
                // 2800 for a completed sale or any cash piece, 2600 for a card piece that leaves
                // an amount open.
                result.StatusCode = result.SaleCompleted ? "2800" : (creditCard ? "2600" : "2800");
                result.Message = result.SaleCompleted
                    ? "INPOS satışı AddPayment ile tamamlandı."
                    : (creditCard ? "Kredi kartı parçası alındı." : "Nakit parçası alındı.");
                if (result.SaleCompleted)
                {
                    ResetPartialSessionFlags();
                }
                LogPartial("END " + pieceLabel + " approved=TRUE remain=" + t.amountToPay.ToString(CultureInfo.InvariantCulture) +
                    " saleCompleted=" + result.SaleCompleted + " receiptNo=" + _receipt.receiptNo.ToString(CultureInfo.InvariantCulture) + " zNo=" + _receipt.zNo.ToString(CultureInfo.InvariantCulture));
                LogSale("OpenSale AddPayment OK remainingKurus=" + t.amountToPay +
                    " completed=" + result.SaleCompleted + " (EndSale/StartSale yok)");
                return result;
            }
            catch (AccessViolationException ex)
            {
                // Native faults are reported as INPOS_SEH without cancelling, so any collection
                // already made stays on the receipt.
                result.Message = "InPOS cihaz/bağlantı hatası.";
                result.StatusCode = "INPOS_SEH";
                FiscalDiagnosticLog.Exception("INPOS", "NATIVE_CALL", ex, "Method=AddOpenSalePayment");
                return result;
            }
            catch (System.Runtime.InteropServices.SEHException ex)
            {
                result.Message = "InPOS cihaz/bağlantı hatası.";
                result.StatusCode = "INPOS_SEH";
                FiscalDiagnosticLog.Exception("INPOS", "NATIVE_CALL", ex, "Method=AddOpenSalePayment");
                return result;
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
                result.StatusCode = "INPOS_EX";
                FiscalDiagnosticLog.Exception("INPOS", "PARTIAL_PAYMENT", ex, "Method=AddOpenSalePayment");
                return result;
            }
            finally
            {
                _fiscalSaleRunning = false;
            }
        }

        private InPosFiscalResult AddPartialPaymentCore(IReadOnlyList<InPosSaleLine> lines, decimal amountTl, bool creditCard)
        {
            // One piece of a split payment, loading the items first if needed. Baselines and the
            // capped amount come from SaleState, and after AddPayment, WaitPaymentSettle with
            // acceptOpenSalePartial decides. The remaining amount is then read again, and reaching
            // 0 completes the sale without EndSale. Exceptions cancel the receipt only for a cash
            // piece on a receipt with no collection yet.
            InPosFiscalResult result = new InPosFiscalResult();
            if (_fiscalSaleRunning)
            {
                result.Message = "INPOS fiş zaten çalışıyor; tekrar gönderilmedi.";
                result.StatusCode = "INPOS_BUSY";
                return result;
            }

            _fiscalSaleRunning = true;
            // Declared outside the try so the catch blocks can tell whether anything was collected
            // before this piece.
            ulong cashBefore = 0;
            ulong cardBefore = 0;
            try
            {
                var payType = creditCard ? PaymentType.PaymentTypeCreditCard : PaymentType.PaymentTypeCash;
                LogSale("Partial piece start card=" + creditCard + " tl=" + amountTl.ToString("0.00", CultureInfo.InvariantCulture) +
                    " itemsLoaded=" + _kalemlerYuklendi);
                if (string.Equals(FiscalDiagnosticLog.CorrelationId, "-", StringComparison.Ordinal))
                    FiscalDiagnosticLog.BeginSale();
                string stage = creditCard ? "PAYMENT_CARD" : "PAYMENT_CASH";
                InposEcrSaleTotals totals;
                if (!TryEnsurePartialItemsLoaded(lines, out totals, out string message))
                {
                    result.Message = message ?? "INPOS satış hazır değil.";
                    result.StatusCode = _lastStatus;
                    return result;
                }

                var stOut = InposSaleType.InposSaleTypeNone;
                InposExt.SaleType(_cfg.TimeoutMs, ref stOut);

                InposEcrSaleState saleState;
                // A failed read ends the piece unless it still produced a non-zero amount to pay.
                if (!QuerySaleState(out saleState, out totals, out message) && totals.amountToPay == 0)
                {
                    result.Message = message ?? "SaleState okunamadı.";
                    result.StatusCode = _lastStatus;
                    return result;
                }

                cashBefore = totals.cashPaymentAmount;
                cardBefore = totals.creditCardPaymentAmount;
                ulong amountBefore = totals.amountToPay;
                ulong payKurus = TlToKurus(amountTl);
                if (amountBefore > 0 && payKurus > amountBefore)
                    payKurus = amountBefore;
                if (payKurus == 0)
                {
                    result.Message = "Geçerli ödeme tutarı yok.";
                    result.StatusCode = "INPOS_ODEME";
                    return result;
                }

                LogSale("Partial AddPayment type=" + payType + " kurus=" + payKurus + " (100,00 TL=10000) amountBefore=" + amountBefore +
                    " cashBefore=" + cashBefore + " cardBefore=" + cardBefore);
                string posLog = creditCard ? FiscalDiagnosticLog.ConsumePendingPosAccount() : string.Empty;
                FiscalDiagnosticLog.Info("INPOS", stage, "START",
                    FiscalDiagnosticLog.FromKurus("Amount", payKurus) + "; " + FiscalDiagnosticLog.FromKurus("RemainingBefore", amountBefore) +
                    (string.IsNullOrEmpty(posLog) ? string.Empty : ("; " + posLog)));
                InposExtError err = InposExt.AddPayment(payType, payKurus);
                int addPayDetail = (int)InposExt.ErrorDetail();
                LogSale("Partial AddPayment ret=" + (int)err + " (" + err + ") detail=" + addPayDetail);
                if (InPosCardFinalizer.ClassifyAddPayment((int)err, addPayDetail) == InPosAddPaymentKind.LocalReject)
                {
                    result.Message = "Ödeme eklenemedi: " + (int)err + " (" + err + ")" + ErrorDetail();
                    result.StatusCode = ((int)err).ToString(CultureInfo.InvariantCulture);
                    result.RemainingAmount = KurusToTl(amountBefore);
                    return result;
                }

                // For cash, NoError and the five listed errors continue to the settle wait, which
                // checks the totals; any other error fails the piece with RemainingAmount
                // unchanged.
                if (!creditCard && err != InposExtError.InposNoError && err != InposExtError.InposErrorNotLogged
                    && err != InposExtError.InposErrorLowLevelCommunication && err != InposExtError.InposErrorInvalidCommand
                    && err != InposExtError.InposErrorChecksumError && err != InposExtError.InposErrorPrinter)
                {
                    result.Message = "Ödeme eklenemedi: " + (int)err + " (" + err + ")" + ErrorDetail();
                    result.StatusCode = ((int)err).ToString(CultureInfo.InvariantCulture);
                    result.RemainingAmount = KurusToTl(amountBefore);
                    return result;
                }

                string settleMsg;
                string settleCode;
                // acceptOpenSalePartial lets a piece that leaves money open count as settled.
                if (!WaitPaymentSettle(payType, amountBefore, payKurus, cashBefore, cardBefore, out totals, out settleMsg, out settleCode, acceptOpenSalePartial: true))
                {
                    // Only status 2601 from WaitPaymentSettle counts as a card decline, and it
                    // also clears the stored card attempt; the receipt is not cancelled.
                    result.CardDeclined = creditCard && string.Equals(settleCode, "2601", StringComparison.Ordinal);
                    if (result.CardDeclined)
                        InPosCardAttemptStore.Clear();
                    result.Message = result.CardDeclined
                        ? "Ödeme alınamadı. Yeniden deneyebilirsiniz."
                        : (settleMsg ?? "Ödeme tamamlanamadı.");
                    result.StatusCode = settleCode ?? _lastStatus;
                    result.RemainingAmount = KurusToTl(amountBefore);
                    LogSale("Partial Wait fail: " + result.Message + " (CancelSale yok)");
                    FiscalDiagnosticLog.Write(result.CardDeclined ? "WARN" : "ERROR", "INPOS", stage, result.CardDeclined ? "REJECTED" : "FAIL",
                        FiscalDiagnosticLog.FromKurus("Amount", payKurus) + "; " + FiscalDiagnosticLog.FromKurus("RemainingBefore", amountBefore) + "; StatusCode=" + (result.StatusCode ?? string.Empty));
                    FiscalDiagnosticLog.Error("INPOS", "PARTIAL_PAYMENT", "FAILED", "Stage=" + stage + "; Remaining=" + result.RemainingAmount.ToString("0.00", CultureInfo.InvariantCulture));
                    return result;
                }

                // Up to 6 rounds of SaleState reads 80 ms apart wait for the device's remaining
                // amount to drop below the value from before this piece.
                RefreshPartialRemaining(amountBefore, cashBefore, cardBefore, payKurus, creditCard, ref totals);
                result.RemainingAmount = KurusToTl(totals.amountToPay);
                result.Success = true;
                result.Message = creditCard ? "Kredi kartı parçası alındı." : "Nakit parçası alındı.";

                if (totals.amountToPay == 0)
                {
                    // Kalan 0'a ulaştığında cihaz fişi kendisi sonlandırır; EndSale/StartSale gönderilmez.
                    result.SaleCompleted = true;
                    result.NextSaleStarted = false;
                    result.StatusCode = "2800";
                    ResetPartialSessionFlags();
                    LogSale("Partial complete remaining=0 (EndSale/StartSale yok)");
                }
                else
                {
                    result.SaleCompleted = false;
                    result.StatusCode = creditCard ? "2600" : "2800";
                    LogSale("Partial step OK remainingKurus=" + totals.amountToPay);
                }

                int pieceNo = FiscalDiagnosticLog.NextPartialPieceNo();
                FiscalDiagnosticLog.Info("INPOS", stage, "SUCCESS",
                    FiscalDiagnosticLog.FromKurus("Amount", payKurus) + "; " + FiscalDiagnosticLog.FromKurus("RemainingBefore", amountBefore) + "; " + FiscalDiagnosticLog.FromKurus("RemainingAfter", totals.amountToPay) + "; " + FiscalDiagnosticLog.FromKurus("CashAfter", totals.cashPaymentAmount) + "; " + FiscalDiagnosticLog.FromKurus("CardAfter", totals.creditCardPaymentAmount));
                FiscalDiagnosticLog.Info("INPOS", "PARTIAL_PAYMENT", "PIECE_SUCCESS", "Piece=" + pieceNo.ToString(CultureInfo.InvariantCulture) + "; Type=" + (creditCard ? "Card" : "Cash") + "; " + FiscalDiagnosticLog.FromKurus("Amount", payKurus) + "; " + FiscalDiagnosticLog.FromKurus("Remaining", totals.amountToPay));
                if (result.SaleCompleted)
                {
                    FiscalDiagnosticLog.Info("INPOS", "PARTIAL_PAYMENT", "COMPLETE", FiscalDiagnosticLog.FromKurus("CashTotal", totals.cashPaymentAmount) + "; " + FiscalDiagnosticLog.FromKurus("CardTotal", totals.creditCardPaymentAmount) + "; RemainingTL=0.00");
                    FiscalDiagnosticLog.Info("INPOS", "SALE_FINAL", "SUCCESS", "ReceiptNo=" + _receipt.receiptNo.ToString(CultureInfo.InvariantCulture) + "; ZNo=" + _receipt.zNo.ToString(CultureInfo.InvariantCulture) + "; " + FiscalDiagnosticLog.FromKurus("Cash", totals.cashPaymentAmount) + "; " + FiscalDiagnosticLog.FromKurus("Card", totals.creditCardPaymentAmount));
                }
                return result;
            }
            catch (AccessViolationException ex)
            {
                result.Message = "InPOS cihaz/bağlantı hatası.";
                result.StatusCode = "INPOS_SEH";
                FiscalDiagnosticLog.Exception("INPOS", "NATIVE_CALL", ex, "Method=AddPartialPayment");
                // A cash piece failing on a receipt with no collection is cancelled; card pieces
                // and receipts with earlier collections are left as they are.
                if (!creditCard && cashBefore == 0 && cardBefore == 0)
                    TryCancelSaleQuiet();
                return result;
            }
            catch (System.Runtime.InteropServices.SEHException ex)
            {
                result.Message = "InPOS cihaz/bağlantı hatası.";
                result.StatusCode = "INPOS_SEH";
                FiscalDiagnosticLog.Exception("INPOS", "NATIVE_CALL", ex, "Method=AddPartialPayment");
                if (!creditCard && cashBefore == 0 && cardBefore == 0)
                    TryCancelSaleQuiet();
                return result;
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
                result.StatusCode = "INPOS_EX";
                FiscalDiagnosticLog.Exception("INPOS", "PARTIAL_PAYMENT", ex);
                if (!creditCard && cashBefore == 0 && cardBefore == 0)
                    TryCancelSaleQuiet();
                return result;
            }
            finally
            {
                _fiscalSaleRunning = false;
            }
        }

        /// <summary>
        /// Connects without starting a sale, opens a sale if the device shows none, then adds the
        /// lines once per split sale; later calls only read the totals again. Lines that are null
        /// or have a non-positive quantity or negative price are skipped, and a rejected item
        /// cancels the whole receipt and returns false.
        /// </summary>
        private bool TryEnsurePartialItemsLoaded(IReadOnlyList<InPosSaleLine> lines, out InposEcrSaleTotals totals, out string message)
        {
            totals = new InposEcrSaleTotals();
            message = null;
            string startupMessage;
            if (!PerformExtTestStartup(out startupMessage, false))
            {
                message = startupMessage ?? "INPOS bağlantı hazır değil.";
                return false;
            }

            InposEcrState ecr;
            string qmsg;
            // If the state cannot be read, no StartSale is sent and the method goes on to the
            // items.
            if (TryQueryEcrStateQuiet(out ecr, out qmsg) && !IsSaleActive(ecr))
            {
                string startMsg;
                if (!TryStartSale(out startMsg))
                {
                    message = startMsg ?? "INPOS satış başlatılamadı.";
                    return false;
                }
            }

            if (_kalemlerYuklendi)
            {
                InposEcrSaleState st;
                string m;
                QuerySaleState(out st, out totals, out m);
                return true;
            }

            if (lines != null)
            {
                foreach (InPosSaleLine line in lines)
                {
                    if (line == null || line.Quantity <= 0 || line.UnitPrice < 0) continue;
                    var item = BuildSaleItem(line);
                    FiscalDiagnosticLog.Info("INPOS", "ADD_ITEM", "START", "Name=" + (line.ProductName ?? string.Empty) + "; Qty=" + line.Quantity.ToString(CultureInfo.InvariantCulture) + "; " + FiscalDiagnosticLog.MoneyPair("UnitPrice", line.UnitPrice) + "; Section=" + line.Section.ToString(CultureInfo.InvariantCulture));
                    InposExtError err = InposExt.AddSaleItem(_cfg.TimeoutMs, ref item, ref totals);
                    if (err != InposExtError.InposNoError)
                    {
                        message = "Ürün eklenemedi: " + (int)err + " (" + err + ")" + ErrorDetail();
                        _lastStatus = ((int)err).ToString(CultureInfo.InvariantCulture);
                        LogSale("Partial AddSaleItem fail: " + message);
                        InposEcrState stE;
                        InposEcrSaleState stS;
                        InposExt.EcrSaleState(_cfg.TimeoutMs, out stE, out stS);
                        FiscalDiagnosticLog.Error("INPOS", "ADD_ITEM", "FAIL", "Name=" + (line.ProductName ?? string.Empty) + "; ErrorCode=" + ((int)err).ToString(CultureInfo.InvariantCulture) + "; Error=" + err + "; Detail=" + ErrorDetail() + "; EcrState=" + stE + "; SaleState=" + stS);
                        TryCancelSaleQuiet();
                        return false;
                    }
                    LogSale("Partial AddSaleItem OK: " + item.name + " tl=" + line.UnitPrice.ToString("0.00", CultureInfo.InvariantCulture) +
                        " -> kurus=" + item.unitPrice);
                    FiscalDiagnosticLog.Info("INPOS", "ADD_ITEM", "SUCCESS", "Name=" + (line.ProductName ?? string.Empty) + "; Qty=" + line.Quantity.ToString(CultureInfo.InvariantCulture) + "; " + FiscalDiagnosticLog.MoneyPair("UnitPrice", line.UnitPrice));
                }
            }

            // The flag is set even when lines is null or every line was skipped; the totals then
            // come from a fresh SaleState read.
            _kalemlerYuklendi = true;
            InposEcrSaleState saleState;
            QuerySaleState(out saleState, out totals, out message);
            LogSale("Partial kalemlerYuklendi amountToPayKurus=" + totals.amountToPay);
            return true;
        }

        public bool TryOpenNextSaleAfterPartialFiscal()
        {
            // Opens the next sale after a split receipt closed. A second call before
            // PreparePartialSaleItemsCore succeeds again sends nothing and returns the current
            // _saleReady. Otherwise it waits up to 50 rounds of about 100 ms for MainMenu or Idle,
            // continuing either way, clears the receipt numbers, sends StartSale and confirms
            // within 5 state reads that a sale is active.
            return RunOnStaThread(delegate
            {
                if (_partialNextSaleIssued)
                {
                    LogNextSale("READY=" + (_saleReady ? "TRUE" : "FALSE") + " duplicate StartSale skipped");
                    return _saleReady;
                }
                // Önceki fiş kapandıktan sonra cihaz ana menüye / boşta durumuna dönene kadar bekle (en fazla ~5 sn).
                for (int i = 0; i < 50; i++)
                {
                    Pump();
                    InposEcrState ecrCheck;
                    string msg;
                    if (TryQueryEcrStateQuiet(out ecrCheck, out msg) &&
                        (ecrCheck == InposEcrState.InposEcrMainMenu || ecrCheck == InposEcrState.InposEcrIdle))
                        break;
                    Thread.Sleep(100);
                }
                LogNextSale("PREVIOUS_FISCAL_COMPLETED previous sale closed, starting next sale");
                _receipt.receiptNo = 0; // önceki fiş - yeni satış için sıfırla
                _receipt.zNo = 0;
                // Set before StartSale so even a failed attempt is not repeated by a second call.
                _partialNextSaleIssued = true;
                var sw = Stopwatch.StartNew();
                LogNextSale("BEFORE StartSale");
                InposExtError err = InposExt.StartSale(_cfg.TimeoutMs);
                sw.Stop();
                LogNextSale("AFTER StartSale result=" + (int)err + " (" + err + ") durationMs=" +
                    sw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " detail=" + ((int)InposExt.ErrorDetail()));

                InposEcrState ecrAfter = InposEcrState.InposEcrIdle;
                InposEcrSaleState saleAfter = InposEcrSaleState.InposSaleIdle;
                bool saleStarted = false;
                if (err == InposExtError.InposNoError)
                {
                    // Up to 5 reads with a 1 s timeout and 200 ms pauses confirm that the device
                    // entered a sale.
                    for (int i = 0; i < 5; i++)
                    {
                        InposExt.EcrSaleState(1000, out ecrAfter, out saleAfter);
                        if (IsSaleActive(ecrAfter))
                        {
                            saleStarted = true;
                            break;
                        }
                        Thread.Sleep(200);
                    }
                }
                LogNextSale("NEW_SALE_STATE=" + saleAfter + " ecr=" + ecrAfter);
                // Ready needs both a clean StartSale and an active sale seen afterward; success
                // also resets the split-sale flags.
                if (err == InposExtError.InposNoError && saleStarted)
                {
                    _saleReady = true;
                    ResetPartialSessionFlags();
                    LogNextSale("READY=TRUE");
                    return true;
                }
                _saleReady = false;
                LogNextSale("READY=FALSE startErr=" + (int)err + " (" + err + ")");
                return false;
            });
        }

        private static void LogNextSale(string line)
        {
            // Trace line with prefix, time and correlation id, written to both the sale log and
            // the diagnostic log.
            string full = "[INPOS-NEXT-SALE] " + DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) +
                " cid=" + FiscalDiagnosticLog.CorrelationId + " " + (line ?? string.Empty);
            LogSale(full);
            FiscalDiagnosticLog.Info("INPOS", "NEXT_SALE", "TRACE", full);
        }

        private void ResetPartialSessionFlags()
        {
            // Clears the items-loaded flag and the split-piece counter in the diagnostic log.
            _kalemlerYuklendi = false;
            FiscalDiagnosticLog.ResetPartialPieces();
        }

        private InPosFiscalResult FisKesCore(IReadOnlyList<InPosSaleLine> lines, decimal netTotal, decimal cashAmount,
            decimal cardAmount, out string message)
        {
            // Full receipt: duplicate guards, connect, decide whether to reuse or replace an open
            // receipt, add the lines, then pay. A single payment type ends through
            // FinishSingleWithEndSale; cash plus card runs AddPayment steps, card first, each
            // settled by WaitPaymentSettle. Once a card command was sent, exceptions end as
            // uncertain without CancelSale; before that, the receipt is cancelled.
            message = string.Empty;
            InPosFiscalResult result = new InPosFiscalResult();

            if (_fiscalSaleRunning)
            {
                result.Message = "INPOS fiş zaten çalışıyor; tekrar gönderilmedi.";
                result.StatusCode = "INPOS_BUSY";
                LogSale("FisKes busy — duplicate blocked");
                return result;
            }

            // The fingerprint is recorded only after a success, so the 4 s block stops a resend of
            // a sale that just completed, not a retry after a failure.
            string fingerprint = BuildFingerprint(lines, netTotal, cashAmount, cardAmount);
            if (!string.IsNullOrEmpty(_lastFiscalFingerprint) &&
                string.Equals(_lastFiscalFingerprint, fingerprint, StringComparison.Ordinal))
            {
                // The same cart and amounts sent 2.5 s after a completed receipt return INPOS_DUP;
                // at 4 s or later they go through.
                TimeSpan elapsed = DateTime.UtcNow - _lastFiscalUtc;
                if (elapsed.TotalSeconds < 4)
                {
                    result.Message = "Aynı satış daha önce cihaza gönderildi; tekrar gönderilmedi.";
                    result.StatusCode = "INPOS_DUP";
                    LogSale("FisKes duplicate fingerprint blocked");
                    return result;
                }
            }

            _fiscalSaleRunning = true;
            _cardCommandSent = false;
            // Fresh receipt numbers and a fresh live snapshot for this sale, so a cancel request
            // or approval flag from the previous sale does not carry over.
            _receipt = new Inpos.InposSaleReceipt();
            ResetLiveDeviceState();
            try
            {
                if (cardAmount > 0)
                    InPosCardAttemptStore.Clear();

                LogSale("FisKes start lines=" + (lines == null ? 0 : lines.Count) +
                    " net=" + netTotal.ToString(CultureInfo.InvariantCulture) + " cash=" + cashAmount.ToString(CultureInfo.InvariantCulture) + " card=" + cardAmount.ToString(CultureInfo.InvariantCulture));
                FiscalDiagnosticLog.BeginSale();
                FiscalDiagnosticLog.Info("INPOS", "FISCAL_SALE", "START",
                    "ItemCount=" + (lines == null ? 0 : lines.Count).ToString(CultureInfo.InvariantCulture) + "; " +
                    FiscalDiagnosticLog.MoneyPair("Total", netTotal) + "; " +
                    FiscalDiagnosticLog.MoneyPair("Cash", cashAmount) + "; " +
                    FiscalDiagnosticLog.MoneyPair("Card", cardAmount));
                bool modeCard = cardAmount > 0;
                string startupMessage;
                if (!PerformExtTestStartup(out startupMessage, false))
                {
                    result.Message = startupMessage ?? "INPOS baglanti hazir degil.";
                    result.StatusCode = _lastStatus;
                    return result;
                }

                InposEcrState ecr0;
                string qm0;
                // An open receipt with no collection is replaced by a new one; if its totals
                // cannot be read or it holds any payment, the lines are added to it instead.
                if (TryQueryEcrStateQuiet(out ecr0, out qm0) && IsSaleActive(ecr0))
                {
                    InposEcrSaleState ss;
                    InposEcrSaleTotals tt;
                    string msgQ;
                    bool zeroCollected = QuerySaleState(out ss, out tt, out msgQ) &&
                        tt.cashPaymentAmount == 0 && tt.creditCardPaymentAmount == 0;
                    if (zeroCollected)
                    {
                        LogSale("Payment send: tahsilatsız açık fiş iptal, yeni StartSale");
                        if (!PrepareSaleForNewReceipt(out startupMessage))
                        {
                            result.Message = startupMessage ?? "INPOS satis baslatilamadi.";
                            result.StatusCode = _lastStatus;
                            return result;
                        }
                    }
                    else
                    {
                        LogSale("Payment send: AddSaleItem on open sale, no StartSale");
                    }
                }
                else
                {
                    string startMsg;
                    if (!TryStartSale(out startMsg))
                    {
                        result.Message = startMsg ?? "INPOS satis baslatilamadi.";
                        result.StatusCode = _lastStatus;
                        return result;
                    }
                    LogSale("Payment send: StartSale then AddSaleItem (ECR=" + ecr0 + ")");
                }
                // Set on all three paths before the items are added.
                _saleReady = true;

                InposEcrSaleTotals totals = new InposEcrSaleTotals();
                if (lines != null)
                {
                    foreach (InPosSaleLine line in lines)
                    {
                        if (line == null || line.Quantity <= 0 || line.UnitPrice < 0) continue;
                        var item = BuildSaleItem(line);
                        FiscalDiagnosticLog.Info("INPOS", "ADD_ITEM", "START", "Name=" + (line.ProductName ?? string.Empty) + "; Qty=" + line.Quantity.ToString(CultureInfo.InvariantCulture) + "; " + FiscalDiagnosticLog.MoneyPair("UnitPrice", line.UnitPrice) + "; Section=" + line.Section.ToString(CultureInfo.InvariantCulture));
                        LogSale("[INPOS CASH]\nAddSaleItem...");
                        InposExtError err = InposExt.AddSaleItem(_cfg.TimeoutMs, ref item, ref totals);
                        if (err != InposExtError.InposNoError)
                        {
                            int errI = ((int)err);
                            _lastStatus = errI.ToString(CultureInfo.InvariantCulture);
                            result.Message = "Ürün eklenemedi: " + errI + " (" + err + ")" + ErrorDetail();
                            result.StatusCode = _lastStatus;
                            LogSale("AddSaleItem fail: " + result.Message);
                            InposEcrState stE;
                            InposEcrSaleState stS;
                            InposExt.EcrSaleState(_cfg.TimeoutMs, out stE, out stS);
                            FiscalDiagnosticLog.Error("INPOS", "ADD_ITEM", "FAIL", "Name=" + (line.ProductName ?? string.Empty) + "; Qty=" + line.Quantity.ToString(CultureInfo.InvariantCulture) + "; " + FiscalDiagnosticLog.MoneyPair("UnitPrice", line.UnitPrice) + "; ErrorCode=" + ((int)err).ToString(CultureInfo.InvariantCulture) + "; Error=" + err + "; Detail=" + ErrorDetail() + "; EcrState=" + stE + "; SaleState=" + stS);
                            // A failed line cancels the receipt; for cash a new sale is started at
                            // once, for card the device is left without one.
                            TryCancelSaleQuiet();
                            if (!modeCard)
                            {
                                string restartMsg;
                                TryStartSale(out restartMsg);
                            }
                            return result;
                        }
                        LogSale("AddSaleItem OK: " + item.name + " tl=" + line.UnitPrice.ToString("0.00", CultureInfo.InvariantCulture) +
                            " -> kurus=" + item.unitPrice + " qty=" + line.Quantity.ToString(CultureInfo.InvariantCulture) +
                            " -> multiplier=" + item.multiplier);
                        FiscalDiagnosticLog.Info("INPOS", "ADD_ITEM", "SUCCESS", "Name=" + (line.ProductName ?? string.Empty) + "; Qty=" + line.Quantity.ToString(CultureInfo.InvariantCulture) + "; " + FiscalDiagnosticLog.MoneyPair("UnitPrice", line.UnitPrice));
                    }
                }

                LogSale("After items totalAmountKurus=" + totals.totalAmount +
                    " amountToPayKurus=" + totals.amountToPay + " (cihaz kuruş; *100 uygulama)");

                // totals show 0 to pay when no line was added or the item calls left them empty; a
                // SaleState read supplies the real value, and a failed read cancels the receipt.
                if (totals.amountToPay == 0)
                {
                    InposEcrSaleState psSale;
                    string psMsg;
                    if (!QuerySaleState(out psSale, out totals, out psMsg))
                    {
                        result.Message = psMsg ?? "SaleState okunamadı.";
                        result.StatusCode = _lastStatus;
                        TryCancelSaleQuiet();
                        return result;
                    }
                }

                // Cash-only payment above the net total: the tendered cash is sent instead of
                // EndSale. Example: net 42.50 and cash 50.00 send 5000 kuruş against 4250 to pay.
                bool zeroCashWithNet = cardAmount <= 0 && netTotal > 0 && cashAmount > netTotal;

                // Tek ödeme tipinde (yalnız nakit veya yalnız kart) fiş EndSale ile kapatılır;
                // nakitte para üstü varsa verilen tutar AddPayment ile gönderilir.
                // Parçalı ödemede önce kart, sonra nakit AddPayment gönderilir.
                if (!(cashAmount > 0 && cardAmount > 0))
                {
                    // cashTender stays 0 unless cash exceeds the net total, which makes
                    // FinishSingleWithEndSale use EndSale.
                    ulong cashTender = zeroCashWithNet ? TlToKurus(cashAmount) : 0UL;
                    if (zeroCashWithNet)
                    {
                        LogSale("Para üstü: verilen nakit kurus=" + cashTender +
                            " satış kurus=" + totals.amountToPay + " (AddPayment ile cihaza gönderilecek)");
                    }
                    // payKurus is the device's amount to pay and cardBefore its current card
                    // total, both taken from totals above.
                    return FinishSingleWithEndSale(result, fingerprint, creditCard: (cardAmount > 0),
                        payKurus: totals.amountToPay, cardBefore: totals.creditCardPaymentAmount, cashTenderKurus: cashTender);
                }

                // Only reached when both cash and card are positive, so the label is always the
                // split one and odemeTipi is cash; BuildPaymentSteps then returns card first and
                // cash second.
                string islemTuru;
                if (cashAmount > 0 && cardAmount > 0) islemTuru = "Parçalı";
                else if (cardAmount > 0 && cashAmount <= 0) islemTuru = "Kredi Kartı";
                else islemTuru = "Nakit";

                PaymentType odemeTipi = (cardAmount > 0 && cashAmount <= 0)
                    ? PaymentType.PaymentTypeCreditCard
                    : PaymentType.PaymentTypeCash;
                List<PayStep> steps = BuildPaymentSteps(islemTuru, cashAmount, cardAmount, odemeTipi, totals.amountToPay);

                if (steps.Count == 0 && totals.amountToPay > 0)
                    steps.Add(new PayStep { Type = odemeTipi, Kurus = totals.amountToPay });

                if (cashAmount > 0 && cardAmount > 0)
                    LogSale("Parçalı sıra: kart kurus=" + TlToKurus(cardAmount) + " sonra nakit kurus=" + TlToKurus(cashAmount) + " (TL*100; 3TL=300)");

                if (steps.Count == 0 || !HasPositiveStep(steps))
                {
                    result.Message = "Geçerli ödeme tutarı yok.";
                    result.StatusCode = "INPOS_ODEME";
                    TryCancelSaleQuiet();
                    return result;
                }

                InposSaleType stType = InposSaleType.InposSaleTypeNone;
                InposExt.SaleType(_cfg.TimeoutMs, ref stType);

                PaymentType currentOdemeTipi = steps[0].Type;
                for (int si = 0; si < steps.Count; si++)
                {
                    PayStep step = steps[si];
                    currentOdemeTipi = step.Type;
                    InposEcrSaleState preStep;
                    string msgPre;
                    // Totals are read again before each step so the second step's baselines
                    // include the first step's collection.
                    QuerySaleState(out preStep, out totals, out msgPre);
                    ulong payKurus = step.Kurus;
                    // Card steps are capped to what is left, cash steps are not: a card step of
                    // 70.00 against 60.00 left sends 6000.
                    if (step.Type != PaymentType.PaymentTypeCash && totals.amountToPay > 0 && payKurus > totals.amountToPay)
                        payKurus = totals.amountToPay;
                    if (payKurus == 0)
                        continue;

                    ulong amountBefore = totals.amountToPay;
                    ulong cashBefore = totals.cashPaymentAmount;
                    ulong cardBefore = totals.creditCardPaymentAmount;
                    string stage = step.Type == PaymentType.PaymentTypeCreditCard
                        ? "PAYMENT_CARD"
                        : "PAYMENT_CASH";
                    string posLog = step.Type == PaymentType.PaymentTypeCreditCard
                        ? FiscalDiagnosticLog.ConsumePendingPosAccount()
                        : string.Empty;
                    FiscalDiagnosticLog.Info("INPOS", stage, "START",
                        FiscalDiagnosticLog.FromKurus("Amount", payKurus) + "; " + FiscalDiagnosticLog.FromKurus("RemainingBefore", amountBefore) +
                        "; " + FiscalDiagnosticLog.FromKurus("CashBefore", cashBefore) + "; " + FiscalDiagnosticLog.FromKurus("CardBefore", cardBefore) +
                        (string.IsNullOrEmpty(posLog) ? string.Empty : ("; " + posLog)));
                    if (step.Type == PaymentType.PaymentTypeCash)
                        LogSale(string.Format("[INPOS CASH]\nAddPaymentType={0}\nAddPaymentTL={1:0.00}\nAddPaymentKurus={2}", step.Type, KurusToTl(payKurus), payKurus));
                    LogSale("AddPayment before type=" + step.Type + " kurus=" + payKurus + " (10TL=1000) amountToPayKurus=" + amountBefore);
                    if (step.Type == PaymentType.PaymentTypeCreditCard)
                    {
                        // _cardCommandSent is raised before AddPayment so that an exception during
                        // the call is treated as an uncertain card charge.
                        InPosCardAttemptStore.Clear();
                        _cardCommandSent = true;
                    }

                    InposExtError err = InposExt.AddPayment(step.Type, payKurus);
                    if (step.Type == PaymentType.PaymentTypeCash)
                        LogSale("AddPaymentResult=" + err.ToString());
                    // A card error other than LocalReject goes on to the settle wait; a cash error
                    // fails the sale and cancels only if no card money was collected.
                    if (err != InposExtError.InposNoError)
                    {
                        if (step.Type == PaymentType.PaymentTypeCreditCard)
                        {
                            int addPayDetail = 0;
                            try { addPayDetail = (int)InposExt.ErrorDetail(); } catch { }
                            InPosAddPaymentKind kind = InPosCardFinalizer.ClassifyAddPayment((int)err, addPayDetail);
                            LogSale("AddPayment card err=" + (int)err + " detail=" + addPayDetail + " kind=" + kind);
                            if (kind == InPosAddPaymentKind.LocalReject)
                            {
                                InPosCardAttemptStore.Clear();
                                result.Message = "Ödeme eklenemedi: " + (int)err + " (" + err + ")" + ErrorDetail();
                                result.StatusCode = ((int)err).ToString(CultureInfo.InvariantCulture);
                                return result;
                            }
                            LogSale("AddPayment card probe, CancelSale yok");
                        }
                        else
                        {
                            _lastStatus = ((int)err).ToString(CultureInfo.InvariantCulture);
                            result.Message = "Ödeme eklenemedi: " + (int)err + " (" + err + ")" + ErrorDetail();
                            result.StatusCode = _lastStatus;
                            LogSale("AddPayment fail: " + result.Message);
                            FiscalDiagnosticLog.Error("INPOS", stage, "FAIL", "ErrorCode=" + ((int)err).ToString(CultureInfo.InvariantCulture) + "; Error=" + err + "; Detail=" + ErrorDetail());
                            if (cardBefore == 0 && totals.creditCardPaymentAmount == 0)
                                TryCancelSaleQuiet();
                            return result;
                        }
                    }

                    LogSale("AddPayment OK type=" + step.Type + " kurus=" + payKurus);
                    if (step.Type == PaymentType.PaymentTypeCash)
                    {
                        InposEcrSaleTotals cashResult;
                        string cashMsg;
                        string cashCode;
                        // The last argument is acceptOpenSalePartial, so a cash piece that leaves
                        // an amount open still counts as settled.
                        if (!WaitPaymentSettle(PaymentType.PaymentTypeCash, amountBefore, payKurus, cashBefore, cardBefore, out cashResult, out cashMsg, out cashCode, true))
                        {
                            result.Success = false;
                            result.SaleCompleted = false;
                            result.Message = string.IsNullOrWhiteSpace(cashMsg)
                                ? "Nakit ödeme tamamlanamadı. Yeniden fiş gönderilmedi."
                                : cashMsg;
                            result.StatusCode = string.IsNullOrWhiteSpace(cashCode) ? "INPOS_NAKIT" : cashCode;
                            LogSale("Partial cash settle fail: " + result.Message);
                            return result;
                        }
                        totals = cashResult;
                    }
                    else
                    {
                        InposEcrSaleTotals afterPay;
                        string settleMsg;
                        string settleCode;
                        if (!WaitPaymentSettle(PaymentType.PaymentTypeCreditCard, amountBefore, payKurus,
                            cashBefore, cardBefore, out afterPay, out settleMsg, out settleCode, true))
                        {
                            // 2601 is a decline: the attempt record is cleared and the receipt
                            // left open. Any other failure returns the settle message and code,
                            // and the cash step is not sent.
                            if (string.Equals(settleCode, "2601", StringComparison.Ordinal))
                            {
                                InPosCardAttemptStore.Clear();
                                result.CardDeclined = true;
                                result.Success = false;
                                result.SaleCompleted = false;
                                result.Message = "Ödeme alınamadı, yeniden deneyiniz.";
                                result.StatusCode = "2601";
                                LogSale("Partial card declined, cancel waits for Tamam");
                                FiscalDiagnosticLog.Warn("INPOS", stage, "REJECTED", FiscalDiagnosticLog.FromKurus("Amount", payKurus) + "; " + FiscalDiagnosticLog.FromKurus("RemainingBefore", amountBefore) + "; StatusCode=2601");
                                return result;
                            }
                            {
                                result.Success = false;
                                result.SaleCompleted = false;
                                result.CardDeclined = false;
                                result.Message = string.IsNullOrWhiteSpace(settleMsg)
                                    ? "Kredi kartı sonucu alınamadı. Nakit gönderilmedi. Satış tamamlanmadı."
                                    : settleMsg;
                                result.StatusCode = string.IsNullOrWhiteSpace(settleCode) ? "INPOS_TIMEOUT" : settleCode;
                                LogSale("Partial card not settled, cash not sent: " + result.Message);
                                return result;
                            }
                        }
                        totals = afterPay;
                    }

                    FiscalDiagnosticLog.Info("INPOS", stage, "SUCCESS",
                        FiscalDiagnosticLog.FromKurus("Amount", payKurus) + "; " + FiscalDiagnosticLog.FromKurus("CashBefore", cashBefore) + "; " + FiscalDiagnosticLog.FromKurus("CashAfter", totals.cashPaymentAmount) + "; " + FiscalDiagnosticLog.FromKurus("CardBefore", cardBefore) + "; " + FiscalDiagnosticLog.FromKurus("CardAfter", totals.creditCardPaymentAmount) + "; " + FiscalDiagnosticLog.FromKurus("RemainingBefore", amountBefore) + "; " + FiscalDiagnosticLog.FromKurus("RemainingAfter", totals.amountToPay));
                    // Stops once nothing is left, so no cash step is sent after a card step that
                    // covered everything.
                    if (totals.amountToPay == 0)
                        break;
                }

                // Money still open after all steps fails the sale; StatusCode shows the type of
                // the last step that ran.
                if (totals.amountToPay > 0)
                {
                    result.Success = false;
                    result.SaleCompleted = false;
                    // Remaining amount converted from kuruş, so 1500 becomes 15.00.
                    result.RemainingAmount = totals.amountToPay / 100m;
                    result.StatusCode = currentOdemeTipi == PaymentType.PaymentTypeCreditCard ? "2600" : "2800";
                    result.Message = "Kısmi ödeme alındı. Kalan: " + result.RemainingAmount.ToString("0.00", CultureInfo.GetCultureInfo("tr-TR")) + " TL";
                    LogSale("Partial remaining=" + result.RemainingAmount);
                    result.Message = "Kalan tutar ödenmedi. Yeni satış başlatılmadı.";
                    return result;
                }

                result.Success = true;
                result.SaleCompleted = true;
                result.NextSaleStarted = false;
                result.RemainingAmount = 0;
                result.StatusCode = "2800";
                result.Message = currentOdemeTipi == PaymentType.PaymentTypeCreditCard ? "Kredi kartı işlemi başarılı." : "Nakit işlemi başarılı.";
                // The card attempt record is cleared only when a card command went out; the
                // fingerprint is recorded for the duplicate guard.
                if (_cardCommandSent)
                    InPosCardAttemptStore.Clear();
                _saleReady = false;
                _lastFiscalFingerprint = fingerprint;
                _lastFiscalUtc = DateTime.UtcNow;
                LogSale("FisKes partial OK remaining=0 (EndSale/StartSale yok)");
                FiscalDiagnosticLog.Info("INPOS", "SALE_FINAL", "SUCCESS", "Brand=INPOS; ReceiptNo=" + _receipt.receiptNo.ToString(CultureInfo.InvariantCulture) + "; ZNo=" + _receipt.zNo.ToString(CultureInfo.InvariantCulture) + "; " + FiscalDiagnosticLog.MoneyPair("Total", netTotal) + "; " + FiscalDiagnosticLog.MoneyPair("Cash", cashAmount) + "; " + FiscalDiagnosticLog.MoneyPair("Card", cardAmount) + "; NextSaleStarted=" + (result.NextSaleStarted ? "1" : "0"));
                return result;
            }
            catch (AccessViolationException ex)
            {
                result.Message = "InPOS cihaz/bağlantı hatası.";
                result.StatusCode = "INPOS_SEH";
                LogSale("SEH: " + ex.GetType().Name);
                FiscalDiagnosticLog.Exception("INPOS", "NATIVE_CALL", ex, "Method=FisKesCore");
                // After a card command an exception cannot show whether the charge went through,
                // so the receipt is kept and the result marked uncertain.
                if (_cardCommandSent)
                    return FinishCardUncertain(result, "InPOS cihaz/bağlantı hatası. Yeni çekim gönderilmedi.");
                TryCancelSaleQuiet();
                return result;
            }
            catch (System.Runtime.InteropServices.SEHException ex)
            {
                result.Message = "InPOS cihaz/bağlantı hatası.";
                result.StatusCode = "INPOS_SEH";
                LogSale("SEH: " + ex.GetType().Name);
                FiscalDiagnosticLog.Exception("INPOS", "NATIVE_CALL", ex, "Method=FisKesCore");
                if (_cardCommandSent)
                    return FinishCardUncertain(result, "InPOS cihaz/bağlantı hatası. Yeni çekim gönderilmedi.");
                TryCancelSaleQuiet();
                return result;
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
                result.StatusCode = "INPOS_EX";
                LogSale("EX: " + ex.Message);
                FiscalDiagnosticLog.Exception("INPOS", "FISCAL_SALE", ex);
                if (_cardCommandSent)
                    return FinishCardUncertain(result, "Kart tahsilatı sırasında hata oluştu. Yeni çekim gönderilmedi.");
                TryCancelSaleQuiet();
                return result;
            }
            finally
            {
                _fiscalSaleRunning = false;
            }
        }

        private bool EnsureSaleReady(out string message)
        {
            // Connects, logs in and opens a sale through PerformExtTestStartup.
            return PerformExtTestStartup(out message, true);
        }

        private bool PrepareSaleForNewReceipt(out string message)
        {
            // Cancels the current receipt quietly and opens a new one; only the StartSale result
            // counts.
            TryCancelSaleQuiet();
            return TryStartSale(out message);
        }

        private static List<PayStep> BuildPaymentSteps(string islemTuru, decimal nakitTutar, decimal kartTutar,
            PaymentType defaultType, ulong amountToPay)
        {
            // Builds AddPayment steps in kuruş. With both amounts positive it returns card, then
            // cash: 70.00 card and 30.00 cash give 7000, then 3000. Otherwise it returns one step
            // of defaultType: a cash default uses the cash amount, anything else uses amountToPay,
            // falling back to the positive input when amountToPay is 0; no step is added when the
            // result is 0.
            List<PayStep> steps = new List<PayStep>();
            string tur = (islemTuru ?? string.Empty).Trim();
            bool hasCash = nakitTutar > 0;
            bool hasCard = kartTutar > 0;
            bool partial = string.Equals(tur, "Parçalı", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(tur, "PARTIAL", StringComparison.OrdinalIgnoreCase) || (hasCash && hasCard);
            if (partial && hasCash && hasCard)
            {
                // Önce kart, sonra nakit
                steps.Add(new PayStep { Type = PaymentType.PaymentTypeCreditCard, Kurus = TlToKurus(kartTutar) });
                steps.Add(new PayStep { Type = PaymentType.PaymentTypeCash, Kurus = TlToKurus(nakitTutar) });
                return steps;
            }

            ulong odemeKurus = amountToPay;
            if (defaultType == PaymentType.PaymentTypeCash && nakitTutar > 0)
                odemeKurus = TlToKurus(nakitTutar);
            else if (odemeKurus == 0)
                odemeKurus = TlToKurus(hasCash ? nakitTutar : hasCard ? kartTutar : 0);

            if (odemeKurus > 0)
                steps.Add(new PayStep { Type = defaultType, Kurus = odemeKurus });
            return steps;
        }

        private static InposEcrSaleItem BuildSaleItem(InPosSaleLine line)
        {
            // Maps a sale line to a device item: name trimmed and cut to 24 characters, unit price
            // and discount in kuruş, quantity × 1000 as multiplier, discount rate 0 and unit
            // UnitAdet. A section outside 1..99 becomes 1, and a non-positive quantity becomes 1.
            string urunAdi = (line.ProductName ?? string.Empty).Trim();
            if (urunAdi.Length > 24)
                urunAdi = urunAdi.Substring(0, 24);

            decimal qty = line.Quantity <= 0 ? 1m : line.Quantity;
            int section = line.Section;
            if (section < 1 || section > 99) section = 1;

            return new InposEcrSaleItem
            {
                name = urunAdi,
                unitPrice = TlToKurus(line.UnitPrice),
                multiplier = QtyToMultiplier(qty),
                discountRate = 0,
                discountAmount = (uint)(TlToKurus(line.DiscountAmount)),
                section = (byte)section,
                unit = Inpos.Unit.UnitAdet
            };
        }

        private static ulong TlToKurus(decimal tl)
        {
            // Zero or negative gives 0; otherwise the amount is multiplied by 100 and rounded half
            // away from zero: 12.345 → 1234.5 → 1235, and 0.005 → 1.
            if (tl <= 0)
                return 0;
            return (ulong)(Math.Round(tl * 100m, MidpointRounding.AwayFromZero));
        }

        private static decimal KurusToTl(ulong kurus)
        {
            // Exact decimal division: 4250 gives 42.50.
            return kurus / 100m;
        }

        /// <summary>Miktar çarpanı: miktar × 1000 (örn. 4.87 → 4870).</summary>
        private static uint QtyToMultiplier(decimal qty)
        {
            // Rounded half away from zero, so 0.0005 gives 1 and 1.2345 gives 1235; a non-positive
            // quantity counts as 1, giving 1000.
            decimal m = qty <= 0 ? 1m : qty;
            return (uint)(Math.Round(m * 1000m, MidpointRounding.AwayFromZero));
        }

        private bool QuerySaleState(out InposEcrSaleState saleState, out InposEcrSaleTotals totals, out string message)
        {
            // Wraps QuerySaleStateRaw and turns a failure into a message with the code and detail.
            message = null;
            var soutErr = QuerySaleStateRaw(out saleState, out totals);
            if (soutErr == InposExtError.InposNoError)
                return true;
            message = "Satış durumu sorgulanamadı. Hata: " + (int)(soutErr) + " (" + (soutErr) + ")" + ErrorDetail();
            return false;
        }

        private InposExtError QuerySaleStateRaw(out InposEcrSaleState saleState, out InposEcrSaleTotals totals)
        {
            // SaleState with the configured timeout; success updates the receipt numbers, failure
            // updates _lastStatus.
            saleState = InposEcrSaleState.InposSaleIdle;
            totals = new InposEcrSaleTotals();
            var receipt = new Inpos.InposSaleReceipt { receiptNo = _receipt.receiptNo, zNo = _receipt.zNo };
            InposExtError err = InposExt.SaleState(_cfg.TimeoutMs, out saleState, ref totals, ref receipt);
            if (err == InposExtError.InposNoError)
            {
                _receipt.receiptNo = receipt.receiptNo;
                _receipt.zNo = receipt.zNo;
            }
            else
            {
                _lastStatus = ((int)err).ToString(CultureInfo.InvariantCulture);
            }
            return err;
        }

        private bool WaitPaymentSettle(PaymentType paymentType, ulong amountBefore, ulong payKurus,
            ulong cashBefore, ulong cardBefore, out InposEcrSaleTotals totals, out string message, out string statusCode,
            bool acceptOpenSalePartial = false)
        {
            // Polls after a payment until it is proven collected, the sale closed or the card
            // declined, or until the rounds run out: 180 rounds of 500 ms for card, 80 of 200 ms
            // for cash, plus query time. InPosPartialTender judges the totals first; if that does
            // not settle it, the ECR state covers paper-out, a final payment that closed the sale,
            // and the Classify decision. Without acceptOpenSalePartial, a piece that leaves money
            // open is not enough.
            totals = new InposEcrSaleTotals();
            message = null;
            statusCode = null;
            bool creditCard = paymentType == PaymentType.PaymentTypeCreditCard;
            int pollMs = creditCard ? 500 : 200;
            int maxLoops = creditCard ? 180 : 80;
            InposEcrState lastEcr = (InposEcrState)(-1);
            // The -1 sentinels make the first read count as a state change for the debug log.
            InposEcrSaleState lastSale = unchecked((InposEcrSaleState)(-1));
            var track = new InPosPartialTrack
            {
                CreditCard = creditCard,
                AmountBefore = amountBefore,
                PayKurus = payKurus,
                CashBefore = cashBefore,
                CardBefore = cardBefore
            };
            Stopwatch sw = Stopwatch.StartNew();
            string stage = creditCard ? "PAYMENT_CARD" : "PAYMENT_CASH";

            for (int i = 1; i <= maxLoops; i++)
            {
                Pump();
                // No pause before the first read, so a payment that settled at once is seen
                // immediately.
                if (i > 1)
                    Thread.Sleep(pollMs);

                InposEcrSaleState saleStateOut;
                var soutErr = QuerySaleStateRaw(out saleStateOut, out totals);
                bool saleStateOk = soutErr == InposExtError.InposNoError;
                if (saleStateOk)
                {
                    LogSale("Wait SaleState amountToPayKurus=" + totals.amountToPay +
                        " cashKurus=" + totals.cashPaymentAmount + " cardKurus=" + totals.creditCardPaymentAmount +
                        " sale=" + saleStateOut);
                }
                else
                {
                    LogSale("Wait SaleState Hata:" + (int)soutErr);
                }

                bool sold;
                // TryReadCollection decides from the totals just read; sold means the receipt
                // closed, which zeroes the remaining amount.
                if (InPosPartialTender.TryReadCollection(creditCard, amountBefore, payKurus, cashBefore, cardBefore,
                    saleStateOk, totals.amountToPay, totals.cashPaymentAmount, totals.creditCardPaymentAmount, out sold) &&
                    (acceptOpenSalePartial || sold))
                {
                    if (sold)
                        totals.amountToPay = 0;
                    track.TotalsKnown = true;
                    track.AmountToPay = totals.amountToPay;
                    track.CashAmount = totals.cashPaymentAmount;
                    track.CardAmount = totals.creditCardPaymentAmount;
                    LogSale("Wait SaleState tahsilat onay remainingKurus=" + totals.amountToPay +
                        " cardKurus=" + totals.creditCardPaymentAmount + " cashKurus=" + totals.cashPaymentAmount +
                        " closed=" + sold);
                    return true;
                }

                InposEcrState ecrState;
                InposEcrSaleState saleState;
                InposExtError ecrErr = InposExt.EcrSaleState(_cfg.TimeoutMs, out ecrState, out saleState);
                LogSale("Wait tur=" + i + " ECR=" + ecrState + " Sale=" + saleState + " ecrErr=" + ((int)ecrErr));
                if (ecrState != lastEcr || saleState != lastSale)
                {
                    FiscalDiagnosticLog.Debug("INPOS", stage, "STATE_CHANGE", "Ecr=" + ecrState + "; Sale=" + saleState);
                    lastEcr = ecrState;
                    lastSale = saleState;
                }

                // Paper out with an idle sale and one of these errors raises the round limit to at
                // least 450, so a card wait can then last about 450 × 500 ms.
                if (ecrState == InposEcrState.InposEcrPaperOut && saleState == InposEcrSaleState.InposSaleIdle)
                {
                    if (ecrErr == InposExtError.InposErrorInvalidCommand || ecrErr == InposExtError.InposErrorPrinter)
                    {
                        if (maxLoops < 450)
                            maxLoops = 450;
                        message = "Yazarkasada kağıt yok. Kağıt takılınca fiş tamamlanacak.";
                        statusCode = "6";
                        LogSale("Wait paper ECR=" + ecrState + " Sale=" + saleState + " hata=" + ((int)ecrErr));
                        continue;
                    }
                }

                // A piece that covered everything left, with the device back at MainMenu and an
                // idle sale, means the receipt closed.
                if (amountBefore > 0 && payKurus >= amountBefore &&
                    ecrState == InposEcrState.InposEcrMainMenu &&
                    saleState == InposEcrSaleState.InposSaleIdle)
                {
                    totals.amountToPay = 0;
                    LogSale("Wait kalan AddPayment ile sıfırlandı, INPOS satışı kapandı (EndSale/StartSale yok)");
                    return true;
                }

                // If the first read failed while the device shows a sale or a cancelled card
                // payment, SaleState is tried once more before classifying.
                if (!saleStateOk)
                {
                    if (ecrState == InposEcrState.InposEcrSaleStarted ||
                        ecrState == InposEcrState.InposEcrPaymentSelect ||
                        ecrState == InposEcrState.InposEcrSaleWithCardPaymentCanceled)
                    {
                        soutErr = QuerySaleStateRaw(out saleState, out totals);
                        saleStateOk = soutErr == InposExtError.InposNoError;
                    }
                }

                // When SaleState still failed, the values held in track stand in for fresh totals.
                InPosPartialTenderDecision d = InPosPartialTender.Classify(track, ecrState, saleState,
                    saleStateOk, saleStateOk ? totals.amountToPay : track.AmountToPay,
                    saleStateOk ? totals.cashPaymentAmount : track.CashAmount,
                    saleStateOk ? totals.creditCardPaymentAmount : track.CardAmount);
                if (!acceptOpenSalePartial && d == InPosPartialTenderDecision.PieceAccepted)
                    d = InPosPartialTenderDecision.Continue;

                if (d == InPosPartialTenderDecision.PieceAccepted)
                {
                    if (track.TotalsKnown)
                    {
                        totals.amountToPay = track.AmountToPay;
                        totals.cashPaymentAmount = track.CashAmount;
                        totals.creditCardPaymentAmount = track.CardAmount;
                    }
                    LogSale("Wait piece accepted remainingKurus=" + totals.amountToPay +
                        " ecr=" + ecrState + " sale=" + saleState + " cardKurus=" + totals.creditCardPaymentAmount +
                        " cashKurus=" + totals.cashPaymentAmount);
                    return true;
                }

                if (d == InPosPartialTenderDecision.SaleClosed)
                {
                    totals.amountToPay = 0;
                    if (track.TotalsKnown)
                    {
                        totals.cashPaymentAmount = track.CashAmount;
                        totals.creditCardPaymentAmount = track.CardAmount;
                    }
                    LogSale("Wait sale closed MainMenu+Idle tender proven");
                    return true;
                }

                if (d == InPosPartialTenderDecision.Declined)
                {
                    message = "Ödeme alınamadı. Yeniden deneyebilirsiniz.";
                    statusCode = "2601";
                    LogSale("Wait card declined ecr=" + ecrState + " sale=" + saleState + " cardKurus=" + track.CardAmount);
                    return false;
                }
            }

            // Both payment types end with INPOS_TIMEOUT and a type-specific message.
            message = creditCard
                ? "Kredi kartı sonucu alınamadı. Nakit gönderilmedi. Satış tamamlanmadı."
                : "Ödeme zaman aşımı. Satış tamamlanmadı.";
            statusCode = "INPOS_TIMEOUT";
            FiscalDiagnosticLog.Error("INPOS", stage, "TIMEOUT",
                "ElapsedMs=" + sw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + "; LastEcrState=" + lastEcr + "; LastSaleState=" + lastSale +
                "; " + FiscalDiagnosticLog.FromKurus("AmountToPay", totals.amountToPay) + "; " + FiscalDiagnosticLog.FromKurus("Cash", totals.cashPaymentAmount) + "; " + FiscalDiagnosticLog.FromKurus("Card", totals.creditCardPaymentAmount) + "; ReceiptNo=" + _receipt.receiptNo.ToString(CultureInfo.InvariantCulture) + "; ZNo=" + _receipt.zNo.ToString(CultureInfo.InvariantCulture));
            return false;
        }

        private void RefreshPartialRemaining(ulong amountBefore, ulong cashBefore, ulong cardBefore,
            ulong payKurus, bool creditCard, ref InposEcrSaleTotals totals)
        {
            // Up to 6 rounds: the first read that shows less to pay than before the piece wins.
            // Otherwise each readable result replaces totals, and if none shows a drop, totals
            // keep the last read or the passed-in values.
            for (int i = 0; i < 6; i++)
            {
                InposEcrSaleState st;
                InposEcrSaleTotals t;
                string m;
                if (QuerySaleState(out st, out t, out m) && t.amountToPay < amountBefore)
                {
                    totals = t;
                    LogSale("Partial remaining refresh amountToPayKurus=" + totals.amountToPay);
                    return;
                }
                if (QuerySaleState(out st, out t, out m))
                    totals = t;
                Pump();
                Thread.Sleep(80);
            }
            if (totals.amountToPay >= amountBefore)
                LogSale("Partial remaining unchanged amountToPayKurus=" + totals.amountToPay);
        }

        private InPosFiscalResult FinishSingleWithEndSale(InPosFiscalResult result, string fingerprint,
            bool creditCard, ulong payKurus, ulong cardBefore, ulong cashTenderKurus = 0UL)
        {
            // Ends a single-type receipt with EndSale for the payment type, or with a cash
            // AddPayment of the tendered amount when cash exceeds the amount to pay. It then polls
            // the ECR until the receipt closes, the card is declined, the user cancels, three
            // connection errors come in a row, the paper waits run out, or, for card, 90 s pass.
            // For card payments the device keys are blocked during the wait and unblocked in the
            // finally block.
            if (creditCard)
                TryBlockKeys();
            try
            {
                InposSaleType saleType = InposSaleType.InposSaleTypeNone;
                InposExt.SaleType(_cfg.TimeoutMs, ref saleType);

                // Seeds the live snapshot with this payment's baseline so EvaluateSafeCancel can
                // judge it while the loop runs.
                lock (_liveDeviceLock)
                {
                    _liveCardApproved = false;
                    _liveCardBefore = cardBefore;
                    _livePayKurus = payKurus;
                    _liveCreditCardInFlight = creditCard;
                    _liveTotals = new InposEcrSaleTotals { creditCardPaymentAmount = cardBefore };
                }
                if (creditCard)
                {
                    InPosCardAttemptStore.Clear();
                    _cardCommandSent = true;

                    LogCardTrace("================================================================================");
                    LogCardTrace("=== KREDİ KARTI İŞLEMİ BAŞLATILDI ===");
                    LogCardTrace("TutarKurus=" + payKurus.ToString() + " (" + (payKurus / 100m).ToString("N2", CultureInfo.InvariantCulture) + " TL) | OncekiKartTahsilat=" + cardBefore.ToString() + " | Fingerprint=" + fingerprint);
                }

                PaymentType cardType = creditCard ? PaymentType.PaymentTypeCreditCard : PaymentType.PaymentTypeCash;

                InposExtError addPayErr;
                // Example: 4250 to pay and 5000 tendered sends AddPayment(cash, 5000) instead of
                // EndSale.
                if (!creditCard && cashTenderKurus > payKurus && payKurus > 0)
                {
                    // Para üstü verilecekse verilen nakit tutarı AddPayment ile gönderilir.
                    addPayErr = InposExt.AddPayment(PaymentType.PaymentTypeCash, cashTenderKurus);
                    LogSale("[INPOS CASH]\nAddPaymentType=CashPayment\nAddPaymentKurus=" + cashTenderKurus +
                        "\nSaleKurus=" + payKurus + "\nAddPaymentResult=" + addPayErr);
                }
                else
                {
                    addPayErr = InposExt.EndSale(cardType);
                }
                LogSale("EndSale type=" + cardType + " err=" + ((int)addPayErr) + " (" + addPayErr + ")");
                FiscalDiagnosticLog.Info("INPOS", (creditCard ? "PAYMENT_CARD" : "PAYMENT_CASH"), "START",
                    "EndSale=" + ((int)addPayErr).ToString(CultureInfo.InvariantCulture) + " (" + addPayErr + ")");

                if (creditCard)
                {
                    int endSaleDetail = -1;
                    try { endSaleDetail = (int)InposExt.ErrorDetail(); } catch { }
                    LogCardTrace("EndSale(CreditCardPayment) Çağrıldı -> Sonuç=" + addPayErr + " (kod=" + ((int)addPayErr) + ") | Detail=" + endSaleDetail);
                }
                // These two errors end the payment: for card no cancel is sent, for cash the
                // receipt is cancelled and a new sale started.
                if (addPayErr == InposExtError.InposErrorFiscalReceiptNotFinished ||
                    addPayErr == InposExtError.InposErrorNullArgument)
                {
                    result.Success = false;
                    result.SaleCompleted = false;
                    if (creditCard)
                    {
                        result.Success = false;
                        result.SaleCompleted = false;
                        result.CardDeclined = false;
                        result.Message = "Satış sonlandırılamadı: " + (int)addPayErr + " (" + addPayErr + ")";
                        result.StatusCode = ((int)addPayErr).ToString(CultureInfo.InvariantCulture);
                        InPosCardAttemptStore.Clear();
                        LogSale("EndSale card command not a definite decline, no cancel");
                        LogCardTrace("EndSale NotFinished/NullArgument: " + result.Message);
                        return result;
                    }

                    result.Message = "Satış sonlandırılamadı: " + (int)addPayErr + " (" + addPayErr + ")";
                    result.StatusCode = ((int)addPayErr).ToString(CultureInfo.InvariantCulture);
                    TryCancelSaleQuiet();
                    string restartMsg;
                    TryStartSale(out restartMsg);
                    return result;
                }
                // Any other cash error is handled the same way; other card errors fall through to
                // the wait loop, which reads the outcome from the device.
                if (!creditCard && addPayErr != InposExtError.InposNoError)
                {
                    result.Success = false;
                    result.SaleCompleted = false;
                    result.Message = "Nakit satış sonlandırılamadı: " + (int)addPayErr + " (" + addPayErr + ")";
                    result.StatusCode = ((int)addPayErr).ToString(CultureInfo.InvariantCulture);
                    TryCancelSaleQuiet();
                    string restartMsg;
                    TryStartSale(out restartMsg);
                    return result;
                }

                InposEcrSaleTotals addTotals = new InposEcrSaleTotals();
                int paperWaitCount = 0;
                bool receiptWaitSeen = false;
                bool cardWorkSeen = false;
                // waitLoopCount is incremented only in card rounds; it drives the card recheck
                // timing and the trace numbering.
                int waitLoopCount = 0;
                int consecutiveInitErrors = 0;
                // Started only for card payments; the 90 s limit and the 1.5 s recheck threshold
                // use it.
                Stopwatch cardTurSw = creditCard ? Stopwatch.StartNew() : null;
                // Each round first honours a user cancel and the 90 s card limit, then reads the
                // ECR and sale state and reacts by state.
                while (true)
                {
                    Pump();

                    // A user cancel sends CancelSale and reports USER_CANCELLED with CardDeclined
                    // set.
                    if (_safeCancelRequested)
                    {
                        if (creditCard)
                        {
                            LogCardTrace(string.Format("[TUR #{0}] -> Safe cancel requested by user confirmed in loop, aborting wait", waitLoopCount));
                        }
                        LogSale("Safe cancel requested by user confirmed in loop, aborting wait");
                        InPosCardAttemptStore.Clear();
                        TryCancelSaleQuiet();
                        result.Success = false;
                        result.SaleCompleted = false;
                        result.CardDeclined = true;
                        result.StatusCode = "USER_CANCELLED";
                        result.Message = "İşlem kullanıcı tarafından iptal edildi.";
                        return result;
                    }

                    if (creditCard && cardTurSw != null && cardTurSw.ElapsedMilliseconds > 90000)
                    {
                        LogCardTrace(string.Format("[TUR #{0}] -> İŞLEM ZAMAN AŞIMINA UĞRADI (90 sn). Kart çekimi tamamlanmadı, döngü sonlandırılıyor.", waitLoopCount));
                        LogSale("Credit card transaction global timeout (90s) exceeded.");
                        InPosCardAttemptStore.Clear();
                        result.Success = false;
                        result.SaleCompleted = false;
                        result.CardDeclined = false;
                        result.StatusCode = "INPOS_TIMEOUT";
                        result.Message = "Yazarkasa POS kredi kartı işlemi zaman aşımına uğradı (90 sn). Sepetiniz korundu, tekrar deneyebilirsiniz.";
                        return result;
                    }

                    InposEcrState finEcr;
                    InposEcrSaleState finSale;
                    // Card rounds use a 1 s read so the loop stays responsive; cash rounds use the
                    // configured timeout.
                    InposExtError finErr = InposExt.EcrSaleState(creditCard ? 1000U : _cfg.TimeoutMs, out finEcr, out finSale);
                    int finErrI = ((int)finErr);
                    UpdateLiveDeviceState(finEcr, finSale, addTotals, cardBefore, payKurus, false);
                    LogSale("EndSale wait ECR=" + finEcr + " Sale=" + finSale + " hata=" + finErrI);

                    if (creditCard)
                    {
                        waitLoopCount++;
                        int detail = -1;
                        try { detail = (int)InposExt.ErrorDetail(); } catch { }
                        long elapsed = cardTurSw != null ? cardTurSw.ElapsedMilliseconds : 0;
                        LogCardTrace(string.Format("[TUR #{0}] (+{1}ms) ECR={2} ({3}) | Sale={4} ({5}) | Hata={6} ({7}) | Detail={8}", waitLoopCount, elapsed, finEcr, (int)finEcr, finSale, (int)finSale, finErrI, finErr, detail));
                    }

                    // Connection errors, or any error reported with ECR None, count toward the
                    // three-in-a-row limit; any other read resets the count.
                    if (finErr == InposExtError.InposErrorConnection ||
                        finErr == InposExtError.InposErrorCommunicationError ||
                        (finErr != InposExtError.InposNoError && finEcr == InposEcrState.InposEcrNone))
                    {
                        consecutiveInitErrors++;
                        if (creditCard)
                            LogCardTrace(string.Format("[TUR #{0}] Bağlantı/Init hatası tespit edildi ({1}, ECR={2}). Ardışık hata sayısı={3}", waitLoopCount, finErr, finEcr, consecutiveInitErrors));
                        if (consecutiveInitErrors >= 3)
                        {
                            if (creditCard)
                                LogCardTrace(string.Format("[TUR #{0}] -> YAZARKASA BAĞLANTISI KOPTU VEYA CİHAZ YENİDEN BAŞLADI (3 ardışık hata). Döngü sonlandırılıyor.", waitLoopCount));
                            LogSale("Inpos connection lost or device restarted in loop. durumErr=" + finErr + " yk=" + finEcr);
                            InPosCardAttemptStore.Clear();
                            result.Success = false;
                            result.SaleCompleted = false;
                            result.CardDeclined = false;
                            result.StatusCode = "INPOS_DISCONNECTED";
                            result.Message = "Yazarkasa POS ile bağlantı kesildi veya cihaz yeniden başladı. Satış iptal edildi, sepetiniz korundu.";
                            return result;
                        }
                    }
                    else
                    {
                        consecutiveInitErrors = 0;
                    }

                    // The card is still at the bank: wait 300 ms and poll again without judging.
                    if (creditCard && finSale == InposEcrSaleState.InposSaleWaitingForTransactionCompleted)
                    {
                        if (!cardWorkSeen)
                            LogCardTrace(string.Format("[TUR #{0}] st == InposSaleWaitingForTransactionCompleted (Kart okutma / PIN / Banka provizyon süreci aktif)", waitLoopCount));
                        cardWorkSeen = true;
                        Thread.Sleep(300);
                    }
                    else if (finEcr == InposEcrState.InposEcrPrintingMerchantSlip)
                    {
                        receiptWaitSeen = true;
                        LogSale("İş yeri nüshası basılıyor. ECR=" + finEcr + " Sale=" + finSale);
                        if (creditCard)
                            LogCardTrace(string.Format("[TUR #{0}] ECR=InposEcrPrintingMerchantSlip (İş yeri nüshası basılıyor)", waitLoopCount));
                        Thread.Sleep(500);
                    }
                    else if (finEcr == InposEcrState.InposEcrPaperOut || finErr == InposExtError.InposErrorInvalidCommand)
                    {
                        receiptWaitSeen = true;
                        paperWaitCount++;
                        if (paperWaitCount > 400)
                        {
                            result.Success = false;
                            result.SaleCompleted = false;
                            result.Message = "Yazarkasada kağıt yok. Kağıt takılınca fiş tamamlanır. Sepet duruyor, yeniden fiş gönderilmedi.";
                            result.StatusCode = "6";
                            return result;
                        }
                        LogSale("Kağıt modu bekleniyor. ECR=" + finEcr + " Sale=" + finSale);
                        Thread.Sleep(1200);
                    }
                    else
                    {
                        // Closed-looking states are MainMenu, an idle sale, or a sale waiting for
                        // the receipt. Cash succeeds here at once; card needs its total above the
                        // baseline, payments covering the total, or MainMenu.
                        if (finEcr == InposEcrState.InposEcrMainMenu || finSale == InposEcrSaleState.InposSaleIdle ||
                            finSale == InposEcrSaleState.InposSaleWaitingForReceiptReceive)
                        {
                            if (creditCard)
                            {
                                InposEcrSaleTotals coverTotals;
                                InposEcrSaleState coverSale;
                                // Totals are read with a 1 s timeout; a card total above the
                                // baseline, or payments covering the total, proves the charge.
                                bool cardCovered = TryReadSaleTotals(1000, out coverSale, out coverTotals) &&
                                    (coverTotals.creditCardPaymentAmount > cardBefore ||
                                     OfficialPaymentsCoverTotal(coverTotals));
                                if (cardCovered || finEcr == InposEcrState.InposEcrMainMenu)
                                {
                                    LogCardTrace(string.Format("[TUR #{0}] -> İŞLEM BAŞARILI TESPİT EDİLDİ (ECR={1}, Sale={2}, cardCovered={3}). FinishSingleSuccess çağrılıyor.", waitLoopCount, finEcr, finSale, cardCovered));
                                    return FinishSingleSuccess(result, fingerprint, creditCard, receiptWaitSeen);
                                }
                            }
                            else
                            {
                                LogSale("Nakit satış başarıyla tamamlandı. ECR=" + finEcr + " Sale=" + finSale);
                                return FinishSingleSuccess(result, fingerprint, creditCard, receiptWaitSeen);
                            }
                        }

                        if (creditCard)
                        {
                            // After card activity, 3 rounds or 1.5 s, the state is checked once
                            // more after 1 s. Card work still in progress keeps the wait going;
                            // anything else that is not closed counts as a decline.
                            if (cardWorkSeen || waitLoopCount >= 3 || (cardTurSw != null && cardTurSw.ElapsedMilliseconds > 1500))
                            {
                                // Kart sonucu belirsizse kısa bekleme sonrası son durum teyit edilir.
                                LogCardTrace(string.Format("[TUR #{0}] ExtTest bekleme/doğrulama: 1000ms beklenip son durum teyit edilecek...", waitLoopCount));
                                Thread.Sleep(1000);
                                InposEcrState finalEcr;
                                InposEcrSaleState finalSale;
                                InposExt.EcrSaleState(1000, out finalEcr, out finalSale);
                                // Bank work still going after the pause sends the loop round again
                                // without a decline.
                                if (finalSale == InposEcrSaleState.InposSaleWaitingForTransactionCompleted ||
                                    finalEcr == InposEcrState.InposEcrWaitingForCard || finalEcr == InposEcrState.InposEcrBankConnection)
                                {
                                    cardWorkSeen = true;
                                    continue;
                                }
                                if (finalEcr == InposEcrState.InposEcrMainMenu || finalSale == InposEcrSaleState.InposSaleIdle ||
                                    finalSale == InposEcrSaleState.InposSaleWaitingForReceiptReceive)
                                {
                                    InposEcrSaleTotals confirmTotals;
                                    InposEcrSaleState confirmSale;
                                    bool confirmCovered = TryReadSaleTotals(1000, out confirmSale, out confirmTotals) &&
                                        (confirmTotals.creditCardPaymentAmount > cardBefore ||
                                         OfficialPaymentsCoverTotal(confirmTotals));
                                    if (confirmCovered || finalEcr == InposEcrState.InposEcrMainMenu)
                                    {
                                        LogCardTrace(string.Format("[TUR #{0}] -> Teyit sonrası İŞLEM BAŞARILI (ECR={1}, Sale={2}). FinishSingleSuccess çağrılıyor.", waitLoopCount, finalEcr, finalSale));
                                        return FinishSingleSuccess(result, fingerprint, creditCard, receiptWaitSeen);
                                    }
                                }
                                LogCardTrace(string.Format("[TUR #{0}] -> ExtTest KURALI GEREĞİ SATIŞ TAMAMLANMADI / KART REDDİ (ECR={1}, Sale={2}). FinishSingleDecline çağrılıyor.", waitLoopCount, finalEcr, finalSale));
                                // Any state that is neither busy nor closed after the recheck is a
                                // decline; the receipt stays open on the device.
                                return FinishSingleDecline(result);
                            }
                        }
                        else if (waitLoopCount >= 10)
                        {
                            result.Success = false;
                            result.SaleCompleted = false;
                            result.Uncertain = false;
                            result.CardDeclined = false;
                            result.Message = "Nakit fişin kapanışı doğrulanamadı. Sepet duruyor, yeniden fiş gönderilmedi.";
                            result.StatusCode = "INPOS_TIMEOUT";
                            return result;
                        }

                        Thread.Sleep(200);
                    }
                }
            }
            finally
            {
                if (creditCard)
                    TryUnblockKeys();
            }
        }

        /// <summary>
        /// Marks the result complete with status 2800, clears the card attempt record for card
        /// payments, records the fingerprint, and resets the receipt numbers after logging them. It
        /// then waits for the device to return and opens the next sale; NextSaleStarted and the
        /// message say whether that worked.
        /// </summary>
        private InPosFiscalResult FinishSingleSuccess(InPosFiscalResult result, string fingerprint, bool creditCard, bool paper)
        {
            // Fiş numarası henüz okunmadıysa son bir kez SaleState ile okunur.
            string restartMsg = null;
            // A receipt number of 0 means none has been read yet; one more SaleState read fills
            // _receipt for the log lines below.
            if (_receipt.receiptNo == 0)
            {
                InposEcrSaleState pre;
                InposEcrSaleTotals t;
                TryReadSaleTotals(1000, out pre, out t);
            }
            if (creditCard)
            {
                LogCardTrace("=== KREDİ KARTI İŞLEMİ SONUCU: BAŞARILI (2800) ===");
                LogCardTrace("ReceiptNo=" + _receipt.receiptNo.ToString() + " | ZNo=" + _receipt.zNo.ToString() + " | Paper=" + paper.ToString());
                LogCardTrace("================================================================================");
            }
            result.Success = true;
            result.SaleCompleted = true;
            result.Uncertain = false;
            result.CardDeclined = false;
            result.RemainingAmount = 0;
            result.StatusCode = "2800";
            result.Message = creditCard
                ? (paper ? "Kredi kartı işlemi başarılı. Kağıt sonrası fiş kapandı." : "Kredi kartı işlemi başarılı.")
                : (paper ? "Nakit işlemi başarılı. Kağıt sonrası fiş kapandı." : "Nakit işlemi başarılı.");

            if (creditCard)
                InPosCardAttemptStore.Clear();
            _saleReady = false;
            // Receipt numbers are reset after they were logged, ready for the next sale.
            _receipt = new InposSaleReceipt();
            _lastFiscalFingerprint = fingerprint;
            _lastFiscalUtc = DateTime.UtcNow;
            if (TryRestartSaleAfterComplete(out restartMsg))
            {
                result.NextSaleStarted = true;
                result.Message += " Yeni satış başlatıldı.";
            }
            else
            {
                result.NextSaleStarted = false;
                if (!string.IsNullOrWhiteSpace(restartMsg))
                    result.Message += " (Sonraki satış için StartSale bekleniyor: " + restartMsg + ")";
            }
            LogSale("EndSale OK completed nextSale=" + result.NextSaleStarted + " paper=" + paper);
            FiscalDiagnosticLog.Info("INPOS", "SALE_FINAL", "SUCCESS", "Path=EndSale; Card=" + (creditCard ? "1" : "0") + "; Paper=" + (paper ? "1" : "0") + "; NextSaleStarted=" + (result.NextSaleStarted ? "1" : "0"));
            return result;
        }

        /// <summary>
        /// Reports a card decline as 2601 with CardDeclined set and clears the attempt record and
        /// the receipt numbers; no CancelSale is sent here.
        /// </summary>
        private InPosFiscalResult FinishSingleDecline(InPosFiscalResult result)
        {
            LogCardTrace("=== KREDİ KARTI İŞLEMİ SONUCU: KART REDDEDİLDİ (2601) ===");
            LogCardTrace("Mesaj=" + (result != null ? result.Message : "null"));
            LogCardTrace("================================================================================");
            result.Success = false;
            result.Success = false;
            result.SaleCompleted = false;
            result.Uncertain = false;
            result.CardDeclined = true;
            result.StatusCode = "2601";
            result.Message = "Ödeme alınamadı, yeniden deneyiniz.";
            InPosCardAttemptStore.Clear();
            _receipt = new InposSaleReceipt();
            LogSale("EndSale decline, cancel waits for Tamam");
            FiscalDiagnosticLog.Warn("INPOS", "PAYMENT_CARD", "REJECTED", "Path=EndSale; StatusCode=2601");
            return result;
        }

        private static bool IsInposPaperOut(InposEcrState ecr, InposEcrSaleState sale, int hata, int fis)
        {
            // Requires PaperOut with an idle sale and code 6 or 9 in either argument.
            if (ecr != InposEcrState.InposEcrPaperOut || sale != InposEcrSaleState.InposSaleIdle)
                return false;
            return hata == 6 || fis == 6 || hata == 9 || fis == 9;
        }

        /// <summary>
        /// Waits up to 60 s for Idle or MainMenu before StartSale. If the wait times out but a sale
        /// is already open, that counts as ready; otherwise StartSale is skipped and false
        /// returned.
        /// </summary>
        private bool TryRestartSaleAfterComplete(out string message)
        {
            message = string.Empty;
            try
            {
                // Fiş bitince cihaz kağıt kestikten sonra Idle veya MainMenu'ye döner;
                // StartSale ancak bu durumda kabul edilir, bu yüzden geçiş beklenir.
                if (!WaitForEcrState(delegate (InposEcrState s)
                {
                    return s == InposEcrState.InposEcrIdle || s == InposEcrState.InposEcrMainMenu;
                }, 60000))
                {
                    InposEcrState stAfter;
                    string qm;
                    if (TryQueryEcrStateQuiet(out stAfter, out qm) && IsSaleActive(stAfter))
                    {
                        _saleReady = true;
                        return true;
                    }
                    // StartSale Idle/MainMenu disinda komut reddediyordu (Invalid Command).
                    LogSale("StartSale atlandı: ECR henüz Idle/MainMenu değil");
                    return false;
                }
                return TryStartSale(out message);
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Unblocks the keys, sends CancelSale and waits 300 ms, clearing _saleReady and the
        /// split-sale flags whatever the result; exceptions are only logged.
        /// </summary>
        private void TryCancelSaleQuiet()
        {
            try
            {
                TryUnblockKeys();
                InposExtError cancelErr = InposExt.CancelSale(_cfg.TimeoutMs);
                LogSale("CancelSale: " + (int)cancelErr + " (" + cancelErr + ")");
                FiscalDiagnosticLog.Debug("INPOS", "CANCEL_SALE", "QUIET", "ErrorCode=" + ((int)cancelErr).ToString(CultureInfo.InvariantCulture) + "; Error=" + cancelErr.ToString());
                _saleReady = false;
                ResetPartialSessionFlags();
                Thread.Sleep(300);
            }
            catch (Exception ex)
            {
                LogSale("CancelSale EX: " + ex.Message);
            }
        }

        /// <summary>
        /// Blocks the device keys during a card payment; failures are logged, never thrown.
        /// </summary>
        private void TryBlockKeys()
        {
            try
            {
                InposExtError kilitLevel = InposExt.BlockEcrKeys();
                LogSale("BlockEcrKeys result: " + (int)kilitLevel + " (" + kilitLevel + ")");
                LogCardTrace("BlockEcrKeys çağrıldı -> Sonuç=" + kilitLevel.ToString() + " (" + ((int)kilitLevel).ToString() + ")");
            }
            catch (Exception ex)
            {
                LogSale("BlockEcrKeys EX: " + ex.Message);
            }
        }

        /// <summary>
        /// Counterpart of TryBlockKeys; also called before every quiet cancel.
        /// </summary>
        private void TryUnblockKeys()
        {
            try
            {
                InposExtError cozumLevel = InposExt.UnblockEcrKeys();
                LogSale("UnblockEcrKeys result: " + (int)cozumLevel + " (" + cozumLevel + ")");
                LogCardTrace("UnblockEcrKeys çağrıldı -> Sonuç=" + cozumLevel.ToString() + " (" + ((int)cozumLevel).ToString() + ")");
            }
            catch (Exception ex)
            {
                LogSale("UnblockEcrKeys EX: " + ex.Message);
            }
        }

        /// <summary>
        /// Decides from the two states alone; the error argument does not affect the answer.
        /// </summary>
        private static bool IsSatisBasariylaKapandi(InposEcrState ecr, InposEcrSaleState saleSt, InposExtError saleErr)
        {
            // Cihaz ana menüde ve satış boştaysa fiş kapanmış kabul edilir.
            return ecr == InposEcrState.InposEcrMainMenu && saleSt == InposEcrSaleState.InposSaleIdle;
        }

        /// <summary>
        /// True when any step has a positive amount; a null or empty list gives false.
        /// </summary>
        private static bool HasPositiveStep(List<PayStep> steps)
        {
            if (steps == null) return false;
            for (int i = 0; i < steps.Count; i++)
                if (steps[i].Kurus > 0)
                    return true;
            return false;
        }

        /// <summary>
        /// Checks the stored card attempt that blocks a new charge. A result is returned when the
        /// attempt decides the sale: success for a verified charge on the same cart, or uncertain
        /// when it cannot be verified or is still running. null is returned when no attempt blocks,
        /// or it was resolved or released, so a new charge may go ahead.
        /// </summary>
        private InPosFiscalResult TryTakeBlockingCardAttempt(string fingerprint)
        {
            InPosCardAttemptStore.Row row = InPosCardAttemptStore.GetBlocking();
            if (row == null)
                return null;

            // RecoverLocal with the same fingerprint: the charge was already confirmed, so the
            // sale completes locally without any device call.
            if (row.Status == "RecoverLocal")
            {
                if (string.Equals(row.Fingerprint ?? string.Empty, fingerprint ?? string.Empty, StringComparison.Ordinal))
                {
                    InPosFiscalResult okLocal = new InPosFiscalResult();
                    okLocal.Success = true;
                    okLocal.SaleCompleted = true;
                    okLocal.StatusCode = "2800";
                    okLocal.Message = "Kart tahsilatı daha önce alındı. Yerel satış kaydı tamamlanacak.";
                    LogSale("Card recover local, AddPayment yok");
                    return okLocal;
                }
            }

            // TryReleaseSavedSaleForNewCart decides whether a different cart may go ahead.
            if (InPosCardAttemptStore.TryReleaseSavedSaleForNewCart(fingerprint))
            {
                LogSale("RecoverLocal yerel satış doğrulandı, farklı sepet serbest");
                return null;
            }

            if (row.Status == "RecoverLocal")
            {
                return FinishCardUncertain(new InPosFiscalResult(),
                    "Önceki kart tahsilatı bu sepetle eşleşmiyor. Yeni çekim gönderilmedi.");
            }

            string msg;
            if (!PerformExtTestStartup(out msg, false))
            {
                return FinishCardUncertain(new InPosFiscalResult(),
                    "Önceki kart tahsilatı doğrulanamadı. Yeni çekim gönderilmedi.");
            }

            // The stored amount serves as both the remaining amount and the payment; negative
            // stored values become 0.
            var track = new InPosCardTrack
            {
                AmountBefore = (ulong)Math.Max(0L, row.AmountKurus),
                PayKurus = (ulong)Math.Max(0L, row.AmountKurus),
                CardBefore = (ulong)Math.Max(0L, row.CardBeforeKurus)
            };

            InPosCardSample sample;
            if (!TryReadCardSample(track.AmountBefore, track.CardBefore, true, out sample))
            {
                return FinishCardUncertain(new InPosFiscalResult(),
                    "Önceki kart tahsilatı doğrulanamadı. Yeni çekim gönderilmedi.");
            }

            // A stored receipt number lets ReceiptData confirm the card total on that receipt.
            if (row.ReceiptNo > 0)
            {
                sample.ReceiptDataConfirmsCard = ReceiptDataConfirmsCard((uint)row.ReceiptNo, (uint)row.ZNo,
                    track.CardBefore, track.PayKurus);
            }

            // A resolved success, or a device back at MainMenu, closes the stored attempt: the
            // same cart completes locally and is marked RecoverLocal, while a different cart
            // releases the lock.
            if (InPosCardFinalizer.ResolveStored(track, sample) == InPosCardDecision.Success ||
                sample.Ecr == InposEcrState.InposEcrMainMenu)
            {
                if (!string.IsNullOrEmpty(fingerprint) &&
                    string.Equals(row.Fingerprint ?? string.Empty, fingerprint, StringComparison.Ordinal))
                {
                    InPosCardAttemptStore.Mark("RecoverLocal", "Kayıtlı tahsilat fişten doğrulandı.");
                    LogSale("Stored card closed, same cart, no new charge");
                    InPosFiscalResult recovered = new InPosFiscalResult();
                    recovered.Success = true;
                    recovered.SaleCompleted = true;
                    recovered.StatusCode = "2800";
                    recovered.Message = "Kart tahsilatı doğrulandı. Yerel satış kaydı tamamlanacak.";
                    return recovered;
                }
                InPosCardAttemptStore.Complete();
                LogSale("Stored card closed, lock released for new cart");
                return null;
            }

            if (IsInposCardChargeInProgress(sample))
            {
                string reason = InPosCardAttemptStore.BlockingReason() ??
                    "Önceki kart tahsilatının sonucu hâlâ belirsiz. Yeni çekim gönderilmedi.";
                return FinishCardUncertain(new InPosFiscalResult(), reason);
            }

            // Neither running nor successful: an open or card-cancelled receipt is cancelled and
            // the lock cleared.
            if (sample.Ecr == InposEcrState.InposEcrSaleStarted || sample.Ecr == InposEcrState.InposEcrPaymentSelect ||
                sample.Ecr == InposEcrState.InposEcrSaleWithCardPaymentCanceled)
            {
                TryCancelSaleQuiet();
            }
            InPosCardAttemptStore.Clear();
            LogSale("Stale card lock cleared ECR=" + sample.Ecr + " Sale=" + sample.Sale);
            return null;
        }

        private static bool IsInposCardChargeInProgress(InPosCardSample sample)
        {
            // Banka iletişimi, banka/iş yeri fişi basımı veya kart bekleme durumları işlem sürüyor sayılır.
            return sample.Ecr == InposEcrState.InposEcrBankConnection ||
                sample.Ecr == InposEcrState.InposEcrPrintBank ||
                sample.Ecr == InposEcrState.InposEcrPrintingMerchantSlip ||
                sample.Ecr == InposEcrState.InposEcrWaitingForCard ||
                sample.Sale == InposEcrSaleState.InposSaleWaitingForTransactionCompleted ||
                sample.Sale == InposEcrSaleState.InposSaleWaitingForReceiptReceive;
        }

        /// <summary>
        /// Marks the result uncertain with INPOS_EX without touching the card attempt record.
        /// </summary>
        private InPosFiscalResult FinishCardUncertain(InPosFiscalResult result, string message)
        {
            if (result == null) result = new InPosFiscalResult();
            result.Success = false;
            result.SaleCompleted = false;
            result.CardDeclined = false;
            result.Uncertain = true;
            result.StatusCode = "INPOS_EX";
            result.Message = string.IsNullOrWhiteSpace(message)
                ? "Kart tahsilatının sonucu alınamadı."
                : message;
            LogSale("Card result uncertain, lock kept: " + result.Message);
            return result;
        }

        /// <summary>
        /// Collects the ECR and sale state and, during a sale, the remaining and card totals.
        /// Returns true in every case; the sample fields show what was read.
        /// </summary>
        private bool TryReadCardSample(ulong amountBefore, ulong cardBefore, bool receiptProbe, out InPosCardSample sample)
        {
            sample = new InPosCardSample();
            InposEcrState ecr;
            InposEcrSaleState sale;
            InposExtError ecrErr = InposExt.EcrSaleState(_cfg.TimeoutMs, out ecr, out sale);
            sample.Ecr = ecr;
            sample.Sale = sale;
            // NoError and the three listed errors pass silently; other errors are logged, but the
            // sample is still filled in.
            switch (ecrErr)
            {
                case InposExtError.InposNoError:
                    break;
                case InposExtError.InposErrorLowLevelCommunication:
                    break;
                case InposExtError.InposErrorNotLogged:
                    break;
                case InposExtError.InposErrorInvalidCommand:
                    break;
                default:
                LogSale("Card EcrSaleState err=" + (int)ecrErr);
                break;
            }
            if (ecr == InposEcrState.InposEcrSaleStarted || ecr == InposEcrState.InposEcrPaymentSelect)
            {
                InposEcrSaleState saleState;
                InposEcrSaleTotals saleTotals;
                string queryMessage;
                if (QuerySaleState(out saleState, out saleTotals, out queryMessage))
                {
                    sample.Sale = saleState;
                    sample.SaleTotalsKnown = true;
                    sample.AmountToPay = saleTotals.amountToPay;
                    sample.CardAmount = saleTotals.creditCardPaymentAmount;
                }
            }
            if (receiptProbe && _receipt.receiptNo > 0)
            {
                // The receipt probe checks the current receipt, using amountBefore as the paid
                // amount.
                sample.ReceiptDataConfirmsCard = ReceiptDataConfirmsCard(_receipt.receiptNo, _receipt.zNo,
                    cardBefore, amountBefore);
            }
            return true;
        }

        /// <summary>
        /// Reads the given receipt and checks that its card total exceeds cardBefore by the amount
        /// less one kuruş: before 0, receipt card 2499 and amount 2500 is confirmed. Errors and
        /// exceptions give false.
        /// </summary>
        private bool ReceiptDataConfirmsCard(uint receiptNo, uint zNo, ulong cardBefore, ulong payKurus)
        {
            if (receiptNo == 0 || payKurus == 0)
                return false;
            try
            {
                var fiscalInfo = new InposSaleReceipt { receiptNo = receiptNo, zNo = zNo };
                InposEcrSaleTotals fisTotals = new InposEcrSaleTotals();
                InposExtError err = InposExt.ReceiptData(_cfg.TimeoutMs, ref fiscalInfo, ref fisTotals);
                if (err != InposExtError.InposNoError)
                {
                    LogSale("ReceiptData err=" + ((int)err) + " (" + err + ")");
                    return false;
                }
                if (fisTotals.creditCardPaymentAmount <= cardBefore)
                    return false;
                ulong paid = fisTotals.creditCardPaymentAmount - cardBefore;
                return paid + 1UL >= payKurus;
            }
            catch (Exception ex)
            {
                LogSale("ReceiptData EX: " + ex.Message);
                return false;
            }
        }

        private static string BuildFingerprint(IReadOnlyList<InPosSaleLine> lines, decimal net, decimal cash, decimal card)
        {
            // Joins net, cash and card with two decimals and each non-null line as
            // name:quantity:price, giving "42.50|50.00|0.00|Tea:2:21.25"; line order matters.
            string s = net.ToString("0.00", CultureInfo.InvariantCulture) + "|" + cash.ToString("0.00", CultureInfo.InvariantCulture) +
                "|" + card.ToString("0.00", CultureInfo.InvariantCulture);
            if (lines != null)
            {
                for (int i = 0; i < lines.Count; i++)
                {
                    InPosSaleLine l = lines[i];
                    if (l == null) continue;
                    s += "|" + l.ProductName + ":" + l.Quantity.ToString(CultureInfo.InvariantCulture) + ":" +
                        l.UnitPrice.ToString(CultureInfo.InvariantCulture);
                }
            }
            return s;
        }

        /// <summary>
        /// Internal entry point through which other classes write to the card trace.
        /// </summary>
        internal static void LogPartialCard(string line)
        {
            LogCard(line);
        }

        private static void LogCard(string line)
        {
            // Card trace line with prefix, time and correlation id, written to both the sale log
            // and the diagnostic log.
            string full = "[INPOS-PARTIAL-CARD] " + DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) +
                " cid=" + FiscalDiagnosticLog.CorrelationId + " " + (line ?? string.Empty);
            LogSale(full);
            FiscalDiagnosticLog.Info("INPOS", "PARTIAL_CARD", "TRACE", full);
        }

        private static void LogPartial(string line)
        {
            // Like LogCard, but also records the managed thread id, which shows whether a step ran
            // on the STA thread.
            string full = "[INPOS-PARTIAL] " + DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) +
                " thr=" + Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture) +
                " cid=" + FiscalDiagnosticLog.CorrelationId + " " + (line ?? string.Empty);
            LogSale(full);
            FiscalDiagnosticLog.Info("INPOS", "PARTIAL_TRACE", "TRACE", full);
        }

        private static void LogSale(string line)
        {
            // Appends a tab-separated, ISO-timestamped line to inpos-fiscal.log under the local
            // application data folder, creating the folder if needed; any failure is swallowed so
            // logging never breaks a sale.
            try
            {
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro", "logs");
                System.IO.Directory.CreateDirectory(dir);
                SafeFileLogger.AppendText(System.IO.Path.Combine(dir, "inpos-fiscal.log"),
                    DateTime.Now.ToString("o", CultureInfo.InvariantCulture) + "\t" + line + Environment.NewLine);
            }
            catch { }
        }

        private static void LogCardTrace(string line)
        {
            // Writes to card-trace.log with a readable timestamp and mirrors the line into the
            // sale log with a [CARD-TRACE] prefix.
            try
            {
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro", "logs");
                System.IO.Directory.CreateDirectory(dir);
                string msg = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " | " + (line ?? string.Empty);
                SafeFileLogger.AppendText(System.IO.Path.Combine(dir, "card-trace.log"), msg + Environment.NewLine);

                LogSale("[CARD-TRACE] " + line);
            }
            catch { }
        }

        /// <summary>
        /// Connection settings; the defaults match the fallbacks that ApplySettings uses for a port
        /// or timeout of 0.
        /// </summary>
        private sealed class Cfg
        {
            public uint UygulamaNo;
            public string SicilNo = "";
            public string Ip = "";
            public ushort Port = 59000;
            public uint TimeoutMs = 5000;
        }

        /// <summary>
        /// One AddPayment step: payment type and amount in kuruş.
        /// </summary>
        private sealed class PayStep
        {
            public PaymentType Type;
            public ulong Kurus;
        }

        /// <summary>
        /// Payment type used only by InposSatisSonucunuDegerlendir.
        /// </summary>
        private enum InposOdemeTipi
        {
            Nakit = 0,
            KrediKarti = 1
        }

        /// <summary>
        /// Outcomes returned by InposSatisSonucunuDegerlendir.
        /// </summary>
        private enum InposSatisSonucu
        {
            Basarili,
            Basarisiz,
            KagitYok,
            Beklemede
        }

        /// <summary>
        /// Result of WaitOpenSaleCollection: Approved means the piece was collected, Declined
        /// covers a card decline or a user cancel, and StillOpen a timeout.
        /// </summary>
        private enum OpenSaleCollect
        {
            Approved,
            Declined,
            StillOpen
        }

    }
}
