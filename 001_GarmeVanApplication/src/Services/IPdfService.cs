/*
 * Declares PDF generation for a customer statement, a single transaction receipt and four reports;
 * each method writes to the given outputPath and returns a Task with no result.
 */
using GarmeVan.Application.DTOs;
using GarmeVan.Domain.Entities;

namespace GarmeVan.Application.Services;

public interface IPdfService
{
    /// <summary>
    /// Writes the customer's given transactions as a PDF at outputPath.
    /// With a startDate the statement opens with the balance carried from before it.
    /// </summary>
    Task GenerateCustomerStatementPdfAsync(
        Customer customer,
        List<AccountTransaction> transactions,
        string outputPath,
        DateTimeOffset? startDate = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes one transaction rather than a list.
    /// </summary>
    Task GenerateReceiptPdfAsync(
        AccountTransaction transaction,
        string outputPath,
        CancellationToken cancellationToken = default);

    Task GenerateReceivablesReportPdfAsync(
        List<CustomerDebtDto> customers,
        string outputPath,
        CancellationToken cancellationToken = default);

    Task GenerateOverdueReportPdfAsync(
        List<AccountTransaction> transactions,
        string outputPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// title and dateRangeText arrive as ready strings, so formatting of the range is left to the
    /// caller.
    /// </summary>
    Task GenerateTransactionsReportPdfAsync(
        List<AccountTransaction> transactions,
        string title,
        string dateRangeText,
        string outputPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same CustomerDebtDto list type as GenerateReceivablesReportPdfAsync, plus a title.
    /// </summary>
    Task GenerateCustomerBalancesReportPdfAsync(
        List<CustomerDebtDto> balances,
        string title,
        string outputPath,
        CancellationToken cancellationToken = default);
}
