/*
 * Two-device sync tests run real sync services against a throwaway server started per test. Each
 * Device wraps its own database and service container, and each test makes rows through the
 * application services, syncs, and then reads the other device's database through a fresh context.
 * The tests cover round trips, conflicts, unique-value clashes, rows held back behind a parent,
 * tenant adoption and wipe, cursor reset, and web-user linking. The last two tests skip the server
 * and build the orchestrator by hand around a DispatchProxy that records every API call. The order
 * of SyncAsync calls matters, because what a device pulls depends on what the other has already
 * pushed.
 */
using System.Net.Http.Json;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using GarmeVan.Application.Common;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;
using GarmeVan.Infrastructure.Security;
using GarmeVan.Sync.Api.V2;
using GarmeVan.Sync.Orchestration;
using GarmeVan.Sync.Orchestration.V2;
using GarmeVan.Sync.Security;

namespace GarmeVan.Tests.Sync;

/// <summary>
/// The v2 sync engine between two local databases and the stand-in server. Recovery takes a backup
/// first (the process-wide backup lock), so these run apart from the other backups.
/// </summary>
[Collection("BackupOrRestore")]
public class SyncEngineTests
{
    /// <summary>One installation: its own database and key, the sync services as the program registers them.</summary>
    private sealed class Device(TestDb db) : IDisposable
    {
        public TestDb Db { get; } = db;
        /// <summary>
        /// Resolved from the device's container on every access, so it is the same client the
        /// orchestrator uses.
        /// </summary>
        public ISyncV2ApiClient Api => Db.Get<ISyncV2ApiClient>();
        public SyncStatusTracker Status => Db.Get<SyncStatusTracker>();

        public static async Task<Device> CreateAsync(SyncServerFixture server) => new(await TestDb.CreateAsync(server.Config));

        public async Task<SyncOutcome> SyncAsync(bool expectSuccess = true)
        {
            // The assert message carries the outcome kind and message, so a failed run shows why
            // it stopped. Tests that expect a refusal pass false and check Kind themselves.
            var outcome = await Db.Get<ISyncOrchestrator>().RunAsync(waitIfRunning: true);
            if (expectSuccess) Assert.True(outcome.IsSuccess, $"{outcome.Kind}: {outcome.Message}");
            return outcome;
        }

        public async Task<T> QueryAsync<T>(Func<GarmeVanDbContext, Task<T>> query)
        {
            // A new context per query keeps reads from seeing entities tracked elsewhere, so the
            // check sees only what was saved. Lambdas that only assert return 0 because a result
            // type is required.
            using var db = Db.Context();
            return await query(db);
        }

        public void Dispose() => Db.Dispose();
    }

    private static async Task<Guid> MakeCustomerAsync(Device device, string name)
    {
        return (await device.Db.Get<ICustomerService>().CreateAsync(new Customer { FullName = name, Phone = "05321234567" })).Id;
    }

    private static async Task<Guid> MakeDebtAsync(Device device, Guid customerId, decimal amount)
    {
        return (await device.Db.Get<ITransactionService>().CreateTransactionAsync(new AccountTransaction
        {
            CustomerId = customerId, TransactionType = TransactionType.Borc, TransactionDate = DateTimeOffset.UtcNow,
            Amount = amount, Description = "Veresiye",
        })).Id;
    }

    private static async Task SetPhoneAsync(Device device, Guid customerId, string phone)
    {
        // The phone is edited on the entity directly rather than through the service. The later
        // push counts show that a plain SaveChanges still marks the row for sending.
        using var db = device.Db.Context();
        (await db.Customers.SingleAsync(c => c.Id == customerId)).Phone = phone;
        await db.SaveChangesAsync();
    }

