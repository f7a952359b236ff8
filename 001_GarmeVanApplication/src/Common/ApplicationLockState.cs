/*
 * Lets at most one backup or restore run at a time, using a single-slot semaphore that is tried
 * without waiting, and keeps a counter any thread can read. Callers keep the returned lease and
 * dispose it to free the slot, or get null when the slot is busy.
 */
namespace GarmeVan.Application.Common;

public static class ApplicationLockState
{
    private static int _activeOperations;

    private static readonly SemaphoreSlim BackupRestoreSemaphore = new(1, 1);

    public static bool IsBackupOrRestoreRunning => Volatile.Read(ref _activeOperations) > 0;

    public static IDisposable? TryEnterBackupOrRestore(bool nestedRestoreSafetyBackup = false)
    {
        // A nested lease is handed out only while a root lease holds the slot. It takes nothing,
        // so disposing it frees nothing.
        if (nestedRestoreSafetyBackup)
        {
            if (!IsBackupOrRestoreRunning) return null;
            return new OperationLease(false);
        }

        if (!BackupRestoreSemaphore.Wait(0)) return null;

        Interlocked.Increment(ref _activeOperations);
        return new OperationLease(true);
    }

    private sealed class OperationLease : IDisposable
    {
        private readonly bool _isRoot;
        private int _disposed;

        public OperationLease(bool isRoot)
        {
            _isRoot = isRoot;
        }

        public void Dispose()
        {
            // The Exchange makes a repeated Dispose do nothing, so the semaphore is released only
            // once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            if (!_isRoot) return;

            Interlocked.Decrement(ref _activeOperations);
            BackupRestoreSemaphore.Release();
        }
    }
}
