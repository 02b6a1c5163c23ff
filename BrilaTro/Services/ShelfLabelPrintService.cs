/*
 * Sends shelf labels to an installed printer, or to a PDF printer driver, one label per page on a
 * custom paper size in hundredths of an inch. PrintLabels and ExportToPdf share one flow. Each
 * expands the queue by item quantity, picks a printer, and sets zero margins and the 38×100 or
 * 100×38 mm paper. It then draws one expanded item per PrintPage callback until the list is used
 * up. DrawLabelPage draws through ShelfLabelRenderer directly, or through a bitmap stretched over
 * the page bounds when rotation or a custom renderer is requested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    /// <summary>
    /// Raf etiketi baskı: 100×38 mm / 38×100 mm PaperSize + koleksiyon bazlı PrintPage (WinForms).
    /// </summary>
    public static class ShelfLabelPrintService
    {
        /// <summary>
        /// Names come from the OS printer list, and blank names are skipped.
        /// </summary>
        public static IList<string> GetInstalledPrinters()
        {
            var list = new List<string>();
            foreach (string p in PrinterSettings.InstalledPrinters)
            {
                if (!string.IsNullOrWhiteSpace(p))
                {
                    list.Add(p);
                }
            }

            return list;
        }

        /// <summary>
        /// Resolution order: an exact case-insensitive match after trimming, then the first printer
        /// whose name contains the text, then the system default. If reading the default throws,
        /// the first installed printer is used. The result is empty only when no printer is
        /// installed, and a non-matching preference falls through to the default.
        /// </summary>
        public static string ResolvePreferredPrinter(string preferred)
        {
            IList<string> printers = GetInstalledPrinters();
            if (printers.Count == 0)
            {
                return string.Empty;
            }

            string p = (preferred ?? string.Empty).Trim();
            if (p.Length > 0)
            {
                foreach (string x in printers)
                {
                    // Returns the name exactly as listed, untrimmed.
                    if (string.Equals(x.Trim(), p, StringComparison.OrdinalIgnoreCase))
                    {
                        return x;
                    }
                }

                foreach (string x in printers)
                {
                    // Partial match: for example, "label" picks the first printer whose name
                    // contains it.
                    if (x.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return x;
                    }
                }
            }

            try
            {
                // A new PrinterSettings starts out naming the default printer.
                return new PrinterSettings().PrinterName;
            }
            catch
            {
                return printers[0];
            }
        }

        /// <summary>
        /// Queue içindeki her etiketi fiziksel kopya adedine göre yazdırır.
        /// rotate90=true: sayfa 90° saat yönünün tersine döndürülerek basılır.
        /// </summary>
        public static void PrintLabels(
            IList<ShelfLabelItem> queue,
            ShelfLabelDesignType designType,
            string printerName,
            IWin32Window owner,
            bool rotate90 = false,
            Func<ShelfLabelItem, float, Bitmap> renderPage = null)
        {
            // Throws on an empty queue, on a queue holding only null items, or when no printer is
            // installed.
            if (queue == null || queue.Count == 0)
            {
                throw new InvalidOperationException("Yazdırılacak etiket bulunmuyor.");
            }

            List<ShelfLabelItem> flat = FlattenQueue(queue);
            if (flat.Count == 0)
            {
                throw new InvalidOperationException("Yazdırılacak geçerli etiket adedi 0.");
            }

            string resolvedPrinter = ResolvePreferredPrinter(printerName);
            if (string.IsNullOrWhiteSpace(resolvedPrinter))
            {
                throw new InvalidOperationException("Sistemde yüklü yazıcı bulunamadı.");
            }

            // The paper size is computed once and used for all pages.
            ResolvePaperSize(designType, rotate90, out int paperW, out int paperH, out string paperName);
            using (var doc = new PrintDocument())
            {
                doc.PrinterSettings.PrinterName = resolvedPrinter;
                doc.DocumentName = "PelvaZa Raf Etiketleri";

                // The name is assigned before IsValid is checked, so an inaccessible printer stops
                // the job here before any page is drawn.
                if (!doc.PrinterSettings.IsValid)
                {
                    throw new InvalidOperationException("Seçilen yazıcı geçerli değil veya erişilemiyor: " + resolvedPrinter);
                }

                // Zero margins let the label use the full page bounds.
                doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                try
                {
                    // If the driver rejects the custom size, the exception is swallowed and the
                    // driver's current paper stays. Landscape stays false because orientation is
                    // carried by the paper dimensions and the drawing.
                    doc.DefaultPageSettings.PaperSize = new PaperSize(paperName, paperW, paperH);
                    doc.DefaultPageSettings.Landscape = false;
                }
                catch
                {
                    // Override yoksa tasarım doğrudan buna uyar.
                }

                // The handler captures this counter. Each PrintPage call draws the next expanded
                // item and asks for another page while items remain, so 3 expanded items give 3
                // pages.
                int currentIndex = 0;
                doc.PrintPage += (s, e) =>
                {
                    if (currentIndex < flat.Count)
                    {
                        ShelfLabelItem item = flat[currentIndex];
                        Rectangle bounds = e.PageBounds;
                        // Falls back to 300 dpi if the graphics reports none. This DPI sets the
                        // bitmap resolution in DrawLabelPage.
                        float dpi = e.Graphics.DpiX > 0 ? e.Graphics.DpiX : 300f;

                        DrawLabelPage(e.Graphics, item, designType, bounds, dpi, rotate90, renderPage);

                        currentIndex++;
                        e.HasMorePages = currentIndex < flat.Count;
                    }
                    else
                    {
                        e.HasMorePages = false;
                    }
                };

                // Doğrudan OS yazıcı sürücüsüne gönderilir — iletişim kutusu gösterilmez.
                doc.Print();
            }
        }

        /// <summary>
        /// PDF üretim akışı (zorla LetterSize yok):
        /// etiket boyutu ne ise basım boyutu odur.
        /// </summary>
        public static void ExportToPdf(IList<ShelfLabelItem> queue, ShelfLabelDesignType designType, string pdfFilePath, bool rotate90 = false, Func<ShelfLabelItem, float, Bitmap> renderPage = null)
        {
            // Same validation and page loop as PrintLabels, but output goes through a PDF driver
            // into pdfFilePath.
            if (queue == null || queue.Count == 0)
            {
                throw new InvalidOperationException("Dışa aktarılacak etiket bulunmuyor.");
            }

            List<ShelfLabelItem> flat = FlattenQueue(queue);
            if (flat.Count == 0)
            {
                throw new InvalidOperationException("Dışa aktarılacak geçerli etiket adedi 0.");
            }

            // Dizin yoksa oluştur
            string dir = System.IO.Path.GetDirectoryName(pdfFilePath);
            // The output folder is created first. A bare file name has no directory part and needs
            // nothing created.
            if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }

            // Adında "PDF" geçen ilk yüklü yazıcıyı bul
            string pdfPrinter = GetInstalledPrinters().FirstOrDefault(p =>
                p.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0);

            // Throws when no installed printer has PDF in its name.
            if (string.IsNullOrWhiteSpace(pdfPrinter))
            {
                throw new InvalidOperationException("Sistemde PDF yazıcısı (Microsoft Print to PDF vb.) bulunamadı.");
            }
            ResolvePaperSize(designType, rotate90, out int paperW, out int paperH, out string paperName);
            using (var doc = new PrintDocument())
            {
                doc.PrinterSettings.PrinterName = pdfPrinter;
                doc.PrinterSettings.PrintToFile = true;         // Print to PDF flag
                doc.PrinterSettings.PrintFileName = pdfFilePath; // PDF hedef yolu
                doc.DocumentName = "PelvaZa Raf Etiketleri";

                doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                try
                {
                    doc.DefaultPageSettings.PaperSize = new PaperSize(paperName, paperW, paperH);
                    doc.DefaultPageSettings.Landscape = false;
                }
                catch
                {
                    // Override yoksa tasarım doğrudan buna uyar.
                }

                // Per-page counter, used the same way as in PrintLabels.
                int currentIndex = 0;
                doc.PrintPage += (s, e) =>
                {
                    if (currentIndex < flat.Count)
                    {
                        ShelfLabelItem item = flat[currentIndex];
                        Rectangle bounds = e.PageBounds;
                        float dpi = e.Graphics.DpiX > 0 ? e.Graphics.DpiX : 300f;

                        DrawLabelPage(e.Graphics, item, designType, bounds, dpi, rotate90, renderPage);

                        currentIndex++;
                        e.HasMorePages = currentIndex < flat.Count;
                    }
                    else
                    {
                        e.HasMorePages = false;
                    }
                };

                doc.Print();
            }
        }

        /// <summary>
        /// Vertical designs start at 150 wide by 394 tall, and every other design at 394 by 150.
        /// rotate90 swaps the two. For example, a horizontal design with rotate90 becomes 150×394
        /// and gets the 38x100 name.
        /// </summary>
        private static void ResolvePaperSize(
            ShelfLabelDesignType designType,
            bool rotate90,
            out int paperW,
            out int paperH,
            out string paperName)
        {
            // 38×100 mm → 150 × 394 (1/100 inç)
            // 100×38 mm → 394 × 150 (1/100 inç)
            bool dikey = designType == ShelfLabelDesignType.VerticalRoll38x100 ||
                         designType == ShelfLabelDesignType.DikeyRaf;

            paperW = dikey ? 150 : 394;  // 38mm : 100mm
            paperH = dikey ? 394 : 150;  // 100mm : 38mm
            if (rotate90)
            {
                int sw = paperW;
                paperW = paperH;
                paperH = sw;
            }
            // Square or portrait sizes get the 38x100 name, and landscape sizes the 100x38 name.
            paperName = paperW <= paperH ? "ShelfTag_38x100mm" : "ShelfTag_100x38mm";
        }

        /// <summary>rotate90 → WYSIWYG dahil tüm sayfa -90° (CCW); renderPage ile blok hizası Önizleme ile aynı.</summary>
        private static void DrawLabelPage(Graphics g, ShelfLabelItem item, ShelfLabelDesignType designType, Rectangle bounds, float dpi, bool rotate90, Func<ShelfLabelItem, float, Bitmap> renderPage)
        {
            // Plain case: the renderer draws straight onto the printer graphics within the page
            // bounds, with no intermediate bitmap.
            if (!rotate90 && renderPage == null)
            {
                ShelfLabelRenderer.DrawToPixelBounds(g, item, designType, bounds, dpi);
                return;
            }

            Bitmap surface = null;
            Bitmap rotated = null;
            try
            {
                // A caller-supplied renderer takes precedence. Otherwise the standard renderer
                // produces a bitmap at the page DPI.
                surface = renderPage != null
                    ? renderPage(item, dpi)
                    : ShelfLabelRenderer.RenderToBitmap(item, designType, dpi);
                if (surface == null)
                {
                    // A null bitmap leaves the page blank, and the caller still counts that item
                    // as printed.
                    return;
                }

                if (rotate90)
                {
                    rotated = ShelfLabelRenderer.RotateCounterClockwise90(surface);
                    // DrawImage stretches the bitmap to the page bounds, so any aspect mismatch
                    // distorts the label.
                    g.DrawImage(rotated, bounds);
                }
                else
                {
                    g.DrawImage(surface, bounds);
                }
            }
            finally
            {
                // Both bitmaps are disposed for every page, even if drawing throws.
                rotated?.Dispose();
                surface?.Dispose();
            }
        }

        /// <summary>
        /// Each non-null item is added once per copy, clamped to 1..999. A quantity of 0 or -2
        /// prints once, and 1500 prints 999. The same object is repeated in the list, not copied.
        /// </summary>
        private static List<ShelfLabelItem> FlattenQueue(IList<ShelfLabelItem> queue)
        {
            var flat = new List<ShelfLabelItem>();
            foreach (ShelfLabelItem item in queue)
            {
                if (item == null)
                {
                    continue;
                }

                int copies = Math.Max(1, Math.Min(item.Quantity, 999));
                for (int i = 0; i < copies; i++)
                {
                    flat.Add(item);
                }
            }

            return flat;
        }
    }
}
