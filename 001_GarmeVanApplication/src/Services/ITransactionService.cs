/*
 * Declares transaction operations: lookup, create, update of amount and description, cancellation,
 * paged listing with a matching count, number generation and overdue listing.
 */
using GarmeVan.Domain.Entities;

namespace GarmeVan.Application.Services;

public interface ITransactionService
{
    Task<AccountTransaction?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<AccountTransaction> CreateTransactionAsync(AccountTransaction transaction, CancellationToken cancellationToken = default);
    /// <summary>
    /// Only amount and description are passed in, and the updated transaction is returned.
    /// </summary>
    Task<AccountTransaction> UpdateTransactionAsync(Guid transactionId, decimal amount, string? description, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a reason and a userId along with the transaction id.
    /// </summary>
    Task CancelTransactionAsync(Guid transactionId, string reason, Guid userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Type and status filters are passed as short, not enum types; pageIndex and pageSize are
    /// required.
    /// </summary>
    Task<List<AccountTransaction>> GetPagedTransactionsAsync(
        int pageIndex, int pageSize,
        Guid? customerId = null, short? type = null, Guid? paymentMethod = null, short? status = null,
        DateTimeOffset? startDate = null, DateTimeOffset? endDate = null, string? searchTerm = null,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the same filter parameters as GetPagedTransactionsAsync minus paging, so callers can
    /// pass identical values to both.
    /// </summary>
    Task<int> GetTransactionsCountAsync(
        Guid? customerId = null, short? type = null, Guid? paymentMethod = null, short? status = null,
        DateTimeOffset? startDate = null, DateTimeOffset? endDate = null, string? searchTerm = null,
        CancellationToken cancellationToken = default);
    Task<string> GenerateNextTransactionNumberAsync(CancellationToken cancellationToken = default);
    Task<List<AccountTransaction>> GetOverdueTransactionsAsync(CancellationToken cancellationToken = default);
}
