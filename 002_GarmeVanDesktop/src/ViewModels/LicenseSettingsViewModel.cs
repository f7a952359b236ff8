/*
 * Shows the licence plan, expiry and last-check time from a LicenseSnapshot and lets the user
 * refresh it. The snapshot starts as the service's Current value, is replaced whenever the service
 * raises LicenseChanged and again after a refresh; each replacement re-raises the three text
 * properties derived from it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarmeVan.Application.Services;

namespace GarmeVan.Desktop.ViewModels;

/// <summary>
/// Licence section of the settings page: shows the current licence snapshot and refreshes it
/// from the sync server on request. The plan comes only from the licence service.
/// </summary>
public partial class LicenseSettingsViewModel : ObservableObject
{
    private readonly ILicenseService _licenseService;
    private readonly INotificationService _notificationService;

    [ObservableProperty] private LicenseSnapshot _snapshot;
    [ObservableProperty] private bool _isBusy;

    public string PlanText => Snapshot.IsPro ? "Pro" : "Ücretsiz";
    public string ExpiresText => Snapshot.ExpiresAt?.ToLocalTime().ToString("dd.MM.yyyy") ?? "-";
    public string LastCheckedText => Snapshot.LastCheckedAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "-";

    public LicenseSettingsViewModel(ILicenseService licenseService, INotificationService notificationService)
    {
        _licenseService = licenseService;
        _notificationService = notificationService;
        // Assigned to the field, so no change notifications are raised during construction.
        _snapshot = licenseService.Current;
        // Subscribed through WeakEventManager so the service's event does not keep this view model
        // alive.
        System.Windows.WeakEventManager<ILicenseService, LicenseSnapshot>.AddHandler(
            licenseService, nameof(ILicenseService.LicenseChanged), OnLicenseChanged);
    }

    /// <summary>
    /// The update runs on the UI dispatcher, which WPF bindings need when the event is raised on
    /// another thread; with no current application it is skipped.
    /// </summary>
    private void OnLicenseChanged(object? sender, LicenseSnapshot snapshot) =>
        System.Windows.Application.Current?.Dispatcher.Invoke(() => Snapshot = snapshot);

    partial void OnSnapshotChanged(LicenseSnapshot value)
    {
        OnPropertyChanged(nameof(PlanText));
        OnPropertyChanged(nameof(ExpiresText));
        OnPropertyChanged(nameof(LastCheckedText));
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            await _licenseService.RefreshAsync();
            // Read from Current right after the refresh, so the message below uses the new plan.
            Snapshot = _licenseService.Current;
            _notificationService.ShowInfo($"Lisans durumu: {PlanText}");
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Lisans durumu yenilenemedi.");
            _notificationService.ShowError("Lisans durumu yenilenemedi.");
        }
        finally
        {
            IsBusy = false;
        }
    }
}
