/*
 * Turns shift and day-end data into FastReport reports on an 80 mm roll and exports them as PDF
 * files whose paths come from GunSonuArchiveService. RunShiftCloseReport gathers the shift summary
 * into a table and passes it to BuildReport for a fixed caption-and-value layout. It then prepares
 * the report, writes the PDF and optionally shows a preview. ArchiveReportPdf builds a simpler
 * layout straight from the first two columns of any table it is given. In both paths Prepare runs
 * before export and preview.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using FastReport;
using FastReport.Export.Pdf;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    /// <summary>
    /// The shift-close report: the shift's totals (PosShiftService.GetShiftSummary, laid out by
    /// PosReportDataService.GetShiftCloseSummary) on an 80 mm roll page, kept as a PDF in the
    /// day-end archive and shown in the preview.
    /// </summary>
    public static class PosFastReportService
    {
        /// <summary>
        /// Caption and value pairs for the shift report, one line each. The second entry is a
        /// FastReport expression read from the Vardiya data source, so each name after the dot must
        /// be a column of the table RunShiftCloseReport builds. BuildReport sizes its band from the
        /// number of pairs.
        /// </summary>
        private static readonly string[][] Rows =
        {
            new[] { "Vardiya", "[Vardiya.vardiya_kodu]" },
            new[] { "Başlangıç", "[Vardiya.baslangic]" },
            new[] { "Bitiş", "[Vardiya.bitis]" },
            new[] { "Kasiyer", "[Vardiya.kasiyer]" },
            new[] { "Kasa", "[Vardiya.kasa]" },
            new[] { "Satış adedi", "[Vardiya.satis_adedi]" },
            new[] { "Açılış nakdi", "[Vardiya.acilis_nakit]" },
            new[] { "Nakit", "[Vardiya.nakit]" },
            new[] { "Kredi kartı", "[Vardiya.kart]" },
            new[] { "Veresiye", "[Vardiya.veresiye]" },
            new[] { "Diğer", "[Vardiya.diger]" },
            new[] { "İade", "[Vardiya.iade]" },
            new[] { "Genel toplam", "[Vardiya.genel_toplam]" }
        };

        /// <summary>
        /// Builds the closed shift's report; with archivePdf the PDF goes to the archive
        /// (Vardiya_ddMMyyyy_HHmm.pdf at the close time) and its path is returned. The preview is
        /// shown when an owner window is given.
        /// </summary>
        public static string RunShiftCloseReport(PosShift shift, string userDisplayName, IWin32Window owner, bool archivePdf = true)
        {
            if (shift == null)
                throw new ArgumentNullException(nameof(shift));
            // The summary's OpeningCash is replaced with the shift's own value before the table is
            // built, so the report shows the amount this shift was opened with.
            var summary = PosShiftService.GetShiftSummary(shift.Id);
            summary.OpeningCash = shift.OpeningCash;
            var table = PosReportDataService.GetShiftCloseSummary(shift, summary);
            // Rows reads [Vardiya.acilis_nakit], so the column is added here and filled for each
            // row. DataColumnCollection.Add throws if the table already has a column of that name.
            table.Columns.Add("acilis_nakit", typeof(double));
            foreach (DataRow row in table.Rows)
            {
                row["acilis_nakit"] = (double)summary.OpeningCash;
                // A blank or dash cashier falls back to the caller's display name, and to a dash
                // when that is blank too.
                if (string.IsNullOrWhiteSpace(Convert.ToString(row["kasiyer"])) || Convert.ToString(row["kasiyer"]) == "—")
                    row["kasiyer"] = string.IsNullOrWhiteSpace(userDisplayName) ? "—" : userDisplayName;
            }

            // Stays null when archivePdf is false, and that null is what the caller gets back.
            string pdfPath = null;
            using (var report = BuildReport(table))
            {
                report.Prepare();
                if (archivePdf)
                {
                    // A shift with no ClosedAt is named by the current time instead.
                    pdfPath = GunSonuArchiveService.ResolveUniquePdfPath(GunSonuArchiveService.EnsureArchiveFolder(),
                        GunSonuArchiveService.GetArchiveReportType(PosReportKind.ShiftClose), shift.ClosedAt ?? DateTime.Now);
                    using (var pdf = new PDFExport { ShowProgress = false })
                        report.Export(pdf, pdfPath);
                }

                // Without an owner window the report is only archived and no preview appears.
                if (owner != null)
                {
                    PdfLauncherService.InitializeFastReportPreviewHooks();
                    // The preview runs inside the using block, and the report is disposed once
                    // ShowPrepared returns.
                    report.ShowPrepared(true, owner);
                }
            }

            return pdfPath;
        }

        /// <summary>
        /// The day-end or Z table as the reports screen shows it (a caption and a value per row),
        /// under a title, to a PDF in the archive (GunSonu_… or ZRaporu_…); returns its path.
        /// </summary>
        public static string ArchiveReportPdf(DataTable table, PosReportKind kind, string title)
        {
            // The name is resolved from the report kind and the current time, not from any date in
            // the table.
            string pdfPath = GunSonuArchiveService.ResolveUniquePdfPath(GunSonuArchiveService.EnsureArchiveFolder(),
                GunSonuArchiveService.GetArchiveReportType(kind), DateTime.Now);
            using (var report = new Report())
            {
                report.RegisterData(table, "Rapor");
                report.GetDataSource("Rapor").Enabled = true;
                // Page sizes are in millimetres and object bounds in FastReport pixels. 80 mm less
                // 4 mm on each side leaves 72 mm, about 272 pixels at 96 per inch, which is the
                // title width and the 130 plus 142 of the two columns.
                var page = new ReportPage { PaperWidth = 80f, PaperHeight = 200f, LeftMargin = 4f, RightMargin = 4f, TopMargin = 4f, BottomMargin = 4f };
                report.Pages.Add(page);
                var head = new DataBand { Height = 34f };
                head.Objects.Add(new TextObject { Bounds = new RectangleF(0f, 0f, 272f, 26f), Text = title, HorzAlign = HorzAlign.Center, Font = new Font("Arial", 11f, FontStyle.Bold) });
                page.Bands.Add(head);
                var band = new DataBand { DataSource = report.GetDataSource("Rapor"), Height = 24f };
                // Only the first two columns are printed, so the table needs at least two;
                // Columns[1] throws on a table with fewer.
                band.Objects.Add(new TextObject { Bounds = new RectangleF(0f, 0f, 130f, 22f), Text = "[Rapor." + table.Columns[0].ColumnName + "]", Font = new Font("Arial", 9f) });
                band.Objects.Add(new TextObject { Bounds = new RectangleF(130f, 0f, 142f, 22f), Text = "[Rapor." + table.Columns[1].ColumnName + "]", HorzAlign = HorzAlign.Right, Font = new Font("Arial", 9f, FontStyle.Bold) });
                page.Bands.Add(band);
                report.Prepare();
                using (var pdf = new PDFExport { ShowProgress = false })
                    report.Export(pdf, pdfPath);
            }

            return pdfPath;
        }

        /// <summary>
        /// The caller owns and disposes the returned report.
        /// </summary>
        private static Report BuildReport(DataTable table)
        {
            var report = new Report();
            report.RegisterData(table, "Vardiya");
            var source = report.GetDataSource("Vardiya");
            if (source != null)
                source.Enabled = true;

            var page = new ReportPage { PaperWidth = 80f, PaperHeight = 200f, LeftMargin = 4f, RightMargin = 4f, TopMargin = 4f, BottomMargin = 4f };
            report.Pages.Add(page);
            // One band holds the title and every pair, so it must be tall enough for all of them.
            // With 13 pairs it is 28 × 15 = 420, while the last pair ends at 34 + 12 × 24 + 22 =
            // 344.
            var band = new DataBand { DataSource = source, Height = 28f * (Rows.Length + 2) };
            page.Bands.Add(band);

            band.Objects.Add(new TextObject
            {
                Bounds = new RectangleF(0f, 0f, 272f, 26f),
                Text = "[Vardiya.rapor_baslik]",
                HorzAlign = HorzAlign.Center,
                Font = new Font("Arial", 11f, FontStyle.Bold)
            });
            for (int i = 0; i < Rows.Length; i++)
            {
                // Pairs start 34 below the band top and step 24 each, leaving 2 between lines that
                // are 22 high.
                float top = 34f + i * 24f;
                band.Objects.Add(new TextObject { Bounds = new RectangleF(0f, top, 130f, 22f), Text = Rows[i][0], Font = new Font("Arial", 9f) });
                band.Objects.Add(new TextObject { Bounds = new RectangleF(130f, top, 142f, 22f), Text = Rows[i][1], HorzAlign = HorzAlign.Right, Font = new Font("Arial", 9f, FontStyle.Bold) });
            }

            return report;
        }
    }
}
