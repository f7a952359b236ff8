/*
 * Holds the requests and results passed to backup and restore operations and to backup-file
 * validation. Validation outcomes are stored as strings drawn from BackupValidationStatus instead
 * of an enum.
 */
using GarmeVan.Domain.Enums;

namespace GarmeVan.Application.DTOs;

public class BackupRequest
{
    /// <summary>
    /// Requests that do not set a type default to a manual backup.
    /// </summary>
    public BackupType BackupType { get; set; } = BackupType.Manual;
    public string? TargetDirectory { get; set; }
    public bool IsRestoreSafetyBackup { get; set; } = false;
}

public class BackupResult
{
    public bool IsSuccess { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }
    public string Sha256Hash { get; set; } = string.Empty;
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset CompletedAt { get; set; }
    public long DurationMs { get; set; }
    public string? ErrorMessage { get; set; }
    /// "Valid" / "Suspicious" / "Invalid" (bkz. <see cref="BackupValidationStatus"/>).
    public string ValidationResult { get; set; } = BackupValidationStatus.Invalid;
}

public class RestoreRequest
{
    public string BackupFilePath { get; set; } = string.Empty;
}

public class RestoreResult
{
    public bool IsSuccess { get; set; }

    /// <summary>
    /// Set for a restore that comes from an older backup format, separately from IsSuccess.
    /// </summary>
    public bool IsLegacyBackup { get; set; }

    /// Geri yukleme oncesi alinan guvenlik yedeginin yolu (rollback icin).
    public string? SafetyBackupPath { get; set; }
    public string? ErrorMessage { get; set; }

    /// Geri yukleme sonrasi hangi veritabaninin oldugu (debug/log icin).
    public string? RestoredDatabaseName { get; set; }
}

public class BackupValidationResult
{
    /// "Valid" / "Suspicious" / "Invalid" (bkz. <see cref="BackupValidationStatus"/>).
    public string Status { get; set; } = BackupValidationStatus.Invalid;
    public string? DatabaseName { get; set; }
    public string? BackupDate { get; set; }
    public long FileSize { get; set; }
    public List<string> Logs { get; set; } = [];
}

/// <summary>
/// Both result types start with Invalid, so a result that never gets filled in reads as invalid and
/// not as valid.
/// </summary>
public static class BackupValidationStatus
{
    public const string Valid = "Valid";
    public const string Suspicious = "Suspicious";
    public const string Invalid = "Invalid";

    /// <summary>
    /// These two statuses extend the three named in the property comments; a consumer that checks
    /// only Valid, Suspicious and Invalid will treat them as none of those.
    /// </summary>
    public const string LegacyPostgres = "LegacyPostgres";

    /// 1.1.3-oncesi MariaDB yedegi (mysqldump formati).
    public const string LegacyMariaDb = "LegacyMariaDb";
}
