using GarmeVan.Application.DTOs;

namespace GarmeVan.Application.Services;

/// <summary>
/// Yerel veritabanının MariaDB'ye tek seferlik taşınması.
/// </summary>
public interface IMariaDbMigrationService
{
    /// <summary>
    /// Gerekliyse taşımayı yapar; gerekmiyorsa sessizce
    /// MariaDbMigrationStatus.NotNeeded sonucunu döner.
    /// </summary>
    Task<MariaDbMigrationOutcome> RunIfNeededAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Kullanıcı taşımayı atladığında bunu kaydeder.
    /// </summary>
    Task SkipAsync(CancellationToken cancellationToken = default);
}