    [Fact]
    public async Task RowsMadeInA_ArriveInB_AndAnEditInB_ComesBackToA()
    {
        await using var server = await SyncServerFixture.StartAsync();
        using var a = await Device.CreateAsync(server);
        using var b = await Device.CreateAsync(server);
        var customerId = await MakeCustomerAsync(a, "Ayşe Yılmaz");
        await MakeDebtAsync(a, customerId, 150m);
        Guid tagId, productId, planId;
        tagId = await a.Db.Get<ICustomerTagService>().CreateAsync("Sadık", "#FF0000");
        await a.Db.Get<ICustomerTagService>().AssignAsync(customerId, [tagId]);
        planId = await a.Db.Get<IInstallmentService>().CreatePlanAsync(new CreateInstallmentPlanInput(
            customerId, 300m, 3, DateOnly.FromDateTime(DateTime.Today), 1, "Buzdolabı", "F-1"));
        productId = (await a.Db.Get<IProductService>().CreateAsync(new Product { Name = "Çay", Unit = "Adet", SalePrice = 12.5m })).Id;
        await a.Db.Get<IProductService>().AddMovementAsync(productId, StockMovementType.In, 40, "Açılış", null);

        var first = await a.SyncAsync();
        // Eleven matches what B is checked for below: the customer, two transactions, three
        // installments, the tag and its link, the stock movement, plus the plan and the product.
        Assert.Equal(11, first.Counters.Pushed);
        await b.SyncAsync();

        await b.QueryAsync(async db =>
        {
            Assert.Equal("Ayşe Yılmaz", (await db.Customers.SingleAsync(c => c.Id == customerId)).FullName);
            Assert.Equal(2, await db.AccountTransactions.CountAsync(t => t.CustomerId == customerId));
            Assert.Equal(3, await db.Installments.CountAsync(i => i.InstallmentPlanId == planId));
            Assert.True(await db.CustomerTagLinks.AnyAsync(l => l.CustomerId == customerId && l.CustomerTagId == tagId));
            Assert.Equal(40, (await db.StockMovements.SingleAsync(m => m.ProductId == productId)).Quantity);
            // Rows that came from the server are not pushed back.
            Assert.False(await db.Customers.AnyAsync(c => c.SyncDirty || c.ServerVersion == null));
            return 0;
        });

        await SetPhoneAsync(b, customerId, "05559876543");
        // Only the one edited customer goes up, so the rows B pulled earlier are not counted
        // again.
        Assert.Equal(1, (await b.SyncAsync()).Counters.Pushed);
        await a.SyncAsync();
        Assert.Equal("05559876543", await a.QueryAsync(db => db.Customers.Where(c => c.Id == customerId).Select(c => c.Phone).SingleAsync()));
        Assert.Equal(SyncOutcomeKind.Success, a.Status.LastOutcome?.Kind);
        // A successful run records its time under this settings key.
        Assert.NotNull(await a.Db.Get<ISettingsService>().GetSettingAsync("Sync.LastSuccessfulSyncAt"));
    }

    [Fact]
    public async Task EditingOneRowInBoth_GivesAConflict_WhoseLocalSideCanBeReapplied()
    {
        await using var server = await SyncServerFixture.StartAsync();
        using var a = await Device.CreateAsync(server);
        using var b = await Device.CreateAsync(server);
        var customerId = await MakeCustomerAsync(a, "Mehmet Kaya");
        await a.SyncAsync();
        await b.SyncAsync();

        await SetPhoneAsync(a, customerId, "05001112233");
        // A pushes first, so the server's copy is A's value by the time B pushes its own edit to
        // the same field.
        await a.SyncAsync();
        await SetPhoneAsync(b, customerId, "05004445566");
        var outcome = await b.SyncAsync();

        // The server's copy won on B; B's value waits in the conflict list.
        Assert.Equal(1, outcome.Counters.Conflicts);
        Assert.Equal("05001112233", await b.QueryAsync(db => db.Customers.Where(c => c.Id == customerId).Select(c => c.Phone).SingleAsync()));
        var issues = b.Db.Get<SyncIssuesService>();
        var conflict = Assert.Single(await issues.GetConflictsAsync());
        Assert.Equal(SyncConflictKind.RemoteWins, conflict.Kind);
        Assert.True(conflict.CanReapply);
        var difference = Assert.Single(conflict.Differences);
        // The tuple order is field, local value, server value. Local is B's unsent edit and server
        // is A's pushed value.
        Assert.Equal(("phone", "05004445566", "05001112233"), (difference.Field, difference.LocalValue, difference.ServerValue));
        // Reapplying puts B's value back as a pending change, which the next run pushes as a
        // single row.
        Assert.True(await issues.ReapplyLocalAsync(conflict.Id));
        Assert.Equal(1, (await b.SyncAsync()).Counters.Pushed);
        await a.SyncAsync();
        Assert.Equal("05004445566", await a.QueryAsync(db => db.Customers.Where(c => c.Id == customerId).Select(c => c.Phone).SingleAsync()));
    }

