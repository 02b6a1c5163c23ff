/*
 * Holds a meal voucher payment split and derives whether the voucher covers the whole sale.
 */
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.Utils;
using BrilaTro.Models;

namespace BrilaTro
{
    public sealed class MealVoucherPickerResult
    {
        public LocalMealVoucherOrganization Organization { get; set; } = null!;
        public decimal MealAmount { get; set; }
        public decimal CashRemainder { get; set; }
        public decimal SaleTotal { get; set; }

        /// <summary>
        /// A remainder of up to 0.009 counts as zero. For example, 0.005 left over is a full
        /// payment, but 0.01 left over is Partial.
        /// </summary>
        public bool IsFullMealPayment
            => CashRemainder <= 0.009m && MealAmount > 0m;

        public string HeaderPaymentType
            => IsFullMealPayment ? "YemekCeki" : "Partial";
    }
}
