/*
 * V2 sync row for one product's stock movement, with typed movement kind, integer quantity, date,
 * and optional description and reference.
 */
using GarmeVan.Domain.Enums;

namespace GarmeVan.Sync.Dtos.V2;

public sealed class StockMovementV2Dto : SyncRowV2
{
    public Guid ProductId { get; set; }
    public StockMovementType MovementType { get; set; }
    public int Quantity { get; set; }
    public DateTimeOffset MovementDate { get; set; }
    public string? Description { get; set; }
    public string? ReferenceNumber { get; set; }
}
