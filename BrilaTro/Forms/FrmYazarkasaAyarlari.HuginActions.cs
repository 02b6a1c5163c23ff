/*
 * Runs the Hugin fiscal device actions from the cash register settings form: cancelling the open
 * document, printing the charge account and free-text info slips, previewing a shopping info slip,
 * and publishing the online state. Each device action has an Interlocked busy flag that blocks
 * re-entry. The device call runs on a thread-pool task. The outcome is posted back to the UI
 * thread with BeginInvoke, which re-enables the Hugin buttons, clears the flag and shows the
 * result. Cancelling has two phases: a probe, checks and user confirmation first, then a second
 * task that sends the cancel.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using BrilaTro.Services;

namespace BrilaTro.Forms;

public partial class FrmYazarkasaAyarlari : XtraForm
{
    /// <summary>
    /// The busy flag is taken here and stays set through the probe, the confirmation and
    /// CompleteHuginCancelOpenDocument. Every exit after taking it sets it back to 0, except the
    /// first return, which belongs to a run already in progress.
    /// </summary>
    private void RunHuginCancelOpenDocument()
    {
        // Exchange returns the previous value. A 1 means a cancel is already running, so this
        // click returns without touching the flag.
        if (Interlocked.Exchange(ref _huginCancelBusy, 1) == 1)
        {
            return;
        }

        if (!EnsureHuginActionAllowed("Aktif Fiş İptal"))
        {
            Interlocked.Exchange(ref _huginCancelBusy, 0);
            return;
        }

        // These steps run on the UI thread before the task is queued, so they always come before
        // the probe.
        SaveHuginSettingsFromUi();
        SetHuginButtonsEnabled(false);

        System.Threading.Tasks.Task.Run(() =>
        {
            // The closure posted to the UI thread captures the probe result and the error text. An
            // exception becomes a message instead of escaping the task.
            HuginPcLinkOpenDocument.ProbeResult? probe = null;
            string? probeError = null;
            try
            {
                probe = HuginPcLinkOpenDocument.Probe();
            }
            catch (Exception ex)
            {
                probeError = ex.Message;
            }

            try
            {
                // The form may have closed while the probe ran, so the callback checks IsDisposed
                // before using any control.
                BeginInvoke((Action)(() =>
                {
                    if (IsDisposed)
                    {
                        Interlocked.Exchange(ref _huginCancelBusy, 0);
                        return;
                    }

                    SetHuginButtonsEnabled(true);
                    // The checks run in this order: transport failure, no open document, unusable
                    // id, captured card payment, uncertain payment, then user confirmation. Only a
                    // probe that passes all of them reaches the cancel call.
                    if (!string.IsNullOrWhiteSpace(probeError) || probe == null || !probe.TransportOk)
                    {
                        Interlocked.Exchange(ref _huginCancelBusy, 0);
                        // The text is chosen as follows. If there was an exception, the generic
                        // text is shown with the exception message on a new line. Otherwise the
                        // probe's own ErrorMessage is shown when it is not blank. If neither
                        // applies, only the generic text is shown.
                        XtraMessageBox.Show(this,
                            string.IsNullOrWhiteSpace(probeError)
                                ? probe != null && !string.IsNullOrWhiteSpace(probe.ErrorMessage)
                                    ? probe.ErrorMessage
                                    : "Hugin durum sorgusu başarısız. Cihaz bağlantısını kontrol edin."
                                : "Hugin durum sorgusu başarısız. Cihaz bağlantısını kontrol edin." + Environment.NewLine + probeError,
                            "Aktif Fiş İptal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    if (!probe.HasOpenDocument)
                    {
                        Interlocked.Exchange(ref _huginCancelBusy, 0);
                        XtraMessageBox.Show(this, "Hugin cihazında iptal edilecek aktif fiş bulunamadı.",
                            "Aktif Fiş İptal", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // A null id becomes empty. An id that is empty or contains a slash or
                    // backslash after trimming is refused. For example, " 12/3 " trims to "12/3",
                    // which contains '/', so no cancel is sent.
                    var documentId = (probe.DocumentId ?? "").Trim();
                    if (documentId.Length == 0 || documentId.IndexOf('/') >= 0 || documentId.IndexOf('\\') >= 0)
                    {
                        Interlocked.Exchange(ref _huginCancelBusy, 0);
                        XtraMessageBox.Show(this,
                            "Aktif fiş kimliği okunamadı. İptal gönderilmedi.",
                            "Aktif Fiş İptal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // A document with a successful card capture is never cancelled here. The
                    // message asks for a separate card cancellation and shows the document id.
                    if (probe.HasCapturedCard)
                    {
                        Interlocked.Exchange(ref _huginCancelBusy, 0);
                        XtraMessageBox.Show(this,
                            "Bu fişte başarılı kart tahsilatı var. Yalnızca belge iptali yeterli değildir." + Environment.NewLine +
                            "Hugin kart ödeme iptal kurallarına göre ayrı işlem gerekir. Belge iptal edilmedi." + Environment.NewLine +
                            "documentId: " + documentId,
                            "Aktif Fiş İptal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    if (probe.PaymentUncertain)
                    {
                        Interlocked.Exchange(ref _huginCancelBusy, 0);
                        XtraMessageBox.Show(this,
                            "Ödeme sonucu belirsiz. Aktif fiş tahsilatsız kabul edilmedi ve iptal gönderilmedi." + Environment.NewLine +
                            "documentId: " + documentId,
                            "Aktif Fiş İptal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // Button2 (No) is the default button, so pressing Enter does not confirm the
                    // cancel.
                    var confirm = XtraMessageBox.Show(this,
                        "Hugin cihazında açık bulunan mali fiş iptal edilecek. Devam etmek istiyor musunuz?",
                        "Aktif Fiş İptal", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                    if (confirm != DialogResult.Yes)
                    {
                        Interlocked.Exchange(ref _huginCancelBusy, 0);
                        return;
                    }

                    // The flag is still 1 at this point. Responsibility for releasing it passes to
                    // the second phase, and the buttons stay disabled until that phase reports
                    // back.
                    SetHuginButtonsEnabled(false);
                    CompleteHuginCancelOpenDocument(documentId);
                }));
            }
            catch
            {
                // If BeginInvoke throws, the callback never runs, so the flag is released here
                // instead.
                Interlocked.Exchange(ref _huginCancelBusy, 0);
            }
        });
    }

    /// <summary>
    /// Second phase of the cancel. The caller must already hold _huginCancelBusy. This method
    /// releases it once the outcome has been reported or the post has failed.
    /// </summary>
    private void CompleteHuginCancelOpenDocument(string documentId)
    {
        System.Threading.Tasks.Task.Run(() =>
        {
            HuginPcLinkOpenDocument.CloseResult? close = null;
            string? closeError = null;
            try
            {
                close = HuginPcLinkOpenDocument.CancelUnpaidOpenDocument(documentId);
            }
            catch (Exception ex)
            {
                closeError = ex.Message;
            }

            try
            {
                BeginInvoke((Action)(() =>
                {
                    if (IsDisposed)
                    {
                        Interlocked.Exchange(ref _huginCancelBusy, 0);
                        return;
                    }

                    SetHuginButtonsEnabled(true);
                    // The flag is cleared before any result box is shown.
                    Interlocked.Exchange(ref _huginCancelBusy, 0);
                    // An exception means the device state is unknown, so it is reported as an
                    // uncertain cancel rather than a plain failure.
                    if (!string.IsNullOrWhiteSpace(closeError))
                    {
                        XtraMessageBox.Show(this,
                            "Hugin cihazındaki aktif fiş iptal edilemedi." + Environment.NewLine +
                            "İptal sonucu belirsiz." + Environment.NewLine + closeError,
                            "Aktif Fiş İptal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // NoOpenDocument is checked before plain Success because both cases report
                    // Success. Without this order, "nothing to cancel" would be shown as a
                    // successful cancel.
                    if (close != null && close.Success && close.NoOpenDocument)
                    {
                        XtraMessageBox.Show(this, "Hugin cihazında iptal edilecek aktif fiş bulunamadı.",
                            "Aktif Fiş İptal", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    if (close != null && close.Success)
                    {
                        XtraMessageBox.Show(this, "Hugin cihazındaki aktif fiş başarıyla iptal edildi.",
                            "Aktif Fiş İptal", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // Fallback case: close is null or Success is false. The device's ErrorMessage
                    // is shown if present, otherwise the generic failure text.
                    XtraMessageBox.Show(this,
                        close != null && !string.IsNullOrWhiteSpace(close.ErrorMessage)
                            ? close.ErrorMessage
                            : "Hugin cihazındaki aktif fiş iptal edilemedi.",
                        "Aktif Fiş İptal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }));
            }
            catch
            {
                Interlocked.Exchange(ref _huginCancelBusy, 0);
            }
        });
    }
/// <summary>
/// Same busy flag and background pattern as the cancel, but in a single phase with no probe or
/// confirmation.
/// </summary>
private void RunHuginChargeAccount()
    {
        if (Interlocked.Exchange(ref _huginChargeBusy, 1) == 1)
        {
            return;
        }

        if (!EnsureHuginActionAllowed("Cari tahsilat bilgi fişi"))
        {
            Interlocked.Exchange(ref _huginChargeBusy, 0);
            return;
        }

        SaveHuginSettingsFromUi();
        SetHuginButtonsEnabled(false);

        System.Threading.Tasks.Task.Run(() =>
        {
            HuginPcLinkChargeAccount.Result result;
            try
            {
                result = HuginPcLinkChargeAccount.Execute();
            }
            catch (Exception ex)
            {
                // An exception is wrapped into a Result with only Error set, so the result form
                // receives a Result in every case.
                result = new HuginPcLinkChargeAccount.Result { Error = ex.Message };
            }

            try
            {
                BeginInvoke((Action)(() =>
                {
                    if (IsDisposed)
                    {
                        return;
                    }

                    SetHuginButtonsEnabled(true);
                    Interlocked.Exchange(ref _huginChargeBusy, 0);
                    // The flag is cleared and the buttons re-enabled before the result form opens.
                    HuginChargeAccountResultForm.ShowResult(this, result);
                }));
            }
            catch
            {
                Interlocked.Exchange(ref _huginChargeBusy, 0);
            }
        });
    }
    /// <summary>
    /// Preview only: nothing is sent to the device, no busy flag is used, and loading runs
    /// synchronously on the UI thread.
    /// </summary>
    private void ShowHuginShoppingSlipPreview()
    {
        if (!HuginShoppingInfoSlipBuilder.TryLoadLatestMealSale(out var content, out var loadReason))
        {
            // When the loader gives a blank reason, the text for "no recorded meal voucher sale"
            // is shown instead.
            HuginShoppingInfoSlipPreviewForm.ShowMessage(this, "Hugin Bilgi Fişi Oluşturulamadı",
                string.IsNullOrWhiteSpace(loadReason) ? "Kayıtlı yemek çeki satışı yok." : loadReason);
            return;
        }

        HuginShoppingInfoSlipPreviewForm.ShowContent(this, content,
            "Hugin'e gönderilmedi. Yerel satıştan türetilen hedeftir. " +
            "Ürün satırlı CUSTOM şeması belgelenmediği için yazdırma kapalı.");
    }

    /// <summary>
    /// Same single-phase pattern as RunHuginChargeAccount, guarded by its own _huginCustomBusy
    /// flag.
    /// </summary>
    private void RunHuginCustomSlip()
    {
        if (Interlocked.Exchange(ref _huginCustomBusy, 1) == 1)
        {
            return;
        }

        if (!EnsureHuginActionAllowed("Serbest bilgi fişi"))
        {
            Interlocked.Exchange(ref _huginCustomBusy, 0);
            return;
        }

        SaveHuginSettingsFromUi();
        SetHuginButtonsEnabled(false);

        System.Threading.Tasks.Task.Run(() =>
        {
            HuginPcLinkCustomSlip.Result result;
            try
            {
                result = HuginPcLinkCustomSlip.Execute();
            }
            catch (Exception ex)
            {
                result = new HuginPcLinkCustomSlip.Result { Error = ex.Message };
            }

            try
            {
                BeginInvoke((Action)(() =>
                {
                    if (IsDisposed)
                    {
                        return;
                    }

                    SetHuginButtonsEnabled(true);
                    Interlocked.Exchange(ref _huginCustomBusy, 0);
                    HuginCustomSlipResultForm.ShowResult(this, result);
                }));
            }
            catch
            {
                Interlocked.Exchange(ref _huginCustomBusy, 0);
            }
        });
    }

    /// <summary>
    /// Stores HUGIN as the active, enabled brand and marks fiscal status online. It then asks every
    /// open MainForm to refresh its header. The two out values from the save are discarded.
    /// </summary>
    private static void PublishHuginFiscalOnline()
    {
        YazarkasaIniStore.TrySaveActiveBrand("HUGIN", enabled: true, out _, out _);
        YazarkasaIniStore.SetFiscalOnline(true);
        try
        {
            // Enumerating Application.OpenForms can throw if forms open or close during the loop.
            // Any exception here is swallowed, so the stored settings stay written even if a
            // refresh is missed.
            foreach (Form f in Application.OpenForms)
            {
                if (f is MainForm mf && !mf.IsDisposed)
                {
                    // When called from another thread, the refresh is posted to the MainForm's own
                    // thread instead of touching its controls directly.
                    if (mf.InvokeRequired)
                    {
                        mf.BeginInvoke((Action)mf.RefreshFiscalOnlineHeader);
                    }
                    else
                    {
                        mf.RefreshFiscalOnlineHeader();
                    }
                }
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// The designer components container is released before the base class disposes the form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }
}
