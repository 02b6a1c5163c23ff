// Part of the FastReport stand-in (see Report.cs): exports and drawing of prepared pages. Only the
// text objects are written: a minimal PDF (Helvetica, WinAnsi) or a PNG, a print on a
// System.Drawing.Printing.PrintDocument, and a plain window for the preview and the designer.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace FastReport.Export
{
    public abstract class ExportBase : IDisposable
    {
        /// <summary>
        /// Has no effect in this stub, which never shows progress; FastReport shows a progress
        /// window during an export when this is true.
        /// </summary>
        public bool ShowProgress { get; set; } = true;
        /// <summary>"1", "1,3" or "2-4"; empty for all pages.</summary>
        public string PageNumbers { get; set; } = string.Empty;

        internal IEnumerable<ReportPage> Selected(Report report)
        {
            var pages = report.PreparedPages.Pages;
            if (string.IsNullOrWhiteSpace(PageNumbers)) return pages;
            var wanted = new HashSet<int>();
            foreach (string part in PageNumbers.Split(','))
            {
                string[] r = part.Split('-');
                int a = int.Parse(r[0].Trim(), CultureInfo.InvariantCulture), b = r.Length > 1 ? int.Parse(r[1].Trim(), CultureInfo.InvariantCulture) : a;
                for (int i = a; i <= b; i++) wanted.Add(i);
            }
            return pages.Where((p, i) => wanted.Contains(i + 1));
        }

        internal abstract void Write(Report report, Stream stream);
        public void Dispose() { }
    }
}

namespace FastReport.Export.Pdf
{
    /// <summary>Writes each prepared page as a PDF page with its texts in Helvetica.</summary>
    public class PDFExport : Export.ExportBase
    {
        private const float PtPerUnit = 72f / 96f;

