using GarmeVan.Application.DTOs;

namespace GarmeVan.Application.Services;

/// <summary>
/// Status of a MariaDB migration attempt, with optional message and import result.
/// </summary>
public sealed record MariaDbMigrationOutcome(
    MariaDbMigrationStatus Status,
    string? Message,
    LegacyImportResult? Result = null);
