// Stand-in for the InPos cash-register SDK (InposExt.Net.dll, namespace Inpos). It is not the device
// and talks to no device: it keeps one simulated register in memory (cashier login, one open sale,
// its totals and payments, receipt and Z counters) so the program's InPos code can run. Card
// payments are approved at once; reports print nothing. Written from the program's calls only.
using System;
using System.Collections.Generic;

namespace Inpos
{
    /// <summary>The numbers follow the program's own checks (InPosCardFinalizer.ClassifyAddPayment, IsInposPaperOut): 2 connection, 3 null argument, 9 printer/paper.</summary>
    public enum InposExtError
    {
        InposNoError = 0,
        InposErrorConnection = 1,
        InposErrorCommunicationError = 2,
        InposErrorNullArgument = 3,
        InposErrorInvalidCommand = 4,
        InposErrorLowLevelCommunication = 5,
        InposErrorNotLogged = 6,
        InposErrorChecksumError = 7,
        InposErrorFiscalReceiptNotFinished = 8,
        InposErrorPrinter = 9
    }

    public enum InposExtErrorDetail { InposErrorDetailNone = 0 }

    /// <summary>
    /// Register state. The ECR_* and short names are the same states under the other spellings the
    /// program uses; InPosCardFinalizerSelfTest fixes which ones match (MainMenu is the idle ECR_IDLE,
    /// WaitingForInput the open sale ECR_SALE_OPEN, NotUsable the paper-out state).
    /// </summary>
    public enum InposEcrState
    {
        InposEcrNone = 0,
        InposEcrLogin = 1,
        InposEcrIdle = 2,
        InposEcrMainMenu = 3, MainMenu = InposEcrMainMenu, ECR_IDLE = InposEcrMainMenu,
        InposEcrSaleStarted = 4, ECR_SALE_OPEN = InposEcrSaleStarted, WaitingForInput = InposEcrSaleStarted,
        InposEcrPaymentSelect = 5, ECR_PAYMENT_OPEN = InposEcrPaymentSelect,
        InposEcrWaitingForCard = 6, ECR_CARD = InposEcrWaitingForCard, CardOperation = InposEcrWaitingForCard,
        InposEcrBankConnection = 7, ECR_CARD_LOADING = InposEcrBankConnection,
        InposEcrPrintBank = 8,
        InposEcrPrintingMerchantSlip = 9, ECR_MERCHANT_RECEIPT = InposEcrPrintingMerchantSlip, PrintRecpept = InposEcrPrintingMerchantSlip,
        InposEcrSaleWithCardPaymentCanceled = 10, ECR_FAILED_TRS = InposEcrSaleWithCardPaymentCanceled, Cancelled = InposEcrSaleWithCardPaymentCanceled,
        InposEcrPaperOut = 11, ECR_NOTUSABLE = InposEcrPaperOut, NotUsable = InposEcrPaperOut,
        InposEcrReportPrinting = 12,
        ECR_PACKED_RECEIPT = 14,
        ECR_CANCELLING = 15
    }

    /// <summary>State of the sale inside the register (unsigned, as the program's casts expect).</summary>
    public enum InposEcrSaleState : uint
    {
        InposSaleIdle = 0, Idle = InposSaleIdle,
        InposSaleWaitingForSalePayment = 1, ECR_SALE_IN_PROGRESS = InposSaleWaitingForSalePayment, WaitingInput = InposSaleWaitingForSalePayment,
        InposSaleWaitingForTransactionCompleted = 2, ECR_SALE_CARD_IN_PROGRESS = InposSaleWaitingForTransactionCompleted, CardTransaction = InposSaleWaitingForTransactionCompleted,
        InposSaleWaitingForReceiptReceive = 3, DataFinalized = InposSaleWaitingForReceiptReceive,
        ECR_SALE_PAYMENT_IN_PROGRESS = 4
    }

    public enum InposSaleType { InposSaleTypeNone = 0 }
    public enum PaymentType { PaymentTypeCash = 0, PaymentTypeCreditCard = 1 }
    public enum Unit { UnitAdet = 0 }

