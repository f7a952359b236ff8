using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using GarmeVan.Application.Common;
using GarmeVan.Application.Services;
using GarmeVan.Infrastructure.LegacyImport;
using GarmeVan.Infrastructure.Persistence;
using GarmeVan.Infrastructure.Security;
using GarmeVan.Infrastructure.Services;
using GarmeVan.Sync.Api;
using GarmeVan.Sync.Api.V2;
using GarmeVan.Sync.Connectivity;
using GarmeVan.Sync.Licensing;
using GarmeVan.Sync.Orchestration;
using GarmeVan.Sync.Orchestration.V2;
using GarmeVan.Sync.Security;
using GarmeVan.Sync.Services;
using GarmeVan.Tests.Sync;

namespace GarmeVan.Tests;

/// <summary>
/// A temporary SQLite database for one test: its own folder and file, the schema applied through
/// DatabaseHealthService.ApplyPendingMigrationsAsync, and the 004 and 003 services registered as
/// App.xaml.cs registers them, the sync key held by a MemorySyncConfigProvider (Config).
/// ZV_APP_DATA_ROOT is process-wide, so it is pointed once at a temporary root for the whole run
/// (AppPaths.DefaultBackupFolder is {root}/Backups); each TestDb lives in a folder under it.
/// </summary>
public sealed class TestDb : IDisposable
{
    public static readonly string RunRoot = SetRunRoot();

    public string Folder { get; }
    public string DatabasePath { get; }
    public ServiceProvider Services { get; }
    public MemorySyncConfigProvider Config { get; }

    private TestDb(SyncConfig? sync)
    {
        Config = new MemorySyncConfigProvider(sync);
        Folder = Path.Combine(RunRoot, Guid.NewGuid().ToString("N"));
        DatabasePath = Path.Combine(Folder, "Data", AppPaths.DatabaseFileName);
        var services = new ServiceCollection();
        services.AddSingleton<DpapiEncryptionService>();
        services.AddSingleton(new DbConnectionStringProvider(DatabasePath));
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
        services.AddTransient<ILegacyImportService>(sp => new LegacyImportService(
            sp.GetRequiredService<DbConnectionStringProvider>(), sp.GetRequiredService<DpapiEncryptionService>(), sp.GetRequiredService<IBackupService>()));
        services.AddTransient<IMariaDbMigrationService>(sp => new MariaDbMigrationService(
            sp.GetRequiredService<DbConnectionStringProvider>(), new LegacyMariaDbConfigStore(sp.GetRequiredService<DpapiEncryptionService>(), null)));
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
        services.AddSingleton<SyncConfigProvider>(Config);
        services.AddSingleton<IConnectivityService, ConnectivityService>();
        services.AddSingleton<ISyncApiClient, SyncApiClient>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<ISyncV2ApiClient, SyncV2ApiClient>();
        services.AddSingleton<SyncStatusTracker>();
        services.AddSingleton<ISyncStatusTracker>(sp => sp.GetRequiredService<SyncStatusTracker>());
        services.AddTransient<ISyncOrchestrator, SyncV2Orchestrator>();
        services.AddTransient<TenantResetService>();
        services.AddTransient<LocalDataRecoveryService>();
        services.AddTransient<SyncIssuesService>();
        services.AddTransient<IReminderService, ReminderService>();
        services.AddTransient<ICloudBackupService, CloudBackupService>();
        Services = services.BuildServiceProvider();
    }

    /// <summary>With migrate false the database file is not made yet, as on a first start.</summary>
    public static async Task<TestDb> CreateAsync(SyncConfig? sync = null, bool migrate = true)
    {
        var db = new TestDb(sync);
        if (migrate) await db.Get<IDatabaseHealthService>().ApplyPendingMigrationsAsync();
        return db;
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public GarmeVanDbContext Context() => Get<GarmeVanDbContext>();

    private static string SetRunRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), "garmevan-tests-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable(AppPaths.RootOverrideVariable, root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(root, true); } catch (IOException) { } };
        return root;
    }

    public void Dispose()
    {
        Services.Dispose();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
