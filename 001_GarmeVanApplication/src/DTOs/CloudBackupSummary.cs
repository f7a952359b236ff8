/*
 * Summarizes one cloud backup entry: id, file name, type, size, success flag with an optional
 * error, and start and completion times.
 */
using System;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Application.DTOs
{
    public class CloudBackupSummary
    {
        public Guid Id { get; set; }
        public string FileName { get; set; } = string.Empty;
        public BackupType BackupType { get; set; }
        public long FileSizeBytes { get; set; }
        public bool IsSuccessful { get; set; }
        public string? ErrorMessage { get; set; }
        public DateTimeOffset StartedAt { get; set; }
        public DateTimeOffset CompletedAt { get; set; }
    }
}
