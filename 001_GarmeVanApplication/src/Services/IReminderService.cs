/*
 * Declares customer reminder operations: capability lookup, WhatsApp and SMS sending, and
 * notification log queries and refresh. Both send methods take the same arguments, with a nullable
 * amount and due date, and return a nullable Guid.
 */
using GarmeVan.Application.DTOs;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Application.Services;

public interface IReminderService
{
    /// <summary>
    /// Returns the capabilities result; it takes no customer or channel argument.
    /// </summary>
    Task<NotificationCapabilitiesResult> GetCapabilitiesAsync(CancellationToken cancellationToken = default);

    /// <summary>Müşteriye WhatsApp hatırlatması gönderir.</summary>
    Task<Guid?> SendWhatsAppAsync(Guid customerId, NotificationMessageType messageType,
        decimal? amount, DateOnly? dueDate, CancellationToken cancellationToken = default);

    /// <summary>
    /// Müşteriye SMS hatırlatması gönderir.
    /// </summary>
    Task<Guid?> SendSmsAsync(Guid customerId, NotificationMessageType messageType,
        decimal? amount, DateOnly? dueDate, CancellationToken cancellationToken = default);

    Task<List<NotificationLog>> GetLogsForCustomerAsync(Guid customerId, CancellationToken cancellationToken = default);
    Task<List<NotificationLog>> GetAllLogsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns no data; callers read logs through the two queries above.
    /// </summary>
    Task RefreshLogsAsync(CancellationToken cancellationToken = default);
}
