/*
 * Reports the SQLite database's on-disk size, runs an integrity check and checkpoints the
 * write-ahead log, resolving the file path and connection string through the shared provider each
 * time. The health check and the checkpoint both return early when the database file does not
 * exist, so they can run before the database is first created.
 */
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;
using Serilog;
using GarmeVan.Application.Services;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Infrastructure.Services;

public class DatabaseMaintenanceService : IDatabaseMaintenanceService
{
    private readonly DbConnectionStringProvider _connectionStringProvider;

    public DatabaseMaintenanceService(DbConnectionStringProvider connectionStringProvider)
    {
        _connectionStringProvider = connectionStringProvider;
    }

    public Task<long> GetDatabaseSizeAsync(CancellationToken cancellationToken = default)
    {
        long size = 0;
        // Counts the main file plus its -wal companion, since committed pages may still sit in the
        // log; a missing file adds zero, so an absent database reports 0. The work is synchronous
        // and the token is not consulted.
        foreach (var suffix in new[] { "", "-wal" })
        {
            var file = new FileInfo(_connectionStringProvider.DatabasePath + suffix);
            if (file.Exists)
            {
                size += file.Length;
            }
        }

        return Task.FromResult(size);
    }

    public async Task<bool> HealthCheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!_connectionStringProvider.DatabaseFileExists())
            {
                return false;
            }

            await using var conn = await SqliteDb.OpenAsync(
                _connectionStringProvider.GetConnectionString(), cancellationToken);

            var result = await SqliteDb.IntegrityCheckAsync(conn, cancellationToken);
            // Any result other than the exact string "ok" counts as a failure, and the returned
            // text is logged.
            if (result != "ok")
            {
                Log.Error("Veritabanı bütünlük denetimi başarısız: {Result}", result);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Veritabanı bütünlük denetimi yapılamadı.");
            return false;
        }
    }

    public async Task CheckpointAsync(CancellationToken cancellationToken = default)
    {
        // Veritabanı açılmamışsa (ör. ilk kurulum) checkpoint'lenecek bir şey yoktur.
        if (!_connectionStringProvider.DatabaseFileExists()) return;

        await using var conn = await SqliteDb.OpenAsync(
            _connectionStringProvider.GetConnectionString(), cancellationToken);
        await using var cmd = conn.CreateCommand();
        // TRUNCATE copies the log into the main file and then cuts the -wal file to zero bytes,
        // which also lowers what GetDatabaseSizeAsync reports.
        cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }
}
