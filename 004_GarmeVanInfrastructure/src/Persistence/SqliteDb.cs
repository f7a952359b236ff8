using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace GarmeVan.Infrastructure.Persistence;

/// <summary>
/// Yerel SQLite dosyasına bağlantı kurar. Her bağlantı aynı oturum ayarlarını alır: ZV_CI
/// harmanlaması, büyük/küçük harf ve aksan duyarsız <c>instr</c>/<c>LIKE</c>, yabancı anahtar
/// denetimi; EF bağlantılarında ayrıca WAL günlük kipi.
/// </summary>
public static class SqliteDb
{
    /// <summary>
    /// Plain SQLite connection string whose Data Source is the full path; pooling stays on.
    /// With createDirectory the folder of the file is created first.
    /// </summary>
    public static string ConnectionString(string databasePath, bool readOnly = false, bool createDirectory = false)
    {
        var connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.GetFullPath(databasePath),
            Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
            ForeignKeys = true,
            Pooling = true,
        }.ToString();
        if (createDirectory)
        {
            EnsureDirectory(connectionString);
        }

        return connectionString;
    }

    /// <summary>Creates the folder that holds the connection string's database file.</summary>
    public static void EnsureDirectory(string connectionString)
    {
        var dataSource = new SqliteConnectionStringBuilder(connectionString).DataSource;
        var folder = Path.GetDirectoryName(Path.GetFullPath(dataSource));
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }
    }

    public static DbContextOptions<GarmeVanDbContext> Options(string connectionString)
    {
        var builder = new DbContextOptionsBuilder<GarmeVanDbContext>();
        Configure(builder, connectionString);
        return builder.Options;
    }

    /// <summary>SQLite on the given file; every connection EF opens gets the session setup.</summary>
    public static DbContextOptionsBuilder Configure(DbContextOptionsBuilder options, string connectionString)
    {
        return options
            .UseSqlite(connectionString)
            .AddInterceptors(SessionInterceptor.Instance);
    }

    /// <summary>
    /// SQLite on a connection the caller owns (opened through <see cref="OpenAsync"/>), so raw
    /// commands and EF share one connection and transaction.
    /// </summary>
    public static DbContextOptionsBuilder<GarmeVanDbContext> Configure(DbContextOptionsBuilder<GarmeVanDbContext> options, SqliteConnection connection)
    {
        return options
            .UseSqlite(connection)
            .AddInterceptors(SessionInterceptor.Instance);
    }

    /// <summary>An opened connection with the session setup applied.</summary>
    public static async Task<SqliteConnection> OpenAsync(string connectionString, CancellationToken ct)
    {
        var connection = new SqliteConnection(connectionString);
        try
        {
            await connection.OpenAsync(ct);
            Register(connection);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary><c>PRAGMA integrity_check</c>: "ok", or the problems it lists joined by "; ".</summary>
    public static async Task<string> IntegrityCheckAsync(SqliteConnection connection, CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA integrity_check;";
        var lines = new List<string>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            lines.Add(reader.GetString(0));
        }

        return lines.Count == 0 ? "integrity_check sonuç vermedi" : string.Join("; ", lines);
    }

    /// <summary>
    /// Copies the database into a new file with SQLite's online backup API, while other
    /// connections may keep writing. The copy is a single file (rollback journal, not WAL).
    /// </summary>
    public static async Task BackupToFileAsync(string sourceConnectionString, string destinationPath, CancellationToken ct)
    {
        if (File.Exists(destinationPath))
        {
            File.Delete(destinationPath);
        }

        await using var source = await OpenAsync(sourceConnectionString, ct);
        await using var destination = await OpenAsync(ConnectionString(destinationPath, createDirectory: true), ct);
        await Task.Run(() => source.BackupDatabase(destination), ct);

        await using var cmd = destination.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode = DELETE;";
        await cmd.ExecuteScalarAsync(ct);
    }

    /// <summary>
    /// Registers the ZV_CI collation and the folding <c>instr</c>/<c>like</c> functions, so
    /// EF's Contains/StartsWith and the unique indexes compare as <see cref="GeneralCiCollation"/>.
    /// </summary>
    private static void Register(SqliteConnection connection)
    {
        connection.CreateCollation(GeneralCiCollation.Name, GeneralCiCollation.Compare);
        connection.CreateFunction<string?, string?, int?>(
            "instr",
            (haystack, needle) => haystack is null || needle is null ? null : GeneralCiCollation.Instr(haystack, needle),
            isDeterministic: true);
        connection.CreateFunction<string?, string?, bool?>(
            "like",
            (pattern, value) => pattern is null || value is null ? null : GeneralCiCollation.Like(pattern, value),
            isDeterministic: true);
        connection.CreateFunction<string?, string?, string?, bool?>(
            "like",
            (pattern, value, escape) => pattern is null || value is null || escape is null
                ? null
                : GeneralCiCollation.Like(pattern, value, escape.Length == 1
                    ? escape[0]
                    : throw new ArgumentException("ESCAPE ifadesi tek karakter olmalıdır.")),
            isDeterministic: true);
    }

    /// <summary>Applies the session setup to every connection EF opens.</summary>
    private sealed class SessionInterceptor : DbConnectionInterceptor
    {
        public static readonly SessionInterceptor Instance = new();

        // A failed setup (a damaged file) closes the connection again, so a later open is not
        // taken as already open and healthy.
        public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
        {
            try
            {
                if (Prepare(connection) is { } cmd)
                {
                    using (cmd)
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch
            {
                connection.Close();
                throw;
            }
        }

        public override async Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
        {
            try
            {
                if (Prepare(connection) is { } cmd)
                {
                    await using (cmd)
                    {
                        await cmd.ExecuteNonQueryAsync(cancellationToken);
                    }
                }
            }
            catch
            {
                await connection.CloseAsync();
                throw;
            }
        }

        /// <summary>Registers the functions; returns the WAL pragma for writable files.</summary>
        private static SqliteCommand? Prepare(DbConnection connection)
        {
            var sqlite = (SqliteConnection)connection;
            Register(sqlite);
            var mode = new SqliteConnectionStringBuilder(sqlite.ConnectionString).Mode;
            if (mode == SqliteOpenMode.ReadOnly || mode == SqliteOpenMode.Memory)
            {
                return null;
            }

            var cmd = sqlite.CreateCommand();
            cmd.CommandText = "PRAGMA journal_mode = WAL;";
            return cmd;
        }
    }
}
