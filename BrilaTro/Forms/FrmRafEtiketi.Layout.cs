/*
 * Sizes and places the right-hand panel's controls by hand, and builds the columns and behaviour
 * of two DevExpress grid views: a read-only catalog with checkbox row selection and an editable
 * label queue. AdaptLayoutProportions sets the right panel's width from the form's width, and
 * AdaptSettingsPanelHeight caps the settings panel's height. LayoutRightPanelControls then
 * positions controls from the panels' current client widths, so it should run after those sizes
 * are set. Every control reference may be null, and each step skips the controls that are missing.
 * In the queue view, quantity edits refresh the summary and preview, and clicks in the delete
 * column remove a row.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraLayout;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;

namespace BrilaTro.Forms
{
    /// <summary>
    /// Raf Etiketi tasarımı ve yazdırması.
    /// </summary>
    public sealed partial class FrmRafEtiketi : XtraForm
    {
        /// <summary>
        /// Gives the right panel about 42% of the form width, clamped so it is at least 460 px wide
        /// and, when space allows, leaves 420 px for the rest of the form.
        /// </summary>
        private void AdaptLayoutProportions()
        {
            // Returns early when the panel is not built yet or the form is disposed, so resize
            // calls made at those times do nothing.
            if (_pnlRight == null || IsDisposed)
                return;

            var formWidth = ClientSize.Width;
            // A zero client width, as a minimized form reports, would drive the clamp to its
            // minimum for no reason, so it is ignored.
            if (formWidth <= 0)
                return;

            var targetWidth = (int)Math.Round(formWidth * 0.42f);
            var minWidth = 460;
            // The upper bound never falls below minWidth, so the clamp on the next line cannot
            // invert when the form is narrow.
            var maxWidth = Math.Max(minWidth, formWidth - 420);
            // Example: formWidth 1400 gives target 588 and max 980, so 588 is applied; formWidth
            // 800 gives target 336 and max 460, so 460 is applied.
            var appliedWidth = Math.Max(minWidth, Math.Min(targetWidth, maxWidth));

            // Assigns only on a real change, so an unchanged width does not set the property
            // again.
            if (_pnlRight.Width != appliedWidth)
                _pnlRight.Width = appliedWidth;
        }

        /// <summary>
        /// Lays out fixed rows in the fields panel and the print bar, using a 12 px side padding
        /// and 8 px gaps; each row spans the usable width or splits it between buttons.
        /// </summary>
        private void LayoutRightPanelControls()
        {
            if (_pnlFields == null || _pnlPrintBar == null || IsDisposed)
                return;

            var fieldsPad = 12;
            var gap = 8;
            var fieldsWidth = _pnlFields.ClientSize.Width;
            // Before the fields panel has been sized, its width can be zero, so the settings
            // panel's width and then the right panel's width are used instead.
            if (fieldsWidth <= 0 && _pnlSettings != null) fieldsWidth = _pnlSettings.ClientSize.Width;
            if (fieldsWidth <= 0 && _pnlRight != null) fieldsWidth = _pnlRight.ClientSize.Width;
            var usableWidth = fieldsWidth - (fieldsPad * 2);
            // The 220 px floor keeps every computed button width positive; on a narrower panel,
            // controls run past the right edge instead.
            if (usableWidth < 220) usableWidth = 220;

            // Layout is suspended while many bounds change and resumed in finally, so an exception
            // cannot leave the panel suspended.
            _pnlFields.SuspendLayout();
            try
            {
                if (_lblDesign != null) _lblDesign.Location = new Point(fieldsPad, 8);
                if (_cboDesign != null)
                {
                    _cboDesign.Location = new Point(fieldsPad, 28);
                    _cboDesign.Size = new Size(usableWidth, 28);
                }

                // Three buttons share the row with two gaps, and the last one takes the rounding
                // remainder so the row ends flush. Example: usableWidth 300 gives 284, split as
                // 94, 94 and 96.
                var rowUsableWidth = usableWidth - (gap * 2);
                var designButtonWidth = rowUsableWidth / 3;
                var middleButtonWidth = rowUsableWidth / 3;
                var lastButtonWidth = rowUsableWidth - (designButtonWidth + middleButtonWidth);

                if (_btnNewDesign != null)
                {
                    _btnNewDesign.Location = new Point(fieldsPad, 62);
                    _btnNewDesign.Size = new Size(designButtonWidth, 30);
                }
                if (_btnEditDesign != null)
                {
                    _btnEditDesign.Location = new Point(fieldsPad + designButtonWidth + gap, 62);
                    _btnEditDesign.Size = new Size(middleButtonWidth, 30);
                }
                if (_btnSaveAsNewDesign != null)
                {
                    _btnSaveAsNewDesign.Location = new Point(fieldsPad + designButtonWidth + gap + middleButtonWidth + gap, 62);
                    _btnSaveAsNewDesign.Size = new Size(lastButtonWidth, 30);
                }

                // Two buttons with one gap, where the delete button absorbs the odd pixel.
                // Example: usableWidth 301 gives 293, split as 146 and 147.
                var addRemoveWidth = usableWidth - gap;
                var addButtonWidth = addRemoveWidth / 2;
                var deleteButtonWidth = addRemoveWidth - addButtonWidth;

                if (_btnAddDesign != null)
                {
                    _btnAddDesign.Location = new Point(fieldsPad, 98);
                    _btnAddDesign.Size = new Size(addButtonWidth, 30);
                }
                if (_btnDeleteDesign != null)
                {
                    _btnDeleteDesign.Location = new Point(fieldsPad + addButtonWidth + gap, 98);
                    _btnDeleteDesign.Size = new Size(deleteButtonWidth, 30);
                }

                if (_lblPrinter != null) _lblPrinter.Location = new Point(fieldsPad, 134);
                if (_cboPrinter != null)
                {
                    _cboPrinter.Location = new Point(fieldsPad, 154);
                    _cboPrinter.Size = new Size(usableWidth, 28);
                }

                // The orientation buttons use the same two-way split, with the second half taking
                // any remainder.
                var orientFullWidth = usableWidth - gap;
                var halfWidth = orientFullWidth / 2;
                var halfWidth2 = orientFullWidth - halfWidth;
                if (_btnOrientHorizontal != null)
                {
                    _btnOrientHorizontal.Location = new Point(fieldsPad, 188);
                    _btnOrientHorizontal.Size = new Size(halfWidth, 32);
                }
                if (_btnOrientVertical != null)
                {
                    _btnOrientVertical.Location = new Point(fieldsPad + halfWidth + gap, 188);
                    _btnOrientVertical.Size = new Size(halfWidth2, 32);
                }

                if (_btnSaveSettings != null)
                {
                    _btnSaveSettings.Location = new Point(fieldsPad, 226);
                    _btnSaveSettings.Size = new Size(usableWidth, 32);
                }

                // Horizontal scrolling is turned off, and the minimum scroll height of 266 covers
                // the save button's bottom edge (226 + 32) plus an 8 px margin. A vertical
                // scrollbar therefore appears only when the panel is shorter than that.
                _pnlFields.HorizontalScroll.Maximum = 0;
                _pnlFields.HorizontalScroll.Visible = false;
                _pnlFields.AutoScrollMinSize = new Size(0, 266);
            }
            finally
            {
                _pnlFields.ResumeLayout();
            }

            _pnlPrintBar.SuspendLayout();
            try
            {
                // The print bar is measured on its own with the same fallback chain, because its
                // width can differ from the fields panel's.
                var barWidth = _pnlPrintBar.ClientSize.Width;
                if (barWidth <= 0 && _pnlSettings != null) barWidth = _pnlSettings.ClientSize.Width;
                if (barWidth <= 0 && _pnlRight != null) barWidth = _pnlRight.ClientSize.Width;
                var barUsableWidth = barWidth - (fieldsPad * 2);
                if (barUsableWidth < 220) barUsableWidth = 220;

                // Print and PDF export split the first row; the close button spans the full width
                // on the row below.
                var printFullWidth = barUsableWidth - gap;
                var printHalfWidth = printFullWidth / 2;
                var printHalfWidth2 = printFullWidth - printHalfWidth;
                if (_btnPrint != null)
                {
                    _btnPrint.Location = new Point(fieldsPad, 8);
                    _btnPrint.Size = new Size(printHalfWidth, 44);
                }
                if (_btnExportPdf != null)
                {
                    _btnExportPdf.Location = new Point(fieldsPad + printHalfWidth + gap, 8);
                    _btnExportPdf.Size = new Size(printHalfWidth2, 44);
                }
                if (_btnClose != null)
                {
                    _btnClose.Location = new Point(fieldsPad, 58);
                    _btnClose.Size = new Size(barUsableWidth, 36);
                }
            }
            finally
            {
                _pnlPrintBar.ResumeLayout();
            }
        }

        /// <summary>
        /// Uses half the client height, but no less than 220 px, and never more than the 372 px the
        /// settings content needs. Example: height 600 gives 300, height 900 gives 372, and height
        /// 300 gives 220.
        /// </summary>
        private void AdaptSettingsPanelHeight()
        {
            if (_pnlSettings == null || IsDisposed)
                return;
            var requiredHeight = 372;
            var half = Math.Max(220, ClientSize.Height / 2);
            _pnlSettings.Height = Math.Min(requiredHeight, half);
        }

        /// <summary>
        /// Static, so it works only on the view passed in; it adds columns to the view without
        /// clearing existing ones. The field names must match properties of the rows bound to the
        /// grid.
        /// </summary>
        private static void ConfigureCatalogView(GridView view)
        {
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ShowIndicator = false;
            view.OptionsView.ColumnAutoWidth = true;
            view.OptionsBehavior.Editable = false;
            view.OptionsBehavior.AllowPixelScrolling = DevExpress.Utils.DefaultBoolean.True;
            // Checkbox selection, with a select-all box in the header, is the only way to pick
            // rows, because editing is off.
            view.OptionsSelection.MultiSelect = true;
            view.OptionsSelection.MultiSelectMode = GridMultiSelectMode.CheckBoxRowSelect;
            view.OptionsSelection.ShowCheckBoxSelectorInColumnHeader = DefaultBoolean.True;
            view.OptionsSelection.CheckBoxSelectorColumnWidth = 38;
            view.RowHeight = 32;
            view.Appearance.HeaderPanel.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
            view.Appearance.HeaderPanel.Options.UseFont = true;
            view.Appearance.Row.Font = new Font("Segoe UI", 9.5f);
            view.Appearance.Row.Options.UseFont = true;

            var nameCol = new GridColumn { FieldName = "Name", Caption = "Ürün Adı", Visible = true, VisibleIndex = 0, Width = 260, MinWidth = 130 };
            view.Columns.Add(nameCol);
            var barcodeCol = new GridColumn { FieldName = "Barcode", Caption = "Barkod", Visible = true, VisibleIndex = 1, Width = 110, MinWidth = 90 };
            view.Columns.Add(barcodeCol);
            var priceCol = new GridColumn { FieldName = "Price", Caption = "Fiyat", Visible = true, VisibleIndex = 2, Width = 80, MinWidth = 65 };
            priceCol.DisplayFormat.FormatType = FormatType.Numeric;
            // "n2" shows two decimal places and follows the current culture's separators.
            priceCol.DisplayFormat.FormatString = "n2";
            priceCol.AppearanceCell.ForeColor = Color.FromArgb(29, 78, 216);
            priceCol.AppearanceCell.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
            priceCol.AppearanceCell.Options.UseForeColor = true;
            priceCol.AppearanceCell.Options.UseFont = true;
            view.Columns.Add(priceCol);
            var unitCol = new GridColumn { FieldName = "Unit", Caption = "Birim", Visible = true, VisibleIndex = 3, Width = 60, MinWidth = 45 };
            view.Columns.Add(unitCol);
            var codeCol = new GridColumn { FieldName = "Code", Caption = "Ürün Kodu", Visible = true, VisibleIndex = 4, Width = 80, MinWidth = 65 };
            view.Columns.Add(codeCol);
            // Because UnboundType is set, the grid treats Durum as an unbound string column, so
            // its text comes from the view's unbound data handling rather than from the bound
            // rows.
            var stateCol = new GridColumn { FieldName = "StatusText", Caption = "Durum", UnboundType = DevExpress.Data.UnboundColumnType.String, Visible = true, VisibleIndex = 5, Width = 85, MinWidth = 70, MaxWidth = 95 };
            stateCol.OptionsColumn.AllowEdit = false;
            stateCol.OptionsColumn.ReadOnly = true;
            stateCol.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            stateCol.AppearanceCell.Options.UseTextOptions = true;
            stateCol.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            stateCol.AppearanceHeader.Options.UseTextOptions = true;
            view.Columns.Add(stateCol);
        }

        /// <summary>
        /// Instance method, because it registers the spin editor with _gridQueue and hooks handlers
        /// on this form; _gridQueue must already exist and be the grid that hosts this view.
        /// </summary>
        private void ConfigureQueueView(GridView view)
        {
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ShowIndicator = false;
            view.OptionsView.ColumnAutoWidth = true;
            // The view is editable, but every column except Quantity sets AllowEdit to false, so
            // only the label count can be changed in place.
            view.OptionsBehavior.Editable = true;
            view.RowHeight = 42;
            view.Appearance.HeaderPanel.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
            view.Appearance.HeaderPanel.Options.UseFont = true;
            view.Appearance.Row.Font = new Font("Segoe UI", 9.5f);
            view.Appearance.Row.Options.UseFont = true;

            var nameCol = new GridColumn { FieldName = "Name", Caption = "Ürün Adı", Visible = true, VisibleIndex = 0, Width = 230, MinWidth = 130 };
            nameCol.OptionsColumn.AllowEdit = false;
            view.Columns.Add(nameCol);
            var barcodeCol = new GridColumn { FieldName = "Barcode", Caption = "Barkod", Visible = true, VisibleIndex = 1, Width = 110, MinWidth = 90 };
            barcodeCol.OptionsColumn.AllowEdit = false;
            view.Columns.Add(barcodeCol);
            var codeCol = new GridColumn { FieldName = "Code", Caption = "Ürün Kodu", Visible = true, VisibleIndex = 2, Width = 75, MinWidth = 65 };
            codeCol.OptionsColumn.AllowEdit = false;
            view.Columns.Add(codeCol);
            var priceCol = new GridColumn { FieldName = "Price", Caption = "Fiyat", Visible = true, VisibleIndex = 3, Width = 75, MinWidth = 65 };
            priceCol.DisplayFormat.FormatType = FormatType.Numeric;
            priceCol.DisplayFormat.FormatString = "n2";
            priceCol.OptionsColumn.AllowEdit = false;
            view.Columns.Add(priceCol);
            var unitCol = new GridColumn { FieldName = "Unit", Caption = "Birim", Visible = true, VisibleIndex = 4, Width = 55, MinWidth = 45 };
            unitCol.OptionsColumn.AllowEdit = false;
            view.Columns.Add(unitCol);
            var quantityCol = new GridColumn { FieldName = "Quantity", Caption = "Etiket Adedi", Visible = true, VisibleIndex = 5, Width = 85, MinWidth = 75 };
            // The spin editor allows only whole numbers from 1 to 999.
            var quantityEditor = new RepositoryItemSpinEdit
            {
                MinValue = 1,
                MaxValue = 999,
                IsFloatValue = false
            };
            // The editor is registered in the grid's repository so the grid holds it alongside the
            // column that uses it.
            _gridQueue.RepositoryItems.Add(quantityEditor);
            quantityCol.ColumnEdit = quantityEditor;
            view.Columns.Add(quantityCol);

            view.ValidatingEditor += QueueQuantity_ValidatingEditor;
            // After a quantity value is committed, the totals are refreshed first and the preview
            // second; other columns cannot change, so they are ignored.
            view.CellValueChanged += (s, e) =>
            {
                if (e.Column != null && e.Column.FieldName == "Quantity")
                {
                    UpdateQueueSummary();
                    UpdatePreview();
                }
            };

            var deleteCol = new GridColumn
            {
                FieldName = "DeleteText",
                Caption = "Sil",
                Visible = true,
                VisibleIndex = 6,
                Width = 48,
                MinWidth = 44,
                MaxWidth = 55
            };
            // The delete column is not editable, so a click raises RowCellClick below without
            // opening an in-cell editor.
            deleteCol.OptionsColumn.AllowEdit = false;
            deleteCol.AppearanceCell.Font = new Font("Segoe UI", 16f, FontStyle.Bold);
            deleteCol.AppearanceCell.ForeColor = Color.FromArgb(220, 38, 38);
            deleteCol.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;
            deleteCol.AppearanceCell.TextOptions.VAlignment = VertAlignment.Center;
            deleteCol.AppearanceCell.Options.UseFont = true;
            deleteCol.AppearanceCell.Options.UseForeColor = true;
            deleteCol.AppearanceCell.Options.UseTextOptions = true;
            view.Columns.Add(deleteCol);

            // A click on the delete cell removes that row straight away; clicks on other columns
            // are ignored.
            view.RowCellClick += (s, e) =>
            {
                if (e.Column != null && e.Column.FieldName == "DeleteText")
                {
                    // The clicked row's handle is passed on as the position that RemoveQueueRowAt
                    // receives.
                    var dataRowIndex = e.RowHandle;
                    RemoveQueueRowAt(dataRowIndex);
                }
            };
        }
    }
}
