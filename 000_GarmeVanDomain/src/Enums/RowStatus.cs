namespace GarmeVan.Domain.Enums;

/// <summary>Row state: 0 deleted (soft), 1 active.</summary>
public enum RowStatus : short
{
    Deleted = 0,
    Active = 1,
}
