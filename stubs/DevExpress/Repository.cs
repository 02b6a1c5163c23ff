// Stand-in for the commercial UI control suite: editor settings ("repository items") shared by
// stand-alone editors and grid columns, written on Windows Forms from the calls the program makes.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Mask;

namespace DevExpress.XtraEditors.Repository
{
    public class RepositoryItem : Component, ISupportInitialize
    {
        private bool _readOnly, _autoHeight = true; private BorderStyles _border; private string _nullText = "";
        public RepositoryItem()
        {
            foreach (var a in new[] { Appearance, AppearanceFocused, AppearanceDropDown })
                a.Changed += (s, e) => OnChanged();
        }
        /// <summary>Raised when a setting changes so that the owning editor re-applies it.</summary>
        internal event Action Changed;
        protected internal void OnChanged() { if (_init == 0) Changed?.Invoke(); }
        private int _init;
        public void BeginInit() => _init++;
        public void EndInit() { _init--; OnChanged(); }
        public void BeginUpdate() => BeginInit();
        public void EndUpdate() => EndInit();

        public AppearanceObject Appearance { get; } = new AppearanceObject();
        public AppearanceObject AppearanceFocused { get; } = new AppearanceObject();
        public AppearanceObject AppearanceDropDown { get; } = new AppearanceObject();
        public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();
        public bool ReadOnly { get => _readOnly; set { _readOnly = value; OnChanged(); } }
        public bool AutoHeight { get => _autoHeight; set { _autoHeight = value; OnChanged(); } }
        public BorderStyles BorderStyle { get => _border; set { _border = value; OnChanged(); } }
        public string NullText { get => _nullText; set { _nullText = value ?? ""; OnChanged(); } }
        public Padding Padding { get; set; }
        public DefaultBoolean AllowNullInput { get; set; }
        public bool AutoWidth { get => _autoWidth; set { _autoWidth = value; OnChanged(); } }
        private bool _autoWidth;
        public FormatInfo DisplayFormat { get; } = new FormatInfo();
        public FormatInfo EditFormat { get; } = new FormatInfo();

        public event EventHandler EditValueChanged;
        public event CustomDisplayTextEventHandler CustomDisplayText;
        public event ConvertEditValueEventHandler ParseEditValue;
        internal void RaiseEditValueChanged(object sender) => EditValueChanged?.Invoke(sender, EventArgs.Empty);

        /// <summary>The text an editor or a grid cell shows for a value.</summary>
        internal virtual string GetDisplayText(object value)
        {
            string text = value == null || value is DBNull ? NullText : DisplayFormat.GetDisplayText(value);
            return RaiseCustomDisplayText(value, text);
        }
        internal string RaiseCustomDisplayText(object value, string text)
        {
            if (CustomDisplayText == null) return text;
            var e = new CustomDisplayTextEventArgs(value, text);
            CustomDisplayText(this, e);
            return e.DisplayText;
        }
        /// <summary>Turns what the user typed into an edit value, letting ParseEditValue decide first.</summary>
        internal object ParseValue(object input)
        {
            if (ParseEditValue == null) return input;
            var e = new ConvertEditValueEventArgs(input);
            ParseEditValue(this, e);
            return e.Value;
        }
    }

    public class RepositoryItemTextEdit : RepositoryItem
    {
        private int _maxLength; private char _pwd; private bool _sysPwd; private string _prompt = "";
        public int MaxLength { get => _maxLength; set { _maxLength = value; OnChanged(); } }
        public char PasswordChar { get => _pwd; set { _pwd = value; OnChanged(); } }
        public bool UseSystemPasswordChar { get => _sysPwd; set { _sysPwd = value; OnChanged(); } }
        public string NullValuePrompt { get => _prompt; set { _prompt = value ?? ""; OnChanged(); } }
        public bool NullValuePromptShowForEmptyValue { get; set; }
        public MaskProperties Mask { get; } = new MaskProperties();
        public string EditMask { get => Mask.EditMask; set => Mask.EditMask = value; }
    }

    public class RepositoryItemMemoEdit : RepositoryItemTextEdit
    {
        public ScrollBars ScrollBars { get; set; } = ScrollBars.Vertical;
    }

    public class RepositoryItemButtonEdit : RepositoryItemTextEdit
    {
        private TextEditStyles _style;
        public RepositoryItemButtonEdit() { Buttons.Add(new EditorButton()); Buttons.Changed += OnChanged; }
        public EditorButtonCollection Buttons { get; } = new EditorButtonCollection();
        public BorderStyles ButtonsStyle { get; set; }
        public TextEditStyles TextEditStyle { get => _style; set { _style = value; OnChanged(); } }
        public event ButtonPressedEventHandler ButtonClick;
        internal void RaiseButtonClick(object sender, EditorButton b) => ButtonClick?.Invoke(sender, new ButtonPressedEventArgs(b));
    }

