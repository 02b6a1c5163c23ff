/*
 * Runs the POS sale form's inline pinpad entry, the meal voucher payment, the grand total display
 * and the shared button sizing helpers. SetInputMode switches between normal barcode entry and
 * four entry modes (row discount, global discount, unit price, quantity), resets the entry text
 * and swaps panels and button captions. InlineApply parses the entry with ParseKeypadDecimal,
 * applies it to the cart for the current mode, then returns to Normal through SetInputMode. The
 * meal voucher click is guarded by the _mealPayBusy flag and checks sale state, the shift and the
 * cart total before showing the picker. When the fiscal device is active it prints the slip on a
 * background task while the UI thread keeps pumping messages, then saves the local sale and stores
 * the slip details under the committed sale id.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using FastReport;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using BrilaTro.Forms;
using BrilaTro.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace BrilaTro
{
    /// <summary>
    /// Hızlı Satış (POS) ekranı — Kullanıcı arayüzü OblaLia + Hugin entegrasyonu ayrı sınıflarda.
    /// </summary>
    public partial class MainForm : DevExpress.XtraEditors.XtraForm, System.Windows.Forms.IMessageFilter
    {
        #region FIELDS & CTOR

        /// <summary>
        /// Changes mode only after the old mode has been read. Entry text goes back to "0" with
        /// _inlineInputNeedsClear raised on every call, including the return to Normal after apply
        /// or cancel. Price and quantity modes check permission after the mode field is set; on
        /// denial they re-enter with Normal to restore the normal UI.
        /// </summary>
        private void SetInputMode(InputMode mode)
        {
            // Tab ile genel indirime geçince: barkoda yazılmış ama henüz Enter ile eklenmemiş miktarı temizle.
            bool leavingGlobalDiscount = _currentInputMode == InputMode.GlobalDiscount && mode == InputMode.Normal;
            if (mode == InputMode.GlobalDiscount && _currentInputMode == InputMode.Normal)
                DiscardPendingScanQuantity();
            _currentInputMode = mode;
            _inlineInputNeedsClear = true;
            _txtInlineInput.Text = "0";

            if (_lblInlineTitle != null) { _lblInlineTitle.Visible = false; _lblInlineTitle.Text = string.Empty; }
            if (_panelInlineOp != null) _panelInlineOp.Visible = true;

            // Normal entry hides the discount panel, gives focus back to the barcode box and
            // restores the "Temizle"/"Enter" captions. It returns early, so none of the entry-mode
            // layout below runs.
            if (mode == InputMode.Normal)
            {
                if (_lblNormalInput != null) _lblNormalInput.Visible = false;
                if (_panelInlineType != null) _panelInlineType.Visible = true;
                SetInlineDiscountPanelActive(false);
                EnsureNumpadCellsFit();
                FocusBarcodeInput();
                if (_btnNumpadClear != null) _btnNumpadClear.Text = "Temizle";
                if (_btnNumpadEnter != null) _btnNumpadEnter.Text = "Enter";
                UpdatePinpadModeButtons();
                if (leavingGlobalDiscount)
                    DiscardPendingScanQuantity();
                return;
            }

            if (_lblNormalInput != null) _lblNormalInput.Visible = false;

            // Both discount modes start as a plain amount, so a percentage setting left from an
            // earlier entry does not carry over into a new one.
            if (mode == InputMode.RowDiscount)
                _isDiscountPercentage = false;
            else if (mode == InputMode.GlobalDiscount)
            {
                _isDiscountPercentage = false;
                UpdateInlineTypeButtons();
            }
            else if (mode == InputMode.PriceChange)
            {
                if (!CurrentUserHasCartPricePermission())
                {
                    TortadorMessageBox.Show(this, "Sepette birim fiyat değiştirme yetkiniz bulunmuyor.", "Yetki Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // The recursive call resets the UI to Normal. The return stops this outer call
                    // from showing the entry panels afterwards.
                    SetInputMode(InputMode.Normal);
                    return;
                }
                if (_panelInlineType != null) _panelInlineType.Visible = false;
            }
            else if (mode == InputMode.QtyChange)
            {
                if (!CurrentUserHasCartQuantityPermission())
                {
                    TortadorMessageBox.Show(this, "Sepette miktar değiştirme yetkiniz bulunmuyor.", "Yetki Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    SetInputMode(InputMode.Normal);
                    return;
                }
                if (_panelInlineType != null) _panelInlineType.Visible = false;
                // Quantity mode prefills the entry with the current quantity of _qtyEditRow,
                // replacing the "0" set above. The grid's new-row placeholder is not read.
                if (_qtyEditRow != null && !_qtyEditRow.IsNewRow)
                    _txtInlineInput.Text = FormatCartQuantity(ParseMoney(_qtyEditRow.Cells["ColQty"].Value));
            }

            // The type panel is shown only for the two discount modes. Price and quantity modes
            // hid it above.
            if (mode != InputMode.PriceChange && mode != InputMode.QtyChange)
            {
                _panelInlineType.Visible = true;
                UpdateInlineTypeButtons();
            }
            ApplyInlineDiscountProfileSizes();
            EnsureNumpadCellsFit();
            AdaptNumpadChromeForSize();
            // The discount panel is turned on only when IsInlineDiscountEntryActive says so. The
            // captions switch to "Vazgeç"/"Uygula" for every entry mode.
            SetInlineDiscountPanelActive(IsInlineDiscountEntryActive());
            if (_btnNumpadClear != null) _btnNumpadClear.Text = "Vazgeç";
            if (_btnNumpadEnter != null) _btnNumpadEnter.Text = "Uygula";
            UpdatePinpadModeButtons();
        }

        /// <summary>
        /// Leaves the cart untouched. Only the mode, entry text and panels are reset.
        /// </summary>
        private void InlineCancel()
        {
            SetInputMode(InputMode.Normal);
        }

        /// <summary>
        /// Strips the lira sign, "TL" and spaces, turns commas into dots and parses with the
        /// invariant culture. For example, "₺ 12,5" becomes "12.5" and gives 12.5. Blank or
        /// unparseable text gives 0.
        /// </summary>
        private decimal ParseKeypadDecimal(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0m;
            text = text.Trim().Replace("₺", "").Replace("TL", "").Replace(" ", "");
            text = text.Replace(",", ".");
            return decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal v)
                ? v
                : 0m;
        }

        /// <summary>
        /// Each mode branch writes to the cart and refreshes totals. Every path ends in Normal
        /// mode, either through the early returns after a permission denial or through the final
        /// call.
        /// </summary>
        private void InlineApply()
        {
            decimal val = ParseKeypadDecimal(_txtInlineInput.Text);

            if (_currentInputMode == InputMode.RowDiscount)
            {
                // Row discount: with qty 2 and price 50, lineTotal is 100. A 30% entry gives 30; a
                // percentage over 100 is clamped to 100 first. An amount of 150 is capped at 100,
                // so the discount never exceeds the line. The result is stored as display text in
                // ColDisc, formatted with the current culture.
                var currentRow = gridCart.CurrentRow;
                if (currentRow != null && !currentRow.IsNewRow)
                {
                    decimal qty = ParseMoney(currentRow.Cells["ColQty"].Value);
                    decimal price = ParseMoney(currentRow.Cells["ColPrice"].Value);
                    decimal lineTotal = qty * price;
                    decimal amt = val;
                    if (_isDiscountPercentage)
                    {
                        if (amt > 100) amt = 100;
                        amt = lineTotal * amt / 100m;
                    }
                    if (amt > lineTotal) amt = lineTotal;
                    currentRow.Cells["ColDisc"].Value = "₺" + amt.ToString("N2");
                    RecalcTotals();
                }
            }
            else if (_currentInputMode == InputMode.GlobalDiscount)
            {
                // The base is the sum of each row's qty*price minus its own discount. Rows that
                // are zero or negative are skipped, so they do not shrink the base. For rows of
                // 100 and 40 with 10 off, the base is 130: 10% gives 13, and an amount of 200 is
                // capped at 130.
                decimal sumLines = 0m;
                foreach (DataGridViewRow row in gridCart.Rows)
                {
                    if (row.IsNewRow) continue;
                    decimal qty = ParseMoney(row.Cells["ColQty"].Value);
                    decimal price = ParseMoney(row.Cells["ColPrice"].Value);
                    decimal disc = ParseMoney(row.Cells["ColDisc"].Value);
                    decimal lineNet = qty * price - disc;
                    if (lineNet > 0) sumLines += lineNet;
                }
                decimal amt = val;
                if (_isDiscountPercentage)
                {
                    if (amt > 100) amt = 100;
                    amt = sumLines * amt / 100m;
                }
                if (amt > sumLines) amt = sumLines;
                // Stored in _globalDiscountAmount and pushed to the active basket before totals
                // are recalculated, so the basket and the displayed totals agree.
                _globalDiscountAmount = amt;
                SyncActiveBasketGlobalDiscount();
                RecalcTotals();
            }
            else if (_currentInputMode == InputMode.PriceChange)
            {
                // Permission is checked again at apply time, as well as on entry to the mode, so
                // Apply cannot write a price without it.
                if (!CurrentUserHasCartPricePermission())
                {
                    TortadorMessageBox.Show(this, "Sepette birim fiyat değiştirme yetkiniz bulunmuyor.", "Yetki Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    SetInputMode(InputMode.Normal);
                    return;
                }
                var currentRow = gridCart.CurrentRow;
                if (currentRow != null && !currentRow.IsNewRow)
                {
                    // The price is kept three ways on the cell: formatted text for display, the
                    // raw decimal in Tag, and a "MANUAL" marker in ToolTipText. The line total and
                    // cart totals are then recomputed from it.
                    currentRow.Cells["ColPrice"].Value = "₺" + val.ToString("N2");
                    currentRow.Cells["ColPrice"].Tag = val;
                    currentRow.Cells["ColPrice"].ToolTipText = "MANUAL";
                    UpdateCartRowLineTotal(currentRow);
                    RecalcTotals();
                    // Only products with a positive LocalDbId are written back. After a successful
                    // local update, the row's ProductDto and the matching entry in _products get
                    // the same price. A fire-and-forget outbound sync then runs on the thread
                    // pool, and any exception it throws is caught there and never reaches the UI.
                    if (currentRow.Tag is ProductDto pd && pd.LocalDbId > 0)
                    {
                        if (_productLocalService.TryUpdateProductForCloudSync(pd.LocalDbId, val))
                        {
                            pd.Price = val;
                            var fromList = _products.FirstOrDefault(x => x.LocalDbId == pd.LocalDbId);
                            if (fromList != null)
                                fromList.Price = val;
                            System.Threading.Tasks.Task.Run(async () =>
                            {
                                try { await new ProductOutboundSyncService(_appSettings).SyncPendingProductsAsync().ConfigureAwait(false); }
                                catch { }
                            });
                        }
                    }
                }
            }
            else if (_currentInputMode == InputMode.QtyChange)
            {
                if (!CurrentUserHasCartQuantityPermission())
                {
                    TortadorMessageBox.Show(this, "Sepette miktar değiştirme yetkiniz bulunmuyor.", "Yetki Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    SetInputMode(InputMode.Normal);
                    return;
                }
                // The captured row is cleared before use, so a later apply cannot act on it again.
                // The Contains check skips rows that left the grid after quantity mode started.
                var row = _qtyEditRow;
                _qtyEditRow = null;
                if (row != null && !row.IsNewRow && gridCart.Rows.Contains(row))
                {
                    // A value of zero or less, which includes an entry the parser could not read,
                    // removes the row. The quantity permission was just checked, so removal is
                    // told to skip that check.
                    if (val <= 0)
                        TryRemoveCartRow(row, skipQuantityPermission: true);
                    else
                    {
                        // A valid quantity is formatted back into ColQty, the line total is
                        // updated and the cell is pulsed. Only the footer totals are refreshed
                        // here, not RecalcTotals.
                        row.Cells["ColQty"].Value = FormatCartQuantity(val);
                        UpdateCartRowLineTotal(row);
                        PulseCartQtyCell(row);
                        RefreshCartFooterTotals();
                    }
                }
            }

            // Common exit for every branch that did not return early.
            SetInputMode(InputMode.Normal);
        }

        #endregion FIELDS & CTOR

        #region RESPONSIVE LAYOUT

        /// <summary>Test: belirli istemci boyutunda tasarım yanıta göre snapshot.</summary>
        internal FastSaleLayoutSnapshot InspectLayoutForTest(int width, int height)
        {
            // Adds up Left offsets from the control up through its parents, stopping at the form,
            // to give an X position in form coordinates. AbsTop does the same with Top.
            int AbsLeft(Control c)
            {
                int x = 0;
                for (Control p = c; p != null && p != this; p = p.Parent)
                    x += p.Left;
                return x;
            }
            int AbsTop(Control c)
            {
                int y = 0;
                for (Control p = c; p != null && p != this; p = p.Parent)
                    y += p.Top;
                return y;
            }

            // Forces the form and both root containers to the requested size and resets
            // _suppressResponsiveLayout and _layoutFingerprint before running the layout. DoEvents
            // then lets pending layout messages run before anything is measured.
            ClientSize = new Size(width, height);
            Size = new Size(width, height);
            if (panelRoot != null)
                panelRoot.Size = new Size(width, height);
            if (tableLayoutRoot != null)
                tableLayoutRoot.Size = new Size(width, height);
            _suppressResponsiveLayout = false;
            _layoutFingerprint = int.MinValue;
            ApplyResponsiveLayout();
            Application.DoEvents();

            // Missing controls fall back to fixed values: one header row, 0 for counts and sizes,
            // and -1 for the digital panel sizes.
            var snap = new FastSaleLayoutSnapshot
            {
                ClientWidth = width,
                ClientHeight = height,
                HeaderRowCount = tableLayoutHeader?.RowCount ?? 1,
                HeaderHeight = panelHeader?.Height ?? 0,
                HeaderRow2Visible = _flowHeaderRow2 != null && _flowHeaderRow2.Visible,
                CloudSyncBadgeVisible = lblHeaderCloudSyncBadge != null && lblHeaderCloudSyncBadge.Visible,
                CloudSyncBadgeWidth = lblHeaderCloudSyncBadge?.Width ?? 0,
                FiscalModeVisible = btnHeaderFiscalMode != null && btnHeaderFiscalMode.Visible,
                CloseButtonVisible = btnHeaderClose != null && btnHeaderClose.Visible,
                PaymentRowCount = tableLayoutRightPayments?.RowCount ?? 0,
                RightCardAutoScroll = panelRightCard != null && panelRightCard.AutoScroll,
                GrandTotalFontPt = _panelDigitalTotal != null ? _panelDigitalTotal.RenderedFontPx : 0,
                DigitalPanelWidth = _panelDigitalTotal?.Width ?? -1,
                DigitalPanelHeight = _panelDigitalTotal?.Height ?? -1,
                DigitalLabelWidth = _panelDigitalTotal?.Width ?? -1,
                DigitalLabelHeight = _panelDigitalTotal?.Height ?? -1,
                DigitalLabelLeft = 0,
                DigitalLabelTop = 0,
            };
            // True only when all six payment buttons exist and are visible.
            snap.AllPaymentButtonsVisible = btnPayCash != null && btnPayCash.Visible
                && btnPayCard != null && btnPayCard.Visible
                && btnPayCredit != null && btnPayCredit.Visible
                && btnPayMeal != null && btnPayMeal.Visible
                && btnPayPartial != null && btnPayPartial.Visible
                && btnInvoice != null && btnInvoice.Visible;
            if (tableLayoutTotals != null)
            {
                snap.TotalsRight = AbsLeft(tableLayoutTotals) + tableLayoutTotals.Width;
                snap.TotalsBottom = AbsTop(tableLayoutTotals) + tableLayoutTotals.Height;
            }
            if (panelRightCard != null)
                snap.RightCardRight = AbsLeft(panelRightCard) + panelRightCard.Width;
            if (panelCenterCard != null)
                snap.CenterCardRight = AbsLeft(panelCenterCard) + panelCenterCard.Width;
            snap.CartGridHeight = gridCart?.Height ?? 0;
            // Finds the close button's right edge the same way AbsLeft does. It counts as on
            // screen when that edge is within the width plus 4 pixels; with no close button it
            // counts as on screen.
            if (btnHeaderClose != null)
            {
                int rx = 0;
                for (Control p = btnHeaderClose; p != null && p != this; p = p.Parent)
                    rx += p.Left;
                snap.CloseButtonRight = rx + btnHeaderClose.Width;
                snap.HeaderCloseOnScreen = snap.CloseButtonRight <= width + 4;
            }
            else
                snap.HeaderCloseOnScreen = true;
            return snap;
        }

        #endregion RESPONSIVE LAYOUT

        #region PAYMENTS
        /// <summary>
        /// Interlocked.Exchange sets the flag and returns its old value, so a second click is
        /// dropped while the first is still running. That matters because the fiscal wait loop
        /// pumps messages and can deliver new clicks. The finally block clears the flag on every
        /// exit, including the early returns.
        /// </summary>
        private void btnPayMeal_Click(object sender, EventArgs e)
        {
            if (Interlocked.Exchange(ref _mealPayBusy, 1) == 1)
                return;
            try
            {
                if (IsSaleOperationsBlocked())
                    return;

                // A receipt left open on the fiscal device blocks this payment until it is paid by
                // cash or card or cancelled.
                if (_paygoOpenReceiptAwaitingPayment)
                {
                    TortadorMessageBox.Show(this,
                        "Yazarkasada açık fiş var. Önce nakit/kart ile ödeme alın veya fişi iptal edin.",
                        "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (!TryPrepareShiftForSale())
                    return;

                // The cart total is read back from the grand total label text. Zero or less stops
                // before the picker opens.
                decimal cartTotal = ParseLabelMoney(lblGrandValue.Text);
                if (cartTotal <= 0m)
                {
                    TortadorMessageBox.Show(this, "Sepet boş görünüyor.", "POS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // A false return from the picker ends the click. A warning is shown only when the
                // picker gave a non-blank message.
                if (!MealVoucherPickerForm.TryPick(this, cartTotal, out MealVoucherPickerResult pick, out string pickMsg))
                {
                    if (!string.IsNullOrWhiteSpace(pickMsg))
                        TortadorMessageBox.Show(this, pickMsg, "Yemek Çeki", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                string orgName = pick.Organization != null ? pick.Organization.OrganizationName : null;

                // Hugin aktifse önce yemek çeki fişi yazarkasada kesilir.
                HuginMealDocumentDecision huginDecision = null;
                // The fiscal slip is used only when device use is on and Hugin is active. A null
                // decision, or one without ApiSuccess, stops before any local sale is saved and
                // shows the decision's reason or a default text.
                bool huginActive = YazarkasaIniStore.UseFiscalDevice()
                    && YazarkasaIniStore.IsHuginYazarkasaActive();
                if (huginActive)
                {
                    huginDecision = RunHuginMealInfoSlipWithWait(pick.MealAmount, orgName);
                    if (huginDecision == null || !huginDecision.ApiSuccess)
                    {
                        TortadorMessageBox.Show(this,
                            huginDecision != null && !string.IsNullOrWhiteSpace(huginDecision.Reason)
                                ? huginDecision.Reason
                                : "Hugin yemek çeki fişi oluşturulamadı. Satış kaydedilmedi.",
                            "Yazarkasa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }

                // Hugin yoksa veya başarılıysa local_sales
                string createdAt = PosReportDataService.FormatSaleDateTime(DateTime.Now);
                // Every row shares one createdAt. For a total of 120 with a meal amount of 100 and
                // a remainder of 20, two rows are saved. A remainder of 0.005 is under the 0.009
                // threshold, so only the voucher row is written.
                var rows = new List<PaymentRow>
                {
                    new PaymentRow
                    {
                        PaymentType = "YemekCeki",
                        Amount = pick.MealAmount,
                        MealVoucherOrganizationId = pick.Organization != null ? pick.Organization.CloudId : null,
                        MealVoucherOrganizationName = orgName,
                        CreatedAt = createdAt
                    }
                };
                if (pick.CashRemainder > 0.009m)
                    rows.Add(new PaymentRow { PaymentType = "Cash", Amount = pick.CashRemainder, CreatedAt = createdAt });
                // SaveLocalSale does not return a result here. Success is read from
                // _localSaleCommitReached right after the call.
                SaveLocalSale(pick.HeaderPaymentType, cartTotal, rows);
                bool saleOk = _localSaleCommitReached;
                // SaveLocalSale başarılıysa _lastCommittedLocalSaleId dolu; fiş route + document kaydet.
                if (saleOk && huginDecision != null && !string.IsNullOrWhiteSpace(_lastCommittedLocalSaleId))
                {
                    // The route is stored with PersistRouteOnce and the document with its receipt
                    // number and id, both keyed by the committed local sale id. The result form is
                    // then shown with the same decision.
                    HuginMealVoucherInfoSlip.PersistRouteOnce(_lastCommittedLocalSaleId,
                        HuginMealDocumentKind.ChargeAccount);
                    HuginMealVoucherInfoSlip.PersistDocument(_lastCommittedLocalSaleId,
                        "Created", huginDecision.ReceiptNo, huginDecision.DocumentId);
                    MealVoucherResultForm.ShowResult(this, HuginMealVoucherInfoSlip.Evaluate(true, huginDecision), new HuginMealSlipContext
                    {
                        LocalSaleId = _lastCommittedLocalSaleId, OrganizationName = orgName, MealAmount = pick.MealAmount, HuginActive = true, Route = huginDecision
                    });
                }
                // Warns whenever the sale did not reach commit.
                if (!saleOk)
                    TortadorMessageBox.Show(this, "Hugin fişi oluştu ancak satış kaydedilemedi.",
                        "Yemek Çeki", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Interlocked.Exchange(ref _mealPayBusy, 0);
            }
        }

        /// <summary>Hugin Yemek Çeki fiş işlemini arka planda başlatıp UI thread'ini bekleten helper.</summary>
        private HuginMealDocumentDecision RunHuginMealInfoSlipWithWait(decimal amount, string organizationName)
        {
            HuginMealDocumentDecision huginResult = null;
            Exception huginEx = null;
            YazarkasaConnectingForm waitForm = null;
            // The UI lock is entered before the wait form opens and is released in finally on
            // every path.
            EnterYazarkasaUiLock();
            try
            {
                // The wait form cannot be cancelled by the user, so it stays up until the device
                // call finishes.
                waitForm = new YazarkasaConnectingForm("Hugin");
                waitForm.PreventUserCancel = true;
                waitForm.SetStatus("Yemek çeki fişi yazarkasaya gönderiliyor...");
                waitForm.Show(this);
                Application.DoEvents();

                var captured = waitForm;
                // The device call runs on the thread pool while the UI thread loops: it pumps
                // messages, re-shows the wait form if it was hidden, and sleeps 25 ms per pass.
                // GetAwaiter().GetResult() rethrows the task's own exception rather than an
                // AggregateException, and the catch below records it.
                var task = Task.Run(() =>
                    HuginMealDocumentRouter.ExecuteMealInfoSlip(amount, organizationName));
                while (!task.IsCompleted)
                {
                    Application.DoEvents();
                    if (captured != null && !captured.IsDisposed && !captured.Visible)
                        captured.Show(this);
                    Thread.Sleep(25);
                }
                huginResult = task.GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                huginEx = ex;
            }
            finally
            {
                try { if (waitForm != null && !waitForm.IsDisposed) waitForm.Close(); }
                catch { }
                LeaveYazarkasaUiLock();
            }
            // An exception becomes a ChargeAccount decision that carries the message in Reason.
            // ApiSuccess keeps its default of false, so the caller treats it as a failure and
            // shows that reason.
            if (huginEx != null)
                return new HuginMealDocumentDecision
                {
                    Kind = HuginMealDocumentKind.ChargeAccount,
                    Reason = "Hugin satış hatası: " + huginEx.Message
                };
            return huginResult;
        }

        #endregion PAYMENTS

        #region DIGITAL TOTAL

        /// <summary>
        /// The display fills its layout cell, leaves an 8 pixel bottom margin and is skipped by
        /// Tab.
        /// </summary>
        private void BuildDigitalTotalPanel()
        {
            _panelDigitalTotal = new BrilaTro.Controls.DigitalTotalDisplay
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 8),
                TabStop = false,
            };
        }

        /// <summary>
        /// Formats with the Turkish culture: 1234.5 is shown as "₺1.234,50". Does nothing before
        /// the panel is built.
        /// </summary>
        private void UpdateDigitalSaleTotal(decimal grand)
        {
            if (_panelDigitalTotal == null) return;
            var tr = CultureInfo.GetCultureInfo("tr-TR");
            _panelDigitalTotal.AmountText = "₺" + grand.ToString("N2", tr);
        }

        /// <summary>
        /// Gives the display's row a fixed DPI-scaled height, chosen by the short layout first and
        /// otherwise by PosLayout.Kind. It does nothing if the panel is not in a row that has a row
        /// style.
        /// </summary>
        private void AdaptDigitalTotalRow()
        {
            if (tableLayoutCenter == null || _panelDigitalTotal == null) return;

            int row = tableLayoutCenter.GetRow(_panelDigitalTotal);

            if (row < 0 || row >= tableLayoutCenter.RowStyles.Count) return;

            bool shortLayout = IsShortPosLayout();
            tableLayoutCenter.RowStyles[row].SizeType = SizeType.Absolute;
            int h;
            if (shortLayout) h = 80;
            else
            {
                switch (PosLayout.Kind)
                {
                    case Services.UiLayoutKind.XLarge: h = 136; break;
                    case Services.UiLayoutKind.Large: h = 122; break;
                    case Services.UiLayoutKind.Normal: h = 110; break;
                    default: h = DigitalTotalPanelHeight; break;
                }
            }
            tableLayoutCenter.RowStyles[row].Height = DpiPx(h);
        }
        #endregion DIGITAL TOTAL

        /// <summary>
        /// Windows NT with major version below 6, or 6.0 and 6.1 (Vista and Windows 7), counts as
        /// Windows 7 or older.
        /// </summary>
        private readonly bool IsWindows7OrOlder = Environment.OSVersion.Platform == PlatformID.Win32NT
            && (Environment.OSVersion.Version.Major < 6
                || (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor <= 1));

        /// <summary>
        /// Static, so its value is shared by every MainForm instance.
        /// </summary>
        private static int _productCardLayoutMargin = 5;

        /// <summary>
        /// Fixed palette and fonts for product cards, payment buttons and the numpad, shared by all
        /// instances.
        /// </summary>
        private static readonly Color ProductCardBorder = Color.FromArgb(232, 238, 246);
        private static readonly Color ProductCardHoverRing = Color.FromArgb(219, 231, 245);
        private static readonly Color ProductCardPressedRing = Color.FromArgb(191, 219, 254);
        private static readonly Color ProductCardPageBack = Color.FromArgb(244, 247, 251);
        private static readonly Color ProductCardPriceBlue = Color.FromArgb(37, 99, 235);
        private static readonly Color PosCustomerBlue = Color.FromArgb(90, 140, 188);
        private static readonly Color PosSlateBlue = Color.FromArgb(84, 110, 140);
        private static readonly Color PosNumpadDelete = Color.FromArgb(255, 158, 158);
        private static readonly Color PosAccentGreen = Color.FromArgb(46, 125, 50);
        private static readonly Color PosCollectionPurple = Color.FromArgb(103, 58, 183);
        private static readonly Color PosPayCash = Color.FromArgb(46, 125, 50);
        private static readonly Color PosPayCard = Color.FromArgb(33, 150, 243);
        private static readonly Color PosPayPartial = Color.FromArgb(214, 132, 55);
        private static readonly Color PosPayCredit = Color.FromArgb(216, 27, 96);
        private static readonly Color PosPayMeal = Color.FromArgb(109, 40, 217);
        private static readonly Color PosBarcodeSearch = Color.FromArgb(233, 30, 99);
        private static readonly Color PosClearDanger = Color.FromArgb(198, 40, 40);
        private static readonly Color PosClearCartBlue = Color.FromArgb(52, 152, 219);
        private static readonly Color PosReceiptCancel = Color.FromArgb(198, 40, 40);
        private static readonly Font NumpadDigitFont = new Font("Segoe UI Semibold", 12f, FontStyle.Bold);
        private static readonly Font NumpadActionFont = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold);
        private static readonly System.Globalization.CultureInfo TrCulture = new System.Globalization.CultureInfo("tr-TR");

        /// <summary>
        /// Static flags, so a sale in progress on one MainForm instance is visible to every other
        /// instance.
        /// </summary>
        private static bool _cashSaleInProgress;
        private static bool _proPaySaleInProgress;

        /// <summary>
        /// With the profiler off, the action just runs. With it on, the action is timed and
        /// recorded as "ctor." plus the name. An exception from the action propagates before
        /// anything is recorded.
        /// </summary>
        private static void ProfileCtorPhase(string name, Action action)
        {
            if (!PosUiPerfProfiler.Enabled) { action(); return; }
            var sw = Stopwatch.StartNew();
            action();
            PosUiPerfProfiler.MarkPhaseMs("ctor." + name, sw.ElapsedMilliseconds);
        }

        /// <summary>Header sizing shared by the header buttons of one layout pass.</summary>
        private struct HeaderButtonMetrics
        {
            public int btnH;
            public bool header1366;
            public bool narrow;
        }

        /// <summary>Font size and side padding given to the text of the right-panel buttons.</summary>
        private struct ButtonTextMetrics
        {
            public float fontSize;
            public int pad;
        }

        private static void ApplyHeaderButtonSize(SimpleButton btn, int width, ref HeaderButtonMetrics metrics)
        {
            if (btn == null)
                return;
            btn.AutoSize = false;
            // The right margin is 6 pixels when narrow or header1366 is set, otherwise 8.
            btn.Margin = new Padding(0, 0, metrics.narrow ? 6 : (metrics.header1366 ? 6 : 8), 0);
            // Equal minimum size and size, with the maximum cleared, pin the button at width by
            // metrics.btnH.
            btn.MinimumSize = new Size(width, metrics.btnH);
            btn.MaximumSize = Size.Empty;
            btn.Size = new Size(width, metrics.btnH);
        }

        /// <summary>
        /// Walks the whole tree below root, though not root itself, and clears size limits and
        /// AutoSize on every SimpleButton found.
        /// </summary>
        private static void ResetButtonSizeConstraints(Control root)
        {
            if (root == null) return;
            foreach (Control c in root.Controls)
            {
                if (c is SimpleButton b)
                {
                    b.MinimumSize = Size.Empty;
                    b.MaximumSize = Size.Empty;
                    b.AutoSize = false;
                }
                if (c.HasChildren) ResetButtonSizeConstraints(c);
            }
        }

        /// <summary>
        /// Sets wrapped, centred text with optional ellipsis trimming, side padding of metrics.pad
        /// and 1 pixel top and bottom, and clears size limits. UseTextOptions and UseFont must be
        /// set so the DevExpress appearance applies these values. The font is replaced only when
        /// scaleFont is true.
        /// </summary>
        private void ApplyButtonTextLayout(SimpleButton btn, bool scaleFont, bool allowEllipsis, ref ButtonTextMetrics metrics)
        {
            if (btn == null) return;
            btn.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            btn.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
            btn.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            btn.Appearance.TextOptions.Trimming = allowEllipsis ? Trimming.EllipsisCharacter : Trimming.None;
            btn.Appearance.Options.UseTextOptions = true;
            btn.Padding = new Padding(metrics.pad, 1, metrics.pad, 1);
            btn.AutoSize = false;
            btn.MinimumSize = Size.Empty;
            btn.MaximumSize = Size.Empty;
            if (scaleFont)
            {
                btn.Appearance.Font = MakeUiFont("Segoe UI Semibold", metrics.fontSize, FontStyle.Regular);
                btn.Appearance.Options.UseFont = true;
            }
        }

        /// <summary>
        /// Applies the same metrics to every SimpleButton nested at any depth under root, skipping
        /// root itself.
        /// </summary>
        private void ApplyButtonTextLayoutRecursive(Control root, bool scaleFont, bool allowEllipsis, ref ButtonTextMetrics metrics)
        {
            if (root == null) return;
            foreach (Control c in root.Controls)
            {
                if (c is SimpleButton b)
                    ApplyButtonTextLayout(b, scaleFont, allowEllipsis, ref metrics);
                if (c.HasChildren) ApplyButtonTextLayoutRecursive(c, scaleFont, allowEllipsis, ref metrics);
            }
        }
    }
}
