/*
 * Reports whether the SMS and WhatsApp channels are enabled.
 */
namespace GarmeVan.Application.DTOs
{
    public class NotificationCapabilitiesResult
    {
        public bool SmsEnabled { get; set; }
        public bool WhatsAppEnabled { get; set; }
    }
}
