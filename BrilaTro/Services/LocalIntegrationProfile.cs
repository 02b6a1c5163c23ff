/*
 * Prepares and inspects a separate local database for sync and POS tests against an API on the
 * loopback address. Seed stores fixed test credentials and the device code, SeedPendingSales adds
 * one cash and one credit sale with queue entries, EnqueueOfflineReports closes the current Z
 * period and day-end report, and PrintQueueStatus prints report, queue and sale state. Every
 * public method except PrintProfile first calls RefuseUserDatabase, which stops the run when the
 * active database is the desktop user's file. Seed must run before EnqueueOfflineReports, because
 * that method checks for the stored device code.
 */
using System;
using System.Globalization;
using System.IO;
using Dapper;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;

namespace BrilaTro.Services
{
    /// <summary>Yalnızca paralel Sync/POS test DB'sini hazırlar. Kullanıcı DB'sini ASLA değiştirmez.</summary>
    internal static class LocalIntegrationProfile
    {
        public const string DeviceCode = "TORTADOR-POS-11111111-1111-4111-8111-111111111111";
        public const string LocalApiRoot = "http://127.0.0.1:5299/";
        public const string FirmaId = "90011";
        public const string TenantId = "4";
        public const string ApiKey = "local-sync-test-key";
        public const string ProductId = "11111111-2222-3333-4444-555555555555";
        public const string CreditCariId = "33333333-2222-3333-4444-555555555555";

        /// <summary>
        /// The same values are written under both the general keys and the Pos-prefixed keys.
        /// Setting FiscalOnlineMode to "false" is part of the profile. The guard runs before any
        /// settings are written, so a refused run changes nothing.
        /// </summary>
        public static void Seed()
        {
            RefuseUserDatabase();
            var settings = new AppSettingsService();
            settings.Upsert("CloudBaseUrl", LocalApiRoot);
            settings.Upsert("ApiKey", ApiKey);
            settings.Upsert("PosApiKey", ApiKey);
            settings.Upsert("FirmaId", FirmaId);
            settings.Upsert("PosFirmaId", FirmaId);
            settings.Upsert("TenantId", TenantId);
            settings.Upsert("PosTenantId", TenantId);
            settings.Upsert("PosDeviceCode", DeviceCode);
            settings.Upsert("PosSyncEnabled", "true");
            settings.Upsert("FiscalOnlineMode", "false");
            settings.Upsert("FirmaAdi", "Yerel Sync Test");
        }

