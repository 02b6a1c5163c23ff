/*
 * Shows a shopping cart to the customer in a borderless DevExpress form with four stacked areas: a
 * company-name header, a middle card holding either a welcome label or the line-item grid, a
 * totals card, and a footer message. The constructor builds the whole layout and ends by calling
 * ApplyEmptyState. Callers place the form with PlaceOnScreen and then push data through
 * ApplyBranding, ApplyCart, ClearCart or SetCompanyName, which all reach ApplyBranding or
 * ApplyCart. Those two re-queue themselves onto the UI thread with BeginInvoke when called from
 * another thread. The _footerMessage field keeps the last footer text, so later updates that bring
 * no footer can reuse it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using BrilaTro.Models;

namespace BrilaTro.Forms
{
    public sealed class FrmCustomerDisplay : XtraForm
    {
        /// <summary>
        /// Shared palette for the constructor's border painters and Grid_CellPainting. BorderHeader
        /// is used for the header's bottom line and GridColor, and RowLine for the separators under
        /// data rows.
        /// </summary>
        private static readonly Color BgApp = Color.FromArgb(244, 246, 250);
        private static readonly Color BgCard = Color.White;
        private static readonly Color BorderSoft = Color.FromArgb(220, 224, 232);
        private static readonly Color BorderHeader = Color.FromArgb(216, 221, 229);
        private static readonly Color TextPrimary = Color.FromArgb(32, 36, 44);
        private static readonly Color TextMuted = Color.FromArgb(70, 76, 88);
        private static readonly Color HeaderBg = Color.FromArgb(236, 239, 244);
        private static readonly Color AccentGrand = Color.FromArgb(34, 158, 82);
        private static readonly Color RowLine = Color.FromArgb(226, 230, 238);

        private readonly Label _lblCompany;
        private readonly Label _lblWelcome;
        private readonly Label _lblFooter;
        private readonly DataGridView _grid;
        private readonly Label _lblSubtotal;
        private readonly Label _lblDiscount;
        private readonly Label _lblTax;
        private readonly Label _lblGrand;
        /// <summary>
        /// Holds the last trimmed footer text. ApplyCart falls back to it when given a null view,
        /// and SetCompanyName passes it back so only the company name changes.
        /// </summary>
        private string _footerMessage = string.Empty;

        public FrmCustomerDisplay()
        {
            Text = "Müşteri Ekranı";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = false;
            ControlBox = false;
            MaximizeBox = false;
            MinimizeBox = false;
            KeyPreview = true;
            BackColor = BgApp;
            DoubleBuffered = true;
            Font = new Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Point);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);

            // Root grid of four rows: a 74 px header, a middle card that takes all remaining
            // height, a 128 px totals card and a 44 px footer.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                BackColor = BgApp,
                Padding = new Padding(20, 10, 20, 10)
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 74f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 128f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));

            var header = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = BgCard,
                Padding = new Padding(16, 4, 16, 4),
                Margin = new Padding(0, 0, 0, 8)
            };
            // Draws a one-pixel border. Width - 1 and Height - 1 are used because DrawRectangle
            // covers width + 1 pixels, so the right and bottom edges stay inside the panel.
            header.Paint += (_, e) =>
            {
                using (var pen = new Pen(BorderSoft))
                    e.Graphics.DrawRectangle(pen, 0, 0, header.Width - 1, header.Height - 1);
            };

            _lblCompany = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = TextPrimary,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI Semibold", 28f, FontStyle.Bold, GraphicsUnit.Point),
                Text = string.Empty,
                AutoEllipsis = true
            };
            header.Controls.Add(_lblCompany);
            root.Controls.Add(header, 0, 0);

            var midCard = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = BgCard,
                Padding = new Padding(0),
                Margin = new Padding(0, 0, 0, 8)
            };
            midCard.Paint += (_, e) =>
            {
                using (var pen = new Pen(BorderSoft))
                    e.Graphics.DrawRectangle(pen, 0, 0, midCard.Width - 1, midCard.Height - 1);
            };

            // Shares midCard with _grid, and ApplyCart and ApplyEmptyState keep exactly one of the
            // two visible.
            _lblWelcome = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = TextMuted,
                BackColor = BgCard,
                Font = new Font("Segoe UI Semibold", 26f, FontStyle.Regular, GraphicsUnit.Point),
                Text = "Hoş Geldiniz",
                Visible = true,
                Padding = new Padding(16)
            };

            // Starts hidden and becomes visible only when ApplyCart receives a non-empty view. It
            // is read-only and blocks adding, deleting and resizing, so rows change only through
            // ApplyCart.
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = BgCard,
                BorderStyle = BorderStyle.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single,
                EnableHeadersVisualStyles = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AllowUserToResizeColumns = false,
                ReadOnly = true,
                MultiSelect = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ScrollBars = ScrollBars.Vertical,
                Visible = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 40
            };
            _grid.RowTemplate.Height = 39;
            // Advanced border styles are cleared and then only the bottom edge is set, so headers
            // and cells show horizontal lines but no vertical lines.
            _grid.AdvancedColumnHeadersBorderStyle.All = DataGridViewAdvancedCellBorderStyle.None;
            _grid.AdvancedColumnHeadersBorderStyle.Bottom = DataGridViewAdvancedCellBorderStyle.Single;
            _grid.AdvancedCellBorderStyle.All = DataGridViewAdvancedCellBorderStyle.None;
            _grid.AdvancedCellBorderStyle.Bottom = DataGridViewAdvancedCellBorderStyle.Single;
            _grid.GridColor = BorderHeader;
            _grid.DefaultCellStyle.BackColor = BgCard;
            _grid.DefaultCellStyle.ForeColor = TextPrimary;
            _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(236, 242, 250);
            _grid.DefaultCellStyle.SelectionForeColor = TextPrimary;
            _grid.DefaultCellStyle.Font = new Font("Segoe UI Semibold", 13.5f, FontStyle.Regular);
            _grid.DefaultCellStyle.Padding = new Padding(12, 4, 12, 4);
            _grid.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
            _grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            _grid.ColumnHeadersDefaultCellStyle.BackColor = HeaderBg;
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = TextPrimary;
            _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 13f, FontStyle.Bold);
            _grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            _grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(12, 4, 12, 4);
            _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = HeaderBg;
            _grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = TextPrimary;
            _grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;

            // The fill weights 48, 14, 18 and 20 add up to 100, so each column gets that
            // percentage of the width. On a 1000 px grid, for example, the product column is about
            // 480 px and the quantity column about 140 px.
            var colProduct = new DataGridViewTextBoxColumn { Name = "ColProduct", HeaderText = "Ürün", FillWeight = 48f };
            colProduct.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            colProduct.DefaultCellStyle.Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold, GraphicsUnit.Point);
            colProduct.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleLeft;
            var colQty = new DataGridViewTextBoxColumn { Name = "ColQty", HeaderText = "Miktar", FillWeight = 14f };
            colQty.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            colQty.DefaultCellStyle.Font = new Font("Segoe UI Semibold", 13.5f, FontStyle.Regular, GraphicsUnit.Point);
            colQty.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            var colPrice = new DataGridViewTextBoxColumn { Name = "ColPrice", HeaderText = "Birim Fiyat", FillWeight = 18f };
            colPrice.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            colPrice.DefaultCellStyle.Font = new Font("Segoe UI Semibold", 13.5f, FontStyle.Regular, GraphicsUnit.Point);
            colPrice.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            var colLine = new DataGridViewTextBoxColumn { Name = "ColLine", HeaderText = "Tutar", FillWeight = 20f };
            colLine.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            colLine.DefaultCellStyle.Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold, GraphicsUnit.Point);
            colLine.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            _grid.Columns.Add(colProduct);
            _grid.Columns.Add(colQty);
            _grid.Columns.Add(colPrice);
            _grid.Columns.Add(colLine);
            // Replaces the default painting of header and data cells with the custom version in
            // Grid_CellPainting.
            _grid.CellPainting += Grid_CellPainting;

            // Both children are docked Fill in the same card. This only works because one of them
            // is always hidden.
            midCard.Controls.Add(_grid);
            midCard.Controls.Add(_lblWelcome);
            root.Controls.Add(midCard, 0, 1);

            var totalsCard = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = BgCard,
                Padding = new Padding(20, 6, 20, 6),
                Margin = new Padding(0, 0, 0, 6)
            };
            totalsCard.Paint += (_, e) =>
            {
                using (var pen = new Pen(BorderSoft))
                    e.Graphics.DrawRectangle(pen, 0, 0, totalsCard.Width - 1, totalsCard.Height - 1);
            };

            // Captions go in the 52% column and amounts in the 48% column. The last row gets 46%
            // of the height and the three rows above it get 18% each, so the grand-total row is
            // about 2.5 times as tall as each of the others.
            var totals = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 4,
                BackColor = Color.Transparent
            };
            totals.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52f));
            totals.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48f));
            for (var i = 0; i < 3; i++)
                totals.RowStyles.Add(new RowStyle(SizeType.Percent, 18f));
            totals.RowStyles.Add(new RowStyle(SizeType.Percent, 46f));

            // The out parameter lets the helper assign the readonly value-label fields. This is
            // allowed only because the call is made inside the constructor.
            AddTotalRow(totals, 0, "Ara Toplam", out _lblSubtotal, 14f, FontStyle.Regular, TextMuted);
            AddTotalRow(totals, 1, "İndirim", out _lblDiscount, 14f, FontStyle.Regular, TextMuted);
            AddTotalRow(totals, 2, "Toplam KDV", out _lblTax, 14f, FontStyle.Regular, TextMuted);

            var grandCaption = new Label
            {
                Dock = DockStyle.Fill,
                Text = "GENEL TOPLAM",
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = TextPrimary,
                Font = new Font("Segoe UI Semibold", 18f, FontStyle.Bold, GraphicsUnit.Point),
                BackColor = Color.Transparent
            };
            // Starts with the same zero text that ApplyEmptyState writes, so the label is
            // consistent before any cart arrives.
            _lblGrand = new Label
            {
                Dock = DockStyle.Fill,
                Text = "₺0,00",
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = AccentGrand,
                Font = new Font("Segoe UI Semibold", 30f, FontStyle.Bold, GraphicsUnit.Point),
                BackColor = Color.Transparent
            };
            totals.Controls.Add(grandCaption, 0, 3);
            totals.Controls.Add(_lblGrand, 1, 3);

            totalsCard.Controls.Add(totals);
            root.Controls.Add(totalsCard, 0, 2);

            _lblFooter = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = TextMuted,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 13f, FontStyle.Regular, GraphicsUnit.Point),
                Text = string.Empty,
                AutoEllipsis = true
            };
            root.Controls.Add(_lblFooter, 0, 3);

            Controls.Add(root);
            // Runs after every control exists, because ApplyEmptyState touches all labels and the
            // grid. It leaves the form showing the welcome text with blank branding and zero
            // totals.
            ApplyEmptyState(string.Empty, string.Empty);
        }

        /// <summary>
        /// Paints column-header cells and visible data cells itself, so that each shows only a
        /// single bottom line. Any other cell, such as the top-left corner, is left to default
        /// painting. It returns early if there is no Graphics or another handler has already
        /// painted the cell.
        /// </summary>
        private void Grid_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.Graphics == null || e.Handled)
                return;

            // A row index of -1 means a column-header cell. Filling with HeaderBg directly gives
            // the header its colour whatever the default header painting would use.
            if (e.RowIndex == -1 && e.ColumnIndex >= 0)
            {
                using (var brush = new SolidBrush(HeaderBg))
                    e.Graphics.FillRectangle(brush, e.CellBounds);
                e.PaintContent(e.ClipBounds);
                using (var pen = new Pen(BorderHeader, 1f))
                {
                    // Bottom - 1 keeps the line inside the cell bounds, so the next row does not
                    // paint over it.
                    var y = e.CellBounds.Bottom - 1;
                    e.Graphics.DrawLine(pen, e.CellBounds.Left, y, e.CellBounds.Right - 1, y);
                }
                // Setting Handled stops the grid from running its own painting afterwards, which
                // would draw over the custom line.
                e.Handled = true;
                return;
            }

            // For data cells, passing true to PaintBackground keeps the selection colour on
            // selected cells. The line is then drawn over the background and content.
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && (e.State & DataGridViewElementStates.Visible) != 0)
            {
                e.PaintBackground(e.ClipBounds, true);
                e.PaintContent(e.ClipBounds);
                using (var pen = new Pen(RowLine, 1f))
                {
                    var y = e.CellBounds.Bottom - 1;
                    e.Graphics.DrawLine(pen, e.CellBounds.Left, y, e.CellBounds.Right - 1, y);
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Fills one row of the totals layout. The caption goes in column 0 and the value label in
        /// column 1, both with the same font and colour, and the value label is returned through
        /// the out parameter with an initial zero amount.
        /// </summary>
        private static void AddTotalRow(TableLayoutPanel layout, int row, string caption,
            out Label valueLabel, float fontSize, FontStyle style, Color color)
        {
            var captionLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = caption,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = color,
                Font = new Font("Segoe UI Semibold", fontSize, style, GraphicsUnit.Point),
                BackColor = Color.Transparent
            };
            valueLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = "₺0,00",
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = color,
                Font = new Font("Segoe UI Semibold", fontSize, style, GraphicsUnit.Point),
                BackColor = Color.Transparent
            };
            layout.Controls.Add(captionLabel, 0, row);
            layout.Controls.Add(valueLabel, 1, row);
        }

        /// <summary>
        /// Makes the form cover the whole of the given screen and throws on null. WindowState is
        /// reset to Normal before Bounds is set, so the new bounds apply to the visible window and
        /// not only to its maximized or restore size.
        /// </summary>
        public void PlaceOnScreen(Screen screen)
        {
            if (screen == null)
                throw new ArgumentNullException(nameof(screen));
            StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Normal;
            Bounds = screen.Bounds;
        }

        /// <summary>
        /// Calls made after the form is disposed are ignored. Before the handle exists, the call
        /// runs directly on the calling thread. Otherwise a call from another thread is queued with
        /// BeginInvoke and returns at once, and the queued call passes the same checks again on the
        /// UI thread. Null arguments become empty strings.
        /// </summary>
        public void ApplyBranding(string companyName, string footerMessage)
        {
            if (IsDisposed) return;
            if (IsHandleCreated && InvokeRequired)
            {
                BeginInvoke(new Action(() => ApplyBranding(companyName, footerMessage)));
                return;
            }
            _lblCompany.Text = (companyName ?? string.Empty).Trim();
            _footerMessage = (footerMessage ?? string.Empty).Trim();
            _lblFooter.Text = _footerMessage;
        }

        public void ApplyCart(CustomerDisplayCartView view)
        {
            if (IsDisposed) return;
            if (IsHandleCreated && InvokeRequired)
            {
                BeginInvoke(new Action(() => ApplyCart(view)));
                return;
            }

            // The company name always comes from the view and becomes empty when the view is null.
            // The footer falls back to the stored _footerMessage instead. For example, with footer
            // X already set, ApplyCart(null) clears the company name but keeps X.
            var company = view != null ? (view.CompanyName ?? string.Empty).Trim() : string.Empty;
            var footer = view != null ? (view.FooterMessage ?? string.Empty).Trim() : _footerMessage;
            _lblCompany.Text = company;
            _footerMessage = footer;
            _lblFooter.Text = _footerMessage;

            // A null view, or one whose IsEmpty is true, switches to the welcome state with zero
            // totals instead of filling the grid.
            if (view == null || view.IsEmpty)
            {
                ApplyEmptyState(company, footer);
                return;
            }

            _lblWelcome.Visible = false;
            _grid.Visible = true;
            // Suspending layout while the rows are rebuilt avoids a relayout on every Add, and
            // finally makes sure layout resumes even if adding a row throws.
            _grid.SuspendLayout();
            try
            {
                // The grid is rebuilt from scratch on every call, so the rows always match the
                // latest view exactly.
                _grid.Rows.Clear();
                var lines = view.Lines;
                for (var i = 0; i < lines.Count; i++)
                {
                    var line = lines[i];
                    // Null lines are skipped, so the grid can have fewer rows than Lines.Count. If
                    // every line is null, the grid is shown empty rather than the welcome label.
                    if (line == null) continue;
                    _grid.Rows.Add(
                        line.ProductName ?? string.Empty,
                        line.QuantityText ?? string.Empty,
                        FormatMoneyLabel(line.UnitPriceText),
                        FormatMoneyLabel(line.LineTotalText));
                }

                if (_grid.Rows.Count > 0)
                {
                    // Clears the default selection so that no row is highlighted on the customer's
                    // screen.
                    _grid.ClearSelection();
                    var lastIndex = _grid.Rows.Count - 1;
                    // Scrolls the last row into view so that the end of the list stays visible as
                    // lines grow. If setting the scroll index throws, for instance when the row
                    // cannot be displayed yet, the exception is ignored so the totals below still
                    // update.
                    try { _grid.FirstDisplayedScrollingRowIndex = lastIndex; }
                    catch { }
                }
            }
            finally
            {
                _grid.ResumeLayout();
            }

            // Totals arrive as decimals and go through FormatMoney. Line prices above arrive as
            // preformatted strings and go through FormatMoneyLabel.
            _lblSubtotal.Text = FormatMoney(view.Subtotal);
            _lblDiscount.Text = FormatMoney(view.Discount);
            _lblTax.Text = FormatMoney(view.Tax);
            _lblGrand.Text = FormatMoney(view.GrandTotal);
        }

        /// <summary>
        /// Builds a view with no lines and zero totals and sends it through ApplyCart. This way the
        /// thread check, the branding update and the empty handling all happen in one place.
        /// </summary>
        public void ClearCart(string companyName, string footerMessage)
        {
            ApplyCart(new CustomerDisplayCartView
            {
                CompanyName = companyName,
                FooterMessage = footerMessage,
                Lines = Array.Empty<CustomerDisplayCartLine>(),
                Subtotal = 0m,
                Discount = 0m,
                Tax = 0m,
                GrandTotal = 0m
            });
        }

        public void SetCompanyName(string companyName)
        {
            // Passes the stored footer back in, so only the company name changes.
            ApplyBranding(companyName, _footerMessage);
        }

        /// <summary>
        /// Has no thread check of its own, so it relies on being called from the constructor or
        /// from ApplyCart after marshalling. The totals are reset to a fixed literal instead of
        /// FormatMoney(0m), so this text does not depend on the current culture.
        /// </summary>
        private void ApplyEmptyState(string companyName, string footerMessage)
        {
            _lblCompany.Text = (companyName ?? string.Empty).Trim();
            _footerMessage = (footerMessage ?? string.Empty).Trim();
            _lblFooter.Text = _footerMessage;
            _grid.Rows.Clear();
            _grid.Visible = false;
            _lblWelcome.Visible = true;
            _lblSubtotal.Text = "₺0,00";
            _lblDiscount.Text = "₺0,00";
            _lblTax.Text = "₺0,00";
            _lblGrand.Text = "₺0,00";
        }

        /// <summary>
        /// N2 uses the current culture's separators and two decimals. For example, 1234.5 gives
        /// "₺1.234,50" under a Turkish culture and "₺1,234.50" under en-US, and -5 gives "₺-5,00"
        /// under a Turkish culture.
        /// </summary>
        private static string FormatMoney(decimal amount)
        {
            return "₺" + amount.ToString("N2");
        }

        /// <summary>
        /// Null or whitespace gives the zero amount. Text that already contains the lira sign
        /// anywhere is returned trimmed, and anything else gets the sign added in front, so "12,50"
        /// becomes "₺12,50" and " ₺12,50 " becomes "₺12,50".
        /// </summary>
        private static string FormatMoneyLabel(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return "₺0,00";
            var trimmed = raw.Trim();
            if (trimmed.IndexOf('₺') >= 0)
                return trimmed;
            return "₺" + trimmed;
        }
    }
}
