/*
 * Imports data from an older installation into the new SQLite database. The old data can come from
 * a running PostgreSQL service, a MariaDB server, or a PostgreSQL or MariaDB dump file.
 * DetectAsync gathers several signals into a LegacyDetection: the stored config, the installed
 * Windows service, the data-directory marker, whether the target is empty, and an import-completed
 * setting. LegacyInstallStep.RunAsync uses that detection to decide whether to import during
 * setup, then maps the outcome to fixed process exit codes. ImportAsync holds the backup/restore
 * lock and refuses a non-empty target unless replacement is requested and a safety backup
 * succeeds. It then dispatches by source kind, and most failures come back as LegacyImportResult
 * values with string error codes.
 */
using GarmeVan.Application.Common;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;
using GarmeVan.Infrastructure.Security;
using Npgsql;
using Serilog;
using GarmeVan.Infrastructure.Services;
using System;
using System.ComponentModel; // Win32Exception
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using BackupFiles = GarmeVan.Infrastructure.Services.BackupFiles;

namespace GarmeVan.Infrastructure.LegacyImport;

/// <summary>
/// Eski sürümlerin (PostgreSQL ya da MariaDB hizmetinde çalışan sürümler ve bunların
/// yedekleri) verisini yeni SQLite veritabanına aktarır. Eski sürümün .backup yedeği
/// geçici bir PostgreSQL örneğinde açılır, iş bitince o örnek kapatılır. Dolu bir
/// veritabanına yalnızca açık onayla ve önce güvenlik yedeği alınarak aktarılır.
/// Eski veri hiçbir noktada silinmez ya da değiştirilmez.
/// </summary>
public sealed class LegacyImportService : ILegacyImportService
{
    /// <summary>
    /// Resolved on each use rather than captured at construction. ImportAsync turns an
    /// InvalidOperationException from it into a "Failed" result, and DetectAsync's catch treats any
    /// throw as a target read failure.
    /// </summary>
    private readonly Func<string> _targetConnectionString;
    private readonly LegacyConfigStore _store;
    private readonly IBackupService? _backupService;
    private readonly LegacyImportEnvironment _env;
    private readonly LegacyMariaDbConfigStore _mariaStore; // önceki sürümün (MariaDB) bağlantı bilgisi

    /// <summary>
    /// Returned with code "ToolsMissing" when no PostgreSQL bin directory is found for a .backup
    /// file; ToExitCode maps that code to ExitToolsMissing.
    /// </summary>
    public const string ToolsMissingMessage = "Bu dosya eski Veresiye Pro (1.0.x) sürümünün yedeği. Açmak için PostgreSQL araçları (pg_restore, initdb, pg_ctl) gerekiyor ve bu bilgisayarda bulunamadı. Eski sürümün veritabanı servisi hâlâ çalışıyorsa \"Eski sürüm veritabanından aktar\"ı kullanın; değilse PostgreSQL 15 ya da daha yeni bir sürümün komut satırı araçlarını kurup yeniden deneyin (eski yedek dosyanız değiştirilmez).";

    /// <summary>
    /// Both config stores share the same encryption service, and the environment is left to its
    /// default.
    /// </summary>
    public LegacyImportService(DbConnectionStringProvider provider, DpapiEncryptionService encryption, IBackupService? backupService)
        : this(provider.GetConnectionString, new LegacyConfigStore(encryption), backupService,
               mariaStore: new LegacyMariaDbConfigStore(encryption)) { }

    /// <summary>
    /// Lets callers substitute the environment probes and the MariaDB store. A null env falls back
    /// to a default LegacyImportEnvironment.
    /// </summary>
    public LegacyImportService(Func<string> targetConnectionString, LegacyConfigStore store,
        IBackupService? backupService, LegacyImportEnvironment? env = null,
        LegacyMariaDbConfigStore? mariaStore = null)
    {
        _targetConnectionString = targetConnectionString;
        _store = store;
        _backupService = backupService;
        _env = env ?? new LegacyImportEnvironment();
        // Can end up null when this overload is called without a store. The reads below use ?., so
        // a null store behaves as "no MariaDB installation".
        _mariaStore = mariaStore!;
    }

