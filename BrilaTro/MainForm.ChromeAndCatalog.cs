/*
 * Lays out the point-of-sale form's header buttons, selected-customer panel, product search row
 * and center rows so that fonts, padding and row heights follow the window's width and height, and
 * loads the product catalog from the local database into the sale grid. The layout methods read
 * the client size and the compact-layout checks, and they skip any container or control that is
 * null. Catalog loading builds a list of product DTOs in TryBuildCatalogSnapshot, either on the
 * calling thread or on a worker task, and passes it to ApplyCatalogSnapshotToUi on the UI thread;
 * a token raised on each reload lets only the newest snapshot take effect. FinishCatalogUiRefresh
 * then rebuilds the barcode index, the fast-sale groups and the category buttons, and either
 * requests a full grid refilter or updates the shown product cards in place. Each change to the
 * product search text restarts a debounce timer, and its tick requests the same group filter.
 */
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraLayout;
using DevExpress.LookAndFeel;
using DevExpress.XtraEditors;
using BrilaTro.Controls;
using BrilaTro.Forms;
using BrilaTro.Models;
using BrilaTro.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Dapper;

namespace BrilaTro
{
    public partial class MainForm : DevExpress.XtraEditors.XtraForm, IMessageFilter
    {
        /// <summary>
        /// Strips the older action buttons and the selected-customer panel out of the quick-action
        /// table, leaving only the two header buttons placed by PlaceHeaderActionButtons. Each
        /// removal checks for null and for membership first, so repeated calls do no harm. Layout
        /// is suspended for the whole change and resumed with false, so no layout pass runs on the
        /// in-between states.
        /// </summary>
        private void LayoutRightQuickActionGrid()
        {
            if (tableLayoutRightQuick == null)
                return;
            tableLayoutRightQuick.SuspendLayout();
            // AddRows lets Controls.Add place the header buttons without failing on a full table.
            // Once they are in place, the table goes back to FixedSize.
            tableLayoutRightQuick.GrowStyle = TableLayoutPanelGrowStyle.AddRows;
            if (btnActionCustomer != null && tableLayoutRightQuick.Controls.Contains(btnActionCustomer))
                tableLayoutRightQuick.Controls.Remove(btnActionCustomer);
            if (btnRightQuickDayEnd != null && tableLayoutRightQuick.Controls.Contains(btnRightQuickDayEnd))
                tableLayoutRightQuick.Controls.Remove(btnRightQuickDayEnd);
            if (btnActionHold != null && tableLayoutRightQuick.Controls.Contains(btnActionHold))
                tableLayoutRightQuick.Controls.Remove(btnActionHold);
            if (btnActionCustomerCollection != null && tableLayoutRightQuick.Controls.Contains(btnActionCustomerCollection))
                tableLayoutRightQuick.Controls.Remove(btnActionCustomerCollection);
            if (btnIade != null && tableLayoutRightQuick.Controls.Contains(btnIade))
                tableLayoutRightQuick.Controls.Remove(btnIade);
            if (btnGlobalDiscount != null && tableLayoutRightQuick.Controls.Contains(btnGlobalDiscount))
                tableLayoutRightQuick.Controls.Remove(btnGlobalDiscount);
            if (btnPriceView != null && tableLayoutRightQuick.Controls.Contains(btnPriceView))
                tableLayoutRightQuick.Controls.Remove(btnPriceView);
            if (btnChangePrice != null && tableLayoutRightQuick.Controls.Contains(btnChangePrice))
                tableLayoutRightQuick.Controls.Remove(btnChangePrice);
            // The panel is hidden as well as removed, so it stays hidden if some other container
            // adds it later.
            if (panelSelectedCustomer != null && tableLayoutRightQuick.Controls.Contains(panelSelectedCustomer))
            {
                tableLayoutRightQuick.Controls.Remove(panelSelectedCustomer);
                panelSelectedCustomer.Visible = false;
            }
            PlaceHeaderActionButtons();
            tableLayoutRightQuick.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            tableLayoutRightQuick.AutoSize = false;
            tableLayoutRightQuick.ResumeLayout(false);
            // Runs last. It only disposes any badge label left from an earlier call and does not
            // create a new one.
            EnsureHeaderCustomerBadge();
        }