    public class RepositoryItemPopupBase : RepositoryItemButtonEdit
    {
        public RepositoryItemPopupBase() { Buttons.Clear(); Buttons.Add(new EditorButton(ButtonPredefines.Combo)); }
        public Size PopupFormMinSize { get; set; }
    }

    public class RepositoryItemComboBox : RepositoryItemPopupBase
    {
        public RepositoryItemComboBox() { Items.Changed += OnChanged; }
        public ComboBoxItemCollection Items { get; } = new ComboBoxItemCollection();
        public int DropDownRows { get; set; } = 7;
        public int DropDownItemHeight { get; set; }
    }

    /// <summary>
    /// Adds nothing to the popup base here, unlike the DevExpress date editor settings, which carry
    /// their own calendar options such as a minimum and maximum date.
    /// </summary>
    public class RepositoryItemDateEdit : RepositoryItemPopupBase { }

    public class RepositoryItemLookUpEditBase : RepositoryItemPopupBase
    {
        private object _ds; private string _display = "", _value = "";
        public object DataSource { get => _ds; set { _ds = value; OnChanged(); } }
        public string DisplayMember { get => _display; set { _display = value ?? ""; OnChanged(); } }
        public string ValueMember { get => _value; set { _value = value ?? ""; OnChanged(); } }
        public BestFitMode BestFitMode { get; set; }
        public int DropDownRows { get; set; } = 7;
        public bool ShowFooter { get; set; } = true;
        public bool ShowHeader { get; set; } = true;

        /// <summary>The data row whose ValueMember equals the value, or null.</summary>
        internal object FindRow(object value)
        {
            if (value == null) return null;
            foreach (var row in DataRows.ToList(DataSource))
                if (Equals(DataRows.GetValue(row, ValueMember), value) || string.Equals(Convert.ToString(DataRows.GetValue(row, ValueMember)), Convert.ToString(value))) return row;
            return null;
        }
        internal string RowText(object row) => Convert.ToString(DataRows.GetValue(row, DisplayMember));
        internal override string GetDisplayText(object value)
        {
            var row = FindRow(value);
            string text = row != null ? RowText(row) : value == null || value is DBNull ? NullText : Convert.ToString(value);
            return RaiseCustomDisplayText(value, text);
        }
    }

    public class RepositoryItemLookUpEdit : RepositoryItemLookUpEditBase
    {
        public RepositoryItemLookUpEdit() { Columns.Changed += OnChanged; }
        public LookUpColumnInfoCollection Columns { get; } = new LookUpColumnInfoCollection();
    }

    public class RepositoryItemSearchLookUpEdit : RepositoryItemLookUpEditBase
    {
        public RepositoryItemSearchLookUpEdit() { View = new XtraGrid.Views.Grid.GridView(); }
        /// <summary>The columns the search popup lists.</summary>
        public XtraGrid.Views.Grid.GridView View { get; }
    }

    public class RepositoryItemSpinEdit : RepositoryItemButtonEdit
    {
        private decimal _min, _max, _inc = 1; private bool _float = true;
        /// <summary>
        /// Leaves the spin editor with no buttons, unlike DevExpress, whose spin editor shows an
        /// up/down spin button by default.
        /// </summary>
        public RepositoryItemSpinEdit() { Buttons.Clear(); }
        public decimal MinValue { get => _min; set { _min = value; OnChanged(); } }
        public decimal MaxValue { get => _max; set { _max = value; OnChanged(); } }
        public decimal Increment { get => _inc; set { _inc = value; OnChanged(); } }
        public bool IsFloatValue { get => _float; set { _float = value; OnChanged(); } }
    }

    public class RepositoryItemCheckEdit : RepositoryItem
    {
        private string _caption = "";
        public string Caption { get => _caption; set { _caption = value ?? ""; OnChanged(); } }
        public object ValueChecked { get; set; } = true;
        public object ValueUnchecked { get; set; } = false;
        internal bool IsChecked(object value) => value != null && (Equals(value, ValueChecked) || value is bool b && b && Equals(ValueChecked, true));
    }

    public class RepositoryItemRadioGroup : RepositoryItem
    {
        public RepositoryItemRadioGroup() { Items.Changed += OnChanged; }
        public RadioGroupItemCollection Items { get; } = new RadioGroupItemCollection();
        public int Columns { get; set; }
    }

    public class RepositoryItemPictureEdit : RepositoryItem
    {
        private PictureSizeMode _mode;
        public PictureSizeMode SizeMode { get => _mode; set { _mode = value; OnChanged(); } }
        public bool ShowMenu { get; set; } = true;
        public ContentAlignment PictureAlignment { get; set; } = ContentAlignment.MiddleCenter;
    }
}
