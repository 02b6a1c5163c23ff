/*
 * Shows a grid of definition cards, one per settings or master-data screen, and opens the matching
 * child dialog when a card is clicked. The constructor builds the designer controls, adds three
 * cards in code, and hides each card the user has no permission for. It then hooks a fade-in and
 * lifecycle logging, and wires layout handlers that resize all visible cards on each load, show or
 * resize. Only one child dialog can be open at a time: `_childDialogDepth` and `_activeChildForm`
 * track it, and some screens call the POS catalog callback after they close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    /// <summary>
    /// Definitions hub form; the cards are DevExpress `SimpleButton`s inside `flpCards`, sized by
    /// `LayoutDefinitionCards` rather than by their designer values.
    /// </summary>
    public class FrmTanimlamalar : XtraForm
    {
        /// <summary>
        /// Callback supplied by the creator, run after product-related dialogs close; it may be
        /// null, and `NotifyCatalogChangedDeferred` checks for that.
        /// </summary>
        private readonly Action _onPosCatalogLayoutChanged;
        /// <summary>
        /// Greater than zero while a child dialog is shown; it blocks a second dialog and makes
        /// Escape do nothing.
        /// </summary>
        private int _childDialogDepth;
        /// <summary>
        /// Child currently shown modally, used only for log text; it is cleared in the `finally` of
        /// `ShowDefinitionChildForm`.
        /// </summary>
        private Form _activeChildForm;

        /// <summary>
        /// The three cards created in code rather than in `InitializeComponent`; each stays null if
        /// `flpCards` was missing when its `Ensure*Card` method ran.
        /// </summary>
        private SimpleButton _btnTeraziBarkodTanimlari;
        private SimpleButton _btnBankalar;
        private SimpleButton _btnBarkodEtiketi;
        /// <summary>
        /// Set on the first `WirePremiumLayout` call so a repeated call cannot attach the resize
        /// handlers twice.
        /// </summary>
        private bool _layoutWired;
        /// <summary>
        /// Re-entrancy guard: resizing cards and the header raises `Resize` events that call
        /// `RelayoutDefinitionsChrome` again while it is still running.
        /// </summary>
        private bool _relayouting;
        /// <summary>
        /// Description font used only for measuring; it is created lazily in `MeasureCardHeight`
        /// and disposed on `FormClosed`.
        /// </summary>
        private Font _cardDescFont;

        /// <summary>
        /// Disposed in `Dispose` only when non-null.
        /// </summary>
        private IContainer components;
        private PanelControl pnlTop;
        private LabelControl lblSubTitle;
        private LabelControl lblTitle;
        private SimpleButton btnKapat;
        private PanelControl pnlMain;
        private FlowLayoutPanel flpCards;
        private SimpleButton btnUrunGruplari;
        private SimpleButton btnUrunler;
        private SimpleButton btnHizliMenuGruplari;
        private SimpleButton btnHizliMenuUrunleri;
        private SimpleButton btnKullaniciAyarlari;
        private SimpleButton btnTeraziAyarlari;
        private SimpleButton btnYaziciAyarlari;
        private SimpleButton btnYazarkasaAyarlari;
        private SimpleButton btnRaporTanimlama;
        private SimpleButton btnAyarlar;
        private SimpleButton btnRafEtiketiYazdir;

        /// <summary>
        /// Order matters: `InitializeComponent` must create `flpCards` before the `Ensure*Card`
        /// calls can add cards to it. Permissions are applied after those cards exist so they are
        /// covered too. `WirePremiumLayout` runs last so its chrome pass styles the code-built
        /// cards as well.
        /// </summary>
        public FrmTanimlamalar(Action onPosCatalogLayoutChanged)
        {
            InitializeComponent();
            EnsureTeraziBarkodTanimlariCard();
            EnsureBankalarCard();
            EnsureBarkodEtiketiCard();
            _onPosCatalogLayoutChanged = onPosCatalogLayoutChanged;
            ApplyDefinitionCardPermissions();
            WirePremiumFormFadeIn();
            WireLifecycleDiagnostics();
            WirePremiumLayout();
            FormWorkingAreaFit.Attach(this);
        }

        /// <summary>
        /// Runs once. It applies the card styling, overrides the designer's unscaled sizes with
        /// DPI-scaled ones (at 144 DPI the minimum becomes 630 × 720), and routes every
        /// size-related event to `RelayoutDefinitionsChrome`.
        /// </summary>
        private void WirePremiumLayout()
        {
            if (_layoutWired)
            {
                return;
            }

            _layoutWired = true;
            ApplyPremiumCardChrome();
            if (pnlMain != null)
            {
                pnlMain.Padding = Padding.Empty;
            }

            // Replaces the designer's `420 × 480` with the same logical size scaled to the current
            // DPI.
            MinimumSize = new Size(Dx(420), Dx(480));

            // The header height is fixed here and not in the designer, which uses 88; at 96 DPI
            // this gives 76 px, at 120 DPI 95 px.
            int topH = Dx(76);
            if (pnlTop != null && pnlTop.Height != topH)
            {
                pnlTop.Height = topH;
            }

            // `Load`, `Shown` and the three `Resize` sources all relayout, so the grid follows DPI
            // changes, maximizing and scroll-bar changes; `_relayouting` stops the cascades
            // between them.
            Load += delegate { RelayoutDefinitionsChrome(); };
            Shown += delegate { RelayoutDefinitionsChrome(); };
            Resize += delegate { RelayoutDefinitionsChrome(); };

            if (pnlTop != null)
            {
                pnlTop.Resize += delegate { RelayoutDefinitionsChrome(); };
            }

            if (flpCards != null)
            {
                flpCards.Resize += delegate { RelayoutDefinitionsChrome(); };
            }

            // Releases the lazily created measuring font; nulling it lets a later
            // `MeasureCardHeight` call recreate it instead of using a disposed font.
            FormClosed += delegate
            {
                if (_cardDescFont != null)
                {
                    _cardDescFont.Dispose();
                    _cardDescFont = null;
                }
            };
        }

        /// <summary>
        /// Returns at once when already running, when the form is disposed, or when any control it
        /// positions is missing. Header and grid layout errors are swallowed, and the guard flag is
        /// always reset in `finally`.
        /// </summary>
        private void RelayoutDefinitionsChrome()
        {
            if (_relayouting || IsDisposed || pnlTop == null || btnKapat == null || flpCards == null)
            {
                return;
            }

            _relayouting = true;
            try
            {
                LayoutDefinitionsHeader();
                LayoutDefinitionCards();
            }
            catch
            {
                // Kabuk yerleşim hatası menü butonlarını bozmamalı; varsayılan tasarım korunur.
            }
            finally
            {
                _relayouting = false;
            }
        }

        /// <summary>
        /// Places the close button at the right of `pnlTop`, centered vertically but at least
        /// `Dx(8)` from the top. At 96 DPI with a 960 × 76 header it lands at x = 960 − 112 − 16 =
        /// 832 and y = (76 − 36) / 2 = 20.
        /// </summary>
        private void LayoutDefinitionsHeader()
        {
            int pad = Dx(16);

            btnKapat.Size = new Size(Dx(112), Dx(36));
            btnKapat.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnKapat.Location = new Point(
                Math.Max(pad, pnlTop.ClientSize.Width - btnKapat.Width - pad),
                Math.Max(Dx(8), (pnlTop.ClientSize.Height - btnKapat.Height) / 2));

            if (lblTitle != null)
            {
                lblTitle.Location = new Point(pad, Dx(8));
            }

            if (lblSubTitle != null)
            {
                // The subtitle sits `Dx(2)` below the title, or at a fixed `Dx(40)` when there is
                // no title.
                int subTop = lblTitle != null ? lblTitle.Bottom + Dx(2) : Dx(40);
                lblSubTitle.Location = new Point(pad, subTop);
                // The width limit keeps the subtitle clear of the close button (832 − 16 − 12 =
                // 804 px in the example above) and never narrower than `Dx(160)`. The height is
                // capped at `Dx(36)`, while `Vertical` autosize lets it wrap downward until that
                // cap.
                lblSubTitle.MaximumSize = new Size(
                    Math.Max(Dx(160), btnKapat.Left - pad - Dx(12)),
                    Dx(36));
                lblSubTitle.AutoSizeMode = LabelAutoSizeMode.Vertical;
            }
        }

        /// <summary>
        /// Görünür kartları akışkan ızgaraya yerleştirir; içerik taşarsa kaydırma çubuğu genişliği düşülerek
        /// kart genişliği yeniden hesaplanır. Satır yüksekliği eşit tutulur.
        /// </summary>
        private void LayoutDefinitionCards()
        {
            // Hidden cards (those without permission) are left out, so they take no grid slot and
            // do not count toward the content height.
            var visible = new List<SimpleButton>();
            foreach (Control c in flpCards.Controls)
            {
                var card = c as SimpleButton;
                if (card != null && card.Visible)
                {
                    visible.Add(card);
                }
            }

            // `DeviceDpi` reads 0 when the runtime lacks the API, so 96 is used as the base.
            int dpi = DeviceDpi > 0 ? DeviceDpi : 96;
            DefinitionsFluidLayout.Metrics m = DefinitionsFluidLayout.MetricsAtDpi(dpi);

            // At most two passes. A second pass runs only when applying the grid made the vertical
            // scroll bar appear, so the widths are recomputed with the narrower client area the
            // bar leaves.
            for (int pass = 0; pass < 2; pass++)
            {
                // Clamped to 1 so a minimized or not yet sized panel never gives zero or negative
                // widths to the planner. Mono keeps a visible scroll bar inside ClientSize; the
                // display rectangle (plus padding) leaves it out there and equals ClientSize on .NET.
                int innerW = Math.Max(1, Math.Min(flpCards.ClientSize.Width, flpCards.DisplayRectangle.Width + flpCards.Padding.Horizontal));
                int innerH = Math.Max(1, flpCards.ClientSize.Height);
                bool hadScrollbar = flpCards.VerticalScroll.Visible;

                // The plan supplies the card width, column count, paddings and gap used below; all
                // cards share the same width.
                DefinitionsFluidLayout.Plan plan = DefinitionsFluidLayout.Compute(innerW, m);
                int cardH = MeasureCardHeight(visible, plan.CardWidth);

                // When the content would overflow and no bar is shown yet, the plan is redone with
                // the bar's width already subtracted, so the first pass usually gets the final
                // width.
                if (!hadScrollbar && ContentHeight(visible.Count, plan, cardH) > innerH)
                {
                    int innerNoBar = Math.Max(
                        1,
                        innerW - SystemInformation.VerticalScrollBarWidth);
                    plan = DefinitionsFluidLayout.Compute(innerNoBar, m);
                    cardH = MeasureCardHeight(visible, plan.CardWidth);
                }

                ApplyCardGrid(plan, cardH, visible);

                // `hadScrollbar` was read before `ApplyCardGrid`; if the bar has appeared since,
                // the client width has shrunk and the loop measures again.
                if (pass == 0 && !hadScrollbar && flpCards.VerticalScroll.Visible)
                {
                    continue;
                }

                break;
            }
        }

        /// <summary>
        /// Applies one plan to every visible card inside a suspended layout, so `flpCards` reflows
        /// once instead of once per card.
        /// </summary>
        private void ApplyCardGrid(
            DefinitionsFluidLayout.Plan plan,
            int cardH,
            List<SimpleButton> visible)
        {
            flpCards.SuspendLayout();
            try
            {
                flpCards.AutoScroll = true;
                flpCards.WrapContents = true;
                flpCards.FlowDirection = FlowDirection.LeftToRight;
                flpCards.Padding = new Padding(
                    plan.LeftPad,
                    plan.TopPad,
                    plan.RightPad,
                    plan.BottomPad);

                // The gap is only to the right of and below each card; the left and top edges come
                // from the panel padding set just above.
                var margin = new Padding(0, 0, plan.Gap, plan.Gap);
                Size cardSize = new Size(plan.CardWidth, cardH);

                foreach (SimpleButton card in visible)
                {
                    card.Margin = margin;
                    // These clear any size limits so the assigned size is not clamped (0 × 0 means
                    // no maximum in WinForms).
                    card.MinimumSize = new Size(1, 1);
                    card.MaximumSize = new Size(0, 0);
                    // Assigning only when the size differs avoids extra resize and layout work
                    // when nothing changed.
                    if (card.Size != cardSize)
                    {
                        card.Size = cardSize;
                    }
                }
            }
            finally
            {
                // `ResumeLayout(true)` runs in `finally`, so the panel is never left suspended and
                // the new sizes take effect at once.
                flpCards.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Estimates the grid height used to predict the scroll bar. With 7 cards and 3 columns,
        /// rows = (7 + 3 − 1) / 3 = 3, so the height is `TopPad + 3 × (cardH + Gap) + BottomPad`.
        /// With no cards it is the paddings only.
        /// </summary>
        private static int ContentHeight(int visibleCount, DefinitionsFluidLayout.Plan plan, int cardH)
        {
            if (visibleCount <= 0)
            {
                return plan.TopPad + plan.BottomPad;
            }

            int rows = (visibleCount + plan.Columns - 1) / plan.Columns;
            return plan.TopPad + rows * (cardH + plan.Gap) + plan.BottomPad;
        }

        /// <summary>
        /// Kart yüksekliğini metin sarmalamasına göre gerçek ölçer; makul tavanı korur (ör. 96 DPI ≤176 px).
        /// </summary>
        private int MeasureCardHeight(List<SimpleButton> cards, int cardWidth)
        {
            // This is the text width inside a card. At 96 DPI a 272 px card gives 272 − 28 = 244
            // px, and it never goes below `Dx(48)`.
            int innerW = Math.Max(Dx(48), cardWidth - Dx(28));
            // Starting floor; the loop raises it to the tallest card's need, so every card gets
            // one shared height and the rows stay even.
            int minH = Dx(104);
            TextFormatFlags fmt = TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;

            if (_cardDescFont == null)
            {
                // 10 pt regular is used for measuring, since the `<size=10>` markup in the card
                // text is removed before measuring and so has no effect here.
                _cardDescFont = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
            }

            // Each card's text is split into a bold title (measured with the button font) and a
            // description (measured with `_cardDescFont`), both wrapped at `innerW`.
            foreach (SimpleButton btn in cards)
            {
                string title;
                string desc;
                SplitCardText(btn.Text, out title, out desc);

                Size tSize = TextRenderer.MeasureText(
                    title,
                    btn.Font,
                    new Size(innerW, int.MaxValue),
                    fmt);

                Size dSize = string.IsNullOrEmpty(desc)
                    ? Size.Empty
                    : TextRenderer.MeasureText(
                        desc,
                        _cardDescFont,
                        new Size(innerW, int.MaxValue),
                        fmt);

                // Top and bottom padding of `Dx(16)` each, plus the title, plus a `Dx(8)` gap and
                // the description when there is one. At 96 DPI, a 23 px title and a 38 px
                // description need 16 + 23 + 8 + 38 + 16 = 101, so the 104 floor wins.
                int need = Dx(16) + tSize.Height + (dSize.IsEmpty ? 0 : Dx(8) + dSize.Height) + Dx(16);
                if (need > minH)
                {
                    minH = need;
                }
            }

            // The ceiling keeps one long description from making every card very tall; at 120 DPI
            // it is 220 px.
            int maxReasonable = Dx(176);
            if (minH > maxReasonable)
            {
                minH = maxReasonable;
            }

            return minH;
        }

        /// <summary>
        /// The card text format is title, blank line, then markup description. For
        /// `"Bankalar\r\n\r\n&lt;size=10&gt;…"` the separator is at index 8, so the title is
        /// `"Bankalar"` and the description is the markup with its tags removed. Null input gives
        /// two empty strings.
        /// </summary>
        private static void SplitCardText(string raw, out string title, out string desc)
        {
            title = string.Empty;
            desc = string.Empty;
            string text = raw ?? string.Empty;

            // The CRLF separator is tried first (4 chars), then a bare LF pair (2 chars); the
            // matching length is kept in `sepLen` for the `Substring` below.
            int crlf = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            int sepLen = 4;
            if (crlf < 0)
            {
                crlf = text.IndexOf("\n\n", StringComparison.Ordinal);
                sepLen = 2;
            }

            // With no blank line, the whole trimmed text becomes the title and the description
            // stays empty, so `MeasureCardHeight` adds no description gap.
            if (crlf < 0)
            {
                title = text.Trim();
                return;
            }

            title = text.Substring(0, crlf).Trim();
            desc = StripHtml(text.Substring(crlf + sepLen)).Trim();
        }

        /// <summary>
        /// Drops every character from `&lt;` through the next `&gt;`, keeping only text outside
        /// tags. A lone `&gt;` is dropped as well, and an unclosed `&lt;` drops everything after
        /// it.
        /// </summary>
        private static string StripHtml(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            var sb = new System.Text.StringBuilder(value.Length);
            bool inTag = false;
            foreach (char ch in value)
            {
                if (ch == '<')
                {
                    inTag = true;
                    continue;
                }

                if (ch == '>')
                {
                    inTag = false;
                    continue;
                }

                if (!inTag)
                {
                    sb.Append(ch);
                }
            }

            return sb.ToString();
        }

        /// <summary>The form's DPI; a runtime without Control.DeviceDpi (Mono) reads 0, so 96 is used.</summary>
        private new int DeviceDpi { get { try { return ResponsiveLayoutService.ReadDeviceDpi(this); } catch (MissingMethodException) { return 0; } } }

        /// <summary>
        /// Mantiksal 96 DPI ölçüsünü cihaz DPI’a göre genişletir; kart içi marj/taban yüksekliği buna bağlıdır.
        /// </summary>
        private int Dx(int logicalAt96)
        {
            // Scales a 96-DPI logical size. At 144 DPI, `Dx(16)` = round(16 × 1.5) = 24; at 120
            // DPI, `Dx(176)` = 220.
            int dpi = DeviceDpi > 0 ? DeviceDpi : 96;
            return (int)Math.Round(logicalAt96 * (dpi / 96.0));
        }

        /// <summary>
        /// Called once from `WirePremiumLayout`, after the `Ensure*Card` methods, so it styles both
        /// designer and code-built cards. It overrides some of the designer's colors, such as
        /// `pnlMain`'s background.
        /// </summary>
        private void ApplyPremiumCardChrome()
        {
            if (flpCards == null)
            {
                return;
            }

            // Only `SimpleButton` children are styled; `UseDefaultLookAndFeel = false` is needed
            // for the flat style and these appearance colors to apply instead of the app-wide
            // skin.
            foreach (Control c in flpCards.Controls)
            {
                SimpleButton card = c as SimpleButton;
                if (card == null)
                {
                    continue;
                }

                card.LookAndFeel.UseDefaultLookAndFeel = false;
                card.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
                card.Appearance.BackColor = Color.White;
                card.Appearance.BorderColor = Color.FromArgb(226, 230, 238);
                card.Appearance.ForeColor = Color.FromArgb(40, 44, 52);
                card.Appearance.Options.UseBackColor = true;
                card.Appearance.Options.UseBorderColor = true;
                card.Appearance.Options.UseForeColor = true;
                card.AppearanceHovered.BackColor = Color.FromArgb(247, 249, 252);
                card.AppearanceHovered.BorderColor = Color.FromArgb(180, 198, 230);
                card.AppearanceHovered.Options.UseBackColor = true;
                card.AppearanceHovered.Options.UseBorderColor = true;
                card.AppearancePressed.BackColor = Color.FromArgb(238, 242, 248);
                card.AppearancePressed.Options.UseBackColor = true;
            }

            if (btnKapat != null)
            {
                btnKapat.LookAndFeel.UseDefaultLookAndFeel = false;
                btnKapat.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
                btnKapat.Appearance.BackColor = Color.White;
                btnKapat.Appearance.BorderColor = Color.FromArgb(210, 214, 222);
                btnKapat.Appearance.ForeColor = Color.FromArgb(56, 60, 70);
                btnKapat.Appearance.Options.UseBackColor = true;
                btnKapat.Appearance.Options.UseBorderColor = true;
                btnKapat.Appearance.Options.UseForeColor = true;
                btnKapat.AppearanceHovered.BackColor = Color.FromArgb(245, 246, 248);
                btnKapat.AppearanceHovered.Options.UseBackColor = true;
            }

            if (pnlTop != null)
            {
                pnlTop.Appearance.BackColor = Color.White;
                pnlTop.Appearance.Options.UseBackColor = true;
                pnlTop.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            }

            if (pnlMain != null)
            {
                pnlMain.Appearance.BackColor = Color.FromArgb(244, 246, 250);
                pnlMain.Appearance.Options.UseBackColor = true;
            }

            if (flpCards != null)
            {
                flpCards.BackColor = Color.FromArgb(244, 246, 250);
            }
        }

        /// <summary>
        /// Each form event is logged under this form's name. `Activated` also logs when the form
        /// gets focus while a child dialog is still visible.
        /// </summary>
        private void WireLifecycleDiagnostics()
        {
            Load += delegate { ProductsFormLifecycleLog.LogFormEvent(this, "Load", "FrmTanimlamalar"); };
            Shown += delegate { ProductsFormLifecycleLog.LogFormEvent(this, "Shown", "FrmTanimlamalar"); };
            Activated += delegate
            {
                ProductsFormLifecycleLog.LogFormEvent(this, "Activated", "FrmTanimlamalar");
                if (_activeChildForm != null
                    && !_activeChildForm.IsDisposed
                    && _activeChildForm.Visible)
                {
                    ProductsFormLifecycleLog.Log(
                        "OwnerActivatedWhileChildOpen",
                        "child=" + _activeChildForm.GetType().Name,
                        "FrmTanimlamalar");
                }
            };
            Deactivate += delegate { ProductsFormLifecycleLog.LogFormEvent(this, "Deactivate", "FrmTanimlamalar"); };
            FormClosing += delegate(object s, FormClosingEventArgs e) { ProductsFormLifecycleLog.LogFormClosing(this, e, "FrmTanimlamalar"); };
            FormClosed += delegate { ProductsFormLifecycleLog.LogFormEvent(this, "FormClosed", "FrmTanimlamalar"); };
        }

        /// <summary>
        /// Starts fully transparent and raises opacity by 0.14 every 20 ms once the form is shown.
        /// It reaches 1 after about eight ticks (roughly 160 ms), and then the timer stops and
        /// disposes itself.
        /// </summary>
        private void WirePremiumFormFadeIn()
        {
            // Opacity Load'da değil, ilk boyamadan sonra animate edilir — pencere çerçevesi ile içerik senkron.
            Opacity = 0;
            Shown += delegate
            {
                // This is the WinForms timer, so `Tick` runs on the UI thread where setting
                // `Opacity` is allowed.
                var fade = new Timer { Interval = 20 };
                fade.Tick += delegate
                {
                    Opacity = Math.Min(1d, Opacity + 0.14);
                    if (Opacity >= 1d)
                    {
                        fade.Stop();
                        fade.Dispose();
                    }
                };
                fade.Start();
            };
        }

        private void btnKapat_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Aynı anda yalnızca bir modal alt form açar; kapanınca alt formu serbest bırakır.
        /// <paramref name="notifyCatalogChanged"/> true ise ardından POS ürün kataloğu yenilenir.
        /// </summary>
        private void ShowDefinitionChildForm(Form child, string callerName, bool notifyCatalogChanged)
        {
            if (child == null)
            {
                return;
            }

            if (_childDialogDepth > 0)
            {
                ProductsFormLifecycleLog.Log(
                    "ChildOpenBlocked",
                    "alreadyOpen=" + (_activeChildForm != null ? _activeChildForm.GetType().Name : "?"),
                    callerName);
                return;
            }

            ProductsFormLifecycleLog.LogFormEvent(
                this,
                "ShowDialog.Begin",
                callerName,
                "child=" + child.GetType().Name);

            _childDialogDepth++;
            _activeChildForm = child;
            try
            {
                // Only the products form receives the caller name for its own lifecycle logging.
                FrmUrunler productsForm = child as FrmUrunler;
                if (productsForm != null)
                {
                    productsForm.SetLifecycleCaller(callerName);
                }

                child.StartPosition = FormStartPosition.CenterParent;
                DialogResult result = child.ShowDialog(this);
                ProductsFormLifecycleLog.Log(
                    "ShowDialog.End",
                    "child=" + child.GetType().Name + " result=" + result.ToString(),
                    callerName);
            }
            finally
            {
                _activeChildForm = null;
                _childDialogDepth--;
                if (child != null)
                {
                    child.Dispose();
                    ProductsFormLifecycleLog.Log("ChildDisposed", child.GetType().Name, callerName);
                }
            }

            if (notifyCatalogChanged)
            {
                NotifyCatalogChangedDeferred(callerName);
            }
        }

        /// <summary>
        /// Runs in the same call, not later. It does nothing while the guard reports the products
        /// form as still open. Exceptions from the callback are logged and not rethrown, so the
        /// click handler that triggered it completes normally.
        /// </summary>
        private void NotifyCatalogChangedDeferred(string callerName)
        {
            if (PosModalUiGuard.IsProductsFormOpen())
            {
                ProductsFormLifecycleLog.Log(
                    "CatalogRefreshSkipped",
                    "products still open",
                    callerName);
                return;
            }

            ProductsFormLifecycleLog.Log("CatalogRefreshInvoke", null, callerName);
            try
            {
                if (_onPosCatalogLayoutChanged != null)
                {
                    _onPosCatalogLayoutChanged();
                }
            }
            catch (Exception ex)
            {
                ProductsFormLifecycleLog.Log(
                    "CatalogRefreshError",
                    ex.Message,
                    callerName);
            }
        }

        /// <summary>
        /// Kullanıcının masaüstü yetkilerine göre tanımlama kartlarını gösterir veya gizler
        /// (örn. <c>DesktopTanim.HizliMenuGruplari</c>). Form oluşturulurken bir kez çağrılır.
        /// </summary>
        private void ApplyDefinitionCardPermissions()
        {
            if (btnUrunGruplari != null)
            {
                btnUrunGruplari.Visible = DesktopPosPermissions.AllowsUrunGruplariScreen();
            }
            SetCardVisible(btnUrunler, "DesktopUrun.Ekran");
            SetCardVisible(btnHizliMenuGruplari, "DesktopTanim.HizliMenuGruplari");
            SetCardVisible(btnHizliMenuUrunleri, "DesktopTanim.HizliMenuUrunleri");
            SetCardVisible(btnKullaniciAyarlari, "DesktopTanim.KullaniciAyarlari");
            SetCardVisible(btnTeraziAyarlari, "DesktopTanim.TeraziAyarlari");
            SetCardVisible(btnYaziciAyarlari, "DesktopTanim.YaziciAyarlari");
            SetCardVisible(btnYazarkasaAyarlari, "DesktopTanim.YazarkasaAyarlari");
            SetCardVisible(btnRaporTanimlama, "DesktopTanim.RaporTanimlama");
            SetCardVisible(btnAyarlar, "DesktopTanim.Ayarlar");
            SetCardVisible(btnRafEtiketiYazdir, "DesktopUrun.RafEtiketiYazdir");
            if (_btnTeraziBarkodTanimlari != null)
            {
                _btnTeraziBarkodTanimlari.Visible =
                    DesktopPosPermissions.Allows("DesktopTanim.TeraziAyarlari");
            }

            if (_btnBankalar != null)
            {
                _btnBankalar.Visible =
                    DesktopPosPermissions.Allows("DesktopTanim.YazarkasaAyarlari");
            }

            if (_btnBarkodEtiketi != null)
            {
                _btnBarkodEtiketi.Visible =
                    DesktopPosPermissions.Allows("DesktopUrun.BarkodYazdir");
            }
        }

        /// <summary>
        /// A null card is skipped, so a missing designer control does not throw.
        /// </summary>
        private static void SetCardVisible(Control card, string permissionKey)
        {
            if (card == null)
            {
                return;
            }

            card.Visible = DesktopPosPermissions.Allows(permissionKey);
        }

        /// <summary>
        /// This screen uses a dedicated permission check instead of `Deny`, so it shows its own
        /// warning box before returning.
        /// </summary>
        private void btnUrunGruplari_Click(object sender, EventArgs e)
        {
            if (!DesktopPosPermissions.AllowsUrunGruplariScreen())
            {
                TortadorMessageBox.Show(
                    this,
                    "Ürün Grupları için yetkiniz bulunmuyor.",
                    "Yetki Hatası",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Bu form ürün/fiyat değiştirebilir → kapanınca ürün kataloğunu yenile.
            ShowDefinitionChildForm(new FrmUrunGruplari(), "btnUrunGruplari_Click", true);
        }

        private void btnUrunler_Click(object sender, EventArgs e)
        {
            // `Deny` returning true means the permission is missing, and the handler returns
            // without building the child form. The same pattern is used in each card handler
            // below.
            if (DesktopPosPermissions.Deny(this, "DesktopUrun.Ekran", "Ürünler Ekranını Aç"))
            {
                return;
            }

            // The performance marks bracket the whole click: the session starts before the form is
            // constructed, and the last mark runs only after the modal dialog has closed and the
            // catalog callback has run.
            UrunOpenPerfLog.BeginOpenSession("UI-CLICK");
            UrunOpenPerfLog.Mark("click -> ctor start");

            // Ürün ekle/düzenle/sil/fiyat → kapanınca ürün kataloğu yenile.
            ShowDefinitionChildForm(new FrmUrunler(), "btnUrunler_Click", true);

            UrunOpenPerfLog.Mark("click -> dialog closed TOTAL");
        }

        private void btnHizliMenuAyarlari_Click(object sender, EventArgs e)
        {
            // Eski "Hızlı Menü Ayarları" tek ekran — uygulamada görünür kartı kaldırıldı; kod geri uyumluluk için.
            ShowDefinitionChildForm(new FrmHizliMenuAyarlari(), "btnHizliMenuAyarlari_Click", false);
        }
        
        private void btnHizliMenuGruplari_Click(object sender, EventArgs e)
        {
            if (DesktopPosPermissions.Deny(this, "DesktopTanim.HizliMenuGruplari", "Hızlı Menü Grupları"))
            {
                return;
            }

            // POS hızlı menü sayfa/düğmelerini yazar → kapanınca ürün süzmeyi yenile.
            ShowDefinitionChildForm(new FrmHizliMenuGruplari(), "btnHizliMenuGruplari_Click", true);
        }

        private void btnHizliMenuUrunleri_Click(object sender, EventArgs e)
        {
            if (DesktopPosPermissions.Deny(this, "DesktopTanim.HizliMenuUrunleri", "Hızlı Menü Ürünleri"))
            {
                return;
            }

            // POS hızlı menü sayfa/düğmelerini yazar → kapanınca ürün süzmeyi yenile.
            ShowDefinitionChildForm(new FrmHizliMenuUrunleri(), "btnHizliMenuUrunleri_Click", true);
        }

        private void btnKullaniciAyarlari_Click(object sender, EventArgs e)
        {
            if (DesktopPosPermissions.Deny(this, "DesktopTanim.KullaniciAyarlari", "Kullanıcı Ayarları"))
            {
                return;
            }

            ShowDefinitionChildForm(new FrmKullaniciAyarlari(), "btnKullaniciAyarlari_Click", false);
        }

        private void btnTeraziAyarlari_Click(object sender, EventArgs e)
        {
            if (DesktopPosPermissions.Deny(this, "DesktopTanim.TeraziAyarlari", "Terazi Ayarları"))
            {
                return;
            }

            ShowDefinitionChildForm(new FrmTeraziAyarlari(), "btnTeraziAyarlari_Click", false);
        }
        
        /// <summary>
        /// Does nothing when `flpCards` is missing or the card already exists, so repeated calls
        /// add no duplicate. The 272 × 118 size is only a starting value until `ApplyCardGrid`
        /// resizes it. The title, blank line and markup text follow the format `SplitCardText`
        /// expects.
        /// </summary>
        private void EnsureTeraziBarkodTanimlariCard()
        {
            if (flpCards == null || _btnTeraziBarkodTanimlari != null)
            {
                return;
            }

            _btnTeraziBarkodTanimlari = new SimpleButton();
            _btnTeraziBarkodTanimlari.AllowHtmlDraw = DevExpress.Utils.DefaultBoolean.True;
            _btnTeraziBarkodTanimlari.Cursor = Cursors.Hand;
            _btnTeraziBarkodTanimlari.Margin = new Padding(8);
            _btnTeraziBarkodTanimlari.Name = "btnTeraziBarkodTanimlari";
            _btnTeraziBarkodTanimlari.Size = new Size(272, 118);
            _btnTeraziBarkodTanimlari.Text = "Terazi Barkod Tanımları\r\n\r\n" +
                "<size=10><color=100,103,112>Marka bazlı terazi barkod formatlarını tanımlayın.</color></size>";
            _btnTeraziBarkodTanimlari.Appearance.Font = new Font("Segoe UI Semibold", 12.75F, FontStyle.Bold, GraphicsUnit.Point, 162);
            _btnTeraziBarkodTanimlari.Appearance.Options.UseFont = true;
            _btnTeraziBarkodTanimlari.Appearance.Options.UseTextOptions = true;
            _btnTeraziBarkodTanimlari.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            _btnTeraziBarkodTanimlari.Click += new EventHandler(btnTeraziBarkodTanimlari_Click);
            _btnTeraziBarkodTanimlari.Visible =
                DesktopPosPermissions.Allows("DesktopTanim.TeraziAyarlari");
            // Added after the designer cards, so it appears at the end of the flow order.
            flpCards.Controls.Add(_btnTeraziBarkodTanimlari);
        }

        /// <summary>
        /// Same pattern as `EnsureTeraziBarkodTanimlariCard`: built once, appended to the end of
        /// `flpCards`, and shown only with the cash-register permission.
        /// </summary>
        private void EnsureBankalarCard()
        {
            if (flpCards == null || _btnBankalar != null)
            {
                return;
            }

            _btnBankalar = new SimpleButton();
            _btnBankalar.AllowHtmlDraw = DevExpress.Utils.DefaultBoolean.True;
            _btnBankalar.Cursor = Cursors.Hand;
            _btnBankalar.Margin = new Padding(8);
            _btnBankalar.Name = "btnBankalar";
            _btnBankalar.Size = new Size(272, 118);
            _btnBankalar.Text = "Bankalar\r\n\r\n" +
                "<size=10><color=100,103,112>Banka hesaplarını ve yazarkasa POS eşleştirmelerini yönetin.</color></size>";
            _btnBankalar.Appearance.Font = new Font(
                "Segoe UI Semibold",
                12.75F,
                FontStyle.Bold,
                GraphicsUnit.Point,
                162);
            _btnBankalar.Appearance.Options.UseFont = true;
            _btnBankalar.Appearance.Options.UseTextOptions = true;
            _btnBankalar.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            _btnBankalar.Click += new EventHandler(btnBankalar_Click);
            _btnBankalar.Visible =
                DesktopPosPermissions.Allows("DesktopTanim.YazarkasaAyarlari");
            flpCards.Controls.Add(_btnBankalar);
        }

        /// <summary>
        /// Yetki: <c>DesktopUrun.BarkodYazdir</c> — 50 × 30 mm barkod etiketi kartını ekler.
        /// </summary>
        private void EnsureBarkodEtiketiCard()
        {
            // Guarded like the other `Ensure*Card` methods, so a second call changes nothing.
            if (flpCards == null || _btnBarkodEtiketi != null)
            {
                return;
            }

            _btnBarkodEtiketi = new SimpleButton();
            _btnBarkodEtiketi.AllowHtmlDraw = DevExpress.Utils.DefaultBoolean.True;
            _btnBarkodEtiketi.Cursor = Cursors.Hand;
            _btnBarkodEtiketi.Margin = new Padding(8);
            _btnBarkodEtiketi.Name = "btnBarkodEtiketi";
            _btnBarkodEtiketi.Size = new Size(272, 118);
            _btnBarkodEtiketi.Text =
                "Barkod Etiketi (50 × 30 mm)\r\n\r\n" +
                "<size=10><color=100,103,112>Termal barkod yazıcılar için 50 × 30 mm ürün etiketi yazdırın.</color></size>";
            _btnBarkodEtiketi.Appearance.Font = new Font(
                "Segoe UI Semibold",
                12.75F,
                FontStyle.Bold,
                GraphicsUnit.Point,
                162);
            _btnBarkodEtiketi.Appearance.Options.UseFont = true;
            _btnBarkodEtiketi.Appearance.Options.UseTextOptions = true;
            _btnBarkodEtiketi.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            _btnBarkodEtiketi.Click += new EventHandler(btnBarkodEtiketi_Click);
            _btnBarkodEtiketi.Visible =
                DesktopPosPermissions.Allows("DesktopUrun.BarkodYazdir");
            flpCards.Controls.Add(_btnBarkodEtiketi);

            // Raf Etiketi kartının hemen arkasına yerleştir (varsa).
            int rafIndex = flpCards.Controls.IndexOf(btnRafEtiketiYazdir);
            // `IndexOf` returns -1 when the shelf-label card is not in `flpCards`; then the new
            // card keeps its place at the end.
            if (rafIndex >= 0)
            {
                flpCards.Controls.SetChildIndex(_btnBarkodEtiketi, rafIndex + 1);
            }
        }

        /// <summary>
        /// Yetki kontrolünden sonra <see cref="FrmBarkodYazdir"/> önizleme/baskı diyalogunu
        /// 50 × 30 mm şablonuyla "Tüm Ürünler" modunda açar.
        /// </summary>
        private void btnBarkodEtiketi_Click(object sender, EventArgs e)
        {
            if (DesktopPosPermissions.Deny(
                    this,
                    "DesktopUrun.BarkodYazdir",
                    "Barkod Etiketleri"))
            {
                return;
            }

            // The dialog goes through `ShowDefinitionChildForm`, so it is disposed after closing
            // and the catalog callback is not run (`false`).
            var dlg = new FrmBarkodYazdir(
                (System.Collections.Generic.IEnumerable<Models.LocalProduct>)null,
                "50x30_barkod_etiketi.frx",
                "Barkod Etiketi Yazdır (50 × 30 mm)",
                true);

            ShowDefinitionChildForm(dlg, "btnBarkodEtiketi_Click", false);
        }

        private void btnTeraziBarkodTanimlari_Click(object sender, EventArgs e)
        {
            if (DesktopPosPermissions.Deny(
                    this,
                    "DesktopTanim.TeraziAyarlari",
                    "Terazi Barkod Tanımları"))
            {
                return;
            }

            // Checked against the same permission key as the scale settings card; no catalog
            // refresh follows.
            ShowDefinitionChildForm(new FrmTeraziBarkodTanimlari(), "btnTeraziBarkodTanimlari_Click", false);
        }

        private void btnBankalar_Click(object sender, EventArgs e)
        {
            if (DesktopPosPermissions.Deny(this, "DesktopTanim.YazarkasaAyarlari", "Bankalar"))
            {
                return;
            }

            // Shares the cash-register settings permission; no catalog refresh follows.
            ShowDefinitionChildForm(new FrmBankalar(), "btnBankalar_Click", false);
        }
        
        private void btnYaziciAyarlari_Click(object sender, EventArgs e)
        {
            if (DesktopPosPermissions.Deny(this, "DesktopTanim.YaziciAyarlari", "Yazıcı Ayarları"))
            {
                return;
            }

            ShowDefinitionChildForm(new FrmYaziciAyarlari(), "btnYaziciAyarlari_Click", false);
        }

        private void btnYazarkasaAyarlari_Click(object sender, EventArgs e)
        {
            if (DesktopPosPermissions.Deny(this, "DesktopTanim.YazarkasaAyarlari", "Yazarkasa Ayarları"))
            {
                return;
            }

            ShowDefinitionChildForm(new FrmYazarkasaAyarlari(), "btnYazarkasaAyarlari_Click", false);
        }

        private void btnRaporTanimlama_Click(object sender, EventArgs e)
        {
            if (DesktopPosPermissions.Deny(this, "DesktopTanim.RaporTanimlama", "Rapor Tanımlama"))
            {
                return;
            }

            ShowDefinitionChildForm(new FrmRaporTanimlama(), "btnRaporTanimlama_Click", false);
        }

        private void btnAyarlar_Click(object sender, EventArgs e)
        {
            if (DesktopPosPermissions.Deny(this, "DesktopTanim.Ayarlar", "Ayarlar"))
            {
                return;
            }

            ShowDefinitionChildForm(new FrmGenelAyarlar(), "btnAyarlar_Click", false);
        }

        private void btnRafEtiketiYazdir_Click(object sender, EventArgs e)
        {
            if (DesktopPosPermissions.Deny(
                    this,
                    "DesktopUrun.RafEtiketiYazdir",
                    "Raf Etiketleri"))
            {
                return;
            }

            ShowDefinitionChildForm(new FrmRafEtiketi(), "btnRafEtiketiYazdir_Click", false);
        }

        /// <summary>
        /// Gets keys before the focused card because the designer sets `KeyPreview`. Escape is
        /// ignored while a child dialog is open and otherwise closes this form.
        /// </summary>
        private void FrmTanimlamalar_KeyDown(object sender, KeyEventArgs e)
        {
            if (_childDialogDepth > 0)
            {
                return;
            }

            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                Close();
            }
        }

        /// <summary>
        /// The panels, labels and cards are children in `Controls` and are disposed by
        /// `base.Dispose`; `components` is disposed only when non-null.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Shared setup for the eleven designer cards. `Location` has no lasting effect inside a
        /// `FlowLayoutPanel`, and the fixed size is replaced by `ApplyCardGrid`. The back and fore
        /// colors are set again by `ApplyPremiumCardChrome`.
        /// </summary>
        private static void SetupDesignerCard(
            SimpleButton card,
            string name,
            Point location,
            int tabIndex,
            string text,
            EventHandler onClick)
        {
            card.AllowHtmlDraw = DevExpress.Utils.DefaultBoolean.True;
            card.Appearance.BackColor = Color.White;
            card.Appearance.Font = new Font("Segoe UI Semibold", 12.75F, FontStyle.Bold, GraphicsUnit.Point, 162);
            card.Appearance.ForeColor = Color.FromArgb(40, 44, 52);
            card.Appearance.Options.UseBackColor = true;
            card.Appearance.Options.UseFont = true;
            card.Appearance.Options.UseForeColor = true;
            card.Appearance.Options.UseTextOptions = true;
            card.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            card.Cursor = Cursors.Hand;
            card.Location = location;
            card.Margin = new Padding(8);
            card.Name = name;
            card.Size = new Size(272, 118);
            card.TabIndex = tabIndex;
            card.Text = text;
            card.Click += onClick;
        }

        /// <summary>
        /// Builds the controls with unscaled sizes, several of which `WirePremiumLayout` later
        /// overrides. The order of `flpCards.Controls.Add` sets the card order in the grid.
        /// `pnlMain` (Fill) is added before `pnlTop` (Top), so docking gives the header its strip
        /// first and the main panel fills what remains. `KeyPreview` routes Escape to
        /// `FrmTanimlamalar_KeyDown`.
        /// </summary>
        private void InitializeComponent()
        {
            pnlTop = new PanelControl();
            lblSubTitle = new LabelControl();
            lblTitle = new LabelControl();
            btnKapat = new SimpleButton();
            pnlMain = new PanelControl();
            flpCards = new FlowLayoutPanel();
            btnUrunGruplari = new SimpleButton();
            btnUrunler = new SimpleButton();
            btnHizliMenuGruplari = new SimpleButton();
            btnHizliMenuUrunleri = new SimpleButton();
            btnKullaniciAyarlari = new SimpleButton();
            btnTeraziAyarlari = new SimpleButton();
            btnYaziciAyarlari = new SimpleButton();
            btnYazarkasaAyarlari = new SimpleButton();
            btnRaporTanimlama = new SimpleButton();
            btnAyarlar = new SimpleButton();
            btnRafEtiketiYazdir = new SimpleButton();
            ((ISupportInitialize)pnlTop).BeginInit();
            pnlTop.SuspendLayout();
            ((ISupportInitialize)pnlMain).BeginInit();
            pnlMain.SuspendLayout();
            flpCards.SuspendLayout();
            SuspendLayout();

            // pnlTop
            pnlTop.Appearance.BackColor = Color.White;
            pnlTop.Appearance.Options.UseBackColor = true;
            pnlTop.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            pnlTop.Controls.Add(lblSubTitle);
            pnlTop.Controls.Add(lblTitle);
            pnlTop.Controls.Add(btnKapat);
            pnlTop.Dock = DockStyle.Top;
            pnlTop.Location = new Point(0, 0);
            pnlTop.Name = "pnlTop";
            pnlTop.Padding = new Padding(20);
            pnlTop.Size = new Size(960, 88);
            pnlTop.TabIndex = 0;

            // lblSubTitle
            lblSubTitle.Appearance.Font = new Font("Segoe UI", 11.25F, FontStyle.Regular, GraphicsUnit.Point, 162);
            lblSubTitle.Appearance.ForeColor = Color.FromArgb(100, 103, 112);
            lblSubTitle.Appearance.Options.UseFont = true;
            lblSubTitle.Appearance.Options.UseForeColor = true;
            lblSubTitle.Location = new Point(23, 56);
            lblSubTitle.Name = "lblSubTitle";
            lblSubTitle.Size = new Size(460, 20);
            lblSubTitle.TabIndex = 2;
            lblSubTitle.Text = "Ürün, hızlı satış, kullanıcı, cihaz ve entegrasyon ayarlarınızı buradan yönetin.";

            // lblTitle
            lblTitle.Appearance.Font = new Font("Segoe UI", 20.25F, FontStyle.Bold, GraphicsUnit.Point, 162);
            lblTitle.Appearance.ForeColor = Color.FromArgb(32, 36, 44);
            lblTitle.Appearance.Options.UseFont = true;
            lblTitle.Appearance.Options.UseForeColor = true;
            lblTitle.Location = new Point(23, 15);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new Size(177, 37);
            lblTitle.TabIndex = 1;
            lblTitle.Text = "Tanımlamalar";

            // btnKapat
            btnKapat.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnKapat.Appearance.Font = new Font("Segoe UI", 11.25F, FontStyle.Bold, GraphicsUnit.Point, 162);
            btnKapat.Appearance.Options.UseFont = true;
            btnKapat.Cursor = Cursors.Hand;
            btnKapat.Location = new Point(853, 27);
            btnKapat.Name = "btnKapat";
            btnKapat.Size = new Size(132, 46);
            btnKapat.TabIndex = 0;
            btnKapat.Text = "Kapat";
            btnKapat.Click += new EventHandler(btnKapat_Click);

            // pnlMain
            pnlMain.Appearance.BackColor = Color.FromArgb(248, 249, 252);
            pnlMain.Appearance.Options.UseBackColor = true;
            pnlMain.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            pnlMain.Controls.Add(flpCards);
            pnlMain.Dock = DockStyle.Fill;
            pnlMain.Location = new Point(0, 100);
            pnlMain.Name = "pnlMain";
            pnlMain.Padding = new Padding(14);
            pnlMain.Size = new Size(1008, 629);
            pnlMain.TabIndex = 1;

            // flpCards
            flpCards.AutoScroll = true;
            flpCards.Controls.Add(btnUrunGruplari);
            flpCards.Controls.Add(btnUrunler);
            flpCards.Controls.Add(btnRafEtiketiYazdir);
            flpCards.Controls.Add(btnHizliMenuGruplari);
            flpCards.Controls.Add(btnHizliMenuUrunleri);
            flpCards.Controls.Add(btnKullaniciAyarlari);
            flpCards.Controls.Add(btnTeraziAyarlari);
            flpCards.Controls.Add(btnYaziciAyarlari);
            flpCards.Controls.Add(btnYazarkasaAyarlari);
            flpCards.Controls.Add(btnRaporTanimlama);
            flpCards.Controls.Add(btnAyarlar);
            flpCards.Dock = DockStyle.Fill;
            flpCards.Location = new Point(20, 20);
            flpCards.Name = "flpCards";
            flpCards.Size = new Size(968, 589);
            flpCards.TabIndex = 0;

            SetupDesignerCard(
                btnUrunGruplari,
                "btnUrunGruplari",
                new Point(10, 10),
                0,
                "Ürün Grupları\r\n\r\n<size=10><color=100,103,112>Bulut ile senkron ürün kategorilerini ekleyin ve düzenleyin.</color></size>",
                new EventHandler(btnUrunGruplari_Click));
            SetupDesignerCard(
                btnUrunler,
                "btnUrunler",
                new Point(330, 10),
                1,
                "Ürünler\r\n\r\n<size=10><color=100,103,112>Ürün ekleyin, fiyat ve barkod düzenleyin; değişiklikler buluta gider.</color></size>",
                new EventHandler(btnUrunler_Click));
            SetupDesignerCard(
                btnHizliMenuGruplari,
                "btnHizliMenuGruplari",
                new Point(650, 10),
                2,
                "Hızlı Menü Grupları\r\n\r\n<size=10><color=100,103,112>POS ekranında görünen hızlı satış grup butonlarını düzenleyin.</color></size>",
                new EventHandler(btnHizliMenuGruplari_Click));
            SetupDesignerCard(
                btnHizliMenuUrunleri,
                "btnHizliMenuUrunleri",
                new Point(10, 180),
                3,
                "Hızlı Menü Ürünleri\r\n\r\n<size=10><color=100,103,112>Gruplara ürün ekleyin, sıralama ve görünürlük ayarlarını yapın.</color></size>",
                new EventHandler(btnHizliMenuUrunleri_Click));
            SetupDesignerCard(
                btnKullaniciAyarlari,
                "btnKullaniciAyarlari",
                new Point(330, 180),
                4,
                "Kullanıcı Ayarları\r\n\r\n<size=10><color=100,103,112>Kasiyer ve yönetici kullanıcılarını yönetin.</color></size>",
                new EventHandler(btnKullaniciAyarlari_Click));
            SetupDesignerCard(
                btnTeraziAyarlari,
                "btnTeraziAyarlari",
                new Point(650, 180),
                5,
                "Terazi Ayarları\r\n\r\n<size=10><color=100,103,112>Barkodlu terazi bağlantı ve etiket ayarlarını düzenleyin.</color></size>",
                new EventHandler(btnTeraziAyarlari_Click));
            SetupDesignerCard(
                btnYaziciAyarlari,
                "btnYaziciAyarlari",
                new Point(10, 350),
                6,
                "Yazıcı Ayarları\r\n\r\n<size=10><color=100,103,112>Fiş, mutfak ve rapor yazıcılarını yapılandırın.</color></size>",
                new EventHandler(btnYaziciAyarlari_Click));
            SetupDesignerCard(
                btnYazarkasaAyarlari,
                "btnYazarkasaAyarlari",
                new Point(330, 350),
                7,
                "Yazarkasa Ayarları\r\n\r\n<size=10><color=100,103,112>Yazarkasa POS bağlantı ve ödeme ayarlarını yönetin.</color></size>",
                new EventHandler(btnYazarkasaAyarlari_Click));
            SetupDesignerCard(
                btnRaporTanimlama,
                "btnRaporTanimlama",
                new Point(650, 350),
                8,
                "Rapor Tanımlama\r\n\r\n<size=10><color=100,103,112>Barkod etiket şablonlarını dinamik ekleyin ve FastReport ile tasarlayın.</color></size>",
                new EventHandler(btnRaporTanimlama_Click));
            SetupDesignerCard(
                btnAyarlar,
                "btnAyarlar",
                new Point(10, 520),
                9,
                "Ayarlar\r\n\r\n<size=10><color=100,103,112>Genel uygulama ve müşteri ekranı ayarlarını yönetin.</color></size>",
                new EventHandler(btnAyarlar_Click));
            SetupDesignerCard(
                btnRafEtiketiYazdir,
                "btnRafEtiketiYazdir",
                new Point(330, 520),
                10,
                "Raf Etiketleri\r\n\r\n<size=10><color=100,103,112>100x38 mm yatay ve dikey profesyonel raf etiketleri hazırlayın ve yazdırın.</color></size>",
                new EventHandler(btnRafEtiketiYazdir_Click));

            // FrmTanimlamalar
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(960, 680);
            Controls.Add(pnlMain);
            Controls.Add(pnlTop);
            KeyPreview = true;
            MinimumSize = new Size(420, 480);
            Name = "FrmTanimlamalar";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Tanımlamalar";
            KeyDown += new KeyEventHandler(FrmTanimlamalar_KeyDown);
            ((ISupportInitialize)pnlTop).EndInit();
            pnlTop.ResumeLayout(false);
            pnlTop.PerformLayout();
            ((ISupportInitialize)pnlMain).EndInit();
            pnlMain.ResumeLayout(false);
            flpCards.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
