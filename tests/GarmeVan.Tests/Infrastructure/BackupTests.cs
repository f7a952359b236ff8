/*
 * Runs backups and restores end to end against a seeded test database from TestDb. IBackupService
 * makes the backups, IBackupValidationService checks them and IRestoreService reads them back.
 * BackupFiles and SqliteDb let a test open the extracted SQLite file and change it between these
 * steps. The cases cover a round trip after data loss, refusal of a non-backup and of a backup
 * listing an unknown migration, retention pruning of manual backups, and the path policy for
 * backup files.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using GarmeVan.Application.Common;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;
using GarmeVan.Infrastructure.Services;

namespace GarmeVan.Tests.Infrastructure;

/// <summary>Backups and restores share one process-wide lock, so these tests run one at a time.</summary>
[Collection("BackupOrRestore")]
public class BackupTests
{
    /// <summary>
    /// Every test here starts from the development seed; the round trip test relies on its three
    /// customers and on transaction amounts summing to 2150.
    /// </summary>
    private static async Task<TestDb> SeededAsync()
    {
        var db = await TestDb.CreateAsync();
        await db.Get<IDatabaseHealthService>().SeedDevelopmentDataAsync();
        return db;
    }

    [Fact]
    public async Task ExitBackup_ThenRestore_GivesTheDataBack()
    {
        using var db = await SeededAsync();

        // As ApplicationShutdownService asks for it: the exit type, no folder (the default one).
        var backup = await db.Get<IBackupService>().CreateBackupAsync(new BackupRequest { BackupType = BackupType.Shutdown });
        Assert.True(backup.IsSuccess, backup.ErrorMessage);
        Assert.Equal(BackupValidationStatus.Valid, backup.ValidationResult);
        Assert.StartsWith(Path.Combine(AppPaths.DefaultBackupFolder, "VeresiyePro_OnExit_"), backup.FilePath);
        Assert.Contains(await db.Get<IBackupService>().GetBackupHistoryAsync(), h => h.IsSuccessful && h.FilePath == backup.FilePath);

        // Removes one customer and every transaction, so the restore must bring rows back rather
        // than just leave them in place.
        await using (var ctx = db.Context())
        {
            ctx.Customers.Remove(await ctx.Customers.SingleAsync(c => c.FullName == "Mehmet Kaya"));
            ctx.AccountTransactions.RemoveRange(ctx.AccountTransactions);
            await ctx.SaveChangesAsync();
        }

        var restore = await db.Get<IRestoreService>().RestoreBackupAsync(new RestoreRequest { BackupFilePath = backup.FilePath });
        Assert.True(restore.IsSuccess, restore.ErrorMessage);
        // A successful restore reports a safety backup file, and that file exists on disk.
        Assert.True(File.Exists(restore.SafetyBackupPath));

        await using var after = db.Context();
        // Ordered by customer code, the three seeded names and the 2150 total must match what
        // existed before the deletion.
        Assert.Equal(["Mehmet Kaya", "Ayşe Yılmaz", "Mustafa Demir"], await after.Customers.OrderBy(c => c.CustomerCode).Select(c => c.FullName).ToListAsync());
        Assert.Equal(2150m, (await after.AccountTransactions.Select(t => t.Amount).ToListAsync()).Sum());
    }

    [Fact]
    public async Task ValidationAndRestore_RefuseANonBackup_AndABackupFromANewerVersion()
    {
        using var db = await SeededAsync();
        // A plain text file with the backup extension, so only a check of its content can reject
        // it.
        var notBackup = Path.Combine(db.Folder, "notlar.sqlite.gz");
        await File.WriteAllTextAsync(notBackup, "Bu bir yedek değil.");

        var validation = await db.Get<IBackupValidationService>().ValidateBackupAsync(notBackup);
        Assert.Equal(BackupValidationStatus.Invalid, validation.Status);
        Assert.Contains("Hata: dosya Veresiye Pro yedeği değil (SQLite veritabanı imzası yok).", validation.Logs);
        var refused = await db.Get<IRestoreService>().RestoreBackupAsync(new RestoreRequest { BackupFilePath = notBackup });
        Assert.Equal("Seçilen yedek dosyası geçersiz veya Veresiye Pro tablolarını içermiyor.", refused.ErrorMessage);

        // A backup whose migration history lists a migration this build does not have.
        var backup = await db.Get<IBackupService>().CreateBackupAsync(new BackupRequest { TargetDirectory = Path.Combine(db.Folder, "b") });
        Assert.True(backup.IsSuccess, backup.ErrorMessage);
        // Extracts the backup to a plain SQLite file so a row can be written into its migration
        // history.
        var newer = await BackupFiles.ExtractSqliteAsync(backup.FilePath, default);
        await using (var conn = await SqliteDb.OpenAsync(SqliteDb.ConnectionString(newer), default))
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "INSERT INTO \"__EFMigrationsHistory\" VALUES ('29991231000000_Future', '99.0.0')";
            await cmd.ExecuteNonQueryAsync();
        }
        // Clears pooled connections so no cached connection holds the edited file open when
        // validation, restore and the final delete use it.
        SqliteConnection.ClearAllPools();
        // Validation still says Valid, so refusing this file is left to the restore's check of the
        // migration history.
        Assert.Equal(BackupValidationStatus.Valid, (await db.Get<IBackupValidationService>().ValidateBackupAsync(newer)).Status);

        var result = await db.Get<IRestoreService>().RestoreBackupAsync(new RestoreRequest { BackupFilePath = newer });
        Assert.False(result.IsSuccess);
        Assert.Equal("Bu yedek Veresiye Pro'nun daha yeni bir sürümüyle alınmış; bu sürümde geri yüklenemez. Uygulamayı güncelleyip yeniden deneyin.", result.ErrorMessage);
        // No safety backup path comes back, so no safety copy is reported for a refused restore.
        Assert.Null(result.SafetyBackupPath);
        File.Delete(newer);
    }

    [Fact]
    public async Task ManualBackups_PastTheRetentionCount_AreDeleted_OtherKindsKept()
    {
        using var db = await SeededAsync();
        await db.Get<ISettingsService>().SetSettingAsync("BackupRetentionCount", "1");
        // A subfolder named after this test's database folder keeps retention from counting
        // backups of other tests in the default folder.
        var folder = Path.Combine(AppPaths.DefaultBackupFolder, Path.GetFileName(db.Folder));
        var backups = db.Get<IBackupService>();

        var exit = await backups.CreateBackupAsync(new BackupRequest { BackupType = BackupType.Shutdown, TargetDirectory = folder });
        var first = await backups.CreateBackupAsync(new BackupRequest { TargetDirectory = folder });
        Assert.True(File.Exists(first.FilePath));
        var second = await backups.CreateBackupAsync(new BackupRequest { TargetDirectory = folder });

        Assert.True(exit.IsSuccess && first.IsSuccess && second.IsSuccess);
        // With a retention count of 1, the second manual backup pushes out the first. The earlier
        // exit backup is not counted and survives.
        Assert.False(File.Exists(first.FilePath));
        Assert.True(File.Exists(second.FilePath));
        Assert.True(File.Exists(exit.FilePath));
    }

    [Fact]
    public void BackupFilePolicy_AllowsOnlyBackupFilesInsideTheBackupFolders()
    {
        var folders = BackupFilePolicy.DefaultFolders(null);
        Assert.True(BackupFilePolicy.IsSafeBackupFilePath(Path.Combine(AppPaths.DefaultBackupFolder, "a.sqlite.gz"), folders));
        Assert.False(BackupFilePolicy.IsSafeBackupFilePath(Path.Combine(AppPaths.DefaultBackupFolder, "a.txt"), folders));
        // The .. segments lead out of the backup folder, so the path is refused even though its
        // extension is allowed.
        Assert.False(BackupFilePolicy.IsSafeBackupFilePath(Path.Combine(AppPaths.DefaultBackupFolder, "..", "..", "a.sqlite.gz"), folders));
    }
}
