/*
 * Constants for ten entity names, plus an ordered list of all ten and a set of five of them. Order
 * lists each name exactly once but not in declaration order: Expenses comes after Installments.
 */
namespace GarmeVan.Sync.Orchestration.V2;

public static class SyncEntityNames
{
    public const string Customers = "customers";
    public const string CustomerTags = "customerTags";
    public const string Products = "products";
    public const string Transactions = "transactions";
    public const string CustomerTagLinks = "customerTagLinks";
    public const string StockMovements = "stockMovements";
    public const string Expenses = "expenses";
    public const string InstallmentPlans = "installmentPlans";
    public const string Installments = "installments";
    public const string NotificationLogs = "notificationLogs";

    /// <summary>
    /// Every constant appears here once; the sequence differs from declaration order.
    /// </summary>
    public static readonly IReadOnlyList<string> Order =
    [
        Customers,
        CustomerTags,
        Products,
        Transactions,
        CustomerTagLinks,
        StockMovements,
        InstallmentPlans,
        Installments,
        Expenses,
        NotificationLogs
    ];

    /// <summary>
    /// A subset of Order, built with the default case-sensitive string comparer.
    /// </summary>
    public static readonly IReadOnlySet<string> LookupEntities =
        new HashSet<string>
        {
            Customers, CustomerTags, Products, Transactions, InstallmentPlans
        };
}
