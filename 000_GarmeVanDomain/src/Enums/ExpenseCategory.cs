namespace GarmeVan.Domain.Enums;

/// <summary>Expense categories (Kira, Faturalar, Maaş, Malzeme, Vergi, Diğer).</summary>
public enum ExpenseCategory : short
{
    Rent = 1,
    Utilities = 2,
    Salary = 3,
    Supplies = 4,
    Taxes = 5,
    Other = 6,
}
