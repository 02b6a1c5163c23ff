// Stand-in for the commercial UI control suite: GridControl hosts a DataGridView in virtual mode;
// GridView feeds it rows from the DataSource and raises the view events, written from the calls
// the program makes.
using System;
using System.Collections;
using System.Collections.Generic;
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
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;

namespace DevExpress.XtraGrid
{
    /// <summary>The DataGridView inside a GridControl; lets the view see mouse presses first.</summary>
    internal class GridHost : DataGridView
    {
        internal GridView View;
        public GridHost() { DoubleBuffered = true; }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            var dx = new DXMouseEventArgs(e.Button, e.Clicks, e.X, e.Y, e.Delta);
            View?.RaiseMouseDown(dx);
            SkipClick = dx.Handled;
            if (!dx.Handled) base.OnMouseDown(e);
        }
        internal bool SkipClick;
        /// <summary>Enter outside an editor goes to the KeyDown handlers instead of moving to the next row.</summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if ((keyData & Keys.KeyCode) != Keys.Enter || View == null) return base.ProcessDialogKey(keyData);
            if (IsCurrentCellInEditMode) { EndEdit(); return true; }
            View.GridControl?.RaiseKeyDown(new KeyEventArgs(keyData));
            return true;
        }
    }

    public class GridControl : UserControl, ISupportInitialize
    {
        public const int InvalidRowHandle = int.MinValue;
        private object _dataSource; private BaseView _mainView; private int _update;
        internal readonly GridHost Host = new GridHost();
        public GridControl()
        {
            Host.Dock = DockStyle.Fill;
            Controls.Add(Host);
            foreach (var h in new Control[] { Host })
            {
                h.KeyDown += (s, e) => OnKeyDown(e);
                h.KeyUp += (s, e) => OnKeyUp(e);
                h.KeyPress += (s, e) => OnKeyPress(e);
                h.MouseEnter += (s, e) => OnMouseEnter(e);
                h.MouseLeave += (s, e) => OnMouseLeave(e);
                h.Click += (s, e) => OnClick(e);
                h.DoubleClick += (s, e) => OnDoubleClick(e);
                h.MouseUp += (s, e) => OnMouseUp(e);
                h.MouseMove += (s, e) => OnMouseMove(e);
            }
            Size = new Size(400, 200);
        }
        public object DataSource
        {
            get => _dataSource;
            set { _dataSource = value; (MainView as ColumnView)?.OnDataSourceChanged(); DataSourceChanged?.Invoke(this, EventArgs.Empty); }
        }
        public event EventHandler DataSourceChanged;
        public BaseView MainView
        {
            get => _mainView;
            set
            {
                _mainView = value;
                if (value == null) return;
                value.GridControl = this;
                if (!ViewCollection.Contains(value)) ViewCollection.Add(value);
                (value as ColumnView)?.OnDataSourceChanged();
            }
        }
        public ViewRepositoryCollection ViewCollection { get; } = new ViewRepositoryCollection();
        public RepositoryItemCollection RepositoryItems { get; } = new RepositoryItemCollection();
        public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();
        public override bool Focused => base.Focused || Host.Focused || (Host.EditingControl?.Focused ?? false);
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Host.Focus(); }
        public void BeginUpdate() { _update++; Host.SuspendLayout(); }
        public void EndUpdate() { if (_update > 0) _update--; Host.ResumeLayout(); if (_update == 0) (MainView as ColumnView)?.RefreshData(); }
        public void BeginInit() => BeginUpdate();
        public void EndInit() => EndUpdate();
        internal void RaiseKeyDown(KeyEventArgs e) => OnKeyDown(e);
        /// <summary>Columns are populated from the data source once the grid is created or forced to initialize.</summary>
        internal bool Initialized;
        public void ForceInitialize() { Initialized = true; (MainView as ColumnView)?.OnInitialized(); }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (!Initialized) { Initialized = true; (MainView as ColumnView)?.OnInitialized(); }
        }
        public void RefreshDataSource() => (MainView as ColumnView)?.RefreshData();
    }
}

namespace DevExpress.XtraGrid.Views.Base
{
    public abstract class BaseView : Component, ISupportInitialize
    {
        private GridControl _grid;
        public GridControl GridControl { get => _grid; set { _grid = value; OnGridControlChanged(); } }
        protected virtual void OnGridControlChanged() { }
        public string Name { get; set; }
        public virtual void BeginInit() { }
        public virtual void EndInit() { }
        public virtual void LayoutChanged() { }
        public virtual void RefreshData() { }
    }

    /// <summary>A view with columns over the rows of the grid's DataSource. Row handles are row positions.</summary>
    public abstract class ColumnView : BaseView
    {
        protected ColumnView() { Columns = new GridColumnCollection(this); }
        public GridColumnCollection Columns { get; }
        internal abstract void OnColumnsChanged();
        internal abstract void OnDataSourceChanged();
        internal abstract void OnInitialized();
        internal virtual void BestFitColumn(GridColumn column) { }
    }
}

namespace DevExpress.XtraGrid.Views.Grid
{
    public class GridView : ColumnView
    {
        private IList _rows = new object[0];
        private IBindingList _bound;
        private readonly HashSet<object> _selected = new HashSet<object>();
        private int _focused = GridControl.InvalidRowHandle, _update, _rowHeight = -1, _headerHeight = -1;
        private bool _building, _suppressFocus;
        private GridColumn _focusedColumn;
        private readonly GridColumn _selector = new GridColumn { Name = "DX$CheckboxSelectorColumn", FieldName = "DX$CheckboxSelectorColumn", Caption = "" };