    [Fact]
    public async Task UniqueClashesOnPull_RenumberTheLocalCode_AndMergeTheSameNamedTag()
    {
        await using var server = await SyncServerFixture.StartAsync();
        using var a = await Device.CreateAsync(server);
        using var b = await Device.CreateAsync(server);
        Guid serverTag, localTag, localCustomer;
        // A takes the code and the tag name first, so they exist on the server before B makes its
        // clashing rows.
        await a.Db.Get<ICustomerService>().CreateAsync(new Customer { CustomerCode = "K-100", FullName = "Ali Can" });
        serverTag = await a.Db.Get<ICustomerTagService>().CreateAsync("VIP", null!);
        await a.SyncAsync();
        localCustomer = (await b.Db.Get<ICustomerService>().CreateAsync(new Customer { CustomerCode = "K-100", FullName = "Veli Su" })).Id;
        // The name differs from the server tag only in case. The merge below shows the names are
        // matched without regard to case.
        localTag = await b.Db.Get<ICustomerTagService>().CreateAsync("vip", null!);
        await b.Db.Get<ICustomerTagService>().AssignAsync(localCustomer, [localTag]);

        var outcome = await b.SyncAsync();

        // One renumbering: B's customer gets a new code because the pulled customer keeps the
        // shared one.
        Assert.Equal(1, outcome.Counters.Renumbered);
        using (var db = b.Db.Context())
        {
            var code = await db.Customers.Where(c => c.Id == localCustomer).Select(c => c.CustomerCode).SingleAsync();
            Assert.NotEqual("K-100", code);
            Assert.True(await db.CustomerTagLinks.AnyAsync(l => l.CustomerId == localCustomer && l.CustomerTagId == serverTag));
            // The local tag is removed after its link moves to the server tag, so no duplicate is
            // left.
            Assert.False(await db.CustomerTags.AnyAsync(t => t.Id == localTag));
            var kinds = (await b.Db.Get<SyncIssuesService>().GetConflictsAsync()).Select(c => c.Kind).Order();
            // Ordered before comparing, so the assert does not depend on the order in which the
            // conflicts were recorded.
            Assert.Equal([SyncConflictKind.NumberRegenerated, SyncConflictKind.TagMerged], kinds);
        }
        await a.SyncAsync();
        // B's customer reaches A with its link pointing at the server tag, not at B's removed tag.
        Assert.True(await a.QueryAsync(db => db.CustomerTagLinks.AnyAsync(l => l.CustomerId == localCustomer && l.CustomerTagId == serverTag)));
    }