        internal override void Write(Report report, Stream stream)
        {
            var pages = Selected(report).ToList();
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, i) => (5 + 2 * i) + " 0 R")) + "] /Count " + pages.Count + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"
            };
            foreach (var page in pages)
            {
                float w = page.PaperWidth * 72f / 25.4f, h = page.PaperHeight * 72f / 25.4f;
                string content = Content(page, h);
                objects.Add(string.Format(CultureInfo.InvariantCulture,
                    "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.##} {1:0.##}] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {2} 0 R >>",
                    w, h, objects.Count + 2));
                objects.Add("<< /Length " + Latin(content).Length + " >>\nstream\n" + content + "\nendstream");
            }

            var output = new MemoryStream();
            var offsets = new List<long>();
            Append(output, "%PDF-1.4\n");
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(output.Length);
                Append(output, (i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            long xref = output.Length;
            var sb = new StringBuilder("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
            foreach (long o in offsets) sb.Append(o.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            sb.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            Append(output, sb.ToString());
            output.WriteTo(stream);
        }

        private static string Content(ReportPage page, float pageHeight)
        {
            var sb = new StringBuilder();
            float left = page.LeftMargin * 72f / 25.4f, top = page.TopMargin * 72f / 25.4f;
            foreach (var t in page.AllObjects.OfType<TextObject>())
            {
                // Only a Bold style picks Helvetica-Bold. The font family is ignored, so every
                // text is set in Helvetica or Helvetica-Bold, unlike FastReport's PDF export,
                // which uses the object's own font.
                string[] p = t.Get("Font", "Arial, 10pt").Split(',');
                float size = p.Length > 1 && float.TryParse(p[1].Trim().Replace("pt", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out float s) ? s : 10f;
                string font = p.Length > 2 && p[2].Contains("Bold") ? "/F2" : "/F1";
                float y = pageHeight - top - t.Top * PtPerUnit - size;
                foreach (string line in Drawing.Lines(t.Text, t.WordWrap ? t.Width * PtPerUnit : float.MaxValue, size))
                {
                    // Line width is estimated at half the font size per character, so centred and
                    // right-aligned text is placed only roughly; FastReport measures the real
                    // glyph widths.
                    float width = line.Length * size * 0.5f;
                    float x = left + t.Left * PtPerUnit + (t.HorzAlign == HorzAlign.Center ? (t.Width * PtPerUnit - width) / 2
                        : t.HorzAlign == HorzAlign.Right ? t.Width * PtPerUnit - width : 0);
                    sb.AppendFormat(CultureInfo.InvariantCulture, "BT {0} {1:0.##} Tf {2:0.##} {3:0.##} Td ({4}) Tj ET\n", font, size, x, y, Escape(line));
                    y -= size * 1.15f;
                }
            }
            return sb.ToString();
        }

        /// <summary>WinAnsi text: Latin-1 as is, Turkish letters outside it and the lira sign spelled in ASCII.</summary>
        private static string Escape(string text)
        {
            var sb = new StringBuilder();
            foreach (char c in text)
            {
                string r = c == 'ğ' ? "g" : c == 'Ğ' ? "G" : c == 'ş' ? "s" : c == 'Ş' ? "S" : c == 'ı' ? "i" : c == 'İ' ? "I" : c == '₺' ? "TL" : c == '€' ? "\u0080"
                    : c == '(' || c == ')' || c == '\\' ? "\\" + c : c < 32 || c > 255 ? "?" : c.ToString();
                sb.Append(r);
            }
            return sb.ToString();
        }

        private static byte[] Latin(string s) => s.Select(c => (byte)(c > 255 ? '?' : c)).ToArray();

        private static void Append(Stream s, string text)
        {
            byte[] b = Latin(text);
            s.Write(b, 0, b.Length);
        }
    }
}

namespace FastReport.Export.Image
{
    public enum ImageExportFormat { Bmp, Png, Jpeg, Gif, Tiff, Metafile }

    /// <summary>Draws the first selected page as an image at the given resolution; with SeparateFiles off, all selected pages one below another, 10 px apart.</summary>
    public class ImageExport : Export.ExportBase
    {
        public ImageExportFormat ImageFormat { get; set; } = ImageExportFormat.Jpeg;
        public int Resolution { get; set; } = 96;
        public bool SeparateFiles { get; set; } = true;

        internal override void Write(Report report, Stream stream)
        {
            var pages = Selected(report).DefaultIfEmpty(new ReportPage()).Take(SeparateFiles ? 1 : int.MaxValue).Select(p => Drawing.Render(p, Resolution)).ToList();
            using (var bmp = new Bitmap(pages.Max(p => p.Width), pages.Sum(p => p.Height + 10) - 10))
            {
                bmp.SetResolution(96, 96);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.Gray);
                    int y = 0;
                    foreach (var p in pages) { g.DrawImageUnscaled(p, 0, y); y += p.Height + 10; p.Dispose(); }
                }
                // Metafile falls through to JPEG here, whereas FastReport writes an EMF image for
                // it.
                var format = ImageFormat == ImageExportFormat.Png ? System.Drawing.Imaging.ImageFormat.Png
                    : ImageFormat == ImageExportFormat.Bmp ? System.Drawing.Imaging.ImageFormat.Bmp
                    : ImageFormat == ImageExportFormat.Gif ? System.Drawing.Imaging.ImageFormat.Gif
                    : ImageFormat == ImageExportFormat.Tiff ? System.Drawing.Imaging.ImageFormat.Tiff
                    : System.Drawing.Imaging.ImageFormat.Jpeg;
                bmp.Save(stream, format);
            }
        }
    }
}

