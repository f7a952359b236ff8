/*
 * Logs one reminder sent to a customer: channel, phone number and message text, message type,
 * delivery status with optional error text, and the send time. It carries the sync version and
 * push flag.
 */
using GarmeVan.Domain.Entities.Base;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Domain.Entities;

public class NotificationLog : BaseEntity, IServerVersioned, ISyncTracked
{
    public long? ServerVersion { get; set; }
    public bool SyncDirty { get; set; }
    public Guid CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public NotificationChannel Channel { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public NotificationMessageType MessageType { get; set; }
    public NotificationStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTimeOffset SentAt { get; set; }
}
