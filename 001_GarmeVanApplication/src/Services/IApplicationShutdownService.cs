/*
 * Contract for running a backup and a sync at shutdown, each returning a bool.
 */
namespace GarmeVan.Application.Services;

public interface IApplicationShutdownService
{
    Task<bool> ExecuteShutdownBackupAsync();
    Task<bool> ExecuteShutdownSyncAsync();
}
