/*
 * Runs one two-way synchronization pass between the local database and the remote sync API. It
 * works one entity type at a time, in a fixed order, so rows referenced by foreign keys are pulled
 * before the rows that point at them. RunSyncAsync holds a process-wide lock, authenticates, reads
 * the stored cursor, then calls a pull-apply-push routine per entity; each routine applies remote
 * rows by last-write-wins and pushes local rows changed since the cursor. Ids the server rejects
 * during push go into a shared set and are saved in settings; on the next run they force the
 * server version and are not pushed. The cursor moves forward only when no entity was unsupported
 * and nothing was rejected.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using Microsoft.EntityFrameworkCore;
using Serilog;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;
using GarmeVan.Infrastructure.Services;
using GarmeVan.Sync.Api;
using GarmeVan.Sync.Dtos;

namespace GarmeVan.Sync.Orchestration;

/// <inheritdoc />
public partial class SyncOrchestrator : ISyncOrchestrator
{
    /// <summary>
    /// Static, so it is shared by every orchestrator instance in the process; with an initial and
    /// maximum count of one, only one run can hold it at a time.
    /// </summary>
    private static readonly SemaphoreSlim SyncLock = new(1, 1);

    private readonly ISyncApiClient _apiClient;
    private readonly GarmeVanDbContext _dbContext;
    private readonly ISettingsService _settingsService;
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// Optional; when null, the installation id adoption step in RunSyncAsync is skipped.
    /// </summary>
    private readonly TenantAdoptionService? _tenantAdoption;
    private readonly IWebUserLinkService _webUserLink;

    /// <summary>
    /// Bu sync'te sunucunun reddettiği (sunucu sürümü daha yeni) id'ler; cihaz bir
    /// sonraki pull'da sunucu sürümünü uygular.
    /// </summary>
    private readonly HashSet<Guid> _newRejectedIds = new();

    // Yalnız RunSyncAsync'in çağrı kapsamında set edilir ve okunur (tek DbContext örneği,
    // aynı anda birden çok senkron çağrısı yok). Sync*Async yöntemleri parametre almadan
    // okuyabilsin diye bir alan olarak tutulur.
    private HashSet<Guid> _forceServerIds = new();

    /// <summary>
    /// The tenant adoption and web user link services are optional; the remaining dependencies are
    /// stored as given, without null checks.
    /// </summary>
    public SyncOrchestrator(
        ISyncApiClient apiClient,
        GarmeVanDbContext dbContext,
        ISettingsService settingsService,
        ILicenseService licenseService,
        TenantAdoptionService? tenantAdoption = null,
        IWebUserLinkService? webUserLink = null)
    {
        _tenantAdoption = tenantAdoption;
        // DI ayrı bir servis vermezse aynı DbContext ile çalışan varsayılan servis kullanılır.
        _webUserLink = webUserLink ?? new WebUserLinkService(dbContext, settingsService);
        _apiClient = apiClient;
        _dbContext = dbContext;
        _settingsService = settingsService;
        _licenseService = licenseService;
    }

    /// <summary>
    /// Raised only on the success path of RunSyncAsync, after the cursor and license work, with the
    /// same result object that is returned.
    /// </summary>
    public event Action<SyncResult>? SyncCompleted;
    /// <summary>
    /// Raised from the catch block with the exception that ended the run; a skipped run or a failed
    /// authentication returns null without raising either event.
    /// </summary>
    public event Action<Exception>?  SyncFailed;

    // -----------------------------------------------------------------------
    // ISyncOrchestrator
    // -----------------------------------------------------------------------

    /// <inheritdoc />
    /// <remarks>
    /// <see cref="RunSyncAsync"/> çekirdeğinin üstünde ince bir katman: <c>null</c> sonuç
    /// başarısız, aksi hâlde çekilen/gönderilen sayaçlarla başarılı sonuç olarak paketlenir.
    /// </remarks>
    public async Task<SyncOutcome> RunAsync(CancellationToken cancellationToken = default, bool waitIfRunning = false)
    {
        // A null here covers three cases: another run held the lock, authentication failed, or an
        // exception was caught. All three become Failed with the same message.
        var result = await RunSyncAsync(cancellationToken, waitIfRunning);
        if (result is null)
            return SyncOutcome.Simple(SyncOutcomeKind.Failed, "Senkronizasyon tamamlanamadı.");

        // Only pulled and pushed are carried over; the remaining counter slots and the other
        // outcome fields are filled with zero or null, and the timestamp is the local completion
        // time.
        var counters = new SyncCounters(result.Pulled, result.Pushed, 0, 0, 0);
        return new SyncOutcome(SyncOutcomeKind.Success, "Tamamlandı.", counters, 0, 0, DateTimeOffset.UtcNow, null, null);
    }

    // -----------------------------------------------------------------------
    // IAutoSyncService
    // -----------------------------------------------------------------------

    /// <inheritdoc />
    public async Task<SyncResult?> RunSyncAsync(CancellationToken cancellationToken = default, bool waitIfRunning = false)
    {
        // Tek seferde yalnızca bir senkronizasyon olsun; otomatik tetikleyiciler
        // çakışırsa ikincisi atlanır (waitIfRunning ise en fazla 5 dakika beklenir).
        if (!await SyncLock.WaitAsync(
                waitIfRunning ? TimeSpan.FromMinutes(5) : TimeSpan.Zero,
                cancellationToken))
        {
            // With a zero timeout WaitAsync returns false at once when another run holds the lock;
            // with five minutes it returns false only when that time runs out. A cancellation
            // while waiting throws out of the method before the try block, so the lock, which was
            // never taken, is not released.
            Log.Information("Senkronizasyon zaten sürüyor, bu istek atlandı.");
            return null;
        }

        // Everything after the lock is taken runs inside this try, so the finally releases it on
        // every exit, including the early null returns. An OperationCanceledException raised
        // inside is caught by the general handler below and reported as a failure.
        try
        {
            // Yarım kalan bir önceki denemeden kalma izleyiciler sonraki kaydetmeleri
            // bozmasın diye tertemiz başla.
            _dbContext.ChangeTracker.Clear();

            // The scope is disposed when control leaves the try block, so it covers every save in
            // the run, including those made inside the entity routines.
            using var syncWriteScope = _dbContext.BeginLegacyUncheckedWrite();

            // A false result ends the run with null before any data is read or written; the
            // finally still releases the lock and no event is raised.
            if (!await _apiClient.AuthenticateAsync(cancellationToken))
                return null;

            // Kurulum kimliği lisans yenilemeden (aşağıda, liste sonu) önce benimsenir
            if (_tenantAdoption is not null && _apiClient.InstallationId is { } installationId)
                await _tenantAdoption.AdoptInstallationIdAsync(installationId, cancellationToken);

            // A missing or unparsable setting yields null, which each entity routine treats as a
            // first sync: the local push query is then not filtered by modification time.
            var since = await GetLastSyncedAtAsync(cancellationToken);
            // The new cursor is captured before anything is pulled, preferring the server clock so
            // it is comparable with server-side stamps and falling back to the local UTC clock.
            // Because it is the start time, changes made while this run is in progress lie after
            // it and fall inside the next run's window.
            var syncStartedAt = _apiClient.GetServerNowUtc() ?? DateTimeOffset.UtcNow;
            // Ids rejected by the previous run; every Sync*Async routine reads this field while it
            // runs.
            _forceServerIds = await LoadRejectedIdsAsync(cancellationToken);
            // The instance may be reused across runs, so the set is emptied here to keep earlier
            // rejections out of this run's list.
            _newRejectedIds.Clear();
            // Henüz sunucu tarafında desteklenmeyen varlıklar (404) atlanır ve boş
            // sonuca düşürülür.
            var unsupported = new List<string>();
            // Payment methods are only pulled, never pushed, and their count is not added to the
            // pulled total; a 404 from their endpoint still records them as unsupported.
            await SyncOptionalAsync("Ödeme yöntemi",
                async () => (await PullPaymentMethodsAsync(cancellationToken), 0), unsupported);
            // ORDER MATTERS: Pull customers and payment methods FIRST so that pushed
            // transactions can resolve their FK references on the remote server.
            await PullWebUsersAsync(syncStartedAt, cancellationToken);
            // Web users handle a 404 internally and keep their own cursor. Customers and
            // transactions are not wrapped in SyncOptionalAsync, so any error from them, including
            // a 404, reaches the outer handler and fails the whole run.
            var (customersPulled, customersPushed)       = await SyncCustomersAsync(since, cancellationToken);
            var (transactionsPulled, transactionsPushed) = await SyncTransactionsAsync(since, cancellationToken);

            // new entities. Their server-side support may not exist yet
            // (404) — treated as unsupported without blocking the cycle
            var (productsPulled, productsPushed) = await SyncOptionalAsync("Ürün",
                () => SyncProductsAsync(since, cancellationToken), unsupported);
            // Stock movements follow products, tag links follow customers and tags, plans follow
            // transactions, and installments follow plans. Stock movements, tag links, plans and
            // installments skip rows whose parent is not present locally, so this order decides
            // how many dependent rows can be applied in a single run.
            var (stockMovementsPulled, stockMovementsPushed) = await SyncOptionalAsync("Stok hareketi",
                () => SyncStockMovementsAsync(since, cancellationToken), unsupported);
            var (tagsPulled, tagsPushed) = await SyncOptionalAsync("Müşteri etiketi",
                () => SyncCustomerTagsAsync(since, cancellationToken), unsupported);
            var (tagLinksPulled, tagLinksPushed) = await SyncOptionalAsync("Etiket bağlantısı",
                () => SyncCustomerTagLinksAsync(since, cancellationToken), unsupported);
            var (plansPulled, plansPushed) = await SyncOptionalAsync("Taksit planı",
                () => SyncInstallmentPlansAsync(since, cancellationToken), unsupported);
            var (installmentsPulled, installmentsPushed) = await SyncOptionalAsync("Taksit",
                () => SyncInstallmentsAsync(since, cancellationToken), unsupported);
            var (expensesPulled, expensesPushed) = await SyncOptionalAsync("Masraf",
                () => SyncExpensesAsync(since, cancellationToken), unsupported);

            // Replaces the stored list with this run's rejections only. Ids forced to the server
            // version in this run were excluded from the push, so they drop out of the list unless
            // a later push rejects them again.
            await SaveRejectedIdsAsync(_newRejectedIds, cancellationToken);

            // The cursor advances only when every entity was supported and nothing was rejected.
            // Otherwise the old cursor stays and the same window is pulled and pushed again next
            // time, which is how the server version of a rejected row is fetched. Example: with
            // cursor 09:00, a run starting 10:00 that has one rejection leaves the next run asking
            // for changes since 09:00.
            if (unsupported.Count == 0 && _newRejectedIds.Count == 0)
            {
                await _settingsService.SetSettingAsync(
                    "LastSyncedAt",
                    syncStartedAt.ToString("O"),
                    false,
                    cancellationToken);
            }
            else if (unsupported.Count > 0)
            {
                // When some entities were unsupported and rows were also rejected, only the
                // unsupported entities are logged; the rejection count is logged only when every
                // entity was supported.
                Log.Warning("Sunucu şu varlıkları henüz desteklemiyor, atlandı: {Entities}", string.Join(", ", unsupported));
            }
            else
            {
                Log.Information("Sunucu {Count} satırı LWW nedeniyle reddetti; sunucu sürümü sonraki pull'da alınacak.", _newRejectedIds.Count);
            }

            // If this throws, the run is reported as failed and SyncCompleted is not raised, even
            // though the entity data, rejected ids and cursor were already saved.
            await _licenseService.RefreshAsync(cancellationToken);

            // Counts every DTO the server returned, including tombstones for unknown rows, rows
            // where the local copy won, and dependent rows skipped for a missing parent.
            var pulled = customersPulled + transactionsPulled + productsPulled + stockMovementsPulled
                       + tagsPulled + tagLinksPulled + plansPulled + installmentsPulled + expensesPulled;
            // Push sayacı yalnız sunucunun kabul ettiği satırları sayar (LWW ile
            // reddedilenler hariç).
            var pushed = customersPushed + transactionsPushed + productsPushed + stockMovementsPushed
                       + tagsPushed + tagLinksPushed + plansPushed + installmentsPushed + expensesPushed;

            var result = new SyncResult(pulled, pushed);
            // Handlers run synchronously before the lock is released; an exception thrown by a
            // handler is caught below and turns the run into a failure.
            SyncCompleted?.Invoke(result);

            return result;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Senkronizasyon döngüsü başarısız oldu.");
            SyncFailed?.Invoke(ex);
            return null;
        }
        finally
        {
            SyncLock.Release();
        }
    }

    // -----------------------------------------------------------------------
    // Membership (desteklenmeyen varlık) ve meydan okuma yardımcıları
    // -----------------------------------------------------------------------

    /// <summary>
    /// Sunucu tarafında henüz desteklenmeyen varlığı (404) atlayıp listeye ekler;
    /// diğer hatalar olduğu gibi fırlatılır.
    /// </summary>
    private async Task<(int Pulled, int Pushed)> SyncOptionalAsync(
        string entityName, Func<Task<(int, int)>> step, List<string> unsupported)
    {
        // Only a 404 is absorbed here; other HTTP errors and any other exception propagate to
        // RunSyncAsync and fail the whole run.
        try
        {
            return await step();
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            // The step's result is replaced by (0, 0) however far it got. Rows it pulled and saved
            // before a push endpoint returned 404 stay in the database but are not counted.
            unsupported.Add(entityName);
            // Yarım kalan izleyici değişiklikleri sonraki adımları bozmasın diye izleyiciyi temizle.
            _dbContext.ChangeTracker.Clear();
            return (0, 0);
        }
    }

    /// <summary>
    /// Adds the server's rejected ids to the run-wide set and returns only the accepted count.
    /// Example: ten rows pushed, with eight upserted and two rejected, give 8, and the two ids are
    /// saved at the end of the run.
    /// </summary>
    private int TrackPush(PushResult result)
    {
        foreach (var id in result.RejectedIds)
            _newRejectedIds.Add(id);
        return result.Upserted;
    }

    /// <summary>
    /// Önceki sync'te sunucunun reddettiği id'leri ayarlardan okur; bu id'ler bu turda
    /// sunucu sürümüyle ezilir ve yeniden gönderilmez.
    /// </summary>
    private async Task<HashSet<Guid>> LoadRejectedIdsAsync(CancellationToken cancellationToken)
    {
        // The stored value is a comma-separated list of GUIDs, as written by SaveRejectedIdsAsync.
        var raw = await _settingsService.GetSettingAsync("SyncRejectedIds", cancellationToken);
        var set = new HashSet<Guid>();
        if (string.IsNullOrWhiteSpace(raw))
            return set;

        // Empty and whitespace-only parts are dropped and entries that do not parse as a GUID are
        // ignored, so a damaged value shrinks the list instead of failing the run; duplicates
        // collapse in the set.
        foreach (var part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (Guid.TryParse(part, out var id))
                set.Add(id);
        }
        return set;
    }

    /// <summary>
    /// Writes null when there is nothing to store; otherwise the GUIDs are joined with commas in
    /// their default hyphenated form, which LoadRejectedIdsAsync parses back.
    /// </summary>
    private Task SaveRejectedIdsAsync(HashSet<Guid> ids, CancellationToken cancellationToken)
        => _settingsService.SetSettingAsync(
            "SyncRejectedIds",
            ids.Count == 0 ? null : string.Join(',', ids),
            false,
            cancellationToken);

    /// <summary>
    /// The server always wins here, with no timestamp comparison: each remote method overwrites or
    /// creates the local row with the same id.
    /// </summary>
    private async Task<int> PullPaymentMethodsAsync(CancellationToken cancellationToken)
    {
        var remote = await _apiClient.PullPaymentMethodsAsync(cancellationToken);

        foreach (var dto in remote)
        {
            // IgnoreQueryFilters so we can re-activate soft-deleted records and
            // preserve their original identity (no duplicates on re-run)
            var entity = await _dbContext.PaymentMethods
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(x => x.Id == dto.Id, cancellationToken);

            // An existing row, even a soft-deleted one, takes the server's name, active flag and
            // sort order and is restored to Active.
            if (entity is not null)
            {
                entity.Name = dto.Name;
                entity.IsActive = dto.IsActive;
                entity.SortOrder = dto.SortOrder;
                entity.RowStatus = RowStatus.Active;
                entity.DeletedAt = null;
            }
            else
            {
                // Yerelde aynı adda başka GUID'li bir yöntem varsa UNIQUE çakışmayı önlemek
                // için eskisi yeniden adlandırılır, yeni GUID eklenir, kullanımlar yeni
                // GUID'e yeniden bağlanır ve eskisi silinir
                var sameName = await _dbContext.PaymentMethods
                    .IgnoreQueryFilters()
                    .FirstOrDefaultAsync(x => x.Name == dto.Name && x.Id != dto.Id, cancellationToken);

                // The three saves must stay in this order. The rename is saved before the insert
                // so the two rows never share a name, and the insert is saved before
                // RepointPaymentMethodAsync is called with the old and new ids. Example: a local
                // "Card" with another id is renamed to "Card~" followed by its id as 32 hex
                // digits, then the server's "Card" is inserted.
                if (sameName is not null)
                {
                    var oldId = sameName.Id;
                    sameName.Name = $"{sameName.Name}~{oldId:N}";
                    await _dbContext.SaveChangesAsync(cancellationToken);

                    _dbContext.PaymentMethods.Add(new PaymentMethod
                    {
                        Id = dto.Id,
                        Name = dto.Name,
                        IsActive = dto.IsActive,
                        SortOrder = dto.SortOrder,
                    });
                    await _dbContext.SaveChangesAsync(cancellationToken);

                    await RepointPaymentMethodAsync(oldId, dto.Id, cancellationToken);
                    // The old row is deleted only after the repoint call; this is a hard removal,
                    // not a soft delete.
                    _dbContext.PaymentMethods.Remove(sameName);
                    _dbContext.Entry(sameName).State = EntityState.Deleted;
                    await _dbContext.SaveChangesAsync(cancellationToken);
                }
                else
                {
                    _dbContext.PaymentMethods.Add(new PaymentMethod
                    {
                        Id = dto.Id,
                        Name = dto.Name,
                        IsActive = dto.IsActive,
                        SortOrder = dto.SortOrder,
                    });
                }
            }
        }

        // Flushes updates and plain inserts from the loop; the rename branch already saved its own
        // changes, along with anything left pending by earlier iterations.
        await _dbContext.SaveChangesAsync(cancellationToken);
        // Counts every DTO received, whether it updated, inserted or replaced a row.
        return remote.Count;
    }

    /// <summary>
    /// Web panelinden yönetilen kullanıcıları çeker, yerel <see cref="WebUserSnapshot"/>
    /// önbelleğini günceller ve <see cref="IWebUserLinkService"/> ile otomatik bağlamayı
    /// çalıştırır. Sunucu bu özelliği desteklemiyorsa (404) atlanır.
    /// </summary>
    private async Task PullWebUsersAsync(DateTimeOffset syncStartedAt, CancellationToken cancellationToken)
    {
        // Boş/bozuk değerler tam pull'a düşürülür
        DateTimeOffset? since = DateTimeOffset.TryParse(
            await _settingsService.GetSettingAsync("WebUsersLastSyncedAt", cancellationToken),
            CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : null;

        // A failure other than 404 is not caught here and, because this call is not wrapped in
        // SyncOptionalAsync, fails the run.
        List<UserSyncDto> remoteUsers;
        try
        {
            remoteUsers = await _apiClient.PullUsersAsync(since, cancellationToken);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            // Sunucu bu özelliği henüz desteklemiyor — sorun değil, atla
            Log.Information("Sunucu web kullanıcı senkronunu (PullUsers) desteklemiyor; atlandı.");
            // Returning before the cursor write leaves WebUsersLastSyncedAt unchanged.
            return;
        }

        foreach (var dto in remoteUsers)
        {
            // Snapshots are matched by id and overwritten unconditionally with what the server
            // sent; there is no timestamp comparison.
            var snapshot = await _dbContext.WebUserSnapshots
                .FirstOrDefaultAsync(x => x.Id == dto.Id, cancellationToken);

            if (snapshot is null)
            {
                snapshot = new WebUserSnapshot { Id = dto.Id };
                _dbContext.WebUserSnapshots.Add(snapshot);
            }

            // Null names become empty strings and blank e-mails become null. Role and permission
            // lists are stored as JSON arrays, and a missing list is stored as an empty array.
            // Deleted users keep their snapshot with IsDeleted set.
            snapshot.UserName = dto.UserName ?? string.Empty;
            snapshot.Email = string.IsNullOrWhiteSpace(dto.Email) ? null : dto.Email;
            snapshot.DisplayName = dto.DisplayName ?? string.Empty;
            snapshot.IsActive = dto.IsActive;
            snapshot.RolesJson = System.Text.Json.JsonSerializer.Serialize(dto.Roles ?? new List<string>());
            snapshot.PermissionsJson = System.Text.Json.JsonSerializer.Serialize(dto.Permissions ?? new List<string>());
            snapshot.UpdatedAtUtc = dto.UpdatedAtUtc;
            snapshot.IsDeleted = dto.IsDeleted;
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
        // Linking runs after the save so it works on stored snapshots. The cursor below is written
        // only after both succeed, so a failure in either leaves it in place and the next run
        // pulls the same users again; it advances independently of LastSyncedAt.
        await _webUserLink.AutoLinkAsync(cancellationToken);

        // Başarılı uçtan sonra imleci sync başlangıcına (LastSynced gibi) ilerlet
        await _settingsService.SetSettingAsync(
            "WebUsersLastSyncedAt",
            syncStartedAt.ToString("O"),
            false,
            cancellationToken);
    }

    /// <summary>
    /// Çekilen kayıttaki ödeme yöntemi yerelde yoksa FK ihlali olmasın diye <c>null</c> döner.
    /// </summary>
    private async Task<Guid?> ResolvePaymentMethodIdAsync(Guid? id, CancellationToken cancellationToken)
    {
        // Soft-deleted methods count as present because the query filters are ignored; a null
        // input stays null without a query.
        if (id is null) return null;
        return await _dbContext.PaymentMethods.IgnoreQueryFilters()
            .AnyAsync(x => x.Id == id.Value, cancellationToken)
            ? id
            : null;
    }

    /// <summary>
    /// A missing setting and an unparsable value both yield null. The round-trip style keeps the
    /// offset written by the "O" format.
    /// </summary>
    private async Task<DateTimeOffset?> GetLastSyncedAtAsync(CancellationToken cancellationToken)
    {
        return DateTimeOffset.TryParse(
            await _settingsService.GetSettingAsync("LastSyncedAt", cancellationToken),
            CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Works in two phases. Pulled rows are applied and saved first; then local rows changed since
    /// the cursor are pushed, minus every id the pull phase applied and every forced id.
    /// </summary>
    private async Task<(int Pulled, int Pushed)> SyncCustomersAsync(DateTimeOffset? since, CancellationToken cancellationToken)
    {
        var remoteCustomers = await _apiClient.PullCustomersAsync(since, cancellationToken);
        // Ids whose server version was applied or inserted in this run. Their Modified now carries
        // the server stamp and can be later than the cursor, so excluding them keeps a row just
        // written from the server from being sent straight back.
        var serverWonIds = new HashSet<Guid>();

        // ---- Apply pulled customers --------------------------------------
        foreach (var dto in remoteCustomers)
        {
            var entity = await _dbContext.Customers
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(x => x.Id == dto.Id, cancellationToken);

            if (entity is null)
            {
                if (dto.IsDeleted)
                {
                    // Remote tombstone for a record we never had locally — nothing to apply,
                    // but mark the id so it is not echoed back out
                    serverWonIds.Add(dto.Id);
                    continue;
                }

                // Reached only for live rows, so the new customer is Active; its timestamps come
                // from the server, so later comparisons use the server's stamps.
                _dbContext.Customers.Add(new Customer
                {
                    Id = dto.Id,
                    RowStatus = dto.IsDeleted ? RowStatus.Deleted : RowStatus.Active,
                    DeletedAt = dto.IsDeleted ? DateTimeOffset.UtcNow : null,
                    AppInstallationId = dto.AppInstallationId,
                    CreatedAt = dto.CreatedAtUtc,
                    Modified = dto.UpdatedAtUtc,
                    CustomerCode = dto.CustomerCode,
                    FullName = dto.FullName,
                    Phone = dto.Phone,
                    SecondaryPhone = dto.SecondaryPhone,
                    Address = dto.Address,
                    Notes = dto.Notes,
                    CreditLimit = dto.CreditLimit,
                    OpeningBalance = dto.OpeningBalance,
                    OpeningBalanceType = dto.OpeningBalanceType,
                    IsActive = dto.IsActive && !dto.IsDeleted,
                });
                serverWonIds.Add(dto.Id);
                continue;
            }

            // Local record exists — last-write-wins (equality → local wins;
            // previously rejected ids → remote wins)
            var localStamp = entity.Modified ?? entity.CreatedAt;
            // The remote row is skipped only when it is live, not newer than the local stamp, and
            // not forced. Example: local 10:00 with remote 10:00 keeps the local row, which may
            // then be pushed; remote 10:05 overwrites it. A remote delete always wins, and an id
            // rejected by the last run takes the server version even when it is older.
            if (!dto.IsDeleted && dto.UpdatedAtUtc <= localStamp && !_forceServerIds.Contains(dto.Id))
                continue;

            entity.CustomerCode = dto.CustomerCode;
            entity.FullName = dto.FullName;
            entity.Phone = dto.Phone;
            entity.SecondaryPhone = dto.SecondaryPhone;
            entity.Address = dto.Address;
            entity.Notes = dto.Notes;
            entity.CreditLimit = dto.CreditLimit;
            entity.OpeningBalance = dto.OpeningBalance;
            entity.OpeningBalanceType = dto.OpeningBalanceType;
            entity.IsActive = dto.IsActive && !dto.IsDeleted;
            entity.RowStatus = dto.IsDeleted ? RowStatus.Deleted : RowStatus.Active;
            // A row that was already deleted keeps its original deletion time; an undelete clears
            // it.
            entity.DeletedAt = dto.IsDeleted ? entity.DeletedAt ?? DateTimeOffset.UtcNow : null;
            // Copying the server stamp makes the local and remote stamps equal, so the same remote
            // version arriving again is skipped by the check above unless it is a delete or
            // forced.
            entity.Modified = dto.UpdatedAtUtc;
            serverWonIds.Add(dto.Id);
        }

        await _dbContext.SaveChangesAsync(cancellationToken);

        // ---- Push local changed customers --------------------------------
        // IgnoreQueryFilters: silinmiş (tombstone) satırlar da gönderilsin.
        var localQuery = _dbContext.Customers
            .IgnoreQueryFilters()
            .AsQueryable();

        // With no cursor the query is not filtered, and every customer, deleted ones included, is
        // pushed apart from the exclusions below.
        if (since is not null)
            localQuery = localQuery.Where(x => (x.Modified ?? x.CreatedAt) > since.Value);

        // The time filter runs in the database; the two set filters run in memory over the loaded
        // list.
        var localCustomers = (await localQuery.ToListAsync(cancellationToken))
            .Where(x => !serverWonIds.Contains(x.Id) && !_forceServerIds.Contains(x.Id))
            .ToList();

        // Deleted rows are sent as tombstones with IsDeleted set, and a row never modified reports
        // its creation time as its update time.
        var pushResult = await _apiClient.PushCustomersAsync(localCustomers.Select(x => new CustomerSyncDto
        {
            Id = x.Id,
            CustomerCode = x.CustomerCode,
            FullName = x.FullName,
            Phone = x.Phone,
            SecondaryPhone = x.SecondaryPhone,
            Address = x.Address,
            Notes = x.Notes,
            CreditLimit = x.CreditLimit,
            OpeningBalance = x.OpeningBalance,
            OpeningBalanceType = x.OpeningBalanceType,
            IsActive = x.IsActive,
            IsDeleted = x.RowStatus == RowStatus.Deleted,
            CreatedAtUtc = x.CreatedAt,
            UpdatedAtUtc = x.Modified ?? x.CreatedAt,
        }), cancellationToken);
        var pushed = TrackPush(pushResult);

        // Returns the number of DTOs received, not the number applied.
        return (remoteCustomers.Count, pushed);
    }

    /// <summary>
    /// Follows the same two-phase last-write-wins pattern as customers, with two differences: a
    /// remote tombstone for an unknown id is inserted as a deleted row rather than skipped, and the
    /// payment method is checked locally before it is stored.
    /// </summary>
    private async Task<(int Pulled, int Pushed)> SyncTransactionsAsync(DateTimeOffset? since, CancellationToken cancellationToken)
    {
        var remoteTransactions = await _apiClient.PullTransactionsAsync(since, cancellationToken);
        var serverWonIds = new HashSet<Guid>();

        // Cache the first User ID to avoid a DB hit per record (needed to satisfy
        // the NOT NULL CreatedByUserId constraint on transactions we pull)
        Guid? systemUserId = null;

        // The payment method is resolved for every DTO, before the existence check, because both
        // the insert and the update paths store it; a reference to a method missing locally is
        // stored as null.
        foreach (var dto in remoteTransactions)
        {
            // Yerelde olmayan ödeme yöntemine bağlı FK ihlali olmasın diye çözümlenir
            var paymentMethodId = await ResolvePaymentMethodIdAsync(dto.PaymentMethodId, cancellationToken);
            var entity = await _dbContext.AccountTransactions
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(x => x.Id == dto.Id, cancellationToken);

            if (entity is null)
            {
                // Looked up once, on the first insert, and reused. The query has no ordering, so
                // which user is taken is up to the database.
                systemUserId ??= await _dbContext.AppUsers.Select(u => u.Id).FirstOrDefaultAsync(cancellationToken);

                _dbContext.AccountTransactions.Add(new AccountTransaction
                {
                    Id = dto.Id,
                    RowStatus = dto.IsDeleted ? RowStatus.Deleted : RowStatus.Active,
                    DeletedAt = dto.IsDeleted ? DateTimeOffset.UtcNow : null,
                    CreatedByUserId = systemUserId,
                    AppInstallationId = dto.AppInstallationId,
                    CreatedAt = dto.CreatedAtUtc,
                    Modified = dto.UpdatedAtUtc,
                    CustomerId = dto.CustomerId,
                    TransactionNumber = dto.TransactionNumber,
                    TransactionType = dto.TransactionType,
                    TransactionDate = dto.TransactionDate,
                    DueDate = dto.DueDate,
                    Amount = dto.Amount,
                    Description = dto.Description,
                    PaymentMethodId = paymentMethodId,
                    ReferenceNumber = dto.ReferenceNumber,
                    Status = dto.Status,
                    CancelledAt = dto.CancelledAt,
                    CancellationReason = dto.CancellationReason,
                    RelatedTransactionId = dto.RelatedTransactionId,
                });
                serverWonIds.Add(dto.Id);
                continue;
            }

            var localStamp = entity.Modified ?? entity.CreatedAt;
            if (!dto.IsDeleted && dto.UpdatedAtUtc <= localStamp && !_forceServerIds.Contains(dto.Id))
                continue;

            // An update leaves CustomerId and CreatedByUserId as they are; only an insert sets
            // them.
            entity.TransactionNumber = dto.TransactionNumber;
            entity.TransactionType = dto.TransactionType;
            entity.TransactionDate = dto.TransactionDate;
            entity.DueDate = dto.DueDate;
            entity.Amount = dto.Amount;
            entity.Description = dto.Description;
            entity.PaymentMethodId = paymentMethodId;
            entity.ReferenceNumber = dto.ReferenceNumber;
            entity.Status = dto.Status;
            entity.CancelledAt = dto.CancelledAt;
            entity.CancellationReason = dto.CancellationReason;
            entity.RelatedTransactionId = dto.RelatedTransactionId;
            entity.RowStatus = dto.IsDeleted ? RowStatus.Deleted : RowStatus.Active;
            entity.DeletedAt = dto.IsDeleted ? entity.DeletedAt ?? DateTimeOffset.UtcNow : null;
            entity.Modified = dto.UpdatedAtUtc;
            serverWonIds.Add(dto.Id);
        }

        await _dbContext.SaveChangesAsync(cancellationToken);

        // ---- Push local changed transactions -----------------------------
        // Bkz. müşteri sorgusundaki IgnoreQueryFilters yorumu.
        var localQuery = _dbContext.AccountTransactions
            .IgnoreQueryFilters()
            .AsQueryable();

        if (since is not null)
            localQuery = localQuery.Where(x => (x.Modified ?? x.CreatedAt) > since.Value);

        var localTransactions = (await localQuery.ToListAsync(cancellationToken))
            .Where(x => !serverWonIds.Contains(x.Id) && !_forceServerIds.Contains(x.Id))
            .ToList();

        // The pushed payment method is the local value, which is null when the pulled one was not
        // present locally.
        var pushResult = await _apiClient.PushTransactionsAsync(localTransactions.Select(x => new AccountTransactionSyncDto
        {
            Id = x.Id,
            CustomerId = x.CustomerId,
            TransactionNumber = x.TransactionNumber,
            TransactionType = x.TransactionType,
            TransactionDate = x.TransactionDate,
            DueDate = x.DueDate,
            Amount = x.Amount,
            Description = x.Description,
            PaymentMethodId = x.PaymentMethodId,
            ReferenceNumber = x.ReferenceNumber,
            Status = x.Status,
            CancelledAt = x.CancelledAt,
            CancellationReason = x.CancellationReason,
            RelatedTransactionId = x.RelatedTransactionId,
            IsDeleted = x.RowStatus == RowStatus.Deleted,
            CreatedAtUtc = x.CreatedAt,
            UpdatedAtUtc = x.Modified ?? x.CreatedAt,
        }), cancellationToken);
        var pushed = TrackPush(pushResult);

        return (remoteTransactions.Count, pushed);
    }

    // ------------------------------------------------------------------
    // ürün / stok hareketi / etiket / taksit / masraf — ortak kalıp:
    // pull; last-write-wins ile uygula; yerel değişiklikleri gönder.
    // ------------------------------------------------------------------

    private async Task<(int Pulled, int Pushed)> SyncProductsAsync(DateTimeOffset? since, CancellationToken cancellationToken)
    {
        // Follows the customer pattern: tombstones for unknown ids are skipped, new rows are
        // inserted as Active, and existing rows go through the same last-write-wins check.
        var remote = await _apiClient.PullProductsAsync(since, cancellationToken);
        var serverWonIds = new HashSet<Guid>();

        foreach (var dto in remote)
        {
            // The lookup includes soft-deleted rows, so a newer live server version revives a
            // locally deleted product instead of inserting a duplicate id.
            var entity = await _dbContext.Products.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.Id == dto.Id, cancellationToken);
            if (entity is null)
            {
                if (dto.IsDeleted) { serverWonIds.Add(dto.Id); continue; }

                _dbContext.Products.Add(new Product
                {
                    Id = dto.Id, RowStatus = RowStatus.Active, CreatedAt = dto.CreatedAtUtc, Modified = dto.UpdatedAtUtc,
                    Name = dto.Name, Sku = dto.Sku, Barcode = dto.Barcode, Unit = dto.Unit,
                    SalePrice = dto.SalePrice, CostPrice = dto.CostPrice, LowStockThreshold = dto.LowStockThreshold,
                    Description = dto.Description, IsActive = dto.IsActive,
                });
                serverWonIds.Add(dto.Id);
                continue;
            }

            var localStamp = entity.Modified ?? entity.CreatedAt;
            if (!dto.IsDeleted && dto.UpdatedAtUtc <= localStamp && !_forceServerIds.Contains(dto.Id)) continue;

            entity.Name = dto.Name; entity.Sku = dto.Sku; entity.Barcode = dto.Barcode; entity.Unit = dto.Unit;
            entity.SalePrice = dto.SalePrice; entity.CostPrice = dto.CostPrice; entity.LowStockThreshold = dto.LowStockThreshold;
            // IsActive is forced to false for a deleted row, whatever the server sent.
            entity.Description = dto.Description; entity.IsActive = dto.IsActive && !dto.IsDeleted;
            entity.RowStatus = dto.IsDeleted ? RowStatus.Deleted : RowStatus.Active;
            entity.DeletedAt = dto.IsDeleted ? entity.DeletedAt ?? DateTimeOffset.UtcNow : null;
            entity.Modified = dto.UpdatedAtUtc;
            serverWonIds.Add(dto.Id);
        }
        await _dbContext.SaveChangesAsync(cancellationToken);

        var localQuery = _dbContext.Products.IgnoreQueryFilters().AsQueryable();
        if (since is not null)
            localQuery = localQuery.Where(x => (x.Modified ?? x.CreatedAt) > since.Value);
        var local = (await localQuery.ToListAsync(cancellationToken))
            .Where(x => !serverWonIds.Contains(x.Id) && !_forceServerIds.Contains(x.Id)).ToList();

        var pushResult = await _apiClient.PushProductsAsync(local.Select(x => new ProductSyncDto
        {
            Id = x.Id, Name = x.Name, Sku = x.Sku, Barcode = x.Barcode, Unit = x.Unit, SalePrice = x.SalePrice,
            CostPrice = x.CostPrice, LowStockThreshold = x.LowStockThreshold, Description = x.Description,
            IsActive = x.IsActive, IsDeleted = x.RowStatus == RowStatus.Deleted,
            CreatedAtUtc = x.CreatedAt, UpdatedAtUtc = x.Modified ?? x.CreatedAt,
        }), cancellationToken);
        var pushed = TrackPush(pushResult);

        return (remote.Count, pushed);
    }

    private async Task<(int Pulled, int Pushed)> SyncStockMovementsAsync(DateTimeOffset? since, CancellationToken cancellationToken)
    {
        var remote = await _apiClient.PullStockMovementsAsync(since, cancellationToken);
        var serverWonIds = new HashSet<Guid>();
        Guid? systemUserId = null;

        foreach (var dto in remote)
        {
            // The parent check ignores query filters, so a soft-deleted product still counts as
            // present; a skipped movement is still included in the returned pulled count.
            if (!await _dbContext.Products.IgnoreQueryFilters().AnyAsync(x => x.Id == dto.ProductId, cancellationToken))
            {
                // Normalde olmamalı (ürün de aynı turda pull edildi) — sessizce yutmadan
                // logla ve sonraki turda yeniden denenebilmesi için atla
                Log.Warning("Stok hareketi için ürün ({ProductId}) bulunamadı, atlandı.", dto.ProductId);
                continue;
            }

            var entity = await _dbContext.StockMovements.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.Id == dto.Id, cancellationToken);
            if (entity is null)
            {
                if (dto.IsDeleted) { serverWonIds.Add(dto.Id); continue; }
                // Queried at most once per call, independently of the lookup in the transaction
                // routine.
                systemUserId ??= await _dbContext.AppUsers.Select(u => u.Id).FirstOrDefaultAsync(cancellationToken);

                // CreatedByUserId kısıtını karşılamak için yerel veritabanındaki
                // mevcut bir kullanıcı kullanılır.
                _dbContext.StockMovements.Add(new StockMovement
                {
                    Id = dto.Id, RowStatus = RowStatus.Active, CreatedAt = dto.CreatedAtUtc, Modified = dto.UpdatedAtUtc,
                    ProductId = dto.ProductId, MovementType = dto.MovementType, Quantity = dto.Quantity,
                    MovementDate = dto.MovementDate, Description = dto.Description, ReferenceNumber = dto.ReferenceNumber,
                    CreatedByUserId = systemUserId,
                });
                serverWonIds.Add(dto.Id);
                continue;
            }

            var localStamp = entity.Modified ?? entity.CreatedAt;
            if (!dto.IsDeleted && dto.UpdatedAtUtc <= localStamp && !_forceServerIds.Contains(dto.Id)) continue;

            // An update may move the movement to another product; the check above confirmed that
            // product exists locally.
            entity.ProductId = dto.ProductId; entity.MovementType = dto.MovementType; entity.Quantity = dto.Quantity;
            entity.MovementDate = dto.MovementDate; entity.Description = dto.Description; entity.ReferenceNumber = dto.ReferenceNumber;
            entity.RowStatus = dto.IsDeleted ? RowStatus.Deleted : RowStatus.Active;
            entity.DeletedAt = dto.IsDeleted ? entity.DeletedAt ?? DateTimeOffset.UtcNow : null;
            entity.Modified = dto.UpdatedAtUtc;
            serverWonIds.Add(dto.Id);
        }
        await _dbContext.SaveChangesAsync(cancellationToken);

        var localQuery = _dbContext.StockMovements.IgnoreQueryFilters().AsQueryable();
        if (since is not null)
            localQuery = localQuery.Where(x => (x.Modified ?? x.CreatedAt) > since.Value);
        var local = (await localQuery.ToListAsync(cancellationToken))
            .Where(x => !serverWonIds.Contains(x.Id) && !_forceServerIds.Contains(x.Id)).ToList();

        var pushResult = await _apiClient.PushStockMovementsAsync(local.Select(x => new StockMovementSyncDto
        {
            Id = x.Id, ProductId = x.ProductId, MovementType = x.MovementType, Quantity = x.Quantity,
            MovementDate = x.MovementDate, Description = x.Description, ReferenceNumber = x.ReferenceNumber,
            IsDeleted = x.RowStatus == RowStatus.Deleted, CreatedAtUtc = x.CreatedAt, UpdatedAtUtc = x.Modified ?? x.CreatedAt,
        }), cancellationToken);
        var pushed = TrackPush(pushResult);

        return (remote.Count, pushed);
    }

    private async Task<(int Pulled, int Pushed)> SyncCustomerTagsAsync(DateTimeOffset? since, CancellationToken cancellationToken)
    {
        var remote = await _apiClient.PullCustomerTagsAsync(since, cancellationToken);
        var serverWonIds = new HashSet<Guid>();

        foreach (var dto in remote)
        {
            var entity = await _dbContext.CustomerTags.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.Id == dto.Id, cancellationToken);
            if (entity is null)
            {
                if (dto.IsDeleted) { serverWonIds.Add(dto.Id); continue; }
                _dbContext.CustomerTags.Add(new CustomerTag
                {
                    Id = dto.Id, RowStatus = RowStatus.Active, CreatedAt = dto.CreatedAtUtc, Modified = dto.UpdatedAtUtc,
                    Name = dto.Name, Color = dto.Color,
                });
                serverWonIds.Add(dto.Id);
                continue;
            }

            var localStamp = entity.Modified ?? entity.CreatedAt;
            if (!dto.IsDeleted && dto.UpdatedAtUtc <= localStamp && !_forceServerIds.Contains(dto.Id)) continue;

            entity.Name = dto.Name; entity.Color = dto.Color;
            entity.RowStatus = dto.IsDeleted ? RowStatus.Deleted : RowStatus.Active;
            entity.DeletedAt = dto.IsDeleted ? entity.DeletedAt ?? DateTimeOffset.UtcNow : null;
            entity.Modified = dto.UpdatedAtUtc;
            serverWonIds.Add(dto.Id);
        }
        await _dbContext.SaveChangesAsync(cancellationToken);

        var localQuery = _dbContext.CustomerTags.IgnoreQueryFilters().AsQueryable();
        if (since is not null)
            localQuery = localQuery.Where(x => (x.Modified ?? x.CreatedAt) > since.Value);
        var local = (await localQuery.ToListAsync(cancellationToken))
            .Where(x => !serverWonIds.Contains(x.Id) && !_forceServerIds.Contains(x.Id)).ToList();

        var pushResult = await _apiClient.PushCustomerTagsAsync(local.Select(x => new CustomerTagSyncDto
        {
            Id = x.Id, Name = x.Name, Color = x.Color,
            IsDeleted = x.RowStatus == RowStatus.Deleted, CreatedAtUtc = x.CreatedAt, UpdatedAtUtc = x.Modified ?? x.CreatedAt,
        }), cancellationToken);
        var pushed = TrackPush(pushResult);

        return (remote.Count, pushed);
    }

    private async Task<(int Pulled, int Pushed)> SyncCustomerTagLinksAsync(DateTimeOffset? since, CancellationToken cancellationToken)
    {
        var remote = await _apiClient.PullCustomerTagLinksAsync(since, cancellationToken);
        // Links have no id of their own and are keyed by the (customer, tag) pair; both the won
        // set and the local lookup use that pair.
        var serverWonKeys = new HashSet<(Guid CustomerId, Guid TagId)>();

        foreach (var dto in remote)
        {
            // Both parents must exist locally, soft-deleted ones included, or the link is skipped
            // with a warning.
            var customerExists = await _dbContext.Customers.IgnoreQueryFilters().AnyAsync(x => x.Id == dto.CustomerId, cancellationToken);
            var tagExists = await _dbContext.CustomerTags.IgnoreQueryFilters().AnyAsync(x => x.Id == dto.CustomerTagId, cancellationToken);
            if (!customerExists || !tagExists)
            {
                Log.Warning("Müşteri etiketi bağı için müşteri ({CustomerId}) veya etiket ({TagId}) bulunamadı, atlandı.", dto.CustomerId, dto.CustomerTagId);
                continue;
            }

            var entity = await _dbContext.CustomerTagLinks.IgnoreQueryFilters().FirstOrDefaultAsync(
                x => x.CustomerId == dto.CustomerId && x.CustomerTagId == dto.CustomerTagId, cancellationToken);
            if (entity is null)
            {
                if (dto.IsDeleted) { serverWonKeys.Add((dto.CustomerId, dto.CustomerTagId)); continue; }
                _dbContext.CustomerTagLinks.Add(new CustomerTagLink
                {
                    CustomerId = dto.CustomerId, CustomerTagId = dto.CustomerTagId, RowStatus = RowStatus.Active,
                    CreatedAt = dto.CreatedAtUtc, Modified = dto.UpdatedAtUtc,
                });
                serverWonKeys.Add((dto.CustomerId, dto.CustomerTagId));
                continue;
            }

            var localStamp = entity.Modified ?? entity.CreatedAt;
            // The remote state is applied when it is a delete or strictly newer; on a tie the
            // local row wins. The forced-id list is not consulted for links, and a local row that
            // won stays eligible for push.
            if (dto.IsDeleted || dto.UpdatedAtUtc > localStamp)
            {
                entity.RowStatus = dto.IsDeleted ? RowStatus.Deleted : RowStatus.Active;
                entity.DeletedAt = dto.IsDeleted ? entity.DeletedAt ?? DateTimeOffset.UtcNow : null;
                entity.Modified = dto.UpdatedAtUtc;
                serverWonKeys.Add((dto.CustomerId, dto.CustomerTagId));
            }
        }
        await _dbContext.SaveChangesAsync(cancellationToken);

        var localQuery = _dbContext.CustomerTagLinks.IgnoreQueryFilters().AsQueryable();
        if (since is not null)
            localQuery = localQuery.Where(x => (x.Modified ?? x.CreatedAt) > since.Value);
        // Only the won keys are excluded here.
        var local = (await localQuery.ToListAsync(cancellationToken))
            .Where(x => !serverWonKeys.Contains((x.CustomerId, x.CustomerTagId))).ToList();

        var pushResult = await _apiClient.PushCustomerTagLinksAsync(local.Select(x => new CustomerTagLinkSyncDto
        {
            CustomerId = x.CustomerId, CustomerTagId = x.CustomerTagId, IsDeleted = x.RowStatus == RowStatus.Deleted,
            CreatedAtUtc = x.CreatedAt, UpdatedAtUtc = x.Modified ?? x.CreatedAt,
        }), cancellationToken);
        var pushed = TrackPush(pushResult);

        return (remote.Count, pushed);
    }

    private async Task<(int Pulled, int Pushed)> SyncInstallmentPlansAsync(DateTimeOffset? since, CancellationToken cancellationToken)
    {
        var remote = await _apiClient.PullInstallmentPlansAsync(since, cancellationToken);
        var serverWonIds = new HashSet<Guid>();

        foreach (var dto in remote)
        {
            // A plan needs both its customer and its debt transaction locally, or it is skipped;
            // this is why the routine runs after customers and transactions.
            var customerExists = await _dbContext.Customers.IgnoreQueryFilters().AnyAsync(x => x.Id == dto.CustomerId, cancellationToken);
            var debtExists = await _dbContext.AccountTransactions.IgnoreQueryFilters().AnyAsync(x => x.Id == dto.DebtTransactionId, cancellationToken);
            if (!customerExists || !debtExists)
            {
                Log.Warning("Taksit planı için müşteri ({CustomerId}) veya borç işlemi ({DebtId}) bulunamadı, atlandı.", dto.CustomerId, dto.DebtTransactionId);
                continue;
            }

            var entity = await _dbContext.InstallmentPlans.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.Id == dto.Id, cancellationToken);
            if (entity is null)
            {
                if (dto.IsDeleted) { serverWonIds.Add(dto.Id); continue; }
                _dbContext.InstallmentPlans.Add(new InstallmentPlan
                {
                    Id = dto.Id, RowStatus = RowStatus.Active, CreatedAt = dto.CreatedAtUtc, Modified = dto.UpdatedAtUtc,
                    CustomerId = dto.CustomerId, DebtTransactionId = dto.DebtTransactionId, TotalAmount = dto.TotalAmount,
                    InstallmentCount = dto.InstallmentCount, StartDate = dto.StartDate, IntervalMonths = dto.IntervalMonths,
                    Status = dto.Status, Description = dto.Description,
                });
                serverWonIds.Add(dto.Id);
                continue;
            }

            var localStamp = entity.Modified ?? entity.CreatedAt;
            if (!dto.IsDeleted && dto.UpdatedAtUtc <= localStamp && !_forceServerIds.Contains(dto.Id)) continue;

            // Unlike transactions, an update here may reassign the customer and the debt
            // transaction.
            entity.CustomerId = dto.CustomerId; entity.DebtTransactionId = dto.DebtTransactionId; entity.TotalAmount = dto.TotalAmount;
            entity.InstallmentCount = dto.InstallmentCount; entity.StartDate = dto.StartDate; entity.IntervalMonths = dto.IntervalMonths;
            entity.Status = dto.Status; entity.Description = dto.Description;
            entity.RowStatus = dto.IsDeleted ? RowStatus.Deleted : RowStatus.Active;
            entity.DeletedAt = dto.IsDeleted ? entity.DeletedAt ?? DateTimeOffset.UtcNow : null;
            entity.Modified = dto.UpdatedAtUtc;
            serverWonIds.Add(dto.Id);
        }
        await _dbContext.SaveChangesAsync(cancellationToken);

        var localQuery = _dbContext.InstallmentPlans.IgnoreQueryFilters().AsQueryable();
        if (since is not null)
            localQuery = localQuery.Where(x => (x.Modified ?? x.CreatedAt) > since.Value);
        var local = (await localQuery.ToListAsync(cancellationToken))
            .Where(x => !serverWonIds.Contains(x.Id) && !_forceServerIds.Contains(x.Id)).ToList();

        var pushResult = await _apiClient.PushInstallmentPlansAsync(local.Select(x => new InstallmentPlanSyncDto
        {
            Id = x.Id, CustomerId = x.CustomerId, DebtTransactionId = x.DebtTransactionId, TotalAmount = x.TotalAmount,
            InstallmentCount = x.InstallmentCount, StartDate = x.StartDate, IntervalMonths = x.IntervalMonths,
            Status = x.Status, Description = x.Description, IsDeleted = x.RowStatus == RowStatus.Deleted,
            CreatedAtUtc = x.CreatedAt, UpdatedAtUtc = x.Modified ?? x.CreatedAt,
        }), cancellationToken);
        var pushed = TrackPush(pushResult);

        return (remote.Count, pushed);
    }

    private async Task<(int Pulled, int Pushed)> SyncInstallmentsAsync(DateTimeOffset? since, CancellationToken cancellationToken)
    {
        var remote = await _apiClient.PullInstallmentsAsync(since, cancellationToken);
        var serverWonIds = new HashSet<Guid>();

        foreach (var dto in remote)
        {
            if (!await _dbContext.InstallmentPlans.IgnoreQueryFilters().AnyAsync(x => x.Id == dto.InstallmentPlanId, cancellationToken))
            {
                // Plan da aynı turda gelmeliydi — bkz. stok hareketi
                Log.Warning("Taksit için plan ({PlanId}) bulunamadı, atlandı.", dto.InstallmentPlanId);
                continue;
            }

            // A payment transaction missing locally is reduced to null rather than skipping the
            // installment; the plan, by contrast, is required.
            var paymentTxId = dto.LastPaymentTransactionId;
            if (paymentTxId.HasValue && !await _dbContext.AccountTransactions.IgnoreQueryFilters().AnyAsync(x => x.Id == paymentTxId.Value, cancellationToken))
                paymentTxId = null;

            var entity = await _dbContext.Installments.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.Id == dto.Id, cancellationToken);
            if (entity is null)
            {
                if (dto.IsDeleted) { serverWonIds.Add(dto.Id); continue; }
                _dbContext.Installments.Add(new Installment
                {
                    Id = dto.Id, RowStatus = RowStatus.Active, CreatedAt = dto.CreatedAtUtc, Modified = dto.UpdatedAtUtc,
                    InstallmentPlanId = dto.InstallmentPlanId, SequenceNo = dto.SequenceNo, DueDate = dto.DueDate,
                    Amount = dto.Amount, PaidAmount = dto.PaidAmount, Status = dto.Status, LastPaymentTransactionId = paymentTxId,
                });
                serverWonIds.Add(dto.Id);
                continue;
            }

            var localStamp = entity.Modified ?? entity.CreatedAt;
            if (!dto.IsDeleted && dto.UpdatedAtUtc <= localStamp && !_forceServerIds.Contains(dto.Id)) continue;

            entity.InstallmentPlanId = dto.InstallmentPlanId; entity.SequenceNo = dto.SequenceNo; entity.DueDate = dto.DueDate;
            entity.Amount = dto.Amount; entity.PaidAmount = dto.PaidAmount; entity.Status = dto.Status;
            entity.LastPaymentTransactionId = paymentTxId;
            entity.RowStatus = dto.IsDeleted ? RowStatus.Deleted : RowStatus.Active;
            entity.DeletedAt = dto.IsDeleted ? entity.DeletedAt ?? DateTimeOffset.UtcNow : null;
            entity.Modified = dto.UpdatedAtUtc;
            serverWonIds.Add(dto.Id);
        }
        await _dbContext.SaveChangesAsync(cancellationToken);

        var localQuery = _dbContext.Installments.IgnoreQueryFilters().AsQueryable();
        if (since is not null)
            localQuery = localQuery.Where(x => (x.Modified ?? x.CreatedAt) > since.Value);
        var local = (await localQuery.ToListAsync(cancellationToken))
            .Where(x => !serverWonIds.Contains(x.Id) && !_forceServerIds.Contains(x.Id)).ToList();

        // The push sends the local LastPaymentTransactionId, which may be null after such a
        // reduction.
        var pushResult = await _apiClient.PushInstallmentsAsync(local.Select(x => new InstallmentSyncDto
        {
            Id = x.Id, InstallmentPlanId = x.InstallmentPlanId, SequenceNo = x.SequenceNo, DueDate = x.DueDate,
            Amount = x.Amount, PaidAmount = x.PaidAmount, Status = x.Status, LastPaymentTransactionId = x.LastPaymentTransactionId,
            IsDeleted = x.RowStatus == RowStatus.Deleted, CreatedAtUtc = x.CreatedAt, UpdatedAtUtc = x.Modified ?? x.CreatedAt,
        }), cancellationToken);
        var pushed = TrackPush(pushResult);

        return (remote.Count, pushed);
    }

    private async Task<(int Pulled, int Pushed)> SyncExpensesAsync(DateTimeOffset? since, CancellationToken cancellationToken)
    {
        var remote = await _apiClient.PullExpensesAsync(since, cancellationToken);
        var serverWonIds = new HashSet<Guid>();

        foreach (var dto in remote)
        {
            // The same check as ResolvePaymentMethodIdAsync, written inline: a method missing
            // locally, soft-deleted ones aside, is stored as null.
            var paymentMethodId = dto.PaymentMethodId;
            if (paymentMethodId.HasValue && !await _dbContext.PaymentMethods.IgnoreQueryFilters().AnyAsync(x => x.Id == paymentMethodId.Value, cancellationToken))
                paymentMethodId = null;

            var entity = await _dbContext.Expenses.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.Id == dto.Id, cancellationToken);
            if (entity is null)
            {
                if (dto.IsDeleted) { serverWonIds.Add(dto.Id); continue; }
                _dbContext.Expenses.Add(new Expense
                {
                    Id = dto.Id, RowStatus = RowStatus.Active, CreatedAt = dto.CreatedAtUtc, Modified = dto.UpdatedAtUtc,
                    Category = dto.Category, Amount = dto.Amount, ExpenseDate = dto.ExpenseDate, Description = dto.Description,
                    PaymentMethodId = paymentMethodId,
                });
                serverWonIds.Add(dto.Id);
                continue;
            }

            var localStamp = entity.Modified ?? entity.CreatedAt;
            if (!dto.IsDeleted && dto.UpdatedAtUtc <= localStamp && !_forceServerIds.Contains(dto.Id)) continue;

            entity.Category = dto.Category; entity.Amount = dto.Amount; entity.ExpenseDate = dto.ExpenseDate;
            entity.Description = dto.Description; entity.PaymentMethodId = paymentMethodId;
            entity.RowStatus = dto.IsDeleted ? RowStatus.Deleted : RowStatus.Active;
            entity.DeletedAt = dto.IsDeleted ? entity.DeletedAt ?? DateTimeOffset.UtcNow : null;
            entity.Modified = dto.UpdatedAtUtc;
            serverWonIds.Add(dto.Id);
        }
        await _dbContext.SaveChangesAsync(cancellationToken);

        var localQuery = _dbContext.Expenses.IgnoreQueryFilters().AsQueryable();
        if (since is not null)
            localQuery = localQuery.Where(x => (x.Modified ?? x.CreatedAt) > since.Value);
        var local = (await localQuery.ToListAsync(cancellationToken))
            .Where(x => !serverWonIds.Contains(x.Id) && !_forceServerIds.Contains(x.Id)).ToList();

        var pushResult = await _apiClient.PushExpensesAsync(local.Select(x => new ExpenseSyncDto
        {
            Id = x.Id, Category = x.Category, Amount = x.Amount, ExpenseDate = x.ExpenseDate, Description = x.Description,
            PaymentMethodId = x.PaymentMethodId, IsDeleted = x.RowStatus == RowStatus.Deleted, CreatedAtUtc = x.CreatedAt,
            UpdatedAtUtc = x.Modified ?? x.CreatedAt,
        }), cancellationToken);
        var pushed = TrackPush(pushResult);

        // The count of DTOs received, as in the other routines, including rows where the local
        // copy won.
        return (remote.Count, pushed);
    }
}