    /// <summary>Amounts in kuruş.</summary>
    public struct InposEcrSaleTotals
    {
        public ulong totalAmount;
        public ulong amountToPay;
        public ulong cashPaymentAmount;
        public ulong creditCardPaymentAmount;
    }

    /// <summary>A sale line: unit price in kuruş, multiplier = quantity × 1000. For SectionData the multiplier carries the VAT rate × 100.</summary>
    public struct InposEcrSaleItem
    {
        public string name;
        public ulong unitPrice;
        public uint multiplier;
        public uint discountRate;
        public uint discountAmount;
        public byte section;
        public Unit unit;
    }

    public struct InposSaleReceipt
    {
        public uint receiptNo;
        public uint zNo;
    }

    public static class InposExt
    {
        public delegate void EcrStateChangeCallback(int ecrState, int saleState);

        private static readonly object Sync = new object();
        private static readonly uint[] SectionVat = { 0, 100, 1000, 2000 };
        private static bool _connected, _loggedIn;
        private static string _device = string.Empty;
        private static InposEcrState _state = InposEcrState.InposEcrNone;
        private static InposEcrSaleState _sale = InposEcrSaleState.InposSaleIdle;
        private static InposEcrSaleTotals _totals, _lastTotals;
        private static readonly List<InposEcrSaleItem> _items = new List<InposEcrSaleItem>();
        private static uint _receiptNo, _zNo = 1, _lastReceiptNo;
        private static DateTime _printingUntil, _lastZ = DateTime.Now;
        private static EcrStateChangeCallback _callback;

        /// <summary>The sale limit reported by the register, in kuruş.</summary>
        public static ulong SaleLimitKurus = 10000000;

        public static InposExtError Initialize(uint applicationNo, string serialNo, string ip, ushort port, uint timeoutMs)
        {
            lock (Sync)
            {
                if (string.IsNullOrWhiteSpace(ip) || port == 0 || applicationNo == 0)
                    return InposExtError.InposErrorCommunicationError;
                _connected = true;
                _device = (serialNo ?? string.Empty) + " " + ip + ":" + port + " App " + applicationNo;
                if (_state == InposEcrState.InposEcrNone)
                    SetState(InposEcrState.InposEcrLogin, InposEcrSaleState.InposSaleIdle);
                return InposExtError.InposNoError;
            }
        }

        public static void Close() { lock (Sync) _connected = false; }
        public static void SetEcrStateCallback(EcrStateChangeCallback callback) { _callback = callback; }
        public static InposExtErrorDetail ErrorDetail() => InposExtErrorDetail.InposErrorDetailNone;

        public static void ActiveDevice(out string device) { device = _connected ? _device : string.Empty; }

        public static InposExtError Login(uint timeoutMs) => Run(false, () =>
        {
            _loggedIn = true;
            if (_state == InposEcrState.InposEcrLogin) SetState(InposEcrState.InposEcrMainMenu, _sale);
            return InposExtError.InposNoError;
        });

        public static InposExtError Logout(uint timeoutMs) => Run(false, () =>
        {
            if (!_loggedIn) return InposExtError.InposErrorNotLogged;
            if (_sale != InposEcrSaleState.InposSaleIdle) return InposExtError.InposErrorFiscalReceiptNotFinished;
            _loggedIn = false;
            SetState(InposEcrState.InposEcrLogin, InposEcrSaleState.InposSaleIdle);
            return InposExtError.InposNoError;
        });

        public static InposExtError EcrState(uint timeoutMs, out InposEcrState state)
        {
            InposEcrSaleState sale;
            return EcrSaleState(timeoutMs, out state, out sale);
        }

        public static InposExtError EcrSaleState(uint timeoutMs, out InposEcrState state, out InposEcrSaleState sale)
        {
            lock (Sync)
            {
                state = _connected ? _state : InposEcrState.InposEcrNone;
                sale = _sale;
                if (!_connected) return InposExtError.InposErrorConnection;
                if (_printingUntil > DateTime.Now) state = InposEcrState.InposEcrReportPrinting;
                return InposExtError.InposNoError;
            }
        }

