/*
 * Backs an About screen that shows fixed product strings plus the runtime and OS versions, which
 * are read once at construction. Three commands hand a folder or document path to the Windows
 * shell, and the folder commands create their folder first. The fourth command awaits a database
 * health snapshot, builds a plain-text report from it and the stored version strings, copies the
 * report to the clipboard and then writes an audit entry. Each command catches its own exceptions
 * and shows them in a message box, so failures do not leave the command.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarmeVan.Application.Common;
using GarmeVan.Application.Services;

namespace GarmeVan.Desktop.ViewModels;

public partial class AboutViewModel : ViewModelBase
{
    private readonly IDatabaseHealthService _healthService;
    private readonly IAuditService _auditService;

    /// <summary>
    /// These are fixed literals that are never reloaded; AppVersion also supplies the version line
    /// of the copied diagnostics report.
    /// </summary>
    [ObservableProperty] private string _appName = "Veresiye Pro";
    [ObservableProperty] private string _appVersion = "1.0.0";
    [ObservableProperty] private string _buildDate = "Temmuz 2026";
    [ObservableProperty] private string _manufacturer = "Örnek Yazılım Ltd.";
    [ObservableProperty] private string _copyright = "© 2026 Örnek Yazılım Ltd. Tüm hakları saklıdır.";

    [ObservableProperty] private string _dotNetVersion;
    [ObservableProperty] private string _osVersion;

    public AboutViewModel(IDatabaseHealthService healthService, IAuditService auditService)
    {
        _healthService = healthService;
        _auditService = auditService;

        // These are captured once here, so the report shows the values of the running process
        // rather than anything stored.
        DotNetVersion = Environment.Version.ToString();
        OsVersion = Environment.OSVersion.ToString();
    }

    [RelayCommand]
    private void OpenDataFolder()
    {
        try
        {
            var dataFolder = AppPaths.Root;
            // CreateDirectory does nothing when the folder already exists, and creating it first
            // gives the shell a real folder to open instead of a missing path.
            Directory.CreateDirectory(dataFolder);
            // UseShellExecute is required because a folder is not an executable; the shell opens
            // it in the default file manager.
            Process.Start(new ProcessStartInfo(dataFolder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Veri klasörü açılamadı: {ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void OpenLogFolder()
    {
        try
        {
            var logFolder = AppPaths.Logs;
            Directory.CreateDirectory(logFolder);
            Process.Start(new ProcessStartInfo(logFolder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Log klasörü açılamadı: {ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void OpenUserManual()
    {
        try
        {
            // The path is resolved against the executable's base directory, not the working
            // directory or the data folder; a missing file gets an informational notice rather
            // than an error.
            var manualPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "docs", "USER_GUIDE.md");
            if (File.Exists(manualPath))
            {
                Process.Start(new ProcessStartInfo(manualPath) { UseShellExecute = true });
            }
            else
            {
                MessageBox.Show("Kullanım kılavuzu dosyası (USER_GUIDE.md) bulunamadı.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Kullanım kılavuzu açılamadı: {ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task CopyTechnicalDiagnosticsAsync()
    {
        try
        {
            // This is awaited first, so if the snapshot call throws, nothing is copied and no
            // audit entry is written.
            var snapshot = await _healthService.GetDatabaseHealthSnapshotAsync();
            var logFolder = AppPaths.Logs;
            
            // Lines are joined with a bare \n, and the timestamp is local time written as
            // day.month.year with 24-hour hours, minutes and seconds.
            var details = $"Veresiye Pro Version: {AppVersion}\n" +
                          $"Windows Version: {OsVersion}\n" +
                          $".NET Runtime Version: {DotNetVersion}\n" +
                          $"Database File: {snapshot.Host}\n" +
                          $"Database Connection: {snapshot.ConnectionStatus}\n" +
                          $"Database Size: {snapshot.DatabaseSize}\n" +
                          $"Pending Migrations: {snapshot.MigrationStatus.PendingCount}\n" +
                          $"Log Folder: {logFolder}\n" +
                          $"Checked At: {DateTime.Now:dd.MM.yyyy HH:mm:ss}";
            
            Clipboard.SetText(details);
            MessageBox.Show("Teknik durum raporu panoya kopyalandı!", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
            // This runs only after the modal message box is dismissed; if logging throws, the
            // report is already on the clipboard but the failure message is still shown.
            await _auditService.LogActionAsync("CopyTechnicalStatus", "About", Guid.Empty, "Teknik durum raporu kopyalandı.");
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Kopyalama başarısız: {ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
