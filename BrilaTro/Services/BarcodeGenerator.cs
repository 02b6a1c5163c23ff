using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using ZXing.OneD;

namespace BrilaTro.Services
{
    /// <summary>
    /// Draws EAN-13, EAN-8 and Code 128 bars. A code with digits and a right check digit is drawn
    /// as EAN; anything else (letters, a wrong check digit) falls back to Code 128. The module
    /// patterns come from ZXing's encoders; the bars are drawn here with GDI+.
    /// </summary>
    public static class BarcodeGenerator
    {
        public const string Ean13 = "EAN13";
        public const string Ean8 = "EAN8";
        public const string Code128 = "CODE128";

        public static bool IsValidEan13(string code) => IsDigits(code, 13) && CheckDigit(code.Substring(0, 12)) == code[12] - '0';

        public static bool IsValidEan8(string code) => IsDigits(code, 8) && CheckDigit(code.Substring(0, 7)) == code[7] - '0';

        public static string DetectBarcodeSymbology(string code)
        {
            var c = (code ?? string.Empty).Trim();
            if (IsValidEan13(c)) return Ean13;
            if (IsValidEan8(c)) return Ean8;
            return Code128;
        }

        /// <summary>The GS1 check digit of the data digits (weights 3 and 1 from the right).</summary>
        public static int CheckDigit(string dataDigits)
        {
            int sum = 0;
            for (int i = 0; i < dataDigits.Length; i++)
            {
                int d = dataDigits[dataDigits.Length - 1 - i] - '0';
                sum += i % 2 == 0 ? d * 3 : d;
            }

            return (10 - sum % 10) % 10;
        }

        /// <summary>The bar modules of the code (true = black); empty when nothing can be encoded.</summary>
        public static bool[] EncodeModules(string code, out string symbology)
        {
            var c = (code ?? string.Empty).Trim();
            symbology = DetectBarcodeSymbology(c);
            if (c.Length == 0 || c.Any(ch => ch > 127))
                return new bool[0];
            switch (symbology)
            {
                case Ean13: return new EAN13Writer().encode(c);
                case Ean8: return new EAN8Writer().encode(c);
                default: return new Code128Writer().encode(c);
            }
        }

        public static Bitmap GenerateBarcodeBitmap(string code, int width, int height, bool showText)
        {
            var bmp = new Bitmap(Math.Max(1, width), Math.Max(1, height));
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                DrawBarcode(g, code, new RectangleF(0, 0, bmp.Width, bmp.Height), showText);
            }

            return bmp;
        }

        /// <summary>
        /// Draws the bars with a quiet zone into the rectangle, with the human-readable text under
        /// them when showText is set. Bar widths are whole multiples of the module where the
        /// rectangle allows, so the widths stay exact for a reader.
        /// </summary>
        public static void DrawBarcode(Graphics g, string code, RectangleF rect, bool showText)
        {
            var modules = EncodeModules(code, out _);
            if (g == null || modules.Length == 0 || rect.Width <= 0 || rect.Height <= 0)
                return;

            const int quiet = 10;
            float total = modules.Length + 2 * quiet;
            float module = rect.Width / total;
            if (module >= 1f)
                module = (float)Math.Floor(module);
            float x0 = rect.X + (rect.Width - module * modules.Length) / 2f;
            float textH = showText ? Math.Min(rect.Height * 0.25f, Math.Max(8f, module * 9f)) : 0f;
            float barH = rect.Height - textH;

            var oldSmoothing = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.None;
            using (var ink = new SolidBrush(Color.Black))
            {
                for (int i = 0; i < modules.Length; i++)
                {
                    if (!modules[i]) continue;
                    int run = 1;
                    while (i + run < modules.Length && modules[i + run]) run++;
                    g.FillRectangle(ink, x0 + i * module, rect.Y, run * module, barH);
                    i += run - 1;
                }

                if (showText && textH >= 4f)
                {
                    using (var font = new Font("Arial", textH * 0.8f, FontStyle.Regular, GraphicsUnit.Pixel))
                    using (var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        g.DrawString(code.Trim(), font, ink, new RectangleF(rect.X, rect.Y + barH, rect.Width, textH), fmt);
                }
            }

            g.SmoothingMode = oldSmoothing;
        }

        private static bool IsDigits(string code, int length)
        {
            return code != null && code.Length == length && code.All(ch => ch >= '0' && ch <= '9');
        }
    }

    /// <summary>Draws an EAN-13 (as on scale labels); a 12-digit code gets its check digit added.</summary>
    public static class Ean13Renderer
    {
        public static bool IsDrawable(string code) => Normalize(code) != null;

        public static void Draw(Graphics g, string code, RectangleF rect)
        {
            var c = Normalize(code);
            if (c != null)
                BarcodeGenerator.DrawBarcode(g, c, rect, true);
        }

        private static string Normalize(string code)
        {
            var c = (code ?? string.Empty).Trim();
            if (c.Length == 12 && c.All(char.IsDigit))
                c += BarcodeGenerator.CheckDigit(c).ToString();
            return BarcodeGenerator.IsValidEan13(c) ? c : null;
        }
    }
}
