/*
 * Reads the document currently open on the fiscal device through its PC-link HTTP API and checks
 * it against the locally saved pending sale. From that it decides whether a new sale may start,
 * whether the leftover document must be cancelled, or whether it can be closed as cash on the same
 * document. Probe reads /v1/status and hands the device status and the HuginPcLinkPending record
 * to Classify, which turns them into ProbeResult flags. CancelUnpaidOpenDocument and
 * ResolveAfterConfirm act on those flags through CancelUnpaid or CompleteOpenAsCash. Each write is
 * followed by VerifyIdle, a second status read, before the pending record is closed and the
 * connection is told the device is IDLE. Each public call builds and disposes its own client from
 * saved settings and logs every request and response to a file.
 */
using System;
using System.Globalization;
using System.Text;
using Newtonsoft.Json.Linq;

namespace BrilaTro.Services
{
    /// <summary>
    /// Cihazdaki şu anki Hugin belgesini (status.activeDocument) okuyup POS kaydıyla karşılaştırır.
    ///
    /// Cihazda açık kalmış eski belge varsa yeni satış gönderilmeden önce
    /// iptal veya same-doc nakit tamamlama gerekir.
    /// </summary>
    internal static class HuginPcLinkOpenDocument
    {
        /// <summary>
        /// Flags and ids gathered from one status read. CanCancelSafely and CanCompleteAsCash start
        /// false and are set true only by Classify, for an open document with no card capture and
        /// no uncertain payment. A caller that sees only TransportOk true therefore has no
        /// permission to act on the document.
        /// </summary>
        public sealed class ProbeResult
        {
            /// <summary>HTTP ile cihaza ulaşıldı mı (document status olmadan da true olabilir).</summary>
            public bool TransportOk;
            /// <summary>
            /// Copied straight from the parsed device status, not from the pending record.
            /// </summary>
            public bool HasOpenDocument;
            /// <summary>Bilinen belgede EFT (kart) komutu denendi / kart tahsilatı şüphesi.</summary>
            public bool HasCapturedCard;
            /// <summary>
            /// Set when the pending payment status is "uncertain" or "card_uncertain" with no card
            /// evidence, when the device document id is unreadable, or when a resumed document
            /// turns out cancelled on the device.
            /// </summary>
            public bool PaymentUncertain;
            /// <summary>Genel iptal şu an güvenli mi (POS tahsilatı denenmediyse).</summary>
            public bool CanCancelSafely;
            /// <summary>Aynı belge parmak izi eşleşirse POS CASH ile kapatılabilir.</summary>
            public bool CanCompleteAsCash;
            /// <summary>
            /// True only when the device document matches a pending record flagged IsNeedsResume.
            /// In that case Classify leaves both Can flags false.
            /// </summary>
            public bool NeedsResume;
            /// <summary>
            /// Set only in Probe's no-open-document branch: either the device's last document is
            /// fiscally completed, or the local sale was already saved.
            /// </summary>
            public bool ResumeResolvedComplete;
            /// <summary>
            /// Set when neither the device nor the local record proves how the resumed sale ended.
            /// </summary>
            public bool ResumeUncertain;
            public string SaleId;
            public string DocumentId;
            public string DeviceState;
            /// <summary>
            /// Taken from the pending record. Classify empties it when the device document is not
            /// the known one, so no fingerprint comparison can match an unknown document.
            /// </summary>
            public string SaleFingerprint;
            public string PaymentStatus;
            public string ReceiptNo;
            public string ErrorMessage;
            /// <summary>
            /// User-facing text. When it is non-empty the callers send neither a new sale nor a
            /// cancel.
            /// </summary>
            public string BlockedReason;
        }

        /// <summary>
        /// Outcome of a close attempt. Success with AllowNewSale true means the device is clear and
        /// nothing was fiscalized. Success with AlreadyFiscalized true means the open document was
        /// closed as the current sale, which must not be sent again.
        /// </summary>
        public sealed class CloseResult
        {
            public bool Success;
            public bool AlreadyFiscalized;
            public bool AllowNewSale;
            public bool NoOpenDocument;
            /// <summary>
            /// HttpStatus, TimedOut and ConnectionFailed are filled from the cancel response in
            /// CancelUnpaid. ConnectionFailed is also set when the status probe fails.
            /// </summary>
            public int HttpStatus;
            public bool TimedOut;
            public bool ConnectionFailed;
            public string SaleId;
            public string DocumentId;
            public string ReceiptNo;
            public string ErrorMessage;
        }

