using Microsoft.EntityFrameworkCore;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Sync.Orchestration.V2;

/// <summary>
/// Read/write access to the application setting string store, by key.
/// </summary>
internal sealed class SyncSettingsStore
{
    private readonly GarmeVanDbContext _db;

    public SyncSettingsStore(GarmeVanDbContext db)
    {
        _db = db;
    }

    public async Task<string?> GetAsync(string key, CancellationToken ct)
    {
        // Prefer the already-tracked instance when there is one, so a value
        // set but not yet saved is seen.
        var tracked = _db.ChangeTracker.Entries<ApplicationSetting>()
            .FirstOrDefault(e => e.Entity.Key == key && e.State != EntityState.Deleted)?.Entity;
        if (tracked != null)
        {
            return tracked.Value;
        }

        return await _db.ApplicationSettings.AsNoTracking()
            .Where(s => s.Key == key)
            .Select(s => s.Value)
            .FirstOrDefaultAsync(ct);
    }

    public async Task SetAsync(string key, string? value, CancellationToken ct)
    {
        // A tracked entry is matched even when marked Deleted, so setting a key removed earlier in
        // this unit of work revives that instance instead of adding a duplicate.
        var appSetting = _db.ChangeTracker.Entries<ApplicationSetting>()
            .FirstOrDefault(e => e.Entity.Key == key)?.Entity
            ?? await _db.ApplicationSettings.IgnoreQueryFilters().FirstOrDefaultAsync(s => s.Key == key, ct);

        if (appSetting == null)
        {
            // The new row is only added to the context; nothing is written until SaveChanges.
            _db.ApplicationSettings.Add(new ApplicationSetting
            {
                Id = Guid.NewGuid(),
                Key = key,
                Value = value,
                ValueType = "System.String"
            });

            return;
        }

        // Unchanged active values are left untouched so no update is tracked.
        if (appSetting.Value != value || appSetting.RowStatus != RowStatus.Active)
        {
            appSetting.Value = value;
            appSetting.RowStatus = RowStatus.Active;
            // The value is stored as plain text, so the encrypted flag is cleared.
            appSetting.IsEncrypted = false;
        }
    }

    /// <summary>
    /// Sets a single key and persists it right away.
    /// </summary>
    public async Task SaveAsync(string key, string? value, CancellationToken ct)
    {
        await SetAsync(key, value, ct);
        await _db.SaveChangesAsync(ct);
    }
}
