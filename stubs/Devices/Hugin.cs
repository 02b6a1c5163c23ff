// Stand-in for a Hugin fiscal register's PC-Link HTTPS JSON interface (/v1/...), as called by
// Services/HuginPcLink*.cs: settings (pairing serial), status, documents (sale, charge account,
// custom), EFT payments, cancel/resume and X/Z reports. Card payments are always approved.
using System.Text.Json.Nodes;

namespace Devices;

/// <summary>
/// Keeps its documents and counters in memory and handles every request under one lock. Handle
/// rejects a body that is not a JSON object with 400, and rejects an X-SerialNo header that is
/// present but differs from Serial with 401; only then does Dispatch route by method and path. Only
/// one document may be OPEN at a time: creating a document or printing a Z report while one is open
/// gives 409. Complete checks each item against the fixed VAT table and adds the EFT amounts
/// already taken on the document to the payments in the body. If the items total zero, the payments
/// become the document total. A Z report restarts receipt numbering and advances zNo.
/// </summary>
sealed class Hugin
{
    sealed class Doc
    {
        public string Id, Category, Status = "OPEN", ReceiptNo;
        public decimal Amount;
        public readonly List<(decimal Amount, string TrxId, string Auth)> Eft = new();
    }

    const string Serial = "HUGIN-STUB-0001";
    static readonly int[] VatRates = { 0, 1, 10, 20 };
    readonly object _gate = new();
    readonly List<Doc> _docs = new();
    int _nextDoc = 1000, _receiptNo, _zNo = 1, _nextTrx = 500;

    public async Task Handle(HttpContext c)
    {
        var body = await J.Body(c);
        string method = c.Request.Method, path = c.Request.Path.Value?.TrimEnd('/') ?? "";
        string serial = c.Request.Headers["X-SerialNo"];
        J.Log("hugin", method + " " + path);
        (int, JsonObject) reply;
        if (body == null) reply = (400, Err("ERR_BAD_JSON", "Geçersiz istek", "JSON çözümlenemedi."));
        else if (!string.IsNullOrEmpty(serial) && serial != Serial) reply = (401, Err("ERR_SERIAL", "Seri numarası hatalı", "Cihaz eşleştirmesini yenileyin."));
        else lock (_gate) reply = Dispatch(method, path, body);
        await J.Send(c, reply.Item1, reply.Item2);
    }

    (int, JsonObject) Dispatch(string method, string path, JsonObject body)
    {
        var seg = path.Split('/', StringSplitOptions.RemoveEmptyEntries); // v1, documents, {id}, ...
        if (method == "GET" && path == "/v1/settings")
            return Ok(new JsonObject { ["serialNo"] = Serial, ["applications"] = new JsonArray(App(1, "Banka 1"), App(2, "Banka 2")) });
        if (method == "GET" && path == "/v1/status")
            return Ok(Status());
        if (method == "POST" && path == "/v1/documents")
        {
            if (Open() != null) return (409, Err("ERR_OPEN_DOCUMENT", "Açık belge var", "Önce açık belgeyi tamamlayın veya iptal edin."));
            var doc = new Doc { Id = (++_nextDoc).ToString(), Category = J.Str(body["docCategory"]) ?? "SALE" };
            _docs.Add(doc);
            var r = Ok(new JsonObject { ["documentId"] = doc.Id });
            r.Item2["metadata"] = new JsonObject { ["sfaVersion"] = "1.0" };
            return r;
        }
        if (method == "GET" && path == "/v1/reports/X/print")
            return Ok(new JsonObject { ["reportType"] = "X", ["zNo"] = _zNo });
        if (method == "POST" && path == "/v1/reports/Z/print")
        {
            if (Open() != null) return (409, Err("ERR_OPEN_DOCUMENT", "Açık belge var", "Z raporu öncesi belgeyi kapatın."));
            _receiptNo = 0;
            return Ok(new JsonObject { ["reportType"] = "Z", ["zNo"] = _zNo++ });
        }
        if (seg.Length >= 3 && seg[0] == "v1" && seg[1] == "documents")
        {
            var doc = _docs.Find(d => d.Id == seg[2]);
            if (doc == null) return (404, Err("ERR_DOCUMENT_NOT_FOUND", "Belge bulunamadı", "documentId " + seg[2]));
            string op = string.Join('/', seg.Skip(3));
            if (op == "cancel" && method == "POST")
            {
                if (doc.Status == "OPEN") doc.Status = "CANCELLED";
                return Ok(new JsonObject { ["documentId"] = doc.Id, ["documentStatus"] = doc.Status });
            }
            if (op == "resume" && method == "POST")
                return Ok(new JsonObject { ["documentId"] = doc.Id, ["documentStatus"] = doc.Status, ["receiptNo"] = doc.ReceiptNo });
            if (doc.Status != "OPEN" && (op == "" || op == "payments/EFT_POS"))
                return (409, Err("ERR_DOCUMENT_CLOSED", "Belge kapalı", "Belge durumu: " + doc.Status));
            if (op == "payments/EFT_POS" && method == "POST")
            {
                var eft = Approve(doc, J.Dec(body["amount"]));
                return Ok(new JsonObject { ["transactionId"] = eft.TrxId, ["amount"] = J.Money(eft.Amount), ["authorizationCode"] = eft.Auth });
            }
            if (op == "" && method == "PUT")
            {
                var data = Complete(doc, body, out var error);
                return data == null ? (400, error) : Ok(data);
            }
        }
        return (404, Err("ERR_NOT_FOUND", "Bilinmeyen işlem", method + " " + path));
    }

