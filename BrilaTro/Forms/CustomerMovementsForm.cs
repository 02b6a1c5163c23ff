/*
 * Shows one customer's ledger movements in a borderless dialog, with a DevExpress grid in the
 * middle, debt, credit and balance totals above it, and print and close buttons below. The
 * constructor loads the movements and totals once through CustomerLedgerService, and BuildUi then
 * stacks the header, summary chips, grid and footer into a four-row layout. The grid, the chips
 * and the printed statement all read those cached fields. Rows flagged IsVeresiyeSale get a print
 * button that builds a receipt model through InfoReceiptPrintService. The footer's print button
 * previews a paginated statement drawn by PrintPage, which keeps its place between pages in
 * _printIndex.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    /// <summary>
    /// Nothing reloads the movements after construction, so the grid, the chips and the statement
    /// all show the snapshot taken in the constructor.
    /// </summary>
    public sealed class CustomerMovementsForm : XtraForm
    {
        /// <summary>
        /// PageBack is shared by the main layout and the header row so they blend together, and
        /// Accent is shared by the left bar and the balance chip.
        /// </summary>
        private static readonly Color PageBack = Color.FromArgb(252, 252, 254);
        private static readonly Color Accent = Color.FromArgb(103, 58, 183);
        private readonly Customer _customer;
        private readonly List<CustomerLedgerMovement> _movements;
        private readonly decimal _totalDebt;
        private readonly decimal _totalCredit;
        /// <summary>
        /// Debt and credit totals come from the movement list, but the balance comes from
        /// customer.Balance, so the balance chip is not necessarily debt minus credit.
        /// </summary>
        private readonly decimal _balance;
        private GridControl _grid;
        /// <summary>
        /// Holds the index of the next movement to draw on paper. BeginPrint resets it to 0 and
        /// PrintPage advances it, so each page resumes at the first row the previous page did not
        /// fit.
        /// </summary>
        private int _printIndex;

        public CustomerMovementsForm(Customer customer)
        {
            _customer = customer ?? throw new ArgumentNullException(nameof(customer));
            // The printed statement uses this list in its given order, and the form never sorts it
            // itself.
            _movements = CustomerLedgerService.GetMovements(customer.Id);
            var totals = CustomerLedgerService.GetTotals(_movements);
            // As used here, Item1 is the debt total and Item2 the credit total.
            _totalDebt = totals.Item1;
            _totalCredit = totals.Item2;
            _balance = customer.Balance;
            BuildUi();
        }

        private void BuildUi()
        {
            // Scales layout relative to 96 DPI, so the fixed pixel sizes below grow on higher-DPI
            // screens.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            // With no title bar, closing is offered through the Escape handler below and the
            // footer close button.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            // KeyPreview lets the form's KeyDown see Escape even while the grid or a button has
            // focus.
            KeyPreview = true;
            // The 8-pixel padding over the gray form background shows as an outer border around
            // the frame panel.
            Padding = new Padding(8);
            BackColor = Color.FromArgb(158, 164, 178);
            ClientSize = new Size(840, 580);
            Text = "Hareketler — " + _customer.FullName;

            var accentBar = new Panel { Width = 5, Dock = DockStyle.Left, BackColor = Accent };
            var frame = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(152, 158, 172),
                Padding = new Padding(2),
            };

            var main = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = PageBack,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(16, 14, 16, 12),
            };
            // Header, summary and footer rows are fixed, and the grid row takes the rest. At
            // 840x580 that is 580 - 16 (form padding) - 4 (frame padding) - 26 (main padding) -
            // 188 (fixed rows) = 346 pixels for the grid at 96 DPI.
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 86F));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));

            var title = new LabelControl
            {
                Text = _customer.FullName ?? "Müşteri",
                AutoSizeMode = LabelAutoSizeMode.Vertical,
            };
            title.Appearance.Font = new Font("Segoe UI Semibold", 14F, FontStyle.Bold);
            title.Appearance.ForeColor = Color.FromArgb(22, 26, 36);

            // A blank or whitespace phone is shown as a dash, the same rule PrintPage applies.
            var phone = string.IsNullOrWhiteSpace(_customer.Phone) ? "-" : _customer.Phone;
            var subtitle = new LabelControl
            {
                Text = "Telefon: " + phone + "   ·   Cari hareketler",
                AutoSizeMode = LabelAutoSizeMode.Vertical,
            };
            subtitle.Appearance.Font = new Font("Segoe UI", 9.25F);
            subtitle.Appearance.ForeColor = Color.FromArgb(78, 84, 96);

            // Dock.Fill sizes this panel to its 52-pixel table row, so the Height value has no
            // lasting effect. The labels inside are placed by absolute location.
            var headerRow = new Panel { Dock = DockStyle.Fill, Height = 48, BackColor = PageBack };
            title.Location = new Point(0, 0);
            // The subtitle sits at y 26, just under the 14pt title.
            subtitle.Location = new Point(0, 26);
            headerRow.Controls.Add(title);
            headerRow.Controls.Add(subtitle);

            // Each control's row index matches the order of the RowStyles added above.
            main.Controls.Add(headerRow, 0, 0);
            main.Controls.Add(BuildSummaryPanel(), 0, 1);
            main.Controls.Add(BuildGrid(), 0, 2);
            main.Controls.Add(BuildFooter(), 0, 3);

            frame.Controls.Add(main);
            Controls.Add(frame);
            // The bar is added after the frame, so it is last in the collection. WinForms docks
            // from the end of the collection, so the bar claims its left strip before the frame
            // fills the remainder.
            Controls.Add(accentBar);
            KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    Close();
                }
            };
        }

        /// <summary>
        /// Chip margins of 6 | 3+3 | 6 leave equal gaps of 9 pixels between the three equal columns
        /// (6+3 and 3+6).
        /// </summary>
        private Control BuildSummaryPanel()
        {
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Margin = new Padding(0, 2, 0, 8),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 33.33F),
                    new ColumnStyle(SizeType.Percent, 33.33F),
                    new ColumnStyle(SizeType.Percent, 33.34F),
                },
            };

            grid.Controls.Add(MakeChip("Toplam Borç", _totalDebt, Color.FromArgb(180, 40, 70), new Padding(0, 0, 6, 0)), 0, 0);
            grid.Controls.Add(MakeChip("Toplam Alacak", _totalCredit, Color.FromArgb(0, 137, 123), new Padding(3, 0, 3, 0)), 1, 0);
            grid.Controls.Add(MakeChip("Bakiye", _balance, Accent, new Padding(6, 0, 0, 0)), 2, 0);
            return grid;
        }

        /// <summary>
        /// Builds one summary tile with a small caption above a large value in the given color.
        /// </summary>
        private static Control MakeChip(string caption, decimal value, Color valueColor, Padding margin)
        {
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = margin,
                BackColor = Color.FromArgb(248, 245, 255),
                Padding = new Padding(12, 8, 12, 8),
            };

            var lblCaption = new Label
            {
                Text = caption,
                Dock = DockStyle.Top,
                Height = 20,
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 106, 120),
                TextAlign = ContentAlignment.MiddleLeft,
            };

            // The amount is formatted with tr-TR currency, whatever the thread culture is,
            // matching the printed statement.
            var lblValue = new Label
            {
                Text = value.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")),
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI Semibold", 13.5F, FontStyle.Bold),
                ForeColor = valueColor,
                TextAlign = ContentAlignment.MiddleLeft,
            };

            // The value is added before the caption, so the caption (docked Top, added last) is
            // laid out first. It takes the top 20 pixels and the value fills what remains.
            panel.Controls.Add(lblValue);
            panel.Controls.Add(lblCaption);
            return panel;
        }

        private Control BuildGrid()
        {
            _grid = new GridControl { Dock = DockStyle.Fill };
            var view = new GridView(_grid);
            _grid.MainView = view;
            // Editing must be on at view level so the print column's button editor can take
            // clicks, and each data column then switches editing off on its own.
            view.OptionsBehavior.Editable = true;
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ColumnAutoWidth = true;
            view.OptionsView.ShowVerticalLines = DevExpress.Utils.DefaultBoolean.True;
            view.OptionsView.ShowHorizontalLines = DevExpress.Utils.DefaultBoolean.True;
            view.VertScrollVisibility = DevExpress.XtraGrid.Views.Base.ScrollVisibility.Auto;
            // With horizontal scrolling disabled, ColumnAutoWidth shrinks or stretches the columns
            // to fit the grid width.
            view.HorzScrollVisibility = DevExpress.XtraGrid.Views.Base.ScrollVisibility.Never;
            view.RowHeight = 34;
            view.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.CellFocus;
            view.OptionsSelection.EnableAppearanceFocusedCell = false;
            view.OptionsSelection.EnableAppearanceFocusedRow = true;
            view.Appearance.HeaderPanel.Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold);
            view.Appearance.Row.Font = new Font("Segoe UI", 9.5F);

            // FieldName must match a property name on CustomerLedgerMovement, or the column shows
            // no data.
            var colDate = new DevExpress.XtraGrid.Columns.GridColumn
            {
                FieldName = "MovementDateText",
                Caption = "Tarih",
                Visible = true,
                VisibleIndex = 0,
                Width = 125,
            };
            colDate.OptionsColumn.AllowEdit = false;
            colDate.OptionsColumn.ReadOnly = true;
            // The date, amount and print columns keep fixed widths, so the document-number and
            // description columns absorb any width change from auto-width.
            colDate.OptionsColumn.FixedWidth = true;
            view.Columns.Add(colDate);

            var colDoc = new DevExpress.XtraGrid.Columns.GridColumn
            {
                FieldName = "DocumentNo",
                Caption = "Belge No",
                Visible = true,
                VisibleIndex = 1,
                Width = 135,
            };
            colDoc.OptionsColumn.AllowEdit = false;
            colDoc.OptionsColumn.ReadOnly = true;
            view.Columns.Add(colDoc);

            var colDesc = new DevExpress.XtraGrid.Columns.GridColumn
            {
                FieldName = "Description",
                Caption = "Açıklama",
                Visible = true,
                VisibleIndex = 2,
                Width = 150,
            };
            colDesc.OptionsColumn.AllowEdit = false;
            colDesc.OptionsColumn.ReadOnly = true;
            view.Columns.Add(colDesc);

            var colDebt = new DevExpress.XtraGrid.Columns.GridColumn
            {
                FieldName = "Debt",
                Caption = "Borç",
                Visible = true,
                VisibleIndex = 3,
                Width = 100,
            };
            colDebt.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            // The grid's "c2" uses the current thread culture, while the chips and the printout
            // format with tr-TR explicitly.
            colDebt.DisplayFormat.FormatString = "c2";
            colDebt.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            colDebt.OptionsColumn.AllowEdit = false;
            colDebt.OptionsColumn.ReadOnly = true;
            colDebt.OptionsColumn.FixedWidth = true;
            view.Columns.Add(colDebt);

            var colCredit = new DevExpress.XtraGrid.Columns.GridColumn
            {
                FieldName = "Credit",
                Caption = "Alacak",
                Visible = true,
                VisibleIndex = 4,
                Width = 100,
            };
            colCredit.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colCredit.DisplayFormat.FormatString = "c2";
            colCredit.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            colCredit.OptionsColumn.AllowEdit = false;
            colCredit.OptionsColumn.ReadOnly = true;
            colCredit.OptionsColumn.FixedWidth = true;
            view.Columns.Add(colCredit);

            var colBal = new DevExpress.XtraGrid.Columns.GridColumn
            {
                FieldName = "RunningBalance",
                Caption = "Bakiye",
                Visible = true,
                VisibleIndex = 5,
                Width = 110,
            };
            colBal.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colBal.DisplayFormat.FormatString = "c2";
            colBal.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            colBal.OptionsColumn.AllowEdit = false;
            colBal.OptionsColumn.ReadOnly = true;
            colBal.OptionsColumn.FixedWidth = true;
            view.Columns.Add(colBal);

            // This unbound column carries no data of its own and exists only to host the per-row
            // print button.
            var colPrint = new DevExpress.XtraGrid.Columns.GridColumn
            {
                Caption = "Yazdır",
                FieldName = "PrintAction",
                UnboundType = DevExpress.Data.UnboundColumnType.Object,
                Visible = true,
                VisibleIndex = 6,
                Width = 55,
            };
            colPrint.OptionsColumn.FixedWidth = true;
            colPrint.OptionsColumn.AllowEdit = true;
            // ShowAlways draws the button on every eligible row without needing that cell to be
            // focused first.
            colPrint.ShowButtonMode = DevExpress.XtraGrid.Views.Base.ShowButtonModeEnum.ShowAlways;
            colPrint.AppearanceHeader.Options.UseTextOptions = true;
            colPrint.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            colPrint.AppearanceCell.Options.UseTextOptions = true;
            colPrint.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;

            // Print repository item (modern icon button)
            var repoPrint = new DevExpress.XtraEditors.Repository.RepositoryItemButtonEdit
            {
                AutoHeight = false,
                TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor,
                ButtonsStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple,
            };
            // Removes the editor's default button so only the glyph button below remains.
            repoPrint.Buttons.Clear();

            // The arguments are glyph kind, empty caption, automatic width (-1), enabled, visible,
            // right-hand side, centered image, and a 16-pixel printer icon drawn in code.
            var btn = new DevExpress.XtraEditors.Controls.EditorButton(
                DevExpress.XtraEditors.Controls.ButtonPredefines.Glyph,
                "",
                -1,
                true,
                true,
                false,
                DevExpress.XtraEditors.ImageLocation.MiddleCenter,
                CreatePrinterBitmap(16))
            {
                ToolTip = "Veresiye Bilgi Fişi Yazdır"
            };
            btn.Appearance.BackColor = Color.FromArgb(243, 238, 255);
            btn.Appearance.Options.UseBackColor = true;
            btn.AppearanceHovered.BackColor = Color.FromArgb(225, 215, 250);
            btn.AppearanceHovered.Options.UseBackColor = true;
            repoPrint.Buttons.Add(btn);

            // Empty repository item for non-veresiye rows
            var repoEmpty = new DevExpress.XtraEditors.Repository.RepositoryItemTextEdit
            {
                ReadOnly = true
            };

            // Both editors are registered with the grid so CustomRowCellEdit can switch between
            // them per row.
            _grid.RepositoryItems.Add(repoPrint);
            _grid.RepositoryItems.Add(repoEmpty);
            colPrint.ColumnEdit = repoPrint;
            view.Columns.Add(colPrint);

            // Eligible rows get the print button. Every other row gets a read-only text editor
            // over the column's empty value, so the cell looks blank and cannot be clicked to
            // print.
            view.CustomRowCellEdit += (s, e) =>
            {
                if (e.Column == colPrint)
                {
                    var mov = view.GetRow(e.RowHandle) as CustomerLedgerMovement;
                    if (mov != null && mov.IsVeresiyeSale)
                    {
                        e.RepositoryItem = repoPrint;
                    }
                    else
                    {
                        e.RepositoryItem = repoEmpty;
                    }
                }
            };

            // The click event does not pass a row, so the handler depends on the clicked row
            // having become the focused row.
            repoPrint.ButtonClick += (s, e) =>
            {
                var mov = view.GetFocusedRow() as CustomerLedgerMovement;
                if (mov != null && mov.IsVeresiyeSale)
                {
                    PrintMovementReceipt(mov);
                }
            };

            // Clicking inside the print cell of an eligible row also prints, and this handler
            // finds the row by its clicked handle rather than by focus.
            view.RowCellClick += (s, e) =>
            {
                if (e.Column == colPrint)
                {
                    var mov = view.GetRow(e.RowHandle) as CustomerLedgerMovement;
                    if (mov != null && mov.IsVeresiyeSale)
                    {
                        PrintMovementReceipt(mov);
                    }
                }
            };

            // BindingList wraps the same list instance that PrintPage walks, so the grid and the
            // statement share one data source.
            _grid.DataSource = new BindingList<CustomerLedgerMovement>(_movements);
            return _grid;
        }

        private void PrintMovementReceipt(CustomerLedgerMovement m)
        {
            // The same check as the callers, so any other caller passing a non-eligible or null
            // row gets a silent no-op.
            if (m == null || !m.IsVeresiyeSale) return;
            try
            {
                // 1. Yerel DB'den ürünleri bul
                string saleId = string.IsNullOrEmpty(m.LocalSaleId) ? m.DocumentNo : m.LocalSaleId;
                // Passes the row's RunningBalance, so the receipt shows the balance as of that
                // movement rather than the customer's current balance.
                var model = InfoReceiptPrintService.BuildModelForLocalSale(saleId, _customer, m.RunningBalance);

                // A missing model or one with no lines shows a warning and prints nothing.
                if (model == null || model.Lines == null || model.Lines.Count == 0)
                {
                    XtraMessageBox.Show(this, "Bu harekete ait satış veya ürün detayları yerel veritabanında bulunamadı.", "Bilgi Fişi Yazdır", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // 2. Yazdır
                InfoReceiptPrintService.PrintReceiptCopy(model, true, this);
            }
            catch (Exception ex)
            {
                // Any failure while building or printing is reported in a dialog and does not
                // propagate out of the grid event.
                XtraMessageBox.Show(this, "Fiş yazdırılırken hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shapes use fixed coordinates laid out for a 16-pixel canvas, so size changes only the
        /// bitmap dimensions. The bitmap is returned undisposed because the editor button keeps it
        /// as its image.
        /// </summary>
        private static Bitmap CreatePrinterBitmap(int size = 16)
        {
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                // Top paper
                using (var bTop = new SolidBrush(Color.FromArgb(240, 240, 245)))
                using (var pTop = new Pen(Color.FromArgb(120, 125, 140), 1f))
                {
                    g.FillRectangle(bTop, 4, 1, 8, 4);
                    g.DrawRectangle(pTop, 4, 1, 8, 4);
                }
                // Printer body
                using (var bBody = new SolidBrush(Color.FromArgb(103, 58, 183)))
                {
                    // The body overlaps the lower edge of the top paper, and the bottom paper
                    // drawn next covers the lower body. Each later fill paints over the earlier
                    // ones, so the drawing order gives the layered look.
                    g.FillRectangle(bBody, 2, 5, 12, 6);
                }
                // Bottom paper out
                using (var bBot = new SolidBrush(Color.White))
                using (var pBot = new Pen(Color.FromArgb(120, 125, 140), 1f))
                {
                    g.FillRectangle(bBot, 4, 8, 8, 6);
                    g.DrawRectangle(pBot, 4, 8, 8, 6);
                        using (var pLines = new Pen(Color.FromArgb(160, 164, 178), 1f))
                        {
                                g.DrawLine(pLines, 6, 10, 10, 10);
                                g.DrawLine(pLines, 6, 12, 10, 12);
                        }
                }
                // Green dot
                using (var bDot = new SolidBrush(Color.FromArgb(76, 175, 80)))
                {
                    // Drawn last, on the body above the bottom paper (y 6 to 8), so nothing paints
                    // over it.
                    g.FillEllipse(bDot, 11, 6, 2, 2);
                }
            }
            return bmp;
        }

        private Control BuildFooter()
        {
            var footer = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 50F),
                    new ColumnStyle(SizeType.Percent, 50F),
                },
            };

            // The footer buttons split the row into two equal halves, with statement printing on
            // the left and closing on the right.
            var btnPrint = CreateFooterButton("Yazdır", Color.FromArgb(103, 58, 183));
            btnPrint.Click += (_, __) => PrintStatement();

            var btnClose = CreateFooterButton("Kapat", Color.FromArgb(198, 40, 40));
            btnClose.Click += (_, __) => Close();

            footer.Controls.Add(btnPrint, 0, 0);
            footer.Controls.Add(btnClose, 1, 0);
            return footer;
        }

        private static SimpleButton CreateFooterButton(string text, Color back)
        {
            var btn = new SimpleButton
            {
                Text = text,
                Dock = DockStyle.Fill,
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 8, 0),
            };
            // The flat style with the default look-and-feel turned off lets the custom BackColor
            // show instead of the skin's colors.
            btn.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            btn.LookAndFeel.UseDefaultLookAndFeel = false;
            btn.Appearance.Font = new Font("Segoe UI Semibold", 10.5F, FontStyle.Bold);
            btn.Appearance.BackColor = back;
            btn.Appearance.ForeColor = Color.White;
            btn.Appearance.Options.UseBackColor = true;
            btn.Appearance.Options.UseForeColor = true;
            btn.Appearance.Options.UseFont = true;
            return btn;
        }

        private void PrintStatement()
        {
            // A new PrintDocument is made for each press, and its PrintPage handler reads the
            // form's cached fields.
            var pd = new PrintDocument();
            // Falls back from full name to id to a fixed name and replaces characters not allowed
            // in file names with "_", so the document name can serve as a file name.
            var safeName = PdfLauncherService.SanitizeFileName(_customer?.FullName ?? _customer?.Id.ToString() ?? "Musteri", "_");
            pd.DocumentName = "Musteri_Ekstre_" + safeName;
            // The preview renders the document, and printing from the preview runs it again.
            // Without this reset the second pass would start at the end of the list and print no
            // rows.
            pd.BeginPrint += (_, __) => _printIndex = 0;
            pd.PrintPage += PrintPage;

            // The preview dialog is modal and disposed as soon as the user closes it.
            using (var preview = new PrintPreviewDialog())
            {
                preview.Document = pd;
                preview.Width = 900;
                preview.Height = 700;
                preview.StartPosition = FormStartPosition.CenterParent;
                preview.ShowDialog(this);
            }
        }

        /// <summary>
        /// Every page redraws the full header, totals and column titles, then continues the rows
        /// from _printIndex until the page is full or the list ends.
        /// </summary>
        private void PrintPage(object sender, PrintPageEventArgs e)
        {
            var g = e.Graphics;
            var culture = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
            // All positions are measured from the margin bounds, and y moves down the page as each
            // block is drawn.
            float y = e.MarginBounds.Top;
            float left = e.MarginBounds.Left;
            float right = e.MarginBounds.Right;
            float width = e.MarginBounds.Width;

            using (var titleFont = new Font("Segoe UI Semibold", 14F, FontStyle.Bold))
            using (var bodyBold = new Font("Segoe UI Semibold", 10F, FontStyle.Bold))
            using (var bodyFont = new Font("Segoe UI", 9F))
            using (var smallFont = new Font("Segoe UI", 8F))
            {
                g.DrawString("MÜŞTERİ CARİ EKSTRE", titleFont, Brushes.Black, left, y);
                y += 28;
                g.DrawString(_customer.FullName ?? "", bodyBold, Brushes.Black, left, y);
                y += 20;
                g.DrawString("Tel: " + (string.IsNullOrWhiteSpace(_customer.Phone) ? "-" : _customer.Phone), bodyFont, Brushes.DimGray, left, y);
                y += 18;
                g.DrawString("Tarih: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm", culture), bodyFont, Brushes.DimGray, left, y);
                y += 22;
                g.DrawLine(Pens.Gray, left, y, right, y);
                y += 8;

                g.DrawString("Toplam Borç: " + _totalDebt.ToString("C2", culture), bodyFont, Brushes.Black, left, y);
                // The three totals start at 0%, 38% and 72% of the printable width, with the
                // balance in bold.
                g.DrawString("Toplam Alacak: " + _totalCredit.ToString("C2", culture), bodyFont, Brushes.Black, left + width * 0.38F, y);
                g.DrawString("Bakiye: " + _balance.ToString("C2", culture), bodyBold, Brushes.Black, left + width * 0.72F, y);
                y += 24;
                g.DrawLine(Pens.Gray, left, y, right, y);
                y += 10;

                // Column starts are fractions of the margin width. With a 650-pixel width, for
                // example, the debt column starts at 0.58 × 650 = 377 pixels from the left margin.
                var cols = new[] { 0F, 0.18F, 0.36F, 0.58F, 0.72F, 0.86F };
                var labels = new[] { "Tarih", "Belge", "Açıklama", "Borç", "Alacak", "Bakiye" };
                for (int i = 0; i < labels.Length; i++)
                {
                    g.DrawString(labels[i], bodyBold, Brushes.Black, left + width * cols[i], y);
                }
                y += 18;
                g.DrawLine(Pens.LightGray, left, y, right, y);
                y += 6;

                for (; _printIndex < _movements.Count; _printIndex++)
                {
                    var m = _movements[_printIndex];
                    // The check runs before drawing, leaving 40 pixels at the bottom. Returning
                    // here keeps _printIndex on the row that did not fit, so the next page draws
                    // it first, and the closing rule and caption are skipped on this page.
                    if (y > e.MarginBounds.Bottom - 40)
                    {
                        e.HasMorePages = true;
                        return;
                    }

                    g.DrawString(m.MovementDate.ToString("dd.MM.yy HH:mm", culture), smallFont, Brushes.Black, left + width * cols[0], y);
                    g.DrawString(Truncate(m.DocumentNo, 16), smallFont, Brushes.Black, left + width * cols[1], y);
                    g.DrawString(Truncate(m.Description, 22), smallFont, Brushes.Black, left + width * cols[2], y);
                    // Zero or negative debt and credit cells are left blank, while the balance
                    // column is always printed.
                    g.DrawString(m.Debt > 0 ? m.Debt.ToString("N2", culture) : "", smallFont, Brushes.Black, left + width * cols[3], y);
                    g.DrawString(m.Credit > 0 ? m.Credit.ToString("N2", culture) : "", smallFont, Brushes.Black, left + width * cols[4], y);
                    g.DrawString(m.RunningBalance.ToString("N2", culture), smallFont, Brushes.Black, left + width * cols[5], y);
                    y += 16;
                }

                // The closing rule and caption appear only on the page where the movement list
                // runs out.
                y += 10;
                g.DrawLine(Pens.Gray, left, y, right, y);
                y += 8;
                g.DrawString("TortadorPOS — Müşteri ekstre", smallFont, Brushes.Gray, left, y);
            }

            // Reached only after every row is drawn, which ends the print job.
            e.HasMorePages = false;
        }

        /// <summary>
        /// Null becomes an empty string. Longer text keeps max - 1 characters plus an ellipsis, so
        /// a 20-character value with max 16 gives 15 characters and "…". A max below 1 with
        /// non-empty text makes Substring throw.
        /// </summary>
        private static string Truncate(string value, int max)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= max)
            {
                return value ?? string.Empty;
            }

            return value.Substring(0, max - 1) + "…";
        }
    }
}
