/*
 * Holds a row that sync set aside: entity name and id, a code and optional field, push or pull
 * direction, attempt count, first and last attempt times, resolution time, payload, message and a
 * local change-time snapshot.
 */
using GarmeVan.Domain.Entities.Base;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Domain.Entities;

public class SyncQuarantineItem : BaseEntity<Guid>
{
    public string EntityName { get; set; } = string.Empty;
    public Guid EntityId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string? Field { get; set; }
    public SyncDirection Direction { get; set; }
    public int Attempts { get; set; }
    public DateTimeOffset FirstSeenAt { get; set; }
    public DateTimeOffset LastAttemptAt { get; set; }
    public DateTimeOffset? ResolvedAt { get; set; }
    public string? PayloadJson { get; set; }
    public string? Message { get; set; }
    public DateTimeOffset? LocalModifiedSnapshot { get; set; }
}
