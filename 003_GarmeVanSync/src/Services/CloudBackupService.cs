/*
 * Exports the local tenant data as JSON, takes its SHA-256 hex digest and uploads both through the
 * sync API client, together with a UTC-timestamped file name and the entry assembly's version. It
 * also fetches the server's backup list and maps each entry to a CloudBackupSummary. Upload
 * failures are logged and returned as null, while listing failures reach the caller.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Enums;
using GarmeVan.Sync.Api;
using GarmeVan.Sync.Dtos;

namespace GarmeVan.Sync.Services;

public class CloudBackupService : ICloudBackupService
{
    private readonly IBackupService _backupService;
    private readonly ISyncApiClient _apiClient;

    public CloudBackupService(IBackupService backupService, ISyncApiClient apiClient)
    {
        _backupService = backupService;
        _apiClient = apiClient;
    }

    public async Task<Guid?> UploadCloudBackupAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // 1. Lokal veritabanını JSON formatında export al
            var data = await _backupService.ExportTenantDataJsonAsync(cancellationToken);
            
            // 2. Hash oluştur
            var hash = Convert.ToHexString(SHA256.HashData(data));
            
            // 3. Dosya bilgileri
            var fileName = $"veresiye-desktop-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}.json";
            // With no entry assembly or no version, "0.0.0" is sent instead.
            var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0";

            // 4. Uploadu yap
            return await _apiClient.UploadBackupAsync(
                data, fileName, hash, version, cancellationToken);
        }
        catch (Exception ex)
        {
            // Any failure in export, hashing or upload ends here, so callers get null instead of
            // an exception and must treat null as no backup uploaded.
            Serilog.Log.Warning(ex, "Bulut yedek oluşturulurken/yüklenirken hata.");
            return null;
        }
    }

    public async Task<List<CloudBackupSummary>> GetCloudBackupsAsync(CancellationToken cancellationToken = default)
    {
        var backups = await _apiClient.GetCloudBackupsAsync(cancellationToken);
        
        // The API's numeric BackupType is cast straight to the enum, so both sides' values must
        // line up.
        return backups.Select(x => new CloudBackupSummary
        {
            Id = x.Id,
            BackupType = (BackupType)x.BackupType,
            FileName = x.FileName,
            FileSizeBytes = x.FileSizeBytes,
            IsSuccessful = x.IsSuccessful,
            ErrorMessage = x.ErrorMessage,
            StartedAt = x.StartedAt,
            CompletedAt = x.CompletedAt
        }).ToList();
    }
}
