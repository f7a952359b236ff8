/*
 * Takes a live SQLite snapshot of the running database, checks its integrity, gzips it into a
 * staging file and then moves it into the backup folder. It records a history row and an audit
 * entry for both success and failure, then prunes old successful Manual/Auto archives by a
 * retention count. A process-wide lease from ApplicationLockState keeps any other backup or
 * restore from running at the same time. Separately, it can export the main business tables as one
 * compact JSON document, and it lists the backup history newest first.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Serilog;
using GarmeVan.Application.Common;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Infrastructure.Services;

/// <summary>
/// SQLite online backup engine with gzipped sqlite archives.
/// Delivers:
/// 1. Live backup of the running database through the SQLite online backup API.
/// 2. Full compression with built-in DB integrity checks.
/// 3. Atomic success: temporary file-based staging before the final archive is moved in place.
/// </summary>
public class BackupService : IBackupService
{
    /// <summary>
    /// Compound suffix for every archive name; CreateBackupAsync strips exactly this length from
    /// the final path to derive the snapshot file name.
    /// </summary>
    public const string FileExtension = ".sqlite.gz";

    private readonly GarmeVanDbContext _context;
    private readonly DbConnectionStringProvider _connectionStringProvider;
    private readonly IDatabaseHealthService _databaseHealthService;
    private readonly IBackupValidationService _validationService;
    private readonly IAuditService _auditService;
    private readonly ISettingsService _settingsService;
    private readonly ICurrentTenantProvider _tenantProvider;

    public BackupService(
        GarmeVanDbContext context,
        DbConnectionStringProvider connectionStringProvider,
        IDatabaseHealthService databaseHealthService,
        IBackupValidationService validationService,
        IAuditService auditService,
        ISettingsService settingsService,
        ICurrentTenantProvider tenantProvider)
    {
        _context = context;
        _connectionStringProvider = connectionStringProvider;
        _databaseHealthService = databaseHealthService;
        _validationService = validationService;
        _auditService = auditService;
        _settingsService = settingsService;
        _tenantProvider = tenantProvider;
    }

    /// <summary>
    /// Runs checks, snapshot, integrity check, gzip, hash, move and validation in that order, and
    /// stops at the first failure. Errors are caught and reported through result.ErrorMessage
    /// instead of being thrown. History, audit and retention cleanup then run whatever the outcome.
    /// </summary>
    public async Task<BackupResult> CreateBackupAsync(BackupRequest request, CancellationToken cancellationToken = default)
    {
        // Local time is used here because it becomes the yyyy-MM-dd_HH-mm-ss stamp in the file
        // name as well as the result's StartedAt.
        var startedAt = DateTimeOffset.Now;
        var result = new BackupResult { StartedAt = startedAt, IsSuccess = false };
        // The using declaration holds the lease until the method returns, so the history write and
        // the retention cleanup also run under the lock. A null lease means another backup or
        // restore holds it, and the method returns a failed result without touching any files.
        using var operationLease = ApplicationLockState.TryEnterBackupOrRestore(request.IsRestoreSafetyBackup);
        if (operationLease is null)
        {
            result.ErrorMessage = "Aynı anda birden fazla yedekleme veya geri yükleme işlemi çalıştırılamaz.";
            result.CompletedAt = DateTimeOffset.Now;
            result.DurationMs = (long)(result.CompletedAt - startedAt).TotalMilliseconds;
            return result;
        }

        var dbPath = _connectionStringProvider.DatabasePath;
        var dbName = Path.GetFileName(dbPath);

        // Determine target backup destination
        string targetDir = request.TargetDirectory ?? AppPaths.DefaultBackupFolder;

        // Both staging paths start null so the catch block can tell which of them were ever
        // created and need removing.
        string? tempPath = null;
        string? snapshotPath = null;
        try
        {
            // 1. Validate target directory security
            var fullPathDir = Path.GetFullPath(targetDir);
            var systemRoot = Path.GetPathRoot(Environment.SystemDirectory);
            // Rejects any target whose full path begins with the system drive's Windows folder,
            // compared case-insensitively.
            if (fullPathDir.StartsWith(Path.Combine(systemRoot ?? "", "Windows"), StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Sistem klasörlerine yedek yazılması güvenlik nedeniyle engellenmiştir.");
            }

            if (!File.Exists(dbPath))
            {
                throw new InvalidOperationException("Yedeklenecek veritabanı dosyası bulunamadı.");
            }

            // Creates the folder if it is missing. The throwaway write test that follows surfaces
            // permission errors before the long snapshot starts.
            Directory.CreateDirectory(fullPathDir);

            // Write test
            var testFile = Path.Combine(fullPathDir, $"write_test_{Guid.NewGuid():N}.tmp");
            await File.WriteAllTextAsync(testFile, "test", cancellationToken);
            File.Delete(testFile);

            // Check disk free space
            var dbSize = new FileInfo(dbPath).Length + (File.Exists(dbPath + "-wal") ? new FileInfo(dbPath + "-wal").Length : 0);
            var driveInfo = new DriveInfo(Path.GetPathRoot(fullPathDir)!);
            // Needs at least twice the database size or 50 MB, whichever is larger. For example, a
            // 10 MB database gives 20 MB, so 50 MB is required, while a 40 MB database requires 80
            // MB.
            var requiredSpace = Math.Max(dbSize * 2L, 50L * 1024 * 1024); // Require at least dbSize * 2 or 50 MB
            if (driveInfo.AvailableFreeSpace < requiredSpace)
            {
                throw new InvalidOperationException($"Disk alanı yetersiz. Gerekli: {requiredSpace / 1024 / 1024} MB, Mevcut: {driveInfo.AvailableFreeSpace / 1024 / 1024} MB");
            }

            // 2. Prepare backup paths
            var dbNameBase = "VeresiyePro";
            // Any BackupType not listed, including Manual and Auto, gets the "Manual" label in the
            // file name.
            var typeStr = request.BackupType switch
            {
                BackupType.Shutdown => "OnExit",
                BackupType.PreRestore => "BeforeRestore",
                BackupType.PreUpgrade => "BeforeUpgrade",
                BackupType.PreMigration => "BeforeMigration",
                _ => "Manual"
            };
            var timestamp = startedAt.ToString("yyyy-MM-dd_HH-mm-ss");
            var baseFileName = $"{dbNameBase}_{typeStr}_{timestamp}";

            var fileName = baseFileName + FileExtension;
            var finalPath = Path.Combine(fullPathDir, fileName);

            // Ensure uniqueness if multiple backups occur in the same second
            int counter = 1;
            // When the name is already taken, numbered names _1, _2 and so on are tried in turn
            // until one is free, so an existing archive is never overwritten.
            while (File.Exists(finalPath))
            {
                fileName = $"{baseFileName}_{counter++}{FileExtension}";
                finalPath = Path.Combine(fullPathDir, fileName);
            }

            // For "X.sqlite.gz", the snapshot becomes "X.snapshot.tmp" and the gzip staging file
            // becomes "X.sqlite.gz.tmp", both in the same folder as the final archive.
            snapshotPath = finalPath[..^FileExtension.Length] + ".snapshot.tmp";
            tempPath = finalPath + ".tmp";
            result.FileName = fileName;
            result.FilePath = finalPath;

            Log.Information("SQLite çevrimiçi yedeği başlatılıyor. Hedef: '{FilePath}'", finalPath);

            // No history row exists yet, so the start entry carries Guid.Empty as its entity id.
            await _auditService.LogActionAsync("BackupStart", nameof(BackupHistory), Guid.Empty, "Yedekleme işlemi başlatıldı. Tür: " + typeStr);

            // Perform SQLite live backup into an atomic snapshot, then validate and gzip the snapshot.
            await SqliteDb.BackupToFileAsync(_connectionStringProvider.GetConnectionString(), snapshotPath, cancellationToken);

            // Opens the uncompressed snapshot on its own connection and requires the integrity
            // check to return exactly "ok" before anything is compressed.
            await using (var check = await SqliteDb.OpenAsync(SqliteDb.ConnectionString(snapshotPath, false), cancellationToken))
            {
                var status = await SqliteDb.IntegrityCheckAsync(check, cancellationToken);
                if (status != "ok") throw new InvalidOperationException("Yedek kopyası bütünlük denetiminden geçmedi: " + status);
            }

            // Releases pooled SQLite connections so that no pooled handle keeps the snapshot file
            // open when it is read and deleted.
            SqliteConnection.ClearAllPools();

            // Gzip the snapshot into the temp file.
            await using (var sourceStream = File.OpenRead(snapshotPath))
            await using (var destStream = File.Create(tempPath))
            await using (var gzipStream = new GZipStream(destStream, CompressionLevel.Optimal))
            {
                // The three nested usings close the gzip stream before the file stream. That
                // flushes the final compressed block before the length check and the hash read
                // below.
                await sourceStream.CopyToAsync(gzipStream, cancellationToken);
            }
            // The snapshot is deleted as soon as the archive is written; nulling the path keeps
            // the catch block from trying to delete it again.
            File.Delete(snapshotPath);
            snapshotPath = null;

            var tempInfo = new FileInfo(tempPath);
            // An empty archive is treated as a failed backup.
            if (tempInfo.Length == 0)
            {
                throw new InvalidOperationException("Yedek dosyası oluşturulamadı veya boş dosya üretildi.");
            }

            // The recorded size is the compressed size, not the database size.
            result.FileSizeBytes = tempInfo.Length;

            // Compute hash
            using (var sha = SHA256.Create())
            {
                using var sourceStream = File.OpenRead(tempPath);
                var hashBytes = await sha.ComputeHashAsync(sourceStream, cancellationToken);
                // The hash is taken over the gzip bytes and stored as lowercase hex.
                result.Sha256Hash = Convert.ToHexString(hashBytes).ToLowerInvariant();
            }

            // Atomic replace
            if (File.Exists(finalPath))
            {
                // The uniqueness loop already chose a free name, so this delete only matters if a
                // file appeared at that path in the meantime.
                File.Delete(finalPath);
            }
            File.Move(tempPath, finalPath);

            // Validation runs on the archive after the move, at its final location.
            var validation = await _validationService.ValidateBackupAsync(finalPath, cancellationToken);
            result.ValidationResult = validation.Status;
            // Only the status "Invalid" fails the backup, and the message quotes the last two
            // validation log lines. Any other status counts as success and is still stored in
            // ValidationResult.
            if (validation.Status == "Invalid")
            {
                throw new InvalidOperationException("Yedek dosyası yazıldı ama doğrulanamadı: " + string.Join(" ", validation.Logs.TakeLast(2)));
            }

            result.IsSuccess = true;
            Log.Information("Yedekleme başarıyla tamamlandı: '{FilePath}'", finalPath);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Yedek oluşturulurken hata.");
            result.ErrorMessage = ex.Message;
            result.IsSuccess = false;

            // Clean up temporary partial items
            foreach (var path in new[] { tempPath, snapshotPath })
            {
                if (path != null && File.Exists(path))
                {
                    try { File.Delete(path); } catch { }
                }
            }
        }

        // CompletedAt and DurationMs are fixed here, so they do not include the time spent on
        // history, audit and cleanup.
        result.CompletedAt = DateTimeOffset.Now;
        result.DurationMs = (long)(result.CompletedAt - startedAt).TotalMilliseconds;

        // Save BackupHistory and AuditLog
        try
        {
            // A history row is written for failed runs too. FileName, FilePath and Sha256Hash stay
            // null when the failure came before they were set.
            var history = new BackupHistory
            {
                Id = Guid.NewGuid(),
                BackupType = request.BackupType,
                FilePath = result.FilePath,
                FileName = result.FileName,
                FileSizeBytes = result.FileSizeBytes,
                IsSuccessful = result.IsSuccess,
                ErrorMessage = result.ErrorMessage,
                DatabaseVersion = await _databaseHealthService.GetDatabaseVersionAsync(cancellationToken),
                DatabaseName = dbName,
                AppVersion = typeof(BackupService).Assembly.GetName().Version?.ToString(3) ?? "Bilinmiyor",
                StartedAt = result.StartedAt,
                CompletedAt = result.CompletedAt,
                DurationMs = result.DurationMs,
                Sha256Hash = result.Sha256Hash,
                ValidationResult = result.ValidationResult,
                CreatedAt = DateTimeOffset.UtcNow
            };
            _context.BackupHistories.Add(history);
            await _context.SaveChangesAsync(cancellationToken);

            // The audit entry is linked to the new history row's id, so it must follow
            // SaveChangesAsync.
            await _auditService.LogActionAsync(
                result.IsSuccess ? "BackupSuccess" : "BackupFailure",
                nameof(BackupHistory),
                history.Id,
                result.IsSuccess ? "Yedek başarıyla tamamlandı. Dosya: " + result.FileName : "Yedekleme hatası: " + result.ErrorMessage);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Yedek dosyası oluşturuldu ancak geçmiş/audit kaydı yazılamadı. Dosya: '{FilePath}'", result.FilePath);
        }

        // Clean Old Backups (only on standard manual/auto-daily completion, not safety pre-backups)
        if (result.IsSuccess && (request.BackupType == BackupType.Manual || request.BackupType == BackupType.Auto))
        {
            await CleanOldBackupsAsync(cancellationToken);
        }

        return result;
    }

    public async Task<List<BackupHistory>> GetBackupHistoryAsync(CancellationToken cancellationToken = default)
    {
        // Read-only and untracked, newest first by CreatedAt.
        return await _context.BackupHistories
            .AsNoTracking()
            .OrderByDescending(b => b.CreatedAt)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Keeps the newest retentionCount successful Manual/Auto backups and deletes the older archive
    /// files. All errors are logged and swallowed, so a failed cleanup never fails the backup that
    /// started it.
    /// </summary>
    public async Task CleanOldBackupsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Retrieve configuration for retention count
            var retentionSetting = await _context.ApplicationSettings.AsNoTracking()
                .FirstOrDefaultAsync(s => s.Key == "BackupRetentionCount", cancellationToken);

            int retentionCount = 30; // Default setting
            if (retentionSetting != null && int.TryParse(retentionSetting.Value, out var parsedCount))
            {
                retentionCount = parsedCount;
            }

            // Query only auto/manual backups from history (ordered by CreatedAt descending)
            var autoBackups = await _context.BackupHistories
                .Where(b => b.IsSuccessful && (b.BackupType == BackupType.Manual || b.BackupType == BackupType.Auto))
                .OrderByDescending(b => b.CreatedAt)
                .ToListAsync(cancellationToken);

            // For example, with 35 matching rows and a count of 30, Skip(30) below selects the 5
            // oldest rows.
            if (autoBackups.Count <= retentionCount)
            {
                return; // Nothing to delete
            }

            // Identify items to delete
            var backupsToRemove = autoBackups.Skip(retentionCount).ToList();

            var defaultFolder = AppPaths.DefaultBackupFolder;
            var legacyFolder = AppPaths.LegacyBackupFolder;

            // Resolve configured BackupFolder to check if files inside custom folders can be removed safely
            var configuredFolder = await _settingsService.GetSettingAsync("BackupFolder", default) ?? defaultFolder;

            foreach (var backup in backupsToRemove)
            {
                var fullPath = Path.GetFullPath(backup.FilePath);
                var isInSafeFolder = IsPathWithinDirectory(fullPath, defaultFolder) ||
                                     IsPathWithinDirectory(fullPath, legacyFolder) ||
                                     IsPathWithinDirectory(fullPath, configuredFolder);

                // Rows whose file is already gone are skipped. The history rows themselves are not
                // removed; only the files are deleted.
                if (File.Exists(fullPath) && isInSafeFolder)
                {
                    // Each delete has its own try, so one locked file does not stop the remaining
                    // deletions.
                    try
                    {
                        File.Delete(fullPath);
                        Log.Information("Saklama politikası gereği eski yedek dosyası silindi: '{FilePath}'", fullPath);

                        await _auditService.LogActionAsync(
                            "BackupRetentionDelete",
                            nameof(BackupHistory),
                            backup.Id,
                            "Saklama politikası gereği eski dosya silindi: " + backup.FileName);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Eski yedek dosyası silinemedi: '{FilePath}'", fullPath);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Saklama politikası temizliği sırasında hata oluştu.");
        }
    }

    /// <summary>
    /// Builds one anonymous object with a header (version 1, current tenant id, UTC time) and ten
    /// table projections. Each query is awaited before the next one starts, so the context never
    /// runs two queries at once. Only the listed columns are exported.
    /// </summary>
    public async Task<byte[]> ExportTenantDataJsonAsync(CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantProvider.CurrentTenantId;
        var nowUtc = DateTimeOffset.UtcNow;

        var export = new
        {
            version = 1,
            tenantId,
            exportDateUtc = nowUtc,
            customers = await _context.Customers.AsNoTracking()
                .Select(x => new
                {
                    x.Id,
                    x.CustomerCode,
                    x.FullName,
                    x.Phone,
                    x.SecondaryPhone,
                    x.Address,
                    x.Notes,
                    x.CreditLimit,
                    x.OpeningBalance,
                    x.OpeningBalanceType,
                    x.IsActive,
                    x.CreatedAt
                }).ToListAsync(cancellationToken),
            accountTransactions = await _context.AccountTransactions.AsNoTracking()
                .Select(x => new
                {
                    x.Id,
                    x.CustomerId,
                    x.TransactionNumber,
                    x.TransactionType,
                    x.TransactionDate,
                    x.DueDate,
                    x.Amount,
                    x.Description,
                    x.PaymentMethodId,
                    x.ReferenceNumber,
                    x.Status,
                    x.CancelledAt,
                    x.CancellationReason,
                    x.RelatedTransactionId,
                    x.CreatedAt
                }).ToListAsync(cancellationToken),
            paymentMethods = await _context.PaymentMethods.AsNoTracking()
                .Select(x => new
                {
                    x.Id,
                    x.Name,
                    x.IsActive,
                    x.SortOrder
                }).ToListAsync(cancellationToken),
            expenses = await _context.Expenses.AsNoTracking()
                .Select(x => new
                {
                    x.Id,
                    x.Category,
                    x.Amount,
                    x.ExpenseDate,
                    x.Description,
                    x.PaymentMethodId,
                    x.CreatedAt
                }).ToListAsync(cancellationToken),
            products = await _context.Products.AsNoTracking()
                .Select(x => new
                {
                    x.Id,
                    x.Name,
                    x.Sku,
                    x.Barcode,
                    x.Unit,
                    x.SalePrice,
                    x.CostPrice,
                    x.LowStockThreshold,
                    x.Description,
                    x.IsActive,
                    x.CreatedAt
                }).ToListAsync(cancellationToken),
            stockMovements = await _context.StockMovements.AsNoTracking()
                .Select(x => new
                {
                    x.Id,
                    x.ProductId,
                    x.MovementType,
                    x.Quantity,
                    x.MovementDate,
                    x.Description,
                    x.ReferenceNumber,
                    x.CreatedAt
                }).ToListAsync(cancellationToken),
            installmentPlans = await _context.InstallmentPlans.AsNoTracking()
                .Select(x => new
                {
                    x.Id,
                    x.CustomerId,
                    x.DebtTransactionId,
                    x.TotalAmount,
                    x.InstallmentCount,
                    x.StartDate,
                    x.IntervalMonths,
                    x.Status,
                    x.Description,
                    x.CreatedAt
                }).ToListAsync(cancellationToken),
            installments = await _context.Installments.AsNoTracking()
                .Select(x => new
                {
                    x.Id,
                    x.InstallmentPlanId,
                    x.SequenceNo,
                    x.DueDate,
                    x.Amount,
                    x.PaidAmount,
                    x.Status,
                    x.LastPaymentTransactionId
                }).ToListAsync(cancellationToken),
            customerTags = await _context.CustomerTags.AsNoTracking()
                .Select(x => new
                {
                    x.Id,
                    x.Name,
                    x.Color
                }).ToListAsync(cancellationToken),
            customerTagLinks = await _context.CustomerTagLinks.AsNoTracking()
                .Select(x => new
                {
                    x.Id,
                    x.CustomerId,
                    x.CustomerTagId
                }).ToListAsync(cancellationToken)
        };

        // Serialized as compact UTF-8 JSON. The property names keep their casing exactly as
        // written in the anonymous types.
        return JsonSerializer.SerializeToUtf8Bytes(export, new JsonSerializerOptions { WriteIndented = false });
    }

    /// <summary>
    /// Works out the file's path relative to the directory. Inside C:\B, the file C:\B\x.gz gives
    /// "x.gz" and returns true. The file C:\C\x.gz gives "..\C\x.gz" and returns false. A file on
    /// another drive yields a rooted path and also returns false.
    /// </summary>
    private static bool IsPathWithinDirectory(string filePath, string directoryPath)
    {
        var fullFile = Path.GetFullPath(filePath);
        var relative = Path.GetRelativePath(Path.GetFullPath(directoryPath), fullFile);
        return !Path.IsPathRooted(relative) && !relative.Equals("..", StringComparison.Ordinal) && !relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal);
    }
}
