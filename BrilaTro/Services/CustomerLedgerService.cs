/*
 * Builds a customer's account statement from the local SQLite database. Both loaders append into
 * one shared tuple list over a single open connection. Veresiye (credit) sales add debt, veresiye
 * refunds and collections add credit. The merged list is sorted by date and turned into movements
 * that carry a running balance of debt minus credit. GetTotals sums any such list, so for a full
 * list from GetMovements its net equals the last running balance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    /// <summary>
    /// Müşterinin yerel veresiye satışları ve tahsilatlarından tarih sıralı, yürüyen bakiyeli cari hareket listesi üretir.
    /// </summary>
    public static class CustomerLedgerService
    {
        public static List<CustomerLedgerMovement> GetMovements(int customerId)
        {
            // Tuple fields: date, document number, description, debt, credit, local sale id (null
            // for collections).
            List<ValueTuple<DateTime, string, string, decimal, decimal, string?>> raw =
                new List<ValueTuple<DateTime, string, string, decimal, decimal, string?>>();

            using (SqliteConnection cn = LocalDbContext.CreateOpenConnection())
            {
                LoadCreditSales(cn, customerId, raw);
                LoadCollections(cn, customerId, raw);
            }

            // List.Sort is not stable, so rows with identical timestamps can appear in either
            // order. Rows whose date could not be parsed get MinValue and sort first.
            raw.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            List<CustomerLedgerMovement> list = new List<CustomerLedgerMovement>();
            decimal run = 0m;
            foreach (var r in raw)
            {
                // For example, a 100 veresiye sale followed by a 40 collection gives running
                // balances of 100 and then 60.
                run += r.Item4 - r.Item5;
                list.Add(new CustomerLedgerMovement
                {
                    MovementDate = r.Item1,
                    DocumentNo = r.Item2 ?? string.Empty,
                    Description = r.Item3 ?? string.Empty,
                    Debt = r.Item4,
                    Credit = r.Item5,
                    RunningBalance = run,
                    LocalSaleId = r.Item6
                });
            }

            return list;
        }

        /// <summary>Yalnız ledger tarafı: borç/veresiye − tahsilat.</summary>
        public static (decimal DebtTally, decimal CreditTally, decimal NetMovementSum) GetTotals(
            IList<CustomerLedgerMovement> movements)
        {
            // A null or empty list yields all zeros rather than an error.
            if (movements == null || movements.Count == 0) return (0m, 0m, 0m);
            decimal d = 0m;
            decimal c = 0m;
            foreach (var m in movements)
            {
                d += m.Debt;
                c += m.Credit;
            }

            // The net is debt minus credit, so a positive value means the customer owes money.
            return (d, c, d - c);
        }

        private static void LoadCreditSales(
            SqliteConnection cn,
            int customerId,
            List<ValueTuple<DateTime, string, string, decimal, decimal, string?>> raw)
        {
            using (SqliteCommand cmd = cn.CreateCommand())
            {
                // The query prefers the cloud document number unless it is empty, skips cancelled
                // sales, and keeps a sale if its own payment type is credit/veresiye or any of its
                // payment lines is. CreditPay sums only those credit lines.
                cmd.CommandText = @"
SELECT s.SaleDate,
       COALESCE(NULLIF(s.CloudDocumentNo,''), s.LocalDocumentNo) AS DocNo,
       s.PaymentType,
       s.NetTotal,
       (
           SELECT IFNULL(SUM(p.Amount), 0)
           FROM LocalSalePayments p
           WHERE p.LocalSaleId = s.LocalSaleId
             AND LOWER(IFNULL(p.PaymentType,'')) IN ('credit','veresiye')
       ) AS CreditPay,
       s.LocalSaleId
FROM LocalSales s
WHERE s.CustomerId = @CustomerId
  AND IFNULL(s.Status,'') <> 'Cancelled'
  AND (
        LOWER(IFNULL(s.PaymentType,'')) IN ('credit','veresiye')
        OR EXISTS (
            SELECT 1 FROM LocalSalePayments p
            WHERE p.LocalSaleId = s.LocalSaleId
              AND LOWER(IFNULL(p.PaymentType,'')) IN ('credit','veresiye')
        )
      )
ORDER BY s.SaleDate;";
                cmd.Parameters.AddWithValue("@CustomerId", customerId);
                using (SqliteDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        DateTime d = ParseDate(dr.IsDBNull(0) ? null : dr.GetString(0));
                        string doc = dr.IsDBNull(1) ? string.Empty : dr.GetString(1);
                        string pt = dr.IsDBNull(2) ? string.Empty : dr.GetString(2);
                        // Amounts are read as double and then converted to decimal.
                        decimal net = dr.IsDBNull(3) ? 0m : Convert.ToDecimal(dr.GetDouble(3));
                        decimal creditPay = dr.IsDBNull(4) ? 0m : Convert.ToDecimal(dr.GetDouble(4));
                        // A null sale id becomes an empty string.
                        string? saleId = dr.IsDBNull(5) ? string.Empty : dr.GetString(5);

                        // A sale paid wholly on credit contributes its full net total. A split
                        // payment contributes only its credit lines. For example, net 250 paid as
                        // 150 cash and 100 veresiye gives a debt of 100.
                        decimal debt = IsCreditPayment(pt) ? net : creditPay;
                        // Zero or negative amounts add no movement.
                        if (debt <= 0m) continue;

                        string kind = string.Equals(pt, "Refund", StringComparison.OrdinalIgnoreCase)
                            ? "İade (veresiye)" : "Veresiye satış";
                        // A refund's amount goes in the credit column, which lowers the running
                        // balance instead of raising it.
                        if (string.Equals(pt, "Refund", StringComparison.OrdinalIgnoreCase))
                            raw.Add((d, doc, kind, 0m, debt, saleId));
                        else
                            raw.Add((d, doc, kind, debt, 0m, saleId));
                    }
                }
            }
        }

        private static void LoadCollections(
            SqliteConnection cn,
            int customerId,
            List<ValueTuple<DateTime, string, string, decimal, decimal, string?>> raw)
        {
            using (SqliteCommand cmd = cn.CreateCommand())
            {
                cmd.CommandText = @"
SELECT CollectedAt, CollectionId, Amount, PaymentType
FROM CustomerCollections
WHERE CustomerId = @CustomerId
ORDER BY CollectedAt;";
                cmd.Parameters.AddWithValue("@CustomerId", customerId);
                using (SqliteDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        DateTime d = ParseDate(dr.IsDBNull(0) ? null : dr.GetString(0));
                        string doc = dr.IsDBNull(1) ? string.Empty : dr.GetString(1);
                        decimal amt = dr.IsDBNull(2) ? 0m : Convert.ToDecimal(dr.GetDouble(2));
                        string pt = dr.IsDBNull(3) ? string.Empty : dr.GetString(3);
                        // Collections that are zero or negative are dropped.
                        if (amt <= 0m) continue;
                        // Only the payment type "Card" (any case) is labelled as card; every other
                        // type, including blank, is labelled as cash.
                        string kind = string.Equals(pt, "Card", StringComparison.OrdinalIgnoreCase)
                            ? "Kredi kartı" : "Nakit";
                        raw.Add((d, doc, "Tahsilat (" + kind + ")", 0m, amt, null));
                    }
                }
            }
        }

        /// <summary>
        /// Trims the value and matches either spelling in any case. A null value counts as not
        /// credit.
        /// </summary>
        private static bool IsCreditPayment(string paymentType)
        {
            string pt = (paymentType ?? string.Empty).Trim();
            return pt.Equals("Credit", StringComparison.OrdinalIgnoreCase)
                   || pt.Equals("Veresiye", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries day-first dotted text exactly, then invariant round-trip, then tr-TR as local time,
        /// then the current culture; blank or unparseable input gives MinValue.
        /// </summary>
        private static DateTime ParseDate(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return DateTime.MinValue;
            DateTime r;
            // The day-first dotted tr-TR formats are tried first, so a value such as 3.4 reads as
            // day 3 of month 4 before the looser parsers run.
            if (DateTime.TryParseExact(raw.Trim(), new[] { "d.M.yyyy", "d.M.yyyy H:mm", "d.M.yyyy H:mm:ss" }, CultureInfo.GetCultureInfo("tr-TR"), DateTimeStyles.AssumeLocal, out r)) return r;
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out r)) return r;
            if (DateTime.TryParse(raw, CultureInfo.GetCultureInfo("tr-TR"), DateTimeStyles.AssumeLocal, out r)) return r;
            if (DateTime.TryParse(raw, out r)) return r;
            return DateTime.MinValue;
        }
    }
}
