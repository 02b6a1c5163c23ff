/*
 * Collects the cloud API address, key, tenant and company values, checks them against the server,
 * saves them and pulls the catalog, personnel and quick-sale menu down in one Save action. The
 * constructor builds the layout, appends a catalog status row and wires the key editor; Load then
 * fills the boxes from the stored settings. Save runs as one chain: validate the boxes, probe the
 * credentials, detect a tenant change and clear local data after confirmation, write settings and
 * the bound identity, sync, then mark authorization and close with OK. The shared _saveBusy flag
 * and the disabled footer buttons block Escape, Cancel, Defaults and a second Save until that
 * chain ends. Two layout passes, one for the scroll width and one for DPI-scaled row heights, run
 * on Shown and on every resize.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    /// <summary>
    /// The dialog result is set to OK in one place only, at the end of a successful save and sync;
    /// Escape and Cancel set Cancel.
    /// </summary>
    public class CloudConnectionForm : XtraForm
    {
        /// <summary>
        /// Created in code by AttachCatalogBootstrapRow rather than in InitializeComponent, so it
        /// stays null until the constructor has made that call.
        /// </summary>
        private GroupControl _grpCatalogSync;
        private PanelControl panelRoot;
        private TableLayoutPanel tableRoot;
        private PanelControl panelScroll;
        private TableLayoutPanel tableBody;
        private PanelControl panelIntro;
        private TableLayoutPanel tblIntro;
        private LabelControl lblScreenIntro;
        private LabelControl lblConnectionBadge;
        private GroupControl grpCloudDevice;
        private TableLayoutPanel tblCloudDevice;
        private LabelControl lblCloudBaseUrl;
        private TextEdit txtCloudBaseUrl;
        private LabelControl lblApiKey;
        private ButtonEdit txtApiKey;
        private LabelControl lblTenantId;
        private TextEdit txtTenantId;
        private LabelControl lblFirmaId;
        private TextEdit txtFirmaId;
        private LabelControl lblPosSyncHint;
        /// <summary>
        /// Plain WinForms labels built by AttachCatalogBootstrapRow; RefreshCatalogSyncLabels does
        /// nothing while either one is null.
        /// </summary>
        private Label _lblCatalogLastSync;
        private Label _lblCatalogStatus;
        private SimpleButton btnTestConnection;
        private PanelControl panelFooter;
        private TableLayoutPanel tableFooter;
        private SimpleButton btnSave;
        private SimpleButton btnCancel;
        private SimpleButton btnDefaults;
        private LabelControl lblAppVersion;
        /// <summary>
        /// Host for the catalog status group, added as the last row of tableBody; LayoutScrollWidth
        /// stretches it along with the group boxes.
        /// </summary>
        private TableLayoutPanel _tblCatalogBootstrapHost;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// One settings instance is used for every read and write in this form and is handed to
        /// each sync service the form creates.
        /// </summary>
        private readonly AppSettingsService _settings = new AppSettingsService();

        /// <summary>
        /// Set only for the span of btnSave_Click and cleared in its finally block; the Escape
        /// handler and the Save re-entry check both read it.
        /// </summary>
        private bool _saveBusy;

        /// <summary>
        /// InitializeComponent has to run first because every later call uses the controls it
        /// creates, and AttachCatalogBootstrapRow must follow it because it adds a row after the
        /// designer rows of tableBody.
        /// </summary>
        public CloudConnectionForm()
        {
            InitializeComponent();
            ApplyAppVersionChrome();
            Text = "Bulut Bağlantı";
            MinimumSize = new Size(680, 380);
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;
            // Escape closes the dialog as Cancel even while focus is in an editor, because
            // KeyPreview lets the form see the key first. It does nothing while a save is running.
            KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Escape && !_saveBusy)
                {
                    e.Handled = true;
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
            };
            // Both layout passes run on Shown and on every resize, because widths and DPI-based
            // heights are known only once the form is on screen.
            Shown += (_, __) => LayoutScrollWidth();
            Resize += (_, __) => LayoutScrollWidth();
            Shown += (_, __) => EnsureCloudApiLayoutFitsDpi();
            Resize += (_, __) => EnsureCloudApiLayoutFitsDpi();
            // Field heights are fixed once here, using the DPI that DpiScale can read at
            // construction time.
            ApplyModernInputChrome();
            AttachCatalogBootstrapRow();
            WireBadgeRefreshers();
            SetupApiKeyInput();
        }

        /// <summary>
        /// Sets the title and copies AppVersionInfo.Display into the footer label; the null check
        /// covers a label that has not been created.
        /// </summary>
        private void ApplyAppVersionChrome()
        {
            Text = "Bulut Bağlantı";
            if (lblAppVersion != null)
                lblAppVersion.Text = AppVersionInfo.Display;
        }

        /// <summary>
        /// The show/hide state is a local variable captured by the click handler, so the key starts
        /// masked every time the form is built.
        /// </summary>
        private void SetupApiKeyInput()
        {
            var apiKeyVisible = false;
            txtApiKey.Properties.UseSystemPasswordChar = true;
            // The system password character is used here, so PasswordChar is cleared to keep only
            // one masking mode active.
            txtApiKey.Properties.PasswordChar = '\0';
            // Removing the editor's default buttons leaves only the two added below, so the two
            // reference comparisons in ButtonClick handle every button the editor has.
            txtApiKey.Properties.Buttons.Clear();

            var btnToggle = new EditorButton(ButtonPredefines.Glyph)
            {
                Caption = "Göster",
                ToolTip = "Göster/Gizle"
            };
            btnToggle.Appearance.Font = new Font("Segoe UI", 9F);
            btnToggle.Appearance.Options.UseFont = true;
            var btnCopy = new EditorButton(ButtonPredefines.Glyph)
            {
                Caption = "Kopyala",
                ToolTip = "Kopyala"
            };
            btnCopy.Appearance.Font = new Font("Segoe UI", 9F);
            btnCopy.Appearance.Options.UseFont = true;

            txtApiKey.Properties.Buttons.Add(btnToggle);
            txtApiKey.Properties.Buttons.Add(btnCopy);
            txtApiKey.ButtonClick += (s, e) =>
            {
                if (e.Button == btnToggle)
                {
                    // The mask and the caption change together, and the caption names the next
                    // action: while the key is masked the button reads Göster, and once it is
                    // shown it reads Gizle.
                    apiKeyVisible = !apiKeyVisible;
                    txtApiKey.Properties.UseSystemPasswordChar = !apiKeyVisible;
                    btnToggle.Caption = apiKeyVisible ? "Gizle" : "Göster";
                }
                else if (e.Button == btnCopy)
                {
                    // Copy uses the trimmed key and does nothing when the key is empty.
                    var text = txtApiKey.Text?.Trim();
                    if (!string.IsNullOrEmpty(text))
                    {
                        Clipboard.SetText(text);
                        XtraMessageBox.Show("API Key panoya kopyalandı.", "Bilgi",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            };

            // Validating trims the key in place, so pasted spaces are removed before Save reads
            // the text. The text is reassigned only when trimming changed it, which avoids firing
            // an extra change event.
            txtApiKey.Validating += (s, e) =>
            {
                if (txtApiKey.Text != null)
                {
                    string normalized = txtApiKey.Text.Trim();
                    if (txtApiKey.Text != normalized)
                        txtApiKey.Text = normalized;
                }
            };
        }

        /// <summary>
        /// All four editors share one handler instance, so an edit in any of them runs
        /// RefreshConnectionBadge.
        /// </summary>
        private void WireBadgeRefreshers()
        {
            EventHandler onFieldChanged = (_, __) => RefreshConnectionBadge();
            txtCloudBaseUrl.EditValueChanged += onFieldChanged;
            txtApiKey.EditValueChanged += onFieldChanged;
            txtTenantId.EditValueChanged += onFieldChanged;
            txtFirmaId.EditValueChanged += onFieldChanged;
        }

        /// <summary>
        /// All four fields must be filled in, and the address must be an absolute http or https
        /// URL. Surrounding whitespace does not count as content.
        /// </summary>
        private bool HasMinimumCloudFromForm()
        {
            // A value with no scheme fails TryCreate as an absolute URI. A value with any scheme
            // other than http or https, such as ftp, fails the next check.
            var baseUrl = txtCloudBaseUrl.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(baseUrl) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
                return false;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                return false;
            if (string.IsNullOrWhiteSpace(txtApiKey.Text?.Trim()))
                return false;
            if (string.IsNullOrWhiteSpace(txtTenantId.Text?.Trim()))
                return false;
            if (string.IsNullOrWhiteSpace(txtFirmaId.Text?.Trim()))
                return false;
            return true;
        }

        /// <summary>
        /// The badge reflects the saved settings checked by PosBootstrapGuard, so it changes after
        /// a save and not while the user is typing.
        /// </summary>
        private void RefreshConnectionBadge()
        {
            if (lblConnectionBadge == null) return;
            // Green text on a light green background for a usable stored configuration, grey
            // otherwise; the grey branch matches the look set in InitializeComponent.
            if (PosBootstrapGuard.HasMinimumCloudCatalogSettings(_settings))
            {
                lblConnectionBadge.Appearance.BackColor = Color.FromArgb(220, 252, 231);
                lblConnectionBadge.Appearance.ForeColor = Color.FromArgb(22, 101, 52);
                lblConnectionBadge.Text = "  Bulut bağlantısı aktif  ";
            }
            else
            {
                lblConnectionBadge.Appearance.BackColor = Color.FromArgb(245, 245, 247);
                lblConnectionBadge.Appearance.ForeColor = Color.FromArgb(120, 124, 134);
                lblConnectionBadge.Text = "  Bağlantı yok  ";
            }
        }

        /// <summary>
        /// Runs at Load and again after each save step, so after a save the URL box shows the
        /// normalized value that was stored, not the raw text that was typed.
        /// </summary>
        private void LoadSettingsIntoForm()
        {
            var d = AppSettingsService.DefaultValues;
            // A stored base URL is shown only when it is valid. Otherwise the default from
            // DefaultValues is shown. A missing key, tenant or company value shows as an empty
            // box.
            txtCloudBaseUrl.Text = CloudApiSettings.HasValidCloudBaseUrl(_settings)
                ? CloudApiSettings.GetCloudBaseUrl(_settings)
                : d["CloudBaseUrl"];
            txtApiKey.Text = CloudApiSettings.GetApiKey(_settings) ?? string.Empty;
            txtTenantId.Text = CloudApiSettings.GetTenantId(_settings) ?? string.Empty;
            txtFirmaId.Text = CloudApiSettings.GetFirmaId(_settings) ?? string.Empty;
        }

        /// <summary>
        /// Builds a three-row group holding the last sync time, the sync status and a hint line.
        /// The first two rows are fixed at 22 pixels and the hint gets whatever height remains
        /// inside the 78-pixel host.
        /// </summary>
        private void AttachCatalogBootstrapRow()
        {
            _grpCatalogSync = new GroupControl
            {
                Text = "Katalog durumu",
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                MinimumSize = new Size(200, 0),
                Padding = new Padding(8, 2, 8, 6)
            };
            var stack = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = new Padding(0),
                Padding = new Padding(0, 2, 0, 0)
            };
            stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            stack.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _lblCatalogLastSync = new Label
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 2),
                ForeColor = Color.FromArgb(52, 56, 64),
                Font = new Font("Segoe UI", 9.25F),
                Text = "Son senkron zamanı: —"
            };
            _lblCatalogStatus = new Label
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 2),
                ForeColor = Color.FromArgb(52, 56, 64),
                Font = new Font("Segoe UI", 9.25F),
                Text = "Senkron durumu: —"
            };
            // With AutoSize off, the label wraps its long text inside the last row instead of
            // widening the table.
            var hint = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                ForeColor = Color.FromArgb(120, 124, 134),
                Font = new Font("Segoe UI", 8F),
                Text = "Kaydet ve Senkronize Et: ayarları kaydeder, bağlantıyı doğrular, ürün gruplarını ve ürünleri buluttan çeker."
            };
            stack.Controls.Add(_lblCatalogLastSync, 0, 0);
            stack.Controls.Add(_lblCatalogStatus, 0, 1);
            stack.Controls.Add(hint, 0, 2);
            _grpCatalogSync.Controls.Add(stack);

            // The host is docked to the top with a fixed height, so its height does not depend on
            // the text inside it.
            _tblCatalogBootstrapHost = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Margin = new Padding(0, 0, 0, 4),
                Padding = new Padding(0),
                Height = 78,
                AutoSize = false
            };
            _tblCatalogBootstrapHost.ColumnCount = 1;
            _tblCatalogBootstrapHost.RowCount = 1;
            _tblCatalogBootstrapHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            _tblCatalogBootstrapHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
            _tblCatalogBootstrapHost.Controls.Add(_grpCatalogSync, 0, 0);
            // The catalog status row is appended after the rows InitializeComponent created. Its
            // absolute height of 78 matches the host's fixed height.
            int catIdx = tableBody.RowCount;
            tableBody.RowCount = catIdx + 1;
            tableBody.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
            tableBody.Controls.Add(_tblCatalogBootstrapHost, 0, catIdx);
        }

        /// <summary>
        /// Reads the stored CatalogLastBootstrapUtc and CatalogLastBootstrapStatus keys. It runs at
        /// Load and after each catalog sync attempt, whether that attempt succeeds, fails or
        /// throws.
        /// </summary>
        private void RefreshCatalogSyncLabels()
        {
            if (_lblCatalogLastSync == null || _lblCatalogStatus == null)
                return;
            // A missing key gives null, which becomes an empty string before the trim, so the
            // parse below is skipped and the dash stays.
            var lastRaw = (_settings.GetValue("CatalogLastBootstrapUtc", null) ?? string.Empty).Trim();
            var lastDisplay = "—";
            // The UTC timestamp is parsed with RoundtripKind, so a value ending in Z comes back as
            // Utc and is shown in local time. Other values are shown as stored. A blank or
            // unparsable value shows a dash.
            if (!string.IsNullOrEmpty(lastRaw) && DateTime.TryParse(lastRaw, null, DateTimeStyles.RoundtripKind, out var dt))
                lastDisplay = (dt.Kind == DateTimeKind.Utc ? dt.ToLocalTime() : dt).ToString("g", CultureInfo.CurrentCulture);
            _lblCatalogLastSync.Text = $"Son senkron zamanı: {lastDisplay}";
            var storedStatus = (_settings.GetValue("CatalogLastBootstrapStatus", null) ?? string.Empty).Trim();
            string statusUi;
            // Success and Failed are matched without regard to case. Any other stored status is
            // shown exactly as stored.
            if (string.IsNullOrEmpty(storedStatus))
                statusUi = "Henüz çalıştırılmadı";
            else if (string.Equals(storedStatus, "Success", StringComparison.OrdinalIgnoreCase))
                statusUi = "Başarılı";
            else if (string.Equals(storedStatus, "Failed", StringComparison.OrdinalIgnoreCase))
                statusUi = "Başarısız";
            else
                statusUi = storedStatus;
            _lblCatalogStatus.Text = $"Senkron durumu: {statusUi}";
        }

        /// <summary>
        /// Returns true only when the catalog sync succeeds. A failed personnel or menu sync after
        /// it still returns true and only changes the summary icon to a warning. localDataPurged
        /// changes nothing except the first line of the summary.
        /// </summary>
        private async Task<bool> RunCatalogSyncAfterSaveAsync(bool localDataPurged = false)
        {
            // This check reads the stored settings, which btnSave_Click has already written before
            // calling here.
            if (!PosBootstrapGuard.HasMinimumCloudCatalogSettings(_settings))
            {
                XtraMessageBox.Show(this,
                    "Bulut API ayarları eksik. API Key, Tenant ID ve Firma ID alanlarını kontrol edin.",
                    "Bulut Bağlantı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // The wait form is shown modeless with this form as owner, and Update paints it before
            // the first await so it appears at once; the using block disposes it on every exit.
            using (var wait = new FirstSyncWaitForm())
            {
                wait.Show(this);
                wait.Update();
                try
                {
                    var svc = new ProductCatalogSyncService(_settings);
                    // Passing fullCategoryReplaceIfEmpty as true is done on this path only.
                    // ConfigureAwait(true) keeps the code after the await on the UI thread, which
                    // the label and message box calls need.
                    var result = await svc.SyncFromCloudAsync(fullCategoryReplaceIfEmpty: true, CancellationToken.None).ConfigureAwait(true);
                    // The labels are refreshed before the result is checked, so a failed sync
                    // shows its stored status too.
                    RefreshCatalogSyncLabels();

                    // A failed catalog sync stops here, so the personnel and quick-sale menu syncs
                    // run only after the catalog succeeds.
                    if (!result.Success)
                    {
                        wait.Close();

                        // Tenant blokeliyse kullaniciya net mesaj verilip sonraki senkron adimlari calistirilmiyor.
                        if (PosTenantBlockedDiagnostics.IsTenantBlockedScenario(result.Message))
                        {
                            // The log tag separates this result-based path from the exception path
                            // below, which logs the same stored values under another tag.
                            PosTenantBlockedDiagnostics.LogCatalogHeaders("[RalvaVexTenantDiag save-sync]",
                                (_settings.GetValue("CloudBaseUrl", null) ?? string.Empty).Trim(),
                                CloudApiSettings.GetTenantId(_settings),
                                CloudApiSettings.GetFirmaId(_settings),
                                CloudApiSettings.GetApiKey(_settings));
                            XtraMessageBox.Show(this,
                                PosTenantBlockedDiagnostics.BuildTenantBlockedUserText(),
                                "Katalog Senkronizasyonu — TENANT_BLOCKED",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return false;
                        }

                        // A failed result with no message falls back to a fixed generic text.
                        XtraMessageBox.Show(this,
                            result.Message ?? "Katalog senkronizasyonu başarısız.",
                            "Bulut Bağlantı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }

                    PosPersonnelSyncResult userSync;
                    try
                    {
                        // Clearing the last personnel sync time makes the personnel sync below
                        // start from an empty timestamp instead of continuing from the previous
                        // one.
                        _settings.Upsert("PersonnelLastSyncUtc", string.Empty);
                        var userSvc = new PosPersonnelSyncService(_settings);
                        userSync = await userSvc.SyncAllFromCloudDetailedAsync().ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        // A personnel sync exception becomes a result that carries only the error,
                        // so the menu sync still runs and the summary still reports the failure.
                        userSync = new PosPersonnelSyncResult { Error = ex.Message };
                    }

                    FastSaleMenuSyncResult menuSync = null;
                    try
                    {
                        var menuSvc = new FastSaleMenuSyncService(_settings);
                        menuSync = await menuSvc.SyncInitialAsync(CancellationToken.None).ConfigureAwait(true);
                    }
                    catch (Exception menuEx)
                    {
                        // The menu exception is logged with a catalog-after prefix and then turned
                        // into a failed result for the summary.
                        FastSaleMenuSyncLog.Error("catalog-after " + menuEx.Message);
                        menuSync = FastSaleMenuSyncResult.Fail(menuEx.Message);
                    }

                    // The wait form is closed before the main form refresh and before the summary
                    // box, so that box opens with no wait form over the dialog.
                    wait.Close();

                    // The main form refreshes its catalog only when it owns this dialog.
                    if (Owner is MainForm mf)
                        mf.RefreshCatalogAfterManualBootstrap();

                    // For example, with no purge, 12 categories, 340 products and no alternate
                    // barcodes, the text starts "Ayarlar kaydedildi." and then "12 kategori, 340
                    // ürün yerel kataloga yazıldı.", with the barcode part left out because its
                    // count is 0. The personnel summary follows, and the menu line is added only
                    // when the menu result has a message.
                    var msg =
                        (localDataPurged
                            ? "Yerel SQLite iş verisi temizlendi (katalog, satış, kullanıcı, müşteri, vardiya).\n\n"
                            : "") +
                        $"Ayarlar kaydedildi.\n{result.CategoryCount} kategori, {result.ProductCount} ürün" +
                        (result.AlternativeBarcodeCount > 0
                            ? $", {result.AlternativeBarcodeCount} alt barkod" : "") +
                        " yerel kataloga yazıldı.\n\n" +
                        (userSync != null ? userSync.ToUserSummary() : "Kullanıcı senkronu çalıştırılmadı.") +
                        (menuSync != null && !string.IsNullOrWhiteSpace(menuSync.Message)
                            ? "\n\nHızlı menü: " + menuSync.Message
                            : string.Empty);
                    if (!string.IsNullOrWhiteSpace(result.GroupSyncWarning))
                    {
                        msg += "\n\n" + result.GroupSyncWarning;
                        // The group alert is recorded as shown here, presumably so the same
                        // missing or ambiguous groups are not announced again elsewhere.
                        ProductGroupSyncAlert.RememberShown(result.MissingProductGroups, result.AmbiguousProductGroups);
                    }

                    // The icon is Warning when there is a group warning, when the personnel sync
                    // failed, or when the menu sync failed without being skipped. A skipped menu
                    // sync alone keeps the Information icon.
                    XtraMessageBox.Show(this,
                        msg,
                        "Bulut Bağlantı", MessageBoxButtons.OK,
                        !string.IsNullOrWhiteSpace(result.GroupSyncWarning) ||
                        (userSync != null && !userSync.Success) ||
                        (menuSync != null && !menuSync.Success && !menuSync.Skipped)
                            ? MessageBoxIcon.Warning
                            : MessageBoxIcon.Information);
                    // Reaching here means the catalog part succeeded, which is the only thing the
                    // caller treats as success.
                    return true;
                }
                catch (Exception ex)
                {
                    wait.Close();
                    RefreshCatalogSyncLabels();

                    // Yakalanan exception'larda da TENANT_BLOCKED tespiti yapilip net mesaj veriliyor.
                    if (PosTenantBlockedDiagnostics.IsTenantBlockedScenario(ex.Message))
                    {
                        PosTenantBlockedDiagnostics.LogCatalogHeaders("[RalvaVexTenantDiag save-sync-exception]",
                            (_settings.GetValue("CloudBaseUrl", null) ?? string.Empty).Trim(),
                            CloudApiSettings.GetTenantId(_settings),
                            CloudApiSettings.GetFirmaId(_settings),
                            CloudApiSettings.GetApiKey(_settings));
                        XtraMessageBox.Show(this,
                            PosTenantBlockedDiagnostics.BuildTenantBlockedUserText() + "\n\n---\n" + ex.Message,
                            "Katalog Senkronizasyonu — TENANT_BLOCKED",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }

                    // The inner exception type and message are added because the outer message
                    // alone often hides the cause.
                    var inner = ex.InnerException != null
                        ? ex.InnerException.GetType().FullName + ": " + ex.InnerException.Message
                        : "(InnerException yok)";
                    XtraMessageBox.Show(this,
                        "Katalog senkronizasyonu sırasında hata:\n\n" + ex.Message + "\n\n" + inner,
                        "Bulut Bağlantı", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                finally
                {
                    // Close may already have run on an earlier path. The IsDisposed check keeps
                    // this second Close from acting on a disposed form.
                    if (!wait.IsDisposed)
                        wait.Close();
                }
            }
        }

        /// <summary>
        /// All four editors get the same DPI-scaled height, font, soft border and horizontal
        /// padding.
        /// </summary>
        private void ApplyModernInputChrome()
        {
            var softBorder = Color.FromArgb(218, 222, 230);
            var pad = new Padding(10, 0, 10, 0);
            // 28 logical pixels gives 28 at 96 DPI and 35 at 120 DPI.
            var fieldH = DpiScale(28);

            ApplyTextEditChrome(txtCloudBaseUrl, fieldH, softBorder, pad);
            ApplyTextEditChrome(txtApiKey, fieldH, softBorder, pad);

            ApplyTextEditChrome(txtTenantId, fieldH, softBorder, pad);
            ApplyTextEditChrome(txtFirmaId, fieldH, softBorder, pad);

            // API Key masked by default
            txtApiKey.Properties.UseSystemPasswordChar = true;
        }

        /// <summary>
        /// Logical pixels are scaled to the device DPI with 96 as the base, so 28 becomes 42 at 144
        /// DPI. A DPI of zero falls back to a scale of 1.
        /// </summary>
        private int DpiScale(int px)
        {
            int dpi;
            try { dpi = ResponsiveLayoutService.ReadDeviceDpi(this); } catch { dpi = 0; }
            return (int)Math.Round(px * (dpi > 0 ? dpi / 96f : 1f));
        }

        /// <summary>
        /// Runs at Load, on Shown and on every resize. It turns the designer's row styles into
        /// absolute heights that track the current DPI and the real editor height.
        /// </summary>
        private void EnsureCloudApiLayoutFitsDpi()
        {
            if (grpCloudDevice == null || tblCloudDevice == null) return;

            // Each input row is at least 34 logical pixels high at the current DPI, or the field
            // height plus 8 pixels if that is larger. For example, at 144 DPI the minimum is 51.
            var rowH = Math.Max(DpiScale(34), (txtCloudBaseUrl?.Height ?? 0) + DpiScale(8));
            // The hint row is sized to the label's preferred height plus a DPI-scaled 8, with a
            // scaled 28 as the floor, so a longer wrapped hint gets a taller row.
            var syncH = Math.Max(DpiScale(28), (lblPosSyncHint?.PreferredSize.Height ?? 0) + DpiScale(8));

            // The first four rows hold the URL, key, tenant and company fields. Row 4 holds the
            // hint, so these indexes must follow the row layout in InitializeComponent.
            for (var i = 0; i < 4; i++)
            {
                tblCloudDevice.RowStyles[i].SizeType = SizeType.Absolute;
                tblCloudDevice.RowStyles[i].Height = rowH;
            }

            tblCloudDevice.RowStyles[4].SizeType = SizeType.Absolute;
            tblCloudDevice.RowStyles[4].Height = syncH;

            // With 34-pixel rows at 96 DPI and a 28-pixel hint row, the group needs 136 + 28 + 8
            // padding + 30 for the caption, which gives 202. The group height only grows here and
            // never shrinks.
            var need = (rowH * 4) + syncH + grpCloudDevice.Padding.Vertical + DpiScale(30);
            // Only the minimum height is replaced; the minimum width set in the designer is kept.
            grpCloudDevice.MinimumSize = new Size(grpCloudDevice.MinimumSize.Width, need);
            grpCloudDevice.Height = Math.Max(grpCloudDevice.Height, need);
        }

        /// <summary>
        /// Turning AutoHeight off lets the fixed Height stick instead of being computed from the
        /// font. A null editor is skipped without error.
        /// </summary>
        private static void ApplyTextEditChrome(TextEdit te, int fixedHeightPx, Color softBorder, Padding pad)
        {
            if (te == null) return;
            te.Properties.AutoHeight = false;
            te.Height = fixedHeightPx;
            te.Properties.Appearance.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
            te.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            te.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            te.Properties.Appearance.Options.UseTextOptions = true;
            te.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            te.Properties.Appearance.BorderColor = softBorder;
            te.Properties.Appearance.Options.UseBorderColor = true;
            te.Properties.Padding = pad;
        }

        /// <summary>
        /// tableBody is docked to the top and sizes itself, so its width is set here by hand. The
        /// padding of 2 on each side turns a client width of 876 into 872, and a client width of
        /// 300 is raised to the 320 floor.
        /// </summary>
        private void LayoutScrollWidth()
        {
            if (panelScroll == null || tableBody == null) return;
            // The width is the panel's client width minus its padding, with a floor of 320. Only
            // the group boxes, the intro panel and the catalog host are stretched.
            var w = Math.Max(320, panelScroll.ClientSize.Width - panelScroll.Padding.Horizontal);
            tableBody.Width = w;
            foreach (Control c in tableBody.Controls)
            {
                if (c is GroupControl gc)
                    gc.Width = w;
                if (c == panelIntro)
                    c.Width = w;
                if (c == _tblCatalogBootstrapHost)
                    c.Width = w;
            }
        }

        /// <summary>
        /// Setting the boxes fires EditValueChanged, which already refreshes the badge. The
        /// explicit refresh and layout calls after it cover the case where no value changed.
        /// </summary>
        private void CloudConnectionForm_Load(object sender, EventArgs e)
        {
            LoadSettingsIntoForm();
            RefreshCatalogSyncLabels();
            RefreshConnectionBadge();
            EnsureCloudApiLayoutFitsDpi();
        }

        /// <summary>
        /// async void is used because this is a click handler. The awaits resume on the UI thread,
        /// so every control access after them stays on that thread.
        /// </summary>
        private async void btnSave_Click(object sender, EventArgs e)
        {
            // A click that arrives while a save is running is dropped here.
            if (_saveBusy) return;

            // Only the text in the boxes is checked at this point; nothing has been sent or stored
            // yet.
            if (!HasMinimumCloudFromForm())
            {
                XtraMessageBox.Show(this,
                    "API Adresi, API Key, Tenant ID ve Firma ID gereklidir.",
                    "Bulut Bağlantı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var baseUrl = txtCloudBaseUrl.Text?.Trim() ?? string.Empty;
            // An address that contains the host this message calls wrong is rejected with the
            // correct address. This happens before the busy state is set, so no button is
            // disabled.
            if (baseUrl.IndexOf("https://www.retail-cloud.example", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                XtraMessageBox.Show(this,
                    "Yanlış API adresi. Doğru adres:\nhttps://api.retail-cloud.example",
                    "Bulut Bağlantı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The busy flag and disabled buttons block a second save, Cancel and Defaults while
            // the awaits are running. The finally block restores them on every exit path,
            // including the early returns.
            _saveBusy = true;
            btnSave.Enabled = false;
            btnCancel.Enabled = false;
            btnDefaults.Enabled = false;
            try
            {
                // The normalized address is the one that is probed, compared and saved; the raw
                // text is used only for the checks above.
                var normalizedCloud = CloudApiUrlNormalizer.Normalize(baseUrl);
                var newTenantId = txtTenantId.Text?.Trim() ?? string.Empty;
                var newFirmaId = txtFirmaId.Text?.Trim() ?? string.Empty;
                var newApiKey = txtApiKey.Text?.Trim() ?? string.Empty;

                // This makes sure a device code is stored before it is read here; it is read from
                // the database only and trimmed, so a missing value becomes an empty string.
                PosDeviceIdentity.Ensure(_settings);
                // The device code is passed to the tenant-change comparison below.
                var deviceCode = (_settings.GetValueDatabaseOnly("PosDeviceCode") ?? string.Empty).Trim();

                // The probe has its own wait form, which the using block disposes before the
                // tenant check begins.
                using (var waitProbe = new FirstSyncWaitForm())
                {
                    waitProbe.Show(this);
                    waitProbe.Update();
                    // Credentials are checked against the server before anything is saved or
                    // cleared. A failed check leaves the stored settings and local data as they
                    // were.
                    var probe = await CloudCredentialProbeService.ValidateAsync(normalizedCloud, newApiKey, newTenantId, newFirmaId, CancellationToken.None).ConfigureAwait(true);
                    waitProbe.Close();
                    if (!probe.Success)
                    {
                        XtraMessageBox.Show(this, probe.Message ?? "API kimliği doğrulanamadı.",
                            "Bulut Bağlantı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // This return runs the finally block, which clears the busy flag and
                        // enables the buttons again.
                        return;
                    }
                }

                // The device code must exist before this comparison, which is why
                // PosDeviceIdentity.Ensure runs first. The comparison must also run before
                // SaveMany, because it compares the new values with the identity that is stored
                // now.
                var tenantChanged = LocalCatalogScopeGuard.IsTenantIdentityChange(
                    _settings, normalizedCloud, newTenantId, newFirmaId, deviceCode);

                // The confirmation appears only when the identity differs from the one bound on
                // the previous save.
                if (tenantChanged)
                {
                    var confirm = XtraMessageBox.Show(this,
                        LocalCatalogScopeGuard.TenantChangeConfirmationText() + Environment.NewLine + Environment.NewLine + "Devam etmek istiyor musunuz?",
                        "Firma bağlantısı",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);
                    if (confirm != DialogResult.Yes)
                        return;

                    // The local database is cleared only after the user answers Yes and before
                    // anything new is saved, so the new tenant's data is never merged into the old
                    // tenant's rows. Choosing No returns before any setting is written.
                    LocalCatalogScopeGuard.ResetLocalDatabaseForTenantChange();
                }

                // The base URL is stored as the normalized value, and the key, tenant and company
                // values are stored trimmed.
                var items = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("CloudBaseUrl", normalizedCloud),
                    new KeyValuePair<string, string>("ApiKey", newApiKey),
                    new KeyValuePair<string, string>("TenantId", newTenantId),
                    new KeyValuePair<string, string>("FirmaId", newFirmaId),
                    new KeyValuePair<string, string>("PosApiKey", newApiKey),
                    new KeyValuePair<string, string>("PosTenantId", newTenantId),
                    new KeyValuePair<string, string>("PosFirmaId", newFirmaId),
                    // Firma API Key kullanıldığında sahte / seed ürün katalogu açılmasın.
                    new KeyValuePair<string, string>("AllowDemoCatalog", "false")
                };
                // The key, tenant and company values are written under both the plain names and
                // the Pos-prefixed names, so readers of either name get the same values.
                // AllowDemoCatalog is forced off on every save.
                _settings.SaveMany(items);
                // This records the identity that the next IsTenantIdentityChange call compares
                // against. It runs after SaveMany so it records the values just saved.
                LocalCatalogScopeGuard.PersistBoundIdentity(_settings);
                // The boxes and badge are reloaded from storage before the sync starts, so they
                // show the saved values while it runs.
                LoadSettingsIntoForm();
                RefreshConnectionBadge();

                // Sync runs only after the new settings and bound identity are saved, because
                // RunCatalogSyncAfterSaveAsync checks and reads the stored settings, not the text
                // boxes. The tenantChanged flag is passed so the summary can say local data was
                // cleared.
                var synced = await RunCatalogSyncAfterSaveAsync(tenantChanged).ConfigureAwait(true);
                // On failure the form stays open with the saved settings reloaded, so the user can
                // correct them and press Save again.
                if (!synced)
                {
                    // After a failed sync the settings stay saved and the bound identity stays
                    // updated, so a new Save with the same values does not count as a tenant
                    // change again.
                    LoadSettingsIntoForm();
                    RefreshConnectionBadge();
                    return;
                }

                // Authorization is marked OK only after a catalog sync succeeds. A failed probe or
                // a failed sync never reaches this line.
                CloudConnectionResetService.MarkCloudAuthorizationOk(_settings);

                LoadSettingsIntoForm();
                RefreshConnectionBadge();
                // OK is set here and nowhere else in the form, after authorization has been
                // marked.
                DialogResult = DialogResult.OK;
                Close();
            }
            finally
            {
                _saveBusy = false;
                // The form may already be closed and disposed after a successful save, so the
                // buttons are touched only while it is alive.
                if (!IsDisposed)
                {
                    btnSave.Enabled = true;
                    btnCancel.Enabled = true;
                    btnDefaults.Enabled = true;
                }
            }
        }

        /// <summary>
        /// The button is disabled while a save runs, so it can act only between saves.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Fills the boxes only and writes nothing; the values are stored only when Save is
        /// pressed. If DefaultValues has no ApiKey entry, the key box is left empty and Save stops
        /// at HasMinimumCloudFromForm until a key is typed.
        /// </summary>
        private void btnDefaults_Click(object sender, EventArgs e)
        {
            var d = AppSettingsService.DefaultValues;
            txtCloudBaseUrl.Text = d["CloudBaseUrl"];
            // The key and company entries may be missing from DefaultValues, so they fall back to
            // empty. CloudBaseUrl and TenantId are read directly and are expected to exist.
            txtApiKey.Text = d.ContainsKey("ApiKey") ? d["ApiKey"] : string.Empty;
            txtTenantId.Text = d["TenantId"];
            txtFirmaId.Text = d.ContainsKey("FirmaId") ? d["FirmaId"] : string.Empty;
            RefreshConnectionBadge();
        }

        /// <summary>
        /// Disposes the designer container when there is one, then lets the base form dispose its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// tableBody puts the intro panel in row 0 and the API group in row 1. tblCloudDevice has
        /// four fixed 34-pixel rows and an auto-sized hint row, which EnsureCloudApiLayoutFitsDpi
        /// later replaces. The footer's middle column takes 100 percent and holds no control, so it
        /// acts as the spacer between Defaults and Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            panelRoot = new PanelControl();
            tableRoot = new TableLayoutPanel();
            panelScroll = new PanelControl();
            tableBody = new TableLayoutPanel();
            grpCloudDevice = new GroupControl();
            tblCloudDevice = new TableLayoutPanel();
            lblCloudBaseUrl = new LabelControl();
            txtCloudBaseUrl = new TextEdit();
            lblApiKey = new LabelControl();
            txtApiKey = new ButtonEdit();
            lblTenantId = new LabelControl();
            txtTenantId = new TextEdit();
            lblFirmaId = new LabelControl();
            txtFirmaId = new TextEdit();
            lblPosSyncHint = new LabelControl();
            panelIntro = new PanelControl();
            tblIntro = new TableLayoutPanel();
            lblScreenIntro = new LabelControl();
            lblConnectionBadge = new LabelControl();
            panelFooter = new PanelControl();
            tableFooter = new TableLayoutPanel();
            lblAppVersion = new LabelControl();
            btnDefaults = new SimpleButton();
            btnCancel = new SimpleButton();
            btnSave = new SimpleButton();
            btnTestConnection = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)panelRoot).BeginInit();
            panelRoot.SuspendLayout();
            tableRoot.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)panelScroll).BeginInit();
            panelScroll.SuspendLayout();
            tableBody.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)grpCloudDevice).BeginInit();
            grpCloudDevice.SuspendLayout();
            tblCloudDevice.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtCloudBaseUrl.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtApiKey.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtTenantId.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtFirmaId.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)panelIntro).BeginInit();
            panelIntro.SuspendLayout();
            tblIntro.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)panelFooter).BeginInit();
            panelFooter.SuspendLayout();
            tableFooter.SuspendLayout();
            SuspendLayout();

            // panelRoot
            panelRoot.BorderStyle = BorderStyles.NoBorder;
            panelRoot.Controls.Add(tableRoot);
            panelRoot.Dock = DockStyle.Fill;
            panelRoot.Location = new Point(0, 0);
            panelRoot.Name = "panelRoot";
            panelRoot.Padding = new Padding(12, 10, 12, 8);
            panelRoot.Size = new Size(900, 622);
            panelRoot.TabIndex = 0;

            // tableRoot
            tableRoot.ColumnCount = 1;
            tableRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableRoot.Controls.Add(panelScroll, 0, 0);
            tableRoot.Controls.Add(panelFooter, 0, 1);
            tableRoot.Dock = DockStyle.Fill;
            tableRoot.Location = new Point(12, 10);
            tableRoot.Margin = new Padding(0);
            tableRoot.Name = "tableRoot";
            tableRoot.RowCount = 2;
            tableRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
            tableRoot.Size = new Size(876, 604);
            tableRoot.TabIndex = 0;

            // panelScroll
            panelScroll.Appearance.BackColor = Color.FromArgb(248, 249, 252);
            panelScroll.Appearance.Options.UseBackColor = true;
            panelScroll.BorderStyle = BorderStyles.NoBorder;
            panelScroll.Controls.Add(tableBody);
            panelScroll.Dock = DockStyle.Fill;
            panelScroll.Location = new Point(0, 0);
            panelScroll.Margin = new Padding(0);
            panelScroll.Name = "panelScroll";
            panelScroll.Padding = new Padding(2);
            panelScroll.Size = new Size(876, 558);
            panelScroll.TabIndex = 0;

            // tableBody
            tableBody.AutoSize = true;
            tableBody.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tableBody.BackColor = Color.Transparent;
            tableBody.ColumnCount = 1;
            tableBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableBody.Controls.Add(grpCloudDevice, 0, 1);
            tableBody.Controls.Add(panelIntro, 0, 0);
            tableBody.Dock = DockStyle.Top;
            tableBody.Location = new Point(2, 2);
            tableBody.Margin = new Padding(0);
            tableBody.MinimumSize = new Size(200, 1);
            tableBody.Name = "tableBody";
            tableBody.RowCount = 2;
            tableBody.RowStyles.Add(new RowStyle());
            tableBody.RowStyles.Add(new RowStyle());
            tableBody.Size = new Size(872, 245);
            tableBody.TabIndex = 0;

            // grpCloudDevice
            grpCloudDevice.AppearanceCaption.Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold);
            grpCloudDevice.AppearanceCaption.ForeColor = Color.FromArgb(40, 44, 52);
            grpCloudDevice.AppearanceCaption.Options.UseFont = true;
            grpCloudDevice.AppearanceCaption.Options.UseForeColor = true;
            grpCloudDevice.AutoSize = true;
            grpCloudDevice.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            grpCloudDevice.Controls.Add(tblCloudDevice);
            grpCloudDevice.Dock = DockStyle.Top;
            grpCloudDevice.Location = new Point(0, 64);
            grpCloudDevice.Margin = new Padding(0, 0, 0, 6);
            grpCloudDevice.MinimumSize = new Size(200, 175);
            grpCloudDevice.Name = "grpCloudDevice";
            grpCloudDevice.Padding = new Padding(10, 2, 10, 6);
            grpCloudDevice.Size = new Size(872, 175);
            grpCloudDevice.TabIndex = 1;
            grpCloudDevice.Text = "Firma API Key";

            // tblCloudDevice
            tblCloudDevice.ColumnCount = 2;
            tblCloudDevice.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140F));
            tblCloudDevice.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tblCloudDevice.Controls.Add(lblCloudBaseUrl, 0, 0);
            tblCloudDevice.Controls.Add(txtCloudBaseUrl, 1, 0);
            tblCloudDevice.Controls.Add(lblApiKey, 0, 1);
            tblCloudDevice.Controls.Add(txtApiKey, 1, 1);
            tblCloudDevice.Controls.Add(lblTenantId, 0, 2);
            tblCloudDevice.Controls.Add(txtTenantId, 1, 2);
            tblCloudDevice.Controls.Add(lblFirmaId, 0, 3);
            tblCloudDevice.Controls.Add(txtFirmaId, 1, 3);
            tblCloudDevice.Controls.Add(lblPosSyncHint, 0, 4);
            tblCloudDevice.Dock = DockStyle.Fill;
            tblCloudDevice.Location = new Point(12, 25);
            tblCloudDevice.Margin = new Padding(0);
            tblCloudDevice.Name = "tblCloudDevice";
            tblCloudDevice.Padding = new Padding(0, 2, 0, 0);
            tblCloudDevice.RowCount = 5;
            tblCloudDevice.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            tblCloudDevice.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            tblCloudDevice.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            tblCloudDevice.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            tblCloudDevice.RowStyles.Add(new RowStyle());
            tblCloudDevice.Size = new Size(848, 142);
            tblCloudDevice.TabIndex = 0;

            // lblCloudBaseUrl
            lblCloudBaseUrl.Appearance.Font = new Font("Segoe UI", 9F);
            lblCloudBaseUrl.Appearance.ForeColor = Color.FromArgb(88, 92, 102);
            lblCloudBaseUrl.Appearance.Options.UseFont = true;
            lblCloudBaseUrl.Appearance.Options.UseForeColor = true;
            lblCloudBaseUrl.AutoSizeMode = LabelAutoSizeMode.None;
            lblCloudBaseUrl.Dock = DockStyle.Fill;
            lblCloudBaseUrl.Location = new Point(0, 2);
            lblCloudBaseUrl.Margin = new Padding(0, 0, 8, 0);
            lblCloudBaseUrl.Name = "lblCloudBaseUrl";
            lblCloudBaseUrl.Size = new Size(132, 34);
            lblCloudBaseUrl.TabIndex = 0;
            lblCloudBaseUrl.Text = "API Adresi";

            // txtCloudBaseUrl
            txtCloudBaseUrl.Dock = DockStyle.Fill;
            txtCloudBaseUrl.Location = new Point(140, 3);
            txtCloudBaseUrl.Margin = new Padding(0, 1, 0, 2);
            txtCloudBaseUrl.Name = "txtCloudBaseUrl";
            txtCloudBaseUrl.Properties.NullValuePrompt = "https://api.retail-cloud.example";
            txtCloudBaseUrl.Size = new Size(708, 20);
            txtCloudBaseUrl.TabIndex = 1;

            // lblApiKey
            lblApiKey.Appearance.Font = new Font("Segoe UI", 9F);
            lblApiKey.Appearance.ForeColor = Color.FromArgb(88, 92, 102);
            lblApiKey.Appearance.Options.UseFont = true;
            lblApiKey.Appearance.Options.UseForeColor = true;
            lblApiKey.AutoSizeMode = LabelAutoSizeMode.None;
            lblApiKey.Dock = DockStyle.Fill;
            lblApiKey.Location = new Point(0, 36);
            lblApiKey.Margin = new Padding(0, 0, 8, 0);
            lblApiKey.Name = "lblApiKey";
            lblApiKey.Size = new Size(132, 34);
            lblApiKey.TabIndex = 2;
            lblApiKey.Text = "API Key";

            // txtApiKey
            txtApiKey.Dock = DockStyle.Fill;
            txtApiKey.Location = new Point(140, 37);
            txtApiKey.Margin = new Padding(0, 1, 0, 2);
            txtApiKey.Name = "txtApiKey";
            txtApiKey.Size = new Size(708, 20);
            txtApiKey.TabIndex = 3;

            // lblTenantId
            lblTenantId.Appearance.Font = new Font("Segoe UI", 9F);
            lblTenantId.Appearance.ForeColor = Color.FromArgb(88, 92, 102);
            lblTenantId.Appearance.Options.UseFont = true;
            lblTenantId.Appearance.Options.UseForeColor = true;
            lblTenantId.AutoSizeMode = LabelAutoSizeMode.None;
            lblTenantId.Dock = DockStyle.Fill;
            lblTenantId.Location = new Point(0, 70);
            lblTenantId.Margin = new Padding(0, 0, 8, 0);
            lblTenantId.Name = "lblTenantId";
            lblTenantId.Size = new Size(132, 34);
            lblTenantId.TabIndex = 4;
            lblTenantId.Text = "Tenant ID";

            // txtTenantId
            txtTenantId.Dock = DockStyle.Fill;
            txtTenantId.Location = new Point(140, 71);
            txtTenantId.Margin = new Padding(0, 1, 0, 2);
            txtTenantId.Name = "txtTenantId";
            txtTenantId.Size = new Size(708, 20);
            txtTenantId.TabIndex = 5;

            // lblFirmaId
            lblFirmaId.Appearance.Font = new Font("Segoe UI", 9F);
            lblFirmaId.Appearance.ForeColor = Color.FromArgb(88, 92, 102);
            lblFirmaId.Appearance.Options.UseFont = true;
            lblFirmaId.Appearance.Options.UseForeColor = true;
            lblFirmaId.AutoSizeMode = LabelAutoSizeMode.None;
            lblFirmaId.Dock = DockStyle.Fill;
            lblFirmaId.Location = new Point(0, 104);
            lblFirmaId.Margin = new Padding(0, 0, 8, 0);
            lblFirmaId.Name = "lblFirmaId";
            lblFirmaId.Size = new Size(132, 34);
            lblFirmaId.TabIndex = 6;
            lblFirmaId.Text = "Firma ID";

            // txtFirmaId
            txtFirmaId.Dock = DockStyle.Fill;
            txtFirmaId.Location = new Point(140, 105);
            txtFirmaId.Margin = new Padding(0, 1, 0, 2);
            txtFirmaId.Name = "txtFirmaId";
            txtFirmaId.Size = new Size(708, 20);
            txtFirmaId.TabIndex = 7;

            // lblPosSyncHint
            lblPosSyncHint.Appearance.Font = new Font("Segoe UI", 8.25F);
            lblPosSyncHint.Appearance.ForeColor = Color.FromArgb(120, 124, 134);
            lblPosSyncHint.Appearance.Options.UseFont = true;
            lblPosSyncHint.Appearance.Options.UseForeColor = true;
            lblPosSyncHint.AutoSizeMode = LabelAutoSizeMode.Vertical;
            tblCloudDevice.SetColumnSpan(lblPosSyncHint, 2);
            lblPosSyncHint.Dock = DockStyle.Fill;
            lblPosSyncHint.Location = new Point(0, 138);
            lblPosSyncHint.Margin = new Padding(0, 0, 0, 2);
            lblPosSyncHint.Name = "lblPosSyncHint";
            lblPosSyncHint.Size = new Size(848, 13);
            lblPosSyncHint.TabIndex = 8;
            lblPosSyncHint.Text = "SuperAdmin → Firma Düzenle → Firma API Key değerlerini girin. Kaydet ile ayarlar kaydedilir ve katalog (ürün / ürün grubu) otomatik senkron edilir.";

            // panelIntro
            panelIntro.BorderStyle = BorderStyles.NoBorder;
            panelIntro.Controls.Add(tblIntro);
            panelIntro.Dock = DockStyle.Top;
            panelIntro.Location = new Point(0, 0);
            panelIntro.Margin = new Padding(0, 0, 0, 6);
            panelIntro.Name = "panelIntro";
            panelIntro.Padding = new Padding(0, 0, 0, 2);
            panelIntro.Size = new Size(872, 58);
            panelIntro.TabIndex = 0;

            // tblIntro
            tblIntro.ColumnCount = 1;
            tblIntro.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tblIntro.Controls.Add(lblScreenIntro, 0, 0);
            tblIntro.Controls.Add(lblConnectionBadge, 0, 1);
            tblIntro.Dock = DockStyle.Fill;
            tblIntro.Location = new Point(0, 0);
            tblIntro.Margin = new Padding(0);
            tblIntro.Name = "tblIntro";
            tblIntro.RowCount = 2;
            tblIntro.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            tblIntro.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            tblIntro.Size = new Size(872, 56);
            tblIntro.TabIndex = 0;

            // lblScreenIntro
            lblScreenIntro.Appearance.Font = new Font("Segoe UI", 8.75F);
            lblScreenIntro.Appearance.ForeColor = Color.FromArgb(72, 76, 86);
            lblScreenIntro.Appearance.Options.UseFont = true;
            lblScreenIntro.Appearance.Options.UseForeColor = true;
            lblScreenIntro.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblScreenIntro.Dock = DockStyle.Fill;
            lblScreenIntro.Location = new Point(0, 0);
            lblScreenIntro.Margin = new Padding(0, 0, 0, 4);
            lblScreenIntro.Name = "lblScreenIntro";
            lblScreenIntro.Size = new Size(872, 30);
            lblScreenIntro.TabIndex = 0;
            lblScreenIntro.Text = "API Key, Tenant ID ve Firma ID girip Kaydet’e basın. Bağlantı doğrulanır; ürünler ve ürün grupları buluttan çekilir.";

            // lblConnectionBadge
            lblConnectionBadge.Appearance.BackColor = Color.FromArgb(245, 245, 247);
            lblConnectionBadge.Appearance.Font = new Font("Segoe UI Semibold", 8.75F);
            lblConnectionBadge.Appearance.ForeColor = Color.FromArgb(120, 124, 134);
            lblConnectionBadge.Appearance.Options.UseBackColor = true;
            lblConnectionBadge.Appearance.Options.UseFont = true;
            lblConnectionBadge.Appearance.Options.UseForeColor = true;
            lblConnectionBadge.AutoSizeMode = LabelAutoSizeMode.None;
            lblConnectionBadge.Dock = DockStyle.Left;
            lblConnectionBadge.Location = new Point(0, 34);
            lblConnectionBadge.Margin = new Padding(0);
            lblConnectionBadge.Name = "lblConnectionBadge";
            lblConnectionBadge.Size = new Size(280, 24);
            lblConnectionBadge.TabIndex = 1;
            lblConnectionBadge.Text = "Bağlantı yok";

            // panelFooter
            panelFooter.BorderStyle = BorderStyles.NoBorder;
            panelFooter.Controls.Add(tableFooter);
            panelFooter.Dock = DockStyle.Fill;
            panelFooter.Location = new Point(0, 558);
            panelFooter.Margin = new Padding(0);
            panelFooter.Name = "panelFooter";
            panelFooter.Padding = new Padding(0, 2, 0, 0);
            panelFooter.Size = new Size(876, 46);
            panelFooter.TabIndex = 1;

            // tableFooter
            tableFooter.ColumnCount = 5;
            tableFooter.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
            tableFooter.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 168F));
            tableFooter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableFooter.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108F));
            tableFooter.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210F));
            tableFooter.Controls.Add(lblAppVersion, 0, 0);
            tableFooter.Controls.Add(btnDefaults, 1, 0);
            tableFooter.Controls.Add(btnCancel, 3, 0);
            tableFooter.Controls.Add(btnSave, 4, 0);
            tableFooter.Dock = DockStyle.Fill;
            tableFooter.Location = new Point(0, 2);
            tableFooter.Margin = new Padding(0);
            tableFooter.Name = "tableFooter";
            tableFooter.RowCount = 1;
            tableFooter.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableFooter.Size = new Size(876, 44);
            tableFooter.TabIndex = 0;

            // lblAppVersion
            lblAppVersion.Appearance.Font = new Font("Segoe UI Semibold", 9.5F);
            lblAppVersion.Appearance.ForeColor = Color.FromArgb(56, 60, 70);
            lblAppVersion.Appearance.Options.UseFont = true;
            lblAppVersion.Appearance.Options.UseForeColor = true;
            lblAppVersion.Appearance.Options.UseTextOptions = true;
            lblAppVersion.Appearance.TextOptions.HAlignment = HorzAlignment.Near;
            lblAppVersion.AutoSizeMode = LabelAutoSizeMode.None;
            lblAppVersion.Dock = DockStyle.Fill;
            lblAppVersion.Location = new Point(0, 0);
            lblAppVersion.Margin = new Padding(0, 0, 8, 0);
            lblAppVersion.Name = "lblAppVersion";
            lblAppVersion.Size = new Size(172, 44);
            lblAppVersion.TabIndex = 3;
            lblAppVersion.Text = "v—";

            // btnDefaults
            btnDefaults.Appearance.BackColor = Color.Transparent;
            btnDefaults.Appearance.Font = new Font("Segoe UI Semibold", 8.75F, FontStyle.Underline);
            btnDefaults.Appearance.ForeColor = Color.FromArgb(25, 118, 210);
            btnDefaults.Appearance.Options.UseBackColor = true;
            btnDefaults.Appearance.Options.UseFont = true;
            btnDefaults.Appearance.Options.UseForeColor = true;
            btnDefaults.Cursor = Cursors.Hand;
            btnDefaults.Dock = DockStyle.Left;
            btnDefaults.Location = new Point(180, 2);
            btnDefaults.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btnDefaults.LookAndFeel.UseDefaultLookAndFeel = false;
            btnDefaults.Margin = new Padding(0, 2, 0, 0);
            btnDefaults.Name = "btnDefaults";
            btnDefaults.Size = new Size(168, 42);
            btnDefaults.TabIndex = 0;
            btnDefaults.Text = "Varsayılanlara dön";
            btnDefaults.Click += btnDefaults_Click;

            // btnCancel
            btnCancel.Appearance.BackColor = Color.White;
            btnCancel.Appearance.BorderColor = Color.FromArgb(210, 214, 222);
            btnCancel.Appearance.Font = new Font("Segoe UI Semibold", 9.25F);
            btnCancel.Appearance.ForeColor = Color.FromArgb(56, 60, 70);
            btnCancel.Appearance.Options.UseBackColor = true;
            btnCancel.Appearance.Options.UseBorderColor = true;
            btnCancel.Appearance.Options.UseFont = true;
            btnCancel.Appearance.Options.UseForeColor = true;
            btnCancel.Cursor = Cursors.Hand;
            btnCancel.Dock = DockStyle.Fill;
            btnCancel.Location = new Point(558, 0);
            btnCancel.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btnCancel.LookAndFeel.UseDefaultLookAndFeel = false;
            btnCancel.Margin = new Padding(0, 0, 8, 0);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(100, 44);
            btnCancel.TabIndex = 1;
            btnCancel.Text = "Vazgeç";
            btnCancel.Click += btnCancel_Click;

            // btnSave
            btnSave.Appearance.BackColor = Color.FromArgb(46, 125, 50);
            btnSave.Appearance.Font = new Font("Segoe UI Semibold", 10.25F);
            btnSave.Appearance.ForeColor = Color.White;
            btnSave.Appearance.Options.UseBackColor = true;
            btnSave.Appearance.Options.UseFont = true;
            btnSave.Appearance.Options.UseForeColor = true;
            btnSave.Cursor = Cursors.Hand;
            btnSave.Dock = DockStyle.Fill;
            btnSave.Location = new Point(666, 0);
            btnSave.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btnSave.LookAndFeel.UseDefaultLookAndFeel = false;
            btnSave.Margin = new Padding(0);
            btnSave.MinimumSize = new Size(0, 36);
            btnSave.Name = "btnSave";
            btnSave.Size = new Size(210, 44);
            btnSave.TabIndex = 2;
            btnSave.Text = "Kaydet ve Senkronize Et";
            btnSave.Click += btnSave_Click;

            // btnTestConnection
            btnTestConnection.Appearance.BackColor = Color.White;
            btnTestConnection.Appearance.BorderColor = Color.FromArgb(200, 208, 220);
            btnTestConnection.Appearance.Font = new Font("Segoe UI Semibold", 8.75F);
            btnTestConnection.Appearance.ForeColor = Color.FromArgb(25, 118, 210);
            btnTestConnection.Appearance.Options.UseBackColor = true;
            btnTestConnection.Appearance.Options.UseBorderColor = true;
            btnTestConnection.Appearance.Options.UseFont = true;
            btnTestConnection.Appearance.Options.UseForeColor = true;
            btnTestConnection.Cursor = Cursors.Hand;
            btnTestConnection.Location = new Point(0, 0);
            btnTestConnection.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btnTestConnection.LookAndFeel.UseDefaultLookAndFeel = false;
            btnTestConnection.Name = "btnTestConnection";
            btnTestConnection.Size = new Size(1, 1);
            btnTestConnection.TabIndex = 9;
            btnTestConnection.Text = "Bulut bağlantısını test et";
            btnTestConnection.Visible = false;

            // CloudConnectionForm
            Appearance.Options.UseFont = true;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(900, 622);
            Controls.Add(panelRoot);
            Font = new Font("Segoe UI", 9F);
            IconOptions.ShowIcon = false;
            Name = "CloudConnectionForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Bulut Bağlantı";
            Load += CloudConnectionForm_Load;

            ((System.ComponentModel.ISupportInitialize)panelRoot).EndInit();
            panelRoot.ResumeLayout(false);
            tableRoot.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)panelScroll).EndInit();
            panelScroll.ResumeLayout(false);
            panelScroll.PerformLayout();
            tableBody.ResumeLayout(false);
            tableBody.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)grpCloudDevice).EndInit();
            grpCloudDevice.ResumeLayout(false);
            tblCloudDevice.ResumeLayout(false);
            tblCloudDevice.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtCloudBaseUrl.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtApiKey.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtTenantId.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtFirmaId.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)panelIntro).EndInit();
            panelIntro.ResumeLayout(false);
            tblIntro.ResumeLayout(false);
            tblIntro.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)panelFooter).EndInit();
            panelFooter.ResumeLayout(false);
            tableFooter.ResumeLayout(false);
            tableFooter.PerformLayout();
            ResumeLayout(false);
        }
    }
}
