using System.Drawing;
using System.Windows.Forms;

namespace BrilaTro.Controls
{
    /// <summary>A price-level button (FİYAT 1/2/3); the active one is filled.</summary>
    public class PremiumPriceButton : PremiumControlBase
    {
        private string _title = string.Empty;
        private bool _isActive;

        public string Title { get { return _title; } set { _title = value ?? string.Empty; Invalidate(); } }
        public bool IsActive { get { return _isActive; } set { _isActive = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            var face = ClientRectangle;
            if (Pressed) face.Inflate(-1, -1);
            if (_isActive)
                PremiumDrawing.FillFace(e.Graphics, face, 8f, Color.FromArgb(34, 197, 94), Color.FromArgb(21, 128, 61), null);
            else
                PremiumDrawing.FillFace(e.Graphics, face, 8f, Hover ? Color.FromArgb(248, 250, 252) : Color.White, Color.FromArgb(241, 245, 249), Color.FromArgb(203, 213, 225));
            DrawCenteredText(e.Graphics, _title, Font, face, _isActive ? Color.White : Color.FromArgb(51, 65, 85));
        }
    }
}
