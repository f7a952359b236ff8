/*
 * Keeps the app's current license state as a snapshot, built from sync configuration, cached
 * settings and the license API. LoadCachedAsync reads the four License.* settings and, when sync
 * is configured, starts a timer that refreshes at once and then every six hours; sync config
 * changes start or stop that timer. Refreshes run one at a time: each asks the API, then falls
 * back to the cache, downgrades to Free, or saves the answer, adopts the tenant and publishes it.
 * Every state change goes through SetCurrent, which swaps the snapshot under a lock and raises
 * LicenseChanged.
 */
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using GarmeVan.Application.Services;
using GarmeVan.Sync.Api;
using GarmeVan.Sync.Security;
using GarmeVan.Infrastructure.Services;

namespace GarmeVan.Sync.Licensing;

public class LicenseService : ILicenseService, IDisposable
{
    private readonly ISyncApiClient _apiClient;
    private readonly SyncConfigProvider _syncConfigProvider;
    private readonly IServiceProvider _serviceProvider;   // TenantAdoptionService resolve edebilmek için
    /// <summary>
    /// Created disabled; only the Change calls in LoadCachedAsync and OnSyncConfigChanged start it,
    /// and its ticks run OnRefreshTimerTick on a thread-pool thread.
    /// </summary>
    private readonly System.Threading.Timer _refreshTimer;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly object _lock = new();
    /// <summary>
    /// Admits one refresh at a time, so a timer tick and a direct RefreshAsync call cannot
    /// interleave their settings writes and tenant adoption.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _refreshGate = new(1, 1);
    private LicenseSnapshot _current = LicenseSnapshot.Keyless;

    private static readonly TimeSpan GracePeriod = TimeSpan.FromDays(14);
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(6);

    public LicenseSnapshot Current
    {
        // Reads take the same lock that SetCurrent uses for the swap.
        get { lock (_lock) return _current; }
    }

    public bool IsPro => Current.IsPro;

    #region Construction

