/*
 * Empties local business data so the device can be bound to a different tenant, and separately
 * resets sync cursors. WipeAndBindAsync takes the SyncLock; WipeCoreAsync then switches the tenant
 * provider, takes an optional pre-restore backup, and in one transaction rewrites the
 * payment-method seeds, removes the listed tables with query filters ignored, resets cursors and
 * binds the new tenant id. Any failure other than caller cancellation discards the work, restores
 * the previous tenant and returns a failed result. ResetCursorsAsync runs only the cursor reset
 * under the same lock.
 */
using Microsoft.EntityFrameworkCore;
using Serilog;
using GarmeVan.Application.Common;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Constants;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Sync.Orchestration.V2;

/// <summary>
/// Farklı bir buluta bağlanmadan önce eski bulutun yerel işletme verisini siler; iki ayrı bulutun
/// verisi yerelde hiçbir zaman karışmasın diye. Tablolar tenancy filtresi atlanarak temizlenir;
/// ödeme yöntemleri Domain'deki sabit Id'lerle yeniden yazılır. Silme SyncLock altında yapılır.
/// </summary>
public sealed class TenantResetService
{
    // Ödeme yöntemi seed'leri Domain'deki sabit Id'lerle yeniden eklenir.
    private static readonly Guid[] SeedIds =
    [
        PaymentMethodSeedIds.Cash,
        PaymentMethodSeedIds.BankTransfer,
        PaymentMethodSeedIds.CreditCard,
        PaymentMethodSeedIds.Other
    ];

    /// <summary>
    /// Must list the same Ids as SeedIds: a seed missing from SeedIds would be removed by
    /// RemoveRange and then edited in the loop.
    /// </summary>
    private static readonly (Guid Id, string Name, int Sort)[] Seeds =
    [
        (PaymentMethodSeedIds.Cash, "Nakit", 1),
        (PaymentMethodSeedIds.BankTransfer, "Havale/EFT", 2),
        (PaymentMethodSeedIds.CreditCard, "Kredi Kartı", 3),
        (PaymentMethodSeedIds.Other, "Diğer", 4),
    ];

    private readonly GarmeVanDbContext _db;
    private readonly IBackupService? _backup;
    private readonly ICurrentTenantProvider? _tenantProvider;