        /// <summary>Fiyat Gör ve POS menüsü tamamen eşit 2 sütun.</summary>
        private void PlaceHeaderActionButtons()
        {
            if (tableLayoutRightQuick == null)
                return;
            // Both header buttons are created on the first call and reused afterwards, so their
            // Click handlers are attached only once.
            if (btnPosMenu == null)
            {
                btnPosMenu = new PremiumMenuButton();
                btnPosMenu.Click += btnPosMenu_Click;
            }
            if (btnHeaderPriceView == null)
            {
                btnHeaderPriceView = new PremiumMenuButton();
                btnHeaderPriceView.Title = "Fiyat Gör";
                btnHeaderPriceView.UseBarcodeIcon = true;
                btnHeaderPriceView.Font = new Font("Segoe UI Semibold", 11.5f, FontStyle.Bold);
                btnHeaderPriceView.Click += btnPriceView_Click;
            }
            // The gradient is set on every call, including when the button already existed, so it
            // replaces any colors set earlier.
            btnHeaderPriceView.GradientStart = Color.FromArgb(249, 115, 22);
            btnHeaderPriceView.GradientEnd = Color.FromArgb(234, 88, 12);
            // Setting ColumnCount and RowCount does not resize the style collections. The loops
            // below trim or pad those collections to exactly two columns and one row, and then
            // every style is forced to 50/50 percent and 100 percent.
            tableLayoutRightQuick.ColumnCount = 2;
            while (tableLayoutRightQuick.ColumnStyles.Count < 2)
                tableLayoutRightQuick.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            while (tableLayoutRightQuick.ColumnStyles.Count > 2)
                tableLayoutRightQuick.ColumnStyles.RemoveAt(tableLayoutRightQuick.ColumnStyles.Count - 1);
            tableLayoutRightQuick.ColumnStyles[0].SizeType = SizeType.Percent;
            tableLayoutRightQuick.ColumnStyles[0].Width = 50f;
            tableLayoutRightQuick.ColumnStyles[1].SizeType = SizeType.Percent;
            tableLayoutRightQuick.ColumnStyles[1].Width = 50f;
            tableLayoutRightQuick.RowCount = 1;
            while (tableLayoutRightQuick.RowStyles.Count < 1)
                tableLayoutRightQuick.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            while (tableLayoutRightQuick.RowStyles.Count > 1)
                tableLayoutRightQuick.RowStyles.RemoveAt(tableLayoutRightQuick.RowStyles.Count - 1);
            tableLayoutRightQuick.RowStyles[0].SizeType = SizeType.Percent;
            tableLayoutRightQuick.RowStyles[0].Height = 100f;
            // A button is added only when the table does not already hold it. SetColumn and SetRow
            // then move an existing button into its cell as well.
            if (!tableLayoutRightQuick.Controls.Contains(btnHeaderPriceView))
                tableLayoutRightQuick.Controls.Add(btnHeaderPriceView, 0, 0);
            tableLayoutRightQuick.SetColumn(btnHeaderPriceView, 0);
            tableLayoutRightQuick.SetRow(btnHeaderPriceView, 0);
            tableLayoutRightQuick.SetColumnSpan(btnHeaderPriceView, 1);
            btnHeaderPriceView.Dock = DockStyle.Fill;
            // The 4 px right margin on the price button is the only gap between the two buttons,
            // because the menu button has no margin.
            btnHeaderPriceView.Margin = new Padding(0, 0, 4, 0);
            if (!tableLayoutRightQuick.Controls.Contains(btnPosMenu))
                tableLayoutRightQuick.Controls.Add(btnPosMenu, 1, 0);
            tableLayoutRightQuick.SetColumn(btnPosMenu, 1);
            tableLayoutRightQuick.SetRow(btnPosMenu, 0);
            tableLayoutRightQuick.SetColumnSpan(btnPosMenu, 1);
            btnPosMenu.Dock = DockStyle.Fill;
            btnPosMenu.Margin = new Padding(0);
            RemoveStrayRightPanelKapat(tableLayoutRightQuick);
        }

        /// <summary>Önceki chip'i temizler.</summary>
        private void EnsureHeaderCustomerBadge()
        {
            // The old label is detached from whatever parent it has and disposed. Any error in
            // either step is swallowed, and the field is cleared regardless, so the next call
            // starts from null.
            if (_lblHeaderCustomerBadge != null)
            {
                try
                {
                    _lblHeaderCustomerBadge.Parent?.Controls.Remove(_lblHeaderCustomerBadge);
                    _lblHeaderCustomerBadge.Dispose();
                }
                catch { }
                _lblHeaderCustomerBadge = null;
            }
        }

        private void AdaptRightPanelButtonTextFit()
        {
            // A width of 0 counts as neither narrow nor mid-narrow, so a form that is not yet
            // sized gets the wide sizes unless the short-height check applies.
            int clientW = base.ClientSize.Width;
            bool narrow = clientW > 0 && clientW < 1100;
            bool midNarrow = clientW > 0 && clientW <= 1366;
            bool shortH = IsShortPosLayout();
            // The short-height check wins over width. For example, width 1280 gives 10 pt with pad
            // 3, width 1700 gives 12 pt with pad 4, width 1500 gives 11 pt with pad 4, and a short
            // window gives 8.5 pt with pad 2 at any width.
            float fontSize = shortH ? 8.5f : narrow ? 9f : midNarrow ? 10f : clientW >= 1600 ? 12f : 11f;
            int pad = shortH || narrow ? 2 : midNarrow ? 3 : 4;

            // The quick-action buttons are always compacted, the payment buttons only on narrow or
            // short layouts, and the numpad buttons are restored to their recorded base size.
            CompactRightButtonFont(tableLayoutRightQuick, compact: true, includeShowcase: false);
            CompactRightButtonFont(tableLayoutRightPayments, compact: narrow || shortH, includeShowcase: false);
            CompactRightButtonFont(panelRightNumpadHost, compact: false, includeShowcase: false);

            // Each call keeps the full caption when it fits the button and otherwise shows the two
            // given words on separate lines.
            ApplyBtnText(btnActionCustomerCollection, "Müşteri Tahsilat", "Müşteri", "Tahsilat", fontSize, pad);
            ApplyBtnText(btnGlobalDiscount, "Genel İndirim", "Genel", "İndirim", fontSize, pad);
            ApplyBtnText(btnChangePrice, "Fiyat Değiştir", "Fiyat", "Değiştir", fontSize, pad);
            // Short layouts get the shorter card caption. Both captions keep the F7 hint.
            if (btnPayCard != null && shortH)
                btnPayCard.Text = "Kart ( F7 )";
            else if (btnPayCard != null)
                btnPayCard.Text = "Kredi Kartı ( F7 )";

            if (lblSelectedCustomerName != null)
            {
                // With AutoSize off and ellipsis on, a long customer name is cut off with an
                // ellipsis instead of widening the label.
                lblSelectedCustomerName.AutoEllipsis = true;
                lblSelectedCustomerName.AutoSize = false;
            }
        }

