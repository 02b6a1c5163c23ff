/*
 * Turns a control's screen, working area, DPI and client size into a UiLayoutProfile.
 * UiLayoutProfile.Resolve scales the client size by DPI, classifies it into one of four kinds and
 * flags short windows, and then Create fills every font and size from a per-kind table.
 * ResponsiveLayoutService.Resolve wraps this in a one-slot cache keyed on a fingerprint of client
 * size, DPI and screen size, and Current returns the last result or a fixed 1920×1080 fallback.
 * The service also caches Font objects, switches forms to 96-DPI auto-scaling and appends one-line
 * layout diagnostics to a log file, with its Gate lock guarding the font cache and the log
 * appends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace BrilaTro.Services
{
    /// <summary>Ekran çözünürlüğü sınıfına göre merkezi UI ölçüleri.</summary>
    public sealed class UiLayoutProfile
    {
        /// <summary>
        /// Set from Classify. IsCompact and IsNormal read it directly, and IsLargeOrBigger is true
        /// for Large and any kind ordered after it in UiLayoutKind.
        /// </summary>
        public UiLayoutKind Kind { get; private set; }

        /// <summary>Pencerenin üzerinde çalıştığı ekran (physical).</summary>
        public int PhysicalScreenWidth { get; private set; }
        public int PhysicalScreenHeight { get; private set; }

        public int WorkingAreaWidth { get; private set; }
        public int WorkingAreaHeight { get; private set; }

        /// <summary>Controller client (DPI 96 mantıksal piksel — AutoScale öncesi).</summary>
        public int LogicalClientWidth { get; private set; }
        public int LogicalClientHeight { get; private set; }

        public int DeviceDpi { get; private set; }
        /// <summary>
        /// DeviceDpi divided by 96, e.g. 1.5 at 144 DPI.
        /// </summary>
        public float DpiScale { get; private set; }

        /// <summary>96 DPI’ye göre tahmini fiziksel client (tanı/log).</summary>
        public int EstimatedPhysicalClientWidth { get; private set; }
        public int EstimatedPhysicalClientHeight { get; private set; }

        public bool IsCompact => Kind == UiLayoutKind.Compact;
        public bool IsNormal => Kind == UiLayoutKind.Normal;
        public bool IsLargeOrBigger => Kind >= UiLayoutKind.Large;

        /// <summary>1366×768 / 1280×800 gibi kısa pencere — numpad ve liste sıkıştırılır.</summary>
        public bool IsShortWindow { get; private set; }

        /// <summary>
        /// Every value below is set only inside Create from the table for Kind, and the private
        /// setters keep a profile unchanged after it is built. In every branch, including the
        /// short-window adjustment, the three column percentages add up to 100.
        /// </summary>
        public float BodyFontPt { get; private set; }
        public float CaptionFontPt { get; private set; }
        public float CompactFontPt { get; private set; }
        public float NumpadDigitFontPt { get; private set; }
        public float NumpadActionFontPt { get; private set; }
        public int HeaderButtonHeight { get; private set; }
        public int HeaderRowMinHeight { get; private set; }
        public int ControlGap { get; private set; }
        public int PanelPadding { get; private set; }
        public int ButtonMinHeight { get; private set; }
        public int NumpadMinCellHeight { get; private set; }
        public int NumpadHostMinHeight { get; private set; }
        public int CartRowHeight { get; private set; }
        public int CartHeaderHeight { get; private set; }
        public int ClearCartButtonHeight { get; private set; }
        public int CustomerRowHeight { get; private set; }
        public int BasketStripHeight { get; private set; }
        public int InlineDiscountTitleH { get; private set; }
        public int InlineDiscountTypeH { get; private set; }
        public int InlineDiscountInputH { get; private set; }
        public int InlineDiscountMaxH { get; private set; }
        public float LeftColPercent { get; private set; }
        public float CenterColPercent { get; private set; }
        public float RightColPercent { get; private set; }
        public int MainPadding { get; private set; }
        public int CardPadding { get; private set; }
        public int StatusBarHeight { get; private set; }
        public int ProductCardIdealW { get; private set; }
        public int ProductCardMinW { get; private set; }
        public int ProductCardMaxW { get; private set; }
        public int ProductCardHeight { get; private set; }
        public float TitleFontPt { get; private set; }
        public int ModalHeaderRowHeight { get; private set; }
        public int ModalSearchRowHeight { get; private set; }
        public int ModalFooterRowHeight { get; private set; }
        public int ModalNarrowWidth { get; private set; }
        public int ModalPriceViewHeight { get; private set; }
        public int ModalPriceChangeHeight { get; private set; }
        public int ModalWideWidth { get; private set; }
        public int ModalWideHeight { get; private set; }
        public int ModalDiscountWidth { get; private set; }
        public int ModalDiscountHeight { get; private set; }
        public int PartialPayWidth { get; private set; }
        public int PartialPayHeight { get; private set; }
        public int PartialPayHeightPaygo { get; private set; }
        public int PartialPayInputRowH { get; private set; }
        public int PartialPayAllocRowH { get; private set; }
        public int PartialPayListRowH { get; private set; }

        /// <summary>
        /// A null or disposed host gets the fixed fallback profile; otherwise the profile comes
        /// from the host's current monitor, DPI and client size.
        /// </summary>
        public static UiLayoutProfile Resolve(Control host)
        {
            if (host == null || host.IsDisposed)
                return CreateFallback();

            // Screen.FromControl picks the monitor that holds the largest part of the host, and
            // both the full bounds and the taskbar-free working area come from it.
            var screen = Screen.FromControl(host);
            var bounds = screen.Bounds;
            var work = screen.WorkingArea;

            // The DPI falls back to 96 when the read throws or returns zero or less.
            var dpi = 96;
            try
            {
                var deviceDpi = ResponsiveLayoutService.ReadDeviceDpi(host);
                dpi = deviceDpi > 0 ? deviceDpi : 96;
            }
            catch
            {
                dpi = 96;
            }

            var scale = dpi / 96f;
            var clientW = Math.Max(1, host.ClientSize.Width);
            var clientH = Math.Max(1, host.ClientSize.Height);

            // The client size is scaled by DPI to estimate device pixels; e.g. a 1280×720 client
            // at 144 DPI estimates 1920×1080. A zero-sized client counts as 1×1.
            var estPhysClientW = Math.Max(1, (int)Math.Round(clientW * scale));
            var estPhysClientH = Math.Max(1, (int)Math.Round(clientH * scale));

            // Client neredeyse tüm çalışma alanını kaplıyorsa → sınıflandırmada tam ekran ölçüsü kullanılır.
            var classifyW = estPhysClientW;
            var classifyH = estPhysClientH;
            // Requires at least 90% of the working-area width and 85% of its height; e.g.
            // 1920×1080 against a 1920×1040 working area qualifies (1920 ≥ 1728, 1080 ≥ 884), and
            // the larger of estimate and screen bounds is then used.
            if (estPhysClientW >= work.Width * 0.90 && estPhysClientH >= work.Height * 0.85)
            {
                classifyW = Math.Max(classifyW, bounds.Width);
                classifyH = Math.Max(classifyH, bounds.Height);
            }

            var kind = Classify(classifyW, classifyH);
            // Short means at most 800 tall, or at most 1366 wide and at most 900 tall: 1366×768
            // and 1280×800 are short, while 1440×900 is not.
            var shortWindow = classifyH <= 800 || (classifyW <= 1366 && classifyH <= 900);

            // The profile also records the raw screen, working-area, client and estimated sizes,
            // which LogLayout prints.
            return Create(
                kind,
                shortWindow,
                bounds.Width,
                bounds.Height,
                work.Width,
                work.Height,
                clientW,
                clientH,
                dpi,
                scale,
                estPhysClientW,
                estPhysClientH);
        }

        /// <summary>
        /// The first threshold that either dimension falls under decides, so the smaller side
        /// dominates: 1920×1080 is Large, 1600×900 is Normal, 2560×1440 is XLarge, and 2560×768 is
        /// Compact.
        /// </summary>
        public static UiLayoutKind Classify(int physicalLikeWidth, int physicalLikeHeight)
        {
            var w = physicalLikeWidth;
            var h = physicalLikeHeight;

            // Eşikler previewed client boyutlarıyla uyumlu (96 DPI ≈ 1:1).
            if (w <= 1366 || h <= 768)
                return UiLayoutKind.Compact;
            if (w <= 1680 || h <= 900)
                return UiLayoutKind.Normal;
            if (w <= 2048 || h <= 1200)
                return UiLayoutKind.Large;
            // XLarge is reached only when the width exceeds 2048 and the height exceeds 1200.
            return UiLayoutKind.XLarge;
        }

        private static UiLayoutProfile CreateFallback()
        {
            // Used when there is no live host: a Large, non-short profile for a 1920×1080 screen
            // with a 1920×1040 working area at 96 DPI.
            return Create(UiLayoutKind.Large, false, 1920, 1080, 1920, 1040, 1920, 1080, 96, 1f, 1920, 1080);
        }

        private static UiLayoutProfile Create(
            UiLayoutKind kind,
            bool shortWindow,
            int physW,
            int physH,
            int workW,
            int workH,
            int logicalW,
            int logicalH,
            int dpi,
            float dpiScale,
            int estW,
            int estH)
        {
            // The measurement fields are copied as given, and the switch below then fills every
            // size for the kind.
            var p = new UiLayoutProfile
            {
                Kind = kind,
                IsShortWindow = shortWindow,
                PhysicalScreenWidth = physW,
                PhysicalScreenHeight = physH,
                WorkingAreaWidth = workW,
                WorkingAreaHeight = workH,
                LogicalClientWidth = logicalW,
                LogicalClientHeight = logicalH,
                DeviceDpi = dpi,
                DpiScale = dpiScale,
                EstimatedPhysicalClientWidth = estW,
                EstimatedPhysicalClientHeight = estH
            };

            // Large has no case of its own and takes the default branch, as would any other kind
            // value.
            switch (kind)
            {
                case UiLayoutKind.Compact:
                    p.BodyFontPt = 9.5f;
                    p.CaptionFontPt = 9f;
                    p.CompactFontPt = 8.5f;
                    // In the Compact table the short flag lowers the numpad fonts here and the
                    // product card height further down. The default table also lowers its numpad
                    // fonts, while Normal and XLarge ignore the flag in the switch and are capped
                    // after it.
                    p.NumpadDigitFontPt = shortWindow ? 10f : 11f;
                    p.NumpadActionFontPt = shortWindow ? 8f : 9f;
                    p.HeaderButtonHeight = 34;
                    p.HeaderRowMinHeight = 56;
                    p.ControlGap = 2;
                    p.PanelPadding = 6;
                    p.ButtonMinHeight = 28;
                    p.NumpadMinCellHeight = 26;
                    p.NumpadHostMinHeight = 150;
                    p.CartRowHeight = 28;
                    p.CartHeaderHeight = 24;
                    p.ClearCartButtonHeight = 30;
                    p.CustomerRowHeight = 44;
                    p.BasketStripHeight = 42;
                    p.InlineDiscountTitleH = 26;
                    p.InlineDiscountTypeH = 40;
                    p.InlineDiscountInputH = 36;
                    p.InlineDiscountMaxH = 132;
                    // 1024 genişlikte: orta sütun daha geniş, sol sütun daha dar
                    if (estW <= 1024)
                    {
                        // This column split uses the estimated device-pixel client width rather
                        // than the classification size: 1024 or less gives 31/44/25, and anything
                        // wider gives 37/39/24.
                        p.LeftColPercent = 31f;
                        p.CenterColPercent = 44f;
                        p.RightColPercent = 25f;
                    }
                    else
                    {
                        p.LeftColPercent = 37f;
                        p.CenterColPercent = 39f;
                        p.RightColPercent = 24f;
                    }
                    p.MainPadding = 6;
                    p.CardPadding = 6;
                    p.StatusBarHeight = 22;
                    p.ProductCardIdealW = 96;
                    p.ProductCardMinW = 88;
                    p.ProductCardMaxW = 140;
                    p.ProductCardHeight = shortWindow ? 120 : 128;
                    p.TitleFontPt = 12f;
                    p.ModalHeaderRowHeight = 36;
                    p.ModalSearchRowHeight = 40;
                    p.ModalFooterRowHeight = 48;
                    p.ModalNarrowWidth = 500;
                    p.ModalPriceViewHeight = 440;
                    p.ModalPriceChangeHeight = 470;
                    p.ModalWideWidth = 1040;
                    p.ModalWideHeight = 680;
                    p.ModalDiscountWidth = 300;
                    p.ModalDiscountHeight = 200;
                    p.PartialPayWidth = 480;
                    p.PartialPayHeight = 560;
                    p.PartialPayHeightPaygo = 640;
                    p.PartialPayInputRowH = 48;
                    p.PartialPayAllocRowH = 100;
                    p.PartialPayListRowH = 72;
                    break;

                case UiLayoutKind.Normal:
                    p.BodyFontPt = 10f;
                    p.CaptionFontPt = 9.5f;
                    p.CompactFontPt = 9f;
                    p.NumpadDigitFontPt = 12f;
                    p.NumpadActionFontPt = 10f;
                    p.HeaderButtonHeight = 36;
                    p.HeaderRowMinHeight = 58;
                    p.ControlGap = 3;
                    p.PanelPadding = 8;
                    p.ButtonMinHeight = 30;
                    p.NumpadMinCellHeight = 28;
                    p.NumpadHostMinHeight = 168;
                    p.CartRowHeight = 34;
                    p.CartHeaderHeight = 26;
                    p.ClearCartButtonHeight = 36;
                    p.CustomerRowHeight = 56;
                    p.BasketStripHeight = 48;
                    p.InlineDiscountTitleH = 28;
                    p.InlineDiscountTypeH = 42;
                    p.InlineDiscountInputH = 38;
                    p.InlineDiscountMaxH = 140;
                    p.LeftColPercent = 43f;
                    p.CenterColPercent = 33.5f;
                    p.RightColPercent = 23.5f;
                    p.MainPadding = 8;
                    p.CardPadding = 10;
                    p.StatusBarHeight = 24;
                    p.ProductCardIdealW = 108;
                    p.ProductCardMinW = 100;
                    p.ProductCardMaxW = 130;
                    p.ProductCardHeight = 140;
                    p.TitleFontPt = 12.5f;
                    p.ModalHeaderRowHeight = 40;
                    p.ModalSearchRowHeight = 42;
                    p.ModalFooterRowHeight = 52;
                    p.ModalNarrowWidth = 520;
                    p.ModalPriceViewHeight = 460;
                    p.ModalPriceChangeHeight = 490;
                    p.ModalWideWidth = 1120;
                    p.ModalWideHeight = 740;
                    p.ModalDiscountWidth = 300;
                    p.ModalDiscountHeight = 200;
                    p.PartialPayWidth = 500;
                    p.PartialPayHeight = 600;
                    p.PartialPayHeightPaygo = 680;
                    p.PartialPayInputRowH = 50;
                    p.PartialPayAllocRowH = 110;
                    p.PartialPayListRowH = 80;
                    break;

                case UiLayoutKind.XLarge:
                    p.BodyFontPt = 11f;
                    p.CaptionFontPt = 10.5f;
                    p.CompactFontPt = 10f;
                    p.NumpadDigitFontPt = 14f;
                    p.NumpadActionFontPt = 12f;
                    p.HeaderButtonHeight = 38;
                    p.HeaderRowMinHeight = 62;
                    p.ControlGap = 4;
                    p.PanelPadding = 12;
                    p.ButtonMinHeight = 34;
                    p.NumpadMinCellHeight = 34;
                    p.NumpadHostMinHeight = 220;
                    p.CartRowHeight = 44;
                    p.CartHeaderHeight = 30;
                    p.ClearCartButtonHeight = 44;
                    p.CustomerRowHeight = 64;
                    p.BasketStripHeight = 52;
                    p.InlineDiscountTitleH = 30;
                    p.InlineDiscountTypeH = 46;
                    p.InlineDiscountInputH = 42;
                    p.InlineDiscountMaxH = 160;
                    p.LeftColPercent = 42f;
                    p.CenterColPercent = 34f;
                    p.RightColPercent = 24f;
                    p.MainPadding = 10;
                    p.CardPadding = 14;
                    p.StatusBarHeight = 28;
                    p.ProductCardIdealW = 112;
                    p.ProductCardMinW = 108;
                    p.ProductCardMaxW = 130;
                    p.ProductCardHeight = 148;
                    p.TitleFontPt = 14f;
                    p.ModalHeaderRowHeight = 44;
                    p.ModalSearchRowHeight = 46;
                    p.ModalFooterRowHeight = 56;
                    p.ModalNarrowWidth = 560;
                    p.ModalPriceViewHeight = 500;
                    p.ModalPriceChangeHeight = 530;
                    p.ModalWideWidth = 1280;
                    p.ModalWideHeight = 860;
                    p.ModalDiscountWidth = 320;
                    p.ModalDiscountHeight = 210;
                    p.PartialPayWidth = 560;
                    p.PartialPayHeight = 680;
                    p.PartialPayHeightPaygo = 760;
                    p.PartialPayInputRowH = 54;
                    p.PartialPayAllocRowH = 120;
                    p.PartialPayListRowH = 96;
                    break;

                // These are the Large values, and therefore also the values the fallback profile
                // carries.
                default:
                    p.BodyFontPt = 10.5f;
                    p.CaptionFontPt = 10f;
                    p.CompactFontPt = 9.5f;
                    p.NumpadDigitFontPt = shortWindow ? 11f : 13f;
                    p.NumpadActionFontPt = shortWindow ? 9.5f : 11f;
                    p.HeaderButtonHeight = 38;
                    p.HeaderRowMinHeight = 60;
                    p.ControlGap = 3;
                    p.PanelPadding = 10;
                    p.ButtonMinHeight = 32;
                    p.NumpadMinCellHeight = 30;
                    p.NumpadHostMinHeight = 190;
                    p.CartRowHeight = 38;
                    p.CartHeaderHeight = 28;
                    p.ClearCartButtonHeight = 40;
                    p.CustomerRowHeight = 60;
                    p.BasketStripHeight = 50;
                    p.InlineDiscountTitleH = 28;
                    p.InlineDiscountTypeH = 44;
                    p.InlineDiscountInputH = 40;
                    p.InlineDiscountMaxH = 148;
                    p.LeftColPercent = 42f;
                    p.CenterColPercent = 34f;
                    p.RightColPercent = 24f;
                    p.MainPadding = 10;
                    p.CardPadding = 12;
                    p.StatusBarHeight = 26;
                    p.ProductCardIdealW = 112;
                    p.ProductCardMinW = 108;
                    p.ProductCardMaxW = 130;
                    p.ProductCardHeight = 148;
                    p.TitleFontPt = 13f;
                    p.ModalHeaderRowHeight = 42;
                    p.ModalSearchRowHeight = 44;
                    p.ModalFooterRowHeight = 54;
                    p.ModalNarrowWidth = 540;
                    p.ModalPriceViewHeight = 480;
                    p.ModalPriceChangeHeight = 510;
                    p.ModalWideWidth = 1180;
                    p.ModalWideHeight = 780;
                    p.ModalDiscountWidth = 300;
                    p.ModalDiscountHeight = 200;
                    p.PartialPayWidth = 520;
                    p.PartialPayHeight = 620;
                    p.PartialPayHeightPaygo = 700;
                    p.PartialPayInputRowH = 52;
                    p.PartialPayAllocRowH = 118;
                    p.PartialPayListRowH = 88;
                    break;
            }

            // Kısa pencere: Compact dışındaki profillerde ölçüler sıkıştırılır.
            if (shortWindow && kind != UiLayoutKind.Compact)
            {
                // Each cap can only lower a value; e.g. the default table's NumpadHostMinHeight of
                // 190 becomes 160 and its CartRowHeight of 38 becomes 30, while Compact never
                // reaches this block.
                p.NumpadMinCellHeight = Math.Min(p.NumpadMinCellHeight, 28);
                p.NumpadHostMinHeight = Math.Min(p.NumpadHostMinHeight, 160);
                p.InlineDiscountMaxH = Math.Min(p.InlineDiscountMaxH, 136);
                p.CartRowHeight = Math.Min(p.CartRowHeight, 30);
                p.CustomerRowHeight = Math.Min(p.CustomerRowHeight, 48);
                p.ClearCartButtonHeight = Math.Min(p.ClearCartButtonHeight, 32);
                p.StatusBarHeight = Math.Min(p.StatusBarHeight, 22);
                p.MainPadding = Math.Min(p.MainPadding, 6);
                p.CardPadding = Math.Min(p.CardPadding, 8);
                // Sağ kolon en az %25.
                p.RightColPercent = Math.Max(p.RightColPercent, 25f);
                // Left and centre are then fixed at 42/33, beside a right column of 25 in each
                // non-Compact table (23.5 and 24 are raised to 25), so the sum stays 100.
                p.LeftColPercent = 42f;
                p.CenterColPercent = 33f;
            }

            return p;
        }
    }

    /// <summary>
    /// Entry point for profiles, fonts and layout logging. It holds a one-slot profile cache
    /// checked by fingerprint, a font cache shared by all callers, and the Gate lock that
    /// serialises font creation and log appends.
    /// </summary>
    public static class ResponsiveLayoutService
    {
        /// <summary>
        /// Control.DeviceDpi, read in a method of its own: on a runtime without it (Mono) the
        /// failure then comes inside the caller's try instead of when the caller is compiled.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static int ReadDeviceDpi(Control control) => control.DeviceDpi;

        /// <summary>ReadDeviceDpi, or 0 on a runtime without Control.DeviceDpi.</summary>
        public static int ReadDeviceDpiOrZero(Control control)
        {
            // Only MissingMethodException is turned into 0; any other exception from the read
            // reaches the caller.
            try { return ReadDeviceDpi(control); } catch (MissingMethodException) { return 0; }
        }

        private static readonly object Gate = new object();
        /// <summary>
        /// The last profile built by Resolve for a live host; it stays null until the first such
        /// call.
        /// </summary>
        private static UiLayoutProfile _current;
        /// <summary>
        /// int.MinValue marks the cache as not yet matched, both at start-up and after
        /// InvalidateCache.
        /// </summary>
        private static int _fingerprint = int.MinValue;
        /// <summary>
        /// Keys are compared ordinally, so family names that differ only in letter case get
        /// separate entries.
        /// </summary>
        private static readonly Dictionary<string, Font> FontCache = new Dictionary<string, Font>(StringComparer.Ordinal);

        public static UiLayoutProfile Current
        {
            // Before any live host has been resolved, each read builds a new fallback profile and
            // does not store it.
            get { return _current ?? UiLayoutProfile.Resolve(null); }
        }

        /// <summary>Anchor/Dock sabitleri — DPI AutoScale’den önce.</summary>
        public static int LogicalPx(int designPx)
        {
            // Only enforces a minimum of 1 and applies no DPI factor, leaving scaling to the
            // form's DPI auto-scaling.
            return Math.Max(1, designPx);
        }

        public static void EnsureDpiAutoScale(Form form)
        {
            if (form == null || form.IsDisposed)
                return;

            // Controls are then scaled by the ratio of the device DPI to these 96×96 design
            // dimensions; null or disposed forms are skipped.
            form.AutoScaleMode = AutoScaleMode.Dpi;
            form.AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
        }

        public static Font UiFont(string family, float sizePt, FontStyle style = FontStyle.Regular)
        {
            // The size is rounded to the nearest half point, with halves going away from zero, and
            // has a 6 pt floor; e.g. 9.3 gives 9.5, 9.2 gives 9, and 4 gives 6.
            var rounded = Math.Max(6f, (float)Math.Round(sizePt * 2f, MidpointRounding.AwayFromZero) / 2f);
            // The key is the family, the rounded size in invariant culture and the numeric style,
            // e.g. family|9.5|1 for bold, so requests that round to the same size share one entry.
            var key = family + "|" + rounded.ToString("0.##", CultureInfo.InvariantCulture) + "|" + ((int)style).ToString(CultureInfo.InvariantCulture);
            lock (Gate)
            {
                Font f;
                // The same Font instance goes to every caller with this key and is never removed
                // from the cache here, so callers share it rather than own it.
                if (FontCache.TryGetValue(key, out f))
                    return f;
                f = new Font(family, rounded, style, GraphicsUnit.Point);
                FontCache[key] = f;
                return f;
            }
        }

        /// <summary>
        /// Returns the cached profile while the host's client size, DPI and screen size give the
        /// stored fingerprint; otherwise it rebuilds through UiLayoutProfile.Resolve and stores the
        /// result.
        /// </summary>
        public static UiLayoutProfile Resolve(Control host)
        {
            // A null or disposed host gets the last profile, or the fallback if none exists yet.
            if (host == null || host.IsDisposed)
                return Current;

            int dpi;
            try
            {
                // A throwing read falls back to 96, the same default that UiLayoutProfile.Resolve
                // uses.
                dpi = ReadDeviceDpi(host);
            }
            catch
            {
                dpi = 96;
            }

            var screenB = Screen.FromControl(host).Bounds;
            var screenW = screenB.Width;
            var screenH = screenB.Height;
            // Multiplication binds tighter than ^, so this is the XOR of five weighted products;
            // only an exact match with the stored value reuses the cache.
            var fp = host.ClientSize.Width * 397 ^ host.ClientSize.Height * 7919 ^ dpi * 31 ^ screenW * 17 ^ screenH * 13;
            if (_current != null && fp == _fingerprint)
                return _current;

            // UiLayoutProfile.Resolve reads DPI and screen again itself. The result replaces the
            // single cached slot for every caller, including callers that last resolved a
            // different host.
            var next = UiLayoutProfile.Resolve(host);
            _current = next;
            _fingerprint = fp;
            return next;
        }

        public static void InvalidateCache()
        {
            // Only the fingerprint is reset, so the next Resolve with a live host rebuilds;
            // Current keeps returning the previous profile until then.
            _fingerprint = int.MinValue;
        }

        public static void LogFormOpen(Form form, string formName, UiLayoutProfile p = null)
        {
            if (form == null || form.IsDisposed)
                return;
            // Without a supplied profile this calls Resolve, which can replace the cached profile
            // as a side effect.
            p = p ?? Resolve(form);
            LogLayout(form, p, string.Format(CultureInfo.InvariantCulture,
                "form={0} client={1}x{2} min={3}x{4}",
                formName, form.ClientSize.Width, form.ClientSize.Height,
                form.MinimumSize.Width, form.MinimumSize.Height));
        }

        public static void LogLayout(Control host, UiLayoutProfile p, string extra = null)
        {
            // A null profile writes nothing.
            if (p == null)
                return;
            try
            {
                // One line with the screen, working-area and client sizes, DPI, kind, short flag
                // as 1 or 0, and column percentages to one decimal. It continues with numpad cell
                // height, numpad digit and body font sizes, and then any non-blank extra text
                // after a space.
                var msg = string.Format(CultureInfo.InvariantCulture,
                    "[UI-LAYOUT] physical={0}x{1} working={2}x{3} logicalClient={4}x{5} dpi={6} profile={7} short={8} estPhysClient={9}x{10} left={11:0.#} center={12:0.#} right={13:0.#} numpadCell={14} fontPreset={15:0.#}/{16:0.#}{17}",
                    p.PhysicalScreenWidth, p.PhysicalScreenHeight,
                    p.WorkingAreaWidth, p.WorkingAreaHeight,
                    p.LogicalClientWidth, p.LogicalClientHeight,
                    p.DeviceDpi, p.Kind,
                    p.IsShortWindow ? 1 : 0,
                    p.EstimatedPhysicalClientWidth, p.EstimatedPhysicalClientHeight,
                    p.LeftColPercent, p.CenterColPercent, p.RightColPercent,
                    p.NumpadMinCellHeight,
                    p.NumpadDigitFontPt, p.BodyFontPt,
                    string.IsNullOrWhiteSpace(extra) ? string.Empty : " " + extra);

                // The log lives in a BrilaTro\logs folder under the user's local application data;
                // CreateDirectory does nothing when the folder already exists.
                var logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro",
                    "logs");
                Directory.CreateDirectory(logDir);
                var path = Path.Combine(logDir, "ui-layout.log");
                // This is the same lock the font cache uses, so appends from different threads do
                // not interleave.
                lock (Gate)
                {
                    // Each entry starts with a local-time timestamp to the millisecond.
                    SafeFileLogger.AppendText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " | " + msg + Environment.NewLine, logCaller: null);
                }

                try
                {
                    // The same message also goes to PosStartupPerfLog and a failure there is
                    // ignored; any earlier failure skips this step and is swallowed by the outer
                    // catch.
                    PosStartupPerfLog.Mark(msg);
                }
                catch
                {
                }
            }
            catch
            {
            }
        }
    }
}
