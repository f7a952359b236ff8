namespace GarmeVan.Domain.Entities.Base;

/// <summary>True while a local change still has to be pushed to the sync server.</summary>
public interface ISyncTracked
{
    bool SyncDirty { get; set; }
}
