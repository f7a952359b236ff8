/*
 * Checks whether a file is a restorable backup and reports the outcome as a status string plus
 * user-facing log lines. Missing or empty files fail at once, and PostgreSQL and MariaDB dumps get
 * their own legacy statuses so the caller can send them to import instead of restore. For a SQLite
 * backup, the stored file is hashed with SHA-256. A temporary extracted copy is then opened for an
 * integrity check and a table check, and that copy is deleted on every exit path.
 */
using Microsoft.Data.Sqlite;
using Serilog;
using System.IO.Compression;
using System.Security.Cryptography;
using GarmeVan.Application.Common;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Services;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Infrastructure.Services;

/// <summary>
/// SQLite yedek doğrulayıcısı: dosya özeti (SHA-256), SQLite imza + bütünlük denetimi,
/// GZip'liyse önce çözülüp geçici bir dosyada denetlenir (çözüm, mevcut veritabanına DOKUNMAZ).
/// </summary>
public class SqliteBackupValidationService : IBackupValidationService
{
    /// <summary>
    /// Tables a backup must contain. How many are missing decides whether the result is Valid,
    /// Suspicious or Invalid.
    /// </summary>
    internal static readonly string[] ExpectedTables =
    [
        "Customers",
        "AccountTransactions",
        "BusinessProfiles",
        "ApplicationSettings",
        "BackupHistories",
        "AuditLogs",
        "AppUsers",
        "__EFMigrationsHistory"
    ];

    private static string DatabaseFileName => "veresiye.db";

    public async Task<BackupValidationResult> ValidateBackupAsync(
        string filePath, CancellationToken cancellationToken = default)
    {
        // Starts as Invalid so every early return reports failure unless a later step overwrites
        // the status.
        var result = new BackupValidationResult { Status = "Invalid" };

        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            result.Logs.Add("Hata: yedek dosyası bulunamadı.");
            return result;
        }

        var info = new FileInfo(filePath);
        result.FileSize = info.Length;

        if (info.Length == 0)
        {
            result.Logs.Add("Hata: yedek dosyası sıfır bayt.");
            return result;
        }

        // PostgreSQL dönemi yedekleri (PGDMP) yeni sürümde DOĞRUDAN geri yüklenmez;
        // "Eski sürüm yedeğini içe aktar" ile yeni sürüme aktarılır.
        var kind = BackupFiles.Detect(filePath);
        // Legacy dumps return before hashing and extraction, with a distinct status rather than
        // Invalid.
        if (kind == BackupFileKind.PostgresDump)
        {
            result.Status = "LegacyPostgres";
            result.Logs.Add("Bu dosya eski Veresiye Pro sürümünün (PostgreSQL dönemi) yedeği (\"PGDMP\" imzası).");
            result.Logs.Add("Geri Yükle ile değil, \"Eski sürüm yedeğini içe aktar\" ile yeni sürüme aktarılır; dosya değiştirilmez.");
            return result;
        }

        if (kind == BackupFileKind.MariaDbDump)
        {
            result.Status = "LegacyMariaDb";
            result.Logs.Add("Bu dosya Veresiye Pro 1.1.9–1.2.2 (MariaDB dönemi) yedeği; bu sürümde Geri Yükle ile açılmaz. " +
                            "Yedekleme ekranındaki \"Eski Sürüm Verisini İçe Aktar\" ile boş veritabanına aktarabilirsiniz. Dosya değiştirilmedi.");
            return result;
        }

        // Anything not detected as SQLite is rejected after the two legacy kinds have been
        // handled.
        if (kind != BackupFileKind.Sqlite)
        {
            result.Logs.Add("Hata: dosya Veresiye Pro yedeği değil (SQLite veritabanı imzası yok).");
            return result;
        }

        // Dosya özeti
        using var sha = SHA256.Create();
        // The hash covers the bytes of the file at filePath, so for a compressed backup it is the
        // hash of the compressed file, not of the extracted database.
        await using (var fs = File.OpenRead(filePath))
        {
            var hash = await sha.ComputeHashAsync(fs, cancellationToken);
            result.Logs.Add("SHA-256 özeti: " + Convert.ToHexString(hash).ToLowerInvariant());
        }

        // Bütünlük/tablo denetimi için (varsa) çözülmüş geçici dosya
        string? extracted = null;
        try
        {
            try
            {
                // Assigned inside the try so the finally block removes the temporary copy even
                // when a later step throws or returns early.
                extracted = await BackupFiles.ExtractSqliteAsync(filePath, cancellationToken);

                // The connection opens the extracted copy, not filePath.
                var cs = SqliteDb.ConnectionString(extracted, readOnly: false);
                await using var conn = await SqliteDb.OpenAsync(cs, cancellationToken);

                var integrity = await SqliteDb.IntegrityCheckAsync(conn, cancellationToken);
                // Any text other than "ok" from the integrity check is copied into the log, and
                // the method returns Invalid.
                if (integrity != "ok")
                {
                    result.Logs.Add("Hata: veritabanı bütünlük denetimi başarısız (" + integrity + ").");
                    return result;
                }
                result.Logs.Add("Bütünlük denetimi: ok.");

                // Case-insensitive matching, so a table stored as "customers" still satisfies
                // "Customers".
                var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                await using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'";
                    await using var rd = await cmd.ExecuteReaderAsync(cancellationToken);
                    while (await rd.ReadAsync(cancellationToken))
                        tables.Add(rd.GetString(0));
                }

                var missing = ExpectedTables.Where(t => !tables.Contains(t)).ToList();
                // With 8 expected tables and 3 missing, this logs "5 / 8".
                result.Logs.Add($"Doğrulanan tablolar: {ExpectedTables.Length - missing.Count} / {ExpectedTables.Length}");
                foreach (var m in missing)
                    result.Logs.Add("  [EKSİK] Tablo bulunamadı: " + m);

                if (missing.Count == 0)
                {
                    result.Status = "Valid";
                    result.DatabaseName = DatabaseFileName;
                    // The backup date comes from the file's last write time on disk, not from data
                    // inside the database.
                    result.BackupDate = info.LastWriteTime.ToString("dd.MM.yyyy HH:mm");
                    result.Logs.Add("Yedek dosyası yapısı ve tüm ana tablolar doğrulandı.");
                }
                else
                {
                    // Some tables missing gives Suspicious, and all 8 missing gives Invalid. For
                    // example, 3 missing gives Suspicious.
                    result.Status = missing.Count < ExpectedTables.Length ? "Suspicious" : "Invalid";
                }
            }
            catch (Exception ex) when (ex is SqliteException or IOException or InvalidDataException)
            {
                Log.Warning(ex, "Yedek dosyası açılamadı: {FilePath}", filePath);
                result.Logs.Add("Hata: yedek dosyası açılamadı (" + ex.GetType().Name + ").");
                result.Status = "Invalid";
            }
        }
        finally
        {
            // Also runs after the early return for a failed integrity check.
            BackupFiles.DeleteQuietly(extracted);
        }

        return result;
    }
}
