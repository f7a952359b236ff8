/*
 * One change in a product's stock: direction in MovementType, an integer Quantity, date, optional
 * description, reference number and creating user id, plus the sync version and push flag.
 */
using GarmeVan.Domain.Entities.Base;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Domain.Entities;

public class StockMovement : BaseEntity, IServerVersioned, ISyncTracked
{
    public long? ServerVersion { get; set; }
    public bool SyncDirty { get; set; }
    public Guid ProductId { get; set; }
    public Product? Product { get; set; }
    public StockMovementType MovementType { get; set; }
    public int Quantity { get; set; }
    public DateTimeOffset MovementDate { get; set; }
    public string? Description { get; set; }
    public string? ReferenceNumber { get; set; }
    public Guid? CreatedByUserId { get; set; }
}
