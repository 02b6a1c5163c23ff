/*
 * Builds and runs the device-pairing tab inside the cash-register settings form, for a POS device
 * reached over a local REST interface. EnsurePavoTabUi creates the tab's controls once and wires
 * their buttons. It then fills the controls from stored settings through LoadPavoSettingsToUi,
 * while ReadPavoSettingsFromUi and SavePavoSettingsToCommConfig carry edits back to storage.
 * Pairing and connection checks go through RunPavoUiAction, which validates, saves, calls the
 * helper on a worker thread and hands the result back to the UI thread. RefreshPavoDeviceSummary
 * and the two label setters write the badge and summary labels from a settings object and a
 * pairing state.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraTab;
using BrilaTro.Services;
using BrilaTro.Services.Pavo;

namespace BrilaTro.Forms
{
    public partial class FrmYazarkasaAyarlari : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Can be called repeatedly. The tab page is created at most once and re-added if it was
        /// removed from tabMarka. The controls are built only on the first call that gets past the
        /// ready flag.
        /// </summary>
        private void EnsurePavoTabUi()
        {
            // Without the brand tab control there is nowhere to host the page, so nothing is built
            // and the ready flag stays false.
            if (tabMarka == null) return;
            if (_tabPavo == null)
            {
                _tabPavo = new DevExpress.XtraTab.XtraTabPage { Name = "tabPavo", Text = "PAVO" };
            }

            // Checked on every call, not just the first, so a page removed from the tab control
            // comes back even after its controls exist.
            if (!tabMarka.TabPages.Contains(_tabPavo))
            {
                tabMarka.TabPages.Add(_tabPavo);
            }
            _tabPavo.Text = "PAVO";

            // The flag is set before building, not after. LoadPavoSettingsToUi at the end calls
            // back into this method, and the early return here stops that call from building the
            // controls a second time.
            if (_pavoTabUiReady) return;
            _pavoTabUiReady = true;

            // These fonts and the caption colour are shared by every control created below, so one
            // change restyles the whole tab.
            var fontBody = new Font("Segoe UI", 10f);
            var fontSmall = new Font("Segoe UI", 9f);
            var fontBold = new Font("Segoe UI Semibold", 10.25f, FontStyle.Bold);
            var labelColor = Color.FromArgb(80, 80, 80);

            // Ten rows. The first nine size to their content and the last takes the remaining
            // height, so only the receipt group at row 9 stretches when the tab grows.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 10,
                Padding = new Padding(20, 12, 20, 12),
                AutoScroll = true
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (var i = 0; i < 9; i++) root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // Title on the left in a stretching column, with the pairing badge in an auto-sized
            // column pinned to the right.
            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                AutoSize = true,
                Margin = new Padding(0)
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            header.Controls.Add(new Label
            {
                Text = "PAVO Cihaz Eşleştirme",
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold),
                Margin = new Padding(0)
            }, 0, 0);

            // Starts as not paired. RefreshPavoDeviceSummary later rewrites its text and colour
            // from the pairing state.
            _lblPavoBadge = new Label
            {
                Text = "Eşleştirilmedi",
                AutoSize = true,
                Font = fontBold,
                ForeColor = Color.FromArgb(120, 120, 120),
                Margin = new Padding(12, 2, 0, 0)
            };
            header.Controls.Add(_lblPavoBadge, 1, 0);
            root.Controls.Add(header, 0, 0);

            root.Controls.Add(new Label
            {
                Text = "PAVO POS Local REST eşleştirmesi için cihaz bilgilerinizi girin.",
                AutoSize = true,
                Font = fontSmall,
                ForeColor = Color.FromArgb(110, 110, 118),
                Margin = new Padding(0, 2, 0, 10)
            }, 0, 1);

            root.Controls.Add(NewPavoCaption("PAVO POS Seri Numarası", fontSmall, labelColor), 0, 2);
            _txtPavoSerial = NewPavoText(fontBody);
            root.Controls.Add(_txtPavoSerial, 0, 3);

            // Caption row for the IP and scheme fields. Its 62/38 split matches ipRow below, so
            // each caption sits over its input.
            var ipArea = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                AutoSize = true,
                Margin = new Padding(0, 10, 0, 0)
            };
            ipArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62f));
            ipArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38f));
            ipArea.Controls.Add(NewPavoCaption("Cihaz IP Adresi", fontSmall, labelColor), 0, 0);
            var schemeLabel = NewPavoCaption("Bağlantı Tipi", fontSmall, labelColor);
            // The left margin lines this caption up with the combo box, which is pushed right by
            // the IP box's 12-pixel right margin.
            schemeLabel.Margin = new Padding(12, 0, 0, 0);
            ipArea.Controls.Add(schemeLabel, 1, 0);
            root.Controls.Add(ipArea, 0, 4);

            var ipRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                AutoSize = true,
                Margin = new Padding(0)
            };
            ipRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62f));
            ipRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38f));
            _txtPavoIp = NewPavoText(fontBody);
            _txtPavoIp.Margin = new Padding(0, 0, 12, 0);
            ipRow.Controls.Add(_txtPavoIp, 0, 0);

            // The scheme combo is read by index, not by text: index 0 means HTTPS and index 1
            // means HTTP in ReadPavoSettingsFromUi and LoadPavoSettingsToUi. Reordering these
            // items would swap the meaning.
            _cmbPavoScheme = new ComboBoxEdit
            {
                Dock = DockStyle.Fill,
                Font = fontBody
            };
            _cmbPavoScheme.Properties.AutoHeight = false;
            _cmbPavoScheme.Properties.Appearance.Font = fontBody;
            _cmbPavoScheme.Properties.Appearance.Options.UseFont = true;
            // Disabling free text keeps the value limited to the two listed items, so the index
            // checks elsewhere stay valid.
            _cmbPavoScheme.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            _cmbPavoScheme.Properties.Items.Add("HTTPS / 4567");
            _cmbPavoScheme.Properties.Items.Add("HTTP / 4568");
            _cmbPavoScheme.SelectedIndex = 0;
            // With AutoHeight off and the control docked to fill, this size only fixes the height.
            // Width comes from the column.
            _cmbPavoScheme.Size = new Size(10, 30);
            ipRow.Controls.Add(_cmbPavoScheme, 1, 0);
            root.Controls.Add(ipRow, 0, 5);

            var deviceActions = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                AutoSize = true,
                Margin = new Padding(0, 12, 0, 0)
            };
            deviceActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            deviceActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));

            // Both buttons share RunPavoUiAction. The flag picks pairing or a connection check,
            // and with it the helper call and the wording of the validation messages.
            _btnPavoPair = NewPavoButton("EŞLEŞTİRMEYİ BAŞLAT");
            _btnPavoPair.Margin = new Padding(0, 0, 6, 0);
            _btnPavoPair.Click += (s, e) => RunPavoUiAction(isPairing: true);
            deviceActions.Controls.Add(_btnPavoPair, 0, 0);

            _btnPavoTest = NewPavoButton("BAĞLANTIYI KONTROL ET");
            _btnPavoTest.Margin = new Padding(6, 0, 0, 0);
            _btnPavoTest.Click += (s, e) => RunPavoUiAction(isPairing: false);
            deviceActions.Controls.Add(_btnPavoTest, 1, 0);
            root.Controls.Add(deviceActions, 0, 6);

            root.Controls.Add(new Label
            {
                Text = "Cihaz Durum Özeti",
                AutoSize = true,
                Font = fontBold,
                Margin = new Padding(0, 16, 0, 6)
            }, 0, 7);

            // Four columns hold two caption/value pairs per row: caption columns size to their
            // text and the two value columns split the rest. Seven pairs fill four rows, leaving
            // the right half of the last row empty.
            var summary = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 4,
                AutoSize = true,
                Margin = new Padding(0)
            };
            summary.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            summary.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            for (var i = 0; i < 4; i++) summary.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Each call adds a caption label and returns only the value label. Those returned
            // labels are the fields RefreshPavoDeviceSummary writes to.
            _lblPavoStatus = AddPavoSummary(summary, "Bağlantı:", 0, 0, fontSmall, fontBold, labelColor);
            _lblPavoPairing = AddPavoSummary(summary, "Eşleştirme:", 2, 0, fontSmall, fontBold, labelColor);
            _lblPavoSerialValue = AddPavoSummary(summary, "Cihaz Seri No:", 0, 1, fontSmall, fontBold, labelColor);
            _lblPavoIpValue = AddPavoSummary(summary, "Cihaz IP:", 2, 1, fontSmall, fontBold, labelColor);
            _lblPavoProtocolValue = AddPavoSummary(summary, "Protokol / Port:", 0, 2, fontSmall, fontBold, labelColor);
            _lblPavoSequenceValue = AddPavoSummary(summary, "Son Sequence:", 2, 2, fontSmall, fontBold, labelColor);
            _lblPavoLastTxnValue = AddPavoSummary(summary, "Son İşlem Tarihi:", 0, 3, fontSmall, fontBold, labelColor);

            root.Controls.Add(summary, 0, 8);

            // The minimum height keeps the two rows of receipt buttons usable even when the tab is
            // too short to give this stretching row much space.
            var manualGroup = new GroupBox
            {
                Text = "Fiş İşlemleri",
                Dock = DockStyle.Fill,
                Font = fontSmall,
                Margin = new Padding(0, 16, 0, 0),
                Padding = new Padding(10),
                MinimumSize = new Size(0, 190)
            };

            var manual = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0)
            };
            manual.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            manual.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            _chkPavoInvoice = new CheckEdit
            {
                Text = "Faturalı İşlem (VKN / TCKN)",
                AutoSize = true,
                Margin = new Padding(2, 4, 0, 8)
            };
            _chkPavoInvoice.Properties.Appearance.Font = fontBody;
            _chkPavoInvoice.Properties.Appearance.Options.UseFont = true;
            manual.Controls.Add(_chkPavoInvoice, 0, 0);

            // A two-by-four grid of equal cells: four sale tests on the top row, and cancel,
            // success result, failure result and query on the bottom row.
            var receiptGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 2,
                Margin = new Padding(0)
            };
            for (var i = 0; i < 4; i++) receiptGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            for (var i = 0; i < 2; i++) receiptGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

            // The first four captions are taken by index from PavoManualTestPlan.ButtonCaptions,
            // so that array needs at least four entries. Each button's click handler below passes
            // its own payment-type string.
            _btnPavoTestNakit = NewPavoReceiptButton(PavoManualTestPlan.ButtonCaptions[0], Color.LightSkyBlue, Color.Black);
            _btnPavoTestKart = NewPavoReceiptButton(PavoManualTestPlan.ButtonCaptions[1], Color.LightGreen, Color.Black);
            _btnPavoTestParcali = NewPavoReceiptButton(PavoManualTestPlan.ButtonCaptions[2], Color.Khaki, Color.Black);
            _btnPavoTestYemek = NewPavoReceiptButton(PavoManualTestPlan.ButtonCaptions[3], Color.LightCoral, Color.Black);
            _btnPavoTestIptal = NewPavoReceiptButton("FİŞ İPTAL", Color.IndianRed, Color.White);
            _btnPavoCloudSuccess = NewPavoReceiptButton("BAŞARILI SONUÇ", Color.SeaGreen, Color.White);
            _btnPavoCloudFail = NewPavoReceiptButton("BAŞARISIZ SONUÇ", Color.Crimson, Color.White);
            _btnPavoTestSorgula = NewPavoReceiptButton("SATIŞ SORGULA", Color.SteelBlue, Color.White);

            _btnPavoTestNakit.Click += (s, e) => RunPavoManualTest("NAKIT");
            _btnPavoTestKart.Click += (s, e) => RunPavoManualTest("KREDI_KARTI");
            _btnPavoTestParcali.Click += (s, e) => RunPavoManualTest("PARCALI");
            _btnPavoTestYemek.Click += (s, e) => RunPavoManualTest("YEMEK_KARTI");
            _btnPavoTestIptal.Click += (s, e) => RunPavoManualCancel();
            _btnPavoTestSorgula.Click += (s, e) => RunPavoSaleQuery();
            // Both result buttons share one handler, and the flag says which outcome the check
            // looks for.
            _btnPavoCloudSuccess.Click += (s, e) => RunPavoManualResultCheck(wantSuccess: true);
            _btnPavoCloudFail.Click += (s, e) => RunPavoManualResultCheck(wantSuccess: false);

            receiptGrid.Controls.Add(_btnPavoTestNakit, 0, 0);
            receiptGrid.Controls.Add(_btnPavoTestKart, 1, 0);
            receiptGrid.Controls.Add(_btnPavoTestParcali, 2, 0);
            receiptGrid.Controls.Add(_btnPavoTestYemek, 3, 0);
            receiptGrid.Controls.Add(_btnPavoTestIptal, 0, 1);
            receiptGrid.Controls.Add(_btnPavoCloudSuccess, 1, 1);
            receiptGrid.Controls.Add(_btnPavoCloudFail, 2, 1);
            receiptGrid.Controls.Add(_btnPavoTestSorgula, 3, 1);
            manual.Controls.Add(receiptGrid, 0, 1);
            manualGroup.Controls.Add(manual);
            root.Controls.Add(manualGroup, 0, 9);

            // The root panel is added to the page only after it is fully built. The stored
            // settings are then loaded over the default values shown above.
            _tabPavo.Controls.Add(root);
            LoadPavoSettingsToUi();
        }

        private static Label NewPavoCaption(string text, Font font, Color color)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Font = font,
                ForeColor = color,
                Margin = new Padding(0, 0, 0, 4)
            };
        }

        /// <summary>
        /// AutoHeight is turned off so the fixed height and vertical centring apply. The 10-pixel
        /// width is only a placeholder, because docking fills the cell.
        /// </summary>
        private static TextEdit NewPavoText(Font font)
        {
            var te = new TextEdit
            {
                Dock = DockStyle.Fill,
                Font = font,
                Margin = new Padding(0)
            };
            te.Properties.AutoHeight = false;
            te.Properties.Appearance.Font = font;
            te.Properties.Appearance.Options.UseFont = true;
            te.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            te.Properties.Appearance.Options.UseTextOptions = true;
            te.Size = new Size(10, 30);
            return te;
        }

        private static SimpleButton NewPavoButton(string text)
        {
            return new SimpleButton
            {
                Text = text,
                Dock = DockStyle.Fill,
                Cursor = Cursors.Hand,
                MinimumSize = new Size(0, 40),
                Appearance = { Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold), Options = { UseFont = true } }
            };
        }

        /// <summary>
        /// HTML drawing is enabled, so captions that carry markup, such as those from
        /// ButtonCaptions, are drawn formatted instead of as literal text.
        /// </summary>
        private static SimpleButton NewPavoReceiptButton(string text, Color back, Color fore)
        {
            return new SimpleButton
            {
                Text = text,
                Dock = DockStyle.Fill,
                Cursor = Cursors.Hand,
                Margin = new Padding(4),
                MinimumSize = new Size(0, 40),
                Appearance = { BackColor = back, ForeColor = fore, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Options = { UseBackColor = true, UseForeColor = true, UseFont = true } },
                AllowHtmlDraw = DevExpress.Utils.DefaultBoolean.True
            };
        }

        /// <summary>
        /// Puts a caption at (col, row) and its value label at (col + 1, row), so callers pass even
        /// column numbers. The value label starts as a dash until a refresh fills it.
        /// </summary>
        private static Label AddPavoSummary(TableLayoutPanel panel, string caption, int col, int row, Font fontSmall, Font fontValue, Color captionColor)
        {
            panel.Controls.Add(new Label
            {
                Text = caption,
                AutoSize = true,
                Font = fontSmall,
                ForeColor = captionColor,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 3, 6, 3)
            }, col, row);

            var value = new Label
            {
                Text = "—",
                AutoSize = true,
                Font = fontValue,
                ForeColor = Color.FromArgb(60, 60, 60),
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 3, 16, 3)
            };
            panel.Controls.Add(value, col + 1, row);
            return value;
        }

        /// <summary>
        /// Calling EnsurePavoTabUi first lets this run before the tab exists. During the first
        /// build it only re-enters, hits the ready flag and returns.
        /// </summary>
        private void LoadPavoSettingsToUi()
        {
            EnsurePavoTabUi();
            var cfg = PavoRestIniSettings.Load();
            // Null stored strings become empty, so the text boxes never hold null.
            if (_txtPavoSerial != null) _txtPavoSerial.Text = cfg.SerialNumber ?? "";
            if (_txtPavoIp != null) _txtPavoIp.Text = cfg.DeviceIp ?? "";
            // Maps the stored flag to the combo order: HTTPS gives index 0 and HTTP gives index 1.
            if (_cmbPavoScheme != null) _cmbPavoScheme.SelectedIndex = cfg.UseHttps ? 0 : 1;
            // Paired if the stored flag says so, or if a fingerprint exists and at least one
            // transaction has been numbered. For example, fingerprint set with sequence 0 and flag
            // false counts as not paired.
            var paired = cfg.IsPaired || (!string.IsNullOrWhiteSpace(cfg.DeviceFingerprint) && cfg.TransactionSequence > 0);
            // The paired value is also passed as the connected flag. A paired device shows as
            // active last-known on load, and an unpaired one as passive, without contacting the
            // device.
            RefreshPavoDeviceSummary(cfg, paired,
                paired ? PavoPairingState.Paired : PavoPairingState.NotPaired);
            RefreshPavoManualTestButtons();
        }

        /// <summary>
        /// Starts from the stored settings and overwrites only the fields this tab edits. Pairing
        /// flag, sequence and last transaction date pass through unchanged when saved.
        /// </summary>
        private PavoRestIniSettings ReadPavoSettingsFromUi()
        {
            var cfg = PavoRestIniSettings.Load();
            if (_txtPavoSerial != null) cfg.SerialNumber = _txtPavoSerial.Text.Trim();
            if (_txtPavoIp != null) cfg.DeviceIp = _txtPavoIp.Text.Trim();
            // Anything other than index 1, including no selection (-1) or a missing combo, is
            // treated as HTTPS.
            var https = _cmbPavoScheme == null || _cmbPavoScheme.SelectedIndex != 1;
            cfg.UseHttps = https;
            // The port is always reset to the suggested port for the chosen scheme, so a custom
            // port already stored is replaced on save.
            cfg.Port = https ? PavoRestIniSettings.SuggestedHttpsPort : PavoRestIniSettings.SuggestedHttpPort;
            cfg.Fingerprint = "dev";
            return cfg;
        }

        /// <summary>
        /// The client is invalidated after the save so the next helper call builds a client from
        /// the new IP, scheme and port, not the cached ones.
        /// </summary>
        private void SavePavoSettingsToCommConfig()
        {
            EnsurePavoTabUi();
            PavoRestIniSettings.Save(ReadPavoSettingsFromUi());
            PavoRuntime.InvalidateClient();
        }

        /// <summary>
        /// Writes every status field from one settings snapshot. A null cfg is tolerated: text
        /// fields show a dash, and the protocol falls back to HTTPS with the suggested HTTPS port.
        /// </summary>
        private void RefreshPavoDeviceSummary(
            PavoRestIniSettings cfg,
            bool connected,
            PavoPairingState pairing,
            bool isLiveUpdate = false)
        {
            // A live update stamps the current clock time, for example "Aktif (Son: 14:05:09)". A
            // refresh from stored data says last known, and not connected always reads passive.
            var connText = connected
                ? isLiveUpdate ? "Aktif (Son: " + DateTime.Now.ToString("HH:mm:ss") + ")" : "Aktif (Son bilinen)"
                : "Pasif";
            SetPavoStatusLabel(connected, connText);
            SetPavoPairingLabel(pairing);

            if (_lblPavoBadge != null)
            {
                // Only the Paired state turns the badge green. Waiting and NotPaired both show the
                // grey not-paired text.
                var ok = pairing == PavoPairingState.Paired;
                _lblPavoBadge.Text = ok ? "Eşleştirildi" : "Eşleştirilmedi";
                _lblPavoBadge.ForeColor = ok
                    ? Color.FromArgb(21, 128, 61)
                    : Color.FromArgb(120, 120, 120);
            }

            if (_lblPavoSerialValue != null)
                _lblPavoSerialValue.Text = string.IsNullOrWhiteSpace(cfg?.SerialNumber) ? "—" : cfg.SerialNumber;
            if (_lblPavoIpValue != null)
                _lblPavoIpValue.Text = string.IsNullOrWhiteSpace(cfg?.DeviceIp) ? "—" : cfg.DeviceIp;
            if (_lblPavoProtocolValue != null)
            {
                var https = cfg == null || cfg.UseHttps;
                // A stored port of zero or less falls back to the scheme's suggested port. For
                // example, UseHttps false with Port 0 shows HTTP with SuggestedHttpPort.
                var port = cfg != null && cfg.Port > 0 ? cfg.Port : (https ? PavoRestIniSettings.SuggestedHttpsPort : PavoRestIniSettings.SuggestedHttpPort);
                _lblPavoProtocolValue.Text = https
                    ? "HTTPS (" + port.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")"
                    : "HTTP (" + port.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
            }

            if (_lblPavoSequenceValue != null)
                _lblPavoSequenceValue.Text = cfg == null ? "—" : cfg.TransactionSequence.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (_lblPavoLastTxnValue != null)
                _lblPavoLastTxnValue.Text = string.IsNullOrWhiteSpace(cfg?.LastTransactionDate) ? "—" : cfg.LastTransactionDate;
        }

        /// <summary>
        /// An empty or whitespace detail falls back to the plain active/passive word. The colour
        /// depends only on the connected flag, not on the text.
        /// </summary>
        private void SetPavoStatusLabel(bool connected, string detail)
        {
            if (_lblPavoStatus == null) return;
            _lblPavoStatus.Text = string.IsNullOrWhiteSpace(detail) ? (connected ? "Aktif" : "Pasif") : detail;
            _lblPavoStatus.ForeColor = connected
                ? Color.FromArgb(21, 128, 61)
                : Color.FromArgb(185, 28, 28);
        }

        /// <summary>
        /// Three states map to three colours. Any value other than Paired or Waiting is shown as
        /// not paired.
        /// </summary>
        private void SetPavoPairingLabel(PavoPairingState state)
        {
            if (_lblPavoPairing == null) return;
            if (state == PavoPairingState.Paired)
            {
                _lblPavoPairing.Text = "Eşleştirildi";
                _lblPavoPairing.ForeColor = Color.FromArgb(21, 128, 61);
            }
            else if (state == PavoPairingState.Waiting)
            {
                _lblPavoPairing.Text = "Eşleştirme bekleniyor";
                _lblPavoPairing.ForeColor = Color.FromArgb(180, 120, 20);
            }
            else
            {
                _lblPavoPairing.Text = "Eşleştirilmedi";
                _lblPavoPairing.ForeColor = Color.FromArgb(185, 28, 28);
            }
        }

        /// <summary>
        /// The checks run in order and stop at the first failure, each showing its own warning.
        /// Both the enable checkbox and the brand selection must pass before any device action.
        /// </summary>
        private bool EnsurePavoActionAllowed(string actionName)
        {
            if (!chkYazarkasaEnabled.Checked)
            {
                XtraMessageBox.Show(this,
                    actionName + " için önce \"Yazarkasa Kullanılıyor\" seçeneğini işaretleyin.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (!YazarkasaIniStore.IsPavoBrand(SelectedBrand()))
            {
                XtraMessageBox.Show(this,
                    actionName + " yalnızca Marka = PAVO iken kullanılabilir.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks preconditions, saves the settings, runs the helper call off the UI thread, then
        /// reports back on the UI thread. The button lock covers the whole round trip.
        /// </summary>
        private void RunPavoUiAction(bool isPairing)
        {
            if (!EnsurePavoActionAllowed(isPairing ? "Eşleştirme" : "Bağlantı Kontrolü"))
            {
                return;
            }

            // Both fields are required before anything is saved. A blank entry stops here without
            // touching stored settings or the buttons.
            if (string.IsNullOrWhiteSpace(_txtPavoSerial.Text) || string.IsNullOrWhiteSpace(_txtPavoIp.Text))
            {
                XtraMessageBox.Show(this, "Lütfen PAVO POS seri numarasını ve IP adresini girin.", "PAVO", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Saving comes before the worker starts, because the helper calls read the stored
            // settings through the invalidated client.
            SavePavoSettingsToCommConfig();
            SetPavoButtonsEnabled(false);
            // Only pairing shows the waiting state up front. A connection check keeps the summary
            // as it was until its result arrives.
            if (isPairing)
            {
                RefreshPavoDeviceSummary(
                    PavoRestIniSettings.Load(),
                    false,
                    PavoPairingState.Waiting);
            }

            // The helper calls block, so they run on a pool thread. Any exception becomes a failed
            // NotPaired result, so the UI continuation below still runs and re-enables the
            // buttons.
            Task.Run(() =>
            {
                PavoOperationResult result;
                try
                {
                    result = isPairing
                        ? PavoPairingHelper.ExecuteCloudSamplePairing()
                        : PavoPairingHelper.ExecuteCloudSampleCheckPairing();
                }
                catch (Exception ex)
                {
                    result = new PavoOperationResult
                    {
                        Success = false,
                        Message = ex.Message,
                        PairingState = PavoPairingState.NotPaired
                    };
                }
                // BeginInvoke moves the continuation to the form's UI thread, which is needed
                // before touching any control.
                BeginInvoke((Action)(() =>
                {
                    SetPavoButtonsEnabled(true);
                    // Settings are reloaded because the helper call may have changed pairing
                    // fields during the operation.
                    var cfg = PavoRestIniSettings.Load();
                    var connectedNow = PavoPairingHelper.ApplyLiveConnectionState(result);
                    // Success needs both a true Success flag and no error. For example, Success
                    // true with HasError true still shows a warning icon and is not treated as
                    // online.
                    var pairSuccess = result != null && result.Success && !result.HasError;
                    // A stored paired flag wins over the result's state. Otherwise the result's
                    // state is used, and a null result counts as not paired.
                    var pairingState = cfg.IsPaired
                        ? PavoPairingState.Paired
                        : result == null
                            ? PavoPairingState.NotPaired
                            : result.PairingState;
                    // Waiting from the result overrides even a stored Paired flag, so a pairing in
                    // progress is never shown as done.
                    if (result != null && result.PairingState == PavoPairingState.Waiting)
                    {
                        pairingState = PavoPairingState.Waiting;
                    }
                    RefreshPavoDeviceSummary(cfg, connectedNow, pairingState, true);
                    // Only a connection check publishes the fiscal online state. Success reports
                    // online, and a failure reports offline only when the helper sees evidence of
                    // an unpaired device. Other failures leave the published state unchanged.
                    if (!isPairing)
                    {
                        if (pairSuccess)
                            PublishPavoFiscalOnline(true);
                        else if (PavoPairingHelper.IsUnpairedEvidence(result))
                            PublishPavoFiscalOnline(false);
                    }
                    RefreshOpenMainFiscalHeader();
                    // A null result gets a fixed no-response message, and a null message becomes
                    // empty, so the dialog always receives text.
                    var text = result == null ? "PAVO yanıtı yok." : result.Message ?? "";
                    XtraMessageBox.Show(this, text, "PAVO", MessageBoxButtons.OK,
                        pairSuccess ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                }));
            });
        }
    }
}