        public static InposExtError StartSale(uint timeoutMs) => Run(true, () =>
        {
            if (_sale != InposEcrSaleState.InposSaleIdle) return InposExtError.InposErrorInvalidCommand;
            _items.Clear();
            _totals = new InposEcrSaleTotals();
            SetState(InposEcrState.InposEcrSaleStarted, InposEcrSaleState.InposSaleWaitingForSalePayment);
            return InposExtError.InposNoError;
        });

        public static InposExtError AddSaleItem(uint timeoutMs, ref InposEcrSaleItem item, ref InposEcrSaleTotals totals)
        {
            var it = item;
            var result = InposExtError.InposNoError;
            var t = totals;
            result = Run(true, () =>
            {
                if (_state != InposEcrState.InposEcrSaleStarted) return InposExtError.InposErrorInvalidCommand;
                if (string.IsNullOrEmpty(it.name) || it.multiplier == 0) return InposExtError.InposErrorNullArgument;
                ulong line = (ulong)Math.Round(it.unitPrice * (decimal)it.multiplier / 1000m, MidpointRounding.AwayFromZero);
                line = line > it.discountAmount ? line - it.discountAmount : 0;
                if (it.discountRate > 0) line -= line * Math.Min(it.discountRate, 100u) / 100;
                _items.Add(it);
                _totals.totalAmount += line;
                _totals.amountToPay += line;
                t = _totals;
                return InposExtError.InposNoError;
            });
            totals = t;
            return result;
        }

        /// <summary>Takes a payment; cash above the amount owed is change. The receipt closes once nothing is owed.</summary>
        public static InposExtError AddPayment(PaymentType type, ulong amount) => Run(true, () =>
        {
            if (_sale == InposEcrSaleState.InposSaleIdle) return InposExtError.InposErrorInvalidCommand;
            if (_totals.totalAmount == 0) return InposExtError.InposErrorFiscalReceiptNotFinished;
            if (amount == 0) return InposExtError.InposErrorNullArgument;
            Pay(type, amount);
            return InposExtError.InposNoError;
        });

        /// <summary>Pays what is still owed with the given type and closes the receipt.</summary>
        public static InposExtError EndSale(PaymentType type) => Run(true, () =>
        {
            if (_sale == InposEcrSaleState.InposSaleIdle) return InposExtError.InposErrorInvalidCommand;
            if (_totals.totalAmount == 0) return InposExtError.InposErrorFiscalReceiptNotFinished;
            if (_totals.amountToPay > 0) Pay(type, _totals.amountToPay);
            return InposExtError.InposNoError;
        });

        public static InposExtError CancelSale(uint timeoutMs) => Run(true, () =>
        {
            _items.Clear();
            _totals = new InposEcrSaleTotals();
            SetState(InposEcrState.InposEcrMainMenu, InposEcrSaleState.InposSaleIdle);
            return InposExtError.InposNoError;
        });

        /// <summary>Totals of the open sale, or of the last closed receipt when no sale is open; the receipt numbers of the last closed receipt.</summary>
        public static InposExtError SaleState(uint timeoutMs, out InposEcrSaleState sale, ref InposEcrSaleTotals totals, ref InposSaleReceipt receipt)
        {
            lock (Sync)
            {
                sale = _sale;
                if (!_connected) return InposExtError.InposErrorConnection;
                totals = _sale == InposEcrSaleState.InposSaleIdle ? _lastTotals : _totals;
                receipt = new InposSaleReceipt { receiptNo = _lastReceiptNo, zNo = _zNo };
                return InposExtError.InposNoError;
            }
        }

        public static InposExtError ReceiptData(uint timeoutMs, ref InposSaleReceipt receipt, ref InposEcrSaleTotals totals)
        {
            lock (Sync)
            {
                if (!_connected) return InposExtError.InposErrorConnection;
                if (_lastReceiptNo == 0) return InposExtError.InposErrorInvalidCommand;
                receipt = new InposSaleReceipt { receiptNo = _lastReceiptNo, zNo = _zNo };
                totals = _lastTotals;
                return InposExtError.InposNoError;
            }
        }

