/*
 * Serializes sync runs at two levels: a static semaphore admits one holder per process, and for
 * relational databases an exclusively opened file beside the SQLite database file keeps other
 * processes out. TryAcquireAsync takes the semaphore first, then polls for the file, and releases
 * the semaphore before returning or rethrowing when the file step fails. The caller must dispose a
 * returned lock, which closes the file and frees the semaphore once.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Serilog;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Sync.Orchestration.V2;

internal sealed class SyncLock : IAsyncDisposable
{
    /// <summary>
    /// Static, so every instance in the process shares it; a maximum count of 1 gives one holder.
    /// </summary>
    private static readonly SemaphoreSlim ProcessLock = new(1, 1);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

    // The process-wide slot and the file below live outside any database
    // transaction, so every acquired lock must reach DisposeAsync. One that
    // cannot is a lock that never frees: the service is then wedged until it
    // restarts.
    private FileStream? _file;
    /// <summary>
    /// A second DisposeAsync becomes a no-op; releasing twice would exceed the semaphore's maximum
    /// and throw SemaphoreFullException.
    /// </summary>
    private bool _released;

    public enum Busy
    {
        None,
        Process,
        Database
    }

    private SyncLock(FileStream? file)
    {
        _file = file;
    }

    public static async Task<(SyncLock? Lock, Busy Busy)> TryAcquireAsync(
        GarmeVanDbContext db,
        TimeSpan processWait,
        TimeSpan databaseWait,
        CancellationToken ct)
    {
        // Cancellation throws here, before the try, so there is nothing to release.
        if (!await ProcessLock.WaitAsync(processWait, ct))
            return (null, Busy.Process);

        try
        {
            // Non-relational providers get a lock holding only the process slot, with no file.
            if (!db.Database.IsRelational())
                return (new SyncLock(null), Busy.None);

            var file = await TryOpenAsync(LockPathOf(db), databaseWait, ct);
            if (file is not null)
                return (new SyncLock(file), Busy.None);

            Log.Information("Senkron kilidi başka bir süreçte.");
            ProcessLock.Release();
            return (null, Busy.Database);
        }
        catch
        {
            ProcessLock.Release();
            throw;
        }
    }

    internal static string LockPathOf(GarmeVanDbContext db)
    {
        var source = new SqliteConnectionStringBuilder(db.Database.GetConnectionString()).DataSource;
        return LockPathFor(source);
    }

    internal static string LockPathFor(string databasePath)
    {
        // For example, "data/app.db" becomes "<current dir>/data/app.db.sync-lock".
        return Path.GetFullPath(databasePath) + ".sync-lock";
    }

    internal static async Task<FileStream?> TryOpenAsync(string path, TimeSpan wait, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        var until = DateTime.UtcNow + wait;
        while (true)
        {
            try
            {
                // FileShare.None makes other opens fail with IOException while this handle lives;
                // that failure means busy.
                return new FileStream(
                    path,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    bufferSize: 1,
                    FileOptions.None);
            }
            catch (IOException) when (DateTime.UtcNow < until)
            {
                await Task.Delay(PollInterval, ct);
            }
            catch (IOException)
            {
                return null;
            }
        }
    }

    public ValueTask DisposeAsync()
    {
        if (_released)
            return ValueTask.CompletedTask;

        _released = true;

        try
        {
            _file?.Dispose();
            _file = null;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Senkron kilit dosyası kapatılamadı.");
        }
        finally
        {
            ProcessLock.Release();
        }

        return ValueTask.CompletedTask;
    }
}
