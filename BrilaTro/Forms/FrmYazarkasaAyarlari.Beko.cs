/*
 * Handles the Beko connect button and status label, and builds the Hugin tab of the fiscal
 * register settings form in code, then moves its values to and from HuginPcLinkSettings.
 * EnsureHuginTabUi creates the tab's controls once and lays rows out top to bottom by advancing
 * one running y coordinate. The load, read and save methods call it first, so the editor fields
 * exist before they are touched. Test and pair first save the settings, then run the device call
 * on a pool thread and post the result back with BeginInvoke, keeping the Hugin buttons disabled
 * in between. WriteHuginFields adds the Hugin keys to a given IniFile only when Hugin data or the
 * Hugin brand is involved.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    public partial class FrmYazarkasaAyarlari
    {
        /// <summary>
        /// Returns at once when EnsureBekoActionAllowed refuses. Otherwise Connect runs
        /// synchronously on the UI thread, and the service's message is shown when non-blank; else
        /// a fallback text is chosen by the result.
        /// </summary>
        private void btnBekoConnect_Click(object sender, EventArgs e)
        {
            if (!EnsureBekoActionAllowed("Beko bağlantı"))
            {
                return;
            }

            string message;
            bool ok = BekoX30FiscalService.Instance.Connect(out message);
            // The status label is refreshed before the modal box opens, so it already shows the
            // new state while the user reads the message.
            RefreshBekoTabStatus();
            XtraMessageBox.Show(this,
                string.IsNullOrWhiteSpace(message)
                    ? (ok ? "Beko X30 bağlı." : "Bağlantı kurulamadı.")
                    : message,
                Text, System.Windows.Forms.MessageBoxButtons.OK,
                ok ? System.Windows.Forms.MessageBoxIcon.Information : System.Windows.Forms.MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Does nothing until the Beko status label exists. HasInstance is tested first, so
        /// Instance is read only when HasInstance is true; otherwise the tab counts as not
        /// connected.
        /// </summary>
        private void RefreshBekoTabStatus()
        {
            if (_lblBekoStatus == null)
            {
                return;
            }

            bool connected = BekoX30FiscalService.HasInstance && BekoX30FiscalService.Instance.IsConnected;
            _lblBekoStatus.Text = connected ? "BAĞLI" : "BAĞLI DEĞİL";
            // Green for connected and red otherwise; UseForeColor must be set for the appearance
            // colour to take effect.
            _lblBekoStatus.Appearance.ForeColor = connected ? Color.FromArgb(21, 128, 61) : Color.FromArgb(185, 28, 28);
            _lblBekoStatus.Appearance.Options.UseForeColor = true;

            // A live connection shows the device's current id; otherwise the last id kept by
            // YazarkasaIniStore is shown, and a blank value from either source becomes a dash.
            string deviceId = connected
                ? BekoX30FiscalService.Instance.DeviceId
                : BrilaTro.Services.YazarkasaIniStore.ReadBekoLastDeviceId();
            _lblBekoDeviceId.Text = string.IsNullOrWhiteSpace(deviceId) ? "—" : deviceId;
        }

        /// <summary>
        /// Can be called repeatedly. The page is created once, re-added to tabMarka if it was
        /// removed, and has its text and scrolling reasserted on every call; the controls are built
        /// only on the first call that gets past the ready flag.
        /// </summary>
        private void EnsureHuginTabUi()
        {
            if (tabMarka == null)
            {
                return;
            }

            if (_tabHugin == null)
            {
                _tabHugin = new DevExpress.XtraTab.XtraTabPage
                {
                    Name = "tabHugin",
                    Text = "Hugin",
                    AutoScroll = true
                };
            }

            if (!tabMarka.TabPages.Contains(_tabHugin))
            {
                tabMarka.TabPages.Add(_tabHugin);
            }

            _tabHugin.Text = "Hugin";
            _tabHugin.AutoScroll = true;

            if (_huginTabUiReady)
            {
                return;
            }

            // The flag is set before any control is built, so later calls skip building even if
            // this call does not finish.
            _huginTabUiReady = true;
            Font font = new Font("Segoe UI", 11.25f);
            Font valueFont = new Font("Segoe UI Semibold", 11.25f, FontStyle.Bold);
            // Two columns: captions at x 20 and values at x 210. The local functions below capture
            // y and move it down after each row.
            int captionX = 20;
            const int valueX = 210;
            int y = 20;
            Color captionColor = Color.FromArgb(80, 80, 80);

            // Both controls must already have been created at the current y. The caption is
            // centred vertically on the value: a 38 px editor with a 30 px caption puts the
            // caption 4 px lower. y then advances by the taller control's height plus a 6 px gap.
            void AddPair(Control captionControl, Control valueControl)
            {
                _tabHugin.Controls.Add(captionControl);
                _tabHugin.Controls.Add(valueControl);
                captionControl.Location = new Point(captionControl.Location.X,
                    valueControl.Location.Y + (valueControl.Height - captionControl.Height) / 2);
                y += Math.Max(captionControl.Bounds.Height, valueControl.Bounds.Height) + 6;
            }

            // The editor is created at the current y before this is called, because the caption is
            // built at the same y and AddPair then moves y past both.
            void AddRow(string caption, Control editor)
            {
                AddPair(NewHuginLabel(caption, font, captionX, y, captionColor), editor);
            }

            // The first row pairs a caption with a fixed value label that names the transport; it
            // has no editor.
            AddPair(NewHuginLabel("Bağlantı", font, captionX, y, captionColor),
                NewHuginLabel("Yerel Ağ / HTTPS REST", valueFont, valueX, y, Color.FromArgb(32, 36, 44)));

            _txtHuginIp = NewHuginText(valueX, y, 240);
            AddRow("Cihaz IP", _txtHuginIp);

            _txtHuginPort = NewHuginText(valueX, y, 90);
            // Prefilled with the default port in invariant culture; LoadHuginSettingsToUi later
            // replaces it with the stored port.
            _txtHuginPort.Text = HuginPcLinkSettings.DefaultPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
            AddRow("Port", _txtHuginPort);

            _txtHuginSoftwareId = NewHuginText(valueX, y, 240);
            AddRow("SoftwareId / VKN", _txtHuginSoftwareId);

            _txtHuginHardwareId = NewHuginText(valueX, y, 300);
            AddRow("HardwareId", _txtHuginHardwareId);

            _txtHuginSerialNo = NewHuginText(valueX, y, 240);
            // Made editable here and again in LoadHuginSettingsToUi, so the serial number can be
            // typed as well as filled in by pairing.
            _txtHuginSerialNo.Properties.ReadOnly = false;
            _txtHuginSerialNo.Enabled = true;
            AddRow("SerialNo", _txtHuginSerialNo);

            // The assignment inside the argument keeps the status label in a field for
            // SetHuginStatusLabel. The label starts in the red not-connected state.
            AddPair(NewHuginLabel("Bağlantı Durumu", font, captionX, y, captionColor),
                _lblHuginStatus = NewHuginLabel("BAĞLI DEĞİL", valueFont, valueX, y, Color.FromArgb(185, 28, 28)));
            // Adds 8 px on top of AddPair's 6 px gap to separate the buttons from the fields.
            y += 8;

            // Test, pair and save share one row at x offsets 0, 160 and 300, leaving 10 px between
            // buttons (150 wide ending at 170, next starting at 180). Each passes exactly one true
            // flag to RunHuginUiAction.
            _btnHuginTest = new SimpleButton { Text = "Bağlantı Testi", Size = new Size(150, 40), Location = new Point(captionX, y) };
            _btnHuginTest.Appearance.Font = new Font("Segoe UI Semibold", 9.75f, FontStyle.Bold);
            _btnHuginTest.Appearance.Options.UseFont = true;
            _btnHuginTest.Cursor = Cursors.Hand;
            _btnHuginTest.Click += delegate { RunHuginUiAction(true, false, false); };
            _tabHugin.Controls.Add(_btnHuginTest);

            _btnHuginPair = new SimpleButton { Text = "Eşleştir", Size = new Size(130, 40), Location = new Point(captionX + 160, y) };
            _btnHuginPair.Appearance.Font = new Font("Segoe UI Semibold", 9.75f, FontStyle.Bold);
            _btnHuginPair.Appearance.Options.UseFont = true;
            _btnHuginPair.Cursor = Cursors.Hand;
            _btnHuginPair.Click += delegate { RunHuginUiAction(false, true, false); };
            _tabHugin.Controls.Add(_btnHuginPair);

            _btnHuginSave = new SimpleButton { Text = "Ayarları Kaydet", Size = new Size(160, 40), Location = new Point(captionX + 300, y) };
            _btnHuginSave.Appearance.Font = new Font("Segoe UI Semibold", 9.75f, FontStyle.Bold);
            _btnHuginSave.Appearance.Options.UseFont = true;
            _btnHuginSave.Cursor = Cursors.Hand;
            _btnHuginSave.Click += delegate { RunHuginUiAction(false, false, true); };
            _tabHugin.Controls.Add(_btnHuginSave);

            // 52 px is the 40 px button height plus a 12 px gap; the single-button rows below
            // advance by 48 (8 px gap).
            y += 52;

            // The flat style and turning off the default look and feel let the custom red back
            // colour show instead of the skin's colours; the buttons below use the same setup.
            _btnHuginCancelOpen = new SimpleButton { Text = "Aktif Fiş İptal", Size = new Size(200, 40), Location = new Point(captionX, y) };
            _btnHuginCancelOpen.Appearance.Font = new Font("Segoe UI Semibold", 9.75f, FontStyle.Bold);
            _btnHuginCancelOpen.Appearance.ForeColor = Color.White;
            _btnHuginCancelOpen.Appearance.BackColor = Color.FromArgb(198, 40, 40);
            _btnHuginCancelOpen.Appearance.BorderColor = Color.FromArgb(198, 40, 40);
            _btnHuginCancelOpen.Appearance.Options.UseFont = true;
            _btnHuginCancelOpen.Appearance.Options.UseForeColor = true;
            _btnHuginCancelOpen.Appearance.Options.UseBackColor = true;
            _btnHuginCancelOpen.Appearance.Options.UseBorderColor = true;
            _btnHuginCancelOpen.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            _btnHuginCancelOpen.LookAndFeel.UseDefaultLookAndFeel = false;
            _btnHuginCancelOpen.Cursor = Cursors.Hand;
            // Cancelling the open receipt probes the device first and asks before it cancels.
            _btnHuginCancelOpen.Click += delegate { RunHuginCancelOpenDocument(); };
            _tabHugin.Controls.Add(_btnHuginCancelOpen);

            y += 48;

            // Prints a free-form information slip through RunHuginCustomSlip.
            _btnHuginCustomSlip = new SimpleButton { Text = "Serbest Bilgi Fişi Yazdır", Size = new Size(240, 40), Location = new Point(captionX, y) };
            _btnHuginCustomSlip.Appearance.Font = new Font("Segoe UI Semibold", 9.75f, FontStyle.Bold);
            _btnHuginCustomSlip.Appearance.ForeColor = Color.White;
            _btnHuginCustomSlip.Appearance.BackColor = Color.FromArgb(109, 40, 217);
            _btnHuginCustomSlip.Appearance.BorderColor = Color.FromArgb(109, 40, 217);
            _btnHuginCustomSlip.Appearance.Options.UseFont = true;
            _btnHuginCustomSlip.Appearance.Options.UseForeColor = true;
            _btnHuginCustomSlip.Appearance.Options.UseBackColor = true;
            _btnHuginCustomSlip.Appearance.Options.UseBorderColor = true;
            _btnHuginCustomSlip.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            _btnHuginCustomSlip.LookAndFeel.UseDefaultLookAndFeel = false;
            _btnHuginCustomSlip.Cursor = Cursors.Hand;
            _btnHuginCustomSlip.Click += delegate { RunHuginCustomSlip(); };
            _tabHugin.Controls.Add(_btnHuginCustomSlip);

            y += 48;

            // Shows the content of the last meal voucher slip through
            // ShowHuginShoppingSlipPreview.
            _btnHuginSlipPreview = new SimpleButton { Text = "Son yemek çeki içeriğini göster", Size = new Size(280, 40), Location = new Point(captionX, y) };
            _btnHuginSlipPreview.Appearance.Font = new Font("Segoe UI Semibold", 9.75f, FontStyle.Bold);
            _btnHuginSlipPreview.Appearance.ForeColor = Color.White;
            _btnHuginSlipPreview.Appearance.BackColor = Color.FromArgb(51, 65, 85);
            _btnHuginSlipPreview.Appearance.BorderColor = Color.FromArgb(51, 65, 85);
            _btnHuginSlipPreview.Appearance.Options.UseFont = true;
            _btnHuginSlipPreview.Appearance.Options.UseForeColor = true;
            _btnHuginSlipPreview.Appearance.Options.UseBackColor = true;
            _btnHuginSlipPreview.Appearance.Options.UseBorderColor = true;
            _btnHuginSlipPreview.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            _btnHuginSlipPreview.LookAndFeel.UseDefaultLookAndFeel = false;
            _btnHuginSlipPreview.Cursor = Cursors.Hand;
            _btnHuginSlipPreview.Click += delegate { ShowHuginShoppingSlipPreview(); };
            _tabHugin.Controls.Add(_btnHuginSlipPreview);

            y += 52;

            // Section heading added directly rather than through AddPair, so y is advanced by hand
            // by 28 px.
            LabelControl lblCari = NewHuginLabel("Cari Tahsilat Bilgi Fişi",
                new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold), captionX, y,
                Color.FromArgb(15, 23, 42));
            _tabHugin.Controls.Add(lblCari);
            y += 28;

            // Prints a charge-account collection information slip through RunHuginChargeAccount.
            _btnHuginChargeAccount = new SimpleButton { Text = "Cari tahsilat bilgi fişi yazdır", Size = new Size(280, 40), Location = new Point(captionX, y) };
            _btnHuginChargeAccount.Appearance.Font = new Font("Segoe UI Semibold", 9.75f, FontStyle.Bold);
            _btnHuginChargeAccount.Appearance.ForeColor = Color.White;
            _btnHuginChargeAccount.Appearance.BackColor = Color.FromArgb(15, 118, 110);
            _btnHuginChargeAccount.Appearance.BorderColor = Color.FromArgb(15, 118, 110);
            _btnHuginChargeAccount.Appearance.Options.UseFont = true;
            _btnHuginChargeAccount.Appearance.Options.UseForeColor = true;
            _btnHuginChargeAccount.Appearance.Options.UseBackColor = true;
            _btnHuginChargeAccount.Appearance.Options.UseBorderColor = true;
            _btnHuginChargeAccount.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            _btnHuginChargeAccount.LookAndFeel.UseDefaultLookAndFeel = false;
            _btnHuginChargeAccount.Cursor = Cursors.Hand;
            _btnHuginChargeAccount.Click += delegate { RunHuginChargeAccount(); };
            _tabHugin.Controls.Add(_btnHuginChargeAccount);

            y += 56;

            // The hint wraps. Its height is measured with word breaks at 700 px, while the label
            // is 720 px wide and 8 px taller, leaving margin so wrapped lines are not clipped.
            // Auto sizing is off, so this measured size is what counts.
            Font hintFont = new Font("Segoe UI", 9f);
            string hintText =
                "Hugin PC Link, cihazın yerel IP adresine HTTPS REST API üzerinden bağlanır." + Environment.NewLine +
                "Bilgisayar ve Hugin POS aynı yerel ağda olmalıdır. Port varsayılanı 4443." + Environment.NewLine +
                "Serbest fiş resmi gövdesi yalnızca {\"docCategory\":\"CUSTOM\"} şeklindedir. Ürün satırlı bilgi fişi şeması belgelenmediği için Hugin'e gönderilmez.";
            LabelControl hint = new LabelControl
            {
                Text = hintText,
                Location = new Point(captionX, y),
                AutoSizeMode = LabelAutoSizeMode.None
            };
            hint.Appearance.Font = hintFont;
            hint.Appearance.ForeColor = Color.FromArgb(90, 90, 98);
            hint.Appearance.Options.UseFont = true;
            hint.Appearance.Options.UseForeColor = true;
            hint.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            System.Drawing.Size hintMeasured = System.Windows.Forms.TextRenderer.MeasureText(
                hintText, hintFont, new System.Drawing.Size(700, int.MaxValue),
                System.Windows.Forms.TextFormatFlags.WordBreak);
            hint.Size = new Size(720, hintMeasured.Height + 8);
            _tabHugin.Controls.Add(hint);

            // Called last, once every control has been added to the tab.
            BrilaTro.Services.FormWorkingAreaFit.EnableVerticalScroll(_tabHugin);
        }

        /// <summary>
        /// Builds an unparented label of fixed size: one line, no padding, measured, then 18 px
        /// wider and 6 px taller, with a minimum height of 24. Wrapping and trimming are off so the
        /// text is not cut with an ellipsis. The caller adds it to the tab.
        /// </summary>
        private static LabelControl NewHuginLabel(string text, Font font, int x, int y, Color color)
        {
            LabelControl label = new LabelControl
            {
                Text = text,
                Location = new Point(x, y),
                AutoSizeMode = LabelAutoSizeMode.None
            };
            label.Appearance.Font = font;
            label.Appearance.ForeColor = color;
            label.Appearance.Options.UseFont = true;
            label.Appearance.Options.UseForeColor = true;
            label.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            label.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.None;
            System.Drawing.Size measured = System.Windows.Forms.TextRenderer.MeasureText(
                text, font, new System.Drawing.Size(int.MaxValue, int.MaxValue),
                System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.NoPadding);
            label.Size = new Size(measured.Width + 18, System.Math.Max(measured.Height + 6, 24));
            return label;
        }

        /// <summary>
        /// Editor height comes from measuring "Ag", which has both tall and descending letters:
        /// measured height plus 16, but never under 38. AutoHeight is off so this fixed height
        /// holds, and the text is centred vertically. Each editor gets its own Font instance.
        /// </summary>
        private static TextEdit NewHuginText(int x, int y, int width)
        {
            Font font = new Font("Segoe UI", 11.25f);
            int measuredHeight = System.Windows.Forms.TextRenderer.MeasureText("Ag", font).Height;
            int editorHeight = System.Math.Max(38, measuredHeight + 16);
            TextEdit edit = new TextEdit
            {
                Location = new Point(x, y),
                Size = new Size(width, editorHeight),
                Font = font
            };
            edit.Properties.AutoHeight = false;
            edit.Properties.Appearance.Font = font;
            edit.Properties.Appearance.Options.UseFont = true;
            edit.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            edit.Properties.Appearance.Options.UseTextOptions = true;
            return edit;
        }

        /// <summary>
        /// Builds the tab if needed, then fills every existing editor from the stored settings,
        /// turning null strings into empty ones. The status label follows
        /// HuginPcLinkConnection.IsConnected.
        /// </summary>
        private void LoadHuginSettingsToUi()
        {
            EnsureHuginTabUi();
            HuginPcLinkSettings loaded = BrilaTro.Services.HuginPcLinkSettings.Load();
            if (_txtHuginIp != null) _txtHuginIp.Text = loaded.DeviceIp ?? "";
            if (_txtHuginPort != null) _txtHuginPort.Text = loaded.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (_txtHuginSoftwareId != null) _txtHuginSoftwareId.Text = loaded.SoftwareId ?? "";
            if (_txtHuginHardwareId != null) _txtHuginHardwareId.Text = loaded.HardwareId ?? "";
            if (_txtHuginSerialNo != null)
            {
                _txtHuginSerialNo.Properties.ReadOnly = false;
                _txtHuginSerialNo.Enabled = true;
                _txtHuginSerialNo.Text = loaded.SerialNo ?? "";
            }
            SetHuginStatusLabel(HuginPcLinkConnection.IsConnected);
        }

        /// <summary>
        /// Any editor not yet created is read as an empty string. The HardwareId editor is then
        /// rewritten with the value FromFields produced, so the screen matches what will be saved.
        /// </summary>
        private HuginPcLinkSettings ReadHuginSettingsFromUi()
        {
            EnsureHuginTabUi();
            HuginPcLinkSettings s = HuginPcLinkSettings.FromFields(
                _txtHuginIp != null ? _txtHuginIp.Text : "",
                _txtHuginPort != null ? _txtHuginPort.Text : "",
                _txtHuginSoftwareId != null ? _txtHuginSoftwareId.Text : "",
                _txtHuginHardwareId != null ? _txtHuginHardwareId.Text : "",
                _txtHuginSerialNo != null ? _txtHuginSerialNo.Text : "");
            if (_txtHuginHardwareId != null)
            {
                _txtHuginHardwareId.Text = s.HardwareId ?? "";
            }
            return s;
        }

        /// <summary>
        /// CommitOpenEditors runs before the fields are read; the result is then persisted through
        /// HuginPcLinkSettings.Save.
        /// </summary>
        private void SaveHuginSettingsFromUi()
        {
            CommitOpenEditors();
            HuginPcLinkSettings settings = ReadHuginSettingsFromUi();
            BrilaTro.Services.HuginPcLinkSettings.Save(settings);
        }

        /// <summary>
        /// Returns when there is no ini or the Hugin tab was never built. Writes only if the ini
        /// already has a DEVICEIP, SOFTWAREID or SERIALNO key in the Hugin section, one of those
        /// three fields is non-blank, or Hugin is the selected brand. For example, another brand
        /// with empty fields and no keys writes nothing; port and HardwareId alone never trigger a
        /// write.
        /// </summary>
        private void WriteHuginFields(IniFile ini)
        {
            if (ini == null || _txtHuginIp == null)
            {
                return;
            }
            HuginPcLinkSettings settings = ReadHuginSettingsFromUi();
            bool hasHuginKeys = ini.HasKey("Hugin", "DEVICEIP")
                || ini.HasKey("Hugin", "SOFTWAREID")
                || ini.HasKey("Hugin", "SERIALNO");
            bool hasHuginValues = !string.IsNullOrWhiteSpace(settings.DeviceIp)
                || !string.IsNullOrWhiteSpace(settings.SoftwareId)
                || !string.IsNullOrWhiteSpace(settings.SerialNo);
            if (!hasHuginKeys && !hasHuginValues && !BrilaTro.Services.YazarkasaIniStore.IsHuginBrand(SelectedBrand()))
            {
                return;
            }
            BrilaTro.Services.HuginPcLinkSettings.Apply(ini, settings);
        }

        /// <summary>
        /// The state is kept in _huginLastConnected even when the label does not exist yet, so the
        /// save-only path can show it again later.
        /// </summary>
        private void SetHuginStatusLabel(bool connected)
        {
            _huginLastConnected = connected;
            if (_lblHuginStatus == null)
            {
                return;
            }
            _lblHuginStatus.Text = connected ? "BAĞLI" : "BAĞLI DEĞİL";
            _lblHuginStatus.Appearance.ForeColor = connected ? Color.FromArgb(21, 128, 61) : Color.FromArgb(185, 28, 28);
            _lblHuginStatus.Appearance.Options.UseForeColor = true;
        }

        /// <summary>
        /// Shows a warning and returns false if the register is not marked as in use, then if the
        /// selected brand is not Hugin, checked in that order.
        /// </summary>
        private bool EnsureHuginActionAllowed(string actionName)
        {
            if (!chkYazarkasaEnabled.Checked)
            {
                XtraMessageBox.Show(this, actionName + " için önce \"Yazarkasa Kullanılıyor\" seçeneğini işaretleyin.", Text,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return false;
            }

            if (!BrilaTro.Services.YazarkasaIniStore.IsHuginBrand(SelectedBrand()))
            {
                XtraMessageBox.Show(this, actionName + " yalnızca Marka = Hugin iken kullanılabilir.", Text,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only test and pair are gated by EnsureHuginActionAllowed, so saving works for any brand.
        /// Settings are saved on every path.
        /// </summary>
        private void RunHuginUiAction(bool test, bool pair, bool save)
        {
            if ((test || pair) && !EnsureHuginActionAllowed(test ? "Bağlantı Testi" : "Eşleştir"))
            {
                return;
            }

            // Ayarlar önce kaydedilir; ağ çağrısı UI thread'ini kilitlemesin diye arka planda yapılır.
            SaveHuginSettingsFromUi();
            // Save-only path: no device call, and the label is reset to the last known connection
            // state.
            if (save && !test && !pair)
            {
                SetHuginStatusLabel(_huginLastConnected);
                XtraMessageBox.Show(this, "Hugin ayarları kaydedildi.", Text,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            // The buttons stay disabled until the posted callback re-enables them, so a second
            // action cannot start while a call is running.
            SetHuginButtonsEnabled(false);
            // Pair may return a serial number; otherwise TryConnect is used. Any exception becomes
            // the message text and ok stays false.
            System.Threading.Tasks.Task.Run(delegate
            {
                string message = "";
                bool ok = false;
                string serial = null;
                try
                {
                    if (pair)
                    {
                        ok = BrilaTro.Services.HuginPcLinkConnection.Pair(out serial, out message);
                    }
                    else
                    {
                        ok = BrilaTro.Services.HuginPcLinkConnection.TryConnect(out message);
                    }
                }
                catch (Exception ex)
                {
                    message = ex.Message;
                }

                // BeginInvoke hands the result back to the UI thread. The IsDisposed check covers
                // a form closed during the call, and the outer catch discards any exception from
                // BeginInvoke so the pool task ends quietly.
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        if (IsDisposed)
                        {
                            return;
                        }
                        SetHuginButtonsEnabled(true);
                        // Only pairing fills the serial. It is shown in the editor but not saved
                        // here; the next save or test writes it.
                        if (!string.IsNullOrWhiteSpace(serial) && _txtHuginSerialNo != null)
                        {
                            _txtHuginSerialNo.Text = serial;
                        }
                        SetHuginStatusLabel(ok);
                        // Only a successful connection test publishes the online state; a
                        // successful pair does not.
                        if (ok && !pair)
                        {
                            PublishHuginFiscalOnline();
                        }
                        XtraMessageBox.Show(this, string.IsNullOrWhiteSpace(message) ? (ok ? "Hugin bağlı." : "Hugin cihaza ulaşılamadı.") : message, Text,
                            System.Windows.Forms.MessageBoxButtons.OK, ok ? System.Windows.Forms.MessageBoxIcon.Information : System.Windows.Forms.MessageBoxIcon.Warning);
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Null checks let this run before the tab has been built; all seven Hugin buttons are
        /// toggled together.
        /// </summary>
        private void SetHuginButtonsEnabled(bool enabled)
        {
            if (_btnHuginTest != null) _btnHuginTest.Enabled = enabled;
            if (_btnHuginPair != null) _btnHuginPair.Enabled = enabled;
            if (_btnHuginSave != null) _btnHuginSave.Enabled = enabled;
            if (_btnHuginCancelOpen != null) _btnHuginCancelOpen.Enabled = enabled;
            if (_btnHuginCustomSlip != null) _btnHuginCustomSlip.Enabled = enabled;
            if (_btnHuginSlipPreview != null) _btnHuginSlipPreview.Enabled = enabled;
            if (_btnHuginChargeAccount != null) _btnHuginChargeAccount.Enabled = enabled;
        }
    }
}
