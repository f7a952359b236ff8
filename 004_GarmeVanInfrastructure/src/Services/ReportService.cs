/*
 * Builds read-only customer account reports with EF Core: receivable balances, filtered
 * transaction and payment lists, statement rows, the balance carried into a statement period, and
 * credit-limit risk rows. Every query uses AsNoTracking, so returned entities are detached
 * snapshots. Balances are signed, debt positive and credit negative. The receivables report and
 * the carried balance take the opening amount from the customer's own opening fields and skip
 * OpeningDebt/OpeningCredit transactions. The risk methods instead count those opening-type
 * transactions and ignore the customer fields. GetCustomerRiskAlertsAsync reuses
 * GetCustomerBalancesAsync, so alerts follow the same balance rule.
 */
using Microsoft.EntityFrameworkCore;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Infrastructure.Services;

public class ReportService : IReportService
{
    private readonly GarmeVanDbContext _context;

    public ReportService(GarmeVanDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// The whole balance is computed inside the database projection. Example: opening Debt 100,
    /// active Borc 50 and Tahsilat 30 give 120, and the customer is listed. A Credit opening of 100
    /// with no transactions gives -100, and the customer is dropped by the Balance &gt; 0 filter.
    /// Transaction types outside the four listed add 0, and cancelled rows are excluded.
    /// </summary>
    public async Task<List<CustomerDebtDto>> GetReceivablesReportAsync(CancellationToken ct = default)
    {
        return (await _context.Customers
            .AsNoTracking()
            .Select(c => new CustomerDebtDto
            {
                Id = c.Id,
                Code = c.CustomerCode,
                Name = c.FullName,
                Phone = c.Phone,
                Balance = (c.OpeningBalanceType == OpeningBalanceType.Debt ? c.OpeningBalance : (c.OpeningBalanceType == OpeningBalanceType.Credit ? -c.OpeningBalance : 0))
                        + c.Transactions
                            .Where(t => t.Status == TransactionStatus.Active && t.TransactionType != TransactionType.OpeningDebt && t.TransactionType != TransactionType.OpeningCredit)
                            .Sum(t => (t.TransactionType == TransactionType.Borc || t.TransactionType == TransactionType.BorcDuzeltme) ? t.Amount : ((t.TransactionType == TransactionType.AlacakDuzeltme || t.TransactionType == TransactionType.Tahsilat) ? -t.Amount : 0))
            })
            .Where(c => c.Balance > 0)
            .ToListAsync(ct))
            .OrderByDescending(c => c.Balance)
            .ToList();
    }

    public Task<List<AccountTransaction>> GetOverdueReportAsync(CancellationToken ct = default)
    {
        // Selection and ordering of overdue rows are decided entirely by the helper; this method
        // only passes the context through.
        return OverdueFilterHelper.GetOverdueDebtTransactionsAsync(_context, ct);
    }

    public async Task<List<AccountTransaction>> GetTransactionsReportAsync(Guid? customerId, TransactionType? type, TransactionStatus? status, DateTimeOffset? startDate, DateTimeOffset? endDate, CancellationToken ct = default)
    {
        // Each supplied filter narrows the query with AND, and a null argument leaves that
        // dimension unfiltered. Cancelled rows appear unless a status is given.
        var query = _context.AccountTransactions.AsNoTracking().Include(t => t.Customer).Include(t => t.PaymentMethod).AsQueryable();

        if (customerId.HasValue)
            query = query.Where(t => t.CustomerId == customerId.Value);

        if (type.HasValue)
            query = query.Where(t => t.TransactionType == type.Value);

        if (status.HasValue)
            query = query.Where(t => t.Status == status.Value);

        // Both date bounds are inclusive.
        if (startDate.HasValue)
            query = query.Where(t => t.TransactionDate >= startDate.Value);

        if (endDate.HasValue)
            query = query.Where(t => t.TransactionDate <= endDate.Value);

        // CreatedAt breaks ties between transactions on the same date, which keeps the order
        // stable.
        return await query.OrderBy(t => t.TransactionDate).ThenBy(t => t.CreatedAt).ToListAsync(ct);
    }

    public async Task<List<AccountTransaction>> GetPaymentsReportAsync(Guid? customerId, Guid? paymentMethodId, DateTimeOffset? startDate, DateTimeOffset? endDate, CancellationToken ct = default)
    {
        // Only Tahsilat and AlacakDuzeltme rows count as payments here. There is no status filter,
        // so cancelled payments are returned too.
        var query = _context.AccountTransactions.AsNoTracking()
            .Include(t => t.Customer)
            .Include(t => t.PaymentMethod)
            .Where(t => t.TransactionType == TransactionType.Tahsilat || t.TransactionType == TransactionType.AlacakDuzeltme);

        if (customerId.HasValue)
            query = query.Where(t => t.CustomerId == customerId.Value);

        if (paymentMethodId.HasValue)
            query = query.Where(t => t.PaymentMethodId == paymentMethodId.Value);

        if (startDate.HasValue)
            query = query.Where(t => t.TransactionDate >= startDate.Value);

        if (endDate.HasValue)
            query = query.Where(t => t.TransactionDate <= endDate.Value);

        return await query.OrderBy(t => t.TransactionDate).ThenBy(t => t.CreatedAt).ToListAsync(ct);
    }

    public async Task<List<AccountTransaction>> GetCustomerStatementTransactionsAsync(Guid customerId, DateTimeOffset? startDate, DateTimeOffset? endDate, bool includeCancelled, CancellationToken ct = default)
    {
        // Unlike the other list reports, this one has no Include, so Customer and PaymentMethod
        // are not loaded by this query.
        var query = _context.AccountTransactions.AsNoTracking().Where(t => t.CustomerId == customerId);

        if (!includeCancelled)
            query = query.Where(t => t.Status == TransactionStatus.Active);

        // The inclusive start bound pairs with the strict less-than in
        // GetCustomerDevirBakiyesiAsync, so a transaction on the start instant is counted once: in
        // the period, not in the carried balance.
        if (startDate.HasValue)
            query = query.Where(t => t.TransactionDate >= startDate.Value);

        if (endDate.HasValue)
            query = query.Where(t => t.TransactionDate <= endDate.Value);

        return await query.OrderBy(t => t.TransactionDate).ThenBy(t => t.CreatedAt).ToListAsync(ct);
    }

    /// <summary>
    /// Returns the signed balance before startDate. Example: Credit opening 200, then Borc 500 and
    /// Tahsilat 100 before the start, give -200 + 500 - 100 = 200.
    /// </summary>
    public async Task<decimal> GetCustomerDevirBakiyesiAsync(Guid customerId, DateTimeOffset startDate, CancellationToken ct = default)
    {
        var customer = await _context.Customers
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == customerId, ct);
        // An unknown customer yields 0, the same as a settled account.
        if (customer == null) return 0m;

        decimal balance = customer.OpeningBalanceType switch
        {
            OpeningBalanceType.Debt => customer.OpeningBalance,
            OpeningBalanceType.Credit => -customer.OpeningBalance,
            _ => 0m
        };

        // Matching rows are loaded and summed in memory by the loop below, not aggregated in SQL.
        var previousTransactions = await _context.AccountTransactions
            .AsNoTracking()
            .Where(t => t.CustomerId == customerId
                     && t.Status == TransactionStatus.Active
                     && t.TransactionDate < startDate
                     && t.TransactionType != TransactionType.OpeningDebt
                     && t.TransactionType != TransactionType.OpeningCredit)
            .ToListAsync(ct);

        foreach (var t in previousTransactions)
        {
            if (t.TransactionType == TransactionType.Borc || t.TransactionType == TransactionType.BorcDuzeltme)
                balance += t.Amount;
            else if (t.TransactionType == TransactionType.AlacakDuzeltme || t.TransactionType == TransactionType.Tahsilat)
                balance -= t.Amount;
        }

        return balance;
    }