    /// <summary>Yedek dosyası eski sürümünkine benziyor mu (Geri Yükle önce bunu dener).</summary>
    public bool IsLegacyBackupFile(string path)
    {
        // Only the PostgreSQL and MariaDB dump kinds count as legacy. Other kinds, such as this
        // version's .sqlite.gz backups, are left to the normal restore.
        var kind = BackupFiles.Detect(path);
        return kind is BackupFileKind.PostgresDump or BackupFileKind.MariaDbDump;
    }

    public LegacyPostgresConfig? ReadLegacyConfig() => _store.Read();

    public async Task<LegacyDetection> DetectAsync(CancellationToken cancellationToken = default)
    {
        var config = _store.Read();
        // With no stored config, the default service name and the default data path below are
        // probed instead.
        var serviceName = config?.ServiceName ?? "GarmeVanPostgreSQL";
        // Yollar değiştirilmişse ve hizmet denetimi verilmemişse, sistemde kurulu hizmet
        // ya da varsayılan veri klasörü eski sürüm kurulumu sayılmaz.
        var pinned = _env.IsServiceInstalled is not null || !AppPaths.IsOverridden;
        var service = pinned && (_env.IsServiceInstalled ?? IsServiceInstalled)(serviceName);
        // A PG_VERSION file is the standard marker inside a PostgreSQL data directory.
        var dataDir = pinned && File.Exists(Path.Combine(
            config?.DataPath ?? "C:\\ProgramData\\GarmeVan\\PostgreSQLData", "PG_VERSION"));

        var empty = false;
        var imported = false;
        var readFailed = false;
        try
        {
            // Scoped so the target handle is released before the detection is returned.
            await using var dst = await SqliteImportTarget.OpenAsync(_targetConnectionString(), cancellationToken);
            var nonEmpty = await dst.NonEmptyTablesAsync(cancellationToken);
            empty = nonEmpty.Count == 0;
            imported = await dst.HasSettingAsync("LegacyImport.CompletedAt", cancellationToken);
        }
        catch (Exception ex)
        {
            // Okunamayan yeni veritabanı "boş" sayılmaz; aksi hâlde kurulum bilinmeyenin
            // üzerine aktarım tetikleyebilirdi.
            Log.Warning(ex, "Eski sürüm denetimi için yeni veritabanı okunamadı.");
            // empty and imported stay false here, which is why RunAsync checks TargetReadFailed
            // before either of them.
            readFailed = true;
        }

        return new LegacyDetection
        {
            ConfigFound = config is not null,
            ServiceInstalled = service,
            DataDirectoryFound = dataDir,
            TargetIsEmpty = empty,
            AlreadyImported = imported,
            TargetReadFailed = readFailed
        };
    }

