/*
 * Drives a database health screen whose observable properties show their starting text until
 * RefreshSnapshotAsync copies a snapshot from IDatabaseHealthService into them. The other commands
 * test the connection, open the log folder, and copy a plain-text report to the clipboard. That
 * report is built from the properties already loaded, so it shows the last refresh, or the
 * defaults if no refresh has run. IsBusy is raised around the async service calls and cleared in
 * finally blocks, so it returns to false even when a call throws.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Services;

namespace GarmeVan.Desktop.ViewModels;

public partial class DatabaseHealthViewModel : ObservableObject
{
    private readonly IDatabaseHealthService _healthService;
    private readonly IAuditService _auditService;

    /// <summary>
    /// The CommunityToolkit generator turns each [ObservableProperty] field into a public property
    /// that raises PropertyChanged, such as OverallStatusText for this field, and the code below
    /// sets those generated properties.
    /// </summary>
    [ObservableProperty] private string _overallStatusText = "Bilinmiyor";
    [ObservableProperty] private string _connectionStatus = "Yükleniyor...";
    [ObservableProperty] private string _serviceName = "Yok (yerel dosya)";
    [ObservableProperty] private string _serviceStatusText = "Yükleniyor...";

    [ObservableProperty] private string _host = "";
    [ObservableProperty] private int _port;
    [ObservableProperty] private string _databaseName = "veresiye.db";
    [ObservableProperty] private string _serverVersion = "Bilinmiyor";
    [ObservableProperty] private string _clientToolsVersion = "Bilinmiyor";
    [ObservableProperty] private string _databaseSize = "Bilinmiyor";

    [ObservableProperty] private string _lastMigration = "Yok";
    [ObservableProperty] private int _pendingMigrations;

    [ObservableProperty] private int _customerCount;
    [ObservableProperty] private int _activeTransactionCount;
    [ObservableProperty] private string _lastBackupDate = "Hiç yedek alınmadı";

    /// <summary>
    /// No refresh overwrites AppVersion, so the copied report always uses this starting value.
    /// </summary>
    [ObservableProperty] private string _appVersion = "1.0.0";
    [ObservableProperty] private bool _isBusy;

    public DatabaseHealthViewModel(IDatabaseHealthService healthService, IAuditService auditService)
    {
        _healthService = healthService;
        _auditService = auditService;
    }

    /// <summary>
    /// Exposed by the generator as RefreshSnapshotCommand, with the Async suffix dropped, so the
    /// view can bind to it.
    /// </summary>
    [RelayCommand]
    public async Task RefreshSnapshotAsync()
    {
        IsBusy = true;
        try
        {
            var snapshot = await _healthService.GetDatabaseHealthSnapshotAsync(default);
            // Any status other than the three named ones falls back to the same text the property
            // starts with.
            OverallStatusText = snapshot.OverallStatus switch
            {
                HealthStatus.Healthy => "Sağlıklı",
                HealthStatus.Warning => "Uyarı",
                HealthStatus.Critical => "Kritik",
                _ => "Bilinmiyor"
            };

            // If reading a nested part throws partway through, the properties assigned before it
            // keep their new values and the rest keep their old ones.
            ConnectionStatus = snapshot.ConnectionStatus;
            ServiceName = snapshot.ServiceStatus.ServiceName;
            ServiceStatusText = snapshot.ServiceStatus.Status;

            Host = snapshot.Host;
            Port = snapshot.Port;
            DatabaseName = snapshot.DatabaseName;
            ServerVersion = snapshot.DatabaseVersion;
            ClientToolsVersion = snapshot.VersionInfo.ClientToolsVersion;
            DatabaseSize = snapshot.DatabaseSize;

            LastMigration = snapshot.MigrationStatus.LastSuccessfulMigration;
            PendingMigrations = snapshot.MigrationStatus.PendingCount;

            CustomerCount = snapshot.Statistics.CustomerCount;
            ActiveTransactionCount = snapshot.Statistics.ActiveTransactionCount;
            LastBackupDate = snapshot.Statistics.LastBackupDateString;
        }
        catch (Exception ex)
        {
            // The error is logged and shown rather than rethrown, so the command completes
            // normally.
            Log.Error(ex, "Veritabanı sağlık raporu yüklenirken hata oluştu.");
            System.Windows.MessageBox.Show($"Durum yenilenirken hata oluştu: {ex.Message}", "Hata", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        IsBusy = true;
        try
        {
            // Only this boolean decides which message box appears, and no displayed property
            // changes here.
            bool isConnected = await _healthService.IsDatabaseConnectedAsync(default);
            if (isConnected)
            {
                System.Windows.MessageBox.Show("Veritabanı bağlantısı başarıyla sağlandı!", "Bağlantı Başarılı", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            else
            {
                System.Windows.MessageBox.Show("Veritabanı bağlantısı kurulamadı! Veritabanı dosyası açılamadı; ayrıntı için günlük klasörüne bakın.", "Bağlantı Hatası", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenLogFolder()
    {
        try
        {
            var logDir = GarmeVan.Application.Common.AppPaths.Logs;
            if (!System.IO.Directory.Exists(logDir))
            {
                System.IO.Directory.CreateDirectory(logDir);
            }

            // UseShellExecute = true lets the operating system open the folder with its default
            // handler instead of trying to run the path as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(logDir) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Günlük klasörü açılamadı: {ex.Message}", "Hata", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task CopyTechnicalStatusAsync()
    {
        try
        {
            // The timestamp is formatted as day.month.year with 24-hour time.
            var status = $"Veresiye Pro Version: {AppVersion}\n" +
                         $"Windows Version: {Environment.OSVersion}\n" +
                         $"Database File: {Host}\n" +
                         $"Database Connection: {ConnectionStatus}\n" +
                         $"Database Version: {ServerVersion}\n" +
                         $"Database Size: {DatabaseSize}\n" +
                         $"Pending Migrations: {PendingMigrations}\n" +
                         $"Last Backup: {LastBackupDate}\n" +
                         $"Log Folder: {GarmeVan.Application.Common.AppPaths.Logs}\n" +
                         $"Checked At: {DateTime.Now:dd.MM.yyyy HH:mm:ss}";

            System.Windows.Clipboard.SetText(status);
            System.Windows.MessageBox.Show("Teknik durum raporu panoya kopyalandı!", "Başarılı", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

            // The audit entry is written last: if SetText throws, nothing is audited, and if this
            // call throws, the error box follows the success box.
            await _auditService.LogActionAsync("CopyTechnicalStatus", "Database", Guid.Empty, "Teknik durum raporu panoya kopyalandı.");
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Kopyalama başarısız: {ex.Message}", "Hata", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }
}
