using GarmeVan.Application.DTOs;

namespace GarmeVan.Application.Services;

/// <summary>
/// Upgrades data that is already in the active tenant database.
/// </summary>
public interface ILegacyDataUpgradeService
{
    /// <summary>Aktif tenant DB'sindeki eski sürüm verisini yükseltir.</summary>
    Task<LegacyDataUpgradeResult> RunAsync(CancellationToken cancellationToken = default);
}
