/*
 * Repairs data from legacy installs after an upgrade or restore, in two passes on one DbContext.
 * RunAsync first turns empty strings in the nullable text columns of ISyncTracked entity types
 * into NULL. It then caps oversized customer credit limits and product low-stock thresholds,
 * writing an audit row for each capped record. Both passes ignore query filters, clear the change
 * tracker when they finish, and report their counts in the result.
 */
using System.Text.Json;
using GarmeVan.Application.Services;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Validation;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Entities.Base;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace GarmeVan.Infrastructure.LegacyImport;

/// <summary>
/// Eski (eski GarmeVan_UI) kurulumlarından yükseltme / geri yükleme sonrası tutarlılık düzeltmesi.
/// Sözleşme üst sınırını aşan kredi limitlerini ve düşük stok eşiğini sınıra çeker ve boş
/// metni NULL'a çevirir. Sınıra çekilen her kayıt AuditLog'a yazılır. Her adım güvenli tekrar
/// çalıştırılabilir (idempotent).
/// </summary>
public sealed class LegacyDataUpgradeService : ILegacyDataUpgradeService
{
    private readonly GarmeVanDbContext _db;
    public LegacyDataUpgradeService(GarmeVanDbContext db) { _db = db; }

    public async Task<LegacyDataUpgradeResult> RunAsync(CancellationToken cancellationToken = default)
    {
        var result = new LegacyDataUpgradeResult();
        // Empty-text normalization runs and saves before clamping starts; its count is stored
        // here, while ClampAsync fills result.Clamped itself.
        result.EmptyTextNormalized = await NormalizeEmptyTextAsync(cancellationToken);
        await ClampAsync(result, cancellationToken);

        if (result.Clamped.Count > 0 || result.EmptyTextNormalized > 0)
            Log.Information("Eski veri düzeltmesi: sınıra çekilen {Clamped} kayıt, boş metin → NULL {Empty} alan.",
                result.Clamped.Count, result.EmptyTextNormalized);

        return result;
    }

    private async Task ClampAsync(LegacyDataUpgradeResult result, CancellationToken ct)
    {
        // Only credit limits strictly above this value are selected: a limit of 250,000,000 is
        // loaded, while exactly 100,000,000 is not.
        const decimal max = 100_000_000m;

        var customers = await _db.Customers.IgnoreQueryFilters().Where(c => c.RowStatus == RowStatus.Active && c.CreditLimit != null && c.CreditLimit!.Value > max).ToListAsync(ct);
        // Only active rows are considered, global filters are ignored, and product thresholds are
        // selected only when above 1,000,000.
        var products  = await _db.Products.IgnoreQueryFilters().Where(p => p.RowStatus == RowStatus.Active && p.LowStockThreshold > 1_000_000).ToListAsync(ct);

        // Returning early skips SaveChangesAsync and the tracker clear when no row exceeds a
        // limit.
        if (customers.Count == 0 && products.Count == 0) return;

        // A null from the clamp helper adds nothing, so only the records it returns get audit
        // rows.
        foreach (var c in customers) { var clamped = LegacyValueClamp.ClampCreditLimit(c); if (clamped is not null) result.Clamped.Add(clamped); }
        foreach (var p in products)  { var clamped = LegacyValueClamp.ClampLowStockThreshold(p); if (clamped is not null) result.Clamped.Add(clamped); }

        foreach (var c in result.Clamped)
        {
            // One audit row is written per clamped record, storing the field name mapped to its
            // old and new value as JSON. Any Entity other than "customers" is recorded as Product.
            _db.AuditLogs.Add(new AuditLog
            {
                Id = Guid.NewGuid(),
                ActionType = "LegacyValueClamped",
                EntityName = c.Entity == "customers" ? "Customer" : "Product",
                EntityId = c.Id,
                Description = $"{c.Label} sözleşme üst sınırına çekildi (eski sürümden yükseltme). Eski değer OldValuesJson'da.",
                OldValuesJson = JsonSerializer.Serialize(new Dictionary<string, decimal> { [c.Field] = c.OldValue }),
                NewValuesJson = JsonSerializer.Serialize(new Dictionary<string, decimal> { [c.Field] = c.NewValue }),
                CreatedAt = DateTimeOffset.UtcNow
            });
        }
        // Whatever the helpers changed on the tracked rows is saved together with the audit rows
        // in this single call.
        await _db.SaveChangesAsync(ct);
        _db.ChangeTracker.Clear();
    }

    /// <summary>
    /// Boş string olarak kalmış metin alanlarını NULL'a çevirir.
    /// İlişkisel veritabanında doğrudan UPDATE, ilişkisel olmayan sağlayıcıda ise
    /// sync apply modunda property set edilip kaydedilir.
    /// </summary>
    private async Task<int> NormalizeEmptyTextAsync(CancellationToken ct)
    {
        // Collects every ISyncTracked entity type that maps to a table and has at least one
        // nullable string property, keeping those properties' column names.
        var targets = _db.Model.GetEntityTypes()
            .Where(t => typeof(ISyncTracked).IsAssignableFrom(t.ClrType))
            .Select(t => (Type: t, Table: t.GetTableName(), Props: t.GetProperties()
                .Where(p => p.ClrType == typeof(string) && p.IsNullable)
                .Select(p => p.GetColumnName()).ToList()))
            .Where(x => x.Table is not null && x.Props.Count > 0)
            .ToList();

        if (_db.Database.IsRelational())
        {
            var total = 0;
            // Each column gets one UPDATE, and the affected-row counts are summed: two columns
            // with three empty values each give 6. NULL fails length() = 0, so a rerun updates
            // nothing.
            foreach (var (_, table, props) in targets)
                foreach (var col in props)
                    total += await _db.Database.ExecuteSqlRawAsync(
                        $"UPDATE \"{table}\" SET \"{col}\" = NULL WHERE length(\"{col}\") = 0", ct);
            return total;
        }

        var count = 0;
        using (_db.BeginSyncApply())
        {
            foreach (var (entityType, _, _) in targets)
            {
                // Property names are rebuilt here, rather than column names, because the entry
                // below is addressed by model property.
                var props = entityType.GetProperties()
                    .Where(p => p.ClrType == typeof(string) && p.IsNullable)
                    .ToList();
                // Set<T> is invoked through reflection because the entity's CLR type is only known
                // at runtime.
                var query = (IQueryable<object>)typeof(LegacyDataUpgradeService)
                    .GetMethod(nameof(Set), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
                    .MakeGenericMethod(entityType.ClrType)
                    .Invoke(null, new object[] { _db })!;
                foreach (var entity in await query.ToListAsync(ct))
                {
                    var entry = _db.Entry(entity);
                    foreach (var prop in props)
                    {
                        // Only zero-length strings are changed, and each cleared field adds one to
                        // the count.
                        if (entry.Property(prop.Name).CurrentValue is string { Length: 0 })
                        {
                            entry.Property(prop.Name).CurrentValue = null;
                            count++;
                        }
                    }
                }
            }
            await _db.SaveChangesAsync(ct);
        }
        _db.ChangeTracker.Clear();
        return count;
    }

    /// <summary>
    /// Returns the filter-free set typed as IQueryable&lt;object&gt;, a conversion that covariance
    /// allows because T is constrained to a class.
    /// </summary>
    private static IQueryable<object> Set<T>(GarmeVanDbContext context) where T : class
        => context.Set<T>().IgnoreQueryFilters();
}
