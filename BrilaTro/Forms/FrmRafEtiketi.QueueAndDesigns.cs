/*
 * Keeps the shelf-label print queue and the list of label design templates for this form. A
 * product is added only if it passes three checks: it is not already queued by id or barcode, its
 * quantity is clamped, and it fits the per-page limit of the BK-2052 template. After an add, the
 * queue, its id and barcode lookup sets, the preview and the summary are all updated. The catalog
 * grid handlers read those lookup sets to grey out queued products, mark them as added and stop
 * them being selected, so the sets are rebuilt after every add, removal or clear. Templates fill a
 * combo box whose index matches the template list one-to-one, and creating or editing a design
 * reloads that list and refreshes the preview.
 */
using DevExpress.Utils;
using DevExpress.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraLayout;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using BrilaTro.Models;
using BrilaTro.Services;
using FastReport;
using System.Collections.Generic;

namespace BrilaTro.Forms
{
    public sealed partial class FrmRafEtiketi : XtraForm
    {
        private int FindExistingQueueIndex(LocalProduct p)
        {
            // A null product gives -1, the not-found index, and any other product is matched by
            // the overload that takes an id and a barcode.
            if (p == null) return -1;
            return FindExistingQueueIndex(p.Id, p.Barcode);
        }

        /// <summary>
        /// Focuses, selects and scrolls to a queue item given by its list index, and makes it the
        /// previewed item; an index outside the queue is ignored.
        /// </summary>
        private void FocusQueueRow(int index)
        {
            if (_viewQueue == null || index < 0 || index >= _queue.Count) return;

            int rowHandle = _viewQueue.GetRowHandle(index);
            // If the view cannot turn the list index into a row handle, the index itself is used
            // as the handle.
            if (rowHandle == DevExpress.XtraGrid.GridControl.InvalidRowHandle) rowHandle = index;

            // Clearing the selection first leaves this row as the only selected one.
            _viewQueue.ClearSelection();
            _viewQueue.FocusedRowHandle = rowHandle;
            _viewQueue.SelectRow(rowHandle);
            _viewQueue.MakeRowVisible(rowHandle);
            // _currentPreviewIndex is a list index into _queue, not a row handle, which is how
            // OnNewDesign and OnEditDesign read it.
            _currentPreviewIndex = index;
            UpdatePreview();
        }

        /// <summary>
        /// Returns false and changes nothing if the product is null, already queued, or would push
        /// a BK-2052 page past its limit.
        /// </summary>
        private bool AddToQueue(LocalProduct p, int quantity = 1, bool focusRow = true)
        {
            if (p == null) return false;
            if (IsProductInQueue(p)) return false;
            // Clamps the quantity to 1..999: 0 and -5 become 1, and 1500 becomes 999.
            int safeQuantity = Math.Max(1, Math.Min(quantity, 999));
            // The limit is checked with the clamped quantity, so the warning reports the number
            // that would actually be added.
            if (!CanAcceptBk2052AdditionalLabels(safeQuantity)) return false;
            var item = new ShelfLabelItem(p, safeQuantity);
            _queue.Add(item);
            // The lookup sets are rebuilt before focusing and refreshing, so later
            // IsProductInQueue checks already see the new item.
            RebuildQueuedProductCache();
            int index = _queue.Count - 1;
            if (focusRow) FocusQueueRow(index);
            else
            {
                // Without focusing, the preview still moves to the new item, but grid focus and
                // selection are left alone.
                _currentPreviewIndex = index;
                UpdatePreview();
            }
            UpdateQueueSummary();
            return true;
        }

