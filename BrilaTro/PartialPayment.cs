using System.Collections.Generic;
using BrilaTro.Models;

namespace BrilaTro
{
    /// <summary>
    /// One slice of a split payment; CreditCard picks which of CashAmount or CardAmount it counts
    /// toward.
    /// </summary>
    public sealed class PartialPaymentPiece
    {
        public bool CreditCard { get; set; }
        public decimal Amount { get; set; }

        /// <summary>COM POS account for credit-card slices; ignored for cash.</summary>
        public PosAccountSelection PosAccount { get; set; }
    }

    /// <summary>
    /// Pieces has no initializer, so it stays null until a caller assigns a list.
    /// </summary>
    public sealed class PartialPaymentResult
    {
        /// <summary>Summed cash slices.</summary>
        public decimal CashAmount { get; set; }
        /// <summary>Summed card slices.</summary>
        public decimal CardAmount { get; set; }
        /// <summary>
        /// Derived on every read, so it always equals CashAmount plus CardAmount; e.g. 30.00 cash
        /// and 70.00 card give 100.00.
        /// </summary>
        public decimal TotalPaid { get { return CashAmount + CardAmount; } }
        /// <summary>For EKDISTIKOS receipts: each slice as method + amount.</summary>
        public List<PartialPaymentPiece> Pieces { get; set; }

        /// <summary>
        /// After a <c>cbiTransactionFinalize</c> call for one card slice (batched receipt).
        /// When false, caller must not call FinalizeOneCardTransaction again for that POS account.
        /// </summary>
        public bool InposFinalized { get; set; }

        public bool InposNextSaleRequested { get; set; }
    }
}
