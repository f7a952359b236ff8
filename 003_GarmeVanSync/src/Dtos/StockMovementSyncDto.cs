/*
 * Sync payload for a stock movement of one product, with a typed movement kind, integer quantity,
 * optional description and reference number, soft-delete flag and UTC timestamps.
 */
using GarmeVan.Domain.Enums;

namespace GarmeVan.Sync.Dtos;

public class StockMovementSyncDto
{
    public Guid Id { get; set; }
    public Guid ProductId { get; set; }
    public StockMovementType MovementType { get; set; }
    public int Quantity { get; set; }
    public DateTimeOffset MovementDate { get; set; }
    public string? Description { get; set; }
    public string? ReferenceNumber { get; set; }
    public bool IsDeleted { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}
