using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Infrastructure.Services;

public static partial class CascadeRules
{
    /// <summary>
    /// True when the customer's opening-balance fields ask for an opening entry: a positive amount
    /// with a Debt or Credit direction. The entry type follows the direction.
    /// </summary>
    public static bool WantsOpening(Customer c, out decimal amount, out TransactionType type)
    {
        amount = c.OpeningBalance;
        type = c.OpeningBalanceType == OpeningBalanceType.Credit
            ? TransactionType.OpeningCredit
            : TransactionType.OpeningDebt;
        return c.OpeningBalance > 0 && c.OpeningBalanceType != OpeningBalanceType.None;
    }
}
