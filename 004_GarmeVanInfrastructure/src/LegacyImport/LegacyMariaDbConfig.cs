/*
 * Holds the connection details of the earlier MariaDB-based installation, parsed from decrypted
 * config text in either JSON or connection-string form. Parse returns null for blank text, for
 * text that LegacyPostgresConfig.LooksLegacy accepts, for unrecognized text and for parse errors,
 * so callers read null as "no installation". ConnectionStrings yields one non-pooled connection
 * string per stored account, maintenance first, and ImportFromMariaDbAsync tries them in that
 * order. The properties are init-only wrappers over readonly fields, and Deconstruct mirrors the
 * constructor's parameter order.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace GarmeVan.Infrastructure.LegacyImport;

/// <summary>
/// Önceki sürümün (kendi MariaDB hizmetinde çalışan sürüm) bağlantı bilgisi; şifresi
/// çözülmüş içerik JSON ya da bağlantı dizgesi olarak okunur.
/// </summary>
public sealed record LegacyMariaDbConfig
{
    private readonly string _host;
    private readonly int _port;
    private readonly string _database;
    private readonly string _runtimeUsername;
    private readonly string _runtimePassword;
    private readonly string _maintenanceUsername;
    private readonly string _maintenancePassword;
    private readonly string _serviceName;

    public const string DefaultServiceName = "GarmeVanMariaDB";
    /// <summary>
    /// Used whenever the stored text gives no usable port.
    /// </summary>
    public const int DefaultPort = 3307;

    public LegacyMariaDbConfig(string Host, int Port, string Database, string RuntimeUsername, string RuntimePassword, string MaintenanceUsername, string MaintenancePassword, string ServiceName)
    {
        _host = Host;
        _port = Port;
        _database = Database;
        _runtimeUsername = RuntimeUsername;
        _runtimePassword = RuntimePassword;
        _maintenanceUsername = MaintenanceUsername;
        _maintenancePassword = MaintenancePassword;
        _serviceName = ServiceName;
    }


    public string Host
    {
        get => _host;
        init => _host = value;
    }

    public int Port
    {
        get => _port;
        init => _port = value;
    }

    public string Database
    {
        get => _database;
        init => _database = value;
    }

    public string RuntimeUsername
    {
        get => _runtimeUsername;
        init => _runtimeUsername = value;
    }

    public string RuntimePassword
    {
        get => _runtimePassword;
        init => _runtimePassword = value;
    }

    public string MaintenanceUsername
    {
        get => _maintenanceUsername;
        init => _maintenanceUsername = value;
    }

    public string MaintenancePassword
    {
        get => _maintenancePassword;
        init => _maintenancePassword = value;
    }

    public string ServiceName
    {
        get => _serviceName;
        init => _serviceName = value;
    }

    /// <summary>Şifresi çözülmüş dosya içeriğinden okur; eski biçimi ya da bozuk veriyi yok sayar.</summary>
    public static LegacyMariaDbConfig? Parse(string decrypted)
    {
        // Text that LegacyPostgresConfig.LooksLegacy accepts is rejected here, so the PostgreSQL
        // format is never read as MariaDB.
        if (string.IsNullOrWhiteSpace(decrypted) || LegacyPostgresConfig.LooksLegacy(decrypted)) return null;
        var text = decrypted.Trim();
        try
        {
            // JSON is recognized only by the surrounding braces after trimming.
            if (text.StartsWith('{') && text.EndsWith('}'))
            {
                using var root = JsonDocument.Parse(text);
                var r = root.RootElement;
                // Only a JSON number that fits in Int32 counts. A missing port, a string "3307" or
                // an out-of-range number all fall back to DefaultPort.
                int Port = r.TryGetProperty("Port", out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n) ? n : DefaultPort;
                // Properties that are present but not strings are treated as missing.
                string? Get(string name) => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                return new LegacyMariaDbConfig(
                    Get("Host") ?? "127.0.0.1", Port,
                    Get("Database") ?? "garmevan",
                    Get("RuntimeUsername"), Get("RuntimePassword"),
                    Get("MaintenanceUsername"), Get("MaintenancePassword"),
                    Get("DatabaseServiceName") ?? DefaultServiceName);
            }
            // Bazı sürümlerde çözülmüş içerik ADO.NET dizgesi olarak da yazıldı.
            if (!text.Contains("Server=", StringComparison.OrdinalIgnoreCase)) return null;
            // Connection-string keywords are interpreted by the MySQL client builder.
            var b = new MySql.Data.MySqlClient.MySqlConnectionStringBuilder(text);
            var hasPort = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = text }.ContainsKey("Port");
            // The connection-string form carries only one account, stored as the runtime account,
            // and always gets the default service name.
            return new LegacyMariaDbConfig(b.Server ?? "127.0.0.1",
                b.Port == 0 || !hasPort ? DefaultPort : (int)b.Port, b.Database ?? "garmevan", b.UserID, b.Password,
                null, null, DefaultServiceName);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or ArgumentException or FormatException)
        {
            // Malformed JSON or an invalid connection string yields null instead of throwing.
            return null;
        }
    }

    /// <summary>
    /// Önce bakım hesabı, sonra çalışma zamanı hesabı için bağlantı dizgeleri. Bağlantı
    /// havuzu kapalı: tek seferlik bağlantılar havuzda kalmasın.
    /// </summary>
    public IEnumerable<string> ConnectionStrings()
    {
        // Maintenance comes first, so ImportFromMariaDbAsync tries it before the runtime account.
        foreach (var (user, pass) in new[] { (MaintenanceUsername, MaintenancePassword), (RuntimeUsername, RuntimePassword) })
        {
            if (string.IsNullOrEmpty(user)) continue; // Hesap kaydedilmemişse atlanır.
            // Uses utf8mb4, a 5-second connect timeout and a 120-second command timeout; a null
            // password becomes empty.
            var b = new MySql.Data.MySqlClient.MySqlConnectionStringBuilder
            {
                Server = Host, Port = (uint)Port, Database = Database,
                UserID = user, Password = pass ?? string.Empty, CharacterSet = "utf8mb4",
                Pooling = false, ConnectionTimeout = 5, DefaultCommandTimeout = 120
            };
            yield return b.ConnectionString;
        }
    }
    /// <summary>
    /// Output parameters follow the constructor's positional order.
    /// </summary>
    public void Deconstruct(out string Host, out int Port, out string Database, out string RuntimeUsername, out string RuntimePassword, out string MaintenanceUsername, out string MaintenancePassword, out string ServiceName)
    {
        Host = this.Host;
        Port = this.Port;
        Database = this.Database;
        RuntimeUsername = this.RuntimeUsername;
        RuntimePassword = this.RuntimePassword;
        MaintenanceUsername = this.MaintenanceUsername;
        MaintenancePassword = this.MaintenancePassword;
        ServiceName = this.ServiceName;
    }
}
