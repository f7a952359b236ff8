using Microsoft.EntityFrameworkCore;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Sync.Orchestration.V2;

internal static class TenantHints
{
    /// <summary>
    /// Returns a tenant other than the token's tenant that this store is bound to,
    /// licensed for, or holds rows of; null when there is none.
    /// </summary>
    public static async Task<Guid?> MismatchAsync(GarmeVanDbContext db, SyncSettingsStore store, Guid tokenTenant, CancellationToken ct)
    {
        // A bound tenant decides alone: when it parses, the license and local rows are never
        // consulted, even if they name other tenants.
        if (Guid.TryParse(await store.GetAsync("Sync.BoundTenantId", ct), out var bound))
        {
            return bound != tokenTenant ? bound : null;
        }

        // A missing or unparsable value falls through to the next check.
        if (Guid.TryParse(await store.GetAsync("License.TenantId", ct), out var licensedOther) && licensedOther != tokenTenant)
        {
            return licensedOther;
        }

        // The first differing tenant found is returned; with several, which one comes first
        // depends on table and query order.
        foreach (var other in await LocalRowTenantsAsync(db, ct))
        {
            if (other != tokenTenant)
            {
                return other;
            }
        }

        return null;
    }

    /// <summary>Up to 5 tenant ids per table — never the rows' payload.</summary>
    public static async Task<List<Guid>> LocalRowTenantsAsync(GarmeVanDbContext db, CancellationToken ct)
    {
        var found = new HashSet<Guid>();
        // Take(5) caps each table, so at most 15 ids are read; the set removes duplicates across
        // tables and rows without a tenant are skipped.
        foreach (var t in await db.Customers.IgnoreQueryFilters().Where(x => x.TenantId != null).Select(x => x.TenantId!.Value).Distinct().Take(5).ToListAsync(ct))
        {
            found.Add(t);
        }

        foreach (var t in await db.AccountTransactions.IgnoreQueryFilters().Where(x => x.TenantId != null).Select(x => x.TenantId!.Value).Distinct().Take(5).ToListAsync(ct))
        {
            found.Add(t);
        }

        foreach (var t in await db.Products.IgnoreQueryFilters().Where(x => x.TenantId != null).Select(x => x.TenantId!.Value).Distinct().Take(5).ToListAsync(ct))
        {
            found.Add(t);
        }

        return found.ToList();
    }
}
