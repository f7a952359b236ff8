/*
 * A stock item with name, SKU, optional barcode, unit, sale price and optional cost, a low-stock
 * threshold, description and active flag, plus the sync version and push flag.
 */
using GarmeVan.Domain.Entities.Base;

namespace GarmeVan.Domain.Entities;

public class Product : BaseEntity, IServerVersioned, ISyncTracked
{
    public long? ServerVersion { get; set; }
    public bool SyncDirty { get; set; }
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