        /// <summary>
        /// Lays out a right-panel button's text at the given size and padding, on one line when
        /// it fits the button and on two lines otherwise.
        /// </summary>
        private void ApplyBtnText(SimpleButton btn, string full, string line1, string line2, float fontSize, int pad)
        {
            if (btn == null) return;
            // ApplyButtonTextLayout runs before measuring, so the measurement uses the button's
            // font as that call left it.
            var metrics = new ButtonTextMetrics { fontSize = fontSize, pad = pad };
            ApplyButtonTextLayout(btn, true, false, ref metrics);
            // Example: a 120 px button with pad 3 leaves 120 − 6 − 6 = 108 px. A caption that
            // measures 115 px then gets the two-line form. When room is 0 or less, as on a button
            // that is not yet sized, the full caption is kept.
            int room = btn.Width - 2 * pad - 6;
            bool fits = room <= 0 || TextRenderer.MeasureText(full, btn.Appearance.Font ?? btn.Font).Width <= room;
            btn.Text = fits ? full : line1 + Environment.NewLine + line2;
        }

        /// <summary>
        /// Holds each button's font size in points from the first time CompactRightButtonFont saw
        /// it. Compacting can then be undone, and a shrunk size is never taken as the base.
        /// </summary>
        private readonly Dictionary<Control, float> _rightButtonBaseFontPt = new Dictionary<Control, float>();

        /// <summary>
        /// Shrinks the fonts of the buttons under <paramref name="root"/> on compact layouts (to
        /// at most 10 pt, 9 pt on short windows) and gives back the size they had before otherwise.
        /// </summary>
        private void CompactRightButtonFont(Control root, bool compact, bool includeShowcase)
        {
            if (root == null) return;
            foreach (Control c in root.Controls)
            {
                // Hidden buttons are skipped unless includeShowcase is set. They get no base-size
                // entry until they are first processed.
                if (c is SimpleButton b && (includeShowcase || b.Visible))
                {
                    var font = b.Appearance.Font ?? b.Font;
                    if (!_rightButtonBaseFontPt.TryGetValue(b, out var basePt))
                        _rightButtonBaseFontPt[b] = basePt = font.SizeInPoints;
                    // Math.Min never enlarges a font. Example: base 12 pt compacts to 10 pt (9 pt
                    // on short layouts), base 8 pt stays 8 pt, and non-compact restores the stored
                    // base.
                    float target = compact ? Math.Min(basePt, IsShortPosLayout() ? 9f : 10f) : basePt;
                    // The 0.05 pt tolerance avoids creating a new font when the current one
                    // already matches the target.
                    if (Math.Abs(font.SizeInPoints - target) > 0.05f)
                    {
                        b.Appearance.Font = MakeUiFont(font.FontFamily.Name, target, font.Style);
                        b.Appearance.Options.UseFont = true;
                    }
                }
                // Recurses into every control with children, so buttons inside nested panels are
                // adjusted too.
                if (c.HasChildren) CompactRightButtonFont(c, compact, includeShowcase);
            }
        }

        private void AdaptSelectedCustomerChrome()
        {
            if (panelSelectedCustomer == null)
                return;
            bool veryCompact = IsVeryCompactPosLayout();
            bool midNarrow = ClientSize.Width > 0 && ClientSize.Width <= 1366;
            // Three padding tiers: very compact (6/4), width up to 1366 (8/6), and wider windows
            // (10/8).
            panelSelectedCustomer.Padding = veryCompact
                ? new Padding(6, 4, 6, 4)
                : midNarrow
                    ? new Padding(8, 6, 8, 6)
                    : new Padding(10, 8, 10, 8);

            if (tableLayoutSelectedCustomer != null)
            {
                tableLayoutSelectedCustomer.Dock = DockStyle.Fill;
                tableLayoutSelectedCustomer.Margin = Padding.Empty;
                // The 55/45 split between the two rows is applied only when at least two row
                // styles exist. Otherwise the row styles are left unchanged.
                if (tableLayoutSelectedCustomer.RowStyles.Count >= 2)
                {
                    tableLayoutSelectedCustomer.RowStyles[0].SizeType = SizeType.Percent;
                    tableLayoutSelectedCustomer.RowStyles[0].Height = 55f;
                    tableLayoutSelectedCustomer.RowStyles[1].SizeType = SizeType.Percent;
                    tableLayoutSelectedCustomer.RowStyles[1].Height = 45f;
                }
            }

            ApplySelectedCustomerFonts();
        }

