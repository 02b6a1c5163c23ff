using System;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;
using BrilaTro.Services;

namespace BrilaTro
{
    /// <summary>
    /// Verifies ShiftId column on legacy and fresh local SQLite databases.
    /// </summary>
    internal static class LocalDbShiftIdMigrationSelfTest
    {
        public static int Run()
        {
            // Registers the native SQLite provider before any SqliteConnection is opened.
            SQLitePCL.Batteries_V2.Init();
            var root = Path.Combine(Path.GetTempPath(), "TortadorShiftIdTest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            var reportPath = Path.Combine(root, "result.txt");

            void Line(string line)
            {
                // Appending line by line keeps partial output if a later step throws. The console
                // write is wrapped so a missing console cannot abort the run.
                SafeFileLogger.AppendText(reportPath, line + Environment.NewLine, null);
                try { Console.WriteLine(line); } catch { }
            }

            Line("Temp=" + root);
            try
            {
                var legacyPath = Path.Combine(root, "old", "OblaLiaLocal.db");
                Directory.CreateDirectory(Path.GetDirectoryName(legacyPath)!);
                CreateLegacyLocalSalesWithoutShiftId(legacyPath);

                // The migration is only proven if the column is absent before Initialize, so an
                // existing ShiftId here is treated as a failure.
                var colBefore = TryReadShiftId(legacyPath);
                if (colBefore != null) throw new InvalidOperationException("Legacy DB unexpectedly already has ShiftId.");

                LocalDbContext.ConfigureDatabasePath(legacyPath);
                LocalDbInitializer.Initialize();

                var colAfter = TryReadShiftId(legacyPath);
                if (colAfter == null) throw new InvalidOperationException("OLD DB: ShiftId missing after Initialize.");
                Line("OLD DB OK: type=" + colAfter!.Item1 + " notnull=" + colAfter.Item2);

                var freshPath = Path.Combine(root, "fresh", "OblaLiaLocal.db");
                Directory.CreateDirectory(Path.GetDirectoryName(freshPath)!);
                LocalDbContext.ConfigureDatabasePath(freshPath);
                LocalDbInitializer.Initialize();
                var fresh = TryReadShiftId(freshPath);
                if (fresh == null) throw new InvalidOperationException("FRESH DB: ShiftId missing after Initialize.");
                Line("FRESH DB OK: type=" + fresh!.Item1 + " notnull=" + fresh.Item2);

                // The last configured path is still the fresh file, so this second Initialize runs
                // against a database that already has ShiftId. Any exception lands in the catch
                // and fails the test.
                LocalDbInitializer.Initialize();
                Line("Idempotent re-init OK");
                // Apart from the column type, these lines write fixed text and record no further
                // checked state.
                Line("ALIAS=o -> LocalSales");
                Line("COLUMN=ShiftId TYPE=" + fresh.Item1);
                Line("MIGRATION=LocalDbInitializer.Initialize + EnsureColumn(LocalSales,ShiftId)");
                Line("ALL SHIFTID MIGRATION TESTS PASSED");
                // The copy overwrites any earlier report, so the fixed path always holds the
                // latest run.
                File.Copy(reportPath, Path.Combine(Path.GetTempPath(), "TortadorShiftIdMigrationResult.txt"), true);
                return 0;
            }
            catch (Exception ex)
            {
                Line("FAIL: " + ex);
                // Wrapped so a failed copy cannot replace the exit code 1 with an exception.
                try { File.Copy(reportPath, Path.Combine(Path.GetTempPath(), "TortadorShiftIdMigrationResult.txt"), true); } catch { }
                return 1;
            }
        }

        /// <summary>
        /// Builds LocalSales with every column except ShiftId and two rows, so the migration has to
        /// alter a populated table. Any existing file is deleted first so the schema is exactly
        /// this one.
        /// </summary>
        private static void CreateLegacyLocalSalesWithoutShiftId(string dbPath)
        {
            if (File.Exists(dbPath)) File.Delete(dbPath);
            var csb = new SqliteConnectionStringBuilder { DataSource = dbPath };
            using var con = new SqliteConnection(csb.ToString());
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
CREATE TABLE LocalSales (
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
    CloudSaleId TEXT NULL,
    CloudDocumentNo TEXT NULL,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);
INSERT INTO LocalSales
(LocalSaleId, LocalDocumentNo, SaleDate, PaymentType, GrossTotal, DiscountTotal, NetTotal, PaidTotal, ChangeTotal, Status, SyncStatus, CreatedAt, UpdatedAt)
VALUES
('sale-orig', 'DOC-1', '2026-01-01 10:00:00', 'Cash', 10, 0, 10, 10, 0, 'Completed', 'Pending', '2026-01-01', '2026-01-01');
INSERT INTO LocalSales
(LocalSaleId, LocalDocumentNo, SaleDate, PaymentType, GrossTotal, DiscountTotal, NetTotal, PaidTotal, ChangeTotal, Status, SyncStatus, CreatedAt, UpdatedAt)
VALUES
('sale-ref', 'DOC-R1', '2026-01-01 11:00:00', 'Refund', 10, 0, 10, 10, 0, 'Completed', 'Pending', '2026-01-01', '2026-01-01');";
            cmd.ExecuteNonQuery();
        }

        private static Tuple<string, int>? TryReadShiftId(string dbPath)
        {
            var csb = new SqliteConnectionStringBuilder { DataSource = dbPath };
            using var con = new SqliteConnection(csb.ToString());
            con.Open();
            using var cmd = con.CreateCommand();
            // notnull is bracketed because NOTNULL is an SQLite keyword.
            cmd.CommandText = "SELECT name, type, [notnull] FROM pragma_table_info('LocalSales') WHERE name = 'ShiftId';";
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            return Tuple.Create(
                Convert.ToString(r["type"]) ?? string.Empty,
                Convert.ToInt32(r["notnull"], CultureInfo.InvariantCulture));
        }
    }
}
