/*
 * Abstract base for per-entity sync handlers: each subclass supplies its name, pushability, row
 * parsing and database operations, and push/apply calls receive the orchestrator as an argument. A
 * shared static helper compares two parsed rows by reflection, reading property lists from a
 * lock-guarded cache that every handler and thread shares.
 */
using System.Reflection;
using System.Text.Json;
using GarmeVan.Infrastructure.Persistence;
using GarmeVan.Sync.Dtos.V2;

namespace GarmeVan.Sync.Orchestration.V2;

internal abstract class SyncEntityHandler
{
    public abstract string Wire { get; }
    public abstract bool Pushable { get; }

    public abstract SyncRowV2 Parse(JsonElement element);

    public abstract Type EntityType { get; }

    internal abstract Task PushAsync(
        SyncV2Orchestrator orchestrator,
        IReadOnlySet<Guid> only,
        CancellationToken ct);

    internal abstract Task<Dictionary<Guid, RowResult>> ApplyRowsAsync(
        SyncV2Orchestrator orchestrator,
        IReadOnlyList<JsonElement> items,
        ApplyMode mode,
        bool finalAttempt,
        CancellationToken ct);

    internal abstract Task<HashSet<Guid>> InsertFromLookupAsync(
        SyncV2Orchestrator orchestrator,
        IReadOnlyList<JsonElement> items,
        int depth,
        CancellationToken ct);

    internal abstract Task<HashSet<Guid>> ExistingIdsAsync(
        GarmeVanDbContext db, IReadOnlyCollection<Guid> ids, CancellationToken ct);

    internal abstract Task MarkUnsyncedDirtyAsync(
        GarmeVanDbContext db, CancellationToken ct);

    internal abstract Task<bool> ReapplyLocalAsync(
        GarmeVanDbContext db, string localJson, CancellationToken ct);

    internal abstract Task<List<(Guid Id, ParentRef Ref)>> DirtyParentRefsAsync(
        GarmeVanDbContext db, CancellationToken ct);

    internal abstract Task<HashSet<Guid>> NotOnServerAsync(
        GarmeVanDbContext db, IReadOnlyCollection<Guid> ids, CancellationToken ct);

    /// <summary>
    /// Settable per handler instance; null means no default user has been assigned.
    /// </summary>
    public Guid? DefaultUserId { get; set; }

    /// <summary>
    /// Compares every content property and IsDeleted, with nothing excluded.
    /// </summary>
    public static bool ContentEquals(SyncRowV2 a, SyncRowV2 b)
        => ContentEquals(a, b, ignore: null);

    /// <summary>
    /// İki satırın içeriğini karşılaştırır; metinlerde boş ve null eşit sayılır,
    /// <see cref="DateTimeOffset"/> değerleri saniye hassasiyetinde karşılaştırılır.
    /// </summary>
    public static bool ContentEquals(SyncRowV2 a, SyncRowV2 b, IReadOnlySet<string>? ignore)
    {
        // Rows of different subclasses never match, and this check lets the property list read
        // from a also be used on b.
        if (a.GetType() != b.GetType())
            return false;
        // IsDeleted is checked here because ContentProperties drops properties declared on
        // SyncRowV2; adding its name to ignore skips it like any other field.
        if (a.IsDeleted != b.IsDeleted
            && (ignore is null || !ignore.Contains(nameof(SyncRowV2.IsDeleted))))
            return false;
        foreach (var p in ContentProperties(a.GetType()))
        {
            // Names are matched with whatever comparer the caller's set uses.
            if (ignore is not null && ignore.Contains(p.Name))
                continue;
            var va = p.GetValue(a);
            var vb = p.GetValue(b);
            switch (va, vb)
            {
                // The guard is needed because (null, null) also matches properties that are not
                // strings; only string properties treat empty as null, so "" equals null, while
                // "a" and "A" differ under ordinal comparison.
                case (string or null, string or null) when p.PropertyType == typeof(string):
                    var sa = string.IsNullOrEmpty((string?)va) ? null : (string?)va;
                    var sb = string.IsNullOrEmpty((string?)vb) ? null : (string?)vb;
                    if (!string.Equals(sa, sb, StringComparison.Ordinal))
                        return false;
                    break;
                case (DateTimeOffset x, DateTimeOffset y):
                    // Integer division truncates to whole UTC seconds: 10:00:00.100 and
                    // 10:00:00.900 match, but 10:00:00.999 and 10:00:01.000 do not, and equal
                    // instants given in different offsets match.
                    if (x.UtcTicks / TimeSpan.TicksPerSecond
                        != y.UtcTicks / TimeSpan.TicksPerSecond)
                        return false;
                    break;
                default:
                    // object.Equals treats two nulls as equal and otherwise uses the value's own
                    // Equals.
                    if (!Equals(va, vb))
                        return false;
                    break;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns public instance properties whose declaring type is not exactly SyncRowV2; a property
    /// a subclass overrides counts as declared there, so it is kept.
    /// </summary>
    private static PropertyInfo[] ContentProperties(Type type)
    {
        // Dictionary is not safe for concurrent writes, so lookup and insert share one lock; each
        // type is reflected once.
        lock (PropertyCache)
        {
            if (!PropertyCache.TryGetValue(type, out var props))
            {
                props = type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                    .Where(p => p.DeclaringType != typeof(SyncRowV2))
                    .ToArray();
                PropertyCache[type] = props;
            }
            return props;
        }
    }

    /// <summary>
    /// Static, so it grows by one entry per row type compared and is never cleared.
    /// </summary>
    private static readonly Dictionary<Type, PropertyInfo[]> PropertyCache = new();
}
