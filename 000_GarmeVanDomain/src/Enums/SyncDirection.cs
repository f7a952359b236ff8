namespace GarmeVan.Domain.Enums;

/// <summary>Which way a quarantined row was travelling.</summary>
public enum SyncDirection : short
{
    Push = 1,
    Pull = 2,
}
