// Stand-in for the commercial UI control suite: grid columns, options, appearances and event
// arguments, written from the calls the program makes.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

namespace DevExpress.XtraGrid.Columns
{
    public class OptionsColumn
    {
        internal Action Changed;
        private bool _allowEdit = true, _readOnly, _fixed;
        public bool AllowEdit { get => _allowEdit; set { _allowEdit = value; Changed?.Invoke(); } }
        public bool ReadOnly { get => _readOnly; set { _readOnly = value; Changed?.Invoke(); } }
        public bool FixedWidth { get => _fixed; set { _fixed = value; Changed?.Invoke(); } }
        public bool AllowShowHide { get; set; } = true;
        public bool ShowInCustomizationForm { get; set; } = true;
        public bool AllowFocus { get; set; } = true;
    }

    public class GridColumn
    {
        private string _fieldName = "", _caption, _name = ""; private int _visibleIndex = -1, _width = 75, _minWidth = 20, _maxWidth;
        private RepositoryItem _edit; private UnboundColumnType _unbound; private bool _visible;
        public GridColumn()
        {
            OptionsColumn.Changed = Changed;
            AppearanceCell.Changed += (s, e) => Changed();
            AppearanceHeader.Changed += (s, e) => Changed();
        }
        internal ColumnView OwnerView { get; set; }
        private void Changed() => OwnerView?.OnColumnsChanged();
        public string FieldName { get => _fieldName; set { _fieldName = value ?? ""; Changed(); } }
        public string Caption { get => _caption ?? _fieldName; set { _caption = value; Changed(); } }
        public string Name { get => _name; set => _name = value ?? ""; }
        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value) return;
                _visible = value;
                _visibleIndex = value ? (OwnerView?.Columns.Where(c => c.Visible && c != this).Select(c => c._visibleIndex).DefaultIfEmpty(-1).Max() ?? -1) + 1 : -1;
                Changed();
            }
        }
        /// <summary>Position among the visible columns; -1 hides the column.</summary>
        public int VisibleIndex
        {
            get => _visibleIndex;
            set { _visibleIndex = value < 0 ? -1 : value; _visible = value >= 0; Changed(); }
        }
        public int Width { get => _width; set { _width = value; Changed(); } }
        public int MinWidth { get => _minWidth; set { _minWidth = value; Changed(); } }
        public int MaxWidth { get => _maxWidth; set { _maxWidth = value; Changed(); } }
        public RepositoryItem ColumnEdit { get => _edit; set { _edit = value; Changed(); } }
        public FormatInfo DisplayFormat { get; } = new FormatInfo();
        public AppearanceObject AppearanceCell { get; } = new AppearanceObject();
        public AppearanceObject AppearanceHeader { get; } = new AppearanceObject();
        public OptionsColumn OptionsColumn { get; } = new OptionsColumn();
        public UnboundColumnType UnboundType { get => _unbound; set { _unbound = value; Changed(); } }
        public ShowButtonModeEnum ShowButtonMode { get; set; }
        public override string ToString() => Caption;
    }

    public class GridColumnCollection : Collection<GridColumn>
    {
        private readonly ColumnView _view;
        internal GridColumnCollection(ColumnView view) { _view = view; }
        public GridColumn this[string fieldName] => ColumnByFieldName(fieldName) ?? this.FirstOrDefault(c => c.Name == fieldName);
        internal GridColumn ColumnByFieldName(string fieldName) => this.FirstOrDefault(c => string.Equals(c.FieldName, fieldName, StringComparison.Ordinal));
        public GridColumn AddField(string fieldName) { var c = new GridColumn { FieldName = fieldName, Name = "col" + fieldName }; Add(c); return c; }
        public GridColumn AddVisible(string fieldName) { var c = AddField(fieldName); c.Visible = true; return c; }
        public GridColumn AddVisible(string fieldName, string caption) { var c = AddVisible(fieldName); c.Caption = caption; return c; }
        public void AddRange(GridColumn[] columns) { foreach (var c in columns) Add(c); }
        protected override void InsertItem(int index, GridColumn item)
        {
            item.OwnerView = _view;
            base.InsertItem(index, item);
            if (item.Visible && this.Count(c => c.Visible && c.VisibleIndex == item.VisibleIndex) > 1) item.VisibleIndex = this.Where(c => c.Visible).Max(c => c.VisibleIndex) + 1;
            _view.OnColumnsChanged();
        }
        protected override void RemoveItem(int index) { this[index].OwnerView = null; base.RemoveItem(index); _view.OnColumnsChanged(); }
        protected override void ClearItems() { foreach (var c in this) c.OwnerView = null; base.ClearItems(); _view.OnColumnsChanged(); }
        protected override void SetItem(int index, GridColumn item) { item.OwnerView = _view; base.SetItem(index, item); _view.OnColumnsChanged(); }
    }
}

