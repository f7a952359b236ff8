namespace GarmeVan.Domain.Enums;

/// <summary>Direction of a customer's opening balance: Debt adds, Credit subtracts.</summary>
public enum OpeningBalanceType : short
{
    None = 0,
    Debt = 1,
    Credit = 2,
}
