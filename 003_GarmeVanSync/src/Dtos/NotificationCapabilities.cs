/*
 * Two flags telling whether WhatsApp and SMS notifications are enabled.
 */
namespace GarmeVan.Sync.Dtos;

public class NotificationCapabilities
{
    public bool WhatsAppEnabled { get; set; }
    public bool SmsEnabled { get; set; }
}
