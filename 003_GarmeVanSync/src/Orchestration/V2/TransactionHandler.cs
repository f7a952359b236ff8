/*
 * Maps account transactions between the database entity and the V2 sync DTO for the "transactions"
 * wire, and adds transaction rules on top of the base handler: validation, parent references,
 * unique transaction numbers and cascade handling. Before a push, ReconcileBeforePushAsync loads
 * dirty opening movements and cascade-cancelled rows. It holds back those whose customer is still
 * dirty, and otherwise reverts the cascade cancellation and re-derives the opening before saving.
 * After pulled rows are applied, AfterRowsAppliedAsync finds customers whose active opening
 * movement appeared, disappeared or changed, and aligns their opening field to the movements. A
 * clashing transaction number is resolved by renumbering the holder.
 */
using Microsoft.EntityFrameworkCore;
using GarmeVan.Domain.Entities;
using GarmeVan.Application.Validation;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;
using GarmeVan.Infrastructure.Services;
using GarmeVan.Sync.Dtos.V2;

namespace GarmeVan.Sync.Orchestration.V2;

internal sealed class TransactionHandler :
    GuidSyncEntityHandler<AccountTransaction, TransactionV2Dto>
{
    /// <summary>İptal geçişinde değiştirilebilen alanlar.</summary>
    private static readonly IReadOnlySet<string> CancelFields =
        new HashSet<string> { "Status", "CancelledAt", "CancellationReason" };

    /// <summary>
    /// Superset of CancelFields: an opening movement may also have its amount and type changed by a
    /// cascade. CascadeFields picks between the two sets.
    /// </summary>
    private static readonly IReadOnlySet<string> OpeningFields =
        new HashSet<string>(CancelFields) { "Amount", "TransactionType" };

    public override string Wire => "transactions";
    public override bool Pushable => true;

    /// <summary>
    /// Sets only the key and creating user; ReadDto fills every other field afterwards.
    /// CancelStateRule also uses this to build a temporary entity for validation.
    /// </summary>
    protected override AccountTransaction NewEntity(TransactionV2Dto dto) => new()
    {
        Id = dto.Id,
        CreatedByUserId = DefaultUserId,
    };

    protected override void WriteDto(AccountTransaction e, TransactionV2Dto d)
    {
        d.CustomerId = e.CustomerId;
        d.TransactionNumber = e.TransactionNumber;
        d.TransactionType = e.TransactionType;
        d.TransactionDate = e.TransactionDate;
        d.DueDate = e.DueDate;
        d.Amount = e.Amount;
        d.Description = e.Description;
        d.PaymentMethodId = e.PaymentMethodId;
        d.ReferenceNumber = e.ReferenceNumber;
        d.Status = e.Status;
        d.CancelledAt = e.CancelledAt;
        d.CancellationReason = e.CancellationReason;
        d.RelatedTransactionId = e.RelatedTransactionId;
    }

    protected override void ReadDto(TransactionV2Dto d, AccountTransaction e)
    {
        e.CustomerId = d.CustomerId;
        e.TransactionNumber = d.TransactionNumber;
        e.TransactionType = d.TransactionType;
        e.TransactionDate = d.TransactionDate;
        e.DueDate = d.DueDate;
        e.Amount = d.Amount;
        // A null description is stored as an empty string, although Validate already reports a
        // null description as an error.
        e.Description = d.Description ?? string.Empty;
        e.PaymentMethodId = d.PaymentMethodId;
        e.ReferenceNumber = d.ReferenceNumber;
        e.Status = d.Status;
        e.CancelledAt = d.CancelledAt;
        e.CancellationReason = d.CancellationReason;
        e.RelatedTransactionId = d.RelatedTransactionId;
    }

    /// <summary>
    /// The customer is always a parent. The related transaction is one only when the DTO sets it.
    /// Each reference pairs a wire name and id with the DTO field name.
    /// </summary>
    public override IEnumerable<ParentRef> Parents(TransactionV2Dto d)
    {
        yield return new("customers", d.CustomerId, "customerId");
        if (d.RelatedTransactionId is { } r)
        {
            yield return new("transactions", r, "relatedTransactionId");
        }
    }

    public override Guid? PaymentMethodRef(TransactionV2Dto dto) => dto.PaymentMethodId;

    /// <summary>
    /// First yields the earliest non-null result, so checks run in this order: id, description,
    /// field rules, then the cancelled-state rule.
    /// </summary>
    public override (string Field, string Message)? Validate(TransactionV2Dto d) => First(
        Ref("id", d.Id, required: true),
        d.Description is null ? ("description", "Açıklama boş olamaz.") : null,
        FieldRules(d),
        CancelStateRule(d));

    /// <summary>
    /// A cancelled transaction is treated as a tombstone, the same as a deleted one.
    /// </summary>
    protected override bool IsTombstone(TransactionV2Dto dto) =>
        dto.IsDeleted || dto.Status == TransactionStatus.Cancelled;

    private (string Field, string Message)? CancelStateRule(TransactionV2Dto d)
    {
        // Applies only to a cancelled row that is not deleted.
        if (d.IsDeleted || d.Status != TransactionStatus.Cancelled) return null;
        var entity = NewEntity(d);
        ReadDto(d, entity);
        // Runs the shared field rules on the rebuilt entity, limited to the Status and CancelledAt
        // properties.
        var violation = SyncFieldRules.Validate(entity, p => p == "Status" || p == "CancelledAt");
        return violation is null ? null : (violation.Field, violation.Message);
    }

    internal override async Task<HashSet<Guid>> ReconcileBeforePushAsync(SyncV2Orchestrator orchestrator, CancellationToken ct)
    {
        var db = orchestrator.Db;
        var held = new HashSet<Guid>();
        // Candidates are dirty rows that are opening movements, or rows cancelled with the fixed
        // cascade reason and no cancelling user.
        var rows = await All(db).Where(t => t.SyncDirty && (t.TransactionType == TransactionType.OpeningDebt || t.TransactionType == TransactionType.OpeningCredit
            || (t.Status == TransactionStatus.Cancelled && t.CancellationReason == "Müşteri silindi/pasifleştirildi." && t.CancelledByUserId == null)))
            .ToListAsync(ct);
        if (rows.Count == 0) return held;
        var customers = new Dictionary<Guid, Customer>();
        // Customers are loaded in chunks of 500 ids, with query filters ignored so that deleted
        // customers are found too.
        foreach (var chunk in rows.Select(r => r.CustomerId).Distinct().Chunk(500))
        {
            foreach (var customer in await db.Customers.IgnoreQueryFilters().Where(c => chunk.Contains(c.Id)).ToListAsync(ct))
            {
                customers[customer.Id] = customer;
            }
        }
        foreach (var group in rows.GroupBy(r => r.CustomerId))
        {
            // Rows whose customer is not found are neither held nor changed.
            if (!customers.TryGetValue(group.Key, out var customer)) continue;
            // The customer still has unpushed changes, so all its candidate rows are returned as
            // held and left untouched.
            if (customer.SyncDirty)
            {
                held.UnionWith(group.Select(t => t.Id));
            }
            else if (customer.RowStatus != RowStatus.Deleted)
            {
                // The customer is clean and not deleted, so each cascade cancellation is reverted.
                foreach (var t in group.Where(CascadeRules.IsCustomerDeleteCascade))
                {
                    CascadeRules.Uncancel(t);
                }
                if (group.Any(CascadeRules.IsOpening))
                {
                    // reusePendingCancelled also lets an unsent cancelled opening be reactivated;
                    // allowCreate is false, so no new opening is added when there is none to reuse.
                    await CascadeRules.DeriveOpeningAsync(db, customer, reusePendingCancelled: true, allowCreate: false, ct);
                }
            }
        }
        // Collects every tracked transaction in Modified state, which is not limited to the rows
        // handled above.
        var changed = db.ChangeTracker.Entries<AccountTransaction>()
            .Where(e => e.State == EntityState.Modified)
            .Select(e => e.Entity.Id)
            .ToList();
        if (changed.Count == 0) return held;
        try
        {
            // Only after a successful save are the ids recorded as reconciled under this wire
            // name.
            await db.SaveChangesAsync(ct);
            foreach (var id in changed)
            {
                orchestrator.Run.Reconciled.Add((Wire, id));
            }
            Serilog.Log.Information("Kaybeden müşteri değişikliğinin {Count} basamaklı hareket değişikliği geri alındı/yeniden türetildi.", changed.Count);
        }
        catch (Exception ex) when (ex is DbUpdateException or ArgumentException)
        {
            Serilog.Log.Warning(ex, "Basamaklı hareket değişiklikleri geri alınamadı; bu tur gönderilmiyor.");
            // Clearing the tracker drops all pending changes, and every candidate row is held for
            // this round.
            db.ChangeTracker.Clear();
            held.UnionWith(rows.Select(r => r.Id));
        }
        return held;
    }

    internal override IReadOnlySet<string> CascadeFields(TransactionV2Dto local) =>
        local.TransactionType is TransactionType.OpeningDebt or TransactionType.OpeningCredit
            ? OpeningFields
            : CancelFields;

    internal override bool TracksAppliedChanges => true;

    /// <summary>
    /// A null DTO does not match the property pattern, so it counts as not an active opening.
    /// </summary>
    private static bool ActiveOpening(TransactionV2Dto? d) => d is
    {
        IsDeleted: false,
        Status: TransactionStatus.Active,
        TransactionType: TransactionType.OpeningDebt or TransactionType.OpeningCredit,
    };

    internal override async Task AfterRowsAppliedAsync(SyncV2Orchestrator orchestrator, IReadOnlyList<(TransactionV2Dto Local, TransactionV2Dto Remote)> changes, CancellationToken ct)
    {
        // A customer is affected when a row's active-opening state flips, or when it stays an
        // active opening but its amount or type changes. For example, local 100 and remote 150
        // differ, so the remote row's customer is affected.
        var affected = changes
            .Where(c => ActiveOpening(c.Local) != ActiveOpening(c.Remote)
                || ActiveOpening(c.Remote) && (c.Local.Amount != c.Remote.Amount || c.Local.TransactionType != c.Remote.TransactionType))
            .Select(c => c.Remote.CustomerId).Distinct().ToList();
        if (affected.Count == 0) return;
        var db = orchestrator.Db;
        var aligned = 0;
        foreach (var chunk in affected.Chunk(500))
        {
            // Only active customers are loaded. Their active opening movements are read without
            // tracking and passed to the alignment per customer.
            var customers = await db.Customers.IgnoreQueryFilters().Where(c => chunk.Contains(c.Id) && c.RowStatus == RowStatus.Active).ToListAsync(ct);
            if (customers.Count == 0) continue;
            var movements = await All(db)
                .Where(t => chunk.Contains(t.CustomerId) && t.RowStatus == RowStatus.Active && t.Status == TransactionStatus.Active
                    && (t.TransactionType == TransactionType.OpeningDebt || t.TransactionType == TransactionType.OpeningCredit))
                .AsNoTracking().ToListAsync(ct);
            foreach (var customer in customers)
            {
                // Counts only the customers whose opening field the alignment reports as changed.
                if (CascadeRules.AlignOpeningFieldToMovements(customer, movements.Where(t => t.CustomerId == customer.Id))) aligned++;
            }
        }
        // Nothing is saved when no customer changed.
        if (aligned == 0) return;
        await db.SaveChangesAsync(ct);
        Serilog.Log.Information("Sunucudan gelen açılış hareketi değişikliğiyle {Count} müşterinin açılış alanı hareketlere çekildi.", aligned);
    }

    public override async Task<(AccountTransaction Holder, string Field, UniqueResolution Resolution)?> FindUniqueConflictAsync(GarmeVanDbContext db, TransactionV2Dto dto, CancellationToken ct)
    {
        // Any other row that already uses this transaction number is a conflict, resolved by
        // renumbering.
        var conflict = await All(db).FirstOrDefaultAsync(t => t.TransactionNumber == dto.TransactionNumber && t.Id != dto.Id, ct);
        return conflict is null ? null : (conflict, "transactionNumber", UniqueResolution.Renumber);
    }

    public override async Task<List<(TransactionV2Dto Local, AccountTransaction Holder, string Field, UniqueResolution Resolution)>> FindUniqueConflictsAsync(GarmeVanDbContext db, IReadOnlyList<TransactionV2Dto> dtos, CancellationToken ct)
    {
        // Batch form: loads every row holding one of the distinct numbers in chunks of 500, then
        // Match pairs the DTOs with the holders by transaction number.
        var numbers = dtos.Select(d => d.TransactionNumber).Distinct().ToList();
        var holders = new List<AccountTransaction>();
        foreach (var chunk in numbers.Chunk(500))
        {
            holders.AddRange(await All(db).Where(t => chunk.Contains(t.TransactionNumber)).ToListAsync(ct));
        }
        return Match(dtos, holders, d => d.TransactionNumber, t => t.TransactionNumber, "transactionNumber", UniqueResolution.Renumber);
    }

    public override async Task<string?> RenumberAsync(AccountTransaction entity, string field, DocumentNumberGenerator generator, CancellationToken ct)
    {
        // Only the transaction number can be renumbered. For any other field it returns null and
        // leaves the entity unchanged.
        if (field != "transactionNumber") return null;
        entity.TransactionNumber = await generator.NextTransactionNumberAsync(ct: ct);
        return entity.TransactionNumber;
    }
}
