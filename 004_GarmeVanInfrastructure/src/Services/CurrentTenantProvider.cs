/*
 * Holds the current tenant id and app installation id behind one lock; SetTenant accepts null to
 * clear the tenant.
 */
using GarmeVan.Application.Common;

namespace GarmeVan.Infrastructure.Services;

public class CurrentTenantProvider : ICurrentTenantProvider
{
    /// <summary>
    /// Guid? reads and writes are not atomic, so the lock prevents torn values across threads.
    /// </summary>
    private readonly object _lock = new();
    private Guid? _tenantId;
    private Guid? _appInstallationId;

    public Guid? CurrentTenantId { get { lock (_lock) return _tenantId; } }
    public Guid? AppInstallationId { get { lock (_lock) return _appInstallationId; } }

    public void SetTenant(Guid? tenantId) { lock (_lock) _tenantId = tenantId; }
    public void SetAppInstallationId(Guid appInstallationId)
    { lock (_lock) _appInstallationId = appInstallationId; }
}
