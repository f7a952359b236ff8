/*
 * Exercises the settings, lock, audit, database-health and permission services against a fresh
 * TestDb per test. Each service is resolved from the test container with db.Get, and rows are
 * checked directly through db.Context where a service result alone would not show what was stored.
 * Tests write through the services and then read back, often through a newly resolved service, so
 * the assertions check stored state. The lock test pushes the failed-attempt counter past its
 * threshold. The permission test moves the local user between unrestricted local rights and the
 * rights of a linked web user.
 */
using Microsoft.EntityFrameworkCore;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Infrastructure.Services;

namespace GarmeVan.Tests.Infrastructure;

/// <summary>First-run wizard, settings and lock, database health, audit log and permissions (jobs 2, 26, 27, 31).</summary>
public class SystemTests
{
    /// <summary>
    /// Shorthand used throughout; it resolves the service again on each call instead of holding one
    /// instance.
    /// </summary>
    private static IAuthenticationService Auth(TestDb db) => db.Get<IAuthenticationService>();

    [Fact]
    public async Task Wizard_SavesReadBack_AndItsPasswordOpensTheLock()
    {
        using var db = await TestDb.CreateAsync();
        var settings = db.Get<ISettingsService>();
        await settings.SaveBusinessProfileAsync(new BusinessProfile { BusinessName = "Yılmaz Bakkal", OwnerName = "Ahmet Yılmaz", CurrencyCode = "TRY" });
        // The later checks show the password is compared case-sensitively: the lowercase variant
        // is refused and the exact text is accepted.
        await Auth(db).SetPasswordAsync("Gizli123");
        await settings.SetSettingAsync("AutoBackupEnabled", "True");
        await settings.SetSettingAsync("BackupFolder", Path.Combine(db.Folder, "Yedekler"));
        await settings.SetSettingAsync("InitialSetupCompleted", "True");

        // Reads go through a newly resolved settings service rather than the one that wrote the
        // values.
        var read = db.Get<ISettingsService>();
        Assert.Equal("Yılmaz Bakkal", (await read.GetBusinessProfileAsync())!.BusinessName);
        // The value was stored as the string "True" and is expected to come back converted by the
        // typed overload.
        Assert.True(await read.GetSettingAsync<bool>("AutoBackupEnabled"));
        Assert.Equal(Path.Combine(db.Folder, "Yedekler"), await read.GetSettingAsync("BackupFolder"));
        Assert.True(await Auth(db).IsPasswordEnabledAsync());
        // One wrong try followed by a right one leaves the failed count at 0, so a successful
        // validation clears the earlier failure.
        Assert.False(await Auth(db).ValidatePasswordOrPinAsync("gizli123"));
        Assert.True(await Auth(db).ValidatePasswordOrPinAsync("Gizli123"));
        Assert.Equal(0, await Auth(db).GetFailedLoginCountAsync());
    }

    [Fact]
    public async Task Settings_ProfileEdit_TypedValues_AndEncryptedValueReadsBack()
    {
        using var db = await TestDb.CreateAsync();
        await db.Get<ISettingsService>().SaveBusinessProfileAsync(new BusinessProfile { BusinessName = "Eski Ad", CurrencyCode = "TRY" });
        // Saving a second profile is expected to replace the first: the count below stays at one
        // row, and the newer name and phone win.
        await db.Get<ISettingsService>().SaveBusinessProfileAsync(new BusinessProfile { BusinessName = "Yeni Ad", Phone = "0212 000 00 00", CurrencyCode = "TRY" });
        var settings = db.Get<ISettingsService>();
        Assert.Equal(("Yeni Ad", "0212 000 00 00"), ((await settings.GetBusinessProfileAsync())!.BusinessName, (await settings.GetBusinessProfileAsync())!.Phone));
        await using (var ctx = db.Context())
            Assert.Equal(1, await ctx.BusinessProfiles.CountAsync());

        // DueSoonDays has not been written yet, so 7 is its default.
        Assert.Equal(7, await settings.GetSettingAsync<int>("DueSoonDays"));
        await settings.SetSettingAsync("DueSoonDays", 120);
        // 120 was stored but 90 is read back, so a value above the range is expected to be capped
        // at 90.
        Assert.Equal(90, await settings.GetSettingAsync<int>("DueSoonDays"));
        await settings.SetSettingAsync("ReportShowLogo", false);
        // The false written as a bool reads back as false through a newly resolved service.
        Assert.False(await db.Get<ISettingsService>().GetSettingAsync<bool>("ReportShowLogo"));

        // With encrypt: true the stored row must be flagged, and its raw Value must not contain
        // the plain text, while GetSettingAsync still returns the original string.
        await settings.SetSettingAsync("Sync.ApiKey", "çok-gizli-anahtar", encrypt: true);
        await using (var ctx = db.Context())
        {
            var row = await ctx.ApplicationSettings.SingleAsync(s => s.Key == "Sync.ApiKey");
            Assert.True(row.IsEncrypted);
            Assert.DoesNotContain("gizli", row.Value);
        }
        Assert.Equal("çok-gizli-anahtar", await db.Get<ISettingsService>().GetSettingAsync("Sync.ApiKey"));
    }

