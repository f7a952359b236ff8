namespace GarmeVan.Domain.Enums;

/// <summary>Why a backup was taken. 5 before a migration, 6 at exit.</summary>
public enum BackupType : short
{
    Manual = 1,
    Auto = 2,
    PreRestore = 3,
    PreUpgrade = 4,
    PreMigration = 5,
    Shutdown = 6,
}
