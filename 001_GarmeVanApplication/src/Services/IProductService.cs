/*
 * Declares product operations: listing with search and inactive filter, lookup by id or barcode,
 * create, update, delete-or-deactivate, SKU generation and stock movements.
 */
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Application.Services;

public interface IProductService
{
    Task<List<ProductListItem>> GetAllAsync(string? searchTerm = null, bool showInactive = false, CancellationToken cancellationToken = default);
    /// <summary>
    /// Lookups return a nullable ProductListItem rather than Product, while CreateAsync and
    /// UpdateAsync work with Product.
    /// </summary>
    Task<ProductListItem?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<ProductListItem?> GetByBarcodeAsync(string barcode, CancellationToken cancellationToken = default);
    Task<Product> CreateAsync(Product product, CancellationToken cancellationToken = default);
    Task UpdateAsync(Product product, CancellationToken cancellationToken = default);

    /// <summary>Hareketi varsa pasifleştirir, yoksa hard-delete (true = pasifleştirildi).</summary>
    Task<bool> DeleteOrDeactivateAsync(Guid id, CancellationToken cancellationToken = default);

    Task<string> GenerateNextSkuAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// take defaults to 50 when omitted.
    /// </summary>
    Task<List<StockMovement>> GetMovementsAsync(Guid productId, int take = 50, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the created StockMovement; description and referenceNumber are nullable.
    /// </summary>
    Task<StockMovement> AddMovementAsync(Guid productId, StockMovementType type, int quantity, string? description, string? referenceNumber, CancellationToken cancellationToken = default);
}
