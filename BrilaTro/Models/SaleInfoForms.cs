/*
 * Two plain data holders for a receipt: one line with product name, barcode, quantity, unit, unit
 * price, line total, VAT rate and discount, and one payment with type and amount. Nothing here
 * computes or checks any of these values.
 */
namespace BrilaTro.Models
{
    public class InfoReceiptLine
    {
        public string ProductName { get; set; }
        public string Barcode { get; set; }
        public decimal Quantity { get; set; }
        public string Unit { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal LineTotal { get; set; }
        public decimal VatRate { get; set; }
        public decimal Discount { get; set; }
    }

    public class InfoReceiptPayment
    {
        public string PaymentType { get; set; }
        public decimal Amount { get; set; }
    }
}
