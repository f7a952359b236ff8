/*
 * Main window view model: it copies navigation, connectivity, sync setup, license and lock state
 * from injected services into bindable properties, and offers commands for navigation, sync,
 * locking and PIN entry. Service event handlers pass their work to the WPF dispatcher before
 * setting properties, because several of these events can fire on background threads. Sync runs
 * start on reconnect, on the manual command, or from a five-minute timer. Each run resolves an
 * ISyncOrchestrator in a new DI scope and hands the outcome to NotifyOutcome, which gets the text
 * from SyncStatusTracker.BuildNotice and lets ShowNotice choose the notification level.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarmeVan.Application.Services;
using GarmeVan.Sync.Connectivity;
using GarmeVan.Sync.Orchestration;

namespace GarmeVan.Desktop.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    private readonly INavigationService _navigationService;
    private readonly IApplicationLockService _lockService;
    private readonly IConnectivityService _connectivityService;
    private readonly INotificationService _notificationService;
    private readonly Sync.Security.SyncConfigProvider _syncConfigProvider;
    private readonly ILicenseService _licenseService;
    private readonly IUpgradePromptService _upgradePromptService;
    /// <summary>
    /// Optional. When null, the badge keeps its initial text, no held notice is shown, and
    /// NotifyOutcome passes a null last-success time and a failure count of 1.
    /// </summary>
    private readonly SyncStatusTracker? _syncStatus;

    // Düzenli periyodik senkron: hata sonrası yeniden deneme + bekleyen kayıt
    // gönderimi.
    private static readonly TimeSpan PeriodicSyncInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Stays null when no WPF Application exists at construction, and then no periodic sync runs at
    /// all.
    /// </summary>
    private DispatcherTimer? _periodicSync;

    [ObservableProperty] private bool _isAppLocked;
    [ObservableProperty] private bool _hasLockError;
    /// <summary>
    /// Switched on when the stored lock mode is exactly "None" at lock time, and cleared by a
    /// successful SaveNewPinAsync.
    /// </summary>
    [ObservableProperty] private bool _isSettingUpNewPin;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanManualSync))]
    private bool _isOnline;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanManualSync))]
    private bool _isSyncConfigured;

    /// <summary>
    /// Senkron butonunun etkinlik koşulu: internet ve sunucu kurulumu ikisi de tamam olmalı.
    /// Her biri değiştiğinde PropertyChanged da ateşlenir; <c>NotifyPropertyChangedFor</c>
    /// olmadan türetilmiş <c>CanManualSync</c> UI'ye hiç bildirilmiyor ve buton hiçbir zaman
    /// etkinleşmiyordu.
    /// </summary>
    public bool CanManualSync => IsOnline && IsSyncConfigured;

    /// <summary>
    /// Hangi menü öğesinin vurgulu olduğu. Detay ve form sayfaları, ait oldukları
    /// listenin bölümüne eşlenir.
    /// </summary>
    [ObservableProperty] private Type? _activeSection;

    /// <summary>
    /// True when the active license grants Pro features. MVVM Source Generator creates
    /// the public property from this field.
    /// </summary>
    [ObservableProperty]
    private bool _isPro;

    /// <summary>
    /// "Yükselt" uyarı kutusunun görünürlüğü.
    /// </summary>
    [ObservableProperty]
    private bool _isUpgradePromptOpen;

    [ObservableProperty]
    private string _syncBadgeText = "Senkron bekliyor";

    [ObservableProperty]
    private string _syncBadgeDetail = string.Empty;

    [ObservableProperty]
    private SyncBadgeSeverity _syncBadgeSeverity = SyncBadgeSeverity.Info;

    [ObservableProperty]
    private string _businessName = "Veresiye Pro";

    [ObservableProperty]
    private string _currentDateStr = string.Empty;

    [ObservableProperty]
    private string _lockErrorMessage = string.Empty;

    [ObservableProperty]
    private string _upgradePromptFeatureName = string.Empty;

    [ObservableProperty]
    private string _upgradePromptDescription = string.Empty;

    public MainViewModel(
        INavigationService navigationService,
        IApplicationLockService lockService,
        IConnectivityService connectivityService,
        INotificationService notificationService,
        Sync.Security.SyncConfigProvider syncConfigProvider,
        ILicenseService licenseService,
        IUpgradePromptService upgradePromptService,
        SyncStatusTracker? syncStatus = null)
    {
        _syncStatus = syncStatus;
        _navigationService = navigationService;
        _lockService = lockService;
        _connectivityService = connectivityService;
        _notificationService = notificationService;
        _syncConfigProvider = syncConfigProvider;
        _licenseService = licenseService;
        _upgradePromptService = upgradePromptService;

        // CurrentView has no backing field and reads through to the navigation service, so its
        // change must be raised by hand here. This handler is attached before NavigateToDashboard
        // runs, so the first navigation already sets ActiveSection.
        _navigationService.CurrentViewChanged += () =>
        {
            OnPropertyChanged(nameof(CurrentView));
            ActiveSection = ResolveActiveSection(CurrentView);
        };

        IsOnline = _connectivityService.IsOnline;
        _connectivityService.ConnectivityChanged += OnConnectivityChanged;

        // The initial value is read before subscribing; after that, OnSyncConfigChanged keeps it
        // in sync.
        IsSyncConfigured = _syncConfigProvider.HasConfiguredSync();
        _syncConfigProvider.ConfigChanged += OnSyncConfigChanged;

        IsPro = _licenseService.IsPro;
        _licenseService.LicenseChanged += OnLicenseChanged;
        _upgradePromptService.PromptRequested += OnUpgradePromptRequested;

        if (_syncStatus is not null)
        {
            ApplyBadge(_syncStatus.GetBadge());
            // Invoke is synchronous, so the tracker's caller waits until the badge is updated.
            // Without a running Application the null-conditional skips the update.
            _syncStatus.Changed += _ =>
                System.Windows.Application.Current?.Dispatcher.Invoke(() => ApplyBadge(_syncStatus.GetBadge()));

            // Açılışta bekletilen bildirim, arayüz boşa çıktığında gösterilir.
            var held = _syncStatus.TakeHeldNotice();
            // ApplicationIdle priority delays the notice until the dispatcher has finished its
            // startup work, so it appears over the loaded window.
            if (held is not null)
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                    () => ShowNotice(held));
        }
        StartPeriodicSync();

        CurrentDateStr = DateTime.Now.ToString("dd MMMM yyyy, dddd");

        // This is a static hook, so the settings page always updates the MainViewModel constructed
        // last.
        BusinessSettingsViewModel.OnBusinessNameSaved = name => BusinessName = name;

        // On lock, an error left over from an earlier attempt is cleared. The lock mode is then
        // checked without awaiting; that method catches its own exceptions.
        _lockService.LockStateChanged += locked =>
        {
            IsAppLocked = locked;
            if (locked)
            {
                LockErrorMessage = string.Empty;
                HasLockError = false;
                _ = CheckLockModeOnLockAsync();
            }
        };

        // Start with Dashboard view by default
        NavigateToDashboard();

        // Started without awaiting, so the default name is visible until the profile loads;
        // failures are only logged.
        _ = LoadBusinessProfileAsync();
    }

    public object? CurrentView => _navigationService.CurrentView;

    /// <summary>
    /// Etkin sayfanın menüdeki bölümü: müşteri detay/form sayfaları Müşteriler'e,
    /// masraf formu Masraflar'a, ürün sayfaları Ürünler'e aittir.
    /// </summary>
    private static Type? ResolveActiveSection(object? currentView) => currentView switch
    {
        CustomerDetailViewModel or CreateCustomerViewModel or CreateTransactionViewModel
            or CreateInstallmentPlanViewModel =>
                typeof(CustomersViewModel),
        CreateExpenseViewModel =>
            typeof(ExpensesViewModel),
        CreateProductViewModel or ProductDetailViewModel =>
            typeof(ProductsViewModel),
        _ => currentView?.GetType(),
    };

    /// <summary>
    /// Invoke returns as soon as the lambda reaches its first await, so the background caller is
    /// not held for the whole sync run.
    /// </summary>
    private void OnConnectivityChanged(bool online)
    {
        // Must run on the UI thread: this event fires from a background task.
        System.Windows.Application.Current.Dispatcher.Invoke(async () =>
        {
            IsOnline = online;

            // Going offline, or reconnecting with no server configured, only updates IsOnline; no
            // sync is attempted.
            if (!online || !IsSyncConfigured)
            {
                return;
            }

            _notificationService.ShowInfo("İnternet bağlantısı geldi, senkronize ediliyor...");

            // The scope lives until the end of the lambda, so the orchestrator and its
            // dependencies stay alive for the whole awaited run.
            using var scope = App.Services.CreateScope();
            var orchestrator = scope.ServiceProvider.GetRequiredService<ISyncOrchestrator>();
            var outcome = await orchestrator.RunAsync();

            // Uses the manual = true default, so BuildNotice treats a reconnect run the same as a
            // button press.
            NotifyOutcome(outcome);
        });
    }

    private void ApplyBadge(SyncBadge badge)
    {
        SyncBadgeText = badge.Text;
        SyncBadgeDetail = badge.Detail;
        SyncBadgeSeverity = badge.Severity;
    }

    private void StartPeriodicSync()
    {
        // Without a WPF Application there is no dispatcher to host the timer, so periodic sync is
        // skipped.
        if (System.Windows.Application.Current is null)
        {
            return;
        }

        _periodicSync = new DispatcherTimer { Interval = PeriodicSyncInterval };
        // DispatcherTimer raises Tick on the UI thread, so CanManualSync is read there. A tick
        // while offline or unconfigured does nothing, but the timer keeps running.
        _periodicSync.Tick += async (_, _) =>
        {
            if (!CanManualSync)
            {
                return;
            }

            // Any exception from the run is logged as a warning, so a failed round does not escape
            // the async void handler. The next tick tries again.
            try
            {
                // Senkron turu UI thread'inde yapılmaz; yalnızca sonuç UI'da gösterilir.
                // Servisler her turda yeni bir scope içinde çözümlenir.
                var outcome = await Task.Run(async () =>
                {
                    // The scope is created and disposed inside the worker task, so resolution and
                    // the run both happen off the UI thread.
                    using var scope = App.Services.CreateScope();
                    return await scope.ServiceProvider
                        .GetRequiredService<ISyncOrchestrator>()
                        .RunAsync();
                });

                // Otomatik turda hangi sonucun bildirileceğine BuildNotice karar verir.
                NotifyOutcome(outcome, manual: false);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Düzenli senkron turu çalıştırılamadı.");
            }
        };
        // DispatcherTimer raises its first Tick only after a full interval, so the first automatic
        // run comes five minutes after construction, not at startup.
        _periodicSync.Start();
    }

    private void OnSyncConfigChanged()
    {
        // The event carries no data, so the provider is asked again. The setter also raises
        // CanManualSync.
        System.Windows.Application.Current.Dispatcher.Invoke(() => IsSyncConfigured = _syncConfigProvider.HasConfiguredSync());
    }

    private void OnLicenseChanged(object? sender, LicenseSnapshot snapshot)
    {
        // The event may fire on a background thread; the bound property must be
        // set on the UI thread.
        System.Windows.Application.Current.Dispatcher.Invoke(() => IsPro = snapshot.IsPro);
    }

    private void OnUpgradePromptRequested(object? sender, UpgradePromptRequest request)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            UpgradePromptFeatureName = request.FeatureName;
            // A null description becomes empty, so the prompt shows no leftover text from an
            // earlier request.
            UpgradePromptDescription = request.Description ?? string.Empty;
            IsUpgradePromptOpen = true;
        });
    }

    [RelayCommand]
    private void CloseUpgradePrompt() => IsUpgradePromptOpen = false;

    [RelayCommand]
    private void OpenLicenseSettings()
    {
        // The prompt is closed first, so it does not stay open over the settings page.
        IsUpgradePromptOpen = false;
        _navigationService.NavigateTo<SettingsViewModel>();
    }

    [RelayCommand]
    private async Task SyncNowAsync()
    {
        // Belt-and-suspenders: the button is disabled in the UI whenever this is
        // false, but bail out here too in case the button set ever drifts.
        if (!CanManualSync)
        {
            return;
        }

        // Exceptions from the run are not caught here; they surface through the command's task.
        using var scope = App.Services.CreateScope();
        var orchestrator = scope.ServiceProvider.GetRequiredService<ISyncOrchestrator>();
        var outcome = await orchestrator.RunAsync();

        NotifyOutcome(outcome);
    }

    /// <summary>
    /// Senkron sonuçlarının ortak bildirim kuralı: metin
    /// <see cref="SyncStatusTracker.BuildNotice"/> ile üretilir ve seviyesine göre
    /// gösterilir. Eşleme: Success=ShowSuccess, Neutral=ShowInfo, diğerleri=ShowWarning.
    /// </summary>
    private void NotifyOutcome(SyncOutcome outcome, bool manual = true)
    {
        // Without a tracker, the failure count defaults to 1. When BuildNotice returns null,
        // nothing is shown; this is how automatic runs can stay silent.
        var notice = SyncStatusTracker.BuildNotice(
            outcome, manual, _syncStatus?.LastSuccessAt, _syncStatus?.ConsecutiveFailures ?? 1);

        if (notice is not null)
            ShowNotice(notice);
    }

    private void ShowNotice(SyncNotice notice)
    {
        // Ok maps to a success toast and Info to an info toast. Any other severity falls through
        // to a warning.
        switch (notice.Severity)
        {
            case SyncBadgeSeverity.Ok:
                _notificationService.ShowSuccess(notice.Text);
                break;
            case SyncBadgeSeverity.Info:
                _notificationService.ShowInfo(notice.Text);
                break;
            // Every severity other than Ok and Info is shown as a warning.
            default:
                _notificationService.ShowWarning(notice.Text);
                break;
        }
    }

    private async Task CheckLockModeOnLockAsync()
    {
        // Any failure, including a DI or storage error, leaves IsSettingUpNewPin false, so the
        // normal PIN entry is shown instead of PIN setup.
        try
        {
            using var scope = App.Services.CreateScope();
            var authService = scope.ServiceProvider.GetRequiredService<IAuthenticationService>();
            var mode = await authService.GetLockModeAsync();
            // The comparison is ordinal and case-sensitive, so only the exact string "None" turns
            // on PIN setup.
            IsSettingUpNewPin = mode == "None";
        }
        catch { IsSettingUpNewPin = false; }
    }

    [RelayCommand]
    private void ManualLock() => _lockService.Lock();

    [RelayCommand]
    public async Task<bool> UnlockWithPinAsync(string pin)
    {
        // Empty or whitespace-only input is rejected before any service is resolved or any audit
        // entry is written.
        if (string.IsNullOrWhiteSpace(pin))
        {
            HasLockError = true;
            LockErrorMessage = "Lütfen PIN kodunuzu girin.";
            return false;
        }

        using var scope = App.Services.CreateScope();
        var authService = scope.ServiceProvider.GetRequiredService<IAuthenticationService>();
        var auditService = scope.ServiceProvider.GetRequiredService<IAuditService>();

        // The PIN is trimmed before checking, so " 1234 " is validated as "1234".
        if (await authService.ValidatePasswordOrPinAsync(pin.Trim()))
        {
            HasLockError = false;
            LockErrorMessage = string.Empty;
            // Unlock runs before the audit write, so the lock screen clears even while the log
            // entry is still pending.
            _lockService.Unlock();
            await auditService.LogActionAsync("LoginSuccess", "AppUser", Guid.Empty, "Uygulama kilidi açıldı.");
            return true;
        }
        else
        {
            // The failed-attempt count is read only to put into the audit message; this method
            // does not limit or delay later attempts.
            var failedCount = await authService.GetFailedLoginCountAsync();
            HasLockError = true;
            LockErrorMessage = "Hatalı PIN kodu! Lütfen tekrar deneyin.";
            await auditService.LogActionAsync("FailedLoginAttempt", "AppUser", Guid.Empty, $"Hatalı PIN girişi. Toplam: {failedCount}");
            return false;
        }
    }

    [RelayCommand]
    public async Task<bool> SaveNewPinAsync(string pin)
    {
        // Accepts 4 to 6 characters, all digits: "1234" and "123456" pass, while "123", "1234567"
        // and "12a4" fail. Because every character must be a digit, no whitespace can get through,
        // and the later Trim never changes the value.
        if (string.IsNullOrWhiteSpace(pin) || pin.Length < 4 || pin.Length > 6 || !pin.All(char.IsDigit))
        {
            HasLockError = true;
            LockErrorMessage = "PIN kodu yalnızca 4 ile 6 haneli rakamlardan oluşmalıdır.";
            return false;
        }

        using (var scope = App.Services.CreateScope())
        {
            var authService = scope.ServiceProvider.GetRequiredService<IAuthenticationService>();
            var auditService = scope.ServiceProvider.GetRequiredService<IAuditService>();

            // Stores the lock mode as "Pin" together with the new code. This does not unlock the
            // app; unlocking still goes through UnlockWithPinAsync.
            await authService.SetLockModeAsync("Pin", pin.Trim());
            await auditService.LogActionAsync("LockEnabledQuick", "AppUser", Guid.Empty, "Yeni PIN kodu belirlendi.");
        }
        // Clearing this flag returns the lock screen from PIN setup to normal PIN entry.
        IsSettingUpNewPin = false;
        HasLockError = false;
        LockErrorMessage = string.Empty;
        return true;
    }

    private async Task LoadBusinessProfileAsync()
    {
        try
        {
            using var scope = App.Services.CreateScope();
            var settingsService = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            var profile = await settingsService.GetBusinessProfileAsync();

            // A missing profile, or one with a blank name, keeps the current BusinessName.
            if (profile is not null && !string.IsNullOrWhiteSpace(profile.BusinessName))
            {
                BusinessName = profile.BusinessName;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "İşletme profili yüklenirken hata oluştu.");
        }
    }

    [RelayCommand]
    private void NavigateToDashboard() => _navigationService.NavigateTo<DashboardViewModel>();

    [RelayCommand]
    private void NavigateToCustomers() => _navigationService.NavigateTo<CustomersViewModel>();

    [RelayCommand]
    private void NavigateToTransactions() => _navigationService.NavigateTo<TransactionsViewModel>();

    [RelayCommand]
    private void NavigateToOverdue() => _navigationService.NavigateTo<OverdueViewModel>();

    [RelayCommand]
    private void NavigateToReports() => _navigationService.NavigateTo<ReportsViewModel>();

    [RelayCommand]
    private void NavigateToExpenses()
    {
        // Defense-in-depth: without the Pro feature, show the upgrade prompt instead.
        if (!_licenseService.HasFeature(ProFeature.Expenses))
        {
            // The page stays where it is. The prompt appears through OnUpgradePromptRequested when
            // the service raises PromptRequested.
            _upgradePromptService.Request(
                "Kasa ve Masraf Takibi",
                "Masraflarınızı kategori bazında takip edin, aylık özetleri görün.");
            return;
        }
        _navigationService.NavigateTo<ExpensesViewModel>();
    }

    [RelayCommand]
    private void NavigateToProducts()
    {
        // Defense-in-depth: see NavigateToExpenses.
        if (!_licenseService.HasFeature(ProFeature.Products))
        {
            // Same gate as expenses, checked against the Products feature.
            _upgradePromptService.Request(
                "Ürün, Stok ve Barkod",
                "Ürünlerinizi barkodla takip edin, stok giriş/çıkışlarını kaydedin.");
            return;
        }
        _navigationService.NavigateTo<ProductsViewModel>();
    }

    [RelayCommand]
    private void NavigateToBackup() => _navigationService.NavigateTo<BackupViewModel>();

    [RelayCommand]
    private void NavigateToSettings() => _navigationService.NavigateTo<SettingsViewModel>();

    [RelayCommand]
    private void NavigateToAbout() => _navigationService.NavigateTo<AboutViewModel>();
}
