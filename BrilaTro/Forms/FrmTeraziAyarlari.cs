/*
 * Lets the user configure a serial-port scale and test it. On Load it fills the editors from the
 * effective settings and fills the port dropdown with the system's COM port names. Save checks
 * baud and timeout, writes the five scale keys in one SaveMany call and then passes the same
 * settings service to the ScaleService singleton. Test takes the editors' current values without
 * saving them and shows the result of ScaleService.TestConnection in the read-only memo. The brand
 * selection sets both the window caption and the header label through UpdateTitle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    /// <summary>Serial port terazi kurulumu.</summary>
    public partial class FrmTeraziAyarlari : XtraForm
    {
        /// <summary>
        /// The same instance supplies values on load, receives the save, and is handed to
        /// ScaleService.ApplySettings afterwards.
        /// </summary>
        private readonly AppSettingsService _settings = new AppSettingsService();

        public FrmTeraziAyarlari()
        {
            InitializeComponent();
            FormWorkingAreaFit.Attach(this);
        }

        private void FrmTeraziAyarlari_Load(object sender, EventArgs e)
        {
            LoadSettings();
        }

        private void LoadSettings()
        {
            var all = _settings.GetAllEffective();
            // Only "true" in any letter case or exactly "1" checks the box; any other stored value
            // leaves it unchecked.
            chkScaleEnabled.Checked = string.Equals(all["ScaleEnabled"], "true", StringComparison.OrdinalIgnoreCase) || all["ScaleEnabled"] == "1";
            
            // Terazi Markası ayarı
            string brand;
            // A missing or blank brand falls back to "Serial Terazi"; otherwise the value is
            // trimmed first, so " i scale " still selects "I SCALE".
            if (!all.TryGetValue("ScaleBrand", out brand) || string.IsNullOrWhiteSpace(brand))
                brand = "Serial Terazi";
            else
                brand = brand.Trim();
                
            if (string.Equals(brand, "I SCALE", StringComparison.OrdinalIgnoreCase))
            {
                cboScaleBrand.SelectedItem = "I SCALE";
            }
            else if (string.Equals(brand, "SELES", StringComparison.OrdinalIgnoreCase) || 
                     string.Equals(brand, "Ası Seles", StringComparison.OrdinalIgnoreCase))
            {
                // Eski "Ası Seles" kaydını otomatik olarak "SELES" seçeneğine taşı
                cboScaleBrand.SelectedItem = "SELES";
            }
            else
            {
                // Unrecognized brands also land here, so the combo, which allows no typed text,
                // ends with one of its three items selected.
                cboScaleBrand.SelectedItem = "Serial Terazi";
            }
            
            // Başlığı seçili markaya göre güncelle
            UpdateTitle(cboScaleBrand.Text);

            // Dinamik COM portlarını yükle
            txtScalePort.Properties.Items.Clear();
            // Errors from enumerating ports are swallowed, leaving the list empty; the port editor
            // still accepts typed text.
            try
            {
                var ports = System.IO.Ports.SerialPort.GetPortNames();
                // The default string comparison sorts "COM10" before "COM2".
                Array.Sort(ports);
                txtScalePort.Properties.Items.AddRange(ports);
            }
            catch { }

            // The stored port is set as text after the list is built, so a port not present right
            // now is still shown.
            txtScalePort.Text = all["ScaleSerialPort"];
            txtScaleBaud.Text = all["ScaleBaudRate"];
            txtScaleTimeout.Text = all["ScaleTimeoutMs"];
            
            // Test sonucunu sıfırla
            txtTestResult.Text = "Terazi bağlantısını ve canlı tartım okumasını test etmek için 'Teraziyi Test Et' butonuna tıklayınız.";
        }

        /// <summary>
        /// Runs when LoadSettings sets SelectedItem and on each user change.
        /// </summary>
        private void cboScaleBrand_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateTitle(cboScaleBrand.Text);
        }

        /// <summary>
        /// Any text other than the two known brands, including empty, gives the generic "Serial
        /// Terazi" title.
        /// </summary>
        private void UpdateTitle(string brand)
        {
            if (string.Equals(brand, "I SCALE", StringComparison.OrdinalIgnoreCase))
            {
                Text = "I SCALE Terazi Ayarları";
                lblTitle.Text = "I SCALE Terazi Ayarları";
            }
            else if (string.Equals(brand, "SELES", StringComparison.OrdinalIgnoreCase) || 
                     string.Equals(brand, "Ası Seles", StringComparison.OrdinalIgnoreCase))
            {
                Text = "SELES Terazi Ayarları";
                lblTitle.Text = "SELES Terazi Ayarları";
            }
            else
            {
                Text = "Serial Terazi Ayarları";
                lblTitle.Text = "Serial Terazi Ayarları";
            }
        }

        /// <summary>
        /// An empty baud or timeout is allowed and is replaced by the AppSettingsService default; a
        /// non-empty value must parse as an invariant integer within range, or a warning is shown
        /// and nothing is saved.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            string baudText = txtScaleBaud.Text?.Trim() ?? string.Empty;
            if (!string.IsNullOrEmpty(baudText))
            {
                int x;
                // For example "115200" passes, "9,600" fails to parse, and "150" is below the 300
                // minimum.
                if (!int.TryParse(baudText, NumberStyles.Integer, CultureInfo.InvariantCulture, out x) || x < 300 || x > 921600)
                {
                    XtraMessageBox.Show(this, "BaudRate 300 ile 921600 arasında olmalıdır (veya boş).", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            string timeoutText = txtScaleTimeout.Text?.Trim() ?? string.Empty;
            if (!string.IsNullOrEmpty(timeoutText))
            {
                int x;
                if (!int.TryParse(timeoutText, NumberStyles.Integer, CultureInfo.InvariantCulture, out x) || x < 100 || x > 120000)
                {
                    XtraMessageBox.Show(this, "Timeout 100 ile 120000 ms arasında olmalıdır (veya boş).", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            // Parsing again normalizes the text, so "009600" is stored as "9600".
            string baudSave = string.IsNullOrEmpty(baudText) ? AppSettingsService.DefaultValues["ScaleBaudRate"] : int.Parse(baudText, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            string timeoutSave = string.IsNullOrEmpty(timeoutText) ? AppSettingsService.DefaultValues["ScaleTimeoutMs"] : int.Parse(timeoutText, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);

            string brandSave = cboScaleBrand.Text?.Trim();
            // An empty brand is saved as "SELES", and the legacy "Ası Seles" is rewritten to
            // "SELES".
            if (string.IsNullOrEmpty(brandSave) || string.Equals(brandSave, "Ası Seles", StringComparison.OrdinalIgnoreCase))
                brandSave = "SELES";

            _settings.SaveMany(new[]
            {
                new KeyValuePair<string, string>("ScaleEnabled", chkScaleEnabled.Checked ? "true" : "false"),
                new KeyValuePair<string, string>("ScaleBrand", brandSave),
                new KeyValuePair<string, string>("ScaleSerialPort", txtScalePort.Text?.Trim() ?? string.Empty),
                new KeyValuePair<string, string>("ScaleBaudRate", baudSave),
                new KeyValuePair<string, string>("ScaleTimeoutMs", timeoutSave)
            });
            // Errors while applying the settings to the running scale service are ignored; the
            // success message still appears because the values are already saved.
            try { ScaleService.Instance.ApplySettings(_settings); } catch { }
            XtraMessageBox.Show(this, "Terazi ayarları kaydedildi.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void btnTest_Click(object sender, EventArgs e)
        {
            string brand = cboScaleBrand.Text?.Trim();
            if (string.Equals(brand, "Ası Seles", StringComparison.OrdinalIgnoreCase))
                brand = "SELES";
                
            string port = txtScalePort.Text?.Trim();
            string baudStr = txtScaleBaud.Text?.Trim();
            string timeoutStr = txtScaleTimeout.Text?.Trim();

            int baud;
            // A failed parse leaves 0, so an empty or invalid baud becomes 9600 and an empty or
            // invalid timeout becomes 3000; unlike Save, there is no range check here, so a baud
            // of 50 is passed through.
            int.TryParse(baudStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out baud);
            if (baud <= 0) baud = 9600;

            int timeout;
            int.TryParse(timeoutStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out timeout);
            if (timeout <= 0) timeout = 3000;

            // Test başlıyor bilgisi yaz
            txtTestResult.Text = $"[{DateTime.Now:HH:mm:ss}] Test başlatılıyor...\r\nMarka: {brand} | Port: {port} | Baud: {baud} | Timeout: {timeout} ms\r\nLütfen teraziden veri akışı beklenirken bekleyiniz...";
            // Lets the memo repaint before the synchronous TestConnection call holds the UI
            // thread.
            Application.DoEvents();

            // The finally block re-enables the button even if TestConnection throws.
            btnTest.Enabled = false;
            try
            {
                bool success = ScaleService.TestConnection(brand, port, baud, timeout, out string message, out string rawData, out decimal weight);
                
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"[{DateTime.Now:HH:mm:ss}] Sonuç: {(success ? "BAŞARILI ✓" : "BAŞARISIZ ✗")}");
                sb.AppendLine(message);
                // Raw data is shown whenever some arrived, even on failure; the weight is shown
                // only on success, with three decimals and the current culture's separator.
                if (!string.IsNullOrEmpty(rawData))
                {
                    sb.AppendLine();
                    sb.AppendLine("Teraziden Gelen Ham Veri:\r\n  \"" + rawData + "\"");
                }
                if (success)
                {
                    sb.AppendLine();
                    sb.AppendLine("Okunan Ağırlık: " + weight.ToString("0.000", CultureInfo.CurrentCulture) + " kg");
                }

                txtTestResult.Text = sb.ToString();
            }
            catch (Exception ex)
            {
                // An exception replaces the whole memo text, including the start message.
                txtTestResult.Text = $"[{DateTime.Now:HH:mm:ss}] Test Hatası: {ex.Message}";
            }
            finally
            {
                btnTest.Enabled = true;
            }
        }

        private void btnKapat_Click(object sender, EventArgs e) => Close();

        private void FrmTeraziAyarlari_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyPreview is set on the form, so Escape reaches this handler even while an editor
            // has focus.
            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                Close();
            }
        }
    }
}
