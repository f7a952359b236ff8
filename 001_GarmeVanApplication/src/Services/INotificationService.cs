namespace GarmeVan.Application.Services;

/// <summary>
/// Kullanıcıya bildirim göstermek için UI'dan bağımsız soyutlama.
/// </summary>
public interface INotificationService
{
    /// <summary>
    /// Non-blocking messages, unlike the modal IDialogService.
    /// </summary>
    void ShowSuccess(string message);
    void ShowInfo(string message);
    void ShowWarning(string message);
    void ShowError(string message);
}
