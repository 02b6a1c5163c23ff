// Stand-in for the commercial UI control suite: editor support types (buttons, event args,
// item collections, masks) written on Windows Forms from the calls the program makes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using DevExpress.Utils;

namespace DevExpress.XtraEditors.Controls
{
    public enum BestFitMode { None, BestFit, BestFitResizePopup }
    public enum BorderStyles { Default, NoBorder, Simple, Flat, HotFlat, UltraFlat, Style3D, Office2003 }
    public enum ButtonPredefines { Glyph, Combo, Ellipsis, Delete, OK, Plus, Minus, Close, Search, Clear }
    public enum PaintStyles { Default, Light }
    public enum PictureSizeMode { Clip, Stretch, Zoom, Squeeze, StretchHorizontal, StretchVertical }
    public enum TextEditStyles { Standard, DisableTextEditor, HideTextEditor }

    /// <summary>A collection that tells its owner when it changes.</summary>
    public class NotifyingCollection<T> : Collection<T>
    {
        internal event Action Changed;
        private int _lock;
        public void AddRange(IEnumerable<T> items) { _lock++; foreach (var i in items) Add(i); _lock--; Raise(); }
        public void BeginUpdate() => _lock++;
        public void EndUpdate() { _lock--; Raise(); }
        private void Raise() { if (_lock == 0) Changed?.Invoke(); }
        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); Raise(); }
        protected override void SetItem(int index, T item) { base.SetItem(index, item); Raise(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); Raise(); }
        protected override void ClearItems() { base.ClearItems(); Raise(); }
    }

    public class ComboBoxItemCollection : NotifyingCollection<object>
    {
        public void AddRange(object[] items) => base.AddRange(items);
        public void AddRange(ICollection items) { var l = new List<object>(); foreach (var o in items) l.Add(o); base.AddRange(l); }
    }

    public class EditorButton
    {
        public EditorButton() : this(ButtonPredefines.Ellipsis) { }
        public EditorButton(ButtonPredefines kind) { Kind = kind; }
        /// <summary>
        /// The isLeft argument is dropped here, and no IsLeft property exists, so every button is
        /// laid out on the right. The library's EditorButton keeps this argument as IsLeft and
        /// places such a button to the left of the text.
        /// </summary>
        public EditorButton(ButtonPredefines kind, string caption, int width, bool enabled, bool visible, bool isLeft, ImageLocation imageLocation, Image image)
        { Kind = kind; Caption = caption; Width = width; Enabled = enabled; Visible = visible; ImageLocation = imageLocation; Image = image; }
        public ButtonPredefines Kind { get; set; }
        public string Caption { get; set; } = "";
        public int Width { get; set; } = -1;
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public ImageLocation ImageLocation { get; set; }
        public Image Image { get; set; }
        public string ToolTip { get; set; }
        public object Tag { get; set; }
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        public AppearanceObject AppearanceHovered { get; } = new AppearanceObject();
        public AppearanceObject AppearancePressed { get; } = new AppearanceObject();
        /// <summary>The text shown on the button: its caption, or a sign for its kind.</summary>
        internal string DisplayText => !string.IsNullOrEmpty(Caption) || Image != null ? Caption
            : Kind == ButtonPredefines.Combo ? "▼" : Kind == ButtonPredefines.Ellipsis ? "…" : Kind == ButtonPredefines.Delete || Kind == ButtonPredefines.Close || Kind == ButtonPredefines.Clear ? "✕"
            : Kind == ButtonPredefines.Plus ? "+" : Kind == ButtonPredefines.Minus ? "−" : Kind == ButtonPredefines.OK ? "✓" : Kind == ButtonPredefines.Search ? "🔍" : "";
    }

    public class EditorButtonCollection : NotifyingCollection<EditorButton>
    {
        public void AddRange(EditorButton[] buttons) => base.AddRange(buttons);
    }

    public class ButtonPressedEventArgs : EventArgs
    {
        public ButtonPressedEventArgs(EditorButton button) { Button = button; }
        public EditorButton Button { get; }
    }
    public delegate void ButtonPressedEventHandler(object sender, ButtonPressedEventArgs e);

    public class ConvertEditValueEventArgs : EventArgs
    {
        public ConvertEditValueEventArgs(object value) { Value = value; }
        public object Value { get; set; }
        public bool Handled { get; set; }
    }
    public delegate void ConvertEditValueEventHandler(object sender, ConvertEditValueEventArgs e);

    public class CustomDisplayTextEventArgs : EventArgs
    {
        public CustomDisplayTextEventArgs(object value, string displayText) { Value = value; DisplayText = displayText; }
        public object Value { get; }
        public string DisplayText { get; set; }
    }
    public delegate void CustomDisplayTextEventHandler(object sender, CustomDisplayTextEventArgs e);

    public class BaseContainerValidateEditorEventArgs : EventArgs
    {
        public BaseContainerValidateEditorEventArgs(object value) { Value = value; }
        public object Value { get; set; }
        public bool Valid { get; set; } = true;
    }
    public delegate void BaseContainerValidateEditorEventHandler(object sender, BaseContainerValidateEditorEventArgs e);

    public class LookUpColumnInfo
    {
        public LookUpColumnInfo() { }
        public LookUpColumnInfo(string fieldName, string caption) { FieldName = fieldName; Caption = caption; }
        public string FieldName { get; set; }
        public string Caption { get; set; }
        public int Width { get; set; }
        public bool Visible { get; set; } = true;
    }
    public class LookUpColumnInfoCollection : NotifyingCollection<LookUpColumnInfo>
    {
        public void AddRange(LookUpColumnInfo[] columns) => base.AddRange(columns);
    }

    public class RadioGroupItem
    {
        public RadioGroupItem() { }
        public RadioGroupItem(object value, string description) { Value = value; Description = description; }
        public object Value { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
        public override string ToString() => Description;
    }
    public class RadioGroupItemCollection : NotifyingCollection<RadioGroupItem>
    {
        public void AddRange(RadioGroupItem[] items) => base.AddRange(items);
        public void Add(object value, string description) => Add(new RadioGroupItem(value, description));
    }
}

