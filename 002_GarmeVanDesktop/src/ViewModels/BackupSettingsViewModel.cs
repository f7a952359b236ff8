/*
 * Edits the automatic backup policy, which is two switches, a backup folder and a retention count,
 * read from and written to a key-value settings service. LoadSettingsAsync fills the properties,
 * and SaveSettingsAsync writes each value back as a string and then records an audit entry. A
 * PropertyChanged override marks the form dirty whenever an edited property changes, so the load
 * and save paths must clear IsDirty explicitly after assigning values. IsBusy is set for the
 * duration of both operations.
 */
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarmeVan.Application.Common;
using GarmeVan.Application.Services;

namespace GarmeVan.Desktop.ViewModels;

public partial class BackupSettingsViewModel : ObservableObject
{
    private readonly ISettingsService _settingsService;
    private readonly IFilePickerService _filePickerService;
    private readonly IAuditService _auditService;

    [ObservableProperty] private bool _autoBackupEnabled;
    [ObservableProperty] private bool _autoBackupOnExit;
    [ObservableProperty] private string _backupFolder = string.Empty;
    /// <summary>
    /// This is only the starting value; LoadSettingsAsync overwrites it with the stored number.
    /// </summary>
    [ObservableProperty] private int _backupRetentionCount = 30;

    [ObservableProperty] private bool _isDirty;
    [ObservableProperty] private bool _isBusy;

    public BackupSettingsViewModel(
        ISettingsService settingsService,
        IFilePickerService filePickerService,
        IAuditService auditService)
    {
        _settingsService = settingsService;
        _filePickerService = filePickerService;
        _auditService = auditService;
    }

    public async Task LoadSettingsAsync()
    {
        IsBusy = true;
        try
        {
            AutoBackupEnabled = await _settingsService.GetSettingAsync<bool>("AutoBackupEnabled");
            AutoBackupOnExit = await _settingsService.GetSettingAsync<bool>("AutoBackupOnExit");
            BackupRetentionCount = await _settingsService.GetSettingAsync<int>("BackupRetentionCount");
            // Only a null result falls back to the default folder; an empty stored string is kept
            // and would then fail the check on Save.
            BackupFolder = await _settingsService.GetSettingAsync("BackupFolder") ?? AppPaths.DefaultBackupFolder;
            // A stored folder containing "GarmeVan" in any letter case is rewritten to
            // "VeresiyePro" and saved straight away. This happens during loading, not on Save.
            if (BackupFolder.Contains("GarmeVan", StringComparison.OrdinalIgnoreCase))
            {
                BackupFolder = BackupFolder.Replace("GarmeVan", "VeresiyePro", StringComparison.OrdinalIgnoreCase);
                await _settingsService.SetSettingAsync("BackupFolder", BackupFolder);
            }
            // This reset is needed because every assignment above raised PropertyChanged and the
            // override set IsDirty; if an exception skips this line, the form stays dirty.
            IsDirty = false;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Yedekleme ayarları yüklenemedi.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void BrowseBackupFolder()
    {
        var selected = _filePickerService.SelectFolderDialog(BackupFolder);
        // A null or empty result leaves the current folder untouched.
        if (!string.IsNullOrEmpty(selected))
        {
            BackupFolder = selected;
            IsDirty = true;
        }
    }

    [RelayCommand]
    public async Task SaveSettingsAsync()
    {
        // A whitespace-only path is rejected before IsBusy is set, so nothing is written and the
        // dirty flag is kept.
        if (string.IsNullOrWhiteSpace(BackupFolder))
        {
            MessageBox.Show("Yedek klasörü geçerli bir yol olmalıdır.", "Doğrulama Hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        IsBusy = true;
        try
        {
            // Values are stored as strings: bool.ToString gives "True" or "False" and the count
            // gives its decimal digits, e.g. "30". The four writes are separate calls, so a
            // failure part-way leaves the earlier keys updated.
            await _settingsService.SetSettingAsync("AutoBackupEnabled", AutoBackupEnabled.ToString());
            await _settingsService.SetSettingAsync("AutoBackupOnExit", AutoBackupOnExit.ToString());
            await _settingsService.SetSettingAsync("BackupRetentionCount", BackupRetentionCount.ToString());
            await _settingsService.SetSettingAsync("BackupFolder", BackupFolder);

            IsDirty = false;
            // The audit call comes after IsDirty is cleared, so a logging failure still shows a
            // save error even though the settings were already written.
            await _auditService.LogActionAsync("BackupSettingsUpdated", "Settings", Guid.Empty, "Yedekleme politikası ve saklama sayıları güncellendi.");
            MessageBox.Show("Yedekleme ayarları başarıyla kaydedildi.", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Yedekleme ayarları kaydedilemedi.");
            MessageBox.Show($"Kaydetme hatası: {ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // IsDirty must be excluded, or clearing it would immediately set it back to true; IsBusy
        // is excluded so the busy toggles around load and save don't mark the form dirty. The
        // generated setters raise the event only when a value actually changes, so reassigning the
        // same value leaves IsDirty alone.
        if (e.PropertyName != nameof(IsDirty) && e.PropertyName != nameof(IsBusy))
        {
            IsDirty = true;
        }
    }
}
