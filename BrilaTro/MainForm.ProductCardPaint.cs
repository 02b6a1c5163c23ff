/*
 * Builds and paints one product tile for the sales grid. Static factories create the name, price
 * and stock labels. ApplyLayout sizes the tile, then runs footer sizing, image-box layout,
 * price-strip layout and the clip updates in that order. Owner-draw handlers paint the drop
 * shadow, the rounded price pill and the letter placeholder. The price label ends up hidden and
 * only supplies the text and font that PriceStrip_OnPaint draws on its pill. Click, hover and
 * press handlers are attached recursively to child controls and share _cardHover, _cardPressed and
 * _clickFillTimer, which together choose the ring color, the padding and the footer fill.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using DevExpress.Utils;
using DrawingFontStyle = System.Drawing.FontStyle;

namespace BrilaTro
{
    public partial class MainForm
    {
        private sealed partial class PosProductCardControl : System.Windows.Forms.Panel
        {
            /// <summary>
            /// Creates the name label with wrapping on and trimming off, so a long name breaks over
            /// lines instead of ending in an ellipsis. The full name is also set as its tooltip.
            /// </summary>
            private static DevExpress.XtraEditors.LabelControl CreateNameLabel(string name)
            {
                var lbl = new DevExpress.XtraEditors.LabelControl
                {
                    Text = name,
                    Dock = DockStyle.Fill,
                    AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None,
                    Height = ProductCardFooterNameRowHeight,
                    Visible = true
                };
                // Turning off the default look-and-feel and forcing Flat keeps the application
                // skin from drawing over the colors set below.
                lbl.LookAndFeel.UseDefaultLookAndFeel = false;
                lbl.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
                lbl.Appearance.Font = MainForm.MakeUiFontStatic("Segoe UI", 10f, System.Drawing.FontStyle.Bold);
                lbl.AutoEllipsis = false;
                lbl.Appearance.ForeColor = Color.FromArgb(15, 23, 42);
                lbl.Appearance.BackColor = Color.Transparent;
                // DevExpress applies the Font, ForeColor and BackColor set above only when these
                // Use options are enabled. The same holds for the text options and UseTextOptions
                // further down.
                lbl.Appearance.Options.UseFont = true;
                lbl.Appearance.Options.UseForeColor = true;
                lbl.Appearance.Options.UseBackColor = true;
                lbl.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
                lbl.Appearance.TextOptions.Trimming = Trimming.None;
                lbl.Appearance.TextOptions.VAlignment = VertAlignment.Center;
                lbl.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
                lbl.Appearance.Options.UseTextOptions = true;
                lbl.ToolTip = name;
                return lbl;
            }

            /// <summary>
            /// N2 formats with two decimals and group separators in the current culture. For
            /// example, 1234.5 becomes ₺1,234.50 under an English culture and ₺1.234,50 under a
            /// Turkish one.
            /// </summary>
            private static DevExpress.XtraEditors.LabelControl CreatePriceLabel(decimal price)
            {
                var lbl = new DevExpress.XtraEditors.LabelControl
                {
                    Text = "₺" + price.ToString("N2"),
                    Dock = DockStyle.Fill,
                    AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None,
                    Height = ProductCardFooterPriceRowHeight
                };
                lbl.LookAndFeel.UseDefaultLookAndFeel = false;
                lbl.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
                lbl.Appearance.Font = MainForm.MakeUiFontStatic("Segoe UI", 12f, System.Drawing.FontStyle.Bold);
                lbl.AutoEllipsis = false;
                lbl.Appearance.ForeColor = MainForm.ProductCardPriceBlue;
                lbl.Appearance.BackColor = Color.Transparent;
                lbl.Appearance.Options.UseFont = true;
                lbl.Appearance.Options.UseForeColor = true;
                lbl.Appearance.Options.UseBackColor = true;
                lbl.Appearance.TextOptions.VAlignment = VertAlignment.Center;
                lbl.Appearance.TextOptions.HAlignment = HorzAlignment.Near;
                lbl.Appearance.Options.UseTextOptions = true;
                return lbl;
            }

            /// <summary>
            /// The stock label shares the price row height and is right-aligned with ellipsis
            /// allowed. LayoutPriceStrip and ApplyFooterForImageState both set it invisible.
            /// </summary>
            private static DevExpress.XtraEditors.LabelControl CreateStockLabel(decimal stockQty)
            {
                var lbl = new DevExpress.XtraEditors.LabelControl
                {
                    Text = FormatStockForCard(stockQty),
                    Dock = DockStyle.Fill,
                    AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None,
                    Height = ProductCardFooterPriceRowHeight
                };
                lbl.LookAndFeel.UseDefaultLookAndFeel = false;
                lbl.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
                lbl.Appearance.Font = MainForm.MakeUiFontStatic("Segoe UI Semibold", 8f, System.Drawing.FontStyle.Regular);
                lbl.Appearance.ForeColor = Color.FromArgb(70, 78, 92);
                lbl.AutoEllipsis = true;
                lbl.Appearance.BackColor = Color.Transparent;
                lbl.Appearance.Options.UseFont = true;
                lbl.Appearance.Options.UseForeColor = true;
                lbl.Appearance.Options.UseBackColor = true;
                lbl.Appearance.TextOptions.VAlignment = VertAlignment.Center;
                lbl.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
                lbl.Appearance.Options.UseTextOptions = true;
                return lbl;
            }

            /// <summary>
            /// Produces the single placeholder character drawn by TopHost_OnPaint. A null, blank or
            /// lone "-" name gives "?".
            /// </summary>
            private static string FirstProductLetter(string name)
            {
                name = (name ?? string.Empty).Trim();
                if (name.Length == 0 || name == "-")
                {
                    return "?";
                }

                // Upper-casing with the Turkish culture maps a dotted i to İ rather than I, so
                // "ipek" yields "İ". Substring(0, 1) takes one UTF-16 unit.
                return name.Substring(0, 1).ToUpper(new System.Globalization.CultureInfo("tr-TR"));
            }

            private static string FormatStockForCard(decimal stockQty)
            {
                // A whole quantity prints without decimals, so 12.000m gives "Stok 12". A
                // fractional one keeps at most two decimals, so 2.5 gives "Stok 2.5" or "Stok 2,5"
                // by culture, and 2.375 rounds to 2.38.
                if (stockQty == decimal.Truncate(stockQty))
                {
                    return "Stok " + ((long)stockQty).ToString(System.Globalization.CultureInfo.CurrentCulture);
                }

                return "Stok " + stockQty.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
            }

            /// <summary>
            /// Paints the price pill on the strip panel. The strip is first cleared to its own
            /// BackColor, which SetFooterBackColor keeps in step with the hover and click fill. A
            /// blue rounded pill is filled, and the price label's text is drawn over it in white,
            /// using the font that ApplyFooterForImageState shrank to fit.
            /// </summary>
            private void PriceStrip_OnPaint(object sender, PaintEventArgs e)
            {
                var strip = (System.Windows.Forms.Panel)sender;
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(strip.BackColor);

                // Margins scale from the whole card's width, not the strip's width, so they match
                // the values ApplyFooterForImageState assumed when it fitted the price font.
                int cardW = Math.Max(8, Width);
                if (strip.Width < 8 || strip.Height < 8)
                {
                    return;
                }

                float cardScale = MainForm.ProductCardScale(cardW);
                int sideMargin = Math.Max(3, (int)Math.Round(cardW * 0.035f));
                int bottomMargin = Math.Max(5, (int)Math.Round(6f * cardScale));
                // pillTop works out to the margin, so the pill runs to the strip's bottom edge.
                // For example, a 40 px strip with a 6 px margin gives a pill from y = 6 to 40. A
                // strip shorter than 16 px still gets a 16 px pill starting at y = 0.
                int pillH = Math.Max(16, strip.Height - bottomMargin);
                int pillTop = Math.Max(0, strip.Height - pillH);
                // With a 200 px card, sideMargin is round(7) = 7. On a 180 px strip the pill is
                // then 166 px wide and starts at x = 7, because the centering term (180 - 166) / 2
                // equals the margin.
                int pillW = Math.Max(8, strip.Width - sideMargin * 2);
                var pillRect = new Rectangle(Math.Max(0, (strip.Width - pillW) / 2), pillTop, pillW, pillH);

                // A radius of half the height gives fully rounded ends, with a minimum of 6 px.
                int radius = Math.Max(6, pillH / 2);
                using (var path = MainForm.RoundedRect(pillRect, radius))
                using (var br = new SolidBrush(MainForm.ProductCardPriceBlue))
                {
                    g.FillPath(br, path);
                }

                string priceText = _lblPrice?.Text ?? "";
                var priceFont = _lblPrice?.Appearance?.Font;
                // Without a price label, font or text, the empty blue pill is left as drawn.
                if (priceFont == null || priceText.Length == 0)
                {
                    return;
                }

                // For a 34 px pill the padding is max(8, 11) = 11, which narrows the text box by
                // 11 px on each side. The text is single-line and centered both ways.
                int textPad = Math.Max(8, pillH / 3);
                var textRect = pillRect;
                textRect.Inflate(-textPad, 0);
                System.Windows.Forms.TextRenderer.DrawText(
                    g,
                    priceText,
                    priceFont,
                    textRect,
                    Color.White,
                    System.Windows.Forms.TextFormatFlags.HorizontalCenter
                    | System.Windows.Forms.TextFormatFlags.NoPrefix
                    | System.Windows.Forms.TextFormatFlags.SingleLine
                    | System.Windows.Forms.TextFormatFlags.VerticalCenter
                    | System.Windows.Forms.TextFormatFlags.NoPadding);
            }

            /// <summary>
            /// Makes the price label fill its container and hides the stock label. It does nothing
            /// when the price label was never created.
            /// </summary>
            private void LayoutPriceStrip()
            {
                if (_lblPrice == null)
                {
                    return;
                }

                _lblPrice.Dock = DockStyle.Fill;
                if (_lblStock != null)
                {
                    _lblStock.Visible = false;
                }
            }

            /// <summary>
            /// Resizes the footer for the current tile width. It reads the fluid metrics, shrinks
            /// the price font until the text fits the pill width, and restyles the name and price
            /// labels. It then sets the footer height to the name rows plus the price block plus
            /// padding, and repaints the price strip.
            /// </summary>
            private void ApplyFooterForImageState()
            {
                int tileW = Math.Max(8, Width);
                int priceBlock;
                int nameRowH;
                float namePt;
                float pricePt;
                MainForm.GetFluidCardMetrics(tileW, out nameRowH, out priceBlock, out namePt, out pricePt);

                var chrome = MainForm.ProductCardChrome(tileW);
                var innerPad = MainForm.ProductCardFooterPadding(tileW);
                string priceText = _lblPrice?.Text ?? "";
                int sideMargin = Math.Max(3, (int)Math.Round(tileW * 0.035f));
                // With priceBlock 40 and scale 1, the pill is 40 - max(3, 4) = 36 px high, so
                // pillPad is max(8, 12) = 12. The height never goes below 18.
                int pillHeight = Math.Max(18, priceBlock - Math.Max(3, (int)Math.Round(4f * MainForm.ProductCardScale(tileW))));
                int pillPad = Math.Max(8, pillHeight / 3);
                // The widest usable pill is the tile width minus the chrome, the footer padding,
                // the side margins on both sides and the text padding inside the pill. The value
                // never drops below 12 px.
                int pillMaxWidth = Math.Max(12, tileW - chrome.Horizontal - innerPad.Horizontal - sideMargin * 2 - pillPad * 2);
                // The text is measured on one line without padding at an unbounded size, so the
                // result is its natural width.
                var priceMeasureFlags = System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.NoPadding;
                // Steps the bold price font down by 0.25 pt until the measured width plus 6 px
                // fits pillMaxWidth. For example, if the text measures 118 px against a limit of
                // 120, 124 > 120, so it tries 0.25 pt smaller. When nothing fits, the loop stops
                // once pricePt is no longer above 6. Empty text measures 0 and stops at once. Each
                // trial font is disposed after measuring.
                while (pricePt > 6f)
                {
                    using (var f = MainForm.MakeUiFontStatic("Segoe UI", pricePt, System.Drawing.FontStyle.Bold))
                    {
                        int measured = System.Windows.Forms.TextRenderer
                            .MeasureText(priceText, f, new System.Drawing.Size(int.MaxValue, int.MaxValue), priceMeasureFlags).Width;
                        if (measured + 6 <= pillMaxWidth)
                        {
                            break;
                        }
                    }

                    pricePt -= 0.25f;
                }

                // The name label is restyled on every layout because namePt depends on the tile
                // width.
                _lblName.Text = _productName;
                _lblName.Visible = true;
                _lblName.Height = nameRowH;
                _lblName.Appearance.Font = MainForm.MakeUiFontStatic("Segoe UI", namePt, System.Drawing.FontStyle.Bold);
                _lblName.Appearance.Options.UseFont = true;
                _lblName.Appearance.ForeColor = Color.FromArgb(15, 23, 42);
                _lblName.Appearance.Options.UseForeColor = true;
                _lblName.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
                _lblName.AutoEllipsis = false;
                _lblName.Appearance.TextOptions.VAlignment = VertAlignment.Center;
                _lblName.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
                _lblName.Appearance.TextOptions.Trimming = Trimming.None;
                _lblName.Appearance.Options.UseTextOptions = true;

                if (_lblPrice != null)
                {
                    _lblPrice.Height = priceBlock;
                    _lblPrice.Appearance.Font = MainForm.MakeUiFontStatic("Segoe UI", pricePt, System.Drawing.FontStyle.Bold);
                    _lblPrice.Appearance.Options.UseFont = true;
                    // The label stays hidden. Its Text and Font remain the source that
                    // PriceStrip_OnPaint draws on the pill.
                    _lblPrice.Visible = false;
                    _lblPrice.Appearance.ForeColor = Color.White;
                    _lblPrice.Appearance.Options.UseForeColor = true;
                    _lblPrice.AutoEllipsis = false;
                    _lblPrice.Padding = new System.Windows.Forms.Padding(0);
                    _lblPrice.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
                    _lblPrice.Appearance.TextOptions.Trimming = Trimming.None;
                    _lblPrice.Appearance.TextOptions.VAlignment = VertAlignment.Center;
                    _lblPrice.Appearance.Options.UseTextOptions = true;
                }

                if (_lblStock != null)
                {
                    _lblStock.Visible = false;
                }

                if (_footerInner != null)
                {
                    _footerInner.Padding = innerPad;
                }

                // Height beyond the standard card height for this width goes to the name row. For
                // example, a card 30 px taller than standard gives the name 30 px more and top
                // alignment, so extra wrapped lines grow downward. A shorter card is clamped at 0,
                // so the row never drops below nameRowH.
                int maxNameH = nameRowH + Math.Max(0, Height - MainForm.GetProductCardHeightPx(tileW));
                _lblName.Appearance.TextOptions.VAlignment = maxNameH > nameRowH ? VertAlignment.Top : VertAlignment.Center;
                _footerPanel.Height = maxNameH + priceBlock + innerPad.Vertical;
                if (_priceStrip != null)
                {
                    // The pill geometry depends on the strip height, so the strip is repainted
                    // after every resize.
                    _priceStrip.Height = priceBlock;
                    _priceStrip.Invalidate();
                }
            }

            /// <summary>
            /// Records the image mode, frees the top image when switching to the placeholder, then
            /// re-runs footer sizing and repaints the top host.
            /// </summary>
            private void SetImageAreaMode(ImageAreaMode mode)
            {
                _imageAreaMode = mode;
                if (mode == ImageAreaMode.Placeholder)
                {
                    ClearTopProductImage();
                }

                ApplyFooterForImageState();
                _topHost?.Invalidate();
            }

            /// <summary>
            /// Returns the top area to the white background with the letter placeholder painted by
            /// TopHost_OnPaint, reapplies the rounded clip, and releases all image references the
            /// card holds. It does nothing without a top host.
            /// </summary>
            private void ClearTopProductImage()
            {
                if (_topHost == null)
                {
                    return;
                }

                SetTopHostGradientPaintEnabled(true);
                _topHost.BackColor = Color.White;
                _topHost.BackgroundImage = null;
                UpdateTopHostClip();

                if (_productImageBox != null)
                {
                    _productImageBox.Visible = false;
                    _productImageBox.BorderStyle = BorderStyle.None;
                    _productImageBox.BackColor = Color.White;
                    var oldImg = _productImageBox.Image;
                    _productImageBox.Image = null;
                    // The image currently shown is disposed here only when it is not _loadedImage.
                    // _loadedImage is disposed just below, so the shared object is never disposed
                    // twice.
                    if (oldImg != null && !ReferenceEquals(oldImg, _loadedImage))
                    {
                        oldImg.Dispose();
                    }
                }

                _loadedImage?.Dispose();
                _loadedImage = null;

                // A bitmap still waiting to be shown is dropped with the rest. Nulling the fields
                // afterwards makes a second clear harmless.
                _pendingBitmap?.Dispose();
                _pendingBitmap = null;
            }

            /// <summary>
            /// The flag keeps TopHost_OnPaint subscribed at most once. Repeated enables do not
            /// stack handlers, and disabling when it is not attached does nothing.
            /// </summary>
            private void SetTopHostGradientPaintEnabled(bool enabled)
            {
                if (_topHost == null)
                {
                    return;
                }

                if (enabled)
                {
                    if (!_topHostGradientPaintAttached)
                    {
                        _topHost.Paint += TopHost_OnPaint;
                        _topHostGradientPaintAttached = true;
                    }
                }
                else if (_topHostGradientPaintAttached)
                {
                    _topHost.Paint -= TopHost_OnPaint;
                    _topHostGradientPaintAttached = false;
                }
            }

            /// <summary>
            /// Stretches the image box over the top host's whole client area. The step is skipped
            /// while the host is under 2 px in either direction.
            /// </summary>
            private void LayoutProductImageBox()
            {
                if (_productImageBox == null || _topHost == null)
                {
                    return;
                }

                var rc = _topHost.ClientRectangle;
                if (rc.Width < 2 || rc.Height < 2)
                {
                    return;
                }

                _productImageBox.SetBounds(0, 0, rc.Width, rc.Height);
            }

            /// <summary>
            /// Every click flashes the fill, but activation is debounced. A click less than 280 ms
            /// after the last activation is ignored, so two quick clicks 150 ms apart add the
            /// product once. Tag must hold the ProductDto passed to _onActivate.
            /// </summary>
            private void Card_Click(object sender, EventArgs e)
            {
                FlashClickFill();

                var nowUtc = DateTime.UtcNow;
                if ((nowUtc - _lastActivateUtc).TotalMilliseconds < 280)
                {
                    return;
                }

                _lastActivateUtc = nowUtc;
                _onActivate((ProductDto)Tag);
            }

            /// <summary>
            /// Shows the click fill and reverts it to white 180 ms later. The timer is created once
            /// and reused. Stop then Start restarts the countdown, so rapid clicks extend the flash
            /// instead of ending it early.
            /// </summary>
            private void FlashClickFill()
            {
                if (IsDisposed)
                {
                    return;
                }

                ApplySurfaceFill(ProductCardClickFill);
                if (_clickFillTimer == null)
                {
                    _clickFillTimer = new System.Windows.Forms.Timer { Interval = 180 };
                    _clickFillTimer.Tick += (_, __) =>
                    {
                        _clickFillTimer.Stop();
                        if (!IsDisposed)
                        {
                            ApplySurfaceFill(Color.White);
                        }
                    };
                }

                _clickFillTimer.Stop();
                _clickFillTimer.Start();
            }

            /// <summary>
            /// The footer always takes the color. The top host takes it only when no product image
            /// covers it.
            /// </summary>
            private void ApplySurfaceFill(Color color)
            {
                SetFooterBackColor(color);
                if (!HasProductImageInTop && _topHost != null)
                {
                    _topHost.BackColor = color;
                    _topHost.Invalidate();
                }
            }

            /// <summary>
            /// Subscribes the click handler on the control and, recursively, on every child present
            /// at this moment, so clicks on labels or the image also activate the card.
            /// </summary>
            private void WireCardClick(Control c)
            {
                c.Click += Card_Click;
                foreach (Control child in c.Controls)
                {
                    WireCardClick(child);
                }
            }

            /// <summary>
            /// Wires the same hover and press handlers through the child tree and sets the hand
            /// cursor on each control.
            /// </summary>
            private void WireCardHover(Control c)
            {
                c.MouseEnter += Card_MouseEnter;
                c.MouseLeave += Card_MouseLeave;
                c.MouseDown += Card_MouseDown;
                c.MouseUp += Card_MouseUp;
                c.Cursor = Cursors.Hand;
                foreach (Control child in c.Controls)
                {
                    WireCardHover(child);
                }
            }

            /// <summary>
            /// Entering any part of the card turns on hover and keeps the current pressed state.
            /// </summary>
            private void Card_MouseEnter(object sender, EventArgs e)
            {
                SetCardHoverState(true, _cardPressed);
            }

            /// <summary>
            /// The check is deferred with BeginInvoke, and the cursor is then tested against the
            /// whole card. Leaving one child for another inside the card therefore does not drop
            /// hover. The disposed check covers a card removed before the queued call runs.
            /// </summary>
            private void Card_MouseLeave(object sender, EventArgs e)
            {
                var card = this;
                BeginInvoke((Action)(() =>
                {
                    if (card.IsDisposed)
                    {
                        return;
                    }

                    var local = card.PointToClient(System.Windows.Forms.Control.MousePosition);
                    if (!card.ClientRectangle.Contains(local))
                    {
                        SetCardHoverState(false, false);
                    }
                }));
            }

            /// <summary>
            /// Only the left button marks the card as pressed.
            /// </summary>
            private void Card_MouseDown(object sender, MouseEventArgs e)
            {
                if (e.Button != System.Windows.Forms.MouseButtons.Left)
                {
                    return;
                }

                SetCardHoverState(true, true);
            }

            /// <summary>
            /// Releasing the button clears the pressed state. Hover stays on only if the cursor is
            /// still over the card.
            /// </summary>
            private void Card_MouseUp(object sender, MouseEventArgs e)
            {
                if (e.Button != System.Windows.Forms.MouseButtons.Left)
                {
                    return;
                }

                var local = PointToClient(System.Windows.Forms.Control.MousePosition);
                bool inside = ClientRectangle.Contains(local);
                SetCardHoverState(inside, false);
            }

            /// <summary>
            /// Returns early when nothing changed, which avoids repaint churn from repeated enter
            /// and down events.
            /// </summary>
            private void SetCardHoverState(bool hover, bool pressed)
            {
                if (_cardHover == hover && _cardPressed == pressed)
                {
                    return;
                }

                _cardHover = hover;
                _cardPressed = pressed;

                var baseChrome = MainForm.ProductCardChrome(Math.Max(8, Width));
                // On hover, the top padding drops by 1 and the bottom padding grows by 2. A base
                // chrome of (4, 4, 4, 6), for example, becomes (4, 3, 4, 8), lifting the content
                // by a pixel.
                Padding = hover
                    ? new System.Windows.Forms.Padding(
                        baseChrome.Left,
                        Math.Max(0, baseChrome.Top - 1),
                        baseChrome.Right,
                        baseChrome.Bottom + 2)
                    : baseChrome;

                if (_chromeHost != null)
                {
                    // Pressed takes precedence over hover, and hover over the normal border color.
                    if (pressed)
                    {
                        _chromeHost.BackColor = MainForm.ProductCardPressedRing;
                    }
                    else if (hover)
                    {
                        _chromeHost.BackColor = MainForm.ProductCardHoverRing;
                    }
                    else
                    {
                        _chromeHost.BackColor = MainForm.ProductCardBorder;
                    }
                }

                // While the click flash timer runs, the footer keeps the flash color so a hover
                // change does not cut the flash short.
                if (_clickFillTimer == null || !_clickFillTimer.Enabled)
                {
                    SetFooterBackColor(Color.White);
                }
                _footerPanel?.Invalidate();
                Invalidate();
                Cursor = Cursors.Hand;
            }

            /// <summary>
            /// The footer panel, its inner panel and the price strip are kept the same color, so
            /// the strip's Clear in PriceStrip_OnPaint blends with the footer.
            /// </summary>
            private void SetFooterBackColor(Color color)
            {
                if (_footerPanel != null) _footerPanel.BackColor = color;
                if (_footerInner != null) _footerInner.BackColor = color;
                if (_priceStrip != null) _priceStrip.BackColor = color;
            }

            /// <summary>
            /// Public sizing entry point. It ignores widths below 1 and enforces a minimum height
            /// of 40. The footer is sized before the image box and the clip regions are computed,
            /// so those steps see the final heights.
            /// </summary>
            public void ApplyLayout(int width, int height)
            {
                if (width < 1)
                {
                    return;
                }

                // Clearing the size limits first stops earlier minimum or maximum values from
                // clamping the new bounds.
                MinimumSize = Size.Empty;
                MaximumSize = Size.Empty;
                SetBounds(Left, Top, width, Math.Max(40, height), BoundsSpecified.Size);
                Margin = new System.Windows.Forms.Padding(_productCardLayoutMargin);
                Padding = MainForm.ProductCardChrome(width);

                ApplyFooterForImageState();

                LayoutProductImageBox();
                LayoutPriceStrip();

                UpdateChromeClip();
                UpdateTopHostClip();

                if (HasProductImageInTop)
                {
                    _productImageBox?.BringToFront();
                    _topHost.BringToFront();
                    _productImageBox?.Invalidate(true);
                }
                else
                {
                    _topHost.Invalidate(true);
                }

                _chromeHost.Invalidate();
            }

            /// <summary>
            /// Clips the top host to a rectangle with rounded top corners, using the card's corner
            /// radius. The previous region is disposed only after the new one is assigned. The step
            /// is skipped below 4 px.
            /// </summary>
            private void UpdateTopHostClip()
            {
                if (_topHost == null || _topHost.Width < 4 || _topHost.Height < 4)
                {
                    return;
                }

                var r = _topHost.ClientRectangle;
                int radius = MainForm.ProductCardCornerRadiusFor(Width);
                using (var path = MainForm.TopRoundedRect(r, radius))
                {
                    var oldRegion = _topHost.Region;
                    _topHost.Region = new System.Drawing.Region(path);
                    oldRegion?.Dispose();
                }
            }

            /// <summary>
            /// Clears to the page color, then draws a soft layered shadow behind the chrome host: 3
            /// layers normally and 4 on hover, largest first. For example, the outer normal layer
            /// (i = 3) inflates 3 px sideways and 1 px vertically, moves down 4 px, adds 3 to the
            /// radius and uses alpha 9. Overlapping layers darken toward the card.
            /// </summary>
            protected override void OnPaintBackground(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.Clear(MainForm.ProductCardPageBack);

                if (_chromeHost == null || _chromeHost.Width < 8)
                {
                    return;
                }

                g.SmoothingMode = SmoothingMode.AntiAlias;
                var r = _chromeHost.Bounds;
                int passes = _cardHover ? 4 : 3;
                Color shadowBase = _cardHover
                    ? Color.FromArgb(37, 99, 235)
                    : Color.FromArgb(15, 23, 42);
                int shadowAlpha = _cardHover ? 16 : 9;
                for (int i = passes; i >= 1; i--)
                {
                    var sr = r;
                    sr.Inflate(i, Math.Max(1, i / 2));
                    sr.Offset(0, (_cardHover ? 2 : 1) + i);
                    using (var path = MainForm.RoundedRect(sr, MainForm.ProductCardCornerRadiusFor(Width) + i))
                    using (var sb = new SolidBrush(Color.FromArgb(shadowAlpha, shadowBase)))
                    {
                        g.FillPath(sb, path);
                    }
                }
            }

            /// <summary>
            /// Paints the placeholder letter centered in the top area, and returns when a product
            /// image is present. The drawing runs inside PosUiPerfProfiler.MeasurePaintBody under
            /// the given label.
            /// </summary>
            private void TopHost_OnPaint(object sender, PaintEventArgs e)
            {
                if (HasProductImageInTop)
                {
                    return;
                }

                BrilaTro.Services.PosUiPerfProfiler.MeasurePaintBody(
                    "PosProductCard.TopHostGradient",
                    () =>
                    {
                        var g = e.Graphics;
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        var r = _topHost.ClientRectangle;
                        if (r.Width < 2 || r.Height < 2)
                        {
                            return;
                        }

                        g.Clear(_topHost.BackColor);

                        string letter = FirstProductLetter(_productName);
                        // The letter is 22% of the width, clamped to 16–32 pt. A 100 px area gives
                        // 22 pt, and 200 px gives 44, which is capped at 32.
                        float letterSize = Math.Max(16f, Math.Min(32f, r.Width * 0.22f));
                        using (var letterFont = MainForm.MakeUiFontStatic("Segoe UI", letterSize, DrawingFontStyle.Bold))
                        {
                            System.Windows.Forms.TextRenderer.DrawText(
                                g,
                                letter,
                                letterFont,
                                r,
                                Color.FromArgb(156, 163, 175),
                                System.Windows.Forms.TextFormatFlags.HorizontalCenter
                                | System.Windows.Forms.TextFormatFlags.VerticalCenter
                                | System.Windows.Forms.TextFormatFlags.NoPadding);
                        }
                    });
            }

            /// <summary>
            /// Fills the rectangle with a vertical gradient from a lightened to a darkened version
            /// of the swatch.
            /// </summary>
            private static void DrawSwatchGradient(Graphics g, Rectangle r, Color swatch)
            {
                Color light = System.Windows.Forms.ControlPaint.Light(swatch, 0.22f);
                Color deep = System.Windows.Forms.ControlPaint.Dark(swatch, 0.18f);
                using (var br = new LinearGradientBrush(r, light, deep, LinearGradientMode.Vertical))
                {
                    g.FillRectangle(br, r);
                }
            }

            /// <summary>
            /// Fits the image inside dest with side insets, centered horizontally and resting 2 px
            /// above the bottom. For example, dest 140×100 gives insets of 10 and 8 and a fit box
            /// of 120×84. A 400×300 image then scales by min(0.3, 0.28) to 112×84 and lands at x +
            /// 14, y + 14.
            /// </summary>
            private static void DrawContainedProductImage(
                Graphics g,
                Rectangle dest,
                Image img)
            {
                if (img == null || dest.Width < 2 || dest.Height < 2)
                    return;

                int maxInsetX = Math.Max(4, dest.Width / 14);
                // The fit box height can exceed dest when width × 0.68 is larger than the height.
                // The safeHeight clamp below then shrinks both sides proportionally, keeping the
                // aspect ratio.
                int maxHeight = Math.Max(dest.Height, (int)Math.Round(dest.Width * 0.68));
                int maxInsetY = Math.Max(4, maxHeight / 12);
                Rectangle fitRect = new Rectangle(
                    dest.X + maxInsetX,
                    dest.Y,
                    Math.Max(2, dest.Width - (maxInsetX * 2)),
                    Math.Max(2, maxHeight - (maxInsetY * 2)));

                float scale = Math.Min(
                    (float)fitRect.Width / Math.Max(1, img.Width),
                    (float)fitRect.Height / Math.Max(1, img.Height));

                int drawW = Math.Max(1, (int)Math.Round(img.Width * scale));
                int drawH = Math.Max(1, (int)Math.Round(img.Height * scale));

                int safeHeight = Math.Max(2, dest.Height - 4);
                if (drawH > safeHeight)
                {
                    float shrink = (float)safeHeight / drawH;
                    drawH = safeHeight;
                    drawW = Math.Max(1, (int)Math.Round(drawW * shrink));
                }

                int dx = fitRect.X + (fitRect.Width - drawW) / 2;
                int dy = dest.Bottom - 2 - drawH;
                dy = Math.Max(dest.Y, dy);

                g.DrawImage(
                    img,
                    new Rectangle(dx, dy, drawW, drawH));
            }

            private bool PreferPlainProductName()
            {
                return true;
            }

            /// <summary>
            /// Chooses the largest name font size from the form's client width band and the header
            /// width. For example, a 1280 px form with a 95 px header gives 10, and a 1024 px form
            /// with a 70 px header gives 8. Without a MainForm the width is 0, and the widest
            /// band's rule applies.
            /// </summary>
            private int GetProductNameMaxFontPt(Rectangle r)
            {
                var form = FindForm() as MainForm;
                int viewportW = form?.ClientSize.Width ?? 0;
                if (viewportW > 0 && viewportW < 1100)
                {
                    if (r.Width >= 72)
                    {
                        return 9;
                    }

                    return 8;
                }

                if (viewportW > 0 && viewportW <= 1366)
                {
                    if (r.Width >= 90)
                    {
                        return 10;
                    }

                    return 9;
                }

                if (viewportW > 0 && viewportW < 1600)
                {
                    if (r.Width >= 100)
                    {
                        return 11;
                    }

                    return 10;
                }

                if (r.Width >= 100)
                {
                    return 11;
                }

                return 10;
            }

            /// <summary>
            /// Draws the swatch band, then the product name in white, centered and wrapped to at
            /// most 2 lines, or 3 when the band is at least 80 px high. It tries font sizes from
            /// the maximum down to 8 pt and draws with the first one whose wrapped height fits.
            /// </summary>
            private void DrawSwatchHeader(
                Graphics g,
                Rectangle r,
                string productName,
                Color swatch)
            {
                var bandColor = EnsureContrastSwatchForWhiteText(swatch);
                DrawSwatchGradient(g, r, bandColor);

                Color textColor = Color.White;

                var fontStyle = DrawingFontStyle.Regular;

                int innerInset = Math.Max(4, r.Width / 12);
                int topInset = r.Height >= 90
                    ? 10
                    : 6;
                var inner = new Rectangle(
                    r.X + innerInset,
                    r.Y + topInset,
                    Math.Max(20, r.Width - (innerInset * 2)),
                    Math.Max(20, r.Height - (topInset * 2)));

                var flags =
                    System.Windows.Forms.TextFormatFlags.EndEllipsis
                    | System.Windows.Forms.TextFormatFlags.HorizontalCenter
                    | System.Windows.Forms.TextFormatFlags.VerticalCenter
                    | System.Windows.Forms.TextFormatFlags.WordBreak
                    | System.Windows.Forms.TextFormatFlags.NoPadding;

                int spPt = GetProductNameMaxFontPt(r);
                int minPt = 8;
                int maxWrapLines = r.Height >= 80
                    ? 3
                    : 2;

                for (int ptSize = spPt; ptSize >= minPt; ptSize--)
                {
                    using (var font =
                        MainForm.MakeUiFontStatic("Segoe UI", ptSize, fontStyle))
                    {
                        // "Ay" measures a line height that includes both ascender and descender.
                        // The text box holds maxWrapLines such lines plus 4 px and is centered
                        // vertically in the whole band.
                        int lh = System.Windows.Forms.TextRenderer.MeasureText("Ay", font).Height;
                        int maxTextH = (lh * maxWrapLines) + 4;
                        var textRect = new Rectangle(inner.X, inner.Y, inner.Width, maxTextH);
                        textRect.Y = r.Y + Math.Max(0, (r.Height - textRect.Height) / 2);

                        Size constrained = System.Windows.Forms.TextRenderer.MeasureText(
                            g,
                            productName,
                            font,
                            new Size(textRect.Width, int.MaxValue),
                            flags);

                        // A 2 px tolerance applies. For example, with 15 px lines and 3 lines the
                        // box is 49 px, so a name needing 60 px fails and the next smaller size is
                        // tried.
                        if (constrained.Height <= textRect.Height + 2)
                        {
                            System.Windows.Forms.TextRenderer.DrawText(
                                g,
                                productName,
                                font,
                                textRect,
                                textColor,
                                flags);

                            return;
                        }
                    }
                }

                // Reached only when even 8 pt needs more height than the lines allowed. The box
                // clips the text and EndEllipsis marks where it is cut.
                using (var font =
                    MainForm.MakeUiFontStatic("Segoe UI", minPt, fontStyle))
                {
                    int lh = System.Windows.Forms.TextRenderer.MeasureText("Ay", font).Height;
                    int maxTextH = (lh * maxWrapLines) + 4;
                    var textRect = new Rectangle(inner.X, r.Y + Math.Max(0, (r.Height - maxTextH) / 2), inner.Width, maxTextH);
                    System.Windows.Forms.TextRenderer.DrawText(
                        g,
                        productName,
                        font,
                        textRect,
                        textColor,
                        flags);
                }
            }

        }
    }
}
