using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Serilog;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;
using GarmeVan.Infrastructure.Services;
using GarmeVan.Sync.Api.V2;
using GarmeVan.Sync.Dtos.V2;

namespace GarmeVan.Sync.Orchestration.V2;

/// <summary>
/// Customer tag. A clash on <c>Name</c> is resolved by merging the tags.
/// </summary>
internal sealed class CustomerTagHandler
    : GuidSyncEntityHandler<CustomerTag, CustomerTagV2Dto>
{
    public override string Wire => "customerTags";
    public override bool Pushable => true;

    protected override CustomerTag NewEntity(CustomerTagV2Dto dto) => new() { Id = dto.Id };

    protected override void WriteDto(CustomerTag e, CustomerTagV2Dto d)
    {
        d.Name = e.Name;
        // Blank or whitespace-only colours go out as null, so the server gets one value meaning
        // "no colour".
        d.Color = string.IsNullOrWhiteSpace(e.Color) ? null : e.Color;
    }

    protected override void ReadDto(CustomerTagV2Dto d, CustomerTag e)
    {
        e.Name = d.Name;
        e.Color = d.Color;
    }

    public override (string Field, string Message)? Validate(CustomerTagV2Dto d) => First(
        Ref("id", d.Id),
        FieldRules(d));

    public override async Task<(CustomerTag Holder, string Field, UniqueResolution Resolution)?>
        FindUniqueConflictAsync(GarmeVanDbContext db, CustomerTagV2Dto dto,
            CancellationToken ct)
    {
        var local = await All(db).FirstOrDefaultAsync(
            t => t.Name == dto.Name && t.Id != dto.Id, ct);

        return local is null
            ? null
            : (local, "name", UniqueResolution.MergeTag);
    }

    /// <summary>
    /// The local deletion of the tag lost to a live server tag. Link deletions made by
    /// the same action (<see cref="CascadeRules.SameAction"/>) are undone and the links
    /// are registered for reconciliation.
    /// </summary>
    internal override async Task AfterServerWonAsync(SyncV2Orchestrator orchestrator,
        CustomerTag localBefore, CustomerTagV2Dto server, CancellationToken ct)
    {
        // Only a local delete that lost to a live server tag needs undoing; if both sides deleted,
        // or the local tag was live, nothing changes.
        if (localBefore.RowStatus != RowStatus.Deleted || server.IsDeleted) return;

        var db = orchestrator.Db;

        // Query filters are ignored so that soft-deleted links are returned; only dirty links are
        // selected, meaning ones not yet pushed.
        var drifted = await db.CustomerTagLinks.IgnoreQueryFilters()
            .Where(l => l.CustomerTagId == localBefore.Id
                     && l.SyncDirty
                     && l.RowStatus == RowStatus.Deleted)
            .ToListAsync(ct);

        // Filtered after materialization: SameAction runs in memory.
        var restored = drifted
            .Where(l => CascadeRules.SameAction(l.DeletedAt, localBefore.DeletedAt))
            .ToList();

        // With nothing to restore, the save and the tracker clear are skipped.
        if (restored.Count == 0) return;

        foreach (var e in restored)
        {
            e.RowStatus = RowStatus.Active;
            e.DeletedAt = null;
            // Each restored link is keyed by customer and tag, so the run reconciles that link and
            // it is not pushed as deleted.
            orchestrator.Run.Reconciled.Add(
                ("customerTagLinks", LinkId.For(e.CustomerId, e.CustomerTagId)));
        }

        await db.SaveChangesAsync(ct);
        // Clearing the tracker after the save keeps these link entities out of later steps that
        // use the same context.
        db.ChangeTracker.Clear();

        Log.Information(
            "Etiket silmesi çakışmayı kaybetti; {Count} bağ silmesi geri alındı ({Tag}).",
            restored.Count, localBefore.Id);
    }

    internal override async Task<bool> ReapplyLocalAsync(GarmeVanDbContext db,
        string localJson, CancellationToken ct)
    {
        var dto = JsonSerializer.Deserialize<CustomerTagV2Dto>(localJson, SyncJson.Options);
        if (dto is null) return false;

        // An untracked read leaves the service or the base path free to load and track its own
        // copy.
        var local = await All(db).AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == dto.Id, ct);
        if (local is null) return false;

        // Deleting a still-live local tag goes through the catalog service so its
        // links follow; everything else takes the normal upsert path.
        if (dto.IsDeleted && local.RowStatus != RowStatus.Deleted)
        {
            try
            {
                await new CustomerTagService(db).DeleteAsync(dto.Id, ct);
            }
            catch (InvalidOperationException ex)
            {
                // Leave nothing of the failed delete in the change tracker.
                db.ChangeTracker.Clear();
                // The service's InvalidOperationException is rethrown as an ArgumentException,
                // with the original kept as the inner exception.
                throw new ArgumentException(ex.Message, ex);
            }

            return true;
        }

        // Edits, and deletes of a tag already deleted locally, go through the generic upsert.
        return await base.ReapplyLocalAsync(db, localJson, ct);
    }
}