    /// <summary>Closes a document: items are checked against the VAT table, payments (with any EFT already
    /// taken) must cover the total, and the receipt number advances.</summary>
    JsonObject Complete(Doc doc, JsonObject body, out JsonObject error)
    {
        error = null;
        decimal total = 0m, vat = 0m, paid = doc.Eft.Sum(e => e.Amount), cash = 0m;
        foreach (var it in body["items"] as JsonArray ?? new JsonArray())
        {
            decimal amount = J.Dec(it?["amount"]);
            int rate = (int)J.Dec(it?["vatRate"]);
            if (Array.IndexOf(VatRates, rate) < 0)
            {
                error = Err("ERR_INVALID_VAT", "Geçersiz KDV oranı", "%" + rate + " KDV oranı cihazda tanımlı değil.");
                return null;
            }
            total += amount;
            vat += amount * rate / (100m + rate);
        }
        (decimal Amount, string TrxId, string Auth)? lastEft = null;
        foreach (var p in body["payments"] as JsonArray ?? new JsonArray())
        {
            decimal amount = J.Dec(p?["amount"]);
            if (J.Str(p?["type"]) == "EFT_POS") lastEft = Approve(doc, amount);
            else cash += amount;
            paid += amount;
        }
        if (total == 0m) total = paid; // charge-account collection: the payments are the document
        if (paid < total)
        {
            error = Err("ERR_PAYMENT_VALIDATION", "Ödeme eksik", "Ödeme " + J.Money(paid) + " < belge toplamı " + J.Money(total));
            return null;
        }
        doc.Status = "SUCCESS";
        doc.Amount = total;
        doc.ReceiptNo = (++_receiptNo).ToString();
        J.Log("hugin", $"document {doc.Id} ({doc.Category}) receipt {doc.ReceiptNo} total {J.Money(total)}");
        var data = new JsonObject
        {
            ["documentId"] = doc.Id, ["documentStatus"] = doc.Status, ["receiptNo"] = doc.ReceiptNo, ["zNo"] = _zNo,
            ["totals"] = new JsonObject { ["documentTotal"] = J.Money(total), ["vatTotal"] = J.Money(vat), ["cashReturn"] = J.Money(Math.Max(0m, paid - total)) },
        };
        if (lastEft is { } e)
            data["eftPayment"] = new JsonObject { ["transactionId"] = e.TrxId, ["amount"] = J.Money(e.Amount), ["authorizationCode"] = e.Auth };
        return data;
    }

    (decimal Amount, string TrxId, string Auth) Approve(Doc doc, decimal amount)
    {
        var e = (amount, (++_nextTrx).ToString(), "A" + _nextTrx.ToString("D5"));
        doc.Eft.Add(e);
        return e;
    }

    Doc Open() => _docs.Find(d => d.Status == "OPEN");

    JsonObject Status()
    {
        var open = Open();
        var last = new JsonArray();
        foreach (var d in _docs.TakeLast(10))
            last.Add(new JsonObject { ["documentId"] = d.Id, ["documentStatus"] = d.Status, ["receiptNo"] = d.ReceiptNo, ["amount"] = J.Money(d.Amount) });
        JsonNode active = open == null ? null : new JsonObject
        {
            ["documentId"] = open.Id, ["documentStatus"] = open.Status,
            ["eftPayments"] = new JsonArray(open.Eft.Select(e => (JsonNode)new JsonObject { ["transactionId"] = e.TrxId, ["amount"] = J.Money(e.Amount) }).ToArray()),
        };
        return new JsonObject { ["state"] = open == null ? "IDLE" : "DOC", ["activeDocument"] = active, ["lastDocuments"] = last, ["zNo"] = _zNo };
    }

    static JsonObject App(int id, string name) => new() { ["id"] = id, ["name"] = name };

    static JsonObject Err(string code, string title, string description) =>
        new() { ["status"] = "ERROR", ["error"] = new JsonObject { ["code"] = code, ["title"] = title, ["description"] = description } };

    static (int, JsonObject) Ok(JsonObject data) => (200, new JsonObject { ["status"] = "SUCCESS", ["data"] = data });
}