        private void ApplySelectedCustomerFonts()
        {
            // All three labels must exist, or no font changes at all.
            if (lblSelectedCustomerName == null || lblSelectedCustomerPhone == null || lblSelectedCustomerBalance == null)
                return;

            bool veryCompact = IsVeryCompactPosLayout();
            bool midNarrow = ClientSize.Width > 0 && ClientSize.Width <= 1366;
            // The short-height check is tested before very compact. For example, a short window
            // gets 8 / 7.5 / 9 pt, very compact gets 9 / 8 / 10 pt, and a wide window gets 11 / 9
            // / 12 pt. The phone label stays at 9 pt for mid-narrow and wide alike.
            float nameSize = IsShortPosLayout() ? 8f : veryCompact ? 9f : midNarrow ? 10f : 11f;
            float phoneSize = IsShortPosLayout() ? 7.5f : veryCompact ? 8f : midNarrow ? 9f : 9f;
            float balSize = IsShortPosLayout() ? 9f : veryCompact ? 10f : midNarrow ? 11f : 12f;

            lblSelectedCustomerName.Font = MakeUiFont("Segoe UI Semibold", nameSize, FontStyle.Bold);
            lblSelectedCustomerName.TextAlign = ContentAlignment.MiddleLeft;
            lblSelectedCustomerName.Padding = Padding.Empty;

            lblSelectedCustomerPhone.Font = MakeUiFont("Segoe UI", phoneSize, FontStyle.Regular);
            lblSelectedCustomerPhone.TextAlign = ContentAlignment.MiddleLeft;
            lblSelectedCustomerPhone.Padding = Padding.Empty;

            lblSelectedCustomerBalance.Font = MakeUiFont("Segoe UI Semibold", balSize, FontStyle.Bold);
            lblSelectedCustomerBalance.TextAlign = ContentAlignment.MiddleRight;
        }

        private void AdaptLeftPanelToClientHeight()
        {
            // Nothing is adjusted unless the left table has at least five row styles.
            if (tableLayoutLeft == null || tableLayoutLeft.RowStyles.Count < 5)
                return;

            EnsureProductSearchRowLayout();
            AdaptLeftGroupChromeForSize();
            // Sets the stored category count to -1, so it matches no real count.
            _groupRowHeightCategoryCount = -1;
            AdaptCenterChromeHeights();
        }

        private void AdaptLeftGroupChromeForSize()
        {
            if (flowGroups == null)
                return;
            bool veryCompact = IsVeryCompactPosLayout();
            bool compact = IsCompactPosLayout();
            int radius = veryCompact ? 12 : compact ? 14 : 16;
            float fs = veryCompact ? 8.5f : 9f;
            // Only FastSaleCategoryChip controls are restyled. Other children of the group flow
            // are left alone.
            foreach (Control c in flowGroups.Controls)
            {
                if (c is FastSaleCategoryChip chip)
                {
                    chip.ApplyChrome(
                        radius,
                        new Padding(0, 2, veryCompact ? 6 : 8, 2),
                        fs);
                }
            }
        }

