/*
 * Drives application startup from the splash screen. On load it runs a sequence of checks off the
 * UI thread, and that sequence ends either by opening one next window (setup wizard, sync setup,
 * startup lock or main window) or by showing the error panel. The sequence prepares and verifies
 * the database, seeds the tenant id, imports or repairs earlier data, and then branches on the
 * business profile, the sync configuration and the lock settings. Every UI change from the
 * background sequence goes through Dispatcher. The Retry and start-empty buttons rerun the whole
 * sequence from its first step.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Infrastructure.Persistence;
using GarmeVan.Infrastructure.Services;
using GarmeVan.Sync.Orchestration;
using GarmeVan.Sync.Connectivity;
using GarmeVan.Sync.Security;

namespace GarmeVan.Desktop.Views
{
    public partial class SplashWindow : Window
    {
        /// <summary>
        /// Resolved once in the constructor from the root provider and reused by every run of the
        /// startup sequence, including reruns from Retry.
        /// </summary>
        private readonly IDatabaseHealthService _healthService;
        private readonly DbConnectionStringProvider _connectionStringProvider;
        private readonly ISettingsService _settingsService;
        private readonly IAuthenticationService _authService;

        /// <summary>
        /// App.Services must already be built when this window is created, because each
        /// GetRequiredService call throws if its service is not registered.
        /// </summary>
        public SplashWindow()
        {
            InitializeComponent();
            _healthService = App.Services.GetRequiredService<IDatabaseHealthService>();
            _connectionStringProvider = App.Services.GetRequiredService<DbConnectionStringProvider>();
            _settingsService = App.Services.GetRequiredService<ISettingsService>();
            _authService = App.Services.GetRequiredService<IAuthenticationService>();

            // Checks start only after Loaded, so the splash is on screen while they run.
            Loaded += SplashWindow_Loaded;
        }

        private void SplashWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs the sequence on a thread-pool thread so the splash keeps rendering. The task is
            // discarded, so the outer catch inside RunStartupChecksAsync is what turns exceptions
            // into the error panel.
            _ = Task.Run(async () => await RunStartupChecksAsync());
        }

        /// <summary>
        /// Steps run in a fixed order, and a blocking failure shows the error panel and returns,
        /// leaving the splash open for Retry or Close. Migrations run before the connection check.
        /// The tenant id is seeded before any import, so imported rows carry it. Earlier data is
        /// imported and repaired before the profile lookup, so that data is present when onboarding
        /// is decided.
        /// </summary>
        private async Task RunStartupChecksAsync()
        {
            try
            {
                UpdateStatus("Sistem kontrol ediliyor...");
                Log.Information("Veritabanı dosyası: {Path}", _connectionStringProvider.DatabasePath);

                // Ensure database is created or migrated without resetting
                try
                {
                    // A failure here stops startup, because every later step reads or writes the
                    // database.
                    await _healthService.ApplyPendingMigrationsAsync();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Veritabanı oluşturulamadı ya da güncellenemedi.");
                    // The message includes the database path, so the user can see which folder
                    // needs write access.
                    ShowStartupError($"Veritabanı dosyası hazırlanamadı ({_connectionStringProvider.DatabasePath}): {ex.Message} Klasöre yazma izni yoksa kurulumu yeniden çalıştırın.");
                    return;
                }

                // Check connection
                bool isConnected = await _healthService.IsDatabaseConnectedAsync();
                // A false result is a separate failure path from an exception, and it also stops
                // startup.
                if (!isConnected)
                {
                    ShowStartupError("Veritabanı dosyası açılamadı. Ayrıntı için hata günlüğüne bakın.");
                    return;
                }

                // Seeds this installation's id into the tenant provider, so new rows carry it.
                await App.Services.GetRequiredService<TenantAdoptionService>().InitializeAsync();

                // Import data of the previous (MariaDB-based) version before the onboarding check.
                UpdateStatus("Önceki sürümün verisi denetleniyor...");
                var migration = await App.Services.GetRequiredService<IMariaDbMigrationService>().RunIfNeededAsync();
                // Failed is the only status that shows the start-empty button. BtnStartEmpty_Click
                // records that choice and reruns this sequence.
                if (migration.Status == MariaDbMigrationStatus.Failed)
                {
                    Log.Error("MariaDB dönemi verisi aktarılamadı: {Message}", migration.Message);
                    ShowStartupError(migration.Message ?? "Önceki sürümün verisi aktarılamadı.",
                        offerStartEmpty: true);
                    return;
                }
                if (migration.Status == MariaDbMigrationStatus.Imported)
                {
                    // Imported is expected to carry a message, hence the null-forgiving operator.
                    // Any other non-failed status continues without a message box.
                    Dispatcher.Invoke(() => MessageBox.Show(this, migration.Message!,
                        "Önceki Sürümün Verisi Aktarıldı", MessageBoxButton.OK, MessageBoxImage.Information));
                }

                // Seed data if test env
                if (Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") == "Development")
                {
                    // Runs only when DOTNET_ENVIRONMENT is exactly "Development". The comparison
                    // is case-sensitive, and an unset variable gives null, so seeding is skipped.
                    await _healthService.SeedDevelopmentDataAsync();
                    Log.Information("Geliştirici demo verileri başarıyla yüklendi.");
                }

                // Legacy (1.0.x) installation present + empty target: offer to import the legacy data
                await OfferLegacyImportAsync();

                // One-time data-correction repairs of legacy data.
                await RunLegacyDataUpgradeAsync();

                // Check if profile exists (is onboarded)
                var profile = await _settingsService.GetBusinessProfileAsync();
                // With no profile, startup goes to the wizard and returns before the lock policy,
                // the license and sync are touched.
                if (profile == null)
                {
                    Log.Information("İşletme profili bulunamadı. Kurulum sihirbazına yönlendiriliyor.");
                    await Dispatcher.InvokeAsync(() =>
                    {
                        LaunchWizard();
                    });
                    return;
                }

                // Initialize application lock policy; the service is made on the UI thread so its
                // DispatcherTimer ticks there.
                await Dispatcher.Invoke(() => App.Services.GetRequiredService<IApplicationLockService>().InitializeAsync());

                // Load the cached license.
                await App.Services.GetRequiredService<ILicenseService>().LoadCachedAsync();

                // With sync configured, sync now; otherwise open the sync setup unless the user
                // previously chose to continue without it.
                var syncConfigProvider = App.Services.GetRequiredService<SyncConfigProvider>();
                // The lock policy service has already been created on the UI thread through
                // Dispatcher.Invoke, and its returned task awaited here, so its DispatcherTimer
                // belongs to the UI dispatcher. The cached license is loaded before any sync or
                // window decision.
                if (syncConfigProvider.HasConfiguredSync())
                {
                    var connectivity = App.Services.GetRequiredService<IConnectivityService>();
                    UpdateStatus("Bağlantı kontrol ediliyor...");
                    // When the check reports offline, sync is skipped silently and startup goes on
                    // to the lock decision.
                    if (await connectivity.CheckNowAsync())
                    {
                        UpdateStatus("Sunucuyla senkronize ediliyor...");
                        // Scoped services: resolve from a transient scope, not the root provider.
                        using var scope = App.Services.CreateScope();
                        // The scope is disposed when this if-block ends, after the outcome has
                        // been logged and handed on.
                        var outcome = await scope.ServiceProvider.GetRequiredService<ISyncOrchestrator>().RunAsync();
                        Log.Information("Başlangıç senkronizasyonu: {Kind} ({Pulled} indirildi, {Pushed} gönderildi, {Quarantine} eşitlenemeyen).",
                            outcome.Kind, outcome.Counters.Pulled, outcome.Counters.Pushed, outcome.OpenQuarantine);
                        // GetService returns null when the tracker is not registered, and the
                        // null-conditional call then does nothing.
                        App.Services.GetService<SyncStatusTracker>()?.HoldNoticeFor(outcome);
                    }
                }
                else if (await _settingsService.GetSettingAsync("SyncSetupDismissed") != "true")
                {
                    // Only the stored value "true" counts as dismissed. A missing setting or any
                    // other value opens sync setup, and that window replaces the rest of startup.
                    Log.Information("Senkronizasyon yapılandırması bulunamadı. Kurulum ekranına yönlendiriliyor.");
                    await Dispatcher.InvokeAsync(() => LaunchSyncSetup());
                    return;
                }
                else
                {
                    // Sync is skipped entirely on this path, and startup goes on to the lock
                    // check.
                    Log.Information("Kullanıcı daha önce anahtarsız devam etmeyi seçmişti; senkronizasyon adımı atlanıyor.");
                }

                // Check if Lock at startup is enabled
                bool requireStartupLock = await _authService.GetRequireLockAtStartupAsync();
                // Both settings are read before the UI hop, so the dispatcher callback only
                // decides which window to open.
                bool isLockEnabled = await _authService.IsPasswordEnabledAsync();

                await Dispatcher.InvokeAsync(() =>
                {
                    // The lock is shown only when both settings are true. For example, a password
                    // that is set but not required at startup goes straight to the main window.
                    if (isLockEnabled && requireStartupLock)
                    {
                        LaunchStartupLock();
                    }
                    else
                    {
                        LaunchMainWindow();
                    }
                });
            }
            catch (Exception ex)
            {
                // Catches anything the steps above did not handle themselves and keeps the splash
                // open with the message.
                Log.Fatal(ex, "Uygulama başlatılırken kritik bir hata oluştu.");
                ShowStartupError($"Sistem başlatılamadı: {ex.Message}");
            }
        }

        /// <summary>
        /// Detects data of a previous (1.0.x) installation and, when the new database is empty,
        /// offers a one-way import. Failures are logged and never block startup; the previous
        /// data is never deleted.
        /// </summary>
        private async Task OfferLegacyImportAsync()
        {
            // Every exception is caught at the end and logged, so this step cannot stop startup.
            try
            {
                var legacy = App.Services.GetRequiredService<ILegacyImportService>();
                var detection = await legacy.DetectAsync();
                // Whether an offer is warranted, including whether the target is empty, is decided
                // by DetectAsync. A false result makes this step do nothing.
                if (!detection.ShouldOfferImport) return;

                Log.Information("Eski sürüm verisi bulundu (yapılandırma {Config}, servis {Service}, veri klasörü {Data}); yeni veritabanı boş.",
                    detection.ConfigFound, detection.ServiceInstalled, detection.DataDirectoryFound);
                UpdateStatus("Eski sürüm verisi bulundu.");

                // Without readable connection details the import cannot run, so the user only gets
                // a warning and startup continues.
                if (!detection.ConfigFound)
                {
                    // Connection details unreadable: the data cannot be imported automatically.
                    Dispatcher.Invoke(() => MessageBox.Show(this,
                        "Bu bilgisayarda eski Veresiye Pro sürümünün (1.0.x) veritabanı bulundu ama bağlantı bilgisi okunamadı; veriler otomatik aktarılamadı. Eski veri silinmedi.\n\n"
                        + "Eski sürümün .backup yedeğiniz varsa Yedekleme ekranındaki \"Eski Sürüm Verisini İçe Aktar\" ile aktarabilirsiniz.",
                        "Eski Sürüm Verisi Bulundu", MessageBoxButton.OK, MessageBoxImage.Warning));
                    return;
                }

                // Dispatcher.Invoke returns the message box result to this background thread. The
                // thread waits until the user answers.
                var answer = Dispatcher.Invoke(() => MessageBox.Show(this,
                    "Bu bilgisayarda eski Veresiye Pro sürümünün (1.0.x) verisi bulundu; yeni sürümün veritabanı ise boş.\n\n"
                    + "Eski müşteri ve hareket kayıtları şimdi yeni sürüme aktarılsın mı? Eski veri silinmez; aktarılan veri kaynakla (satır sayısı ve müşteri bakiyeleri) birebir doğrulanır.\n\n"
                    + "Hayır derseniz daha sonra Yedekleme ekranındaki \"Eski Sürüm Verisini İçe Aktar\" ile aktarabilirsiniz.",
                    "Eski Sürüm Verisi Bulundu", MessageBoxButton.YesNo, MessageBoxImage.Question));

                // Any answer other than Yes skips the import for now.
                if (answer != MessageBoxResult.Yes)
                {
                    Log.Information("Kullanıcı eski sürüm verisini şimdi aktarmamayı seçti.");
                    return;
                }

                UpdateStatus("Eski sürüm verisi aktarılıyor ve doğrulanıyor...");
                // The import reads from the previous installation's live database rather than a
                // backup file.
                var result = await legacy.ImportAsync(new LegacyImportRequest { Source = LegacySourceKind.RunningDatabase });
                // Notes and unmapped items are only logged. The user sees the summary text alone.
                foreach (var line in result.Notes.Concat(result.Unmapped))
                    Log.Information("Eski sürüm aktarımı: {Line}", line);
                // Title and icon follow IsSuccess, and startup continues whether the import
                // succeeded or not.
                Dispatcher.Invoke(() => MessageBox.Show(this, result.SummaryText(),
                    result.IsSuccess ? "Eski Sürüm Verisi Aktarıldı" : "Eski Sürüm Verisi Aktarılamadı",
                    MessageBoxButton.OK, result.IsSuccess ? MessageBoxImage.Information : MessageBoxImage.Error));
            }
            catch (Exception ex)
            {
                // Logged at error level and swallowed, so profile and sync checks still run after
                // a failed import.
                Log.Error(ex, "Eski sürüm verisi denetimi/aktarımı başarısız.");
            }
        }

        /// <summary>
        /// Runs the one-time data-correction repairs and shows their notice.
        /// Failures are logged and never block startup.
        /// </summary>
        private async Task RunLegacyDataUpgradeAsync()
        {
            try
            {
                // The upgrade service is resolved from a scope that is disposed when the method
                // returns.
                using var scope = App.Services.CreateScope();
                var result = await scope.ServiceProvider
                    .GetRequiredService<ILegacyDataUpgradeService>().RunAsync();
                // The property pattern matches only a non-null notice. No notice means no message
                // box.
                if (result.Notice is { } notice)
                {
                    Dispatcher.Invoke(() => MessageBox.Show(this, notice,
                        "Eski Sürüm Verisi Düzeltildi", MessageBoxButton.OK, MessageBoxImage.Information));
                }
            }
            catch (Exception ex)
            {
                // Logged as a warning only, so startup continues.
                Log.Warning(ex, "Eski veri düzeltmesi (sınıra çekme / boş metin) yapılamadı; açılış sürüyor.");
            }
        }

        /// <summary>
        /// Invoke is synchronous, so the background sequence waits until the text and progress
        /// state are applied.
        /// </summary>
        private void UpdateStatus(string message, bool isIndeterminate = true)
        {
            Dispatcher.Invoke(() =>
            {
                TxtStatus.Text = message;
                ProgressBar.IsIndeterminate = isIndeterminate;
            });
        }

        /// <summary>
        /// The start-empty button's visibility is set on every call, so a button shown for an
        /// earlier failure is hidden for a different one.
        /// </summary>
        private void ShowStartupError(string errorMessage, bool offerStartEmpty = false)
        {
            Dispatcher.Invoke(() =>
            {
                // Only previous-version import failures pass offerStartEmpty, so only they show
                // this button.
                BtnStartEmpty.Visibility = offerStartEmpty ? Visibility.Visible : Visibility.Collapsed;
                TxtStatus.Text = "Hata oluştu.";
                ProgressBar.IsIndeterminate = false;
                ProgressBar.Value = 0;
                TxtError.Text = errorMessage;
                PanelError.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Each launch helper assigns MainWindow before closing the splash, so the application's
        /// main-window reference moves to the new window first.
        /// </summary>
        private void LaunchWizard()
        {
            var wizard = new WizardWindow();
            System.Windows.Application.Current.MainWindow = wizard;
            wizard.Show();
            wizard.Activate();
            Close();
        }

        private void LaunchSyncSetup()
        {
            var setup = new SyncSetupWindow();
            System.Windows.Application.Current.MainWindow = setup;
            setup.Show();
            setup.Activate();
            Close();
        }

        private void LaunchMainWindow()
        {
            Log.Information("Giriş başarılı. Ana pencere açılıyor.");
            // The main window comes from the container, unlike the other windows, which are
            // constructed directly.
            var main = App.Services.GetRequiredService<MainWindow>();
            System.Windows.Application.Current.MainWindow = main;
            main.Show();
            main.Activate();
            Close();
        }

        private void LaunchStartupLock()
        {
            Log.Information("Başlangıç kilidi gösteriliyor.");
            var lockWindow = new LockWindow();
            System.Windows.Application.Current.MainWindow = lockWindow;
            // ShowDialog blocks while the splash is still open. Only a true result opens the main
            // window, which also closes the splash. False or a dismissed dialog shuts the
            // application down.
            if (lockWindow.ShowDialog() == true)
            {
                LaunchMainWindow();
            }
            else
            {
                System.Windows.Application.Current.Shutdown();
            }
        }

        // --- Event handlers ---

        private void BtnRetry_Click(object sender, RoutedEventArgs e)
        {
            // The error panel is hidden and the whole sequence reruns from the migration step.
            PanelError.Visibility = Visibility.Collapsed;
            ProgressBar.IsIndeterminate = true;
            _ = Task.Run(async () => await RunStartupChecksAsync());
        }

        /// <summary>
        /// An async void handler, so the try/catch below must keep SkipAsync failures from
        /// escaping. The confirmation defaults to No.
        /// </summary>
        private async void BtnStartEmpty_Click(object sender, RoutedEventArgs e)
        {
            if (System.Windows.MessageBox.Show(this,
                    "Önceki sürümün verisi aktarılmadan, boş veritabanıyla başlanacak.\n\n" +
                    "Önceki veri bu bilgisayarda silinmeden kalır; daha sonra Yedekleme ekranındaki \"Eski Sürüm Verisini İçe Aktar\" ile aktarabilirsiniz (veritabanında kayıt varsa açık onay ve önce yedek gerekir).\n\n" +
                    "Boş veritabanıyla devam edilsin mi?",
                    "Boş Veritabanıyla Başla", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }
            try
            {
                // Records the decision to skip the earlier data, so the next run does not fail on
                // the same import again.
                await App.Services.GetRequiredService<IMariaDbMigrationService>().SkipAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Boş veritabanıyla başlama kararı kaydedilemedi.");
                System.Windows.MessageBox.Show(this, $"Karar kaydedilemedi: {ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                // On failure nothing is rerun and the error panel stays as it was.
                return;
            }
            // Reuses the Retry path, so startup restarts from its first step with the decision
            // stored.
            BtnRetry_Click(sender, e);
        }

        private void BtnLogs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the log folder path instead of treating it
                // as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(GarmeVan.Application.Common.AppPaths.Logs)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // This box has no owner window, unlike the other message boxes here.
                System.Windows.MessageBox.Show($"Log klasörü açılamadı: {ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Ends the application directly, including during any error state.
            System.Windows.Application.Current.Shutdown();
        }
    }
}
