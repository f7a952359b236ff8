/*
 * Imports data from an older MariaDB-backed install into the new SQLite database, reading either a
 * live server inside one RepeatableRead transaction or a mysqldump text that a small hand-written
 * tokenizer parses. Both paths turn the source into in-memory LegacyTable lists and pass them to
 * ImportTablesAsync. That method clears or refuses a non-empty target, then converts each table by
 * column name in LegacyPgImporter.Order and writes it. It writes a completion marker, reads
 * everything back for verification and commits only when no problem or mismatch was collected.
 */
using System.Data;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using MySql.Data.MySqlClient;
using Serilog;
using GarmeVan.Application.Common;
using GarmeVan.Application.DTOs;
using GarmeVan.Infrastructure.Services;

namespace GarmeVan.Infrastructure.LegacyImport;

/// <summary>
/// Önceki sürümün (1.1.9–1.2.2, kendi MariaDB hizmetinde çalışan sürüm) verisini yeni SQLite veritabanına
/// aktarır: çalışan sunucudan ya da mysqldump yedeğinden (.sql / .sql.gz). Tablo ve sütun adları yeni sürümle
/// aynıdır. Kaynak önce belleğe okunur, hedefe tek işlemde yazılır; satır sayıları, satır parmak izleri ve
/// müşteri bakiyeleri kaynakla tutmazsa hiçbir şey yazılmaz. Kaynak yalnızca okunur.
/// </summary>
public sealed class MariaDbLegacyImporter
{
    /// <summary>
    /// Caller choices for one import run; neither value affects how the source is read.
    /// </summary>
    public sealed class Options
    {
        /// <summary>
        /// When true, a target whose tables already hold rows is cleared before the import instead
        /// of being refused with TargetNotEmpty.
        /// </summary>
        public bool ReplaceExisting { get; init; }

        /// <summary>
        /// Only reported in the success log line to say which kind of source was used.
        /// </summary>
        public LegacySourceKind SourceKind { get; init; }
    }

    /// <summary>
    /// Connection failures (MySQL, timeout, socket) become a SourceUnavailable result, and read
    /// failures become Failed. Any other exception type propagates to the caller.
    /// </summary>
    public async Task<LegacyImportResult> ImportFromServerAsync(string mySqlConnectionString, string targetSqliteCs,
        Options o, CancellationToken ct)
    {
        await using var conn = new MySqlConnection(mySqlConnectionString);
        try
        {
            await conn.OpenAsync(ct);
        }
        catch (Exception ex) when (ex is MySqlException or TimeoutException or System.Net.Sockets.SocketException)
        {
            Log.Warning(ex, "Önceki sürümün (MariaDB) veritabanına bağlanılamadı.");
            return LegacyPgImporter.Fail(new LegacyImportResult(), "SourceUnavailable", "Önceki sürümün (MariaDB) veritabanına bağlanılamadı.");
        }

        List<LegacyTable> tables;
        try
        {
            // The whole source database is read into memory here before the target is touched.
            tables = await ReadServerAsync(conn, ct);
        }
        catch (MySqlException ex)
        {
            Log.Error(ex, "Önceki sürümün (MariaDB) verisi okunamadı.");
            return LegacyPgImporter.Fail(new LegacyImportResult(), "Failed", "Önceki sürümün (MariaDB) verisi okunamadı: " + ex.Message);
        }
        return await ImportTablesAsync(tables, targetSqliteCs, o, ct);
    }

