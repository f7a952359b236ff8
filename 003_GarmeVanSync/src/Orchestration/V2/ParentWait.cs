using Microsoft.EntityFrameworkCore;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Sync.Orchestration.V2;

/// <summary>
/// "Parent Wait" projection: a dirty local row references a parent that has an open
/// (unresolved) server-direction quarantine item and that has no server twin yet.
///
/// Computed on demand. For every pushable handler the GUIDs its dirty rows reference
/// are collected, filtered to parents with an open quarantine item, then grouped by parent
/// entity so that `NotOnServerAsync` is asked once per parent handler for the ones that
/// have no server twin.
/// </summary>
internal sealed record ParentWaitRow(
    string ChildEntity,
    Guid ChildId,
    string ParentEntity,
    Guid ParentId,
    SyncQuarantineItem ParentItem);

internal static class ParentWait
{
    public static async Task<List<ParentWaitRow>> FindAsync(
        GarmeVanDbContext db,
        IReadOnlyCollection<SyncEntityHandler> handlers,
        string? onlyChildEntity,
        CancellationToken ct)
    {
        var result = new List<ParentWaitRow>();
        var open = await db.SyncQuarantine.AsNoTracking()
            .Where(q => q.Direction == SyncDirection.Push && q.ResolvedAt == null)
            .ToListAsync(ct);
        // When several open items exist for one parent, only the first is kept. The query has no
        // ordering, so which one is kept is not fixed.
        var openByKey = open.GroupBy(q => (q.EntityName, q.EntityId))
            .ToDictionary(g => g.Key, g => g.First());
        // With nothing quarantined, no handler is queried at all.
        if (openByKey.Count == 0) return result;

        // ToDictionary throws if two handlers share a Wire name.
        var byWire = handlers.ToDictionary(h => h.Wire);
        var refs = new List<(string ChildEntity, Guid ChildId, ParentRef Parent)>();
        // A null onlyChildEntity means every pushable handler is scanned.
        foreach (var h in handlers.Where(h =>
            h.Pushable && (onlyChildEntity is null || h.Wire == onlyChildEntity)))
        {
            foreach (var (childId, parent) in await h.DirtyParentRefsAsync(db, ct))
            {
                if (openByKey.ContainsKey((parent.Entity, parent.Id)))
                    refs.Add((h.Wire, childId, parent));
            }
        }
        if (refs.Count == 0) return result;

        foreach (var group in refs.GroupBy(r => r.Parent.Entity))
        {
            // Parents whose entity has no handler are skipped silently and never reported.
            if (!byWire.TryGetValue(group.Key, out var parentHandler)) continue;
            // Several children may share a parent, so ids are de-duplicated to keep each parent
            // once in the NotOnServerAsync call.
            var parentIds = group.Select(r => r.Parent.Id).Distinct().ToList();
            var missing = await parentHandler.NotOnServerAsync(db, parentIds, ct);
            // A child referencing several blocked parents yields one row per parent.
            foreach (var r in group.Where(r => missing.Contains(r.Parent.Id)))
                result.Add(new ParentWaitRow(
                    r.ChildEntity, r.ChildId, r.Parent.Entity, r.Parent.Id,
                    openByKey[(r.Parent.Entity, r.Parent.Id)]));
        }
        return result;
    }
}
