/*
 * Serves product catalogue reads and writes over GarmeVanDbContext and derives each product's
 * stock level from its stock movements rather than from a stored field. Read methods load products
 * without tracking and attach a CurrentStock computed by the two private summing helpers, one
 * batched for lists and one for a single product. Create and update turn blank barcodes into null,
 * check SKU and barcode uniqueness among active rows, run field validation and save. Deletion
 * becomes a soft delete only when a product has no movements; otherwise the product is just
 * deactivated.
 */
using Microsoft.EntityFrameworkCore;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Infrastructure.Services;

public class ProductService : IProductService
{
    private readonly GarmeVanDbContext _context;

    public ProductService(GarmeVanDbContext context)
    {
        _context = context;
    }

    // ─── Liste / Arama ───

    public async Task<List<ProductListItem>> GetAllAsync(string? searchTerm = null, bool showInactive = false, CancellationToken cancellationToken = default)
    {
        // The RowStatus filter is always applied, so deleted rows never appear, while IsActive is
        // filtered only when showInactive is false, letting deactivated products still be listed
        // on request.
        var query = _context.Products
            .AsNoTracking()
            .Where(p => p.RowStatus == RowStatus.Active);

        if (!showInactive)
            query = query.Where(p => p.IsActive);

        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            var term = searchTerm;
            query = query.Where(p =>
                p.Name.Contains(term)
                || p.Sku.Contains(term)
                || (p.Barcode != null && p.Barcode.Contains(term)));
        }

        var products = await query.OrderBy(p => p.Name).ToListAsync(cancellationToken);

