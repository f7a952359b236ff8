/*
 * Plain settings holder for the sync server address, key id and secret.
 */
namespace GarmeVan.Sync.Security;

public class SyncConfig
{
    public string ServerBaseUrl { get; set; } = string.Empty;
    public string KeyId { get; set; } = string.Empty;
    public string Secret { get; set; } = string.Empty;
}