namespace DevExpress.XtraEditors.Mask
{
    public enum MaskType { None, DateTime, DateTimeAdvancingCaret, Numeric, RegEx, Regular, Simple, Custom }
    public class MaskProperties
    {
        public MaskType MaskType { get; set; }
        public string EditMask { get; set; } = "";
        public bool UseMaskAsDisplayFormat { get; set; }
    }
}

namespace DevExpress.XtraEditors
{
    public enum HighlightStyle { Default, Standard, Skinned }
    public enum ImageAlignToText { None, LeftTop, LeftCenter, LeftBottom, RightTop, RightCenter, RightBottom, TopLeft, TopCenter, TopRight, BottomLeft, BottomCenter, BottomRight }
    public enum ImageLocation { Default, TopLeft, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }
    public enum LabelAutoSizeMode { Default, None, Horizontal, Vertical }
    public enum SplitFixedPanel { None, Panel1, Panel2 }

    /// <summary>What a layout or style controller hands to the editors it styles.</summary>
    public interface IStyleController { }

    /// <summary>Reads rows and their fields from a list, DataTable, DataView or BindingSource.</summary>
    internal static class DataRows
    {
        public static IList ToList(object dataSource)
        {
            switch (dataSource)
            {
                case null: return new object[0];
                case System.Data.DataTable t: return t.DefaultView;
                case System.Data.DataSet s: return s.Tables.Count > 0 ? s.Tables[0].DefaultView : (IList)new object[0];
                case IListSource ls: return ls.GetList();
                case IList l: return l;
                case IEnumerable e: var r = new ArrayList(); foreach (var o in e) r.Add(o); return r;
                default: return new[] { dataSource };
            }
        }
        public static PropertyDescriptorCollection Fields(IList list)
            => list is ITypedList tl ? tl.GetItemProperties(null)
             : System.Windows.Forms.ListBindingHelper.GetListItemProperties(list);
        public static object GetValue(object row, string member)
        {
            if (row == null) return null;
            if (string.IsNullOrEmpty(member)) return row;
            if (row is System.Data.DataRowView v) return v.Row.Table.Columns.Contains(member) ? v[member] : null;
            if (row is System.Data.DataRow dr) return dr.Table.Columns.Contains(member) ? dr[member] : null;
            if (row is IDictionary d) return d.Contains(member) ? d[member] : null;
            var p = TypeDescriptor.GetProperties(row).Find(member, true);
            return p?.GetValue(row);
        }
        public static bool SetValue(object row, string member, object value)
        {
            if (row == null || string.IsNullOrEmpty(member)) return false;
            if (row is System.Data.DataRowView v) { v[member] = value ?? DBNull.Value; return true; }
            if (row is System.Data.DataRow dr) { dr[member] = value ?? DBNull.Value; return true; }
            var p = TypeDescriptor.GetProperties(row).Find(member, true);
            if (p == null || p.IsReadOnly) return false;
            p.SetValue(row, ConvertTo(value, p.PropertyType));
            return true;
        }
        public static object ConvertTo(object value, Type type)
        {
            if (value == null || value is DBNull) return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (t.IsInstanceOfType(value)) return value;
            if (value is string s && s.Length == 0 && Nullable.GetUnderlyingType(type) != null) return null;
            if (t.IsEnum) return value is string es ? Enum.Parse(t, es) : Enum.ToObject(t, value);
            return Convert.ChangeType(value, t, System.Globalization.CultureInfo.CurrentCulture);
        }
    }
}
