/*
 * Builds a small launcher dialog in code. Two buttons open the quick menu groups and products
 * screens as modal dialogs. A label shows the number of defined groups. The count is read from
 * FastSaleLocalService at construction and again after each child closes, so changes made there
 * show at once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    /// <summary>
    /// Hızlı Menü Ayarları: the older single entry to the quick menu; it opens the groups and the
    /// group products screens and shows how many groups there are.
    /// </summary>
    public sealed class FrmHizliMenuAyarlari : XtraForm
    {
        private readonly LabelControl _lblInfo;

        public FrmHizliMenuAyarlari()
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Text = "Hızlı Menü Ayarları";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(460, 250);
            BackColor = Color.FromArgb(245, 246, 248);
            Padding = new Padding(20);
            KeyPreview = true;
            KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            _lblInfo = new LabelControl { Dock = DockStyle.Top, Height = 40, AutoSizeMode = LabelAutoSizeMode.None };
            var btnGroups = MakeButton("Hızlı Menü Grupları", () => OpenChild(new FrmHizliMenuGruplari()));
            var btnProducts = MakeButton("Hızlı Menü Ürünleri", () => OpenChild(new FrmHizliMenuUrunleri()));
            var btnClose = MakeButton("Kapat", Close);
            // Top-docked controls stack by reverse add order, so adding the label last puts it at
            // the top, followed by the groups, products and close buttons.
            Controls.Add(btnClose);
            Controls.Add(btnProducts);
            Controls.Add(btnGroups);
            Controls.Add(_lblInfo);
            UpdateInfo();
        }

        private static SimpleButton MakeButton(string text, Action onClick)
        {
            var b = new SimpleButton { Text = text, Dock = DockStyle.Top, Height = 50 };
            b.Appearance.Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold);
            b.Appearance.Options.UseFont = true;
            b.Click += (_, __) => onClick();
            return b;
        }

        private void OpenChild(Form child)
        {
            // Each click builds a fresh child form, and the using disposes it once its modal run
            // ends.
            using (child)
                child.ShowDialog(this);
            UpdateInfo();
        }

        private void UpdateInfo()
        {
            // A new service is created on every refresh rather than kept in a field.
            _lblInfo.Text = "Tanımlı hızlı menü grubu: " + new FastSaleLocalService().CountGroups();
        }
    }
}
