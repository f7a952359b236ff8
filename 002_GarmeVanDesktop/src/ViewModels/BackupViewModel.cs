/*
 * Drives the backup screen: it loads the backup policy settings into bindable properties, lists
 * local backup history and cloud backups, and exposes commands to save the settings, create,
 * validate, restore and delete local backups, upload a cloud backup, and import data from an older
 * installation or backup file. The constructor reads the cloud-backup license flag, subscribes
 * weakly to license changes, and starts InitializeAsync without awaiting it. InitializeAsync loads
 * the settings, then the local history, then the cloud list. Long-running commands share IsBusy
 * and ProgressText, and reset IsBusy in a finally block. A successful restore or legacy import
 * launches the current executable again and shuts this instance down.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Microsoft.EntityFrameworkCore;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Application.Services;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Common;
using GarmeVan.Infrastructure.Persistence;
using System.Diagnostics;

namespace GarmeVan.Desktop.ViewModels;

public partial class BackupViewModel : ViewModelBase
{
    /// <summary>
    /// Shared context used directly only to write a validation result onto a history row and to
    /// remove a deleted row. The history list itself comes from _backupService.
    /// </summary>
    private readonly GarmeVanDbContext _context;
    private readonly IBackupService _backupService;
    private readonly IRestoreService _restoreService;
    private readonly IBackupValidationService _validationService;
    private readonly ISettingsService _settingsService;
    private readonly INotificationService _notificationService;
    private readonly IDialogService _dialogService;
    private readonly IFilePickerService _filePickerService;
    private readonly IDatabaseMaintenanceService _maintenanceService;
    private readonly ICloudBackupService _cloudBackupService;
    private readonly ILicenseService _licenseService;
    private readonly IUpgradePromptService _upgradePromptService;
    private readonly ILegacyImportService _legacyImportService;

    [ObservableProperty]
    private string _lastBackupDate = "Yedek Alınmadı";

    [ObservableProperty]
    private string _lastBackupStatus = "Bilinmiyor";

    /// <summary>
    /// Counts only successful history entries. Failed attempts still appear in Backups but are
    /// excluded here and from DiskUsageText.
    /// </summary>
    [ObservableProperty]
    private int _backupCount = 0;

    [ObservableProperty]
    private string _diskUsageText = "0 MB";

    [ObservableProperty]
    private string _currentBackupFolder = string.Empty;

    /// <summary>
    /// These initializers only hold until LoadSettingsAsync overwrites them with the stored values.
    /// </summary>
    [ObservableProperty]
    private bool _isAutoBackupEnabled = true;

    [ObservableProperty]
    private bool _isAutoBackupOnExitEnabled = true;

    /// <summary>
    /// LoadSettingsAsync also falls back to 30 when the stored value is zero or negative.
    /// </summary>
    [ObservableProperty]
    private int _backupRetentionCount = 30;

    [ObservableProperty]
    private int _warnIfBackupOlderThanDays = 7;

    [ObservableProperty]
    private bool _validateBackupAfterCreation = true;

    /// <summary>
    /// Holds every history entry, failed ones included, in the order the backup service returns
    /// them.
    /// </summary>
    public ObservableCollection<BackupHistory> Backups { get; } = new();

    /// <summary>
    /// Fallback target for the restore, validate and delete commands when they are invoked without
    /// a row parameter.
    /// </summary>
    [ObservableProperty]
    private BackupHistory? _selectedBackup;

    [ObservableProperty]
    private string _progressText = string.Empty;

    /// <summary>
    /// Recomputed from the license on construction and again on each LicenseChanged event, so cloud
    /// controls follow license upgrades without reopening the screen.
    /// </summary>
    [ObservableProperty]
    private bool _hasCloudBackupFeature;

    public ObservableCollection<CloudBackupSummary> CloudBackups { get; } = new();

    public BackupViewModel(
        GarmeVanDbContext context,
        IBackupService backupService,
        IRestoreService restoreService,
        IBackupValidationService validationService,
        ISettingsService settingsService,
        INotificationService notificationService,
        IDialogService dialogService,
        IFilePickerService filePickerService,
        IDatabaseMaintenanceService maintenanceService,
        ICloudBackupService cloudBackupService,
        ILicenseService licenseService,
        IUpgradePromptService upgradePromptService,
        ILegacyImportService legacyImportService)
    {
        _context = context;
        _backupService = backupService;
        _restoreService = restoreService;
        _validationService = validationService;
        _settingsService = settingsService;
        _notificationService = notificationService;
        _dialogService = dialogService;
        _filePickerService = filePickerService;
        _maintenanceService = maintenanceService;
        _cloudBackupService = cloudBackupService;
        _licenseService = licenseService;
        _upgradePromptService = upgradePromptService;
        _legacyImportService = legacyImportService;

        HasCloudBackupFeature = _licenseService.HasFeature(ProFeature.CloudBackup);
        // The weak event manager keeps the license service from holding a strong reference to this
        // view model, so subscribing does not by itself keep the screen alive.
        System.Windows.WeakEventManager<ILicenseService, LicenseSnapshot>.AddHandler(_licenseService, nameof(ILicenseService.LicenseChanged), OnLicenseChanged);

        // Fire-and-forget: InitializeAsync catches its own exceptions, so the discarded task does
        // not surface faults. The view model is usable before loading finishes.
        _ = InitializeAsync();
    }

    private void OnLicenseChanged(object? sender, LicenseSnapshot snapshot)
    {
        // The change is marshalled onto the UI dispatcher because the event may be raised off the
        // UI thread, and bound properties must change on it.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            HasCloudBackupFeature = _licenseService.HasFeature(ProFeature.CloudBackup);
        });
    }

    /// <summary>
    /// Only LoadSettingsAsync can abort the sequence, because both refresh methods catch their own
    /// exceptions. If settings fail to load, neither list is filled.
    /// </summary>
    private async Task InitializeAsync()
    {
        IsBusy = true;
        try
        {
            await LoadSettingsAsync();
            await RefreshHistoryAsync();
            await RefreshCloudBackupsAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Yedekleme ekranı ilklendirilirken hata.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadSettingsAsync()
    {
        IsAutoBackupEnabled = await _settingsService.GetSettingAsync<bool>("AutoBackupEnabled", default);
        IsAutoBackupOnExitEnabled = await _settingsService.GetSettingAsync<bool>("AutoBackupOnExit", default);
        
        int retention = await _settingsService.GetSettingAsync<int>("BackupRetentionCount", default);
        // A stored 14 is kept as 14, while a stored 0 or a negative value becomes 30. The
        // warning-days value below falls back to 7 the same way.
        BackupRetentionCount = retention > 0 ? retention : 30;

        int warnDays = await _settingsService.GetSettingAsync<int>("WarnIfBackupOlderThanDays", default);
        WarnIfBackupOlderThanDays = warnDays > 0 ? warnDays : 7;

        ValidateBackupAfterCreation = await _settingsService.GetSettingAsync<bool>("ValidateBackupAfterCreation", default);

        string savedFolder = await _settingsService.GetSettingAsync("BackupFolder", default);

        // Marka değişikliği sonrası eski "GarmeVan" adını içeren kayıtlı yedek klasörü yolları
        // yeni "VeresiyePro" adına çevrilip kaydediliyor.
        // Bu adı içermeyen özel klasörlere dokunulmaz.
        if (!string.IsNullOrEmpty(savedFolder) &&
            savedFolder.Contains("GarmeVan", StringComparison.OrdinalIgnoreCase))
        {
            // Every case-insensitive occurrence of the old name in the path is replaced, and the
            // result is written back at once. The next load no longer matches, so the migration
            // runs only once per stored path.
            savedFolder = savedFolder.Replace("GarmeVan", "VeresiyePro", StringComparison.OrdinalIgnoreCase);
            await _settingsService.SetSettingAsync("BackupFolder", savedFolder, false, default);
        }

        // An empty or missing folder falls back to the default path. That fallback is not stored
        // until SaveSettingsAsync runs.
        if (string.IsNullOrEmpty(savedFolder))
        {
            savedFolder = AppPaths.DefaultBackupFolder;
        }
        CurrentBackupFolder = savedFolder;
    }

    [RelayCommand]
    private async Task SaveSettingsAsync()
    {
        IsBusy = true;
        ProgressText = "Ayarlar kaydediliyor...";
        try
        {
            // The keys are written one at a time. If a later write throws, the earlier ones stay
            // saved and the user sees the error message.
            await _settingsService.SetSettingAsync("AutoBackupEnabled", IsAutoBackupEnabled, false, default);
            await _settingsService.SetSettingAsync("AutoBackupOnExit", IsAutoBackupOnExitEnabled, false, default);
            await _settingsService.SetSettingAsync("BackupRetentionCount", BackupRetentionCount, false, default);
            await _settingsService.SetSettingAsync("WarnIfBackupOlderThanDays", WarnIfBackupOlderThanDays, false, default);
            await _settingsService.SetSettingAsync("ValidateBackupAfterCreation", ValidateBackupAfterCreation, false, default);
            await _settingsService.SetSettingAsync("BackupFolder", CurrentBackupFolder, false, default);

            // Audit Log
            var auth = App.Services.GetRequiredService<IAuthenticationService>();
            var user = await auth.GetCurrentUserAsync();
            var audit = App.Services.GetRequiredService<IAuditService>();
            await audit.LogActionAsync("BackupSettingsUpdate", "ApplicationSetting", Guid.Empty, $"Yedekleme politikası ve saklama ayarları güncellendi.", null, null, user.Id);

            _notificationService.ShowSuccess("Yedekleme ayarları başarıyla güncellendi.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Yedekleme ayarları kaydedilemedi.");
            _notificationService.ShowError("Ayarlar Kaydedilemedi: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RefreshHistoryAsync()
    {
        try
        {
            // Backups is cleared only after the service returns, so a failed fetch leaves the
            // previous list on screen.
            var list = await _backupService.GetBackupHistoryAsync();
            Backups.Clear();

            long totalSizeBytes = 0;
            int count = 0;

            foreach (var item in list)
            {
                Backups.Add(item);
                if (item.IsSuccessful)
                {
                    count++;
                    totalSizeBytes += item.FileSizeBytes;
                }
            }

            BackupCount = count;
            DiskUsageText = FormatDiskUsage(totalSizeBytes);

            // The first successful entry in the service's order is taken as the latest one. For
            // example, a list of failed, success A, success B shows A.
            var lastSuccess = list.FirstOrDefault(b => b.IsSuccessful);
            if (lastSuccess != null)
            {
                // StartedAt is converted to local time before it is formatted for display.
                LastBackupDate = lastSuccess.StartedAt.LocalDateTime.ToString("dd.MM.yyyy HH:mm");
                LastBackupStatus = "Başarılı";
            }
            else
            {
                LastBackupDate = "Yedek Alınmadı";
                LastBackupStatus = "Yedek Yok";
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Yedek geçmişi çekilemedi.");
        }
    }

    /// <summary>
    /// Sizes of 1 MiB and above are shown in MB, anything smaller in KB, with up to two decimals.
    /// For example, 1,572,864 bytes gives "1.5 MB", 512,000 gives "500 KB" and 0 gives "0 KB".
    /// </summary>
    private static string FormatDiskUsage(long totalBytes)
    {
        if (totalBytes >= 1024L * 1024)
        {
            return $"{totalBytes / (1024d * 1024d):0.##} MB";
        }

        return $"{totalBytes / 1024d:0.##} KB";
    }

    [RelayCommand]
    private async Task RefreshCloudBackupsAsync()
    {
        try
        {
            // The cloud list is cleared only after a successful fetch. A failure keeps the old
            // entries and is logged only as a warning, with no notification.
            var list = await _cloudBackupService.GetCloudBackupsAsync();
            CloudBackups.Clear();
            foreach (var item in list)
            {
                CloudBackups.Add(item);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Bulut yedek listesi çekilemedi.");
        }
    }

    [RelayCommand]
    private async Task UploadCloudBackupAsync()
    {
        // Without the Pro feature this returns before touching IsBusy, so the screen state is
        // unchanged.
        if (!_upgradePromptService.EnsurePro(
                "Şifreli Bulut Yedekleme",
                "Verilerinizin şifreli bir kopyasını sunucuda saklayın."))
        {
            return;
        }
        IsBusy = true;
        ProgressText = "Veriler dışa aktarılıyor ve buluta yükleniyor...";
        try
        {
            var id = await _cloudBackupService.UploadCloudBackupAsync();
            // A null id means the service reported failure without throwing. It gets its own
            // message, separate from exceptions caught below.
            if (id.HasValue)
            {
                _notificationService.ShowSuccess("Bulut yedeği başarıyla oluşturuldu.");
                await RefreshCloudBackupsAsync();
            }
            else
            {
                _notificationService.ShowError("Bulut yedeği oluşturulamadı. Sunucuya ulaşılamadı ya da istek reddedildi.");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Bulut yedeği oluşturulurken hata.");
            _notificationService.ShowError("Hata: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CreateManualBackupAsync()
    {
        IsBusy = true;
        ProgressText = "Veritabanı yedekleniyor...";
        try
        {
            // CurrentBackupFolder may hold a folder picked with BrowseBackupFolder but not yet
            // saved, so a manual backup goes to that folder right away.
            var request = new BackupRequest
            {
                TargetDirectory = CurrentBackupFolder,
                BackupType = BackupType.Manual
            };

            var result = await _backupService.CreateBackupAsync(request);

            if (result.IsSuccess)
            {
                // History is refreshed before the dialog so the new entry and totals are already
                // visible behind it.
                await RefreshHistoryAsync();
                string details = $"Dosya Adı: {result.FileName}\n" +
                                 $"Boyut: {result.FileSizeBytes / 1024 / 1024} MB\n" +
                                 $"Süre: {result.DurationMs} ms\n" +
                                 $"Konum: {result.FilePath}";
                
                _dialogService.ShowMessage("Yedekleme Başarılı", $"Veritabanı yedeği güvenli şekilde oluşturuldu ve doğrulandı.\n\n{details}");
            }
            else
            {
                _notificationService.ShowError("Yedekleme başarısız: " + result.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Manuel yedek alınırken hata.");
            _notificationService.ShowError("Hata: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RestoreBackupAsync(BackupHistory? backup)
    {
        // An explicit row parameter wins over the current selection.
        var target = backup ?? SelectedBackup;
        if (target == null)
        {
            _notificationService.ShowWarning("Lütfen geri yükleme yapılacak yedek kaydını seçin.");
            return;
        }

        // The file check comes first so that a missing file never reaches legacy detection,
        // confirmation or validation.
        if (!File.Exists(target.FilePath))
        {
            _notificationService.ShowError("Hata: Seçilen yedek dosyası fiziksel olarak diskte bulunamadı.");
            return;
        }

        // An old-format backup is routed to the import path instead of a restore, and declining
        // the prompt simply returns.
        if (_legacyImportService.IsLegacyBackupFile(target.FilePath))
        {
            if (_dialogService.ShowConfirmation(
                "Eski Sürüm Yedeği",
                $"'{target.FileName}' eski Veresiye Pro sürümünün (1.0.x, PostgreSQL) yedeği; geri yükleme ile açılmaz.\n\n" +
                "Bu yedekteki veriler yeni sürüme içe aktarılsın mı? Yedek dosyası değiştirilmez."))
            {
                await ImportLegacyAsync(LegacySourceKind.BackupFile, target.FilePath);
            }
            return;
        }

        bool confirm = _dialogService.ShowConfirmation(
            "KRİTİK UYARI: VERİTABANI GERİ YÜKLEME",
            $"Seçilen '{target.FileName}' yedeğini geri yüklemek istediğinize emin misiniz?\n\n" +
            "UYARI: Bu işlem mevcut tüm verilerinizi seçilen yedek tarihindeki verilerle değiştirecektir! " +
            "Geri yükleme öncesinde mevcut veritabanınızın güvenlik yedeği otomatik olarak alınacaktır.\n\n" +
            "Devam etmek istiyor musunuz?");

        if (!confirm)
        {
            return;
        }

        IsBusy = true;
        ProgressText = "Yedek dosyası doğrulanıyor...";
        try
        {
            // Önce doğrula
            var validation = await _validationService.ValidateBackupAsync(target.FilePath);
            // Only the status "Invalid" stops the restore. Any other status proceeds. The throw
            // lands in the catch below, which shows the error dialog.
            if (validation.Status == "Invalid")
            {
                throw new InvalidOperationException("Seçilen yedek dosyası geçersiz veya bozuk.");
            }

            ProgressText = "Geri yükleme gerçekleştiriliyor. Lütfen bekleyin...";
            var request = new RestoreRequest
            {
                BackupFilePath = target.FilePath
            };

            var result = await _restoreService.RestoreBackupAsync(request);

            if (result.IsSuccess)
            {
                _dialogService.ShowMessage(
                    "Geri Yükleme Tamamlandı",
                    "Veritabanı geri yükleme işlemi başarıyla tamamlandı ve cari bakiyeler doğrulandı.\n\n" +
                    "Uygulamanın yeni veritabanı şemasıyla çalışabilmesi için şimdi yeniden başlatılması gerekiyor.");
                
                // Uygulamayı Yeniden Başlat
                Process.Start(Environment.ProcessPath!);
                System.Windows.Application.Current.Shutdown();
            }
            else
            {
                _notificationService.ShowError("Geri yükleme başarısız oldu: " + result.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Geri yükleme sırasında kritik hata.");
            _dialogService.ShowMessage("Geri Yükleme Hatası", "Geri yükleme işlemi başarısız oldu. Orijinal veritabanınız korunmuştur.\n\nHata Detayı: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
            await RefreshHistoryAsync();
        }
    }

    [RelayCommand]
    private async Task ImportLegacyDataAsync()
    {
        // Detection runs even when the MariaDB check succeeds, because its ConfigFound flag
        // decides the second choice.
        var detection = await _legacyImportService.DetectAsync();
        // The installation found on this machine: the MariaDB-era one (the later version, as at startup),
        // else the 1.0.x PostgreSQL one.
        var installed = _legacyImportService.HasMariaDbInstallation() ? LegacySourceKind.MariaDbDatabase
            : detection.ConfigFound ? LegacySourceKind.RunningDatabase : (LegacySourceKind?)null;
        // When an installation is found but the user declines, control falls through to picking a
        // backup file.
        if (installed is { } source)
        {
            var fromInstall = _dialogService.ShowConfirmation(
                "Eski Sürüm Verisini İçe Aktar",
                $"Bu bilgisayarda eski Veresiye Pro sürümünün ({(source == LegacySourceKind.MariaDbDatabase ? "MariaDB" : "1.0.x, PostgreSQL")}) veritabanı bulundu.\n\n" +
                "Veriler oradan aktarılsın mı? (Hayır derseniz bir .backup yedek dosyası seçebilirsiniz.) " +
                "Eski veri silinmez.");
            if (fromInstall)
            {
                await ImportLegacyAsync(source, null);
                return;
            }
        }

        var file = _filePickerService.OpenFileDialog(
            "Eski sürüm yedeği (*.backup)|*.backup|Tüm dosyalar (*.*)|*.*");
        if (string.IsNullOrEmpty(file))
        {
            return;
        }
        // Only files the import service recognizes as legacy backups are accepted. A
        // current-format backup gets a warning pointing to restore instead.
        if (!_legacyImportService.IsLegacyBackupFile(file))
        {
            _dialogService.ShowWarning(
                "Eski Sürüm Yedeği Değil",
                "Seçilen dosya eski sürümün (PostgreSQL, .backup) yedeği değil. Yeni sürümün yedekleri (.sql.gz) yedek geçmişinden Geri Yükle ile açılır.");
            return;
        }
        await ImportLegacyAsync(LegacySourceKind.BackupFile, file);
    }

    /// <summary>
    /// Runs the import in two phases. The first request never replaces data. If it fails with
    /// "TargetNotEmpty" and the user confirms, a second request with ReplaceExistingData set is
    /// sent for the same source and file.
    /// </summary>
    private async Task ImportLegacyAsync(LegacySourceKind source, string? file)
    {
        IsBusy = true;
        ProgressText = "Eski sürüm verisi aktarılıyor ve kaynakla doğrulanıyor. Lütfen bekleyin...";
        try
        {
            var request = new LegacyImportRequest
            {
                Source = source,
                BackupFilePath = file
            };

            var result = await _legacyImportService.ImportAsync(request);

            if (result.ErrorCode == "TargetNotEmpty" && _dialogService.ShowConfirmation(
                    "Mevcut Veri Değiştirilsin mi?",
                    "Yeni sürümün veritabanında kayıt var. Eski sürüm verisi aktarılırsa bu kayıtların YERİNE geçer.\n\nDevam ederseniz önce mevcut verinin otomatik yedeği alınır (yedek alınamazsa hiçbir şey değişmez). Devam edilsin mi?"))
            {
                var replaceRequest = new LegacyImportRequest
                {
                    Source = source,
                    BackupFilePath = file,
                    ReplaceExistingData = true
                };
                result = await _legacyImportService.ImportAsync(replaceRequest);
            }

            if (result.IsSuccess)
            {
                // Notes and unmapped items are only written to the log. The dialog shows the
                // summary text alone.
                foreach (var line in result.Notes.Concat(result.Unmapped))
                {
                    Log.Information("Eski sürüm aktarımı: {Line}", line);
                }

                var text = result.SummaryText();
                // The safety backup path is appended only when the service reports one, typically
                // after a replacing import.
                if (!string.IsNullOrEmpty(result.SafetyBackupPath))
                {
                    text += $"\n\nÖnceki verinin yedeği: {result.SafetyBackupPath}";
                }

                _dialogService.ShowMessage(
                    "Eski Sürüm Verisi Aktarıldı",
                    text + "\n\nUygulama yeni veriyle çalışmak için şimdi yeniden başlatılacak.");

                Process.Start(Environment.ProcessPath!);
                System.Windows.Application.Current.Shutdown();
            }
            else if (result.ErrorCode != "TargetNotEmpty")
            {
                _dialogService.ShowError("Eski Sürüm Verisi Aktarılamadı", result.ErrorMessage ?? "Eski sürüm verisi aktarılamadı.");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Eski sürüm aktarımı sırasında hata.");
            _dialogService.ShowError(
                "Eski Sürüm Verisi Aktarılamadı",
                "Aktarım tamamlanamadı; yeni veritabanı değiştirilmedi. " + ex.Message);
        }
        finally
        {
            // ProgressText is cleared here, unlike the other commands, so the long import message
            // does not stay behind.
            IsBusy = false;
            ProgressText = string.Empty;
        }
    }

    [RelayCommand]
    private async Task ValidateBackupAsync(BackupHistory? backup)
    {
        // Nothing happens when there is neither a parameter nor a selection. Unlike restore, there
        // is no check that the file still exists, so a missing file is left to the validation
        // service.
        var target = backup ?? SelectedBackup;
        if (target == null) return;

        IsBusy = true;
        ProgressText = "Dosya doğrulanıyor...";
        try
        {
            var validation = await _validationService.ValidateBackupAsync(target.FilePath);

            var resultMsg = new System.Text.StringBuilder();
            resultMsg.AppendLine($"Doğrulama Sonucu: {validation.Status}");
            resultMsg.AppendLine($"Dosya Boyutu: {validation.FileSize / 1024} KB");
            resultMsg.AppendLine("Detaylı Analiz Günlükleri:");
            foreach (var log in validation.Logs)
            {
                resultMsg.AppendLine($" - {log}");
            }

            _dialogService.ShowMessage("Yedek Dosyası Doğrulama", resultMsg.ToString());

            // The status is written onto the history entity, and it is marked Modified on the
            // shared context so SaveChangesAsync persists it even if the entity is not tracked
            // yet.
            target.ValidationResult = validation.Status;
            _context.Entry(target).State = EntityState.Modified;
            await _context.SaveChangesAsync();
            await RefreshHistoryAsync();
        }
        catch (Exception ex)
        {
            _notificationService.ShowError("Doğrulama hatası: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DeleteBackupAsync(BackupHistory? backup)
    {
        var target = backup ?? SelectedBackup;
        if (target == null) return;

        bool confirm = _dialogService.ShowConfirmation(
            "Yedeği Sil",
            $"'{target.FileName}' yedek dosyasını kalıcı olarak silmek istediğinize emin misiniz?\n\nBu işlem geri alınamaz!");

        if (!confirm)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // A missing file is not an error here: only the history row is removed. An existing
            // file outside the allowed folders throws before any database change.
            if (System.IO.File.Exists(target.FilePath))
            {
                if (!IsSafeBackupFilePath(target.FilePath))
                {
                    throw new InvalidOperationException("Yedek dosyası izin verilen yedekleme klasörlerinin dışında olduğu için silinmedi.");
                }

                System.IO.File.Delete(target.FilePath);
            }

            // The row is removed after the file. If saving fails, the file is already gone while
            // the row remains.
            _context.BackupHistories.Remove(target);
            await _context.SaveChangesAsync();

            var auth = App.Services.GetRequiredService<IAuthenticationService>();
            var user = await auth.GetCurrentUserAsync();
            var audit = App.Services.GetRequiredService<IAuditService>();
            // The audit entry is written after the row is deleted, using the Id and FileName still
            // held on the in-memory entity.
            await audit.LogActionAsync("BackupDelete", "BackupHistory", target.Id, $"Yedek dosyası kullanıcı tarafından silindi: {target.FileName}", null, null, user.Id);

            _notificationService.ShowSuccess("Yedek kaydı başarıyla silindi.");
            await RefreshHistoryAsync();
        }
        catch (Exception ex)
        {
            _notificationService.ShowError("Silme hatası: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The allowed set is built from CurrentBackupFolder, so it follows a browsed but unsaved
    /// folder as well.
    /// </summary>
    private bool IsSafeBackupFilePath(string filePath)
    {
        return GarmeVan.Infrastructure.Services.BackupFilePolicy.IsSafeBackupFilePath(
            filePath,
            GarmeVan.Infrastructure.Services.BackupFilePolicy.DefaultFolders(CurrentBackupFolder));
    }

    [RelayCommand]
    private void BrowseBackupFolder()
    {
        // The dialog opens at the current folder. A cancelled dialog returns empty and leaves the
        // folder unchanged. A new choice is not persisted until the settings are saved.
        var folder = _filePickerService.SelectFolderDialog(CurrentBackupFolder);
        if (!string.IsNullOrEmpty(folder))
        {
            CurrentBackupFolder = folder;
        }
    }

    [RelayCommand]
    private void OpenBackupFolderInExplorer()
    {
        try
        {
            if (System.IO.Directory.Exists(CurrentBackupFolder))
            {
                // The path is quoted so a folder name with spaces reaches the file explorer as a
                // single argument.
                Process.Start("explorer.exe", $"\"{CurrentBackupFolder}\"");
            }
            else
            {
                _notificationService.ShowError("Hata: Belirtilen klasör mevcut değil.");
            }
        }
        catch (Exception ex)
        {
            _notificationService.ShowError("Klasör açılamadı: " + ex.Message);
        }
    }
}
