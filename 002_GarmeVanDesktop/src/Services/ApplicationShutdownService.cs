/*
 * Runs two optional steps at application exit: a server sync and a database backup. Each returns
 * true when it succeeded or was skipped by policy, and false on failure. Sync is skipped when the
 * connectivity check reports offline. Backup is skipped unless both the AutoBackupEnabled and
 * AutoBackupOnExit settings are true. Each step resolves its worker from a new DI scope and shows
 * a ShutdownProgressWindow that a finally block closes. Each step also turns any exception into a
 * logged false. The two methods share no state.
 */
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using GarmeVan.Application.Services;
using GarmeVan.Sync.Connectivity;
using GarmeVan.Sync.Orchestration;

namespace GarmeVan.Desktop.Services;

public class ApplicationShutdownService : IApplicationShutdownService
{
    private readonly IConnectivityService _connectivityService;

    public ApplicationShutdownService(IConnectivityService connectivityService)
    {
        _connectivityService = connectivityService;
    }

    public async Task<bool> ExecuteShutdownSyncAsync()
    {
        try
        {
            // Check connectivity
            var isOnline = await _connectivityService.CheckNowAsync();
            if (!isOnline)
            {
                Log.Information("Kapanışta senkronizasyon atlandı: çevrimdışı.");
                // Offline is reported as true, the same as a completed sync.
                return true;
            }

            Log.Information("Kapanış senkronizasyonu başlatılıyor...");

            // Show progress window
            var progressWindow = new Views.ShutdownProgressWindow("Sunucuyla senkronize ediliyor. Lütfen bekleyin...");
            progressWindow.Show();

            try
            {
                using var scope = App.Services.CreateScope();
                var orchestrator = scope.ServiceProvider.GetRequiredService<ISyncOrchestrator>();

                // 30s timeout
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                // After 30 seconds the token is cancelled. If the orchestrator then throws, the
                // outer catch logs the exception and returns false.
                var result = await orchestrator.RunSyncAsync(cts.Token, false);

                if (result != null)
                {
                    Log.Information("Kapanış senkronizasyonu tamamlandı: {Pulled} indirildi, {Pushed} gönderildi.", result.Pulled, result.Pushed);
                }
                else
                {
                    Log.Warning("Kapanış senkronizasyonu tamamlanamadı.");
                }

                // A null result is the only failure signal. The pulled and pushed counts are only
                // logged.
                return result != null;
            }
            finally
            {
                // Closing in finally removes the window even when the sync throws, before the
                // outer catch handles the exception.
                progressWindow.Close();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Kapanış senkronizasyonu sırasında beklenmedik istisna.");
            return false;
        }
    }

    public async Task<bool> ExecuteShutdownBackupAsync()
    {
        try
        {
            // Check if auto-backup upon exit is enabled
            using var settingsScope = App.Services.CreateScope();
            var settingsService = settingsScope.ServiceProvider.GetRequiredService<ISettingsService>();

            var autoBackupEnabled = await settingsService.GetSettingAsync<bool>("AutoBackupEnabled");
            var autoBackupOnExit = await settingsService.GetSettingAsync<bool>("AutoBackupOnExit");

            // Both flags must be on; if either is off the step is skipped and reports true.
            if (!autoBackupEnabled || !autoBackupOnExit)
            {
                Log.Information("Kapanış otomatik yedekleme politikası devre dışı.");
                return true;
            }

            Log.Information("Kapanış otomatik veritabanı yedekleme başlatılıyor...");

            var progressWindow = new Views.ShutdownProgressWindow(null);
            progressWindow.Show();

            try
            {
                using var backupScope = App.Services.CreateScope();
                var backupService = backupScope.ServiceProvider.GetRequiredService<IBackupService>();

                // Only BackupType is set; the other request fields keep their defaults.
                var request = new Application.DTOs.BackupRequest
                {
                    BackupType = Domain.Enums.BackupType.Shutdown
                };

                var result = await backupService.CreateBackupAsync(request);

                // Backup failure is read from IsSuccess rather than from a null result, and
                // ErrorMessage is logged when it fails.
                if (result.IsSuccess)
                {
                    Log.Information("Kapanış otomatik yedekleme başarıyla tamamlandı: {FileName}", result.FileName);
                    return true;
                }
                else
                {
                    Log.Error("Kapanış otomatik yedekleme başarısız: {ErrorMessage}", result.ErrorMessage);
                    return false;
                }
            }
            finally
            {
                progressWindow.Close();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Kapanış otomatik yedekleme işlemi sırasında beklenmedik istisna.");
            return false;
        }
    }
}
