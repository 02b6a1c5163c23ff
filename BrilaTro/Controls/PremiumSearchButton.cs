using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrilaTro.Controls
{
    /// <summary>The search button beside the barcode box: a magnifier and "ARA".</summary>
    public class PremiumSearchButton : PremiumControlBase
    {
        public PremiumSearchButton()
        {
            Text = "ARA";
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            var face = ClientRectangle;
            if (Pressed) face.Inflate(-1, -1);
            float k = Pressed ? 0.85f : Hover ? 1.1f : 1f;
            PremiumDrawing.FillFace(g, face, 10f, PremiumDrawing.Shade(Color.FromArgb(236, 72, 153), k), PremiumDrawing.Shade(Color.FromArgb(219, 39, 119), k), null);

            int icon = Math.Max(12, Math.Min(face.Height - 18, 22));
            int textW = TextRenderer.MeasureText(Text, Font).Width;
            int x = face.X + Math.Max(4, (face.Width - icon - 6 - textW) / 2);
            int y = face.Y + (face.Height - icon) / 2;
            using (var pen = new Pen(Color.White, Math.Max(2f, icon / 8f)))
            {
                float d = icon * 0.68f;
                g.DrawEllipse(pen, x, y, d, d);
                g.DrawLine(pen, x + d * 0.85f, y + d * 0.85f, x + icon, y + icon);
            }
            TextRenderer.DrawText(g, Text, Font, new Rectangle(x + icon + 6, face.Y, Math.Max(0, face.Right - x - icon - 6), face.Height), Color.White,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }
    }
}
