/*
 * Keeps a customer's opening-balance transactions and its OpeningBalance field in step, and maps
 * an installment's paid amount to a status. DeriveOpeningAsync loads the customer's opening
 * transactions and puts active ones first, then optionally sync-dirty cancelled ones. It hands
 * that list to ApplyOpening, which keeps one record, writes the wanted amount and type onto it and
 * cancels the other active ones. A new transaction is added only when no record is kept and
 * creation is allowed. AlignOpeningFieldToMovements works the other way, writing the field from
 * the movements. No method here saves, so the caller must call SaveChanges.
 */
using Microsoft.EntityFrameworkCore;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Infrastructure.Services;

public static partial class CascadeRules
{
    /// <summary>
    /// Inclusive window used by SameAction; for example, timestamps 1.8 seconds apart count as one
    /// action and 2.1 seconds apart do not.
    /// </summary>
    public static readonly TimeSpan SameActionWindow = TimeSpan.FromSeconds(2);
    public const string CustomerDeletedReason = "Müşteri silindi/pasifleştirildi.";
    public const string OpeningUpdatedReason = "Açılış bakiyesi güncellendi.";

    public static bool IsOpening(AccountTransaction t)
        => t.TransactionType is TransactionType.OpeningDebt or TransactionType.OpeningCredit;

    /// <summary>
    /// Matches only the exact reason text with no cancelling user; Cancel never sets
    /// CancelledByUserId, so a Cancel with CustomerDeletedReason qualifies unless a user id was set
    /// elsewhere.
    /// </summary>
    public static bool IsCustomerDeleteCascade(AccountTransaction t)
        => t.Status == TransactionStatus.Cancelled
            && t.CancellationReason == CustomerDeletedReason
            && t.CancelledByUserId is null;

    /// <summary>
    /// A null on either side gives false; Duration makes the argument order irrelevant.
    /// </summary>
    public static bool SameAction(DateTimeOffset? a, DateTimeOffset? b)
        => a is { } x && b is { } y && (x - y).Duration() <= SameActionWindow;

    /// <summary>
    /// CancelledByUserId is left untouched, which keeps IsCustomerDeleteCascade's null check
    /// meaningful for system cancellations.
    /// </summary>
    public static void Cancel(AccountTransaction t, string reason, DateTimeOffset now)
    {
        t.Status = TransactionStatus.Cancelled;
        t.CancelledAt = now;
        t.CancellationReason = reason;
        t.Modified = now;
    }

    /// <summary>
    /// Also clears CancelledByUserId, so the record stops matching IsCustomerDeleteCascade;
    /// Modified is not changed here.
    /// </summary>
    public static void Uncancel(AccountTransaction t)
    {
        t.Status = TransactionStatus.Active;
        t.CancelledAt = null;
        t.CancellationReason = null;
        t.CancelledByUserId = null;
    }

    /// <summary>Müşterinin mevcut alanlarına göre hangi açılış kaydının tutulacağını
    /// seçer, aktif hale getirir ve diğerlerini "Açılış bakiyesi güncellendi" ile iptal eder.</summary>
    public static AccountTransaction? ApplyOpening(Customer c, IReadOnlyList<AccountTransaction> candidates, DateTimeOffset now)
    {
        // Snapshot taken before any status changes, so a record uncancelled below is never in this
        // list.
        var alreadyActive = candidates
            .Where(t => t.Status == TransactionStatus.Active)
            .ToList();

        // When no opening is wanted, every active candidate is cancelled and null is returned even
        // though records exist.
        if (!WantsOpening(c, out var amount, out var type))
        {
            foreach (var t in alreadyActive)
                Cancel(t, OpeningUpdatedReason, now);
            return null;
        }

        // List order decides: the first active candidate wins, otherwise the first candidate of
        // any status, such as a cancelled one that is then revived.
        var keep = alreadyActive.FirstOrDefault() ?? candidates.FirstOrDefault();
        // An empty candidate list returns null, which lets DeriveOpeningAsync decide whether to
        // create a record.
        if (keep is null)
            return null;

        if (keep.Status != TransactionStatus.Active) Uncancel(keep);
        if (keep.Amount != amount) keep.Amount = amount;
        if (keep.TransactionType != type) keep.TransactionType = type;

        // If the kept record was revived from the cancelled ones, it is absent from alreadyActive
        // and every active record is cancelled; with active A (older) and B, A is kept and B
        // cancelled.
        foreach (var t in alreadyActive.Where(t => !ReferenceEquals(t, keep)))
            Cancel(t, OpeningUpdatedReason, now);

        return keep;
    }

