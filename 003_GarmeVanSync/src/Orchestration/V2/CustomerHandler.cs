/*
 * Maps customer rows to and from the V2 sync DTO and detects customerCode clashes, for one DTO or
 * a batch. The local row holding a clashing code gets a new code from the document number
 * generator. When a stored local change is reapplied, a delete of a still-live customer goes to
 * CustomerService. Any other change takes the base reapply, and the customer's opening balance is
 * then derived again and saved.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;
using GarmeVan.Infrastructure.Services;
using GarmeVan.Sync.Api.V2;
using GarmeVan.Sync.Dtos.V2;

namespace GarmeVan.Sync.Orchestration.V2;

/// <summary>Customer. <c>customerCode</c> is a town-wide human number — the local row
/// is <see cref="UniqueResolution.Renumber"/>ed on clash.</summary>
internal sealed class CustomerHandler
    : GuidSyncEntityHandler<Customer, CustomerV2Dto>
{
    public override string Wire => "customers";
    public override bool Pushable => true;

    /// <summary>
    /// The new row keeps the DTO's Id, so the Id comparisons in the conflict checks and the reapply
    /// lookup by dto.Id all reach this same row.
    /// </summary>
    protected override Customer NewEntity(CustomerV2Dto dto) => new() { Id = dto.Id };

    protected override void WriteDto(Customer e, CustomerV2Dto d)
    {
        d.CustomerCode = e.CustomerCode;
        d.FullName = e.FullName;
        d.Phone = e.Phone;
        d.SecondaryPhone = e.SecondaryPhone;
        d.Address = e.Address;
        d.Notes = e.Notes;
        d.CreditLimit = e.CreditLimit;
        d.OpeningBalance = e.OpeningBalance;
        d.OpeningBalanceType = e.OpeningBalanceType;
        d.IsActive = e.IsActive;
    }

    protected override void ReadDto(CustomerV2Dto d, Customer e)
    {
        e.CustomerCode = d.CustomerCode;
        e.FullName = d.FullName;
        e.Phone = d.Phone;
        e.SecondaryPhone = d.SecondaryPhone;
        e.Address = d.Address;
        e.Notes = d.Notes;
        e.CreditLimit = d.CreditLimit;
        e.OpeningBalance = d.OpeningBalance;
        e.OpeningBalanceType = d.OpeningBalanceType;
        e.IsActive = d.IsActive;
    }

    public override (string Field, string Message)? Validate(CustomerV2Dto d) => First(
        Ref("id", d.Id),
        FieldRules(d));

    public override async Task<(Customer Holder, string Field, UniqueResolution Resolution)?>
        FindUniqueConflictAsync(GarmeVanDbContext db, CustomerV2Dto dto,
            CancellationToken ct)
    {
        // Excluding the DTO's own Id means only a different row counts as a clash. For example, a
        // DTO with Id A and code C-12 against a local row with Id B and code C-12 returns row B
        // with Renumber.
        var local = await All(db).FirstOrDefaultAsync(
            c => c.CustomerCode == dto.CustomerCode && c.Id != dto.Id, ct);

        return local is null
            ? null
            : (local, "customerCode", UniqueResolution.Renumber);
    }

    public override async Task<List<(CustomerV2Dto Local, Customer Holder, string Field,
            UniqueResolution Resolution)>> FindUniqueConflictsAsync(
        GarmeVanDbContext db, IReadOnlyList<CustomerV2Dto> dtos, CancellationToken ct)
    {
        // Distinct keeps the Contains list free of repeats. Candidates are not filtered by Id
        // here, so they can include the DTOs' own rows, and the pairing into conflicts is left to
        // Match.
        var codes = dtos.Select(d => d.CustomerCode).Distinct().ToList();

        var candidates = await All(db)
            .Where(c => codes.Contains(c.CustomerCode))
            .ToListAsync(ct);

        return Match(dtos, candidates, d => d.CustomerCode, c => c.CustomerCode,
            "customerCode", UniqueResolution.Renumber);
    }

    public override async Task<string?> RenumberAsync(Customer entity, string field,
        DocumentNumberGenerator generator, CancellationToken ct)
    {
        // Only customerCode can be renumbered. Any other field returns null and leaves the entity
        // untouched.
        if (field != "customerCode") return null;

        // The holder's code is overwritten with the generator's next customer code, and the same
        // value is returned to the caller.
        entity.CustomerCode = await generator.NextCustomerCodeAsync(ct);
        return entity.CustomerCode;
    }

    internal override async Task<bool> ReapplyLocalAsync(GarmeVanDbContext db,
        string localJson, CancellationToken ct)
    {
        var dto = JsonSerializer.Deserialize<CustomerV2Dto>(localJson, SyncJson.Options);
        // An unreadable payload makes the reapply report failure.
        if (dto is null) return false;

        // The untracked read is used only to compare RowStatus. A missing row reports failure.
        var local = await All(db).AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == dto.Id, ct);
        if (local is null) return false;

        // Deleting a still-live local customer goes through the service so the
        // deletion follows the customer's own rules.
        if (dto.IsDeleted && local.RowStatus != RowStatus.Deleted)
            return await new CustomerService(db).DeleteOrDeactivateAsync(dto.Id, ct);

        if (!await base.ReapplyLocalAsync(db, localJson, ct)) return false;
        // For a row that was already deleted locally, nothing more is derived after the base path.
        if (dto.IsDeleted) return true;

        // The row is read again, tracked this time, so that changes DeriveOpeningAsync makes are
        // written by the SaveChangesAsync below. FirstAsync expects the row to exist, since it was
        // found above.
        var row = await All(db).FirstAsync(c => c.Id == dto.Id, ct);
        await CascadeRules.DeriveOpeningAsync(
            db, row, reusePendingCancelled: true, allowCreate: true, ct);
        await db.SaveChangesAsync(ct);

        return true;
    }
}
