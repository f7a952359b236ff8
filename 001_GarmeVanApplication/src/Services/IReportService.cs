/*
 * Declares report queries for receivables, overdue items, transactions, payments, customer
 * statements, carried-forward balance and credit-limit risk. Every method takes an optional
 * CancellationToken named ct.
 */
using GarmeVan.Application.DTOs;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Application.Services;

public interface IReportService
{
    Task<List<CustomerDebtDto>> GetReceivablesReportAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns transactions, not customer rows like the receivables report.
    /// </summary>
    Task<List<AccountTransaction>> GetOverdueReportAsync(CancellationToken ct = default);

    /// <summary>
    /// customerId, type and status are nullable but must be passed; the date range defaults to
    /// null.
    /// </summary>
    Task<List<AccountTransaction>> GetTransactionsReportAsync(
        Guid? customerId,
        TransactionType? type,
        TransactionStatus? status,
        DateTimeOffset? startDate = null,
        DateTimeOffset? endDate = null,
        CancellationToken ct = default);

    /// <summary>
    /// Here both dates are required parameters, though each is nullable.
    /// </summary>
    Task<List<AccountTransaction>> GetPaymentsReportAsync(
        Guid? customerId,
        Guid? paymentMethodId,
        DateTimeOffset? startDate,
        DateTimeOffset? endDate,
        CancellationToken ct = default);

    /// <summary>
    /// includeCancelled has no default, so callers must state whether cancelled transactions are
    /// wanted.
    /// </summary>
    Task<List<AccountTransaction>> GetCustomerStatementTransactionsAsync(
        Guid customerId,
        DateTimeOffset? startDate,
        DateTimeOffset? endDate,
        bool includeCancelled,
        CancellationToken ct = default);

    /// <summary>Devir Bakiyesi: startDate'ten önceki işlemlerin net bakiyesi.</summary>
    Task<decimal> GetCustomerDevirBakiyesiAsync(Guid customerId, DateTimeOffset startDate, CancellationToken ct = default);

    /// <summary>Müşteri kredi limiti ve bakiye/limit durumu.</summary>
    Task<CustomerRiskRow> GetCustomerRiskAsync(Guid customerId, CancellationToken ct = default);

    /// <summary>Kredi limiti risk uyarıları.</summary>
    Task<CustomerRiskAlerts> GetCustomerRiskAlertsAsync(CancellationToken ct = default);

    /// <summary>Müşterilerin bakiye/limit listesi.</summary>
    Task<List<CustomerRiskRow>> GetCustomerBalancesAsync(bool onlyOverLimit = false, CancellationToken ct = default);
}
