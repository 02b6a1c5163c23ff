/*
 * Holds one meal slip's local sale id, organization name, amount, HuginActive flag and route
 * decision as plain public fields.
 */
using System.Windows.Forms;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    internal sealed class HuginMealSlipContext
    {
        public string LocalSaleId;
        public string OrganizationName;
        public decimal MealAmount;
        public bool HuginActive;
        public HuginMealDocumentDecision Route;
    }
}