    public async Task<LegacyImportResult> ImportAsync(LegacyImportRequest request, CancellationToken cancellationToken = default)
    {
        // Başka bir yedekleme/geri yükleme sürerken aktarım yapılmaz.
        using var exclusivity = ApplicationLockState.TryEnterBackupOrRestore();
        if (exclusivity is null)
        {
            return Failed("Busy", "Yedekleme ya da geri yükleme sürerken eski sürüm verisi aktarılamaz; işlem bitince yeniden deneyin.");
        }

        string target;
        // Only InvalidOperationException is converted; any other exception from the provider
        // propagates to the caller.
        try { target = _targetConnectionString(); }
        catch (InvalidOperationException ex) { return Failed("Failed", "Yeni veritabanı açılamadı: " + ex.Message); }

        string? safetyBackup = null;
        // This connection serves only the emptiness check and the safety backup. It is disposed
        // before any importer runs against the same target string.
        await using (var dst = await SqliteImportTarget.OpenAsync(target, cancellationToken))
        {
            var nonEmpty = await dst.NonEmptyTablesAsync(cancellationToken);
            // An empty target skips the backup entirely, so safetyBackup stays null.
            if (nonEmpty.Count > 0)
            {
                if (!request.ReplaceExistingData)
                {
                    return Failed("TargetNotEmpty", "Yeni veritabanında kayıt var; eski sürüm verisi mevcut verinin üzerine yazılmaz. " +
                        "Değiştirmek istiyorsanız açık onay verin; önce otomatik yedek alınır.");
                }
                // Replacement is refused outright when no backup service was supplied, even if the
                // user confirmed it.
                if (_backupService is null)
                {
                    // Onayla değiştirme ancak aktarım öncesi yedek alınırsa mümkün kalır.
                    return Failed("Failed", "Mevcut veri yedeklenemedi; aktarım yapılmadı.");
                }
                // Marked as a pre-restore safety backup; its path is attached to the final result
                // at the end of this method.
                var backup = await _backupService.CreateBackupAsync(new BackupRequest
                {
                    BackupType = Domain.Enums.BackupType.PreRestore,
                    IsRestoreSafetyBackup = true
                }, cancellationToken);
                if (!backup.IsSuccess)
                {
                    return Failed("Failed", "Aktarım öncesi güvenlik yedeği alınamadı; hiçbir şey değiştirilmedi. " + backup.ErrorMessage);
                }
                safetyBackup = backup.FilePath;
            }
        }

        // Used by the running-PostgreSQL and PostgreSQL-dump paths; the MariaDB paths build their
        // own options.
        var options = new LegacyPgImporter.Options
        {
            ReplaceExisting = request.ReplaceExistingData,
            SourceKind = request.Source
        };

        LegacyImportResult result;
        if (request.Source == LegacySourceKind.RunningDatabase)
        {
            // Read again here rather than reusing DetectAsync's result, so this path also works
            // when called directly from the UI.
            var config = _store.Read();
            if (config is null)
            {
                return Failed("SourceUnavailable", "Eski sürümün bağlantı bilgisi bu bilgisayarda bulunamadı. " +
                    "Eski sürümün .backup yedeği varsa \"Eski sürüm yedeğini içe aktar\" ile aktarın.");
            }
            result = await new LegacyPgImporter().ImportAsync(
                config.ConnectionString(), target, options, cancellationToken);
            // Genel bağlantı hatası, kullanıcıya ne yapacağını anlatan bir açıklamayla değiştirilir.
            if (result.ErrorCode == "SourceUnavailable" && result.ErrorMessage == "Eski sürümün veritabanına bağlanılamadı.")
            {
                // Adds the stored service name and port so the user can find the service to start.
                result.ErrorMessage = $"Eski sürümün veritabanı servisine ({config.ServiceName}, port {config.Port}) bağlanılamadı. Servis durmuşsa " +
                    "Hizmetler'den başlatın ya da kurulumu yeniden çalıştırın; eski sürümün .backup yedeğiyle de içe aktarabilirsiniz. Eski veri silinmedi.";
            }
        }
        else if (request.Source == LegacySourceKind.MariaDbDatabase)
        {
            result = await ImportFromMariaDbAsync(target, request.ReplaceExistingData, cancellationToken);
        }
        else
        {
            // Every other source kind, including the backup-file one, goes through the file path
            // in request.BackupFilePath.
            result = await ImportFromBackupAsync(request.BackupFilePath, target, options, cancellationToken);
        }

        // Set on every result that reaches this point, whether the import succeeded or failed.
        result.SafetyBackupPath = safetyBackup;
        // İçe aktarma yeni veri dosyasını yazdı; havuzdaki eski bağlantılar bırakılır.
        if (result.IsSuccess) Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        return result;
    }

