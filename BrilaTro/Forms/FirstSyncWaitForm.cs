/*
 * A fixed-size, always-on-top dialog with no close button that shows a centred message above an
 * animated marquee bar, for waits whose length is unknown.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BrilaTro.Forms
{
    public sealed class FirstSyncWaitForm : Form
    {
        public FirstSyncWaitForm()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // Without the control box the title bar has no close or minimize buttons, so whoever
            // shows the form must close it in code.
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(420, 120);
            BackColor = Color.White;
            TopMost = true;

            var lbl = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(52, 56, 64),
                Text = "Katalog senkronize ediliyor...",
                Padding = new Padding(16)
            };
            // Marquee style animates on its own, so nothing ever has to set a progress value.
            var bar = new ProgressBar
            {
                Dock = DockStyle.Bottom,
                Height = 22,
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30
            };
            // WinForms docks the last-added control first, so the bar takes its 22-pixel bottom
            // strip and the fill label gets the rest.
            Controls.Add(lbl);
            Controls.Add(bar);
        }
    }
}
