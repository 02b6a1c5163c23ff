/*
 * Runs the licence renewal payment. When the window appears it loads the subscription quote and
 * enables the pay button if payment is ready or the quote failed. Paying creates a payment
 * session, opens its page in the default browser, shows the address for copying, and starts a
 * timer that checks the session's status every four seconds. The order id saved from the latest
 * session is the only key the checks use. A confirmed success closes the window with OK, while a
 * confirmed failure stops polling and re-enables paying.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using BrilaTro.Services;

namespace BrilaTro.Forms;

/// <summary>
/// Licence renewal: shows the subscription quote, opens a PayTR payment session in the system's
/// browser and polls its status. It answers OK only when the status check reports a real
/// (not test-mode) payment that was applied.
/// </summary>
public sealed class PayTrPaymentForm : Form
{
    private const int PollIntervalMs = 4000;

    private readonly AppSettingsService _settings;
    private readonly Label _info;
    private readonly Label _status;
    private readonly TextBox _url;
    private readonly Button _pay;
    /// <summary>
    /// A Windows Forms timer, so Tick and the status check it awaits run on the UI thread.
    /// </summary>
    private readonly Timer _poll;
    /// <summary>
    /// Set from the latest session; until a session exists, status checks return at once.
    /// </summary>
    private string _merchantOid;
    /// <summary>
    /// True while a status request is awaited, so a tick that fires during a slow request skips
    /// instead of starting a second one.
    /// </summary>
    private bool _checking;

    private PayTrPaymentForm(AppSettingsService settings, string message)
    {
        _settings = settings ?? new AppSettingsService();
        Text = WorkPermitLockPresenter.ExpiredTitle;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        Size = new Size(600, 360);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10.5f);
        Padding = new Padding(24, 16, 24, 12);

        var head = new Label { Dock = DockStyle.Top, Height = 64, Text = string.IsNullOrWhiteSpace(message) ? WorkPermitLockPresenter.ExpiredBody : message };
        _info = new Label { Dock = DockStyle.Top, Height = 70, Text = "Abonelik bilgisi alınıyor..." };
        _url = new TextBox { Dock = DockStyle.Top, ReadOnly = true, Visible = false };
        _status = new Label { Dock = DockStyle.Top, Height = 48, ForeColor = Color.DimGray };
        var row = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft };
        var cancel = new Button { Text = "Vazgeç", Size = new Size(110, 38), DialogResult = DialogResult.Cancel };
        _pay = new Button { Text = WorkPermitLockPresenter.PayButtonText, AutoSize = true, MinimumSize = new Size(0, 38), Enabled = false };
        _pay.Click += async (_, __) => await StartPaymentAsync();
        row.Controls.Add(cancel);
        row.Controls.Add(_pay);
        Controls.Add(_status);
        Controls.Add(_url);
        Controls.Add(_info);
        Controls.Add(head);
        Controls.Add(row);
        CancelButton = cancel;

        _poll = new Timer { Interval = PollIntervalMs };
        _poll.Tick += async (_, __) => await CheckStatusAsync();
        Shown += async (_, __) => await LoadQuoteAsync();
        // Stops polling once the window is closed, whichever way it closed.
        FormClosed += (_, __) => _poll.Stop();
    }

    public static DialogResult ShowRenewalModal(IWin32Window owner, AppSettingsService settings, string message)
    {
        using (var form = new PayTrPaymentForm(settings, message))
        {
            // Without an owner the dialog is shown unparented and centered on the screen.
            return owner == null ? form.ShowDialog() : form.ShowDialog(owner);
        }
    }

    private async Task LoadQuoteAsync()
    {
        var quote = await SubscriptionPaymentClient.GetQuoteAsync(_settings).ConfigureAwait(true);
        // The form may have been closed while the request ran. ConfigureAwait(true) resumes on the
        // UI thread, and this check stops the method before it touches disposed controls.
        if (IsDisposed) return;
        if (!quote.Success)
        {
            _info.Text = quote.Message ?? "Abonelik bilgisi alınamadı.";
            // A failed quote still enables paying, so the user can try to open a session anyway.
            _pay.Enabled = true;
            return;
        }

        _info.Text = (quote.FirmaAdi ?? string.Empty)
            + Environment.NewLine + "Paket: " + (quote.PackageName ?? "-") + "   Tutar: " + (quote.FormattedPrice ?? "-")
            + Environment.NewLine + "Lisans bitiş: " + WorkPermitLockPresenter.FormatLicenseEndDate(quote.LicenseEndDate);
        _pay.Enabled = quote.PaymentReady;
        if (!quote.PaymentReady)
            _status.Text = string.IsNullOrWhiteSpace(quote.Message) ? "Ödeme şu anda alınamıyor." : quote.Message;
    }

    private async Task StartPaymentAsync()
    {
        // Disabled during the request so a second click cannot open a second session. Polling
        // stops so the previous order id is not checked meanwhile.
        _pay.Enabled = false;
        _poll.Stop();
        _status.Text = "Ödeme oturumu açılıyor...";
        var session = await SubscriptionPaymentClient.CreateSessionAsync(_settings).ConfigureAwait(true);
        if (IsDisposed) return;
        if (!session.Success)
        {
            _status.Text = session.Message ?? "PayTR ödeme oturumu başlatılamadı.";
            _pay.Enabled = true;
            return;
        }

        // A new session replaces the old order id, so later checks follow only the latest payment.
        _merchantOid = session.MerchantOid;
        _url.Text = session.IframeUrl;
        _url.Visible = true;
        _status.Text = "Ödeme sayfası tarayıcıda açıldı. Ödeme tamamlanınca bu pencere kendiliğinden kapanır.";
        try
        {
            // UseShellExecute opens the address with the system's default handler. If that throws,
            // the address stays visible in the read-only box for copying.
            Process.Start(new ProcessStartInfo(session.IframeUrl) { UseShellExecute = true });
        }
        catch (Exception)
        {
            _status.Text = "Tarayıcı açılamadı; ödeme sayfasının adresini tarayıcınıza yapıştırın.";
        }

        // Polling starts even when the browser failed to open.
        _poll.Start();
    }

    private async Task CheckStatusAsync()
    {
        if (_checking || string.IsNullOrWhiteSpace(_merchantOid)) return;
        _checking = true;
        try
        {
            var st = await SubscriptionPaymentClient.CheckStatusAsync(_settings, _merchantOid).ConfigureAwait(true);
            if (IsDisposed) return;
            // Success needs the status, the applied flag and the test-mode flag together, as
            // judged by IsConfirmedPaymentSuccess. A status that is neither success nor failure
            // leaves the timer running.
            if (WorkPermitLockPresenter.IsConfirmedPaymentSuccess(st.Status, st.Applied, st.TestMode))
            {
                _poll.Stop();
                DialogResult = DialogResult.OK;
                Close();
            }
            else if (WorkPermitLockPresenter.IsConfirmedPaymentFailure(st.Status))
            {
                _poll.Stop();
                _status.Text = "Ödeme başarısız" + (string.IsNullOrWhiteSpace(st.FailedReason) ? "." : ": " + st.FailedReason);
                _pay.Enabled = true;
            }
            else if (st.TestMode)
            {
                // A test-mode payment is reported, but polling continues.
                _status.Text = "Test modundaki ödeme lisansı yenilemez.";
            }
        }
        finally
        {
            // Reset in finally so an exception from the request does not block every later check.
            _checking = false;
        }
    }
}
