/*
 * Records abandoned basket cancellations in local SQLite as a header row in CancelledSales plus
 * numbered rows in CancelledSaleLines, joined by a generated GUID text id.
 * TryPersistCartClearCancellation validates the input, turns on foreign keys, runs EnsureSchema on
 * the same connection, then checks the idempotency key and inserts the header and lines inside one
 * transaction. A repeated call with a key already stored returns true without writing, and so does
 * a constraint failure from a concurrent insert. Each outcome is appended as one tab-separated
 * line to an audit log under local application data, where logging errors are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;

namespace BrilaTro.Services
{
    /// <summary>
    /// Tamamlanmamış sepet iptalleri (<c>CancelledSales</c> / <c>CancelledSaleLines</c>).
    /// Nakit tahsilat veya OKC'ye giden işlem yok; yalnız yerel posDB kaydı.
    /// </summary>
    public static class CancelledSaleLocalService
    {
        /// <summary>
        /// Default reason stored when the header's Reason is null, empty or whitespace; a non-blank
        /// Reason is trimmed and kept.
        /// </summary>
        public const string ReasonCartCleared = "Sepet temizlendi";

        public const string ReasonLineRemoved = "Satır silindi";

        /// <summary>
        /// Default source stored when the header's Source is blank, in the same way as the default
        /// reason.
        /// </summary>
        public const string SourceFastSale = "Hızlı Satış";

        /// <summary>
        /// One basket line as passed in; blank text fields are stored as NULL, LocalProductId of
        /// zero or less becomes NULL and a blank ProductName becomes a dash.
        /// </summary>
        public sealed class CancelledSaleLineInput
        {
            public string ProductId { get; set; }
            public long LocalProductId { get; set; }
            public string StockCode { get; set; }
            public string Barcode { get; set; }
            public string ProductName { get; set; }
            public decimal Quantity { get; set; }
            public decimal UnitPrice { get; set; }
            public decimal Discount { get; set; }
            public decimal LineTotal { get; set; }
            public decimal VatRate { get; set; }
            public decimal VatAmount { get; set; }
        }

        /// <summary>
        /// Header input; a default CancelledAt is replaced by DateTime.Now, BasketNo below 1 is
        /// stored as 1, and Lines must contain at least one non-null entry for anything to be
        /// saved.
        /// </summary>
        public sealed class CancelledSaleHeaderInput
        {
            public string IdempotencyKey { get; set; }
            public DateTime CancelledAt { get; set; }
            public int BasketNo { get; set; }
            public string CashierName { get; set; }
            public string PersonnelCloudId { get; set; }
            public long? CustomerId { get; set; }
            public string CustomerName { get; set; }
            public decimal GrossTotal { get; set; }
            public decimal DiscountTotal { get; set; }
            public decimal VatTotal { get; set; }
            public decimal NetTotal { get; set; }
            public long? ShiftId { get; set; }
            public string Reason { get; set; }
            public string Source { get; set; }
            public List<CancelledSaleLineInput> Lines { get; set; }
        }

        /// <summary>
        /// Reuses the caller's command by overwriting CommandText for each statement, so the caller
        /// owns and disposes both command and connection; IF NOT EXISTS makes every call
        /// repeatable, and a null command does nothing.
        /// </summary>
        public static void EnsureSchema(SqliteCommand cmd)
        {
            if (cmd == null)
                return;
            // CancelledSaleId is UNIQUE so the lines table can reference it as a foreign key
            // parent; the UNIQUE IdempotencyKey is what turns a concurrent duplicate insert into a
            // constraint error.
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS CancelledSales (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    CancelledSaleId TEXT NOT NULL UNIQUE,
    IdempotencyKey TEXT NOT NULL UNIQUE,
    CancelledAt TEXT NOT NULL,
    BasketNo INTEGER NOT NULL DEFAULT 1,
    CashierName TEXT NULL,
    PersonnelCloudId TEXT NULL,
    CustomerId INTEGER NULL,
    CustomerName TEXT NULL,
    GrossTotal REAL NOT NULL DEFAULT 0,
    DiscountTotal REAL NOT NULL DEFAULT 0,
    VatTotal REAL NOT NULL DEFAULT 0,
    NetTotal REAL NOT NULL DEFAULT 0,
    ShiftId INTEGER NULL,
    Reason TEXT NOT NULL,
    Source TEXT NOT NULL,
    CreatedAt TEXT NOT NULL
);";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_CancelledSales_CancelledAt ON CancelledSales(CancelledAt);";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_CancelledSales_ShiftId ON CancelledSales(ShiftId);";
            cmd.ExecuteNonQuery();

            // Lines point to the header by its text id, and SQLite enforces this reference only on
            // connections where foreign_keys is switched on.
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS CancelledSaleLines (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    CancelledSaleId TEXT NOT NULL,
    LineNo INTEGER NOT NULL,
    ProductId TEXT NULL,
    LocalProductId INTEGER NULL,
    StockCode TEXT NULL,
    Barcode TEXT NULL,
    ProductName TEXT NOT NULL,
    Quantity REAL NOT NULL,
    UnitPrice REAL NOT NULL,
    Discount REAL NOT NULL DEFAULT 0,
    LineTotal REAL NOT NULL,
    VatRate REAL NOT NULL DEFAULT 0,
    VatAmount REAL NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL,
    FOREIGN KEY (CancelledSaleId) REFERENCES CancelledSales(CancelledSaleId)
);";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_CancelledSaleLines_CancelledSaleId ON CancelledSaleLines(CancelledSaleId);";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Standalone form that opens its own connection and disposes it and the command when done.
        /// </summary>
        public static void EnsureSchema()
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var cmd = conn.CreateCommand())
                EnsureSchema(cmd);
        }

        /// <summary>
        /// Produces 32 lowercase hex digits without hyphens; reusing one key for every save attempt
        /// of the same cancellation is what lets a retry be recognised as a duplicate.
        /// </summary>
        public static string NewIdempotencyKey()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Returns true when the cancellation was written or its key was already present, and false
        /// with errorMessage set for empty input, a missing key, no writable lines or any other
        /// exception.
        /// </summary>
        public static bool TryPersistCartClearCancellation(CancelledSaleHeaderInput input, out string errorMessage)
        {
            errorMessage = null;
            // Null input, null Lines or an empty list fail before any database work, and the audit
            // line then carries no id.
            if (input == null || input.Lines == null || input.Lines.Count == 0)
            {
                errorMessage = "İptal edilecek sepet satırı yok.";
                LogAudit("FAIL_EMPTY", null, input, errorMessage);
                return false;
            }

            // Trimming means "abc" and " abc " count as the same key, both when checked and when
            // stored.
            var idemKey = (input.IdempotencyKey ?? string.Empty).Trim();
            if (idemKey.Length == 0)
            {
                errorMessage = "Idempotency anahtarı eksik.";
                LogAudit("FAIL_KEY", null, input, errorMessage);
                return false;
            }

            // A fresh id is made on every attempt; when the key turns out to exist already, this
            // id is discarded and the stored one is logged instead.
            var cancelledSaleId = Guid.NewGuid().ToString("N");
            // One formatted timestamp serves as CancelledAt and as CreatedAt for the header and
            // every line, so all rows of one cancellation share it.
            var cancelledAt = PosReportDataService.FormatSaleDateTime(
                input.CancelledAt == default ? DateTime.Now : input.CancelledAt);
            var reason = string.IsNullOrWhiteSpace(input.Reason) ? ReasonCartCleared : input.Reason.Trim();
            var source = string.IsNullOrWhiteSpace(input.Source) ? SourceFastSale : input.Source.Trim();

            try
            {
                using (var conn = LocalDbContext.CreateOpenConnection())
                {
                    // Foreign key enforcement in SQLite is per connection and off by default, so
                    // it is switched on here before any insert.
                    using (var pragma = conn.CreateCommand())
                    {
                        pragma.CommandText = "PRAGMA foreign_keys = ON;";
                        pragma.ExecuteNonQuery();
                    }

                    // Schema creation runs outside the transaction on the same connection, so the
                    // tables exist before the duplicate check queries them.
                    using (var schemaCmd = conn.CreateCommand())
                        EnsureSchema(schemaCmd);

                    using (var tx = conn.BeginTransaction())
                    {
                        // The duplicate check runs inside the transaction; on a hit the empty
                        // transaction is committed and the call reports success.
                        using (var dupCmd = conn.CreateCommand())
                        {
                            dupCmd.Transaction = tx;
                            dupCmd.CommandText = "SELECT CancelledSaleId FROM CancelledSales WHERE IdempotencyKey = @Key LIMIT 1;";
                            dupCmd.Parameters.AddWithValue("@Key", idemKey);
                            var existing = dupCmd.ExecuteScalar();
                            if (existing != null && existing != DBNull.Value)
                            {
                                tx.Commit();
                                LogAudit("IDEMPOTENT", Convert.ToString(existing), input, null);
                                return true;
                            }
                        }

                        using (var headerCmd = conn.CreateCommand())
                        {
                            headerCmd.Transaction = tx;
                            headerCmd.CommandText = @"
INSERT INTO CancelledSales
(CancelledSaleId, IdempotencyKey, CancelledAt, BasketNo, CashierName, PersonnelCloudId,
 CustomerId, CustomerName, GrossTotal, DiscountTotal, VatTotal, NetTotal, ShiftId, Reason, Source, CreatedAt)
VALUES
(@CancelledSaleId, @IdempotencyKey, @CancelledAt, @BasketNo, @CashierName, @PersonnelCloudId,
 @CustomerId, @CustomerName, @GrossTotal, @DiscountTotal, @VatTotal, @NetTotal, @ShiftId, @Reason, @Source, @CreatedAt);";
                            headerCmd.Parameters.AddWithValue("@CancelledSaleId", cancelledSaleId);
                            headerCmd.Parameters.AddWithValue("@IdempotencyKey", idemKey);
                            headerCmd.Parameters.AddWithValue("@CancelledAt", cancelledAt);
                            // Basket numbers below 1 are raised to 1, so 0 or -3 are stored as 1.
                            headerCmd.Parameters.AddWithValue("@BasketNo", Math.Max(1, input.BasketNo));
                            headerCmd.Parameters.AddWithValue("@CashierName", NullIfEmpty(input.CashierName));
                            headerCmd.Parameters.AddWithValue("@PersonnelCloudId", NullIfEmpty(input.PersonnelCloudId));
                            headerCmd.Parameters.AddWithValue("@CustomerId", input.CustomerId.HasValue ? (object)input.CustomerId.Value : DBNull.Value);
                            headerCmd.Parameters.AddWithValue("@CustomerName", NullIfEmpty(input.CustomerName));
                            // Totals are converted from decimal to double because the columns are
                            // REAL, which can introduce tiny rounding differences.
                            headerCmd.Parameters.AddWithValue("@GrossTotal", (double)input.GrossTotal);
                            headerCmd.Parameters.AddWithValue("@DiscountTotal", (double)input.DiscountTotal);
                            headerCmd.Parameters.AddWithValue("@VatTotal", (double)input.VatTotal);
                            headerCmd.Parameters.AddWithValue("@NetTotal", (double)input.NetTotal);
                            headerCmd.Parameters.AddWithValue("@ShiftId", input.ShiftId.HasValue ? (object)input.ShiftId.Value : DBNull.Value);
                            headerCmd.Parameters.AddWithValue("@Reason", reason);
                            headerCmd.Parameters.AddWithValue("@Source", source);
                            headerCmd.Parameters.AddWithValue("@CreatedAt", cancelledAt);
                            headerCmd.ExecuteNonQuery();
                        }

                        // lineNo counts only non-null lines, so numbering has no gaps: lines [A,
                        // null, B] are stored as LineNo 1 and 2.
                        var lineNo = 0;
                        for (var i = 0; i < input.Lines.Count; i++)
                        {
                            var line = input.Lines[i];
                            if (line == null)
                                continue;
                            lineNo++;
                            using (var lineCmd = conn.CreateCommand())
                            {
                                lineCmd.Transaction = tx;
                                lineCmd.CommandText = @"
INSERT INTO CancelledSaleLines
(CancelledSaleId, LineNo, ProductId, LocalProductId, StockCode, Barcode, ProductName,
 Quantity, UnitPrice, Discount, LineTotal, VatRate, VatAmount, CreatedAt)
VALUES
(@CancelledSaleId, @LineNo, @ProductId, @LocalProductId, @StockCode, @Barcode, @ProductName,
 @Quantity, @UnitPrice, @Discount, @LineTotal, @VatRate, @VatAmount, @CreatedAt);";
                                lineCmd.Parameters.AddWithValue("@CancelledSaleId", cancelledSaleId);
                                lineCmd.Parameters.AddWithValue("@LineNo", lineNo);
                                lineCmd.Parameters.AddWithValue("@ProductId", NullIfEmpty(line.ProductId));
                                lineCmd.Parameters.AddWithValue(
                                    "@LocalProductId",
                                    line.LocalProductId > 0 ? (object)line.LocalProductId : DBNull.Value);
                                lineCmd.Parameters.AddWithValue("@StockCode", NullIfEmpty(line.StockCode));
                                lineCmd.Parameters.AddWithValue("@Barcode", NullIfEmpty(line.Barcode));
                                // ProductName is NOT NULL in the table, so a blank name is stored
                                // as a dash placeholder rather than NULL.
                                lineCmd.Parameters.AddWithValue(
                                    "@ProductName",
                                    string.IsNullOrWhiteSpace(line.ProductName) ? "—" : line.ProductName.Trim());
                                lineCmd.Parameters.AddWithValue("@Quantity", (double)line.Quantity);
                                lineCmd.Parameters.AddWithValue("@UnitPrice", (double)line.UnitPrice);
                                lineCmd.Parameters.AddWithValue("@Discount", (double)line.Discount);
                                lineCmd.Parameters.AddWithValue("@LineTotal", (double)line.LineTotal);
                                lineCmd.Parameters.AddWithValue("@VatRate", (double)line.VatRate);
                                lineCmd.Parameters.AddWithValue("@VatAmount", (double)line.VatAmount);
                                lineCmd.Parameters.AddWithValue("@CreatedAt", cancelledAt);
                                lineCmd.ExecuteNonQuery();
                            }
                        }

                        // When every line was null, the header insert is rolled back so no header
                        // is kept without lines.
                        if (lineNo == 0)
                        {
                            tx.Rollback();
                            errorMessage = "İptal satırı yazılamadı.";
                            LogAudit("FAIL_NO_LINES", cancelledSaleId, input, errorMessage);
                            return false;
                        }

                        tx.Commit();
                        LogAudit("CREATED", cancelledSaleId, input, null);
                        return true;
                    }
                }
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
            {
                LogAudit("IDEMPOTENT_RACE", cancelledSaleId, input, ex.Message);
                return true;
            }
            catch (Exception ex)
            {
                // Any other failure returns false with the exception message, and the uncommitted
                // transaction is discarded when it is disposed.
                errorMessage = ex.Message;
                LogAudit("FAIL_EX", cancelledSaleId, input, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Blank strings become DBNull so the column holds NULL rather than an empty string; other
        /// values are stored trimmed.
        /// </summary>
        private static object NullIfEmpty(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        }

        /// <summary>
        /// Builds one audit line from whatever input is available, tolerating null input or null
        /// Lines, which occur on the empty-input failure path.
        /// </summary>
        private static void LogAudit(string eventName, string cancelledSaleId, CancelledSaleHeaderInput input, string error)
        {
            try
            {
                // Log folder is BrilaTro\logs under local application data; CreateDirectory does
                // nothing when it already exists.
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro",
                    "logs");
                Directory.CreateDirectory(dir);
                var lineCount = input != null && input.Lines != null ? input.Lines.Count : 0;
                var net = input != null ? input.NetTotal : 0m;
                var reason = input != null ? input.Reason : null;
                // Invariant culture keeps the decimal point fixed, so a net of 12.5 prints as
                // 12.50; the timestamp uses round-trip format, and null id, reason, shift or error
                // print as empty text.
                var line = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:o}\t{1}\tId={2}\tLines={3}\tNet={4:0.00}\tReason={5}\tShift={6}\tErr={7}",
                    DateTime.Now,
                    eventName,
                    cancelledSaleId,
                    lineCount,
                    net,
                    reason,
                    input != null ? input.ShiftId : null,
                    error);
                // Each event is appended to cancelled-sales.log followed by a newline, giving one
                // event per line.
                SafeFileLogger.AppendText(
                    Path.Combine(dir, "cancelled-sales.log"),
                    line + Environment.NewLine);
            }
            catch
            {
                // yoksay
            }
        }
    }

    /// <summary>
    /// Holds the outcome of a shift close followed by a reopen: the summary, the shift that was
    /// closed and the shift that replaced it.
    /// </summary>
    public sealed class PosShiftCloseAndReopenResult
    {
        public BrilaTro.Models.PosShiftSummary Summary { get; set; }

        public BrilaTro.Models.PosShift ClosedShift { get; set; }

        public BrilaTro.Models.PosShift NewShift { get; set; }
    }
}
