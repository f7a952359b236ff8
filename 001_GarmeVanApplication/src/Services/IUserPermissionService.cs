/*
 * Declares permission lookup for a given user or the current user, and a single permission check
 * by name string.
 */
namespace GarmeVan.Application.Services;

/// <summary>Efektif izinlerin kaynağı.</summary>
public enum PermissionSource { Local, Web }

public interface IUserPermissionService
{
    Task<EffectivePermissions> GetEffectivePermissionsAsync(Guid appUserId, CancellationToken cancellationToken = default);
    Task<EffectivePermissions> GetCurrentUserPermissionsAsync(CancellationToken cancellationToken = default);
    Task<bool> HasPermissionAsync(string permission, CancellationToken cancellationToken = default);
}
