/*
 * Runs a throwaway PostgreSQL server for reading a dump. StartAsync creates a unique work
 * directory, runs initdb with the superuser password supplied through a temporary file, appends
 * network and durability settings, replaces pg_hba with a single loopback password rule, and
 * starts the server. As superuser it then creates the import role and a database owned by that
 * role. RestoreAsync lists the archive, keeps only the public-schema entries that FilterList
 * allows, and runs pg_restore as the import role, after which callers read the data through
 * ImportConnectionString. DisposeAsync stops the server only if it was started, then deletes the
 * work directory with retries.
 */
using System.Data.Common;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Npgsql;
using Serilog;

namespace GarmeVan.Infrastructure.LegacyImport;

/// <summary>
/// Yedeği içe aktarmak için kullanılan geçici PostgreSQL kümesi: yalnızca 127.0.0.1'de dinler, rastgele parolalı
/// bir süper kullanıcı ve sıradan bir içe aktarma rolüyle (zv_import) "zv_legacy" veritabanını açar. Yedek, izin
/// verilen girdi türlerine süzülmüş bir liste dosyasıyla pg_restore'a verilir. Kapatılınca sunucu durdurulur ve
/// geçici dizin silinir.
/// </summary>
public sealed class TemporaryPostgresCluster : IAsyncDisposable
{
    /// <summary>
    /// pg_restore listesinden yüklenecek girdi türleri (yalnızca public şemasındakiler).
    /// </summary>
    public static readonly string[] AllowedEntryTypes =
    [
        "TABLE DATA", "TABLE", "FK CONSTRAINT", "CONSTRAINT", "INDEX",
        "SEQUENCE SET", "SEQUENCE OWNED BY", "SEQUENCE", "DEFAULT",
    ];

    /// <summary>
    /// Fixed names are safe to reuse here because each instance has its own data directory and
    /// port.
    /// </summary>
    public const string DatabaseName = "zv_legacy";

    private const string SuperUser = "zv_super";
    private const string ImportRole = "zv_import";

    private readonly string _binDir;
    private readonly string _root;
    private readonly string _dataDir;
    private readonly string _superPassword;
    private readonly string _importPassword;
    /// <summary>
    /// Set only once pg_ctl start has succeeded; DisposeAsync reads it to decide whether a stop is
    /// needed.
    /// </summary>
    private bool _started;

    private TemporaryPostgresCluster(string binDir, string root, int port)
    {
        _binDir = binDir;
        _root = root;
        _dataDir = Path.Combine(root, "data");
        Port = port;
        // Two fresh random passwords per instance, one for the superuser and one for the import
        // role.
        _superPassword = RandomSecret();
        _importPassword = RandomSecret();
    }

    public int Port { get; }

    /// <summary>Liste süzülürken atlanan girdi türleri.</summary>
    public IReadOnlyList<string> SkippedEntryTypes { get; private set; } = [];

    /// <summary>
    /// With pooling off, closing a connection really closes it, so nothing stays attached to a
    /// server that DisposeAsync stops; connections time out after 15 s and commands after 300 s.
    /// </summary>
    public string ImportConnectionString => new NpgsqlConnectionStringBuilder
    {
        Host = "127.0.0.1",
        Port = Port,
        Database = DatabaseName,
        Username = ImportRole,
        Password = _importPassword,
        Pooling = false,
        Timeout = 15,
        CommandTimeout = 300,
    }.ConnectionString;

    /// <summary>
    /// Connects to the default postgres database; used only during InitAndStartAsync to create the
    /// role and database.
    /// </summary>
    private string SuperConnectionString => new NpgsqlConnectionStringBuilder
    {
        Host = "127.0.0.1",
        Port = Port,
        Database = "postgres",
        Username = SuperUser,
        Password = _superPassword,
        Pooling = false,
        Timeout = 15,
    }.ConnectionString;

