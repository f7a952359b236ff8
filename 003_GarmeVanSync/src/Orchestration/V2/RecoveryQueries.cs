using Microsoft.EntityFrameworkCore;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Sync.Orchestration.V2;

// Fresh-install recovery inspection + materialization queries.
// All aggregation runs in the Infrastructure/EF layer; the orchestration layer
// consumes only the typed result records. The whole class is EF-dependent and
// so is exercised by an on-device test, not unit tests (mirrors
// LastSyncRepository's split).
internal static class RecoveryQueries
{
    // Local row counts per user-table, query filters OFF so tombstones count too
    // (budget check is pre-materialize; typically ≤55).
    public static async Task<LocalDataCounts> CountLocalAsync(GarmeVanDbContext db, CancellationToken ct)
    {
        // Each count is awaited in turn because one DbContext cannot run two queries at the same
        // time.
        var customers = await db.Customers.IgnoreQueryFilters().CountAsync(ct);
        var txns = await db.AccountTransactions.IgnoreQueryFilters().CountAsync(ct);
        var products = await db.Products.IgnoreQueryFilters().CountAsync(ct);
        var movements = await db.StockMovements.IgnoreQueryFilters().CountAsync(ct);
        var tags = await db.CustomerTags.IgnoreQueryFilters().CountAsync(ct);
        var links = await db.CustomerTagLinks.IgnoreQueryFilters().CountAsync(ct);
        var plans = await db.InstallmentPlans.IgnoreQueryFilters().CountAsync(ct);
        var installments = await db.Installments.IgnoreQueryFilters().CountAsync(ct);
        var expenses = await db.Expenses.IgnoreQueryFilters().CountAsync(ct);
        return new LocalDataCounts(customers, txns, products, movements, tags, links, plans, installments, expenses);
    }

    // MAX(ServerVersion) across all v3 user-tables, query filters OFF (tombstones
    // carry versions too). Each table contributes 0 when empty, which is the
    // conservative fresh-install cursor base (Placeholder refreshed pre-wire).
    // FS tables (ContractSeriesDefaults/Settings) are server-materialized and
    // synced by the steady pull, so they're excluded here.
    public static async Task<long> LocalMaxServerVersionAsync(GarmeVanDbContext db, CancellationToken ct)
    {
        // Starting at 0 means an empty database returns 0 rather than failing.
        long max = 0;
        // The cast to long? makes MaxAsync return null on an empty table instead of throwing, and
        // ?? 0 turns that null into 0.
        max = Math.Max(max, await db.Customers.IgnoreQueryFilters().MaxAsync(x => (long?)x.ServerVersion, ct) ?? 0);
        max = Math.Max(max, await db.CustomerTags.IgnoreQueryFilters().MaxAsync(x => (long?)x.ServerVersion, ct) ?? 0);
        max = Math.Max(max, await db.Products.IgnoreQueryFilters().MaxAsync(x => (long?)x.ServerVersion, ct) ?? 0);
        max = Math.Max(max, await db.AccountTransactions.IgnoreQueryFilters().MaxAsync(x => (long?)x.ServerVersion, ct) ?? 0);
        max = Math.Max(max, await db.CustomerTagLinks.IgnoreQueryFilters().MaxAsync(x => (long?)x.ServerVersion, ct) ?? 0);
        max = Math.Max(max, await db.StockMovements.IgnoreQueryFilters().MaxAsync(x => (long?)x.ServerVersion, ct) ?? 0);
        max = Math.Max(max, await db.InstallmentPlans.IgnoreQueryFilters().MaxAsync(x => (long?)x.ServerVersion, ct) ?? 0);
        max = Math.Max(max, await db.Installments.IgnoreQueryFilters().MaxAsync(x => (long?)x.ServerVersion, ct) ?? 0);
        max = Math.Max(max, await db.Expenses.IgnoreQueryFilters().MaxAsync(x => (long?)x.ServerVersion, ct) ?? 0);
        // NotificationLogs counts toward the version maximum here, but it is not counted in
        // CountLocalAsync, PendingRowsAsync or LocalWireIdsAsync.
        max = Math.Max(max, await db.NotificationLogs.IgnoreQueryFilters().MaxAsync(x => (long?)x.ServerVersion, ct) ?? 0);
        return max;
    }