        private void EnsureProductSearchRowLayout()
        {
            bool veryCompact = IsVeryCompactPosLayout();
            bool compact = IsCompactPosLayout();
            // Every value follows three tiers: very compact, compact and normal. For example, the
            // search box is 28, 32 or 40 px tall and the whole search row is 58, 70 or 96 px.
            int innerPad = veryCompact ? 4 : compact ? 5 : 6;
            int hPad = veryCompact ? 6 : 8;
            int searchBoxH = veryCompact ? 28 : compact ? 32 : 40;
            int searchMin = veryCompact ? 26 : compact ? 30 : 36;
            int labelGap = veryCompact ? 2 : 4;
            float searchRowH = veryCompact ? 58f : compact ? 70f : 96f;
            int groupGap = veryCompact ? 2 : 4;

            if (panelProductSearch != null)
            {
                panelProductSearch.Margin = new Padding(0, 0, 0, groupGap);
                panelProductSearch.Padding = new Padding(hPad, innerPad, hPad, innerPad);
            }
            if (tableLayoutProductSearch != null && tableLayoutProductSearch.RowStyles.Count >= 2)
            {
                // The caption row auto-sizes to its label, while the box row gets the fixed
                // searchBoxH height.
                tableLayoutProductSearch.RowStyles[0].SizeType = SizeType.AutoSize;
                tableLayoutProductSearch.RowStyles[0].Height = 0f;
                tableLayoutProductSearch.RowStyles[1].SizeType = SizeType.Absolute;
                tableLayoutProductSearch.RowStyles[1].Height = searchBoxH;
            }
            if (txtProductSearch != null)
            {
                // With AutoHeight off, the DevExpress editor keeps the height set here instead of
                // sizing itself to its font.
                txtProductSearch.Properties.AutoHeight = false;
                txtProductSearch.MinimumSize = new Size(0, searchMin);
                txtProductSearch.Height = searchBoxH;
                float searchFont = veryCompact ? 9f : compact ? 10f : 10f;
                txtProductSearch.Properties.Appearance.Font = MakeUiFont("Segoe UI", searchFont, FontStyle.Regular);
                txtProductSearch.Properties.Appearance.Options.UseFont = true;
            }
            if (lblCaptionProductSearch != null)
            {
                lblCaptionProductSearch.Margin = new Padding(0, 0, 0, labelGap);
                float cap = veryCompact ? 8f : 9f;
                lblCaptionProductSearch.Font = MakeUiFont("Segoe UI Semibold", cap, FontStyle.Bold);
                lblCaptionProductSearch.ForeColor = Color.FromArgb(55, 62, 74);
            }

            if (tableLayoutLeft != null && tableLayoutLeft.RowStyles.Count > 0)
            {
                // Row 0 is forced to the absolute search-row height only when it is Absolute or
                // Percent. An AutoSize row 0 is left as it is.
                if (tableLayoutLeft.RowStyles[0].SizeType == SizeType.Absolute
                    || tableLayoutLeft.RowStyles[0].SizeType == SizeType.Percent)
                {
                    tableLayoutLeft.RowStyles[0].SizeType = SizeType.Absolute;
                    tableLayoutLeft.RowStyles[0].Height = searchRowH;
                }
            }

            Color saleAccent = Color.FromArgb(55, 62, 74);
            if (lblCaptionGroups != null)
            {
                lblCaptionGroups.Margin = new Padding(0, veryCompact ? 2 : 4, 0, veryCompact ? 3 : 8);
                lblCaptionGroups.ForeColor = saleAccent;
                lblCaptionGroups.Font = MakeUiFont("Segoe UI Semibold", veryCompact ? 8f : 9f, FontStyle.Bold);
            }
            if (lblCaptionProducts != null)
            {
                lblCaptionProducts.Margin = new Padding(0, 0, 0, veryCompact ? 3 : 8);
                lblCaptionProducts.ForeColor = saleAccent;
                lblCaptionProducts.Font = MakeUiFont("Segoe UI Semibold", veryCompact ? 8f : 9f, FontStyle.Bold);
            }

            if (panelLeftCard != null)
            {
                panelLeftCard.Padding = new Padding(veryCompact ? 4 : compact ? 6 : 8);
            }
        }

        private void AdaptCenterChromeHeights()
        {
            if (tableLayoutCenter == null)
                return;
            int h = base.ClientSize.Height;
            // A height of 0 fails the first test but passes h < 900, so it gets 64. Otherwise,
            // below 800 gives 54, below 900 gives 64, and 900 or more gives 70.
            float pillH = h > 0 && h < 800 ? 54f : h < 900 ? 64f : 70f;
            if (panelBarcodeRow != null)
            {
                panelBarcodeRow.Margin = new Padding(0, 0, 0, h > 0 && h < 800 ? 4 : 10);
                // The minimum height matches pillH + 45 at the two outer tiers (54 + 45 = 99 and
                // 70 + 45 = 115). In the 800–899 band, the 115 minimum exceeds the 109 row height.
                panelBarcodeRow.MinimumSize = new Size(
                    0,
                    h > 0 && h < 800 ? 99 : 115);
            }

            // The basket strip and digital total rows are excluded, so their absolute heights are
            // never changed here.
            int basketRow = _panelBasketStrip != null ? tableLayoutCenter.GetRow(_panelBasketStrip) : -1;
            int totalRow = _panelDigitalTotal != null ? tableLayoutCenter.GetRow(_panelDigitalTotal) : -1;
            // The loop looks only at absolute rows and stops after setting the first one that
            // holds the barcode panel.
            for (int i = 0; i < tableLayoutCenter.RowStyles.Count; i++)
            {
                var st = tableLayoutCenter.RowStyles[i];
                if (st.SizeType != SizeType.Absolute)
                    continue;
                if (i == basketRow || i == totalRow)
                    continue;
                if (panelBarcodeRow != null && tableLayoutCenter.GetRow(panelBarcodeRow) == i)
                {
                    st.Height = pillH + 45f;
                    break;
                }
            }
            if (tableLayoutBarcode != null && tableLayoutBarcode.RowStyles.Count > 0)
            {
                tableLayoutBarcode.RowStyles[0].SizeType = SizeType.Percent;
                tableLayoutBarcode.RowStyles[0].Height = 100f;
            }
            if (txtBarcode != null)
            {
                txtBarcode.Properties.AutoHeight = false;
            }
        }
        private static string GetAppDisplayVersion()
        {
            // Returns AppVersionInfo.Canonical unchanged.
            return AppVersionInfo.Canonical;
        }

        private void UpdateBootstrapWarningStripVisibility()
        {
            // Nothing happens until the bootstrap row has been prepared in the root table.
            if (!_bootstrapTableLayoutPrepared || _panelBootstrapStrip == null || tableLayoutRoot.RowStyles.Count < 1)
                return;

            bool need = !PosBootstrapGuard.CanOperateSales(_appSettings);
            _panelBootstrapStrip.Visible = need;
            tableLayoutRoot.RowStyles[0].SizeType = SizeType.Absolute;
            // Row 0 is 42 px while sales cannot operate and 0 px otherwise, so the strip takes no
            // space when hidden.
            tableLayoutRoot.RowStyles[0].Height = need ? 42f : 0f;
        }

