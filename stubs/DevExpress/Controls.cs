// Stand-in for the commercial UI control suite: buttons, labels, panels, forms and message box,
// each a thin layer over the Windows Forms control, written from the calls the program makes.
using System;
using System.Collections.Generic;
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
        /// <summary>
        /// SvgImage and SvgImageSize are only stored, and nothing here ever draws them. In the
        /// suite, the button shows the SVG picture at that size.
        /// </summary>
        public SvgImage SvgImage { get; set; }
        public Size SvgImageSize { get; set; }
        public ImageAlignToText ImageToTextAlignment { get => _align; set { _align = value; Changed?.Invoke(); } }
    }

    public class SimpleButton : Button
    {
        private bool _hover, _pressed, _allowFocus = true;
        /// <summary>Raises Click as a press does (none while disabled); the register-connect self-test calls it by reflection.</summary>
        private void FireClick() { if (Enabled) OnClick(EventArgs.Empty); }
        /// <summary>Raises Click while enabled, also while the button is hidden (a plain Button's does nothing then).</summary>
        public new void PerformClick() => FireClick();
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
        /// <summary>
        /// StyleController is only stored here. In the suite, a style controller passes its
        /// appearance and border settings to each control attached to it.
        /// </summary>
        public IStyleController StyleController { get; set; }
        public BorderStyles ButtonStyle { get; set; }
        /// <summary>
        /// PaintStyle is stored, but the painting never reads it. In the suite, it changes how the
        /// button face is drawn.
        /// </summary>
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
        /// <summary>With AllowHtmlDraw the button paints its face without the text, then the text without the tags.</summary>
        public override string Text { get => _htmlPaint ? string.Empty : base.Text; set => base.Text = value; }
        private bool _htmlPaint;
        protected override void OnPaint(PaintEventArgs e)
        {
            string html = AllowHtmlDraw == DefaultBoolean.True ? base.Text : null;
            if (html == null || html.IndexOf('<') < 0) { base.OnPaint(e); return; }
            _htmlPaint = true;
            try { base.OnPaint(e); } finally { _htmlPaint = false; }
            HtmlText.Draw(e.Graphics, html, Font, ForeColor, Rectangle.Inflate(ClientRectangle, -6, -6), TextAlign);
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
        /// <summary>
        /// As on the button, StyleController is kept but never applied to the label.
        /// </summary>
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
        /// <summary>
        /// AppearanceDisabled is never applied in this stub. The suite uses it for the list while
        /// the list is disabled.
        /// </summary>
        public AppearanceObject AppearanceDisabled { get; } = new AppearanceObject();
        public HighlightStyle HighlightedItemStyle { get; set; }
        public new BorderStyles BorderStyle { get => _border; set { _border = value; base.BorderStyle = value == BorderStyles.NoBorder ? System.Windows.Forms.BorderStyle.None : System.Windows.Forms.BorderStyle.FixedSingle; } }
        private BorderStyles _border;
        /// <summary>
        /// HotTrackItems and HighlightedItemStyle are only stored. In the suite, HotTrackItems
        /// highlights the item under the mouse pointer.
        /// </summary>
        public bool HotTrackItems { get; set; }
    }

    public static class XtraMessageBox
    {
        /// <summary>
        /// Each overload forwards its arguments unchanged to the standard MessageBox. The dialog
        /// therefore has the system look rather than the suite's own skinned message box.
        /// </summary>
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
        /// <summary>
        /// These bodies are empty, so no settings are loaded and the process DPI awareness is left
        /// as it is. In the suite, SetDPIAware and SetPerMonitorDpiAware make the process DPI
        /// aware.
        /// </summary>
        public static void LoadApplicationSettings() { }
        public static void SetDPIAware() { }
        public static void SetPerMonitorDpiAware() { }
    }
}

namespace DevExpress.Utils
{
    /// <summary>The suite's text markup (&lt;size=…&gt;, &lt;color=…&gt;, &lt;b&gt;) drawn plainly: each line in the style of its first letter, wrapped, the tags left out.</summary>
    internal static class HtmlText
    {
        public static void Draw(Graphics g, string html, Font font, Color fore, Rectangle bounds, ContentAlignment align)
        {
            var lines = new List<(string Text, Font Font, Color Color)>();
            var sizes = new Stack<float>(); var colors = new Stack<Color>();
            float size = font.Size; Color color = fore; int bold = font.Bold ? 1 : 0;
            foreach (string raw in html.Replace("\r\n", "\n").Split('\n'))
            {
                var text = new System.Text.StringBuilder(); Font f = null; Color c = color;
                for (int i = 0; i <= raw.Length; i++)
                {
                    int end = i < raw.Length && raw[i] == '<' ? raw.IndexOf('>', i) : -1;
                    if (end < 0)
                    {
                        if (f == null && (i == raw.Length || text.Length == 0)) { f = new Font(font.FontFamily, size, bold > 0 ? FontStyle.Bold : FontStyle.Regular); c = color; }
                        if (i < raw.Length) text.Append(raw[i]);
                        continue;
                    }
                    string tag = raw.Substring(i + 1, end - i - 1).Trim().ToLowerInvariant(); i = end;
                    if (tag.StartsWith("size=")) { sizes.Push(size); string v = tag.Substring(5); float n; if (float.TryParse(v.TrimStart('+'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n)) size = v[0] == '+' || v[0] == '-' ? size + n : n; }
                    else if (tag == "/size" && sizes.Count > 0) size = sizes.Pop();
                    else if (tag.StartsWith("color=")) { colors.Push(color); string v = tag.Substring(6); var p = v.Split(','); try { color = p.Length == 3 ? Color.FromArgb(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2])) : ColorTranslator.FromHtml(v); } catch (Exception) { } }
                    else if (tag == "/color" && colors.Count > 0) color = colors.Pop();
                    else if (tag == "b") bold++;
                    else if (tag == "/b" && bold > 0) bold--;
                }
                lines.Add((text.ToString(), f, c));
            }
            var flags = TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix
                | (align == ContentAlignment.TopLeft || align == ContentAlignment.MiddleLeft || align == ContentAlignment.BottomLeft ? TextFormatFlags.Left
                : align == ContentAlignment.TopRight || align == ContentAlignment.MiddleRight || align == ContentAlignment.BottomRight ? TextFormatFlags.Right : TextFormatFlags.HorizontalCenter);
            var heights = lines.ConvertAll(l => TextRenderer.MeasureText(g, l.Text.Length == 0 ? " " : l.Text, l.Font, new Size(bounds.Width, int.MaxValue), flags).Height);
            int total = 0; foreach (int h in heights) total += h;
            int y = align == ContentAlignment.TopLeft || align == ContentAlignment.TopCenter || align == ContentAlignment.TopRight ? bounds.Top
                : align == ContentAlignment.BottomLeft || align == ContentAlignment.BottomCenter || align == ContentAlignment.BottomRight ? bounds.Bottom - total : bounds.Top + (bounds.Height - total) / 2;
            for (int k = 0; k < lines.Count; k++)
            {
                TextRenderer.DrawText(g, lines[k].Text, lines[k].Font, new Rectangle(bounds.Left, y, bounds.Width, heights[k]), lines[k].Color, flags);
                y += heights[k];
                lines[k].Font.Dispose();
            }
        }
    }
}
