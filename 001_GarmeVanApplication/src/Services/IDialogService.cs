/*
 * Declares a synchronous dialog contract; only ShowConfirmation and ShowInputPrompt return a
 * value, a bool and a string.
 */
namespace GarmeVan.Application.Services;

/// <summary>
/// Alert/confirm/prompt diyalogları için UI'dan bağımsız soyutlama.
/// </summary>
public interface IDialogService
{
    bool ShowConfirmation(string title, string message);
    void ShowMessage(string title, string message);
    void ShowWarning(string title, string message);
    void ShowError(string title, string message);
    string ShowInputPrompt(string title, string message, string defaultValue = "");
}