    public static async Task<TemporaryPostgresCluster> StartAsync(
        string binDir,
        string? workRoot = null,
        int? port = null,
        CancellationToken ct = default)
    {
        string parent = workRoot ?? Path.GetTempPath();
        // The directory name is zv-legacy- followed by the first 8 hex characters of a new GUID,
        // for example zv-legacy-3f2a9c1b.
        string root = Path.Combine(parent, "zv-legacy-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(root);

        var cluster = new TemporaryPostgresCluster(binDir, root, port ?? FreePort());
        try
        {
            await cluster.InitAndStartAsync(ct);
            return cluster;
        }
        catch
        {
            // A failure at any step disposes the instance, which stops the server if it started
            // and removes the directory, and then the original exception is rethrown.
            await cluster.DisposeAsync();
            throw;
        }
    }

    private async Task InitAndStartAsync(CancellationToken ct)
    {
        string pwFile = Path.Combine(_root, "pw.txt");
        // Parola süreçlerin komut satırında görünmesin diye dosya üzerinden verilir; hemen silinir.
        await File.WriteAllTextAsync(pwFile, _superPassword, ct);
        try
        {
            // initdb sets scram-sha-256 authentication, UTF8 encoding and no locale, with the
            // superuser password read from pwFile.
            ProcessRunner.Result init = await ProcessRunner.RunAsync(
                Path.Combine(_binDir, "initdb.exe"),
                ["-D", _dataDir, "-U", SuperUser, "-A", "scram-sha-256", "--pwfile=" + pwFile, "-E", "UTF8", "--no-locale", "--no-instructions"],
                null,
                TimeSpan.FromMinutes(3),
                ct);

            if (init.ExitCode != 0)
            {
                throw new InvalidOperationException($"Geçici PostgreSQL kümesi oluşturulamadı (initdb {init.ExitCode}): {FirstLine(init.StdErr)}");
            }
        }
        finally
        {
            // The password file is deleted even when initdb fails or times out.
            File.Delete(pwFile);
        }

        // These lines are appended, so they override any earlier values in postgresql.conf.
        // Turning off fsync and full_page_writes gives up crash safety, and the whole directory is
        // deleted on dispose anyway.
        await File.AppendAllTextAsync(
            Path.Combine(_dataDir, "postgresql.conf"),
            $"\nlisten_addresses = '127.0.0.1'\nport = {Port}\ntimezone = 'UTC'\nfsync = off\nfull_page_writes = off\nmax_connections = 20\n",
            ct);

        await File.WriteAllTextAsync(
            Path.Combine(_dataDir, "pg_hba.conf"),
            "host all all 127.0.0.1/32 scram-sha-256\n",
            ct);

        // -w waits up to 120 s for startup; output is not redirected, so a failure reports only
        // the exit code and the details go to server.log in the work directory.
        ProcessRunner.Result start = await ProcessRunner.RunAsync(
            Path.Combine(_binDir, "pg_ctl.exe"),
            ["-D", _dataDir, "-l", Path.Combine(_root, "server.log"), "-w", "-t", "120", "start"],
            null,
            TimeSpan.FromMinutes(3),
            ct,
            redirect: false);

        if (start.ExitCode != 0)
        {
            throw new InvalidOperationException($"Geçici PostgreSQL kümesi başlatılamadı (pg_ctl {start.ExitCode}).");
        }

        // From this point on, DisposeAsync will also stop the server.
        _started = true;

        await using var conn = new NpgsqlConnection(SuperConnectionString);
        await conn.OpenAsync(ct);

        // The role can log in but cannot act as superuser or create databases or roles; single
        // quotes in the password are doubled for the SQL literal.
        await using (DbCommand cmd = new NpgsqlCommand($"CREATE ROLE {ImportRole} LOGIN NOSUPERUSER NOCREATEDB NOCREATEROLE PASSWORD '{_importPassword.Replace("'", "''")}'", conn))
        {
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // template0 lets the database be created with UTF8 encoding independently of template1,
        // and making the import role the owner lets the restore create objects in it.
        await using (DbCommand cmd = new NpgsqlCommand($"CREATE DATABASE {DatabaseName} OWNER {ImportRole} ENCODING 'UTF8' TEMPLATE template0", conn))
        {
            await cmd.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Yedeği geçici veritabanına açar. Girdiler önce listelenir, izin verilen türler dışındakiler atlanır ve
    /// süzülmüş liste dosyasıyla pg_restore çalıştırılır.
    /// </summary>
    public async Task RestoreAsync(string dumpFile, CancellationToken ct = default)
    {
        string pgRestore = Path.Combine(_binDir, "pg_restore.exe");

        // This first pass only prints the archive's table of contents, which FilterList then
        // filters.
        ProcessRunner.Result list = await ProcessRunner.RunAsync(
            pgRestore,
            ["-l", dumpFile],
            null,
            TimeSpan.FromMinutes(2),
            ct);

        if (list.ExitCode != 0)
        {
            throw new InvalidOperationException(
                $"Yedek dosyası okunamadı (pg_restore {list.ExitCode}): {FirstLine(list.StdErr)} Bu bilgisayardaki PostgreSQL araçları yedekten eski olabilir; PostgreSQL 15 ya da daha yeni araçlarla yeniden deneyin.");
        }

        (List<string> lines, List<string> skipped) = FilterList(list.StdOut);
        // Exposed so callers can report which entry types were dropped.
        SkippedEntryTypes = skipped;

        string listFile = Path.Combine(_root, "restore.list");
        // The list file lives in the work directory and is deleted along with it.
        await File.WriteAllLinesAsync(listFile, lines, ct);

        // The import password reaches pg_restore through PGPASSWORD instead of the command line.
        var env = new Dictionary<string, string> { ["PGPASSWORD"] = _importPassword };
        // --no-owner and --no-acl drop ownership and grants from the dump so that restored objects
        // belong to the import role, and --exit-on-error stops at the first failing entry with a
        // non-zero exit.
        ProcessRunner.Result restore = await ProcessRunner.RunAsync(
            pgRestore,
            [
                "-h", "127.0.0.1", "-p", Port.ToString(CultureInfo.InvariantCulture),
                "-U", ImportRole, "-d", DatabaseName,
                "--no-owner", "--no-acl", "--exit-on-error",
                "-L", listFile,
                dumpFile,
            ],
            env,
            TimeSpan.FromMinutes(10),
            ct);

        if (restore.ExitCode != 0)
        {
            throw new InvalidOperationException($"Yedek geçici veritabanına açılamadı (pg_restore {restore.ExitCode}): {FirstLine(restore.StdErr)}");
        }
    }

    /// <summary>Liste satırlarını izin verilen türlerle süzer: (yüklenenler, atlananlar).</summary>
    public static (List<string> Load, List<string> Skipped) FilterList(string listing)
    {
        // Worked example: "1234; 2200 16443 TABLE DATA public customers veresiye" becomes, after
        // the first ';', "2200 16443 TABLE DATA public customers veresiye"; a three-way split
        // leaves "TABLE DATA public customers veresiye", which matches "TABLE DATA " and then
        // "TABLE DATA public ", so the line is kept.
        List<string> lines = [];
        List<string> skipped = [];
        foreach (string raw in listing.Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            // Blank lines and ';' comment lines are dropped entirely and are recorded in neither
            // list.
            if (line.Length == 0 || line.StartsWith(';'))
            {
                continue;
            }

            // "1234; 2200 16443 TABLE DATA public customers veresiye"
            int idEnd = line.IndexOf(';');
            string desc = idEnd >= 0 ? line[(idEnd + 1)..].Trim() : line;
            string[] parts = desc.Split(' ', 3);
            string descAndMore = parts.Length == 3 ? parts[2] : string.Empty;

            // Array order matters: TABLE DATA is listed before TABLE, otherwise "TABLE DATA public
            // ..." would match TABLE, fail the "TABLE public " check and be skipped; the SEQUENCE
            // SET and SEQUENCE OWNED BY entries come before SEQUENCE for the same reason.
            string? allowed = AllowedEntryTypes.FirstOrDefault(t => descAndMore.StartsWith(t + " ", StringComparison.Ordinal));
            if (allowed is not null && descAndMore.StartsWith(allowed + " public ", StringComparison.Ordinal))
            {
                lines.Add(line);
            }
            else
            {
                // Only the first word of the type is recorded, so an allowed type in another
                // schema, such as TABLE DATA outside public, is listed as TABLE.
                skipped.Add(descAndMore.Split(' ').FirstOrDefault() ?? "?");
            }
        }

        return (lines, skipped);
    }

    public async ValueTask DisposeAsync()
    {
        // The stop uses fast mode and waits for shutdown; CancellationToken.None lets cleanup run
        // even after the caller has cancelled.
        if (_started)
        {
            try
            {
                await ProcessRunner.RunAsync(
                    Path.Combine(_binDir, "pg_ctl.exe"),
                    ["-D", _dataDir, "-m", "fast", "-w", "stop"],
                    null,
                    TimeSpan.FromMinutes(2),
                    CancellationToken.None,
                    redirect: false);
            }
            catch (Exception ex)
            {
                // A failed stop is logged, not thrown, so deleting the directory is still
                // attempted.
                Log.Warning(ex, "Geçici PostgreSQL kümesi durdurulamadı.");
            }

            _started = false;
        }

        // Silme bazen sunucu düşer düşmez kilitli dosya yüzünden başarısız olur; birkaç kez dene.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                if (Directory.Exists(_root))
                {
                    Directory.Delete(_root, recursive: true);
                }

                break;
            }
            catch (IOException)
            {
                // At most five attempts with 500 ms pauses; if all fail, the loop ends quietly and
                // the directory is left behind.
                await Task.Delay(500);
            }
            catch (UnauthorizedAccessException)
            {
                await Task.Delay(500);
            }
        }
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port, and the listener is stopped so the server
        // can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string RandomSecret()
    {
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        byte[] bytes = RandomNumberGenerator.GetBytes(32);
        // Each of the 32 random bytes picks one of 62 letters and digits, so the secret has 32
        // characters and no quotes or spaces.
        return new string(bytes.Select(b => chars[b % chars.Length]).ToArray());
    }

    /// <summary>
    /// Returns the first non-blank trimmed line of the text, or an empty string if there is none.
    /// </summary>
    private static string FirstLine(string text)
        => text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? string.Empty;
}
