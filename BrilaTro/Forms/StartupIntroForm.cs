using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrilaTro.Forms;

/// <summary>
/// The intro shown at start while slow start-up work (the licence gate) runs off the UI thread.
/// </summary>
public sealed class StartupIntroForm : Form
{
    private StartupIntroForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        Size = new Size(420, 200);
        BackColor = Color.FromArgb(28, 32, 40);
        Controls.Add(new ProgressBar { Dock = DockStyle.Bottom, Height = 8, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 });
        Controls.Add(new Label { Dock = DockStyle.Bottom, Height = 40, ForeColor = Color.Gainsboro, Font = new Font("Segoe UI", 10f), TextAlign = ContentAlignment.MiddleCenter, Text = "Başlatılıyor..." });
        Controls.Add(new Label { Dock = DockStyle.Fill, ForeColor = Color.White, Font = new Font("Segoe UI", 22f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Text = "PelvaZa POS" });
    }

    /// <summary>
    /// Shows the intro until the work finishes on a pool thread, then returns its result; a
    /// failure of the work is thrown here as it was thrown there.
    /// </summary>
    public static T RunWhile<T>(Func<T> work)
    {
        if (work == null) throw new ArgumentNullException(nameof(work));
        Task<T> task = null;
        using (var intro = new StartupIntroForm())
        {
            intro.Shown += (_, __) =>
            {
                task = Task.Run(work);
                task.ContinueWith(_ =>
                {
                    try { intro.BeginInvoke(new Action(intro.Close)); } catch (InvalidOperationException) { }
                });
            };
            intro.ShowDialog();
        }

        // If the intro could not be shown, the work still runs, here.
        if (task == null) return work();
        return task.GetAwaiter().GetResult();
    }
}
