/*
 * Manages local SQLite customer (cari) records: it creates and migrates the Customers and
 * CustomerCollections tables, reads customers and recomputes their debt, credit and balance from
 * credit sales and collections, keeps the stored Balance in step inside checkout and collection
 * transactions, and queues customers for cloud sync. Reads go through ReadCustomer, which maps
 * columns by ordinal, and then through ApplyLedgerTotals, which overwrites Debt, Credit and
 * Balance. Insert, update and soft delete first check the reserved cash customer and CariKodu
 * uniqueness. They then call EnqueueCustomerSync, which marks the row Pending and adds a SyncQueue
 * row, and RequestImmediateCloudPush; MarkCustomerSynced later closes the queue rows. EnsureSchema
 * has to run first so that the added columns exist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using BrilaTro.Data;
using BrilaTro.Models;
using Microsoft.Data.Sqlite;

namespace BrilaTro.Services
{
    /// <summary>
    /// Cari (Customer) local veri erişimi — muhasebe eşlemesi için temel sınıf.
    /// </summary>
    public sealed class CustomerService
    {
        /// <summary>
        /// The column order here is the contract ReadCustomer depends on (ordinals 0–18). IFNULL
        /// and CASE turn NULLs left in older rows into the defaults the mapper expects.
        /// </summary>
        private const string CustomerSelectSql = @"
SELECT Id, FullName, Phone, Email, Balance, IsActive, CloudCariId, IFNULL(SyncStatus,'Pending'),
       CariKodu, CariTipi, CustomerGroupId, VergiDairesi, VergiNo, Tckn, Address,
       CASE WHEN IFNULL(IsDeleted,0) <> 0 THEN 1 ELSE 0 END AS IsDeleted,
       IFNULL(OpeningDebt,0) AS OpeningDebt,
       IFNULL(OpeningCredit,0) AS OpeningCredit,
       IFNULL(CloudFinanceSyncedUtc,'') AS CloudFinanceSyncedUtc
FROM Customers";

        /// <summary>
        /// This is idempotent and reuses the single caller-supplied command, overwriting
        /// CommandText at each step. Base tables are created with their first column set, and every
        /// later column is added through EnsureColumn so that existing databases migrate in place.
        /// The unique indexes come last because they need CloudCariId and CariKodu to exist.
        /// </summary>
        public static void EnsureSchema(SqliteCommand cmd)
        {
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS Customers (
    Id INTEGER NOT NULL PRIMARY KEY,
    FullName TEXT NOT NULL,
    Phone TEXT,
    Email TEXT,
    Balance REAL NOT NULL DEFAULT 0,
    IsActive INTEGER NOT NULL DEFAULT 1
);";
            cmd.ExecuteNonQuery();

            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS CustomerCollections (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    CollectionId TEXT NOT NULL UNIQUE,
    CustomerId INTEGER NOT NULL,
    CustomerName TEXT NOT NULL,
    Amount REAL NOT NULL,
    PaymentType TEXT NOT NULL,
    CollectedAt TEXT NOT NULL,
    ShiftId INTEGER NULL,
    CollectedBy TEXT NULL,
    CreatedAt TEXT NOT NULL
);";
            cmd.ExecuteNonQuery();

            // The CustomerId index serves the per-customer SUM queries over CustomerCollections in
            // ApplyLedgerTotals and ReadLedgerSums.
            cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_CustomerCollections_CustomerId ON CustomerCollections(CustomerId);";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_CustomerCollections_CollectedAt ON CustomerCollections(CollectedAt);";
            cmd.ExecuteNonQuery();

            // Each column is added only if absent, so running this on an already migrated database
            // changes nothing. Reads wrap these columns in IFNULL because rows that predate a
            // column may hold NULL.
            EnsureColumn(cmd, "Customers", "CloudCariId", "TEXT");
            EnsureColumn(cmd, "Customers", "SyncStatus", "TEXT DEFAULT 'Pending'");
            EnsureColumn(cmd, "Customers", "CariKodu", "TEXT");
            EnsureColumn(cmd, "Customers", "Address", "TEXT");
            EnsureColumn(cmd, "Customers", "CariTipi", "TEXT");
            EnsureColumn(cmd, "Customers", "CustomerGroupId", "TEXT");
            EnsureColumn(cmd, "Customers", "VergiDairesi", "TEXT");
            EnsureColumn(cmd, "Customers", "VergiNo", "TEXT");
            EnsureColumn(cmd, "Customers", "Tckn", "TEXT");
            // SQLite accepts ADD COLUMN with NOT NULL only when a non-null DEFAULT is given, which
            // is why the flag and opening amounts carry DEFAULT 0.
            EnsureColumn(cmd, "Customers", "IsDeleted", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(cmd, "Customers", "OpeningDebt", "REAL NOT NULL DEFAULT 0");
            EnsureColumn(cmd, "Customers", "OpeningCredit", "REAL NOT NULL DEFAULT 0");
            EnsureColumn(cmd, "Customers", "CloudFinanceSyncedUtc", "TEXT");

            EnsureColumn(cmd, "CustomerCollections", "SyncStatus", "TEXT DEFAULT 'Pending'");
            EnsureColumn(cmd, "CustomerCollections", "CloudPaymentId", "TEXT");
            // This index depends on the CloudPaymentId column added just above. A failure is
            // swallowed so that schema setup still finishes.
            cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_CustomerCollections_CloudPaymentId ON CustomerCollections(CloudPaymentId);";
            try { cmd.ExecuteNonQuery(); } catch { }

            // Hugin charge-account fields on the cash record.
            EnsureColumn(cmd, "CustomerCollections", "HuginChargeAccountStatus", "TEXT");
            EnsureColumn(cmd, "CustomerCollections", "HuginChargeAccountDocumentId", "TEXT");
            EnsureColumn(cmd, "CustomerCollections", "HuginChargeAccountReceiptNo", "TEXT");

            // One local row per cloud cari.
            EnsureCloudCariIdUniqueIndex(cmd);
            // The CariKodu index is created after CloudCariId's, and each is attempted on its own,
            // so a failure in one does not stop the other.
            EnsureCariKoduIndex(cmd);
        }

        /// <summary>
        /// The table, column and type are spliced into the SQL text because DDL identifiers cannot
        /// be bound as parameters. Every caller here passes literals. Any ALTER failure is
        /// swallowed, leaving the column absent.
        /// </summary>
        private static void EnsureColumn(SqliteCommand cmd, string table, string column, string typeDecl)
        {
            if (ColumnExists(cmd, table, column)) return;
            try
            {
                cmd.CommandText = "ALTER TABLE " + table + " ADD COLUMN " + column + " " + typeDecl + ";";
                cmd.ExecuteNonQuery();
            }
            catch
            {
            }
        }

        private static bool ColumnExists(SqliteCommand cmd, string table, string column)
        {
            cmd.CommandText = "PRAGMA table_info(" + table + ");";
            using (var rd = cmd.ExecuteReader())
            {
                while (rd.Read())
                {
                    var name = rd.IsDBNull(1) ? string.Empty : rd.GetString(1);
                    if (string.Equals(name, column, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A partial unique index skips NULL or blank CloudCariId, so any number of not-yet-synced
        /// customers can coexist while each cloud id maps to at most one local row. If duplicates
        /// already exist, creation fails and is ignored, leaving no index.
        /// </summary>
        private static void EnsureCloudCariIdUniqueIndex(SqliteCommand cmd)
        {
            try
            {
                cmd.CommandText = @"
CREATE UNIQUE INDEX IF NOT EXISTS IX_Customers_CloudCariId_uq
ON Customers(CloudCariId)
WHERE CloudCariId IS NOT NULL AND length(trim(CloudCariId)) > 0;";
                cmd.ExecuteNonQuery();
            }
            catch
            {
            }
        }

        private static void EnsureCariKoduIndex(SqliteCommand cmd)
        {
            try
            {
                // Uniqueness is enforced only for non-blank codes. The index compares
                // case-sensitively, while CariKoduExists compares upper-cased values, so the
                // application check is the stricter of the two.
                cmd.CommandText = @"
CREATE UNIQUE INDEX IF NOT EXISTS IX_Customers_CariKodu_uq
ON Customers(CariKodu)
WHERE CariKodu IS NOT NULL AND length(trim(CariKodu)) > 0;";
                cmd.ExecuteNonQuery();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fields are read by ordinal in the CustomerSelectSql column order. REAL amounts go
        /// through double to decimal. The FieldCount guards let a narrower SELECT that returns only
        /// the first eight columns still map, leaving the later fields null or 0.
        /// CloudFinanceSyncedUtc arrives as '' rather than NULL from the standard projection, which
        /// ApplyLedgerTotals treats the same via IsNullOrWhiteSpace.
        /// </summary>
        private static Customer ReadCustomer(SqliteDataReader rd)
        {
            return new Customer
            {
                Id = rd.GetInt32(0),
                FullName = rd.IsDBNull(1) ? string.Empty : rd.GetString(1),
                Phone = rd.IsDBNull(2) ? string.Empty : rd.GetString(2),
                Email = rd.IsDBNull(3) ? string.Empty : rd.GetString(3),
                Balance = rd.IsDBNull(4) ? 0m : Convert.ToDecimal(rd.GetDouble(4)),
                IsActive = !rd.IsDBNull(5) && rd.GetInt32(5) != 0,
                CloudCariId = rd.IsDBNull(6) ? null : rd.GetString(6),
                SyncStatus = rd.IsDBNull(7) ? "Pending" : rd.GetString(7),
                CariKodu = rd.FieldCount > 8 && !rd.IsDBNull(8) ? rd.GetString(8) : null,
                CariTipi = rd.FieldCount > 9 && !rd.IsDBNull(9) ? rd.GetString(9) : null,
                CustomerGroupId = rd.FieldCount > 10 && !rd.IsDBNull(10) ? rd.GetString(10) : null,
                VergiDairesi = rd.FieldCount > 11 && !rd.IsDBNull(11) ? rd.GetString(11) : null,
                VergiNo = rd.FieldCount > 12 && !rd.IsDBNull(12) ? rd.GetString(12) : null,
                Tckn = rd.FieldCount > 13 && !rd.IsDBNull(13) ? rd.GetString(13) : null,
                Address = rd.FieldCount > 14 && !rd.IsDBNull(14) ? rd.GetString(14) : null,
                IsDeleted = rd.FieldCount > 15 && !rd.IsDBNull(15) && Convert.ToInt32(rd.GetValue(15)) != 0,
                OpeningDebt = rd.FieldCount > 16 && !rd.IsDBNull(16) ? Convert.ToDecimal(rd.GetDouble(16)) : 0m,
                OpeningCredit = rd.FieldCount > 17 && !rd.IsDBNull(17) ? Convert.ToDecimal(rd.GetDouble(17)) : 0m,
                CloudFinanceSyncedUtc = rd.FieldCount > 18 && !rd.IsDBNull(18) ? rd.GetString(18) : null
            };
        }

        /// <summary>
        /// Customers + satış/tahsilat efektif bakiyesi.
        /// </summary>
        public List<Customer> GetCustomers()
        {
            // Returns customers not flagged deleted, inactive ones included, sorted by name. Demo
            // seed rows are dropped in C# because matching them needs normalised names and phone
            // digits. ApplyLedgerTotals then sets Debt, Credit and Balance on every listed
            // customer, replacing what RefreshDebtCreditFromBalance produced.
            var list = new List<Customer>();
            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = @"
SELECT Id, FullName, Phone, Email, Balance, IsActive, CloudCariId, IFNULL(SyncStatus,'Pending'),
       CariKodu, CariTipi, CustomerGroupId, VergiDairesi, VergiNo, Tckn, Address,
       CASE WHEN IFNULL(IsDeleted,0) <> 0 THEN 1 ELSE 0 END AS IsDeleted,
       IFNULL(OpeningDebt,0) AS OpeningDebt,
       IFNULL(OpeningCredit,0) AS OpeningCredit,
       IFNULL(CloudFinanceSyncedUtc,'') AS CloudFinanceSyncedUtc
FROM Customers
WHERE IFNULL(IsDeleted,0) = 0
ORDER BY FullName;";
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        var c = ReadCustomer(rd);
                        if (IsDemoSeedCustomer(c))
                            continue;
                        c.RefreshDebtCreditFromBalance();
                        list.Add(c);
                    }
                }
            }

            // Ledger totals are computed after the reader is closed, on a separate connection, in
            // one grouped pass for the whole list rather than one query per customer.
            ApplyLedgerTotals(list);
            return list;
        }

        /// <summary>
        /// Builds two maps from grouped queries, credit-sale debt and collected amounts per
        /// CustomerId. It then picks one of two formulas per customer: the opening-balance mode
        /// when finance figures exist, otherwise a legacy mode anchored on the stored Balance.
        /// Empty or null input returns at once without opening a connection.
        /// </summary>
        private static void ApplyLedgerTotals(List<Customer> list)
        {
            if (list == null || list.Count == 0)
                return;

            var debtByCustomer = new Dictionary<int, decimal>();
            var creditByCustomer = new Dictionary<int, decimal>();

            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                using (var cmd = cn.CreateCommand())
                {
                    // For a sale whose own PaymentType is credit or veresiye, the full NetTotal
                    // counts as debt. Otherwise only its credit or veresiye split payments count.
                    // For example, a 100 sale paid 60 cash and 40 veresiye adds 40, and a 'Credit'
                    // sale of 250 adds 250. Cancelled and refund sales are excluded, EXISTS limits
                    // rows to sales with some credit part, and LOWER makes the type match
                    // case-insensitive.
                    cmd.CommandText = @"
SELECT s.CustomerId,
       SUM(
           CASE
               WHEN LOWER(IFNULL(s.PaymentType,'')) IN ('credit','veresiye') THEN IFNULL(s.NetTotal, 0)
               ELSE IFNULL((
                   SELECT SUM(p.Amount) FROM LocalSalePayments p
                   WHERE p.LocalSaleId = s.LocalSaleId
                     AND LOWER(IFNULL(p.PaymentType,'')) IN ('credit','veresiye')
               ), 0)
           END
       ) AS TotalDebt
FROM LocalSales s
WHERE s.CustomerId IS NOT NULL
  AND IFNULL(s.Status,'') <> 'Cancelled'
  AND LOWER(IFNULL(s.PaymentType,'')) <> 'refund'
  AND (
        LOWER(IFNULL(s.PaymentType,'')) IN ('credit','veresiye')
        OR EXISTS (
            SELECT 1 FROM LocalSalePayments p
            WHERE p.LocalSaleId = s.LocalSaleId
              AND LOWER(IFNULL(p.PaymentType,'')) IN ('credit','veresiye')
        )
      )
GROUP BY s.CustomerId;";
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            if (rd.IsDBNull(0))
                                continue;
                            var cid = Convert.ToInt32(rd.GetValue(0));
                            var debt = rd.IsDBNull(1) ? 0m : Convert.ToDecimal(rd.GetDouble(1));
                            // GROUP BY yields one row per customer, so each key is assigned once.
                            // A NULL sum maps to 0.
                            debtByCustomer[cid] = debt;
                        }
                    }
                }

                using (var cmd = cn.CreateCommand())
                {
                    // Every collection row counts, whatever its SyncStatus or date. This total
                    // becomes the customer's credit side.
                    cmd.CommandText = @"
SELECT CustomerId, SUM(IFNULL(Amount, 0))
FROM CustomerCollections
GROUP BY CustomerId;";
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            if (rd.IsDBNull(0))
                                continue;
                            var cid = Convert.ToInt32(rd.GetValue(0));
                            var collected = rd.IsDBNull(1) ? 0m : Convert.ToDecimal(rd.GetDouble(1));
                            creditByCustomer[cid] = collected;
                        }
                    }
                }
            }

            foreach (var c in list)
            {
                // Customers with no sales or collections keep the default 0 from TryGetValue.
                debtByCustomer.TryGetValue(c.Id, out var salesDebt);
                creditByCustomer.TryGetValue(c.Id, out var collectedCredit);

                // In opening-balance mode, debt is the opening debt plus sales debt and credit is
                // the opening credit plus collections, with any negative side moved to the other
                // side. For example, OpeningCredit 50, salesDebt 200 and collected 30 give Debt
                // 200, Credit 80 and Balance 120. A debt of −20 becomes Credit +20 and Debt 0.
                if (!string.IsNullOrWhiteSpace(c.CloudFinanceSyncedUtc) || c.OpeningDebt != 0m || c.OpeningCredit != 0m)
                {
                    var debt = c.OpeningDebt + salesDebt;
                    var credit = c.OpeningCredit + collectedCredit;
                    if (debt < 0m) { credit -= debt; debt = 0m; }
                    if (credit < 0m) { debt -= credit; credit = 0m; }
                    c.Debt = debt;
                    c.Credit = credit;
                }
                else
                {
                    // In legacy mode, a negative stored Balance with no collections is read as
                    // credit the customer holds. For example, Balance −40 gives Credit 40,
                    // openDebt 0, and Debt equal to salesDebt.
                    if (collectedCredit <= 0m && c.Balance < 0m)
                        collectedCredit = -c.Balance;

                    // Adding the collections back to Balance rebuilds the debt before payments,
                    // and Debt takes the larger of that and the ledger sales debt. For example,
                    // Balance 70, collected 30 and salesDebt 80 give openDebt 100, so Debt is 100,
                    // Credit 30 and Balance 70.
                    var openDebt = c.Balance + collectedCredit;
                    if (openDebt < 0m)
                        openDebt = 0m;

                    c.Credit = collectedCredit;
                    c.Debt = salesDebt > openDebt ? salesDebt : openDebt;
                }

                // Balance is floored at 0, so a customer holding credit shows Balance 0, while
                // Debt and Credit still keep the difference.
                var effective = c.Debt - c.Credit;
                c.Balance = effective > 0m ? effective : 0m;
            }
        }

        /// <summary>Tek cari satırı — görünüm modeli anlık yenileme (local-first).</summary>
        public Customer GetById(int id)
        {
            // Non-positive ids return null without touching the database. Unlike GetCustomers,
            // this returns deleted and demo rows as well. Wrapping the single customer in a list
            // reuses ApplyLedgerTotals, which opens its own connection.
            if (id <= 0)
                return null;

            Customer c = null;
            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = @"
SELECT Id, FullName, Phone, Email, Balance, IsActive, CloudCariId, IFNULL(SyncStatus,'Pending'),
       CariKodu, CariTipi, CustomerGroupId, VergiDairesi, VergiNo, Tckn, Address,
       CASE WHEN IFNULL(IsDeleted,0) <> 0 THEN 1 ELSE 0 END AS IsDeleted,
       IFNULL(OpeningDebt,0) AS OpeningDebt,
       IFNULL(OpeningCredit,0) AS OpeningCredit,
       IFNULL(CloudFinanceSyncedUtc,'') AS CloudFinanceSyncedUtc
FROM Customers
WHERE Id = @Id
LIMIT 1;";
                cmd.Parameters.AddWithValue("@Id", id);
                using (var rd = cmd.ExecuteReader())
                {
                    if (!rd.Read())
                        return null;
                    c = ReadCustomer(rd);
                }
            }

            c.RefreshDebtCreditFromBalance();
            ApplyLedgerTotals(new List<Customer> { c });
            return c;
        }

        /// <summary>
        /// Reuses GetById, so the value is the ledger-derived Balance, already floored at 0. A
        /// missing customer yields 0.
        /// </summary>
        public static decimal GetOpenDebt(int customerId)
        {
            if (customerId <= 0) return 0m;
            var c = new CustomerService().GetById(customerId);
            return c != null && c.Balance > 0m ? c.Balance : 0m;
        }

        /// <summary>
        /// Checkout sonrası bakiyeyi satış kayıtlarından yeniden hesaplar.
        /// </summary>
        public static void ReconcileBalanceAfterCreditSale(SqliteConnection cn, SqliteTransaction tx, int customerId)
        {
            // Runs on the caller's connection and transaction, so it sees the sale just written
            // before commit. When there is no credit-sale debt it writes nothing and the stored
            // Balance stays as it was.
            if (customerId <= 0 || cn == null) return;

            ReadLedgerSums(cn, tx, customerId, out var salesDebt, out var totalCredit);

            if (salesDebt <= 0m)
                return;

            ReadOpeningTotals(cn, tx, customerId, out var openingDebt, out var openingCredit);

            // For example, opening 0/0, salesDebt 500 and collections 200 give Balance 300. A
            // result below zero is stored as 0.
            var netBalance = openingDebt + salesDebt - (openingCredit + totalCredit);
            if (netBalance < 0m) netBalance = 0m;

            using (var cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"
UPDATE Customers
SET Balance = @Balance
WHERE Id = @CustomerId;";
                // Stored as double because the Balance column is REAL.
                cmd.Parameters.AddWithValue("@Balance", (double)netBalance);
                cmd.Parameters.AddWithValue("@CustomerId", customerId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Tahsilat kaydından sonra bakiye = efektif açık borç - tahsilat (aynı tx).
        /// </summary>
        public static void ApplyCollectionAmount(SqliteConnection cn, SqliteTransaction tx, int customerId, decimal amount)
        {
            // Does nothing for a missing customer, a missing connection or a non-positive amount.
            // The collection sum read below is treated as already including this amount, so the
            // amount is subtracted to recover the collections made before it. Opening amounts
            // enter here only through the cached Balance.
            if (customerId <= 0 || amount <= 0m || cn == null) return;

            // The stored Balance is read inside the same transaction and serves as a floor for the
            // open debt.
            decimal cached = 0m;
            using (var read = cn.CreateCommand())
            {
                read.Transaction = tx;
                read.CommandText = "SELECT IFNULL(Balance,0) FROM Customers WHERE Id=@Id LIMIT 1;";
                read.Parameters.AddWithValue("@Id", customerId);
                var cur = read.ExecuteScalar();
                if (cur != null && cur != DBNull.Value)
                    cached = Convert.ToDecimal(cur);
            }

            ReadLedgerSums(cn, tx, customerId, out var salesDebt, out var collected);

            var effectiveCollected = collected - amount;
            if (effectiveCollected < 0m) effectiveCollected = 0m;

            var openDebt = salesDebt - effectiveCollected;
            if (openDebt < 0m) openDebt = 0m;

            // Takes the larger of the ledger debt and the cached Balance, then removes this
            // payment. For example, salesDebt 500 and collected 300 including an amount of 100
            // give effectiveCollected 200 and openDebt 300. With a cached 280, the max is 300, so
            // the new Balance is 200, floored at 0.
            var newBalance = (openDebt > cached ? openDebt : cached) - amount;
            if (newBalance < 0m) newBalance = 0m;

            using (var cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"
UPDATE Customers
SET Balance = @Balance
WHERE Id = @CustomerId;";
                cmd.Parameters.AddWithValue("@Balance", (double)newBalance);
                cmd.Parameters.AddWithValue("@CustomerId", customerId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Leaves both amounts at 0 when the customer row is missing. It runs under the caller's
        /// transaction.
        /// </summary>
        private static void ReadOpeningTotals(SqliteConnection cn, SqliteTransaction tx, int customerId,
            out decimal openingDebt, out decimal openingCredit)
        {
            openingDebt = 0m;
            openingCredit = 0m;
            using (var cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"
SELECT IFNULL(OpeningDebt,0), IFNULL(OpeningCredit,0)
FROM Customers
WHERE Id = @Id
LIMIT 1;";
                cmd.Parameters.AddWithValue("@Id", customerId);
                using (var rd = cmd.ExecuteReader())
                {
                    if (!rd.Read())
                        return;
                    if (!rd.IsDBNull(0)) openingDebt = Convert.ToDecimal(rd.GetDouble(0));
                    if (!rd.IsDBNull(1)) openingCredit = Convert.ToDecimal(rd.GetDouble(1));
                }
            }
        }

        /// <summary>
        /// Uses the same debt rule as the grouped query in ApplyLedgerTotals, restricted to one
        /// customer and bound to the transaction so uncommitted sales and collections count. The
        /// two SQL copies must be kept in step. SUM over no rows returns NULL, which leaves the
        /// outputs at 0.
        /// </summary>
        private static void ReadLedgerSums(SqliteConnection cn, SqliteTransaction tx, int customerId,
            out decimal salesDebt, out decimal totalCredit)
        {
            salesDebt = 0m;
            totalCredit = 0m;

            using (var cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"
SELECT SUM(
    CASE
        WHEN LOWER(IFNULL(s.PaymentType,'')) IN ('credit','veresiye') THEN IFNULL(s.NetTotal, 0)
        ELSE IFNULL((
            SELECT SUM(p.Amount) FROM LocalSalePayments p
            WHERE p.LocalSaleId = s.LocalSaleId
              AND LOWER(IFNULL(p.PaymentType,'')) IN ('credit','veresiye')
        ), 0)
    END
)
FROM LocalSales s
WHERE s.CustomerId = @CustomerId
  AND IFNULL(s.Status,'') <> 'Cancelled'
  AND LOWER(IFNULL(s.PaymentType,'')) <> 'refund'
  AND (
        LOWER(IFNULL(s.PaymentType,'')) IN ('credit','veresiye')
        OR EXISTS (
            SELECT 1 FROM LocalSalePayments p
            WHERE p.LocalSaleId = s.LocalSaleId
              AND LOWER(IFNULL(p.PaymentType,'')) IN ('credit','veresiye')
        )
      );";
                cmd.Parameters.AddWithValue("@CustomerId", customerId);
                var debtVal = cmd.ExecuteScalar();
                if (debtVal != null && debtVal != DBNull.Value)
                    salesDebt = Convert.ToDecimal(debtVal);
            }

            using (var cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"
SELECT IFNULL(SUM(IFNULL(Amount, 0)), 0)
FROM CustomerCollections
WHERE CustomerId = @CustomerId;";
                cmd.Parameters.AddWithValue("@CustomerId", customerId);
                var creditVal = cmd.ExecuteScalar();
                if (creditVal != null && creditVal != DBNull.Value)
                    totalCredit = Convert.ToDecimal(creditVal);
            }
        }

        /// <summary>Cari oluşturma/güncellemede outbox kuyruğu (Pending + Demo atla).</summary>
        public static void EnqueueCustomerSync(int id)
        {
            if (id <= 0)
                return;

            var c = new CustomerService().GetById(id);
            if (IsDemoSeedCustomer(c))
                return;

            // A round-trip ISO 8601 UTC timestamp is used for CreatedAt and UpdatedAt.
            var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            var entityId = id.ToString(CultureInfo.InvariantCulture);

            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var tx = cn.BeginTransaction())
            {
                // The customer is read before the transaction opens, and the demo check uses that
                // snapshot. The Pending flag and the queue row are then written together.
                using (var upd = cn.CreateCommand())
                {
                    upd.Transaction = tx;
                    upd.CommandText = @"
UPDATE Customers
SET SyncStatus = 'Pending'
WHERE Id = @Id;";
                    upd.Parameters.AddWithValue("@Id", id);
                    upd.ExecuteNonQuery();
                }

                // Keeps at most one open (Pending or Failed) queue row per customer. An existing
                // Failed row blocks a new insert and is left as it is, while a Synced row does not
                // block one.
                using (var cmd = cn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"
SELECT COUNT(1) FROM SyncQueue
WHERE EntityType='Customer' AND EntityId=@EntityId AND Status IN ('Pending','Failed');";
                    cmd.Parameters.AddWithValue("@EntityId", entityId);
                    // SQLite returns COUNT as a 64-bit integer, and Convert.ToInt32 narrows it.
                    var exists = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                    if (exists == 0)
                    {
                        // The same command is reused for the INSERT, so its earlier parameters are
                        // cleared before being re-added.
                        cmd.Parameters.Clear();
                        cmd.CommandText = @"
INSERT INTO SyncQueue (LocalSaleId, EntityType, EntityId, Action, PayloadJson, Status, RetryCount, CreatedAt, UpdatedAt)
VALUES (NULL, 'Customer', @EntityId, 'Upsert', NULL, 'Pending', 0, @Now, @Now);";
                        cmd.Parameters.AddWithValue("@EntityId", entityId);
                        cmd.Parameters.AddWithValue("@Now", now);
                        cmd.ExecuteNonQuery();
                    }
                }

                // The commit makes the status change and the queue row land together. Without it,
                // disposing the transaction rolls both back.
                tx.Commit();
            }
        }

        /// <summary>Cloud'a gitmemiş cariler için outbox doldurur.</summary>
        public static void EnqueueAllPendingCustomers()
        {
            // Selects customers with no cloud id or with Pending or Failed status, deleted ones
            // included. Ids are collected and the reader closed first, then each id is queued in
            // its own connection and transaction while this outer connection stays open.
            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                var ids = new List<int>();
                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = @"
SELECT Id FROM Customers
WHERE IFNULL(CloudCariId,'') = ''
   OR IFNULL(SyncStatus,'Pending') IN ('Pending','Failed');";
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                            ids.Add(rd.GetInt32(0));
                    }
                }

                foreach (var id in ids)
                    EnqueueCustomerSync(id);
            }
        }

        /// <summary>Cloud cari id'si sonuçlandırıldığında kuyruk işlendi olarak işaretlenir.</summary>
        public static void MarkCustomerSynced(int id, string cloudCariId, string cariKodu = null)
        {
            // A blank cloudCariId keeps the existing CloudCariId, and CariKodu is written
            // (trimmed) only when one is supplied. That is why there are two SQL variants, so an
            // absent code never clears a stored one. If the new cloud id collides with another
            // row's unique index, the exception escapes and the uncommitted transaction is rolled
            // back on dispose.
            if (id <= 0)
                return;

            var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            var entityId = id.ToString(CultureInfo.InvariantCulture);

            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var tx = cn.BeginTransaction())
            {
                using (var cmd = cn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = string.IsNullOrWhiteSpace(cariKodu)
                        ? @"
UPDATE Customers
SET CloudCariId = CASE WHEN TRIM(IFNULL(@CloudCariId,'')) = '' THEN CloudCariId ELSE @CloudCariId END,
    SyncStatus = 'Synced'
WHERE Id = @Id;"
                        : @"
UPDATE Customers
SET CloudCariId = CASE WHEN TRIM(IFNULL(@CloudCariId,'')) = '' THEN CloudCariId ELSE @CloudCariId END,
    CariKodu = @CariKodu,
    SyncStatus = 'Synced'
WHERE Id = @Id;";
                    // A null id is passed as an empty string so the TRIM and IFNULL test treats it
                    // as blank.
                    cmd.Parameters.AddWithValue("@CloudCariId", cloudCariId ?? string.Empty);
                    cmd.Parameters.AddWithValue("@Id", id);
                    if (!string.IsNullOrWhiteSpace(cariKodu))
                        cmd.Parameters.AddWithValue("@CariKodu", cariKodu.Trim());
                    cmd.ExecuteNonQuery();
                }

                using (var cmd = cn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Only open queue rows are closed, and their LastError is cleared.
                    cmd.CommandText = @"
UPDATE SyncQueue
SET Status = 'Synced', LastError = NULL, UpdatedAt = @Now
WHERE EntityType = 'Customer' AND EntityId = @EntityId AND Status IN ('Pending','Failed');";
                    cmd.Parameters.AddWithValue("@EntityId", entityId);
                    cmd.Parameters.AddWithValue("@Now", now);
                    cmd.ExecuteNonQuery();
                }

                tx.Commit();
            }
        }

        /// <summary>
        /// A null customer is not demo data.
        /// </summary>
        public static bool IsDemoSeedCustomer(Customer customer)
        {
            if (customer == null)
                return false;
            return IsDemoSeedCustomer(customer.FullName, customer.Phone, customer.Email);
        }

        public static bool IsDemoSeedCustomer(string fullName, string phone, string email)
        {
            // The name is trimmed and compared ignoring case. The email is trimmed and
            // lower-cased, so any of the listed addresses alone marks a row as demo.
            var name = (fullName ?? string.Empty).Trim();
            var mail = (email ?? string.Empty).Trim().ToLowerInvariant();

            if (mail == "ahmet.yilmaz@example.com" ||
                mail == "ayse.demir@example.com" ||
                mail == "mehmet.kaya@example.com" ||
                mail == "zeynep.celik@example.com" ||
                mail == "test@veltanix.local")
                return true;

            if (string.Equals(name, "Uğursoft Test Müşteri", StringComparison.OrdinalIgnoreCase))
                return true;

            // For the listed names, the phone must also match. Keeping only the digits lets
            // spaced, dashed or bracketed forms reduce to the same string, and both the leading-0
            // and the ten-digit forms are accepted.
            if (!string.Equals(name, "Ahmet Yılmaz", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(name, "Ayşe Demir", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(name, "Mehmet Kaya", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(name, "Zeynep Çelik", StringComparison.OrdinalIgnoreCase))
                return false;

            var digits = new string((phone ?? string.Empty).Where(char.IsDigit).ToArray());
            return digits == "05321111111" ||
                   digits == "5321111111" ||
                   digits == "05332222222" ||
                   digits == "5332222222" ||
                   digits == "05343333333" ||
                   digits == "5343333333" ||
                   digits == "05354444444" ||
                   digits == "5354444444" ||
                   digits == "05000000000" ||
                   digits == "5000000000";
        }

        /// <summary>
        /// The reserved cash customer is recognised by its code or by its name; either one is
        /// enough.
        /// </summary>
        public static bool IsReservedCashCustomer(Customer customer)
        {
            if (customer == null)
                return false;
            return IsReservedCashCustomer(customer.CariKodu, customer.FullName);
        }

        public static bool IsReservedCashCustomer(string cariKodu, string fullName)
        {
            var code = (cariKodu ?? string.Empty).Trim();
            // Codes are trimmed and compared ignoring case. Names are listed with and without
            // Turkish letters because OrdinalIgnoreCase does not fold ş to s.
            if (code.Equals("PESIN0001", StringComparison.OrdinalIgnoreCase) ||
                code.Equals("PRK0001", StringComparison.OrdinalIgnoreCase))
                return true;

            var name = (fullName ?? string.Empty).Trim();
            return name.Equals("Peşin Satış", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("Pesin Satis", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("Perakende Müşteri", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Carinin satış, tahsilat veya bakiye geçmişi var mı?</summary>
        public bool HasFinancialHistory(int customerId)
        {
            // Adds non-cancelled sales (refunds included), collection rows, and 1 if the stored
            // Balance is non-zero. Any positive total means history exists. An unknown id returns
            // false unless sales or collections reference it.
            if (customerId <= 0)
                return false;

            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = @"
SELECT
  (SELECT COUNT(1) FROM LocalSales WHERE CustomerId=@id AND IFNULL(Status,'') <> 'Cancelled')
+ (SELECT COUNT(1) FROM CustomerCollections WHERE CustomerId=@id)
+ CASE WHEN IFNULL((SELECT Balance FROM Customers WHERE Id=@id),0) <> 0 THEN 1 ELSE 0 END;";
                cmd.Parameters.AddWithValue("@id", customerId);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
            }
        }

        /// <summary>
        /// Checks run in order: name required (whitespace-only is rejected), reserved cash customer
        /// refused, code generated if blank, then uniqueness. The row is inserted, queued, pushed
        /// and re-read through GetById so the ledger fields are filled.
        /// </summary>
        public Customer InsertLocalCustomer(string fullName, string phone, string email, string address, string cariKodu)
        {
            var name = (fullName ?? string.Empty).Trim();
            if (name.Length == 0)
                throw new InvalidOperationException("Ad Soyad / Cari Adı zorunludur.");

            // The raw code is passed because IsReservedCashCustomer trims it itself.
            if (IsReservedCashCustomer(cariKodu, name))
                throw new InvalidOperationException("Peşin Satış kaydı bu formdan oluşturulamaz.");

            var code = (cariKodu ?? string.Empty).Trim();
            if (code.Length == 0)
                code = GenerateNextCariKodu();

            // The uniqueness check is case-insensitive and covers deleted rows too, because
            // CariKoduExists does not filter on IsDeleted.
            if (CariKoduExists(code, null))
                throw new InvalidOperationException("Bu cari kodu zaten kayıtlı.");

            int newId;
            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var cmd = cn.CreateCommand())
            {
                // The INSERT and last_insert_rowid run on one connection, so ExecuteScalar returns
                // the new Id. Blank phone, email and address are stored as empty strings, not
                // NULL.
                cmd.CommandText = @"
INSERT INTO Customers (
    FullName, Phone, Email, Address, Balance, IsActive, CloudCariId, SyncStatus, CariKodu, CariTipi, IsDeleted)
VALUES (
    @FullName, @Phone, @Email, @Address, 0, 1, NULL, 'Pending', @CariKodu, 'Musteri', 0);
SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("@FullName", name);
                cmd.Parameters.AddWithValue("@Phone", (phone ?? string.Empty).Trim());
                cmd.Parameters.AddWithValue("@Email", (email ?? string.Empty).Trim());
                cmd.Parameters.AddWithValue("@Address", (address ?? string.Empty).Trim());
                cmd.Parameters.AddWithValue("@CariKodu", code);
                newId = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }

            if (newId <= 0)
                throw new InvalidOperationException("Müşteri kaydı oluşturulamadı.");

            // The push runs in the background, so this returns before it finishes. Queueing first
            // ensures the push finds the new row.
            EnqueueCustomerSync(newId);
            RequestImmediateCloudPush();
            return GetById(newId);
        }

        public Customer UpdateLocalCustomer(int id, string fullName, string phone, string email, string address, string cariKodu)
        {
            // A reserved cash customer can be edited only if the new values still identify it as
            // reserved by code or by name. For example, keeping the reserved code while renaming
            // passes the check.
            var existing = GetById(id);
            if (existing == null)
                throw new InvalidOperationException("Müşteri bulunamadı.");

            if (IsReservedCashCustomer(existing) && !IsReservedCashCustomer(cariKodu, fullName))
                throw new InvalidOperationException("Peşin Satış kaydının adı veya kodu değiştirilemez.");

            var name = (fullName ?? string.Empty).Trim();
            if (name.Length == 0)
                throw new InvalidOperationException("Ad Soyad / Cari Adı zorunludur.");

            var code = (cariKodu ?? string.Empty).Trim();
            // A blank code keeps the existing one, or generates a new one if the row had none.
            if (code.Length == 0)
                code = string.IsNullOrWhiteSpace(existing.CariKodu) ? GenerateNextCariKodu() : existing.CariKodu.Trim();

            // Excluding this row's own Id lets it keep its current code without clashing with
            // itself.
            if (CariKoduExists(code, id))
                throw new InvalidOperationException("Bu cari kodu zaten kayıtlı.");

            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var cmd = cn.CreateCommand())
            {
                // CariTipi is filled only when empty. Balance, IsActive and IsDeleted are not
                // touched, and SyncStatus goes back to Pending for re-upload.
                cmd.CommandText = @"
UPDATE Customers
SET FullName = @FullName,
    Phone = @Phone,
    Email = @Email,
    Address = @Address,
    CariKodu = @CariKodu,
    CariTipi = CASE WHEN IFNULL(CariTipi,'') = '' THEN 'Musteri' ELSE CariTipi END,
    SyncStatus = 'Pending'
WHERE Id = @Id;";
                cmd.Parameters.AddWithValue("@FullName", name);
                cmd.Parameters.AddWithValue("@Phone", (phone ?? string.Empty).Trim());
                cmd.Parameters.AddWithValue("@Email", (email ?? string.Empty).Trim());
                cmd.Parameters.AddWithValue("@Address", (address ?? string.Empty).Trim());
                cmd.Parameters.AddWithValue("@CariKodu", code);
                cmd.Parameters.AddWithValue("@Id", id);
                cmd.ExecuteNonQuery();
            }

            EnqueueCustomerSync(id);
            RequestImmediateCloudPush();
            return GetById(id);
        }

        public void SoftDeleteLocalCustomer(int id)
        {
            // The row is kept and only flagged, so GetCustomers hides it while GetById still
            // returns it. The change is queued as an Upsert like any other edit.
            var c = GetById(id);
            if (c == null)
                throw new InvalidOperationException("Müşteri bulunamadı.");
            if (IsReservedCashCustomer(c))
                throw new InvalidOperationException("Peşin Satış müşterisi silinemez.");

            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = @"
UPDATE Customers
SET IsDeleted = 1,
    IsActive = 0,
    SyncStatus = 'Pending'
WHERE Id = @Id;";
                cmd.Parameters.AddWithValue("@Id", id);
                cmd.ExecuteNonQuery();
            }

            EnqueueCustomerSync(id);
            RequestImmediateCloudPush();
        }

        public static void RequestImmediateCloudPush()
        {
            // Starts a fire-and-forget task on the thread pool that blocks on the async sync
            // inside the task. Every exception is swallowed, so callers never see push failures,
            // and the queue rows stay as written.
            Task.Run(() =>
            {
                try
                {
                    new PosSyncClientService().SyncPendingSalesAsync().GetAwaiter().GetResult();
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Finds the largest numeric suffix among codes starting with CR in any case, then tries
        /// max+1, max+2 and so on, padded to five digits. For example, CR00007 and cr00012 give
        /// CR00013. Codes whose suffix does not parse, such as CRX1, are skipped. Each candidate
        /// check opens its own connection.
        /// </summary>
        public string GenerateNextCariKodu()
        {
            var max = 0;
            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = @"
SELECT CariKodu FROM Customers
WHERE CariKodu IS NOT NULL AND upper(CariKodu) LIKE 'CR%';";
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        var code = rd.IsDBNull(0) ? string.Empty : rd.GetString(0).Trim();
                        if (code.Length < 3)
                            continue;
                        // NumberStyles.Integer allows a sign and surrounding spaces, so a code
                        // like CR-5 parses as −5 and never raises max above 0.
                        if (!int.TryParse(code.Substring(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                            continue;
                        if (n > max)
                            max = n;
                    }
                }
            }

            // D5 is a minimum width, so a suffix past 99999 yields six or more digits, for example
            // CR100000.
            for (var candidate = 1; candidate <= 99999; candidate++)
            {
                var code = "CR" + (max + candidate).ToString("D5", CultureInfo.InvariantCulture);
                if (!CariKoduExists(code, null) && !IsReservedCashCustomer(code, null))
                    return code;
            }

            // Used only if all 99999 candidates are taken. It takes a UTC timestamp to the second
            // as the suffix.
            return "CR" + DateTime.UtcNow.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A blank code never counts as existing, so blank codes never conflict. SQLite's built-in
        /// upper folds only ASCII letters, so non-ASCII letters compare case-sensitively. The
        /// excluding clause is added only for a positive id.
        /// </summary>
        public bool CariKoduExists(string cariKodu, int? excludeId)
        {
            var code = (cariKodu ?? string.Empty).Trim();
            if (code.Length == 0)
                return false;

            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = excludeId.HasValue && excludeId.Value > 0
                    ? "SELECT COUNT(1) FROM Customers WHERE upper(CariKodu)=upper(@k) AND Id<>@id;"
                    : "SELECT COUNT(1) FROM Customers WHERE upper(CariKodu)=upper(@k);";
                cmd.Parameters.AddWithValue("@k", code);
                if (excludeId.HasValue && excludeId.Value > 0)
                    cmd.Parameters.AddWithValue("@id", excludeId.Value);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
            }
        }
    }
}
