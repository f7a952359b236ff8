/*
 * Declares database health operations: a connectivity check, pending-migration detection and
 * application, development data seeding, size and version as strings, and a combined health
 * snapshot.
 */
using GarmeVan.Application.DTOs;

namespace GarmeVan.Application.Services;

public interface IDatabaseHealthService
{
    Task<bool> IsDatabaseConnectedAsync(CancellationToken cancellationToken = default);
    Task<bool> HasPendingMigrationsAsync(CancellationToken cancellationToken = default);
    Task ApplyPendingMigrationsAsync(CancellationToken cancellationToken = default);
    Task SeedDevelopmentDataAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Size is returned as a string here, not as a number.
    /// </summary>
    Task<string> GetDatabaseSizeAsync(CancellationToken cancellationToken = default);
    Task<string> GetDatabaseVersionAsync(CancellationToken cancellationToken = default);
    Task<DatabaseHealthSnapshot> GetDatabaseHealthSnapshotAsync(CancellationToken cancellationToken = default);
}