    [Fact]
    public async Task RowWhoseParentTheServerLacks_WaitsInTheIssues_AndGoesOnceTheParentIsFixed()
    {
        await using var server = await SyncServerFixture.StartAsync();
        using var a = await Device.CreateAsync(server);
        using var b = await Device.CreateAsync(server);
        var customerId = await MakeCustomerAsync(a, "Zeynep Demir");
        var debtId = await MakeDebtAsync(a, customerId, 75m);
        // A name the sync rules refuse (e.g. from an old import): the customer cannot be sent.
        using (var db = a.Db.Context())
        {
            (await db.Customers.SingleAsync(c => c.Id == customerId)).FullName = new string('x', 250);
            // Saved through the context, so the service's own checks are not applied and the
            // over-long name reaches the sync step.
            await db.SaveChangesAsync();
        }

        await a.SyncAsync();
        // Run twice; the test expects one attempt on the customer's issue after both runs.
        await a.SyncAsync();
        var service = a.Db.Get<SyncIssuesService>();
        var issues = await service.GetOpenIssuesAsync();
        var customer = Assert.Single(issues, i => i.Entity == "customers");
        Assert.Equal(("Validation", "fullName", 1), (customer.Code, customer.Field, customer.Attempts));
        var debt = Assert.Single(issues, i => i.Entity == "transactions");
        // The debt is not refused for itself: it waits under the parent-pending code because its
        // customer never reached the server.
        Assert.Equal((debtId, SyncIssuesService.ParentPendingCode), (debt.EntityId, debt.Code));
        // Both are fixed on the customer's form; Retry starts the customer's count again.
        Assert.Equal(new SyncFixTarget("customers", customerId, customerId), await service.GetFixTargetAsync(customer));
        // Both issues lead to the customer's form, since the debt can only go once the customer is
        // sent.
        Assert.Equal(new SyncFixTarget("customers", customerId, customerId), await service.GetFixTargetAsync(debt));
        Assert.True(await service.RetryAsync(customer.Id));
        // Retry keeps the issue open but resets its attempt count to zero.
        Assert.Equal(0, (await service.GetOpenIssuesAsync()).Single(i => i.Entity == "customers").Attempts);
        await b.SyncAsync();
        // B pulls nothing from the transactions, because the debt is held on A until its customer
        // goes up.
        Assert.False(await b.QueryAsync(db => db.AccountTransactions.AnyAsync()));

        using (var db = a.Db.Context())
        {
            (await db.Customers.SingleAsync(c => c.Id == customerId)).FullName = "Zeynep Demir";
            await db.SaveChangesAsync();
        }
        var fixedRun = await a.SyncAsync();
        // Once the name is valid, the customer and the held debt both go up in one run and no
        // quarantined row stays open.
        Assert.Equal((2, 0), (fixedRun.Counters.Pushed, fixedRun.OpenQuarantine));
        await b.SyncAsync();
        Assert.True(await b.QueryAsync(db => db.AccountTransactions.AnyAsync(t => t.Id == debtId)));
    }

    [Fact]
    public async Task AdoptingLocalDataIntoAnEmptyAccount_AndWipeAndDownload_LeaveTheExpectedRows()
    {
        await using var server = await SyncServerFixture.StartAsync();
        using var a = await Device.CreateAsync(server);
        using var b = await Device.CreateAsync(server);
        // A random tenant id that the server does not know, so both devices look bound to another
        // account.
        var oldTenant = Guid.NewGuid();
        var customerId = await MakeCustomerAsync(a, "Eski Müşteri");
        await MakeDebtAsync(a, customerId, 40m);
        var junkId = await MakeCustomerAsync(b, "Başka İşletme");
        foreach (var device in new[] { a, b })
            await device.Db.Get<ISettingsService>().SetSettingAsync("Sync.BoundTenantId", oldTenant.ToString());

        // Both devices belong to another account: nothing is sent.
        Assert.Equal(SyncOutcomeKind.TenantMismatch, (await a.SyncAsync(expectSuccess: false)).Kind);
        Assert.Equal(SyncOutcomeKind.TenantMismatch, (await b.SyncAsync(expectSuccess: false)).Kind);

        var recovery = a.Db.Get<LocalDataRecoveryService>();
        var analysis = await recovery.AnalyzeAsync();
        // The server account has no data yet, so the analysis offers to upload A's rows into it.
        Assert.Equal(RecoverySituation.UploadToEmptyServer, analysis.Situation);
        // Until a recovery choice is made, sync stops with this kind instead of sending anything.
        Assert.Equal(SyncOutcomeKind.RecoveryDecisionPending, (await a.SyncAsync(expectSuccess: false)).Kind);
        var adopted = await recovery.AdoptLocalDataAsync(analysis.TokenTenantId);
        Assert.True(adopted.IsSuccess && File.Exists(adopted.BackupPath), adopted.Message);
        // Two rows go up: the customer and its debt, now moved onto the token's tenant.
        Assert.Equal(2, (await a.SyncAsync()).Counters.Pushed);
        await a.QueryAsync(async db =>
        {
            Assert.Equal(1, await db.Customers.CountAsync());
            Assert.Equal(1, await db.AccountTransactions.CountAsync());
            // After adoption no customer still carries the old tenant, and each has a server
            // version from the push.
            Assert.False(await db.Customers.AnyAsync(c => c.TenantId == oldTenant || c.ServerVersion == null));
            var check = await a.Db.Get<LocalDataRecoveryService>().VerifyAsync();
            // The fields are rows missing on the server, customers compared, customers matching
            // and rows still pending; one customer is compared and it matches.
            Assert.Equal((0, 1, 1, 0), (check.MissingOnServer, check.CustomersCompared, check.CustomersMatching, check.PendingRows));
            return 0;
        });

        var token = await b.Api.AuthenticateAsync();
        // A wipe stopped by a failed backup leaves the device on the tenant it had.
        var tenants = b.Db.Get<ICurrentTenantProvider>();
        // Set by hand so the failed wipe below can be shown to leave this tenant in place.
        tenants.SetTenant(oldTenant);
        // Holding the backup lock here makes the wipe's backup step fail. The using block releases
        // the lock before the second wipe.
        using (ApplicationLockState.TryEnterBackupOrRestore())
            Assert.False((await b.Db.Get<TenantResetService>().WipeAndBindAsync(token.TenantId!.Value)).IsSuccess);
        Assert.Equal(oldTenant, tenants.CurrentTenantId);
        // Without the lock the backup succeeds and its file exists, and the device is bound to the
        // token's tenant.
        var wiped = await b.Db.Get<TenantResetService>().WipeAndBindAsync(token.TenantId!.Value);
        Assert.True(wiped.IsSuccess && File.Exists(wiped.BackupPath), wiped.Message);
        await b.SyncAsync();
        await b.QueryAsync(async db =>
        {
            // Query filters are ignored so rows of any tenant are counted. The only customer left
            // is A's, pulled after the wipe.
            Assert.Equal(customerId, (await db.Customers.IgnoreQueryFilters().SingleAsync()).Id);
            Assert.False(await db.Customers.IgnoreQueryFilters().AnyAsync(c => c.Id == junkId));
            Assert.Equal(1, await db.AccountTransactions.CountAsync());
            return 0;
        });
    }

