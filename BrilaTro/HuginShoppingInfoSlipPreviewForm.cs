/*
 * Shows a read-only, scrollable text dialog that holds either a shopping info slip preview or a
 * short message. ShowContent and ShowMessage each build the form, show it modally and dispose it.
 * The content constructor renders the slip with FormatPreview, adds a note below it and passes
 * everything with the slate accent to the shared constructor. ShowMessage uses a red accent
 * instead. The shared constructor builds the same borderless accent-strip layout as the other
 * Hugin dialogs, with a TextBox in place of a label so that long previews scroll.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.XtraEditors;
using BrilaTro.Services;

namespace BrilaTro
{
    public sealed class HuginShoppingInfoSlipPreviewForm : XtraForm
    {
        private static readonly Color PageBack = Color.FromArgb(248, 250, 252);
        private static readonly Color TitleInk = Color.FromArgb(15, 23, 42);
        private static readonly Color BodyInk = Color.FromArgb(71, 85, 105);
        /// <summary>
        /// Slate accent for previews; error messages pass red instead.
        /// </summary>
        private static readonly Color Accent = Color.FromArgb(51, 65, 85);

        internal static void ShowContent(IWin32Window owner, HuginShoppingInfoSlipContent content, string note)
        {
            using (var form = new HuginShoppingInfoSlipPreviewForm(content, note))
            {
                if (owner != null) form.ShowDialog(owner);
                else form.ShowDialog();
            }
        }

        internal static void ShowMessage(IWin32Window owner, string title, string body)
        {
            using (var form = new HuginShoppingInfoSlipPreviewForm(title, body, Color.FromArgb(185, 28, 28)))
            {
                if (owner != null) form.ShowDialog(owner);
                else form.ShowDialog();
            }
        }

        /// <summary>
        /// A null content gives an empty preview, so the body then starts with the line break. A
        /// blank or whitespace note is replaced by the fixed default explanation of what the CUSTOM
        /// request can carry.
        /// </summary>
        private HuginShoppingInfoSlipPreviewForm(HuginShoppingInfoSlipContent content, string note)
            : this(
                "Alışveriş bilgi fişi içeriği",
                (content == null ? "" : content.FormatPreview()) + "\r\n" + (string.IsNullOrWhiteSpace(note)
                ? "Hugin PC-Link CUSTOM isteği yalnızca {\"docCategory\":\"CUSTOM\"} olarak belgelidir. Ürün satırı, tutar ve serbest metin alanı yayınlanmamıştır. Cihaz bu gövdeyi ERR_DATA_CORRUPT ile reddeder. SALE+VOUCHER mali belgedir; bilgi fişi yerine kullanılmaz."
                : note),
                Accent)
        {
        }

        /// <summary>
        /// Shared layout for both entry points; a null body becomes empty text.
        /// </summary>
        private HuginShoppingInfoSlipPreviewForm(string title, string body, Color accent)
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            KeyPreview = true;
            BackColor = Color.FromArgb(148, 156, 172);
            MinimumSize = new Size(480, 360);
            // Taller than the custom-slip result dialog, to leave room for multi-line previews.
            ClientSize = new Size(560, 520);
            Text = title;

            var accentStrip = new Panel { Width = 5, Dock = DockStyle.Left, BackColor = accent };
            var frame = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(152, 158, 172), Padding = new Padding(2) };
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
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));

            var titleLabel = new Label { Text = title, Font = new Font("Segoe UI Semibold", 14f), ForeColor = TitleInk, AutoSize = true, Dock = DockStyle.Top };
            // Multiline, read-only and borderless with a vertical scrollbar, so the text can be
            // selected and scrolled but not edited. The fixed-width font keeps characters lined up
            // in columns.
            var bodyBox = new TextBox
            {
                Text = body ?? "",
                Font = new Font("Consolas", 9.75f),
                ForeColor = BodyInk,
                BackColor = PageBack,
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
            };
            var ok = new SimpleButton { Text = "Tamam", Dock = DockStyle.Fill, DialogResult = DialogResult.OK };
            ok.Appearance.Font = new Font("Segoe UI Semibold", 11f);
            ok.Appearance.ForeColor = Color.White;
            ok.Appearance.BackColor = accent;
            ok.Appearance.BorderColor = accent;
            ok.LookAndFeel.Style = LookAndFeelStyle.Flat;
            ok.LookAndFeel.UseDefaultLookAndFeel = false;
            // Hover and pressed shades are 18 and 32 darker than the accent, each channel clamped
            // at 0.
            MealVoucherResultForm.WireHover(ok, accent, Darken(accent, 18), Darken(accent, 32));
            AcceptButton = ok;

            content.Controls.Add(titleLabel, 0, 0);
            content.Controls.Add(bodyBox, 0, 1);
            content.Controls.Add(ok, 0, 2);
            frame.Controls.Add(content);
            Controls.Add(frame);
            // Added after the frame, so the strip is docked first on the left and the frame fills
            // the rest.
            Controls.Add(accentStrip);

            // Enter and Escape close the dialog with OK, even while the TextBox has focus, because
            // KeyPreview routes keys to the form first.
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
        /// Darkens each RGB channel by delta, clamped at 0, keeping alpha.
        /// </summary>
        private static Color Darken(Color c, int delta)
            => Color.FromArgb(c.A, Math.Max(0, c.R - delta), Math.Max(0, c.G - delta), Math.Max(0, c.B - delta));
    }
}