    public LicenseService(
        ISyncApiClient apiClient,
        SyncConfigProvider syncConfigProvider,
        IServiceProvider serviceProvider,
        IServiceScopeFactory scopeFactory)
    {
        _apiClient = apiClient;
        _syncConfigProvider = syncConfigProvider;
        _serviceProvider = serviceProvider;
        _scopeFactory = scopeFactory;
        _refreshTimer = new Timer(OnRefreshTimerTick, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _syncConfigProvider.ConfigChanged += OnSyncConfigChanged;
    }

    #endregion

    #region ILicenseService Implementation

    public event EventHandler<LicenseSnapshot>? LicenseChanged;

    /// <summary>
    /// Every feature is gated the same way: any ProFeature value is available exactly when the
    /// current snapshot is Pro.
    /// </summary>
    public bool HasFeature(ProFeature feature) => IsPro;

    public async Task LoadCachedAsync(CancellationToken cancellationToken = default)
    {
        await LoadCachedCoreAsync(cancellationToken);
        if (_syncConfigProvider.HasConfiguredSync())
        {
            // A zero due time runs a refresh right after the cached state is loaded; later ticks
            // follow every RefreshInterval.
            _refreshTimer.Change(TimeSpan.Zero, RefreshInterval);
        }
    }

    private async Task LoadCachedCoreAsync(CancellationToken cancellationToken)
    {
        if (!_syncConfigProvider.HasConfiguredSync())
        {
            SetCurrent(LicenseSnapshot.Keyless);
            return;
        }

        string? tenantIdRaw;
        string? planRaw;
        string? expiresAtRaw;
        string? lastCheckedAtRaw;

        using (var scope = _scopeFactory.CreateScope())
        {
            var settingsService = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            tenantIdRaw = await settingsService.GetSettingAsync("License.TenantId", cancellationToken);
            planRaw = await settingsService.GetSettingAsync("License.Plan", cancellationToken);
            expiresAtRaw = await settingsService.GetSettingAsync("License.ExpiresAt", cancellationToken);
            lastCheckedAtRaw = await settingsService.GetSettingAsync("License.LastCheckedAt", cancellationToken);
        }

        // Bad or missing values do not throw: an unparsable tenant id becomes null, and any plan
        // text other than Pro (compared case-insensitively), including null, becomes Free.
        var tenantId = Guid.TryParse(tenantIdRaw, out var tid) ? tid : (Guid?)null;
        var plan = string.Equals(planRaw, "Pro", StringComparison.OrdinalIgnoreCase)
            ? LicensePlan.Pro
            : LicensePlan.Free;
        // Invariant culture with RoundtripKind reads back the "O" round-trip strings that
        // RefreshCoreAsync writes, keeping their offsets.
        var expiresAt = DateTimeOffset.TryParse(expiresAtRaw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var exp)
            ? exp
            : (DateTimeOffset?)null;
        var lastCheckedAt = DateTimeOffset.TryParse(lastCheckedAtRaw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var lc)
            ? lc
            : (DateTimeOffset?)null;

        // A cached check at most 14 days old counts as CachedWithinGrace; an older check, or none,
        // counts as GraceExpired. Example: checked 10 days ago gives CachedWithinGrace, 15 days ago
        // gives GraceExpired.
        var checkState = !lastCheckedAt.HasValue
            ? LicenseCheckState.GraceExpired
            : DateTimeOffset.UtcNow - lastCheckedAt.Value <= GracePeriod
                ? LicenseCheckState.CachedWithinGrace
                : LicenseCheckState.GraceExpired;

        SetCurrent(new LicenseSnapshot(tenantId, plan, expiresAt, lastCheckedAt, checkState));
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        await _refreshGate.WaitAsync(cancellationToken);
        try { await RefreshCoreAsync(cancellationToken); }
        finally { _refreshGate.Release(); }
    }

    private async Task RefreshCoreAsync(CancellationToken cancellationToken)
    {
        if (!_syncConfigProvider.HasConfiguredSync())
        {
            SetCurrent(LicenseSnapshot.Keyless);
            return;
        }

        // Three outcomes are handled: Unreachable falls back to the cache, Unauthorized
        // downgrades, and any other kind is treated as carrying a usable Dto.
        var apiResult = await _apiClient.GetLicenseStatusAsync(cancellationToken);

        if (apiResult.Kind == LicenseStatusResult.ResultKind.Unreachable)
        {
            // The state then comes from the saved settings, so an offline device is judged by how
            // old the last stored server check is.
            await LoadCachedCoreAsync(cancellationToken);
            return;
        }

        if (apiResult.Kind == LicenseStatusResult.ResultKind.Unauthorized)
        {
            // The downgrade counts as Verified because the server answered; it is published before
            // the stored values are cleared, so a failing settings write still leaves memory at
            // Free.
            SetCurrent(new LicenseSnapshot(null, LicensePlan.Free, null, DateTimeOffset.UtcNow, LicenseCheckState.Verified));
            using var scope = _scopeFactory.CreateScope();
            var settingsService = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            // With all four keys cleared, a later cache load sees no tenant, plan Free and no last
            // check, which gives GraceExpired.
            await settingsService.SetSettingAsync("License.TenantId", null, false, cancellationToken);
            await settingsService.SetSettingAsync("License.Plan", null, false, cancellationToken);
            await settingsService.SetSettingAsync("License.ExpiresAt", null, false, cancellationToken);
            await settingsService.SetSettingAsync("License.LastCheckedAt", null, false, cancellationToken);
            return;
        }

        var status = apiResult.Dto;
        var plan = status.IsPro ? LicensePlan.Pro : LicensePlan.Free;
        // SpecifyKind only relabels the server DateTime as UTC without shifting it; a value of
        // 12:00 stays 12:00 with a zero offset.
        var expiresAt = status.ExpiresAt.HasValue
            ? new DateTimeOffset(DateTime.SpecifyKind(status.ExpiresAt.Value, DateTimeKind.Utc))
            : (DateTimeOffset?)null;
        var serverTimeUtc = new DateTimeOffset(DateTime.SpecifyKind(status.ServerTimeUtc, DateTimeKind.Utc));

        using (var scope = _scopeFactory.CreateScope())
        {
            var settingsService = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            await settingsService.SetSettingAsync("License.TenantId", status.TenantId.ToString(), false, cancellationToken);
            await settingsService.SetSettingAsync("License.Plan", plan.ToString(), false, cancellationToken);
            await settingsService.SetSettingAsync("License.ExpiresAt", expiresAt?.ToString("O"), false, cancellationToken);
            // LastCheckedAt stores the server's clock, while the grace check later subtracts it
            // from the local UtcNow.
            await settingsService.SetSettingAsync("License.LastCheckedAt", serverTimeUtc.ToString("O"), false, cancellationToken);
        }

        // Ayarlar kaydedildikten sonra yerel satırlar lisanstaki işletmeye devredilir.
        var adoption = _serviceProvider.GetRequiredService<TenantAdoptionService>();
        // Adoption runs before the new snapshot is published; if it throws, the settings above are
        // already saved, Current keeps its old value, and the exception leaves RefreshAsync.
        await adoption.AdoptTenantAsync(status.TenantId, cancellationToken);

        SetCurrent(new LicenseSnapshot(status.TenantId, plan, expiresAt, serverTimeUtc, LicenseCheckState.Verified));
    }

    #endregion

    #region Private Methods

    private void SetCurrent(LicenseSnapshot snapshot)
    {
        LicenseSnapshot oldSnapshot;
        lock (_lock)
        {
            oldSnapshot = _current;
            _current = snapshot;
        }

        // LicenseChanged fires only when the != comparison sees a difference, so setting an equal
        // snapshot raises nothing.
        if (oldSnapshot != snapshot)
        {
            Log.Information("Lisans durumu güncellendi: Plan={Plan}, CheckState={CheckState}, IsPro={IsPro}.", snapshot.Plan, snapshot.CheckState, snapshot.IsPro);
            // Logging and the event run after the lock is released, so handlers run without
            // holding it.
            LicenseChanged?.Invoke(this, snapshot);
        }
    }

    private void OnSyncConfigChanged()
    {
        if (_syncConfigProvider.HasConfiguredSync())
        {
            // Adding or changing sync config triggers an immediate refresh and restarts the
            // six-hour cycle.
            _refreshTimer.Change(TimeSpan.Zero, RefreshInterval);
        }
        else
        {
            // Removing sync stops the timer and clears the cache without awaiting it;
            // ClearLicenseCacheAsync logs its own failures.
            _refreshTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            _ = ClearLicenseCacheAsync();
        }
    }

    private void OnRefreshTimerTick(object? state)
    {
        // Checked again on every tick, since the config may have been removed after the timer
        // started.
        if (!_syncConfigProvider.HasConfiguredSync()) return;
        _ = RefreshInBackgroundAsync();
    }

    private async Task RefreshInBackgroundAsync()
    {
        try
        {
            // Any exception from the refresh is logged here, so the discarded task does not fault
            // unobserved.
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Arka planda lisans yenileme başarısız oldu.");
        }
    }

    private async Task ClearLicenseCacheAsync()
    {
        // Memory goes Keyless first, so listeners see the change even when the settings writes
        // below fail.
        SetCurrent(LicenseSnapshot.Keyless);
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var settingsService = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            await settingsService.SetSettingAsync("License.TenantId", null, false, default);
            await settingsService.SetSettingAsync("License.Plan", null, false, default);
            await settingsService.SetSettingAsync("License.ExpiresAt", null, false, default);
            await settingsService.SetSettingAsync("License.LastCheckedAt", null, false, default);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Lisans önbelleği temizlenemedi.");
        }
    }

    public void Dispose()
    {
        // Unsubscribing first stops config changes from touching the timer while it is being
        // disposed.
        _syncConfigProvider.ConfigChanged -= OnSyncConfigChanged;
        _refreshTimer.Dispose();
        _refreshGate.Dispose();
    }

    #endregion
}
