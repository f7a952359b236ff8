/*
 * Handles a local database whose rows belong to a different business (tenant) than the one the
 * server key now reports. AnalyzeAsync authenticates, counts local rows and probes the server page
 * by page to classify the situation, and records a pending-decision marker in sync settings.
 * AdoptLocalDataAsync takes the sync lock and takes a local backup. It then restamps every entity
 * table and payment method to the new tenant and resets cursors and baseline state, inside one
 * transaction when the provider is relational. VerifyAsync later pulls the server's rows and
 * compares ids and customer balances with the local copy.
 */
namespace GarmeVan.Sync.Orchestration.V2;

using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using LocalEntity = GarmeVan.Domain.Entities.Base.IAuditableEntity;
using LocalVersioned = GarmeVan.Domain.Entities.Base.IServerVersioned;
using GarmeVan.Application.Common;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Constants;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;
using GarmeVan.Sync.Api.V2;
using GarmeVan.Sync.Dtos.V2;

/// <summary>
/// İşletme kurtarma: yerelde, farklı işletmeye bağlı veri varken başlatma
/// ekranından çağrılır.
/// </summary>
public sealed partial class LocalDataRecoveryService
{
    private readonly ISyncV2ApiClient _api;
    private readonly GarmeVanDbContext _db;
    /// <summary>
    /// Optional; when null, adoption proceeds without a pre-restore backup and the result carries
    /// no backup path.
    /// </summary>
    private readonly IBackupService? _backup;
    /// <summary>
    /// Optional; when present it is switched to the adopted tenant only after the transaction
    /// commits.
    /// </summary>
    private readonly ICurrentTenantProvider? _tenantProvider;
    private const int VerifyPageSize = 1000;
    /// <summary>
    /// With 25 pages of 200 rows, the probe inspects at most 5,000 rows per entity before reporting
    /// the server state as Unknown.
    /// </summary>
    internal const int ProbePageSize = 200;
    internal const int MaxProbePages = 25;

