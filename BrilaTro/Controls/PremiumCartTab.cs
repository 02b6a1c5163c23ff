using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrilaTro.Controls
{
    /// <summary>A basket tab of the sale screen: title, item count, active and has-items states.</summary>
    public class PremiumCartTab : PremiumControlBase
    {
        private string _title = string.Empty;
        private string _number = "0";
        private bool _isActive;
        private bool _hasItems;

        public string Title { get { return _title; } set { _title = value ?? string.Empty; Invalidate(); } }
        public string Number { get { return _number; } set { _number = value ?? string.Empty; Invalidate(); } }
        public bool IsActive { get { return _isActive; } set { _isActive = value; Invalidate(); } }
        public bool HasItems { get { return _hasItems; } set { _hasItems = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            var face = ClientRectangle;
            if (Pressed) face.Inflate(-1, -1);
            Color top = _isActive ? Color.FromArgb(59, 130, 246) : Hover ? Color.FromArgb(248, 250, 252) : Color.White;
            Color bottom = _isActive ? Color.FromArgb(37, 99, 235) : Color.FromArgb(241, 245, 249);
            PremiumDrawing.FillFace(g, face, 10f, top, bottom, _isActive ? (Color?)null : Color.FromArgb(203, 213, 225));

            // The count sits in a pill at the right; a basket with items shows it in orange.
            int pillH = Math.Max(14, Math.Min(face.Height - 10, 24));
            int pillW = Math.Max(pillH, TextRenderer.MeasureText(_number, Font).Width + 8);
            var pill = new Rectangle(face.Right - pillW - 8, face.Y + (face.Height - pillH) / 2, pillW, pillH);
            Color pillBack = _hasItems ? Color.FromArgb(249, 115, 22) : _isActive ? Color.FromArgb(29, 78, 216) : Color.FromArgb(226, 232, 240);
            PremiumDrawing.FillFace(g, pill, pillH / 2f, pillBack, pillBack, null);
            DrawCenteredText(g, _number, Font, pill, _hasItems || _isActive ? Color.White : Color.FromArgb(71, 85, 105));

            var textRect = new Rectangle(face.X + 6, face.Y, Math.Max(0, pill.X - face.X - 8), face.Height);
            DrawCenteredText(g, _title, Font, textRect, _isActive ? Color.White : Color.FromArgb(30, 41, 59));
        }
    }
}
