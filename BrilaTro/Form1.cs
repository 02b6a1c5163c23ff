/*
 * Runs the login window of a desktop point-of-sale client. The user picks an operator from a combo
 * filled from PosOperatorStore, enters a PIN on an on-screen keypad, and the PIN is checked before
 * the main window opens. The constructor and Load rebuild parts of the designer layout, fill the
 * combo from local data, and start a background personnel sync whose completion refreshes the
 * combo again. The combo is also refreshed by a static change event and after the cloud settings
 * dialog closes with OK. Resize handlers keep the version label, settings button and splitter in
 * place, and the left panel is fully custom-painted.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using BrilaTro.Services;
using BrilaTro.Services.DesktopUpdate;

namespace BrilaTro
{
    /// <summary>
    /// After a successful login this form is hidden rather than closed, and it stays alive while
    /// the main window runs.
    /// </summary>
    public class Form1 : XtraForm
    {
        /// <summary>
        /// Everything after InitializeComponent relies on the designer controls, so that call must
        /// stay first. The PIN panel and keypad handlers are set up here, and the combo subtitle is
        /// set up later in Load.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            Text = "NexaShop — Giriş";
            // The window icon is taken from the running executable file, so it matches the icon
            // shown for the program.
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            labelVersion.Text = BrilaTro.Services.AppVersionInfo.Display;
            this.Resize += Form1_ClientResize;
            // This first placement uses the designer client size. It is repeated in Load and on
            // every resize once the real size is known.
            PositionLabelVersion();
            SetupPinVisibilityToggle();
            AttachPinPadHandlers();
            this.Shown += Form1_ShownAfterLoginReady;

            // Header right: settings button with gear icon
            btnSettings = new DevExpress.XtraEditors.SimpleButton();
            // The caption is empty because the Paint handler below draws the gear.
            btnSettings.Text = string.Empty;
            btnSettings.Size = new System.Drawing.Size(36, 36);
            // A 36-pixel button plus a 10-pixel gap gives 46 from the right edge, so at 858 pixels
            // it sits at x = 812. It is never placed left of x = 10.
            btnSettings.Location = new System.Drawing.Point(Math.Max(10, ClientSize.Width - 46), 10);
            // The right anchor moves the button with the right edge during layout.
            // Form1_ClientResize also recomputes the same position on every resize.
            btnSettings.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnSettings.PaintStyle = DevExpress.XtraEditors.Controls.PaintStyles.Light;
            btnSettings.Cursor = Cursors.Hand;
            btnSettings.ToolTip = "Bulut Ayarları";
            btnSettings.Click += BtnSettings_Click;

            // Modern vector gear/cog paint
            btnSettings.Paint += (s, pe) =>
            {
                var g = pe.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The cast holds because this handler is attached only to btnSettings.
                var ctrl = (DevExpress.XtraEditors.SimpleButton)s;
                // For the 36 by 36 button the centre is (18, 18), so the ring's bounding box runs
                // from 14 to 22 on both axes.
                int cx = ctrl.Width / 2, cy = ctrl.Height / 2;
                using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(120, 125, 135), 2.0f))
                {
                    g.DrawEllipse(pen, cx - 4, cy - 4, 8, 8);
                    // Draw 8 cog teeth
                    for (int i = 0; i < 360; i += 45)
                    {
                        // Eight teeth are drawn 45 degrees apart, each running from radius 5 to 9
                        // around a ring of radius 4.
                        double angle = i * Math.PI / 180.0;
                        // The (int) casts truncate toward zero. At 0 degrees a tooth runs from
                        // (23, 18) to (27, 18). At 45 degrees 5 times 0.707 becomes 3 and 9 times
                        // 0.707 becomes 6, so diagonal teeth are slightly shorter than straight
                        // ones.
                        int x1 = cx + (int)(5 * Math.Cos(angle));
                        int y1 = cy + (int)(5 * Math.Sin(angle));
                        int x2 = cx + (int)(9 * Math.Cos(angle));
                        int y2 = cy + (int)(9 * Math.Sin(angle));
                        g.DrawLine(pen, x1, y1, x2, y2);
                    }
                }
            };

            // A control added after InitializeComponent sits behind the Fill-docked split
            // container, which is why it is brought to the front. The version label is then raised
            // again so it stays above the split container.
            Controls.Add(btnSettings);
            btnSettings.BringToFront();
            labelVersion.BringToFront();
        }

        /// <summary>
        /// Wired in the constructor. Shown is raised once, the first time the form is displayed.
        /// </summary>
        private void Form1_ShownAfterLoginReady(object sender, EventArgs e)
        {
            // Startup is reported as healthy only once the login window is actually shown.
            // BeginInvoke delays the shortcut prompt until after the Shown handling finishes.
            DesktopUpdateCoordinator.MarkStartupHealthy();
            DesktopUpdateLog.Write("LOGIN_SHOW", "version=" + AppVersionInfo.Canonical);
            BeginInvoke(new Action(() => DesktopUpdateCoordinator.PromptWebShortcutIfAfterUpdate(this)));
        }

        /// <summary>
        /// Created in code, not by the designer. It is repositioned in Form1_ClientResize.
        /// </summary>
        private SimpleButton btnSettings;
        private SimpleButton btnTogglePinVisibility;
        private Panel panelPinInput;
        /// <summary>
        /// Starts false, which matches the masked text box. TogglePinVisibility flips it, and the
        /// eye button's Paint handler reads it.
        /// </summary>
        private bool _pinVisible;
        /// <summary>
        /// Stays null until SetupLoginComboSubtitle runs. UpdateLoginYetkiSubtitle checks for that.
        /// </summary>
        private Label labelLoginYetkiGrubu;
        /// <summary>
        /// Guards SetupLoginComboSubtitle so it can run only once.
        /// </summary>
        private bool _loginComboSubtitleReady;
        /// <summary>
        /// Disposed on form close and whenever LoadLoginDecorImage runs while it is set.
        /// </summary>
        private Image _loginDecorImage;

        /// <summary>
        /// Şifre kutusunu PIN tuş takımıyla aynı alan içinde birleştirip göz ikonunu üzerine bindirir.
        /// </summary>
        private void SetupPinVisibilityToggle()
        {
            // The designer puts the password box in row 4 of the card. It is taken out here so it
            // can sit in a panel that also holds the eye button, and that panel goes back into the
            // same row below.
            tableLayoutCard.Controls.Remove(textEditPassword);

            // This margin matches the designer margin of the password box, whose own margin is set
            // to zero below so the spacing is not doubled.
            panelPinInput = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 2, 0, 4),
                BackColor = Color.Transparent
            };

            // With TabStop false, keyboard tabbing skips the eye button.
            btnTogglePinVisibility = new SimpleButton
            {
                Dock = DockStyle.Right,
                Width = 44,
                PaintStyle = DevExpress.XtraEditors.Controls.PaintStyles.Light,
                Text = string.Empty,
                ToolTip = "PIN göster/gizle",
                TabStop = false,
                Cursor = Cursors.Hand
            };
            btnTogglePinVisibility.Paint += (s, pe) =>
            {
                var g = pe.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                var ctrl = (DevExpress.XtraEditors.SimpleButton)s;
                int cx = ctrl.Width / 2, cy = ctrl.Height / 2;
                var col = Color.FromArgb(100, 103, 112);
                using (var pen = new Pen(col, 1.8f))
                using (var brush = new SolidBrush(col))
                {
                    pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    // Two opposing arcs forming a vector eye
                    g.DrawArc(pen, cx - 11, cy - 7, 22, 14, 20, 140);
                    // The two arcs share one 22 by 14 ellipse. GDI+ measures angles clockwise from
                    // the x axis, so 20 to 160 degrees draws the lower lid and 200 to 340 degrees
                    // draws the upper lid. The ends at 0 and 180 degrees stay open.
                    g.DrawArc(pen, cx - 11, cy - 7, 22, 14, 200, 140);
                    // Pupil
                    g.FillEllipse(brush, cx - 3, cy - 3, 6, 6);
                    // When showing pin: draw a slash diagonal
                    if (_pinVisible)
                    {
                        using (var slash = new Pen(Color.FromArgb(239, 68, 68), 2.0f))
                        {
                            slash.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                            slash.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                            // The slash crosses from the top left to the bottom right, 18 pixels
                            // wide and 16 tall, over the whole eye.
                            g.DrawLine(slash, cx - 9, cy - 8, cx + 9, cy + 8);
                        }
                    }
                }
            };
            btnTogglePinVisibility.Click += (_, __) => TogglePinVisibility();

            textEditPassword.Dock = DockStyle.Fill;
            textEditPassword.Margin = new Padding(0);
            // This starts the PIN masked and matches _pinVisible being false, so the first toggle
            // reveals the PIN.
            textEditPassword.Properties.UseSystemPasswordChar = true;

            panelPinInput.Controls.Add(textEditPassword);
            // The eye button is added after the text box, so WinForms docks it first on the right,
            // and the Fill-docked text box takes the width that is left. If the add order is
            // swapped, the text box can end up under the button.
            panelPinInput.Controls.Add(btnTogglePinVisibility);
            // Row 4 has a 58-pixel absolute height in the designer, and the panel fills it.
            tableLayoutCard.Controls.Add(panelPinInput, 0, 4);
        }

        /// <summary>
        /// Called only from the eye button's Click handler.
        /// </summary>
        private void TogglePinVisibility()
        {
            _pinVisible = !_pinVisible;
            // The masking flag is always the inverse of _pinVisible. The button is then repainted
            // so the red slash follows the new state.
            textEditPassword.Properties.UseSystemPasswordChar = !_pinVisible;
            btnTogglePinVisibility.Invalidate();
        }

        private void BtnSettings_Click(object sender, EventArgs e)
        {
            // The using block disposes the dialog after ShowDialog returns, whatever the result.
            using (var dlg = new BrilaTro.Forms.CloudConnectionForm())
            {
                var dr = dlg.ShowDialog(this);
                if (dr == DialogResult.OK)
                {
                    // A new sync starts only when the cloud dialog is confirmed with OK.
                    TriggerPersonnelSyncAsync();
                }
            }
        }

        /// <summary>
        /// Holds each keypad button's designer BackColor, captured once in AttachPinPadHandlers.
        /// Mouse-leave restores this colour because hover overwrites BackColor.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Button, Color> _pinIdleBackColors = new System.Collections.Generic.Dictionary<Button, Color>();

        /// <summary>
        /// Called from the constructor right after InitializeComponent, so the BackColor captured
        /// for each key is the designer value. That is (243, 244, 246) for the digit and Temizle
        /// keys and (255, 158, 158) for the Sil key.
        /// </summary>
        private void AttachPinPadHandlers()
        {
            // Every Button directly inside the keypad table gets the hover and click handlers,
            // which here means all twelve keys. A non-Button child is skipped.
            foreach (Control c in tableLayoutPin.Controls)
            {
                if (c is Button b)
                {
                    // The indexer assigns the key rather than adding it, so capturing the same
                    // button twice overwrites the entry instead of throwing.
                    _pinIdleBackColors[b] = b.BackColor;
                    b.MouseEnter += PinButtonMouseEnter;
                    b.MouseLeave += PinButtonMouseLeave;
                    b.Click += PinButtonOnClick;
                }
            }
        }

        /// <summary>
        /// Wired in InitializeComponent. The order matters. Defaults are seeded before any store
        /// read. The subtitle label must exist before the first refresh writes to it. The change
        /// subscription is in place before the first fill.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            PosOperatorStore.EnsureSeededDefaults();
            SetupLoginComboSubtitle();
            LoadLoginDecorImage();
            // This is the only call. The splitter is not re-balanced on later resizes.
            SyncSplitterToRatio();
            PositionLabelVersion();
            labelVersion?.BringToFront();
            PosLoginUsersChanged.Changed += OnLoginUsersChanged;
            this.FormClosed += Form1_FormClosed;
            // The first fill uses local data without the empty-list warning. The background sync
            // that follows refreshes again with the warning enabled.
            FinishLoginComboRefresh(showEmptyCloudWarning: false);
            // The task is discarded. SyncPersonnelInBackgroundAsync catches its own sync errors
            // and always refreshes the combo afterwards.
            _ = SyncPersonnelInBackgroundAsync();
        }

        /// <summary>
        /// Subscribed in Form1_Load. It runs once, when the login form itself closes.
        /// </summary>
        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            // PosLoginUsersChanged.Changed is a static event. Unsubscribing on close stops it from
            // calling into this form after it has gone.
            PosLoginUsersChanged.Changed -= OnLoginUsersChanged;
            if (_loginDecorImage != null)
            {
                _loginDecorImage.Dispose();
                _loginDecorImage = null;
            }
        }

        /// <summary>
        /// No image is loaded here. The method releases any held image, hides the two designer
        /// labels that the paint handler replaces, and forces the left panel to repaint.
        /// </summary>
        private void LoadLoginDecorImage()
        {
            if (_loginDecorImage != null)
            {
                _loginDecorImage.Dispose();
                _loginDecorImage = null;
            }
            // The brand and slogan labels are hidden because panelLeft_Paint draws the branding
            // itself.
            if (labelBrand != null)
            {
                labelBrand.Visible = false;
            }
            if (labelSloganLine1 != null)
            {
                labelSloganLine1.Visible = false;
            }
            if (panelLeft != null)
            {
                panelLeft.Invalidate();
            }
        }

        /// <summary>
        /// Subscribed in Form1_Load and removed in Form1_FormClosed.
        /// </summary>
        private void OnLoginUsersChanged()
        {
            void refresh() => RefreshLoginUserCombo();
            // The change notice can arrive after the form is disposed or from another thread. The
            // disposed case is dropped, and the other-thread case is marshalled to the UI thread
            // before the combo is touched.
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                BeginInvoke((Action)refresh);
                return;
            }
            refresh();
        }

        /// <summary>
        /// Combonun altına yetki grubu bilgi satırı: item seçilince her zaman gösterilir.
        /// </summary>
        private void SetupLoginComboSubtitle()
        {
            // This method reparents the combo and adds a handler, so it must run only once. A
            // second run would attach CustomDisplayText twice and move the combo again.
            if (_loginComboSubtitleReady)
            {
                return;
            }
            // The handler turns each item into two lines. The drop-down height set next makes room
            // for them.
            comboBoxEditUsers.Properties.CustomDisplayText += ComboBoxEditUsers_CustomDisplayText;
            // Each drop-down item is 52 pixels tall so the two-line text (name, then group) fits.
            comboBoxEditUsers.Properties.DropDownItemHeight = 52;
            // Keeps the subtitle label in step with whatever is selected, including selections
            // made in code by RefreshLoginUserCombo.
            comboBoxEditUsers.SelectedIndexChanged += (_, __) => UpdateLoginYetkiSubtitle();

            // The 20-pixel height is part of the 74-pixel total that row 2 is resized for below.
            labelLoginYetkiGrubu = new Label
            {
                Dock = DockStyle.Top,
                Height = 20,
                ForeColor = Color.FromArgb(100, 103, 112),
                Font = new System.Drawing.Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point, 162),
                TextAlign = ContentAlignment.TopLeft,
                Padding = new Padding(2, 0, 0, 0),
                Margin = new Padding(0)
            };

            // The panel fills row 2. Both children dock Top, so the combo keeps its 52-pixel
            // height and the subtitle label follows it.
            var combo = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
            tableLayoutCard.Controls.Remove(comboBoxEditUsers);
            comboBoxEditUsers.Dock = DockStyle.Top;
            comboBoxEditUsers.Margin = new Padding(0, 2, 0, 0);
            // The label is added before the combo, so the combo docks to the top first and the
            // label docks just below it.
            combo.Controls.Add(labelLoginYetkiGrubu);
            combo.Controls.Add(comboBoxEditUsers);
            tableLayoutCard.Controls.Add(combo, 0, 2);
            // Row 2 grows from 58 to 78 pixels so the 52-pixel combo, its 2-pixel top margin and
            // the 20-pixel subtitle label (74 in total) fit.
            tableLayoutCard.RowStyles[2] = new RowStyle(SizeType.Absolute, 78f);

            _loginComboSubtitleReady = true;
        }

        /// <summary>
        /// Only PosLoginUserItem values are rewritten. Other values keep their default text. For
        /// example, an item with name X and group "  Kasa  " shows as X, a line break, then Kasa,
        /// while a blank group shows X alone.
        /// </summary>
        private void ComboBoxEditUsers_CustomDisplayText(object sender, CustomDisplayTextEventArgs e)
        {
            if (e.Value is PosLoginUserItem item)
            {
                var grupAd = (item.YetkiGrubuAdi ?? string.Empty).Trim();
                // The group name goes on a second line only when it is non-blank after trimming.
                // Otherwise the item shows the name alone.
                e.DisplayText = grupAd.Length > 0
                    ? item.AdSoyad + Environment.NewLine + grupAd
                    : item.AdSoyad;
            }
        }

        /// <summary>
        /// Called both on selection changes and after each refresh. No selection or a null group
        /// name leaves the label empty.
        /// </summary>
        private void UpdateLoginYetkiSubtitle()
        {
            if (labelLoginYetkiGrubu == null)
            {
                return;
            }
            var it = comboBoxEditUsers.SelectedItem as PosLoginUserItem;
            if (it != null)
            {
                labelLoginYetkiGrubu.Text = (it.YetkiGrubuAdi ?? string.Empty).Trim();
                return;
            }
            labelLoginYetkiGrubu.Text = string.Empty;
        }

        /// <summary>
        /// Used at startup from Form1_Load and again through LoadPersonnelAndRefreshComboAsync
        /// after the cloud settings dialog. Everything before the first await runs on the UI
        /// thread.
        /// </summary>
        private async Task SyncPersonnelInBackgroundAsync()
        {
            try
            {
                var s = new BrilaTro.Services.PosPersonnelSyncService();
                // When CanSync is false, no network call is made and the method goes straight to
                // the combo refresh below.
                if (s.CanSync)
                {
                    // The sync cursor is reset when no cloud-linked personnel exist locally, so
                    // the next sync fetches the full list instead of only changes since the last
                    // cursor.
                    if (!PosOperatorStore.HasCloudLinkedPersonnel())
                    {
                        s.ResetSyncCursor();
                    }
                    // ConfigureAwait(true) resumes on the UI thread, so the code after the try
                    // block normally runs there.
                    await s.SyncAllFromCloudAsync().ConfigureAwait(true);
                }
            }
            catch (Exception syncEx)
            {
                // A sync failure is only logged to a local file and never reaches the user. If
                // writing the log also fails, that error is swallowed.
                try
                {
                    var path = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "BrilaTro", "logs", "personnel_sync_error.txt");
                    // The log folder is created first because appending to a file in a missing
                    // directory would fail.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                    // The "o" format writes the local time in round-trip form with its offset, so
                    // the entries sort by time. Only the exception message is written, not the
                    // stack trace.
                    SafeFileLogger.AppendText(path, DateTime.Now.ToString("o") + " | Form1 bg sync: " + syncEx.Message + Environment.NewLine);
                }
                catch { }
            }

            // The combo refresh runs whether the sync succeeded or failed, so the list always
            // reflects whatever the local store now holds.
            if (IsDisposed)
            {
                return;
            }
            // Because of ConfigureAwait(true) this branch is normally skipped. It matters only if
            // the code resumes on a thread without the UI context.
            if (InvokeRequired)
            {
                BeginInvoke((Action)(() => ApplySyncUiAndRefreshLogin()));
                return;
            }
            ApplySyncUiAndRefreshLogin();
        }

        /// <summary>
        /// Passes true so a successful but empty sync can show the empty-list warning.
        /// </summary>
        private void ApplySyncUiAndRefreshLogin()
        {
            FinishLoginComboRefresh(true);
        }

        /// <summary>
        /// Awaited by TriggerPersonnelSyncAsync. It adds nothing but the await around the shared
        /// sync routine.
        /// </summary>
        private async Task LoadPersonnelAndRefreshComboAsync()
        {
            await SyncPersonnelInBackgroundAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Also re-enables the combo that TriggerPersonnelSyncAsync disabled. The default of true
        /// is overridden only by the first local fill in Form1_Load.
        /// </summary>
        private void FinishLoginComboRefresh(bool showEmptyCloudWarning = true)
        {
            RefreshLoginUserCombo();
            comboBoxEditUsers.Enabled = true;
            // The warning appears only when cloud settings are present and the store still returns
            // no login users after a sync.
            if (showEmptyCloudWarning
                && PosBootstrapGuard.HasMinimumCloudCatalogSettings(new BrilaTro.Services.AppSettingsService())
                && PosOperatorStore.GetLoginUserItems().Count == 0)
            {
                // Shown modally with this form as owner, so the refresh finishes only after the
                // user dismisses it.
                TortadorMessageBox.Show(
                    this,
                    "Bulut kullanıcıları henüz gelmedi.\n\n" +
                    "Personelde «Desktop POS girişine izin ver» açık olmalı ve web panel hesabı bağlı olmalı.\n" +
                    "Cloud ayarlarından kaydedip tekrar deneyin.",
                    "Giriş",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            UpdateLoginYetkiSubtitle();
        }

        /// <summary>
        /// Rebuilds the list from the store on every call. For example, if the previous text is "a"
        /// and the store returns A, then B, then a second A, the list becomes A, B and index 0 is
        /// reselected.
        /// </summary>
        private void RefreshLoginUserCombo(string preserveDisplayName = null)
        {
            // Remembers the current name so the same user stays selected after the list is
            // rebuilt.
            var previous = preserveDisplayName ?? comboBoxEditUsers.Text;
            // EndUpdate sits in the finally block so the combo is not left frozen if reading the
            // store throws.
            comboBoxEditUsers.Properties.BeginUpdate();
            try
            {
                comboBoxEditUsers.Properties.Items.Clear();
                // Names are compared ignoring case. The first item with a given name is kept, and
                // later items with the same name and blank names are skipped.
                var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in PosOperatorStore.GetLoginUserItems())
                {
                    if (string.IsNullOrWhiteSpace(item.AdSoyad))
                    {
                        continue;
                    }
                    if (!seen.Add(item.AdSoyad))
                    {
                        continue;
                    }
                    comboBoxEditUsers.Properties.Items.Add(item);
                }
            }
            finally
            {
                comboBoxEditUsers.Properties.EndUpdate();
            }

            // The match uses the same case-insensitive comparison as the duplicate check, so a
            // name whose case changed is still found.
            var restoreIndex = -1;
            for (var i = 0; i < comboBoxEditUsers.Properties.Items.Count; i++)
            {
                if (comboBoxEditUsers.Properties.Items[i] is PosLoginUserItem it &&
                    string.Equals(it.AdSoyad, previous, StringComparison.OrdinalIgnoreCase))
                {
                    restoreIndex = i;
                    break;
                }
            }

            // If the previous user is gone, the first entry is selected. An empty list leaves
            // nothing selected.
            if (restoreIndex >= 0)
            {
                comboBoxEditUsers.SelectedIndex = restoreIndex;
            }
            else if (comboBoxEditUsers.Properties.Items.Count > 0)
            {
                comboBoxEditUsers.SelectedIndex = 0;
            }

            UpdateLoginYetkiSubtitle();
        }

        /// <summary>
        /// The combo is disabled while the sync runs. FinishLoginComboRefresh enables it again, and
        /// that also happens when the sync throws, because the sync catches its own errors.
        /// </summary>
        private async void TriggerPersonnelSyncAsync()
        {
            // Disabling the combo keeps the user from picking an entry while the list is about to
            // be cleared and rebuilt.
            comboBoxEditUsers.Enabled = false;
            await LoadPersonnelAndRefreshComboAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Wired in InitializeComponent. The painted logo is centred on the panel height and the
        /// description wraps to the panel width, so the whole panel is repainted when its size
        /// changes.
        /// </summary>
        private void panelLeft_Resize(object sender, EventArgs e)
        {
            PositionLabelVersion();
            panelLeft?.Invalidate();
        }

        /// <summary>
        /// Subscribed in the constructor. The disposed check protects against a resize arriving
        /// while the form is being torn down.
        /// </summary>
        private void Form1_ClientResize(object sender, EventArgs e)
        {
            PositionLabelVersion();
            if (btnSettings != null && !btnSettings.IsDisposed)
            {
                btnSettings.Location = new System.Drawing.Point(Math.Max(10, ClientSize.Width - 46), 10);
            }
            panelLeft?.Invalidate();
        }

        /// <summary>
        /// Called from the constructor, from Load and from both resize handlers. For example, at
        /// 858 by 650 with a 58 by 15 label it lands at (784, 619).
        /// </summary>
        private void PositionLabelVersion()
        {
            if (labelVersion == null)
            {
                return;
            }
            labelVersion.BringToFront();
            var right = ClientSize.Width;
            var bottom = ClientSize.Height;
            // The version label is kept 16 pixels from the bottom-right corner and clamped to 0 on
            // small windows. It is also brought to the front each time because the split container
            // covers the same area.
            labelVersion.Location = new Point(
                Math.Max(0, right - labelVersion.Width - 16),
                Math.Max(0, bottom - labelVersion.Height - 16));
        }

        /// <summary>
        /// At the 640-pixel minimum form width the target is 256 and the maximum is 640 - 260 - 3 =
        /// 377, so the splitter goes to 256. At 420 pixels the maximum is 157, below the 160-pixel
        /// Panel1 minimum, so nothing changes.
        /// </summary>
        private void SyncSplitterToRatio()
        {
            var w = splitContainerMain.Width;
            if (w <= 0)
            {
                return;
            }
            // The left brand panel takes 40% of the width, clamped to the panel minimum sizes. For
            // example, at 858 pixels the target is 343 and the maximum is 858 - 260 - 3 = 595, so
            // 343 is used.
            var leftWidth = (int)Math.Round(w * 0.4);
            var maxLeft = w - splitContainerMain.Panel2MinSize - splitContainerMain.SplitterWidth;
            // The method does nothing when the container is too narrow for both minimum sizes,
            // because setting SplitterDistance then would fail.
            if (maxLeft < splitContainerMain.Panel1MinSize)
            {
                return;
            }
            leftWidth = Math.Max(splitContainerMain.Panel1MinSize, Math.Min(leftWidth, maxLeft));
            if (leftWidth > 0)
            {
                splitContainerMain.SplitterDistance = leftWidth;
            }
        }

        /// <summary>
        /// Wired in InitializeComponent. The whole panel is repainted from scratch on each call,
        /// and every pen, brush, font and path is disposed through a using block.
        /// </summary>
        private void panelLeft_Paint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            Rectangle r = panelLeft.ClientRectangle;
            // The gradient runs top to bottom over the panel's client rectangle.
            using (var bg = new LinearGradientBrush(r,
                Color.FromArgb(255, 252, 253), Color.FromArgb(245, 246, 250), LinearGradientMode.Vertical))
            {
                g.FillRectangle(bg, r);
            }
            using (var borderPen = new Pen(Color.FromArgb(230, 230, 235), 1f))
            {
                // A 1-pixel line on the last column separates the left panel from the login card.
                g.DrawLine(borderPen, r.Right - 1, 0, r.Right - 1, r.Height);
            }

            // Logo: dark rounded box with "N", then "Nexa" in dark and "Shop" in red beside it
            int boxLeft = 34, boxSize = 50, blockHeight = 240;
            // The 240-pixel logo block is centred vertically but never above y = 24. At a height
            // of 650 it starts at (650 - 240) / 2 = 205.
            int boxY = Math.Max(24, (r.Height - blockHeight) / 2);

            // 1. Draw red tag/ribbon hanging on the left side
            using (var ribbonBrush = new SolidBrush(Color.FromArgb(229, 57, 53)))
            {
                // The ribbon sits 14 pixels left of the box (x = 20) and starts 4 pixels below its
                // top.
                int ribbonX = boxLeft - 14;
                int ribbonY = boxY + 4;
                int ribbonH = 190;
                using (var ribbonPath = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    // Two 4 by 4 half-circle arcs, one at the top and one 190 pixels lower, are
                    // joined by CloseFigure. Together they form a 4-pixel-wide capsule.
                    ribbonPath.AddArc(ribbonX, ribbonY, 4, 4, 180, 180);
                    ribbonPath.AddArc(ribbonX, ribbonY + ribbonH - 4, 4, 4, 0, 180);
                    ribbonPath.CloseFigure();
                    g.FillPath(ribbonBrush, ribbonPath);
                }
            }

            // 2. Draw dark rounded rectangle box
            var boxRect = new Rectangle(boxLeft, boxY, boxSize, boxSize);
            // The box is 50 pixels square, so the corner squares fit twice across it with 6 pixels
            // to spare.
            int boxRadius = 11;
            using (var boxPath = new System.Drawing.Drawing2D.GraphicsPath())
            {
                // Each corner arc uses a 22-pixel square (twice the radius) to give an 11-pixel
                // rounded corner.
                boxPath.AddArc(boxRect.X, boxRect.Y, boxRadius * 2, boxRadius * 2, 180, 90);
                boxPath.AddArc(boxRect.Right - boxRadius * 2, boxRect.Y, boxRadius * 2, boxRadius * 2, 270, 90);
                boxPath.AddArc(boxRect.Right - boxRadius * 2, boxRect.Bottom - boxRadius * 2, boxRadius * 2, boxRadius * 2, 0, 90);
                boxPath.AddArc(boxRect.X, boxRect.Bottom - boxRadius * 2, boxRadius * 2, boxRadius * 2, 90, 90);
                boxPath.CloseFigure();

                using (var boxBrush = new SolidBrush(Color.FromArgb(15, 23, 42)))
                {
                    g.FillPath(boxBrush, boxPath);
                }
            }

            // 3. Draw letter "N" in white inside the dark box
            using (var topLetterFont = new System.Drawing.Font("Segoe UI", 23f, FontStyle.Bold))
            using (var topLetterBrush = new SolidBrush(Color.White))
            using (var topLetterFmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // The letter is centred on the point (boxLeft + 22, boxY + 24), a few pixels left
                // of and above the box centre at (25, 25).
                g.DrawString("N", topLetterFont, topLetterBrush, boxLeft + 22, boxY + 24, topLetterFmt);
            }

            // 4. Little red accent dot next to 'N' letter
            using (var dotBrush = new SolidBrush(Color.FromArgb(229, 57, 53)))
            {
                // The 8-pixel dot spans x 35 to 43 and y 9 to 17 within the 50-pixel box, placing
                // it in the upper right.
                g.FillEllipse(dotBrush, boxLeft + 35, boxY + 9, 8, 8);
            }

            // 5. Draw "Nexa" and "Shop" text parts
            using (var textFont = new System.Drawing.Font("Segoe UI", 28f, FontStyle.Bold))
            using (var darkBrush = new SolidBrush(Color.FromArgb(30, 41, 59)))
            using (var redBrush = new SolidBrush(Color.FromArgb(229, 57, 53)))
            {
                // The word starts 12 pixels right of the box, at x = 34 + 50 + 12 = 96.
                float textX = boxLeft + boxSize + 12;
                float textY = boxY + 1;

                // Measure "Nexa" width
                SizeF nexaSize = g.MeasureString("Nexa", textFont, 999, StringFormat.GenericTypographic);

                // Draw "Nexa" in dark
                g.DrawString("Nexa", textFont, darkBrush, textX, textY, StringFormat.GenericTypographic);
                // Draw "Shop" in red
                g.DrawString("Shop", textFont, redBrush, textX + nexaSize.Width, textY, StringFormat.GenericTypographic);
            }

            // 6. Subtitle below
            int subY = boxY + boxSize + 16;
            // The subtitle sits 16 pixels below the box. At a panel height of 650, boxY is 205, so
            // the subtitle is at 271 and the description box spans 299 to 389.
            using (var subFont = new System.Drawing.Font("Segoe UI", 9.5f, FontStyle.Bold))
            using (var subBrush = new SolidBrush(Color.FromArgb(100, 116, 139)))
            {
                 g.DrawString("PERAKENDE YÖNETİM PLATFORMU", subFont, subBrush, boxLeft, subY);
            }

            // 7. Description
            using (var descFont = new System.Drawing.Font("Segoe UI", 13f, FontStyle.Regular))
            using (var descBrush = new SolidBrush(Color.FromArgb(71, 85, 105)))
            {
                // The description is given at least 100 pixels of width so it still wraps when the
                // panel is narrow.
                var descRect = new RectangleF(boxLeft, subY + 28, Math.Max(100, r.Width - boxLeft - 15), 90);
                // The embedded \n forces the second sentence onto its own line, and DrawString
                // wraps further lines inside the rectangle.
                g.DrawString("Yazarkasa, mağaza ve pazaryerleri\ntek sistemde.", descFont, descBrush, descRect);
            }
        }

        /// <summary>
        /// Attached only by AttachPinPadHandlers, so the sender is always one of the keypad
        /// buttons.
        /// </summary>
        private void PinButtonMouseEnter(object sender, EventArgs e)
        {
            var b = (Button)sender;
            // The designer gives every key a MouseOverBackColor, so this branch is the one
            // normally taken. The lightened idle colour is used only for a key that has none.
            if (!b.FlatAppearance.MouseOverBackColor.IsEmpty)
            {
                b.BackColor = b.FlatAppearance.MouseOverBackColor;
            }
            else if (_pinIdleBackColors.TryGetValue(b, out var c))
            {
                // For a key without a hover colour, ControlPaint.Light brightens the captured idle
                // colour.
                b.BackColor = ControlPaint.Light(c);
            }
        }

        private void PinButtonMouseLeave(object sender, EventArgs e)
        {
            var b = (Button)sender;
            // A button that was never captured is left as it is.
            if (_pinIdleBackColors.TryGetValue(b, out var c))
            {
                b.BackColor = c;
            }
        }

        private void PinButtonOnClick(object sender, EventArgs e)
        {
            // The text box is read-only in the designer, so these clicks are the only way the PIN
            // changes.
            var b = (Button)sender;
            // Tag must be a string. The two named tags are handled first, and any other tag is
            // treated as a digit and appended as is.
            var tag = (string)b.Tag;
            // Temizle clears the whole PIN at once.
            if (tag == "Temizle")
            {
                textEditPassword.Text = string.Empty;
                return;
            }
            if (tag == "Sil")
            {
                // Pressing Sil on an empty PIN does nothing instead of throwing from Substring.
                if (textEditPassword.Text.Length > 0)
                {
                    textEditPassword.Text = textEditPassword.Text.Substring(0, textEditPassword.Text.Length - 1);
                }
                return;
            }
            // rakam
            if (textEditPassword.Text.Length < 16)
            {
                // Once the PIN reaches 16 characters, further digit presses are ignored.
                textEditPassword.Text += tag;
            }
        }

        /// <summary>
        /// Wired in InitializeComponent. The checks run in order: a user must be selected, a PIN
        /// must be entered, and the store must validate the pair. Any failure shows a message and
        /// leaves the form open.
        /// </summary>
        private void simpleButtonLogin_Click(object sender, EventArgs e)
        {
            var selected = comboBoxEditUsers.SelectedItem as PosLoginUserItem;
            if (selected == null || string.IsNullOrWhiteSpace(selected.AdSoyad))
            {
                TortadorMessageBox.Show(this, "Lütfen kullanıcı seçin.", "Giriş", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var pin = textEditPassword.Text;
            if (string.IsNullOrEmpty(pin))
            {
                TortadorMessageBox.Show(this, "Lütfen pin ile şifre girin.", "Giriş", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The error text from validation is shown to the user as is.
            if (!PosOperatorStore.TryValidate(selected, pin, out var err))
            {
                TortadorMessageBox.Show(this, err, "Giriş", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The operator is looked up by display name. Because RefreshLoginUserCombo drops later
            // same-named entries, only the first of any duplicates can be chosen here.
            var loginOperator = PosOperatorStore.ResolveLoginOperator(selected.AdSoyad);
            // The branch is remembered only for a non-admin operator who has an assigned location.
            if (loginOperator != null && !loginOperator.IsAdmin && loginOperator.HasAssignedLocation())
            {
                PosDesktopBranch.Remember(loginOperator);
            }
            // The stopwatch below times only the MainForm constructor, and the elapsed
            // milliseconds are logged under a fixed label.
            PosStartupPerfLog.PinApproved();
            var swMain = System.Diagnostics.Stopwatch.StartNew();
            var main = new MainForm(selected.AdSoyad);
            PosStartupPerfLog.MarkMs("MainForm constructor end", swMain.ElapsedMilliseconds);
            // The login form is only hidden, not closed, so closing the main window has to end the
            // application explicitly.
            main.FormClosed += (_, __) => Application.Exit();
            // The login form is hidden before the main form is shown.
            Hide();
            main.Show();
        }

        /// <summary>
        /// Wired in InitializeComponent. Unlike a successful login, this closes the form rather
        /// than hiding it.
        /// </summary>
        private void simpleButtonClose_Click(object sender, EventArgs e) => Close();

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // base.Dispose also disposes the child controls added to this form, including the ones
            // created in code.
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Builds the fixed layout. The 858-pixel split gives 342 pixels on the left, a 3-pixel
        /// splitter and 513 on the right. The card table has eight rows, and row 4 is left empty
        /// here for SetupPinVisibilityToggle to fill. The keypad is a 3 by 4 grid with digits 1 to
        /// 9 in rows 0 to 2, then Temizle, 0 and Sil. The button Tags drive PinButtonOnClick.
        /// Layout is suspended while controls are built and resumed at the end.
        /// </summary>
        private void InitializeComponent()
        {
            splitContainerMain = new SplitContainer();
            panelLeft = new Panel();
            labelSloganLine1 = new Label();
            labelBrand = new Label();
            labelVersion = new Label();
            tableLayoutOuter = new TableLayoutPanel();
            panelCard = new Panel();
            tableLayoutCard = new TableLayoutPanel();
            labelWelcome = new Label();
            labelCaptionUser = new Label();
            comboBoxEditUsers = new ComboBoxEdit();
            labelCaptionPassword = new Label();
            textEditPassword = new TextEdit();
            tableLayoutPin = new TableLayoutPanel();
            pinButton1 = new Button();
            pinButton2 = new Button();
            pinButton3 = new Button();
            pinButton4 = new Button();
            pinButton5 = new Button();
            pinButton6 = new Button();
            pinButton7 = new Button();
            pinButton8 = new Button();
            pinButton9 = new Button();
            pinButtonClear = new Button();
            pinButton0 = new Button();
            pinButtonDel = new Button();
            simpleButtonLogin = new SimpleButton();
            simpleButtonClose = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)splitContainerMain).BeginInit();
            splitContainerMain.Panel1.SuspendLayout();
            splitContainerMain.Panel2.SuspendLayout();
            splitContainerMain.SuspendLayout();
            panelLeft.SuspendLayout();
            tableLayoutOuter.SuspendLayout();
            panelCard.SuspendLayout();
            tableLayoutCard.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)comboBoxEditUsers.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)textEditPassword.Properties).BeginInit();
            tableLayoutPin.SuspendLayout();
            SuspendLayout();
            // 
            // splitContainerMain
            // 
            splitContainerMain.BackColor = Color.FromArgb(245, 246, 250);
            splitContainerMain.Dock = DockStyle.Fill;
            splitContainerMain.Location = new Point(0, 0);
            splitContainerMain.Name = "splitContainerMain";
            // 
            // splitContainerMain.Panel1
            // 
            splitContainerMain.Panel1.BackColor = Color.FromArgb(252, 250, 251);
            splitContainerMain.Panel1.Controls.Add(panelLeft);
            splitContainerMain.Panel1MinSize = 160;
            // 
            // splitContainerMain.Panel2
            // 
            splitContainerMain.Panel2.BackColor = Color.FromArgb(245, 246, 250);
            splitContainerMain.Panel2.Controls.Add(tableLayoutOuter);
            splitContainerMain.Panel2MinSize = 260;
            splitContainerMain.Size = new Size(858, 650);
            splitContainerMain.SplitterDistance = 342;
            splitContainerMain.SplitterWidth = 3;
            splitContainerMain.TabIndex = 0;
            // 
            // panelLeft
            // 
            panelLeft.BackColor = Color.FromArgb(252, 250, 251);
            panelLeft.Controls.Add(labelSloganLine1);
            panelLeft.Controls.Add(labelBrand);
            panelLeft.Dock = DockStyle.Fill;
            panelLeft.Location = new Point(0, 0);
            panelLeft.Name = "panelLeft";
            panelLeft.Size = new Size(342, 650);
            panelLeft.TabIndex = 0;
            panelLeft.Paint += panelLeft_Paint;
            panelLeft.Resize += panelLeft_Resize;
            // 
            // labelVersion
            // 
            labelVersion.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            labelVersion.AutoSize = true;
            labelVersion.BackColor = Color.Transparent;
            labelVersion.Font = new System.Drawing.Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 162);
            labelVersion.ForeColor = Color.FromArgb(229, 57, 53); // NexaShop Red
            labelVersion.Location = new Point(784, 618);
            labelVersion.Name = "labelVersion";
            labelVersion.Size = new Size(58, 15);
            labelVersion.TabIndex = 2;
            labelVersion.Text = "";
            // 
            // labelSloganLine1
            // 
            labelSloganLine1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            labelSloganLine1.Font = new System.Drawing.Font("Segoe UI", 12.5F, FontStyle.Regular, GraphicsUnit.Point, 162);
            labelSloganLine1.ForeColor = Color.FromArgb(72, 74, 82);
            labelSloganLine1.Location = new Point(35, 281);
            labelSloganLine1.Name = "labelSloganLine1";
            labelSloganLine1.Size = new Size(255, 56);
            labelSloganLine1.TabIndex = 1;
            labelSloganLine1.Text = "Perakende Yönetim Platformu";
            labelSloganLine1.Visible = false;
            // 
            // labelBrand
            // 
            labelBrand.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            labelBrand.Font = new System.Drawing.Font("Segoe UI Semibold", 26F, FontStyle.Bold, GraphicsUnit.Point, 162);
            labelBrand.ForeColor = Color.FromArgb(229, 57, 53);
            labelBrand.Location = new Point(29, 216);
            labelBrand.Name = "labelBrand";
            labelBrand.Size = new Size(285, 52);
            labelBrand.TabIndex = 0;
            labelBrand.Text = "NexaShop";
            labelBrand.Visible = false;
            // 
            // tableLayoutOuter
            // 
            tableLayoutOuter.BackColor = Color.FromArgb(245, 246, 250);
            tableLayoutOuter.ColumnCount = 1;
            tableLayoutOuter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutOuter.Controls.Add(panelCard, 0, 0);
            tableLayoutOuter.Dock = DockStyle.Fill;
            tableLayoutOuter.Location = new Point(0, 0);
            tableLayoutOuter.Name = "tableLayoutOuter";
            tableLayoutOuter.Padding = new Padding(12);
            tableLayoutOuter.RowCount = 1;
            tableLayoutOuter.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutOuter.Size = new Size(513, 650);
            tableLayoutOuter.TabIndex = 0;
            // 
            // panelCard
            // 
            panelCard.BackColor = Color.White;
            panelCard.Controls.Add(tableLayoutCard);
            panelCard.Dock = DockStyle.Fill;
            panelCard.Location = new Point(15, 15);
            panelCard.Name = "panelCard";
            panelCard.Padding = new Padding(24, 24, 24, 20);
            panelCard.Size = new Size(483, 620);
            panelCard.TabIndex = 0;
            // 
            // tableLayoutCard
            // 
            tableLayoutCard.BackColor = Color.Transparent;
            tableLayoutCard.ColumnCount = 1;
            tableLayoutCard.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutCard.Controls.Add(labelWelcome, 0, 0);
            tableLayoutCard.Controls.Add(labelCaptionUser, 0, 1);
            tableLayoutCard.Controls.Add(comboBoxEditUsers, 0, 2);
            tableLayoutCard.Controls.Add(labelCaptionPassword, 0, 3);
            tableLayoutCard.Controls.Add(tableLayoutPin, 0, 5);
            tableLayoutCard.Controls.Add(simpleButtonLogin, 0, 6);
            tableLayoutCard.Controls.Add(simpleButtonClose, 0, 7);
            tableLayoutCard.Dock = DockStyle.Fill;
            tableLayoutCard.Location = new Point(24, 24);
            tableLayoutCard.Name = "tableLayoutCard";
            tableLayoutCard.RowCount = 8;
            tableLayoutCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            tableLayoutCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
            tableLayoutCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            tableLayoutCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
            tableLayoutCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            tableLayoutCard.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 68F));
            tableLayoutCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
            tableLayoutCard.Size = new Size(435, 576);
            tableLayoutCard.TabIndex = 0;
            // 
            // labelWelcome
            // 
            labelWelcome.Dock = DockStyle.Fill;
            labelWelcome.Font = new System.Drawing.Font("Segoe UI Semibold", 18F, FontStyle.Bold, GraphicsUnit.Point, 162);
            labelWelcome.ForeColor = Color.FromArgb(44, 44, 48);
            labelWelcome.Location = new Point(3, 0);
            labelWelcome.Name = "labelWelcome";
            labelWelcome.Size = new Size(429, 48);
            labelWelcome.TabIndex = 0;
            labelWelcome.Text = "Giriş Yap";
            labelWelcome.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // labelCaptionUser
            // 
            labelCaptionUser.Dock = DockStyle.Fill;
            labelCaptionUser.Font = new System.Drawing.Font("Segoe UI Semibold", 9.5F, FontStyle.Bold, GraphicsUnit.Point, 162);
            labelCaptionUser.ForeColor = Color.FromArgb(100, 103, 112);
            labelCaptionUser.Location = new Point(3, 48);
            labelCaptionUser.Name = "labelCaptionUser";
            labelCaptionUser.Size = new Size(429, 22);
            labelCaptionUser.TabIndex = 8;
            labelCaptionUser.Text = "Kullanıcı Seçiniz...";
            labelCaptionUser.TextAlign = ContentAlignment.BottomLeft;
            // 
            // comboBoxEditUsers
            // 
            comboBoxEditUsers.Dock = DockStyle.Fill;
            comboBoxEditUsers.Location = new Point(0, 72);
            comboBoxEditUsers.Margin = new Padding(0, 2, 0, 4);
            comboBoxEditUsers.Name = "comboBoxEditUsers";
            comboBoxEditUsers.Properties.Appearance.BackColor = Color.White;
            comboBoxEditUsers.Properties.Appearance.BorderColor = Color.FromArgb(200, 203, 212);
            comboBoxEditUsers.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 15.75F, FontStyle.Regular, GraphicsUnit.Point, 162);
            comboBoxEditUsers.Properties.Appearance.ForeColor = Color.FromArgb(44, 44, 48);
            comboBoxEditUsers.Properties.Appearance.Options.UseBackColor = true;
            comboBoxEditUsers.Properties.Appearance.Options.UseBorderColor = true;
            comboBoxEditUsers.Properties.Appearance.Options.UseFont = true;
            comboBoxEditUsers.Properties.Appearance.Options.UseForeColor = true;
            comboBoxEditUsers.Properties.AppearanceDropDown.Font = new System.Drawing.Font("Segoe UI", 15.75F, FontStyle.Regular, GraphicsUnit.Point, 162);
            comboBoxEditUsers.Properties.AppearanceDropDown.Options.UseFont = true;
            comboBoxEditUsers.Properties.AutoHeight = false;
            comboBoxEditUsers.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            comboBoxEditUsers.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            comboBoxEditUsers.Size = new Size(435, 52);
            comboBoxEditUsers.TabIndex = 1;
            // 
            // labelCaptionPassword
            // 
            labelCaptionPassword.Dock = DockStyle.Fill;
            labelCaptionPassword.Font = new System.Drawing.Font("Segoe UI Semibold", 9.5F, FontStyle.Bold, GraphicsUnit.Point, 162);
            labelCaptionPassword.ForeColor = Color.FromArgb(100, 103, 112);
            labelCaptionPassword.Location = new Point(3, 128);
            labelCaptionPassword.Name = "labelCaptionPassword";
            labelCaptionPassword.Size = new Size(429, 22);
            labelCaptionPassword.TabIndex = 9;
            labelCaptionPassword.Text = "Şifre Giriniz...";
            labelCaptionPassword.TextAlign = ContentAlignment.BottomLeft;
            // 
            // textEditPassword
            // 
            textEditPassword.Dock = DockStyle.Fill;
            textEditPassword.Location = new Point(0, 152);
            textEditPassword.Margin = new Padding(0, 2, 0, 4);
            textEditPassword.Name = "textEditPassword";
            textEditPassword.Properties.Appearance.BackColor = Color.White;
            textEditPassword.Properties.Appearance.BorderColor = Color.FromArgb(200, 203, 212);
            textEditPassword.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 15.75F, FontStyle.Regular, GraphicsUnit.Point, 162);
            textEditPassword.Properties.Appearance.ForeColor = Color.FromArgb(44, 44, 48);
            textEditPassword.Properties.Appearance.Options.UseBackColor = true;
            textEditPassword.Properties.Appearance.Options.UseBorderColor = true;
            textEditPassword.Properties.Appearance.Options.UseFont = true;
            textEditPassword.Properties.Appearance.Options.UseForeColor = true;
            textEditPassword.Properties.AutoHeight = false;
            textEditPassword.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            textEditPassword.Properties.NullValuePrompt = "Pin ile şifre girin";
            textEditPassword.Properties.ReadOnly = true;
            textEditPassword.Properties.UseSystemPasswordChar = true;
            textEditPassword.Size = new Size(435, 52);
            textEditPassword.TabIndex = 2;
            // 
            // tableLayoutPin
            // 
            tableLayoutPin.BackColor = Color.Transparent;
            tableLayoutPin.ColumnCount = 3;
            tableLayoutPin.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            tableLayoutPin.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));
            tableLayoutPin.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            tableLayoutPin.Controls.Add(pinButtonDel, 2, 3);
            tableLayoutPin.Controls.Add(pinButton0, 1, 3);
            tableLayoutPin.Controls.Add(pinButtonClear, 0, 3);
            tableLayoutPin.Controls.Add(pinButton9, 2, 2);
            tableLayoutPin.Controls.Add(pinButton8, 1, 2);
            tableLayoutPin.Controls.Add(pinButton7, 0, 2);
            tableLayoutPin.Controls.Add(pinButton6, 2, 1);
            tableLayoutPin.Controls.Add(pinButton5, 1, 1);
            tableLayoutPin.Controls.Add(pinButton4, 0, 1);
            tableLayoutPin.Controls.Add(pinButton3, 2, 0);
            tableLayoutPin.Controls.Add(pinButton2, 1, 0);
            tableLayoutPin.Controls.Add(pinButton1, 0, 0);
            tableLayoutPin.Dock = DockStyle.Fill;
            tableLayoutPin.Location = new Point(3, 211);
            tableLayoutPin.Name = "tableLayoutPin";
            tableLayoutPin.RowCount = 4;
            tableLayoutPin.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
            tableLayoutPin.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
            tableLayoutPin.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
            tableLayoutPin.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
            tableLayoutPin.Size = new Size(429, 254);
            tableLayoutPin.TabIndex = 3;
            // 
            // pinButton1
            // 
            pinButton1.BackColor = Color.FromArgb(243, 244, 246);
            pinButton1.Cursor = Cursors.Hand;
            pinButton1.Dock = DockStyle.Fill;
            pinButton1.FlatAppearance.BorderColor = Color.FromArgb(218, 220, 228);
            pinButton1.FlatAppearance.MouseDownBackColor = Color.FromArgb(248, 187, 208);
            pinButton1.FlatAppearance.MouseOverBackColor = Color.FromArgb(252, 228, 236);
            pinButton1.FlatStyle = FlatStyle.Flat;
            pinButton1.Font = new System.Drawing.Font("Segoe UI Semibold", 16F, FontStyle.Bold, GraphicsUnit.Point, 162);
            pinButton1.ForeColor = Color.FromArgb(40, 40, 46);
            pinButton1.Location = new Point(8, 8);
            pinButton1.Margin = new Padding(8);
            pinButton1.Name = "pinButton1";
            pinButton1.Size = new Size(126, 47);
            pinButton1.TabIndex = 0;
            pinButton1.TabStop = false;
            pinButton1.Tag = "1";
            pinButton1.Text = "1";
            pinButton1.UseVisualStyleBackColor = false;
            // 
            // pinButton2
            // 
            pinButton2.BackColor = Color.FromArgb(243, 244, 246);
            pinButton2.Cursor = Cursors.Hand;
            pinButton2.Dock = DockStyle.Fill;
            pinButton2.FlatAppearance.BorderColor = Color.FromArgb(218, 220, 228);
            pinButton2.FlatAppearance.MouseDownBackColor = Color.FromArgb(248, 187, 208);
            pinButton2.FlatAppearance.MouseOverBackColor = Color.FromArgb(252, 228, 236);
            pinButton2.FlatStyle = FlatStyle.Flat;
            pinButton2.Font = new System.Drawing.Font("Segoe UI Semibold", 16F, FontStyle.Bold, GraphicsUnit.Point, 162);
            pinButton2.ForeColor = Color.FromArgb(40, 40, 46);
            pinButton2.Location = new Point(150, 8);
            pinButton2.Margin = new Padding(8);
            pinButton2.Name = "pinButton2";
            pinButton2.Size = new Size(127, 47);
            pinButton2.TabIndex = 1;
            pinButton2.TabStop = false;
            pinButton2.Tag = "2";
            pinButton2.Text = "2";
            pinButton2.UseVisualStyleBackColor = false;
            // 
            // pinButton3
            // 
            pinButton3.BackColor = Color.FromArgb(243, 244, 246);
            pinButton3.Cursor = Cursors.Hand;
            pinButton3.Dock = DockStyle.Fill;
            pinButton3.FlatAppearance.BorderColor = Color.FromArgb(218, 220, 228);
            pinButton3.FlatAppearance.MouseDownBackColor = Color.FromArgb(248, 187, 208);
            pinButton3.FlatAppearance.MouseOverBackColor = Color.FromArgb(252, 228, 236);
            pinButton3.FlatStyle = FlatStyle.Flat;
            pinButton3.Font = new System.Drawing.Font("Segoe UI Semibold", 16F, FontStyle.Bold, GraphicsUnit.Point, 162);
            pinButton3.ForeColor = Color.FromArgb(40, 40, 46);
            pinButton3.Location = new Point(293, 8);
            pinButton3.Margin = new Padding(8);
            pinButton3.Name = "pinButton3";
            pinButton3.Size = new Size(128, 47);
            pinButton3.TabIndex = 2;
            pinButton3.TabStop = false;
            pinButton3.Tag = "3";
            pinButton3.Text = "3";
            pinButton3.UseVisualStyleBackColor = false;
            // 
            // pinButton4
            // 
            pinButton4.BackColor = Color.FromArgb(243, 244, 246);
            pinButton4.Cursor = Cursors.Hand;
            pinButton4.Dock = DockStyle.Fill;
            pinButton4.FlatAppearance.BorderColor = Color.FromArgb(218, 220, 228);
            pinButton4.FlatAppearance.MouseDownBackColor = Color.FromArgb(248, 187, 208);
            pinButton4.FlatAppearance.MouseOverBackColor = Color.FromArgb(252, 228, 236);
            pinButton4.FlatStyle = FlatStyle.Flat;
            pinButton4.Font = new System.Drawing.Font("Segoe UI Semibold", 16F, FontStyle.Bold, GraphicsUnit.Point, 162);
            pinButton4.ForeColor = Color.FromArgb(40, 40, 46);
            pinButton4.Location = new Point(8, 71);
            pinButton4.Margin = new Padding(8);
            pinButton4.Name = "pinButton4";
            pinButton4.Size = new Size(126, 47);
            pinButton4.TabIndex = 3;
            pinButton4.TabStop = false;
            pinButton4.Tag = "4";
            pinButton4.Text = "4";
            pinButton4.UseVisualStyleBackColor = false;
            // 
            // pinButton5
            // 
            pinButton5.BackColor = Color.FromArgb(243, 244, 246);
            pinButton5.Cursor = Cursors.Hand;
            pinButton5.Dock = DockStyle.Fill;
            pinButton5.FlatAppearance.BorderColor = Color.FromArgb(218, 220, 228);
            pinButton5.FlatAppearance.MouseDownBackColor = Color.FromArgb(248, 187, 208);
            pinButton5.FlatAppearance.MouseOverBackColor = Color.FromArgb(252, 228, 236);
            pinButton5.FlatStyle = FlatStyle.Flat;
            pinButton5.Font = new System.Drawing.Font("Segoe UI Semibold", 16F, FontStyle.Bold, GraphicsUnit.Point, 162);
            pinButton5.ForeColor = Color.FromArgb(40, 40, 46);
            pinButton5.Location = new Point(150, 71);
            pinButton5.Margin = new Padding(8);
            pinButton5.Name = "pinButton5";
            pinButton5.Size = new Size(127, 47);
            pinButton5.TabIndex = 4;
            pinButton5.TabStop = false;
            pinButton5.Tag = "5";
            pinButton5.Text = "5";
            pinButton5.UseVisualStyleBackColor = false;
            // 
            // pinButton6
            // 
            pinButton6.BackColor = Color.FromArgb(243, 244, 246);
            pinButton6.Cursor = Cursors.Hand;
            pinButton6.Dock = DockStyle.Fill;
            pinButton6.FlatAppearance.BorderColor = Color.FromArgb(218, 220, 228);
            pinButton6.FlatAppearance.MouseDownBackColor = Color.FromArgb(248, 187, 208);
            pinButton6.FlatAppearance.MouseOverBackColor = Color.FromArgb(252, 228, 236);
            pinButton6.FlatStyle = FlatStyle.Flat;
            pinButton6.Font = new System.Drawing.Font("Segoe UI Semibold", 16F, FontStyle.Bold, GraphicsUnit.Point, 162);
            pinButton6.ForeColor = Color.FromArgb(40, 40, 46);
            pinButton6.Location = new Point(293, 71);
            pinButton6.Margin = new Padding(8);
            pinButton6.Name = "pinButton6";
            pinButton6.Size = new Size(128, 47);
            pinButton6.TabIndex = 5;
            pinButton6.TabStop = false;
            pinButton6.Tag = "6";
            pinButton6.Text = "6";
            pinButton6.UseVisualStyleBackColor = false;
            // 
            // pinButton7
            // 
            pinButton7.BackColor = Color.FromArgb(243, 244, 246);
            pinButton7.Cursor = Cursors.Hand;
            pinButton7.Dock = DockStyle.Fill;
            pinButton7.FlatAppearance.BorderColor = Color.FromArgb(218, 220, 228);
            pinButton7.FlatAppearance.MouseDownBackColor = Color.FromArgb(248, 187, 208);
            pinButton7.FlatAppearance.MouseOverBackColor = Color.FromArgb(252, 228, 236);
            pinButton7.FlatStyle = FlatStyle.Flat;
            pinButton7.Font = new System.Drawing.Font("Segoe UI Semibold", 16F, FontStyle.Bold, GraphicsUnit.Point, 162);
            pinButton7.ForeColor = Color.FromArgb(40, 40, 46);
            pinButton7.Location = new Point(8, 134);
            pinButton7.Margin = new Padding(8);
            pinButton7.Name = "pinButton7";
            pinButton7.Size = new Size(126, 47);
            pinButton7.TabIndex = 6;
            pinButton7.TabStop = false;
            pinButton7.Tag = "7";
            pinButton7.Text = "7";
            pinButton7.UseVisualStyleBackColor = false;
            // 
            // pinButton8
            // 
            pinButton8.BackColor = Color.FromArgb(243, 244, 246);
            pinButton8.Cursor = Cursors.Hand;
            pinButton8.Dock = DockStyle.Fill;
            pinButton8.FlatAppearance.BorderColor = Color.FromArgb(218, 220, 228);
            pinButton8.FlatAppearance.MouseDownBackColor = Color.FromArgb(248, 187, 208);
            pinButton8.FlatAppearance.MouseOverBackColor = Color.FromArgb(252, 228, 236);
            pinButton8.FlatStyle = FlatStyle.Flat;
            pinButton8.Font = new System.Drawing.Font("Segoe UI Semibold", 16F, FontStyle.Bold, GraphicsUnit.Point, 162);
            pinButton8.ForeColor = Color.FromArgb(40, 40, 46);
            pinButton8.Location = new Point(150, 134);
            pinButton8.Margin = new Padding(8);
            pinButton8.Name = "pinButton8";
            pinButton8.Size = new Size(127, 47);
            pinButton8.TabIndex = 7;
            pinButton8.TabStop = false;
            pinButton8.Tag = "8";
            pinButton8.Text = "8";
            pinButton8.UseVisualStyleBackColor = false;
            // 
            // pinButton9
            // 
            pinButton9.BackColor = Color.FromArgb(243, 244, 246);
            pinButton9.Cursor = Cursors.Hand;
            pinButton9.Dock = DockStyle.Fill;
            pinButton9.FlatAppearance.BorderColor = Color.FromArgb(218, 220, 228);
            pinButton9.FlatAppearance.MouseDownBackColor = Color.FromArgb(248, 187, 208);
            pinButton9.FlatAppearance.MouseOverBackColor = Color.FromArgb(252, 228, 236);
            pinButton9.FlatStyle = FlatStyle.Flat;
            pinButton9.Font = new System.Drawing.Font("Segoe UI Semibold", 16F, FontStyle.Bold, GraphicsUnit.Point, 162);
            pinButton9.ForeColor = Color.FromArgb(40, 40, 46);
            pinButton9.Location = new Point(293, 134);
            pinButton9.Margin = new Padding(8);
            pinButton9.Name = "pinButton9";
            pinButton9.Size = new Size(128, 47);
            pinButton9.TabIndex = 8;
            pinButton9.TabStop = false;
            pinButton9.Tag = "9";
            pinButton9.Text = "9";
            pinButton9.UseVisualStyleBackColor = false;
            // 
            // pinButtonClear
            // 
            pinButtonClear.BackColor = Color.FromArgb(243, 244, 246);
            pinButtonClear.Cursor = Cursors.Hand;
            pinButtonClear.Dock = DockStyle.Fill;
            pinButtonClear.FlatAppearance.BorderColor = Color.FromArgb(218, 220, 228);
            pinButtonClear.FlatAppearance.MouseDownBackColor = Color.FromArgb(248, 187, 208);
            pinButtonClear.FlatAppearance.MouseOverBackColor = Color.FromArgb(252, 228, 236);
            pinButtonClear.FlatStyle = FlatStyle.Flat;
            pinButtonClear.Font = new System.Drawing.Font("Segoe UI Semibold", 12F, FontStyle.Bold, GraphicsUnit.Point, 162);
            pinButtonClear.ForeColor = Color.FromArgb(40, 40, 46);
            pinButtonClear.Location = new Point(8, 197);
            pinButtonClear.Margin = new Padding(8);
            pinButtonClear.Name = "pinButtonClear";
            pinButtonClear.Size = new Size(126, 49);
            pinButtonClear.TabIndex = 9;
            pinButtonClear.TabStop = false;
            pinButtonClear.Tag = "Temizle";
            pinButtonClear.Text = "Temizle";
            pinButtonClear.UseVisualStyleBackColor = false;
            // 
            // pinButton0
            // 
            pinButton0.BackColor = Color.FromArgb(243, 244, 246);
            pinButton0.Cursor = Cursors.Hand;
            pinButton0.Dock = DockStyle.Fill;
            pinButton0.FlatAppearance.BorderColor = Color.FromArgb(218, 220, 228);
            pinButton0.FlatAppearance.MouseDownBackColor = Color.FromArgb(248, 187, 208);
            pinButton0.FlatAppearance.MouseOverBackColor = Color.FromArgb(252, 228, 236);
            pinButton0.FlatStyle = FlatStyle.Flat;
            pinButton0.Font = new System.Drawing.Font("Segoe UI Semibold", 16F, FontStyle.Bold, GraphicsUnit.Point, 162);
            pinButton0.ForeColor = Color.FromArgb(40, 40, 46);
            pinButton0.Location = new Point(150, 197);
            pinButton0.Margin = new Padding(8);
            pinButton0.Name = "pinButton0";
            pinButton0.Size = new Size(127, 49);
            pinButton0.TabIndex = 10;
            pinButton0.TabStop = false;
            pinButton0.Tag = "0";
            pinButton0.Text = "0";
            pinButton0.UseVisualStyleBackColor = false;
            // 
            // pinButtonDel
            // 
            pinButtonDel.BackColor = Color.FromArgb(255, 158, 158);
            pinButtonDel.Cursor = Cursors.Hand;
            pinButtonDel.Dock = DockStyle.Fill;
            pinButtonDel.FlatAppearance.BorderColor = Color.FromArgb(220, 110, 110);
            pinButtonDel.FlatAppearance.MouseDownBackColor = Color.FromArgb(235, 100, 100);
            pinButtonDel.FlatAppearance.MouseOverBackColor = Color.FromArgb(255, 130, 130);
            pinButtonDel.FlatStyle = FlatStyle.Flat;
            pinButtonDel.Font = new System.Drawing.Font("Segoe UI Semibold", 16F, FontStyle.Bold, GraphicsUnit.Point, 162);
            pinButtonDel.ForeColor = Color.FromArgb(120, 24, 32);
            pinButtonDel.Location = new Point(293, 197);
            pinButtonDel.Margin = new Padding(8);
            pinButtonDel.Name = "pinButtonDel";
            pinButtonDel.Size = new Size(128, 49);
            pinButtonDel.TabIndex = 11;
            pinButtonDel.TabStop = false;
            pinButtonDel.Tag = "Sil";
            pinButtonDel.Text = "Sil";
            pinButtonDel.UseVisualStyleBackColor = false;
            // 
            // simpleButtonLogin
            // 
            simpleButtonLogin.Appearance.BackColor = DevExpress.LookAndFeel.DXSkinColors.FillColors.Success;
            simpleButtonLogin.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 12F, FontStyle.Bold, GraphicsUnit.Point, 162);
            simpleButtonLogin.Appearance.ForeColor = Color.White;
            simpleButtonLogin.Appearance.Options.UseBackColor = true;
            simpleButtonLogin.Appearance.Options.UseFont = true;
            simpleButtonLogin.Appearance.Options.UseForeColor = true;
            simpleButtonLogin.Cursor = Cursors.Hand;
            simpleButtonLogin.Dock = DockStyle.Fill;
            simpleButtonLogin.Location = new Point(3, 471);
            simpleButtonLogin.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            simpleButtonLogin.LookAndFeel.UseDefaultLookAndFeel = false;
            simpleButtonLogin.Name = "simpleButtonLogin";
            simpleButtonLogin.Size = new Size(429, 62);
            simpleButtonLogin.TabIndex = 4;
            simpleButtonLogin.Text = "Giriş";
            simpleButtonLogin.Click += simpleButtonLogin_Click;
            // 
            // simpleButtonClose
            // 
            simpleButtonClose.Appearance.BackColor = DevExpress.LookAndFeel.DXSkinColors.FillColors.Danger;
            simpleButtonClose.Appearance.BorderColor = Color.FromArgb(218, 220, 228);
            simpleButtonClose.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 11F, FontStyle.Regular, GraphicsUnit.Point, 162);
            simpleButtonClose.Appearance.ForeColor = Color.White;
            simpleButtonClose.Appearance.Options.UseBackColor = true;
            simpleButtonClose.Appearance.Options.UseBorderColor = true;
            simpleButtonClose.Appearance.Options.UseFont = true;
            simpleButtonClose.Appearance.Options.UseForeColor = true;
            simpleButtonClose.Cursor = Cursors.Hand;
            simpleButtonClose.Dock = DockStyle.Fill;
            simpleButtonClose.Location = new Point(3, 527);
            simpleButtonClose.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            simpleButtonClose.LookAndFeel.UseDefaultLookAndFeel = false;
            simpleButtonClose.Name = "simpleButtonClose";
            simpleButtonClose.Size = new Size(429, 46);
            simpleButtonClose.TabIndex = 5;
            simpleButtonClose.Text = "Kapat";
            simpleButtonClose.Click += simpleButtonClose_Click;
            // 
            // Form1
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(858, 650);
            Controls.Add(splitContainerMain);
            Controls.Add(labelVersion);
            DoubleBuffered = true;
            MinimumSize = new Size(640, 420);
            Name = "Form1";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "NexaShop — Giriş";
            Load += Form1_Load;
            splitContainerMain.Panel1.ResumeLayout(false);
            splitContainerMain.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)splitContainerMain).EndInit();
            splitContainerMain.ResumeLayout(false);
            panelLeft.ResumeLayout(false);
            tableLayoutOuter.ResumeLayout(false);
            panelCard.ResumeLayout(false);
            tableLayoutCard.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)comboBoxEditUsers.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)textEditPassword.Properties).EndInit();
            tableLayoutPin.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.SplitContainer splitContainerMain;
        private System.Windows.Forms.Panel panelLeft;
        /// <summary>
        /// Lives on the form itself, not inside the split container, which is why it has to be
        /// brought to the front repeatedly.
        /// </summary>
        private System.Windows.Forms.Label labelVersion;
        private System.Windows.Forms.Label labelBrand;
        private System.Windows.Forms.Label labelSloganLine1;
        private System.Windows.Forms.TableLayoutPanel tableLayoutOuter;
        private System.Windows.Forms.Panel panelCard;
        private System.Windows.Forms.TableLayoutPanel tableLayoutCard;
        private System.Windows.Forms.Label labelWelcome;
        /// <summary>
        /// Moved at runtime into a panel together with the subtitle label, in row 2 of the card
        /// table.
        /// </summary>
        private DevExpress.XtraEditors.ComboBoxEdit comboBoxEditUsers;
        /// <summary>
        /// Moved at runtime into the PIN panel next to the eye button, in row 4 of the card table.
        /// </summary>
        private DevExpress.XtraEditors.TextEdit textEditPassword;
        /// <summary>
        /// AttachPinPadHandlers hooks every Button directly inside this table.
        /// </summary>
        private System.Windows.Forms.TableLayoutPanel tableLayoutPin;
        private System.Windows.Forms.Button pinButton1;
        private System.Windows.Forms.Button pinButton2;
        private System.Windows.Forms.Button pinButton3;
        private System.Windows.Forms.Button pinButton4;
        private System.Windows.Forms.Button pinButton5;
        private System.Windows.Forms.Button pinButton6;
        private System.Windows.Forms.Button pinButton7;
        private System.Windows.Forms.Button pinButton8;
        private System.Windows.Forms.Button pinButton9;
        private System.Windows.Forms.Button pinButtonClear;
        private System.Windows.Forms.Button pinButton0;
        /// <summary>
        /// The only key with red colours and its own hover and pressed colours, and the only one
        /// whose tag is Sil.
        /// </summary>
        private System.Windows.Forms.Button pinButtonDel;
        private DevExpress.XtraEditors.SimpleButton simpleButtonLogin;
        private DevExpress.XtraEditors.SimpleButton simpleButtonClose;
        private System.Windows.Forms.Label labelCaptionUser;
        private System.Windows.Forms.Label labelCaptionPassword;
    }
}
