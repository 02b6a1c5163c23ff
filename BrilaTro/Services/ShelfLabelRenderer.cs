/*
 * Renders a shelf label as a white bitmap sized in millimetres at a given dpi, or into any pixel
 * rectangle of an existing Graphics. RenderToBitmap picks the page orientation from the design
 * type and hands the whole bitmap to DrawToPixelBounds, which splits an inset area into name,
 * price, barcode and info bands. DrawPrice fills the price band, and the barcode is drawn by
 * BarcodeGenerator. RotateCounterClockwise90 turns a finished bitmap into the other orientation.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    /// <summary>
    /// Draws a shelf label from its item with GDI+: name, price (whole part large, kuruş small),
    /// unit price, barcode and the small print (code, VAT, origin, dates). The 100 × 38 mm designs
    /// are landscape; the 38 × 100 mm roll and DikeyRaf designs are portrait.
    /// </summary>
    public static class ShelfLabelRenderer
    {
        /// <summary>
        /// Only the two listed design types count as portrait; every other value is landscape.
        /// </summary>
        public static bool IsPortrait(ShelfLabelDesignType designType)
        {
            return designType == ShelfLabelDesignType.VerticalRoll38x100 || designType == ShelfLabelDesignType.DikeyRaf;
        }

        public static Bitmap RenderToBitmap(ShelfLabelItem item, ShelfLabelDesignType designType, float dpi)
        {
            if (dpi <= 0) dpi = 300f;
            // At 300 dpi the long side is 100 / 25.4 × 300 ≈ 1181.1, which rounds to 1181 px, and
            // the short side 38 mm rounds to 449 px.
            int longSide = (int)Math.Round(100.0 / 25.4 * dpi);
            int shortSide = (int)Math.Round(38.0 / 25.4 * dpi);
            bool portrait = IsPortrait(designType);
            var bmp = new Bitmap(portrait ? shortSide : longSide, portrait ? longSide : shortSide);
            // The resolution is stamped on the bitmap so that printing at that dpi reproduces the
            // millimetre size.
            bmp.SetResolution(dpi, dpi);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                // The bitmap's full pixel rectangle is passed, so portrait here again follows from
                // its height being greater than its width.
                DrawToPixelBounds(g, item, designType, new Rectangle(0, 0, bmp.Width, bmp.Height), dpi);
            }

            return bmp;
        }

        /// <summary>Draws the label into bounds given in device pixels at the given dpi.</summary>
        public static void DrawToPixelBounds(Graphics g, ShelfLabelItem item, ShelfLabelDesignType designType, Rectangle bounds, float dpi)
        {
            if (g == null || bounds.Width <= 0 || bounds.Height <= 0)
                return;
            // A missing item is drawn as an empty label, with a dash for the name and code,
            // instead of being skipped.
            item = item ?? new ShelfLabelItem();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            // This is pixels per millimetre, about 11.81 at 300 dpi, and every size below is
            // scaled by it. A dpi of zero or less falls back to 300, as in RenderToBitmap.
            float mm = (dpi <= 0 ? 300f : dpi) / 25.4f;
            // Content stays 1.5 mm inside each edge, clear of the frame.
            var r = RectangleF.Inflate(bounds, -1.5f * mm, -1.5f * mm);
            // The layout follows the shape of the bounds, not the design type.
            bool portrait = bounds.Height > bounds.Width;

            using (var ink = new SolidBrush(Color.Black))
            using (var frame = new Pen(Color.Black, Math.Max(1f, 0.3f * mm)))
            using (var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisWord })
            using (var near = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
            using (var far = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Far })
            {
                // The stroke is centred on the path, so insetting by half the pen width keeps the
                // whole frame inside the bounds.
                g.DrawRectangle(frame, bounds.X + frame.Width / 2, bounds.Y + frame.Width / 2, bounds.Width - frame.Width, bounds.Height - frame.Width);

                // Top band: the product name, up to two lines.
                var nameRect = new RectangleF(r.X, r.Y, r.Width, r.Height * (portrait ? 0.18f : 0.26f));
                using (var f = new Font("Arial", (portrait ? 3.6f : 4.2f) * mm, FontStyle.Bold, GraphicsUnit.Pixel))
                    g.DrawString(string.IsNullOrWhiteSpace(item.Name) ? "—" : item.Name.Trim(), f, ink, nameRect, center);
                g.DrawLine(frame, r.X, nameRect.Bottom, r.Right, nameRect.Bottom);

                RectangleF priceRect, barcodeRect, infoRect;
                // A 0.8 mm gap separates the divider line from the next band.
                float below = nameRect.Bottom + 0.8f * mm;
                if (portrait)
                {
                    // Portrait stacks the bands top to bottom: price, then info, with the barcode
                    // taking the remaining height.
                    priceRect = new RectangleF(r.X, below, r.Width, r.Height * 0.30f);
                    infoRect = new RectangleF(r.X, priceRect.Bottom, r.Width, r.Height * 0.22f);
                    barcodeRect = new RectangleF(r.X, infoRect.Bottom, r.Width, r.Bottom - infoRect.Bottom);
                }
                else
                {
                    // Landscape puts the barcode and info in the left 45 %, with the barcode
                    // taking 62 % of the height below the name, and gives the price the full
                    // height of the right column.
                    float leftW = r.Width * 0.45f;
                    barcodeRect = new RectangleF(r.X, below, leftW, (r.Bottom - below) * 0.62f);
                    infoRect = new RectangleF(r.X, barcodeRect.Bottom, leftW, r.Bottom - barcodeRect.Bottom);
                    priceRect = new RectangleF(r.X + leftW, below, r.Width - leftW, r.Bottom - below);
                }

                DrawPrice(g, item, priceRect, ink, mm, near, far);
                // With a blank barcode the barcode area is left empty.
                if (!string.IsNullOrWhiteSpace(item.Barcode))
                    BarcodeGenerator.DrawBarcode(g, item.Barcode.Trim(), RectangleF.Inflate(barcodeRect, -0.5f * mm, -0.8f * mm), true);

                // The first line always shows the code and VAT. Origin, price date and print date
                // each add a line only when present.
                var lines = "Kod: " + (string.IsNullOrWhiteSpace(item.Code) ? "-" : item.Code.Trim())
                    + "   KDV: " + item.VatFormatted
                    + (item.HasOrigin ? "\nMenşei: " + item.OriginFormatted : string.Empty)
                    + (item.HasPriceDate ? "\nFiyat tarihi: " + item.PriceDateFormatted : string.Empty)
                    + (string.IsNullOrWhiteSpace(item.PrintDate) ? string.Empty : "\nBasım: " + item.PrintDateFormatted);
                using (var f = new Font("Arial", 2.1f * mm, FontStyle.Regular, GraphicsUnit.Pixel))
                    g.DrawString(lines, f, ink, infoRect, near);
            }
        }

        private static void DrawPrice(Graphics g, ShelfLabelItem item, RectangleF rect, Brush ink, float mm, StringFormat near, StringFormat far)
        {
            var unitRect = new RectangleF(rect.X, rect.Bottom - rect.Height * 0.22f, rect.Width, rect.Height * 0.22f);
            var mainRect = new RectangleF(rect.X, rect.Y, rect.Width, rect.Height - unitRect.Height);
            string whole = item.PriceIntegerPart;
            string cents = item.PriceDecimalPart + " ₺";
            // The font is 85 % of the band height, capped at 14 mm.
            float size = Math.Min(mainRect.Height * 0.85f, 14f * mm);
            using (var big = new Font("Arial", size, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var small = new Font("Arial", size * 0.42f, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                var wholeSize = g.MeasureString(whole, big);
                var centsSize = g.MeasureString(cents, small);
                // If both parts measure 600 px against a 400 px band, the scale is 0.667, so they
                // shrink together; narrower text keeps a scale of 1. The width is floored at 1 to
                // avoid dividing by zero.
                float scale = Math.Min(1f, rect.Width / Math.Max(1f, wholeSize.Width + centsSize.Width));
                // Saving the state keeps the translate and scale from affecting the unit-price
                // drawing below.
                var state = g.Save();
                float x = rect.X + (rect.Width - (wholeSize.Width + centsSize.Width) * scale) / 2f;
                float y = mainRect.Y + (mainRect.Height - wholeSize.Height * scale) / 2f;
                g.TranslateTransform(x, y);
                g.ScaleTransform(scale, scale);
                g.DrawString(whole, big, ink, 0, 0);
                // The kuruş part overlaps the whole part by 0.5 mm and sits 12 % of its height
                // lower.
                g.DrawString(cents, small, ink, wholeSize.Width - 0.5f * mm, wholeSize.Height * 0.12f);
                g.Restore(state);
            }

            // The unit-price font is 70 % of the bottom 22 % strip, capped at 3 mm.
            using (var f = new Font("Arial", Math.Min(unitRect.Height * 0.7f, 3f * mm), FontStyle.Regular, GraphicsUnit.Pixel))
            using (var c = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(item.UnitPriceFormatted, f, ink, unitRect, c);
        }

        /// <summary>A copy of the bitmap turned 90° counter-clockwise.</summary>
        public static Bitmap RotateCounterClockwise90(Bitmap source)
        {
            if (source == null)
                return null;
            // The clone is rotated, so the caller's bitmap is left unchanged.
            var copy = (Bitmap)source.Clone();
            copy.RotateFlip(RotateFlipType.Rotate270FlipNone);
            return copy;
        }
    }
}
