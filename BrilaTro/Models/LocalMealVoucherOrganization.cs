namespace BrilaTro.Models
{
    /// <summary>A row of the local LocalMealVoucherOrganizations table, filled from the cloud.</summary>
    public sealed class LocalMealVoucherOrganization
    {
        public int Id { get; set; }
        public string CloudId { get; set; }
        public string Code { get; set; }
        public string OrganizationName { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public string UpdatedAt { get; set; }
    }
}
