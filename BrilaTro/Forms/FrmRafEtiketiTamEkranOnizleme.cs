/*
 * Shows a label report full screen as one picture. The constructor prepares the report, exports
 * its pages at 150 dpi as one PNG image into memory, and keeps a copy of it as a bitmap the form
 * owns. Once the form is shown, the picture is fitted to the window. The toolbar buttons change
 * the zoom through SetZoom, which clamps the factor and centres the picture in a scrolling panel.
 * Dispose frees the bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using FastReport;
using FastReport.Export.Image;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    /// <summary>
    /// Full-screen preview of a label report: the report is prepared and its pages are shown as
    /// one picture. The caller keeps ownership of the report.
    /// </summary>
    public sealed class FrmRafEtiketiTamEkranOnizleme : XtraForm
    {
        private readonly PictureBox _picture;
        private readonly Panel _host;
        private Image _image;
        private float _zoom = 1f;

        public FrmRafEtiketiTamEkranOnizleme(Report report, string title)
        {
            if (report == null)
                throw new ArgumentNullException(nameof(report));
            Text = string.IsNullOrWhiteSpace(title) ? "Etiket Önizleme" : title;
            // The bounds cover the screen also where no window manager maximizes the window.
            StartPosition = FormStartPosition.Manual;
            Bounds = Screen.PrimaryScreen.WorkingArea;
            WindowState = FormWindowState.Maximized;
            ShowInTaskbar = false;
            KeyPreview = true;
            BackColor = Color.FromArgb(120, 126, 138);

            _host = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = BackColor };
            _picture = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
            _host.Controls.Add(_picture);

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(10, 8, 10, 6), BackColor = Color.FromArgb(245, 246, 248) };
            bar.Controls.Add(MakeButton("Yakınlaştır", () => SetZoom(_zoom * 1.25f)));
            bar.Controls.Add(MakeButton("Uzaklaştır", () => SetZoom(_zoom / 1.25f)));
            bar.Controls.Add(MakeButton("Sığdır", FitToWindow));
            bar.Controls.Add(MakeButton("Kapat", Close));

            Controls.Add(_host);
            // The bar is added after the fill panel, so the top bar is laid out first and the
            // panel fills only the area left below it.
            Controls.Add(bar);
            KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            report.Prepare();
            using (var exporter = new ImageExport())
            using (var ms = new MemoryStream())
            {
                exporter.ImageFormat = ImageExportFormat.Png;
                exporter.Resolution = 150;
                exporter.ShowProgress = false;
                exporter.SeparateFiles = false;
                report.Export(exporter, ms);
                ms.Position = 0;
                // The decoded image is copied into a new Bitmap because Image.FromStream needs its
                // stream kept open. The copy stays valid after ms is disposed.
                using (var decoded = Image.FromStream(ms))
                    _image = new Bitmap(decoded);
            }
            _picture.Image = _image;
            // Fitting waits for Shown because the panel's client size is only final once the
            // maximized layout has run.
            Shown += (_, __) => FitToWindow();
        }

        private static SimpleButton MakeButton(string text, Action onClick)
        {
            var b = new SimpleButton { Text = text, Size = new Size(120, 34) };
            b.Click += (_, __) => onClick();
            return b;
        }

        private void SetZoom(float zoom)
        {
            // The zoom stays between 0.1 and 8. For example, 7 × 1.25 = 8.75 is clamped to 8, so
            // repeated zooming in stops at eightfold.
            _zoom = Math.Max(0.1f, Math.Min(8f, zoom));
            _picture.Size = new Size((int)(_image.Width * _zoom), (int)(_image.Height * _zoom));
            // When the picture is wider than the panel, x stays 0, so AutoScroll can still reach
            // the picture's left edge.
            _picture.Location = new Point(Math.Max(0, (_host.ClientSize.Width - _picture.Width) / 2), 10);
        }

        private void FitToWindow()
        {
            // Fitting leaves a 10-pixel margin on each side, and Max(1, …) avoids dividing by
            // zero. For example, with a 1000×700 panel and a 1240×1754 image, zw = 980/1240 ≈ 0.79
            // and zh = 680/1754 ≈ 0.39, so the zoom is 0.39.
            float zw = (_host.ClientSize.Width - 20f) / Math.Max(1, _image.Width);
            float zh = (_host.ClientSize.Height - 20f) / Math.Max(1, _image.Height);
            SetZoom(Math.Min(zw, zh));
        }

        /// <summary>Builds the label report of the template file for the items and shows it.</summary>
        public static void ShowPreview(IWin32Window owner, string fileName, IList<ShelfLabelItem> items)
        {
            // The constructor does not dispose the report, so it is disposed here, after the modal
            // dialog closes.
            using (var report = ReportDefinitionLocalService.CreateBoundShelfLabelReport(fileName, items))
            using (var frm = new FrmRafEtiketiTamEkranOnizleme(report, "Raf Etiketi Önizleme"))
                frm.ShowDialog(owner);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _image?.Dispose();
            base.Dispose(disposing);
        }
    }
}
