/*
 * Deletes local sales that are marked Synced and are older than a retention window, skipping any
 * sale that still has a Pending or Failed queue entry. All deletions happen in one transaction.
 * The retention setting is clamped to between 7 and 365 days. The result reports the days and
 * cutoff used together with the number of sales removed.
 */
using System;
using System.Globalization;
using System.Linq;
using Dapper;
using BrilaTro.Data;

namespace BrilaTro.Services
{
    /// <summary>
    /// SalesPurged stays 0 when nothing matched or the purge failed.
    /// </summary>
    public sealed class PosLocalSalesPurgeResult
    {
        public int RetentionDays { get; set; }

        public DateTime CutoffUtc { get; set; }

        public int SalesPurged { get; set; }
    }

    /// <summary>
    /// Cloud'a senkronize satışları cihazda saklama süresinden sonra temizler.
    /// Bekleyen/hatali olanlara dokunmaz.
    /// </summary>
    public sealed class PosLocalSalesRetentionService
    {
        private readonly AppSettingsService _settings;

        public PosLocalSalesRetentionService(AppSettingsService settings = null)
        {
            _settings = settings ?? new AppSettingsService();
        }

        public int GetRetentionDays()
        {
            // The default is 30 days; 3 is raised to 7 and 1000 is lowered to 365.
            var days = _settings.GetInt("LocalSalesRetentionDays", 30);
            if (days < 7)
            {
                days = 7;
            }

            if (days > 365)
            {
                days = 365;
            }

            return days;
        }

        public PosLocalSalesPurgeResult PurgeSyncedOlderThanRetention()
        {
            var retentionDays = GetRetentionDays();
            var cutoffUtc = DateTime.UtcNow.AddDays(-retentionDays);
            // The cutoff is passed as text, so the CreatedAt comparison relies on CreatedAt being
            // stored in a format that sorts the same way.
            var cutoffIso = cutoffUtc.ToString("o", CultureInfo.InvariantCulture);

            try
            {
                using (var cn = LocalDbContext.CreateOpenConnection())
                using (var tx = cn.BeginTransaction())
                {
                    // The NOT IN filter protects a sale marked Synced whose queue entries are
                    // still Pending or Failed.
                    var saleIds = cn.Query<string>(@"
SELECT LocalSaleId
FROM LocalSales
WHERE SyncStatus = 'Synced'
  AND CreatedAt < @Cutoff
  AND LocalSaleId NOT IN (
      SELECT LocalSaleId FROM SyncQueue
      WHERE Status IN ('Pending', 'Failed')
  );",
                        new { Cutoff = cutoffIso }, tx).ToList();

                    if (saleIds.Count == 0)
                    {
                        tx.Commit();
                        return new PosLocalSalesPurgeResult
                        {
                            RetentionDays = retentionDays,
                            CutoffUtc = cutoffUtc
                        };
                    }

                    foreach (var id in saleIds)
                    {
                        // Payments, lines and queue rows are deleted before the sale row itself.
                        cn.Execute("DELETE FROM LocalSalePayments WHERE LocalSaleId=@id;", new { id }, tx);
                        cn.Execute("DELETE FROM LocalSaleLines WHERE LocalSaleId=@id;", new { id }, tx);
                        cn.Execute("DELETE FROM SyncQueue WHERE LocalSaleId=@id;", new { id }, tx);
                        cn.Execute("DELETE FROM LocalSales WHERE LocalSaleId=@id;", new { id }, tx);
                    }

                    // All deletions commit together. An exception disposes the transaction without
                    // committing, so none of the deletions are kept.
                    tx.Commit();
                    return new PosLocalSalesPurgeResult
                    {
                        RetentionDays = retentionDays,
                        CutoffUtc = cutoffUtc,
                        SalesPurged = saleIds.Count
                    };
                }
            }
            catch
            {
                // Errors are swallowed, and the caller gets the same days and cutoff with zero
                // sales purged.
                return new PosLocalSalesPurgeResult
                {
                    RetentionDays = retentionDays,
                    CutoffUtc = cutoffUtc
                };
            }
        }
    }
}
