// Stand-in for a Pavo payment/fiscal terminal's REST JSON interface (POST /{Operation}), as called by
// Services/Pavo/*: every body carries a TransactionHandle whose serial number must match and whose
// sequence must not go back; sales (one call or started, paid and finalized in steps), cancels,
// look-ups, payment mediators, reports and end of day. Card payments are always approved.
using System.Text.Json.Nodes;

namespace Devices;

/// <summary>
/// Keeps its sales and counters in memory and handles every request under one lock. Handle answers
/// 200 with a HasError envelope, except for an operation that passes the handle checks but is not
/// known, which gets 404. Dispatch first checks the TransactionHandle: the serial must match, and
/// the sequence must not drop below the last one seen, though Pairing resets it. Only one OPEN sale
/// may exist. CompleteSale removes a sale that is not paid in full, while StartSaleWithItems leaves
/// the sale open for AddPayment and FinalizeSale. Finishing a sale needs payments within 0.005 of
/// the total. Cancelling by InvoiceNo voids a finished sale and issues a new receipt number. Z
/// reports and PerformEOD are refused while a sale is open; otherwise they advance ZNo and restart
/// receipt numbering.
/// </summary>
sealed class Pavo
{
    sealed class Sale
    {
        public string SaleNumber, OrderNo, ReceiptNo, Status = "OPEN"; // OPEN, DONE, CANCELLED
        public decimal Total, Paid;
        public int ZNo;
        public readonly List<(JsonNode Mediator, decimal Amount)> Payments = new();
    }

    const string Serial = "PAVO-STUB-0001", DeviceFingerprint = "PAVO-FP-0001";
    static readonly string[] TaxGroups = { "KDV0", "KDV1", "KDV10", "KDV20" };
    readonly object _gate = new();
    readonly List<Sale> _sales = new();
    int _lastSeq, _nextSale = 7000, _receiptNo, _zNo = 1;
    string _user;

    public async Task Handle(HttpContext c)
    {
        var body = await J.Body(c);
        string op = c.Request.Path.Value?.Trim('/') ?? "";
        J.Log("pavo", op);
        JsonObject reply;
        lock (_gate) reply = Dispatch(op, body ?? new JsonObject());
        await J.Send(c, reply == null ? 404 : 200, reply ?? Fail(0, 404, "Bilinmeyen işlem: " + op));
    }

