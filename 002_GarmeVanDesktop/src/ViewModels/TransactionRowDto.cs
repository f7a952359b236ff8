/*
 * Holds one transaction row as plain settable properties, with type and status kept as text; it
 * computes nothing itself.
 */
namespace GarmeVan.Desktop.ViewModels;

public class TransactionRowDto
{
    public Guid Id { get; set; }
    public string TransactionNumber { get; set; } = string.Empty;
    public DateTimeOffset Date { get; set; }
    public string TransactionTypeStr { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal DebtAmount { get; set; }
    public decimal CreditAmount { get; set; }
    /// <summary>
    /// Stored as given; nothing here derives it from DebtAmount or CreditAmount.
    /// </summary>
    public decimal RunningBalance { get; set; }
    public string StatusStr { get; set; } = string.Empty;
    public bool IsCancelled { get; set; }
}
