using GarmeVan.Application.Services;

namespace GarmeVan.Infrastructure.Services;

/// <summary>
/// Bir yedek dosyasının hangi provider'ın çıktısı olduğunu belirtir.
/// </summary>
public enum BackupFileKind
{
    /// <summary>
    /// Default value; classification could not match any known provider format.
    /// </summary>
    Unknown,
    Sqlite,
    MariaDbDump,
    PostgresDump,
}
