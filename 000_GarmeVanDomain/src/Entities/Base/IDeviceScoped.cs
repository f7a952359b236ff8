namespace GarmeVan.Domain.Entities.Base;

/// <summary>Rows that remember the installation (device) that created them.</summary>
public interface IDeviceScoped
{
    Guid? AppInstallationId { get; set; }
}
