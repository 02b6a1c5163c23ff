/*
 * Reads one stored sale from the local SQLite database into an in-memory content object and
 * formats it as a plain-text customer slip. TryLoad runs three queries over a single connection,
 * for the header, the product lines and the payments, and totals the meal and cash payments as it
 * goes. TryLoadLatestMealSale first finds the newest sale that has a meal payment and then hands
 * its id to TryLoad. ParseSaleTime and ToMoney turn raw column values into DateTime and decimal
 * without throwing, so odd stored values become fallbacks rather than load failures. FormatPreview
 * only reads the loaded fields and writes nothing back.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;

namespace BrilaTro.Services
{
    internal sealed class HuginShoppingInfoSlipLine
    {
        /// <summary>
        /// Can be blank as stored; FormatPreview prints a fixed placeholder in that case, while
        /// HuginSaleVoucherMapper rejects the line.
        /// </summary>
        public string ProductName;
        /// <summary>
        /// Read through ToMoney, so a missing value becomes 0, which HuginSaleVoucherMapper then
        /// sends as 1.
        /// </summary>
        public decimal Quantity;
        public decimal UnitPrice;
        /// <summary>
        /// Taken as stored rather than recomputed from Quantity times UnitPrice, so the two can
        /// disagree.
        /// </summary>
        public decimal LineTotal;
        public decimal VatRate;
    }

    /// <summary>
    /// Filled by TryLoad and then read by the document router, the voucher mapper and the print
    /// service.
    /// </summary>
    internal sealed class HuginShoppingInfoSlipContent
    {
        public string LocalSaleId;
        public string LocalDocumentNo;
        public DateTime SaleTime;
        public string OrganizationName;
        /// <summary>
        /// Sum of every YemekCeki payment row; it stays 0 when there are none, which
        /// ResolveMealSale treats as a sale with no meal collection.
        /// </summary>
        public decimal MealAmount;
        public decimal CashAmount;
        /// <summary>
        /// Comes from the NetTotal column, not from the line sum, so lines and total are never
        /// reconciled here.
        /// </summary>
        public decimal GrandTotal;
        /// <summary>
        /// Raw status text; AlreadyBlocked and AlreadyPrinted compare it without regard to case.
        /// </summary>
        public string MealSlipStatus;
        /// <summary>
        /// Kept untrimmed; any non-blank value means a document already exists for the sale.
        /// </summary>
        public string FiscalReceiptNo;
        /// <summary>
        /// Read-only reference that is never replaced; TryLoad fills it in row-id order.
        /// </summary>
        public readonly List<HuginShoppingInfoSlipLine> Lines = new List<HuginShoppingInfoSlipLine>();

        /// <summary>Müşteri bilgi fişi biçimlemesi (80 mm, STOK yok).</summary>
        public string FormatPreview()
        {
            // Turkish culture gives comma decimals and dot grouping, so a total of 1234.5 prints
            // as "1.234,50".
            CultureInfo tr = CultureInfo.GetCultureInfo("tr-TR");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("OBLALIA POS");
            sb.AppendLine("ALIŞVERİŞ BİLGİ FİŞİ");
            sb.AppendLine("--------------------------------");
            sb.Append("Tarih: ").AppendLine(SaleTime.ToString("dd.MM.yyyy", tr));
            sb.Append("Saat : ").AppendLine(SaleTime.ToString("HH:mm", tr));
            if (!string.IsNullOrWhiteSpace(LocalDocumentNo))
            {
                sb.Append("Belge: ").AppendLine(LocalDocumentNo.Trim());
            }

            sb.AppendLine();
            sb.AppendLine("ÜRÜN                 TUTAR");
            sb.AppendLine("--------------------------------");
            for (int i = 0; i < Lines.Count; i++)
            {
                HuginShoppingInfoSlipLine ln = Lines[i];
                string name = string.IsNullOrWhiteSpace(ln.ProductName) ? "Ürün" : ln.ProductName.Trim();
                sb.AppendLine(name);
                // The "0.##" format drops trailing zeros, so a quantity of 2 prints as "2" and 1.5
                // prints as "1,5".
                sb.Append(ln.Quantity.ToString("0.##", tr));
                sb.Append(" x ");
                sb.Append(ln.UnitPrice.ToString("N2", tr));
                // The gap is a fixed run of spaces, not padding, so the amounts line up only when
                // the quantity and price text have similar widths.
                sb.Append("           ");
                sb.AppendLine(ln.LineTotal.ToString("N2", tr));
                sb.AppendLine();
            }

            sb.AppendLine("--------------------------------");
            // The stored net total is printed here, not the sum of the lines shown above.
            sb.Append("TOPLAM               ");
            sb.Append(GrandTotal.ToString("N2", tr));
            sb.AppendLine(" TL");
            sb.AppendLine();
            // The organization name is upper-cased with invariant rules, so Turkish dotted and
            // dotless i letters are not mapped the Turkish way.
            string org = string.IsNullOrWhiteSpace(OrganizationName) ? "YEMEK ÇEKİ" : OrganizationName.Trim().ToUpperInvariant();
            sb.Append("ÖDEME: ").AppendLine(org);
            sb.AppendLine("TAHSİLAT: MOBİL UYGULAMA");
            sb.AppendLine();
            sb.AppendLine("MALİ DEĞERİ YOKTUR");
            sb.AppendLine("--------------------------------");
            return sb.ToString();
        }
    }

    internal static class HuginShoppingInfoSlipBuilder
    {
        /// <summary>
        /// Loads the sale header, lines and payments in one connection. It returns false when the
        /// id is blank, the sale is missing, there are no lines, or an exception occurs; content is
        /// null on exceptions and on an early return.
        /// </summary>
        public static bool TryLoad(string localSaleId, out HuginShoppingInfoSlipContent content, out string error)
        {
            content = null;
            error = null;
            // A null id is treated the same as a blank one.
            string id = (localSaleId ?? "").Trim();
            if (id.Length == 0)
            {
                error = "Satış kimliği yok.";
                return false;
            }

            try
            {
                // All three queries share this connection, and each reader is disposed before the
                // next query runs on the reused command.
                using (SqliteConnection conn = LocalDbContext.CreateOpenConnection(null))
                {
                    using (SqliteCommand meta = conn.CreateCommand())
                    {
                        meta.CommandText = @"
SELECT LocalSaleId, LocalDocumentNo, SaleDate, NetTotal, HuginMealSlipStatus, HuginFiscalReceiptNo
FROM LocalSales
WHERE LocalSaleId = @id
LIMIT 1;";
                        meta.Parameters.AddWithValue("@id", id);
                        using (SqliteDataReader r = meta.ExecuteReader())
                        {
                            // With no header row, content is still null when false is returned.
                            if (!r.Read())
                            {
                                error = "Satış bulunamadı.";
                                return false;
                            }

                            // Content is created only after a header row is found, so the line and
                            // payment queries always have an object to fill.
                            content = new HuginShoppingInfoSlipContent
                            {
                                LocalSaleId = Convert.ToString(r["LocalSaleId"]) ?? id,
                                LocalDocumentNo = Convert.ToString(r["LocalDocumentNo"]),
                                SaleTime = ParseSaleTime(Convert.ToString(r["SaleDate"])),
                                GrandTotal = ToMoney(r["NetTotal"]),
                                MealSlipStatus = Convert.ToString(r["HuginMealSlipStatus"]),
                                FiscalReceiptNo = Convert.ToString(r["HuginFiscalReceiptNo"])
                            };
                        }

                        // The same command is reused, so its parameters are cleared before each
                        // new query to avoid a duplicate @id.
                        meta.Parameters.Clear();
                        // Ordering by Id keeps the lines in insertion order, which is the order in
                        // which the slip and the mapper's items list emit them.
                        meta.CommandText = @"
SELECT ProductName, Quantity, UnitPrice, LineTotal, VatRate
FROM LocalSaleLines
WHERE LocalSaleId = @id
ORDER BY Id;";
                        meta.Parameters.AddWithValue("@id", id);
                        using (SqliteDataReader r = meta.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                content.Lines.Add(new HuginShoppingInfoSlipLine
                                {
                                    ProductName = Convert.ToString(r["ProductName"]),
                                    Quantity = ToMoney(r["Quantity"]),
                                    UnitPrice = ToMoney(r["UnitPrice"]),
                                    LineTotal = ToMoney(r["LineTotal"]),
                                    VatRate = ToMoney(r["VatRate"])
                                });
                            }
                        }

                        meta.Parameters.Clear();
                        meta.CommandText = @"
SELECT PaymentType, MealVoucherOrganizationName, Amount
FROM LocalSalePayments
WHERE LocalSaleId = @id
ORDER BY Id;";
                        meta.Parameters.AddWithValue("@id", id);
                        using (SqliteDataReader r = meta.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                // A null type becomes empty text, so the row matches neither
                                // branch and is skipped.
                                string ptype = Convert.ToString(r["PaymentType"]) ?? "";
                                decimal amt = ToMoney(r["Amount"]);
                                // Several YemekCeki payments are summed; the organization comes
                                // from the first one with a non-blank name. Payment types other
                                // than meal and cash are ignored.
                                if (string.Equals(ptype, "YemekCeki", StringComparison.OrdinalIgnoreCase))
                                {
                                    content.MealAmount += amt;
                                    if (string.IsNullOrWhiteSpace(content.OrganizationName))
                                    {
                                        content.OrganizationName = Convert.ToString(r["MealVoucherOrganizationName"]);
                                    }
                                }
                                else if (string.Equals(ptype, "Cash", StringComparison.OrdinalIgnoreCase)
                                         || string.Equals(ptype, "Nakit", StringComparison.OrdinalIgnoreCase))
                                {
                                    content.CashAmount += amt;
                                }
                            }
                        }
                    }
                }

                // At this point content is still set even though false is returned.
                if (content.Lines.Count == 0)
                {
                    error = "Satışta ürün satırı yok.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // On an exception content is reset to null even if it had been partly filled, so
                // callers never get half-loaded data.
                error = string.IsNullOrWhiteSpace(ex.Message) ? "Satış okunamadı." : ex.Message;
                content = null;
                return false;
            }
        }

        /// <summary>
        /// Returns false with an error when no sale has a meal payment; otherwise the result and
        /// outputs are whatever TryLoad gives.
        /// </summary>
        public static bool TryLoadLatestMealSale(out HuginShoppingInfoSlipContent content, out string error)
        {
            content = null;
            error = null;
            try
            {
                string localSaleId = null;
                using (SqliteConnection conn = LocalDbContext.CreateOpenConnection(null))
                {
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        // The match on YemekCeki here is case-sensitive, unlike the
                        // case-insensitive check in TryLoad.
                        cmd.CommandText = @"
SELECT s.LocalSaleId
FROM LocalSales s
WHERE EXISTS (
    SELECT 1 FROM LocalSalePayments p
    WHERE p.LocalSaleId = s.LocalSaleId
      AND p.PaymentType = 'YemekCeki'
)
ORDER BY s.Id DESC
LIMIT 1;";
                        object o = cmd.ExecuteScalar();
                        // A missing row and a database null both leave the id null, which the
                        // check below reports as no stored meal sale.
                        localSaleId = o == null || o == DBNull.Value ? null : Convert.ToString(o);
                    }
                }

                if (string.IsNullOrWhiteSpace(localSaleId))
                {
                    error = "Kayıtlı yemek çeki satışı yok.";
                    return false;
                }

                return TryLoad(localSaleId, out content, out error);
            }
            catch (Exception ex)
            {
                // This catch covers the lookup query; TryLoad handles its own exceptions, so
                // content is already null on that path.
                error = string.IsNullOrWhiteSpace(ex.Message) ? "Satış okunamadı." : ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Tries day-first dotted text exactly, then invariant round-trip parsing, then Turkish
        /// culture. An unparseable value becomes the current local time rather than an error.
        /// </summary>
        private static DateTime ParseSaleTime(string value)
        {
            // Exact formats come first, so text with day, month, year and hours and minutes
            // matches the second pattern before any looser parsing is tried.
            if (DateTime.TryParseExact((value ?? "").Trim(), new[] { "d.M.yyyy", "d.M.yyyy H:mm", "d.M.yyyy H:mm:ss" },
                CultureInfo.GetCultureInfo("tr-TR"), DateTimeStyles.None, out DateTime dt))
            {
                return dt;
            }

            // RoundtripKind keeps the kind that the text states, such as a trailing Z for UTC,
            // instead of assuming local time.
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dt))
            {
                return dt;
            }

            if (DateTime.TryParse(value, CultureInfo.GetCultureInfo("tr-TR"), DateTimeStyles.None, out dt))
            {
                return dt;
            }

            // A bad stored date therefore shows up as the load time in FormatPreview.
            return DateTime.Now;
        }

        /// <summary>
        /// Null, DBNull and unconvertible values all become 0, which also makes such quantities and
        /// VAT rates 0.
        /// </summary>
        private static decimal ToMoney(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return 0m;
            }

            try
            {
                // Invariant culture keeps a dot as the decimal separator whatever the machine
                // culture is.
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                // Any conversion failure, such as non-numeric text, is swallowed here and reads as
                // 0.
                return 0m;
            }
        }
    }
}
