/*
 * Resumes a Hugin fiscal document left open on the device by sending PC-Link /resume for the same
 * documentId. It then reads device status to learn whether the receipt really closed. Execute runs
 * the steps in a fixed order: validate the id, create a client, resume, read totals, fetch status,
 * match the document, then classify the outcome. Along the way it updates the shared pending-sale
 * and connection-state records through HuginPcLinkPending and HuginPcLinkConnection. Every device
 * call and its outcome is appended to a log file under local application data.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrilaTro.Services
{
    /// <summary>
    /// Hugin içinde kalan "açık belge" hâlini iptal etmek yerine aynı documentId
    /// ile PC-Link /resume çağırır. Resume toplamları hesaplayıp kapatabilir; idempotency
    /// riskine karşı aynı documentId'yi tekrar payment ile göndermeyiz.
    /// </summary>
    internal static class HuginPcLinkResume
    {
        /// <summary>
        /// Returned whenever the resume call succeeded but status could not confirm the outcome,
        /// since the receipt may already have printed.
        /// </summary>
        public const string UnverifiedMessage = "Yazarkasa fişi yazdırdı ancak işlem sonucu uygulama tarafından henüz doğrulanamadı. "
                                                + "Lütfen aynı satışı yeniden göndermeyin.";

        /// <summary>
        /// Execute sets at most one of Success, StillOpen and Uncertain; all three false with
        /// ErrorMessage set means the device refused the resume or reported the document cancelled.
        /// </summary>
        public sealed class Result
        {
            public bool Success;
            public bool StillOpen;
            public bool Uncertain;
            public string DocumentId;
            public string SaleId;
            public string ReceiptNo;
            public string DocumentTotal;
            public string VatTotal;
            public string ErrorMessage;
        }

        /// <summary>
        /// Returns true only when the device answered with HTTP 206, an ERR_NO_PAPER code, or text
        /// matching one of the keywords below; null results, timeouts and connection failures never
        /// qualify.
        /// </summary>
        public static bool IsEligible(HuginHttpResult http)
        {
            if (http == null) return false;
            if (http.TimedOut || http.ConnectionFailed) return false;
            if (http.IsHttp206) return true;
            if (string.Equals(HuginPcLinkJson.ParseErrorCode(http), "ERR_NO_PAPER", StringComparison.OrdinalIgnoreCase))
                return true;
            // Body and Error are joined and lower-cased so one case-insensitive search covers
            // both; a null part joins as empty, e.g. Body null and Error "Paper out" gives " paper
            // out", which matches "paper".
            var combined = (http.Body + " " + http.Error).ToLowerInvariant();
            if (combined.IndexOf("err_no_paper", StringComparison.Ordinal) >= 0) return true;
            return combined.IndexOf("kağıt", StringComparison.Ordinal) >= 0
                || combined.IndexOf("kagit", StringComparison.Ordinal) >= 0
                || combined.IndexOf("paper", StringComparison.Ordinal) >= 0
                || combined.IndexOf("rulo", StringComparison.Ordinal) >= 0
                || combined.IndexOf("kapağ", StringComparison.Ordinal) >= 0
                || combined.IndexOf("kapak", StringComparison.Ordinal) >= 0
                || combined.IndexOf("cover", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Never resends the sale or payment, whatever happens; it only resumes, verifies through
        /// status, and reports the verdict in Result.
        /// </summary>
        public static Result Execute(string documentId)
        {
            var result = new Result();
            // The id is placed directly into the URL path, so empty ids and ids containing either
            // slash are rejected before any network call.
            var id = (documentId ?? "").Trim();
            result.DocumentId = id;
            if (id.Length == 0 || id.IndexOf('/') >= 0 || id.IndexOf('\\') >= 0)
            {
                result.ErrorMessage = "Resume için belge kimliği yok. Yeni satış gönderilmedi.";
                return result;
            }

            // The pending record only supplies SaleId for the caller; a missing record leaves
            // SaleId null and does not stop the resume.
            var pending = HuginPcLinkPending.Load();
            if (pending != null) result.SaleId = pending.SaleId;

            HuginPcLinkClient client;
            string err;
            // Settings or client failures are marked Uncertain because the device state is still
            // unknown at this point.
            if (!TryCreateClient(out client, out err))
            {
                result.Uncertain = true;
                result.ErrorMessage = err;
                return result;
            }

            using (client)
            {
                HuginHttpResult resumeResult;
                try
                {
                    resumeResult = RunSync(ct => client.ResumeDocumentAsync(id, ct));
                }
                catch (Exception ex)
                {
                    result.Uncertain = true;
                    result.ErrorMessage = ex.Message;
                    Log("POST", "/v1/documents/" + id + "/resume", null, id, null, false, ex.Message);
                    return result;
                }

                // The request is logged before any branching, so every answer, including failures,
                // leaves a log line.
                Log("POST", "/v1/documents/" + id + "/resume", resumeResult, id, null, resumeResult != null && resumeResult.IsHuginSuccess, null);

                // No answer means the resume may or may not have run, so the result is Uncertain
                // and status is not queried.
                if (resumeResult == null || resumeResult.TimedOut || resumeResult.ConnectionFailed)
                {
                    result.Uncertain = true;
                    result.ErrorMessage = resumeResult == null || string.IsNullOrWhiteSpace(resumeResult.Error)
                        ? "Hugin resume yanıtı belirsiz. Yeni satış ve ödeme gönderilmedi."
                        : resumeResult.Error;
                    return result;
                }

                // The device answered but rejected the resume; this is a definite failure, so
                // Uncertain stays false.
                if (!resumeResult.IsHuginSuccess)
                {
                    result.ErrorMessage = HuginPcLinkJson.FormatHuginError(
                        resumeResult.Json,
                        string.IsNullOrWhiteSpace(resumeResult.Error)
                            ? "Hugin resume başarısız. Yeni satış gönderilmedi."
                            : resumeResult.Error);
                    return result;
                }

                // Totals are read from data.totals of the resume reply and may be null if the
                // device omits them.
                result.DocumentTotal = HuginPcLinkJson.GetString(resumeResult.Json, "data", "totals", "documentTotal");
                result.VatTotal = HuginPcLinkJson.GetString(resumeResult.Json, "data", "totals", "vatTotal");

                HuginHttpResult status;
                try
                {
                    // From here on the resume was accepted, so every failure path uses
                    // UnverifiedMessage and marks the pending sale unknown.
                    status = RunSync(ct => client.GetStatusAsync(ct));
                }
                catch (Exception ex)
                {
                    result.Uncertain = true;
                    result.ErrorMessage = UnverifiedMessage;
                    Log("GET", "/v1/status", null, id, null, false, ex.Message);
                    HuginPcLinkPending.NoteUnknown();
                    return result;
                }

                // Any non-2xx status reply counts as unverifiable, the same as a timeout.
                if (status == null || status.TimedOut || status.ConnectionFailed || !status.IsHttpSuccess)
                {
                    result.Uncertain = true;
                    result.ErrorMessage = UnverifiedMessage;
                    Log("GET", "/v1/status", status, id, null, false, "status doğrulanamadı");
                    HuginPcLinkPending.NoteUnknown();
                    return result;
                }

                var st = HuginPcLinkJson.ParseStatus(status);
                // The document is looked up by id in the status reply; if it is missing or has no
                // receipt number, any receipt number in the status is used instead.
                var doc = HuginPcLinkJson.FindLastDocument(status, id);
                var receiptNo = doc != null && !string.IsNullOrWhiteSpace(doc.ReceiptNo)
                    ? doc.ReceiptNo
                    : HuginPcLinkJson.ParseAnyReceiptNo(status);

                Log("GET", "/v1/status", status, id, receiptNo,
                    doc != null && HuginPcLinkJson.IsFiscalCompletedStatus(doc.DocumentStatus),
                    doc == null ? "lastDocuments eşleşmedi" : "documentStatus=" + doc.DocumentStatus);

                // The observed device state is recorded before the checks below, so it is kept
                // even on the early-return paths.
                HuginPcLinkConnection.NoteObservedStatus(st.State, st.ActiveDocumentId);

                // Ids are compared trimmed and case-insensitively, e.g. an active id " ABC "
                // matches a requested "abc".
                var sameOpen = st.HasOpenDocument
                    && string.Equals((st.ActiveDocumentId ?? "").Trim(), id, StringComparison.OrdinalIgnoreCase);

                // The same document is still open, so the pending sale is flagged as needing
                // another resume rather than unknown.
                if (sameOpen)
                {
                    result.StillOpen = true;
                    result.ErrorMessage =
                        "Resume uygulandı ancak belge hâlâ açık. Yeni satış gönderilmedi." + Environment.NewLine
                        + "documentId: " + id;
                    HuginPcLinkPending.NoteNeedsResume();
                    return result;
                }

                // A different document is open, so the fate of this one cannot be judged.
                if (st.HasOpenDocument && !sameOpen)
                {
                    result.Uncertain = true;
                    result.ErrorMessage = UnverifiedMessage;
                    HuginPcLinkPending.NoteUnknown();
                    return result;
                }

                // A cancelled document is a definite outcome, so this returns neither Success nor
                // Uncertain.
                if (doc != null && HuginPcLinkJson.IsFiscalCancelledStatus(doc.DocumentStatus))
                {
                    result.ErrorMessage =
                        "Hugin belgesi iptal durumunda. Yeni satış gönderilmedi." + Environment.NewLine
                        + "documentId: " + id;
                    return result;
                }

                // Only a matched document with a completed fiscal status counts as Success; the
                // connection state is then reset to IDLE with no active document.
                if (doc != null && HuginPcLinkJson.IsFiscalCompletedStatus(doc.DocumentStatus))
                {
                    result.Success = true;
                    result.ReceiptNo = receiptNo;
                    HuginPcLinkPending.NoteCompleted(receiptNo);
                    HuginPcLinkConnection.NoteObservedStatus("IDLE", null);
                    return result;
                }

                // Reached when nothing is open but the document was not found or its status is
                // neither completed nor cancelled.
                result.Uncertain = true;
                result.ErrorMessage = UnverifiedMessage;
                HuginPcLinkPending.NoteUnknown();
                return result;
            }
        }

        /// <summary>
        /// Settings are validated with requireScenario before construction; a constructor exception
        /// becomes the error text, with a fixed fallback when its message is blank.
        /// </summary>
        private static bool TryCreateClient(out HuginPcLinkClient client, out string err)
        {
            client = null;
            var settings = HuginPcLinkSettings.Load();
            err = HuginPcLinkSettings.Validate(settings, requireScenario: true);
            if (!string.IsNullOrEmpty(err)) return false;
            try
            {
                client = new HuginPcLinkClient(settings);
                return true;
            }
            catch (Exception ex)
            {
                err = string.IsNullOrWhiteSpace(ex.Message) ? "Hugin cihaz adresi geçersiz." : ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Task.Run runs the async call on a thread-pool thread and blocks until it finishes;
        /// GetAwaiter().GetResult() rethrows the task's own exception, which Execute catches.
        /// </summary>
        private static T RunSync<T>(Func<CancellationToken, Task<T>> work)
        {
            using (var cts = new CancellationTokenSource())
                return Task.Run(() => work(cts.Token)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Builds one log entry per call; any exception while logging is swallowed, so logging
        /// never changes Execute's result.
        /// </summary>
        private static void Log(string method, string endpoint, HuginHttpResult http,
            string documentId, string receiptNo, bool success, string error)
        {
            try
            {
                var line = new StringBuilder();
                line.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                line.Append(" [Hugin] txn=resume");
                if (!string.IsNullOrWhiteSpace(method)) line.Append(' ').Append(method);
                if (!string.IsNullOrWhiteSpace(endpoint)) line.Append(' ').Append(endpoint);
                if (!string.IsNullOrWhiteSpace(documentId)) line.Append(" documentId=").Append(documentId);
                if (!string.IsNullOrWhiteSpace(receiptNo)) line.Append(" receipt=").Append(receiptNo);
                if (http != null)
                {
                    line.Append(" http=").Append(http.HttpStatus.ToString(CultureInfo.InvariantCulture));
                    if (!string.IsNullOrWhiteSpace(http.HuginStatus))
                        line.Append(" status=").Append(http.HuginStatus);
                    line.Append(" ms=").Append(((int)http.Elapsed.TotalMilliseconds).ToString(CultureInfo.InvariantCulture));
                    // The raw body is appended on a following line only for answers that are not a
                    // Hugin success.
                    if (!http.IsHuginSuccess && !string.IsNullOrEmpty(http.Body))
                    {
                        line.AppendLine().Append("body=").Append(http.Body);
                    }
                }
                // Anything other than success is recorded as HOLD.
                line.Append(success ? " result=SUCCESS" : " result=HOLD");
                // Line breaks in the error text are replaced with spaces so the error stays on its
                // log line.
                if (!string.IsNullOrWhiteSpace(error)) line.Append(" error=").Append(error.Replace("\r", " ").Replace("\n", " "));
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrilaTro", "logs");
                Directory.CreateDirectory(dir);
                // Written as UTF-8 without a byte-order mark, and the directory is created first
                // if missing.
                SafeFileLogger.AppendText(Path.Combine(dir, "hugin-pclink.log"), line + Environment.NewLine, new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
