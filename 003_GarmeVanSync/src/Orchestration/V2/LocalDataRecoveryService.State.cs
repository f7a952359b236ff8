namespace GarmeVan.Sync.Orchestration.V2;

using Microsoft.EntityFrameworkCore;
using GarmeVan.Application.Common;
using GarmeVan.Domain.Entities;

public sealed partial class LocalDataRecoveryService
{
    /// <summary>
    /// Eski işletmenin senkron durumu silinir: karantina, çakışma günlüğü, web kullanıcıları ve
    /// yerel kullanıcıların web bağları; satırların eski sunucu sürümleri boşaltılır, böylece ilk
    /// tur hepsini yeni işletmeye gönderir.
    /// </summary>
    private async Task ClearOldTenantStateAsync(CancellationToken ct)
    {
        await DeleteAllAsync<SyncQuarantineItem>(ct);
        await DeleteAllAsync<SyncConflictLogEntry>(ct);
        await DeleteAllAsync<WebUserSnapshot>(ct);
        await _db.AppUsers.IgnoreQueryFilters().Where(u => u.WebUserId != null)
            .ExecuteUpdateAsync(s => s.SetProperty(u => u.WebUserId, (Guid?)null), ct);
        await ForgetServerVersionsAsync<Customer>(ct);
        await ForgetServerVersionsAsync<CustomerTag>(ct);
        await ForgetServerVersionsAsync<Product>(ct);
        await ForgetServerVersionsAsync<AccountTransaction>(ct);
        await ForgetServerVersionsAsync<CustomerTagLink>(ct);
        await ForgetServerVersionsAsync<StockMovement>(ct);
        await ForgetServerVersionsAsync<InstallmentPlan>(ct);
        await ForgetServerVersionsAsync<Installment>(ct);
        await ForgetServerVersionsAsync<Expense>(ct);
        await ForgetServerVersionsAsync<NotificationLog>(ct);
    }

    private Task ForgetServerVersionsAsync<TEntity>(CancellationToken ct) where TEntity : class
        => _db.Set<TEntity>().IgnoreQueryFilters()
            .ExecuteUpdateAsync(s => s.SetProperty(e => EF.Property<long?>(e, "ServerVersion"), (long?)null), ct);

    /// <summary>
    /// Hareket ve giderlerin ödeme yöntemini <paramref name="from"/>'dan <paramref name="to"/>'ya
    /// taşır; varsayılan ödeme yöntemi ayarı da izler.
    /// </summary>
    private async Task RepointAsync(Guid from, Guid to, SyncSettingsStore store, CancellationToken ct)
    {
        await SyncV2Orchestrator.RepointPaymentMethodAsync(_db, from, to, ct);
        if (Guid.TryParse(await store.GetAsync(ApplicationSettingKeys.DefaultPaymentMethod, ct), out var chosen) && chosen == from)
            await store.SaveAsync(ApplicationSettingKeys.DefaultPaymentMethod, to.ToString(), ct);
    }
}
