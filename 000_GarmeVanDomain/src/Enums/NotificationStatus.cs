namespace GarmeVan.Domain.Enums;

/// <summary>Delivery state of a reminder.</summary>
public enum NotificationStatus : short
{
    Pending = 1,
    Sent = 2,
    Failed = 3,
}
