/*
 * Adapts the main point-of-sale form to its current client size and DPI. The resize and DPI-change
 * handlers clear the ResponsiveLayoutService cache. A window-state change or a DPI change
 * reapplies the layout at once; other resizes are debounced through a 60 ms timer and skipped when
 * the layout fingerprint is unchanged. ApplyResponsiveLayout suspends layout on the form and its
 * two root tables, sizes the header chrome, then runs a fixed sequence of Adapt passes, stores the
 * fingerprint and logs the time taken. Cart column sizing shares a re-entrancy flag with the cart
 * grid's own resize handler, so the two never nest.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using BrilaTro.Controls;
using BrilaTro.Models;
using BrilaTro.Services;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;

namespace BrilaTro
{
    public partial class MainForm : DevExpress.XtraEditors.XtraForm, IMessageFilter
    {
        /// <summary>
        /// Sizes the header buttons, labels and header row from the current layout profile. Widths
        /// come in three tiers. For example, with physical width 1366, logical width 1300 and
        /// client width 1300, the header is not narrow but header1366 is true, so the fiscal button
        /// gets LayoutPx(78) instead of 74 or 86. The row height written into tableLayoutRoot is
        /// derived from the button height plus the header padding chosen here.
        /// </summary>
        private void ApplyDpiAwareChromeSizes()
        {
            // Returns early when the column already has this size type and its width is within
            // 0.5, so repeated passes leave the collection alone. Otherwise it removes the style
            // and inserts a new ColumnStyle at the same index, which keeps the column count
            // unchanged.
            void SetHeaderCol(int idx, SizeType type, float width)
            {
                var cs = tableLayoutHeader.ColumnStyles[idx];
                if (cs.SizeType == type && Math.Abs(cs.Width - width) < 0.5f) return;
                tableLayoutHeader.ColumnStyles.RemoveAt(idx);
                tableLayoutHeader.ColumnStyles.Insert(idx, new ColumnStyle(type, width));
            }

            try
            {
                // Both header row indices used below (0 or 1) must exist, so at least two row
                // styles are required before any header work is done.
                if (panelHeader != null && tableLayoutRoot != null && tableLayoutRoot.RowStyles.Count >= 2)
                {
                    // The button height never drops below LayoutPx(32), even when the profile's
                    // HeaderButtonHeight is smaller.
                    int btnH = Math.Max(LayoutPx(32), LayoutPx(PosLayout.HeaderButtonHeight));
                    int physW = PosLayout.EstimatedPhysicalClientWidth;
                    int clientW = ClientSize.Width;
                    // Any one test makes the header narrow. For example, physical 1280, logical
                    // 1200 and client 1190 is narrow only because the client width is under 1200.
                    bool narrow = physW < 1280 || PosLayout.LogicalClientWidth < 1180 || clientW < 1200;
                    // The middle tier needs a known physical width. When physW is 0 the header
                    // falls through to the widest sizes.
                    bool header1366 = !narrow && physW > 0 && physW <= 1366;

                    ApplyPrimaryCommandButtonStyle(btnHeaderFiscalMode, LayoutPx(narrow ? 74 : header1366 ? 78 : 86), btnH);
                    ApplyPrimaryCommandButtonStyle(btnHeaderCloudConnection, LayoutPx(narrow ? 100 : header1366 ? 108 : 120), btnH);
                    ApplyPrimaryCommandButtonStyle(btnHeaderSettings, LayoutPx(narrow ? 110 : header1366 ? 118 : 132), btnH);
                    ApplyDangerCommandButtonStyle(btnHeaderClose, LayoutPx(narrow ? 68 : header1366 ? 76 : 88), btnH);
                    if (btnHeaderClose != null)
                    {
                        btnHeaderClose.Margin = new Padding(0);
                    }

                    // The badge grows with its text but is held to at least the button height, so
                    // it lines up with the buttons. Size.Empty removes any earlier maximum.
                    if (lblHeaderCloudSyncBadge != null)
                    {
                        lblHeaderCloudSyncBadge.AutoSize = true;
                        lblHeaderCloudSyncBadge.Margin = new Padding(0, 0, narrow ? 6 : 8, 0);
                        lblHeaderCloudSyncBadge.Padding = new Padding(8, 0, 8, 0);
                        lblHeaderCloudSyncBadge.MinimumSize = new Size(LayoutPx(60), btnH);
                        lblHeaderCloudSyncBadge.MaximumSize = Size.Empty;
                        lblHeaderCloudSyncBadge.Height = btnH;
                        lblHeaderCloudSyncBadge.TextAlign = ContentAlignment.MiddleCenter;
                        lblHeaderCloudSyncBadge.Visible = true;
                    }

                    if (lblClock != null)
                    {
                        lblClock.AutoSize = true;
                        // Centres the clock vertically against the buttons, assuming a text height
                        // of at least 18. For example, btnH 40 and a preferred height of 20 give a
                        // top margin of (40 - 20) / 2 = 10.
                        int clockY = Math.Max(0, (btnH - Math.Max(18, lblClock.PreferredSize.Height)) / 2);
                        lblClock.Margin = new Padding(0, clockY, narrow ? 8 : 10, 0);
                    }

                    if (_lblHeaderCompany != null)
                    {
                        _lblHeaderCompany.Font = MakeUiFont("Segoe UI Semibold", 9f, FontStyle.Bold);
                        _lblHeaderCompany.ForeColor = Color.FromArgb(32, 34, 42);
                        _lblHeaderCompany.Margin = new Padding(0, 0, 0, 1);
                    }

                    if (lblHeaderUser != null)
                    {
                        lblHeaderUser.Font = MakeUiFont("Segoe UI", 8.25f, FontStyle.Regular);
                        lblHeaderUser.ForeColor = Color.FromArgb(90, 94, 102);
                        lblHeaderUser.Margin = new Padding(0);
                    }

                    if (_panelHeaderIdentity != null)
                    {
                        // Centres the identity block as if it were LayoutPx(32) tall, clamped at 0
                        // when the buttons are shorter than that.
                        int idY = Math.Max(0, (btnH - LayoutPx(32)) / 2);
                        _panelHeaderIdentity.Margin = new Padding(0, idY, narrow ? 8 : 16, 0);
                    }

                    Font midFont = narrow
                        ? MakeUiFont("Segoe UI", 9f, FontStyle.Regular)
                        : MakeUiFont("Segoe UI", 9.75f, FontStyle.Regular);

                    if (lblHeaderBranch != null)
                    {
                        lblHeaderBranch.Font = midFont;
                        lblHeaderBranch.Margin = new Padding(0, Math.Max(0, (btnH - LayoutPx(20)) / 2), narrow ? 8 : 18, 0);
                    }
                    if (lblHeaderBrand != null)
                    {
                        lblHeaderBrand.Font = narrow
                            ? MakeUiFont("Segoe UI Semibold", 13f, FontStyle.Bold)
                            : MakeUiFont("Segoe UI Semibold", 14.5f, FontStyle.Bold);
                        lblHeaderBrand.Margin = new Padding(0, 0, narrow ? 10 : 22, 0);
                    }

                    // These width estimates fall back to fixed numbers when a control is null. The
                    // button widths are read after the style calls above have resized them. The
                    // total feeds only the narrow branch's text-area calculation.
                    int brandW = lblHeaderBrand != null ? lblHeaderBrand.PreferredSize.Width + (narrow ? 10 : 22) : 170;
                    int midW = flowHeaderMid != null ? flowHeaderMid.PreferredSize.Width + 10 : 350;
                    int cloudBadgeW = Math.Max(60, lblHeaderCloudSyncBadge != null ? lblHeaderCloudSyncBadge.PreferredSize.Width + 8 : 75);
                    int fiscalW = btnHeaderFiscalMode != null ? btnHeaderFiscalMode.Width + (narrow ? 6 : 8) : 84;
                    int cloudW = btnHeaderCloudConnection != null ? btnHeaderCloudConnection.Width + (narrow ? 6 : 8) : 115;
                    int settingsW = btnHeaderSettings != null ? btnHeaderSettings.Width + (narrow ? 6 : 8) : 125;
                    int clockW = lblClock != null ? lblClock.PreferredSize.Width + (narrow ? 8 : 10) : 75;
                    int closeW = btnHeaderClose != null ? btnHeaderClose.Width : 80;
                    int totalButtonsW = cloudBadgeW + fiscalW + cloudW + settingsW + clockW + closeW;

                    bool wrapRow2 = false;

                    int vHeaderPad;
                    // Header padding shrinks with the profile: 4 for the two-row header or a short
                    // window, 6 for Compact, and 8 otherwise.
                    if (wrapRow2)
                        vHeaderPad = 4;
                    else if (PosLayout.IsShortWindow)
                        vHeaderPad = 4;
                    else if (PosLayout.Kind == UiLayoutKind.Compact)
                        vHeaderPad = 6;
                    else
                        vHeaderPad = 8;

                    // The horizontal padding follows the same client-width threshold of 1200 used
                    // in the narrow test.
                    int hPad = clientW < 1200 ? 8 : 14;

                    // Column indices 1 and 2 are rewritten and the second header row spans 4
                    // columns, so at least four column styles are required.
                    if (tableLayoutHeader != null && tableLayoutHeader.ColumnStyles.Count >= 4)
                    {
                        if (narrow)
                        {
                            // In a narrow header, column 1 takes all remaining space and column 2
                            // collapses to zero width.
                            SetHeaderCol(1, SizeType.Percent, 100f);
                            SetHeaderCol(2, SizeType.Absolute, 0f);
                            // The space left for the identity and branch text is floored at 160.
                            // For example, client 1100, brand 150, buttons 600 and hPad 8 give
                            // 1100 - 150 - 600 - 16 - 16 = 318. From that, identityMax = max(90,
                            // 178) = 178 and branchMax = max(70, 318 - 178 - 18) = 122.
                            int headerTextArea = Math.Max(160, clientW - brandW - totalButtonsW - hPad * 2 - 16);
                            int identityMax = Math.Max(90, (int)(headerTextArea * 0.56f));
                            int branchMax = Math.Max(70, headerTextArea - identityMax - 18);
                            if (_lblHeaderCompany != null)
                            {
                                _lblHeaderCompany.AutoEllipsis = true;
                                _lblHeaderCompany.MaximumSize = new Size(identityMax, 0);
                            }
                            if (lblHeaderUser != null)
                            {
                                lblHeaderUser.AutoEllipsis = true;
                                lblHeaderUser.MaximumSize = new Size(identityMax, 0);
                            }
                            if (lblHeaderBranch != null)
                            {
                                lblHeaderBranch.AutoEllipsis = true;
                                lblHeaderBranch.MaximumSize = new Size(branchMax, 0);
                            }
                            if (flowHeaderMid != null)
                            {
                                // With wrapping turned off, the middle labels stay on one line and
                                // are cut off by the AutoEllipsis and MaximumSize limits set
                                // above.
                                flowHeaderMid.WrapContents = false;
                            }
                        }
                        else
                        {
                            // In a wide header, column 1 sizes to its content and column 2 absorbs
                            // the rest. Clearing MaximumSize undoes the truncation limits a
                            // previous narrow pass may have left on these labels.
                            SetHeaderCol(1, SizeType.AutoSize, 0f);
                            SetHeaderCol(2, SizeType.Percent, 100f);
                            if (_lblHeaderCompany != null) _lblHeaderCompany.MaximumSize = Size.Empty;
                            if (lblHeaderUser != null) lblHeaderUser.MaximumSize = Size.Empty;
                            if (lblHeaderBranch != null) lblHeaderBranch.MaximumSize = Size.Empty;
                        }
                    }

                    // The padding is set here because both row-height calculations below read
                    // panelHeader.Padding.Vertical.
                    panelHeader.Padding = new Padding(hPad, vHeaderPad, hPad, vHeaderPad);


                    if (wrapRow2)
                    {
                        // The second header row panel is created once and reused on later passes.
                        if (_flowHeaderRow2 == null)
                        {
                            _flowHeaderRow2 = new FlowLayoutPanel
                            {
                                Name = "flowHeaderRow2",
                                Dock = DockStyle.Fill,
                                Margin = new Padding(0, 2, 0, 0),
                                Padding = Padding.Empty,
                                BackColor = Color.White,
                                FlowDirection = FlowDirection.LeftToRight,
                                WrapContents = false,
                                AutoSize = true,
                                AutoSizeMode = AutoSizeMode.GrowAndShrink
                            };
                        }


                        if (tableLayoutHeader != null)
                        {
                            tableLayoutHeader.SuspendLayout();
                            // The two-row header uses two absolute rows, each LayoutPx button
                            // height plus 4.
                            tableLayoutHeader.RowCount = 2;
                            while (tableLayoutHeader.RowStyles.Count < 2)
                                tableLayoutHeader.RowStyles.Add(new RowStyle());
                            tableLayoutHeader.RowStyles[0].SizeType = SizeType.Absolute;
                            tableLayoutHeader.RowStyles[0].Height = btnH + 4;
                            tableLayoutHeader.RowStyles[1].SizeType = SizeType.Absolute;
                            tableLayoutHeader.RowStyles[1].Height = btnH + 4;

                            // The panel is added only when it is not already a child, so repeated
                            // passes do not re-add it. It spans all four columns.
                            if (_flowHeaderRow2.Parent != tableLayoutHeader)
                            {
                                tableLayoutHeader.Controls.Add(_flowHeaderRow2, 0, 1);
                                tableLayoutHeader.SetColumnSpan(_flowHeaderRow2, 4);
                            }
                            _flowHeaderRow2.Visible = true;
                        }

                        if (flowHeaderRight != null)
                        {
                            flowHeaderRight.SuspendLayout();
                            flowHeaderRight.WrapContents = false;
                            flowHeaderRight.FlowDirection = FlowDirection.LeftToRight;
                            flowHeaderRight.Padding = Padding.Empty;
                            flowHeaderRight.AutoSize = true;
                            flowHeaderRight.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                            flowHeaderRight.Dock = DockStyle.Fill;

                            // In the two-row layout only the clock and the close button stay in
                            // the right-hand flow panel. The other controls move to the second row
                            // below.
                            if (lblClock != null && lblClock.Parent != flowHeaderRight) flowHeaderRight.Controls.Add(lblClock);
                            if (btnHeaderClose != null && btnHeaderClose.Parent != flowHeaderRight) flowHeaderRight.Controls.Add(btnHeaderClose);
                            
                            // Fixes the order as clock first, then close, whatever order the
                            // controls were added in.
                            flowHeaderRight.Controls.SetChildIndex(lblClock, 0);
                            flowHeaderRight.Controls.SetChildIndex(btnHeaderClose, 1);
                            
                            flowHeaderRight.ResumeLayout(false);
                            flowHeaderRight.PerformLayout();
                        }

                        if (_flowHeaderRow2 != null)
                        {
                            _flowHeaderRow2.SuspendLayout();
                            // Adding a control to a different Controls collection moves it out of
                            // its previous parent. This is how the badge and buttons leave
                            // flowHeaderRight.
                            if (lblHeaderCloudSyncBadge != null && lblHeaderCloudSyncBadge.Parent != _flowHeaderRow2) _flowHeaderRow2.Controls.Add(lblHeaderCloudSyncBadge);
                            if (btnHeaderFiscalMode != null && btnHeaderFiscalMode.Parent != _flowHeaderRow2) _flowHeaderRow2.Controls.Add(btnHeaderFiscalMode);
                            if (btnHeaderCloudConnection != null && btnHeaderCloudConnection.Parent != _flowHeaderRow2) _flowHeaderRow2.Controls.Add(btnHeaderCloudConnection);
                            if (btnHeaderSettings != null && btnHeaderSettings.Parent != _flowHeaderRow2) _flowHeaderRow2.Controls.Add(btnHeaderSettings);
                            
                            // Fixes the second-row order: badge, fiscal mode, cloud connection,
                            // then settings.
                            _flowHeaderRow2.Controls.SetChildIndex(lblHeaderCloudSyncBadge, 0);
                            _flowHeaderRow2.Controls.SetChildIndex(btnHeaderFiscalMode, 1);
                            _flowHeaderRow2.Controls.SetChildIndex(btnHeaderCloudConnection, 2);
                            _flowHeaderRow2.Controls.SetChildIndex(btnHeaderSettings, 3);
                            _flowHeaderRow2.ResumeLayout(false);
                            _flowHeaderRow2.PerformLayout();
                        }

                        if (tableLayoutHeader != null)
                        {
                            // The header table is resumed only after both flow panels have
                            // finished their own layout.
                            tableLayoutHeader.ResumeLayout(false);
                            tableLayoutHeader.PerformLayout();
                        }

                        int vPad = panelHeader.Padding.Vertical;
                        // The header occupies row 1 of the root table when the bootstrap layout is
                        // prepared, and row 0 otherwise.
                        int headerRowIdx = _bootstrapTableLayoutPrepared ? 1 : 0;
                        if (headerRowIdx < tableLayoutRoot.RowStyles.Count)
                        {
                            // Two button rows plus padding plus 8. For example, btnH 40 and
                            // vHeaderPad 4 (vPad 8) give 40 * 2 + 8 + 8 = 96.
                            int rowH = btnH * 2 + vPad + 8;
                            var rs = tableLayoutRoot.RowStyles[headerRowIdx];
                            rs.SizeType = SizeType.Absolute;
                            rs.Height = rowH;
                        }
                    }
                    else
                    {
                        // In the single-row header the second-row panel is hidden, not removed, so
                        // it can be reused later.
                        if (_flowHeaderRow2 != null) _flowHeaderRow2.Visible = false;

                        if (tableLayoutHeader != null)
                        {
                            tableLayoutHeader.SuspendLayout();
                            // The table is reduced to one row that fills the height; a leftover
                            // second row style is collapsed to 0.
                            tableLayoutHeader.RowCount = 1;
                            if (tableLayoutHeader.RowStyles.Count > 0)
                            {
                                tableLayoutHeader.RowStyles[0].SizeType = SizeType.Percent;
                                tableLayoutHeader.RowStyles[0].Height = 100f;
                            }
                            if (tableLayoutHeader.RowStyles.Count > 1)
                            {
                                tableLayoutHeader.RowStyles[1].SizeType = SizeType.Absolute;
                                tableLayoutHeader.RowStyles[1].Height = 0f;
                            }
                        }

                        if (flowHeaderRight != null)
                        {
                            flowHeaderRight.SuspendLayout();
                            flowHeaderRight.WrapContents = false;
                            flowHeaderRight.FlowDirection = FlowDirection.LeftToRight;
                            flowHeaderRight.Padding = Padding.Empty;
                            flowHeaderRight.AutoSize = true;
                            flowHeaderRight.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                            flowHeaderRight.Dock = DockStyle.Fill;

                            // All six header controls are gathered back into the right flow panel.
                            // This also undoes a previous two-row pass that moved some of them to
                            // the second row.
                            if (lblHeaderCloudSyncBadge != null && lblHeaderCloudSyncBadge.Parent != flowHeaderRight) flowHeaderRight.Controls.Add(lblHeaderCloudSyncBadge);
                            if (btnHeaderFiscalMode != null && btnHeaderFiscalMode.Parent != flowHeaderRight) flowHeaderRight.Controls.Add(btnHeaderFiscalMode);
                            if (btnHeaderCloudConnection != null && btnHeaderCloudConnection.Parent != flowHeaderRight) flowHeaderRight.Controls.Add(btnHeaderCloudConnection);
                            if (btnHeaderSettings != null && btnHeaderSettings.Parent != flowHeaderRight) flowHeaderRight.Controls.Add(btnHeaderSettings);
                            if (lblClock != null && lblClock.Parent != flowHeaderRight) flowHeaderRight.Controls.Add(lblClock);
                            if (btnHeaderClose != null && btnHeaderClose.Parent != flowHeaderRight) flowHeaderRight.Controls.Add(btnHeaderClose);

                            // Fixes the single-row order: badge, fiscal mode, cloud connection,
                            // settings, clock, close.
                            flowHeaderRight.Controls.SetChildIndex(lblHeaderCloudSyncBadge, 0);
                            flowHeaderRight.Controls.SetChildIndex(btnHeaderFiscalMode, 1);
                            flowHeaderRight.Controls.SetChildIndex(btnHeaderCloudConnection, 2);
                            flowHeaderRight.Controls.SetChildIndex(btnHeaderSettings, 3);
                            flowHeaderRight.Controls.SetChildIndex(lblClock, 4);
                            flowHeaderRight.Controls.SetChildIndex(btnHeaderClose, 5);

                            flowHeaderRight.ResumeLayout(false);
                            flowHeaderRight.PerformLayout();
                        }

                        if (tableLayoutHeader != null)
                        {
                            tableLayoutHeader.ResumeLayout(false);
                            tableLayoutHeader.PerformLayout();
                        }

                        int vPad = panelHeader.Padding.Vertical;
                        int headerRowIdx = _bootstrapTableLayoutPrepared ? 1 : 0;
                        if (headerRowIdx < tableLayoutRoot.RowStyles.Count)
                        {
                            // One button row plus padding plus 4, floored at the profile's minimum
                            // header height. For example, btnH 40 and vHeaderPad 8 (vPad 16) give
                            // 60, which is raised to LayoutPx(HeaderRowMinHeight) if that is
                            // larger.
                            int rowH = btnH + vPad + 4;
                            var rs = tableLayoutRoot.RowStyles[headerRowIdx];
                            rs.SizeType = SizeType.Absolute;
                            rs.Height = Math.Max(rowH, LayoutPx(PosLayout.HeaderRowMinHeight));
                        }
                    }
                }

                // This runs even when the header block was skipped. The customer row height is
                // updated only when that row is already absolute-sized.
                if (tableLayoutRightQuick != null && tableLayoutRightQuick.RowStyles.Count > 0
                    && tableLayoutRightQuick.RowStyles[0].SizeType == SizeType.Absolute)
                    tableLayoutRightQuick.RowStyles[0].Height = LayoutPx(PosLayout.CustomerRowHeight);
            }
            catch
            {
                // Kritik değil — sabit buton/satır boyutlarında kalır.
            }
        }
        /// <summary>
        /// A light header button (fiscal mode, cloud connection, settings): fixed size, hand
        /// cursor and touch feedback around the colours it already has.
        /// </summary>
        private static void ApplyPrimaryCommandButtonStyle(SimpleButton btn, int width, int height)
        {
            // The button is sized through a metrics value carrying only the height. Its existing
            // appearance colours are kept, with white and a dark grey used where they are empty.
            if (btn == null) return;
            var metrics = new HeaderButtonMetrics { btnH = height };
            ApplyHeaderButtonSize(btn, width, ref metrics);
            Color back = btn.Appearance.BackColor.IsEmpty ? Color.White : btn.Appearance.BackColor;
            Color fore = btn.Appearance.ForeColor.IsEmpty ? Color.FromArgb(56, 60, 70) : btn.Appearance.ForeColor;
            ApplyTouchLightChrome(btn, back, fore);
        }

        /// <summary>The red header close button, sized like the other header buttons.</summary>
        private static void ApplyDangerCommandButtonStyle(SimpleButton btn, int width, int height)
        {
            // The button gets the same sizing as the light buttons, then a flat fill in
            // PosReceiptCancel with white text.
            if (btn == null) return;
            var metrics = new HeaderButtonMetrics { btnH = height };
            ApplyHeaderButtonSize(btn, width, ref metrics);
            ApplyTouchColoredFlat(btn, PosReceiptCancel, Color.White);
        }

        /// <summary>
        /// Handles form resizes, skipping minimized windows and any time the handle is missing, the
        /// form is disposed or responsive layout is suppressed.
        /// </summary>
        private void MainForm_Resize_ResponsiveLayout(object sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Minimized)
                return;

            if (!IsHandleCreated || IsDisposed || _suppressResponsiveLayout)
                return;

            // The cache is cleared before the fingerprint is computed below.
            ResponsiveLayoutService.InvalidateCache();

            // A maximize, restore or similar state change applies the layout immediately,
            // bypassing the timer. The stored fingerprint is reset to int.MinValue first.
            if (WindowState != _lastWindowState)
            {
                _lastWindowState = WindowState;
                _layoutFingerprint = int.MinValue;
                ApplyResponsiveLayout();
                return;
            }

            // When the fingerprint matches the last applied layout, nothing needs to change and no
            // timer is started.
            if (ComputeLayoutFingerprint() == _layoutFingerprint)
                return;

            // The timer is created once on first need. Its tick stops the timer before working, so
            // each start produces at most one layout pass.
            if (_responsiveLayoutTimer == null)
            {
                _responsiveLayoutTimer = new Timer { Interval = 60 };
                _responsiveLayoutTimer.Tick += (s, ev) =>
                {
                    _responsiveLayoutTimer.Stop();
                    if (!IsDisposed && IsHandleCreated)
                        ApplyResponsiveLayout();
                };
            }

            // Stopping then starting restarts the 60 ms interval. A burst of resize events
            // therefore yields a single layout pass 60 ms after the last one.
            _responsiveLayoutTimer.Stop();
            _responsiveLayoutTimer.Start();
        }

        /// <summary>
        /// The cache and fingerprint are cleared even when the handle is not ready, so the next
        /// applied layout is not skipped. The layout itself is queued with BeginInvoke instead of
        /// running inside the DPI event.
        /// </summary>
        private void MainForm_DpiChanged_ResponsiveLayout(object sender, DpiChangedEventArgs e)
        {
            ResponsiveLayoutService.InvalidateCache();
            _layoutFingerprint = int.MinValue;
            if (IsDisposed || !IsHandleCreated)
                return;
            BeginInvoke((Action)ApplyResponsiveLayout);
        }
        /// <summary>
        /// Recomputes and applies the whole responsive layout. It returns early while product cards
        /// are being built or layout is suppressed. It also returns early when the fingerprint is
        /// unchanged, but only after the first layout has completed: _openingLayoutReady is false
        /// before that.
        /// </summary>
        private void ApplyResponsiveLayout()
        {
            if (IsDisposed || _suppressResponsiveLayout || _isBuildingProductCards)
                return;

            ResponsiveLayoutService.InvalidateCache();

            int fp = ComputeLayoutFingerprint();
            if (fp == _layoutFingerprint && _openingLayoutReady)
                return;

            var sw = Stopwatch.StartNew();
            // Layout is suspended on the form, the root table and the main table. The finally
            // block resumes them in reverse order, and only the form's resume forces a layout
            // pass.
            SuspendLayout();
            tableLayoutRoot?.SuspendLayout();
            tableLayoutMain?.SuspendLayout();
            try
            {
                // Header chrome is sized before the Adapt passes, so the header row height is set
                // before the panels below are sized.
                ApplyDpiAwareChromeSizes();

                AdaptShortScreenOuterPadding();
                AdaptMainColumnsToClientWidth();
                AdaptRightPanelToClientHeight();
                AdaptLeftPanelToClientHeight();
                AdaptCartTotalsLayout();
                AdaptBasketStripHeight();
                AdaptTouchCartColumns();
                UpdateSelectedCustomerPanel();
                ApplyInlineDiscountProfileSizes();

                try
                {
                    // The product host and group scroll resize handlers are called directly so
                    // they re-measure against the new sizes. Their exceptions are swallowed so the
                    // fingerprint below is still recorded.
                    PanelProductHost_Resize(panelProductHost, EventArgs.Empty);
                    PanelGroupScroll_Resize(panelGroupScroll, EventArgs.Empty);
                }
                catch
                {
                }

                // The fingerprint is stored only when every step above returns normally. If one
                // throws, the finally block still resumes layout, and the next call retries
                // because the stored value is unchanged.
                _layoutFingerprint = fp;
                _openingLayoutReady = true;

                var p = PosLayout;
                ResponsiveLayoutService.LogLayout(this, p, $"ms={sw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)}");
                // Values are formatted with the invariant culture so the log reads the same under
                // any regional settings.
                PosLayoutLog(
                    $"resolution={ClientSize.Width.ToString(CultureInfo.InvariantCulture)}x{ClientSize.Height.ToString(CultureInfo.InvariantCulture)} " +
                    $"profile={p.Kind.ToString()} scale={GetPosLayoutScale().ToString("0.00", CultureInfo.InvariantCulture)} " +
                    $"left={p.LeftColPercent.ToString("0.#", CultureInfo.InvariantCulture)} center={p.CenterColPercent.ToString("0.#", CultureInfo.InvariantCulture)} right={p.RightColPercent.ToString("0.#", CultureInfo.InvariantCulture)} " +
                    $"ms={sw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)}");
            }
            finally
            {
                tableLayoutMain?.ResumeLayout(false);
                tableLayoutRoot?.ResumeLayout(false);
                ResumeLayout(true);
            }
        }

        /// <summary>
        /// Sets outer padding, card padding and fixed heights from the current profile. The
        /// vertical main padding and the barcode row height shrink on short windows.
        /// </summary>
        private void AdaptShortScreenOuterPadding()
        {
            var p = PosLayout;
            bool shortScreen = p.IsShortWindow;
            if (tableLayoutMain != null)
            {
                int yPad = shortScreen ? 4 : p.MainPadding;
                tableLayoutMain.Padding = new Padding(p.MainPadding, yPad, p.MainPadding, yPad);
            }

            if (panelCenterCard != null)
                panelCenterCard.Padding = new Padding(p.CardPadding);

            if (panelRightCard != null)
            {
                // The right card padding is two less than the panel padding but never below 4.
                // Auto-scroll is turned off so the right card does not scroll.
                panelRightCard.Padding = new Padding(Math.Max(4, p.PanelPadding - 2));
                panelRightCard.AutoScroll = false;
                panelRightCard.AutoScrollMinSize = Size.Empty;
            }

            if (tableLayoutRightRoot != null)
            {
                tableLayoutRightRoot.Padding = shortScreen ? new Padding(2) : new Padding(4);
                tableLayoutRightRoot.MinimumSize = Size.Empty;
            }

            if (panelBarcodeRow != null)
            {
                panelBarcodeRow.MinimumSize = new Size(0, shortScreen ? LayoutPx(99) : LayoutPx(115));
            }

            // Row 3 of the root table gets the status bar height, but only when the bootstrap
            // layout is prepared and the table has at least four rows.
            if (_bootstrapTableLayoutPrepared && tableLayoutRoot != null && tableLayoutRoot.RowStyles.Count >= 4)
            {
                tableLayoutRoot.RowStyles[3].SizeType = SizeType.Absolute;
                tableLayoutRoot.RowStyles[3].Height = p.StatusBarHeight;
            }
        }

        private int GetCartRowHeightPx() => PosLayout.CartRowHeight;

        /// <summary>
        /// Applies the profile's cart row height to one row, skipping null rows and the new-row
        /// placeholder.
        /// </summary>
        private void ApplyCartRowHeight(DataGridViewRow row)
        {
            if (row == null || row.IsNewRow)
                return;
            int h = GetCartRowHeightPx();
            // MinimumHeight must move together with Height.
            if (row.MinimumHeight > h)
                row.MinimumHeight = Math.Max(18, h);
            if (row.Height != h)
                row.Height = h;
        }
        /// <summary>
        /// The _cartColumnSizing flag stops re-entry. Resizing columns can raise
        /// GridCart_FluidResize, which checks the same flag. A grid with no columns is left
        /// untouched.
        /// </summary>
        private void AdaptTouchCartColumns()
        {
            if (_cartColumnSizing || gridCart == null || gridCart.Columns.Count == 0)
                return;
            _cartColumnSizing = true;
            try
            {
                AdaptTouchCartColumnsCore();
            }
            finally
            {
                _cartColumnSizing = false;
            }
        }
        /// <summary>
        /// Ignores width changes of less than 2 pixels against _cartSizedForWidth, so small jitters
        /// do not trigger a column resize.
        /// </summary>
        private void GridCart_FluidResize(object sender, EventArgs e)
        {
            if (_cartColumnSizing || gridCart == null || !gridCart.IsHandleCreated)
                return;
            if (Math.Abs(gridCart.ClientSize.Width - _cartSizedForWidth) < 2)
                return;
            AdaptTouchCartColumns();
        }

        /// <summary>
        /// Returns the usable cart width. ClientSize falls back to Width when it is under 40, and
        /// each visible vertical scrollbar child is subtracted. The result is never below 40. For
        /// example, client 30, Width 300 and a 17-pixel scrollbar give 283.
        /// </summary>
        private int CartGridDisplayWidth()
        {
            int w = gridCart.ClientSize.Width;
            if (w < 40)
                w = Math.Max(40, gridCart.Width);
            for (int i = 0; i < gridCart.Controls.Count; i++)
            {
                if (gridCart.Controls[i] is VScrollBar vsb && vsb.Visible)
                    w -= vsb.Width;
            }

            return Math.Max(40, w);
        }
    }
}
