/*
 * Runs the legacy import against real PostgreSQL and MariaDB servers started on loopback by a
 * shared fixture. Both servers are loaded with the same three customers and five account entries,
 * so one assertion helper checks every import path. LegacyServers starts both servers in parallel
 * in InitializeAsync, writing wrapper scripts and the environment variable the importer reads, and
 * stops them in DisposeAsync; the tests in its collection share it and run one at a time. Each
 * import goes into a brand-new SQLite target, from a live server, a pg_dump archive or a plain or
 * gzipped mysqldump file. Other tests cover a source without the legacy tables, an unreachable
 * MariaDB server, a remembered skip and the startup steps on a fresh data root.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using MySql.Data.MySqlClient;
using Npgsql;
using GarmeVan.Application.Common;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Constants;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.LegacyImport;
using GarmeVan.Infrastructure.Persistence;
using GarmeVan.Infrastructure.Security;
using GarmeVan.Infrastructure.Services;

namespace GarmeVan.Tests.LegacyImport;

/// <summary>
/// The legacy servers, started on loopback for the legacy-import tests and stopped after them: a
/// PostgreSQL 15 cluster holding a 1.0.x database, and a MariaDB server holding a 1.1.9–1.2.2
/// database. ZV_PG_BIN points at wrapper scripts carrying the Windows tool names that
/// TemporaryPostgresCluster runs; they run this machine's PostgreSQL 15 tools, initdb and pg_ctl as
/// the postgres user (both refuse root).
/// </summary>
public sealed class LegacyServers : IAsyncLifetime
{
    /// <summary>
    /// Where this machine's PostgreSQL tools live; the wrappers and the pg_dump call in the tests
    /// run binaries from here.
    /// </summary>
    public const string PgBin = "/usr/lib/postgresql/15/bin";

    /// <summary>
    /// A per-run temporary folder, named from eight characters of a new GUID, holding the data
    /// directories, sockets, logs, wrapper scripts and dump files; DisposeAsync deletes it.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "garmevan-legacy-" + Guid.NewGuid().ToString("N")[..8]);
    /// <summary>
    /// Both ports are picked once, when the fixture is built, and every connection and config
    /// reuses them.
    /// </summary>
    public int PgPort { get; } = FreePort();
    public int MariaPort { get; } = FreePort();
    /// <summary>
    /// Pooling is off, so closing a connection also closes it on the server.
    /// </summary>
    public string PgCs(string db = "garmevan") => $"Host=127.0.0.1;Port={PgPort};Username=postgres;Database={db};Pooling=false";
    /// <summary>
    /// The MariaDB socket that the admin, client and dump tools use to connect as root.
    /// </summary>
    public string MariaSocket => Path.Combine(Root, "my.sock");
    private string PgData => Path.Combine(Root, "pg");
    private Process? _mariadb;

    /// <summary>
    /// The names hold an apostrophe, a backslash, double quotes and Turkish letters, and
    /// AssertImportedAsync compares them exactly, so they must survive every import path unchanged.
    /// Opening type 1 adds 100 and type 2 subtracts 40 in the balances below.
    /// </summary>
    public static readonly (Guid Id, string Name, decimal Opening, int OpeningType)[] Customers =
    [
        (Guid.NewGuid(), "Ayşe O'Brien \\ Çelik", 100m, 1),
        (Guid.NewGuid(), "Mehmet Yılmaz", 0m, 0),
        (Guid.NewGuid(), "Zeynep \"Kaya\"", 40m, 2),
    ];

    /// <summary>Balances: 100 + 50.25 − 30 = 120.25; 200 (the cancelled 999 is left out); −40 (the deleted 15 is left out).</summary>
    public static readonly (Guid Id, int Customer, int Type, decimal Amount, bool Cash, int Status, bool Deleted)[] Entries =
    [
        (Guid.NewGuid(), 0, 1, 50.25m, false, 1, false),
        (Guid.NewGuid(), 0, 2, 30m, true, 1, false),
        (Guid.NewGuid(), 1, 1, 200m, false, 1, false),
        (Guid.NewGuid(), 1, 1, 999m, false, 2, false),
        (Guid.NewGuid(), 2, 1, 15m, false, 1, true),
    ];

    /// <summary>
    /// One fixed UTC instant with a millisecond part, used for every date and timestamp column on
    /// both servers.
    /// </summary>
    private static readonly DateTime At = new(2024, 3, 4, 5, 6, 7, 123, DateTimeKind.Utc);

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Path.Combine(Root, "bin"));
        // initdb and pg_ctl refuse to run as root, so Root is handed to the postgres user that the
        // wrappers switch to.
        Run("chown", "postgres", Root);
        // The loop keeps the previous argument in p; when that was -D, the parent of the data
        // directory is given to postgres before initdb runs as that user.
        Wrapper("initdb.exe", $"for a; do [ \"$p\" = -D ] && chown -R postgres \"$(dirname \"$a\")\"; p=\"$a\"; done\nexec runuser -u postgres -- {PgBin}/initdb \"$@\"");
        // -k places PostgreSQL's Unix socket in Root.
        Wrapper("pg_ctl.exe", $"exec runuser -u postgres -- {PgBin}/pg_ctl -o \"-k {Root}\" \"$@\"");
        // pg_restore needs no user switch and runs as the test process.
        Wrapper("pg_restore.exe", $"exec {PgBin}/pg_restore \"$@\"");
        // The importer finds the wrappers through this variable, which is set before either server
        // starts.
        Environment.SetEnvironmentVariable("ZV_PG_BIN", Path.Combine(Root, "bin"));
        // The two servers do not depend on each other, so they start in parallel on thread-pool
        // threads.
        await Task.WhenAll(Task.Run(StartPostgresAsync), Task.Run(StartMariaDbAsync));
    }

    private async Task StartPostgresAsync()
    {
        // Trust authentication lets a connection in whatever password it gives, so the configs in
        // the tests can carry a dummy one.
        Run(Exe("initdb.exe"), "-D", PgData, "-U", "postgres", "-A", "trust", "-E", "UTF8", "--no-locale");
        // -w makes pg_ctl wait until the server accepts connections, so the connection below can
        // open at once.
        Run(Exe("pg_ctl.exe"), "-D", PgData, "-l", Path.Combine(Root, "pg.log"), "-o", $"-p {PgPort} -c listen_addresses=127.0.0.1", "-w", "start");
        await using (var c = new NpgsqlConnection(PgCs("postgres")))
        {
            await c.OpenAsync();
            // The database is created from the postgres maintenance database that initdb makes.
            await new NpgsqlCommand("CREATE DATABASE garmevan", c).ExecuteNonQueryAsync();
        }
        await using var db = new NpgsqlConnection(PgCs());
        await db.OpenAsync();
        // These tables use IsDeleted as a flag and an integer PaymentMethod; the MariaDB tables
        // below use a RowStatus column instead.
        await new NpgsqlCommand("""
            CREATE TABLE "Customers" ("Id" uuid PRIMARY KEY, "CustomerCode" varchar(50) NOT NULL, "FullName" varchar(200) NOT NULL,
              "Phone" varchar(30), "OpeningBalance" numeric(18,2) NOT NULL, "OpeningBalanceType" integer NOT NULL,
              "IsActive" boolean NOT NULL, "CreatedAt" timestamptz NOT NULL, "UpdatedAt" timestamptz, "IsDeleted" boolean NOT NULL);
            CREATE TABLE "AccountTransactions" ("Id" uuid PRIMARY KEY, "CustomerId" uuid NOT NULL REFERENCES "Customers",
              "TransactionNumber" varchar(50) NOT NULL, "TransactionType" integer NOT NULL, "TransactionDate" timestamptz NOT NULL,
              "Amount" numeric(18,2) NOT NULL, "Description" varchar(500) NOT NULL, "PaymentMethod" integer, "Status" integer NOT NULL,
              "CreatedAt" timestamptz NOT NULL, "IsDeleted" boolean NOT NULL);
            """, db).ExecuteNonQueryAsync();
        // Customer codes are M plus the zero-padded index, so the third customer is M000002; @p5
        // fills both CreatedAt and UpdatedAt with At.
        foreach (var (c, i) in Customers.Select((c, i) => (c, i)))
            await Exec(new NpgsqlCommand("INSERT INTO \"Customers\" VALUES (@p0,@p1,@p2,NULL,@p3,@p4,true,@p5,@p5,false)", db),
                c.Id, $"M{i:000000}", c.Name, c.Opening, c.OpeningType, At);
        // Parameters follow the column order: Description is empty, a cash entry stores 1 as
        // PaymentMethod and others NULL, and @p4 is reused for CreatedAt.
        foreach (var (e, i) in Entries.Select((e, i) => (e, i)))
            await Exec(new NpgsqlCommand("INSERT INTO \"AccountTransactions\" VALUES (@p0,@p1,@p2,@p3,@p4,@p5,'',@p6,@p7,@p4,@p8)", db),
                e.Id, Customers[e.Customer].Id, $"T-{i}", e.Type, At, e.Amount, e.Cash ? 1 : null, e.Status, e.Deleted);
    }

    private async Task StartMariaDbAsync()
    {
        var data = Path.Combine(Root, "my");
        // --no-defaults keeps option files on the machine from changing the new data directory or
        // the server below.
        Run("mariadb-install-db", "--no-defaults", "--datadir=" + data, "--user=root", "--auth-root-authentication-method=normal", "--skip-test-db");
        // mariadbd runs as a child process kept in _mariadb, so DisposeAsync can shut it down or
        // kill it.
        var psi = new ProcessStartInfo("mariadbd") { UseShellExecute = false };
        foreach (var a in new[] { "--no-defaults", "--datadir=" + data, "--port=" + MariaPort, "--socket=" + MariaSocket, "--bind-address=127.0.0.1",
                     "--skip-name-resolve", "--user=root", "--pid-file=" + Path.Combine(Root, "my.pid"), "--log-error=" + Path.Combine(Root, "my.err") })
            psi.ArgumentList.Add(a);
        _mariadb = Process.Start(psi)!;
        // Polls with mariadb-admin ping every 500 ms. Run throws InvalidOperationException on a
        // non-zero exit. The first catch retries while tries is below 120 and the server is still
        // running, about a minute in all; after that, the failure is rethrown with the server's
        // error log.
        for (var tries = 0; ; tries++)
        {
            try { Run("mariadb-admin", "--no-defaults", "--socket=" + MariaSocket, "-u", "root", "ping"); break; }
            catch (InvalidOperationException) when (tries < 120 && !_mariadb.HasExited) { await Task.Delay(500); }
            catch (InvalidOperationException ex) { throw new InvalidOperationException("MariaDB did not start: " + File.ReadAllText(Path.Combine(Root, "my.err")), ex); }
        }
        // Over the socket as root, this creates the database, a TCP account zv for the importer,
        // and tables that mark deletion by RowStatus and hold the payment method as a char(36) id.
        Run("mariadb", "--no-defaults", "--socket=" + MariaSocket, "-u", "root", "-e", """
            CREATE DATABASE garmevan CHARACTER SET utf8mb4;
            CREATE USER 'zv'@'127.0.0.1' IDENTIFIED BY 'zv-pass';
            GRANT ALL ON garmevan.* TO 'zv'@'127.0.0.1';
            USE garmevan;
            CREATE TABLE `Customers` (`Id` char(36) NOT NULL PRIMARY KEY, `CustomerCode` varchar(50) NOT NULL, `FullName` varchar(200) NOT NULL,
              `Phone` varchar(30) NULL, `OpeningBalance` decimal(18,2) NOT NULL, `OpeningBalanceType` int NOT NULL, `IsActive` tinyint(1) NOT NULL,
              `RowStatus` int NOT NULL, `SyncDirty` tinyint(1) NOT NULL, `CreatedAt` datetime(6) NOT NULL, `Modified` datetime(6) NULL);
            CREATE TABLE `AccountTransactions` (`Id` char(36) NOT NULL PRIMARY KEY, `CustomerId` char(36) NOT NULL, `TransactionNumber` varchar(50) NOT NULL,
              `TransactionType` int NOT NULL, `TransactionDate` datetime(6) NOT NULL, `Amount` decimal(18,2) NOT NULL, `Description` varchar(500) NOT NULL,
              `PaymentMethodId` char(36) NULL, `Status` int NOT NULL, `RowStatus` int NOT NULL, `CreatedAt` datetime(6) NOT NULL);
            """);
        // Rows are inserted over TCP as zv, the same account the MariaDB configs in the tests use.
        await using var db = new MySqlConnection($"Server=127.0.0.1;Port={MariaPort};Uid=zv;Pwd=zv-pass;Database=garmevan;CharacterSet=utf8mb4;Pooling=false");
        await db.OpenAsync();
        // Guids are stored in string form to fit char(36); every customer gets RowStatus 1,
        // SyncDirty 0 and a NULL Modified.
        foreach (var (c, i) in Customers.Select((c, i) => (c, i)))
            await Exec(new MySqlCommand("INSERT INTO `Customers` VALUES (@p0,@p1,@p2,NULL,@p3,@p4,1,1,0,@p5,NULL)", db),
                c.Id.ToString(), $"M{i:000000}", c.Name, c.Opening, c.OpeningType, At);
        // A deleted entry gets RowStatus 0 and the others 1, and a cash entry points at the seeded
        // cash payment method id. The import must carry both onto the target's RowStatus and
        // PaymentMethodId.
        foreach (var (e, i) in Entries.Select((e, i) => (e, i)))
            await Exec(new MySqlCommand("INSERT INTO `AccountTransactions` VALUES (@p0,@p1,@p2,@p3,@p4,@p5,'',@p6,@p7,@p8,@p4)", db),
                e.Id.ToString(), Customers[e.Customer].Id.ToString(), $"T-{i}", e.Type, At, e.Amount,
                e.Cash ? PaymentMethodSeedIds.Cash.ToString() : null, e.Status, e.Deleted ? 0 : 1);
    }

    /// <summary>
    /// Each stop step is tried and its error collected, so one server failing to stop does not keep
    /// the other running. MariaDB gets 30 seconds to exit after shutdown before it is killed. Root
    /// is then removed, and any errors come back as one AggregateException.
    /// </summary>
    public Task DisposeAsync()
    {
        var errors = new List<Exception>();
        try { Run(Exe("pg_ctl.exe"), "-D", PgData, "-m", "fast", "-w", "stop"); } catch (Exception ex) { errors.Add(ex); }
        if (_mariadb is { HasExited: false })
        {
            try { Run("mariadb-admin", "--no-defaults", "--socket=" + MariaSocket, "-u", "root", "shutdown"); } catch (Exception ex) { errors.Add(ex); }
            if (!_mariadb.WaitForExit(30_000)) _mariadb.Kill();
        }
        Directory.Delete(Root, recursive: true);
        return errors.Count > 0 ? Task.FromException(new AggregateException(errors)) : Task.CompletedTask;
    }

    private static async Task Exec(System.Data.Common.DbCommand cmd, params object?[] values)
    {
        await using (cmd)
        {
            for (var i = 0; i < values.Length; i++)
            {
                var p = cmd.CreateParameter();
                p.ParameterName = "@p" + i;
                p.Value = values[i] ?? DBNull.Value;
                cmd.Parameters.Add(p);
            }
            await cmd.ExecuteNonQueryAsync();
        }
    }

    private string Exe(string name) => Path.Combine(Root, "bin", name);

    /// <summary>
    /// Each script changes to / before running its tool, and is made executable with mode 755
    /// (owner rwx, others r-x).
    /// </summary>
    private void Wrapper(string name, string body)
    {
        File.WriteAllText(Exe(name), "#!/bin/sh\ncd /\n" + body + "\n");
        File.SetUnixFileMode(Exe(name), (UnixFileMode)0b111_101_101);
    }

    /// <summary>
    /// Standard error is read asynchronously while standard output is read to the end, so a full
    /// pipe on either stream cannot stall the child. A non-zero exit becomes an
    /// InvalidOperationException carrying both outputs, which the MariaDB ping loop catches.
    /// </summary>
    public static void Run(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var stderr = p.StandardError.ReadToEndAsync();
        var stdout = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{exe} {string.Join(' ', args)} → {p.ExitCode}: {stderr.Result}{stdout}");
    }

    /// <summary>
    /// Binding port 0 on loopback makes the OS pick a free port, which is read and then released
    /// for the caller. The migration test also uses it as a port where nothing listens.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>Run alone: the import takes the process-wide backup/restore lock.</summary>
[CollectionDefinition(nameof(LegacyServers), DisableParallelization = true)]
public sealed class LegacyServersCollection : ICollectionFixture<LegacyServers>;

[Collection(nameof(LegacyServers))]
public sealed class LegacyImportTests(LegacyServers servers)
{
    /// <summary>
    /// One encryption service both writes the config files and is handed to the config stores that
    /// read them.
    /// </summary>
    private static readonly DpapiEncryptionService Enc = new();

    /// <summary>
    /// A fresh folder per target, so each import starts from an empty database.
    /// </summary>
    private static DbConnectionStringProvider NewTarget() =>
        new(Path.Combine(TestDb.RunRoot, "legacy-target-" + Guid.NewGuid().ToString("N"), "veresiye.db"));

    /// <summary>A config folder holding database.config.enc, protected as the old versions wrote it.</summary>
    private static string ConfigFolder(string json)
    {
        var dir = Path.Combine(TestDb.RunRoot, "legacy-config-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, LegacyPostgresConfig.ConfigFileName), Enc.Encrypt(json));
        return dir;
    }

    /// <summary>
    /// The maintenance account named here does not exist on the server; only zv does. These imports
    /// therefore succeed only through the runtime credentials.
    /// </summary>
    private static string MariaConfig(int port) =>
        $$"""{"Host":"127.0.0.1","Port":{{port}},"Database":"garmevan","MaintenanceUsername":"zv_admin","MaintenancePassword":"wrong","RuntimeUsername":"zv","RuntimePassword":"zv-pass","DatabaseServiceName":"GarmeVanMariaDB"}""";

    /// <summary>
    /// WorkRoot puts the importer's work folders under Root, where the PostgreSQL test checks that
    /// none remain, and IsServiceInstalled reports no service for any name.
    /// </summary>
    private LegacyImportService Service(DbConnectionStringProvider target, string configFolder) =>
        new(target.GetConnectionString, new LegacyConfigStore(Enc, [configFolder]), null,
            new LegacyImportEnvironment { WorkRoot = servers.Root, IsServiceInstalled = _ => false },
            new LegacyMariaDbConfigStore(Enc, [configFolder]));

    /// <summary>
    /// The expected total is 120.25 + 200 − 40 = 280.25. Query filters are ignored so the deleted
    /// entry is counted. Entries[1] is the cash payment and Entries[4] the deleted one. Ids and
    /// names are compared as sorted lists, so row order does not matter.
    /// </summary>
    private static async Task AssertImportedAsync(LegacyImportResult? result, DbConnectionStringProvider target)
    {
        Assert.True(result?.IsSuccess, result?.ErrorMessage);
        Assert.Equal(3, result!.CustomersVerified);
        Assert.Equal(280.25m, result.TotalBalance);
        await using var ctx = new GarmeVanDbContext(SqliteDb.Options(target.GetConnectionString()));
        var customers = await ctx.Customers.IgnoreQueryFilters().ToListAsync();
        Assert.Equal(LegacyServers.Customers.Select(c => (c.Id, c.Name)).Order(), customers.Select(c => (c.Id, c.FullName)).Order());
        var entries = await ctx.AccountTransactions.IgnoreQueryFilters().ToDictionaryAsync(e => e.Id);
        Assert.Equal(LegacyServers.Entries.Length, entries.Count);
        Assert.Equal(PaymentMethodSeedIds.Cash, entries[LegacyServers.Entries[1].Id].PaymentMethodId);
        Assert.Equal(RowStatus.Deleted, entries[LegacyServers.Entries[4].Id].RowStatus);
    }

    [Fact]
    public async Task PostgresLegacyData_ImportsFromRunningDatabaseAndFromBackup_RefusesNonEmptyTarget()
    {
        // Trust authentication on the test cluster means the runtime password x is never checked.
        var config = ConfigFolder($$"""{"Host":"127.0.0.1","Port":{{servers.PgPort}},"Database":"garmevan","RuntimeUsername":"postgres","RuntimePassword":"x","PostgreSqlServiceName":"GarmeVanPostgreSQL"}""");
        var live = NewTarget();
        await AssertImportedAsync(await Service(live, config).ImportAsync(new LegacyImportRequest { Source = LegacySourceKind.RunningDatabase }), live);
        // A second import into the now-filled target is refused with TargetNotEmpty.
        var again = await Service(live, config).ImportAsync(new LegacyImportRequest { Source = LegacySourceKind.RunningDatabase });
        Assert.Equal("TargetNotEmpty", again.ErrorCode);

        var backup = Path.Combine(servers.Root, "veresiye-1.0.backup");
        // -Fc writes PostgreSQL's custom archive format, the format pg_restore reads.
        LegacyServers.Run(LegacyServers.PgBin + "/pg_dump", "-Fc", "-h", "127.0.0.1", "-p", servers.PgPort.ToString(), "-U", "postgres", "-f", backup, "garmevan");
        var restored = NewTarget();
        var result = await Service(restored, config).ImportAsync(new LegacyImportRequest { Source = LegacySourceKind.BackupFile, BackupFilePath = backup });
        await AssertImportedAsync(result, restored);
        // No zv-legacy-* folder may remain under WorkRoot after the imports.
        Assert.Empty(Directory.GetDirectories(servers.Root, "zv-legacy-*"));
    }

    [Fact]
    public async Task PostgresDatabaseWithoutTheLegacyTables_FailsWithATurkishMessage_WritingNothing()
    {
        // This points at the postgres maintenance database, which exists but has none of the
        // legacy tables.
        var config = ConfigFolder($$"""{"Host":"127.0.0.1","Port":{{servers.PgPort}},"Database":"postgres","RuntimeUsername":"postgres","RuntimePassword":"x","PostgreSqlServiceName":"GarmeVanPostgreSQL"}""");
        var target = NewTarget();
        var result = await Service(target, config).ImportAsync(new LegacyImportRequest { Source = LegacySourceKind.RunningDatabase });
        Assert.Equal(("Failed", "Eski sürümün veritabanında müşteri ve cari hareket tabloları bulunamadı; hiçbir şey aktarılmadı."), (result.ErrorCode, result.ErrorMessage));
        // NonEmptyTablesAsync finds no rows in any table it checks, so the failed import left the
        // target untouched.
        Assert.Empty(await LegacyPgImporter.NonEmptyTablesAsync(target.GetConnectionString(), default));
    }

    [Fact]
    public async Task MariaDbData_ImportsFromServerAndFromDumpFiles()
    {
        var config = ConfigFolder(MariaConfig(servers.MariaPort));
        var fromServer = NewTarget();
        // Imports straight from the running MariaDB server.
        await AssertImportedAsync(await Service(fromServer, config).ImportAsync(new LegacyImportRequest { Source = LegacySourceKind.MariaDbDatabase }), fromServer);
        // A config written as a connection string without a port takes the MariaDB-era default port.
        Assert.Equal(LegacyMariaDbConfig.DefaultPort, LegacyMariaDbConfig.Parse("Server=127.0.0.1;Database=garmevan;Uid=zv;Pwd=zv-pass")!.Port);

        var sql = Path.Combine(servers.Root, "garmevan.sql");
        // mysqldump writes a plain SQL dump over the socket as root; a gzipped copy is made beside
        // it.
        LegacyServers.Run("mysqldump", "--no-defaults", "--socket=" + servers.MariaSocket, "-u", "root", "--result-file=" + sql, "garmevan");
        // The inner file stream closes first and the GZipStream last, which writes the end of the
        // compressed data before the .gz file is read below.
        await using (var gz = new GZipStream(File.Create(sql + ".gz"), CompressionLevel.Fastest))
        await using (var plain = File.OpenRead(sql))
            await plain.CopyToAsync(gz);
        // Each dump goes into its own empty target, so the plain and gzipped formats are checked
        // separately.
        foreach (var dump in new[] { sql, sql + ".gz" })
        {
            var target = NewTarget();
            await AssertImportedAsync(await Service(target, config).ImportAsync(new LegacyImportRequest { Source = LegacySourceKind.BackupFile, BackupFilePath = dump }), target);
        }
    }

    [Fact]
    public async Task MariaDbMigration_ImportsOnceThenNotNeeded_FailsWithoutServer_SkipIsRemembered()
    {
        var target = NewTarget();
        var service = new MariaDbMigrationService(target, new LegacyMariaDbConfigStore(Enc, [ConfigFolder(MariaConfig(servers.MariaPort))]));
        // The first run finds the MariaDB config and imports; the second run on the same service
        // reports NotNeeded.
        var first = await service.RunIfNeededAsync();
        Assert.Equal(MariaDbMigrationStatus.Imported, first.Status);
        await AssertImportedAsync(first.Result, target);
        Assert.Equal(MariaDbMigrationStatus.NotNeeded, (await service.RunIfNeededAsync()).Status);

        var empty = NewTarget();
        // FreePort gives a port where nothing listens, so the server in this config cannot be
        // reached.
        var unreachable = new MariaDbMigrationService(empty, new LegacyMariaDbConfigStore(Enc, [ConfigFolder(MariaConfig(LegacyServers.FreePort()))]));
        Assert.Equal(MariaDbMigrationStatus.Failed, (await unreachable.RunIfNeededAsync()).Status);
        // The failed attempt wrote nothing to its target.
        Assert.Empty(await LegacyPgImporter.NonEmptyTablesAsync(empty.GetConnectionString(), default));
        // After SkipAsync, the same service reports NotNeeded although the server is still
        // unreachable.
        await unreachable.SkipAsync();
        Assert.Equal(MariaDbMigrationStatus.NotNeeded, (await unreachable.RunIfNeededAsync()).Status);
    }
}

public sealed class StartupOnFreshDataRootTests
{
    /// <summary>Job 1: the steps SplashWindow runs before it decides between the wizard and the main window.</summary>
    [Fact]
    public async Task FreshDataRoot_SplashSteps_LeaveMigratedEmptyDatabase_NothingToImport_NoProfile()
    {
        // The database is not migrated up front, so ApplyPendingMigrationsAsync below creates the
        // schema as a first run would.
        using var db = await TestDb.CreateAsync(migrate: false);
        var health = db.Get<IDatabaseHealthService>();
        await health.ApplyPendingMigrationsAsync();
        Assert.True(await health.IsDatabaseConnectedAsync());
        Assert.False(await health.HasPendingMigrationsAsync());
        // Tenant adoption is expected to store the provider's installation id as the
        // AppInstallationId setting.
        await db.Get<TenantAdoptionService>().InitializeAsync();
        var installation = db.Get<ICurrentTenantProvider>().AppInstallationId;
        Assert.Equal(installation.ToString(), await db.Get<ISettingsService>().GetSettingAsync("AppInstallationId"));

        // On an empty data root nothing is migrated or offered: the MariaDB step reports
        // NotNeeded, and detection sees an empty target yet offers no import.
        var migration = await db.Get<IMariaDbMigrationService>().RunIfNeededAsync();
        Assert.Equal(MariaDbMigrationStatus.NotNeeded, migration.Status);
        var detection = await db.Get<ILegacyImportService>().DetectAsync();
        Assert.True(detection.TargetIsEmpty);
        Assert.False(detection.ShouldOfferImport);
        // The data upgrade finds nothing to change: it gives no notice and normalises no empty
        // text values.
        var upgrade = await db.Get<ILegacyDataUpgradeService>().RunAsync();
        Assert.Null(upgrade.Notice);
        Assert.Equal(0, upgrade.EmptyTextNormalized);
        // No business profile exists yet.
        Assert.Null(await db.Get<ISettingsService>().GetBusinessProfileAsync());
        // Loading the cache leaves the keyless license snapshot as the current one.
        await db.Get<ILicenseService>().LoadCachedAsync();
        Assert.Equal(LicenseSnapshot.Keyless, db.Get<ILicenseService>().Current);
        // The tables checked by NonEmptyTablesAsync are still empty after all these steps.
        Assert.Empty(await LegacyPgImporter.NonEmptyTablesAsync(db.Get<DbConnectionStringProvider>().GetConnectionString(), default));
    }
}
