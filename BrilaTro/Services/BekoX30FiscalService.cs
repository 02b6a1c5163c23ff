/*
 * Drives a fiscal cash-register device through a single shared instance that holds one
 * IntegrationHub POSCommunication handle. Connect opens the hub, registers the device-state and
 * serial-in callbacks, and waits until a callback (or a serial number found in the hub's log file)
 * marks the device connected. A sale or current-account collection is then turned into a basket
 * whose amounts are in kuruş. For a sale, each line is matched to one of the device's fiscal
 * sections, which are read through getFiscalInfo. The basket is sent as JSON, and the calling
 * thread polls until OnSerialIn has filled the _callback fields, which SendPreparedBasket then
 * reads to decide the result. Because those fields are shared between the callbacks and the
 * sender, ResetCallback has to run before every send, and Connect has to succeed before any
 * section lookup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Newtonsoft.Json;
using IntegrationHub;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    /// <summary>
    /// The instance is created only through Instance, so every caller in the process shares the
    /// same hub handle, the same connection flag and the same callback fields.
    /// </summary>
    public sealed class BekoX30FiscalService
    {
        /// <summary>
        /// These strings are the values of LastPhase and of BekoX30FiscalResult.Phase.
        /// SendPreparedBasket starts each result at PhasePaymentFailed and moves it to another
        /// phase only on the paths that set one.
        /// </summary>
        public const string PhaseConnected = "CONNECTED";
        public const string PhaseBasketSent = "BASKET_SENT";
        public const string PhaseBasketQueued = "BASKET_QUEUED";
        public const string PhasePaymentSuccess = "PAYMENT_SUCCESS";
        public const string PhasePaymentFailed = "PAYMENT_FAILED";
        public const string PhaseDisconnected = "DEVICE_DISCONNECTED";
        public const string PhaseTimeout = "TIMEOUT";

        /// <summary>
        /// This lock guards only the creation and the null check of _instance; none of the other
        /// fields or members are locked.
        /// </summary>
        private static readonly object InstanceLock = new object();

        /// <summary>
        /// Written by OnSerialIn and read after a send for the failure log and for cancel
        /// detection; ResetCallback sets it to null rather than back to the empty string.
        /// </summary>
        private string _callbackMessage = "";
        private static BekoX30FiscalService _instance;
        private IntegrationHub.POSCommunication _communication;
        /// <summary>
        /// Both delegates are built once in the constructor and kept in fields, so the same objects
        /// stay reachable for as long as the service lives while the hub holds them as its
        /// callbacks.
        /// </summary>
        private readonly IntegrationHub.POSCommunication.DeviceStateCallback _deviceStateCallback;
        private readonly IntegrationHub.POSCommunication.SerialInCallback _serialInCallback;
        /// <summary>
        /// Set from OnDeviceStateChanged and TryAdoptHubCertificateIdentity, and cleared by
        /// Disconnect; WaitConnected polls it.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// Becomes true at the end of OnSerialIn for every callback type, and also when that method
        /// throws. WaitCallback needs both this flag and _callbackType before it reports that a
        /// result has arrived.
        /// </summary>
        private bool _callbackReady;
        private bool? _callbackSuccess;
        private int? _callbackType;
        private int? _callbackStatus;
        /// <summary>
        /// Holds the id of a basket whose fiscal outcome is unknown. It is set when sendBasket
        /// throws, when the basket is queued, when the wait times out, and when Disconnect runs
        /// before a callback for the last basket has arrived.
        /// </summary>
        private string _uncertainBasketHint;
        /// <summary>
        /// Recorded at the start of each send and never cleared, so Disconnect can tell which
        /// basket was in flight.
        /// </summary>
        private string _lastBasketId = "";
        /// <summary>
        /// Set by Disconnect and cleared by Connect. Together with a null handle, it makes a
        /// repeated Disconnect return early.
        /// </summary>
        private bool _hubReleased;
        /// <summary>
        /// These three fields are filled from the type 3 callback JSON and handed out through
        /// ReadCallbackField; they stay null when a key is missing or parsing fails.
        /// </summary>
        private string _callbackReceiptNo;
        private string _callbackZNo;
        private string _callbackUuid;

        /// <summary>
        /// Lets a caller ask whether the shared instance exists without creating it as a side
        /// effect, unlike Instance.
        /// </summary>
        public static bool HasInstance
        {
            get
            {
                lock (InstanceLock)
                {
                    return _instance != null;
                }
            }
        }

        /// <summary>
        /// Creates the instance lazily on first access; the lock prevents two threads from each
        /// building one.
        /// </summary>
        public static BekoX30FiscalService Instance
        {
            get
            {
                lock (InstanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = new BekoX30FiscalService();
                    }

                    return _instance;
                }
            }
        }

        /// <summary>
        /// Taken from a non-blank id in the device-state callback or from the hub log. Disconnect
        /// resets it to the empty string.
        /// </summary>
        public string DeviceId { get; private set; } = "";
        public string LastPhase { get; private set; } = "";

        /// <summary>
        /// The constructor only binds the callback delegates; no hub is opened until EnsureHub
        /// runs.
        /// </summary>
        private BekoX30FiscalService()
        {
            _deviceStateCallback = OnDeviceStateChanged;
            _serialInCallback = OnSerialIn;
        }

        /// <summary>
        /// Returns the last value written by a callback, by the log-based identity path or by
        /// Disconnect; it does not query the device.
        /// </summary>
        public bool IsConnected
        {
            get { return _connected; }
        }

        /// <summary>
        /// Raised with the callback's connection state and raw id from OnDeviceStateChanged, and
        /// with (false, "") from Disconnect. The log-based identity path does not raise it.
        /// </summary>
        public event Action<bool, string> DeviceStateChanged;

        /// <summary>
        /// Gets the device into the connected state in up to three checks: immediately, after
        /// waiting up to 800 ms, and after one reConnect followed by waiting up to 2000 ms. Each
        /// check accepts either a connection flag set by a callback or a serial number read from
        /// the hub log. Any exception ends in PhaseDisconnected with the exception text in the
        /// message.
        /// </summary>
        public bool Connect(out string message)
        {
            message = "";
            // The configuration check comes first, so an inactive setup never opens the hub.
            if (!YazarkasaIniStore.IsBekoX30YazarkasaActive())
            {
                message = "Beko X30 aktif değil (Yazarkasa kullanılıyor + Marka=BEKO + Model=BekoX30).";
                return false;
            }

            try
            {
                // This flag is cleared up front so that a later Disconnect runs the full teardown
                // again, even if this attempt fails.
                _hubReleased = false;

                // EnsureHub reuses an existing handle, so repeated Connect calls do not call
                // getInstance again.
                if (!EnsureHub(out message))
                {
                    return false;
                }

                // The same delegate objects are registered on every Connect, whether the handle is
                // new or reused.
                SetupCallbacks();
                // A device that is already connected, or whose state callback fired while the hub
                // was opening, succeeds here without any wait.
                if (FinishConnectIfReady(out message))
                {
                    return true;
                }

                // Hub zaten açıldı — callback bekle, getInstance tekrar çağırma (sonsuz döngüye girmez)
                WaitConnected(800);
                if (FinishConnectIfReady(out message))
                {
                    return true;
                }

                // Tek seferlik yeniden deneme (deleteCommunication sonrası paylaşılan hub)
                try
                {
                    // reConnect is tried only once per Connect. If it throws, the exception is
                    // logged and swallowed, so the 2000 ms wait and the last check still run.
                    _communication.reConnect();
                    Log("BEKO CONNECT", "reConnect()");
                }
                catch (Exception reEx)
                {
                    Log("BEKO CONNECT", "reConnect exception: " + reEx.Message);
                }

                // In the worst case a failing Connect waits about 2.8 seconds, plus however long
                // reConnect takes.
                WaitConnected(2000);
                if (FinishConnectIfReady(out message))
                {
                    return true;
                }

                // The handle stays assigned on this path, so the next Connect goes straight to the
                // callback checks through EnsureHub instead of reopening the hub.
                LastPhase = PhaseDisconnected;
                message = "Beko cihaz bağlantısı kurulamadı. USB kablosunu kontrol edin.";
                Log("BEKO CONNECT", message);
                return false;
            }
            catch (Exception ex)
            {
                LastPhase = PhaseDisconnected;
                message = "Beko bağlantı hatası: " + ex.Message;
                Log("BEKO CONNECT", message);
                return false;
            }
        }

        /// <summary>
        /// This succeeds only when a callback has already set the flag, and it then stores the
        /// current DeviceId if that id is not blank.
        /// </summary>
        private bool TryConfirmConnected()
        {
            if (!_connected)
            {
                return false;
            }

            PersistLastDeviceId();
            return true;
        }

        /// <summary>
        /// A callback-confirmed connection is checked first; the hub log is read only when that
        /// fails. On success, the phase and a message naming the device id are set.
        /// </summary>
        private bool FinishConnectIfReady(out string message)
        {
            message = "";
            if (!TryConfirmConnected() && !TryAdoptHubCertificateIdentity())
            {
                return false;
            }

            LastPhase = PhaseConnected;
            message = "Beko bağlı. Cihaz: " + DisplayId();
            Log("BEKO CONNECT", "ok id=" + DisplayId());
            return true;
        }

        /// <summary>
        /// DLL callback id=ï¿½ ise TokenIntegrationHub logundaki son
        /// sertifika doğrulaması sonrası serialNumber değeri kullanılır.
        /// </summary>
        private bool TryAdoptHubCertificateIdentity()
        {
            // Without a hub handle, nothing in the log is used, even if the file holds a serial
            // number.
            if (_communication == null)
            {
                return false;
            }

            string hubId = TryReadDeviceIdFromHubLog();
            // Besides blank results, a value equal to the literal compared here is rejected, so it
            // can never become DeviceId.
            if (string.IsNullOrWhiteSpace(hubId) || hubId == "ï¿½")
            {
                return false;
            }

            // The device is marked connected from the log alone, with no device callback.
            // IsConnected turns true, but DeviceStateChanged is not raised on this path.
            _connected = true;
            DeviceId = hubId;
            PersistLastDeviceId();
            Log("BEKO CONNECT", "hub certificate identity id=" + hubId);
            return true;
        }

        /// <summary>
        /// Returns the last serialNumber found in today's hub log, or null when there is no file,
        /// no verification text or no match; any exception also gives null.
        /// </summary>
        private static string TryReadDeviceIdFromHubLog()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                // The file name uses the local date, so only the current day's file is searched;
                // after midnight a connection logged the day before is not seen.
                string fileName = "TokenIntegrationHub_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
                string[] candidates =
                {
                    Path.Combine(baseDir, "logs", fileName),
                    Path.Combine(baseDir, "Log", fileName)
                };

                string content = null;
                // The "logs" folder is searched before "Log", and the first file that exists is
                // the only one read, even if the other one also exists.
                foreach (string path in candidates)
                {
                    if (File.Exists(path))
                    {
                        // If reading throws, for example because another process holds the file
                        // open in a way that blocks reading, the outer catch returns null.
                        content = File.ReadAllText(path);
                        break;
                    }
                }

                if (string.IsNullOrEmpty(content))
                {
                    return null;
                }

                // Either verification phrase may appear anywhere in the file; it is not tied to
                // the position of the serial number that is matched later.
                if (content.IndexOf("Certificate Verified", StringComparison.OrdinalIgnoreCase) < 0 &&
                    content.IndexOf("Certificate verification successful", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return null;
                }

                // The pattern matches "AV" followed by letters and digits. IgnoreCase lets the
                // prefix and the class match lower case too. With "serialNumber=AV12" earlier in
                // the file and "serialNumber=AV34" later, the later one, "AV34", is returned.
                MatchCollection all = Regex.Matches(
                    content,
                    @"serialNumber=(AV[0-9A-Z]+)",
                    RegexOptions.IgnoreCase);
                if (all.Count == 0)
                {
                    return null;
                }

                return all[all.Count - 1].Groups[1].Value;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Releases the hub handle and resets all connection and callback state. It can be called
        /// again: once released with the handle cleared, it returns at once.
        /// </summary>
        public void Disconnect()
        {
            if (_hubReleased && _communication == null)
            {
                return;
            }

            _hubReleased = true;

            try
            {
                if (_communication != null)
                {
                    // If deleteCommunication throws, the message is only logged, and the finally
                    // block still clears all state.
                    _communication.deleteCommunication();
                }

                Log("BEKO SHUTDOWN", "deleteCommunication");
            }
            catch (Exception ex)
            {
                Log("BEKO SHUTDOWN", "deleteCommunication: " + ex.Message);
            }
            finally
            {
                _connected = false;
                // When the last basket never got a callback, its id is kept as uncertain. This
                // test has to run before ResetCallback clears _callbackReady.
                if (!_callbackReady && !string.IsNullOrEmpty(_lastBasketId))
                {
                    _uncertainBasketHint = _lastBasketId;
                }

                _communication = null;
                // Callback fields are cleared after the uncertain-basket check, so a callback that
                // arrives late for the released hub starts from empty fields.
                ResetCallback();
                DeviceId = "";
                LastPhase = PhaseDisconnected;
                // Listeners always receive an empty id on disconnect, whatever DeviceId was
                // before.
                RaiseDeviceState(false, "");
            }
        }

        /// <summary>
        /// A collection whose tax id is not 10 or 11 characters long after trimming is sent with
        /// this fixed value instead.
        /// </summary>
        public const string DefaultCollectionTaxId = "11111111111";

        /// <summary>
        /// Opens and registers the hub if needed, but does not wait for a connection. A hub that
        /// cannot be opened, or sections that cannot be read, both give an empty list rather than
        /// an error.
        /// </summary>
        public IReadOnlyList<BekoSectionInfo> GetSections()
        {
            if (_communication == null)
            {
                string err;
                if (!EnsureHub(out err))
                {
                    return new List<BekoSectionInfo>();
                }

                SetupCallbacks();
            }

            List<BekoSectionInfo> sections;
            string error;
            if (!TryLoadDeviceSections(out sections, out error))
            {
                return new List<BekoSectionInfo>();
            }

            return sections;
        }

        /// <summary>
        /// Swallows the error text from TryGetFiscalDepartmentRows and returns an empty array on
        /// failure.
        /// </summary>
        public IReadOnlyList<FiscalDepartmentRow> GetDepartmentRows()
        {
            IReadOnlyList<FiscalDepartmentRow> rows;
            string error;
            if (!TryGetFiscalDepartmentRows(out rows, out error))
            {
                return Array.Empty<FiscalDepartmentRow>();
            }

            return rows;
        }

        /// <summary>
        /// Maps the device sections to rows in ascending section-number order, each with a display
        /// label built by FormatFiscalSectionDisplay.
        /// </summary>
        public bool TryGetFiscalDepartmentRows(out IReadOnlyList<FiscalDepartmentRow> rows, out string error)
        {
            rows = Array.Empty<FiscalDepartmentRow>();
            List<BekoSectionInfo> sections;
            if (!TryLoadDeviceSections(out sections, out error))
            {
                return false;
            }

            rows = sections
                .OrderBy(s => s.SectionNo)
                .Select(s => new FiscalDepartmentRow
                {
                    SectionNo = s.SectionNo,
                    DisplayText = FormatFiscalSectionDisplay(s),
                    VatRate = s.VatRatePercent
                })
                .ToList();
            return rows.Count > 0;
        }

        /// <summary>
        /// The tax is normalised before display, so a raw value of 1000 is shown as 10. A section
        /// named "  TEMEL GIDA " with tax 1000 becomes "Temel Gida %10".
        /// </summary>
        private static string FormatFiscalSectionDisplay(BekoSectionInfo section)
        {
            int kdvPercent = NormalizeTaxToPercent(section.TaxPercent);
            string kdvText = kdvPercent.ToString(CultureInfo.InvariantCulture);
            string name = FormatSectionNameForDisplay(section != null ? section.Name : null);
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name + " %" + kdvText;
            }

            // With a blank name the label falls back to the section number: section 2 with tax 20
            // gives "Kısım 2 - KDV %20".
            return "Kısım " + section.SectionNo.ToString(CultureInfo.InvariantCulture) + " - KDV %" + kdvText;
        }

        private static string FormatSectionNameForDisplay(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "";
            }

            CultureInfo tr = CultureInfo.GetCultureInfo("tr-TR");
            string lower = raw.Trim().ToLower(tr);
            return tr.TextInfo.ToTitleCase(lower);
        }

        /// <summary>
        /// The order is: configuration check, Connect, basket build (which reads the sections
        /// through the now-open hub), then the shared send-and-wait path. Each failure returns
        /// early with its own phase and message.
        /// </summary>
        public BekoX30FiscalResult SendSale(
            IList<BekoSaleLine> lines,
            decimal cashAmount,
            decimal cardAmount,
            decimal saleTotal)
        {
            BekoX30FiscalResult result = new BekoX30FiscalResult { Success = false, Phase = PhasePaymentFailed };
            if (!YazarkasaIniStore.IsBekoX30YazarkasaActive())
            {
                result.Message = "Beko X30 aktif değil.";
                return result;
            }

            string error;
            if (!Connect(out error))
            {
                result.Phase = PhaseDisconnected;
                result.Message = error;
                return result;
            }

            string basketError;
            BekoBasket basket;
            if (!TryBuildBasket(lines, cashAmount, cardAmount, saleTotal, out basket, out basketError))
            {
                result.Message = basketError;
                Log("BEKO FAILED", basketError);
                return result;
            }

            return SendPreparedBasket(basket, result, "Satış tamamlandı.");
        }

        /// <summary>
        /// Unlike SendSale, this checks that the register is enabled, and it validates the amounts
        /// before Connect, so an invalid amount never opens the device.
        /// </summary>
        public BekoX30FiscalResult SendCurrentAccountCollection(
            string customerName,
            string taxId,
            decimal cashAmount,
            decimal cardAmount)
        {
            BekoX30FiscalResult result = new BekoX30FiscalResult { Success = false, Phase = PhasePaymentFailed };
            if (!YazarkasaIniStore.IsYazarkasaEnabled() || !YazarkasaIniStore.IsBekoX30YazarkasaActive())
            {
                result.Message = "Beko X30 aktif değil.";
                return result;
            }

            long cashMinor = ToKurus(cashAmount);
            long cardMinor = ToKurus(cardAmount);
            // A negative tender or a zero total is rejected. For example, cash 0 and card 0 fails,
            // and so does cash -5 with card 10.
            if (cashMinor < 0 || cardMinor < 0 || cashMinor + cardMinor <= 0)
            {
                result.Message = "Tahsilat tutarı geçersiz.";
                return result;
            }

            string error;
            if (!Connect(out error))
            {
                result.Phase = PhaseDisconnected;
                result.Message = error;
                return result;
            }

            string basketError;
            BekoBasket basket;
            // The kuruş amounts are passed on as int values.
            if (!TryBuildCollectionBasket(customerName, taxId, (int)cashMinor, (int)cardMinor, out basket, out basketError))
            {
                result.Message = basketError;
                Log("BEKO FAILED", basketError);
                return result;
            }

            return SendPreparedBasket(basket, result, "Cari tahsilat tamamlandı.");
        }

        /// <summary>
        /// A collection basket carries no items: the whole amount goes into taxFreeAmount, with a
        /// customer block and an info-receipt block. Only tenders above zero get a payment item,
        /// with cash listed before card.
        /// </summary>
        private bool TryBuildCollectionBasket(
            string customerName,
            string taxId,
            int cashMinor,
            int cardMinor,
            out BekoBasket basket,
            out string error)
        {
            basket = null;
            error = "";
            int totalMinor = cashMinor + cardMinor;
            if (totalMinor <= 0)
            {
                error = "Tahsilat tutarı geçersiz.";
                return false;
            }

            List<BekoPaymentItem> payments = new List<BekoPaymentItem>();
            if (cashMinor > 0)
            {
                payments.Add(new BekoPaymentItem
                {
                    description = "NAKIT",
                    amount = cashMinor,
                    type = 1
                });
            }

            if (cardMinor > 0)
            {
                payments.Add(new BekoPaymentItem
                {
                    description = "KART",
                    amount = cardMinor,
                    type = 3
                });
            }

            // A blank or null customer name is sent as "-" so the name field is never empty.
            string customer = (customerName ?? "").Trim();
            if (string.IsNullOrEmpty(customer))
            {
                customer = "-";
            }

            // The document date and the document number come from one read of the clock, so they
            // always describe the same moment. The number has second resolution, as in
            // yyyyMMddHHmmss.
            DateTime now = DateTime.Now;
            basket = new BekoBasket
            {
                basketID = Guid.NewGuid().ToString(),
                createInvoice = false,
                documentType = 9002,
                taxFreeAmount = totalMinor,
                isVoid = false,
                items = new List<BekoItem>(),
                customerInfo = new BekoCustomerInfo
                {
                    name = customer,
                    taxID = ResolveCollectionTaxId(taxId)
                },
                paymentItems = payments,
                adjust = null,
                infoReceiptInfo = new BekoInfoReceiptInfo
                {
                    companyName = "",
                    documentDate = now.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("tr-TR")),
                    documentNo = now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
                    subscriberNo = ""
                },
                isWayBill = false,
                note = null
            };

            return true;
        }

        /// <summary>
        /// The value is trimmed and length-checked only; its characters are not validated. "
        /// 1234567890 " is returned as "1234567890", while "123" or null gives
        /// DefaultCollectionTaxId.
        /// </summary>
        internal static string ResolveCollectionTaxId(string taxId)
        {
            string normalized = (taxId ?? string.Empty).Trim();
            if (normalized.Length == 10 || normalized.Length == 11)
            {
                return normalized;
            }

            return DefaultCollectionTaxId;
        }

        /// <summary>
        /// Sends a prepared basket and turns the hub's answer into a result. A send code of 1 leads
        /// to a wait for the callback; 0 means queued; anything else is a failure. After the wait,
        /// a type 9 callback, or any callback that is not a type 3 with status 0, counts as a
        /// definite payment failure.
        /// </summary>
        private BekoX30FiscalResult SendPreparedBasket(BekoBasket basket, BekoX30FiscalResult result, string successMessage)
        {
            result.BasketId = basket.basketID;
            // Stored before sending, so a Disconnect during the wait can flag this basket as
            // uncertain.
            _lastBasketId = basket.basketID;

            // Callback fields from an earlier basket are cleared first, so the wait below cannot
            // pick up a stale receipt or status.
            ResetCallback();

            int sendResult;
            try
            {
                string basketJson = JsonConvert.SerializeObject(basket);
                sendResult = _communication.sendBasket(basketJson);
            }
            catch (Exception ex)
            {
                // A throwing send is reported as disconnected rather than failed, and the basket
                // is flagged as uncertain, because the device may still have received it.
                result.Phase = PhaseDisconnected;
                result.Message = "sendBasket hatası: " + ex.Message;
                _uncertainBasketHint = basket.basketID;
                Log("BEKO FAILED", result.Message, basket.basketID);
                return result;
            }

            result.SendResult = sendResult;
            Log("BEKO SEND", "sendBasket=" + sendResult + " documentType=" + basket.documentType, basket.basketID);

            if (sendResult == 0)
            {
                // Kuyruğa alındı; mali sonuç beklenmez ve ödeme zaman aşımı sayılmaz.
                result.Phase = PhaseBasketQueued;
                result.Message = "Sepet IntegrationHub kuyruğuna alındı (sendBasket=0). Mali sonuç beklenmedi; satış kaydedilmedi.";
                _uncertainBasketHint = basket.basketID;
                Log("BEKO SEND", "queued â€” uygulama politikası reddetti", basket.basketID);
                return result;
            }

            // Any code other than 0 or 1 fails at once with no wait. The phase stays
            // PhasePaymentFailed, and the basket is not flagged as uncertain.
            if (sendResult != 1)
            {
                result.Message = "Sepet gönderilemedi. Kod: " + sendResult;
                Log("BEKO FAILED", result.Message, basket.basketID);
                return result;
            }

            result.Phase = PhaseBasketSent;

            // The wait length comes from configuration; WaitCallback polls every 100 ms up to that
            // limit.
            int callbackTimeoutMs = YazarkasaIniStore.GetBekoCallbackTimeoutMs();
            string waitMessage;
            if (!WaitCallback(callbackTimeoutMs, out waitMessage))
            {
                // OnDeviceStateChanged sets LastPhase to disconnected if the device drops during
                // the wait, and that is how a lost connection is told apart from a plain timeout.
                result.Phase = string.Equals(LastPhase, PhaseDisconnected, StringComparison.OrdinalIgnoreCase)
                    ? PhaseDisconnected
                    : PhaseTimeout;
                result.Message = waitMessage;
                result.CallbackStatus = _callbackStatus;
                _uncertainBasketHint = basket.basketID;
                Log("BEKO TIMEOUT", waitMessage, basket.basketID);
                return result;
            }

            result.CallbackStatus = _callbackStatus;

            // A type 9 callback is checked before the success test and is not passed to the cancel
            // detection, so it is never marked as cancelled.
            if (_callbackType == 9)
            {
                result.IsDefinitePaymentFailure = true;
                result.Message = "Ödeme alınamadı. Lütfen tekrar deneyiniz.";
                Log("BEKO FAILED", "type=9 raw=" + _callbackMessage, basket.basketID);
                return result;
            }

            // All three conditions are needed. OnSerialIn sets _callbackSuccess from status 0, so
            // for a type 3 callback the last two always agree. Other callback types leave both
            // null and therefore fail.
            if (_callbackType == 3 && _callbackSuccess == true && _callbackStatus == 0)
            {
                result.Success = true;
                result.Phase = PhasePaymentSuccess;
                result.Message = string.IsNullOrWhiteSpace(successMessage)
                    ? "İşlem tamamlandı."
                    : successMessage;
                // These values come from the JSON of the type 3 callback and are null when the
                // device did not send the key.
                result.ReceiptNo = ReadCallbackField("receiptNo");
                result.ZNo = ReadCallbackField("zNo");
                result.Uuid = ReadCallbackField("UUID");
                LastPhase = PhasePaymentSuccess;
                Log("BEKO SUCCESS", "receiptNo=" + result.ReceiptNo + " zNo=" + result.ZNo, basket.basketID);
            }
            else
            {
                // When a failure's message contains the cancel word, the result is flagged as
                // cancelled, but it is still reported as a definite payment failure.
                bool cancelled = IsCancelledCallbackMessage(_callbackMessage);
                result.IsCancelled = cancelled;
                result.IsDefinitePaymentFailure = true;
                result.Message = "Ödeme alınamadı. Lütfen tekrar deneyiniz.";
                Log(
                    "BEKO FAILED",
                    "type=" + _callbackType + " status=" + _callbackStatus +
                    (cancelled ? " CANCELLED" : "") +
                    " raw=" + _callbackMessage,
                    basket.basketID);
            }

            return result;
        }

        /// <summary>
        /// Maps the three supported key names to the stored callback fields; any other name returns
        /// null.
        /// </summary>
        private string ReadCallbackField(string name)
        {
            if (name == "receiptNo")
            {
                return _callbackReceiptNo;
            }

            if (name == "zNo")
            {
                return _callbackZNo;
            }

            if (name == "UUID")
            {
                return _callbackUuid;
            }

            return null;
        }

        /// <summary>
        /// Builds a sale basket. Each line is matched to a device section by tax rate or by an
        /// explicit section number, amounts are converted to whole kuruş, and the tenders are
        /// checked against the sale total. The first failing line or tender check aborts the whole
        /// basket with its error.
        /// </summary>
        private bool TryBuildBasket(
            IList<BekoSaleLine> lines,
            decimal cashAmount,
            decimal cardAmount,
            decimal saleTotal,
            out BekoBasket basket,
            out string error)
        {
            basket = null;
            error = "";
            if (lines == null || lines.Count == 0)
            {
                error = "Sepet boş.";
                return false;
            }

            // The sections are read once per basket and reused for every line.
            List<BekoSectionInfo> deviceSections;
            if (!TryLoadDeviceSections(out deviceSections, out error))
            {
                return false;
            }

            List<BekoItem> items = new List<BekoItem>();
            foreach (BekoSaleLine line in lines)
            {
                // Null lines are skipped; if every line is null, the empty-items check below
                // rejects the basket.
                if (line == null)
                {
                    continue;
                }

                BekoSectionInfo section;
                if (!TryResolveSection(line, line.ProductName, deviceSections, out section, out error))
                {
                    return false;
                }

                // A quantity of zero or less is sent as 1, and a missing line total is rebuilt
                // from the unit price: quantity 2 at 7.50 with LineTotal 0 gives 15.00.
                decimal qty = line.Quantity > 0 ? line.Quantity : 1m;
                decimal lineTotal = line.LineTotal > 0 ? line.LineTotal : line.UnitPrice * qty;
                // The unit price is derived from the line total so that the device total matches
                // the line.
                decimal unitPrice = qty == 0m ? lineTotal : lineTotal / qty;
                // With 10.00 for 3 units, the unit price 3.3333 becomes 333 kuruş here; the split
                // below then decides whether that rounded value is kept.
                long priceMinor = ToKurus(unitPrice);
                // A whole quantity whose line total does not divide into kuruş goes out as two
                // items: all units but one at the lower unit price, and the last unit carrying the
                // remainder. For example, 10.00 for 3 units becomes 2 × 333 and 1 × 334 kuruş.
                long lineMinor = ToKurus(lineTotal);
                long lastUnitMinor = 0;
                // The split applies only to whole quantities above 1. With 1.00 for 3 units, 100 %
                // 3 = 1, so priceMinor = 33, lastUnitMinor = 100 - 33 × 2 = 34, and the main
                // item's quantity drops to 2. Fractional quantities keep the rounded unit price
                // from above.
                if (qty > 1m && qty == decimal.Truncate(qty) && lineMinor % (long)qty != 0)
                {
                    priceMinor = lineMinor / (long)qty;
                    lastUnitMinor = lineMinor - priceMinor * ((long)qty - 1);
                    qty -= 1m;
                }

                // A blank product name is sent as "-".
                string safeName = (line.ProductName ?? "").Trim();
                if (string.IsNullOrEmpty(safeName))
                {
                    safeName = "-";
                }

                // The price goes out in kuruş and the quantity in thousandths: 2 units are sent as
                // 2000. Section number, tax and VAT id are copied from the matched device section.
                BekoItem item = new BekoItem
                {
                    barcode = line.Barcode ?? "",
                    name = safeName,
                    pluNo = 0,
                    price = (int)priceMinor,
                    sectionNo = section.SectionNo,
                    taxPercent = section.TaxPercent,
                    type = 0,
                    unit = "Adet",
                    vatID = section.VatId,
                    limit = 0,
                    quantity = ToQuantity(qty),
                    paymentType = 0
                };
                items.Add(item);
                // The extra item repeats the product and section data with quantity 1 and the
                // remainder price, so the two items together add up to the line total.
                if (lastUnitMinor > 0)
                {
                    items.Add(new BekoItem
                    {
                        barcode = item.barcode,
                        name = item.name,
                        pluNo = 0,
                        price = (int)lastUnitMinor,
                        sectionNo = item.sectionNo,
                        taxPercent = item.taxPercent,
                        type = 0,
                        unit = item.unit,
                        vatID = item.vatID,
                        limit = 0,
                        quantity = ToQuantity(1m),
                        paymentType = 0
                    });
                }
            }

            if (items.Count == 0)
            {
                error = "Sepette gönderilecek kalem yok.";
                return false;
            }

            // The sale total is checked only after every line has been built, so a section
            // mismatch on a line is reported before an invalid total would be.
            long totalMinor = ToKurus(saleTotal);
            if (totalMinor <= 0)
            {
                error = "Satış tutarı geçersiz.";
                return false;
            }

            long cash = ToKurus(cashAmount);
            long card = ToKurus(cardAmount);
            if (cash < 0 || card < 0)
            {
                error = "Ödeme tutarları geçersiz.";
                return false;
            }

            if (cash == 0 && card == 0)
            {
                error = "Nakit veya kart tutarı belirtilmedi.";
                return false;
            }

            // Split tender must match the total exactly; cash alone may exceed the total and is
            // sent as received; card alone is forced to the total. For example, card 80.01 on a
            // sale of 80.00 is sent as 8000.
            if (cash > 0 && card > 0)
            {
                if (cash + card != totalMinor)
                {
                    error = "Parçalı ödeme toplamı satış tutarı ile uyuşmuyor.";
                    return false;
                }
            }
            else if (cash > 0 && card == 0)
            {
                if (cash < totalMinor)
                {
                    error = "Alınan nakit tutarı satış tutarından düşük olamaz.";
                    return false;
                }
            }
            else if (card > 0 && cash == 0 && card != totalMinor)
            {
                // Küsurat farklarını engelle: kart-only durumunda tüm tutarı kart kolonuna bas.
                card = totalMinor;
            }

            // Card is listed before cash in a sale basket, which is the reverse of the order in
            // the collection basket.
            List<BekoPaymentItem> payments = new List<BekoPaymentItem>();
            if (card > 0)
            {
                payments.Add(new BekoPaymentItem
                {
                    description = "KREDI KARTI",
                    amount = (int)card,
                    type = 3
                });
            }

            if (cash > 0)
            {
                payments.Add(new BekoPaymentItem
                {
                    description = "NAKIT",
                    amount = (int)cash,
                    type = 1
                });
            }

            // A sale basket uses document type 0 with no customer, info-receipt or tax-free
            // amount, unlike the collection basket.
            basket = new BekoBasket
            {
                basketID = Guid.NewGuid().ToString(),
                createInvoice = false,
                documentType = 0,
                taxFreeAmount = 0,
                isVoid = false,
                items = items,
                customerInfo = null,
                paymentItems = payments,
                adjust = null,
                infoReceiptInfo = null,
                isWayBill = false,
                note = null
            };
            return true;
        }

        /// <summary>
        /// Parses the JSON from getFiscalInfo with JavaScriptSerializer, where a JSON array can
        /// arrive as an ArrayList or an object[]. It returns the valid sections, or false with a
        /// fixed message when the hub is missing, the reply is blank, the shape is unexpected, no
        /// section is valid, or an exception occurs.
        /// </summary>
        private bool TryLoadDeviceSections(out List<BekoSectionInfo> sections, out string error)
        {
            sections = new List<BekoSectionInfo>();
            // The error is set before the first check so that every early return below carries the
            // same message.
            error = "BEKO X30 mali kısım bilgileri alınamadı.";
            if (_communication == null)
            {
                Log("BEKO KDV", "getFiscalInfo yok: communication null");
                return false;
            }

            try
            {
                string fiscalJson = _communication.getFiscalInfo();
                if (string.IsNullOrWhiteSpace(fiscalJson))
                {
                    Log("BEKO KDV", "getFiscalInfo boş döndü");
                    return false;
                }

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                Dictionary<string, object> root = serializer.Deserialize<Dictionary<string, object>>(fiscalJson);
                if (root == null || !root.ContainsKey("sections"))
                {
                    Log("BEKO KDV", "getFiscalInfo sections alanı yok");
                    return false;
                }

                // The receipt limit is read only so it can appear in the log line below.
                int receiptLimitMinor = ReadReceiptLimitMinor(root);

                IEnumerable sectionList = root["sections"] as ArrayList;
                if (sectionList == null)
                {
                    object[] arr = root["sections"] as object[];
                    if (arr != null)
                    {
                        sectionList = arr;
                    }
                }

                if (sectionList == null)
                {
                    Log("BEKO KDV", "getFiscalInfo sections çözülemedi");
                    return false;
                }

                foreach (object item in sectionList)
                {
                    Dictionary<string, object> dict = item as Dictionary<string, object>;
                    if (dict == null)
                    {
                        continue;
                    }

                    // A section whose number is missing, unreadable or not positive is skipped,
                    // since a later lookup could not use it.
                    int sectionNo = ReadInt(dict, "sectionNo");
                    if (sectionNo <= 0)
                    {
                        continue;
                    }

                    // When the first key spelling gives 0, the second spelling is tried, so a
                    // section reported as vatId still gets its id.
                    int vatId = ReadInt(dict, "vatID");
                    if (vatId == 0)
                    {
                        vatId = ReadInt(dict, "vatId");
                    }

                    sections.Add(new BekoSectionInfo
                    {
                        SectionNo = sectionNo,
                        TaxPercent = ReadInt(dict, "taxPercent"),
                        VatId = vatId,
                        Limit = ReadInt(dict, "limit"),
                        Name = ReadString(dict, "name")
                    });
                }

                if (sections.Count == 0)
                {
                    Log("BEKO KDV", "getFiscalInfo section listesi boş");
                    return false;
                }

                Log(
                    "BEKO KDV",
                    "getFiscalInfo sectionCount=" + sections.Count +
                    " receiptLimit=" + receiptLimitMinor +
                    " " + string.Join("; ", sections.Select(s =>
                        "s" + s.SectionNo +
                        "=%" + NormalizeTaxToPercent(s.TaxPercent) +
                        "/raw=" + s.TaxPercent +
                        "/vatID=" + s.VatId +
                        "/limit=" + s.Limit)));

                return true;
            }
            catch (Exception ex)
            {
                Log("BEKO KDV", "getFiscalInfo: " + ex.Message);
                error = "BEKO X30 mali kısım bilgileri alınamadı.";
                return false;
            }
        }

        /// <summary>
        /// Chooses the device section for a line. An explicit FiscalSectionNo must exist on the
        /// device and have the same tax rate as the product, with no fallback. Without one, the
        /// section with the lowest number among those with the product's tax rate is used.
        /// </summary>
        private bool TryResolveSection(
            BekoSaleLine line,
            string productName,
            List<BekoSectionInfo> deviceSections,
            out BekoSectionInfo matched,
            out string error)
        {
            matched = null;
            error = "";

            // The fraction of the rate is dropped by the int cast before normalising. A rate of 20
            // stays 20, and 2000 becomes 20.
            int productKdvPercent = NormalizeTaxToPercent((int)line.VatRate);
            int? requestedSection = line.FiscalSectionNo;
            if (requestedSection.HasValue)
            {
                BekoSectionInfo bySection = deviceSections.FirstOrDefault(s => s.SectionNo == requestedSection.Value);
                if (bySection == null)
                {
                    error =
                        "BEKO X30 üzerinde gönderilen mali kısım bulunamadı." +
                        Environment.NewLine + Environment.NewLine +
                        "Ürün: " + productName +
                        Environment.NewLine +
                        "Ürün KDV: %" + productKdvPercent +
                        Environment.NewLine +
                        "Gönderilen kısım: " + requestedSection.Value;
                    Log("BEKO KDV",
                        "Ürün: " + productName +
                        " Ürün KDV: %" + productKdvPercent +
                        " Gönderilen Kısım: " + requestedSection.Value +
                        " X30 Kısım: yok");
                    return false;
                }

                int bekoKdvPercent = NormalizeTaxToPercent(bySection.TaxPercent);
                if (bekoKdvPercent != productKdvPercent)
                {
                    error =
                        "Ürün KDV oranı ile BEKO X30 mali kısım KDV oranı uyuşmuyor." +
                        Environment.NewLine + Environment.NewLine +
                        "Ürün: " + productName +
                        Environment.NewLine +
                        "Ürün KDV: %" + productKdvPercent +
                        Environment.NewLine +
                        "Gönderilen kısım: " + requestedSection.Value +
                        Environment.NewLine +
                        "X30 kısım KDV: %" + bekoKdvPercent +
                        Environment.NewLine + Environment.NewLine +
                        "Ürün grubundaki yazarkasa kısmını, ürün KDV oranı ile aynı olan kısma alın.";
                    Log("BEKO KDV",
                        "Ürün: " + productName +
                        " Ürün KDV: %" + productKdvPercent +
                        " Gönderilen Kısım: " + requestedSection.Value +
                        " X30 Kısım KDV: %" + bekoKdvPercent);
                    return false;
                }

                matched = bySection;
                Log(
                    "BEKO KDV",
                    "eşleşme (departmanNo) ürün=" + productName +
                    " kdv=%" + productKdvPercent +
                    " sectionNo=" + matched.SectionNo +
                    " taxPercent=" + matched.TaxPercent);
                return true;
            }

            // When several sections share the product's rate, ordering by number makes the choice
            // repeatable: with sections 3 and 5 both at 20, section 3 is used.
            List<BekoSectionInfo> sameTax = deviceSections
                .Where(s => NormalizeTaxToPercent(s.TaxPercent) == productKdvPercent)
                .OrderBy(s => s.SectionNo)
                .ToList();

            if (sameTax.Count == 0)
            {
                error =
                    "BEKO X30 üzerinde ürünün KDV oranına uygun mali kısım bulunamadı." +
                    Environment.NewLine + Environment.NewLine +
                    "Ürün: " + productName +
                    Environment.NewLine +
                    "Ürün KDV: %" + productKdvPercent;
                Log("BEKO KDV",
                    "Ürün: " + productName + " Ürün KDV: %" + productKdvPercent + " eşleşen section yok");
                return false;
            }

            matched = sameTax[0];
            if (sameTax.Count > 1)
            {
                Log(
                    "BEKO KDV",
                    "aynı KDV %" + productKdvPercent + " için " + sameTax.Count +
                    " section; seçilen sectionNo=" + matched.SectionNo);
            }
            else
            {
                Log(
                    "BEKO KDV",
                    "eşleşme (taxPercent) ürün=" + productName +
                    " kdv=%" + productKdvPercent +
                    " sectionNo=" + matched.SectionNo +
                    " taxPercent=" + matched.TaxPercent);
            }

            return true;
        }

        /// <summary>
        /// A missing, null or unconvertible value reads as 0, and callers treat 0 as absent.
        /// Convert.ToInt32 also accepts numeric strings such as "5".
        /// </summary>
        private static int ReadInt(Dictionary<string, object> dict, string key)
        {
            if (dict == null || !dict.ContainsKey(key) || dict[key] == null)
            {
                return 0;
            }

            try
            {
                return Convert.ToInt32(dict[key]);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Follows the same rules as ReadInt for the top-level receiptLimit key; the value only
        /// reaches the log.
        /// </summary>
        private static int ReadReceiptLimitMinor(Dictionary<string, object> root)
        {
            if (root == null || !root.ContainsKey("receiptLimit") || root["receiptLimit"] == null)
            {
                return 0;
            }

            try
            {
                return Convert.ToInt32(root["receiptLimit"]);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// The id is appended after a space, so a call without an id leaves a trailing space on the
        /// line.
        /// </summary>
        private void Log(string tag, string message, string id = null)
        {
            YazarkasaStartupLog.Write(tag + ": " + message + " " + id);
        }

        /// <summary>
        /// Values of 100 or more are taken as hundredths: 1800 becomes 18 and 2000 becomes 20,
        /// while 18 stays 18. The integer division drops any remainder, so 1850 also gives 18.
        /// </summary>
        private static int NormalizeTaxToPercent(int kdv)
        {
            if (kdv >= 100)
            {
                return kdv / 100;
            }

            return kdv;
        }

        /// <summary>
        /// Rounds half away from zero to whole kuruş: 12.345 becomes 1234.5 and then 1235, and
        /// -0.005 becomes -1.
        /// </summary>
        private static long ToKurus(decimal amount)
        {
            return (long)Math.Round(amount * 100m, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Quantities are expressed in thousandths with half-away rounding: 1.5 becomes 1500, and
        /// 0.3335 becomes 333.5 and then 334.
        /// </summary>
        private static int ToQuantity(decimal quantity)
        {
            return (int)Math.Round(quantity * 1000m, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Clears every field that OnSerialIn writes, so WaitCallback can tell a new callback from
        /// an earlier one.
        /// </summary>
        private void ResetCallback()
        {
            _callbackReady = false;
            _callbackType = null;
            _callbackStatus = null;
            _callbackMessage = null;
            _callbackSuccess = null;
            _callbackReceiptNo = null;
            _callbackZNo = null;
            _callbackUuid = null;
        }

        /// <summary>
        /// The test is a case-insensitive substring match, so any message that contains the word
        /// counts, wherever it appears.
        /// </summary>
        private static bool IsCancelledCallbackMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            return message.IndexOf("iptal", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// This overload stops as soon as any callback type is stored, without waiting for
        /// _callbackReady, and it polls every 200 ms against the wall clock.
        /// </summary>
        private bool WaitCallback(TimeSpan timeout)
        {
            DateTime deadline = DateTime.Now.Add(timeout);
            while (DateTime.Now < deadline)
            {
                if (_callbackType.HasValue)
                {
                    return true;
                }

                Thread.Sleep(200);
                Application.DoEvents();
            }

            return false;
        }

        /// <summary>
        /// Returns null for null and ToString() for anything else.
        /// </summary>
        private static string ReadString(object obj)
        {
            if (obj == null)
            {
                return null;
            }

            return obj.ToString();
        }

        /// <summary>
        /// Does nothing without a hub handle, so it must follow a successful EnsureHub.
        /// </summary>
        private void SetupCallbacks()
        {
            if (_communication == null)
            {
                return;
            }

            _communication.setDeviceStateCallback(_deviceStateCallback);
            _communication.setSerialInCallback(_serialInCallback);
        }

        /// <summary>
        /// Polls the connection flag in 100 ms steps and counts sleep time only, so an 800 ms
        /// timeout means at most 8 sleeps. Application.DoEvents processes pending window messages
        /// between sleeps, which keeps the UI thread responsive during the wait.
        /// </summary>
        private void WaitConnected(int timeout)
        {
            int waited = 0;
            int step = 100;
            while (!_connected && waited < timeout)
            {
                Thread.Sleep(step);
                waited += step;
                Application.DoEvents();
            }
        }

        /// <summary>
        /// A blank id is never written, so the last stored id survives a connection that did not
        /// report one.
        /// </summary>
        private void PersistLastDeviceId()
        {
            if (!string.IsNullOrWhiteSpace(DeviceId))
            {
                YazarkasaIniStore.SaveBekoLastDeviceId(DeviceId);
            }
        }

        private string DisplayId()
        {
            return DeviceId;
        }

        /// <summary>
        /// Uses null-conditional invocation, so nothing happens when no handler is attached.
        /// </summary>
        private void RaiseDeviceState(bool connected, string id)
        {
            DeviceStateChanged?.Invoke(connected, id);
        }

        /// <summary>
        /// Reuses an open handle. Otherwise it asks for the "BekoX30" hub and then for the
        /// "YazarkasaPOS" hub. The first failure is discarded, and only the second exception's
        /// message is returned.
        /// </summary>
        private bool EnsureHub(out string error)
        {
            error = "";
            if (_communication != null)
            {
                return true;
            }

            try
            {
                _communication = POSCommunication.getInstance("BekoX30");
                return true;
            }
            catch (Exception)
            {
                try
                {
                    _communication = POSCommunication.getInstance("YazarkasaPOS");
                    return true;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Needs both _callbackReady and _callbackType. OnSerialIn stores the type first and sets
        /// the ready flag last, so the loop returns only after the callback has finished writing. A
        /// 30000 ms timeout means up to 300 polls of 100 ms.
        /// </summary>
        private bool WaitCallback(int timeoutMs, out string message)
        {
            message = "";
            int waited = 0;
            int step = 100;
            while (waited < timeoutMs)
            {
                if (_callbackReady && _callbackType.HasValue)
                {
                    return true;
                }

                Thread.Sleep(step);
                waited += step;
                Application.DoEvents();
            }

            message = "BEKO X30 mali sonuç yanıtı zaman aşımına uğradı (callback timeout).";
            return false;
        }

        /// <summary>
        /// Returns null for a missing key or a null value, and otherwise the value's ToString(), so
        /// numbers such as receipt numbers come back as text.
        /// </summary>
        private static string ReadString(Dictionary<string, object> dict, string key)
        {
            if (dict != null && dict.ContainsKey(key))
            {
                return dict[key] == null ? null : dict[key].ToString();
            }

            return null;
        }

        /// <summary>
        /// Mirrors the device state into the flag, the phase and the event. A blank id keeps the
        /// previous DeviceId, while listeners still receive the raw id as given. Exceptions are
        /// logged and not rethrown into the hub.
        /// </summary>
        private void OnDeviceStateChanged(bool isConnected, [MarshalAs(UnmanagedType.BStr)] string id)
        {
            try
            {
                _connected = isConnected;
                if (!string.IsNullOrWhiteSpace(id))
                {
                    DeviceId = id;
                }

                if (isConnected)
                {
                    LastPhase = PhaseConnected;
                    PersistLastDeviceId();
                }
                else
                {
                    LastPhase = PhaseDisconnected;
                }

                RaiseDeviceState(isConnected, id);
                Log("BEKO DEVICE", "connected=" + isConnected + " id=" + DisplayId());
            }
            catch (Exception ex)
            {
                Log("BEKO DEVICE", "callback: " + ex.Message);
            }
        }

        /// <summary>
        /// Records every serial-in message. The type is stored first; a type 3 message is parsed
        /// for status, message and receipt data; type 9 gets a fixed failure; any other type only
        /// sets the ready flag. In that last case status and success stay null, so
        /// SendPreparedBasket treats it as a failure.
        /// </summary>
        private void OnSerialIn(int type, [MarshalAs(UnmanagedType.BStr)] string value)
        {
            try
            {
                Log("BEKO CALLBACK RAW", "type=" + type + " raw=" + value);
                _callbackType = type;
                if (type == 3)
                {
                    string msg = "";
                    // The status defaults to -1, so a blank value or JSON without a status key
                    // ends up as a failed result.
                    int status = -1;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        try
                        {
                            JavaScriptSerializer serializer = new JavaScriptSerializer();
                            Dictionary<string, object> parsed =
                                serializer.Deserialize<Dictionary<string, object>>(value);
                            if (parsed != null)
                            {
                                if (parsed.ContainsKey("status") && parsed["status"] != null)
                                {
                                    // If TryParse fails, status is set back to -1, so a
                                    // non-numeric status field counts as failure.
                                    if (!int.TryParse(parsed["status"].ToString(), out status))
                                    {
                                        status = -1;
                                    }
                                }
                                if (parsed.ContainsKey("message") && parsed["message"] != null)
                                {
                                    msg = parsed["message"].ToString();
                                }

                                // The receipt fields are stored whatever the status is, but
                                // SendPreparedBasket reads them only on success.
                                _callbackReceiptNo = ReadString(parsed, "receiptNo");
                                _callbackZNo = ReadString(parsed, "zNo");
                                _callbackUuid = ReadString(parsed, "UUID");
                            }
                        }
                        catch (Exception ex)
                        {
                            Log("BEKO PARSE ERR", ex.Message);
                            status = -1;
                        }
                    }

                    _callbackStatus = status;
                    _callbackSuccess = status == 0;
                    _callbackMessage = msg;
                    _callbackReady = true;
                    Log("BEKO CALLBACK", "type=3 status=" + status +
                        " receiptNo=" + _callbackReceiptNo +
                        " zNo=" + _callbackZNo +
                        " msg=" + msg);
                }
                else if (type == 9)
                {
                    _callbackStatus = -1;
                    _callbackSuccess = false;
                    _callbackMessage = "Sepet işlenemedi";
                    _callbackReady = true;
                    Log("BEKO CALLBACK", "type=9 basket not processed");
                }
                else
                {
                    _callbackReady = true;
                }
            }
            catch (Exception ex)
            {
                Log("BEKO CALLBACK EX", ex.Message);
                _callbackReady = true;
            }
        }
    }
}
