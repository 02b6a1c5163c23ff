/*
 * Drives the on-screen numpad and the quantity that waits for the next barcode scan, and lays out
 * the numpad keys and the scan-quantity hint. Numpad keys reach AppendBarcodeToken and
 * NumpadBackspace, which edit the shared inline input box. In a non-Normal input mode that box
 * holds the value being edited; in Normal mode it holds a pending scan quantity, which
 * ShowPendingScanQuantity displays and ConsumePendingScanQuantity reads once and resets. A
 * quantity prefix that PosQuantityPrefix.TrySplit recognizes in the barcode text is mirrored into
 * the same box, tracked by _barcodeQtyPrefixArmed. Layout code styles keys by caption, shrinks
 * fonts for short rows, and places each key in a three-column table by explicit bounds; the load
 * handler sizes the form and defers catalog sync.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using FastReport;
using FastReport.Design;
using Newtonsoft.Json;
using BrilaTro.Controls;
using BrilaTro.Data;
using BrilaTro.Forms;
using BrilaTro.Services;

namespace BrilaTro
{
    public partial class MainForm : DevExpress.XtraEditors.XtraForm, IMessageFilter
    {
        /// <summary>
        /// Enables or disables the two type buttons and recolors the inline input to match the
        /// current mode; when inactive, both buttons get the same muted gray fill, text and border
        /// instead of their selection colors.
        /// </summary>
        private void SetInlineDiscountPanelActive(bool buttonsActive)
        {
            if (_btnInlineTypeTutar != null)
                _btnInlineTypeTutar.Enabled = buttonsActive;
            if (_btnInlineTypeYuzde != null)
                _btnInlineTypeYuzde.Enabled = buttonsActive;

            if (buttonsActive)
                UpdateInlineTypeButtons();
            else
            {
                var muted = Color.FromArgb(229, 231, 235);
                var mutedFore = Color.FromArgb(120, 124, 130);
                var mutedBorder = Color.FromArgb(209, 213, 219);
                MuteInlineTypeButton(_btnInlineTypeTutar, muted, mutedFore, mutedBorder);
                MuteInlineTypeButton(_btnInlineTypeYuzde, muted, mutedFore, mutedBorder);
            }

            if (_txtInlineInput != null)
            {
                // The field counts as being edited when the type buttons are active or a quantity
                // or price change is in progress.
                var showActiveField = buttonsActive
                                       || _currentInputMode == InputMode.QtyChange
                                       || _currentInputMode == InputMode.PriceChange;
                // In Normal mode any non-empty text other than "0" is a pending scan quantity; for
                // example "3" turns the box green, while "" or "0" leaves it gray.
                var hasBarcodeQty = !showActiveField
                                       && _currentInputMode == InputMode.Normal
                                       && _txtInlineInput.Text != "0"
                                       && !string.IsNullOrWhiteSpace(_txtInlineInput.Text);
                // Background: light green for a pending quantity, near-white while editing, gray
                // otherwise.
                _txtInlineInput.BackColor = showActiveField || hasBarcodeQty
                    ? (hasBarcodeQty ? Color.FromArgb(236, 253, 245) : Color.FromArgb(250, 250, 250))
                    : Color.FromArgb(243, 244, 246);
                // Text color: dark while editing, green for a pending quantity, light gray when
                // idle.
                _txtInlineInput.ForeColor = showActiveField
                    ? Color.FromArgb(44, 48, 58)
                    : (hasBarcodeQty ? Color.FromArgb(21, 128, 61) : Color.FromArgb(156, 163, 175));
            }
        }

        /// <summary>
        /// When _isDiscountPercentage is true _btnInlineTypeYuzde gets the blue fill and white text
        /// and _btnInlineTypeTutar the light slate pair; otherwise the two are swapped.
        /// </summary>
        private void UpdateInlineTypeButtons()
        {
            // Hangi buton aktifse o odaklanır, diğeri soluklaşır
            if (_isDiscountPercentage)
            {
                ApplyTouchColoredFlat(_btnInlineTypeYuzde, Color.FromArgb(37, 99, 235), Color.White);
                ApplyTouchColoredFlat(_btnInlineTypeTutar, Color.FromArgb(241, 245, 249), Color.FromArgb(71, 85, 105));
            }
            else
            {
                ApplyTouchColoredFlat(_btnInlineTypeTutar, Color.FromArgb(37, 99, 235), Color.White);
                ApplyTouchColoredFlat(_btnInlineTypeYuzde, Color.FromArgb(241, 245, 249), Color.FromArgb(71, 85, 105));
            }
        }

        /// <summary>
        /// Üstteki tutar·yüzde alanını her durumda görünür bırakır ve numpad tuşlarını panele göre yeniden boyutlandırır.
        /// </summary>
        private void CollapseNumpadTopArea(bool collapsed)
        {
            if (_panelInlineOp == null)
                return;

            // Anlık fiyat / yüzde: her zaman görünür
            _panelInlineOp.Visible = !collapsed;
            _panelInlineOp.Dock = DockStyle.Fill;
            // Profile sizes and cell bounds are recomputed only when the area is opened, not when
            // it is collapsed.
            if (!collapsed)
            {
                ApplyInlineDiscountProfileSizes();
                // Üst alan açıldıktan sonra tuş hücrelerinin sınırları yeniden hesaplanır.
                EnsureNumpadCellsFit();
            }

            // The host border and padding are reapplied on every call, skipped when the host is
            // missing or disposed.
            if (_panelOperationHost != null && !_panelOperationHost.IsDisposed)
            {
                _panelOperationHost.BorderStyle = BorderStyle.FixedSingle;
                _panelOperationHost.Padding = new Padding(4, 2, 4, 2);
            }

            // Visibility is forced back on here, so even with collapsed set to true the panel ends
            // visible and collapsing only skips the resize steps above.
            if (_panelInlineOp != null)
                _panelInlineOp.Visible = true;
            // Fonts are adapted last so they are scaled against the host size after the steps
            // above.
            AdaptNumpadChromeForSize();
        }

        /// <summary>Küçük satır yüksekliğinde numpad fontlarını satır yüksekliğine orantılı olarak küçültür.</summary>
        private void AdaptNumpadChromeForSize()
        {
            if (panelRightNumpadHost == null)
                return;

            var p = PosLayout;
            var digitSize = p.NumpadDigitFontPt;
            var actionSize = p.NumpadActionFontPt;

            var hostH = panelRightNumpadHost.ClientSize.Height;
            // Row height is the host's client height minus vertical padding, floored at 40, split
            // into five rows with integer division; a 300 px host with 10 px padding gives 290 / 5
            // = 58.
            var rawRow = Math.Max(40, hostH - panelRightNumpadHost.Padding.Vertical) / 5;
            // Fonts shrink only when a row is shorter than the minimum cell height plus 8; with a
            // minimum of 50 and a 40 px row the digit size becomes at most max(8, 15.2) = 15.2 pt
            // and the action size at most max(7.5, 12.8) = 12.8 pt.
            if (rawRow > 0 && rawRow < p.NumpadMinCellHeight + 8)
            {
                digitSize = Math.Min(digitSize, Math.Max(8.0f, rawRow * 0.38f));
                actionSize = Math.Min(actionSize, Math.Max(7.5f, rawRow * 0.32f));
            }

            var digitFore = Color.FromArgb(18, 22, 30);
            var digitBorder = Color.FromArgb(160, 168, 180);
            // ControlGap is clamped to 2 or 3 px for key margins.
            var gap = Math.Min(3, Math.Max(2, p.ControlGap));

            // Walks the whole control tree under the given root, restyling every control that
            // IsNumpadKeyButton accepts.
            void Style(Control root)
            {
                if (root == null)
                    return;
                foreach (Control child in root.Controls)
                {
                    if (child is SimpleButton btn && IsNumpadKeyButton(btn))
                    {
                        btn.Margin = new Padding(gap);
                        btn.MinimumSize = Size.Empty;
                        btn.MaximumSize = Size.Empty;
                        btn.AutoSize = false;
                        btn.Dock = DockStyle.Fill;
                        btn.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                        btn.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
                        btn.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
                        btn.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
                        btn.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.None;
                        btn.Appearance.Options.UseTextOptions = true;
                        // Digit keys, "." and "00" get the digit font plus fixed text and border
                        // colors; other keys only get the action font and keep their own colors.
                        if (btn.Text != null
                            && (btn.Text.Length > 0 && char.IsDigit(btn.Text[0]) || btn.Text == "." || btn.Text == "00"))
                        {
                            btn.Appearance.Font = MakeUiFont("Segoe UI Semibold", digitSize, FontStyle.Bold);
                            btn.Appearance.ForeColor = digitFore;
                            btn.Appearance.BorderColor = digitBorder;
                            btn.Appearance.Options.UseFont = true;
                            btn.Appearance.Options.UseForeColor = true;
                            btn.Appearance.Options.UseBorderColor = true;
                        }
                        else
                        {
                            btn.Appearance.Font = MakeUiFont("Segoe UI Semibold", actionSize, FontStyle.Bold);
                            btn.Appearance.Options.UseFont = true;
                        }
                    }
                    // Recurses so keys nested in inner panels or tables are also reached.
                    if (child.HasChildren)
                        Style(child);
                }
            }
            Style(panelRightNumpadHost);
            // The key grid is refitted after styling because the table fit replaces the Fill
            // docking set above with explicit bounds.
            FitNumpadKeyGrid();
        }

        /// <summary>
        /// Recognizes keys purely by caption: one of the fixed captions or a single digit; any
        /// other text, including empty or null, is not a key.
        /// </summary>
        private static bool IsNumpadKeyButton(SimpleButton btn)
        {
            if (btn == null || string.IsNullOrEmpty(btn.Text))
                return false;
            var t = btn.Text;
            if (t == "." || t == "00" || t == "Sil" || t == "Temizle" || t == "Enter" || t == "Vazgeç" || t == "Uygula")
                return true;
            return t.Length == 1 && char.IsDigit(t[0]);
        }

        /// <summary>
        /// Searches depth-first under each child of the host, without checking the host itself, and
        /// returns the first table found or null.
        /// </summary>
        private TableLayoutPanel FindNumpadKeyTable()
        {
            if (panelRightNumpadHost == null)
                return null;
            foreach (Control c in panelRightNumpadHost.Controls)
            {
                var table = FindNumpadKeyTable(c);
                if (table != null)
                    return table;
            }
            return null;
        }

        /// <summary>
        /// Checks the root first, then its children in collection order, so the first match in tree
        /// order wins.
        /// </summary>
        private static TableLayoutPanel FindNumpadKeyTable(Control root)
        {
            if (root is TableLayoutPanel tlp && tlp.Name == "tableLayoutNumpadKeys")
                return tlp;
            foreach (Control c in root.Controls)
            {
                var table = FindNumpadKeyTable(c);
                if (table != null)
                    return table;
            }
            return null;
        }

        /// <summary>
        /// Tuş tablosunu eşit hücrelere böler ve her tuşu hücresine sığacak şekilde konumlandırır; bkz. <see cref="CollapseNumpadTopArea"/>.
        /// </summary>
        private void FitNumpadKeyGrid()
        {
            // Interlocked.Exchange acts as a reentrancy guard: setting bounds can trigger layout
            // events that call back in, and a nested call returns immediately; the flag is cleared
            // in finally.
            if (System.Threading.Interlocked.Exchange(ref _numpadFitLock, 1) == 1)
                return;
            try
            {
                var tlp = FindNumpadKeyTable();
                // Only a three-column table is handled, and a table narrower than 40 px is left
                // unchanged.
                if (tlp == null || tlp.IsDisposed || tlp.ColumnCount != 3)
                    return;
                var innerClientSize = tlp.ClientSize;
                if (innerClientSize.Width < 40)
                    return;

                // Layout is suspended so the style changes below are applied in one pass.
                tlp.SuspendLayout();
                tlp.AutoSize = false;
                tlp.Dock = DockStyle.Fill;
                // FixedSize stops the table from adding rows or columns when controls are placed.
                tlp.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
                tlp.Padding = Padding.Empty;
                // Each column gets an equal third of the width.
                for (var i = 0; i < tlp.ColumnStyles.Count; i++)
                {
                    tlp.ColumnStyles[i].SizeType = SizeType.Percent;
                    tlp.ColumnStyles[i].Width = 100f / 3f;
                }

                // Rows share the height equally, with Math.Max guarding against a zero row count;
                // four rows give 25% each.
                var rows = Math.Max(1, tlp.RowCount);
                for (var i = 0; i < tlp.RowStyles.Count; i++)
                {
                    tlp.RowStyles[i].SizeType = SizeType.Percent;
                    tlp.RowStyles[i].Height = 100f / rows;
                }

                var cellInsets = 3;
                // Buttons are taken off docking so their position and size can be set explicitly
                // after layout.
                foreach (Control c in tlp.Controls)
                {
                    if (c is SimpleButton b)
                    {
                        b.AutoSize = false;
                        b.MinimumSize = Size.Empty;
                        b.MaximumSize = Size.Empty;
                        b.Margin = new Padding(cellInsets);
                        b.Dock = DockStyle.None;                             // hucrenin boyutuna gore ayarla
                        b.Anchor = AnchorStyles.Top | AnchorStyles.Left;    // konum ve boyut asagida SetBounds ile verilir
                    }
                }

                // Layout is resumed with a forced pass so GetColumnWidths and GetRowHeights return
                // sizes based on the new percent styles.
                tlp.ResumeLayout(true);

                var columnWidths = tlp.GetColumnWidths();
                var rowHeights = tlp.GetRowHeights();
                if (columnWidths == null || rowHeights == null)
                    return;

                // Running sums give each column's left edge from the (now zero) padding; widths
                // 100, 100, 101 give starts 0, 100, 200.
                var columnStarts = new int[columnWidths.Length];
                var startX = tlp.Padding.Left;
                for (var cx = 0; cx < columnWidths.Length; cx++)
                {
                    columnStarts[cx] = startX;
                    startX += columnWidths[cx];
                }

                // Row tops are computed the same way from the row heights.
                var rowStarts = new int[rowHeights.Length];
                var startY = tlp.Padding.Top;
                for (var ry = 0; ry < rowHeights.Length; ry++)
                {
                    rowStarts[ry] = startY;
                    startY += rowHeights[ry];
                }

                foreach (Control c in tlp.Controls)
                {
                    if (c is SimpleButton b)
                    {
                        // Controls whose cell position is negative or beyond the measured columns
                        // and rows are skipped.
                        var pos = tlp.GetPositionFromControl(b);
                        if (pos.Column >= 0 && pos.Row >= 0 && pos.Column < columnWidths.Length && pos.Row < rowHeights.Length)
                        {
                            // Each key is inset 3 px on every side with a floor of 8 px; a 100 px
                            // column and 60 px row at column 1, row 2 (row starts 0, 60, 120)
                            // gives bounds (103, 123, 94, 54).
                            var cw = Math.Max(8, columnWidths[pos.Column] - cellInsets * 2);
                            var rh = Math.Max(8, rowHeights[pos.Row] - cellInsets * 2);
                            b.SetBounds(
                                columnStarts[pos.Column] + cellInsets,
                                rowStarts[pos.Row] + cellInsets,
                                cw,
                                rh);
                        }
                    }
                }
            }
            finally
            {
                System.Threading.Interlocked.Exchange(ref _numpadFitLock, 0);
            }
        }

        /// <summary>
        /// Builds a flat white digit key that takes no tab stop and fills its cell; DevExpress
        /// applies an appearance value only when its matching Use option is set, hence the four
        /// flags, and the button is then passed to ApplyTouchNumpadWhiteKey.
        /// </summary>
        private static SimpleButton CreateNumpadWhiteButton(string text)
        {
            var button = new SimpleButton
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = new Padding(2),   // 2 px kenar boslugu
                TabStop = false,
                AutoSize = false,
                MinimumSize = Size.Empty
            };
            // UseDefaultLookAndFeel must be false for the Flat style set on the button to take
            // effect instead of the application default.
            button.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            button.LookAndFeel.UseDefaultLookAndFeel = false;
            button.Appearance.Font = NumpadDigitFont;
            button.Appearance.ForeColor = Color.FromArgb(18, 22, 30);
            button.Appearance.BackColor = Color.White;
            button.Appearance.BorderColor = Color.FromArgb(160, 168, 180);
            button.Appearance.Options.UseBackColor = true;
            button.Appearance.Options.UseForeColor = true;
            button.Appearance.Options.UseBorderColor = true;
            button.Appearance.Options.UseFont = true;
            ApplyTouchNumpadWhiteKey(button);
            return button;
        }

        /// <summary>
        /// Builds the delete key with PosNumpadDelete as background, dark red text and the action
        /// font, and passes the same colors to ApplyTouchNumpadDeleteKey.
        /// </summary>
        private static SimpleButton CreateNumpadDeleteButton(string text)
        {
            var back = PosNumpadDelete;
            var fore = Color.FromArgb(140, 20, 28);
            var button = new SimpleButton
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = new Padding(2),   // 2 px kenar boslugu
                TabStop = false,
                AutoSize = false,
                MinimumSize = Size.Empty
            };
            button.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            button.LookAndFeel.UseDefaultLookAndFeel = false;
            button.Appearance.Font = NumpadActionFont;
            button.Appearance.BackColor = back;
            button.Appearance.ForeColor = fore;
            button.Appearance.Options.UseBackColor = true;
            button.Appearance.Options.UseForeColor = true;
            button.Appearance.Options.UseFont = true;
            ApplyTouchNumpadDeleteKey(button, back, fore);
            return button;
        }

        /// <summary>
        /// Builds an action key in the caller's colors with the action font and hands the same
        /// colors to ApplyTouchColoredFlat.
        /// </summary>
        private static SimpleButton CreateNumpadActionButton(string text, Color back, Color fore)
        {
            var button = new SimpleButton
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = new Padding(2),   // 2 px kenar boslugu
                TabStop = false,
                AutoSize = false,
                MinimumSize = Size.Empty
            };
            button.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            button.LookAndFeel.UseDefaultLookAndFeel = false;
            button.Appearance.Font = NumpadActionFont;
            button.Appearance.BackColor = back;
            button.Appearance.ForeColor = fore;
            button.Appearance.Options.UseBackColor = true;
            button.Appearance.Options.UseForeColor = true;
            button.Appearance.Options.UseFont = true;
            ApplyTouchColoredFlat(button, back, fore);
            return button;
        }

        /// <summary>
        /// Handles every digit, separator and "00" key; nothing happens while sale operations are
        /// blocked, and the mode decides whether the value being edited or the pending scan
        /// quantity changes.
        /// </summary>
        private void AppendBarcodeToken(string token)
        {
            if (IsSaleOperationsBlocked())
                return;

            // Editing branch: the key is applied directly to the value being edited.
            if (_currentInputMode != InputMode.Normal)
            {
                // Onceki deger temizlenmesi bekleniyorsa yeni giris bos baslar
                if (_inlineInputNeedsClear)
                {
                    _txtInlineInput.Text = "";
                    _inlineInputNeedsClear = false;
                }

                var current = _txtInlineInput.Text ?? "";

                // Only one decimal separator is allowed; a separator on an empty or "0,00" value
                // gets a leading zero, giving "0." or "0,".
                if (token == "." || token == ",")
                {
                    if (current.Contains(".") || current.Contains(","))
                        return;
                    if (current == "" || current == "0,00")
                        current = "0";
                }

                // "00" on an empty or zero value leaves "0"; after a separator it is ignored once
                // two decimals exist and is cut to one zero after one decimal, so "1,5" plus "00"
                // becomes "1,50".
                if (token == "00")
                {
                    if (current == "" || current == "0" || current == "0,00")
                    {
                        _txtInlineInput.Text = "0";
                        return;
                    }
                    if (current.Contains(".") || current.Contains(","))
                    {
                        var parts = current.Split('.', ',');
                        if (parts.Length > 1 && parts[1].Length >= 2)
                            return;
                        if (parts.Length > 1 && parts[1].Length == 1)
                            token = "0";
                    }
                }

                // A lone zero is replaced by the next digit ("0" plus "7" gives "7") but kept
                // before a separator ("0" plus "." gives "0.").
                if (current == "0" || current == "0,00")
                {
                    if (token != "." && token != ",")
                        current = "";
                }

                _txtInlineInput.Text = current + token;
            }
            else
            {
                // Normal branch: the box holds the pending scan quantity, and any zero-like text
                // counts as empty.
                var pending = _txtInlineInput == null ? string.Empty : (_txtInlineInput.Text ?? string.Empty);
                if (pending == "0" || pending == "0,00" || pending == "0.00")
                    pending = string.Empty;

                if (token == "." || token == ",")
                {
                    if (pending.Contains(".") || pending.Contains(","))
                        return;
                    if (pending.Length == 0)
                        pending = "0";
                }
                else if (token == "00")
                {
                    // "00" on an empty quantity shows "0" rather than building a leading-zero
                    // number.
                    if (pending.Length == 0)
                    {
                        ShowPendingScanQuantity("0");
                        FocusBarcodeInput();
                        return;
                    }
                    if (pending.Contains(".") || pending.Contains(","))
                    {
                        var parts = pending.Split('.', ',');
                        // After a separator "00" is refused once three decimals exist, otherwise
                        // appended whole, so "2,5" plus "00" becomes "2,500".
                        if (parts.Length > 1 && parts[1].Length >= 3)
                            return;
                    }
                }

                // Focus goes back to the barcode box after each key so the next scan lands there.
                ShowPendingScanQuantity(pending + token);
                FocusBarcodeInput();
            }
        }

        /// <summary>
        /// Removes one character, skipped while sale operations are blocked; in editing modes a
        /// value marked for clearing is reset to "0" in one step, and an empty result becomes "0".
        /// </summary>
        private void NumpadBackspace()
        {
            if (IsSaleOperationsBlocked())
                return;

            if (_currentInputMode != InputMode.Normal)
            {
                if (_inlineInputNeedsClear)
                {
                    _txtInlineInput.Text = "0";
                    _inlineInputNeedsClear = false;
                    return;
                }
                var cur = _txtInlineInput.Text ?? string.Empty;
                if (cur.Length == 0 || cur == "0")
                    return;
                cur = cur.Substring(0, cur.Length - 1);
                if (cur.Length == 0) cur = "0";
                _txtInlineInput.Text = cur;
            }
            else
            {
                // In Normal mode the pending quantity is shortened first, with zero-like text
                // treated as "0"; "12" becomes "1", then "0".
                var pending = _txtInlineInput == null ? "0" : (_txtInlineInput.Text ?? string.Empty);
                if (pending == "0,00" || pending == "0.00")
                    pending = "0";
                if (pending.Length > 0 && pending != "0")
                {
                    pending = pending.Substring(0, pending.Length - 1);
                    if (pending.Length == 0 || pending == "0")
                        pending = "0";
                    ShowPendingScanQuantity(pending);
                    FocusBarcodeInput();
                    return;
                }

                // Only when no quantity is pending does backspace delete from the barcode text
                // instead.
                var currentBarcode = txtBarcode.Text ?? string.Empty;
                if (currentBarcode.Length == 0)
                    return;
                txtBarcode.Text = currentBarcode.Substring(0, currentBarcode.Length - 1);
                // The caret is moved to the end so further typing appends.
                txtBarcode.SelectionStart = txtBarcode.Text.Length;
                txtBarcode.Focus();
            }
        }

        /// <summary>
        /// Updates the box only in Normal mode; empty text is shown as "0", which is drawn gray,
        /// disarms the prefix flag and hides the hint, while any other text is drawn green.
        /// </summary>
        private void ShowPendingScanQuantity(string text)
        {
            if (_txtInlineInput == null || _currentInputMode != InputMode.Normal)
                return;
            _txtInlineInput.Text = string.IsNullOrEmpty(text) ? "0" : text;
            var hasPending = _txtInlineInput.Text != "0";
            _txtInlineInput.ForeColor = hasPending ? Color.FromArgb(21, 128, 61) : Color.FromArgb(156, 163, 175);
            _txtInlineInput.BackColor = hasPending ? Color.FromArgb(236, 253, 245) : Color.FromArgb(243, 244, 246);
            if (!hasPending)
                _barcodeQtyPrefixArmed = false;
            UpdateScanQtyHint();
        }

        /// <summary>
        /// Returns the pending quantity once and resets the box to "0" so it applies to a single
        /// scan; zero-like, unparsable or non-positive text gives null and leaves the box
        /// unchanged.
        /// </summary>
        private decimal? ConsumePendingScanQuantity()
        {
            if (_currentInputMode != InputMode.Normal || _txtInlineInput == null)
                return null;
            var raw = (_txtInlineInput.Text ?? string.Empty).Trim();
            if (raw.Length == 0 || raw == "0" || raw == "0." || raw == "0," || raw == "0,00" || raw == "0.00")
                return null;
            decimal qty;
            if (!CartRowPricePopup.TryParseKeypadAmount(raw, out qty) || qty <= 0m)
                return null;
            ShowPendingScanQuantity("0");
            return qty;
        }

        /// <summary>
        /// The prefix flag is cleared as well, so the prefix path does not discard a quantity
        /// entered afterwards.
        /// </summary>
        private void DiscardPendingScanQuantity()
        {
            _barcodeQtyPrefixArmed = false;
            ShowPendingScanQuantity("0");
        }

        /// <summary>
        /// Barkoda <c>2*</c> yazılınca miktar bekleyen miktar alanına aktarılır.
        /// </summary>
        private void SyncPendingQuantityFromBarcodeText(string text)
        {
            decimal qty;
            string barcode;
            if (PosQuantityPrefix.TrySplit(text, out qty, out barcode))
            {
                _barcodeQtyPrefixArmed = true;
                ShowPendingScanQuantity(PosQuantityPrefix.FormatQuantityText(qty));
                return;
            }

            if (_barcodeQtyPrefixArmed)
                DiscardPendingScanQuantity();
        }

        /// <summary>
        /// The hint shows only for a valid positive pending quantity, and the barcode box is relaid
        /// because the hint width changes its room.
        /// </summary>
        private void UpdateScanQtyHint()
        {
            if (_lblScanQtyHint == null || _lblScanQtyHint.IsDisposed)
                return;

            decimal qty;
            var has = TryPeekPendingScanQuantity(out qty);
            _lblScanQtyHint.Text = has ? PosQuantityPrefix.FormatWaitingHint(qty) : string.Empty;
            _lblScanQtyHint.Visible = has;
            LayoutScanQtyHint();
        }

        /// <summary>
        /// Same checks and parsing as ConsumePendingScanQuantity, but the box is left unchanged.
        /// </summary>
        private bool TryPeekPendingScanQuantity(out decimal qty)
        {
            qty = 0m;
            if (_currentInputMode != InputMode.Normal || _txtInlineInput == null)
                return false;
            var raw = (_txtInlineInput.Text ?? string.Empty).Trim();
            if (raw.Length == 0 || raw == "0" || raw == "0." || raw == "0," || raw == "0,00" || raw == "0.00")
                return false;
            return CartRowPricePopup.TryParseKeypadAmount(raw, out qty) && qty > 0m;
        }

        /// <summary>
        /// Places the hint 42 px in from the container's right edge, at least 40 px from its left,
        /// and vertically centered; the barcode box starts at x 36 with height clamped to 28–34 px.
        /// </summary>
        private void LayoutScanQtyHint()
        {
            if (_lblScanQtyHint == null || _barcodeSearchContainer == null || txtBarcode == null)
                return;

            var pad = 6;
            var barH = _barcodeSearchContainer.Height;
            var textH = Math.Max(28, Math.Min(34, barH - pad));
            var hintW = 0;
            if (_lblScanQtyHint.Visible && !string.IsNullOrEmpty(_lblScanQtyHint.Text))
            {
                hintW = _lblScanQtyHint.PreferredWidth;
                var hintRight = _barcodeSearchContainer.Width - 42;
                _lblScanQtyHint.Bounds = new Rectangle(
                    Math.Max(40, hintRight - hintW),
                    Math.Max(0, (barH - _lblScanQtyHint.PreferredHeight) / 2),
                    hintW,
                    _lblScanQtyHint.PreferredHeight);
            }

            // Barcode width is the container width minus 85, minus the hint width plus 8 when
            // shown, floored at 40; a 400 px container with a 90 px hint gives 217 px, with the
            // hint at x 268.
            var textW = Math.Max(40, _barcodeSearchContainer.Width - 85 - (hintW > 0 ? hintW + 8 : 0));
            var textY = Math.Max(0, (barH - textH) / 2);
            txtBarcode.SetBounds(36, textY, textW, textH);
        }

        /// <summary>
        /// Enter / fiş kesme sonrası açıkta kalan <c>2*</c> öneki tüketilir (miktar kutusu zaten ayrı hanede).
        /// </summary>
        private void ClearBarcodeQuantityPrefixAfterUse()
        {
            if (txtBarcode == null)
                return;
            decimal ignoredQty;
            string ignoredBarcode;
            if (!PosQuantityPrefix.TrySplit(txtBarcode.Text, out ignoredQty, out ignoredBarcode))
                return;

            _ignoreNextBarcodeTextChange = true;
            txtBarcode.Text = string.Empty;
            ScheduleFocusBarcodeInput();
        }

        // --- FAST SALE LAYOUT ---
        private void MainForm_Load_FastSaleLayout(object sender, EventArgs e)
        {
            // The handler unsubscribes itself so its body runs once.
            Load -= MainForm_Load_FastSaleLayout;
            PosUiPerfLog("Load start", null);
            var mainLoadSw = Stopwatch.StartNew();
            // Responsive layout is suppressed while the form is fitted to the working area, and
            // the fingerprint is reset in finally so both are restored even if fitting throws.
            _suppressResponsiveLayout = true;
            try { EnsureFormFitsWorkingArea(); }
            finally
            {
                _suppressResponsiveLayout = false;
                _layoutFingerprint = int.MinValue;
            }
            PosUiPerfLog("First layout start", null);
            ApplyResponsiveLayout();
            PosUiPerfLog("First layout done", "ms=" + mainLoadSw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
            RefreshShiftStatusChrome();
            NotifyShiftModeOnStartup();
            // Account sync is started in the background with the current settings.
            PosAccountSyncRunner.RunInBackground(_appSettings, "main-form-load");
            // Catalog SignalR ana threadi bekletmesin diye çift BeginInvoke ile ertelenir.
            BeginInvoke(new Action(() =>
            {
                if (IsDisposed)
                    return;
                // The second BeginInvoke posts another message, placing catalog sync after
                // messages queued in between; each callback checks IsDisposed because the form may
                // close before it runs.
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed)
                        return;
                    var catalogSw = Stopwatch.StartNew();
                    StartCatalogLiveSync();
                    // Exceptions from starting the scale service are caught and ignored so they
                    // cannot stop the deferred sync step.
                    try { ScaleService.Instance.EnsureStarted(_appSettings); } catch { }
                    PosStartupPerfLog.MarkMs("SignalR StartCatalogLiveSync (schedule)", catalogSw.ElapsedMilliseconds);
                    PosUiPerfProfiler.MarkPhaseMs("SignalR.StartCatalogLiveSync", catalogSw.ElapsedMilliseconds);
                }));
            }));

            // Bekleyen müşteri kayıtları gönderim kuyruğuna alınır.
            try { CustomerService.EnqueueAllPendingCustomers(); } catch { }

            PosStartupPerfLog.Mark("MainForm Load end → InitializePrinter gate");
            // Printer setup runs after everything above has been started or scheduled.
            InitializePrinterOnSaleLoad();
            PosUiPerfLog("Load end", "ms=" + mainLoadSw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Renders product cards through ApplyGroupFilter when products are loaded but the product
        /// panel is missing or empty, then logs timing and counter totals only on the first call,
        /// guarded by _fastSaleFirstRenderLogged.
        /// </summary>
        private void EnsureProductCardsAfterShown()
        {
            if (IsDisposed)
                return;

            FastSalePanelRenderLog.Write(
                "EnsureProductCardsAfterShown",
                BuildFastSaleRenderState("shown-stage",
                    "before=" + (flowProducts?.Controls.Count ?? -1).ToString(CultureInfo.InvariantCulture)
                    + " renderedOnce=" + _hasRenderedVisibleProductsAtLeastOnce));

            var sw = Stopwatch.StartNew();
            if (_products.Count > 0 && (flowProducts == null || flowProducts.Controls.Count == 0))
                ApplyGroupFilter("EnsureProductCardsAfterShown");
            sw.Stop();

            if (!_fastSaleFirstRenderLogged)
            {
                _fastSaleFirstRenderLogged = true;
                PosStartupPerfLog.MarkMs("TotalFastSaleFirstRender", sw.ElapsedMilliseconds);
                PosStartupPerfLog.Write(
                    "VAT SQL PER CARD=" + _cardVatSqlQueryCount.ToString(CultureInfo.InvariantCulture)
                    + " vatMemoryResolves=" + _cardVatMemoryResolveCount.ToString(CultureInfo.InvariantCulture)
                    + " layoutPasses=" + _productHostLayoutPassCount.ToString(CultureInfo.InvariantCulture)
                    + " cards=" + (flowProducts?.Controls.Count ?? 0).ToString(CultureInfo.InvariantCulture));
            }
        }

    }
}
