namespace GarmeVan.Domain.Enums;

/// <summary>Channel a reminder went out on.</summary>
public enum NotificationChannel : short
{
    WhatsApp = 1,
    Sms = 2,
}
