namespace BrilaTro.Models
{
    /// <summary>A row of the local ProductVariants table (colour/size variant of a product).</summary>
    public sealed class LocalProductVariant
    {
        public long Id { get; set; }
        public long ProductId { get; set; }
        public string Color { get; set; }
        public string Size { get; set; }
        public string Barcode { get; set; }
        public decimal StockQuantity { get; set; }
        public int IsActive { get; set; }
        public string UpdatedAt { get; set; }
    }
}
