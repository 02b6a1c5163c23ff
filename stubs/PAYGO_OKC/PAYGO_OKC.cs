// Stand-in for the Paygo cash-register SDK (PAYGO_PCPOSOKC.dll: class PAYGO_OKC.PAYGO_OKC and the
// PCPOSOKC report enum). It is not the device and opens no port: it keeps one simulated register in
// memory (pairing, cashier, open receipt, receipt and Z counters, departments) and answers each call
// with the status code the program expects (ReturnStatus). Card payments are approved at once;
// reports print nothing. Written from the program's calls only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace PCPOSOKC
{
    public enum ECR_RPRT_TYPS
    {
        ECR_RPRT_TYP_DES = 0x001,
        ECR_RPRT_TYP_DAILY_FISCAL = 0x002
    }
}

namespace PAYGO_OKC
{
    public class PAYGO_OKC
    {
        public struct CommonRspParams { public string InternalErrNum, TranStatus; }
        public struct EchoRspParams { public string InternalErrNum, TranStatus; }
        public struct FreeTextReqParams { public string FreeText_Format, FreeText_Duzen, FreeText_Msg; }
        public struct DoTransReqParams
        {
            public string ProcessType, Amount, DepartmentId, PLUID, NonTaxId, Quantity, UnitPrice, Barcode, Rate, ItemName, TranId, CollectionId;
            public FreeTextReqParams freeTextReqPrms;
        }
        public struct DoTranRspParams { public string InternalErrNum, TranStatus, ReceiptNum, ZNum; }
        public struct GetDepListRspParams { public string TranStatus, DepartmentInfo; }
        public struct GetVatRatesRspParams { public string InternalErrNum, TranStatus, VatRates; }
        public struct SetDepartmentListReqParams { public string Amount, DepartmentId, VatGroup, ItemName, DepLimitAmount; }
        public struct OpenDocumentReqParams
        {
            public string Amount, TranDate, TranTime, DocumentType, Vkn, BillSerialNo, DispatchNote_value, OrderNo, IsLaterOn_value,
                OwnerName, MerchantNo, IsTakeComm_value, Plate, Title, Commision;
        }
        public struct DoBatchTranReqParams { public int BatchItemCnt; public string strBatchTranItems; }
        /// <summary>Amount in kuruş; PaymentType "01 - Cash" or "02 - Credit card".</summary>
        public struct DoPaymentReqParams { public string PaymentType, CurrencyIndex, ExcRate, CurrencyFlag_value, Amount; }
        public struct PrintReceiptReqParams
        {
            public OpenDocumentReqParams openDocumentReqPrms;
            public DoBatchTranReqParams doBatchTranReqPrms;
            public DoPaymentReqParams doPaymentReqPrms;
            public FreeTextReqParams freeTextReqPrms;
        }
        /// <summary>Amounts as "0,00" TL.</summary>
        public struct PrintReceiptRspParams
        {
            public string InternalErrNum, TranStatus, TranDate, TranTime, ZNum, ReceiptNum, ReceiptUniqueNumber, Amount, RemainAmount,
                PaymentType, PaymentName, SoldItems;
        }
        public struct PrintReportReqParams
        {
            public string AcquirerId, ZNum, ReceiptNum, ReportType, StartDate, EndDate, StartTime, EndTime, StartZNo, EndZNo, StartRNo, EndRNo,
                StartPLUNo, EndPLUNo;
        }
        public struct PrintReportRspParams { public string TranStatus; }

        private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
        private static readonly int[] VatPercent100 = { 0, 100, 1000, 2000 };

        private int _commType = 2, _serverPort = 41200;
        private string _serialPort = string.Empty, _serverAddr = string.Empty;
        private bool _open, _paired, _cashier;
        private bool _receiptOpen;
        private long _total, _paid;
        private int _items, _receiptNo, _zNo = 1;
        private readonly SortedDictionary<int, string> _departments = new SortedDictionary<int, string>();

        public PAYGO_OKC(bool log) { }

        /// <summary>Result code of the last call (four characters, e.g. "2800").</summary>
        public string ReturnStatus { get; private set; } = string.Empty;

        public void paygo_SetLogStatus(bool enabled, string directory) { }
        public void paygo_SetDeviceInfo(string vendor, string module, string deviceId) { }

        public void paygo_SetCommunicateConfig(int commType, string serialPort, string serverAddr, int serverPort)
        {
            _commType = commType;
            _serialPort = serialPort ?? string.Empty;
            _serverAddr = serverAddr ?? string.Empty;
            _serverPort = serverPort;
        }