    // Rows with SyncDirty == 1 or ServerVersion == null (version filter OFF) — the
    // recovery-decision input (fresh upload would shadow them as duplicates).
    public static async Task<int> PendingRowsAsync(GarmeVanDbContext db, CancellationToken ct)
    {
        // A row counts once even if it is both dirty and unversioned. The total is a sum of rows
        // across tables, not a count of distinct entities.
        var customers = await db.Customers.IgnoreQueryFilters()
            .CountAsync(x => x.SyncDirty || x.ServerVersion == null, ct);
        var tags = await db.CustomerTags.IgnoreQueryFilters()
            .CountAsync(x => x.SyncDirty || x.ServerVersion == null, ct);
        var products = await db.Products.IgnoreQueryFilters()
            .CountAsync(x => x.SyncDirty || x.ServerVersion == null, ct);
        var txns = await db.AccountTransactions.IgnoreQueryFilters()
            .CountAsync(x => x.SyncDirty || x.ServerVersion == null, ct);
        var links = await db.CustomerTagLinks.IgnoreQueryFilters()
            .CountAsync(x => x.SyncDirty || x.ServerVersion == null, ct);
        var movements = await db.StockMovements.IgnoreQueryFilters()
            .CountAsync(x => x.SyncDirty || x.ServerVersion == null, ct);
        var plans = await db.InstallmentPlans.IgnoreQueryFilters()
            .CountAsync(x => x.SyncDirty || x.ServerVersion == null, ct);
        var installments = await db.Installments.IgnoreQueryFilters()
            .CountAsync(x => x.SyncDirty || x.ServerVersion == null, ct);
        var expenses = await db.Expenses.IgnoreQueryFilters()
            .CountAsync(x => x.SyncDirty || x.ServerVersion == null, ct);
        // ContractSeriesDefaults/Settings are FS (server-materialized), no dirty
        // local rows to recover — excluded from the recovery decision.
        return customers + tags + products + txns + links + movements
            + plans + installments + expenses;
    }

    // Per-table local WireId sets (query filters OFF, ALL rows incl. tombstones)
    // for union materialization. Link WireIds are derived via LinkId.For.
    public static async Task<Dictionary<string, List<Guid>>> LocalWireIdsAsync(
        GarmeVanDbContext db, CancellationToken ct)
    {
        var result = new Dictionary<string, List<Guid>>();
        // The dictionary keys are the table names the union materialization expects. Renaming a
        // key breaks that lookup.
        result["customers"] = await db.Customers.IgnoreQueryFilters().Select(x => x.Id).ToListAsync(ct);
        result["transactions"] = await db.AccountTransactions.IgnoreQueryFilters().Select(x => x.Id).ToListAsync(ct);
        result["products"] = await db.Products.IgnoreQueryFilters().Select(x => x.Id).ToListAsync(ct);
        result["stockMovements"] = await db.StockMovements.IgnoreQueryFilters().Select(x => x.Id).ToListAsync(ct);
        result["customerTags"] = await db.CustomerTags.IgnoreQueryFilters().Select(x => x.Id).ToListAsync(ct);
        var links = await db.CustomerTagLinks.IgnoreQueryFilters()
            .Select(x => new { x.CustomerId, x.CustomerTagId })
            .ToListAsync(ct);
        // Links have no Id column of their own, so each WireId is rebuilt from the (CustomerId,
        // CustomerTagId) pair. Two rows with the same pair give the same Guid, and both stay in
        // the list.
        result["customerTagLinks"] = links.Select(l => LinkId.For(l.CustomerId, l.CustomerTagId)).ToList();
        result["installmentPlans"] = await db.InstallmentPlans.IgnoreQueryFilters().Select(x => x.Id).ToListAsync(ct);
        result["installments"] = await db.Installments.IgnoreQueryFilters().Select(x => x.Id).ToListAsync(ct);
        result["expenses"] = await db.Expenses.IgnoreQueryFilters().Select(x => x.Id).ToListAsync(ct);
        // ContractSeries/Settings are FS (server-materialized), not part of the
        // local wireMaps union (server is canonical; pull refreshes them).
        return result;
    }

