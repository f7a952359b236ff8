/*
 * Backs the dashboard screen by pulling summary metrics, recent transactions and top debtors from
 * the dashboard service and copying them into bindable properties and collections. When the
 * license grants them, it also loads a 30-day trend and customer risk alerts. It reads backup
 * history to build a last-backup label and a warning banner. The full load runs once at
 * construction, again whenever the license changes, and again after a successful quick backup;
 * further commands show upgrade prompts or open a customer's detail view.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;

namespace GarmeVan.Desktop.ViewModels;

public partial class DashboardViewModel : ViewModelBase
{
    private readonly IDashboardService _dashboardService;
    private readonly INavigationService _navigationService;
    private readonly IBackupService _backupService;
    private readonly INotificationService _notificationService;
    private readonly IReportService _reportService;
    private readonly ILicenseService _licenseService;
    private readonly IUpgradePromptService _upgradePromptService;

    [ObservableProperty]
    private decimal _totalReceivable;

    [ObservableProperty]
    private int _activeCustomersCount;

    [ObservableProperty]
    private decimal _todayDebt;

    [ObservableProperty]
    private decimal _todayPayment;

    [ObservableProperty]
    private int _overdueCustomersCount;

    [ObservableProperty]
    private decimal _monthPayment;

    [ObservableProperty]
    private string _lastBackupDateText = "Yedek Alınmadı";

    [ObservableProperty]
    private bool _isBackupAlertVisible;

    [ObservableProperty]
    private string _backupAlertMessage = string.Empty;

    [ObservableProperty]
    private bool _isBackupAlertCritical;

    [ObservableProperty]
    private bool _hasTrendFeature;

    [ObservableProperty]
    private bool _hasRiskFeature;

    [ObservableProperty]
    private List<DashboardTrendPoint> _trendPoints = new();

    [ObservableProperty]
    private bool _hasTrendData;

    [ObservableProperty]
    private CustomerRiskAlerts? _riskAlerts;

    public ObservableCollection<AccountTransaction> RecentTransactions { get; } = new();
    public ObservableCollection<CustomerDebtDto> TopDebtors { get; } = new();

    public DashboardViewModel(
        IDashboardService dashboardService, 
        INavigationService navigationService, 
        IBackupService backupService, 
        INotificationService notificationService,
        IReportService reportService,
        ILicenseService licenseService,
        IUpgradePromptService upgradePromptService)
    {
        _dashboardService = dashboardService;
        _navigationService = navigationService;
        _backupService = backupService;
        _notificationService = notificationService;
        _reportService = reportService;
        _licenseService = licenseService;
        _upgradePromptService = upgradePromptService;

        // Feature flags are read before the first load because LoadDashboardAsync checks them to
        // decide whether to fetch trend and risk data.
        HasTrendFeature = _licenseService.HasFeature(ProFeature.DashboardTrend);
        HasRiskFeature = _licenseService.HasFeature(ProFeature.CreditLimitRisk);

        // A weak subscription means the license service's event does not by itself keep this view
        // model alive.
        System.Windows.WeakEventManager<ILicenseService, LicenseSnapshot>.AddHandler(_licenseService, nameof(ILicenseService.LicenseChanged), OnLicenseChanged);

        // The load starts here without being awaited, so the constructor returns before the data
        // arrives and the view fills in as properties change.
        LoadDashboardAsync();
    }

    private void OnLicenseChanged(object? sender, LicenseSnapshot snapshot)
    {
        // Flag updates and the reload run through the application dispatcher, which places these
        // property changes on the UI thread.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            HasTrendFeature = _licenseService.HasFeature(ProFeature.DashboardTrend);
            HasRiskFeature = _licenseService.HasFeature(ProFeature.CreditLimitRisk);
            _ = LoadDashboardAsync();
        });
    }

    [RelayCommand]
    private async Task LoadDashboardAsync()
    {
        IsBusy = true;
        ErrorMessage = null;

        // Steps run in order and share one catch, so a failure at any await stops the remaining
        // steps; values already assigned remain, and later ones keep their previous contents.
        try
        {
            var metrics = await _dashboardService.GetMetricsAsync();

            TotalReceivable = metrics.TotalReceivable;
            ActiveCustomersCount = metrics.ActiveCustomersCount;
            TodayDebt = metrics.TodayDebt;
            TodayPayment = metrics.TodayPayment;
            OverdueCustomersCount = metrics.OverdueCustomersCount;
            MonthPayment = metrics.MonthPayment;

            // The collections are cleared and refilled rather than replaced, because they are
            // get-only instances the view is bound to.
            RecentTransactions.Clear();
            foreach (var trx in metrics.RecentTransactions)
            {
                RecentTransactions.Add(trx);
            }

            TopDebtors.Clear();
            foreach (var debtor in metrics.TopDebtors)
            {
                TopDebtors.Add(debtor);
            }

            // Pro Analizlerini Yükleme
            if (HasTrendFeature)
            {
                TrendPoints = await _dashboardService.GetTrendAsync(30);
                // Trend data counts as present only if at least one point has a nonzero debt or
                // collection amount; thirty all-zero days give false.
                HasTrendData = TrendPoints.Any(p => p.DebtAmount != 0 || p.CollectionAmount != 0);
            }
            else
            {
                TrendPoints = new List<DashboardTrendPoint>();
                HasTrendData = false;
            }

            // Without the risk feature the alerts are set to null rather than left at a previous
            // value, so a downgrade hides them.
            RiskAlerts = HasRiskFeature ? await _reportService.GetCustomerRiskAlertsAsync() : null;

            // Yedek Uyarı Kontrolü
            var backupHistory = await _backupService.GetBackupHistoryAsync();
            // Takes the first successful entry in the order the history is returned; failed
            // attempts are skipped.
            var lastSuccessfulBackup = backupHistory.FirstOrDefault(b => b.IsSuccessful);

            if (lastSuccessfulBackup != null)
            {
                LastBackupDateText = lastSuccessfulBackup.StartedAt.LocalDateTime.ToString("dd.MM.yyyy HH:mm");
                // Age is measured as fractional days from the backup's start time to now.
                var daysOld = (DateTimeOffset.Now - lastSuccessfulBackup.StartedAt).TotalDays;

                var settingsService = App.Services.GetRequiredService<ISettingsService>();
                var thresholdStr = await settingsService.GetSettingAsync<int>("WarnIfBackupOlderThanDays");
                // The default threshold is 7 days; a stored setting replaces it only when it is
                // greater than zero, so a zero or negative value keeps 7.
                int threshold = 7;
                if (thresholdStr > 0)
                {
                    threshold = thresholdStr;
                }

                // Example: a backup 8.6 days old with threshold 7 shows the non-critical banner,
                // and Math.Floor turns the age into 8 in the message.
                if (daysOld >= threshold)
                {
                    IsBackupAlertVisible = true;
                    IsBackupAlertCritical = false;
                    BackupAlertMessage = $"DİKKAT: Son başarılı veritabanı yedeğiniz {Math.Floor(daysOld)} gündür alınmamış! Lütfen hemen şimdi verilerinizi yedekleyin.";
                }
                else
                {
                    // Only visibility is reset here; the critical flag and message keep their
                    // earlier values.
                    IsBackupAlertVisible = false;
                }
            }
            else
            {
                // When no backup has ever succeeded, the banner is always shown and marked
                // critical.
                LastBackupDateText = "Yedek Alınmadı";
                IsBackupAlertVisible = true;
                IsBackupAlertCritical = true;
                BackupAlertMessage = "KRİTİK UYARI: Sisteminizde daha önce hiç başarılı veritabanı yedeği alınmamış! Veri kaybını önlemek amacıyla lütfen şimdi ilk yedeğinizi oluşturun.";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "Gösterge paneli yüklenirken bir hata oluştu.";
            Log.Error(ex, "Dashboard verileri yüklenirken hata oluştu.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void RequestTrendUpgrade()
    {
        // Shows the upgrade prompt for the trend feature with a title and a description.
        _upgradePromptService.Request("Gelişmiş Grafik ve Panel", "Günlük borç/tahsilat trendini grafik üzerinde takip edin.");
    }

    [RelayCommand]
    private void RequestRiskUpgrade()
    {
        // Shows the upgrade prompt for the risk alert feature with a title and a description.
        _upgradePromptService.Request("Borç Limiti ve Risk Uyarıları", "Kredi limitini aşan veya kritik seviyeye yaklaşan müşterileri anında görün.");
    }

    [RelayCommand]
    private void NavigateToCustomerDetail(Guid customerId)
    {
        // The detail view model is resolved from the container on each call and told which
        // customer to load before it is handed to navigation.
        var detailVm = App.Services.GetRequiredService<CustomerDetailViewModel>();
        detailVm.LoadCustomer(customerId);
        _navigationService.NavigateTo(detailVm);
    }
    [RelayCommand]
    private async Task QuickBackupAsync()
    {
        IsBusy = true;

        try
        {
            // Backups started from the dashboard are tagged as manual.
            var request = new BackupRequest
            {
                BackupType = GarmeVan.Domain.Enums.BackupType.Manual
            };

            var result = await _backupService.CreateBackupAsync(request);

            if (result.IsSuccess)
            {
                _notificationService.ShowSuccess($"Yedekleme başarıyla tamamlandı: {result.FileName}");
                // Reloading after success refreshes the last-backup label and clears or updates
                // the banner.
                await LoadDashboardAsync();
            }
            else
            {
                _notificationService.ShowError($"Yedekleme başarısız: {result.ErrorMessage}");
            }
        }
        catch (Exception ex)
        {
            // Exceptions are shown to the user as a notification with their message, not through
            // ErrorMessage as in the dashboard load.
            _notificationService.ShowError($"Yedekleme sırasında hata: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }
}
