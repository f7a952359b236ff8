/*
 * V2 sync rows for expenses and notification logs, both extending SyncRowV2.
 */
using GarmeVan.Domain.Enums;

namespace GarmeVan.Sync.Dtos.V2;

public sealed class ExpenseV2Dto : SyncRowV2
{
    public ExpenseCategory Category { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Date only, unlike ExpenseSyncDto, which carries a DateTimeOffset.
    /// </summary>
    public DateOnly ExpenseDate { get; set; }
    public string? Description { get; set; }
    public Guid? PaymentMethodId { get; set; }
}

public sealed class NotificationLogV2Dto : SyncRowV2
{
    public Guid CustomerId { get; set; }
    /// <summary>
    /// Channel, MessageType and Status are enums here, in place of the short codes
    /// NotificationLogSyncDto uses.
    /// </summary>
    public NotificationChannel Channel { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public NotificationMessageType MessageType { get; set; }
    public NotificationStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTimeOffset SentAt { get; set; }
}
