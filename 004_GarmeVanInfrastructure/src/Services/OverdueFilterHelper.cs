using Microsoft.EntityFrameworkCore;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Infrastructure.Services;

/// <summary>
/// "Vadesi geçmiş borca sahip" filtresi:
/// DueDate var, TxType=Borç, işlem onaylı, bugün DueDate'i geçmiş ve
/// müşterinin TOPLAM bakiyesi (açılış + onaylı işlemler) HÂLÂ borçlu.
/// </summary>
internal static class OverdueFilterHelper
{
    /// <summary>
    /// Returns posted debt entries whose due date has passed, ordered by due date, keeping only
    /// those of customers whose total balance is still above zero.
    /// </summary>
    public static async Task<List<AccountTransaction>> GetOverdueDebtTransactionsAsync(
        GarmeVanDbContext context,
        CancellationToken cancellationToken)
    {
        // Local date is used, so an entry due today is not yet overdue; it qualifies only from the
        // next day.
        var today = DateOnly.FromDateTime(DateTime.Today);

        // Vadesi geçmiş, onaylı borç hareketleri (aday liste).
        var candidates = await context.AccountTransactions
            .AsNoTracking()
            .Include(t => t.Customer)
            .Where(t => t.Status == TransactionStatus.Active
                && t.TransactionType == TransactionType.Borc
                && t.DueDate != null
                && t.DueDate < today)
            .OrderBy(t => t.DueDate)
            .ToListAsync(cancellationToken);

        // With no candidates there are no customers to check, so the second query is skipped.
        if (candidates.Count == 0) return candidates;

        // Adaylardaki her müşterinin toplam bakiyesini (açılış + işlemler)
        // hesapla — yalnızca onaylı işlemler, iki tür hariç —
        // ve hâlâ borçlu olanları ayır: `Opening + TxSum > 0` borçludur.
        var customerIds = candidates
            .Select(t => t.CustomerId)
            .Distinct()
            .ToList();

        // Balance is computed in one query per batch: a debt opening counts positive and a credit
        // opening negative. Posted debt and automatic entries add, collection and credit entries
        // subtract, and the two excluded types never count.
        var customers = await context.Customers
            .AsNoTracking()
            .Where(c => customerIds.Contains(c.Id))
            .Select(c => new
            {
                c.Id,
                Opening = c.OpeningBalanceType == OpeningBalanceType.Debt
                    ? c.OpeningBalance
                    : c.OpeningBalanceType == OpeningBalanceType.Credit
                        ? -c.OpeningBalance
                        : 0m,
                TxSum = c.Transactions
                    .Where(t => t.Status == TransactionStatus.Active
                             && t.TransactionType != TransactionType.OpeningDebt
                             && t.TransactionType != TransactionType.OpeningCredit)
                    .Sum(t => t.TransactionType == TransactionType.Borc || t.TransactionType == TransactionType.BorcDuzeltme
                        ? t.Amount
                        : (t.TransactionType == TransactionType.Tahsilat || t.TransactionType == TransactionType.AlacakDuzeltme)
                            ? -t.Amount
                            : 0m)
            })
            .ToListAsync(cancellationToken);

        // Only a strictly positive balance counts as owed; a balance of exactly zero drops the
        // customer's entries.
        var indebtedIds = customers
            .Where(x => x.Opening + x.TxSum > 0)
            .Select(x => x.Id)
            .ToHashSet();

        // Filtering in memory keeps the due-date order of the candidates.
        return candidates.Where(t => indebtedIds.Contains(t.CustomerId)).ToList();
    }
}
