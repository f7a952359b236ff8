/*
 * V2 rows for a customer tag and for a customer-to-tag link; the shared row fields come from
 * SyncRowV2.
 */
namespace GarmeVan.Sync.Dtos.V2;

public sealed class CustomerTagV2Dto : SyncRowV2
{
    public string Name { get; set; } = string.Empty;
    public string? Color { get; set; }
}

public sealed class CustomerTagLinkV2Dto : SyncRowV2
{
    public Guid CustomerId { get; set; }
    public Guid CustomerTagId { get; set; }
}
