/*
 * A WinForms control that paints a preview of a weighing scale price label: product name, date,
 * weight, price per kilo, total, an EAN-13 barcode and, when set, a red scan line over the
 * barcode. Callers set the public properties and then call RefreshPreview, which only invalidates,
 * so OnPaint reads every value at paint time. All drawing happens in a fixed 660 × 310 design
 * space that is scaled uniformly to fit the control with an 8 px margin per side, centred, and
 * shifted down by RevealOffsetY.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using BrilaTro.Services;

namespace BrilaTro.Controls
{
    public sealed class ScaleLabelPreviewControl : Control
    {
        public string DisplayProductName { get; set; } = "—";
        public decimal WeightKg { get; set; }
        public decimal PricePerKg { get; set; }
        public decimal TotalAmount { get; set; }
        /// <summary>
        /// The default is taken once, when the control is built, with invariant culture; it does
        /// not change unless a caller sets it.
        /// </summary>
        public string LabelDateText { get; set; } = DateTime.Now.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        public string BarcodeText { get; set; } = string.Empty;
        /// <summary>
        /// This is in design units and is multiplied by the scale, so the label shifts in
        /// proportion to its drawn size; the clip region moves with it.
        /// </summary>
        public float RevealOffsetY { get; set; }
        /// <summary>Terazi barkod okuyorsa 0..1 çizgi konumu.</summary>
        public float ScanProgress { get; set; } = -1f;
        public ScaleLabelPreviewControl()
        {
            // All painting runs in OnPaint with double buffering to avoid flicker, and
            // ResizeRedraw repaints on every resize, which is needed because the scale depends on
            // the control size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(228, 231, 236);
            // At this minimum, scale = min(304/660, 154/310) ≈ 0.46, so the label is drawn at just
            // under half its design size.
            MinimumSize = new Size(320, 170);
        }
        /// <summary>
        /// Setting properties does not repaint by itself; call this after changing them.
        /// </summary>
        public void RefreshPreview()
        {
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);

            const float labelWidth = 660f;
            const float labelHeight = 310f;
            // The 16 leaves 8 px on each side; for example, 676 × 326 gives min(660/660, 310/310)
            // = 1, the label's full design size.
            float scale = Math.Min((Width - 16f) / labelWidth, (Height - 16f) / labelHeight);
            // A control 16 px or smaller in either direction gives a scale of zero or less, so
            // only the cleared background is shown.
            if (scale <= 0f) return;

            float labelW = labelWidth * scale;
            float labelH = labelHeight * scale;
            float x0 = (Width - labelW) / 2f;
            float y0 = (Height - labelH) / 2f + RevealOffsetY * scale;

            // The shadow is offset 4 and 5 design units right and down, so it scales with the
            // label.
            using (SolidBrush shadow = new SolidBrush(Color.FromArgb(45, 15, 23, 42)))
                g.FillRectangle(shadow, x0 + 4f * scale, y0 + 5f * scale, labelW, labelH);

            using (SolidBrush paper = new SolidBrush(Color.White))
                g.FillRectangle(paper, x0, y0, labelW, labelH);

            using (Pen border = new Pen(Color.FromArgb(160, 163, 170), Math.Max(1f, scale)))
                g.DrawRectangle(border, x0, y0, labelW, labelH);

            // The clip is set in device coordinates before the transform, so any text overflowing
            // a box is cut at the label edge; after the two transforms every coordinate below is
            // in 660 × 310 design units.
            g.SetClip(new RectangleF(x0, y0, labelW, labelH));
            g.TranslateTransform(x0, y0);
            g.ScaleTransform(scale, scale);

            using (SolidBrush ink = new SolidBrush(Color.Black))
            using (Font nameFont = new Font("Segoe UI", 25f, FontStyle.Bold))
            using (Font dateFont = new Font("Segoe UI", 10.5f, FontStyle.Regular))
            using (Font labelFont = new Font("Segoe UI", 11f, FontStyle.Bold))
            using (Font valueFontLeft = new Font("Segoe UI Semibold", 27f, FontStyle.Bold))
            using (Font totalFont = new Font("Segoe UI Semibold", 30f, FontStyle.Bold))
            using (Pen divider = new Pen(Color.Black, 1.6f))
            using (Pen splitLine = new Pen(Color.Black, 1.6f))
            {
                // Only the centred format trims with an ellipsis, so a long product name ends in
                // "…" inside its box instead of spilling out.
                StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
                StringFormat left = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center };
                StringFormat right = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };

                // A null name shows a dash, the same as the default.
                g.DrawString(DisplayProductName ?? "—", nameFont, ink, new RectangleF(16, 8, 628, 44), center);
                g.DrawString(LabelDateText ?? "", dateFont, ink, new RectangleF(484, 48, 160, 20), right);
                g.DrawLine(divider, 16, 74, 644, 74);

                g.DrawString("AĞIRLIK", labelFont, ink, new RectangleF(24, 84, 280, 22), left);
                g.DrawString("FİYAT / KG", labelFont, ink, new RectangleF(356, 84, 280, 22), right);

                // Formatting with the Turkish culture uses a comma decimal separator, so 1.25 kg
                // is shown as "1,250 KG" and a price of 89.9 as "89,90 TL".
                g.DrawString(WeightKg.ToString("0.000", Tr) + " KG", valueFontLeft, ink, new RectangleF(24, 106, 300, 44), left);
                g.DrawString(PricePerKg.ToString("0.00", Tr) + " TL", valueFontLeft, ink, new RectangleF(336, 106, 300, 44), right);

                // This vertical line at x = 330 separates the weight column from the price column
                // between the two horizontal dividers.
                g.DrawLine(splitLine, 330, 84, 330, 152);
                g.DrawLine(divider, 16, 160, 644, 160);
                RectangleF barcodeRect = new RectangleF(24, 172, 330, 92);
                Ean13Renderer.Draw(g, BarcodeText, barcodeRect);

                // The line is drawn only when progress is within 0..1 and the renderer reports the
                // barcode text as drawable.
                if (ScanProgress >= 0f && ScanProgress <= 1f && Ean13Renderer.IsDrawable(BarcodeText))
                {
                    // For example, progress 0.5 gives sx = 24 + 330 × 0.5 = 189; the line runs
                    // from y = 168 to 250, starting 4 units above the barcode box and stopping 14
                    // units short of its bottom.
                    float sx = barcodeRect.X + barcodeRect.Width * ScanProgress;
                    using (Pen scanPen = new Pen(Color.FromArgb(200, 220, 38, 38), 2.2f))
                        g.DrawLine(scanPen, sx, barcodeRect.Y - 4, sx, barcodeRect.Y + barcodeRect.Height - 14);
                }

                g.DrawString("TUTAR", labelFont, ink, new RectangleF(396, 178, 240, 22), right);
                g.DrawString(TotalAmount.ToString("0.00", Tr) + " TL", totalFont, ink, new RectangleF(356, 202, 280, 52), right);
            }

            g.ResetClip();
        }
        /// <summary>
        /// Turkish culture used for all the number formatting in OnPaint.
        /// </summary>
        private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    }
}
