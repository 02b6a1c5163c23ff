/*
 * Shows a topmost progress window that the user cannot close, with a centered label above a
 * progress bar. The caller opens it once with ShowCentered and then calls SetProgress repeatedly,
 * from any thread. SetProgress moves itself onto the UI thread, then updates the bar and the label
 * together. When the total is unknown, the bar switches to an indeterminate marquee.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrilaTro.Forms;

public sealed class BulkDeleteProgressForm : Form
{
    private readonly Label _lbl;
    private readonly ProgressBar _bar;

    public BulkDeleteProgressForm()
    {
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ControlBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        Size = new Size(460, 130);
        BackColor = Color.White;
        TopMost = true;

        _lbl = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
            ForeColor = Color.FromArgb(52, 56, 64),
            Text = "Ürünler siliniyor...",
            Padding = new Padding(16)
        };

        _bar = new ProgressBar
        {
            Dock = DockStyle.Bottom,
            Height = 24,
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Style = ProgressBarStyle.Continuous
        };

        Controls.Add(_lbl);
        Controls.Add(_bar);
    }

    /// <summary>
    /// Centers the dialog over an owning Form by hand, clamping each offset at zero. For example,
    /// an owner 400 wide against this 460-wide dialog gives (400-460)/2 = -30, clamped to 0, so the
    /// dialog lines up with the owner's left edge. An owner that is not a Form gets screen
    /// centering instead.
    /// </summary>
    public void ShowCentered(IWin32Window owner)
    {
        if (owner is Form f)
        {
            Owner = f;
            var x = f.Location.X + Math.Max(0, (f.Width - Width) / 2);
            var y = f.Location.Y + Math.Max(0, (f.Height - Height) / 2);
            Location = new Point(x, y);
        }
        else
        {
            StartPosition = FormStartPosition.CenterScreen;
        }

        Show(owner);
    }

    public void SetProgress(int current, int total, string message)
    {
        if (IsDisposed)
        {
            return;
        }

        // BeginInvoke queues the call without blocking the worker thread, and the re-entered call
        // checks IsDisposed again on the UI thread.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => SetProgress(current, total, message)));
            return;
        }

        if (total <= 0)
        {
            _bar.Style = ProgressBarStyle.Marquee;
            _bar.MarqueeAnimationSpeed = 30;
        }
        else
        {
            if (_bar.Style != ProgressBarStyle.Continuous)
            {
                _bar.Style = ProgressBarStyle.Continuous;
            }

            // Maximum is set before Value, and Value is clamped into 0..Maximum, so a current past
            // the total does not throw. For example, current 60 with total 50 shows a full bar at
            // 50.
            _bar.Maximum = Math.Max(1, total);
            _bar.Value = Math.Max(0, Math.Min(current, _bar.Maximum));
        }

        // The count line always appears, with the message placed above it only when the message is
        // not blank.
        _lbl.Text = string.IsNullOrWhiteSpace(message)
            ? $"{current} / {total}"
            : $"{message}{Environment.NewLine}{current} / {total}";
    }
}