    [Fact]
    public async Task ResetSync_PullsEverythingAgain_AndTheClearedKeyCanBeRestored()
    {
        await using var server = await SyncServerFixture.StartAsync();
        using var a = await Device.CreateAsync(server);
        var customerId = await MakeCustomerAsync(a, "Kalıcı Müşteri");
        await a.SyncAsync();
        await a.SyncAsync(); // the echo of the push is read: the cursors are past the row
        // A row lost here (e.g. an older backup restored) is not pulled again while the cursors stand.
        await a.QueryAsync(db => db.Customers.Where(c => c.Id == customerId).ExecuteDeleteAsync());
        // The row is gone locally, but the cursors are already past it, so nothing is pulled.
        Assert.Equal(0, (await a.SyncAsync()).Counters.Pulled);

        await a.Db.Get<TenantResetService>().ResetCursorsAsync();
        // With the cursors cleared the next run pulls the customer again.
        Assert.Equal(1, (await a.SyncAsync()).Counters.Pulled);
        Assert.True(await a.QueryAsync(db => db.Customers.AnyAsync(c => c.Id == customerId)));

        // As SyncSettingsViewModel resets and restores the key, on the key file under ZV_APP_DATA_ROOT.
        var keys = new SyncConfigProvider(new DpapiEncryptionService());
        keys.SetSyncConfig(server.Config);
        // Clearing with keepAsPrevious keeps the old key aside, so HasConfiguredSync is false
        // while a restore is still possible.
        keys.ClearSyncConfig(keepAsPrevious: true);
        Assert.False(keys.HasConfiguredSync());
        Assert.True(keys.RestorePreviousSyncConfig());
        // A fresh provider reads back what the restore wrote, so the check does not rely on values
        // cached in the first provider.
        var restored = new SyncConfigProvider(new DpapiEncryptionService()).GetSyncConfig();
        Assert.Equal((server.BaseUrl, server.KeyId, server.Secret), (restored!.ServerBaseUrl, restored.KeyId, restored.Secret));
    }

