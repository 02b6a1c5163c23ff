/*
 * Runs device operations from synchronous code and keeps the connection state in static properties
 * shared by the process. TryConnect and Pair each load settings, create a short-lived
 * HuginPcLinkClient, block on one request through the thread pool, log it, and then update state
 * or the stored serial number. Every state change goes through Publish, which raises
 * StatusChanged. HuginPcLinkAcquirer reads the installed application list from the settings
 * endpoint and picks one application id for a POS bank or account name. It does this by folding
 * Turkish letters and scoring name overlap. Both classes append one line per call to
 * hugin-pclink.log under local application data and ignore logging failures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrilaTro.Services
{
    public static class HuginPcLinkConnection
    {
        public static bool IsConnected { get; private set; }
        public static string DeviceState { get; private set; }
        public static string ActiveDocumentId { get; private set; }
        public static bool ActiveDocumentHasEft { get; private set; }
        public static bool LastStatusReached { get; private set; }


        /// <summary>
        /// Delegates entirely to HuginPcLinkPending; connection state does not affect it.
        /// </summary>
        public static bool HasPendingTransaction
        {
            get { return HuginPcLinkPending.HasOpenRecord; }
        }


        /// <summary>
        /// Raised synchronously on the thread that called Publish, after the properties have been
        /// updated.
        /// </summary>
        public static event Action<bool> StatusChanged;

        /// <summary>
        /// Returns false without touching the published state when the settings or client cannot be
        /// built. Otherwise it always sets message and publishes a connected or disconnected state.
        /// </summary>
        public static bool TryConnect(out string message)
        {
            HuginPcLinkClient client;
            if (!TryCreateClient(out client, out message))
                return false;

            using (client)
            {
                // Blocks the caller until the status request ends, bounded only by the client's
                // HttpClient timeout.
                HuginHttpResult http = RunSync(ct => client.GetStatusAsync(ct));
                Log("status", "GET", "/v1/status", http);

                if (http == null)
                {
                    message = "Hugin cihaza ulaşılamadı.";
                    ActiveDocumentId = null;
                    ActiveDocumentHasEft = false;
                    Publish(false, null, false);
                    return false;
                }

                HuginDeviceStatus parsed = HuginPcLinkJson.ParseStatus(http);
                // A transport failure or non-success HTTP status clears the active document and
                // publishes disconnected with LastStatusReached false. The message prefers the
                // transport error, then the device's JSON error, then a generic text.
                if (http.TimedOut || http.ConnectionFailed || !http.IsHttpSuccess)
                {
                    message = http.Error ?? FirstError(http) ?? "Hugin cihaza ulaşılamadı.";
                    ActiveDocumentId = null;
                    ActiveDocumentHasEft = false;
                    Publish(false, null, false);
                    return false;
                }

                // A blank id is stored as null so callers can test for null alone.
                ActiveDocumentId = string.IsNullOrWhiteSpace(parsed.ActiveDocumentId) ? null : parsed.ActiveDocumentId.Trim();
                ActiveDocumentHasEft = parsed.ActiveDocumentHasEft;

                string state = parsed.State;
                // A device that reports no state but an open document is treated as in state
                // "DOC". For example, State null with HasOpenDocument true gives the message
                // ending "Durum: DOC" and DeviceState "DOC". idle and docOpen only shape the
                // message text.
                if (string.IsNullOrWhiteSpace(state) && parsed.HasOpenDocument)
                    state = "DOC";

                bool idle = string.Equals(state, "IDLE", StringComparison.OrdinalIgnoreCase);
                bool docOpen = string.Equals(state, "DOC", StringComparison.OrdinalIgnoreCase) || parsed.HasOpenDocument;
                if (docOpen && string.IsNullOrWhiteSpace(state))
                    state = "DOC";

                message = idle ? "Hugin bağlı. Durum: IDLE" : "Hugin bağlı. Durum: " + (string.IsNullOrWhiteSpace(state) ? "" : state);
                // A successful status call always publishes connected and reached, with a null
                // DeviceState when the state is blank.
                Publish(true, string.IsNullOrWhiteSpace(state) ? null : state, true);
                return true;
            }
        }

        /// <summary>
        /// Records a status seen by other code without sending a request. It always marks the
        /// device connected and resets ActiveDocumentHasEft to false.
        /// </summary>
        internal static void NoteObservedStatus(string deviceState, string activeDocumentId)
        {
            ActiveDocumentId = string.IsNullOrWhiteSpace(activeDocumentId) ? null : activeDocumentId.Trim();
            ActiveDocumentHasEft = false;
            Publish(true, string.IsNullOrWhiteSpace(deviceState) ? null : deviceState, true);
        }

        /// <summary>
        /// Does not publish connection state. An HTTP error status alone does not end it early;
        /// success requires IsHuginSuccess plus a non-empty serial from the JSON.
        /// </summary>
        public static bool Pair(out string serialNo, out string message)
        {
            serialNo = null;
            HuginPcLinkClient client;
            if (!TryCreateClient(out client, out message))
                return false;

            using (client)
            {
                HuginHttpResult http = RunSync(ct => client.GetSettingsAsync(includeSerial: false, ct));
                Log("pair", "GET", "/v1/settings", http);

                if (http == null)
                {
                    message = "Hugin cihaza ulaşılamadı.";
                    return false;
                }
                if (http.TimedOut || http.ConnectionFailed)
                {
                    message = http.Error ?? "Hugin cihaza ulaşılamadı.";
                    return false;
                }

                string sn = HuginPcLinkJson.ParseSerialNo(http);
                if (http.IsHuginSuccess && !string.IsNullOrWhiteSpace(sn))
                {
                    serialNo = sn;
                    // Settings are reloaded just before saving, so only SerialNo changes and any
                    // other fields saved since keep their stored values.
                    var settings = HuginPcLinkSettings.Load();
                    settings.SerialNo = serialNo;
                    HuginPcLinkSettings.Save(settings);
                    message = "Eşleştirme başarılı.";
                    return true;
                }

                message = FirstError(http) ?? "Hugin eşleştirme başarısız. SerialNo dönmedi.";
                return false;
            }
        }

        private static void Publish(bool connected, string deviceState, bool reached)
        {
            IsConnected = connected;
            DeviceState = deviceState;
            LastStatusReached = reached;
            // The delegate is copied to a local so a concurrent unsubscribe cannot null it between
            // the check and the call. Handler exceptions are swallowed so the state update always
            // completes.
            var handler = StatusChanged;
            if (handler != null)
            {
                try
                {
                    handler(connected);
                }
                catch { }
            }
        }

        /// <summary>
        /// Validates without requiring a serial, so TryConnect and Pair work on an unpaired device.
        /// Checking the base URI here yields a fixed message before the constructor would throw.
        /// </summary>
        private static bool TryCreateClient(out HuginPcLinkClient client, out string error)
        {
            client = null;
            var settings = HuginPcLinkSettings.Load();
            error = HuginPcLinkSettings.Validate(settings, requireSerial: false);
            if (!string.IsNullOrEmpty(error))
                return false;

            Uri baseUri;
            if (!HuginPcLinkSettings.TryCreateBaseUri(settings, out baseUri))
            {
                error = "Hugin cihaz IP adresi gerekli veya geçersiz. Hugin sekmesine IP yazıp kaydedin.";
                return false;
            }

            try
            {
                client = new HuginPcLinkClient(settings);
                return true;
            }
            catch (Exception ex)
            {
                error = string.IsNullOrWhiteSpace(ex.Message)
                    ? "Hugin cihaz adresi geçersiz."
                    : ex.Message;
                return false;
            }
        }

        private static string FirstError(HuginHttpResult http)
        {
            if (http == null)
                return null;
            return HuginPcLinkJson.FormatHuginError(http.Json, http.Error);
        }

        /// <summary>
        /// Task.Run starts the async work off the caller's synchronization context, so blocking on
        /// it from a UI thread does not deadlock. GetResult rethrows the original exception rather
        /// than an AggregateException. The token source is never cancelled here.
        /// </summary>
        private static T RunSync<T>(Func<CancellationToken, Task<T>> work)
        {
            using (var cts = new CancellationTokenSource())
            {
                var task = Task.Run(() => work(cts.Token));
                return task.GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Writes one line with local time, txn tag, method, endpoint, HTTP status, device status
        /// and elapsed ms. Only the /v1/status endpoint also gets its response body on a second
        /// line.
        /// </summary>
        private static void Log(string txnId, string method, string endpoint, HuginHttpResult http)
        {
            try
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro",
                    "logs");
                Directory.CreateDirectory(dir);
                var sb = new StringBuilder();
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                sb.Append(" [Hugin]");
                if (!string.IsNullOrWhiteSpace(txnId))
                    sb.Append(" txn=").Append(txnId);
                if (!string.IsNullOrWhiteSpace(method))
                    sb.Append(' ').Append(method);
                if (!string.IsNullOrWhiteSpace(endpoint))
                    sb.Append(' ').Append(endpoint);
                if (http != null)
                {
                    sb.Append(" http=").Append(http.HttpStatus.ToString(CultureInfo.InvariantCulture));
                    if (!string.IsNullOrWhiteSpace(http.HuginStatus))
                        sb.Append(" status=").Append(http.HuginStatus);
                    sb.Append(" ms=").Append(((int)http.Elapsed.TotalMilliseconds).ToString(CultureInfo.InvariantCulture));

                    // GET /v1/status yanıt gövdesini tam olarak logluyoruz
                    if (string.Equals(endpoint, "/v1/status", StringComparison.OrdinalIgnoreCase))
                    {
                        sb.AppendLine();
                        sb.Append("body=").Append(http.Body ?? "");
                    }
                }
                string path = Path.Combine(dir, "hugin-pclink.log");
                SafeFileLogger.AppendText(path, sb.ToString() + Environment.NewLine, new UTF8Encoding(false));
            }
            catch { }
        }
    }

    /// <summary>Hugin cihaz banka listesinden POS account matching.</summary>
    internal static class HuginPcLinkAcquirer
    {
        internal sealed class InstalledApp
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// GET /v1/settings ile kurulu acquirer listesi.
        /// </summary>
        public static bool TryQueryInstalledApplications(out List<InstalledApp> apps, out string error)
        {
            // apps is a non-null, possibly empty list on every return. Unlike TryConnect, this
            // method requires a stored serial, because the settings request sends it.
            apps = new List<InstalledApp>();
            error = null;

            var settings = HuginPcLinkSettings.Load();
            string validation = HuginPcLinkSettings.Validate(settings, requireSerial: true);
            if (!string.IsNullOrEmpty(validation))
            {
                error = validation;
                Log("query skip: " + validation);
                return false;
            }

            HuginPcLinkClient client;
            try
            {
                client = new HuginPcLinkClient(settings);
            }
            catch (Exception ex)
            {
                error = string.IsNullOrWhiteSpace(ex.Message)
                    ? "Hugin cihaz adresi geçersiz."
                    : ex.Message;
                Log("query client=" + error);
                return false;
            }

            using (client)
            {
                HuginHttpResult http;
                try
                {
                    // Blocks the caller on the thread pool until the settings request completes or
                    // the client times out.
                    http = Task.Run(() =>
                    {
                        using (var cts = new System.Threading.CancellationTokenSource())
                            return client.GetSettingsAsync(includeSerial: true, cts.Token);
                    })
                        .GetAwaiter()
                        .GetResult();
                }
                catch (Exception ex)
                {
                    error = string.IsNullOrWhiteSpace(ex.Message)
                        ? "Hugin ayar sorgusu başarısız."
                        : ex.Message;
                    Log("settings exception=" + error);
                    return false;
                }

                // A non-success device status is an error even with HTTP 200. The message prefers
                // the transport error, then the device status text.
                if (http == null || !http.IsHuginSuccess)
                {
                    error = http != null
                        ? (http.Error ?? http.HuginStatus ?? "Hugin ayar sorgusu başarısız.")
                        : "Hugin ayar sorgusu yanıt vermedi.";
                    Log("settings fail " + error);
                    return false;
                }

                // The list is looked up under data.applications first, then at the top level. When
                // neither node exists, the method returns true with an empty list.
                var list = HuginPcLinkJson.Get(http.Json, "data", "applications") as System.Collections.IEnumerable;
                if (list == null)
                    list = HuginPcLinkJson.Get(http.Json, "applications") as System.Collections.IEnumerable;

                if (list == null)
                {
                    Log("query ok: applications yok");
                    return true;
                }

                // Entries are skipped when they are not objects or their id is not a positive
                // integer; a missing name becomes "".
                foreach (object node in list)
                {
                    var d = HuginPcLinkJson.AsDictionary(node);
                    if (d == null)
                        continue;
                    string name = HuginPcLinkJson.GetString(d, "name");
                    int id;
                    if (!TryParsePositiveInt(HuginPcLinkJson.GetString(d, "id"), out id))
                        continue;
                    apps.Add(new InstalledApp { Id = id, Name = name ?? "" });
                }

                Log("query ok apps=" + apps.Count.ToString(CultureInfo.InvariantCulture));
                return true;
            }
        }

        /// <summary>POS markası / hesap adı → tek cihaz acquirer id. Belirsiz ise false.</summary>
        public static bool TryMatchUnique(
            string bankName,
            string accountName,
            IList<InstalledApp> apps,
            out int bankId,
            out string matchedApplicationName)
        {
            // A numeric bank or account name is first tried as an explicit application id. When no
            // application has that id, matching falls back to name scoring. It returns false for a
            // null or empty list, when nothing scores, or on a tie.
            bankId = 0;
            matchedApplicationName = null;
            if (apps == null || apps.Count == 0)
                return false;

            int explicitBankId;
            if (TryParsePositiveInt(bankName, out explicitBankId) ||
                TryParsePositiveInt(accountName, out explicitBankId))
            {
                for (int i = 0; i < apps.Count; i++)
                {
                    if (apps[i] != null && apps[i].Id == explicitBankId)
                    {
                        bankId = apps[i].Id;
                        matchedApplicationName = apps[i].Name;
                        return true;
                    }
                }
            }

            var selectedKeys = new List<string>();
            AddKey(selectedKeys, bankName);
            AddKey(selectedKeys, accountName);
            if (selectedKeys.Count == 0)
                return false;

            int bestScore = 0;
            int bestId = 0;
            string bestName = null;
            bool ambiguous = false;

            // A strictly higher score replaces the best and clears ambiguity. An equal score from
            // a different id marks a tie, which a later higher score can still clear. Equal scores
            // with the same id, such as duplicate entries, are not a tie.
            for (int i = 0; i < apps.Count; i++)
            {
                if (apps[i] == null)
                    continue;
                string appKey = Fold(apps[i].Name);
                int score = ScoreMatch(selectedKeys, appKey);
                if (score <= 0)
                    continue;
                if (score > bestScore)
                {
                    bestScore = score;
                    bestId = apps[i].Id;
                    bestName = apps[i].Name;
                    ambiguous = false;
                }
                else if (score == bestScore && apps[i].Id != bestId)
                {
                    ambiguous = true;
                }
            }

            if (ambiguous || bestScore <= 0 || bestId <= 0)
                return false;

            bankId = bestId;
            matchedApplicationName = bestName;
            return true;
        }

        /// <summary>
        /// An exact match scores 1000 plus the key length, a key inside the application name 100
        /// plus the key length, and the name inside a key 80 plus the name length when the name has
        /// at least 4 characters. For example, key ALFA in ALFAPOS scores 104. Containment is
        /// skipped only when both strings are shorter than 4.
        /// </summary>
        private static int ScoreMatch(List<string> selectedKeys, string appFolded)
        {
            if (string.IsNullOrEmpty(appFolded))
                return 0;
            int best = 0;
            for (int i = 0; i < selectedKeys.Count; i++)
            {
                string k = selectedKeys[i];
                if (string.IsNullOrEmpty(k))
                    continue;
                if (string.Equals(k, appFolded, StringComparison.Ordinal))
                    return 1000 + k.Length;
                // Kısa anahtarlar (ör. QNB, VSB) yanıltıcı geniş eşleşme yapmasın.
                if (k.Length < 4 && appFolded.Length < 4)
                    continue;
                if (appFolded.IndexOf(k, StringComparison.Ordinal) >= 0)
                    best = Math.Max(best, 100 + k.Length);
                else if (k.IndexOf(appFolded, StringComparison.Ordinal) >= 0 && appFolded.Length >= 4)
                    best = Math.Max(best, 80 + appFolded.Length);
            }
            return best;
        }

        /// <summary>
        /// Keys are stored folded; blank or duplicate folded values are ignored, so equal bank and
        /// account names give one key.
        /// </summary>
        private static void AddKey(List<string> keys, string raw)
        {
            string f = Fold(raw);
            if (string.IsNullOrEmpty(f))
                return;
            for (int i = 0; i < keys.Count; i++)
            {
                if (string.Equals(keys[i], f, StringComparison.Ordinal))
                    return;
            }
            keys.Add(f);
        }

        private static string Fold(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            CultureInfo tr = CultureInfo.GetCultureInfo("tr-TR");
            var sb = new StringBuilder(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                char ch = raw[i];
                char u = ch.ToString().ToUpper(tr)[0];
                char mapped = u;
                if (ch == '\u0130' || ch == 'I' || ch == '\u0131' || ch == 'i')
                    mapped = 'I';
                else if (ch == '\u015E' || ch == '\u015F')
                    mapped = 'S';
                else if (ch == '\u011E' || ch == '\u011F')
                    mapped = 'G';
                else if (ch == '\u00DC' || ch == '\u00FC')
                    mapped = 'U';
                else if (ch == '\u00D6' || ch == '\u00F6')
                    mapped = 'O';
                else if (ch == '\u00C7' || ch == '\u00E7')
                    mapped = 'C';
                if (char.IsLetterOrDigit(mapped))
                    sb.Append(mapped);
            }
            string s = sb.ToString();
            s = StripEnd(s, "BANKASI");
            s = StripEnd(s, "BANKA");
            return string.IsNullOrEmpty(s) ? null : s;
        }

        private static string StripEnd(string value, string suffix)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(suffix))
                return value;
            // A suffix is removed only when something precedes it, so a value that is exactly
            // BANKA is kept.
            if (value.Length > suffix.Length && value.EndsWith(suffix, StringComparison.Ordinal))
                return value.Substring(0, value.Length - suffix.Length);
            return value;
        }

        /// <summary>
        /// Accepts trimmed integers greater than zero under the invariant culture. For example, "
        /// 12 " gives 12, while "0", "-3" and "12.5" return false with value 0.
        /// </summary>
        private static bool TryParsePositiveInt(string raw, out int value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(raw))
                return false;
            int n;
            if (!int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                return false;
            if (n <= 0)
                return false;
            value = n;
            return true;
        }

        /// <summary>
        /// Uses the same file as HuginPcLinkConnection.Log and prefixes each line with "acquirer".
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro",
                    "logs");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "hugin-pclink.log");
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    + " [Hugin] acquirer " + message + Environment.NewLine;
                SafeFileLogger.AppendText(path, line, new UTF8Encoding(false));
            }
            catch { }
        }
    }

    /// <summary>POS account → Hugin bank mapping.</summary>
    public sealed class HuginBankMapping
    {
        public string PosAccountCloudId { get; set; }
        public string HuginDeviceKey { get; set; }
        public int HuginBankId { get; set; }
        public string HuginBankName { get; set; }
        public bool IsManual { get; set; }
    }
}
