/*
 * Drives a PAVO payment and fiscal device over REST. The device operations load the settings,
 * validate them, build a dictionary body with a TransactionHandle, serialize it and send it
 * through Post, which holds a process-wide semaphore and turns the HTTP reply into a
 * PavoOperationResult in Evaluate. Sale-related calls then run ApplySaleFields and
 * MarkDefinitiveFromSale to decide the outcome from receipt numbers, statuses and remaining
 * amounts, and record the sale's phase in PavoRestTransactionStore (SENT, STARTED, PAYMENT,
 * FINALIZING, SUCCESS, FAILED, CANCELLED or UNKNOWN). Transport failures on calls sent through
 * PostFiscal go to Recover, which looks the sale up instead of sending it again. A static busy
 * flag and end time, shared by all instances, keep Ping and GetDeviceInfo away while fiscal work
 * runs and shortly after; each instance also caches one HTTP client keyed by address, port and
 * scheme, plus the login flag, pairing state and last mediator list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrilaTro.Services.Pavo
{
    /// <summary>
    /// PAVO REST iş mantığı. Pair / GetPaymentMediators / RunSale.
    /// </summary>
    internal sealed class PavoRestSaleEngine : IDisposable
    {
        // Cihaza giden tüm istekler: non-reentrant
        private static readonly SemaphoreSlim _globalPavoLock = new SemaphoreSlim(1, 1);
        // Mali işlem sürerken/slip yazdırılırken Ping/GetDeviceInfo yasak (race)
        private static volatile bool _fiscalBusy;
        /// <summary>
        /// Time the most recent busy-flagged operation ended, written in the finally block of each
        /// of them; MinValue means none has ended in this process. It is static, so a sale run by
        /// one engine instance also quiets pings from another.
        /// </summary>
        private static DateTime _lastFiscalEndUtc = DateTime.MinValue;
        /// <summary>
        /// Length in seconds of the quiet window after a fiscal call ends; IsAnyFiscalBusy is its
        /// only reader.
        /// </summary>
        private const int PostSalePingSkipSeconds = 45;

        public static bool IsAnyFiscalBusy
        {
            get
            {
                // The device is reported busy during a fiscal call, for PostSalePingSkipSeconds
                // after one ends, and while the stored transaction is still in an in-flight phase,
                // so Ping and GetDeviceInfo do not run alongside printing or an unsettled sale.
                if (_fiscalBusy) return true;
                // Example: a sale ending at 12:00:00 UTC keeps this true until 12:00:45.
                if (_lastFiscalEndUtc != DateTime.MinValue && (DateTime.UtcNow - _lastFiscalEndUtc).TotalSeconds < PostSalePingSkipSeconds) return true;
                // Any exception while loading or inspecting the stored record is swallowed, so the
                // busy check itself never throws and an unreadable store reads as not busy.
                try
                {
                    // The stored record outlives the process, so a sale left in flight before a
                    // restart still blocks pings.
                    var rec = PavoRestTransactionStore.Load();
                    if (rec != null && PavoSaleGuard.IsInFlightPhase(rec.Phase)) return true;
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Lock object for _client and _clientKey only; Dispose, ResetClient and TryCreateClient
        /// take it, while the login flag and pairing state are written without it.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// The one HTTP client reused across requests; TryCreateClient replaces it when the
        /// connection settings change, and Dispose or ResetClient drops it.
        /// </summary>
        private PavoRestClient _client;
        /// <summary>
        /// Connection key the current client was built for, as produced by BuildClientKey;
        /// ResetClient sets it to null together with the client.
        /// </summary>
        private string _clientKey;
        /// <summary>
        /// Set by ApplyLoginResult and cleared by a successful Logout or by ResetSession; it is
        /// exposed through LoggedIn and no request in this class checks it before sending.
        /// </summary>
        private bool _loggedIn;
        /// <summary>
        /// Makes Dispose run its cleanup once; Dispose is its only reader.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Message used by both Evaluate and ApplyLoginResult when the device signals a pending OTP
        /// step, so callers can recognise that case by comparing Message with this constant.
        /// </summary>
        public const string OtpDeviceResponseRequiredMessage =
            "PAVO Login OTP doğrulama adımı için cihaz response'u gerekli";

        public bool LoggedIn
        {
            get { return _loggedIn; }
        }

        /// <summary>
        /// Reports the process-wide busy state, so it is also true while another engine instance is
        /// running a fiscal call.
        /// </summary>
        public bool FiscalBusy
        {
            get { return IsAnyFiscalBusy; }
        }

        /// <summary>
        /// Changed by Pair and ResetSession; Evaluate copies the current value into each result it
        /// builds.
        /// </summary>
        public PavoPairingState PairingState { get; private set; }

        /// <summary>
        /// Null until the first GetPaymentMediators call; each call then replaces it, and RunSale
        /// passes it to the receipt mapper.
        /// </summary>
        public List<PavoMediatorItem> LastMediators { get; private set; }

        public void Dispose()
        {
            // Later calls return at once; the flag is set before the lock is taken.
            if (_disposed) return;
            _disposed = true;
            lock (_sync)
            {
                if (_client != null) { _client.Dispose(); _client = null; }
            }
        }

        /// <summary>
        /// Clears the login flag and pairing state and drops the client; the shared sequence
        /// counter and the stored transaction record are left as they are.
        /// </summary>
        public void ResetSession()
        {
            _loggedIn = false;
            PairingState = PavoPairingState.NotPaired;
            ResetClient();
        }

        /// <summary>
        /// Disposing the client and clearing the key makes the next request build a fresh client
        /// from newly loaded settings.
        /// </summary>
        public void ResetClient()
        {
            lock (_sync)
            {
                if (_client != null) { _client.Dispose(); _client = null; }
                _clientKey = null;
            }
        }

        public PavoOperationResult Ping()
        {
            // The busy check comes before settings are read, and the failure it returns has
            // ErrorKind busy with Reachable true, which lets callers tell a busy device from an
            // unreachable one.
            if (IsAnyFiscalBusy)
            {
                PavoRestLogger.Write("Ping skipped: mali işlem devam ediyor, sonuç belirsiz veya yazdırma/önizleme sürebilir");
                return FailConfig("Mali işlem devam ediyor veya slip yazdırılıyor; PAVO cihazı meşgul.", "busy", true);
            }
            PavoRestLogger.Write("Ping request");
            var ini = PavoRestIniSettings.Load();
            // Before pairing has produced a fingerprint only the pairing settings are required;
            // once a fingerprint is stored the full handle validation applies.
            string err = string.IsNullOrWhiteSpace(ini.Fingerprint)
                ? PavoRestIniSettings.ValidatePairing(ini)
                : PavoRestIniSettings.ValidateHandle(ini);
            if (!string.IsNullOrEmpty(err)) return FailConfig(err);
            return Post("/Ping", BuildHandleOnlyBody(ini), "Ping");
        }

        public PavoOperationResult GetDeviceInfo()
        {
            if (IsAnyFiscalBusy)
            {
                PavoRestLogger.Write("GetDeviceInfo skipped: mali işlem devam ediyor veya slip yazdırılıyor");
                return FailConfig("Mali işlem devam ediyor veya slip yazdırılıyor; PAVO cihazı meşgul.", "busy", true);
            }
            PavoRestLogger.Write("GetDeviceInfo request");
            var ini = PavoRestIniSettings.Load();
            string err = PavoRestIniSettings.ValidatePairing(ini);
            if (!string.IsNullOrEmpty(err)) return FailConfig(err);

            // Asks the device for its serial number, fingerprint, network status, terminal
            // settings and terminal list in one reply.
            var body = new Dictionary<string, object>
            {
                ["DeviceInfo"] = new Dictionary<string, object>
                {
                    ["AdditionalInfo"] = new Dictionary<string, object>
                    {
                        ["serialNumber"] = true,
                        ["fingerPrint"] = true,
                        ["networkStatus"] = true,
                        ["terminalSettings"] = true,
                        ["listTerminals"] = true
                    }
                },
                ["TransactionHandle"] = CreateHandle(ini)
            };

            var result = Post("/GetDeviceInfo", PavoRestJson.Serialize(body), "GetDeviceInfo");
            // Only a reply that actually arrived is summarised; an unreachable result leaves
            // DeviceInfoSummary unset.
            if (result.Reachable)
            {
                result.DeviceInfoSummary = SummarizeDeviceInfo(result);
            }
            return result;
        }

        public PavoOperationResult Login()
        {
            PavoRestLogger.Write("Login request");
            var ini = PavoRestIniSettings.Load();
            string err = PavoRestIniSettings.ValidateLogin(ini);
            if (!string.IsNullOrEmpty(err)) return FailConfig(err);

            // A missing user name or password is sent as an empty string; ValidateLogin has
            // already decided whether the settings are acceptable.
            var body = new Dictionary<string, object>
            {
                ["LoginInfo"] = new Dictionary<string, object>
                {
                    ["UserName"] = ini.UserName ?? "",
                    ["Password"] = ini.Password ?? "",
                    ["EnabledOTPVerification"] = ini.EnabledOtpVerification
                },
                ["TransactionHandle"] = CreateHandle(ini)
            };

            var result = Post("/Login", PavoRestJson.Serialize(body), "Login");
            // ApplyLoginResult may overwrite Success and Message when the reply asks for an OTP
            // step, and it updates the login flag either way.
            ApplyLoginResult(result);
            return result;
        }

        public PavoOperationResult LoginWithPin()
        {
            PavoRestLogger.Write("LoginWithPin request");
            var ini = PavoRestIniSettings.Load();
            string err = PavoRestIniSettings.ValidateLoginPin(ini);
            if (!string.IsNullOrEmpty(err)) return FailConfig(err);

            var body = new Dictionary<string, object>
            {
                ["LoginInfo"] = new Dictionary<string, object>
                {
                    ["UserName"] = ini.UserName ?? "",
                    ["Pin"] = ini.Pin ?? ""
                },
                ["TransactionHandle"] = CreateHandle(ini)
            };

            // Shares ApplyLoginResult with Login, so a PIN login follows the same OTP and
            // login-flag rules.
            var result = Post("/LoginWithPin", PavoRestJson.Serialize(body), "LoginWithPin");
            ApplyLoginResult(result);
            return result;
        }

        public PavoOperationResult Logout()
        {
            PavoRestLogger.Write("Logout request");
            var ini = PavoRestIniSettings.Load();
            string err = PavoRestIniSettings.ValidateHandle(ini);
            if (!string.IsNullOrEmpty(err)) return FailConfig(err);
            var result = Post("/Logout", BuildHandleOnlyBody(ini), "Logout");
            // A failed logout leaves the login flag unchanged.
            if (result.Success) _loggedIn = false;
            return result;
        }

        public PavoOperationResult Pair()
        {
            PavoRestLogger.Write("Pairing request");
            var ini = PavoRestIniSettings.Load();
            string err = PavoRestIniSettings.ValidatePairing(ini);
            if (!string.IsNullOrEmpty(err)) return FailConfig(err);

            // Waiting is set before the request, so Evaluate copies Waiting into the result; the
            // branches below then set the final state on both the engine and the result.
            PairingState = PavoPairingState.Waiting;
            // Pairing always uses sequence 1 instead of the shared counter.
            var result = Post("/Pairing", BuildHandleOnlyBody(ini, 1), "Pairing");
            if (result.Success)
            {
                PairingState = PavoPairingState.Paired;
                result.PairingState = PavoPairingState.Paired;
                result.Message = "Eşleştirildi";
            }
            else if (result.ErrorKind == "timeout" || !result.Reachable || result.ErrorKind == "connection" || result.ErrorKind == "connection_refused" || result.ErrorKind == "tls")
            {
                // Pairing may still be awaiting device-side approval
                PairingState = PavoPairingState.Waiting;
                result.PairingState = PavoPairingState.Waiting;
                if (result.ErrorKind == "timeout")
                    result.Message = "Eşleştirme bekleniyor / zaman aşımı. Cihaz ekranındaki onayı kontrol edin.";
            }
            else
            {
                // Any other failure from a device that answered, such as an HTTP error status or
                // HasError, ends pairing as NotPaired.
                PairingState = PavoPairingState.NotPaired;
                result.PairingState = PavoPairingState.NotPaired;
            }
            // Reached for every outcome of the request; only a settings validation failure returns
            // earlier without this log line.
            PavoRestLogger.Write("Pairing response received http=" + result.HttpStatus.ToString());
            return result;
        }

        public PavoOperationResult GetPaymentMediators()
        {
            PavoRestLogger.Write("PaymentMediators request");
            var ini = PavoRestIniSettings.Load();
            string err = PavoRestIniSettings.ValidateHandle(ini);
            if (!string.IsNullOrEmpty(err)) return FailConfig(err);

            var result = Post("/PaymentMediators", BuildHandleOnlyBody(ini), "PaymentMediators");
            // Mediators are parsed even from failed replies, and the cached list is replaced
            // either way, possibly with an empty list.
            result.Mediators = PavoMediatorParser.ParseMediators(PavoRestJson.ParseObject(result.RawBody));
            // A null parse result becomes an empty list, so Count below and later readers of
            // LastMediators get a non-null list after this call.
            if (result.Mediators == null) result.Mediators = new List<PavoMediatorItem>();
            LastMediators = result.Mediators;

            if (result.Success)
            {
                // An answered request with no parsable mediators still counts as a success, only
                // with a message that points to the logged raw reply.
                result.Message = result.Mediators.Count > 0
                    ? "Ödeme araçları alındı (" + result.Mediators.Count.ToString(CultureInfo.InvariantCulture) + ")"
                    : "PaymentMediators yanıtı alındı; listelenebilir öğe parse edilemedi. Ham yanıt loglandı.";
            }
            // The redacted body is logged, not the raw one.
            PavoRestLogger.Write("PaymentMediators parsed count=" + result.Mediators.Count.ToString(CultureInfo.InvariantCulture) + " body=" + result.RedactedBody);
            return result;
        }

        public PavoOperationResult RunSale(PavoReceiptJson receipt)
        {
            // Runs a sale with no customer party.
            return RunSale(receipt, null);
        }

        public PavoOperationResult RunSale(PavoReceiptJson receipt, PavoCustomerParty customerParty)
        {
            // Set before any early return; the finally block always clears it and records the end
            // time, which starts the post-sale ping quiet period.
            _fiscalBusy = true;
            try
            {
                var ini = PavoRestIniSettings.Load();
                string err = PavoRestIniSettings.ValidateHandle(ini);
                if (!string.IsNullOrEmpty(err)) return FailConfig(err);

                // A meal-card sale needs a meal-card mediator id; when none is configured and none
                // are cached, the list is fetched once and the first meal-named entry, or the one
                // with PaymentTypeId "3", is saved to the settings.
                if (receipt != null &&
                    (receipt.odemeTipi == "YEMEK_KARTI" ||
                     receipt.islemTuru == "YEMEK_KARTI" ||
                     PavoRestSaleMapper.ParseMoney(receipt.yemekToplam) > 0m))
                {
                    // Only a missing configured meal-card mediator triggers the lookup; a
                    // configured id is used as it is.
                    bool needMediator = string.IsNullOrWhiteSpace(ini.MediatorYemekKarti);
                    // A non-empty cached list, even one without a meal entry, skips the fetch, so
                    // the search below runs only on a freshly fetched list.
                    if (needMediator && (LastMediators == null || LastMediators.Count == 0))
                    {
                        try
                        {
                            // GetPaymentMediators sends its own request through Post and already
                            // replaces LastMediators; it does not check the busy flag, so it can
                            // run inside the sale.
                            var medResult = GetPaymentMediators();
                            if (medResult != null && medResult.Mediators != null && medResult.Mediators.Count > 0)
                            {
                                LastMediators = medResult.Mediators;
                                foreach (var m in medResult.Mediators)
                                {
                                    if (m == null || string.IsNullOrWhiteSpace(m.Id)) continue;
                                    if (PavoManualTestPlan.IsMealMediatorName(m.Name) ||
                                        m.PaymentTypeId == "3")
                                    {
                                        // The found id is written into the settings object used
                                        // for mapping below and saved, so later sales find it
                                        // configured and skip this lookup.
                                        ini.MediatorYemekKarti = m.Id.Trim();
                                        PavoRestIniSettings.Save(ini);
                                        break;
                                    }
                                }
                            }
                        }
                        catch (Exception mapEx)
                        {
                            // A failing lookup is logged and the sale continues to mapping with
                            // the settings and cached list as they stand.
                            PavoRestLogger.Write("GetPaymentMediators error: " + mapEx.Message);
                        }
                    }
                }

                // Mapping receives the settings, possibly carrying the newly found meal-card
                // mediator, and the cached mediators.
                var mapped = PavoRestSaleMapper.MapReceipt(receipt, ini, LastMediators);
                if (!string.IsNullOrEmpty(mapped.Error))
                    return FailConfig(mapped.Error);

                // A sale with no items is rejected before any SENT record is written or any
                // request is sent.
                if (mapped.Items == null || mapped.Items.Count == 0)
                    return FailConfig("PAVO CompleteSale en az bir ürün kalemi ister.");

                // The customer party rides on the mapped sale so AttachCustomerParty can add it to
                // the CompleteSale body and log it.
                mapped.CustomerParty = customerParty;
                // A fingerprint is derived from the mapped sale when none was given, so the
                // duplicate guard always has something to compare.
                if (string.IsNullOrWhiteSpace(mapped.SaleFingerprint))
                    mapped.SaleFingerprint = PavoSaleGuard.FromMapped(mapped);
                // The duplicate check runs after mapping and before anything is stored or sent; a
                // non-null answer is returned to the caller instead of a new sale.
                var dup = PavoSaleGuard.EvaluateBeforeSend(this, mapped.FiscalRequestId, mapped.OrderNo, mapped.SaleFingerprint, mapped.Total);
                if (dup != null) return dup;

                // This path always sends the whole sale in a single CompleteSale call.
                return ExecuteCompleteSale(mapped, ini);
            }
            finally
            {
                _fiscalBusy = false;
                _lastFiscalEndUtc = DateTime.UtcNow;
            }
        }

        public PavoOperationResult CancelCurrentSale()
        {
            _fiscalBusy = true;
            try
            {
                // Works on the one stored transaction record, whichever sale it belongs to.
                var rec = PavoRestTransactionStore.Load();
                // Cancelling needs a stored sale number or order number; CancelSale prefers the
                // sale number.
                if (rec == null || (string.IsNullOrWhiteSpace(rec.SaleNumber) && string.IsNullOrWhiteSpace(rec.OrderNo)))
                    return FailConfig("İptal edilecek PAVO satışı yok.");
                // CancelSale does not set the busy flag itself; here it runs under the flag set
                // above.
                return CancelSale(rec.SaleNumber, rec.OrderNo);
            }
            finally
            {
                _fiscalBusy = false;
                _lastFiscalEndUtc = DateTime.UtcNow;
            }
        }

        public PavoOperationResult ReverseLastPayment()
        {
            _fiscalBusy = true;
            try
            {
            // Settings are checked before the stored record, so a configuration error is reported
            // even when there is nothing to reverse.
            var ini = PavoRestIniSettings.Load();
            string err = PavoRestIniSettings.ValidateHandle(ini);
            if (!string.IsNullOrEmpty(err)) return FailConfig(err);

            var rec = PavoRestTransactionStore.Load();
            // Only the stored SaleNumber identifies the payment; an order number alone is not
            // enough for a reversal.
            if (rec == null || string.IsNullOrWhiteSpace(rec.SaleNumber))
                return FailConfig("Terslenecek PAVO ödemesi / SaleNumber yok.");

            // CardReadTimeout 60 and AllowDismissCardRead are fixed values, and the response is
            // requested before printing.
            var reversalData = new Dictionary<string, object>
            {
                ["RefererApp"] = "OKCWebSocket",
                ["RefererAppVersion"] = PavoRestSaleMapper.RefererAppVersion,
                ["SaleNumber"] = rec.SaleNumber,
                ["AllowDismissCardRead"] = true,
                ["CardReadTimeout"] = 60,
                ["SendResponseBeforePrint"] = true
            };
            var body = new Dictionary<string, object>
            {
                ["ReversalData"] = reversalData,
                ["TransactionHandle"] = CreateHandle(ini)
            };

            PavoRestLogger.Write("ReverseLastPayment request");
            var result = Post("/ReverseLastPayment", PavoRestJson.Serialize(body), "ReverseLastPayment");
            // ApplySaleFields copies sale numbers and amounts into the result and applies its
            // receipt and decline rules to Success; no transaction phase is stored for a reversal.
            ApplySaleFields(result);
            return result;
            }
            finally
            {
                _fiscalBusy = false;
                _lastFiscalEndUtc = DateTime.UtcNow;
            }
        }

        public PavoOperationResult CreateReport(string reportType)
        {
            _fiscalBusy = true;
            try
            {
            // The report type is passed to the device unchanged; nothing here checks it.
            var ini = PavoRestIniSettings.Load();
            string err = PavoRestIniSettings.ValidateHandle(ini);
            if (!string.IsNullOrEmpty(err)) return FailConfig(err);
            PavoRestLogger.Write("CreateReport " + reportType);
            var body = new Dictionary<string, object>
            {
                ["ReportType"] = reportType,
                ["TransactionHandle"] = CreateHandle(ini)
            };
            // Plain Post: the reply is not run through the sale field rules and nothing is written
            // to the transaction store.
            return Post("/CreateReport", PavoRestJson.Serialize(body), "CreateReport");
            }
            finally
            {
                _fiscalBusy = false;
                _lastFiscalEndUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// QueryReport; rapor slip olarak yazdırılır (PrintReport).
        /// </summary>
        public PavoOperationResult QueryReport(string reportType)
        {
            _fiscalBusy = true;
            try
            {
            var ini = PavoRestIniSettings.Load();
            string err = PavoRestIniSettings.ValidateHandle(ini);
            if (!string.IsNullOrEmpty(err)) return FailConfig(err);
            PavoRestLogger.Write("QueryReport " + reportType);
            // No report image is prepared; the device is asked to print the report on 58mm width.
            var reportData = new Dictionary<string, object>
            {
                ["ReportType"] = reportType,
                ["PrepareImage"] = false,
                ["ReceiptWidth"] = "58mm",
                ["PrintReport"] = true
            };
            var body = new Dictionary<string, object>
            {
                ["ReportData"] = reportData,
                ["TransactionHandle"] = CreateHandle(ini)
            };
            return Post("/QueryReport", PavoRestJson.Serialize(body), "QueryReport");
            }
            finally
            {
                _fiscalBusy = false;
                _lastFiscalEndUtc = DateTime.UtcNow;
            }
        }

        public PavoOperationResult PerformEod()
        {
            _fiscalBusy = true;
            try
            {
            var ini = PavoRestIniSettings.Load();
            string err = PavoRestIniSettings.ValidateHandle(ini);
            if (!string.IsNullOrEmpty(err)) return FailConfig(err);
            PavoRestLogger.Write("PerformEOD request");
            // End of day is sent with an empty AdditionalInfo object, and the reply is returned as
            // Evaluate judged it.
            var body = new Dictionary<string, object>
            {
                ["PerformEOD"] = new Dictionary<string, object>
                {
                    ["AdditionalInfo"] = new Dictionary<string, object>()
                },
                ["TransactionHandle"] = CreateHandle(ini)
            };
            return Post("/PerformEOD", PavoRestJson.Serialize(body), "PerformEOD");
            }
            finally
            {
                _fiscalBusy = false;
                _lastFiscalEndUtc = DateTime.UtcNow;
            }
        }

        /// <summary>Batch EOD. EodResult[] içindeki mediator sonuçları değerlendirilir.</summary>
        public PavoOperationResult PerformBatchEod()
        {
            _fiscalBusy = true;
            try
            {
            var ini = PavoRestIniSettings.Load();
            string err = PavoRestIniSettings.ValidateHandle(ini);
            if (!string.IsNullOrEmpty(err)) return FailConfig(err);
            PavoRestLogger.Write("PerformBatchEod request");
            // Batch end of day wraps its empty AdditionalInfo in a Sale object rather than a
            // PerformEOD object.
            var body = new Dictionary<string, object>
            {
                ["Sale"] = new Dictionary<string, object>
                {
                    ["AdditionalInfo"] = new Dictionary<string, object>()
                },
                ["TransactionHandle"] = CreateHandle(ini)
            };
            var result = Post("/PerformBatchEod", PavoRestJson.Serialize(body), "PerformBatchEod");
            // The per-mediator results can turn an HTTP success into a failure, and Message is
            // always replaced when the reply carries an EodResult list.
            EvaluateBatchEod(result);
            return result;
            }
            finally
            {
                _fiscalBusy = false;
                _lastFiscalEndUtc = DateTime.UtcNow;
            }
        }

        public PavoOperationResult PrintOut(string saleNumber, string orderNo)
        {
            _fiscalBusy = true;
            try
            {
            var ini = PavoRestIniSettings.Load();
            string err = PavoRestIniSettings.ValidateHandle(ini);
            if (!string.IsNullOrEmpty(err)) return FailConfig(err);
            // Sale number and order number are each added only when non-blank; with both blank an
            // empty Print object is sent.
            var printInfo = new Dictionary<string, object>();
            if (!string.IsNullOrWhiteSpace(saleNumber)) printInfo["SaleNumber"] = saleNumber;
            if (!string.IsNullOrWhiteSpace(orderNo)) printInfo["OrderNo"] = orderNo;
            var body = new Dictionary<string, object>
            {
                ["Print"] = printInfo,
                ["TransactionHandle"] = CreateHandle(ini)
            };
            PavoRestLogger.Write("PrintOut request");
            // A reprint goes through plain Post and does not update the stored transaction.
            return Post("/PrintOut", PavoRestJson.Serialize(body), "PrintOut");
            }
            finally
            {
                _fiscalBusy = false;
                _lastFiscalEndUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Mali işlem sonucu GetSaleResult / LastProcessedSale / CheckPendingSale ile kesinleştirilir; tekrar gönderim yok.
        /// </summary>
        public PavoOperationResult Recover(string orderNo, string saleNumber)
        {
            _fiscalBusy = true;
            try
            {
            PavoRestLogger.Write("Recovery GetSaleResult orderNo=" + orderNo);
            // GetSaleResult prefers the sale number and falls back to the order number cut to 32
            // characters.
            var saleResult = GetSaleResult(orderNo, saleNumber);
            // Recovery order: GetSaleResult by reference first, then the device's last processed
            // sale, used only when it matches this order or sale number, then CheckPendingSale
            // when a sale number is known.
            if (saleResult.Definitive) return saleResult;
            PavoRestLogger.Write("Recovery LastProcessedSale");
            var lastProcessed = LastProcessedSale();
            // LastProcessedSale may return some other sale, so its answer is used only when the
            // OrderNo or SaleNumber matches.
            if (lastProcessed.Definitive && MatchesRef(lastProcessed, orderNo, saleNumber)) return lastProcessed;
            // CheckPendingSale needs a sale number, so with only an order number recovery ends
            // after the first two lookups.
            if (!string.IsNullOrWhiteSpace(saleNumber))
            {
                PavoRestLogger.Write("Recovery CheckPendingSale");
                var pendingCheck = CheckPendingSale(saleNumber);
                if (pendingCheck.Definitive) return pendingCheck;
            }
            // When no lookup is conclusive, the first answer is reused as the result and marked
            // UNKNOWN with recovery required; nothing is sent again.
            var lastResort = saleResult;
            lastResort.Success = false;
            lastResort.Definitive = false;
            lastResort.RecoveryRequired = true;
            lastResort.Phase = "UNKNOWN";
            lastResort.Message = "Mali işlem sonucu kesinleştirilemedi. Otomatik tekrar gönderilmedi.";
            // Storing UNKNOWN keeps the record in the store so later checks can see that this sale
            // was left unresolved.
            SaveTxnPhase(orderNo, saleNumber, "UNKNOWN", lastResort);
            return lastResort;
            }
            finally
            {
                _fiscalBusy = false;
                _lastFiscalEndUtc = DateTime.UtcNow;
            }
        }

        private PavoOperationResult ExecuteCompleteSale(PavoMappedSale mapped, PavoRestIniSettings cfg)
        {
            // MainDocumentType defaults to 1 and is sent as a number when it parses as an integer,
            // otherwise as the raw string.
            object mdt = 1;
            // Example: a blank setting sends the number 1, a setting of 2 sends the number 2, and
            // a non-numeric value is sent as text.
            string mdtRaw = (cfg.MainDocumentType ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(mdtRaw))
            {
                int mdtInt;
                if (int.TryParse(mdtRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out mdtInt)) mdt = mdtInt;
                else mdt = mdtRaw;
            }

            var items = new List<object>();
            foreach (var it in mapped.Items)
                items.Add(PavoRestSaleMapper.MapSaleItem(it));

            // Kart ödemesi varsa işyeri nüshası da yazdırılır
            bool hasCardPayment = false;
            if (mapped.Payments != null)
            {
                foreach (var p in mapped.Payments)
                {
                    if (p != null && p.IsCard) { hasCardPayment = true; break; }
                }
            }

            // GrossPrice and TotalPrice both carry the mapped total, with currency fixed to TRY at
            // rate 1; every card read slot is allowed, and the merchant copy prints only when
            // hasCardPayment is true.
            var sale = new Dictionary<string, object>
            {
                ["RefererApp"] = "OKCWebSocket",
                ["RefererAppVersion"] = PavoRestSaleMapper.RefererAppVersion,
                ["MainDocumentType"] = mdt,
                ["GrossPrice"] = mapped.Total,
                ["TotalPrice"] = mapped.Total,
                ["CurrencyCode"] = "TRY",
                ["ExchangeRate"] = 1.0m,
                ["AddedSaleItems"] = items,
                ["PaymentInformations"] = BuildPaymentInfos(mapped.Payments),
                ["AllowedPaymentMediators"] = BuildAllowedPaymentMediators(mapped.Payments),
                ["SendResponseBeforePrint"] = true,
                ["TryAgainOnPaymentFailure"] = false,
                ["AllowDismissCardRead"] = true,
                ["CardReadTimeout"] = 60,
                ["CancelPaymentLater"] = false,
                ["SkipAmountCash"] = true,
                ["ShowCreditCardMenu"] = false,
                ["SelectedSlots"] = new object[] { "rf", "icc", "magneticStripe", "qr", "manual" },
                ["ReceiptInformation"] = new Dictionary<string, object>
                {
                    ["ReceiptImageEnabled"] = false,
                    ["ReceiptWidth"] = "58mm",
                    ["PrintCustomerReceipt"] = true,
                    ["PrintCustomerReceiptCopy"] = false,
                    ["PrintMerchantReceipt"] = hasCardPayment,
                    ["EnableExchangeRateField"] = false
                }
            };

            string ordNo = (mapped.OrderNo ?? "");
            // OrderNo is cut to 32 characters; example: a 40-character order number keeps its
            // first 32.
            if (ordNo.Length > 32) ordNo = ordNo.Substring(0, 32);
            // A blank order number leaves OrderNo out of the body entirely.
            if (ordNo.Length > 0) sale["OrderNo"] = ordNo;

            // Called after OrderNo is set; it logs the call and, when a party exists, adds
            // CustomerParty to the sale.
            AttachCustomerParty(sale, mapped, "CompleteSale");

            var body = new Dictionary<string, object>
            {
                ["TransactionHandle"] = CreateHandle(cfg),
                ["Sale"] = sale
            };

            // The SENT record is written before the request, so a crash or timeout during the call
            // leaves a trace that recovery and the duplicate guard can act on.
            PavoRestTransactionStore.Save(NewTxn(mapped, "SENT", "CompleteSale"));
            // The log shows each payment as mediator:amount, or yok when there are none.
            PavoRestLogger.Write("CompleteSale request total=" + mapped.Total.ToString("0.00", CultureInfo.InvariantCulture) + " pay=" + DescribePayments(mapped.Payments));
            // The sale number is passed as null because none is known before this call; recovery
            // after a transport failure uses the order number or a sale number read from a partial
            // reply.
            var result = PostFiscal("/CompleteSale", PavoRestJson.Serialize(body), "CompleteSale", mapped.OrderNo, null);
            // Runs only on success without a receipt number and only looks the result up; it never
            // sends another sale.
            TryFillReceiptAfterCompleteSale(result, mapped.OrderNo);
            return result;
        }

        /// <summary>
        /// POS akışı hazır CompleteSale JSON + orderNo ile tek çağrı.
        /// </summary>
        public PavoOperationResult CompletePreparedSale(string completeJson, string orderNo, string fingerprint, decimal total, string odemeTipi, bool checkCardApproval)
        {
            _fiscalBusy = true;
            try
            {
            // Only the fields read by the duplicate guard and NewTxn are filled; the order number
            // is also used as the fiscal request id.
            var probe = new PavoMappedSale
            {
                OrderNo = orderNo,
                FiscalRequestId = orderNo,
                SaleFingerprint = fingerprint,
                Total = total,
                OdemeTipi = odemeTipi
            };
            // The duplicate check runs before settings are validated, so a repeat is reported even
            // when the configuration is broken.
            var dup = PavoSaleGuard.EvaluateBeforeSend(this, probe.FiscalRequestId, probe.OrderNo, probe.SaleFingerprint, probe.Total);
            if (dup != null) return dup;

            var ini = PavoRestIniSettings.Load();
            string err = PavoRestIniSettings.ValidateHandle(ini);
            if (!string.IsNullOrEmpty(err)) return FailConfig(err);

            // As in ExecuteCompleteSale, the SENT record is stored before the request so an
            // interrupted call leaves a trace.
            PavoRestTransactionStore.Save(NewTxn(probe, "SENT", "CompleteSale"));
            // The prepared JSON gets a fresh sequence number; SerialNumber, Fingerprint and
            // TransactionDate are added only when missing, so values already in the JSON are kept.
            string json = AssignSequence(completeJson, ini);
            PavoRestLogger.Write("CompleteSale prepared request total=" + total.ToString("0.00", CultureInfo.InvariantCulture) + " orderNo=" + orderNo);
            // The prepared JSON is posted with only its handle rewritten; PostFiscal applies the
            // same receipt, phase and recovery handling as for a mapped sale.
            var result = PostFiscal("/CompleteSale", json, "CompleteSale", orderNo, null);
            TryFillReceiptAfterCompleteSale(result, orderNo);
            // With card approval checking on, a success that lists added payments fails when none
            // of them is an approved card payment.
            if (checkCardApproval && result != null && result.Success && !result.HasError && HasAddedPayments(result))
            {
                decimal approved;
                // Example: AddedPayments holding a cash entry and a card entry with StatusId 3
                // yields no approved card money, so the sale is reported as FAILED even though the
                // device answered successfully.
                if (!TryGetApprovedCardAmount(result, out approved))
                {
                    result.Success = false;
                    result.HasError = true;
                    result.Phase = "FAILED";
                    if (string.IsNullOrWhiteSpace(result.Message)) result.Message = "Kart ödemesi onaylanmadı.";
                    // The FAILED phase overwrites whatever PostFiscal stored for this order.
                    SaveTxnPhase(orderNo, result.SaleNumber, "FAILED", result);
                }
            }
            return result;
            }
            finally
            {
                _fiscalBusy = false;
                _lastFiscalEndUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// CompleteSale ReceiptNo olmadan dönerse fiş numarası GetSaleResult / LastProcessedSale ile tamamlanır.
        /// </summary>
        private void TryFillReceiptAfterCompleteSale(PavoOperationResult result, string orderNo)
        {
            // Nothing is done for failed results or when a receipt number is already present.
            if (result == null || !result.Success || result.HasError) return;
            if (!string.IsNullOrWhiteSpace(result.ReceiptNo)) return;
            try
            {
                // The lookup uses the sale number the device returned, and the order number as
                // well, so the receipt number can be filled in.
                var recovered = GetSaleResult(orderNo, result.SaleNumber);
                // A lookup counts only when it succeeded and carries a receipt number; its
                // numbers, bodies and amounts are then copied over the original result.
                if (recovered != null && recovered.Success && !recovered.HasError && !string.IsNullOrWhiteSpace(recovered.ReceiptNo))
                {
                    result.ReceiptNo = recovered.ReceiptNo;
                    if (!string.IsNullOrWhiteSpace(recovered.SaleNumber)) result.SaleNumber = recovered.SaleNumber;
                    if (!string.IsNullOrWhiteSpace(recovered.RawBody)) result.RawBody = recovered.RawBody;
                    if (!string.IsNullOrWhiteSpace(recovered.RedactedBody)) result.RedactedBody = recovered.RedactedBody;
                    // A missing paid amount in the lookup keeps the original value, while
                    // RemainingAmount and IsSuspendedSale are copied as they are, null included.
                    result.PaidAmount = recovered.PaidAmount ?? result.PaidAmount;
                    result.RemainingAmount = recovered.RemainingAmount;
                    result.IsSuspendedSale = recovered.IsSuspendedSale;
                    result.Phase = "SUCCESS";
                    result.Success = true;
                    return;
                }
                // LastProcessedSale is used only when no sale number came back, and only when it
                // matches this order number.
                if (string.IsNullOrWhiteSpace(result.SaleNumber))
                {
                    var last = LastProcessedSale();
                    if (last != null && last.Success && !last.HasError && !string.IsNullOrWhiteSpace(last.ReceiptNo)
                        && MatchesRef(last, orderNo, null))
                    {
                        // Only the receipt number, sale number and raw body are taken from this
                        // source; the amounts stay as CompleteSale returned them.
                        result.ReceiptNo = last.ReceiptNo;
                        if (!string.IsNullOrWhiteSpace(last.SaleNumber)) result.SaleNumber = last.SaleNumber;
                        if (!string.IsNullOrWhiteSpace(last.RawBody)) result.RawBody = last.RawBody;
                        result.Phase = "SUCCESS";
                        result.Success = true;
                    }
                }
            }
            catch
            {
                // Orijinal CompleteSale sonucu korunur
            }
        }

        private static bool HasAddedPayments(PavoOperationResult result)
        {
            if (result == null) return false;
            // The raw body is preferred; the redacted body is used only when no raw body exists,
            // as for results where no HTTP response arrived.
            var root = PavoRestJson.ParseObject(!string.IsNullOrWhiteSpace(result.RawBody) ? result.RawBody : result.RedactedBody);
            var list = PavoRestJson.AsList(PavoRestJson.Get(root, "Data", "AddedPayments"));
            // True only when Data.AddedPayments is a list with at least one element;
            // CompletePreparedSale uses it to decide whether card approval can be judged.
            return list != null && list.Count > 0;
        }

        private static bool TryGetApprovedCardAmount(PavoOperationResult result, out decimal amount)
        {
            // Example: entries of 100 with StatusId 2, 50 with a CashPayment member and 20 with
            // StatusId 3 give amount 100 and true; a list holding only cash entries gives 0 and
            // false.
            amount = 0m;
            if (result == null) return false;
            var root = PavoRestJson.ParseObject(!string.IsNullOrWhiteSpace(result.RawBody) ? result.RawBody : result.RedactedBody);
            var list = PavoRestJson.AsList(PavoRestJson.Get(root, "Data", "AddedPayments"));
            if (list == null) return false;
            bool any = false;
            foreach (var it in list)
            {
                var ap = PavoRestJson.AsDictionary(it);
                if (ap == null) continue;
                // Cash entries are skipped; only StatusId 2 entries with a positive amount count
                // as approved card money.
                if (PavoRestJson.Get(ap, "CashPayment") != null) continue;
                int sid = PavoRestJson.GetInt(ap, "StatusId") ?? 0;
                if (sid != 2) continue;
                var pa = PavoRestJson.GetDecimal(ap, "PaymentAmount");
                if (pa == null || pa.Value <= 0m) continue;
                amount += pa.Value;
                any = true;
            }
            return any;
        }

        private PavoOperationResult ExecutePartial(PavoMappedSale mapped, PavoRestIniSettings cfg)
        {
            // A split sale needs tax group codes on every item and an explicit MainDocumentType;
            // with no default, the device value has to be configured.
            if (!mapped.ItemsHaveTaxGroups)
                return FailConfig("Parçalı satış için PAVO KDV TaxGroupCode eşlemesi gerekli. [PAVO] TAXGROUP_* alanlarını cihaz vergi grubuna göre doldurun.");
            // Example: a MAINDOCUMENTTYPE of 1 is sent as the number 1, and a non-numeric value is
            // sent as text.
            string mtRaw = (cfg.MainDocumentType ?? "").Trim();
            if (string.IsNullOrWhiteSpace(mtRaw))
                return FailConfig("Parçalı satış (StartSaleWithItems) için [PAVO] MAINDOCUMENTTYPE gerekli. Dokümanda kaynak tutarsızlığı var; cihaz değerini ayardan girin.");
            object mainDocTypeStart;
            int mdtStart;
            if (int.TryParse(mtRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out mdtStart)) mainDocTypeStart = mdtStart;
            else mainDocTypeStart = mtRaw;

            var items = new List<object>();
            foreach (var it in mapped.Items)
                items.Add(PavoRestSaleMapper.MapSaleItem(it));

            // BaseSale supplies the referer, currency, rate and print-timing fields; document
            // type, order number, amounts and items are set on the following lines.
            var sale = BaseSale(mapped.Total);
            sale["MainDocumentType"] = mainDocTypeStart;
            sale["OrderNo"] = mapped.OrderNo;
            sale["GrossPrice"] = mapped.Total;
            sale["TotalPrice"] = mapped.Total;
            sale["AddedSaleItems"] = items;
            AttachCustomerParty(sale, mapped, "StartSaleWithItems");

            var body = new Dictionary<string, object>
            {
                ["Sale"] = sale,
                ["TransactionHandle"] = CreateHandle(cfg)
            };

            // The SENT record is written with StartSaleWithItems as its endpoint before the
            // request goes out.
            PavoRestTransactionStore.Save(NewTxn(mapped, "SENT", "StartSaleWithItems"));
            PavoRestLogger.Write("StartSaleWithItems request orderNo=" + mapped.OrderNo);
            var start = PostFiscal("/StartSaleWithItems", PavoRestJson.Serialize(body), "StartSaleWithItems", mapped.OrderNo, null);
            // A failed start ends this path; PostFiscal has already stored the phase or run
            // recovery.
            if (!start.Success) return start;
            // Without a SaleNumber the payments cannot be tied to the started sale, so no further
            // fiscal request is sent and recovery is flagged.
            if (string.IsNullOrWhiteSpace(start.SaleNumber))
            {
                start.Success = false;
                start.Message = "StartSaleWithItems SaleNumber dönmedi. Yeni mali istek gönderilmedi.";
                start.RecoveryRequired = true;
                return start;
            }

            string saleNumber = start.SaleNumber;
            // Every payment step passes the sale total as the gross; remaining is never reduced.
            decimal remaining = mapped.Total;
            // Example: with three payments the first two go through AddPayment and the third
            // through AddPaymentAndFinalize; with one payment only AddPaymentAndFinalize is sent;
            // with none the loop is skipped and FinalizeSale closes the sale.
            for (int i = 0; i < mapped.Payments.Count; i++)
            {
                bool last = i == mapped.Payments.Count - 1;
                var pay = mapped.Payments[i];
                // The last payment is sent together with the finalize call, so FinalizeSale at the
                // end is reached only when the payment list is empty.
                if (last)
                    return AddPaymentAndFinalize(cfg, saleNumber, mapped.OrderNo, remaining, pay);
                var step = AddPayment(cfg, saleNumber, mapped.OrderNo, remaining, pay, false);
                // A failed intermediate payment stops the loop and returns that step's result;
                // later payments are not attempted and no finalize request is sent.
                if (!step.Success) return step;
            }
            return FinalizeSale(cfg, saleNumber, mapped.OrderNo);
        }

        private PavoOperationResult AddPayment(PavoRestIniSettings cfg, string saleNumber, string orderNo, decimal gross, PavoMappedPayment pay, bool finalize)
        {
            var sale = BaseSale(gross);
            // The finalize argument becomes FinalizeAndReturnSale; ExecutePartial passes false,
            // leaving the sale open for the next payment.
            sale["FinalizeAndReturnSale"] = finalize;
            sale["SaleNumber"] = saleNumber;
            sale["GrossPrice"] = gross;
            sale["ManuelPaymentSelection"] = false;
            sale["SkipAmountCash"] = true;
            sale["PaymentInformations"] = BuildPaymentInfos(new List<PavoMappedPayment> { pay });
            // Card read slots and the card read timeout are added only for card payments.
            if (pay.IsCard)
            {
                sale["SelectedSlots"] = new object[] { "rf", "icc", "magneticStripe", "qr", "manual" };
                sale["CardReadTimeout"] = 60;
            }

            var body = new Dictionary<string, object>
            {
                ["Sale"] = sale,
                ["TransactionHandle"] = CreateHandle(cfg)
            };

            // The phase is stored before sending so an interrupted payment can still be recovered
            // by sale number.
            SaveTxnPhase(orderNo, saleNumber, "PAYMENT", null);
            PavoRestLogger.Write("AddPayment request saleNumber=" + saleNumber);
            return PostFiscal("/AddPayment", PavoRestJson.Serialize(body), "AddPayment", orderNo, saleNumber);
        }

        private PavoOperationResult AddPaymentAndFinalize(PavoRestIniSettings cfg, string saleNumber, string orderNo, decimal gross, PavoMappedPayment pay)
        {
            // Unlike AddPayment, no FinalizeAndReturnSale or ManuelPaymentSelection fields are
            // sent in this body.
            var sale = BaseSale(gross);
            sale["SaleNumber"] = saleNumber;
            sale["GrossPrice"] = gross;
            sale["SkipAmountCash"] = true;
            sale["PaymentInformations"] = BuildPaymentInfos(new List<PavoMappedPayment> { pay });
            if (pay.IsCard)
            {
                sale["SelectedSlots"] = new object[] { "rf", "icc", "magneticStripe", "qr", "manual" };
                sale["CardReadTimeout"] = 60;
            }

            var body = new Dictionary<string, object>
            {
                ["Sale"] = sale,
                ["TransactionHandle"] = CreateHandle(cfg)
            };

            // FINALIZING is stored before the request so an interruption is recorded as happening
            // during the closing step.
            SaveTxnPhase(orderNo, saleNumber, "FINALIZING", null);
            PavoRestLogger.Write("AddPaymentAndFinalizeSale request saleNumber=" + saleNumber);
            return PostFiscal("/AddPaymentAndFinalizeSale", PavoRestJson.Serialize(body), "AddPaymentAndFinalizeSale", orderNo, saleNumber);
        }

        private PavoOperationResult FinalizeSale(PavoRestIniSettings cfg, string saleNumber, string orderNo)
        {
            // Finalizing sends only the sale number and referer fields; no payment or amount is
            // included.
            var sale = new Dictionary<string, object>
            {
                ["RefererApp"] = "OKCWebSocket",
                ["RefererAppVersion"] = PavoRestSaleMapper.RefererAppVersion,
                ["SaleNumber"] = saleNumber,
                ["SendResponseBeforePrint"] = false
            };
            var body = new Dictionary<string, object>
            {
                ["Sale"] = sale,
                ["TransactionHandle"] = CreateHandle(cfg)
            };
            SaveTxnPhase(orderNo, saleNumber, "FINALIZING", null);
            PavoRestLogger.Write("FinalizeSale request saleNumber=" + saleNumber);
            return PostFiscal("/FinalizeSale", PavoRestJson.Serialize(body), "FinalizeSale", orderNo, saleNumber);
        }

        public PavoOperationResult CancelSale(string saleNumber, string orderNo)
        {
            var ini = PavoRestIniSettings.Load();
            string err = PavoRestIniSettings.ValidateHandle(ini);
            if (!string.IsNullOrEmpty(err)) return FailConfig(err);

            // The cancel is sent as a void with a fixed reason text and the response requested
            // before printing.
            var sale = new Dictionary<string, object>
            {
                ["RefererApp"] = "OKCWebSocket",
                ["RefererAppVersion"] = PavoRestSaleMapper.RefererAppVersion,
                ["CancelReason"] = "Satıştan Vazgeçildi.",
                ["IsVoid"] = true,
                ["SendResponseBeforePrint"] = true
            };
            // The sale number is preferred; the order number is used, cut to 32 characters, only
            // when no sale number is given.
            if (!string.IsNullOrWhiteSpace(saleNumber)) sale["SaleNumber"] = saleNumber.Trim();
            else if (!string.IsNullOrWhiteSpace(orderNo))
            {
                string ord = orderNo.Trim();
                if (ord.Length > 32) ord = ord.Substring(0, 32);
                sale["OrderNo"] = ord;
            }

            var body = new Dictionary<string, object>
            {
                ["Sale"] = sale,
                ["TransactionHandle"] = CreateHandle(ini)
            };

            PavoRestLogger.Write("CancelSale request");
            var result = Post("/CancelSale", PavoRestJson.Serialize(body), "CancelSale");
            // Success and message are captured before ApplySaleFields, because that method marks
            // replies without a receipt number as failed; they are restored afterwards so a
            // confirmed void is reported and stored as cancelled.
            bool cancelOk = result.Success && !result.HasError;
            string cancelMsg = result.Message;
            ApplySaleFields(result);
            if (cancelOk)
            {
                result.Success = true;
                result.HasError = false;
                result.Message = cancelMsg;
                result.Phase = "CANCELLED";
                // The original arguments are stored, and the reply's own sale and order numbers
                // override them when present.
                SaveTxnPhase(orderNo, saleNumber, "CANCELLED", result);
            }
            return result;
        }

        /// <summary>Tamamlanmış satış iptali — InvoiceNo zorunlu.</summary>
        public PavoOperationResult CancelCompletedSaleByInvoiceNo(string invoiceNo)
        {
            var ini = PavoRestIniSettings.Load();
            string err = PavoRestIniSettings.ValidateHandle(ini);
            if (!string.IsNullOrEmpty(err)) return FailConfig(err);
            // The invoice number check runs after settings validation, and a blank one stops
            // before any request is sent.
            if (string.IsNullOrWhiteSpace(invoiceNo))
                return new PavoOperationResult { Success = false, Message = "Fatura Numarası (InvoiceNo) girilmedi. CancelSale gönderilmedi." };

            // Voids by invoice number rather than by sale or order number; every flag in this body
            // is a fixed value.
            var sale = new Dictionary<string, object>
            {
                ["IntegrationSaleType"] = 0,
                ["RefererApp"] = "OKCWebSocket",
                ["RefererAppVersion"] = PavoRestSaleMapper.RefererAppVersion,
                ["InvoiceNo"] = invoiceNo.Trim(),
                ["CancelReason"] = "Satıştan Vazgeçildi.",
                ["IsVoid"] = true,
                ["SkipPaymentSummary"] = false,
                ["EnableRefundMediatorsOnVoidFailure"] = true,
                ["SendResponseBeforePrint"] = false
            };
            var body = new Dictionary<string, object>
            {
                ["Sale"] = sale,
                ["TransactionHandle"] = CreateHandle(ini)
            };
            PavoRestLogger.Write("CancelSale request InvoiceNo");
            var result = Post("/CancelSale", PavoRestJson.Serialize(body), "CancelSale");
            // Only Phase is set on success; no sale fields are parsed and the stored transaction
            // is not updated.
            if (result != null && result.Success && !result.HasError) result.Phase = "CANCELLED";
            return result;
        }

        public PavoOperationResult AbandonSuspendedSale(string orderNo, string saleNumber)
        {
            // Like CancelSale and the lookup methods, this call does not set the busy flag itself.
            var ini = PavoRestIniSettings.Load();
            string err = PavoRestIniSettings.ValidateHandle(ini);
            if (!string.IsNullOrEmpty(err)) return FailConfig(err);

            // Abandoning runs in silent mode with both customer and merchant receipts requested.
            var sale = new Dictionary<string, object>
            {
                ["RefererApp"] = "OKCWebSocket",
                ["RefererAppVersion"] = PavoRestSaleMapper.RefererAppVersion,
                ["IsSilentMode"] = true,
                ["ReceiptInformation"] = new Dictionary<string, object>
                {
                    ["ReceiptImageEnabled"] = false,
                    ["ReceiptWidth"] = "58mm",
                    ["PrintCustomerReceipt"] = true,
                    ["PrintCustomerReceiptCopy"] = false,
                    ["PrintMerchantReceipt"] = true
                }
            };
            // Same reference rule as CancelSale: the trimmed sale number first, otherwise the
            // order number cut to 32 characters.
            if (!string.IsNullOrWhiteSpace(saleNumber)) sale["SaleNumber"] = saleNumber.Trim();
            else if (!string.IsNullOrWhiteSpace(orderNo))
            {
                string ord = orderNo.Trim();
                if (ord.Length > 32) ord = ord.Substring(0, 32);
                sale["OrderNo"] = ord;
            }

            var body = new Dictionary<string, object>
            {
                ["Sale"] = sale,
                ["TransactionHandle"] = CreateHandle(ini)
            };

            PavoRestLogger.Write("AbandonSuspendedSale request");
            var result = Post("/AbandonSuspendedSale", PavoRestJson.Serialize(body), "AbandonSuspendedSale");
            // Success and message are captured before ApplySaleFields and restored afterwards, as
            // in CancelSale, so a confirmed abandon is stored as CANCELLED.
            bool abandonOk = result.Success && !result.HasError;
            string abandonMsg = result.Message;
            ApplySaleFields(result);
            if (abandonOk)
            {
                result.Success = true;
                result.HasError = false;
                result.Message = abandonMsg;
                result.Phase = "CANCELLED";
                SaveTxnPhase(orderNo, saleNumber, "CANCELLED", result);
            }
            return result;
        }

        public PavoOperationResult GetSaleResult(string orderNo, string saleNumber)
        {
            // Lookups do not set the busy flag; when called from Recover they run under the flag
            // Recover set.
            var ini = PavoRestIniSettings.Load();
            string err = PavoRestIniSettings.ValidateHandle(ini);
            if (!string.IsNullOrEmpty(err)) return FailConfig(err);

            // Receipt JSON is requested and image and text are turned off, both at the sale level
            // and inside ReceiptInformation.
            var sale = new Dictionary<string, object>
            {
                ["ReceiptImageEnabled"] = false,
                ["ReceiptJsonEnabled"] = true,
                ["ReceiptTextEnabled"] = false,
                ["ReceiptInformation"] = new Dictionary<string, object>
                {
                    ["ReceiptImageEnabled"] = false,
                    ["ReceiptWidth"] = "58mm",
                    ["PrintCustomerReceipt"] = true,
                    ["PrintCustomerReceiptCopy"] = false,
                    ["PrintMerchantReceipt"] = true,
                    ["EnableExchangeRateField"] = false,
                    ["ReceiptJsonEnabled"] = true,
                    ["ReceiptTextEnabled"] = false
                }
            };
            // With both references blank the request carries neither a sale nor an order number.
            if (!string.IsNullOrWhiteSpace(saleNumber)) sale["SaleNumber"] = saleNumber.Trim();
            else if (!string.IsNullOrWhiteSpace(orderNo))
            {
                string ord = orderNo.Trim();
                if (ord.Length > 32) ord = ord.Substring(0, 32);
                sale["OrderNo"] = ord;
            }

            var body = new Dictionary<string, object>
            {
                ["Sale"] = sale,
                ["TransactionHandle"] = CreateHandle(ini)
            };

            var result = Post("/GetSaleResult", PavoRestJson.Serialize(body), "GetSaleResult");
            // ApplySaleFields extracts numbers and can lower Success; MarkDefinitiveFromSale then
            // sets Definitive and the phase that Recover and RefreshKnownSale act on.
            ApplySaleFields(result);
            MarkDefinitiveFromSale(result);
            return result;
        }

        public PavoOperationResult LastProcessedSale()
        {
            var ini = PavoRestIniSettings.Load();
            string err = PavoRestIniSettings.ValidateHandle(ini);
            if (!string.IsNullOrEmpty(err)) return FailConfig(err);
            // No reference is sent, so the device reports whichever sale it processed last;
            // callers check it with MatchesRef.
            var body = BuildHandleOnlyBody(ini);
            var result = Post("/LastProcessedSale", body, "LastProcessedSale");
            ApplySaleFields(result);
            MarkDefinitiveFromSale(result);
            return result;
        }

        public PavoOperationResult CheckPendingSale(string saleNumber)
        {
            var ini = PavoRestIniSettings.Load();
            string err = PavoRestIniSettings.ValidateHandle(ini);
            if (!string.IsNullOrEmpty(err)) return FailConfig(err);
            // The sale number is sent as given, without trimming.
            var body = new Dictionary<string, object>
            {
                ["Sale"] = new Dictionary<string, object> { ["SaleNumber"] = saleNumber },
                ["TransactionHandle"] = CreateHandle(ini)
            };
            var result = Post("/CheckPendingSale", PavoRestJson.Serialize(body), "CheckPendingSale");
            ApplySaleFields(result);
            MarkDefinitiveFromSale(result);
            return result;
        }

        /// <summary>
        /// Wraps Post for calls that change fiscal state: it parses sale fields, answers transport
        /// failures with Recover, stores the resulting phase and marks whether the outcome is
        /// definitive.
        /// </summary>
        private PavoOperationResult PostFiscal(string path, string json, string operation, string orderNo, string saleNumber)
        {
            // ApplySaleFields runs before the transport check so a sale number read from a partial
            // reply can still guide Recover.
            var result = Post(path, json, operation);
            ApplySaleFields(result);
            // Transport failures leave the fiscal outcome unknown, so the sale is looked up
            // through Recover and never re-sent; a resend could produce a second receipt or card
            // charge.
            if (result.ErrorKind == "timeout" || result.ErrorKind == "connection" || result.ErrorKind == "connection_refused" || result.ErrorKind == "tls")
            {
                PavoRestLogger.Write(operation + " transport error; recovery, no auto-retry");
                // A sale number passed in by the caller wins over one read from the reply.
                var recovered = Recover(orderNo, saleNumber ?? result.SaleNumber);
                // The result stays flagged for recovery when the lookup was not definitive, and a
                // flag Recover already set is kept.
                recovered.RecoveryRequired = !recovered.Definitive || recovered.RecoveryRequired;
                return recovered;
            }
            // Example: AddPayment with 50 still due stores PAYMENT, CompleteSale with nothing due
            // stores SUCCESS, and CompleteSale with 10 still due falls to the outer else and
            // stores PAYMENT.
            if (result.Success)
            {
                // Remaining amounts up to half a kuruş count as paid, which absorbs decimal
                // rounding in the device's figures.
                bool stillDue = result.RemainingAmount != null && result.RemainingAmount.Value > 0.005m;
                if (!stillDue || string.Equals(operation, "AddPayment", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(operation, "StartSaleWithItems", StringComparison.OrdinalIgnoreCase))
                {
                    // Only a finishing call with nothing left due is stored as SUCCESS;
                    // StartSaleWithItems is stored as STARTED and AddPayment as PAYMENT, because
                    // the sale is still open after both.
                    if (!stillDue && !string.Equals(operation, "StartSaleWithItems", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(operation, "AddPayment", StringComparison.OrdinalIgnoreCase))
                    {
                        result.Phase = "SUCCESS";
                        // The reply's sale number is stored when present, otherwise the caller's;
                        // for CompleteSale the caller passes null.
                        SaveTxnPhase(orderNo, result.SaleNumber ?? saleNumber, "SUCCESS", result);
                    }
                    else
                    {
                        // Example: a successful StartSaleWithItems stores STARTED whatever remains
                        // due, and a successful AddPayment stores PAYMENT even when nothing is
                        // left.
                        var phase = operation == "StartSaleWithItems" ? "STARTED" : "PAYMENT";
                        SaveTxnPhase(orderNo, result.SaleNumber ?? saleNumber, phase, result);
                    }
                }
                else
                    SaveTxnPhase(orderNo, result.SaleNumber ?? saleNumber, "PAYMENT", result);
            }
            else if (result.HasError)
            {
                // ApplySaleFields sets HasError on declined payments and missing receipts, so
                // those cases are stored as FAILED here; a non-success without HasError stores
                // nothing in this block.
                result.Phase = "FAILED";
                SaveTxnPhase(orderNo, result.SaleNumber ?? saleNumber, "FAILED", result);
            }
            // MarkDefinitiveFromSale can change Phase (for example to PAYMENT when money is still
            // due), so the phase is saved again afterwards to keep the store matching the returned
            // result.
            MarkDefinitiveFromSale(result);
            // Only SUCCESS and PAYMENT are saved again; a FAILED phase set by
            // MarkDefinitiveFromSale stays on the result without a store write here.
            if (result.Phase == "SUCCESS") SaveTxnPhase(orderNo, result.SaleNumber ?? saleNumber, "SUCCESS", result);
            else if (result.Phase == "PAYMENT") SaveTxnPhase(orderNo, result.SaleNumber ?? saleNumber, "PAYMENT", result);
            return result;
        }

        /// <summary>Bilinen SaleNumber veya OrderNo ile tek GetSaleResult sorgusu.</summary>
        public PavoOperationResult RefreshKnownSale(string saleNumber, string orderNo)
        {
            // Both references are trimmed, with null treated as empty.
            string ord = (orderNo ?? "").Trim();
            string sal = (saleNumber ?? "").Trim();
            // Example: a sale number of " 42 " becomes "42" and is used alone; only a blank sale
            // number makes the order number the lookup key.
            var result = string.IsNullOrEmpty(sal) ? GetSaleResult(ord, null) : GetSaleResult(null, sal);
            if (result == null) return null;
            // Only SUCCESS and PAYMENT are written, so a failed or unreachable lookup leaves the
            // stored record unchanged.
            if (result.Phase == "SUCCESS") SaveTxnPhase(ord, result.SaleNumber ?? sal, "SUCCESS", result);
            else if (result.Phase == "PAYMENT") SaveTxnPhase(ord, result.SaleNumber ?? sal, "PAYMENT", result);
            return result;
        }

        private PavoOperationResult Post(string path, string json, string operation)
        {
            // ES95 allows only ONE fiscal/API transaction at a time (sync or async, same device).
            return PostLocked(path, json, operation, false);
        }

        private PavoOperationResult PostLocked(string path, string json, string operation, bool skipLock)
        {
            // Every request waits here with no timeout; a call that hangs also blocks every later
            // request from every instance.
            if (!skipLock) _globalPavoLock.Wait();
            try
            {
                PavoRestClient client;
                string error;
                // A settings or client construction failure returns a config failure without
                // sending anything; the semaphore is still released in finally.
                if (!TryCreateClient(out client, out error))
                    return FailConfig(error);

                // Runs the async client call on the thread pool and blocks for it; the token is
                // never cancelled, so timeouts come only from the client.
                var http = RunSync(ct => client.PostAsync(path, json, ct));
                // An exception from PostAsync propagates out of RunSync, skipping Evaluate, the
                // sync and the logging, and leaves through the finally block.
                var result = Evaluate(http, operation);
                // Every response, failed ones included, syncs the device's sequence number and
                // fingerprint, so the next handle uses the device's numbering.
                SyncFromHttp(http, result);
                PavoRestLogger.Write(operation + " HTTP " + result.HttpStatus.ToString() + " Body=" + result.RedactedBody);
                // The TLS report is logged only when the client filled it in.
                if (!string.IsNullOrWhiteSpace(http.TlsReport))
                    PavoRestLogger.Write("TLS report " + http.TlsReport);
                return result;
            }
            finally
            {
                // Released in finally, so exceptions and early returns do not leave the semaphore
                // held; the lock covers one request, and multi-request flows such as Recover or
                // ExecutePartial take it once per call.
                if (!skipLock) _globalPavoLock.Release();
            }
        }

        /// <summary>
        /// Turns a raw HTTP outcome into a result, checking for a response first, then the HTTP
        /// status, HasError and the OTP hint.
        /// </summary>
        private PavoOperationResult Evaluate(PavoHttpResult http, string operation)
        {
            // HttpStatus, redacted body, error kind, pairing state and TLS report are filled for
            // every outcome; the raw body only once a response has arrived.
            var r = new PavoOperationResult
            {
                HttpStatus = http == null ? 0 : http.HttpStatus,
                RedactedBody = PavoRestJson.Redact(http == null ? "" : (http.Body ?? "")),
                ErrorKind = http == null ? "connection" : http.ErrorKind,
                PairingState = PairingState,
                Mediators = new List<PavoMediatorItem>(),
                TlsReport = http == null ? null : http.TlsReport
            };

            // A null HTTP result keeps ErrorKind connection from the initializer, which PostFiscal
            // treats as a transport failure and answers with recovery.
            if (http == null)
            {
                r.Message = operation + " yanıtı yok.";
                return r;
            }

            // No HTTP response means the request may or may not have reached the device; only a
            // timeout is labelled "timeout" here, which the fiscal path takes as a cue to recover.
            if (!http.HasHttpResponse)
            {
                r.Reachable = false;
                r.Success = false;
                r.Message = string.IsNullOrWhiteSpace(http.Error) ? operation + " cihazına ulaşılamadı." : http.Error;
                // Other transport failures keep whatever ErrorKind the client reported.
                if (http.TimedOut) r.ErrorKind = "timeout";
                return r;
            }

            r.Reachable = true;
            // RawBody is set only here, so results without a response carry no raw body and later
            // parsers fall back to the redacted one.
            r.RawBody = http.Body;

            var data = http.Json;
            // Accepts either casing of HasError; when the field is absent a 2xx reply counts as
            // success and the gap is logged.
            bool? hasError = PavoRestJson.GetBool(data, "HasError") ?? PavoRestJson.GetBool(data, "hasError");
            // Example: a reply with neither HasError field leaves HasErrorFieldPresent false and
            // HasError false.
            r.HasErrorFieldPresent = hasError.HasValue;
            r.HasError = hasError ?? false;
            // The error code is read at the top level first, then inside Data.
            r.ErrorCode = PavoRestJson.GetInt(data, "ErrorCode") ?? PavoRestJson.GetInt(data, "Data", "ErrorCode");
            // error message may live in nested Data
            string errText = FirstNonEmpty(
                PavoRestJson.GetString(data, "ErrorMessage"),
                PavoRestJson.GetString(data, "Message"),
                PavoRestJson.GetString(data, "Error"),
                PavoRestJson.GetString(data, "ExceptionMessage"),
                PavoRestJson.GetString(data, "Data", "ErrorMessage"));

            // The OTP flag is worked out before the status checks, so it is set on failing replies
            // too and ApplyLoginResult can read it whatever Success is.
            r.OtpStepRequired = PavoRestJson.LooksLikeOtpRequired(data, errText);

            // The checks run in this order: HTTP status, then HasError, then the OTP hint; an OTP
            // hint inside a failing HTTP reply therefore keeps the HTTP failure message.
            if (!http.IsHttpSuccess)
            {
                r.Success = false;
                r.Message = operation + " başarısız (HTTP " + http.HttpStatus.ToString(CultureInfo.InvariantCulture) + ")" +
                            (string.IsNullOrWhiteSpace(errText) ? "" : ": " + errText);
                return r;
            }

            if (hasError == true)
            {
                r.Success = false;
                r.Message = FormatError(r.ErrorCode, errText, operation);
                return r;
            }

            // A reply asking for the OTP step is not a success even though HasError is false, so a
            // login is never marked done while that step is pending.
            if (r.OtpStepRequired)
            {
                r.Success = false;
                r.Message = OtpDeviceResponseRequiredMessage;
                return r;
            }

            r.Success = true;
            r.Message = operation + " başarılı";
            // A success without a HasError field is logged on its own line, so replies missing
            // that field can be found in the log.
            if (hasError == null)
                PavoRestLogger.Write(operation + " HTTP " + http.HttpStatus.ToString() + " (HasError alanı yok)");
            return r;
        }

        /// <summary>
        /// Reads sale numbers, receipt number, amounts and payment statuses from a reply into the
        /// result and marks declined, or receipt-less and non-suspended, sales as FAILED.
        /// </summary>
        private static void ApplySaleFields(PavoOperationResult result)
        {
            if (result == null) return;
            // The raw body is preferred and the redacted one is the fallback; with neither, the
            // result is left untouched, Success included.
            string raw = !string.IsNullOrWhiteSpace(result.RawBody) ? result.RawBody : result.RedactedBody;
            if (string.IsNullOrWhiteSpace(raw)) return;
            var root = PavoRestJson.ParseObject(raw);
            // Fields are read under Data when it exists, otherwise from the root object.
            var data = PavoRestJson.AsDictionary(PavoRestJson.Get(root, "Data")) ?? root;
            // These assignments overwrite earlier values and set them to null when the reply lacks
            // the fields.
            result.SaleNumber = FirstNonEmpty(
                PavoRestJson.GetString(data, "SaleNumber"),
                PavoRestJson.GetString(root, "SaleNumber"),
                PavoRestJson.GetString(data, "Sale", "SaleNumber"));
            result.OrderNo = FirstNonEmpty(
                PavoRestJson.GetString(data, "OrderNo"),
                PavoRestJson.GetString(root, "OrderNo"));
            // The receipt number falls back from ReceiptNo to InvoiceNo and then to the first
            // financial document's number.
            result.ReceiptNo = FirstNonEmpty(
                PavoRestJson.GetString(data, "ReceiptNo"),
                PavoRestJson.GetString(data, "InvoiceNo"),
                ReadFirstFinancialInvoiceNo(data));
            result.RemainingAmount = PavoRestJson.GetDecimal(data, "RemainingPaymentAmount");
            result.IsSuspendedSale = PavoRestJson.GetBool(data, "IsSuspendedSale");
            // PaidAmount sums the approved added payments and is null when nothing countable
            // exists.
            result.PaidAmount = SumAddedPayments(data);
            // The fingerprint is read from the root handle first, then from the handle under Data.
            string fp = PavoRestJson.GetString(root, "TransactionHandle", "Fingerprint") ??
                        PavoRestJson.GetString(root, "Data", "TransactionHandle", "Fingerprint");
            result.Fingerprint = fp;
            int? statusId = PavoRestJson.GetInt(data, "StatusId");
            string receiptJson = PavoRestJson.GetString(data, "CustomerReceiptJson") ?? "";
            // The voided marker is searched for in the receipt JSON text without regard to case.
            bool voidedInJson = receiptJson.IndexOf("SATIŞTAN VAZGEÇİLDİ", StringComparison.OrdinalIgnoreCase) >= 0;
            string paymentDeclineDetail = null;
            bool addedPaymentDeclined = false;
            // Each added payment is checked for a decline: StatusId 3 or an online ResponseCode
            // other than 00 or 0; when several are declined, the description of the last one with
            // a description wins.
            var addedPayments = PavoRestJson.AsList(PavoRestJson.Get(data, "AddedPayments"));
            if (addedPayments != null)
            {
                foreach (var it in addedPayments)
                {
                    var ap = PavoRestJson.AsDictionary(it);
                    if (ap == null) continue;
                    int? apStatus = PavoRestJson.GetInt(ap, "StatusId");
                    var op = PavoRestJson.AsDictionary(PavoRestJson.Get(ap, "OnlinePayment"));
                    string responseCode = op != null ? PavoRestJson.GetString(op, "ResponseCode") : null;
                    string responseDescription = op != null ? PavoRestJson.GetString(op, "ResponseDescription") : null;
                    // StatusId 3 veya onaysız yanıt kodu: ödeme reddedildi; açıklamanın son satırı mesaja alınır
                    if (apStatus == 3 || (!string.IsNullOrEmpty(responseCode) && responseCode != "00" && responseCode != "0"))
                    {
                        addedPaymentDeclined = true;
                        if (!string.IsNullOrWhiteSpace(responseDescription))
                        {
                            // Example: a description "A\n   " splits into "A" and a blank last
                            // line, so the trimmed whole text "A" is used; "A\r\nB" keeps only
                            // "B".
                            var descLines = responseDescription.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            var finalLine = descLines.Length > 0 ? descLines[descLines.Length - 1].Trim() : "";
                            paymentDeclineDetail = !string.IsNullOrWhiteSpace(finalLine) ? finalLine : responseDescription.Trim();
                        }
                    }
                }
            }
            // StatusId 23 counts as suspended just like the IsSuspendedSale flag.
            bool suspended = result.IsSuspendedSale.GetValueOrDefault() || statusId == 23;
            bool hasReceiptDoc = !string.IsNullOrWhiteSpace(result.ReceiptNo);
            // StatusId 4 + fiş yok: reddedilmiş sayılmaz
            bool hardFiscalFail = voidedInJson || statusId == 7 || statusId == 3;
            // Example: StatusId 7, StatusId 3 or the voided marker fail the sale even when a
            // receipt number was returned; StatusId 4 without a receipt and without a declined
            // payment is not declined here, but still fails in the block below with the generic
            // message.
            bool declinedNow = false;
            if (hardFiscalFail)
                declinedNow = true;
            else if (!hasReceiptDoc)
                declinedNow = addedPaymentDeclined || (!suspended && statusId.HasValue && statusId.Value != 4);
            // This method only ever lowers Success; it never sets it to true.
            if (declinedNow)
            {
                result.Success = false;
                result.HasError = true;
                // ReceiptNo is cleared on failure so later steps never treat a declined sale as
                // printed.
                result.ReceiptNo = null;
                result.Phase = "FAILED";
                string failText = !string.IsNullOrWhiteSpace(paymentDeclineDetail)
                    ? paymentDeclineDetail
                    : "Kartın işlem izni yok / ödeme onaylanmadı";
                failText = failText.Trim();
                // Adds a full stop only when the text does not already end in "." or "!", so
                // "Limit yetersiz" becomes "Limit yetersiz. Yeniden deneyiniz.".
                if (!failText.EndsWith(".") && !failText.EndsWith("!")) failText += ".";
                result.Message = failText + " Yeniden deneyiniz.";
                return;
            }
            // A success response that is neither suspended nor carries a receipt number is still a
            // failure; the generic text replaces only an empty or "başarılı" message so a device
            // error text is kept.
            if (!suspended && !hasReceiptDoc)
            {
                result.Success = false;
                result.HasError = true;
                result.ReceiptNo = null;
                result.Phase = "FAILED";
                if (string.IsNullOrWhiteSpace(result.Message) || result.Message.Contains("başarılı"))
                    result.Message = "Mali fiş üretilmedi veya ödeme onaylanmadı. Yeniden deneyiniz.";
            }
        }

        private static string ReadFirstFinancialInvoiceNo(Dictionary<string, object> data)
        {
            // Only the first financial document is read, InvoiceNo before DocumentNo; a missing or
            // empty list yields null.
            var fin = PavoRestJson.AsList(PavoRestJson.Get(data, "FinancialDocuments"));
            if (fin == null || fin.Count == 0) return null;
            var first = PavoRestJson.AsDictionary(fin[0]);
            return PavoRestJson.GetString(first, "InvoiceNo") ?? PavoRestJson.GetString(first, "DocumentNo");
        }

        /// <summary>
        /// Decides from reachability, errors, suspension, remaining amount and receipt number
        /// whether a sale result is final and which phase it is in.
        /// </summary>
        private static void MarkDefinitiveFromSale(PavoOperationResult result)
        {
            if (result == null) return;
            // An unreachable device gives no information about the sale, so the result is not
            // definitive and the caller has to query again.
            if (!result.Reachable)
            {
                result.Definitive = false;
                return;
            }
            // A device reply carrying an error is definitive: the device answered and the sale did
            // not go through.
            if (result.HasError || !result.Success)
            {
                result.Definitive = true;
                result.Success = false;
                result.Phase = "FAILED";
                return;
            }
            // Example: no receipt and 12.50 remaining gives PAYMENT; no receipt and 0.004
            // remaining is not pending and ends FAILED; a receipt with 12.50 remaining gives
            // SUCCESS with the remainder set to 0.
            bool hasReceipt = !string.IsNullOrWhiteSpace(result.ReceiptNo);
            // A remaining amount counts only while there is no receipt number; once a receipt
            // exists the sale is treated as finished even if a remainder was reported.
            bool hasRemaining = !hasReceipt && result.RemainingAmount != null && result.RemainingAmount.Value > 0.005m;
            bool pendingSale = (result.IsSuspendedSale == true) || hasRemaining;
            if (pendingSale)
            {
                // An open sale with money still due is definitive but not successful: the device
                // confirmed the state, and more payments are needed rather than a resend.
                result.Definitive = true;
                result.Success = false;
                result.Phase = "PAYMENT";
                // The message is built by PavoManualTestPlan from the sale number and the paid and
                // remaining amounts.
                result.Message = PavoManualTestPlan.OpenSaleMessage(result.SaleNumber, result.PaidAmount, result.RemainingAmount);
                return;
            }
            if (hasReceipt)
            {
                // A receipt closes the sale, so the remainder is forced to zero for the stored
                // record.
                result.RemainingAmount = 0m;
                result.Definitive = true;
                result.Success = true;
                result.Phase = "SUCCESS";
                return;
            }
            // A reachable success with no receipt and nothing pending is treated as a definitive
            // failure.
            result.Definitive = true;
            result.Success = false;
            result.Phase = "FAILED";
            if (string.IsNullOrWhiteSpace(result.Message) || result.Message.Contains("başarılı"))
                result.Message = "Mali fiş üretilmedi veya ödeme onaylanmadı. Yeniden deneyiniz.";
        }

        private static decimal? SumAddedPayments(Dictionary<string, object> data)
        {
            var list = PavoRestJson.AsList(PavoRestJson.Get(data, "AddedPayments"));
            // An absent or empty list gives null rather than 0.
            if (list == null || list.Count == 0) return null;
            // Example: 100 with ResponseCode 00, 20 with StatusId 3 and 30 with any other
            // ResponseCode sum to 100; an entry whose amount does not parse adds nothing.
            decimal sum = 0m;
            bool any = false;
            foreach (var it in list)
            {
                var ap = PavoRestJson.AsDictionary(it);
                if (ap == null) continue;
                int? statusId = PavoRestJson.GetInt(ap, "StatusId");
                // Declined entries and those with a non-approved online response code are left out
                // of the paid sum; null means nothing countable was found.
                if (statusId.HasValue && statusId.Value == 3) continue; // rejected / declined
                var online = PavoRestJson.AsDictionary(PavoRestJson.Get(ap, "OnlinePayment"));
                string responseCode = online != null ? PavoRestJson.GetString(online, "ResponseCode") : null;
                if (!string.IsNullOrEmpty(responseCode) && responseCode != "00" && responseCode != "0") continue;
                decimal paid;
                // Amount is read from PaymentAmount, falling back to Amount; entries whose amount
                // does not parse are skipped.
                object paidRaw = PavoRestJson.Get(ap, "PaymentAmount") ?? PavoRestJson.Get(ap, "Amount");
                if (!PavoRestJson.TryToDecimal(paidRaw, out paid)) continue;
                sum += paid;
                any = true;
            }
            return any ? (decimal?)sum : null;
        }
        private static void EvaluateBatchEod(PavoOperationResult result)
        {
            if (result == null) return;
            // The raw body is preferred and the redacted body is the fallback, as in the other
            // parsers.
            var data = PavoRestJson.ParseObject(!string.IsNullOrWhiteSpace(result.RawBody) ? result.RawBody : result.RedactedBody);
            var eodArr = PavoRestJson.AsList(PavoRestJson.Get(data, "Data", "EodResult"));
            // A reply without an EodResult list is judged by the overall result alone.
            if (eodArr == null)
            {
                result.BatchEodAllSucceeded = result.Success;
                result.EodSummary = result.Message;
                return;
            }
            // Example: one entry with IsSucceeded true for mediator A and one false with an error
            // text give ok 1, fail 1, Success false and a summary listing both; an empty list
            // gives 0 and 0 and keeps Success as the call returned it.
            int ok = 0; int fail = 0;
            var sb = new StringBuilder();
            foreach (var it in eodArr)
            {
                var m = PavoRestJson.AsDictionary(it);
                if (m == null) continue;
                bool? succ = PavoRestJson.GetBool(m, "IsSucceeded");
                // Entries without MediatorId appear as ? in the summary; non-object entries are
                // skipped and counted in neither total.
                string mid = PavoRestJson.GetString(m, "MediatorId") ?? "?";
                string emsg = PavoRestJson.GetString(m, "ErrorMessage");
                if (succ == true) { ok++; if (sb.Length > 0) sb.Append("; "); sb.Append("Mediator ").Append(mid).Append(" OK"); }
                else { fail++; if (sb.Length > 0) sb.Append("; "); sb.Append("Mediator ").Append(mid).Append(" FAIL"); if (!string.IsNullOrWhiteSpace(emsg)) sb.Append(" ").Append(emsg); }
            }
            // Batch end of day succeeds only when the call succeeded and no mediator entry failed;
            // entries without IsSucceeded = true count as failures.
            result.BatchEodAllSucceeded = (fail == 0) && result.Success;
            result.Success = result.BatchEodAllSucceeded;
            result.EodSummary = sb.ToString();
            // The failure message includes the device's own HasError value next to the mediator
            // summary.
            result.Message = fail == 0
                ? "PerformBatchEod: tüm mediator'lar başarılı (" + ok.ToString(CultureInfo.InvariantCulture) + ")"
                : "PerformBatchEod: HasError=" + result.HasError.ToString() + " ancak mediator hata var. " + result.EodSummary;
        }

        private static string SummarizeDeviceInfo(PavoOperationResult result)
        {
            var root = PavoRestJson.ParseObject(!string.IsNullOrWhiteSpace(result.RawBody) ? result.RawBody : result.RedactedBody);
            // Lower-case keys are tried before capitalised ones, and the model is preferred over
            // the serial number.
            string serial = PavoRestJson.GetString(root, "Data", "serialNumber") ?? PavoRestJson.GetString(root, "Data", "SerialNumber");
            string model = PavoRestJson.GetString(root, "Data", "model") ?? PavoRestJson.GetString(root, "Data", "Model");
            return FirstNonEmpty(model, serial, "GetDeviceInfo yanıtı alındı");
        }

        private void ApplyLoginResult(PavoOperationResult result)
        {
            // While an OTP step is pending the session is never marked logged in.
            if (result.OtpStepRequired)
            {
                _loggedIn = false;
                result.Success = false;
                result.Message = OtpDeviceResponseRequiredMessage;
                // No further request is made for the OTP step; the result only reports that a
                // device response is needed.
                PavoRestLogger.Write("Login OTP step indicated; no OTP submit endpoint invented");
                return;
            }
            // Without an OTP step the login flag follows Success, so a failed login also clears an
            // earlier login.
            _loggedIn = result.Success;
            PavoRestLogger.Write(result.Success ? "Login success" : "Login failed http=" + result.HttpStatus.ToString());
        }

        private static bool MatchesRef(PavoOperationResult result, string orderNo, string saleNumber)
        {
            if (result == null) return false;
            // Blank references never match and the comparison ignores case; a result without
            // OrderNo cannot match on the order number.
            if (!string.IsNullOrWhiteSpace(orderNo) && string.Equals(result.OrderNo, orderNo, StringComparison.OrdinalIgnoreCase)) return true;
            // Order numbers are compared first; either a matching order or a matching sale number
            // counts.
            if (!string.IsNullOrWhiteSpace(saleNumber) && string.Equals(result.SaleNumber, saleNumber, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// CustomerParty verilmişse satışa eklenir; eklenip eklenmediği loglanır.
        /// </summary>
        private static void AttachCustomerParty(Dictionary<string, object> sale, PavoMappedSale mapped, string operation)
        {
            // The log line is written on every call, with or without a party; customerType is 0
            // when none is given.
            bool hasParty = mapped != null && mapped.CustomerParty != null;
            int ct = hasParty ? mapped.CustomerParty.CustomerType : 0;
            PavoRestLogger.Write(operation + " invoiced=" + (hasParty ? "true" : "false") + " customerType=" + ct.ToString(CultureInfo.InvariantCulture) + " pay=" + (mapped != null ? (mapped.OdemeTipi ?? "") : "") +
                " customerPartyAdded=" + (hasParty ? "yes" : "no"));
            if (!hasParty || sale == null) return;
            // The party's ToRequestObject output is placed under CustomerParty, replacing any
            // value already in the body.
            sale["CustomerParty"] = mapped.CustomerParty.ToRequestObject();
        }

        private static Dictionary<string, object> BaseSale(decimal total)
        {
            // Shared header fields for the step-by-step sale calls; callers add the amount fields
            // themselves.
            return new Dictionary<string, object>
            {
                ["RefererApp"] = "OKCWebSocket",
                ["RefererAppVersion"] = PavoRestSaleMapper.RefererAppVersion,
                ["CurrencyCode"] = "TRY",
                ["ExchangeRate"] = 1.0,
                ["SendResponseBeforePrint"] = false
            };
        }

        private static string DescribePayments(IList<PavoMappedPayment> payments)
        {
            // Example: payments with mediators A and B of 100 and 25.5 give "A:100.00,B:25.50";
            // null entries are skipped and an empty result gives yok.
            if (payments == null || payments.Count == 0) return "yok";
            var sb = new StringBuilder();
            for (int i = 0; i < payments.Count; i++)
            {
                var p = payments[i];
                if (p == null) continue;
                if (sb.Length > 0) sb.Append(",");
                sb.Append(p.MediatorId ?? "");
                sb.Append(":");
                sb.Append(p.Amount.ToString("0.00", CultureInfo.InvariantCulture));
            }
            return sb.Length > 0 ? sb.ToString() : "yok";
        }

        private static List<object> BuildPaymentInfos(IList<PavoMappedPayment> payments)
        {
            // One entry per non-null payment, duplicates kept, each in TRY at rate 1; a null list
            // gives an empty list.
            var list = new List<object>();
            if (payments == null) return list;
            foreach (var p in payments)
            {
                if (p == null) continue;
                list.Add(new Dictionary<string, object>
                {
                    ["Mediator"] = PavoRestSaleMapper.MediatorJsonValue(p.MediatorId),
                    ["Amount"] = p.Amount,
                    ["CurrencyCode"] = "TRY",
                    ["ExchangeRate"] = 1.0m
                });
            }
            return list;
        }

        /// <summary>
        /// CompleteSale izinli ödeme araçları listesi: ödeme satırlarıyla aynı Mediator değerleri (tekilleştirilmiş).
        /// </summary>
        private static List<object> BuildAllowedPaymentMediators(IList<PavoMappedPayment> payments)
        {
            var list = new List<object>();
            if (payments == null) return list;
            // Mediator ids are de-duplicated without regard to case, and blank ids are skipped.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in payments)
            {
                if (p == null) continue;
                string mid = (p.MediatorId ?? "").Trim();
                if (mid.Length == 0 || !seen.Add(mid)) continue;
                // De-duplication uses the trimmed id, while the stored value is built from the
                // untrimmed MediatorId; example: "7" followed by " 7" yields a single entry built
                // from "7".
                list.Add(new Dictionary<string, object>
                {
                    ["Mediator"] = PavoRestSaleMapper.MediatorJsonValue(p.MediatorId)
                });
            }
            return list;
        }

        private static PavoTxnRecord NewTxn(PavoMappedSale mapped, string phase, string endpoint)
        {
            // A new record starts with Remaining equal to Total, no sale number and
            // LocalSaveConsumed false.
            return new PavoTxnRecord
            {
                FiscalRequestId = mapped.FiscalRequestId,
                SiparisId = mapped.SiparisId,
                OrderNo = mapped.OrderNo,
                Phase = phase,
                LastEndpoint = endpoint,
                Total = mapped.Total,
                Remaining = mapped.Total,
                OdemeTipi = mapped.OdemeTipi,
                SaleFingerprint = mapped.SaleFingerprint,
                LocalSaveConsumed = false
            };
        }

        private static void SaveTxnPhase(string orderNo, string saleNumber, string phase, PavoOperationResult result)
        {
            // Saving a phase updates the single stored record, or starts a new one; orderNo and
            // saleNumber overwrite stored values only when they are non-blank, and the response's
            // own numbers win after them.
            var rec = PavoRestTransactionStore.Load() ?? new PavoTxnRecord();
            if (!string.IsNullOrWhiteSpace(orderNo)) rec.OrderNo = orderNo;
            if (!string.IsNullOrWhiteSpace(saleNumber)) rec.SaleNumber = saleNumber;
            rec.Phase = phase;
            if (result != null)
            {
                // The last HTTP status and error code are copied only when a result is given; the
                // pre-send saves pass null and keep the previous values.
                rec.LastHttpStatus = result.HttpStatus;
                rec.LastErrorCode = result.ErrorCode;
                // SUCCESS or any receipt number sets the remainder to zero; otherwise a reported
                // remainder is copied over.
                if (string.Equals(phase, "SUCCESS", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(result.ReceiptNo))
                    rec.Remaining = 0m;
                else if (result.RemainingAmount != null)
                    rec.Remaining = result.RemainingAmount.Value;
                if (!string.IsNullOrWhiteSpace(result.SaleNumber)) rec.SaleNumber = result.SaleNumber;
                if (!string.IsNullOrWhiteSpace(result.OrderNo)) rec.OrderNo = result.OrderNo;
            }
            // The whole record is written back; with a single stored record, saving for one order
            // replaces the state of whatever sale was stored before.
            PavoRestTransactionStore.Save(rec);
        }

        /// <summary>
        /// Keeps the local sequence counter and fingerprint in step with what the device reported
        /// in a reply, whether or not the reply was a success.
        /// </summary>
        private void SyncFromHttp(PavoHttpResult http, PavoOperationResult result)
        {
            if (http == null) return;
            // The sequence is read at the top level first, then under Data; a reply without it
            // leaves the counter alone.
            var seq = PavoRestJson.GetInt(http.Json, "TransactionHandle", "TransactionSequence")
                      ?? PavoRestJson.GetInt(http.Json, "Data", "TransactionHandle", "TransactionSequence");
            if (seq != null)
            {
                PavoRestSequence.SyncFromResponse(seq.Value);
                result.ResponseSequence = seq;
            }

            string fp = PavoRestJson.GetString(http.Json, "TransactionHandle", "Fingerprint")
                        ?? PavoRestJson.GetString(http.Json, "Data", "TransactionHandle", "Fingerprint");
            if (!string.IsNullOrWhiteSpace(fp))
            {
                result.Fingerprint = fp;
                // A non-blank fingerprint from the device is kept on the result and handed to
                // PavoRestSequence.
                PavoRestSequence.SyncFingerprint(fp);
            }
        }

        /// <summary>
        /// Returns the cached client, building a new one when none exists or the connection key has
        /// changed.
        /// </summary>
        private bool TryCreateClient(out PavoRestClient client, out string error)
        {
            lock (_sync)
            {
                // Settings are reloaded on each request, so address, port or scheme edits take
                // effect on the next call.
                var cfg = PavoRestIniSettings.Load();
                error = PavoRestIniSettings.ValidateConnection(cfg);
                if (!string.IsNullOrEmpty(error))
                {
                    client = null;
                    return false;
                }

                try
                {
                    string key = BuildClientKey(cfg);
                    // The client is rebuilt only when the IP, port or scheme changes; the key
                    // compares without regard to case.
                    if (_client == null || !string.Equals(_clientKey, key, StringComparison.OrdinalIgnoreCase))
                    {
                        if (_client != null) { _client.Dispose(); _client = null; }
                        _client = new PavoRestClient(cfg);
                        _clientKey = key;
                        PavoRestLogger.Write("PavoRestClient created key=" + key);
                    }
                    client = _client;
                    return true;
                }
                catch (Exception ex)
                {
                    // A constructor failure is returned as the error text; the old client is
                    // already disposed by then, so the next request tries to build one again.
                    error = ex.Message;
                    client = null;
                    return false;
                }
            }
        }

        private static Dictionary<string, object> CreateHandle(PavoRestIniSettings cfg, int? sequenceOverride = null)
        {
            // Each handle takes the next shared sequence number unless an override is given;
            // pairing passes 1.
            int seq = sequenceOverride.HasValue ? sequenceOverride.Value : PavoRestSequence.Next();
            // TransactionDate is local time with no offset, a blank fingerprint is sent as dev,
            // and the sequence number is consumed when the body is built, before any client is
            // created.
            return new Dictionary<string, object>
            {
                ["SerialNumber"] = cfg.SerialNumber ?? "",
                ["TransactionDate"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                ["TransactionSequence"] = seq,
                ["Fingerprint"] = string.IsNullOrWhiteSpace(cfg.Fingerprint) ? "dev" : cfg.Fingerprint
            };
        }

        private static string BuildHandleOnlyBody(PavoRestIniSettings cfg, int? sequenceOverride = null)
        {
            // Serializes a body whose only member is the handle.
            return PavoRestJson.Serialize(new Dictionary<string, object>
            {
                ["TransactionHandle"] = CreateHandle(cfg, sequenceOverride)
            });
        }

        private static string BuildClientKey(PavoRestIniSettings cfg)
        {
            if (cfg == null) return "";
            // Example: port 443 with HTTPS on gives the trimmed device IP followed by |443|https.
            return (cfg.DeviceIp ?? "").Trim() + "|" + cfg.Port.ToString(CultureInfo.InvariantCulture) + "|" + (cfg.UseHttps ? "https" : "http");
        }

        /// <summary>
        /// Rewrites the TransactionHandle of caller-supplied JSON so it carries the next shared
        /// sequence number.
        /// </summary>
        private static string AssignSequence(string json, PavoRestIniSettings cfg)
        {
            // Unparseable JSON, or JSON without a handle object, gets a new empty root or handle;
            // the sequence is always replaced with the next counter value.
            var root = PavoRestJson.ParseObject(json) ?? new Dictionary<string, object>();
            var handle = PavoRestJson.AsDictionary(PavoRestJson.Get(root, "TransactionHandle")) ?? new Dictionary<string, object>();
            handle["TransactionSequence"] = PavoRestSequence.Next();
            if (cfg != null)
            {
                // A SerialNumber key already in the JSON is kept even if empty; Fingerprint is
                // replaced only when the key is missing or null.
                if (!handle.ContainsKey("SerialNumber")) handle["SerialNumber"] = cfg.SerialNumber ?? "";
                if (!handle.ContainsKey("Fingerprint") || handle["Fingerprint"] == null)
                    handle["Fingerprint"] = string.IsNullOrWhiteSpace(cfg.Fingerprint) ? "dev" : cfg.Fingerprint;
            }
            if (!handle.ContainsKey("TransactionDate")) handle["TransactionDate"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            root["TransactionHandle"] = handle;
            return PavoRestJson.Serialize(root);
        }

        private static PavoOperationResult FailConfig(string message)
        {
            // Configuration failures are marked unreachable with ErrorKind config, which
            // PostFiscal does not treat as a transport failure.
            return FailConfig(message, "config", false);
        }

        private static PavoOperationResult FailConfig(string message, string errorKind, bool reachable)
        {
            // Mediators is an empty list so callers can read it without a null check.
            return new PavoOperationResult
            {
                Success = false,
                Reachable = reachable,
                Message = message,
                ErrorKind = errorKind ?? "config",
                Mediators = new List<PavoMediatorItem>()
            };
        }

        private static string FormatError(int? code, string text, string operation)
        {
            // Example: code 20 with text X gives "Cihaz meşgul (deviceBusy=20). X"; code 30 with
            // no text for CompleteSale gives the code text followed by "CompleteSale
            // HasError=true"; unknown codes give the base text alone.
            string friendly = null;
            // Known device error codes get a readable prefix; the device text, or "<operation>
            // HasError=true" when there is none, always follows.
            if (code == 20)
                friendly = "Cihaz meşgul (deviceBusy=20).";
            else if (code == 90)
                friendly = "Fiş yazdırılıyor (receiptPrintingProcess=90).";
            else if (code == 83)
                friendly = "Kullanıcı yetkisiz (userUnAuthorized=83).";
            else if (code == 194)
                friendly = "Cihaz hazır değil (deviceNotReady=194).";
            else if (code == 30)
                friendly = "Satış zaten işleniyor (alreadyProcessingSale=30).";
            else if (code == 72)
                friendly = "POS ve bilgisayar saati arasında 5 dakikadan fazla fark var.";
            else if (code == 73)
                friendly = "İşlem sıra numarası hatası. Sequence senkronize edildi.";
            else if (code == 175)
                friendly = "Tuş/giriş hatası (inputKeyError=175).";
            string baseMsg = string.IsNullOrWhiteSpace(text) ? operation + " HasError=true" : text;
            if (friendly != null) return friendly + " " + baseMsg;
            return baseMsg;
        }

        private static string FirstNonEmpty(params string[] values)
        {
            // Returns the first value that is not null, empty or whitespace, untrimmed; null when
            // none qualifies.
            if (values == null) return null;
            foreach (var v in values)
                if (!string.IsNullOrWhiteSpace(v)) return v;
            return null;
        }

        private static T RunSync<T>(Func<CancellationToken, Task<T>> work)
        {
            // The token source is never cancelled; it only hands PostAsync a token.
            using (var cts = new CancellationTokenSource())
            {
                // Task.Run starts the work on the thread pool, so continuations inside it do not
                // need the calling thread's synchronization context while GetResult blocks that
                // thread; GetResult rethrows the task's exception directly rather than wrapped in
                // an AggregateException.
                var awaiter = Task.Run(() => work(cts.Token)).GetAwaiter();
                return awaiter.GetResult();
            }
        }
    }
}
