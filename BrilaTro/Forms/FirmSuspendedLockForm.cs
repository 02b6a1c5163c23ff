/*
 * Shows a borderless lock window over the main form, disables that form, and checks the firm
 * status online every ten seconds until it comes back active. ShowLock and HideLock manage the
 * instance held in _currentInstance under SyncRoot and move work onto the UI thread. A successful
 * check turns the window green, waits half a second and calls UnlockAndClose, which re-enables the
 * owner. Any other close, whether from the button, Escape or elsewhere, ends the whole process in
 * OnFormClosing.
 */
using DevExpress.LookAndFeel;
using DevExpress.XtraEditors;
using BrilaTro.Services;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace BrilaTro.Forms
{
    public sealed class FirmSuspendedLockForm : Form
    {
        /// <summary>
        /// Instance reused by ShowLock, released by HideLock and read by IsLockActive, all under
        /// SyncRoot.
        /// </summary>
        private static FirmSuspendedLockForm _currentInstance;
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Passed to FirmSuspensionService on each poll; a default instance is created when the
        /// caller gives none.
        /// </summary>
        private readonly AppSettingsService _settings;

        private readonly Panel _card;
        private readonly Panel _pnlView;
        private readonly Panel _badgeHost;
        private readonly Label _lblTitle;
        private readonly Label _lblSubtitle;
        private readonly Label _lblDots;
        private readonly ProgressBar _bar;
        private readonly Label _lblFooter;
        private readonly SimpleDarkButton _btnCancel;
        private readonly Timer _animTimer;
        private readonly Timer _pollTimer;

        /// <summary>
        /// Main form that ShowLock disabled; whichever of UnlockAndClose or OnFormClosing runs
        /// first re-enables it and nulls it, so the other skips it.
        /// </summary>
        private Form _disabledOwner;
        private bool _isDarkTheme;
        /// <summary>
        /// Switches the badge, card border and top accent from red to green once a poll reports the
        /// firm active.
        /// </summary>
        private bool _isSuccess;
        /// <summary>
        /// Decides in OnFormClosing whether closing ends the process; only UnlockAndClose sets it
        /// to true.
        /// </summary>
        private bool _isReactivated;
        private int _dotPhase;
        private int _pulsePhase;

        /// <summary>
        /// Set to 1 for as long as a status check is pending (0 otherwise), changed only through
        /// Interlocked in PollTimer_Tick.
        /// </summary>
        private int _checkInProgress;

        /// <summary>
        /// True only while an instance exists that is not disposed and is still visible; a closed
        /// but undisposed instance counts as inactive.
        /// </summary>
        public static bool IsLockActive
        {
            get
            {
                lock (SyncRoot)
                {
                    return _currentInstance != null && !_currentInstance.IsDisposed && _currentInstance.Visible;
                }
            }
        }

        public FirmSuspendedLockForm(AppSettingsService settings = null)
        {
            _settings = settings ?? new AppSettingsService();

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            ControlBox = false;
            TopMost = false;
            this.Size = new Size(500, 320);

            Opacity = 0.99;
            this.DoubleBuffered = true;
            KeyPreview = true;
            // Escape goes through the same path as the close button, so it closes the window
            // without unlocking.
            this.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    e.Handled = true;
                    ExitApp();
                }
            };

            _card = new Panel { Dock = DockStyle.Fill };
            _card.Paint += Card_Paint;

            _pnlView = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 18, 24, 16), Visible = true };

            _badgeHost = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Color.Transparent };
            _badgeHost.Paint += BadgeHost_Paint;

            _lblTitle = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 36,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                Text = "Uygulamanız Kilitlenmiştir"
            };

            _lblSubtitle = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 46,
                TextAlign = ContentAlignment.TopCenter,
                Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold),
                Text = "Firma durumunuz pasife alınmıştır\r\nLütfen yetkili ile görüşün."
            };

            _lblDots = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 28,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 18F, FontStyle.Bold),
                Text = "●  ○  ○"
            };

            _btnCancel = new SimpleDarkButton
            {
                Dock = DockStyle.Bottom,
                Height = 40,
                Text = "Uygulamayı Kapat",
                Cursor = Cursors.Hand
            };
            _btnCancel.Click += (s, e) => { ExitApp(); };

            _lblFooter = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Bottom,
                Height = 28,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Regular),
                Text = "Yetkili firma durumunu aktif ettiğinde otomatik açılacaktır."
            };

            _bar = new ProgressBar { Dock = DockStyle.Bottom, Height = 8, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 18 };

            // Docking is laid out from the last added control to the first. This puts the button
            // at the very bottom with the footer and bar above it, and the badge at the very top
            // followed by the title, subtitle and dots.
            _pnlView.Controls.Add(_lblDots);
            _pnlView.Controls.Add(_lblSubtitle);
            _pnlView.Controls.Add(_lblTitle);
            _pnlView.Controls.Add(_badgeHost);
            _pnlView.Controls.Add(_bar);
            _pnlView.Controls.Add(_lblFooter);
            _pnlView.Controls.Add(_btnCancel);

            _card.Controls.Add(_pnlView);
            this.Controls.Add(_card);

            // Runs before any owner is set, so it falls back to the global skin. Show and OnShown
            // apply the theme again once the owner is known.
            ApplyTheme(null);

            // Each tick moves the dot pattern and the title pulse one step.
            _animTimer = new Timer { Interval = 280 };
            _animTimer.Tick += AnimTimer_Tick;
            _animTimer.Start();

            // Polls the firm status every ten seconds while the window is open.
            _pollTimer = new Timer { Interval = 10000 };
            _pollTimer.Tick += PollTimer_Tick;
            _pollTimer.Start();
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // ORs one extra window-class style bit into the creation parameters before the
                // handle is made.
                cp.ClassStyle |= 0x00020000;
                return cp;
            }
        }

        private void BadgeHost_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Centres an 18-pixel-radius circle in the 44-pixel-high badge strip, which leaves 4
            // pixels above and below.
            float cx = _badgeHost.Width / 2f;
            float cy = _badgeHost.Height / 2f;
            float radius = 18f;

            if (_isSuccess)
            {
                using (SolidBrush bgBrush = new SolidBrush(Color.FromArgb(240, 253, 244)))
                using (Pen border = new Pen(Color.FromArgb(34, 197, 94), 2f))
                {
                    g.FillEllipse(bgBrush, cx - radius, cy - radius, radius * 2f, radius * 2f);
                    g.DrawEllipse(border, cx - radius, cy - radius, radius * 2f, radius * 2f);
                }

                using (Pen checkPen = new Pen(Color.FromArgb(22, 163, 74), 3f))
                {
                    checkPen.StartCap = LineCap.Round;
                    checkPen.EndCap = LineCap.Round;
                    // Three points draw a short stroke down-right and a longer one up-right,
                    // forming a check mark around the centre.
                    g.DrawLines(checkPen, new[]
                    {
                        new PointF(cx - 8f, cy),
                        new PointF(cx - 2f, cy + 6f),
                        new PointF(cx + 8f, cy - 5f)
                    });
                }
            }
            else
            {
                using (SolidBrush bgBrush = new SolidBrush(Color.FromArgb(254, 242, 242)))
                using (Pen border = new Pen(Color.FromArgb(239, 68, 68), 2f))
                {
                    g.FillEllipse(bgBrush, cx - radius, cy - radius, radius * 2f, radius * 2f);
                    g.DrawEllipse(border, cx - radius, cy - radius, radius * 2f, radius * 2f);
                }

                using (Font badgeFont = new Font("Segoe UI", 16F, FontStyle.Bold))
                using (SolidBrush textBrush = new SolidBrush(Color.FromArgb(220, 38, 38)))
                {
                    StringFormat format = new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    };
                    // Raised by one pixel so the glyph sits visually centred in the circle.
                    g.DrawString("!", badgeFont, textBrush, cx, cy - 1f, format);
                }
            }
        }

        private void Card_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            using (Pen borderPen = new Pen(
                _isSuccess ? Color.FromArgb(34, 197, 94) : _isDarkTheme ? Color.FromArgb(239, 68, 68) : Color.FromArgb(220, 38, 38), 2.5f))
            {
                // The rectangle is inset by 1 and shrunk by 3, so the 2.5-pixel pen stays inside
                // the panel instead of being clipped on the right and bottom.
                Rectangle rect = new Rectangle(1, 1, _card.Width - 3, _card.Height - 3);
                g.DrawRectangle(borderPen, rect);
            }

            // The red-to-amber gradient becomes green-to-darker-green in the success state. It is
            // painted as a 6-pixel strip over the top border.
            Color c1 = _isSuccess ? Color.FromArgb(34, 197, 94) : Color.FromArgb(220, 38, 38);
            Color c2 = _isSuccess ? Color.FromArgb(22, 163, 74) : Color.FromArgb(245, 158, 11);

            using (LinearGradientBrush topAccent = new LinearGradientBrush(
                new Rectangle(0, 0, _card.Width, 6), c1, c2, LinearGradientMode.Horizontal))
            {
                g.FillRectangle(topAccent, 0, 0, _card.Width, 6);
            }
        }

        public void ApplyTheme(IWin32Window owner = null)
        {
            // Uses the explicit owner, else the current Owner; with neither, DetectDarkTheme only
            // checks the global skin.
            _isDarkTheme = DetectDarkTheme(owner ?? Owner);

            Color dialogBackColor;
            Color titleColor;
            Color subTextColor;
            Color dotColor;
            Color footerColor;

            if (_isDarkTheme)
            {
                BackColor = Color.FromArgb(15, 23, 42);
                dialogBackColor = Color.FromArgb(30, 41, 59);
                titleColor = Color.FromArgb(248, 113, 113);
                subTextColor = Color.FromArgb(226, 232, 240);
                dotColor = Color.FromArgb(239, 68, 68);
                footerColor = Color.FromArgb(148, 163, 184);
                _btnCancel.SetColors(
                    normalBg: Color.FromArgb(220, 38, 38),
                    hoverBg: Color.FromArgb(185, 28, 28),
                    borderColor: Color.FromArgb(239, 68, 68),
                    textColor: Color.White);
            }
            else
            {
                BackColor = Color.FromArgb(241, 245, 249);
                dialogBackColor = Color.FromArgb(255, 255, 255);
                titleColor = Color.FromArgb(185, 28, 28);
                subTextColor = Color.FromArgb(30, 41, 59);
                dotColor = Color.FromArgb(220, 38, 38);
                footerColor = Color.FromArgb(71, 85, 105);
                _btnCancel.SetColors(
                    normalBg: Color.FromArgb(220, 38, 38),
                    hoverBg: Color.FromArgb(185, 28, 28),
                    borderColor: Color.FromArgb(185, 28, 28),
                    textColor: Color.White);
            }

            _card.BackColor = dialogBackColor;
            _pnlView.BackColor = dialogBackColor;

            _lblTitle.ForeColor = titleColor;
            _lblTitle.BackColor = dialogBackColor;

            _lblSubtitle.ForeColor = subTextColor;
            _lblSubtitle.BackColor = dialogBackColor;

            _lblDots.ForeColor = dotColor;
            _lblDots.BackColor = dialogBackColor;

            _lblFooter.ForeColor = footerColor;
            _lblFooter.BackColor = dialogBackColor;

            // The badge and card are painted from _isDarkTheme, so they must be repainted once it
            // changes.
            _badgeHost.Invalidate();
            _card.Invalidate();
        }

        /// <summary>
        /// Treats a skin as dark when its name contains "dark", "black" or "slate" in any case. It
        /// checks the owner's XtraForm skin first, then the global default. Any exception from the
        /// skin lookup gives false, that is the light palette.
        /// </summary>
        private static bool DetectDarkTheme(IWin32Window owner)
        {
            try
            {
                XtraForm xtra = owner as XtraForm;
                if (xtra != null && xtra.LookAndFeel != null)
                {
                    string name = xtra.LookAndFeel.ActiveSkinName ?? string.Empty;
                    if (name.IndexOf("dark", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("black", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("slate", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }

                if (UserLookAndFeel.Default != null)
                {
                    string defaultName = UserLookAndFeel.Default.ActiveSkinName ?? string.Empty;
                    if (defaultName.IndexOf("dark", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        defaultName.IndexOf("black", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        defaultName.IndexOf("slate", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        public void CenterOnOwner(IWin32Window owner = null)
        {
            if (IsDisposed) return;

            // Falls back from the argument to Owner to MainForm.Current.
            IWin32Window resolvedOwner = owner ?? Owner ?? MainForm.Current;
            Form ownerForm = ResolveOwnerForm(resolvedOwner);

            Rectangle bounds;
            if (ownerForm != null && ownerForm.IsHandleCreated && ownerForm.Visible)
            {
                // A maximized owner is centred over its screen's working area, since its Bounds
                // reach past the visible edges.
                if (ownerForm.WindowState == FormWindowState.Maximized)
                    bounds = Screen.FromControl(ownerForm).WorkingArea;
                else
                    bounds = ownerForm.Bounds;
            }
            else
            {
                bounds = Screen.PrimaryScreen.WorkingArea;
            }

            // Example: owner bounds 0,0,1920×1040 and a 500×320 form give x = 710 and y = 360.
            int x = bounds.Left + (bounds.Width - Width) / 2;
            int y = bounds.Top + (bounds.Height - Height) / 2;

            Rectangle parentBounds = new Rectangle(x, y, Width, Height);
            Screen screen = Screen.FromRectangle(parentBounds);
            Rectangle area = screen.WorkingArea;

            // Clamps the result into the working area of the screen holding it. For example, x =
            // -100 on a screen starting at 0 becomes 0, and x = 1800 with a right edge of 1920
            // becomes 1420.
            x = Math.Max(area.Left, Math.Min(x, area.Right - Width));
            y = Math.Max(area.Top, Math.Min(y, area.Bottom - Height));

            StartPosition = FormStartPosition.Manual;
            Location = new Point(x, y);
        }

        private static Form ResolveOwnerForm(IWin32Window owner)
        {
            if (owner == null)
                return null;

            // A managed window is used directly. Other handles are mapped to their control, and a
            // child control to its containing form. Handles that map to no control, or whose
            // lookup throws, give null.
            if (owner is Form f)
                return f;

            try
            {
                if (owner.Handle != IntPtr.Zero)
                {
                    Control c = Control.FromHandle(owner.Handle);
                    return c as Form ?? c?.FindForm();
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Hides Form.Show(owner) so the theme and position are set before the window first
        /// appears. Calls through a Form reference skip this and rely on OnShown.
        /// </summary>
        public new void Show(IWin32Window owner)
        {
            ApplyTheme(owner);
            CenterOnOwner(owner);
            base.Show(owner);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Repeated after showing because Owner is only guaranteed to be set at this point.
            ApplyTheme(Owner);
            CenterOnOwner(Owner);
        }

        private void AnimTimer_Tick(object sender, EventArgs e)
        {
            // Cycles 0→1→2→0, moving the filled dot one place to the right every 280 ms.
            _dotPhase = (_dotPhase + 1) % 3;
            if (_dotPhase == 0)
                _lblDots.Text = "●  ○  ○";
            else if (_dotPhase == 1)
                _lblDots.Text = "○  ●  ○";
            else
                _lblDots.Text = "○  ○  ●";

            _pulsePhase = (_pulsePhase + 1) % 12;
            // Turns the 12-step phase into a triangle wave 0..6..1. For example, phases 3 and 9
            // both give wave 3, which makes the light-theme red 185 + 15 = 200. The peak wave of 6
            // gives 215 in the light theme and 247 in the dark theme, so no channel passes 255.
            int wave = _pulsePhase < 6 ? _pulsePhase : (12 - _pulsePhase);

            if (_isDarkTheme)
                _lblTitle.ForeColor = Color.FromArgb(235 + (wave * 2), 80 + (wave * 2), 80);
            else
                _lblTitle.ForeColor = Color.FromArgb(185 + (wave * 5), 20, 20);
        }

        private async void PollTimer_Tick(object sender, EventArgs e)
        {
            // The timer keeps ticking while a check awaits the network. A tick that finds the flag
            // already set returns at once instead of starting a second check.
            if (Interlocked.CompareExchange(ref _checkInProgress, 1, 0) != 0)
                return;

            try
            {
                _lblFooter.Text = "Firma durumu kontrol ediliyor…";
                // Resuming on the captured context keeps the label and panel updates that follow
                // on the UI thread.
                var result = await FirmSuspensionService.CheckFirmStatusOnlineAsync(_settings).ConfigureAwait(true);
                if (result == FirmStatusCheckResult.Active)
                {
                    _isSuccess = true;
                    _lblTitle.Text = "Firma Aktif Edildi!";
                    _lblTitle.ForeColor = Color.FromArgb(34, 197, 94);
                    _lblSubtitle.Text = "Kilit kaldırılıyor, lütfen bekleyiniz...";
                    _lblFooter.Text = "Giriş yapılıyor…";
                    _badgeHost.Invalidate();
                    _card.Invalidate();

                    // Leaves the success state visible for half a second before the window closes.
                    await Task.Delay(500).ConfigureAwait(true);
                    UnlockAndClose();
                }
                else
                {
                    // Every result other than Active, including exceptions, restores the waiting
                    // message and leaves the window locked for the next tick.
                    _lblFooter.Text = "Yetkili firma durumunu aktif ettiğinde otomatik açılacaktır.";
                }
            }
            catch
            {
                _lblFooter.Text = "Yetkili firma durumunu aktif ettiğinde otomatik açılacaktır.";
            }
            finally
            {
                // Cleared in finally so one failed check cannot block all later polls.
                Interlocked.Exchange(ref _checkInProgress, 0);
            }
        }

        private void ExitApp()
        {
            // With the flag false, OnFormClosing exits the whole process.
            _isReactivated = false;
            Close();
        }

        public void UnlockAndClose()
        {
            // Set before the thread check, so the marshalled repeat call sees the same value.
            _isReactivated = true;

            // Calls from other threads are replayed on the UI thread, because both Enabled and
            // Close must run there.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(UnlockAndClose));
                return;
            }

            if (_disabledOwner != null && !_disabledOwner.IsDisposed)
            {
                try { _disabledOwner.Enabled = true; } catch { }
                _disabledOwner = null;
            }

            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Timers are stopped first so no tick or poll runs against a form that is closing.
            _animTimer?.Stop();
            _animTimer?.Dispose();

            _pollTimer?.Stop();
            _pollTimer?.Dispose();

            if (_disabledOwner != null && !_disabledOwner.IsDisposed)
            {
                try { _disabledOwner.Enabled = true; } catch { }
                _disabledOwner = null;
            }

            if (!_isReactivated)
            {
                // Application.Exit is attempted first. If the process is still alive after 300 ms,
                // Environment.Exit(0) forces it to end. Both run on a pool thread, so this handler
                // returns at once.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { Application.Exit(); } catch { }
                    Thread.Sleep(300);
                    try { Environment.Exit(0); } catch { }
                });
            }

            base.OnFormClosing(e);
        }

        public static void ShowLock()
        {
            lock (SyncRoot)
            {
                MainForm mainForm = MainForm.Current;
                // Does nothing while the main form is missing, hidden or has no handle, since
                // nothing can own the lock yet.
                if (mainForm == null || !mainForm.Visible || !mainForm.IsHandleCreated)
                    return;

                if (mainForm.InvokeRequired)
                {
                    // Re-enters on the main form's thread. The lock is released on return, and the
                    // replayed call takes it again.
                    mainForm.BeginInvoke(new Action(ShowLock));
                    return;
                }

                // A live instance is only re-centred and brought forward, so repeated calls never
                // stack windows.
                if (_currentInstance != null && !_currentInstance.IsDisposed)
                {
                    _currentInstance.CenterOnOwner(mainForm);
                    _currentInstance.BringToFront();
                    _currentInstance.Activate();
                    return;
                }

                FirmSuspendedLockForm lockForm = new FirmSuspendedLockForm();
                _currentInstance = lockForm;
                lockForm._disabledOwner = mainForm;
                // The main form is disabled before the lock is shown, so input can only reach the
                // lock window.
                mainForm.Enabled = false;
                lockForm.Show(mainForm);
                lockForm.BringToFront();
                lockForm.Activate();
            }
        }

        public static void HideLock()
        {
            lock (SyncRoot)
            {
                if (_currentInstance == null || _currentInstance.IsDisposed)
                    return;

                // Marshals to the lock window's thread. Returning here skips the finally below, so
                // _currentInstance stays set until the replayed call runs.
                if (_currentInstance.InvokeRequired)
                {
                    _currentInstance.BeginInvoke(new Action(HideLock));
                    return;
                }

                try
                {
                    _currentInstance.UnlockAndClose();
                }
                catch
                {
                }
                finally
                {
                    // Cleared even if UnlockAndClose throws, so the next ShowLock creates a new
                    // window.
                    _currentInstance = null;
                }
            }
        }

        /// <summary>
        /// Shows the lock only while FirmSuspensionService reports a suspension. The owner argument
        /// is not used; ShowLock always uses MainForm.Current.
        /// </summary>
        public static void EnsureShown(IWin32Window owner = null)
        {
            if (FirmSuspensionService.IsSuspended)
                ShowLock();
        }

        public static bool ShowAsStartupGate(AppSettingsService settings)
        {
            return true;
        }

        /// <summary>
        /// Flat button drawn entirely in OnPaint. It uses NormalBg or HoverBg depending on whether
        /// the mouse is over it.
        /// </summary>
        private sealed class SimpleDarkButton : Control
        {
            private bool _isHovered;

            public Color BorderColor { get; set; } = Color.FromArgb(185, 28, 28);
            public Color TextColor { get; set; } = Color.White;
            public Color NormalBg { get; set; } = Color.FromArgb(220, 38, 38);
            public Color HoverBg { get; set; } = Color.FromArgb(185, 28, 28);

            public SimpleDarkButton()
            {
                // With user painting and double buffering the control draws its own background, so
                // the button does not flicker on hover.
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                ForeColor = TextColor;
                Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold);
            }

            public void SetColors(Color normalBg, Color hoverBg, Color borderColor, Color textColor)
            {
                NormalBg = normalBg;
                HoverBg = hoverBg;
                BorderColor = borderColor;
                TextColor = textColor;
                // ForeColor is kept in step with TextColor, although OnPaint draws the text with
                // TextColor.
                ForeColor = textColor;
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;

                Color bgColor = _isHovered ? HoverBg : NormalBg;
                using (SolidBrush bg = new SolidBrush(bgColor))
                using (Pen border = new Pen(BorderColor, 1.2f))
                {
                    // Offsetting by half a pixel and shrinking by one keeps the 1.2-pixel border
                    // inside the client area.
                    DrawRoundedRect(g, bg, border, 0.5f, 0.5f, Width - 1, Height - 1, 4f);
                }

                TextRenderer.DrawText(g, Text, Font, ClientRectangle, TextColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }

            protected override void OnMouseEnter(EventArgs e)
            {
                _isHovered = true;
                Invalidate();
                base.OnMouseEnter(e);
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                _isHovered = false;
                Invalidate();
                base.OnMouseLeave(e);
            }

            private static void DrawRoundedRect(Graphics g, Brush brush, Pen pen, float x, float y, float w, float h, float r)
            {
                using (GraphicsPath path = new GraphicsPath())
                {
                    // Four 90-degree arcs, going clockwise from the top-left corner, each span a
                    // 2r square at one corner. CloseFigure joins them with straight edges, giving
                    // corners of radius r.
                    path.AddArc(x, y, r * 2, r * 2, 180, 90);
                    path.AddArc(x + w - r * 2, y, r * 2, r * 2, 270, 90);
                    path.AddArc(x + w - r * 2, y + h - r * 2, r * 2, r * 2, 0, 90);
                    path.AddArc(x, y + h - r * 2, r * 2, r * 2, 90, 90);
                    path.CloseFigure();
                    if (brush != null)
                        g.FillPath(brush, path);
                    if (pen != null)
                        g.DrawPath(pen, path);
                }
            }
        }
    }
}
