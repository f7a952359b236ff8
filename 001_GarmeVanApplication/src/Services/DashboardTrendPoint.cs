/*
 * One immutable record pairing a date with debt and collection amounts.
 */
namespace GarmeVan.Application.Services;

public sealed record DashboardTrendPoint(DateOnly Date, decimal DebtAmount, decimal CollectionAmount);