    [Fact]
    public async Task Lock_PinFailedAttemptsLockout_AutoLock_AndAuditLog()
    {
        using var db = await TestDb.CreateAsync();
        // The PIN is passed with surrounding spaces; the later successful check with a plain 1234
        // expects them to be dropped.
        await Auth(db).SetLockModeAsync("Pin", " 1234 ");
        Assert.Equal("Pin", await Auth(db).GetLockModeAsync());
        await Auth(db).SetAutoLockMinutesAsync(5);
        await Auth(db).SetRequireLockAtStartupAsync(true);
        Assert.Equal((5, true), (await Auth(db).GetAutoLockMinutesAsync(), await Auth(db).GetRequireLockAtStartupAsync()));

        // Four wrong PINs leave the lock open, and no lockout end time is set yet.
        for (var i = 0; i < 4; i++)
            Assert.False(await Auth(db).ValidatePasswordOrPinAsync("0000"));
        Assert.Null(await Auth(db).GetLockedUntilAsync());
        // The fifth failure reaches the threshold: the count becomes 5 and a lockout end time
        // appears, expected between 20 and 31 seconds ahead.
        Assert.False(await Auth(db).ValidatePasswordOrPinAsync("0000"));
        Assert.Equal(5, await Auth(db).GetFailedLoginCountAsync());
        var until = await Auth(db).GetLockedUntilAsync();
        Assert.InRange(until!.Value - DateTimeOffset.UtcNow, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(31));
        // While the lockout lasts, even the correct PIN is refused.
        Assert.False(await Auth(db).ValidatePasswordOrPinAsync("1234"));

        // Clearing the failed count ends the lockout, so the correct PIN is accepted again.
        await Auth(db).ResetFailedLoginCountAsync();
        Assert.True(await Auth(db).ValidatePasswordOrPinAsync("1234"));
        // An empty password turns password protection off.
        await Auth(db).SetPasswordAsync("");
        Assert.False(await Auth(db).IsPasswordEnabledAsync());

        var user = await Auth(db).GetCurrentUserAsync();
        // As LockWindow records a failed try (no user), and as a settings screen records a change.
        await db.Get<IAuditService>().LogActionAsync("FailedLoginAttempt", "AppUser", Guid.Empty, "Hatalı kilit açma denemesi. Toplam başarısız deneme: 5");
        // The unlock entry carries its old and new values as anonymous objects, plus the acting
        // user's id.
        await db.Get<IAuditService>().LogActionAsync("Unlock", "AppUser", user.Id, "Kilit açıldı", new { Failed = 5 }, new { Failed = 0 }, user.Id);
        var logs = await db.Get<IAuditService>().GetLogsAsync(10);
        // Logs come back newest first, so Unlock comes before the earlier FailedLoginAttempt. The
        // old values are serialised as compact JSON, and the entry's User navigation is loaded
        // with the local account.
        Assert.Equal(["Unlock", "FailedLoginAttempt"], logs.Select(l => l.ActionType));
        Assert.Equal(("{\"Failed\":5}", AuthenticationService.LocalUsername), (logs[0].OldValuesJson, logs[0].User!.Username));
    }

