/*
 * Edits fiscal cash-register settings for several device brands in one tabbed form and lets the
 * user run device actions from it. On Load, the brand tabs' controls are built before LoadSettings
 * fills every editor. Each value is taken from the INI store first, then from app-wide effective
 * settings, then from a literal default. The brand combo picks which device service the X/Z report
 * buttons and the connect actions call, and guard methods check the enable checkbox and the brand
 * before any device call. Device work runs on a worker thread while the form is disabled, and
 * results come back to the UI thread through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraLayout;
using DevExpress.XtraTab;
using BrilaTro.Services;
using BrilaTro.Services.Pavo;

namespace BrilaTro.Forms
{
    public partial class FrmYazarkasaAyarlari : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// The shared service instance is fetched on first access and cached in _paygo, so later
        /// reads return the same reference.
        /// </summary>
        private PaygoFiscalService Paygo
        {
            get
            {
                if (_paygo == null) _paygo = PaygoFiscalService.Instance;
                return _paygo;
            }
        }

        private PaygoFiscalService _paygo;
        private readonly AppSettingsService _settings = new AppSettingsService();

        // Beko X30 / X35K sekmesi kontrolleri
        private LabelControl _lblBekoModel;
        private LabelControl _lblBekoConnection;
        private LabelControl _lblBekoStatus;
        private LabelControl _lblBekoDeviceId;
        private SimpleButton _btnBekoConnect;
        private SimpleButton _btnBekoTest;
        private bool _bekoTabUiReady;

        // Hugin sekmesi kontrolleri
        private XtraTabPage _tabHugin;
        private bool _huginTabUiReady;
        private TextEdit _txtHuginIp;
        private TextEdit _txtHuginPort;
        private TextEdit _txtHuginSoftwareId;
        private TextEdit _txtHuginHardwareId;
        private TextEdit _txtHuginSerialNo;
        private LabelControl _lblHuginStatus;
        private SimpleButton _btnHuginTest;
        private SimpleButton _btnHuginPair;
        private SimpleButton _btnHuginSave;
        private SimpleButton _btnHuginCancelOpen;
        private SimpleButton _btnHuginCustomSlip;
        private SimpleButton _btnHuginSlipPreview;
        private SimpleButton _btnHuginChargeAccount;
        private bool _huginLastConnected;
        private int _huginCustomBusy;
        private int _huginChargeBusy;
        private int _huginCancelBusy;

        // Tasarımcı kontrolleri
        private System.ComponentModel.IContainer components;
        private PanelControl pnlTop;
        private LabelControl lblTitle;
        private SimpleButton btnKapat;
        private PanelControl pnlMain;
        private XtraTabControl tabMarka;
        private XtraTabPage tabPaygo;
        private LayoutControl layoutControlPaygo;
        private ComboBoxEdit cmbPaygoConnectionType;
        private ComboBoxEdit cboPaygoPort;
        private PanelControl pnlPaygoSerialActions;
        private SimpleButton btnPaygoRefreshPorts;
        private SimpleButton btnPaygoOpenPort;
        private SimpleButton btnPaygoClosePort;
        private TextEdit txtPaygoIp;
        private TextEdit txtPaygoPort;
        private PanelControl pnlPaygoTcpActions;
        private SimpleButton btnPaygoConnect;
        private SimpleButton btnPaygoDisconnect;
        private TextEdit txtPaygoSicil;
        private ComboBoxEdit cmbPaygoCashierId;
        private TextEdit txtPaygoCashierPwd;
        private CheckEdit chkYazarkasaEnabled;
        private ComboBoxEdit cmbMarka;
        private LayoutControlGroup RootPaygo;
        private EmptySpaceItem emptySpacePaygo;
        private LayoutControlItem lciPaygoConnectionType;
        private LayoutControlItem lciPaygoSerialPort;
        private LayoutControlItem lciPaygoSerialActions;
        private LayoutControlItem lciPaygoIp;
        private LayoutControlItem lciPaygoPort;
        private LayoutControlItem lciPaygoTcpActions;
        private LayoutControlItem lciPaygoSicil;
        private LayoutControlItem lciPaygoCashierId;
        private LayoutControlItem lciPaygoCashierPwd;
        private LayoutControlItem lciYazarkasaEnabled;
        private LayoutControlItem lciMarka;
        private LayoutControlItem lciPaygoPair;
        private PanelControl pnlPaygoFiscalActions;
        private SimpleButton btnPaygoPair;
        private SimpleButton btnPaygoCashierLogin;
        private SimpleButton btnPaygoCashierLogout;
        private SimpleButton btnPaygoReceiptCancel;
        private XtraTabPage tabInpos;
        private LayoutControl layoutControlInpos;
        private TextEdit txtInposIp;
        private TextEdit txtInposPort;
        private TextEdit txtInposSicilNo;
        private TextEdit txtInposUygulamaNo;
        private SimpleButton btnInposConnect;
        private LayoutControlItem lciInposConnect;
        private LayoutControlGroup RootInpos;
        private EmptySpaceItem emptySpaceInpos;
        private LayoutControlItem lciInposIp;
        private LayoutControlItem lciInposPort;
        private LayoutControlItem lciInposSicilNo;
        private LayoutControlItem lciInposUygulamaNo;
        private XtraTabPage tabBekoX30;
        private LabelControl lblBekoInfo;
        private PanelControl pnlMainFooter;
        private SimpleButton btnSave;

        // Pavo sekmesi kontrolleri
        private XtraTabPage _tabPavo;
        private bool _pavoTabUiReady;
        private TextEdit _txtPavoSerial;
        private TextEdit _txtPavoIp;
        private ComboBoxEdit _cmbPavoScheme;
        private System.Windows.Forms.Label _lblPavoBadge;
        private System.Windows.Forms.Label _lblPavoStatus;
        private System.Windows.Forms.Label _lblPavoPairing;
        private System.Windows.Forms.Label _lblPavoSerialValue;
        private System.Windows.Forms.Label _lblPavoIpValue;
        private System.Windows.Forms.Label _lblPavoProtocolValue;
        private System.Windows.Forms.Label _lblPavoSequenceValue;
        private System.Windows.Forms.Label _lblPavoLastTxnValue;
        private SimpleButton _btnPavoTest;
        private SimpleButton _btnPavoPair;
        private SimpleButton _btnPavoTestNakit;
        private SimpleButton _btnPavoTestKart;
        private SimpleButton _btnPavoTestYemek;
        private SimpleButton _btnPavoTestParcali;
        private SimpleButton _btnPavoTestIptal;
        private SimpleButton _btnPavoTestSorgula;
        private SimpleButton _btnPavoCloudSuccess;
        private SimpleButton _btnPavoCloudFail;
        private CheckEdit _chkPavoInvoice;
        private bool _pavoManualBusy;
        /// <summary>
        /// Marked volatile so a read on any thread sees the latest written value without a lock.
        /// </summary>
        private volatile bool _pavoManualSaleOpen;
        private PavoRestSaleEngine _pavoManualEngine;

        // ProPay sekmesi kontrolleri
        private XtraTabPage _tabProPay;
        private bool _proPayTabUiReady;
        private TextEdit _txtProPayIp;
        private TextEdit _txtProPayPort;
        private TextEdit _txtProPayDeviceName;
        private TextEdit _txtProPayMac;
        private TextEdit _txtProPayCashierName;
        private TextEdit _txtProPayCashierPassword;
        private LabelControl _lblProPayStatusValue;
        private LabelControl _lblProPaySerialValue;
        private LabelControl _lblProPayUrlValue;
        private SimpleButton _btnProPaySave;
        private SimpleButton _btnProPayPair;
        private SimpleButton _btnProPayTest;

        /// <summary>Hugin bağlantı durumu değişince etiketi UI iş parçacığında günceller.</summary>
        private void OnHuginStatusChanged(bool connected)
        {
            // Returns early once the form is disposed, so no label is touched and nothing is
            // queued on a dead form.
            if (IsDisposed) return;
            // When called off the UI thread, the label update is queued to the UI thread with
            // BeginInvoke instead of touching the control from the calling thread.
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        // Disposal is checked again because the form can close between queueing
                        // and running the update.
                        if (!IsDisposed) SetHuginStatusLabel(connected);
                    }));
                }
                catch
                {
                    /* hidden / handle engelleri göz ardı */
                }
                // Without this return the label would also be set from the calling thread.
                return;
            }

            SetHuginStatusLabel(connected);
        }

        public FrmYazarkasaAyarlari()
        {
            InitializeComponent();
            // X / Z raporu: formda seçili markanın yazarkasasında; Kapat'ın solunda, onun biçiminde.
            foreach (bool isZ in new[] { false, true })
            {
                // Each button copies the Close button's size and anchor and sits to its left with
                // a 10 px gap. For example, with Close at Left 900 and Width 100, Z lands at 900 -
                // 110 = 790 and X at 900 - 220 = 680, so the order reads X, Z, Close.
                var report = new SimpleButton { Text = isZ ? "Z Raporu" : "X Raporu", Anchor = btnKapat.Anchor, Size = btnKapat.Size, Cursor = Cursors.Hand,
                    Location = new Point(btnKapat.Left - (isZ ? 1 : 2) * (btnKapat.Width + 10), btnKapat.Top) };
                report.Appearance.Font = btnKapat.Appearance.Font;
                report.Appearance.Options.UseFont = true;
                // isZ is the foreach variable, so each click handler captures its own value; one
                // button runs the X report and the other the Z report.
                report.Click += delegate { RunFiscalReport(isZ); };
                pnlTop.Controls.Add(report);
            }
            // ================================
            // FOOTER BUTONLARINI GARANTİ EKRANA OTUR
            // ================================
            pnlMainFooter.Resize += (s, e) => LayoutFooterButtons();
            // Called once directly so the Save button fills the footer from the start, not only
            // after the first Resize.
            LayoutFooterButtons();

            if (tabMarka != null)
            {
                tabMarka.SelectedPageChanged += (_, __) => RefreshActiveTabScroll();
            }

            // The event is static, so it holds a reference to this form until the handler is
            // removed on FormClosed. Without that removal, a closed form would keep receiving
            // status calls.
            HuginPcLinkConnection.StatusChanged += OnHuginStatusChanged;
            FormClosed += (_, __) =>
            {
                HuginPcLinkConnection.StatusChanged -= OnHuginStatusChanged;
            };

            FormWorkingAreaFit.Attach(this);
        }

        /// <summary>
        /// Runs the X or Z report of the brand chosen in the form off the UI thread and shows its
        /// result; a Z report closes the fiscal day, so it is confirmed first.
        /// </summary>
        private void RunFiscalReport(bool isZ)
        {
            string title = isZ ? "Z Raporu" : "X Raporu";
            if (!chkYazarkasaEnabled.Checked)
            {
                XtraMessageBox.Show(this, title + " için önce \"Yazarkasa Kullanılıyor\" seçeneğini işaretleyin.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The brand is read on the UI thread before Task.Run, because the combo must not be
            // read from the worker thread.
            string brand = SelectedBrand();
            // The confirmation defaults to No (Button2), so pressing Enter cannot close the fiscal
            // day by accident.
            if (isZ && XtraMessageBox.Show(this, "Z raporu alınsın mı? Mali gün kapanır; bu işlem geri alınamaz.", title,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            // The form stays disabled until the worker posts its result back, which blocks a
            // second report while one is running.
            Enabled = false;
            Task.Run(() =>
            {
                string message;
                bool ok;
                // Any exception becomes a failed result with its message, so the UI callback still
                // runs and re-enables the form.
                try { ok = RunBrandReport(brand, isZ, out message); }
                catch (Exception ex) { ok = false; message = ex.Message; }
                try
                {
                    // The result is posted back to the UI thread. The try swallows the exception
                    // BeginInvoke throws when the form's handle is already gone.
                    BeginInvoke((Action)(() =>
                    {
                        if (IsDisposed) return;
                        Enabled = true;
                        XtraMessageBox.Show(this, message, title, MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    }));
                }
                catch { }
            });
        }

        /// <summary>The X or Z report through the brand's own device service; false with the reason when it fails.</summary>
        internal static bool RunBrandReport(string brand, bool isZ, out string message)
        {
            // This generic success text is used for brands whose result only carries an error
            // message on failure.
            string sent = (isZ ? "Z" : "X") + " raporu yazarkasaya gönderildi.";
            // Brands are tested in a fixed order and the first match handles the report; the
            // others are not tried.
            if (YazarkasaIniStore.IsHuginBrand(brand))
            {
                var r = isZ ? HuginPcLinkReports.PrintZ() : HuginPcLinkReports.PrintX();
                message = r.Success ? sent : r.ErrorMessage;
                return r.Success;
            }
            if (YazarkasaIniStore.IsPavoBrand(brand))
            {
                var r = PavoSaleHelper.ExecuteReport(isZ, PavoRestIniSettings.Load());
                message = r.Message;
                return r.Success;
            }
            if (YazarkasaIniStore.IsProPayBrand(brand))
            {
                // Waits synchronously on the async report. RunFiscalReport calls this from a
                // Task.Run worker, so that path does not block the UI thread.
                var r = BrilaTro.Services.ProPay.ProPaySaleService.ExecuteReportAsync(isZ).GetAwaiter().GetResult();
                message = r.Success ? sent : r.ErrorMessage;
                return r.Success;
            }
            if (YazarkasaIniStore.IsPaygoBrand(brand))
            {
                var r = isZ ? PaygoFiscalService.Instance.PrintZReport() : PaygoFiscalService.Instance.PrintXReport();
                // Sale mode is restored after each report call that returns, whether it succeeded
                // or not.
                PaygoFiscalService.Instance.RestoreSaleModeAfterReport();
                message = r.Message;
                return r.Ok;
            }
            if (YazarkasaIniStore.IsInposBrand(brand))
            {
                var r = isZ ? InPosFiscalService.Instance.PrintZReport() : InPosFiscalService.Instance.PrintXReport();
                InPosFiscalService.Instance.RestoreSaleModeAfterReport();
                message = r.Message;
                return r.Ok;
            }
            // Reached when no brand matches, including an empty brand when the combo has no
            // selection.
            message = "X/Z raporu için Marka Hugin, PAVO, ProPay, Paygo veya INPOS olmalıdır.";
            return false;
        }

        /// <summary>
        /// Stretches the Save button to cover the whole footer client area.
        /// </summary>
        private void LayoutFooterButtons()
        {
            int footerHeight = pnlMainFooter.ClientSize.Height;
            int footerWidth = pnlMainFooter.ClientSize.Width;

            // A zero or negative width is skipped, so SetBounds is never given an empty size.
            if (footerWidth <= 0)
                return;

            btnSave.SetBounds(0, 0, footerWidth, footerHeight);
        }

        private void RefreshActiveTabScroll()
        {
            // On each tab switch, vertical scrolling is enabled on the new page and its scroll
            // position is reset to the top. A failure to set the position is ignored.
            var p = tabMarka?.SelectedTabPage;
            if (p == null) return;
            FormWorkingAreaFit.EnableVerticalScroll(p);
            try { p.AutoScrollPosition = new Point(0, 0); } catch { }
        }

        /// <summary>
        /// The tab UIs are built before LoadSettings because LoadSettings fills their editors
        /// through the Load*SettingsToUi calls. The status tab is refreshed only after the settings
        /// are in place.
        /// </summary>
        private void FrmYazarkasaAyarlari_Load(object sender, EventArgs e)
        {
            RefreshSerialPorts();
            EnsureHuginTabUi();
            EnsurePavoTabUi();
            EnsureProPayTabUi();
            LoadSettings();
            EnsureBekoTabUi();
            RefreshBekoTabStatus();
            RefreshActiveTabScroll();
        }

        #region Ortak guards

        /// <summary>
        /// Both conditions must hold: the enable checkbox is checked and the selected brand
        /// normalizes to this brand. Each failure shows a warning naming actionName and returns
        /// false.
        /// </summary>
        private bool EnsurePaygoActionAllowed(string actionName)
        {
            if (!chkYazarkasaEnabled.Checked)
            {
                XtraMessageBox.Show(this,
                    actionName + " için önce \"Yazarkasa Kullanılıyor\" seçeneğini işaretleyin.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (!YazarkasaIniStore.IsPaygoBrand(SelectedBrand()))
            {
                XtraMessageBox.Show(this,
                    actionName + " yalnızca Marka = PAYGO iken kullanılabilir.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same two checks as the guard above, for the other brand: the enable checkbox, then the
        /// selected brand, each with its own warning.
        /// </summary>
        private bool EnsureInposActionAllowed(string actionName)
        {
            if (!chkYazarkasaEnabled.Checked)
            {
                XtraMessageBox.Show(this,
                    actionName + " için önce \"Yazarkasa Kullanılıyor\" seçeneğini işaretleyin.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (!YazarkasaIniStore.IsInposBrand(SelectedBrand()))
            {
                XtraMessageBox.Show(this,
                    actionName + " yalnızca Marka = INPOS iken kullanılabilir.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }

        #endregion

        #region INPOS

        private void btnInposConnect_Click(object sender, EventArgs e)
        {
            if (!EnsureInposActionAllowed("Connect"))
            {
                return;
            }

            string ip;
            ushort port;
            string sicil;
            uint appNo;
            // Connection values come from the INI first. The on-screen fields are used only when
            // that read fails, and the read's detail text is shown if those fields are also
            // incomplete.
            if (!YazarkasaIniStore.TryReadInposConnection(out ip, out port, out sicil, out appNo,
                out string detail))
            {
                // INI okunamazsa ekrandaki alanlar kullanılır
                ip = (txtInposIp.Text ?? string.Empty).Trim();
                var portText = (txtInposPort.Text ?? string.Empty).Trim();
                sicil = (txtInposSicilNo.Text ?? string.Empty).Trim().ToUpperInvariant();
                var appText = (txtInposUygulamaNo.Text ?? string.Empty).Trim();

                if (string.IsNullOrWhiteSpace(ip) || string.IsNullOrWhiteSpace(sicil) || string.IsNullOrWhiteSpace(appText))
                {
                    XtraMessageBox.Show(this,
                        detail ?? "INPOS ayarları eksik (IP, sicil no, uygulama no).",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // ushort parsing rejects negatives and values above 65535 (for example "70000"),
                // and port 0 is rejected separately.
                if (!ushort.TryParse(portText, out port) || port == 0)
                {
                    XtraMessageBox.Show(this, "INPOS port geçersiz.", Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // An application number of 0 or any non-numeric text is refused.
                if (!uint.TryParse(appText, out appNo) || appNo == 0)
                {
                    XtraMessageBox.Show(this, "INPOS uygulama no geçersiz.", Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // Normalized again because the INI path skips the screen-field trimming. For example,
            // " ab12... " becomes upper-case and trimmed before the 12-character length check.
            sicil = (sicil ?? string.Empty).Trim().ToUpperInvariant();
            if (sicil.Length != 12)
            {
                XtraMessageBox.Show(this,
                    "INPOS sicil no 12 haneli olmalıdır.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var inpos = InPosFiscalService.Instance;
            inpos.ApplySettings(sicil, ip, port, 5000u, appNo);

            // The form is disabled for the whole modal wait and re-enabled after the result
            // message is shown.
            Enabled = false;

            using (var wait = new YazarkasaConnectingForm("INPOS"))
            {
                wait.SetBrand("INPOS");
                wait.SetStatus("Yazarkasaya bağlanılıyor...");
                // The connect call starts only after the wait dialog is shown, so the result is
                // posted to a dialog that already exists on screen.
                wait.Shown += (_, __) =>
                {
                    Task.Run(() =>
                    {
                        try
                        {
                            var result = inpos.Connect();
                            wait.SafeInvoke(() => wait.Complete(result));
                        }
                        catch (Exception ex)
                        {
                            wait.SafeInvoke(() => wait.Fail(ex));
                        }
                    });
                };

                // Returns when the wait dialog closes. Its ConnectError and ConnectResult are then
                // read to choose one of three messages.
                wait.ShowDialog(this);

                // Precedence: an exception gives an error box, an Ok result gives an info box, and
                // anything else (a null or failed result) gives a warning. The warning uses the
                // result's text when present, otherwise a generic hint.
                if (wait.ConnectError != null)
                {
                    XtraMessageBox.Show(this,
                        "INPOS bağlantı hatası:" + Environment.NewLine + wait.ConnectError.Message,
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else if (wait.ConnectResult != null && wait.ConnectResult.Ok)
                {
                    XtraMessageBox.Show(this,
                        wait.ConnectResult.Message ?? "INPOS bağlantısı başarılı.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    XtraMessageBox.Show(this,
                        wait.ConnectResult != null && !string.IsNullOrWhiteSpace(wait.ConnectResult.Message)
                            ? wait.ConnectResult.Message
                            : "Yazarkasaya bağlanılamadı. IP, sicil no, uygulama no ve cihaz bağlantısını kontrol edin.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            Enabled = true;
        }

        #endregion

        #region Serial port helpers

        private bool IsPaygoSerialSelected()
        {
            // Case-insensitive match against "SERIAL". A null EditValue converts to an empty
            // string and counts as TCP.
            return string.Equals(Convert.ToString(cmbPaygoConnectionType.EditValue), "SERIAL", StringComparison.OrdinalIgnoreCase);
        }

        private void RefreshSerialPorts()
        {
            // The current text is kept across the refresh. If that port is no longer listed (for
            // example an unplugged adapter), it is added back so the stored value is not lost.
            string current = cboPaygoPort.Text;
            cboPaygoPort.Properties.Items.Clear();
            try
            {
                string[] names = SerialPort.GetPortNames();
                for (int i = 0; i < names.Length; i++) cboPaygoPort.Properties.Items.Add(names[i]);
            }
            catch { }
            // If GetPortNames throws, the list stays empty apart from the re-added current value.
            if (!string.IsNullOrWhiteSpace(current))
            {
                if (!cboPaygoPort.Properties.Items.Contains(current)) cboPaygoPort.Properties.Items.Add(current);
                cboPaygoPort.Text = current;
            }
        }

        #endregion

        #region LoadSettings / helpers

        /// <summary>
        /// Each field follows the same precedence through FirstNonEmpty: the INI value, then the
        /// effective app setting, then a literal default where one is given.
        /// </summary>
        private void LoadSettings()
        {
            // Runs before Open so that reads below find a file with defaults rather than a missing
            // one.
            YazarkasaIniStore.EnsureDefaultsIfMissing();
            var ini = YazarkasaIniStore.Open();
            IReadOnlyDictionary<string, string> all = _settings.GetAllEffective();

            string activeBrand = ini.Read("General", "ActiveBrand", "");
            YazarkasaIniStore.LogBrand("LOAD", activeBrand, activeBrand,
                "file=" + YazarkasaIniStore.FilePath + " key=General.ActiveBrand enabled=" + ini.Read("General", "Enabled", ""));
            // A missing or empty Enabled key falls back to "false", so the checkbox starts
            // unchecked.
            chkYazarkasaEnabled.Checked = ParseBool(FirstNonEmpty(
                ini.Read("General", "Enabled", ""), "false"));
            chkYazarkasaEnabled.EditValue = chkYazarkasaEnabled.Checked;
            // Marka alanı tamamen INI'den; boş = hiçbiri seçili (INPOS/PAYGO varsayılanı yok)
            if (string.IsNullOrWhiteSpace(activeBrand))
            {
                cmbMarka.EditValue = null;
                cmbMarka.SelectedIndex = -1;
            }
            else
            {
                SelectBrandCombo(activeBrand);
            }

            // "COM" and "SERIAL" both select the serial option. Any other value, including unknown
            // text, selects TCP; an empty INI and empty setting fall through to "TCP".
            string connType = FirstNonEmpty(ini.Read("Paygo", "ConnectionType", ""), all["FiscalConnectionType"], "TCP");
            if (string.Equals(connType, "COM", StringComparison.OrdinalIgnoreCase) || string.Equals(connType, "SERIAL", StringComparison.OrdinalIgnoreCase))
                cmbPaygoConnectionType.EditValue = "SERIAL";
            else
                cmbPaygoConnectionType.EditValue = "TCP";

            cboPaygoPort.Text = FirstNonEmpty(ini.Read("Paygo", "Serial", ""), all["FiscalComPort"]);
            txtPaygoIp.Text = FirstNonEmpty(ini.Read("Paygo", "Ip", ""), all["Gmp3DeviceIp"]);
            txtPaygoPort.Text = FirstNonEmpty(ini.Read("Paygo", "Port", ""), "41200");
            txtPaygoSicil.Text = FirstNonEmpty(ini.Read("Paygo", "Sicil", ""), all["Gmp3DeviceId"]);
            // The cashier id and password are always reset to these fixed values and locked,
            // whatever the stored settings contain.
            cmbPaygoCashierId.EditValue = "00";
            txtPaygoCashierPwd.Text = "0000";
            cmbPaygoCashierId.Enabled = false;
            txtPaygoCashierPwd.Enabled = false;

            txtInposIp.Text = FirstNonEmpty(ini.Read("InPOS", "Ip", ""), all["InposDeviceIp"]);
            // The port defaults to 1500 and the application number to 1 only when both the INI and
            // app settings are empty.
            txtInposPort.Text = FirstNonEmpty(ini.Read("InPOS", "Port", ""), all["InposPort"], "1500");
            txtInposSicilNo.Text = FirstNonEmpty(ini.Read("InPOS", "SicilNo", ""), all["InposSerialNo"]);
            txtInposUygulamaNo.Text = FirstNonEmpty(ini.Read("InPOS", "AppNo", ""), all["InposAppNo"], "1");

            LoadHuginSettingsToUi();
            LoadPavoSettingsToUi();
            LoadProPaySettingsToUi();
        }

        /// <summary>
        /// Both the stored brand and every combo item are normalized before comparing, so spelling
        /// or case differences still match. The first matching item is selected.
        /// </summary>
        private void SelectBrandCombo(string brand)
        {
            brand = YazarkasaIniStore.NormalizeBrand(brand);
            if (string.IsNullOrEmpty(brand))
            {
                cmbMarka.EditValue = null;
                cmbMarka.SelectedIndex = -1;
                return;
            }

            for (int i = 0; i < cmbMarka.Properties.Items.Count; i++)
            {
                if (string.Equals(
                        YazarkasaIniStore.NormalizeBrand(Convert.ToString(cmbMarka.Properties.Items[i])),
                        brand,
                        StringComparison.OrdinalIgnoreCase))
                {
                    cmbMarka.SelectedIndex = i;
                    cmbMarka.EditValue = cmbMarka.Properties.Items[i];
                    return;
                }
            }

            // No item matched, so the combo is cleared rather than left on a stale brand.
            cmbMarka.EditValue = null;
            cmbMarka.SelectedIndex = -1;
        }

        /// <summary>
        /// EditValue is preferred; SelectedIndex is used only when EditValue is null or blank.
        /// Either way the result is normalized, and an empty string means no brand is chosen.
        /// </summary>
        private string SelectedBrand()
        {
            if (cmbMarka.EditValue != null && !string.IsNullOrWhiteSpace(Convert.ToString(cmbMarka.EditValue)))
                return YazarkasaIniStore.NormalizeBrand(Convert.ToString(cmbMarka.EditValue));
            if (cmbMarka.SelectedIndex >= 0 && cmbMarka.SelectedIndex < cmbMarka.Properties.Items.Count)
                return YazarkasaIniStore.NormalizeBrand(Convert.ToString(cmbMarka.Properties.Items[cmbMarka.SelectedIndex]));
            return string.Empty;
        }

        #endregion
    }
}
