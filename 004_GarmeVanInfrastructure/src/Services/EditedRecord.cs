/*
 * Copies an edited entity's mapped values onto the tracked database row, skipping the bookkeeping
 * columns in NotCopied. It then checks the changed fields through SyncFieldRules and runs change
 * detection, while EnsureChangedFieldsValid applies the same check to an entry obtained elsewhere.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using GarmeVan.Application.Validation;
using GarmeVan.Domain.Entities.Base;

namespace GarmeVan.Infrastructure.Services;

/// <summary>
/// Applies an edited row onto the record stored in the database. Bookkeeping
/// columns (identity, row status, creation/deletion audit, tenant, device
/// scope and sync counters) are never copied from the edited row.
/// </summary>
internal static class EditedRecord
{
    /// <summary>Bookkeeping columns an editor can never change, even if sent.</summary>
    private static readonly HashSet<string> NotCopied =
    [
        nameof(BaseEntity.Id),
        nameof(BaseEntity.RowStatus),
        nameof(BaseEntity.CreatedAt),
        nameof(BaseEntity.CreatedBy),
        nameof(BaseEntity.DeletedAt),
        nameof(BaseEntity.DeletedBy),
        nameof(IAuditableEntity.TenantId),
        nameof(IDeviceScoped.AppInstallationId),
        nameof(IServerVersioned.ServerVersion),
        nameof(ISyncTracked.SyncDirty)
    ];

    public static async Task<EntityEntry<T>> TrackEditAsync<T>(DbContext db, T edited, CancellationToken ct)
        where T : BaseEntity
    {
        // The row is looked up by Id with query filters ignored, so rows those filters hide can
        // still be edited; an Id with no row throws.
        var found = await db.Set<T>().IgnoreQueryFilters()
            .FirstOrDefaultAsync(e => e.Id == edited.Id, ct);
        if (found is null)
        {
            throw new InvalidOperationException("Güncellenecek kayıt bulunamadı.");
        }

        var entry = db.Entry(found);
        // When the caller passes the already tracked instance, nothing is copied and only the
        // validation below runs.
        if (!ReferenceEquals(found, edited))
        {
            foreach (var property in entry.Properties)
            {
                // Shadow properties have no CLR property and are skipped. Values are assigned only
                // when they differ, so unchanged columns are not set again.
                var clr = property.Metadata.PropertyInfo;
                if (clr is null || NotCopied.Contains(property.Metadata.Name))
                {
                    continue;
                }

                var value = clr.GetValue(edited);
                if (!Equals(property.CurrentValue, value))
                {
                    property.CurrentValue = value;
                }
            }
        }

        // The predicate passes only properties that exist on the entity type and are marked
        // modified, so the rules see just the columns this edit changed.
        SyncFieldRules.EnsureValid(found, property =>
            entry.Metadata.FindProperty(property) is not null && entry.Property(property).IsModified);
        db.ChangeTracker.DetectChanges();

        return entry;
    }

    public static void EnsureChangedFieldsValid(EntityEntry entry)
    {
        SyncFieldRules.EnsureValid(entry.Entity, property =>
            entry.Metadata.FindProperty(property) is not null && entry.Property(property).IsModified);
    }
}
