/*
 * Maps customer–tag links to and from the V2 wire DTO, using an id built by LinkId.For from the
 * customer and tag ids rather than the stored Id. Loading, validation and pre-push reconciliation
 * all key links by that derived id. Incoming DTOs are matched by loading every link of their
 * customers in batches. Before a push, it picks out deleted, dirty links whose parent tag is also
 * deleted and dirty.
 */
using Microsoft.EntityFrameworkCore;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;
using GarmeVan.Sync.Dtos.V2;

namespace GarmeVan.Sync.Orchestration.V2;

/// <summary>
/// <c>CustomerTagLink</c> — pivot; incremental kimlik (<c>long</c>) yerine iki üyelik FK'sinden deterministik
/// <c>LinkId.For</c>. SENKRON kanalı.
/// </summary>
internal sealed class CustomerTagLinkHandler : SyncEntityHandler<CustomerTagLink, CustomerTagLinkV2Dto>
{
    /// <summary>
    /// IsDeleted is the only field reported as a cascade field for links, whatever the DTO holds.
    /// </summary>
    private static readonly IReadOnlySet<string> LinkCascadeFields = new HashSet<string> { "IsDeleted" };

    public override string Wire => "customerTagLinks";
    // PUSH yetkisi açık.
    public override bool Pushable => true;

    /// <summary>
    /// This derived id is the dictionary key in LoadTrackedAsync and the set element returned by
    /// ReconcileBeforePushAsync.
    /// </summary>
    public override Guid WireIdOf(CustomerTagLink entity) => LinkId.For(entity.CustomerId, entity.CustomerTagId);

    public override System.Linq.Expressions.Expression<Func<CustomerTagLink, bool>> SameRow(CustomerTagLink entity)
    {
        // The Id is copied into a local so the expression compares against a captured value, not a
        // member of the entity.
        var id = entity.Id;
        return e => e.Id == id;
    }

    /// <summary>
    /// A new link gets only the two foreign keys; its Id is not taken from the DTO.
    /// </summary>
    protected override CustomerTagLink NewEntity(CustomerTagLinkV2Dto dto) => new()
    {
        CustomerId = dto.CustomerId,
        CustomerTagId = dto.CustomerTagId,
    };

    protected override void WriteDto(CustomerTagLink e, CustomerTagLinkV2Dto d)
    {
        d.CustomerId = e.CustomerId;
        d.CustomerTagId = e.CustomerTagId;
    }

    protected override void ReadDto(CustomerTagLinkV2Dto d, CustomerTagLink e)
    {
        e.CustomerId = d.CustomerId;
        e.CustomerTagId = d.CustomerTagId;
    }

    /// <summary>Yüklenen pivot'lar <c>LinkId</c> ile anahtarlanır (bkz. <see cref="WireIdOf"/>).</summary>
    public override async Task<Dictionary<Guid, CustomerTagLink>> LoadTrackedAsync(
        GarmeVanDbContext db, IReadOnlyCollection<CustomerTagLinkV2Dto> dtos, CancellationToken ct)
    {
        var result = new Dictionary<Guid, CustomerTagLink>();
        // Distinct customer ids go in chunks of 500 to bound each Contains list; for example, 1200
        // customers make three queries of 500, 500 and 200. Every link of those customers is
        // loaded, not only the pairs in the DTOs.
        foreach (var chunk in dtos.Select(d => d.CustomerId).Distinct().Chunk(500))
        {
            foreach (var l in await All(db)
                         .Where(l => chunk.Contains(l.CustomerId)).ToListAsync(ct))
            {
                // Keying by the derived id lets DTO ids, which Validate requires to equal
                // LinkId.For of the pair, find their row.
                result[WireIdOf(l)] = l;
            }
        }

        return result;
    }

    public override IEnumerable<ParentRef> Parents(CustomerTagLinkV2Dto d) =>
    [
        new("customers", d.CustomerId, "customerId"),
        new("customerTags", d.CustomerTagId, "customerTagId"),
    ];

    /// <summary>
    /// Field rules are checked first; the id check only reports an error when the DTO id differs
    /// from the id derived from its pair.
    /// </summary>
    public override (string Field, string Message)? Validate(CustomerTagLinkV2Dto d) =>
        First(
            FieldRules(d),
            d.Id != LinkId.For(d.CustomerId, d.CustomerTagId)
                ? ("id", "Kimlik LinkId(customerId, customerTagId) olmalı.")
                : null);

    internal override IReadOnlySet<string> CascadeFields(CustomerTagLinkV2Dto local) => LinkCascadeFields;

    /// <summary>
    /// Push öncesi: bekleyen değişikliği olan pivotlardan, üst etiketi de bekleyen değişiklikte olanların
    /// <c>LinkId</c> kümesini döner.
    /// </summary>
    internal override async Task<HashSet<Guid>?> ReconcileBeforePushAsync(
        SyncV2Orchestrator orchestrator, CancellationToken ct)
    {
        var db = orchestrator.Db;
        // Only links with pending changes and RowStatus Deleted are candidates; other rows are left
        // out of the set.
        var links = await All(db).AsNoTracking()
            .Where(l => l.SyncDirty && l.RowStatus == RowStatus.Deleted)
            .ToListAsync(ct);
        // With no candidates, an empty set is returned and the tag query is skipped.
        if (links.Count == 0)
        {
            return [];
        }

        // Duplicate tag ids are dropped so each tag is queried once.
        var parentTagIds = links.Select(l => l.CustomerTagId).Distinct().ToList();
        var pendingDeletedTags = new HashSet<Guid>();
        foreach (var chunk in parentTagIds.Chunk(500))
        {
            // Query filters are ignored so that tags in the Deleted state can still match.
            pendingDeletedTags.UnionWith(await db.CustomerTags.IgnoreQueryFilters().AsNoTracking()
                .Where(t => chunk.Contains(t.Id) && t.SyncDirty && t.RowStatus == RowStatus.Deleted)
                .Select(t => t.Id)
                .ToListAsync(ct));
        }

        // For example, if link A's tag is deleted and dirty but link B's tag is not, only A's
        // LinkId is returned.
        return links.Where(l => pendingDeletedTags.Contains(l.CustomerTagId)).Select(WireIdOf).ToHashSet();
    }
}
