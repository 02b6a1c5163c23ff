/*
 * Records a day-end close as a row in the local SQLite table PosDayEndReports and feeds that row
 * into the report sync queue under the DayEnd type. SaveAndEnqueue inserts the row with a snapshot
 * from PosZReportService and queues it only when the snapshot passes
 * ReportSyncRules.SnapshotIsValid and a device code is known. The sender then calls
 * TryLoadSyncPayload to build the JSON body of a still-unsynced row, and MarkSynced after a
 * successful send. EnqueueLegacyUnsynced sweeps all unsynced rows and lets
 * ReportSyncRules.DecideLegacy choose to skip a row, queue it, or stamp the current device code on
 * it before queuing. SaveAndEnqueue, TryLoadSyncPayload and EnqueueLegacyUnsynced run EnsureSchema
 * first; MarkSynced does not.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using BrilaTro.Data;

namespace BrilaTro.Services
{
    /// <summary>
    /// Gün sonu kayıtları — cloud sync kuyruğuna gerçek device_code ile alınır.
    /// </summary>
    public static class PosDayEndReportService
    {
        /// <summary>
        /// Deserialization target that pulls only the Nakit and Kart totals out of a snapshot;
        /// Json.NET ignores the snapshot's other keys, and a missing key leaves its total at 0.
        /// </summary>
        private sealed class SnapshotTotals
        {
            public decimal Nakit { get; set; }
            public decimal Kart { get; set; }
        }

        /// <summary>
        /// Body sent to the cloud; with no serializer settings passed, the property names appear as
        /// JSON keys exactly as written.
        /// </summary>
        private sealed class DayEndCloudPayload
        {
            public long LocalDayEndId { get; set; }
            public string PeriodStart { get; set; }
            public string PeriodEnd { get; set; }
            public string ClosedAt { get; set; }
            public string ClosedBy { get; set; }
            public decimal Nakit { get; set; }
            public decimal Kart { get; set; }
            public string SnapshotJson { get; set; }
        }

        /// <summary>
        /// Opens its own connection and delegates to the command overload; both statements use IF
        /// NOT EXISTS, so calling this on every entry point is repeatable.
        /// </summary>
        public static void EnsureSchema()
        {
            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                    EnsureSchema(cmd);
            }
        }

        /// <summary>
        /// Lets a caller that already holds a command reuse it; CommandText is overwritten, so
        /// whatever the command held before is replaced.
        /// </summary>
        internal static void EnsureSchema(SqliteCommand cmd)
        {
            // Synced defaults to 0 so a new row counts as pending; DeviceCode is nullable so rows
            // saved without a known device stay NULL.
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS PosDayEndReports (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    PeriodStart TEXT NOT NULL,
    PeriodEnd TEXT NOT NULL,
    ClosedAt TEXT NOT NULL,
    ClosedBy TEXT NOT NULL,
    CreatedAt TEXT NOT NULL,
    SnapshotJson TEXT,
    Synced INTEGER NOT NULL DEFAULT 0,
    DeviceCode TEXT
);";
            cmd.ExecuteNonQuery();

            cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_PosDayEndReports_ClosedAt ON PosDayEndReports(ClosedAt DESC);";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the new row id whether or not it was queued; a skipped queue shows only in the
        /// sync log.
        /// </summary>
        public static long SaveAndEnqueue(string closedBy, PosReportDateRange range, string deviceCode)
        {
            EnsureSchema();
            // A null range falls back to today's range.
            if (range == null)
                range = PosReportDataService.GetTodayRange();

            // One timestamp is used for both ClosedAt and CreatedAt, so the two columns always
            // match on insert.
            string now = PosReportDataService.FormatSaleDateTime(DateTime.Now);
            // The snapshot can be null; the row is still saved, with SnapshotJson as NULL.
            string snapshot = PosZReportService.TryBuildDayEndSnapshotJson(range, closedBy);
            // Trimming means a whitespace-only code becomes empty and is then stored as NULL.
            string dev = (deviceCode ?? string.Empty).Trim();
            long id;

            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
INSERT INTO PosDayEndReports (PeriodStart, PeriodEnd, ClosedAt, ClosedBy, CreatedAt, SnapshotJson, Synced, DeviceCode)
VALUES (@PeriodStart, @PeriodEnd, @ClosedAt, @ClosedBy, @CreatedAt, @SnapshotJson, 0, @DeviceCode);";

                cmd.Parameters.AddWithValue("@PeriodStart", PosReportDataService.FormatSaleDateTime(range.Start));
                cmd.Parameters.AddWithValue("@PeriodEnd", PosReportDataService.FormatSaleDateTime(range.End));
                cmd.Parameters.AddWithValue("@ClosedAt", now);
                cmd.Parameters.AddWithValue("@ClosedBy", closedBy ?? string.Empty);
                cmd.Parameters.AddWithValue("@CreatedAt", now);
                cmd.Parameters.AddWithValue("@SnapshotJson", snapshot == null ? (object)DBNull.Value : snapshot);
                cmd.Parameters.AddWithValue("@DeviceCode", dev.Length == 0 ? (object)DBNull.Value : dev);

                cmd.ExecuteNonQuery();
                // Parameters are cleared before the command is reused, and last_insert_rowid is
                // per connection, so it must run on this same connection right after the insert.
                cmd.Parameters.Clear();
                cmd.CommandText = "SELECT last_insert_rowid();";
                id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }

            // The snapshot check comes first, so a row lacking both a snapshot and a device logs
            // only the snapshot message.
            if (!ReportSyncRules.SnapshotIsValid(snapshot))
            {
                SaleSyncLog.Sync("day-end local saved without queue, snapshot missing id="
                    + id.ToString(CultureInfo.InvariantCulture));
                return id;
            }

            if (dev.Length == 0)
            {
                SaleSyncLog.Sync("day-end local saved without queue, device uncertain id="
                    + id.ToString(CultureInfo.InvariantCulture));
                return id;
            }

            // TryEnqueue can still decline, for example when an Upsert for this id already exists
            // in SyncQueue.
            ReportSyncQueue.TryEnqueue(ReportSyncQueue.DayEnd, id, dev);
            return id;
        }

        /// <summary>
        /// Returns false when the row is missing, already synced, or has an invalid snapshot;
        /// jsonBody stays null then, but deviceCode is filled (empty for NULL) as soon as the row
        /// is found.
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
SELECT PeriodStart, PeriodEnd, ClosedAt, ClosedBy, SnapshotJson, IFNULL(DeviceCode, '')
FROM PosDayEndReports
WHERE Id = @Id AND IFNULL(Synced, 0) = 0;";
                cmd.Parameters.AddWithValue("@Id", id);

                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    if (!r.Read())
                        return false;

                    // Column 5 is never NULL here because the query wraps DeviceCode in IFNULL.
                    string snapshot = r.IsDBNull(4) ? null : r.GetString(4);
                    deviceCode = r.IsDBNull(5) ? string.Empty : r.GetString(5);
                    if (!ReportSyncRules.SnapshotIsValid(snapshot))
                        return false;

                    decimal nakit;
                    decimal kart;
                    // Totals are copied out of the snapshot so the receiver gets them without
                    // parsing SnapshotJson, which is still sent whole as an escaped string.
                    ReadTotals(snapshot, out nakit, out kart);

                    // Stored text is parsed and re-formatted as yyyy-MM-ddTHH:mm:ss, so any
                    // fractional seconds or offset in the stored value do not reach the payload.
                    DateTime start = ParseDate(r.GetString(0));
                    // Should PeriodEnd read as NULL, the close time stands in as the period end.
                    DateTime end = r.IsDBNull(1) ? ParseDate(r.GetString(2)) : ParseDate(r.GetString(1));
                    DateTime closed = ParseDate(r.GetString(2));

                    jsonBody = JsonConvert.SerializeObject(new DayEndCloudPayload
                    {
                        LocalDayEndId = id,
                        PeriodStart = start.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                        PeriodEnd = end.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                        ClosedAt = closed.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                        ClosedBy = r.IsDBNull(3) ? string.Empty : r.GetString(3),
                        Nakit = nakit,
                        Kart = kart,
                        SnapshotJson = snapshot
                    });
                    return true;
                }
            }
        }

        /// <summary>
        /// Once Synced is 1, both TryLoadSyncPayload and EnqueueLegacyUnsynced skip the row.
        /// </summary>
        public static void MarkSynced(long id)
        {
            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "UPDATE PosDayEndReports SET Synced = 1 WHERE Id = @Id;";
                cmd.Parameters.AddWithValue("@Id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Buffers one unsynced row so the reader can be closed before per-row updates and enqueues
        /// open their own connections.
        /// </summary>
        private sealed class LegacyRow
        {
            public long Id { get; set; }
            public string Snapshot { get; set; }
            public string DeviceCode { get; set; }
        }

        /// <summary>
        /// Both device arguments go straight to ReportSyncRules.DecideLegacy, which alone picks the
        /// action for each row.
        /// </summary>
        public static void EnqueueLegacyUnsynced(string persistedDeviceBeforeEnsure, string currentSendDevice)
        {
            EnsureSchema();

            List<LegacyRow> rows = new List<LegacyRow>();
            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                // Ordering by Id queues older closes first, matching the CreatedAt order LoadDue
                // uses.
                cmd.CommandText = @"
SELECT Id, SnapshotJson, IFNULL(DeviceCode, '')
FROM PosDayEndReports
WHERE IFNULL(Synced, 0) = 0
ORDER BY Id;";
                using (SqliteDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        rows.Add(new LegacyRow
                        {
                            Id = Convert.ToInt64(r.GetValue(0), CultureInfo.InvariantCulture),
                            Snapshot = r.IsDBNull(1) ? null : r.GetString(1),
                            DeviceCode = r.IsDBNull(2) ? string.Empty : r.GetString(2)
                        });
                    }
            }

            foreach (LegacyRow row in rows)
            {
                ReportSyncRules.LegacyAction action = ReportSyncRules.DecideLegacy(
                    ReportSyncRules.SnapshotIsValid(row.Snapshot),
                    row.DeviceCode,
                    persistedDeviceBeforeEnsure,
                    currentSendDevice);

                if (action == ReportSyncRules.LegacyAction.SkipMissingSnapshot)
                {
                    SaleSyncLog.Sync("day-end legacy skip missing snapshot id="
                        + row.Id.ToString(CultureInfo.InvariantCulture));
                    continue;
                }

                if (action == ReportSyncRules.LegacyAction.SkipUncertainDevice)
                {
                    SaleSyncLog.Sync("day-end legacy skip uncertain device id="
                        + row.Id.ToString(CultureInfo.InvariantCulture));
                    continue;
                }

                if (action == ReportSyncRules.LegacyAction.SkipDeviceMismatch)
                {
                    SaleSyncLog.Sync("day-end legacy skip device mismatch id="
                        + row.Id.ToString(CultureInfo.InvariantCulture));
                    continue;
                }

                // StampAndEnqueue uses the current sending device; any other non-skip action keeps
                // the row's stored code.
                string dev = action == ReportSyncRules.LegacyAction.StampAndEnqueue
                    ? (currentSendDevice ?? string.Empty).Trim()
                    : (row.DeviceCode ?? string.Empty).Trim();

                if (action == ReportSyncRules.LegacyAction.StampAndEnqueue)
                {
                    using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        // The WHERE guard overwrites only a NULL or blank DeviceCode, so a code
                        // already on the row is kept.
                        cmd.CommandText = @"
UPDATE PosDayEndReports
SET DeviceCode = @DeviceCode
WHERE Id = @Id AND (DeviceCode IS NULL OR length(trim(DeviceCode)) = 0);";
                        cmd.Parameters.AddWithValue("@DeviceCode", dev);
                        cmd.Parameters.AddWithValue("@Id", row.Id);
                        cmd.ExecuteNonQuery();
                    }
                }

                // An empty dev makes TryEnqueue return without queuing.
                ReportSyncQueue.TryEnqueue(ReportSyncQueue.DayEnd, row.Id, dev);
            }
        }

        /// <summary>
        /// Leaves both totals at 0 when the snapshot is invalid, deserializes to null, or throws
        /// while parsing.
        /// </summary>
        private static void ReadTotals(string snapshot, out decimal nakit, out decimal kart)
        {
            nakit = 0m;
            kart = 0m;
            if (!ReportSyncRules.SnapshotIsValid(snapshot))
                return;

            try
            {
                SnapshotTotals t = JsonConvert.DeserializeObject<SnapshotTotals>(snapshot);
                if (t == null)
                    return;
                nakit = t.Nakit;
                kart = t.Kart;
            }
            catch
            {
                // Snapshot özetlenemedi; toplamlar 0 kalır.
            }
        }

        /// <summary>
        /// Tries the invariant culture first, then the current culture; blank or unparseable text
        /// gives DateTime.Today, which is local midnight, and a value ending in Z or an offset
        /// comes back converted to local time.
        /// </summary>
        private static DateTime ParseDate(string iso)
        {
            if (string.IsNullOrWhiteSpace(iso))
                return DateTime.Today;

            DateTime dt;
            if (DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                return dt;
            if (!DateTime.TryParse(iso, out dt))
                return DateTime.Today;

            return dt;
        }
    }
}
