/*
 * Models cash-register shifts: the stored shift, a list row carrying its sale count and net total,
 * a sale row within a shift, and a summary of totals. The row types add read-only display
 * properties that turn dates, totals and payment codes into text for lists. Only the raw values
 * need to be filled in; the display text follows from them.
 */
using System;

namespace BrilaTro.Models
{
    public sealed class PosShift
    {
        public long Id { get; set; }
        public string ShiftCode { get; set; }
        public DateTime OpenedAt { get; set; }
        /// <summary>
        /// Null means no closing time is recorded.
        /// </summary>
        public DateTime? ClosedAt { get; set; }
        public string OpenedBy { get; set; }
        public string ClosedBy { get; set; }
        public decimal OpeningCash { get; set; }
        public string Status { get; set; } // Open | Closed
    }

    public sealed class PosShiftListRow
    {
        public long Id { get; set; }
        public string ShiftCode { get; set; }
        public DateTime OpenedAt { get; set; }
        public DateTime? ClosedAt { get; set; }
        public string OpenedBy { get; set; }
        public string Status { get; set; }
        public int SaleCount { get; set; }
        public decimal NetTotal { get; set; }

        /// <summary>
        /// Both open-time strings use the current culture for anything the pattern does not fix,
        /// with a 24-hour clock.
        /// </summary>
        public string OpenedDateDisplay => OpenedAt.ToString("dd.MM.yyyy");
        public string OpenedTimeDisplay => OpenedAt.ToString("HH:mm");
        /// <summary>
        /// Separate date and time columns fall back to "-" when ClosedAt is null.
        /// </summary>
        public string ClosedDateDisplay => ClosedAt.HasValue ? ClosedAt.Value.ToString("dd.MM.yyyy") : "-";
        public string ClosedTimeDisplay => ClosedAt.HasValue ? ClosedAt.Value.ToString("HH:mm") : "-";
        /// <summary>
        /// The combined column uses an em dash "—" for the same missing case, not the hyphen used
        /// by the two columns above.
        /// </summary>
        public string ClosedDisplay =>
            ClosedAt.HasValue ? ClosedAt.Value.ToString("dd.MM.yyyy HH:mm") : "—";

        /// <summary>
        /// Only "Open", in any letter case, shows "AÇIK"; every other value, null included, shows
        /// "Kapalı".
        /// </summary>
        public string StatusDisplay =>
            string.Equals(Status, "Open", StringComparison.OrdinalIgnoreCase) ? "AÇIK" : "Kapalı";

        /// <summary>
        /// N2 gives two decimals with group separators taken from the current culture, after the
        /// lira sign.
        /// </summary>
        public string TotalDisplay => "₺" + NetTotal.ToString("N2");
    }

    public sealed class PosShiftSaleRow
    {
        public string LocalDocumentNo { get; set; }
        public DateTime SaleDate { get; set; }
        public string PaymentType { get; set; }
        public string CustomerName { get; set; }
        public decimal NetTotal { get; set; }

        public string SaleDateDisplay => SaleDate.ToString("dd.MM.yyyy HH:mm");
        public string PaymentDisplay => FormatPayment(PaymentType);
        public string TotalDisplay => "₺" + NetTotal.ToString("N2");

        /// <summary>
        /// Maps known payment codes, compared without case, to display names. Null or empty shows
        /// "—", and an unknown code such as "Voucher" is shown unchanged.
        /// </summary>
        private static string FormatPayment(string type)
        {
            if (string.IsNullOrEmpty(type)) return "—";
            if (string.Equals(type, "Cash", StringComparison.OrdinalIgnoreCase)) return "Nakit";
            if (string.Equals(type, "Card", StringComparison.OrdinalIgnoreCase)) return "Kredi Kartı";
            if (string.Equals(type, "Credit", StringComparison.OrdinalIgnoreCase)) return "Veresiye";
            if (string.Equals(type, "Partial", StringComparison.OrdinalIgnoreCase)) return "Parçalı";
            if (string.Equals(type, "Refund", StringComparison.OrdinalIgnoreCase)) return "İade";
            return type;
        }
    }

    /// <summary>Totals of one shift's completed sales, as PosShiftService.GetShiftSummary computes them.</summary>
    public sealed class PosShiftSummary
    {
        public int SaleCount { get; set; }
        public decimal CashTotal { get; set; }
        public decimal CardTotal { get; set; }
        public decimal CreditTotal { get; set; }
        public decimal OtherTotal { get; set; }
        public decimal RefundTotal { get; set; }
        public decimal NetTotal { get; set; }
        /// <summary>
        /// Carried beside the sale totals; NetTotal is not derived from it in this type.
        /// </summary>
        public decimal OpeningCash { get; set; }
    }
}
