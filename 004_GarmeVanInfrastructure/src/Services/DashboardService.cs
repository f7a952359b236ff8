/*
 * Builds the dashboard figures from the EF Core context: a metrics snapshot and a day-by-day debt
 * and collection trend. GetMetricsAsync loads every customer with a signed balance (opening
 * balance plus active non-opening transactions, debts positive and collections negative). It
 * reuses that in-memory list for the receivable total, active count, overdue count and top
 * debtors, while today's sums, the month's collections and recent transactions are separate
 * queries. GetTrendAsync loads active transactions from a start day, groups them by local calendar
 * day and emits one point per day. The queries are awaited one after another, as a single
 * DbContext does not allow concurrent operations.
 */
using Microsoft.EntityFrameworkCore;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Infrastructure.Services;

public class DashboardService : IDashboardService
{
    /// <summary>
    /// The context is injected and used by both methods; nothing else is kept between calls.
    /// </summary>
    private readonly GarmeVanDbContext _context;
    public DashboardService(GarmeVanDbContext context) => _context = context;

    public async Task<DashboardMetricsDto> GetMetricsAsync(CancellationToken cancellationToken = default)
    {
        var today = DateTime.Today;
        // AccountTransaction.TransactionDate is DateTimeOffset (UTC-normalised). Compute day boundaries
        // in the local timezone then convert to UTC so SQLite comparisons line up.
        var startOfToday = new DateTimeOffset(today.Date, DateTimeOffset.Now.Offset).ToUniversalTime();
        // End of day is one tick before the next midnight, so the inclusive <= filters below cover
        // exactly one local day. With a +03:00 offset, local midnight becomes 21:00 UTC of the
        // previous day and the range ends one tick before 21:00 UTC on the current day.
        var endOfToday = startOfToday.AddDays(1).AddTicks(-1);
        // Same conversion for the first of the current month at local midnight.
        var startOfMonth = new DateTimeOffset(new DateTime(today.Year, today.Month, 1), DateTimeOffset.Now.Offset).ToUniversalTime();
        // AddMonths on the local value keeps day 1 at local midnight, so the month end follows the month
        // length, e.g. 1 Feb to one tick before 1 Mar.
        var endOfMonth = startOfMonth.ToOffset(DateTimeOffset.Now.Offset).AddMonths(1).ToUniversalTime().AddTicks(-1);

        // Per-customer balance server-side. Net-zero criterion is "balance > 0"
        // (i.e. customers owing money) — credits don't count toward receivable.
        var customers = await _context.Customers
            .AsNoTracking()
            .Select(c => new
            {
                c.Id,
                c.IsActive,
                c.CustomerCode,
                c.FullName,
                c.Phone,
                Opening = c.OpeningBalanceType == OpeningBalanceType.Debt ? c.OpeningBalance
                        : c.OpeningBalanceType == OpeningBalanceType.Credit ? -c.OpeningBalance
                        : 0m,
                TxSum = c.Transactions
                    .Where(t => t.Status == TransactionStatus.Active
                             && t.TransactionType != TransactionType.OpeningDebt
                             && t.TransactionType != TransactionType.OpeningCredit)
                    .Sum(t =>
                        t.TransactionType == TransactionType.Borc || t.TransactionType == TransactionType.BorcDuzeltme
                            ? t.Amount
                            : (t.TransactionType == TransactionType.Tahsilat || t.TransactionType == TransactionType.AlacakDuzeltme
                                ? -t.Amount
                                : 0m))
            })
            .ToListAsync(cancellationToken);

        // For example, an opening debt of 100, a Borc of 50 and a Tahsilat of 30 give 120, while
        // an opening credit of 100 plus a Borc of 50 gives -50.
        var balances = customers.Select(x => x.Opening + x.TxSum);
        // Customers with zero or negative balances add nothing, and inactive customers still count
        // here.
        var totalReceivable = balances.Where(b => b > 0m).Sum();

        // Counted from the same list, so this needs no extra query.
        var activeCustomersCount = customers.Count(x => x.IsActive);

        // Today's debt includes both Borc and BorcDuzeltme. Today's and the month's payments below
        // count only Tahsilat, so AlacakDuzeltme does not appear in them.
        var todayDebt = await _context.AccountTransactions
            .AsNoTracking()
            .Where(t => t.Status == TransactionStatus.Active
                     && (t.TransactionType == TransactionType.Borc || t.TransactionType == TransactionType.BorcDuzeltme)
                     && t.TransactionDate >= startOfToday
                     && t.TransactionDate <= endOfToday)
            .SumAsync(t => t.Amount, cancellationToken);

        var todayPayment = await _context.AccountTransactions
            .AsNoTracking()
            .Where(t => t.Status == TransactionStatus.Active
                     && t.TransactionType == TransactionType.Tahsilat
                     && t.TransactionDate >= startOfToday
                     && t.TransactionDate <= endOfToday)
            .SumAsync(t => t.Amount, cancellationToken);

        // Uses the month range computed above with the same inclusive bounds as the daily sums.
        var monthPayment = await _context.AccountTransactions
            .AsNoTracking()
            .Where(t => t.Status == TransactionStatus.Active
                     && t.TransactionType == TransactionType.Tahsilat
                     && t.TransactionDate >= startOfMonth
                     && t.TransactionDate <= endOfMonth)
            .SumAsync(t => t.Amount, cancellationToken);

        // Overdue: any active debt with DueDate < today.
        // Pull the customer ids that have at least one overdue transaction, then
        // cross-reference against the per-customer balances already computed.
        var todayDateOnly = DateOnly.FromDateTime(today);
        // Only plain Borc rows with a due date before today mark a customer as overdue, and
        // Distinct leaves one id per customer.
        var overdueCustomerIds = await _context.AccountTransactions
            .AsNoTracking()
            .Where(t => t.Status == TransactionStatus.Active
                     && t.TransactionType == TransactionType.Borc
                     && t.DueDate != null
                     && t.DueDate < todayDateOnly)
            .Select(t => t.CustomerId)
            .Distinct()
            .ToListAsync(cancellationToken);

        // A customer with an overdue row but a balance of zero or less is not counted, because
        // later collections or credits have covered the debt.
        var overdueCustomersCount = customers
            .Count(x => overdueCustomerIds.Contains(x.Id) && (x.Opening + x.TxSum) > 0m);

        // This list is not filtered by status or type, so cancelled and opening rows can appear.
        // Include loads each row's Customer, and CreatedAt breaks ties between equal transaction
        // dates.
        var recentTransactions = await _context.AccountTransactions
            .AsNoTracking()
            .Include(t => t.Customer)
            .OrderByDescending(t => t.TransactionDate)
            .ThenByDescending(t => t.CreatedAt)
            .Take(10)
            .ToListAsync(cancellationToken);

        // Top 10 debtors — ranked by current balance, which means we need to do
        // this client-side after the per-customer sum is available.
        var topDebtors = customers
            .Select(x => new CustomerDebtDto
            {
                Id = x.Id,
                Code = x.CustomerCode,
                Name = x.FullName,
                Phone = x.Phone,
                Balance = x.Opening + x.TxSum,
            })
            .Where(x => x.Balance > 0m)
            .OrderByDescending(x => x.Balance)
            .Take(10)
            .ToList();

        // All figures come from the customer list and the queries above; nothing is cached.
        return new DashboardMetricsDto
        {
            TotalReceivable = totalReceivable,
            ActiveCustomersCount = activeCustomersCount,
            TodayDebt = todayDebt,
            TodayPayment = todayPayment,
            OverdueCustomersCount = overdueCustomersCount,
            MonthPayment = monthPayment,
            RecentTransactions = recentTransactions,
            TopDebtors = topDebtors,
        };
    }

