/*
 * Handles the form's save button and its Paygo device buttons, with helpers that push pending
 * editor input into values and that build the BekoX30 tab. Saving commits open editors, checks the
 * brand and InPOS fields, stores the active brand, and writes the General, Paygo, InPOS and
 * BekoX30 sections plus the Hugin and ProPay fields to the Yazarkasa ini store. It then reads the
 * store back to confirm the Paygo connection fields and the brand, copies key values into
 * _settings and, for an enabled Paygo brand, writes them to the CommConfig file. Each Paygo device
 * action disables the form, shows a modal YazarkasaConnectingForm, starts the device call on a
 * worker task once that dialog is shown, closes the dialog on the UI thread, and then reports the
 * captured result or exception.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    public partial class FrmYazarkasaAyarlari : XtraForm
    {
        /// <summary>
        /// Each step below can stop the save with a message and return. Any write already done
        /// before that point stays done. The one exception is the Paygo CommConfig step, which
        /// warns but lets the final brand check still run.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            // Editors must push their typed text into EditValue before any GetEditorText call
            // reads them. Otherwise the last field the user edited could be saved with its old
            // value.
            CommitOpenEditors();

            // A brand is required only while the enabled box is ticked. A disabled device may be
            // saved with no brand.
            var brand = SelectedBrand();
            if (chkYazarkasaEnabled.Checked && string.IsNullOrWhiteSpace(brand))
            {
                XtraMessageBox.Show(
                    this,
                    "Yazarkasa kullanılıyor seçiliyken Marka seçmelisiniz (Paygo / InPOS / BekoX30 / Hugin).",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // This is diagnostics only. The "display" and "EditValue" parts of the log both carry
            // the same combo value, next to the index, the selected tab and the target key.
            var comboDisplay = System.Convert.ToString(cmbMarka.EditValue) ?? string.Empty;
            var idx = cmbMarka.SelectedIndex;
            YazarkasaIniStore.LogBrand(
                "SAVE_UI",
                brand,
                null,
                "display=" + comboDisplay + " EditValue=" + comboDisplay + " SelectedIndex=" + idx.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " tab=" + (tabMarka.SelectedTabPage != null ? tabMarka.SelectedTabPage.Text : "") +
                " file=" + YazarkasaIniStore.FilePath + " key=General.ActiveBrand");

            // The Paygo values are captured once here and used for the ini write, the read-back
            // check, _settings and CommConfig, so all four get the same strings.
            var conn = IsPaygoSerialSelected() ? "SERIAL" : "TCP";
            var ip = GetEditorText(txtPaygoIp);
            // An empty port box saves as 41200. For example, ("", "41200") gives "41200", and ("
            // 8080 ", "41200") gives "8080".
            var port = FirstNonEmpty(GetEditorText(txtPaygoPort), "41200");
            var serialPort = GetEditorText(cboPaygoPort);
            var sicil = GetEditorText(txtPaygoSicil);
            // The saved Paygo cashier values are the fixed "00" and "0000". The form's cashier
            // editors are read only by the connect and login buttons.
            var cashierId = "00";
            var cashierPwd = "0000";

            var inposIp = GetEditorText(txtInposIp);
            var inposPort = GetEditorText(txtInposPort);
            // The InPOS serial is upper-cased with the invariant culture, so "ab12" is stored as
            // "AB12" in both the ini store and _settings.
            var inposSerial = GetEditorText(txtInposSicilNo).ToUpperInvariant();
            var inposApp = GetEditorText(txtInposUygulamaNo);

            // These checks run only for an InPOS brand, so other brands can save with InPOS fields
            // that are blank or malformed.
            if (YazarkasaIniStore.IsInposBrand(brand))
            {
                var sicilDigits = GetEditorText(txtInposSicilNo);
                // An empty sicil passes. Otherwise exactly 12 characters are needed; only the
                // length is checked, not that they are digits. For example, "12345" (length 5) is
                // rejected and "123456789012" passes.
                if (sicilDigits.Length > 0 && sicilDigits.Length != 12)
                {
                    XtraMessageBox.Show(this, "INPOS sicil no 12 haneli olmalıdır.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Unlike the sicil, an empty port fails this parse, so an InPOS save always needs
                // a numeric port.
                if (!int.TryParse(GetEditorText(txtInposPort), out _))
                {
                    XtraMessageBox.Show(this, "INPOS port sayısal olmalıdır.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // On success, brand is replaced by the value returned through the out parameter, and
            // every later write and check uses that returned value. On failure, the returned
            // detail text is shown and nothing else is written.
            if (!YazarkasaIniStore.TrySaveActiveBrand(brand, chkYazarkasaEnabled.Checked, out brand, out var markaDogrulanan))
            {
                XtraMessageBox.Show(
                    this,
                    "Marka kaydı doğrulanamadı; başarı sayılmadı." + Environment.NewLine + (markaDogrulanan ?? string.Empty),
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            // All sections are written through one store object and saved once. ActiveBrand and
            // Enabled are written again here so that this Save keeps them consistent with the
            // brand step above.
            var ini = YazarkasaIniStore.Open();
            ini.Write("General", "ActiveBrand", brand);
            ini.Write("General", "Enabled", chkYazarkasaEnabled.Checked ? "1" : "0");

            ini.Write("Paygo", "ConnectionType", conn);
            ini.Write("Paygo", "Ip", ip);
            ini.Write("Paygo", "Port", port);
            ini.Write("Paygo", "Serial", serialPort);
            ini.Write("Paygo", "Sicil", sicil);
            ini.Write("Paygo", "CashierId", cashierId);
            ini.Write("Paygo", "CashierPwd", cashierPwd);

            ini.Write("InPOS", "Ip", inposIp);
            ini.Write("InPOS", "Port", inposPort);
            ini.Write("InPOS", "SicilNo", inposSerial);
            ini.Write("InPOS", "AppNo", inposApp);

            // Model and Connection are fixed values. The instance names and the callback timeout
            // come from the store's own getters, and the timeout is formatted with the invariant
            // culture so it has no culture-specific digit grouping.
            ini.Write("BekoX30", "Model", "BekoX30");
            ini.Write("BekoX30", "Connection", "USB");
            YazarkasaIniStore.GetBekoInstanceNames(out var bekoInst, out var bekoFallback);
            ini.Write("BekoX30", "InstanceName", bekoInst);
            ini.Write("BekoX30", "FallbackInstance", bekoFallback);
            ini.Write("BekoX30", "CallbackTimeoutMs", YazarkasaIniStore.GetBekoCallbackTimeoutMs().ToString(System.Globalization.CultureInfo.InvariantCulture));

            // These helpers run before ini.Save so that the Hugin and ProPay writes on the same
            // object are included in the single save.
            WriteHuginFields(ini);
            SavePavoSettingsToCommConfig();
            WriteProPayFields(ini);
            ini.Save();

            // A fresh Open reads back what was saved, not the in-memory object that was written
            // to. This is what catches a write that did not reach the file.
            var reread = YazarkasaIniStore.Open();
            var rConn = reread.Read("Paygo", "ConnectionType", "");
            var rSerial = reread.Read("Paygo", "Serial", "");
            var rIp = reread.Read("Paygo", "Ip", "");
            var rSicil = reread.Read("Paygo", "Sicil", "");
            YazarkasaIniStore.LogBrand("SAVE_FIELDS", brand, rConn,
                "file=" + YazarkasaIniStore.FilePath +
                " conn=" + rConn + " serial=" + rSerial + " ip=" + rIp +
                " port=" + reread.Read("Paygo", "Port", "") + " sicil=" + rSicil);

            // The connection type is compared ignoring case, so "serial" matches "SERIAL". The
            // serial port, IP and sicil must match exactly. On a mismatch the save stops before
            // _settings, CommConfig or the saved-form step.
            if (!string.Equals(rConn, conn, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(rSerial ?? string.Empty, serialPort, StringComparison.Ordinal) ||
                !string.Equals(rIp ?? string.Empty, ip, StringComparison.Ordinal) ||
                !string.Equals(rSicil ?? string.Empty, sicil, StringComparison.Ordinal))
            {
                XtraMessageBox.Show(
                    this,
                    "Yazarkasa.ini bağlantı alanları doğrulanamadı." + Environment.NewLine +
                    "Dosya: " + YazarkasaIniStore.FilePath + Environment.NewLine +
                    "Yazılan ConnectionType=" + conn + " Okunan=" + rConn + Environment.NewLine +
                    "Yazılan Serial=" + serialPort + " Okunan=" + rSerial + Environment.NewLine +
                    "Yazılan Ip=" + ip + " Okunan=" + rIp + Environment.NewLine +
                    "Yazılan Sicil=" + sicil + " Okunan=" + rSicil,
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            try
            {
                // This copies the values into the app settings, with "SERIAL" stored as "COM". The
                // Paygo IP goes into both Gmp3DeviceIp and Gmp3PosIp, and the Paygo sicil into
                // Gmp3DeviceId. Any exception here is swallowed, so a failure in _settings does
                // not stop the save.
                _settings.SaveMany(new[]
                {
                    new System.Collections.Generic.KeyValuePair<string, string>("FiscalBrand", brand),
                    new System.Collections.Generic.KeyValuePair<string, string>("FiscalConnectionType", conn == "SERIAL" ? "COM" : "TCP"),
                    new System.Collections.Generic.KeyValuePair<string, string>("FiscalComPort", serialPort),
                    new System.Collections.Generic.KeyValuePair<string, string>("Gmp3DeviceIp", ip),
                    new System.Collections.Generic.KeyValuePair<string, string>("Gmp3PosIp", ip),
                    new System.Collections.Generic.KeyValuePair<string, string>("Gmp3DeviceId", sicil),
                    new System.Collections.Generic.KeyValuePair<string, string>("InposDeviceIp", inposIp),
                    new System.Collections.Generic.KeyValuePair<string, string>("InposPort", inposPort),
                    new System.Collections.Generic.KeyValuePair<string, string>("InposSerialNo", inposSerial),
                    new System.Collections.Generic.KeyValuePair<string, string>("InposAppNo", inposApp),
                });
            }
            catch
            {
            }

            // CommConfig is written only when the device is enabled and the stored brand is a
            // Paygo brand. Other brands leave that file untouched.
            if (chkYazarkasaEnabled.Checked && YazarkasaIniStore.IsPaygoBrand(brand))
            {
                try
                {
                    // A non-numeric port falls back to 41200. For example, "abc" gives 41200 and
                    // "5000" gives 5000.
                    var paygoPort = int.TryParse(port, out var p) ? p : 41200;
                    Paygo.SaveCommunicateConfig(conn == "SERIAL", serialPort, ip, paygoPort);

                    var serialAfter = PaygoFiscalService.ReadSerialPortFromCommConfigFile();
                    YazarkasaIniStore.LogBrand(
                        "SAVE_COMMCONFIG",
                        brand,
                        serialAfter,
                        "exe=" + PaygoFiscalService.CommConfigExePath +
                        " wanted=" + serialPort +
                        " read=" + serialAfter);

                    // The COM check applies only to a serial connection with a non-blank port, and
                    // case is ignored, so "com3" read back matches "COM3" wanted. A mismatch only
                    // warns; the save continues.
                    if (conn == "SERIAL" && !string.IsNullOrWhiteSpace(serialPort) &&
                        !string.Equals(serialAfter, serialPort, StringComparison.OrdinalIgnoreCase))
                    {
                        XtraMessageBox.Show(
                            this,
                            "yazarkasa.ini kaydedildi (" + serialPort + ") ama CommConfig.ini COM portu güncellenemedi." + Environment.NewLine +
                            "Beklenen: " + serialPort + Environment.NewLine +
                            "Okunan: " + serialAfter + Environment.NewLine +
                            PaygoFiscalService.CommConfigExePath,
                            Text,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                }
                catch (Exception ex)
                {
                    // This catch covers both the CommConfig write and the read-back. The message
                    // says the brand is already saved, and execution goes on to the brand
                    // verification.
                    XtraMessageBox.Show(
                        this,
                        "Marka kaydedildi: " + brand + Environment.NewLine +
                        "Paygo CommConfig yazılamadı (cihaz/DLL):" + Environment.NewLine + ex.Message,
                        Text,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }

            // This is the last gate. The active brand is read again through the store and compared
            // ignoring case. The saved-settings form appears only when it matches.
            var verify = YazarkasaIniStore.GetActiveBrand();
            if (!string.Equals(verify, brand, StringComparison.OrdinalIgnoreCase))
            {
                YazarkasaIniStore.LogBrand("SAVE_REREAD_FAIL", brand, verify, YazarkasaIniStore.FilePath);
                XtraMessageBox.Show(
                    this,
                    "Kayıt doğrulanamadı." + Environment.NewLine +
                    "Yazılan: " + brand + Environment.NewLine +
                    "Okunan: " + verify + Environment.NewLine +
                    YazarkasaIniStore.FilePath,
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            YazarkasaSettingsSavedForm.Show(this, brand, chkYazarkasaEnabled.Checked);
        }

        private void btnKapat_Click(object sender, EventArgs e) => Close();

        private void btnPaygoRefreshPorts_Click(object sender, EventArgs e)
        {
            RefreshSerialPorts();
        }

        private void btnPaygoOpenPort_Click(object sender, EventArgs e)
        {
            // RunPaygoConnectWithWait runs the same check again with the same action name, which
            // is only reached after this one passes.
            if (!EnsurePaygoActionAllowed("Open Port"))
            {
                return;
            }

            RunPaygoConnectWithWait(serial: true);
        }

        private void btnPaygoClosePort_Click(object sender, EventArgs e)
        {
            if (!EnsurePaygoActionAllowed("Close Port"))
            {
                return;
            }

            try
            {
                // Close Port and Disconnect make the same CloseComm call and differ only in their
                // message text.
                Paygo.CloseComm();
                XtraMessageBox.Show(this, "Close Port: bağlantı kapatıldı.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "Close Port hata: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnPaygoConnect_Click(object sender, EventArgs e)
        {
            if (!EnsurePaygoActionAllowed("Connect"))
            {
                return;
            }

            RunPaygoConnectWithWait(serial: false);
        }

        private void btnPaygoDisconnect_Click(object sender, EventArgs e)
        {
            if (!EnsurePaygoActionAllowed("Disconnect"))
            {
                return;
            }

            try
            {
                Paygo.CloseComm();
                XtraMessageBox.Show(this, "Disconnect: bağlantı kapatıldı.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "Disconnect hata: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnPaygoPair_Click(object sender, EventArgs e)
        {
            if (!EnsurePaygoActionAllowed("Eşleştir"))
            {
                return;
            }

            // The form stays disabled until the end of the method, so no second device action can
            // start while pairing runs.
            Enabled = false;
            using (var wait = new YazarkasaConnectingForm("Paygo"))
            {
                wait.SetBrand("Paygo");
                wait.SetStatus("Cihaz eşleştiriliyor...");
                Exception pairError = null;
                PaygoConnectResult result = null;
                var timedOut = false;

                // Work starts only in Shown, so the dialog is already running its modal loop
                // before any close request can arrive.
                wait.Shown += delegate
                {
                    // The outer task acts as a watchdog. It waits up to 90000 ms (90 s) for the
                    // inner task that calls Pair. When that time runs out, the dialog is closed,
                    // but the inner task is not stopped and can still set result or pairError
                    // afterwards.
                    System.Threading.Tasks.Task.Run(delegate
                    {
                        var done = new ManualResetEvent(false);
                        System.Threading.Tasks.Task.Run(delegate
                        {
                            try
                            {
                                result = Paygo.Pair();
                            }
                            catch (Exception ex)
                            {
                                pairError = ex;
                            }
                            finally
                            {
                                done.Set();
                            }
                        });

                        var finished = done.WaitOne(90000);
                        timedOut = !finished;

                        try
                        {
                            // The watchdog runs off the UI thread, so the close is normally posted
                            // with BeginInvoke on this form. Any exception raised while closing is
                            // ignored.
                            if (InvokeRequired)
                            {
                                BeginInvoke((MethodInvoker)delegate { wait.CloseConnectingForm(); });
                            }
                            else
                            {
                                wait.CloseConnectingForm();
                            }
                        }
                        catch
                        {
                        }
                    });
                };

                wait.ShowDialog(this);

                // Outcomes are checked in priority order: cancelled, then exception, then timeout,
                // then success. The else branch covers a null result or one that is not Ok, and
                // Describe is given a null status when result is null.
                if (wait.WasCancelled)
                {
                    XtraMessageBox.Show(this, "Eşleştirme iptal edildi.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else if (pairError != null)
                {
                    XtraMessageBox.Show(
                        this,
                        "Eşleştirme hatası:" + Environment.NewLine + pairError.Message,
                        Text,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                else if (timedOut)
                {
                    XtraMessageBox.Show(
                        this,
                        "Eşleştirme başarısız." + Environment.NewLine + "Cihaz yanıt vermedi (süre aşımı).",
                        Text,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                else if (result != null && result.Ok)
                {
                    // The device's own message is preferred, and the PAIR status description is
                    // used only when Message is null.
                    XtraMessageBox.Show(
                        this,
                        result.Message ?? PaygoStatusCodes.Describe("PAIR", result.Status),
                        Text,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                else
                {
                    XtraMessageBox.Show(
                        this,
                        result?.Message ?? PaygoStatusCodes.Describe("PAIR", result?.Status),
                        Text,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }

            Enabled = true;
        }

        private string GetPaygoCashierIdFromForm()
        {
            // The trimmed combo text is used. If it is null, empty or only spaces, the default
            // "00" is used, so " 05 " gives "05".
            var id = cmbPaygoCashierId.Text == null ? null : cmbPaygoCashierId.Text.Trim();
            return string.IsNullOrEmpty(id) ? "00" : id;
        }

        private string GetPaygoCashierPwdFromForm()
        {
            // Same rule as the cashier id, with "0000" as the default for a blank password.
            var pwd = txtPaygoCashierPwd.Text == null ? null : txtPaygoCashierPwd.Text.Trim();
            return string.IsNullOrEmpty(pwd) ? "0000" : pwd;
        }

        private void btnPaygoCashierLogin_Click(object sender, EventArgs e)
        {
            if (!EnsurePaygoActionAllowed("Kasiyer Giriş"))
            {
                return;
            }

            RunPaygoDeviceAction("Kasiyer girişi yapılıyor", delegate
            {
                return Paygo.CashierLogin(GetPaygoCashierIdFromForm(), GetPaygoCashierPwdFromForm());
            });
        }

        private void btnPaygoCashierLogout_Click(object sender, EventArgs e)
        {
            if (!EnsurePaygoActionAllowed("Kasiyer Çıkış"))
            {
                return;
            }

            RunPaygoDeviceAction("Kasiyer çıkışı yapılıyor", delegate
            {
                return Paygo.CashierLogout();
            });
        }

        private void btnPaygoReceiptCancel_Click(object sender, EventArgs e)
        {
            if (!EnsurePaygoActionAllowed("Fiş İptal"))
            {
                return;
            }

            RunPaygoDeviceAction("Açık fiş iptal ediliyor", delegate
            {
                return Paygo.CancelOpenReceipt();
            });
        }

        /// <summary>
        /// This is the shared runner for the cashier login, cashier logout and receipt-cancel
        /// buttons. It uses the same modal-dialog pattern as pairing but has no timeout, so the
        /// dialog closes only when the action returns, throws or is cancelled.
        /// </summary>
        private void RunPaygoDeviceAction(string waitStatus, Func<PaygoConnectResult> action)
        {
            Enabled = false;
            using (var wait = new YazarkasaConnectingForm("Paygo"))
            {
                wait.SetBrand("Paygo");
                wait.SetStatus(waitStatus);
                Exception actionError = null;
                PaygoConnectResult result = null;

                wait.Shown += delegate
                {
                    System.Threading.Tasks.Task.Run(delegate
                    {
                        try
                        {
                            result = action();
                        }
                        catch (Exception ex)
                        {
                            actionError = ex;
                        }
                        finally
                        {
                            // Closing in finally means the dialog is dismissed whether the action
                            // returns or throws, so ShowDialog below always returns.
                            try
                            {
                                if (InvokeRequired)
                                {
                                    BeginInvoke((MethodInvoker)delegate { wait.CloseConnectingForm(); });
                                }
                                else
                                {
                                    wait.CloseConnectingForm();
                                }
                            }
                            catch
                            {
                            }
                        }
                    });
                };

                wait.ShowDialog(this);

                // A cancelled dialog shows no message, even if the action later finishes.
                if (wait.WasCancelled)
                {
                    Enabled = true;
                    return;
                }

                if (actionError != null)
                {
                    XtraMessageBox.Show(this, actionError.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else if (result == null || !result.Ok)
                {
                    XtraMessageBox.Show(
                        this,
                        result == null ? "İşlem tamamlanamadı." : (result.Message ?? "İşlem tamamlanamadı."),
                        Text,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                else
                {
                    XtraMessageBox.Show(
                        this,
                        result.Message ?? "İşlem başarılı.",
                        Text,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }

            Enabled = true;
        }

        /// <summary>
        /// This backs both Open Port (serial: true) and Connect (serial: false). It runs Connect
        /// and, only when that succeeds, a cashier login with the form's cashier values. On full
        /// success no message is shown.
        /// </summary>
        private void RunPaygoConnectWithWait(bool serial)
        {
            if (!EnsurePaygoActionAllowed(serial ? "Open Port" : "Connect"))
            {
                return;
            }

            // Setting the combo keeps the shown connection type in line with the button that was
            // pressed.
            cmbPaygoConnectionType.EditValue = serial ? "SERIAL" : "TCP";
            var strPort = cboPaygoPort.Text?.Trim() ?? string.Empty;
            var strIp = txtPaygoIp.Text?.Trim() ?? string.Empty;
            // The 41200 default applies only when Text is null. A cleared box yields an empty
            // string, which is passed to Connect as it is.
            var strServerPort = txtPaygoPort.Text?.Trim() ?? "41200";
            // The editor values are read here on the UI thread. The worker task below uses only
            // these captured strings, never the controls.
            var cashierId = GetPaygoCashierIdFromForm();
            var cashierPwd = GetPaygoCashierPwdFromForm();

            Enabled = false;
            using (var wait = new YazarkasaConnectingForm("Paygo"))
            {
                wait.SetStatus(serial
                    ? "Paygo yazarkasaya bağlanıyor (Serial)"
                    : "Paygo yazarkasaya bağlanıyor (TCP)");
                Exception connectError = null;
                PaygoConnectResult result = null;
                PaygoConnectResult loginResult = null;

                wait.Shown += delegate
                {
                    System.Threading.Tasks.Task.Run(delegate
                    {
                        try
                        {
                            result = Paygo.Connect(serial, strPort, strIp, strServerPort);
                            if (result != null && result.Ok)
                            {
                                loginResult = Paygo.CashierLogin(cashierId, cashierPwd);
                            }
                        }
                        catch (Exception ex)
                        {
                            connectError = ex;
                        }
                        finally
                        {
                            try
                            {
                                if (InvokeRequired)
                                {
                                    BeginInvoke((MethodInvoker)delegate { wait.CloseConnectingForm(); });
                                }
                                else
                                {
                                    wait.CloseConnectingForm();
                                }
                            }
                            catch
                            {
                            }
                        }
                    });
                };

                wait.ShowDialog(this);

                if (connectError != null)
                {
                    XtraMessageBox.Show(
                        this,
                        (serial ? "Open Port" : "Connect") + " hata: " + connectError.Message,
                        Text,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                else if (result == null || !result.Ok)
                {
                    // When connect fails, pairing-required gets its own hint, a link-up status
                    // shows nothing at all, and any other status shows the device message or the
                    // CONNECT status description.
                    if (PaygoStatusCodes.IsConnectNeedsPairing(result?.Status))
                    {
                        XtraMessageBox.Show(
                            this,
                            "Yazarkasa eşleşmesi bulunamadı. Lütfen Ayarlar > PayGo bölümünden eşleştirme yapınız.",
                            Text,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                    else if (PaygoStatusCodes.IsConnectLinkUp(result?.Status))
                    {
                    }
                    else
                    {
                        XtraMessageBox.Show(
                            this,
                            result?.Message ?? PaygoStatusCodes.Describe("CONNECT", result?.Status),
                            Text,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                }
                else if (loginResult == null || !loginResult.Ok)
                {
                    XtraMessageBox.Show(
                        this,
                        loginResult?.Message ?? PaygoStatusCodes.Describe("LOGIN", loginResult?.Status),
                        Text,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }

            Enabled = true;
        }

        /// <summary>
        /// Builds the BekoX30 tab controls in code. The flag is set before building, so repeated
        /// calls do nothing once the controls exist. Nothing is built while tabBekoX30 is null.
        /// </summary>
        private void EnsureBekoTabUi()
        {
            if (_bekoTabUiReady || tabBekoX30 == null)
            {
                return;
            }

            _bekoTabUiReady = true;

            if (lblBekoInfo != null)
            {
                lblBekoInfo.Visible = false;
            }

            // Captions sit at x=16 and values at x=160. Rows start at top 16 and step 36 px,
            // giving 16, 52, 88 and 124. A 48 px step then puts the buttons at 172.
            var font = new Font("Segoe UI", 11.25f);
            const int left = 16;
            var top = 16;

            Action<string, int> addLabel = delegate(string text, int lt)
            {
                var lbl = new LabelControl { Text = text, Location = new Point(left, lt), AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Default };
                lbl.Appearance.Font = font;
                lbl.Appearance.ForeColor = Color.FromArgb(80, 80, 80);
                lbl.Appearance.Options.UseFont = true;
                lbl.Appearance.Options.UseForeColor = true;
                tabBekoX30.Controls.Add(lbl);
            };

            addLabel("Model", top);
            _lblBekoModel = new LabelControl { Text = "Beko X30", Location = new Point(160, top) };
            _lblBekoModel.Appearance.Font = new Font("Segoe UI Semibold", 11.25f);
            _lblBekoModel.Appearance.Options.UseFont = true;
            tabBekoX30.Controls.Add(_lblBekoModel);
            top += 36;

            addLabel("Bağlantı", top);
            _lblBekoConnection = new LabelControl { Text = "Kablolu / USB", Location = new Point(160, top) };
            _lblBekoConnection.Appearance.Font = font;
            _lblBekoConnection.Appearance.Options.UseFont = true;
            tabBekoX30.Controls.Add(_lblBekoConnection);
            top += 36;

            addLabel("Cihaz Durumu", top);
            _lblBekoStatus = new LabelControl { Text = "BAĞLI DEĞİL", Location = new Point(160, top) };
            _lblBekoStatus.Appearance.Font = new Font("Segoe UI Semibold", 11.25f);
            _lblBekoStatus.Appearance.Options.UseFont = true;
            tabBekoX30.Controls.Add(_lblBekoStatus);
            top += 36;

            addLabel("Cihaz ID", top);
            _lblBekoDeviceId = new LabelControl { Text = "—", Location = new Point(160, top) };
            _lblBekoDeviceId.Appearance.Font = font;
            _lblBekoDeviceId.Appearance.Options.UseFont = true;
            tabBekoX30.Controls.Add(_lblBekoDeviceId);
            top += 48;

            // The connect button is 240 px wide at x=16. The test button starts at 16+252=268,
            // leaving a 12 px gap.
            _btnBekoConnect = new SimpleButton
            {
                Text = "Bağlan / Yeniden Bağlan",
                Size = new Size(240, 40),
                Location = new Point(left, top),
            };
            _btnBekoConnect.Appearance.Font = new Font("Segoe UI Semibold", 10.25f, FontStyle.Bold);
            _btnBekoConnect.Appearance.Options.UseFont = true;
            _btnBekoConnect.Click += btnBekoConnect_Click;
            tabBekoX30.Controls.Add(_btnBekoConnect);

            _btnBekoTest = new SimpleButton
            {
                Text = "Bağlantıyı Test Et",
                Size = new Size(200, 40),
                Location = new Point(left + 252, top),
            };
            _btnBekoTest.Appearance.Font = new Font("Segoe UI Semibold", 10.25f, FontStyle.Bold);
            _btnBekoTest.Appearance.Options.UseFont = true;
            // Both buttons use btnBekoConnect_Click, so the test button runs the same routine as
            // connect.
            _btnBekoTest.Click += btnBekoConnect_Click;
            tabBekoX30.Controls.Add(_btnBekoTest);
        }

        /// <summary>
        /// This guard has two gates checked in order: the enabled box first, then a BekoX30 brand.
        /// Each failure shows a warning naming the action.
        /// </summary>
        private bool EnsureBekoActionAllowed(string actionName)
        {
            if (!chkYazarkasaEnabled.Checked)
            {
                XtraMessageBox.Show(
                    this,
                    actionName + " için önce \"Yazarkasa Kullanılıyor\" seçeneğini işaretleyin.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }

            if (!YazarkasaIniStore.IsBekoBrand(SelectedBrand()))
            {
                XtraMessageBox.Show(
                    this,
                    actionName + " yalnızca Marka = BekoX30 iken kullanılabilir.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }

        private void FrmYazarkasaAyarlari_KeyDown(object sender, KeyEventArgs e)
        {
            // Handled is set so Escape is not processed further after the form closes.
            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                Close();
            }
        }

        /// <summary>
        /// This pushes pending editor input into the editor values before save reads them. It
        /// validates the form and its children, then the focused editor, then every editor inside
        /// the Paygo and InPOS layouts and the Hugin tab. Any exception is swallowed so that
        /// validation problems never stop the save.
        /// </summary>
        private void CommitOpenEditors()
        {
            try
            {
                Validate();
                ValidateChildren();
                if (ActiveControl is BaseEdit active)
                {
                    active.DoValidate();
                }

                CommitEditorsIn(layoutControlPaygo);
                CommitEditorsIn(layoutControlInpos);
                CommitEditorsIn(_tabHugin);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks the control tree depth-first and validates each BaseEdit found, including the root
        /// itself. Null or disposed roots are skipped, and each editor's own validation error is
        /// ignored.
        /// </summary>
        private static void CommitEditorsIn(Control root)
        {
            if (root == null || root.IsDisposed)
            {
                return;
            }

            if (root is BaseEdit edit)
            {
                try
                {
                    edit.DoValidate();
                }
                catch
                {
                }
            }

            foreach (Control child in root.Controls)
            {
                CommitEditorsIn(child);
            }
        }

        /// <summary>
        /// EditValue is preferred over Text. If EditValue is null or only spaces, the trimmed
        /// display text is returned instead; for example, a combo with a null EditValue and typed
        /// text "COM3" gives "COM3". A null editor gives an empty string.
        /// </summary>
        private static string GetEditorText(BaseEdit edit)
        {
            if (edit == null)
            {
                return string.Empty;
            }

            try
            {
                edit.DoValidate();
            }
            catch
            {
            }

            var raw = System.Convert.ToString(edit.EditValue);
            if (!string.IsNullOrWhiteSpace(raw))
            {
                return raw.Trim();
            }

            return (edit.Text ?? string.Empty).Trim();
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, trimmed. It returns an empty
        /// string when the array is null or when all values are blank.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
            {
                return string.Empty;
            }

            foreach (var v in values)
            {
                if (!string.IsNullOrWhiteSpace(v))
                {
                    return v.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Trims the value, then accepts "true" and "yes" in any case, or exactly "1". For example,
        /// " YES " and "1" are true, while "0", "no", "on" and null are false.
        /// </summary>
        private static bool ParseBool(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            value = value.Trim();
            return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                   || value == "1"
                   || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
        }
    }
}
