using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using GarmeVan.Application.Common;
using GarmeVan.Application.Validation;
using GarmeVan.Domain.Constants;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Entities.Base;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Infrastructure.Persistence;

/// <summary>
/// Yerel SQLite veritabanının EF Core bağlamı. Tablo adları DbSet adlarıdır; ham SQL ve aktarım
/// kodu tabloları bu adlarla arar. Soft-delete edilmiş satırlar sorgulardan gizlenir
/// (<c>IgnoreQueryFilters</c> ile görünür). Kaydederken eksik oluşturma zamanı doldurulur;
/// senkron uygulaması dışında değişen satırlar damgalanır ve gönderilmek üzere işaretlenir.
/// </summary>
public class GarmeVanDbContext : DbContext
{
    /// <summary>Fixed CreatedAt of the seeded payment methods, so the migration stays stable.</summary>
    private static readonly DateTimeOffset SeedCreatedAt = new(2026, 11, 21, 18, 0, 27, TimeSpan.Zero);

    /// <summary>Unique values count among live rows only; a deleted row's value can be reused.</summary>
    private const string LiveRowsOnly = "\"RowStatus\" = 1";

    private readonly ICurrentTenantProvider? _tenantProvider;
    private int _syncApplyDepth;

    public GarmeVanDbContext(DbContextOptions<GarmeVanDbContext> options, ICurrentTenantProvider? tenantProvider = null)
        : base(options)
    {
        _tenantProvider = tenantProvider;
    }

    public DbSet<AccountTransaction> AccountTransactions => Set<AccountTransaction>();
    public DbSet<AppUser> AppUsers => Set<AppUser>();
    public DbSet<ApplicationSetting> ApplicationSettings => Set<ApplicationSetting>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<BackupHistory> BackupHistories => Set<BackupHistory>();
    public DbSet<BusinessProfile> BusinessProfiles => Set<BusinessProfile>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<CustomerTagLink> CustomerTagLinks => Set<CustomerTagLink>();
    public DbSet<CustomerTag> CustomerTags => Set<CustomerTag>();
    public DbSet<Expense> Expenses => Set<Expense>();
    public DbSet<InstallmentPlan> InstallmentPlans => Set<InstallmentPlan>();
    public DbSet<Installment> Installments => Set<Installment>();
    public DbSet<NotificationLog> NotificationLogs => Set<NotificationLog>();
    public DbSet<PaymentMethod> PaymentMethods => Set<PaymentMethod>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<SyncConflictLogEntry> SyncConflictLog => Set<SyncConflictLogEntry>();
    public DbSet<SyncQuarantineItem> SyncQuarantine => Set<SyncQuarantineItem>();
    public DbSet<WebUserSnapshot> WebUserSnapshots => Set<WebUserSnapshot>();

    /// <summary>
    /// Writes inside this scope come from the sync server or a system repair: they keep the
    /// Modified and SyncDirty values the caller set, so they are not pushed back. Scopes nest.
    /// </summary>
    public IDisposable BeginSyncApply()
    {
        _syncApplyDepth++;
        return new Scope(this);
    }

