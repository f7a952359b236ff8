/*
 * One web user as the server lists it; names, email and both lists may be null, and the
 * orchestrator stores empty strings or lists in their place.
 */
namespace GarmeVan.Sync.Dtos;

/// <summary>Web panelinde yönetilen kullanıcı; yerelde WebUserSnapshot olarak tutulur.</summary>
public class UserSyncDto
{
    public Guid Id { get; set; }
    public string? UserName { get; set; }
    public string? Email { get; set; }
    public string? DisplayName { get; set; }
    public bool IsActive { get; set; }
    public List<string>? Roles { get; set; }
    public List<string>? Permissions { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
}
