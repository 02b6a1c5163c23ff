// Small JSON/HTTP helpers shared by the device stand-ins.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Devices;

/// <summary>
/// Body gives an empty object for a blank request, and null for JSON that fails to parse or is not
/// an object.
/// </summary>
static class J
{
    static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static string Text(JsonNode n) => n.ToJsonString(Plain);

    public static async Task<JsonObject> Body(HttpContext c)
    {
        using var r = new StreamReader(c.Request.Body);
        string s = await r.ReadToEndAsync();
        try { return string.IsNullOrWhiteSpace(s) ? new JsonObject() : JsonNode.Parse(s) as JsonObject; }
        catch { return null; }
    }

    public static Task Send(HttpContext c, int status, JsonNode body)
    {
        c.Response.StatusCode = status;
        c.Response.ContentType = "application/json; charset=utf-8";
        return c.Response.WriteAsync(Text(body));
    }

    /// <summary>A number or numeric string as decimal (invariant culture); 0 when absent or unreadable.</summary>
    public static decimal Dec(JsonNode n)
    {
        if (n is not JsonValue v) return 0m;
        if (v.TryGetValue(out decimal d)) return d;
        if (v.TryGetValue(out string s) && decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d)) return d;
        return 0m;
    }

    public static string Str(JsonNode n) => n is JsonValue v ? (v.TryGetValue(out string s) ? s : v.ToJsonString()) : null;

    public static string Money(decimal d) => decimal.Round(d, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);

    public static void Log(string device, string text) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} [{device}] {text}");
}
