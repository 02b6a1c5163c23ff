// Stand-in for the FastReport .NET report engine (assembly FastReport). It is not a renderer: it
// loads a report's .frx XML into pages, bands and objects (kept on the XML, so Save writes back what
// was loaded plus what was changed), takes registered tables, and Prepare fills each text object's
// [Source.Column] and [Parameter] expressions (a data band repeats per row, laid out in its columns,
// pages break on the paper height; a "Number" format rounds to its digits). Export, Print and the
// preview/designer windows draw those texts only: no scripts, visibility expressions, barcodes or
// shapes. Written from the program's calls only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace FastReport
{
    public enum HorzAlign { Left, Center, Right, Justify }
    public enum PrintMode { Default, Split, Scale }

    /// <summary>Any report element; its properties live on its XML element.</summary>
    public class Base : IDisposable
    {
        internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        internal XElement Xml;
        internal Base Parent;
        internal readonly List<Base> Children = new List<Base>();

        protected Base(string tag) { Xml = new XElement(tag); }

        public string Name { get => Get("Name", string.Empty); set => Set("Name", value); }

        public Report Report
        {
            get
            {
                Base b = this;
                while (b != null && !(b is Report)) b = b.Parent;
                return (Report)b;
            }
        }

        /// <summary>Every element below this one, depth first.</summary>
        public ObjectCollection AllObjects => new ObjectCollection(this, null, true);

        internal string Get(string name, string def = null) => (string)Xml.Attribute(name) ?? def;
        internal void Set(string name, object value) =>
            Xml.SetAttributeValue(name, value is float f ? f.ToString(Inv) : value is bool b ? (b ? "true" : "false") : value?.ToString());
        internal float GetF(string name, float def = 0f) =>
            float.TryParse(Get(name), NumberStyles.Float, Inv, out float v) ? v : def;
        internal bool GetB(string name, bool def) => bool.TryParse(Get(name), out bool v) ? v : def;

        internal void AddChild(Base child)
        {
            child.Parent = this;
            Children.Add(child);
            Xml.Add(child.Xml);
        }

        public virtual void Dispose() { }
    }

    /// <summary>A live view of an element's children (optionally of one kind, optionally all levels).</summary>
    public class ObjectCollection : IEnumerable<Base>
    {
        private readonly Base _owner;
        private readonly Func<Base, bool> _filter;
        private readonly bool _deep;

        internal ObjectCollection(Base owner, Func<Base, bool> filter, bool deep = false)
        {
            _owner = owner;
            _filter = filter ?? (b => true);
            _deep = deep;
        }

        private List<Base> Items()
        {
            var list = new List<Base>();
            Collect(_owner, list);
            return list;
        }

        private void Collect(Base b, List<Base> list)
        {
            foreach (var c in b.Children)
            {
                if (_filter(c)) list.Add(c);
                if (_deep) Collect(c, list);
            }
        }

        public int Count => Items().Count;
        public Base this[int index] => Items()[index];
        public void Add(Base item) => _owner.AddChild(item);
        public IEnumerator<Base> GetEnumerator() => Items().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ComponentBase : Base
    {
        internal ComponentBase(string tag) : base(tag) { }

        public float Left { get => GetF("Left"); set => Set("Left", value); }
        public float Top { get => GetF("Top"); set => Set("Top", value); }
        public float Width { get => GetF("Width"); set => Set("Width", value); }
        public float Height { get => GetF("Height"); set => Set("Height", value); }

        public RectangleF Bounds
        {
            get => new RectangleF(Left, Top, Width, Height);
            set { Left = value.Left; Top = value.Top; Width = value.Width; Height = value.Height; }
        }
    }

    public class TextObject : ComponentBase
    {
        public TextObject() : base("TextObject") { }

        public string Text { get => Get("Text", string.Empty); set => Set("Text", value); }
        public bool WordWrap { get => GetB("WordWrap", true); set => Set("WordWrap", value); }

        public HorzAlign HorzAlign
        {
            get => Enum.TryParse(Get("HorzAlign"), out HorzAlign a) ? a : HorzAlign.Left;
            set => Set("HorzAlign", value);
        }

        /// <summary>Stored as in the .frx: "Arial, 8.5pt, style=Bold".</summary>
        public Font Font
        {
            get
            {
                string[] p = Get("Font", "Arial, 10pt").Split(',');
                float size = p.Length > 1 && float.TryParse(p[1].Trim().Replace("pt", ""), NumberStyles.Float, Inv, out float s) ? s : 10f;
                FontStyle style = p.Length > 2 && Enum.TryParse(p[2].Trim().Replace("style=", ""), out FontStyle fs) ? fs : FontStyle.Regular;
                return new Font(p[0].Trim(), size, style);
            }
            set => Set("Font", value.Name + ", " + value.SizeInPoints.ToString(Inv) + "pt" + (value.Style != FontStyle.Regular ? ", style=" + value.Style : ""));
        }

        public Color TextColor
        {
            get { string c = Get("TextFill.Color"); return c == null ? Color.Black : ParseColor(c); }
            set => Set("TextFill.Color", value.IsNamedColor ? value.Name : value.R + ", " + value.G + ", " + value.B);
        }

        /// <summary>Height the text needs at the object's width, in report units (96 dpi pixels).</summary>
        public float CalcHeight()
        {
            using (var bmp = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(bmp))
            using (var font = Font)
            {
                g.PageUnit = GraphicsUnit.Pixel;
                var fmt = WordWrap ? StringFormat.GenericDefault : new StringFormat(StringFormatFlags.NoWrap);
                float scale = 96f / g.DpiY;
                SizeF size = g.MeasureString(Text.Length == 0 ? " " : Text, font, new SizeF(Math.Max(1f, Width) / scale, 100000f), fmt);
                return size.Height * scale;
            }
        }

        internal static Color ParseColor(string c)
        {
            string[] p = c.Split(',');
            if (p.Length >= 3 && p.All(x => int.TryParse(x.Trim(), out _)))
            {
                int[] v = p.Select(x => int.Parse(x.Trim())).ToArray();
                return v.Length == 4 ? Color.FromArgb(v[0], v[1], v[2], v[3]) : Color.FromArgb(v[0], v[1], v[2]);
            }
            return Color.FromName(c.Trim());
        }
    }

    public class BandBase : ComponentBase
    {
        internal BandBase(string tag) : base(tag) { }

        public ObjectCollection Objects => new ObjectCollection(this, null);
    }

    public class DataBand : BandBase
    {
        public DataBand() : base("DataBand") { }

        public Data.DataSourceBase DataSource
        {
            get => Report?.GetDataSource(Get("DataSource"));
            set => Set("DataSource", value?.Name);
        }
    }

    public class ReportPage : Base
    {
        public ReportPage() : base("ReportPage") { }

        public float PaperWidth { get => GetF("PaperWidth", 210f); set => Set("PaperWidth", value); }
        public float PaperHeight { get => GetF("PaperHeight", 297f); set => Set("PaperHeight", value); }
        public float LeftMargin { get => GetF("LeftMargin", 10f); set => Set("LeftMargin", value); }
        public float TopMargin { get => GetF("TopMargin", 10f); set => Set("TopMargin", value); }
        public float RightMargin { get => GetF("RightMargin", 10f); set => Set("RightMargin", value); }
        public float BottomMargin { get => GetF("BottomMargin", 10f); set => Set("BottomMargin", value); }
        public bool UnlimitedHeight { get => GetB("UnlimitedHeight", false); set => Set("UnlimitedHeight", value); }
        public bool PrintOnRollPaper { get => GetB("PrintOnRollPaper", false); set => Set("PrintOnRollPaper", value); }
        public ObjectCollection Bands => new ObjectCollection(this, b => b is BandBase);
    }

    public class PrintSettings
    {
        public bool ShowDialog { get; set; } = true;
        public string Printer { get; set; } = string.Empty;
        public int Copies { get; set; } = 1;
        public PrintMode PrintMode { get; set; }
    }

    /// <summary>The pages Prepare produced: copies of the template pages holding the filled-in objects at their place on the page.</summary>
    public class PreparedPages
    {
        internal readonly List<ReportPage> Pages = new List<ReportPage>();
        public int Count => Pages.Count;
        public ReportPage GetPage(int index) => Pages[index];
        public void ModifyPage(int index, ReportPage page) => Pages[index] = page;
    }

    public class Report : Base
    {
        private static readonly Regex Expression = new Regex(@"\[([^\[\]]+)\]");
        private readonly Dictionary<string, DataTable> _tables = new Dictionary<string, DataTable>(StringComparer.OrdinalIgnoreCase);

        public Report() : base("Report")
        {
            Dictionary = new Data.Dictionary(this);
            Xml.Add(Dictionary.Xml);
        }

        public string FileName { get; set; } = string.Empty;
        public Data.Dictionary Dictionary { get; private set; }
        public PrintSettings PrintSettings { get; } = new PrintSettings();
        public PreparedPages PreparedPages { get; private set; }
        public ObjectCollection Pages => new ObjectCollection(this, b => b is ReportPage);

        /// <summary>
        /// Of the print settings, only PrintSettings.ShowDialog is read from the file; a printer or
        /// copy count saved in the .frx is not applied to PrintSettings, as FastReport's Load would
        /// apply it.
        /// </summary>
        public void Load(string fileName)
        {
            Xml = Parse(File.ReadAllText(fileName));
            Children.Clear();
            FileName = fileName;
            PreparedPages = null;
            if (Xml.Element("Dictionary") == null) Xml.AddFirst(new XElement("Dictionary"));
            Dictionary = new Data.Dictionary(this, Xml.Element("Dictionary"));
            PrintSettings.ShowDialog = GetB("PrintSettings.ShowDialog", true);
            foreach (var e in Xml.Elements().Where(e => e.Name.LocalName.EndsWith("Page")))
                Wrap(this, e);
        }

        /// <summary>Like the engine's own reader, takes a bare '&' (as in script text) as a literal.</summary>
        private static XElement Parse(string text)
        {
            try { return XDocument.Parse(text).Root; }
            catch (System.Xml.XmlException)
            {
                return XDocument.Parse(Regex.Replace(text, @"&(?!(amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);)", "&amp;")).Root;
            }
        }

        private static void Wrap(Base parent, XElement e)
        {
            string tag = e.Name.LocalName;
            Base b = tag == "ReportPage" ? new ReportPage()
                : tag == "DataBand" ? new DataBand()
                : tag == "TextObject" ? new TextObject()
                : tag.EndsWith("Band") ? new BandBase(tag)
                : (Base)new ComponentBase(tag);
            b.Xml = e;
            b.Parent = parent;
            parent.Children.Add(b);
            foreach (var c in e.Elements()) Wrap(b, c);
        }

        public void Save(string fileName)
        {
            new XDocument(new XDeclaration("1.0", "utf-8", null), Xml).Save(fileName);
            FileName = fileName;
        }

        public void RegisterData(DataTable table, string name)
        {
            _tables[name] = table;
            Dictionary.Register(name, table);
        }

        /// <summary>A data source the report's dictionary defines or that was registered; null if neither.</summary>
        public Data.DataSourceBase GetDataSource(string name) =>
            name == null ? null : Dictionary.DataSources.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));

        public Base FindObject(string name) => AllObjects.FirstOrDefault(o => o.Name == name);

        internal DataTable Table(string name) =>
            name != null && _tables.TryGetValue(name, out DataTable t) && GetDataSource(name)?.Enabled != false ? t : null;

        /// <summary>Lays the bands out on pages and fills in the text expressions.</summary>
        public bool Prepare()
        {
            PreparedPages = new PreparedPages();
            foreach (ReportPage page in Pages)
            {
                var ctx = new Layout(this, page);
                foreach (BandBase band in page.Bands) ctx.Band(band);
            }
            return true;
        }

        /// <summary>Fills [Source.Column] from the current row of that source (or its first row) and [Name] from the dictionary's parameters.</summary>
        internal string Fill(string text, IDictionary<string, DataRow> rows, string format = null, string digits = null)
        {
            return Expression.Replace(text ?? string.Empty, m =>
            {
                string expr = m.Groups[1].Value.Trim();
                int dot = expr.IndexOf('.');
                if (dot > 0)
                {
                    string source = expr.Substring(0, dot), column = expr.Substring(dot + 1);
                    DataTable t = Table(source);
                    if (t != null && t.Columns.Contains(column))
                    {
                        DataRow row = rows.TryGetValue(source, out DataRow r) ? r : t.Rows.Count > 0 ? t.Rows[0] : null;
                        object value = row == null ? null : row[column];
                        bool number = value is decimal || value is double || value is float || value is int || value is long;
                        if (number && (format == "Number" || format == "Currency"))
                            return ((IFormattable)value).ToString((format == "Number" ? "N" : "C") + (digits ?? "2"), CultureInfo.CurrentCulture);
                        return Convert.ToString(value, CultureInfo.CurrentCulture);
                    }
                }
                string parameter = Dictionary.Parameter(expr);
                return parameter ?? m.Value;
            });
        }

        public void Export(FastReport.Export.ExportBase export, Stream stream)
        {
            if (PreparedPages == null) Prepare();
            export.Write(this, stream);
        }

        public void Export(FastReport.Export.ExportBase export, string fileName)
        {
            using (var fs = File.Create(fileName)) Export(export, fs);
        }

        public void Print()
        {
            if (PreparedPages == null) Prepare();
            PrintPrepared();
        }

        public void PrintPrepared() => Drawing.Print(this);

        public void ShowPrepared(bool modal, System.Windows.Forms.IWin32Window owner)
        {
            if (PreparedPages == null) Prepare();
            Drawing.Show(this, PreparedPages.Pages, "Önizleme", modal, owner);
        }

        /// <summary>Shows the template pages with their unfilled texts; there is no editor.</summary>
        public bool Design(bool modal)
        {
            Drawing.Show(this, Pages.Cast<ReportPage>().Select(Layout.Flatten).ToList(), "Tasarım: " + Path.GetFileName(FileName), modal, null);
            return true;
        }

        /// <summary>Band layout for one template page.</summary>
        private sealed class Layout
        {
            private readonly Report _report;
            private readonly ReportPage _template;
            private readonly Dictionary<string, DataRow> _rows = new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase);
            private ReportPage _page;
            private float _y;

            public Layout(Report report, ReportPage template)
            {
                _report = report;
                _template = template;
                NewPage();
            }

            private float PageHeight => (_template.PaperHeight - _template.TopMargin - _template.BottomMargin) * Utils.Units.Millimeters;

            private void NewPage()
            {
                _page = new ReportPage();
                foreach (var a in _template.Xml.Attributes()) _page.Xml.SetAttributeValue(a.Name, a.Value);
                _report.PreparedPages.Pages.Add(_page);
                _y = 0;
            }

            /// <summary>
            /// Bands are emitted once each, in template order, so a page header appears only on the
            /// first page. A page footer appears where it stands in the list, not repeated on each
            /// page or pinned to the page bottom as in FastReport. Band heights stay fixed because
            /// CanGrow and CanShrink are not applied, so a long text overflows instead of pushing
            /// later bands down.
            /// </summary>
            public void Band(BandBase band)
            {
                var data = band as DataBand;
                DataTable table = data == null ? null : _report.Table(data.Get("DataSource"));
                if (data == null || data.Get("DataSource") == null)
                {
                    Emit(band, 0);
                    _y += band.Height;
                    Nested(band);
                    return;
                }
                if (table == null) return;
                int columns = Math.Max(1, (int)band.GetF("Columns.Count", 1));
                float step = band.GetF("Columns.Width", band.Width);
                for (int i = 0; i < table.Rows.Count; i++)
                {
                    _rows[data.Get("DataSource")] = table.Rows[i];
                    int col = i % columns;
                    if (col == 0 && i > 0) _y += band.Height;
                    if (col == 0 && !_template.UnlimitedHeight && _y > 0 && _y + band.Height > PageHeight + 0.01f) NewPage();
                    Emit(band, col * step);
                    Nested(band);
                }
                if (table.Rows.Count > 0) _y += band.Height;
            }

            private void Nested(BandBase band)
            {
                foreach (var child in band.Children.OfType<BandBase>().ToList()) Band(child);
            }

            private void Emit(BandBase band, float x)
            {
                foreach (var o in band.Children.OfType<ComponentBase>().Where(o => !(o is BandBase)))
                {
                    var copy = (ComponentBase)(o is TextObject ? new TextObject() : new ComponentBase(o.Xml.Name.LocalName));
                    foreach (var a in o.Xml.Attributes()) copy.Xml.SetAttributeValue(a.Name, a.Value);
                    copy.Left = o.Left + x;
                    copy.Top = o.Top + _y;
                    if (copy is TextObject t) t.Text = _report.Fill(t.Text, _rows, t.Get("Format"), t.Get("Format.DecimalDigits"));
                    _page.AddChild(copy);
                }
            }

            /// <summary>A template page with its objects at their band positions, texts unfilled.</summary>
            public static ReportPage Flatten(ReportPage template)
            {
                var page = new ReportPage();
                foreach (var a in template.Xml.Attributes()) page.Xml.SetAttributeValue(a.Name, a.Value);
                float y = 0;
                foreach (BandBase band in template.AllObjects.OfType<BandBase>())
                {
                    foreach (var t in band.Children.OfType<TextObject>())
                    {
                        var copy = new TextObject();
                        foreach (var a in t.Xml.Attributes()) copy.Xml.SetAttributeValue(a.Name, a.Value);
                        copy.Top = t.Top + y;
                        page.AddChild(copy);
                    }
                    y += band.Height;
                }
                return page;
            }
        }
    }
}

