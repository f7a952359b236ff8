namespace GarmeVan.Application.Services;

/// <summary>
/// MariaDB taşıma sonucunun durumu.
/// </summary>
public enum MariaDbMigrationStatus
{
    /// <summary>Taşıma gerekmiyordu.</summary>
    NotNeeded,

    /// <summary>Veri başarıyla taşındı.</summary>
    Imported,

    /// <summary>Taşıma başarısız.</summary>
    Failed,
}
