/*
 * Shows a borderless modal card that reports the result of a Hugin charge-account request.
 * ShowResult swaps a null result for an empty one, then builds the form and shows it modally, with
 * or without an owner. The constructor first calls BuildCopy to get the title, body and accent
 * color from the result. It then lays out a colored left strip, a framed page and a three-row
 * table holding the title, the body and the OK button. Enter and Escape both close the dialog with
 * OK.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.XtraEditors;
using DevExpress.Utils;
using BrilaTro.Services;

namespace BrilaTro
{
    /// <summary>
    /// Hugin CHARGE_ACCOUNT sonucu için borderless kart görünümünde kullanıcı bildirimi.
    /// </summary>
    public sealed class HuginChargeAccountResultForm : XtraForm
    {
        private static readonly Color PageBack = Color.FromArgb(248, 250, 252);
        private static readonly Color TitleInk = Color.FromArgb(15, 23, 42);
        private static readonly Color BodyInk = Color.FromArgb(71, 85, 105);

        private HuginChargeAccountResultForm(HuginPcLinkChargeAccount.Result result)
        {
            // BuildCopy runs before any layout because the title, body and accent feed several of
            // the controls below.
            BuildCopy(result, out string title, out string body, out Color accent);

            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            // KeyPreview sends Escape and Return to the form's KeyDown handler even while the
            // button has focus.
            KeyPreview = true;
            BackColor = Color.FromArgb(148, 156, 172);
            MinimumSize = new Size(460, 260);
            ClientSize = new Size(540, 360);
            Text = title;

            var accentBar = new Panel
            {
                Width = 5,
                Dock = DockStyle.Left,
                BackColor = accent,
            };

            // The form has no border, so this grey panel's 2-pixel padding shows as a thin frame
            // around the page.
            var chrome = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(152, 158, 172),
                Padding = new Padding(2),
            };

            var page = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = PageBack,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(22, 20, 22, 16),
            };
            // The title row sizes to its text, the body row takes all leftover height, and the
            // button row stays fixed at 52 pixels.
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));

            var titleLabel = new Label
            {
                Text = title,
                Font = new Font("Segoe UI Semibold", 14F),
                ForeColor = TitleInk,
                AutoSize = true,
                Dock = DockStyle.Top,
            };

            var bodyLabel = new Label
            {
                Text = body,
                Font = new Font("Segoe UI", 10.25F),
                ForeColor = BodyInk,
                Dock = DockStyle.Fill,
                AutoSize = false,
                Padding = new Padding(0, 10, 0, 4),
            };

            var okButton = new SimpleButton
            {
                Text = "Tamam",
                DialogResult = DialogResult.OK,
                Dock = DockStyle.Fill,
            };
            okButton.Appearance.Font = new Font("Segoe UI Semibold", 11F);
            okButton.Appearance.ForeColor = Color.White;
            okButton.Appearance.BackColor = accent;
            okButton.Appearance.BorderColor = accent;
            okButton.LookAndFeel.Style = LookAndFeelStyle.Flat;
            okButton.LookAndFeel.UseDefaultLookAndFeel = false;
            // The hover and pressed shades are the accent darkened by 18 and 32 per channel. For
            // example, accent (15,118,110) darkened by 18 gives (0,100,92), because the red
            // channel is floored at zero.
            MealVoucherResultForm.WireHover(okButton, accent, Darken(accent, 18), Darken(accent, 32));

            AcceptButton = okButton;

            page.Controls.Add(titleLabel, 0, 0);
            page.Controls.Add(bodyLabel, 0, 1);
            page.Controls.Add(okButton, 0, 2);
            chrome.Controls.Add(page);
            Controls.Add(chrome);
            // The strip is added after the fill panel, so it docks first and takes the left 5
            // pixels. The chrome panel then fills the remaining space.
            Controls.Add(accentBar);

            KeyDown += (_, e) =>
            {
                // Both keys end as OK, and SuppressKeyPress keeps the key from also reaching the
                // focused button.
                if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Return)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    DialogResult = DialogResult.OK;
                    Close();
                }
            };
        }

        /// <summary>
        /// The success copy is used only when ApiSuccess is true and HuginStatus equals SUCCESS,
        /// ignoring case. Anything else gets the failure copy. A blank receipt or document number
        /// is shown as "yok".
        /// </summary>
        private static void BuildCopy(HuginPcLinkChargeAccount.Result result, out string title, out string body, out Color accent)
        {
            string fiş = string.IsNullOrWhiteSpace(result.ReceiptNo) ? "yok" : result.ReceiptNo;
            string belge = string.IsNullOrWhiteSpace(result.DocumentId) ? "yok" : result.DocumentId;
            string? musteri = result.Source?.CustomerName;
            string aciklama = "Açıklama: footerNotes → YEMEK ÇEKİ TAHSİLATI";

            // A status of "success" with ApiSuccess true takes this branch, while "PENDING" or a
            // false ApiSuccess falls through to the failure copy.
            if (result.ApiSuccess && string.Equals(result.HuginStatus, "SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                title = "Hugin Cari Tahsilat İsteği Başarılı";
                accent = Color.FromArgb(15, 118, 110);
                body =
                    (string.IsNullOrWhiteSpace(musteri) ? "" : "Müşteri: " + musteri + "\r\n")
                    + "Fiş no: " + fiş + "\r\n"
                    + "Belge no: " + belge + "\r\n\r\n"
                    + aciklama;
                return;
            }

            title = "Hugin Cari Tahsilat Bilgi Fişi Oluşturulamadı";
            // On failure, one accent is used when ReachedDevice is true and another when it is
            // false.
            accent = result.ReachedDevice ? Color.FromArgb(217, 119, 6) : Color.FromArgb(185, 28, 28);

            // The error code gets its own line only when it is present, and a blank Error is
            // replaced by a fixed default message.
            string errCode = string.IsNullOrWhiteSpace(result.ErrorCode) ? "" : result.ErrorCode + "\r\n";
            string detail = string.IsNullOrWhiteSpace(result.Error)
                ? "CHARGE_ACCOUNT belgesi oluşturulamadı."
                : result.Error!;
            body =
                errCode
                + detail
                + "\r\n\r\nFiş no: " + fiş
                + "\r\nBelge no: " + belge
                + (string.IsNullOrWhiteSpace(result.HuginStatus)
                    ? ""
                    : "\r\nHTTP " + result.HttpStatus.ToString(CultureInfo.InvariantCulture) + "  ·  status: " + result.HuginStatus);
        }

        internal static void ShowResult(IWin32Window owner, HuginPcLinkChargeAccount.Result result)
        {
            // Replacing a null result keeps BuildCopy from dereferencing null, and the using
            // statement disposes the form after the dialog closes.
            using var form = new HuginChargeAccountResultForm(result ?? new HuginPcLinkChargeAccount.Result());
            if (owner != null)
            {
                form.ShowDialog(owner);
            }
            else
            {
                form.ShowDialog();
            }
        }

        /// <summary>
        /// Subtracts delta from each RGB channel, floored at 0, and leaves alpha unchanged.
        /// </summary>
        private static Color Darken(Color c, int delta)
        {
            return Color.FromArgb(
                c.A,
                Math.Max(0, c.R - delta),
                Math.Max(0, c.G - delta),
                Math.Max(0, c.B - delta));
        }
    }
}