    /// <summary>mysqldump çıktısını (.sql ya da gzip ile sıkıştırılmış .sql.gz) araç gerektirmeden okur.</summary>
    public async Task<LegacyImportResult> ImportFromDumpAsync(string dumpPath, string targetSqliteCs, Options o, CancellationToken ct)
    {
        List<LegacyTable> tables;
        try
        {
            string text;
            // The complete dump is read into one string, so memory use grows with the dump size.
            await using (var stream = BackupFiles.OpenContent(dumpPath))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                text = await reader.ReadToEndAsync(ct);
            // A malformed dump surfaces as FormatException from ParseDump, which the filter below
            // turns into a Failed result.
            tables = ParseDump(text);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or FormatException)
        {
            Log.Error(ex, "MariaDB yedeği okunamadı: {Path}", dumpPath);
            return LegacyPgImporter.Fail(new LegacyImportResult(), "Failed", "Önceki sürümün yedeği okunamadı: " + ex.Message + " Yedek dosyası değiştirilmedi.");
        }
        return await ImportTablesAsync(tables, targetSqliteCs, o, ct);
    }

    /// <summary>
    /// Lists every base table of the current schema by name, then reads each with a COUNT(*)
    /// followed by SELECT *. All of these run on the same transaction. The count is kept as
    /// SourceCount so VerifyAsync can compare it with the number of rows actually read.
    /// </summary>
    private static async Task<List<LegacyTable>> ReadServerAsync(MySqlConnection conn, CancellationToken ct)
    {
        // Tek bir tutarlı anlık görüntü: tüm tablolar aynı andaki hâliyle okunur.
        using var tx = conn.BeginTransaction(IsolationLevel.RepeatableRead);
        var names = new List<string>();
        await using (var cmd = new MySqlCommand(
            "SELECT table_name FROM information_schema.tables WHERE table_schema = DATABASE() AND table_type = 'BASE TABLE' ORDER BY table_name", conn, tx))
        await using (var rd = await cmd.ExecuteReaderAsync(ct))
            while (await rd.ReadAsync(ct)) names.Add(rd.GetString(0));

        var tables = new List<LegacyTable>();
        foreach (var name in names)
        {
            // Backticks inside the name are doubled so the name stays a single quoted identifier,
            // e.g. a`b becomes `a``b`.
            var quoted = "`" + name.Replace("`", "``") + "`";
            long count;
            await using (var cmd = new MySqlCommand("SELECT COUNT(*) FROM " + quoted, conn, tx))
                count = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
            var rows = new List<object?[]>();
            List<string> columns;
            await using (var cmd = new MySqlCommand("SELECT * FROM " + quoted, conn, tx))
            await using (var rd = await cmd.ExecuteReaderAsync(ct))
            {
                columns = Enumerable.Range(0, rd.FieldCount).Select(rd.GetName).ToList();
                while (await rd.ReadAsync(ct))
                    rows.Add(Enumerable.Range(0, rd.FieldCount).Select(i => rd.IsDBNull(i) ? null : rd.GetValue(i)).ToArray());
            }
            tables.Add(new LegacyTable(name, columns, rows, count));
        }
        return tables;
    }

