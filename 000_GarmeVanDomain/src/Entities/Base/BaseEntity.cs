using GarmeVan.Domain.Enums;

namespace GarmeVan.Domain.Entities.Base;

/// <summary>Every stored row has an identity.</summary>
public abstract class BaseEntity<TKey>
{
    public TKey Id { get; set; } = default!;
}

/// <summary>
/// Rows with a Guid key and the shared bookkeeping columns: row status (0 deleted, 1 active),
/// creation / change / deletion stamps and the owning sync tenant.
/// </summary>
public abstract class BaseEntity : BaseEntity<Guid>, IAuditableEntity
{
    public RowStatus RowStatus { get; set; } = RowStatus.Active;
    public DateTimeOffset CreatedAt { get; set; }
    public Guid? CreatedBy { get; set; }
    public DateTimeOffset? Modified { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
    public Guid? DeletedBy { get; set; }
    public Guid? TenantId { get; set; }
}