        public static InposExtError SaleType(uint timeoutMs, ref InposSaleType type)
        {
            type = InposSaleType.InposSaleTypeNone;
            return _connected ? InposExtError.InposNoError : InposExtError.InposErrorConnection;
        }

        /// <summary>Sections 1-4 are defined, with VAT 0, 1, 10 and 20 % (multiplier = rate × 100).</summary>
        public static InposExtError SectionData(uint timeoutMs, ref InposEcrSaleItem item)
        {
            if (!_connected) return InposExtError.InposErrorConnection;
            if (item.section < 1 || item.section > SectionVat.Length)
            {
                item.name = string.Empty;
                item.multiplier = 0;
                return InposExtError.InposNoError;
            }
            item.name = "KISIM " + item.section;
            item.multiplier = SectionVat[item.section - 1];
            return InposExtError.InposNoError;
        }

        public static InposExtError SaleLimit(uint timeoutMs, ref ulong limit) { limit = SaleLimitKurus; return Connected(); }
        public static InposExtError LastZDateTime(uint timeoutMs, ref int date) { date = ToUnix(_lastZ); return Connected(); }
        public static InposExtError EcrDateTime(uint timeoutMs, ref int date) { date = ToUnix(DateTime.Now); return Connected(); }
        public static InposExtError BlockEcrKeys() => Connected();
        public static InposExtError UnblockEcrKeys() => Connected();
        public static InposExtError XReport() => Report(false);
        public static InposExtError ZReport() => Report(true);

        private static InposExtError Report(bool z) => Run(true, () =>
        {
            if (_sale != InposEcrSaleState.InposSaleIdle) return InposExtError.InposErrorFiscalReceiptNotFinished;
            _printingUntil = DateTime.Now.AddMilliseconds(1500);
            if (z)
            {
                _zNo++;
                _receiptNo = 0;
                _lastReceiptNo = 0;
                _lastTotals = new InposEcrSaleTotals();
                _lastZ = DateTime.Now;
            }
            return InposExtError.InposNoError;
        });

        private static void Pay(PaymentType type, ulong amount)
        {
            ulong taken = Math.Min(amount, _totals.amountToPay);
            if (type == PaymentType.PaymentTypeCreditCard) _totals.creditCardPaymentAmount += taken;
            else _totals.cashPaymentAmount += taken;
            _totals.amountToPay -= taken;
            if (_totals.amountToPay > 0)
            {
                SetState(InposEcrState.InposEcrPaymentSelect, InposEcrSaleState.InposSaleWaitingForSalePayment);
                return;
            }
            _lastReceiptNo = ++_receiptNo;
            _lastTotals = _totals;
            _items.Clear();
            _totals = new InposEcrSaleTotals();
            SetState(InposEcrState.InposEcrMainMenu, InposEcrSaleState.InposSaleIdle);
        }

        private static InposExtError Run(bool needLogin, Func<InposExtError> action)
        {
            InposExtError result;
            lock (Sync)
            {
                if (!_connected) return InposExtError.InposErrorConnection;
                if (needLogin && !_loggedIn) return InposExtError.InposErrorNotLogged;
                result = action();
            }
            return result;
        }

        private static void SetState(InposEcrState state, InposEcrSaleState sale)
        {
            bool changed = state != _state || sale != _sale;
            _state = state;
            _sale = sale;
            if (changed) _callback?.Invoke((int)state, (int)sale);
        }

        private static InposExtError Connected() => _connected ? InposExtError.InposNoError : InposExtError.InposErrorConnection;
        private static int ToUnix(DateTime t) => (int)(t.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds;
    }
}

// The program imports these SDK namespaces without using a type from them.
namespace Inpos.ExternalSale { internal static class NamespaceMarker { } }
namespace Inpos.Ext.Core.Interface { internal static class NamespaceMarker { } }