        public GridView() : this(null) { }
        public GridView(GridControl grid)
        {
            Appearance = new GridViewAppearances(ApplyLayout);
            OptionsView.Changed = OptionsBehavior.Changed = OptionsSelection.Changed = ApplyLayout;
            if (grid != null) GridControl = grid;
        }
        public GridViewAppearances Appearance { get; }
        public GridOptionsView OptionsView { get; } = new GridOptionsView();
        public GridOptionsBehavior OptionsBehavior { get; } = new GridOptionsBehavior();
        public GridOptionsSelection OptionsSelection { get; } = new GridOptionsSelection();
        /// <summary>
        /// Sort settings added here are never read, so rows always appear in data source order. The
        /// real view sorts its rows by SortInfo, and its row handles then differ from data source
        /// indices.
        /// </summary>
        public GridColumnSortInfoCollection SortInfo { get; } = new GridColumnSortInfoCollection();
        /// <summary>
        /// The value is stored but has no effect on drawing in this stub. The real view uses it to
        /// choose how the focused cell or row is outlined.
        /// </summary>
        public DrawFocusRectStyle FocusRectStyle { get; set; }
        /// <summary>
        /// Both here and for VertScrollVisibility, Always behaves like Auto: the hosted
        /// DataGridView shows a bar only when content overflows. Only Never removes it. The real
        /// view keeps an Always bar visible even when nothing overflows.
        /// </summary>
        public ScrollVisibility HorzScrollVisibility { get => _h; set { _h = value; ApplyLayout(); } }
        public ScrollVisibility VertScrollVisibility { get => _v; set { _v = value; ApplyLayout(); } }
        private ScrollVisibility _h = ScrollVisibility.Auto, _v = ScrollVisibility.Auto;
        public int RowHeight { get => _rowHeight; set { _rowHeight = value; ApplyLayout(); } }
        public int ColumnPanelRowHeight { get => _headerHeight; set { _headerHeight = value; ApplyLayout(); } }

        public event FocusedRowChangedEventHandler FocusedRowChanged;
        public event RowCellClickEventHandler RowCellClick;
        public event RowClickEventHandler RowClick;
        public event EventHandler DoubleClick;
        public event MouseEventHandler MouseDown;
        public event CellValueChangedEventHandler CellValueChanged;
        public event CustomColumnDisplayTextEventHandler CustomColumnDisplayText;
        public event RowStyleEventHandler RowStyle;
        public event RowCellStyleEventHandler RowCellStyle;
        public event RowCellCustomDrawEventHandler CustomDrawCell;
        public event SelectionChangedEventHandler SelectionChanged;
        public event SelectionChangingEventHandler SelectionChanging;
        public event CancelEventHandler ShowingEditor;
        public event BaseContainerValidateEditorEventHandler ValidatingEditor;
        public event CustomColumnDataEventHandler CustomUnboundColumnData;
        public event CustomRowCellEditEventHandler CustomRowCellEdit;
        public event EventHandler RowCountChanged;

        private DataGridView Host => GridControl?.Host;

