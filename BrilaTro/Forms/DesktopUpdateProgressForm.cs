/*
 * Shows a borderless, always-on-top window that reports update download progress and refuses to
 * close until AllowClose has been called. SetStatus, SetBytes and SetCompletePercent may be called
 * from a worker thread, because each re-posts itself to the UI thread with BeginInvoke and ignores
 * calls once the form is disposed. SetBytes shows a percentage when the total size is known and a
 * marquee with a megabyte count when it is not.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace BrilaTro.Forms
{
    /// <summary>Masaüstü güncelleme sırasında gösterilen indirme / kurulum ilerleme penceresi.</summary>
    public sealed class DesktopUpdateProgressForm : Form
    {
        private readonly Label _status;
        private readonly Label _percent;
        private readonly Label _hint;
        private readonly ProgressBar _bar;
        /// <summary>
        /// While false, the FormClosing handler cancels every close, whether it comes from code or
        /// from the user, so the owner must call AllowClose before Close.
        /// </summary>
        private bool _allowClose;

        public DesktopUpdateProgressForm()
        {
            Text = "Güncelleme Yapılıyor";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            TopMost = true;
            Size = new Size(500, 248);
            BackColor = Color.FromArgb(160, 166, 178);
            ControlBox = false;
            DoubleBuffered = true;

            FormClosing += (s, e) =>
            {
                if (!_allowClose)
                    e.Cancel = true;
            };

            var outer = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(160, 166, 178),
                Padding = new Padding(2)
            };

            var inner = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(242, 244, 248),
                Padding = new Padding(28, 22, 28, 18)
            };

            var accent = new Panel
            {
                Dock = DockStyle.Left,
                Width = 5,
                BackColor = Color.FromArgb(249, 115, 22)
            };

            var title = new Label
            {
                Text = "OblaLia Güncelleniyor",
                Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold),
                ForeColor = Color.FromArgb(154, 52, 18),
                Dock = DockStyle.Top,
                Height = 34
            };

            _status = new Label
            {
                Text = "Güncelleme paketi indiriliyor...",
                Font = new Font("Segoe UI", 10.5f),
                ForeColor = Color.FromArgb(71, 85, 105),
                Dock = DockStyle.Top,
                Height = 28
            };

            _percent = new Label
            {
                Text = "0%",
                Font = new Font("Segoe UI Semibold", 16f, FontStyle.Bold),
                ForeColor = Color.FromArgb(154, 52, 18),
                Dock = DockStyle.Top,
                Height = 32,
                TextAlign = ContentAlignment.MiddleLeft
            };

            _bar = new ProgressBar
            {
                Style = ProgressBarStyle.Continuous,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Height = 18,
                Dock = DockStyle.Top
            };

            var barHost = new Panel
            {
                Dock = DockStyle.Top,
                Height = 34,
                Padding = new Padding(0, 8, 0, 8)
            };
            // This overrides the initializer's Top dock, so the bar fills its host minus the
            // host's 8-pixel top and bottom padding: 34 − 16 = 18 pixels tall.
            _bar.Dock = DockStyle.Fill;
            barHost.Controls.Add(_bar);

            _hint = new Label
            {
                Text = "Lütfen uygulamayı kapatmayınız.",
                Font = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(100, 116, 139),
                Dock = DockStyle.Top,
                Height = 24,
                TextAlign = ContentAlignment.MiddleLeft
            };

            // Docked controls are laid out starting from the last one added. This reverse order
            // therefore stacks title, status, percent, bar and hint from the top, and the accent
            // strip added last takes the left edge before the Fill-docked outer panel takes the
            // rest.
            inner.Controls.Add(_hint);
            inner.Controls.Add(barHost);
            inner.Controls.Add(_percent);
            inner.Controls.Add(_status);
            inner.Controls.Add(title);
            outer.Controls.Add(inner);
            Controls.Add(outer);
            Controls.Add(accent);
        }

        public void AllowClose() => _allowClose = true;

        public void SetStatus(string text)
        {
            if (IsDisposed)
                return;
            // BeginInvoke returns at once, so the label may change after this call has returned;
            // posted updates run on the UI thread in the order they were posted.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetStatus(text)));
                return;
            }
            _status.Text = text ?? "";
        }

        public void SetBytes(long downloaded, long? total)
        {
            if (IsDisposed)
                return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetBytes(downloaded, total)));
                return;
            }

            // Each byte report resets the status line, replacing any text set earlier through
            // SetStatus.
            _status.Text = "Güncelleme paketi indiriliyor...";

            if (total.HasValue && total.Value > 0L)
            {
                // Multiplying before the integer division keeps precision, and the result is
                // clamped to 0–100. For example, 5,242,880 of 20,971,520 bytes gives 25, and a
                // download that overshoots its total stays at 100.
                var pct = (int)Math.Max(0, Math.Min(100, downloaded * 100L / total.Value));
                _bar.Style = ProgressBarStyle.Continuous;
                _bar.Value = pct;
                _percent.Text = pct.ToString(CultureInfo.InvariantCulture) + "%";
            }
            else
            {
                // An unknown or zero total gives no percentage, so the bar animates as a marquee
                // and the label shows the megabytes received instead.
                _bar.Style = ProgressBarStyle.Marquee;
                _bar.MarqueeAnimationSpeed = 30;
                _percent.Text = FormatMb(downloaded);
            }
        }

        public void SetCompletePercent()
        {
            if (IsDisposed)
                return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(SetCompletePercent));
                return;
            }
            // The style is switched back to Continuous because a bar left in marquee mode after an
            // unknown-size download would not display the full value.
            _bar.Style = ProgressBarStyle.Continuous;
            _bar.Value = 100;
            _percent.Text = "100%";
        }

        private static string FormatMb(long bytes)
        {
            // Divides by 1,048,576 (1024 × 1024) and keeps one decimal with the invariant culture.
            // For example, 5,767,168 bytes shows as 5.5 MB with a dot separator, whatever the
            // machine's culture is.
            return (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Draws a 1-pixel outline along the form's edge; subtracting 1 from the width and
            // height keeps the right and bottom lines inside the bounds.
            using (var pen = new Pen(Color.FromArgb(226, 232, 240)))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
}
