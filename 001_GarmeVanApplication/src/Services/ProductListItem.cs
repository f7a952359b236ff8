using GarmeVan.Domain.Entities;

namespace GarmeVan.Application.Services;

/// <summary>
/// Pairs a product with its stock level for list views.
/// </summary>
public sealed class ProductListItem
{
    public required Product Product { get; init; }

    public int CurrentStock { get; init; }

    /// <summary>Mevcut stok, eşik değerine eşit veya altında mı?</summary>
    public bool IsLowStock => this.CurrentStock <= this.Product.LowStockThreshold;
}
