/*
 * Records one backup run: file name, path, size and SHA-256 hash, the kind of backup, start and
 * end times with the duration in milliseconds, success or error text, a validation result and
 * optional database and app versions.
 */
using GarmeVan.Domain.Entities.Base;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Domain.Entities;

public class BackupHistory : BaseEntity
{
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }
    public string Sha256Hash { get; set; } = string.Empty;
    public BackupType BackupType { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset CompletedAt { get; set; }
    public long DurationMs { get; set; }
    public bool IsSuccessful { get; set; }
    public string? ErrorMessage { get; set; }
    public string ValidationResult { get; set; } = string.Empty;
    public string? DatabaseName { get; set; }
    public string? DatabaseVersion { get; set; }
    public string? AppVersion { get; set; }
}