    /// <summary>
    /// Passed twice to SyncLock.TryAcquireAsync; internal and settable so the wait can be changed
    /// without touching the constructor.
    /// </summary>
    internal TimeSpan LockWait { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Senkronizasyon sürerken dönen mesaj: ne ölçüm ne etiketleme yapılır.
    /// </summary>
    public const string BusyMessage =
        "Senkronizasyon şu anda sürüyor; işlem başlatılmadı, hiçbir veri değişmedi. " +
        "Birkaç dakika sonra yeniden deneyin.";

    /// <summary>
    /// Fixed payment-method rows that always survive remapping. They keep their ids, and their sort
    /// orders are forced to 1 through 4.
    /// </summary>
    private static readonly (Guid Id, string Name, int SortOrder)[] Seeds =
    {
        (PaymentMethodSeedIds.Cash, "Nakit", 1),
        (PaymentMethodSeedIds.BankTransfer, "Havale/EFT", 2),
        (PaymentMethodSeedIds.CreditCard, "Kredi Kartı", 3),
        (PaymentMethodSeedIds.Other, "Diğer", 4),
    };

    public LocalDataRecoveryService(ISyncV2ApiClient api, GarmeVanDbContext db, IBackupService? backup = null, ICurrentTenantProvider? tenantProvider = null)
    {
        _api = api;
        _db = db;
        _backup = backup;
        _tenantProvider = tenantProvider;
    }

    /// <summary>Başlatma kimlik doğrulaması (anahtar geçerli) → durum ölçümü.</summary>
    public async Task<RecoveryAnalysis> AnalyzeAsync(CancellationToken ct = default)
    {
        // Authentication comes first so that a rejected key fails before any local state is read
        // or written.
        var auth = await _api.AuthenticateAsync(ct);
        // A token without a tenant id is treated as a server that does not speak v2, and the
        // analysis stops here.
        var tenant = auth.TenantId ?? throw new SyncV2Exception(
            SyncFailureKind.ServerNotV2, "Sunucu token yanıtında işletme yok (v2 değil).", null);

        // Clearing the tracker makes the queries below read stored values rather than entities
        // left tracked by earlier work on the shared context.
        _db.ChangeTracker.Clear();
        var store = new SyncSettingsStore(_db);
        // The tenant hint has priority; only when it yields nothing is the previously bound tenant
        // id parsed from settings, and an unparsable value becomes null.
        var previous = await TenantHints.MismatchAsync(_db, store, tenant, ct)
            ?? (Guid.TryParse(await store.GetAsync("Sync.BoundTenantId", ct), out var b) ? b : (Guid?)null);
        var local = await RecoveryQueries.CountLocalAsync(_db, ct);
        var localMax = await RecoveryQueries.LocalMaxServerVersionAsync(_db, ct);
        var storedEpoch = await store.GetAsync("Sync.DataEpoch", ct);
        var (state, upTo, epoch) = await ProbeServerAsync(ct);
        // An epoch change is reported only when both sides have a value and they differ ordinally.
        // An empty stored epoch or a missing server epoch never counts as a change.
        var epochChanged = !string.IsNullOrWhiteSpace(storedEpoch)
            && epoch != null && !string.Equals(storedEpoch, epoch, StringComparison.Ordinal);
        var analysis = new RecoveryAnalysis(tenant, previous, state, upTo, local, localMax, epochChanged);
        // The pending marker holds the tenant id while a decision is needed and is erased when the
        // situation is None, so a restart reopens the decision only when one is outstanding.
        await store.SaveAsync(
            "Sync.RecoveryPending",
            analysis.Situation == RecoverySituation.None ? null : tenant.ToString(), ct);
        _db.ChangeTracker.Clear();
        Serilog.Log.Information("Kurtarma ölçümü: sunucu {State}, işletme değişti {Changed}, veri dönemi değişti {Epoch}, yerel kayıt {Total}, durum {Situation}.",
            state, analysis.TenantChanged, epochChanged, local.Total, analysis.Situation);
        return analysis;
    }

    /// <summary>
    /// Başlatma ekranı açıldığında bekleyen kararı işaretler.
    /// </summary>
    public async Task BeginKeyEntryAsync(CancellationToken ct = default)
    {
        _db.ChangeTracker.Clear();
        // Stores "?" instead of a tenant id, marking a decision as pending before any analysis has
        // run.
        await new SyncSettingsStore(_db).SaveAsync(
            "Sync.RecoveryPending", "?", ct);
        _db.ChangeTracker.Clear();
    }

    /// <summary>
    /// Bekleyen kurtarma kararı işaretini temizler.
    /// </summary>
    public async Task ClearPendingDecisionAsync(CancellationToken ct = default)
    {
        _db.ChangeTracker.Clear();
        await new SyncSettingsStore(_db).SaveAsync(
            "Sync.RecoveryPending", null, ct);
        _db.ChangeTracker.Clear();
    }

    /// <summary>Kanıtlı ölçüm: boş değil / sınırlı deniyor / denemesi tükendi.</summary>
    private async Task<(ServerDataState, long, string?)> ProbeServerAsync(CancellationToken ct)
    {
        // The capabilities call supplies the data epoch, which is returned with every outcome,
        // including the early ones.
        var cap = await _api.GetCapabilitiesAsync(ct);
        var epoch = cap.DataEpoch;
        // The server's live-data flag allows a quick answer; when it is missing or false, the
        // pages are still walked, because the flag alone does not prove the server is empty.
        if (cap.HasData == true) return (ServerDataState.HasData, 0, epoch);

        // The first page's UpTo is kept and passed to every later pull, so all entities are read
        // against the same server snapshot bound.
        long? upTo = null;
        foreach (var wire in SyncEntityNames.Order)
        {
            string? cursor = null;
            var reachedEnd = false;
            for (var page = 0; page < MaxProbePages; page++)
            {
                var p = await _api.PullAsync(wire, cursor, ProbePageSize, upTo, ct);
                upTo ??= p.UpTo;
                // A single row not flagged as deleted settles the answer; rows that are all
                // tombstones let the walk continue.
                if (p.Items.Any(i => !IsDeleted(i))) return (ServerDataState.HasData, 0, epoch);
                if (!p.HasMore)
                {
                    reachedEnd = true;
                    break;
                }

                cursor = p.NextCursor;
            }

            // Hitting the page cap without HasMore turning false means emptiness is unproven, so
            // Unknown is returned instead of Empty.
            if (!reachedEnd) return (ServerDataState.Unknown, 0, epoch); // sınır doldu
        }

        return (ServerDataState.Empty, upTo ?? 0, epoch); // pagination sonuna kadar tamamen silinmiş
    }

    /// <summary>
    /// Only a JSON object whose isDeleted property is the literal true counts as deleted. A missing
    /// property, a string "true" or a non-object item is treated as live data.
    /// </summary>
    private static bool IsDeleted(System.Text.Json.JsonElement item)
        => item.ValueKind == System.Text.Json.JsonValueKind.Object
           && item.TryGetProperty("isDeleted", out var d) && d.ValueKind == System.Text.Json.JsonValueKind.True;

    /// <summary>
    /// SAHİPLEN: her kaydın sahipliği yeni işletmeye çevrilir, ödeme yöntemleri
    /// eşlenir, cursor/baseline sıfırlanır. Öncesinde yerel yedek alınır; yedek
    /// başarısız olursa hiçbir şey değişmez. İlişkisel sağlayıcıda tek
    /// transaction içinde çalışır; değilse düz yol.
    /// </summary>
    public async Task<RecoveryPrepareResult> AdoptLocalDataAsync(Guid tenantId, CancellationToken ct = default)
    {
        _db.ChangeTracker.Clear();
        // When Item1 is null the lock was not obtained; nothing has been read or written yet, so
        // BusyMessage and zero counts are returned.
        var acquired = await SyncLock.TryAcquireAsync(_db, LockWait, LockWait, ct);
        if (acquired.Item1 == null)
        {
            return new RecoveryPrepareResult(false, BusyMessage, null, LocalDataCounts.Zero);
        }

        await using var _ = acquired.Item1;
        // Every failure except cancellation requested through ct becomes a failed result. A
        // cancellation requested by the caller propagates as an exception.
        try { return await AdoptCoreAsync(tenantId, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Serilog.Log.Error(ex, "Yerel veri yeni işletmeye bağlanamadı; işlem geri alındı.");
            // The tracker is cleared so entities modified by the failed attempt are not saved by a
            // later SaveChanges on the same context.
            _db.ChangeTracker.Clear();
            return new RecoveryPrepareResult(false,
                "Yükleme hazırlığı tamamlanamadı (veritabanı ya da bağlantı hatası); yarım kalan adım " +
            "geri alındı, bu bilgisayardaki veriler değişmedi. Ayrıntı günlükte; birkaç dakika sonra " +
            "yeniden deneyin.", null, LocalDataCounts.Zero);
        }
    }

    private async Task<RecoveryPrepareResult> AdoptCoreAsync(Guid tenantId, CancellationToken ct)
    {
        var local = await RecoveryQueries.CountLocalAsync(_db, ct);
        // The clash check runs before the backup and before any write, so a refusal here leaves
        // the database untouched.
        var clashes = await RecoveryQueries.CrossTenantUniqueClashesAsync(_db, ct);
        if (clashes > 0)
            return new RecoveryPrepareResult(false,
                $"Bu bilgisayarda aynı kodu, numarayı ya da adı taşıyan {clashes} kayıt çifti var " +
                "(farklı işletme kimlikleriyle); yükleme başlatılmadı, " +
                "hiçbir veri değişmedi. Destek ile iletişime geçin.", null, local);
        // Ödeme yöntemi eşleme: önce sunucu kayıtları okunur; okunamazsa eski
        // yöntemler tohumlara eşlenir.
        List<PaymentMethodV2Dto>? remoteMethods = null;
        // Only SyncV2Exception is tolerated, which leaves remoteMethods null and makes every
        // non-seed method stale. Any other exception reaches the outer catch.
        try { remoteMethods = await _api.GetPaymentMethodsAsync(ct); }
        catch (SyncV2Exception ex)
        {
            Serilog.Log.Warning(ex, "Yeni işletmenin ödeme yöntemleri alınamadı; eski yöntemler tohumlara eşlenecek.");
        }

        string? backupPath = null;
        if (_backup is not null)
        {
            // The backup is taken before the transaction opens. A failed backup returns early, so
            // no restamping happens without one when a backup service is configured.
            var backed = await _backup.CreateBackupAsync(new BackupRequest { BackupType = BackupType.PreRestore }, ct);
            if (!backed.IsSuccess)
                return new RecoveryPrepareResult(false, "Yerel yedek alınamadı, hiçbir veri değişmedi: " + backed.ErrorMessage, null, local);
            backupPath = backed.FilePath;
        }

        _db.ChangeTracker.Clear();
        // Without a relational provider there is no transaction, and each SaveChanges below
        // commits on its own.
        var tx = _db.Database.IsRelational() ? await _db.Database.BeginTransactionAsync(ct) : null;
        try
        {
            // Each entity table is restamped and saved separately, in this fixed order, inside the
            // same transaction.
            await RestampAsync<Customer>(tenantId, ct);
            await RestampAsync<CustomerTag>(tenantId, ct);
            await RestampAsync<Product>(tenantId, ct);
            await RestampAsync<AccountTransaction>(tenantId, ct);
            await RestampAsync<CustomerTagLink>(tenantId, ct);
            await RestampAsync<StockMovement>(tenantId, ct);
            await RestampAsync<InstallmentPlan>(tenantId, ct);
            await RestampAsync<Installment>(tenantId, ct);
            await RestampAsync<Expense>(tenantId, ct);
            await RestampAsync<NotificationLog>(tenantId, ct);

            var store = new SyncSettingsStore(_db);
            var mapped = await RemapPaymentMethodsAsync(tenantId, remoteMethods, store, ct);
            await ClearOldTenantStateAsync(ct);
            using (_db.BeginSyncApply())
            {
                foreach (var entity in SyncEntityNames.Order)
                {
                    // Nulling every entity cursor makes the next sync pull each entity from the
                    // beginning under the new tenant.
                    await store.SetAsync(ApplicationSettingKeys.SyncV2Cursor(entity), null, ct);
                }

                await store.SetAsync("Sync.BaselineState", "NotStarted", ct);
                await store.SetAsync("Sync.Protocol", null, ct);
                await store.SetAsync("Sync.BoundTenantId", tenantId.ToString(), ct);
                // İlk tur kurtarma baseline'ı için geçici işaret.
                await store.SetAsync("Sync.RecoveryBaseline", "1", ct);
                await store.SetAsync("Sync.RecoveryPending", null, ct);
                await store.SetAsync("Sync.DataEpoch", null, ct);
                // Only methods that fell back to "Other" appear in mapped, so only those get a
                // remap log entry; alias matches are not logged.
                foreach (var (from, to, oldName, targetName) in mapped)
                {
                    _db.SyncConflictLog.Add(new SyncConflictLogEntry
                    {
                        Id = Guid.NewGuid(), EntityName = "paymentMethods", EntityId = from,
                        Kind = SyncConflictKind.PaymentMethodRemapped,
                        LocalJson = System.Text.Json.JsonSerializer.Serialize(new { LocalEntityId = from, Name = oldName }, SyncJson.Options),
                        ServerJson = System.Text.Json.JsonSerializer.Serialize(new { MappedTo = to, Name = targetName }, SyncJson.Options),
                        OccurredAt = DateTimeOffset.UtcNow,
                    });
                }

                _db.SyncConflictLog.Add(new SyncConflictLogEntry
                {
                    Id = Guid.NewGuid(), EntityName = "tenant", EntityId = tenantId,
                    Kind = SyncConflictKind.RecoveryAdopted,
                    LocalJson = System.Text.Json.JsonSerializer.Serialize(new { Backup = backupPath, LocalRows = local.Total }, SyncJson.Options),
                    OccurredAt = DateTimeOffset.UtcNow,
                });
                // The settings changes and the conflict log entries are saved together by this
                // single call.
                await _db.SaveChangesAsync(ct);
            }

            if (tx != null) await tx.CommitAsync(ct);
            _db.ChangeTracker.Clear();
            // The tenant provider changes only after a successful commit, so a rollback never
            // leaves it pointing at the new tenant.
            _tenantProvider?.SetTenant(tenantId);
            Serilog.Log.Information("Yerel veri yeni işletmeye bağlandı ({Rows} kayıt yerinde; yedek: {Backup}); ilk tur kurtarma baseline'ı.",
                local.Total, backupPath ?? "-");
            return new RecoveryPrepareResult(true,
                "Bu bilgisayardaki " + local.Describe() + " yeni işletmeye bağlandı; şimdi sunucuyla eşleniyor.", backupPath, local);
        }
        finally
        {
            // Disposing a transaction that was not committed rolls it back, which undoes every
            // restamp when any step above throws.
            if (tx != null) await tx.DisposeAsync();
        }
    }

    private async Task RestampAsync<TEntity>(Guid tenantId, CancellationToken ct)
        where TEntity : class, LocalEntity, LocalVersioned
    {
        using var _ = _db.BeginSyncApply();

        // IgnoreQueryFilters includes rows that the context's global filters would hide, so every
        // row in the table gets the new tenant. AsTracking ensures the assignments are saved.
        var items = await _db.Set<TEntity>().AsTracking().IgnoreQueryFilters().ToListAsync(ct);
        foreach (var item in items)
        {
            item.TenantId = tenantId;
        }

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Ödeme yöntemi eşleme: tohum yöntemleri yerinde tutulur, sunucuda ve
    /// tohumlarda olmayan eski yöntemler takma adla ya da "Diğer"e yönlendirilip
    /// silinir; tohum adları çakışma yoksa kanonik ada çekilir ve kalan tüm
    /// yöntemler yeni işletmeye bağlanır. Dönüş: "Diğer"e eşlenen yöntemler.
    /// </summary>
    private async Task<List<(Guid From, Guid To, string OldName, string TargetName)>> RemapPaymentMethodsAsync(
        Guid tenantId, List<PaymentMethodV2Dto>? remote, SyncSettingsStore store, CancellationToken ct)
    {
        var mapped = new List<(Guid, Guid, string, string)>();
        var remoteIds = remote?.Select(r => r.Id).ToHashSet() ?? new HashSet<Guid>();
        var seedIds = Seeds.Select(s => s.Id).ToHashSet();
        var all = await _db.PaymentMethods.IgnoreQueryFilters().ToListAsync(ct);
        using (_db.BeginSyncApply())
        {
            foreach (var (id, name, order) in Seeds)
            {
                // A missing seed row is created under a temporary name made of its canonical name,
                // "~" and the first eight hex digits of its id. This avoids a name collision with
                // an existing method until the rename step below.
                var row = all.FirstOrDefault(p => p.Id == id);
                if (row == null)
                {
                    row = new PaymentMethod { Id = id, Name = name + "~" + id.ToString("N")[..8] };
                    _db.PaymentMethods.Add(row);
                    all.Add(row);
                }

                row.SortOrder = order;
                row.IsActive = true;
                row.RowStatus = RowStatus.Active;
                row.DeletedAt = null;
            }

            await _db.SaveChangesAsync(ct);
        }

        // A method is stale when it is neither a seed nor present on the server. With no server
        // list, every non-seed method is stale.
        var stale = all.Where(p => !seedIds.Contains(p.Id) && !remoteIds.Contains(p.Id)).ToList();
        foreach (var old in stale)
        {
            var normalized = SyncV2Orchestrator.NormalizeName(old.Name);
            // When no alias list contains the normalized name, FirstOrDefault yields a default
            // entry whose Key is Guid.Empty, which selects the "Other" fallback.
            var target = SyncV2Orchestrator.SeedAliases.FirstOrDefault(kv => kv.Value.Contains(normalized)).Key;
            if (target == Guid.Empty)
            {
                target = PaymentMethodSeedIds.Other;
                mapped.Add((old.Id, target, old.Name, Seeds.First(s => s.Id == target).Name));
            }

            // References are repointed before the stale rows are removed below, so dependent rows
            // never point at a deleted method.
            await RepointAsync(old.Id, target, store, ct);
        }

        using (_db.BeginSyncApply())
        {
            _db.PaymentMethods.RemoveRange(stale);
            await _db.SaveChangesAsync(ct);

            // Names still used by surviving non-seed methods are compared with the collation's
            // case-insensitive comparer. For example, if a server method named "nakit" remains,
            // the Cash seed keeps its current name, possibly the temporary one.
            var taken = all.Except(stale).Where(p => !seedIds.Contains(p.Id)).Select(p => p.Name).ToHashSet(GeneralCiCollation.EqualityComparer);
            foreach (var (id, name, _) in Seeds)
            {
                // First cannot fail here, because the seeding loop above added any missing seed
                // row to all.
                var row = all.First(p => p.Id == id);
                if (!taken.Contains(name)) row.Name = name;
            }

            // Stale rows are excluded because they were already removed; every surviving method,
            // including seeds, moves to the new tenant.
            foreach (var method in all.Except(stale)) method.TenantId = tenantId;

            await _db.SaveChangesAsync(ct);
        }

        _db.ChangeTracker.Clear();
        return mapped;
    }

    private Task DeleteAllAsync<TEntity>(CancellationToken ct)
        where TEntity : class
        => _db.Set<TEntity>().IgnoreQueryFilters().ExecuteDeleteAsync(ct);

    /// <summary>
    /// Doğrulama: yerel kayıtlar ve müşteri bakiyeleri sunucudaki verilerle karşılaştırılır.
    /// </summary>
    public async Task<RecoverySummary> VerifyAsync(CancellationToken ct = default)
    {
        _db.ChangeTracker.Clear();
        var local = await RecoveryQueries.CountLocalAsync(_db, ct);
        var localIds = await RecoveryQueries.LocalWireIdsAsync(_db, ct);
        var localBalances = await RecoveryQueries.LocalBalancesAsync(_db, ct);
        long? upTo = null;
        var serverIds = new Dictionary<string, HashSet<Guid>>();
        var serverCustomers = new List<CustomerV2Dto>();
        var serverTransactions = new List<TransactionV2Dto>();
        // Only entities present in the local counts are pulled, and each is paged to the end with
        // no page cap, unlike the probe.
        foreach (var (wire, _, _) in local.Items())
        {
            var ids = serverIds[wire] = new HashSet<Guid>();
            string? cursor = null;
            PullPageV2 page;
            do
            {
                page = await _api.PullAsync(wire, cursor, VerifyPageSize, upTo, ct);
                // As in the probe, the first page's UpTo bounds every later pull.
                upTo ??= page.UpTo;
                foreach (var item in page.Items)
                {
                    // Ids are collected for every pulled item, deleted ones included, so a
                    // tombstoned server row still counts as present.
                    ids.Add(SyncV2Orchestrator.IdOf(item));
                    if (wire == "customers")
                    {
                        var customer = System.Text.Json.JsonSerializer.Deserialize<CustomerV2Dto>(item, SyncJson.Options);
                        if (customer != null) serverCustomers.Add(customer);
                    }

                    if (wire == "transactions")
                    {
                        var transaction = System.Text.Json.JsonSerializer.Deserialize<TransactionV2Dto>(item, SyncJson.Options);
                        if (transaction != null) serverTransactions.Add(transaction);
                    }
                }

                cursor = page.NextCursor;
            }
            while (page.HasMore);
        }

        // A server balance is computed for every pulled customer from its opening balance and its
        // non-deleted transactions.
        var serverBalances = serverCustomers.ToDictionary(
            c => c.Id,
            c => RecoveryQueries.Balance(c.OpeningBalance, c.OpeningBalanceType,
                serverTransactions.Where(t => t.CustomerId == c.Id && !t.IsDeleted)
                    .Select(t => (t.TransactionType, t.Status, t.Amount))));
        // A local customer matches only when the server has the same id and an equal computed
        // balance; a customer missing on the server counts as a mismatch.
        var matching = localBalances.Count(kv => serverBalances.TryGetValue(kv.Key, out var server) && server == kv.Value);
        // For each local entity, the tuple holds the server row count and the number of local ids
        // that the server does not have.
        var tables = local.Items()
            .Select(i => (i.Item1, i.Item2, i.Item3, serverIds[i.Item1].Count, localIds[i.Item1].Count(id => !serverIds[i.Item1].Contains(id))))
            .ToList();
        var pending = await RecoveryQueries.PendingRowsAsync(_db, ct);
        // Only quarantine entries with no ResolvedAt are counted.
        var quarantined = await _db.SyncQuarantine.AsNoTracking().CountAsync(q => q.ResolvedAt == null, ct);
        return new RecoverySummary(tables, localBalances.Count, matching, pending, quarantined);
    }
}
