/*
 * Describes a legacy data import: the source kind, an optional backup file path, and whether
 * existing data is replaced.
 */
namespace GarmeVan.Application.DTOs;

public enum LegacySourceKind
{
    RunningDatabase,
    BackupFile,
    MariaDbDatabase,
    /// 1.1.3-oncesi MariaDB yedegi (mysqldump formati).
    MariaDbBackupFile,
}

public sealed class LegacyImportRequest
{
    public LegacySourceKind Source { get; init; }

    public string? BackupFilePath { get; init; }

    public bool ReplaceExistingData { get; init; }
}
