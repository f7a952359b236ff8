/*
 * Describes one backup as a plain property bag: file name, short type code, byte size, SHA-256
 * hash text, success flag with optional error, and start and end times; nothing here validates
 * them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GarmeVan.Application.Services;
using GarmeVan.Sync.Dtos;
using GarmeVan.Sync.Security;

namespace GarmeVan.Sync.Dtos;

public class CloudBackupInfo
{
    public Guid Id { get; set; }
    public string FileName { get; set; } = string.Empty;
    public short BackupType { get; set; }
    public long FileSizeBytes { get; set; }
    public string Sha256Hash { get; set; } = string.Empty;
    public bool IsSuccessful { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset CompletedAt { get; set; }
}