    /// <summary>
    /// The range includes today, so days = 30 covers today and the previous 29 days, and days = 1
    /// covers only today. With days of 0 or less the start day falls after today, and the loop
    /// returns an empty list.
    /// </summary>
    public async Task<List<DashboardTrendPoint>> GetTrendAsync(int days = 30, CancellationToken cancellationToken = default)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var startDate = today.AddDays(-(days - 1));
        // The start is local midnight with the current local offset, matching the local-day
        // grouping below.
        var startDateTime = new DateTimeOffset(startDate.ToDateTime(TimeOnly.MinValue), DateTimeOffset.Now.Offset);

        var transactions = await _context.AccountTransactions
            .AsNoTracking()
            .Where(t => t.Status == TransactionStatus.Active
                     && t.TransactionDate >= startDateTime
                     && (t.TransactionType == TransactionType.Borc
                      || t.TransactionType == TransactionType.BorcDuzeltme
                      || t.TransactionType == TransactionType.Tahsilat
                      || t.TransactionType == TransactionType.AlacakDuzeltme))
            .Select(t => new { t.TransactionType, t.TransactionDate, t.Amount })
            .ToListAsync(cancellationToken);

        // Each transaction is placed on the local calendar day of its timestamp, so a late UTC
        // time can land on the next local day. AlacakDuzeltme counts as collection here, unlike in
        // the payment totals of GetMetricsAsync.
        var grouped = transactions
            .GroupBy(t => DateOnly.FromDateTime(t.TransactionDate.LocalDateTime.Date))
            .ToDictionary(
                g => g.Key,
                g => new
                {
                    Debt = g.Where(x => x.TransactionType == TransactionType.Borc || x.TransactionType == TransactionType.BorcDuzeltme).Sum(x => x.Amount),
                    Collection = g.Where(x => x.TransactionType == TransactionType.Tahsilat || x.TransactionType == TransactionType.AlacakDuzeltme).Sum(x => x.Amount)
                });

        var result = new List<DashboardTrendPoint>();
        // Walks every day in the range so that days without transactions still produce a point.
        for (var d = startDate; d <= today; d = d.AddDays(1))
        {
            // On a missing day totals stays null, so the null-conditional reads below yield zero
            // for both amounts.
            grouped.TryGetValue(d, out var totals);
            result.Add(new DashboardTrendPoint(d, totals?.Debt ?? 0m, totals?.Collection ?? 0m));
        }

        return result;
    }
}
