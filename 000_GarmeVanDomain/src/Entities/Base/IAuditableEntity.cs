using GarmeVan.Domain.Enums;

namespace GarmeVan.Domain.Entities.Base;

/// <summary>Row status, audit stamps and the sync tenant a row belongs to.</summary>
public interface IAuditableEntity
{
    RowStatus RowStatus { get; set; }
    DateTimeOffset CreatedAt { get; set; }
    DateTimeOffset? Modified { get; set; }
    DateTimeOffset? DeletedAt { get; set; }
    Guid? TenantId { get; set; }
}
