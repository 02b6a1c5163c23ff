/*
 * Filters the product catalog grid by a search term, edits one product's sale price through a
 * modal keypad dialog, and moves catalog rows into _queue. ApplyCatalogFilter rebuilds the grid's
 * data source from _catalog. A click on a row's Price cell opens ShowPriceEditor, which builds the
 * dialog with BuildPriceEditorDialog, parses the closed dialog's text with TryParsePriceInput and
 * saves through _productSvc. A saved price is copied onto the catalog product and onto every
 * queued item with the same product Id before both grids and the preview refresh. Queue additions
 * map rows to _catalog instances and drop duplicates before calling AddToQueue.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Mask;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    public sealed partial class FrmRafEtiketi : DevExpress.XtraEditors.XtraForm
    {
        private void ApplyCatalogFilter()
        {
            // Returns quietly if the grid view does not exist yet, so this can run before the view
            // is set up.
            if (_viewCatalog == null) return;
            var rawKw = (_txtSearch?.Text ?? string.Empty).Trim();
            // Matching ignores case on both sides because the keyword and each field are lowered
            // with the invariant culture. An empty or whitespace-only box skips the filter and
            // lists every non-null product.
            var kw = rawKw.ToLowerInvariant();
            var rows = _catalog.Where(p => p != null);
            if (kw.Length > 0)
            {
                // A product matches when the keyword appears anywhere in its name, barcode or
                // code. For example, "123" finds a barcode "8690123..." as well as a code "A123".
                // Null fields count as empty strings.
                rows = rows.Where(p =>
                    (p.Name    ?? string.Empty).ToLowerInvariant().Contains(kw) ||
                    (p.Barcode ?? string.Empty).ToLowerInvariant().Contains(kw) ||
                    (p.Code    ?? string.Empty).ToLowerInvariant().Contains(kw));
            }

            // Keeps the first product for each Id, in catalog order, and shows at most 250 rows.
            // This cap holds even with no keyword, so products past the 250th are reachable only
            // by searching.
            var list = rows.GroupBy(p => p.Id).Select(g => g.First()).Take(250).ToList();
            _gridCatalog.DataSource = list;
            // Runs after the data source swap so the queued-product cache matches the rows now on
            // screen.
            RebuildQueuedProductCache();
            // Clears the selection so rows picked under the old filter are not carried over to the
            // new row set.
            _viewCatalog.ClearSelection();
            _viewCatalog.LayoutChanged();
        }

        private void RefreshCatalogForCurrentSearch()
        {
            // Stops any pending debounce tick so the filter does not run a second time after this
            // direct call.
            _searchDebounceTimer?.Stop();
            ApplyCatalogFilter();
        }

        /// <summary>
        /// Returns the _catalog instance with the same Id when one exists, and otherwise the row
        /// object itself. Callers then queue and edit the catalog's own object. Null in gives null
        /// out.
        /// </summary>
        private LocalProduct ResolveCatalogProduct(LocalProduct rowProduct)
        {
            if (rowProduct == null)
                return null;

            return _catalog.FirstOrDefault(p => p != null && p.Id == rowProduct.Id) ?? rowProduct;
        }

        private void ViewCatalog_RowCellClick(object sender, RowCellClickEventArgs e)
        {
            // Negative row handles are not data rows, and a null column means no cell was hit.
            // Both are ignored.
            if (e.Column == null || e.RowHandle < 0)
                return;

            var row = _viewCatalog.GetRow(e.RowHandle) as LocalProduct;
            // Products already in the queue are not edited from the catalog. Their Price clicks do
            // nothing.
            if (row != null && IsProductInQueue(row))
                return;

            if (e.Column.FieldName == "Price" && row != null)
                ShowPriceEditor(row);
        }

        private void ShowPriceEditor(LocalProduct product)
        {
            if (product == null) return;

            decimal newPrice;
            bool saved;

            // Reads the input's text inside the using block because the dialog and its controls
            // are disposed when the block ends.
            using (var dlg = BuildPriceEditorDialog(product, out TextEdit priceInput))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;

                // Zero, negative and unparsable prices are refused after the dialog has closed.
                // The warning ends the edit and nothing is saved, so the user must open the editor
                // again.
                if (!TryParsePriceInput(priceInput.Text, out newPrice) || newPrice <= 0m)
                {
                    XtraMessageBox.Show(this, "Geçerli bir satış fiyatı girin.", Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // A thrown exception and a false result are reported separately. In both cases the
            // in-memory product and queue stay unchanged.
            try
            {
                saved = _productSvc.TryUpdateProductForCloudSync(product.Id, price: newPrice);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this,
                    "Fiyat kaydedilirken hata oluştu:\r\n" + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (!saved)
            {
                XtraMessageBox.Show(this, "Ürün fiyatı güncellenemedi.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Memory is updated only after the service reports success, so the grid never shows a
            // price that was not saved. PriceDate is stored as text in day.month.year form, for
            // example "05.03.2024".
            product.Price     = newPrice;
            product.PriceDate = DateTime.Now.ToString("dd.MM.yyyy");
            _gridCatalog.RefreshDataSource();

            // Queue items keep their own Price and PriceDate, so each item for the same product Id
            // gets the new values copied in. Items with a null Product are skipped.
            foreach (var item in _queue)
            {
                if (item.Product != null && item.Product.Id == product.Id)
                {
                    item.Price     = newPrice;
                    item.PriceDate = product.PriceDate;
                }
            }

            _gridQueue.RefreshDataSource();
            // Refreshes the preview after the queue items change, so it shows the new price.
            UpdatePreview();

            XtraMessageBox.Show(this, "Ürün fiyatı güncellendi.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static bool TryParsePriceInput(string text, out decimal value)
        {
            value = 0m;
            // Removes the currency sign and every space, including spaces inside the number,
            // before the separators are checked.
            var t = (text ?? string.Empty).Replace("₺", string.Empty).Replace(" ", string.Empty).Trim();
            if (t.Length == 0) return false;

            int lastCom = t.LastIndexOf(',');
            int lastDot = t.LastIndexOf('.');

            // With both a comma and a dot present, dots are taken as group separators and removed.
            // For example, "1.234,50" becomes "1234,50".
            if (lastCom >= 0 && lastDot >= 0)
            {
                t = t.Replace(".", string.Empty);
            }
            else if (lastDot >= 0)
            {
                // A lone dot is taken as the decimal separator and turned into a comma. For
                // example, "12.5" becomes "12,5", while "12,5" is left as it is.
                t = t.Replace('.', ',');
            }

            // NumberStyles.Number allows a leading sign, surrounding whitespace and group
            // separators under ShelfLabelItem.TrCulture. A false result leaves value at zero.
            return decimal.TryParse(t, NumberStyles.Number, ShelfLabelItem.TrCulture, out value);
        }

        private XtraForm BuildPriceEditorDialog(LocalProduct product, out TextEdit priceInputResult)
        {
            // A local copy: the lambdas below may not capture the out parameter.
            TextEdit priceInput;
            var culture = ShelfLabelItem.TrCulture;

            // The dialog is built in code each time and returned to the caller, which shows and
            // disposes it. KeyPreview lets the form's KeyDown handler see Escape before child
            // controls do.
            var dlg = new XtraForm
            {
                Text            = "Ürün Fiyatı Güncelle",
                StartPosition   = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox     = false,
                MinimizeBox     = false,
                ShowInTaskbar   = false,
                AutoScaleMode   = AutoScaleMode.Dpi,
                AutoScaleDimensions = new SizeF(96f, 96f),
                ClientSize      = new Size(384, 560),
                BackColor       = Color.White,
                KeyPreview      = true
            };

            // Six rows, top to bottom: title, product name, barcode with current price, a fixed
            // 60-pixel price box, the keypad taking all leftover height, and the button row.
            var layout = new TableLayoutPanel
            {
                Dock        = DockStyle.Fill,
                ColumnCount = 1,
                RowCount    = 6,
                Padding     = new Padding(20, 16, 20, 16),
                BackColor   = Color.White
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var lblTitle = new LabelControl
            {
                Text           = "ÜRÜN FİYATI GÜNCELLE",
                AutoSizeMode   = LabelAutoSizeMode.Horizontal,
                Margin         = new Padding(0, 0, 0, 8)
            };
            lblTitle.Appearance.Font       = new Font("Segoe UI Semibold", 13f, FontStyle.Bold);
            lblTitle.Appearance.ForeColor  = Color.FromArgb(30, 41, 59);
            lblTitle.Appearance.Options.UseFont      = true;
            lblTitle.Appearance.Options.UseForeColor = true;

            // The name fills its row at a fixed height, and character trimming cuts long names
            // instead of widening the dialog.
            var lblName = new LabelControl
            {
                Text        = product.Name ?? string.Empty,
                Dock        = DockStyle.Fill,
                AutoSizeMode = LabelAutoSizeMode.None,
                Height      = 24,
                Margin      = new Padding(0, 0, 0, 2)
            };
            lblName.Appearance.Font       = new Font("Segoe UI Semibold", 11.5f, FontStyle.Bold);
            lblName.Appearance.ForeColor  = Color.FromArgb(15, 23, 42);
            lblName.Appearance.Options.UseFont      = true;
            lblName.Appearance.Options.UseForeColor = true;
            lblName.Appearance.TextOptions.Trimming = Trimming.Character;
            lblName.Appearance.Options.UseTextOptions = true;

            // A blank barcode is shown as a dash. The current price is shown with two decimals and
            // group separators in the same culture the parser uses.
            var lblBarcode = new LabelControl
            {
                Text        = $"Barkod: {(string.IsNullOrWhiteSpace(product.Barcode) ? "—" : product.Barcode)}    ·    " +
                              $"Mevcut Fiyat: ₺{product.Price.ToString("N2", culture)}",
                AutoSizeMode = LabelAutoSizeMode.Horizontal,
                Margin      = new Padding(0, 0, 0, 10)
            };
            lblBarcode.Appearance.Font      = new Font("Segoe UI", 9.5f);
            lblBarcode.Appearance.ForeColor = Color.FromArgb(100, 116, 139);
            lblBarcode.Appearance.Options.UseFont      = true;
            lblBarcode.Appearance.Options.UseForeColor = true;

            var priceBox = new PanelControl
            {
                Dock        = DockStyle.Fill,
                Margin      = new Padding(0, 0, 0, 10),
                BorderStyle = BorderStyles.Simple
            };
            priceBox.LookAndFeel.UseDefaultLookAndFeel = false;
            priceBox.LookAndFeel.Style                 = LookAndFeelStyle.Flat;
            priceBox.Appearance.BackColor              = Color.FromArgb(248, 250, 252);
            priceBox.Appearance.BorderColor            = Color.FromArgb(203, 213, 225);
            priceBox.Appearance.Options.UseBackColor   = true;
            priceBox.Appearance.Options.UseBorderColor = true;

            var lblCurrency = new LabelControl
            {
                Text = "₺",
                Dock = DockStyle.Left,
                Width = 34,
                AutoSizeMode = LabelAutoSizeMode.None
            };
            lblCurrency.Appearance.Font      = new Font("Segoe UI Semibold", 15f, FontStyle.Bold);
            lblCurrency.Appearance.ForeColor = Color.FromArgb(100, 116, 139);
            lblCurrency.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
            lblCurrency.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            lblCurrency.Appearance.Options.UseFont        = true;
            lblCurrency.Appearance.Options.UseForeColor   = true;
            lblCurrency.Appearance.Options.UseTextOptions = true;

            // Starts the typing state from the current price with two decimals. replaceOnNext
            // starts as true.
            var inputState = new PriceEditorInputState
            {
                rawText       = product.Price.ToString("0.00", culture),
                replaceOnNext = true
            };

            // Shows the same text the state starts from, so the box and inputState.rawText agree
            // when the dialog opens.
            priceInput = new TextEdit
            {
                Dock = DockStyle.Fill,
                Text = inputState.rawText
            };

            priceInput.Properties.BorderStyle = BorderStyles.NoBorder;
            // No mask is used. Every keystroke goes through the handlers below, and the final text
            // is checked only by TryParsePriceInput.
            priceInput.Properties.Mask.MaskType = MaskType.None;
            priceInput.Properties.Mask.UseMaskAsDisplayFormat = false;
            priceInput.Properties.AllowNullInput = DefaultBoolean.True;
            priceInput.Properties.Appearance.BackColor = Color.FromArgb(248, 250, 252);
            priceInput.Properties.Appearance.Font      = new Font("Segoe UI Semibold", 19f, FontStyle.Bold);
            priceInput.Properties.Appearance.ForeColor = Color.FromArgb(15, 23, 42);
            priceInput.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            priceInput.Properties.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            priceInput.Properties.Appearance.Options.UseBackColor   = true;
            priceInput.Properties.Appearance.Options.UseFont        = true;
            priceInput.Properties.Appearance.Options.UseForeColor   = true;
            priceInput.Properties.Appearance.Options.UseTextOptions = true;

            priceBox.Controls.Add(priceInput);
            // Added after the input so the left-docked currency label takes its width first and
            // the filled input gets the remaining space.
            priceBox.Controls.Add(lblCurrency);
            inputState.input = priceInput;
            // Each time focus enters the box, the state restarts from whatever text is shown and
            // sets replaceOnNext back to true.
            priceInput.Enter += (s, e) =>
            {
                inputState.rawText = (priceInput.Text ?? string.Empty);
                inputState.replaceOnNext = true;
            };

            // Keys that KeyDown suppresses never raise KeyPress. This handler covers characters
            // that reach it some other way, such as digits typed with a modifier held. Control
            // characters other than backspace pass through untouched.
            priceInput.KeyPress += (s, e) =>
            {
                char c = e.KeyChar;
                if (char.IsControl(c) && c != '\b')
                    return;
                if (char.IsDigit(c))
                {
                    e.Handled = true;
                    inputState.AppendDigit(c);
                    return;
                }
                // A separator refused by TryAppendDecimal falls through to the final line and is
                // swallowed. Every other printable character is also discarded, so the box never
                // receives text directly.
                if ((c == '.' || c == ',') && inputState.TryAppendDecimal())
                {
                    e.Handled = true;
                    return;
                }
                if (c == '\b')
                {
                    e.Handled = true;
                    inputState.DeleteLastChar();
                    return;
                }
                e.Handled = true;
            };

            // Handles digits, numpad digits, backspace and separator keys before KeyPress runs. It
            // suppresses each of them so the TextEdit never inserts the character itself, and only
            // the state changes the text.
            priceInput.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Back)
                {
                    e.SuppressKeyPress = true;
                    inputState.DeleteLastChar();
                    return;
                }
                // Top-row digits count only with no modifier, so Shift or Ctrl combinations go on
                // to KeyPress or default handling.
                if (e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9 && e.Modifiers == Keys.None)
                {
                    e.SuppressKeyPress = true;
                    inputState.AppendDigit((char)('0' + (e.KeyCode - Keys.D0)));
                    return;
                }
                if (e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9)
                {
                    e.SuppressKeyPress = true;
                    inputState.AppendDigit((char)('0' + (e.KeyCode - Keys.NumPad0)));
                    return;
                }
                // Covers the main period key, the numpad decimal key and the comma key. Both
                // branches suppress the key, so it is blocked whether or not the state accepts a
                // separator.
                if (e.KeyCode == Keys.OemPeriod || e.KeyCode == Keys.Decimal || e.KeyCode == Keys.Oemcomma)
                {
                    if (inputState.TryAppendDecimal())
                        e.SuppressKeyPress = true;
                    else
                        e.SuppressKeyPress = true;
                    return;
                }
                // Suppresses the key press for Enter so no character is typed into the price box.
                if (e.KeyCode == Keys.Return)
                    e.SuppressKeyPress = true;
            };

            // A 3 by 4 grid of equal cells. The twelve labels below fill it row by row: 1-2-3,
            // 4-5-6, 7-8-9, then comma, zero and backspace.
            var numPanel = new TableLayoutPanel
            {
                Dock        = DockStyle.Fill,
                ColumnCount = 3,
                RowCount    = 4,
                Margin      = new Padding(0, 0, 0, 10),
                Padding     = Padding.Empty,
                BackColor   = Color.White
            };
            for (int c = 0; c < 3; c++)
                numPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            for (int r = 0; r < 4; r++)
                numPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));

            string[] keyLabels = { "1", "2", "3", "4", "5", "6", "7", "8", "9", ",", "0", "⌫" };
            foreach (var lbl in keyLabels)
            {
                // Gives each click handler its own copy of the label to compare against.
                string captured = lbl;
                var btn = new SimpleButton
                {
                    Text      = captured,
                    Dock      = DockStyle.Fill,
                    Margin    = new Padding(3),
                    TabStop   = false,
                    Cursor    = Cursors.Hand
                };
                btn.LookAndFeel.UseDefaultLookAndFeel = false;
                btn.LookAndFeel.Style = LookAndFeelStyle.Flat;
                btn.Appearance.Font      = new Font("Segoe UI Semibold", 16f, FontStyle.Bold);
                btn.Appearance.BackColor = Color.FromArgb(241, 245, 249);
                btn.Appearance.ForeColor = Color.FromArgb(30, 41, 59);
                btn.Appearance.BorderColor = Color.FromArgb(226, 232, 240);
                btn.Appearance.Options.UseBackColor   = true;
                btn.Appearance.Options.UseForeColor   = true;
                btn.Appearance.Options.UseBorderColor = true;
                btn.Appearance.Options.UseFont        = true;
                btn.AppearanceHovered.BackColor = Color.FromArgb(226, 232, 240);
                btn.AppearanceHovered.Options.UseBackColor = true;
                btn.AppearancePressed.BackColor = Color.FromArgb(203, 213, 225);
                btn.AppearancePressed.Options.UseBackColor = true;

                btn.Click += (s, e) =>
                {
                    // Focuses the input first so later keyboard typing continues in the box after
                    // a keypad click.
                    priceInput.Focus();
                    if (captured == "⌫")
                        inputState.DeleteLastChar();
                    else if (captured == ",")
                    {
                        // Unlike the keyboard path, a refused separator from the keypad also sets
                        // replaceOnNext to false.
                        if (!inputState.TryAppendDecimal())
                            inputState.replaceOnNext = false;
                    }
                    else
                        inputState.AppendDigit(captured[0]);
                };

                numPanel.Controls.Add(btn);
            }

            var btnRow = new TableLayoutPanel
            {
                Dock        = DockStyle.Fill,
                Height      = 42,
                ColumnCount = 2,
                RowCount    = 1,
                Margin      = Padding.Empty,
                Padding     = Padding.Empty
            };
            btnRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            btnRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            btnRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var cancelBtn = new SimpleButton
            {
                Text         = "İptal",
                Dock         = DockStyle.Fill,
                Margin       = new Padding(0, 0, 5, 0),
                DialogResult = DialogResult.Cancel,
                Cursor       = Cursors.Hand
            };
            cancelBtn.LookAndFeel.UseDefaultLookAndFeel = false;
            cancelBtn.LookAndFeel.Style = LookAndFeelStyle.Flat;
            cancelBtn.Appearance.Font      = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold);
            cancelBtn.Appearance.BackColor = Color.FromArgb(241, 245, 249);
            cancelBtn.Appearance.ForeColor = Color.FromArgb(51, 65, 85);
            cancelBtn.Appearance.BorderColor = Color.FromArgb(203, 213, 225);
            cancelBtn.Appearance.Options.UseBackColor   = true;
            cancelBtn.Appearance.Options.UseForeColor   = true;
            cancelBtn.Appearance.Options.UseBorderColor = true;
            cancelBtn.Appearance.Options.UseFont        = true;
            cancelBtn.AppearanceHovered.BackColor = Color.FromArgb(226, 232, 240);
            cancelBtn.AppearanceHovered.Options.UseBackColor = true;

            var saveBtn = new SimpleButton
            {
                Text   = "Fiyatı Kaydet",
                Dock   = DockStyle.Fill,
                Margin = new Padding(5, 0, 0, 0),
                Cursor = Cursors.Hand
            };
            saveBtn.LookAndFeel.UseDefaultLookAndFeel = false;
            saveBtn.LookAndFeel.Style = LookAndFeelStyle.Flat;
            saveBtn.Appearance.Font      = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold);
            saveBtn.Appearance.BackColor = Color.FromArgb(22, 163, 74);
            saveBtn.Appearance.ForeColor = Color.White;
            saveBtn.Appearance.BorderColor = Color.FromArgb(21, 128, 61);
            saveBtn.Appearance.Options.UseBackColor   = true;
            saveBtn.Appearance.Options.UseForeColor   = true;
            saveBtn.Appearance.Options.UseBorderColor = true;
            saveBtn.Appearance.Options.UseFont        = true;

            saveBtn.AppearanceHovered.BackColor = Color.FromArgb(21, 128, 61);
            saveBtn.AppearanceHovered.Options.UseBackColor = true;

            // Sets OK and closes without parsing the price. Parsing happens in ShowPriceEditor
            // after the dialog returns. If WriteValue or the text update throws, a warning is
            // shown and the dialog stays open.
            saveBtn.Click += (s, e) =>
            {
                try
                {
                    priceInput.WriteValue();
                    priceInput.Text = (priceInput.Text ?? string.Empty).Trim();
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                }
                catch
                {
                    XtraMessageBox.Show(dlg, "Geçerli bir satış fiyatı girin.",
                        dlg.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };

            btnRow.Controls.Add(cancelBtn, 0, 0);
            btnRow.Controls.Add(saveBtn,  1, 0);

            layout.Controls.Add(lblTitle,   0, 0);
            layout.Controls.Add(lblName,    0, 1);
            layout.Controls.Add(lblBarcode, 0, 2);
            layout.Controls.Add(priceBox,   0, 3);
            layout.Controls.Add(numPanel,   0, 4);
            layout.Controls.Add(btnRow,     0, 5);

            dlg.Controls.Add(layout);
            // Enter on the form presses Save and Escape presses Cancel. The cancel button's own
            // DialogResult closes the dialog with Cancel.
            dlg.AcceptButton = saveBtn;
            dlg.CancelButton = cancelBtn;

            // A second Escape route through KeyPreview. It closes with Cancel even when a focused
            // child control would otherwise consume the key.
            dlg.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    e.SuppressKeyPress = true;
                    dlg.DialogResult   = DialogResult.Cancel;
                    dlg.Close();
                }
            };

            // Select runs once the dialog is visible, because a control on a form that is not
            // shown yet cannot take focus.
            dlg.Shown += (s, e) => priceInput.Select();

            priceInputResult = priceInput;
            return dlg;
        }
        /// <summary>
        /// Single mode adds only the focused row. Bulk mode adds every selected row and falls back
        /// to the focused row when nothing is selected. Products already queued are skipped in both
        /// modes.
        /// </summary>
        private void AddSelectedCatalogRowsToQueue(bool isBulkButtonClick = false)
        {
            if (_viewCatalog == null) return;

            var toAdd = new List<LocalProduct>();

            if (!isBulkButtonClick)
            {
                var row = ResolveCatalogProduct(_viewCatalog.GetFocusedRow() as LocalProduct);
                if (row != null && !IsProductInQueue(row))
                    toAdd.Add(row);
            }
            else
            {
                var indices = _viewCatalog.GetSelectedRows();

                if (indices == null || indices.Length == 0)
                {
                    var row = ResolveCatalogProduct(_viewCatalog.GetFocusedRow() as LocalProduct);
                    if (row != null && !IsProductInQueue(row))
                        toAdd.Add(row);
                }
                else
                {
                    foreach (var rowIdx in indices)
                    {
                        // Negative handles in the selection are not data rows and are skipped.
                        if (rowIdx < 0) continue;
                        if (_viewCatalog.GetRow(rowIdx) is LocalProduct p)
                        {
                            var resolved = ResolveCatalogProduct(p);
                            if (resolved != null && !IsProductInQueue(resolved))
                                toAdd.Add(resolved);
                        }
                    }
                }
            }

            // In bulk mode, the selection is cleared even when nothing could be added. In single
            // mode it is left as it was.
            if (toAdd.Count == 0)
            {
                if (isBulkButtonClick)
                    _viewCatalog.ClearSelection();
                return;
            }

            // Removes duplicates within this batch. Products with a positive Id are keyed by Id,
            // those without one by barcode ignoring case, and products with neither are always
            // kept. The queue check is repeated here for each product.
            var distinctToAdd = new List<LocalProduct>();
            var seenIds       = new HashSet<long>();
            var seenBarcodes  = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var product in toAdd)
            {
                if (product == null)
                    continue;
                if (IsProductInQueue(product))
                    continue;

                if (product.Id > 0)
                {
                    if (!seenIds.Add(product.Id))
                        continue;
                }
                else if (!string.IsNullOrWhiteSpace(product.Barcode))
                {
                    if (!seenBarcodes.Add(product.Barcode))
                        continue;
                }

                distinctToAdd.Add(product);
            }

            if (distinctToAdd.Count == 0)
            {
                if (isBulkButtonClick)
                    _viewCatalog.ClearSelection();
                return;
            }

            // When this check refuses the batch size, the method returns before anything is added
            // and leaves the selection in place.
            if (!CanAcceptBk2052AdditionalLabels(distinctToAdd.Count))
                return;

            int addedCount = 0;
            int lastAddedIndex = -1;

            foreach (var p in distinctToAdd)
            {
                // Each product is added with quantity 1 without moving focus. After each
                // successful add, the queue's last index is recorded, so the final focus lands on
                // the last product that was added.
                if (AddToQueue(p, quantity: 1, focusRow: false))
                {
                    addedCount++;
                    lastAddedIndex = _queue.Count - 1;
                }
            }
            // Cache rebuild and grid refreshes run once after the whole batch rather than after
            // each add.
            RebuildQueuedProductCache();
            _viewCatalog.ClearSelection();
            _viewCatalog.LayoutChanged();
            _gridCatalog.RefreshDataSource();
            UpdateQueueSummary();

            if (lastAddedIndex >= 0)
                FocusQueueRow(lastAddedIndex);
        }

        /// <summary>
        /// Returns the first queue position that matches, or -1. A positive productId matches
        /// either the item's own Id or its Product's Id. A productId of zero or less matches by
        /// barcode ignoring case, and in that case a blank barcode matches nothing. Null queue
        /// entries are skipped.
        /// </summary>
        private int FindExistingQueueIndex(long productId, string barcode)
        {
            for (int i = 0; i < _queue.Count; i++)
            {
                var existing = _queue[i];
                if (existing == null) continue;

                if (productId > 0 &&
                    (existing.Id == productId || (existing.Product != null && existing.Product.Id == productId)))
                {
                    return i;
                }

                if (productId <= 0 &&
                    !string.IsNullOrWhiteSpace(barcode) &&
                    string.Equals(existing.Barcode, barcode, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
