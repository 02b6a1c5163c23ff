/*
 * Builds and upgrades the local SQLite schema over one open connection and a single reused command
 * object, then runs some data repairs. Initialize turns on foreign keys and creates each table and
 * index only when it is missing. It adds columns that existing files lack through EnsureColumn, so
 * a file that already has every table, column and index gains none of them. Helper methods merge
 * duplicate catalog and user rows before partial UNIQUE indexes on cloud ids are built, moving
 * child rows onto the kept row first so foreign keys do not block the deletes. Several other
 * services add their own schema through the same command, and each step's outcome goes to a
 * startup log file.
 */
using System;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace BrilaTro.Data
{
    public static class LocalDbInitializer
    {
        /// <summary>
        /// Every message from this class goes to startup-db-init.log through
        /// LocalAppDataBootstrap.TryAppendLog, and callers here never look at whether the write
        /// worked.
        /// </summary>
        private static void Log(string message)
        {
            Services.LocalAppDataBootstrap.TryAppendLog("startup-db-init.log", message);
        }

        /// <summary>
        /// Runs all schema steps in a fixed order, so tables exist before the columns, indexes and
        /// repairs that refer to them. Any exception inside the outer try is logged and rethrown.
        /// Only the product-group relocation at the end may fail without stopping startup.
        /// </summary>
        public static void Initialize()
        {
            // The database file path is logged first, so a later error in the same log can be tied
            // to the file it hit.
            Log("Initialize start. DB=" + LocalDbContext.DatabaseFilePath);

            try
            {
                // One command serves every statement by having its CommandText replaced. Helpers
                // that bind parameters clear them again, so nothing carries over into the next
                // statement.
                using (var conn = LocalDbContext.CreateOpenConnection(null))
                using (var cmd = conn.CreateCommand())
                {
                    // SQLite keeps the foreign-key setting per connection, so it is set here
                    // before any repair runs. With it on, deleting a row that a child row still
                    // references fails, which is why the dedupe helpers move child rows first.
                    cmd.CommandText = "PRAGMA foreign_keys = ON;";
                    cmd.ExecuteNonQuery();

                    // CREATE TABLE IF NOT EXISTS only shapes a new file; an existing table keeps
                    // the columns it has, which is why EnsureColumn calls follow for later
                    // columns.
                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS ProductGroups (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    CloudId TEXT,
    Name TEXT NOT NULL,
    Code TEXT,
    IsActive INTEGER NOT NULL DEFAULT 1,
    DisplayOrder INTEGER NOT NULL DEFAULT 0,
    UpdatedAt TEXT NOT NULL
);";
                    cmd.ExecuteNonQuery();
                    // SQLite can add a NOT NULL column only with a non-null default, so every NOT
                    // NULL column added this way carries a DEFAULT that existing rows take.
                    EnsureColumn(cmd, "ProductGroups", "FiscalSectionNo", "INTEGER NULL");
                    EnsureColumn(cmd, "ProductGroups", "VatRate", "REAL NOT NULL DEFAULT 0");

                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS Products (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    CloudId TEXT,
    ProductGroupId INTEGER NOT NULL,
    Barcode TEXT,
    Code TEXT,
    Name TEXT NOT NULL,
    Unit TEXT,
    Price REAL NOT NULL DEFAULT 0,
    VatRate REAL NOT NULL DEFAULT 0,
    StockQuantity REAL NOT NULL DEFAULT 0,
    ImageUrl TEXT,
    IsActive INTEGER NOT NULL DEFAULT 1,
    IsScaleProduct INTEGER NOT NULL DEFAULT 0,
    UpdatedAt TEXT NOT NULL,
    FOREIGN KEY (ProductGroupId) REFERENCES ProductGroups(Id)
);";
                    cmd.ExecuteNonQuery();

                    // None of these indexes is UNIQUE, so the same barcode may sit on several
                    // products; they only speed up lookups by group, active flag and barcode.
                    cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_Products_ProductGroupId ON Products(ProductGroupId);";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_Products_IsActive ON Products(IsActive);";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_Products_Barcode ON Products(Barcode);";
                    cmd.ExecuteNonQuery();

                    EnsureProductImageBlobColumn(cmd);
                    // IsScaleProduct is already in the CREATE TABLE above, so this call only acts
                    // on a Products table made without it; on a fresh file it returns after its
                    // check.
                    EnsureColumn(cmd, "Products", "IsScaleProduct", "INTEGER NOT NULL DEFAULT 0");
                    EnsureColumn(cmd, "Products", "AutoScaleEnabled", "INTEGER NOT NULL DEFAULT 0");
                    EnsureColumn(cmd, "Products", "Price2", "REAL NOT NULL DEFAULT 0");
                    EnsureColumn(cmd, "Products", "Price3", "REAL NOT NULL DEFAULT 0");
                    EnsureColumn(cmd, "Products", "Origin", "TEXT NULL");
                    EnsureColumn(cmd, "Products", "PriceDate", "TEXT NULL");

                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS ProductVariants (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    ProductId INTEGER NOT NULL,
    Color TEXT,
    Size TEXT,
    Barcode TEXT,
    StockQuantity REAL NOT NULL DEFAULT 0,
    IsActive INTEGER NOT NULL DEFAULT 1,
    UpdatedAt TEXT NOT NULL,
    FOREIGN KEY (ProductId) REFERENCES Products(Id) ON DELETE CASCADE
);";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_ProductVariants_ProductId ON ProductVariants(ProductId);";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_ProductVariants_Barcode ON ProductVariants(Barcode);";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS ProductAlternativeBarcodes (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    ProductId INTEGER NOT NULL,
    CloudProductId TEXT,
    Barcode TEXT NOT NULL,
    Unit TEXT,
    Multiplier REAL NOT NULL DEFAULT 1,
    IsActive INTEGER NOT NULL DEFAULT 1,
    UpdatedAt TEXT NOT NULL,
    FOREIGN KEY (ProductId) REFERENCES Products(Id) ON DELETE CASCADE
);";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_ProductAlternativeBarcodes_ProductId ON ProductAlternativeBarcodes(ProductId);";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_ProductAlternativeBarcodes_Barcode ON ProductAlternativeBarcodes(Barcode);";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_ProductAlternativeBarcodes_CloudProductId ON ProductAlternativeBarcodes(CloudProductId);";
                    cmd.ExecuteNonQuery();
                    // On a fresh file these columns already exist and each call returns after its
                    // check; on an existing table they are added with the defaults shown.
                    EnsureColumn(cmd, "ProductAlternativeBarcodes", "CloudProductId", "TEXT NULL");
                    EnsureColumn(cmd, "ProductAlternativeBarcodes", "Unit", "TEXT NULL");
                    EnsureColumn(cmd, "ProductAlternativeBarcodes", "Multiplier", "REAL NOT NULL DEFAULT 1");
                    EnsureColumn(cmd, "ProductAlternativeBarcodes", "IsActive", "INTEGER NOT NULL DEFAULT 1");
                    EnsureColumn(cmd, "ProductAlternativeBarcodes", "UpdatedAt", "TEXT NOT NULL DEFAULT ''");

                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS FastSaleGroups (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    DisplayOrder INTEGER NOT NULL DEFAULT 0,
    IsActive INTEGER NOT NULL DEFAULT 1,
    CloudGroupId TEXT
);";
                    cmd.ExecuteNonQuery();
                    // CloudGroupId must exist before the unique index on it is attempted on the
                    // next line.
                    EnsureColumn(cmd, "FastSaleGroups", "CloudGroupId", "TEXT NULL");
                    EnsureFastSaleCloudGroupIdUniqueIndex(cmd);

                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS FastSaleItems (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    FastSaleGroupId INTEGER NOT NULL,
    ProductId INTEGER NOT NULL,
    DisplayOrder INTEGER NOT NULL DEFAULT 0,
    IsActive INTEGER NOT NULL DEFAULT 1,
    FOREIGN KEY (FastSaleGroupId) REFERENCES FastSaleGroups(Id) ON DELETE CASCADE,
    FOREIGN KEY (ProductId) REFERENCES Products(Id)
);";
                    cmd.ExecuteNonQuery();
                    // A product can appear at most once per fast-sale group.
                    // DeleteDuplicateProducts has to work around this index when it merges
                    // duplicate products.
                    cmd.CommandText = "CREATE UNIQUE INDEX IF NOT EXISTS IX_FastSaleItems_Group_Product ON FastSaleItems(FastSaleGroupId, ProductId);";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_FastSaleItems_Group_Order ON FastSaleItems(FastSaleGroupId, DisplayOrder);";
                    cmd.ExecuteNonQuery();

                    // Runs only after ProductVariants, ProductAlternativeBarcodes and
                    // FastSaleItems exist, because merging duplicate products updates and deletes
                    // rows in those three tables.
                    EnsureCatalogCloudIdUniqueIndexes(cmd);

                    // EntityName is UNIQUE, so each entity name has at most one LastSyncDate row.
                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS SyncState (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    EntityName TEXT NOT NULL UNIQUE,
    LastSyncDate TEXT
);";
                    cmd.ExecuteNonQuery();

                    // Key is written in double quotes so SQLite reads it as a column name and not
                    // as a keyword. UNIQUE keeps it to one row per key.
                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS AppSettings (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    ""Key"" TEXT NOT NULL UNIQUE,
    Value TEXT,
    UpdatedAt TEXT NOT NULL
);";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS ScaleBarcodeDefinitions (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    BrandName TEXT NOT NULL,
    BarcodeType TEXT NOT NULL DEFAULT 'EAN-13',
    StartCode TEXT,
    ProductCodeStart INTEGER NOT NULL DEFAULT 3,
    ProductCodeLength INTEGER NOT NULL DEFAULT 5,
    ValueStart INTEGER NOT NULL DEFAULT 8,
    ValueLength INTEGER NOT NULL DEFAULT 5,
    ValueType TEXT NOT NULL DEFAULT 'WEIGHT',
    Divisor REAL NOT NULL DEFAULT 1000,
    CheckDigitEnabled INTEGER NOT NULL DEFAULT 1,
    IsActive INTEGER NOT NULL DEFAULT 0,
    ExampleBarcode TEXT,
    UpdatedAt TEXT NOT NULL
);";
                    cmd.ExecuteNonQuery();

                    // BrandName is unique without regard to letter case, so adding 'abc' when
                    // 'ABC' exists fails.
                    cmd.CommandText = "CREATE UNIQUE INDEX IF NOT EXISTS IX_ScaleBarcodeDefinitions_BrandName ON ScaleBarcodeDefinitions(BrandName COLLATE NOCASE);";
                    cmd.ExecuteNonQuery();

                    // LocalSaleId is UNIQUE because the line and payment tables use it as their
                    // foreign-key parent, and SQLite needs a unique parent key.
                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS LocalSales (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    LocalSaleId TEXT NOT NULL UNIQUE,
    LocalDocumentNo TEXT NOT NULL UNIQUE,
    SaleDate TEXT NOT NULL,
    PaymentType TEXT NOT NULL,
    CustomerId INTEGER NULL,
    CustomerName TEXT NULL,
    GrossTotal REAL NOT NULL DEFAULT 0,
    DiscountTotal REAL NOT NULL DEFAULT 0,
    NetTotal REAL NOT NULL DEFAULT 0,
    PaidTotal REAL NOT NULL DEFAULT 0,
    ChangeTotal REAL NOT NULL DEFAULT 0,
    Status TEXT NOT NULL DEFAULT 'Completed',
    SyncStatus TEXT NOT NULL DEFAULT 'Pending',
    ShiftId INTEGER NULL,
    CloudSaleId TEXT NULL,
    CloudDocumentNo TEXT NULL,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);";
                    cmd.ExecuteNonQuery();
                    // Lets rows be found by SyncStatus and read in CreatedAt order.
                    cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_LocalSales_SyncStatus ON LocalSales(SyncStatus, CreatedAt);";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS LocalSaleLines (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    LocalSaleId TEXT NOT NULL,
    LocalLineId TEXT NOT NULL,
    ProductId TEXT NULL,
    Barcode TEXT NULL,
    ProductName TEXT NOT NULL,
    Quantity REAL NOT NULL,
    UnitPrice REAL NOT NULL,
    Discount REAL NOT NULL DEFAULT 0,
    LineTotal REAL NOT NULL,
    VatRate REAL NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL,
    FOREIGN KEY (LocalSaleId) REFERENCES LocalSales(LocalSaleId)
);";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_LocalSaleLines_LocalSaleId ON LocalSaleLines(LocalSaleId);";
                    cmd.ExecuteNonQuery();
                    // Multiplier and AlternativeBarcode are added on existing tables before the
                    // index on AlternativeBarcode, which needs that column.
                    EnsureColumn(cmd, "LocalSaleLines", "Multiplier", "REAL NOT NULL DEFAULT 1");
                    EnsureColumn(cmd, "LocalSaleLines", "AlternativeBarcode", "TEXT NULL");
                    cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_LocalSaleLines_AlternativeBarcode ON LocalSaleLines(AlternativeBarcode);";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS LocalSalePayments (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    LocalSaleId TEXT NOT NULL,
    PaymentType TEXT NOT NULL,
    Amount REAL NOT NULL,
    CashBankId TEXT NULL,
    CreatedAt TEXT NOT NULL,
    FOREIGN KEY (LocalSaleId) REFERENCES LocalSales(LocalSaleId)
);";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_LocalSalePayments_LocalSaleId ON LocalSalePayments(LocalSaleId);";
                    cmd.ExecuteNonQuery();
                    // Each helper is a group of EnsureColumn calls on LocalSalePayments, one for
                    // POS account columns and one for meal-voucher columns.
                    EnsureLocalSalePaymentPosColumns(cmd);
                    EnsureLocalSalePaymentMealVoucherColumns(cmd);

                    // CloudId is UNIQUE, so one cloud organization maps to at most one local row.
                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS LocalMealVoucherOrganizations (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    CloudId TEXT NOT NULL UNIQUE,
    Code TEXT NULL,
    OrganizationName TEXT NOT NULL,
    Description TEXT NULL,
    IsActive INTEGER NOT NULL DEFAULT 1,
    UpdatedAt TEXT NULL
);";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_LocalMealVoucherOrganizations_IsActive ON LocalMealVoucherOrganizations(IsActive);";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS LocalPosAccounts (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    CloudId TEXT NOT NULL UNIQUE,
    AccountName TEXT NOT NULL,
    BankName TEXT NULL,
    CommissionRate REAL NOT NULL DEFAULT 0,
    BlockDay INTEGER NOT NULL DEFAULT 0,
    IsActive INTEGER NOT NULL DEFAULT 1,
    UpdatedAt TEXT NULL
);";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_LocalPosAccounts_IsActive ON LocalPosAccounts(IsActive);";
                    cmd.ExecuteNonQuery();

                    // HuginBankMappingStore adds its schema through this same command, so it runs
                    // with the foreign-key setting made above.
                    Services.HuginBankMappingStore.EnsureSchema(cmd);

                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS SyncQueue (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    LocalSaleId TEXT NULL,
    EntityType TEXT NOT NULL,
    EntityId TEXT NOT NULL,
    Action TEXT NOT NULL,
    PayloadJson TEXT NULL,
    Status TEXT NOT NULL DEFAULT 'Pending',
    RetryCount INTEGER NOT NULL DEFAULT 0,
    LastError TEXT NULL,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL,
    NextRetryAt TEXT NULL
);";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_SyncQueue_Status_CreatedAt ON SyncQueue(Status, CreatedAt);";
                    cmd.ExecuteNonQuery();

                    // Every Auth column is 0 for a new row unless the insert gives a value.
                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS t_kullanici (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    IsActive INTEGER NOT NULL DEFAULT 1,
    UserCode TEXT,
    DisplayName TEXT NOT NULL,
    Pin TEXT NOT NULL,
    AuthKullaniciAyarlari INTEGER NOT NULL DEFAULT 0,
    AuthTeraziAyarlari INTEGER NOT NULL DEFAULT 0,
    AuthYaziciAyarlari INTEGER NOT NULL DEFAULT 0,
    AuthYazarkasaAyarlari INTEGER NOT NULL DEFAULT 0,
    AuthRaporGor INTEGER NOT NULL DEFAULT 0,
    AuthSistemAyarlari INTEGER NOT NULL DEFAULT 0,
    AuthUrunEkle INTEGER NOT NULL DEFAULT 0,
    AuthUrunDuzenle INTEGER NOT NULL DEFAULT 0,
    AuthUrunSil INTEGER NOT NULL DEFAULT 0,
    AuthUrunKarti INTEGER NOT NULL DEFAULT 0,
    AuthStokGor INTEGER NOT NULL DEFAULT 0,
    AuthStokDuzelt INTEGER NOT NULL DEFAULT 0,
    AuthSatisYap INTEGER NOT NULL DEFAULT 0,
    AuthSepetSil INTEGER NOT NULL DEFAULT 0,
    AuthSepetteUrunSil INTEGER NOT NULL DEFAULT 0,
    AuthIndirimYap INTEGER NOT NULL DEFAULT 0,
    AuthManuelFiyat INTEGER NOT NULL DEFAULT 0,
    AuthFiyatDegistir INTEGER NOT NULL DEFAULT 0,
    AuthSatisIptal INTEGER NOT NULL DEFAULT 0,
    AuthNakitSatis INTEGER NOT NULL DEFAULT 0,
    AuthKartliSatis INTEGER NOT NULL DEFAULT 0,
    AuthParcaliOdeme INTEGER NOT NULL DEFAULT 0,
    AuthVeresiyeSatis INTEGER NOT NULL DEFAULT 0,
    AuthMusteriTahsilat INTEGER NOT NULL DEFAULT 0,
    AuthIadeYap INTEGER NOT NULL DEFAULT 0,
    AuthNakitGiris INTEGER NOT NULL DEFAULT 0,
    AuthNakitCikis INTEGER NOT NULL DEFAULT 0,
    AuthKasaHareketleri INTEGER NOT NULL DEFAULT 0,
    AuthGunSonu INTEGER NOT NULL DEFAULT 0,
    AuthXRaporu INTEGER NOT NULL DEFAULT 0,
    AuthZRaporu INTEGER NOT NULL DEFAULT 0,
    AuthFaturaKes INTEGER NOT NULL DEFAULT 0,
    AuthEFatura INTEGER NOT NULL DEFAULT 0,
    AuthEArsiv INTEGER NOT NULL DEFAULT 0,
    AuthKullaniciEkle INTEGER NOT NULL DEFAULT 0,
    AuthKullaniciSil INTEGER NOT NULL DEFAULT 0,
    AuthYetkiDuzenle INTEGER NOT NULL DEFAULT 0,
    AuthTumRaporlar INTEGER NOT NULL DEFAULT 0,
    AuthSuperAdmin INTEGER NOT NULL DEFAULT 0
);";
                    cmd.ExecuteNonQuery();
                    // These columns must all be present before EnsurePersonnelCloudIdUniqueIndex,
                    // whose statements read CloudPersonelId, CloudKullaniciId, UpdatedAt and
                    // LastPersonnelSyncAt.
                    EnsureColumn(cmd, "t_kullanici", "CloudPersonelId", "TEXT NULL");
                    EnsureColumn(cmd, "t_kullanici", "PinHash", "TEXT NULL");
                    EnsureColumn(cmd, "t_kullanici", "AllowDesktopLogin", "INTEGER NOT NULL DEFAULT 0");
                    EnsureColumn(cmd, "t_kullanici", "LastPersonnelSyncAt", "TEXT NULL");
                    EnsureColumn(cmd, "t_kullanici", "IsDeleted", "INTEGER NOT NULL DEFAULT 0");
                    EnsureColumn(cmd, "t_kullanici", "TenantId", "TEXT NULL");
                    EnsureColumn(cmd, "t_kullanici", "FirmaId", "TEXT NULL");
                    EnsureColumn(cmd, "t_kullanici", "IsCloudUser", "INTEGER NOT NULL DEFAULT 0");
                    EnsureColumn(cmd, "t_kullanici", "Login", "TEXT NULL");
                    EnsureColumn(cmd, "t_kullanici", "UpdatedAt", "TEXT NULL");
                    EnsureColumn(cmd, "t_kullanici", "BranchId", "TEXT NULL");
                    EnsureColumn(cmd, "t_kullanici", "BranchName", "TEXT NULL");
                    EnsureColumn(cmd, "t_kullanici", "CloudKullaniciId", "TEXT NULL");
                    EnsureColumn(cmd, "t_kullanici", "YetkiGrubuAdi", "TEXT NULL");
                    EnsureColumn(cmd, "t_kullanici", "Rol", "TEXT NULL");
                    EnsurePersonnelCloudIdUniqueIndex(cmd);
                    // OriginalLocalSaleId, ReturnIdempotencyKey and ShiftId must exist before the
                    // indexes and refund repairs below use them.
                    EnsureColumn(cmd, "LocalSales", "PersonnelCloudId", "TEXT NULL");
                    EnsureColumn(cmd, "LocalSales", "CashierName", "TEXT NULL");
                    EnsureColumn(cmd, "LocalSales", "OriginalLocalSaleId", "TEXT NULL");
                    EnsureColumn(cmd, "LocalSales", "ReturnReason", "TEXT NULL");
                    EnsureColumn(cmd, "LocalSales", "ReturnIdempotencyKey", "TEXT NULL");
                    // ShiftId is in the CREATE TABLE above; this call covers a LocalSales table
                    // made without it.
                    EnsureColumn(cmd, "LocalSales", "ShiftId", "INTEGER NULL");
                    EnsureColumn(cmd, "LocalSales", "ClaimedBranchId", "TEXT NULL");
                    EnsureColumn(cmd, "LocalSales", "PriceLevel", "INTEGER NULL");
                    EnsureColumn(cmd, "LocalSales", "HuginMealSlipStatus", "TEXT NULL");
                    EnsureColumn(cmd, "LocalSales", "HuginFiscalReceiptNo", "TEXT NULL");
                    EnsureColumn(cmd, "LocalSales", "HuginFiscalDocumentId", "TEXT NULL");
                    EnsureColumn(cmd, "LocalSales", "HuginMealDocumentRoute", "TEXT NULL");
                    EnsureColumn(cmd, "LocalSales", "ServiceFeeTotal", "REAL NOT NULL DEFAULT 0");
                    // These service schema steps run before the refund repairs, and the second
                    // repair reads PosShifts, which must exist on this file by then.
                    Services.PosShiftService.EnsureSchema(cmd);
                    Services.PosZReportService.EnsureSchema(cmd);
                    Services.PosDayEndReportService.EnsureSchema(cmd);
                    cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_LocalSales_OriginalLocalSaleId ON LocalSales(OriginalLocalSaleId);";
                    cmd.ExecuteNonQuery();
                    // Partial UNIQUE index: any number of rows may have a NULL
                    // ReturnIdempotencyKey, but a non-null key can occur only once, so a second
                    // row with the same key is rejected.
                    cmd.CommandText = "CREATE UNIQUE INDEX IF NOT EXISTS IX_LocalSales_ReturnIdempotencyKey ON LocalSales(ReturnIdempotencyKey) WHERE ReturnIdempotencyKey IS NOT NULL;";
                    cmd.ExecuteNonQuery();
                    // A refund row with no shift takes the shift of the sale it refunds, if that
                    // sale has one. Example: refund R points to sale S in shift 4, so R's NULL
                    // ShiftId becomes 4.
                    cmd.CommandText = @"
UPDATE LocalSales
SET ShiftId = (
    SELECT o.ShiftId FROM LocalSales o
    WHERE o.LocalSaleId = LocalSales.OriginalLocalSaleId AND o.ShiftId IS NOT NULL
    LIMIT 1)
WHERE PaymentType = 'Refund' AND ShiftId IS NULL AND OriginalLocalSaleId IS NOT NULL;";
                    cmd.ExecuteNonQuery();
                    // Refunds still without a shift, including those whose original sale had none,
                    // go to the open shift with the highest Id. The EXISTS test leaves every row
                    // as it is when no shift is open. Running after the previous step lets the
                    // original sale's shift win over the open shift.
                    cmd.CommandText = @"
UPDATE LocalSales
SET ShiftId = (SELECT Id FROM PosShifts WHERE Status = 'Open' ORDER BY Id DESC LIMIT 1)
WHERE PaymentType = 'Refund' AND ShiftId IS NULL
  AND EXISTS (SELECT 1 FROM PosShifts WHERE Status = 'Open');";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = @"
UPDATE LocalSales
SET NetTotal = (SELECT COALESCE(SUM(l.LineTotal), 0) FROM LocalSaleLines l WHERE l.LocalSaleId = LocalSales.LocalSaleId),
    PaidTotal = (SELECT COALESCE(SUM(l.LineTotal), 0) FROM LocalSaleLines l WHERE l.LocalSaleId = LocalSales.LocalSaleId)
WHERE PaymentType = 'Refund'
  AND ABS(NetTotal - (SELECT COALESCE(SUM(l.LineTotal), 0) FROM LocalSaleLines l WHERE l.LocalSaleId = LocalSales.LocalSaleId)) > 0.009;";
                    cmd.ExecuteNonQuery();
                    // Runs after the totals repair so it copies the corrected NetTotal. A refund's
                    // payment amount is set to that NetTotal only when the refund has exactly one
                    // payment row and the two differ by more than 0.009. Refunds split over
                    // several payments are not touched.
                    cmd.CommandText = @"
UPDATE LocalSalePayments
SET Amount = (SELECT s.NetTotal FROM LocalSales s WHERE s.LocalSaleId = LocalSalePayments.LocalSaleId)
WHERE LocalSaleId IN (SELECT LocalSaleId FROM LocalSales WHERE PaymentType = 'Refund')
  AND (SELECT COUNT(*) FROM LocalSalePayments p2 WHERE p2.LocalSaleId = LocalSalePayments.LocalSaleId) = 1
  AND ABS(Amount - (SELECT s.NetTotal FROM LocalSales s WHERE s.LocalSaleId = LocalSalePayments.LocalSaleId)) > 0.009;";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_LocalSales_SaleDate ON LocalSales(SaleDate);";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_LocalSaleLines_Barcode ON LocalSaleLines(Barcode);";
                    cmd.ExecuteNonQuery();

                    // While foreign keys are on, OperatorId must match an existing t_kullanici Id.
                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS PosOperatorPermissions (
    OperatorId INTEGER NOT NULL,
    PermissionKey TEXT NOT NULL,
    FOREIGN KEY (OperatorId) REFERENCES t_kullanici(Id)
);";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_PosOperatorPermissions_OperatorId ON PosOperatorPermissions(OperatorId);";
                    cmd.ExecuteNonQuery();

                    // Customer and cancelled-sale schema steps also run on this same command,
                    // after the tables above exist.
                    Services.CustomerService.EnsureSchema(cmd);
                    Services.CancelledSaleLocalService.EnsureSchema(cmd);

                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS ReportDefinitions (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    DisplayName TEXT NOT NULL,
    FileName TEXT NOT NULL,
    IsActive INTEGER NOT NULL DEFAULT 1,
    UpdatedAt TEXT NOT NULL
);";
                    cmd.ExecuteNonQuery();

                    // Rows under these keys are deleted on every start, so a value stored under
                    // them is gone after the next Initialize.
                    cmd.CommandText = "DELETE FROM AppSettings WHERE \"Key\" = 'OfflineModeEnabled';";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "DELETE FROM AppSettings WHERE \"Key\" IN ('FiscalDeviceType', 'FiscalDevicePort');";
                    cmd.ExecuteNonQuery();

                    // Gathers the names of all objects of type table, SQLite's own included, into
                    // one comma-separated string for the completion log; the ?? keeps the logged
                    // value non-null.
                    cmd.CommandText = "SELECT group_concat(name, ',') FROM sqlite_master WHERE type='table' ORDER BY name;";
                    var tables = Convert.ToString(cmd.ExecuteScalar()) ?? string.Empty;
                    Log("Initialize completed. Tables=" + tables);
                }

                // Runs after the schema connection is disposed. A failure here is only logged, so
                // Initialize still returns normally after the schema work above.
                try
                {
                    Services.ProductGroupLocalService.RelocateUncategorizedProductsAndRemoveGroups();
                }
                catch (Exception ex)
                {
                    Log("Relocate uncategorized groups skipped: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                // The whole exception, not just its message, is logged before it is rethrown to
                // the caller.
                Log("Initialize error: " + ex);
                throw;
            }
        }

        /// <summary>
        /// Drops legacy UNIQUE indexes on CloudId (if any) and removes duplicate catalog rows,
        /// then creates partial UNIQUE indexes on non-empty CloudId only (multiple NULLs allowed).
        /// </summary>
        private static void EnsureCatalogCloudIdUniqueIndexes(SqliteCommand cmd)
        {
            // Indexes under these names are dropped so that only the _uq indexes created below
            // stay on CloudId.
            string[] dropGroups =
            {
                "IX_ProductGroups_CloudId"
            };

            string[] dropProducts =
            {
                "IX_Products_CloudId"
            };

            foreach (string name in dropGroups)
            {
                cmd.CommandText = "DROP INDEX IF EXISTS \"" + name + "\";";
                cmd.ExecuteNonQuery();
            }

            foreach (string name in dropProducts)
            {
                cmd.CommandText = "DROP INDEX IF EXISTS \"" + name + "\";";
                cmd.ExecuteNonQuery();
            }

            // At most 20 duplicated CloudIds per table are logged before the dedupe changes them,
            // so the log shows what is about to be merged.
            LogDuplicateCloudIds(cmd, "ProductGroups");
            LogDuplicateCloudIds(cmd, "Products");

            // Order matters: products leave duplicate groups before those groups are deleted. The
            // statements run without a transaction, so if one throws, the earlier ones stay
            // applied and index creation is still attempted.
            try
            {
                RemapDuplicateProductGroups(cmd);
                DeleteDuplicateProductGroups(cmd);
                DeleteDuplicateProducts(cmd);
            }
            catch (Exception ex)
            {
                Log("EnsureCatalogCloudIdUniqueIndexes dedupe skipped: " + ex.Message);
            }

            try
            {
                // Only rows whose CloudId is non-null and not blank after trim are covered, so any
                // number of groups without a cloud id may exist.
                cmd.CommandText = @"
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_ProductGroups_CloudId_uq""
ON ProductGroups(CloudId) WHERE CloudId IS NOT NULL AND length(trim(CloudId)) > 0;";
                cmd.ExecuteNonQuery();
                Log("Created/verified partial UNIQUE index on ProductGroups(CloudId).");
            }
            catch (Exception ex)
            {
                Log("CREATE UNIQUE INDEX ProductGroups(CloudId) failed: " + ex.Message);
                // If the partial index fails, a plain UNIQUE index is tried. SQLite still lets
                // several NULLs through it, but equal blank CloudIds would clash. A failure here
                // is only logged too.
                try
                {
                    cmd.CommandText = @"
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_ProductGroups_CloudId_uq_fallback""
ON ProductGroups(CloudId);";
                    cmd.ExecuteNonQuery();
                    Log("Created non-partial UNIQUE fallback index on ProductGroups(CloudId).");
                }
                catch (Exception ex2)
                {
                    Log("CREATE UNIQUE INDEX ProductGroups fallback failed: " + ex2.Message);
                }
            }

            try
            {
                // Same pattern as for ProductGroups: the partial index first, then the plain
                // UNIQUE index as fallback.
                cmd.CommandText = @"
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_Products_CloudId_uq""
ON Products(CloudId) WHERE CloudId IS NOT NULL AND length(trim(CloudId)) > 0;";
                cmd.ExecuteNonQuery();
                Log("Created/verified partial UNIQUE index on Products(CloudId).");
            }
            catch (Exception ex)
            {
                Log("CREATE UNIQUE INDEX Products(CloudId) failed: " + ex.Message);
                try
                {
                    cmd.CommandText = @"
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_Products_CloudId_uq_fallback""
ON Products(CloudId);";
                    cmd.ExecuteNonQuery();
                    Log("Created non-partial UNIQUE fallback index on Products(CloudId).");
                }
                catch (Exception ex2)
                {
                    Log("CREATE UNIQUE INDEX Products fallback failed: " + ex2.Message);
                }
            }
        }

        /// <summary>
        /// Kısa ömürlü bir bağlantı ile CloudId tekillik indekslerini tekrar dener.
        /// </summary>
        public static void EnsureCatalogCloudIdIndexesBestEffort()
        {
            // Any error is logged and swallowed, so a caller gets no sign that the indexes were
            // not built.
            try
            {
                using (var conn = LocalDbContext.CreateOpenConnection(null))
                using (var cmd = conn.CreateCommand())
                {
                    // Foreign keys are switched on for this connection too, so the dedupe deletes
                    // meet the same checks as during Initialize.
                    cmd.CommandText = "PRAGMA foreign_keys = ON;";
                    cmd.ExecuteNonQuery();
                    EnsureCatalogCloudIdUniqueIndexes(cmd);
                }
            }
            catch (Exception ex)
            {
                Log("EnsureCatalogCloudIdIndexesBestEffort: " + ex.Message);
            }
        }

        /// <summary>
        /// Same check-then-ALTER as EnsureColumn, with the column name written into the SQL so no
        /// parameter is bound.
        /// </summary>
        private static void EnsureProductImageBlobColumn(SqliteCommand cmd)
        {
            cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info('Products') WHERE name = 'ImageBlob';";
            // A null scalar falls back to 0 and so counts as a missing column.
            if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0)
                return;

            cmd.CommandText = "ALTER TABLE Products ADD COLUMN ImageBlob BLOB;";
            cmd.ExecuteNonQuery();
            Log("Added Products.ImageBlob column.");
        }

        /// <summary>
        /// On a file that already has these columns, each call returns after its check.
        /// </summary>
        private static void EnsureLocalSalePaymentPosColumns(SqliteCommand cmd)
        {
            EnsureColumn(cmd, "LocalSalePayments", "PosAccountCloudId", "TEXT NULL");
            EnsureColumn(cmd, "LocalSalePayments", "AccountCloudId", "TEXT NULL");
            EnsureColumn(cmd, "LocalSalePayments", "PosAccountName", "TEXT NULL");
        }

        private static void EnsureLocalSalePaymentMealVoucherColumns(SqliteCommand cmd)
        {
            EnsureColumn(cmd, "LocalSalePayments", "MealVoucherOrganizationId", "TEXT NULL");
            EnsureColumn(cmd, "LocalSalePayments", "MealVoucherOrganizationName", "TEXT NULL");
        }

        /// <summary>
        /// No duplicate cleanup runs for FastSaleGroups, so if two rows already share a non-blank
        /// CloudGroupId the index cannot be built. The error is logged and the attempt repeats on
        /// the next Initialize.
        /// </summary>
        private static void EnsureFastSaleCloudGroupIdUniqueIndex(SqliteCommand cmd)
        {
            try
            {
                cmd.CommandText = @"
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_FastSaleGroups_CloudGroupId_uq""
ON FastSaleGroups(CloudGroupId) WHERE CloudGroupId IS NOT NULL AND length(trim(CloudGroupId)) > 0;";
                cmd.ExecuteNonQuery();
                Log("Created/verified partial UNIQUE index on FastSaleGroups(CloudGroupId).");
            }
            catch (Exception ex)
            {
                Log("CREATE UNIQUE INDEX FastSaleGroups(CloudGroupId) failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Aynı CloudPersonelId birden fazla satırda olmasın; tekil eşleme ile eski kayıtlar temizlenir.
        /// </summary>
        private static void EnsurePersonnelCloudIdUniqueIndex(SqliteCommand cmd)
        {
            try
            {
                // For each non-blank CloudPersonelId, the row with the largest UpdatedAt, else
                // LastPersonnelSyncAt, compared as text, is kept; on a tie the larger Id wins, and
                // every other row is deleted. Example: rows 3 and 7 share an id and neither has a
                // timestamp, so both sort as empty text and row 7 stays. Rows without a
                // CloudPersonelId are never deleted here.
                cmd.CommandText = @"
DELETE FROM t_kullanici
WHERE Id IN (
    SELECT Id FROM (
        SELECT Id,
               ROW_NUMBER() OVER (
                   PARTITION BY CloudPersonelId
                   ORDER BY COALESCE(UpdatedAt, LastPersonnelSyncAt, '') DESC, Id DESC
               ) AS rn
        FROM t_kullanici
        WHERE CloudPersonelId IS NOT NULL AND length(trim(CloudPersonelId)) > 0
    ) x
    WHERE rn > 1
);";
                // ExecuteNonQuery returns the number of deleted rows, and a log line is written
                // only when it is above zero.
                int deleted = cmd.ExecuteNonQuery();
                if (deleted > 0)
                    Log("Deleted " + deleted.ToString(CultureInfo.InvariantCulture) + " duplicate t_kullanici row(s) by CloudPersonelId.");

                // Built after the delete above, so no two remaining rows share a non-blank
                // CloudPersonelId when the index is created.
                cmd.CommandText = @"
CREATE UNIQUE INDEX IF NOT EXISTS IX_t_kullanici_CloudPersonelId_uq
ON t_kullanici(CloudPersonelId)
WHERE CloudPersonelId IS NOT NULL AND length(trim(CloudPersonelId)) > 0;";
                cmd.ExecuteNonQuery();

                // CloudKullaniciId gets no cleanup first. If it is already duplicated this
                // statement throws, and the catch logs it after the CloudPersonelId work has
                // already been applied.
                cmd.CommandText = @"
CREATE UNIQUE INDEX IF NOT EXISTS IX_t_kullanici_CloudKullaniciId_uq
ON t_kullanici(CloudKullaniciId)
WHERE CloudKullaniciId IS NOT NULL AND length(trim(CloudKullaniciId)) > 0;";
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Log("EnsurePersonnelCloudIdUniqueIndex: " + ex.Message);
            }
        }

        private static void EnsureColumn(SqliteCommand cmd, string table, string column, string sqlType)
        {
            cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info('" + table + "') WHERE name = @col;";
            // The shared command may still carry parameters. Clearing before binding @col, and
            // again after the check, keeps them out of the ALTER TABLE and every later statement.
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@col", column);
            bool exists = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
            cmd.Parameters.Clear();
            if (exists)
                return;

            cmd.CommandText = "ALTER TABLE " + table + " ADD COLUMN " + column + " " + sqlType + ";";
            cmd.ExecuteNonQuery();
            Log("Added " + table + "." + column);
        }

        /// <summary>
        /// Only reads: groups rows by non-blank CloudId, keeps groups with more than one row, and
        /// logs up to 20 of them with their counts.
        /// </summary>
        private static void LogDuplicateCloudIds(SqliteCommand cmd, string table)
        {
            cmd.CommandText = @"
SELECT CloudId, COUNT(*) AS Cnt
FROM """ + table + @"""
WHERE CloudId IS NOT NULL AND length(trim(CloudId)) > 0
GROUP BY CloudId
HAVING COUNT(*) > 1
LIMIT 20;";
            // The using block closes the reader before the shared command runs its next statement.
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    string cid = Convert.ToString(reader["CloudId"]);
                    long cnt = Convert.ToInt64(reader["Cnt"], CultureInfo.InvariantCulture);
                    Log("Duplicate CloudId in " + table + ": count=" + cnt.ToString(CultureInfo.InvariantCulture) + " CloudId=" + (cid ?? string.Empty));
                }
            }
        }

        /// <summary>
        /// Duplicate ProductGroups satırları silinmeden önce Products.ProductGroupId aynı CloudId grubunun MIN(Id) satırına çevrilir.
        /// </summary>
        private static void RemapDuplicateProductGroups(SqliteCommand cmd)
        {
            // Points each product that is in a duplicate group at the lowest Id among groups with
            // the same non-blank CloudId, the row that DeleteDuplicateProductGroups keeps.
            // Example: groups 2, 5 and 9 share a CloudId, so keepId is 2 and a product in group 9
            // moves to 2. Products already in group 2, or in a group with a blank CloudId, fall
            // outside the WHERE and keep their value.
            cmd.CommandText = @"
UPDATE Products
SET ProductGroupId = (
    SELECT MIN(g2.Id)
    FROM ProductGroups g1
    INNER JOIN ProductGroups g2
      ON g2.CloudId IS NOT NULL AND length(trim(g2.CloudId)) > 0
     AND g1.CloudId IS NOT NULL AND length(trim(g1.CloudId)) > 0
     AND g2.CloudId = g1.CloudId
    WHERE g1.Id = Products.ProductGroupId
)
WHERE ProductGroupId IN (
    SELECT g1.Id
    FROM ProductGroups g1
    INNER JOIN (
        SELECT CloudId, MIN(Id) AS keepId
        FROM ProductGroups
        WHERE CloudId IS NOT NULL AND length(trim(CloudId)) > 0
        GROUP BY CloudId
        HAVING COUNT(*) > 1
    ) d ON d.CloudId = g1.CloudId AND g1.Id <> d.keepId
);";
            int n = cmd.ExecuteNonQuery();
            if (n > 0)
                Log("Remapped ProductGroupId for " + n.ToString(CultureInfo.InvariantCulture) + " product row(s) (duplicate ProductGroups).");
        }

        private static void DeleteDuplicateProductGroups(SqliteCommand cmd)
        {
            // ROW_NUMBER ordered by Id numbers each CloudId's rows from the lowest Id, so rn > 1
            // deletes every row but MIN(Id). With foreign keys on, this fails while any product
            // still points at one of those rows.
            cmd.CommandText = @"
DELETE FROM ProductGroups
WHERE Id IN (
    SELECT Id FROM (
        SELECT Id,
               ROW_NUMBER() OVER (PARTITION BY CloudId ORDER BY Id) AS rn
        FROM ProductGroups
        WHERE CloudId IS NOT NULL AND length(trim(CloudId)) > 0
    ) x
    WHERE rn > 1
);";
            int rows = cmd.ExecuteNonQuery();
            if (rows > 0)
                Log("Deleted " + rows.ToString(CultureInfo.InvariantCulture) + " duplicate ProductGroups row(s).");
        }

        /// <summary>
        /// Merges products that share a non-blank CloudId into the row with the lowest Id. Child
        /// rows in three tables are first pointed at that row, fast-sale items that cannot move are
        /// removed, and then the extra product rows are deleted.
        /// </summary>
        private static void DeleteDuplicateProducts(SqliteCommand cmd)
        {
            // Rows that reference a duplicate product are moved to the MIN(Id) row of the same
            // CloudId, the row the delete below keeps.
            const string duplicateProductIds = @"
SELECT p1.Id
FROM Products p1
INNER JOIN (
    SELECT CloudId, MIN(Id) AS keepId
    FROM Products
    WHERE CloudId IS NOT NULL AND length(trim(CloudId)) > 0
    GROUP BY CloudId
    HAVING COUNT(*) > 1
) d ON d.CloudId = p1.CloudId AND p1.Id <> d.keepId";

            // Only these three tables are remapped. Moving variants and alternative barcodes keeps
            // them on the surviving product instead of losing them to ON DELETE CASCADE.
            foreach (string table in new[] { "ProductVariants", "ProductAlternativeBarcodes", "FastSaleItems" })
            {
                // UPDATE OR IGNORE skips a row whose new ProductId would break a UNIQUE index and
                // does not fail the statement. Example: products 10 and 14 share a CloudId; a
                // variant on 14 moves to 10, but a fast-sale item for group 1 and product 14 stays
                // put when group 1 already holds product 10.
                cmd.CommandText = "UPDATE OR IGNORE " + table + @"
SET ProductId = (
    SELECT MIN(p2.Id)
    FROM Products p1
    INNER JOIN Products p2 ON p2.CloudId = p1.CloudId
    WHERE p1.Id = " + table + @".ProductId
)
WHERE ProductId IN (" + duplicateProductIds + ");";
                cmd.ExecuteNonQuery();
            }

            // Fast-sale items still on a duplicate already exist for the kept product in the same group.
            cmd.CommandText = "DELETE FROM FastSaleItems WHERE ProductId IN (" + duplicateProductIds + ");";
            // FastSaleItems references Products without ON DELETE CASCADE, so while foreign keys
            // are on, leftover rows would make the product delete below fail.
            cmd.ExecuteNonQuery();
            // Uses the same ROW_NUMBER rule as for groups, so MIN(Id) per CloudId survives. Any
            // variant or alternative barcode still on a deleted row goes with it through ON DELETE
            // CASCADE.
            cmd.CommandText = @"
DELETE FROM Products
WHERE Id IN (
    SELECT Id FROM (
        SELECT Id,
               ROW_NUMBER() OVER (PARTITION BY CloudId ORDER BY Id) AS rn
        FROM Products
        WHERE CloudId IS NOT NULL AND length(trim(CloudId)) > 0
    ) x
    WHERE rn > 1
);";
            int rows = cmd.ExecuteNonQuery();
            if (rows > 0)
                Log("Deleted " + rows.ToString(CultureInfo.InvariantCulture) + " duplicate Products row(s).");
        }
    }
}
