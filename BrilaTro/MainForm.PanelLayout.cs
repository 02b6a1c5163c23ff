/*
 * Fits the point-of-sale main form's panels to the current window. It sizes the cart grid's fonts,
 * heights and column widths, the basket strip row, and the three main columns. It also fills the
 * right-hand column with its quick actions, numpad and payment grid. Density comes from
 * IsVeryCompactPosLayout, IsCompactPosLayout, IsShortPosLayout and the PosLayout profile, and
 * smaller modes pick smaller fonts, paddings and heights. Cart widths are measured from sample
 * text in the fonts just assigned, so fonts must be set before widths are computed and passed to
 * CartFluidLayout. Most methods wrap their changes in SuspendLayout and ResumeLayout(false), so
 * the relayout happens on a later pass.
 */
using DevExpress.XtraEditors;
using BrilaTro.Services;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrilaTro
{
    public partial class MainForm : XtraForm, IMessageFilter
    {
        /// <summary>
        /// Restyles gridCart in one pass. It sets fonts and heights, measures sample text in those
        /// fonts to get column widths, and lets CartFluidLayout turn the widths into a plan for the
        /// grid. It then sets header texts, alignment and padding and reapplies every row's height.
        /// _cartSizedForWidth records the grid client width this pass ran at.
        /// </summary>
        private void AdaptTouchCartColumnsCore()
        {
            // With no grid or no columns there is nothing to style or measure.
            if (gridCart == null || gridCart.Columns.Count == 0) return;
            try
            {
                // Returns the column's own font, or the grid default when the column is missing or
                // has no font of its own. It reads the fonts at call time, so the width
                // measurements below see the fonts assigned a few lines earlier.
                Font FontOf(string name)
                {
                    if (!gridCart.Columns.Contains(name)) return gridCart.DefaultCellStyle.Font;
                    return gridCart.Columns[name].DefaultCellStyle.Font
                           ?? gridCart.DefaultCellStyle.Font;
                }

                // In every size table below shortWin is tested first, so a short window overrides
                // both compact flags.
                bool veryCompact = IsVeryCompactPosLayout();
                bool compact = IsCompactPosLayout();
                bool shortWin = IsShortPosLayout();

                // Grid auto-sizing is turned off so the explicit widths and heights set below are
                // not recalculated by the grid.
                gridCart.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                gridCart.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
                gridCart.AllowUserToResizeRows = false;
                gridCart.ScrollBars = ScrollBars.Vertical;

                int rowHeight = GetCartRowHeightPx();
                // The header height steps 22, 24, 28 or 32 for short, very compact, compact and
                // normal, passed through DensityPx.
                int headerHeight = DensityPx(shortWin ? 22 : (veryCompact ? 24 : (compact ? 28 : 32)));
                // Tight modes drop vertical cell padding to 0 so text fits the smaller rows.
                int vPad = (shortWin || veryCompact) ? 0 : 4;

                gridCart.DefaultCellStyle.Padding = new Padding(2, vPad, 2, vPad);
                gridCart.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
                gridCart.RowTemplate.Height = rowHeight;
                // The minimum row height never goes below 18, even if GetCartRowHeightPx returns
                // less.
                gridCart.RowTemplate.MinimumHeight = Math.Max(18, rowHeight);
                // The header height is assigned only when it differs, so an unchanged value causes
                // no header resize.
                if (gridCart.ColumnHeadersHeight != headerHeight)
                    gridCart.ColumnHeadersHeight = headerHeight;

                // The sizes follow the same order as the header height. In compact mode, for
                // example, body and price are 10, quantity is 11 and header is 9.
                float bodyFsz = shortWin ? 8.5f : (veryCompact ? 9f : (compact ? 10f : 11f));
                float priceFsz = shortWin ? 8.5f : (veryCompact ? 9f : (compact ? 10f : 11f));
                float qtyFsz = shortWin ? 9f : (veryCompact ? 10f : (compact ? 11f : 12f));
                float headerFsz = shortWin ? 7.5f : (veryCompact ? 8f : (compact ? 9f : 10f));

                // These fonts must be in place before the width block, because FontOf and the
                // header measurement read them.
                gridCart.DefaultCellStyle.Font = MakeUiFont("Segoe UI", bodyFsz, FontStyle.Regular);
                gridCart.ColumnHeadersDefaultCellStyle.Font = MakeUiFont("Segoe UI Semibold", headerFsz, FontStyle.Bold);
                if (gridCart.Columns.Contains("ColProduct"))
                    gridCart.Columns["ColProduct"].DefaultCellStyle.Font = MakeUiFont("Segoe UI Semibold", bodyFsz, FontStyle.Bold);
                if (gridCart.Columns.Contains("ColPrice"))
                    gridCart.Columns["ColPrice"].DefaultCellStyle.Font = MakeUiFont("Segoe UI", priceFsz, FontStyle.Regular);
                if (gridCart.Columns.Contains("ColLine"))
                    gridCart.Columns["ColLine"].DefaultCellStyle.Font = MakeUiFont("Segoe UI Semibold", priceFsz, FontStyle.Bold);
                if (gridCart.Columns.Contains("ColQty"))
                {
                    var qtyCol = gridCart.Columns["ColQty"];
                    qtyCol.DefaultCellStyle.Font = MakeUiFont("Segoe UI Semibold", qtyFsz, FontStyle.Bold);
                    // This quantity padding is replaced after Apply by the qPad padding further
                    // down.
                    qtyCol.DefaultCellStyle.Padding = new Padding(1, vPad, 1, vPad);
                }

                // The action fonts use the looser flag (very compact or compact), so they shrink
                // in both compact modes.
                EnsureCartActionFonts(veryCompact || compact);

                int gridW = CartGridDisplayWidth();

                // Genişlik ÖLÇÜLEN İÇERİĞE göre verilir: her kolon metin genişliği + pay kadar.
                int lineW, priceWc, minusW, plusW, deleteW;
                {
                    // The line-total width is the larger of a floor and the measured width of the
                    // sample "₺9.999,00" plus slack. For example, in very compact mode a 70 px
                    // sample gives max(DpiPx(68), 70 + DpiPx(8)).
                    int lineMin = DpiPx(veryCompact ? 68 : 92);
                    lineW = Math.Max(lineMin, System.Windows.Forms.TextRenderer.MeasureText("₺9.999,00", FontOf("ColLine")).Width + DpiPx(veryCompact ? 8 : 14));
                    int priceMin = DpiPx(veryCompact ? 58 : 78);
                    priceWc = Math.Max(priceMin, System.Windows.Forms.TextRenderer.MeasureText("₺9.999,00", FontOf("ColPrice")).Width + DpiPx(veryCompact ? 6 : 12));
                    // Minus and plus share one button width. Delete is wider and follows the same
                    // density steps.
                    int btnW = DensityPx(shortWin || veryCompact ? 26 : (compact ? 28 : 30));
                    minusW = plusW = btnW;
                    deleteW = DensityPx(shortWin || veryCompact ? 50 : (compact ? 55 : 60));
                }

                // The thumbnail width is computed in every mode, but the thumbnail is requested
                // only through PreferThumb below.
                int thumbW = DensityPx(veryCompact ? 28 : 40);
                var hf = gridCart.ColumnHeadersDefaultCellStyle.Font
                         ?? new Font("Segoe UI Semibold", headerFsz, FontStyle.Bold, GraphicsUnit.Point);
                // The quantity column must fit both its header "Miktar" and a sample cell "15,950
                // kg", with a density floor on top. If the header measures 50 px and the cell 80
                // px in normal mode, qtyW = max(DpiPx(92), max(50+DpiPx(12), 80+DpiPx(16))).
                int qtyHeaderW = System.Windows.Forms.TextRenderer.MeasureText("Miktar", hf).Width + DpiPx(veryCompact ? 8 : 12);
                // Birim: başlık "Birim" + en geniş değer ("Kilogram") sığsın.
                int unitHeaderW = System.Windows.Forms.TextRenderer.MeasureText("Birim", hf).Width + DpiPx(veryCompact ? 8 : 12);
                int unitCellW = System.Windows.Forms.TextRenderer.MeasureText("Kilogram", FontOf("ColUnit")).Width + DpiPx(veryCompact ? 8 : 12);
                // The unit width is the widest of the floor, the header text and the "Kilogram"
                // cell text.
                int unitW = Math.Max(DpiPx(veryCompact ? 52 : 64), Math.Max(unitHeaderW, unitCellW));
                int qtyCellW = System.Windows.Forms.TextRenderer.MeasureText("15,950 kg", FontOf("ColQty")).Width + DpiPx(veryCompact ? 10 : 16);
                int qtyW = Math.Max(DpiPx(veryCompact ? 72 : (compact ? 82 : 92)), Math.Max(qtyHeaderW, qtyCellW));

                // Every measured width goes to the layout planner together with the displayed grid
                // width and a product column minimum of DpiPx(64). The thumbnail is preferred only
                // outside short and very compact modes, and the price column is always preferred.
                var plan = CartFluidLayout.Compute(new CartFluidLayout.Spec
                {
                    DisplayWidth = gridW,
                    PriceWidth = priceWc,
                    LineWidth = lineW,
                    QtyWidth = qtyW,
                    UnitWidth = unitW,
                    MinusWidth = minusW,
                    PlusWidth = plusW,
                    DeleteWidth = deleteW,
                    ThumbWidth = thumbW,
                    ProductMinimum = DpiPx(64),
                    PreferThumb = !shortWin && !veryCompact,
                    PreferPrice = true,
                });
                // Apply writes the computed plan onto the grid's columns. The per-column styling
                // below runs after it.
                CartFluidLayout.Apply(gridCart, plan);
                _cartSizedForWidth = gridCart.ClientSize.Width;

                // After Apply, the quantity column is centred with no wrapping. Its horizontal
                // padding is 2 in very compact mode and 4 otherwise.
                if (gridCart.Columns.Contains("ColQty"))
                {
                    var col = gridCart.Columns["ColQty"];
                    col.HeaderText = "Miktar";
                    col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                    col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                    col.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
                    int qPad = veryCompact ? 2 : 4;
                    col.DefaultCellStyle.Padding = new Padding(qPad, vPad, qPad, vPad);
                }
                if (gridCart.Columns.Contains("ColProduct"))
                {
                    var col = gridCart.Columns["ColProduct"];
                    col.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
                    col.DefaultCellStyle.Padding = new Padding(2, vPad, 2, vPad);
                }
                // Money columns are right-aligned in header and cells, with 4 px right padding so
                // figures do not touch the border.
                if (gridCart.Columns.Contains("ColLine"))
                {
                    var col = gridCart.Columns["ColLine"];
                    col.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
                    col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    col.DefaultCellStyle.Padding = new Padding(2, vPad, 4, vPad);
                    col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
                if (gridCart.Columns.Contains("ColPrice"))
                {
                    var col = gridCart.Columns["ColPrice"];
                    col.HeaderText = "Fiyat";
                    col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                    col.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
                    col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    col.DefaultCellStyle.Padding = new Padding(2, vPad, 4, vPad);
                }
                if (gridCart.Columns.Contains("ColUnit"))
                {
                    var col = gridCart.Columns["ColUnit"];
                    col.HeaderText = "Birim";
                    col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                    col.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
                    col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                    col.DefaultCellStyle.Padding = new Padding(2, vPad, 2, vPad);
                }

                // RowTemplate affects only rows added later, so existing rows get their height
                // reapplied here.
                foreach (DataGridViewRow row in gridCart.Rows)
                    ApplyCartRowHeight(row);
            }
            catch { }
        }

        /// <summary>
        /// Keeps two cached fonts for the cart action buttons. Each is recreated only when its
        /// wanted size changes by more than 0.1 pt, and the previous font is disposed. For example,
        /// going from normal to compact takes plus from 13 to 11 and delete from 14 to 11. A short
        /// window uses 10 for both, whatever the compact argument says.
        /// </summary>
        private void EnsureCartActionFonts(bool compact)
        {
            bool shortWin = IsShortPosLayout();
            float plusSize = shortWin ? 10f : (compact ? 11f : 13f);
            float deleteSize = shortWin ? 10f : (compact ? 11f : 14f);
            // Float sizes are compared with a tolerance, so a font whose size differs only by
            // rounding is kept.
            if (_cartActionFontPlus == null || Math.Abs(_cartActionFontPlus.Size - plusSize) > 0.1f)
            {
                _cartActionFontPlus?.Dispose();
                _cartActionFontPlus = MakeUiFont("Segoe UI Semibold", plusSize, FontStyle.Bold);
            }
            if (_cartActionFontDelete == null || Math.Abs(_cartActionFontDelete.Size - deleteSize) > 0.1f)
            {
                _cartActionFontDelete?.Dispose();
                _cartActionFontDelete = MakeUiFont("Segoe UI Semibold", deleteSize, FontStyle.Bold);
            }
        }

        /// <summary>
        /// Does nothing until the basket strip has been prepared. The strip's row height is set
        /// only when that row is Absolute, because a Percent row reads Height as a percentage.
        /// </summary>
        private void AdaptBasketStripHeight()
        {
            if (tableLayoutCenter == null || !_posBasketStripPrepared)
                return;
            // A missing strip gives -1, which fails the range check below, so no row is touched.
            int row = _panelBasketStrip != null ? tableLayoutCenter.GetRow(_panelBasketStrip) : -1;
            if (row >= 0 && row < tableLayoutCenter.RowStyles.Count && tableLayoutCenter.RowStyles[row].SizeType == SizeType.Absolute)
                tableLayoutCenter.RowStyles[row].Height = PosLayout.BasketStripHeight;
            // The digital total row is adapted on every call, even when the strip row was not
            // changed.
            AdaptDigitalTotalRow();
            if (_panelBasketStrip != null)
                _panelBasketStrip.Margin = new Padding(0, 0, 0, PosLayout.IsShortWindow ? 4 : 8);
        }

        /// <summary>
        /// Splits tableLayoutMain's inner width into left, centre and right columns. The method
        /// returns early when the table has fewer than three column styles.
        /// </summary>
        private void AdaptMainColumnsToClientWidth()
        {
            if (tableLayoutMain == null || tableLayoutMain.ColumnStyles.Count < 3)
                return;

            var l = PosLayout;
            tableLayoutMain.SuspendLayout();
            // Inner width excludes the table's horizontal padding. A value of 0 or less, for
            // example before the first sizing, falls through to the percent profile.
            int innerW = tableLayoutMain.ClientSize.Width - tableLayoutMain.Padding.Horizontal;
            // Only windows narrower than 1250 px pin absolute widths; wider ones use
            // the shared percent profile.
            if (innerW < 1250 && innerW > 0)
            {
                // Right and centre are taken from the profile percents and clamped to 230–300 and
                // 330–560. Left gets what remains. For example, innerW = 700 with percents giving
                // 175 and 315 yields right 230, centre 330 and left 140.
                int right = Math.Max(230, Math.Min(300, (int)(innerW * l.RightColPercent / 100f)));
                int center = Math.Max(330, Math.Min(560, (int)(innerW * l.CenterColPercent / 100f)));
                int left = innerW - right - center;
                // Sol kolon 200 px'in altına düşerse eksik önce merkezden, sonra sağdan alınır.
                if (left < 200)
                {
                    int need = 200 - left;
                    // Centre gives up width only down to 300, and right then only down to 210.
                    // Continuing the 700 px example: need 60, centre gives 30 to reach 300, right
                    // gives 20 and is held at 210, so left becomes 190.
                    int fromCenter = Math.Min(need, Math.Max(0, center - 300));
                    center -= fromCenter; need -= fromCenter;
                    if (need > 0)
                        right = Math.Max(210, right - need);
                    left = innerW - right - center;
                }
                // Column 0 is also floored at 160 px when it is pinned.
                tableLayoutMain.ColumnStyles[0].SizeType = SizeType.Absolute;
                tableLayoutMain.ColumnStyles[0].Width = Math.Max(160, left);
                tableLayoutMain.ColumnStyles[1].SizeType = SizeType.Absolute;
                tableLayoutMain.ColumnStyles[1].Width = center;
                tableLayoutMain.ColumnStyles[2].SizeType = SizeType.Absolute;
                tableLayoutMain.ColumnStyles[2].Width = right;
            }
            else
            {
                // Wide windows, and an unmeasured table, use the profile percents directly.
                tableLayoutMain.ColumnStyles[0].SizeType = SizeType.Percent;
                tableLayoutMain.ColumnStyles[0].Width = l.LeftColPercent;
                tableLayoutMain.ColumnStyles[1].SizeType = SizeType.Percent;
                tableLayoutMain.ColumnStyles[1].Width = l.CenterColPercent;
                tableLayoutMain.ColumnStyles[2].SizeType = SizeType.Percent;
                tableLayoutMain.ColumnStyles[2].Width = l.RightColPercent;
            }
            // ResumeLayout(false) leaves the relayout to the next layout pass.
            tableLayoutMain.ResumeLayout(false);
        }

        /// <summary>
        /// Sağ kolonu üç satıra sabitler: 0 — Hızlı İşlemler, 1 — Numpad,
        /// 2 — Ödeme Sistemleri.
        /// </summary>
        private void EnsureOperationHostRow()
        {
            if (tableLayoutRightRoot == null)
                return;
            // Rows are only normalized when RowCount is not 3. Added styles start at 33.33
            // percent, extra styles are dropped, and the three known children are moved into rows
            // 0, 1 and 2.
            if (tableLayoutRightRoot.RowCount != 3)
            {
                tableLayoutRightRoot.SuspendLayout();
                tableLayoutRightRoot.RowCount = 3;
                while (tableLayoutRightRoot.RowStyles.Count < 3)
                    tableLayoutRightRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33f));
                while (tableLayoutRightRoot.RowStyles.Count > 3)
                    tableLayoutRightRoot.RowStyles.RemoveAt(tableLayoutRightRoot.RowStyles.Count - 1);
                if (tableLayoutRightQuick != null)
                    tableLayoutRightRoot.SetCellPosition(tableLayoutRightQuick, new TableLayoutPanelCellPosition(0, 0));
                if (panelRightNumpadHost != null)
                    tableLayoutRightRoot.SetCellPosition(panelRightNumpadHost, new TableLayoutPanelCellPosition(0, 1));
                if (tableLayoutRightPayments != null)
                    tableLayoutRightRoot.SetCellPosition(tableLayoutRightPayments, new TableLayoutPanelCellPosition(0, 2));
                tableLayoutRightRoot.ResumeLayout(false);
            }
        }

        /// <summary>Sağ kök tablonun iç yüksekliği; tablo henüz ölçülmemişse kart
        /// panelinden (yoksa formdan) türetilir.</summary>
        private int MeasureRightRootInnerHeight()
        {
            // The root's own client height is used only once it is at least 240, which is taken to
            // mean it has been laid out. Otherwise the card panel's height is used, or the form's
            // when there is no card, minus both paddings. The result is never below 160. For
            // example, a root client height of 600 with padding 8 gives 592.
            int rootPad = tableLayoutRightRoot != null ? tableLayoutRightRoot.Padding.Vertical : 0;
            int rootClient = tableLayoutRightRoot != null ? tableLayoutRightRoot.ClientSize.Height : 0;
            if (rootClient >= 240)
                return Math.Max(160, rootClient - rootPad);
            int clientH = panelRightCard != null ? panelRightCard.ClientSize.Height : ClientSize.Height;
            int panelPad = panelRightCard != null ? panelRightCard.Padding.Vertical : 0;
            return Math.Max(160, clientH - panelPad - rootPad);
        }

        /// <summary>İşlem satırı yüksekliği; kısa pencerede daha az ayrılır.</summary>
        private static int OperationSlotHeight(bool shortWindow) => shortWindow ? 68 : 84;

        private void LockOperationSlotHeight(int opH, int payH, int numpadH)
        {
        }

        /// <summary>
        /// Ignores an index outside the row styles. Otherwise it pins that row to Absolute with a
        /// height of at least 1.
        /// </summary>
        private void SetRightRootRow(int index, int height)
        {
            if (tableLayoutRightRoot == null || index < 0 || index >= tableLayoutRightRoot.RowStyles.Count)
                return;
            tableLayoutRightRoot.RowStyles[index].SizeType = SizeType.Absolute;
            tableLayoutRightRoot.RowStyles[index].Height = Math.Max(1, height);
        }

        /// <summary>
        /// Sets the right column's rows for the current height. Quick actions get a fixed row, and
        /// numpad and payments split the rest 55 to 45 percent. Then the pin pad, payment grid and
        /// padding are set, and the fit passes run.
        /// </summary>
        private void AdaptRightPanelToClientHeight()
        {
            // Önce host satırı sabit sayıya (3) garanti edilir.
            EnsureOperationHostRow();

            if (tableLayoutRightRoot == null || tableLayoutRightRoot.RowStyles.Count < 3)
                return;
            var l = PosLayout;
            bool shortRight = l.IsShortWindow;
            int clientHeight = ClientSize.Height;
            bool veryCompact = IsVeryCompactPosLayout();
            // The quick-action row is 54 in short windows, 56 in very compact mode, 70 when the
            // form is at least 1000 px tall, and 62 otherwise.
            float quickH = shortRight ? 54f : (veryCompact ? 56f : (clientHeight >= 1000 ? 70f : 62f));

            tableLayoutRightRoot.SuspendLayout();
            // Styles are padded or trimmed to three here on every call, because
            // EnsureOperationHostRow normalizes them only when RowCount differs from 3.
            tableLayoutRightRoot.RowCount = 3;
            while (tableLayoutRightRoot.RowStyles.Count < 3)
                tableLayoutRightRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33f));
            while (tableLayoutRightRoot.RowStyles.Count > 3)
                tableLayoutRightRoot.RowStyles.RemoveAt(tableLayoutRightRoot.RowStyles.Count - 1);
            tableLayoutRightRoot.RowStyles[0].SizeType = SizeType.Absolute;
            tableLayoutRightRoot.RowStyles[0].Height = quickH;
            // NUMPAD ve ÖDEME yüzdeli: 55/45.
            tableLayoutRightRoot.RowStyles[1].SizeType = SizeType.Percent;
            tableLayoutRightRoot.RowStyles[1].Height = 55f;
            tableLayoutRightRoot.RowStyles[2].SizeType = SizeType.Percent;
            tableLayoutRightRoot.RowStyles[2].Height = 45f;
            tableLayoutRightRoot.ResumeLayout(false);

            // Pin pad control row heights.
            if (_tableLayoutPinPadCombined != null && _tableLayoutPinPadCombined.RowStyles.Count >= 2)
            {
                _tableLayoutPinPadCombined.RowStyles[0].SizeType = SizeType.Absolute;
                _tableLayoutPinPadCombined.RowStyles[0].Height = shortRight ? 104f : 116f;
                _tableLayoutPinPadCombined.RowStyles[1].SizeType = SizeType.Percent;
                _tableLayoutPinPadCombined.RowStyles[1].Height = 100f;
            }

            // AdaptPaymentButtonsLayout sets four rows at 25 percent each. Outside short windows
            // the loop below again shares 100 percent equally, so 4 rows still get 25 each.
            AdaptPaymentButtonsLayout(shortRight);

            // tableLayoutRightPayments'ın AutoSize özelliği kapalı tutulur; tablo hücresini
            // Fill ile doldurur, butonlar bütçe dışı büyümez.
            if (tableLayoutRightPayments != null)
            {
                // With AutoSize off and Dock Fill, the payment grid is bounded by its table cell,
                // and its percent rows divide that cell.
                tableLayoutRightPayments.AutoSize = false;
                tableLayoutRightPayments.Dock = DockStyle.Fill;
                int pRows = tableLayoutRightPayments.RowStyles.Count;
                if (!shortRight)
                {
                    float pRowH = pRows > 0 ? 100f / pRows : 25f;
                    for (int i = 0; i < pRows; i++)
                    {
                        tableLayoutRightPayments.RowStyles[i].SizeType = SizeType.Percent;
                        tableLayoutRightPayments.RowStyles[i].Height = pRowH;
                    }
                }
            }

            // The side padding is PanelPadding minus 2, but never below 4. Top and bottom padding
            // shrink in short windows.
            if (panelRightNumpadHost != null)
                panelRightNumpadHost.Padding = new Padding(Math.Max(4, l.PanelPadding - 2),
                    shortRight ? 2 : 4,
                    Math.Max(4, l.PanelPadding - 2),
                    shortRight ? 2 : 6);

            // These fit passes run after all row heights above are set. The touch-minimum pass can
            // still raise Absolute rows that are too low.
            EnsureRightPanelTouchMinimums();
            AdaptRightPanelButtonTextFit();
            LayoutRightQuickActionGrid();
            AdaptNumpadChromeForSize();
            EnsureNumpadCellsFit();
        }

        /// <summary>
        /// Lays out the seven payment buttons on a 4×4 grid and applies their
        /// colours and fonts.
        /// </summary>
        private void AdaptPaymentButtonsLayout(bool compactGrid)
        {
            // Nothing to lay out until all payment buttons exist.
            if (tableLayoutRightPayments == null || btnPayCash == null || btnPayCard == null
                || btnPayPartial == null || btnPayCredit == null || btnInvoice == null
                || btnPayMeal == null || btnServiceFee == null)
                return;

            // Ensure the meal and service-fee buttons are children of the payment grid.
            if (!tableLayoutRightPayments.Controls.Contains(btnPayMeal))
                tableLayoutRightPayments.Controls.Add(btnPayMeal);
            // Both buttons are added to the grid only if absent, so repeated calls do not add them
            // twice.
            if (!tableLayoutRightPayments.Controls.Contains(btnServiceFee))
                tableLayoutRightPayments.Controls.Add(btnServiceFee);

            // Existing column styles are forced to Percent as well, so the grid is always four
            // equal 25 percent columns.
            tableLayoutRightPayments.ColumnCount = 4;
            while (tableLayoutRightPayments.ColumnStyles.Count < 4)
                tableLayoutRightPayments.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            for (int i = 0; i < 4; i++)
            {
                tableLayoutRightPayments.ColumnStyles[i].SizeType = SizeType.Percent;
                tableLayoutRightPayments.ColumnStyles[i].Width = 25F;
            }

            tableLayoutRightPayments.SuspendLayout();
            // Ödeme ızgarası her pencerede 4 satır.
            tableLayoutRightPayments.RowCount = 4;
            while (tableLayoutRightPayments.RowStyles.Count < 4)
                tableLayoutRightPayments.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
            while (tableLayoutRightPayments.RowStyles.Count > 4)
                tableLayoutRightPayments.RowStyles.RemoveAt(tableLayoutRightPayments.RowStyles.Count - 1);
            for (int i = 0; i < 4; i++)
            {
                tableLayoutRightPayments.RowStyles[i].SizeType = SizeType.Percent;
                tableLayoutRightPayments.RowStyles[i].Height = 25F;
            }

            // Rows: Cash; Card; Credit, Meal, Service fee; Split, Invoice.
            tableLayoutRightPayments.SetColumnSpan(btnPayCash, 4);
            // Cash and card each span all four columns in rows 0 and 1. In row 2, credit takes
            // columns 0–1, meal column 2 and service fee column 3. In row 3, partial takes columns
            // 0–1 and invoice columns 2–3.
            tableLayoutRightPayments.SetColumnSpan(btnPayCard, 4);
            tableLayoutRightPayments.SetColumnSpan(btnPayCredit, 2);
            tableLayoutRightPayments.SetColumnSpan(btnPayMeal, 1);
            tableLayoutRightPayments.SetColumnSpan(btnServiceFee, 1);
            tableLayoutRightPayments.SetColumnSpan(btnInvoice, 2);
            tableLayoutRightPayments.SetColumnSpan(btnPayPartial, 2);

            tableLayoutRightPayments.SetCellPosition(btnPayCash, new TableLayoutPanelCellPosition(0, 0));
            tableLayoutRightPayments.SetCellPosition(btnPayCard, new TableLayoutPanelCellPosition(0, 1));
            tableLayoutRightPayments.SetCellPosition(btnPayCredit, new TableLayoutPanelCellPosition(0, 2));
            tableLayoutRightPayments.SetCellPosition(btnPayMeal, new TableLayoutPanelCellPosition(2, 2));
            tableLayoutRightPayments.SetCellPosition(btnServiceFee, new TableLayoutPanelCellPosition(3, 2));
            tableLayoutRightPayments.SetCellPosition(btnPayPartial, new TableLayoutPanelCellPosition(0, 3));
            tableLayoutRightPayments.SetCellPosition(btnInvoice, new TableLayoutPanelCellPosition(2, 3));

            // Margins are set only on edges that face another button. Gaps appear between
            // neighbours while the outer edges stay flush. The gap is 2 in short windows and 3
            // otherwise.
            int marginPx = PosLayout.IsShortWindow ? 2 : 3;
            btnPayCash.Margin = new Padding(0, 0, 0, marginPx);
            btnPayCard.Margin = new Padding(0, 0, 0, marginPx);
            btnPayCredit.Margin = new Padding(0, 0, marginPx, marginPx);
            btnPayMeal.Margin = new Padding(marginPx, 0, marginPx, marginPx);
            btnServiceFee.Margin = new Padding(0, 0, 0, marginPx);
            btnPayPartial.Margin = new Padding(0, 0, marginPx, 0);
            btnInvoice.Margin = new Padding(marginPx, 0, 0, 0);

            // Each button's Use flags are switched on so its own colour, font and white text are
            // used in place of the default look. The full-width cash and card buttons use 11.5 pt
            // and the others 11 pt.
            btnPayCash.Appearance.BackColor = Color.FromArgb(46, 125, 50);
            btnPayCash.Appearance.Font = new Font("Segoe UI Semibold", 11.5f, FontStyle.Bold);
            btnPayCash.Appearance.ForeColor = Color.White;
            btnPayCash.Appearance.Options.UseBackColor = true;
            btnPayCash.Appearance.Options.UseFont = true;
            btnPayCash.Appearance.Options.UseForeColor = true;

            btnPayCard.Appearance.BackColor = Color.FromArgb(30, 136, 229);
            btnPayCard.Appearance.Font = new Font("Segoe UI Semibold", 11.5f, FontStyle.Bold);
            btnPayCard.Appearance.ForeColor = Color.White;
            btnPayCard.Appearance.Options.UseBackColor = true;
            btnPayCard.Appearance.Options.UseFont = true;
            btnPayCard.Appearance.Options.UseForeColor = true;

            btnPayCredit.Appearance.BackColor = Color.FromArgb(216, 27, 96);
            btnPayCredit.Appearance.Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold);
            btnPayCredit.Appearance.ForeColor = Color.White;
            btnPayCredit.Appearance.Options.UseBackColor = true;
            btnPayCredit.Appearance.Options.UseFont = true;
            btnPayCredit.Appearance.Options.UseForeColor = true;

            btnPayMeal.Appearance.BackColor = Color.FromArgb(103, 58, 183);
            btnPayMeal.Appearance.Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold);
            btnPayMeal.Appearance.ForeColor = Color.White;
            btnPayMeal.Appearance.Options.UseBackColor = true;
            btnPayMeal.Appearance.Options.UseFont = true;
            btnPayMeal.Appearance.Options.UseForeColor = true;
            // The service fee button's look is set by RefreshServiceFeeButton rather than here.
            RefreshServiceFeeButton();

            btnPayPartial.Appearance.BackColor = Color.FromArgb(245, 124, 0);
            btnPayPartial.Appearance.Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold);
            btnPayPartial.Appearance.ForeColor = Color.White;
            btnPayPartial.Appearance.Options.UseBackColor = true;
            btnPayPartial.Appearance.Options.UseFont = true;
            btnPayPartial.Appearance.Options.UseForeColor = true;

            btnInvoice.Appearance.BackColor = Color.FromArgb(120, 144, 156);
            btnInvoice.Appearance.Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold);
            btnInvoice.Appearance.ForeColor = Color.White;
            btnInvoice.Appearance.Options.UseBackColor = true;
            btnInvoice.Appearance.Options.UseFont = true;
            btnInvoice.Appearance.Options.UseForeColor = true;

            // Unlike the other layout methods, this one resumes with true, so the payment grid is
            // laid out at once.
            tableLayoutRightPayments.ResumeLayout(true);
        }

        /// <summary>
        /// Applies the touch-row minimum to the quick-action grid, the payment grid and the numpad
        /// host, including their nested tables.
        /// </summary>
        private void EnsureRightPanelTouchMinimums(int panelHeight = 0)
        {
            EnsureTouchRowMinimums(tableLayoutRightQuick);
            EnsureTouchRowMinimums(tableLayoutRightPayments);
            EnsureTouchRowMinimums(panelRightNumpadHost);
        }

        /// <summary>
        /// Fixed-height rows of the table layouts under <paramref name="root"/> are kept at least
        /// 40 design pixels high, so every button stays large enough to touch.
        /// </summary>
        private void EnsureTouchRowMinimums(Control root)
        {
            if (root == null) return;
            if (root is TableLayoutPanel table)
            {
                // The minimum is DpiPx(34) in short layouts and DpiPx(40) otherwise. Only Absolute
                // rows with a positive height below it are raised. Percent rows, and Absolute rows
                // of height 0, are left as they are.
                int min = IsShortPosLayout() ? DpiPx(34) : DpiPx(40);
                foreach (RowStyle rs in table.RowStyles)
                    if (rs.SizeType == SizeType.Absolute && rs.Height > 0f && rs.Height < min)
                        rs.Height = min;
            }
            // Recurses through every child that has children of its own, so nested table layouts
            // at any depth get the same minimum.
            foreach (Control c in root.Controls)
                if (c.HasChildren) EnsureTouchRowMinimums(c);
        }
    }
}
