using System;
using System.Threading;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using GarmeVan.Application.Services;
using GarmeVan.Sync.Api;
using GarmeVan.Sync.Connectivity;
using GarmeVan.Sync.Orchestration;
using GarmeVan.Sync.Orchestration.V2;
using GarmeVan.Sync.Security;

namespace GarmeVan.Desktop.Views;

/// <summary>
/// First-launch synchronization setup. Asks the user to verify their integration key (contacts
/// the Web API and validates credentials) before starting the first pull + push in a single
/// click. Only after the first sync do we reveal the MainWindow - so the user cannot land in an
/// empty local state.
/// </summary>
public partial class SyncSetupWindow : Window
{
    /// <summary>
    /// Dependencies come from App.Services rather than the constructor, so XAML can create this
    /// window with no arguments.
    /// </summary>
    private readonly SyncConfigProvider _syncConfigProvider;
    private readonly ISyncApiClient _syncApiClient;
    private readonly ISyncOrchestrator _syncOrchestrator;
    private readonly IConnectivityService _connectivityService;
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Set only after AdoptLocalDataAsync succeeds; gates the upload summary once the first sync
    /// has succeeded.
    /// </summary>
    private bool _adopted;

    public SyncSetupWindow()
    {
        InitializeComponent();

        _syncConfigProvider = App.Services.GetRequiredService<SyncConfigProvider>();
        _syncApiClient = App.Services.GetRequiredService<ISyncApiClient>();
        _syncOrchestrator = App.Services.GetRequiredService<ISyncOrchestrator>();
        _connectivityService = App.Services.GetRequiredService<IConnectivityService>();
        _settingsService = App.Services.GetRequiredService<ISettingsService>();

        // Pre-fill URL/KeyId (if any) - user likely navigated to this page to redo setup after rotation
        var existing = _syncConfigProvider.GetSyncConfig();
        // An empty or missing config falls back to the default server, so the URL field is never
        // left blank.
        TxtServerUrl.Text = existing?.ServerBaseUrl ?? SyncServerDefaults.ServerBaseUrl;
        if (existing is not null)
        {
            // The secret is never pre-filled; the user must retype it on every attempt.
            TxtKeyId.Text = existing.KeyId;
        }
    }

