/*
 * Asks whether an unknown scanned barcode should be added as a new product. Both buttons carry a
 * DialogResult, so when the form is shown modally a click closes it with OK or Cancel, and the
 * caller reads ShowDialog's value. CancelButton also maps Escape to Cancel.
 */
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace BrilaTro.Forms
{
    /// <summary>
    /// Shown when a scanned barcode is not in the catalog: OK means "add it as a new product",
    /// Cancel goes back to the sale.
    /// </summary>
    public sealed class ProductNotFoundPromptForm : XtraForm
    {
        /// <summary>
        /// The barcode is only displayed; the form returns nothing besides its DialogResult.
        /// </summary>
        public ProductNotFoundPromptForm(string barcode)
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Text = "Ürün Bulunamadı";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(440, 210);
            BackColor = Color.FromArgb(245, 246, 248);
            Padding = new Padding(20);

            var lblTitle = new LabelControl { Text = "Bu barkoda ait ürün bulunamadı.", Dock = DockStyle.Top, Height = 32, AutoSizeMode = LabelAutoSizeMode.None };
            lblTitle.Appearance.Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold);
            lblTitle.Appearance.Options.UseFont = true;
            // A null barcode shows as an empty line.
            var lblBarcode = new LabelControl { Text = barcode ?? string.Empty, Dock = DockStyle.Top, Height = 40, AutoSizeMode = LabelAutoSizeMode.None };
            lblBarcode.Appearance.Font = new Font("Consolas", 16F, FontStyle.Bold);
            lblBarcode.Appearance.ForeColor = Color.FromArgb(180, 40, 70);
            lblBarcode.Appearance.Options.UseFont = true;
            lblBarcode.Appearance.Options.UseForeColor = true;
            var lblHint = new LabelControl { Text = "Yeni ürün olarak eklemek ister misiniz?", Dock = DockStyle.Top, Height = 28, AutoSizeMode = LabelAutoSizeMode.None };

            var buttons = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 46, ColumnCount = 2 };
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            var btnCancel = new SimpleButton { Dock = DockStyle.Fill, Text = "Vazgeç", DialogResult = DialogResult.Cancel };
            var btnAdd = new SimpleButton { Dock = DockStyle.Fill, Text = "Ürün Ekle", DialogResult = DialogResult.OK };
            btnAdd.Appearance.BackColor = Color.FromArgb(16, 185, 129);
            btnAdd.Appearance.ForeColor = Color.White;
            btnAdd.Appearance.Options.UseBackColor = true;
            btnAdd.Appearance.Options.UseForeColor = true;
            buttons.Controls.Add(btnCancel, 0, 0);
            buttons.Controls.Add(btnAdd, 1, 0);

            // Top-docked controls are laid out starting from the last one added. lblTitle is added
            // last and lands at the very top, followed by the barcode and then the hint. The
            // button row, added first, takes the bottom edge.
            Controls.Add(buttons);
            Controls.Add(lblHint);
            Controls.Add(lblBarcode);
            Controls.Add(lblTitle);
            CancelButton = btnCancel;
        }
    }
}
