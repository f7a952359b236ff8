/*
 * One audit record: action and entity names, an optional entity id, a description, optional old
 * and new values as JSON text, and an optional acting user.
 */
using GarmeVan.Domain.Entities.Base;

namespace GarmeVan.Domain.Entities;

public class AuditLog : BaseEntity
{
    public string ActionType { get; set; } = string.Empty;
    public string EntityName { get; set; } = string.Empty;
    public Guid? EntityId { get; set; }
    public string Description { get; set; } = string.Empty;
    public string? OldValuesJson { get; set; }
    public string? NewValuesJson { get; set; }
    public Guid? UserId { get; set; }
    public AppUser? User { get; set; }
}
