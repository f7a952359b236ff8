namespace GarmeVan.Domain.Entities.Base;

/// <summary>The version the sync server gave the row; null until the server has accepted it.</summary>
public interface IServerVersioned
{
    long? ServerVersion { get; set; }
}
