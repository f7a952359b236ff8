/*
 * Contract for an online flag with change events, an on-demand check, and start and stop control.
 */
namespace GarmeVan.Sync.Connectivity;

public interface IConnectivityService
{
    bool IsOnline { get; }
    event Action<bool>? ConnectivityChanged;

    Task<bool> CheckNowAsync();
    void Start();
    void Stop();
}
