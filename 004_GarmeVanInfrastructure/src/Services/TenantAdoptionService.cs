using Microsoft.EntityFrameworkCore;
using Serilog;
using GarmeVan.Application.Common;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Entities.Base;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Infrastructure.Services;

/// <summary>
/// Çok-kiracı uyumu: kurulum kimliğini hazırlar ve tenant'ı olmayan (eski) kayıtları
/// benimsenen işletmenin tenant'ına bağlar.
/// </summary>
public class TenantAdoptionService
{
    private readonly GarmeVanDbContext _context;
    private readonly ISettingsService _settingsService;
    private readonly ICurrentTenantProvider _tenantProvider;

    public TenantAdoptionService(
        GarmeVanDbContext context,
        ISettingsService settingsService,
        ICurrentTenantProvider tenantProvider)
    {
        _context = context;
        _settingsService = settingsService;
        _tenantProvider = tenantProvider;
    }

    /// <summary>
    /// Kurulum kimliğini ayarlardan okur; yoksa yeni bir kimlik üretip kaydeder ve etkin sağlayıcıya bildirir.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // A missing or unparsable stored value both lead to a new identifier, which is persisted
        // before the provider is told about it.
        if (!Guid.TryParse(await _settingsService.GetSettingAsync("AppInstallationId", cancellationToken), out var installationId))
        {
            installationId = Guid.NewGuid();
            await _settingsService.SetSettingAsync("AppInstallationId", installationId.ToString(), false, cancellationToken);
        }
        _tenantProvider.SetAppInstallationId(installationId);
    }

    /// <summary>
    /// Verilen kurulum kimliğini ayarlara ve etkin sağlayıcıya işler; boş kimlik yok sayılır.
    /// </summary>
    public async Task AdoptInstallationIdAsync(Guid installationId, CancellationToken cancellationToken = default)
    {
        // An empty identifier never overwrites the stored one.
        if (installationId == Guid.Empty)
            return;

        // The setting is written only when it is absent, unparsable or different, which avoids a
        // redundant write.
        if (!Guid.TryParse(await _settingsService.GetSettingAsync("AppInstallationId", cancellationToken), out var current)
            || current != installationId)
        {
            await _settingsService.SetSettingAsync("AppInstallationId", installationId.ToString(), false, cancellationToken);
        }

        if (_tenantProvider.AppInstallationId != installationId)
        {
            _tenantProvider.SetAppInstallationId(installationId);
        }
    }

    /// <summary>
    /// İşletmeyi etkin tenant olarak benimser ve tenant'ı olmayan (eski) kayıtları bu tenant'a bağlar.
    /// Senkronun bağlı olduğu işletme farklıysa ya da yerel veriler başka bir işletmeye aitse benimseme yapılmaz.
    /// </summary>
    public async Task AdoptTenantAsync(Guid tenantId, CancellationToken cancellationToken = default)
    {
        // Zaten bu işletme etkinse yapılacak bir şey yok.
        if (_tenantProvider.CurrentTenantId == tenantId)
            return;

        // 1) Senkron başka bir işletmeye bağlıysa benimseme yapılmaz.
        var boundSetting = await _settingsService.GetSettingAsync("Sync.BoundTenantId", cancellationToken);
        // When sync is bound to a tenant, only that same tenant may be adopted.
        if (Guid.TryParse(boundSetting, out var bound)
            && bound != tenantId)
        {
            Log.Warning("Lisans yanıtındaki işletme senkronun bağlı olduğu işletmeden farklı; benimsenmedi.");
            return;
        }

        // 2) Senkron bağı yoksa, yerel müşteriler başka bir işletmeye aitse benimseme yapılmaz.
        bool ownedByOtherTenant = !Guid.TryParse(boundSetting, out _)
            && await _context.Customers.IgnoreQueryFilters()
                .AnyAsync(c => c.TenantId != null && c.TenantId != tenantId, cancellationToken);
        if (ownedByOtherTenant)
        {
            Log.Warning("Yerel veriler başka bir işletmeye ait; yeni işletme benimsenmedi.");
            return;
        }

        // The provider switches tenant before the backfill runs, so later queries in this scope
        // use the adopted tenant.
        _tenantProvider.SetTenant(tenantId);

        // 3) Kayıtlar tablo adına göre değil CLR tipine göre bu tenant'a bağlanır.
        await BackfillTenantIdAsync<Customer>(tenantId, cancellationToken);
        await BackfillTenantIdAsync<AccountTransaction>(tenantId, cancellationToken);
        await BackfillTenantIdAsync<PaymentMethod>(tenantId, cancellationToken);
        await BackfillTenantIdAsync<Expense>(tenantId, cancellationToken);
        await BackfillTenantIdAsync<Product>(tenantId, cancellationToken);
        await BackfillTenantIdAsync<StockMovement>(tenantId, cancellationToken);
        await BackfillTenantIdAsync<InstallmentPlan>(tenantId, cancellationToken);
        await BackfillTenantIdAsync<Installment>(tenantId, cancellationToken);
        await BackfillTenantIdAsync<CustomerTag>(tenantId, cancellationToken);
        await BackfillTenantIdAsync<CustomerTagLink>(tenantId, cancellationToken);
        await BackfillTenantIdAsync<NotificationLog>(tenantId, cancellationToken);
    }

    // Verilen türdeki tenant'ı olmayan veya farklı olan kayıtları bu tenant'a bağlar.
    private async Task BackfillTenantIdAsync<TEntity>(Guid tenantId, CancellationToken cancellationToken)
        where TEntity : class, IAuditableEntity
    {
        // The filter is bypassed so records that belong to no tenant, or to another tenant, are
        // also loaded.
        var entities = await _context.Set<TEntity>().IgnoreQueryFilters()
            .Where(e => e.TenantId == null || e.TenantId != tenantId)
            .ToListAsync(cancellationToken);

        int count = 0;
        foreach (var entity in entities)
        {
            entity.TenantId = tenantId;
            count++;
        }

        // SaveChanges runs only when at least one record changed, so a type with nothing to update
        // causes no database write.
        if (count > 0)
        {
            await _context.SaveChangesAsync(cancellationToken);
            Log.Information("Tenant bütünlüğü: {Count} {Type} kaydı benimsenmiş tenant'a bağlandı.", count, typeof(TEntity).Name);
        }
    }
}
