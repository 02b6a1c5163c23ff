/*
 * Represents one dated movement in a customer ledger, with debt, credit and the running balance
 * after it, and flags movements tied to a sale.
 */
using System;

namespace BrilaTro.Models
{
    public sealed class CustomerLedgerMovement
    {
        public DateTime MovementDate { get; set; }
        public string DocumentNo { get; set; }
        public string Description { get; set; }
        public decimal Debt { get; set; }
        public decimal Credit { get; set; }
        public decimal RunningBalance { get; set; }
        public string LocalSaleId { get; set; }

        /// <summary>
        /// True when LocalSaleId is set. Otherwise it is true when Description contains "Veresiye"
        /// in any letter case, and a null Description gives false.
        /// </summary>
        public bool IsVeresiyeSale
        {
            get
            {
                return !string.IsNullOrEmpty(LocalSaleId) ||
                       (Description != null && Description.IndexOf("Veresiye", StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }

        /// <summary>
        /// Day-first date with a 24-hour time and no seconds; the dots are literal characters.
        /// </summary>
        public string MovementDateText => MovementDate.ToString("dd.MM.yyyy HH:mm");
    }
}
