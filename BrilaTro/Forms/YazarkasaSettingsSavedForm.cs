/*
 * Displays a borderless, drop-shadowed modal confirmation that Yazarkasa settings were saved. It
 * shows a brand badge and an enabled or disabled status with a matching hint line. Callers use
 * only the static Show. Show normalizes the brand through FormatBrandLabel, builds the dialog,
 * centers it on the owner's form when that form has a handle, and blocks until Enter, Escape or
 * the OK button closes it. The constructor builds the whole layout, and custom Paint handlers draw
 * the accent strip, check icon, info box border and gradient badge.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BrilaTro.Forms;

public sealed class YazarkasaSettingsSavedForm : Form
{
    /// <summary>
    /// Private so that only Show creates it. brandLabel arrives already formatted, and enabled
    /// selects the status text, its color and the hint sentence.
    /// </summary>
    private YazarkasaSettingsSavedForm(string brandLabel, bool enabled)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        TopMost = true;
        Size = new Size(460, 340);
        BackColor = Color.FromArgb(28, 32, 40);
        Opacity = 0.98;
        DoubleBuffered = true;
        // KeyPreview lets the form see keys before the focused control, so Enter and Escape close
        // it from anywhere. Both keys return OK, just like the button, so the dialog has no cancel
        // result.
        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                DialogResult = DialogResult.OK;
                Close();
            }
        };

        var card = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Padding = new Padding(28, 24, 28, 20)
        };
        card.Paint += Card_Paint;

        var header = new Panel { Dock = DockStyle.Top, Height = 88, BackColor = Color.Transparent };
        var iconPanel = new Panel
        {
            Size = new Size(52, 52),
            Location = new Point(0, 4),
            BackColor = Color.Transparent
        };
        // The circle is drawn 51 pixels wide inside the 52-pixel panel so that its right and
        // bottom edges are not clipped.
        iconPanel.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var bg = new SolidBrush(Color.FromArgb(232, 245, 233)))
            {
                g.FillEllipse(bg, 0, 0, 51, 51);
            }
            using (var check = new Pen(Color.FromArgb(46, 125, 50), 2.5f))
            {
                g.DrawLine(check, 14, 27, 22, 35);
                g.DrawLine(check, 22, 35, 38, 17);
            }
        };

        var lblTitle = new Label
        {
            Text = "Ayarlar kaydedildi",
            Font = new Font("Segoe UI Semibold", 16f, FontStyle.Bold),
            ForeColor = Color.FromArgb(32, 36, 44),
            AutoSize = false,
            Location = new Point(64, 8),
            Size = new Size(340, 30),
            TextAlign = ContentAlignment.MiddleLeft
        };
        var lblSub = new Label
        {
            Text = "Yazarkasa yapılandırmanız güncellendi.",
            Font = new Font("Segoe UI", 10.5f),
            ForeColor = Color.FromArgb(100, 108, 120),
            AutoSize = false,
            Location = new Point(64, 40),
            Size = new Size(340, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        header.Controls.Add(iconPanel);
        header.Controls.Add(lblTitle);
        header.Controls.Add(lblSub);

        var infoBox = new Panel
        {
            Dock = DockStyle.Top,
            Height = 108,
            BackColor = Color.FromArgb(248, 250, 252),
            Padding = new Padding(16, 14, 16, 14),
            Margin = new Padding(0, 12, 0, 0)
        };
        infoBox.Paint += (_, e) =>
        {
            using var border = new Pen(Color.FromArgb(226, 230, 236));
            // The border is drawn at Width-1 and Height-1 because a one-pixel pen draws to the
            // right of and below the given rectangle, and the full size would put those edges
            // outside the panel.
            e.Graphics.DrawRectangle(border, 0, 0, infoBox.Width - 1, infoBox.Height - 1);
        };

        var lblBrand = CreateCaption("Aktif marka");
        lblBrand.Location = new Point(16, 14);
        var brandBadge = new Panel
        {
            Size = new Size(120, 32),
            Location = new Point(280, 10),
            BackColor = Color.FromArgb(0, 122, 204)
        };
        // The badge text is the brandLabel captured from the constructor, redrawn centered over
        // the gradient on every paint.
        brandBadge.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var grad = new LinearGradientBrush(
                brandBadge.ClientRectangle,
                Color.FromArgb(0, 122, 204),
                Color.FromArgb(0, 160, 220),
                LinearGradientMode.Horizontal);
            g.FillRectangle(grad, 0, 0, brandBadge.Width, brandBadge.Height);
            TextRenderer.DrawText(g, brandLabel, new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold),
                brandBadge.ClientRectangle, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        };

        var lblEnabledCap = CreateCaption("Durum");
        lblEnabledCap.Location = new Point(16, 58);
        var lblEnabled = new Label
        {
            Text = enabled ? "Kullanımda" : "Kapalı",
            Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
            ForeColor = enabled ? Color.FromArgb(46, 125, 50) : Color.FromArgb(158, 158, 158),
            AutoSize = false,
            Location = new Point(280, 56),
            Size = new Size(120, 28),
            TextAlign = ContentAlignment.MiddleRight
        };

        infoBox.Controls.Add(lblBrand);
        infoBox.Controls.Add(brandBadge);
        infoBox.Controls.Add(lblEnabledCap);
        infoBox.Controls.Add(lblEnabled);

        var lblHint = new Label
        {
            Dock = DockStyle.Top,
            Height = 36,
            Text = enabled
                ? "Satış ekranı açıldığında seçili marka ile bağlantı denenecek."
                : "Yazarkasa kullanımı kapalı; satışlar yalnızca yerel kayda gider.",
            Font = new Font("Segoe UI", 9.25f),
            ForeColor = Color.FromArgb(130, 138, 148),
            TextAlign = ContentAlignment.TopCenter,
            Padding = new Padding(4, 10, 4, 0)
        };

        var btnOk = new Button
        {
            Text = "Tamam",
            Dock = DockStyle.Bottom,
            Height = 44,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(46, 125, 50),
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        btnOk.FlatAppearance.BorderSize = 0;
        btnOk.Click += (_, _) =>
        {
            DialogResult = DialogResult.OK;
            Close();
        };

        // Docking is laid out in reverse order of addition, so header, added last, takes the top
        // first, followed by infoBox and lblHint beneath it, while btnOk claims the bottom.
        card.Controls.Add(btnOk);
        card.Controls.Add(lblHint);
        card.Controls.Add(infoBox);
        card.Controls.Add(header);

        Controls.Add(card);
    }

    /// <summary>
    /// The caption has a fixed size and no location, so callers place each caption themselves.
    /// </summary>
    private static Label CreateCaption(string text) =>
        new()
        {
            Text = text,
            Font = new Font("Segoe UI", 10.25f),
            ForeColor = Color.FromArgb(90, 98, 110),
            AutoSize = false,
            Size = new Size(160, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

    /// <summary>
    /// This handler is attached only to the card panel, which makes the cast hold. It paints a
    /// 5-pixel green gradient strip across the top edge.
    /// </summary>
    private static void Card_Paint(object sender, PaintEventArgs e)
    {
        var panel = (Panel)sender;
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var accent = new LinearGradientBrush(
            new Rectangle(0, 0, panel.Width, 5),
            Color.FromArgb(46, 125, 50),
            Color.FromArgb(102, 187, 106),
            LinearGradientMode.Horizontal);
        g.FillRectangle(accent, 0, 0, panel.Width, 5);
    }

    /// <summary>
    /// The using block disposes the dialog after ShowDialog returns. An owner that is a Control but
    /// not a Form is resolved to its containing form. Manual centering here is not clamped, so a
    /// smaller owner can place the dialog past its edges. For example, an owner at Left 100 that is
    /// 400 wide gives 100 + (400-460)/2 = 70. Without a usable owner form, the CenterParent setting
    /// from the constructor applies.
    /// </summary>
    public static void Show(IWin32Window? owner, string brand, bool enabled)
    {
        using var dlg = new YazarkasaSettingsSavedForm(FormatBrandLabel(brand), enabled);
        if (owner != null)
        {
            var ownerForm = owner as Form ?? (owner as Control)?.FindForm();
            if (ownerForm != null && ownerForm.IsHandleCreated)
            {
                var bounds = ownerForm.Bounds;
                dlg.StartPosition = FormStartPosition.Manual;
                dlg.Location = new Point(
                    bounds.Left + (bounds.Width - dlg.Width) / 2,
                    bounds.Top + (bounds.Height - dlg.Height) / 2);
            }
        }

        dlg.ShowDialog(owner);
    }

    /// <summary>
    /// A blank or null brand returns the all-caps default. Otherwise the trimmed text is
    /// upper-cased and compared against the exact names first, then against the substring rules.
    /// Anything else comes back trimmed but with its case unchanged, so "  abc " becomes "abc".
    /// </summary>
    private static string FormatBrandLabel(string? brand)
    {
        if (string.IsNullOrWhiteSpace(brand))
        {
            return "PAYGO";
        }

        var raw = brand.Trim();
        var normalized = raw.ToUpperInvariant();
        return normalized switch
        {
            "INPOS" => "INPOS",
            "BEKOX30" => "Beko X30",
            "PAYGO" => "Paygo",
            "HUGIN" => "Hugin",
            _ when normalized.Contains("BEKO") => "Beko X30",
            _ when normalized.Contains("HUGIN") => "Hugin",
            _ => raw
        };
    }

    /// <summary>
    /// Adds the drop-shadow class style so the borderless window still gets a system shadow. This
    /// is read when the handle is created, so it applies only from then on.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            const int csDropShadow = 0x20000;
            var cp = base.CreateParams;
            cp.ClassStyle |= csDropShadow;
            return cp;
        }
    }
}
