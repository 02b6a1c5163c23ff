/*
 * Shows the outcome of a meal-voucher info slip as a borderless modal dialog. Its accent color and
 * hand-drawn status glyph follow the HuginMealSlipKind. HuginMealVoucherInfoSlip supplies the
 * title and body text for the given kind and context. The constructor stacks BuildHeader,
 * BuildBody and BuildFooter in a three-row table. The footer's extra button opens
 * HuginShoppingInfoSlipPreviewForm with the sale's shopping content, loading it by local sale id
 * when the context route has none. WireHover is internal and also gives the flat buttons of the
 * other Hugin dialogs their hover and pressed shades.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.XtraEditors;
using BrilaTro.Services;

namespace BrilaTro
{
    public sealed class MealVoucherResultForm : XtraForm
    {
        private static readonly Color PageBack = Color.FromArgb(248, 250, 252);
        private static readonly Color TitleInk = Color.FromArgb(15, 23, 42);
        private static readonly Color BodyInk = Color.FromArgb(71, 85, 105);

        /// <summary>Shows the slip result centered over the parent as a modal dialog.</summary>
        internal static void ShowResult(IWin32Window owner, HuginMealSlipKind kind, HuginMealSlipContext context)
        {
            // A null context is replaced by an empty one, so the builders and ShowSalePreview get
            // a non-null instance from here. The form is disposed once the modal loop returns.
            using (var form = new MealVoucherResultForm(kind, context ?? new HuginMealSlipContext()))
            {
                if (owner != null) form.ShowDialog(owner);
                else form.ShowDialog();
            }
        }

        private MealVoucherResultForm(HuginMealSlipKind kind, HuginMealSlipContext context)
        {
            // The accent is computed once and shared by the strip, the glyph and the OK button.
            Color accent = AccentOf(kind);

            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            KeyPreview = true;
            BackColor = Color.FromArgb(148, 156, 172);
            MinimumSize = new Size(460, 300);
            ClientSize = new Size(540, 400);
            Text = HuginMealVoucherInfoSlip.Title(kind, context);

            var accentStrip = new Panel { Width = 5, Dock = DockStyle.Left, BackColor = accent };

            var frame = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(152, 158, 172),
                Padding = new Padding(2),
            };

            var content = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = PageBack,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(22, 20, 22, 16),
            };
            content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // Rows: the header takes its natural height, the body fills the rest, and the footer
            // is fixed at 52 pixels.
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));

            content.Controls.Add(BuildHeader(kind, accent, context), 0, 0);
            content.Controls.Add(BuildBody(HuginMealVoucherInfoSlip.Body(kind, context)), 0, 1);
            content.Controls.Add(BuildFooter(accent, context), 0, 2);

            frame.Controls.Add(content);
            Controls.Add(frame);
            // The strip goes in last, so WinForms docks it first against the left edge before the
            // frame fills the remaining space.
            Controls.Add(accentStrip);

            // Because KeyPreview sends keys to the form first, Enter closes the dialog with OK
            // even when the shopping button has focus. It does not open the preview.
            KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Escape && e.KeyCode != Keys.Return)
                    return;
                e.Handled = true;
                e.SuppressKeyPress = true;
                DialogResult = DialogResult.OK;
                Close();
            };
        }

        /// <summary>
        /// Green for Success, slate for Uncertain, red for Failed, and amber for any other enum
        /// value.
        /// </summary>
        private static Color AccentOf(HuginMealSlipKind kind)
        {
            switch (kind)
            {
                case HuginMealSlipKind.Success:
                    return Color.FromArgb(21, 128, 61);
                case HuginMealSlipKind.Uncertain:
                    return Color.FromArgb(71, 85, 105);
                case HuginMealSlipKind.Failed:
                    return Color.FromArgb(185, 28, 28);
                default:
                    return Color.FromArgb(217, 119, 6);
            }
        }

        private Control BuildHeader(HuginMealSlipKind kind, Color accent, HuginMealSlipContext context)
        {
            // The glyph sits at x 0 and is 40 pixels wide; the title starts at x 52, leaving a
            // 12-pixel gap. AutoSize lets the 44-pixel panel grow if the title is taller.
            var host = new Panel { AutoSize = true, Dock = DockStyle.Top, Height = 44 };

            var title = new Label
            {
                Text = HuginMealVoucherInfoSlip.Title(kind, context),
                Font = new Font("Segoe UI Semibold", 14f),
                ForeColor = TitleInk,
                AutoSize = true,
                Location = new Point(52, 8),
            };

            var glyph = new StatusGlyph(kind, accent)
            {
                Location = new Point(0, 2),
                Size = new Size(40, 40),
            };

            host.Controls.Add(title);
            host.Controls.Add(glyph);
            host.Height = 44;
            return host;
        }

        /// <summary>
        /// The fixed-size label fills the middle row and wraps long text inside it; null text
        /// becomes empty.
        /// </summary>
        private static Control BuildBody(string text)
        {
            return new Label
            {
                Text = text ?? "",
                Font = new Font("Segoe UI", 10.5f),
                ForeColor = BodyInk,
                Dock = DockStyle.Fill,
                AutoSize = false,
                Padding = new Padding(0, 8, 0, 4),
            };
        }

        private Control BuildFooter(Color accent, HuginMealSlipContext context)
        {
            // Two equal columns; the 6-pixel inner margins on each button leave a 12-pixel gap
            // between them.
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 50f),
                    new ColumnStyle(SizeType.Percent, 50f),
                },
            };

            var store = new SimpleButton
            {
                Text = "Alışverişi göster",
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 6, 0),
            };
            StyleButton(store, Color.FromArgb(51, 65, 85));
            // This button has no DialogResult, so clicking it opens the preview on top and leaves
            // this dialog open.
            store.Click += delegate { ShowSalePreview(context); };

            var ok = new SimpleButton
            {
                Text = "Tamam",
                Dock = DockStyle.Fill,
                DialogResult = DialogResult.OK,
                Margin = new Padding(6, 0, 0, 0),
            };
            StyleButton(ok, accent);
            // AcceptButton makes the OK button the form's default button.
            AcceptButton = ok;

            panel.Controls.Add(store, 0, 0);
            panel.Controls.Add(ok, 1, 0);
            return panel;
        }

        /// <summary>
        /// Gives a button white bold text on a flat accent fill and wires its hover and pressed
        /// shades.
        /// </summary>
        private void StyleButton(SimpleButton btn, Color accent)
        {
            btn.Appearance.Font = new Font("Segoe UI Semibold", 11f);
            btn.Appearance.ForeColor = Color.White;
            btn.Appearance.BackColor = accent;
            btn.Appearance.BorderColor = accent;
            btn.LookAndFeel.Style = LookAndFeelStyle.Flat;
            btn.LookAndFeel.UseDefaultLookAndFeel = false;
            WireHover(btn, accent, Darken(accent, 18), Darken(accent, 32));
        }

        /// <summary>
        /// The route's ready-made content is used first. If there is none, the content is loaded by
        /// LocalSaleId, and the error text from TryLoad is discarded. If both fail, a red message
        /// dialog is shown instead.
        /// </summary>
        private void ShowSalePreview(HuginMealSlipContext context)
        {
            HuginShoppingInfoSlipContent content = context != null && context.Route != null ? context.Route.Content : null;
            if (content == null && context != null && !string.IsNullOrWhiteSpace(context.LocalSaleId))
                HuginShoppingInfoSlipBuilder.TryLoad(context.LocalSaleId, out content, out string _);
            if (content == null)
            {
                HuginShoppingInfoSlipPreviewForm.ShowMessage(this, "Alışveriş içeriği", "Bu satışın ürün satırları henüz yüklenemedi.");
                return;
            }

            // The fixed note replaces the preview form's default CUSTOM explanation under the
            // content.
            HuginShoppingInfoSlipPreviewForm.ShowContent(this, content, "Hugin'e gönderilmedi. Kayıtlı satışın alışveriş içeriğidir.");
        }

        /// <summary>
        /// A null button is ignored. Each call adds four handlers, so the mouse moves the colors
        /// between normal, hover and pressed. MouseUp returns to hover because the pointer is still
        /// over the button.
        /// </summary>
        internal static void WireHover(SimpleButton btn, Color normal, Color hover, Color pressed)
        {
            if (btn == null) return;
            btn.MouseEnter += delegate { btn.Appearance.BackColor = hover; btn.Appearance.BorderColor = hover; };
            btn.MouseLeave += delegate { btn.Appearance.BackColor = normal; btn.Appearance.BorderColor = normal; };
            btn.MouseDown += delegate { btn.Appearance.BackColor = pressed; btn.Appearance.BorderColor = pressed; };
            btn.MouseUp += delegate { btn.Appearance.BackColor = hover; btn.Appearance.BorderColor = hover; };
        }

        /// <summary>
        /// Darkens each RGB channel by delta, clamped at 0, keeping alpha.
        /// </summary>
        private static Color Darken(Color c, int delta)
            => Color.FromArgb(c.A, Math.Max(0, c.R - delta), Math.Max(0, c.G - delta), Math.Max(0, c.B - delta));

        /// <summary>Flat circled status mark drawn by hand: check on success, exclamation mark otherwise.</summary>
        private sealed class StatusGlyph : Panel
        {
            /// <summary>
            /// The kind picks which mark is drawn; the accent colors the ring, the mark and the
            /// faint fill.
            /// </summary>
            private readonly HuginMealSlipKind _kind;
            private readonly Color _accent;

            public StatusGlyph(HuginMealSlipKind kind, Color accent)
            {
                _kind = kind;
                _accent = accent;
                DoubleBuffered = true;
                // A transparent background lets the header panel show around the circle.
                BackColor = Color.Transparent;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The circle is inset by 2 pixels and shrunk by 5, so the 2-pixel ring stays
                // inside the control; at 40x40 it is (2,2,35,35).
                var body = new Rectangle(2, 2, Width - 5, Height - 5);
                // Alpha 28 of 255 gives only a faint tint of the accent inside the ring.
                using (var fill = new SolidBrush(Color.FromArgb(28, _accent)))
                    g.FillEllipse(fill, body);
                using (var ring = new Pen(_accent, 2f))
                    g.DrawEllipse(ring, body);

                using (var mark = new Pen(_accent, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    if (_kind == HuginMealSlipKind.Success)
                    {
                        // The check uses fixed offsets from the circle's corner. At 40x40 it runs
                        // from (12,22) down to (18,28) and up to (30,14), so it fits the size set
                        // in BuildHeader.
                        g.DrawLines(mark, new[]
                        {
                            new Point(body.X + 10, body.Y + 20),
                            new Point(body.X + 16, body.Y + 26),
                            new Point(body.X + 28, body.Y + 12),
                        });
                    }
                    else if (_kind == HuginMealSlipKind.Uncertain)
                    {
                        // Uncertain: a vertical stroke at the circle's center. At 40x40 that is x
                        // 19, from y 13 to 24, with a 4-pixel dot at (17,28) below it.
                        g.DrawLine(mark, body.X + body.Width / 2, body.Y + 11, body.X + body.Width / 2, body.Y + 22);
                        g.FillEllipse(new SolidBrush(_accent), body.X + body.Width / 2 - 2, body.Y + 26, 4, 4);
                    }
                    else
                    {
                        // Failed and any other kind: the same stroke and dot, with the stroke
                        // starting one pixel higher.
                        g.DrawLine(mark, body.X + body.Width / 2, body.Y + 10, body.X + body.Width / 2, body.Y + 22);
                        g.FillEllipse(new SolidBrush(_accent), body.X + body.Width / 2 - 2, body.Y + 26, 4, 4);
                    }
                }
            }
        }
    }
}
