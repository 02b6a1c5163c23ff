// Stand-in for a ProPay fiscal terminal's WebSocket interface, as called by Services/ProPay/*:
// pairing on plain ws://…/orders answers a pairing id, the device serial, the wss reconnect URL and
// the root CA that the operational wss://…/orders certificate chains to; there batch sales (item and
// payment steps, then the fiscal receipt and Z number) and X/Z reports are answered.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Devices;

/// <summary>
/// Serve accepts WebSocket connections on /orders only, reassembles each message, answers it under
/// one lock, and sends the replies in order. The pairing port accepts only pair messages that carry
/// a deviceName and a macAddress. It returns a new pairing id together with the root CA PEM and the
/// wss URL. The operations port handles batch_sale and X and Z reports, and acknowledges any other
/// message type. A batch sale totals price times quantity in whole minor units. The payment prices
/// must equal that total exactly, or a single error reply is returned.
/// </summary>
sealed class ProPay(string rootPem, int wssPort)
{
    const string Serial = "PROPAY-STUB-0001";
    static readonly int[] VatRates = { 0, 1, 10, 20 };
    readonly object _gate = new();
    readonly HashSet<string> _pairings = new();
    int _receiptNo, _zNo = 1;

    public Task HandlePair(HttpContext c) => Serve(c, "propay-pair", Pair);

    public Task HandleOperations(HttpContext c) => Serve(c, "propay", Operate);

    async Task Serve(HttpContext c, string device, Func<JsonObject, List<JsonObject>> answer)
    {
        if (c.Request.Path != "/orders" || !c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
        using var ws = await c.WebSockets.AcceptWebSocketAsync();
        J.Log(device, "connected");
        var buf = new byte[16384];
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(buf, c.RequestAborted);
                    if (r.MessageType == WebSocketMessageType.Close) { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default); return; }
                    ms.Write(buf, 0, r.Count);
                } while (!r.EndOfMessage);
                JsonObject msg = null;
                try { msg = JsonNode.Parse(ms.ToArray()) as JsonObject; } catch { }
                J.Log(device, "received " + (J.Str(msg?["type"]) ?? "?"));
                List<JsonObject> replies;
                lock (_gate) replies = msg == null ? [Reply(null, "error", "Geçersiz JSON.")] : answer(msg);
                foreach (var reply in replies)
                    await ws.SendAsync(Encoding.UTF8.GetBytes(J.Text(reply)), WebSocketMessageType.Text, true, c.RequestAborted);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
    }

    List<JsonObject> Pair(JsonObject msg)
    {
        var data = msg["data"] as JsonObject;
        if (J.Str(msg["type"]) != "pair") return [Reply(J.Str(msg["type"]), "error", "Eşleştirme portunda yalnız pair kabul edilir.")];
        if (string.IsNullOrWhiteSpace(J.Str(data?["deviceName"])) || string.IsNullOrWhiteSpace(J.Str(data?["macAddress"])))
            return [Reply("pair", "error", "deviceName ve macAddress gerekli.")];
        string id = Guid.NewGuid().ToString();
        _pairings.Add(id);
        J.Log("propay-pair", "paired " + J.Str(data["deviceName"]) + " as " + id);
        return [Reply("pair", "success", "Eşleştirme başarılı.", new JsonObject
        {
            ["success"] = true, ["pairingId"] = id, ["rootCAPEM"] = rootPem, ["deviceSerial"] = Serial,
            ["reconnectUrl"] = $"wss://127.0.0.1:{wssPort}/orders",
        })];
    }

    List<JsonObject> Operate(JsonObject msg)
    {
        string type = J.Str(msg["type"]);
        switch (type)
        {
            case "batch_sale":
                return Sale(msg["data"] as JsonObject ?? new JsonObject());
            case "x_report":
                return [Reply(type, "success", "X raporu alındı.", new JsonObject { ["zNo"] = _zNo })];
            case "z_report":
                _receiptNo = 0;
                return [Reply(type, "success", "Z raporu alındı.", new JsonObject { ["zNo"] = _zNo++ })];
            default: // session and cashier messages of the link are acknowledged
                return [Reply(type, "success", "OK", new JsonObject { ["deviceSerial"] = Serial })];
        }
    }

    /// <summary>Items (price in kuruş times quantity) must be matched by the payments; each item and
    /// payment is acknowledged, then the receipt closes with the next fiscal receipt number.</summary>
    List<JsonObject> Sale(JsonObject data)
    {
        var replies = new List<JsonObject>();
        long total = 0, paid = 0;
        var items = data["item"] as JsonArray ?? new JsonArray();
        var payments = data["payments"] as JsonArray ?? new JsonArray();
        if (items.Count == 0 || payments.Count == 0) return [Reply("batch_sale", "error", "Ürün ve ödeme gerekli.")];
        foreach (var it in items)
        {
            int vat = (int)J.Dec(it?["vat"]);
            if (Array.IndexOf(VatRates, vat) < 0) return [Reply("batch_sale", "error", "KDV oranı %" + vat + " cihazda tanımlı değil.")];
            total += (long)Math.Round(J.Dec(it?["price"]) * J.Dec(it?["quantity"]), MidpointRounding.AwayFromZero);
            replies.Add(Reply("batch_sale", "itemSuccess", J.Str(it?["name"])));
        }
        foreach (var p in payments)
        {
            paid += (long)J.Dec(p?["price"]);
            replies.Add(Reply("batch_sale", "paymentSuccess", (int)J.Dec(p?["type"]) == 4 ? "Kart ödemesi onaylandı." : "Nakit ödeme alındı."));
        }
        if (paid != total) return [Reply("batch_sale", "error", $"Ödeme toplamı ({paid / 100m:0.00}) satış toplamı ({total / 100m:0.00}) ile eşleşmiyor.")];
        string receiptNo = (++_receiptNo).ToString();
        J.Log("propay", $"order {J.Str(data["orderNo"])} receipt {receiptNo} total {total / 100m:0.00}");
        replies.Add(Reply("batch_sale", "success", "Satış tamamlandı.", new JsonObject
        {
            ["orderNo"] = J.Str(data["orderNo"]),
            ["receipt"] = new JsonObject { ["fiscalReceiptNo"] = receiptNo, ["zNo"] = _zNo.ToString(), ["total"] = total },
        }));
        return replies;
    }

    static JsonObject Reply(string type, string status, string message, JsonObject data = null) =>
        new() { ["type"] = type, ["status"] = status, ["message"] = message, ["data"] = data };
}
