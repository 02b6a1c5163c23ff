using System.Collections.Generic;

namespace BrilaTro.Models
{
    /// <summary>A catalog product offered in the sale screen's product pick list.</summary>
    public sealed class PosProductPickItem
    {
        public string Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Barcode { get; set; }
        public List<string> AlternativeBarcodes { get; set; }
        public decimal Price { get; set; }
        public decimal StockQty { get; set; }
    }
}