        /// <summary>
        /// Reads device status once and fills a ProbeResult; it sends no write. A client-creation
        /// failure or an exception from the status call comes back as ErrorMessage with TransportOk
        /// false rather than being thrown.
        /// </summary>
        public static ProbeResult Probe()
        {
            HuginPcLinkClient client;
            var result = new ProbeResult();
            string reason;
            if (!TryCreateClient(out client, out reason))
            {
                result.ErrorMessage = reason;
                return result;
            }

            // The using block disposes the client on every return path, including the early ones.
            using (client)
            {
                HuginHttpResult http;
                try { http = RunSync(work: ct => client.GetStatusAsync(ct)); }
                catch (Exception ex) { result.ErrorMessage = ex.Message; return result; }

                Log("GET", "/v1/status", http, null, null);
                // Sets TransportOk only on HTTP success. On failure the method returns here with
                // every other flag left at its default.
                if (!IsTransportOk(http, result)) return result;

                var status = HuginPcLinkJson.ParseStatus(http);
                // Records the observed state and document id in the shared connection state before
                // any decision is made.
                HuginPcLinkConnection.NoteObservedStatus(status.State, status.ActiveDocumentId);
                result.DeviceState = status.State;
                    result.DocumentId = (status.ActiveDocumentId ?? "").Trim();
                    result.HasOpenDocument = status.HasOpenDocument;

                // With no open document, the only thing left to settle is a pending sale flagged
                // as needing resume. FindLastDocument looks its document id up in the same status
                // response.
                if (!status.HasOpenDocument)
                {
                    var pending = HuginPcLinkPending.Load();
                    if (pending != null && pending.IsNeedsResume)
                    {
                        result.SaleId = pending.SaleId;
                        result.SaleFingerprint = pending.SaleFingerprint;
                        result.DocumentId = pending.DocumentId;
                        var last = HuginPcLinkJson.FindLastDocument(http, pending.DocumentId);
                        // The device shows the document completed, so the device's receipt number
                        // is taken and the pending record is marked completed, which keeps the
                        // sale from being sent again.
                        if (last != null && HuginPcLinkJson.IsFiscalCompletedStatus(last.DocumentStatus))
                        {
                            result.ReceiptNo = last.ReceiptNo;
                            result.ResumeResolvedComplete = true;
                            HuginPcLinkPending.NoteCompleted(last.ReceiptNo);
                        }
                        else if (last != null && HuginPcLinkJson.IsFiscalCancelledStatus(last.DocumentStatus))
                        {
                            // The document was cancelled on the device, so whether payment was
                            // taken is unknown and a BlockedReason stops the caller.
                            result.PaymentUncertain = true;
                            result.BlockedReason = "Önceki Hugin belgesi iptal durumunda. Yeni satış gönderilmedi.";
                        }
                        else if (pending.LocalSaleSaved)
                        {
                            // Cihaz positive receipt/status veremediyse: yerel kayıt biliniyorsa yeniden gönderme.
                            result.ResumeResolvedComplete = true;
                        }
                        else
                        {
                            // Nothing proves the outcome, so the caller is blocked and asked not
                            // to resend the same sale.
                            result.ResumeUncertain = true;
                            result.BlockedReason = "Yazarkasa fişi yazdırdı ancak işlem sonucu uygulama tarafından henüz doğrulanamadı. Lütfen aynı satışı yeniden göndermeyin.";
                        }
                    }
                    // With no resume record, an empty device returns with no BlockedReason, which
                    // CancelUnpaidOpenDocument reads as clear to sell.
                    return result;
                }

                // Only an open document reaches Classify.
                Classify(status, result);
                return result;
            }
        }

        /// <summary>
        /// Passes allowNeedsResume as false, so a document waiting for resume is never cancelled
        /// through this overload.
        /// </summary>
        public static CloseResult CancelUnpaidOpenDocument(string expectedDocumentId)
        {
            return CancelUnpaidOpenDocument(expectedDocumentId, false);
        }

