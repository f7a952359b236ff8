/*
 * Contract for running a sync with completion and failure events; both run methods accept
 * waitIfRunning but return different result types.
 */
namespace GarmeVan.Sync.Orchestration;

public interface ISyncOrchestrator
{
    event Action<SyncResult>? SyncCompleted;
    event Action<Exception>? SyncFailed;

    Task<SyncResult?> RunSyncAsync(CancellationToken cancellationToken = default, bool waitIfRunning = false);
    Task<SyncOutcome> RunAsync(CancellationToken cancellationToken = default, bool waitIfRunning = false);
}
