/*
 * Holds the current tenant and installation IDs; only the tenant can be reset to null.
 */
namespace GarmeVan.Application.Common;

public interface ICurrentTenantProvider
{
    Guid? CurrentTenantId { get; }

    Guid? AppInstallationId { get; }

    void SetTenant(Guid? tenantId);

    void SetAppInstallationId(Guid appInstallationId);
}