    /// <summary>
    /// The v1 sync cycle's write scope: server rows are stored as sent, with the same rules as
    /// <see cref="BeginSyncApply"/>.
    /// </summary>
    public IDisposable BeginLegacyUncheckedWrite() => BeginSyncApply();

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        Stamp();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        Stamp();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    /// <summary>
    /// New rows get CreatedAt when unset; outside a sync apply they also get this installation's
    /// id (device-scoped rows) and are marked to push; TenantId is left to TenantAdoptionService.
    /// Changed rows outside a sync apply get Modified = now and are marked to push.
    /// </summary>
    private void Stamp()
    {
        var now = DateTimeOffset.UtcNow;
        bool applying = _syncApplyDepth > 0;
        foreach (var entry in ChangeTracker.Entries())
        {
            if (entry.State == EntityState.Added)
            {
                if (entry.Entity is IAuditableEntity added && added.CreatedAt == default)
                    added.CreatedAt = now;

                if (!applying && entry.Entity is IDeviceScoped device && device.AppInstallationId is null)
                    device.AppInstallationId = _tenantProvider?.AppInstallationId;
                if (!applying && entry.Entity is ISyncTracked addedTracked)
                    addedTracked.SyncDirty = true;
            }
            else if (entry.State == EntityState.Modified && !applying)
            {
                if (entry.Entity is IAuditableEntity changed)
                    changed.Modified = now;
                if (entry.Entity is ISyncTracked tracked)
                    tracked.SyncDirty = true;
            }
        }
    }

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // SQLite cannot compare, order or aggregate DateTimeOffset values, so they are stored as
        // UTC ticks (INTEGER) and read back in the machine's local offset.
        configurationBuilder.Properties<DateTimeOffset>().HaveConversion<UtcTicksConverter>();
        configurationBuilder.Properties<decimal>().HavePrecision(18, 2);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Customer>(e =>
        {
            e.Property(x => x.CustomerCode).HasMaxLength(SyncFieldRules.CustomerCodeMax).UseCollation(GeneralCiCollation.Name);
            e.Property(x => x.FullName).HasMaxLength(SyncFieldRules.FullNameMax);
            e.Property(x => x.Phone).HasMaxLength(SyncFieldRules.PhoneMax);
            e.Property(x => x.SecondaryPhone).HasMaxLength(SyncFieldRules.PhoneMax);
            e.Property(x => x.Address).HasMaxLength(SyncFieldRules.AddressMax);
            e.Property(x => x.Notes).HasMaxLength(SyncFieldRules.CustomerNotesMax);
            e.HasIndex(x => x.CustomerCode).IsUnique().HasFilter(LiveRowsOnly);
        });

        modelBuilder.Entity<CustomerTag>(e =>
        {
            e.Property(x => x.Name).HasMaxLength(SyncFieldRules.TagNameMax).UseCollation(GeneralCiCollation.Name);
            e.Property(x => x.Color).HasMaxLength(SyncFieldRules.TagColorMax);
            e.HasIndex(x => x.Name).IsUnique().HasFilter(LiveRowsOnly);
            e.HasMany(x => x.Links).WithOne(x => x.CustomerTag).HasForeignKey(x => x.CustomerTagId);
        });

        modelBuilder.Entity<CustomerTagLink>(e =>
        {
            e.HasOne(x => x.Customer).WithMany().HasForeignKey(x => x.CustomerId);
        });

        modelBuilder.Entity<Product>(e =>
        {
            e.Property(x => x.Name).HasMaxLength(SyncFieldRules.ProductNameMax);
            e.Property(x => x.Sku).HasMaxLength(SyncFieldRules.SkuMax).UseCollation(GeneralCiCollation.Name);
            e.Property(x => x.Barcode).HasMaxLength(SyncFieldRules.BarcodeMax).UseCollation(GeneralCiCollation.Name);
            e.Property(x => x.Unit).HasMaxLength(SyncFieldRules.UnitMax);
            e.Property(x => x.Description).HasMaxLength(SyncFieldRules.ProductDescriptionMax);
            e.HasIndex(x => x.Sku).IsUnique().HasFilter(LiveRowsOnly);
            e.HasIndex(x => x.Barcode).IsUnique().HasFilter(LiveRowsOnly);
        });

