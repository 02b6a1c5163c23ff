/*
 * Stores report sync jobs in the shared SyncQueue table, with the device code to send under kept
 * as plain text in PayloadJson. TryEnqueue adds at most one Upsert per entity type and id, LoadDue
 * returns the next due batch for one type, and after each send attempt the caller marks the row
 * Synced, Failed with a retry delay, or device-blocked. Rows blocked for a device mismatch drop
 * out of LoadDue and CountDue through their LastError prefix and a far-future NextRetryAt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;

namespace BrilaTro.Services
{
    /// <summary>
    /// Z raporu / gün sonu SyncQueue kuyrukları. Gerçek device_code ile kuyruklanır.
    /// </summary>
    public static class ReportSyncQueue
    {
        /// <summary>
        /// Values stored in EntityType; CountDue names these two plus 'Shift' as literals in its
        /// SQL.
        /// </summary>
        public const string ZReport = "ZReport";
        public const string DayEnd = "DayEnd";

        /// <summary>
        /// Returns silently on a non-positive id, a blank type or a blank device code.
        /// </summary>
        public static void TryEnqueue(string entityType, long localId, string deviceCode)
        {
            if (localId <= 0 || string.IsNullOrWhiteSpace(entityType) || string.IsNullOrWhiteSpace(deviceCode))
                return;

            string utc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            string entityId = localId.ToString(CultureInfo.InvariantCulture);
            string dev = deviceCode.Trim();

            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            {
                // The duplicate check ignores Status, so an Upsert that is already Synced still
                // prevents queuing the same id again.
                int pending = conn.ExecuteScalar<int>(@"
SELECT COUNT(1) FROM SyncQueue
WHERE EntityType = @Type AND EntityId = @EntityId AND Action = 'Upsert';", new { Type = entityType, EntityId = entityId });
                if (pending > 0)
                    return;

                // PayloadJson holds the bare trimmed device code, not JSON; LoadDue hands it back
                // as Item.DeviceCode. Timestamps use the round-trip "o" format in UTC, which sorts
                // as text in time order, as the NextRetryAt comparison needs.
                conn.Execute(@"
INSERT INTO SyncQueue (LocalSaleId, EntityType, EntityId, Action, PayloadJson, Status, RetryCount, LastError, CreatedAt, UpdatedAt, NextRetryAt)
VALUES (NULL, @Type, @EntityId, 'Upsert', @Payload, 'Pending', 0, NULL, @Now, @Now, NULL);",
                    new { Type = entityType, EntityId = entityId, Payload = dev, Now = utc });
            }

            SaleSyncLog.Sync("report queued type=" + entityType + " id=" + entityId);
        }

        private sealed class QueueRow
        {
            public long Id { get; set; }
            public string EntityId { get; set; }
            public int RetryCount { get; set; }
            public string PayloadJson { get; set; }
        }

        /// <summary>
        /// What callers receive per due job; QueueId goes back to the Mark methods and RetryCount
        /// to MarkFailed.
        /// </summary>
        public sealed class Item
        {
            public long QueueId { get; set; }
            public long LocalId { get; set; }
            public int RetryCount { get; set; }
            public string DeviceCode { get; set; }
        }

        /// <summary>
        /// Picks Pending or Failed Upserts whose retry time is empty or already passed and that are
        /// not device-blocked, oldest first, at most 40 per call.
        /// </summary>
        public static List<Item> LoadDue(string entityType, DateTime utcNow)
        {
            string nowIso = utcNow.ToString("o", CultureInfo.InvariantCulture);

            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            {
                IEnumerable<QueueRow> rows = conn.Query<QueueRow>(
                    @"
SELECT Id, EntityId, RetryCount, PayloadJson
FROM SyncQueue
WHERE EntityType = @Type
  AND Action = 'Upsert'
  AND Status IN ('Pending', 'Failed')
  AND (NextRetryAt IS NULL OR NextRetryAt = '' OR NextRetryAt <= @NowIso)
  AND IFNULL(LastError, '') NOT LIKE 'DEVICE_CODE_MISMATCH%'
ORDER BY CreatedAt, Id
LIMIT 40;",
                    new { Type = entityType, NowIso = nowIso });

                List<Item> list = new List<Item>();
                foreach (QueueRow r in rows)
                {
                    long localId;
                    // A non-numeric or non-positive EntityId is skipped without changing its row,
                    // so it is selected again on every call.
                    if (!long.TryParse(r.EntityId, NumberStyles.Integer, CultureInfo.InvariantCulture, out localId) || localId <= 0)
                        continue;
                    list.Add(new Item
                    {
                        QueueId = r.Id,
                        LocalId = localId,
                        RetryCount = r.RetryCount,
                        DeviceCode = r.PayloadJson ?? string.Empty
                    });
                }

                return list;
            }
        }

        /// <summary>
        /// Uses the same due rules as LoadDue across Shift, ZReport and DayEnd, without the 40-row
        /// limit; any exception counts as 0.
        /// </summary>
        public static int CountDue(DateTime utcNow)
        {
            try
            {
                string nowIso = utcNow.ToString("o", CultureInfo.InvariantCulture);
                using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
                    return conn.ExecuteScalar<int>(@"
SELECT COUNT(1)
FROM SyncQueue
WHERE EntityType IN ('Shift', 'ZReport', 'DayEnd')
  AND Action = 'Upsert'
  AND Status IN ('Pending', 'Failed')
  AND (NextRetryAt IS NULL OR NextRetryAt = '' OR NextRetryAt <= @NowIso)
  AND IFNULL(LastError, '') NOT LIKE 'DEVICE_CODE_MISMATCH%';",
                        new { NowIso = nowIso });
            }
            catch
            {
                return 0;
            }
        }

        public static void MarkSynced(long queueId)
        {
            string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
                conn.Execute(
                    @"
UPDATE SyncQueue
SET Status = 'Synced', LastError = NULL, NextRetryAt = NULL, UpdatedAt = @Now
WHERE Id = @Id;",
                    new { Id = queueId, Now = now });
        }

        /// <summary>
        /// retryCount is the count read in LoadDue; the stored count becomes retryCount + 1, which
        /// also feeds the wait, so 2 stores 3 and waits ComputeRetryWaitMinutes(error, 3) minutes.
        /// </summary>
        public static void MarkFailed(long queueId, int retryCount, string error)
        {
            DateTime utcNow = DateTime.UtcNow;
            string now = utcNow.ToString("o", CultureInfo.InvariantCulture);
            int nextRetry = retryCount + 1;
            int waitMinutes = PosSyncRetryPolicy.ComputeRetryWaitMinutes(error, nextRetry);
            string next = utcNow.AddMinutes(waitMinutes).ToString("o", CultureInfo.InvariantCulture);
            // A blank error is stored as "Sync failed." and longer messages are cut to 1500
            // characters.
            string msg = string.IsNullOrWhiteSpace(error) ? "Sync failed." : error.Trim();
            if (msg.Length > 1500)
                msg = msg.Substring(0, 1500);

            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
                conn.Execute(
                    @"
UPDATE SyncQueue
SET Status = 'Failed', RetryCount = @RetryCount, LastError = @LastError, UpdatedAt = @Now, NextRetryAt = @Next
WHERE Id = @Id;",
                    new { Id = queueId, RetryCount = nextRetry, LastError = msg, Now = now, Next = next });
        }

        /// <summary>
        /// Leaves RetryCount unchanged; the DEVICE_CODE_MISMATCH prefix and the far-future
        /// NextRetryAt both keep the row out of LoadDue and CountDue.
        /// </summary>
        public static void MarkDeviceBlocked(long queueId, string storedDeviceCode, string currentDeviceCode)
        {
            string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            string msg = "DEVICE_CODE_MISMATCH stored=" + (storedDeviceCode ?? string.Empty).Trim()
                + " current=" + (currentDeviceCode ?? string.Empty).Trim();
            if (msg.Length > 1500)
                msg = msg.Substring(0, 1500);

            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
                conn.Execute(
                    @"
UPDATE SyncQueue
SET Status = 'Failed', LastError = @LastError, UpdatedAt = @Now, NextRetryAt = '9999-12-31T00:00:00.0000000Z'
WHERE Id = @Id;",
                    new { Id = queueId, LastError = msg, Now = now });

            SaleSyncLog.Sync("report blocked " + msg);
        }
    }
}