    JsonObject Dispatch(string op, JsonObject body)
    {
        var handle = body["TransactionHandle"] as JsonObject;
        if (handle == null) return Fail(0, 70, "TransactionHandle gerekli.");
        int seq = (int)J.Dec(handle["TransactionSequence"]);
        if (J.Str(handle["SerialNumber"]) != Serial) return Fail(seq, 71, "Seri numarası cihazla eşleşmiyor.");
        if (op == "Pairing") _lastSeq = 0;
        if (seq < _lastSeq) return Fail(_lastSeq, 73, "İşlem sıra numarası geçersiz.");
        _lastSeq = seq;
        var s = body["Sale"] as JsonObject ?? new JsonObject();
        Sale sale;
        switch (op)
        {
            case "Ping": case "Logout": case "PrintOut":
                if (op == "Logout") _user = null;
                return Ok(seq, new JsonObject());
            case "GetDeviceInfo":
                return Ok(seq, new JsonObject { ["serialNumber"] = Serial, ["fingerPrint"] = DeviceFingerprint, ["model"] = "PAVO stand-in", ["networkStatus"] = "ONLINE" });
            case "Pairing":
                return Ok(seq, new JsonObject { ["PairingId"] = Guid.NewGuid().ToString("N"), ["SerialNumber"] = Serial });
            case "Login": case "LoginWithPin":
                var login = body["LoginInfo"] as JsonObject;
                string user = J.Str(login?["UserName"]), secret = J.Str(login?["Password"] ?? login?["Pin"]);
                if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(secret)) return Fail(seq, 83, "Kullanıcı adı veya şifre hatalı.");
                _user = user;
                return Ok(seq, new JsonObject { ["UserName"] = user });
            case "PaymentMediators":
                return Ok(seq, new JsonArray(Mediator(1, "Nakit"), Mediator(2, "Kredi Kartı"), Mediator(3, "Yemek Kartı")));
            case "CompleteSale": case "StartSaleWithItems":
                if (_sales.Exists(x => x.Status == "OPEN")) return Fail(seq, 30, "Askıda satış var; önce tamamlayın veya iptal edin.");
                sale = new Sale { SaleNumber = (++_nextSale).ToString(), OrderNo = J.Str(s["OrderNo"]), ZNo = _zNo };
                foreach (var it in s["AddedSaleItems"] as JsonArray ?? new JsonArray())
                {
                    string group = J.Str(it?["TaxGroupCode"]) ?? "KDV0";
                    if (Array.IndexOf(TaxGroups, group) < 0) return Fail(seq, 45, "Vergi grubu cihazda tanımlı değil: " + group);
                    sale.Total += J.Dec(it?["TotalPriceAmount"]);
                }
                if (sale.Total <= 0m) return Fail(seq, 40, "Satış kalemi yok.");
                _sales.Add(sale);
                if (op == "StartSaleWithItems") return Ok(seq, Data(sale));
                var done = Pay(seq, sale, s, true);
                if (sale.Status == "OPEN") _sales.Remove(sale); // a one-call sale that is not paid in full is refused whole
                return done;
            case "AddPayment": case "AddPaymentAndFinalizeSale": case "FinalizeSale": case "ReverseLastPayment":
                sale = Find(s);
                if (sale == null || sale.Status != "OPEN") return Fail(seq, 2, "Açık satış bulunamadı.");
                if (op == "ReverseLastPayment")
                {
                    if (sale.Payments.Count > 0) { sale.Paid -= sale.Payments[^1].Amount; sale.Payments.RemoveAt(sale.Payments.Count - 1); }
                    return Ok(seq, Data(sale));
                }
                return Pay(seq, sale, s, op != "AddPayment" || s["FinalizeAndReturnSale"]?.GetValue<bool>() == true);
            case "CancelSale": case "AbandonSuspendedSale":
                string invoiceNo = J.Str(s["InvoiceNo"]);
                sale = invoiceNo != null ? _sales.Find(x => x.ReceiptNo == invoiceNo && x.Status == "DONE") : Find(s);
                if (sale == null || (invoiceNo == null && sale.Status != "OPEN")) return Fail(seq, 2, "İptal edilecek satış bulunamadı.");
                sale.Status = "CANCELLED";
                J.Log("pavo", "sale " + sale.SaleNumber + " cancelled");
                var cancelled = Data(sale);
                cancelled["ReceiptNo"] = (++_receiptNo).ToString(); // the void document
                cancelled.Remove("StatusId");
                return Ok(seq, cancelled);
            case "GetSaleResult": case "CheckPendingSale": case "LastProcessedSale":
                sale = op == "LastProcessedSale" ? _sales.LastOrDefault() : Find(s);
                return sale == null ? Fail(seq, 2, "Satış bulunamadı.") : Ok(seq, Data(sale));
            case "CreateReport": case "QueryReport": case "PerformEOD":
                string type = J.Str(body["ReportType"] ?? body["ReportData"]?["ReportType"]) ?? "ZReport";
                bool z = op == "PerformEOD" || type.StartsWith("Z", StringComparison.OrdinalIgnoreCase);
                if (z && op != "QueryReport")
                {
                    if (_sales.Exists(x => x.Status == "OPEN")) return Fail(seq, 30, "Askıda satış var; Z raporu alınamaz.");
                    _zNo++;
                    _receiptNo = 0;
                }
                return Ok(seq, new JsonObject { ["ReportType"] = type, ["ZNo"] = z ? _zNo - 1 : _zNo });
            case "PerformBatchEod":
                return Ok(seq, new JsonObject { ["EodResult"] = new JsonArray(new JsonObject { ["MediatorId"] = 2, ["IsSucceeded"] = true }) });
        }
        return null;
    }

    /// <summary>Takes the payments in the request; when asked to finish, the sale must be paid in full
    /// and gets the next receipt number.</summary>
    JsonObject Pay(int seq, Sale sale, JsonObject s, bool finish)
    {
        foreach (var p in s["PaymentInformations"] as JsonArray ?? new JsonArray())
        {
            decimal amount = J.Dec(p?["Amount"]);
            sale.Payments.Add((p?["Mediator"]?.DeepClone(), amount));
            sale.Paid += amount;
        }
        if (finish)
        {
            if (sale.Paid + 0.005m < sale.Total)
                return Fail(seq, 41, "Ödeme tutarı satış toplamından az: " + J.Money(sale.Paid) + " / " + J.Money(sale.Total));
            sale.Status = "DONE";
            sale.ReceiptNo = (++_receiptNo).ToString();
            J.Log("pavo", $"sale {sale.SaleNumber} receipt {sale.ReceiptNo} total {J.Money(sale.Total)}");
        }
        return Ok(seq, Data(sale));
    }

    Sale Find(JsonObject s)
    {
        string number = J.Str(s["SaleNumber"]), order = J.Str(s["OrderNo"]);
        return _sales.FindLast(x => number != null ? x.SaleNumber == number : order != null && x.OrderNo == order);
    }

    static JsonObject Data(Sale sale)
    {
        var payments = new JsonArray();
        foreach (var p in sale.Payments)
            payments.Add(new JsonObject
            {
                ["Mediator"] = p.Mediator?.DeepClone(), ["PaymentAmount"] = p.Amount, ["StatusId"] = 2, // 2: approved
                [J.Str(p.Mediator) == "1" ? "CashPayment" : "OnlinePayment"] = new JsonObject { ["Amount"] = p.Amount },
            });
        var d = new JsonObject
        {
            ["SaleNumber"] = sale.SaleNumber, ["OrderNo"] = sale.OrderNo, ["ZNo"] = sale.ZNo,
            ["GrossPrice"] = sale.Total, ["TotalPrice"] = sale.Total, ["RemainingPaymentAmount"] = Math.Max(0m, sale.Total - sale.Paid),
            ["IsSuspendedSale"] = sale.Status == "OPEN", ["AddedPayments"] = payments,
        };
        if (sale.Status == "DONE") d["ReceiptNo"] = sale.ReceiptNo;
        if (sale.Status == "CANCELLED") d["StatusId"] = 7;
        return d;
    }

    static JsonObject Mediator(int id, string name) => new() { ["Id"] = id, ["Name"] = name, ["PaymentTypeId"] = id, ["IsActive"] = true };

    static JsonObject Handle(int seq) => new()
    {
        ["SerialNumber"] = Serial, ["TransactionDate"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
        ["TransactionSequence"] = seq, ["Fingerprint"] = DeviceFingerprint,
    };

    static JsonObject Ok(int seq, JsonNode data) => new() { ["HasError"] = false, ["ErrorCode"] = 0, ["Message"] = "", ["Data"] = data, ["TransactionHandle"] = Handle(seq) };

    static JsonObject Fail(int seq, int code, string message) =>
        new() { ["HasError"] = true, ["ErrorCode"] = code, ["ErrorMessage"] = message, ["Data"] = null, ["TransactionHandle"] = Handle(seq) };
}