    public async Task<CustomerRiskRow?> GetCustomerRiskAsync(Guid customerId, CancellationToken ct = default)
    {
        var customer = await _context.Customers
            .AsNoTracking()
            .Where(c => c.Id == customerId)
            .Select(c => new { c.Id, c.CustomerCode, c.FullName, c.CreditLimit })
            .FirstOrDefaultAsync(ct);
        if (customer == null) return null;

        // Grouping on the single customer id gives at most one group. Here the opening types are
        // counted as transactions.
        var balances = await _context.AccountTransactions
            .AsNoTracking()
            .Where(t => t.CustomerId == customerId && t.Status == TransactionStatus.Active)
            .GroupBy(t => t.CustomerId)
            .Select(g => new
            {
                Debit = g.Where(x => x.TransactionType == TransactionType.Borc || x.TransactionType == TransactionType.OpeningDebt || x.TransactionType == TransactionType.BorcDuzeltme).Sum(x => x.Amount),
                Credit = g.Where(x => x.TransactionType == TransactionType.AlacakDuzeltme || x.TransactionType == TransactionType.OpeningCredit || x.TransactionType == TransactionType.Tahsilat).Sum(x => x.Amount)
            })
            .FirstOrDefaultAsync(ct);

        // With no active transactions the group is absent, balances is null, and the balance
        // becomes 0.
        var balance = (balances?.Debit ?? 0m) - (balances?.Credit ?? 0m);
        return new CustomerRiskRow(customer.Id, customer.CustomerCode, customer.FullName, customer.CreditLimit, balance);
    }

