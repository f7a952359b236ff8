using GarmeVan.Application.DTOs;

namespace GarmeVan.Application.Services;

public interface ILegacyImportService
{
    /// <summary>
    /// Check what legacy data exists before calling ImportAsync.
    /// </summary>
    Task<LegacyDetection> DetectAsync(CancellationToken cancellationToken = default);
    /// <summary>Eski sürüm verisini içe aktarır.</summary>
    Task<LegacyImportResult> ImportAsync(LegacyImportRequest request, CancellationToken cancellationToken = default);
    /// <summary>Dosyanın eski sürüm yedek dosyası olup olmadığını denetler.</summary>
    bool IsLegacyBackupFile(string path);
    /// <summary>Önceki sürümün (MariaDB hizmeti) kurulumu bu bilgisayarda var mı.</summary>
    bool HasMariaDbInstallation();
}
