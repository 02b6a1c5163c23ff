/*
 * Sizes and styles the POS main form. It caches fonts, reads the responsive layout profile, and
 * derives product card dimensions, grid columns and card widths from the available width. It also
 * sets the hover and pressed colors of the touch buttons and keeps several cart baskets, each
 * stored as a snapshot of the cart grid. `_uiFontCache` is shared by the font and text-measuring
 * helpers. The basket methods share `_posBaskets`, `_activeBasketIndex`, `_selectedCustomer` and
 * `_globalDiscountAmount`. `EnsurePosBasketStrip` must run before saving a basket does anything,
 * and switching baskets always saves the old grid before loading the new one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.AspNetCore.SignalR.Client;
using BrilaTro.Models;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
namespace BrilaTro
{
    public partial class MainForm : XtraForm, IMessageFilter
    {
        /// <summary>
        /// Sizes below 8 pt become 8; other sizes round to a whole point with halves going up, so
        /// 10.5 gives 11 and 9.4 gives 9. Fewer distinct sizes means fewer cache entries.
        /// </summary>
        private static float SnapUiFontPt(float size)
        {
            if (size < 8f) return 8f;
            return (float)Math.Round(size, MidpointRounding.AwayFromZero);
        }

        /// <summary>Kalın/normal tekrarlı Font nesneleri — yeniden boyamayı ve GDI nesne yükünü azaltır.</summary>
        private Font MakeUiFont(string family, float size, FontStyle style)
        {
            // The key holds the snapped size, not the requested one, so 10.6 and 11.2 bold both
            // map to "Segoe UI|11|1". Invariant formatting keeps the key the same under any UI
            // culture.
            float ptKey = SnapUiFontPt(size);
            string cacheKey = family + "|" + ptKey.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "|" + ((int)style).ToString(System.Globalization.CultureInfo.InvariantCulture);
            Font f;
            // Every caller with the same key gets the same Font instance, so a caller that
            // disposes it leaves a disposed font in the cache for the others.
            if (_uiFontCache.TryGetValue(cacheKey, out f) && f != null)
                return f;
            // The font is built at the snapped size, so text drawn or measured with it uses the
            // rounded size, not the size passed in.
            f = new Font(family, ptKey, style, GraphicsUnit.Point);
            _uiFontCache[cacheKey] = f;
            return f;
        }

        /// <summary>
        /// Uses the same size snapping but no cache: each call creates a new Font that the caller
        /// owns.
        /// </summary>
        private static Font MakeUiFontStatic(string family, float size, FontStyle style)
            => new Font(family, SnapUiFontPt(size), style, GraphicsUnit.Point);
        private static void PosUiPerfLog(string phase, string detail = null)
        {
            // Any failure in the logging service is swallowed, so a logging fault never interrupts
            // layout code.
            try
            {
                BrilaTro.Services.PosStartupPerfLog.Mark("[POS-UI-PERF] " + phase + (string.IsNullOrWhiteSpace(detail) ? string.Empty : " " + detail));
            }
            catch { }
        }

        private void PosLayoutLog(string detail)
        {
            try
            {
                BrilaTro.Services.PosStartupPerfLog.Mark("[POS-LAYOUT] " + (detail ?? string.Empty));
            }
            catch { }
        }

        /// <summary>The form's DPI through the layout service, which keeps a runtime without Control.DeviceDpi from failing these methods.</summary>
        private new int DeviceDpi => BrilaTro.Services.ResponsiveLayoutService.ReadDeviceDpi(this);

        /// <summary>
        /// Each access calls Resolve again, which is why methods that read several fields copy the
        /// profile into a local first.
        /// </summary>
        private BrilaTro.Services.UiLayoutProfile PosLayout
        {
            get
            {
                return BrilaTro.Services.ResponsiveLayoutService.Resolve(this);
            }
        }
        private float GetPosLayoutScale()
        {
            // The width and height are floored at 1 so a minimized or zero-sized form still gives
            // a finite ratio.
            int cw = Math.Max(1, ClientSize.Width);
            int ch = Math.Max(1, ClientSize.Height);
            float sx = (float)cw / PosLayoutRefWidth;
            float sy = (float)ch / PosLayoutRefHeight;
            // The tighter axis wins. A form at 80% of the reference width and 90% of the reference
            // height gets 0.8. At 60% the result is clamped up to 0.72, and at 130% it is clamped
            // down to 1.15.
            float s = Math.Min(sx, sy);
            if (s < 0.72f) s = 0.72f;
            if (s > 1.15f) s = 1.15f;
            return s;
        }

        private int ComputeLayoutFingerprint()
        {
            BrilaTro.Services.UiLayoutProfile layout = PosLayout;
            // Multiplication binds tighter than ^, so each field is scaled by its own factor
            // before the XOR. A change in any one field normally changes the result, but different
            // layouts can still collide, so equal values don't prove equal layouts.
            return layout.LogicalClientWidth * 397 ^ layout.LogicalClientHeight * 7919 ^ layout.DeviceDpi * 31 ^ (int)layout.Kind * 101 ^ (layout.IsShortWindow ? 7 : 0) ^ layout.PhysicalScreenWidth * 13 ^ layout.PhysicalScreenHeight * 17;
        }

        /// <summary>
        /// The overloads without parameters return fixed design heights. The overloads below
        /// instead add up the measured row heights and padding they are given.
        /// </summary>
        private static int ProductCardFooterBlockHeight()
        {
            return 34;
        }

        private static int ProductCardFooterBlockHeightWithName()
        {
            return 70;
        }

        private static int ProductCardFooterBlockHeight(int priceRowH, int padV)
        {
            return priceRowH + padV;
        }

        private static int ProductCardFooterBlockHeightWithName(int priceRowH, int nameRowH, int padV)
        {
            return priceRowH + nameRowH + padV;
        }

        internal bool IsVeryCompactPosLayout()
        {
            BrilaTro.Services.UiLayoutProfile layout = PosLayout;
            // A Compact profile counts, and so does any window estimated under 1100 physical
            // pixels wide or under 780 high, whatever its kind.
            return layout.Kind == BrilaTro.Services.UiLayoutKind.Compact || layout.EstimatedPhysicalClientWidth < 1100 || layout.EstimatedPhysicalClientHeight < 780;
        }

        private bool IsCompactPosLayout()
        {
            BrilaTro.Services.UiLayoutProfile layout = PosLayout;
            // This is a superset of the very compact check, so every very compact layout is
            // compact too. A 1366-wide window qualifies on width alone.
            return layout.IsCompact || layout.EstimatedPhysicalClientWidth <= 1366 || this.IsVeryCompactPosLayout();
        }

        internal bool IsShortPosLayout()
        {
            return PosLayout.IsShortWindow;
        }

        private int DensityPx(int designPx)
        {
            // On Windows 7 or older with a non-96 DPI, the design value is scaled here by DPI/96.
            // Math.Round rounds halves to even, so at 120 DPI 10 becomes 12 (from 12.5) and 6
            // becomes 8 (from 7.5). The result never drops below 1.
            if (this.IsWindows7OrOlder && this.DeviceDpi > 0 && this.DeviceDpi != 96)
            {
                float scale = this.DeviceDpi / 96f;
                return Math.Max(1, (int)Math.Round(designPx * scale));
            }
            // In every other case the conversion is left to the layout service.
            return BrilaTro.Services.ResponsiveLayoutService.LogicalPx(designPx);
        }

        private int LayoutPx(int designPx)
        {
            // Same scaling rule as DensityPx: the direct DPI/96 path applies only to old Windows
            // with a non-96 DPI, and everything else goes to LogicalPx.
            if (this.IsWindows7OrOlder && this.DeviceDpi > 0 && this.DeviceDpi != 96)
            {
                float scale = this.DeviceDpi / 96f;
                return Math.Max(1, (int)Math.Round(designPx * scale));
            }
            return BrilaTro.Services.ResponsiveLayoutService.LogicalPx(designPx);
        }

        /// <summary>
        /// Copies the four card limits from one profile read, so all four come from the same
        /// profile.
        /// </summary>
        private void GetProductCardSizeBudget(out int idealW, out int minW, out int maxW, out int height)
        {
            BrilaTro.Services.UiLayoutProfile layout = PosLayout;
            idealW = layout.ProductCardIdealW;
            minW = layout.ProductCardMinW;
            maxW = layout.ProductCardMaxW;
            height = layout.ProductCardHeight;
        }
        /// <summary>
        /// Adds up the card height: a width-proportional row, two name lines, the price block, the
        /// footer padding and the chrome insets. If the name area is taller than a two-line floor
        /// based on font size, the excess is taken out of the proportional row, which never drops
        /// below 70. At scale 1 the name is 28, the price is 30, the footer is 4 and the chrome is
        /// 8, so a card of inner width W is max(70, round(W·0.68) − 11) + 70 high.
        /// </summary>
        private static int GetProductCardHeightPx(int cardWidth)
        {
            int nameH;
            int priceH;
            float namePt;
            GetFluidCardMetrics(cardWidth, out nameH, out priceH, out namePt, out float pricePt);
            Padding chrome = ProductCardChrome(cardWidth);
            Padding footerPad = ProductCardFooterPadding(cardWidth);
            int vInsetTotal = chrome.Vertical;
            int nameRowDesired = (int)Math.Round(Math.Max(8, cardWidth - chrome.Horizontal) * 0.68);
            int twoLineNameFloor = (int)Math.Ceiling(namePt * 1.45f) + 2;
            nameRowDesired = Math.Max(70, nameRowDesired - Math.Max(0, nameH - twoLineNameFloor));
            return nameRowDesired + nameH + priceH + footerPad.Vertical + vInsetTotal;
        }
        /// <summary>
        /// Ratio of the card width to the design width, clamped to 0.5–1.2. Widths below 8 are
        /// treated as 8.
        /// </summary>
        private static float ProductCardScale(int cardWidth)
        {
            float scale = Math.Max(8, cardWidth) / ProductCardDesignWidth;
            if (scale < 0.5f) scale = 0.5f;
            if (scale > 1.2f) scale = 1.2f;
            return scale;
        }
        private static Padding ProductCardChrome(int cardWidth)
        {
            float s = ProductCardScale(cardWidth);
            // The padding is left, top, right, bottom at 3s, 2s, 3s and 6s. At s=1 that is 3,2,3,6
            // (6 horizontal, 8 vertical). At s=0.5 it is 2,1,2,3, because 1.5 rounds to even 2.
            // The bottom is never under 2 and the other sides never under 1.
            return new Padding(Math.Max(1, (int)Math.Round(3 * s)), Math.Max(1, (int)Math.Round(2 * s)), Math.Max(1, (int)Math.Round(3 * s)), Math.Max(2, (int)Math.Round(6 * s)));
        }

        private static Padding ProductCardFooterPadding(int cardWidth)
        {
            float s = ProductCardScale(cardWidth);
            // The horizontal padding stays at least 2 and the vertical at least 1, so at s=0.5 it
            // is 2 and 1.
            int px = Math.Max(2, (int)Math.Round(4 * s));
            int py = Math.Max(1, (int)Math.Round(2 * s));
            return new Padding(px, py, px, py);
        }
        private static void GetFluidCardMetrics(int cardWidth, out int nameH, out int priceH, out float namePt, out float pricePt)
        {
            // This scale is capped at 1.28 but has no floor. The font floors below stop small
            // cards from getting tiny text.
            float scale = Math.Max(8, cardWidth) / ProductCardDesignWidth;
            if (scale > 1.28f) scale = 1.28f;
            namePt = 10f * scale;
            if (namePt < 8f) namePt = 8f;
            if (namePt > 11f) namePt = 11f;
            pricePt = 12f * scale;
            if (pricePt < 9f) pricePt = 9f;
            if (pricePt > 13f) pricePt = 13f;
            // A line height of 1.35 × the point size, doubled for two lines: 10 pt gives
            // ceil(13.5)=14 per line, so nameH is 28.
            int nameLineH = (int)Math.Ceiling(namePt * 1.35f);
            nameH = nameLineH * 2;
            // The single price height is 26 × scale, with scale limited to 0.72–1.15, then clamped
            // to 22–34 px. At scale 0.72, 18.72 rounds to 19 and is raised to 22. The gap is
            // round(2.88)=3, so priceH is 25.
            int priceSingleH = (int)Math.Round(26f * Math.Max(0.72f, Math.Min(1.15f, scale)));
            if (priceSingleH < 22) priceSingleH = 22;
            if (priceSingleH > 34) priceSingleH = 34;
            priceH = priceSingleH + Math.Max(3, (int)Math.Round(4f * Math.Max(0.72f, scale)));
        }
        /// <summary>
        /// Instance method because it measures with the shared font cache.
        /// </summary>
        private int MeasureProductNameBlockHeight(int cardWidth, string text)
        {
            int nameLineFloor;
            float namePt;
            GetFluidCardMetrics(cardWidth, out nameLineFloor, out _, out namePt, out _);
            // A blank name or a lone "-" gets the two-line height without measuring, so empty
            // cards match the height of normal ones.
            if (string.IsNullOrWhiteSpace(text) || text == "-")
                return nameLineFloor;
            Padding chrome = ProductCardChrome(cardWidth);
            Padding footerPad = ProductCardFooterPadding(cardWidth);
            // The available text width removes the chrome, the footer padding and a further 4 px,
            // and is never below 8 so the measurement still gets a usable width.
            int innerW = Math.Max(8, cardWidth - chrome.Horizontal - footerPad.Horizontal - 4);
            Font measureFont = MakeUiFont("Segoe UI", namePt, FontStyle.Bold);
            TextFormatFlags flags = TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            // The height is unbounded, so the returned height grows with every wrapped line.
            Size measured = TextRenderer.MeasureText(text, measureFont, new Size(innerW, int.MaxValue), flags);
            // The two-line height is a floor, so a one-line name still reserves two lines. Longer
            // names add 2 px on top of the measured height.
            return Math.Max(nameLineFloor, measured.Height + 2);
        }
        private static int ProductCardCornerRadiusFor(int cardWidth)
        {
            int w = Math.Max(1, cardWidth);
            // The design radius is scaled by the card's share of the design width, then clamped to
            // 3–18 px.
            int r = (int)Math.Round(ProductCardCornerRadius * (w / ProductCardDesignWidth));
            if (r < 3) r = 3;
            if (r > 18) r = 18;
            // The radius is also capped at a seventh of the width, with 3 as the lowest value. A
            // 70 px card can have at most 10, and a 14 px card gets 3.
            int maxByWidth = Math.Max(3, w / 7);
            if (r > maxByWidth) r = maxByWidth;
            return r;
        }

        private int GetProductHostUsableWidth()
        {
            // The flow panel is used once it is at least 40 px wide. Before that, the host panel's
            // width is used, and 0 is returned if neither control exists.
            if (flowProducts != null && flowProducts.Width >= 40)
                return Math.Max(0, flowProducts.ClientSize.Width - flowProducts.Padding.Horizontal);
            if (panelProductHost == null)
                return 0;
            return Math.Max(0, panelProductHost.ClientSize.Width - panelProductHost.Padding.Horizontal);
        }
        private int GetProductGridColumns()
        {
            // Only the column count is kept. The card width from the same call is discarded.
            int columns;
            int cardWidth;
            ResolveFluidCardRow(out columns, out cardWidth);
            return columns;
        }

        private int ProductCardRowMargin(int usable)
        {
            // One pixel of margin for every 180 px of width, kept within 1–4. A 540 px width gives
            // 3, and 900 px gives 5, capped to 4.
            int m = usable / 180;
            if (m < 1) m = 1;
            if (m > 4) m = 4;
            return m;
        }

        internal static int CalculateProductGridColumns(int usableWidth, int idealWidth = ProductCardIdealWidth, int minWidth = ProductCardMinWidth)
        {
            // Below 80 px the minimum column count is returned without any fitting.
            if (usableWidth < 80)
                return ProductCardMinColumns;
            const int gap = 4;
            int stepIdeal = Math.Max(1, idealWidth + gap);
            // Adding one gap to the width accounts for the missing gap after the last card. With
            // ideal 150 and usable 1000, (1000+4)/154 gives 6 columns.
            int preferredFit = (usableWidth + gap) / stepIdeal;
            if (preferredFit < ProductCardMinColumns) preferredFit = ProductCardMinColumns;
            int chosenColumns = Math.Min(ProductCardMaxColumns, preferredFit);
            // Columns are dropped while each could not get its minimum width plus gap. This
            // matters mostly when the minimum column count forced more columns than fit, and it
            // never goes below that minimum.
            while (chosenColumns > ProductCardMinColumns && chosenColumns * (minWidth + gap) > usableWidth)
                chosenColumns--;
            return chosenColumns;
        }

        internal static int CalculateProductCardWidth(int usableWidth, int columns, int minWidth = ProductCardMinWidth, int idealWidth = ProductCardIdealWidth, int maxWidth = ProductCardMaxWidth)
        {
            int c = Math.Max(1, columns);
            const int gap = 4;
            // With no real width yet (under 40 px), the width is treated as exactly the ideal
            // width for every column.
            if (usableWidth < 40)
                usableWidth = c * idealWidth;
            // One gap per column is reserved first. The remaining width is floored at columns ×
            // minimum width, so the card may end up wider than the host allows.
            int scrollbarSafeUsable = usableWidth - (c * gap);
            if (scrollbarSafeUsable < (c * minWidth)) scrollbarSafeUsable = c * minWidth;
            // Example: usable 1000, 6 columns, min 120, max 200. 976 / 6 = 162, which passes the
            // clamp. The check 6 × 166 = 996 ≤ 1000 means the loop doesn't run.
            int chosenCardWidth = scrollbarSafeUsable / c;
            if (chosenCardWidth < minWidth) chosenCardWidth = minWidth;
            if (chosenCardWidth > maxWidth) chosenCardWidth = maxWidth;
            // When there are several columns, cards shrink one pixel at a time until the row with
            // gaps fits, but never below the minimum width.
            while (c > 1 && (c * (chosenCardWidth + gap) > usableWidth && chosenCardWidth > minWidth))
                chosenCardWidth--;
            return chosenCardWidth;
        }
        private static Color TouchDarken(Color c, double amount)
        {
            // Each channel is multiplied by (1 − amount), with amount held to 0–0.92, and alpha is
            // kept. Red 200 at 0.16 becomes 168.
            amount = Math.Max(0, Math.Min(0.92, amount));
            double f = 1 - amount;
            return Color.FromArgb(c.A, (int)Math.Round(c.R * f), (int)Math.Round(c.G * f), (int)Math.Round(c.B * f));
        }

        private static Color TouchLighten(Color c, double amount)
        {
            amount = Math.Max(0, Math.Min(0.92, amount));
            // Each channel moves toward 255 by the given share: 200 at 0.11 becomes 206.
            return Color.FromArgb(c.A, (int)Math.Round(c.R + (255 - c.R) * amount), (int)Math.Round(c.G + (255 - c.G) * amount), (int)Math.Round(c.B + (255 - c.B) * amount));
        }

        private static void ApplyTouchColoredFlat(SimpleButton btn, Color normalBack, Color normalFore)
        {
            // With AllowFocus and TabStop off, pressing the button doesn't take keyboard focus
            // from the control that has it.
            btn.Cursor = Cursors.Hand;
            btn.AllowFocus = false;
            btn.TabStop = false;
            // The normal border is 4% darker than the fill, hover is lighter, and pressed is 16%
            // darker with a 22% darker border. The Use* flags make DevExpress use these colors
            // instead of the skin's.
            Color borderN = TouchDarken(normalBack, 0.04);
            btn.Appearance.BackColor = normalBack;
            btn.Appearance.ForeColor = normalFore;
            btn.Appearance.BorderColor = borderN;
            btn.Appearance.Options.UseBackColor = true;
            btn.Appearance.Options.UseForeColor = true;
            btn.Appearance.Options.UseBorderColor = true;
            btn.AppearanceHovered.BackColor = TouchLighten(normalBack, 0.11);
            btn.AppearanceHovered.ForeColor = normalFore;
            btn.AppearanceHovered.BorderColor = TouchLighten(normalBack, 0.06);
            btn.AppearanceHovered.Options.UseBackColor = true;
            btn.AppearanceHovered.Options.UseForeColor = true;
            btn.AppearanceHovered.Options.UseBorderColor = true;
            btn.AppearancePressed.BackColor = TouchDarken(normalBack, 0.16);
            btn.AppearancePressed.ForeColor = normalFore;
            btn.AppearancePressed.BorderColor = TouchDarken(normalBack, 0.22);
            btn.AppearancePressed.Options.UseBackColor = true;
            btn.AppearancePressed.Options.UseForeColor = true;
            btn.AppearancePressed.Options.UseBorderColor = true;
        }

        /// <summary>
        /// Only the hovered and pressed states are set, so the normal look stays whatever was
        /// assigned elsewhere. Both states darken the fill, and pressed also darkens the text by
        /// 8%.
        /// </summary>
        private static void ApplyTouchLightChrome(SimpleButton btn, Color normalBack, Color normalFore)
        {
            btn.Cursor = Cursors.Hand;
            btn.AllowFocus = false;
            btn.TabStop = false;
            btn.AppearanceHovered.BackColor = TouchDarken(normalBack, 0.045);
            btn.AppearanceHovered.ForeColor = normalFore;
            btn.AppearanceHovered.BorderColor = TouchDarken(normalBack, 0.12);
            btn.AppearanceHovered.Options.UseBackColor = true;
            btn.AppearanceHovered.Options.UseForeColor = true;
            btn.AppearanceHovered.Options.UseBorderColor = true;
            btn.AppearancePressed.BackColor = TouchDarken(normalBack, 0.1);
            btn.AppearancePressed.ForeColor = TouchDarken(normalFore, 0.08);
            btn.AppearancePressed.BorderColor = TouchDarken(normalBack, 0.18);
            btn.AppearancePressed.Options.UseBackColor = true;
            btn.AppearancePressed.Options.UseForeColor = true;
            btn.AppearancePressed.Options.UseBorderColor = true;
        }

        /// <summary>
        /// A fixed gray palette with white text in every state, independent of any color passed in.
        /// </summary>
        private static void ApplyTouchInvoiceButton(SimpleButton btn)
        {
            Color invN = Color.FromArgb(158, 158, 158);
            Color invHover = Color.FromArgb(176, 176, 176);
            Color invDown = Color.FromArgb(130, 130, 130);
            Color invFore = Color.White;
            btn.Cursor = Cursors.Hand;
            btn.AllowFocus = false;
            btn.TabStop = false;
            btn.Appearance.BackColor = invN;
            btn.Appearance.ForeColor = invFore;
            btn.Appearance.BorderColor = Color.FromArgb(117, 117, 117);
            btn.Appearance.Options.UseBackColor = true;
            btn.Appearance.Options.UseForeColor = true;
            btn.Appearance.Options.UseBorderColor = true;
            btn.AppearanceHovered.BackColor = invHover;
            btn.AppearanceHovered.ForeColor = invFore;
            btn.AppearanceHovered.BorderColor = Color.FromArgb(130, 130, 130);
            btn.AppearanceHovered.Options.UseBackColor = true;
            btn.AppearanceHovered.Options.UseForeColor = true;
            btn.AppearanceHovered.Options.UseBorderColor = true;
            btn.AppearancePressed.BackColor = invDown;
            btn.AppearancePressed.ForeColor = invFore;
            btn.AppearancePressed.BorderColor = Color.FromArgb(97, 97, 97);
            btn.AppearancePressed.Options.UseBackColor = true;
            btn.AppearancePressed.Options.UseForeColor = true;
            btn.AppearancePressed.Options.UseBorderColor = true;
        }

        /// <summary>
        /// The same base color darkens in steps of 0, 6 and 14% for the normal, hovered and pressed
        /// fills, with borders 8, 12 and 20% darker.
        /// </summary>
        private static void ApplyTouchNumpadDeleteKey(SimpleButton btn, Color back, Color fore)
        {
            btn.Cursor = Cursors.Hand;
            btn.AllowFocus = false;
            btn.TabStop = false;
            Color border = TouchDarken(back, 0.08);
            btn.Appearance.BackColor = back;
            btn.Appearance.ForeColor = fore;
            btn.Appearance.BorderColor = border;
            btn.Appearance.Options.UseBackColor = true;
            btn.Appearance.Options.UseForeColor = true;
            btn.Appearance.Options.UseBorderColor = true;
            btn.AppearanceHovered.BackColor = TouchDarken(back, 0.06);
            btn.AppearanceHovered.ForeColor = fore;
            btn.AppearanceHovered.BorderColor = TouchDarken(back, 0.12);
            btn.AppearanceHovered.Options.UseBackColor = true;
            btn.AppearanceHovered.Options.UseForeColor = true;
            btn.AppearanceHovered.Options.UseBorderColor = true;
            btn.AppearancePressed.BackColor = TouchDarken(back, 0.14);
            btn.AppearancePressed.ForeColor = fore;
            btn.AppearancePressed.BorderColor = TouchDarken(back, 0.2);
            btn.AppearancePressed.Options.UseBackColor = true;
            btn.AppearancePressed.Options.UseForeColor = true;
            btn.AppearancePressed.Options.UseBorderColor = true;
        }

        /// <summary>
        /// Fixed blue-tinted hover and pressed colors. As with the light chrome, the normal
        /// appearance is left unchanged.
        /// </summary>
        private static void ApplyTouchNumpadWhiteKey(SimpleButton btn)
        {
            btn.Cursor = Cursors.Hand;
            btn.AllowFocus = false;
            btn.TabStop = false;
            btn.AppearanceHovered.BackColor = Color.FromArgb(230, 236, 252);
            btn.AppearanceHovered.ForeColor = Color.FromArgb(16, 20, 28);
            btn.AppearanceHovered.BorderColor = Color.FromArgb(118, 132, 168);
            btn.AppearanceHovered.Options.UseBackColor = true;
            btn.AppearanceHovered.Options.UseForeColor = true;
            btn.AppearanceHovered.Options.UseBorderColor = true;
            btn.AppearancePressed.BackColor = Color.FromArgb(188, 200, 232);
            btn.AppearancePressed.ForeColor = Color.FromArgb(8, 12, 20);
            btn.AppearancePressed.BorderColor = Color.FromArgb(82, 94, 128);
            btn.AppearancePressed.Options.UseBackColor = true;
            btn.AppearancePressed.Options.UseForeColor = true;
            btn.AppearancePressed.Options.UseBorderColor = true;
        }

        /// <summary>
        /// Only empty slots are filled, so baskets that already exist keep their lines.
        /// </summary>
        private void EnsurePosBasketsInitialized()
        {
            for (int i = 0; i < PosBasketCount; i++)
            {
                if (_posBaskets[i] == null)
                    _posBaskets[i] = new PosBasketSnapshot();
            }
        }

        private void EnsurePosBasketStrip()
        {
            // Builds the strip once. If the center table isn't created yet, the method returns
            // without setting the flag, so a later call can still build it.
            if (_posBasketStripPrepared)
                return;
            if (tableLayoutCenter == null)
                return;
            EnsurePosBasketsInitialized();
            // The flag is set before any controls are built, so a failure partway through is not
            // retried.
            _posBasketStripPrepared = true;

            _panelBasketStrip = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 0, 0, 8)
            };
            _tableBasketTabs = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                BackColor = Color.Transparent,
                Margin = Padding.Empty
            };
            // The table always has four equal 25% columns. Cells are added per basket into columns
            // 0 onward.
            for (int c = 0; c < 4; c++)
                _tableBasketTabs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            _tableBasketTabs.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            for (int i = 0; i < PosBasketCount; i++)
            {
                int idx = i;
                var cell = new Panel
                {
                    Dock = DockStyle.Fill,
                    Margin = new Padding(i == 3 ? 0 : 0, 0, 6, 0),
                    BackColor = Color.Transparent,
                    Padding = new Padding(0)
                };
                // The basket index is stored in Tag, and the click handler reads it from there to
                // pick the target basket.
                var premium = new BrilaTro.Controls.PremiumCartTab
                {
                    Dock = DockStyle.Fill,
                    Tag = idx,
                    Title = "SEPET " + (idx + 1).ToString(),
                    Number = "0"
                };
                premium.Click += PosBasketButton_Click;

                var badge = new Label
                {
                    Visible = false
                };
                cell.Controls.Add(premium);
                cell.Controls.Add(badge);
                // The badge is moved on every resize so it stays 4 px from the top-right corner of
                // its cell.
                cell.Resize += delegate
                {
                    badge.Location = new Point(Math.Max(4, cell.Width - badge.Width - 4), 4);
                };
                _posBasketCells[i] = cell;
                _posBasketButtons[i] = premium;
                _posBasketBadges[i] = badge;
                _tableBasketTabs.Controls.Add(cell, i, 0);
            }

            _panelBasketStrip.Controls.Add(_tableBasketTabs);
            BuildDigitalTotalPanel();
            tableLayoutCenter.SuspendLayout();
            tableLayoutCenter.RowCount = 5;
            // Both rows are inserted at index 0. The strip row goes in first and then moves to row
            // 1 when the total panel's row is inserted ahead of it, which matches the Add calls
            // below.
            tableLayoutCenter.RowStyles.Insert(0, new RowStyle(SizeType.Absolute, DpiPx(PosBasketStripHeight)));
            tableLayoutCenter.RowStyles.Insert(0, new RowStyle(SizeType.Absolute, DpiPx(DigitalTotalPanelHeight)));
            // The three existing controls move down two rows so they sit under the two new rows.
            tableLayoutCenter.SetRow(panelBarcodeRow, 2);
            tableLayoutCenter.SetRow(gridCart, 3);
            tableLayoutCenter.SetRow(panelCartFooter, 4);
            tableLayoutCenter.Controls.Add(_panelDigitalTotal, 0, 0);
            tableLayoutCenter.Controls.Add(_panelBasketStrip, 0, 1);
            tableLayoutCenter.ResumeLayout(true);
            RefreshPosBasketStripUi();
        }

        private void PosBasketButton_Click(object sender, EventArgs e)
        {
            // While sale operations are blocked, basket tabs do nothing.
            if (this.IsSaleOperationsBlocked()) return;
            Control control = sender as Control;
            int target = this._activeBasketIndex;
            // A sender without an int Tag falls back to the active index, which SwitchPosBasket
            // treats as a no-op.
            if (control != null && control.Tag is int)
                target = (int)control.Tag;
            this.SwitchPosBasket(target);
        }

        private void SwitchPosBasket(int index)
        {
            // Selecting the basket that is already active is ignored. Reloading it would replace
            // the grid with its last saved snapshot and drop any unsaved edits.
            if (index < 0 || index >= PosBasketCount || index == this._activeBasketIndex)
            {
                return;
            }
            // The current grid must be saved under the old index before the index changes.
            // Otherwise its lines would be lost or saved into the wrong basket.
            this.PersistActiveBasketFromUi();
            this._activeBasketIndex = index;
            this.LoadPosBasketToUi(index);
        }

        private void SyncActiveBasketGlobalDiscount()
        {
            EnsurePosBasketsInitialized();
            if (_activeBasketIndex < 0 || _activeBasketIndex >= PosBasketCount) return;
            PosBasketSnapshot snap = _posBaskets[_activeBasketIndex];
            if (snap == null) return;
            // Negative discounts are stored as zero.
            snap.GlobalDiscountAmount = _globalDiscountAmount < 0m ? 0m : _globalDiscountAmount;
        }

        private static decimal ResolveHuginGlobalDiscount(IList<CartLineRow> cartLines, decimal globalDiscount)
        {
            decimal subTotalRaw = 0m;
            if (cartLines != null)
            {
                for (int i = 0; i < cartLines.Count; i++)
                {
                    CartLineRow row = cartLines[i];
                    // Null rows and service-fee lines are left out, so the discount is calculated
                    // from goods only. A null or empty list gives a subtotal of 0.
                    if (row == null || row.IsServiceFee) continue;
                    subTotalRaw += row.LineTotal;
                }
            }
            return BrilaTro.Services.PosBasketDiscountMath.DiscountForHuginPayload(subTotalRaw, globalDiscount);
        }

        private void PersistActiveBasketFromUi()
        {
            // Before the strip is built there are no basket snapshots in use, so nothing is saved.
            if (!this._posBasketStripPrepared || this.gridCart == null)
            {
                return;
            }
            this.EnsurePosBasketsInitialized();
            if (this._activeBasketIndex < 0 || this._activeBasketIndex >= PosBasketCount)
            {
                return;
            }
            PosBasketSnapshot posBasketSnapshot = this._posBaskets[this._activeBasketIndex];
            if (posBasketSnapshot == null)
            {
                return;
            }
            // The snapshot is cleared and rebuilt from the grid, so lines removed from the grid
            // also leave the basket.
            posBasketSnapshot.Lines.Clear();
            posBasketSnapshot.SelectedCustomer = this._selectedCustomer;
            posBasketSnapshot.GlobalDiscountAmount = _globalDiscountAmount < 0m ? 0m : _globalDiscountAmount;
            foreach (DataGridViewRow dataGridViewRow in this.gridCart.Rows)
            {
                // The grid's placeholder row for new entries is never saved.
                bool isNewRow = dataGridViewRow.IsNewRow;
                if (!isNewRow)
                {
                    // Cell values are kept as their display strings, and the product object is
                    // taken from the row Tag so it can be restored on load.
                    posBasketSnapshot.Lines.Add(new PosCartLineSnapshot
                    {
                        ProductName = GetCartLineProductName(dataGridViewRow),
                        Qty = (Convert.ToString(dataGridViewRow.Cells["ColQty"].Value) ?? "1"),
                        Price = (Convert.ToString(dataGridViewRow.Cells["ColPrice"].Value) ?? "0"),
                        Disc = (Convert.ToString(dataGridViewRow.Cells["ColDisc"].Value) ?? "₺0,00"),
                        Line = (Convert.ToString(dataGridViewRow.Cells["ColLine"].Value) ?? "0"),
                        Product = (dataGridViewRow.Tag as ProductDto)
                    });
                }
            }
        }

        private void LoadPosBasketToUi(int index)
        {
            if (index < 0 || index >= PosBasketCount || this.gridCart == null)
            {
                return;
            }
            this.EnsurePosBasketsInitialized();
            PosBasketSnapshot posBasketSnapshot = this._posBaskets[index];
            if (posBasketSnapshot == null)
            {
                return;
            }
            // The grid is cleared before loading, so the basket's lines replace the grid contents
            // rather than being added to them.
            this.gridCart.Rows.Clear();
            foreach (PosCartLineSnapshot posCartLineSnapshot in posBasketSnapshot.Lines)
            {
                int rowIndex = this.gridCart.Rows.Add();
                bool rowIndexValid = rowIndex >= 0 && rowIndex < this.gridCart.RowCount;
                if (rowIndexValid)
                {
                    DataGridViewRow dataGridViewRow = this.gridCart.Rows[rowIndex];
                    this.FillCartRowCells(dataGridViewRow, posCartLineSnapshot.Product, posCartLineSnapshot.ProductName, posCartLineSnapshot.Qty, posCartLineSnapshot.Price, posCartLineSnapshot.Disc, posCartLineSnapshot.Line);
                    // The product goes back into the row Tag, where PersistActiveBasketFromUi
                    // reads it on the next switch.
                    dataGridViewRow.Tag = posCartLineSnapshot.Product;
                }
            }
            // The customer and discount are restored before totals are recalculated, so the totals
            // use the loaded basket's discount.
            this._selectedCustomer = posBasketSnapshot.SelectedCustomer;
            _globalDiscountAmount = posBasketSnapshot.GlobalDiscountAmount < 0m ? 0m : posBasketSnapshot.GlobalDiscountAmount;
            this.UpdateSelectedCustomerPanel();
            this.RecalcTotals();
            this.RefreshPosBasketStripUi();
        }
    }
}
