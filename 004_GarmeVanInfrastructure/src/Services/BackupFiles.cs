using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using GarmeVan.Infrastructure.LegacyImport;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Infrastructure.Services
{
    /// <summary>
    /// Bu sürümün kendi yedek dosyaları için küçük yardımcılar.
    ///   • Dosya türünü belirler (SQLite, eski PostgreSQL veya MariaDB yedeği);
    ///     gzip ile sıkıştırılmış içeriği de açar.
    ///   • İçeriği sıkıştırmadan geçici bir dosyaya açar, böylece geri yükleme ve
    ///     doğrulama aynı SQLite dosyaları üzerinde işlem yapar.
    ///   • Geçici kopyaları ve WAL yan dosyalarını siler.
    /// Eski (pg_dump custom format) dosyalar bilerek Geri Yükle için açılmaz:
    /// onları "Yedekleme ve Geri Yükle" ekranındaki İçe Aktar akışı okuyabilir.
    /// </summary>
    public static class BackupFiles
    {
        /// <summary>1.1.9–1.2.2 dönemi MariaDB yedeğinin neden reddedildiğini anlatan ortak mesaj.</summary>
        public const string LegacyMariaDbMessage =
            "Bu dosya Veresiye Pro 1.1.9–1.2.2 (MariaDB dönemi) yedeği; bu sürümde Geri Yükle ile açılmaz. " +
            "Yedekleme ekranındaki \"Eski Sürüm Verisini İçe Aktar\" ile boş veritabanına aktarabilirsiniz. Dosya değiştirilmedi.";

        /// <summary>
        /// Checked in a fixed order: pg_dump first, then the SQLite header, then the MariaDB or
        /// MySQL comment in the first 1 KB. Read errors give Unknown instead of throwing.
        /// </summary>
        public static BackupFileKind Detect(string path)
        {
            if (PgDumpFile.IsCustomDump(path))
            {
                return BackupFileKind.PostgresDump;
            }

            try
            {
                using var stream = OpenContent(path);
                var head = new byte[1024];
                var count = ReadUpTo(stream, head);
                // Compares the fixed 16-byte SQLite header, including its trailing NUL, so a file
                // shorter than 16 bytes is never treated as SQLite.
                if (count >= SqliteHeader.Length && head.AsSpan(0, SqliteHeader.Length).SequenceEqual(SqliteHeader))
                {
                    return BackupFileKind.Sqlite;
                }

                var text = System.Text.Encoding.UTF8.GetString(head, 0, count);
                if (text.Contains("-- MariaDB dump", StringComparison.Ordinal) ||
                    text.Contains("-- MySQL dump", StringComparison.Ordinal))
                {
                    return BackupFileKind.MariaDbDump;
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                Serilog.Log.Debug(ex, "Yedek dosyası türü okunamadı.");
            }

            return BackupFileKind.Unknown;
        }

        /// <summary>Yedek dosyasının SQLite içeriğini (gerekirse sıkıştırmayı açarak) okur.</summary>
        public static Stream OpenContent(string path)
        {
            var raw = File.OpenRead(path);
            var probe = new byte[2];
            var count = raw.Read(probe, 0, 2);
            raw.Position = 0;
            // These two bytes are the gzip magic number. Without them the raw stream is returned
            // from position 0, so plain files are read unchanged.
            if (count == 2 && probe[0] == 0x1F && probe[1] == 0x8B)
            {
                return new GZipStream(raw, CompressionMode.Decompress);
            }
            return raw;
        }

        /// <summary>İçeriği sıkıştırmadan geçici bir SQLite dosyasına açar; çağıran yolu silmekle yükümlüdür.</summary>
        public static async Task<string> ExtractSqliteAsync(string path, CancellationToken ct)
        {
            // A fresh GUID name in the temp folder, so concurrent or leftover extractions never
            // collide.
            var target = Path.Combine(Path.GetTempPath(), $"zv-restore-{Guid.NewGuid():N}.db");
            await using var source = OpenContent(path);
            await using var dest = File.Create(target);
            await source.CopyToAsync(dest, ct);
            return target;
        }

        /// <summary>Geçici dosyayı ve onun WAL/SHM/journal yan dosyalarını sessizce siler.</summary>
        public static void DeleteQuietly(string? path)
        {
            if (path is null)
            {
                return;
            }
            // Pooled handles would keep the files locked on Windows, so pools are cleared before
            // deleting.
            SqliteConnection.ClearAllPools();
            foreach (var suffix in new[] { "", "-wal", "-shm", "-journal" })
            {
                try
                {
                    if (File.Exists(path + suffix)) File.Delete(path + suffix);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        private static readonly byte[] SqliteHeader = System.Text.Encoding.ASCII.GetBytes("SQLite format 3\0");

        private static int ReadUpTo(Stream stream, byte[] buffer)
        {
            var total = 0;
            // A single Read may return fewer bytes, especially from GZipStream, so it loops until
            // the buffer is full or the stream ends.
            while (total < buffer.Length)
            {
                var read = stream.Read(buffer, total, buffer.Length - total);
                if (read == 0) break;
                total += read;
            }
            return total;
        }
    }
}
