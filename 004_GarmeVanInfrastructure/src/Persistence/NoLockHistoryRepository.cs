/*
 * Wraps the MySQL provider's own migrations history repository and forwards every history-table
 * query and SQL-script request to it unchanged, but replaces database locking with a lock object
 * that does nothing. The provider's repository is created by reflection from an assembly-qualified
 * type name, so construction fails at once if that type cannot be loaded. Lock acquisition hands
 * back a NoopLock that points at this wrapper, so migration code that asks the lock for its
 * history repository gets the wrapper and not the inner instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Migrations;

namespace GarmeVan.Infrastructure.Persistence;

/// <summary>
/// MySql.EntityFrameworkCore 9.0.0 kurulumlarında MySQLHistoryRepository.AcquireDatabaseLock
/// sürümü CREATE/ALTER PROCEDURE ile çalışıyor; patron'un SSH kullanıcısında
/// PROCEDURE YETKİSİ YOK. Bu sınıf lock işlemlerini no-op yapar, diğer çalışmaları
/// inner (gerçek) repository'ye devreder.
/// </summary>
public sealed class NoLockHistoryRepository : IHistoryRepository
{
    /// <summary>
    /// Assembly-qualified name lets Type.GetType load the provider's repository type from its
    /// assembly without a compile-time reference to it.
    /// </summary>
    private const string InnerTypeName =
        "MySql.EntityFrameworkCore.Migrations.Internal.MySQLHistoryRepository, MySql.EntityFrameworkCore";

    private readonly IHistoryRepository _inner;

    public NoLockHistoryRepository(HistoryRepositoryDependencies dependencies)
    {
        // With throwOnError set, a type that cannot be found throws here instead of returning
        // null; the trailing ! only quiets the nullable warning.
        var innerType = Type.GetType(InnerTypeName, throwOnError: true)!;
        // Activator picks a public constructor taking HistoryRepositoryDependencies and throws
        // MissingMethodException if there is none, so the inner repository shares the same
        // dependencies as this wrapper.
        _inner = (IHistoryRepository)Activator.CreateInstance(innerType, dependencies)!;
    }

    // Lock intentionally disabled — the database user has no CREATE/ALTER PROCEDURE privilege.
    public LockReleaseBehavior LockReleaseBehavior => LockReleaseBehavior.Explicit;

    /// <summary>
    /// Each call builds a new NoopLock and runs nothing against the database, so there is no lock
    /// row or procedure to create and nothing to release later.
    /// </summary>
    public IMigrationsDatabaseLock AcquireDatabaseLock()
        => new NoopLock(this);

    public Task<IMigrationsDatabaseLock> AcquireDatabaseLockAsync(
        CancellationToken cancellationToken = default)
        => Task.FromResult<IMigrationsDatabaseLock>(new NoopLock(this));

    /// <summary>
    /// From here on, every member passes straight to the inner repository, so existence checks,
    /// applied-migration reads and generated scripts are exactly the provider's own.
    /// </summary>
    public bool Exists() => _inner.Exists();
    public Task<bool> ExistsAsync(CancellationToken cancellationToken = default)
        => _inner.ExistsAsync(cancellationToken);

    public void Create() => _inner.Create();
    public Task CreateAsync(CancellationToken cancellationToken = default)
        => _inner.CreateAsync(cancellationToken);

    public bool CreateIfNotExists() => _inner.CreateIfNotExists();
    public Task<bool> CreateIfNotExistsAsync(CancellationToken cancellationToken = default)
        => _inner.CreateIfNotExistsAsync(cancellationToken);

    public IReadOnlyList<HistoryRow> GetAppliedMigrations() => _inner.GetAppliedMigrations();
    public Task<IReadOnlyList<HistoryRow>> GetAppliedMigrationsAsync(
        CancellationToken cancellationToken = default)
        => _inner.GetAppliedMigrationsAsync(cancellationToken);

    public string GetCreateScript() => _inner.GetCreateScript();
    public string GetCreateIfNotExistsScript() => _inner.GetCreateIfNotExistsScript();
    public string GetInsertScript(HistoryRow row) => _inner.GetInsertScript(row);
    public string GetDeleteScript(string migrationId) => _inner.GetDeleteScript(migrationId);
    public string GetBeginIfNotExistsScript(string migrationId)
        => _inner.GetBeginIfNotExistsScript(migrationId);
    public string GetBeginIfExistsScript(string migrationId)
        => _inner.GetBeginIfExistsScript(migrationId);
    public string GetEndIfScript() => _inner.GetEndIfScript();

    /// <summary>
    /// Stands in for a held lock: it keeps only a back-reference to the repository that made it,
    /// and every operation on it returns at once.
    /// </summary>
    private sealed class NoopLock : IMigrationsDatabaseLock
    {
        public NoopLock(IHistoryRepository historyRepository) => HistoryRepository = historyRepository;
        public IHistoryRepository HistoryRepository { get; }

        /// <summary>
        /// After a reopened connection or restarted transaction it returns itself whatever the
        /// flags say, since there is no lock to take again.
        /// </summary>
        public IMigrationsDatabaseLock ReacquireIfNeeded(bool connectionReopened, bool? transactionRestarted)
            => this;

        public Task<IMigrationsDatabaseLock> ReacquireIfNeededAsync(
            bool connectionReopened, bool? transactionRestarted,
            CancellationToken cancellationToken = default)
            => Task.FromResult<IMigrationsDatabaseLock>(this);

        public void Dispose() { }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