        /// <summary>
        /// allowNeedsResume: yeniden başlatma bekleyen belge, kart tahsilatı veya belirsiz ödeme
        /// yoksa iptal edilebilir.
        /// </summary>
        public static CloseResult CancelUnpaidOpenDocument(string expectedDocumentId, bool allowNeedsResume)
        {
            var result = new CloseResult();
            // A null or blank expected id skips the document-match check further down.
            var expected = (expectedDocumentId ?? "").Trim();

            ProbeResult probe;
            // Probe uses and disposes its own client. The cancel below creates a fresh one after
            // that.
            try { probe = Probe(); }
            catch (Exception ex)
            {
                result.ConnectionFailed = true;
                result.ErrorMessage = "Hugin durum sorgusu başarısız. İptal gönderilmedi.\r\n" + ex.Message;
                return result;
            }

            // TransportOk false covers invalid settings, an unreachable device and a non-success
            // HTTP status. All of these are reported as ConnectionFailed and nothing is sent.
            if (probe == null || !probe.TransportOk)
            {
                result.ConnectionFailed = true;
                result.ErrorMessage = probe != null && !string.IsNullOrWhiteSpace(probe.ErrorMessage)
                    ? probe.ErrorMessage
                    : "Hugin durum sorgusu başarısız. İptal gönderilmedi.";
                return result;
            }

            // No open document without a blocking reason is reported as success with AllowNewSale
            // so the caller proceeds; nothing is sent to the device.
            if (!probe.HasOpenDocument)
            {
                // A BlockedReason here comes from Probe's resume branch (a cancelled or unverified
                // previous receipt). The result returns with Success false.
                if (!string.IsNullOrWhiteSpace(probe.BlockedReason))
                {
                    result.ErrorMessage = probe.BlockedReason;
                    result.DocumentId = probe.DocumentId;
                    return result;
                }
                result.Success = true;
                result.NoOpenDocument = true;
                result.AllowNewSale = true;
                result.DocumentId = expected;
                return result;
            }

            // The ids are compared trimmed and case-insensitively, so an expected "abc" matches a
            // device "ABC ".
            if (expected.Length > 0)
            {
                var onDevice = (probe.DocumentId ?? "").Trim();
                if (!string.Equals(onDevice, expected, StringComparison.OrdinalIgnoreCase))
                {
                    result.ErrorMessage = "Hugin cihazındaki aktif belge bu satış ile eşleşmiyor. İptal gönderilmedi."
                        + Environment.NewLine + "Kayıt: " + expected
                        + Environment.NewLine + "Cihaz: " + probe.DocumentId;
                    result.DocumentId = probe.DocumentId;
                    return result;
                }
            }

            // Classify always sets CanCancelSafely false for a needs-resume document, so this
            // opt-in is the only way to cancel one. Card capture or uncertain payment still blocks
            // it.
            var allowResumeCancel = allowNeedsResume && probe.NeedsResume
                                    && !probe.HasCapturedCard && !probe.PaymentUncertain;

            // The cancel is blocked by card capture or uncertain payment. Otherwise it goes ahead
            // only if CanCancelSafely or allowResumeCancel is true.
            if (probe.HasCapturedCard || probe.PaymentUncertain || (!probe.CanCancelSafely && !allowResumeCancel))
            {
                result.ErrorMessage = string.IsNullOrWhiteSpace(probe.BlockedReason)
                    ? "Hugin cihazındaki aktif fiş iptal edilemedi."
                    : probe.BlockedReason;
                result.DocumentId = probe.DocumentId;
                return result;
            }

            HuginPcLinkClient cancelClient;
            string cancelError;
            if (!TryCreateClient(out cancelClient, out cancelError))
            {
                result.ErrorMessage = string.IsNullOrWhiteSpace(cancelError)
                    ? "Hugin cihazındaki aktif fiş iptal edilemedi."
                    : cancelError;
                result.DocumentId = probe.DocumentId;
                return result;
            }

            using (cancelClient)
            {
                return CancelUnpaid(cancelClient, probe, result);
            }
        }

