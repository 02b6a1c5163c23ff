/*
 * Prints and previews product barcode labels with FastReport. BuildDataTable turns a product list
 * into one data row per label copy, with price, VAT, origin and date values already formatted as
 * text. CreateReport loads the design's template file, creating it first if it is missing, and
 * binds that table under the name "sql1". ShowPreview and Print both go through CreateReport and
 * dispose the report when done. Print sends the report to the printer chosen by
 * ResolvePreferredPrinter, or in design mode opens the FastReport designer and writes the edited
 * template back to the same file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using FastReport;
using BrilaTro.Forms;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    /// <summary>
    /// Manuel barkod / raf etiketi — varsayılan 50×30 mm FastReport şablonu.
    /// </summary>
    public static class BarcodeLabelPrintService
    {
        /// <summary>
        /// Returns the system's installed printer names without blank entries; the list is empty
        /// when no printer is installed.
        /// </summary>
        public static IList<string> GetInstalledPrinters()
        {
            var list = new List<string>();
            foreach (string name in PrinterSettings.InstalledPrinters)
            {
                if (!string.IsNullOrWhiteSpace(name))
                    list.Add(name);
            }
            return list;
        }

        /// <summary>
        /// Chooses a printer in this order: an exact trimmed, case-insensitive name match, then the
        /// first installed name that contains the wanted text, then the system default, then the
        /// first installed printer if reading the default throws. With no printers installed it
        /// returns "". For example, " Label " becomes "Label" and matches "Office Label 2" on the
        /// containment pass when no printer is named exactly "Label".
        /// </summary>
        public static string ResolvePreferredPrinter(string preferred)
        {
            IList<string> printers = GetInstalledPrinters();
            if (printers.Count == 0)
                return "";

            string want = (preferred ?? "").Trim();
            if (want.Length > 0)
            {
                foreach (string p in printers)
                {
                    // Only the installed name is trimmed for the comparison; the untrimmed name is
                    // returned so it matches the system's printer list exactly.
                    if (string.Equals(p.Trim(), want, StringComparison.OrdinalIgnoreCase))
                        return p;
                }

                foreach (string p in printers)
                {
                    if (p.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0)
                        return p;
                }
            }

            try
            {
                // Reached when the preferred name is blank or matches nothing, so an unmatched
                // preference falls back to the default printer.
                return new PrinterSettings().PrinterName;
            }
            catch
            {
                return printers[0];
            }
        }

        /// <summary>
        /// Returns the table shape from CreateBarcodeDataTable even for null or empty input, so
        /// callers test Rows.Count instead of checking for null. Products with no barcode are
        /// skipped, so a non-empty product list can still produce an empty table.
        /// </summary>
        public static DataTable BuildDataTable(
            IList<LocalProduct> products,
            int copiesPerProduct)
        {
            DataTable data = ReportDefinitionLocalService.CreateBarcodeDataTable();
            if (products == null || products.Count == 0)
                return data;

            // Clamps copies to 1..500: 0 or a negative count prints one label, and 1000 prints
            // 500.
            int copies = Math.Max(1, Math.Min(copiesPerProduct, 500));
            string company = ReportDefinitionLocalService.GetDefaultCompanyName();

            foreach (LocalProduct product in products)
            {
                if (product == null)
                    continue;

                string barcode = (product.Barcode ?? "").Trim();
                if (barcode.Length == 0)
                    continue;

                decimal price = product.Price;
                // Splits the price for templates that print the whole and fractional parts
                // separately: 1234.5 gives "1.234" (tr-TR uses '.' for grouping) and a fractional
                // part of 50, written as "50".
                string priceInt = Math.Truncate(price).ToString("N0", CultureInfo.GetCultureInfo("tr-TR"));
                int decimalPart = (int)Math.Round((price - Math.Truncate(price)) * 100m, MidpointRounding.AwayFromZero);
                string priceDec = decimalPart.ToString("D2");
                string priceFormatted = price.ToString("N2", CultureInfo.GetCultureInfo("tr-TR"));
                string priceWithSymbol = "₺" + priceFormatted;

                string code = (product.Code ?? "").Trim();
                string unit = string.IsNullOrWhiteSpace(product.Unit) ? "Adet" : product.Unit.Trim();
                string origin = string.IsNullOrWhiteSpace(product.Origin) ? "TÜRKİYE" : product.Origin.Trim();
                // A VAT rate of zero or less is shown as "%1". The "0" format drops decimals, so
                // 18 gives "%18".
                string vatText = product.VatRate > 0m ? "%" + product.VatRate.ToString("0") : "%1";
                // A blank price date falls back to today's date in dd.MM.yyyy form.
                string priceDate = string.IsNullOrWhiteSpace(product.PriceDate)
                    ? DateTime.Today.ToString("dd.MM.yyyy")
                    : product.PriceDate.Trim();

                // Each copy is a separate row with identical values, because the report prints one
                // label per row.
                for (int i = 0; i < copies; i++)
                {
                    DataRow row = data.NewRow();
                    // The same value goes into both column names, so a template bound to either
                    // name shows it; CompanyName and FirmaAdi below follow the same pattern.
                    row["Name"] = product.Name ?? "";
                    row["ProductName"] = product.Name ?? "";
                    row["Barcode"] = barcode;
                    row["Price"] = price;
                    row["SalePrice"] = price;
                    row["Code"] = code;
                    row["Unit"] = unit;
                    row["PriceInteger"] = priceInt;
                    row["PriceDecimal"] = priceDec;
                    row["PriceFormatted"] = priceFormatted;
                    row["PriceWithSymbol"] = priceWithSymbol;
                    row["Currency"] = "₺";
                    // Example: "1.234,50 ₺ / Adet".
                    row["UnitPrice"] = priceFormatted + " ₺ / " + unit;
                    row["VatRate"] = vatText;
                    row["Origin"] = origin;
                    row["PriceDate"] = priceDate;
                    row["PrintDate"] = DateTime.Today.ToString("dd.MM.yyyy");
                    row["CompanyName"] = company;
                    row["FirmaAdi"] = company;
                    // True whenever the origin contains "TÜRK" in any case, which includes the
                    // default origin used for a blank value.
                    row["IsYerli"] = origin.IndexOf("TÜRK", StringComparison.OrdinalIgnoreCase) >= 0;

                    // Set only when the table schema from CreateBarcodeDataTable defines this
                    // column.
                    if (data.Columns.Contains("IsPlaceholder"))
                        row["IsPlaceholder"] = false;

                    data.Rows.Add(row);
                }
            }

            return data;
        }

        /// <summary>
        /// Checks its inputs and throws InvalidOperationException when there is no design, no
        /// products, or no product with a barcode. The caller owns the returned Report and must
        /// dispose it. If loading or binding fails, the report is disposed here and the exception
        /// is rethrown.
        /// </summary>
        public static Report CreateReport(
            LocalReportDefinition design,
            IList<LocalProduct> products,
            int copiesPerProduct)
        {
            if (design == null)
                throw new InvalidOperationException("Tasarım seçilmedi.");

            if (products == null || products.Count == 0)
                throw new InvalidOperationException("Yazdırılacak ürün yok.");

            string path = ReportDefinitionLocalService.ResolveTemplatePath(design.FileName);
            if (!File.Exists(path))
            {
                // Writes a template file for this design when none exists on disk, so the Load
                // call below has a file to read.
                ReportDefinitionLocalService.EnsureTemplateFile(design.FileName);
            }
            DataTable data = BuildDataTable(products, copiesPerProduct);
            if (data.Rows.Count == 0)
                throw new InvalidOperationException("Seçili ürünlerde barkod yok.");

            var report = new Report();
            try
            {
                report.Load(path);
                // The name "sql1" must match the data source name in the template. Enabling the
                // source lets the template's bands read the registered rows.
                report.RegisterData(data, "sql1");
                var ds = report.GetDataSource("sql1");
                if (ds != null)
                    ds.Enabled = true;

                // This is a process-wide FastReport setting, so it affects every report shown
                // afterwards, not only this one.
                FastReport.Utils.Config.ReportSettings.ShowProgress = false;
                return report;
            }
            catch
            {
                report.Dispose();
                throw;
            }
        }

        /// <summary>
        /// FastReport önizleme — yazdırmada kullanılan şablon ve veri.
        /// </summary>
        public static void ShowPreview(
            LocalReportDefinition design,
            IList<LocalProduct> products,
            int copiesPerProduct,
            IWin32Window owner = null)
        {
            // The report and the preview form are both disposed once the modal dialog closes.
            // Errors from CreateReport reach the caller before any window opens.
            using (Report report = CreateReport(design, products, copiesPerProduct))
            using (var frm = new FrmRafEtiketiTamEkranOnizleme(report, "Barkod Etiketi Önizleme (50 × 30 mm)"))
                frm.ShowDialog(owner);
        }

        /// <summary>
        /// <paramref name="designMode"/> true ise yazdırılmaz; FR tasarım penceresi açılır ve şablon kaydedilir.
        /// </summary>
        public static void Print(
            LocalReportDefinition design,
            IList<LocalProduct> products,
            string printerName,
            int copiesPerProduct,
            IWin32Window owner = null,
            bool designMode = false)
        {
            // Design mode loads the template itself instead of calling CreateReport, so it can run
            // with no products or no barcodes by binding sample data.
            if (designMode)
            {
                if (design == null)
                    throw new InvalidOperationException("Tasarım seçilmedi.");

                string path = ReportDefinitionLocalService.ResolveTemplatePath(design.FileName);
                if (!File.Exists(path))
                    ReportDefinitionLocalService.EnsureTemplateFile(design.FileName);

                DataTable designData = BuildDataTable(products, copiesPerProduct);
                if (designData.Rows.Count == 0)
                {
                    // Ürün seçilmemişse bile barkod görseli tasarlanabilmesi için örnek veri bas
                    var sample = new LocalProduct { Name = "ÖRNEK ÜRÜN", Barcode = "8690000000000", Price = 99.90m, Code = "0001", Unit = "Adet" };
                    designData = BuildDataTable(new[] { sample }, 1);
                }

                using (var report = new Report())
                {
                    report.Load(path);
                    report.RegisterData(designData, "sql1");
                    var ds = report.GetDataSource("sql1");
                    if (ds != null)
                        ds.Enabled = true;

                    FastReport.Utils.Config.ReportSettings.ShowProgress = false;
                    FastReport.Utils.Config.PreviewSettings.ShowInTaskbar = true;
                    FastReport.Utils.Config.PreviewSettings.TopMost = false;

                    // Blocks until the designer closes. The template is then saved to the same
                    // path whether or not anything changed, replacing the file on disk.
                    report.Design(true);

                    report.Save(path);
                    return;
                }
            }

            // In print mode, empty input or missing barcodes cause CreateReport to throw
            // InvalidOperationException before any printer is chosen.
            using (Report report = CreateReport(design, products, copiesPerProduct))
            {
                string resolvedPrinter = ResolvePreferredPrinter(printerName);
                report.PrintSettings.ShowDialog = false;
                // Set to 1 because copies are already separate rows in the data table; a higher
                // value would multiply every label.
                report.PrintSettings.Copies = 1;
                // When no printer resolves, the Printer setting is left as FastReport has it.
                if (!string.IsNullOrWhiteSpace(resolvedPrinter))
                    report.PrintSettings.Printer = resolvedPrinter;

                // Prepare builds the pages from the bound data, and Print then sends them without
                // a dialog.
                report.Prepare();
                report.Print();
            }
        }
    }
}
