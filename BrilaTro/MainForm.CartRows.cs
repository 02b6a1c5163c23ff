/*
 * Drives the cart grid of the sales form. Clicks on the quantity and price cells open one shared
 * row popup, and its save callback writes the new value back to the row. Custom painting draws the
 * product text and the minus, plus and delete buttons. Row-filling helpers format the name with a
 * VAT label, money strings and a 48x48 thumbnail. Quantity steps recompute the line and the
 * footer. Removal first stores a cancelled sale and only then deletes the row, with _clearCartGate
 * blocking overlapping removals. The VAT and service-fee helpers work from gross, VAT-inclusive
 * line totals and spread any sale-wide discount across rows by each row's share of the subtotal.
 */
using DevExpress.XtraEditors;
using BrilaTro.Models;
using BrilaTro.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace BrilaTro
{
    public partial class MainForm : DevExpress.XtraEditors.XtraForm, IMessageFilter
    {
        /// <summary>
        /// Only ColQty and ColPrice react, and each checks its own permission first. OnSaveAction
        /// is reassigned on every click, so a save applies to whichever field was opened last.
        /// After applying, it hides the popup and returns focus to the barcode box.
        /// </summary>
        private void GridCart_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // Clicks on headers (index -1) and clicks while sale operations are blocked are
            // ignored.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || IsSaleOperationsBlocked()) return;
            string colName = gridCart.Columns[e.ColumnIndex].Name;
            DataGridViewRow row = gridCart.Rows[e.RowIndex];
            // The grid's placeholder row for new entries carries no cart line, so it never opens
            // the popup.
            if (row.IsNewRow)
                return;

            // Popup only for quantity and price — product row uses X to remove.
            if (colName == "ColQty")
            {
                if (!CurrentUserHasCartQuantityPermission())
                {
                    TortadorMessageBox.Show(this, "Sepette miktar değiştirme yetkiniz bulunmuyor.", "Yetki Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Selecting only this row and moving the current cell to its quantity makes the
                // edited line visibly highlighted while the popup is open.
                gridCart.ClearSelection();
                row.Selected = true;
                gridCart.CurrentCell = row.Cells["ColQty"];

                // The unit is read only when the column exists; otherwise the popup is bound with
                // an empty unit.
                string unit = gridCart.Columns.Contains("ColUnit")
                    ? Convert.ToString(row.Cells["ColUnit"].Value)
                    : "";
                // The popup is positioned and shown first, then its callback and bound values are
                // set.
                ShowCartRowPopup(row, e.ColumnIndex);
                _cartRowPricePopup.OnSaveAction = (r, newQty) =>
                {
                    ApplyRowQuantity(r, newQty);
                    _cartRowPricePopup.Visible = false;
                    txtBarcode.Focus();
                };
                // The cell text is parsed with ParseMoney and rendered again by
                // FormatCartQuantity, so the popup starts from the normalized quantity string
                // rather than whatever text the cell held.
                _cartRowPricePopup.BindQuantity(row, FormatCartQuantity(ParseMoney(row.Cells["ColQty"].Value)), unit);
            }
            else if (colName == "ColPrice")
            {
                if (!CurrentUserHasCartPricePermission())
                {
                    TortadorMessageBox.Show(this, "Sepette birim fiyat değiştirme yetkiniz bulunmuyor.", "Yetki Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Unlike the quantity path, the selection and current cell are left unchanged
                // here.
                ShowCartRowPopup(row, e.ColumnIndex);
                _cartRowPricePopup.OnSaveAction = (r, newPrice) =>
                {
                    ApplyRowPrice(r, newPrice);
                    _cartRowPricePopup.Visible = false;
                    txtBarcode.Focus();
                };
                _cartRowPricePopup.BindRow(row);
            }
        }

        /// <summary>
        /// Paints the product column and the three action columns itself; every other column keeps
        /// the grid's default painting.
        /// </summary>
        private void GridCart_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;
            var col = gridCart.Columns[e.ColumnIndex].Name;

            if (col == "ColProduct")
            {
                // Paints the background with the row's style, including the selection colour,
                // before the text. Setting Handled afterwards stops the default painter from
                // drawing the content again.
                e.PaintBackground(e.CellBounds, true);
                var foreColor = (e.State & DataGridViewElementStates.Selected) != 0
                    ? e.CellStyle.SelectionForeColor
                    : e.CellStyle.ForeColor;
                var font = e.CellStyle.Font ?? gridCart.Font;
                var padding = e.CellStyle.Padding;
                // Shrinks the cell by its padding; Math.Max keeps the width and height at zero or
                // more when the padding exceeds a narrow cell.
                var textRect = new Rectangle(
                    e.CellBounds.X + padding.Left,
                    e.CellBounds.Y + padding.Top,
                    Math.Max(0, e.CellBounds.Width - padding.Horizontal),
                    Math.Max(0, e.CellBounds.Height - padding.Vertical));
                // EndEllipsis cuts text that does not fit, and NoPrefix keeps '&' literal instead
                // of turning it into an underlined mnemonic.
                TextRenderer.DrawText(
                    e.Graphics,
                    Convert.ToString(e.FormattedValue) ?? string.Empty,
                    font,
                    textRect,
                    foreColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                e.Handled = true;
                return;
            }

            if (col != "ColMinus" && col != "ColPlus" && col != "ColDelete") return;

            // Button painting is timed under a profiler label; the product column above is not
            // measured.
            PosUiPerfProfiler.MeasurePaintBody("GridCart.CellPainting.Buttons", () =>
            {
            PaintCartActionCell(e, col);
            });
        }

        /// <summary>
        /// Makes sure the fonts match the current compact state, then returns the cached font.
        /// Delete has its own font, while minus and plus share one.
        /// </summary>
        private Font GetCartActionFont(bool isDelete)
        {
            EnsureCartActionFonts(IsCompactPosLayout());
            return isDelete ? _cartActionFontDelete : _cartActionFontPlus;
        }

        private void PaintCartActionCell(DataGridViewCellPaintingEventArgs e, string col)
        {
            // Handled is set before any early return, so when the button is skipped at the size
            // check the cell still shows only the background, with no default text.
            e.Handled = true;
            // Row background first (padding area outside the button).
            Color rowBg = (e.State & DataGridViewElementStates.Selected) != 0
                ? Color.FromArgb(245, 248, 252)
                : (e.RowIndex % 2 == 1 ? Color.FromArgb(252, 253, 255) : Color.White);
            using (var bgRow = new SolidBrush(rowBg))
                e.Graphics.FillRectangle(bgRow, e.CellBounds);

            // Square button; keep a small inset so it never looks clipped at the column edge.
            int btn = Math.Min(IsShortPosLayout() ? 18 : IsVeryCompactPosLayout() ? DensityPx(22) : DpiPx(28),
                Math.Min(e.CellBounds.Width - 4, e.CellBounds.Height - 6));
            // Below 14px there is no room for a readable button, so only the row background
            // remains.
            if (btn < 14) return;

            var cx = e.CellBounds.X + (e.CellBounds.Width - btn) / 2;
            var cy = e.CellBounds.Y + (e.CellBounds.Height - btn) / 2;
            var rect = new Rectangle(cx, cy, btn, btn);

            // The pressed cell is the one recorded by FlashCartActionButton; it gets a darker fill
            // and a 1px inset.
            bool pressed = e.RowIndex == _cartPressedRow && e.ColumnIndex == _cartPressedCol;

            Color btnFill, btnText, btnBorder;
            if (col == "ColDelete")
            {
                btnFill = pressed ? Color.FromArgb(0xFF, 0xDC, 0xDC) : Color.FromArgb(0xFF, 0xF5, 0xF5);
                btnText = Color.FromArgb(198, 40, 40);
                btnBorder = Color.FromArgb(0xFF, 0xB4, 0xB4);
            }
            else
            {
                // Minus and plus are greyed when the user may not change quantities. Delete keeps
                // its red style whatever the permissions, because TryRemoveCartRow checks the
                // remove permission itself.
                if (!CurrentUserHasCartQuantityPermission())
                {
                    btnFill = Color.FromArgb(238, 240, 244);
                    btnText = Color.FromArgb(160, 165, 175);
                    btnBorder = Color.FromArgb(220, 224, 230);
                }
                else
                {
                    btnFill = pressed ? Color.FromArgb(30, 110, 165) : Color.FromArgb(41, 128, 185);
                    btnText = Color.White;
                    btnBorder = Color.FromArgb(30, 110, 165);
                }
            }

            // Shrinking the rectangle by 1px on each side gives the pushed-in look.
            if (pressed) rect.Inflate(-1, -1);

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

            var font = GetCartActionFont(col == "ColDelete");
            // Draws a rounded button with corner radius 8. The label is the cell's formatted
            // value, which FillCartRowCells sets to "-", "+" or "X".
            using (var path = RoundedRect(rect, 8))
            using (var br = new SolidBrush(btnFill))
            using (var pen = new Pen(btnBorder, 1f))
            {
                e.Graphics.FillPath(br, path);
                e.Graphics.DrawPath(pen, path);
                TextRenderer.DrawText(
                    e.Graphics,
                    Convert.ToString(e.FormattedValue) ?? string.Empty,
                    font,
                    rect,
                    btnText,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        /// <summary>
        /// Records the cell as pressed and repaints it; a timer clears it after 90 ms and repaints
        /// it again.
        /// </summary>
        private void FlashCartActionButton(int rowIndex, int colIndex)
        {
            _cartPressedRow = rowIndex;
            _cartPressedCol = colIndex;
            // The pressed indices are stored even when out of range; only the invalidation is
            // guarded.
            if (rowIndex >= 0 && colIndex >= 0 && rowIndex < gridCart.RowCount)
            {
                PosUiPerfProfiler.NoteInvalidate("FlashCartActionButton");
                gridCart.InvalidateCell(colIndex, rowIndex);
            }

            // The timer is created once. Its Tick handler reads the cell stored at tick time, so a
            // newer press replaces the one it clears.
            if (_cartBtnPressTimer == null)
            {
                _cartBtnPressTimer = new System.Windows.Forms.Timer { Interval = 90 };
                _cartBtnPressTimer.Tick += (_, __) =>
                {
                    _cartBtnPressTimer.Stop();
                    // Copies the indices and resets them before invalidating, so the repaint sees
                    // no pressed cell and draws the normal button.
                    int r = _cartPressedRow, c = _cartPressedCol;
                    _cartPressedRow = -1;
                    _cartPressedCol = -1;
                    if (r >= 0 && c >= 0 && r < gridCart.RowCount && c < gridCart.ColumnCount)
                        gridCart.InvalidateCell(c, r);
                };
            }
            // Stop then Start restarts the interval, so a repeated press keeps the pressed look
            // for 90 ms from the latest click.
            _cartBtnPressTimer.Stop();
            _cartBtnPressTimer.Start();
        }

        /// <summary>
        /// Writes every display cell of one cart row. An empty qty becomes "1", an empty discount
        /// becomes "₺0,00", price and line go through NormalizeCartMoneyDisplay, and the row height
        /// is adjusted last.
        /// </summary>
        private void FillCartRowCells(DataGridViewRow row, ProductDto product, string productName, string qty, string price, string disc, string line)
        {
            if (row == null) return;
            // An explicit productName takes priority over the DTO name; with neither, the name is
            // empty and later shown as "-".
            var displayName = !string.IsNullOrWhiteSpace(productName)
                ? productName
                : (product?.Name ?? string.Empty);
            decimal vatPct = ResolveDisplayVatPercent(product);
            // For example, "Ayran" at 10% VAT becomes "Ayran (%10)", then it is truncated if it is
            // longer than 52 characters.
            SetCartCell(row, "ColProduct", TruncateCartProductName(FormatProductNameWithVat(displayName, vatPct)));
            SetCartCell(row, "ColQty", string.IsNullOrWhiteSpace(qty) ? "1" : qty);
            SetCartCell(row, "ColUnit", FormatCartUnit(product));
            SetCartCell(row, "ColPrice", NormalizeCartMoneyDisplay(price));
            SetCartCell(row, "ColDisc", string.IsNullOrWhiteSpace(disc) ? "₺0,00" : disc);
            SetCartCell(row, "ColLine", NormalizeCartMoneyDisplay(line));
            SetCartCell(row, "ColMinus", "-");
            SetCartCell(row, "ColPlus", "+");
            SetCartCell(row, "ColDelete", "X");
            // The thumbnail is set only when the column exists and bypasses SetCartCell.
            if (gridCart.Columns.Contains("ColThumb"))
                row.Cells["ColThumb"].Value = ResolveCartThumb(product);
            ApplyCartRowHeight(row);
        }

        /// <summary>
        /// Rows not attached to a grid and columns that are not present are skipped silently, so
        /// callers can fill rows whatever column layout is in use.
        /// </summary>
        private static void SetCartCell(DataGridViewRow row, string columnName, object value)
        {
            if (row?.DataGridView == null || !row.DataGridView.Columns.Contains(columnName))
                return;
            row.Cells[columnName].Value = value;
        }

        /// <summary>
        /// Names of up to 52 characters pass through unchanged. Longer names keep their first 49
        /// characters, drop trailing spaces and gain "…", so the result is at most 50 characters.
        /// </summary>
        private static string TruncateCartProductName(string name)
        {
            name = (name ?? string.Empty).Trim();
            if (name.Length <= 52)
                return name;
            return name.Substring(0, 49).TrimEnd() + "…";
        }

        /// <summary>Grid kartı / sepet satışı — ürün adı büyük/küçük harf aynen korunur.</summary>
        private static string FormatProductNameForCard(string name)
        {
            // A null or whitespace-only name is shown as "-".
            name = (name ?? string.Empty).Trim();
            return name.Length == 0 ? "-" : name;
        }

        /// <summary>Kart — "Ürün Adı (%10)" biçiminde KDV gösterimi.</summary>
        private static string FormatProductNameWithVat(string name, decimal vatRate)
        {
            name = (name ?? string.Empty).Trim();
            if (name.Length == 0)
                name = "-";
            return name + " (" + FormatVatPercentLabel(vatRate) + ")";
        }

        /// <summary>
        /// A whole normalized rate is printed with the invariant culture and no decimals, so 20.00
        /// gives "%20". A fractional rate uses up to two decimals in the current culture, so 1.5
        /// gives "%1,5" under Turkish settings.
        /// </summary>
        private static string FormatVatPercentLabel(decimal vatRate)
        {
            decimal normalized = ProductGroupLocalService.NormalizeVatRatePercent(vatRate);
            if (normalized == decimal.Truncate(normalized))
                return "%" + ((int)normalized).ToString(CultureInfo.InvariantCulture);
            return "%" + normalized.ToString("0.##", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Grup/ürün açılırken sepet satırı — SQL yok; yerel DTO üzerinde çözümler.
        /// </summary>
        private decimal ResolveCardDisplayVatPercent(ProductDto product)
        {
            // Counts every call, including null products. The order is the section VAT when
            // positive, then the product's own normalized VatRate, then 10. It never queries the
            // database, unlike ResolveDisplayVatPercent.
            _cardVatMemoryResolveCount++;
            if (product == null)
                return 10m;

            int? section = ProductGroupLocalService.NormalizeFiscalSectionNo(product.FiscalSectionNo);
            if (section.HasValue)
            {
                decimal? sectionVat = PaygoFiscalService.TryGetSectionVatPercent(section.Value);
                if (sectionVat.HasValue && sectionVat.Value > 0m)
                    return sectionVat.Value;
            }

            decimal raw = ProductGroupLocalService.NormalizeVatRatePercent(product.VatRate);
            return raw > 0m ? raw : 10m;
        }

        /// <summary>
        /// KDV etiketi: önce ürün ← grup kısımı; grupsuzsa ürünün kendi oranı.
        /// Sepet satırında product.VatRate boş/0 kalırsa badge %10 yanlış görünürdü.
        /// </summary>
        private decimal ResolveDisplayVatPercent(ProductDto product)
        {
            // A missing product falls back to 10%, the same default used at the end.
            if (product == null)
                return 10m;

            int? section = null;
            // For locally stored products, the section comes from the database lookup of the
            // product's group. The DTO's FiscalSectionNo is used only when that lookup gives
            // nothing. While product cards are being built, each such query is counted.
            if (product.LocalDbId > 0)
            {
                if (_isBuildingProductCards)
                    _cardVatSqlQueryCount++;
                section = ProductGroupLocalService.NormalizeFiscalSectionNo(
                    _productGroupLocalService.GetFiscalSectionNoForProduct(product.LocalDbId));
            }

            if (!section.HasValue)
                section = ProductGroupLocalService.NormalizeFiscalSectionNo(product.FiscalSectionNo);

            if (section.HasValue)
            {
                // A section VAT wins only when it is positive; zero or unknown falls through to
                // the product rate.
                decimal? sectionVat = PaygoFiscalService.TryGetSectionVatPercent(section.Value);
                if (sectionVat.HasValue && sectionVat.Value > 0m)
                    return sectionVat.Value;
            }

            // The DTO rate is replaced by the stored database rate when that rate is positive,
            // which covers cart rows whose DTO VatRate is empty or 0.
            decimal raw = product.VatRate;
            if (product.LocalDbId > 0)
            {
                if (_isBuildingProductCards)
                    _cardVatSqlQueryCount++;
                decimal? sqlVat = _productLocalService.TryGetProductVatRate(product.LocalDbId);
                if (sqlVat.HasValue && sqlVat.Value > 0m)
                    raw = sqlVat.Value;
            }

            // The rate is normalized and non-positive results become 10. For example, a DTO rate
            // of 0 with no stored rate and no section gives 10.
            decimal normalized = ProductGroupLocalService.NormalizeVatRatePercent(raw);
            return normalized > 0m ? normalized : 10m;
        }

        /// <summary>
        /// Empty input gives "₺0,00", and text already starting with "₺" is returned trimmed. Other
        /// text is parsed in the current culture and formatted as N2 with the prefix; under Turkish
        /// settings "12,5" becomes "₺12,50". Unparseable text is returned trimmed as it is.
        /// </summary>
        private static string NormalizeCartMoneyDisplay(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return "₺0,00";
            string t = raw.Trim();
            if (t.StartsWith("₺", StringComparison.Ordinal))
                return t;
            if (decimal.TryParse(t.Replace("₺", "").Trim(), out decimal v))
                return "₺" + v.ToString("N2");
            return t;
        }

        /// <summary>
        /// Tries the DTO image bytes, then the stored blob for LocalDbId, then a cached image for
        /// ImageUrl (cache only, no download), and finally the placeholder. Any exception also
        /// falls back to the placeholder.
        /// </summary>
        private Image ResolveCartThumb(ProductDto product)
        {
            if (product != null)
            {
                try
                {
                    byte[] bytes = product.ImageBytes;
                    if ((bytes == null || bytes.Length == 0) && product.LocalDbId > 0)
                        bytes = _productLocalService.GetImageBlob(product.LocalDbId);
                    if (bytes != null && bytes.Length > 0)
                    {
                        Bitmap decoded = ProductCardImageLoader.TryLoadFromBytes(bytes);
                        if (decoded != null)
                        {
                            PosUiPerfProfiler.NoteBitmap("Cart.Thumb.FromBlob");
                            // Returns a new 48x48 scaled copy rather than the decoded bitmap
                            // itself.
                            return new Bitmap(decoded, new Size(48, 48));
                        }
                    }

                    string url = (product.ImageUrl ?? string.Empty).Trim();
                    if (url.Length > 0)
                    {
                        Bitmap cached = ProductCardImageLoader.TryLoadFromCacheOnly(url);
                        if (cached != null)
                        {
                            PosUiPerfProfiler.NoteBitmap("Cart.Thumb.FromCache");
                            return new Bitmap(cached, new Size(48, 48));
                        }
                    }
                }
                catch
                {
                }
            }

            return GetCartPlaceholderThumb();
        }

        /// <summary>
        /// Builds the placeholder once and hands the same Bitmap instance to every row that has no
        /// image.
        /// </summary>
        private Bitmap GetCartPlaceholderThumb()
        {
            if (_cartPlaceholderThumb != null)
                return _cartPlaceholderThumb;
            _cartPlaceholderThumb = new Bitmap(48, 48);
            PosUiPerfProfiler.NoteBitmap("Cart.Placeholder");
            PosUiPerfProfiler.NoteCreateGraphics("Cart.Placeholder.FromImage");
            using (var g = Graphics.FromImage(_cartPlaceholderThumb))
            {
                g.Clear(Color.FromArgb(236, 240, 245));
                using (var pen = new Pen(Color.FromArgb(200, 210, 220)))
                    g.DrawRectangle(pen, 0, 0, 47, 47);
            }
            return _cartPlaceholderThumb;
        }

        /// <summary>
        /// Steps the quantity by delta after checking the blocked state, the permission and the
        /// shift. A result of 0 or less goes to removal with confirmation, so pressing minus on
        /// quantity 1 asks to delete the line instead of leaving 0.
        /// </summary>
        private void AdjustCartRowQty(DataGridViewRow row, decimal delta)
        {
            if (row == null || row.IsNewRow || IsSaleOperationsBlocked())
                return;
            if (!CurrentUserHasCartQuantityPermission())
            {
                TortadorMessageBox.Show(this, "Sepette miktar değiştirme yetkiniz bulunmuyor.", "Yetki Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!TryPrepareShiftForSale())
                return;
            // For example, 2.5 with delta -1 gives 1.5, which is written back; 1 with delta -1
            // gives 0, which leads to removal.
            decimal newVal = ParseMoney(row.Cells["ColQty"].Value) + delta;
            if (newVal <= 0m)
                TryRemoveCartRow(row, askConfirm: true);
            else
            {
                row.Cells["ColQty"].Value = FormatCartQuantity(newVal);
                UpdateCartRowLineTotal(row);
                RefreshCartFooterTotals();
            }
        }

        /// <summary>Satırı cihazdan iptal fişi ile kaldırır; olumsuz KDV / yetki durumunda satırda kalır.</summary>
        private void TryRemoveCartRow(DataGridViewRow row, bool askConfirm = false, bool showLockedMessage = false, bool skipQuantityPermission = false, bool requireConfirmation = false)
        {
            if (row == null || row.IsNewRow || IsSaleOperationsBlocked())
                return;
            if (!CurrentUserHasRemoveLinePermission())
            {
                TortadorMessageBox.Show(this, "Satır silmek için yetkiniz bulunmamaktadır.", "Yetki Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Tries the strict conversion first and uses the lenient one only when it yields
            // nothing.
            CartLineRow line = BuildCartLineFromRow(row);
            if (line == null)
                line = BuildCartLineFromRowLenient(row);

            // A row that cannot form a line, or has no positive quantity, is dropped directly
            // without storing a cancelled sale or asking for confirmation.
            if (line == null || line.Quantity <= 0m)
            {
                // Neredeyse boş / geçersiz grid satırı: kasiyet fiş kesmeden silebilmeli.
                gridCart.Rows.Remove(row);
                RefreshCartFooterTotals();
                ScheduleFocusBarcodeInput();
                return;
            }

            // Rebuilds a missing total from price and quantity, floored at 0; for example 3 × 10 −
            // 5 discount = 25.
            if (line.LineTotal <= 0m && line.UnitPrice > 0m && line.Quantity > 0m)
                line.LineTotal = Math.Max(0m, line.UnitPrice * line.Quantity - line.Discount);

            // Either flag triggers confirmation. Cancel is the default button and only OK
            // continues.
            if (askConfirm || requireConfirmation)
            {
                string name = !string.IsNullOrWhiteSpace(line.ProductName) ? line.ProductName : "ürün";
                var ask = TortadorMessageBox.Show(
                    this,
                    "\"" + name + "\" satırdan kaldırılsın mı?" + Environment.NewLine +
                    "Satır iptal satış olarak kaydedilecek.",
                    "Satır sil",
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2,
                    "Sil",
                    "Vazgeç",
                    false);
                if (ask != DialogResult.OK)
                    return;
            }

            // Exchange sets the gate to 1 and returns the old value. If it was already 1, another
            // cancel is being stored, so this call stops with a notice and leaves the row
            // untouched.
            if (Interlocked.Exchange(ref _clearCartGate, 1) == 1)
            {
                TortadorMessageBox.Show(this, "İptal kaydı devam ediyor, lütfen bekleyin.", "POS", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Stores only this line as a cancelled sale, without sharing out the global
                // discount. On failure the row stays and the error text is appended to the
                // message.
                if (!TryPersistActiveCartAsCancelledSale(
                        new List<CartLineRow> { line },
                        "Satır silindi",
                        allocateGlobalDiscount: false,
                        out string persistError))
                {
                    TortadorMessageBox.Show(
                        this,
                        "İptal satışı kaydedilemedi; satır korunuyor." + Environment.NewLine + (persistError ?? string.Empty),
                        "POS",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                // The row leaves the grid only after the cancelled sale was stored.
                gridCart.Rows.Remove(row);
                RefreshCartFooterTotals();
                ScheduleFocusBarcodeInput();
            }
            finally
            {
                // Runs on every exit after the gate was taken, including the failure return, so
                // later removals are not locked out.
                Interlocked.Exchange(ref _clearCartGate, 0);
            }
        }

        /// <summary>
        /// Computes max(0, qty × price − discount), rounded to 2 places away from zero. For
        /// example, 3 × 4.175 = 12.525 becomes "₺12,53" under Turkish N2 formatting.
        /// </summary>
        private void UpdateCartRowLineTotal(DataGridViewRow row)
        {
            if (row == null || row.IsNewRow)
                return;
            decimal qty = ParseMoney(row.Cells["ColQty"].Value);
            decimal price = ParseMoney(row.Cells["ColPrice"].Value);
            decimal disc = ParseMoney(row.Cells["ColDisc"].Value);
            decimal line = Math.Max(0m, qty * price - disc);
            line = Math.Round(line, 2, MidpointRounding.AwayFromZero);
            row.Cells["ColLine"].Value = "₺" + line.ToString("N2");
        }

        /// <summary>Sepet KDV'si — satırlar zaten KDV dahil (brüt) olduğu için ekstra toplama YOK.</summary>
        private static decimal ExtractVatFromInclusiveAmount(decimal grossInclusive, decimal vatRatePercent)
        {
            // A zero or negative amount or rate gives 0. Otherwise it takes gross × rate / (100 +
            // rate), so 120 at 20% gives 20.00 and 110 at 10% gives 10.00.
            if (grossInclusive <= 0m || vatRatePercent <= 0m)
                return 0m;
            return Math.Round(
                grossInclusive * vatRatePercent / (100m + vatRatePercent),
                2,
                MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Sepete girilen fiyatlar KDV dahil — alt toplam + KDV matematiğin dayatmadığı fark yapıyordu.
        /// Grid ColLine'daki brüt kartı indirim doğrudan oranla ayırırsak tabloya biçim verilen alan/kdv korunur.
        /// </summary>
        private decimal ComputeInclusiveCartVat(decimal lineSubtotal, decimal globalDiscount)
        {
            // Spreads the global discount over the rows by their share of the subtotal and
            // extracts each row's VAT from its discounted gross amount. For example, with a
            // subtotal of 200, rows 120 at 20% and 80 at 10%, and a discount of 20, the nets are
            // 108 and 72. Their VAT is 18.00 and 6.55, for 24.55 in all.
            if (lineSubtotal <= 0m)
                return 0m;
            decimal vat = 0m;
            foreach (DataGridViewRow r in gridCart.Rows)
            {
                if (r.IsNewRow)
                    continue;
                decimal lt = ParseMoney(r.Cells["ColLine"].Value);
                if (lt <= 0m)
                    continue;
                // The product comes from the row Tag. A row without a ProductDto tag uses the 10%
                // fallback, and each tagged row may query the database for its rate.
                var p = r.Tag as ProductDto;
                decimal vatRate = ResolveDisplayVatPercent(p);
                decimal ratio = lt / lineSubtotal;
                // The floor at 0 keeps a discount larger than a row's share from producing
                // negative VAT.
                decimal cardNet = lt - globalDiscount * ratio;
                if (cardNet < 0m)
                    cardNet = 0m;
                vat += ExtractVatFromInclusiveAmount(cardNet, vatRate);
            }
            // Each row's VAT is already rounded; the sum is rounded again to keep two decimals.
            return Math.Round(vat, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>Aktif sekmede servis bedeli bu satışta açık mı (UI yalnız kullanıcı niyeti tutar).</summary>
        private bool IsActiveBasketServiceFeeEnabled()
        {
            // The flag lives on the active basket snapshot. An out-of-range index or a missing
            // snapshot reads as off, and the setter then does nothing.
            EnsurePosBasketsInitialized();
            if (_activeBasketIndex < 0 || _activeBasketIndex >= PosBasketCount)
                return false;
            var snap = _posBaskets[_activeBasketIndex];
            return snap != null && snap.ServiceFeeActive;
        }

        private void SetActiveBasketServiceFeeEnabled(bool enabled)
        {
            EnsurePosBasketsInitialized();
            if (_activeBasketIndex < 0 || _activeBasketIndex >= PosBasketCount)
                return;
            if (_posBaskets[_activeBasketIndex] != null)
                _posBaskets[_activeBasketIndex].ServiceFeeActive = enabled;
        }

        /// <summary>
        /// Hizmet bedeli için %20 KDV'li ürün gruplarından en küçük kısım numarası (5 dakika önbellekte tutulur).
        /// Bulunamazsa <c>null</c>.
        /// </summary>
        private int? ResolveServiceFeeFiscalSectionNo()
        {
            // The result is reused for 5 minutes, including a null result, so a miss is not
            // queried again until the cache expires.
            if (_serviceFeeSectionCached &&
                (DateTime.UtcNow - _serviceFeeSectionCacheUtc).TotalMinutes < 5d)
            {
                return _serviceFeeSectionCache;
            }

            int? resolved = null;
            try
            {
                List<LocalProductGroup> groups = _productGroupLocalService.GetAllGroups();
                if (groups != null)
                {
                    // Keeps groups with a valid section whose normalized VAT rounds to 20, so 19.5
                    // and 20.4 count but 19.4 does not. It takes the smallest section number;
                    // Cast<int?> makes an empty set give null instead of 0.
                    resolved = groups
                        .Where(g => g != null &&
                            ProductGroupLocalService.NormalizeFiscalSectionNo(g.FiscalSectionNo).HasValue &&
                            (int)Math.Round(
                                ProductGroupLocalService.NormalizeVatRatePercent(g.VatRate),
                                0,
                                MidpointRounding.AwayFromZero) == 20)
                        .Select(g => ProductGroupLocalService.NormalizeFiscalSectionNo(g.FiscalSectionNo).Value)
                        .OrderBy(x => x)
                        .Cast<int?>()
                        .FirstOrDefault();
                }
            }
            catch
            {
                // A failure is treated as not found and cached like any other result.
                resolved = null;
            }

            _serviceFeeSectionCache = resolved;
            _serviceFeeSectionCached = true;
            _serviceFeeSectionCacheUtc = DateTime.UtcNow;
            return resolved;
        }

        /// <summary>
        /// Servis bedeli yazarkasaya gidecekse kullanılacak cihaz kısmı.
        /// Önce doğru ürün gruplarının odasına tercih verilir; odada uygun KDV yoksa aynı cihaz kısımları önbellekten
        /// KDV≈%20 olanlardan SectionNo olarak en aşağı seçilir (resmî hizmet kalemleriyle uyumlu).
        /// </summary>
        private bool TryResolveDeviceVerifiedFeeSection(out int section, out string error)
        {
            // Both outputs are set before any return, so failures hand back section 0 and an error
            // text.
            section = 0;
            error = null;

            // Works only from the cached device department list. If that list is empty, it cannot
            // verify the sections and asks the user to fetch them from the Product Groups screen.
            var rows = FiscalDepartmentProvider.LoadCachedDepartments();
            if (rows == null || rows.Count == 0)
            {
                error =
                    "Hizmet bedeli için cihaz kısım bilgisi doğrulanamadı (kısım listesi önbellekte yok).\r\n" +
                    "Ürün Grupları ekranından cihaz kısımlarını aldıktan sonra tekrar deneyin.\r\n" +
                    "Satış yazarkasaya gönderilmedi.";
                return false;
            }

            // The rate comes from the row's VatRate and display text and is rounded to the nearest
            // whole number, the same test that ResolveServiceFeeFiscalSectionNo applies to groups.
            bool VatNearlyTwenty(FiscalDepartmentRow r)
            {
                if (r == null) return false;
                decimal rate = FiscalDepartmentProvider.ResolveVatRate(r.VatRate, r.DisplayText);
                return (int)Math.Round(rate, 0, MidpointRounding.AwayFromZero) == 20;
            }

            FiscalDepartmentRow pick = null;
            // The group-derived section is used only when the device also lists that section with
            // about 20% VAT. Otherwise the lowest-numbered device section with about 20% VAT is
            // taken.
            int? groupSection = ResolveServiceFeeFiscalSectionNo();
            if (groupSection.HasValue)
            {
                FiscalDepartmentRow hinted = rows.FirstOrDefault(r => r != null && r.SectionNo == groupSection.Value);
                if (hinted != null && VatNearlyTwenty(hinted))
                    pick = hinted;
            }

            if (pick == null)
            {
                pick = rows.Where(VatNearlyTwenty).OrderBy(r => r.SectionNo).FirstOrDefault();
            }

            // With no section at about 20% VAT, the fee is refused and the sale is stopped rather
            // than printed with a wrong rate.
            if (pick == null)
            {
                error =
                    "Cihazda %20 KDV'li kısım bulunamadığı için hizmet bedeli yazarkasaya gönderilemez.\r\n" +
                    "Satış durduruldu; yanlış KDV ile fiş kesilmez.";
                return false;
            }

            section = pick.SectionNo;
            return true;
        }

        private static decimal ComputeRowServiceFee(decimal qty, decimal lineTotal, decimal lineSubtotal, decimal globalDiscount)
        {
            // Satış indirimi varsa oransal düş → brüt bazlı hesap
            decimal basisLine = lineTotal;
            if (globalDiscount > 0m && lineSubtotal > 0m && lineTotal > 0m)
            {
                basisLine = lineTotal - globalDiscount * (lineTotal / lineSubtotal);
                if (basisLine < 0m) basisLine = 0m;
            }

            return ServiceFeeCalculator.ComputeLineFee(
                ServiceFeeSettings.Mode,
                ServiceFeeSettings.Value,
                qty,
                basisLine);
        }

        /// <summary>
        /// Reads quantity and line total from the grid cells; a null row or the new-entry row adds
        /// no fee.
        /// </summary>
        private decimal ComputeGridRowServiceFee(DataGridViewRow row, decimal lineSubtotal, decimal globalDiscount)
        {
            if (row == null || row.IsNewRow) return 0m;
            decimal qty = ParseMoney(row.Cells["ColQty"].Value);
            decimal lineTotal = ParseMoney(row.Cells["ColLine"].Value);
            return ComputeRowServiceFee(qty, lineTotal, lineSubtotal, globalDiscount);
        }
    }
}
