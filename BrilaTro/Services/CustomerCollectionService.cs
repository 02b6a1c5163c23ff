/*
 * Records customer collections (payments against a customer's balance) in the local SQLite
 * database and tracks whether each one has reached the cloud. RecordCollection validates the
 * input, then writes the collection row with SyncStatus Pending, applies the amount to the
 * customer balance through CustomerService, and adds a SyncQueue entry keyed by a newly generated
 * collection id, all in one transaction. MarkCollectionSynced and MarkCollectionFailed take that
 * same id and update the collection row and its queue entry together in their own transaction. No
 * in-memory state is shared; every method opens its own connection, and the database is the only
 * link between calls.
 */
using System;
using System.Globalization;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;

namespace BrilaTro.Services
{
    /// <summary>
    /// Stateless static class; callers need no setup beyond a usable LocalDbContext connection.
    /// </summary>
    public static class CustomerCollectionService
    {
        /// <summary>
        /// The collection row, the balance change, and the sync queue entry are written in one
        /// transaction, so either all persist or none do.
        /// </summary>
        public static void RecordCollection(
            int customerId,
            string customerName,
            decimal amount,
            string paymentType,
            long? shiftId,
            string collectedBy,
            string? huginStatus = null,
            string? huginDocumentId = null,
            string? huginReceiptNo = null)
        {
            // Checks run before any database work; a suspended firm, a non-positive customer id or
            // a non-positive amount throw.
            if (FirmSuspensionService.IsSuspended)
                throw new InvalidOperationException("Firma pasif durumdadır. Uygulamanız kilitlenmiştir. Lütfen yetkili ile görüşün.");
            if (customerId <= 0)
                throw new InvalidOperationException("Geçersiz müşteri.");
            if (amount <= 0m)
                throw new InvalidOperationException("Tahsilat tutarı sıfırdan büyük olmalıdır.");

            // CollectedAt and CreatedAt use local wall-clock time, while queue timestamps use UTC
            // round-trip format.
            DateTime now = DateTime.Now;
            // InvariantCulture keeps digits and separators fixed whatever the machine culture, and
            // the zero-padded year-first layout makes text order match time order for ORDER BY
            // CollectedAt.
            string nowSql = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            string nowUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            // The "N" format gives 32 hex digits without hyphens; this one value is the row key,
            // the SyncQueue EntityId and the document number the ledger shows for the collection.
            string collId = Guid.NewGuid().ToString("N");
            // A blank payment type is stored as Cash.
            string pt = string.IsNullOrWhiteSpace(paymentType) ? "Cash" : paymentType.Trim();

            // The connection, transaction and commands are disposed in reverse order; disposing
            // the transaction before Commit rolls back every write made so far.
            using (SqliteConnection cn = LocalDbContext.CreateOpenConnection())
            {
                using (SqliteTransaction tx = cn.BeginTransaction())
                {
                    using (SqliteCommand cmd = cn.CreateCommand())
                    {
                        // Microsoft.Data.Sqlite requires a command to carry the active transaction
                        // explicitly, otherwise executing it throws while the transaction is open.
                        cmd.Transaction = tx;
                        cmd.CommandText = @"
INSERT INTO CustomerCollections (
    CollectionId, CustomerId, CustomerName, Amount, PaymentType,
    CollectedAt, ShiftId, CollectedBy, CreatedAt, SyncStatus,
    HuginChargeAccountStatus, HuginChargeAccountDocumentId, HuginChargeAccountReceiptNo)
VALUES (
    @CollectionId, @CustomerId, @CustomerName, @Amount, @PaymentType,
    @CollectedAt, @ShiftId, @CollectedBy, @CreatedAt, 'Pending',
    @HuginStatus, @HuginDocumentId, @HuginReceiptNo);";
                        cmd.Parameters.AddWithValue("@CollectionId", collId);
                        cmd.Parameters.AddWithValue("@CustomerId", customerId);
                        // A null name is stored as an empty string, not NULL; collectedBy below is
                        // handled the same way.
                        cmd.Parameters.AddWithValue("@CustomerName", customerName ?? string.Empty);
                        // Stored as double, matching how the ledger reads it back.
                        cmd.Parameters.AddWithValue("@Amount", (double)amount);
                        cmd.Parameters.AddWithValue("@PaymentType", pt);
                        cmd.Parameters.AddWithValue("@CollectedAt", nowSql);
                        // AddWithValue cannot take a C# null, so a missing shift becomes DBNull
                        // and the column is stored as NULL.
                        cmd.Parameters.AddWithValue("@ShiftId", shiftId.HasValue ? (object)shiftId.Value : DBNull.Value);
                        cmd.Parameters.AddWithValue("@CollectedBy", collectedBy ?? string.Empty);
                        cmd.Parameters.AddWithValue("@CreatedAt", nowSql);
                        // Blank Hugin values are stored as NULL and others are trimmed, so " X "
                        // is saved as "X"; the same rule holds for the document id and receipt
                        // number.
                        cmd.Parameters.AddWithValue(
                            "@HuginStatus",
                            string.IsNullOrWhiteSpace(huginStatus) ? (object)DBNull.Value : huginStatus.Trim());
                        cmd.Parameters.AddWithValue(
                            "@HuginDocumentId",
                            string.IsNullOrWhiteSpace(huginDocumentId) ? (object)DBNull.Value : huginDocumentId.Trim());
                        cmd.Parameters.AddWithValue(
                            "@HuginReceiptNo",
                            string.IsNullOrWhiteSpace(huginReceiptNo) ? (object)DBNull.Value : huginReceiptNo.Trim());
                        // If this insert fails, the exception leaves the using blocks without
                        // Commit, so nothing from this call persists.
                        cmd.ExecuteNonQuery();
                    }

                    // Runs on the same connection and transaction so the balance update rolls back
                    // with the insert.
                    CustomerService.ApplyCollectionAmount(cn, tx, customerId, amount);

                    // Tahsilatı senkron kuyruğuna ekle
                    using (SqliteCommand qcmd = cn.CreateCommand())
                    {
                        qcmd.Transaction = tx;
                        // The queue row carries no payload and no sale id; it refers to the
                        // collection only through EntityType and EntityId, starts at RetryCount 0,
                        // and uses the same UTC value for CreatedAt and UpdatedAt.
                        qcmd.CommandText = @"
INSERT INTO SyncQueue (LocalSaleId, EntityType, EntityId, Action, PayloadJson, Status, RetryCount, CreatedAt, UpdatedAt)
VALUES (NULL, 'CustomerCollection', @EntityId, 'Upsert', NULL, 'Pending', 0, @Now, @Now);";
                        qcmd.Parameters.AddWithValue("@EntityId", collId);
                        qcmd.Parameters.AddWithValue("@Now", nowUtc);
                        qcmd.ExecuteNonQuery();
                    }

                    // Müşteri henüz bulutta eşlenmemişse müşteri senkronu kuyruğa alınır
                    string? cloudCariId = null;
                    using (SqliteCommand ccmd = cn.CreateCommand())
                    {
                        ccmd.Transaction = tx;
                        // ExecuteScalar yields null when no customer row matches and DBNull when
                        // CloudCariId is NULL; the "as string" cast turns both into null, so
                        // either case queues a customer sync.
                        ccmd.CommandText = "SELECT CloudCariId FROM Customers WHERE Id=@Id LIMIT 1;";
                        ccmd.Parameters.AddWithValue("@Id", customerId);
                        // Read inside the transaction so it sees the same state as the writes
                        // above.
                        cloudCariId = ccmd.ExecuteScalar() as string;
                    }

                    // From here the collection, balance change and queue entry are durable
                    // together.
                    tx.Commit();

                    // Enqueued after commit, outside the transaction, so a failure here cannot
                    // undo the recorded collection.
                    if (string.IsNullOrWhiteSpace(cloudCariId))
                        CustomerService.EnqueueCustomerSync(customerId);
                }
            }
        }

