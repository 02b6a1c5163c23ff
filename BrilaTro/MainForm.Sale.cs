/*
 * Decides when the main form connects to the configured cash register, and routes every attempt
 * through ConnectActiveCashRegisterAsync. At load, InitializePrinterOnSaleLoad does one of three
 * things: it skips, it leaves three brand checks to the Schedule…AfterShown methods, or it queues
 * a connect with BeginInvoke. The header button uses the same entry point with messages turned on.
 * The entry point checks the ini gates, defers while a definitions modal session is open,
 * normalizes the active brand, shows a YazarkasaConnectingForm and dispatches to a per-brand core
 * method. The form-level flag _yazarkasaConnectInProgress blocks overlapping attempts, and
 * ConnectInposCoreAsync and ConnectPaygoCoreAsync run their blocking device calls on the thread
 * pool, polling every 200 ms against a 20 second limit and the wait form's cancel flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using BrilaTro.Forms;
using BrilaTro.Services;

namespace BrilaTro
{
    public partial class MainForm
    {
        /// <summary>
        /// Runs during sale load and only decides whether a startup connect is queued; it never
        /// waits for the device. When the register is disabled or FiscalOnline is false,
        /// CashRegisterConnectGate decides from the brand and the enabled flag whether to try
        /// anyway. If the gate refuses, the method logs a skip with zero milliseconds and returns.
        /// </summary>
        private void InitializePrinterOnSaleLoad()
        {
            // Measures only the gating work. The connect itself is queued, and the final gate mark
            // is written before that connect runs.
            Stopwatch swInit = Stopwatch.StartNew();
            bool cashRegEnabled = YazarkasaIniStore.IsYazarkasaEnabled();
            bool fiscalOnline = YazarkasaIniStore.IsFiscalOnline();
            YazarkasaStartupLog.WriteSettingContext(_appSettings, cashRegEnabled);
            PosStartupPerfLog.Mark("InitializePrinter gate CashRegisterEnabled=" + (cashRegEnabled ? "true" : "false") + " FiscalOnline=" + (fiscalOnline ? "true" : "false"));
            // These three active-brand checks come before the enabled/online gate, so those brands
            // skip the load-time connect even when the register is fully enabled and online.
            if (YazarkasaIniStore.IsBekoX30YazarkasaActive())
            {
                YazarkasaStartupLog.Write("InitializePrinter Beko: Load zamanı bağlantı ertelendi (Shown sonrası bağlanacak)");
                PosStartupPerfLog.Mark("InitializePrinter Beko deferred to Shown");
                return;
            }

            if (YazarkasaIniStore.IsProPayYazarkasaActive())
            {
                YazarkasaStartupLog.Write("InitializePrinter ProPay: Load zamanı bağlantı ertelendi (Shown sonrası bağlanacak)");
                PosStartupPerfLog.Mark("InitializePrinter ProPay deferred to Shown");
                return;
            }

            if (YazarkasaIniStore.IsInposYazarkasaActive())
            {
                YazarkasaStartupLog.Write("InitializePrinter INPOS: Load zamanı bağlantı ertelendi (Shown sonrası bağlanacak)");
                PosStartupPerfLog.Mark("InitializePrinter INPOS deferred to Shown");
                return;
            }

            // Reached when either flag is off. A true result from the gate lets the attempt
            // continue, and the log records which brand branch applied.
            if (!cashRegEnabled || !fiscalOnline)
            {
                string activeBrand = YazarkasaIniStore.GetActiveBrand();
                if (!CashRegisterConnectGate.AllowStartupConnectWhenSalesOffline(activeBrand, cashRegEnabled))
                {
                    YazarkasaStartupLog.Write(!fiscalOnline ? "InitializePrinter skipped (FiscalOnline=false)" : "InitializePrinter skipped");
                    YazarkasaStartupLog.Write("InitializePrinter completed ms=0");
                    PosStartupPerfLog.MarkMs("InitializePrinter skipped", 0);
                    PosStartupPerfLog.MarkMs("InitializePrinter gate", swInit.ElapsedMilliseconds);
                    return;
                }
                YazarkasaStartupLog.Write(YazarkasaIniStore.IsInposBrand(activeBrand)
                    ? "InitializePrinter INPOS: OnlineMode kapalı, bağlantı denenecek"
                    : "InitializePrinter Hugin: OnlineMode kapalı, durum doğrulanacak");
            }

            YazarkasaStartupLog.Write("InitializePrinter started Ã¢â€\u00A0’ ConnectActiveCashRegisterAsync");
            PosStartupPerfLog.Mark("InitializePrinter started");
            // BeginInvoke posts the connect to the message queue, so it starts only after the
            // current load handling returns. The arguments request no success message and no
            // disabled warning, but keep failure messages.
            BeginInvoke(new Action(() =>
            {
                Stopwatch sw = Stopwatch.StartNew();
                // The continuation runs on the thread pool (TaskScheduler.Default) and only writes
                // logs, so it touches no controls. A faulted task logs its base exception type and
                // message, and the completed mark is written in both cases.
                ConnectActiveCashRegisterAsync(false, false, true).ContinueWith(t =>
                {
                    long ms = sw.ElapsedMilliseconds;
                    if (t.IsFaulted && t.Exception != null)
                    {
                        YazarkasaStartupLog.Write("InitializePrinter error=" + t.Exception.GetBaseException().GetType().Name + " " + t.Exception.GetBaseException().Message);
                    }
                    YazarkasaStartupLog.Write("InitializePrinter completed ms=" + ms.ToString(CultureInfo.InvariantCulture));
                    PosStartupPerfLog.MarkMs("InitializePrinter completed", ms);
                }, TaskScheduler.Default);
            }));
            // Written right after queuing, so it reports gate time only; for example, it stays at
            // a few milliseconds even if the queued connect later takes seconds.
            PosStartupPerfLog.MarkMs("InitializePrinter gate", swInit.ElapsedMilliseconds);
        }

        /// <summary>
        /// The task is not awaited. Because both flags are true, the user sees the outcome through
        /// message boxes.
        /// </summary>
        private void ConnectYazarkasaFromHeader()
        {
            // Header buton aktif yazarkasa markası ile bağlanır (Hugin/INPOS/Paygo/Beko).
            ConnectActiveCashRegisterAsync(true, true, true);
        }

        /// <summary>
        /// Connects once per form lifetime after the form is shown, for the brand detected by
        /// IsBekoX30YazarkasaActive. Unlike the ProPay and INPOS variants, it also requires
        /// FiscalOnline before scheduling.
        /// </summary>
        private void ScheduleBekoStartupConnectAfterShown()
        {
            if (_bekoStartupConnectDone || IsDisposed || !IsHandleCreated)
            {
                return;
            }

            if (!YazarkasaIniStore.IsBekoX30YazarkasaActive())
            {
                return;
            }

            if (!YazarkasaIniStore.IsYazarkasaEnabled() || !YazarkasaIniStore.IsFiscalOnline())
            {
                return;
            }

            // Set before the connect is queued, so later calls return early even if the queued
            // connect is skipped or fails.
            _bekoStartupConnectDone = true;
            BeginInvoke(new Action(() =>
            {
                // The form can be disposed between queuing and execution of the posted action.
                if (IsDisposed)
                {
                    return;
                }

                ConnectActiveCashRegisterAsync(false, false, true);
            }));
        }

        /// <summary>
        /// Same one-shot pattern, keyed on _proPayStartupConnectDone. It checks only the enabled
        /// flag and leaves the FiscalOnline gate to ConnectActiveCashRegisterAsync.
        /// </summary>
        private void ScheduleProPayStartupConnectAfterShown()
        {
            if (_proPayStartupConnectDone || IsDisposed || !IsHandleCreated)
            {
                return;
            }

            if (!YazarkasaIniStore.IsProPayYazarkasaActive())
            {
                return;
            }

            if (!YazarkasaIniStore.IsYazarkasaEnabled())
            {
                return;
            }

            _proPayStartupConnectDone = true;
            BeginInvoke(new Action(() =>
            {
                if (IsDisposed)
                {
                    return;
                }

                ConnectActiveCashRegisterAsync(false, false, true);
            }));
        }

        /// <summary>
        /// Same one-shot pattern, but the queued work is ConnectInposStartupQuietAsync, which adds
        /// a delayed silent retry.
        /// </summary>
        private void ScheduleInposStartupConnectAfterShown()
        {
            if (_inposStartupConnectDone || IsDisposed || !IsHandleCreated)
            {
                return;
            }

            if (!YazarkasaIniStore.IsInposYazarkasaActive())
            {
                return;
            }

            if (!YazarkasaIniStore.IsYazarkasaEnabled())
            {
                return;
            }

            _inposStartupConnectDone = true;
            YazarkasaStartupLog.Write("InitializePrinter INPOS: Shown sonrası otomatik bağlantı");
            BeginInvoke(new Action(() =>
            {
                if (IsDisposed)
                {
                    return;
                }

                // The returned task is discarded, so nothing here waits for the connect to finish.
                _ = ConnectInposStartupQuietAsync();
            }));
        }

        /// <summary>
        /// Makes a startup connect with every message suppressed, plus at most one delayed retry. A
        /// true result (connected, or deferred behind a modal session) or a disposed form ends it
        /// immediately.
        /// </summary>
        private async Task ConnectInposStartupQuietAsync()
        {
            if (await ConnectActiveCashRegisterAsync(false, false, false).ConfigureAwait(true) || IsDisposed)
            {
                return;
            }

            // A false result does not always mean the device is offline, because a gate or an
            // in-progress attempt may have caused it. The service's own connection state is
            // therefore checked before waiting to retry.
            if (InPosFiscalService.HasInstance && InPosFiscalService.Instance.IsConnected)
            {
                return;
            }

            YazarkasaStartupLog.Write("InitializePrinter INPOS: 2.5sn sonra sessiz yeniden deneme");
            await Task.Delay(2500).ConfigureAwait(true);
            if (IsDisposed)
            {
                return;
            }

            // Settings may have changed during the 2500 ms wait, so the active brand and enabled
            // flag are read again.
            if (!YazarkasaIniStore.IsInposYazarkasaActive() || !YazarkasaIniStore.IsYazarkasaEnabled())
            {
                return;
            }

            if (InPosFiscalService.HasInstance && InPosFiscalService.Instance.IsConnected)
            {
                return;
            }

            // Another attempt, for example from the header button, may have started during the
            // delay; the retry then stands aside.
            if (_yazarkasaConnectInProgress)
            {
                return;
            }

            // The final retry is not awaited, and it is the last attempt this method makes.
            _ = ConnectActiveCashRegisterAsync(false, false, false);
        }

        /// <summary>
        /// Single entry point for every connect; the three flags control UI only. warnIfDisabled
        /// shows boxes for the offline and disabled gates, and showFailureMessage is honored by
        /// NotifyYazarkasaConnectFailure and ConnectInposCoreAsync. Returns true on a connect or
        /// when the attempt is deferred, and false for any skip or failure.
        /// </summary>
        private async Task<bool> ConnectActiveCashRegisterAsync(bool showSuccessMessage, bool warnIfDisabled, bool showFailureMessage = true)
        {
            if (IsDisposed)
            {
                return false;
            }

            // Checked before every gate, so a second caller returns false at once with no UI.
            if (_yazarkasaConnectInProgress)
            {
                YazarkasaStartupLog.Write("ConnectActive skipped (already in progress)");
                return false;
            }

            if (!YazarkasaIniStore.IsFiscalOnline())
            {
                string gateBrand = YazarkasaIniStore.GetActiveBrand();
                if (!CashRegisterConnectGate.AllowConnectWhenSalesOffline(gateBrand, YazarkasaIniStore.IsYazarkasaEnabled()))
                {
                    YazarkasaStartupLog.Write("ConnectActive skipped (FiscalOnline=false)");
                    if (warnIfDisabled)
                    {
                        TortadorMessageBox.Show(
                            this,
                            "Offline modda yazarkasaya bağlanılamaz. Önce Online'a geçin.",
                            "Yazarkasa",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Exclamation);
                    }

                    return false;
                }

                YazarkasaStartupLog.Write(YazarkasaIniStore.IsInposBrand(gateBrand)
                    ? "ConnectActive INPOS: OnlineMode kapalı, bağlantı denenecek"
                    : "ConnectActive Hugin: OnlineMode kapalı, durum doğrulanacak");
            }

            // When FiscalOnline is off and the gate refuses, only the offline warning is shown.
            // This check runs only if that gate passed or FiscalOnline is on.
            if (!YazarkasaIniStore.IsYazarkasaEnabled())
            {
                YazarkasaStartupLog.Write("ConnectActive skipped (Yazarkasa Kullanılıyor=false)");
                if (warnIfDisabled)
                {
                    TortadorMessageBox.Show(
                        this,
                        "Yazarkasa kullanımı kapalı. Ayarlardan yazarkasayı etkinleştirin.",
                        "Yazarkasa",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation);
                }
                return false;
            }

            // Returns true although nothing is connected yet, so ConnectInposStartupQuietAsync
            // stops without retrying. The attempt counter is not reset here, so consecutive
            // deferrals add up towards the cap in ScheduleDeferredConnectActive.
            if (PosModalUiGuard.IsDefinitionsSessionBlockingMainFormWork())
            {
                ProductsFormLifecycleLog.Log(
                    "YazarkasaConnectDeferred",
                    "modal session open attempt=" + _yazarkasaConnectDeferAttempts,
                    "ConnectActiveCashRegisterAsync");
                ScheduleDeferredConnectActive(showSuccessMessage, warnIfDisabled, showFailureMessage);
                return true;
            }

            // Reset once a run gets past the modal check, so the next blocked period starts with a
            // fresh budget of 120 attempts.
            _yazarkasaConnectDeferAttempts = 0;
            string activeBrandRaw = null;
            try
            {
                // A read error is logged and leaves activeBrandRaw null. That case then takes the
                // empty-brand log and the unsupported-brand message below.
                activeBrandRaw = YazarkasaIniStore.Open().Read("General", "ActiveBrand", "");
            }
            catch (Exception readEx)
            {
                YazarkasaStartupLog.Write("ConnectActive ActiveBrand read error=" + readEx.Message);
            }

            if (string.IsNullOrWhiteSpace(activeBrandRaw))
            {
                YazarkasaStartupLog.Write("ConnectActive ActiveBrand empty - marka seçilmemiş");
            }

            string normalizedBrand = YazarkasaIniStore.NormalizeBrand(activeBrandRaw);
            // Comparisons use this trimmed upper-case tag; for example, a normalized " inpos "
            // becomes "INPOS" and gets the label "INPOS".
            string normalizedBrandTag = (normalizedBrand ?? string.Empty).Trim().ToUpperInvariant();
            string brandLabel;
            if (normalizedBrandTag == "INPOS")
            {
                brandLabel = "INPOS";
            }
            else if (normalizedBrandTag == "PAYGO")
            {
                brandLabel = "Paygo";
            }
            else if (normalizedBrandTag == "BEKOX30" || normalizedBrandTag == "BEKO X30")
            {
                brandLabel = "Beko X30";
            }
            else if (normalizedBrandTag == "HUGIN")
            {
                brandLabel = "Hugin";
            }
            else if (normalizedBrandTag == "PROPAY")
            {
                brandLabel = "ProPay";
            }
            else
            {
                // Unlisted tags, including "PAVO", are shown on the wait form as the tag itself.
                brandLabel = normalizedBrandTag;
            }

            YazarkasaStartupLog.Write("ConnectActive brand raw=" + activeBrandRaw + " normalized=" + normalizedBrandTag);

            YazarkasaConnectingForm wait = null;
            bool connected = false;
            try
            {
                // Set inside the try, so the finally block clears it on exceptions and on the
                // unsupported-brand early return alike.
                _yazarkasaConnectInProgress = true;
                // Both chrome refreshes run after the flag is set, and again in finally after it
                // is cleared, so any use of the flag inside them sees the current value.
                ApplyFiscalOnlineHeaderChrome();
                ApplySaleOperationLockChrome();

                // Accepts exactly the six tags handled by the switch. Anything else, including an
                // empty tag, reports an Information-level failure and returns before a wait form
                // opens.
                if (normalizedBrandTag != "PAYGO" && normalizedBrandTag != "INPOS" && normalizedBrandTag != "BEKOX30" && normalizedBrandTag != "HUGIN"
                    && normalizedBrandTag != "PAVO" && normalizedBrandTag != "PROPAY")
                {
                    NotifyYazarkasaConnectFailure(
                        string.IsNullOrWhiteSpace(activeBrandRaw)
                            ? "Yazarkasa markası seçilmemiş. Ayarlardan Marka seçip kaydedin."
                            : "Aktif yazarkasa markası için bağlantı henüz tanımlı değil: " + activeBrandRaw,
                        showFailureMessage,
                        MessageBoxIcon.Information);
                    return false;
                }

                wait = new YazarkasaConnectingForm(brandLabel);
                wait.SetBrand(brandLabel);
                wait.SetStatus(brandLabel + " yazarkasaya bağlanılıyor...");
                wait.Show(this);
                // Gives the message loop a turn so the just-shown wait form can paint before the
                // core method starts.
                await Task.Yield();

                // Core methods receive the wait form and may close it themselves.
                // ConfigureAwait(true) resumes on the UI thread, so finally and the chrome calls
                // run there.
                switch (normalizedBrandTag)
                {
                    case "PAYGO":
                        connected = await ConnectPaygoCoreAsync(wait, showSuccessMessage).ConfigureAwait(true);
                        break;
                    case "INPOS":
                        connected = await ConnectInposCoreAsync(wait, showSuccessMessage, showFailureMessage).ConfigureAwait(true);
                        break;
                    case "BEKOX30":
                        connected = await ConnectBekoCoreAsync(wait, showSuccessMessage).ConfigureAwait(true);
                        break;
                    case "HUGIN":
                        connected = await ConnectHuginCoreAsync(wait, showSuccessMessage).ConfigureAwait(true);
                        break;
                    case "PAVO":
                        connected = await ConnectPavoCoreAsync(wait, showSuccessMessage).ConfigureAwait(true);
                        break;
                    case "PROPAY":
                        connected = await ConnectProPayCoreAsync(wait, showSuccessMessage).ConfigureAwait(true);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Catches anything a core method throws and reports it through the same failure
                // path, honoring showFailureMessage.
                YazarkasaStartupLog.Write("ConnectActive exception=" + ex.Message);
                NotifyYazarkasaConnectFailure(
                    "Yazarkasa bağlantı hatası:" + Environment.NewLine + ex.Message,
                    showFailureMessage,
                    MessageBoxIcon.Exclamation);
                connected = false;
            }
            finally
            {
                // The wait form may already be closed by a core method. A throw while closing is
                // swallowed so that clearing the flag is always reached.
                try
                {
                    if (wait != null && !wait.IsDisposed)
                    {
                        wait.Close();
                    }
                }
                catch
                {
                }

                wait = null;
                _yazarkasaConnectInProgress = false;
                try
                {
                    // Each chrome refresh has its own try, so a failure in one still lets the
                    // other run and lets the barcode focus be scheduled.
                    ApplySaleOperationLockChrome();
                }
                catch (Exception lockEx)
                {
                    YazarkasaStartupLog.Write("ConnectActive lock chrome error=" + lockEx.GetType().Name);
                }

                try
                {
                    ApplyFiscalOnlineHeaderChrome();
                }
                catch (Exception chromeEx)
                {
                    YazarkasaStartupLog.Write("ConnectActive button chrome error=" + chromeEx.GetType().Name);
                }

                // Refocuses barcode input after every attempt, successful or not.
                ScheduleFocusBarcodeInput();
            }

            return connected;
        }

        /// <summary>
        /// Retries ConnectActiveCashRegisterAsync every 500 ms while a modal session blocks it,
        /// using a one-shot WinForms Timer whose Tick runs on the UI thread. At 120 attempts it
        /// logs and gives up, so a blocked connect waits at most about 120 × 500 ms = 60 seconds.
        /// </summary>
        private void ScheduleDeferredConnectActive(bool showSuccessMessage, bool warnIfDisabled, bool showFailureMessage = true)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            if (_yazarkasaConnectDeferAttempts >= 120)
            {
                ProductsFormLifecycleLog.Log(
                    "YazarkasaConnectDeferredGiveUp",
                    "max attempts reached",
                    "ScheduleDeferredConnectActive");
                return;
            }

            _yazarkasaConnectDeferAttempts++;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 500 };
            timer.Tick += delegate
            {
                // Stopping and disposing first makes the timer fire once. If the session is still
                // open, the retried call schedules a fresh timer.
                timer.Stop();
                timer.Dispose();
                if (IsDisposed)
                {
                    return;
                }

                ConnectActiveCashRegisterAsync(showSuccessMessage, warnIfDisabled, showFailureMessage);
            };
            timer.Start();
        }

        /// <summary>
        /// Logs every failure with line breaks flattened to spaces. For example, "Yazarkasa
        /// bağlantı hatası:" followed by a newline and the exception text becomes one log line. The
        /// box is shown only when showFailureMessage is true.
        /// </summary>
        private void NotifyYazarkasaConnectFailure(string message, bool showFailureMessage, MessageBoxIcon icon = MessageBoxIcon.Exclamation)
        {
            YazarkasaStartupLog.Write("Connect fail showUi=" + (showFailureMessage ? "1" : "0") + " " + (message ?? string.Empty).Replace(Environment.NewLine, " "));
            if (!showFailureMessage)
            {
                return;
            }

            TortadorMessageBox.Show(this, message, "Yazarkasa", MessageBoxButtons.OK, icon);
        }

        /// <summary>
        /// Used by core methods on their early exits. After the form is closed, a second call, such
        /// as the one in the caller's finally, is skipped by the IsDisposed check, and errors while
        /// closing are swallowed.
        /// </summary>
        private static void SafeCloseConnectingWait(YazarkasaConnectingForm wait)
        {
            try
            {
                if (wait != null && !wait.IsDisposed)
                {
                    wait.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the ini connection values, applies them to the shared InPosFiscalService instance
        /// and runs ConnectAndLogin on the thread pool. The UI loop polls for cancel or the 20
        /// second limit; either one calls CancelConnect and returns false without awaiting the
        /// worker.
        /// </summary>
        private async Task<bool> ConnectInposCoreAsync(YazarkasaConnectingForm wait, bool showSuccessMessage, bool showFailureMessage = true)
        {
            // Missing settings end the attempt before the service is touched. The reader's own
            // error text is preferred over the generic message.
            if (!YazarkasaIniStore.TryReadInposConnection(out string ip, out ushort port, out string sicil, out uint appNo, out string inposErr))
            {
                SafeCloseConnectingWait(wait);
                NotifyYazarkasaConnectFailure(
                    inposErr ?? "INPOS ayarları eksik (IP, sicil no, uygulama no).",
                    showFailureMessage,
                    MessageBoxIcon.Exclamation);
                return false;
            }

            YazarkasaStartupLog.Write("ConnectInpos ini Ip=" + ip + " Port=" + port + " Sicil=" + sicil + " AppNo=" + appNo);
            InPosFiscalService inpos = InPosFiscalService.Instance;
            inpos.ApplySettings(sicil, ip, port, 5000, appNo);
            if (wait != null && !wait.IsDisposed)
            {
                wait.SetStatus("INPOS yazarkasaya bağlanılıyor...");
            }

            InPosConnectResult result = null;
            try
            {
                Task<InPosConnectResult> connectTask = Task.Run<InPosConnectResult>(() =>
                {
                    // The progress callback is raised on the worker thread, so each step text is
                    // marshalled to the wait form with BeginInvoke. Any failure doing so is
                    // ignored so it cannot break the connect.
                    return inpos.ConnectAndLogin(true, delegate(int step, string text)
                    {
                        try
                        {
                            if (wait != null && !wait.IsDisposed && wait.IsHandleCreated)
                            {
                                wait.BeginInvoke(new Action(delegate
                                {
                                    wait.SetStatus(text ?? string.Empty);
                                }));
                            }
                        }
                        catch
                        {
                        }
                    });
                });

                // With 200 ms waits between checks, the cancel flag and the limit are tested
                // roughly 100 times before 20000 ms is reached.
                DateTime started = DateTime.UtcNow;
                while (!connectTask.IsCompleted)
                {
                    if (wait != null && wait.WasCancelled)
                    {
                        inpos.CancelConnect();
                        SafeCloseConnectingWait(wait);
                        NotifyYazarkasaConnectFailure(
                            "Yazarkasa bağlantısı iptal edildi.",
                            showFailureMessage,
                            MessageBoxIcon.Information);
                        return false;
                    }

                    if ((DateTime.UtcNow - started).TotalMilliseconds >= 20000)
                    {
                        inpos.CancelConnect();
                        SafeCloseConnectingWait(wait);
                        YazarkasaStartupLog.Write("ConnectInpos timeout " + 20000 + "ms");
                        NotifyYazarkasaConnectFailure(
                            "Yazarkasaya bağlanılamadı. IP, sicil no, uygulama no ve cihaz bağlantısını kontrol edin." + Environment.NewLine
                            + "IP=" + ip + "  Port=" + port + "  Sicil=" + sicil + "  UygulamaNo=" + appNo,
                            showFailureMessage,
                            MessageBoxIcon.Exclamation);
                        return false;
                    }

                    // WhenAny wakes on completion or after 200 ms, whichever comes first, and
                    // keeps the UI responsive. It does not throw for a faulted connectTask, so
                    // faults surface at the await below.
                    await Task.WhenAny(connectTask, Task.Delay(200)).ConfigureAwait(true);
                }

                // Awaiting the finished task rethrows a worker exception into the catch, which
                // cancels the connect and reports it.
                result = await connectTask.ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                try
                {
                    inpos.CancelConnect();
                }
                catch
                {
                }

                SafeCloseConnectingWait(wait);
                NotifyYazarkasaConnectFailure(
                    "INPOS bağlantı hatası:" + Environment.NewLine + ex.Message,
                    showFailureMessage,
                    MessageBoxIcon.Exclamation);
                return false;
            }

            SafeCloseConnectingWait(wait);
            if (result != null && result.Ok)
            {
                UpdateYazarkasaHeaderConnectedStatus("INPOS");
                if (showSuccessMessage)
                {
                    TortadorMessageBox.Show(
                        this,
                        "Yazarkasanıza bağlısınız, kullanabilirsiniz." + Environment.NewLine + "Marka: INPOS" + Environment.NewLine + (result.Message ?? string.Empty),
                        "Yazarkasa",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }

                return true;
            }

            // Prefers the device's own message; the generic text is used when there is no result
            // or its message is blank.
            string fail = result != null && !string.IsNullOrWhiteSpace(result.Message)
                ? result.Message
                : "Yazarkasaya bağlanılamadı. IP, sicil no, uygulama no ve cihaz bağlantısını kontrol edin.";
            NotifyYazarkasaConnectFailure(fail, showFailureMessage, MessageBoxIcon.Exclamation);
            return false;
        }

        /// <summary>
        /// Connects the shared PaygoFiscalService and logs in a cashier in one background task.
        /// Settings come from TryReadCommunicateConfigFile when it succeeds; otherwise they come
        /// from the ini's Paygo section, then app settings, then literals. It receives no
        /// showFailureMessage, so every failure it reports is a message box.
        /// </summary>
        private async Task<bool> ConnectPaygoCoreAsync(YazarkasaConnectingForm wait, bool showSuccessMessage)
        {
            bool serial;
            string strPort = null;
            string strIp = null;
            string strServerPort = null;
            string cashierId = "00";
            string cashierPwd = "0000";
            PaygoFiscalService paygo = PaygoFiscalService.Instance;

            try
            {
                if (!PaygoFiscalService.TryReadCommunicateConfigFile(out serial, out strPort, out strIp, out strServerPort))
                {
                    IniFile config = YazarkasaIniStore.Open();
                    IReadOnlyDictionary<string, string> settings = _appSettings.GetAllEffective();
                    // Candidates are passed in order: ini value, app setting, then literal. COM or
                    // SERIAL (case-insensitive) selects serial; anything else, including "TCP",
                    // selects network.
                    string connectionType = FirstNonEmpty(
                        config.Read("Paygo", "ConnectionType", ""),
                        settings["FiscalConnectionType"],
                        "TCP");
                    serial = string.Equals(connectionType, "COM", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(connectionType, "SERIAL", StringComparison.OrdinalIgnoreCase);
                    strPort = FirstNonEmpty(
                        config.Read("Paygo", "Serial", ""),
                        settings["FiscalComPort"]);
                    strIp = FirstNonEmpty(
                        config.Read("Paygo", "Ip", ""),
                        settings["Gmp3DeviceIp"]);
                    strServerPort = FirstNonEmpty(
                        config.Read("Paygo", "Port", ""),
                        "41200");
                }

                // Settings count as usable if a serial port is set, or if both IP and server port
                // are set. For example, an empty serial port with an IP but no port returns false
                // with no message, and the caller's finally closes the wait form.
                if (strPort.Length == 0 && (strIp.Length == 0 || strServerPort.Length == 0))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                SafeCloseConnectingWait(wait);
                TortadorMessageBox.Show(this, "Paygo ayar okuma hatası:" + Environment.NewLine + ex.Message, "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            if (wait != null && !wait.IsDisposed)
            {
                wait.SetStatus("Paygo yazarkasaya bağlanılıyor...");
            }

            PaygoConnectResult result = null;
            PaygoConnectResult loginResult = null;
            try
            {
                // Both results are captured by the closure. CashierLogin runs only after
                // TryAutoConnect reports Ok.
                Task workTask = Task.Run(delegate
                {
                    result = paygo.TryAutoConnect(serial, strPort, strIp, strServerPort);
                    if (result != null && result.Ok)
                    {
                        if (wait != null && !wait.IsDisposed)
                        {
                            wait.SetStatus("Kasiyer girişi yapılıyor");
                        }
                        loginResult = paygo.CashierLogin(cashierId, cashierPwd);
                    }
                });

                DateTime started = DateTime.UtcNow;
                while (!workTask.IsCompleted)
                {
                    // Unlike the INPOS path, cancel and timeout here just close the form and
                    // report; the background task is left to finish on its own.
                    if (wait != null && wait.WasCancelled)
                    {
                        SafeCloseConnectingWait(wait);
                        TortadorMessageBox.Show(this, "Yazarkasa bağlantısı iptal edildi.", "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return false;
                    }

                    if ((DateTime.UtcNow - started).TotalMilliseconds >= 20000)
                    {
                        SafeCloseConnectingWait(wait);
                        TortadorMessageBox.Show(this, "Yazarkasaya bağlanılamadı. Bağlantı ayarlarını ve cihazı kontrol edin.", "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        YazarkasaStartupLog.Write("ConnectPaygo timeout " + 20000 + "ms");
                        return false;
                    }

                    await Task.WhenAny(workTask, Task.Delay(200)).ConfigureAwait(true);
                }

                // Rethrows any exception from the background work into the catch below.
                await workTask.ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                SafeCloseConnectingWait(wait);
                TortadorMessageBox.Show(this, "Paygo otomatik bağlantı hatası:" + Environment.NewLine + ex.Message, "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            SafeCloseConnectingWait(wait);
            // Login failure is checked first, then connect failure. For example, a connect that is
            // Ok with a failed login shows the login message, described from its status when the
            // message is null.
            if (result != null && result.Ok && loginResult != null && !loginResult.Ok)
            {
                TortadorMessageBox.Show(this, loginResult.Message ?? PaygoStatusCodes.Describe("LOGIN", loginResult.Status), "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            if (result != null && !result.Ok)
            {
                // A connect failure with a pairing status points the user to pairing settings. A
                // status that IsConnectLinkUp accepts shows no message, but the method still
                // returns false.
                if (PaygoStatusCodes.IsConnectNeedsPairing(result.Status))
                {
                    TortadorMessageBox.Show(
                        this,
                        "Yazarkasa eşleşmesi bulunamadı. Lütfen Ayarlar > PayGo bölümünden eşleştirme yapınız.",
                        "Yazarkasa",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation);
                }
                else if (!PaygoStatusCodes.IsConnectLinkUp(result.Status))
                {
                    TortadorMessageBox.Show(this, result.Message ?? PaygoStatusCodes.Describe("CONNECT", result.Status), "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                return false;
            }

            // Success needs both results to be Ok. A connect that is Ok with a null loginResult
            // falls through to false without a message.
            if (result != null && result.Ok && loginResult != null && loginResult.Ok)
            {
                UpdateYazarkasaHeaderConnectedStatus("PAYGO");
                if (showSuccessMessage)
                {
                    TortadorMessageBox.Show(this, "Yazarkasanıza bağlısınız, kullanabilirsiniz.", "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return true;
            }

            return false;
        }
    }
}