        /// <summary>
        /// Kullanıcı onayından sonra cihazdaki açık belgeyi çözer.
        /// Aynı satışsa nakit same-doc, değilse güvenli iptal. Kapanış tamamlanmadan Success false döner (yeni ödeme yok).
        /// </summary>
        public static CloseResult ResolveAfterConfirm(string currentCompleteJson)
        {
            // Reads and classifies the status inline instead of calling Probe. The same client is
            // then reused for the follow-up write, and Probe's no-open-document resume branch is
            // not run here.
            HuginPcLinkClient client;
            var result = new CloseResult();
            string reason;
            if (!TryCreateClient(out client, out reason)) { result.ErrorMessage = reason; return result; }

            using (client)
            {
                HuginHttpResult http;
                try { http = RunSync(work: ct => client.GetStatusAsync(ct)); }
                catch (Exception ex) { result.ErrorMessage = ex.Message; return result; }

                Log("GET", "/v1/status", http, null, null);
                string transportError;
                if (!IsTransportOk(http, out transportError))
                {
                    result.ErrorMessage = transportError;
                    return result;
                }

                var parsed = HuginPcLinkJson.ParseStatus(http);
                HuginPcLinkConnection.NoteObservedStatus(parsed.State, parsed.ActiveDocumentId);
                // TransportOk is true because IsTransportOk has just passed.
                var probe = new ProbeResult
                {
                    TransportOk = true,
                    DocumentId = (parsed.ActiveDocumentId ?? "").Trim(),
                    HasOpenDocument = parsed.HasOpenDocument,
                    DeviceState = parsed.State
                };
                Classify(parsed, probe);

                result.DocumentId = probe.DocumentId;
                result.SaleId = probe.SaleId;

                // The device is clear, so the method reports success without sending anything or
                // touching the pending record.
                if (!parsed.HasOpenDocument)
                {
                    result.Success = true;
                    result.AllowNewSale = true;
                    return result;
                }

                // Classify never sets both PaymentUncertain and HasCapturedCard, so the order of
                // these two checks only chooses which message is shown.
                if (probe.PaymentUncertain)
                {
                    result.ErrorMessage = UncertainMessage(probe);
                    return result;
                }

                if (probe.HasCapturedCard)
                {
                    result.ErrorMessage = CapturedMessage(probe);
                    return result;
                }

                // Cash completion needs three things: the current sale JSON is cash only, its
                // fingerprint equals the one stored for the device's document (ordinal comparison,
                // and a blank fingerprint never matches), and Classify allowed it.
                var cash = HuginPcLinkPending.JsonIsCashOnly(currentCompleteJson);
                var fingerprint = HuginPcLinkPending.ComputeFingerprint(currentCompleteJson);
                var fingerprintMatches = !string.IsNullOrWhiteSpace(fingerprint)
                    && string.Equals(fingerprint, probe.SaleFingerprint, StringComparison.Ordinal);

                if (cash && fingerprintMatches && probe.CanCompleteAsCash)
                {
                    return CompleteOpenAsCash(client, probe, currentCompleteJson, result);
                }

                // Otherwise the method falls back to cancelling. For a needs-resume document
                // CanCancelSafely is false, so this path blocks.
                if (!probe.CanCancelSafely)
                {
                    result.ErrorMessage = string.IsNullOrWhiteSpace(probe.BlockedReason)
                        ? "Açık belge iptal edilemez. Yeni ödeme gönderilmedi."
                        : probe.BlockedReason;
                    return result;
                }

                return CancelUnpaid(client, probe, result);
            }
        }

        /// <summary>
        /// Sends the current sale JSON as the completion of the document already open, so that same
        /// document closes as cash. AllowNewSale stays false on success because the sale is then
        /// fiscalized and must not be sent again.
        /// </summary>
        private static CloseResult CompleteOpenAsCash(
            HuginPcLinkClient client,
            ProbeResult probe,
            string cashJson,
            CloseResult result)
        {
            var documentId = probe.DocumentId;
            // A second guard, even though JsonIsCashOnly was checked earlier, so that a card
            // command is never resent on the old document.
            if (HuginPcLinkPending.JsonHasEft(cashJson))
            {
                result.ErrorMessage = "Nakit geçişinde kart ödemesi gönderilmez.";
                return result;
            }

            // The request body is logged before the call, so it is kept even when the call throws.
            LogRequest("cash-same-doc", documentId, cashJson);

            HuginHttpResult complete;
            // An exception records the outcome as uncertain, because the device may still have
            // completed the document.
            try { complete = RunSync(work: ct => client.CompleteDocumentAsync(documentId, cashJson, ct)); }
            catch (Exception ex) { HuginPcLinkPending.NoteOutcome("uncertain", null); result.ErrorMessage = ex.Message; return result; }

            // The receipt number is read from data.receiptNo, falling back to a top-level
            // receiptNo.
            var receipt = HuginPcLinkJson.GetString(complete?.Json, "data", "receiptNo")
                        ?? HuginPcLinkJson.GetString(complete?.Json, "receiptNo");
            Log("PUT", "/v1/documents/" + documentId, complete, documentId, receipt);

            // A timeout or connection failure leaves the result unknown, so it is recorded as
            // uncertain and not retried.
            if (complete != null && (complete.TimedOut || complete.ConnectionFailed))
            {
                HuginPcLinkPending.NoteOutcome("uncertain", null);
                result.ErrorMessage = "Nakit sonlandırma sonucu belirsiz. Aynı satış tekrar gönderilmedi.";
                return result;
            }

            // HTTP 206 counts as not completed. Any receipt number is kept with the uncertain
            // outcome.
            if (complete != null && complete.IsHttp206)
            {
                HuginPcLinkPending.NoteOutcome("uncertain", receipt);
                result.ErrorMessage = "Hugin belgesi tamamlanmadı (HTTP 206). Yeni satış gönderilmedi.";
                return result;
            }

            // Success needs both a Hugin success status and a non-empty receipt number. A success
            // reply without a receipt is treated as failure.
            bool reallyCompleted = complete != null
                                   && complete.IsHuginSuccess
                                   && !string.IsNullOrWhiteSpace(receipt);
            if (!reallyCompleted)
            {
                result.ErrorMessage = HuginPcLinkJson.FormatHuginError(complete == null ? null : complete.Json,
                                          (complete == null || string.IsNullOrWhiteSpace(complete.Error))
                                              ? "Aynı belgede nakit sonlandırma başarısız. Yeni satış gönderilmedi."
                                              : complete.Error);
                return result;
            }

            // Re-reads the status. If a document is still open, the pending record stays open and
            // Success stays false.
            if (!VerifyIdle(client, documentId, receipt, result,
                    "Nakit belge sonlandırıldı ancak cihaz hâlâ satışta. Yeni satış gönderilmedi."))
                return result;

            // The pending record is closed and the connection marked IDLE only after the device
            // has been seen idle.
            HuginPcLinkPending.NoteOutcome("completed", receipt);
            HuginPcLinkPending.MarkClosed("completed");
            HuginPcLinkConnection.NoteObservedStatus("IDLE", null);
            result.Success = true;
            result.AlreadyFiscalized = true;
            result.AllowNewSale = false;
            result.DocumentId = documentId;
            result.ReceiptNo = receipt;
            result.SaleId = probe.SaleId;
            return result;
        }

