/*
 * Contract for locking the app, with a change event, async setup and an activity-timer reset.
 */
namespace GarmeVan.Application.Services;

public interface IApplicationLockService
{
    bool IsLocked { get; }
    event Action<bool>? LockStateChanged;

    void Lock();
    void Unlock();

    Task InitializeAsync();

    void ResetActivityTimer();
}
