/*
 * Composes the settings screen from ten child view models, each built in the constructor from the
 * injected services it needs. InitializeAsync, which the toolkit also exposes as
 * InitializeCommand, loads eight of the children in a fixed order while IsBusy is true.
 * HasUnsavedChanges reports true when any of the Business, General, Security, Backup or Report
 * children is dirty; the other children are not consulted.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarmeVan.Application.Services;
using GarmeVan.Sync.Api;
using GarmeVan.Sync.Connectivity;
using GarmeVan.Sync.Orchestration;
using GarmeVan.Sync.Security;

namespace GarmeVan.Desktop.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    // 1. Child ViewModels
    [ObservableProperty] private BusinessSettingsViewModel _business;
    [ObservableProperty] private GeneralSettingsViewModel _general;
    [ObservableProperty] private SecuritySettingsViewModel _security;
    [ObservableProperty] private BackupSettingsViewModel _backup;
    [ObservableProperty] private ReportSettingsViewModel _report;
    [ObservableProperty] private DatabaseHealthViewModel _databaseHealth;
    [ObservableProperty] private SyncSettingsViewModel _sync;
    [ObservableProperty] private NotificationsSettingsViewModel _notifications;
    [ObservableProperty] private LicenseSettingsViewModel _license;
    [ObservableProperty] private AboutSettingsViewModel _about;

    // 2. Global State
    [ObservableProperty] private bool _isBusy;

    /// <summary>
    /// The optional syncStatus defaults to null and is handed unchanged to the sync child, so that
    /// child receives null whenever the caller omits it.
    /// </summary>
    public SettingsViewModel(
        ISettingsService settingsService,
        IAuthenticationService authService,
        IDatabaseHealthService healthService,
        IFilePickerService filePickerService,
        IAuditService auditService,
        SyncConfigProvider syncConfigProvider,
        IConnectivityService connectivityService,
        ISyncApiClient syncApiClient,
        ISyncOrchestrator syncOrchestrator,
        ILicenseService licenseService,
        INotificationService notificationService,
        IReminderService reminderService,
        SyncStatusTracker? syncStatus = null)
    {
        // 3. Initialize Sub-ViewModels
        Business = new BusinessSettingsViewModel(settingsService, auditService);
        General = new GeneralSettingsViewModel(settingsService, auditService);
        Security = new SecuritySettingsViewModel(authService, auditService);
        Backup = new BackupSettingsViewModel(settingsService, filePickerService, auditService);
        Report = new ReportSettingsViewModel(settingsService, filePickerService, auditService);
        DatabaseHealth = new DatabaseHealthViewModel(healthService, auditService);
        Sync = new SyncSettingsViewModel(syncConfigProvider, connectivityService, settingsService, syncApiClient, syncOrchestrator, syncStatus);
        Notifications = new NotificationsSettingsViewModel(reminderService, licenseService);
        License = new LicenseSettingsViewModel(licenseService, notificationService);
        About = new AboutSettingsViewModel(healthService, auditService);
    }

    // 4. Bulk Initialization
    [RelayCommand]
    public async Task InitializeAsync()
    { 
        // IsBusy is raised before the first load and cleared in the finally block, so a load that
        // throws still clears it while the exception propagates to the caller.
        IsBusy = true;
        try
        {
            // Each load is awaited before the next starts, so they never overlap, and an exception
            // in one skips every load after it.
            await Business.LoadSettingsAsync();
            await General.LoadSettingsAsync();
            await Security.LoadSettingsAsync();
            await Backup.LoadSettingsAsync();
            await Report.LoadSettingsAsync();
            // The health child refreshes its snapshot here rather than loading settings; License
            // and About are not loaded by this method.
            await DatabaseHealth.RefreshSnapshotAsync();

            await Sync.LoadSettingsAsync();
            await Notifications.LoadAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    // 5. Helper to check if the user is leaving without saving
    public bool HasUnsavedChanges() =>
        Business.IsDirty ||
        General.IsDirty ||
        Security.IsDirty ||
        Backup.IsDirty ||
        Report.IsDirty;
}
