// Stand-in for the commercial UI control suite: shared appearance, formatting and look-and-feel
// types, written on Windows Forms from the calls the program makes.
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace DevExpress.Utils
{
    public enum DefaultBoolean { Default, True, False }
    public enum FormatType { None, Numeric, DateTime, Custom }
    public enum HorzAlignment { Default, Near, Center, Far }
    public enum VertAlignment { Default, Top, Center, Bottom }
    public enum Trimming { Default, None, Character, Word, EllipsisCharacter, EllipsisWord, EllipsisPath }
    public enum WordWrap { Default, Wrap, NoWrap }
    public enum Locations { Default, Left, Top, Right, Bottom }

    public class AppearanceOptions
    {
        public bool UseFont { get; set; }
        public bool UseBackColor { get; set; }
        public bool UseForeColor { get; set; }
        public bool UseBorderColor { get; set; }
        public bool UseTextOptions { get; set; }
    }

    public class TextOptions
    {
        private readonly Action _changed;
        private HorzAlignment _h; private VertAlignment _v; private WordWrap _w; private Trimming _t;
        internal TextOptions(Action changed) { _changed = changed; }
        public HorzAlignment HAlignment { get => _h; set { _h = value; _changed?.Invoke(); } }
        public VertAlignment VAlignment { get => _v; set { _v = value; _changed?.Invoke(); } }
        public WordWrap WordWrap { get => _w; set { _w = value; _changed?.Invoke(); } }
        public Trimming Trimming { get => _t; set { _t = value; _changed?.Invoke(); } }

        internal ContentAlignment ToContentAlignment(ContentAlignment fallback)
        {
            if (_h == HorzAlignment.Default && _v == VertAlignment.Default) return fallback;
            int col = _h == HorzAlignment.Near ? 0 : _h == HorzAlignment.Far ? 2 : _h == HorzAlignment.Center ? 1 : ColOf(fallback);
            int row = _v == VertAlignment.Top ? 0 : _v == VertAlignment.Bottom ? 2 : _v == VertAlignment.Center ? 1 : RowOf(fallback);
            return (ContentAlignment)(1 << (row * 4 + col));
        }
        private static int ColOf(ContentAlignment a) { int b = (int)a; while (b > 7) b >>= 4; return b == 1 ? 0 : b == 2 ? 1 : 2; }
        private static int RowOf(ContentAlignment a) => (int)a < 16 ? 0 : (int)a < 256 ? 1 : 2;
        internal DataGridViewContentAlignment ToGridAlignment()
            => (DataGridViewContentAlignment)(int)ToContentAlignment(ContentAlignment.MiddleLeft);
    }

    /// <summary>Colours, font and text options of one visual element; owners re-apply on Changed.</summary>
    public class AppearanceObject
    {
        private Font _font; private Color _fore, _back, _border; private Image _image;
        public AppearanceObject() { TextOptions = new TextOptions(OnChanged); }
        public event EventHandler Changed;
        public AppearanceOptions Options { get; } = new AppearanceOptions();
        public TextOptions TextOptions { get; }
        /// <summary>The assigned font, or the default control font when none is assigned.</summary>
        public Font Font { get => _font ?? Control.DefaultFont; set { _font = value; Options.UseFont = value != null; OnChanged(); } }
        public Color ForeColor { get => _fore; set { _fore = value; Options.UseForeColor = !value.IsEmpty; OnChanged(); } }
        public Color BackColor { get => _back; set { _back = value; Options.UseBackColor = !value.IsEmpty; OnChanged(); } }
        public Color BorderColor { get => _border; set { _border = value; Options.UseBorderColor = !value.IsEmpty; OnChanged(); } }
        public Image Image { get => _image; set { _image = value; OnChanged(); } }
        protected void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);

        /// <summary>Copies the set values onto a WinForms control.</summary>
        internal void ApplyTo(Control c)
        {
            if (Options.UseFont && _font != null) c.Font = _font;
            if (Options.UseForeColor && !_fore.IsEmpty) c.ForeColor = _fore;
            if (Options.UseBackColor && !_back.IsEmpty) c.BackColor = _back;
        }
        internal void ApplyTo(DataGridViewCellStyle s)
        {
            if (Options.UseFont && _font != null) s.Font = _font;
            if (Options.UseForeColor && !_fore.IsEmpty) s.ForeColor = _fore;
            if (Options.UseBackColor && !_back.IsEmpty) s.BackColor = _back;
            if (TextOptions.HAlignment != HorzAlignment.Default || TextOptions.VAlignment != VertAlignment.Default)
                s.Alignment = TextOptions.ToGridAlignment();
            if (TextOptions.WordWrap != WordWrap.Default) s.WrapMode = TextOptions.WordWrap == WordWrap.Wrap ? DataGridViewTriState.True : DataGridViewTriState.False;
        }
    }

    /// <summary>Display format of a value: a .NET format string applied through IFormattable.</summary>
    public class FormatInfo
    {
        public FormatType FormatType { get; set; }
        public string FormatString { get; set; } = "";
        public IFormatProvider Format { get; set; }
        internal string GetDisplayText(object value)
        {
            if (value == null || value is DBNull) return "";
            if (FormatType != FormatType.None && !string.IsNullOrEmpty(FormatString))
            {
                var provider = Format ?? CultureInfo.CurrentCulture;
                if (FormatString.Contains("{")) return string.Format(provider, FormatString, value);
                if (value is IFormattable f) return f.ToString(FormatString, provider);
            }
            return Convert.ToString(value, CultureInfo.CurrentCulture);
        }
    }

    public class DXMouseEventArgs : MouseEventArgs
    {
        public DXMouseEventArgs(MouseButtons b, int clicks, int x, int y, int delta) : base(b, clicks, x, y, delta) { }
        public bool Handled { get; set; }
        public static DXMouseEventArgs GetMouseArgs(EventArgs e)
        {
            if (e is DXMouseEventArgs dx) return dx;
            if (e is MouseEventArgs m) return new DXMouseEventArgs(m.Button, m.Clicks, m.X, m.Y, m.Delta);
            var p = Control.MousePosition;
            return new DXMouseEventArgs(Control.MouseButtons, 0, p.X, p.Y, 0);
        }
    }
}

