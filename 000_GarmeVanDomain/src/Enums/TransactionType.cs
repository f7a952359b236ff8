namespace GarmeVan.Domain.Enums;

/// <summary>Ledger entry type. 1 and 3 add to the customer's balance, 2 and 4 subtract; 5 and 6 are opening-balance entries (the opening amount itself lives on the customer).</summary>
public enum TransactionType : short
{
    Borc = 1,
    Tahsilat = 2,
    BorcDuzeltme = 3,
    AlacakDuzeltme = 4,
    OpeningDebt = 5,
    OpeningCredit = 6,
}
