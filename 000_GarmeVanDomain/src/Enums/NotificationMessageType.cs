namespace GarmeVan.Domain.Enums;

/// <summary>Kind of reminder message.</summary>
public enum NotificationMessageType : short
{
    DebtReminder = 1,
    PaymentConfirmation = 2,
    InstallmentDueReminder = 3,
}
