/*
 * Lists the till's most recent shifts (at most 250) in a borderless dialog, with Detay and Yazdır
 * buttons in every row. The constructor builds the UI and then calls LoadData. BuildUi creates the
 * grid and view, and ConfigureGrid adds seven read-only bound columns through AddCol and two
 * unbound action columns through AddActionCol. Those action columns use button editors made by
 * CreateActionButton. Detay opens ShiftDetailForm modally for the focused row. Yazdır reloads that
 * shift from PosShiftService and runs the closing report, but only for shifts that are closed.
 * LoadData replaces _rows with a fresh BindingList and rebinds the grid.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    /// <summary>
    /// Bu kasadaki son vardiyaları tarih/saat/kasiyer/durum bilgisiyle ve
    /// "Detay" / "Yazdır" butonlarıyla birlikte gösterir.
    /// </summary>
    public sealed class ShiftsListForm : DevExpress.XtraEditors.XtraForm
    {
        private static readonly Color PageBack = Color.FromArgb(252, 252, 254);
        private static readonly Color Accent = Color.FromArgb(38, 112, 42);

        /// <summary>
        /// Passed on to ShiftDetailForm and to the closing report; the constructor turns null into
        /// an empty string.
        /// </summary>
        private readonly string _userDisplayName;
        /// <summary>
        /// These are declared non-null but assigned only in BuildUi and ConfigureGrid, so they must
        /// not be touched before BuildUi has run.
        /// </summary>
        private GridControl _grid = null!;
        private GridView _view = null!;
        private RepositoryItemButtonEdit _repoDetail = null!;
        private RepositoryItemButtonEdit _repoPrint = null!;
        /// <summary>
        /// Starts as an empty list so that ConfigureGrid can bind the grid before LoadData replaces
        /// it.
        /// </summary>
        private BindingList<PosShiftListRow> _rows = new BindingList<PosShiftListRow>();

        public ShiftsListForm(string userDisplayName)
        {
            _userDisplayName = userDisplayName ?? string.Empty;
            // The order matters: LoadData sets _grid.DataSource, so BuildUi must create _grid
            // first.
            BuildUi();
            LoadData();
        }

        private void BuildUi()
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            // KeyPreview lets Escape reach the form's KeyDown handler even while a grid cell or
            // button has focus.
            KeyPreview = true;
            Padding = new Padding(8);
            BackColor = Color.FromArgb(158, 164, 178);
            ClientSize = new Size(1040, 540);
            Text = @"Vardiyalar";

            var leftBar = new Panel { Width = 5, Dock = DockStyle.Left, BackColor = Accent };
            var frame = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(152, 158, 172),
                Padding = new Padding(2)
            };

            var page = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = PageBack,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(16, 14, 16, 12)
            };
            // The header row sizes to its content, the grid takes all remaining height, and the
            // Kapat button row is fixed at 48 px.
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));

            var header = new Panel
            {
                Dock = DockStyle.Fill,
                Height = 52,
                BackColor = PageBack
            };
            var title = new LabelControl
            {
                Text = @"Vardiyalar",
                Location = new Point(0, 0),
                AutoSizeMode = LabelAutoSizeMode.Horizontal
            };
            title.Appearance.Font = new Font("Segoe UI Semibold", 15f, FontStyle.Bold);
            title.Appearance.ForeColor = Color.FromArgb(22, 26, 36);
            var subtitle = new LabelControl
            {
                Text = @"Bu kasadaki vardiyalar. En yeni kayıt üsttedir.",
                Location = new Point(0, 30),
                AutoSizeMode = LabelAutoSizeMode.Horizontal
            };
            subtitle.Appearance.Font = new Font("Segoe UI", 9.5f);
            subtitle.Appearance.ForeColor = Color.FromArgb(78, 84, 96);
            header.Controls.Add(title);
            header.Controls.Add(subtitle);

            _grid = new GridControl { Dock = DockStyle.Fill };
            _view = new GridView(_grid);
            _grid.MainView = _view;
            _grid.ViewCollection.Add(_view);
            ConfigureGrid();

            var closeBtn = CreateFooterButton("Kapat", Color.FromArgb(198, 40, 40), Color.White);
            closeBtn.Click += (_, _) => Close();

            page.Controls.Add(header, 0, 0);
            page.Controls.Add(_grid, 0, 1);
            page.Controls.Add(closeBtn, 0, 2);

            frame.Controls.Add(page);
            Controls.Add(frame);
            Controls.Add(leftBar);

            KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    e.Handled = true;
                    Close();
                }
            };
        }

        private void ConfigureGrid()
        {
            // Editing stays on at view level so the action columns' button editors can be
            // activated and clicked; AddCol locks every data column one by one.
            _view.OptionsBehavior.Editable = true;
            _view.OptionsBehavior.ReadOnly = false;
            // Without this, binding a PosShiftListRow list would add a column for each public
            // property alongside the ones defined here.
            _view.OptionsBehavior.AutoPopulateColumns = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.OptionsView.ShowIndicator = false;
            // With auto width and the horizontal scrollbar hidden, the Width values given to
            // AddCol act as weights that are stretched to fill the grid. They add up to 100, so
            // "Vardiya No" gets about 18% of the width, never less than MinWidth 48.
            _view.OptionsView.ColumnAutoWidth = true;
            // The buttons are drawn in every row, not only in the focused one.
            _view.OptionsView.ShowButtonMode = ShowButtonModeEnum.ShowAlways;
            _view.HorzScrollVisibility = ScrollVisibility.Never;
            _view.OptionsSelection.EnableAppearanceFocusedCell = false;
            _view.FocusRectStyle = DrawFocusRectStyle.CellFocus;
            _view.RowHeight = 36;

            _view.Appearance.HeaderPanel.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
            _view.Appearance.HeaderPanel.BackColor = Color.FromArgb(236, 240, 248);
            _view.Appearance.HeaderPanel.ForeColor = Color.FromArgb(32, 38, 48);
            _view.Appearance.Row.Font = new Font("Segoe UI", 9.5f);
            _view.Appearance.EvenRow.BackColor = Color.FromArgb(248, 250, 254);
            _view.OptionsView.EnableAppearanceEvenRow = true;

            // Clearing first guarantees that only the nine columns below exist, in the given
            // visible order.
            _view.Columns.Clear();
            AddCol("ShiftCode", "Vardiya No", 18, 0, HorzAlignment.Near);
            AddCol("OpenedDateDisplay", "Açılış Tarihi", 11, 1, HorzAlignment.Near);
            AddCol("OpenedTimeDisplay", "Açılış Saati", 8, 2, HorzAlignment.Near);
            AddCol("ClosedDateDisplay", "Kapanış Tarihi", 11, 3, HorzAlignment.Near);
            AddCol("ClosedTimeDisplay", "Kapanış Saati", 8, 4, HorzAlignment.Near);
            AddCol("OpenedBy", "Kasiyer", 12, 5, HorzAlignment.Near);
            AddCol("StatusDisplay", "Durum", 8, 6, HorzAlignment.Center);

            // Each action has one repository item shared by every row, so a single handler serves
            // all rows. Its first colour is the normal background and its second the hover and
            // pressed background.
            _repoDetail = CreateActionButton("Detay",
                Color.FromArgb(67, 160, 71), Color.FromArgb(46, 125, 50),
                RepoDetail_ButtonClick);
            // The item is added to the grid's RepositoryItems so the grid holds it alongside the
            // column that uses it.
            _grid.RepositoryItems.Add(_repoDetail);
            AddActionCol("colDetail", "Detay", 12, 7, _repoDetail);

            _repoPrint = CreateActionButton("Yazdır",
                Color.FromArgb(30, 136, 229), Color.FromArgb(21, 101, 192),
                RepoPrint_ButtonClick);
            _grid.RepositoryItems.Add(_repoPrint);
            AddActionCol("colPrint", "Yazdır", 12, 8, _repoPrint);

            // The grid is bound to the still-empty _rows here; LoadData swaps in the real list.
            _grid.DataSource = _rows;
        }

        /// <summary>
        /// "Detay" / "Yazdır" sütunları için, her satırda görünür bir düğme çizen
        /// buton tipi repository öğesi oluşturur.
        /// </summary>
        private static RepositoryItemButtonEdit CreateActionButton(string caption, Color back, Color hover, ButtonPressedEventHandler click)
        {
            // DisableTextEditor makes the cell show only the button, with no text entry.
            // AutoHeight off lets the button take the 36-px row height.
            var repo = new RepositoryItemButtonEdit
            {
                TextEditStyle = TextEditStyles.DisableTextEditor,
                AutoHeight = false,
                ButtonsStyle = BorderStyles.NoBorder
            };
            repo.LookAndFeel.UseDefaultLookAndFeel = false;
            repo.LookAndFeel.Style = LookAndFeelStyle.Flat;
            // The default editor button is removed so the captioned button is the only one.
            repo.Buttons.Clear();

            // A Glyph-kind button with a caption and no image renders as a plain text button.
            var btn = new EditorButton(ButtonPredefines.Glyph)
            {
                Caption = caption,
                Kind = ButtonPredefines.Glyph
            };
            btn.Appearance.BackColor = back;
            btn.Appearance.ForeColor = Color.White;
            btn.Appearance.Font = new Font("Segoe UI Semibold", 8.5f);
            btn.Appearance.Options.UseBackColor = true;
            btn.Appearance.Options.UseForeColor = true;
            btn.Appearance.Options.UseFont = true;
            btn.AppearanceHovered.BackColor = hover;
            btn.AppearanceHovered.ForeColor = Color.White;
            btn.AppearanceHovered.Options.UseBackColor = true;
            btn.AppearanceHovered.Options.UseForeColor = true;
            // The pressed state reuses the hover colour, so the button does not change colour
            // again while held.
            btn.AppearancePressed.BackColor = hover;
            btn.AppearancePressed.ForeColor = Color.White;
            btn.AppearancePressed.Options.UseBackColor = true;
            btn.AppearancePressed.Options.UseForeColor = true;
            repo.Buttons.Add(btn);
            repo.ButtonClick += click;
            return repo;
        }

        /// <summary>
        /// Veri alanı olmayan bir işlem sütunu (Detay / Yazdır) ekler ve
        /// hücre düzenleyicisi olarak verilen <c>editor</c>'ü (görünür buton) kullanır.
        /// </summary>
        private GridColumn AddActionCol(string field, string caption, int widthWeight, int visibleIndex, RepositoryItem editor)
        {
            var col = AddCol(field, caption, widthWeight, visibleIndex, HorzAlignment.Center);
            // The field names "colDetail" and "colPrint" match no row property, so the column is
            // unbound; its cells have no text and show only the editor button.
            col.UnboundType = UnboundColumnType.String;
            col.ColumnEdit = editor;
            // These lines must come after AddCol, because AddCol leaves every column non-editable
            // and read-only, which would stop the button from being clicked.
            col.OptionsColumn.AllowEdit = true;
            col.OptionsColumn.ReadOnly = false;
            col.ShowButtonMode = ShowButtonModeEnum.ShowAlways;
            return col;
        }

        private GridColumn AddCol(string field, string caption, int widthWeight, int visibleIndex, HorzAlignment align = HorzAlignment.Near)
        {
            // AddField binds the column by name to a PosShiftListRow property, such as ShiftCode
            // or StatusDisplay.
            var col = _view.Columns.AddField(field);
            col.Caption = caption;
            // The width is a relative weight rather than pixels, because ColumnAutoWidth rescales
            // it.
            col.Width = widthWeight;
            col.MinWidth = 48;
            col.Visible = true;
            col.VisibleIndex = visibleIndex;
            col.OptionsColumn.AllowEdit = false;
            col.OptionsColumn.ReadOnly = true;
            // Users cannot hide columns through the column menu.
            col.OptionsColumn.AllowShowHide = false;
            col.AppearanceCell.TextOptions.HAlignment = align;
            col.AppearanceHeader.TextOptions.HAlignment = align;
            col.AppearanceCell.Options.UseTextOptions = true;
            col.AppearanceHeader.Options.UseTextOptions = true;
            return col;
        }

        #region actions

        private void RepoDetail_ButtonClick(object? sender, ButtonPressedEventArgs e)
        {
            // Works on the focused row; if no row is focused or the object is not a
            // PosShiftListRow, the click is ignored.
            if (!(_view.GetFocusedRow() is PosShiftListRow row)) return;
            // The dialog is disposed when ShowDialog returns. Passing this as owner lets
            // CenterParent center it over the list.
            using var dlg = new ShiftDetailForm(row.Id, _userDisplayName);
            dlg.ShowDialog(this);
        }

        private void RepoPrint_ButtonClick(object? sender, ButtonPressedEventArgs e)
        {
            if (!(_view.GetFocusedRow() is PosShiftListRow row)) return;
            // Either condition blocks the report: a missing closing time, or a status of "Open" in
            // any casing even when ClosedAt is set.
            if (!row.ClosedAt.HasValue || string.Equals(row.Status, "Open", StringComparison.OrdinalIgnoreCase))
            {
                TortadorMessageBox.Show(this, "Bu vardiya henüz kapatılmadığı için Vardiya Kapanış Raporu oluşturulamaz.",
                    "Vardiyalar", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The report needs a full PosShift rather than the list row, so the shift is fetched
            // again by id; if it no longer exists, nothing happens.
            var shift = PosShiftService.GetShift(row.Id);
            if (shift == null) return;
            PosFastReportService.RunShiftCloseReport(shift, _userDisplayName, this, false);
        }

        #endregion

        private void LoadData()
        {
            // At most 250 shifts are requested; their order is whatever ListShifts returns.
            var list = PosShiftService.ListShifts(250);
            // A new BindingList replaces the field, so the grid must be pointed at it again; the
            // one bound in ConfigureGrid is dropped.
            _rows = new BindingList<PosShiftListRow>(list.ToList());
            _grid.DataSource = _rows;
        }

        /// <summary>
        /// Builds the footer button in the same flat style as ShiftDetailForm's close button, with
        /// the colours chosen by the caller.
        /// </summary>
        private static SimpleButton CreateFooterButton(string text, Color back, Color fore) =>
            new SimpleButton
            {
                Text = text,
                Dock = DockStyle.Fill,
                Appearance = { Font = new Font("Segoe UI Semibold", 10.25f), BackColor = back, ForeColor = fore, Options = { UseBackColor = true, UseForeColor = true } },
                Cursor = Cursors.Hand,
                LookAndFeel = { Style = LookAndFeelStyle.Flat, UseDefaultLookAndFeel = false }
            };
    }
}