    // düşük sayıda DB round-trip ile tüm müşterilerin risk satırları
    public async Task<List<CustomerRiskRow>> GetCustomerBalancesAsync(bool onlyOverLimit = false, CancellationToken ct = default)
    {
        // Two queries are used: one for all customers and one for the per-customer sums, matched
        // in memory.
        var customers = await _context.Customers
            .AsNoTracking()
            .Select(c => new { c.Id, c.CustomerCode, c.FullName, c.CreditLimit })
            .ToListAsync(ct);

        var balances = await _context.AccountTransactions
            .AsNoTracking()
            .Where(t => t.Status == TransactionStatus.Active)
            .GroupBy(t => t.CustomerId)
            .Select(g => new
            {
                CustomerId = g.Key,
                Debit = g.Where(x => x.TransactionType == TransactionType.Borc || x.TransactionType == TransactionType.OpeningDebt || x.TransactionType == TransactionType.BorcDuzeltme).Sum(x => x.Amount),
                Credit = g.Where(x => x.TransactionType == TransactionType.AlacakDuzeltme || x.TransactionType == TransactionType.OpeningCredit || x.TransactionType == TransactionType.Tahsilat).Sum(x => x.Amount)
            })
            .ToDictionaryAsync(x => x.CustomerId, ct);

        var rows = customers
            .Select(c =>
            {
                // Customers with no active transactions have no dictionary entry, so b stays null
                // and their balance is 0.
                balances.TryGetValue(c.Id, out var b);
                var balance = (b?.Debit ?? 0m) - (b?.Credit ?? 0m);
                return new CustomerRiskRow(c.Id, c.CustomerCode, c.FullName, c.CreditLimit, balance);
            });

        // rows is still a deferred in-memory sequence, so this filter and the sort both run over
        // the loaded lists.
        if (onlyOverLimit)
            rows = rows.Where(r => r.IsLimitExceeded);

        return rows.OrderByDescending(r => r.Balance).ToList();
    }

    public async Task<CustomerRiskAlerts> GetCustomerRiskAlertsAsync(CancellationToken ct = default)
    {
        // Loads every customer's row once and derives all three figures from that list.
        var all = await GetCustomerBalancesAsync(onlyOverLimit: false, ct);
        var exceeded = all.Count(r => r.IsLimitExceeded);
        // Counts rows whose usage percentage is above 80. A null percentage does not match the
        // pattern and is not counted.
        var high = all.Count(r => r.LimitUsagePercent is > 80m);
        // Keeps at most five over-limit customers, highest usage first.
        var topOver = all.Where(r => r.IsLimitExceeded).OrderByDescending(r => r.LimitUsagePercent).Take(5).ToList();
        return new CustomerRiskAlerts(exceeded, high, topOver);
    }
}
