namespace GarmeVan.Application.Services;

/// <summary>
/// Every call works on the active database only.
/// </summary>
public interface IDatabaseMaintenanceService
{
    /// <summary>Aktif DB'nin boyutunu bayt olarak döner.</summary>
    Task<long> GetDatabaseSizeAsync(CancellationToken cancellationToken = default);

    /// <summary>Aktif DB'ye bağlanarak sağlık kontrolü yapar.</summary>
    Task<bool> HealthCheckAsync(CancellationToken cancellationToken = default);

    /// <summary>Aktif DB için checkpoint çalıştırır.</summary>
    Task CheckpointAsync(CancellationToken cancellationToken = default);
}
