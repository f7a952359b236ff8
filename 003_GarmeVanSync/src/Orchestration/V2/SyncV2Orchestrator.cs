/*
 * Runs one v2 sync pass over a shared database context and always ends in an outcome: RunAsync
 * wraps RunCoreAsync, turns any exception into an outcome through FailureAsync, clears the change
 * tracker and reports. Per-run state lives in Run, replaced at the start of every pass, and in the
 * fields _cap, _paymentMethodIds and _runStartedAt, which later steps read, so payment methods
 * must be pulled before entity rows. Pulled pages go through ApplyRowsAsync into ApplyAsync, which
 * defers rows whose parents are missing, fetches those parents one level deeper and retries once.
 * Quarantine and conflict-log entries are only staged and are written by the caller's next
 * SaveChangesAsync.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Serilog;
using GarmeVan.Application.Common;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Constants;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Entities.Base;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;
using GarmeVan.Infrastructure.Services;
using GarmeVan.Sync.Api.V2;
using GarmeVan.Sync.Dtos;
using GarmeVan.Sync.Dtos.V2;
using GarmeVan.Sync.Security;

namespace GarmeVan.Sync.Orchestration.V2;

/// <summary>
/// v2 senkron motoru. Bir tur: kilit; kapılar (anahtar yok, bekleyen kurtarma kararı, v2 olmayan
/// sunucu, başka işletme); yetenekler ve veri dönemi; gerekirse baseline; ödeme yöntemleri ve web
/// kullanıcıları; her varlığın imleçle, üst kayıttan alta, tek <c>upTo</c> anlık görüntüsüyle
/// çekilmesi; kirli satırların parça parça gönderilmesi. Eksik üst kayıtlar sunucudan tek tek
/// istenir, bulunamayanlar karantinaya alınır; benzersiz değer çakışmaları işleyicinin dediği gibi
/// yeniden numaralanır, birleştirilir ya da karantinaya alınır. Sonuç durum izleyicisine bildirilir;
/// <see cref="RunAsync"/> hiçbir zaman fırlatmaz.
/// </summary>
public sealed class SyncV2Orchestrator : ISyncOrchestrator
{
    /// <summary>How long a caller that asked to wait for a running sync waits for the lock.</summary>
    private static readonly TimeSpan RunningWait = TimeSpan.FromMinutes(5);

    /// <summary>Parents of parents fetched by lookup are followed at most this deep.</summary>
    private const int MaxLookupDepth = 3;

    private readonly ISyncV2ApiClient _api;
    private readonly SyncConfigProvider _config;
    private readonly ISyncStatusTracker? _status;
    private readonly IWebUserLinkService? _webUsers;
    private readonly TenantAdoptionService? _adoption;
    private readonly SyncSettingsStore _store;
    /// <summary>
    /// Replaced by the server's capabilities on every run; its limits set the pull page size, the
    /// lookup chunk size, the push batch size and the body-size check.
    /// </summary>
    private CapabilitiesV2Dto _cap = new();
    /// <summary>
    /// Ids of payment methods present locally after PullPaymentMethodsAsync; a pulled live row that
    /// names any other method is quarantined in ApplyReadyAsync.
    /// </summary>
    private HashSet<Guid> _paymentMethodIds = [];
    /// <summary>
    /// Taken once the lock is held; pull quarantine replay only picks items last tried before this
    /// moment, so items quarantined earlier in the same run are not replayed again at once.
    /// </summary>
    private DateTimeOffset _runStartedAt;

    public SyncV2Orchestrator(
        ISyncV2ApiClient api,
        GarmeVanDbContext db,
        SyncConfigProvider config,
        ISyncStatusTracker? status = null,
        IWebUserLinkService? webUsers = null,
        TenantAdoptionService? adoption = null)
    {
        _api = api;
        Db = db;
        _config = config;
        _status = status;
        _webUsers = webUsers;
        _adoption = adoption;
        // The store works on the same context, so values staged through SetAsync are written by
        // the run's own SaveChangesAsync calls together with row changes.
        _store = new SyncSettingsStore(db);
        // Run starts with a valid state so it is never null before the first run; RunCoreAsync
        // replaces it anyway.
        Run = new RunState(SyncHandlers.Create());
    }

    public event Action<SyncResult>? SyncCompleted;
    public event Action<Exception>? SyncFailed;

    internal GarmeVanDbContext Db { get; }

    /// <summary>State of the current (or last) run; a new one is made for every run.</summary>
    internal RunState Run { get; private set; }

    public async Task<SyncResult?> RunSyncAsync(CancellationToken cancellationToken = default, bool waitIfRunning = false)
    {
        var outcome = await RunAsync(cancellationToken, waitIfRunning);
        // Any non-success outcome, including NotConfigured, AlreadyRunning or a caught failure, is
        // returned to this caller as null.
        return outcome.IsSuccess ? new SyncResult(outcome.Counters.Pulled, outcome.Counters.Pushed) : null;
    }

    public async Task<SyncOutcome> RunAsync(CancellationToken cancellationToken = default, bool waitIfRunning = false)
    {
        SyncOutcome outcome;
        try
        {
            // Gate outcomes such as TenantMismatch come back from here as normal outcomes; only
            // real errors reach the catch below.
            outcome = await RunCoreAsync(waitIfRunning, cancellationToken);
        }
        catch (Exception ex)
        {
            // The exception is mapped to an outcome kind and message, so callers get an outcome
            // rather than an exception.
            outcome = await FailureAsync(ex);
            // A throwing SyncFailed subscriber is logged and swallowed, so it cannot replace the
            // outcome or skip the status report.
            try { SyncFailed?.Invoke(ex); }
            catch (Exception handlerError) { Log.Warning(handlerError, "Senkron hata bildirimi işlenemedi."); }
        }
        finally
        {
            // Nothing half-done of this run may be saved by a later call on the same context.
            try { Db.ChangeTracker.Clear(); }
            catch (ObjectDisposedException) { }
        }

        // Reported for every outcome, success, gate or failure alike, after the tracker was
        // cleared.
        _status?.Report(outcome);
        if (outcome.IsSuccess)
        {
            try { SyncCompleted?.Invoke(new SyncResult(outcome.Counters.Pulled, outcome.Counters.Pushed)); }
            catch (Exception ex) { Log.Warning(ex, "Senkron tamamlanma bildirimi işlenemedi."); }
        }
        return outcome;
    }

    private async Task<SyncOutcome> RunCoreAsync(bool waitIfRunning, CancellationToken ct)
    {
        // A fresh RunState for every call, made before any gate, so counters, snapshot and per-run
        // sets of a previous run never leak into this one.
        Run = new RunState(SyncHandlers.Create());
        if (!_config.HasConfiguredSync())
            return SyncOutcome.Simple(SyncOutcomeKind.NotConfigured, "Entegrasyon anahtarı girilmemiş.");

        // Anything still tracked from earlier work on this context is dropped before the lock is
        // taken and the run's own saves begin.
        Db.ChangeTracker.Clear();
        // The same wait is passed for both timeouts: zero unless the caller asked to wait, then
        // five minutes.
        var wait = waitIfRunning ? RunningWait : TimeSpan.Zero;
        var (syncLock, _) = await SyncLock.TryAcquireAsync(Db, wait, wait, ct);
        if (syncLock is null)
            return SyncOutcome.Simple(SyncOutcomeKind.AlreadyRunning, "Senkronizasyon zaten sürüyor.");
        // Disposed on every return path and exception path of this method.
        await using var _ = syncLock;
        // Every write of the run comes from the server or is sync bookkeeping: it must not stamp
        // rows as locally changed.
        using var apply = Db.BeginSyncApply();
        _runStartedAt = DateTimeOffset.UtcNow;

        // Any non-empty value blocks the run; the check comes before authentication, so nothing
        // reaches the server.
        if (!string.IsNullOrEmpty(await _store.GetAsync(ApplicationSettingKeys.SyncRecoveryPending, ct)))
            return await OutcomeAsync(SyncOutcomeKind.RecoveryDecisionPending,
                "Sunucudaki işletme için kurtarma seçimi bekleniyor; hiçbir veri gönderilmedi.", ct);

        var token = await _api.AuthenticateAsync(ct);
        // The token must name a tenant and announce protocol 2 or higher; a token without a
        // protocol carries 1 and stops here.
        if (token.TenantId is not { } tenant || token.Protocol < 2)
            return await OutcomeAsync(SyncOutcomeKind.ServerNotV2,
                "Sunucu bu sürümün senkron protokolünü (v2) desteklemiyor.", ct);
        // A non-null result is the tenant this device is bound to; the outcome reports both
        // tenants.
        if (await TenantHints.MismatchAsync(Db, _store, tenant, ct) is { } other)
        {
            Log.Warning("Anahtarın işletmesi {Token} bu cihazın işletmesinden {Bound} farklı; senkron durduruldu.", tenant, other);
            return await OutcomeAsync(SyncOutcomeKind.TenantMismatch,
                "Anahtar başka bir işletmeye ait; hiçbir veri gönderilmedi.", ct, tenant, other);
        }

        Run.TenantId = tenant;
        Run.InstallationId = token.InstallationId;
        await _store.SetAsync(ApplicationSettingKeys.SyncBoundTenantId, tenant.ToString(), ct);
        if (token.InstallationCode is { } code)
            await _store.SetAsync(ApplicationSettingKeys.SyncInstallationCode, code, ct);
        await _store.SetAsync(ApplicationSettingKeys.SyncProtocol, token.Protocol.ToString(CultureInfo.InvariantCulture), ct);
        // The binding, installation code and protocol are saved at once, before capabilities or
        // data, so they persist even if the rest of the run fails.
        await Db.SaveChangesAsync(ct);
        if (token.InstallationId is { } installation && _adoption is not null)
            await _adoption.AdoptInstallationIdAsync(installation, ct);

        _cap = await _api.GetCapabilitiesAsync(ct);
        Run.LocalMaxServerVersion = await RecoveryQueries.LocalMaxServerVersionAsync(Db, ct);
        Run.RecoveryBaseline = await _store.GetAsync(ApplicationSettingKeys.SyncRecoveryBaseline, ct) == "1";
        var storedEpoch = await _store.GetAsync(ApplicationSettingKeys.SyncDataEpoch, ct);
        // Only a change between two known epochs counts; on a first run with no stored epoch, or
        // when the server sends none, epochChanged is false. Stored "a" and server "b" give true.
        var epochChanged = !string.IsNullOrWhiteSpace(storedEpoch) && _cap.DataEpoch is not null
                           && !string.Equals(storedEpoch, _cap.DataEpoch, StringComparison.Ordinal);
        // The server lost what this device has already seen on it: nothing is sent until the
        // user chooses to upload again.
        if (!Run.RecoveryBaseline && (epochChanged || (_cap.HasAnyRow == false && Run.LocalMaxServerVersion > 0)))
            return await OutcomeAsync(SyncOutcomeKind.ServerDataMissing,
                "Sunucudaki veri bu cihazın bildiğinden geride; bu cihazdaki veriler korunuyor, hiçbir veri gönderilmedi.", ct, tenant);

        // The earliest-created local user, query filters ignored; null if there are no users.
        var userId = await Db.AppUsers.IgnoreQueryFilters().OrderBy(u => u.CreatedAt).Select(u => (Guid?)u.Id).FirstOrDefaultAsync(ct);
        foreach (var h in Run.Ordered) h.DefaultUserId = userId;

        // Anything but Done, including a missing value or an interrupted InProgress, reruns the
        // baseline.
        var baseline = await _store.GetAsync(ApplicationSettingKeys.SyncBaselineState, ct) != BaselineStates.Done;
        if (baseline)
        {
            // First run after V1, a cursor reset or an adoption: rows the server never accepted
            // are pushed after the full pull.
            foreach (var h in Run.Ordered) await h.MarkUnsyncedDirtyAsync(Db, ct);
            await _store.SaveAsync(ApplicationSettingKeys.SyncBaselineState, BaselineStates.InProgress, ct);
        }
        // Normal after a finished baseline; during a baseline, Force when it is a recovery
        // baseline, otherwise Baseline.
        var mode = !baseline ? ApplyMode.Normal : Run.RecoveryBaseline ? ApplyMode.Force : ApplyMode.Baseline;

        // Payment methods come first because ApplyReadyAsync checks pulled rows against the ids
        // collected here.
        await PullPaymentMethodsAsync(ct);
        await PullWebUsersAsync(ct);
        // Only entities the server lists for pull are pulled, in the order of Run.Ordered.
        foreach (var h in Run.Ordered.Where(h => _cap.PullEntities.Contains(h.Wire)))
            await PullEntityAsync(h, mode, ct);

        var pushers = Run.Ordered.Where(h => h.Pushable && _cap.PushEntities.Contains(h.Wire)).ToList();
        // An empty set means no id filter: every dirty or never-accepted row of the entity is a
        // candidate.
        foreach (var h in pushers) await h.PushAsync(this, new HashSet<Guid>(), ct);
        // Rows renumbered after a DuplicateNumber rejection go out again in the same run.
        foreach (var h in pushers)
            if (Run.Renumbered.TryGetValue(h.Wire, out var renumbered) && renumbered.Count > 0)
                await h.PushAsync(this, renumbered.ToHashSet(), ct);

        // Success bookkeeping is staged here and written by the single save below; the epoch is
        // only overwritten when the server sent one.
        await _store.SetAsync(ApplicationSettingKeys.SyncLastSuccessfulSyncAt, DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture), ct);
        if (_cap.DataEpoch is not null) await _store.SetAsync(ApplicationSettingKeys.SyncDataEpoch, _cap.DataEpoch, ct);
        await _store.SetAsync(ApplicationSettingKeys.SyncBaselineState, BaselineStates.Done, ct);
        // Clearing the recovery flag means the next run takes the normal epoch and empty-server
        // checks again.
        await _store.SetAsync(ApplicationSettingKeys.SyncRecoveryBaseline, null, ct);
        await Db.SaveChangesAsync(ct);

        Log.Information("Senkron tamamlandı: {Pulled} indirildi, {Pushed} gönderildi, {Conflicts} çakışma, {Quarantined} karantina, {Renumbered} yeniden numara.",
            Run.Pulled, Run.Pushed, Run.Conflicts, Run.Quarantined, Run.RenumberedCount);
        return await OutcomeAsync(SyncOutcomeKind.Success,
            $"{Run.Pulled} kayıt indirildi, {Run.Pushed} kayıt gönderildi.", ct, tenant, tenant);
    }

    private async Task<SyncOutcome> OutcomeAsync(SyncOutcomeKind kind, string message, CancellationToken ct,
        Guid? tokenTenant = null, Guid? boundTenant = null)
    {
        // If counting fails, the outcome carries zero open and unseen issues rather than failing.
        int open = 0, unseen = 0;
        try
        {
            open = await Db.SyncQuarantine.CountAsync(q => q.ResolvedAt == null, ct);
            unseen = await Db.SyncConflictLog.CountAsync(c => c.SeenAt == null, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Log.Warning(ex, "Açık senkron sorunları sayılamadı.");
        }
        return new SyncOutcome(kind, message,
            new SyncCounters(Run.Pulled, Run.Pushed, Run.Conflicts, Run.Quarantined, Run.RenumberedCount),
            open, unseen, DateTimeOffset.UtcNow, tokenTenant, boundTenant);
    }

    private async Task<SyncOutcome> FailureAsync(Exception ex)
    {
        // CursorInvalid, UpToInvalid and PayloadTooLarge that escape their local handling become
        // Retryable; any cancellation becomes Offline; any non-sync exception becomes Failed with
        // a generic message.
        var (kind, message) = ex switch
        {
            SyncV2Exception v2 => (v2.Kind switch
            {
                SyncFailureKind.Offline => SyncOutcomeKind.Offline,
                SyncFailureKind.Retryable or SyncFailureKind.CursorInvalid or SyncFailureKind.UpToInvalid
                    or SyncFailureKind.PayloadTooLarge => SyncOutcomeKind.Retryable,
                SyncFailureKind.AuthRejected => SyncOutcomeKind.AuthRejected,
                SyncFailureKind.ServerNotV2 => SyncOutcomeKind.ServerNotV2,
                SyncFailureKind.TenantMismatch => SyncOutcomeKind.TenantMismatch,
                SyncFailureKind.ServerDataMissing => SyncOutcomeKind.ServerDataMissing,
                _ => SyncOutcomeKind.Failed,
            }, v2.Message),
            OperationCanceledException => (SyncOutcomeKind.Offline, "Senkronizasyon yarıda kesildi; sonraki turda sürecek."),
            _ => (SyncOutcomeKind.Failed, "Senkronizasyon tamamlanamadı (veritabanı ya da beklenmeyen hata); ayrıntı günlükte."),
        };
        // Only an auth rejection invalidates the client's token.
        if (kind == SyncOutcomeKind.AuthRejected) _api.InvalidateToken();
        Log.Error(ex, "Senkron turu başarısız: {Kind}.", kind);
        // No token is passed, so the quarantine and conflict counts are still taken after a
        // cancelled run.
        return await OutcomeAsync(kind, message, CancellationToken.None);
    }

    // ----------------------------------------------------------------------------------------
    // Reference data
    // ----------------------------------------------------------------------------------------

    /// <summary>
    /// Sunucunun ödeme yöntemleri yerelde aynı kimlikle tutulur. Aynı adı taşıyan yerel bir yöntem
    /// varsa kullanımları sunucudaki kimliğe taşınır ve yerel kopya kaldırılır.
    /// </summary>
    private async Task PullPaymentMethodsAsync(CancellationToken ct)
    {
        List<PaymentMethodV2Dto> remote;
        // Only ServerNotV2 and Bug fall back to local methods; every other failure ends the run.
        try { remote = await _api.GetPaymentMethodsAsync(ct); }
        catch (SyncV2Exception ex) when (ex.Kind is SyncFailureKind.ServerNotV2 or SyncFailureKind.Bug)
        {
            Log.Warning(ex, "Sunucunun ödeme yöntemleri alınamadı; yerel yöntemlerle sürüyor.");
            Run.PaymentMethodDeferred = true;
            // In the fallback every local method, deleted or not, counts as known, so no row is
            // quarantined for its method in this run.
            _paymentMethodIds = (await Db.PaymentMethods.IgnoreQueryFilters().Select(p => p.Id).ToListAsync(ct)).ToHashSet();
            return;
        }

        // Ids the server owns; a local method with one of these ids is never treated as a twin.
        var remoteIds = remote.Select(r => r.Id).ToHashSet();
        var local = await Db.PaymentMethods.IgnoreQueryFilters().ToListAsync(ct);
        foreach (var dto in remote)
        {
            // A local method of the same name would break the unique name index: it is renamed
            // aside, then folded into the server's method.
            var twin = local.FirstOrDefault(p => p.Id != dto.Id && !remoteIds.Contains(p.Id)
                && p.RowStatus == RowStatus.Active && NormalizeName(p.Name) == NormalizeName(dto.Name));
            if (twin is not null)
            {
                // An id starting 0a1b2c3d turns the twin's name into "Name~0a1b2c3d"; saved at
                // once so the unique name is free before the server's method takes it.
                twin.Name = twin.Name + "~" + twin.Id.ToString("N")[..8];
                await Db.SaveChangesAsync(ct);
            }
            var row = local.FirstOrDefault(p => p.Id == dto.Id);
            if (row is null)
            {
                row = new PaymentMethod { Id = dto.Id };
                Db.PaymentMethods.Add(row);
                // Added to local so the final id set and later twin checks see it.
                local.Add(row);
            }
            row.Name = dto.Name;
            row.IsActive = dto.IsActive;
            row.IsSystem = dto.IsSystem;
            row.SortOrder = dto.SortOrder;
            // A method the server lists is revived locally even if it was soft-deleted here.
            row.RowStatus = RowStatus.Active;
            row.DeletedAt = null;
            await Db.SaveChangesAsync(ct);
            if (twin is not null)
            {
                // Usages move to the server's id before the twin is removed; the twin leaves local
                // so its id is not kept in the known set.
                await RepointPaymentMethodAsync(Db, twin.Id, dto.Id, ct);
                Db.PaymentMethods.Remove(twin);
                local.Remove(twin);
                await Db.SaveChangesAsync(ct);
            }
        }
        // Local methods the server does not list stay known, so rows pointing at them are not
        // quarantined.
        _paymentMethodIds = local.Select(p => p.Id).ToHashSet();
    }

    /// <summary>Hareket ve giderlerin ödeme yöntemini bir yöntemden ötekine taşır.</summary>
    internal static async Task RepointPaymentMethodAsync(GarmeVanDbContext db, Guid from, Guid to, CancellationToken ct)
    {
        // Written directly in the database, bypassing the change tracker and including rows hidden
        // by query filters; change times and dirty flags are not touched.
        await db.AccountTransactions.IgnoreQueryFilters().Where(t => t.PaymentMethodId == from)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.PaymentMethodId, to), ct);
        await db.Expenses.IgnoreQueryFilters().Where(e => e.PaymentMethodId == from)
            .ExecuteUpdateAsync(s => s.SetProperty(e => e.PaymentMethodId, to), ct);
    }

    /// <summary>
    /// Web panelindeki kullanıcılar <see cref="WebUserSnapshot"/> olarak aynalanır (listede
    /// olmayanlar silinmiş sayılır), ardından yerel kullanıcılarla otomatik eşlenir.
    /// </summary>
    private async Task PullWebUsersAsync(CancellationToken ct)
    {
        List<UserSyncDto> remote;
        // Only ServerNotV2 is tolerated here; any other failure ends the run.
        try { remote = await _api.GetUsersAsync(ct); }
        catch (SyncV2Exception ex) when (ex.Kind is SyncFailureKind.ServerNotV2)
        {
            Log.Information("Sunucu web kullanıcı listesini desteklemiyor; atlandı.");
            return;
        }

        // Each listed user is removed from this map as it is matched; what remains was not listed.
        var snapshots = await Db.WebUserSnapshots.ToDictionaryAsync(s => s.Id, ct);
        foreach (var dto in remote)
        {
            if (!snapshots.Remove(dto.Id, out var snapshot))
            {
                snapshot = new WebUserSnapshot { Id = dto.Id };
                Db.WebUserSnapshots.Add(snapshot);
            }
            snapshot.UserName = dto.UserName ?? string.Empty;
            // A blank email is stored as null, while blank names become empty strings.
            snapshot.Email = string.IsNullOrWhiteSpace(dto.Email) ? null : dto.Email;
            snapshot.DisplayName = dto.DisplayName ?? string.Empty;
            snapshot.IsActive = dto.IsActive;
            // Stored as JSON arrays, "[]" when the server sends no list.
            snapshot.RolesJson = JsonSerializer.Serialize(dto.Roles ?? []);
            snapshot.PermissionsJson = JsonSerializer.Serialize(dto.Permissions ?? []);
            snapshot.UpdatedAtUtc = dto.UpdatedAtUtc;
            snapshot.IsDeleted = dto.IsDeleted;
        }
        // Users missing from the list are flagged deleted, not removed.
        foreach (var gone in snapshots.Values) gone.IsDeleted = true;
        // Saved before linking: the link service reads the snapshots from the database.
        await Db.SaveChangesAsync(ct);
        // The service runs only after the save above, and only when one was supplied.
        if (_webUsers is not null) await _webUsers.AutoLinkAsync(ct);
    }

    // ----------------------------------------------------------------------------------------
    // Pull
    // ----------------------------------------------------------------------------------------

    private async Task PullEntityAsync(SyncEntityHandler h, ApplyMode mode, CancellationToken ct)
    {
        // Each entity keeps its own cursor setting; a missing value starts the entity from the
        // beginning.
        var key = ApplicationSettingKeys.SyncV2Cursor(h.Wire);
        var cursor = await _store.GetAsync(key, ct);
        // Clamped to the smaller of default and maximum, at least 1: default 200 with maximum 100
        // gives 100, and two zeros give 1.
        var limit = Math.Max(1, Math.Min(_cap.DefaultPullLimit, _cap.MaxPullLimit));
        // An invalid cursor restarts the entity once; a second CursorInvalid in the same call ends
        // the run.
        var restarted = false;
        while (true)
        {
            PullPageV2 page;
            try
            {
                page = await _api.PullAsync(h.Wire, cursor, limit, Run.UpTo, ct);
            }
            catch (SyncV2Exception ex) when (ex.Kind == SyncFailureKind.CursorInvalid && !restarted)
            {
                Log.Warning("{Entity} imleci geçersiz; varlık baştan çekiliyor.", h.Wire);
                restarted = true;
                cursor = null;
                continue;
            }
            catch (SyncV2Exception ex) when (ex.Kind == SyncFailureKind.UpToInvalid && Run.UpTo is not null)
            {
                Run.UpTo = null;
                continue;
            }

            // The first page fixes the snapshot every later page of every entity is read up to.
            Run.UpTo ??= page.UpTo;
            // A page without a next cursor keeps the previous one, so the saved position never
            // goes back to empty.
            cursor = page.NextCursor ?? cursor;
            // Staged now, so the cursor is saved together with the page's rows.
            await _store.SetAsync(key, cursor, ct);
            // Rows of a normal page may still fetch missing parents.
            if (page.Items.Count > 0) await h.ApplyRowsAsync(this, page.Items, mode, false, ct);
            await Db.SaveChangesAsync(ct);
            // Pages are read until the server says there are no more; each page is saved before
            // the next is asked for.
            if (!page.HasMore) break;
        }
        // Quarantined rows of this entity are retried only after all its fresh pages, so they meet
        // the newest local state.
        await ReplayPullQuarantineAsync(h, ct);
    }

    /// <summary>
    /// Önceki turlarda alınamayan satırlar saklanan içerikleriyle yeniden denenir. "Yeniden Dene"
    /// ile sıfırlananlar (deneme sayısı 0) seçilmiş geri yükleme olarak zorla uygulanır.
    /// </summary>
    private async Task ReplayPullQuarantineAsync(SyncEntityHandler h, CancellationToken ct)
    {
        // Only open pull items with a stored payload that were last tried before this run began.
        var open = await Db.SyncQuarantine.AsNoTracking()
            .Where(q => q.EntityName == h.Wire && q.Direction == SyncDirection.Pull && q.ResolvedAt == null
                        && q.PayloadJson != null && q.LastAttemptAt < _runStartedAt)
            .ToListAsync(ct);
        // The group key is true for items reset to zero attempts; those are applied in Force mode,
        // the rest in Normal.
        foreach (var group in open.GroupBy(q => q.Attempts == 0))
        {
            var items = new List<JsonElement>();
            foreach (var q in group)
            {
                // Clone detaches the element from its document; an unreadable payload is skipped
                // and its item stays open.
                try { items.Add(JsonDocument.Parse(q.PayloadJson!).RootElement.Clone()); }
                catch (JsonException) { }
            }
            if (items.Count > 0)
                await h.ApplyRowsAsync(this, items, group.Key ? ApplyMode.Force : ApplyMode.Normal, false, ct);
        }
    }

    /// <summary>
    /// Entry point for handlers: every top-level apply starts at lookup depth 0.
    /// </summary>
    internal Task<Dictionary<Guid, RowResult>> ApplyRowsAsync<TEntity, TDto>(
        SyncEntityHandler<TEntity, TDto> h, IReadOnlyList<JsonElement> items, ApplyMode mode, bool finalAttempt, CancellationToken ct)
        where TEntity : class, IAuditableEntity, IServerVersioned
        where TDto : SyncRowV2, new()
        => ApplyAsync(h, items, mode, finalAttempt, 0, ct);

    /// <summary>Sunucudan istenen üst kayıtlardan yerelde olmayanları ekler; eklenenlerin kimlikleri.</summary>
    internal async Task<HashSet<Guid>> InsertFromLookupAsync<TEntity, TDto>(
        SyncEntityHandler<TEntity, TDto> h, IReadOnlyList<JsonElement> items, int depth, CancellationToken ct)
        where TEntity : class, IAuditableEntity, IServerVersioned
        where TDto : SyncRowV2, new()
    {
        // Rows already stored locally are left alone; lookups only add missing parents.
        var existing = await h.ExistingIdsAsync(Db, items.Select(IdOf).ToList(), ct);
        var fresh = items.Where(i => !existing.Contains(IdOf(i))).ToList();
        if (fresh.Count == 0) return [];
        // At depth 3 the rows are applied as a final attempt, so their own missing parents are no
        // longer fetched.
        var results = await ApplyAsync(h, fresh, ApplyMode.Normal, depth >= MaxLookupDepth, depth, ct);
        // Only the ids that were actually inserted are returned; skipped or quarantined rows are
        // left out.
        return results.Where(r => r.Value == RowResult.Applied).Select(r => r.Key).ToHashSet();
    }

    /// <summary>
    /// Satırları uygular. Üst kaydı yerelde olmayan satırlar bekletilir; üst kayıtlar sunucudan
    /// istenir ve bekleyenler son kez denenir; hâlâ eksik olanlar karantinaya alınır (üst kayıt
    /// araması sırasında yalnız atlanır).
    /// </summary>
    private async Task<Dictionary<Guid, RowResult>> ApplyAsync<TEntity, TDto>(
        SyncEntityHandler<TEntity, TDto> h, IReadOnlyList<JsonElement> items, ApplyMode mode, bool finalAttempt, int depth,
        CancellationToken ct)
        where TEntity : class, IAuditableEntity, IServerVersioned
        where TDto : SyncRowV2, new()
    {
        var wire = h.Wire;
        var results = new Dictionary<Guid, RowResult>();
        // Keyed by id, so a duplicate id within one batch keeps the last copy.
        var rows = new Dictionary<Guid, (TDto Dto, JsonElement Raw)>();
        foreach (var item in items)
        {
            try
            {
                // A row that fails to parse is quarantined with an Unknown code under the id read
                // from its JSON, Guid.Empty if none.
                var dto = (TDto)h.Parse(item);
                rows[dto.Id] = (dto, item);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
            {
                results[IdOf(item)] = await PullQuarantineAsync(wire, IdOf(item), SyncRejectCodes.Unknown, null, ex.Message, item, depth, ct);
            }
        }
        if (rows.Count == 0) return results;

        // Parents: those neither stored locally nor arriving in the same batch are missing.
        var missing = new Dictionary<Guid, List<ParentRef>>();
        // Parent references of all rows are grouped by entity, so each parent entity is checked
        // with one query.
        foreach (var group in rows.Values.SelectMany(r => h.Parents(r.Dto).Select(p => (Row: r.Dto.Id, Ref: p)))
                     .GroupBy(x => x.Ref.Entity))
        {
            // A reference to an entity with no handler in this run is not checked.
            if (!Run.Handlers.TryGetValue(group.Key, out var parentHandler)) continue;
            var have = await parentHandler.ExistingIdsAsync(Db, group.Select(x => x.Ref.Id).Distinct().ToList(), ct);
            foreach (var (row, parent) in group)
                if (!have.Contains(parent.Id) && !(group.Key == wire && rows.ContainsKey(parent.Id)))
                    (missing.TryGetValue(row, out var list) ? list : missing[row] = []).Add(parent);
        }

        var ready = rows.Values.Where(r => !missing.ContainsKey(r.Dto.Id)).ToList();
        // Rows with all parents present are applied before any lookup.
        if (ready.Count > 0)
            await ApplyReadyAsync(h, ready, mode, depth, results, ct);

        var deferred = rows.Values.Where(r => missing.ContainsKey(r.Dto.Id)).ToList();
        if (deferred.Count == 0) return results;
        // The first attempt fetches the missing parents and retries the deferred rows exactly once
        // as a final attempt, which ends the recursion.
        if (!finalAttempt)
        {
            foreach (var r in deferred) Run.DeferredKeys.Add((wire, r.Dto.Id));
            await FetchParentsAsync(missing.Values.SelectMany(p => p), depth, ct);
            foreach (var (id, result) in await ApplyAsync(h, deferred.Select(r => r.Raw).ToList(), mode, true, depth, ct))
                results[id] = result;
            return results;
        }
        // On the final attempt rows whose parents are still missing are quarantined; below depth 0
        // they are only skipped.
        foreach (var (dto, raw) in deferred)
        {
            var parent = missing[dto.Id][0];
            results[dto.Id] = await PullQuarantineAsync(wire, dto.Id, SyncRejectCodes.ParentMissing, parent.Field,
                $"{SyncIssuesService.EntityLabel(parent.Entity)} {parent.Id} bu cihazda ve sunucuda bulunamadı.", raw, depth, ct);
        }
        await Db.SaveChangesAsync(ct);
        return results;
    }

    private async Task ApplyReadyAsync<TEntity, TDto>(
        SyncEntityHandler<TEntity, TDto> h, List<(TDto Dto, JsonElement Raw)> ready, ApplyMode mode, int depth,
        Dictionary<Guid, RowResult> results, CancellationToken ct)
        where TEntity : class, IAuditableEntity, IServerVersioned
        where TDto : SyncRowV2, new()
    {
        var wire = h.Wire;
        var now = DateTimeOffset.UtcNow;
        // Local rows are loaded tracked, so applying server values edits them in place.
        var tracked = await h.LoadTrackedAsync(Db, ready.Select(r => r.Dto).ToList(), ct);

        // Unique values: a live local row holding an incoming row's number is renumbered, a tag
        // of the same name is merged into the incoming one, anything else waits in quarantine.
        var live = ready.Where(r => !r.Dto.IsDeleted && !Run.Reconciled.Contains((wire, r.Dto.Id))).Select(r => r.Dto).ToList();
        var merges = new List<(TEntity Holder, TDto Dto)>();
        var clashes = live.Count == 0 ? [] : await h.FindUniqueConflictsAsync(Db, live, ct);
        foreach (var (dto, holder, field, resolution) in clashes)
        {
            // A clash is ignored when its local holder is not active or the row already has a
            // result.
            if (holder.RowStatus != RowStatus.Active || results.ContainsKey(dto.Id)) continue;
            // The local tag is soft-deleted and marked dirty, and the change is saved at once to
            // free the name before the incoming tag is inserted; its links move only after the
            // main save.
            if (resolution == UniqueResolution.MergeTag && holder is CustomerTag)
            {
                holder.RowStatus = RowStatus.Deleted;
                holder.DeletedAt = now;
                holder.Modified = now;
                ((ISyncTracked)holder).SyncDirty = true;
                merges.Add((holder, dto));
                await Db.SaveChangesAsync(ct);
            }
            else if (resolution != UniqueResolution.Renumber || !await RenumberAsync(h, holder, field, ct))
            {
                results[dto.Id] = await PullQuarantineAsync(wire, dto.Id, SyncRejectCodes.LocalUniqueConflict, field,
                    null, ready.First(r => r.Dto.Id == dto.Id).Raw, depth, ct);
            }
        }

        var won = new List<(TEntity Before, TDto Server)>();
        var changes = new List<(TDto Local, TDto Remote)>();
        var settled = new List<Guid>();
        foreach (var (dto, raw) in ready)
        {
            if (results.ContainsKey(dto.Id)) continue;
            // A row settled earlier this run is not applied again.
            if (Run.Reconciled.Contains((wire, dto.Id)))
            {
                results[dto.Id] = RowResult.Skipped;
                continue;
            }
            // Only live rows are checked; a deleted row may still name a method that is gone.
            if (!dto.IsDeleted && h.PaymentMethodRef(dto) is { } method && !_paymentMethodIds.Contains(method))
            {
                results[dto.Id] = await PullQuarantineAsync(wire, dto.Id, SyncRejectCodes.PaymentMethodMissing,
                    "paymentMethodId", null, raw, depth, ct);
                continue;
            }

            if (!tracked.TryGetValue(dto.Id, out var local))
            {
                var created = h.CreateFromServer(dto);
                created.TenantId = Run.TenantId;
                Db.Add(created);
                tracked[dto.Id] = created;
                // A newly created row is reported with no local copy.
                if (h.TracksAppliedChanges) changes.Add((null!, dto));
            }
            else
            {
                // An echo of this device's own push, or an older copy than the one held.
                if (mode != ApplyMode.Force && local.ServerVersion >= dto.Version)
                {
                    results[dto.Id] = RowResult.Skipped;
                    settled.Add(dto.Id);
                    continue;
                }
                var localDto = h.ToDto(local);
                if (local is ISyncTracked { SyncDirty: true })
                {
                    var localAt = local.Modified ?? local.CreatedAt;
                    // Without an update time the server copy counts as oldest, so it only wins in
                    // Force or on a Baseline tie with a local time of the minimum value.
                    var serverAt = dto.UpdatedAtUtc ?? DateTimeOffset.MinValue;
                    // Local edit at 10:05 against server 10:00 keeps the local copy in both Normal
                    // and Baseline; on equal times Baseline lets the server win and Normal keeps
                    // local.
                    var serverWins = mode switch
                    {
                        ApplyMode.Force => true,
                        ApplyMode.Baseline => localAt <= serverAt,
                        _ => serverAt > localAt,
                    };
                    if (!serverWins)
                    {
                        // The newer local copy is pushed later.
                        results[dto.Id] = RowResult.Skipped;
                        continue;
                    }
                    // A conflict is logged and counted only when the contents really differ, using
                    // the handler's cascade fields.
                    if (!SyncEntityHandler.ContentEquals(localDto, dto, h.CascadeFields(localDto)))
                    {
                        LogConflict(wire, dto.Id, SyncConflictKind.RemoteWins, Json(localDto), raw.GetRawText());
                        Run.Conflicts++;
                        // A detached copy of the row's values before the server's copy is applied,
                        // handed to AfterServerWonAsync.
                        won.Add(((TEntity)Db.Entry(local).CurrentValues.ToObject(), dto));
                    }
                }
                // Applied over the local row whether or not it was dirty; the server copy replaces
                // local values.
                h.ApplyServer(dto, local);
                if (h.TracksAppliedChanges) changes.Add((localDto, dto));
            }
            results[dto.Id] = RowResult.Applied;
            settled.Add(dto.Id);
            Run.Pulled++;
        }

        // Settled ids include rows skipped as echoes or older copies; their open pull quarantine
        // items are closed too.
        await ResolveAsync(wire, settled, SyncDirection.Pull, ct);
        // Rows are saved before merges and handler hooks, which read or change the stored state.
        await Db.SaveChangesAsync(ct);
        foreach (var (holder, dto) in merges) await MergeTagAsync((CustomerTag)(object)holder, dto, ct);
        foreach (var (before, server) in won) await h.AfterServerWonAsync(this, before, server, ct);
        if (changes.Count > 0) await h.AfterRowsAppliedAsync(this, changes, ct);
    }

    /// <summary>Eksik üst kayıtlar sunucudan istenir ve yerelde yoksa eklenir.</summary>
    private async Task FetchParentsAsync(IEnumerable<ParentRef> parents, int depth, CancellationToken ct)
    {
        foreach (var group in parents.GroupBy(p => p.Entity))
        {
            // Only entities on the lookup list and having a handler in this run are asked for.
            if (!SyncEntityNames.LookupEntities.Contains(group.Key) || !Run.Handlers.TryGetValue(group.Key, out var handler))
                continue;
            // Ids are sent in chunks of the server's lookup limit, at least 1.
            foreach (var chunk in group.Select(p => p.Id).Distinct().Chunk(Math.Max(1, _cap.MaxLookupIds)))
            {
                var found = await _api.LookupAsync(group.Key, chunk, ct);
                // Ids the server no longer has are only logged; the deferred rows needing them are
                // quarantined later.
                if (found.MissingIds.Count > 0)
                    Log.Information("{Entity}: {Count} üst kayıt sunucuda da yok.", group.Key, found.MissingIds.Count);
                // Found parents are inserted one level deeper.
                if (found.Items.Count > 0)
                    await handler.InsertFromLookupAsync(this, found.Items, depth + 1, ct);
            }
        }
    }

    /// <summary>Yerel etiketin bağları sunucudaki aynı adlı etikete taşınır; yerel etiket silinmiştir.</summary>
    private async Task MergeTagAsync(CustomerTag local, SyncRowV2 server, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // Links of both tags are loaded, deleted ones included, so a deleted link on the server's
        // tag can be revived instead of duplicated.
        var links = await Db.CustomerTagLinks.IgnoreQueryFilters()
            .Where(l => l.CustomerTagId == local.Id || l.CustomerTagId == server.Id).ToListAsync(ct);
        var target = links.Where(l => l.CustomerTagId == server.Id).ToDictionary(l => l.CustomerId);
        // Each active link of the local tag is soft-deleted and marked dirty so the deletion is
        // pushed.
        foreach (var link in links.Where(l => l.CustomerTagId == local.Id && l.RowStatus == RowStatus.Active))
        {
            link.RowStatus = RowStatus.Deleted;
            link.DeletedAt = now;
            link.Modified = now;
            link.SyncDirty = true;
            if (target.TryGetValue(link.CustomerId, out var existing))
            {
                // The customer already has an active link to the server's tag: only the local link
                // goes.
                if (existing.RowStatus == RowStatus.Active) continue;
                existing.RowStatus = RowStatus.Active;
                existing.DeletedAt = null;
                existing.Modified = now;
                existing.SyncDirty = true;
            }
            else
            {
                // A new dirty link joins the customer to the server's tag.
                Db.CustomerTagLinks.Add(new CustomerTagLink
                {
                    CustomerId = link.CustomerId, CustomerTagId = server.Id, CreatedAt = now, TenantId = Run.TenantId, SyncDirty = true,
                });
            }
        }
        // The log keeps the local tag's name and the server row.
        LogConflict("customerTags", local.Id, SyncConflictKind.TagMerged, Json(new { local.Name }), Json(server));
        await Db.SaveChangesAsync(ct);
        Log.Information("Yerel etiket {Tag} sunucudaki aynı adlı etiketle birleştirildi.", local.Id);
    }

    /// <summary>Yerel satıra yeni numara verilir; eski ve yeni değer çakışma günlüğüne yazılır.</summary>
    private async Task<bool> RenumberAsync<TEntity, TDto>(SyncEntityHandler<TEntity, TDto> h, TEntity row, string field, CancellationToken ct)
        where TEntity : class, IAuditableEntity, IServerVersioned
        where TDto : SyncRowV2, new()
    {
        // The old value is read through the DTO's JSON form, so the field name must match its
        // serialized camelCase name.
        var old = JsonSerializer.SerializeToNode(h.ToDto(row), SyncJson.Options)?[field]?.ToString();
        var renumbered = await h.RenumberAsync(row, field, new DocumentNumberGenerator(Db), ct);
        // No new value from the handler means the row is quarantined by the caller.
        if (renumbered is null) return false;
        row.Modified = DateTimeOffset.UtcNow;
        ((ISyncTracked)row).SyncDirty = true;
        var id = h.WireIdOf(row);
        LogConflict(h.Wire, id, SyncConflictKind.NumberRegenerated, Json(new { field, oldValue = old, newValue = renumbered }), null);
        (Run.Renumbered.TryGetValue(h.Wire, out var set) ? set : Run.Renumbered[h.Wire] = []).Add(id);
        Run.RenumberedCount++;
        await Db.SaveChangesAsync(ct);
        Log.Information("{Entity} {Id}: {Field} çakıştı, {Old} → {New}.", h.Wire, id, field, old, renumbered);
        return true;
    }

    // ----------------------------------------------------------------------------------------
    // Push
    // ----------------------------------------------------------------------------------------

    /// <summary>
    /// Kirli ya da sunucuya hiç gitmemiş satırlar parça parça gönderilir. Bekletilenler (basamaklı
    /// uzlaştırma, üst kaydı bekleyenler) ve yerel düzenleme görmemiş karantina kayıtları atlanır.
    /// <paramref name="only"/> doluysa yalnız o kimlikler gönderilir.
    /// </summary>
    internal async Task PushEntityAsync<TEntity, TDto>(SyncEntityHandler<TEntity, TDto> h, IReadOnlySet<Guid> only, CancellationToken ct)
        where TEntity : class, IAuditableEntity, IServerVersioned
        where TDto : SyncRowV2, new()
    {
        var wire = h.Wire;
        // Reconciliation runs only on a full push; a handler may return null, which holds nothing
        // back.
        var held = only.Count == 0 ? await h.ReconcileBeforePushAsync(this, ct) ?? new HashSet<Guid>() : new HashSet<Guid>();
        // Children still waiting for a parent are held back in both full and filtered pushes.
        foreach (var wait in await ParentWait.FindAsync(Db, Run.Ordered, wire, ct)) held.Add(wait.ChildId);
        // At most one open push item per row is kept for the snapshot check.
        var open = (await Db.SyncQuarantine.AsNoTracking()
                .Where(q => q.EntityName == wire && q.Direction == SyncDirection.Push && q.ResolvedAt == null).ToListAsync(ct))
            .GroupBy(q => q.EntityId).ToDictionary(g => g.Key, g => g.First());
        // Dirty rows and rows the server never accepted are both candidates.
        var rows = await h.All(Db)
            .Where(e => EF.Property<bool>(e, nameof(ISyncTracked.SyncDirty)) || e.ServerVersion == null).ToListAsync(ct);

        var items = new List<PushItem<TEntity, TDto>>();
        foreach (var row in rows)
        {
            var id = h.WireIdOf(row);
            if ((only.Count > 0 && !only.Contains(id)) || held.Contains(id)) continue;
            // The change time is the snapshot used both to skip unchanged quarantined rows and to
            // decide later whether the row may be marked clean.
            var snapshot = row.Modified ?? row.CreatedAt;
            // A rejection that needs a local edit is not resent until the row changes.
            if (open.TryGetValue(id, out var q) && q.LocalModifiedSnapshot == snapshot) continue;
            var dto = h.ToDto(row);
            // Times on the wire come from the stored row, overriding the DTO's own values.
            dto.CreatedAtUtc = row.CreatedAt;
            dto.UpdatedAtUtc = snapshot;
            // Rows failing local validation are quarantined with the snapshot, so they wait for a
            // local edit.
            if (h.Validate(dto) is { } invalid)
            {
                await PushQuarantineAsync(wire, id, SyncRejectCodes.Validation, invalid.Field, invalid.Message, dto, snapshot, ct);
                continue;
            }
            items.Add(new PushItem<TEntity, TDto>(row, dto, snapshot));
        }
        // Quarantine entries of invalid rows are saved before the first request.
        await Db.SaveChangesAsync(ct);

        var conflicts = new List<JsonElement>();
        var batch = Math.Max(1, _cap.MaxPushBatch);
        // i only advances after a chunk is sent or quarantined, so halving the batch retries the
        // same rows.
        for (var i = 0; i < items.Count;)
        {
            var chunk = items.Skip(i).Take(batch).ToList();
            // Batch 100 over the body limit becomes 50, then 25, down to 1; the smaller batch
            // stays for all later chunks.
            if (batch > 1 && Encoding.UTF8.GetByteCount(Json(chunk.Select(c => (object)c.Dto).ToList())) > _cap.MaxBodyBytes)
            {
                batch = Math.Max(1, batch / 2);
                continue;
            }
            PushResultV2 result;
            try
            {
                result = await _api.PushAsync(wire, Run.TenantId, chunk.Select(c => (SyncRowV2)c.Dto).ToList(), ct);
            }
            catch (SyncV2Exception ex) when (ex.Kind == SyncFailureKind.PayloadTooLarge)
            {
                if (batch > 1)
                {
                    batch = Math.Max(1, batch / 2);
                    continue;
                }
                await PushQuarantineAsync(wire, chunk[0].Dto.Id, SyncRejectCodes.Validation, null,
                    "Kayıt sunucunun kabul ettiği boyutu aşıyor.", chunk[0].Dto, chunk[0].Snapshot, ct);
                i++;
                await Db.SaveChangesAsync(ct);
                continue;
            }
            i += chunk.Count;

            var byId = chunk.ToDictionary(c => c.Dto.Id);
            var accepted = new List<Guid>();
            // An edit made while the row was on its way (here or in another window) keeps it
            // dirty for the next push.
            var stored = await h.StoredSnapshotsAsync(Db, result.Accepted.Select(a => a.Id).ToList(), ct);
            foreach (var a in result.Accepted)
            {
                if (!byId.TryGetValue(a.Id, out var item)) continue;
                // The server's version is taken for every accepted row, even if the row stays
                // dirty.
                item.Row.ServerVersion = a.Version;
                // The row is marked clean only when both its tracked and stored change times still
                // match what was sent.
                if ((item.Row.Modified ?? item.Row.CreatedAt) == item.Snapshot && stored.GetValueOrDefault(a.Id) == item.Snapshot)
                    ((ISyncTracked)item.Row).SyncDirty = false;
                accepted.Add(a.Id);
                Run.Pushed++;
            }
            await ResolveAsync(wire, accepted, SyncDirection.Push, ct);
            // Missing parents and unknown failures are quarantined with a null snapshot; a null
            // never equals a row's change time, so the skip check above lets them out on every
            // run.
            foreach (var r in result.Rejected)
            {
                // A result for an id not in this chunk is ignored.
                if (!byId.TryGetValue(r.Id, out var item)) continue;
                if (r.Code == SyncRejectCodes.Conflict && r.ServerRow is { } serverRow)
                    conflicts.Add(serverRow);
                else if (r.Code == SyncRejectCodes.DuplicateNumber && r.Field is { } field && await RenumberAsync(h, item.Row, field, ct))
                    continue;
                else
                    // Missing parents and unknown failures are retried every run; the rest wait
                    // for a local edit (or Retry).
                    await PushQuarantineAsync(wire, r.Id, r.Code, r.Field, r.Message, item.Dto,
                        r.Code is SyncRejectCodes.ForeignKeyMissing or SyncRejectCodes.Unknown ? null : item.Snapshot, ct);
            }
            // Accepted versions, cleared flags and quarantine entries of this chunk are saved
            // before the next chunk.
            await Db.SaveChangesAsync(ct);
        }

        // The server's copy of a row changed elsewhere wins; the local copy is kept in the
        // conflict log and can be reapplied.
        if (conflicts.Count > 0)
        {
            // Conflicting server rows are applied in Force mode and may still fetch missing
            // parents.
            var results = await h.ApplyRowsAsync(this, conflicts, ApplyMode.Force, false, ct);
            // Rows whose server copy was applied close their open push quarantine items.
            await ResolveAsync(wire, results.Where(r => r.Value == RowResult.Applied).Select(r => r.Key).ToList(), SyncDirection.Push, ct);
            await Db.SaveChangesAsync(ct);
        }
    }

    // ----------------------------------------------------------------------------------------
    // Quarantine and conflict log
    // ----------------------------------------------------------------------------------------

    private async Task<RowResult> PullQuarantineAsync(string wire, Guid id, string code, string? field, string? message,
        JsonElement raw, int depth, CancellationToken ct)
    {
        // A parent fetched by lookup that cannot be stored yet is simply left out; the row that
        // needed it is quarantined instead.
        if (depth > 0) return RowResult.Skipped;
        // The raw server JSON is kept for replay; pull items carry no snapshot.
        await QuarantineAsync(wire, id, SyncDirection.Pull, code, field, message, raw.GetRawText(), null, ct);
        return RowResult.Quarantined;
    }

    /// <summary>
    /// The DTO as sent is kept as the payload.
    /// </summary>
    private Task PushQuarantineAsync(string wire, Guid id, string code, string? field, string? message, SyncRowV2 dto,
        DateTimeOffset? snapshot, CancellationToken ct)
        => QuarantineAsync(wire, id, SyncDirection.Push, code, field, message, Json(dto), snapshot, ct);

    private async Task QuarantineAsync(string wire, Guid id, SyncDirection direction, string code, string? field,
        string? message, string? payload, DateTimeOffset? snapshot, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // Unsaved entries on the context are checked first, so one row quarantined twice before a
        // save still has a single open item per entity, id and direction.
        var item = Db.SyncQuarantine.Local.FirstOrDefault(q => q.EntityName == wire && q.EntityId == id && q.Direction == direction && q.ResolvedAt == null)
                   ?? await Db.SyncQuarantine.FirstOrDefaultAsync(q => q.EntityName == wire && q.EntityId == id
                                                                        && q.Direction == direction && q.ResolvedAt == null, ct);
        if (item is null)
        {
            item = new SyncQuarantineItem { Id = Guid.NewGuid(), EntityName = wire, EntityId = id, Direction = direction, FirstSeenAt = now };
            Db.SyncQuarantine.Add(item);
        }
        item.Code = code;
        item.Field = field;
        item.Message = message;
        // A null payload keeps the stored one.
        item.PayloadJson = payload ?? item.PayloadJson;
        // A reset item at zero attempts goes back to 1 here when it fails again, which ends its
        // Force replay.
        item.Attempts++;
        item.LastAttemptAt = now;
        // Always overwritten; a null snapshot makes the row eligible again on every run.
        item.LocalModifiedSnapshot = snapshot;
        // Counted on every call, so a row quarantined again adds to the run's total.
        Run.Quarantined++;
        Log.Warning("{Entity} {Id} karantinaya alındı ({Direction}, {Code} {Field}): {Message}", wire, id, direction, code, field, message);
    }

    private async Task ResolveAsync(string wire, IReadOnlyCollection<Guid> ids, SyncDirection direction, CancellationToken ct)
    {
        if (ids.Count == 0) return;
        var now = DateTimeOffset.UtcNow;
        // Stored open items are closed in chunks of 500 ids to keep each IN list bounded.
        foreach (var chunk in ids.Chunk(500))
            foreach (var q in await Db.SyncQuarantine
                         .Where(q => q.EntityName == wire && q.Direction == direction && q.ResolvedAt == null && chunk.Contains(q.EntityId))
                         .ToListAsync(ct))
                q.ResolvedAt = now;
        var wanted = ids.ToHashSet();
        // Entries added earlier in this run and not yet saved are closed as well.
        foreach (var q in Db.SyncQuarantine.Local.Where(q => q.EntityName == wire && q.Direction == direction && q.ResolvedAt == null && wanted.Contains(q.EntityId)))
            q.ResolvedAt = now;
    }

    /// <summary>
    /// The entry is only added to the context; the caller's next save writes it.
    /// </summary>
    private void LogConflict(string wire, Guid id, SyncConflictKind kind, string? localJson, string? serverJson) =>
        Db.SyncConflictLog.Add(new SyncConflictLogEntry
        {
            Id = Guid.NewGuid(), EntityName = wire, EntityId = id, Kind = kind,
            LocalJson = localJson, ServerJson = serverJson, OccurredAt = DateTimeOffset.UtcNow,
        });

    /// <summary>
    /// Serialized by runtime type, so derived DTO properties and anonymous objects are written in
    /// full with the sync options.
    /// </summary>
    private static string Json(object value) => JsonSerializer.Serialize(value, value.GetType(), SyncJson.Options);

    // ----------------------------------------------------------------------------------------
    // Shared helpers
    // ----------------------------------------------------------------------------------------

    /// <summary>Satırın tel kimliği; okunamazsa <see cref="Guid.Empty"/>.</summary>
    public static Guid IdOf(JsonElement row) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty("id", out var id) && id.TryGetGuid(out var guid)
            ? guid
            : Guid.Empty;

    /// <summary>
    /// Ad karşılaştırması için: Türkçe harfler katlanır (ı/İ→i, ş→s, ç→c, ğ→g, ö→o, ü→u), küçük harfe
    /// çevrilir, noktalama boşluğa döner, boşluklar teklenir. "Havale/EFT" → "havale eft".
    /// </summary>
    public static string NormalizeName(string name)
    {
        var text = new StringBuilder();
        // Lowercased with Turkish rules, so "I" becomes "ı" and "İ" becomes "i" before folding.
        foreach (var c in (name ?? string.Empty).ToLower(CultureInfo.GetCultureInfo("tr-TR")))
        {
            // Circumflex vowels are folded too, so "Kâr" and "kar" normalize alike.
            var folded = c switch { 'ı' => 'i', 'ş' => 's', 'ç' => 'c', 'ğ' => 'g', 'ö' => 'o', 'ü' => 'u', 'â' => 'a', 'î' => 'i', 'û' => 'u', _ => c };
            // Every other character, punctuation and whitespace alike, becomes a space.
            text.Append(char.IsLetterOrDigit(folded) ? folded : ' ');
        }
        // Empty pieces are dropped, so "  Banka  Kartı!" gives "banka karti".
        return string.Join(' ', text.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Sabit ödeme yöntemlerinin bilinen adları (normalleştirilmiş).</summary>
    public static IReadOnlyDictionary<Guid, IReadOnlySet<string>> SeedAliases { get; } = new Dictionary<Guid, IReadOnlySet<string>>
    {
        [PaymentMethodSeedIds.Cash] = Aliases("Nakit", "Peşin", "Cash", "Elden"),
        [PaymentMethodSeedIds.BankTransfer] = Aliases("Havale/EFT", "Havale", "EFT", "Banka", "Banka Havalesi", "Bank Transfer", "Transfer"),
        [PaymentMethodSeedIds.CreditCard] = Aliases("Kredi Kartı", "Kart", "Banka Kartı", "Credit Card", "POS"),
        [PaymentMethodSeedIds.Other] = Aliases("Diğer", "Other"),
    };

    /// <summary>
    /// Aliases are stored normalized, so any lookup must normalize its name first.
    /// </summary>
    private static IReadOnlySet<string> Aliases(params string[] names) => names.Select(NormalizeName).ToHashSet();
}
