/*
 * Holds one customer account record with contact, tax and balance fields, a cloud id and a sync
 * status. Status turns the IsDeleted and IsActive flags into one display word.
 * RefreshDebtCreditFromBalance splits the signed Balance into two non-negative amounts, Debt and
 * Credit.
 */
namespace BrilaTro.Models
{
    public sealed class Customer
    {
        public int Id { get; set; }
        public string CariKodu { get; set; }
        public string FullName { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string Address { get; set; }
        public string CariTipi { get; set; }
        public string CustomerGroupId { get; set; }
        public string VergiDairesi { get; set; }
        public string VergiNo { get; set; }
        public string Tckn { get; set; }
        public decimal Balance { get; set; }
        public decimal OpeningDebt { get; set; }
        public decimal OpeningCredit { get; set; }
        public string CloudFinanceSyncedUtc { get; set; }
        public decimal Debt { get; set; }
        public decimal Credit { get; set; }
        public bool IsActive { get; set; }
        public bool IsDeleted { get; set; }
        public string CloudCariId { get; set; }
        public string SyncStatus { get; set; } // PendingCreate, Synced, SyncError

        /// <summary>
        /// IsDeleted is checked first, so a deleted customer reads "Silindi" even while IsActive is
        /// still true.
        /// </summary>
        public string Status
        {
            get
            {
                if (IsDeleted) return "Silindi";
                return IsActive ? "Aktif" : "Pasif";
            }
        }

        /// <summary>
        /// Positive Balance goes to Debt and negative Balance to Credit without its sign, so
        /// Balance -120 gives Debt 0 and Credit 120, and Balance 0 clears both. The setters do not
        /// keep these in step, so call this after changing Balance.
        /// </summary>
        public void RefreshDebtCreditFromBalance()
        {
            Debt = Balance > 0 ? Balance : 0;
            Credit = Balance < 0 ? -Balance : 0;
        }
    }
}
