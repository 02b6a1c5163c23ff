// Stand-in for the commercial UI control suite: buttons, labels, panels, forms and message box,
// each a thin layer over the Windows Forms control, written from the calls the program makes.
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.Utils.Svg;
using DevExpress.XtraEditors.Controls;

namespace DevExpress.XtraEditors
{
    public class SimpleButtonImageOptions
    {
        internal event Action Changed;
        private Image _image; private ImageAlignToText _align;
        public Image Image { get => _image; set { _image = value; Changed?.Invoke(); } }
        public SvgImage SvgImage { get; set; }
        public Size SvgImageSize { get; set; }
        public ImageAlignToText ImageToTextAlignment { get => _align; set { _align = value; Changed?.Invoke(); } }
    }

    public class SimpleButton : Button
    {
        private bool _hover, _pressed, _allowFocus = true;
        /// <summary>Raises Click as a press does (none while disabled); the register-connect self-test calls it by reflection.</summary>
        private void FireClick() { if (Enabled) OnClick(EventArgs.Empty); }
        public SimpleButton()
        {
            foreach (var a in new[] { Appearance, AppearanceHovered, AppearancePressed, AppearanceDisabled }) a.Changed += (s, e) => ApplyAppearance();
            ImageOptions.Changed += ApplyAppearance;
            UseVisualStyleBackColor = true;
        }
        public new AppearanceObject Appearance { get; } = new AppearanceObject();
        public AppearanceObject AppearanceHovered { get; } = new AppearanceObject();
        public AppearanceObject AppearancePressed { get; } = new AppearanceObject();
        public AppearanceObject AppearanceDisabled { get; } = new AppearanceObject();
        public SimpleButtonImageOptions ImageOptions { get; } = new SimpleButtonImageOptions();
        public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();
        public IStyleController StyleController { get; set; }
        public BorderStyles ButtonStyle { get; set; }
        public PaintStyles PaintStyle { get; set; }
        public DefaultBoolean AllowHtmlDraw { get; set; }
        public string ToolTip { get => _tip; set { _tip = value; Tips.SetToolTip(this, value); } }
        private string _tip;
        internal static readonly ToolTip Tips = new ToolTip();
        public bool AllowFocus { get => _allowFocus; set { _allowFocus = value; SetStyle(ControlStyles.Selectable, value); TabStop = value; } }