namespace FastReport
{
    /// <summary>Draws prepared pages (texts only) for images, printing and the preview window.</summary>
    internal static class Drawing
    {
        /// <summary>Splits text into lines that fit a width in points, estimating Helvetica at half the font size per character.</summary>
        internal static IEnumerable<string> Lines(string text, float width, float size)
        {
            int max = Math.Max(1, (int)(width / (size * 0.5f)));
            foreach (string para in (text ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
            {
                string line = string.Empty;
                foreach (string word in para.Split(' '))
                {
                    if (line.Length > 0 && line.Length + 1 + word.Length > max) { yield return line; line = word; }
                    else line = line.Length == 0 ? word : line + " " + word;
                }
                yield return line;
            }
        }

        /// <summary>Bitmap of the whole paper; the size is the paper size at the resolution, truncated.</summary>
        internal static Bitmap Render(ReportPage page, int dpi)
        {
            var bmp = new Bitmap(Math.Max(1, (int)(page.PaperWidth / 25.4f * dpi)), Math.Max(1, (int)(page.PaperHeight / 25.4f * dpi)));
            bmp.SetResolution(96, 96);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.ScaleTransform(dpi / 96f, dpi / 96f);
                DrawPage(g, page);
            }
            return bmp;
        }

        /// <summary>Draws in report units (96 dpi pixels) from the paper's top-left corner.</summary>
        internal static void DrawPage(Graphics g, ReportPage page)
        {
            float left = page.LeftMargin * Utils.Units.Millimeters, top = page.TopMargin * Utils.Units.Millimeters;
            foreach (var t in page.AllObjects.OfType<TextObject>())
            {
                using (var font = t.Font)
                using (var brush = new SolidBrush(t.TextColor))
                using (var fmt = new StringFormat { Alignment = t.HorzAlign == HorzAlign.Center ? StringAlignment.Center : t.HorzAlign == HorzAlign.Right ? StringAlignment.Far : StringAlignment.Near })
                {
                    if (!t.WordWrap) fmt.FormatFlags |= StringFormatFlags.NoWrap;
                    g.DrawString(t.Text, font, brush, new RectangleF(left + t.Left, top + t.Top, Math.Max(1f, t.Width), Math.Max(t.Height, font.GetHeight(g))), fmt);
                }
            }
        }

        /// <summary>Prints the prepared pages on the printer named in PrintSettings (the default printer when none is named).</summary>
        internal static void Print(Report report)
        {
            var pages = report.PreparedPages?.Pages ?? new List<ReportPage>();
            int next = 0;
            using (var doc = new PrintDocument())
            {
                if (!string.IsNullOrWhiteSpace(report.PrintSettings.Printer))
                    doc.PrinterSettings.PrinterName = report.PrintSettings.Printer;
                doc.PrinterSettings.Copies = (short)Math.Max(1, report.PrintSettings.Copies);
                doc.DocumentName = Path.GetFileNameWithoutExtension(report.FileName);
                doc.PrintPage += (s, e) =>
                {
                    if (next < pages.Count)
                    {
                        // Points (1/72 inch) rather than device pixels: Mono's printer graphics
                        // drops text laid out in a rectangle under a pixel scale.
                        e.Graphics.PageUnit = GraphicsUnit.Point;
                        e.Graphics.ResetTransform();
                        e.Graphics.ScaleTransform(72f / 96f, 72f / 96f);
                        DrawPage(e.Graphics, pages[next]);
                    }
                    e.HasMorePages = ++next < pages.Count;
                };
                doc.Print();
            }
        }

        /// <summary>A plain window showing the pages one under the other.</summary>
        internal static void Show(Report report, IList<ReportPage> pages, string title, bool modal, IWin32Window owner)
        {
            var form = new Form
            {
                Text = title,
                Width = 900,
                Height = 700,
                StartPosition = FormStartPosition.CenterScreen,
                TopMost = Utils.Config.PreviewSettings.TopMost,
                ShowInTaskbar = Utils.Config.PreviewSettings.ShowInTaskbar
            };
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.Gray };
            foreach (var page in pages)
                panel.Controls.Add(new PictureBox { Image = Render(page, 96), SizeMode = PictureBoxSizeMode.AutoSize, Margin = new Padding(10) });
            form.Controls.Add(panel);
            if (modal) form.ShowDialog(owner);
            else form.Show(owner);
        }
    }
}
