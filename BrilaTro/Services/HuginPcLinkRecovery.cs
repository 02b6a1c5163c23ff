/*
 * Cancels a document left open on the Hugin device and reports success only after the device
 * itself confirms it is IDLE. CancelOpenDocument refuses early when the id is empty or contains a
 * slash or backslash, or when the local pending record shows a captured card payment. It then
 * validates settings with the merchant branch required, sends the cancel request, and reads status
 * again to confirm. The local pending record is deleted only at the very end, once both the cancel
 * reply and the IDLE check have passed, so any failure leaves it in place.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BrilaTro.Services
{
    internal static class HuginPcLinkRecovery
    {
        /// <summary>
        /// Success and Idle are set together, and only on the confirmed path; Blocked marks the
        /// captured-card refusal; DeviceState is set only after a status read.
        /// </summary>
        public sealed class CancelResult
        {
            public bool Success;
            public bool Blocked;
            public bool Idle;
            public string Message;
            public string DeviceState;
        }

        public static CancelResult CancelOpenDocument(string activeDocumentId, HuginPcLinkPending.Record pending)
        {
            CancelResult result = new CancelResult();
            string docId = (activeDocumentId ?? "").Trim();
            // Ids that are empty or contain '/' or '\' are refused before settings are even
            // loaded, so no request is sent.
            if (docId.Length == 0 || docId.IndexOf('/') >= 0 || docId.IndexOf('\\') >= 0)
            {
                result.Message = "İptal edilecek açık fiş kimliği yok. İptal gönderilmedi.";
                return result;
            }

            // A captured card payment blocks the cancel completely; no request is sent and the
            // pending record is kept.
            if (pending != null && pending.HasCapturedCard)
            {
                result.Blocked = true;
                result.Message = CardBlockedMessage(pending);
                YazarkasaStartupLog.Write("RecoveryCancelBlocked=card");
                return result;
            }

            HuginPcLinkSettings settings = HuginPcLinkSettings.Load();
            // Unlike the CUSTOM slip path, this one requires the merchant branch in settings.
            string err = HuginPcLinkSettings.Validate(settings, requireMerchantBranch: true);
            if (!string.IsNullOrEmpty(err))
            {
                result.Message = err;
                return result;
            }

            HuginPcLinkClient client;
            try
            {
                client = new HuginPcLinkClient(settings);
            }
            catch (Exception ex)
            {
                result.Message = string.IsNullOrWhiteSpace(ex.Message)
                    ? "Hugin cihaz adresi geçersiz."
                    : ex.Message;
                return result;
            }

            using (client)
            {
                HuginHttpResult cancelHttp;
                try
                {
                    // Exceptions from the cancel call are caught and returned as the message,
                    // leaving the pending record untouched.
                    cancelHttp = RunSync(ct => client.CancelDocumentAsync(docId, ct));
                }
                catch (Exception ex)
                {
                    result.Message = ex.Message;
                    YazarkasaStartupLog.Write("RecoveryCancelException=" + ex.Message);
                    return result;
                }

                string docStatus = HuginPcLinkJson.ParseCancelDocumentStatus(cancelHttp);
                YazarkasaStartupLog.Write("RecoveryCancel http=" + (cancelHttp == null ? "0" : cancelHttp.HttpStatus.ToString(System.Globalization.CultureInfo.InvariantCulture)) +
                    " status=" + (cancelHttp != null ? (cancelHttp.HuginStatus ?? "") : "") +
                    " documentStatus=" + docStatus);

                // All five checks must pass: a reply, no timeout, no connection failure, a Hugin
                // success status, and a document status of CANCELLED (case-insensitive).
                if (cancelHttp == null || cancelHttp.TimedOut || cancelHttp.ConnectionFailed
                    || !cancelHttp.IsHuginSuccess || !string.Equals(docStatus, "CANCELLED", StringComparison.OrdinalIgnoreCase))
                {
                    result.Message = FirstError(cancelHttp) ?? "Hugin fiş iptal edilemedi. Kayıt silinmedi.";
                    return result;
                }

                HuginHttpResult statusHttp;
                try
                {
                    // A successful cancel reply alone is not trusted; the device status is read
                    // again before any local cleanup.
                    statusHttp = RunSync(ct => client.GetStatusAsync(ct));
                }
                catch (Exception ex)
                {
                    result.Message = "İptal yanıtı alındı ancak durum doğrulanamadı. Kayıt silinmedi." + Environment.NewLine + ex.Message;
                    return result;
                }

                // A blank state with an open document is treated as "DOC", so that case can never
                // count as idle.
                HuginDeviceStatus after = HuginPcLinkJson.ParseStatus(statusHttp);
                string state = after.State;
                if (string.IsNullOrWhiteSpace(state) && after.HasOpenDocument)
                {
                    state = "DOC";
                }

                // Idle requires both state IDLE (case-insensitive) and no open document.
                bool idle = string.Equals(state, "IDLE", StringComparison.OrdinalIgnoreCase) && !after.HasOpenDocument;
                YazarkasaStartupLog.Write("RecoveryStatusAfterCancel state=" + state + " activeDocument=" + after.ActiveDocumentId + " idle=" + (idle ? "true" : "false"));

                if (statusHttp == null || statusHttp.TimedOut || statusHttp.ConnectionFailed || !statusHttp.IsHttpSuccess || !idle)
                {
                    result.DeviceState = state;
                    result.Message = "İptal sonrası cihaz IDLE doğrulanamadı. Kayıt silinmedi.";
                    // The observed state is recorded for the connection only when the status reply
                    // was an HTTP success.
                    if (statusHttp != null && statusHttp.IsHttpSuccess)
                    {
                        HuginPcLinkConnection.NoteObservedStatus(state, after.ActiveDocumentId);
                    }

                    return result;
                }

                // Deletion runs only when the caller passed a pending record, and only after IDLE
                // is confirmed.
                if (pending != null)
                {
                    HuginPcLinkPending.Delete();
                }

                HuginPcLinkConnection.NoteObservedStatus("IDLE", null);
                result.Success = true;
                result.Idle = true;
                result.DeviceState = "IDLE";
                result.Message = "Açık fiş iptal edildi. Cihaz IDLE.";
                return result;
            }
        }

        /// <summary>
        /// Builds a multi-line message that names the first transaction id when one is stored and
        /// states that neither a card void nor a document cancel was sent.
        /// </summary>
        private static string CardBlockedMessage(HuginPcLinkPending.Record pending)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("Bu fişte gerçekleşmiş kart tahsilatı var.");
            string txId = pending.FirstTransactionId;
            if (!string.IsNullOrWhiteSpace(txId))
            {
                sb.AppendLine();
                sb.Append("transactionId: ").Append(txId);
            }
            else
            {
                sb.AppendLine();
                sb.Append("transactionId kayıtlı değil.");
            }

            sb.AppendLine();
            sb.Append("Çalışan Hugin istemcisinde kart iptali (POST /v1/pos/transactions/{transactionId}/void) tanımlı değil. Boş void adresi kullanılmadı.");
            sb.AppendLine();
            sb.Append("Belge iptali gönderilmedi. Yerel kayıt silinmedi.");
            return sb.ToString();
        }

        /// <summary>
        /// Returns null without a reply; otherwise it combines the JSON error with the transport
        /// error through FormatHuginError.
        /// </summary>
        private static string FirstError(HuginHttpResult http)
        {
            if (http == null)
            {
                return null;
            }

            return HuginPcLinkJson.FormatHuginError(http.Json, http.Error);
        }

        /// <summary>
        /// Runs the call on the thread pool and blocks; the token is never cancelled, and
        /// exceptions are rethrown unwrapped.
        /// </summary>
        private static T RunSync<T>(Func<CancellationToken, Task<T>> work)
        {
            using (CancellationTokenSource cts = new CancellationTokenSource())
            {
                return Task.Run(() => work(cts.Token)).GetAwaiter().GetResult();
            }
        }
    }
}