namespace DevExpress.Utils.Svg
{
    /// <summary>Holds the bytes of an SVG picture; this stand-in does not render SVG.</summary>
    public class SvgImage
    {
        public byte[] Data { get; private set; }
        public static SvgImage FromStream(Stream stream)
        {
            var ms = new MemoryStream(); stream.CopyTo(ms);
            return new SvgImage { Data = ms.ToArray() };
        }
    }
}

namespace DevExpress.LookAndFeel
{
    public enum LookAndFeelStyle { Flat, UltraFlat, Style3D, Office2003, WindowsXP, Skin }

    /// <summary>Look-and-feel settings; the stand-in draws plain WinForms, so these are kept, not applied.</summary>
    public class UserLookAndFeel
    {
        public static UserLookAndFeel Default { get; } = new UserLookAndFeel { _skin = "Default" };
        public LookAndFeelStyle Style { get; set; } = LookAndFeelStyle.Skin;
        public bool UseDefaultLookAndFeel { get; set; } = true;
        public UserLookAndFeel ParentLookAndFeel { get; set; }
        private string _skin;
        public string ActiveSkinName => !UseDefaultLookAndFeel || ParentLookAndFeel == null && this == Default ? _skin : (ParentLookAndFeel ?? Default).ActiveSkinName;
        public UserLookAndFeel ActiveLookAndFeel => UseDefaultLookAndFeel && this != Default ? (ParentLookAndFeel ?? Default).ActiveLookAndFeel : this;
    }

    public static class DXSkinColors
    {
        /// <summary>
        /// These colours are fixed in this stub. In the suite, these fill colours come from the
        /// active skin, so they change when the skin changes.
        /// </summary>
        public static class FillColors
        {
            public static Color Success => Color.FromArgb(76, 175, 80);
            public static Color Danger => Color.FromArgb(229, 57, 53);
            public static Color Warning => Color.FromArgb(255, 167, 38);
            public static Color Primary => Color.FromArgb(33, 150, 243);
        }
    }
}

namespace DevExpress.Drawing
{
    public enum DXImageFormat { Png, Jpeg, Bmp, Gif }

    /// <summary>Image wrapper over System.Drawing.</summary>
    public class DXImage : IDisposable
    {
        private readonly Image _image;
        private DXImage(Image image) { _image = image; }
        public static DXImage FromStream(Stream stream) => new DXImage(new Bitmap(Image.FromStream(stream)));
        public void Save(Stream stream, DXImageFormat format)
        {
            var f = format == DXImageFormat.Jpeg ? System.Drawing.Imaging.ImageFormat.Jpeg
                : format == DXImageFormat.Bmp ? System.Drawing.Imaging.ImageFormat.Bmp
                : format == DXImageFormat.Gif ? System.Drawing.Imaging.ImageFormat.Gif : System.Drawing.Imaging.ImageFormat.Png;
            _image.Save(stream, f);
        }
        public void Dispose() => _image.Dispose();
    }
}

namespace DevExpress.Data
{
    public enum UnboundColumnType { Bound, Integer, Decimal, DateTime, String, Boolean, Object }

    public class SelectionChangedEventArgs : EventArgs
    {
        public SelectionChangedEventArgs(System.ComponentModel.CollectionChangeAction action, int controllerRow) { Action = action; ControllerRow = controllerRow; }
        public System.ComponentModel.CollectionChangeAction Action { get; }
        public int ControllerRow { get; }
    }
    public class SelectionChangingEventArgs : System.ComponentModel.CancelEventArgs
    {
        public SelectionChangingEventArgs(System.ComponentModel.CollectionChangeAction action, int controllerRow) { Action = action; ControllerRow = controllerRow; }
        public System.ComponentModel.CollectionChangeAction Action { get; }
        public int ControllerRow { get; }
    }
    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);
    public delegate void SelectionChangingEventHandler(object sender, SelectionChangingEventArgs e);
}
