/*
 * Behaviourless sync shape of a product: catalogue fields, a required sale price and an optional
 * cost price, a low-stock threshold, active and deleted flags, and offset timestamps.
 */
namespace GarmeVan.Sync.Dtos;

public class ProductSyncDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Sku { get; set; } = string.Empty;
    public string? Barcode { get; set; }
    public string Unit { get; set; } = string.Empty;
    public decimal SalePrice { get; set; }
    public decimal? CostPrice { get; set; }
    public int LowStockThreshold { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}