        /// <summary>
        /// Posts a cancel for probe.DocumentId; the callers have already ruled out card capture and
        /// uncertain payment. It succeeds only if the device reports CANCELLED and a follow-up
        /// status read shows no open document.
        /// </summary>
        private static CloseResult CancelUnpaid(HuginPcLinkClient client, ProbeResult probe, CloseResult result)
        {
            var documentId = probe.DocumentId;
            HuginHttpResult cancel;
            // An exception is reported as ConnectionFailed, with the cancel result described as
            // possibly uncertain.
            try { cancel = RunSync(work: ct => client.CancelDocumentAsync(documentId, ct)); }
            catch (Exception ex)
            {
                result.ConnectionFailed = true;
                result.ErrorMessage = "Hugin cihazındaki aktif fiş iptal edilemedi."
                    + Environment.NewLine + "İptal başarısız veya sonucu belirsiz."
                    + Environment.NewLine + ex.Message
                    + Environment.NewLine + "documentId: " + documentId;
                return result;
            }

            Log("POST", "/v1/documents/" + documentId + "/cancel", cancel, documentId, null);

            // The transport details are copied whatever the outcome, so callers can tell a timeout
            // from a refusal.
            if (cancel != null)
            {
                result.HttpStatus = cancel.HttpStatus;
                result.TimedOut = cancel.TimedOut;
                result.ConnectionFailed = cancel.ConnectionFailed;
            }

            var cancelStatus = HuginPcLinkJson.ParseCancelDocumentStatus(cancel);
            // For example, an HTTP success whose parsed document status is anything other than
            // CANCELLED counts as a failure.
            bool cancelOk = cancel != null
                && cancel.IsHuginSuccess
                && string.Equals(cancelStatus, "CANCELLED", StringComparison.OrdinalIgnoreCase);

            if (!cancelOk)
            {
                result.ErrorMessage = DescribeCancelFailure(cancel, documentId);
                return result;
            }

            if (!VerifyIdle(client, documentId, null, result,
                    "İptal yanıtı alındı ancak cihazda açık belge duruyor. Yeni satış gönderilmedi."))
                return result;

            // The outcome is recorded and the record closed only after VerifyIdle has confirmed
            // the device is idle. AllowNewSale is true because nothing was fiscalized.
            HuginPcLinkPending.NoteOutcome("cancelled", null);
            HuginPcLinkPending.MarkClosed("cancelled");
            HuginPcLinkConnection.NoteObservedStatus("IDLE", null);
            result.Success = true;
            result.AlreadyFiscalized = false;
            result.AllowNewSale = true;
            result.DocumentId = documentId;
            result.SaleId = probe.SaleId;
            return result;
        }

