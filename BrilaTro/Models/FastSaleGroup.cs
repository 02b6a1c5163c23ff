/*
 * Holds a sale group's id, name, display order, active flag and cloud group id, with no logic.
 */
namespace BrilaTro.Models
{
    public sealed class FastSaleGroup
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public int DisplayOrder { get; set; }
        public bool IsActive { get; set; }
        public string CloudGroupId { get; set; }
    }
}
