/*
 * Records how sync settled a conflict on one row: entity name and id, the kind of resolution, the
 * local and server JSON, when it happened and when it was seen.
 */
using GarmeVan.Domain.Entities.Base;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Domain.Entities;

public class SyncConflictLogEntry : BaseEntity<Guid>
{
    public string EntityName { get; set; } = string.Empty;
    public Guid EntityId { get; set; }
    public SyncConflictKind Kind { get; set; }
    public string? LocalJson { get; set; }
    public string? ServerJson { get; set; }
    public DateTimeOffset OccurredAt { get; set; }
    public DateTimeOffset? SeenAt { get; set; }
}
