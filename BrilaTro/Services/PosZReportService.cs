/*
 * Keeps a local SQLite table of Z report closes and feeds them into a report sync flow.
 * GetCurrentPeriodRange derives the open period from the newest row. CloseCurrentPeriod inserts a
 * row with a JSON snapshot built from PosReportDataService totals, and queues it only when both a
 * snapshot and a device code are present. Rows stay Synced = 0 until MarkSynced. Meanwhile
 * TryLoadSyncPayload and LoadPendingSyncPayloads wrap them in a cloud JSON body, with the Nakit
 * and Kart totals read back out of the snapshot. Each public method that touches the table, except
 * MarkSynced, first calls EnsureSchema; LoadPendingSyncPayloads does so through
 * BackfillMissingSnapshots.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using BrilaTro.Data;

namespace BrilaTro.Services
{
    public static class PosZReportService
    {
        /// <summary>
        /// Opens a dedicated connection, turns on foreign key enforcement for it, and runs the
        /// shared DDL. Every call repeats this work, so it is cheap only because each statement is
        /// idempotent.
        /// </summary>
        public static void EnsureSchema()
        {
            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA foreign_keys = ON;";
                cmd.ExecuteNonQuery();

                EnsureSchema(cmd);
            }
        }

        /// <summary>
        /// Runs the DDL on a command the caller supplies. On return, the command's CommandText and
        /// Parameters have been replaced, so a caller must set both again before reusing it.
        /// </summary>
        internal static void EnsureSchema(SqliteCommand cmd)
        {
            // IF NOT EXISTS makes the statement a no-op on an existing table. Only the base
            // columns are declared here, and the later ones are added below so that older
            // databases gain them too.
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS PosZReports (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    ZNo INTEGER NOT NULL,
    PeriodStart TEXT NOT NULL,
    ClosedAt TEXT NOT NULL,
    ClosedBy TEXT NOT NULL,
    CreatedAt TEXT NOT NULL
);";
            cmd.ExecuteNonQuery();

            cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_PosZReports_ClosedAt ON PosZReports(ClosedAt DESC);";
            cmd.ExecuteNonQuery();

            // Each EnsureColumn adds a missing column without touching existing data. Because
            // Synced gets DEFAULT 0, rows created before the column existed read as unsynced and
            // are picked up by EnqueueLegacyUnsynced and LoadPendingSyncPayloads.
            EnsureColumn(cmd, "PeriodEnd", "TEXT");
            EnsureColumn(cmd, "SnapshotJson", "TEXT");
            EnsureColumn(cmd, "Synced", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(cmd, "DeviceCode", "TEXT");
        }

        /// <summary>
        /// Reads only the newest row and writes nothing. Two calls made before a close therefore
        /// return the same Start and ZNo but a later End.
        /// </summary>
        public static PosReportDateRange GetCurrentPeriodRange()
        {
            EnsureSchema();
            DateTime now = DateTime.Now;

            PosZCloseRecord lastZ = GetLastClosed();
            // The first period ever starts at midnight today. After that, each period starts
            // exactly at the end of the previous closed range. For example, a last range ending at
            // 23:10 yesterday and now 09:00 gives a range of 23:10 to 09:00, with ZNo set to the
            // last ZNo + 1.
            DateTime start = lastZ != null ? lastZ.PeriodEnd : now.Date;
            // A stored period end later than now would make Start later than End, so Start is
            // clamped to now and the range is never negative.
            if (start > now)
            {
                start = now;
            }

            return new PosReportDateRange
            {
                Start = start,
                End = now,
                ZNo = lastZ != null ? lastZ.ZNo + 1 : 1,
            };
        }

        /// <summary>
        /// Persists a close and returns the new row Id. The snapshot and all totals are computed
        /// before the insert, and queuing happens only after the row exists, so the queue always
        /// refers to a stored Id.
        /// </summary>
        public static long CloseCurrentPeriod(string closedBy, PosReportDateRange range, string deviceCode)
        {
            EnsureSchema();
            if (range == null)
            {
                // A null range means closing the period as it stands right now, with the ZNo it
                // derives.
                range = GetCurrentPeriodRange();
            }

            // ClosedAt comes from its own DateTime.Now and can differ from range.End. The next
            // period starts at PeriodEnd, not at ClosedAt.
            string closedAt = PosReportDataService.FormatSaleDateTime(DateTime.Now);
            string periodStart = PosReportDataService.FormatSaleDateTime(range.Start);
            string periodEnd = PosReportDataService.FormatSaleDateTime(range.End);
            // A ZNo of zero or less from the caller is replaced by the newest ZNo + 1. For
            // example, with a last ZNo of 41 and range.ZNo of 0, the new row gets 42.
            int zNo = range.ZNo > 0 ? range.ZNo : GetNextZNo();
            // A failed snapshot returns null rather than throwing, so the close is still saved
            // with a NULL SnapshotJson. BackfillMissingSnapshots can fill it in later.
            string snapshotJson = TryBuildSnapshotJson(range, closedBy);
            // The device code is trimmed, and an empty result is stored as NULL. BindQueue then
            // treats that row as having an uncertain device.
            string sendDevice = (deviceCode ?? string.Empty).Trim();

            long id;
            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
INSERT INTO PosZReports (ZNo, PeriodStart, PeriodEnd, ClosedAt, ClosedBy, CreatedAt, SnapshotJson, Synced, DeviceCode)
VALUES (@ZNo, @PeriodStart, @PeriodEnd, @ClosedAt, @ClosedBy, @CreatedAt, @SnapshotJson, 0, @DeviceCode);";
                cmd.Parameters.AddWithValue("@ZNo", zNo);
                cmd.Parameters.AddWithValue("@PeriodStart", periodStart);
                cmd.Parameters.AddWithValue("@PeriodEnd", periodEnd);
                cmd.Parameters.AddWithValue("@ClosedAt", closedAt);
                cmd.Parameters.AddWithValue("@ClosedBy", closedBy ?? string.Empty);
                // CreatedAt and ClosedAt receive the same string.
                cmd.Parameters.AddWithValue("@CreatedAt", closedAt);
                cmd.Parameters.AddWithValue("@SnapshotJson", (object)snapshotJson ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@DeviceCode", sendDevice.Length > 0 ? (object)sendDevice : DBNull.Value);
                cmd.ExecuteNonQuery();

                // The insert parameters are cleared so that the scalar query runs without them.
                cmd.Parameters.Clear();
                cmd.CommandText = "SELECT last_insert_rowid();";
                // last_insert_rowid is tracked per SQLite connection, so it must run on this same
                // connection before it is disposed.
                id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }

            BindQueue("ZReport", id, sendDevice, snapshotJson);
            return id;
        }

        /// <summary>Gün sonu öncesi canlı snapshot (Nakit/Kart).</summary>
        public static string TryBuildDayEndSnapshotJson(PosReportDateRange range, string closedBy)
        {
            // Builds a snapshot with the day-end title and ZNo 0. It does not read or write
            // PosZReports. Any exception, such as an empty report header, yields null.
            try
            {
                return BuildSnapshotJson(range, closedBy, "Gün Sonu", 0);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true with a cloud JSON body only for an existing, still unsynced row whose
        /// snapshot passes ReportSyncRules.SnapshotIsValid. An unknown Id, a synced row or an
        /// invalid snapshot returns false with jsonBody null.
        /// </summary>
        public static bool TryLoadSyncPayload(long id, out string jsonBody, out string deviceCode)
        {
            jsonBody = null;
            deviceCode = null;
            EnsureSchema();

            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
SELECT ZNo, PeriodStart, PeriodEnd, ClosedAt, ClosedBy, SnapshotJson, IFNULL(DeviceCode, '')
FROM PosZReports
WHERE Id = @Id AND IFNULL(Synced, 0) = 0;";
                cmd.Parameters.AddWithValue("@Id", id);

                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return false;
                    }

                    string snapshot = reader.IsDBNull(5) ? null : reader.GetString(5);
                    // deviceCode is assigned before the snapshot check, so a false result can
                    // still carry the row's device code.
                    deviceCode = reader.IsDBNull(6) ? string.Empty : reader.GetString(6);
                    if (!ReportSyncRules.SnapshotIsValid(snapshot))
                    {
                        return false;
                    }

                    // A NULL PeriodEnd falls back to ClosedAt, matching the fallback that
                    // GetLastClosed uses.
                    jsonBody = BuildCloudJson(
                        id,
                        Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture),
                        ParseDate(reader.GetString(1)),
                        reader.IsDBNull(2) ? ParseDate(reader.GetString(3)) : ParseDate(reader.GetString(2)),
                        ParseDate(reader.GetString(3)),
                        reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                        snapshot);
                    return true;
                }
            }
        }

        /// <summary>EnsureSchema/persist ÖNCESİ okunan device ile eşleşen Synced=0 eski Z kayıtları kuyruğa alır.</summary>
        public static void EnqueueLegacyUnsynced(string persistedDeviceBeforeEnsure, string currentSendDevice)
        {
            // Walks every unsynced row in Id order and lets ReportSyncRules.DecideLegacy choose,
            // per row, whether to skip, queue with the stored device, or stamp the current device
            // and queue.
            EnsureSchema();

            // All rows are buffered first, so the reader and its connection are closed before
            // StampDeviceCode opens connections of its own.
            List<LegacyRow> rows = new List<LegacyRow>();
            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
SELECT Id, SnapshotJson, IFNULL(DeviceCode, '')
FROM PosZReports
WHERE IFNULL(Synced, 0) = 0
ORDER BY Id;";
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(new LegacyRow
                        {
                            Id = Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture),
                            Snapshot = reader.IsDBNull(1) ? null : reader.GetString(1),
                            DeviceCode = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                        });
                    }
                }
            }

            foreach (LegacyRow row in rows)
            {
                // The device code read before EnsureSchema ran and the current send device are
                // passed through unchanged. Only the decision's result is used below.
                ReportSyncRules.LegacyAction action = ReportSyncRules.DecideLegacy(
                    ReportSyncRules.SnapshotIsValid(row.Snapshot),
                    row.DeviceCode,
                    persistedDeviceBeforeEnsure,
                    currentSendDevice);

                if (action == ReportSyncRules.LegacyAction.SkipMissingSnapshot)
                {
                    SaleSyncLog.Sync("z-report legacy skip missing snapshot id=" + row.Id.ToString(CultureInfo.InvariantCulture));
                    continue;
                }

                if (action == ReportSyncRules.LegacyAction.SkipUncertainDevice)
                {
                    SaleSyncLog.Sync("z-report legacy skip uncertain device id=" + row.Id.ToString(CultureInfo.InvariantCulture));
                    continue;
                }

                if (action == ReportSyncRules.LegacyAction.SkipDeviceMismatch)
                {
                    SaleSyncLog.Sync("z-report legacy skip device mismatch id=" + row.Id.ToString(CultureInfo.InvariantCulture));
                    continue;
                }

                // Only StampAndEnqueue switches to the current device. Every other non-skip action
                // queues under the row's own trimmed code.
                string queueDevice = action == ReportSyncRules.LegacyAction.StampAndEnqueue
                    ? (currentSendDevice ?? string.Empty).Trim()
                    : (row.DeviceCode ?? string.Empty).Trim();

                if (action == ReportSyncRules.LegacyAction.StampAndEnqueue)
                {
                    // Stamping happens before enqueueing, so the stored DeviceCode matches the
                    // device the row is queued under. StampDeviceCode leaves any non-empty code
                    // untouched.
                    StampDeviceCode(row.Id, queueDevice);
                }

                ReportSyncQueue.TryEnqueue("ZReport", row.Id, queueDevice);
            }
        }

        /// <summary>Eski Z-raporlarda snapshot null kalmis olabilir; eksik olanlari doldurur.</summary>
        public static void BackfillMissingSnapshots()
        {
            // Rebuilds snapshots for rows whose SnapshotJson is NULL or shorter than two
            // characters after trimming. It recomputes them from PosReportDataService for the
            // row's stored period, ignoring the Synced flag.
            EnsureSchema();

            List<PosZPendingRow> rows = new List<PosZPendingRow>();
            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                // A snapshot of exactly two characters is not selected here. It is not loaded by
                // LoadPendingSyncPayloads either, which requires more than two.
                cmd.CommandText = @"
SELECT Id, ZNo, PeriodStart, PeriodEnd, ClosedAt, ClosedBy
FROM PosZReports
WHERE SnapshotJson IS NULL OR length(trim(SnapshotJson)) < 2;";
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(new PosZPendingRow
                        {
                            Id = Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture),
                            ZNo = Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture),
                            PeriodStart = ParseDate(reader.GetString(2)),
                            PeriodEnd = reader.IsDBNull(3) ? ParseDate(reader.GetString(4)) : ParseDate(reader.GetString(3)),
                            ClosedBy = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                        });
                    }
                }
            }

            foreach (PosZPendingRow row in rows)
            {
                // A PeriodEnd equal to default(DateTime) collapses the range to its start.
                DateTime end = row.PeriodEnd == default(DateTime) ? row.PeriodStart : row.PeriodEnd;
                string snapshot = TryBuildSnapshotJson(new PosReportDateRange
                {
                    Start = row.PeriodStart,
                    End = end,
                    ZNo = row.ZNo,
                }, row.ClosedBy);

                // Rows whose snapshot still cannot be built are left as they are and are retried
                // on the next call.
                if (string.IsNullOrWhiteSpace(snapshot))
                {
                    continue;
                }

                using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // The WHERE clause repeats the missing-snapshot test, so a snapshot written in
                    // the meantime is not overwritten. The COALESCE sets PeriodEnd only when it is
                    // NULL or empty, so a legacy row with no end gets the ClosedAt-based end used
                    // above.
                    cmd.CommandText = @"
UPDATE PosZReports
SET SnapshotJson = @SnapshotJson,
    PeriodEnd = COALESCE(NULLIF(PeriodEnd, ''), @PeriodEnd)
WHERE Id = @Id
  AND (SnapshotJson IS NULL OR length(trim(SnapshotJson)) < 2);";
                    cmd.Parameters.AddWithValue("@SnapshotJson", snapshot);
                    cmd.Parameters.AddWithValue("@PeriodEnd", PosReportDataService.FormatSaleDateTime(end));
                    cmd.Parameters.AddWithValue("@Id", row.Id);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Backfills snapshots first, then returns at most 40 unsynced rows, oldest Id first, each
        /// already serialized as a cloud JSON body. Rows stay unsynced until MarkSynced is called
        /// for them, so a repeated call returns them again.
        /// </summary>
        public static List<PendingZReportSync> LoadPendingSyncPayloads()
        {
            BackfillMissingSnapshots();

            List<PendingZReportSync> items = new List<PendingZReportSync>();
            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                // The WHERE filter guarantees that SnapshotJson is non-NULL, which makes the plain
                // GetString below valid.
                cmd.CommandText = @"
SELECT Id, ZNo, PeriodStart, PeriodEnd, ClosedAt, ClosedBy, SnapshotJson
FROM PosZReports
WHERE IFNULL(Synced, 0) = 0
  AND SnapshotJson IS NOT NULL
  AND length(trim(SnapshotJson)) > 2
ORDER BY Id
LIMIT 40;";
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        long id = Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture);
                        int zNo = Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture);
                        DateTime periodStart = ParseDate(reader.GetString(2));
                        DateTime periodEnd = reader.IsDBNull(3) ? ParseDate(reader.GetString(4)) : ParseDate(reader.GetString(3));
                        DateTime closedAt = ParseDate(reader.GetString(4));
                        string closedBy = reader.IsDBNull(5) ? string.Empty : reader.GetString(5);
                        string snapshot = reader.GetString(6);

                        decimal nakit;
                        decimal kart;
                        // Nakit and Kart are taken from the stored snapshot, not recomputed. A
                        // close's totals therefore stay as they were when it was closed or
                        // backfilled.
                        ReadSnapshotTotals(snapshot, out nakit, out kart);

                        ZReportCloudPayload payload = new ZReportCloudPayload
                        {
                            LocalZId = id,
                            ZNo = zNo,
                            PeriodStart = periodStart.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                            PeriodEnd = periodEnd.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                            ClosedAt = closedAt.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                            ClosedBy = closedBy,
                            Nakit = nakit,
                            Kart = kart,
                            SnapshotJson = snapshot,
                        };

                        // JsonBody is the same shape that BuildCloudJson produces for
                        // TryLoadSyncPayload.
                        items.Add(new PendingZReportSync
                        {
                            Id = id,
                            JsonBody = JsonConvert.SerializeObject(payload),
                        });
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Sets Synced = 1 without checking that the row exists, so an unknown Id changes nothing.
        /// A marked row drops out of TryLoadSyncPayload, EnqueueLegacyUnsynced and
        /// LoadPendingSyncPayloads.
        /// </summary>
        public static void MarkSynced(long id)
        {
            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "UPDATE PosZReports SET Synced = 1 WHERE Id = @Id;";
                cmd.Parameters.AddWithValue("@Id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Queues a freshly saved row only when its snapshot passes SnapshotIsValid and its device
        /// code is not blank. Otherwise it just logs the Id, and the row remains Synced = 0 for the
        /// legacy path.
        /// </summary>
        private static void BindQueue(string entityType, long id, string deviceCode, string snapshot)
        {
            if (!ReportSyncRules.SnapshotIsValid(snapshot))
            {
                SaleSyncLog.Sync(entityType + " local saved without queue, snapshot missing id=" + id.ToString(CultureInfo.InvariantCulture));
                return;
            }

            if (string.IsNullOrWhiteSpace(deviceCode))
            {
                SaleSyncLog.Sync(entityType + " local saved without queue, device uncertain id=" + id.ToString(CultureInfo.InvariantCulture));
                return;
            }

            ReportSyncQueue.TryEnqueue(entityType, id, deviceCode);
        }

        /// <summary>
        /// Writes a device code only into a row whose DeviceCode is NULL or blank, so a code
        /// already stored is never replaced.
        /// </summary>
        private static void StampDeviceCode(long id, string deviceCode)
        {
            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
UPDATE PosZReports
SET DeviceCode = @DeviceCode
WHERE Id = @Id AND (DeviceCode IS NULL OR length(trim(DeviceCode)) = 0);";
                cmd.Parameters.AddWithValue("@DeviceCode", deviceCode ?? string.Empty);
                cmd.Parameters.AddWithValue("@Id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Builds the upload body for one row. The dates are written as yyyy-MM-ddTHH:mm:ss in the
        /// invariant culture, and the snapshot is embedded as a string, so Json.NET escapes it
        /// inside the outer object.
        /// </summary>
        private static string BuildCloudJson(
            long id,
            int zNo,
            DateTime periodStart,
            DateTime periodEnd,
            DateTime closedAt,
            string closedBy,
            string snapshot)
        {
            decimal nakit;
            decimal kart;
            ReadSnapshotTotals(snapshot, out nakit, out kart);

            ZReportCloudPayload payload = new ZReportCloudPayload
            {
                LocalZId = id,
                ZNo = zNo,
                PeriodStart = periodStart.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                PeriodEnd = periodEnd.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                ClosedAt = closedAt.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                ClosedBy = closedBy,
                Nakit = nakit,
                Kart = kart,
                SnapshotJson = snapshot,
            };

            return JsonConvert.SerializeObject(payload);
        }

        /// <summary>
        /// Uses the Z report title and the range's ZNo when it is positive, otherwise 0. Any
        /// exception from the data queries or from serialization becomes null.
        /// </summary>
        private static string TryBuildSnapshotJson(PosReportDateRange range, string closedBy)
        {
            try
            {
                return BuildSnapshotJson(
                    range,
                    closedBy,
                    "Z Raporu (Gün Sonu)",
                    range != null && range.ZNo > 0 ? range.ZNo : 0);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gathers the header, payment, department and VAT tables for the range and flattens them
        /// into a ZReportSnapshot JSON string. A missing column or an empty header throws to the
        /// caller.
        /// </summary>
        private static string BuildSnapshotJson(
            PosReportDateRange range,
            string closedBy,
            string reportTitle,
            int zNo)
        {
            DataTable header = PosReportDataService.GetReportHeader(reportTitle, closedBy, range);
            // The Nakit lines come from the Cash and Refund summary, and the Kart lines from Card,
            // Credit and Partial. Nakit and Kart are the rounded sums of those lines.
            List<ZReportAmountLine> cashLines = ReadAmountLines(PosReportDataService.GetPaymentSummary(range, "Cash", "Refund"));
            List<ZReportAmountLine> cardLines = ReadAmountLines(PosReportDataService.GetPaymentSummary(range, "Card", "Credit", "Partial"));
            List<ZReportGroupLine> groupLines = ReadGroupLines(PosReportDataService.GetDepartmentTotals(range));
            List<ZReportVatLine> vatLines = ReadVatLines(PosReportDataService.GetVatTotals(range));

            // The header table must contain at least one row. An empty header makes Rows[0] throw.
            DataRow headerRow = header.Rows[0];
            decimal nakit = SumAmounts(cashLines);
            decimal kart = SumAmounts(cardLines);

            ZReportSnapshot snapshot = new ZReportSnapshot
            {
                ZNo = zNo,
                RaporAdi = Convert.ToString(headerRow["rapor_adi"]) ?? "Z Raporu (Gün Sonu)",
                FirmaAdi = Convert.ToString(headerRow["firma_adi"]) ?? "PelvaZa POS",
                Kullanici = Convert.ToString(headerRow["kullanici"]) ?? string.Empty,
                Bastar = Convert.ToString(headerRow["bastar"]) ?? string.Empty,
                Bittar = Convert.ToString(headerRow["bittar"]) ?? string.Empty,
                Nakit = nakit,
                Kart = kart,
                NakitSatirlar = cashLines,
                KartSatirlar = cardLines,
                Gruplar = groupLines,
                Kdv = vatLines,
            };

            return JsonConvert.SerializeObject(snapshot);
        }

        /// <summary>
        /// Deserializes only enough of the snapshot to read Nakit and Kart. Blank,
        /// null-deserializing or malformed JSON leaves both values at 0 and does not throw.
        /// </summary>
        private static void ReadSnapshotTotals(string snapshot, out decimal nakit, out decimal kart)
        {
            nakit = 0m;
            kart = 0m;

            if (string.IsNullOrWhiteSpace(snapshot))
            {
                return;
            }

            try
            {
                ZReportSnapshot data = JsonConvert.DeserializeObject<ZReportSnapshot>(snapshot);
                if (data == null)
                {
                    return;
                }

                nakit = data.Nakit;
                kart = data.Kart;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rows with a blank aciklama are dropped, and labels are trimmed. A null table gives an
        /// empty list, which sums to 0.
        /// </summary>
        private static List<ZReportAmountLine> ReadAmountLines(DataTable table)
        {
            List<ZReportAmountLine> lines = new List<ZReportAmountLine>();
            if (table == null)
            {
                return lines;
            }

            foreach (DataRow row in table.Rows)
            {
                string aciklama = Convert.ToString(row["aciklama"]);
                if (string.IsNullOrWhiteSpace(aciklama))
                {
                    continue;
                }

                lines.Add(new ZReportAmountLine
                {
                    Aciklama = aciklama.Trim(),
                    Tutar = ToMoney(row["tutar"]),
                });
            }

            return lines;
        }

        /// <summary>
        /// Follows the same skip and trim rules, keyed on the grup column.
        /// </summary>
        private static List<ZReportGroupLine> ReadGroupLines(DataTable table)
        {
            List<ZReportGroupLine> lines = new List<ZReportGroupLine>();
            if (table == null)
            {
                return lines;
            }

            foreach (DataRow row in table.Rows)
            {
                string grup = Convert.ToString(row["grup"]);
                if (string.IsNullOrWhiteSpace(grup))
                {
                    continue;
                }

                lines.Add(new ZReportGroupLine
                {
                    Grup = grup.Trim(),
                    Tutar = ToMoney(row["tutar"]),
                });
            }

            return lines;
        }

        /// <summary>
        /// Each of Matrah, Kdv and Tutar is rounded on its own. Tutar is read from its column, not
        /// computed from the other two.
        /// </summary>
        private static List<ZReportVatLine> ReadVatLines(DataTable table)
        {
            List<ZReportVatLine> lines = new List<ZReportVatLine>();
            if (table == null)
            {
                return lines;
            }

            foreach (DataRow row in table.Rows)
            {
                string aciklama = Convert.ToString(row["aciklama"]);
                if (string.IsNullOrWhiteSpace(aciklama))
                {
                    continue;
                }

                lines.Add(new ZReportVatLine
                {
                    Aciklama = aciklama.Trim(),
                    Matrah = ToMoney(row["matrah"]),
                    Kdv = ToMoney(row["kdv"]),
                    Tutar = ToMoney(row["tutar"]),
                });
            }

            return lines;
        }

        /// <summary>
        /// The lines are already rounded by ToMoney, so the final rounding only guards the sum. For
        /// example, source amounts 10.005 and 4.994 become 10.01 and 4.99, which total 15.00. An
        /// empty or null list gives 0.
        /// </summary>
        private static decimal SumAmounts(List<ZReportAmountLine> lines)
        {
            decimal total = 0m;
            if (lines != null)
            {
                foreach (ZReportAmountLine line in lines)
                {
                    total += line.Tutar;
                }
            }

            return Math.Round(total, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Null and DBNull give 0. Other values convert invariantly, so the string "7.125" becomes
        /// 7.125, and away-from-zero rounding turns that into 7.13, or -7.13 for a negative value.
        /// </summary>
        private static decimal ToMoney(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return 0m;
            }

            decimal amount;
            if (value is double)
            {
                double d = (double)value;
                amount = Convert.ToDecimal(d);
            }
            else if (value is float)
            {
                float f = (float)value;
                amount = Convert.ToDecimal(f);
            }
            else
            {
                amount = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }

            return Math.Round(amount, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Returns 1 for an empty table, otherwise the newest row's ZNo + 1.
        /// </summary>
        private static int GetNextZNo()
        {
            PosZCloseRecord lastZ = GetLastClosed();
            return lastZ == null ? 1 : lastZ.ZNo + 1;
        }

        /// <summary>
        /// Picks the newest row by Id, not by ClosedAt. A NULL or empty PeriodEnd falls back to
        /// ClosedAt, and the method returns null when the table is empty.
        /// </summary>
        private static PosZCloseRecord GetLastClosed()
        {
            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
SELECT ZNo, ClosedAt, COALESCE(NULLIF(PeriodEnd, ''), ClosedAt)
FROM PosZReports
ORDER BY Id DESC
LIMIT 1;";
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return null;
                    }

                    return new PosZCloseRecord
                    {
                        ZNo = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture),
                        ClosedAt = ParseDate(reader.GetString(1)),
                        PeriodEnd = ParseDate(reader.GetString(2)),
                    };
                }
            }
        }

        /// <summary>
        /// Tries the invariant culture first, then the current culture. A blank or unparseable
        /// value becomes today at midnight rather than an error.
        /// </summary>
        private static DateTime ParseDate(string iso)
        {
            if (string.IsNullOrWhiteSpace(iso))
            {
                return DateTime.Today;
            }

            DateTime parsed;
            if (DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            {
                return parsed;
            }

            if (DateTime.TryParse(iso, out parsed))
            {
                return parsed;
            }

            return DateTime.Today;
        }

        /// <summary>
        /// The column name and type are concatenated into the SQL text. The existence check keeps
        /// repeated calls from attempting a duplicate ADD COLUMN.
        /// </summary>
        private static void EnsureColumn(SqliteCommand cmd, string column, string typeDecl)
        {
            if (ColumnExists(cmd, "PosZReports", column))
            {
                return;
            }

            try
            {
                // An error from ALTER TABLE is swallowed, so the schema is simply left as it was.
                cmd.CommandText = "ALTER TABLE PosZReports ADD COLUMN " + column + " " + typeDecl + ";";
                cmd.ExecuteNonQuery();
            }
            catch
            {
            }
        }

        private static bool ColumnExists(SqliteCommand cmd, string table, string column)
        {
            // This clears parameters left on the shared command by earlier use.
            cmd.Parameters.Clear();
            cmd.CommandText = "PRAGMA table_info(" + table + ");";
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    if (string.Equals(
                        Convert.ToString(reader["name"]),
                        column,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Holds the newest close, as read by GetLastClosed, for deriving the next ZNo and period
        /// start.
        /// </summary>
        private sealed class PosZCloseRecord
        {
            public int ZNo { get; set; }

            public DateTime ClosedAt { get; set; }

            public DateTime PeriodEnd { get; set; }
        }

        /// <summary>
        /// Holds one unsynced row buffered by EnqueueLegacyUnsynced, so its connection can close
        /// before any updates run.
        /// </summary>
        private sealed class LegacyRow
        {
            public long Id { get; set; }

            public string Snapshot { get; set; }

            public string DeviceCode { get; set; }
        }

        /// <summary>
        /// Holds a row that lacks a snapshot, along with the period and closer needed to rebuild
        /// it.
        /// </summary>
        private sealed class PosZPendingRow
        {
            public long Id { get; set; }

            public int ZNo { get; set; }

            public DateTime PeriodStart { get; set; }

            public DateTime PeriodEnd { get; set; }

            public string ClosedBy { get; set; }
        }

        /// <summary>
        /// Defines the upload body. Json.NET uses the property names as keys, and SnapshotJson
        /// carries the stored snapshot as a string.
        /// </summary>
        private sealed class ZReportCloudPayload
        {
            public long LocalZId { get; set; }

            public int ZNo { get; set; }

            public string PeriodStart { get; set; }

            public string PeriodEnd { get; set; }

            public string ClosedAt { get; set; }

            public string ClosedBy { get; set; }

            public decimal Nakit { get; set; }

            public decimal Kart { get; set; }

            public string SnapshotJson { get; set; }
        }

        /// <summary>
        /// Defines the stored SnapshotJson shape. ReadSnapshotTotals deserializes the same type and
        /// reads only Nakit and Kart back.
        /// </summary>
        private sealed class ZReportSnapshot
        {
            public int ZNo { get; set; }

            public string RaporAdi { get; set; }

            public string FirmaAdi { get; set; }

            public string Kullanici { get; set; }

            public string Bastar { get; set; }

            public string Bittar { get; set; }

            public decimal Nakit { get; set; }

            public decimal Kart { get; set; }

            public List<ZReportAmountLine> NakitSatirlar { get; set; }

            public List<ZReportAmountLine> KartSatirlar { get; set; }

            public List<ZReportGroupLine> Gruplar { get; set; }

            public List<ZReportVatLine> Kdv { get; set; }
        }
    }

    /// <summary>
    /// Pairs a PosZReports row Id, the value MarkSynced accepts, with that row's serialized upload
    /// body.
    /// </summary>
    public sealed class PendingZReportSync
    {
        public long Id { get; set; }

        public string JsonBody { get; set; }
    }

    /// <summary>
    /// Holds one payment line in a snapshot, with its label trimmed and its amount rounded to two
    /// decimals.
    /// </summary>
    public sealed class ZReportAmountLine
    {
        public string Aciklama { get; set; }

        public decimal Tutar { get; set; }
    }

    public sealed class ZReportGroupLine
    {
        public string Grup { get; set; }

        public decimal Tutar { get; set; }
    }

    /// <summary>
    /// Holds one VAT line. Each of its three amounts is rounded to two decimals independently.
    /// </summary>
    public sealed class ZReportVatLine
    {
        public string Aciklama { get; set; }

        public decimal Matrah { get; set; }

        public decimal Kdv { get; set; }

        public decimal Tutar { get; set; }
    }
}
