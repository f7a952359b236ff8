/*
 * Sync payload for a sent notification; Channel, MessageType and Status travel as raw short codes
 * here, while NotificationLogV2Dto uses enums.
 */
namespace GarmeVan.Sync.Dtos;

public class NotificationLogSyncDto
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public short Channel { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public short MessageType { get; set; }
    public short Status { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTimeOffset SentAt { get; set; }
}
