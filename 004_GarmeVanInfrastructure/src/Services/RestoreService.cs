/*
 * Restores the live SQLite database from a user-chosen backup file through a fixed sequence of
 * steps that protects the current data at each stage. RestoreBackupAsync rejects missing and
 * legacy files, then takes the shared backup/restore lease and validates the file. It extracts the
 * file to a temporary copy that VerifyStagingAsync checks, and takes a safety backup before
 * CopyIntoLiveAsync overwrites the live file. A health check and MigrateAsync follow; if either
 * fails, an extracted copy of the safety backup is written back the same way. Temporary copies are
 * deleted whether the restore succeeds or fails, and the outcome is reported through
 * RestoreResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Serilog;
using GarmeVan.Application.Common;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Infrastructure.Services
{
    public class RestoreService : IRestoreService
    {
        /// <summary>
        /// Returned for files that BackupFiles.Detect classifies as PostgresDump; the MariaDB case
        /// below builds its own text inline.
        /// </summary>
        public const string LegacyBackupMessage =
            "Bu dosya eski Veresiye Pro sürümünün (PostgreSQL dönemi) yedeği; " +
            "geri yükleme ile açılmaz. \"Eski sürüm yedeğini içe aktar\" ile yeni sürüme aktarın. Dosya değiştirilmedi.";

        /// <summary>
        /// The connection string provider supplies both the live connection string and the database
        /// path whose file name is reported on success.
        /// </summary>
        private readonly DbConnectionStringProvider _connectionStringProvider;
        private readonly IBackupService _backupService;
        private readonly IBackupValidationService _validationService;
        private readonly IDatabaseMaintenanceService _maintenanceService;
        private readonly IAuditService _auditService;

        public RestoreService(
            DbConnectionStringProvider connectionStringProvider,
            IBackupService backupService,
            IBackupValidationService validationService,
            IDatabaseMaintenanceService maintenanceService,
            IAuditService auditService)
        {
            _connectionStringProvider = connectionStringProvider;
            _backupService = backupService;
            _validationService = validationService;
            _maintenanceService = maintenanceService;
            _auditService = auditService;
        }

        /// <summary>
        /// One RestoreResult object is returned on every path. IsSuccess becomes true only after
        /// the copy, the health check and the migration have all finished.
        /// </summary>
        public async Task<RestoreResult> RestoreBackupAsync(RestoreRequest request, CancellationToken cancellationToken = default)
        {
            // Starts as a failure, so each early return only needs to fill in ErrorMessage.
            var result = new RestoreResult { IsSuccess = false };

            // 1. Yedek dosyasının varlığını kontrol et.
            if (string.IsNullOrEmpty(request.BackupFilePath) || !File.Exists(request.BackupFilePath))
            {
                result.ErrorMessage = "Geri yükleme yapılacak yedek dosyası bulunamadı.";
                return result;
            }

            // 2. Dosya türü: Geri Yükle yalnızca bu sürümün kendi SQLite yedeğini açar.
            //    Eski iki sürümün yedeği burada REDDEDİLİR — ikisi de aslında gerçek bir
            //    veritabanı yedeğidir, sessizce "Geçersiz dosya" denmez:
            //      • 1.1.9–1.2.2 dönemi MariaDB (.dat/.sql, "MariaDB dump")
            //      • 1.0.0–1.1.8 dönemi PostgreSQL (.dat, pg_dump custom format)
            //    Bu yedekler "Yedekleme ve Geri Yükle" ekranındaki İçe Aktar akışıyla
            //    geri alınır; sessizce verilere dokunulmaz.
            var backupKind = BackupFiles.Detect(request.BackupFilePath);
            // Legacy dumps are rejected before the lease or any audit entry is taken, so a wrong
            // file never blocks another backup. IsLegacyBackup lets the caller point the user to
            // the import flow, and Unknown files go on to the validation step.
            if (backupKind == BackupFileKind.PostgresDump)
            {
                result.IsLegacyBackup = true;
                result.ErrorMessage = LegacyBackupMessage;
                return result;
            }
            if (backupKind == BackupFileKind.MariaDbDump)
            {
                result.IsLegacyBackup = true;
                result.ErrorMessage =
                    "Bu dosya Veresiye Pro 1.1.9–1.2.2 (MariaDB dönemi) yedeği; bu sürümde Geri Yükle ile açılmaz. " +
                    "Yedekleme ekranındaki \"Eski Sürüm Verisini İçe Aktar\" ile boş veritabanına aktarabilirsiniz. Dosya değiştirilmedi.";
                return result;
            }

            // Null means another backup or restore currently holds the lease. The using
            // declaration keeps the lease until the method returns, so it also covers the finally
            // cleanup.
            using var operationLease = ApplicationLockState.TryEnterBackupOrRestore();
            if (operationLease is null)
            {
                result.ErrorMessage = "Aynı anda birden fazla yedekleme veya geri yükleme işlemi çalıştırılamaz.";
                return result;
            }

            Log.Information("Geri yükleme işlemi başlatıldı. Dosya: '{FilePath}'", request.BackupFilePath);
            // This is awaited before the try block, so an exception from the audit service leaves
            // the method before any file is touched and without a RestoreFailure entry.
            await _auditService.LogActionAsync(
                "RestoreStart",
                "BackupHistory",
                Guid.Empty,
                $"Yedekten geri yükleme işlemi başlatıldı. Dosya: {Path.GetFileName(request.BackupFilePath)}");

            // Read once, so the forward copy, the revert and the migration all target the same
            // live file.
            string liveConnectionString = _connectionStringProvider.GetConnectionString();
            // staging and safetyCopy stay null until their extraction succeeds, and DeleteQuietly
            // accepts null. replaced marks the point after which the live file differs from its
            // earlier state and a revert is needed.
            string? staging = null;
            string? safetyCopy = null;
            bool replaced = false;

            try
            {
                // 3. Yedek dosyasının tam doğrulaması.
                var validation = await _validationService.ValidateBackupAsync(request.BackupFilePath, cancellationToken);
                // The status text must match "Valid" exactly; any other status throws before
                // anything is extracted.
                if (validation.Status != "Valid")
                {
                    throw new InvalidOperationException("Seçilen yedek dosyası geçersiz veya Veresiye Pro tablolarını içermiyor.");
                }

                // 4. Yedeği geçici dosyaya aç ve bu sürümün ayak izlerini aşağıda teyit et.
                staging = await BackupFiles.ExtractSqliteAsync(request.BackupFilePath, cancellationToken);
                // VerifyStagingAsync signals rejection by throwing, for example for a backup from
                // a newer schema. This still happens before the safety backup is taken or live
                // data changes.
                await VerifyStagingAsync(staging, cancellationToken);

                // 5. Geri dönüş ağı: canlı veri değişimden hemen ÖNCE güvenlik yedeği alınır.
                Log.Information("Geri yükleme öncesi otomatik güvenlik yedeği alınıyor...");
                var safetyRequest = new BackupRequest
                {
                    BackupType = BackupType.PreRestore,
                    IsRestoreSafetyBackup = true
                };
                // The safety backup is taken only after the staging copy has passed every check,
                // so a rejected file leaves no extra backup behind.
                var safetyResult = await _backupService.CreateBackupAsync(safetyRequest, cancellationToken);
                if (!safetyResult.IsSuccess)
                {
                    throw new InvalidOperationException("Geri yükleme öncesi güvenlik yedeği alınamadı: " + safetyResult.ErrorMessage);
                }
                // Set before extraction, so both the caller and the revert-failure message can
                // point to the safety backup even if a later step fails.
                result.SafetyBackupPath = safetyResult.FilePath;
                // The safety backup is extracted through OpenContent, which also unpacks gzip
                // content. This gives CopyIntoLiveAsync a plain SQLite file it can open for the
                // revert.
                safetyCopy = await BackupFiles.ExtractSqliteAsync(safetyResult.FilePath, cancellationToken);

                // 6. Canlı veritabanının içeriği yedeğin içeriğiyle değiştirilir.
                Log.Information("Canlı veritabanının içeriği yedekle değiştiriliyor...");
                await CopyIntoLiveAsync(staging, liveConnectionString, cancellationToken);
                // Set only after the copy returns. If CopyIntoLiveAsync itself throws, this flag
                // stays false and no revert is attempted.
                replaced = true;

                // 7. Yerleşimden sonra ikinci bir bütünlük denetimi: yarım kalmış dosya tespit edilir.
                if (!await _maintenanceService.HealthCheckAsync(cancellationToken))
                {
                    // Throwing here with replaced already true sends control to the catch block,
                    // which writes the safety copy back.
                    throw new InvalidOperationException("Geri yükleme sonrası veritabanı bütünlük denetimi başarısız.");
                }

                // 8. Eski bir sürümden alınmış yedeğin şemasını mevcut sürüme yükselt.
                await MigrateAsync(liveConnectionString, cancellationToken);

                // Success is recorded only at this point; a migration exception also reaches the
                // catch with replaced true and triggers the revert.
                result.IsSuccess = true;
                result.RestoredDatabaseName = Path.GetFileName(_connectionStringProvider.DatabasePath);
                Log.Information("Geri yükleme işlemi başarıyla tamamlandı.");

                await _auditService.LogActionAsync(
                    "RestoreSuccess",
                    "BackupHistory",
                    Guid.Empty,
                    $"Geri yükleme başarıyla tamamlandı. Kaynak yedek: {Path.GetFileName(request.BackupFilePath)}");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Geri yükleme işlemi sırasında hata.");
                // The exception message becomes the user-facing error, so each throw above carries
                // readable text.
                result.ErrorMessage = ex.Message;
                result.IsSuccess = false;

                // A revert needs both conditions: the live file was replaced, and the safety copy
                // was extracted.
                if (replaced && safetyCopy != null)
                {
                    // Geri dönüş: canlı veri değiştirildikten sonra bir hata oluştuysa
                    // güvenlik yedeği canlı veritabanına geri yazılır.
                    try
                    {
                        Log.Warning("Hata sonrası geri dönülüyor: güvenlik yedeği canlı veritabanına yazılıyor...");
                        // Uses CancellationToken.None so that a cancelled restore still completes
                        // its revert, which uses the same page copy as the forward step.
                        await CopyIntoLiveAsync(safetyCopy, liveConnectionString, CancellationToken.None);
                        Log.Information("Geri dönüş başarılı: önceki veri geri yazıldı.");
                    }
                    catch (Exception revertEx)
                    {
                        Log.Fatal(revertEx, "Geri dönüş başarısız! Önceki veri güvenlik yedeğinde duruyor: '{Path}'", result.SafetyBackupPath);
                        // The safety backup path is appended so the user still knows where the
                        // previous data is.
                        result.ErrorMessage += " Önceki veri geri yazılamadı; güvenlik yedeği: " + result.SafetyBackupPath;
                    }
                }

                // Any audit failure is only logged, so it cannot replace the restore error already
                // stored in the result.
                try
                {
                    await _auditService.LogActionAsync(
                        "RestoreFailure",
                        "BackupHistory",
                        Guid.Empty,
                        $"Geri yükleme hatası: {result.ErrorMessage}");
                }
                catch (Exception auditEx)
                {
                    Log.Warning(auditEx, "Geri yükleme hatası denetim kaydına yazılamadı.");
                }
            }
            finally
            {
                // Deletes only the extracted temporary copies and their side files; the safety
                // backup file at SafetyBackupPath is kept.
                BackupFiles.DeleteQuietly(staging);
                BackupFiles.DeleteQuietly(safetyCopy);
            }

            return result;
        }

        /// <summary>
        /// Geçici yedek kopyasını değiştirmeden denetler:
        ///   • Uygulanmış her migration bu sürümde bilinmelidir; daha yeni bir sürümle
        ///     alınmış yedek reddedilir.
        ///   • Yedekte işletme bilgisi ve en az bir kullanıcı bulunmalıdır.
        /// </summary>
        private static async Task VerifyStagingAsync(string stagingPath, CancellationToken ct)
        {
            // The staging copy is only read here; nothing in this method writes to it.
            await using var conn = await SqliteDb.OpenAsync(SqliteDb.ConnectionString(stagingPath), ct);

            // 1) Migration yazıtı: yedek bu sürümden daha yeniyse geri yükleme durur.
            var applied = new List<string>();
            await using (var cmd = conn.CreateCommand())
            {
                // If the backup has no migration history table, SQLite raises an error here. It
                // reaches the restore's catch before live data changes.
                cmd.CommandText = "SELECT \"MigrationId\" FROM \"__EFMigrationsHistory\" ORDER BY \"MigrationId\"";
                await using var rd = await cmd.ExecuteReaderAsync(ct);
                while (await rd.ReadAsync(ct))
                {
                    applied.Add(rd.GetString(0));
                }
            }

            // This context is opened on the staging file only to read the migration IDs built into
            // this version. For example, if the backup lists A, B and C but this build knows only
            // A and B, C is unknown and the restore stops.
            await using (var knownContext = new GarmeVanDbContext(SqliteDb.Options(SqliteDb.ConnectionString(stagingPath))))
            {
                var known = knownContext.GetService<Microsoft.EntityFrameworkCore.Migrations.IMigrationsAssembly>()
                    .Migrations.Keys.ToHashSet(StringComparer.Ordinal);
                // A backup with fewer migrations than this build passes this check; MigrateAsync
                // later adds the missing ones to the live file.
                var unknown = applied.Where(m => !known.Contains(m)).ToList();
                if (unknown.Count > 0)
                {
                    throw new InvalidOperationException(
                        "Bu yedek Veresiye Pro'nun daha yeni bir sürümüyle alınmış; bu sürümde geri yüklenemez. Uygulamayı güncelleyip yeniden deneyin.");
                }
            }

            // 2) Zorunlu kayıtlar: işletme bilgisi ve kullanıcı bulunmalıdır.
            if (await Count("BusinessProfiles") == 0)
            {
                throw new InvalidOperationException("Doğrulama hatası: yedekte işletme bilgisi bulunamadı.");
            }
            if (await Count("AppUsers") == 0)
            {
                throw new InvalidOperationException("Doğrulama hatası: yedekte kullanıcı bulunamadı.");
            }

            // These counts are only logged; zero customers or transactions does not stop the
            // restore.
            long customers = await Count("Customers");
            long transactions = await Count("AccountTransactions");
            Log.Information("Geri yükleme kopyası denetlendi. Cariler: {Customers}, işlemler: {Transactions}.", customers, transactions);
            // Releases the pooled handle on the staging file so that DeleteQuietly can remove it
            // afterwards.
            SqliteConnection.ClearPool(conn);

            // A local function that reuses the open connection and token; the table names passed
            // in are fixed literals above.
            async Task<long> Count(string table)
            {
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = $"SELECT COUNT(*) FROM \"{table}\"";
                var value = await cmd.ExecuteScalarAsync(ct);
                // SQLite returns COUNT(*) as an integer, which is widened to long here.
                return Convert.ToInt64(value);
            }
        }

        /// <summary>
        /// Kaynak dosyanın içeriğini SQLite yedekleme API'siyle canlı veritabanına kopyalar,
        /// ardından WAL günlük kipini yeniden etkinleştirir ve bağlantı havuzlarını boşaltır.
        /// </summary>
        private static async Task CopyIntoLiveAsync(string sourcePath, string liveConnectionString, CancellationToken ct)
        {
            // Clears pooled connections so that no cached handle stays open on the live file while
            // its pages are overwritten.
            SqliteConnection.ClearAllPools();

            await using var source = await SqliteDb.OpenAsync(SqliteDb.ConnectionString(sourcePath), ct);
            await using var live = await SqliteDb.OpenAsync(liveConnectionString, ct);
            // The SQLite backup API copies every page of the source into the live database,
            // replacing its whole content with the source's content.
            source.BackupDatabase(live);

            await using var cmd = live.CreateCommand();
            // Runs after the page copy so the live file ends in WAL mode, whatever journal mode
            // the source file used; the returned mode is ignored.
            cmd.CommandText = "PRAGMA journal_mode = WAL;";
            await cmd.ExecuteScalarAsync(ct);
            await live.CloseAsync();
            // Clears the pools again so later connections open the replaced file fresh instead of
            // reusing handles from before the copy.
            SqliteConnection.ClearAllPools();
        }

        /// <summary>
        /// Canlı veritabanına bu sürümün bekleyen migration'larını uygular; eski bir
        /// sürümden alınmış yedeğin şeması böylece mevcut sürüme yükseltilir.
        /// </summary>
        private static async Task MigrateAsync(string liveConnectionString, CancellationToken ct)
        {
            await using var context = new GarmeVanDbContext(SqliteDb.Options(liveConnectionString));
            // Applies only the migrations missing from the live history table; if none are
            // missing, nothing changes.
            await context.Database.MigrateAsync(ct);
        }
    }
}
