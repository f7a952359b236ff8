/*
 * A named, optionally coloured tag that is synced on its own and is attached to customers through
 * its Links collection.
 */
using GarmeVan.Domain.Entities.Base;

namespace GarmeVan.Domain.Entities;

public class CustomerTag : BaseEntity, IServerVersioned, ISyncTracked
{
    public long? ServerVersion { get; set; }
    public bool SyncDirty { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Color { get; set; }
    public ICollection<CustomerTagLink> Links { get; set; } = new List<CustomerTagLink>();
}
