/*
 * Plain data types for fiscal sales on a BEKO X30 device, with no logic apart from one derived VAT
 * rate. BekoX30FiscalResult carries the outcome of a fiscal call, and BekoSaleLine carries one
 * cart line in decimal money. The internal types with lowercase names mirror the device's basket
 * JSON. BekoBasket holds BekoItem and BekoPaymentItem lists and takes other sections as plain
 * objects.
 */
using System.Collections.Generic;

namespace BrilaTro.Services
{
    public sealed class BekoX30FiscalResult
    {
        /// <summary>
        /// A fixed cashier-facing text kept on the result type, so every caller can show the same
        /// wording.
        /// </summary>
        public const string CashierPaymentFailedMessage = "Ödeme alınamadı. Lütfen tekrar deneyiniz.";
        public bool Success { get; set; }
        public string Message { get; set; }
        public string Phase { get; set; }
        public string BasketId { get; set; }
        public int SendResult { get; set; }
        /// <summary>
        /// Nullable, so "no callback status" stays distinct from a status code of zero.
        /// </summary>
        public int? CallbackStatus { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsDefinitePaymentFailure { get; set; }
        public string ReceiptNo { get; set; }
        public string ZNo { get; set; }
        public string Uuid { get; set; }
    }

    public sealed class BekoSectionInfo
    {
        public int SectionNo { get; set; }
        public int TaxPercent { get; set; }
        public int VatId { get; set; }
        public int Limit { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// TaxPercent values of 100 or more are read as hundredths: 2000 gives 20 and 18 stays 18.
        /// A stored 100 yields 1, not 100.
        /// </summary>
        public decimal VatRatePercent => TaxPercent >= 100 ? TaxPercent / 100m : TaxPercent;
    }

    sealed class BekoBasket
    {
        public string basketID { get; set; }
        public bool createInvoice { get; set; }
        public int documentType { get; set; }
        public int taxFreeAmount { get; set; }
        public bool isVoid { get; set; }
        public List<BekoItem> items { get; set; }
        /// <summary>
        /// Typed as object, so any shape or null can be assigned and serialized as is.
        /// </summary>
        public object customerInfo { get; set; }
        public List<BekoPaymentItem> paymentItems { get; set; }
        public object adjust { get; set; }
        public object infoReceiptInfo { get; set; }
        public bool isWayBill { get; set; }
        public string note { get; set; }
    }

    sealed class BekoPaymentItem
    {
        public string description { get; set; }
        public int amount { get; set; }
        public int type { get; set; }
    }

    sealed class BekoCustomerInfo
    {
        public string name { get; set; }
        public string taxID { get; set; }
    }

    sealed class BekoInfoReceiptInfo
    {
        public string companyName { get; set; }
        public string documentDate { get; set; }
        public string documentNo { get; set; }
        public string subscriberNo { get; set; }
    }

    /// <summary>One cart line sent to the BEKO X30 device.</summary>
    public sealed class BekoSaleLine
    {
        public string Barcode { get; set; }
        public string ProductName { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal LineTotal { get; set; }
        public decimal VatRate { get; set; }
        /// <summary>
        /// Nullable, so a line can leave its fiscal section unset.
        /// </summary>
        public int? FiscalSectionNo { get; set; }
    }

    /// <summary>A basket item of the BEKO X30 basket JSON (price in kuruş, quantity as the device scales it).</summary>
    sealed class BekoItem
    {
        public string barcode { get; set; }
        public string name { get; set; }
        public int pluNo { get; set; }
        public int price { get; set; }
        public int sectionNo { get; set; }
        public int taxPercent { get; set; }
        public int type { get; set; }
        public string unit { get; set; }
        public int vatID { get; set; }
        public int limit { get; set; }
        public int quantity { get; set; }
        public int paymentType { get; set; }
    }
}