namespace DevExpress.XtraGrid
{
    public enum ColumnSortOrder { None, Ascending, Descending }
    public class GridColumnSortInfo
    {
        public GridColumn Column { get; set; }
        public ColumnSortOrder SortOrder { get; set; }
    }
    /// <summary>The sort columns; the stand-in grid keeps rows in data source order, so it stays empty.</summary>
    public class GridColumnSortInfoCollection : Collection<GridColumnSortInfo> { }

    public class RepositoryItemCollection : Collection<RepositoryItem>
    {
        public void AddRange(RepositoryItem[] items) { foreach (var i in items) Add(i); }
    }
    public class ViewRepositoryCollection : Collection<BaseView>
    {
        public void AddRange(BaseView[] views) { foreach (var v in views) Add(v); }
    }
}

namespace DevExpress.XtraGrid.Views.Base
{
    public enum ScrollVisibility { Never, Always, Auto }
    public enum ShowButtonModeEnum { Default, ShowAlways, ShowForFocusedRow, ShowForFocusedCell, ShowOnlyInEditor }

    public class FocusedRowChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Only the new handle is carried here; the library's event args also report the previously
        /// focused handle as PrevFocusedRowHandle.
        /// </summary>
        public FocusedRowChangedEventArgs(int focusedRowHandle) { FocusedRowHandle = focusedRowHandle; }
        public int FocusedRowHandle { get; }
    }
    public delegate void FocusedRowChangedEventHandler(object sender, FocusedRowChangedEventArgs e);

    public class CellValueChangedEventArgs : EventArgs
    {
        public CellValueChangedEventArgs(int rowHandle, GridColumn column, object value) { RowHandle = rowHandle; Column = column; Value = value; }
        public int RowHandle { get; }
        public GridColumn Column { get; }
        public object Value { get; }
    }
    public delegate void CellValueChangedEventHandler(object sender, CellValueChangedEventArgs e);

    public class CustomColumnDataEventArgs : EventArgs
    {
        /// <summary>
        /// This stub passes the row object and only an IsGetData flag, while the library's args
        /// also give ListSourceRowIndex and an IsSetData flag.
        /// </summary>
        internal CustomColumnDataEventArgs(GridColumn column, object row, object value, bool isGet)
        { Column = column; Row = row; Value = value; IsGetData = isGet; }
        public GridColumn Column { get; }
        public object Row { get; }
        public object Value { get; set; }
        public bool IsGetData { get; }
    }
    public delegate void CustomColumnDataEventHandler(object sender, CustomColumnDataEventArgs e);

    public class CustomColumnDisplayTextEventArgs : EventArgs
    {
        /// <summary>
        /// The library's args also carry ListSourceRowIndex and group-row information; this stub
        /// gives only the column, the value and the text.
        /// </summary>
        internal CustomColumnDisplayTextEventArgs(GridColumn column, object value, string text)
        { Column = column; Value = value; DisplayText = text; }
        public GridColumn Column { get; }
        public object Value { get; }
        public string DisplayText { get; set; }
    }
    public delegate void CustomColumnDisplayTextEventHandler(object sender, CustomColumnDisplayTextEventArgs e);

    public class RowCellCustomDrawEventArgs : EventArgs
    {
        /// <summary>
        /// This stub supplies no CellValue or graphics cache, both of which the library's args
        /// provide next to DisplayText and Appearance.
        /// </summary>
        internal RowCellCustomDrawEventArgs(Graphics g, Rectangle bounds, int rowHandle, GridColumn column, string text, AppearanceObject appearance)
        { Graphics = g; Bounds = bounds; RowHandle = rowHandle; Column = column; DisplayText = text; Appearance = appearance; }
        public Graphics Graphics { get; }
        public Rectangle Bounds { get; }
        public int RowHandle { get; }
        public GridColumn Column { get; }
        public string DisplayText { get; set; }
        public AppearanceObject Appearance { get; }
        public bool Handled { get; set; }
    }
    public delegate void RowCellCustomDrawEventHandler(object sender, RowCellCustomDrawEventArgs e);
}

