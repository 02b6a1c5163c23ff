/*
 * Builds and runs the general settings dialog for the point of sale: sector, sale-list grouping,
 * service fee, payment panel and customer display. The constructor creates every editor and wraps
 * each group in a card inside a scrolling panel. Load fills the editors from the settings classes
 * and from AppSettingsService. Reflow then lays the cards out top to bottom at the current DPI and
 * runs again whenever the scroll panel resizes. Saving validates the service fee first, then
 * persists the remaining values and reapplies the customer display both at once and again when the
 * form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.LookAndFeel;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    public sealed class FrmGenelAyarlar : XtraForm
    {
        /// <summary>
        /// Shared palette for the page, the cards, the text, the primary button and the field
        /// borders; card accent bars pass their own colour to AddCard.
        /// </summary>
        private static readonly Color PageBg = Color.FromArgb(243, 245, 248);
        private static readonly Color CardBg = Color.White;
        private static readonly Color CardBorder = Color.FromArgb(226, 230, 236);
        private static readonly Color Ink = Color.FromArgb(28, 32, 40);
        private static readonly Color Muted = Color.FromArgb(98, 106, 118);
        private static readonly Color Primary = Color.FromArgb(31, 122, 58);
        private static readonly Color PrimaryHover = Color.FromArgb(24, 102, 48);
        private static readonly Color FieldBorder = Color.FromArgb(208, 213, 221);

        /// <summary>
        /// Holds every card panel; AddCard adds to it, so it must exist before the first AddCard
        /// call.
        /// </summary>
        private Panel _scroll;
        /// <summary>
        /// Re-entrancy flag: a Resize raised while Reflow is moving controls returns at once
        /// instead of starting a nested layout pass.
        /// </summary>
        private bool _reflowing;
        private CheckEdit _chkCustomerDisplay;
        private CheckEdit _chkChangeAmountEnabled;
        private CheckEdit _chkGroupSaleLines;
        private ComboBoxEdit _cmbServiceFeeType;
        private TextEdit _txtServiceFeeValue;
        private RadioGroup _rdoServiceFeeScope;
        private TextEdit _txtCompanyName;
        private MemoEdit _txtFooterMessage;
        private ComboBoxEdit _cmbSector;
        /// <summary>
        /// Set only after a save fully succeeds; FormClosed reads it to decide whether to reapply
        /// the customer display.
        /// </summary>
        private bool _saved;
        private readonly AppSettingsService _settings = new AppSettingsService();
        /// <summary>
        /// Cards in the order AddCard created them; Reflow stacks them vertically in this same
        /// order.
        /// </summary>
        private readonly List<SettingsCard> _cards = new List<SettingsCard>();

        public FrmGenelAyarlar()
        {
            Text = "Genel Ayarlar";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            ClientSize = new Size(760, 780);
            MinimumSize = new Size(560, 440);
            // With KeyPreview on, the form sees Escape before the focused editor does, so the
            // KeyDown handler below can close the dialog from any field.
            KeyPreview = true;
            Font = new Font("Segoe UI", 10.5f, FontStyle.Regular, GraphicsUnit.Point);

            LookAndFeel.UseDefaultLookAndFeel = true;
            LookAndFeel.Style = LookAndFeelStyle.Skin;

            BackColor = PageBg;
            Appearance.BackColor = PageBg;
            Appearance.Options.UseBackColor = true;

            var header = BuildHeader();
            var footer = BuildFooter(out var btnSave, out var btnClose);
            btnSave.Click += BtnSave_Click;
            // When shown modally, this button also sets DialogResult to Cancel; the Click handler
            // closes the form in every case.
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Click += (_, __) => Close();

            _scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = PageBg };
            // Every size change of the scroll area recomputes card widths and wrapped hint
            // heights.
            _scroll.Resize += (_, __) => Reflow();

            // The first item, Standard Retail, is the fallback that SelectSectorCombo picks when
            // the stored sector matches no item.
            _cmbSector = CreateCombo();
            _cmbSector.Properties.Items.Add(new SectorChoice(RetailSectorType.StandardRetail, "Standart Perakende"));
            _cmbSector.Properties.Items.Add(new SectorChoice(RetailSectorType.Clothing, "Giyim / Tekstil"));

            _chkGroupSaleLines = CreateCheck("Satış listesinde grupla");
            _chkChangeAmountEnabled = CreateCheck("Para üstü kullanılıyor");
            _chkCustomerDisplay = CreateCheck("Müşteri ekranı kullanılıyor");
            _txtCompanyName = CreateText("Örn. ÇINAR BAKKAL", 120);
            _txtFooterMessage = CreateMemo("Örn. Bizi tercih ettiğiniz için teşekkür ederiz.", 240);

            AddCard(Color.FromArgb(47, 84, 150),
                "Sektör / Kullanım tipi",
                "Varsayılan Standart Perakende’dir. Giyim / Tekstil seçilince renk, beden ve varyant özellikleri açılır.",
                _cmbSector);
            AddCard(Primary,
                "Satış listesi",
                "Açıkken aynı ürün sepette tek satırda toplanır ve miktarı artar. Kapalıyken her ekleme ayrı satır olarak alt alta yazılır.",
                _chkGroupSaleLines);

            // Item order matters: index 0, Percent, is the fallback in SelectServiceFeeCombo.
            _cmbServiceFeeType = CreateCombo();
            _cmbServiceFeeType.Properties.Items.Add(new ServiceFeeChoice("Percent", "Yüzde (%)"));
            _cmbServiceFeeType.Properties.Items.Add(new ServiceFeeChoice("Fixed", "Tutar (₺)"));
            // Capped at 12 characters; the text is parsed only on save, by
            // ServiceFeeSettings.ParseValue.
            _txtServiceFeeValue = CreateText("0", 12);
            _rdoServiceFeeScope = new RadioGroup { Height = 36 };
            _rdoServiceFeeScope.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            _rdoServiceFeeScope.Properties.Columns = 2;
            _rdoServiceFeeScope.Properties.Appearance.Font = new Font("Segoe UI", 11.5f);
            _rdoServiceFeeScope.Properties.Appearance.Options.UseFont = true;
            _rdoServiceFeeScope.Properties.Items.AddRange(new[]
            {
                new RadioGroupItem("PerProduct", "Her Ürüne"),
                new RadioGroupItem("PerBasket", "Tüm Sepete")
            });
            // Provisional value; Load replaces it with the stored scope.
            _rdoServiceFeeScope.EditValue = "PerProduct";
            // Body controls are listed label, editor, label, editor, and Reflow stacks them in
            // exactly that order. Example at 96 DPI: three labels at 22+6 and three editors at
            // 36+10 give a body 222 px tall.
            AddCard(Color.FromArgb(13, 148, 136),
                "Hizmet Bedeli",
                "Satış sırasında yüzde veya sabit tutar üzerinden hizmet bedeli uygulanır. Uygulama şekli, bedelin her ürüne ayrı mı yoksa sepet toplamına tek sefer mi uygulanacağını belirler.",
                CreateFieldLabel("Hesaplama türü"), _cmbServiceFeeType,
                CreateFieldLabel("Değer"), _txtServiceFeeValue,
                CreateFieldLabel("Uygulama Şekli"), _rdoServiceFeeScope);
            AddCard(Color.FromArgb(196, 122, 44),
                "Ödeme paneli",
                "Açıkken Nakit veya Kredi Kartı seçiminde para alma ve para üstü paneli açılır.",
                _chkChangeAmountEnabled);
            AddCard(Color.FromArgb(25, 118, 210),
                "Müşteri ekranı",
                "Açıkken POS müşteri ekranı ikinci monitörde otomatik olarak açılır.",
                _chkCustomerDisplay,
                CreateFieldLabel("Firma adı"), _txtCompanyName,
                CreateFieldLabel("Alt mesaj"), _txtFooterMessage);

            header.Dock = DockStyle.Fill;
            footer.Dock = DockStyle.Fill;
            // Three rows: the header and footer rows size to their content and the middle row
            // gives all remaining height to the scroll panel.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = PageBg
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(header, 0, 0);
            layout.Controls.Add(_scroll, 0, 1);
            layout.Controls.Add(footer, 0, 2);
            Controls.Add(layout);

            // Values are read when the form loads, not when it is constructed, so reopening the
            // dialog always shows the current stored settings.
            Load += (_, __) =>
            {
                FitToWorkingArea();
                SelectSectorCombo(RetailSectorSettings.Current);
                // Missing keys fall back to their defaults: the customer display is off and the
                // change panel is on.
                _chkCustomerDisplay.Checked = _settings.GetBool("CustomerDisplayEnabled", false);
                _chkChangeAmountEnabled.Checked = _settings.GetBool("ChangeAmountEnabled", true);
                _chkGroupSaleLines.Checked = SaleListGroupSettings.Enabled;
                SelectServiceFeeCombo(ServiceFeeSettings.Mode);
                // Up to four decimals are shown, without trailing zeros, in the current culture;
                // for example 12.5000 shows as 12,5 under a comma-decimal culture and 10 as 10.
                _txtServiceFeeValue.Text = ServiceFeeSettings.Value.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture);
                if (_rdoServiceFeeScope != null) _rdoServiceFeeScope.EditValue = ServiceFeeSettings.Scope;
                _txtCompanyName.Text = _settings.GetValue("CustomerDisplayCompanyName", string.Empty) ?? string.Empty;
                _txtFooterMessage.Text = _settings.GetValue("CustomerDisplayFooterMessage", string.Empty) ?? string.Empty;
                // Reflow runs after the texts are filled because hint heights depend on the final
                // width.
                Reflow();
            };
            // Fitting and layout run again once the window is on screen, where the real DPI and
            // working area apply.
            Shown += (_, __) => { FitToWorkingArea(); Reflow(); };
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    e.Handled = true;
                    Close();
                }
            };
            // After a successful save, the customer display settings are applied once more as the
            // dialog closes.
            FormClosed += (_, __) =>
            {
                if (_saved) CustomerDisplayService.ApplyFromSettings();
            };
        }

        /// <summary>
        /// Header band 86 px high, with a title, a subtitle and a 3 px primary-coloured line docked
        /// to its bottom edge. Its own flat look overrides the form skin so the white background
        /// shows.
        /// </summary>
        private Control BuildHeader()
        {
            var header = new PanelControl
            {
                Dock = DockStyle.Top,
                Height = 86,
                BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder
            };
            header.LookAndFeel.UseDefaultLookAndFeel = false;
            header.LookAndFeel.Style = LookAndFeelStyle.Flat;
            header.Appearance.BackColor = Color.White;
            header.Appearance.Options.UseBackColor = true;

            var accent = new Panel { Dock = DockStyle.Bottom, Height = 3, BackColor = Primary };
            var lblTitle = new LabelControl
            {
                Text = "Genel Ayarlar",
                Location = new Point(28, 18),
                AutoSizeMode = LabelAutoSizeMode.Horizontal
            };
            lblTitle.Appearance.Font = new Font("Segoe UI Semibold", 18f, FontStyle.Bold);
            lblTitle.Appearance.ForeColor = Ink;
            lblTitle.Appearance.Options.UseFont = true;
            lblTitle.Appearance.Options.UseForeColor = true;
            var lblSub = new LabelControl
            {
                Text = "Sektör, satış listesi, ödeme ve müşteri ekranı",
                Location = new Point(30, 52),
                AutoSizeMode = LabelAutoSizeMode.Horizontal
            };
            lblSub.Appearance.Font = new Font("Segoe UI", 10.5f);
            lblSub.Appearance.ForeColor = Muted;
            lblSub.Appearance.Options.UseFont = true;
            lblSub.Appearance.Options.UseForeColor = true;

            header.Controls.Add(lblSub);
            header.Controls.Add(lblTitle);
            header.Controls.Add(accent);
            return header;
        }

        /// <summary>
        /// Footer band with a 1 px divider on top and two right-aligned buttons. The buttons are
        /// returned through out parameters so the constructor can attach the handlers.
        /// </summary>
        private Control BuildFooter(out SimpleButton btnSave, out SimpleButton btnClose)
        {
            var footer = new PanelControl
            {
                Dock = DockStyle.Bottom,
                Height = 76,
                BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder
            };
            footer.LookAndFeel.UseDefaultLookAndFeel = false;
            footer.LookAndFeel.Style = LookAndFeelStyle.Flat;
            footer.Appearance.BackColor = Color.White;
            footer.Appearance.Options.UseBackColor = true;

            var divider = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = CardBorder };
            var save = CreateButton("Kaydet", true);
            var close = CreateButton("Kapat", false);
            btnSave = save;
            btnClose = close;

            // Runs on every footer resize. Example: at 76 px height with 40 px buttons, top =
            // max(16, 18) = 18; Close sits 24 px from the right edge and Save sits 12 px to the
            // left of Close.
            void LayoutFooter()
            {
                int top = Math.Max(16, (footer.ClientSize.Height - save.Height) / 2);
                int right = footer.ClientSize.Width - 24;
                close.Location = new Point(right - close.Width, top);
                save.Location = new Point(close.Left - 12 - save.Width, top);
            }

            footer.Resize += (_, __) => LayoutFooter();

            footer.Controls.Add(close);
            footer.Controls.Add(save);
            footer.Controls.Add(divider);
            return footer;
        }

        /// <summary>
        /// Creates one card panel and registers it; it sets no positions or sizes, because Reflow
        /// computes them later. A null body becomes an empty array so that Reflow can iterate it
        /// without a check.
        /// </summary>
        private void AddCard(Color accent, string title, string hint, params Control[] body)
        {
            var panel = new PanelControl { BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple };
            panel.LookAndFeel.UseDefaultLookAndFeel = false;
            panel.LookAndFeel.Style = LookAndFeelStyle.Flat;
            panel.Appearance.BackColor = CardBg;
            panel.Appearance.BorderColor = CardBorder;
            panel.Appearance.Options.UseBackColor = true;
            panel.Appearance.Options.UseBorderColor = true;

            var bar = new Panel { BackColor = accent, Width = 4 };
            var lblTitle = new LabelControl
            {
                Text = title,
                AutoSizeMode = LabelAutoSizeMode.Horizontal
            };
            lblTitle.Appearance.Font = new Font("Segoe UI Semibold", 13f, FontStyle.Bold);
            lblTitle.Appearance.ForeColor = Ink;
            lblTitle.Appearance.Options.UseFont = true;
            lblTitle.Appearance.Options.UseForeColor = true;
            var lblHint = new LabelControl
            {
                Text = hint,
                AutoSizeMode = LabelAutoSizeMode.None
            };
            lblHint.Appearance.Font = new Font("Segoe UI", 10f);
            lblHint.Appearance.ForeColor = Muted;
            lblHint.Appearance.Options.UseFont = true;
            lblHint.Appearance.Options.UseForeColor = true;
            // AutoSizeMode None plus word wrap lets Reflow set the hint height from
            // MeasureWrapped.
            lblHint.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

            panel.Controls.Add(lblHint);
            panel.Controls.Add(lblTitle);
            panel.Controls.Add(bar);

            // Body controls keep their parameter order; Reflow places them in that sequence.
            if (body != null)
                foreach (var c in body)
                    panel.Controls.Add(c);

            var record = new SettingsCard { Panel = panel, Bar = bar, Title = lblTitle, Hint = lblHint, Body = body ?? new Control[0] };
            _cards.Add(record);
            _scroll.Controls.Add(panel);
        }

        /// <summary>The form's DPI; a runtime without Control.DeviceDpi (Mono) reads 0, so 96 is used.</summary>
        private new int DeviceDpi { get { try { return ResponsiveLayoutService.ReadDeviceDpi(this); } catch (MissingMethodException) { return 0; } } }

        /// <summary>
        /// Converts a 96-DPI logical size to device pixels, rounding and never returning below 1.
        /// Example at 144 DPI: Px(22) = 33 and Px(4) = 6; at any DPI, Px(0) = 1.
        /// </summary>
        private int Px(int logical)
        {
            var dpi = DeviceDpi > 0 ? DeviceDpi : 96;
            return Math.Max(1, (int)Math.Round(logical * (dpi / 96f)));
        }

        /// <summary>
        /// Any exception from fitting the form to the screen is swallowed, so the dialog still
        /// opens at its own size.
        /// </summary>
        private void FitToWorkingArea()
        {
            try { FormWorkingAreaFit.Apply(this); } catch { /* best effort */ }
        }

        /// <summary>
        /// Positions every card and its contents from top to bottom, then sets the scroll extent to
        /// the total height. Example at 96 DPI with a 700 px client width: the card width is
        /// max(280, 660) = 660 at x 20, the inner width is 660 - 22 - 18 = 620, the title sits at
        /// 16 and the hint at 44.
        /// </summary>
        private void Reflow()
        {
            // Returns early on re-entry, before the scroll panel exists, and before any card is
            // added.
            if (_reflowing || _scroll == null || _cards.Count == 0) return;
            _reflowing = true;
            try
            {
                var width = Math.Max(Px(280), _scroll.ClientSize.Width - Px(40));
                int y = Px(18);
                foreach (var c in _cards)
                {
                    int innerX = Px(22);
                    // Keeps content at least 160 logical px wide even when the card is at its 280
                    // px minimum.
                    int innerW = Math.Max(Px(160), width - innerX - Px(18));
                    int cy = Px(16);
                    c.Title.Location = new Point(innerX, cy);
                    cy += Px(28);
                    // The hint's height comes from measuring the wrapped text at the inner width,
                    // so long hints push the body down instead of being clipped.
                    int hintH = MeasureWrapped(c.Hint.Text, c.Hint.Font, innerW);
                    c.Hint.SetBounds(innerX, cy, innerW, hintH);
                    cy += hintH + Px(12);
                    if (c.Body != null)
                        foreach (var ctrl in c.Body)
                        {
                            if (ctrl == null || ctrl.IsDisposed) continue;
                            int bodyH, gap;
                            // Fixed height and gap for each editor kind: memo 84+10, check 32+8,
                            // label 22+6, and 36+10 for every other control, including combo, text
                            // and radio group.
                            if (ctrl is MemoEdit) { bodyH = Px(84); gap = Px(10); }
                            else if (ctrl is CheckEdit) { bodyH = Px(32); gap = Px(8); }
                            else if (ctrl is LabelControl) { bodyH = Px(22); gap = Px(6); }
                            else { bodyH = Px(36); gap = Px(10); }
                            ctrl.SetBounds(innerX, cy, innerW, bodyH);
                            cy += bodyH + gap;
                        }
                    // The card height follows its content; for example, a card with one checkbox
                    // and a wrapped hint of height h is h + 104 px tall at 96 DPI.
                    int cardH = cy + Px(8);
                    c.Panel.SetBounds(Px(20), y, width, cardH);
                    // The accent bar is resized after the panel, so it matches the panel height
                    // actually applied.
                    c.Bar.SetBounds(0, 0, Px(4), c.Panel.Height);
                    y += c.Panel.Height + Px(14);
                }
                // A width of 0 means no horizontal scrolling; the vertical extent is the stacked
                // height plus a bottom margin.
                _scroll.AutoScrollMinSize = new Size(0, y + Px(8));
            }
            finally
            {
                // Cleared in finally so that one failed pass cannot block every later layout.
                _reflowing = false;
            }
        }

        /// <summary>
        /// Returns the pixel height that the text needs when word-wrapped to the given width. It
        /// returns 0 for empty text or widths under 40, and otherwise at least 18, with 2 px of
        /// padding added.
        /// </summary>
        private static int MeasureWrapped(string text, Font font, int width)
        {
            if (string.IsNullOrEmpty(text) || width < 40) return 0;
            // The height of 0 in the proposed size leaves height unbounded, so only the width
            // constrains wrapping; a null font falls back to the message-box font.
            var size = TextRenderer.MeasureText(
                text,
                font ?? SystemFonts.MessageBoxFont,
                new Size(width, 0),
                TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
            return Math.Max(18, size.Height + 2);
        }

        private static ComboBoxEdit CreateCombo()
        {
            var cmb = new ComboBoxEdit { Height = 36 };
            // Disabling the text editor limits the combo to its listed items, so SelectedItem is
            // always one of the choice objects or null.
            cmb.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            cmb.Properties.Appearance.Font = new Font("Segoe UI", 11.5f);
            cmb.Properties.Appearance.Options.UseFont = true;
            cmb.Properties.Appearance.BorderColor = FieldBorder;
            cmb.Properties.Appearance.Options.UseBorderColor = true;
            return cmb;
        }

        private static CheckEdit CreateCheck(string caption)
        {
            // The caption is set both as Text and as Properties.Caption, and AutoWidth is off so
            // Reflow's width is kept.
            var chk = new CheckEdit { Height = 30, Text = caption };
            chk.Properties.Caption = caption;
            chk.Properties.AutoWidth = false;
            chk.Properties.Appearance.Font = new Font("Segoe UI Semibold", 11.5f, FontStyle.Bold);
            chk.Properties.Appearance.ForeColor = Ink;
            chk.Properties.Appearance.Options.UseFont = true;
            chk.Properties.Appearance.Options.UseForeColor = true;
            return chk;
        }

        private static LabelControl CreateFieldLabel(string text)
        {
            var lbl = new LabelControl
            {
                Text = text,
                AutoSizeMode = LabelAutoSizeMode.None,
                Height = 22
            };
            lbl.Appearance.Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold);
            lbl.Appearance.ForeColor = Color.FromArgb(55, 62, 74);
            lbl.Appearance.Options.UseFont = true;
            lbl.Appearance.Options.UseForeColor = true;
            return lbl;
        }

        /// <summary>
        /// Empty fields show the prompt text; maxLength caps user input at the given length.
        /// </summary>
        private static TextEdit CreateText(string prompt, int maxLength)
        {
            var txt = new TextEdit
            {
                Height = 36,
                Properties =
                {
                    NullValuePrompt = prompt,
                    NullValuePromptShowForEmptyValue = true,
                    MaxLength = maxLength
                }
            };
            txt.Properties.Appearance.Font = new Font("Segoe UI", 11.5f);
            txt.Properties.Appearance.Options.UseFont = true;
            txt.Properties.Appearance.BorderColor = FieldBorder;
            txt.Properties.Appearance.Options.UseBorderColor = true;
            return txt;
        }

        private static MemoEdit CreateMemo(string prompt, int maxLength)
        {
            var txt = new MemoEdit { Height = 84 };
            txt.Properties.NullValuePrompt = prompt;
            txt.Properties.NullValuePromptShowForEmptyValue = true;
            txt.Properties.MaxLength = maxLength;
            txt.Properties.Appearance.Font = new Font("Segoe UI", 11.5f);
            txt.Properties.Appearance.Options.UseFont = true;
            txt.Properties.ScrollBars = ScrollBars.Vertical;
            txt.Properties.Appearance.BorderColor = FieldBorder;
            txt.Properties.Appearance.Options.UseBorderColor = true;
            return txt;
        }

        /// <summary>
        /// Fixed 132x40 flat button. The primary style fills it with the primary colour and white
        /// text, darkening on hover; the other style is white with a grey border.
        /// </summary>
        private static SimpleButton CreateButton(string text, bool primary)
        {
            var btn = new SimpleButton { Text = text, Size = new Size(132, 40), Cursor = Cursors.Hand };
            btn.LookAndFeel.UseDefaultLookAndFeel = false;
            btn.LookAndFeel.Style = LookAndFeelStyle.Flat;
            btn.Appearance.Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold);
            btn.Appearance.Options.UseFont = true;
            btn.Appearance.Options.UseBackColor = true;
            btn.Appearance.Options.UseBorderColor = true;
            btn.Appearance.Options.UseForeColor = true;
            if (primary)
            {
                btn.Appearance.BackColor = Primary;
                btn.Appearance.BorderColor = Primary;
                btn.Appearance.ForeColor = Color.White;
                btn.AppearanceHovered.BackColor = PrimaryHover;
                btn.AppearanceHovered.BorderColor = PrimaryHover;
                btn.AppearanceHovered.ForeColor = Color.White;
            }
            else
            {
                btn.Appearance.BackColor = Color.White;
                btn.Appearance.BorderColor = FieldBorder;
                btn.Appearance.ForeColor = Ink;
                btn.AppearanceHovered.BackColor = Color.FromArgb(245, 246, 248);
                btn.AppearanceHovered.ForeColor = Ink;
            }
            btn.AppearanceHovered.Options.UseBackColor = true;
            btn.AppearanceHovered.Options.UseBorderColor = true;
            btn.AppearanceHovered.Options.UseForeColor = true;
            return btn;
        }

        /// <summary>
        /// Order matters: the fee is validated and saved first, and a failure shows the message and
        /// returns before any other setting is written. After that come the sector, sale-list
        /// grouping, the batched customer display keys, a log line, then the customer display
        /// refresh.
        /// </summary>
        private void BtnSave_Click(object sender, EventArgs e)
        {
            decimal feeValue = ServiceFeeSettings.ParseValue(_txtServiceFeeValue != null ? _txtServiceFeeValue.Text : null);
            string rawFee = _txtServiceFeeValue != null ? _txtServiceFeeValue.Text : string.Empty;
            // Any text whose first non-space character is a minus sign reaches TrySave as -1,
            // whatever ParseValue returned; for example, " -5" gives -1.
            if (rawFee != null && rawFee.Trim().StartsWith("-", StringComparison.Ordinal))
            {
                feeValue = -1m;
            }

            string feeError;
            if (!ServiceFeeSettings.TrySave(ReadSelectedServiceFeeMode(), feeValue, ReadSelectedServiceFeeScope(), out feeError))
            {
                XtraMessageBox.Show(this, feeError, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var enabled = _chkCustomerDisplay.Checked;
            var changeAmountEnabled = _chkChangeAmountEnabled.Checked;
            var saleListGroup = _chkGroupSaleLines.Checked;
            // The company name and footer message are trimmed before storing, and null text is
            // stored as empty.
            var companyName = (_txtCompanyName.Text ?? string.Empty).Trim();
            var footerMessage = (_txtFooterMessage.Text ?? string.Empty).Trim();
            RetailSectorSettings.Save(ReadSelectedSector());
            SaleListGroupSettings.Save(saleListGroup);
            // The four customer-display and payment keys are written in one SaveMany call, with
            // booleans stored as the strings "true" and "false".
            _settings.SaveMany(
                new KeyValuePair<string, string>("CustomerDisplayEnabled", enabled ? "true" : "false"),
                new KeyValuePair<string, string>("CustomerDisplayCompanyName", companyName),
                new KeyValuePair<string, string>("CustomerDisplayFooterMessage", footerMessage),
                new KeyValuePair<string, string>("ChangeAmountEnabled", changeAmountEnabled ? "true" : "false"));

            _saved = true;
            CustomerDisplayLog.Write(
                "CustomerDisplayEnabled saved=" + (enabled ? "true" : "false")
                + " company=" + companyName
                + " footerLen=" + footerMessage.Length
                + " saleListGroup=" + (saleListGroup ? "true" : "false"));

            // The display state and branding are refreshed right away, so the new company name and
            // message take effect without a restart.
            CustomerDisplayService.ApplyFromSettings();
            CustomerDisplayService.RefreshBrandingFromSettings();
            XtraMessageBox.Show(this,
                "Ayarlar kaydedildi. Satış listesi gruplama hemen uygulanır. Sektör değiştiyse giriş görseli bir sonraki açılışta uygulanır; ürün listesini yeniden açın.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Selects the item whose Value equals the stored sector; when none matches, it falls back
        /// to index 0.
        /// </summary>
        private void SelectSectorCombo(RetailSectorType sector)
        {
            if (_cmbSector == null)
            {
                return;
            }

            for (int i = 0; i < _cmbSector.Properties.Items.Count; i++)
            {
                var c = _cmbSector.Properties.Items[i] as SectorChoice;
                if (c != null && c.Value == sector)
                {
                    _cmbSector.SelectedIndex = i;
                    return;
                }
            }

            _cmbSector.SelectedIndex = 0;
        }

        /// <summary>
        /// Combo item pairing a sector value with its label; ToString returns the label, which is
        /// what the combo shows.
        /// </summary>
        private sealed class SectorChoice
        {
            public SectorChoice(RetailSectorType value, string label)
            {
                Value = value;
                Label = label;
            }

            public RetailSectorType Value { get; }
            public string Label { get; }

            public override string ToString()
            {
                return Label;
            }
        }

        /// <summary>
        /// Combo item pairing a stored fee mode string with its display label.
        /// </summary>
        private sealed class ServiceFeeChoice
        {
            public ServiceFeeChoice(string value, string label)
            {
                Value = value;
                Label = label;
            }

            public string Value { get; }
            public string Label { get; }

            public override string ToString()
            {
                return Label;
            }
        }

        /// <summary>
        /// Matching ignores case, so "percent" selects the Percent item; an unknown or null mode
        /// falls back to index 0, Percent.
        /// </summary>
        private void SelectServiceFeeCombo(string mode)
        {
            if (_cmbServiceFeeType == null)
            {
                return;
            }

            for (int i = 0; i < _cmbServiceFeeType.Properties.Items.Count; i++)
            {
                var c = _cmbServiceFeeType.Properties.Items[i] as ServiceFeeChoice;
                if (c != null && string.Equals(c.Value, mode, StringComparison.OrdinalIgnoreCase))
                {
                    _cmbServiceFeeType.SelectedIndex = i;
                    return;
                }
            }

            _cmbServiceFeeType.SelectedIndex = 0;
        }

        /// <summary>
        /// With no selection, this returns "Percent", the same default SelectServiceFeeCombo uses.
        /// </summary>
        private string ReadSelectedServiceFeeMode()
        {
            var c = _cmbServiceFeeType != null ? _cmbServiceFeeType.SelectedItem as ServiceFeeChoice : null;
            return c == null ? "Percent" : c.Value;
        }

        /// <summary>
        /// The radio value, or null when nothing is set, goes through NormalizeScope so only its
        /// normalised form is passed to TrySave.
        /// </summary>
        private string ReadSelectedServiceFeeScope()
        {
            return ServiceFeeSettings.NormalizeScope(_rdoServiceFeeScope != null && _rdoServiceFeeScope.EditValue != null ? _rdoServiceFeeScope.EditValue.ToString() : null);
        }

        /// <summary>
        /// With no selection, this returns StandardRetail, matching the sector combo's fallback.
        /// </summary>
        private RetailSectorType ReadSelectedSector()
        {
            var c = _cmbSector != null ? _cmbSector.SelectedItem as SectorChoice : null;
            return c == null ? RetailSectorType.StandardRetail : c.Value;
        }

        /// <summary>
        /// References that Reflow needs to reposition one card: the panel, its accent bar, the
        /// title, the hint and the body controls in display order.
        /// </summary>
        private sealed class SettingsCard
        {
            public PanelControl Panel;
            public Panel Bar;
            public LabelControl Title;
            public LabelControl Hint;
            public Control[] Body;
        }
    }
}
