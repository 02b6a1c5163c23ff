/*
 * Holds one cart line for a customer display, with quantity and prices already formatted as text.
 */
namespace BrilaTro.Models
{
    public sealed class CustomerDisplayCartLine
    {
        public string ProductName { get; set; }
        public string QuantityText { get; set; }
        public string UnitPriceText { get; set; }
        public string LineTotalText { get; set; }
    }
}
