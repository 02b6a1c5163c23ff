using System;
using System.Collections.Generic;

namespace BrilaTro.Models
{
    /// <summary>
    /// Cloud PosSaleDetailDto + Cari Ekstre'den map edilen Bilgi Fişi verisi.
    /// </summary>
    public class InfoReceiptModel
    {
        /// <summary>
        /// Left empty when no matching local receipt was found, so callers must treat an empty
        /// value as "cloud-only sale" rather than an error.
        /// </summary>
        public string LocalSaleId { get; set; }  // Local fişe bulunamadıysa boş kalır
        public decimal AmountDue { get; set; }
        public decimal PaidTotal { get; set; }
        public string PaymentType { get; set; }
        public string CustomerName { get; set; }
        public DateTime? SaleDate { get; set; }
        public string ReceiptNo { get; set; }          // DocumentNo
        public string LocalDocumentNo { get; set; }
        public string CashierName { get; set; }
        public bool IsCreditSale { get; set; }

        // Bakiye Bilgisi
        public decimal PreviousDebt { get; set; }
        public decimal CreditSaleAmount { get; set; }
        public decimal TotalDebt { get; set; }
        public decimal CreditBalance { get; set; }   // Kalan Borcunuz
        public decimal CurrentNetBalance { get; set; }  // Güncel Net Bakiye
        public string CurrentBalanceText { get; set; }
        /// <summary>
        /// Defaults to true; only an explicit false marks the balance figures as unconfirmed.
        /// </summary>
        public bool BalanceVerified { get; set; } = true;

        // Satır ve ödemeler (cloud detail'den)
        public List<InfoReceiptLine> Lines { get; set; } = new List<InfoReceiptLine>();
        /// <summary>
        /// Both lists start non-null so callers can add or enumerate without a null check.
        /// </summary>
        public List<InfoReceiptPayment> Payments { get; set; } = new List<InfoReceiptPayment>();
    }
}
