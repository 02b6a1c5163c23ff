using System.Collections.Generic;

namespace BrilaTro.Services
{
    /// <summary>The outcome of a PaygoFiscalService call; Mode names the operation, Status the device code.</summary>
    public sealed class PaygoConnectResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public string Status { get; set; }
        public string Mode { get; set; }
        public string DocumentStatus { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal RemainAmount { get; set; }
    }

    /// <summary>One cart line sent to the Paygo device.</summary>
    public sealed class PaygoSaleLine
    {
        public string Barcode { get; set; }
        public string ProductName { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal VatRate { get; set; }
        public int? FiscalSectionNo { get; set; }
    }

    /// <summary>The outcome of sending the product groups to the device as departments; Lines are the skip/error notes.</summary>
    public sealed class PaygoDepartmentSendResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public string Status { get; set; }
        public int Sent { get; set; }
        public List<string> Lines { get; } = new List<string>();
    }
}
