/*
 * Builds the licence lock dialog from one permit evaluation and lets the user validate again from
 * it. The constructor lays out the labels and the button row, then fills them through
 * ShowEvaluation. ShowEvaluation runs again after every failed retry, so the texts follow the
 * latest evaluation. RetryAsync and the renewal path both end in ValidateOnlineAsync. Only a
 * result of kind Ok sets DialogResult.OK, and an exception becomes a Locked, ApiUnreachable
 * evaluation carrying its message.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BrilaTro.Services;

namespace BrilaTro.Forms;

/// <summary>
/// The licence lock screen: it shows why the licence check failed and lets the user run the
/// online validation again or quit. It answers OK only when that validation allows work.
/// </summary>
public sealed class WorkPermitLockForm : Form
{
    private readonly AppSettingsService _settings;
    private readonly Label _title;
    private readonly Label _body;
    private readonly Label _status;
    private readonly Button _retry;
    private readonly Button _pay;

    public WorkPermitLockForm(AppSettingsService settings, WorkPermitEvaluation evaluation)
    {
        // Null arguments are replaced with defaults, so ShowEvaluation and RetryAsync never read a
        // null settings object or evaluation.
        _settings = settings ?? new AppSettingsService();
        evaluation ??= new WorkPermitEvaluation { Kind = WorkPermitKind.Locked, Reason = WorkPermitFailureReason.Unknown };

        Text = "PelvaZa POS";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        // With no title-bar box, the quit button and Escape (through CancelButton below) close the
        // dialog as Cancel.
        ControlBox = false;
        Size = new Size(560, 330);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10.5f);
        Padding = new Padding(24, 16, 24, 12);

        _title = new Label { Dock = DockStyle.Top, Height = 42, Font = new Font("Segoe UI", 15f, FontStyle.Bold), ForeColor = Color.FromArgb(183, 28, 28) };
        _body = new Label { Dock = DockStyle.Top, Height = 120 };
        _status = new Label { Dock = DockStyle.Top, Height = 30, ForeColor = Color.DimGray };
        var row = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft };
        var quit = new Button { Text = "Çıkış", Size = new Size(110, 38), DialogResult = DialogResult.Cancel };
        _retry = new Button { Text = "Tekrar Dene", Size = new Size(130, 38) };
        _pay = new Button { Text = WorkPermitLockPresenter.PayButtonText, AutoSize = true, MinimumSize = new Size(0, 38) };
        _retry.Click += async (_, __) => await RetryAsync();
        _pay.Click += (_, __) => Renew();
        row.Controls.Add(quit);
        row.Controls.Add(_retry);
        row.Controls.Add(_pay);
        // Top-docked controls are added in reverse display order, because the last one added docks
        // first; the stack reads title, body, status from the top.
        Controls.Add(_status);
        Controls.Add(_body);
        Controls.Add(_title);
        Controls.Add(row);
        CancelButton = quit;
        AcceptButton = _retry;

        ShowEvaluation(evaluation);
    }

    /// <summary>Tells the user how many days are left before the licence runs out.</summary>
    public static void ShowAdvanceWarning(AppSettingsService settings, int daysLeft)
    {
        TortadorMessageBox.Show(
            null,
            "Lisansınızın bitmesine " + daysLeft + " gün kaldı. Kesintisiz kullanım için lisansınızı süresi dolmadan yenileyiniz.",
            "PelvaZa POS – Lisans", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void ShowEvaluation(WorkPermitEvaluation eval)
    {
        _title.Text = WorkPermitOnlineInterpreter.TitleFor(eval.Reason);
        string body = WorkPermitOnlineInterpreter.BodyFor(eval.Reason);
        // The server message is appended only when it is not blank and differs from the standard
        // body after trimming, so the same text never shows twice.
        if (!string.IsNullOrWhiteSpace(eval.Message) && !string.Equals(eval.Message.Trim(), body, StringComparison.Ordinal))
            body += Environment.NewLine + Environment.NewLine + eval.Message.Trim();
        string end = WorkPermitLockPresenter.FormatLicenseEndDate(WorkPermitLockPresenter.ResolveLicenseEndUtc(eval));
        // An empty string means no end date could be resolved, so the date line is left out.
        if (end.Length > 0)
            body += Environment.NewLine + "Lisans bitiş tarihi: " + end;
        _body.Text = body;
        _pay.Visible = WorkPermitLockPresenter.ShowsRenewalPayment(eval.Reason);
    }

    private async System.Threading.Tasks.Task RetryAsync()
    {
        // Disabling retry stops a second click or Enter (the AcceptButton) from starting a
        // validation that overlaps this one.
        _retry.Enabled = false;
        _status.Text = "Lisans doğrulanıyor...";
        WorkPermitEvaluation eval;
        try
        {
            // Resuming on the UI thread lets the code below touch labels and close the form.
            eval = await WorkPermitService.ValidateOnlineAsync(_settings).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            eval = new WorkPermitEvaluation { Kind = WorkPermitKind.Locked, Reason = WorkPermitFailureReason.ApiUnreachable, Message = ex.Message };
        }

        // The form may have been closed and disposed during the await, and touching its controls
        // then would throw.
        if (IsDisposed) return;
        if (eval != null && eval.Kind == WorkPermitKind.Ok)
        {
            DialogResult = DialogResult.OK;
            Close();
            return;
        }

        ShowEvaluation(eval ?? new WorkPermitEvaluation { Kind = WorkPermitKind.Locked, Reason = WorkPermitFailureReason.Unknown });
        _status.Text = "Lisans doğrulanamadı.";
        _retry.Enabled = true;
    }

    private async void Renew()
    {
        // A paid renewal still has to pass the online validation before the lock opens.
        if (PayTrPaymentForm.ShowRenewalModal(this, _settings, WorkPermitLockPresenter.ExpiredBody) == DialogResult.OK)
            await RetryAsync();
    }
}