    [Fact]
    public async Task DatabaseHealth_ConnectionMigrationsIntegrityAndSize()
    {
        using var db = await TestDb.CreateAsync();
        await LedgerTests.AddCustomerAsync(db, "Sayılan");
        var health = db.Get<IDatabaseHealthService>();
        // Migrations are applied explicitly before the checks, so none may be pending afterwards.
        await health.ApplyPendingMigrationsAsync();

        Assert.True(await health.IsDatabaseConnectedAsync());
        Assert.False(await health.HasPendingMigrationsAsync());
        // The snapshot combines connection, migration and statistics: Healthy overall, no pending
        // migrations, the initial migration as the last applied one, and the one customer added
        // above.
        var snapshot = await health.GetDatabaseHealthSnapshotAsync();
        Assert.Equal((HealthStatus.Healthy, 0, "20261121180027_InitialCreate", 1),
            (snapshot.OverallStatus, snapshot.MigrationStatus.PendingCount, snapshot.MigrationStatus.LastSuccessfulMigration, snapshot.Statistics.CustomerCount));

        var maintenance = db.Get<IDatabaseMaintenanceService>();
        Assert.True(await maintenance.HealthCheckAsync());
        // Checkpointing before measuring moves pending writes into the main database file, so its
        // length on disk matches the reported size.
        await maintenance.CheckpointAsync();
        Assert.Equal(new FileInfo(db.DatabasePath).Length, await maintenance.GetDatabaseSizeAsync());
    }

    /// <summary>A file that is not SQLite stays Critical on every check, not only the first.</summary>
    [Fact]
    public async Task DatabaseHealth_DamagedFile_StaysCritical()
    {
        // The schema is not created, so the bytes written below are the whole database file.
        using var db = await TestDb.CreateAsync(migrate: false);
        Directory.CreateDirectory(Path.GetDirectoryName(db.DatabasePath)!);
        // 4096 'x' characters stand in place of a database file.
        await File.WriteAllTextAsync(db.DatabasePath, new string('x', 4096));
        var health = db.Get<IDatabaseHealthService>();

        Assert.Equal(HealthStatus.Critical, (await health.GetDatabaseHealthSnapshotAsync()).OverallStatus);
        Assert.False(await health.IsDatabaseConnectedAsync());
        // The failed connection check in between must not make a later snapshot report anything
        // other than Critical.
        Assert.Equal(HealthStatus.Critical, (await health.GetDatabaseHealthSnapshotAsync()).OverallStatus);
    }

    [Fact]
    public async Task Permissions_LocalUserIsUnrestricted_UntilLinkedToAnActiveWebUser()
    {
        using var db = await TestDb.CreateAsync();
        var user = await Auth(db).GetCurrentUserAsync();
        // With no linked web user, the shared EffectivePermissions.Local instance itself is
        // returned.
        Assert.Same(EffectivePermissions.Local, await db.Get<IUserPermissionService>().GetCurrentUserPermissionsAsync());

        // An active web user whose only permission is customers.view.
        var webUser = new WebUserSnapshot
        {
            Id = Guid.NewGuid(), UserName = "ADMIN", DisplayName = "Kasiyer", IsActive = true,
            RolesJson = "[\"Kasiyer\"]", PermissionsJson = "[\"customers.view\"]",
        };
        await using (var ctx = db.Context())
        {
            ctx.WebUserSnapshots.Add(webUser);
            await ctx.SaveChangesAsync();
        }
        // Exactly one local user is expected to be linked to this snapshot automatically.
        Assert.Equal(1, await db.Get<IWebUserLinkService>().AutoLinkAsync());

        var web = await db.Get<IUserPermissionService>().GetCurrentUserPermissionsAsync();
        Assert.Equal((PermissionSource.Web, webUser.Id), (web.Source, web.WebUserId));
        Assert.True(await db.Get<IUserPermissionService>().HasPermissionAsync("customers.view"));
        // Once the user is linked, rights come from the web user's list, so a permission outside
        // it is denied.
        Assert.False(await db.Get<IUserPermissionService>().HasPermissionAsync("reports.view"));

        await db.Get<IWebUserLinkService>().UnlinkAsync(user.Id);
        // After an explicit unlink, auto-linking links nothing again, and the local user is
        // unrestricted once more.
        Assert.Equal(0, await db.Get<IWebUserLinkService>().AutoLinkAsync());
        Assert.True(await db.Get<IUserPermissionService>().HasPermissionAsync("reports.view"));

        // The user is linked again by hand, then the web user is deactivated; an inactive web user
        // makes the source fall back to Local.
        Assert.True(await db.Get<IWebUserLinkService>().LinkAsync(user.Id, webUser.Id));
        await using (var ctx = db.Context())
        {
            (await ctx.WebUserSnapshots.SingleAsync()).IsActive = false;
            await ctx.SaveChangesAsync();
        }
        Assert.Equal(PermissionSource.Local, (await db.Get<IUserPermissionService>().GetEffectivePermissionsAsync(user.Id)).Source);
    }
}
