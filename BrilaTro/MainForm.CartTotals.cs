/*
 * Builds per-basket summaries (item count, subtotal, grand total) for the basket tab strip, then
 * styles and sizes the cart totals table, the cart footer and the POS buttons.
 * RefreshPosBasketStripUi copies the active basket from the grid, runs ComputeBasketSummary on
 * each snapshot and pushes the results into the tabs. ApplyCartTotalsChrome runs once, behind
 * _cartTotalsChromeApplied, and builds the six-row totals table. Only after that can
 * AdaptCartTotalsLayout resize fonts, padding and row heights for the current layout density.
 * EnsureFormFitsWorkingArea and ApplyPosTouchFeedback are separate helpers for window bounds and
 * button colours.
 */
namespace BrilaTro
{
    public partial class MainForm : DevExpress.XtraEditors.XtraForm, System.Windows.Forms.IMessageFilter
    {
        /// <summary>
        /// Sums the snapshot's lines into subtotal and itemCount, caps the global discount, adds
        /// any service fee, and hands the parts to PosBasketDiscountMath for the grand total. Each
        /// text amount goes through ParseMoneyStatic, so unreadable quantities or amounts count as
        /// zero and do not throw.
        /// </summary>
        private static void ComputeBasketSummary(MainForm.PosBasketSnapshot snap, out decimal subtotal, out int itemCount, out decimal grand)
        {
            subtotal = default(decimal);
            itemCount = 0;
            decimal rawDiscount, clampedDiscount, basketFee;
            foreach (MainForm.PosCartLineSnapshot line in snap.Lines)
            {
                decimal qty = ParseMoneyStatic(line.Qty);
                decimal amount = ParseMoneyStatic(line.Line);
                // Only positive quantities add to the count. Each adds its quantity rounded away
                // from zero but at least 1: qty 2.5 adds 3, and qty 0.3 rounds to 0 and is lifted
                // to 1. A line with qty 0 or below adds to subtotal but not to itemCount.
                if (qty > decimal.Zero) itemCount += (int)System.Math.Max(decimal.One, System.Math.Round(qty, System.MidpointRounding.AwayFromZero));
                subtotal += amount;
            }
            rawDiscount = snap == null ? decimal.Zero : snap.GlobalDiscountAmount;
            // The discount is clamped against the subtotal by CapDiscountToSubtotal before
            // anything else uses it. The clamped value feeds both the per-basket fee base and the
            // grand total.
            clampedDiscount = BrilaTro.Services.PosBasketDiscountMath.CapDiscountToSubtotal(subtotal, rawDiscount);
            var taxBase = subtotal - clampedDiscount;
            basketFee = default(decimal);
            // A fee applies only when the basket has the service fee switched on and the
            // configured fee value is above zero. Otherwise basketFee stays 0.
            if (snap != null && snap.ServiceFeeActive && BrilaTro.Services.ServiceFeeSettings.Value > decimal.Zero)
            {
                // Per-basket mode charges the fee once, on the discounted base (subtotal minus
                // clamped discount). The other branch sums a fee per line from each line's own
                // quantity and amount, so the global discount does not lower that fee.
                if (BrilaTro.Services.ServiceFeeSettings.IsPerBasket)
                    basketFee = BrilaTro.Services.ServiceFeeCalculator.ComputeBasketFee(BrilaTro.Services.ServiceFeeSettings.Mode, BrilaTro.Services.ServiceFeeSettings.Value, taxBase);
                else
                {
                    foreach (MainForm.PosCartLineSnapshot line in snap.Lines)
                        basketFee += BrilaTro.Services.ServiceFeeCalculator.ComputeLineFee(BrilaTro.Services.ServiceFeeSettings.Mode, BrilaTro.Services.ServiceFeeSettings.Value, ParseMoneyStatic(line.Qty), ParseMoneyStatic(line.Line));
                }
            }
            grand = BrilaTro.Services.PosBasketDiscountMath.ComputeGrandTotal(subtotal, clampedDiscount, basketFee);
        }
        /// <summary>
        /// Turns a displayed amount into a decimal. Null, empty or whitespace gives 0. The "₺" sign
        /// is removed, and the rest is parsed with NumberStyles.Any in the current culture. In a
        /// culture with comma as the decimal separator, "₺12,50" gives 12.50. Text that does not
        /// parse also gives 0, never an exception.
        /// </summary>
        private static decimal ParseMoneyStatic(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return decimal.Zero;
            s = s.Replace("₺", string.Empty).Trim();
            decimal v;
            if (!decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out v))
                return decimal.Zero;
            return v;
        }
        /// <summary>
        /// Updates each basket tab's title, item count, active state and has-items flag from the
        /// stored snapshots. It does nothing until the strip has been prepared.
        /// </summary>
        private void RefreshPosBasketStripUi()
        {
            if (!_posBasketStripPrepared) return;
            // Re-entry gate: the first caller swaps 0 to 1 and proceeds, and any call made while a
            // refresh is still running sees 1 and returns at once.
            if (System.Threading.Interlocked.CompareExchange(ref _posBasketUiRefreshGate, 1, 0) != 0) return;
            try
            {
                // The active basket's snapshot is refreshed from the grid first, so its summary
                // reflects what is on screen now.
                PersistActiveBasketFromUi();
                for (int i = 0; i < PosBasketCount; i++)
                {
                    MainForm.PosBasketSnapshot snap = _posBaskets[i];
                    // Empty basket slots have no tab data to update and are skipped.
                    if (snap == null) continue;
                    decimal subtotal;
                    int itemCount;
                    decimal grand;
                    ComputeBasketSummary(snap, out subtotal, out itemCount, out grand);
                    bool sel = i == _activeBasketIndex;
                    BrilaTro.Controls.PremiumCartTab tab = _posBasketButtons[i];
                    System.Windows.Forms.Label badge = _posBasketBadges[i];
                    if (tab != null)
                    {
                        bool hasItems = false;
                        // For the active basket the grid is checked directly: any real row,
                        // ignoring the grid's new-row placeholder, marks it as having items. The
                        // snapshot's count and lines are the fallback.
                        if (i == _activeBasketIndex)
                        {
                            if (gridCart != null)
                            {
                                foreach (System.Windows.Forms.DataGridViewRow row in gridCart.Rows)
                                {
                                    if (row != null && !row.IsNewRow)
                                    {
                                        hasItems = true;
                                        break;
                                    }
                                }
                            }
                            if (!hasItems && (itemCount > 0 || snap.Lines.Count > 0))
                                hasItems = true;
                        }
                        else
                        {
                            hasItems = itemCount > 0 || snap.Lines.Count > 0;
                        }
                        // Tab titles are 1-based: index 0 shows "SEPET 1". Number shows the
                        // rounded quantity total from ComputeBasketSummary, not the number of
                        // lines.
                        tab.Title = "SEPET " + (i + 1).ToString();
                        tab.Number = itemCount.ToString();
                        tab.IsActive = sel;
                        tab.HasItems = hasItems;
                        // Requests a repaint so the tab is drawn with the properties just set.
                        tab.Invalidate();
                        if (badge != null)
                            badge.Visible = false;
                    }
                }
            }
            finally
            {
                // Reset in finally so an exception during refresh cannot leave the gate stuck at 1
                // and block every later refresh.
                System.Threading.Interlocked.Exchange(ref _posBasketUiRefreshGate, 0);
            }
        }
        /// <summary>
        /// One-time styling of the totals table: two columns, six auto-size rows, a divider, label
        /// fonts and colours, and value minimum widths. It then hands off to the footer dock setup
        /// and the density-based layout.
        /// </summary>
        private void ApplyCartTotalsChrome()
        {
            if (_cartTotalsChromeApplied || tableLayoutTotals == null) return;
            // The flag is set before any styling, so every later call returns at once, even if
            // this run stops partway. AdaptCartTotalsLayout also checks this flag before it does
            // anything.
            _cartTotalsChromeApplied = true;

            var fgCaption = System.Drawing.Color.FromArgb(48, 54, 66);
            var fgAmountBlack = System.Drawing.Color.FromArgb(18, 22, 30);
            var redTax = System.Drawing.Color.FromArgb(16, 70, 120);
            var blueTax = System.Drawing.Color.FromArgb(10, 55, 130);
            var greenTaxTotal = System.Drawing.Color.FromArgb(228, 240, 255);
            var grandCaptionFg = System.Drawing.Color.FromArgb(32, 38, 48);
            var grandValueFg = System.Drawing.Color.FromArgb(10, 96, 40);
            var fontCaption = new System.Drawing.Font("Segoe UI Semibold", 11F, System.Drawing.FontStyle.Bold);
            var fontAmount = new System.Drawing.Font("Segoe UI Semibold", 12.5F, System.Drawing.FontStyle.Bold);
            var fontTaxCaption = new System.Drawing.Font("Segoe UI Semibold", 11.5F, System.Drawing.FontStyle.Bold);
            var fontTaxAmount = new System.Drawing.Font("Segoe UI Semibold", 14.5F, System.Drawing.FontStyle.Bold);
            var fontGrandCaption = new System.Drawing.Font("Segoe UI Semibold", 12F, System.Drawing.FontStyle.Bold);
            var fontGrandAmount = new System.Drawing.Font("Segoe UI Semibold", 20F, System.Drawing.FontStyle.Bold);

            tableLayoutTotals.SuspendLayout();
            tableLayoutTotals.AutoSize = true;
            tableLayoutTotals.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tableLayoutTotals.Dock = System.Windows.Forms.DockStyle.Top;
            tableLayoutTotals.Padding = new System.Windows.Forms.Padding(
                12,
                10,
                12,
                8);
            tableLayoutTotals.BackColor = System.Drawing.Color.FromArgb(246, 248, 252);
            tableLayoutTotals.Margin = System.Windows.Forms.Padding.Empty;
            tableLayoutTotals.ColumnStyles.Clear();
            // Captions take 46% of the width and amounts 54%, leaving the amount column the wider
            // one.
            tableLayoutTotals.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 46F));
            tableLayoutTotals.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 54F));

            // The grand total pair goes to row 5 and the divider to row 4. Six rows are declared
            // here because AdaptCartTotalsLayout needs at least six RowStyles and addresses rows 0
            // to 5 by index.
            tableLayoutTotals.SetRow(lblGrandCaption, 5);
            tableLayoutTotals.SetRow(lblGrandValue, 5);
            tableLayoutTotals.RowCount = 6;
            tableLayoutTotals.RowStyles.Clear();
            for (int rr = 0; rr < 6; rr++)
                tableLayoutTotals.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

            // The divider is looked up by name so the table never gets a second one. It spans both
            // columns in row 4.
            if (tableLayoutTotals.Controls["pnlCartTotalsDivider"] == null)
            {
                var divider = new System.Windows.Forms.Panel
                {
                    Name = "pnlCartTotalsDivider",
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    BackColor = System.Drawing.Color.FromArgb(176, 188, 208),
                    Margin = new System.Windows.Forms.Padding(0, 4, 0, 4),
                    MinimumSize = new System.Drawing.Size(0, 2),
                    Height = 2
                };
                tableLayoutTotals.Controls.Add(divider);
                tableLayoutTotals.SetColumnSpan(divider, 2);
                tableLayoutTotals.SetRow(divider, 4);
            }

            // Value labels get no text here (null keeps whatever they show). Captions get their
            // fixed Turkish titles. Only the tax pair gets a background colour.
            StyleCartTotalLabel(lblSubtotalCaption, "Ara toplam", fontCaption, fgCaption, System.Drawing.ContentAlignment.MiddleLeft, default(System.Nullable<System.Drawing.Color>));
            StyleCartTotalLabel(lblSubtotalValue, default(string), fontAmount, fgAmountBlack, System.Drawing.ContentAlignment.MiddleRight, default(System.Nullable<System.Drawing.Color>));
            StyleCartTotalLabel(lblDiscountCaption, "İndirim", fontCaption, fgCaption, System.Drawing.ContentAlignment.MiddleLeft, default(System.Nullable<System.Drawing.Color>));
            StyleCartTotalLabel(lblDiscountValue, default(string), fontAmount, fgAmountBlack, System.Drawing.ContentAlignment.MiddleRight, default(System.Nullable<System.Drawing.Color>));
            StyleCartTotalLabel(lblServiceFeeCaption, "Hizmet Bedeli", fontCaption, System.Drawing.Color.FromArgb(13, 110, 100), System.Drawing.ContentAlignment.MiddleLeft, default(System.Nullable<System.Drawing.Color>));
            StyleCartTotalLabel(lblServiceFeeValue, default(string), fontAmount, System.Drawing.Color.FromArgb(13, 110, 100), System.Drawing.ContentAlignment.MiddleRight, default(System.Nullable<System.Drawing.Color>));
            StyleCartTotalLabel(lblTaxCaption, "Toplam KDV", fontTaxCaption, redTax, System.Drawing.ContentAlignment.MiddleLeft, new System.Nullable<System.Drawing.Color>(greenTaxTotal));
            StyleCartTotalLabel(lblTaxValue, default(string), fontTaxAmount, blueTax, System.Drawing.ContentAlignment.MiddleRight, new System.Nullable<System.Drawing.Color>(greenTaxTotal));
            StyleCartTotalLabel(lblGrandCaption, "GENEL TOPLAM", fontGrandCaption, grandCaptionFg, System.Drawing.ContentAlignment.MiddleLeft, default(System.Nullable<System.Drawing.Color>));
            StyleCartTotalLabel(lblGrandValue, default(string), fontGrandAmount, grandValueFg, System.Drawing.ContentAlignment.MiddleRight, default(System.Nullable<System.Drawing.Color>));

            // The grand total pair, the subtotal pair and the divider are hidden.
            // AdaptCartTotalsLayout also collapses rows 0, 4 and 5 to zero height.
            lblGrandCaption.Visible = false;
            lblGrandValue.Visible = false;
            if (lblSubtotalCaption != null) lblSubtotalCaption.Visible = false;
            if (lblSubtotalValue != null) lblSubtotalValue.Visible = false;
            var cartTotalsDivider = tableLayoutTotals.Controls["pnlCartTotalsDivider"];
            if (cartTotalsDivider != null)
                cartTotalsDivider.Visible = false;
            lblGrandCaption.Padding = new System.Windows.Forms.Padding(0, 4, 0, 2);
            // The 12 px right padding keeps right-aligned amounts off the table edge. The grand
            // value gets 14 px.
            lblSubtotalValue.Padding = new System.Windows.Forms.Padding(0, 0, 12, 0);
            lblDiscountValue.Padding = new System.Windows.Forms.Padding(0, 0, 12, 0);
            if (lblServiceFeeValue != null)
                lblServiceFeeValue.Padding = new System.Windows.Forms.Padding(0, 0, 12, 0);
            lblTaxValue.Padding = new System.Windows.Forms.Padding(0, 0, 12, 0);
            lblGrandValue.Padding = new System.Windows.Forms.Padding(0, 2, 14, 2);
            lblGrandValue.AutoEllipsis = false;
            lblGrandCaption.AutoEllipsis = true;

            // Minimum widths are set with the fonts created above. AdaptCartTotalsFontsForSize
            // later recomputes them with the density-dependent fonts.
            EnsureCartTotalValueMinWidth(lblSubtotalValue, fontAmount);
            EnsureCartTotalValueMinWidth(lblDiscountValue, fontAmount);
            EnsureCartTotalValueMinWidth(lblServiceFeeValue, fontAmount);
            EnsureCartTotalValueMinWidth(lblTaxValue, fontTaxAmount);
            EnsureCartTotalValueMinWidth(lblGrandValue, fontGrandAmount);

            tableLayoutTotals.ResumeLayout(true);

            // This must come after the flag and the six row styles exist, because
            // AdaptCartTotalsLayout returns early without both.
            ConfigureCartFooterDockLayout();
            AdaptCartTotalsLayout();
        }
        /// <summary>
        /// Stops an amount label from getting narrower than a sample seven-digit lira amount in the
        /// given font, plus 8 px. A minimum height of 0 leaves the height free. A null label or
        /// font is ignored.
        /// </summary>
        private static void EnsureCartTotalValueMinWidth(System.Windows.Forms.Label lbl, System.Drawing.Font font)
        {
            if (lbl == null || font == null) return;
            int w = System.Windows.Forms.TextRenderer.MeasureText("₺9 999 999,00", font).Width + 8;
            lbl.MinimumSize = new System.Drawing.Size(w, 0);
        }
        /// <summary>
        /// Ratio of the form's DPI to 96: 144 DPI gives 1.5. If DeviceDpi is not positive, or
        /// reading it throws, the ratio is 1.
        /// </summary>
        private float UiDpiScale
        {
            get
            {
                try { return this.DeviceDpi > 0 ? this.DeviceDpi / 96f : 1f; }
                catch { return 1f; }
            }
        }
        /// <summary>
        /// Converts design pixels through ResponsiveLayoutService.LogicalPx, not through
        /// UiDpiScale.
        /// </summary>
        private int DpiPx(int designPx)
        {
            return BrilaTro.Services.ResponsiveLayoutService.LogicalPx(designPx);
        }
        /// <summary>
        /// Sets the dock and size rules so the cart grid takes all spare height and the footer
        /// (totals plus action buttons) is only as tall as its content. Every setting is assigned
        /// outright, so calling it again, as AdaptCartTotalsLayout does, gives the same result.
        /// </summary>
        private void ConfigureCartFooterDockLayout()
        {
            if (this.panelCartFooter == null || this.tableLayoutCartFooter == null || this.tableLayoutTotals == null) return;

            if (this.tableLayoutCenter != null && this.panelCartFooter != null)
            {
                // GetRow returns -1 for a control that is not placed in the table, so both row
                // indexes are range-checked before RowStyles is indexed.
                int footerRow = this.tableLayoutCenter.GetRow(this.panelCartFooter);
                if (footerRow >= 0 && footerRow < this.tableLayoutCenter.RowStyles.Count)
                {
                    this.tableLayoutCenter.RowStyles[footerRow].SizeType = System.Windows.Forms.SizeType.AutoSize;
                    this.tableLayoutCenter.RowStyles[footerRow].Height = 0F;
                }
                int gridRow = this.tableLayoutCenter.GetRow(this.gridCart);
                if (gridRow >= 0 && gridRow < this.tableLayoutCenter.RowStyles.Count)
                {
                    // With the footer row auto-sized and the grid row at 100%, the grid absorbs
                    // every height change and the footer keeps its content height.
                    this.tableLayoutCenter.RowStyles[gridRow].SizeType = System.Windows.Forms.SizeType.Percent;
                    this.tableLayoutCenter.RowStyles[gridRow].Height = 100F;
                }
            }

            this.panelCartFooter.AutoSize = true;
            this.panelCartFooter.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panelCartFooter.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelCartFooter.Margin = new System.Windows.Forms.Padding(0, this.IsShortPosLayout() ? 4 : 10, 0, 0);

            this.tableLayoutCartFooter.AutoSize = true;
            this.tableLayoutCartFooter.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tableLayoutCartFooter.Dock = System.Windows.Forms.DockStyle.Top;
            this.tableLayoutCartFooter.RowCount = 2;
            // Missing row styles are added first, so the [0] and [1] indexing below cannot go out
            // of range.
            while (this.tableLayoutCartFooter.RowStyles.Count < 2)
                this.tableLayoutCartFooter.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tableLayoutCartFooter.RowStyles[0].SizeType = System.Windows.Forms.SizeType.AutoSize;
            this.tableLayoutCartFooter.RowStyles[1].SizeType = System.Windows.Forms.SizeType.AutoSize;

            this.tableLayoutTotals.AutoSize = true;
            this.tableLayoutTotals.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tableLayoutTotals.Dock = System.Windows.Forms.DockStyle.Top;

            bool footerShort = this.IsShortPosLayout();
            // The action row and both buttons share one fixed height. The 4 px inner margins on
            // each button leave an 8 px gap between them.
            int clearBtnH = PosLayout.ClearCartButtonHeight;
            if (this.tableLayoutCartFooterActions != null)
            {
                this.tableLayoutCartFooterActions.AutoSize = true;
                this.tableLayoutCartFooterActions.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
                this.tableLayoutCartFooterActions.Dock = System.Windows.Forms.DockStyle.Top;
                this.tableLayoutCartFooterActions.Margin = new System.Windows.Forms.Padding(0, footerShort ? 4 : 10, 0, 0);
                if (this.tableLayoutCartFooterActions.RowStyles.Count > 0)
                {
                    this.tableLayoutCartFooterActions.RowStyles[0].SizeType = System.Windows.Forms.SizeType.Absolute;
                    this.tableLayoutCartFooterActions.RowStyles[0].Height = clearBtnH;
                }
            }
            if (this.btnClearCart != null)
            {
                this.btnClearCart.AutoSize = false;
                this.btnClearCart.Dock = System.Windows.Forms.DockStyle.Fill;
                this.btnClearCart.Margin = new System.Windows.Forms.Padding(0, 0, 4, 0);
                this.btnClearCart.Height = clearBtnH;
                this.btnClearCart.MinimumSize = new System.Drawing.Size(0, clearBtnH);
            }
            if (this.btnCancelReceipt != null)
            {
                this.btnCancelReceipt.AutoSize = false;
                this.btnCancelReceipt.Dock = System.Windows.Forms.DockStyle.Fill;
                this.btnCancelReceipt.Margin = new System.Windows.Forms.Padding(4, 0, 0, 0);
                this.btnCancelReceipt.Height = clearBtnH;
                this.btnCancelReceipt.MinimumSize = new System.Drawing.Size(0, clearBtnH);
            }
            if (this.gridCart != null)
                this.gridCart.Dock = System.Windows.Forms.DockStyle.Fill;
        }
        /// <summary>
        /// Applies the current layout density to the totals panel: it resets the footer docking,
        /// resizes fonts and padding, then fixes each row's height. It does nothing before
        /// ApplyCartTotalsChrome has run or if the table has fewer than six row styles.
        /// </summary>
        private void AdaptCartTotalsLayout()
        {
            if (!_cartTotalsChromeApplied || this.tableLayoutTotals == null || this.tableLayoutTotals.RowStyles.Count < 6)
                return;

            this.ConfigureCartFooterDockLayout();
            // Fonts are changed before the row heights because SetCartTotalRowHeight measures text
            // in each label's current font.
            this.AdaptCartTotalsFontsForSize();

            this.tableLayoutTotals.SuspendLayout();
            int pad = this.IsShortPosLayout() ? 2 : 6;
            this.tableLayoutTotals.RowStyles[0].SizeType = System.Windows.Forms.SizeType.Absolute;
            this.tableLayoutTotals.RowStyles[0].Height = 0F;
            // Row 1 (service fee) gets a measured height only while its caption is visible.
            // Otherwise it is collapsed to 0 like rows 0, 4 and 5.
            if (this.lblServiceFeeCaption != null && this.lblServiceFeeCaption.Visible)
                this.SetCartTotalRowHeight(1, lblServiceFeeCaption, lblServiceFeeValue, pad);
            else
            {
                this.tableLayoutTotals.RowStyles[1].SizeType = System.Windows.Forms.SizeType.Absolute;
                this.tableLayoutTotals.RowStyles[1].Height = 0F;
            }
            this.SetCartTotalRowHeight(2, lblDiscountCaption, lblDiscountValue, pad);
            // The tax row gets extra spacing (8 instead of 6) outside the short layout. The short
            // layout uses 2 for every row.
            this.SetCartTotalRowHeight(3, lblTaxCaption, lblTaxValue, this.IsShortPosLayout() ? 2 : 8);
            this.tableLayoutTotals.RowStyles[4].SizeType = System.Windows.Forms.SizeType.Absolute;
            this.tableLayoutTotals.RowStyles[4].Height = 0F;
            this.tableLayoutTotals.RowStyles[5].SizeType = System.Windows.Forms.SizeType.Absolute;
            this.tableLayoutTotals.RowStyles[5].Height = 0F;

            this.tableLayoutTotals.ResumeLayout(true);
            // Layout is forced on the totals table, then the footer table, then the footer panel.
            // The auto-size parents then pick up the new total height at once.
            this.tableLayoutTotals.PerformLayout();
            this.tableLayoutCartFooter?.PerformLayout();
            this.panelCartFooter?.PerformLayout();
        }
        /// <summary>
        /// Picks font sizes and padding from the layout mode, applying the first match among short,
        /// very compact and compact. A layout that is compact but neither short nor very compact
        /// gets captions 10, amounts 11, tax amount 13 and grand amount 16.
        /// </summary>
        private void AdaptCartTotalsFontsForSize()
        {
            void Set(System.Windows.Forms.Label lbl, float size, System.Drawing.FontStyle style)
            {
                if (lbl == null) return;
                lbl.Font = MakeUiFont("Segoe UI Semibold", size, style);
            }
            if (this.lblGrandValue == null) return;
            bool veryCompact = this.IsVeryCompactPosLayout();
            bool compact = this.IsCompactPosLayout();
            bool shortLayout = this.IsShortPosLayout();
            float captionSize = shortLayout ? 8f : veryCompact ? 9f : compact ? 10f : 11f;
            float amountSize = shortLayout ? 9f : veryCompact ? 10f : compact ? 11f : 13f;
            float taxCaptionSize = shortLayout ? 8f : veryCompact ? 9f : compact ? 10f : 12f;
            float taxAmountSize = shortLayout ? 10f : veryCompact ? 11f : compact ? 13f : 15f;
            float grandCompactSize = shortLayout ? 9f : veryCompact ? 10f : compact ? 11f : 12f;
            float grandAmountSize = shortLayout ? 12f : veryCompact ? 14f : compact ? 16f : 20f;
            var totalPad = shortLayout ? new System.Windows.Forms.Padding(4, 2, 4, 2) :
                veryCompact ? new System.Windows.Forms.Padding(6, 4, 6, 4) :
                compact ? new System.Windows.Forms.Padding(8, 6, 8, 6) :
                new System.Windows.Forms.Padding(12, 10, 12, 8);
            // Padding shrinks with density: 4/2 for short, up to 12/10/12/8 for the normal layout,
            // which matches the padding set by ApplyCartTotalsChrome.
            this.tableLayoutTotals.Padding = totalPad;
            int clearBtnH = PosLayout.ClearCartButtonHeight;
            if (this.tableLayoutCartFooterActions != null)
            {
                // The action buttons sit 4 px below the totals in short or very compact layouts
                // and 10 px below otherwise.
                this.tableLayoutCartFooterActions.Margin = new System.Windows.Forms.Padding(0, (shortLayout || veryCompact) ? 4 : 10, 0, 0);
                if (this.tableLayoutCartFooterActions.RowStyles.Count > 0)
                {
                    this.tableLayoutCartFooterActions.RowStyles[0].SizeType = System.Windows.Forms.SizeType.Absolute;
                    this.tableLayoutCartFooterActions.RowStyles[0].Height = clearBtnH;
                }
            }
            if (this.btnClearCart != null)
            {
                this.btnClearCart.Height = clearBtnH;
                this.btnClearCart.MinimumSize = new System.Drawing.Size(0, clearBtnH);
                this.btnClearCart.Margin = new System.Windows.Forms.Padding(0, 0, 4, 0);
            }
            if (this.btnCancelReceipt != null)
            {
                this.btnCancelReceipt.Height = clearBtnH;
                this.btnCancelReceipt.MinimumSize = new System.Drawing.Size(0, clearBtnH);
                this.btnCancelReceipt.Margin = new System.Windows.Forms.Padding(4, 0, 0, 0);
            }
            Set(this.lblSubtotalCaption, captionSize, System.Drawing.FontStyle.Bold);
            Set(this.lblSubtotalValue, amountSize, System.Drawing.FontStyle.Bold);
            Set(this.lblDiscountCaption, captionSize, System.Drawing.FontStyle.Bold);
            Set(this.lblDiscountValue, amountSize, System.Drawing.FontStyle.Bold);
            Set(this.lblServiceFeeCaption, captionSize, System.Drawing.FontStyle.Bold);
            Set(this.lblServiceFeeValue, amountSize, System.Drawing.FontStyle.Bold);
            Set(this.lblTaxCaption, taxCaptionSize, System.Drawing.FontStyle.Bold);
            Set(this.lblTaxValue, taxAmountSize, System.Drawing.FontStyle.Bold);
            Set(this.lblGrandCaption, grandCompactSize, System.Drawing.FontStyle.Bold);
            Set(this.lblGrandValue, grandAmountSize, System.Drawing.FontStyle.Bold);
            // Every totals label is set to AutoEllipsis here, including the grand value that
            // ApplyCartTotalsChrome left without it, so clipped text shows "…".
            var compactLabels = new[] { this.lblSubtotalCaption, this.lblSubtotalValue, this.lblServiceFeeCaption, this.lblServiceFeeValue, this.lblDiscountCaption, this.lblDiscountValue, this.lblTaxCaption, this.lblTaxValue, this.lblGrandCaption, this.lblGrandValue };
            foreach (var lbl in compactLabels)
            {
                if (lbl != null) lbl.AutoEllipsis = true;
            }
            // Minimum widths are recomputed from each label's new font, so the sample amount still
            // fits at the new size.
            if (this.lblSubtotalValue != null)
                EnsureCartTotalValueMinWidth(this.lblSubtotalValue, this.lblSubtotalValue.Font);
            if (this.lblServiceFeeValue != null)
                EnsureCartTotalValueMinWidth(this.lblServiceFeeValue, this.lblServiceFeeValue.Font);
            if (this.lblDiscountValue != null)
                EnsureCartTotalValueMinWidth(this.lblDiscountValue, this.lblDiscountValue.Font);
            if (this.lblTaxValue != null)
                EnsureCartTotalValueMinWidth(this.lblTaxValue, this.lblTaxValue.Font);
            if (this.lblGrandValue != null)
                EnsureCartTotalValueMinWidth(this.lblGrandValue, this.lblGrandValue.Font);
        }
        /// <summary>
        /// Sets a row to an absolute height that fits both labels. Height is the largest of a
        /// density baseline (18 short, 28 otherwise) and each label's measured text height plus its
        /// vertical padding plus pad. If the baseline is 28 and the sample amount measures 25 px
        /// with no padding and pad 6, the row is 31 px tall.
        /// </summary>
        private void SetCartTotalRowHeight(int row, System.Windows.Forms.Label left, System.Windows.Forms.Label right, int pad)
        {
            if (row < 0 || row >= this.tableLayoutTotals.RowStyles.Count) return;
            int needed = this.DensityPx(this.IsShortPosLayout() ? 18 : 28);
            try
            {
                // An empty caption is measured as "X" so the row still gets one line's height. The
                // value side always measures the sample amount, not its current text.
                if (left?.Font != null)
                    needed = System.Math.Max(
                        needed,
                        System.Windows.Forms.TextRenderer.MeasureText(string.IsNullOrEmpty(left.Text) ? "X" : left.Text, left.Font).Height + left.Padding.Vertical + pad);
                if (right?.Font != null)
                    needed = System.Math.Max(
                        needed,
                        System.Windows.Forms.TextRenderer.MeasureText("₺9 999 999,00", right.Font).Height + right.Padding.Vertical + pad);
            }
            catch { }
            this.tableLayoutTotals.RowStyles[row].SizeType = System.Windows.Forms.SizeType.Absolute;
            this.tableLayoutTotals.RowStyles[row].Height = needed;
        }
        /// <summary>
        /// Keeps the form's minimum size and bounds inside its screen's working area. Any exception
        /// is swallowed.
        /// </summary>
        private void EnsureFormFitsWorkingArea()
        {
            try
            {
                var wa = System.Windows.Forms.Screen.FromControl(this).WorkingArea;
                if (wa.Width <= 0 || wa.Height <= 0) return;
                // The current minimum size is used, or 1100×700 if unset. It is capped to the
                // working area, raised to at least 640×480, then capped again. On a 1024×600 area
                // with no minimum set, the result is 1024×600.
                int minW = System.Math.Min(this.MinimumSize.Width > 0 ? this.MinimumSize.Width : 1100, wa.Width);
                int minH = System.Math.Min(this.MinimumSize.Height > 0 ? this.MinimumSize.Height : 700, wa.Height);
                this.MinimumSize = new System.Drawing.Size(System.Math.Min(wa.Width, System.Math.Max(640, minW)), System.Math.Min(wa.Height, System.Math.Max(480, minH)));
                // A maximized window only gets its minimum size adjusted. Its bounds are left to
                // the system.
                if (this.WindowState == System.Windows.Forms.FormWindowState.Maximized) return;
                var b = this.Bounds;
                // The window is first shrunk to fit, then moved left/up if it runs past the right
                // or bottom edge, then right/down if it starts before the left or top edge.
                if (b.Width > wa.Width) b.Width = wa.Width;
                if (b.Height > wa.Height) b.Height = wa.Height;
                if (b.Right > wa.Right) b.X = wa.Right - b.Width;
                if (b.Bottom > wa.Bottom) b.Y = wa.Bottom - b.Height;
                if (b.X < wa.X) b.X = wa.X;
                if (b.Y < wa.Y) b.Y = wa.Y;
                this.Bounds = b;
            }
            catch { }
        }
        /// <summary>
        /// Applies font, colour, alignment and fill docking to one totals label. A null or empty
        /// text keeps the existing text, which is how the value labels are styled without losing
        /// their amounts.
        /// </summary>
        private static void StyleCartTotalLabel(System.Windows.Forms.Label lbl, string text, System.Drawing.Font font,
            System.Drawing.Color fore, System.Drawing.ContentAlignment align, System.Nullable<System.Drawing.Color> back)
        {
            if (!string.IsNullOrEmpty(text))
                lbl.Text = text;
            lbl.AutoSize = false;
            lbl.Dock = System.Windows.Forms.DockStyle.Fill;
            lbl.Font = font;
            lbl.ForeColor = fore;
            lbl.TextAlign = align;
            // When a background is given, the margin is removed so the coloured background meets
            // the next cell with no gap.
            if (back != null)
            {
                lbl.BackColor = back.Value;
                lbl.Margin = System.Windows.Forms.Padding.Empty;
            }
        }
        /// <summary>
        /// Gives each POS action, payment, footer and header button its fill and text colour, then
        /// sets single-line, centred text on the buttons whose captions must not wrap.
        /// </summary>
        private void ApplyPosTouchFeedback()
        {
            ApplyTouchColoredFlat(btnActionCustomer, PosCustomerBlue, System.Drawing.Color.White);
            ApplyTouchColoredFlat(btnRightQuickDayEnd, PosAccentGreen, System.Drawing.Color.White);
            ApplyTouchColoredFlat(btnActionHold, PosSlateBlue, System.Drawing.Color.White);
            ApplyTouchColoredFlat(btnActionCustomerCollection, PosCollectionPurple, System.Drawing.Color.White);
            foreach (DevExpress.XtraEditors.SimpleButton customerActionBtn in new[] { btnActionCustomer, btnActionHold, btnActionCustomerCollection, btnRightQuickDayEnd })
            {
                if (customerActionBtn is null)
                    continue;
                // In DevExpress appearances, TextOptions only take effect once UseTextOptions is
                // true, so that flag is set along with the wrap and alignment settings.
                customerActionBtn.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
                customerActionBtn.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
                customerActionBtn.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
                customerActionBtn.Appearance.Options.UseTextOptions = true;
            }
            ApplyTouchColoredFlat(btnPayCash, PosPayCash, System.Drawing.Color.White);
            ApplyTouchColoredFlat(btnPayCard, PosPayCard, System.Drawing.Color.White);
            ApplyTouchColoredFlat(btnPayPartial, PosPayPartial, System.Drawing.Color.White);
            ApplyTouchColoredFlat(btnPayCredit, PosPayCredit, System.Drawing.Color.White);
            ApplyTouchColoredFlat(btnPayMeal, PosPayMeal, System.Drawing.Color.White);
            if (btnPayMeal != null)
            {
                btnPayMeal.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
                btnPayMeal.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
                btnPayMeal.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
                btnPayMeal.Appearance.Options.UseTextOptions = true;
            }
            ApplyTouchInvoiceButton(btnInvoice);
            ApplyTouchColoredFlat(btnBarcodeSearch, PosBarcodeSearch, System.Drawing.Color.White);
            ApplyTouchColoredFlat(btnClearCart, PosClearCartBlue, System.Drawing.Color.White);
            ApplyTouchColoredFlat(btnCancelReceipt, PosReceiptCancel, System.Drawing.Color.White);
            // The clear-cart and cancel-receipt buttons get the same no-wrap, centred text as the
            // customer action buttons. Null buttons are skipped.
            foreach (var cartFooterClear in new DevExpress.XtraEditors.SimpleButton[] { btnClearCart, btnCancelReceipt })
            {
                if (cartFooterClear is null)
                    continue;
                cartFooterClear.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
                cartFooterClear.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
                cartFooterClear.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
                cartFooterClear.Appearance.Options.UseTextOptions = true;
            }
            ApplyTouchColoredFlat(btnHeaderClose, PosClearDanger, System.Drawing.Color.White);
            ApplyTouchLightChrome(btnHeaderCloudConnection, System.Drawing.Color.FromArgb(240, 248, 255),
                System.Drawing.Color.FromArgb(25, 118, 210));
            ApplyTouchLightChrome(btnHeaderSettings, System.Drawing.Color.White, System.Drawing.Color.FromArgb(56, 60, 70));
            ApplyFiscalOnlineHeaderChrome();
        }
    }
}
