/*
 * Tracks whether the sync server answers by polling its /health path every 20 seconds and probing
 * again when the OS reports a network availability change. Start hooks the OS event and the timer,
 * and Stop undoes both. Every result passes through SetOnline, which raises ConnectivityChanged
 * only when the online flag actually flips.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using Serilog;
using GarmeVan.Sync.Security;

namespace GarmeVan.Sync.Connectivity;

public class ConnectivityService : IConnectivityService, IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);

    private readonly SyncConfigProvider _syncConfigProvider;
    private readonly HttpClient _httpClient;
    private Timer? _timer;
    private bool _isOnline;

    public ConnectivityService(SyncConfigProvider syncConfigProvider)
    {
        _syncConfigProvider = syncConfigProvider;
        // The 3-second timeout bounds each probe, so a hung server counts as offline after about 3
        // seconds.
        _httpClient = new HttpClient { Timeout = ProbeTimeout };
    }

    public bool IsOnline => _isOnline;

    public event Action<bool>? ConnectivityChanged;

    public void Start()
    {
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        // ??= makes repeated Start calls reuse the existing timer, and the zero due time fires the
        // first probe immediately.
        _timer ??= new Timer(async _ => await CheckNowAsync(), null, TimeSpan.Zero, PollInterval);
    }

    public void Stop()
    {
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        _timer?.Dispose();
        _timer = null;
    }

    public async Task<bool> CheckNowAsync()
    {
        var online = await ProbeServerAsync();
        SetOnline(online);
        return online;
    }

    private async void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        // Losing the network marks the service offline at once without probing; regaining it still
        // needs a successful probe.
        if (!e.IsAvailable)
        {
            SetOnline(false);
            return;
        }

        await CheckNowAsync();
    }

    private async Task<bool> ProbeServerAsync()
    {
        var config = _syncConfigProvider.GetSyncConfig();
        if (config is null || string.IsNullOrWhiteSpace(config.ServerBaseUrl))
        {
            return false;
        }

        try
        {
            var healthUri = new Uri(new Uri(config.ServerBaseUrl), "/health");
            // Any HTTP response, even an error status, counts as online; only an exception, such
            // as a timeout, a connection failure or a bad URL, returns false.
            using var _ = await _httpClient.GetAsync(healthUri);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void SetOnline(bool online)
    {
        // Repeated states are skipped, so listeners and the log see only transitions; the flag
        // starts false, so a first failed probe raises nothing.
        if (_isOnline == online)
        {
            return;
        }

        _isOnline = online;
        Log.Information("Bağlantı durumu değişti: {Status}", online ? "Çevrimiçi" : "Çevrimdışı");
        ConnectivityChanged?.Invoke(online);
    }

    public void Dispose()
    {
        Stop();
        _httpClient.Dispose();
        GC.SuppressFinalize(this);
    }
}
