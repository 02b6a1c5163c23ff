/*
 * Helpers built on JavaScriptSerializer for reading and writing REST JSON, plus the plain data
 * classes that carry HTTP, operation, sale and transaction results. A body is parsed into a
 * dictionary that ignores key case, and the typed getters walk it by a key path through Get, then
 * coerce loosely typed values into strings, numbers or booleans, with decimals rounded to two
 * places. Quote builds string literals for hand-assembled JSON, and Redact masks listed string
 * fields before a body is logged. LooksLikeOtpRequired searches an error text and a parsed tree
 * for a sign that a one-time-password step is being asked for. PavoHttpResult.Json reparses Body
 * through ParseObject on every read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace BrilaTro.Services.Pavo
{
    internal static class PavoRestJson
    {
        /// <summary>
        /// One serializer is shared by every call; setting MaxJsonLength to int.MaxValue lifts the
        /// serializer's default length limit so large bodies are not refused.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public static string Serialize(object value)
        {
            return Serializer.Serialize(value);
        }

        /// <summary>
        /// Never returns null: blank input, malformed JSON (the exception is swallowed) or a
        /// top-level value that is not an object, such as an array, all give an empty dictionary.
        /// </summary>
        public static Dictionary<string, object> ParseObject(string json)
        {
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(json)) return result;

            try
            {
                return AsDictionary(Serializer.DeserializeObject(json)) ?? result;
            }
            catch
            {
                return result;
            }
        }

        /// <summary>
        /// Returns null for anything that is not a Dictionary&lt;string, object&gt;. The copy is
        /// shallow and only its top level ignores key case, so nested objects must be passed
        /// through here again before a lookup, which is what Get does at each step.
        /// </summary>
        public static Dictionary<string, object> AsDictionary(object value)
        {
            if (!(value is Dictionary<string, object> raw)) return null;

            var copy = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in raw) copy[kv.Key] = kv.Value;
            return copy;
        }

        /// <summary>
        /// A null or empty path returns the root itself. A missing key, an empty segment, or a step
        /// that is not an object gives null. For example, path ("data", "sale", "no") on
        /// {"Data":{"Sale":{"No":5}}} gives 5, because every level is copied into a dictionary that
        /// ignores case.
        /// </summary>
        public static object Get(Dictionary<string, object> root, params string[] path)
        {
            object current = root;
            if (path == null) return current;

            for (int i = 0; i < path.Length; i++)
            {
                var dict = AsDictionary(current);
                if (dict == null || string.IsNullOrEmpty(path[i])) return null;
                if (!dict.TryGetValue(path[i], out current)) return null;
            }

            return current;
        }

        /// <summary>
        /// Values that are blank after conversion become null, and other values are trimmed.
        /// </summary>
        public static string GetString(Dictionary<string, object> root, params string[] path)
        {
            var value = Get(root, path);
            if (value == null) return null;
            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        public static int? GetInt(Dictionary<string, object> root, params string[] path)
        {
            if (TryToInt(Get(root, path), out var n)) return n;
            return null;
        }

        /// <summary>
        /// Values that are int or long are returned as they are, and anything else is parsed as an
        /// integer string, so a decimal such as 12.5 gives null.
        /// </summary>
        public static long? GetLong(Dictionary<string, object> root, params string[] path)
        {
            var value = Get(root, path);
            if (value == null) return null;
            if (value is long lValue) return lValue;
            if (value is int iValue) return iValue;
            if (long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                return parsed;
            return null;
        }

        public static decimal? GetDecimal(Dictionary<string, object> root, params string[] path)
        {
            if (TryToDecimal(Get(root, path), out var n)) return n;
            return null;
        }

        /// <summary>
        /// Converts a value to a decimal rounded to two places, with midpoints rounded away from
        /// zero. For example, 2.345 becomes 2.35 and -2.345 becomes -2.35. The method returns false
        /// on null, on blank text or on text that does not parse.
        /// </summary>
        public static bool TryToDecimal(object value, out decimal n)
        {
            n = 0;
            if (value == null) return false;

            if (value is decimal d)
            {
                n = Math.Round(d, 2, MidpointRounding.AwayFromZero);
                return true;
            }

            // Integers are exact, so they skip the rounding step.
            if (value is int i)
            {
                n = i;
                return true;
            }

            if (value is long l)
            {
                n = l;
                return true;
            }

            if (value is double dbl)
            {
                n = Math.Round(Convert.ToDecimal(dbl), 2, MidpointRounding.AwayFromZero);
                return true;
            }

            if (value is float flt)
            {
                n = Math.Round(Convert.ToDecimal(flt), 2, MidpointRounding.AwayFromZero);
                return true;
            }

            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(text)) return false;

            // Only plain spaces are removed inside the text, so a spaced string such as "1 234,50"
            // still parses.
            text = text.Trim().Replace(" ", "");
            // When both separators appear, the one that comes last is treated as the decimal
            // point. "1.234,56" drops its dots and becomes 1234.56, and "1,234.56" drops its
            // commas and also becomes 1234.56.
            if (text.IndexOf(',') >= 0 && text.IndexOf('.') >= 0)
            {
                if (text.LastIndexOf(',') > text.LastIndexOf('.'))
                {
                    text = text.Replace(".", "");
                    text = text.Replace(',', '.');
                }
                else
                {
                    text = text.Replace(",", "");
                }
            }
            else if (text.IndexOf(',') >= 0)
            {
                text = text.Replace(',', '.');
            }

            if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out n))
                return false;

            n = Math.Round(n, 2, MidpointRounding.AwayFromZero);
            return true;
        }

        /// <summary>
        /// Accepts a real bool, the texts "1" and "0", or "true" and "false" in any case; an int 1
        /// also counts, since it converts to "1". The text is not trimmed, so " true" and any other
        /// text give null.
        /// </summary>
        public static bool? GetBool(Dictionary<string, object> root, params string[] path)
        {
            var value = Get(root, path);
            if (value == null) return null;
            if (value is bool b) return b;

            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(text)) return null;
            if (text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (text == "0" || text.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return null;
        }

        /// <summary>
        /// A long outside the int range falls through to string parsing, which fails, so the method
        /// returns false. A decimal is cast, which truncates toward zero, so 3.9 becomes 3 and -3.9
        /// becomes -3.
        /// </summary>
        public static bool TryToInt(object value, out int n)
        {
            n = 0;
            if (value == null) return false;
            if (value is int i) { n = i; return true; }
            if (value is long l && l >= int.MinValue && l <= int.MaxValue) { n = (int)l; return true; }
            if (value is decimal m) { n = (int)m; return true; }
            return int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
        }

        /// <summary>
        /// Returns null for any value that does not implement IList.
        /// </summary>
        public static IList AsList(object value)
        {
            return value as IList;
        }

        /// <summary>
        /// Builds a JSON string literal, including the surrounding quotes. Null becomes the bare
        /// token null, not a quoted string. Characters at 0x20 and above, non-ASCII included, are
        /// copied unchanged.
        /// </summary>
        public static string Quote(string value)
        {
            if (value == null) return "null";

            var sb = new StringBuilder(value.Length + 8);
            sb.Append('"');
            foreach (var ch in value)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 0x20)
                            sb.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                        else
                            sb.Append(ch);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Replaces the contents of string values under the listed keys with ***, keeping the key
        /// and quotes through groups $1 and $2. For example, {"Password": "abc"} becomes
        /// {"Password": "***"}. The key must match the whole listed name, so "userToken" is not
        /// masked by "Token". Number, bool and object values are left as they are.
        /// </summary>
        public static string Redact(string json)
        {
            if (string.IsNullOrEmpty(json)) return json;

            var fieldNames = new[]
            {
                "Password", "PassWord", "OTP", "Otp", "OneTimePassword",
                "Token", "AccessToken", "RefreshToken", "AuthToken",
                "Authorization", "Secret", "Credential", "Credentials",
                "Fingerprint", "Phone", "Telefon", "MobilePhone", "Gsm",
                "UserName", "Username", "Pin", "PIN", "CardNo", "Pan", "MaskedPan"
            };

            var result = json;
            // Matching ignores case, so names that differ only in case mask the same keys again.
            // That does no harm, because the value is already ***.
            foreach (var field in fieldNames)
            {
                result = Regex.Replace(
                    result,
                    "(\"" + Regex.Escape(field) + "\"\\s*:\\s*\")[^\"]*(\")",
                    "$1***$2",
                    RegexOptions.IgnoreCase);
            }

            return result;
        }

        /// <summary>
        /// Returns true when the error text contains "OTP" in any case. Otherwise it scans the
        /// parsed body.
        /// </summary>
        public static bool LooksLikeOtpRequired(Dictionary<string, object> root, string errorText)
        {
            if (!string.IsNullOrWhiteSpace(errorText) && errorText.IndexOf("OTP", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            return ContainsOtpSignal(root, 0);
        }

        /// <summary>
        /// Recursion stops below depth 8, so nodes deeper than that are never examined. Leaves that
        /// are neither objects nor lists give false.
        /// </summary>
        private static bool ContainsOtpSignal(object node, int depth)
        {
            if (node == null || depth > 8) return false;

            var dict = AsDictionary(node);
            if (dict != null)
            {
                foreach (var kv in dict)
                {
                    var key = kv.Key ?? "";
                    // This key is skipped together with everything under it, because the continue
                    // comes before the recursive call.
                    if (key.Equals("EnabledOTPVerification", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A key that contains "OTP" signals when its value reads as true, or when its
                    // text is non-blank and is not "false" or "0". For example, "OtpRequired":
                    // false gives no signal, but "OTPStatus": "Pending" does. An object or array
                    // value also signals, since its ToString text is the non-blank type name.
                    if (key.IndexOf("OTP", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (GetBool(dict, kv.Key) == true) return true;
                        var text = Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                        if (!string.IsNullOrWhiteSpace(text)
                            && !text.Equals("false", StringComparison.OrdinalIgnoreCase)
                            && text != "0")
                            return true;
                    }

                    if (ContainsOtpSignal(kv.Value, depth + 1)) return true;
                }

                return false;
            }

            var list = AsList(node);
            if (list != null)
            {
                foreach (var item in list)
                {
                    if (ContainsOtpSignal(item, depth + 1)) return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Raw outcome of one HTTP call. HttpStatus stays 0 when no response arrived, which is what
    /// HasHttpResponse checks.
    /// </summary>
    internal sealed class PavoHttpResult
    {
        public int HttpStatus { get; set; }
        public string Body { get; set; }
        public string Error { get; set; }
        public string ErrorKind { get; set; }
        public bool TimedOut { get; set; }
        public bool ConnectionFailed { get; set; }
        public TimeSpan Elapsed { get; set; }
        public string TlsReport { get; set; }
        public bool HasHttpResponse => HttpStatus > 0;
        public bool IsHttpSuccess => HttpStatus >= 200 && HttpStatus < 300;
        /// <summary>
        /// Each read parses Body again and returns a new dictionary, so a caller that reads fields
        /// often should keep the result in a variable.
        /// </summary>
        public Dictionary<string, object> Json => PavoRestJson.ParseObject(Body);
    }

    /// <summary>
    /// Plain settable property bag with no logic. Mediators is not initialised, so it stays null
    /// until a caller assigns it.
    /// </summary>
    internal sealed class PavoOperationResult
    {
        public bool Success { get; set; }
        public bool Definitive { get; set; }
        public string Message { get; set; }
        public string ErrorKind { get; set; }
        public int HttpStatus { get; set; }
        public int? ErrorCode { get; set; }
        public bool HasError { get; set; }
        public bool HasErrorFieldPresent { get; set; }
        public bool OtpStepRequired { get; set; }
        public bool Reachable { get; set; }
        public bool RecoveryRequired { get; set; }
        public string RedactedBody { get; set; }
        public int? ResponseSequence { get; set; }
        public PavoPairingState PairingState { get; set; }
        public List<PavoMediatorItem> Mediators { get; set; }
        public string TlsReport { get; set; }
        public string SaleNumber { get; set; }
        public string OrderNo { get; set; }
        public string ReceiptNo { get; set; }
        public decimal? RemainingAmount { get; set; }
        public decimal? PaidAmount { get; set; }
        public bool? IsSuspendedSale { get; set; }
        public string Phase { get; set; }
        public string Fingerprint { get; set; }
        public string DeviceInfoSummary { get; set; }
        public string EodSummary { get; set; }
        public bool BatchEodAllSucceeded { get; set; }
        public string RawBody { get; set; }
    }

    /// <summary>
    /// Extra is not initialised and stays null until a caller assigns it.
    /// </summary>
    internal sealed class PavoMediatorItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
        public string PaymentTypeId { get; set; }
        public bool? IsActive { get; set; }
        public Dictionary<string, string> Extra { get; set; }
    }

    internal sealed class PavoMappedItem
    {
        public string Name { get; set; }
        public string Barcode { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Gross { get; set; }
        public decimal Total { get; set; }
        public int VatRate { get; set; }
        public string TaxGroupCode { get; set; }
        public string UnitCode { get; set; }
    }

    internal sealed class PavoMappedPayment
    {
        public string Kind { get; set; }
        public string MediatorId { get; set; }
        public decimal Amount { get; set; }
        public bool IsCard { get; set; }
    }

    /// <summary>
    /// Items and Payments start as null. Nothing here keeps Total equal to the sum of the items or
    /// payments.
    /// </summary>
    internal sealed class PavoMappedSale
    {
        public string OrderNo { get; set; }
        public string FiscalRequestId { get; set; }
        public string SiparisId { get; set; }
        public string OdemeTipi { get; set; }
        public decimal Total { get; set; }
        public bool IsPartial { get; set; }
        public List<PavoMappedItem> Items { get; set; }
        public List<PavoMappedPayment> Payments { get; set; }
        public bool ItemsHaveTaxGroups { get; set; }
        public string Error { get; set; }
        public PavoCustomerParty CustomerParty { get; set; }
        public string SaleFingerprint { get; set; }
    }

    /// <summary>
    /// UpdatedAt is held as text rather than as a DateTime. LastHttpStatus defaults to 0 and
    /// LastErrorCode to null until a caller sets them.
    /// </summary>
    internal sealed class PavoTxnRecord
    {
        public string FiscalRequestId { get; set; }
        public string SiparisId { get; set; }
        public string OrderNo { get; set; }
        public string SaleNumber { get; set; }
        public string Phase { get; set; }
        public string LastEndpoint { get; set; }
        public int LastHttpStatus { get; set; }
        public int? LastErrorCode { get; set; }
        public decimal Total { get; set; }
        public decimal Remaining { get; set; }
        public string OdemeTipi { get; set; }
        public string UpdatedAt { get; set; }
        public string SaleFingerprint { get; set; }
        public bool LocalSaveConsumed { get; set; }
    }
}
