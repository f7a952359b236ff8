using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using GarmeVan.Application.Common;
using GarmeVan.Application.Services;
using GarmeVan.Infrastructure.Persistence;
using GarmeVan.Infrastructure.Security;
using GarmeVan.Infrastructure.Services;

namespace GarmeVan.Tests;

/// <summary>
/// A temporary SQLite database for one test: its own folder and file, the schema applied through
/// DatabaseHealthService.ApplyPendingMigrationsAsync, and the 004 services registered as App.xaml.cs
/// registers them. ZV_APP_DATA_ROOT is process-wide, so it is pointed once at a temporary root for
/// the whole run (AppPaths.DefaultBackupFolder is {root}/Backups); each TestDb lives in a folder under it.
/// </summary>
public sealed class TestDb : IDisposable
{
    public static readonly string RunRoot = SetRunRoot();

    public string Folder { get; }
    public string DatabasePath { get; }
    public ServiceProvider Services { get; }

    private TestDb()
    {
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
        services.AddTransient<IBackupValidationService, SqliteBackupValidationService>();
        services.AddTransient<IDatabaseMaintenanceService, DatabaseMaintenanceService>();
        services.AddTransient<IBackupService, BackupService>();
        services.AddTransient<IRestoreService, RestoreService>();
        services.AddTransient<IAuditService, AuditService>();
        services.AddTransient<IReportService, ReportService>();
        services.AddTransient<IPdfService, PdfService>();
        services.AddTransient<IExcelService, ExcelService>();
        services.AddSingleton<ICurrentTenantProvider, CurrentTenantProvider>();
        Services = services.BuildServiceProvider();
    }

    public static async Task<TestDb> CreateAsync()
    {
        var db = new TestDb();
        await db.Get<IDatabaseHealthService>().ApplyPendingMigrationsAsync();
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
