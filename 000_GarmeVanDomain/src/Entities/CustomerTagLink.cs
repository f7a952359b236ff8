/*
 * Joins one customer to one tag. It has a long key instead of a Guid, so it declares the
 * IAuditableEntity status, stamp and tenant members itself instead of inheriting them from
 * BaseEntity.
 */
using GarmeVan.Domain.Entities.Base;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Domain.Entities;

public class CustomerTagLink : BaseEntity<long>, IAuditableEntity, IServerVersioned, ISyncTracked
{
    public RowStatus RowStatus { get; set; } = RowStatus.Active;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? Modified { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
    public Guid? TenantId { get; set; }
    public long? ServerVersion { get; set; }
    public bool SyncDirty { get; set; }
    public Guid CustomerId { get; set; }
    public Guid CustomerTagId { get; set; }
    public Customer? Customer { get; set; }
    public CustomerTag? CustomerTag { get; set; }
}