        /// <summary>
        /// Returns true only if a fresh status read succeeds and shows no open document. On false
        /// it sets result.ErrorMessage and leaves Success untouched. It also updates the
        /// connection's observed status.
        /// </summary>
        private static bool VerifyIdle(HuginPcLinkClient client, string documentId, string receiptNo,
            CloseResult result, string stillOpenMessage)
        {
            HuginHttpResult statusAfter;
            try { statusAfter = RunSync(work: ct => client.GetStatusAsync(ct)); }
            catch (Exception ex)
            {
                result.ErrorMessage = "Cihaz durumu doğrulanamadı. Yeni satış gönderilmedi."
                    + Environment.NewLine + ex.Message;
                return false;
            }

            Log("GET", "/v1/status", statusAfter, documentId, receiptNo);

            // A status that cannot be read is a failure, never assumed to be idle.
            if (statusAfter == null || statusAfter.TimedOut || statusAfter.ConnectionFailed || !statusAfter.IsHttpSuccess)
            {
                result.ErrorMessage = "Cihaz durumu okunamadı. Yeni satış gönderilmedi.";
                return false;
            }

            var parsed = HuginPcLinkJson.ParseStatus(statusAfter);
            HuginPcLinkConnection.NoteObservedStatus(parsed.State, parsed.ActiveDocumentId);
            if (parsed.HasOpenDocument)
            {
                // The device's active id is shown if present; otherwise the id just acted on.
                result.ErrorMessage = stillOpenMessage
                    + Environment.NewLine + "documentId: " + (parsed.ActiveDocumentId ?? documentId);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Merges the pending record with the device status. The pending fields are copied even
        /// when the documents differ; the fingerprint is cleared later for an unknown document.
        /// </summary>
        private static void Classify(HuginDeviceStatus parsed, ProbeResult result)
        {
            var pending = HuginPcLinkPending.Load();
            if (pending != null)
            {
                result.SaleId = pending.SaleId;
                result.SaleFingerprint = pending.SaleFingerprint;
                result.PaymentStatus = pending.PaymentStatus;
                result.ReceiptNo = pending.ReceiptNo;
            }

            // With no open document, only the pending fields are copied and every flag stays
            // false.
            if (parsed == null || !parsed.HasOpenDocument) return;

            var deviceDoc = (parsed.ActiveDocumentId ?? "").Trim();
            result.DocumentId = deviceDoc;

            // A blank id, or one containing a slash or backslash, is rejected and marked
            // PaymentUncertain, so every caller blocks both cancel and cash completion.
            if (deviceDoc.Length == 0 || deviceDoc.IndexOf('/') >= 0 || deviceDoc.IndexOf('\\') >= 0)
            {
                result.BlockedReason = "Açık fiş kimliği okunamadı. Yeni satış başlatılmadı.";
                result.PaymentUncertain = true;
                return;
            }

            // A known pending document matches the device's id trimmed and case-insensitively.
            var knownPending = pending != null
                               && !string.IsNullOrWhiteSpace(pending.DocumentId)
                               && string.Equals(pending.DocumentId.Trim(), deviceDoc, StringComparison.OrdinalIgnoreCase);

            // Bilinen belge yeniden başlatma bekliyorsa iptal veya nakit kapatma önerilmez.
            if (knownPending && pending.IsNeedsResume)
            {
                result.NeedsResume = true;
                // Card evidence may come from either the device's EFT flag or the pending record.
                result.HasCapturedCard = parsed.ActiveDocumentHasEft || pending.HasCapturedCard;
                result.PaymentUncertain = !result.HasCapturedCard
                                          && (string.Equals(pending.PaymentStatus, "uncertain", StringComparison.OrdinalIgnoreCase)
                                              || string.Equals(pending.PaymentStatus, "card_uncertain", StringComparison.OrdinalIgnoreCase));
                result.CanCancelSafely = false;
                result.CanCompleteAsCash = false;
                return;
            }

            // For an unknown document, the pending record's card flag and payment status are
            // ignored and only the device's EFT flag counts. For example, an unknown document with
            // a pending status of "uncertain" gets PaymentUncertain false and CanCancelSafely
            // true.
            bool deviceHasCard = parsed.ActiveDocumentHasEft;
            bool pendingHasCard = knownPending && pending.HasCapturedCard;
            result.HasCapturedCard = deviceHasCard || pendingHasCard;
            result.PaymentUncertain = (string.Equals(knownPending ? pending.PaymentStatus : "", "uncertain", StringComparison.OrdinalIgnoreCase)
                                        || string.Equals(knownPending ? pending.PaymentStatus : "", "card_uncertain", StringComparison.OrdinalIgnoreCase))
                                       && !deviceHasCard && !pendingHasCard;

            if (result.HasCapturedCard)
            {
                result.BlockedReason = CapturedMessage(result);
                return;
            }

            if (result.PaymentUncertain)
            {
                result.BlockedReason = UncertainMessage(result);
                return;
            }

            // Reached only when there is no card capture and no uncertain payment.
            result.CanCancelSafely = true;
            // Nakit kapatma yalnızca bilinen belgede, kayıtlı parmak izi ve ürün satırları varsa.
            result.CanCompleteAsCash = knownPending
                                       && !string.IsNullOrWhiteSpace(pending.SaleFingerprint)
                                       && HasItems(pending.CompleteJson);
            // For an unknown document the fingerprint is emptied, so the fingerprint comparison in
            // ResolveAfterConfirm cannot pass.
            if (!knownPending)
            {
                result.SaleFingerprint = "";
                result.CanCompleteAsCash = false;
            }
        }

        /// <summary>
        /// Returns true only for a JSON object with a non-empty "items" array. Null, empty or
        /// invalid JSON makes JObject.Parse throw, and the catch turns that into false.
        /// </summary>
        private static bool HasItems(string json)
        {
            try
            {
                var root = JObject.Parse(json ?? "");
                var items = root["items"] as JArray;
                return items != null && items.Count > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Starts with a fixed sentence and adds each id line only when it has a value.
        /// </summary>
        private static string CapturedMessage(ProbeResult probe)
        {
            var sb = new StringBuilder();
            sb.Append("Önceki belgede kart tahsilatı var. Eski kart komutu tekrar gönderilmedi. Nakit ödeme gönderilmedi.");
            if (probe != null && !string.IsNullOrWhiteSpace(probe.DocumentId))
            {
                sb.AppendLine();
                sb.Append("documentId: ").Append(probe.DocumentId);
            }
            if (probe != null && !string.IsNullOrWhiteSpace(probe.SaleId))
            {
                sb.AppendLine();
                sb.Append("saleId: ").Append(probe.SaleId);
            }
            if (probe != null && !string.IsNullOrWhiteSpace(probe.ReceiptNo))
            {
                sb.AppendLine();
                sb.Append("receiptNo: ").Append(probe.ReceiptNo);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Checks transport failures first, then known HTTP statuses. A 404 is not taken to mean
        /// the device is already clear.
        /// </summary>
        private static string DescribeCancelFailure(HuginHttpResult cancel, string documentId)
        {
            var sb = new StringBuilder();
            sb.Append("Hugin cihazındaki aktif fiş iptal edilemedi.");
            if (cancel == null || cancel.TimedOut || cancel.ConnectionFailed)
            {
                sb.AppendLine();
                sb.Append("İptal başarısız veya sonucu belirsiz.");
                if (cancel != null && !string.IsNullOrWhiteSpace(cancel.Error))
                {
                    sb.AppendLine();
                    sb.Append(cancel.Error);
                }
            }
            else if (cancel.HttpStatus == 404)
            {
                sb.AppendLine();
                sb.Append("Belge bulunamadı (HTTP 404). Cihazın temizlendiği varsayılmadı.");
            }
            else if (cancel.HttpStatus == 409)
            {
                sb.AppendLine();
                sb.Append("Belge durumu çakışıyor (HTTP 409).");
            }
            else if (cancel.HttpStatus == 503)
            {
                sb.AppendLine();
                sb.Append("Hugin cihazı veya servisi kullanılamıyor (HTTP 503).");
            }

            var huginMessage = HuginPcLinkJson.FormatHuginError(cancel == null ? null : cancel.Json, null);
            // The device's error text is added only if it is not already in the message
            // (case-insensitive match), so it never appears twice.
            if (!string.IsNullOrWhiteSpace(huginMessage) && sb.ToString().IndexOf(huginMessage, StringComparison.OrdinalIgnoreCase) < 0)
            {
                sb.AppendLine();
                sb.Append(huginMessage);
            }

            if (!string.IsNullOrWhiteSpace(documentId))
            {
                sb.AppendLine();
                sb.Append("documentId: ").Append(documentId);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Same layout as CapturedMessage but without the receipt number.
        /// </summary>
        private static string UncertainMessage(ProbeResult probe)
        {
            var sb = new StringBuilder();
            sb.Append("Önceki kart/ödeme sonucu belirsiz. Yeni tahsilat ve yeni satış gönderilmedi.");
            if (probe != null && !string.IsNullOrWhiteSpace(probe.DocumentId))
            {
                sb.AppendLine();
                sb.Append("documentId: ").Append(probe.DocumentId);
            }
            if (probe != null && !string.IsNullOrWhiteSpace(probe.SaleId))
            {
                sb.AppendLine();
                sb.Append("saleId: ").Append(probe.SaleId);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Validates the saved settings first and returns false on any non-empty error without
        /// building a client. A constructor exception becomes the error, with a fallback when its
        /// message is blank. The caller owns the client and must dispose it.
        /// </summary>
        private static bool TryCreateClient(out HuginPcLinkClient client, out string error)
        {
            client = null;
            var settings = HuginPcLinkSettings.Load();
            error = HuginPcLinkSettings.Validate(settings, true);
            if (!string.IsNullOrEmpty(error)) return false;

            try
            {
                client = new HuginPcLinkClient(settings);
                return true;
            }
            catch (Exception ex)
            {
                error = string.IsNullOrWhiteSpace(ex.Message) ? "Hugin cihaz adresi geçersiz." : ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Wraps the check below, copying its message into the ProbeResult or setting TransportOk
        /// true.
        /// </summary>
        private static bool IsTransportOk(HuginHttpResult http, ProbeResult result)
        {
            string message;
            if (!IsTransportOk(http, out message))
            {
                result.ErrorMessage = message;
                return false;
            }
            result.TransportOk = true;
            return true;
        }

        /// <summary>
        /// Fails in three tiers: no response, timeout or connection failure, and a non-success HTTP
        /// status. The last uses the device's error text, with a fallback only when
        /// FormatHuginError returns null.
        /// </summary>
        private static bool IsTransportOk(HuginHttpResult http, out string message)
        {
            message = null;
            if (http == null)
            {
                message = "Hugin cihaza ulaşılamadı.";
                return false;
            }
            if (http.TimedOut || http.ConnectionFailed)
            {
                message = string.IsNullOrWhiteSpace(http.Error)
                    ? "Hugin cihaza ulaşılamadı."
                    : http.Error;
                return false;
            }
            if (!http.IsHttpSuccess)
            {
                message = HuginPcLinkJson.FormatHuginError(http.Json, http.Error)
                          ?? "Hugin durum sorgusu başarısız.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the async call on the thread pool and blocks for its result. Task.Run keeps the
        /// continuation off any captured synchronization context. GetAwaiter().GetResult() rethrows
        /// the original exception, which the callers catch.
        /// </summary>
        private static T RunSync<T>(Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<T>> work)
        {
            using (var cts = new System.Threading.CancellationTokenSource())
            {
                return System.Threading.Tasks.Task.Run(() => work(cts.Token)).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Logs the full request JSON. Any logging exception is swallowed so that logging cannot
        /// interrupt the device flow.
        /// </summary>
        private static void LogRequest(string kind, string documentId, string requestJson)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                sb.Append(" [Hugin] txn=open-doc ").Append(kind ?? "");
                sb.Append(" PUT /v1/documents/").Append(documentId ?? "");
                sb.Append(" documentId=").Append(documentId ?? "");
                sb.AppendLine();
                sb.Append("request=").Append(requestJson ?? "");
                AppendLog(sb);
            }
            catch { }
        }

        /// <summary>
        /// Writes one line per call. The response body is added only when the reply is not a Hugin
        /// success.
        /// </summary>
        private static void Log(string method, string endpoint, HuginHttpResult http, string documentId, string receiptNo)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                sb.Append(" [Hugin] txn=open-doc");
                if (!string.IsNullOrWhiteSpace(method)) sb.Append(' ').Append(method);
                if (!string.IsNullOrWhiteSpace(endpoint)) sb.Append(' ').Append(endpoint);
                if (!string.IsNullOrWhiteSpace(documentId)) sb.Append(" documentId=").Append(documentId);
                if (!string.IsNullOrWhiteSpace(receiptNo)) sb.Append(" receipt=").Append(receiptNo);
                if (http != null)
                {
                    sb.Append(" http=").Append(http.HttpStatus.ToString(CultureInfo.InvariantCulture));
                    if (!string.IsNullOrWhiteSpace(http.HuginStatus))
                        sb.Append(" status=").Append(http.HuginStatus);
                    sb.Append(" ms=").Append(((int)http.Elapsed.TotalMilliseconds).ToString(CultureInfo.InvariantCulture));
                    if (!http.IsHuginSuccess && !string.IsNullOrEmpty(http.Body))
                    {
                        sb.AppendLine();
                        sb.Append("body=").Append(http.Body);
                    }
                }
                AppendLog(sb);
            }
            catch { }
        }

        /// <summary>
        /// Creates the log folder under LocalApplicationData if needed on each call and appends
        /// UTF-8 text without a BOM. Exceptions rise to the callers' catch blocks.
        /// </summary>
        private static void AppendLog(StringBuilder sb)
        {
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrilaTro", "logs");
            System.IO.Directory.CreateDirectory(dir);
            SafeFileLogger.AppendText(
                System.IO.Path.Combine(dir, "hugin-pclink.log"),
                sb.ToString() + Environment.NewLine,
                new UTF8Encoding(false));
        }
    }
}