        // Stock for all loaded products comes from one batched query, and a product with no
        // movements gets 0 from GetValueOrDefault.
        var stockByProduct = await GetStockByProductAsync(products.Select(p => p.Id), cancellationToken);
        return products.Select(p => new ProductListItem
        {
            Product = p,
            CurrentStock = stockByProduct.GetValueOrDefault(p.Id, 0)
        }).ToList();
    }

    public async Task<ProductListItem?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Returns null for an unknown id and for a soft-deleted product, but a deactivated product
        // (IsActive false) is still returned.
        var product = await _context.Products
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == id && p.RowStatus == RowStatus.Active, cancellationToken);
        if (product == null) return null;
        var stock = await GetStockForProductAsync(id, cancellationToken);
        return new ProductListItem { Product = product, CurrentStock = stock };
    }

    public async Task<ProductListItem?> GetByBarcodeAsync(string barcode, CancellationToken cancellationToken = default)
    {
        // The match is exact equality on the trimmed input, unlike the Contains search in
        // GetAllAsync.
        var trimmed = barcode.Trim();
        var product = await _context.Products
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Barcode == trimmed && p.RowStatus == RowStatus.Active, cancellationToken);
        if (product == null) return null;
        var stock = await GetStockForProductAsync(product.Id, cancellationToken);
        return new ProductListItem { Product = product, CurrentStock = stock };
    }

    // ─── CRUD ───

    public async Task<Product> CreateAsync(Product product, CancellationToken cancellationToken = default)
    {
        // The Id is assigned first so the uniqueness checks below and the saved row use the same
        // Id.
        if (product.Id == Guid.Empty)
            product.Id = Guid.NewGuid();

        // A blank SKU is replaced by a generated one, which is not re-checked here; a supplied SKU
        // must not match another active product.
        if (string.IsNullOrWhiteSpace(product.Sku))
            product.Sku = await GenerateNextSkuAsync(cancellationToken);
        else
            await EnsureSkuIsUniqueAsync(product.Sku, product.Id, cancellationToken);

        await EnsureBarcodeIsUniqueAsync(product.Barcode, product.Id, cancellationToken);

        // Any IsActive value set by the caller is overwritten, so new products always start
        // active.
        product.IsActive = true;

        if (string.IsNullOrWhiteSpace(product.Barcode))
            product.Barcode = null;

        // Runs after SKU generation and barcode handling so it validates the values that will be
        // stored.
        Application.Validation.SyncFieldRules.EnsureValid(product);

        _context.Products.Add(product);
        await _context.SaveChangesAsync(cancellationToken);
        return product;
    }

    public async Task UpdateAsync(Product edited, CancellationToken cancellationToken = default)
    {
        // Done before tracking so a whitespace-only barcode is stored as null and skipped by the
        // uniqueness check.
        if (string.IsNullOrWhiteSpace(edited.Barcode))
            edited.Barcode = null;

        var change = await EditedRecord.TrackEditAsync(_context, edited, cancellationToken);
        EditedRecord.EnsureChangedFieldsValid(change);
        var product = change.Entity;

        // These checks run on the entity returned by TrackEditAsync but before SaveChangesAsync,
        // so a duplicate throws before anything is saved.
        await EnsureSkuIsUniqueAsync(product.Sku, product.Id, cancellationToken);
        await EnsureBarcodeIsUniqueAsync(product.Barcode, product.Id, cancellationToken);

        product.Modified = DateTimeOffset.UtcNow;
        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>Ürüne hiç stok hareketi yoksa silinmiş olarak işaretler; varsa sadece pasife alır.</summary>
    public async Task<bool> DeleteOrDeactivateAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Looked up without the RowStatus filter, so an already deleted product is processed
        // again.
        var product = await _context.Products.FirstOrDefaultAsync(p => p.Id == id, cancellationToken);
        if (product == null) return false;

        // Return value: false when the id is unknown or when the product has movements and is only
        // deactivated; true only when it is marked deleted.
        bool hasMovements = await _context.StockMovements.AnyAsync(m => m.ProductId == id, cancellationToken);
        if (hasMovements)
        {
            product.IsActive = false;
            product.Modified = DateTimeOffset.UtcNow;
            await _context.SaveChangesAsync(cancellationToken);
            return false;
        }

        product.IsActive = false;
        // The row stays, but RowStatus Deleted hides it from every product lookup in this service
        // and frees its SKU and barcode for the uniqueness checks.
        product.RowStatus = RowStatus.Deleted;
        product.DeletedAt = DateTimeOffset.UtcNow;
        product.Modified = DateTimeOffset.UtcNow;
        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }

    // ─── SKU ───

    public Task<string> GenerateNextSkuAsync(CancellationToken cancellationToken = default)
        => new DocumentNumberGenerator(_context).NextSkuAsync(cancellationToken);

    // ─── Stok Hareketleri ───

    public async Task<List<StockMovement>> GetMovementsAsync(Guid productId, int take = 50, CancellationToken cancellationToken = default)
    {
        // Newest first, at most take rows; there is no check that the product exists or is active.
        return await _context.StockMovements
            .AsNoTracking()
            .Where(m => m.ProductId == productId)
            .OrderByDescending(m => m.MovementDate)
            .Take(take)
            .ToListAsync(cancellationToken);
    }

    public async Task<StockMovement> AddMovementAsync(
        Guid productId,
        StockMovementType type,
        int quantity,
        string? description,
        string? referenceNumber,
        CancellationToken cancellationToken = default)
    {
        // Quantity must be at least 1, because direction comes from type rather than from the
        // sign.
        Application.Validation.SyncFieldRules.EnsureRange("quantity", "Miktar", quantity, 1, Application.Validation.SyncFieldRules.MaxQuantity);
        // Blank text becomes null and the rest is trimmed before the length checks, so surrounding
        // whitespace does not count toward the limits.
        description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        referenceNumber = string.IsNullOrWhiteSpace(referenceNumber) ? null : referenceNumber.Trim();
        Application.Validation.SyncFieldRules.EnsureText("description", "Açıklama", description, Application.Validation.SyncFieldRules.StockDescriptionMax, false, false);
        Application.Validation.SyncFieldRules.EnsureText("referenceNumber", "Belge/Referans No", referenceNumber, Application.Validation.SyncFieldRules.ReferenceNumberMax, false, false);

        // Takes the Id of whichever AppUsers row the query returns first, with no filter or
        // ordering; an empty table yields Guid.Empty, which is stored as a null CreatedByUserId.
        var currentUserId = await _context.AppUsers
            .AsNoTracking()
            .Select(u => u.Id)
            .FirstOrDefaultAsync(cancellationToken);

        // MovementDate uses the local offset, unlike the UtcNow used for Modified elsewhere in
        // this service.
        var movement = new StockMovement
        {
            Id = Guid.NewGuid(),
            ProductId = productId,
            MovementType = type,
            Quantity = quantity,
            MovementDate = DateTimeOffset.Now,
            Description = description,
            ReferenceNumber = referenceNumber,
            CreatedByUserId = currentUserId == Guid.Empty ? (Guid?)null : currentUserId
        };

        _context.StockMovements.Add(movement);
        await _context.SaveChangesAsync(cancellationToken);
        return movement;
    }

    // ─── Yardımcılar ───

    private async Task EnsureSkuIsUniqueAsync(string sku, Guid productId, CancellationToken cancellationToken)
    {
        // Only active rows count, so a soft-deleted product's SKU can be reused; excluding
        // productId lets an update keep its own SKU.
        var exists = await _context.Products
            .AsNoTracking()
            .AnyAsync(p => p.Sku == sku && p.Id != productId && p.RowStatus == RowStatus.Active, cancellationToken);
        if (exists)
            throw new InvalidOperationException("Bu SKU zaten kullanılıyor.");
    }

    private async Task EnsureBarcodeIsUniqueAsync(string? barcode, Guid productId, CancellationToken cancellationToken)
    {
        // Blank barcodes are never checked, so any number of products can have no barcode.
        if (string.IsNullOrWhiteSpace(barcode)) return;
        var exists = await _context.Products
            .AsNoTracking()
            .AnyAsync(p => p.Barcode == barcode && p.Id != productId && p.RowStatus == RowStatus.Active, cancellationToken);
        if (exists)
            throw new InvalidOperationException("Bu barkod zaten kullanılıyor.");
    }

    private async Task<Dictionary<Guid, int>> GetStockByProductAsync(IEnumerable<Guid> productIds, CancellationToken cancellationToken)
    {
        var ids = productIds.ToList();
        // An empty id list returns an empty dictionary without querying.
        if (ids.Count == 0) return [];

        var movements = await _context.StockMovements
            .AsNoTracking()
            .Where(m => ids.Contains(m.ProductId))
            .Select(m => new { m.ProductId, m.MovementType, m.Quantity })
            .ToListAsync(cancellationToken);

        // Summed in memory: In adds the quantity and every other type subtracts it, so In 10 and
        // Out 3 give 7.
        return movements
            .GroupBy(m => m.ProductId)
            .ToDictionary(
                g => g.Key,
                g => g.Sum(m => m.MovementType == StockMovementType.In ? m.Quantity : -m.Quantity));
    }

    private async Task<int> GetStockForProductAsync(Guid productId, CancellationToken cancellationToken)
    {
        var movements = await _context.StockMovements
            .AsNoTracking()
            .Where(m => m.ProductId == productId)
            .Select(m => new { m.MovementType, m.Quantity })
            .ToListAsync(cancellationToken);

        // Same sign rule as the batched helper; no movements give 0, and the result is negative
        // when outgoing quantities exceed incoming ones, since AddMovementAsync does not check
        // stock.
        return movements.Sum(m => m.MovementType == StockMovementType.In ? m.Quantity : -m.Quantity);
    }
}
