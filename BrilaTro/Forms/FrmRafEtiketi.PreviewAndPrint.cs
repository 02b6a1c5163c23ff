/*
 * Previews, prints and exports the shelf-label queue, and manages the template files it is drawn
 * with. UpdatePreview picks an item and hands it to RenderPreviewBitmap, which chooses the BK-2052
 * layout preview, a template render or the built-in design, then turns the result for portrait.
 * The add, delete and save-as actions call the template service, then LoadTemplates and
 * UpdatePreview, so the selector and the preview show the change. Print and PDF export share
 * UseBitmapRoute to choose between ShelfLabelPrintService and FastReport. PriceEditorInputState
 * holds the raw text typed into the price keypad.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    public sealed partial class FrmRafEtiketi : XtraForm
    {
        /// <summary>
        /// Redraws the preview: on the cloud tab the focused cloud label, otherwise the queue item
        /// at _currentPreviewIndex. It renders the way printing does: through the selected
        /// template file when there is one, else the built-in design, turned for portrait.
        /// </summary>
        private void UpdatePreview()
        {
            // _updatingPreview is set for the whole call, so a nested call made while one is
            // running returns at once. The method also does nothing before the preview controls
            // exist.
            if (_updatingPreview || _picPreview == null || _lblPreviewInfo == null) return;
            _updatingPreview = true;
            try
            {
                bool cloud = _tabLeft != null && _tabLeft.SelectedTabPage == _tabCloud;
                // Clamps the index after the queue shrinks. With 3 items and index 5 it becomes 2.
                // With an empty queue it becomes 0, and item ends up null.
                if (_currentPreviewIndex >= _queue.Count) _currentPreviewIndex = Math.Max(0, _queue.Count - 1);
                ShelfLabelItem item = cloud ? _cloudPreviewItem : (_queue.Count > 0 ? _queue[_currentPreviewIndex] : null);

                // The counter is 1-based: index 0 of 4 items shows "1 / 4". The cloud tab only
                // ever shows one label.
                _lblPreviewInfo.Text = cloud
                    ? (item != null ? "1 / 1" : "0 / 0")
                    : (_queue.Count == 0 ? "0 / 0" : (_currentPreviewIndex + 1) + " / " + _queue.Count);
                // With a single item both buttons are off, since 0 > 0 and 0 < 0 are both false.
                // On the cloud tab they are always off.
                _btnPrevPreview.Enabled = !cloud && _currentPreviewIndex > 0;
                _btnNextPreview.Enabled = !cloud && _currentPreviewIndex < _queue.Count - 1;

                Image next = null;
                if (item != null)
                {
                    try
                    {
                        // The whole list matters only to the BK-2052 layout preview. On the cloud
                        // tab that list holds just the focused label.
                        next = RenderPreviewBitmap(item, cloud ? new List<ShelfLabelItem> { item } : _queue.ToList());
                    }
                    catch (Exception ex)
                    {
                        // A render failure does not stop the update. The message is added to the
                        // counter, and next stays null, so the picture is cleared.
                        _lblPreviewInfo.Text += " · önizleme hatası: " + ex.Message;
                    }
                }

                var old = _picPreview.Image;
                _picPreview.Image = next;
                // The old image is disposed only after the box holds the new one, so the box never
                // points at a disposed image. The reference check keeps the image just assigned
                // from being disposed.
                if (old != null && !ReferenceEquals(old, next)) old.Dispose();
            }
            finally
            {
                _updatingPreview = false;
            }
        }

        private Bitmap RenderPreviewBitmap(ShelfLabelItem item, IList<ShelfLabelItem> all)
        {
            // One resolution is used for all three render paths below.
            const float dpi = 150f;
            string file = GetCurrentDesignFileName();
            // BK-2052 is tested first. That template is drawn from the whole list and is never
            // rotated.
            if (ReportDefinitionLocalService.IsBk2052Template(file))
                return ReportDefinitionLocalService.RenderBk2052LayoutPreview(file, all, dpi);

            // A template is used only when its resolved file exists on disk. Otherwise the
            // built-in _currentDesign is drawn.
            Bitmap bmp = File.Exists(ReportDefinitionLocalService.ResolveTemplatePath(file))
                ? ReportDefinitionLocalService.RenderReportToBitmap(file, item, dpi)
                : ShelfLabelRenderer.RenderToBitmap(item, _currentDesign, dpi);
            // A null result is passed through. In landscape the bitmap is returned as drawn.
            if (bmp == null || !_portraitOrientation) return bmp;
            // The source is disposed once rotation returns, so the rotated bitmap must be a
            // separate object from bmp.
            using (bmp)
            {
                return ShelfLabelRenderer.RotateCounterClockwise90(bmp);
            }
        }

        private void OnFullScreenPreview()
        {
            bool cloud = _tabLeft != null && _tabLeft.SelectedTabPage == _tabCloud;
            // The cloud tab has its own preview, so the empty-queue check below does not apply to
            // it.
            if (cloud)
            {
                OnCloudPreview();
                return;
            }

            if (_queue.Count == 0)
            {
                XtraMessageBox.Show(this, "Önizleme için önce listeye ürün ekleyin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // The full-screen preview gets the design file name and a copy of the queue, not
                // _currentDesign or the orientation.
                FrmRafEtiketiTamEkranOnizleme.ShowPreview(this, GetCurrentDesignFileName(), _queue.ToList());
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "Önizleme açılırken hata oluştu: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnAddDesign()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "Raf Etiketi Tasarımı Ekle";
                dlg.Filter = "FastReport Tasarımı (*.frx)|*.frx";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    var added = ReportDefinitionLocalService.ImportShelfLabelTemplate(dlg.FileName);
                    // The imported file name is passed so the new design becomes the selection
                    // before the preview is redrawn.
                    LoadTemplates(added.FileName);
                    UpdatePreview();
                }
                catch (Exception ex)
                {
                    XtraMessageBox.Show(this, "Tasarım eklenemedi:\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void OnDeleteDesign()
        {
            var template = GetCurrentTemplateItem();
            if (template == null) return;
            if (XtraMessageBox.Show(this, "'" + template.DisplayName + "' tasarımı silinsin mi?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            try
            {
                ReportDefinitionLocalService.DeleteShelfLabelTemplate(template.FileName);
                // The deleted file cannot be reselected, so no name is passed.
                LoadTemplates(null);
                UpdatePreview();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "Tasarım silinemedi:\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void OnSaveAsNewDesign()
        {
            // The source is read before the prompt opens, so the copy is made from the design
            // selected at that moment.
            string source = GetCurrentDesignFileName();
            using (var prompt = new XtraForm())
            {
                prompt.Text = "Farklı Kaydet";
                prompt.StartPosition = FormStartPosition.CenterParent;
                prompt.ClientSize = new Size(460, 130);
                prompt.FormBorderStyle = FormBorderStyle.FixedDialog;
                prompt.MaximizeBox = false;
                prompt.MinimizeBox = false;
                prompt.ShowInTaskbar = false;
                var lbl = new LabelControl { Text = "Yeni Şablon Adı:", Location = new Point(20, 16) };
                // The suggested name is the current selector text with " Kopya" appended.
                var txt = new TextEdit { Location = new Point(20, 38), Size = new Size(420, 26), Text = (_cboDesign.Text ?? string.Empty) + " Kopya" };
                var ok = new SimpleButton { Text = "Kaydet", Location = new Point(250, 80), Size = new Size(90, 32), DialogResult = DialogResult.OK };
                var cancel = new SimpleButton { Text = "İptal", Location = new Point(350, 80), Size = new Size(90, 32), DialogResult = DialogResult.Cancel };
                prompt.Controls.Add(lbl);
                prompt.Controls.Add(txt);
                prompt.Controls.Add(ok);
                prompt.Controls.Add(cancel);
                prompt.AcceptButton = ok;
                prompt.CancelButton = cancel;
                // Enter and Escape act through AcceptButton and CancelButton. The DialogResult set
                // on each button closes the prompt.
                if (prompt.ShowDialog(this) != DialogResult.OK) return;

                string name = (txt.Text ?? string.Empty).Trim();
                // A blank or whitespace-only name is refused after the prompt has closed. The user
                // is not asked again.
                if (name.Length == 0)
                {
                    XtraMessageBox.Show(this, "Lütfen geçerli bir şablon adı girin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                try
                {
                    var saved = ReportDefinitionLocalService.SaveAsNewShelfLabelTemplate(source, name);
                    LoadTemplates(saved.FileName);
                    UpdatePreview();
                }
                catch (Exception ex)
                {
                    XtraMessageBox.Show(this, "Şablon kaydedilemedi:\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>Prints the queue on the selected printer, by the same route as cloud labels.</summary>
        private void OnPrint()
        {
            if (_queue.Count == 0)
            {
                XtraMessageBox.Show(this, "Yazdırılacak ürün listesi boş.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A null EditValue becomes an empty string and is caught by the check below.
            string printer = Convert.ToString(_cboPrinter.EditValue) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(printer))
            {
                XtraMessageBox.Show(this, "Lütfen sağ panelden bir yazıcı seçin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                string file = GetCurrentDesignFileName();
                // A copy of the queue is taken, so the count in the success message matches what
                // was sent.
                var items = _queue.ToList();
                // Only the bitmap route receives the orientation and the optional template
                // rasterizer. FastReport gets the file name and the items.
                if (UseBitmapRoute(file, out var rasterizer))
                    ShelfLabelPrintService.PrintLabels(items, _currentDesign, printer, this, _portraitOrientation, rasterizer);
                else
                    ReportDefinitionLocalService.PrintWithFastReport(file, items, printer);

                // Labels are counted by Quantity, not by item. Two items with quantities 3 and 2
                // report 5.
                XtraMessageBox.Show(this, $"Toplam {items.Sum(x => x.Quantity)} adet raf etiketi '{printer}' yazıcısına gönderildi.", "Yazdırma Başarılı", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "Yazdırma işlemi sırasında hata oluştu:\r\n" + ex.Message, "Yazdırma Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnExportPdf()
        {
            if (_queue.Count == 0)
            {
                XtraMessageBox.Show(this, "Dışa aktarılacak ürün listesi boş.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var dlg = new SaveFileDialog())
            {
                dlg.Title = "Raf Etiketlerini PDF Olarak Kaydet";
                dlg.Filter = "PDF Dosyası (*.pdf)|*.pdf";
                // The suggested file name carries the current timestamp, so repeated exports do
                // not propose the same name.
                dlg.FileName = PdfLauncherService.EnsureValidPdfFileName($"Raf_Etiketleri_{DateTime.Now:yyyyMMdd_HHmmss}.pdf", "Belge");
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                ExportQueueToPdf(dlg.FileName);
            }
        }

        private void ExportQueueToPdf(string pdfPath)
        {
            try
            {
                string file = GetCurrentDesignFileName();
                var items = _queue.ToList();
                if (UseBitmapRoute(file, out var rasterizer))
                    ShelfLabelPrintService.ExportToPdf(items, _currentDesign, pdfPath, _portraitOrientation, rasterizer);
                else
                    ReportDefinitionLocalService.ExportPdfWithFastReport(file, items, pdfPath);

                if (XtraMessageBox.Show(this, "Raf etiketleri PDF dosyasına aktarıldı.\r\nDosyayı şimdi açmak ister misiniz?", "PDF Başarıyla Oluşturuldu", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes
                    && File.Exists(pdfPath))
                {
                    PdfLauncherService.OpenPdf(pdfPath);
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "PDF oluşturulurken hata meydana geldi:\r\n" + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The routing rule of the cloud print and export: portrait (except BK-2052) or a missing
        /// template file goes through ShelfLabelPrintService, the rest through FastReport.
        /// </summary>
        private bool UseBitmapRoute(string file, out Func<ShelfLabelItem, float, Bitmap> rasterizer)
        {
            bool exists = File.Exists(ReportDefinitionLocalService.ResolveTemplatePath(file));
            rasterizer = exists ? (item, dpi) => ReportDefinitionLocalService.RenderReportToBitmap(file, item, dpi) : null;
            // Some cases: portrait with an existing non-BK file gives true with a rasterizer;
            // landscape with an existing file gives false (FastReport); portrait BK-2052 gives
            // false; a missing file gives true with a null rasterizer.
            return (_portraitOrientation && !ReportDefinitionLocalService.IsBk2052Template(file)) || !exists;
        }

        /// <summary>
        /// The text typed in the price editor. With replaceOnNext set, the next key starts a new
        /// value; a decimal comma is taken once and two decimals at most.
        /// </summary>
        private sealed class PriceEditorInputState
        {
            /// <summary>
            /// When input is null, Show changes only rawText.
            /// </summary>
            public TextEdit input;
            public string rawText = string.Empty;
            public bool replaceOnNext;

            public void AppendDigit(char digit)
            {
                if (replaceOnNext)
                {
                    rawText = string.Empty;
                    replaceOnNext = false;
                }

                int comma = rawText.IndexOf(',');
                // Digits stop once two decimals exist. For "12,5" the comma is at 2 and 4 - 2 = 2,
                // so "12,50" is allowed. The next digit gives 5 - 2 = 3 and is ignored.
                if (comma >= 0 && rawText.Length - comma > 2) return;
                // A lone "0" is replaced, not extended: "0" then "7" gives "7", not "07".
                rawText = rawText == "0" ? digit.ToString() : rawText + digit;
                Show();
            }

            public void DeleteLastChar()
            {
                // Backspace right after focus clears the whole value. On empty text it stays
                // empty.
                rawText = replaceOnNext || rawText.Length == 0 ? string.Empty : rawText.Substring(0, rawText.Length - 1);
                replaceOnNext = false;
                Show();
            }

            public bool TryAppendDecimal()
            {
                // Either separator counts as already present. In replace mode the check is
                // skipped, because the old text is discarded anyway.
                if (!replaceOnNext && (rawText.IndexOf(',') >= 0 || rawText.IndexOf('.') >= 0)) return false;
                // A separator typed first becomes "0,", so the text never starts with a comma.
                rawText = replaceOnNext || rawText.Length == 0 ? "0," : rawText + ",";
                replaceOnNext = false;
                Show();
                return true;
            }

            private void Show()
            {
                if (input == null) return;
                input.Text = rawText;
                // The caret is put at the end, so the text visibly grows from the right as keys
                // are applied.
                input.SelectionStart = rawText.Length;
            }
        }
    }
}
