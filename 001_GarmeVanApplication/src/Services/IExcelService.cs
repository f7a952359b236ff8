using GarmeVan.Application.DTOs;
using GarmeVan.Domain.Entities;

namespace GarmeVan.Application.Services;

/// <summary>Excel (.xlsx) raporlama.</summary>
public interface IExcelService
{
    /// <summary>
    /// Writes the customer's given transactions to an .xlsx file at outputPath.
    /// With a startDate the statement opens with the balance carried from before it.
    /// </summary>
    Task ExportCustomerStatementExcelAsync(
        Customer customer,
        List<AccountTransaction> transactions,
        string outputPath,
        DateTimeOffset? startDate = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Receivables list built from customer balance rows.
    /// </summary>
    Task ExportReceivablesExcelAsync(
        List<CustomerDebtDto> customers,
        string outputPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The date range is taken as ready-made text for the heading and is not applied as a filter
    /// here.
    /// </summary>
    Task ExportTransactionsExcelAsync(
        List<AccountTransaction> transactions,
        string title,
        string dateRangeText,
        string outputPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes the overdue transactions the caller has already selected.
    /// </summary>
    Task ExportOverdueExcelAsync(
        List<AccountTransaction> transactions,
        string title,
        string outputPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Balance list with a caller-supplied title.
    /// </summary>
    Task ExportBalancesExcelAsync(
        List<CustomerDebtDto> balances,
        string title,
        string outputPath,
        CancellationToken cancellationToken = default);

    /// <summary>Müşteri içe-aktarma şablonu üretir.</summary>
    Task ExportCustomerImportTemplateAsync(
        string outputPath,
        CancellationToken cancellationToken = default);
}
