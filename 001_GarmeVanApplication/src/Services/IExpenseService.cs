/*
 * Declares expense operations: filtered listing, single lookup, create, update, delete and a
 * summary.
 */
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Application.Services;

public interface IExpenseService
{
    /// <summary>
    /// from, to and category are each nullable and default to null, so any of them can be left out.
    /// </summary>
    Task<List<Expense>> GetAsync(DateTimeOffset? from = null, DateTimeOffset? to = null,
        ExpenseCategory? category = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// GetByIdAsync returns a non-nullable Expense, unlike the nullable customer lookups.
    /// </summary>
    Task<Expense> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Gideri kaydeder.</summary>
    Task<Expense> CreateAsync(Expense expense, CancellationToken cancellationToken = default);

    /// <summary>Gideri günceller.</summary>
    Task UpdateAsync(Expense expense, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);

    Task<ExpenseSummary> GetSummaryAsync(CancellationToken cancellationToken = default);
}
