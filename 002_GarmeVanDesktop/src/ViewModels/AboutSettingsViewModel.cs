/*
 * Backs an About/settings screen: the constructor fills read-only app, runtime and OS facts, and
 * relay commands handle update checks, opening folders and the manual, and copying a diagnostics
 * report. Updating takes two steps that share state. CheckForUpdatesAsync fetches a JSON manifest,
 * compares versions, streams the installer into the temp folder and checks its SHA-256 before
 * recording the path and setting IsUpdateReady. InstallDownloadedUpdate then launches that file
 * elevated and shuts the app down. Every command catches its own exceptions and reports them in a
 * message box.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarmeVan.Application.Services;
using GarmeVan.Application.DTOs;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Reflection;
using GarmeVan.Application.Common;

namespace GarmeVan.Desktop.ViewModels;

public partial class AboutSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Used only by CopyTechnicalDiagnosticsAsync to read the database snapshot.
    /// </summary>
    private readonly IDatabaseHealthService _healthService;
    private readonly IAuditService _auditService;

    [ObservableProperty] private string _appName = "Veresiye Pro";
    [ObservableProperty] private string _appVersion;
    [ObservableProperty] private string _buildDate = "Temmuz 2026";
    [ObservableProperty] private string _manufacturer = "Melraro Bilişim Hizmetleri";
    [ObservableProperty] private string _copyright = "© 2026 Melraro Bilişim Hizmetleri. Tüm hakları saklıdır.";
    [ObservableProperty] private string _dotNetVersion;
    [ObservableProperty] private string _osVersion;

    [ObservableProperty] private bool _isCheckingForUpdates;
    [ObservableProperty] private string _updateStatus = "Güncelleme durumu henüz kontrol edilmedi.";
    [ObservableProperty] private double _updateProgress;
    [ObservableProperty] private bool _isDownloadingUpdate;
    [ObservableProperty] private bool _isUpdateReady;
    /// <summary>
    /// Set only after a download passes the hash check; InstallDownloadedUpdate reads it, so it
    /// lives only for this view model instance.
    /// </summary>
    private string? _downloadedInstallerPath;

    private const string UpdateManifestUrl = "https://veresiye.melrarobilisim.example/indir/version.json";

    /// <summary>
    /// Shape of the remote update manifest, read with case-insensitive property names so camelCase
    /// or PascalCase JSON both bind.
    /// </summary>
    private sealed class UpdateManifest
    {
        public string Version { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
        public bool Mandatory { get; set; }
        public string[] ReleaseNotes { get; set; } = Array.Empty<string>();
    }

    public AboutSettingsViewModel(IDatabaseHealthService healthService, IAuditService auditService)
    {
        _healthService = healthService;
        _auditService = auditService;

        AppVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.3.1";
        DotNetVersion = Environment.Version.ToString();
        OsVersion = Environment.OSVersion.ToString();
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        // Re-entrancy guard: a second invocation while a check or download is running returns at
        // once. The flag is cleared in finally.
        if (IsCheckingForUpdates) return;
        IsCheckingForUpdates = true;
        UpdateStatus = "Güncelleme denetleniyor...";

        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("GarmeVan/" + AppVersion);
            var json = await client.GetStringAsync(UpdateManifestUrl);
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidOperationException("Güncelleme bilgisi okunamadı.");

            manifest.Version = manifest.Version.Trim();
            // Version compares component by component: manifest "1.4.0" against current "1.3.1"
            // gives latest > current and continues to the download prompt, while an equal "1.3.1"
            // reports up to date.
            if (!Version.TryParse(manifest.Version, out var latest)) throw new InvalidOperationException("Sunucudaki sürüm bilgisi geçersiz.");
            var current = Version.Parse(AppVersion);
            if (latest <= current)
            {
                UpdateStatus = "Uygulama güncel (v" + AppVersion + ").";
                MessageBox.Show(UpdateStatus, "Güncelleme", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var answer = MessageBox.Show("Yeni sürüm bulundu: v" + manifest.Version + "\n\nŞimdi indirip kurulumu başlatmak ister misiniz?",
                "Veresiye Pro Güncellemesi", MessageBoxButton.YesNo, MessageBoxImage.Information);
            // Declining leaves nothing downloaded; the status only records that a newer version
            // exists.
            if (answer != MessageBoxResult.Yes)
            {
                UpdateStatus = "v" + manifest.Version + " güncellemesi hazır.";
                return;
            }

            UpdateStatus = "Güncelleme indiriliyor... Bu işlem internet hızınıza göre birkaç dakika sürebilir.";
            IsDownloadingUpdate = true;
            UpdateProgress = 0;
            // The file name carries the manifest version, and FileMode.Create below overwrites any
            // earlier file of the same name.
            var installerPath = Path.Combine(Path.GetTempPath(), "VeresiyePro_Setup_" + manifest.Version + ".exe");
            // The client timeout is infinite, so this 30-minute token is the only overall bound on
            // the download. Cancellation raises an exception that lands in the shared catch.
            using var downloadTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(30));
            using var downloadClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            downloadClient.DefaultRequestHeaders.UserAgent.ParseAdd("GarmeVan/" + AppVersion);
            // ResponseHeadersRead returns as soon as headers arrive, so the body is streamed in
            // chunks and progress can be reported instead of buffering the whole installer in
            // memory.
            using var response = await downloadClient.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, downloadTimeout.Token);
            response.EnsureSuccessStatusCode();
            var contentLength = response.Content.Headers.ContentLength;
            using var source = await response.Content.ReadAsStreamAsync(downloadTimeout.Token);
            using var destination = new FileStream(installerPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
            var buffer = new byte[131072];
            long downloaded = 0; int read;
            while ((read = await source.ReadAsync(buffer, downloadTimeout.Token)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read), downloadTimeout.Token);
                downloaded += read;
                // With no Content-Length (null or 0), progress is not computed and the status
                // keeps its generic downloading text. Example: 500,000 of 2,000,000 bytes gives
                // 25.
                if (contentLength is > 0)
                {
                    UpdateProgress = downloaded * 100.0 / contentLength.Value;
                    UpdateStatus = $"Güncelleme indiriliyor: %{UpdateProgress:0}";
                }
            }
            // The write stream was opened with FileShare.None, so it must be closed before
            // File.OpenRead can reopen the file for hashing.
            await destination.DisposeAsync();
            await source.DisposeAsync();
            await using (var checkStream = File.OpenRead(installerPath))
            {
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(checkStream));
                // ToHexString yields uppercase hex, so an ignore-case comparison accepts a
                // lowercase digest in the manifest.
                if (!hash.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // The read handle is released first because Windows will not delete a file
                    // that is still open.
                    await checkStream.DisposeAsync();
                    File.Delete(installerPath);
                    throw new InvalidOperationException("İndirilen kurulum dosyasının güvenlik doğrulaması başarısız.");
                }
            }
            // Only a file whose hash matched reaches this point and gets recorded for
            // installation.
            _downloadedInstallerPath = installerPath;
            UpdateProgress = 100;
            IsUpdateReady = true;
            UpdateStatus = "v" + manifest.Version + " indirildi. Çalışmanıza devam edebilir, hazır olduğunuzda kurulumu başlatabilirsiniz.";
            MessageBox.Show("Güncelleme arka planda indirildi. Açık işlerinizi tamamladıktan sonra 'İndirilen Güncellemeyi Kur' düğmesine basın.", "Güncelleme Hazır", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Güncelleme denetimi başarısız oldu.");
            UpdateStatus = "Güncelleme denetlenemedi.";
            MessageBox.Show("Güncelleme kontrolü başarısız: " + ex.Message, "Güncelleme Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsDownloadingUpdate = false;
            IsCheckingForUpdates = false;
        }
    }

    [RelayCommand]
    private void InstallDownloadedUpdate()
    {
        // Covers both no download in this session and the temp file having been removed since;
        // either way the ready state is reset.
        if (string.IsNullOrWhiteSpace(_downloadedInstallerPath) || !File.Exists(_downloadedInstallerPath))
        {
            IsUpdateReady = false;
            UpdateStatus = "İndirilen güncelleme bulunamadı. Yeniden denetleyin.";
            return;
        }

        if (MessageBox.Show("Kurulum sırasında uygulama kapanacaktır. Açık işlemlerinizi kaydettiyseniz şimdi devam edilsin mi?", "Veresiye Pro Güncellemesi", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            // The "runas" verb with shell execute asks for elevation. If the user refuses the
            // prompt, Process.Start throws, the error is shown and the app stays open.
            Process.Start(new ProcessStartInfo(_downloadedInstallerPath) { UseShellExecute = true, Verb = "runas" });
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Kurulum başlatılamadı.");
            MessageBox.Show("Kurulum başlatılamadı: " + ex.Message, "Güncelleme Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Reached only after the installer process started, so the app exits and does not hold its
        // files open during setup.
        System.Windows.Application.Current.Shutdown();
    }

    [RelayCommand]
    private void OpenDataFolder()
    {
        try
        {
            var path = AppPaths.Root;
            // CreateDirectory does nothing if the folder exists, and ensures the shell has a real
            // folder to open on first run.
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Veri klasörü açılamadı: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void OpenLogFolder()
    {
        try
        {
            var path = AppPaths.Logs;
            // Same pattern as OpenDataFolder, applied to the log directory.
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Log klasörü açılamadı: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void OpenUserManual()
    {
        try
        {
            // The manual is looked up next to the executable under docs. A missing file gets an
            // information message rather than an error.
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
            MessageBox.Show("Kullanım kılavuzu açılamadı: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task CopyTechnicalDiagnosticsAsync()
    {
        try
        {
            // Fetched before anything is built, so a database failure here means nothing is copied
            // and no audit entry is written.
            var health = await _healthService.GetDatabaseHealthSnapshotAsync();
            var logsPath = AppPaths.Logs;

            var details = $"Veresiye Pro Version: {AppVersion}\n" +
                          $"Windows Version: {OsVersion}\n" +
                          $".NET Runtime Version: {DotNetVersion}\n" +
                          $"Database File: {health.Host}\n" +
                          $"Database Connection: {health.ConnectionStatus}\n" +
                          $"Database Size: {health.DatabaseSize}\n" +
                          $"Pending Migrations: {health.MigrationStatus.PendingCount}\n" +
                          $"Log Folder: {logsPath}\n" +
                          $"Checked At: {DateTime.Now:dd.MM.yyyy HH:mm:ss}";

            // A clipboard failure also falls into the catch below, which skips the audit call.
            System.Windows.Clipboard.SetText(details);
            System.Windows.MessageBox.Show("Teknik durum raporu panoya kopyalandı!", "Başarılı", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

            // Audit log
            await _auditService.LogActionAsync("CopyTechnicalStatus", "About", Guid.Empty, "Teknik durum raporu kopyalandı.");
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("Kopyalama başarısız: " + ex.Message, "Hata", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }
}