        /// <summary>Writes the stored config as ANSI text into the caller's 100-byte buffers.</summary>
        public void paygo_GetCommunicateConfig(ref int commType, IntPtr serialPort, IntPtr serverAddr, ref int serverPort)
        {
            commType = _commType;
            serverPort = _serverPort;
            WriteAnsi(serialPort, _serialPort);
            WriteAnsi(serverAddr, _serverAddr);
        }

        public void paygo_OpenSerialPortAndGMP3Echo_ToDevice(string serialPort, string serverAddr, string serverPort, ref EchoRspParams rsp)
        {
            Open(!string.IsNullOrWhiteSpace(serialPort), ref rsp);
        }

        public void paygo_OpenTcpIpAndGMP3Echo_ToDevice(string serialPort, string serverAddr, string serverPort, ref EchoRspParams rsp)
        {
            int port;
            Open(!string.IsNullOrWhiteSpace(serverAddr) && int.TryParse(serverPort, out port) && port > 0, ref rsp);
        }

        private void Open(bool ok, ref EchoRspParams rsp)
        {
            _open = ok;
            rsp.InternalErrNum = ok ? "0" : "1";
            rsp.TranStatus = ok ? "00" : "01";
            ReturnStatus = !ok ? "1102" : _paired ? "1100" : "1101";
        }

        public void paygo_GMP3Pair_ToDevice(ref EchoRspParams rsp)
        {
            if (_open) _paired = true;
            rsp.InternalErrNum = "0";
            rsp.TranStatus = Answer(_paired ? "1000" : "1002");
        }

        public void paygo_CloseComm() { _open = false; _cashier = false; }

        public void paygo_CashierLogin_ToDevice(string cashierId, string password, ref CommonRspParams rsp)
        {
            bool ok = Ready() && !string.IsNullOrEmpty(cashierId);
            if (ok) _cashier = true;
            rsp.InternalErrNum = "0";
            rsp.TranStatus = Answer(!Ready() ? "0067" : ok ? "2100" : "21CB");
        }

        public void paygo_CashierLogout_ToDevice(ref CommonRspParams rsp)
        {
            _cashier = false;
            rsp.InternalErrNum = "0";
            rsp.TranStatus = Answer(Ready() ? "3100" : "0067");
        }

        public void paygo_ChangeEcrMode_ToDevice(string mode, ref CommonRspParams rsp)
        {
            rsp.InternalErrNum = "0";
            rsp.TranStatus = Answer(!_cashier ? "1700" : "3300");
        }

        /// <summary>Single transactions; only the void of the open receipt (ProcessType AA) is used.</summary>
        public void paygo_DoTran_ToDevice(DoTransReqParams req, ref DoTranRspParams rsp)
        {
            rsp.InternalErrNum = "0";
            rsp.ReceiptNum = _receiptNo.ToString(CultureInfo.InvariantCulture);
            rsp.ZNum = _zNo.ToString(CultureInfo.InvariantCulture);
            if (!_cashier) { rsp.TranStatus = Answer("1700"); return; }
            if (req.ProcessType != "AA") { rsp.TranStatus = Answer("2401"); return; }
            bool wasOpen = _receiptOpen;
            _receiptOpen = false;
            _total = _paid = 0;
            _items = 0;
            rsp.TranStatus = Answer(wasOpen ? "2400" : "2401");
        }

        public void paygo_GetDepList_ToDevice(ref GetDepListRspParams rsp)
        {
            if (_departments.Count == 0)
                for (int i = 1; i <= VatPercent100.Length; i++) _departments[i] = "KISIM " + i;
            var sb = new StringBuilder();
            foreach (var d in _departments) sb.Append(d.Key).Append(". ").Append(d.Value).Append('\n');
            rsp.DepartmentInfo = Ready() ? sb.ToString() : string.Empty;
            rsp.TranStatus = Answer(Ready() ? "2000" : "0067");
        }

        /// <summary>VAT rates as 4-digit groups of percent × 100.</summary>
        public void paygo_GetVatRates_ToDevice(ref GetVatRatesRspParams rsp)
        {
            var sb = new StringBuilder();
            foreach (int v in VatPercent100) sb.Append(v.ToString("D4", CultureInfo.InvariantCulture));
            rsp.VatRates = Ready() ? sb.ToString() : string.Empty;
            rsp.InternalErrNum = "0";
            rsp.TranStatus = Answer(Ready() ? "2000" : "0067");
        }

        public void paygo_SetDepList_ToDevice(SetDepartmentListReqParams req, ref CommonRspParams rsp)
        {
            int id;
            bool ok = Ready() && int.TryParse(req.DepartmentId, out id) && id > 0 && id <= 99;
            if (ok) _departments[int.Parse(req.DepartmentId)] = req.ItemName ?? string.Empty;
            rsp.InternalErrNum = ok ? "0" : "1";
            rsp.TranStatus = Answer(ok ? "2000" : "2001");
        }

