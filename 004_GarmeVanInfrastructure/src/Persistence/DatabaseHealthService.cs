/*
 * Checks, migrates, seeds and reports on a local SQLite database through the EF Core context. The
 * connection check only opens and closes the file. Migration first makes sure the folder exists,
 * and takes a backup only when the database already has applied migrations; a failed backup aborts
 * the migration. The snapshot runs the connection check first, then gathers version, size,
 * statistics and migration state, and a failure in any one section affects only that section.
 * Seeding inserts sample rows only while no customer exists, saving in stages so later rows can
 * point at rows already saved.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Serilog;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Services;

namespace GarmeVan.Infrastructure.Persistence;

public class DatabaseHealthService : IDatabaseHealthService
{
    /// <summary>
    /// Shared by every method here; the connection check and all queries run on this one context.
    /// </summary>
    private readonly GarmeVanDbContext _context;
    /// <summary>
    /// Optional; when null, migration goes ahead without a pre-migration backup.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;

    public DatabaseHealthService(GarmeVanDbContext context, IServiceProvider? serviceProvider = null)
    {
        _context = context;
        _serviceProvider = serviceProvider;
    }

    /// <summary>Bağlantı dizesindeki SQLite dosyasının yolu.</summary>
    private string DatabasePath =>
        new SqliteConnectionStringBuilder(_context.Database.GetConnectionString()).DataSource;

    public async Task<bool> IsDatabaseConnectedAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            Log.Information("Veritabanı dosyası açılıyor: {Path}", DatabasePath);
            // The folder is prepared before opening, since SQLite creates a missing file but not
            // its parent directory.
            SqliteDb.EnsureDirectory(_context.Database.GetConnectionString());
            // The connection is opened and closed at once only to prove the file can be opened;
            // any exception is logged and turned into false.
            await _context.Database.OpenConnectionAsync(cancellationToken);
            await _context.Database.CloseConnectionAsync();
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Veritabanı dosyası açılamadı.");
            return false;
        }
    }

    /// <summary>
    /// True when the assembly holds at least one migration that the database has not yet recorded
    /// as applied.
    /// </summary>
    public async Task<bool> HasPendingMigrationsAsync(CancellationToken cancellationToken = default)
    {
        var pendingMigrations = await _context.Database.GetPendingMigrationsAsync(cancellationToken);
        return pendingMigrations.Any();
    }

    public async Task ApplyPendingMigrationsAsync(CancellationToken cancellationToken = default)
    {
        SqliteDb.EnsureDirectory(_context.Database.GetConnectionString());

        var pending = (await _context.Database.GetPendingMigrationsAsync(cancellationToken)).ToList();
        // With nothing pending it returns before any backup or logging, so an up-to-date database
        // is left untouched.
        if (pending.Count == 0)
        {
            return;
        }

        // Mevcut bir veritabanı varsa değişiklikten önce güvenlik yedeği alınır.
        var applied = await _context.Database.GetAppliedMigrationsAsync(cancellationToken);
        // A fresh database has no applied migrations and nothing worth saving, so the backup is
        // skipped.
        if (applied.Any())
        {
            await BackupBeforeMigrationAsync(cancellationToken);
        }

        Log.Information("Veritabanı şeması uygulanıyor: {Migrations}", string.Join(", ", pending));
        // Applies all pending migrations in order; it runs only after any required backup has
        // succeeded.
        await _context.Database.MigrateAsync(cancellationToken);
    }

    private async Task BackupBeforeMigrationAsync(CancellationToken cancellationToken)
    {
        // The backup service is looked up when needed. A missing provider or registration only
        // logs a warning, and the caller then migrates without a backup.
        if (_serviceProvider?.GetService(typeof(IBackupService)) is not IBackupService backupService)
        {
            Log.Warning("IBackupService kayıtlı değil, migration öncesi yedek alınamadı.");
            return;
        }

        var result = await backupService.CreateBackupAsync(new BackupRequest
        {
            BackupType = BackupType.PreMigration
        }, cancellationToken);

        // Throwing here stops ApplyPendingMigrationsAsync before MigrateAsync, so the schema is
        // never changed without a successful backup.
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException(
                "Veritabanı güncellemesinden önce güvenlik yedeği alınamadı, güncelleme yapılmadı: " + result.ErrorMessage);
        }

        Log.Information("Migration öncesi güvenlik yedeği alındı: {FilePath}", result.FilePath);
    }

    public async Task SeedDevelopmentDataAsync(CancellationToken cancellationToken = default)
    {
        // Only the customer table is checked: if any customer exists, the whole seed is skipped,
        // including profile and user.
        if (await _context.Customers.AnyAsync(cancellationToken))
        {
            return;
        }

        var profile = new BusinessProfile
        {
            Id = Guid.NewGuid(),
            BusinessName = "Veresiye Pro Demo İşletmesi",
            OwnerName = "Ahmet Yılmaz",
            Phone = "0555 123 4567",
            Email = "demo@veresiyepro.example",
            Address = "Merkez, İstanbul",
            TaxOffice = "İstanbul V.D.",
            TaxNumber = "1234567890",
            CurrencyCode = "TRY",
            CreatedAt = DateTimeOffset.UtcNow
        };
        _context.BusinessProfiles.Add(profile);

        var user = new AppUser
        {
            Id = Guid.NewGuid(),
            Username = AuthenticationService.LocalUsername,
            DisplayName = "Yönetici",
            LockMode = "None",
            IsActive = true,
            CreatedAt = DateTimeOffset.UtcNow
        };
        _context.AppUsers.Add(user);

        // Saving the profile and user first makes user.Id a stored row before the transactions
        // refer to it through CreatedByUserId.
        await _context.SaveChangesAsync(cancellationToken);

        var cust1 = CreateCustomer("M00001", "Mehmet Kaya", "0555 111 0001", "Kadıköy, İstanbul");
        var cust2 = CreateCustomer("M00002", "Ayşe Yılmaz", "0555 111 0002", "Beşiktaş, İstanbul");
        var cust3 = CreateCustomer("M00003", "Mustafa Demir", "0555 111 0003", "Şişli, İstanbul");

        _context.Customers.AddRange(cust1, cust2, cust3);
        // Customers are saved before the transactions that carry their Ids as CustomerId.
        await _context.SaveChangesAsync(cancellationToken);

        // The first customer gets a 1000 debt five days back and a 400 collection two days back,
        // paid with the seeded cash method. The second gets one 750 debt dated 45 days back, and
        // the third gets none.
        _context.AccountTransactions.AddRange(new[]
        {
            new AccountTransaction
            {
                Id = Guid.NewGuid(),
                CustomerId = cust1.Id,
                TransactionNumber = "TX-DEMO-001",
                TransactionType = TransactionType.Borc,
                TransactionDate = DateTimeOffset.UtcNow.AddDays(-5),
                Amount = 1000.00m,
                Description = "Ürün Alımı",
                Status = TransactionStatus.Active,
                CreatedByUserId = user.Id
            },
            new AccountTransaction
            {
                Id = Guid.NewGuid(),
                CustomerId = cust1.Id,
                TransactionNumber = "TX-DEMO-002",
                TransactionType = TransactionType.Tahsilat,
                TransactionDate = DateTimeOffset.UtcNow.AddDays(-2),
                Amount = 400.00m,
                Description = "Tahsilat Ödemesi",
                Status = TransactionStatus.Active,
                CreatedByUserId = user.Id,
                PaymentMethodId = GarmeVan.Domain.Constants.PaymentMethodSeedIds.Cash
            },
            new AccountTransaction
            {
                Id = Guid.NewGuid(),
                CustomerId = cust2.Id,
                TransactionNumber = "TX-DEMO-003",
                TransactionType = TransactionType.Borc,
                TransactionDate = DateTimeOffset.UtcNow.AddDays(-45),
                Amount = 750.00m,
                Description = "Eski Bakiye Devri",
                Status = TransactionStatus.Active,
                CreatedByUserId = user.Id
            }
        });

        await _context.SaveChangesAsync(cancellationToken);
    }

    public Task<string> GetDatabaseSizeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            long bytes = 0;
            // Adds the main file and its "-wal" write-ahead log, and a missing file adds nothing.
            // For example, 3,000,000 + 200,000 bytes gives 3,200,000, which FormatBytes shows as
            // "3.05 MB".
            foreach (var suffix in new[] { "", "-wal" })
            {
                var file = new FileInfo(DatabasePath + suffix);
                if (file.Exists)
                {
                    bytes += file.Length;
                }
            }
            return Task.FromResult(FormatBytes(bytes));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Veritabanı boyutu okunamadı.");
            // Any file-system error gives a readable placeholder instead of failing the snapshot.
            return Task.FromResult("Bilinmiyor");
        }
    }

    internal static string FormatBytes(long bytes)
    {
        string[] sizes = { "bayt", "kB", "MB", "GB", "TB" };
        double len = bytes;
        int order = 0;
        // Divides by 1024 until the value is under 1024 or the TB unit is reached. For example,
        // 1536 becomes order 1 with len 1.5.
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        // Plain bytes are shown whole, e.g. "500 bayt", and larger units get up to two decimals,
        // e.g. "1.5 kB". Both use the current culture's decimal separator.
        return order == 0 ? $"{len:0} {sizes[order]}" : $"{len:0.##} {sizes[order]}";
    }

    public async Task<string> GetDatabaseVersionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The column is aliased "Value" because EF Core maps a scalar SqlQueryRaw result from
            // a column of that name. An empty result would yield just "SQLite ".
            var result = await _context.Database.SqlQueryRaw<string>("SELECT sqlite_version() AS \"Value\"").ToListAsync(cancellationToken);
            return "SQLite " + result.FirstOrDefault();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SQLite sürümü okunamadı.");
            return "Bilinmiyor";
        }
    }

    /// <summary>
    /// Fields meant for a server connection are filled with file-based values: the path as host,
    /// port 0, and the file name as database name.
    /// </summary>
    public async Task<DatabaseHealthSnapshot> GetDatabaseHealthSnapshotAsync(CancellationToken cancellationToken = default)
    {
        var snapshot = new DatabaseHealthSnapshot
        {
            Host = DatabasePath,
            Port = 0,
            DatabaseName = Path.GetFileName(DatabasePath)
        };
        snapshot.ServiceStatus.ServiceName = "Yok (yerel dosya)";
        snapshot.ServiceStatus.Status = "Gerekmiyor";
        snapshot.ServiceStatus.StatusLevel = HealthStatus.Healthy;
        snapshot.VersionInfo.ClientToolsVersion = "Gerekmiyor (yedek uygulama içinden alınır)";

        // If the file cannot be opened, it returns early with Critical status and runs none of the
        // queries below.
        bool isConnected = await IsDatabaseConnectedAsync(cancellationToken);
        if (!isConnected)
        {
            snapshot.ConnectionStatus = "Veritabanı dosyası açılamadı";
            snapshot.OverallStatus = HealthStatus.Critical;
            snapshot.DatabaseSize = "Bilinmiyor";
            snapshot.DatabaseVersion = "Bilinmiyor";
            snapshot.MigrationStatus.Status = "Bağlantı yok";
            snapshot.MigrationStatus.StatusLevel = HealthStatus.Critical;
            return snapshot;
        }

        snapshot.ConnectionStatus = "Bağlantı Sağlandı";
        snapshot.OverallStatus = HealthStatus.Healthy;

        snapshot.DatabaseVersion = await GetDatabaseVersionAsync(cancellationToken);
        snapshot.VersionInfo.ServerVersion = snapshot.DatabaseVersion;
        snapshot.DatabaseSize = await GetDatabaseSizeAsync(cancellationToken);

        // A failed statistics query is only logged; the counts keep their defaults and the overall
        // status is unchanged.
        try
        {
            snapshot.Statistics.CustomerCount = await _context.Customers.CountAsync(cancellationToken);
            snapshot.Statistics.ActiveTransactionCount = await _context.AccountTransactions.CountAsync(t => t.Status == TransactionStatus.Active, cancellationToken);

            var latestSuccessfulBackup = await _context.BackupHistories
                .AsNoTracking()
                .Where(b => b.IsSuccessful)
                .OrderByDescending(b => b.CreatedAt)
                .FirstOrDefaultAsync(cancellationToken);

            // CreatedAt is converted to the machine's local time before formatting.
            snapshot.Statistics.LastBackupDateString = latestSuccessfulBackup != null 
                ? latestSuccessfulBackup.CreatedAt.LocalDateTime.ToString("dd.MM.yyyy HH:mm") 
                : "Hiç yedek alınmadı";
        }
        catch (Exception statsEx)
        {
            Log.Warning(statsEx, "Sağlık istatistikleri sorgulanamadı.");
        }

        try
        {
            var appliedMigrations = await _context.Database.GetAppliedMigrationsAsync(cancellationToken);
            var pendingMigrations = await _context.Database.GetPendingMigrationsAsync(cancellationToken);
            snapshot.MigrationStatus.PendingCount = pendingMigrations.Count();
            // The last applied migration id is reported, or "None" on a database with no
            // migrations.
            snapshot.MigrationStatus.LastSuccessfulMigration = appliedMigrations.LastOrDefault() ?? "None";

            // Pending migrations lower the overall status from Healthy to Warning. A current
            // schema leaves the overall status as set above.
            if (snapshot.MigrationStatus.PendingCount > 0)
            {
                snapshot.MigrationStatus.Status = "Bekleyen Güncellemeler Var";
                snapshot.MigrationStatus.StatusLevel = HealthStatus.Warning;
                snapshot.OverallStatus = HealthStatus.Warning;
            }
            else
            {
                snapshot.MigrationStatus.Status = "Güncel";
                snapshot.MigrationStatus.StatusLevel = HealthStatus.Healthy;
            }
        }
        catch (Exception migEx)
        {
            // A failed migration query marks only the migration section Unknown and leaves the
            // overall status as it was.
            Log.Warning(migEx, "Migration durumu sorgulanamadı.");
            snapshot.MigrationStatus.Status = "Bilinmiyor";
            snapshot.MigrationStatus.StatusLevel = HealthStatus.Unknown;
        }

        return snapshot;
    }

    /// <summary>
    /// Every customer built here is active, has a fixed credit limit of 15000 and gets a new Guid;
    /// the seeding above relies on this.
    /// </summary>
    internal static Customer CreateCustomer(string code, string name, string phone, string address)
    {
        var customer = new Customer { Id = Guid.NewGuid() };
        customer.CustomerCode = code;
        customer.FullName = name;
        customer.Phone = phone;
        customer.Address = address;
        customer.IsActive = true;
        customer.CreditLimit = 15000m;
        customer.CreatedAt = DateTimeOffset.UtcNow;
        return customer;
    }
}
