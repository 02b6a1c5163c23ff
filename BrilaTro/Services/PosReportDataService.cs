/*
 * Builds the DataTables that the POS report layouts bind to, reading sales, payment lines,
 * customer collections, cancelled sales and shifts from the local SQLite database. Most methods
 * get their own connection from LocalDbContext.CreateOpenConnection and dispose it when they
 * finish. Range-based queries take a PosReportDateRange. When it carries a ShiftId, the filter
 * helpers swap the date window for a ShiftId match; otherwise they keep rows whose date text,
 * parsed by SQLite datetime(), lies inclusively between Start and End. The cash, day-end,
 * department and VAT builders combine small aggregate helpers, fold stored payment codes into
 * canonical ones and turn those into Turkish labels. Many tables get a single zero placeholder row
 * when nothing matches, so the layout always has a row to print.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    /// <summary>
    /// Yerel SQLite verisinden satışa bağlı rapor tabloları (loglar, gün sonu, ürün, vardiya).
    /// </summary>
    public static class PosReportDataService
    {
        /// <summary>
        /// Rapor filtreleri <c>LocalSales.SaleDate</c> ile aynı metin formatında (yyyy-MM-dd HH:mm:ss) karşılaştırır.
        /// Eski kayıtlar <c>datetime(SaleDate)</c> ile okunamadığı için <c>datetime(REPLACE(SaleDate,'T',' '))</c> kullanılır.
        /// </summary>
        private const string SaleDateInRangeSql =
            "\n  AND datetime(REPLACE(s.SaleDate, 'T', ' ')) >= datetime(@Start)" +
            "\n  AND datetime(REPLACE(s.SaleDate, 'T', ' ')) <= datetime(@End)";

        private const string CollectionDateInRangeSql =
            "\n  AND datetime(REPLACE(c.CollectedAt, 'T', ' ')) >= datetime(@Start)" +
            "\n  AND datetime(REPLACE(c.CollectedAt, 'T', ' ')) <= datetime(@End)";

        private const string CancelledDateInRangeSql =
            "\n  AND datetime(REPLACE(s.CancelledAt, 'T', ' ')) >= datetime(@Start)" +
            "\n  AND datetime(REPLACE(s.CancelledAt, 'T', ' ')) <= datetime(@End)";

        /// <summary>Yerel SQLite kayıt biçimi — satış / tahsilat ile uyumlu.</summary>
        public static string FormatSaleDateTime(DateTime value) =>
            value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        /// <summary>
        /// Start is midnight of the current local day and End is the moment of the call, so
        /// anything stamped later the same day falls outside. For example, called at 14:30 the
        /// window runs from 00:00:00 to 14:30. Builders that receive a null range fall back to
        /// this.
        /// </summary>
        public static PosReportDateRange GetTodayRange()
        {
            // Read once so that Start and End come from the same instant and cannot straddle
            // midnight.
            DateTime now = DateTime.Now;
            return new PosReportDateRange
            {
                Start = now.Date,
                End = now
            };
        }

        /// <summary>Vardiya aralığı; satışlar <paramref name="shiftId"/> ile filtrelenir.</summary>
        public static PosReportDateRange ForShift(DateTime openedAt, DateTime? closedAt, long shiftId)
        {
            // Because ShiftId is set, every filter helper matches on ShiftId and ignores Start and
            // End, which then serve only the printed headers. For a shift that is still open, End
            // is the current time.
            return new PosReportDateRange
            {
                Start = openedAt,
                End = closedAt ?? DateTime.Now,
                ShiftId = shiftId
            };
        }

        #region Kasa logları (Raptar)

        /// <summary>
        /// Dispatches on payment type. Credit and Refund, in any case, are read from sale headers,
        /// because their amount is the sale's NetTotal; every other type is read from individual
        /// payment lines. Both paths return the same four-column schema, with the amount column
        /// named by the caller, and always at least one row.
        /// </summary>
        public static DataTable GetCashSection(PosReportDateRange range, string paymentType, string amountColumn, string description)
        {
            if (string.Equals(paymentType, "Credit", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(paymentType, "Refund", StringComparison.OrdinalIgnoreCase))
                return GetCashSectionFromSaleHeader(range, paymentType, amountColumn, description);

            return GetCashSectionFromPayments(range, paymentType, amountColumn, description);
        }

        /// <summary>
        /// Lists each positive payment line of the requested type on completed non-refund sales,
        /// one row per line in sale-date order. A sale paid with two lines of the same type
        /// therefore yields two rows.
        /// </summary>
        private static DataTable GetCashSectionFromPayments(
            PosReportDateRange range,
            string paymentType,
            string amountColumn,
            string description)
        {
            DataTable table = new DataTable();
            table.Columns.Add("fistarihi", typeof(DateTime));
            table.Columns.Add("fisno", typeof(int));
            table.Columns.Add("aciklama", typeof(string));
            table.Columns.Add(amountColumn, typeof(double));

            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                // p.PaymentType is compared with = in SQLite, which is case-sensitive under the
                // default BINARY collation. The caller must therefore pass the stored spelling,
                // such as 'Cash', not a Turkish label.
                cmd.CommandText = @"
SELECT s.SaleDate, s.LocalDocumentNo, p.Amount
FROM LocalSalePayments p
INNER JOIN LocalSales s ON s.LocalSaleId = p.LocalSaleId
WHERE s.Status = 'Completed'
  AND IFNULL(s.PaymentType, '') <> 'Refund'
  AND p.PaymentType = @PaymentType
  AND p.Amount > 0" + SaleFilterSql(range) + @"
ORDER BY s.SaleDate;";
                cmd.Parameters.AddWithValue("@PaymentType", paymentType);
                AddRangeParameters(cmd, range);

                // Running row counter passed to ExtractReceiptNo. A document number without a
                // numeric suffix after its last dash is shown as the row's 1-based position
                // instead.
                int fallback = 0;
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        fallback++;
                        DataRow data = table.NewRow();
                        // SaleDate and LocalDocumentNo are read with GetString, which throws on
                        // NULL, so both must be filled. Date text that does not parse becomes
                        // today in ParseDate.
                        data["fistarihi"] = ParseDate(reader.GetString(0));
                        data["fisno"] = ExtractReceiptNo(reader.GetString(1), fallback);
                        data["aciklama"] = description;
                        data[amountColumn] = reader.IsDBNull(2) ? 0d : Convert.ToDouble(reader.GetValue(2));
                        table.Rows.Add(data);
                    }
                }
            }

            // A zero placeholder row keeps the report section bound when the period has no
            // matching lines.
            if (table.Rows.Count == 0)
                AddEmptyCashRow(table, amountColumn);

            return table;
        }

        /// <summary>Veresiye / iade satışları sale header toplamından okunur.</summary>
        private static DataTable GetCashSectionFromSaleHeader(
            PosReportDateRange range,
            string paymentType,
            string amountColumn,
            string description)
        {
            DataTable table = new DataTable();
            table.Columns.Add("fistarihi", typeof(DateTime));
            table.Columns.Add("fisno", typeof(int));
            table.Columns.Add("aciklama", typeof(string));
            table.Columns.Add(amountColumn, typeof(double));

            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                // Reads the NetTotal of completed sales whose header PaymentType equals the
                // argument, one row per sale. Unlike the payment-line path it has no
                // positive-amount test, so a zero-total sale is still listed.
                cmd.CommandText = @"
SELECT s.SaleDate, s.LocalDocumentNo, s.NetTotal
FROM LocalSales s
WHERE s.Status = 'Completed'
  AND s.PaymentType = @PaymentType" + SaleFilterSql(range) + @"
ORDER BY s.SaleDate;";
                cmd.Parameters.AddWithValue("@PaymentType", paymentType);
                AddRangeParameters(cmd, range);

                // Same positional fallback as the payment-line path, but counting sales instead of
                // payment lines.
                int fallback = 0;
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        fallback++;
                        DataRow data = table.NewRow();
                        data["fistarihi"] = ParseDate(reader.GetString(0));
                        data["fisno"] = ExtractReceiptNo(reader.GetString(1), fallback);
                        data["aciklama"] = description;
                        data[amountColumn] = reader.IsDBNull(2) ? 0d : Convert.ToDouble(reader.GetValue(2));
                        table.Rows.Add(data);
                    }
                }
            }

            if (table.Rows.Count == 0)
                AddEmptyCashRow(table, amountColumn);

            return table;
        }

        /// <summary>
        /// Returns a one-row zero table for a collections section with no data. Its column order,
        /// with fisno before fistarihi, matches GetCashCollections rather than the cash sections.
        /// </summary>
        public static DataTable GetEmptyCashCollection(string amountColumn)
        {
            DataTable table = new DataTable();
            table.Columns.Add("fisno", typeof(int));
            table.Columns.Add("fistarihi", typeof(DateTime));
            table.Columns.Add("aciklama", typeof(string));
            table.Columns.Add(amountColumn, typeof(double));
            AddEmptyCashRow(table, amountColumn, useTutarColumn: true);
            return table;
        }
        private static string CollectionFilterSql(PosReportDateRange range)
        {
            if (range != null && range.ShiftId.HasValue)
                return " AND c.ShiftId = @ShiftId ";
            return CollectionDateInRangeSql;
        }

        /// <summary>
        /// Folds English codes and Turkish spellings into the canonical codes Cash, Card, Credit,
        /// YemekCeki, Partial and Refund, after trimming and invariant upper-casing. For example, '
        /// nakit ' becomes 'NAKIT' and maps to Cash. Dotted-İ forms are listed because invariant
        /// upper-casing leaves a typed 'İ' unchanged, so 'İade' yields 'İADE'. Blank input returns
        /// empty; an unknown value comes back trimmed, in its original case.
        /// </summary>
        private static string NormalizePaymentType(string paymentType)
        {
            string raw = (paymentType ?? string.Empty).Trim();
            if (raw.Length == 0) return string.Empty;
            string u = raw.ToUpperInvariant();
            if (u == "CASH" || u == "NAKIT" || u == "NAKİT") return "Cash";
            if (u == "CARD" || u == "KREDI KARTI" || u == "KREDİ KARTI") return "Card";
            if (u == "CREDIT" || u == "VERESIYE" || u == "VERESİYE") return "Credit";
            if (u == "YEMEKCEKI" || u == "YEMEKCEKİ" || u == "YEMEK CEKI" || u == "YEMEK ÇEKİ" || u == "MEALVOUCHER") return "YemekCeki";
            if (u == "PARTIAL" || u == "PARCALI" || u == "PARÇALI") return "Partial";
            if (u == "REFUND" || u == "IADE" || u == "İADE") return "Refund";
            return raw;
        }

        /// <summary>Kasa raporu para gösterimi — tr-TR binlik ayırıcı (1.234,56).</summary>
        public static string FormatCashMoney(decimal value, CultureInfo culture = null)
        {
            // Defaults to Turkish formatting, so 1234.5 prints as '₺1.234,50'. A negative value
            // keeps its minus after the symbol, which is why AddCashDetailRow formats the absolute
            // value itself.
            culture = culture ?? CultureInfo.GetCultureInfo("tr-TR");
            return "₺" + value.ToString("N2", culture);
        }

        /// <summary>Ödeme türüne göre gün içi satış net toplamı (PaymentType normalize).</summary>
        private static Dictionary<string, decimal> SumPaymentsByType(PosReportDateRange range, bool refunds)
        {
            // Keys compare case-insensitively, and several raw spellings can normalize to one key,
            // so amounts are accumulated rather than assigned.
            Dictionary<string, decimal> map = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                // Groups by the raw stored PaymentType; normalization happens afterwards in C#, so
                // 'Cash' and 'Nakit' groups both land under Cash. The refunds flag selects either
                // refund sales only or everything except refunds. In both cases only completed
                // sales and positive lines are counted.
                cmd.CommandText = @"
SELECT p.PaymentType, COALESCE(SUM(p.Amount), 0)
FROM LocalSalePayments p
INNER JOIN LocalSales s ON s.LocalSaleId = p.LocalSaleId
WHERE s.Status = 'Completed'
  AND p.Amount > 0
  AND " + (refunds
                    ? "IFNULL(s.PaymentType, '') = 'Refund'"
                    : "IFNULL(s.PaymentType, '') <> 'Refund'") + SaleFilterSql(range) + @"
GROUP BY p.PaymentType;";
                AddRangeParameters(cmd, range);

                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string raw = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                        string pt = NormalizePaymentType(raw);
                        // NULL or blank payment types are pooled under 'Diğer' so their amounts
                        // still appear in the map.
                        if (string.IsNullOrEmpty(pt)) pt = "Diğer";

                        decimal amount = Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture);
                        decimal existing;
                        // Adds to an existing entry; for example, raw groups Cash 300 and Nakit
                        // 200 end up as Cash = 500.
                        map[pt] = map.TryGetValue(pt, out existing) ? existing + amount : amount;
                    }
                }
            }

            return map;
        }

        /// <summary>Veresiye tahsilatları ödeme türüne göre.</summary>
        private static Dictionary<string, decimal> SumCollectionsByType(PosReportDateRange range)
        {
            Dictionary<string, decimal> map = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                // Every positive CustomerCollections row in the shift or date window counts. Rows
                // are grouped by stored type and then normalized, exactly like sale payments.
                cmd.CommandText = @"
SELECT c.PaymentType, COALESCE(SUM(c.Amount), 0)
FROM CustomerCollections c
WHERE c.Amount > 0" + CollectionFilterSql(range) + @"
GROUP BY c.PaymentType;";
                AddRangeParameters(cmd, range);

                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string raw = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                        string pt = NormalizePaymentType(raw);
                        if (string.IsNullOrEmpty(pt)) pt = "Diğer";

                        decimal amount = Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture);
                        decimal existing;
                        map[pt] = map.TryGetValue(pt, out existing) ? existing + amount : amount;
                    }
                }
            }

            return map;
        }

        /// <summary>
        /// A missing key or a null map yields 0, so a payment type with no activity prints as ₺0,00
        /// instead of failing.
        /// </summary>
        private static decimal DictSum(Dictionary<string, decimal> map, string key)
        {
            decimal value;
            return map != null && map.TryGetValue(key, out value) ? value : 0m;
        }

        /// <summary>Kasa raporu üst blok (tek satır 4 sütun).</summary>
        public static DataTable GetCashReportHeader(PosReportDateRange range, string userDisplayName)
        {
            // A null range means today so far, as in the other report builders.
            if (range == null) range = GetTodayRange();

            DataTable header = new DataTable();
            header.Columns.Add("rapor_adi", typeof(string));
            header.Columns.Add("tarih_araligi", typeof(string));
            header.Columns.Add("vardiya", typeof(string));
            header.Columns.Add("kullanici", typeof(string));

            DataRow row = header.NewRow();
            row["rapor_adi"] = "KASA RAPORU";
            // Both ends use the dd.MM.yyyy HH:mm pattern with the current culture; the shift text
            // beside them comes from DescribeRangeScope.
            row["tarih_araligi"] = range.Start.ToString("dd.MM.yyyy HH:mm") + " — " + range.End.ToString("dd.MM.yyyy HH:mm");
            row["kullanici"] = userDisplayName ?? string.Empty;
            row["vardiya"] = DescribeRangeScope(range);
            header.Rows.Add(row);
            return header;
        }

        /// <summary>
        /// Describes what the report covers: a date-range note when no shift is set. Otherwise it
        /// builds text from the PosShifts row: the code, the opened time, then ' — Açık' while
        /// ClosedAt is NULL or else the closing time, and the opener when present.
        /// </summary>
        private static string DescribeRangeScope(PosReportDateRange range)
        {
            if (range == null || !range.ShiftId.HasValue)
                return "Vardiya: Tümü (tarih aralığı)";

            try
            {
                using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
SELECT ShiftCode, OpenedAt, ClosedAt, OpenedBy
FROM PosShifts
WHERE Id = @Id
LIMIT 1;";
                    cmd.Parameters.AddWithValue("@Id", range.ShiftId.Value);
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            // A shift without a code is shown by its numeric id prefixed with '#'.
                            string code = r.IsDBNull(0) ? "#" + range.ShiftId.Value : r.GetString(0);
                            string openedAt = r.IsDBNull(1) ? string.Empty : r.GetString(1);
                            string closedAt = r.IsDBNull(2) ? null : r.GetString(2);
                            string openedBy = r.IsDBNull(3) ? string.Empty : r.GetString(3);
                            string status = closedAt == null ? " — Açık" : " — " + closedAt;
                            return "Vardiya: " + code + " (" + openedAt + status + ")" +
                                   (openedBy.Length > 0 ? " — " + openedBy : string.Empty);
                        }
                    }
                }
            }
            catch { }
            // Reached when no shift row is found or the query throws; the exception is swallowed
            // so the header still renders with the bare id.
            return "Vardiya: #" + range.ShiftId.Value + " (kayıt bulunamadı)";
        }

        /// <summary>
        /// Kasa Raporu özetini net gün verisiyle üretir.
        ///
        /// Net Nakit Kasa = Nakit Satış Tahsilatı + Veresiye Tahsilatı (Nakit) − Nakit İade
        ///
        /// Kart Satışı / Yemek Çeki / Veresiye Satışı sadece BİLGİ amaçlıdır;
        /// kasa nakit hareketi değildir. Hesaba dahil edilmez.
        /// </summary>
        public static DataTable GetCashReportSummary(PosReportDateRange range)
        {
            // All lookups below reuse this one range, so every figure in the summary shares the
            // same shift or date filter.
            if (range == null) range = GetTodayRange();

            int saleCount;
            decimal totalGross;
            // totalGross is the NetTotal sum over completed non-refund sales, and saleCount is the
            // number of those sale headers.
            GetCompletedSaleTotals(range, out saleCount, out totalGross);

            // Refunds are summed from their sale headers, so totalRefund covers the whole refunded
            // NetTotal however it was paid out.
            decimal totalRefund = SumSaleHeaderTotal(range, "Refund");

            // Satış tahsilatları (gün içi sales)
            Dictionary<string, decimal> saleByType = SumPaymentsByType(range, refunds: false);
            // Payment lines of refund sales, used only to find how much cash left the drawer as
            // refunds.
            Dictionary<string, decimal> refundByType = SumPaymentsByType(range, refunds: true);
            Dictionary<string, decimal> collectionByType = SumCollectionsByType(range);

            // Buckets are read by canonical key; Partial and 'Diğer' entries may exist in the maps
            // but are not shown in this summary.
            decimal cashSale = DictSum(saleByType, "Cash");
            decimal cardSale = DictSum(saleByType, "Card");
            decimal mealSale = DictSum(saleByType, "YemekCeki");
            decimal creditSale = DictSum(saleByType, "Credit");

            decimal collCash = DictSum(collectionByType, "Cash");
            decimal collCard = DictSum(collectionByType, "Card");

            decimal cashRefund = DictSum(refundByType, "Cash");

            // Net sales subtract refund headers from completed non-refund NetTotal; for example,
            // 5000 − 300 gives 4700.
            decimal netSales = totalGross - totalRefund;
            // Worked example: cash sales 1000, cash collections 200 and cash refunds 50 give 1150.
            // Card, meal-voucher and credit amounts never change this figure.
            decimal netCashInHand = cashSale + collCash - cashRefund;

            // Every column is preformatted text, so the report prints the Turkish currency strings
            // exactly as FormatCashMoney produced them.
            DataTable table = new DataTable();
            table.Columns.Add("toplam_satis", typeof(string));
            table.Columns.Add("iade", typeof(string));
            table.Columns.Add("net_satis", typeof(string));
            table.Columns.Add("nakit_tahsilat", typeof(string));
            table.Columns.Add("kart_tahsilat", typeof(string));
            table.Columns.Add("yemek_ceki", typeof(string));
            table.Columns.Add("veresiye_satis", typeof(string));
            table.Columns.Add("veresiye_tahsilat_nakit", typeof(string));
            table.Columns.Add("veresiye_tahsilat_kart", typeof(string));
            table.Columns.Add("nakit_iade", typeof(string));
            table.Columns.Add("net_nakit_kasa", typeof(string));
            table.Columns.Add("satis_adedi", typeof(string));
            table.Columns.Add("kapsam_notu", typeof(string));

            DataRow row = table.NewRow();
            row["toplam_satis"] = FormatCashMoney(totalGross);
            row["iade"] = FormatCashMoney(totalRefund);
            row["net_satis"] = FormatCashMoney(netSales);
            row["nakit_tahsilat"] = FormatCashMoney(cashSale);
            row["kart_tahsilat"] = FormatCashMoney(cardSale);
            row["yemek_ceki"] = FormatCashMoney(mealSale);
            row["veresiye_satis"] = FormatCashMoney(creditSale);
            row["veresiye_tahsilat_nakit"] = FormatCashMoney(collCash);
            row["veresiye_tahsilat_kart"] = FormatCashMoney(collCard);
            row["nakit_iade"] = FormatCashMoney(cashRefund);
            row["net_nakit_kasa"] = FormatCashMoney(netCashInHand);
            // The sale count is printed with invariant digits and no grouping separator.
            row["satis_adedi"] = saleCount.ToString(CultureInfo.InvariantCulture);
            row["kapsam_notu"] = "Net Nakit Kasa = Nakit Satış Tahsilatı + Veresiye Tahsilatı (Nakit) − Nakit İade";
            table.Rows.Add(row);
            return table;
        }

        /// <summary>Kasa Raporu detay tablosu — Satışlar + Veresiye Tahsilatları tek listede.</summary>
        public static DataTable GetCashReportDetails(PosReportDateRange range)
        {
            // Merges two sources into one list. The first is every positive payment line of
            // completed sales, including refund sales with negated amounts; the second is every
            // positive customer collection. The result is then re-sorted by payment label and
            // time.
            if (range == null) range = GetTodayRange();

            DataTable table = new DataTable();
            table.Columns.Add("tarih", typeof(DateTime));
            table.Columns.Add("fisno", typeof(string));
            table.Columns.Add("musteri", typeof(string));
            table.Columns.Add("islem", typeof(string));
            table.Columns.Add("odeme", typeof(string));
            table.Columns.Add("banka", typeof(string));
            table.Columns.Add("tutar", typeof(double));
            table.Columns.Add("tutar_text", typeof(string));

            // Loaded once before the queries, so each card line can be resolved to a bank or POS
            // name without another lookup. If loading fails the map is empty, and names fall back
            // to the receipt's stored POS name.
            Dictionary<string, string> posAccounts = LoadPosAccountDisplayMap();

            // Both queries below share this connection; the POS account map above used its own.
            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
SELECT s.SaleDate, s.LocalDocumentNo, s.CustomerName, s.PaymentType, p.PaymentType, p.Amount,
       p.PosAccountCloudId, p.AccountCloudId, p.PosAccountName
FROM LocalSalePayments p
INNER JOIN LocalSales s ON s.LocalSaleId = p.LocalSaleId
WHERE s.Status = 'Completed'
  AND p.Amount > 0" + SaleFilterSql(range) + @"
ORDER BY s.SaleDate;";
                    AddRangeParameters(cmd, range);
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Refund status comes from the sale header's PaymentType, not the
                            // line's. A refund paid out in cash is therefore still marked 'İade'
                            // and its amount negated.
                            bool isRefund = string.Equals(
                                reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                                "Refund",
                                StringComparison.OrdinalIgnoreCase);
                            // Converted with the invariant culture; the WHERE clause guarantees
                            // the amount is positive before any negation.
                            decimal amount = Convert.ToDecimal(reader.GetValue(5), CultureInfo.InvariantCulture);
                            string normalizedPayment = NormalizePaymentType(
                                reader.IsDBNull(4) ? string.Empty : reader.GetString(4));
                            AddCashDetailRow(table,
                                reader.IsDBNull(0) ? DateTime.Today : ParseDate(reader.GetString(0)),
                                reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                                reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                                isRefund ? "İade" : "Satış",
                                PaymentLabel(normalizedPayment),
                                isRefund ? -amount : amount,
                                ResolvePosDisplay(
                                    posAccounts,
                                    reader.IsDBNull(6) ? null : reader.GetString(6),
                                    reader.IsDBNull(7) ? null : reader.GetString(7),
                                    reader.IsDBNull(8) ? null : reader.GetString(8),
                                    normalizedPayment));
                        }
                    }
                }

                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // Collections are labelled 'Veresiye Tahsilat' and get a document number of
                    // 'THS-' plus the row id, so id 17 gives 'THS-17'. Their bank column is always
                    // empty.
                    cmd.CommandText = @"
SELECT c.CollectedAt, c.Id, c.CustomerName, c.PaymentType, c.Amount
FROM CustomerCollections c
WHERE c.Amount > 0" + CollectionFilterSql(range) + @"
ORDER BY c.CollectedAt;";
                    AddRangeParameters(cmd, range);
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            AddCashDetailRow(table,
                                reader.IsDBNull(0) ? DateTime.Today : ParseDate(reader.GetString(0)),
                                "THS-" + Convert.ToInt64(reader.GetValue(1), CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
                                reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                                "Veresiye Tahsilat",
                                PaymentLabel(NormalizePaymentType(reader.IsDBNull(3) ? string.Empty : reader.GetString(3))),
                                Convert.ToDecimal(reader.GetValue(4), CultureInfo.InvariantCulture),
                                string.Empty);
                        }
                    }
                }
            }

            // Önce ödeme tipine göre (ödeme başlıkları), sonra tarihe göre sırala.
            DataTable sorted = table.Clone();
            // The DataView sorts by payment label text and then by date, so all 'Kredi kartı' rows
            // come before 'Nakit' rows. Clone copied only the schema, and ImportRow adds each row
            // in view order.
            DataView dv = new DataView(table);
            dv.Sort = "odeme ASC, tarih ASC";
            foreach (DataRowView drv in dv) sorted.ImportRow(drv.Row);
            return sorted;
        }

        /// <summary>POS kartları: CloudId → görünen ad (Pos B, vb.).</summary>
        private static Dictionary<string, string> LoadPosAccountDisplayMap()
        {
            // CloudId keys compare case-insensitively after trimming. The first row seen for an id
            // wins, and later duplicates are skipped.
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
SELECT CloudId, AccountName, BankName
FROM LocalPosAccounts;";
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            string cloudId = r.IsDBNull(0) ? string.Empty : r.GetString(0).Trim();
                            if (cloudId.Length == 0 || map.ContainsKey(cloudId)) continue;
                            string accountName = r.IsDBNull(1) ? string.Empty : r.GetString(1).Trim();
                            string bankName = r.IsDBNull(2) ? string.Empty : r.GetString(2).Trim();
                            // The bank name is preferred; an account without one shows its account
                            // name, which may itself be empty.
                            string display = bankName.Length > 0 ? bankName : accountName;
                            map[cloudId] = display;
                        }
                    }
                }
            }
            catch { }
            // Errors are swallowed, so the map holds whatever was read before the failure,
            // possibly nothing.
            return map;
        }

        /// <summary>Kart ödemelerinde POS adı / banka satır bazlı banka sütununda gösterilir.</summary>
        private static string ResolvePosDisplay(
            Dictionary<string, string> posAccounts,
            string posAccountCloudId,
            string accountCloudId,
            string posAccountName,
            string normalizedPaymentType)
        {
            // Only card payments get a bank column value; every other type returns empty.
            if (!string.Equals(normalizedPaymentType, "Card", StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            // Lookup order is the line's PosAccountCloudId first, then AccountCloudId, both
            // trimmed. A match whose display name is blank is passed over.
            string[] ids = { posAccountCloudId, accountCloudId };
            foreach (string id in ids)
            {
                if (string.IsNullOrWhiteSpace(id) || posAccounts == null) continue;
                string display;
                if (posAccounts.TryGetValue(id.Trim(), out display) && !string.IsNullOrWhiteSpace(display))
                    return display;
            }

            // Fiş snapshot adı — bilinmiyorsa kart (—)
            if (!string.IsNullOrWhiteSpace(posAccountName))
                return posAccountName.Trim();

            // A card line with no resolvable account and no stored POS name.
            return "—";
        }

        /// <summary>
        /// Appends one detail row. tutar keeps the signed double for totals, while tutar_text holds
        /// the display string.
        /// </summary>
        private static void AddCashDetailRow(DataTable table, DateTime date, string docNo, string customer,
            string operation, string paymentLabel, decimal amount, string banka)
        {
            DataRow row = table.NewRow();
            row["tarih"] = date;
            row["fisno"] = docNo ?? string.Empty;
            row["musteri"] = customer ?? string.Empty;
            row["islem"] = operation ?? string.Empty;
            row["odeme"] = paymentLabel ?? string.Empty;
            row["banka"] = banka ?? string.Empty;
            row["tutar"] = (double)amount;
            // Negative amounts are formatted from their absolute value with a leading minus, so
            // −45.5 becomes '-₺45,50' rather than '₺-45,50'.
            row["tutar_text"] = amount < 0m
                ? "-" + FormatCashMoney(-amount)
                : FormatCashMoney(amount);
            table.Rows.Add(row);
        }

        /// <summary>
        /// Lists each positive customer collection of the range as its own row, ordered by
        /// collection time. Unlike the cash sections, an empty result stays empty, with no
        /// placeholder row.
        /// </summary>
        public static DataTable GetCashCollections(PosReportDateRange range)
        {
            if (range == null) range = GetTodayRange();

            DataTable table = new DataTable();
            table.Columns.Add("fisno", typeof(int));
            table.Columns.Add("fistarihi", typeof(DateTime));
            table.Columns.Add("aciklama", typeof(string));
            table.Columns.Add("tutar", typeof(double));

            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
SELECT c.CollectedAt, c.Id, c.CustomerName, c.PaymentType, c.Amount
FROM CustomerCollections c
WHERE c.Amount > 0" + CollectionFilterSql(range) + @"
ORDER BY c.CollectedAt;";
                AddRangeParameters(cmd, range);

                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        DataRow data = table.NewRow();
                        data["fistarihi"] = reader.IsDBNull(0) ? DateTime.Today : ParseDate(reader.GetString(0));
                        // The collection row id is read as a 64-bit value and cast to int for the
                        // fisno column.
                        data["fisno"] = (int)Convert.ToInt64(reader.GetValue(1), CultureInfo.InvariantCulture);
                        string customer = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                        string payment = PaymentLabel(NormalizePaymentType(reader.IsDBNull(3) ? string.Empty : reader.GetString(3)));
                        // Produces text such as '(Veresiye Tahsilat - <customer> / Nakit)';
                        // without a customer name it reads '(Veresiye Tahsilat / Nakit)'.
                        data["aciklama"] = "(Veresiye Tahsilat" + (customer.Length > 0 ? " - " + customer : string.Empty) + " / " + payment + ")";
                        data["tutar"] = Convert.ToDouble(reader.GetValue(4), CultureInfo.InvariantCulture);
                        table.Rows.Add(data);
                    }
                }
            }

            return table;
        }

        #endregion

        #region Ürün satışları

        /// <summary>
        /// Returns one row per sale line, newest sale first. With refundsOnly false it keeps lines
        /// of completed non-refund sales. With refundsOnly true the SQL admits sales of any status,
        /// and the loop keeps only those whose header PaymentType is Refund.
        /// </summary>
        public static DataTable GetProductSales(PosReportDateRange range, bool refundsOnly = false)
        {
            DataTable table = CreateProductSalesSchema();

            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
SELECT s.SaleDate, s.LocalDocumentNo, s.PaymentType, s.CustomerName,
       l.ProductName, l.Barcode, l.Quantity, l.UnitPrice, l.Discount, l.LineTotal, l.VatRate
FROM LocalSaleLines l
INNER JOIN LocalSales s ON s.LocalSaleId = l.LocalSaleId
WHERE (@RefundsOnly = 1 OR s.Status = 'Completed')" + SaleFilterSql(range) + @"
ORDER BY s.SaleDate DESC;";
                AddRangeParameters(cmd, range);
                // Bound as 1 or 0, so the SQL test @RefundsOnly = 1 can switch the status filter
                // off.
                cmd.Parameters.AddWithValue("@RefundsOnly", refundsOnly ? 1 : 0);

                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    int receipt = 0;
                    while (reader.Read())
                    {
                        // The refund split is done in C# after the query, comparing the header
                        // type case-insensitively. The header PaymentType is read with GetString,
                        // so it must not be NULL.
                        if (!refundsOnly && string.Equals(reader.GetString(2), "Refund", StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (refundsOnly && !string.Equals(reader.GetString(2), "Refund", StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Counts only kept lines, so the positional fallback in ExtractReceiptNo
                        // numbers lines, not sales.
                        receipt++;
                        DataRow data = table.NewRow();
                        DateTime dt = ParseDate(reader.GetString(0));
                        data["islemTarihi"] = dt;
                        data["fisno"] = ExtractReceiptNo(reader.GetString(1), receipt);
                        // The raw header type is labelled without NormalizePaymentType, so only
                        // the canonical English codes get Turkish labels here.
                        data["aciklama"] = PaymentLabel(reader.GetString(2));
                        data["hesapadi"] = reader.IsDBNull(3) ? string.Empty : reader.GetString(3);
                        // Columns with no local source are filled with zeros, empty strings or the
                        // fixed unit 'Adet', so every column of the schema has a value.
                        data["id"] = 0L;
                        data["grup"] = string.Empty;
                        data["Kodu"] = 0L;
                        data["Adi"] = reader.GetString(4);
                        data["Birim"] = "Adet";
                        data["fiyat"] = reader.IsDBNull(7) ? 0d : Convert.ToDouble(reader.GetValue(7));
                        data["OzelKodu"] = string.Empty;
                        data["Barkod"] = reader.IsDBNull(5) ? string.Empty : reader.GetString(5);
                        data["Marka"] = string.Empty;
                        data["UreticiKodu"] = string.Empty;
                        data["kdv"] = reader.IsDBNull(10) ? 0d : Convert.ToDouble(reader.GetValue(10));
                        data["turu"] = string.Empty;
                        data["miktar"] = reader.IsDBNull(6) ? 0d : Convert.ToDouble(reader.GetValue(6));
                        data["tutar"] = reader.IsDBNull(9) ? 0d : Convert.ToDouble(reader.GetValue(9));
                        table.Rows.Add(data);
                    }
                }
            }

            return table;
        }

        #endregion

        #region Departman

        /// <summary>
        /// Totals completed non-refund sale lines per product group and calendar day. A product
        /// matches a line either by CloudId or by its integer Id as text. Lines with no matching
        /// product or group fall under 'Genel'.
        /// </summary>
        public static DataTable GetDepartmentSales(PosReportDateRange range)
        {
            DataTable table = new DataTable();
            table.Columns.Add("grup", typeof(string));
            table.Columns.Add("gun", typeof(int));
            table.Columns.Add("ay", typeof(int));
            table.Columns.Add("yil", typeof(int));
            table.Columns.Add("tutar", typeof(double));
            table.Columns.Add("kdv_tutari", typeof(double));

            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                // The 'T' is replaced so strftime can read both stamp styles when splitting day,
                // month and year. kdv_tutari takes the VAT out of the VAT-inclusive LineTotal; for
                // example, 118 at rate 18 gives 118·18/118 = 18.
                cmd.CommandText = @"
SELECT COALESCE(g.Name, 'Genel') AS grup,
       CAST(strftime('%d', REPLACE(s.SaleDate, 'T', ' ')) AS INTEGER) AS gun,
       CAST(strftime('%m', REPLACE(s.SaleDate, 'T', ' ')) AS INTEGER) AS ay,
       CAST(strftime('%Y', REPLACE(s.SaleDate, 'T', ' ')) AS INTEGER) AS yil,
       SUM(l.LineTotal) AS tutar,
       SUM(l.LineTotal * l.VatRate / (100.0 + l.VatRate)) AS kdv_tutari
FROM LocalSaleLines l
INNER JOIN LocalSales s ON s.LocalSaleId = l.LocalSaleId
LEFT JOIN Products p ON p.CloudId = l.ProductId OR CAST(p.Id AS TEXT) = l.ProductId
LEFT JOIN ProductGroups g ON g.Id = p.ProductGroupId
WHERE s.Status = 'Completed'
  AND IFNULL(s.PaymentType, '') <> 'Refund'" + SaleFilterSql(range) + @"
GROUP BY grup, gun, ay, yil
ORDER BY yil, ay, gun, grup;";
                AddRangeParameters(cmd, range);

                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        DataRow data = table.NewRow();
                        data["grup"] = reader.IsDBNull(0) ? "Genel" : reader.GetString(0);
                        // A NULL date part, from SaleDate text strftime cannot read, falls back to
                        // the day, month or year of the range start.
                        data["gun"] = reader.IsDBNull(1) ? range.Start.Day : reader.GetInt32(1);
                        data["ay"] = reader.IsDBNull(2) ? range.Start.Month : reader.GetInt32(2);
                        data["yil"] = reader.IsDBNull(3) ? range.Start.Year : reader.GetInt32(3);
                        data["tutar"] = reader.IsDBNull(4) ? 0d : Convert.ToDouble(reader.GetValue(4));
                        data["kdv_tutari"] = reader.IsDBNull(5) ? 0d : Convert.ToDouble(reader.GetValue(5));
                        table.Rows.Add(data);
                    }
                }
            }

            // With no sales, the table gets one zero 'Genel' row dated to the range start.
            if (table.Rows.Count == 0)
            {
                DataRow empty = table.NewRow();
                empty["grup"] = "Genel";
                empty["gun"] = range.Start.Day;
                empty["ay"] = range.Start.Month;
                empty["yil"] = range.Start.Year;
                empty["tutar"] = 0d;
                empty["kdv_tutari"] = 0d;
                table.Rows.Add(empty);
            }

            return table;
        }

        #endregion

        #region İptal / Vardiya / Gün sonu

        /// <summary>
        /// Lists cancelled sale lines for the shift or date window, newest cancellation first and
        /// in line order within a sale. Any failure, in schema creation or in the query, is
        /// swallowed and leads to the placeholder row, so the report always gets at least one row.
        /// </summary>
        public static DataTable GetCancelledSales(PosReportDateRange range, string userDisplayName)
        {
            DataTable table = CreateCancelledSalesSchema();
            // Used both as the SQL default cashier and as the C# fallback; blank input becomes
            // '—'.
            string fallbackUser = string.IsNullOrWhiteSpace(userDisplayName) ? "—" : userDisplayName.Trim();

            try
            {
                // EnsureSchema runs first so the cancelled-sale tables are set up before they are
                // queried; a failure there is ignored.
                BrilaTro.Services.CancelledSaleLocalService.EnsureSchema();
            }
            catch { }

            try
            {
                using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // The stock code prefers a non-blank StockCode, then a non-blank Barcode, else
                    // empty. CashierName falls back to @FallbackUser when it is blank.
                    cmd.CommandText = @"
SELECT
  COALESCE(NULLIF(TRIM(l.StockCode), ''), NULLIF(TRIM(l.Barcode), ''), '') AS StockCode,
  l.ProductName,
  l.Quantity,
  l.UnitPrice,
  l.Discount,
  l.LineTotal,
  l.VatRate,
  l.VatAmount,
  s.CancelledAt,
  COALESCE(NULLIF(TRIM(s.CashierName), ''), @FallbackUser) AS CashierName,
  l.Id
FROM CancelledSaleLines l
INNER JOIN CancelledSales s ON s.CancelledSaleId = l.CancelledSaleId
WHERE 1 = 1" + CancelledSaleFilterSql(range) + @"
ORDER BY s.CancelledAt DESC, l.LineNo ASC;";
                    cmd.Parameters.AddWithValue("@FallbackUser", fallbackUser);
                    // Binds @ShiftId or @Start/@End using the same ShiftId test as
                    // CancelledSaleFilterSql, so the SQL fragment and its parameters stay in step.
                    AddCancelledRangeParameters(cmd, range);

                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The VAT-inclusive LineTotal fills every total column. Only iskonto1
                            // carries the line's Discount; the other discount columns are zero.
                            double lineTotal = Convert.ToDouble(reader.GetValue(5));
                            double vatRate = Convert.ToDouble(reader.GetValue(6));
                            double vatAm = Convert.ToDouble(reader.GetValue(7));
                            DataRow data = table.NewRow();
                            data["id"] = Convert.ToInt64(reader.GetValue(10));
                            data["kodu"] = reader.IsDBNull(0) ? string.Empty : Convert.ToString(reader.GetValue(0)) ?? string.Empty;
                            data["adi"] = reader.GetString(1);
                            data["birim"] = "Adet";
                            data["fiyat"] = Convert.ToDouble(reader.GetValue(3));
                            data["miktar"] = Convert.ToDouble(reader.GetValue(2));
                            data["cari_iskonto"] = 0d;
                            data["cari_iskontolu_tutar"] = lineTotal;
                            data["cari_iskonto_tutari"] = 0d;
                            data["iskonto1"] = Convert.ToDouble(reader.GetValue(4));
                            data["iskonto2"] = 0d;
                            data["iskonto3"] = 0d;
                            data["iskontolu_tutar"] = lineTotal;
                            // iskonto_tutari is a string column in CreateCancelledSalesSchema,
                            // hence the text '0'.
                            data["iskonto_tutari"] = "0";
                            data["kdv"] = vatRate;
                            data["kdvli_tutar"] = lineTotal;
                            data["kdv_tutari"] = vatAm;
                            data["tutar"] = lineTotal;
                            data["stok_id"] = 0L;
                            data["depo_id"] = 0;
                            // CancelledAt is read with GetString and parsed; unparseable text
                            // becomes today.
                            data["islem_tarihi"] = ParseDate(reader.GetString(8));
                            data["kullanici_adi"] = reader.IsDBNull(9) ? fallbackUser : Convert.ToString(reader.GetValue(9)) ?? fallbackUser;
                            table.Rows.Add(data);
                        }
                    }
                }
            }
            catch { }

            // The placeholder is dated to the range end, or to the current time when there is no
            // range.
            if (table.Rows.Count == 0)
                table.Rows.Add(CreateEmptyCancelledSalesRow(table, fallbackUser, range != null ? range.End : DateTime.Now));

            return table;
        }

        /// <summary>
        /// Builds, but does not add, a zero row labelled '(İptal kaydı yok)' that fills every
        /// column of CreateCancelledSalesSchema; the caller adds it.
        /// </summary>
        private static DataRow CreateEmptyCancelledSalesRow(DataTable table, string user, DateTime when)
        {
            DataRow data = table.NewRow();
            data["id"] = 0L;
            data["kodu"] = string.Empty;
            data["adi"] = "(İptal kaydı yok)";
            data["birim"] = "Adet";
            data["fiyat"] = 0d;
            data["miktar"] = 0d;
            data["cari_iskonto"] = 0d;
            data["cari_iskontolu_tutar"] = 0d;
            data["cari_iskonto_tutari"] = 0d;
            data["iskonto1"] = 0d;
            data["iskonto2"] = 0d;
            data["iskonto3"] = 0d;
            data["iskontolu_tutar"] = 0d;
            data["iskonto_tutari"] = "0";
            data["kdv"] = 0d;
            data["kdvli_tutar"] = 0d;
            data["kdv_tutari"] = 0d;
            data["tutar"] = 0d;
            data["stok_id"] = 0L;
            data["depo_id"] = 0;
            data["islem_tarihi"] = when;
            data["kullanici_adi"] = user;
            return data;
        }

        /// <summary>
        /// Shapes one row for the shift-close report from an already computed PosShiftSummary. With
        /// a null shift or summary it returns only the schema, which GetDayEndSummary relies on to
        /// get identical columns.
        /// </summary>
        public static DataTable GetShiftCloseSummary(PosShift shift, PosShiftSummary summary)
        {
            DataTable table = new DataTable();

            table.Columns.Add("rapor_baslik", typeof(string));
            table.Columns.Add("vardiya_kodu", typeof(string));
            table.Columns.Add("baslangic", typeof(string));
            table.Columns.Add("bitis", typeof(string));
            table.Columns.Add("kasiyer", typeof(string));
            // GÜN SONU — Vardiya raporu üst bilgisine Kasa Seçimi yazdırılır
            table.Columns.Add("kasa", typeof(string));
            table.Columns.Add("satis_adedi", typeof(string));
            table.Columns.Add("nakit", typeof(double));
            table.Columns.Add("kart", typeof(double));
            table.Columns.Add("veresiye", typeof(double));
            table.Columns.Add("diger", typeof(double));
            table.Columns.Add("iade", typeof(double));
            table.Columns.Add("genel_toplam", typeof(double));

            if (shift == null || summary == null)
                return table;

            // An open shift is reported as ending now. The cashier is the closer, else the opener,
            // else '—'.
            DateTime closedRef = shift.ClosedAt ?? DateTime.Now;
            string user = !string.IsNullOrWhiteSpace(shift.ClosedBy) ? shift.ClosedBy
                        : (string.IsNullOrWhiteSpace(shift.OpenedBy) ? "—" : shift.OpenedBy);

            DataRow row = table.NewRow();
            row["rapor_baslik"] = "Vardiya Kapanış Raporu";
            row["vardiya_kodu"] = shift.ShiftCode ?? string.Empty;
            // Dates use the invariant culture with the dd.MM.yyyy HH:mm pattern.
            row["baslangic"] = shift.OpenedAt.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
            row["bitis"] = closedRef.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
            row["kasiyer"] = user;
            // The register label is read through GunSonuArchiveService.ReadCashRegisterLabel, not
            // from the shift record.
            row["kasa"] = GunSonuArchiveService.ReadCashRegisterLabel();
            row["satis_adedi"] = summary.SaleCount.ToString(CultureInfo.InvariantCulture);
            // Decimal totals are cast to double because the money columns are typed double.
            row["nakit"] = (double)summary.CashTotal;
            row["kart"] = (double)summary.CardTotal;
            row["veresiye"] = (double)summary.CreditTotal;
            row["diger"] = (double)summary.OtherTotal;
            row["iade"] = (double)summary.RefundTotal;
            row["genel_toplam"] = (double)summary.NetTotal;
            table.Rows.Add(row);
            return table;
        }

        /// <summary>Gün Sonu Raporu üst bilgisi — vardiya kapanış raporu ile aynı format.</summary>
        public static DataTable GetDayEndSummary(PosReportDateRange range, string userDisplayName)
        {
            // Called with nulls only to get the shift-close schema with no rows.
            DataTable summary = GetShiftCloseSummary(null, null);

            if (range == null) range = GetTodayRange();

            int saleCount;
            decimal totalGross;
            GetCompletedSaleTotals(range, out saleCount, out totalGross);
            decimal totalRefund = SumSaleHeaderTotal(range, "Refund");
            // Cash and card come from payment lines of completed non-refund sales, while credit
            // comes from the NetTotal of sale headers whose type is Credit.
            decimal nakit = SumPaymentLinesTotal(range, "Cash");
            decimal kart = SumPaymentLinesTotal(range, "Card");
            decimal veresiye = SumSaleHeaderTotal(range, "Credit");
            // 'Other' covers payment lines whose type is none of Cash, Card or Credit. That
            // includes blank types, meal vouchers and lines stored as Partial.
            decimal diger = SumOtherPaymentLinesTotal(range);

            DataRow row = summary.NewRow();
            row["rapor_baslik"] = "Gün Sonu Raporu";
            row["vardiya_kodu"] = "Gün Sonu";
            row["baslangic"] = range.Start.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
            row["bitis"] = range.End.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
            row["kasiyer"] = string.IsNullOrWhiteSpace(userDisplayName) ? "—" : userDisplayName;
            row["kasa"] = GunSonuArchiveService.ReadCashRegisterLabel();
            row["satis_adedi"] = saleCount.ToString(CultureInfo.InvariantCulture);
            row["nakit"] = (double)nakit;
            row["kart"] = (double)kart;
            row["veresiye"] = (double)veresiye;
            row["diger"] = (double)diger;
            row["iade"] = (double)totalRefund;
            // The grand total is net of refunds; for example, completed sales of 2000 and refunds
            // of 150 give 1850.
            row["genel_toplam"] = (double)(totalGross - totalRefund);
            summary.Rows.Add(row);

            return summary;
        }

        /// <summary>Gün Sonu Raporu ürün grubu satırları.</summary>
        public static DataTable GetProductGroupSales(PosReportDateRange range)
        {
            DataTable table = new DataTable();
            table.Columns.Add("grup", typeof(string));
            table.Columns.Add("miktar", typeof(double));
            table.Columns.Add("tutar", typeof(double));

            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                // Uses the same product and group matching as GetDepartmentSales, but sums over
                // the whole range. It gives quantity and VAT-inclusive amount per group, in name
                // order.
                cmd.CommandText = @"
SELECT COALESCE(g.Name, 'Genel') AS grup,
       SUM(l.Quantity) AS miktar,
       SUM(l.LineTotal) AS tutar
FROM LocalSaleLines l
INNER JOIN LocalSales s ON s.LocalSaleId = l.LocalSaleId
LEFT JOIN Products p ON p.CloudId = l.ProductId OR CAST(p.Id AS TEXT) = l.ProductId
LEFT JOIN ProductGroups g ON g.Id = p.ProductGroupId
WHERE s.Status = 'Completed'
  AND IFNULL(s.PaymentType, '') <> 'Refund'" + SaleFilterSql(range) + @"
GROUP BY grup
ORDER BY grup;";
                AddRangeParameters(cmd, range);

                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        DataRow data = table.NewRow();
                        data["grup"] = reader.IsDBNull(0) ? "Genel" : reader.GetString(0);
                        data["miktar"] = reader.IsDBNull(1) ? 0d : Convert.ToDouble(reader.GetValue(1));
                        data["tutar"] = reader.IsDBNull(2) ? 0d : Convert.ToDouble(reader.GetValue(2));
                        table.Rows.Add(data);
                    }
                }
            }

            // An empty range still yields one zero 'Genel' row.
            if (table.Rows.Count == 0)
            {
                DataRow empty = table.NewRow();
                empty["grup"] = "Genel";
                empty["miktar"] = 0d;
                empty["tutar"] = 0d;
                table.Rows.Add(empty);
            }

            return table;
        }

        /// <summary>
        /// Builds a single header row. The Z number is range.ZNo when positive, otherwise the day
        /// of the range start; a range starting on the 15th with no Z number prints 15.
        /// </summary>
        public static DataTable GetShiftHeaderRow(PosReportDateRange range)
        {
            DataTable table = new DataTable();
            table.Columns.Add("aciklama", typeof(string));
            table.Columns.Add("z_no", typeof(int));
            table.Columns.Add("tarih", typeof(string));

            DataRow row = table.NewRow();
            row["aciklama"] = "Z Numarası / Tarih :";
            row["z_no"] = range != null && range.ZNo > 0 ? range.ZNo : range.Start.Day;
            // Start and End use the current culture with the dd.MM.yyyy HH:mm pattern, joined by '
            // - '.
            row["tarih"] = range.Start.ToString("dd.MM.yyyy HH:mm") + " - " + range.End.ToString("dd.MM.yyyy HH:mm");
            table.Rows.Add(row);
            return table;
        }

        /// <summary>
        /// Builds one row per requested payment type, in the order given, and skips Partial. Refund
        /// totals print as negative amounts. When no row remains, it returns one blank zero row.
        /// </summary>
        public static DataTable GetPaymentSummary(PosReportDateRange range, params string[] paymentTypes)
        {
            DataTable table = new DataTable();
            table.Columns.Add("aciklama", typeof(string));
            table.Columns.Add("tutar", typeof(double));

            foreach (string paymentType in paymentTypes)
            {
                if (string.Equals(paymentType, "Partial", StringComparison.OrdinalIgnoreCase))
                    continue;

                decimal total;
                // Credit and Refund use header NetTotal. Other types use positive payment lines of
                // non-refund sales, matched exactly on the stored type.
                if (string.Equals(paymentType, "Credit", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(paymentType, "Refund", StringComparison.OrdinalIgnoreCase))
                {
                    total = SumSaleHeaderTotal(range, paymentType);
                }
                else
                {
                    total = SumPaymentLinesTotal(range, paymentType);
                }

                // A zero or negative total drops the type entirely instead of printing a zero
                // line.
                if (total <= 0) continue;

                DataRow row = table.NewRow();
                // The label is taken from the argument as passed, so an unknown type prints as
                // given.
                row["aciklama"] = PaymentLabel(paymentType);
                // The refund total is flipped negative so the summary column subtracts it.
                row["tutar"] = string.Equals(paymentType, "Refund", StringComparison.OrdinalIgnoreCase)
                    ? -(double)total
                    : (double)total;
                table.Rows.Add(row);
            }

            if (table.Rows.Count == 0)
            {
                DataRow empty = table.NewRow();
                empty["aciklama"] = string.Empty;
                empty["tutar"] = 0d;
                table.Rows.Add(empty);
            }

            return table;
        }

        /// <summary>
        /// Sums payment lines of one exact stored type on completed non-refund sales. COALESCE
        /// makes an empty set return 0 instead of NULL.
        /// </summary>
        private static decimal SumPaymentLinesTotal(PosReportDateRange range, string paymentType)
        {
            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
SELECT COALESCE(SUM(p.Amount), 0)
FROM LocalSalePayments p
INNER JOIN LocalSales s ON s.LocalSaleId = p.LocalSaleId
WHERE s.Status = 'Completed'
  AND IFNULL(s.PaymentType, '') <> 'Refund'
  AND p.PaymentType = @PaymentType" + SaleFilterSql(range) + ";";
                cmd.Parameters.AddWithValue("@PaymentType", paymentType);
                AddRangeParameters(cmd, range);
                // ExecuteScalar yields an integer or a real; Convert.ToDecimal accepts either.
                return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0d);
            }
        }

        /// <summary>Satış fişi sayısı ve net ciro (iadesiz tamamlanan işlemler).</summary>
        private static void GetCompletedSaleTotals(PosReportDateRange range, out int saleCount, out decimal salesNet)
        {
            // Outputs start at zero so they hold defined values even if no row is read.
            saleCount = 0;
            salesNet = 0m;
            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                // COUNT(*) counts sale headers, not lines, and the NetTotal sum leaves out refund
                // sales.
                cmd.CommandText = @"
SELECT COUNT(*), COALESCE(SUM(s.NetTotal), 0)
FROM LocalSales s
WHERE s.Status = 'Completed'
  AND IFNULL(s.PaymentType, '') <> 'Refund'" + SaleFilterSql(range) + ";";
                AddRangeParameters(cmd, range);
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        saleCount = Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture);
                        salesNet = Convert.ToDecimal(r.GetValue(1), CultureInfo.InvariantCulture);
                    }
                }
            }
        }

        /// <summary>
        /// Catches every payment line that is not Cash, Card or Credit; a NULL type becomes empty
        /// through IFNULL and is therefore included.
        /// </summary>
        private static decimal SumOtherPaymentLinesTotal(PosReportDateRange range)
        {
            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
SELECT COALESCE(SUM(p.Amount), 0)
FROM LocalSalePayments p
INNER JOIN LocalSales s ON s.LocalSaleId = p.LocalSaleId
WHERE s.Status = 'Completed'
  AND IFNULL(s.PaymentType, '') <> 'Refund'
  AND IFNULL(p.PaymentType, '') NOT IN ('Cash', 'Card', 'Credit')" + SaleFilterSql(range) + ";";
                AddRangeParameters(cmd, range);
                return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0d);
            }
        }

        /// <summary>
        /// Sums header NetTotal for sales whose PaymentType equals the argument exactly. Because
        /// the match is on the header type, a Refund sum needs no separate refund test.
        /// </summary>
        private static decimal SumSaleHeaderTotal(PosReportDateRange range, string paymentType)
        {
            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
SELECT COALESCE(SUM(s.NetTotal), 0)
FROM LocalSales s
WHERE s.Status = 'Completed'
  AND s.PaymentType = @PaymentType" + SaleFilterSql(range) + ";";
                cmd.Parameters.AddWithValue("@PaymentType", paymentType);
                AddRangeParameters(cmd, range);
                return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0d);
            }
        }

        /// <summary>
        /// Folds the per-day rows of GetDepartmentSales into one total per group name, compared
        /// case-insensitively. The department placeholder row arrives here as 'Genel' with 0.
        /// </summary>
        public static DataTable GetDepartmentTotals(PosReportDateRange range)
        {
            DataTable table = new DataTable();
            table.Columns.Add("grup", typeof(string));
            table.Columns.Add("tutar", typeof(double));

            DataTable sales = GetDepartmentSales(range);
            Dictionary<string, double> totals = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in sales.Rows)
            {
                string grup = Convert.ToString(row["grup"]) ?? "Genel";
                double tutar = Convert.ToDouble(row["tutar"]);
                if (totals.ContainsKey(grup))
                    totals[grup] += tutar;
                else
                    totals[grup] = tutar;
            }

            foreach (KeyValuePair<string, double> kv in totals)
            {
                DataRow row = table.NewRow();
                row["grup"] = kv.Key;
                row["tutar"] = kv.Value;
                table.Rows.Add(row);
            }

            if (table.Rows.Count == 0)
            {
                DataRow empty = table.NewRow();
                empty["grup"] = string.Empty;
                empty["tutar"] = 0d;
                table.Rows.Add(empty);
            }

            return table;
        }

        /// <summary>
        /// KDV satırları — KDV dahil satış tutarlarından KDV çıkarılır (matrah = KDV hariç net, tutar = KDV dahil).
        /// </summary>
        public static DataTable GetVatTotals(PosReportDateRange range)
        {
            DataTable table = new DataTable();
            table.Columns.Add("aciklama", typeof(string));
            table.Columns.Add("oran", typeof(double));
            table.Columns.Add("matrah", typeof(double));
            table.Columns.Add("kdv", typeof(double));
            table.Columns.Add("tutar", typeof(double));

            using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                // Refund lines are subtracted inside the sum, so each rate's gross is sales minus
                // refunds and can be negative. Lines are grouped by their stored rate.
                cmd.CommandText = @"
SELECT l.VatRate,
       SUM(CASE WHEN IFNULL(s.PaymentType, '') = 'Refund' THEN -l.LineTotal ELSE l.LineTotal END) AS brut
FROM LocalSaleLines l
INNER JOIN LocalSales s ON s.LocalSaleId = l.LocalSaleId
WHERE s.Status = 'Completed'" + SaleFilterSql(range) + @"
GROUP BY l.VatRate
ORDER BY l.VatRate;";
                AddRangeParameters(cmd, range);

                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        double rate = reader.IsDBNull(0) ? 0d : Convert.ToDouble(reader.GetValue(0));
                        double grossInclusive = reader.IsDBNull(1) ? 0d : Convert.ToDouble(reader.GetValue(1));
                        // VAT is taken from the grouped gross, not line by line, and matrah is the
                        // rounded remainder. For example, gross 236 at rate 18 gives VAT 36.00 and
                        // matrah 200.00.
                        double kdvAmount = ExtractVatFromInclusive(grossInclusive, rate);
                        double matrah = Math.Round(grossInclusive - kdvAmount, 2, MidpointRounding.AwayFromZero);

                        DataRow data = table.NewRow();
                        data["aciklama"] = FormatVatLabel(rate);
                        data["oran"] = rate;
                        data["matrah"] = matrah;
                        data["kdv"] = kdvAmount;
                        data["tutar"] = Math.Round(grossInclusive, 2, MidpointRounding.AwayFromZero);
                        table.Rows.Add(data);
                    }
                }
            }

            // With no lines, the table gets one zero row labelled 'KDV'.
            if (table.Rows.Count == 0)
            {
                DataRow empty = table.NewRow();
                empty["aciklama"] = "KDV";
                empty["oran"] = 0d;
                empty["matrah"] = 0d;
                empty["kdv"] = 0d;
                empty["tutar"] = 0d;
                table.Rows.Add(empty);
            }

            return table;
        }

        /// <summary>
        /// Whole rates print without decimals, so 20 gives 'KDV %20'. Fractional rates use Turkish
        /// formatting, so 8.5 gives 'KDV %8,5'.
        /// </summary>
        private static string FormatVatLabel(double rate)
        {
            double rounded = Math.Round(rate, 2, MidpointRounding.AwayFromZero);
            if (Math.Abs(rounded - Math.Round(rounded, 0)) < 0.001)
                return "KDV %" + ((int)Math.Round(rounded, 0)).ToString(CultureInfo.InvariantCulture);
            return "KDV %" + rounded.ToString("0.##", CultureInfo.GetCultureInfo("tr-TR"));
        }

        /// <summary>
        /// Takes the VAT share out of a VAT-inclusive amount as gross·rate/(100+rate), rounded to 2
        /// places away from zero. The sign is applied after rounding the absolute value, so both
        /// signs round alike; −59 at rate 18 gives −9.00. Zero gross or a rate of zero or less
        /// yields 0.
        /// </summary>
        private static double ExtractVatFromInclusive(double grossInclusive, double vatRatePercent)
        {
            if (grossInclusive == 0d || vatRatePercent <= 0d)
                return 0d;
            double sign = grossInclusive < 0d ? -1d : 1d;
            double abs = Math.Abs(grossInclusive);
            double kdv = Math.Round(abs * vatRatePercent / (100.0 + vatRatePercent), 2, MidpointRounding.AwayFromZero);
            return sign * kdv;
        }

        #endregion

        #region Giden Faturalar (bilgi amaçlı)

        /// <summary>
        /// Builds a one-row report header with the title, a fixed company label, the user, and the
        /// range start and end. The dates use the dd.MM.yyyy HH:mm pattern with the current
        /// culture.
        /// </summary>
        public static DataTable GetReportHeader(string reportTitle, string userDisplayName, PosReportDateRange range)
        {
            DataTable table = new DataTable();
            table.Columns.Add("rapor_adi", typeof(string));
            table.Columns.Add("firma_adi", typeof(string));
            table.Columns.Add("kullanici", typeof(string));
            table.Columns.Add("bastar", typeof(string));
            table.Columns.Add("bittar", typeof(string));

            DataRow row = table.NewRow();
            row["rapor_adi"] = reportTitle;
            row["firma_adi"] = "PelvaZa POS";
            row["kullanici"] = userDisplayName ?? string.Empty;
            row["bastar"] = range.Start.ToString("dd.MM.yyyy HH:mm");
            row["bittar"] = range.End.ToString("dd.MM.yyyy HH:mm");
            table.Rows.Add(row);
            return table;
        }

        /// <summary>
        /// Returns the expense and income schema with no rows, for report sections with no local
        /// data source.
        /// </summary>
        public static DataTable GetEmptyExpenseTable()
        {
            DataTable table = new DataTable();
            table.Columns.Add("id", typeof(long));
            table.Columns.Add("fisturu", typeof(int));
            table.Columns.Add("fisno", typeof(int));
            table.Columns.Add("islemtarihi", typeof(DateTime));
            table.Columns.Add("islemsekli", typeof(string));
            table.Columns.Add("aciklama", typeof(string));
            table.Columns.Add("adisoyadi", typeof(string));
            table.Columns.Add("borc", typeof(double));
            table.Columns.Add("alacak", typeof(double));
            table.Columns.Add("kullanici", typeof(string));
            table.Columns.Add("gider_id", typeof(long));
            table.Columns.Add("gelir_id", typeof(long));
            table.Columns.Add("islem_turu", typeof(string));
            table.Columns.Add("GelirGiderTuru", typeof(string));
            return table;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Column set filled by GetProductSales; every name set there must exist here with a
        /// compatible type.
        /// </summary>
        private static DataTable CreateProductSalesSchema()
        {
            DataTable table = new DataTable();
            table.Columns.Add("islemTarihi", typeof(DateTime));
            table.Columns.Add("fisno", typeof(int));
            table.Columns.Add("aciklama", typeof(string));
            table.Columns.Add("hesapadi", typeof(string));
            table.Columns.Add("id", typeof(long));
            table.Columns.Add("grup", typeof(string));
            table.Columns.Add("Kodu", typeof(long));
            table.Columns.Add("Adi", typeof(string));
            table.Columns.Add("Birim", typeof(string));
            table.Columns.Add("fiyat", typeof(double));
            table.Columns.Add("OzelKodu", typeof(string));
            table.Columns.Add("Barkod", typeof(string));
            table.Columns.Add("Marka", typeof(string));
            table.Columns.Add("UreticiKodu", typeof(string));
            table.Columns.Add("kdv", typeof(double));
            table.Columns.Add("turu", typeof(string));
            table.Columns.Add("miktar", typeof(double));
            table.Columns.Add("tutar", typeof(double));
            return table;
        }

        /// <summary>
        /// Column set for cancelled-sale rows, shared by GetCancelledSales and
        /// CreateEmptyCancelledSalesRow.
        /// </summary>
        private static DataTable CreateCancelledSalesSchema()
        {
            DataTable table = new DataTable();
            table.Columns.Add("id", typeof(long));
            table.Columns.Add("kodu", typeof(string));
            table.Columns.Add("adi", typeof(string));
            table.Columns.Add("birim", typeof(string));
            table.Columns.Add("fiyat", typeof(double));
            table.Columns.Add("miktar", typeof(double));
            table.Columns.Add("cari_iskonto", typeof(double));
            table.Columns.Add("cari_iskontolu_tutar", typeof(double));
            table.Columns.Add("cari_iskonto_tutari", typeof(double));
            table.Columns.Add("iskonto1", typeof(double));
            table.Columns.Add("iskonto2", typeof(double));
            table.Columns.Add("iskonto3", typeof(double));
            table.Columns.Add("iskontolu_tutar", typeof(double));
            table.Columns.Add("iskonto_tutari", typeof(string));
            table.Columns.Add("kdv", typeof(double));
            table.Columns.Add("kdvli_tutar", typeof(double));
            table.Columns.Add("kdv_tutari", typeof(double));
            table.Columns.Add("tutar", typeof(double));
            table.Columns.Add("stok_id", typeof(long));
            table.Columns.Add("depo_id", typeof(int));
            table.Columns.Add("islem_tarihi", typeof(DateTime));
            table.Columns.Add("kullanici_adi", typeof(string));
            return table;
        }

        /// <summary>
        /// Adds a zero row, setting date, number and description only where the table has those
        /// columns, so it serves both cash column layouts. The amount column must exist.
        /// </summary>
        private static void AddEmptyCashRow(DataTable table, string amountColumn, bool useTutarColumn = false)
        {
            DataRow data = table.NewRow();
            if (table.Columns.Contains("fistarihi")) data["fistarihi"] = DateTime.Today;
            if (table.Columns.Contains("fisno")) data["fisno"] = 0;
            if (table.Columns.Contains("aciklama")) data["aciklama"] = string.Empty;
            data[amountColumn] = 0d;
            table.Rows.Add(data);
        }

        /// <summary>
        /// Takes the integer after the last dash, so 'A-12-0042' gives 42. Blank text, no dash, a
        /// trailing dash or a non-numeric suffix such as 'A-12x' returns the fallback.
        /// </summary>
        private static int ExtractReceiptNo(string documentNo, int fallback)
        {
            if (string.IsNullOrWhiteSpace(documentNo)) return fallback;
            int lastDash = documentNo.LastIndexOf('-');
            int value;
            if (lastDash >= 0 && lastDash < documentNo.Length - 1 &&
                int.TryParse(documentNo.Substring(lastDash + 1), out value))
                return value;
            return fallback;
        }

        /// <summary>
        /// DateTime.TryParse uses the current culture; empty or unparseable text becomes today at
        /// midnight instead of throwing.
        /// </summary>
        private static DateTime ParseDate(string iso)
        {
            DateTime parsed;
            return DateTime.TryParse(iso, out parsed) ? parsed : DateTime.Today;
        }

        /// <summary>Vardiya aralığında ShiftId filtresi; aksi halde tarih aralığı (tolerant).</summary>
        private static string SaleFilterSql(PosReportDateRange range)
        {
            // The returned fragment and AddRangeParameters must make the same ShiftId choice,
            // since the fragment names @ShiftId or @Start/@End and the command must bind exactly
            // those.
            if (range != null && range.ShiftId.HasValue)
                return " AND s.ShiftId = @ShiftId ";
            return SaleDateInRangeSql;
        }

        /// <summary>
        /// Counterpart for cancelled sales, filtering on CancelledSales.ShiftId or on CancelledAt.
        /// </summary>
        private static string CancelledSaleFilterSql(PosReportDateRange range)
        {
            if (range != null && range.ShiftId.HasValue)
                return " AND s.ShiftId = @ShiftId ";
            return CancelledDateInRangeSql;
        }

        /// <summary>
        /// Same binding as AddRangeParameters, paired with CancelledSaleFilterSql.
        /// </summary>
        private static void AddCancelledRangeParameters(SqliteCommand cmd, PosReportDateRange range)
        {
            if (range != null && range.ShiftId.HasValue)
            {
                cmd.Parameters.AddWithValue("@ShiftId", range.ShiftId.Value);
                return;
            }
            AddRangeParameters(cmd, range);
        }

        private static void AddRangeParameters(SqliteCommand cmd, PosReportDateRange range)
        {
            if (range != null && range.ShiftId.HasValue)
            {
                cmd.Parameters.AddWithValue("@ShiftId", range.ShiftId.Value);
                return;
            }
            cmd.Parameters.AddWithValue("@Start", ToIso(range.Start));
            cmd.Parameters.AddWithValue("@End", ToIso(range.End));
        }

        /// <summary>Filtre ile aynı SQLite metin formatı.</summary>
        private static string ToIso(DateTime value)
        {
            // Delegates so the bound parameters and the stored sale stamps share one text format.
            return FormatSaleDateTime(value);
        }

        /// <summary>
        /// Maps canonical codes to Turkish labels case-insensitively, so 'card' gives 'Kredi
        /// kartı'. Anything else, including Turkish input that was not normalized, comes back
        /// unchanged, and null becomes empty.
        /// </summary>
        private static string PaymentLabel(string paymentType)
        {
            switch ((paymentType ?? string.Empty).ToUpperInvariant())
            {
                case "CASH": return "Nakit";
                case "CARD": return "Kredi kartı";
                case "CREDIT": return "Veresiye";
                case "YEMEKCEKI": return "Yemek Çeki";
                case "PARTIAL": return "Parçalı";
                case "REFUND": return "İade";
                default: return paymentType ?? string.Empty;
            }
        }

        #endregion
    }
}