        /// <summary>
        /// Opens a receipt if none is open, adds the batch items (quantity in thousandths, unit price in
        /// kuruş), then takes the payment. The receipt closes once it is fully paid (2800); a part
        /// payment leaves it open (2600).
        /// </summary>
        public void paygo_PrintReceipt_ToDevice(PrintReceiptReqParams req, ref PrintReceiptRspParams rsp)
        {
            rsp.InternalErrNum = "0";
            rsp.TranDate = DateTime.Now.ToString("yyMMdd", CultureInfo.InvariantCulture);
            rsp.TranTime = DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture);
            rsp.ZNum = _zNo.ToString(CultureInfo.InvariantCulture);
            rsp.ReceiptNum = (_receiptOpen ? _receiptNo : _receiptNo + 1).ToString(CultureInfo.InvariantCulture);
            rsp.Amount = rsp.RemainAmount = Money(0);
            rsp.PaymentType = req.doPaymentReqPrms.PaymentType;
            rsp.PaymentName = (req.doPaymentReqPrms.PaymentType ?? string.Empty).Length > 5 ? req.doPaymentReqPrms.PaymentType.Substring(5) : string.Empty;
            if (!_cashier) { rsp.TranStatus = Answer("1700"); return; }

            long added = 0;
            int count = 0;
            foreach (string block in (req.doBatchTranReqPrms.strBatchTranItems ?? string.Empty).Split('\r'))
            {
                var f = Fields(block);
                string q, p;
                if (!f.TryGetValue("Quantity", out q) || !f.TryGetValue("UnitPrice", out p)) continue;
                added += (long)Math.Round(long.Parse(q, CultureInfo.InvariantCulture) * long.Parse(p, CultureInfo.InvariantCulture) / 1000m, MidpointRounding.AwayFromZero);
                count++;
            }
            if (!_receiptOpen && count == 0) { rsp.TranStatus = Answer("2601"); return; }
            if (!_receiptOpen)
            {
                _receiptOpen = true;
                _receiptNo++;
                _total = _paid = 0;
                _items = 0;
            }
            _total += added;
            _items += count;

            long amount;
            long.TryParse(req.doPaymentReqPrms.Amount, NumberStyles.Integer, CultureInfo.InvariantCulture, out amount);
            if (amount <= 0) { rsp.RemainAmount = Money(_total - _paid); rsp.TranStatus = Answer("2601"); return; }
            long taken = Math.Min(amount, _total - _paid);
            _paid += taken;
            rsp.Amount = Money(taken);
            rsp.RemainAmount = Money(_total - _paid);
            rsp.SoldItems = _items.ToString(CultureInfo.InvariantCulture);
            rsp.ReceiptUniqueNumber = _zNo.ToString("D4", CultureInfo.InvariantCulture) + _receiptNo.ToString("D4", CultureInfo.InvariantCulture);
            if (_paid < _total) { rsp.TranStatus = Answer("2600"); return; }
            _receiptOpen = false;
            rsp.TranStatus = Answer("2800");
        }

        /// <summary>Prints nothing; a daily fiscal (Z) report advances the Z number and restarts receipt numbering.</summary>
        public void paygo_PrintReport_ToDevice(PrintReportReqParams req, ref PrintReportRspParams rsp)
        {
            if (!_cashier) { rsp.TranStatus = Answer("1700"); return; }
            if (_receiptOpen) { rsp.TranStatus = Answer("5001"); return; }
            int type;
            if (int.TryParse(req.ReportType, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out type) && type == (int)PCPOSOKC.ECR_RPRT_TYPS.ECR_RPRT_TYP_DAILY_FISCAL)
            {
                _zNo++;
                _receiptNo = 0;
            }
            rsp.TranStatus = Answer("5000");
        }

        private bool Ready() => _open && _paired;

        private string Answer(string status)
        {
            ReturnStatus = status;
            return status.Substring(2);
        }

        private static string Money(long kurus) => (kurus / 100m).ToString("0.00", Tr);

        private static Dictionary<string, string> Fields(string block)
        {
            var f = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in block.Split('\n'))
            {
                int c = line.IndexOf(':');
                if (c > 0) f[line.Substring(0, c).Trim()] = line.Substring(c + 1).Trim();
            }
            return f;
        }

        private static void WriteAnsi(IntPtr buffer, string text)
        {
            if (buffer == IntPtr.Zero) return;
            byte[] b = Encoding.Default.GetBytes(text ?? string.Empty);
            int n = Math.Min(b.Length, 99);
            Marshal.Copy(b, 0, buffer, n);
            Marshal.WriteByte(buffer, n, 0);
        }
    }
}
