/*
 * Holds one row from GetActiveItemLinksForGroup, with a local product id, its cloud identifiers
 * and its menu position.
 */
namespace BrilaTro.Services
{
    /// <summary>Local quick-menu member with optional cloud identifiers.</summary>
    public sealed class FastSaleMenuProductLink
    {
        public long LocalProductId { get; set; }

        public string? CloudId { get; set; }

        public string? Barcode { get; set; }

        public string? Code { get; set; }

        public int DisplayOrder { get; set; }
    }
}