namespace FastReport.Data
{
    public class DataSourceBase
    {
        internal XElement Xml;
        public string Name => (string)Xml.Attribute("Name") ?? string.Empty;

        public bool Enabled
        {
            get => !bool.TryParse((string)Xml.Attribute("Enabled"), out bool v) || v;
            set => Xml.SetAttributeValue("Enabled", value ? "true" : "false");
        }
    }

    /// <summary>The report dictionary: its table data sources and parameters.</summary>
    public class Dictionary
    {
        internal readonly XElement Xml;
        internal Dictionary(Report report, XElement xml = null) { Xml = xml ?? new XElement("Dictionary"); }

        public IEnumerable<DataSourceBase> DataSources =>
            Xml.Elements().Where(e => e.Name.LocalName.EndsWith("DataSource")).Select(e => new DataSourceBase { Xml = e }).ToList();

        internal void Register(string name, DataTable table)
        {
            if (DataSources.Any(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))) return;
            var e = new XElement("TableDataSource", new XAttribute("Name", name), new XAttribute("ReferenceName", name),
                new XAttribute("DataType", "System.Int32"), new XAttribute("Enabled", "false"));
            foreach (DataColumn c in table.Columns)
                e.Add(new XElement("Column", new XAttribute("Name", c.ColumnName), new XAttribute("DataType", c.DataType.FullName)));
            Xml.Add(e);
        }

