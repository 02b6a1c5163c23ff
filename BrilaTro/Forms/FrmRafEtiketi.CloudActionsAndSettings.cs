/*
 * Runs the cloud tab of the shelf-label form and the print settings around it. Rows in
 * _cloudPendingList can be summarised, copied into the manual _queue, previewed, exported to PDF,
 * or printed and then confirmed to the cloud through _cloudSyncSvc. Printing, the manual queue and
 * preview take the ticked rows and otherwise fall back to the focused grid row; PDF export needs
 * ticked rows. Items sent to print or to the queue are matched against _catalog, which LoadCatalog
 * fills, to fill VAT, unit and origin. The same _portraitOrientation flag and template file decide
 * between two rendering paths for both printing and export. LoadPrinters must fill the printer
 * combo before RestoreSavedShelfLabelSettings, which only matches a saved printer against the
 * items already in it.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using System.Data;
using DevExpress.XtraTab;
using BrilaTro.Services;
using BrilaTro.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;

namespace BrilaTro.Forms
{
    public sealed partial class FrmRafEtiketi : XtraForm
    {
        /// <summary>
        /// Refreshes the count label and the bottom print button. For example, 3 ticked rows with
        /// 10 pending gives "Seçili: 3 / Toplam: 10".
        /// </summary>
        private void UpdateCloudSummary()
        {
            int selectedCount = _cloudPendingList.Count(x => x.IsSelected);
            // The total comes from _allCloudPending, not from the grid's _cloudPendingList, so the
            // two counts can refer to different collections.
            int totalCount = _allCloudPending.Count;
            
            if (_lblCloudSummary != null)
            {
                _lblCloudSummary.Text = $"Seçili: {selectedCount} / Toplam: {totalCount} adet etiket";
            }

            if (_btnCloudPrintBottom != null)
            {
                // A selection implies a row, so this is true whenever the list has any row. With
                // nothing ticked, printing falls back to the focused row.
                _btnCloudPrintBottom.Enabled = selectedCount > 0 || _cloudPendingList.Count > 0;
                _btnCloudPrintBottom.Text = selectedCount > 0 
                    ? $"🖨\uFE0F Seçilenleri Yazdır ve Buluta Onayla ({selectedCount})"
                    : "🖨\uFE0F Seçilenleri Yazdır ve Buluta Onayla";
            }
        }

        private void SelectAllCloud(bool select)
        {
            foreach (var x in _cloudPendingList) x.IsSelected = select;
            // The grid is refreshed so its check boxes repaint after the flags change on the bound
            // objects, then the summary is recomputed.
            _viewCloud?.RefreshData();
            UpdateCloudSummary();
        }

        private void AddSelectedCloudToManualQueue()
        {
            // With no ticked rows the focused row is used without asking, unlike printing, which
            // asks first.
            var selected = _cloudPendingList.Where(x => x.IsSelected).ToList();
            if (selected.Count == 0)
            {
                var focusedRow = _viewCloud?.GetFocusedRow() as CloudPendingShelfLabel;
                if (focusedRow != null)
                {
                    selected.Add(focusedRow);
                }
            }

            if (selected.Count == 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(this, "Kuyruğa aktarılacak etiket seçilmedi.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Each pass adds one item, so added ends equal to selected.Count. Calling this twice
            // for the same row adds two separate queue entries.
            int added = 0;
            foreach (var cpl in selected)
            {
                // find product in local catalog
                var product = _catalog?.FirstOrDefault(p =>
                    (!string.IsNullOrEmpty(cpl.Barcode) && string.Equals(p.Barcode, cpl.Barcode, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(p.CloudId) && string.Equals(p.CloudId, cpl.ProductId.ToString(), StringComparison.OrdinalIgnoreCase)));

                // Name, code and price always come from the cloud row. VAT, unit and origin come
                // from the matched product, or default to 20, "Adet" and "TÜRKİYE" when none
                // matched. The dots in the date format are literal, giving day.month.year.
                var queueItem = new ShelfLabelItem
                {
                    Product = product,
                    Barcode = cpl.Barcode ?? string.Empty,
                    Name = cpl.ProductName ?? string.Empty,
                    Code = cpl.ProductCode ?? string.Empty,
                    Price = cpl.NewPrice,
                    VatRate = product?.VatRate ?? 20m,
                    Unit = product?.Unit ?? "Adet",
                    Origin = product?.Origin ?? "TÜRKİYE",
                    PriceDate = cpl.ChangedAt.ToString("dd.MM.yyyy"),
                    PrintDate = DateTime.Now.ToString("dd.MM.yyyy"),
                    Quantity = 1
                };

                _queue.Add(queueItem);
                added++;
            }

            // The queue summary is updated before switching tabs, so the manual tab already shows
            // the new count.
            UpdateQueueSummary();

            // switch to manual tab to display the added items
            if (_tabLeft != null && _tabManual != null)
            {
                _tabLeft.SelectedTabPage = _tabManual;
            }

            DevExpress.XtraEditors.XtraMessageBox.Show(this, $"{added} adet ürün manuel yazdırma kuyruğuna eklendi.", "Kuyruğa Eklendi", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Prints the chosen cloud labels, then reports them as printed to the cloud and reloads
        /// the list. Nothing is sent to the cloud unless printing returns without throwing.
        /// </summary>
        private async Task PrintSelectedCloudLabelsAsync()
        {
            var selected = _cloudPendingList.Where(x => x.IsSelected).ToList();
            if (selected.Count == 0)
            {
                // A focused row is used only after the user confirms it. Answering No ends the
                // method without printing.
                var focusedRow = _viewCloud?.GetFocusedRow() as CloudPendingShelfLabel;
                if (focusedRow != null)
                {
                    var question = $"'{focusedRow.ProductName}' ürünü için etiket yazdırılsın mı?";
                    var confirm = DevExpress.XtraEditors.XtraMessageBox.Show(this, question, "Etiket Yazdır", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (confirm == DialogResult.Yes)
                    {
                        selected.Add(focusedRow);
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    DevExpress.XtraEditors.XtraMessageBox.Show(this, "Lütfen yazdırılacak en az bir etiket seçin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }

            string printer = Convert.ToString(_cboPrinter.EditValue) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(printer))
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(this, "Lütfen sağ panelden bir yazıcı seçin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // The chosen printer is stored under BarcodePrinterName, the key LoadPrinters
                // reads. A failure to save is ignored, so printing still goes ahead.
                _settings.SaveMany(new[]
                {
                    new KeyValuePair<string, string>("BarcodePrinterName", printer.Trim())
                });
            }
            catch
            {
            }

            List<ShelfLabelItem> labelItems = new List<ShelfLabelItem>();
            foreach (var cpl in selected)
            {
                // Same catalog match and defaults as AddSelectedCloudToManualQueue, so a queued
                // label and a printed label from the same row carry the same values.
                var product = _catalog?.FirstOrDefault(p =>
                    (!string.IsNullOrEmpty(cpl.Barcode) && string.Equals(p.Barcode, cpl.Barcode, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(p.CloudId) && string.Equals(p.CloudId, cpl.ProductId.ToString(), StringComparison.OrdinalIgnoreCase)));

                labelItems.Add(new ShelfLabelItem
                {
                    Product = product,
                    Barcode = cpl.Barcode ?? string.Empty,
                    Name = cpl.ProductName ?? string.Empty,
                    Code = cpl.ProductCode ?? string.Empty,
                    Price = cpl.NewPrice,
                    VatRate = product?.VatRate ?? 20m,
                    Unit = product?.Unit ?? "Adet",
                    Origin = product?.Origin ?? "TÜRKİYE",
                    PriceDate = cpl.ChangedAt.ToString("dd.MM.yyyy"),
                    PrintDate = DateTime.Now.ToString("dd.MM.yyyy"),
                    Quantity = 1
                });
            }

            try
            {
                string currentFileName = GetCurrentDesignFileName();
                string templatePath = ReportDefinitionLocalService.ResolveTemplatePath(currentFileName);
                bool usePortrait = _portraitOrientation;
                bool is2052Template = ReportDefinitionLocalService.IsBk2052Template(currentFileName);

                // The rasterizer is only set when the template file exists. It lets the built-in
                // printer draw each item through the report template at a given DPI.
                Func<ShelfLabelItem, float, Bitmap> rasterizer = null;
                if (File.Exists(templatePath))
                {
                    rasterizer = (item, dpi) => ReportDefinitionLocalService.RenderReportToBitmap(currentFileName, item, dpi);
                }

                // Three cases arise. Portrait with a non-2052 template that exists uses
                // PrintLabels with the rasterizer. A missing template uses PrintLabels with a null
                // rasterizer. An existing template in landscape, or any 2052 template, goes to
                // PrintWithFastReport.
                if ((usePortrait && !is2052Template) || !File.Exists(templatePath))
                {
                    ShelfLabelPrintService.PrintLabels(labelItems, _currentDesign, printer, this, usePortrait, rasterizer);
                }
                else
                {
                    ReportDefinitionLocalService.PrintWithFastReport(currentFileName, labelItems, printer);
                }

                // After printing, confirm the printed labels on the cloud
                var alertIds = selected.Select(x => x.AlertId).ToList();
                // Only Item1 of the returned tuple is read, as the success flag. The ids are
                // AlertId values of the printed rows, not product ids.
                bool isSuccess = (await _cloudSyncSvc.ConfirmPrintedAsync(alertIds)).Item1;

                string message = $"Toplam {labelItems.Count} adet raf etiketi '{printer}' yazıcısına gönderildi.";
                if (isSuccess)
                {
                    message += $"\r\n\r\nBulut üzerinde etiketler 'Yazdırıldı' olarak güncellendi.";
                }
                else
                {
                    message += $"\r\n\r\nNot: Bulut API bağlantısı sağlanamadı. Onay bildirimi yerel çevrimdışı kuyruğa alındı ve bağlantı kurulduğunda otomatik olarak buluta aktarılacak.";
                }

                DevExpress.XtraEditors.XtraMessageBox.Show(this, message, "Yazdırma Başarılı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                
                // Refresh list to show printed status
                await LoadCloudPendingLabelsAsync(true);
            }
            catch (Exception ex)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(this, "Yazdırma işlemi sırasında hata oluştu:\r\n" + ex.Message, "Yazdırma Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Opens the full-screen preview for ticked rows, or for the focused row without asking.
        /// </summary>
        private void OnCloudPreview()
        {
            var selected = _cloudPendingList.Where(x => x.IsSelected).ToList();
            if (selected.Count == 0)
            {
                var focusedRow = _viewCloud?.GetFocusedRow() as CloudPendingShelfLabel;
                if (focusedRow != null)
                {
                    selected.Add(focusedRow);
                }
                else
                {
                    DevExpress.XtraEditors.XtraMessageBox.Show(this, "Önizleme yapmak için en az bir etiket seçin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }

            // No catalog lookup happens here. Product, VAT, unit and origin are left unset, so the
            // preview can differ from the printed label in those fields.
            var labelItems = selected.Select(c => new ShelfLabelItem
            {
                Barcode = c.Barcode ?? string.Empty,
                Name = c.ProductName ?? string.Empty,
                Code = c.ProductCode ?? string.Empty,
                Price = c.NewPrice,
                Quantity = 1,
                PriceDate = c.ChangedAt.ToString("dd.MM.yyyy"),
                PrintDate = DateTime.Now.ToString("dd.MM.yyyy")
            }).ToList();

            string fileName = GetCurrentDesignFileName();
            try
            {
                FrmRafEtiketiTamEkranOnizleme.ShowPreview(this, fileName, labelItems);
            }
            catch (Exception ex)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(this, "Önizleme açılırken hata oluştu: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes the ticked cloud labels to a PDF chosen by the user. Unlike printing and preview,
        /// there is no focused-row fallback, and nothing is confirmed to the cloud.
        /// </summary>
        private void ExportCloudPdf()
        {
            var selected = _cloudPendingList.Where(x => x.IsSelected).ToList();
            if (selected.Count == 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(this, "Dışa aktarılacak etiket seçilmedi.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = "Bulut Raf Etiketlerini PDF Olarak Kaydet";
                dlg.Filter = "PDF Dosyası (*.pdf)|*.pdf";
                // The suggested name carries a yyyyMMdd_HHmmss stamp, so repeated exports get
                // distinct default names. It is passed through EnsureValidPdfFileName with "Belge"
                // as its second argument.
                dlg.FileName = PdfLauncherService.EnsureValidPdfFileName($"Bulut_Raf_Etiketleri_{DateTime.Now:yyyyMMdd_HHmmss}.pdf", "Belge");
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    // Built like the preview items, without a catalog lookup, so VAT, unit and
                    // origin are not filled.
                    var labelItems = selected.Select(c => new ShelfLabelItem
                    {
                        Barcode = c.Barcode ?? string.Empty,
                        Name = c.ProductName ?? string.Empty,
                        Code = c.ProductCode ?? string.Empty,
                        Price = c.NewPrice,
                        Quantity = 1,
                        PriceDate = c.ChangedAt.ToString("dd.MM.yyyy"),
                        PrintDate = DateTime.Now.ToString("dd.MM.yyyy")
                    }).ToList();

                    string currentFileName = GetCurrentDesignFileName();
                    string templatePath = ReportDefinitionLocalService.ResolveTemplatePath(currentFileName);
                    bool usePortrait = _portraitOrientation;
                    bool is2052Template = ReportDefinitionLocalService.IsBk2052Template(currentFileName);

                    Func<ShelfLabelItem, float, Bitmap> rasterizer = null;
                    if (File.Exists(templatePath))
                    {
                        rasterizer = (item, dpi) => ReportDefinitionLocalService.RenderReportToBitmap(currentFileName, item, dpi);
                    }

                    // Same three-way choice as printing: ExportToPdf with or without the
                    // rasterizer, or ExportPdfWithFastReport for an existing template in landscape
                    // or any 2052 template.
                    if ((usePortrait && !is2052Template) || !File.Exists(templatePath))
                    {
                        ShelfLabelPrintService.ExportToPdf(labelItems, _currentDesign, dlg.FileName, usePortrait, rasterizer);
                    }
                    else
                    {
                        ReportDefinitionLocalService.ExportPdfWithFastReport(currentFileName, labelItems, dlg.FileName);
                    }

                    var openResult = DevExpress.XtraEditors.XtraMessageBox.Show(
                        this,
                        $"Bulut raf etiketleri başarıyla PDF dosyasına aktarıldı.\r\nDosyayı şimdi açmak ister misiniz?",
                        "PDF Başarıyla Oluşturuldu",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information);

                    // The file is opened only if the user agrees and it exists on disk after the
                    // export.
                    if (openResult == DialogResult.Yes && File.Exists(dlg.FileName))
                    {
                        PdfLauncherService.OpenPdf(dlg.FileName);
                    }
                }
                catch (Exception ex)
                {
                    DevExpress.XtraEditors.XtraMessageBox.Show(this, "PDF oluşturulurken hata meydana geldi:\r\n" + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Reacts to a change notice for pending shelf labels, which may arrive on a non-UI thread.
        /// It reloads the cloud list on the UI thread.
        /// </summary>
        private void OnGlobalShelfLabelPendingChanged(string reason)
        {
            // BeginInvoke on a disposed form throws, so a notice arriving during or after close is
            // dropped here.
            if (IsDisposed || Disposing)
            {
                return;
            }
            try
            {
                if (InvokeRequired)
                {
                    // The call is queued to the UI thread, which re-enters this method. There
                    // InvokeRequired is false and the reload starts.
                    BeginInvoke(new Action(() => OnGlobalShelfLabelPendingChanged(reason)));
                    return;
                }
                // The reload task is discarded, not awaited. The catch below only covers
                // exceptions raised before its first await.
                _ = LoadCloudPendingLabelsAsync(true);
            }
            catch { }
        }

        /// <summary>
        /// Fills the printer combo from the installed printers, then picks the BarcodePrinterName
        /// setting as resolved by ResolvePreferredPrinter. Otherwise it picks the first printer,
        /// and with no printers it leaves the combo empty.
        /// </summary>
        private void LoadPrinters()
        {
            _cboPrinter.Properties.Items.Clear();
            foreach (string printer in ShelfLabelPrintService.GetInstalledPrinters())
            {
                _cboPrinter.Properties.Items.Add(printer);
            }

            string preferredPrinter = string.Empty;
            try
            {
                // A failure to read settings is ignored, leaving an empty preference for
                // ResolvePreferredPrinter.
                var effective = _settings.GetAllEffective();
                if (effective.ContainsKey("BarcodePrinterName"))
                {
                    preferredPrinter = effective["BarcodePrinterName"] ?? string.Empty;
                }
            }
            catch { }

            string resolved = ShelfLabelPrintService.ResolvePreferredPrinter(preferredPrinter);
            if (!string.IsNullOrWhiteSpace(resolved))
            {
                _cboPrinter.EditValue = resolved;
                return;
            }

            // Reached only when no preferred printer resolved. SelectedIndex 0 selects the first
            // installed printer.
            if (_cboPrinter.Properties.Items.Count > 0)
            {
                _cboPrinter.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Button styles are reapplied even when the value is unchanged, so buttons stay in step
        /// with the flag. The preview is redrawn only on a real change.
        /// </summary>
        private void SetPortraitOrientation(bool portrait)
        {
            if (_portraitOrientation == portrait)
            {
                ApplyOrientationButtonStyles();
                return;
            }

            _portraitOrientation = portrait;
            ApplyOrientationButtonStyles();
            UpdatePreview();
        }

        private void ApplyOrientationButtonStyles()
        {
            StyleOrientationButton(_btnOrientHorizontal, selected: !_portraitOrientation);
            StyleOrientationButton(_btnOrientVertical, selected: _portraitOrientation);
        }

        /// <summary>
        /// A null button is skipped. The selected button gets a filled background, white text and a
        /// bold font, and the other button gets a light background and regular weight.
        /// </summary>
        private static void StyleOrientationButton(SimpleButton button, bool selected)
        {
            if (button == null)
            {
                return;
            }

            if (selected)
            {
                button.Appearance.BackColor = System.Drawing.Color.FromArgb(37, 99, 235);
                button.Appearance.ForeColor = System.Drawing.Color.White;
                button.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 10F, System.Drawing.FontStyle.Bold);
            }
            else
            {
                button.Appearance.BackColor = System.Drawing.Color.FromArgb(241, 245, 249);
                button.Appearance.ForeColor = System.Drawing.Color.FromArgb(51, 65, 85);
                button.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 10F);
            }

            // DevExpress uses these Appearance values only when the matching Use flags are set.
            // Without them the skin colors and font would stay.
            button.Appearance.Options.UseBackColor = true;
            button.Appearance.Options.UseForeColor = true;
            button.Appearance.Options.UseFont = true;
        }

        /// <summary>
        /// Saves printer, template file name and orientation under the ShelfLabel* keys. The
        /// printer key differs from BarcodePrinterName, which printing writes and LoadPrinters
        /// reads.
        /// </summary>
        private void SaveShelfLabelSettings()
        {
            string printerName = Convert.ToString(_cboPrinter.EditValue) ?? string.Empty;
            string templateName = GetCurrentDesignFileName();
            // Orientation is stored as "Dikey" for portrait or "Yatay" for landscape.
            // RestoreSavedShelfLabelSettings treats only "Dikey" as portrait.
            string orientation = _portraitOrientation ? "Dikey" : "Yatay";

            try
            {
                _settings.SaveMany(new[]
                {
                    new KeyValuePair<string, string>("ShelfLabelPrinterName", printerName.Trim()),
                    new KeyValuePair<string, string>("ShelfLabelTemplateFileName", templateName ?? string.Empty),
                    new KeyValuePair<string, string>("ShelfLabelOrientation", orientation)
                });
            }
            catch (Exception ex)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(this, "Ayarlar kaydedilemedi:\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The success message shows only when SaveMany did not throw, since the catch returns
            // first.
            DevExpress.XtraEditors.XtraMessageBox.Show(this, "Ayarlar kaydedildi.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Applies the ShelfLabel* settings to the design combo, orientation and printer combo. If
        /// reading settings fails, the defaults stay: no template, landscape, no printer.
        /// </summary>
        private void RestoreSavedShelfLabelSettings()
        {
            string savedPrinter = string.Empty;
            string savedTemplate = string.Empty;
            string savedOrientation = "Yatay";

            try
            {
                savedPrinter = (_settings.GetValue("ShelfLabelPrinterName", null) ?? string.Empty).Trim();
                savedTemplate = (_settings.GetValue("ShelfLabelTemplateFileName", null) ?? string.Empty).Trim();
                savedOrientation = (_settings.GetValue("ShelfLabelOrientation", null) ?? "Yatay").Trim();
            }
            catch { }

            if (!string.IsNullOrWhiteSpace(savedTemplate) && _shelfTemplates != null)
            {
                for (int i = 0; i < _shelfTemplates.Count; i++)
                {
                    // Template names are compared case-insensitively by FileName. SelectedIndex is
                    // assigned only when it differs, so an already selected design is not selected
                    // again. An unmatched name leaves the design as it is.
                    if (string.Equals(_shelfTemplates[i]?.FileName, savedTemplate, StringComparison.OrdinalIgnoreCase))
                    {
                        if (_cboDesign.SelectedIndex != i)
                        {
                            _cboDesign.SelectedIndex = i;
                        }
                        break;
                    }
                }
            }

            // The flag is set directly, not through SetPortraitOrientation, so the buttons are
            // restyled but UpdatePreview is not called here.
            _portraitOrientation = string.Equals(savedOrientation, "Dikey", StringComparison.OrdinalIgnoreCase);
            ApplyOrientationButtonStyles();

            // With no saved printer the combo keeps whatever LoadPrinters chose.
            if (string.IsNullOrWhiteSpace(savedPrinter))
            {
                return;
            }

            bool found = false;
            for (int i = 0; i < _cboPrinter.Properties.Items.Count; i++)
            {
                string item = Convert.ToString(_cboPrinter.Properties.Items[i]) ?? string.Empty;
                // Items are trimmed before a case-insensitive compare. The untrimmed item is
                // assigned so it equals a combo entry exactly.
                if (string.Equals(item.Trim(), savedPrinter, StringComparison.OrdinalIgnoreCase))
                {
                    _cboPrinter.EditValue = item;
                    found = true;
                    break;
                }
            }

            // A saved printer that is no longer installed clears the selection, replacing any
            // printer LoadPrinters picked. The user must then choose one before printing.
            if (!found)
            {
                _cboPrinter.EditValue = null;
                _cboPrinter.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Only active, non-null products are kept, and a duplicate Id keeps its first occurrence.
        /// On failure the catalog becomes empty, not null, so lookups simply find no product.
        /// </summary>
        private void LoadCatalog()
        {
            try
            {
                // GroupBy keeps catalog order for first occurrences, so the first active product
                // with a given Id is the one kept.
                _catalog = (_productSvc.GetAllProductsForEdit() ?? new List<LocalProduct>())
                    .Where(p => p != null && p.IsActive)
                    .GroupBy(p => p.Id)
                    .Select(g => g.First())
                    .ToList();
            }
            catch (Exception ex)
            {
                _catalog = new List<LocalProduct>();
                DevExpress.XtraEditors.XtraMessageBox.Show(this, "Ürün kataloğu yüklenirken hata oluştu: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // The filter runs on both paths, so after a failure the catalog view shows an empty
            // list instead of stale rows.
            ApplyCatalogFilter();
        }
    }
}
