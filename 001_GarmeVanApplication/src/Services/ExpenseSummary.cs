/*
 * Immutable record bundling a total amount, a current-month amount and per-category amounts.
 */
using GarmeVan.Domain.Enums;

namespace GarmeVan.Application.Services;

public sealed record ExpenseSummary(
    decimal TotalAmount,
    decimal CurrentMonthAmount,
    IReadOnlyDictionary<ExpenseCategory, decimal> CategorySummary);
