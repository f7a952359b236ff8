namespace GarmeVan.Domain.Enums;

/// <summary>Entry state: only active entries count in balances.</summary>
public enum TransactionStatus : short
{
    Active = 1,
    Cancelled = 2,
}
