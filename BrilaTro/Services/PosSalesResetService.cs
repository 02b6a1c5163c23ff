/*
 * Clears the locally stored POS sales data after a password dialog, inside one SQLite transaction.
 * ClearAllSalesData first runs the schema helpers of the shift, report and customer services on a
 * command bound to the transaction. It then deletes the sync queue, payments, lines and sales, and
 * optionally collections and shifts. Z and day-end reports are deleted in every case. The row
 * counts are returned in a ResetResult and can be written to the sale sync log after the commit.
 */
using System;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;
using BrilaTro.Forms;

namespace BrilaTro.Services
{
    /// <summary>
    /// Parola onayıyla yerel satış ve kuyruk kayıtlarını temizler.
    /// </summary>
    public static class PosSalesResetService
    {
        private const string ResetPassword = "112233";

        public static bool IsAuthorizedResetPassword(string password)
        {
            // A null password is treated as empty. The comparison is ordinal and untrimmed, so
            // surrounding spaces or a difference in case fail.
            return string.Equals(password ?? string.Empty, ResetPassword, StringComparison.Ordinal);
        }

        public static bool TryAuthorizeReset(IWin32Window owner)
        {
            // Only an OK dialog result authorizes the reset. When the owner is null, the dialog is
            // shown without a parent window.
            using (SalesResetPasswordForm f = new SalesResetPasswordForm())
            return owner != null
                ? f.ShowDialog(owner) == DialogResult.OK
                : f.ShowDialog() == DialogResult.OK;
        }

        /// <summary>
        /// clearHeldSale: a sale that is held (not completed) lives in the same LocalSales tables,
        /// so it goes with them; logToSyncFile writes the summary to the sale sync log.
        /// </summary>
        public static ResetResult ClearAllSalesData(bool clearShifts = true, bool clearCollections = true, bool clearHeldSale = true, bool logToSyncFile = false)
        {
            ResetResult r = new ResetResult();
            using (SqliteConnection cn = LocalDbContext.CreateOpenConnection())
            using (SqliteTransaction tx = cn.BeginTransaction())
            {
                // Şema yardımcılarını aynı bağlantı ve işlem üzerinde çalıştır.
                using (SqliteCommand cmd = cn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "PRAGMA foreign_keys = ON;";
                    cmd.ExecuteNonQuery();
                    PosShiftService.EnsureSchema(cmd);
                    PosZReportService.EnsureSchema(cmd);
                    PosDayEndReportService.EnsureSchema(cmd);
                    CustomerService.EnsureSchema(cmd);
                }
                r.SyncQueueDeleted = ExecuteDelete(cn, tx, "DELETE FROM SyncQueue;");
                // Payments and lines are deleted before LocalSales, children before the parent, so
                // a foreign key from them to the sale cannot block the parent delete.
                r.PaymentsDeleted = ExecuteDelete(cn, tx, "DELETE FROM LocalSalePayments;");
                r.LinesDeleted = ExecuteDelete(cn, tx, "DELETE FROM LocalSaleLines;");
                r.SalesDeleted = ExecuteDelete(cn, tx, "DELETE FROM LocalSales;");

                if (clearCollections)
                    r.CollectionsDeleted = ExecuteDelete(cn, tx, "DELETE FROM CustomerCollections;");

                if (clearShifts)
                    r.ShiftsDeleted = ExecuteDelete(cn, tx, "DELETE FROM PosShifts;");

                // These two tables are cleared whatever the flags say, and their counts are not
                // kept, so the summary leaves them out.
                ExecuteDelete(cn, tx, "DELETE FROM PosZReports;");
                ExecuteDelete(cn, tx, "DELETE FROM PosDayEndReports;");

                // If any delete throws before this point, the commit is skipped and disposing the
                // transaction rolls back every delete together.
                tx.Commit();
            }

            // Logging runs only after a successful commit. Newlines are replaced with spaces so
            // the summary fits on one log line.
            if (logToSyncFile)
                SaleSyncLog.Sync("SALES RESET " + r.ToSummaryText().Replace(Environment.NewLine, " "));
            return r;
        }

        private static int ExecuteDelete(SqliteConnection cn, SqliteTransaction tx, string sql)
        {
            using (SqliteCommand cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = sql;
                // Returns the number of rows the statement removed, which the caller stores in
                // ResetResult.
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A count stays 0 for any table that a false flag left untouched.
        /// </summary>
        public sealed class ResetResult
        {
            public int SyncQueueDeleted { get; set; }
            public int PaymentsDeleted { get; set; }
            public int LinesDeleted { get; set; }
            public int SalesDeleted { get; set; }
            public int CollectionsDeleted { get; set; }
            public int ShiftsDeleted { get; set; }

            public string ToSummaryText()
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine("Silinen kayıtlar:");
                sb.AppendLine("• Satış: " + SalesDeleted);
                sb.AppendLine("• Satır: " + LinesDeleted);
                sb.AppendLine("• Ödeme: " + PaymentsDeleted);
                sb.AppendLine("• Senkron kuyruğu: " + SyncQueueDeleted);
                sb.AppendLine("• Müşteri tahsilat: " + CollectionsDeleted);
                sb.AppendLine("• Vardiya: " + ShiftsDeleted);
                // TrimEnd removes the newline left by the final AppendLine.
                return sb.ToString().TrimEnd();
            }
        }
    }
}