        private void ReloadBootstrapCatalogAndLockFlag(bool rebuildProductGrid = true)
        {
            // The bootstrap data is refreshed before the lock flag and demo permission are read,
            // so both reflect it.
            PosLocalCatalogGuard.EnsureBootstrapFromLocalCatalog(_appSettings);
            _saleOperationsLocked = !PosBootstrapGuard.CanOperateSales(_appSettings);
            bool allowDemo = PosBootstrapGuard.AllowDemoCatalog(_appSettings);
            // Each reload gets a new token. A snapshot is applied only if its token is still the
            // latest when it reaches the UI thread.
            var token = Interlocked.Increment(ref _catalogLoadToken);
            FastSalePanelRenderLog.Write(
                "ReloadBootstrapCatalogAndLockFlag",
                BuildFastSaleRenderState(
                    "begin",
                    "rebuild=" + rebuildProductGrid + " token=" + token + " allowDemo=" + allowDemo));
            // A full rebuild runs synchronously on the calling thread and asks for an immediate
            // grid filter.
            if (rebuildProductGrid)
            {
                List<ProductDto>? prods;
                bool ok = TryBuildCatalogSnapshot(out prods);
                ApplyCatalogSnapshotToUi(ok ? prods : null, allowDemo, token, true, true);
                return;
            }

            // Without a rebuild, the snapshot is built on a worker task and then queued onto the
            // UI thread. It is applied with no rebuild, so visible cards are refreshed in place.
            _ = Task.Run(() =>
            {
                bool ok = TryBuildCatalogSnapshot(out var prods);
                try
                {
                    // The form can still be disposed between this check and BeginInvoke. The two
                    // catch clauses absorb the exceptions that race can raise.
                    if (IsDisposed || !IsHandleCreated) return;
                    BeginInvoke(new Action(() =>
                    {
                        ApplyCatalogSnapshotToUi(ok ? prods : null, allowDemo, token, false, false);
                    }));
                }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            });
        }

        /// <summary>
        /// Reads the active products of the local database into new cart DTOs, with their group,
        /// fiscal section and alternative barcodes. It touches no form state, so it may run off
        /// the UI thread. False when the database has no active product or cannot be read.
        /// </summary>
        private bool TryBuildCatalogSnapshot(out List<ProductDto>? products)
        {
            // The out list stays null if an exception is thrown. When the database has no
            // products, it holds an empty list and the method returns false.
            products = null;
            try
            {
                var locals = _productLocalService.GetActiveProductsForPosGrid();
                var groups = new Dictionary<long, LocalProductGroup>();
                try
                {
                    // If reading the groups fails, the dictionary stays empty and every product
                    // falls into the "all" group.
                    foreach (var g in _productGroupLocalService.GetAllGroups() ?? new List<LocalProductGroup>())
                        groups[g.Id] = g;
                }
                catch { /* grup yoksa "all" */ }
                var altByProduct = new Dictionary<long, List<string>>();
                try
                {
                    // Only codes sold as one unit of the product go into the scan index; a pack code
                    // with a multiplier is resolved from the database so the pack price applies.
                    foreach (var alt in new ProductAlternativeBarcodeLocalService().GetAllActive() ?? new List<LocalProductAlternativeBarcode>())
                    {
                        if (alt == null || string.IsNullOrWhiteSpace(alt.Barcode) || alt.Multiplier > 1m) continue;
                        // One product may have several codes. Each is stored trimmed in that
                        // product's list.
                        if (!altByProduct.TryGetValue(alt.ProductId, out var list))
                            altByProduct[alt.ProductId] = list = new List<string>();
                        list.Add(alt.Barcode.Trim());
                    }
                }
                catch { }

                // A null active-product list throws here, and the outer catch turns that into
                // false.
                var result = new List<ProductDto>(locals.Count);
                foreach (var p in locals)
                {
                    // Null entries from the database are skipped.
                    if (p == null) continue;
                    // The UI id is used both as the DTO id and as the key for the product's
                    // swatch.
                    string cloudId = p.GetUiProductId();
                    groups.TryGetValue(p.ProductGroupId, out var gr);
                    altByProduct.TryGetValue(p.Id, out var alts);
                    // Defaults: a blank name becomes "-", a blank unit becomes "Adet", and missing
                    // barcode, code or image URL become empty strings. AlternativeBarcodes stays
                    // null for products without single-unit codes.
                    result.Add(new ProductDto
                    {
                        Id = cloudId,
                        LocalDbId = p.Id,
                        Name = string.IsNullOrWhiteSpace(p.Name) ? "-" : p.Name.Trim(),
                        Price = p.Price,
                        Price2 = p.Price2,
                        Price3 = p.Price3,
                        StockQty = p.StockQuantity,
                        GroupId = gr != null ? gr.GetUiGroupId() : "all",
                        Barcode = p.Barcode ?? string.Empty,
                        Code = p.Code ?? string.Empty,
                        Swatch = SwatchFromProductKey(cloudId),
                        ImageUrl = p.ImageUrl ?? string.Empty,
                        HasLocalImage = p.HasLocalImage,
                        VatRate = p.VatRate,
                        SearchNormalizedName = NormalizeForSearch(p.Name ?? string.Empty),
                        FiscalSectionNo = gr?.FiscalSectionNo,
                        IsScaleProduct = p.IsScaleProduct,
                        AutoScaleEnabled = p.AutoScaleEnabled,
                        Unit = string.IsNullOrWhiteSpace(p.Unit) ? "Adet" : p.Unit.Trim(),
                        AlternativeBarcodes = alts,
                    });
                }
                products = result;
                return result.Count > 0;
            }
            catch (Exception ex)
            {
                PosUiPerfLog("TryBuildCatalogSnapshot failed", ex.Message);
                return false;
            }
        }

