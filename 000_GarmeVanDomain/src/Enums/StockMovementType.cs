namespace GarmeVan.Domain.Enums;

/// <summary>Stock movement direction: In adds, Out subtracts.</summary>
public enum StockMovementType : short
{
    In = 1,
    Out = 2,
}
