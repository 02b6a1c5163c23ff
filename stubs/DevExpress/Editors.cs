// Stand-in for the commercial UI control suite: the editors, each a UserControl that hosts the
// fitting Windows Forms control, written from the calls the program makes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors
{
    public abstract class BaseEdit : UserControl
    {
        private object _value; private bool _syncing; private readonly RepositoryItem _props;
        protected Control Inner { get; private set; }
        protected BaseEdit()
        {
            _props = CreateProperties();
            Inner = CreateInner();
            Controls.Add(Inner);
            foreach (var c in new[] { Inner })
            {
                c.KeyDown += (s, e) => OnKeyDown(e);
                c.KeyUp += (s, e) => OnKeyUp(e);
                c.KeyPress += (s, e) => OnKeyPress(e);
                c.Click += (s, e) => OnClick(e);
                c.DoubleClick += (s, e) => OnDoubleClick(e);
                c.MouseDown += (s, e) => OnMouseDown(e);
                c.MouseUp += (s, e) => OnMouseUp(e);
            }
            _props.Changed += ApplyProperties;
            Inner.GotFocus += (s, e) => Invalidate();
            Inner.LostFocus += (s, e) => Invalidate();
            SetStyle(ControlStyles.ResizeRedraw, true);
            Size = new Size(100, 20);
            ApplyProperties();
        }
        protected abstract Control CreateInner();
        protected virtual RepositoryItem CreateProperties() => new RepositoryItemTextEdit();
        protected RepositoryItem PropertiesBase => _props;
        /// <summary>
        /// The controller is only stored, and nothing in this stub reads it. The library's editors
        /// take their appearance and border settings from the style controller they are given.
        /// </summary>
        public IStyleController StyleController { get; set; }
        public new BorderStyles BorderStyle { get => _props.BorderStyle; set => _props.BorderStyle = value; }
        public bool ReadOnly { get => _props.ReadOnly; set => _props.ReadOnly = value; }

        public event EventHandler EditValueChanged;

        public object EditValue
        {
            get => _value;
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                _syncing = true;
                try { ShowValue(value); } finally { _syncing = false; }
                OnEditValueChanged();
            }
        }
        /// <summary>Called by the hosted control when the user changes the value.</summary>
        protected void SetValueFromUser(object value)
        {
            if (_syncing || Equals(_value, value)) return;
            _value = value;
            OnEditValueChanged();
        }
        /// <summary>Shows the current value again without taking it back as a user change.</summary>
        protected void Redisplay() => Quietly(null);
        /// <summary>Runs a change of the hosted control (such as refilling its list) and shows the value again, all without user-change events.</summary>
        protected void Quietly(Action change)
        {
            bool was = _syncing; _syncing = true;
            try { change?.Invoke(); ShowValue(_value); } finally { _syncing = was; }
        }
        protected bool Syncing => _syncing;
        protected virtual void OnEditValueChanged()
        {
            EditValueChanged?.Invoke(this, EventArgs.Empty);
            _props.RaiseEditValueChanged(this);
            base.OnTextChanged(EventArgs.Empty);
        }
        /// <summary>Shows a value in the hosted control.</summary>
        protected abstract void ShowValue(object value);

        public override string Text
        {
            get => _props.GetDisplayText(_value) ?? "";
            set => EditValue = value;
        }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool DoValidate()
        {
            var e = new CancelEventArgs();
            OnValidating(e);
            if (!e.Cancel) OnValidated(EventArgs.Empty);
            return !e.Cancel;
        }

        /// <summary>Validates the editor and writes its value to the data bindings.</summary>
        public void WriteValue()
        {
            if (!DoValidate()) throw new InvalidOperationException("The value is not valid.");
            foreach (Binding b in DataBindings) b.WriteValue();
        }

        protected virtual void ApplyProperties()
        {
            var ap = _props.Appearance;
            if (ap.Options.UseFont && ap.Font != null) Font = ap.Font;
            if (ap.Options.UseForeColor) Inner.ForeColor = ap.ForeColor;
            if (ap.Options.UseBackColor) { Inner.BackColor = ap.BackColor; BackColor = ap.BackColor; }
            PerformLayout();
        }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Inner.Focus(); }
        /// <summary>Single-line text editors draw their own frame, so the whole editor height reads as one box.</summary>
        protected virtual bool DrawsFrame => false;
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!DrawsFrame) return;
            var focused = _props.AppearanceFocused;
            var color = Inner.Focused && focused.Options.UseBorderColor ? focused.BorderColor
                : _props.Appearance.Options.UseBorderColor ? _props.Appearance.BorderColor : SystemColors.ControlDark;
            ControlPaint.DrawBorder(e.Graphics, ClientRectangle, color, ButtonBorderStyle.Solid);
        }
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            var r = DrawsFrame ? Rectangle.Inflate(ClientRectangle, -1, -1) : ClientRectangle;
            bool oneLine = (Inner is TextBoxBase tb && !tb.Multiline) || Inner is ComboBox || Inner is NumericUpDown || Inner is DateTimePicker;
            int h = oneLine ? Math.Min(r.Height, Math.Max(Inner.PreferredSize.Height, Inner.Font.Height + 7)) : r.Height;
            if (Inner is TextBoxBase t1 && !t1.Multiline) h = Math.Min(r.Height, t1.PreferredHeight);
            int pad = DrawsFrame ? 3 : 0;
            Inner.SetBounds(r.X + pad, r.Y + (r.Height - h) / 2, r.Width - ReservedRight - 2 * pad, h);
            LayoutExtra(new Rectangle(r.Right - Math.Min(ReservedRight, r.Width), r.Y, Math.Min(ReservedRight, r.Width), r.Height));
        }
        protected virtual int ReservedRight => 0;
        protected virtual void LayoutExtra(Rectangle area) { }
    }

    /// <summary>The text box a TextEdit hosts.</summary>
    public class TextBoxMaskBox : TextBox
    {
        internal string Prompt = "";
        /// <summary>Draws the grey prompt while the box is empty and not focused.</summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg != 0x000F || Prompt.Length == 0 || TextLength > 0 || Focused) return;
            using (var g = CreateGraphics())
                TextRenderer.DrawText(g, Prompt, Font, ClientRectangle, SystemColors.GrayText, BackColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    }

    public class TextEdit : BaseEdit
    {
        protected override Control CreateInner() => new TextBoxMaskBox();
        protected override RepositoryItem CreateProperties() => new RepositoryItemTextEdit();
        public RepositoryItemTextEdit Properties => (RepositoryItemTextEdit)PropertiesBase;
        public TextBoxMaskBox MaskBox => Inner as TextBoxMaskBox;
        protected override bool DrawsFrame => Inner is TextBox tb && !tb.Multiline && Properties.BorderStyle != BorderStyles.NoBorder;
        protected TextBoxBase Box => Inner as TextBoxBase;
        public TextEdit()
        {
            if (Box != null) Box.TextChanged += (s, e) => { if (!Syncing) SetValueFromUser(Properties.ParseValue(Box.Text)); };
        }
        protected override void ShowValue(object value)
        {
            if (Box != null) Box.Text = value == null ? "" : value is string s ? s : Properties.DisplayFormat.GetDisplayText(value);
        }
        public override string Text { get => Box != null ? Box.Text : base.Text; set => EditValue = value; }
        public void SelectAll() => Box?.SelectAll();
        public void Select(int start, int length) => Box?.Select(start, length);
        public new void Select() => base.Select();
        public int SelectionStart { get => Box?.SelectionStart ?? 0; set { if (Box != null) Box.SelectionStart = value; } }
        public int SelectionLength { get => Box?.SelectionLength ?? 0; set { if (Box != null) Box.SelectionLength = value; } }
        protected override void ApplyProperties()
        {
            base.ApplyProperties();
            if (!(Inner is TextBox tb)) return;
            var p = Properties;
            tb.ReadOnly = p.ReadOnly;
            // A MaxLength of zero or less becomes the text box's 32767-character cap here. In the
            // library, a MaxLength of zero means the length is not limited.
            tb.MaxLength = p.MaxLength > 0 ? p.MaxLength : 32767;
            tb.UseSystemPasswordChar = p.UseSystemPasswordChar;
            tb.PasswordChar = p.PasswordChar;
            if (tb is TextBoxMaskBox mb && mb.Prompt != p.NullValuePrompt) { mb.Prompt = p.NullValuePrompt; mb.Invalidate(); }
            tb.BorderStyle = tb.Multiline && p.BorderStyle != BorderStyles.NoBorder ? System.Windows.Forms.BorderStyle.FixedSingle : System.Windows.Forms.BorderStyle.None;
            tb.BackColor = base.BackColor = p.Appearance.Options.UseBackColor ? p.Appearance.BackColor : p.ReadOnly ? SystemColors.Control : SystemColors.Window;
            Invalidate();
            var h = p.Appearance.TextOptions.HAlignment;
            tb.TextAlign = h == HorzAlignment.Far ? HorizontalAlignment.Right : h == HorzAlignment.Center ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        }
    }

    public class MemoEdit : TextEdit
    {
        protected override Control CreateInner() => new TextBoxMaskBox { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
        protected override RepositoryItem CreateProperties() => new RepositoryItemMemoEdit();
        public new RepositoryItemMemoEdit Properties => (RepositoryItemMemoEdit)PropertiesBase;
        protected override void ApplyProperties() { base.ApplyProperties(); if (Inner is TextBox tb) { tb.ScrollBars = Properties.ScrollBars; } }
    }

    public class ButtonEdit : TextEdit
    {
        private readonly List<Button> _buttons = new List<Button>();
        protected override RepositoryItem CreateProperties() => new RepositoryItemButtonEdit();
        public new RepositoryItemButtonEdit Properties => (RepositoryItemButtonEdit)PropertiesBase;
        public event ButtonPressedEventHandler ButtonClick;
        protected override void ApplyProperties()
        {
            base.ApplyProperties();
            if (Properties.Buttons == null) return;
            foreach (var b in _buttons) { Controls.Remove(b); b.Dispose(); }
            _buttons.Clear();
            foreach (var eb in Properties.Buttons.Where(x => x.Visible))
            {
                var b = new Button { Text = eb.DisplayText, Image = eb.Image, Enabled = eb.Enabled, FlatStyle = FlatStyle.Flat, TabStop = false, Tag = eb };
                b.FlatAppearance.BorderSize = Properties.ButtonsStyle == BorderStyles.NoBorder ? 0 : 1;
                eb.Appearance.ApplyTo(b);
                if (eb.AppearanceHovered.Options.UseBackColor) b.FlatAppearance.MouseOverBackColor = eb.AppearanceHovered.BackColor;
                if (eb.AppearancePressed.Options.UseBackColor) b.FlatAppearance.MouseDownBackColor = eb.AppearancePressed.BackColor;
                b.Click += (s, e) => OnButtonClick(eb);
                _buttons.Add(b);
                Controls.Add(b);
            }
            var style = Properties.TextEditStyle;
            if (Inner is TextBox tb) { tb.Visible = style != TextEditStyles.HideTextEditor; if (style == TextEditStyles.DisableTextEditor) tb.ReadOnly = true; }
            PerformLayout();
        }
        protected virtual void OnButtonClick(EditorButton b)
        {
            var e = new ButtonPressedEventArgs(b);
            ButtonClick?.Invoke(this, e);
            Properties.RaiseButtonClick(this, b);
        }
        private int ButtonWidth(EditorButton eb) => eb.Width > 0 ? eb.Width : string.IsNullOrEmpty(eb.Caption) ? 24 : TextRenderer.MeasureText(eb.Caption, Font).Width + 12;
        protected override int ReservedRight => Properties.TextEditStyle == TextEditStyles.HideTextEditor ? Width : _buttons.Sum(b => ButtonWidth((EditorButton)b.Tag));
        protected override void LayoutExtra(Rectangle area)
        {
            int x = area.X;
            foreach (var b in _buttons)
            {
                int w = Properties.TextEditStyle == TextEditStyles.HideTextEditor ? area.Width / _buttons.Count : ButtonWidth((EditorButton)b.Tag);
                b.SetBounds(x, area.Y, w, area.Height); x += w;
            }
        }
    }

    public class PopupBaseEdit : ButtonEdit
    {
        protected override RepositoryItem CreateProperties() => new RepositoryItemPopupBase();
        public new RepositoryItemPopupBase Properties => (RepositoryItemPopupBase)PropertiesBase;
        protected override int ReservedRight => 0;
        protected override void ApplyProperties() { base.ApplyProperties(); if (Inner is TextBox tb) tb.Visible = true; }
    }

    /// <summary>Shared base of the editors that show a list in a ComboBox.</summary>
    public abstract class ListPopupEdit : PopupBaseEdit
    {
        protected ComboBox Combo => (ComboBox)Inner;
        protected override Control CreateInner()
        {
            var c = new ComboBox { FormattingEnabled = true, IntegralHeight = false };
            c.SelectedIndexChanged += (s, e) => { if (!Syncing) { SetValueFromUser(ValueOfItem(c.SelectedItem)); } OnSelectedIndexChanged(); };
            c.TextChanged += (s, e) =>
            {
                if (Syncing || c.DropDownStyle != ComboBoxStyle.DropDown || c.SelectedIndex >= 0) return;
                var match = c.Items.Cast<object>().FirstOrDefault(i => string.Equals(TextOfItem(i), c.Text, StringComparison.CurrentCultureIgnoreCase));
                if (match != null) SetValueFromUser(ValueOfItem(match));
                else if (AcceptsFreeText || c.Text.Length == 0) SetValueFromUser(PropertiesBase.ParseValue(c.Text.Length == 0 && !AcceptsFreeText ? null : c.Text));
            };
            c.Format += (s, e) => e.Value = PropertiesBase.RaiseCustomDisplayText(ValueOfItem(e.ListItem), TextOfItem(e.ListItem));
            return c;
        }
        protected abstract object ValueOfItem(object item);
        /// <summary>Whether typed text that matches no item becomes the value (combo boxes) or not (lookups).</summary>
        protected virtual bool AcceptsFreeText => true;
        protected virtual string TextOfItem(object item) => Convert.ToString(item);
        public event EventHandler SelectedIndexChanged;
        protected virtual void OnSelectedIndexChanged() => SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        public int SelectedIndex { get => Combo.SelectedIndex; set { Combo.SelectedIndex = value; } }
        protected void Fill(IEnumerable items)
        {
            Quietly(() =>
            {
                Combo.BeginUpdate();
                Combo.Items.Clear();
                foreach (var i in items) Combo.Items.Add(i);
                Combo.EndUpdate();
            });
        }
        protected void SetStyle(TextEditStyles style)
        {
            var ds = style == TextEditStyles.Standard ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
            if (Combo.DropDownStyle != ds) Combo.DropDownStyle = ds;
            Combo.Enabled = !PropertiesBase.ReadOnly;
        }
        protected override void ShowValue(object value)
        {
            int idx = -1;
            for (int i = 0; i < Combo.Items.Count; i++) if (Equals(ValueOfItem(Combo.Items[i]), value)) { idx = i; break; }
            Combo.SelectedIndex = idx;
            if (idx < 0 && Combo.DropDownStyle == ComboBoxStyle.DropDown) Combo.Text = value == null ? "" : PropertiesBase.GetDisplayText(value);
        }
        public override string Text { get => Combo.SelectedIndex >= 0 || Combo.DropDownStyle == ComboBoxStyle.DropDown ? Combo.Text : PropertiesBase.GetDisplayText(EditValue); set => EditValue = value; }
    }

    public class ComboBoxEdit : ListPopupEdit
    {
        protected override RepositoryItem CreateProperties() => new RepositoryItemComboBox();
        public new RepositoryItemComboBox Properties => (RepositoryItemComboBox)PropertiesBase;
        protected override object ValueOfItem(object item) => item;
        public object SelectedItem { get => Combo.SelectedItem; set => EditValue = value; }
        protected override void ApplyProperties()
        {
            base.ApplyProperties();
            if (Properties.Items == null) return;
            SetStyle(Properties.TextEditStyle);
            Combo.MaxDropDownItems = Math.Max(1, Properties.DropDownRows);
            if (!Combo.Items.Cast<object>().SequenceEqual(Properties.Items)) Fill(Properties.Items);
        }
    }

    public class LookUpEditBase : ListPopupEdit
    {
        /// <summary>One data row in the list: shows the DisplayMember, stands for the ValueMember.</summary>
        protected class Entry { public object Row; public string Text; public override string ToString() => Text; }
        protected override RepositoryItem CreateProperties() => new RepositoryItemLookUpEditBase();
        protected RepositoryItemLookUpEditBase LookUpProperties => (RepositoryItemLookUpEditBase)PropertiesBase;
        protected override object ValueOfItem(object item) => item is Entry en ? DataRows.GetValue(en.Row, LookUpProperties.ValueMember) : item;
        protected override bool AcceptsFreeText => false;
        protected override string TextOfItem(object item) => item is Entry en ? en.Text : Convert.ToString(item);
        private object _filledFrom; private string _filledMembers;
        protected override void ApplyProperties()
        {
            base.ApplyProperties();
            var p = LookUpProperties;
            if (p.Buttons == null) return;
            SetStyle(this is SearchLookUpEdit ? p.TextEditStyle : TextEditStyles.DisableTextEditor);
            string members = p.DisplayMember + "|" + p.ValueMember;
            if (!ReferenceEquals(_filledFrom, p.DataSource) || members != _filledMembers || p.DataSource is IBindingList)
            {
                _filledFrom = p.DataSource; _filledMembers = members;
                // Each data row becomes one line of text in a plain ComboBox list. The library's
                // LookUpEdit instead opens a popup that shows the rows in columns.
                Fill(DataRows.ToList(p.DataSource).Cast<object>().Select(r => new Entry { Row = r, Text = p.RowText(r) }).ToList());
            }
        }
    }

    public class LookUpEdit : LookUpEditBase
    {
        protected override RepositoryItem CreateProperties() => new RepositoryItemLookUpEdit();
        public new RepositoryItemLookUpEdit Properties => (RepositoryItemLookUpEdit)PropertiesBase;
    }

    public class SearchLookUpEdit : LookUpEditBase
    {
        protected override RepositoryItem CreateProperties() => new RepositoryItemSearchLookUpEdit();
        public new RepositoryItemSearchLookUpEdit Properties => (RepositoryItemSearchLookUpEdit)PropertiesBase;
        public SearchLookUpEdit()
        {
            // Searching here is only the ComboBox's suggest-and-append completion over the item
            // texts. The library's SearchLookUpEdit instead opens a popup grid with its own search
            // box.
            Combo.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            Combo.AutoCompleteSource = AutoCompleteSource.ListItems;
        }
    }

    public class DateEdit : PopupBaseEdit
    {
        protected override Control CreateInner()
        {
            var d = new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = false };
            d.ValueChanged += (s, e) => SetValueFromUser(d.Value);
            return d;
        }
        protected override RepositoryItem CreateProperties() => new RepositoryItemDateEdit();
        public new RepositoryItemDateEdit Properties => (RepositoryItemDateEdit)PropertiesBase;
        protected override int ReservedRight => 0;
        /// <summary>
        /// A null value, or any value that is not a DateTime, leaves the picker showing its
        /// previous date. The library's DateEdit shows empty text when the value is null.
        /// </summary>
        protected override void ShowValue(object value) { if (value is DateTime dt) ((DateTimePicker)Inner).Value = dt; }
    }

    public class SpinEdit : TextEdit
    {
        private NumericUpDown Num => (NumericUpDown)Inner;
        protected override Control CreateInner()
        {
            var n = new NumericUpDown { Minimum = decimal.MinValue, Maximum = decimal.MaxValue };
            n.ValueChanged += (s, e) => SetValueFromUser(n.Value);
            // Typed digits count at once: Mono's NumericUpDown takes typed text into Value only on its own validation, which a click on a button does not run.
            n.TextChanged += (s, e) => { if (decimal.TryParse(n.Text, out var d)) SetValueFromUser(Clamp(d)); };
            return n;
        }
        protected override RepositoryItem CreateProperties() => new RepositoryItemSpinEdit();
        public SpinEdit() { EditValue = 0m; }
        public new RepositoryItemSpinEdit Properties => (RepositoryItemSpinEdit)PropertiesBase;
        public decimal Value { get => EditValue == null ? 0m : Convert.ToDecimal(EditValue); set => EditValue = value; }
        protected override void ShowValue(object value) { if (value != null && !(value is DBNull)) Num.Value = Clamp(Convert.ToDecimal(value)); }
        private decimal Clamp(decimal v) => Math.Max(Num.Minimum, Math.Min(Num.Maximum, v));
        public override string Text { get => Num.Text; set => EditValue = decimal.TryParse(value, out var d) ? d : (object)null; }
        protected override void ApplyProperties()
        {
            base.ApplyProperties();
            var p = Properties;
            bool limited = p.MinValue != 0 || p.MaxValue != 0;
            Num.Minimum = limited ? p.MinValue : decimal.MinValue;
            Num.Maximum = limited ? p.MaxValue : decimal.MaxValue;
            Num.Increment = p.Increment;
            Num.DecimalPlaces = p.IsFloatValue ? 2 : 0;
            Num.ReadOnly = p.ReadOnly;
        }
    }

    public class CheckEdit : BaseEdit
    {
        private CheckBox Box => (CheckBox)Inner;
        protected override Control CreateInner()
        {
            var c = new CheckBox { AutoSize = false };
            c.CheckedChanged += (s, e) => { if (!Syncing) SetValueFromUser(c.Checked ? Properties.ValueChecked : Properties.ValueUnchecked); };
            return c;
        }
        public CheckEdit() { EditValue = Properties.ValueUnchecked; }
        protected override RepositoryItem CreateProperties() => new RepositoryItemCheckEdit();
        public RepositoryItemCheckEdit Properties => (RepositoryItemCheckEdit)PropertiesBase;
        public bool Checked { get => Properties.IsChecked(EditValue); set => EditValue = value ? Properties.ValueChecked : Properties.ValueUnchecked; }
        public event EventHandler CheckedChanged;
        protected override void OnEditValueChanged() { base.OnEditValueChanged(); CheckedChanged?.Invoke(this, EventArgs.Empty); }
        protected override void ShowValue(object value) => Box.Checked = Properties.IsChecked(value);
        public override string Text { get => Properties.Caption; set => Properties.Caption = value; }
        protected override void ApplyProperties()
        {
            base.ApplyProperties(); Box.Text = Properties.Caption; Box.Enabled = !Properties.ReadOnly;
            if (Properties.AutoWidth) Width = Box.GetPreferredSize(Size.Empty).Width + 4;
        }
        protected override void OnLayout(LayoutEventArgs e) { Inner.Bounds = ClientRectangle; }
    }

    public class RadioGroup : BaseEdit
    {
        private readonly List<RadioButton> _radios = new List<RadioButton>();
        protected override Control CreateInner() => new TableLayoutPanel { RowCount = 1 };
        protected override RepositoryItem CreateProperties() => new RepositoryItemRadioGroup();
        public RepositoryItemRadioGroup Properties => (RepositoryItemRadioGroup)PropertiesBase;
        public event EventHandler SelectedIndexChanged;
        public int SelectedIndex
        {
            get { for (int i = 0; i < Properties.Items.Count; i++) if (Equals(Properties.Items[i].Value, EditValue)) return i; return -1; }
            set => EditValue = value >= 0 && value < Properties.Items.Count ? Properties.Items[value].Value : null;
        }
        protected override void OnEditValueChanged() { base.OnEditValueChanged(); SelectedIndexChanged?.Invoke(this, EventArgs.Empty); }
        protected override void ShowValue(object value) { int i = SelectedIndex; for (int k = 0; k < _radios.Count; k++) _radios[k].Checked = k == i; }
        protected override void OnLayout(LayoutEventArgs e) { Inner.Bounds = ClientRectangle; }
        protected override void ApplyProperties()
        {
            base.ApplyProperties();
            if (Properties.Items == null) return;
            var t = (TableLayoutPanel)Inner;
            t.SuspendLayout(); foreach (Control old in t.Controls.Cast<Control>().ToList()) old.Dispose(); t.Controls.Clear(); t.ColumnStyles.Clear(); _radios.Clear();
            int n = Properties.Items.Count, cols = Properties.Columns > 0 ? Properties.Columns : n;
            t.ColumnCount = Math.Max(1, cols); t.RowCount = Math.Max(1, (n + Math.Max(1, cols) - 1) / Math.Max(1, cols));
            for (int c = 0; c < t.ColumnCount; c++) t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / t.ColumnCount));
            foreach (var item in Properties.Items)
            {
                var rb = new RadioButton { Text = item.Description, Dock = DockStyle.Fill, Enabled = item.Enabled && !Properties.ReadOnly, AutoSize = false };
                var it = item;
                rb.CheckedChanged += (s, e) => { if (rb.Checked && !Syncing) SetValueFromUser(it.Value); };
                _radios.Add(rb); t.Controls.Add(rb);
            }
            t.ResumeLayout();
            Redisplay();
        }
    }

    public class PictureEdit : BaseEdit
    {
        private PictureBox Pic => (PictureBox)Inner;
        protected override Control CreateInner() => new PictureBox();
        protected override RepositoryItem CreateProperties() => new RepositoryItemPictureEdit();
        public Image Image { get => Pic.Image; set => EditValue = value; }
        public RepositoryItemPictureEdit Properties => (RepositoryItemPictureEdit)PropertiesBase;
        protected override void ShowValue(object value)
            => Pic.Image = value is Image img ? img : value is byte[] b && b.Length > 0 ? Image.FromStream(new MemoryStream(b)) : null;
        protected override void OnLayout(LayoutEventArgs e) { Inner.Bounds = ClientRectangle; }
        protected override void ApplyProperties()
        {
            base.ApplyProperties();
            var m = Properties.SizeMode;
            // StretchHorizontal and StretchVertical both become full StretchImage, which stretches
            // along both axes. Squeeze becomes Zoom, which also enlarges a small image. In the
            // library, the first two stretch along one axis only, and Squeeze shrinks only an
            // image that is larger than the box.
            Pic.SizeMode = m == PictureSizeMode.Clip && Properties.PictureAlignment == ContentAlignment.MiddleCenter ? PictureBoxSizeMode.CenterImage : m == PictureSizeMode.Zoom || m == PictureSizeMode.Squeeze ? PictureBoxSizeMode.Zoom : m == PictureSizeMode.Clip ? PictureBoxSizeMode.Normal : PictureBoxSizeMode.StretchImage;
        }
    }
}
