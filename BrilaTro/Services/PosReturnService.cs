/*
 * Lists completed sales from the local SQLite database for the return screen, loads one sale with
 * the quantity still returnable on each line, and records a return as a new LocalSales row with
 * PaymentType 'Refund' that points back through OriginalLocalSaleId. SearchSales and GetSaleDetail
 * work out returned amounts by summing the lines of completed refund rows that reference the
 * original sale, matched per line by the copied LocalLineId. CompleteReturn checks a request
 * against GetSaleDetail. In one transaction it then rechecks quantities, writes the refund header,
 * lines, payment rows and a SyncQueue entry, and raises local stock. An idempotency key stored on
 * the refund header lets a repeated request return the earlier refund instead of writing a second
 * one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;

namespace BrilaTro.Services
{
    /// <summary>
    /// Satış / iade ekranı için yerel SQLite işlemleri (Modern POS — Satış ve İade).
    /// İade, yeni bir satış (veresiye vb.) kaydı açmadan, orijinal satışa bağlı
    /// "PaymentType = 'Refund'" başlıklı ayrı bir LocalSales satırı olarak kaydedilir.
    /// </summary>
    public sealed class PosReturnService
    {
        /// <summary>
        /// Default page size. SearchSales falls back to it when a filter's Limit is zero or
        /// negative.
        /// </summary>
        public const int DefaultPageSize = 40;

        /// <summary>
        /// Return-state choice applied by SearchSales after the query. NotReturned keeps rows whose
        /// status key is None and Partial keeps rows whose key is Partial. Rows whose key is Full
        /// are skipped before this choice is looked at, for every value.
        /// </summary>
        public enum ReturnStatusFilter
        {
            All,
            NotReturned,
            Partial,
            Full
        }

        /// <summary>
        /// Search input for SearchSales. Start and End bound the sale date inclusively. A blank
        /// PaymentType, CashierName or CustomerName, or a null ShiftId, adds no condition. When
        /// set, those values must match the column exactly, while SearchText is matched loosely
        /// across several fields.
        /// </summary>
        public sealed class SaleSearchFilter
        {
            public DateTime Start { get; set; }
            public DateTime End { get; set; }
            public string SearchText { get; set; }
            public string PaymentType { get; set; }
            public string CashierName { get; set; }
            public long? ShiftId { get; set; }
            public string CustomerName { get; set; }
            public ReturnStatusFilter ReturnStatus { get; set; }
            /// <summary>
            /// Counts raw matching rows before return-status filtering, not listed items.
            /// SearchSales resets a negative value to 0.
            /// </summary>
            public int Offset { get; set; }
            public int Limit { get; set; } = DefaultPageSize;
        }

        public sealed class SaleListItem
        {
            public string LocalSaleId { get; set; }
            public string LocalDocumentNo { get; set; }
            public string CloudDocumentNo { get; set; }
            public string SaleDate { get; set; }
            public string PaymentType { get; set; }
            public string CustomerName { get; set; }
            public string CashierName { get; set; }
            public long? ShiftId { get; set; }
            public decimal NetTotal { get; set; }
            /// <summary>
            /// Either "None" or "Partial", as produced by StatusFromQtys. Rows with a Full status
            /// are not listed.
            /// </summary>
            public string ReturnStatusKey { get; set; }
            public string ReturnStatusLabel { get; set; }
        }

        /// <summary>
        /// A sold line as offered for return. GetSaleDetail only builds one when some quantity is
        /// still returnable.
        /// </summary>
        public sealed class SaleLineDetail
        {
            public string LocalLineId { get; set; }
            public string ProductId { get; set; }
            public string Barcode { get; set; }
            public string ProductName { get; set; }
            public decimal SoldQty { get; set; }
            /// <summary>
            /// Sum of this line's quantity over completed refunds of the sale, matched by
            /// LocalLineId.
            /// </summary>
            public decimal AlreadyReturnedQty { get; set; }
            /// <summary>
            /// SoldQty minus AlreadyReturnedQty, floored at zero. It is above zero for every line
            /// GetSaleDetail returns.
            /// </summary>
            public decimal ReturnableQty { get; set; }
            public decimal UnitPrice { get; set; }
            /// <summary>
            /// Discount amount for the whole line. CompleteReturn prorates it by the returned
            /// quantity over SoldQty.
            /// </summary>
            public decimal Discount { get; set; }
            public decimal LineTotal { get; set; }
            public decimal VatRate { get; set; }
            /// <summary>
            /// Products.Id found by ResolveLocalProductId, or 0 when nothing matched. When it is 0,
            /// CompleteReturn repeats the lookup inside its transaction.
            /// </summary>
            public long LocalProductDbId { get; set; }
        }

        public sealed class SaleDetail
        {
            public string LocalSaleId { get; set; }
            public string LocalDocumentNo { get; set; }
            public string CloudDocumentNo { get; set; }
            public string SaleDate { get; set; }
            public string PaymentType { get; set; }
            public string CustomerName { get; set; }
            public int? CustomerId { get; set; }
            public string CashierName { get; set; }
            public string PersonnelCloudId { get; set; }
            public long? ShiftId { get; set; }
            public decimal GrossTotal { get; set; }
            public decimal DiscountTotal { get; set; }
            public decimal NetTotal { get; set; }
            /// <summary>
            /// Display text built from the count and the net sum of completed refunds for this
            /// sale.
            /// </summary>
            public string PreviousReturnSummary { get; set; }
            public List<SaleLineDetail> Lines { get; set; } = new List<SaleLineDetail>();
            /// <summary>
            /// Rows from LocalSalePayments of the original sale. BuildRefundPayments uses them to
            /// split or route the refund.
            /// </summary>
            public List<PaymentRow> Payments { get; set; } = new List<PaymentRow>();
        }

        /// <summary>
        /// Payment row shape that Dapper fills by column name from LocalSalePayments. It is also
        /// used for the rows written for a refund.
        /// </summary>
        public sealed class PaymentRow
        {
            public string PaymentType { get; set; }
            public decimal Amount { get; set; }
            public string CashBankId { get; set; }
            public string PosAccountCloudId { get; set; }
            public string AccountCloudId { get; set; }
            public string PosAccountName { get; set; }
        }

        /// <summary>
        /// CompleteReturn rounds Quantity to three decimals and rejects it when it exceeds the
        /// line's ReturnableQty.
        /// </summary>
        public sealed class ReturnLineRequest
        {
            public string LocalLineId { get; set; }
            public decimal Quantity { get; set; }
        }

        /// <summary>
        /// CompleteReturn drops null lines, lines with a blank LocalLineId and lines with a
        /// non-positive Quantity. A blank CashierName or PersonnelCloudId falls back to the
        /// original sale's value. A null ShiftId falls back to the open shift, then to the sale's
        /// shift.
        /// </summary>
        public sealed class CompleteReturnRequest
        {
            public string OriginalLocalSaleId { get; set; }
            public string Reason { get; set; }
            public List<ReturnLineRequest> Lines { get; set; }
            public string CashierName { get; set; }
            public string PersonnelCloudId { get; set; }
            public long? ShiftId { get; set; }
            /// <summary>UUID v4 (hex); aynı tıklamada iki kayduna karşı koruma.</summary>
            public string IdempotencyKey { get; set; }
        }

        /// <summary>
        /// Outcome of CompleteReturn: Ok is false and Error is set on every validation or database
        /// failure. On an idempotent repeat, Ok is true and the earlier refund's id, number and net
        /// are returned with StockIncreases left empty.
        /// </summary>
        public sealed class CompleteReturnResult
        {
            public bool Ok { get; set; }
            public string Error { get; set; }
            public string LocalReturnId { get; set; }
            public string LocalDocumentNo { get; set; }
            public decimal NetTotal { get; set; }
            /// <summary>
            /// Products.Id and quantity for each refunded line whose stock was raised. Lines with
            /// no resolved product are absent.
            /// </summary>
            public List<(long LocalProductId, decimal Quantity)> StockIncreases { get; set; } = new List<(long, decimal)>();
        }

        /// <summary>
        /// Choices for the search screen's filter lists, each drawn only from non-refund sales in
        /// the requested date range.
        /// </summary>
        public sealed class FilterOptions
        {
            public List<string> Cashiers { get; set; } = new List<string>();
            public List<string> PaymentTypes { get; set; } = new List<string>();
            /// <summary>
            /// Shift id paired with a label of the form "Vardiya #&lt;id&gt;", followed by the
            /// opening time in parentheses when PosShifts has one.
            /// </summary>
            public List<(long Id, string Label)> Shifts { get; set; } = new List<(long, string)>();
            public List<string> Customers { get; set; } = new List<string>();
        }

        /// <summary>
        /// Runs four separate queries on one connection for the distinct cashiers, payment types,
        /// customers and shifts among non-refund sales between start and end, both inclusive.
        /// </summary>
        public FilterOptions GetFilterOptions(DateTime start, DateTime end)
        {
            // Bounds are formatted by PosReportDataService.FormatSaleDateTime and compared through
            // SQLite datetime(). Any 'T' in SaleDate is first replaced by a space, so ISO-style
            // values with a T separator parse the same way as space-separated ones.
            string dbStart = PosReportDataService.FormatSaleDateTime(start);
            string dbEnd = PosReportDataService.FormatSaleDateTime(end);
            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                // Names are trimmed before DISTINCT, so values that differ only by surrounding
                // spaces collapse into one entry. Null and empty names are excluded.
                var cashiers = cn.Query<string>(@"
SELECT DISTINCT TRIM(CashierName)
FROM LocalSales
WHERE PaymentType <> 'Refund'
  AND CashierName IS NOT NULL AND TRIM(CashierName) <> ''
  AND datetime(REPLACE(SaleDate, 'T', ' ')) >= datetime(@Start)
  AND datetime(REPLACE(SaleDate, 'T', ' ')) <= datetime(@End)
ORDER BY 1;",
                    new { Start = dbStart, End = dbEnd }).ToList();

                var payments = cn.Query<string>(@"
SELECT DISTINCT PaymentType
FROM LocalSales
WHERE PaymentType <> 'Refund'
  AND datetime(REPLACE(SaleDate, 'T', ' ')) >= datetime(@Start)
  AND datetime(REPLACE(SaleDate, 'T', ' ')) <= datetime(@End)
ORDER BY 1;",
                    new { Start = dbStart, End = dbEnd }).ToList();

                // Capped at the first 200 names in alphabetical order.
                var customers = cn.Query<string>(@"
SELECT DISTINCT TRIM(CustomerName)
FROM LocalSales
WHERE PaymentType <> 'Refund'
  AND CustomerName IS NOT NULL AND TRIM(CustomerName) <> ''
  AND datetime(REPLACE(SaleDate, 'T', ' ')) >= datetime(@Start)
  AND datetime(REPLACE(SaleDate, 'T', ' ')) <= datetime(@End)
ORDER BY 1
LIMIT 200;",
                    new { Start = dbStart, End = dbEnd }).ToList();

                // The left join keeps shifts that are missing from PosShifts. Their OpenedAt
                // becomes '' and the label omits the parentheses. At most the 50 highest shift ids
                // are returned.
                var shifts = cn.Query<(long Id, string OpenedAt)>(@"
SELECT DISTINCT s.ShiftId AS Id, COALESCE(sh.OpenedAt, '') AS OpenedAt
FROM LocalSales s
LEFT JOIN PosShifts sh ON sh.Id = s.ShiftId
WHERE s.PaymentType <> 'Refund'
  AND s.ShiftId IS NOT NULL
  AND datetime(REPLACE(s.SaleDate, 'T', ' ')) >= datetime(@Start)
  AND datetime(REPLACE(s.SaleDate, 'T', ' ')) <= datetime(@End)
ORDER BY s.ShiftId DESC
LIMIT 50;",
                    new { Start = dbStart, End = dbEnd })
                    .Select(x => (
                        x.Id,
                        "Vardiya #" + x.Id.ToString(CultureInfo.InvariantCulture) +
                            (string.IsNullOrWhiteSpace(x.OpenedAt) ? "" : " (" + x.OpenedAt + ")")))
                    .ToList();

                return new FilterOptions
                {
                    Cashiers = cashiers,
                    PaymentTypes = payments,
                    Customers = customers,
                    Shifts = shifts
                };
            }
        }

        /// <summary>
        /// Builds one SQL query from the filter and fetches a page of completed non-refund sales,
        /// newest first. It then computes each sale's return status from summed quantities and
        /// filters on that status in memory. The filter object itself is changed when Limit or
        /// Offset is out of range.
        /// </summary>
        public List<SaleListItem> SearchSales(SaleSearchFilter filter)
        {
            // A null filter throws; every other bad value is corrected rather than rejected.
            if (filter == null) throw new ArgumentNullException(nameof(filter));

            if (filter.Limit <= 0) filter.Limit = DefaultPageSize;
            if (filter.Offset < 0) filter.Offset = 0;

            string dbStart = PosReportDataService.FormatSaleDateTime(filter.Start);
            string dbEnd = PosReportDataService.FormatSaleDateTime(filter.End);
            // The trimmed text is wrapped as %text% and reused for every LIKE. Any % or _ the user
            // types therefore acts as a wildcard.
            string q = (filter.SearchText ?? string.Empty).Trim();
            bool hasQ = q.Length > 0;
            string like = "%" + q + "%";

            // The search text is also tried as an amount. "12,50" becomes "12.50" and parses
            // invariantly as 12.50. "1.234,50" becomes "1.234.50", fails, and then parses under
            // tr-TR as 1234.50. Text that is not a number leaves AmountQ null, which disables the
            // amount condition in SQL.
            decimal? amountQ = null;
            if (hasQ)
            {
                if (decimal.TryParse(q.Replace(',', '.'), NumberStyles.Number,
                        CultureInfo.InvariantCulture, out var parsed))
                    amountQ = parsed;
                else if (decimal.TryParse(q, NumberStyles.Number,
                             CultureInfo.GetCultureInfo("tr-TR"), out var parsed2))
                    amountQ = parsed2;
            }

            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                string sql = @"
SELECT s.LocalSaleId, s.LocalDocumentNo, s.CloudDocumentNo, s.SaleDate, s.PaymentType,
       s.CustomerName, s.CashierName, s.ShiftId, s.NetTotal
FROM LocalSales s
WHERE s.PaymentType <> 'Refund'
  AND s.Status = 'Completed'
  AND datetime(REPLACE(s.SaleDate, 'T', ' ')) >= datetime(@Start)
  AND datetime(REPLACE(s.SaleDate, 'T', ' ')) <= datetime(@End)";

                // Optional conditions are appended only when set. All parameters are still passed
                // below, and the ones the SQL does not reference are ignored.
                if (!string.IsNullOrWhiteSpace(filter.PaymentType))
                    sql += " AND s.PaymentType = @PaymentType";
                if (!string.IsNullOrWhiteSpace(filter.CashierName))
                    sql += " AND s.CashierName = @CashierName";
                if (filter.ShiftId.HasValue)
                    sql += " AND s.ShiftId = @ShiftId";
                if (!string.IsNullOrWhiteSpace(filter.CustomerName))
                    sql += " AND s.CustomerName = @CustomerName";

                // A sale matches when any of these hold: its local or cloud document number,
                // customer name or cashier name contains the text; its net total is within 0.005
                // of the parsed amount; one of its lines has a matching barcode or product name;
                // or its linked customer's phone or full name matches.
                if (hasQ)
                {
                    sql += @"
  AND (
    s.LocalDocumentNo LIKE @Like
    OR IFNULL(s.CloudDocumentNo,'') LIKE @Like
    OR IFNULL(s.CustomerName,'') LIKE @Like
    OR IFNULL(s.CashierName,'') LIKE @Like
    OR (@AmountQ IS NOT NULL AND ABS(s.NetTotal - @AmountQ) < 0.005)
    OR EXISTS (
        SELECT 1 FROM LocalSaleLines l
        WHERE l.LocalSaleId = s.LocalSaleId
          AND (IFNULL(l.Barcode,'') LIKE @Like OR IFNULL(l.ProductName,'') LIKE @Like)
    )
    OR EXISTS (
        SELECT 1 FROM Customers c
        WHERE c.Id = s.CustomerId
          AND (IFNULL(c.Phone,'') LIKE @Like OR IFNULL(c.FullName,'') LIKE @Like)
    )
  )";
                }

                // Ordering by parsed date and then by Id gives a fixed order, so Offset paging
                // neither repeats nor skips rows between pages.
                sql += @"
ORDER BY datetime(REPLACE(s.SaleDate, 'T', ' ')) DESC, s.Id DESC
LIMIT @Limit OFFSET @Offset;";

                // With a status filter, rows are dropped after the query, so more rows are fetched
                // to fill a page. Limit 40 fetches 160, and Limit 60 would fetch 240 but is capped
                // at 200. With All, Full-status rows are still dropped, so a page can hold fewer
                // than Limit items.
                int inner = filter.ReturnStatus == ReturnStatusFilter.All
                    ? filter.Limit
                    : Math.Min(filter.Limit * 4, 200);

                var saleRows = cn.Query(sql, new
                {
                    Start = dbStart,
                    End = dbEnd,
                    PaymentType = filter.PaymentType,
                    CashierName = filter.CashierName,
                    ShiftId = filter.ShiftId,
                    CustomerName = filter.CustomerName,
                    Like = like,
                    AmountQ = amountQ,
                    Limit = inner,
                    Offset = filter.Offset
                }).ToList();

                // Null or empty ids are left out of the quantity queries, and those sales end up
                // with status None.
                var ids = saleRows.Select(r => (string)r.LocalSaleId).Where(x => !string.IsNullOrEmpty(x)).ToList();
                var soldMap = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
                var retMap = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

                if (ids.Count > 0)
                {
                    // Ids are grouped by index / 80, which keeps each IN list at 80 or fewer. For
                    // example, 200 ids give groups of 80, 80 and 40.
                    foreach (var part in ids.Select((id, i) => new { id, i }).GroupBy(x => x.i / 80))
                    {
                        var chunk = part.Select(x => x.id).ToList();
                        // Total sold quantity per sale across all of its lines.
                        foreach (var row in cn.Query<(string LocalSaleId, double Qty)>(@"
SELECT LocalSaleId, SUM(Quantity) AS Qty
FROM LocalSaleLines
WHERE LocalSaleId IN @Ids
GROUP BY LocalSaleId;",
                            new { Ids = chunk }))
                            soldMap[row.LocalSaleId] = (decimal)row.Qty;

                        // Total returned quantity per original sale, summed over the lines of
                        // completed refund rows that reference it.
                        foreach (var row in cn.Query<(string OriginalLocalSaleId, double Qty)>(@"
SELECT r.OriginalLocalSaleId, SUM(l.Quantity) AS Qty
FROM LocalSales r
INNER JOIN LocalSaleLines l ON l.LocalSaleId = r.LocalSaleId
WHERE r.PaymentType = 'Refund'
  AND r.Status = 'Completed'
  AND r.OriginalLocalSaleId IN @Ids
GROUP BY r.OriginalLocalSaleId;",
                            new { Ids = chunk }))
                            retMap[row.OriginalLocalSaleId] = (decimal)row.Qty;
                    }
                }

                var items = new List<SaleListItem>(filter.Limit);
                // A sale missing from either map keeps 0 for that quantity, and StatusFromQtys
                // reports 0 returned as None.
                foreach (var r in saleRows)
                {
                    string localSaleId = r.LocalSaleId;
                    soldMap.TryGetValue(localSaleId, out var sold);
                    retMap.TryGetValue(localSaleId, out var ret);

                    var (statusKey, statusLabel) = StatusFromQtys(sold, ret);
                    if (statusKey == "Full") continue;
                    if (filter.ReturnStatus != ReturnStatusFilter.All)
                    {
                        if (filter.ReturnStatus == ReturnStatusFilter.NotReturned && statusKey != "None") continue;
                        if (filter.ReturnStatus == ReturnStatusFilter.Partial && statusKey != "Partial") continue;
                        if (filter.ReturnStatus == ReturnStatusFilter.Full) continue;
                    }

                    items.Add(new SaleListItem
                    {
                        LocalSaleId = localSaleId,
                        LocalDocumentNo = r.LocalDocumentNo,
                        CloudDocumentNo = r.CloudDocumentNo as string,
                        SaleDate = r.SaleDate,
                        PaymentType = r.PaymentType,
                        CustomerName = r.CustomerName as string,
                        CashierName = r.CashierName as string,
                        ShiftId = r.ShiftId as long?,
                        NetTotal = Convert.ToDecimal(r.NetTotal, CultureInfo.InvariantCulture),
                        ReturnStatusKey = statusKey,
                        ReturnStatusLabel = statusLabel
                    });

                    // Stops once the page is full and discards the remaining fetched rows. The
                    // next page still starts from Offset counted over raw rows.
                    if (items.Count >= filter.Limit) break;
                }

                return items;
            }
        }

        /// <summary>
        /// Loads the header, the lines, the returned quantity per line, the refund count and net,
        /// and the payments with separate queries on one connection. It then keeps only the lines
        /// with quantity left to return.
        /// </summary>
        public SaleDetail GetSaleDetail(string localSaleId)
        {
            // A blank id returns null without opening a connection.
            if (string.IsNullOrWhiteSpace(localSaleId)) return null;

            using (var cn = LocalDbContext.CreateOpenConnection())
            {
                var h = cn.QueryFirstOrDefault(@"
SELECT LocalSaleId, LocalDocumentNo, CloudDocumentNo, SaleDate, PaymentType, CustomerId, CustomerName,
       CashierName, PersonnelCloudId, ShiftId, GrossTotal, DiscountTotal, NetTotal
FROM LocalSales
WHERE LocalSaleId = @id AND PaymentType <> 'Refund'
LIMIT 1;",
                    new { id = localSaleId });
                // Refund headers are excluded by the query above, so passing a refund's own id
                // also yields null.
                if (h == null) return null;

                var lines = cn.Query(@"
SELECT LocalLineId, ProductId, Barcode, ProductName, Quantity, UnitPrice, Discount, LineTotal, VatRate
FROM LocalSaleLines
WHERE LocalSaleId = @id
ORDER BY CAST(LocalLineId AS INTEGER), Id;",
                    new { id = localSaleId }).ToList();

                // Refund lines carry the original LocalLineId, so grouping refund lines by it
                // gives the returned quantity per original line. A null line id is keyed as "".
                var returned = cn.Query<(string LocalLineId, double Qty)>(@"
SELECT l.LocalLineId, SUM(l.Quantity) AS Qty
FROM LocalSaleLines l
INNER JOIN LocalSales r ON r.LocalSaleId = l.LocalSaleId
WHERE r.PaymentType = 'Refund'
  AND r.OriginalLocalSaleId = @id
  AND r.Status = 'Completed'
GROUP BY l.LocalLineId;",
                    new { id = localSaleId })
                    .ToDictionary(x => x.LocalLineId ?? "", x => (decimal)x.Qty, StringComparer.OrdinalIgnoreCase);

                int returnCount = cn.ExecuteScalar<int>(@"
SELECT COUNT(1) FROM LocalSales
WHERE PaymentType = 'Refund' AND OriginalLocalSaleId = @id AND Status = 'Completed';",
                    new { id = localSaleId });

                // SUM over no rows yields NULL, which is read as null and replaced by 0.
                double returnNet = cn.ExecuteScalar<double?>(@"
SELECT SUM(NetTotal) FROM LocalSales
WHERE PaymentType = 'Refund' AND OriginalLocalSaleId = @id AND Status = 'Completed';",
                    new { id = localSaleId }) ?? 0;

                var payments = cn.Query<PaymentRow>(@"
SELECT PaymentType, Amount, CashBankId, PosAccountCloudId, AccountCloudId, PosAccountName
FROM LocalSalePayments
WHERE LocalSaleId = @id;",
                    new { id = localSaleId }).ToList();

                // Dynamic columns are converted explicitly: nullable text through "as string" and
                // numbers through Convert.ToDecimal. CustomerId stays null when the column is
                // null. The summary formats the refund net with tr-TR N2, so 1234.5 shows as
                // 1.234,50.
                var vm = new SaleDetail
                {
                    LocalSaleId = (string)h.LocalSaleId,
                    LocalDocumentNo = (string)h.LocalDocumentNo,
                    CloudDocumentNo = h.CloudDocumentNo as string,
                    SaleDate = (string)h.SaleDate,
                    PaymentType = (string)h.PaymentType,
                    CustomerName = h.CustomerName as string,
                    CustomerId = h.CustomerId != null ? Convert.ToInt32(h.CustomerId) : (int?)null,
                    CashierName = h.CashierName as string,
                    PersonnelCloudId = h.PersonnelCloudId as string,
                    ShiftId = h.ShiftId as long?,
                    GrossTotal = Convert.ToDecimal(h.GrossTotal, CultureInfo.InvariantCulture),
                    DiscountTotal = Convert.ToDecimal(h.DiscountTotal, CultureInfo.InvariantCulture),
                    NetTotal = Convert.ToDecimal(h.NetTotal, CultureInfo.InvariantCulture),
                    PreviousReturnSummary = returnCount <= 0
                        ? "Önceki iade yok"
                        : returnCount.ToString(CultureInfo.InvariantCulture) + " iade kaydı · ₺" +
                          returnNet.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")),
                    Payments = payments
                };

                foreach (var l in lines)
                {
                    string localLineId = (string)l.LocalLineId;
                    decimal sold = Convert.ToDecimal(l.Quantity, CultureInfo.InvariantCulture);
                    returned.TryGetValue(localLineId, out var already);
                    // Example: 5 sold with 2 already returned gives 3. A fully returned line gives
                    // 0 and is left out, so callers only see returnable lines.
                    decimal returnable = Math.Max(0m, sold - already);
                    if (returnable <= 0m) continue;
                    vm.Lines.Add(new SaleLineDetail
                    {
                        LocalLineId = localLineId,
                        ProductId = l.ProductId as string,
                        Barcode = l.Barcode as string,
                        ProductName = (string)l.ProductName,
                        SoldQty = sold,
                        AlreadyReturnedQty = already,
                        ReturnableQty = returnable,
                        UnitPrice = Convert.ToDecimal(l.UnitPrice, CultureInfo.InvariantCulture),
                        Discount = Convert.ToDecimal(l.Discount, CultureInfo.InvariantCulture),
                        LineTotal = Convert.ToDecimal(l.LineTotal, CultureInfo.InvariantCulture),
                        VatRate = Convert.ToDecimal(l.VatRate, CultureInfo.InvariantCulture),
                        LocalProductDbId = ResolveLocalProductId(cn, l.ProductId as string,
                            l.Barcode as string)
                    });
                }

                return vm;
            }
        }

        /// <summary>
        /// Steps run in this order: suspension check, request checks, GetSaleDetail, per-line
        /// checks and totals. One transaction then checks the idempotency key, rechecks quantities,
        /// and writes the header, the lines with their stock increases, the payments and a sync
        /// entry. Failures come back as an error result rather than an exception.
        /// </summary>
        public CompleteReturnResult CompleteReturn(CompleteReturnRequest request)
        {
            // A suspended firm gets an error before any validation or database work.
            if (FirmSuspensionService.IsSuspended)
                return new CompleteReturnResult
                {
                    Ok = false,
                    Error = "Firma pasif durumdadır. Uygulamanız kilitlenmiştir. Lütfen yetkili ile görüşün."
                };

            var result = new CompleteReturnResult();
            if (request == null || string.IsNullOrWhiteSpace(request.OriginalLocalSaleId))
            {
                result.Error = "Satış seçilmedi.";
                return result;
            }

            string reason = (request.Reason ?? string.Empty).Trim();
            var reqLines = (request.Lines ?? new List<ReturnLineRequest>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.LocalLineId) && x.Quantity > 0m)
                .ToList();
            // Checked after filtering, so a request containing only zero quantities fails here.
            if (reqLines.Count == 0)
            {
                result.Error = "İade edilecek ürün seçilmedi.";
                return result;
            }

            var detail = GetSaleDetail(request.OriginalLocalSaleId);
            if (detail == null)
            {
                result.Error = "Satış bulunamadı.";
                return result;
            }

            // The lookup ignores case on LocalLineId. Lines already fully returned are absent from
            // detail.Lines, so asking for one ends with the not-found error.
            var detailLines = detail.Lines.ToDictionary(x => x.LocalLineId, StringComparer.OrdinalIgnoreCase);
            var toReturn = new List<(SaleLineDetail Line, decimal Qty)>();
            foreach (var rl in reqLines)
            {
                if (!detailLines.TryGetValue(rl.LocalLineId.Trim(), out var line))
                {
                    result.Error = "Satır bulunamadı.";
                    return result;
                }
                // The quantity is rounded to three decimals, checked against ReturnableQty with a
                // 0.0001 tolerance, and clamped to it. With 2 returnable, a request of 2.00004
                // rounds to 2.000 and passes; a request of 2.01 fails.
                decimal qty = Math.Round(rl.Quantity, 3);
                if (qty <= 0m || qty > line.ReturnableQty + 0.0001m)
                {
                    result.Error = "'" + line.ProductName + "' için iade miktarı geçersiz.";
                    return result;
                }
                if (line.ReturnableQty <= 0m)
                {
                    result.Error = "'" + line.ProductName + "' tamamen iade edilmiş.";
                    return result;
                }
                toReturn.Add((line, Math.Min(qty, line.ReturnableQty)));
            }

            // For each line, gross is round(UnitPrice × qty, 2) and the line discount is prorated
            // by qty / SoldQty. Example: unit price 10, 4 sold, line discount 4 and 1 returned
            // give a factor of 0.25, gross 10.00 and discount 1.00, adding 9.00 to the net.
            decimal grossTotal = 0m;
            decimal discountTotal = 0m;
            foreach (var t in toReturn)
            {
                var line = t.Line;
                decimal qty = t.Qty;
                decimal factor = line.SoldQty > 0m ? qty / line.SoldQty : 0m;
                decimal gross = Math.Round(line.UnitPrice * qty, 2);
                decimal disc = Math.Round(line.Discount * factor, 2);
                grossTotal += gross;
                discountTotal += disc;
            }
            // Floored at zero in case the prorated discounts exceed gross.
            decimal refundNet = Math.Max(0m, grossTotal - discountTotal);

            // One timestamp serves as SaleDate, CreatedAt and UpdatedAt for every row written, and
            // supplies the day in the document number.
            var now = DateTime.Now;
            string nowIso = PosReportDataService.FormatSaleDateTime(now);
            string returnHeaderId = Guid.NewGuid().ToString("N");

            // A blank key is replaced by a fresh GUID, which no earlier refund can carry, so the
            // duplicate check finds nothing for such requests.
            string rawKey = (request.IdempotencyKey ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(rawKey))
                rawKey = Guid.NewGuid().ToString("N");

            var productService = new ProductLocalService();

            using (var cn = LocalDbContext.CreateOpenConnection())
            using (var tx = cn.BeginTransaction())
            {
                try
                {
                    // A completed refund with the same key means this request was already saved.
                    // The transaction is committed with nothing written, and the earlier refund's
                    // id, number and net are returned. When no row exists, the default tuple has a
                    // null LocalSaleId.
                    var dup = cn.QueryFirstOrDefault<(string LocalSaleId, string LocalDocumentNo, double NetTotal)>(@"
SELECT LocalSaleId, LocalDocumentNo, NetTotal
FROM LocalSales
WHERE ReturnIdempotencyKey = @Key AND PaymentType = 'Refund' AND Status = 'Completed'
LIMIT 1;",
                        new { Key = rawKey }, transaction: tx);
                    if (!string.IsNullOrWhiteSpace(dup.LocalSaleId))
                    {
                        tx.Commit();
                        result.Ok = true;
                        result.LocalReturnId = dup.LocalSaleId;
                        result.LocalDocumentNo = dup.LocalDocumentNo;
                        result.NetTotal = (decimal)dup.NetTotal;
                        LogRefundAudit("IDEMPOTENT_HIT", dup.LocalSaleId, dup.LocalDocumentNo, result.NetTotal, detail);
                        return result;
                    }

                    // Re-reads each line's returned quantity inside the transaction, because
                    // detail was loaded on a separate connection before it began. A refund
                    // committed in between is caught here. Example: 3 sold, 2 already returned and
                    // 2 requested gives 4 > 3.0001, and the whole return is rolled back.
                    foreach (var t in toReturn)
                    {
                        var line = t.Line;
                        decimal qty = t.Qty;
                        double already = cn.ExecuteScalar<double?>(@"
SELECT SUM(l.Quantity)
FROM LocalSaleLines l
INNER JOIN LocalSales r ON r.LocalSaleId = l.LocalSaleId
WHERE r.PaymentType = 'Refund'
  AND r.OriginalLocalSaleId = @saleId
  AND r.Status = 'Completed'
  AND l.LocalLineId = @lineId;",
                            new { saleId = detail.LocalSaleId, lineId = line.LocalLineId },
                            transaction: tx) ?? 0;
                        if ((decimal)already + qty > line.SoldQty + 0.0001m)
                        {
                            result.Error = "'" + line.ProductName + "' için iade edilebilir miktar aşıldı.";
                            tx.Rollback();
                            return result;
                        }
                    }

                    // Uses the request's shift, else the currently open shift, else the original
                    // sale's shift.
                    long? shiftId = request.ShiftId ?? PosShiftService.GetOpenShiftId() ?? detail.ShiftId;
                    // Generated inside the transaction, so reading the last number and inserting
                    // the new header share it.
                    string docNo = GenerateReturnDocumentNo(cn, tx, now);

                    // The refund header reuses LocalSales with PaymentType 'Refund'. PaidTotal
                    // equals the refund net and change is 0. Status 'Completed' makes every refund
                    // query in this class count it, and SyncStatus starts as 'Pending'.
                    const string sqlHeader = @"
INSERT INTO LocalSales
(LocalSaleId, LocalDocumentNo, SaleDate, PaymentType, CustomerId, CustomerName,
 GrossTotal, DiscountTotal, NetTotal, PaidTotal, ChangeTotal, Status, SyncStatus,
 ShiftId, PersonnelCloudId, CashierName, OriginalLocalSaleId, ReturnReason, ReturnIdempotencyKey, CreatedAt, UpdatedAt)
VALUES
(@LocalSaleId, @LocalDocumentNo, @SaleDate, 'Refund', @CustomerId, @CustomerName,
 @GrossTotal, @DiscountTotal, @NetTotal, @PaidTotal, 0, 'Completed', 'Pending',
 @ShiftId, @PersonnelCloudId, @CashierName, @OriginalLocalSaleId, @ReturnReason, @ReturnIdempotencyKey, @CreatedAt, @UpdatedAt);";
                    // Amounts are passed as double. Customer fields come from the original sale,
                    // and a blank reason is stored as NULL.
                    cn.Execute(sqlHeader, new
                    {
                        LocalSaleId = returnHeaderId,
                        LocalDocumentNo = docNo,
                        SaleDate = nowIso,
                        CustomerId = detail.CustomerId,
                        CustomerName = detail.CustomerName,
                        GrossTotal = (double)grossTotal,
                        DiscountTotal = (double)discountTotal,
                        NetTotal = (double)refundNet,
                        PaidTotal = (double)refundNet,
                        ShiftId = shiftId,
                        PersonnelCloudId = string.IsNullOrWhiteSpace(request.PersonnelCloudId)
                            ? detail.PersonnelCloudId
                            : request.PersonnelCloudId,
                        CashierName = string.IsNullOrWhiteSpace(request.CashierName)
                            ? detail.CashierName
                            : request.CashierName,
                        OriginalLocalSaleId = detail.LocalSaleId,
                        ReturnReason = string.IsNullOrWhiteSpace(reason) ? null : reason,
                        ReturnIdempotencyKey = rawKey,
                        CreatedAt = nowIso,
                        UpdatedAt = nowIso
                    }, transaction: tx);

                    // Each refund line keeps the original LocalLineId, which is how later queries
                    // tie returned quantity back to that line. Discount and net use the same
                    // proration as the totals; in the example above they are 1.00 and 9.00.
                    foreach (var t in toReturn)
                    {
                        var src = t.Line;
                        decimal qty = t.Qty;
                        decimal factor = src.SoldQty > 0m ? qty / src.SoldQty : 0m;
                        decimal lineDisc = Math.Round(src.Discount * factor, 2);
                        decimal lineNet = Math.Round(src.UnitPrice * qty - lineDisc, 2);

                        const string sqlLine = @"
INSERT INTO LocalSaleLines
(LocalSaleId, LocalLineId, ProductId, Barcode, ProductName, Quantity, UnitPrice, Discount, LineTotal, VatRate, CreatedAt)
VALUES
(@LocalSaleId, @LocalLineId, @ProductId, @Barcode, @ProductName, @Quantity, @UnitPrice, @Discount, @LineTotal, @VatRate, @CreatedAt);";
                        cn.Execute(sqlLine, new
                        {
                            LocalSaleId = returnHeaderId,
                            LocalLineId = src.LocalLineId,
                            ProductId = src.ProductId,
                            Barcode = src.Barcode,
                            ProductName = src.ProductName,
                            Quantity = (double)qty,
                            UnitPrice = (double)src.UnitPrice,
                            Discount = (double)lineDisc,
                            LineTotal = (double)lineNet,
                            VatRate = (double)src.VatRate,
                            CreatedAt = nowIso
                        }, transaction: tx);

                        // Prefers the id resolved by GetSaleDetail and repeats the lookup in this
                        // transaction when that was 0. A product that is still unresolved gets no
                        // stock change and no StockIncreases entry, but its refund line is still
                        // written.
                        long productId = src.LocalProductDbId > 0
                            ? src.LocalProductDbId
                            : ResolveLocalProductId(cn, src.ProductId, src.Barcode, tx);
                        if (productId > 0)
                        {
                            // Stock is raised in the same transaction, so a failure in any later
                            // step undoes it. Variant stock is also raised by barcode when the
                            // sector uses colour and size variants.
                            productService.IncreaseStockForLocalReturn(cn, tx, productId, qty);
                            if (RetailSectorSettings.Features.UsesColorSizeVariants)
                                new ProductVariantLocalService().IncreaseStockByBarcode(cn, tx, src.Barcode, qty);
                            result.StockIncreases.Add((productId, qty));
                        }
                    }

                    // Payment rows for the refund; BuildRefundPayments decides whether the net
                    // goes to credit, is split, or goes to card or cash.
                    var paymentRows = BuildRefundPayments(detail, refundNet, nowIso);
                    const string sqlPay = @"
INSERT INTO LocalSalePayments
(LocalSaleId, PaymentType, Amount, CashBankId, PosAccountCloudId, AccountCloudId, PosAccountName, CreatedAt)
VALUES
(@LocalSaleId, @PaymentType, @Amount, @CashBankId, @PosAccountCloudId, @AccountCloudId, @PosAccountName, @CreatedAt);";
                    foreach (var p in paymentRows)
                    {
                        cn.Execute(sqlPay, new
                        {
                            LocalSaleId = returnHeaderId,
                            PaymentType = p.PaymentType,
                            Amount = (double)p.Amount,
                            CashBankId = p.CashBankId,
                            PosAccountCloudId = p.PosAccountCloudId,
                            AccountCloudId = p.AccountCloudId,
                            PosAccountName = p.PosAccountName,
                            CreatedAt = nowIso
                        }, transaction: tx);
                    }

                    // Queues the refund for synchronisation as a 'SaleReturn' upsert, using the
                    // header id as the entity id. The payload is left NULL.
                    const string sqlSync = @"
INSERT INTO SyncQueue
(LocalSaleId, EntityType, EntityId, Action, PayloadJson, Status, RetryCount, LastError, CreatedAt, UpdatedAt, NextRetryAt)
VALUES
(@LocalSaleId, 'SaleReturn', @EntityId, 'Upsert', NULL, 'Pending', 0, NULL, @CreatedAt, @UpdatedAt, NULL);";
                    cn.Execute(sqlSync, new
                    {
                        LocalSaleId = returnHeaderId,
                        EntityId = returnHeaderId,
                        CreatedAt = nowIso,
                        UpdatedAt = nowIso
                    }, transaction: tx);

                    // The commit comes before the result is filled and the audit line written, so
                    // a logging problem cannot undo the saved return.
                    tx.Commit();

                    result.Ok = true;
                    result.LocalReturnId = returnHeaderId;
                    result.LocalDocumentNo = docNo;
                    result.NetTotal = refundNet;
                    LogRefundAudit("CREATED", returnHeaderId, docNo, refundNet, detail, shiftId);
                    return result;
                }
                catch (SqliteException ex)
                    when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT ||
                          (ex.Message ?? string.Empty).IndexOf("UNIQUE", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // A constraint failure, or any message mentioning UNIQUE, is treated as a
                    // possible concurrent save under the same idempotency key. After rollback, a
                    // new connection looks the key up. If a completed refund is found, it is
                    // returned as a success.
                    try { tx.Rollback(); } catch { }
                    try
                    {
                        using (var cn2 = LocalDbContext.CreateOpenConnection())
                        {
                            var dup = cn2.QueryFirstOrDefault<(string LocalSaleId, string LocalDocumentNo, double NetTotal)>(@"
SELECT LocalSaleId, LocalDocumentNo, NetTotal
FROM LocalSales
WHERE ReturnIdempotencyKey = @Key AND PaymentType = 'Refund' AND Status = 'Completed'
LIMIT 1;",
                                new { Key = rawKey });
                            if (!string.IsNullOrWhiteSpace(dup.LocalSaleId))
                            {
                                result.Ok = true;
                                result.LocalReturnId = dup.LocalSaleId;
                                result.LocalDocumentNo = dup.LocalDocumentNo;
                                result.NetTotal = (decimal)dup.NetTotal;
                                LogRefundAudit("IDEMPOTENT_RACE", dup.LocalSaleId, dup.LocalDocumentNo, result.NetTotal, detail);
                                return result;
                            }
                        }
                    }
                    catch { }
                    result.Error = "İade kaydı sırasında çakışma: " + ex.Message;
                    return result;
                }
                catch (Exception ex)
                {
                    // Any other failure rolls back. A failure of the rollback itself is ignored,
                    // so the original error message is the one returned.
                    try { tx.Rollback(); } catch { }
                    result.Error = "İade kaydı sırasında hata: " + ex.Message;
                    return result;
                }
            }
        }

        /// <summary>
        /// Appends one tab-separated line to refund-audit.log in BrilaTro\logs under the local
        /// application data folder, creating the directory when needed. Every exception is
        /// swallowed, so logging never changes the outcome of a return. ShiftId falls back to the
        /// original sale's shift when none is passed, as on the idempotent paths.
        /// </summary>
        private static void LogRefundAudit(string eventName, string localReturnId, string docNo,
            decimal net, SaleDetail detail, long? shiftId = null)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro", "logs");
                Directory.CreateDirectory(dir);
                var inv = CultureInfo.InvariantCulture;
                // Uses an "o" round-trip timestamp and a net with two decimals, all in invariant
                // culture. The Payments field is fixed text, not read from the rows written.
                string txt = string.Format(inv,
                    "{0:o}\t{1}\tReturnId={2}\tDoc={3}\tNet={4:0.00}\tOrigSale={5}\tOrigDoc={6}\tCashier={7}\tShiftId={8}\tHeaderPaymentType=Refund\tPayments=Cash|Card(not Refund)",
                    DateTime.Now, eventName, localReturnId, docNo, net,
                    detail?.LocalSaleId, detail?.LocalDocumentNo, detail?.CashierName,
                    shiftId ?? detail?.ShiftId);
                SafeFileLogger.AppendText(Path.Combine(dir, "refund-audit.log"), txt + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Routes the refund net by the original sale's PaymentType, trimmed and compared without
        /// regard to case, with null read as Cash. Credit gives one Credit row, Partial with
        /// payment rows is split proportionally, and Card gives one Card row. Anything else,
        /// including Partial with no payment rows, gives one Cash row.
        /// </summary>
        private static List<PaymentRow> BuildRefundPayments(SaleDetail detail, decimal refundNet, string nowIso)
        {
            var list = new List<PaymentRow>();
            var src = detail.Payments ?? new List<PaymentRow>();
            string pt = (detail.PaymentType ?? "Cash").Trim();

            if (string.Equals(pt, "Credit", StringComparison.OrdinalIgnoreCase))
            {
                list.Add(new PaymentRow { PaymentType = "Credit", Amount = refundNet });
                return list;
            }

            if (string.Equals(pt, "Partial", StringComparison.OrdinalIgnoreCase) && src.Count > 0)
            {
                // A zero or negative total of the original payments cannot give ratios, so the
                // whole net goes to cash.
                decimal totalSrc = src.Sum(x => x.Amount);
                if (totalSrc <= 0m)
                {
                    list.Add(new PaymentRow { PaymentType = "Cash", Amount = refundNet });
                    return list;
                }
                // Each payment except the last gets round(net × amount / total, 2), and the last
                // takes the remainder so the shares add up to the net. Example: a net of 10 over
                // three equal payments gives 3.33, 3.33 and 3.34. Shares of zero or less are
                // skipped.
                decimal allocated = 0m;
                for (int i = 0; i < src.Count; i++)
                {
                    var p = src[i];
                    decimal share;
                    if (i == src.Count - 1)
                        share = Math.Round(refundNet - allocated, 2);
                    else
                        share = Math.Round(refundNet * (p.Amount / totalSrc), 2);
                    if (share <= 0m) continue;
                    allocated += share;
                    list.Add(new PaymentRow
                    {
                        PaymentType = p.PaymentType,
                        Amount = share,
                        CashBankId = p.CashBankId,
                        PosAccountCloudId = p.PosAccountCloudId,
                        AccountCloudId = p.AccountCloudId,
                        PosAccountName = p.PosAccountName
                    });
                }
                return list;
            }

            if (string.Equals(pt, "Card", StringComparison.OrdinalIgnoreCase))
            {
                // Account fields are copied from the original sale's first Card payment. They are
                // all null when it had none.
                var first = src.FirstOrDefault(x => string.Equals(x.PaymentType, "Card", StringComparison.OrdinalIgnoreCase));
                list.Add(new PaymentRow
                {
                    PaymentType = "Card",
                    Amount = refundNet,
                    CashBankId = first?.CashBankId,
                    PosAccountCloudId = first?.PosAccountCloudId,
                    AccountCloudId = first?.AccountCloudId,
                    PosAccountName = first?.PosAccountName
                });
                return list;
            }

            list.Add(new PaymentRow { PaymentType = "Cash", Amount = refundNet });
            return list;
        }

        /// <summary>
        /// Uses a 0.0001 tolerance for rounding. Nothing returned gives None. A returned amount at
        /// least equal to sold, with sold above zero, gives Full; anything else gives Partial.
        /// Examples: 3 sold and 3 returned is Full, 3 sold and 1 returned is Partial, and 0 sold
        /// with some returned is Partial.
        /// </summary>
        private static (string Key, string Label) StatusFromQtys(decimal sold, decimal ret)
        {
            if (ret <= 0.0001m) return ("None", "İade edilmemiş");
            if (ret + 0.0001m >= sold && sold > 0m) return ("Full", "Tam iade");
            return ("Partial", "Kısmi iade");
        }

        /// <summary>
        /// Tries three lookups in order and returns the first Products.Id found, or 0. An id such
        /// as "LP42" is read as primary key 42. The trimmed id is then matched against CloudId, and
        /// finally the trimmed barcode is matched among products whose IsActive is 1 or null. When
        /// called inside a transaction, tx must be passed so the commands join it.
        /// </summary>
        private static long ResolveLocalProductId(SqliteConnection cn, string productId, string barcode,
            SqliteTransaction tx = null)
        {
            if (!string.IsNullOrWhiteSpace(productId))
            {
                string pid = productId.Trim();
                if (pid.StartsWith("LP", StringComparison.OrdinalIgnoreCase) &&
                    long.TryParse(pid.Substring(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out long pkId) &&
                    pkId > 0)
                {
                    long? byId = cn.ExecuteScalar<long?>(
                        "SELECT Id FROM Products WHERE Id=@id LIMIT 1;", new { id = pkId }, transaction: tx);
                    if (byId.HasValue) return byId.Value;
                }

                long? byCloud = cn.ExecuteScalar<long?>(
                    "SELECT Id FROM Products WHERE CloudId=@cid LIMIT 1;", new { cid = pid }, transaction: tx);
                if (byCloud.HasValue) return byCloud.Value;
            }

            if (!string.IsNullOrWhiteSpace(barcode))
            {
                long? byBarcode = cn.ExecuteScalar<long?>(
                    "SELECT Id FROM Products WHERE Barcode=@bc AND COALESCE(IsActive,1)=1 LIMIT 1;",
                    new { bc = barcode.Trim() }, transaction: tx);
                if (byBarcode.HasValue) return byBarcode.Value;
            }
            return 0L;
        }

        /// <summary>
        /// Builds "LR-", the day as yyyyMMdd, "-" and a four-digit daily sequence. The highest
        /// existing number with that prefix, by text order, has its suffix parsed and incremented.
        /// With no match, or a suffix that does not parse, the sequence starts at 1 and gives 0001.
        /// Example: a last suffix of 0007 yields 0008.
        /// </summary>
        private static string GenerateReturnDocumentNo(SqliteConnection cn, SqliteTransaction tx, DateTime now)
        {
            string day = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            string prefix = "LR-" + day + "-";
            string last = cn.ExecuteScalar<string>(@"
SELECT LocalDocumentNo FROM LocalSales
WHERE LocalDocumentNo LIKE @Prefix || '%'
ORDER BY LocalDocumentNo DESC LIMIT 1;",
                new { Prefix = prefix }, transaction: tx);
            int next = 1;
            if (!string.IsNullOrWhiteSpace(last) && last.Length > prefix.Length &&
                int.TryParse(last.Substring(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int seq))
                next = seq + 1;
            return prefix + next.ToString("0000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps a stored payment type to its Turkish display label after trimming, ignoring case. A
        /// blank value gives a dash, and an unknown value is returned exactly as passed.
        /// </summary>
        public static string PaymentTypeLabel(string paymentType)
        {
            if (string.IsNullOrWhiteSpace(paymentType)) return "—";
            switch (paymentType.Trim().ToLowerInvariant())
            {
                case "cash": return "Nakit";
                case "card": return "Kredi Kartı";
                case "credit": return "Veresiye";
                case "partial": return "Parçalı";
                case "refund": return "İade";
                default: return paymentType;
            }
        }
    }
}
