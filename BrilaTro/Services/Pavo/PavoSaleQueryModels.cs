using System.Collections.Generic;

namespace BrilaTro.Services.Pavo
{
    /// <summary>One sale shown on the PAVO sale query screen; every field is display text.</summary>
    public sealed class PavoSaleQueryRow
    {
        public string Source { get; set; }
        public string SaleNumber { get; set; }
        public string OrderNo { get; set; }
        public string InvoiceNo { get; set; }
        public string TransactionNo { get; set; }
        public string DateTimeText { get; set; }
        public string AmountText { get; set; }
        public string PaymentType { get; set; }
        public string Status { get; set; }
        public string RawJson { get; set; }
        public string DetailText { get; set; }
    }

    /// <summary>What PavoSaleQuery.Load found: the rows, the device's message and a note on where the rows come from.</summary>
    public sealed class PavoSaleQueryResult
    {
        public List<PavoSaleQueryRow> Rows { get; } = new List<PavoSaleQueryRow>();
        public string ApiMessage { get; set; }
        public string Explanation { get; set; }
    }
}