        /// <summary>Paints the button in the colours of its current state (normal, hovered, pressed, disabled).</summary>
        private void ApplyAppearance()
        {
            var state = !Enabled ? AppearanceDisabled : _pressed ? AppearancePressed : _hover ? AppearanceHovered : Appearance;
            Color back = state.Options.UseBackColor ? state.BackColor : Appearance.Options.UseBackColor ? Appearance.BackColor : Color.Empty;
            if (!back.IsEmpty) { FlatStyle = FlatStyle.Flat; UseVisualStyleBackColor = false; BackColor = back; FlatAppearance.MouseOverBackColor = back; FlatAppearance.MouseDownBackColor = back; }
            Color fore = state.Options.UseForeColor ? state.ForeColor : Appearance.Options.UseForeColor ? Appearance.ForeColor : Color.Empty;
            if (!fore.IsEmpty) ForeColor = fore;
            Color border = state.Options.UseBorderColor ? state.BorderColor : Appearance.Options.UseBorderColor ? Appearance.BorderColor : Color.Empty;
            if (!border.IsEmpty) { FlatStyle = FlatStyle.Flat; FlatAppearance.BorderColor = border; }
            else if (FlatStyle == FlatStyle.Flat) FlatAppearance.BorderSize = ButtonStyle == BorderStyles.NoBorder ? 0 : 1;
            if (Appearance.Options.UseFont && Appearance.Font != null && Font != Appearance.Font) Font = Appearance.Font;
            if (Appearance.Options.UseTextOptions) TextAlign = Appearance.TextOptions.ToContentAlignment(ContentAlignment.MiddleCenter);
            if (base.Image != ImageOptions.Image) base.Image = ImageOptions.Image;
            if (ImageOptions.Image != null)
            {
                var a = ImageOptions.ImageToTextAlignment;
                TextImageRelation = a == ImageAlignToText.LeftCenter || a == ImageAlignToText.LeftTop || a == ImageAlignToText.LeftBottom ? TextImageRelation.ImageBeforeText
                    : a == ImageAlignToText.RightCenter ? TextImageRelation.TextBeforeImage : a == ImageAlignToText.TopCenter ? TextImageRelation.ImageAboveText
                    : a == ImageAlignToText.BottomCenter ? TextImageRelation.TextAboveImage : TextImageRelation.Overlay;
            }
        }
        protected override void OnMouseEnter(EventArgs e) { _hover = true; ApplyAppearance(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _pressed = false; ApplyAppearance(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { _pressed = true; ApplyAppearance(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; ApplyAppearance(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) { ApplyAppearance(); base.OnEnabledChanged(e); }
    }

    public class LabelControl : Label
    {
        private LabelAutoSizeMode _mode;
        public LabelControl()
        {
            AutoSize = true;
            Appearance.Changed += (s, e) => ApplyAppearance();
        }
        public new AppearanceObject Appearance { get; } = new AppearanceObject();
        public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();
        public IStyleController StyleController { get; set; }
        public string ToolTip { get => _tip; set { _tip = value; SimpleButton.Tips.SetToolTip(this, value); } }
        private string _tip;
        public LabelAutoSizeMode AutoSizeMode
        {
            get => _mode;
            set { _mode = value; AutoSize = value == LabelAutoSizeMode.Default || value == LabelAutoSizeMode.Horizontal; FitHeight(); }
        }
        private void ApplyAppearance()
        {
            Appearance.ApplyTo(this);
            if (Appearance.Options.UseTextOptions || Appearance.TextOptions.HAlignment != HorzAlignment.Default || Appearance.TextOptions.VAlignment != VertAlignment.Default)
                TextAlign = Appearance.TextOptions.ToContentAlignment(TextAlign);
            AutoEllipsis = Appearance.TextOptions.Trimming == Trimming.EllipsisCharacter || Appearance.TextOptions.Trimming == Trimming.EllipsisWord;
            FitHeight();
        }
        /// <summary>In Vertical mode the label keeps its width and grows to fit its wrapped text.</summary>
        private void FitHeight()
        {
            if (_mode != LabelAutoSizeMode.Vertical || Width <= 0) return;
            int h = TextRenderer.MeasureText(Text, Font, new Size(Width, int.MaxValue), TextFormatFlags.WordBreak).Height + Padding.Vertical;
            // Set once per fitted height: a table cell that sizes the label back is not fought without end.
            if (h != _fittedHeight) { _fittedHeight = h; Height = h; }
        }
        private int _fittedHeight = -1;
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); FitHeight(); }
        // Refit only when the width changes: a parent that sets the height back would otherwise start the fit again, forever.
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); if (_mode == LabelAutoSizeMode.Vertical && Width != _fitWidth) { _fitWidth = Width; FitHeight(); } }
        private int _fitWidth = -1;
    }

    public class PanelControl : Panel, System.ComponentModel.ISupportInitialize
    {
        public void BeginInit() => SuspendLayout();
        public void EndInit() => ResumeLayout();
        private BorderStyles _border;
        public PanelControl() { Appearance.Changed += (s, e) => Appearance.ApplyTo(this); base.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle; }
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();
        public new BorderStyles BorderStyle
        {
            get => _border;
            set { _border = value; base.BorderStyle = value == BorderStyles.NoBorder ? System.Windows.Forms.BorderStyle.None : value == BorderStyles.Style3D ? System.Windows.Forms.BorderStyle.Fixed3D : System.Windows.Forms.BorderStyle.FixedSingle; }
        }
    }

    /// <summary>A panel with a caption strip along its top.</summary>
    public class GroupControl : PanelControl
    {
        public GroupControl() { AppearanceCaption.Changed += (s, e) => { PerformLayout(); Invalidate(); }; SetStyle(ControlStyles.ResizeRedraw, true); }
        public AppearanceObject AppearanceCaption { get; } = new AppearanceObject();
        private Font CaptionFont => AppearanceCaption.Options.UseFont && AppearanceCaption.Font != null ? AppearanceCaption.Font : Font;
        private int CaptionHeight => CaptionFont.Height + 8;
        public override Rectangle DisplayRectangle
        {
            get { var r = base.DisplayRectangle; return new Rectangle(r.X, r.Y + CaptionHeight, r.Width, Math.Max(0, r.Height - CaptionHeight)); }
        }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var r = new Rectangle(0, 0, ClientSize.Width, CaptionHeight);
            var back = AppearanceCaption.Options.UseBackColor ? AppearanceCaption.BackColor : ControlPaint.Light(BackColor);
            using (var b = new SolidBrush(back)) e.Graphics.FillRectangle(b, r);
            var fore = AppearanceCaption.Options.UseForeColor ? AppearanceCaption.ForeColor : ForeColor;
            TextRenderer.DrawText(e.Graphics, Text, CaptionFont, new Rectangle(6, 0, r.Width - 12, r.Height), fore, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }

