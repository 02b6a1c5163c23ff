using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrilaTro.Controls
{
    /// <summary>
    /// The POS menu: a borderless window of large buttons. A click closes it and hands the
    /// button's key to the action given to the constructor; a click elsewhere closes it.
    /// </summary>
    public class PosActionMenuPopup : Form
    {
        private static readonly (string Key, string Text, Color Color)[] Items =
        {
            ("customer", "Müşteri", Color.FromArgb(90, 140, 188)),
            ("reports", "Raporlar", Color.FromArgb(84, 110, 140)),
            ("definitions", "Tanımlamalar", Color.FromArgb(71, 85, 105)),
            ("collection", "Müşteri Tahsilat", Color.FromArgb(103, 58, 183)),
            ("refund", "İade", Color.FromArgb(0, 150, 136)),
            ("discount", "Genel İndirim", Color.FromArgb(0, 150, 136)),
            ("changeprice", "Fiyat Değiştir", Color.FromArgb(239, 108, 0)),
        };

        private readonly Action<string> _onAction;
        private bool _closing;

        public PosActionMenuPopup(Action<string> onAction)
        {
            _onAction = onAction;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            KeyPreview = true;
            BackColor = Color.FromArgb(226, 232, 240);
            Padding = new Padding(8);

            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, BackColor = BackColor };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            int rows = (Items.Length + 1) / 2;
            table.RowCount = rows;
            for (int i = 0; i < rows; i++)
                table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows));
            foreach (var item in Items)
            {
                string key = item.Key;
                var button = new PremiumMenuButton
                {
                    Title = item.Text,
                    GradientStart = PremiumDrawing.Shade(item.Color, 1.15f),
                    GradientEnd = item.Color,
                    Dock = DockStyle.Fill,
                    Margin = new Padding(4),
                };
                button.Click += (s, e) => Pick(key);
                table.Controls.Add(button);
            }
            Controls.Add(table);
            ClientSize = new Size(420, rows * 66 + Padding.Vertical);
        }

        /// <summary>Shows the menu under <paramref name="anchor"/> (above it when there is no room), kept on the owner's screen.</summary>
        public void ShowNear(Control anchor, IWin32Window owner)
        {
            var screen = anchor != null ? Screen.FromControl(anchor).WorkingArea : Screen.PrimaryScreen.WorkingArea;
            Point p;
            if (anchor != null)
            {
                var a = anchor.RectangleToScreen(anchor.ClientRectangle);
                p = new Point(a.Right - Width, a.Bottom + 4);
                if (p.Y + Height > screen.Bottom)
                    p.Y = a.Top - Height - 4;
            }
            else
                p = new Point(screen.X + (screen.Width - Width) / 2, screen.Y + (screen.Height - Height) / 2);
            p.X = Math.Max(screen.Left, Math.Min(p.X, screen.Right - Width));
            p.Y = Math.Max(screen.Top, Math.Min(p.Y, screen.Bottom - Height));
            Location = p;
            Show(owner);
            Activate();
        }

        private void Pick(string key)
        {
            if (_closing) return;
            _closing = true;
            Hide();
            try { _onAction?.Invoke(key); }
            finally { Close(); }
        }

        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            if (!_closing)
            {
                _closing = true;
                BeginInvoke((Action)Close);
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                _closing = true;
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(Color.FromArgb(148, 163, 184)))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
}
