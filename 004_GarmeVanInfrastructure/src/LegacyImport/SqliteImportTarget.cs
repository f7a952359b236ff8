/*
 * Loads rows into a migrated SQLite database through one connection and checks the result
 * afterwards. OpenAsync migrates the schema and then builds an EF model context on the same
 * connection, and the constructor turns that model into a table/column lookup. BeginAsync must run
 * before writes so that every raw command and the context share one transaction. Callers then
 * clear or insert rows with values converted to each column's CLR type. Afterwards they can count,
 * find orphaned foreign keys, read rows back as canonical strings, hash them, or recompute
 * customer balances.
 */
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using GarmeVan.Domain.Constants;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Infrastructure.LegacyImport;

/// <summary>
/// Owns the connection and the context and disposes them together, rolling back any transaction
/// that was never committed.
/// </summary>
internal sealed class SqliteImportTarget : IAsyncDisposable
{
    /// <summary>
    /// Tables are listed with dependents such as AccountTransactions and Installments before
    /// Customers and Products, so deleting in this order removes child rows before their parents.
    /// Names missing from the model are skipped wherever this list is used.
    /// </summary>
    internal static readonly string[] UserDataTables =
    [
        "AccountTransactions",
        "CustomerTagLinks",
        "Installments",
        "InstallmentPlans",
        "StockMovements",
        "NotificationLogs",
        "Customers",
        "CustomerTags",
        "Products",
        "Expenses",
        "AuditLogs",
        "BackupHistories",
        "AppUsers",
        "BusinessProfiles",
        "SyncQuarantine",
        "SyncConflictLog",
        "WebUserSnapshots"
    ];

    /// <summary>
    /// PaymentMethods rows with these ids are treated as seed data: they do not make the table
    /// count as non-empty and are kept by ClearAsync unless asked otherwise.
    /// </summary>
    internal static readonly HashSet<Guid> SeedPaymentMethods =
    [
        PaymentMethodSeedIds.Cash,
        PaymentMethodSeedIds.BankTransfer,
        PaymentMethodSeedIds.CreditCard,
        PaymentMethodSeedIds.Other
    ];

    /// <summary>
    /// Entity types keyed by table name, ignoring case; entity types without a table are left out.
    /// </summary>
    private readonly Dictionary<string, IEntityType> _entities;

