/*
 * Prints a non-fiscal information receipt for a completed sale through a FastReport template,
 * either on a Windows printer or in a preview window. Public entry points funnel into PrintCore,
 * which asks InfoReceiptPrintDecision whether to print, optionally confirms with the user, then
 * loads the template, binds five data tables built by CreateDataSet, fixes roll-paper height and
 * prints. PrintReceiptCopy runs the same load/bind/print sequence without the decision,
 * confirmation or guard. BuildModelForLocalSale reads a sale, its lines and payments from the
 * local SQLite database into the model these paths consume. The last printed sale id lives in
 * static state shared by every call in the process.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using FastReport;
using FastReport.Data;
using FastReport.Utils;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    /// <summary>
    /// Hızlı satış / veresiye tamamlandıktan sonra <c>bilgi_fisi.frx</c> ile bilgi fişi yazdırır.
    /// </summary>
    public static class InfoReceiptPrintService
    {
        /// <summary>
        /// Process-wide record of the last sale id PrintCore went on to print; the print decision
        /// receives it alongside the current id. Only PrintCore writes it, and only for a non-blank
        /// id, so sales without a LocalSaleId never replace it.
        /// </summary>
        private static string _lastPrintedSaleId;

        /// <summary>
        /// Text and caption of the Yes/No question that ShowPrintQuestion shows when the decision
        /// outcome is AskThenPrint.
        /// </summary>
        internal const string AskPrintMessage = "Bilgi fişi yazdırılsın mı?";

        internal const string AskPrintCaption = "Bilgi Fişi";

        /// <summary>
        /// Upper bound on the product name's wrapped lines; FitReceiptProductName turns it into a
        /// height limit measured in the template's text box.
        /// </summary>
        private const int ReceiptProductNameMaxLines = 3;

        /// <summary>
        /// Appended to a shortened product name and returned alone when not even one character fits
        /// within the height limit.
        /// </summary>
        private const string ReceiptProductNameEllipsis = "...";

        /// <summary>NET &gt; 0: müşteri borçlu; ekranda BORÇ.</summary>
        public const string BalanceKindDebt = "BORC";

        /// <summary>NET &lt; 0: müşteride fazla tutar/avans var; ekranda ALACAK.</summary>
        public const string BalanceKindCredit = "ALACAK";

        /// <summary>NET ~= 0: etiket olmadan 0,00 TL.</summary>
        public const string BalanceKindZero = "SIFIR";

        /// <summary>
        /// Exposes the print guard so tests can check what PrintCore recorded.
        /// </summary>
        internal static string LastPrintedSaleIdForTests => _lastPrintedSaleId;

        /// <summary>
        /// Clears the guard so a test can print the same sale id again from a clean state.
        /// </summary>
        internal static void ResetPrintGuardForTests()
        {
            _lastPrintedSaleId = null;
        }

        /// <summary>
        /// A null fiscal flag makes PrintCore read it from YazarkasaIniStore.UseFiscalDevice()
        /// rather than from the caller.
        /// </summary>
        public static void Print(InfoReceiptModel model)
        {
            PrintCore(model, creditSale: false, fiscalReceiptAlreadyIssued: null);
        }

        /// <summary>
        /// The caller states whether a fiscal receipt was already issued for this sale; null falls
        /// back to the device setting as in Print.
        /// </summary>
        public static void PrintAfterLocalSale(InfoReceiptModel model, bool? fiscalReceiptAlreadyIssued, IWin32Window owner = null)
        {
            PrintCore(model, creditSale: false, fiscalReceiptAlreadyIssued: fiscalReceiptAlreadyIssued, owner: owner);
        }

        /// <summary>
        /// creditSale true selects the credit title and warning in the header and forces
        /// IsCreditSale into the decision even when the model says otherwise.
        /// </summary>
        public static void PrintAfterCreditSale(InfoReceiptModel model, IWin32Window owner = null)
        {
            // Veresiye satışında mali fiş basılmadığı için mali fiş basılmış sayılmaz.
            PrintCore(model, creditSale: true, fiscalReceiptAlreadyIssued: false, owner: owner);
        }

        /// <summary>
        /// Reprints a receipt on demand: it never consults InfoReceiptPrintDecision, never asks the
        /// user and neither reads nor updates _lastPrintedSaleId. creditSale defaults to true, so
        /// the credit header is used unless the caller says otherwise.
        /// </summary>
        public static void PrintReceiptCopy(InfoReceiptModel model, bool creditSale = true, IWin32Window owner = null)
        {
            try
            {
                // A null model returns without any message or log entry.
                if (model == null) return;
                var settings = new AppSettingsService();
                var map = settings.GetAllEffective();
                // The printer comes from the effective settings map; a missing key becomes an
                // empty name and stops the print below with a message.
                string printerName = map.ContainsKey("InvoicePrinterName") ? map["InvoicePrinterName"] : "";
                string templatePath = ResolveTemplatePath();
                // The template file is made sure of before checking whether it exists, here and
                // in PrintCore; OpenDesigner does not do this step.
                ReportDefinitionLocalService.EnsureTemplateFile("bilgi_fisi.frx");
                if (!File.Exists(templatePath))
                {
                    FiscalDiagnosticLog.Error("TORTADOR", "INFO_RECEIPT_COPY", "FILE_NOT_FOUND", "Path=" + templatePath);
                    ShowPrinterError("Fiş şablonu bulunamadı.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(printerName))
                {
                    FiscalDiagnosticLog.Error("TORTADOR", "INFO_RECEIPT_COPY", "PRINTER_NOT_FOUND", "Printer name is empty.");
                    ShowPrinterError("Fiş yazıcısı seçili değil. Yazıcı Ayarları'ndan bir Windows yazıcısı seçin.");
                    return;
                }

                // The report is disposed after printing or after the preview window closes, since
                // ShowPrepared is modal.
                using (var report = new Report())
                {
                    report.Load(templatePath);
                    // Preview versus physical print is decided per call from the
                    // InfoReceiptOutputMode setting.
                    bool isPreview = IsPreviewMode(map);
                    BindReportData(report, model, map, creditSale, isPreview);
                    // Passing the model lets the page height grow with the number of lines before
                    // Prepare runs.
                    ConfigureRollPaperSettings(report, model);
                    // No printer dialog is shown; the job goes straight to the named printer.
                    report.PrintSettings.ShowDialog = false;
                    report.PrintSettings.Printer = printerName;
                    report.PrintSettings.PrintMode = PrintMode.Default;
                    // Prepare must come before EnsurePreparedReceiptHeight, which works on the
                    // prepared pages only.
                    report.Prepare();
                    EnsurePreparedReceiptHeight(report);
                    if (isPreview)
                        ShowPreview(report, owner);
                    else
                        report.PrintPrepared();
                }
            }
            catch (Exception ex)
            {
                // Any failure in settings, template loading, binding or printing is logged and
                // shown to the user; nothing is rethrown to the caller.
                FiscalDiagnosticLog.Exception("TORTADOR", "INFO_RECEIPT_COPY", ex);
                ShowPrinterError("Bilgi fişi kopyası yazdırılamadı: " + ex.Message);
            }
        }

        /// <summary>
        /// Yerel satış kaydından bilgi fişi modeli üretir (HızlıSatış merkezi akışı için).
        /// Bulunamazsa null.
        /// </summary>
        public static InfoReceiptModel BuildModelForLocalSale(string saleIdOrDocNo, Customer customer = null, decimal? runningBalance = null)
        {
            // A blank key returns null before any database connection is opened.
            if (string.IsNullOrWhiteSpace(saleIdOrDocNo)) return null;

            using (var connection = LocalDbContext.CreateOpenConnection())
            {
                string localSaleId = null;
                string localDocNo = null;
                string cloudDocNo = null;
                string customerName = null;
                string cashierName = null;
                string paymentType = null;
                DateTime? saleDate = null;
                decimal netTotal = decimal.Zero;
                decimal paidTotal = decimal.Zero;
                int? customerId = null;

                using (var cmd = connection.CreateCommand())
                {
                    // The single key is matched against three identifiers; CloudDocumentNo only
                    // matches when it is non-empty. With LIMIT 1 and no ORDER BY, which row is
                    // returned when several match is up to SQLite.
                    cmd.CommandText = @"
SELECT LocalSaleId, LocalDocumentNo, CloudDocumentNo, CustomerName, CashierName,
       PaymentType, NetTotal, PaidTotal, CustomerId, SaleDate
FROM LocalSales
WHERE LocalSaleId = @Key
   OR LocalDocumentNo = @Key
   OR (CloudDocumentNo IS NOT NULL AND CloudDocumentNo <> '' AND CloudDocumentNo = @Key)
LIMIT 1;";
                    // Leading and trailing spaces in the caller's key are removed before matching.
                    cmd.Parameters.AddWithValue("@Key", saleIdOrDocNo.Trim());
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            localSaleId = reader.IsDBNull(0) ? null : reader.GetString(0);
                            localDocNo = reader.IsDBNull(1) ? null : reader.GetString(1);
                            cloudDocNo = reader.IsDBNull(2) ? null : reader.GetString(2);
                            customerName = reader.IsDBNull(3) ? null : reader.GetString(3);
                            cashierName = reader.IsDBNull(4) ? null : reader.GetString(4);
                            paymentType = reader.IsDBNull(5) ? null : reader.GetString(5);
                            // SQLite can hand back numeric columns as long, double or text, so
                            // SafeToDecimal normalises them all to decimal.
                            netTotal = reader.IsDBNull(6) ? 0m : SafeToDecimal(reader.GetValue(6));
                            paidTotal = reader.IsDBNull(7) ? 0m : SafeToDecimal(reader.GetValue(7));
                            // GetInt32 reads the stored integer CustomerId; a null leaves
                            // customerId unset and skips the customer lookup later.
                            if (!reader.IsDBNull(8)) customerId = reader.GetInt32(8);
                            if (!reader.IsDBNull(9))
                            {
                                string st = reader.GetString(9);
                                // The stored date text is tried with invariant culture first and
                                // then tr-TR; if both fail SaleDate stays null and CreateDataSet
                                // prints the current time instead.
                                if (DateTime.TryParse(st, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ||
                                    DateTime.TryParse(st, CultureInfo.GetCultureInfo("tr-TR"), DateTimeStyles.None, out dt))
                                    saleDate = dt;
                            }
                        }
                    }
                }

                // No matching row, or a row whose LocalSaleId is empty, yields null so callers can
                // tell the sale was not found.
                if (string.IsNullOrEmpty(localSaleId)) return null;

                // ReceiptNo prefers the cloud document number over the local one. A blank stored
                // customer name falls back to the passed customer's FullName, then to empty. A
                // blank payment type becomes Veresiye and marks the sale as credit; "Credit" or
                // "Veresiye" also mark it, via FormatPaymentType.
                var model = new InfoReceiptModel
                {
                    LocalSaleId = localSaleId,
                    LocalDocumentNo = localDocNo,
                    ReceiptNo = !string.IsNullOrWhiteSpace(cloudDocNo) ? cloudDocNo : localDocNo,
                    CustomerName = string.IsNullOrWhiteSpace(customerName) ? (customer?.FullName ?? "") : customerName,
                    CashierName = cashierName ?? "",
                    SaleDate = saleDate,
                    PaymentType = string.IsNullOrWhiteSpace(paymentType) ? "Veresiye" : paymentType,
                    IsCreditSale = string.IsNullOrWhiteSpace(paymentType) || FormatPaymentType(paymentType) == "Veresiye",
                    AmountDue = netTotal,
                    PaidTotal = paidTotal,
                    CreditSaleAmount = netTotal
                };

                using (var cmd = connection.CreateCommand())
                {
                    // LocalLineId is cast to INTEGER so line "10" sorts after "9" rather than
                    // after "1"; Id breaks ties between equal line ids.
                    cmd.CommandText = @"
SELECT ProductName, Barcode, Quantity, UnitPrice, Discount, LineTotal, VatRate
FROM LocalSaleLines
WHERE LocalSaleId = @SaleId
ORDER BY CAST(LocalLineId AS INTEGER), Id;";
                    cmd.Parameters.AddWithValue("@SaleId", localSaleId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Every line read here gets the unit Adet, so FormatQuantityWithUnit
                            // prints these quantities as piece counts with up to three decimals.
                            model.Lines.Add(new InfoReceiptLine
                            {
                                ProductName = reader.IsDBNull(0) ? "" : reader.GetString(0),
                                Barcode = reader.IsDBNull(1) ? "" : reader.GetString(1),
                                Quantity = reader.IsDBNull(2) ? 0m : SafeToDecimal(reader.GetValue(2)),
                                Unit = "Adet",
                                UnitPrice = reader.IsDBNull(3) ? 0m : SafeToDecimal(reader.GetValue(3)),
                                Discount = reader.IsDBNull(4) ? 0m : SafeToDecimal(reader.GetValue(4)),
                                LineTotal = reader.IsDBNull(5) ? 0m : SafeToDecimal(reader.GetValue(5)),
                                VatRate = reader.IsDBNull(6) ? 0m : SafeToDecimal(reader.GetValue(6))
                            });
                        }
                    }
                }

                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = @"
SELECT PaymentType, Amount
FROM LocalSalePayments
WHERE LocalSaleId = @SaleId;";
                    cmd.Parameters.AddWithValue("@SaleId", localSaleId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            model.Payments.Add(new InfoReceiptPayment
                            {
                                PaymentType = reader.IsDBNull(0) ? "Veresiye" : reader.GetString(0),
                                Amount = reader.IsDBNull(1) ? 0m : SafeToDecimal(reader.GetValue(1))
                            });
                        }
                    }
                }

                // Veresiyeyi hiç ödeme satırı olmadan basma.
                if (model.Payments.Count == 0)
                {
                    // The substitute payment carries the sale's NetTotal, so the payments table
                    // shows one row equal to the whole sale.
                    model.Payments.Add(new InfoReceiptPayment { PaymentType = "Veresiye", Amount = netTotal });
                }

                var receiptCustomer = customer;
                if (receiptCustomer == null && customerId.HasValue && customerId.Value > 0)
                {
                    // Any failure loading the customer is swallowed; receiptCustomer stays null
                    // and the balance below falls back to zero.
                    try { receiptCustomer = new CustomerService().GetById(customerId.Value); } catch { }
                }
                // A runningBalance of exactly zero is treated like no value, so the customer's
                // stored Balance is used instead. For example runningBalance 0 with Balance 150
                // gives 150; runningBalance -20 gives -20 regardless of Balance.
                decimal currentBalance = runningBalance.HasValue && runningBalance.Value != 0m
                    ? runningBalance.Value
                    : (receiptCustomer != null ? receiptCustomer.Balance : 0m);

                model.CurrentNetBalance = currentBalance;
                // The model is marked verified in every case, so CreateDataSet and
                // ApplyBalancePresentation show the balance figure rather than the "could not
                // verify" text.
                model.BalanceVerified = true;
                model.CurrentBalanceText = FormatNetBalance(currentBalance, null);

                return model;
            }
        }

        /// <summary>
        /// Converts a raw SQLite value to decimal; null and DBNull give 0. Integer and floating
        /// types are converted directly, anything else is parsed as text.
        /// </summary>
        private static decimal SafeToDecimal(object val)
        {
            if (val == null || val == DBNull.Value) return 0m;
            if (val is decimal d) return d;
            if (val is double dbl) return Convert.ToDecimal(dbl);
            if (val is float flt) return Convert.ToDecimal(flt);
            if (val is long lng) return lng;
            if (val is int integer) return integer;
            // The text fallback uses invariant culture with NumberStyles.Any, so "12.5" becomes
            // 12.5; text that does not parse gives 0 instead of throwing.
            return decimal.TryParse(val.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var m) ? m : 0m;
        }

        /// <summary>
        /// Opens the FastReport designer on the receipt template with sample data bound, then saves
        /// the edited template back over the same file. Failures are logged and shown as a warning.
        /// </summary>
        public static void OpenDesigner(IWin32Window owner = null)
        {
            try
            {
                string templatePath = ResolveTemplatePath();
                // Unlike the print paths, a missing template is reported as a warning here rather
                // than recreated first.
                if (!File.Exists(templatePath))
                {
                    FiscalDiagnosticLog.Error("TORTADOR", "INFO_RECEIPT", "FILE_NOT_FOUND", "Path=" + templatePath);
                    TortadorMessageBox.Show(owner, "Fiş şablonu bulunamadı.", "Fiş Tasarımı",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Takes a one-time .bak copy of the template before the designer can change it.
                EnsureOriginalBackup(templatePath);
                var map = new AppSettingsService().GetAllEffective();
                using (var report = new Report())
                {
                    report.Load(templatePath);
                    // Setting FileName points the designer's own save at the template path.
                    report.FileName = templatePath;
                    // The sample model gives the designer's preview three lines, a payment and a
                    // debt balance to render.
                    BindReportData(report, CreateSampleModel(), map, creditSale: true, isPreview: false);
                    // Roll-paper settings are applied before the designer opens; with no model the
                    // height is computed for 10 rows: 85 + 80 + 50 = 215 mm, raised to 297.
                    ConfigureRollPaperSettings(report);
                    Config.ReportSettings.ShowProgress = false;
                    Config.PreviewSettings.ShowInTaskbar = true;
                    Config.PreviewSettings.TopMost = false;
                    // Design(true) runs modally, so the following lines run only after the
                    // designer is closed.
                    report.Design(true);
                    // Re-applied after editing so the saved template keeps unlimited height, roll
                    // paper and the minimum bottom margin even if they were changed in the
                    // designer.
                    ConfigureRollPaperSettings(report);
                    // Saves whatever state the designer left, whether or not the user saved inside
                    // it.
                    report.Save(templatePath);
                }
            }
            catch (Exception ex)
            {
                FiscalDiagnosticLog.Exception("TORTADOR", "INFO_RECEIPT_DESIGN", ex);
                TortadorMessageBox.Show(owner, "Fiş tasarımı açılamadı: " + ex.Message, "Fiş Tasarımı",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Shared print path for Print, PrintAfterLocalSale and PrintAfterCreditSale. The order is:
        /// decide, optionally confirm, record the guard, check template and printer, then build and
        /// print. Any step that stops the print returns quietly after logging, except the template
        /// and printer checks, which also show a message.
        /// </summary>
        private static void PrintCore(InfoReceiptModel model, bool creditSale, bool? fiscalReceiptAlreadyIssued, IWin32Window owner = null)
        {
            try
            {
                if (model == null) return;

                var settings = new AppSettingsService();
                var map = settings.GetAllEffective();
                // A caller-supplied flag wins; only a null flag consults the fiscal device
                // setting.
                bool fiscalIssued = fiscalReceiptAlreadyIssued ?? YazarkasaIniStore.UseFiscalDevice();
                // All print switches default to false when missing from settings, and IsCreditSale
                // is true if either the caller or the model says so.
                var outcome = InfoReceiptPrintDecision.Evaluate(new InfoReceiptPrintDecision.Input
                {
                    IsCreditSale = creditSale || model.IsCreditSale,
                    PrintInfoReceiptEnabled = settings.GetBool("PrintInfoReceiptEnabled", false),
                    PrintCreditInfoReceiptEnabled = settings.GetBool("PrintCreditInfoReceiptEnabled", false),
                    AskBeforePrint = settings.GetBool("AskBeforePrintReceipt", false),
                    FiscalReceiptAlreadyIssued = fiscalIssued,
                    SaleId = model.LocalSaleId,
                    LastPrintedSaleId = _lastPrintedSaleId
                });

                // Outcomes that should not print are logged with the outcome, the fiscal flag as
                // 1/0 and the sale id, then the method returns.
                if (!InfoReceiptPrintDecision.ShouldAttemptPrint(outcome))
                {
                    FiscalDiagnosticLog.Info("TORTADOR",
                        creditSale ? "CREDIT_INFO_RECEIPT" : "INFO_RECEIPT",
                        "SKIP",
                        "Decision=" + outcome + "; FiscalIssued=" + (fiscalIssued ? "1" : "0")
                        + "; SaleId=" + (model.LocalSaleId ?? string.Empty));
                    return;
                }

                // Only AskThenPrint shows the question; a No answer, or a prompt that could not be
                // shown, counts as declined and is logged.
                if (outcome == InfoReceiptPrintDecision.Outcome.AskThenPrint && !ConfirmPrint(owner))
                {
                    FiscalDiagnosticLog.Info("TORTADOR",
                        creditSale ? "CREDIT_INFO_RECEIPT" : "INFO_RECEIPT",
                        "USER_DECLINED",
                        "SaleId=" + (model.LocalSaleId ?? string.Empty));
                    return;
                }

                // The guard is recorded once the user has not declined, before the template and
                // printer checks, so a stop below still leaves this sale as the last recorded one.
                // A blank id leaves the previous value in place.
                string guardKey = (model.LocalSaleId ?? string.Empty).Trim();
                if (guardKey.Length > 0)
                    _lastPrintedSaleId = guardKey;

                string printerName = map.ContainsKey("InvoicePrinterName") ? map["InvoicePrinterName"] : "";
                string templatePath = ResolveTemplatePath();
                // The template file is made sure of before its existence is checked, as in
                // PrintReceiptCopy.
                ReportDefinitionLocalService.EnsureTemplateFile("bilgi_fisi.frx");
                if (!File.Exists(templatePath))
                {
                    FiscalDiagnosticLog.Error("TORTADOR", "INFO_RECEIPT", "FILE_NOT_FOUND", "Path=" + templatePath);
                    ShowPrinterError("Fiş şablonu bulunamadı.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(printerName))
                {
                    FiscalDiagnosticLog.Error("TORTADOR", "INFO_RECEIPT", "PRINTER_NOT_FOUND", "Printer name is empty.");
                    ShowPrinterError("Fiş yazıcısı seçili değil. Yazıcı Ayarları'ndan bir Windows yazıcısı seçin.");
                    return;
                }

                // Same load, bind, size, prepare and output sequence as PrintReceiptCopy.
                using (var report = new Report())
                {
                    report.Load(templatePath);
                    bool isPreview = IsPreviewMode(map);
                    BindReportData(report, model, map, creditSale, isPreview);
                    ConfigureRollPaperSettings(report, model);
                    report.PrintSettings.ShowDialog = false;
                    report.PrintSettings.Printer = printerName;
                    report.PrintSettings.PrintMode = PrintMode.Default;
                    report.Prepare();
                    EnsurePreparedReceiptHeight(report);
                    if (isPreview)
                        ShowPreview(report, owner);
                    else
                        report.PrintPrepared();
                }
            }
            catch (Exception ex)
            {
                FiscalDiagnosticLog.Exception("TORTADOR", creditSale ? "CREDIT_INFO_RECEIPT" : "INFO_RECEIPT", ex);
                ShowPrinterError("Bilgi fişi yazdırılamadı: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the first template page to roll paper with unlimited height and estimates a paper
        /// height from the line count. The estimate is later replaced by measured heights in
        /// EnsurePreparedReceiptHeight.
        /// </summary>
        private static void ConfigureRollPaperSettings(Report report, InfoReceiptModel model = null)
        {
            if (report == null || report.Pages.Count == 0) return;

            if (report.Pages[0] is ReportPage receiptPage)
            {
                receiptPage.UnlimitedHeight = true;
                receiptPage.PrintOnRollPaper = true;
                // A bottom margin below 12 mm is raised to 12; larger margins are kept.
                if (receiptPage.BottomMargin < 12)
                    receiptPage.BottomMargin = 12;
                // A null model, missing lines or an empty list all count as 10 rows.
                float rows = (model?.Lines != null && model.Lines.Count > 0) ? model.Lines.Count : 10;
                // Estimate is 85 mm fixed plus 8 mm per line plus 50 mm. For 3 lines: 85 + 24 + 50
                // = 159, raised to the 297 minimum; for 30 lines: 85 + 240 + 50 = 375 mm. The
                // estimate first exceeds 297 at 21 lines (303 mm).
                var contentHeightMm = 85f + (rows * 8f) + 50f;
                receiptPage.PaperHeight = Math.Max(297, (float)Math.Ceiling(contentHeightMm));
            }
        }

        /// <summary>
        /// Shrinks or grows each prepared page to fit its lowest object, so a roll printer does not
        /// feed the whole estimated page. Errors are logged and the report prints with whatever
        /// heights it had.
        /// </summary>
        private static void EnsurePreparedReceiptHeight(Report report)
        {
            // Hazırlanmış sayfanın yüksekliğini gerçek içeriğe göre ayarla.
            if (report == null || report.PreparedPages == null || report.PreparedPages.Count == 0)
                return;

            try
            {
                for (int pi = 0; pi < report.PreparedPages.Count; pi++)
                {
                    var page = report.PreparedPages.GetPage(pi);
                    if (page == null) continue;
                    float bottomMm = 0f;
                    // The lowest edge is the largest Top + Height among all components on the
                    // page, in report units.
                    foreach (FastReport.Base obj in page.AllObjects)
                    {
                        var comp = obj as ComponentBase;
                        if (comp != null)
                        {
                            float bot = comp.Top + comp.Height;
                            if (bot > bottomMm) bottomMm = bot;
                        }
                    }
                    // A page with no positive bottom edge keeps its existing height.
                    if (bottomMm <= 0f) continue;
                    // Dividing by Units.Millimeters converts report units to millimetres, the unit
                    // PaperHeight uses.
                    float neededMm = bottomMm / FastReport.Utils.Units.Millimeters;
                    float bm = Math.Max(page.BottomMargin, 12);
                    // The margin added is at least 12 mm. For example, content ending at 302.4 mm
                    // with TopMargin 10 and BottomMargin 5 gives ceil(302.4 + 10 + 12) = 325 mm.
                    float newHeight = (float)Math.Ceiling(neededMm + page.TopMargin + bm);
                    page.PaperHeight = newHeight;
                    page.UnlimitedHeight = true;
                    page.PrintOnRollPaper = true;
                    // ModifyPage writes the changed page back, since the page obtained from
                    // GetPage is not stored back on its own.
                    report.PreparedPages.ModifyPage(pi, page);
                }
            }
            catch (Exception ex)
            {
                // A failure here only loses the height adjustment; the print itself continues.
                FiscalDiagnosticLog.Exception("TORTADOR", "ENSURE_RECEIPT_HEIGHT", ex);
            }
        }

        /// <summary>
        /// Every path locates the template by the same file name through
        /// ReportDefinitionLocalService.
        /// </summary>
        private static string ResolveTemplatePath()
        {
            return ReportDefinitionLocalService.ResolveTemplatePath("bilgi_fisi.frx");
        }

        /// <summary>
        /// Keeps the template as it was before the first design session; later sessions never
        /// overwrite an existing .bak.
        /// </summary>
        private static void EnsureOriginalBackup(string reportPath)
        {
            if (string.IsNullOrWhiteSpace(reportPath) || !File.Exists(reportPath))
                return;

            string backupPath = reportPath + ".bak";
            if (File.Exists(backupPath))
                return;

            // overwrite is false, so a backup appearing between the check above and this copy
            // makes File.Copy throw, which OpenDesigner catches.
            File.Copy(reportPath, backupPath, false);
        }

        /// <summary>
        /// Fills the report with the receipt data: builds the dataset, adjusts the balance text
        /// objects, registers the five tables under the names the template's data sources use, and
        /// enables every data source.
        /// </summary>
        private static void BindReportData(
            Report report,
            InfoReceiptModel model,
            IReadOnlyDictionary<string, string> map,
            bool creditSale,
            bool isPreview = false)
        {
            // The template object named Text7 is used as the measuring box for product names; if
            // it is missing or not a TextObject, names are only whitespace-normalised, not
            // shortened.
            var data = CreateDataSet(model, map, creditSale, report.FindObject("Text7") as TextObject);
            // Balance styling is applied to template objects before data registration; it only
            // changes text, colour and font of LblBakiye and ValBakiye.
            ApplyBalancePresentation(report, model, isPreview);
            report.RegisterData(data.Tables["Header"], "Header");
            report.RegisterData(data.Tables["Items"], "Items");
            report.RegisterData(data.Tables["Totals"], "Totals");
            report.RegisterData(data.Tables["Payments"], "Payments");
            report.RegisterData(data.Tables["Account"], "Account");
            // Every data source in the report dictionary is enabled, including any already present
            // in the template under other names.
            foreach (DataSourceBase dataSource in report.Dictionary.DataSources)
            {
                dataSource.Enabled = true;
            }
        }

        /// <summary>
        /// Sample data whose figures agree with each other: line totals 100 + 68 + 98 = 266 match
        /// AmountDue and the payment, and previous debt 100 plus the 266 sale gives the 366 total
        /// debt and net balance.
        /// </summary>
        private static InfoReceiptModel CreateSampleModel()
        {
            var sample = new InfoReceiptModel
            {
                LocalSaleId = "DESIGN",
                ReceiptNo = "LS-00000000-0001",
                LocalDocumentNo = "LS-00000000-0001",
                CashierName = "KASİYER 1",
                CustomerName = "Örnek Cari",
                PaymentType = "Credit",
                AmountDue = 266m,
                PaidTotal = 266m,
                IsCreditSale = true,
                PreviousDebt = 100m,
                CreditSaleAmount = 266m,
                TotalDebt = 366m,
                CreditBalance = 0m,
                CurrentNetBalance = 366m,
                CurrentBalanceText = FormatNetBalance(366m),
                Lines =
                {
                    new InfoReceiptLine { ProductName = "ÖRNEK ÜRÜN", Barcode = "8690000000000", Quantity = 1, Unit = "Adet", UnitPrice = 100m, LineTotal = 100m, VatRate = 20m },
                    new InfoReceiptLine { ProductName = "ÖRNEK TARTIM", Barcode = "8690000000001", Quantity = 0.850m, Unit = "KG", UnitPrice = 80m, LineTotal = 68m, VatRate = 1m },
                    new InfoReceiptLine { ProductName = "ÖRNEK KG", Quantity = 2m, Unit = "Kilogram", UnitPrice = 49m, LineTotal = 98m, VatRate = 1m }
                },
                Payments =
                {
                    new InfoReceiptPayment { PaymentType = "Credit", Amount = 266m }
                }
            };
            return sample;
        }

        /// <summary>
        /// Fiş çıkış modu Preview ise dönüş true.
        /// </summary>
        private static bool IsPreviewMode(IReadOnlyDictionary<string, string> map)
        {
            // A null map or a missing InfoReceiptOutputMode key means physical print; the value is
            // compared case-insensitively, so "preview" also selects preview.
            if (map == null)
                return false;
            string mode;
            if (!map.TryGetValue("InfoReceiptOutputMode", out mode))
                return false;
            return string.Equals(mode, "Preview", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shows the prepared report in a modal preview window owned by the resolved window,
        /// marshalling to that form's UI thread when called from another thread.
        /// </summary>
        private static void ShowPreview(Report report, IWin32Window owner = null)
        {
            if (report == null)
                return;

            // A failure to install the preview hooks is ignored and the preview opens without
            // them.
            try { PdfLauncherService.InitializeFastReportPreviewHooks(); } catch { }
            // These are global FastReport settings, so they also affect any other report previewed
            // later in the process.
            FastReport.Utils.Config.ReportSettings.ShowProgress = false;
            FastReport.Utils.Config.PreviewSettings.ShowInTaskbar = true;
            FastReport.Utils.Config.PreviewSettings.TopMost = false;
            IWin32Window effectiveOwner = ResolveEffectiveOwner(owner);
            Form parentForm = effectiveOwner as Form;
            // Invoke blocks the calling thread until the preview closes on the form's thread;
            // without an owning Form the preview opens on the current thread.
            if (parentForm != null && parentForm.InvokeRequired)
            {
                parentForm.Invoke(new Action(() => report.ShowPrepared(true, effectiveOwner)));
            }
            else
            {
                report.ShowPrepared(true, effectiveOwner);
            }
        }

        /// <summary>
        /// Picks the preview owner in this order: a visible, undisposed owner form; any other
        /// non-null owner as given; the active form if visible; the newest visible open form named
        /// MainForm; otherwise null.
        /// </summary>
        private static IWin32Window ResolveEffectiveOwner(IWin32Window owner)
        {
            Form form = owner as Form;
            if (form != null && !form.IsDisposed && form.Visible)
                return form;

            // Reached for a non-Form owner, and also for a Form that failed the visibility check
            // above, which is returned unchanged.
            if (owner != null)
                return owner;

            Form active = Form.ActiveForm;
            if (active != null && !active.IsDisposed && active.Visible)
                return active;

            // Walking OpenForms from the end checks the most recently opened forms first.
            for (int i = Application.OpenForms.Count - 1; i >= 0; i--)
            {
                var candidate = Application.OpenForms[i];
                if (candidate != null && !candidate.IsDisposed && candidate.Visible
                    && string.Equals(candidate.Name, "MainForm", StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }

            return null;
        }

        /// <summary>
        /// Test hooks recording which form owned the last print question and on which thread it was
        /// shown.
        /// </summary>
        internal static Form LastPromptOwnerForTests { get; private set; }

        internal static int LastPromptThreadIdForTests { get; private set; }

        internal static void ResetPromptStateForTests()
        {
            LastPromptOwnerForTests = null;
            LastPromptThreadIdForTests = 0;
        }

        /// <summary>
        /// Lets tests drive ConfirmPrint directly without going through a print.
        /// </summary>
        internal static bool ConfirmPrintForTests(IWin32Window preferredOwner)
        {
            return ConfirmPrint(preferredOwner);
        }

        /// <summary>
        /// Returns true only when the user answers Yes. Preference goes to a form usable on the
        /// current thread; otherwise the question is marshalled to the main form's thread; with no
        /// main form and no message loop the question is not shown and the answer counts as No.
        /// </summary>
        private static bool ConfirmPrint(IWin32Window preferredOwner)
        {
            Form ownerForm = ResolvePromptOwner(preferredOwner);
            if (ownerForm != null)
            {
                return ShowPrintQuestion(ownerForm);
            }

            MainForm main = MainForm.Current;
            // Invoke blocks until the question is answered on the main form's thread; a hidden
            // main form makes the dialog ownerless there.
            if (main != null && !main.IsDisposed && main.IsHandleCreated && main.InvokeRequired)
            {
                return (bool)main.Invoke(new Func<bool>(() => ShowPrintQuestion(main.Visible ? main : null)));
            }

            // Reached when the main form belongs to this thread but ResolvePromptOwner rejected
            // it.
            if (main != null && !main.IsDisposed && main.IsHandleCreated && main.Visible)
            {
                return ShowPrintQuestion(main);
            }

            // UI mesaj döngüsü yoksa soru gösterilmez; sahipsiz diyalog askıda kalmasın.
            if (!Application.MessageLoop)
            {
                FiscalDiagnosticLog.Info("TORTADOR", "INFO_RECEIPT", "PROMPT_SKIPPED", "No UI message loop; ask dialog was not shown.");
                return false;
            }

            // A message loop is running but no suitable form was found, so the dialog is shown
            // without an owner.
            return ShowPrintQuestion(owner: null);
        }

        /// <summary>
        /// Owner ancak AYNI UI thread'inde görünür, disposed değil ve handle'lıysa kullanılır.
        /// </summary>
        private static Form ResolvePromptOwner(IWin32Window preferredOwner)
        {
            Form explicitForm = preferredOwner as Form;
            if (IsSameThreadVisible(explicitForm))
                return explicitForm;
            if (IsSameThreadVisible(MainForm.Current))
                return MainForm.Current;
            // Any visible open form on the current thread is accepted, in OpenForms order.
            try
            {
                foreach (Form frm in Application.OpenForms)
                    if (IsSameThreadVisible(frm))
                        return frm;
            }
            catch (InvalidOperationException)
            {
            }
            return null;
        }

        /// <summary>
        /// True only for a created, visible, undisposed form whose handle belongs to the calling
        /// thread, which is what InvokeRequired being false means.
        /// </summary>
        private static bool IsSameThreadVisible(Form form)
        {
            if (form == null || form.IsDisposed || !form.IsHandleCreated || !form.Visible)
                return false;
            try
            {
                // InvokeRequired can throw InvalidOperationException while a handle is being
                // created or destroyed; that case counts as unusable.
                return !form.InvokeRequired;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Shows the Yes/No question in front of the owner and returns true only for Yes. A
        /// disabled owner is enabled for the duration and disabled again afterwards, even if the
        /// dialog throws.
        /// </summary>
        private static bool ShowPrintQuestion(Form owner)
        {
            // Recorded before anything else so tests see the owner and thread even when the dialog
            // fails.
            LastPromptOwnerForTests = owner;
            LastPromptThreadIdForTests = Thread.CurrentThread.ManagedThreadId;
            bool restoredMainForm = false;
            try
            {
                // Devre dışı owner önünde soru öne gelemeyebilir; geçici olarak etkinleştir.
                if (owner != null && !owner.IsDisposed && !owner.Enabled)
                {
                    owner.Enabled = true;
                    restoredMainForm = true;
                }

                if (owner != null && !owner.IsDisposed && owner.Visible)
                {
                    // Activation can fail with InvalidOperationException; the question is still
                    // shown.
                    try { owner.Activate(); } catch (InvalidOperationException) { }
                }

                return TortadorMessageBox.ShowInFront(owner, AskPrintMessage, AskPrintCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            }
            finally
            {
                // Re-disables only an owner this method enabled, so a form that was already
                // enabled is left as it was.
                if (restoredMainForm && owner != null && !owner.IsDisposed)
                {
                    owner.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Reports a print problem to the user; an empty or blank message becomes the default
        /// "printer not found" text. With no open forms nothing is shown.
        /// </summary>
        private static void ShowPrinterError(string message = null)
        {
            string text = string.IsNullOrWhiteSpace(message) ? "Fiş yazıcısı bulunamadı." : message.Trim();
            if (Application.OpenForms.Count > 0)
            {
                // The most recently opened form owns the message box.
                Form owner = Application.OpenForms[Application.OpenForms.Count - 1];
                try
                {
                    // BeginInvoke posts the message box to the form's own thread and returns at
                    // once, so the print path does not wait for the user to dismiss it.
                    owner.BeginInvoke(new Action(() =>
                        TortadorMessageBox.Show(owner, text, "Yazdır", MessageBoxButtons.OK, MessageBoxIcon.Warning)));
                }
                catch
                {
                    // If the UI thread rejects the invoke (Disposed form or aborting handler), fall back to
                    // a direct MessageBox call so the user still gets feedback instead of a silent no-op.
                    try
                    {
                        TortadorMessageBox.Show(owner, text, "Yazdır", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Builds the five tables the template reads: Header and Account with one row each, Items
        /// with one row per non-null line, one Totals row, and Payments with one row per non-null
        /// payment. Money shown as text uses tr-TR formatting, such as 1234.5 becoming "1.234,50".
        /// </summary>
        private static DataSet CreateDataSet(
            InfoReceiptModel model,
            IReadOnlyDictionary<string, string> map,
            bool creditSale,
            TextObject productNameBox)
        {
            var ds = new DataSet("InfoReceiptData");
            // tr-TR is used regardless of the machine's culture so separators on the receipt stay
            // the same.
            var trCulture = CultureInfo.GetCultureInfo("tr-TR");

            // The measuring box's text and wrap setting are captured here and restored after the
            // item loop, because fitting product names changes both.
            ProductNameProbeState productNameProbe = BeginProductNameProbe(productNameBox);

            var header = new DataTable("Header");
            header.Columns.Add("Firma", typeof(string));
            header.Columns.Add("Telefon", typeof(string));
            header.Columns.Add("Kasa", typeof(string));
            header.Columns.Add("Kasiyer", typeof(string));
            header.Columns.Add("Tarih", typeof(string));
            header.Columns.Add("Saat", typeof(string));
            header.Columns.Add("FisNo", typeof(string));
            header.Columns.Add("YerelNo", typeof(string));
            header.Columns.Add("Musteri", typeof(string));
            header.Columns.Add("Odeme", typeof(string));
            header.Columns.Add("Baslik", typeof(string));
            header.Columns.Add("MaliUyari", typeof(string));
            header.Columns.Add("ShowAccount", typeof(string));
            header.Columns.Add("OncekiBorc", typeof(string));
            header.Columns.Add("SatisTutari", typeof(string));
            header.Columns.Add("ToplamBorc", typeof(string));
            header.Columns.Add("Alacak", typeof(string));

            // NET bakiye: NET > 0 BORÇ, NET < 0 ALACAK, ~0 etiketsiz.
            header.Columns.Add("GuncelBakiye", typeof(string));
            header.Columns.Add("BakiyeEtiket", typeof(string));
            header.Columns.Add("BakiyeDurum", typeof(string));
            header.Columns.Add("BakiyeTamMetin", typeof(string));
            // Missing FirmaAdi and CashRegisterId settings fall back to fixed defaults; Telefon is
            // always empty.
            var headerRow = header.NewRow();
            headerRow["Firma"] = map.ContainsKey("FirmaAdi") ? map["FirmaAdi"] : "OBLALIA POS";
            headerRow["Telefon"] = "";
            headerRow["Kasa"] = map.ContainsKey("CashRegisterId") ? map["CashRegisterId"] : "Kasa 1";
            headerRow["Kasiyer"] = string.IsNullOrEmpty(model.CashierName) ? "Admin" : model.CashierName;
            // Tarih already carries date and minutes; Saat repeats the time with seconds. Both use
            // the current time when the sale date is unknown.
            headerRow["Tarih"] = (model.SaleDate ?? DateTime.Now).ToString("dd.MM.yyyy HH:mm", trCulture);
            headerRow["Saat"] = (model.SaleDate ?? DateTime.Now).ToString("HH:mm:ss", trCulture);
            headerRow["FisNo"] = model.ReceiptNo ?? "";
            // A blank local document number falls back to the receipt number, so YerelNo and FisNo
            // can match.
            headerRow["YerelNo"] = string.IsNullOrWhiteSpace(model.LocalDocumentNo) ? (model.ReceiptNo ?? "") : model.LocalDocumentNo;
            headerRow["Musteri"] = model.CustomerName ?? "";
            headerRow["Odeme"] = FormatPaymentType(model.PaymentType);
            headerRow["Baslik"] = creditSale ? "VERESİYE BİLGİ FİŞİ" : "BİLGİ FİŞİ";
            headerRow["MaliUyari"] = creditSale ? "Bu belge mali fiş değildir." : "Mali değeri yoktur. Bilgi amaçlıdır.";
            // The account section flag is "1" only for a credit receipt with a customer name, "0"
            // otherwise.
            headerRow["ShowAccount"] = creditSale && !string.IsNullOrWhiteSpace(model.CustomerName) ? "1" : "0";
            headerRow["OncekiBorc"] = FormatMoney(model.PreviousDebt, trCulture);
            headerRow["SatisTutari"] = FormatMoney(model.CreditSaleAmount, trCulture);
            headerRow["ToplamBorc"] = FormatMoney(model.TotalDebt, trCulture);
            headerRow["Alacak"] = FormatMoney(model.CreditBalance, trCulture);
            // Verified balances fill the four balance columns from the same net value; unverified
            // ones get fixed placeholder text and the zero kind.
            if (model.BalanceVerified)
            {
                headerRow["GuncelBakiye"] = FormatNetBalanceAmount(model.CurrentNetBalance, trCulture);
                headerRow["BakiyeEtiket"] = FormatNetBalanceLabel(model.CurrentNetBalance);
                headerRow["BakiyeDurum"] = GetNetBalanceKind(model.CurrentNetBalance);
                headerRow["BakiyeTamMetin"] = FormatNetBalance(model.CurrentNetBalance, trCulture);
            }
            else
            {
                headerRow["GuncelBakiye"] = "Bakiye doğrulanamadı";
                // The header's unverified label reads "Bakiye —", while the Account table below
                // uses plain "Bakiye".
                headerRow["BakiyeEtiket"] = "Bakiye —";
                headerRow["BakiyeDurum"] = BalanceKindZero;
                headerRow["BakiyeTamMetin"] = "Bakiye doğrulanamadı";
            }
            header.Rows.Add(headerRow);
            ds.Tables.Add(header);

            var items = new DataTable("Items");
            items.Columns.Add("UrunAdi", typeof(string));
            items.Columns.Add("Barkod", typeof(string));
            items.Columns.Add("Miktar", typeof(decimal));
            items.Columns.Add("MiktarText", typeof(string));
            items.Columns.Add("Birim", typeof(string));
            items.Columns.Add("BirimFiyat", typeof(decimal));
            items.Columns.Add("Tutar", typeof(decimal));
            items.Columns.Add("KdvOran", typeof(decimal));
            items.Columns.Add("Detay", typeof(string));
            // Totals are accumulated from the lines in the same pass that fills the Items table.
            decimal subTotal = 0m;
            decimal totalVat = 0m;
            decimal totalDiscount = 0m;
            try
            {
                if (model.Lines != null)
                {
                    foreach (var line in model.Lines)
                    {
                        if (line == null) continue;
                        var row = items.NewRow();
                        // Names are whitespace-normalised and, when the measuring box is usable,
                        // shortened to fit three wrapped lines.
                        row["UrunAdi"] = FitReceiptProductName(line.ProductName, productNameBox);
                        row["Barkod"] = line.Barcode ?? "";
                        row["Miktar"] = line.Quantity;
                        row["MiktarText"] = FormatQuantityWithUnit(line.Quantity, line.Unit);
                        row["Birim"] = ResolveDisplayUnit(line.Unit);
                        row["BirimFiyat"] = line.UnitPrice;
                        row["Tutar"] = line.LineTotal;
                        row["KdvOran"] = line.VatRate;
                        // Detay always reads "/ Adet" whatever the line's unit; the VAT rate drops
                        // trailing zeros, so 20 prints as "20" and 1.5 as "1,5".
                        row["Detay"] = "@ " + line.UnitPrice.ToString("N2", trCulture)
                                       + " / Adet · KDV %" + line.VatRate.ToString("0.##", trCulture);
                        items.Rows.Add(row);
                        // The subtotal is unit price times quantity before discounts; for the
                        // sample's 0.850 kg at 80 this adds 68.
                        subTotal += line.UnitPrice * line.Quantity;
                        totalDiscount += line.Discount;
                        // VAT is extracted from the gross line total: 120 at 20% gives 120 − 120 /
                        // 1.2 = 20. A VatRate of −100 would divide by zero.
                        decimal lineVat = line.LineTotal - (line.LineTotal / (1 + (line.VatRate / 100)));
                        totalVat += lineVat;
                    }
                }
            }
            finally
            {
                // The finally restores the measuring box even when a line throws while being
                // fitted.
                EndProductNameProbe(productNameBox, productNameProbe);
            }

            ds.Tables.Add(items);

            var totals = new DataTable("Totals");
            totals.Columns.Add("AraToplam", typeof(decimal));
            totals.Columns.Add("Indirim", typeof(decimal));
            totals.Columns.Add("KDV", typeof(decimal));
            totals.Columns.Add("GenelToplam", typeof(decimal));
            totals.Columns.Add("AraToplamText", typeof(string));
            totals.Columns.Add("KdvText", typeof(string));
            totals.Columns.Add("GenelToplamText", typeof(string));
            var totalRow = totals.NewRow();
            totalRow["AraToplam"] = subTotal;
            totalRow["Indirim"] = totalDiscount;
            totalRow["KDV"] = totalVat;
            // The grand total is the model's AmountDue, not a sum of the lines, so it can differ
            // from the subtotal minus discounts.
            totalRow["GenelToplam"] = model.AmountDue;
            totalRow["AraToplamText"] = FormatMoney(subTotal, trCulture) + " TL";
            totalRow["KdvText"] = FormatMoney(totalVat, trCulture) + " TL";
            totalRow["GenelToplamText"] = FormatMoney(model.AmountDue, trCulture) + " TL";
            totals.Rows.Add(totalRow);
            ds.Tables.Add(totals);

            var payments = new DataTable("Payments");
            payments.Columns.Add("OdemeTuru", typeof(string));
            payments.Columns.Add("Tutar", typeof(decimal));
            if (model.Payments != null)
            {
                foreach (var pay in model.Payments)
                {
                    if (pay == null) continue;
                    var row = payments.NewRow();
                    // Payment codes are translated to display names; unknown codes print
                    // unchanged.
                    row["OdemeTuru"] = FormatPaymentType(pay.PaymentType);
                    row["Tutar"] = pay.Amount;
                    payments.Rows.Add(row);
                }
            }
            ds.Tables.Add(payments);

            // Account repeats the header's customer and balance figures as a separate table for a
            // separate template section.
            var account = new DataTable("Account");
            account.Columns.Add("Musteri", typeof(string));
            account.Columns.Add("OncekiBorc", typeof(string));
            account.Columns.Add("SatisTutari", typeof(string));
            account.Columns.Add("ToplamBorc", typeof(string));
            account.Columns.Add("Alacak", typeof(string));
            account.Columns.Add("GuncelBakiye", typeof(string));
            account.Columns.Add("BakiyeEtiket", typeof(string));
            account.Columns.Add("BakiyeDurum", typeof(string));
            account.Columns.Add("BakiyeTamMetin", typeof(string));
            var accountRow = account.NewRow();
            accountRow["Musteri"] = model.CustomerName ?? "";
            accountRow["OncekiBorc"] = FormatMoney(model.PreviousDebt, trCulture);
            accountRow["SatisTutari"] = FormatMoney(model.CreditSaleAmount, trCulture);
            accountRow["ToplamBorc"] = FormatMoney(model.TotalDebt, trCulture);
            accountRow["Alacak"] = FormatMoney(model.CreditBalance, trCulture);
            if (model.BalanceVerified)
            {
                accountRow["GuncelBakiye"] = FormatNetBalanceAmount(model.CurrentNetBalance, trCulture);
                accountRow["BakiyeEtiket"] = FormatNetBalanceLabel(model.CurrentNetBalance);
                accountRow["BakiyeDurum"] = GetNetBalanceKind(model.CurrentNetBalance);
                accountRow["BakiyeTamMetin"] = FormatNetBalance(model.CurrentNetBalance, trCulture);
            }
            else
            {
                accountRow["GuncelBakiye"] = "Bakiye doğrulanamadı";
                accountRow["BakiyeEtiket"] = "Bakiye";
                accountRow["BakiyeDurum"] = BalanceKindZero;
                accountRow["BakiyeTamMetin"] = "Bakiye doğrulanamadı";
            }
            account.Rows.Add(accountRow);
            ds.Tables.Add(account);

            return ds;
        }

        /// <summary>
        /// Returns an inactive state for a missing box, so EndProductNameProbe then changes
        /// nothing.
        /// </summary>
        private static ProductNameProbeState BeginProductNameProbe(TextObject box)
        {
            if (box == null)
                return new ProductNameProbeState();
            return new ProductNameProbeState { Text = box.Text, WordWrap = box.WordWrap, Active = true };
        }

        /// <summary>
        /// Restores the wrap setting and the template text captured by BeginProductNameProbe.
        /// </summary>
        private static void EndProductNameProbe(TextObject box, ProductNameProbeState state)
        {
            if (box == null || !state.Active)
                return;
            box.WordWrap = state.WordWrap;
            box.Text = state.Text;
        }

        /// <summary>
        /// Returns the normalised product name if it fits within three lines of the measuring box,
        /// otherwise a word-boundary shortened version with an ellipsis. A box that is missing,
        /// detached from a report or no wider than 1 unit skips measuring; any measuring error
        /// returns the full name.
        /// </summary>
        private static string FitReceiptProductName(string productName, TextObject box)
        {
            string name = NormalizeReceiptProductName(productName);
            if (name.Length == 0 || box == null || box.Report == null || box.Width <= 1f)
                return name;

            string original = box.Text;
            try
            {
                box.WordWrap = true;
                // The height of the single character "A" with wrapping on serves as the height of
                // one line.
                box.Text = "A";
                float oneLineHeight = box.CalcHeight();
                if (oneLineHeight <= 0f)
                    return name;

                // The limit adds 1.5 units of slack to three line heights so rounding in
                // CalcHeight does not reject a name that exactly fills three lines.
                float maxHeight = (oneLineHeight * ReceiptProductNameMaxLines) + 1.5f;
                box.Text = name;
                if (box.CalcHeight() <= maxHeight)
                    return name;

                return TruncateReceiptProductName(box, name, maxHeight);
            }
            catch
            {
                return name;
            }
            finally
            {
                // Only Text is restored here; the WordWrap change is undone once for all lines by
                // EndProductNameProbe.
                box.Text = original;
            }
        }

        /// <summary>
        /// Binary search over prefix lengths finds the longest candidate whose measured height
        /// fits, then verifies it by measuring downward. Word-boundary cutting means height does
        /// not strictly grow with length, which the downward pass covers.
        /// </summary>
        private static string TruncateReceiptProductName(TextObject box, string name, float maxHeight)
        {
            int low = 0;
            int high = name.Length;
            int best = 0;
            // Each step builds the candidate for length mid; a fit moves the lower bound up, a
            // misfit moves the upper bound down. For a 40-character name this takes about six
            // measurements.
            while (low <= high)
            {
                int mid = (low + high) / 2;
                box.Text = BuildReceiptProductNameCandidate(name, mid);
                if (box.CalcHeight() <= maxHeight)
                {
                    best = mid;
                    low = mid + 1;
                }
                else
                {
                    high = mid - 1;
                }
            }

            // When even a one-character prefix does not fit, the result is the ellipsis alone.
            if (best <= 0)
                return ReceiptProductNameEllipsis;

            // Steps down from the best length until a candidate measures within the limit; length
            // 0 yields the ellipsis.
            for (int attempt = best; attempt >= 0; attempt--)
            {
                string candidate = BuildReceiptProductNameCandidate(name, attempt);
                box.Text = candidate;
                if (box.CalcHeight() <= maxHeight)
                    return candidate;
            }

            return ReceiptProductNameEllipsis;
        }

        /// <summary>
        /// Cuts the name to about length characters, backing up to the last space when the cut
        /// would split a word, and appends the ellipsis. A length of at least the name's length
        /// returns the name unchanged, without an ellipsis.
        /// </summary>
        private static string BuildReceiptProductNameCandidate(string name, int length)
        {
            if (length >= name.Length)
                return name;
            if (length <= 0)
                return ReceiptProductNameEllipsis;

            int cut = length;
            // Example with "ELMA SUYU 1 LT" and length 7: the character at 7 is a letter, the last
            // space before it is at 4, so the cut moves to 4 and the result is "ELMA...". With
            // length 4 the cut already falls on a space.
            if (cut < name.Length && !char.IsWhiteSpace(name[cut]))
            {
                int lastSpace = name.LastIndexOf(' ', cut - 1);
                // A space at position 0 or none at all leaves the cut mid-word at the requested
                // length.
                if (lastSpace >= 1)
                    cut = lastSpace;
            }

            string head = name.Substring(0, cut).TrimEnd();
            if (head.Length == 0)
                head = name.Substring(0, Math.Min(length, name.Length)).TrimEnd();
            if (head.Length == 0)
                return ReceiptProductNameEllipsis;

            return head + ReceiptProductNameEllipsis;
        }

        /// <summary>
        /// Trims the name and collapses every run of whitespace, including tabs and line breaks,
        /// into a single space; "  ELMA \t SUYU " becomes "ELMA SUYU". A null or blank name returns
        /// itself, with null becoming empty.
        /// </summary>
        private static string NormalizeReceiptProductName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return name ?? "";

            var sb = new System.Text.StringBuilder(name.Length);
            bool previousWhitespace = false;
            string trimmed = name.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char ch = trimmed[i];
                if (char.IsWhiteSpace(ch))
                {
                    if (!previousWhitespace)
                    {
                        sb.Append(' ');
                        previousWhitespace = true;
                    }
                    continue;
                }
                sb.Append(ch);
                previousWhitespace = false;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Bilgi fişi MİKTAR sütunu: kg → "0,850 KG", diğer birimler → tam sayı "6 Adet".
        /// </summary>
        public static string FormatQuantityWithUnit(decimal quantity, string unit, CultureInfo culture = null)
        {
            // The culture defaults to tr-TR, so the decimal separator is a comma.
            culture = culture ?? CultureInfo.GetCultureInfo("tr-TR");
            string displayUnit = ResolveDisplayUnit(unit);
            // Kilogram units always show three decimals with grouping, so 0.850 gives "0,850 KG"
            // and 1234.5 gives "1.234,500 KG". Other units use FormatPieceQuantity.
            if (IsKgUnit(unit))
                return quantity.ToString("N3", culture) + " " + displayUnit;
            return FormatPieceQuantity(quantity, culture) + " " + displayUnit;
        }

        /// <summary>
        /// Whole quantities print without decimals, so 6.000 gives "6"; fractional ones keep up to
        /// three decimals without trailing zeros, so 1.50 gives "1,5".
        /// </summary>
        private static string FormatPieceQuantity(decimal quantity, CultureInfo culture)
        {
            if (quantity == decimal.Truncate(quantity))
                return decimal.Truncate(quantity).ToString("0", culture);
            return quantity.ToString("0.###", culture);
        }

        /// <summary>
        /// Blank or piece-like units display as Adet, kilogram spellings as KG, and anything else
        /// as the trimmed original text.
        /// </summary>
        private static string ResolveDisplayUnit(string unit)
        {
            string raw = (unit ?? string.Empty).Trim();
            if (raw.Length == 0 || IsAdetUnit(raw))
                return "Adet";
            if (IsKgUnit(raw))
                return "KG";
            return raw;
        }

        private static bool IsKgUnit(string unit)
        {
            string key = NormalizeUnitKey(unit);
            // Both spellings are listed because tr-TR upper-casing turns "Kilogram" into
            // "KİLOGRAM" with a dotted capital I, while an input already written as "KILOGRAM"
            // stays as it is.
            return key == "KG" || key == "KILOGRAM" || key == "KİLOGRAM";
        }

        private static bool IsAdetUnit(string unit)
        {
            string key = NormalizeUnitKey(unit);
            // Matching is on the tr-TR upper-cased key, so "ad." and "Adet" both match after the
            // trailing dot is removed.
            return key == "ADET" || key == "AD" || key == "PCS" || key == "PIECE";
        }

        private static string NormalizeUnitKey(string unit)
        {
            // Trailing dots are removed before upper-casing, so "Kg." and "kg" produce the same
            // key.
            string raw = (unit ?? string.Empty).Trim().TrimEnd('.');
            if (raw.Length == 0)
                return string.Empty;
            return raw.ToUpper(CultureInfo.GetCultureInfo("tr-TR"));
        }

        /// <summary>
        /// Two decimals with group separators in the given culture, tr-TR by default: 1234.5
        /// becomes "1.234,50". No currency text is added here.
        /// </summary>
        public static string FormatMoney(decimal value, CultureInfo culture = null)
        {
            culture = culture ?? CultureInfo.GetCultureInfo("tr-TR");
            return value.ToString("N2", culture);
        }

        /// <summary>
        /// NET bakiye türü: NET&gt;0 borç (BORÇ), NET&lt;0 avans/alacak (ALACAK), NET~0 etiketsiz.
        /// </summary>
        public static string GetNetBalanceKind(decimal net)
        {
            // Values within half a kuruş of zero count as zero: 0.004 gives SIFIR, 0.006 gives
            // BORC and −12.50 gives ALACAK.
            if (net > 0.005m)
                return BalanceKindDebt;
            if (net < -0.005m)
                return BalanceKindCredit;
            return BalanceKindZero;
        }

        /// <summary>
        /// The label follows the same thresholds as GetNetBalanceKind, so a near-zero balance gets
        /// the plain "Bakiye" label.
        /// </summary>
        public static string FormatNetBalanceLabel(decimal net)
        {
            string kind = GetNetBalanceKind(net);
            if (kind == BalanceKindDebt)
                return "Bakiye (BORÇ)";
            if (kind == BalanceKindCredit)
                return "Bakiye (ALACAK)";
            return "Bakiye";
        }

        /// <summary>Tutar |NET| (mutlak değer) olarak gösterilir.</summary>
        public static string FormatNetBalanceAmount(decimal net, CultureInfo culture = null)
        {
            culture = culture ?? CultureInfo.GetCultureInfo("tr-TR");
            // Near-zero balances print as exactly 0,00 so a value such as −0.004 never shows a
            // stray sign or cent; −12.50 prints as "12,50 TL".
            decimal shown = GetNetBalanceKind(net) == BalanceKindZero ? 0m : Math.Abs(net);
            return FormatMoney(shown, culture) + " TL";
        }

        /// <summary>
        /// Combines label and amount; for −12.50 the result is "Bakiye (ALACAK) 12,50 TL", and for
        /// 0 it is "Bakiye 0,00 TL".
        /// </summary>
        public static string FormatNetBalance(decimal net, CultureInfo culture = null)
        {
            return FormatNetBalanceLabel(net) + " " + FormatNetBalanceAmount(net, culture);
        }

        /// <summary>
        /// Adjusts the template's LblBakiye and ValBakiye text objects if they exist; missing
        /// objects are skipped and any exception is ignored, so balance styling never stops a
        /// print.
        /// </summary>
        private static void ApplyBalancePresentation(Report report, InfoReceiptModel model, bool isPreview = false)
        {
            if (report == null || model == null)
                return;

            try
            {
                // An unverified balance gets fixed black text in both objects and returns before
                // any debt colouring.
                if (!model.BalanceVerified)
                {
                    TextObject unavailableLabel = report.FindObject("LblBakiye") as TextObject;
                    if (unavailableLabel != null)
                    {
                        unavailableLabel.Text = "Bakiye";
                        unavailableLabel.TextColor = Color.Black;
                    }

                    TextObject unavailableValue = report.FindObject("ValBakiye") as TextObject;
                    if (unavailableValue != null)
                    {
                        unavailableValue.Text = "Bakiye doğrulanamadı";
                        unavailableValue.TextColor = Color.Black;
                        // The font is rebuilt from the existing family and size with Bold as the
                        // only style, replacing any italic or underline set in the template.
                        unavailableValue.Font = new Font(unavailableValue.Font.FontFamily, unavailableValue.Font.Size, FontStyle.Bold);
                    }
                    return;
                }

                bool isDebt = GetNetBalanceKind(model.CurrentNetBalance) == BalanceKindDebt;

                TextObject label = report.FindObject("LblBakiye") as TextObject;
                if (label != null)
                {
                    label.Text = FormatNetBalanceLabel(model.CurrentNetBalance);
                    label.TextColor = Color.Black;
                }

                TextObject value = report.FindObject("ValBakiye") as TextObject;
                if (value != null)
                {
                    // Red is used only for a debt shown in preview; printed receipts always get
                    // black text.
                    Color c = (isPreview && isDebt) ? Color.Red : Color.Black;
                    value.TextColor = c;
                    value.Font = new Font(value.Font.FontFamily, value.Font.Size, FontStyle.Bold);
                }
            }
            catch
            {
                // Non-critical presentation.
            }
        }

        /// <summary>
        /// Maps payment codes to Turkish display names case-insensitively; both "Credit" and
        /// "Veresiye" give Veresiye, which BuildModelForLocalSale relies on to detect credit sales.
        /// Unknown codes pass through unchanged and null becomes empty.
        /// </summary>
        private static string FormatPaymentType(string tur)
        {
            if (string.Equals(tur, "Cash", StringComparison.OrdinalIgnoreCase))
                return "Nakit";
            if (string.Equals(tur, "Card", StringComparison.OrdinalIgnoreCase))
                return "Kredi Kartı";
            if (string.Equals(tur, "Credit", StringComparison.OrdinalIgnoreCase)
                || string.Equals(tur, "Veresiye", StringComparison.OrdinalIgnoreCase))
                return "Veresiye";
            if (string.Equals(tur, "YemekCeki", StringComparison.OrdinalIgnoreCase)
                || string.Equals(tur, "MealVoucher", StringComparison.OrdinalIgnoreCase))
                return "Yemek Çeki";
            if (string.Equals(tur, "Partial", StringComparison.OrdinalIgnoreCase))
                return "Parçalı";
            return tur ?? "";
        }

        /// <summary>
        /// Snapshot of the measuring box taken before product names are fitted; Active is false
        /// when there was no box, so restoring is skipped.
        /// </summary>
        private struct ProductNameProbeState
        {
            public string Text;
            public bool WordWrap;
            public bool Active;
        }
    }
}
