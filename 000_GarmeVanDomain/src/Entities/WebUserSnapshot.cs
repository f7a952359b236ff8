/*
 * A local copy of a web user: user name, email, display name, active and deleted flags, roles and
 * permissions as JSON text, and the last update time.
 */
using GarmeVan.Domain.Entities.Base;

namespace GarmeVan.Domain.Entities;

public class WebUserSnapshot : BaseEntity<Guid>
{
    public string UserName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }
    public string RolesJson { get; set; } = string.Empty;
    public string PermissionsJson { get; set; } = string.Empty;
    public DateTimeOffset? UpdatedAtUtc { get; set; }
}
