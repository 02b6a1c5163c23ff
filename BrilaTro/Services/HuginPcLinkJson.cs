/*
 * Converts device JSON into plain case-insensitive dictionaries, ArrayLists and CLR scalars, then
 * reads fields by key path. Most Parse methods try the "data"-wrapped location first and the root
 * second, so both response shapes work. ParseStatus, ParseAnyReceiptNo and FindLastDocument fall
 * back to the lastDocuments array. Quote builds JSON string literals for outgoing text, and
 * FormatHuginError turns an error body into one display line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json.Linq;

namespace BrilaTro.Services
{
    internal static class HuginPcLinkJson
    {
        public static Dictionary<string, object> ParseObject(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            // JToken.Parse throws on malformed text. The Json property of HuginHttpResult catches
            // this and returns an empty dictionary.
            JToken token = JToken.Parse(json);
            // A top-level array or scalar is not a dictionary, so AsDictionary gives null and an
            // empty dictionary is returned instead.
            return AsDictionary(ToPlain(token)) ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null for anything that is not a Dictionary&lt;string, object&gt;, including
        /// ArrayList and scalars. The copy is shallow: nested values are shared.
        /// </summary>
        public static Dictionary<string, object> AsDictionary(object value)
        {
            Dictionary<string, object> dict = value as Dictionary<string, object>;
            if (dict == null)
                return null;

            // Re-creating the dictionary guarantees case-insensitive lookup even for dictionaries
            // built elsewhere. The cost is one copy per path step in Get.
            Dictionary<string, object> copy = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, object> kv in dict)
                copy[kv.Key] = kv.Value;
            return copy;
        }

        /// <summary>
        /// Walks the path one key at a time. A null or empty path returns root itself. A missing
        /// key, an empty segment or a non-object in the middle yields null; e.g. path
        /// "data","serialNo" finds "X" in {"Data":{"SerialNo":"X"}}.
        /// </summary>
        public static object Get(Dictionary<string, object> root, params string[] path)
        {
            object current = root;
            if (path == null)
                return current;

            for (int i = 0; i < path.Length; i++)
            {
                Dictionary<string, object> dict = AsDictionary(current);
                if (dict == null || string.IsNullOrEmpty(path[i]))
                    return null;
                if (!dict.TryGetValue(path[i], out current))
                    return null;
            }

            return current;
        }

        public static string GetString(Dictionary<string, object> root, params string[] path)
        {
            object v = Get(root, path);
            if (v == null)
                return null;
            // Uses the invariant culture, so a double 12.5 reads "12.5" and a bool reads "True"
            // regardless of the machine's locale.
            string s = Convert.ToString(v, CultureInfo.InvariantCulture);
            // Whitespace-only values become null, so the ?? chains in callers move on to the next
            // location.
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        public static string ParseSerialNo(HuginHttpResult http)
        {
            if (http == null)
                return null;
            // data.serialNo is preferred, and the root serialNo is the fallback.
            return GetString(http.Json, "data", "serialNo") ?? GetString(http.Json, "serialNo");
        }

        public static string ParseDocumentId(HuginHttpResult http)
        {
            if (http == null)
                return null;
            return GetString(http.Json, "data", "documentId") ?? GetString(http.Json, "documentId");
        }

        /// <summary>
        /// Produces a complete JSON string literal including the surrounding quotes. A null value
        /// gives the bare null literal. Non-ASCII characters pass through unescaped.
        /// </summary>
        public static string Quote(string value)
        {
            if (value == null)
                return "null";
            StringBuilder sb = new StringBuilder(value.Length + 8);
            sb.Append('"');
            foreach (char ch in value)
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

        public static HuginDeviceStatus ParseStatus(HuginHttpResult http)
        {
            // Never returns null; a null result yields an empty status whose HasOpenDocument is
            // false.
            HuginDeviceStatus status = new HuginDeviceStatus();
            if (http == null)
                return status;

            Dictionary<string, object> json = http.Json;
            status.State = GetString(json, "data", "state") ?? GetString(json, "state");
            status.ActiveDocumentId =
                GetString(json, "data", "activeDocument", "documentId") ??
                GetString(json, "activeDocument", "documentId");
            status.DocumentStatus =
                GetString(json, "data", "activeDocument", "documentStatus") ??
                GetString(json, "activeDocument", "documentStatus");
            status.ReceiptNo =
                GetString(json, "data", "activeDocument", "receiptNo") ??
                GetString(json, "activeDocument", "receiptNo");
            // EFT counts as present when either location holds a non-empty collection; a string
            // value does not count.
            status.ActiveDocumentHasEft =
                HasAnyItem(Get(json, "data", "activeDocument", "eftPayments")) ||
                HasAnyItem(Get(json, "activeDocument", "eftPayments"));

            // Only data.lastDocuments is consulted here, not a root lastDocuments.
            IEnumerable lastDocs = Get(json, "data", "lastDocuments") as IEnumerable;
            if (lastDocs != null)
            {
                // Only OPEN or DOC entries are used, and each one fills only fields that are still
                // empty. The loop stops once a documentId is known, so an entry without an id can
                // set DocumentStatus and ReceiptNo while a later entry supplies the id.
                foreach (object item in lastDocs)
                {
                    Dictionary<string, object> doc = AsDictionary(item);
                    if (doc == null)
                        continue;
                    string st = GetString(doc, "documentStatus");
                    if (!string.Equals(st, "OPEN", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(st, "DOC", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (string.IsNullOrEmpty(status.ActiveDocumentId))
                        status.ActiveDocumentId = GetString(doc, "documentId");
                    if (string.IsNullOrEmpty(status.DocumentStatus))
                        status.DocumentStatus = st;
                    if (string.IsNullOrEmpty(status.ReceiptNo))
                        status.ReceiptNo = GetString(doc, "receiptNo");
                    if (!string.IsNullOrEmpty(status.ActiveDocumentId))
                        break;
                }
            }

            return status;
        }

        public static string ParseErrorCode(HuginHttpResult http)
        {
            if (http == null)
                return null;
            // error.code is checked before data.error.code.
            return GetString(http.Json, "error", "code") ??
                   GetString(http.Json, "data", "error", "code");
        }

        /// <summary>
        /// Receipt number may be at the root, data, data.activeDocument, or in lastDocuments.
        /// </summary>
        public static string ParseAnyReceiptNo(HuginHttpResult http)
        {
            if (http == null)
                return null;

            // Lookup order is data.receiptNo, root receiptNo, data.activeDocument, then root
            // activeDocument.
            string no = GetString(http.Json, "data", "receiptNo") ??
                        GetString(http.Json, "receiptNo") ??
                        GetString(http.Json, "data", "activeDocument", "receiptNo") ??
                        GetString(http.Json, "activeDocument", "receiptNo");
            if (!string.IsNullOrWhiteSpace(no))
                return no.Trim();

            // data.lastDocuments is preferred and the root lastDocuments is the fallback. If
            // neither is a collection, the result is null.
            IEnumerable lastDocs = Get(http.Json, "data", "lastDocuments") as IEnumerable;
            if (lastDocs == null)
                lastDocs = Get(http.Json, "lastDocuments") as IEnumerable;
            if (lastDocs == null)
                return null;

            // The first completed entry returns at once; otherwise the last non-blank receipt in
            // array order is kept. E.g. [{receiptNo:"5",OPEN},{receiptNo:"4",SUCCESS}] gives "4",
            // and with both OPEN it gives "4" as the last.
            string fallback = null;
            foreach (object item in lastDocs)
            {
                Dictionary<string, object> doc = AsDictionary(item);
                if (doc == null)
                    continue;
                string rec = GetString(doc, "receiptNo");
                if (string.IsNullOrWhiteSpace(rec))
                    continue;
                rec = rec.Trim();
                string st = GetString(doc, "documentStatus");
                if (IsFiscalCompletedStatus(st))
                    return rec;
                fallback = rec;
            }

            return fallback;
        }

        public static bool IsFiscalCompletedStatus(string documentStatus)
        {
            // Case-insensitive; a null status is never completed.
            return string.Equals(documentStatus, "SUCCESS", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(documentStatus, "COMPLETED", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsFiscalCancelledStatus(string documentStatus)
        {
            // Both spellings are accepted, case-insensitively.
            return string.Equals(documentStatus, "CANCELLED", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(documentStatus, "CANCELED", StringComparison.OrdinalIgnoreCase);
        }

        public static HuginLastDocument FindLastDocument(HuginHttpResult http, string documentId)
        {
            // A null or blank documentId returns null without scanning.
            string target = (documentId ?? "").Trim();
            if (http == null || target.Length == 0)
                return null;

            IEnumerable lastDocs = Get(http.Json, "data", "lastDocuments") as IEnumerable;
            if (lastDocs == null)
                lastDocs = Get(http.Json, "lastDocuments") as IEnumerable;
            if (lastDocs == null)
                return null;

            foreach (object item in lastDocs)
            {
                Dictionary<string, object> doc = AsDictionary(item);
                if (doc == null)
                    continue;
                string id = GetString(doc, "documentId");
                if (string.IsNullOrWhiteSpace(id))
                    continue;
                // Ids match after trimming, case-insensitively, and the first match in array order
                // wins.
                if (!string.Equals(id.Trim(), target, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Every value stays as the device's text; Amount is not parsed into a number.
                return new HuginLastDocument
                {
                    DocumentId = id.Trim(),
                    DocumentStatus = GetString(doc, "documentStatus"),
                    ReceiptNo = GetString(doc, "receiptNo"),
                    Amount = GetString(doc, "amount")
                };
            }

            return null;
        }

        public static string ParseCancelDocumentStatus(HuginHttpResult http)
        {
            if (http == null)
                return null;
            // Reads only data.documentStatus, with no root fallback.
            return GetString(http.Json, "data", "documentStatus");
        }

        private static bool HasAnyItem(object value)
        {
            IEnumerable en = value as IEnumerable;
            // Strings are excluded because they enumerate characters. A non-empty dictionary is
            // also IEnumerable, so it counts as having items.
            if (en == null || value is string)
                return false;
            // Reading just the first element avoids counting the whole collection.
            foreach (object _ in en)
                return true;
            return false;
        }

        public static string FormatHuginError(Dictionary<string, object> json, string fallback)
        {
            string code = GetString(json, "error", "code") ??
                          GetString(json, "data", "error", "code");
            string title = GetString(json, "error", "title") ??
                           GetString(json, "data", "error", "title");
            string desc = GetString(json, "error", "description") ??
                          GetString(json, "data", "error", "description");
            // The message is looked up at error.message, root message, then data.message.
            string msg = GetString(json, "error", "message") ??
                         GetString(json, "message") ??
                         GetString(json, "data", "message");

            List<string> parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(title))
                parts.Add(title.Trim());
            if (!string.IsNullOrWhiteSpace(desc))
                parts.Add(desc.Trim());

            // Title and description win over message; e.g. code "E12", title "Paper", description
            // "Out" give "[E12] Paper - Out".
            string userPart = parts.Count > 0 ? string.Join(" - ", parts.ToArray()) : msg;
            if (string.IsNullOrWhiteSpace(userPart))
                userPart = fallback;

            if (!string.IsNullOrWhiteSpace(code) && !string.IsNullOrWhiteSpace(userPart))
                return "[" + code.Trim() + "] " + userPart;
            // Reached only when no text and no fallback exist, so the bare code is returned; with
            // no code either, the result is userPart, which may be null.
            if (!string.IsNullOrWhiteSpace(code))
                return code.Trim();
            return userPart;
        }

        private static object ToPlain(JToken token)
        {
            // A JSON null still stores its key with a null value, so GetString on it returns null.
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
                return null;

            JObject obj = token as JObject;
            if (obj != null)
            {
                Dictionary<string, object> dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (JProperty prop in obj.Properties())
                    dict[prop.Name] = ToPlain(prop.Value);
                return dict;
            }

            JArray arr = token as JArray;
            if (arr != null)
            {
                // Arrays become ArrayList, which is why callers test results as IEnumerable.
                ArrayList list = new ArrayList();
                foreach (JToken item in arr)
                    list.Add(ToPlain(item));
                return list;
            }

            // Returns the underlying CLR value, such as long, double, bool or string. With
            // Newtonsoft's default parsing, date-like strings arrive as DateTime.
            JValue val = token as JValue;
            if (val != null)
                return val.Value;

            // Any other token kind falls back to its JSON text.
            return token.ToString();
        }
    }
}