    /// <summary>
    /// Runs the whole write between BeginAsync and CommitAsync. Every failure path after BeginAsync
    /// either returns before any insert or calls RollbackAsync, so a failed import leaves no
    /// partial data.
    /// </summary>
    private static async Task<LegacyImportResult> ImportTablesAsync(List<LegacyTable> tables, string target, Options o, CancellationToken ct)
    {
        var result = new LegacyImportResult();
        await using var dst = await SqliteImportTarget.OpenAsync(target, ct);
        await dst.BeginAsync(ct);
        var nonEmpty = await dst.NonEmptyTablesAsync(ct);
        if (nonEmpty.Count > 0)
        {
            if (!o.ReplaceExisting)
                return LegacyPgImporter.Fail(result, "TargetNotEmpty", "Yeni veritabanında kayıt var (" + string.Join(", ", nonEmpty) + "); önceki sürümün verisi üzerine yazılmadı.");
            // Without ReplaceExisting the method returns above before anything is written.
            await dst.ClearAsync(includeSeedPaymentMethods: false, ct);
        }

        // Source names are matched case-insensitively. Two source tables differing only in case
        // would make ToDictionary throw.
        var byName = tables.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
        // Source tables that are neither in Order nor in NeverImport are only reported as
        // unmapped, never copied.
        foreach (var t in tables.Where(t => !LegacyPgImporter.Order.Contains(t.Name, StringComparer.OrdinalIgnoreCase) && !LegacyPgImporter.NeverImport.Contains(t.Name)))
            result.Unmapped.Add($"tablo {t.Name}: yeni sürümde karşılığı yok, aktarılmadı");

        var problems = new List<string>();
        var copied = new List<CopiedTable>();
        try
        {
            // Tables are written in the sequence of LegacyPgImporter.Order, not in source order.
            // Order entries absent from the source are skipped silently.
            foreach (var table in LegacyPgImporter.Order)
            {
                if (!byName.TryGetValue(table, out var src)) continue;
                if (!dst.Schema.TryGetValue(table, out var dcols))
                {
                    result.Unmapped.Add($"tablo {table}: yeni sürümde karşılığı yok, aktarılmadı");
                    continue;
                }
                var copy = await ConvertTableAsync(dst, src, table, dcols, result, problems, ct);
                // The problems list is shared across tables, so once any table has recorded a
                // problem, this and every later table is converted but not inserted. This lets all
                // problems be collected in one pass.
                var written = problems.Count == 0 ? await dst.InsertAsync(table, copy.Columns, copy.Rows, ct) : 0;
                if (copy.Skipped.Count > 0) result.Notes.Add($"{table}: {copy.Skipped.Count} kayıt yeni veritabanında zaten vardı; mevcut kayıt korundu.");
                result.Tables.Add(new LegacyTableCount(table, src.SourceCount, written));
                copied.Add(copy);
            }

            if (problems.Count > 0)
            {
                await dst.RollbackAsync();
                // At most ten problems are listed, with the remainder as a count. For example, 13
                // problems show ten and "(+3 sorun)".
                return LegacyPgImporter.Fail(result, "Failed", "Önceki sürümün verisi yeni yapıya uymuyor; hiçbir şey aktarılmadı: " + string.Join("; ", problems.Take(10))
                    + (problems.Count > 10 ? $" (+{problems.Count - 10} sorun)" : ""));
            }

            // Any earlier tenant-less marker row is removed first, so a repeated import leaves
            // exactly one. The marker sits inside the same transaction and is dropped again if
            // verification fails.
            await dst.ExecAsync("DELETE FROM \"ApplicationSettings\" WHERE \"TenantId\" IS NULL AND \"Key\" = @k", ct,
                ("@k", ApplicationSettingKeys.LegacyMariaDbImportCompletedAt));
            await dst.InsertAsync("ApplicationSettings", ["Id", "Key", "Value", "ValueType", "IsEncrypted", "CreatedAt", "RowStatus"],
                [[Guid.NewGuid().ToString("D"), ApplicationSettingKeys.LegacyMariaDbImportCompletedAt,
                  DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture), "System.String", false, DateTime.UtcNow, 1]], ct);

            // Verification reads the target inside the uncommitted transaction, so a mismatch can
            // still be rolled back.
            var mismatches = await VerifyAsync(dst, copied, byName, result, ct);
            if (mismatches.Count > 0)
            {
                await dst.RollbackAsync();
                return LegacyPgImporter.Fail(result, "Failed", "Aktarılan veri kaynakla doğrulanamadı; hiçbir şey aktarılmadı: " + string.Join("; ", mismatches));
            }
            await dst.CommitAsync(ct);
        }
        catch (SqliteException ex)
        {
            Log.Error(ex, "Önceki sürümün verisi yeni veritabanına yazılamadı.");
            await dst.RollbackAsync();
            return LegacyPgImporter.Fail(result, "Failed", "Önceki sürümün verisi yeni veritabanına yazılamadı; hiçbir şey aktarılmadı: " + ex.Message);
        }