        modelBuilder.Entity<AccountTransaction>(e =>
        {
            e.Property(x => x.TransactionNumber).HasMaxLength(SyncFieldRules.TransactionNumberMax).UseCollation(GeneralCiCollation.Name);
            e.Property(x => x.Description).HasMaxLength(SyncFieldRules.TransactionDescriptionMax);
            e.Property(x => x.ReferenceNumber).HasMaxLength(SyncFieldRules.ReferenceNumberMax);
            e.Property(x => x.CancellationReason).HasMaxLength(SyncFieldRules.CancellationReasonMax);
            e.HasIndex(x => x.TransactionNumber).IsUnique().HasFilter(LiveRowsOnly);
            e.HasOne(x => x.Customer).WithMany(x => x.Transactions).HasForeignKey(x => x.CustomerId);
            e.HasOne(x => x.PaymentMethod).WithMany().HasForeignKey(x => x.PaymentMethodId);
            // Removing a user (e.g. a tenant reset) keeps the entries and clears the reference.
            e.HasOne(x => x.CreatedByUser).WithMany().HasForeignKey(x => x.CreatedByUserId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(x => x.CancelledByUser).WithMany().HasForeignKey(x => x.CancelledByUserId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<StockMovement>(e =>
        {
            e.Property(x => x.Description).HasMaxLength(SyncFieldRules.StockDescriptionMax);
            e.Property(x => x.ReferenceNumber).HasMaxLength(SyncFieldRules.ReferenceNumberMax);
            e.HasOne(x => x.Product).WithMany().HasForeignKey(x => x.ProductId);
        });

        modelBuilder.Entity<InstallmentPlan>(e =>
        {
            e.Property(x => x.Description).HasMaxLength(SyncFieldRules.PlanDescriptionMax);
            e.HasOne(x => x.Customer).WithMany().HasForeignKey(x => x.CustomerId);
            e.HasMany(x => x.Installments).WithOne().HasForeignKey(x => x.InstallmentPlanId);
        });

        modelBuilder.Entity<Expense>(e =>
        {
            e.Property(x => x.Description).HasMaxLength(SyncFieldRules.ExpenseDescriptionMax);
        });

        modelBuilder.Entity<NotificationLog>(e =>
        {
            e.HasOne(x => x.Customer).WithMany().HasForeignKey(x => x.CustomerId);
        });

        modelBuilder.Entity<AuditLog>(e =>
        {
            // The audit trail outlives the user it names.
            e.HasOne(x => x.User).WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<PaymentMethod>(e =>
        {
            e.Property(x => x.Name).UseCollation(GeneralCiCollation.Name);
            e.HasIndex(x => x.Name).IsUnique().HasFilter(LiveRowsOnly);
            e.HasData(
                Seed(PaymentMethodSeedIds.Cash, "Nakit", 1),
                Seed(PaymentMethodSeedIds.BankTransfer, "Havale/EFT", 2),
                Seed(PaymentMethodSeedIds.CreditCard, "Kredi Kartı", 3),
                Seed(PaymentMethodSeedIds.Other, "Diğer", 4));
        });

        modelBuilder.Entity<SyncOutboxItem>();

        // Soft delete: rows whose RowStatus is not Active are hidden unless a query asks for
        // IgnoreQueryFilters.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes()
                     .Where(t => typeof(IAuditableEntity).IsAssignableFrom(t.ClrType)))
        {
            var row = Expression.Parameter(entityType.ClrType, "e");
            // Built as C# builds `e.RowStatus == RowStatus.Active` (compared as int), so EF can
            // merge it with the same test written in a query instead of folding the pair to false.
            var live = Expression.Equal(
                Expression.Convert(Expression.Property(row, nameof(IAuditableEntity.RowStatus)), typeof(int)),
                Expression.Constant((int)RowStatus.Active));
            modelBuilder.Entity(entityType.ClrType).HasQueryFilter(Expression.Lambda(live, row));
        }
    }

    private static PaymentMethod Seed(Guid id, string name, int sortOrder) => new()
    {
        Id = id,
        Name = name,
        SortOrder = sortOrder,
        IsActive = true,
        IsSystem = true,
        RowStatus = RowStatus.Active,
        CreatedAt = SeedCreatedAt,
    };

    private sealed class Scope(GarmeVanDbContext owner) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            owner._syncApplyDepth--;
        }
    }

    /// <summary>DateTimeOffset ↔ UTC ticks; values are read back in the machine's local offset, so screens and exports show the local day.</summary>
    private sealed class UtcTicksConverter() : ValueConverter<DateTimeOffset, long>(
        v => v.UtcTicks,
        v => new DateTimeOffset(v, TimeSpan.Zero).ToLocalTime());
}