namespace DevExpress.XtraGrid.Views.Grid
{
    public enum DrawFocusRectStyle { None, CellFocus, RowFocus, RowFullFocus }
    public enum GridMultiSelectMode { RowSelect, CellSelect, CheckBoxRowSelect }

    public class GridViewAppearances
    {
        /// <summary>
        /// Only these four appearances exist and notify the view here, while the library's GridView
        /// offers many more, such as SelectedRow and FooterPanel.
        /// </summary>
        internal GridViewAppearances(Action changed)
        {
            foreach (var a in new[] { Row, HeaderPanel, EvenRow, FocusedRow })
                a.Changed += (s, e) => changed();
        }
        public AppearanceObject Row { get; } = new AppearanceObject();
        public AppearanceObject HeaderPanel { get; } = new AppearanceObject();
        public AppearanceObject EvenRow { get; } = new AppearanceObject();
        public AppearanceObject FocusedRow { get; } = new AppearanceObject();
    }

    /// <summary>Base of the option groups: tells the view to re-apply when a setting changes.</summary>
    public abstract class ViewOptions
    {
        internal Action Changed;
        protected T Set<T>(ref T field, T value) { field = value; Changed?.Invoke(); return value; }
    }
    public class GridOptionsView : ViewOptions
    {
        private bool _groupPanel = true, _autoWidth = true, _indicator = true, _even, _odd, _rowAutoHeight; private DefaultBoolean _headerAutoHeight;
        private DefaultBoolean _vLines, _hLines; private ShowButtonModeEnum _buttons;
        public bool ShowGroupPanel { get => _groupPanel; set => Set(ref _groupPanel, value); }
        public bool ColumnAutoWidth { get => _autoWidth; set => Set(ref _autoWidth, value); }
        public bool ShowIndicator { get => _indicator; set => Set(ref _indicator, value); }
        public bool EnableAppearanceEvenRow { get => _even; set => Set(ref _even, value); }
        public bool EnableAppearanceOddRow { get => _odd; set => Set(ref _odd, value); }
        public DefaultBoolean ColumnHeaderAutoHeight { get => _headerAutoHeight; set => Set(ref _headerAutoHeight, value); }
        public bool RowAutoHeight { get => _rowAutoHeight; set => Set(ref _rowAutoHeight, value); }
        public DefaultBoolean ShowVerticalLines { get => _vLines; set => Set(ref _vLines, value); }
        public DefaultBoolean ShowHorizontalLines { get => _hLines; set => Set(ref _hLines, value); }
        public ShowButtonModeEnum ShowButtonMode { get => _buttons; set => Set(ref _buttons, value); }
        public bool ShowFooter { get; set; }
    }
    public class GridOptionsBehavior : ViewOptions
    {
        private bool _editable = true, _readOnly;
        public bool Editable { get => _editable; set => Set(ref _editable, value); }
        public bool ReadOnly { get => _readOnly; set => Set(ref _readOnly, value); }
        public DefaultBoolean AllowPixelScrolling { get; set; }
        public bool AutoPopulateColumns { get; set; } = true;
    }
    public class GridOptionsSelection : ViewOptions
    {
        private bool _multi, _focusedCell = true, _focusedRow = true; private GridMultiSelectMode _mode; private int _cbWidth = 30;
        public bool MultiSelect { get => _multi; set => Set(ref _multi, value); }
        public GridMultiSelectMode MultiSelectMode { get => _mode; set => Set(ref _mode, value); }
        public bool EnableAppearanceFocusedCell { get => _focusedCell; set => Set(ref _focusedCell, value); }
        public bool EnableAppearanceFocusedRow { get => _focusedRow; set => Set(ref _focusedRow, value); }
        public DefaultBoolean ShowCheckBoxSelectorInColumnHeader { get; set; }
        public int CheckBoxSelectorColumnWidth { get => _cbWidth; set => Set(ref _cbWidth, value); }
    }

