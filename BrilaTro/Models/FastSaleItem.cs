/*
 * Links a product to a fast-sale group by id, with a display order and an active flag.
 */
namespace BrilaTro.Models
{
    public sealed class FastSaleItem
    {
        public long Id { get; set; }
        public long FastSaleGroupId { get; set; }
        public long ProductId { get; set; }
        public int DisplayOrder { get; set; }
        public bool IsActive { get; set; }
    }
}