    private SqliteImportTarget(SqliteConnection connection, GarmeVanDbContext model)
    {
        Connection = connection;
        Model = model;
        _entities = model.Model.GetEntityTypes()
            .Where(e => e.GetTableName() != null)
            .ToDictionary(e => e.GetTableName()!, StringComparer.OrdinalIgnoreCase);
        // Per table, each property becomes a DstCol keyed by column name, ignoring case, so
        // lookups such as Schema["customers"]["id"] succeed.
        Schema = _entities.ToDictionary(
            kv => kv.Key,
            kv => kv.Value.GetProperties().ToDictionary(
                p => p.GetColumnName(),
                p =>
                    {
                        var column = p.GetColumnName();
                        // Nullable<T> is unwrapped so that ToClr compares against T; nullability
                        // is carried separately.
                        var clr = Nullable.GetUnderlyingType(p.ClrType) ?? p.ClrType;
                        var nullable = p.IsNullable;
                        // A column counts as having a generator if it has a default value, default
                        // SQL, or is a key whose value is generated.
                        var hasGenerator = p.GetDefaultValue() != null
                                           || p.GetDefaultValueSql() != null
                                           || (p.ValueGenerated != ValueGenerated.Never
                                               && p.IsKey());
                        return new DstCol(
                            column,
                            clr,
                            nullable,
                            hasGenerator,
                            p.GetMaxLength(),
                            p.GetPrecision(),
                            p.GetScale(),
                            p.IsKey() && p.ValueGenerated == ValueGenerated.OnAdd && (Nullable.GetUnderlyingType(p.ClrType) ?? p.ClrType) == typeof(long),
                            p);
                    },
                StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);
    }

    public SqliteConnection Connection { get; }

    public SqliteTransaction? Transaction { get; private set; }

    public GarmeVanDbContext Model { get; }

    public Dictionary<string, Dictionary<string, DstCol>> Schema { get; }

    /// <summary>
    /// Migration runs on a short-lived context that is disposed before the long-lived connection is
    /// opened.
    /// </summary>
    public static async Task<SqliteImportTarget> OpenAsync(string connectionString, CancellationToken ct)
    {
        SqliteDb.EnsureDirectory(connectionString);
        await using (var migrate = new GarmeVanDbContext(SqliteDb.Options(connectionString)))
            await migrate.Database.MigrateAsync(ct);

        var connection = await SqliteDb.OpenAsync(connectionString, ct);
        // The model context is bound to the same open connection, so its queries see rows written
        // by raw commands.
        var model = new GarmeVanDbContext(SqliteDb.Configure(new DbContextOptionsBuilder<GarmeVanDbContext>(), connection).Options);
        return new SqliteImportTarget(connection, model);
    }

    public async Task BeginAsync(CancellationToken ct)
    {
        Transaction = (SqliteTransaction)await Connection.BeginTransactionAsync(ct);
        // Deferred foreign keys are checked only at commit, so tables can be filled in any order
        // inside the transaction; SQLite turns the setting off again when the transaction ends.
        await ExecAsync("PRAGMA defer_foreign_keys = ON", ct);
        // Enlists the context in the raw transaction so that ReadBackAsync sees uncommitted
        // inserts.
        await Model.Database.UseTransactionAsync(Transaction, ct);
    }

    public async Task CommitAsync(CancellationToken ct)
    {
        // Throws NullReferenceException if BeginAsync was not called.
        await Transaction!.CommitAsync(ct);
        Transaction = null;
    }

    /// <summary>
    /// Does nothing without an open transaction. A SqliteException during rollback is swallowed,
    /// and the transaction is cleared either way, so calling this again or from DisposeAsync is
    /// harmless.
    /// </summary>
    public async Task RollbackAsync()
    {
        if (Transaction == null)
            return;

        try
        {
            await Transaction.RollbackAsync();
        }
        catch (SqliteException)
        {
        }

        Transaction = null;
    }

    public async ValueTask DisposeAsync()
    {
        await RollbackAsync();
        await Model.DisposeAsync();
        await Connection.DisposeAsync();
    }

    public async Task ExecAsync(string sql, CancellationToken ct, params (string Name, object? Value)[] parameters)
    {
        await using var cmd = Command(sql, parameters);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<long> ScalarLongAsync(string sql, CancellationToken ct, params (string Name, object? Value)[] parameters)
    {
        await using var cmd = Command(sql, parameters);
        var value = await cmd.ExecuteScalarAsync(ct);
        // ExecuteScalarAsync returns a boxed SQLite integer, which is converted to long; a NULL
        // result throws on conversion.
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Every command joins the current transaction, or none if Transaction is null. A null
    /// parameter value is sent as DBNull.
    /// </summary>
    private SqliteCommand Command(string sql, (string Name, object? Value)[] parameters)
    {
        var cmd = Connection.CreateCommand();
        cmd.Transaction = Transaction;
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// Double-quotes an identifier and doubles any embedded quote, e.g. a"b becomes "a""b", so
    /// table and column names can be spliced into SQL.
    /// </summary>
    public static string Q(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    public Task<long> CountAsync(string table, CancellationToken ct) => ScalarLongAsync($"SELECT COUNT(*) FROM {Q(table)}", ct);

    /// <summary>
    /// Returns the user tables that hold any row. PaymentMethods is added only when it holds an id
    /// outside the seed set, so a freshly migrated database returns an empty list.
    /// </summary>
    public async Task<List<string>> NonEmptyTablesAsync(CancellationToken ct)
    {
        var result = new List<string>();

        foreach (var table in UserDataTables.Where(Schema.ContainsKey))
        {
            if (await ScalarLongAsync($"SELECT EXISTS (SELECT 1 FROM {Q(table)})", ct) > 0)
                result.Add(table);
        }

        var methods = await ReadPaymentMethodIdsAsync(ct);
        if (methods.Any(id => !SeedPaymentMethods.Contains(id)))
            result.Add("PaymentMethods");

        return result;
    }

    public async Task<HashSet<Guid>> ReadPaymentMethodIdsAsync(CancellationToken ct)
    {
        var ids = new HashSet<Guid>();
        await using var cmd = Command("SELECT \"Id\" FROM \"PaymentMethods\"", Array.Empty<(string, object?)>());
        await using var rd = await cmd.ExecuteReaderAsync(ct);
        // Ids are read as text; a value that is not a GUID string makes Guid.Parse throw.
        while (await rd.ReadAsync(ct))
            ids.Add(Guid.Parse(rd.GetString(0)));
        return ids;
    }

    public async Task<bool> HasSettingAsync(string key, CancellationToken ct)
        => await ScalarLongAsync("SELECT COUNT(*) FROM \"ApplicationSettings\" WHERE \"Key\" = @k", ct, ("@k", key)) > 0;

    /// <summary>
    /// Empties every known user table and all application settings. Seed payment methods are
    /// removed only when includeSeedPaymentMethods is true; otherwise only the non-seed ids are
    /// deleted one by one.
    /// </summary>
    public async Task ClearAsync(bool includeSeedPaymentMethods, CancellationToken ct)
    {
        foreach (var table in UserDataTables.Where(Schema.ContainsKey))
            await ExecAsync($"DELETE FROM {Q(table)}", ct);

        await ExecAsync("DELETE FROM \"ApplicationSettings\"", ct);

        if (includeSeedPaymentMethods)
        {
            await ExecAsync("DELETE FROM \"PaymentMethods\"", ct);
            return;
        }

        var existing = await ReadPaymentMethodIdsAsync(ct);
        foreach (var id in existing.Where(id => !SeedPaymentMethods.Contains(id)))
            await DeleteByIdAsync("PaymentMethods", id, ct);
    }

    public async Task DeleteByIdAsync(string table, Guid id, CancellationToken ct)
    {
        await using var cmd = Connection.CreateCommand();
        cmd.Transaction = Transaction;
        cmd.CommandText = $"DELETE FROM {Q(table)} WHERE \"Id\" = @id";
        // Binds the id through the column's EF type mapping, so the GUID is compared in the same
        // storage form EF writes; a table without an Id column throws KeyNotFoundException.
        AddParameter(cmd, "@id", Schema[table]["Id"], id);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Each row array must line up by position with columns. An unknown column throws before
    /// anything is written. The return value is the sum of affected row counts.
    /// </summary>
    public async Task<long> InsertAsync(string table, IReadOnlyList<string> columns, IEnumerable<object?[]> rows, CancellationToken ct)
    {
        var cols = columns.Select(c => Schema[table][c]).ToList();
        await using var cmd = Connection.CreateCommand();
        cmd.Transaction = Transaction;
        cmd.CommandText =
            $"INSERT INTO {Q(table)} ({string.Join(",", cols.Select(c => Q(c.Name)))}) VALUES ({string.Join(",", cols.Select((_, i) => "@p" + i))})";

        long written = 0;
        foreach (var values in rows)
        {
            // Parameters are rebuilt per row because each is created from the column's type
            // mapping with the row's value.
            cmd.Parameters.Clear();
            for (var i = 0; i < cols.Count; i++)
                AddParameter(cmd, "@p" + i, cols[i], ToClr(values[i], cols[i]));
            written += await cmd.ExecuteNonQueryAsync(ct);
        }

        return written;
    }

    private static void AddParameter(SqliteCommand cmd, string name, DstCol col, object? clrValue)
    {
        var mapping = col.Property.GetRelationalTypeMapping();
        // Uses the EF mapping so the parameter gets the same storage type and nullability EF
        // itself would use.
        cmd.Parameters.Add(mapping.CreateParameter(cmd, name, clrValue, col.Nullable));
    }

    /// <summary>
    /// Converts a source value to the column's CLR type. Null and DBNull become null, and values
    /// already of the target type pass unchanged unless the target is an enum.
    /// </summary>
    internal static object? ToClr(object? value, DstCol col)
    {
        if (value == null || value is DBNull)
            return null;

        var target = col.ClrType;
        if (target.IsInstanceOfType(value) && !target.IsEnum)
            return value;

        if (target == typeof(Guid))
            return value is Guid gu ? gu : Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!);

        if (target == typeof(DateTimeOffset))
        {
            return value switch
            {
                DateTimeOffset dto => dto,
                DateTime dt => new DateTimeOffset(dt.Kind == DateTimeKind.Local ? dt.ToUniversalTime() : DateTime.SpecifyKind(dt, DateTimeKind.Utc)),
                string s => DateTimeOffset.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal),
                _ => throw new InvalidCastException(col.Name + ": tarih değeri okunamadı")
            };
        }

        if (target == typeof(DateOnly))
        {
            return value switch
            {
                DateTime dt => DateOnly.FromDateTime(dt),
                DateTimeOffset dto => DateOnly.FromDateTime(dto.UtcDateTime),
                string s => DateOnly.Parse(s, CultureInfo.InvariantCulture),
                _ => throw new InvalidCastException(col.Name + ": tarih değeri okunamadı")
            };
        }

        if (target == typeof(bool))
            return value is bool b ? b : Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;

        if (target.IsEnum)
            return Enum.ToObject(target, Convert.ToInt64(value, CultureInfo.InvariantCulture));

        if (target == typeof(string))
            return Convert.ToString(value, CultureInfo.InvariantCulture);

        // Everything else, e.g. an integer into a decimal column, goes through Convert.ChangeType;
        // unconvertible values throw.
        return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reports two kinds of problems: for every model foreign key, the count of non-null child
    /// values with no matching principal row, and each violation row SQLite's foreign_key_check
    /// reports.
    /// </summary>
    public async Task<List<string>> OrphansAsync(CancellationToken ct)
    {
        var problems = new List<string>();
        foreach (var entity in _entities.Values)
        {
            foreach (var fk in entity.GetForeignKeys())
            {
                var table = entity.GetTableName()!;
                // Single() throws for a composite foreign key or principal key.
                var col = fk.Properties.Single().GetColumnName();
                var principal = fk.PrincipalEntityType.GetTableName()!;
                var principalCol = fk.PrincipalKey.Properties.Single().GetColumnName();
                var missing = await ScalarLongAsync(
                    $"SELECT COUNT(*) FROM {Q(table)} x WHERE x.{Q(col)} IS NOT NULL AND NOT EXISTS (SELECT 1 FROM {Q(principal)} y WHERE y.{Q(principalCol)} = x.{Q(col)})",
                    ct);
                if (missing > 0)
                    problems.Add($"yetim bağ {table}.{col} → {principal}: {missing}");
            }
        }

        await using var cmd = Command("PRAGMA foreign_key_check", Array.Empty<(string, object?)>());
        await using var rd = await cmd.ExecuteReaderAsync(ct);
        while (await rd.ReadAsync(ct))
            problems.Add("yabancı anahtar ihlali " + rd.GetString(0) + " → " + rd.GetString(2));

        // Distinct merges identical messages from different checks.
        return problems.Distinct().ToList();
    }

    /// <summary>
    /// Reads every row of a table through EF, including rows hidden by query filters, and returns
    /// column-name to canonical-string maps.
    /// </summary>
    public async Task<List<Dictionary<string, string>>> ReadBackAsync(string table, CancellationToken ct)
    {
        var entity = _entities[table];
        // ReadSetAsync is generic, so it is invoked by reflection with the entity's CLR type known
        // only at run time.
        var rows = await (Task<List<object>>)typeof(SqliteImportTarget)
            .GetMethod(nameof(ReadSetAsync), BindingFlags.Static | BindingFlags.NonPublic)!
            .MakeGenericMethod(entity.ClrType)
            .Invoke(null, [Model, ct])!;

        var props = entity.GetProperties().ToList();
        return rows.Select(row => props.ToDictionary(
                p => p.GetColumnName(),
                p => Canon(p.PropertyInfo?.GetValue(row) ?? Model.Entry(row).Property(p.Name).CurrentValue),
                StringComparer.OrdinalIgnoreCase))
            .ToList();
    }

    private static async Task<List<object>> ReadSetAsync<T>(GarmeVanDbContext ctx, CancellationToken ct)
        where T : class
        => (await ctx.Set<T>().IgnoreQueryFilters().AsNoTracking().ToListAsync(ct)).Cast<object>().ToList();

    /// <summary>
    /// Turns a value into a stable comparison string. Nulls become ∅, and strings get an "s:"
    /// prefix so they cannot collide with numeric forms.
    /// </summary>
    internal static string Canon(object? value)
        => value switch
        {
            null or DBNull => "∅",
            Guid g => g.ToString("D"),
            DateTimeOffset dto => (dto.UtcTicks - dto.UtcTicks % TimeSpan.TicksPerMicrosecond).ToString(CultureInfo.InvariantCulture),
            DateTime dt => ((dt.Kind == DateTimeKind.Local ? dt.ToUniversalTime() : dt).Ticks - dt.Ticks % TimeSpan.TicksPerMicrosecond).ToString(CultureInfo.InvariantCulture),
            DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            decimal m => (m / 1.0000000000000000000000000000m).ToString(CultureInfo.InvariantCulture),
            bool b => b ? "1" : "0",
            Enum e => Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
            IConvertible c when value is not string => c.ToString(CultureInfo.InvariantCulture),
            _ => "s:" + value
        };

    /// <summary>
    /// Hashes rows independently of their order: each row joins the chosen columns with the \x1F
    /// separator, and the lines are sorted ordinally. Each line is fed to SHA-256 followed by \x1E,
    /// and the hash is returned as uppercase hex. A missing column counts as ∅, the same as null.
    /// </summary>
    internal static string Fingerprint(IEnumerable<IReadOnlyDictionary<string, string>> rows, IReadOnlyList<string> columns)
    {
        var lines = rows.Select(r => string.Join(
                "\x1F",
                columns.Select(c => r.TryGetValue(c, out var v) ? v : "∅")))
            .OrderBy(x => x, StringComparer.Ordinal);

        using var sha = SHA256.Create();
        foreach (var line in lines)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(line + "\x1E");
            sha.TransformBlock(bytes, 0, bytes.Length, null, 0);
        }

        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return Convert.ToHexString(sha.Hash!);
    }

    /// <summary>
    /// Parses the canonical strings from ReadBackAsync back into numbers; this relies on Canon
    /// writing enums as integers and decimals in invariant form.
    /// </summary>
    public async Task<Dictionary<Guid, decimal>> BalancesAsync(CancellationToken ct)
    {
        var customers = new List<(Guid Id, long OpeningType, decimal OpeningBalance)>();
        foreach (var row in await ReadBackAsync("Customers", ct))
            customers.Add((
                Guid.Parse(row["Id"]),
                long.Parse(row["OpeningBalanceType"], CultureInfo.InvariantCulture),
                decimal.Parse(row["OpeningBalance"], CultureInfo.InvariantCulture)));

        var transactions = (await ReadBackAsync("AccountTransactions", ct)).Select(r => (
            CustomerId: Guid.Parse(r["CustomerId"]),
            Type: long.Parse(r["TransactionType"], CultureInfo.InvariantCulture),
            Status: long.Parse(r["Status"], CultureInfo.InvariantCulture),
            Row: long.Parse(r["RowStatus"], CultureInfo.InvariantCulture),
            Amount: decimal.Parse(r["Amount"], CultureInfo.InvariantCulture)));

        return Balance(customers, transactions);
    }

    /// <summary>
    /// Opening type 1 adds the opening balance, type 2 subtracts it, and any other type starts at
    /// zero. Then each transaction with Status 1 and Row 1 adds its amount for types 1 and 3 and
    /// subtracts it for types 2 and 4. Example: opening type 1 with 100, then a type 2 transaction
    /// of 30 gives 70.
    /// </summary>
    internal static Dictionary<Guid, decimal> Balance(
        IEnumerable<(Guid Id, long OpeningType, decimal OpeningBalance)> customers,
        IEnumerable<(Guid CustomerId, long Type, long Status, long Row, decimal Amount)> transactions)
    {
        var balances = customers.ToDictionary(
            c => c.Id,
            c => c.OpeningType switch
            {
                1 => c.OpeningBalance,
                2 => -c.OpeningBalance,
                _ => decimal.Zero
            });

        foreach (var tx in transactions)
        {
            if (tx.Status != 1 || tx.Row != 1)
                continue;

            // Types 5 and 6 are skipped before the lookup, so they never change a balance.
            if (tx.Type is 5 or 6)
                continue;

            // Transactions for customers not in the list are ignored, not added as new entries.
            if (!balances.ContainsKey(tx.CustomerId))
                continue;

            var delta = tx.Type switch
            {
                1 or 3 => tx.Amount,
                2 or 4 => -tx.Amount,
                _ => decimal.Zero
            };

            balances[tx.CustomerId] = balances[tx.CustomerId] + delta;
        }

        return balances;
    }
}