    private async void BtnVerifyAndSync_Click(object sender, RoutedEventArgs e)
    {
        // A blank URL field means the default server, not a validation error.
        var serverUrl = string.IsNullOrWhiteSpace(TxtServerUrl.Text)
            ? SyncServerDefaults.ServerBaseUrl
            : TxtServerUrl.Text.Trim();
        var keyId = TxtKeyId.Text.Trim();
        var secret = TxtSecret.Password.Trim();

        // Both the key id and the secret are required; a missing server URL is tolerated because
        // of the default above.
        if (string.IsNullOrWhiteSpace(keyId) || string.IsNullOrWhiteSpace(secret))
        {
            ShowStatus("Lütfen tüm alanları doldurun.", isError: true);
            return;
        }

        // Disabled for the whole attempt so a second click cannot start a parallel setup; the
        // finally block re-enables it on every exit path.
        BtnVerifyAndSync.IsEnabled = false;
        ProgressBar.Visibility = Visibility.Visible;
        ProgressBar.IsIndeterminate = true;

        try
        {
            // The scope is disposed before the probe, so the recovery service does not outlive
            // this step.
            using (var scope = App.Services.CreateScope())
            {
                var recovery = scope.ServiceProvider.GetRequiredService<LocalDataRecoveryService>();
                await recovery.BeginKeyEntryAsync();
            }

            // Persist BEFORE the probe, so the outcome below can be reported and fixed from this
            // window, which stays open.
            _syncConfigProvider.SetSyncConfig(new SyncConfig
            {
                ServerBaseUrl = serverUrl,
                KeyId = keyId,
                Secret = secret,
            });

            // Ask the detector afresh *now*: it was asked once, at startup, when saving a key was
            // not yet possible - so the startup banner kept saying "no key" all session.
            ShowStatus("Bağlantı kontrol ediliyor...", isError: false);
            await _connectivityService.CheckNowAsync();

            // Validation hits the Web API; NetworkError means the server could not be reached.
            var authOutcome = await _syncApiClient.ValidateCredentialsAsync();
            // Credentials stay saved on a network error so the user can correct the address or
            // start the service and retry without retyping the key.
            if (authOutcome == SyncAuthOutcome.ServerUnreachable)
            {
                Serilog.Log.Warning("Entegrasyon sunucusuna ulaşılamadı ({ServerUrl}).", serverUrl);
                ShowStatus($"Sunucuya bağlanılamadı ({serverUrl}). Web API servisinin çalıştığından ve sunucu adresinin doğru olduğundan emin olun.", isError: true);
                return;
            }
            // Unlike a network error, a rejected key is wiped together with any pending recovery
            // decision, so a bad key never survives to the next launch.
            if (authOutcome == SyncAuthOutcome.InvalidCredentials)
            {
                Serilog.Log.Warning("Entegrasyon anahtarı geçersiz (KeyId: {KeyId}).", keyId);
                ShowStatus("Kimlik doğrulama başarısız. Anahtar kimliği veya gizli anahtar geçersiz.", isError: true);
                _syncConfigProvider.ClearSyncConfig();
                await ClearPendingAsync();
                return;
            }

            // Asks the calmer question first: *what does the server hold?* After a factory reset
            // the server is empty and the question is not "merge?" but "did we send it all?".
            ShowStatus("Sunucudaki işletme denetleniyor...", isError: false);
            // Runs before the first sync so that adopting local data, when chosen, happens before
            // anything is pulled or pushed.
            var canContinue = await OfferUploadIfServerEmptyAsync();
            if (!canContinue)
            {
                return; // declined, or adopting the local data failed
            }

            ShowStatus("İlk senkronizasyon yapılıyor, bu birkaç dakika sürebilir...", isError: false);

            // First entry: full pull + push cycle.
            var outcome = await _syncOrchestrator.RunAsync(CancellationToken.None);

            // A blocked cycle shows the error and does not open the main window.
            if (outcome.IsBlocked)
            {
                Serilog.Log.Warning("İlk senkronizasyon engellendi: {Kind} (KeyId: {KeyId}).", outcome.Kind, keyId);
                ShowStatus(outcome.Message, isError: true);
                // Keep credentials stored - user might fix service and retry; wiping would force re-entering key.
                return;
            }

            Serilog.Log.Information(
                "İlk senkronizasyon: {Kind} ({Pulled} indirildi, {Pushed} gönderildi).",
                outcome.Kind,
                outcome.Counters.Pulled,
                outcome.Counters.Pushed);

            // Hold the first-sync notice so the status tracker keeps showing it after this
            // window closes.
            var tracker = App.Services.GetService<SyncStatusTracker>();
            // GetService may return null; the notice is then simply not held.
            tracker?.HoldNoticeFor(outcome);

            // After adopting this device's data, verify the upload and report it.
            if (_adopted && outcome.IsSuccess)
            {
                // Only reached after a successful sync that followed an adoption, so the summary
                // describes data that was actually uploaded.
                await ShowUploadSummaryAsync();
            }

            // Reached for any outcome that is neither blocked nor timed out, not only for
            // IsSuccess.
            LaunchMainWindow();
        }
        catch (Exception ex)
        {
            // Any unexpected failure keeps the user on this window; saved credentials are left as
            // they are.
            Serilog.Log.Error(ex, "Senkronizasyon kurulumu başarısız oldu.");
            ShowStatus("Senkronizasyon kurulamadı (veritabanı ya da bağlantı hatası); bu bilgisayardaki veriler değişmedi. Ayrıntı günlükte.", isError: true);
        }
        finally
        {
            BtnVerifyAndSync.IsEnabled = true;
            ProgressBar.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Before the first sync runs, ask what the server *holds*. When the local data can be
    /// uploaded, the operator is asked whether to adopt it into the key's business.
    ///
    /// Returns false when the operator declined to upload - the key is then not saved, so the
    /// next launch is a clean first run rather than a half-finished one - or when adopting the
    /// local data failed.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> OfferUploadIfServerEmptyAsync()
    {
        RecoveryAnalysis analysis;
        try
        {
            using var scope = App.Services.CreateScope();
            var recovery = scope.ServiceProvider.GetRequiredService<LocalDataRecoveryService>();
            analysis = await recovery.AnalyzeAsync();
        }
        catch (Exception ex)
        {
            // Assume nothing about the server if the measurement failed; the normal first sync runs.
            Serilog.Log.Warning(ex, "Kurtarma ölçümü yapılamadı; normal ilk senkron sürer (başka işletmede senkron kendiliğinden durur).");
            // A failed analysis is not a refusal: setup continues to the normal first sync.
            return true;
        }

        var panel = RecoveryPanel.From(analysis);
        // Upload is offered only when the panel allows it and does not also suggest a wipe.
        if (!panel.OfferUpload || panel.OfferWipe)
        {
            // Upload not needed, or the server's life is mixed - adopting it is the wrong answer.
            // Fall through to the normal first sync.
            return true;
        }

        // Only a situation that needs no recovery is left to the normal first sync; any other
        // leaves a pending decision that would block it.
        if (analysis.Situation == RecoverySituation.None)
        {
            return true;
        }

        var decision = MessageBox.Show(
            panel.Text + "\n\n" + panel.UploadLabel + "?",
            panel.Title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.Yes);
        // Closing the dialog counts as declining, because anything other than Yes takes this
        // branch.
        if (decision != MessageBoxResult.Yes)
        {
            // Declined. Do NOT save the key: the next launch should be exactly this situation
            // again - operator at the setup screen, its own data untouched.
            _syncConfigProvider.ClearSyncConfig();
            await ClearPendingAsync();
            ShowStatus("Yükleme yapılmadı; anahtar kaydedilmedi. Bu bilgisayardaki veriler değişmedi.", isError: true);
            return false;
        }

        ShowStatus("Yedek alınıyor ve veriler yeni işletmeye bağlanıyor...", isError: false);
        RecoveryPrepareResult result;
        using (var scope = App.Services.CreateScope())
        {
            var recovery = scope.ServiceProvider.GetRequiredService<LocalDataRecoveryService>();
            // Adopts under the tenant reported by the analysis; on failure the key stays saved but
            // the first sync is not run.
            result = await recovery.AdoptLocalDataAsync(analysis.TokenTenantId);
        }

        if (!result.IsSuccess)
        {
            ShowStatus(result.Message, isError: true);
            // The caller simply returns, so this message remains the visible status.
            return false;
        }

        _adopted = true;
        return true;
    }

    /// <summary>
    /// Failures are only logged; clearing is best-effort and never stops the caller's own error
    /// message.
    /// </summary>
    private static async System.Threading.Tasks.Task ClearPendingAsync()
    {
        // Left in place, a pending decision would survive a failed first sync and let the NEXT
        // launch act on it.
        try
        {
            using var scope = App.Services.CreateScope();
            var recovery = scope.ServiceProvider.GetRequiredService<LocalDataRecoveryService>();
            await recovery.ClearPendingDecisionAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Bekleyen kurtarma kaydı kaldırılamadı.");
        }
    }

    /// <summary>
    /// Shows the upload summary; an incomplete upload is shown as a warning.
    /// </summary>
    private async System.Threading.Tasks.Task ShowUploadSummaryAsync()
    {
        // A failed summary is only logged, so the main window still opens.
        try
        {
            using var scope = App.Services.CreateScope();
            var recovery = scope.ServiceProvider.GetRequiredService<LocalDataRecoveryService>();
            var summary = await recovery.VerifyAsync();

            MessageBox.Show(
                summary.ToText(),
                "Yükleme Özeti",
                MessageBoxButton.OK,
                summary.IsComplete ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Yükleme özeti alınamadı.");
        }
    }

    private void ShowStatus(string message, bool isError)
    {
        TxtStatus.Text = message;
        // The non-error colour is parsed from a hex string on each call.
        TxtStatus.Foreground = isError
            ? System.Windows.Media.Brushes.Red
            : (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#2563EB")!;
    }

    private void LaunchMainWindow()
    {
        var main = App.Services.GetRequiredService<MainWindow>();
        // The setup window is the current Application.MainWindow. Reassigning before Close() keeps the application from shutting down when this window closes.
        System.Windows.Application.Current.MainWindow = main;
        main.Show();
        main.Activate();
        Close();
    }

    private async void BtnContinueWithoutKey_Click(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(
            "Entegrasyon anahtarı girmeden devam edeceksiniz. Uygulama web ile senkronize olmayacak, yalnızca bu cihazdaki verilerle çalışacaksınız. İstediğiniz zaman Ayarlar > Senkronizasyon'dan bir anahtar girebilirsiniz. Devam etmek istiyor musunuz?",
            "Anahtarsız Devam Et",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // Recorded so the setup screen can be skipped later; it is awaited before the main window
        // opens.
        await _settingsService.SetSettingAsync("SyncSetupDismissed", "true");
        Serilog.Log.Information("Kullanıcı entegrasyon anahtarı girmeden devam etmeyi seçti.");
        LaunchMainWindow();
    }

    private void BtnExit_Click(object sender, RoutedEventArgs e)
    {
        // Shuts down the whole application, not only this window.
        System.Windows.Application.Current.Shutdown();
    }
}