        private bool CanAcceptBk2052AdditionalLabels(int additional)
        {
            // A zero or negative change, such as lowering a quantity, is always allowed, and
            // templates other than BK-2052 have no limit.
            if (additional <= 0) return true;
            if (!ReportDefinitionLocalService.IsBk2052Template(GetCurrentDesignFileName())) return true;

            // The total counts labels, not items, so quantities are summed. With a limit of 52, as
            // the warning states, quantities 30 and 20 give 50; adding 2 gives 52 and passes,
            // while adding 3 gives 53 and is refused.
            int currentTotal = _queue.Sum(x => x.Quantity);
            if (currentTotal + additional <= ReportDefinitionLocalService.Bk2052LabelsPerPage) return true;

            XtraMessageBox.Show(this,
                $"BK-2052 şablonunda bir A4 sayfasına en fazla 52 etiket yerleştirilebilir. Mevcut etiket sayısı: {currentTotal}. Eklenmek istenen: {additional}.",
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Checks edits to the queue grid's Quantity column against the BK-2052 page limit; edits
        /// to any other column are not checked here.
        /// </summary>
        private void QueueQuantity_ValidatingEditor(object sender, BaseContainerValidateEditorEventArgs e)
        {
            var view = sender as GridView;
            if (view == null || view.FocusedColumn == null) return;
            if (view.FocusedColumn.FieldName != "Quantity") return;

            int newQuantity;
            try
            {
                newQuantity = Convert.ToInt32(e.Value);
            }
            catch
            {
                // A value that cannot be converted to an integer leaves e.Valid untouched, so this
                // handler rejects nothing in that case.
                return;
            }

            var currentItem = view.GetFocusedRow() as ShelfLabelItem;
            if (currentItem == null) return;
            // Only the difference counts, because the current quantity is already in the total: 10
            // to 15 checks 5 more labels, while 15 to 10 gives -5 and is always accepted.
            int additional = newQuantity - currentItem.Quantity;
            if (!CanAcceptBk2052AdditionalLabels(additional))
                e.Valid = false;
        }

        private void RemoveSelectedQueueRow()
        {
            // A negative focused handle, meaning no data row is focused, makes RemoveQueueRowAt do
            // nothing.
            RemoveQueueRowAt(_viewQueue.FocusedRowHandle);
        }

        private void RemoveQueueRowAt(int rowHandle)
        {
            if (_viewQueue == null || rowHandle < 0) return;
            // The handle is resolved to its item and removed by reference, so removal does not
            // depend on the grid's row order.
            var rowObj = _viewQueue.GetRow(rowHandle) as ShelfLabelItem;
            if (rowObj != null)
            {
                _queue.Remove(rowObj);
                // Keeps the preview index inside the queue: removing an item from a queue of 3
                // while index 2 is previewed moves the preview to 1, and an empty queue gives 0.
                if (_currentPreviewIndex >= _queue.Count)
                {
                    _currentPreviewIndex = Math.Max(0, _queue.Count - 1);
                }
                RebuildQueuedProductCache();
                // The catalog is cleared and refreshed so the removed product loses its grey
                // styling and added status and can be selected again.
                _viewCatalog?.ClearSelection();
                _viewCatalog?.LayoutChanged();
                _gridCatalog?.RefreshDataSource();
                UpdateQueueSummary();
                UpdatePreview();
            }
        }

        private void ClearQueueWithConfirmation()
        {
            // An empty or null queue is left as it is without asking.
            if (_queue == null || _queue.Count == 0) return;
            var dr = XtraMessageBox.Show(
                this,
                "Yazdırılacak ürün listesindeki tüm ürünler silinecek. Devam etmek istiyor musunuz?",
                Text,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            // Any answer other than Yes keeps the queue unchanged.
            if (dr != DialogResult.Yes)
                return;

            _queue.Clear();
            _currentPreviewIndex = 0;
            RebuildQueuedProductCache();
            _viewCatalog?.ClearSelection();
            _viewCatalog?.LayoutChanged();
            _gridCatalog?.RefreshDataSource();
            UpdateQueueSummary();
            UpdatePreview();
        }

        /// <summary>
        /// Rebuilds both lookup sets from scratch. An item with a positive id goes only into the id
        /// set, and an item without one is keyed by its trimmed barcode, the same rule
        /// IsProductInQueue uses to look up.
        /// </summary>
        private void RebuildQueuedProductCache()
        {
            _queuedProductIds.Clear();
            _queuedBarcodes.Clear();

            if (_queue == null) return;
            for (int i = 0; i < _queue.Count; i++)
            {
                var item = _queue[i];
                if (item == null) continue;

                // The item's own Id wins; if it is 0 the product's Id is used, so item.Id 0 with
                // Product.Id 42 stores 42, and 0 means no id.
                long productId = item.Id > 0 ? item.Id : (item.Product != null ? item.Product.Id : 0L);
                if (productId > 0)
                    _queuedProductIds.Add(productId);
                else if (!string.IsNullOrWhiteSpace(item.Barcode))
                    _queuedBarcodes.Add(item.Barcode.Trim());
            }
        }

        private bool IsProductInQueue(LocalProduct p)
        {
            if (p == null) return false;
            // A product with a positive id is checked only against the id set, even when its
            // barcode matches an item that has no id.
            if (p.Id > 0) return _queuedProductIds.Contains(p.Id);
            // Barcodes are trimmed on both sides, so " 123 " matches a queued "123"; a blank
            // barcode with no id never matches.
            return !string.IsNullOrWhiteSpace(p.Barcode) && _queuedBarcodes.Contains(p.Barcode.Trim());
        }

        /// <summary>
        /// Same matching rule for callers that have only an id and a barcode rather than a
        /// LocalProduct.
        /// </summary>
        private bool IsProductInQueue(long productId, string barcode)
        {
            if (productId > 0) return _queuedProductIds.Contains(productId);
            return !string.IsNullOrWhiteSpace(barcode) && _queuedBarcodes.Contains(barcode.Trim());
        }

        private void ViewCatalog_CustomUnboundColumnData(object sender, CustomColumnDataEventArgs e)
        {
            // Fills the unbound StatusText column on get requests only: queued products show the
            // added marker, and all others show an empty string.
            if (e.Column != null && e.Column.FieldName == "StatusText" && e.IsGetData)
            {
                var p = e.Row as LocalProduct;
                e.Value = p != null && IsProductInQueue(p) ? "✓ Eklendi" : string.Empty;
            }
        }

        private void ViewCatalog_RowCellStyle(object sender, RowCellStyleEventArgs e)
        {
            // Negative handles are not data rows, so they get no styling.
            if (e.RowHandle < 0)
                return;
            var p = _viewCatalog.GetRow(e.RowHandle) as LocalProduct;

            // Queued products get grey cells so they stand out as already added.
            if (p != null && IsProductInQueue(p))
            {
                // Style cell as ADDED
                e.Appearance.BackColor = Color.FromArgb(245, 246, 248);
                e.Appearance.ForeColor = Color.FromArgb(156, 163, 175);
                
                // The status cell is drawn in green and bold, so the added marker stays visible
                // against the greyed row.
                if (e.Column != null && e.Column.FieldName == "StatusText")
                {
                    e.Appearance.ForeColor = Color.FromArgb(22, 163, 74);
                    // The cell's own font is used as the base, or the view's row font if the cell
                    // has none.
                    e.Appearance.Font = new Font(e.Appearance.Font ?? _viewCatalog.Appearance.Row.Font, FontStyle.Bold);
                }
            }
        }

        private void ViewCatalog_RowStyle(object sender, RowStyleEventArgs e)
        {
            if (e.RowHandle < 0)
                return;
            var p = _viewCatalog.GetRow(e.RowHandle) as LocalProduct;

            if (p != null && IsProductInQueue(p))
            {
                e.Appearance.BackColor = Color.FromArgb(245, 246, 248);
                e.Appearance.ForeColor = Color.FromArgb(156, 163, 175);
                // HighPriority lets this row appearance win over column appearances, so the grey
                // covers the whole row.
                e.HighPriority = true;
            }
        }

        /// <summary>
        /// For queued rows, draws a flat, inactive checkbox on a grey background in place of the
        /// row-selector checkbox, so the row looks like it cannot be selected.
        /// </summary>
        private void ViewCatalog_CustomDrawCell(object sender, RowCellCustomDrawEventArgs e)
        {
            if (e.RowHandle < 0)
                return;
            var p = _viewCatalog.GetRow(e.RowHandle) as LocalProduct;

            if (p != null && IsProductInQueue(p))
            {
                if (e.Column != null && e.Column.Name == "DX$CheckboxSelectorColumn")
                {
                    using (var brush = new SolidBrush(Color.FromArgb(245, 246, 248)))
                    {
                        e.Graphics.FillRectangle(brush, e.Bounds);
                    }

                    // Centres a 14-pixel box in the cell: a 40 × 20 cell gives offsets of 13 and
                    // 3.
                    int size = 14;
                    var cbRect = new Rectangle(
                        e.Bounds.X + (e.Bounds.Width - size) / 2,
                        e.Bounds.Y + (e.Bounds.Height - size) / 2,
                        size, size);

                    ControlPaint.DrawCheckBox(e.Graphics, cbRect, ButtonState.Flat | ButtonState.Inactive);
                    
                    // Handled stops the grid from painting its own checkbox over this one.
                    e.Handled = true;
                }
            }
        }

        private void ViewCatalog_SelectionChanging(object sender, DevExpress.Data.SelectionChangingEventArgs e)
        {
            // Only additions are cancelled, so queued rows can still be deselected.
            if (e.Action == CollectionChangeAction.Add)
            {
                var p = _viewCatalog.GetRow(e.ControllerRow) as LocalProduct;
                if (p != null && IsProductInQueue(p))
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Unselects any queued rows that end up selected anyway, which backs up the cancel in
        /// SelectionChanging.
        /// </summary>
        private void ViewCatalog_SelectionChanged(object sender, DevExpress.Data.SelectionChangedEventArgs e)
        {
            if (_suppressSelectionEvents)
                return;
            if (_viewCatalog == null) return;
            var selected = _viewCatalog.GetSelectedRows();
            if (selected == null || selected.Length == 0) return;

            var toUnselect = new System.Collections.Generic.List<int>();
            foreach (var handle in selected)
            {
                if (handle < 0) continue;
                var p = _viewCatalog.GetRow(handle) as LocalProduct;
                if (p != null && IsProductInQueue(p))
                {
                    toUnselect.Add(handle);
                }
            }

            if (toUnselect.Count > 0)
            {
                // The flag makes the SelectionChanged events raised by UnselectRow return early,
                // and the finally block resets it even if unselecting throws.
                _suppressSelectionEvents = true;
                try
                {
                    foreach (var handle in toUnselect)
                    {
                        _viewCatalog.UnselectRow(handle);
                    }
                }
                finally { _suppressSelectionEvents = false; }
            }
        }

        private void ViewCatalog_MouseDown(object sender, MouseEventArgs e)
        {
            if (_viewCatalog == null) return;
            GridHitInfo hit = _viewCatalog.CalcHitInfo(e.Location);
            if (hit.InRow && hit.RowHandle >= 0)
            {
                var p = _viewCatalog.GetRow(hit.RowHandle) as LocalProduct;
                if (p != null && IsProductInQueue(p))
                {
                    // Marks the mouse-down on a queued row's selector checkbox as handled, so a
                    // click there does not toggle its selection.
                    if (hit.Column != null && hit.Column.Name == "DX$CheckboxSelectorColumn")
                    {
                        DXMouseEventArgs.GetMouseArgs(e).Handled = true;
                    }
                }
            }
        }

        private void UpdateQueueSummary()
        {
            // Shows the number of distinct items and the total number of labels: quantities 2, 5
            // and 1 give 3 items and 8 labels.
            int totalLabels = _queue.Sum(x => x.Quantity);
            _lblQueueSummary.Text = $"{_queue.Count} farklı ürün · Toplam {totalLabels} adet etiket basılacak";
        }

        /// <summary>
        /// Loads the templates and adds their names to the combo box in list order, so the combo
        /// index equals the list index that GetCurrentTemplateItem relies on.
        /// </summary>
        private void LoadTemplates(string selectFileName = null)
        {
            try
            {
                _shelfTemplates = ReportDefinitionLocalService.GetShelfLabelTemplates()
                    ?? new List<ShelfLabelTemplateItem>();
            }
            catch (Exception ex)
            {
                // If loading fails, the list is left empty and a warning is shown; a null result
                // also gives an empty list, but without a warning.
                _shelfTemplates = new List<ShelfLabelTemplateItem>();
                XtraMessageBox.Show(this, "Şablon listesi yüklenirken hata oluştu:\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            _cboDesign.Properties.Items.Clear();
            int selectedIndex = 0;

            for (int i = 0; i < _shelfTemplates.Count; i++)
            {
                var template = _shelfTemplates[i];
                // The display name falls back to the file name, then to a generic label.
                string displayName = template.DisplayName ?? template.FileName ?? "Şablon";
                _cboDesign.Properties.Items.Add(displayName);

                // The requested file is matched ignoring case; without a match the first template
                // is selected.
                if (!string.IsNullOrWhiteSpace(selectFileName) &&
                    string.Equals(template.FileName, selectFileName, StringComparison.OrdinalIgnoreCase))
                {
                    selectedIndex = i;
                }
            }

            // With no templates, SelectedIndex is not set, and GetCurrentTemplateItem then returns
            // null.
            if (_cboDesign.Properties.Items.Count > 0)
                _cboDesign.SelectedIndex = selectedIndex;

            // The delete button depends on the selected template, so it is refreshed after every
            // reload.
            UpdateDeleteButtonState();
        }

        private ShelfLabelTemplateItem GetCurrentTemplateItem()
        {
            // Returns null when nothing is selected or the index is outside the template list.
            if (_cboDesign.SelectedIndex >= 0 && _cboDesign.SelectedIndex < _shelfTemplates.Count)
                return _shelfTemplates[_cboDesign.SelectedIndex];
            return null;
        }

        private string GetCurrentDesignFileName()
        {
            var template = GetCurrentTemplateItem();
            // With no selected template, the default file name is used, which is also the first
            // base option in OnNewDesign.
            return template != null ? template.FileName : "Raf_Etiketi.frx";
        }

        private void UpdateDeleteButtonState()
        {
            if (_btnDeleteDesign == null) return;
            var template = GetCurrentTemplateItem();
            // Default templates, marked by their own flag or by the service check, cannot be
            // deleted; with no template selected, the button stays enabled.
            bool isDefault = template != null && (template.IsDefault || ReportDefinitionLocalService.IsDefaultShelfLabelTemplate(template.FileName));
            _btnDeleteDesign.Enabled = !isDefault;
        }

        private void OnNewDesign()
        {
            // Builds a modal dialog in code to ask for a name and a base design; the using block
            // disposes it and its controls.
            using (var prompt = new XtraForm())
            {
                prompt.Text = "Yeni Raf Etiketi Şablonu Oluştur";
                prompt.StartPosition = FormStartPosition.CenterParent;
                prompt.ClientSize = new Size(460, 220);
                prompt.FormBorderStyle = FormBorderStyle.FixedDialog;
                prompt.MaximizeBox = false;
                prompt.MinimizeBox = false;
                prompt.ShowInTaskbar = false;
                prompt.BackColor = Color.White;

                var lblName = new LabelControl { Text = "Yeni Şablon Adı:", Location = new Point(20, 16) };
                lblName.Appearance.Font = new Font("Segoe UI Semibold", 9.5f);
                lblName.Appearance.Options.UseFont = true;
                var txtName = new TextEdit { Location = new Point(20, 38), Size = new Size(420, 26), Text = "Yeni Raf Etiketi" };
                txtName.Properties.Appearance.Font = new Font("Segoe UI", 9.5f);

                var lblBase = new LabelControl { Text = "Temel Alınacak Tasarım:", Location = new Point(20, 72) };
                lblBase.Appearance.Font = new Font("Segoe UI Semibold", 9.5f);
                lblBase.Appearance.Options.UseFont = true;
                var cboBaseTemplate = new ComboBoxEdit { Location = new Point(20, 94), Size = new Size(420, 26) };
                cboBaseTemplate.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
                cboBaseTemplate.Properties.Appearance.Font = new Font("Segoe UI", 9.5f);
                cboBaseTemplate.Properties.Items.Add("Yatay Standart (100 × 38 mm - Raf_Etiketi.frx)");
                cboBaseTemplate.Properties.Items.Add("Yatay Model (100 × 38 mm - YatayRaf.frx)");
                cboBaseTemplate.Properties.Items.Add("Dikey Model (38 × 100 mm - DikeyRaf.frx)");
                cboBaseTemplate.Properties.Items.Add("52'li A4 Model (46 × 21 mm - BK-2052.frx)");
                // This last option uses whichever design is selected when the dialog is confirmed.
                cboBaseTemplate.Properties.Items.Add("Mevcut Seçili Şablon (" + _cboDesign.Text + ")");
                cboBaseTemplate.SelectedIndex = 0;

                var btnCreate = new SimpleButton { Text = "Oluştur ve Tasarla", Location = new Point(210, 150), Size = new Size(130, 34), Cursor = Cursors.Hand };
                btnCreate.DialogResult = DialogResult.OK;
                btnCreate.Appearance.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
                btnCreate.Appearance.BackColor = Color.FromArgb(37, 99, 235);
                btnCreate.Appearance.ForeColor = Color.White;
                btnCreate.Appearance.Options.UseBackColor = true;
                btnCreate.Appearance.Options.UseForeColor = true;
                btnCreate.Appearance.Options.UseFont = true;

                var btnCancel = new SimpleButton { Text = "İptal", Location = new Point(350, 150), Size = new Size(90, 34), Cursor = Cursors.Hand };
                btnCancel.DialogResult = DialogResult.Cancel;
                btnCancel.Appearance.Font = new Font("Segoe UI", 9.5f);

                prompt.Controls.Add(lblName);
                prompt.Controls.Add(txtName);
                prompt.Controls.Add(lblBase);
                prompt.Controls.Add(cboBaseTemplate);
                prompt.Controls.Add(btnCreate);
                prompt.Controls.Add(btnCancel);
                prompt.AcceptButton = btnCreate;
                prompt.CancelButton = btnCancel;

                if (prompt.ShowDialog(this) != DialogResult.OK)
                    return;

                // The name is trimmed, and a blank name shows a warning without creating anything.
                string newName = (txtName.Text ?? "").Trim();
                if (string.IsNullOrEmpty(newName))
                {
                    XtraMessageBox.Show(this, "Lütfen geçerli bir şablon adı girin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The combo index picks the base file and must follow the order in which the items
                // were added above; index 0, or anything not matched, keeps Raf_Etiketi.frx.
                string baseFileName = "Raf_Etiketi.frx";
                if (cboBaseTemplate.SelectedIndex == 1) baseFileName = "YatayRaf.frx";
                else if (cboBaseTemplate.SelectedIndex == 2) baseFileName = "DikeyRaf.frx";
                else if (cboBaseTemplate.SelectedIndex == 3) baseFileName = "BK-2052.frx";
                else if (cboBaseTemplate.SelectedIndex == 4) baseFileName = GetCurrentDesignFileName();

                try
                {
                    var newTemplate = ReportDefinitionLocalService.CreateNewShelfLabelTemplate(newName, baseFileName);
                    // Reloading with the new file name selects the new template, so later design
                    // and preview calls use it.
                    LoadTemplates(newTemplate.FileName);

                    // The previewed queue item is passed to the designer only if the preview index
                    // is inside the queue; otherwise null is passed.
                    var currentProduct = (_queue.Count > 0 && _currentPreviewIndex >= 0 && _currentPreviewIndex < _queue.Count) ? _queue[_currentPreviewIndex] : null;
                    ReportDefinitionLocalService.OpenDesign(newTemplate.FileName, this, currentProduct);
                    // The preview is refreshed whatever the designer returns, unlike in
                    // OnEditDesign.
                    UpdatePreview();
                }
                catch (Exception ex)
                {
                    XtraMessageBox.Show(this, "Şablon oluşturulurken hata oluştu:\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void OnEditDesign()
        {
            // Opens the designer on the selected template, or the default file when nothing is
            // selected.
            string reportFileName = GetCurrentDesignFileName();
            var template = GetCurrentTemplateItem();
            string title = template != null ? template.DisplayName : "Etiket Tasarımı";
            var currentProduct = (_queue.Count > 0 && _currentPreviewIndex >= 0 && _currentPreviewIndex < _queue.Count) ? _queue[_currentPreviewIndex] : null;

            try
            {
                // Only when OpenDesign returns true is the list reloaded, with the same file
                // re-selected, and the preview refreshed.
                if (ReportDefinitionLocalService.OpenDesign(reportFileName, this, currentProduct))
                {
                    LoadTemplates(reportFileName);
                    UpdatePreview();
                }
            }
            catch (Exception ex)
            {
                // A failure to open the designer shows an error and leaves the template list and
                // preview unchanged.
                XtraMessageBox.Show(this, "Tasarım düzenleyicisi açılırken hata oluştu:\r\n" + ex.Message, "Tasarım Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
