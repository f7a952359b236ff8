using Microsoft.EntityFrameworkCore;
using GarmeVan.Domain.Entities.Base;
using GarmeVan.Infrastructure.Persistence;
using GarmeVan.Sync.Dtos.V2;

namespace GarmeVan.Sync.Orchestration.V2;

/// <summary>
/// Yerel satır sorguları: izlenen satırların yüklenmesi, var olan kimlikler, gönderilmemiş satırların
/// işaretlenmesi ve bekleyen satırların üst kayıt başvuruları. Sorgu filtreleri hep atlanır; silinmiş
/// satırlar da sayılır.
/// </summary>
internal abstract partial class SyncEntityHandler<TEntity, TDto>
{
    /// <summary>Guid-keyed rows are looked up by their Id column; other rows by their wire id in memory.</summary>
    private static bool GuidKeyed => typeof(BaseEntity<Guid>).IsAssignableFrom(typeof(TEntity));

    /// <summary>Tracked local rows of the given DTOs, keyed by wire id.</summary>
    public virtual async Task<Dictionary<Guid, TEntity>> LoadTrackedAsync(
        GarmeVanDbContext db, IReadOnlyCollection<TDto> dtos, CancellationToken ct)
    {
        var result = new Dictionary<Guid, TEntity>();
        foreach (var e in await ByWireIdAsync(All(db), dtos.Select(d => d.Id).Distinct().ToList(), ct))
            result[WireIdOf(e)] = e;
        return result;
    }

    internal override async Task<HashSet<Guid>> ExistingIdsAsync(
        GarmeVanDbContext db, IReadOnlyCollection<Guid> ids, CancellationToken ct) =>
        (await ByWireIdAsync(All(db).AsNoTracking(), ids, ct)).Select(WireIdOf).ToHashSet();

    /// <summary>Rows the server never accepted are marked to push (baseline after V1, reset or adoption).</summary>
    internal override Task MarkUnsyncedDirtyAsync(GarmeVanDbContext db, CancellationToken ct) =>
        All(db).Where(e => e.ServerVersion == null && !EF.Property<bool>(e, nameof(ISyncTracked.SyncDirty)))
            .ExecuteUpdateAsync(s => s.SetProperty(e => EF.Property<bool>(e, nameof(ISyncTracked.SyncDirty)), true), ct);

    internal override async Task<List<(Guid Id, ParentRef Ref)>> DirtyParentRefsAsync(GarmeVanDbContext db, CancellationToken ct)
    {
        var rows = await All(db).AsNoTracking()
            .Where(e => EF.Property<bool>(e, nameof(ISyncTracked.SyncDirty))).ToListAsync(ct);
        return rows.SelectMany(r => Parents(ToDto(r)).Select(p => (WireIdOf(r), p))).ToList();
    }

    /// <summary>Those of the ids whose local row has no server version yet.</summary>
    internal override async Task<HashSet<Guid>> NotOnServerAsync(
        GarmeVanDbContext db, IReadOnlyCollection<Guid> ids, CancellationToken ct) =>
        (await ByWireIdAsync(All(db).AsNoTracking().Where(e => e.ServerVersion == null), ids, ct))
            .Select(WireIdOf).ToHashSet();

    /// <summary>Stored change time (Modified, else CreatedAt) of the given rows, read past the change tracker.</summary>
    internal async Task<Dictionary<Guid, DateTimeOffset>> StoredSnapshotsAsync(
        GarmeVanDbContext db, IReadOnlyCollection<Guid> ids, CancellationToken ct) =>
        (await ByWireIdAsync(All(db).AsNoTracking(), ids, ct))
            .GroupBy(WireIdOf).ToDictionary(g => g.Key, g => g.First().Modified ?? g.First().CreatedAt);

    private async Task<List<TEntity>> ByWireIdAsync(IQueryable<TEntity> query, IReadOnlyCollection<Guid> ids, CancellationToken ct)
    {
        if (ids.Count == 0) return [];
        if (!GuidKeyed)
        {
            var wanted = ids.ToHashSet();
            return (await query.ToListAsync(ct)).Where(e => wanted.Contains(WireIdOf(e))).ToList();
        }
        var result = new List<TEntity>();
        // Chunks of 500 keep each IN list bounded.
        foreach (var chunk in ids.Chunk(500))
            result.AddRange(await query.Where(e => chunk.Contains(EF.Property<Guid>(e, "Id"))).ToListAsync(ct));
        return result;
    }
}