    /// <summary>
    /// Used for both wait arguments of SyncLock.TryAcquireAsync; internal so it can be set from
    /// within the assembly.
    /// </summary>
    internal TimeSpan LockWait { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Both extra services are optional: with no backup service no backup is taken and the recorded
    /// path is null; with no tenant provider the tenant is never switched or restored.
    /// </summary>
    public TenantResetService(GarmeVanDbContext db, IBackupService? backup = null, ICurrentTenantProvider? tenantProvider = null)
    {
        _db = db;
        _backup = backup;
        _tenantProvider = tenantProvider;
    }

    /// <summary>
    /// SyncLock altında yerel veriyi silip yeni işletmeye bağlar. Kilit alınamazsa ya da silme
    /// başarısız olursa veri değişmeden başarısız sonuç döner.
    /// </summary>
    public async Task<TenantResetResult> WipeAndBindAsync(Guid newTenantId, CancellationToken ct = default)
    {
        // Starting from an empty change tracker keeps entities tracked by earlier work on this
        // context out of the wipe's SaveChangesAsync.
        _db.ChangeTracker.Clear();

        var (acquired, _) = await SyncLock.TryAcquireAsync(_db, LockWait, LockWait, ct);
        if (acquired is null)
        {
            // Önemli: silme başlamadan dönülür; kullanıcının elindeki veri değişmemiş olsun.
            return new TenantResetResult(
                false,
                "Senkronizasyon şu anda sürüyor; işlem başlatılmadı, hiçbir veri değişmedi. Birkaç dakika sonra yeniden deneyin.",
                null);
        }
        // The lock is held until the method returns, covering both the success path and the
        // failure handling.
        await using var syncLock = acquired;
        var previousTenant = _tenantProvider?.CurrentTenantId;

        // A cancellation requested through ct escapes the catch filter and propagates; any other
        // exception, including a cancellation not tied to ct, becomes a failed result.
        try
        {
            return await WipeCoreAsync(newTenantId, ct);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
        {
            Log.Error(ex, "Yerel veriler silinip yeni işletmeye bağlanamadı; işlem geri alındı.");
            // Discards pending tracked removals and seed edits; a transaction that never reached
            // CommitAsync was rolled back when its await using ended in WipeCoreAsync.
            _db.ChangeTracker.Clear();
            // WipeCoreAsync switched the provider first; the old data keeps its own tenant.
            _tenantProvider?.SetTenant(previousTenant);
            return new TenantResetResult(
                false,
                "Veriler silinemedi (veritabanı hatası); yarım kalan adım geri alındı, bu bilgisayardaki veriler yerinde. Ayrıntı günlükte.",
                null);
        }
    }

    private async Task<TenantResetResult> WipeCoreAsync(Guid newTenantId, CancellationToken ct)
    {
        if (_tenantProvider is not null)
        {
            _db.ChangeTracker.Clear();
            // The provider is switched before the backup and all queries below, so they run with
            // the new tenant set; the tracker is cleared first so nothing loaded under the old
            // tenant stays tracked.
            _tenantProvider.SetTenant(newTenantId);
        }

        // Bakım yedeği alınamazsa silme başlamaz.
        string? backupPath = null;
        if (_backup is not null)
        {
            try
            {
                // Any backup failure, reported or thrown (a cancellation included), is rethrown as
                // one InvalidOperationException, which WipeAndBindAsync turns into a failed result
                // before any row is deleted.
                var backupRes = await _backup.CreateBackupAsync(new BackupRequest { BackupType = BackupType.PreRestore }, ct);
                if (!backupRes.IsSuccess)
                    throw new InvalidOperationException(backupRes.ErrorMessage);
                backupPath = backupRes.FilePath;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Veri silmeden önce yedek alınamadı; sıfırlama durduruldu.");
                throw new InvalidOperationException(
                    $"Bakım yedeği alınamadı: {ex.Message} — veri sıfırlanmadı, mevcut bağlantı bozulmadı.");
            }

            _db.ChangeTracker.Clear();
        }

        // Disposing this transaction without reaching CommitAsync rolls back everything below,
        // including the outbox delete that has already run in the database.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        // Ödeme yöntemleri: seed dışındakiler silinir, seed'ler aynı Id'lerle yeniden yazılır.
        var paymentMethods = await _db.PaymentMethods.IgnoreQueryFilters().ToListAsync(ct);
        // Rows of all tenants are loaded; non-seed rows are removed, and each seed is added if
        // missing or reset to its fixed name, order and system flag.
        _db.PaymentMethods.RemoveRange(paymentMethods.Where(p => !SeedIds.Contains(p.Id)));
        foreach (var (id, name, sort) in Seeds)
        {
            var existing = paymentMethods.FirstOrDefault(p => p.Id == id);
            if (existing is null)
            {
                _db.PaymentMethods.Add(new PaymentMethod
                {
                    Id = id,
                    Name = name,
                    SortOrder = sort,
                    IsSystem = true,
                });
            }
            else
            {
                existing.Name = name;
                existing.SortOrder = sort;
                existing.IsSystem = true;
            }
        }

        // Each table is loaded in full with tenancy filters ignored and marked for removal;
        // nothing is deleted until SaveChangesAsync below.
        _db.RemoveRange(await _db.Set<Installment>().IgnoreQueryFilters().ToListAsync(ct));
        _db.RemoveRange(await _db.Set<InstallmentPlan>().IgnoreQueryFilters().ToListAsync(ct));
        _db.RemoveRange(await _db.Set<StockMovement>().IgnoreQueryFilters().ToListAsync(ct));
        _db.RemoveRange(await _db.Set<CustomerTagLink>().IgnoreQueryFilters().ToListAsync(ct));
        _db.RemoveRange(await _db.Set<CustomerTag>().IgnoreQueryFilters().ToListAsync(ct));
        _db.RemoveRange(await _db.Set<Expense>().IgnoreQueryFilters().ToListAsync(ct));
        _db.RemoveRange(await _db.Set<NotificationLog>().IgnoreQueryFilters().ToListAsync(ct));
        _db.RemoveRange(await _db.Set<AccountTransaction>().IgnoreQueryFilters().ToListAsync(ct));
        _db.RemoveRange(await _db.Set<Customer>().IgnoreQueryFilters().ToListAsync(ct));
        _db.RemoveRange(await _db.Set<Product>().IgnoreQueryFilters().ToListAsync(ct));
        _db.RemoveRange(await _db.Set<AppUser>().IgnoreQueryFilters().ToListAsync(ct));
        _db.RemoveRange(await _db.Set<WebUserSnapshot>().IgnoreQueryFilters().ToListAsync(ct));
        _db.RemoveRange(await _db.Set<SyncQuarantineItem>().IgnoreQueryFilters().ToListAsync(ct));
        _db.RemoveRange(await _db.Set<SyncConflictLogEntry>().IgnoreQueryFilters().ToListAsync(ct));
        // The outbox is cleared by a set-based delete that runs immediately, bypassing the
        // tracker, inside the open transaction.
        await DeleteAllAsync<SyncOutboxItem>(ct);

        var store = new SyncSettingsStore(_db);
        // The cursor reset runs inside the same transaction as the deletions.
        await ResetCursorsCoreAsync(store, ct);
        // The device is bound to the new tenant and the pending recovery decision is settled, so
        // the next sync downloads the new tenant's data.
        await store.SetAsync("Sync.BoundTenantId", newTenantId.ToString(), ct);
        await store.SetAsync("Sync.RecoveryPending", null, ct);
        await store.SetAsync("Sync.DataEpoch", null, ct);
        // Added after the SyncConflictLogEntry table was marked for removal, so this record
        // survives; it stores the backup path, null when no backup was taken.
        _db.SyncConflictLog.Add(new SyncConflictLogEntry
        {
            Id = Guid.NewGuid(), EntityName = "tenant", EntityId = newTenantId, Kind = SyncConflictKind.TenantMismatchPurged,
            LocalJson = System.Text.Json.JsonSerializer.Serialize(new { BackupPath = backupPath }, GarmeVan.Sync.Api.V2.SyncJson.Options),
            OccurredAt = DateTimeOffset.UtcNow,
        });

        // Silmeler ve seed yazımları tek transaction içinde kaydedilir.
        await _db.SaveChangesAsync(ct);
        // The commit happens only after SaveChangesAsync succeeds; a throw in either leaves the
        // database unchanged.
        await tx.CommitAsync(ct);

        return new TenantResetResult(true, "Yerel veriler silindi; uygulama yeni işletmeye bağlandı.", backupPath);
    }

    private Task DeleteAllAsync<TEntity>(CancellationToken ct) where TEntity : class
        => _db.Set<TEntity>().IgnoreQueryFilters().ExecuteDeleteAsync(ct);

    /// <summary>
    /// SyncLock altında tüm entity cursor'larını ve baseline durumunu sıfırlar; sonraki sync baştan çeker.
    /// </summary>
    public async Task ResetCursorsAsync(CancellationToken ct = default)
    {
        _db.ChangeTracker.Clear();

        // Unlike WipeAndBindAsync, a busy lock here is reported by throwing rather than by a
        // result object.
        var (acquired, _) = await SyncLock.TryAcquireAsync(_db, LockWait, LockWait, ct);
        if (acquired is null)
        {
            throw new InvalidOperationException(
                "Senkronizasyon şu anda sürüyor; işlem başlatılmadı, hiçbir veri değişmedi. Birkaç dakika sonra yeniden deneyin.");
        }
        await using var syncLock = acquired;

        await ResetCursorsCoreAsync(new SyncSettingsStore(_db), ct);
        await _db.SaveChangesAsync(ct);
        // Clearing afterwards leaves no settings entities tracked on the context once the lock is
        // released.
        _db.ChangeTracker.Clear();
    }

    private static async Task ResetCursorsCoreAsync(SyncSettingsStore store, CancellationToken ct)
    {
        // Clears one cursor per name in SyncEntityNames.Order, then sets BaselineState to
        // NotStarted and removes Protocol; both callers follow this with SaveChangesAsync.
        foreach (string entityName in SyncEntityNames.Order)
        {
            await store.SetAsync(ApplicationSettingKeys.SyncV2Cursor(entityName), null, ct);
        }
        await store.SetAsync("Sync.BaselineState", "NotStarted", ct);
        await store.SetAsync("Sync.Protocol", null, ct);
    }
}
