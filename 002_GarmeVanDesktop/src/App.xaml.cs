/*
 * Starts the WPF desktop application. It lets only one copy run through a named mutex, sets
 * Turkish culture for formatting, and sets up daily-rolling Serilog file logging and fatal-error
 * hooks. It then builds the dependency-injection container and exposes it through the static
 * Services property. OnStartup does these steps in order before the splash window appears, so code
 * that reads Services must run after the container is built. OnExit flushes the log and releases
 * the mutex taken at startup, and small value-plus-text classes for enum pickers sit alongside.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using GarmeVan.Application.Common;
using GarmeVan.Application.Services;
using GarmeVan.Desktop.ViewModels;
using GarmeVan.Desktop.Views;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;
using GarmeVan.Infrastructure.Security;
using GarmeVan.Infrastructure.Services;
using GarmeVan.Infrastructure.LegacyImport;
using GarmeVan.Sync.Api;
using GarmeVan.Sync.Connectivity;
using GarmeVan.Sync.Orchestration;
using GarmeVan.Sync.Licensing;
using GarmeVan.Sync.Api.V2;
using GarmeVan.Sync.Orchestration.V2;
using GarmeVan.Sync.Security;
using GarmeVan.Sync.Services;

namespace GarmeVan.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Held for the whole run; it is null when another instance already owns the name, and then
    /// OnExit has nothing to release.
    /// </summary>
    private Mutex? _singleInstance;

    /// <summary>
    /// Set once in OnStartup after the container is built; until then it holds null despite the
    /// non-nullable type.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// Yalnızca tek bir Veresiye Pro örneği çalışsın diye named mutex alır.
    /// Önce makine genelindeki "Global\" adı denenir; sistem yöneticisi olmayan
    /// bir kullanıcı için o ad kısıtlıysa oturum-yerel ("Local\") aynı ada
    /// geri döner.
    /// </summary>
    private static Mutex? AcquireSingleInstance()
    {
        foreach (var name in new[] { @"Global\GarmeVan", @"Local\GarmeVan" })
        {
            try
            {
                // initiallyOwned is true, but this thread gets ownership only when createdNew
                // reports the mutex was created here; an existing mutex means another copy runs,
                // so the handle is dropped and the Local name is not tried.
                var mutex = new Mutex(true, name, out var createdNew);
                if (createdNew) return mutex;
                mutex.Dispose();
                return null; // Zaten çalışan bir örnek var.
            }
            catch (UnauthorizedAccessException)
            {
                // Bu ad kısıtlı; bir sonrakini dene.
            }
        }
        // Reached only when both names throw UnauthorizedAccessException; the caller then treats
        // startup as a duplicate instance.
        return null;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        _singleInstance = AcquireSingleInstance();
        if (_singleInstance is null)
        {
            MessageBox.Show("Veresiye Pro bu bilgisayarda zaten açık.", "Veresiye Pro",
                MessageBoxButton.OK, MessageBoxImage.Information);
            // An explicit Shutdown ends the app whatever the ShutdownMode, which is still the
            // default at this point.
            Shutdown();
            return;
        }

        // Uygulama genelinde Türkçe kültür (tarih/para formatları için).
        var culture = new CultureInfo("tr-TR");
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
        // The DefaultThread values carry tr-TR to threads created later, including thread-pool
        // work behind async calls, which the CurrentThread settings alone do not reach.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        // WPF bindings format numbers and dates from the element Language, not the thread culture,
        // so without this override StringFormat output would not use tr-TR; OverrideMetadata may
        // be called only once per type, which holds because OnStartup runs once.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(culture.Name)));

        base.OnStartup(e);

        var logDir = AppPaths.Logs;
        Directory.CreateDirectory(logDir);
        var logPath = Path.Combine(logDir, "garmevan-.log");
        // Serilog inserts the date before the file extension and rolls daily; 31 files are kept
        // and each is capped at 1024*1024*1024 = 1,073,741,824 bytes.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(logPath, rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 31, fileSizeLimitBytes: 1024L * 1024 * 1024)
            .CreateLogger();

        // Flushes because the process is about to end, and buffered file writes would otherwise be
        // lost.
        AppDomain.CurrentDomain.UnhandledException += (s, ev) =>
        {
            Log.Fatal((Exception)ev.ExceptionObject, "Uygulama genelinde yakalanamayan hata oluştu.");
            Log.CloseAndFlush();
        };

        DispatcherUnhandledException += (s, ev) =>
        {
            Log.Fatal(ev.Exception, "Arayüz iş parçacığında yakalanamayan hata oluştu.");
            Log.CloseAndFlush();
            // Leaving Handled false lets the exception go on to end the app after it has been
            // logged.
            ev.Handled = false;
        };

        // The exception is only logged here and is not marked as observed.
        TaskScheduler.UnobservedTaskException += (s, ev) =>
        {
            Log.Fatal(ev.Exception, "Arka plan görevinde (Task) yakalanamayan hata oluştu.");
        };

        Log.Information("Veresiye Pro uygulaması başlatılıyor...");

        var services = new ServiceCollection();
        ConfigureServices(services);
        // Services can be used from this point on.
        Services = services.BuildServiceProvider();

        // Arka plan bağlantı izleme.
        Services.GetRequiredService<IConnectivityService>().Start();

        // With explicit shutdown, closing the splash before the main window opens does not end the
        // process; something must call Shutdown to exit.
        ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        var splash = new SplashWindow();
        splash.Show();
    }

    private void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<DpapiEncryptionService>();
        services.AddSingleton<DbConnectionStringProvider>();

        // Both the context and its options are transient, so the lambda runs on each resolution
        // and asks the provider for the connection string every time instead of fixing it once.
        services.AddDbContext<GarmeVanDbContext>((sp, options) =>
            SqliteDb.Configure(options, sp.GetRequiredService<DbConnectionStringProvider>().GetConnectionString()),
            contextLifetime: ServiceLifetime.Transient, optionsLifetime: ServiceLifetime.Transient);

        services.AddTransient<IDatabaseHealthService, DatabaseHealthService>();
        services.AddTransient<ISettingsService, SettingsService>();
        services.AddTransient<ICustomerService, CustomerService>();
        services.AddTransient<ITransactionService, TransactionService>();
        services.AddTransient<IDashboardService, DashboardService>();
        services.AddTransient<IBackupValidationService, SqliteBackupValidationService>();
        services.AddTransient<IDatabaseMaintenanceService, DatabaseMaintenanceService>();
        services.AddTransient<IBackupService, BackupService>();
        services.AddTransient<IRestoreService, RestoreService>();
        // Built by hand so these three dependencies are passed in exactly this order.
        services.AddTransient<ILegacyImportService>(sp => new LegacyImportService(
            sp.GetRequiredService<DbConnectionStringProvider>(),
            sp.GetRequiredService<DpapiEncryptionService>(),
            sp.GetRequiredService<IBackupService>()));
        services.AddTransient<IMariaDbMigrationService>(sp => new MariaDbMigrationService(
            sp.GetRequiredService<DbConnectionStringProvider>(),
            new LegacyMariaDbConfigStore(sp.GetRequiredService<DpapiEncryptionService>(), null)));
        services.AddTransient<ILegacyDataUpgradeService, LegacyDataUpgradeService>();
        services.AddTransient<IAuthenticationService, AuthenticationService>();
        services.AddTransient<IAuditService, AuditService>();
        services.AddTransient<IReportService, ReportService>();
        services.AddTransient<IPdfService, PdfService>();
        services.AddTransient<IExcelService, ExcelService>();
        services.AddTransient<IPaymentMethodService, PaymentMethodService>();
        services.AddTransient<IExpenseService, ExpenseService>();
        services.AddTransient<IProductService, ProductService>();
        services.AddTransient<IInstallmentService, InstallmentService>();
        services.AddTransient<ICustomerTagService, CustomerTagService>();
        services.AddSingleton<ICurrentTenantProvider, CurrentTenantProvider>();
        services.AddTransient<TenantAdoptionService>();
        services.AddTransient<IWebUserLinkService, WebUserLinkService>();
        services.AddTransient<IUserPermissionService, UserPermissionService>();
        services.AddSingleton<SyncConfigProvider>();
        services.AddSingleton<IConnectivityService, ConnectivityService>();
        services.AddSingleton<ISyncApiClient, SyncApiClient>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<IUpgradePromptService, GarmeVan.Desktop.Services.UpgradePromptService>();
        services.AddSingleton<ISyncV2ApiClient, SyncV2ApiClient>();
        services.AddSingleton<SyncStatusTracker>();
        // Forwards the interface to the concrete singleton so both resolve to one shared tracker;
        // a separate AddSingleton for the interface type would create a second instance.
        services.AddSingleton<ISyncStatusTracker>(sp => sp.GetRequiredService<SyncStatusTracker>());
        services.AddTransient<ISyncOrchestrator, SyncV2Orchestrator>();
        services.AddTransient<TenantResetService>();
        services.AddTransient<LocalDataRecoveryService>();
        services.AddTransient<SyncIssuesService>();
        services.AddTransient<IReminderService, ReminderService>();
        services.AddTransient<ICloudBackupService, CloudBackupService>();

        services.AddSingleton<INavigationService, Services.NavigationService>();
        services.AddSingleton<IDialogService, Services.DialogService>();
        services.AddSingleton<INotificationService, Services.NotificationService>();
        services.AddSingleton<IFilePickerService, Services.FilePickerService>();
        services.AddSingleton<IPrintService, Services.PrintService>();
        services.AddSingleton<IApplicationShutdownService, Services.ApplicationShutdownService>();
        services.AddSingleton<IUserActivityService, Services.UserActivityService>();
        services.AddSingleton<IApplicationLockService, Services.ApplicationLockService>();
        // MainWindow and MainViewModel are singletons, so every resolution returns the same window
        // and view model for the whole run.
        services.AddSingleton<MainWindow>();
        services.AddSingleton<MainViewModel>();

        // Page view models are transient: each resolution builds a new instance with fresh state.
        services.AddTransient<DashboardViewModel>();
        services.AddTransient<CustomersViewModel>();
        services.AddTransient<CustomerDetailViewModel>();
        services.AddTransient<CreateCustomerViewModel>();
        services.AddTransient<CreateTransactionViewModel>();
        services.AddTransient<CreateInstallmentPlanViewModel>();
        services.AddTransient<TransactionsViewModel>();
        services.AddTransient<OverdueViewModel>();
        services.AddTransient<ReportsViewModel>();
        services.AddTransient<ExpensesViewModel>();
        services.AddTransient<CreateExpenseViewModel>();
        services.AddTransient<ProductsViewModel>();
        services.AddTransient<CreateProductViewModel>();
        services.AddTransient<ProductDetailViewModel>();
        services.AddTransient<BackupViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<AboutViewModel>();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Information("Veresiye Pro uygulaması sonlandırılıyor...");
        // Flushes pending file writes before the mutex is released and the process ends.
        Log.CloseAndFlush();
        // ReleaseMutex throws ApplicationException when the calling thread does not own the mutex;
        // the exception is swallowed so Dispose and base.OnExit still run.
        try { _singleInstance?.ReleaseMutex(); }
        catch (ApplicationException) { /* kapatılırken yalnızca başlatanın yeniden alması engellensin. */ }
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}

/// <summary>Liste/arama kutularında gösterilmek için açıklamalı enum seçenekleri.</summary>
public class ExpenseCategoryItem
{
    /// <summary>
    /// Pairs an enum value with display text for a picker; Description defaults to empty so bound
    /// controls never receive null.
    /// </summary>
    public ExpenseCategory Value { get; set; }
    public string Description { get; set; } = string.Empty;
}

/// <summary>Gider listesi filtreleri için; <see cref="Value"/> null ise "tüm kategoriler".</summary>
public class ExpenseCategoryFilterItem
{
    /// <summary>
    /// The nullable Value lets a single extra entry stand for the unfiltered choice beside one
    /// entry per category.
    /// </summary>
    public ExpenseCategory? Value { get; set; }
    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// Açılış bakiyesi tipi açıklama seçenekleri (<see cref="OpeningBalanceType"/>).
/// </summary>
public class OpeningBalanceTypeItem
{
    /// <summary>
    /// Same value-plus-text pairing for opening balance types; Description starts empty until the
    /// list is filled.
    /// </summary>
    public OpeningBalanceType Value { get; set; }
    public string Description { get; set; } = string.Empty;
}
