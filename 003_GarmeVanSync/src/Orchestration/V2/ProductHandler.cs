/*
 * Maps catalog products to and from the V2 sync DTO, turning an empty barcode into null in both
 * directions. The conflict check tests Sku first and barcode second. A Sku clash is resolved by
 * renumbering through the generator, and a barcode clash is quarantined.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;
using GarmeVan.Infrastructure.Services;
using GarmeVan.Sync.Api.V2;
using GarmeVan.Sync.Dtos.V2;

namespace GarmeVan.Sync.Orchestration.V2;

/// <summary>
/// Own catalog product. <c>Sku</c> is a town-wide human number — renumbered on clash.
/// </summary>
internal sealed class ProductHandler
    : GuidSyncEntityHandler<Product, ProductV2Dto>
{
    public override string Wire => "products";
    public override bool Pushable => true;

    protected override Product NewEntity(ProductV2Dto dto) => new() { Id = dto.Id };

    protected override void WriteDto(Product e, ProductV2Dto d)
    {
        d.Name = e.Name;
        d.Sku = e.Sku;
        // An empty barcode goes out as null, so receivers never see an empty string as a real
        // barcode.
        d.Barcode = string.IsNullOrEmpty(e.Barcode) ? null : e.Barcode;
        d.Unit = e.Unit;
        d.SalePrice = e.SalePrice;
        d.CostPrice = e.CostPrice;
        d.LowStockThreshold = e.LowStockThreshold;
        d.Description = e.Description;
        d.IsActive = e.IsActive;
    }

    protected override void ReadDto(ProductV2Dto d, Product e)
    {
        e.Name = d.Name;
        e.Sku = d.Sku;
        // Incoming empty barcodes are stored as null, matching WriteDto and the empty check in
        // FindUniqueConflictAsync.
        e.Barcode = string.IsNullOrEmpty(d.Barcode) ? null : d.Barcode;
        e.Unit = d.Unit;
        e.SalePrice = d.SalePrice;
        e.CostPrice = d.CostPrice;
        e.LowStockThreshold = d.LowStockThreshold;
        e.Description = d.Description;
        e.IsActive = d.IsActive;
    }

    public override (string Field, string Message)? Validate(ProductV2Dto d) => First(
        Ref("id", d.Id),
        FieldRules(d));

    public override async Task<(Product Holder, string Field, UniqueResolution Resolution)?>
        FindUniqueConflictAsync(GarmeVanDbContext db, ProductV2Dto dto,
            CancellationToken ct)
    {
        // Sku is checked first, so a product that clashes on both Sku and barcode reports only the
        // Sku clash.
        var sku = await All(db).FirstOrDefaultAsync(
            p => p.Sku == dto.Sku && p.Id != dto.Id, ct);
        if (sku is not null)
            return (sku, "sku", UniqueResolution.Renumber);

        // Without a barcode, the second query is skipped, so products lacking barcodes never clash
        // with one another.
        if (string.IsNullOrEmpty(dto.Barcode)) return null;

        var barcode = await All(db).FirstOrDefaultAsync(
            p => p.Barcode == dto.Barcode && p.Id != dto.Id, ct);
        // A barcode clash is quarantined rather than renumbered, because RenumberAsync handles
        // only "sku".
        return barcode is null
            ? null
            : (barcode, "barcode", UniqueResolution.Quarantine);
    }

    public override async Task<string?> RenumberAsync(Product entity, string field,
        DocumentNumberGenerator generator, CancellationToken ct)
    {
        // Any field other than sku, including barcode, returns null with the entity left
        // unchanged.
        if (field != "sku") return null;

        entity.Sku = await generator.NextSkuAsync(ct);
        return entity.Sku;
    }
}
