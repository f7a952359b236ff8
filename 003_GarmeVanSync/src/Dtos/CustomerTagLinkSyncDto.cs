/*
 * Sync payload linking a customer to a tag; IsDeleted flags a removed link.
 */
namespace GarmeVan.Sync.Dtos;

public class CustomerTagLinkSyncDto
{
    public Guid CustomerId { get; set; }
    public Guid CustomerTagId { get; set; }
    public bool IsDeleted { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}