    [Fact]
    public async Task WebUserPulledBySync_IsLinkedToTheLocalUser_AndGivesItsPermissions()
    {
        await using var server = await SyncServerFixture.StartAsync();
        using var a = await Device.CreateAsync(server);
        // The local username differs in case from the web user made below, and the test expects
        // the two to be linked anyway.
        var localUser = new AppUser { Id = Guid.NewGuid(), Username = "kasa", DisplayName = "Kasa", IsActive = true };
        using (var db = a.Db.Context())
        {
            db.AppUsers.Add(localUser);
            await db.SaveChangesAsync();
        }
        using (var http = new HttpClient())
        {
            // The test server's admin endpoint creates the web user that the next sync pulls down
            // as a snapshot.
            var response = await http.PostAsJsonAsync(server.BaseUrl + "/admin/users", new
            {
                userName = "Kasa", email = "kasa@example.com", displayName = "Kasa", roles = new[] { "Kasiyer" },
                permissions = new[] { "customers.view", "payments.create" },
            });
            response.EnsureSuccessStatusCode();
        }

        await a.SyncAsync();

        using var ctx = a.Db.Context();
        var webUserId = (await ctx.AppUsers.SingleAsync(u => u.Id == localUser.Id)).WebUserId;
        // The local user's WebUserId points at the single pulled snapshot.
        Assert.Equal((await ctx.WebUserSnapshots.SingleAsync()).Id, webUserId);
        var permissions = await a.Db.Get<IUserPermissionService>().GetEffectivePermissionsAsync(localUser.Id);
        Assert.Equal(PermissionSource.Web, permissions.Source);
        // With a web link the permissions come from the web user, ordered here so the comparison
        // ignores the order they come back in.
        Assert.Equal(["customers.view", "payments.create"], permissions.Permissions.Order());
    }

    /// <summary>
    /// A server that signs in as a version-1 server (no tenant, protocol 1) and refuses everything
    /// else; it records the calls made on it.
    /// </summary>
    public class OldServer : DispatchProxy
    {
        /// <summary>
        /// Every method name called through the proxy, in order, so tests can assert which server
        /// calls were made.
        /// </summary>
        public List<string> Calls { get; } = [];

        /// <summary>
        /// DispatchProxy sends every interface call here. Sign-in gets a token with no tenant and
        /// protocol 1, and any other call throws.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            Calls.Add(targetMethod!.Name);
            return targetMethod.Name == nameof(ISyncV2ApiClient.AuthenticateAsync)
                ? Task.FromResult(new SyncV2Token(null, null, null, 1, null))
                : throw new InvalidOperationException("Beklenmeyen sunucu çağrısı: " + targetMethod.Name);
        }
    }

    [Fact]
    public async Task SyncWithNoKey_ReturnsWithoutTouchingTheServer()
    {
        using var device = await TestDb.CreateAsync();
        using var db = device.Context();
        // The proxy is typed as the interface, and the cast through object below reaches its
        // recorded calls.
        var api = DispatchProxy.Create<ISyncV2ApiClient, OldServer>();
        var status = new SyncStatusTracker();
        // A memory provider with no config, so the orchestrator sees no key.
        var orchestrator = new SyncV2Orchestrator(api, db, new MemorySyncConfigProvider(), status);

        Assert.Equal(SyncOutcomeKind.NotConfigured, (await orchestrator.RunAsync()).Kind);
        // RunSyncAsync gives null when there is no key, and the empty call list shows the server
        // was never reached.
        Assert.Null(await orchestrator.RunSyncAsync());
        Assert.Empty(((OldServer)(object)api).Calls);
        Assert.Equal(SyncOutcomeKind.NotConfigured, status.LastOutcome?.Kind);
        // No tenant is bound when the run stops before sign-in.
        Assert.Null(await device.Get<ISettingsService>().GetSettingAsync("Sync.BoundTenantId"));
    }

    [Fact]
    public async Task ServerThatIsNotV2_StopsTheRunRightAfterSignIn()
    {
        using var device = await TestDb.CreateAsync();
        using var db = device.Context();
        var api = DispatchProxy.Create<ISyncV2ApiClient, OldServer>();
        // The config only needs to count as set; the proxy answers every call, so the address is
        // never contacted.
        var config = new MemorySyncConfigProvider(new() { ServerBaseUrl = "http://127.0.0.1:9", KeyId = "k", Secret = "s" });

        var outcome = await new SyncV2Orchestrator(api, db, config).RunAsync(waitIfRunning: true);

        // An old server blocks the run instead of failing it.
        Assert.Equal((SyncOutcomeKind.ServerNotV2, true), (outcome.Kind, outcome.IsBlocked));
        // Sign-in is the only call made; the run stops before any pull or push.
        Assert.Equal([nameof(ISyncV2ApiClient.AuthenticateAsync)], ((OldServer)(object)api).Calls);
    }
}
