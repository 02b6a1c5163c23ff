/*
 * Manages point-of-sale shifts in a local SQLite database: it creates the shift table, opens and
 * closes shifts, totals the sales linked to a shift, and queues shift changes for sync. Each
 * public read or write first runs EnsureSchema, which creates the PosShifts table and indexes and
 * adds a ShiftId column to LocalSales, then works on its own short-lived connection. Opening and
 * closing run under one static lock, and a partial unique index lets at most one row have Status
 * 'Open'. After each successful open or close, the shift row is re-read and passed to
 * TryEnqueueShiftSync, which adds or reuses a SyncQueue entry. Report ranges and sale timestamps
 * come from PosReportDataService, so shift times share its local-time string format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    public static class PosShiftService
    {
        /// <summary>
        /// Serialises open, close and check-then-open sequences between threads of this process;
        /// the partial unique index on Status is the rule the database itself enforces across
        /// connections.
        /// </summary>
        private static readonly object _shiftLock = new object();
        /// <summary>Mağaza yönetimi vardiya modunu açmış mı? (Varsayılan: kapalı)</summary>
        public static bool IsShiftModeEnabled()
        {
            // Reads the stored setting on every call through a new settings service, so a change
            // takes effect on the next check; a missing value counts as off.
            return new AppSettingsService().GetBool("PosShiftModeEnabled", false);
        }

        /// <summary>Açık vardiya yoksa otomatik bir tane açar.</summary>
        public static PosShift EnsureOpenShiftForSale(string openedBy, out bool justOpened)
        {
            // Holding the lock across the lookup and the open keeps two threads from both seeing
            // no shift and both opening one; OpenShift takes the same lock again, which C# lock
            // allows on the same thread.
            lock (_shiftLock)
            {
                var existing = GetOpenShift();
                if (existing != null)
                {
                    justOpened = false;
                    return existing;
                }

                // justOpened tells the caller that this sale created the shift, with an opening
                // cash of zero.
                justOpened = true;
                return OpenShift(openedBy, 0m);
            }
        }

        public static PosReportDateRange GetReportRangeForShift(PosShift shift)
        {
            // With no shift, the report falls back to today's range rather than failing.
            if (shift == null)
                return PosReportDataService.GetTodayRange();

            // For an open shift ClosedAt is null and is passed on as null, leaving the end of the
            // range to PosReportDataService.
            return PosReportDataService.ForShift(shift.OpenedAt, shift.ClosedAt, shift.Id);
        }

        /// <summary>Açık vardiya varsa vardiyanın aralığı; yoksa bugünün aralığı.</summary>
        public static PosReportDateRange GetReportRangeForOpenShiftOrToday()
        {
            var open = GetOpenShift();
            if (open == null)
                return PosReportDataService.GetTodayRange();

            // Reuses the per-shift path, so an open shift's range is built from its OpenedAt and a
            // null ClosedAt.
            return GetReportRangeForShift(open);
        }

        /// <summary>
        /// Idempotent, because every statement is IF NOT EXISTS or guarded by a column check, so
        /// callers run it before each query without tracking whether the schema is ready.
        /// </summary>
        public static void EnsureSchema()
        {
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA foreign_keys = ON;";
                    cmd.ExecuteNonQuery();
                    EnsureSchema(cmd);
                }
            }
        }

        /// <summary>PRAGMA foreign_keys ayarlanmış açık bağlantı üzerinde tablo + ShiftId migrasyonu.</summary>
        internal static void EnsureSchema(SqliteCommand cmd)
        {
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS PosShifts (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    ShiftCode TEXT NOT NULL UNIQUE,
    OpenedAt TEXT NOT NULL,
    ClosedAt TEXT NULL,
    OpenedBy TEXT NOT NULL,
    ClosedBy TEXT NULL,
    OpeningCash REAL NOT NULL DEFAULT 0,
    Status TEXT NOT NULL DEFAULT 'Open',
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);";
            cmd.ExecuteNonQuery();

            cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_PosShifts_OpenedAt ON PosShifts(OpenedAt DESC);";
            cmd.ExecuteNonQuery();

            cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_PosShifts_Status ON PosShifts(Status);";
            cmd.ExecuteNonQuery();

            try
            {
                // A partial unique index on Status over only the 'Open' rows allows at most one
                // open shift. If existing data already holds two open rows, building the index
                // fails and the empty catch lets the rest of the migration continue without it.
                cmd.CommandText = "CREATE UNIQUE INDEX IF NOT EXISTS UX_PosShifts_OneOpen ON PosShifts(Status) WHERE Status = 'Open';";
                cmd.ExecuteNonQuery();
            }
            catch
            {
            }

            cmd.CommandText = @"SELECT COUNT(*) FROM pragma_table_info('LocalSales') WHERE name = 'ShiftId';";
            var hasShiftId = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
            if (!hasShiftId)
            {
                // The column is nullable so that sales recorded before this migration, or outside
                // any shift, keep a null ShiftId.
                cmd.CommandText = "ALTER TABLE LocalSales ADD COLUMN ShiftId INTEGER NULL;";
                cmd.ExecuteNonQuery();
            }

            cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_LocalSales_ShiftId ON LocalSales(ShiftId);";
            cmd.ExecuteNonQuery();
        }

        public static PosShift GetOpenShift()
        {
            EnsureSchema();
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    // Filters on the stored Status text only; if several rows are open, the
                    // highest Id, the one inserted last, wins.
                    cmd.CommandText = @"
SELECT Id, ShiftCode, OpenedAt, ClosedAt, OpenedBy, ClosedBy, OpeningCash, Status
FROM PosShifts
WHERE Status = 'Open'
ORDER BY Id DESC
LIMIT 1;";
                    using (var reader = cmd.ExecuteReader())
                    {
                        // Returns null when no shift is open, which callers use to mean "no shift"
                        // rather than as an error.
                        return reader.Read() ? ReadShift(reader) : null;
                    }
                }
            }
        }

        public static long? GetOpenShiftId()
        {
            var shift = GetOpenShift();
            return shift?.Id;
        }

        /// <summary>Satış/fiş kaydı için mağaza ayarlarından bağımsız açık vardiya zorunluluğu.</summary>
        public static bool TryGetRequiredOpenShift(out PosShift shift)
        {
            shift = GetOpenShift();
            // An Id of zero or less is treated as no usable shift, the same as a null result.
            if (shift == null || shift.Id <= 0)
                return false;

            // The query already filters on 'Open'; this check and the ClosedAt check below reject
            // a row whose fields disagree, such as one still marked open that has a close time.
            if (!string.Equals(shift.Status, "Open", StringComparison.OrdinalIgnoreCase))
                return false;

            if (shift.ClosedAt.HasValue)
                return false;

            return true;
        }

        /// <summary>
        /// Throws InvalidOperationException when a shift is already open. Otherwise it inserts the
        /// row and returns it re-read from the database, which is null if that read finds nothing.
        /// </summary>
        public static PosShift OpenShift(string openedBy, decimal openingCash = 0m)
        {
            lock (_shiftLock)
            {
                EnsureSchema();

                // Checks for an open shift under the lock so that the usual case gets a clear
                // error before any insert is tried.
                if (GetOpenShift() != null)
                    throw new InvalidOperationException("Bu kasa için zaten açık bir vardiya bulunmaktadır.");

                var now = DateTime.Now;
                var nowStr = PosReportDataService.FormatSaleDateTime(now);
                // The code is built before the insert and depends on the rows already saved, so it
                // runs inside the same lock as the insert.
                var shiftCode = GenerateShiftCode(now);

                long newId;
                using (var conn = LocalDbContext.CreateOpenConnection())
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        // Insert and id lookup run as one command, and last_insert_rowid returns
                        // the new Id on this same connection.
                        cmd.CommandText = @"
INSERT INTO PosShifts (ShiftCode, OpenedAt, OpenedBy, OpeningCash, Status, CreatedAt, UpdatedAt)
VALUES (@ShiftCode, @OpenedAt, @OpenedBy, @OpeningCash, 'Open', @CreatedAt, @UpdatedAt);
SELECT last_insert_rowid();";
                        cmd.Parameters.AddWithValue("@ShiftCode", shiftCode);
                        cmd.Parameters.AddWithValue("@OpenedAt", nowStr);
                        cmd.Parameters.AddWithValue("@OpenedBy", openedBy ?? string.Empty);
                        // The column is REAL, so the decimal is stored as a double.
                        cmd.Parameters.AddWithValue("@OpeningCash", (double)openingCash);
                        cmd.Parameters.AddWithValue("@CreatedAt", nowStr);
                        cmd.Parameters.AddWithValue("@UpdatedAt", nowStr);

                        try
                        {
                            newId = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                        }
                        catch (SqliteException)
                        {
                            throw new InvalidOperationException("Bu kasa için zaten açık bir vardiya bulunmaktadır.");
                        }
                    }
                }

                // Re-reads the row so the queued sync and the caller see the stored values,
                // including the parsed OpenedAt.
                var opened = GetShift(newId);
                if (opened == null)
                    SaleSyncLog.Sync($"SHIFT QUEUED failed after OpenShift id={newId.ToString(CultureInfo.InvariantCulture)} GetShift=null");
                else
                    TryEnqueueShiftSync(opened);

                return opened;
            }
        }

        /// <summary>
        /// Builds a three-line header: shift code, cashier (the opener) and opening time; a null
        /// shift gives an empty string.
        /// </summary>
        public static string FormatShiftHeadline(PosShift shift)
        {
            if (shift == null)
                return string.Empty;

            return shift.ShiftCode + Environment.NewLine +
                   "Kasiyer: " + (shift.OpenedBy ?? string.Empty) + Environment.NewLine +
                   "Açılış: " + shift.OpenedAt.ToString("dd.MM.yyyy HH:mm");
        }

        /// <summary>
        /// Computes the totals first and then marks the row closed. It throws
        /// InvalidOperationException when the shift does not exist or is no longer open.
        /// </summary>
        public static PosShiftSummary CloseShift(long shiftId, string closedBy)
        {
            lock (_shiftLock)
            {
                EnsureSchema();
                var shift = GetShift(shiftId);
                if (shift == null)
                    throw new InvalidOperationException("Vardiya bulunamadı.");
                if (!string.Equals(shift.Status, "Open", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Bu vardiya zaten kapalı.");

                // Totals are taken before the row is closed; the sales themselves are linked
                // through ShiftId, so closing does not change which sales are counted.
                var summary = GetShiftSummary(shiftId);
                var closedAtStr = PosReportDataService.FormatSaleDateTime(DateTime.Now);

                using (var conn = LocalDbContext.CreateOpenConnection())
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        // The Status = 'Open' condition makes the update a compare-and-set, so
                        // only one of two overlapping close calls changes the row.
                        cmd.CommandText = @"
UPDATE PosShifts
SET ClosedAt = @ClosedAt, ClosedBy = @ClosedBy, Status = 'Closed', UpdatedAt = @UpdatedAt
WHERE Id = @Id AND Status = 'Open';";
                        cmd.Parameters.AddWithValue("@ClosedAt", closedAtStr);
                        cmd.Parameters.AddWithValue("@ClosedBy", closedBy ?? string.Empty);
                        cmd.Parameters.AddWithValue("@UpdatedAt", closedAtStr);
                        cmd.Parameters.AddWithValue("@Id", shiftId);

                        var rows = cmd.ExecuteNonQuery();
                        // Zero updated rows means another close got there first, and this is
                        // reported as already closed.
                        if (rows != 1)
                            throw new InvalidOperationException("Bu vardiya zaten kapalı.");
                    }
                }

                var closed = GetShift(shiftId);
                if (closed == null)
                    SaleSyncLog.Sync($"SHIFT QUEUED failed after CloseShift id={shiftId.ToString(CultureInfo.InvariantCulture)} GetShift=null");
                else
                    TryEnqueueShiftSync(closed);

                // GetShiftSummary reads only sales, so the opening cash is copied in here from the
                // shift row read before the update.
                summary.OpeningCash = shift.OpeningCash;
                return summary;
            }
        }

        /// <summary>
        /// Closes the given shift and then opens a new one for the same operator. A failed close
        /// throws to the caller; a failed reopen is only logged and leaves NewShift null.
        /// </summary>
        public static PosShiftCloseAndReopenResult CloseAndAutoReopenShift(long shiftId, string operatorName)
        {
            lock (_shiftLock)
            {
                // CloseShift and OpenShift take _shiftLock again on this thread, which is allowed,
                // and the outer lock keeps other threads from opening a shift between the two
                // steps.
                var summary = CloseShift(shiftId, operatorName);
                // Read after the close so the result carries the stored ClosedAt and ClosedBy.
                var closedShift = GetShift(shiftId);
                PosShift newShift = null;
                try
                {
                    newShift = OpenShift(operatorName, 0m);
                }
                catch (Exception ex)
                {
                    SaleSyncLog.Sync("Auto OpenShift after close failed: " + ex.Message);
                }

                return new PosShiftCloseAndReopenResult
                {
                    Summary = summary,
                    ClosedShift = closedShift,
                    NewShift = newShift
                };
            }
        }

        /// <summary>
        /// Returns null when no row has that Id.
        /// </summary>
        public static PosShift GetShift(long shiftId)
        {
            EnsureSchema();
            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
SELECT Id, ShiftCode, OpenedAt, ClosedAt, OpenedBy, ClosedBy, OpeningCash, Status
FROM PosShifts
WHERE Id = @Id;";
                    cmd.Parameters.AddWithValue("@Id", shiftId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        return reader.Read() ? ReadShift(reader) : null;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the newest shifts first, at most limit rows, each with its own sales count and
        /// net total.
        /// </summary>
        public static List<PosShiftListRow> ListShifts(int limit = 250)
        {
            EnsureSchema();
            var list = new List<PosShiftListRow>();

            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    // SaleCount counts only non-refund completed sales, while NetTotal adds
                    // completed sales and subtracts refunds: for sales of 100 and 50 and a refund
                    // of 30, SaleCount is 2 and NetTotal is 120. Rows with equal OpenedAt text are
                    // ordered by Id.
                    cmd.CommandText = @"
SELECT s.Id, s.ShiftCode, s.OpenedAt, s.ClosedAt, s.OpenedBy, s.Status,
       (SELECT COUNT(*) FROM LocalSales ls
        WHERE ls.ShiftId = s.Id AND ls.Status = 'Completed'
          AND IFNULL(ls.PaymentType, '') <> 'Refund') AS SaleCount,
       (SELECT COALESCE(SUM(CASE
            WHEN IFNULL(ls.PaymentType, '') = 'Refund' THEN -ls.NetTotal
            ELSE ls.NetTotal END), 0)
        FROM LocalSales ls
        WHERE ls.ShiftId = s.Id AND ls.Status = 'Completed') AS NetTotal
FROM PosShifts s
ORDER BY s.OpenedAt DESC, s.Id DESC
LIMIT @Limit;";
                    cmd.Parameters.AddWithValue("@Limit", limit);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new PosShiftListRow
                            {
                                Id = Convert.ToInt64(reader["Id"], CultureInfo.InvariantCulture),
                                ShiftCode = Convert.ToString(reader["ShiftCode"]) ?? string.Empty,
                                OpenedAt = ParseDbDateTime(reader["OpenedAt"]),
                                ClosedAt = reader["ClosedAt"] == DBNull.Value ? (DateTime?)null : ParseDbDateTime(reader["ClosedAt"]),
                                OpenedBy = Convert.ToString(reader["OpenedBy"]) ?? string.Empty,
                                Status = Convert.ToString(reader["Status"]) ?? string.Empty,
                                SaleCount = Convert.ToInt32(reader["SaleCount"], CultureInfo.InvariantCulture),
                                NetTotal = Convert.ToDecimal(reader["NetTotal"], CultureInfo.InvariantCulture)
                            });
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Builds the totals from three queries on one command: sales, refunds, then a split by
        /// payment method. Parameters are cleared and added again before each query.
        /// </summary>
        public static PosShiftSummary GetShiftSummary(long shiftId)
        {
            EnsureSchema();
            var summary = new PosShiftSummary();

            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    // A NULL PaymentType counts as a sale because IFNULL turns it into an empty
                    // string; COALESCE makes a shift with no sales give 0 instead of NULL.
                    cmd.CommandText = @"
SELECT COUNT(*), COALESCE(SUM(NetTotal), 0)
FROM LocalSales
WHERE ShiftId = @ShiftId AND Status = 'Completed'
  AND IFNULL(PaymentType, '') <> 'Refund';";
                    cmd.Parameters.AddWithValue("@ShiftId", shiftId);
                    var saleSum = 0m;
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            summary.SaleCount = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
                            saleSum = Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture);
                        }
                    }

                    cmd.Parameters.Clear();
                    cmd.CommandText = @"
SELECT COALESCE(SUM(NetTotal), 0)
FROM LocalSales
WHERE ShiftId = @ShiftId AND Status = 'Completed'
  AND PaymentType = 'Refund';";
                    cmd.Parameters.AddWithValue("@ShiftId", shiftId);
                    var refundTotal = cmd.ExecuteScalar();
                    summary.RefundTotal = refundTotal == null || refundTotal == DBNull.Value
                        ? 0m
                        : Convert.ToDecimal(refundTotal, CultureInfo.InvariantCulture);
                    // Refund amounts are taken as positive values and subtracted: sales of 150 and
                    // refunds of 30 give a NetTotal of 120.
                    summary.NetTotal = saleSum - summary.RefundTotal;

                    cmd.Parameters.Clear();
                    // Sums the individual payment rows of each non-refund sale, grouped by method,
                    // so a sale split between cash and card adds to both buckets.
                    cmd.CommandText = @"
SELECT p.PaymentType, COALESCE(SUM(p.Amount), 0)
FROM LocalSalePayments p
INNER JOIN LocalSales s ON s.LocalSaleId = p.LocalSaleId
WHERE s.ShiftId = @ShiftId AND s.Status = 'Completed'
  AND IFNULL(s.PaymentType, '') <> 'Refund'
GROUP BY p.PaymentType;";
                    cmd.Parameters.AddWithValue("@ShiftId", shiftId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var type = Convert.ToString(reader.GetValue(0)) ?? string.Empty;
                            var amount = Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture);
                            // Cash, Card and Credit are matched ignoring case; any other method,
                            // including an empty one, goes to OtherTotal.
                            if (string.Equals(type, "Cash", StringComparison.OrdinalIgnoreCase))
                                summary.CashTotal += amount;
                            else if (string.Equals(type, "Card", StringComparison.OrdinalIgnoreCase))
                                summary.CardTotal += amount;
                            else if (string.Equals(type, "Credit", StringComparison.OrdinalIgnoreCase))
                                summary.CreditTotal += amount;
                            else
                                summary.OtherTotal += amount;
                        }
                    }
                }
            }

            return summary;
        }

        public static List<PosShiftSaleRow> GetShiftSales(long shiftId)
        {
            EnsureSchema();
            var rows = new List<PosShiftSaleRow>();

            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    // Lists every completed sale of the shift, refunds included, in SaleDate
                    // order, with NetTotal as stored and not negated for refunds.
                    cmd.CommandText = @"
SELECT LocalDocumentNo, SaleDate, PaymentType, CustomerName, NetTotal
FROM LocalSales
WHERE ShiftId = @ShiftId AND Status = 'Completed'
ORDER BY SaleDate ASC;";
                    cmd.Parameters.AddWithValue("@ShiftId", shiftId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            rows.Add(new PosShiftSaleRow
                            {
                                LocalDocumentNo = Convert.ToString(reader["LocalDocumentNo"]) ?? string.Empty,
                                SaleDate = ParseDbDateTime(reader["SaleDate"]),
                                PaymentType = Convert.ToString(reader["PaymentType"]) ?? string.Empty,
                                CustomerName = Convert.ToString(reader["CustomerName"]) ?? string.Empty,
                                NetTotal = Convert.ToDecimal(reader["NetTotal"], CultureInfo.InvariantCulture)
                            });
                        }
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// When the shift has no ClosedAt yet, the current time is shown as the close time, so a
        /// summary can be previewed before closing.
        /// </summary>
        public static string FormatCloseSummary(PosShift shift, PosShiftSummary summary)
        {
            var closedAt = shift.ClosedAt.HasValue
                ? shift.ClosedAt.Value.ToString("dd.MM.yyyy HH:mm")
                : DateTime.Now.ToString("dd.MM.yyyy HH:mm");

            return
                "Vardiya: " + shift.ShiftCode + Environment.NewLine +
                "Açılış: " + shift.OpenedAt.ToString("dd.MM.yyyy HH:mm") + " — " + shift.OpenedBy + Environment.NewLine +
                "Kapanış: " + closedAt + Environment.NewLine + Environment.NewLine +
                "Satış adedi: " + summary.SaleCount.ToString(CultureInfo.InvariantCulture) + Environment.NewLine +
                "Nakit: ₺" + summary.CashTotal.ToString("N2") + Environment.NewLine +
                "Kredi kartı: ₺" + summary.CardTotal.ToString("N2") + Environment.NewLine +
                "Veresiye: ₺" + summary.CreditTotal.ToString("N2") +
                (summary.OtherTotal > 0 ? Environment.NewLine + "Diğer: ₺" + summary.OtherTotal.ToString("N2") : string.Empty) + Environment.NewLine +
                "İade: ₺" + summary.RefundTotal.ToString("N2") + Environment.NewLine +
                "Net toplam: ₺" + summary.NetTotal.ToString("N2");
        }

        /// <summary>
        /// Codes take the form VRD-yyyyMMdd-NNNN and number from 1 each day: if the day's highest
        /// code ends in 0007, the next is 0008, and with none yet it is 0001.
        /// </summary>
        private static string GenerateShiftCode(DateTime now)
        {
            var datePart = now.ToString("yyyyMMdd");
            var prefix = "VRD-" + datePart + "-";
            var seq = 0;

            using (var conn = LocalDbContext.CreateOpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    // Picks the highest code with today's prefix; sorting the text works because
                    // the sequence is zero-padded to four digits.
                    cmd.CommandText = @"
SELECT ShiftCode FROM PosShifts
WHERE ShiftCode LIKE @Prefix || '%'
ORDER BY ShiftCode DESC LIMIT 1;";
                    cmd.Parameters.AddWithValue("@Prefix", prefix);
                    var last = cmd.ExecuteScalar() as string;
                    if (!string.IsNullOrWhiteSpace(last) && last.Length >= 4)
                    {
                        // Only the last four characters are read as the sequence; if they do not
                        // parse, the count starts over at 1.
                        var tail = last.Substring(last.Length - 4);
                        if (int.TryParse(tail, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                            seq = parsed;
                    }
                }
            }

            return prefix + (seq + 1).ToString("D4", CultureInfo.InvariantCulture);
        }

        /// <summary>Kuyrukta olmayan tarihsel vardiyaları SyncQueue'ya düşürür.</summary>
        internal static int EnqueueUnsyncedHistoricalShifts()
        {
            EnsureSchema();
            var ids = new List<long>();

            try
            {
                using (var conn = LocalDbContext.CreateOpenConnection())
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        // EntityId is compared as text on both sides, so an id stored as a number
                        // or as a string matches the shift the same way.
                        cmd.CommandText = @"
SELECT s.Id
FROM PosShifts s
WHERE NOT EXISTS (
    SELECT 1 FROM SyncQueue q
    WHERE q.EntityType = 'Shift'
      AND CAST(q.EntityId AS TEXT) = CAST(s.Id AS TEXT)
)
ORDER BY s.Id;";
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                                ids.Add(Convert.ToInt64(reader["Id"], CultureInfo.InvariantCulture));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SaleSyncLog.Sync("SHIFT BACKFILL scan failed error=" + ex.Message);
                return 0;
            }

            var queued = 0;
            foreach (var id in ids)
            {
                // Each shift is re-read one by one, so a row deleted after the scan is logged and
                // skipped.
                var shift = GetShift(id);
                if (shift == null)
                {
                    SaleSyncLog.Sync("SHIFT BACKFILL skip missing id=" + id.ToString(CultureInfo.InvariantCulture));
                    continue;
                }

                if (TryEnqueueShiftSync(shift))
                    queued++;
            }

            SaleSyncLog.Sync("SHIFT BACKFILL scanned=" + ids.Count.ToString(CultureInfo.InvariantCulture) + " queued=" + queued.ToString(CultureInfo.InvariantCulture));
            return queued;
        }

        /// <summary>
        /// Returns true when a queue entry was reset or added. It never throws: an invalid shift or
        /// any database error is logged and gives false.
        /// </summary>
        internal static bool TryEnqueueShiftSync(PosShift shift)
        {
            if (shift == null || shift.Id <= 0)
            {
                SaleSyncLog.Sync("SHIFT QUEUED skipped invalid shift");
                return false;
            }

            try
            {
                // Queue timestamps are UTC round-trip ISO 8601 strings, while shift times are
                // stored in local time.
                var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                var entityId = shift.Id.ToString(CultureInfo.InvariantCulture);

                using (var conn = LocalDbContext.CreateOpenConnection())
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        // An entry that is still Pending or Failed is reset to Pending with no
                        // retry delay or error, so repeated opens and closes of one shift do not
                        // pile up rows.
                        cmd.CommandText = @"
UPDATE SyncQueue
SET Status = 'Pending', NextRetryAt = NULL, LastError = NULL, UpdatedAt = @Now
WHERE EntityType = 'Shift' AND EntityId = @EntityId AND Status IN ('Pending','Failed');";
                        cmd.Parameters.AddWithValue("@Now", now);
                        cmd.Parameters.AddWithValue("@EntityId", entityId);

                        if (cmd.ExecuteNonQuery() > 0)
                        {
                            SaleSyncLog.Sync($"SHIFT QUEUED reuse Pending/Failed id={entityId} code={shift.ShiftCode} status={shift.Status}");
                            return true;
                        }

                        cmd.Parameters.Clear();
                        // When no Pending or Failed entry exists, including when all earlier
                        // entries have another status, a new Pending Upsert is added with no
                        // payload.
                        cmd.CommandText = @"
INSERT INTO SyncQueue (LocalSaleId, EntityType, EntityId, Action, PayloadJson, Status, RetryCount, LastError, CreatedAt, UpdatedAt, NextRetryAt)
VALUES (NULL, 'Shift', @EntityId, 'Upsert', NULL, 'Pending', 0, NULL, @Now, @Now, NULL);";
                        cmd.Parameters.AddWithValue("@EntityId", entityId);
                        cmd.Parameters.AddWithValue("@Now", now);
                        cmd.ExecuteNonQuery();
                        SaleSyncLog.Sync($"SHIFT QUEUED insert id={entityId} code={shift.ShiftCode} status={shift.Status}");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                SaleSyncLog.Sync($"SHIFT QUEUED failed id={shift.Id.ToString(CultureInfo.InvariantCulture)} code={shift.ShiftCode} error={ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Expects the column set used by GetOpenShift and GetShift. A NULL ClosedBy reads as an
        /// empty string because Convert.ToString of DBNull gives "".
        /// </summary>
        private static PosShift ReadShift(SqliteDataReader r)
        {
            return new PosShift
            {
                Id = Convert.ToInt64(r["Id"], CultureInfo.InvariantCulture),
                ShiftCode = Convert.ToString(r["ShiftCode"]) ?? string.Empty,
                OpenedAt = ParseDbDateTime(r["OpenedAt"]),
                ClosedAt = r["ClosedAt"] == DBNull.Value ? (DateTime?)null : ParseDbDateTime(r["ClosedAt"]),
                OpenedBy = Convert.ToString(r["OpenedBy"]) ?? string.Empty,
                ClosedBy = Convert.ToString(r["ClosedBy"]) ?? string.Empty,
                OpeningCash = Convert.ToDecimal(r["OpeningCash"], CultureInfo.InvariantCulture),
                Status = Convert.ToString(r["Status"]) ?? string.Empty
            };
        }

        /// <summary>
        /// Returns DateTime.MinValue for an empty value or text it cannot parse, and never throws.
        /// </summary>
        private static DateTime ParseDbDateTime(object value)
        {
            var raw = Convert.ToString(value);
            if (string.IsNullOrWhiteSpace(raw))
                return DateTime.MinValue;

            // Turns an ISO value such as yyyy-MM-ddTHH:mm:ss into the space-separated form, so the
            // exact parse below also accepts it.
            raw = raw.Replace('T', ' ');
            if (DateTime.TryParseExact(raw, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                return parsed;
            // Fallbacks try the invariant culture first and then the machine culture, for values
            // stored in other formats.
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                return parsed;
            if (DateTime.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.None, out parsed))
                return parsed;

            return DateTime.MinValue;
        }
    }
}
