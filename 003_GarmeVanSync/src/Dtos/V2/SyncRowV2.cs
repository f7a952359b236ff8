namespace GarmeVan.Sync.Dtos.V2;

/// <summary>
/// Her v2 satırının ortak alanları. Meta alanların tamamı burada tanımlı olmalı: içerik
/// karşılaştırması yalnız bu tipte tanımlanmamış özellikleri karşılaştırır.
/// </summary>
public abstract class SyncRowV2
{
    public Guid Id { get; set; }

    /// <summary>Sunucunun satıra verdiği sürüm.</summary>
    public long Version { get; set; }

    /// <summary>Gönderilen değişikliğin dayandığı sunucu sürümü; null, satır sunucuda hiç yok.</summary>
    public long? BaseVersion { get; set; }

    public bool IsDeleted { get; set; }
    public DateTimeOffset? CreatedAtUtc { get; set; }
    public DateTimeOffset? UpdatedAtUtc { get; set; }
    public Guid? LastWriterInstallationId { get; set; }
}
