namespace GarmeVan.Sync.Dtos;

/// <summary>
/// Sunucunun bildirdiği lisans durumu. Zamanlar UTC'dir; LicenseService türlerini UTC olarak işaretler.
/// </summary>
public class LicenseStatusSyncDto
{
    public Guid TenantId { get; set; }
    public bool IsPro { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public DateTime ServerTimeUtc { get; set; }
}
