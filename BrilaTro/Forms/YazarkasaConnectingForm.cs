using System;
using System.Drawing;
using System.Windows.Forms;
using BrilaTro.Services;

namespace BrilaTro.Forms;

/// <summary>
/// The wait dialog shown while the program talks to the cash register. Callers run the device
/// work themselves and close it with CloseConnectingForm (or Complete/Fail); WasCancelled is true
/// only when the user pressed its cancel button or Escape.
/// </summary>
public sealed class YazarkasaConnectingForm : Form
{
    /// <summary>Counts every time the dialog is shown; the self-checks read it.</summary>
    public static int UiTestShownCount;

    private readonly Label _brand;
    private readonly Label _status;
    private readonly Label _footer;
    private readonly Button _cancel;
    private readonly ProgressBar _bar;
    private bool _preventUserCancel;

    public YazarkasaConnectingForm(string brand)
    {
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ControlBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        Size = new Size(440, 230);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10f);
        Text = "Yazarkasa";
        KeyPreview = true;

        _brand = new Label { Dock = DockStyle.Top, Height = 40, Font = new Font("Segoe UI", 14f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(33, 37, 41) };
        _status = new Label { Dock = DockStyle.Top, Height = 44, TextAlign = ContentAlignment.MiddleCenter, Text = "Yazarkasaya bağlanılıyor..." };
        _bar = new ProgressBar { Dock = DockStyle.Top, Height = 14, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 };
        _footer = new Label { Dock = DockStyle.Top, Height = 28, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.DimGray, Text = "Lütfen bekleyin" };
        _cancel = new Button { Text = "İptal", Size = new Size(110, 34), Anchor = AnchorStyles.Bottom };
        _cancel.Click += (_, __) => CancelByUser();
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 48 };
        _cancel.Location = new Point((ClientSize.Width - _cancel.Width) / 2, 6);
        bottom.Controls.Add(_cancel);

        Controls.Add(_footer);
        Controls.Add(_bar);
        Controls.Add(_status);
        Controls.Add(_brand);
        Controls.Add(bottom);
        Padding = new Padding(16, 8, 16, 0);

        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                CancelByUser();
            }
        };

        SetBrand(brand);
    }

    public bool WasCancelled { get; private set; }

    /// <summary>The INPOS result handed in by Complete.</summary>
    public InPosConnectResult ConnectResult { get; private set; }

    /// <summary>The failure handed in by Fail.</summary>
    public Exception ConnectError { get; private set; }

    /// <summary>When true the cancel button is hidden and Escape does nothing.</summary>
    public bool PreventUserCancel
    {
        get => _preventUserCancel;
        set
        {
            _preventUserCancel = value;
            _cancel.Visible = !value;
        }
    }

    public void SetBrand(string brand)
    {
        Run(() => _brand.Text = string.IsNullOrWhiteSpace(brand) ? "Yazarkasa" : brand.Trim());
    }

    public void SetStatus(string status)
    {
        Run(() => _status.Text = status ?? string.Empty);
    }

    public void SetFooter(string footer)
    {
        Run(() => _footer.Text = footer ?? string.Empty);
    }

    /// <summary>Shows that the payment went through; the caller closes the dialog.</summary>
    public void NotifyPaymentSuccess(string message)
    {
        Run(() =>
        {
            _status.Text = string.IsNullOrWhiteSpace(message) ? "Ödeme tamamlandı" : message;
            _status.ForeColor = Color.FromArgb(46, 125, 50);
            _bar.Style = ProgressBarStyle.Continuous;
            _bar.Value = _bar.Maximum;
            _cancel.Visible = false;
        });
    }

    public void Complete(InPosConnectResult result)
    {
        ConnectResult = result;
        CloseConnectingForm();
    }

    public void Fail(Exception error)
    {
        ConnectError = error;
        CloseConnectingForm();
    }

    /// <summary>Closes the dialog as finished (not cancelled).</summary>
    public void CloseConnectingForm()
    {
        Run(() =>
        {
            if (IsDisposed) return;
            DialogResult = DialogResult.OK;
            Close();
        });
    }

    /// <summary>Runs the action on the dialog's thread; nothing happens once it is gone.</summary>
    public void SafeInvoke(Action action)
    {
        if (action == null || IsDisposed) return;
        try
        {
            if (IsHandleCreated && InvokeRequired)
                BeginInvoke(new Action(() => { if (!IsDisposed) action(); }));
            else
                action();
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    protected override void OnShown(EventArgs e)
    {
        UiTestShownCount++;
        base.OnShown(e);
    }

    private void CancelByUser()
    {
        if (_preventUserCancel) return;
        WasCancelled = true;
        DialogResult = DialogResult.Cancel;
        Close();
    }

    private void Run(Action action)
    {
        if (IsDisposed) return;
        if (IsHandleCreated && InvokeRequired)
            SafeInvoke(action);
        else
            action();
    }
}