    /// <summary>Bu metodun SaveChanges'i ÇAĞIRMADIĞINA DİKKAT — değişiklikleri çağıran kaydeder.</summary>
    /// <param name="reusePendingCancelled">true ise, henüz senkronize edilmemiş iptal edilmiş açılış kayıtları da yeniden kullanılabilir.</param>
    public static async Task DeriveOpeningAsync(GarmeVanDbContext db, Customer customer, bool reusePendingCancelled, bool allowCreate, CancellationToken ct)
    {
        // IgnoreQueryFilters loads rows the context's global query filters would otherwise hide.
        var movements = await db.AccountTransactions.IgnoreQueryFilters()
            .Where(t => t.CustomerId == customer.Id
                        && (t.TransactionType == TransactionType.OpeningDebt
                            || t.TransactionType == TransactionType.OpeningCredit))
            .ToListAsync(ct);
        var activeFirst = movements.Where(t => t.Status == TransactionStatus.Active)
            .OrderBy(t => t.CreatedAt);
        // When reuse is off, only active records are candidates; otherwise cancelled records still
        // marked SyncDirty follow, newest cancellation first.
        var pendingCancelled = reusePendingCancelled
            ? movements.Where(t => t.Status == TransactionStatus.Cancelled && t.SyncDirty)
            .OrderByDescending(t => t.CancelledAt)
            : Enumerable.Empty<AccountTransaction>();
        var all = activeFirst.Concat(pendingCancelled).ToList();

        // Mevcut açılış kaydı varsa yeniden kullan.
        var now = DateTimeOffset.UtcNow;
        // Null covers both an empty list and "no opening wanted"; the WantsOpening check below
        // tells them apart, so nothing is created in the latter case.
        if (ApplyOpening(customer, all, now) is not null)
            return;

        // Kullanılabilir kayıt yok ve oluşturma izni varsa yeni bir kayıt ekle.
        if (!allowCreate || !WantsOpening(customer, out var amount, out var type))
            return;

        // Takes whichever app user the query returns first; an empty table yields Guid.Empty and
        // the method throws before adding anything.
        var userId = await db.AppUsers.AsNoTracking().Select(u => u.Id).FirstOrDefaultAsync(ct);
        if (userId == Guid.Empty)
            throw new InvalidOperationException("Açılış bakiyesi için geçerli uygulama kullanıcısı bulunamadı.");

        // The record is only added to the context; its date and CreatedAt come from the customer's
        // CreatedAt, so the opening is dated at customer creation.
        db.AccountTransactions.Add(new AccountTransaction
        {
            Id = Guid.NewGuid(),
            CustomerId = customer.Id,
            TransactionNumber = await new DocumentNumberGenerator(db).NextTransactionNumberAsync(ct: ct),
            TransactionType = type,
            TransactionDate = customer.CreatedAt,
            Amount = amount,
            Description = "Açılış Bakiyesi",
            Status = TransactionStatus.Active,
            CreatedByUserId = userId,
            CreatedAt = customer.CreatedAt,
        });
        // SaveChanges çağrılmaz — çağıran kaydeder.
    }

    /// <summary>OpeningBalance alanını hareketlerden TÜRET: aktif opening hareketlerinin
    /// net değeri. True = değer değişti (caller SaveChanges yapmalı).</summary>
    public static bool AlignOpeningFieldToMovements(Customer c, IEnumerable<AccountTransaction> activeOpenings)
    {
        // Only opening types are counted, with debt positive and credit negative; status is not
        // checked, so the caller must pass active records. Debt 500 plus Credit 200 gives net 300,
        // written as Debt 300.
        var net = activeOpenings.Where(IsOpening)
            .Sum(t => t.TransactionType == TransactionType.OpeningCredit ? -t.Amount : t.Amount);
        var amount = Math.Abs(net);
        var type = net > 0 ? OpeningBalanceType.Debt
                 : net < 0 ? OpeningBalanceType.Credit
                 : OpeningBalanceType.None;
        // Signed value of the current field; type None or a balance of zero or below counts as 0,
        // and Credit 150 becomes -150.
        var current = c.OpeningBalanceType == OpeningBalanceType.None || c.OpeningBalance <= 0 ? 0
                    : c.OpeningBalanceType == OpeningBalanceType.Credit ? -c.OpeningBalance : c.OpeningBalance;
        // Compared signed, so a field of Debt 300 against net 300 returns false; a field of type
        // None holding 50 against net 0 also returns false and stays at 50.
        if (current == net) return false;
        if (c.OpeningBalance != amount) c.OpeningBalance = amount;
        if (c.OpeningBalanceType != type) c.OpeningBalanceType = type;
        return true;
    }

    /// <summary>Ödenmiş tutarın taksit statüsüne yansıması.</summary>
    public static InstallmentStatus StatusFromPayment(Installment i)
        => i.PaidAmount <= 0 ? InstallmentStatus.Pending
         : i.PaidAmount >= i.Amount ? InstallmentStatus.Paid
         : InstallmentStatus.PartiallyPaid;
}