        /// <summary>A parameter's value: its Value, or its Expression when that is a plain string literal.</summary>
        internal string Parameter(string name)
        {
            var p = Xml.Elements("Parameter").FirstOrDefault(e => (string)e.Attribute("Name") == name);
            if (p == null) return null;
            string v = (string)p.Attribute("Value") ?? (string)p.Attribute("Expression") ?? string.Empty;
            return v.Length >= 2 && v[0] == '"' && v[v.Length - 1] == '"' ? v.Substring(1, v.Length - 2) : v;
        }
    }
}

namespace FastReport.Utils
{
    public static class Units
    {
        /// <summary>Report units (96 dpi pixels) per millimetre.</summary>
        public const float Millimeters = 3.78f;
    }

    public static class Consts { }

    public static class Config
    {
        public static ReportSettings ReportSettings { get; } = new ReportSettings();
        public static PreviewSettings PreviewSettings { get; } = new PreviewSettings();
        public static DesignerSettings DesignerSettings { get; } = new DesignerSettings();
    }

    /// <summary>
    /// ShowProgress has no effect in this stub; FastReport shows a progress window while preparing
    /// when it is true.
    /// </summary>
    public class ReportSettings { public bool ShowProgress { get; set; } = true; }
    public class PreviewSettings { public bool TopMost { get; set; } public bool ShowInTaskbar { get; set; } }
    /// <summary>
    /// CustomSaveDialog is never raised here, since Design has no editor to save from; FastReport's
    /// designer raises it when the user saves.
    /// </summary>
    public class DesignerSettings { public event EventHandler<Design.OpenSaveDialogEventArgs> CustomSaveDialog; }
}

namespace FastReport.Design
{
    public class OpenSaveDialogEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public bool Cancel { get; set; }
    }
}

namespace FastReport.Barcode
{
    /// <summary>Barcodes are not drawn by this stand-in; the namespace is imported by the program.</summary>
    public abstract class BarcodeBase { }
}
