/*
 * Constant hub method names, each string equal to its constant name. Because they are const,
 * callers compile the literal in, so a change here affects which messages are matched only after
 * those callers are rebuilt.
 */
namespace BrilaTro.Services;

internal static class PosCatalogHubClient
{
    public const string CatalogChangedMethod = "CatalogChanged";

    public const string ProductsChangedMethod = "ProductsChanged";

    public const string CategoriesChangedMethod = "CategoriesChanged";

    public const string PersonnelChangedMethod = "PersonnelChanged";

    public const string QuickMenuChangedMethod = "QuickMenuChanged";

    public const string SaleAcknowledgedMethod = "SaleAcknowledged";

    /// <summary>
    /// The shelf label names are paired: one for a change in pending labels and one for a printed
    /// label.
    /// </summary>
    public const string ShelfLabelPendingChangedMethod = "ShelfLabelPendingChanged";
    public const string ShelfLabelPrintedMethod = "ShelfLabelPrinted";
}
