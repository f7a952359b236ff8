/*
 * Reads payment methods from the database context, keeping only active ones and ordering them by
 * their sort order, without change tracking.
 */
using Microsoft.EntityFrameworkCore;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Infrastructure.Services;

/// <summary>
/// Yalnızca AKTİF ödeme yöntemlerini sıralı döndürür; izlemesiz okur.
/// </summary>
public class PaymentMethodService : IPaymentMethodService
{
    private readonly GarmeVanDbContext _context;

    public PaymentMethodService(GarmeVanDbContext context)
    {
        _context = context;
    }

    public async Task<List<PaymentMethod>> GetActiveAsync(CancellationToken cancellationToken = default)
    {
        // Filtering and ordering run in the database query, and AsNoTracking means edits to the
        // returned entities are not saved by a later SaveChanges on this context.
        return await _context.PaymentMethods
            .AsNoTracking()
            .Where(p => p.IsActive)
            .OrderBy(p => p.SortOrder)
            .ToListAsync(cancellationToken);
    }
}
