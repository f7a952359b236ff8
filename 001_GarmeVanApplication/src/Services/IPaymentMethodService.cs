/*
 * Declares a single query for payment methods, returned as a list.
 */
using GarmeVan.Domain.Entities;

namespace GarmeVan.Application.Services;

public interface IPaymentMethodService
{
    /// <summary>Aktif ödeme yöntemlerini döner.</summary>
    Task<List<PaymentMethod>> GetActiveAsync(CancellationToken cancellationToken = default);
}
