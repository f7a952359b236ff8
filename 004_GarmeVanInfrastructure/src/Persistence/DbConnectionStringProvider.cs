/*
 * Turns either a given path or, by default, the application's database file into a SQLite
 * connection string.
 */
using Microsoft.Data.Sqlite;
using GarmeVan.Application.Common;

namespace GarmeVan.Infrastructure.Persistence;

public class DbConnectionStringProvider
{
    private readonly string? _path;

    public DbConnectionStringProvider()
    {
    }

    public DbConnectionStringProvider(string databasePath)
    {
        _path = databasePath;
    }

    /// <summary>
    /// Read on every access, so the default path is used whenever none was given.
    /// </summary>
    public string DatabasePath => _path ?? AppPaths.DatabaseFile;

    public string GetConnectionString()
    {
        return SqliteDb.ConnectionString(DatabasePath, createDirectory: true);
    }

    public bool DatabaseFileExists() => File.Exists(DatabasePath);
}
