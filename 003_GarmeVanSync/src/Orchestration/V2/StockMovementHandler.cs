/*
 * Maps stock movements to and from the V2 wire DTO, reading and writing product, type, quantity,
 * date, description and reference number. Each movement depends on its product as its single
 * parent. Validation requires an id as well as the field rules.
 */
using Microsoft.EntityFrameworkCore;
using GarmeVan.Domain.Entities;
using GarmeVan.Sync.Dtos.V2;

namespace GarmeVan.Sync.Orchestration.V2;

/// <summary>
/// <c>StockMovement</c> — stok hareketi; yaratan kullanıcı <c>DefaultUserId</c> olarak yazılır. SENKRON kanalı.
/// </summary>
internal sealed class StockMovementHandler : GuidSyncEntityHandler<StockMovement, StockMovementV2Dto>
{
    public override string Wire => "stockMovements";
    // PUSH yetkisi açık.
    public override bool Pushable => true;

    /// <summary>
    /// Only new entities get DefaultUserId as creator; ReadDto never writes CreatedByUserId.
    /// </summary>
    protected override StockMovement NewEntity(StockMovementV2Dto dto) => new()
    {
        Id = dto.Id,
        CreatedByUserId = DefaultUserId,
    };

    protected override void WriteDto(StockMovement e, StockMovementV2Dto d)
    {
        d.ProductId = e.ProductId;
        d.MovementType = e.MovementType;
        d.Quantity = e.Quantity;
        d.MovementDate = e.MovementDate;
        d.Description = e.Description;
        d.ReferenceNumber = e.ReferenceNumber;
    }

    protected override void ReadDto(StockMovementV2Dto d, StockMovement e)
    {
        e.ProductId = d.ProductId;
        e.MovementType = d.MovementType;
        e.Quantity = d.Quantity;
        e.MovementDate = d.MovementDate;
        e.Description = d.Description;
        e.ReferenceNumber = d.ReferenceNumber;
    }

    public override IEnumerable<ParentRef> Parents(StockMovementV2Dto d) =>
        [new("products", d.ProductId, "productId")];

    /// <summary>
    /// The id reference is checked before the field rules.
    /// </summary>
    public override (string Field, string Message)? Validate(StockMovementV2Dto d) =>
        First(Ref("id", d.Id, true), FieldRules(d));
}
