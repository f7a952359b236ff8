/*
 * Immutable record pairing a display label with a decimal amount.
 */
namespace GarmeVan.Desktop.ViewModels
{
    public sealed record CategorySummaryItem(string Label, decimal Amount);
}
