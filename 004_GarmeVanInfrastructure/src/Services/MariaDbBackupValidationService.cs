/*
 * Checks a database backup file step by step and returns a result whose Logs list records each
 * check and whose Status is "Valid", "Invalid" or "Suspicious". The path, existence and non-zero
 * size checks can stop early with Invalid, while a wrong extension only adds a warning. The file
 * is opened twice: once to hash the raw bytes for the log, then again to read it as text,
 * decompressed when the name ends in ".gz", while looking for CREATE TABLE lines that name the
 * expected tables. How many of those tables turn up decides the final status.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Serilog;
using GarmeVan.Application.Services;
using GarmeVan.Application.DTOs;

namespace GarmeVan.Infrastructure.Services
{
    public class MariaDbBackupValidationService : IBackupValidationService
    {
        /// <summary>
        /// Tables a complete dump must define; each must appear in backticks on a CREATE TABLE
        /// line, and the array length (seven) is the count needed for Valid.
        /// </summary>
        private static readonly string[] ExpectedTables = new[]
        {
            "Customers",
            "AccountTransactions",
            "BusinessProfiles",
            "ApplicationSettings",
            "BackupHistories",
            "AuditLogs",
            "AppUsers"
        };

        public async Task<BackupValidationResult> ValidateBackupAsync(string filePath, CancellationToken cancellationToken = default)
        {
            // Starting as Invalid means every early return below reports Invalid without setting
            // the status again.
            var result = new BackupValidationResult
            {
                Status = "Invalid",
                FileSize = 0
            };

            if (string.IsNullOrEmpty(filePath))
            {
                result.Logs.Add("Hata: Dosya yolu boş.");
                return result;
            }

            var fileInfo = new FileInfo(filePath);
            if (!fileInfo.Exists)
            {
                result.Logs.Add($"Hata: '{filePath}' dosyası bulunamadı.");
                return result;
            }

            result.FileSize = fileInfo.Length;
            // Decompression depends only on a ".gz" ending, while the check below wants ".sql.gz"
            // or ".sql"; for example, "backup.tar.gz" is still decompressed but also gets the
            // extension warning.
            bool isGzip = filePath.EndsWith(".gz", StringComparison.OrdinalIgnoreCase);

            if (!filePath.EndsWith(".sql.gz", StringComparison.OrdinalIgnoreCase) && !filePath.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
            {
                result.Logs.Add("Uyarı: Dosya uzantısı '.sql.gz' veya '.sql' değil.");
            }
            else
            {
                result.Logs.Add("Dosya uzantısı doğrulandı.");
            }

            // An empty file stops here because there is nothing to hash or scan.
            if (fileInfo.Length == 0)
            {
                result.Logs.Add("Hata: Yedek dosyası sıfır bayt.");
                return result;
            }

            result.Logs.Add($"Dosya boyutu doğrulandı: {fileInfo.Length} bayt.");

            try
            {
                using var sha256 = SHA256.Create();
                using var stream = File.OpenRead(filePath);
                // The hash covers the bytes as stored, so a gzip file is hashed in compressed
                // form; it is only written to the log and does not affect Status.
                var hashBytes = await sha256.ComputeHashAsync(stream, cancellationToken);
                var hashString = new StringBuilder();
                foreach (var b in hashBytes)
                {
                    // Two lowercase hex digits per byte, giving a 64-character string for the
                    // 32-byte digest.
                    hashString.Append(b.ToString("x2"));
                }
                result.Logs.Add($"SHA-256 Özeti hesaplandı: {hashString}");
            }
            catch (Exception ex)
            {
                // Any read failure, including cancellation caught as an Exception, ends with
                // Invalid.
                result.Logs.Add($"Hata: Dosya okunamadı veya SHA-256 hesaplanamadı: {ex.Message}");
                return result;
            }

            try
            {
                var foundTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                await using var stream = File.OpenRead(filePath);
                await using Stream sqlStream = isGzip ? new GZipStream(stream, CompressionMode.Decompress) : stream;
                using var reader = new StreamReader(sqlStream, Encoding.UTF8);

                string? line;
                while ((line = await reader.ReadLineAsync(cancellationToken)) != null)
                {
                    // Only lines whose trimmed start is CREATE TABLE are checked, so the table
                    // name must be on that same line; for example, "CREATE TABLE `Customers` ("
                    // counts Customers, while the backticks stop "`AppUsersOld`" from counting as
                    // AppUsers.
                    if (line.TrimStart().StartsWith("CREATE TABLE", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var table in ExpectedTables)
                        {
                            if (!foundTables.Contains(table) && line.Contains($"`{table}`", StringComparison.OrdinalIgnoreCase))
                            {
                                foundTables.Add(table);
                            }
                        }

                        // Reading stops as soon as all seven tables have been seen, so a large
                        // dump is not read to its end; this check runs only after a CREATE TABLE
                        // line.
                        if (foundTables.Count == ExpectedTables.Length)
                        {
                            break;
                        }
                    }
                }

                result.Logs.Add($"Doğrulanan tablolar: {foundTables.Count} / {ExpectedTables.Length}");

                foreach (var expected in ExpectedTables)
                {
                    if (foundTables.Contains(expected))
                    {
                        result.Logs.Add($"  [OK] Tablo mevcut: {expected}");
                    }
                    else
                    {
                        result.Logs.Add($"  [EKSİK] Tablo bulunamadı: {expected}");
                    }
                }

                // With 7 of 7 found the result is Valid, with 3 of 7 it is Suspicious, and with 0
                // of 7 it is Invalid.
                if (foundTables.Count == ExpectedTables.Length)
                {
                    result.Status = "Valid";
                    result.Logs.Add("Yedek dosyası yapısı ve tüm ana tablolar başarıyla doğrulandı.");
                    // The database name is a fixed literal and the date comes from the file's
                    // local last-write time, not from anything inside the dump.
                    result.DatabaseName = "garmevan";
                    result.BackupDate = fileInfo.LastWriteTime.ToString("dd.MM.yyyy HH:mm");
                }
                else if (foundTables.Count > 0)
                {
                    result.Status = "Suspicious";
                    result.Logs.Add("Uyarı: Bazı ana tablolar yedek dosyasında bulunamadı.");
                }
                else
                {
                    result.Status = "Invalid";
                    result.Logs.Add("Hata: Yedek dosyası Veresiye Pro tablolarını içermiyor.");
                }
            }
            catch (Exception ex)
            {
                // Errors during the scan, such as corrupt gzip data, are logged through Serilog
                // and force Invalid, even if some tables were already counted.
                Log.Warning(ex, "Yedek dosyası taranırken hata oluştu: {FilePath}", filePath);
                result.Logs.Add($"Hata: Yedek dosyası taranırken istisna oluştu: {ex.Message}");
                result.Status = "Invalid";
            }

            return result;
        }
    }
}
