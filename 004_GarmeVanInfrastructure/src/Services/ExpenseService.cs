/*
 * Lists, reads, creates, edits, soft-deletes and totals expenses through GarmeVanDbContext. Every
 * write ends in SaveChangesAsync, where the context's stamping also marks the row to be pushed to
 * sync. Reads use AsNoTracking, so an expense they return is a detached copy; changes to it are
 * saved only by passing it to UpdateAsync.
 */
using Microsoft.EntityFrameworkCore;
using GarmeVan.Application.Common;
using GarmeVan.Application.Services;
using GarmeVan.Application.Validation;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Infrastructure.Services;

public class ExpenseService : IExpenseService
{
    private readonly GarmeVanDbContext _context;

    public ExpenseService(GarmeVanDbContext context)
    {
        _context = context;
    }

    // ─── Liste ───

    public async Task<List<Expense>> GetAsync(DateTimeOffset? from = null, DateTimeOffset? to = null,
        ExpenseCategory? category = null, CancellationToken cancellationToken = default)
    {
        // Deleted rows are never listed; both date bounds are inclusive.
        var query = _context.Expenses
            .AsNoTracking()
            .Where(e => e.RowStatus == RowStatus.Active);

        // Each bound adds its own Where, so any null bound leaves that side open; with all three
        // null every live expense is returned.
        if (from.HasValue)
            query = query.Where(e => e.ExpenseDate >= from.Value);
        if (to.HasValue)
            query = query.Where(e => e.ExpenseDate <= to.Value);
        if (category.HasValue)
            query = query.Where(e => e.Category == category.Value);

        // Newest expense day first.
        return await query.OrderByDescending(e => e.ExpenseDate).ToListAsync(cancellationToken);
    }

    /// <summary>Silinmiş ya da bulunamayan masraf için null döner; çağıran bunu denetler.</summary>
    public async Task<Expense> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // The row is not tracked, so it can be edited and handed to UpdateAsync without clashing
        // with this context's tracker.
        return await _context.Expenses
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == id && e.RowStatus == RowStatus.Active, cancellationToken);
    }

    // ─── CRUD ───

    public async Task<Expense> CreateAsync(Expense expense, CancellationToken cancellationToken = default)
    {
        // A caller-chosen id is kept; only Guid.Empty gets a fresh one.
        if (expense.Id == Guid.Empty)
            expense.Id = Guid.NewGuid();

        // Blank text is stored as null, as the editor sends the trimmed description.
        if (string.IsNullOrWhiteSpace(expense.Description))
            expense.Description = null;

        // Runs after the blank-to-null step, so a whitespace-only description is never checked
        // against its length limit.
        SyncFieldRules.EnsureValid(expense);

        // Set here, so the context's fill-in for an unset CreatedAt does nothing for this row.
        expense.CreatedAt = DateTimeOffset.UtcNow;
        _context.Expenses.Add(expense);
        await _context.SaveChangesAsync(cancellationToken);
        return expense;
    }

    public async Task UpdateAsync(Expense edited, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(edited.Description))
            edited.Description = null;

        var change = await EditedRecord.TrackEditAsync(_context, edited, cancellationToken);
        EditedRecord.EnsureChangedFieldsValid(change);

        // The row saved is change.Entity, not the edited argument.
        change.Entity.Modified = DateTimeOffset.UtcNow;
        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>Masraf silinmiş olarak işaretlenir (satır kalır).</summary>
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // No RowStatus test here, but the context's query filter hides deleted rows, so deleting
        // an expense twice throws on the second call.
        var expense = await _context.Expenses.FirstOrDefaultAsync(e => e.Id == id, cancellationToken)
                      ?? throw new InvalidOperationException("Masraf bulunamadı.");

        var now = DateTimeOffset.UtcNow;
        // The row stays in the table; saving it as Modified marks it to push, so the deletion
        // reaches sync.
        expense.RowStatus = RowStatus.Deleted;
        expense.DeletedAt = now;
        expense.Modified = now;
        await _context.SaveChangesAsync(cancellationToken);
    }

    // ─── Özet ───

    /// <summary>
    /// Totals over all active expenses; the current month is the Istanbul calendar month, the
    /// same calendar the editor stores expense days in.
    /// </summary>
    public async Task<ExpenseSummary> GetSummaryAsync(CancellationToken cancellationToken = default)
    {
        // Only three columns are loaded, and all totals are worked out in memory from this one
        // list.
        var rows = await _context.Expenses
            .AsNoTracking()
            .Where(e => e.RowStatus == RowStatus.Active)
            .Select(e => new { e.Category, e.Amount, e.ExpenseDate })
            .ToListAsync(cancellationToken);

        var today = IstanbulTime.Today();
        // A row counts only when both year and month match today's, so the same month of the
        // previous year is left out.
        var currentMonth = rows
            .Where(r => IstanbulTime.DayOf(r.ExpenseDate) is var d && d.Year == today.Year && d.Month == today.Month)
            .Sum(r => r.Amount);

        // A category without live expenses has no key, rather than a zero entry.
        var byCategory = rows
            .GroupBy(r => r.Category)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.Amount));

        // With no live expenses, both totals are 0 and the dictionary is empty.
        return new ExpenseSummary(rows.Sum(r => r.Amount), currentMonth, byCategory);
    }
}
