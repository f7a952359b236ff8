/*
 * Works out which roles and permissions apply to an application user. A user linked to a web user
 * gets the role and permission lists stored as JSON on that web user's local snapshot. It falls
 * back to the Local permission set when there is no link, no snapshot, a deleted or inactive
 * snapshot, or unreadable JSON; all but the missing link also log a warning. The "current user" is
 * the active, non-deleted account whose username equals AuthenticationService.LocalUsername.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Infrastructure.Services;

public class UserPermissionService : IUserPermissionService
{
    private readonly GarmeVanDbContext _context;

    public UserPermissionService(GarmeVanDbContext context)
    {
        _context = context;
    }

    public async Task<EffectivePermissions> GetEffectivePermissionsAsync(Guid appUserId, CancellationToken cancellationToken = default)
    {
        // An unknown appUserId yields null here, which ResolveAsync turns into the Local
        // permission set.
        var webUserId = await _context.AppUsers
            .AsNoTracking()
            .Where(u => u.Id == appUserId)
            .Select(u => u.WebUserId)
            .FirstOrDefaultAsync(cancellationToken);

        return await ResolveAsync(appUserId, webUserId, cancellationToken);
    }

    public async Task<EffectivePermissions> GetCurrentUserPermissionsAsync(CancellationToken cancellationToken = default)
    {
        var current = await _context.AppUsers
            .AsNoTracking()
            .Where(u => u.IsActive && !u.IsDeleted && u.Username == AuthenticationService.LocalUsername)
            .Select(u => new { u.Id, u.WebUserId })
            .FirstOrDefaultAsync(cancellationToken);

        if (current is null)
        {
            return EffectivePermissions.Local;
        }

        return await ResolveAsync(current.Id, current.WebUserId, cancellationToken);
    }

    public async Task<bool> HasPermissionAsync(string permission, CancellationToken cancellationToken = default)
    {
        var effective = await GetCurrentUserPermissionsAsync(cancellationToken);
        // Each call re-reads the user and snapshot from the database; nothing is cached between
        // checks.
        return effective.Has(permission);
    }

    private async Task<EffectivePermissions> ResolveAsync(Guid appUserId, Guid? webUserId, CancellationToken cancellationToken)
    {
        if (webUserId is null)
        {
            return EffectivePermissions.Local;
        }

        var snapshot = await _context.WebUserSnapshots
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == webUserId.Value, cancellationToken);

        if (snapshot is null)
        {
            Serilog.Log.Warning(
                "AppUser {AppUserId} bağlı web kullanıcısı {WebUserId} yerelde yok; " +
                "yerel yetki davranışı uygulanıyor.",
                appUserId, webUserId);
            return EffectivePermissions.Local;
        }

        if (snapshot.IsDeleted || !snapshot.IsActive)
        {
            Serilog.Log.Warning(
                "AppUser {AppUserId} bağlı web kullanıcısı {WebUserId} {State}; " +
                "yerel yetki davranışı uygulanıyor.",
                appUserId,
                webUserId,
                snapshot.IsDeleted ? "silinmiş" : "pasif");
            return EffectivePermissions.Local;
        }

        // Both lists must parse; if either JSON value is malformed, the web data is ignored
        // entirely rather than partly applied.
        if (!TryParse(snapshot.RolesJson, out var roles)
            || !TryParse(snapshot.PermissionsJson, out var permissions))
        {
            Serilog.Log.Warning(
                "AppUser {AppUserId} web kullanıcısı {WebUserId} rol/izin verisi " +
                "okunamadı; yerel yetki davranışı uygulanıyor.",
                appUserId, webUserId);
            return EffectivePermissions.Local;
        }

        // Ordinal sets make permission checks case-sensitive, so "Orders.View" and "orders.view"
        // count as different entries.
        return new EffectivePermissions(
            PermissionSource.Web,
            webUserId,
            roles.ToHashSet(StringComparer.Ordinal),
            permissions.ToHashSet(StringComparer.Ordinal));
    }

    private static bool TryParse(string json, out List<string> values)
    {
        values = [];
        // Blank JSON counts as a successful parse with no entries, so a snapshot without roles
        // yields Web permissions with an empty set and not the Local fallback.
        if (string.IsNullOrWhiteSpace(json))
        {
            return true;
        }

        try
        {
            // A JSON null gives an empty list, and blank entries are dropped, so ["a", " ", ""]
            // becomes ["a"]. Any other JSON that is not an array of strings throws JsonException
            // and is reported as a failure.
            values = JsonSerializer.Deserialize<List<string>>(json) is { } items
                ? items.Where(x => !string.IsNullOrWhiteSpace(x)).ToList()
                : [];
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
