/*
 * Holds the basket snapshot for the customer display: its lines, money totals, company name,
 * footer text and which basket is active.
 */
using System.Collections.Generic;

namespace BrilaTro.Models
{
    /// <summary>What the customer display shows of the active basket.</summary>
    public sealed class CustomerDisplayCartView
    {
        public IList<CustomerDisplayCartLine> Lines { get; set; } = new List<CustomerDisplayCartLine>();
        public decimal Subtotal { get; set; }
        public decimal Discount { get; set; }
        public decimal Tax { get; set; }
        public decimal GrandTotal { get; set; }
        public string CompanyName { get; set; }
        public string FooterMessage { get; set; }
        public int ActiveBasketIndex { get; set; }

        /// <summary>
        /// Lines starts as an empty list, but its setter can assign null, so a null list also
        /// counts as empty.
        /// </summary>
        public bool IsEmpty => Lines == null || Lines.Count == 0;
    }
}