        /// <summary>Bulut onayı sonrası tahsilatı ve kuyruk kaydını senkronlanmış işaretler.</summary>
        public static void MarkCollectionSynced(string collectionId, string cloudPaymentId)
        {
            // A blank id is ignored without error.
            if (string.IsNullOrWhiteSpace(collectionId)) return;
            // Used only for the queue entry's UpdatedAt; the collection row gets no timestamp on
            // sync.
            string nowUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            using (SqliteConnection cn = LocalDbContext.CreateOpenConnection())
            {
                using (SqliteTransaction tx = cn.BeginTransaction())
                {
                    using (SqliteCommand cmd = cn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // An id that matches no row updates nothing and raises no error; a null
                        // cloud id is stored as an empty string.
                        cmd.CommandText = @"
UPDATE CustomerCollections
SET SyncStatus = 'Synced',
    CloudPaymentId = @CloudPaymentId
WHERE CollectionId = @CollectionId;";
                        cmd.Parameters.AddWithValue("@CloudPaymentId", cloudPaymentId ?? string.Empty);
                        cmd.Parameters.AddWithValue("@CollectionId", collectionId);
                        cmd.ExecuteNonQuery();
                    }

                    using (SqliteCommand qcmd = cn.CreateCommand())
                    {
                        qcmd.Transaction = tx;
                        // Only Pending or Failed entries change, so an entry already marked Synced
                        // keeps its original UpdatedAt.
                        qcmd.CommandText = @"
UPDATE SyncQueue
SET Status = 'Synced', LastError = NULL, UpdatedAt = @Now
WHERE EntityType = 'CustomerCollection' AND EntityId = @EntityId AND Status IN ('Pending','Failed');";
                        qcmd.Parameters.AddWithValue("@EntityId", collectionId);
                        qcmd.Parameters.AddWithValue("@Now", nowUtc);
                        qcmd.ExecuteNonQuery();
                    }

                    // Both updates commit together, so the row and its queue entry never disagree
                    // after this call.
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Marks the collection row Failed and records the error, a higher retry count and the next
        /// retry time on its queue entry, both in one transaction; a blank id returns without
        /// touching the database.
        /// </summary>
        public static void MarkCollectionFailed(string collectionId, string error)
        {
            if (string.IsNullOrWhiteSpace(collectionId)) return;
            // One UtcNow is captured so UpdatedAt and NextRetryAt are exactly two minutes apart,
            // e.g. a failure at 10:00:00 UTC sets NextRetryAt to 10:02:00 UTC.
            DateTime now = DateTime.UtcNow;
            string nowUtc = now.ToString("o", CultureInfo.InvariantCulture);
            // Retry is scheduled a fixed two minutes ahead; RetryCount grows on each failure with
            // no backoff here.
            string nextRetry = now.AddMinutes(2).ToString("o", CultureInfo.InvariantCulture);
            string shortErr = string.IsNullOrWhiteSpace(error) ? "Sync failed." : error.Trim();
            // Error text is capped at 1500 characters before storage; a blank error becomes a
            // generic message.
            if (shortErr.Length > 1500) shortErr = shortErr.Substring(0, 1500);

            using (SqliteConnection cn = LocalDbContext.CreateOpenConnection())
            {
                using (SqliteTransaction tx = cn.BeginTransaction())
                {
                    using (SqliteCommand cmd = cn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = @"
UPDATE CustomerCollections
SET SyncStatus = 'Failed'
WHERE CollectionId = @CollectionId;";
                        cmd.Parameters.AddWithValue("@CollectionId", collectionId);
                        cmd.ExecuteNonQuery();
                    }

                    using (SqliteCommand qcmd = cn.CreateCommand())
                    {
                        qcmd.Transaction = tx;
                        // IFNULL treats a NULL count as 0, so NULL becomes 1 and 3 becomes 4; the
                        // status filter leaves an entry already Synced unchanged.
                        qcmd.CommandText = @"
UPDATE SyncQueue
SET Status = 'Failed',
    RetryCount = IFNULL(RetryCount,0) + 1,
    LastError = @LastError,
    UpdatedAt = @UpdatedAt,
    NextRetryAt = @NextRetryAt
WHERE EntityType = 'CustomerCollection' AND EntityId = @EntityId AND Status IN ('Pending','Failed');";
                        qcmd.Parameters.AddWithValue("@EntityId", collectionId);
                        qcmd.Parameters.AddWithValue("@LastError", shortErr);
                        qcmd.Parameters.AddWithValue("@UpdatedAt", nowUtc);
                        qcmd.Parameters.AddWithValue("@NextRetryAt", nextRetry);
                        qcmd.ExecuteNonQuery();
                    }

                    // Committing here makes the Failed status and the queue retry data visible
                    // together.
                    tx.Commit();
                }
            }
        }
    }
}