        protected override void OnGridControlChanged()
        {
            var h = GridControl?.Host;
            if (h == null || h.View == this) return;
            h.View = this;
            h.VirtualMode = true; h.AutoGenerateColumns = false; h.AllowUserToAddRows = false; h.AllowUserToDeleteRows = false;
            h.AllowUserToResizeRows = false; h.SelectionMode = DataGridViewSelectionMode.FullRowSelect; h.MultiSelect = false;
            h.BackgroundColor = SystemColors.Window; h.BorderStyle = BorderStyle.None; h.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
            // A drop-down cell being edited reads as its text: Mono's CommitEdit converts the picked text with the
            // converter of the cell's current value and raises no CellParsing; the text is parsed when pushed.
            h.CellValueNeeded += (s, e) => e.Value = _editing == (e.RowIndex, e.ColumnIndex) && h.Columns[e.ColumnIndex] is DataGridViewComboBoxColumn
                ? DisplayText(e.RowIndex, ColumnOf(e.ColumnIndex), CellValue(e.RowIndex, ColumnOf(e.ColumnIndex))) : CellValue(e.RowIndex, ColumnOf(e.ColumnIndex));
            h.CellValuePushed += OnCellValuePushed;
            h.CellFormatting += OnCellFormatting;
            h.CellParsing += (s, e) => { e.Value = ParseInput(ColumnOf(e.ColumnIndex), e.RowIndex, e.Value); e.ParsingApplied = true; };
            h.CellPainting += OnCellPainting;
            h.CurrentCellChanged += (s, e) => OnCurrentCellChanged();
            h.CellBeginEdit += OnCellBeginEdit;
            h.CellValidating += OnCellValidating;
            h.CellMouseClick += OnCellMouseClick;
            h.CellContentClick += OnCellContentClick;
            // DoubleClick is raised only for double-clicks on data cells. A double-click on a
            // header or empty area raises nothing here, while the real view raises DoubleClick for
            // any double-click inside it.
            h.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) { var p = h.PointToClient(Control.MousePosition); DoubleClick?.Invoke(this, new DXMouseEventArgs(MouseButtons.Left, 2, p.X, p.Y, 0)); } };
            h.ColumnHeaderMouseClick += OnHeaderClick;
            h.CurrentCellDirtyStateChanged += (s, e) => { if (h.CurrentCell is DataGridViewCheckBoxCell) h.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            h.DataError += (s, e) => e.ThrowException = false;
            h.CellMouseEnter += (s, e) => { _hotCell = (e.RowIndex, e.ColumnIndex); if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && h.Columns[e.ColumnIndex] is DataGridViewButtonColumn) h.InvalidateCell(e.ColumnIndex, e.RowIndex); };
            h.CellMouseLeave += (s, e) => { _hotCell = (-1, -1); if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && h.Columns[e.ColumnIndex] is DataGridViewButtonColumn) h.InvalidateCell(e.ColumnIndex, e.RowIndex); };
            OnDataSourceChanged();
        }
        internal void RaiseMouseDown(DXMouseEventArgs e) => MouseDown?.Invoke(this, e);

        // ---- data ----
        internal override void OnDataSourceChanged()
        {
            if (GridControl == null) return;
            if (_bound != null) _bound.ListChanged -= OnListChanged;
            _rows = DataRows.ToList(GridControl.DataSource);
            _bound = _rows as IBindingList;
            if (_bound != null) _bound.ListChanged += OnListChanged;
            if (Columns.Count == 0 && OptionsBehavior.AutoPopulateColumns && GridControl.DataSource != null && GridControl.Initialized) { _building = true; PopulateColumns(); _building = false; }
            _selected.Clear();
            _focused = GridControl.InvalidRowHandle;
            RefreshData();
        }
        internal override void OnInitialized()
        {
            if (Columns.Count == 0 && OptionsBehavior.AutoPopulateColumns && GridControl?.DataSource != null) PopulateColumns();
            RefreshData();
        }
        private void OnListChanged(object sender, ListChangedEventArgs e) { if (_update == 0) RefreshData(); }
        public void PopulateColumns()
        {
            var fields = DataRows.Fields(_rows ?? DataRows.ToList(GridControl?.DataSource));
            _building = true;
            Columns.Clear();
            foreach (PropertyDescriptor p in fields)
            {
                var c = new GridColumn { FieldName = p.Name, Name = "col" + p.Name, Caption = p.DisplayName };
                Columns.Add(c);
                c.Visible = true;
            }
            _building = false;
            OnColumnsChanged();
        }
        public override void RefreshData()
        {
            var h = Host;
            if (h == null || _update > 0) return;
            _rows = DataRows.ToList(GridControl.DataSource);
            _selected.IntersectWith(_rows.Cast<object>());
            int before = h.RowCount;
            BuildColumns();
            _suppressFocus = true;
            try
            {
                h.RowCount = 0;
                if (_rowHeight > 0) h.RowTemplate.Height = _rowHeight;
                if (h.Columns.Count > 0) h.RowCount = _rows.Count;
            }
            finally { _suppressFocus = false; }
            int target = _rows.Count == 0 ? GridControl.InvalidRowHandle : Math.Max(0, Math.Min(_focused < 0 ? 0 : _focused, _rows.Count - 1));
            SetFocus(target, true);
            h.Invalidate();
            if (before != _rows.Count) RowCountChanged?.Invoke(this, EventArgs.Empty);
        }
        public void BeginDataUpdate() => _update++;
        public void EndDataUpdate() { if (_update > 0) _update--; if (_update == 0) RefreshData(); }
        /// <summary>
        /// The stub never groups rows, so RowCount and DataRowCount are always equal. In the real
        /// view, RowCount also counts group rows.
        /// </summary>
        public int RowCount => _rows.Count;
        public int DataRowCount => _rows.Count;
        private bool IsDataRow(int rowHandle) => rowHandle >= 0 && rowHandle < _rows.Count;
        public object GetRow(int rowHandle) => IsDataRow(rowHandle) ? _rows[rowHandle] : null;
        public object GetFocusedRow() => GetRow(_focused);
        /// <summary>
        /// With no sorting, grouping or filtering, a row handle is the data source index itself.
        /// For example, index 3 gives handle 3, and an out-of-range index gives InvalidRowHandle.
        /// </summary>
        public int GetRowHandle(int dataSourceIndex) => dataSourceIndex >= 0 && dataSourceIndex < _rows.Count ? dataSourceIndex : GridControl.InvalidRowHandle;
        public int GetDataSourceRowIndex(int rowHandle) => IsDataRow(rowHandle) ? rowHandle : GridControl.InvalidRowHandle;

        private bool IsUnbound(GridColumn c) => c.UnboundType != UnboundColumnType.Bound || (_rows.Count > 0 && !HasField(c.FieldName));
        private bool HasField(string name) => DataRows.Fields(_rows).Find(name, true) != null;
        private object CellValue(int rowHandle, GridColumn c)
        {
            if (c == null || !IsDataRow(rowHandle)) return null;
            if (c == _selector) return IsRowSelected(rowHandle);
            var row = _rows[rowHandle];
            if (!IsUnbound(c)) return DataRows.GetValue(row, c.FieldName);
            var e = new CustomColumnDataEventArgs(c, row, null, true);
            CustomUnboundColumnData?.Invoke(this, e);
            return e.Value;
        }
        private bool StoreValue(int rowHandle, GridColumn c, object value)
        {
            if (c == null || !IsDataRow(rowHandle)) return false;
            var row = _rows[rowHandle];
            if (IsUnbound(c)) { CustomUnboundColumnData?.Invoke(this, new CustomColumnDataEventArgs(c, row, value, false)); return true; }
            return DataRows.SetValue(row, c.FieldName, value);
        }
        internal RepositoryItem EditorOf(int rowHandle, GridColumn c)
        {
            var item = c?.ColumnEdit;
            if (CustomRowCellEdit != null && c != null && IsDataRow(rowHandle))
            {
                var e = new CustomRowCellEditEventArgs(rowHandle, c, item);
                CustomRowCellEdit(this, e);
                item = e.RepositoryItem;
            }
            return item;
        }
        private string DisplayText(int rowHandle, GridColumn c, object value)
        {
            if (c == null) return "";
            var item = EditorOf(rowHandle, c);
            string text = c.DisplayFormat.FormatType != FormatType.None ? c.DisplayFormat.GetDisplayText(value)
                : item != null ? item.GetDisplayText(value) : value == null || value is DBNull ? "" : c.DisplayFormat.GetDisplayText(value);
            if (CustomColumnDisplayText == null) return text;
            var e = new CustomColumnDisplayTextEventArgs(c, value, text);
            CustomColumnDisplayText(this, e);
            return e.DisplayText;
        }
        private object ParseInput(GridColumn c, int rowHandle, object input)
        {
            var item = EditorOf(rowHandle, c);
            if (item is RepositoryItemLookUpEditBase lk)
            {
                foreach (var r in DataRows.ToList(lk.DataSource)) if (lk.RowText(r) == Convert.ToString(input)) return DataRows.GetValue(r, lk.ValueMember);
                return lk.ParseValue(input);
            }
            if (item is RepositoryItemComboBox cb) return cb.Items.Cast<object>().FirstOrDefault(i => Convert.ToString(i) == Convert.ToString(input)) ?? cb.ParseValue(input);
            if (item is RepositoryItemCheckEdit ch) return input is bool b ? (b ? ch.ValueChecked : ch.ValueUnchecked) : input;
            input = item != null ? item.ParseValue(input) : input;
            var p = IsDataRow(rowHandle) && !IsUnbound(c) ? DataRows.Fields(_rows).Find(c.FieldName, true) : null;
            if (p != null && input is string s)
            {
                var t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                if (t != typeof(string) && s.Trim().Length > 0 && (t == typeof(decimal) || t == typeof(double) || t == typeof(float)))
                    s = new string(s.Where(ch2 => char.IsDigit(ch2) || ch2 == '-' || ch2 == ',' || ch2 == '.').ToArray());
                try { return DataRows.ConvertTo(s, p.PropertyType); } catch (FormatException) { return DataRows.GetValue(_rows[rowHandle], c.FieldName); }
            }
            return input;
        }

        // ---- columns ----
        internal override void OnColumnsChanged() { if (!_building && Host != null && _update == 0) BuildColumns(); }
        public override void LayoutChanged() => RefreshData();
        private List<GridColumn> VisibleColumns() => Columns.Where(c => c.Visible).OrderBy(c => c.VisibleIndex).ToList();
        private GridColumn ColumnOf(int index) => index >= 0 && Host != null && index < Host.Columns.Count ? Host.Columns[index].Tag as GridColumn : null;
        private bool CheckBoxMode => OptionsSelection.MultiSelect && OptionsSelection.MultiSelectMode == GridMultiSelectMode.CheckBoxRowSelect;

        private void BuildColumns()
        {
            var h = Host; if (h == null) return;
            var want = VisibleColumns();
            if (CheckBoxMode) want.Insert(0, _selector);
            var have = h.Columns.Cast<DataGridViewColumn>().Select(x => x.Tag).ToList();
            _building = true;
            try
            {
                if (!want.Cast<object>().SequenceEqual(have) || h.Columns.Cast<DataGridViewColumn>().Any(x => KindOf((GridColumn)x.Tag) != x.GetType()))
                {
                    h.Columns.Clear();
                    foreach (var c in want)
                    {
                        var t = KindOf(c);
                        var dc = (DataGridViewColumn)Activator.CreateInstance(t);
                        dc.Tag = c; dc.ValueType = typeof(object);
                        if (dc is DataGridViewButtonColumn bc) { bc.FlatStyle = FlatStyle.Flat; }
                        h.Columns.Add(dc);
                    }
                }
                foreach (DataGridViewColumn dc in h.Columns) ApplyColumn(dc, (GridColumn)dc.Tag);
                // Removing every column drops the rows of a virtual-mode grid: give them back.
                if (h.Columns.Count > 0 && h.RowCount != _rows.Count && _update == 0)
                {
                    _suppressFocus = true;
                    try { h.RowCount = 0; h.RowCount = _rows.Count; } finally { _suppressFocus = false; }
                    if (IsDataRow(_focused)) SetFocus(_focused, false);
                }
            }
            finally { _building = false; }
            ApplyLayout();
        }
        private Type KindOf(GridColumn c)
        {
            var field = c.ColumnEdit == null && c != _selector ? DataRows.Fields(_rows).Find(c.FieldName, true) : null;
            // A bool field without an editor shows a check box, as the suite's grid does.
            if (c == _selector || c.ColumnEdit is RepositoryItemCheckEdit || field != null && (field.PropertyType == typeof(bool) || field.PropertyType == typeof(bool?)))
                return typeof(DataGridViewCheckBoxColumn);
            // A button editor without a popup or spin becomes a plain button cell. It shows only
            // the caption of its first button and has no text area. The real editor draws a text
            // box beside all its buttons unless its text editor is hidden.
            if (c.ColumnEdit is RepositoryItemButtonEdit b && !(b is RepositoryItemPopupBase) && !(b is RepositoryItemSpinEdit)) return typeof(DataGridViewButtonColumn);
            if (c.ColumnEdit is RepositoryItemComboBox || c.ColumnEdit is RepositoryItemLookUpEditBase) return typeof(DataGridViewComboBoxColumn);
            return typeof(DataGridViewTextBoxColumn);
        }
        private void ApplyColumn(DataGridViewColumn dc, GridColumn c)
        {
            dc.Name = c.Name; dc.HeaderText = c.Caption;
            // Every column is made unsortable, so clicking a header never sorts. In the real grid,
            // header clicks sort by default. Here a header click only toggles select-all on the
            // check box selector column.
            dc.SortMode = DataGridViewColumnSortMode.NotSortable;
            dc.MinimumWidth = Math.Max(2, c.MinWidth);
            int width = c == _selector ? OptionsSelection.CheckBoxSelectorColumnWidth : c.MaxWidth > 0 ? Math.Min(c.Width, c.MaxWidth) : c.Width;
            bool fixedW = c == _selector || c.OptionsColumn.FixedWidth;
            dc.AutoSizeMode = OptionsView.ColumnAutoWidth && !fixedW ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None;
            if (dc.AutoSizeMode == DataGridViewAutoSizeColumnMode.Fill) dc.FillWeight = Math.Max(1, width); else dc.Width = Math.Max(dc.MinimumWidth, width);
            dc.ReadOnly = c == _selector || (!OptionsBehavior.Editable || OptionsBehavior.ReadOnly || !c.OptionsColumn.AllowEdit || c.OptionsColumn.ReadOnly || (c.ColumnEdit?.ReadOnly ?? false));
            var pd = c == _selector ? null : DataRows.Fields(_rows).Find(c.FieldName, true);
            var vt = pd == null ? null : Nullable.GetUnderlyingType(pd.PropertyType) ?? pd.PropertyType;
            bool numeric = vt != null && vt != typeof(bool) && (vt.IsPrimitive || vt == typeof(decimal)) && !(c.ColumnEdit is RepositoryItemLookUpEditBase);
            dc.DefaultCellStyle = new DataGridViewCellStyle { Alignment = dc is DataGridViewCheckBoxColumn || dc is DataGridViewButtonColumn ? DataGridViewContentAlignment.MiddleCenter : numeric ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft };
            c.AppearanceCell.ApplyTo(dc.DefaultCellStyle);
            dc.HeaderCell.Style = new DataGridViewCellStyle();
            c.AppearanceHeader.ApplyTo(dc.HeaderCell.Style);
            if (dc is DataGridViewButtonColumn bc && c.ColumnEdit is RepositoryItemButtonEdit be && be.Buttons.Count > 0)
            {
                var eb = be.Buttons[0];
                bc.Text = eb.DisplayText; bc.UseColumnTextForButtonValue = true;
                eb.Appearance.ApplyTo(bc.DefaultCellStyle);
            }
            if (dc is DataGridViewComboBoxColumn cc)
            {
                cc.DisplayStyle = DataGridViewComboBoxDisplayStyle.Nothing;
                cc.Items.Clear();
                if (c.ColumnEdit is RepositoryItemComboBox rc) foreach (var i in rc.Items) cc.Items.Add(Convert.ToString(i));
                if (c.ColumnEdit is RepositoryItemLookUpEditBase rl) foreach (var r in DataRows.ToList(rl.DataSource)) cc.Items.Add(rl.RowText(r) ?? "");
            }
        }
        /// <summary>Applies view options and appearances to the hosted grid.</summary>
        private void ApplyLayout()
        {
            var h = Host; if (h == null) return;
            h.RowHeadersVisible = OptionsView.ShowIndicator;
            h.RowHeadersWidth = 30;
            if (_headerHeight > 0) { h.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing; h.ColumnHeadersHeight = _headerHeight; }
            else h.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            h.AutoSizeColumnsMode = OptionsView.ColumnAutoWidth ? DataGridViewAutoSizeColumnsMode.Fill : DataGridViewAutoSizeColumnsMode.None;
            h.AutoSizeRowsMode = OptionsView.RowAutoHeight ? DataGridViewAutoSizeRowsMode.AllCells : DataGridViewAutoSizeRowsMode.None;
            h.ScrollBars = (HorzScrollVisibility != ScrollVisibility.Never ? ScrollBars.Horizontal : 0) | (VertScrollVisibility != ScrollVisibility.Never ? ScrollBars.Vertical : 0);
            h.ReadOnly = !OptionsBehavior.Editable && !CheckBoxMode && !h.Columns.Cast<DataGridViewColumn>().Any(c => c is DataGridViewButtonColumn);
            h.CellBorderStyle = OptionsView.ShowVerticalLines == DefaultBoolean.False && OptionsView.ShowHorizontalLines == DefaultBoolean.False ? DataGridViewCellBorderStyle.None
                : OptionsView.ShowVerticalLines == DefaultBoolean.False ? DataGridViewCellBorderStyle.SingleHorizontal
                : OptionsView.ShowHorizontalLines == DefaultBoolean.False ? DataGridViewCellBorderStyle.SingleVertical : DataGridViewCellBorderStyle.Single;
            var row = new DataGridViewCellStyle { Font = h.Font, Alignment = DataGridViewContentAlignment.MiddleLeft };
            row.BackColor = SystemColors.Window; row.ForeColor = SystemColors.ControlText;
            row.SelectionBackColor = SystemColors.Highlight; row.SelectionForeColor = SystemColors.HighlightText;
            Appearance.Row.ApplyTo(row);
            if (Appearance.FocusedRow.Options.UseBackColor) row.SelectionBackColor = Appearance.FocusedRow.BackColor;
            if (Appearance.FocusedRow.Options.UseForeColor) row.SelectionForeColor = Appearance.FocusedRow.ForeColor;
            if (!OptionsSelection.EnableAppearanceFocusedRow) { row.SelectionBackColor = row.BackColor; row.SelectionForeColor = row.ForeColor; }
            h.DefaultCellStyle = row;
            var alt = new DataGridViewCellStyle();
            if (OptionsView.EnableAppearanceEvenRow) Appearance.EvenRow.ApplyTo(alt);
            h.AlternatingRowsDefaultCellStyle = alt;
            var head = new DataGridViewCellStyle { BackColor = SystemColors.Control, ForeColor = SystemColors.ControlText, Font = h.Font, WrapMode = OptionsView.ColumnHeaderAutoHeight == DefaultBoolean.True ? DataGridViewTriState.True : DataGridViewTriState.False };
            Appearance.HeaderPanel.ApplyTo(head);
            h.EnableHeadersVisualStyles = !(Appearance.HeaderPanel.Options.UseBackColor || Appearance.HeaderPanel.Options.UseForeColor);
            h.ColumnHeadersDefaultCellStyle = head;
            if (_rowHeight > 0 && h.RowTemplate.Height != _rowHeight) { h.RowTemplate.Height = _rowHeight; foreach (DataGridViewRow r in h.Rows) r.Height = _rowHeight; }
        }
        public void BestFitColumns() { foreach (var c in VisibleColumns()) BestFitColumn(c); }
        internal override void BestFitColumn(GridColumn c)
        {
            var h = Host; if (h == null) return;
            int w = TextRenderer.MeasureText(c.Caption ?? "", h.ColumnHeadersDefaultCellStyle.Font ?? h.Font).Width + 16;
            for (int r = 0; r < Math.Min(_rows.Count, 500); r++) w = Math.Max(w, TextRenderer.MeasureText(DisplayText(r, c, CellValue(r, c)), h.Font).Width + 12);
            c.Width = c.MaxWidth > 0 ? Math.Min(w, c.MaxWidth) : w;
        }

        // ---- formatting and painting ----
        private void OnCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            var c = ColumnOf(e.ColumnIndex); int rh = e.RowIndex;
            if (c == null || !IsDataRow(rh)) return;
            if (c == _selector) { e.Value = IsRowSelected(rh); e.FormattingApplied = true; return; }
            var item = EditorOf(rh, c);
            if (Host.Columns[e.ColumnIndex] is DataGridViewCheckBoxColumn) { e.Value = item is RepositoryItemCheckEdit ch ? ch.IsChecked(e.Value) : e.Value is bool b && b; e.FormattingApplied = true; }
            else if (!(item is RepositoryItemButtonEdit b && !(b is RepositoryItemPopupBase) && !(b is RepositoryItemSpinEdit)))
            {
                e.Value = _editing == (rh, e.ColumnIndex) && !(item is RepositoryItemLookUpEditBase) && !(item is RepositoryItemComboBox) ? Convert.ToString(e.Value) : DisplayText(rh, c, e.Value);
                e.FormattingApplied = true;
            }
            var ap = new AppearanceObject();
            bool high = false;
            if (RowStyle != null) { var rs = new RowStyleEventArgs(rh, ap); RowStyle(this, rs); high = rs.HighPriority; }
            RowCellStyle?.Invoke(this, new RowCellStyleEventArgs(rh, c, ap));
            ap.ApplyTo(e.CellStyle);
            bool selected = _selected.Contains(_rows[rh]) && rh != _focused && OptionsSelection.MultiSelect;
            if (selected && !high) { e.CellStyle.BackColor = ControlPaint.LightLight(SystemColors.Highlight); }
            if (high) { if (ap.Options.UseBackColor) e.CellStyle.SelectionBackColor = ap.BackColor; if (ap.Options.UseForeColor) e.CellStyle.SelectionForeColor = ap.ForeColor; }
        }
        private void OnCellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            var c = ColumnOf(e.ColumnIndex);
            if (c == null || e.RowIndex < 0) return;
            var item = EditorOf(e.RowIndex, c);
            if (CustomDrawCell != null)
            {
                // The appearance passed to CustomDrawCell is discarded unless the handler sets
                // Handled. Colours a handler sets without handling the cell do not change the
                // default drawing here. In the real view, they are applied to it.
                var drawAp = new AppearanceObject();
                var args = new RowCellCustomDrawEventArgs(e.Graphics, e.CellBounds, e.RowIndex, c, Convert.ToString(e.FormattedValue), drawAp);
                CustomDrawCell(this, args);
                if (args.Handled) { e.Handled = true; return; }
            }
            if (!(Host.Columns[e.ColumnIndex] is DataGridViewButtonColumn)) return;
            // Button cells are drawn in the colours of their editor button; a cell whose editor
            // (CustomRowCellEdit) is not a button shows only its background.
            e.PaintBackground(e.CellBounds, (e.State & DataGridViewElementStates.Selected) != 0);
            e.Handled = true;
            if (!(item is RepositoryItemButtonEdit be) || be.Buttons.Count == 0) return;
            var eb = be.Buttons[0];
            bool hot = _hotCell == (e.RowIndex, e.ColumnIndex);
            var ap = hot && eb.AppearanceHovered.Options.UseBackColor ? eb.AppearanceHovered : eb.Appearance;
            var r = Rectangle.Inflate(e.CellBounds, -3, -3);
            using (var b = new SolidBrush(ap.Options.UseBackColor ? ap.BackColor : SystemColors.Control)) e.Graphics.FillRectangle(b, r);
            if (be.ButtonsStyle != BorderStyles.NoBorder) ControlPaint.DrawBorder(e.Graphics, r, SystemColors.ControlDark, ButtonBorderStyle.Solid);
            var font = ap.Options.UseFont && ap.Font != null ? ap.Font : eb.Appearance.Options.UseFont && eb.Appearance.Font != null ? eb.Appearance.Font : Host.Font;
            var fore = ap.Options.UseForeColor ? ap.ForeColor : eb.Appearance.Options.UseForeColor ? eb.Appearance.ForeColor : SystemColors.ControlText;
            if (eb.Image != null) e.Graphics.DrawImage(eb.Image, r.X + (r.Width - eb.Image.Width) / 2, r.Y + (r.Height - eb.Image.Height) / 2);
            else TextRenderer.DrawText(e.Graphics, eb.DisplayText, font, r, fore, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        // ---- focus and selection ----
        public int FocusedRowHandle { get => _focused; set => SetFocus(value, false); }
        public GridColumn FocusedColumn
        {
            get => _focusedColumn ?? VisibleColumns().FirstOrDefault();
            set
            {
                _focusedColumn = value;
                var h = Host; if (h == null || !IsDataRow(_focused) || value == null) return;
                var dc = h.Columns.Cast<DataGridViewColumn>().FirstOrDefault(x => x.Tag == value);
                if (dc != null) { _suppressFocus = true; try { h.CurrentCell = h.Rows[_focused].Cells[dc.Index]; } finally { _suppressFocus = false; } }
            }
        }
        private void SetFocus(int handle, bool refresh)
        {
            if (!IsDataRow(handle)) handle = _rows.Count == 0 ? GridControl.InvalidRowHandle : handle < 0 ? _focused : _rows.Count - 1;
            var h = Host;
            if (h != null && IsDataRow(handle) && h.Columns.Count > 0 && h.RowCount > handle)
            {
                int col = h.CurrentCell?.ColumnIndex ?? FirstDataColumn();
                if (col < 0 || col >= h.Columns.Count) col = FirstDataColumn();
                _suppressFocus = true;
                try { if (h.CurrentCell == null || h.CurrentCell.RowIndex != handle || h.CurrentCell.ColumnIndex != col) h.CurrentCell = h.Rows[handle].Cells[col]; }
                catch (InvalidOperationException) { }
                finally { _suppressFocus = false; }
            }
            ChangeFocus(handle, refresh);
        }
        private int FirstDataColumn() { var h = Host; for (int i = 0; i < h.Columns.Count; i++) if (h.Columns[i].Tag != _selector && h.Columns[i].Visible) return i; return 0; }
        private void ChangeFocus(int handle, bool force)
        {
            int prev = _focused;
            if (prev == handle && !force) return;
            _focused = handle;
            if (!OptionsSelection.MultiSelect)
            {
                var now = GetRow(handle);
                if (!(_selected.Count == 1 && now != null && _selected.Contains(now)) && !(now == null && _selected.Count == 0))
                {
                    _selected.Clear(); if (now != null) _selected.Add(now);
                    SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(CollectionChangeAction.Refresh, handle));
                }
            }
            if (prev != handle) FocusedRowChanged?.Invoke(this, new FocusedRowChangedEventArgs(handle));
        }
        private void OnCurrentCellChanged()
        {
            var h = Host; if (_suppressFocus || h.CurrentCell == null) return;
            var c = ColumnOf(h.CurrentCell.ColumnIndex);
            if (c != null && c != _selector) _focusedColumn = c;
            int before = _focused;
            ChangeFocus(h.CurrentCell.RowIndex, false);
            // Moving with the keyboard in row multi-select mode moves the selection along.
            if (before != _focused && OptionsSelection.MultiSelect && !CheckBoxMode && Control.MouseButtons == MouseButtons.None && Control.ModifierKeys == Keys.None)
            { ClearSelection(); SelectRow(_focused); }
        }
        public void MakeRowVisible(int rowHandle)
        {
            var h = Host; if (h == null || !IsDataRow(rowHandle) || h.RowCount <= rowHandle) return;
            int shown = Math.Max(1, h.DisplayedRowCount(false));
            if (rowHandle < h.FirstDisplayedScrollingRowIndex || rowHandle >= h.FirstDisplayedScrollingRowIndex + shown)
                try { h.FirstDisplayedScrollingRowIndex = Math.Max(0, rowHandle - shown + 1); } catch (InvalidOperationException) { }
        }
        private bool IsRowSelected(int rowHandle) => IsDataRow(rowHandle) && _selected.Contains(_rows[rowHandle]);
        public int[] GetSelectedRows()
        {
            var r = new List<int>();
            for (int i = 0; i < _rows.Count; i++) if (_selected.Contains(_rows[i])) r.Add(i);
            return r.ToArray();
        }
        public void SelectRow(int rowHandle) { if (IsDataRow(rowHandle) && !_selected.Contains(_rows[rowHandle]) && Allow(CollectionChangeAction.Add, rowHandle)) { _selected.Add(_rows[rowHandle]); Selected(CollectionChangeAction.Add, rowHandle); } }
        public void UnselectRow(int rowHandle) { if (IsDataRow(rowHandle) && _selected.Contains(_rows[rowHandle]) && Allow(CollectionChangeAction.Remove, rowHandle)) { _selected.Remove(_rows[rowHandle]); Selected(CollectionChangeAction.Remove, rowHandle); } }
        public void ClearSelection() { if (_selected.Count == 0) return; _selected.Clear(); Selected(CollectionChangeAction.Refresh, GridControl.InvalidRowHandle); }
        private void SelectAll()
        {
            for (int i = 0; i < _rows.Count; i++) if (!_selected.Contains(_rows[i]) && Allow(CollectionChangeAction.Add, i)) _selected.Add(_rows[i]);
            Selected(CollectionChangeAction.Refresh, GridControl.InvalidRowHandle);
        }
        private bool Allow(CollectionChangeAction a, int handle)
        {
            if (SelectionChanging == null) return true;
            var e = new SelectionChangingEventArgs(a, handle);
            SelectionChanging(this, e);
            return !e.Cancel;
        }
        private void Selected(CollectionChangeAction a, int handle)
        {
            Host?.Invalidate();
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(a, handle));
        }

        // ---- mouse ----
        private void OnCellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.RowIndex < 0) return;
            if (GridControl.Host.SkipClick) { GridControl.Host.SkipClick = false; return; }
            var c = ColumnOf(e.ColumnIndex);
            var m = new MouseEventArgs(e.Button, e.Clicks, e.X, e.Y, e.Delta);
            if (OptionsSelection.MultiSelect && e.Button == MouseButtons.Left)
            {
                if (c == _selector || (Control.ModifierKeys & Keys.Control) != 0) { if (IsRowSelected(e.RowIndex)) UnselectRow(e.RowIndex); else SelectRow(e.RowIndex); }
                else if ((Control.ModifierKeys & Keys.Shift) != 0 && IsDataRow(_anchor)) { for (int i = Math.Min(_anchor, e.RowIndex); i <= Math.Max(_anchor, e.RowIndex); i++) SelectRow(i); }
                else if (!CheckBoxMode || !IsRowSelected(e.RowIndex) || _selected.Count > 1) { ClearSelection(); SelectRow(e.RowIndex); }
                if ((Control.ModifierKeys & Keys.Shift) == 0) _anchor = e.RowIndex;
            }
            if (c != null && c != _selector) RowCellClick?.Invoke(this, new RowCellClickEventArgs(m, e.RowIndex, c));
            RowClick?.Invoke(this, new RowClickEventArgs(m, e.RowIndex));
        }
        private int _anchor = -1;
        private void OnHeaderClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (ColumnOf(e.ColumnIndex) == _selector)
            {
                if (_selected.Count == _rows.Count) ClearSelection(); else SelectAll();
            }
        }
        private void OnCellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            var c = ColumnOf(e.ColumnIndex);
            if (c == null || c == _selector || !IsDataRow(e.RowIndex)) return;
            if (Host.Columns[e.ColumnIndex] is DataGridViewButtonColumn && EditorOf(e.RowIndex, c) is RepositoryItemButtonEdit be && be.Buttons.Count > 0)
            {
                SetFocus(e.RowIndex, false);
                be.RaiseButtonClick(this, be.Buttons[0]);
            }
        }
        public GridHitInfo CalcHitInfo(Point pt)
        {
            var h = Host;
            if (h == null) return new GridHitInfo(GridControl.InvalidRowHandle, null, false);
            var hit = h.HitTest(pt.X, pt.Y);
            var c = ColumnOf(hit.ColumnIndex);
            bool inRow = hit.RowIndex >= 0 && (hit.Type == DataGridViewHitTestType.Cell || hit.Type == DataGridViewHitTestType.RowHeader);
            return new GridHitInfo(inRow ? hit.RowIndex : GridControl.InvalidRowHandle, c, inRow);
        }

        // ---- editing ----
        private (int, int) _editing = (-1, -1), _hotCell = (-1, -1);
        private object _validated; private bool _hasValidated;
        private void OnCellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            var c = ColumnOf(e.ColumnIndex);
            if (c == _selector || Host.Columns[e.ColumnIndex] is DataGridViewButtonColumn) { e.Cancel = c != _selector; return; }
            var ce = new CancelEventArgs();
            ShowingEditor?.Invoke(this, ce);
            e.Cancel = ce.Cancel;
            if (e.Cancel) return;
            _editing = (e.RowIndex, e.ColumnIndex);
            if (Host.Columns[e.ColumnIndex] is DataGridViewComboBoxColumn cc)
            {
                ApplyColumn(cc, c);
                var cur = DisplayText(e.RowIndex, c, CellValue(e.RowIndex, c));
                if (!cc.Items.Contains(cur)) cc.Items.Add(cur);
            }
            Host.InvalidateCell(e.ColumnIndex, e.RowIndex);
        }
        private void OnCellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            _hasValidated = false;
            var h = Host;
            if (!h.IsCurrentCellInEditMode || ValidatingEditor == null) return;
            var c = ColumnOf(e.ColumnIndex);
            if (c == null || c == _selector) return;
            var args = new BaseContainerValidateEditorEventArgs(ParseInput(c, e.RowIndex, e.FormattedValue));
            ValidatingEditor(this, args);
            if (!args.Valid) { e.Cancel = true; return; }
            _validated = args.Value; _hasValidated = true;
        }
        private void OnCellValuePushed(object sender, DataGridViewCellValueEventArgs e)
        {
            var c = ColumnOf(e.ColumnIndex);
            _editing = (-1, -1);
            if (c == null) return;
            if (c == _selector) { if (e.Value is bool b && b) SelectRow(e.RowIndex); else UnselectRow(e.RowIndex); return; }
            var value = _hasValidated ? _validated : e.Value;
            if (value is string picked && Host.Columns[e.ColumnIndex] is DataGridViewComboBoxColumn) value = ParseInput(c, e.RowIndex, picked);
            _hasValidated = false;
            if (EditorOf(e.RowIndex, c) is RepositoryItemCheckEdit ch && value is bool bv) value = bv ? ch.ValueChecked : ch.ValueUnchecked;
            if (Equals(CellValue(e.RowIndex, c), value)) return;
            if (StoreValue(e.RowIndex, c, value))
            {
                EditorOf(e.RowIndex, c)?.RaiseEditValueChanged(this);
                CellValueChanged?.Invoke(this, new CellValueChangedEventArgs(e.RowIndex, c, value));
            }
        }
        public void CloseEditor() { if (Host != null && Host.IsCurrentCellInEditMode) Host.EndEdit(); }
        public bool PostEditor() { if (Host != null && Host.IsCurrentCellInEditMode) return Host.CommitEdit(DataGridViewDataErrorContexts.Commit); return true; }
        /// <summary>
        /// This only closes the open editor and always returns true. The real view also posts the
        /// current row to its data source and returns false when that fails, for example when row
        /// validation rejects it.
        /// </summary>
        public bool UpdateCurrentRow() { CloseEditor(); return true; }
        public void RefreshRow(int rowHandle) { if (Host != null && IsDataRow(rowHandle) && rowHandle < Host.RowCount) Host.InvalidateRow(rowHandle); }
    }
}