        /// <summary>
        /// Reads the effective values back through CloudApiSettings so the output shows what the
        /// sync code will actually use. It exits the process with code 3 when the URL does not
        /// start with the loopback prefix, case-insensitively. It only prints values and has no
        /// database guard.
        /// </summary>
        public static void PrintProfile()
        {
            var settings = new AppSettingsService();
            var url = CloudApiSettings.GetCloudBaseUrl(settings);
            Console.WriteLine("PROFILE-DB=" + LocalDbContext.DatabaseFilePath);
            Console.WriteLine("PROFILE-URL=" + url);
            Console.WriteLine("PROFILE-FIRMA=" + CloudApiSettings.GetFirmaId(settings));
            Console.WriteLine("PROFILE-TENANT=" + CloudApiSettings.GetTenantId(settings));
            Console.WriteLine("PROFILE-DEVICE=" + settings.GetValueDatabaseOnly("PosDeviceCode"));
            if (!url.StartsWith("http://127.0.0.1:5299", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("PROFILE-URL-REJECTED");
                Environment.Exit(3);
            }
        }

        public static void EnqueueOfflineReports()
        {
            RefuseUserDatabase();
            // A missing setting becomes an empty string and so fails the comparison below. This
            // throws unless Seed has already stored DeviceCode.
            var device = (new AppSettingsService().GetValueDatabaseOnly("PosDeviceCode") ?? string.Empty).Trim();
            if (!string.Equals(device, DeviceCode, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Test cihaz kodu profilde yok.");

            // The Z report and the day-end report are built from one period range, so both cover
            // the same time span.
            var range = PosZReportService.GetCurrentPeriodRange();
            var zId = PosZReportService.CloseCurrentPeriod("local-test", range, device);
            var dayId = PosDayEndReportService.SaveAndEnqueue("local-test", range, device);
            Console.WriteLine("ENQUEUE zId=" + zId.ToString(CultureInfo.InvariantCulture)
                + " dayId=" + dayId.ToString(CultureInfo.InvariantCulture));
            PrintQueueStatus();
        }

        public static void SeedPendingSales()
        {
            RefuseUserDatabase();
            var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                // INSERT OR IGNORE with the fixed Id 9001 lets repeated runs keep the existing
                // customer instead of failing. The credit sale below refers to this Id.
                cn.Execute(@"
INSERT OR IGNORE INTO Customers(Id, FullName, Phone, Email, Balance, IsActive, CloudCariId, CariKodu)
VALUES(9001, 'Yerel Test Cari', '', '', 0, 1, @cari, 'LOCAL-CARI-1');", new { cari = CreditCariId });

                // The cash sale is fully paid at 20, while the credit sale is 10 with 0 paid. This
                // gives one sale with a payment row and one without.
                InsertSale(cn, "LOCAL-CASH-1", "FIS-CASH-1", "Cash", null, null, 20m, 20m, now);
                InsertSale(cn, "LOCAL-CREDIT-1", "FIS-CREDIT-1", "Credit", 9001, "Yerel Test Cari", 10m, 0m, now);
            }
            Console.WriteLine("SALES-SEEDED cash=LOCAL-CASH-1 credit=LOCAL-CREDIT-1");
        }

        public static void PrintQueueStatus()
        {
            RefuseUserDatabase();
            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                foreach (var row in cn.Query(
                    "SELECT Id, Synced, DeviceCode FROM PosZReports ORDER BY Id"))
                {
                    Console.WriteLine("Z id=" + row.Id + " synced=" + row.Synced + " device=" + row.DeviceCode);
                }
                foreach (var row in cn.Query(
                    "SELECT Id, Synced, DeviceCode FROM PosDayEndReports ORDER BY Id"))
                {
                    Console.WriteLine("DAY id=" + row.Id + " synced=" + row.Synced + " device=" + row.DeviceCode);
                }
                // IFNULL turns a null LastError into an empty string, so the output shows "err="
                // instead of a null value. Sale output uses the same handling for CloudDocumentNo.
                foreach (var row in cn.Query(
                    "SELECT EntityType, EntityId, Status, IFNULL(LastError,'') AS LastError FROM SyncQueue ORDER BY Id"))
                {
                    Console.WriteLine("QUEUE " + row.EntityType + " entity=" + row.EntityId
                        + " status=" + row.Status + " err=" + row.LastError);
                }
                foreach (var row in cn.Query(
                    "SELECT LocalSaleId, SyncStatus, IFNULL(CloudDocumentNo,'') AS CloudDocumentNo FROM LocalSales ORDER BY Id"))
                {
                    Console.WriteLine("SALE " + row.LocalSaleId + " status=" + row.SyncStatus
                        + " doc=" + row.CloudDocumentNo);
                }
            }
        }

        /// <summary>
        /// Writes one sale, one line, an optional payment and one Pending SyncQueue entry, all
        /// keyed by the same LocalSaleId on the given open connection.
        /// </summary>
        private static void InsertSale(
            SqliteConnection cn, string id, string doc, string payment,
            int? customerId, string customerName, decimal total, decimal paid, string now)
        {
            cn.Execute(@"
INSERT INTO LocalSales(LocalSaleId, LocalDocumentNo, SaleDate, PaymentType, CustomerId, CustomerName, GrossTotal, DiscountTotal, NetTotal, PaidTotal, ChangeTotal, Status, SyncStatus, CreatedAt, UpdatedAt)
VALUES(@id, @doc, @now, @payment, @customerId, @customerName, @total, 0, @total, @paid, 0, 'Completed', 'Pending', @now, @now);",
                new { id, doc, now, payment, customerId, customerName, total, paid });

            cn.Execute(@"
INSERT INTO LocalSaleLines(LocalSaleId, LocalLineId, ProductId, Barcode, ProductName, Quantity, UnitPrice, Discount, LineTotal, VatRate, CreatedAt)
VALUES(@id, @line, @product, 'LOCALTEST001', 'Yerel Test Urun', @qty, 10, 0, @total, 0, @now);",
                new { id, line = id + "-L1", product = ProductId, qty = total / 10m, total, now });

            // A payment row is added only for a positive paid amount. The credit sale, with 0
            // paid, therefore has no LocalSalePayments row.
            if (paid > 0m)
            {
                cn.Execute(@"
INSERT INTO LocalSalePayments(LocalSaleId, PaymentType, Amount, CreatedAt)
VALUES(@id, @payment, @paid, @now);", new { id, payment, paid, now });
            }

            // The entry starts as Pending with RetryCount 0 and a "{}" payload. Both LocalSaleId
            // and EntityId hold the sale id.
            cn.Execute(@"
INSERT INTO SyncQueue(LocalSaleId, EntityType, EntityId, Action, PayloadJson, Status, RetryCount, CreatedAt, UpdatedAt)
VALUES(@id, 'Sale', @id, 'Upsert', '{}', 'Pending', 0, @now, @now);", new { id, now });
        }

        /// <summary>
        /// Both paths are made absolute before the case-insensitive comparison, so relative and
        /// absolute spellings of the same file are treated as a match.
        /// </summary>
        private static void RefuseUserDatabase()
        {
            var target = Path.GetFullPath(LocalDbContext.DatabaseFilePath);
            var user = Path.GetFullPath(LocalAppDataBootstrap.DatabaseFilePath);
            if (string.Equals(target, user, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Test komutu mevcut masaüstü veritabanında çalışamaz.");
        }
    }
}