    // LocalBalances: customerId → balance computed locally EXACTLY like
    // CustomerBalanceService — start from OpeningBalance per OpeningBalanceType,
    // add Sale+Payment (+) and Return+Write-off (−) over Status == Completed.
    public static async Task<Dictionary<Guid, decimal>> LocalBalancesAsync(
        GarmeVanDbContext db, CancellationToken ct)
    {
        var customers = await db.Customers.IgnoreQueryFilters().AsNoTracking()
            .Select(c => new { c.Id, c.OpeningBalance, c.OpeningBalanceType })
            .ToListAsync(ct);
        // Query filters are off, so the RowStatus check here is what leaves out non-Active
        // rows. Customers are not filtered this way, so every customer row gets an entry.
        var transactions = await db.AccountTransactions.IgnoreQueryFilters().AsNoTracking()
            .Where(t => t.RowStatus == RowStatus.Active)
            .Select(t => new { t.CustomerId, t.TransactionType, t.Status, t.Amount })
            .ToListAsync(ct);
        // The lookup returns an empty sequence for a customer with no transactions, so that
        // customer's balance is just its opening amount.
        var transactionsByCustomer = transactions.ToLookup(t => t.CustomerId);
        // ToDictionary throws if two customer rows share an Id.
        return customers.ToDictionary(
            c => c.Id,
            c => Balance(
                c.OpeningBalance,
                c.OpeningBalanceType,
                transactionsByCustomer[c.Id].Select(t => (t.TransactionType, t.Status, t.Amount))));
    }

    /// <summary>
    /// This is pure and has no EF dependency. An empty transaction sequence returns the signed
    /// opening balance alone.
    /// </summary>
    public static decimal Balance(
        decimal openingBalance,
        OpeningBalanceType openingType,
        IEnumerable<(TransactionType Type, TransactionStatus Status, decimal Amount)> transactions)
    {
        // A Debt opening keeps its sign and a Credit opening is negated. Any other opening
        // type starts at 0, whatever OpeningBalance holds.
        var balance = openingType switch
        {
            OpeningBalanceType.Debt => openingBalance,
            OpeningBalanceType.Credit => -openingBalance,
            _ => 0m
        };

        foreach (var (type, status, amount) in transactions)
        {
            // Only completed transactions move the balance. A non-completed row of any type adds
            // nothing.
            if (status != TransactionStatus.Active)
                continue;
            // Debts and debt corrections add the amount, while payments and credit corrections
            // subtract it. Any other transaction type adds 0. For example, opening Debt 100, then
            // an active debt of 50 and an active payment of 20, gives 130.
            balance += type switch
            {
                TransactionType.Borc or TransactionType.BorcDuzeltme => amount,
                TransactionType.Tahsilat or TransactionType.AlacakDuzeltme => -amount,
                _ => 0m
            };
        }

        return balance;
    }

    // Case-insensitively-unique code/name collisions BETWEEN tenants (the
    // unique-collision precheck; in-workspace tag-name collisions are impossible,
    // the precheck is a general safety net). Query filters OFF. Counts the number
    // of distinct colliding values.
    public static async Task<int> CrossTenantUniqueClashesAsync(GarmeVanDbContext db, CancellationToken ct)
    {
        // Every code and name column is loaded into memory, and the case-insensitive comparison
        // runs on the client through GeneralCiCollation rather than in SQLite.
        var codes = await db.Customers.IgnoreQueryFilters().Select(x => x.CustomerCode).ToListAsync(ct);
        var txnNumbers = await db.AccountTransactions.IgnoreQueryFilters().Select(x => x.TransactionNumber).ToListAsync(ct);
        var skus = await db.Products.IgnoreQueryFilters().Select(x => x.Sku).ToListAsync(ct);
        // Barcode and Sku are checked as separate sets, so a barcode equal to some SKU is not a
        // clash.
        var barcodes = await db.Products.IgnoreQueryFilters().Select(x => x.Barcode).ToListAsync(ct);
        var tagNames = await db.CustomerTags.IgnoreQueryFilters().Select(x => x.Name).ToListAsync(ct);

        // Each column is counted on its own. The same text appearing in two different columns adds
        // nothing.
        return CountClashes(codes) + CountClashes(txnNumbers) + CountClashes(skus)
            + CountClashes(barcodes) + CountClashes(tagNames);
    }

    /// <summary>
    /// Empty and null values are dropped, then values equal under GeneralCiCollation are grouped,
    /// and each group adds its size minus one. For example, "A1", "a1" and "A1" add 2, and a value
    /// seen once adds 0.
    /// </summary>
    internal static int CountClashes(IEnumerable<string> values) => values
        .Where(v => !string.IsNullOrEmpty(v))
        .GroupBy(v => v, GeneralCiCollation.EqualityComparer)
        .Sum(g => g.Count() - 1);
}
