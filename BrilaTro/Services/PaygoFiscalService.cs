/*
 * Wraps one shared PAYGO_OKC native object so the rest of the application can drive the fiscal
 * cash register through a single instance. The native object is created once, with logging, and
 * reused. The instance handles the CommConfig.ini file, serial or TCP connect with an echo,
 * pairing, cashier login and logout, device departments and VAT rates, fiscal receipts with
 * payments, cancelling an open receipt, and X and Z reports. Calls share the native object, the
 * IsCashierLoggedIn flag, a static section-to-VAT map filled from the last department list, and
 * the FiscalDiagnosticLog sale correlation. A typical session is: connect (and pair if the device
 * asks), log the cashier in, then print receipts. Reports go through login, admin mode and print,
 * and RestoreSaleModeAfterReport returns the device to sale mode.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using PAYGO_OKC;

namespace BrilaTro.Services
{
    /// <summary>
    /// PAYGO_OKC üzerinden tek seferlik açıp yeniden kullanılan fiscal servis.
    /// </summary>
    public sealed class PaygoFiscalService
    {
        /// <summary>
        /// Lazily created single instance; it is set only inside the lock in Instance and is never
        /// cleared.
        /// </summary>
        private static PaygoFiscalService _instance;
        /// <summary>
        /// Guards creation of _instance and the HasInstance read.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Guards only the reference swap and lookups of _sectionVatPercent. The map itself is
        /// rebuilt off-lock and then replaced whole, so a reader always sees a complete map.
        /// </summary>
        private static readonly object SectionVatLock = new object();
        /// <summary>
        /// Son çekilen departman listesindeki Kısım → KDV %; satır tutarı hesaplamaları rapor ile aynı kaynaktan beslenir.
        /// </summary>
        private static Dictionary<int, decimal> _sectionVatPercent =
            new Dictionary<int, decimal>();

        /// <summary>
        /// The one native driver object. Every device command, and LastStatus, goes through it, so
        /// the status a method reads always belongs to the most recent call on this object.
        /// </summary>
        private readonly PAYGO_OKC.PAYGO_OKC _paygo;

        /// <summary>
        /// Used by CashierLogin when no id is passed. RestoreSaleModeAfterReport and the report
        /// path always log in with these values.
        /// </summary>
        public const string DefaultCashierId = "00";
        public const string DefaultCashierPwd = "0000";

        /// <summary>Ek-1 ChangeEcrMode kodları.</summary>
        public const string EcrModeAdmin = "03";
        /// <summary>
        /// Sale mode is set back after reports by ChangeEcrToSale. Admin mode is set before reports
        /// by ChangeEcrToAdmin.
        /// </summary>
        public const string EcrModeSale = "02";

        /// <summary>Nakit yazar kasa ödeme tipi (Ek-1 PaymentType).</summary>
        public const string PaymentTypeCash = "01 - Cash";

        /// <summary>Kredi kartı DoPayment için.</summary>
        public const string PaymentTypeCreditCard = "02 - Credit card";

        /// <summary>
        /// Private, so Instance is the only way to build the service and the native object is
        /// created at most once per process.
        /// </summary>
        private PaygoFiscalService()
        {
            // Switches the process working directory to the application folder before the native
            // object is created, so relative paths used from here on resolve against that folder.
            // Any failure is ignored and the old directory is kept.
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                if (!string.IsNullOrWhiteSpace(baseDir))
                    Directory.SetCurrentDirectory(baseDir);
            }
            catch { }

            // Created before logging is set up. A throw here propagates out of Instance and leaves
            // _instance null, so the next Instance call tries again.
            _paygo = new PAYGO_OKC.PAYGO_OKC(false);
            try
            {
                // Device logging goes to the application's log folder, which is created if it is
                // missing.
                string logDir = LocalAppDataBootstrap.LogsDirectory;
                Directory.CreateDirectory(logDir);
                _paygo.paygo_SetLogStatus(true, logDir);
            }
            catch
            {
                // If the folder or the log call fails, logging is switched off instead. A failure
                // of that call is also swallowed, so construction never fails because of logging.
                try { _paygo.paygo_SetLogStatus(false, string.Empty); } catch { }
            }
        }

        /// <summary>
        /// Double-checked creation: the cheap null test avoids the lock once the instance exists,
        /// and the second test inside the lock stops two threads from each building a native
        /// object.
        /// </summary>
        public static PaygoFiscalService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (Sync)
                    {
                        if (_instance == null)
                            _instance = new PaygoFiscalService();
                    }
                }

                return _instance;
            }
        }

        /// <summary>Satış sonrası menüleri otomatik açmak için; COM başlatılmaz.</summary>
        public static bool HasInstance
        {
            // Reads the field under the same lock as creation, and never creates the instance, so
            // callers can check for an existing connection without starting the native layer.
            get { lock (Sync) { return _instance != null; } }
        }

        /// <summary>
        /// Exposes the raw native object. Calls made through it also change ReturnStatus, and so
        /// change what LastStatus reports to this service.
        /// </summary>
        public PAYGO_OKC.PAYGO_OKC Native
        {
            get { return _paygo; }
        }

        public string LastStatus
        {
            get
            {
                // ReturnStatus is the status of the last native call. A null value or a throwing
                // getter both read as an empty string, which every PaygoStatusCodes check here
                // then receives.
                try { return _paygo.ReturnStatus ?? string.Empty; }
                catch { return string.Empty; }
            }
        }

        /// <summary>
        /// Oturum önceden açılmış olsa bile yazı kasa kapalı/yeniden başlatılmış olabilir.
        /// ChangeEcrMode gibi komutlar cihazda cashier session ister; true güvenilir değil.
        /// </summary>
        public bool IsCashierLoggedIn { get; private set; }

        /// <summary>
        /// Only resets the local flag. It sends nothing to the device.
        /// </summary>
        public void ClearCashierSession()
        {
            IsCashierLoggedIn = false;
        }

        /// <summary>
        /// Bağlantı, eşleşme, kasiyer, ödeme veya iptal adımlarından birinin başarılı durum kodu mu.
        /// </summary>
        public static bool IsLikelySuccess(string status)
        {
            // True if the status matches any one of six step-specific success checks, so it cannot
            // tell which step succeeded. Callers that need a specific step use the matching
            // PaygoStatusCodes check, as the methods below do.
            return PaygoStatusCodes.IsConnectPaired(status)
                   || PaygoStatusCodes.IsPairSuccess(status)
                   || PaygoStatusCodes.IsCashierLoginSuccess(status)
                   || PaygoStatusCodes.IsCashierLogoutSuccess(status)
                   || PaygoStatusCodes.IsPaymentAccepted(status)
                   || PaygoStatusCodes.IsReceiptVoidSuccess(status);
        }

        /// <summary>Geriye dönük alias — CONNECT adımı için IsLikelySuccess kullanın.</summary>
        public static bool IsConnectSuccess(string status)
        {
            // Uses PaygoStatusCodes.IsConnectSuccess, while BuildConnectResult decides connect
            // success with IsConnectPaired.
            return PaygoStatusCodes.IsConnectSuccess(status);
        }

        /// <summary>
        /// Cihaz üreticisi, modül ve cihaz kimliği; boşsa varsayılanlar kullanılır.
        /// </summary>
        public void SetDeviceInfo(string vendor, string module, string deviceId)
        {
            // Each blank argument is replaced by its built-in default; other values are trimmed
            // before being sent.
            _paygo.paygo_SetDeviceInfo(
                string.IsNullOrWhiteSpace(vendor) ? "NewLand" : vendor.Trim(),
                string.IsNullOrWhiteSpace(module) ? "EXTDEVICEDLL" : module.Trim(),
                string.IsNullOrWhiteSpace(deviceId) ? "001009" : deviceId.Trim());
        }

        /// <summary>
        /// Asks the native layer for its current communication settings. If the call throws, the
        /// exception propagates after both buffers are freed.
        /// </summary>
        public PaygoCommConfig ReadCommunicateConfig()
        {
            // Defaults the result has if a native field comes back empty: type 1 and port 41200.
            var c = new PaygoCommConfig
            {
                CommType = 1,
                SerialPort = string.Empty,
                ServerAddr = string.Empty,
                ServerPort = 41200
            };
            IntPtr serialPtr = IntPtr.Zero;
            IntPtr addrPtr = IntPtr.Zero;
            try
            {
                int ct = 1;
                int port = 41200;
                // Each 100-byte unmanaged buffer receives one ANSI string from the native call.
                serialPtr = Marshal.AllocHGlobal(100);
                addrPtr = Marshal.AllocHGlobal(100);
                _paygo.paygo_GetCommunicateConfig(ref ct, serialPtr, addrPtr, ref port);
                c.CommType = ct;
                c.SerialPort = Marshal.PtrToStringAnsi(serialPtr) ?? string.Empty;
                c.ServerAddr = Marshal.PtrToStringAnsi(addrPtr) ?? string.Empty;
                // A zero or negative port from the device is replaced by 41200, matching the
                // default used across this class.
                c.ServerPort = port > 0 ? port : 41200;
            }
            finally
            {
                // The buffers are freed in finally, so they are released even when the native call
                // or the string conversion throws.
                if (serialPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(serialPtr);
                if (addrPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(addrPtr);
            }

            return c;
        }

        /// <summary>
        /// Writes CommConfig.ini first and only then applies the settings to the native object. If
        /// the file write throws, the native settings are left unchanged.
        /// </summary>
        public void SaveCommunicateConfig(
            bool serial,
            string serialPort,
            string serverAddr,
            int serverPort)
        {
            // Same port rule as WriteCommConfigFile and ReadCommunicateConfig: zero or negative
            // becomes 41200.
            if (serverPort <= 0)
                serverPort = 41200;

            serialPort = (serialPort ?? string.Empty).Trim();
            serverAddr = (serverAddr ?? string.Empty).Trim();

            WriteCommConfigFile(serial, serialPort, serverAddr, serverPort);

            // Communication type code: 1 for serial, 2 for TCP. WriteCommConfigFile writes the
            // same mapping as COMMTYPE.
            int ct = serial ? 1 : 2;
            _paygo.paygo_SetCommunicateConfig(ct, serialPort, serverAddr, serverPort);
        }

        /// <summary>
        /// Uygulama dizinindeki CommConfig.ini yolu.
        /// </summary>
        public static string CommConfigExePath
        {
            // Built from the application base directory, not from the working directory, although
            // the constructor sets the two to the same place.
            get
            {
                return Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory ?? string.Empty,
                    "CommConfig.ini");
            }
        }

        /// <summary>
        /// Always replaces the whole file with a single [COMMUNICATE] section holding four keys.
        /// Numbers are written with the invariant culture so the port never gets group separators.
        /// </summary>
        public static void WriteCommConfigFile(
            bool serial,
            string serialPort,
            string serverAddr,
            int serverPort)
        {
            if (serverPort <= 0)
                serverPort = 41200;

            int ct = serial ? 1 : 2;
            // For example, serial on COM3 with port 0 writes COMMTYPE=1, SERIALPORT=COM3, an empty
            // SERVERADDR and SERVERPORT=41200.
            string body =
                "[COMMUNICATE]" + Environment.NewLine
                + "COMMTYPE=" + ct.ToString(CultureInfo.InvariantCulture) + Environment.NewLine
                + "SERIALPORT=" + (serialPort ?? string.Empty).Trim() + Environment.NewLine
                + "SERVERADDR=" + (serverAddr ?? string.Empty).Trim() + Environment.NewLine
                + "SERVERPORT=" + serverPort.ToString(CultureInfo.InvariantCulture) + Environment.NewLine;

            WriteCommConfigText(CommConfigExePath, body);
        }

        /// <summary>
        /// Uygulama dizinindeki CommConfig.ini içindeki SERIALPORT değeri.
        /// </summary>
        public static string ReadSerialPortFromCommConfigFile()
        {
            // ReadIniKey already returns an empty string for a missing file or key, so the only
            // extra work here is trimming.
            string serialPort = ReadIniKey(CommConfigExePath, "SERIALPORT");
            if (!string.IsNullOrWhiteSpace(serialPort))
                return serialPort.Trim();

            return string.Empty;
        }

        /// <summary>
        /// Returns false only when the file does not exist, leaving the outputs at TCP, empty port
        /// and address, and port text "41200". When the file exists it returns true even if every
        /// key is missing.
        /// </summary>
        public static bool TryReadCommunicateConfigFile(
            out bool serial,
            out string serialPort,
            out string serverAddr,
            out string serverPort)
        {
            serial = false;
            serialPort = string.Empty;
            serverAddr = string.Empty;
            // The port stays text and is not checked. A non-empty SERVERPORT value replaces the
            // default as written.
            serverPort = "41200";

            if (!File.Exists(CommConfigExePath))
                return false;

            serialPort = (ReadIniKey(CommConfigExePath, "SERIALPORT") ?? string.Empty).Trim();
            serverAddr = (ReadIniKey(CommConfigExePath, "SERVERADDR") ?? string.Empty).Trim();
            string pl = (ReadIniKey(CommConfigExePath, "SERVERPORT") ?? string.Empty).Trim();
            if (pl.Length > 0)
                serverPort = pl;

            // A numeric COMMTYPE means serial only when it is 1, so 2 or any other number means
            // TCP. Non-numeric text means serial only for RS232 or SERIAL in any letter case, and
            // otherwise TCP.
            string ct = (ReadIniKey(CommConfigExePath, "COMMTYPE") ?? string.Empty).Trim();
            int ic;
            if (int.TryParse(ct, NumberStyles.Integer, CultureInfo.InvariantCulture, out ic))
                serial = ic == 1;
            else
                serial = string.Equals(ct, "RS232", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(ct, "SERIAL", StringComparison.OrdinalIgnoreCase);

            return true;
        }

        /// <summary>
        /// A blank path is ignored silently. Otherwise the parent folder is created if needed and
        /// the file is overwritten.
        /// </summary>
        private static void WriteCommConfigText(string path, string body)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // UTF8Encoding(false) writes no byte-order mark, so the first line of the file starts
            // directly with [COMMUNICATE].
            File.WriteAllText(path, body, new UTF8Encoding(false));
        }

        /// <summary>Satır başındaki "anahtar=" eşleşmesiyle INI değeri okur.</summary>
        private static string ReadIniKey(string path, string key)
        {
            // Section headers are not considered. The first matching line anywhere in the file
            // wins.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return string.Empty;

            // Any read error returns an empty string, the same as a missing key, so callers cannot
            // tell the two apart.
            try
            {
                string[] lines = File.ReadAllLines(path);
                foreach (string line in lines)
                {
                    string t = (line ?? string.Empty).Trim();
                    // The match is case-insensitive and needs the key immediately followed by "=".
                    // A line such as " serialport = COM3" does not match because of the space
                    // before "=", while "serialport=COM3 " returns "COM3".
                    if (t.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                        return t.Substring(key.Length + 1).Trim();
                }
            }
            catch { return string.Empty; }

            return string.Empty;
        }

        /// <summary>
        /// Logs START, opens the serial link and runs the echo in one native call, then derives
        /// success from the status the call leaves behind.
        /// </summary>
        public PaygoConnectResult OpenSerialAndEcho(string serialPort, string serverAddr, string serverPort)
        {
            FiscalDiagnosticLog.Info(
                "PAYGO", "CONNECT", "START",
                PaygoConnectData("SERIAL", serialPort, serverAddr, serverPort));

            PAYGO_OKC.PAYGO_OKC.EchoRspParams rsp = default(PAYGO_OKC.PAYGO_OKC.EchoRspParams);
            try
            {
                // Null arguments become empty strings, and a null port becomes "41200", so the
                // native call never receives null text.
                _paygo.paygo_OpenSerialPortAndGMP3Echo_ToDevice(
                    serialPort ?? string.Empty,
                    serverAddr ?? string.Empty,
                    serverPort ?? "41200",
                    ref rsp);
            }
            catch (Exception ex)
            {
                // A native exception is logged with the connection details and then rethrown
                // unchanged. No result object is built in that case.
                FiscalDiagnosticLog.Exception(
                    "PAYGO", "CONNECT", ex,
                    PaygoConnectData("SERIAL", serialPort, serverAddr, serverPort));
                throw;
            }

            // LastStatus is read after the call, so it reflects this echo. TranStatus from the
            // response travels with the result as DocumentStatus.
            var result = BuildConnectResult(LastStatus, "SERIAL", rsp.TranStatus);
            LogPaygoConnectOutcome(
                result, rsp.InternalErrNum, rsp.TranStatus,
                PaygoConnectData("SERIAL", serialPort, serverAddr, serverPort));
            return result;
        }

        /// <summary>
        /// Same flow as OpenSerialAndEcho but uses the TCP open-and-echo call. The serial port
        /// argument is still passed to the native call.
        /// </summary>
        public PaygoConnectResult OpenTcpAndEcho(string serialPort, string serverAddr, string serverPort)
        {
            FiscalDiagnosticLog.Info(
                "PAYGO", "CONNECT", "START",
                PaygoConnectData("TCP", serialPort, serverAddr, serverPort));

            PAYGO_OKC.PAYGO_OKC.EchoRspParams rsp = default(PAYGO_OKC.PAYGO_OKC.EchoRspParams);
            try
            {
                _paygo.paygo_OpenTcpIpAndGMP3Echo_ToDevice(
                    serialPort ?? string.Empty,
                    serverAddr ?? string.Empty,
                    serverPort ?? "41200",
                    ref rsp);
            }
            catch (Exception ex)
            {
                FiscalDiagnosticLog.Exception(
                    "PAYGO", "CONNECT", ex,
                    PaygoConnectData("TCP", serialPort, serverAddr, serverPort));
                throw;
            }

            var result = BuildConnectResult(LastStatus, "TCP", rsp.TranStatus);
            LogPaygoConnectOutcome(
                result, rsp.InternalErrNum, rsp.TranStatus,
                PaygoConnectData("TCP", serialPort, serverAddr, serverPort));
            return result;
        }

        private static PaygoConnectResult BuildConnectResult(string status, string mode, string documentStatus)
        {
            // A reachable but unpaired device is not Ok here. LogPaygoConnectOutcome records that
            // case as NEEDS_PAIR, and Gmp3Pair is the step that pairs.
            return new PaygoConnectResult
            {
                Ok = PaygoStatusCodes.IsConnectPaired(status),
                Mode = mode,
                Status = status,
                Message = PaygoStatusCodes.Describe("CONNECT", status),
                DocumentStatus = documentStatus
            };
        }

        /// <summary>
        /// Blank id or password fall back to the default cashier values. Only the id is written to
        /// the diagnostic log.
        /// </summary>
        public PaygoConnectResult CashierLogin(string cashierId = null, string cashierPwd = null)
        {
            string id = string.IsNullOrWhiteSpace(cashierId)
                ? DefaultCashierId
                : cashierId.Trim();

            FiscalDiagnosticLog.Info("PAYGO", "LOGIN", "START", "CashierId=" + id);

            PAYGO_OKC.PAYGO_OKC.CommonRspParams rsp = default(PAYGO_OKC.PAYGO_OKC.CommonRspParams);
            try
            {
                _paygo.paygo_CashierLogin_ToDevice(
                    id,
                    string.IsNullOrWhiteSpace(cashierPwd) ? DefaultCashierPwd : cashierPwd.Trim(),
                    ref rsp);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and rethrown, leaving IsCashierLoggedIn unchanged.
                FiscalDiagnosticLog.Exception("PAYGO", "LOGIN", ex, "CashierId=" + id);
                throw;
            }

            string status = LastStatus;
            bool ok = PaygoStatusCodes.IsCashierLoginSuccess(status);
            // Only a successful login sets the flag. A failed login leaves whatever value it had
            // before, so ForceCashierLogin clears it first.
            if (ok)
                IsCashierLoggedIn = true;

            string lineTech = PaygoTech(status, rsp.InternalErrNum, rsp.TranStatus);
            if (ok)
                FiscalDiagnosticLog.Info("PAYGO", "LOGIN", "SUCCESS", lineTech);
            else
                FiscalDiagnosticLog.Error("PAYGO", "LOGIN", "FAIL", lineTech);

            return new PaygoConnectResult
            {
                Ok = ok,
                Mode = "LOGIN",
                Status = status,
                Message = PaygoStatusCodes.Describe("LOGIN", status),
                DocumentStatus = rsp.TranStatus
            };
        }

        /// <summary>
        /// Not gated on the yazarkasa-active check.
        /// </summary>
        public PaygoConnectResult CashierLogout()
        {
            PAYGO_OKC.PAYGO_OKC.CommonRspParams rsp = default(PAYGO_OKC.PAYGO_OKC.CommonRspParams);
            // If this call throws, the exception propagates before the flag is cleared.
            _paygo.paygo_CashierLogout_ToDevice(ref rsp);
            string status = LastStatus;
            // Cleared whatever the device answered, so the service assumes no cashier session
            // after any logout that returns.
            IsCashierLoggedIn = false;
            return new PaygoConnectResult
            {
                Ok = PaygoStatusCodes.IsCashierLogoutSuccess(status),
                Mode = "LOGOUT",
                Status = status,
                Message = PaygoStatusCodes.Describe("LOGOUT", status),
                DocumentStatus = rsp.TranStatus
            };
        }

        /// <summary>
        /// CloseSerialPort and DisconnectTcp both end in the same CloseComm call, because the
        /// native layer has one close for either link.
        /// </summary>
        public void CloseSerialPort()
        {
            CloseComm();
        }

        public void DisconnectTcp()
        {
            CloseComm();
        }

        public void CloseComm()
        {
            try
            {
                // Errors from the native close are swallowed, so closing is always treated as
                // done.
                _paygo.paygo_CloseComm();
            }
            catch { }
            finally
            {
                // In finally, so every close attempt drops the local cashier session even when the
                // native close throws.
                IsCashierLoggedIn = false;
            }
        }

        /// <summary>
        /// Unlike the other commands, the status is trimmed here before it is tested and stored in
        /// the result.
        /// </summary>
        public PaygoConnectResult Gmp3Pair()
        {
            PAYGO_OKC.PAYGO_OKC.EchoRspParams rsp = default(PAYGO_OKC.PAYGO_OKC.EchoRspParams);
            _paygo.paygo_GMP3Pair_ToDevice(ref rsp);
            string status = (LastStatus ?? string.Empty).Trim();
            return new PaygoConnectResult
            {
                Ok = PaygoStatusCodes.IsPairSuccess(status),
                Mode = "PAIR",
                Status = status,
                Message = PaygoStatusCodes.Describe("PAIR", status),
                DocumentStatus = rsp.TranStatus
            };
        }

        /// <summary>Açık belgeyi iptal eder — ProcessType AA.</summary>
        public PaygoConnectResult CancelOpenReceipt()
        {
            // When Paygo is not the active yazarkasa, the method returns a failed result without
            // touching the device.
            if (!YazarkasaIniStore.IsPaygoYazarkasaActive())
                return new PaygoConnectResult { Ok = false, Mode = "VOID", Message = "Yazarkasa (Paygo) aktif değil." };

            // ProcessType AA with every item field empty. Only CollectionId and the free-text
            // format and alignment codes carry values.
            PAYGO_OKC.PAYGO_OKC.DoTransReqParams req = new PAYGO_OKC.PAYGO_OKC.DoTransReqParams
            {
                ProcessType = "AA",
                Amount = string.Empty,
                DepartmentId = string.Empty,
                PLUID = string.Empty,
                NonTaxId = string.Empty,
                Quantity = string.Empty,
                UnitPrice = string.Empty,
                Barcode = string.Empty,
                Rate = string.Empty,
                ItemName = string.Empty,
                TranId = string.Empty,
                CollectionId = "00",
                freeTextReqPrms = new PAYGO_OKC.PAYGO_OKC.FreeTextReqParams
                {
                    FreeText_Format = "01",
                    FreeText_Duzen = "01",
                    FreeText_Msg = string.Empty
                }
            };

            FiscalDiagnosticLog.Info(
                "PAYGO", "CANCEL_SALE", "START",
                "ProcessType=AA");
            PAYGO_OKC.PAYGO_OKC.DoTranRspParams rsp = default(PAYGO_OKC.PAYGO_OKC.DoTranRspParams);
            try
            {
                // Exceptions are logged under CANCEL_SALE and rethrown, so the diagnostic sale is
                // left open.
                _paygo.paygo_DoTran_ToDevice(req, ref rsp);
            }
            catch (Exception ex)
            {
                FiscalDiagnosticLog.Exception(
                    "PAYGO", "CANCEL_SALE", ex,
                    "ProcessType=AA");
                throw;
            }

            string status = LastStatus;
            bool ok = PaygoStatusCodes.IsReceiptVoidSuccess(status);
            // Receipt and Z numbers are added to the log line only when the device returned them.
            string lineTech = PaygoTech(
                status, rsp.InternalErrNum, rsp.TranStatus, rsp.ReceiptNum, rsp.ZNum);
            if (ok)
            {
                FiscalDiagnosticLog.Info(
                    "PAYGO", "CANCEL_SALE", "SUCCESS",
                    "ProcessType=AA; " + lineTech);
                // On success EndSale closes the diagnostic sale scope. The next sale then starts a
                // fresh correlation, because LogPaygoSaleStart and PrintReceiptDoPayment call
                // BeginSale only when the correlation id is "-".
                FiscalDiagnosticLog.EndSale();
            }
            else
            {
                FiscalDiagnosticLog.Error(
                    "PAYGO", "CANCEL_SALE", "FAIL",
                    "ProcessType=AA; " + lineTech);
            }

            return new PaygoConnectResult
            {
                Ok = ok,
                Mode = "VOID",
                Status = status,
                Message = PaygoStatusCodes.Describe("VOID", status),
                DocumentStatus = rsp.TranStatus
            };
        }

        /// <summary>
        /// Terminalde açık kasa belgesini iptal komutuyla kapatır.
        /// </summary>
        public PaygoConnectResult CancelCurrentSale()
        {
            // Plain alias; it has the same active check and the same logging as CancelOpenReceipt.
            return CancelOpenReceipt();
        }

        /// <summary>Yazarkasadaki departmanlar — GetDepList_ToDevice.</summary>
        public PaygoConnectResult GetDepartmentList(out IReadOnlyList<BrilaTro.Models.PaygoDepartmentRow> departmentRows)
        {
            // The out value is an empty list on every early return, never null.
            departmentRows = Array.Empty<BrilaTro.Models.PaygoDepartmentRow>();

            if (!YazarkasaIniStore.IsPaygoYazarkasaActive())
                return new PaygoConnectResult { Ok = false, Mode = "DEPLIST", Message = "Yazarkasa (Paygo) aktif değil." };

            PAYGO_OKC.PAYGO_OKC.GetDepListRspParams rsp = default(PAYGO_OKC.PAYGO_OKC.GetDepListRspParams);
            // Not wrapped in try/catch, so a native exception propagates, and in that case the
            // section VAT cache keeps its previous contents.
            _paygo.paygo_GetDepList_ToDevice(ref rsp);

            string status = LastStatus;
            departmentRows = ParseDepartmentRows(rsp.DepartmentInfo);
            // The cache is replaced on every successful device call, even with an empty list.
            // After an empty answer, TryGetSectionVatPercent returns null for every section until
            // the next successful fetch.
            UpdateSectionVatPercentCache(departmentRows);
            // Ok depends only on whether any rows were parsed, not on the status code. The status
            // is used only to describe the failure.
            bool haveList = departmentRows.Count > 0;
            return new PaygoConnectResult
            {
                Ok = haveList,
                Mode = "DEPLIST",
                Status = status,
                Message = haveList
                    ? "Departman listesi alındı."
                    : PaygoStatusCodes.Describe("DEPLIST", status),
                DocumentStatus = rsp.TranStatus
            };
        }

        /// <summary>
        /// Yazarkasaya bağlıyken KDV — <c>GetVatRates_ToDevice</c> (paygo_GetVatRates_ToDevice).
        /// Her oran 4 haneli; 100 ve üstü değerler /100 ile yüzde.
        /// </summary>
        public PaygoConnectResult GetVatRates(out IReadOnlyList<BrilaTro.Models.PaygoVatRateRow> vatRates)
        {
            // Empty list on early return. A native exception from the device call propagates.
            vatRates = Array.Empty<BrilaTro.Models.PaygoVatRateRow>();

            if (!YazarkasaIniStore.IsPaygoYazarkasaActive())
                return new PaygoConnectResult { Ok = false, Mode = "VATRATES", Message = "Yazarkasa (Paygo) aktif değil." };

            PAYGO_OKC.PAYGO_OKC.GetVatRatesRspParams rsp = default(PAYGO_OKC.PAYGO_OKC.GetVatRatesRspParams);
            _paygo.paygo_GetVatRates_ToDevice(ref rsp);

            string status = LastStatus;
            vatRates = ParseVatRates(rsp.VatRates);
            // Taken together with the next check, Ok ends up true exactly when at least one rate
            // was parsed; the internal error code then changes nothing.
            bool haveList = vatRates.Count > 0 || IsInternalOk(rsp.InternalErrNum, status);
            if (vatRates.Count == 0)
                haveList = false;
            return new PaygoConnectResult
            {
                Ok = haveList,
                Mode = "VATRATES",
                Status = status,
                Message = haveList
                    ? "KDV oranları alındı."
                    : PaygoStatusCodes.Describe("VATRATES", status),
                DocumentStatus = rsp.TranStatus
            };
        }

        /// <summary>
        /// The raw text is read as up to eight fixed 4-digit slots, and characters beyond the last
        /// full slot are ignored. For example, "0001080018002000" gives TaxId 1 = 1%, 2 = 8%, 3 =
        /// 18% and 4 = 20%.
        /// </summary>
        public static IReadOnlyList<BrilaTro.Models.PaygoVatRateRow> ParseVatRates(string vatRatesRaw)
        {
            string raw = (vatRatesRaw ?? string.Empty).Trim();
            if (raw.Length < 4)
                return Array.Empty<BrilaTro.Models.PaygoVatRateRow>();

            var list = new List<BrilaTro.Models.PaygoVatRateRow>();
            // At most eight slots, even when the text is longer.
            int maxTax = Math.Min(8, raw.Length / 4);
            for (int i = 0; i < maxTax; i++)
            {
                uint enc;
                if (!uint.TryParse(
                        raw.Substring(i * 4, 4),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out enc))
                    continue;

                list.Add(new BrilaTro.Models.PaygoVatRateRow
                {
                    TaxId = i + 1,
                    Percent = DecodeDeviceVatPercent(enc)
                });
            }

            return list;
        }

        /// <summary>Cihaz çoğu modelde %×100 (1800=%18); küçük değerler doğrudan yüzde.</summary>
        private static decimal DecodeDeviceVatPercent(uint encoded)
        {
            // Values of 100 and above are read as hundredths: 1800 becomes 18.00 and 850 becomes
            // 8.50. Values below 100 are taken as whole percents, so 1 stays 1 and 100 also gives
            // 1.00.
            if (encoded >= 100)
                return Math.Round(encoded / 100m, 2, MidpointRounding.AwayFromZero);
            return encoded;
        }

        /// <summary>Grup VAT % için yazarkasa TaxId seç (SetDeptTaxId).</summary>
        public static string MapGroupVatToTaxId(
            IReadOnlyList<BrilaTro.Models.PaygoVatRateRow> vatRates,
            decimal groupVatPercent)
        {
            // Null means no match, and SendProductGroupDepartments treats null as VAT missing on
            // the device.
            if (vatRates == null || vatRates.Count == 0)
                return null;

            // Both sides go through the same group VAT normalisation, so a group and a device rate
            // that normalise to the same value match.
            decimal target = ProductGroupLocalService.NormalizeGroupVatRate(groupVatPercent);
            foreach (var row in vatRates)
            {
                if (row == null)
                    continue;
                decimal p = ProductGroupLocalService.NormalizeGroupVatRate(row.Percent);
                // The first matching row wins. The second test also accepts a raw device percent
                // within 0.001 of the normalised target.
                if (p == target || Math.Abs(row.Percent - target) < 0.001m)
                    return row.TaxId.ToString(CultureInfo.InvariantCulture);
            }

            return null;
        }

        /// <summary>
        /// Departman KDV oranı — <c>SetDepartmentList_ToDevice</c> (paygo_SetDepList_ToDevice).
        /// vatGroup: GetVatRates TaxId (1–8).
        /// </summary>
        public PaygoConnectResult SetDepartment(
            string departmentId,
            string vatGroup,
            string itemName,
            decimal unitAmount,
            decimal limitAmount)
        {
            // When Paygo is not the active yazarkasa, the method returns a failed result without
            // touching the device.
            if (!YazarkasaIniStore.IsPaygoYazarkasaActive())
                return new PaygoConnectResult { Ok = false, Mode = "SETDEP", Message = "Yazarkasa (Paygo) aktif değil." };

            // Amounts are sent as whole kuruş text: a unit amount of 1 becomes "100" and a limit
            // of 12000 becomes "1200000". Department id and VAT group are trimmed and sent without
            // further checks.
            PAYGO_OKC.PAYGO_OKC.SetDepartmentListReqParams req = new PAYGO_OKC.PAYGO_OKC.SetDepartmentListReqParams
            {
                Amount = FormatPlainAmount(unitAmount),
                DepartmentId = (departmentId ?? string.Empty).Trim(),
                VatGroup = (vatGroup ?? string.Empty).Trim(),
                ItemName = TruncateDepartmentName(itemName),
                DepLimitAmount = FormatPlainAmount(limitAmount)
            };

            PAYGO_OKC.PAYGO_OKC.CommonRspParams rsp = default(PAYGO_OKC.PAYGO_OKC.CommonRspParams);
            // Not wrapped in try/catch, so a native exception propagates to the caller.
            _paygo.paygo_SetDepList_ToDevice(req, ref rsp);

            string status = LastStatus;
            // Success uses IsInternalOk, which looks at the internal error number first and only
            // then at the status text.
            bool ok = IsInternalOk(rsp.InternalErrNum, status);
            return new PaygoConnectResult
            {
                Ok = ok,
                Mode = "SETDEP",
                Status = status,
                Message = ok
                    ? "Kısım gönderildi."
                    : PaygoStatusCodes.Describe("SETDEP", status),
                DocumentStatus = rsp.TranStatus
            };
        }

        /// <summary>Aktif ürün gruplarından 1–8 Yazarkasa kısımlarını gönderir.</summary>
        public PaygoDepartmentSendResult SendProductGroupDepartments(
            IReadOnlyList<BrilaTro.Models.LocalProductGroup> groups,
            decimal limitTl)
        {
            // The result starts not Ok, so an early return reports failure with only Message, and
            // Status when set.
            var result = new PaygoDepartmentSendResult();
            if (!YazarkasaIniStore.IsPaygoYazarkasaActive())
            {
                result.Message = "Yazarkasa (Paygo) aktif değil.";
                return result;
            }

            // A zero or negative limit becomes 12000 before it is converted to kuruş.
            if (limitTl <= 0)
                limitTl = 12000m;

            IReadOnlyList<BrilaTro.Models.PaygoVatRateRow> vatRates;
            // Device VAT rates are read once up front. Each group's VAT is matched against this
            // list, and without it nothing is sent.
            var ratesResult = GetVatRates(out vatRates);
            if (!ratesResult.Ok || vatRates == null || vatRates.Count == 0)
            {
                result.Message = ratesResult.Message ?? "Yazarkasa KDV oranları alınamadı.";
                result.Status = ratesResult.Status;
                return result;
            }

            int sent = 0;
            var skippedNoSection = new List<string>();
            var skippedNoVat = new List<string>();
            var usedSections = new HashSet<int>();

            // Only non-null active groups, ordered by DisplayOrder then Name. This order decides
            // which group keeps a section when two groups share one.
            foreach (var g in (groups ?? Array.Empty<BrilaTro.Models.LocalProductGroup>())
                     .Where(x => x != null && x.IsActive)
                     .OrderBy(x => x.DisplayOrder)
                     .ThenBy(x => x.Name))
            {
                // A group with no usable section number is listed and skipped, and skipping it
                // does not stop the others.
                int? sec = ProductGroupLocalService.NormalizeFiscalSectionNo(g.FiscalSectionNo);
                if (!sec.HasValue)
                {
                    skippedNoSection.Add((g.Name ?? "Grup") + " (Yazarkasa Kısım 1-8 girin)");
                    continue;
                }

                if (sec.Value < 1 || sec.Value > 8)
                {
                    skippedNoSection.Add((g.Name ?? "Grup") + " (Yazarkasa Kısım 1-8 olmalı)");
                    continue;
                }

                // HashSet.Add returns false for a section already taken, so the first group in
                // sort order keeps it. For example, two groups both on section 3 send only the
                // first one, and the second is listed as a repeat.
                if (!usedSections.Add(sec.Value))
                {
                    skippedNoSection.Add((g.Name ?? "Grup") + " (aynı kısım tekrar)");
                    continue;
                }

                // TaxId from the device list whose percent matches the group VAT. Null means no
                // device rate fits.
                string vatGroup = MapGroupVatToTaxId(vatRates, g.VatRate);
                if (string.IsNullOrEmpty(vatGroup))
                {
                    skippedNoVat.Add((g.Name ?? "Grup") + " — KDV %" +
                                     ProductGroupLocalService.NormalizeGroupVatRate(g.VatRate)
                                         .ToString("0.##", CultureInfo.GetCultureInfo("tr-TR")) +
                                     " yazarkasada yok");
                    continue;
                }

                // Every department is sent with unit amount 1 and the shared limit.
                var setResult = SetDepartment(
                    sec.Value.ToString(CultureInfo.InvariantCulture),
                    vatGroup,
                    g.Name,
                    1m,
                    limitTl);
                if (!setResult.Ok)
                {
                    // Device rejections go into the same list as VAT mismatches, so both count as
                    // errors in the final message and in Ok.
                    skippedNoVat.Add((g.Name ?? "Grup") + " — " +
                                     (setResult.Message ?? "gönderilemedi"));
                    continue;
                }

                sent++;
            }

            result.Sent = sent;
            // Ok needs at least one department sent and no VAT or device errors. Groups skipped
            // only for their section number do not make the result fail.
            result.Ok = sent > 0 && skippedNoVat.Count == 0;
            result.Lines.AddRange(skippedNoSection);
            result.Lines.AddRange(skippedNoVat);

            // The first message applies only when every group was skipped for its section. When
            // nothing was sent and there were no groups at all, the last message reports "0
            // kısım".
            if (sent == 0 && skippedNoVat.Count == 0 && skippedNoSection.Count > 0)
                result.Message = "Gönderilecek kısım yok. Aktif gruplarda Yazarkasa Kısım 1–8 girin.";
            else if (skippedNoVat.Count > 0)
                result.Message = sent.ToString(CultureInfo.InvariantCulture) + " kısım gönderildi, " +
                                 skippedNoVat.Count.ToString(CultureInfo.InvariantCulture) + " hata.";
            else
                result.Message = sent.ToString(CultureInfo.InvariantCulture) + " kısım yazarkasaya gönderildi.";

            return result;
        }

        private static string FormatPlainAmount(decimal amount)
        {
            // Whole kuruş as digits with no padding: 12.5 becomes "1250", and negatives become "0"
            // through ToKurus.
            return ToKurus(amount).ToString(CultureInfo.InvariantCulture);
        }

        private static string TruncateDepartmentName(string name)
        {
            // After the ASCII step the name is cut to 20 characters. An empty result becomes
            // "KISIM", so the device always gets a name.
            string s = ToPaygoAsciiName(name);
            if (s.Length == 0)
                s = "KISIM";
            if (s.Length <= 20)
                return s;
            return s.Substring(0, 20);
        }

        private static string ToPaygoAsciiName(string name)
        {
            string s = (name ?? string.Empty).Trim();
            if (s.Length == 0)
                return string.Empty;

            // Turkish letters are replaced by plain ASCII letters before the range check, so they
            // are not turned into spaces.
            s = s.Replace("ı", "i").Replace("İ", "I").Replace("ğ", "g").Replace("Ğ", "G")
                .Replace("ü", "u").Replace("Ü", "U").Replace("ş", "s").Replace("Ş", "S")
                .Replace("ö", "o").Replace("Ö", "O").Replace("ç", "c").Replace("Ç", "C");

            char[] ch = s.ToCharArray();
            for (int i = 0; i < ch.Length; i++)
            {
                // Every remaining character outside printable ASCII becomes a space, and only the
                // ends are trimmed. For example, "Çay & Şeker" becomes "Cay & Seker", while inner
                // spaces are kept.
                if (ch[i] < 32 || ch[i] > 126)
                    ch[i] = ' ';
            }

            return new string(ch).Trim();
        }

        /// <summary>
        /// A success check for commands whose status code alone is not used: SetDepartment and
        /// GetVatRates.
        /// </summary>
        private static bool IsInternalOk(string internalErrNum, string lastStatus)
        {
            string err = (internalErrNum ?? string.Empty).Trim();
            // "0", "00" and "4100" count as success. 4100 is treated as ok per its inline name.
            if (err == "0" || err == "00" || err == "4100")
                return true;

            uint code;
            // The numeric parse also accepts forms such as "0000" or "04100" that the string
            // checks above miss.
            if (uint.TryParse(err, NumberStyles.Integer, CultureInfo.InvariantCulture, out code))
            {
                if (code == 0 || code == 4100) // ErrPrintingNotOpenReceipt
                    return true;
            }

            // Fallback when the error number is not a success value: the normalised status must
            // end in "00" and must not be a status that asks for cashier login.
            string w = PaygoStatusCodes.Normalize(lastStatus);
            return w.Length >= 2 && w.EndsWith("00", StringComparison.OrdinalIgnoreCase)
                   && !PaygoStatusCodes.NeedsCashierLogin(w);
        }

        /// <summary>
        /// Builds rows from the same display lines shown to the user, so row order follows
        /// ParseDepartmentInfoForDisplay.
        /// </summary>
        public static IReadOnlyList<BrilaTro.Models.PaygoDepartmentRow> ParseDepartmentRows(string departmentInfo)
        {
            IReadOnlyList<string> lines = ParseDepartmentInfoForDisplay(departmentInfo);
            if (lines.Count == 0)
                return Array.Empty<BrilaTro.Models.PaygoDepartmentRow>();

            var list = new List<BrilaTro.Models.PaygoDepartmentRow>();
            int fallbackIndex = 1;
            foreach (string line in lines)
            {
                // The section number comes from a "DepId:" prefix or from a leading "N." number,
                // and only values 1–99 are used. Otherwise it is the line's 1-based position among
                // all lines.
                int sectionNo = fallbackIndex;
                if (line.StartsWith("DepId:", StringComparison.OrdinalIgnoreCase))
                {
                    int parsedId;
                    if (int.TryParse(
                            line.Substring(6).Trim(),
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out parsedId) &&
                        parsedId > 0 && parsedId <= 99)
                        sectionNo = parsedId;
                }
                else
                {
                    // For example, "7. FICLA %20 0.00" gives section 7.
                    Match m = Regex.Match(line, @"^\s*(\d+)\.");
                    if (m.Success)
                    {
                        int parsedId;
                        if (int.TryParse(
                                m.Groups[1].Value,
                                NumberStyles.Integer,
                                CultureInfo.InvariantCulture,
                                out parsedId) && parsedId > 0 && parsedId <= 99)
                            sectionNo = parsedId;
                    }
                }

                list.Add(new BrilaTro.Models.PaygoDepartmentRow
                {
                    SectionNo = sectionNo,
                    DisplayText = FormatDepartmentComboText(line)
                });
                // Counts every line, including lines whose number was parsed, so a fallback number
                // is always the line position.
                fallbackIndex++;
            }

            return list;
        }

        /// <summary>
        /// <c>7. FICLA %20 0.00</c> → ComboBox: <c>7. FICLA %20</c> (satış tutarı gösterilmez).
        /// </summary>
        public static string FormatDepartmentComboText(string departmentLine)
        {
            string line = (departmentLine ?? string.Empty).Trim();
            if (line.Length == 0)
                return line;

            // Matches "number. name %vat amount" and drops the trailing amount. For example, "3.
            // EKMEK %1 12,50" becomes "3. EKMEK %1". Any line that does not match is returned
            // trimmed but otherwise unchanged.
            Match m = Regex.Match(
                line,
                @"^\s*(\d+)\.\s*(.+?)\s+%\s*(\d+(?:[.,]\d+)?)\s+\d+(?:[.,]\d+)?\s*$");
            if (!m.Success)
                return line;

            string no = m.Groups[1].Value;
            string name = m.Groups[2].Value.Trim();
            string vat = m.Groups[3].Value;
            return no + ". " + name + " %" + vat;
        }

        /// <summary>
        /// Builds a new section-to-VAT map from the rows' display text and publishes it in one
        /// reference swap. Rows whose text has no trailing percent are left out, and a later row
        /// with the same section overwrites an earlier one.
        /// </summary>
        public static void UpdateSectionVatPercentCache(
            IReadOnlyList<BrilaTro.Models.PaygoDepartmentRow> rows)
        {
            var map = new Dictionary<int, decimal>();
            if (rows != null)
            {
                foreach (var row in rows)
                {
                    if (row == null)
                        continue;
                    decimal v;
                    if (TryParseVatPercentFromDepartmentDisplay(row.DisplayText, out v))
                        map[row.SectionNo] = v;
                }
            }

            // Only the assignment is locked. The new map is never changed after it is published,
            // so readers can use it safely under the lock.
            lock (SectionVatLock)
                _sectionVatPercent = map;
        }

        /// <summary>
        /// Null means the section was missing from the last department list or had no readable
        /// percent.
        /// </summary>
        public static decimal? TryGetSectionVatPercent(int sectionNo)
        {
            lock (SectionVatLock)
            {
                decimal v;
                if (_sectionVatPercent.TryGetValue(sectionNo, out v))
                    return v;
            }

            return null;
        }

        /// <summary>
        /// Kısım metninin sonundaki % KDV: <c>7. FICLE %20</c>.
        /// </summary>
        public static bool TryParseVatPercentFromDepartmentDisplay(string displayText, out decimal vatPercent)
        {
            vatPercent = 0m;
            string s = (displayText ?? string.Empty).Trim();
            if (s.Length == 0)
                return false;

            // Needs a percent of one or two digits, with an optional one- or two-digit decimal
            // part, at the very end of the text. A raw device line still ending with an amount
            // such as " 0.00" does not match, which is why FormatDepartmentComboText runs first.
            Match m = Regex.Match(
                s,
                @"%\s*(\d{1,2}(?:[.,]\d{1,2})?)\s*$");
            if (!m.Success)
                return false;

            // The decimal comma is turned into a dot so the invariant parse accepts both "%8,5"
            // and "%8.5".
            if (!decimal.TryParse(
                    m.Groups[1].Value.Replace(',', '.'),
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out vatPercent))
                return false;

            // The parsed value goes through the shared VAT normalisation before it is returned.
            vatPercent = ProductGroupLocalService.NormalizeVatRatePercent(vatPercent);
            return true;
        }

        /// <summary>Departman bilgisinden ComboBox satırları (DepId bloğu, numaralı satırlar).</summary>
        public static IReadOnlyList<string> ParseDepartmentInfoForDisplay(string departmentInfo)
        {
            // Any CRLF or lone CR becomes LF, so SplitDepartmentInfoLines splits on a single
            // character.
            string raw = (departmentInfo ?? string.Empty)
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Trim();
            if (raw.Length == 0)
                return Array.Empty<string>();

            List<string> lines = new List<string>();
            IEnumerable<string> split = SplitDepartmentInfoLines(raw);
            foreach (string part in split)
            {
                string t = part.Trim();
                if (t.Length == 0)
                    continue;

                // Lines that already carry a department marker, either a "DepId:" prefix or a
                // leading "N.", are kept as they are.
                if (t.StartsWith("DepId:", StringComparison.OrdinalIgnoreCase))
                {
                    lines.Add(t);
                    continue;
                }

                if (Regex.IsMatch(t, @"^\d+\."))
                {
                    lines.Add(t);
                    continue;
                }

                int depId;
                // A bare number from 1 to 99 is shown as "Kısım N". ParseDepartmentRows does not
                // read a number back from that text, so such a row gets its position as section
                // number.
                if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out depId) &&
                    depId > 0 && depId <= 99)
                {
                    lines.Add("Kısım " + depId.ToString(CultureInfo.InvariantCulture));
                    continue;
                }

                lines.Add(t);
            }

            // A non-empty input always yields at least one line: if nothing was collected, the raw
            // text is returned, cut to 200 characters plus an ellipsis.
            if (lines.Count > 0)
                return lines;

            return new[] { raw.Length > 200 ? raw.Substring(0, 200) + "…" : raw };
        }

        /// <summary>
        /// Tries the separators in a fixed order: newlines, then "|", then ";", then a break before
        /// each "digits." run. Each choice is taken only if it gives more than one non-empty part,
        /// and otherwise the whole text comes back as one item.
        /// </summary>
        private static IEnumerable<string> SplitDepartmentInfoLines(string raw)
        {
            string[] newlineParts = raw.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> fromNewlines = newlineParts.Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            if (fromNewlines.Count > 1)
                return fromNewlines;

            // If the newline split left one part, that trimmed part is used for the later
            // separators.
            string single = fromNewlines.Count == 1 ? fromNewlines[0] : raw;

            if (single.IndexOf('|') >= 0)
            {
                List<string> pipeParts = single.Split('|').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                if (pipeParts.Count > 1)
                    return pipeParts;
            }

            if (single.IndexOf(';') >= 0)
            {
                List<string> semiParts = single.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                if (semiParts.Count > 1)
                    return semiParts;
            }

            // Cuts before each "digits." run. For example, "1.GIDA 2.ICECEK" gives "1.GIDA" and
            // "2.ICECEK". Any digits followed by a dot inside an item, such as an amount "0.00",
            // also start a new part.
            MatchCollection matches = Regex.Matches(
                single,
                @"\d+\.\s*.+?(?=\d+\.\s*|$)",
                RegexOptions.Singleline);
            if (matches.Count > 1)
                return matches.Cast<Match>().Select(m => m.Value.Trim()).Where(s => s.Length > 0);

            return new[] { single };
        }

        /// <summary>
        /// Alias for TryAutoConnect.
        /// </summary>
        public PaygoConnectResult Connect(bool serial, string serialPort, string serverAddr, string serverPort)
            => TryAutoConnect(serial, serialPort, serverAddr, serverPort);

        /// <summary>
        /// Alias for Gmp3Pair.
        /// </summary>
        public PaygoConnectResult Pair() => Gmp3Pair();

        /// <summary>
        /// Ayarlardan otomatik bağlantı: seri için port, TCP için ip:port gerekir.
        /// </summary>
        public PaygoConnectResult TryAutoConnect(bool serial, string serialPort, string serverAddr, string serverPort)
        {
            serialPort = (serialPort ?? string.Empty).Trim();
            serverAddr = (serverAddr ?? string.Empty).Trim();
            serverPort = (serverPort ?? string.Empty).Trim();

            // With no serial port given, both TCP address and port are required whatever the
            // serial flag says. With a serial port given, the method goes straight to the mode
            // checks.
            if (serialPort.Length == 0)
            {
                if (serverAddr.Length == 0 || serverPort.Length == 0)
                {
                    FiscalDiagnosticLog.Error(
                        "PAYGO", "CONNECT", "FAIL",
                        "Error=MissingParams; ConnectionType=" + (serial ? "SERIAL" : "TCP"));
                    return new PaygoConnectResult { Ok = false, Message = "Bağlantı parametresi yok." };
                }
            }

            if (serial)
            {
                if (serialPort.Length == 0)
                {
                    FiscalDiagnosticLog.Error(
                        "PAYGO", "CONNECT", "FAIL",
                        "Error=SerialPortMissing; ConnectionType=SERIAL");
                    return new PaygoConnectResult { Ok = false, Message = "Serial port seçilmedi." };
                }
                // Serial mode still passes the TCP address and port on to the native open call.
                return OpenSerialAndEcho(serialPort, serverAddr, serverPort);
            }

            // TCP mode needs both address and port. This check matters when a serial port was
            // filled in, because the earlier check was then skipped.
            if (serverAddr.Length == 0 || serverPort.Length == 0)
            {
                FiscalDiagnosticLog.Error(
                    "PAYGO", "CONNECT", "FAIL",
                    PaygoConnectData("TCP", serialPort, serverAddr, serverPort) +
                    "; Error=TcpParamsMissing");
                return new PaygoConnectResult { Ok = false, Message = "TCP IP/Port eksik." };
            }

            return OpenTcpAndEcho(serialPort, serverAddr, serverPort);
        }

        /// <summary>
        /// Sepetten Paygo_PrintReceipt_ToDevice.
        /// requireFullySettled: true ise RemainAmount=0 olmadan ok=false.
        /// Parçalı ödemede false; ilk ödeme sonrası kısmi ödeme mümkün.
        /// </summary>
        public PaygoConnectResult PrintFiscalReceipt(
            bool creditCard,
            IReadOnlyList<PaygoSaleLine> lines,
            decimal paymentAmount,
            bool requireFullySettled = true)
        {
            // Guards run in this order: Paygo active, lines present, positive payment. Each one
            // fails without touching the device.
            if (!YazarkasaIniStore.IsPaygoYazarkasaActive())
                return new PaygoConnectResult { Ok = false, Mode = "PAYMENT", Message = "Yazarkasa (Paygo) aktif değil." };

            if (lines == null || lines.Count == 0)
            {
                FiscalDiagnosticLog.Error("PAYGO", "FISCAL_SALE", "FAIL", "Error=EmptyCart");
                return new PaygoConnectResult { Ok = false, Mode = "PAYMENT", Message = "Sepet boş." };
            }

            if (paymentAmount <= 0)
            {
                FiscalDiagnosticLog.Error("PAYGO", "PAYMENT_CASH", "FAIL", "Error=InvalidAmount");
                return new PaygoConnectResult { Ok = false, Mode = "PAYMENT", Message = "Ödeme tutarı geçersiz." };
            }

            // At most the first 100 lines are sent, and the rest of the cart is not put on the
            // receipt. The same count limits the lines in the sale-start log.
            int batchCount = lines.Count > 100
                ? 100
                : lines.Count;

            string batchItems = BuildBatchTranItems(lines, batchCount);
            DateTime now = DateTime.Now;
            // The payment amount goes to the device in whole kuruş: 125.50 becomes 12550.
            long payKurus = ToKurus(paymentAmount);

            // One native request carries the document opening, the item batch, the payment and the
            // free text, so a single call prints the receipt and takes the payment.
            var req = new PAYGO_OKC.PAYGO_OKC.PrintReceiptReqParams
            {
                openDocumentReqPrms = BuildOpenDocumentReq(now),
                doBatchTranReqPrms = new PAYGO_OKC.PAYGO_OKC.DoBatchTranReqParams
                {
                    BatchItemCnt = batchCount,
                    strBatchTranItems = batchItems
                },
                doPaymentReqPrms = BuildDoPaymentReq(creditCard, payKurus),
                freeTextReqPrms = BuildFreeTextReq()
            };

            // Logs before the native call, and BeginSale runs here when no diagnostic sale is open
            // yet.
            LogPaygoSaleStart(lines, batchCount, paymentAmount, requireFullySettled);

            // With requireFullySettled false, a partly paid receipt still counts as Ok.
            // BuildPaymentResult makes that choice.
            return ExecutePrintReceipt(
                req,
                requireFullySettled,
                "PrintFiscalReceipt",
                creditCard,
                paymentAmount,
                batchCount);
        }

        /// <summary>
        /// Satır göndermeden yalnızca DoPayment (fiş açıkken).
        /// </summary>
        public PaygoConnectResult PrintReceiptDoPayment(bool creditCard, decimal paymentAmount)
        {
            // Same active and amount checks as PrintFiscalReceipt, but no cart is needed.
            if (!YazarkasaIniStore.IsPaygoYazarkasaActive())
                return new PaygoConnectResult { Ok = false, Mode = "PAYMENT", Message = "Yazarkasa (Paygo) aktif değil." };

            if (paymentAmount <= 0)
            {
                FiscalDiagnosticLog.Error("PAYGO", "PAYMENT_CASH", "FAIL", "Error=InvalidAmount");
                return new PaygoConnectResult { Ok = false, Mode = "PAYMENT", Message = "Ödeme tutarı geçersiz." };
            }

            DateTime now = DateTime.Now;
            long payKurus = ToKurus(paymentAmount);

            // Same request shape as a full receipt, with a zero-item batch, so only the payment
            // part adds anything to the open receipt.
            var req = new PAYGO_OKC.PAYGO_OKC.PrintReceiptReqParams
            {
                openDocumentReqPrms = BuildOpenDocumentReq(now),
                doBatchTranReqPrms = new PAYGO_OKC.PAYGO_OKC.DoBatchTranReqParams
                {
                    BatchItemCnt = 0,
                    strBatchTranItems = string.Empty
                },
                doPaymentReqPrms = BuildDoPaymentReq(creditCard, payKurus),
                freeTextReqPrms = BuildFreeTextReq()
            };

            // Opens a diagnostic sale only when none is active, so a later payment on the same
            // receipt keeps the existing correlation id.
            if (string.Equals(FiscalDiagnosticLog.CorrelationId, "-", StringComparison.Ordinal))
                FiscalDiagnosticLog.BeginSale();

            // Always passes requireFullySettled as false, so an accepted payment is Ok even if an
            // amount is still left.
            return ExecutePrintReceipt(
                req,
                false,
                "PrintReceiptDoPayment",
                creditCard,
                paymentAmount,
                0);
        }

        /// <summary>
        /// Paygo_PrintReceipt_ToDevice; openReceiptPaymentOnly true ise yalnızca ödeme.
        /// </summary>
        public PaygoConnectResult CompletePendingReceipt(
            bool creditCard,
            IReadOnlyList<PaygoSaleLine> lines,
            decimal paymentAmount,
            bool openReceiptPaymentOnly,
            bool requireFullySettled = true)
        {
            // Writes a start entry and a done entry to the startup log around the chosen path.
            YazarkasaStartupLog.Write(
                "CompletePendingReceipt start openOnly=" + (openReceiptPaymentOnly ? "1" : "0") +
                " lines=" + (lines == null ? 0 : lines.Count).ToString(CultureInfo.InvariantCulture) +
                " amount=" + paymentAmount.ToString(CultureInfo.InvariantCulture));

            PaygoConnectResult result;
            // When only a payment is wanted, the lines and requireFullySettled arguments are not
            // used.
            if (openReceiptPaymentOnly)
                result = PrintReceiptDoPayment(creditCard, paymentAmount);
            else
                result = PrintFiscalReceipt(creditCard, lines, paymentAmount, requireFullySettled);

            YazarkasaStartupLog.Write(
                "CompletePendingReceipt done ok=" + (result != null && result.Ok ? "1" : "0") +
                " status=" + (result != null ? result.Status : string.Empty));
            return result;
        }

        private PaygoConnectResult ExecutePrintReceipt(
            PAYGO_OKC.PAYGO_OKC.PrintReceiptReqParams req,
            bool requireFullySettled,
            string logTag,
            bool creditCard,
            decimal paymentAmount,
            int itemCount)
        {
            // Card and cash payments are logged under different operation names, and
            // LogPaygoPrintOutcome reuses that name.
            string payOp = creditCard ? "PAYMENT_CARD" : "PAYMENT_CASH";
            // The pending POS account text is taken only for card payments, and only then is it
            // added to the START log line.
            string pos = creditCard
                ? FiscalDiagnosticLog.ConsumePendingPosAccount()
                : string.Empty;
            FiscalDiagnosticLog.Info(
                "PAYGO", payOp, "START",
                FiscalDiagnosticLog.MoneyPair("Amount", paymentAmount) +
                (string.IsNullOrEmpty(pos) ? string.Empty : "; " + pos));

            PAYGO_OKC.PAYGO_OKC.PrintReceiptRspParams rsp = default(PAYGO_OKC.PAYGO_OKC.PrintReceiptRspParams);
            try
            {
                // A native exception is logged with the amount and rethrown, before any result is
                // built.
                _paygo.paygo_PrintReceipt_ToDevice(req, ref rsp);
            }
            catch (Exception ex)
            {
                FiscalDiagnosticLog.Exception(
                    "PAYGO", payOp, ex,
                    FiscalDiagnosticLog.MoneyPair("Amount", paymentAmount));
                throw;
            }

            // The raw response dump to the startup log is best-effort; any error while building or
            // writing it is ignored.
            try
            {
                YazarkasaStartupLog.Write(
                    (logTag ?? "PrintReceipt") +
                    " ReturnStatus=" + LastStatus +
                    " InternalErrNum=" + rsp.InternalErrNum +
                    " TranStatus=" + rsp.TranStatus +
                    " TranDate=" + rsp.TranDate +
                    " TranTime=" + rsp.TranTime +
                    " ZNum=" + rsp.ZNum +
                    " ReceiptNum=" + rsp.ReceiptNum +
                    " ReceiptUniqueNumber=" + rsp.ReceiptUniqueNumber +
                    " Amount=" + rsp.Amount +
                    " RemainAmount=" + rsp.RemainAmount +
                    " PaymentType=" + rsp.PaymentType +
                    " PaymentName=" + rsp.PaymentName +
                    " SoldItems=" + rsp.SoldItems);
            }
            catch { }

            // Amount and RemainAmount are device text. BuildPaymentResult turns them into decimals
            // and reads LastStatus for acceptance.
            PaygoConnectResult result = BuildPaymentResult(
                rsp.Amount,
                rsp.RemainAmount,
                rsp.TranStatus,
                requireFullySettled);
            LogPaygoPrintOutcome(
                result, rsp, payOp,
                paymentAmount, itemCount, requireFullySettled);
            return result;
        }

        /// <summary>
        /// Paygo_PrintReceipt_ToDevice belge başlangıcı: mali fiş.
        /// </summary>
        private static PAYGO_OKC.PAYGO_OKC.OpenDocumentReqParams BuildOpenDocumentReq(DateTime now)
        {
            // Date and time come from the local clock passed in, formatted as six digits each:
            // 14:05:09 becomes "140509". Every optional document field is sent empty, or "0" for
            // the flag fields.
            return new PAYGO_OKC.PAYGO_OKC.OpenDocumentReqParams
            {
                Amount = string.Empty,
                TranDate = now.ToString("yyMMdd"),
                TranTime = now.ToString("HHmmss"),
                DocumentType = "00 - Fiscal Receipt",
                Vkn = string.Empty,
                BillSerialNo = string.Empty,
                DispatchNote_value = "0",
                OrderNo = string.Empty,
                IsLaterOn_value = "0",
                OwnerName = string.Empty,
                MerchantNo = string.Empty,
                IsTakeComm_value = "0",
                Plate = string.Empty,
                Title = string.Empty,
                Commision = string.Empty
            };
        }

        private static PAYGO_OKC.PAYGO_OKC.FreeTextReqParams BuildFreeTextReq()
        {
            // Receipt free text is sent with an empty message, so only the format and alignment
            // codes are set.
            return new PAYGO_OKC.PAYGO_OKC.FreeTextReqParams
            {
                FreeText_Format = "01 - PRN_FONT_14",
                FreeText_Duzen = "01 - Left Aligned",
                FreeText_Msg = string.Empty
            };
        }

        private static PAYGO_OKC.PAYGO_OKC.DoPaymentReqParams BuildDoPaymentReq(bool creditCard, long payKurus)
        {
            // PaymentType uses the class constants, so the cash or card choice is the only thing
            // that changes between the two paths.
            return new PAYGO_OKC.PAYGO_OKC.DoPaymentReqParams
            {
                PaymentType = creditCard ? PaymentTypeCreditCard : PaymentTypeCash,
                CurrencyIndex = "00",
                ExcRate = string.Empty,
                CurrencyFlag_value = "0",
                Amount = payKurus.ToString(CultureInfo.InvariantCulture)
            };
        }

        /// <summary>Ödeme kabul edildi mi ve kalan tutar kapandı mı; sonuç mesajını üretir.</summary>
        private PaygoConnectResult BuildPaymentResult(
            string paidAmountRaw,
            string remainRaw,
            string documentStatus,
            bool requireFullySettled)
        {
            // Acceptance comes from the status and settlement from the remaining amount, so a
            // payment can be accepted while the receipt stays open.
            string st = LastStatus;
            // For example, remain "4000" is read by ParsePaygoMoney as digits-only kuruş, which
            // gives 40.00.
            decimal remain = ParsePaygoMoney(remainRaw);
            decimal paid = ParsePaygoMoney(paidAmountRaw);
            bool accepted = PaygoStatusCodes.IsPaymentAccepted(st);
            bool settled = PaygoStatusCodes.IsRemainAmountSettled(remain);
            // Continuing the example: with 40.00 left, an accepted payment is Ok when
            // requireFullySettled is false and not Ok when it is true.
            bool ok = accepted && (!requireFullySettled || settled);
            string msg;
            // Both branches give the remaining-amount message whenever the payment was accepted
            // but not settled, whatever requireFullySettled is. The status description is used
            // only otherwise.
            if (accepted && requireFullySettled && !settled)
                msg = PaygoStatusCodes.RemainAmountPendingMessage(remain);
            else if (accepted && !settled)
                msg = PaygoStatusCodes.RemainAmountPendingMessage(remain);
            else
                msg = PaygoStatusCodes.Describe("PAYMENT", st);

            return new PaygoConnectResult
            {
                Ok = ok,
                Mode = "PAYMENT",
                Status = st,
                Message = msg,
                DocumentStatus = documentStatus,
                RemainAmount = remain,
                PaidAmount = paid
            };
        }

        /// <summary>Her kalem ayrı satır bloğu olarak yazılır.</summary>
        private static string BuildBatchTranItems(IReadOnlyList<PaygoSaleLine> lines, int count)
        {
            // Writes one "Key:value" block per item. Fields end with LF, each block ends with CR,
            // and LFs follow after the last block.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                PaygoSaleLine line = lines[i];
                // Null lines are skipped, but "No:" still uses the list position, so the numbering
                // jumps over them.
                if (line == null)
                    continue;

                // Same quantity and price rules as LogPaygoSaleStart, so the logged total matches
                // what is sent: zero or negative quantity becomes 1, and a negative price becomes
                // 0.
                decimal qty = line.Quantity <= 0 ? 1m : line.Quantity;
                decimal price = line.UnitPrice < 0 ? 0m : line.UnitPrice;
                string itemName = string.IsNullOrWhiteSpace(line.ProductName)
                    ? "URUN"
                    : line.ProductName.Trim();
                // Cut to 20 characters before hex encoding. Non-ASCII letters take more than one
                // UTF-8 byte, so the encoded name can be longer than 40 hex digits.
                if (itemName.Length > 20)
                    itemName = itemName.Substring(0, 20);

                string barcode = (line.Barcode ?? string.Empty).Trim();
                // A non-empty barcode is made exactly 13 characters: "12345" becomes
                // "0000000012345", and a 14-character code keeps its last 13 characters because
                // PadLeft never shortens text.
                if (barcode.Length > 0 && barcode.Length != 13)
                    barcode = barcode.PadLeft(13, '0');
                if (barcode.Length > 13)
                    barcode = barcode.Substring(barcode.Length - 13);

                sb.Append("No:").Append((i + 1).ToString(CultureInfo.InvariantCulture)).Append('\n');
                sb.Append("ProType:A2\n");
                // DepId is the section from the line's label when there is one, otherwise the
                // VAT-based code.
                sb.Append("DepId:").Append(ResolveDepartId(line.FiscalSectionNo, line.VatRate)).Append('\n');
                sb.Append("PLUId:\n");
                sb.Append("NONTAXId:\n");
                sb.Append("CollId:00\n");
                // Quantity goes in thousandths padded to 8 digits, and the unit price in kuruş
                // padded to 12 digits.
                sb.Append("Quantity:").Append(FormatQuantity(qty)).Append('\n');
                sb.Append("UnitPrice:").Append(FormatAmount12(price)).Append('\n');
                sb.Append("Barcode:").Append(barcode).Append('\n');
                sb.Append("Rate:\n");
                // The item name is sent as UTF-8 hex, not as plain text.
                sb.Append("ItemName:").Append(ToUtf8Hex(itemName)).Append('\n');
                sb.Append("Amount:\n");
                sb.Append("TranId:\n");
                sb.Append("FreeText:\n");
                sb.Append('\r');
            }

            if (count > 0)
            {
                sb.Append('\n');
                sb.Append('\n'); // MULTI_PROTOCOL empty line after last sold item
            }

            return sb.ToString();
        }

        /// <summary>
        /// KDV yüzdesinden departman kodu.
        /// </summary>
        public static string MapVatToDepartId(decimal vatRate)
        {
            // Codes are chosen by the rounded whole percent, so 0.6 rounds to 1 and maps to "01".
            // Any rate other than 1, 10 or 20 also falls back to "01".
            decimal vr = Math.Round(vatRate, 0);
            if (vr == 1m)
                return "01";
            if (vr == 10m)
                return "02";
            if (vr == 20m)
                return "03";

            return "01";
        }

        /// <summary>Etiketten gelen kısım; yoksa fiş satırındaki KDV %.</summary>
        public static string ResolveDepartId(int? fiscalSectionNo, decimal vatRate)
        {
            // A usable section number is sent as two digits, so section 7 becomes "07". Only when
            // there is none does the VAT rate choose the code.
            int? sec = ProductGroupLocalService.NormalizeFiscalSectionNo(fiscalSectionNo);
            if (sec.HasValue)
                return sec.Value.ToString("D2", CultureInfo.InvariantCulture);

            return MapVatToDepartId(vatRate);
        }

        public static string FormatQuantity(decimal qty)
        {
            // Thousandths, rounded away from zero: 1.5 becomes "00001500" and 2 becomes
            // "00002000". Negatives become 0, and values of 100000 or more give more than 8 digits
            // because PadLeft does not truncate.
            long q = (long)Math.Round(qty * 1000m, 0, MidpointRounding.AwayFromZero);
            if (q < 0)
                q = 0;

            return q.ToString(CultureInfo.InvariantCulture).PadLeft(8, '0');
        }

        public static string FormatAmount12(decimal amount)
        {
            // For example, 12.5 becomes "000000001250".
            return ToKurus(amount)
                .ToString(CultureInfo.InvariantCulture)
                .PadLeft(12, '0');
        }

        public static long ToKurus(decimal amount)
        {
            // Rounds half away from zero, so 1.235 gives 124 kuruş, and negatives become 0. An
            // amount too large for long throws OverflowException on the cast.
            long k = (long)Math.Round(amount * 100m, 0, MidpointRounding.AwayFromZero);
            return k < 0 ? 0 : k;
        }

        /// <summary>Paygo tutar: 1,50 / 1.50 / "150"(kuruş).</summary>
        public static decimal ParsePaygoMoney(string raw)
        {
            // Empty or null text reads as zero.
            string s = (raw ?? string.Empty).Trim();
            if (s.Length == 0)
                return 0m;

            CultureInfo tr = CultureInfo.GetCultureInfo("tr-TR");
            decimal d;
            // tr-TR is tried for text with a comma, so "1,50" reads as 1.50. Invariant parsing is
            // tried for text with a dot, so "1.50" reads as 1.50. A plain "150" goes to the kuruş
            // branch below.
            if (s.IndexOf(',') >= 0 && decimal.TryParse(s, NumberStyles.Number, tr, out d))
                return d < 0 ? 0 : d;

            if (s.IndexOf('.') >= 0 && decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d))
                return d < 0 ? 0 : d;

            // Any sign, space or letter makes the text non-digit, so for example "-5" falls
            // through to zero.
            bool digitsOnly = true;
            for (int i = 0; i < s.Length; i++)
            {
                if (!char.IsDigit(s[i]))
                {
                    digitsOnly = false;
                    break;
                }
            }

            // This branch treats a digit-only string as kuruş, so "150" becomes 1.50. It is
            // only reached when neither culture parse has succeeded.
            if (digitsOnly)
            {
                long kurus;
                if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out kurus))
                    return kurus / 100m;
            }

            // Anything that fails every branch becomes 0, which IsRemainAmountSettled and the logs
            // then treat as a real amount.
            return 0m;
        }

        private static string ToUtf8Hex(string text)
        {
            // Two uppercase hex digits per UTF-8 byte: "ÇAY" becomes "C3874159", because Ç takes
            // two bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
                sb.Append(bytes[i].ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// Kasa modunu değiştirir (ilk iki karakter gönderilir).
        /// Z/X rapor, departman, VAT için ADMIN modu kullanılır.
        /// </summary>
        public PaygoConnectResult ChangeEcrMode(string ecrMode)
        {
            // Only the first two characters are sent, so a value such as "03 - Admin" sends "03".
            // Shorter input is sent as it is, and it may be empty.
            string cmd = (ecrMode ?? string.Empty).Trim();
            if (cmd.Length >= 2)
                cmd = cmd.Substring(0, 2);

            PAYGO_OKC.PAYGO_OKC.CommonRspParams rsp = default(PAYGO_OKC.PAYGO_OKC.CommonRspParams);
            // There is no active-yazarkasa check, and a native exception propagates.
            // ChangeEcrToSale catches it, ChangeEcrToAdmin does not.
            _paygo.paygo_ChangeEcrMode_ToDevice(cmd, ref rsp);
            string status = LastStatus;
            bool ok = PaygoStatusCodes.IsChangeEcrModeSuccess(status);
            return new PaygoConnectResult
            {
                Ok = ok,
                Mode = "ECRMODE",
                Status = status,
                Message = PaygoStatusCodes.Describe("ECRMODE", status),
                DocumentStatus = rsp.TranStatus
            };
        }

        /// <summary>X raporu — ECR_RPRT_TYP_DES 0x100000.</summary>
        public PaygoConnectResult PrintXReport()
        {
            // X and Z differ only in report type and in the success message chosen by the flag.
            return PrintDailyFiscalReport(PCPOSOKC.ECR_RPRT_TYPS.ECR_RPRT_TYP_DES, false);
        }

        /// <summary>
        /// Z raporu — ECR_RPRT_TYP_DAILY_FISCAL 0x200000.
        /// Önce cashier login + ChangeEcrModeAdmin, sonra PrintReport.
        /// </summary>
        public PaygoConnectResult PrintZReport()
        {
            return PrintDailyFiscalReport(PCPOSOKC.ECR_RPRT_TYPS.ECR_RPRT_TYP_DAILY_FISCAL, true);
        }

        private PaygoConnectResult PrintDailyFiscalReport(
            PCPOSOKC.ECR_RPRT_TYPS reportType,
            bool isZ)
        {
            // When Paygo is not the active yazarkasa, the method returns a failed result without
            // touching the device.
            if (!YazarkasaIniStore.IsPaygoYazarkasaActive())
                return new PaygoConnectResult { Ok = false, Mode = "REPORT", Message = "Yazarkasa (Paygo) aktif değil." };

            // The order matters: a fresh cashier login, then admin mode, then the report. The
            // login and mode results are not checked, so the report status alone decides the
            // outcome.
            ForceCashierLogin();
            ChangeEcrToAdmin();

            PaygoConnectResult result = SendPrintReport(reportType);
            // Any Ok result replaces the generic status text with a message naming the X or Z
            // report.
            if (PaygoStatusCodes.IsPrintReportSuccess(result.Status)
                || PaygoStatusCodes.NeedsCashierLogin(result.Status))
            {
                return new PaygoConnectResult
                {
                    Ok = true,
                    Mode = "REPORT",
                    Status = result.Status,
                    Message = isZ ? "Z raporu yazarkasaya gönderildi." : "X raporu yazarkasaya gönderildi.",
                    DocumentStatus = result.DocumentStatus
                };
            }

            return result;
        }

        /// <summary>Z/X sonrası kasayı satış moduna döndürür.</summary>
        public void RestoreSaleModeAfterReport()
        {
            // Not called by the report methods, so after a report the device stays in admin mode
            // until this runs.
            if (!YazarkasaIniStore.IsPaygoYazarkasaActive())
                return;

            // Sale mode first, then a fresh login. Every exception is swallowed, so this never
            // fails the caller.
            try
            {
                ChangeEcrToSale();
                ForceCashierLogin();
            }
            catch { }
        }

        private PaygoConnectResult ForceCashierLogin()
        {
            // Clearing the flag first means a failed login leaves the service marked as logged
            // out. The return value is not used by the callers in this class.
            IsCashierLoggedIn = false;
            return CashierLogin();
        }

        private void ChangeEcrToAdmin()
        {
            // Retries once: if the mode change asks for cashier login, it logs in again and
            // repeats the same mode change without checking the second result.
            var result = ChangeEcrMode(EcrModeAdmin);
            if (!PaygoStatusCodes.NeedsCashierLogin(result.Status))
                return;

            ForceCashierLogin();
            ChangeEcrMode(EcrModeAdmin);
        }

        private void ChangeEcrToSale()
        {
            // Same single retry as ChangeEcrToAdmin, but any exception is swallowed.
            try
            {
                var result = ChangeEcrMode(EcrModeSale);
                if (!PaygoStatusCodes.NeedsCashierLogin(result.Status))
                    return;

                ForceCashierLogin();
                ChangeEcrMode(EcrModeSale);
            }
            catch { }
        }

        /// <summary>Paygo_PrintReport_ToDevice — rapor tipi dışındaki alanlar boş gönderilir.</summary>
        private PaygoConnectResult SendPrintReport(PCPOSOKC.ECR_RPRT_TYPS reportType)
        {
            // Only ReportType is filled. It is the enum value as lowercase hex padded to at least
            // three digits.
            var req = new PAYGO_OKC.PAYGO_OKC.PrintReportReqParams
            {
                AcquirerId = string.Empty,
                ZNum = string.Empty,
                ReceiptNum = string.Empty,
                ReportType = string.Format("{0:x3}", (int)reportType),
                StartDate = string.Empty,
                EndDate = string.Empty,
                StartTime = string.Empty,
                EndTime = string.Empty,
                StartZNo = string.Empty,
                EndZNo = string.Empty,
                StartRNo = string.Empty,
                EndRNo = string.Empty,
                StartPLUNo = string.Empty,
                EndPLUNo = string.Empty
            };

            PAYGO_OKC.PAYGO_OKC.PrintReportRspParams rsp = default(PAYGO_OKC.PAYGO_OKC.PrintReportRspParams);
            // Not guarded, so a native exception propagates through PrintXReport and PrintZReport.
            _paygo.paygo_PrintReport_ToDevice(req, ref rsp);

            string status = LastStatus;
            bool ok = PaygoStatusCodes.IsPrintReportSuccess(status);
            return new PaygoConnectResult
            {
                Ok = ok,
                Mode = "REPORT",
                Status = status,
                Message = PaygoStatusCodes.Describe("REPORT", status),
                DocumentStatus = rsp.TranStatus
            };
        }

        private static string PaygoConnectData(
            string connectionType,
            string serialPort,
            string serverAddr,
            string serverPort)
        {
            // Builds the "Key=value; " diagnostic text. Null parts print as empty.
            return "ConnectionType=" + (connectionType ?? string.Empty) +
                   "; SerialPort=" + (serialPort ?? string.Empty) +
                   "; IP=" + (serverAddr ?? string.Empty) +
                   "; Port=" + (serverPort ?? string.Empty);
        }

        private static string PaygoTech(
            string returnStatus,
            string internalErrNum,
            string tranStatus,
            string receiptNum = null,
            string zNum = null)
        {
            // Receipt and Z numbers are added only when they are non-empty, so connect and login
            // lines stay short.
            string line = "ReturnStatus=" + (returnStatus ?? string.Empty) +
                          "; InternalErrNum=" + (internalErrNum ?? string.Empty) +
                          "; TranStatus=" + (tranStatus ?? string.Empty);
            if (!string.IsNullOrEmpty(receiptNum))
                line += "; ReceiptNum=" + receiptNum;
            if (!string.IsNullOrEmpty(zNum))
                line += "; ZNum=" + zNum;
            return line;
        }

        private static void LogPaygoConnectOutcome(
            PaygoConnectResult result,
            string internalErrNum,
            string tranStatus,
            string deviceData)
        {
            string tech = (deviceData ?? string.Empty) + "; " +
                          PaygoTech(
                              result != null ? result.Status : string.Empty,
                              internalErrNum,
                              tranStatus);
            // One outcome per connect: SUCCESS when paired, a NEEDS_PAIR warning when the status
            // asks for pairing, and FAIL otherwise.
            if (result != null && result.Ok)
            {
                FiscalDiagnosticLog.Info("PAYGO", "CONNECT", "SUCCESS", tech);
                return;
            }

            if (result != null && PaygoStatusCodes.IsConnectNeedsPairing(result.Status))
            {
                FiscalDiagnosticLog.Warn("PAYGO", "CONNECT", "NEEDS_PAIR", tech);
                return;
            }

            FiscalDiagnosticLog.Error("PAYGO", "CONNECT", "FAIL", tech);
        }

        private static void LogPaygoSaleStart(
            IReadOnlyList<PaygoSaleLine> lines,
            int batchCount,
            decimal paymentAmount,
            bool requireFullySettled)
        {
            // Opens a diagnostic sale only when none is open, so a receipt retried within the same
            // sale keeps its correlation id.
            if (string.Equals(FiscalDiagnosticLog.CorrelationId, "-", StringComparison.Ordinal))
                FiscalDiagnosticLog.BeginSale();

            decimal fiscalTotal = 0m;
            if (lines != null)
            {
                // The total uses the same limits as the batch, at most batchCount lines with the
                // same quantity and price rules. For example, 2 × 12.50 plus 1 × 3.00 logs a total
                // of 28.00.
                for (int i = 0; i < lines.Count && i < batchCount; i++)
                {
                    PaygoSaleLine line = lines[i];
                    if (line == null)
                        continue;
                    decimal qty = line.Quantity <= 0 ? 1m : line.Quantity;
                    decimal price = line.UnitPrice < 0 ? 0m : line.UnitPrice;
                    fiscalTotal += qty * price;
                }
            }

            FiscalDiagnosticLog.Info(
                "PAYGO", "FISCAL_SALE", "START",
                "ItemCount=" + batchCount.ToString(CultureInfo.InvariantCulture) + "; " +
                FiscalDiagnosticLog.MoneyPair("Total", fiscalTotal) + "; " +
                FiscalDiagnosticLog.MoneyPair("Payment", paymentAmount));

            FiscalDiagnosticLog.Info(
                "PAYGO", "START_SALE", "START",
                "ItemCount=" + batchCount.ToString(CultureInfo.InvariantCulture));

            if (lines != null)
            {
                for (int i = 0; i < lines.Count && i < batchCount; i++)
                {
                    PaygoSaleLine line = lines[i];
                    if (line == null)
                        continue;

                    // Item log lines show the caller's raw quantity and price, not the adjusted
                    // values sent to the device.
                    FiscalDiagnosticLog.Info(
                        "PAYGO", "ADD_ITEM", "START",
                        "Name=" + (line.ProductName ?? string.Empty) +
                        "; Barcode=" + (line.Barcode ?? string.Empty) +
                        "; Qty=" + line.Quantity.ToString(CultureInfo.InvariantCulture) + "; " +
                        FiscalDiagnosticLog.MoneyPair("UnitPrice", line.UnitPrice) +
                        "; Vat=" + line.VatRate.ToString(CultureInfo.InvariantCulture) + "; Department=" +
                        (line.FiscalSectionNo.HasValue
                            ? line.FiscalSectionNo.Value.ToString(CultureInfo.InvariantCulture)
                            : string.Empty));
                }
            }

            // At the start of a split payment, the whole total is logged as remaining.
            if (!requireFullySettled)
            {
                FiscalDiagnosticLog.Info(
                    "PAYGO", "PARTIAL_PAYMENT", "START",
                    FiscalDiagnosticLog.MoneyPair("Total", fiscalTotal) + "; " +
                    FiscalDiagnosticLog.MoneyPair("Remaining", fiscalTotal));
            }
        }

        private static void LogPaygoPrintOutcome(
            PaygoConnectResult result,
            PAYGO_OKC.PAYGO_OKC.PrintReceiptRspParams rsp,
            string payOp,
            decimal paymentAmount,
            int itemCount,
            bool requireFullySettled)
        {
            decimal remain = result != null ? result.RemainAmount : 0m;
            decimal paid = result != null ? result.PaidAmount : 0m;
            string tech = PaygoTech(
                              result != null ? result.Status : string.Empty,
                              rsp.InternalErrNum,
                              rsp.TranStatus,
                              rsp.ReceiptNum,
                              rsp.ZNum) + "; " +
                          FiscalDiagnosticLog.MoneyPair("Amount", paymentAmount) + "; " +
                          FiscalDiagnosticLog.MoneyPair("Paid", paid) + "; " +
                          FiscalDiagnosticLog.MoneyPair("Remaining", remain);

            string st = result != null ? result.Status : string.Empty;
            // A payment the device did not take is logged as REJECTED and nothing else follows,
            // even before the Ok check.
            if (PaygoStatusCodes.IsPaymentNotTaken(st))
            {
                FiscalDiagnosticLog.Warn("PAYGO", payOp, "REJECTED", tech);
                if (!requireFullySettled)
                {
                    FiscalDiagnosticLog.Error(
                        "PAYGO", "PARTIAL_PAYMENT", "FAILED",
                        "Stage=" + payOp + "; " + tech);
                }

                return;
            }

            if (result != null && result.Ok)
            {
                // Item and sale-start success lines are written only when items were sent, so a
                // payment-only call logs just the payment.
                if (itemCount > 0)
                {
                    FiscalDiagnosticLog.Info(
                        "PAYGO", "ADD_ITEM", "SUCCESS",
                        "ItemCount=" + itemCount.ToString(CultureInfo.InvariantCulture));
                    FiscalDiagnosticLog.Info(
                        "PAYGO", "START_SALE", "SUCCESS",
                        "ItemCount=" + itemCount.ToString(CultureInfo.InvariantCulture) +
                        "; ReceiptNum=" + rsp.ReceiptNum + "; ZNum=" + rsp.ZNum);
                }

                FiscalDiagnosticLog.Info("PAYGO", payOp, "SUCCESS", tech);
                if (!requireFullySettled)
                {
                    // Each successful partial payment takes the next piece number from the
                    // diagnostic log.
                    int piece = FiscalDiagnosticLog.NextPartialPieceNo();
                    FiscalDiagnosticLog.Info(
                        "PAYGO", "PARTIAL_PAYMENT", "PIECE_SUCCESS",
                        "Piece=" + piece.ToString(CultureInfo.InvariantCulture) +
                        "; Type=" + (string.Equals(payOp, "PAYMENT_CARD", StringComparison.Ordinal)
                            ? "Card"
                            : "Cash") + "; " +
                        FiscalDiagnosticLog.MoneyPair("Amount", paymentAmount) + "; " +
                        FiscalDiagnosticLog.MoneyPair("Remaining", remain));
                }

                // SALE_FINAL is logged only when nothing is left to pay, including for a
                // payment-only call that closes a receipt.
                if (PaygoStatusCodes.IsRemainAmountSettled(remain))
                {
                    if (!requireFullySettled)
                    {
                        FiscalDiagnosticLog.Info(
                            "PAYGO", "PARTIAL_PAYMENT", "COMPLETE",
                            FiscalDiagnosticLog.MoneyPair("Remaining", 0m));
                    }

                    FiscalDiagnosticLog.Info(
                        "PAYGO", "SALE_FINAL", "SUCCESS",
                        "Brand=PAYGO; ReceiptNum=" + rsp.ReceiptNum + "; ZNum=" + rsp.ZNum + "; " +
                        FiscalDiagnosticLog.MoneyPair("Paid", paid) + "; " +
                        FiscalDiagnosticLog.MoneyPair("Remaining", remain) +
                        "; ReturnStatus=" + st);
                }
                return;
            }

            // On failure with items sent, the item and sale-start steps are also marked failed
            // before the payment failure is logged.
            if (itemCount > 0)
            {
                FiscalDiagnosticLog.Error(
                    "PAYGO", "ADD_ITEM", "FAIL",
                    "ItemCount=" + itemCount.ToString(CultureInfo.InvariantCulture) + "; " + tech);
                FiscalDiagnosticLog.Error("PAYGO", "START_SALE", "FAIL", tech);
            }

            FiscalDiagnosticLog.Error("PAYGO", payOp, "FAIL", tech);
            if (!requireFullySettled)
            {
                FiscalDiagnosticLog.Error(
                    "PAYGO", "PARTIAL_PAYMENT", "FAILED",
                    "Stage=" + payOp + "; " + tech);
            }
        }
    }
}
