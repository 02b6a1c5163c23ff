/*
 * Holds the outcome of collecting payment from a customer: the split between cash and card, the
 * new balance, and the document, receipt and status strings of the request.
 */
namespace BrilaTro
{
    public sealed class CustomerCollectionResult
    {
        public int CustomerId { get; set; }
        public string CustomerName { get; set; }
        public decimal Amount { get; set; }
        public decimal CashAmount { get; set; }
        public decimal CardAmount { get; set; }
        public string PaymentType { get; set; }
        public decimal NewBalance { get; set; }

        /// <summary>
        /// Hugin büro talebi sonucu.
        /// </summary>
        public string HuginDocumentId { get; set; }
        public string HuginReceiptNo { get; set; }
        public string HuginStatus { get; set; }
    }
}
