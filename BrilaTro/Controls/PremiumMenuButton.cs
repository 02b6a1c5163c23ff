using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrilaTro.Controls
{
    /// <summary>A gradient header button with an icon (menu lines, or a barcode when UseBarcodeIcon) and a title.</summary>
    public class PremiumMenuButton : PremiumControlBase
    {
        private string _title = "MENÜ";
        private Color _gradientStart = Color.FromArgb(71, 85, 105);
        private Color _gradientEnd = Color.FromArgb(30, 41, 59);
        private bool _useBarcodeIcon;

        public string Title { get { return _title; } set { _title = value ?? string.Empty; Invalidate(); } }
        public Color GradientStart { get { return _gradientStart; } set { _gradientStart = value; Invalidate(); } }
        public Color GradientEnd { get { return _gradientEnd; } set { _gradientEnd = value; Invalidate(); } }
        public bool UseBarcodeIcon { get { return _useBarcodeIcon; } set { _useBarcodeIcon = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            var face = ClientRectangle;
            if (Pressed) face.Inflate(-1, -1);
            float k = Pressed ? 0.85f : Hover ? 1.12f : 1f;
            PremiumDrawing.FillFace(g, face, 10f, PremiumDrawing.Shade(_gradientStart, k), PremiumDrawing.Shade(_gradientEnd, k), null);

            int icon = Math.Max(12, Math.Min(face.Height - 16, 22));
            int textW = TextRenderer.MeasureText(_title, Font).Width;
            int x = face.X + Math.Max(6, (face.Width - icon - 8 - textW) / 2);
            var iconRect = new Rectangle(x, face.Y + (face.Height - icon) / 2, icon, icon);
            using (var pen = new Pen(Color.White, Math.Max(1.5f, icon / 9f)))
            {
                if (_useBarcodeIcon)
                {
                    // Bars of varying width stand for a barcode.
                    int[] widths = { 2, 1, 3, 1, 2, 1, 1, 3 };
                    float bx = iconRect.X;
                    float unit = iconRect.Width / 18f;
                    using (var bar = new SolidBrush(Color.White))
                        foreach (int w in widths)
                        {
                            g.FillRectangle(bar, bx, iconRect.Y, w * unit, iconRect.Height);
                            bx += (w + 1) * unit;
                        }
                }
                else
                {
                    for (int i = 0; i < 3; i++)
                    {
                        float y = iconRect.Y + iconRect.Height * (0.2f + 0.3f * i);
                        g.DrawLine(pen, iconRect.X, y, iconRect.Right, y);
                    }
                }
            }
            var textRect = new Rectangle(iconRect.Right + 8, face.Y, Math.Max(0, face.Right - iconRect.Right - 10), face.Height);
            TextRenderer.DrawText(g, _title, Font, textRect, Color.White,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }
    }
}
