using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraLayout;
using BrilaTro.Services;
using BrilaTro.Services.Pavo;

namespace BrilaTro.Forms;

public partial class FrmYazarkasaAyarlari : XtraForm
{
    private void SetPavoButtonsEnabled(bool enabled)
    {
        if (_btnPavoTest != null)
        {
            _btnPavoTest.Enabled = enabled;
        }

        if (_btnPavoPair != null)
        {
            _btnPavoPair.Enabled = enabled;
        }
    }

    /// <summary>
    /// Writes the fiscal-online flag and then repaints any open main window's header. When going
    /// online, PAVO is first saved as the active, enabled brand. Both out results of that save are
    /// discarded, so a failed save does not stop the flag from being written. Going offline leaves
    /// the active brand as it was.
    /// </summary>
    private static void PublishPavoFiscalOnline(bool online)
    {
        if (online)
        {
            YazarkasaIniStore.TrySaveActiveBrand("PAVO", enabled: true, out _, out _);
        }

        YazarkasaIniStore.SetFiscalOnline(online);
        RefreshOpenMainFiscalHeader();
    }

    /// <summary>
    /// Walks every open form and asks each live MainForm to redraw its fiscal header. It marshals
    /// through BeginInvoke when called from a thread other than that form's UI thread, so the
    /// static callers may run from worker threads. Any exception during the walk is swallowed, so a
    /// header refresh never fails the caller.
    /// </summary>
    private static void RefreshOpenMainFiscalHeader()
    {
        try
        {
            foreach (Form form in Application.OpenForms)
            {
                if (form is MainForm main && !main.IsDisposed)
                {
                    if (main.InvokeRequired)
                    {
                        main.BeginInvoke(new Action(main.RefreshFiscalOnlineHeader));
                    }
                    else
                    {
                        main.RefreshFiscalOnlineHeader();
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The manual-test hold file sits in the PAVO data directory, which is created first so that
    /// later writes or clears of the hold have a folder. ShowPavoManualResult clears it on SUCCESS,
    /// CANCELLED, FAILED and LOCAL, and leaves it for every other status.
    /// </summary>
    private static string PavoManualHoldPath()
    {
        PavoDataPaths.EnsureDataDirectory();
        return Path.Combine(PavoDataPaths.DataDirectory, "pavo-manual-test.hold");
    }

    /// <summary>
    /// Hands the six configured tax-group names, in the order 0, 1, 8, 10, 18, 20, to
    /// KnownTaxGroups. A null config passes six empty strings instead, so the result then depends
    /// only on how KnownTaxGroups treats blanks.
    /// </summary>
    private static System.Collections.Generic.List<string> PavoTaxGroups(PavoRestIniSettings cfg)
    {
        if (cfg == null)
        {
            return PavoManualTestPlan.KnownTaxGroups("", "", "", "", "", "");
        }

        return PavoManualTestPlan.KnownTaxGroups(
            cfg.TaxGroup0,
            cfg.TaxGroup1,
            cfg.TaxGroup8,
            cfg.TaxGroup10,
            cfg.TaxGroup18,
            cfg.TaxGroup20);
    }

    /// <summary>
    /// The cash test button stands as the marker that the manual-test panel was built. While a run
    /// is in progress, the buttons stay disabled.
    /// </summary>
    private void RefreshPavoManualTestButtons()
    {
        if (_btnPavoTestNakit == null)
        {
            return;
        }

        SetPavoManualButtons(!_pavoManualBusy);
    }

    /// <summary>
    /// Switches every manual-test control as one group, including the invoice checkbox. While a
    /// worker thread runs, the user can therefore neither start a second operation nor change
    /// invoice mode.
    /// </summary>
    private void SetPavoManualButtons(bool enabled)
    {
        if (_btnPavoTestNakit != null)
        {
            _btnPavoTestNakit.Enabled = enabled;
        }

        if (_btnPavoTestKart != null)
        {
            _btnPavoTestKart.Enabled = enabled;
        }

        if (_btnPavoTestYemek != null)
        {
            _btnPavoTestYemek.Enabled = enabled;
        }

        if (_btnPavoTestParcali != null)
        {
            _btnPavoTestParcali.Enabled = enabled;
        }

        if (_btnPavoTestIptal != null)
        {
            _btnPavoTestIptal.Enabled = enabled;
        }

        if (_btnPavoTestSorgula != null)
        {
            _btnPavoTestSorgula.Enabled = enabled;
        }

        if (_btnPavoCloudSuccess != null)
        {
            _btnPavoCloudSuccess.Enabled = enabled;
        }

        if (_btnPavoCloudFail != null)
        {
            _btnPavoCloudFail.Enabled = enabled;
        }

        if (_chkPavoInvoice != null)
        {
            _chkPavoInvoice.Enabled = enabled;
        }
    }

    /// <summary>
    /// Opens the sale-history dialog with two callbacks: one loads the sale list and one cancels a
    /// sale by invoice number. Both fetch the engine at call time, not when the dialog is built.
    /// The dialog is modal and does not use the busy flag. After it closes, the device summary is
    /// redrawn from a freshly loaded ini.
    /// </summary>
    private void RunPavoSaleQuery()
    {
        if (_pavoManualBusy)
        {
            return;
        }

        if (!EnsurePavoActionAllowed("Satış Sorgulama"))
        {
            return;
        }

        // Settings are saved before any engine use. Every manual action in this class follows this
        // same order after its guards.
        SavePavoSettingsToCommConfig();
        using (var form = new PavoSaleHistoryForm(
                   delegate
                   {
                       return PavoSaleQuery.Load(EnsurePavoManualEngine());
                   },
                   delegate(string invoiceNo)
                   {
                       return EnsurePavoManualEngine().CancelCompletedSaleByInvoiceNo(invoiceNo);
                   }))
        {
            form.ShowDialog(this);
        }

        var cfg = PavoRestIniSettings.Load();
        // The pairing state is derived from IsPaired alone: true maps to Paired and anything else
        // to NotPaired.
        RefreshPavoDeviceSummary(cfg, cfg.IsPaired, cfg.IsPaired ? PavoPairingState.Paired : PavoPairingState.NotPaired, isLiveUpdate: true);
    }

    /// <summary>
    /// The busy flag is set and the buttons are disabled only after a non-blank invoice number is
    /// given, so cancelling the prompt leaves the UI untouched. The cancel runs on a pool thread,
    /// and its result comes back through FinishPavoManualOnUi, where ShowPavoManualResult clears
    /// the busy flag.
    /// </summary>
    private void RunPavoManualCancel()
    {
        if (_pavoManualBusy)
        {
            return;
        }

        if (!EnsurePavoActionAllowed("Fiş İptal"))
        {
            return;
        }

        SavePavoSettingsToCommConfig();
        string invoiceNo;
        if (!TryAskPavoInvoiceNo(out invoiceNo))
        {
            return;
        }

        _pavoManualBusy = true;
        SetPavoManualButtons(enabled: false);
        ThreadPool.QueueUserWorkItem(delegate
        {
            FinishPavoManualOnUi(SendPavoManualInvoiceCancel(invoiceNo));
        });
    }

    /// <summary>
    /// Builds a small modal prompt in code. It returns true with the trimmed text, for example "
    /// A123 " becomes "A123". Cancel, Escape or closing the window returns false with invoiceNo
    /// left null.
    /// </summary>
    private bool TryAskPavoInvoiceNo(out string invoiceNo)
    {
        invoiceNo = null;
        using (var form = new Form())
        {
            form.Text = "Tamamlanmış Satış İptali";
            form.StartPosition = FormStartPosition.CenterParent;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.ShowInTaskbar = false;
            form.ClientSize = new Size(420, 150);

            var label = new Label
            {
                Text = "Fatura Numarası (InvoiceNo)",
                Left = 16,
                Top = 16,
                Width = 380,
                AutoSize = false
            };
            var box = new TextBox { Left = 16, Top = 42, Width = 386 };
            var ok = new Button { Text = "İptal Et", Left = 212, Top = 96, Width = 90 };
            var cancel = new Button { Text = "Vazgeç", Left = 312, Top = 96, Width = 90, DialogResult = DialogResult.Cancel };
            // The OK button has no DialogResult of its own, so a blank entry shows the warning and
            // returns with the dialog still open. Only valid input sets OK and closes it.
            ok.Click += delegate
            {
                if (string.IsNullOrWhiteSpace(box.Text))
                {
                    XtraMessageBox.Show(form, "Fatura Numarası (InvoiceNo) giriniz.", "Tamamlanmış Satış İptali", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                form.DialogResult = DialogResult.OK;
                form.Close();
            };
            form.Controls.Add(label);
            form.Controls.Add(box);
            form.Controls.Add(ok);
            form.Controls.Add(cancel);
            form.AcceptButton = ok;
            form.CancelButton = cancel;

            if (form.ShowDialog(this) != DialogResult.OK)
            {
                return false;
            }

            invoiceNo = box.Text.Trim();
            return invoiceNo.Length > 0;
        }
    }

    /// <summary>
    /// Runs on the worker thread and never throws. The result is CANCELLED only when the engine
    /// reports Success with no HasError. A null op, any other op, or an exception gives FAILED.
    /// Every message ends with the invoice number.
    /// </summary>
    private PavoManualUiResult SendPavoManualInvoiceCancel(string invoiceNo)
    {
        var result = new PavoManualUiResult();
        try
        {
            var op = EnsurePavoManualEngine().CancelCompletedSaleByInvoiceNo(invoiceNo);
            if (op != null && op.Success && !op.HasError)
            {
                result.Status = "CANCELLED";
                var msg = op.Message;
                result.Message = string.IsNullOrWhiteSpace(msg)
                    ? "Tamamlanmış satış iptal edildi. InvoiceNo: " + invoiceNo
                    : msg + Environment.NewLine + "InvoiceNo: " + invoiceNo;
            }
            else
            {
                result.Status = "FAILED";
                var msg = op == null || string.IsNullOrWhiteSpace(op.Message)
                    ? "PAVO satışı iptal edilemedi."
                    : op.Message;
                if (op != null && op.ErrorCode.HasValue)
                {
                    // The error code is appended with invariant-culture formatting on its own
                    // line, before the invoice line.
                    msg += Environment.NewLine + "ErrorCode: " + op.ErrorCode.Value.ToString(CultureInfo.InvariantCulture);
                }
                msg += Environment.NewLine + "InvoiceNo: " + invoiceNo;
                result.Message = msg;
            }
        }
        catch (Exception ex)
        {
            result.Status = "FAILED";
            result.Message = "PAVO satışı iptal edilemedi. " + ex.Message + Environment.NewLine + "InvoiceNo: " + invoiceNo;
        }

        return result;
    }

    /// <summary>
    /// Checks the last stored transaction against the device, testing the outcome the user claims.
    /// With wantSuccess, the result is SUCCESS only when the device confirms a completed sale.
    /// Without it, a confirmed completed sale is reported as FAILED, so a successful receipt is
    /// never shown as a failure. A definitive non-success becomes CANCELLED.
    /// </summary>
    private void RunPavoManualResultCheck(bool wantSuccess)
    {
        if (_pavoManualBusy)
        {
            return;
        }

        if (!EnsurePavoActionAllowed(wantSuccess ? "Başarılı Sonuç" : "Başarısız Sonuç"))
        {
            return;
        }

        SavePavoSettingsToCommConfig();
        var txn = PavoRestTransactionStore.Load();
        // Sale number and order number are trimmed, with null treated as blank. If both are blank,
        // FiscalRequestId is used as the order number. For example, SaleNumber null, OrderNo " "
        // and FiscalRequestId "X1" query with orderNo "X1".
        var saleNumber = txn == null ? "" : (txn.SaleNumber ?? "").Trim();
        var orderNo = txn == null ? "" : (txn.OrderNo ?? "").Trim();
        if (saleNumber.Length == 0 && orderNo.Length == 0 && txn != null)
        {
            orderNo = (txn.FiscalRequestId ?? "").Trim();
        }

        // When no identifier is left, a warning is shown and the method returns before the busy
        // flag is set.
        if (saleNumber.Length == 0 && orderNo.Length == 0)
        {
            XtraMessageBox.Show(this, "Sorgulanacak son PAVO işlemi bulunamadı. Önce bir test fişi gönderin.", "PAVO Mali Test", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _pavoManualBusy = true;
        SetPavoManualButtons(enabled: false);
        ThreadPool.QueueUserWorkItem(delegate
        {
            var result = new PavoManualUiResult();
            try
            {
                // This lambda runs on a pool thread and uses the saleNumber and orderNo captured
                // above.
                var query = EnsurePavoManualEngine().RefreshKnownSale(saleNumber, orderNo);
                // "Completed" is decided by IsCompletedSale from the query's error flag, suspended
                // flag, remaining amount, sale number and receipt number. A null query never
                // counts as completed.
                var definitiveCompleted = query != null && PavoManualTestPlan.IsCompletedSale(
                    query.HasError,
                    query.IsSuspendedSale,
                    query.RemainingAmount,
                    query.SaleNumber,
                    query.ReceiptNo);
                // The number shown prefers ReceiptNo, then SaleNumber, then the stored sale
                // number. For example, a blank ReceiptNo with SaleNumber " 42 " gives "42".
                var finalNo = query == null
                    ? saleNumber
                    : !string.IsNullOrWhiteSpace(query.ReceiptNo)
                        ? query.ReceiptNo.Trim()
                        : !string.IsNullOrWhiteSpace(query.SaleNumber)
                            ? query.SaleNumber.Trim()
                            : saleNumber;
                if (wantSuccess)
                {
                    // A confirmed completed sale gives SUCCESS. A definitive answer that is not a
                    // success gives FAILED. Anything else, including a null query, gives UNKNOWN.
                    result.Status = definitiveCompleted ? "SUCCESS" : (query != null && query.Definitive && !query.Success ? "FAILED" : "UNKNOWN");
                    result.SaleNumber = finalNo;
                    result.Message = definitiveCompleted
                        ? "Cihaz doğruladı: işlem başarılı tamamlanmış. Fiş/Satış no: " + finalNo
                        : "Cihaz başarıyı doğrulamadı. " + (query == null || string.IsNullOrWhiteSpace(query.Message) ? "Yanıt alınamadı." : query.Message);
                }
                else if (definitiveCompleted)
                {
                    result.Status = "FAILED";
                    result.Message = "Cihaz bu işlemi başarılı tamamlanmış olarak doğruluyor; başarısız sonuç gösterilmedi. Fiş/Satış no: " + finalNo;
                }
                else if (query != null && query.Definitive && !query.Success)
                {
                    result.Status = "CANCELLED";
                    result.Message = "Cihaz doğruladı: işlem başarısız/iptal durumunda. " + (string.IsNullOrWhiteSpace(query.Message) ? "" : query.Message);
                }
                else
                {
                    result.Status = "UNKNOWN";
                    result.Message = "Cihaz sonucu kesin doğrulayamadı (UNKNOWN). " + (query == null || string.IsNullOrWhiteSpace(query.Message) ? "" : query.Message);
                }
            }
            catch (Exception ex)
            {
                // A query exception becomes UNKNOWN rather than FAILED, so ShowPavoManualResult
                // leaves the hold file in place.
                result.Status = "UNKNOWN";
                result.Message = "Sonuç sorgulanamadı. " + ex.Message;
            }

            FinishPavoManualOnUi(result);
        });
    }

    /// <summary>
    /// Sends one test receipt of the given kind. The flag `release` records whether a pool thread
    /// has taken over the busy state. If the method leaves early, before any work is queued, the
    /// finally block clears busy and sale-open and re-enables the buttons.
    /// </summary>
    private void RunPavoManualTest(string kind)
    {
        if (_pavoManualBusy)
        {
            return;
        }

        if (!EnsurePavoActionAllowed("PAVO Test Fişi"))
        {
            return;
        }

        SavePavoSettingsToCommConfig();
        _pavoManualBusy = true;
        SetPavoManualButtons(enabled: false);
        var release = false;
        PavoCustomerParty customerParty = null;
        try
        {
            // A customer party is asked for only for cash, card and split kinds, and only when the
            // invoice box is ticked. Cancelling that dialog logs the event and returns without
            // sending anything.
            if (IsPavoInvoiceSaleKind(kind)
                && _chkPavoInvoice != null
                && _chkPavoInvoice.Checked
                && !TryAskPavoCustomerParty(out customerParty))
            {
                PavoRestLogger.Write("manual sale invoiced cancelled kind=" + kind);
                return;
            }

            var holdPath = PavoManualHoldPath();
            var cfg = PavoRestIniSettings.Load();
            var tgs = PavoTaxGroups(cfg);
            var cash = PavoRestSaleMapper.ResolveMediator("NAKIT", cfg, null);
            var card = PavoRestSaleMapper.ResolveMediator("KREDI_KARTI", cfg, null);
            var meal = PavoRestSaleMapper.ResolveMediator("YEMEK_KARTI", cfg, null);
            // A meal test with no configured meal mediator does not fail here. The worker first
            // reads the device's payment mediators, may ask the user to pick one, saves the choice
            // and then sells.
            if (kind == "YEMEK_KARTI" && string.IsNullOrWhiteSpace(meal))
            {
                _pavoManualSaleOpen = true;
                release = true;
                ThreadPool.QueueUserWorkItem(delegate { FinishPavoManualOnUi(LookupMealThenSell(holdPath)); });
                return;
            }

            string taxGroupA, taxGroupB, taxGroupC;
            // With no known tax groups, TaxGroup10 is used, or the literal "KDV10" when it is
            // blank. That one name fills the list and all three slots. Otherwise AssignTaxGroups
            // spreads the known groups over the three slots.
            if (tgs == null || tgs.Count == 0)
            {
                var tg0 = string.IsNullOrWhiteSpace(cfg.TaxGroup10) ? "KDV10" : cfg.TaxGroup10.Trim();
                tgs = new System.Collections.Generic.List<string> { tg0 };
                taxGroupA = tg0;
                taxGroupB = tg0;
                taxGroupC = tg0;
            }
            else
            {
                PavoManualTestPlan.AssignTaxGroups(tgs, out taxGroupA, out taxGroupB, out taxGroupC);
            }

            var draft = PavoManualTestPlan.Build(kind, taxGroupA, taxGroupB, taxGroupC, tgs, cash, card, meal);
            // A draft that will not be sent shows its Error, or a generic text when it is null.
            // The finally block then releases the busy state.
            if (draft == null || !draft.WillSend)
            {
                XtraMessageBox.Show(this, draft == null ? "Test fişi hazırlanamadı." : draft.Error, "PAVO Mali Test",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Each attempt gets a fresh fiscal id: "PAVOTEST" followed by the GUID's 32 hex digits
            // without hyphens ("N" format).
            var fiscal = "PAVOTEST" + Guid.NewGuid().ToString("N");
            var receipt = BuildPavoManualReceipt(draft, fiscal);
            // Both flags are set before queuing, so the finally block leaves them for
            // ShowPavoManualResult to clear once the worker's result arrives.
            _pavoManualSaleOpen = true;
            release = true;
            ThreadPool.QueueUserWorkItem(delegate { FinishPavoManualOnUi(ExecutePavoManualSale(holdPath, fiscal, receipt, customerParty)); });
        }
        finally
        {
            if (!release)
            {
                _pavoManualBusy = false;
                _pavoManualSaleOpen = false;
                RefreshPavoManualTestButtons();
            }
        }
    }

    /// <summary>
    /// Runs on the worker thread. It records a description line for each mediator that has an Id,
    /// and keeps those whose name IsMealMediatorName accepts. One match is used directly. Several
    /// matches open a picker on the UI thread. With none, the message lists what the device
    /// reported. The chosen Id is saved to the ini as MediatorYemekKarti before selling, so later
    /// meal tests skip this lookup.
    /// </summary>
    private PavoManualUiResult LookupMealThenSell(string holdPath)
    {
        var result = new PavoManualUiResult();
        try
        {
            var op = EnsurePavoManualEngine().GetPaymentMediators();
            if (op == null || !op.Success)
            {
                result.Status = "FAILED";
                result.Message = "Cihazdan ödeme araçları alınamadı. MEDIATOR_YEMEK_KARTI yazılmadı. Satış gönderilmedi. "
                                 + (op == null || string.IsNullOrWhiteSpace(op.Message) ? "" : op.Message);
                return result;
            }

            var meals = new System.Collections.Generic.List<PavoMediatorItem>();
            var seen = new System.Collections.Generic.List<string>();
            if (op.Mediators != null)
            {
                for (var i = 0; i < op.Mediators.Count; i++)
                {
                    var m = op.Mediators[i];
                    if (m == null || string.IsNullOrWhiteSpace(m.Id))
                    {
                        continue;
                    }

                    seen.Add(PavoManualTestPlan.MealListLine(m.Id, m.Name, m.PaymentTypeId));
                    if (PavoManualTestPlan.IsMealMediatorName(m.Name))
                    {
                        meals.Add(m);
                    }
                }
            }

            string chosen = null;
            if (meals.Count == 1)
            {
                chosen = meals[0].Id.Trim();
            }
            else if (meals.Count > 1)
            {
                // Invoke rather than BeginInvoke, because the worker needs the picked Id. The
                // worker blocks until the UI-thread dialog closes.
                chosen = (string)Invoke(new Func<string>(() => AskMealMediator(meals)));
            }

            if (string.IsNullOrWhiteSpace(chosen))
            {
                result.Status = "FAILED";
                // Several matches with no choice means the user cancelled the picker. Zero matches
                // gives the message built from the listed mediators.
                result.Message = meals.Count > 1
                    ? "Yemek kartı seçilmedi. Satış gönderilmedi."
                    : PavoManualTestPlan.MealMissingMessage(seen);
                return result;
            }

            var cfg = PavoRestIniSettings.Load();
            cfg.MediatorYemekKarti = chosen;
            PavoRestIniSettings.Save(cfg);
            return ExecutePreparedManualSale(holdPath, "YEMEK_KARTI", chosen);
        }
        catch (Exception ex)
        {
            result.Status = "FAILED";
            result.Message = "Yemek kartı ödeme aracı okunamadı. Satış gönderilmedi. " + ex.Message;
            return result;
        }
    }

    /// <summary>
    /// Items are added in the same order as `meals`, so the selected list index maps straight to
    /// the mediator. The first item is preselected, so pressing Enter picks it. Cancel returns
    /// null.
    /// </summary>
    private string AskMealMediator(System.Collections.Generic.List<PavoMediatorItem> meals)
    {
        using (var form = new Form())
        {
            form.Text = "Yemek Kartı";
            form.StartPosition = FormStartPosition.CenterParent;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.ClientSize = new Size(440, 230);
            var label = new Label { Text = "Cihazda birden fazla yemek kartı var. Kullanılacak aracı seçin.", Left = 12, Top = 12, Width = 410 };
            var box = new ListBox { Left = 12, Top = 40, Width = 416, Height = 130 };
            for (var i = 0; i < meals.Count; i++)
            {
                box.Items.Add(meals[i].Id + "  " + meals[i].Name);
            }

            if (box.Items.Count > 0)
            {
                box.SelectedIndex = 0;
            }

            var ok = new Button { Text = "Seç", DialogResult = DialogResult.OK, Left = 248, Top = 184, Width = 80 };
            var cancel = new Button { Text = "Vazgeç", DialogResult = DialogResult.Cancel, Left = 336, Top = 184, Width = 90 };
            form.Controls.Add(label);
            form.Controls.Add(box);
            form.Controls.Add(ok);
            form.Controls.Add(cancel);
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            if (form.ShowDialog(this) != DialogResult.OK || box.SelectedIndex < 0)
            {
                return null;
            }

            return meals[box.SelectedIndex].Id;
        }
    }

    /// <summary>
    /// Repeats the draft-building steps of RunPavoManualTest on the worker thread, reloading the
    /// ini so it sees the saved meal id. A blank mealId falls back to the configured meal mediator.
    /// Problems come back as a FAILED result instead of a message box, because this code runs off
    /// the UI thread.
    /// </summary>
    private PavoManualUiResult ExecutePreparedManualSale(string holdPath, string kind, string mealId)
    {
        var cfg = PavoRestIniSettings.Load();
        var tgs = PavoTaxGroups(cfg);
        var cash = PavoRestSaleMapper.ResolveMediator("NAKIT", cfg, null);
        var card = PavoRestSaleMapper.ResolveMediator("KREDI_KARTI", cfg, null);
        if (string.IsNullOrWhiteSpace(mealId))
        {
            mealId = PavoRestSaleMapper.ResolveMediator("YEMEK_KARTI", cfg, null);
        }

        string taxGroupA, taxGroupB, taxGroupC;
        if (tgs == null || tgs.Count == 0)
        {
            var tg0 = string.IsNullOrWhiteSpace(cfg.TaxGroup10) ? "KDV10" : cfg.TaxGroup10.Trim();
            tgs = new System.Collections.Generic.List<string> { tg0 };
            taxGroupA = tg0;
            taxGroupB = tg0;
            taxGroupC = tg0;
        }
        else
        {
            PavoManualTestPlan.AssignTaxGroups(tgs, out taxGroupA, out taxGroupB, out taxGroupC);
        }

        var draft = PavoManualTestPlan.Build(kind, taxGroupA, taxGroupB, taxGroupC, tgs, cash, card, mealId);
        if (draft == null || !draft.WillSend)
        {
            return new PavoManualUiResult { Status = "FAILED", Message = draft == null ? "Test fişi hazırlanamadı." : draft.Error };
        }

        var fiscal = "PAVOTEST" + Guid.NewGuid().ToString("N");
        var receipt = BuildPavoManualReceipt(draft, fiscal);
        return ExecutePavoManualSale(holdPath, fiscal, receipt);
    }

    /// <summary>
    /// Posts the result to the UI thread with BeginInvoke and returns at once. It does nothing once
    /// the form is disposed, and any exception from the post is swallowed.
    /// </summary>
    private void FinishPavoManualOnUi(PavoManualUiResult result)
    {
        try
        {
            if (IsDisposed)
            {
                return;
            }

            BeginInvoke(new Action(delegate { ShowPavoManualResult(result); }));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clears busy and sale-open first, then picks the message and the hold handling by status. The
    /// hold is cleared for SUCCESS, CANCELLED, FAILED and LOCAL, and kept for UNKNOWN, OPEN and any
    /// other status. Blank messages get defaults. A null result counts as UNKNOWN with its own
    /// text.
    /// </summary>
    private void ShowPavoManualResult(PavoManualUiResult result)
    {
        _pavoManualBusy = false;
        _pavoManualSaleOpen = false;
        var status = result == null ? "UNKNOWN" : (result.Status ?? "");
        var msg = result == null ? "Sonuç UNKNOWN. Aynı işlemle ikinci fiş gönderilmedi." : (result.Message ?? "");
        if (status == "OPEN" && string.IsNullOrWhiteSpace(msg))
        {
            msg = "Askıda satış bulundu. Yeni fiş gönderilmedi.";
        }

        if (status == "CANCELLED")
        {
            PavoManualTestPlan.ClearHold(PavoManualHoldPath());
            if (string.IsNullOrWhiteSpace(msg))
            {
                msg = "Satış iptal edildi.";
            }
        }

        if (status == "SUCCESS")
        {
            PavoManualTestPlan.ClearHold(PavoManualHoldPath());
            // A test receipt has no local sale to save; its success is consumed here, so the next
            // test with the same lines is a new receipt rather than a replay of this one.
            PavoSaleGuard.MarkLocalSaveConsumed();
            var finalNo = result == null ? "" : (result.SaleNumber ?? "").Trim();
            if (string.IsNullOrWhiteSpace(msg))
            {
                msg = finalNo.Length == 0 ? "Satış başarılı." : "Satış başarılı. Fiş no: " + finalNo;
            }
        }

        if (status == "FAILED" || status == "LOCAL")
        {
            PavoManualTestPlan.ClearHold(PavoManualHoldPath());
        }

        // The UNKNOWN default applies only when the worker reports that it wrote the hold.
        // Otherwise a blank message stays blank.
        if (status == "UNKNOWN" && result != null && result.HoldWritten && string.IsNullOrWhiteSpace(msg))
        {
            msg = "Sonuç UNKNOWN. Aynı işlemle ikinci fiş gönderilmedi. Yeni mali test, cihaz sonucu doğrulanmadan başlamaz.";
        }

        RefreshPavoManualTestButtons();
        var cfg = PavoRestIniSettings.Load();
        RefreshPavoDeviceSummary(cfg, cfg.IsPaired, cfg.IsPaired ? PavoPairingState.Paired : PavoPairingState.NotPaired, isLiveUpdate: true);
        // The information icon is used for SUCCESS and CANCELLED only. Every other status shows a
        // warning.
        XtraMessageBox.Show(this, msg, "PAVO Mali Test", MessageBoxButtons.OK, status == "SUCCESS" || status == "CANCELLED" ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// These are the only sale kinds that may prompt for an invoice customer. Meal and other kinds
    /// never do.
    /// </summary>
    private static bool IsPavoInvoiceSaleKind(string kind)
    {
        return kind == "NAKIT" || kind == "KREDI_KARTI" || kind == "PARCALI";
    }

    /// <summary>
    /// Returns a party only when the dialog ends with OK and its Party is non-null. Otherwise party
    /// stays null.
    /// </summary>
    private bool TryAskPavoCustomerParty(out PavoCustomerParty party)
    {
        party = null;
        using (var form = new PavoCustomerPartyForm())
        {
            if (form.ShowDialog(this) != DialogResult.OK || form.Party == null)
            {
                return false;
            }

            party = form.Party;
            return true;
        }
    }

    /// <summary>
    /// Overload with no customer party, used by the meal lookup path. It forwards null as the
    /// party.
    /// </summary>
    private PavoManualUiResult ExecutePavoManualSale(string holdPath, string fiscalId, PavoReceiptJson receipt)
    {
        return ExecutePavoManualSale(holdPath, fiscalId, receipt, null);
    }
}
