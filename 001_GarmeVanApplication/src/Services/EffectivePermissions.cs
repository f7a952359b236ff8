/*
 * Holds the signed-in user's permission source, optional web user id, roles and permission names.
 */
namespace GarmeVan.Application.Services;

/// Oturum acmis kullanicinin kodda kullandigigi PERMISSIONLARI.
public sealed record EffectivePermissions(
    PermissionSource Source,
    Guid? WebUserId,
    IReadOnlyCollection<string> Roles,
    IReadOnlyCollection<string> Permissions)
{
    /// <summary>
    /// One shared instance for local sessions, with no web user and empty lists, which Has never
    /// reads.
    /// </summary>
    public static readonly EffectivePermissions Local = new(
        PermissionSource.Local, null, [], []);

    /// Yerel oturum sinirsizdir.
    public bool IsUnrestricted => Source == PermissionSource.Local;

    /// <summary>
    /// A local session passes every check, even a blank name. Otherwise a blank name fails,
    /// matching follows the given collection's own Contains, and roles are not consulted.
    /// </summary>
    public bool Has(string permission) =>
        IsUnrestricted
        || (!string.IsNullOrWhiteSpace(permission)
            && Permissions.Contains(permission));
}
