/*
 * V2 wire row of a product: its own catalogue and price fields on top of the id, version, deletion
 * and timestamp fields it inherits from SyncRowV2.
 */
namespace GarmeVan.Sync.Dtos.V2;

public sealed class ProductV2Dto : SyncRowV2
{
    public string Name { get; set; } = string.Empty;
    public string Sku { get; set; } = string.Empty;
    public string? Barcode { get; set; }
    public string Unit { get; set; } = string.Empty;
    public decimal SalePrice { get; set; }
    public decimal? CostPrice { get; set; }
    public int LowStockThreshold { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; }
}