    public class RowCellClickEventArgs : MouseEventArgs
    {
        internal RowCellClickEventArgs(MouseEventArgs m, int rowHandle, GridColumn column) : base(m.Button, m.Clicks, m.X, m.Y, m.Delta)
        { RowHandle = rowHandle; Column = column; }
        public int RowHandle { get; }
        public GridColumn Column { get; }
        public bool Handled { get; set; }
    }
    public delegate void RowCellClickEventHandler(object sender, RowCellClickEventArgs e);

    public class RowClickEventArgs : MouseEventArgs
    {
        internal RowClickEventArgs(MouseEventArgs m, int rowHandle) : base(m.Button, m.Clicks, m.X, m.Y, m.Delta) { RowHandle = rowHandle; }
        public int RowHandle { get; }
        public bool Handled { get; set; }
    }
    public delegate void RowClickEventHandler(object sender, RowClickEventArgs e);

    public class RowStyleEventArgs : EventArgs
    {
        /// <summary>
        /// The library's args also expose the row State, such as focused or selected; this stub
        /// leaves it out.
        /// </summary>
        internal RowStyleEventArgs(int rowHandle, AppearanceObject appearance) { RowHandle = rowHandle; Appearance = appearance; }
        public int RowHandle { get; }
        public AppearanceObject Appearance { get; }
        public bool HighPriority { get; set; }
    }
    public delegate void RowStyleEventHandler(object sender, RowStyleEventArgs e);

    public class RowCellStyleEventArgs : EventArgs
    {
        internal RowCellStyleEventArgs(int rowHandle, GridColumn column, AppearanceObject appearance) { RowHandle = rowHandle; Column = column; Appearance = appearance; }
        public int RowHandle { get; }
        public GridColumn Column { get; }
        public AppearanceObject Appearance { get; }
    }
    public delegate void RowCellStyleEventHandler(object sender, RowCellStyleEventArgs e);

    public class CustomRowCellEditEventArgs : EventArgs
    {
        internal CustomRowCellEditEventArgs(int rowHandle, GridColumn column, RepositoryItem item) { RowHandle = rowHandle; Column = column; RepositoryItem = item; }
        public int RowHandle { get; }
        public GridColumn Column { get; }
        public RepositoryItem RepositoryItem { get; set; }
    }
    public delegate void CustomRowCellEditEventHandler(object sender, CustomRowCellEditEventArgs e);
}

namespace DevExpress.XtraGrid.Views.Grid.ViewInfo
{
    public class GridHitInfo
    {
        /// <summary>
        /// This stub's hit info holds just the row handle, the column and InRow, while the
        /// library's class also reports the hit-test kind through HitTest and flags such as
        /// InColumn and InRowCell.
        /// </summary>
        internal GridHitInfo(int rowHandle, GridColumn column, bool inRow)
        { RowHandle = rowHandle; Column = column; InRow = inRow; }
        public int RowHandle { get; }
        public GridColumn Column { get; }
        public bool InRow { get; }
    }
}
