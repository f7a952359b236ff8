/*
 * Declares three backup contracts: local backup creation, history and cleanup plus a JSON export
 * of tenant data returned as bytes; validation of a backup file given by path; and cloud upload
 * and listing.
 */
using GarmeVan.Application.DTOs;
using GarmeVan.Domain.Entities;

namespace GarmeVan.Application.Services;

public interface IBackupService
{
    Task<BackupResult> CreateBackupAsync(BackupRequest request, CancellationToken cancellationToken = default);
    Task<List<BackupHistory>> GetBackupHistoryAsync(CancellationToken cancellationToken = default);
    Task CleanOldBackupsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Tenant verisini taşınabilir JSON biçiminde dışa aktarır.
    /// </summary>
    Task<byte[]> ExportTenantDataJsonAsync(CancellationToken cancellationToken = default);
}

public interface IBackupValidationService
{
    Task<BackupValidationResult> ValidateBackupAsync(string filePath, CancellationToken cancellationToken = default);
}

public interface ICloudBackupService
{
    /// <summary>
    /// Returns a nullable Guid, so callers must allow for a null result.
    /// </summary>
    Task<Guid?> UploadCloudBackupAsync(CancellationToken cancellationToken = default);
    Task<List<CloudBackupSummary>> GetCloudBackupsAsync(CancellationToken cancellationToken = default);
}
