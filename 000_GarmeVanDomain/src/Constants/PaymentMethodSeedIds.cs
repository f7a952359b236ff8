namespace GarmeVan.Domain.Constants;

/// <summary>
/// Fixed ids of the four system payment methods (Nakit, Havale/EFT, Kredi Kartı, Diğer). The seed
/// rows of the database, the legacy codes 1..4 and the sync server all use these ids.
/// </summary>
public static class PaymentMethodSeedIds
{
    public static readonly Guid Cash = new("6f1c2a10-0000-4000-8000-000000000001");
    public static readonly Guid BankTransfer = new("6f1c2a10-0000-4000-8000-000000000002");
    public static readonly Guid CreditCard = new("6f1c2a10-0000-4000-8000-000000000003");
    public static readonly Guid Other = new("6f1c2a10-0000-4000-8000-000000000004");
}
