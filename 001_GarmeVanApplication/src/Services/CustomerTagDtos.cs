/*
 * Immutable records carrying customer tag data, with or without a customer count.
 */
namespace GarmeVan.Application.Services;

public sealed record CustomerTagSummary(
    Guid Id,
    string Name,
    string Color,
    int CustomerCount);

public sealed record CustomerTagBadge(Guid Id, string Name, string Color);
