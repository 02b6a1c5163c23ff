/*
 * Sends one CUSTOM document request to a Hugin device over PC_link and records what came back,
 * without ever marking the slip as printed. Execute builds a client from the saved settings and
 * reads the device status first. If a document is already open it refuses to send and returns a
 * made-up 409; otherwise it posts the CUSTOM request, and on a non-success reply it reads the
 * status again to pick up any open document id and receipt number. Result is a plain field bag
 * filled in that order, where later steps fill DocumentId and ReceiptNo only while they are still
 * blank. The open-document refusal and every received reply overwrite a JSON record of the last
 * attempt, and every path appends to the shared PC_link log.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BrilaTro.Services
{
    /// <summary>
    /// Teknik sanal / kesinlesmemis musteri fis testi.
    /// PrintedVerified her zaman 0.
    /// </summary>
    internal static class HuginPcLinkCustomSlip
    {
        /// <summary>
        /// Sent as the request description and recorded as-is; PersistLast and Log also fall back
        /// to it when Result.RequestBody is null.
        /// </summary>
        public const string OfficialRequestJson = "{\"docCategory\":\"CUSTOM\"}";

        /// <summary>
        /// Computed again on each access under LocalApplicationData; PersistLast overwrites this
        /// single file on each attempt, so it only ever holds the latest record.
        /// </summary>
        public static string LastRecordPath
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(appData, "BrilaTro", "hugin-custom-last.json");
            }
        }

        /// <summary>
        /// Returns a filled Result rather than throwing for settings, client-creation and
        /// empty-reply failures, but an exception from the CUSTOM call itself is not caught here
        /// and leaves Execute after the client is disposed.
        /// </summary>
        public static Result Execute()
        {
            Result result = new Result { RequestBody = OfficialRequestJson };
            HuginPcLinkClient client = null;
            string err;
            // On this path only Error is set, HttpStatus stays 0 and no record is persisted,
            // because there is no device data to store.
            if (!TryCreateClient(out client, out err))
            {
                result.Error = err;
                Log(null, result);
                return result;
            }

            using (client)
            {
                // The pre-check is best-effort: a failed status read gives null, ApplyStatus then
                // does nothing, and the CUSTOM request is still sent.
                HuginDeviceStatus pre = TryReadStatus(client);
                ApplyStatus(result, pre, false);
                // An open document stops the request before anything is posted; the 409 and
                // ERR_OPEN_DOCUMENT are set locally so callers and the record treat it like a
                // device rejection.
                if (pre != null && pre.HasOpenDocument)
                {
                    result.ReachedDevice = true;
                    result.HttpStatus = 409;
                    result.HuginStatus = "ERROR";
                    result.ErrorCode = "ERR_OPEN_DOCUMENT";
                    result.Error = "Cihazda açık belge var. CUSTOM gönderilmedi; belgelenmemiş kapatma/iptal yok.";
                    result.HasOpenDocumentId = true;
                    // Both ids are still blank at this point; NormalizeId turns a blank value or
                    // the literal placeholder "documentId" into null.
                    if (string.IsNullOrWhiteSpace(result.DocumentId))
                    {
                        result.DocumentId = NormalizeId(pre.ActiveDocumentId);
                    }

                    if (string.IsNullOrWhiteSpace(result.ReceiptNo))
                    {
                        result.ReceiptNo = pre.ReceiptNo;
                    }

                    PersistLast(result);
                    Log(null, result);
                    return result;
                }

                // Blocks the calling thread until the device answers; the client decides any
                // timeout, since RunSync never cancels its token.
                HuginHttpResult http = RunSync(ct => client.StartCustomDocumentAsync(ct));
                // A null reply leaves HttpStatus at 0 and skips PersistLast, so the previous
                // last-record file stays in place.
                if (http == null)
                {
                    result.Error = "Hugin yanıtı alınamadı.";
                    Log(null, result);
                    return result;
                }

                FillFromHttp(result, http);
                result.ApiSuccess = http.IsHuginSuccess;
                // Only a failed reply triggers the second status read; passing afterCustom true
                // lets ApplyStatus fill a missing DocumentId or ReceiptNo from the device's active
                // document.
                if (!result.ApiSuccess)
                {
                    HuginDeviceStatus post = TryReadStatus(client);
                    ApplyStatus(result, post, true);
                }

                PersistLast(result);
                Log(http, result);
                return result;
            }
        }

        /// <summary>
        /// Copies the reply into result. Error and SfaVersion keep earlier values unless the reply
        /// supplies a better one, and HasOpenDocumentId depends only on whether a usable id was
        /// parsed.
        /// </summary>
        private static void FillFromHttp(Result result, HuginHttpResult http)
        {
            result.HttpStatus = http.HttpStatus;
            result.RawBody = http.Body ?? "";
            result.HuginStatus = http.HuginStatus;
            // Counts as reached only with a positive HTTP code and neither a timeout nor a
            // connection failure; a 500 from the device still counts.
            result.ReachedDevice = !http.TimedOut && !http.ConnectionFailed && http.HttpStatus > 0;
            result.DocumentId = NormalizeId(HuginPcLinkJson.ParseDocumentId(http));
            result.ReceiptNo = HuginPcLinkJson.ParseAnyReceiptNo(http);
            result.ErrorCode = HuginPcLinkJson.ParseErrorCode(http);
            // Prefers metadata.sfaVersion from the reply and keeps any earlier value when that is
            // missing or blank.
            result.SfaVersion = FirstNonEmpty(
                HuginPcLinkJson.GetString(http.Json, "metadata", "sfaVersion"),
                result.SfaVersion);
            // An error set earlier is never overwritten; otherwise the transport error wins over a
            // message formatted from the JSON.
            if (string.IsNullOrWhiteSpace(result.Error))
            {
                result.Error = http.Error ?? HuginPcLinkJson.FormatHuginError(http.Json, null);
            }

            result.HasOpenDocumentId = !string.IsNullOrWhiteSpace(result.DocumentId);
        }

        /// <summary>
        /// Any non-2xx reply, null reply or exception gives null, so callers cannot tell an
        /// unreachable device from an unreadable status.
        /// </summary>
        private static HuginDeviceStatus TryReadStatus(HuginPcLinkClient client)
        {
            try
            {
                HuginHttpResult http = RunSync(ct => client.GetStatusAsync(ct));
                if (http == null || !http.IsHttpSuccess)
                {
                    return null;
                }

                return HuginPcLinkJson.ParseStatus(http);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// With afterCustom false only DeviceState is copied; the open-document fields are filled
        /// only after the CUSTOM call, and never over values already set.
        /// </summary>
        private static void ApplyStatus(Result result, HuginDeviceStatus status, bool afterCustom)
        {
            if (status == null)
            {
                return;
            }

            result.DeviceState = status.State;
            if (afterCustom && status.HasOpenDocument)
            {
                result.HasOpenDocumentId = true;
                if (string.IsNullOrWhiteSpace(result.DocumentId))
                {
                    result.DocumentId = NormalizeId(status.ActiveDocumentId);
                }

                if (string.IsNullOrWhiteSpace(result.ReceiptNo))
                {
                    result.ReceiptNo = status.ReceiptNo;
                }
            }
        }

        /// <summary>
        /// Example: "  AB12 " becomes "AB12", while "", null and "DOCUMENTID" (case-insensitive
        /// match) all become null.
        /// </summary>
        private static string NormalizeId(string value)
        {
            string t = (value ?? "").Trim();
            if (t.Length == 0)
            {
                return null;
            }

            if (string.Equals(t, "documentId", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return t;
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, trimmed; for example (null, "
        /// 1.2 ") gives "1.2", and all-blank input gives null.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
            {
                return null;
            }

            for (int i = 0; i < values.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(values[i]))
                {
                    return values[i].Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// Replaces the whole file with one JSON object; any IO or serialization failure is
        /// swallowed so recording never breaks Execute.
        /// </summary>
        private static void PersistLast(Result result)
        {
            try
            {
                string dir = Path.GetDirectoryName(LastRecordPath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Nulls are stored as empty strings so every key is always present, and
                // printedVerified is fixed at 0 because nothing here confirms a printout.
                JObject rec = new JObject
                {
                    ["at"] = DateTime.Now.ToString("o", CultureInfo.InvariantCulture),
                    ["httpStatus"] = result.HttpStatus,
                    ["status"] = result.HuginStatus ?? "",
                    ["errorCode"] = result.ErrorCode ?? "",
                    ["documentId"] = result.DocumentId ?? "",
                    ["receiptNo"] = result.ReceiptNo ?? "",
                    ["sfaVersion"] = result.SfaVersion ?? "",
                    ["deviceState"] = result.DeviceState ?? "",
                    ["openDocumentPossible"] = result.HasOpenDocumentId,
                    ["apiSuccess"] = result.ApiSuccess,
                    ["printedVerified"] = 0,
                    ["request"] = result.RequestBody ?? OfficialRequestJson,
                    ["body"] = result.RawBody ?? ""
                };
                // UTF8Encoding(false) writes the file without a byte order mark.
                File.WriteAllText(LastRecordPath, rec.ToString(), new UTF8Encoding(false));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Passes three gates in order: settings validation, base URI check, then client
        /// construction, and stops with a message at the first failure.
        /// </summary>
        private static bool TryCreateClient(out HuginPcLinkClient client, out string error)
        {
            client = null;
            HuginPcLinkSettings settings = HuginPcLinkSettings.Load();
            // The merchant branch is not required here, unlike the report and cancel paths.
            error = HuginPcLinkSettings.Validate(settings, requireMerchantBranch: false);
            if (!string.IsNullOrEmpty(error))
            {
                return false;
            }

            Uri baseUri;
            // The built URI is used only as a check; the client is then constructed from the
            // settings itself.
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
                // Falls back to a fixed message when the exception text is blank.
                error = string.IsNullOrWhiteSpace(ex.Message) ? "Hugin cihaz adresi geçersiz." : ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Runs the async call on the thread pool and waits; GetAwaiter().GetResult() rethrows the
        /// original exception instead of an AggregateException.
        /// </summary>
        private static T RunSync<T>(Func<CancellationToken, Task<T>> work)
        {
            using (CancellationTokenSource cts = new CancellationTokenSource())
            {
                return Task.Run(() => work(cts.Token)).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Appends the request line, the masked headers, the raw body and the optional error to
        /// hugin-pclink.log, then writes one diagnostic entry. Any failure is swallowed.
        /// </summary>
        private static void Log(HuginHttpResult http, Result result)
        {
            try
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro",
                    "logs");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "hugin-pclink.log");
                StringBuilder sb = new StringBuilder();
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                sb.Append(" [Hugin] CUSTOM POST /v1/documents");
                sb.Append(" http=").Append(result.HttpStatus.ToString(CultureInfo.InvariantCulture));
                sb.Append(" status=").Append(result.HuginStatus ?? "");
                sb.Append(" errorCode=").Append(result.ErrorCode ?? "");
                sb.Append(" documentId=").Append(result.DocumentId ?? "");
                sb.Append(" receiptNo=").Append(result.ReceiptNo ?? "");
                sb.Append(" sfa=").Append(result.SfaVersion ?? "");
                sb.Append(" state=").Append(result.DeviceState ?? "");
                sb.Append(" apiSuccess=").Append(result.ApiSuccess ? "1" : "0");
                sb.Append(" PrintedVerified=0");
                sb.AppendLine();
                sb.Append("request=").Append(result.RequestBody ?? OfficialRequestJson);
                sb.AppendLine();
                // Settings are loaded again here only to print the masked identity headers.
                HuginPcLinkSettings settings = HuginPcLinkSettings.Load();
                sb.Append("headers=X-SoftwareId=").Append(Mask(settings.SoftwareId));
                sb.Append(" X-HardwareId=").Append(Mask(settings.HardwareId));
                sb.Append(" X-SerialNo=").Append(Mask(settings.SerialNo));
                sb.Append(" Content-Type=application/json");
                sb.AppendLine();
                sb.Append("body=").Append(result.RawBody ?? "");
                if (!string.IsNullOrWhiteSpace(result.Error))
                {
                    sb.AppendLine();
                    sb.Append("error=").Append(result.Error);
                }

                SafeFileLogger.AppendText(path, sb.ToString() + Environment.NewLine, new UTF8Encoding(false));

                // The diagnostic code is ErrorCode if set, else HuginStatus, else HTTP when the
                // device was reached or FAIL when it was not.
                FiscalDiagnosticLog.Info("HUGIN", "CUSTOM_SLIP",
                    result.ErrorCode ?? result.HuginStatus ?? (result.ReachedDevice ? "HTTP" : "FAIL"),
                    "Http=" + result.HttpStatus.ToString(CultureInfo.InvariantCulture) +
                    "; DocumentId=" + result.DocumentId +
                    "; ReceiptNo=" + result.ReceiptNo +
                    "; Sfa=" + result.SfaVersion +
                    "; PrintedVerified=0");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Example: "ABCDEFGH" becomes "****EFGH"; values of up to four characters become "****",
        /// and blank values become "(bos)".
        /// </summary>
        private static string Mask(string value)
        {
            string t = (value ?? "").Trim();
            if (t.Length == 0)
            {
                return "(bos)";
            }

            if (t.Length <= 4)
            {
                return "****";
            }

            return new string('*', t.Length - 4) + t.Substring(t.Length - 4);
        }

        /// <summary>
        /// Mutable result shared by Execute, FillFromHttp, ApplyStatus, PersistLast and Log;
        /// HttpStatus 0 means no HTTP reply was stored.
        /// </summary>
        public sealed class Result
        {
            public int HttpStatus;
            public string HuginStatus;
            public string ErrorCode;
            public string DocumentId;
            public string ReceiptNo;
            public string RawBody;
            public string RequestBody;
            public string Error;
            public string SfaVersion;
            public string DeviceState;
            public bool ReachedDevice;
            public bool HasOpenDocumentId;
            public bool ApiSuccess;
        }
    }
}