    private async Task<LegacyImportResult> ImportFromBackupAsync(string? path, string target,
        LegacyPgImporter.Options options, CancellationToken ct)
    {
        // A null, blank or nonexistent path all give the same SourceUnavailable result.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return Failed("SourceUnavailable", "Seçilen yedek dosyası bulunamadı.");
        }
        var kind = BackupFiles.Detect(path);
        // MariaDB dumps need no PostgreSQL tooling and are handed straight to the MariaDB importer
        // as a backup-file source.
        if (kind == BackupFileKind.MariaDbDump)
        {
            return await new MariaDbLegacyImporter().ImportFromDumpAsync(path, target,
                new MariaDbLegacyImporter.Options
                {
                    ReplaceExisting = options.ReplaceExisting,
                    SourceKind = LegacySourceKind.MariaDbBackupFile
                }, ct);
        }
        // Anything that is not a PostgreSQL dump is refused here, including this version's own
        // backups.
        if (kind != BackupFileKind.PostgresDump)
        {
            return Failed("SourceUnavailable", "Seçilen dosya eski sürüm yedeği değil (PostgreSQL .backup ya da" +
                " MariaDB .sql.gz). Bu sürümün yedekleri (.sqlite.gz) Geri Yükle ile açılır.");
        }

        // The locator is given the stored config and the environment's bin-directory override.
        var binDir = PostgresToolLocator.FindBinDirectory(_store.Read(), _env.PgBinDir);
        if (binDir is null)
        {
            return Failed("ToolsMissing", LegacyImportService.ToolsMissingMessage);
        }

        try
        {
            // await using shuts the temporary cluster down even when the restore or the import
            // throws.
            await using var cluster = await TemporaryPostgresCluster.StartAsync(binDir, _env.WorkRoot, _env.TemporaryPort, ct);
            await cluster.RestoreAsync(path, ct);
            var result = await new LegacyPgImporter().ImportAsync(cluster.ImportConnectionString, target, options, ct);
            // Skipped entry types are grouped with counts. For example, [FUNCTION, FUNCTION,
            // TRIGGER] becomes "FUNCTION×2, TRIGGER×1".
            if (cluster.SkippedEntryTypes.Count > 0)
            {
                result.Notes.Add("Yedekte açılmayan girdi türleri (veri değil): " + string.Join(", ",
                    cluster.SkippedEntryTypes.GroupBy(t => t).Select(g => $"{g.Key}×{g.Count()}")));
            }
            return result;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.TimeoutException or IOException or System.ComponentModel.Win32Exception or NpgsqlException)
        {
            Log.Error(ex, "Eski sürüm yedeği açılamadı.");
            return Failed("Failed", "Eski sürüm yedeği açılamadı: " + ex.Message + " Yedek dosyası ve yeni veritabanı değiştirilmedi.");
        }
    }

    private async Task<LegacyImportResult> ImportFromMariaDbAsync(string target, bool replace, CancellationToken ct)
    {
        var config = _mariaStore?.Read();
        if (config is null)
        {
            return Failed("SourceUnavailable", "Önceki sürümün (MariaDB) bağlantı bilgisi bu bilgisayarda bulunamadı. " +
                "Önceki sürümün .sql.gz yedeği varsa onu seçin.");
        }
        // Holds the outcome of the most recent account attempt.
        LegacyImportResult? last = null;
        foreach (var cs in config.ConnectionStrings())
        {
            last = await new MariaDbLegacyImporter().ImportFromServerAsync(cs, target,
                new MariaDbLegacyImporter.Options { ReplaceExisting = replace, SourceKind = LegacySourceKind.MariaDbDatabase }, ct);
            // Moves to the next account only while the failure is SourceUnavailable. For example,
            // if the maintenance login is unreachable, the runtime login is tried; a data error
            // from either account is returned at once.
            if (last.IsSuccess || last.ErrorCode != "SourceUnavailable") return last;
        }
        // last is null only when ConnectionStrings yields nothing, that is, when both stored
        // usernames are empty.
        return last ?? Failed("SourceUnavailable", "Önceki sürümün (MariaDB) bağlantı bilgisi eksik.");
    }

    /// <summary>Önceki sürümün (MariaDB hizmeti) kurulumu bu bilgisayarda var mı.</summary>
    public bool HasMariaDbInstallation() => _mariaStore?.Read() is not null;

    /// <summary>
    /// Eski PostgreSQL hizmetini başlatır ve yanıt verir yapılana kadar bekler (en çok <paramref name="timeout"/>).
    /// Hizmet yoksa ya da başlatılamıyorsa false döner; çağıran "erişilemiyor" ile ilerleyebilir.
    /// </summary>
    public static async Task<bool> TryStartLegacyServiceAsync(string serviceName, TimeSpan timeout)
    {
        try
        {
            if (!IsServiceInstalled(serviceName)) return false;
            using var sc = new ServiceController(serviceName);
            if (sc.Status == ServiceControllerStatus.Running) return true;
            // The service is started only from Stopped; a pending state is just waited on.
            if (sc.Status == ServiceControllerStatus.Stopped) sc.Start();
            // Polls every 500 ms until the deadline. The delay takes no cancellation token, so the
            // wait always runs to success or timeout.
            var until = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < until)
            {
                sc.Refresh();
                if (sc.Status == ServiceControllerStatus.Running) return true;
                await Task.Delay(500);
            }
            return false;
        }
        catch (Exception ex)
        {
            // Any error from the service controller is logged and reported as false rather than
            // thrown.
            Log.Warning(ex, "Eski PostgreSQL servisi başlatılamadı.");
            return false;
        }
    }

    public static bool IsServiceInstalled(string serviceName)
    {
        try
        {
            // Returns false on non-Windows without touching ServiceController. Names are compared
            // case-insensitively.
            return OperatingSystem.IsWindows()
                && ServiceController.GetServices().Any(s => s.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception)
        {
            // A failure while enumerating services is treated as "not installed".
            return false;
        }
    }

    private static LegacyImportResult Failed(string code, string message)
        => new() { IsSuccess = false, ErrorCode = code, ErrorMessage = message };
}