        /// <summary>Replaces the loaded products with the local database catalog; false leaves them as they were.</summary>
        private bool TryLoadCatalogFromSqlite()
        {
            // On failure, _products and the barcode index keep their previous contents.
            if (!TryBuildCatalogSnapshot(out var products) || products == null)
                return false;
            // Only the list and the barcode index are replaced. Grid and category refreshes are
            // left to the caller.
            _products.Clear();
            _products.AddRange(products);
            RebuildBarcodeIndex();
            return true;
        }

        private void ApplyCatalogSnapshotToUi(List<ProductDto>? prods, bool allowDemo, int token, bool rebuildProductGrid, bool immediateGrid)
        {
            FastSalePanelRenderLog.Write(
                "ApplyCatalogSnapshotToUi",
                BuildFastSaleRenderState(
                    "enter",
                    "token=" + token + " currentToken=" + Volatile.Read(ref _catalogLoadToken) +
                    " prods=" + (prods?.Count ?? -1) + " rebuild=" + rebuildProductGrid +
                    " immediate=" + immediateGrid + " allowDemo=" + allowDemo));
            // Example: a background reload with token 3 is still running when a synchronous reload
            // takes token 4. When the token-3 snapshot arrives, it is dropped, so it cannot
            // overwrite the newer catalog.
            if (token != Volatile.Read(ref _catalogLoadToken))
            {
                FastSalePanelRenderLog.Write("ApplyCatalogSnapshotToUi", BuildFastSaleRenderState("skip-stale-token", "token=" + token));
                return;
            }
            if (prods == null || prods.Count == 0)
            {
                // With demo allowed, an empty snapshot is replaced by the demo catalog.
                if (allowDemo)
                    BuildDemoCatalog();
                else
                {
                    // Transient local/bootstrap empty must not wipe a usable grid.
                    if (_products.Count > 0)
                    {
                        FastSalePanelRenderLog.Write("ApplyCatalogSnapshotToUi", BuildFastSaleRenderState("skip-empty-snapshot", "existingProductsPreserved=true"));
                        return;
                    }
                    // Only reached when the list is already empty. The refresh below still runs,
                    // so the UI shows the empty catalog.
                    _products.Clear();
                }
            }
            else
            {
                _products.Clear();
                _products.AddRange(prods);
            }

            FinishCatalogUiRefresh(rebuildProductGrid, immediateGrid);
        }

        private void FinishCatalogUiRefresh(bool rebuildProductGrid = true, bool immediateGrid = false)
        {
            FastSalePanelRenderLog.Write(
                "FinishCatalogUiRefresh",
                BuildFastSaleRenderState("enter", "rebuild=" + rebuildProductGrid + " immediate=" + immediateGrid));
            // The barcode index is rebuilt first, so scans match the new product list before any
            // UI work.
            RebuildBarcodeIndex();
            ClearLegacyLocalProductImagesOnce();
            if (rebuildProductGrid)
            {
                ReloadFastSaleUiState();
                PopulateCategoryButtons();
                // The filter runs at once only for an immediate request on a visible form with a
                // handle. Otherwise it is requested for later if a handle exists. Without a
                // handle, no filter is applied here.
                if (immediateGrid && IsHandleCreated && Visible)
                    ApplyGroupFilter("FinishCatalogUiRefresh");
                else if (IsHandleCreated)
                    RequestApplyGroupFilter("FinishCatalogUiRefresh");
            }
            else
                RefreshVisibleProductCardsInPlace();
            // Totals, the bootstrap strip and the cloud badge are refreshed on both paths.
            RecalcTotals();
            UpdateBootstrapWarningStripVisibility();
            ApplyHeaderCloudBadgeFromCache();
        }

        /// <summary>
        /// Grid'i yeniden kurmadan görünür ürün kartlarını günceller.
        /// </summary>
        private void RefreshVisibleProductCardsInPlace()
        {
            // The in-place update only works when the card set matches the filtered products. A
            // count mismatch, or a card whose product id is no longer visible, falls back to a
            // full filter request.
            var visibleProducts = GetFilteredProductsForGrid().ToList();
            FastSalePanelRenderLog.Write(
                "RefreshVisibleProductCardsInPlace",
                BuildFastSaleRenderState("enter", "visible=" + visibleProducts.Count));
            if (flowProducts.Controls.Count != visibleProducts.Count)
            {
                RequestApplyGroupFilter("RefreshVisibleProductCardsInPlace");
                return;
            }

            // Ids are compared without regard to case. ToDictionary throws if two filtered
            // products share an id under that comparison.
            var byId = visibleProducts.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
            foreach (Control c in flowProducts.Controls)
            {
                if (c is not PosProductCardControl card)
                    continue;
                // Cards without a ProductDto tag are left untouched.
                if (card.Tag is not ProductDto current)
                    continue;
                if (!byId.TryGetValue(current.Id, out var fresh))
                {
                    RequestApplyGroupFilter("RefreshVisibleProductCardsInPlace");
                    return;
                }
                card.UpdateFromProduct(fresh);
            }
        }

