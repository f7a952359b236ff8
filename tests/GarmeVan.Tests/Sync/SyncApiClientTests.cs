using Microsoft.EntityFrameworkCore;
using GarmeVan.Application.Common;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Sync.Api;
using GarmeVan.Sync.Api.V2;
using GarmeVan.Sync.Connectivity;
using GarmeVan.Sync.Orchestration;
using GarmeVan.Infrastructure.Services;
using GarmeVan.Tests.Infrastructure;

namespace GarmeVan.Tests.Sync;

/// <summary>
/// Licence, connectivity, cloud backups, reminders and key checks against the stand-in server. The
/// cloud upload takes a local backup (the process-wide backup lock), so these run apart from other backups.
/// </summary>
[Collection("BackupOrRestore")]
public class SyncApiClientTests
{
    /// <summary>
    /// The settings the licence cache uses. A refused refresh must empty every one of them.
    /// </summary>
    private static readonly string[] LicenseKeys = ["License.TenantId", "License.Plan", "License.ExpiresAt", "License.LastCheckedAt"];

    [Fact]
    public async Task LicenceRefresh_IsRefused_SnapshotIsFree_AndCachedLicenceIsCleared()
    {
        await using var server = await SyncServerFixture.StartAsync();
        using var db = await TestDb.CreateAsync(server.Config);
        var settings = db.Get<ISettingsService>();
        // A Pro licence cached by an earlier check.
        await settings.SetSettingAsync("License.TenantId", Guid.NewGuid().ToString());
        await settings.SetSettingAsync("License.Plan", "Pro");
        // A fresh check time, yet the refusal still clears the cache.
        await settings.SetSettingAsync("License.LastCheckedAt", DateTimeOffset.UtcNow.ToString("O"));
        var licence = db.Get<ILicenseService>();

        await licence.RefreshAsync();

        Assert.False(licence.IsPro);
        Assert.False(licence.HasFeature(ProFeature.CloudBackup));
        Assert.Equal(LicensePlan.Free, licence.Current.Plan);
        Assert.Null(licence.Current.TenantId);
        var after = db.Get<ISettingsService>();
        foreach (var key in LicenseKeys)
            Assert.True(string.IsNullOrEmpty(await after.GetSettingAsync(key)), key);
    }

    /// <summary>Job 30 behind the refused licence: what an accepted one does with its tenant, called directly.</summary>
    [Fact]
    public async Task TenantAdoption_BindsRowsToTheLicencesTenant_UnlessSyncOrTheDataBelongToAnother()
    {
        using var db = await TestDb.CreateAsync();
        var customer = await LedgerTests.AddCustomerAsync(db, "Eski Kayıt");
        await LedgerTests.AddEntryAsync(db, customer.Id, TransactionType.Borc, 10m);
        var settings = db.Get<ISettingsService>();
        var tenants = db.Get<ICurrentTenantProvider>();
        Guid tenant = Guid.NewGuid(), other = Guid.NewGuid();

        // Sync is bound to another tenant, so adoption is refused.
        await settings.SetSettingAsync("Sync.BoundTenantId", other.ToString());
        await db.Get<TenantAdoptionService>().AdoptTenantAsync(tenant);
        Assert.Null(tenants.CurrentTenantId);

        await settings.SetSettingAsync("Sync.BoundTenantId", null);
        await db.Get<TenantAdoptionService>().AdoptTenantAsync(tenant);
        Assert.Equal(tenant, tenants.CurrentTenantId);
        await using (var ctx = db.Context())
        {
            // IgnoreQueryFilters, so every row is seen whatever tenant filter applies.
            Assert.All(await ctx.Customers.IgnoreQueryFilters().ToListAsync(), c => Assert.Equal(tenant, c.TenantId));
            Assert.All(await ctx.AccountTransactions.IgnoreQueryFilters().ToListAsync(), t => Assert.Equal(tenant, t.TenantId));
        }

        // The rows now belong to that tenant: another one is not adopted.
        await db.Get<TenantAdoptionService>().AdoptTenantAsync(other);
        Assert.Equal(tenant, tenants.CurrentTenantId);
    }

    [Fact]
    public async Task Connectivity_ReportsTheServerUp_ThenDownWhenItStops()
    {
        await using var server = await SyncServerFixture.StartAsync();
        using var connectivity = new ConnectivityService(new MemorySyncConfigProvider(server.Config));
        var changes = new List<bool>();
        connectivity.ConnectivityChanged += changes.Add;

        Assert.True(await connectivity.CheckNowAsync());
        await server.StopAsync();
        Assert.False(await connectivity.CheckNowAsync());

        Assert.False(connectivity.IsOnline);
        // Two checks raise two events here, one for each change of state.
        Assert.Equal([true, false], changes);
    }