    public class SplitContainerControl : SplitContainer
    {
        private BorderStyles _border; private int _pos = -1;
        public SplitContainerControl() { Orientation = Orientation.Vertical; SplitterMoved += (s, e) => { if (IsHandleCreated) _pos = SplitterDistance; }; }
        public new BorderStyles BorderStyle { get => _border; set { _border = value; base.BorderStyle = value == BorderStyles.NoBorder ? System.Windows.Forms.BorderStyle.None : System.Windows.Forms.BorderStyle.FixedSingle; } }
        /// <summary>True puts the panels side by side.</summary>
        public bool Horizontal { get => Orientation == Orientation.Vertical; set => Orientation = value ? Orientation.Vertical : Orientation.Horizontal; }
        public new SplitFixedPanel FixedPanel
        {
            get => base.FixedPanel == System.Windows.Forms.FixedPanel.Panel1 ? SplitFixedPanel.Panel1 : base.FixedPanel == System.Windows.Forms.FixedPanel.Panel2 ? SplitFixedPanel.Panel2 : SplitFixedPanel.None;
            set => base.FixedPanel = value == SplitFixedPanel.Panel1 ? System.Windows.Forms.FixedPanel.Panel1 : value == SplitFixedPanel.Panel2 ? System.Windows.Forms.FixedPanel.Panel2 : System.Windows.Forms.FixedPanel.None;
        }
        public int SplitterPosition { get => _pos >= 0 && !IsHandleCreated ? _pos : SplitterDistance; set { _pos = value; TryApply(); } }
        private void TryApply()
        {
            int max = (Horizontal ? Width : Height) - SplitterWidth - Panel2MinSize;
            if (_pos >= 0 && _pos >= Panel1MinSize && _pos <= max) try { SplitterDistance = _pos; } catch (InvalidOperationException) { }
        }
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); if (_pos >= 0 && !IsHandleCreated) TryApply(); }
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); TryApply(); }
    }

    public class FormIconOptions
    {
        private readonly Form _form;
        internal FormIconOptions(Form form) { _form = form; }
        public bool ShowIcon { get => _form.ShowIcon; set => _form.ShowIcon = value; }
    }

    public class XtraForm : Form
    {
        public XtraForm()
        {
            IconOptions = new FormIconOptions(this);
            Appearance.Changed += (s, e) => Appearance.ApplyTo(this);
        }
        public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();
        public FormIconOptions IconOptions { get; }
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        /// <summary>Mono's Control has no DeviceDpi: the screen's DPI, 96 when it can't be read.</summary>
        public new int DeviceDpi
        {
            get { try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) return (int)Math.Round(g.DpiX); } catch (Exception) { return 96; } }
        }
    }

    public class XtraUserControl : UserControl { }

    public class ListBoxControl : ListBox
    {
        public ListBoxControl() { Appearance.Changed += (s, e) => Appearance.ApplyTo(this); }
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        public AppearanceObject AppearanceDisabled { get; } = new AppearanceObject();
        public HighlightStyle HighlightedItemStyle { get; set; }
        public new BorderStyles BorderStyle { get => _border; set { _border = value; base.BorderStyle = value == BorderStyles.NoBorder ? System.Windows.Forms.BorderStyle.None : System.Windows.Forms.BorderStyle.FixedSingle; } }
        private BorderStyles _border;
        public bool HotTrackItems { get; set; }
    }

    public static class XtraMessageBox
    {
        public static DialogResult Show(string text) => MessageBox.Show(text);
        public static DialogResult Show(string text, string caption) => MessageBox.Show(text, caption);
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons) => MessageBox.Show(text, caption, buttons);
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) => MessageBox.Show(text, caption, buttons, icon);
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton def) => MessageBox.Show(text, caption, buttons, icon, def);
        public static DialogResult Show(IWin32Window owner, string text) => MessageBox.Show(owner, text);
        public static DialogResult Show(IWin32Window owner, string text, string caption) => MessageBox.Show(owner, text, caption);
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons) => MessageBox.Show(owner, text, caption, buttons);
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) => MessageBox.Show(owner, text, caption, buttons, icon);
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton def) => MessageBox.Show(owner, text, caption, buttons, icon, def);
    }

    /// <summary>Application-wide display settings; the stand-in keeps them and draws with plain WinForms.</summary>
    public static class WindowsFormsSettings
    {
        public static DefaultBoolean AllowAutoScale { get; set; }
        public static void LoadApplicationSettings() { }
        public static void SetDPIAware() { }
        public static void SetPerMonitorDpiAware() { }
    }
}
