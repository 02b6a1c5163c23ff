/*
 * Runs a guarded manual fiscal test sale through the shared Pavo REST engine, and builds, loads,
 * saves and tests the ProPay settings tab of the cash-register settings form. For Pavo, the hold
 * file and the stored last transaction are checked before anything is sent. A hold marked UNKNOWN
 * is written before the sale goes out, so a crash or lost reply leaves it in place for the next
 * call's check. The engine's answer is then mapped to a status and a Turkish message. For ProPay,
 * EnsureProPayTabUi adds the brand and tab, builds the controls once and fills them from stored
 * settings. Save writes the form fields plus the stored pairing data to the INI file, and Pair and
 * Test call the WebSocket client while their button is disabled.
 */
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraTab;
using BrilaTro.Services;
using BrilaTro.Services.Pavo;
using BrilaTro.Services.ProPay;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrilaTro.Forms
{
    public partial class FrmYazarkasaAyarlari : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Sends one manual Pavo test receipt and returns a UI result. It stops early, with nothing
        /// sent, when the hold file or an unfinished stored sale forbids a new sale. Any exception
        /// is turned into an UNKNOWN result instead of being thrown.
        /// </summary>
        private PavoManualUiResult ExecutePavoManualSale(string holdPath, string fiscalId, PavoReceiptJson receipt, PavoCustomerParty customerParty)
        {
            PavoManualUiResult outcome = new PavoManualUiResult();
            outcome.FiscalRequestId = fiscalId;
            try
            {
                PavoRestSaleEngine eng = EnsurePavoManualEngine();
                // The hold phase comes from the file at holdPath. A hold left by an earlier
                // unresolved attempt makes NewSaleAllowed refuse. The result then reports
                // HoldWritten as true because a hold is already on disk.
                var holdPhase = PavoManualTestPlan.ReadHoldPhase(holdPath);
                if (!PavoManualTestPlan.NewSaleAllowed(holdPhase))
                {
                    outcome.Status = "UNKNOWN";
                    outcome.HoldWritten = true;
                    outcome.Message = "Sonuç UNKNOWN. Aynı işlemle ikinci fiş gönderilmedi. Yeni mali test, cihaz sonucu doğrulanmadan başlamaz.";
                    return outcome;
                }

                PavoTxnRecord knownSale = PavoRestTransactionStore.Load();
                // A stored transaction whose phase and remaining amount do not allow a next sale
                // is checked against the device first. A new receipt is only sent if the device
                // reports that sale as completed.
                if (knownSale != null && !PavoManualTestPlan.StoredSaleAllowsNext(knownSale.Phase, knownSale.Remaining))
                {
                    PavoOperationResult dev = eng.RefreshKnownSale(knownSale.SaleNumber, knownSale.OrderNo);
                    if (!(dev != null && PavoManualTestPlan.IsCompletedSale(dev.HasError, dev.IsSuspendedSale, dev.RemainingAmount, dev.SaleNumber, dev.ReceiptNo)))
                    {
                        string errorKind = dev != null ? (dev.ErrorKind ?? "") : "";
                        // A null reply, or a timeout, connection, TLS or refused-connection error,
                        // means the device state could not be learned, so the result is UNKNOWN.
                        // Any other error kind means the device answered, so the result is OPEN
                        // with the paid and remaining amounts in the message.
                        bool unknown = dev == null || errorKind == "timeout" || errorKind == "connection" || errorKind == "tls" || errorKind == "connection_refused";
                        outcome.Status = unknown ? "UNKNOWN" : "OPEN";
                        outcome.HoldWritten = unknown;
                        // Prefers the sale number the device just returned, trimmed, and falls
                        // back to the stored one. For example, a device value of "  " with a
                        // stored "S-7" gives "S-7".
                        outcome.SaleNumber = dev != null && !string.IsNullOrWhiteSpace(dev.SaleNumber) ? dev.SaleNumber.Trim() : (knownSale.SaleNumber ?? "").Trim();
                        outcome.Message = unknown
                            ? "Sonuç UNKNOWN. Aynı işlemle ikinci fiş gönderilmedi. Yeni mali test, cihaz sonucu doğrulanmadan başlamaz."
                            : PavoManualTestPlan.OpenSaleMessage(outcome.SaleNumber, dev != null ? dev.PaidAmount : null, dev == null ? knownSale.Remaining : dev.RemainingAmount);
                        return outcome;
                    }
                }

                // The hold is written before RunSale so that a crash or lost reply during the send
                // still leaves an UNKNOWN hold. The hold check above then refuses a second receipt
                // on the next attempt.
                PavoManualTestPlan.SaveHold(holdPath, fiscalId, "UNKNOWN");
                outcome.HoldWritten = true;
                // The log records only whether a customer party was given, its type (0 when none)
                // and the payment or operation kind, not the receipt lines.
                PavoRestLogger.Write("manual sale invoiced=" + (customerParty != null ? "true" : "false")
                    + " customerType=" + (customerParty == null ? "0" : customerParty.CustomerType.ToString(CultureInfo.InvariantCulture))
                    + " kind=" + (receipt != null ? (receipt.odemeTipi ?? receipt.islemTuru ?? "") : ""));
                PavoOperationResult r = eng.RunSale(receipt, customerParty);
                PavoRestLogger.Write("manual sale result invoiced=" + (customerParty != null ? "true" : "false")
                    + " customerType=" + (customerParty == null ? "0" : customerParty.CustomerType.ToString(CultureInfo.InvariantCulture))
                    + " success=" + (r != null && r.Success ? "true" : "false")
                    + " hasError=" + (r != null && r.HasError ? "true" : "false")
                    + " message=" + (r == null || string.IsNullOrWhiteSpace(r.Message) ? "" : r.Message));
                // From here, the status and message depend only on the engine result.
                return MapPavoManualResult(outcome, r);
            }
            catch (Exception ex)
            {
                // An exception thrown before the hold was saved (for example while reading the
                // hold, loading the store or refreshing) still tries to leave a hold. A failure of
                // that write is swallowed so that the UNKNOWN result is still returned.
                if (!outcome.HoldWritten)
                {
                    try { PavoManualTestPlan.SaveHold(holdPath, fiscalId, "UNKNOWN"); outcome.HoldWritten = true; } catch { }
                }
                outcome.Status = "UNKNOWN";
                outcome.Message = "Sonuç UNKNOWN. Otomatik yeniden deneme yapılmadı. " + ex.Message;
                return outcome;
            }
        }
        /// <summary>
        /// Status holds "UNKNOWN", "OPEN", "SUCCESS", "FAILED" or whatever ClassifyOutcome returns.
        /// HoldWritten tells whether a hold was saved or found for this attempt.
        /// </summary>
        private sealed class PavoManualUiResult
        {
            public string Status;
            public string Message;
            public string SaleNumber;
            public string FiscalRequestId;
            public bool HoldWritten;
        }
        /// <summary>
        /// Fills in the sale number, status and message on the given outcome and returns the same
        /// instance.
        /// </summary>
        private static PavoManualUiResult MapPavoManualResult(PavoManualUiResult outcome, PavoOperationResult result)
        {
            // A result that has both Success and HasError set does not count as success.
            bool success = (result != null && result.Success && !result.HasError);
            bool definitive = result != null && result.Definitive;
            bool recoveryRequired = result != null && result.RecoveryRequired;
            string saleNumber = "";
            if (result != null)
            {
                // The trimmed sale number wins. The trimmed receipt number is used only when the
                // sale number is blank, e.g. SaleNumber "" and ReceiptNo " 42 " give "42".
                if (!string.IsNullOrWhiteSpace(result.SaleNumber)) saleNumber = result.SaleNumber.Trim();
                else if (!string.IsNullOrWhiteSpace(result.ReceiptNo)) saleNumber = result.ReceiptNo.Trim();
            }
            string kind = result != null ? (result.ErrorKind ?? "") : "";
            int http = result != null ? result.HttpStatus : 0;

            outcome.SaleNumber = saleNumber;
            // A fast SUCCESS needs the success flags and a 2xx HTTP status. A null result gives
            // HTTP 0, and success with a status such as 0 or 302 falls through to ClassifyOutcome.
            if (success && http >= 200 && http < 300)
            {
                outcome.Status = "SUCCESS";
            }
            else
            {
                outcome.Status = PavoManualTestPlan.ClassifyOutcome(success, definitive, recoveryRequired, saleNumber, kind, http);
            }

            // The message is chosen from the final status, so a SUCCESS returned by
            // ClassifyOutcome gets the success text too.
            if (outcome.Status == "SUCCESS")
            {
                outcome.Message = saleNumber.Length == 0 ? "Satış başarılı." : "Satış başarılı. Fiş no: " + saleNumber;
            }
            else if (outcome.Status == "FAILED")
            {
                // FAILED shows the device's own message when one exists.
                outcome.Message = result == null || string.IsNullOrWhiteSpace(result.Message)
                    ? "Cihaz işlemi reddetti. Yeni fiş gönderilmedi." : result.Message;
            }
            else
            {
                // Every status other than SUCCESS and FAILED, including OPEN, gets the UNKNOWN
                // text here.
                outcome.Message = "Sonuç UNKNOWN. Aynı işlemle ikinci fiş gönderilmedi. Yeni mali test, cihaz sonucu doğrulanmadan başlamaz.";
            }
            return outcome;
        }
        /// <summary>
        /// Converts a draft into the Pavo receipt JSON. All amounts become invariant strings with
        /// two decimals, and a null draft gives no lines, an empty kind and total "0.00".
        /// </summary>
        private PavoReceiptJson BuildPavoManualReceipt(PavoManualTestDraft draft, string fiscalId)
        {
            List<PavoReceiptItem> items = new List<PavoReceiptItem>();
            if (draft != null && draft.Lines != null)
            {
                for (int i = 0; i < draft.Lines.Count; i++)
                {
                    PavoManualTestLine line = draft.Lines[i];
                    PavoReceiptItem item = new PavoReceiptItem();
                    item.urunAdi = line.Name;
                    // Quantity goes through the money formatter as well, so 1.5 is sent as "1.50".
                    item.miktar = MoneyInv(line.Quantity);
                    item.fiyat = MoneyInv(line.UnitPrice);
                    item.toplam = MoneyInv(line.Total);
                    item.pavoTaxGroupCode = line.TaxGroup;
                    items.Add(item);
                }
            }
            PavoReceiptJson rec = new PavoReceiptJson();
            rec.odemeTipi = draft == null ? "" : draft.Kind;
            rec.toplamTutar = draft == null ? "0.00" : MoneyInv(draft.Total);
            // Cash, card and meal amounts of zero or below are left null, so only the tenders
            // actually used carry a value. For example, a draft with Cash 50 and Card 0 sends only
            // nakitToplam "50.00".
            rec.nakitToplam = (draft != null && draft.Cash > 0m) ? MoneyInv(draft.Cash) : null;
            rec.kartToplam = (draft != null && draft.Card > 0m) ? MoneyInv(draft.Card) : null;
            rec.yemekToplam = (draft != null && draft.Meal > 0m) ? MoneyInv(draft.Meal) : null;
            // The same fiscal id fills both request id fields, and both line fields point to the
            // same list instance.
            rec.fiscalRequestId = fiscalId;
            rec.requestId = fiscalId;
            rec.satirlar = items;
            rec.items = items;
            return rec;
        }
        /// <summary>
        /// Formats with a dot separator and no grouping whatever the UI culture is, e.g. 1234.567m
        /// gives "1234.57" and -3m gives "-3.00".
        /// </summary>
        private static string MoneyInv(decimal value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Reads the shared engine on each call and caches it in the field, so the form always uses
        /// whatever PavoRuntime currently holds.
        /// </summary>
        private PavoRestSaleEngine EnsurePavoManualEngine()
        {
            _pavoManualEngine = PavoRuntime.SharedEngine;
            return _pavoManualEngine;
        }

        /// <summary>
        /// Can be called repeatedly. It adds the ProPay brand and tab if they are missing, and
        /// builds the controls and loads settings only on the first call that gets past the tab
        /// check.
        /// </summary>
        private void EnsureProPayTabUi()
        {
            if (cmbMarka != null)
            {
                bool found = false;
                foreach (object item in cmbMarka.Properties.Items)
                {
                    // The brand match ignores case, so an existing "propay" item prevents a
                    // duplicate.
                    if (string.Equals(Convert.ToString(item), "ProPay", StringComparison.OrdinalIgnoreCase))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found) cmbMarka.Properties.Items.Add("ProPay");
            }

            // Without the brand tab control, no page or controls are built and the ready flag
            // stays false.
            if (tabMarka == null) return;

            if (_tabProPay == null)
            {
                _tabProPay = new XtraTabPage
                {
                    Name = "tabProPay",
                    Text = "ProPay",
                    AutoScroll = true
                };
            }

            if (!tabMarka.TabPages.Contains(_tabProPay)) tabMarka.TabPages.Add(_tabProPay);
            _tabProPay.Text = "ProPay";
            _tabProPay.AutoScroll = true;

            // The flag is set before the controls are built because LoadProPaySettingsToUi, called
            // at the end, returns early unless it is true.
            if (_proPayTabUiReady)
            {
                return;
            }
            _proPayTabUiReady = true;

            var font = new Font("Segoe UI", 11.25f);
            var fontValue = new Font("Segoe UI Semibold", 11.25f, FontStyle.Bold);
            var fontSmall = new Font("Segoe UI", 9.75f);

            // Captions sit at x=20 and values at x=210. Each text row is 36 px high plus a 12 px
            // gap, so the six rows start at 20, 68, 116, 164, 212 and 260, and top is 308
            // afterwards.
            int top = 20;
            int valX = 210;
            int capX = 20;
            Color captionColor = Color.FromArgb(80, 80, 80);

            // The x and y arguments are not used for placement; addRow sets the location
            // afterwards. The edit uses a fixed height because AutoHeight is turned off.
            Func<int, int, int, bool, TextEdit> mkTxt = (xLoc, yLoc, width, isPassword) =>
            {
                var t = new TextEdit { Size = new Size(width, 36), Font = font };
                t.Properties.AutoHeight = false;
                t.Properties.Appearance.Font = font;
                t.Properties.Appearance.Options.UseFont = true;
                if (isPassword) t.Properties.UseSystemPasswordChar = true;
                return t;
            };

            Func<string, int, int, int, Color, SimpleButton> mkBtn = (text, xLoc, yLoc, width, backColor) =>
            {
                var b = new SimpleButton
                {
                    Text = text,
                    Size = new Size(width, 42),
                    Location = new Point(xLoc, yLoc),
                    Font = fontValue,
                    Cursor = Cursors.Hand
                };
                b.Appearance.Font = fontValue;
                b.Appearance.BackColor = backColor;
                b.Appearance.ForeColor = Color.White;
                b.Appearance.Options.UseFont = true;
                b.Appearance.Options.UseBackColor = true;
                b.Appearance.Options.UseForeColor = true;
                b.LookAndFeel.Style = LookAndFeelStyle.Flat;
                b.LookAndFeel.UseDefaultLookAndFeel = false;
                return b;
            };

            // Places the box at the current top and the caption at the left, then advances top by
            // the box height plus 12.
            void addRow(string caption, Control box, ref int refTop)
            {
                box.Location = new Point(valX, refTop);
                var lbl = NewProPayLabel(caption, font, capX, refTop, captionColor);
                // Centers the caption against the box. For example, a 36 px box with a 20 px label
                // puts the label 8 px lower, and a label taller than the box is not moved up.
                int cy = refTop + System.Math.Max(0, (box.Height - lbl.Height) / 2);
                lbl.Location = new Point(capX, cy);
                _tabProPay.Controls.Add(lbl);
                _tabProPay.Controls.Add(box);
                refTop = refTop + box.Height + 12;
            }

            // Value labels use a fixed 24 px step with no centering.
            void addPairLabel(string caption, LabelControl value, ref int refTop)
            {
                var lbl = NewProPayLabel(caption, fontSmall, capX, refTop, Color.Gray);
                lbl.Location = new Point(capX, refTop);
                value.Location = new Point(valX, refTop);
                _tabProPay.Controls.Add(lbl);
                _tabProPay.Controls.Add(value);
                refTop += 24;
            }

            _txtProPayIp = mkTxt(valX, top, 240, false);
            addRow("Cihaz IP Adresi", _txtProPayIp, ref top);

            _txtProPayPort = mkTxt(valX, top, 240, false);
            addRow("Eşleştirme Portu", _txtProPayPort, ref top);

            _txtProPayDeviceName = mkTxt(valX, top, 240, false);
            addRow("Device Name", _txtProPayDeviceName, ref top);

            _txtProPayMac = mkTxt(valX, top, 240, false);
            addRow("MAC Address", _txtProPayMac, ref top);

            _txtProPayCashierName = mkTxt(valX, top, 240, false);
            addRow("Kasiyer Adı", _txtProPayCashierName, ref top);

            _txtProPayCashierPassword = mkTxt(valX, top, 240, false);
            addRow("Kasiyer Şifresi", _txtProPayCashierPassword, ref top);

            // Layout from here: status at 316, serial at 348, URL at 372, buttons at 412.
            top += 8;

            _lblProPayStatusValue = NewProPayLabel("EŞLEŞMEMİŞ", fontValue, valX, top, Color.Red);
            var lblStat = NewProPayLabel("Eşleşme Durumu", font, capX, top, captionColor);
            _tabProPay.Controls.Add(lblStat);
            _tabProPay.Controls.Add(_lblProPayStatusValue);
            top += 32;

            _lblProPaySerialValue = NewProPayLabel("-", fontSmall, valX, top, Color.Black);
            addPairLabel("Cihaz Seri No", _lblProPaySerialValue, ref top);

            _lblProPayUrlValue = NewProPayLabel("-", fontSmall, valX, top, Color.Black);
            addPairLabel("Güvenli Bağlantı", _lblProPayUrlValue, ref top);

            top += 16;

            // The three buttons start at x=20, 190 and 340 with widths 160, 140 and 160, which
            // leaves 10 px between them.
            _btnProPaySave = mkBtn("AYARLARI KAYDET", capX, top, 160, Color.FromArgb(46, 125, 50));
            _btnProPaySave.Click += (s, e) => SaveProPaySettingsFromUi(true);
            _tabProPay.Controls.Add(_btnProPaySave);

            _btnProPayPair = mkBtn("EŞLEŞTİR", capX + 170, top, 140, Color.FromArgb(33, 150, 243));
            // The pair and test handlers are async lambdas, so the UI stays responsive while the
            // device call runs.
            _btnProPayPair.Click += async (s, e) => await PairProPayAsync();
            _tabProPay.Controls.Add(_btnProPayPair);

            _btnProPayTest = mkBtn("BAĞLANTI TESTİ", capX + 320, top, 160, Color.FromArgb(156, 39, 176));
            _btnProPayTest.Click += async (s, e) => await TestProPayConnectionAsync();
            _tabProPay.Controls.Add(_btnProPayTest);

            // Fills the new controls right away; the ready flag set above lets this call run.
            LoadProPaySettingsToUi();

            FormWorkingAreaFit.EnableVerticalScroll(_tabProPay);
        }

        private void LoadProPaySettingsToUi()
        {
            // Before the tab is built, the edit and label fields are still null.
            if (!_proPayTabUiReady) return;

            var s = ProPayIniSettings.Load();
            _txtProPayIp.Text = s.Ip ?? "";
            _txtProPayPort.Text = s.PairPort.ToString();
            // An empty device name shows "OblaLia". An empty MAC address is filled in from the
            // first physical adapter.
            _txtProPayDeviceName.Text = string.IsNullOrWhiteSpace(s.DeviceName) ? "OblaLia" : s.DeviceName;
            if (!string.IsNullOrWhiteSpace(s.MacAddress))
                _txtProPayMac.Text = s.MacAddress;
            else
                _txtProPayMac.Text = ProPayMacHelper.GetFirstPhysicalMacAddress();

            _txtProPayCashierName.Text = s.CashierName ?? "";
            _txtProPayCashierPassword.Text = s.CashierPassword ?? "";

            // Blank serial or reconnect URL shows "-".
            _lblProPaySerialValue.Text = string.IsNullOrWhiteSpace(s.DeviceSerial) ? "-" : s.DeviceSerial;
            _lblProPayUrlValue.Text = string.IsNullOrWhiteSpace(s.ReconnectUrl) ? "-" : s.ReconnectUrl;

            // The tab shows paired only when both a pairing id and a reconnect URL are stored.
            // Either one alone counts as unpaired.
            if (!string.IsNullOrWhiteSpace(s.PairingId) && !string.IsNullOrWhiteSpace(s.ReconnectUrl))
            {
                _lblProPayStatusValue.Text = "EŞLEŞTİ";
                _lblProPayStatusValue.ForeColor = Color.Green;
            }
            else
            {
                _lblProPayStatusValue.Text = "EŞLEŞMEMİŞ";
                _lblProPayStatusValue.ForeColor = Color.Red;
            }
        }

        private void WriteProPayFields(IniFile ini)
        {
            // Returns when the tab was never built, so no ProPay keys are written then.
            if (ini == null || _txtProPayIp == null) return;
            // An invalid port text falls back to the client's default port here.
            // TryReadProPayPairPort has already shown its error message in that case.
            if (!TryReadProPayPairPort(out int pairPort))
                pairPort = ProPayWebSocketClient.PairPort;
            string ip = _txtProPayIp.Text?.Trim() ?? "";
            // The default name applies only when Text is null. An empty box is saved as "", which
            // LoadProPaySettingsToUi later shows as "OblaLia".
            string deviceName = _txtProPayDeviceName.Text?.Trim() ?? "OblaLia";
            string mac = _txtProPayMac.Text?.Trim() ?? "";
            string cashier = _txtProPayCashierName.Text?.Trim() ?? "";
            string cashierPass = _txtProPayCashierPassword.Text ?? "";

            ini.Write("PROPAY", "IP", ip);
            ini.Write("PROPAY", "PAIR_PORT", pairPort.ToString());
            ini.Write("PROPAY", "DEVICE_NAME", deviceName);
            ini.Write("PROPAY", "MAC_ADDRESS", mac);
            ini.Write("PROPAY", "CASHIER_NAME", cashier);
            // The cashier password is stored only in protected form under the _ENC key, and it is
            // not trimmed.
            ini.Write("PROPAY", "CASHIER_PASSWORD_ENC", ProPayProtectedText.Protect(cashierPass));

            // Pairing data comes from the stored settings, not the form. Each value is written
            // only when it is non-blank.
            var s = ProPayIniSettings.Load();
            if (!string.IsNullOrWhiteSpace(s.PairingId)) ini.Write("PROPAY", "PAIRING_ID", s.PairingId);
            if (!string.IsNullOrWhiteSpace(s.DeviceSerial)) ini.Write("PROPAY", "DEVICE_SERIAL", s.DeviceSerial);
            if (!string.IsNullOrWhiteSpace(s.RootCaEnc)) ini.Write("PROPAY", "ROOT_CA_ENC", s.RootCaEnc);
            string reconnectUrl = s.ReconnectUrl ?? "";
            // When both an IP and a reconnect URL exist, the URL's host is brought in line with
            // the IP in the box, so changing the device IP carries over to the stored URL.
            if (!string.IsNullOrWhiteSpace(ip) && !string.IsNullOrWhiteSpace(reconnectUrl))
                reconnectUrl = ProPayIniSettings.SynchronizeReconnectUrlHost(reconnectUrl, ip);
            if (!string.IsNullOrWhiteSpace(reconnectUrl)) ini.Write("PROPAY", "RECONNECT_URL", reconnectUrl);
        }

        private void SaveProPaySettingsFromUi(bool showMessage)
        {
            // An invalid port stops the whole save before the file is opened, so no field is
            // saved.
            if (!TryReadProPayPairPort(out _))
                return;

            var ini = YazarkasaIniStore.Open();
            WriteProPayFields(ini);
            ini.Save();
            // Reloading after the save makes the tab show what is now stored, including the
            // default name and MAC fill-ins.
            LoadProPaySettingsToUi();

            // The session restarts only when ProPay is the active register, and only after the
            // file is saved.
            if (YazarkasaIniStore.IsProPayYazarkasaActive())
                ProPaySession.Restart();

            if (showMessage)
                XtraMessageBox.Show(this, "ProPay ayarları kaydedildi.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private async Task PairProPayAsync()
        {
            // Pairing uses the values as typed in the boxes without saving them first. Checks run
            // in order: port, IP, device name, then MAC format.
            string ip = _txtProPayIp.Text.Trim();
            string deviceName = _txtProPayDeviceName.Text.Trim();
            string mac = _txtProPayMac.Text.Trim();
            if (!TryReadProPayPairPort(out int pairPort))
                return;

            if (string.IsNullOrWhiteSpace(ip))
            {
                XtraMessageBox.Show(this, "Cihaz IP adresi gerekli.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (string.IsNullOrWhiteSpace(deviceName))
            {
                XtraMessageBox.Show(this, "Device Name gerekli.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (!ProPayMacHelper.IsValidMacAddress(mac))
            {
                XtraMessageBox.Show(this, "Geçerli bir MAC adresi gerekli (örneğin: AA:BB:CC:DD:EE:FF).", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // An existing pairing (id and reconnect URL both present) asks for confirmation first,
            // with No as the default button.
            var prior = ProPayIniSettings.Load();
            if (!string.IsNullOrWhiteSpace(prior.PairingId) && !string.IsNullOrWhiteSpace(prior.ReconnectUrl))
            {
                var again = XtraMessageBox.Show(this,
                    "Bu cihaz daha önce eşleştirilmiş." + Environment.NewLine +
                    "Yeni eşleştirme mevcut ProPay eşleştirme bilgilerini değiştirecektir." + Environment.NewLine +
                    "Cihazın Servis Menü > Harici Entegrasyon ekranında olduğundan emin olun." + Environment.NewLine + Environment.NewLine +
                    "Yeniden eşleştirmek istiyor musunuz?",
                    "Yeniden Eşleştirme",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                if (again != DialogResult.Yes)
                    return;
            }

            // The pair button is disabled during the call so that a second click cannot start
            // another pairing. The finally block turns it back on even when PairAsync throws.
            _btnProPayPair.Enabled = false;
            _lblProPayStatusValue.Text = "EŞLEŞTİRİLİYOR...";
            _lblProPayStatusValue.ForeColor = Color.Orange;
            try
            {
                var result = await ProPayWebSocketClient.PairAsync(ip, deviceName, mac, pairPort);

                if (result.IsSuccess)
                {
                    // After a successful pairing, the status is reread from the stored settings,
                    // and the session restarts whether or not ProPay is the active register.
                    LoadProPaySettingsToUi();
                    ProPaySession.Restart();
                    XtraMessageBox.Show(this, "Eşleştirme başarılı!", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    // After a failed pairing, the stored settings are read again. If an earlier
                    // pairing is still complete, its display is restored; otherwise the tab shows
                    // unpaired.
                    var now = ProPayIniSettings.Load();
                    if (!string.IsNullOrWhiteSpace(now.PairingId) && !string.IsNullOrWhiteSpace(now.ReconnectUrl))
                        LoadProPaySettingsToUi();
                    else
                    {
                        _lblProPayStatusValue.Text = "EŞLEŞMEMİŞ";
                        _lblProPayStatusValue.ForeColor = Color.Red;
                    }

                    XtraMessageBox.Show(this, result.ErrorMessage, "Eşleştirme Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                _btnProPayPair.Enabled = true;
            }
        }

        private async Task TestProPayConnectionAsync()
        {
            // The test passes none of the form's values to the client. The label is set from the
            // result alone, so a failure shows "not connected" even when pairing data is stored.
            _btnProPayTest.Enabled = false;
            _lblProPayStatusValue.Text = "BAĞLANILIYOR...";
            _lblProPayStatusValue.ForeColor = Color.Orange;
            try
            {
                var result = await ProPayWebSocketClient.TestConnectionAsync();
                if (result.IsSuccess)
                {
                    _lblProPayStatusValue.Text = "EŞLEŞTİ";
                    _lblProPayStatusValue.ForeColor = Color.Green;
                    XtraMessageBox.Show(this, "ProPay WSS bağlantısı başarılı.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    _lblProPayStatusValue.Text = "BAĞLI DEĞİL";
                    _lblProPayStatusValue.ForeColor = Color.Red;
                    XtraMessageBox.Show(this, result.ErrorMessage, "Bağlantı Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                _btnProPayTest.Enabled = true;
            }
        }
        /// <summary>
        /// Returns false and shows an error box for any port outside 1–65535, so callers do not
        /// show their own message.
        /// </summary>
        private bool TryReadProPayPairPort(out int pairPort)
        {
            pairPort = ProPayWebSocketClient.PairPort;
            // TryParse overwrites pairPort, with 0 when parsing fails. Blank text, "abc" or a
            // missing box therefore all end as 0 and fail the range check, and "70000" parses but
            // fails it too.
            int.TryParse(_txtProPayPort == null ? "" : _txtProPayPort.Text.Trim(), out pairPort);
            if (pairPort < 1 || pairPort > 65535)
            {
                XtraMessageBox.Show(this, "Eşleştirme portu 1 ile 65535 arasında olmalıdır.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Font and color are set both on the control and on its Appearance with the Use flags
        /// turned on, so the DevExpress appearance applies them. The location given here is
        /// replaced by addRow and addPairLabel.
        /// </summary>
        private static LabelControl NewProPayLabel(string text, Font f, int xLoc, int yLoc, Color color)
        {
            var l = new LabelControl { Text = text, Font = f, Location = new Point(xLoc, yLoc), ForeColor = color };
            l.Appearance.Font = f;
            l.Appearance.ForeColor = color;
            l.Appearance.Options.UseFont = true;
            l.Appearance.Options.UseForeColor = true;
            return l;
        }
    }
}
