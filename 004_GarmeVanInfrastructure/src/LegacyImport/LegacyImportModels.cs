/*
 * Finds, decrypts and interprets an older PostgreSQL database configuration so its connection
 * details can be recovered. LegacyConfigStore tries each candidate file in each folder, decrypts
 * it with the DPAPI service, and passes the text to LegacyPostgresConfig.Parse. Parse only
 * proceeds when LooksLegacy accepts the text, then reads either a JSON object or an Npgsql
 * connection string, filling gaps with the Default constants. ConnectionString turns the parsed
 * record back into connection settings, and LegacyTable carries one table's columns and
 * materialized rows.
 */
using System.Text;
using System.Text.Json;
using Npgsql;

namespace GarmeVan.Infrastructure.LegacyImport;

/// <summary>
/// A decrypted pre-migration PostgreSQL database config (the original finder-era schema). Credentials
/// deliberately match the legacy schema (MaintenanceUsername when set, else RuntimeUsername).
/// </summary>
public sealed record LegacyPostgresConfig(
    string Host, int Port, string Database,
    string RuntimeUsername, string RuntimePassword,
    string? MaintenanceUsername, string? MaintenancePassword,
    string ServiceName, string BinPath, string DataPath)
{
    /// <summary>
    /// These defaults fill any value Parse cannot find, and DefaultPort doubles as the marker
    /// LooksLegacy uses to recognise older JSON.
    /// </summary>
    public const string DefaultServiceName = "GarmeVanPostgreSQL";
    public const int DefaultPort = 55432;
    public const string DefaultBinPath = @"C:\Program Files\GarmeVan\PostgreSQL\bin";
    public const string DefaultDataPath = @"C:\ProgramData\GarmeVan\PostgreSQLData";

    public const string ConfigFileName = "database.config.enc";
    public const string PreservedFileName = "database.config.postgresql-legacy.enc";

    /// <summary>
    /// True when <paramref name="decrypted"/> looks like the original finder-era config. Never throws.
    /// </summary>
    public static bool LooksLegacy(string? decrypted)
    {
        if (string.IsNullOrWhiteSpace(decrypted)) return false;
        var trimmed = decrypted.Trim();

        if (trimmed.StartsWith('{') && trimmed.EndsWith('}'))
        {
            try
            {
                using var doc = JsonDocument.Parse(trimmed);
                var root = doc.RootElement;
                // Either service key alone marks the JSON as legacy; otherwise Port must be a JSON
                // number equal to 55432 and DatabaseServiceName must be absent. For example
                // {"Port":55432} is legacy, while {"Port":"55432"} and
                // {"Port":55432,"DatabaseServiceName":"x"} are not.
                if (root.TryGetProperty("PostgreSqlServiceName", out _) ||
                    root.TryGetProperty("PostgreSqlBinPath", out _)) return true;
                return root.TryGetProperty("Port", out var p) && p.ValueKind == JsonValueKind.Number &&
                       p.TryGetInt32(out var port) && port == DefaultPort &&
                       !root.TryGetProperty("DatabaseServiceName", out _);
            }
            catch (JsonException)
            {
                // Brace-wrapped text that is not valid JSON is rejected here instead of falling
                // through to the connection-string test.
                return false;
            }
        }

        // Plain Npgsql connection string.
        return trimmed.Contains("Host=", StringComparison.OrdinalIgnoreCase) &&
               trimmed.Contains("Username=", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Parses a decrypted legacy config (JSON from database.config.enc or a raw Npgsql connection string).</summary>
    public static LegacyPostgresConfig? Parse(string? decrypted)
    {
        // LooksLegacy returns false for null or whitespace, so decrypted is non-null from here on.
        if (!LooksLegacy(decrypted)) return null;
        var trimmed = decrypted!.Trim();

        if (trimmed.StartsWith('{'))
        {
            using var doc = JsonDocument.Parse(trimmed);
            var root = doc.RootElement;
            // Port falls back to 55432 when the key is missing, not a number, or outside the int
            // range; S yields null for missing or non-string values so the ?? defaults below
            // apply.
            int Port() => root.TryGetProperty("Port", out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var p) ? p : DefaultPort;
            string? S(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

            return new LegacyPostgresConfig(
                Host: S("Host") ?? "127.0.0.1",
                Port: Port(),
                Database: S("Database") ?? "garmevan",
                RuntimeUsername: S("RuntimeUsername"),
                RuntimePassword: S("RuntimePassword"),
                MaintenanceUsername: S("MaintenanceUsername"),
                MaintenancePassword: S("MaintenancePassword"),
                ServiceName: S("PostgreSqlServiceName") ?? DefaultServiceName,
                BinPath: S("PostgreSqlBinPath") ?? DefaultBinPath,
                DataPath: S("PostgreSqlDataPath") ?? DefaultDataPath);
        }

        try
        {
            // The builder throws ArgumentException on malformed keyword text, which the catch
            // turns into null. A connection string cannot carry service, bin or data paths or
            // maintenance credentials, so those take defaults or null, and a port of 0 becomes
            // 55432.
            var b = new NpgsqlConnectionStringBuilder(trimmed);
            return new LegacyPostgresConfig(
                Host: b.Host ?? "127.0.0.1",
                Port: b.Port == 0 ? DefaultPort : b.Port,
                Database: b.Database ?? "garmevan",
                RuntimeUsername: b.Username,
                RuntimePassword: b.Password,
                MaintenanceUsername: null,
                MaintenancePassword: null,
                ServiceName: DefaultServiceName,
                BinPath: DefaultBinPath,
                DataPath: DefaultDataPath);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Connection string for the legacy database (no pooling, 10 s connect timeout, 120 s command timeout).</summary>
    public string ConnectionString()
    {
        // Maintenance credentials are used only as a complete pair; a maintenance name without a
        // password falls back to both runtime values rather than mixing them.
        var useMaint = !string.IsNullOrEmpty(MaintenanceUsername) && !string.IsNullOrEmpty(MaintenancePassword);
        var b = new NpgsqlConnectionStringBuilder
        {
            Host = Host,
            Port = Port,
            Database = Database,
            Username = useMaint ? MaintenanceUsername : RuntimeUsername,
            Password = useMaint ? MaintenancePassword : RuntimePassword,
            Pooling = false,
            Timeout = 10,
            CommandTimeout = 120
        };
        return b.ConnectionString;
    }
}

/// <summary>Reads the encrypted legacy database.config (DPAPI) the pre-migration installers wrote.</summary>
public sealed class LegacyConfigStore
{
    private readonly Security.DpapiEncryptionService _encryption;
    private readonly IReadOnlyList<string> _folders;

    public LegacyConfigStore(Security.DpapiEncryptionService encryption, IReadOnlyList<string>? folders = null)
    {
        _encryption = encryption;
        // A null folder list falls back to AppPaths.LegacyConfigFolders.
        _folders = folders ?? DefaultFolders();
    }

    public static IReadOnlyList<string> DefaultFolders() => Application.Common.AppPaths.LegacyConfigFolders;

    /// <summary>The legacy PG config from the first readable candidate (preserved copy first), or null.</summary>
    public LegacyPostgresConfig? Read()
    {
        // File name is the outer loop, so a preserved copy in any folder beats a live config in an
        // earlier folder. With folders A then B, where A holds database.config.enc and B holds the
        // preserved file, B's copy is returned.
        foreach (var fileName in new[] { LegacyPostgresConfig.PreservedFileName, LegacyPostgresConfig.ConfigFileName })
        foreach (var folder in _folders)
        {
            var path = Path.Combine(folder, fileName);
            var config = TryReadLegacy(path);
            if (config is not null) return config;
        }
        return null;
    }

    private LegacyPostgresConfig? TryReadLegacy(string path)
    {
        try
        {
            // A missing file, a decryption failure and a Parse result of null all come back as
            // null, so callers cannot tell them apart.
            if (!File.Exists(path)) return null;
            var decrypted = _encryption.Decrypt(File.ReadAllText(path));
            return LegacyPostgresConfig.Parse(decrypted);
        }
        catch (Exception)
        {
            // Undecryptable (another account/machine) or unreadable: treated as absent.
            return null;
        }
    }

    /// <summary>Copies database.config.enc to database.config.postgresql-legacy.enc once (backup only).</summary>
    public bool PreserveIfLegacy(string configFile)
    {
        // Returns false without copying when configFile is missing, cannot be decrypted, or does
        // not parse as legacy.
        if (TryReadLegacy(configFile) is null) return false;
        var preserved = Path.Combine(Path.GetDirectoryName(configFile)!, LegacyPostgresConfig.PreservedFileName);
        // An existing preserved copy is kept only if it still reads as legacy; a missing or
        // unreadable one is overwritten with the current file.
        if (File.Exists(preserved) && TryReadLegacy(preserved) is not null) return true; // already preserved
        File.Copy(configFile, preserved, overwrite: true);
        return true;
    }

    /// <summary>
    /// Only checks that the file exists, unlike Read, which also requires it to decrypt and parse.
    /// </summary>
    public bool HasPreservedCopy() => _folders.Any(f => File.Exists(Path.Combine(f, LegacyPostgresConfig.PreservedFileName)));
}

/// <summary>A snapshot of one legacy table ready to re-insert: source columns + materialized rows.</summary>
internal sealed record LegacyTable(string Name, List<string> Columns, List<object?[]> Rows, long SourceCount);
