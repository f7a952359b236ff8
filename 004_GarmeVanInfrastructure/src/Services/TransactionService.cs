/*
 * Manages account transactions: creating them with a generated number, editing amount and
 * description, cancelling them and listing or counting them with optional filters. Create and
 * cancel each run inside an explicit database transaction around a single SaveChanges, so that on
 * any exception nothing is committed before the exception is rethrown. Cancelling an
 * opening-balance entry also realigns the customer's opening field from the remaining active
 * opening entries, in the same commit. Paging and counting share one query builder, so a page and
 * its total apply identical filters.
 */
using Microsoft.EntityFrameworkCore;
using GarmeVan.Application.Services;
using GarmeVan.Application.Validation;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Infrastructure.Services;

public class TransactionService : ITransactionService
{
    private readonly GarmeVanDbContext _context;

    public TransactionService(GarmeVanDbContext context)
    {
        _context = context;
    }

    public async Task<AccountTransaction?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await _context.AccountTransactions
            .Include(t => t.Customer)
            .Include(t => t.CreatedByUser)
            .Include(t => t.CancelledByUser)
            .Include(t => t.PaymentMethod)
            .FirstOrDefaultAsync(t => t.Id == id, cancellationToken);
    }

    public async Task<AccountTransaction> CreateTransactionAsync(AccountTransaction transaction, CancellationToken cancellationToken = default)
    {
        ValidateTransactionText(transaction.Description, transaction.ReferenceNumber);

        // Yeni işlem her zaman geçerli ve iptal edilmemiş başlar; iptal alanları
        // yalnızca CancelTransactionAsync ile anlamlı hale gelir.
        transaction.Status = TransactionStatus.Active;
        transaction.CancelledAt = null;

        // The predicate answers true for every property except TransactionNumber while that number
        // is still blank, because a blank number is generated later, inside the database
        // transaction.
        SyncFieldRules.EnsureValid(transaction,
            property => property != nameof(AccountTransaction.TransactionNumber) || !string.IsNullOrWhiteSpace(transaction.TransactionNumber));

        // The number generation and the insert share this transaction, so they are committed or
        // rolled back together.
        using var dbTransaction = await _context.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            // 1. ID oluştur
            if (transaction.Id == Guid.Empty)
            {
                transaction.Id = Guid.NewGuid();
            }

            // 2. İşlem Numarası oluştur
            if (string.IsNullOrWhiteSpace(transaction.TransactionNumber))
            {
                // Only blank numbers are generated; a caller-supplied number is kept as given.
                transaction.TransactionNumber = await GenerateNextTransactionNumberAsync(cancellationToken);
            }

            // 3. Sistem alanlarını doldur
            transaction.CreatedAt = DateTimeOffset.UtcNow;

            _context.AccountTransactions.Add(transaction);
            await _context.SaveChangesAsync(cancellationToken);

            await dbTransaction.CommitAsync(cancellationToken);
            return transaction;
        }
        catch
        {
            // Rolls back so a failed insert leaves no partial state, then rethrows the original
            // exception unchanged.
            await dbTransaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Mevcut bir cari hareketini tutar ve açıklamasıyla günceller. Tür, ödeme
    /// yöntemi ve referans bilgisi korunur.
    /// </summary>
    public async Task<AccountTransaction> UpdateTransactionAsync(Guid transactionId, decimal amount, string description, CancellationToken cancellationToken = default)
    {
        // Rounded before validation so the value checked is the value stored, for example 12.345
        // becomes 12.35 and -12.345 becomes -12.35.
        amount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        SyncFieldRules.EnsureMoney("amount", "Tutar", amount, 0.01m, true);
        ValidateTransactionText(description, referenceNumber: null);

        // Loaded with tracking, so the changed fields below are written by the SaveChangesAsync at
        // the end without an explicit Update call.
        var transaction = await _context.AccountTransactions.FirstOrDefaultAsync(t => t.Id == transactionId, cancellationToken)
            ?? throw new InvalidOperationException("İşlem bulunamadı.");

        // Yalnızca geçerli bir hareket düzenlenebilir.
        if (transaction.Status != TransactionStatus.Active)
        {
            throw new InvalidOperationException("İptal edilmiş bir işlem düzenlenemez.");
        }

        // Açılış bakiyesi hareketi buradan düzenlenemez; müşteri bilgileri
        // ekranından değiştirilmelidir.
        if (transaction.TransactionType is TransactionType.OpeningDebt or TransactionType.OpeningCredit)
        {
            throw new InvalidOperationException("Açılış bakiyesi müşteri bilgileri ekranından değiştirilmelidir.");
        }

        transaction.Amount = amount;
        transaction.Description = string.IsNullOrWhiteSpace(description) ? transaction.Description : description.Trim();
        transaction.Modified = DateTimeOffset.UtcNow;

        await _context.SaveChangesAsync(cancellationToken);
        return transaction;
    }

    public async Task CancelTransactionAsync(Guid transactionId, string reason, Guid userId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new ArgumentException("İptal gerekçesi zorunludur.", nameof(reason));
        }
        // The reason is validated in its trimmed form and stored trimmed, so surrounding spaces
        // never count against the length limit.
        SyncFieldRules.EnsureText("cancellationReason", "İptal gerekçesi", reason.Trim(), SyncFieldRules.CancellationReasonMax);
        reason = reason.Trim();

        using var dbTransaction = await _context.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            var tx = await _context.AccountTransactions
                .FirstOrDefaultAsync(t => t.Id == transactionId, cancellationToken);

            if (tx is null)
            {
                throw new InvalidOperationException("İşlem bulunamadı.");
            }

            // A second cancellation is rejected, so the original cancellation time, user and
            // reason are never overwritten.
            if (tx.Status == TransactionStatus.Cancelled)
            {
                throw new InvalidOperationException("Bu işlem zaten iptal edilmiş.");
            }

            tx.Status = TransactionStatus.Cancelled;
            tx.CancellationReason = reason;
            tx.CancelledAt = DateTimeOffset.UtcNow;
            tx.CancelledByUserId = userId;
            tx.Modified = DateTimeOffset.UtcNow;

            if (CascadeRules.IsOpening(tx))
            {
                // Açılış bakiyesi hareketi iptal edildiğinde müşterinin açılış alanı
                // kalan geçerli açılış hareketlerine göre hizalanır.
                var customer = await _context.Customers.FirstOrDefaultAsync(c => c.Id == tx.CustomerId, cancellationToken);
                if (customer is not null)
                {
                    // The current entry is excluded by Id because its Cancelled status is only in
                    // memory and not yet saved, so the database would still report it as Active.
                    var others = await _context.AccountTransactions
                        .Where(t => t.CustomerId == customer.Id && t.Id != tx.Id
                                    && t.Status == TransactionStatus.Active
                                    && (t.TransactionType == TransactionType.OpeningDebt
                                        || t.TransactionType == TransactionType.OpeningCredit))
                        .ToListAsync(cancellationToken);
                    // If the customer row is not found, this alignment is skipped and only the
                    // transaction itself is cancelled.
                    CascadeRules.AlignOpeningFieldToMovements(customer, others);
                }
            }

            // One save writes both the cancelled transaction and any customer change, and the
            // commit makes them visible together.
            await _context.SaveChangesAsync(cancellationToken);
            await dbTransaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await dbTransaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Açıklama ve referans metinleri için zorunluluk ve boyut sınırı uygular.
    /// </summary>
    private static void ValidateTransactionText(string description, string? referenceNumber)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            throw new ArgumentException("Açıklama alanı zorunludur.", nameof(description));
        }

        SyncFieldRules.EnsureText("description", "Açıklama", description.Trim(), SyncFieldRules.TransactionDescriptionMax);
        SyncFieldRules.EnsureText("referenceNumber", "Belge/Referans No", referenceNumber?.Trim(), SyncFieldRules.ReferenceNumberMax);
    }

    public async Task<List<AccountTransaction>> GetPagedTransactionsAsync(int pageIndex, int pageSize,
        Guid? customerId = null, short? type = null, Guid? paymentMethod = null, short? status = null,
        DateTimeOffset? startDate = null, DateTimeOffset? endDate = null, string? searchTerm = null,
        CancellationToken cancellationToken = default)
    {
        var query = BuildTransactionsQuery(customerId, type, paymentMethod, status, startDate, endDate, searchTerm);

        // Newest transactions come first; CreatedAt breaks ties between entries on the same date
        // so the page order stays stable. pageIndex is zero-based, so with pageIndex 2 and
        // pageSize 20 the query skips 40 rows and returns rows 41 to 60.
        return await query
            .OrderByDescending(t => t.TransactionDate)
            .ThenByDescending(t => t.CreatedAt)
            .Skip(pageIndex * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken);
    }

    public async Task<int> GetTransactionsCountAsync(Guid? customerId = null, short? type = null, Guid? paymentMethod = null, short? status = null,
        DateTimeOffset? startDate = null, DateTimeOffset? endDate = null, string? searchTerm = null,
        CancellationToken cancellationToken = default)
    {
        // Uses the same builder as the paged list so the total matches the filtered rows and not
        // the whole table.
        var query = BuildTransactionsQuery(customerId, type, paymentMethod, status, startDate, endDate, searchTerm);
        return await query.CountAsync(cancellationToken);
    }

    public Task<string> GenerateNextTransactionNumberAsync(CancellationToken cancellationToken = default)
    {
        // A new generator is created on each call over this service's context, so it takes part in
        // any database transaction already open on that context.
        return new DocumentNumberGenerator(_context).NextTransactionNumberAsync(ct: cancellationToken);
    }

    public Task<List<AccountTransaction>> GetOverdueTransactionsAsync(CancellationToken cancellationToken = default)
    {
        return OverdueFilterHelper.GetOverdueDebtTransactionsAsync(_context, cancellationToken);
    }

    private IQueryable<AccountTransaction> BuildTransactionsQuery(Guid? customerId = null, short? type = null,
        Guid? paymentMethod = null, short? status = null,
        DateTimeOffset? startDate = null, DateTimeOffset? endDate = null, string? searchTerm = null)
    {
        var query = _context.AccountTransactions
            .AsNoTracking()
            .Include(t => t.Customer)
            .Include(t => t.CreatedByUser)
            .Include(t => t.PaymentMethod)
            // The list drops the entries of a deleted customer with the customer (its soft-delete
            // filter on the Include); the count drops them too.
            .Where(t => t.Customer != null)
            .AsQueryable();

        if (customerId.HasValue)
        {
            query = query.Where(t => t.CustomerId == customerId.Value);
        }

        if (type.HasValue)
        {
            // Type and status arrive as raw short values and are compared against the enum cast to
            // short.
            query = query.Where(t => (short)t.TransactionType == type.Value);
        }

        if (paymentMethod.HasValue)
        {
            query = query.Where(t => t.PaymentMethodId == paymentMethod.Value);
        }

        if (status.HasValue)
        {
            query = query.Where(t => (short)t.Status == status.Value);
        }

        if (startDate.HasValue)
        {
            // Both date bounds are inclusive; either may be omitted, which leaves that side of the
            // range open.
            query = query.Where(t => t.TransactionDate >= startDate.Value);
        }

        if (endDate.HasValue)
        {
            query = query.Where(t => t.TransactionDate <= endDate.Value);
        }

        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            // The term is copied to a local so the query captures a plain string value. A match in
            // the transaction number, description, customer name or a non-null reference number is
            // enough.
            var term = searchTerm;
            query = query.Where(t => t.TransactionNumber.Contains(term) ||
                                     t.Description.Contains(term) ||
                                     t.Customer.FullName.Contains(term) ||
                                     (t.ReferenceNumber != null && t.ReferenceNumber.Contains(term)));
        }

        return query;
    }
}