        result.IsSuccess = true;
        Log.Information("Önceki sürümün (MariaDB) verisi aktarıldı ({Source}): {Tables}", o.SourceKind,
            string.Join(", ", result.Tables.Select(t => $"{t.Table} {t.Imported}/{t.Source}")));
        return result;
    }

    /// <summary>
    /// One table as converted for the target: its columns, the rows to write, the ids of those rows
    /// and the ids skipped because the target already held them.
    /// </summary>
    private sealed record CopiedTable(LegacyTable Source, string Table, List<string> Columns, List<object?[]> Rows,
        HashSet<string> Ids, HashSet<string> Skipped);

    /// <summary>
    /// Sütunları adla eşler, eksik RowStatus/SyncDirty'yi doldurur, değerleri hedef tiplere çevirir. Hedefte aynı
    /// kimlikle bulunan ödeme yöntemleri (tohum kayıtlar) atlanır; hedefteki aynı anahtarlı genel ayarlar silinir.
    /// </summary>
    private static async Task<CopiedTable> ConvertTableAsync(
        SqliteImportTarget dst, LegacyTable src, string table, Dictionary<string, DstCol> dcols,
        LegacyImportResult result, List<string> problems, CancellationToken ct)
    {
        var columns = new List<string>();
        var sourceIndex = new List<int>();
        for (var i = 0; i < src.Columns.Count; i++)
        {
            if (dcols.TryGetValue(src.Columns[i], out var dc) && !columns.Contains(dc.Name))
            {
                columns.Add(dc.Name);
                sourceIndex.Add(i);
            }
            else result.Unmapped.Add($"sütun {table}.{src.Columns[i]}: yeni sürümde karşılığı yok, aktarılmadı");
        }
        var fills = new Dictionary<string, object>();
        // Filled columns are appended after the mapped ones. With source Id, Name and a target
        // that also has RowStatus and SyncDirty, columns become Id, Name, RowStatus, SyncDirty and
        // sourceIndex is [0, 1]. Position 2 and later then read from fills.
        if (dcols.TryGetValue("RowStatus", out var rs) && !columns.Contains(rs.Name)) fills[rs.Name] = 1;
        if (dcols.TryGetValue("SyncDirty", out var sd) && !columns.Contains(sd.Name)) fills[sd.Name] = false;
        columns.AddRange(fills.Keys);
        // A required target column with no source and no fill is recorded once per table, not once
        // per row.
        foreach (var dc in dcols.Values.Where(d => !columns.Contains(d.Name) && !d.Nullable && !d.HasDefault && !d.Auto))
            problems.Add($"{table}.{dc.Name} zorunlu ama kaynakta karşılığı yok");

        // Only PaymentMethods checks for ids already in the target; other tables have an empty
        // set, so no row is skipped.
        var existingIds = table == "PaymentMethods"
            ? (await dst.ReadPaymentMethodIdsAsync(ct)).Select(g => g.ToString("D")).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : [];
        var idIndex = columns.FindIndex(c => c.Equals("Id", StringComparison.OrdinalIgnoreCase));
        var keyIndex = table == "ApplicationSettings" ? columns.FindIndex(c => c.Equals("Key", StringComparison.OrdinalIgnoreCase)) : -1;
        var rows = new List<object?[]>();
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var skipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var rowNo = 0;
        foreach (var raw in src.Rows)
        {
            rowNo++;
            var row = new object?[columns.Count];
            for (var i = 0; i < columns.Count; i++)
            {
                var dc = dcols[columns[i]];
                try
                {
                    // Positions past sourceIndex.Count are the appended fill columns, looked up in
                    // fills by target name.
                    row[i] = SqliteImportTarget.ToClr(i < sourceIndex.Count ? raw[sourceIndex[i]] : fills[dc.Name], dc);
                }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
                {
                    // A failed conversion leaves the value null, so the required-field check below
                    // may add a second problem for the same cell.
                    problems.Add($"{table}.{dc.Name} satır {rowNo}: değer okunamadı ({ex.Message})");
                }
                if (row[i] is null && !dc.Nullable && !dc.HasDefault && !dc.Auto)
                    problems.Add($"{table}.{dc.Name} satır {rowNo}: zorunlu alan boş");
            }
            // Ids are compared in canonical string form, matching how existingIds and the
            // read-back rows are keyed.
            var id = idIndex >= 0 ? SqliteImportTarget.Canon(row[idIndex]) : null;
            if (id is not null && existingIds.Contains(id))
            {
                skipped.Add(id);
                // A skipped row is neither written nor added to ids; VerifyAsync still counts it
                // as present.
                continue;
            }
            if (id is not null) ids.Add(id);
            if (keyIndex >= 0 && row[keyIndex] is string key)
                await dst.ExecAsync("DELETE FROM \"ApplicationSettings\" WHERE \"TenantId\" IS NULL AND \"Key\" = @k", ct, ("@k", key));
            rows.Add(row);
        }
        return new CopiedTable(src, table, columns, rows, ids, skipped);
    }

    /// <summary>
    /// Her tablo için: kaynak okunurken sayı değişmemiş olmalı, kaynaktaki her kimlik hedefte bulunmalı ve yazılan
    /// satırlar geri okunduğunda aynı parmak izini vermeli; ardından yetim bağlar ve müşteri bakiyeleri denetlenir.
    /// </summary>
    private static async Task<List<string>> VerifyAsync(SqliteImportTarget dst, List<CopiedTable> copied,
        Dictionary<string, LegacyTable> byName, LegacyImportResult result, CancellationToken ct)
    {
        var mismatches = new List<string>();
        // A table that was converted but not inserted because of problems never reaches this loop,
        // since ImportTablesAsync returns before calling VerifyAsync.
        foreach (var (src, table, columns, rows, ids, skipped) in copied)
        {
            // Atlanan (hedefte zaten bulunan) kayıtlar sayıya girer, parmak izine girmez.
            var present = (await dst.ReadBackAsync(table, ct)).Where(r => ids.Contains(r["Id"]) || skipped.Contains(r["Id"])).ToList();
            var back = present.Where(r => ids.Contains(r["Id"])).ToList();
            // Three checks are made: rows read must equal COUNT(*), written plus skipped rows
            // found must equal the source count, and written rows found must equal rows sent. For
            // example, 5 source payment methods with 2 already present need present = 5 and back =
            // 3.
            if (src.Rows.Count != src.SourceCount || present.Count != src.SourceCount || back.Count != rows.Count)
            {
                mismatches.Add($"{table}: kaynak {src.SourceCount}, aktarılan {present.Count}");
                continue;
            }
            // The expected side is built from the converted values with the same Canon step as the
            // read-back rows, so formatting differences between them cancel out.
            var expected = rows.Select(r => (IReadOnlyDictionary<string, string>)columns
                .Select((c, i) => (c, v: SqliteImportTarget.Canon(r[i])))
                .ToDictionary(x => x.c, x => x.v, StringComparer.OrdinalIgnoreCase));
            if (SqliteImportTarget.Fingerprint(expected, columns) != SqliteImportTarget.Fingerprint(back, columns))
                mismatches.Add($"{table}: yazılan satırlar kaynaktan farklı okundu");
        }

        await LegacyPgImporter.VerifyTargetAsync(dst, SourceBalances(byName), mismatches, result, ct);
        return mismatches;
    }

    /// <summary>Kaynak bakiyeleri, hedefle aynı kuralla (SqliteImportTarget.Balance) kaynağın kendi değerlerinden.</summary>
    private static Dictionary<Guid, decimal> SourceBalances(Dictionary<string, LegacyTable> byName)
    {
        static Func<object?[], object?> Col(LegacyTable t, string name)
        {
            var i = t.Columns.FindIndex(c => c.Equals(name, StringComparison.OrdinalIgnoreCase));
            // When the column is absent the index is -1 and every row yields null instead of
            // throwing.
            return r => i < 0 ? null : r[i];
        }
        // Defaults when the column is missing or null: TransactionType and Status default to 0,
        // RowStatus to 1 and Amounts to 0.
        static long L(object? v, long fallback) => v is null ? fallback : Convert.ToInt64(v, CultureInfo.InvariantCulture);
        static decimal D(object? v) => v is null ? 0m : Convert.ToDecimal(v, CultureInfo.InvariantCulture);
        // The Guid arrives as a Guid from the server and as a string from a dump. A value that is
        // not a valid Guid throws FormatException.
        static Guid G(object? v) => v is Guid g ? g : Guid.Parse(Convert.ToString(v, CultureInfo.InvariantCulture)!);

        // With no Customers table there is nothing to compare, so an empty set of balances is
        // returned.
        if (!byName.TryGetValue("Customers", out var customers)) return [];
        var (cId, cType, cOpening) = (Col(customers, "Id"), Col(customers, "OpeningBalanceType"), Col(customers, "OpeningBalance"));
        // This sequence is lazy; the conversions run only when Balance enumerates it.
        var list = customers.Rows.Select(r => (G(cId(r)), L(cType(r), 0), D(cOpening(r))));
        var transactions = new List<(Guid, long, long, long, decimal)>();
        if (byName.TryGetValue("AccountTransactions", out var tx))
        {
            var (tCustomer, tType, tStatus, tRow, tAmount) = (Col(tx, "CustomerId"), Col(tx, "TransactionType"), Col(tx, "Status"), Col(tx, "RowStatus"), Col(tx, "Amount"));
            transactions.AddRange(tx.Rows.Select(r => (G(tCustomer(r)), L(tType(r), 0), L(tStatus(r), 0), L(tRow(r), 1), D(tAmount(r)))));
        }
        return SqliteImportTarget.Balance(list, transactions);
    }

    /// <summary>
    /// mysqldump çıktısındaki CREATE TABLE (sütun adları) ve INSERT INTO (satırlar) komutlarını okur; yorumlar ve
    /// diğer komutlar atlanır.
    /// </summary>
    internal static List<LegacyTable> ParseDump(string sql)
    {
        // Each table maps to its column list from CREATE TABLE and the rows from later INSERTs.
        // Table names are compared case-insensitively, like byName.
        var tables = new Dictionary<string, (List<string> Columns, List<object?[]> Rows)>(StringComparer.OrdinalIgnoreCase);
        foreach (var stmt in Statements(sql))
        {
            var p = new DumpReader(stmt);
            if (p.Keyword("CREATE") && p.Keyword("TABLE"))
            {
                if (p.Keyword("IF")) { p.Keyword("NOT"); p.Keyword("EXISTS"); }
                var name = p.Identifier();
                // Column names come from the lines after the first that begin with a backtick once
                // trimmed. Key lines such as PRIMARY KEY start with a letter and are left out.
                // This relies on the dump's one-column-per-line layout.
                var columns = stmt.Split('\n').Skip(1).Select(l => l.Trim())
                    .Where(l => l.StartsWith('`')).Select(l => new DumpReader(l).Identifier()).ToList();
                // A repeated CREATE for the same name replaces the earlier definition and discards
                // rows already parsed for it.
                tables[name] = (columns, []);
            }
            else if (p.Keyword("INSERT"))
            {
                // INSERT IGNORE is read like a plain INSERT, and an INSERT without INTO is
                // skipped.
                p.Keyword("IGNORE");
                if (!p.Keyword("INTO")) continue;
                var name = p.Identifier();
                if (!tables.TryGetValue(name, out var t)) throw new FormatException($"{name} tablosunun tanımı yedekte yok.");
                int[]? order = null;
                if (p.Symbol('('))
                {
                    var listed = new List<string>();
                    do listed.Add(p.Identifier()); while (p.Symbol(','));
                    p.Expect(')');
                    // The listed columns are mapped to CREATE TABLE positions. With table columns
                    // Id, Name, Amount and a list of (Amount, Id), order is [2, 0]. A listed name
                    // the table lacks gives -1, and its value is dropped.
                    order = listed.Select(c => t.Columns.FindIndex(x => x.Equals(c, StringComparison.OrdinalIgnoreCase))).ToArray();
                }
                if (!p.Keyword("VALUES")) throw new FormatException($"{name}: INSERT komutu okunamadı.");
                // Handles multi-row INSERTs: each parenthesised tuple becomes one row until no
                // comma follows.
                do
                {
                    p.Expect('(');
                    var values = new List<object?>();
                    do values.Add(p.Literal()); while (p.Symbol(','));
                    p.Expect(')');
                    // Rows always have the CREATE TABLE width. Missing values stay null and extra
                    // values beyond the width are ignored.
                    var row = new object?[t.Columns.Count];
                    for (var i = 0; i < values.Count && i < row.Length; i++)
                    {
                        var at = order is null ? i : order[i];
                        if (at >= 0) row[at] = values[i];
                    }
                    t.Rows.Add(row);
                } while (p.Symbol(','));
            }
        }
        // SourceCount equals the parsed row count, so for dumps the count check in VerifyAsync
        // cannot fail on that comparison.
        return tables.Select(kv => new LegacyTable(kv.Key, kv.Value.Columns, kv.Value.Rows, kv.Value.Rows.Count)).ToList();
    }

    /// <summary>Komutları ';' ile ayırır; tırnak içindekiler, -- satır yorumları ve /* */ blokları hesaba katılır.</summary>
    private static IEnumerable<string> Statements(string sql)
    {
        var sb = new StringBuilder();
        var i = 0;
        while (i < sql.Length)
        {
            var c = sql[i];
            // Quoted text is copied whole, so a ';' inside 'x;y' does not split a statement. A
            // backslash skips the next character in ' and " quotes but not in backtick names. An
            // unterminated quote runs to the end of the input.
            if (c is '\'' or '"' or '`')
            {
                var start = i++;
                while (i < sql.Length && sql[i] != c)
                    i += sql[i] == '\\' && c != '`' ? 2 : 1;
                i = Math.Min(i + 1, sql.Length);
                sb.Append(sql, start, i - start);
            }
            else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-' && (i + 2 == sql.Length || char.IsWhiteSpace(sql[i + 2])))
            {
                while (i < sql.Length && sql[i] != '\n') i++;
            }
            else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                var end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? sql.Length : end + 2;
            }
            else if (c == ';')
            {
                // Empty statements, such as the text between two consecutive semicolons, are not
                // yielded.
                if (sb.ToString().Trim() is { Length: > 0 } s) yield return s;
                sb.Clear();
                i++;
            }
            else
            {
                sb.Append(c);
                i++;
            }
        }
        // The last statement is yielded even without a closing semicolon.
        if (sb.ToString().Trim() is { Length: > 0 } last) yield return last;
    }

    /// <summary>
    /// A forward-only cursor over one statement. Each method skips leading whitespace and advances
    /// only when it matches, apart from the throwing paths.
    /// </summary>
    private sealed class DumpReader(string text)
    {
        /// <summary>
        /// Current read position in the text; it only ever moves forward.
        /// </summary>
        private int _i;

        private void SkipSpace()
        {
            while (_i < text.Length && char.IsWhiteSpace(text[_i])) _i++;
        }

        public bool Keyword(string word)
        {
            SkipSpace();
            if (string.Compare(text, _i, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) != 0) return false;
            var end = _i + word.Length;
            // Requires a word boundary, so Keyword("INSERT") does not match INSERTX.
            if (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) return false;
            _i = end;
            return true;
        }

        public bool Symbol(char c)
        {
            SkipSpace();
            if (_i >= text.Length || text[_i] != c) return false;
            _i++;
            return true;
        }

        /// <summary>
        /// Like Symbol, but a missing character is a format error that reports the position.
        /// </summary>
        public void Expect(char c)
        {
            if (!Symbol(c)) throw new FormatException($"Yedek komutu okunamadı: '{c}' bekleniyordu (konum {_i}).");
        }

        public string Identifier()
        {
            SkipSpace();
            if (_i < text.Length && text[_i] == '`')
            {
                var sb = new StringBuilder();
                for (_i++; _i < text.Length; _i++)
                {
                    if (text[_i] == '`')
                    {
                        // A doubled backtick inside a quoted name is one literal backtick: `a``b`
                        // reads as a`b.
                        if (_i + 1 < text.Length && text[_i + 1] == '`') { sb.Append('`'); _i++; continue; }
                        _i++;
                        return sb.ToString();
                    }
                    sb.Append(text[_i]);
                }
                throw new FormatException("Yedekte kapanmayan ad.");
            }
            var start = _i;
            while (_i < text.Length && (char.IsLetterOrDigit(text[_i]) || text[_i] is '_' or '$')) _i++;
            if (_i == start) throw new FormatException($"Yedek komutu okunamadı: ad bekleniyordu (konum {_i}).");
            return text[start.._i];
        }

        /// <summary>NULL, tırnaklı metin (ters bölü kaçışlarıyla), sayı, 0x… onaltılık ya da b'…' bit değeri.</summary>
        public object? Literal()
        {
            SkipSpace();
            if (Keyword("NULL")) return null;
            // The _binary introducer is skipped and the following literal is read as usual.
            if (Keyword("_binary")) SkipSpace();
            if (_i >= text.Length) throw new FormatException("Yedekte eksik değer.");
            if (text[_i] == '\'') return QuotedString();
            if ((text[_i] is 'b' or 'B') && _i + 1 < text.Length && text[_i + 1] == '\'')
            {
                _i++;
                // A bit literal is read as base-2 text, so b'101' becomes 5.
                return Convert.ToInt64(QuotedString(), 2);
            }
            if (text[_i] == '0' && _i + 1 < text.Length && text[_i + 1] is 'x' or 'X')
            {
                var start = _i += 2;
                while (_i < text.Length && Uri.IsHexDigit(text[_i])) _i++;
                // A hexadecimal literal becomes a byte array, e.g. 0x0A0B gives two bytes.
                return Convert.FromHexString(text[start.._i]);
            }
            var from = _i;
            while (_i < text.Length && (char.IsDigit(text[_i]) || text[_i] is '-' or '+' or '.' or 'e' or 'E')) _i++;
            var number = text[from.._i];
            // Integers become long first. Anything with a fraction or exponent falls through to
            // decimal, so -3 gives long -3, 2.50 gives decimal 2.50 and 1e3 gives decimal 1000.
            if (long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var l)) return l;
            if (decimal.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
            throw new FormatException($"Yedekte okunamayan değer (konum {from}).");
        }

        private string QuotedString()
        {
            var sb = new StringBuilder();
            for (_i++; _i < text.Length; _i++)
            {
                var c = text[_i];
                if (c == '\\' && _i + 1 < text.Length)
                {
                    var e = text[++_i];
                    // Known backslash escapes map to their control characters; any other escaped
                    // character stands for itself, so \' gives ' and \\ gives \.
                    sb.Append(e switch { '0' => '\0', 'b' => '\b', 'n' => '\n', 'r' => '\r', 't' => '\t', 'Z' => '\x1A', _ => e });
                }
                else if (c == '\'')
                {
                    // A doubled quote inside the text is one literal quote, so 'it''s' reads as
                    // it's.
                    if (_i + 1 < text.Length && text[_i + 1] == '\'') { sb.Append('\''); _i++; continue; }
                    _i++;
                    return sb.ToString();
                }
                else sb.Append(c);
            }
            throw new FormatException("Yedekte kapanmayan metin.");
        }
    }
}