/// <summary>
/// Kurulumun eski sürüm verisini aktarma adımı. Çıkış kodları kurulumun denetlediği
/// sözleşmedir ve değiştirilmez.
/// </summary>
public static class LegacyInstallStep
{
    /// <summary>
    /// Exit codes returned by RunAsync; ToExitCode maps import error codes onto the nonzero ones.
    /// </summary>
    public const int ExitOk = 0;
    public const int ExitNoCredentials = 30;
    public const int ExitUnreachable = 31;
    public const int ExitImportFailed = 32;
    public const int ExitToolsMissing = 33;

    /// <summary>
    /// The config reader and service starter are passed in as delegates. Checks run in a fixed
    /// order: detection, target read failure, prior import, non-empty target, credentials, service
    /// start, then import.
    /// </summary>
    public static async Task<int> RunAsync(ILegacyImportService service,
        Func<LegacyPostgresConfig?> readConfig,
        Func<string, TimeSpan, Task<bool>> tryStartService,
        TextWriter output,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var det = await service.DetectAsync(cancellationToken);
            // Returns ExitOk without writing anything when no legacy installation is detected.
            if (!det.LegacyFound) return ExitOk;

            output.WriteLine($"Eski sürüm (PostgreSQL) kurulumu bulundu: yapılandırma {(det.ConfigFound ? "var" : "yok")}, servis {(det.ServiceInstalled ? "var" : "yok")}, veri klasörü {(det.DataDirectoryFound ? "var" : "yok")}.");

            // Must come before the AlreadyImported and TargetIsEmpty checks, because both of those
            // flags default to false when the read failed.
            if (det.TargetReadFailed)
            {
                output.WriteLine("Hata: yeni veritabanı okunamadı; boş olup olmadığı bilinmediği için eski sürüm verisi aktarılmadı. Eski veri silinmedi. Veritabanı servisini denetleyip kurulumu yeniden çalıştırın.");
                return ExitImportFailed;
            }
            if (det.AlreadyImported)
            {
                output.WriteLine("Eski sürüm verisi bu veritabanına daha önce aktarılmış.");
                return ExitOk;
            }
            if (!det.TargetIsEmpty)
            {
                // Onay gerektiren üzerine aktarma asla sessizce onaylanmaz.
                output.WriteLine("Yeni veritabanında kayıt var; eski sürüm verisi üzerine yazılmadı (uygulamadan açık onayla aktarılabilir).");
                // Setup never sets ReplaceExistingData, so a non-empty target always ends here
                // with ExitOk.
                return ExitOk;
            }

            // readConfig is called only when detection saw a stored config.
            var config = det.ConfigFound ? readConfig() : null;
            if (config is null)
            {
                output.WriteLine("Hata: eski sürüm veritabanı bulundu ama bağlantı bilgisi okunamadı; veri aktarılamadı. Eski veri silinmedi. Eski sürümün .backup yedeğiyle uygulamadan içe aktarın ya da kurulumu /SKIPLEGACYIMPORT ile bilerek sürdürün.");
                return ExitNoCredentials;
            }

            // A start failure only produces a warning. The import still runs, and if the
            // connection then fails, its SourceUnavailable result maps to ExitUnreachable.
            if (!await tryStartService(config.ServiceName, TimeSpan.FromSeconds(90)))
            {
                output.WriteLine("Uyarı: eski veritabanı servisi (" + config.ServiceName + ") başlatılamadı; bağlantı yine denenecek.");
            }

            output.WriteLine("Eski sürüm verisi yeni veritabanına aktarılıyor (tek işlem, kaynakla doğrulanarak)...");
            var result = await service.ImportAsync(new LegacyImportRequest
            {
                Source = LegacySourceKind.RunningDatabase
            }, cancellationToken);

            PrintResult(result, output);
            return ToExitCode(result);
        }
        catch (Exception ex)
        {
            // Any exception from detection or import ends setup's step with ExitImportFailed and
            // prints the exception type and message.
            output.WriteLine($"Hata: eski sürüm verisi aktarılırken beklenmeyen bir hata oluştu ({ex.GetType().Name}: {ex.Message}). " +
                "Yeni veritabanına eski veri yazılmadı ya da geri alındı; eski veri silinmedi.");
            return ExitImportFailed;
        }
    }

    /// <summary>
    /// For example, a failed result with code "ToolsMissing" gives 33, "Busy" gives 32, and any
    /// success gives 0.
    /// </summary>
    public static int ToExitCode(LegacyImportResult result) => result.IsSuccess
        ? ExitOk
        : result.ErrorCode switch
        {
            "SourceUnavailable" => ExitUnreachable,
            "ToolsMissing" => ExitToolsMissing,
            _ => ExitImportFailed
        };

    /// <summary>
    /// Prints per-table source and imported counts, then notes, then unmapped items, then one
    /// summary line for success or failure.
    /// </summary>
    public static void PrintResult(LegacyImportResult result, TextWriter output)
    {
        foreach (var t in result.Tables) output.WriteLine($"  {t.Table}: kaynak {t.Source}, aktarılan {t.Imported}");
        foreach (var n in result.Notes) output.WriteLine("  not: " + n);
        foreach (var u in result.Unmapped) output.WriteLine("  aktarılmayan: " + u);
        output.WriteLine(result.IsSuccess
            ? $"Eski sürüm verisi aktarıldı; {result.CustomersVerified} müşterinin bakiyesi kaynakla aynı, sınıra çekilen {result.Clamped.Count} değer."
            : "Hata (" + result.ErrorCode + "): " + result.ErrorMessage);
    }
}
