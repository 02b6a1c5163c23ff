/*
 * Connects the main form to one of four fiscal cash-register integrations: Beko X30, Hugin, PAVO
 * and ProPay. Each Connect*CoreAsync method first checks that its brand is active in settings and
 * updates the optional wait form. It then awaits the device call without blocking the UI thread
 * and resumes on the UI thread. Finally it updates the fiscal-online state and the header chrome.
 * The Hugin path also writes a startup trace, and when the device reports an open document it
 * defers a recovery prompt until the form is shown. That prompt compares a locally saved pending
 * record with the device's active document and then cancels, resumes or falls back to a
 * paper-resume flow; a completed resume writes the local sale only when the current cart total
 * matches the pending record.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using FastReport;
using FastReport.Export.Image;
using FastReport.Utils;
using BrilaTro.Forms;
using BrilaTro.Services;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrilaTro
{
    public partial class MainForm
    {
        /// <summary>
        /// Returns true only when the Beko service connects. Unlike the other brands, this method
        /// never calls SafeCloseConnectingWait, so closing the wait form stays with the caller.
        /// showSuccessMessage suppresses only the success box; the inactive and failure boxes are
        /// always shown.
        /// </summary>
        private async Task<bool> ConnectBekoCoreAsync(YazarkasaConnectingForm wait, bool showSuccessMessage)
        {
            if (!YazarkasaIniStore.IsBekoX30YazarkasaActive())
            {
                TortadorMessageBox.Show(this,
                    "Beko X30 aktif değil. Yazarkasa kullanılıyor, Marka=BekoX30 ve Model=BekoX30 kaydedin.",
                    "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            if (wait != null && !wait.IsDisposed)
                wait.SetStatus("Beko X30 yazarkasaya bağlanılıyor...");
            // Yielding on the UI thread lets the message loop process the status text before the
            // blocking Connect call starts.
            await Task.Yield();

            string message = null;
            bool ok = false;
            // Connect blocks, so it runs on the thread pool. ConfigureAwait(true) brings the
            // continuation back to the UI thread, which the header and message-box calls below
            // need. ok and message are captured locals written inside the task and read only after
            // the await completes.
            await Task.Run(delegate
            {
                ok = BekoX30FiscalService.Instance.Connect(out message);
            }).ConfigureAwait(true);

            if (ok)
            {
                YazarkasaIniStore.SetFiscalOnline(true);
                ApplyFiscalOnlineHeaderChrome();
                // The device-state UI hook is attached only on a successful connection; the
                // failure path leaves it alone.
                HookBekoDeviceStateUi();
                UpdateYazarkasaHeaderConnectedStatus("BEKOX30");
                if (showSuccessMessage)
                {
                    // A blank DeviceId is shown as a dash rather than an empty line.
                    TortadorMessageBox.Show(this,
                        "Yazarkasanıza bağlısınız, kullanabilirsiniz."
                        + Environment.NewLine + "Marka: Beko X30"
                        + Environment.NewLine + "Cihaz: " + (string.IsNullOrWhiteSpace(BekoX30FiscalService.Instance.DeviceId) ? "—" : BekoX30FiscalService.Instance.DeviceId),
                        "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                return true;
            }

            // On failure the online flag is cleared. When Connect returned no message text, a
            // fixed USB-cable hint is shown instead.
            YazarkasaIniStore.SetFiscalOnline(false);
            ApplyFiscalOnlineHeaderChrome();
            TortadorMessageBox.Show(this,
                string.IsNullOrWhiteSpace(message) ? "Beko X30 bağlantısı kurulamadı. USB kablosunu kontrol edin." : message,
                "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return false;
        }

        /// <summary>
        /// Returns true when the device connects and reports IDLE or DOC. After the active-brand
        /// check, every path writes a BEGIN/END-bracketed trace to the startup log and closes the
        /// wait form before any message box appears.
        /// </summary>
        private async Task<bool> ConnectHuginCoreAsync(YazarkasaConnectingForm wait, bool showSuccessMessage)
        {
            if (!YazarkasaIniStore.IsHuginYazarkasaActive())
            {
                SafeCloseConnectingWait(wait);
                TortadorMessageBox.Show(this,
                    "Hugin aktif değil. Yazarkasa kullanılıyor ve Marka=Hugin kaydedin.",
                    "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            // Settings and flags are snapshotted and logged before any device traffic. For the
            // serial number, only whether one is set is logged, never its value.
            var ini = HuginPcLinkSettings.Load();
            bool yz = YazarkasaIniStore.IsYazarkasaEnabled();
            string yzBrand = YazarkasaIniStore.GetActiveBrand() ?? "";
            bool onlineBefore = YazarkasaIniStore.IsFiscalOnline();
            YazarkasaStartupLog.Write("HUGIN STARTUP BEGIN");
            YazarkasaStartupLog.Write("Enabled=" + (yz ? "true" : "false"));
            YazarkasaStartupLog.Write("ActiveBrand=" + yzBrand);
            YazarkasaStartupLog.Write("OnlineModeBefore=" + (onlineBefore ? "1" : "0"));
            YazarkasaStartupLog.Write("ConnectHugin ini Ip=" + ini.DeviceIp + " Port=" + ini.Port.ToString(CultureInfo.InvariantCulture) + " Serial=" + (string.IsNullOrWhiteSpace(ini.SerialNo) ? "yok" : "var"));

            // A non-empty return is an error message. It aborts before any connection attempt and
            // is logged as StatusRequestStarted=false.
            var settingsErr = HuginPcLinkSettings.Validate(ini, false);
            if (!string.IsNullOrEmpty(settingsErr))
            {
                SafeCloseConnectingWait(wait);
                YazarkasaStartupLog.Write("ConnectHugin ayar=" + settingsErr);
                YazarkasaStartupLog.Write("StatusRequestStarted=false");
                YazarkasaStartupLog.Write("HUGIN STARTUP END");
                TortadorMessageBox.Show(this, settingsErr, "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            if (wait != null && !wait.IsDisposed)
                wait.SetStatus("Hugin yazarkasaya bağlanılıyor...");

            YazarkasaStartupLog.Write("StatusRequestStarted=true");

            // The tuple carries the success flag and detail text out of the task. A null detail is
            // replaced with an empty string, so the later message building never sees null.
            Tuple<bool, string> r;
            try
            {
                r = await Task.Run(delegate
                {
                    string detail;
                    return Tuple.Create<bool, string>(HuginPcLinkConnection.TryConnect(out detail), detail ?? string.Empty);
                }).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                SafeCloseConnectingWait(wait);
                YazarkasaStartupLog.Write("ConnectHugin exception=" + ex.Message);
                YazarkasaStartupLog.Write("StatusHttp=0");
                YazarkasaStartupLog.Write("DeviceState=");
                YazarkasaStartupLog.Write("IsConnected=false");
                YazarkasaStartupLog.Write("PendingTransactionFound=false");
                YazarkasaStartupLog.Write("RecoveryPromptShown=false");
                YazarkasaIniStore.SetFiscalOnline(false);
                ApplyFiscalOnlineHeaderChrome();
                YazarkasaStartupLog.Write("OnlineModeAfter=0");
                YazarkasaStartupLog.Write("HUGIN STARTUP END");
                TortadorMessageBox.Show(this, "Hugin bağlantı hatası:" + Environment.NewLine + ex.Message, "Yazarkasa",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            // okConn requires both the flag returned by TryConnect and the static IsConnected
            // property; either one false means failure.
            SafeCloseConnectingWait(wait);
            bool okConn = r != null && r.Item1 && HuginPcLinkConnection.IsConnected;
            string st = HuginPcLinkConnection.DeviceState ?? "";
            // Only IDLE and DOC, compared case-insensitively, count as usable. A connected device
            // reporting any other state, including an empty one, takes the failure path below.
            bool idle = string.Equals(st, "IDLE", StringComparison.OrdinalIgnoreCase);
            bool doc = string.Equals(st, "DOC", StringComparison.OrdinalIgnoreCase);

            YazarkasaStartupLog.Write("StatusHttp=" + (okConn ? "200" : "fail"));
            YazarkasaStartupLog.Write("DeviceState=" + st);
            YazarkasaStartupLog.Write("ActiveDocument=" + HuginPcLinkConnection.ActiveDocumentId);
            YazarkasaStartupLog.Write("IsConnected=" + (HuginPcLinkConnection.IsConnected ? "true" : "false"));

            if (okConn && (idle || doc))
            {
                string saveErr;
                string brand;
                // On success the brand is persisted as HUGIN; the save-error and resulting-brand
                // out values are not used.
                YazarkasaIniStore.TrySaveActiveBrand("HUGIN", true, out saveErr, out brand);
                YazarkasaIniStore.SetFiscalOnline(true);
                ApplyFiscalOnlineHeaderChrome();
                UpdateYazarkasaHeaderConnectedStatus("HUGIN");
                // DOC means the device has an open document. Recovery is deferred through
                // ScheduleHuginDocRecovery rather than prompted here, and the success box below is
                // shown only for IDLE, so a DOC connect shows no success message ahead of the
                // recovery prompt.
                if (doc)
                {
                    bool pendingHere = HuginPcLinkConnection.HasPendingTransaction;
                    YazarkasaStartupLog.Write("PendingTransactionFound=" + (pendingHere ? "true" : "false"));
                    ScheduleHuginDocRecovery();
                }
                else
                {
                    YazarkasaStartupLog.Write("PendingTransactionFound=false");
                    YazarkasaStartupLog.Write("RecoveryPromptShown=false");
                }
                YazarkasaStartupLog.Write("OnlineModeAfter=" + (YazarkasaIniStore.IsFiscalOnline() ? "1" : "0"));
                YazarkasaStartupLog.Write("HUGIN STARTUP END");
                if (showSuccessMessage && idle)
                {
                    TortadorMessageBox.Show(
                        this,
                        "Yazarkasanıza bağlısınız, kullanabilirsiniz."
                        + Environment.NewLine + "Marka: Hugin"
                        + Environment.NewLine + r.Item2,
                        "Yazarkasa",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk);
                }
                return true;
            }

            // The device's detail text is preferred over the fixed fallback whenever it is
            // non-blank.
            string fail = r != null && !string.IsNullOrWhiteSpace(r.Item2) ? r.Item2 : "Hugin yazarkasaya bağlanılamadı.";
            YazarkasaStartupLog.Write("ConnectHugin fail " + fail);
            YazarkasaStartupLog.Write("PendingTransactionFound=false");
            YazarkasaStartupLog.Write("RecoveryPromptShown=false");
            YazarkasaIniStore.SetFiscalOnline(false);
            ApplyFiscalOnlineHeaderChrome();
            YazarkasaStartupLog.Write("OnlineModeAfter=0");
            YazarkasaStartupLog.Write("HUGIN STARTUP END");
            TortadorMessageBox.Show(
                this,
                fail,
                "Yazarkasa",
                MessageBoxButtons.OK,
                MessageBoxIcon.Exclamation);
            return false;
        }

        /// <summary>
        /// Returns the result of ApplyLiveConnectionState. Failure messages are shown only when
        /// showSuccessMessage is true, so a silent caller gets only the bool; the exception box is
        /// always shown.
        /// </summary>
        private async Task<bool> ConnectPavoCoreAsync(YazarkasaConnectingForm wait, bool showSuccessMessage)
        {
            if (!YazarkasaIniStore.IsPavoYazarkasaActive())
            {
                SafeCloseConnectingWait(wait);
                TortadorMessageBox.Show(this,
                    "PAVO aktif değil. Yazarkasa kullanılıyor ve Marka=PAVO kaydedin.",
                    "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            YazarkasaStartupLog.Write("PAVO STARTUP BEGIN");
            YazarkasaStartupLog.Write("OnlineModeBefore=" + (YazarkasaIniStore.IsFiscalOnline() ? "1" : "0"));

            if (wait != null && !wait.IsDisposed)
                wait.SetStatus("PAVO yazarkasaya bağlanılıyor...");

            Services.Pavo.PavoOperationResult r = null;
            try
            {
                r = await Task.Run(delegate
                {
                    return Services.Pavo.PavoPairingHelper.ExecuteCloudSampleCheckPairing();
                }).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                SafeCloseConnectingWait(wait);
                YazarkasaStartupLog.Write("ConnectPavo exception=" + ex.Message);
                // The exception path records a null result. The online flag is cleared only when
                // the saved settings are missing or unpaired, so a paired terminal keeps its
                // online flag through a thrown error.
                Services.Pavo.PavoPairingHelper.ApplyLiveConnectionState(null);
                var savedEx = Services.Pavo.PavoRestIniSettings.Load();
                if (savedEx == null || !savedEx.IsPaired)
                    YazarkasaIniStore.SetFiscalOnline(false);
                ApplyFiscalOnlineHeaderChrome();
                YazarkasaStartupLog.Write("PAVO STARTUP END");
                TortadorMessageBox.Show(this,
                    "PAVO bağlantı hatası:" + Environment.NewLine + ex.Message,
                    "Yazarkasa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
                return false;
            }

            SafeCloseConnectingWait(wait);

            // Both helpers receive the same check-pairing result; only the bool from
            // ApplyLiveConnectionState decides the return value.
            bool connected = Services.Pavo.PavoPairingHelper.ApplyLiveConnectionState(r);
            Services.Pavo.PavoPairingHelper.ApplyCheckPairingToFiscalOnline(r);

            // IsPaired is reloaded from settings after the two helpers ran, so the log shows the
            // stored state as it is at that point.
            YazarkasaStartupLog.Write("IsConnected=" + (connected ? "true" : "false")
                + " ErrorKind=" + (r != null ? (r.ErrorKind ?? "") : "")
                + " IsPaired=" + (Services.Pavo.PavoRestIniSettings.Load().IsPaired ? "1" : "0"));

            if (connected)
            {
                if (showSuccessMessage)
                {
                    TortadorMessageBox.Show(this,
                        "PAVO ile bağlantı sağlandı.",
                        "Yazarkasa",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk);
                }
            }
            else if (showSuccessMessage)
            {
                // The device's own message is the default. It is replaced with a ping-unreachable
                // note, which says pairing is kept, only when the error kind is not busy, the
                // result shows no unpairing evidence and settings still say paired. For example,
                // ErrorKind "busy" always shows the device message.
                bool unpairedEvidence = Services.Pavo.PavoPairingHelper.IsUnpairedEvidence(r);
                bool busy = r != null && string.Equals(r.ErrorKind, "busy", StringComparison.OrdinalIgnoreCase);
                string msg = r != null && !string.IsNullOrWhiteSpace(r.Message)
                    ? r.Message
                    : "PAVO ile bağlantı kurulamadı.";
                if (!busy && !unpairedEvidence && Services.Pavo.PavoRestIniSettings.Load().IsPaired)
                    msg = "PAVO cihazına bu anda ping ile ulaşılamadı. Eşleştirme korunuyor.";
                TortadorMessageBox.Show(this, msg, "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }

            // The header is refreshed on every non-exception path, after the pairing helpers have
            // run.
            ApplyFiscalOnlineHeaderChrome();
            YazarkasaStartupLog.Write("PAVO STARTUP END");
            return connected;
        }

        /// <summary>
        /// TestConnectionAsync is already asynchronous, so no Task.Run is used. Success means a
        /// non-null result with IsSuccess. Both the success and failure boxes are gated by
        /// showSuccessMessage.
        /// </summary>
        private async Task<bool> ConnectProPayCoreAsync(YazarkasaConnectingForm wait, bool showSuccessMessage)
        {
            if (!YazarkasaIniStore.IsProPayYazarkasaActive())
            {
                SafeCloseConnectingWait(wait);
                TortadorMessageBox.Show(this,
                    "ProPay aktif değil. Yazarkasa kullanılıyor ve Marka=ProPay kaydedin.",
                    "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            YazarkasaStartupLog.Write("PROPAY STARTUP BEGIN");

            if (wait != null && !wait.IsDisposed)
                wait.SetStatus("ProPay yazarkasaya bağlanılıyor...");

            Services.ProPay.ProPayWebSocketClient.PairResult r = null;
            try
            {
                r = await Services.ProPay.ProPayWebSocketClient.TestConnectionAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // The wait form is closed and the online flag cleared before the optional error
                // box, matching the non-exception failure path.
                SafeCloseConnectingWait(wait);
                YazarkasaStartupLog.Write("ConnectProPay exception=" + ex.Message);
                YazarkasaIniStore.SetFiscalOnline(false);
                ApplyFiscalOnlineHeaderChrome();
                YazarkasaStartupLog.Write("PROPAY STARTUP END");
                if (showSuccessMessage)
                {
                    TortadorMessageBox.Show(this,
                        "ProPay bağlantı hatası:" + Environment.NewLine + ex.Message,
                        "Yazarkasa",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation);
                }
                return false;
            }

            SafeCloseConnectingWait(wait);

            bool connected = r != null && r.IsSuccess;
            YazarkasaStartupLog.Write("ProPay IsConnected=" + (connected ? "true" : "false"));

            if (connected)
            {
                // Only this branch sets the flag; the header chrome is refreshed once after both
                // branches.
                YazarkasaIniStore.SetFiscalOnline(true);
                if (showSuccessMessage)
                {
                    TortadorMessageBox.Show(this,
                        "ProPay cihazına başarıyla bağlandı.",
                        "Yazarkasa",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk);
                }
            }
            else
            {
                YazarkasaIniStore.SetFiscalOnline(false);
                if (showSuccessMessage)
                {
                    string fail = r == null || string.IsNullOrWhiteSpace(r.ErrorMessage)
                        ? "ProPay cihazına bağlanılamadı."
                        : r.ErrorMessage;
                    TortadorMessageBox.Show(this,
                        "ProPay bağlantı hatası:" + Environment.NewLine + fail,
                        "Yazarkasa",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation);
                }
            }

            ApplyFiscalOnlineHeaderChrome();
            YazarkasaStartupLog.Write("PROPAY STARTUP END");
            return connected;
        }

        /// <summary>
        /// Makes the recovery prompt run only after the form is visible. BeginInvoke needs a window
        /// handle, so when the handle is missing or the form is hidden, the call waits for Shown.
        /// BeginInvoke queues ShowHuginDocRecovery, so even on a visible form it runs after the
        /// current UI work completes.
        /// </summary>
        private void ScheduleHuginDocRecovery()
        {
            if (IsDisposed)
            {
                return;
            }
            if (!IsHandleCreated || !Visible)
            {
                // The handler variable is declared as null first so the lambda can refer to
                // itself. It unsubscribes before doing anything, so it fires at most once.
                EventHandler onShown = null;
                onShown = delegate
                {
                    Shown -= onShown;
                    if (!IsDisposed)
                    {
                        BeginInvoke(new Action(ShowHuginDocRecovery));
                    }
                };
                Shown += onShown;
                return;
            }
            BeginInvoke(new Action(ShowHuginDocRecovery));
        }

        /// <summary>
        /// Decides what to do with an open device document. It compares the locally saved pending
        /// record's DocumentId with the device's active document id, case-insensitively. There are
        /// three branches: a record needing paper resume, any other local record (the
        /// cancel-or-resume choice is offered only when the ids match), and no local record (an
        /// orphan-cancel offer).
        /// </summary>
        private void ShowHuginDocRecovery()
        {
            if (IsDisposed)
            {
                return;
            }
            string acid = HuginPcLinkConnection.ActiveDocumentId ?? "";
            HuginPcLinkPending.Record saved = HuginPcLinkPending.Load();
            bool hasLocal = saved != null && !string.IsNullOrWhiteSpace(saved.DocumentId);
            YazarkasaStartupLog.Write("PendingTransactionFound=" + (hasLocal ? "true" : "false"));
            YazarkasaStartupLog.Write("RecoveryPromptShown=true");
            YazarkasaStartupLog.Write("ActiveDocument=" + acid);

            if (hasLocal)
            {
                // match is false whenever the device reports no id, even if a local record exists.
                // For example, saved "A1" against a device id of "" gives match false.
                bool match = acid.Length > 0
                    && string.Equals(saved.DocumentId, acid, StringComparison.OrdinalIgnoreCase);
                YazarkasaStartupLog.Write("PendingMatch=" + (match ? "true" : "false"));

                if (saved.IsNeedsResume)
                {
                    // With a device id present and not matching, the method stops without sending
                    // anything. An empty device id does not stop here and proceeds to the probe.
                    if (acid.Length > 0 && !match)
                    {
                        TortadorMessageBox.Show(
                            this,
                            "Yerel işlem kaydı cihazdaki açık fiş ile eşleşmiyor."
                            + Environment.NewLine + "Kayıt: " + saved.DocumentId
                            + Environment.NewLine + "Cihaz: " + acid
                            + Environment.NewLine + "İptal, PUT ve yeni satış gönderilmedi.",
                            "Hugin Yazarkasa",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Exclamation);
                        return;
                    }
                    // Probe exceptions are swallowed; pr stays null and the flow reaches the final
                    // warning at the end of this branch.
                    HuginPcLinkOpenDocument.ProbeResult pr = null;
                    try
                    {
                        pr = HuginPcLinkOpenDocument.Probe();
                    }
                    catch
                    {
                        // ignore
                    }
                    // The checks run in order: resolved-complete, then uncertain, then
                    // needs-resume. On resolved-complete, the local sale is written only if the
                    // record says it was not already saved.
                    if (pr != null && pr.ResumeResolvedComplete)
                    {
                        if (!saved.LocalSaleSaved)
                        {
                            TrySaveResumedHuginSale(saved);
                        }
                        return;
                    }
                    if (pr != null && pr.ResumeUncertain)
                    {
                        TortadorMessageBox.Show(
                            this,
                            "Yazarkasa fişi yazdırdı ancak işlem sonucu uygulama tarafından henüz doğrulanamadı. Lütfen aynı satışı yeniden göndermeyin.",
                            "Hugin Yazarkasa",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Exclamation);
                        return;
                    }
                    if (pr != null && pr.NeedsResume)
                    {
                        bool resumeDone;
                        // The local sale is written only when the paper-resume UI reports it
                        // handled the document and the resume is done.
                        if (TryHuginPaperResumeUi(pr.DocumentId, out resumeDone) && resumeDone)
                        {
                            TrySaveResumedHuginSale(saved);
                        }
                        return;
                    }
                    // Any remaining probe outcome, including a null probe, shows the same
                    // do-not-resend warning as the uncertain case.
                    TortadorMessageBox.Show(
                        this,
                        "Yazarkasa fişi yazdırdı ancak işlem sonucu uygulama tarafından henüz doğrulanamadı. Lütfen aynı satışı yeniden göndermeyin.",
                        "Hugin Yazarkasa",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation);
                    return;
                }

                // For a record not needing resume, any mismatch stops the flow without a cancel or
                // resume, including the case where the device reports no id.
                if (!match)
                {
                    TortadorMessageBox.Show(
                        this,
                        "Yerel işlem kaydı cihazdaki açık fiş ile eşleşmiyor."
                        + Environment.NewLine + "Kayıt: " + saved.DocumentId
                        + Environment.NewLine + "Cihaz: " + (acid.Length == 0 ? "(yok)" : acid)
                        + Environment.NewLine + "İptal ve devam gönderilmedi.",
                        "Yazarkasa",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation);
                    return;
                }

                // Yes cancels the open document against the device id; No resumes it from the
                // saved record.
                DialogResult choice = TortadorMessageBox.Show(
                    this,
                    "Hugin yazarkasada tamamlanmamış bir fiş bulundu."
                    + Environment.NewLine + Environment.NewLine
                    + "Evet = Fişi iptal et" + Environment.NewLine
                    + "Hayır = Fişe kaldığı yerden devam et",
                    "Yazarkasa",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                if (choice == DialogResult.Yes)
                {
                    FinishHuginCancel(acid, saved);
                    return;
                }

                FinishHuginResume(saved);
                return;
            }

            // With no local record and no device id there is nothing to address, so nothing is
            // sent.
            if (acid.Length == 0)
            {
                TortadorMessageBox.Show(
                    this,
                    "Hugin üzerinde açık bir mali belge bulundu ancak belge kimliği okunamadı. İşlem gönderilmedi.",
                    "Yazarkasa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
                return;
            }

            // For an orphan document, only cancellation is offered, because no sale data exists
            // locally. Declining is logged and leaves the document open on the device.
            DialogResult orphanChoice = TortadorMessageBox.Show(
                this,
                "Hugin üzerinde önceki oturumdan açık bir fiş bulundu."
                + Environment.NewLine + "Satış bilgileri bu bilgisayarda bulunamadığı için fişe devam edilemez."
                + Environment.NewLine + "Açık fişi iptal etmek ister misiniz?",
                "Yazarkasa",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (orphanChoice != DialogResult.Yes)
            {
                YazarkasaStartupLog.Write("RecoveryOrphan=keep");
                return;
            }

            FinishHuginCancel(acid, null);
        }

        /// <summary>
        /// pending is null for orphans. The EFT warning is decided before the cancel runs, only for
        /// orphans whose active document shows a card payment, and is appended to whatever message
        /// results. The online flag and header change only on success. A thrown exception shows a
        /// message and returns without touching the online state.
        /// </summary>
        private void FinishHuginCancel(string activeId, HuginPcLinkPending.Record pending)
        {
            bool eftWarn = pending == null && HuginPcLinkConnection.ActiveDocumentHasEft;
            HuginPcLinkRecovery.CancelResult cancel;
            try
            {
                cancel = RunHuginRecoveryWork("Hugin açık fiş iptal ediliyor...", delegate
                {
                    return HuginPcLinkRecovery.CancelOpenDocument(activeId, pending);
                });
            }
            catch (Exception ex)
            {
                TortadorMessageBox.Show(
                    this,
                    "Hugin fiş iptal edilemedi."
                    + Environment.NewLine + ex.Message,
                    "Yazarkasa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
                return;
            }

            if (cancel != null && cancel.Success)
            {
                YazarkasaIniStore.SetFiscalOnline(true);
                ApplyFiscalOnlineHeaderChrome();
                UpdateYazarkasaHeaderConnectedStatus("HUGIN");
            }

            // The cancel's own message is used when present; the icon also reflects success.
            string msg = cancel != null && !string.IsNullOrWhiteSpace(cancel.Message)
                ? cancel.Message
                : "Hugin fiş iptal edilemedi.";
            if (eftWarn)
            {
                msg += Environment.NewLine + "Açık belgede kart ödemesi görüldü ancak transactionId yok. Banka iptali gönderilmedi.";
            }

            TortadorMessageBox.Show(
                this,
                msg,
                "Yazarkasa",
                MessageBoxButtons.OK,
                cancel != null && cancel.Success ? MessageBoxIcon.Information : MessageBoxIcon.Exclamation);
        }

        /// <summary>
        /// A record flagged IsNeedsResume goes to the paper-resume UI instead of Resume. Otherwise
        /// Resume runs through RunHuginRecoveryWork. A thrown exception or an unsuccessful result
        /// shows an error and returns before any local save or online-state change.
        /// </summary>
        private void FinishHuginResume(HuginPcLinkPending.Record pending)
        {
            if (pending != null && pending.IsNeedsResume)
            {
                bool resumeDone;
                if (TryHuginPaperResumeUi(pending.DocumentId, out resumeDone) && resumeDone)
                {
                    TrySaveResumedHuginSale(pending);
                }
                return;
            }

            HuginPcLinkCashSale.Result resumeResult;
            try
            {
                resumeResult = RunHuginRecoveryWork("Hugin açık fişe devam ediliyor...", delegate
                {
                    return HuginPcLinkCashSale.Resume(pending);
                });
            }
            catch (Exception ex)
            {
                TortadorMessageBox.Show(
                    this,
                    "Hugin fişi tamamlanamadı. Kayıt silinmedi."
                    + Environment.NewLine + ex.Message,
                    "Yazarkasa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
                return;
            }

            if (resumeResult == null || !resumeResult.Success)
            {
                TortadorMessageBox.Show(
                    this,
                    resumeResult != null && !string.IsNullOrWhiteSpace(resumeResult.ErrorMessage)
                        ? resumeResult.ErrorMessage
                        : "Hugin fişi tamamlanamadı. Kayıt silinmedi.",
                    "Yazarkasa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
                return;
            }

            // The online state and header are set after a successful resume whether or not the
            // local sale was written. The message only notes the unsaved case.
            bool saved = TrySaveResumedHuginSale(pending);

            var msg = new System.Text.StringBuilder();
            msg.Append("Hugin fişi tamamlandı.");
            if (!string.IsNullOrWhiteSpace(resumeResult.ReceiptNo))
            {
                msg.AppendLine();
                msg.Append("Fiş no: ").Append(resumeResult.ReceiptNo);
            }
            if (!saved)
            {
                msg.AppendLine();
                msg.Append("Sepet bu oturumda eşleşmediği için yerel satış yazılmadı ve sepet temizlenmedi.");
            }

            YazarkasaIniStore.SetFiscalOnline(true);
            ApplyFiscalOnlineHeaderChrome();
            UpdateYazarkasaHeaderConnectedStatus("HUGIN");

            TortadorMessageBox.Show(
                this,
                msg.ToString(),
                "Yazarkasa",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Writes the local sale only when the cart has lines and its displayed grand total is
        /// within 0.01 of the pending total. For example, cart 125.50 against a pending "125.50"
        /// gives a difference of 0, so the sale is saved. Against a pending "125.49" the difference
        /// of 0.01 is not below 0.01, so it returns false.
        /// </summary>
        private bool TrySaveResumedHuginSale(HuginPcLinkPending.Record pending)
        {
            if (pending == null)
            {
                return false;
            }
            if (BuildCartLines().Count == 0)
            {
                return false;
            }
            decimal cartTotal = ParseLabelMoney(lblGrandValue != null ? lblGrandValue.Text : null);
            decimal pendTotal;
            // The pending total is parsed with the invariant culture and NumberStyles.Number,
            // where a comma is a thousands separator. For example, "125,50" parses as 12550 and
            // then fails the total comparison.
            if (!decimal.TryParse(
                pending.Total,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out pendTotal))
            {
                return false;
            }
            if (Math.Abs(cartTotal - pendTotal) >= 0.01m)
            {
                return false;
            }
            // EFT_POS maps to a card sale and PARTIAL splits cash and card from the record. Any
            // other sale type, including null, is saved as cash.
            if (string.Equals(pending.SaleType, "EFT_POS", StringComparison.OrdinalIgnoreCase))
            {
                SaveLocalSale("Card");
            }
            else if (string.Equals(pending.SaleType, "PARTIAL", StringComparison.OrdinalIgnoreCase))
            {
                decimal cash;
                decimal card;
                pending.SumCashAndCard(out cash, out card);
                SaveLocalSalePartial(cash, card, null, null, null);
            }
            else
            {
                SaveLocalSale("Cash");
            }
            // Success is judged by the cart being empty after the save, not by any result from the
            // save methods.
            return BuildCartLines().Count == 0;
        }
    }
}