        private void ClearLegacyLocalProductImagesOnce()
        {
            // Only the first call sets the flag. Later calls return at once.
            if (_legacyProductImagesCleared)
                return;
            _legacyProductImagesCleared = true;
        }

        private void ReloadFastSaleUiState()
        {
            // Both fast-sale collections are cleared before reloading, so groups or products
            // removed from the database do not linger.
            _fastSaleGroupOrderedUiIds.Clear();
            _fastSaleUnionUiIds.Clear();

            var dbGroups = _fastSaleLocalService.GetActiveGroupsOrdered();
            _hasFastSaleGroups = dbGroups.Count > 0;

            // Only products with a positive local id can be mapped. ToDictionary throws if two
            // loaded products share one.
            var localDbIdToUiId = _products
                .Where(p => p.LocalDbId > 0)
                .ToDictionary(p => p.LocalDbId, p => p.Id);

            _categories.Clear();
            // "all" is always the first category, followed by one per active fast-sale group in
            // database order.
            _categories.Add(new CategoryDto { Id = "all", Name = "Tümü" });
            if (_hasFastSaleGroups)
            {
                foreach (var g in dbGroups)
                    _categories.Add(new CategoryDto
                    {
                        Id = FastSaleGroupButtonId(g.Id),
                        Name = string.IsNullOrWhiteSpace(g.Name) ? "-" : g.Name.Trim()
                    });

                foreach (var g in dbGroups)
                {
                    // Database product ids with no matching loaded product are dropped, so each
                    // ordered list holds only products the grid can show.
                    var dbIds = _fastSaleLocalService.GetActiveProductIdsForGroup(g.Id);
                    var ordered = new List<string>();
                    foreach (var dbId in dbIds)
                    {
                        if (localDbIdToUiId.TryGetValue(dbId, out var uiId))
                        {
                            ordered.Add(uiId);
                            _fastSaleUnionUiIds.Add(uiId);
                        }
                    }
                    _fastSaleGroupOrderedUiIds[g.Id] = ordered;
                }
            }

            // If the previously selected group no longer exists, the selection falls back to
            // "all".
            if (!_categories.Any(c => c.Id == _activeGroupId))
                _activeGroupId = "all";

            FastSalePanelRenderLog.Write(
                "ReloadFastSaleUiState",
                BuildFastSaleRenderState(
                    "rebuilt",
                    "hasFastSaleGroups=" + _hasFastSaleGroups + " categories=" + _categories.Count + " union=" + _fastSaleUnionUiIds.Count));
        }

        /// <summary>
        /// Example: group 42 becomes "fsg42". TryParseFastSaleGroupButtonId turns "fsg42" back into
        /// 42 and returns false for null, "all" or "fsgx". Both directions use the invariant
        /// culture.
        /// </summary>
        private static string FastSaleGroupButtonId(long groupId) => "fsg" + groupId.ToString(CultureInfo.InvariantCulture);

        private static bool TryParseFastSaleGroupButtonId(string? key, out long groupId)
        {
            groupId = 0;
            if (string.IsNullOrEmpty(key) || !key.StartsWith("fsg", StringComparison.Ordinal))
                return false;
            return long.TryParse(key.Substring(3), NumberStyles.Integer, CultureInfo.InvariantCulture, out groupId);
        }

        private void ProductSearch_EditValueChanged(object? sender, EventArgs e)
        {
            ProductImageFlowLog.SearchChanged(txtProductSearch?.Text ?? string.Empty);
            EnsureProductSearchDebounceTimer();
            // Every text change stops and restarts the timer, so the filter runs only after the
            // text has been unchanged for ProductSearchDebounceMs.
            _productSearchDebounceTimer!.Stop();
            _productSearchDebounceTimer.Start();
        }

        private void EnsureProductSearchDebounceTimer()
        {
            if (_productSearchDebounceTimer != null)
                return;
            // The timer is created once and reused for every later keystroke.
            _productSearchDebounceTimer = new System.Windows.Forms.Timer { Interval = ProductSearchDebounceMs };
            _productSearchDebounceTimer.Tick += (_, _) =>
            {
                // The tick stops the timer first, so each burst of typing causes only one filter
                // request.
                _productSearchDebounceTimer!.Stop();
                if (IsDisposed) return;
                ProductImageFlowLog.SearchDebounceApply(txtProductSearch?.Text ?? string.Empty);
                RequestApplyGroupFilter("EnsureProductSearchDebounceTimer");
            };
        }

        private void CancelProductSearchDebounce()
        {
            // Cancels any pending filter request. It does nothing if the timer was never created.
            _productSearchDebounceTimer?.Stop();
        }
    }
}
