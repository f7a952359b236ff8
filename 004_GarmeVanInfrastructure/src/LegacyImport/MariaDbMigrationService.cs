/*
 * Moves data from a legacy MariaDB installation into the SQLite target, but only when a stored
 * legacy config exists and the target is still untouched. RunIfNeededAsync first opens the target
 * briefly to look for a completion or skip marker and for any non-empty table, then closes it
 * again. Only after that does it hand the connection string to the importer. The config's
 * connection strings are tried in order until one succeeds or fails with something other than an
 * unreachable source. SkipAsync writes the skip marker, and every later RunIfNeededAsync call then
 * returns NotNeeded before checking tables.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Serilog;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Services;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Infrastructure.LegacyImport;

/// <summary>
/// Önceki sürümün MariaDB kurulumu bulunursa ve yeni veritabanı boşsa veriyi yeni veritabanına aktarır.
/// Aktarım daha önce tamamlandıysa, kullanıcı atlamayı onayladıysa ya da yeni veritabanında veri varsa hiçbir şey yapmaz.
/// </summary>
public sealed class MariaDbMigrationService(
    DbConnectionStringProvider target,
    LegacyMariaDbConfigStore store) : IMariaDbMigrationService
{
    /// <summary>
    /// Settings key whose presence means the user chose to start with an empty database; SkipAsync
    /// writes it and RunIfNeededAsync checks for it.
    /// </summary>
    private const string SkipKey = "LegacyImport.MariaDbSkippedAt";

    public async Task<MariaDbMigrationOutcome> RunIfNeededAsync(CancellationToken cancellationToken = default)
    {
        LegacyMariaDbConfig? config = store.Read();
        // With no stored legacy config there is nothing to migrate, and the target database is
        // never opened.
        if (config is null)
        {
            return new MariaDbMigrationOutcome(MariaDbMigrationStatus.NotNeeded, null, null);
        }

        string cs = target.GetConnectionString();
        SqliteImportTarget sqlite = await SqliteImportTarget.OpenAsync(cs, cancellationToken);
        try
        {
            // Either marker makes the run a no-op; the completion key is only read here, never
            // written by this class.
            bool recorded = await sqlite.HasSettingAsync("LegacyImport.MariaDbCompletedAt", cancellationToken)
                || await sqlite.HasSettingAsync(SkipKey, cancellationToken);
            if (recorded)
            {
                return new MariaDbMigrationOutcome(MariaDbMigrationStatus.NotNeeded, null, null);
            }

            IReadOnlyList<string> filled = await sqlite.NonEmptyTablesAsync(cancellationToken);
            if (filled.Count > 0)
            {
                // MariaDB ayarı var ama yeni veritabanında veri birikmiş: mevcut verinin üzerine yazmamak için
                // aktarımı yapma.
                Log.Information(
                    "MariaDB dönemi yapılandırması var ama yeni veritabanında veri var; otomatik aktarım yapılmadı ({Tables}).",
                    string.Join(", ", filled));
                return new MariaDbMigrationOutcome(MariaDbMigrationStatus.NotNeeded, null, null);
            }
        }
        finally
        {
            // The finally block disposes the target connection on the early returns too, before
            // the import begins; the importer then works from the same connection string on its
            // own.
            await sqlite.DisposeAsync();
        }

        Log.Information(
            "MariaDB dönemi kurulumu bulundu ({Host}:{Port}); veri yeni veritabanına aktarılıyor.",
            config.Host,
            config.Port);

        // Stays null only when ConnectionStrings yields no entries, which the failure branch below
        // reports as a connection failure.
        LegacyImportResult? result = null;
        // Bağlantı dizilerini sırayla dene; kaynağa ulaşılamadıysa sıradakine geç.
        foreach (string source in config.ConnectionStrings())
        {
            result = await new MariaDbLegacyImporter().ImportFromServerAsync(
                source,
                cs,
                new MariaDbLegacyImporter.Options { SourceKind = LegacySourceKind.MariaDbDatabase },
                cancellationToken);

            // Only a SourceUnavailable failure moves on to the next string. For example, with
            // three strings where the first is unreachable and the second fails with another code,
            // the third is never tried and the second's failure is what gets reported.
            if (result.IsSuccess || result.ErrorCode != "SourceUnavailable")
            {
                break;
            }
        }

        // Clears pooled SQLite connections left over from the import, whether it succeeded or
        // failed.
        SqliteConnection.ClearAllPools();

        if (result is not null && result.IsSuccess)
        {
            foreach (LegacyTableCount table in result.Tables)
            {
                Log.Information(
                    "MariaDB aktarımı: {Table} kaynak {Source}, aktarılan {Imported}",
                    table.Table,
                    table.Source,
                    table.Imported);
            }

            // The record count in the message is the sum of Imported over all tables;
            // CustomersVerified is taken from the importer's result.
            return new MariaDbMigrationOutcome(
                MariaDbMigrationStatus.Imported,
                $"Önceki sürümün verisi yeni veritabanına aktarıldı ve doğrulandı ({result.Tables.Sum(t => t.Imported)} kayıt; {result.CustomersVerified} müşterinin bakiyesi aynı).",
                result);
        }

        // A null result and an unreachable source on the last string tried both produce the
        // service-and-port message; any other failure passes the importer's own ErrorMessage
        // through.
        string detail = result?.ErrorCode == "SourceUnavailable" || result is null
            ? $"Önceki sürümün veritabanı servisine ({config.ServiceName}, port {config.Port}) bağlanılamadı."
            : result.ErrorMessage;

        // Veri kaybı yok: önceki sürümün verisi bilgisayarda duruyor; aktarım daha sonra yeniden denenebilir.
        return new MariaDbMigrationOutcome(
            MariaDbMigrationStatus.Failed,
            detail + " Önceki sürümün verisi bu bilgisayarda duruyor ve silinmedi. Bilgisayarı yeniden başlatıp tekrar deneyin ya da kurulumu yeniden çalıştırın (kurulum servisi başlatır). Önceki sürümün .sql.gz yedeği varsa boş veritabanıyla başlayıp Yedekleme > \"Eski Sürüm Verisini İçe Aktar\" ile aktarabilirsiniz.",
            result);
    }

    public async Task SkipAsync(CancellationToken cancellationToken = default)
    {
        SqliteImportTarget sqlite = await SqliteImportTarget.OpenAsync(target.GetConnectionString(), cancellationToken);
        try
        {
            // Deletes any earlier skip row first, so the key exists exactly once after the insert
            // below.
            await sqlite.ExecAsync(
                @"DELETE FROM ""ApplicationSettings"" WHERE ""Key"" = @k",
                cancellationToken,
                ("@k", SkipKey));

            string now = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            // The value array must follow the column order: new GUID Id, skip key, UTC round-trip
            // timestamp as Value, type name, not encrypted, creation time, and RowStatus 1.
            await sqlite.InsertAsync("ApplicationSettings", ["Id", "Key", "Value", "ValueType", "IsEncrypted", "CreatedAt", "RowStatus"], [[
                Guid.NewGuid().ToString("D"), SkipKey, now, "System.String", false, DateTime.UtcNow, 1]], cancellationToken);

            Log.Warning("Kullanıcı MariaDB dönemi verisi aktarılamadan boş veritabanıyla başlamayı onayladı.");
        }
        finally
        {
            await sqlite.DisposeAsync();
        }
    }
}
