/*
 * Turns a Hugin PC-Link CUSTOM request result into a borderless modal dialog with a title, a
 * message and one OK button. ShowResult creates the form, shows it modally and disposes it. The
 * constructor first calls BuildCopy, which sorts the result into an outcome and picks the title,
 * body text and accent color; it then lays out a 5-pixel accent strip beside a framed three-row
 * table. BuildAppError formats the text for failures where the device answered. Darken derives the
 * hover and pressed shades that MealVoucherResultForm.WireHover swaps in.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.XtraEditors;
using BrilaTro.Services;

namespace BrilaTro
{
    public sealed class HuginCustomSlipResultForm : XtraForm
    {
        /// <summary>
        /// Slate palette for the page background, the title text and the body text; the accent
        /// color varies per outcome and is not kept here.
        /// </summary>
        private static readonly Color PageBack = Color.FromArgb(248, 250, 252);
        private static readonly Color TitleInk = Color.FromArgb(15, 23, 42);
        private static readonly Color BodyInk = Color.FromArgb(71, 85, 105);

        internal static void ShowResult(
            IWin32Window owner,
            HuginPcLinkCustomSlip.Result result)
        {
            // A null result is replaced by an empty Result, so BuildCopy can read its members
            // without null checks; the using block disposes the form once the modal loop returns.
            using (var form = new HuginCustomSlipResultForm(result ?? new HuginPcLinkCustomSlip.Result()))
            {
                if (owner != null) form.ShowDialog(owner);
                else form.ShowDialog();
            }
        }

        private HuginCustomSlipResultForm(HuginPcLinkCustomSlip.Result result)
        {
            string title, body;
            Color accent;
            // BuildCopy must run before any layout, because title and accent feed the window Text,
            // the title label, the strip and the button colors.
            BuildCopy(result, out title, out body, out accent);

            AutoScaleMode = AutoScaleMode.Dpi;
            // DPI scaling against a 96-dpi baseline, so the fixed pixel sizes, paddings and the
            // 52-pixel button row grow on high-DPI screens.
            AutoScaleDimensions = new SizeF(96f, 96f);
            // With no caption bar, the window edge comes from the grey form and frame backgrounds
            // showing through the frame's 2-pixel padding around the content table.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            // KeyPreview lets the form's KeyDown handler see Enter and Escape before the focused
            // button does.
            KeyPreview = true;
            BackColor = Color.FromArgb(148, 156, 172);
            MinimumSize = new Size(460, 260);
            ClientSize = new Size(540, 360);
            Text = title;

            var accentStrip = new Panel
            {
                Width = 5,
                Dock = DockStyle.Left,
                BackColor = accent,
            };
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
            // Rows: the title takes its natural height, the message fills the remaining space, and
            // the button row is fixed at 52 pixels.
            content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));

            var titleLabel = new Label
            {
                Text = title,
                Font = new Font("Segoe UI Semibold", 14f),
                ForeColor = TitleInk,
                AutoSize = true,
                Dock = DockStyle.Top,
            };
            var messageLabel = new Label
            {
                Text = body,
                Font = new Font("Segoe UI", 10.25f),
                ForeColor = BodyInk,
                Dock = DockStyle.Fill,
                AutoSize = false,
                Padding = new Padding(0, 10, 0, 4),
            };
            var ok = new SimpleButton
            {
                Text = "Tamam",
                DialogResult = DialogResult.OK,
                Dock = DockStyle.Fill,
            };
            ok.Appearance.Font = new Font("Segoe UI Semibold", 11f);
            ok.Appearance.ForeColor = Color.White;
            ok.Appearance.BackColor = accent;
            ok.Appearance.BorderColor = accent;
            ok.LookAndFeel.Style = LookAndFeelStyle.Flat;
            ok.LookAndFeel.UseDefaultLookAndFeel = false;
            // The button shows the accent normally, 18 darker on hover and 32 darker while
            // pressed; for red (185,28,28), hover is (167,10,10) and pressed is (153,0,0), since
            // Darken clamps at zero.
            MealVoucherResultForm.WireHover(ok, accent, Darken(accent, 18), Darken(accent, 32));
            AcceptButton = ok;

            content.Controls.Add(titleLabel, 0, 0);
            content.Controls.Add(messageLabel, 0, 1);
            content.Controls.Add(ok, 0, 2);
            frame.Controls.Add(content);
            Controls.Add(frame);
            // The strip is added last, so WinForms docks it first against the left edge, and the
            // Fill-docked frame takes the remaining width.
            Controls.Add(accentStrip);

            // Enter and Escape both close the dialog with OK; SuppressKeyPress keeps the key from
            // also reaching the focused control as a KeyPress.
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
        /// The order of the checks decides the outcome. First comes not reached. Next is a 409 or
        /// ERR_OPEN_DOCUMENT, even on a 2xx response. Then a 2xx without Hugin success, then
        /// success, then anything else. Example: HTTP 200 with ApiSuccess false and HuginStatus
        /// "success" counts as success, because the comparison ignores case.
        /// </summary>
        private static void BuildCopy(
            HuginPcLinkCustomSlip.Result result,
            out string title,
            out string body,
            out Color accent)
        {
            // Invariant culture keeps the status digits the same under any UI culture.
            string http = result.HttpStatus.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Blank fields get placeholder text, so the lines built later never show an empty
            // value.
            string status = string.IsNullOrWhiteSpace(result.HuginStatus) ? "—" : result.HuginStatus;
            string doc = string.IsNullOrWhiteSpace(result.DocumentId) ? "yok" : result.DocumentId;
            string receipt = string.IsNullOrWhiteSpace(result.ReceiptNo) ? "yok" : result.ReceiptNo;
            string ids = "Belge no: " + doc + "\r\nFiş no: " + receipt;

            // When the device was not reached, the body is only the error text or a fixed
            // fallback, with no HTTP line and no document ids.
            if (!result.ReachedDevice)
            {
                title = "Hugin Bilgi Fişi Oluşturulamadı";
                accent = Color.FromArgb(185, 28, 28);
                body = string.IsNullOrWhiteSpace(result.Error)
                    ? "Hugin cihaza ulaşılamadı."
                    : result.Error;
                return;
            }

            // This check comes before any success test, so a 409 or the open-document code never
            // shows as success, even if ApiSuccess is set.
            if (result.HttpStatus == 409 || string.Equals(result.ErrorCode, "ERR_OPEN_DOCUMENT", StringComparison.OrdinalIgnoreCase))
            {
                title = "Hugin Bilgi Fişi Oluşturulamadı";
                accent = Color.FromArgb(217, 119, 6);
                body =
                    "Cihazda başka belge açık.\r\n" +
                    ids + "\r\n\r\n" +
                    "Açık belge kapatılmadı. Belgelenmemiş sonlandırma gönderilmedi.";
                return;
            }

            bool success200 = result.HttpStatus >= 200 && result.HttpStatus < 300;
            // ApiSuccess alone is enough: a 500 response with ApiSuccess true still takes the
            // success branch. Otherwise a 2xx status needs HuginStatus equal to SUCCESS, ignoring
            // case.
            bool huginSuccess = result.ApiSuccess
                || (success200 && string.Equals(result.HuginStatus, "SUCCESS", StringComparison.OrdinalIgnoreCase));

            // Example: HTTP 200, ApiSuccess false and HuginStatus "FAIL" give a 2xx without Hugin
            // success, which is shown as an app error.
            if (success200 && !huginSuccess)
            {
                title = "Hugin Bilgi Fişi Oluşturulamadı";
                accent = Color.FromArgb(185, 28, 28);
                body = BuildAppError(result, http, status, ids);
                return;
            }

            if (huginSuccess)
            {
                title = "Hugin CUSTOM İsteği Başarılı";
                accent = Color.FromArgb(109, 40, 217);
                // The second line of the body depends on HasOpenDocumentId: one text warns about a
                // possible open document, the other says the request had no content or amount.
                body =
                    ids + "\r\n\r\n" +
                    "Cihaz SUCCESS döndü. Fiziksel yazdırma doğrulanmadı; yazdırıldı denemez.\r\n" +
                    (result.HasOpenDocumentId
                        ? "documentId kaydedildi. Açık belge olabilir; sonlandırma gönderilmedi."
                        : "İçerik/tutar bu istekte yoktur.");
                return;
            }

            // Fallback for non-2xx responses without ApiSuccess, for example HTTP 500, formatted
            // the same way as the 2xx failure.
            title = "Hugin Bilgi Fişi Oluşturulamadı";
            accent = Color.FromArgb(185, 28, 28);
            body = BuildAppError(result, http, status, ids);
        }

        /// <summary>
        /// Starts with the error code, or a dash when it is blank. ERR_DATA_CORRUPT gets a fixed
        /// explanation plus the body that was sent, and result.Error is left out in that branch.
        /// Any other code gets the HTTP and status line, the ids, and then the Error text if it is
        /// present.
        /// </summary>
        private static string BuildAppError(
            HuginPcLinkCustomSlip.Result result,
            string http,
            string status,
            string ids)
        {
            string code = string.IsNullOrWhiteSpace(result.ErrorCode) ? "—" : result.ErrorCode;
            var sb = new System.Text.StringBuilder();
            sb.Append(code);
            if (string.Equals(code, "ERR_DATA_CORRUPT", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append(" — Mesaj hatalı\r\n");
                sb.Append("Gönderilen veri formatı veya yapısı beklenen ile uyumsuz.\r\n\r\n");
                sb.Append("HTTP ").Append(http).Append("  ·  status: ").Append(status).Append("\r\n");
                sb.Append(ids).Append("\r\n\r\n");
                sb.Append("Cihaza ulaşıldı; bu bir bağlantı hatası değil.\r\n");
                sb.Append("Gönderilen resmi gövde: ").Append("{\"docCategory\":\"CUSTOM\"}");
                return sb.ToString();
            }

            // Example: blank code, http "500" and status "—" produce "—", then "HTTP 500  ·
            // status: —", then the two id lines.
            sb.Append("\r\nHTTP ").Append(http).Append("  ·  status: ").Append(status).Append("\r\n");
            sb.Append(ids);
            if (!string.IsNullOrWhiteSpace(result.Error))
            {
                sb.Append("\r\n\r\n").Append(result.Error);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Subtracts delta from each RGB channel, clamping at 0 and keeping alpha.
        /// </summary>
        private static Color Darken(Color c, int delta)
            => Color.FromArgb(c.A, Math.Max(0, c.R - delta), Math.Max(0, c.G - delta), Math.Max(0, c.B - delta));
    }
}