    [Fact]
    public async Task CloudBackup_IsUploaded_AndListedWithItsSizeAndHash()
    {
        await using var server = await SyncServerFixture.StartAsync();
        using var db = await TestDb.CreateAsync(server.Config);
        await db.Get<IDatabaseHealthService>().SeedDevelopmentDataAsync();
        var api = db.Get<ISyncApiClient>();
        var cloud = db.Get<ICloudBackupService>();

        // The upload takes a local backup first, under the process-wide backup lock.
        var id = await cloud.UploadCloudBackupAsync();

        Assert.NotNull(id);
        var summary = Assert.Single(await cloud.GetCloudBackupsAsync());
        Assert.Equal(id, summary.Id);
        Assert.True(summary.IsSuccessful);
        Assert.StartsWith("veresiye-desktop-", summary.FileName);
        // The server hashes what it received and refuses a hash that does not match it.
        var stored = Assert.Single(await api.GetCloudBackupsAsync());
        Assert.Equal(summary.FileSizeBytes, stored.FileSizeBytes);
        // More than 100 bytes: a real backup, not an empty file.
        Assert.True(stored.FileSizeBytes > 100);
        // SHA-256 as 64 upper-case hex characters.
        Assert.Matches("^[0-9A-F]{64}$", stored.Sha256Hash);
        // Different bytes sent with the stored hash are refused with HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            api.UploadBackupAsync("{}"u8.ToArray(), "x.json", stored.Sha256Hash, "1.0"));
    }

    [Fact]
    public async Task WhatsAppReminder_IsSent_AndItsLogIsPulledIntoNotificationLogs()
    {
        await using var server = await SyncServerFixture.StartAsync();
        using var db = await TestDb.CreateAsync(server.Config);
        var customer = new Customer { Id = Guid.NewGuid(), CustomerCode = "M-101", FullName = "Zeynep Arslan", Phone = "05321234567", IsActive = true };
        await using (var ctx = db.Context())
        {
            ctx.Customers.Add(customer);
            await ctx.SaveChangesAsync();
        }
        // The server only reminds customers it holds: the customer goes up with a sync.
        var sync = db.Get<ISyncOrchestrator>();
        // waitIfRunning waits out a sync already running instead of returning early.
        Assert.True((await sync.RunAsync(waitIfRunning: true)).IsSuccess);
        var reminders = db.Get<IReminderService>();

        var sent = await reminders.SendWhatsAppAsync(customer.Id, NotificationMessageType.DebtReminder, 1250m, new DateOnly(2026, 3, 1));

        Assert.NotNull(sent);
        var log = Assert.Single(await reminders.GetLogsForCustomerAsync(customer.Id));
        Assert.Equal(sent, log.Id);
        Assert.Equal(NotificationChannel.WhatsApp, log.Channel);
        Assert.Equal(NotificationStatus.Sent, log.Status);
        Assert.Equal(NotificationMessageType.DebtReminder, log.MessageType);
        Assert.Equal("05321234567", log.PhoneNumber);
        Assert.Contains("Zeynep Arslan", log.Message);
        Assert.Equal(customer.FullName, Assert.Single(await reminders.GetAllLogsAsync()).Customer!.FullName);
        Assert.True((await reminders.GetCapabilitiesAsync())!.WhatsAppEnabled);
        // A customer the server does not hold: not sent, nothing new stored.
        Assert.Null(await reminders.SendSmsAsync(Guid.NewGuid(), NotificationMessageType.DebtReminder, null, null));
        await using var context = db.Context();
        // Still one row: the refused SMS stored no log.
        Assert.Equal(1, await context.NotificationLogs.CountAsync());

        // The pulled row is the server's, not a local change: the next sync gives it the server's version.
        Assert.True((await sync.RunAsync(waitIfRunning: true)).IsSuccess);
        var synced = await context.NotificationLogs.AsNoTracking().SingleAsync();
        // The pulled log is not dirty and carries the server's version.
        Assert.Equal((false, true), (synced.SyncDirty, synced.ServerVersion is not null));
    }

    [Fact]
    public async Task Credentials_WrongKeyIsInvalid_StoppedServerIsUnreachable_AndLicenceNeverThrows()
    {
        await using var server = await SyncServerFixture.StartAsync();
        var config = new MemorySyncConfigProvider(server.Config);
        using var v2 = new SyncV2ApiClient(config);
        using var api = new SyncApiClient(config, v2);
        Assert.Equal(SyncAuthOutcome.Success, await api.ValidateCredentialsAsync());
        Assert.NotNull(api.InstallationId);

        var wrong = server.Config;
        wrong.Secret = "yanlis";
        config.Set(wrong);
        Assert.Equal(SyncAuthOutcome.InvalidCredentials, await api.ValidateCredentialsAsync());
        // A wrong secret shows as Unauthorized rather than an exception.
        Assert.Equal(LicenseStatusResult.ResultKind.Unauthorized, (await api.GetLicenseStatusAsync()).Kind);

        config.Set(server.Config);
        await server.StopAsync();
        Assert.Equal(SyncAuthOutcome.ServerUnreachable, await api.ValidateCredentialsAsync());
        // A stopped server shows as Unreachable, and capabilities come back null instead of
        // throwing.
        Assert.Equal(LicenseStatusResult.ResultKind.Unreachable, (await api.GetLicenseStatusAsync()).Kind);
        Assert.Null(await api.GetNotificationCapabilitiesAsync());
    }
}
