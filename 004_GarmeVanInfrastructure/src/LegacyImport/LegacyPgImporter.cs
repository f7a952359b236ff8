/*
 * Copies a PostgreSQL database of the older layout into a SQLite target through
 * SqliteImportTarget. All source reads share one read-only repeatable-read snapshot, and all
 * target writes share one target transaction. ImportAsync reads the source schema and then walks
 * the tables in Order; for each one, BuildMap and BuildFills derive a column plan, TableWriter
 * converts every row and collects problems, and CopyTableAsync inserts the rows only while no
 * problem has been recorded. After copying, clamp audit rows and a marker are written, and
 * VerifyAsync recounts the source and compares customer balances. Any problem or mismatch rolls
 * the target back. The problems list, the result, and the settingsKeys and paymentMethodIds lists
 * are threaded through these calls and shared between them.
 */
using System.Data;
using System.Globalization;
using System.Net.Sockets;
using System.Text.Json;
using Npgsql;
using Serilog;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Validation;

namespace GarmeVan.Infrastructure.LegacyImport;

/// <summary>
/// Eski (PostgreSQL) kurulumun verisini yeni yapıdaki SQLite veritabanına aktarır; sütunları eşler,
/// dönüştürür ve aktarımı satır sayıları ile müşteri bakiyeleri üzerinden doğrular.
/// </summary>
public sealed class LegacyPgImporter
{
    /// <summary>
    /// Settings for one ImportAsync run.
    /// </summary>
    public sealed class Options
    {
        /// <summary>
        /// When false, any non-empty target table aborts the run with TargetNotEmpty. When true,
        /// the target is cleared before copying, and seed payment methods are not included in the
        /// clear.
        /// </summary>
        public bool ReplaceExisting { get; init; }

        /// <summary>
        /// Written into the LegacyImport.Source marker and the success log.
        /// </summary>
        public LegacySourceKind SourceKind { get; init; }

        /// <summary>
        /// Runs after the clamp audit rows and the marker are written, and just before VerifyAsync,
        /// while the target transaction is still open. Anything it writes is therefore seen by
        /// verification.
        /// </summary>
        internal Func<SqliteImportTarget, CancellationToken, Task>? BeforeVerify { get; init; }
    }

    /// <summary>
    /// Eski veritabanını tek bir anlık görüntü (salt okunur) içinde okur, tek hedef işleminde yazar, kaynakla
    /// doğrular; bir sorun ya da fark olursa hiçbir şey yazılmaz.
    /// </summary>
    public async Task<LegacyImportResult> ImportAsync(string sourceConnectionString, string targetConnectionString,
        Options o, CancellationToken ct)
    {
        // The same result object is returned on every path, so a failed run still carries the
        // Tables, Notes and Unmapped entries collected before the failure.
        var result = new LegacyImportResult();
        await using var src = new NpgsqlConnection(sourceConnectionString);
        NpgsqlTransaction srcTx;
        try
        {
            await src.OpenAsync(ct);
            // RepeatableRead makes the schema read, the copies, the recounts and the balance query
            // all see one snapshot. Verification can then demand exact equality even if the old
            // installation keeps writing. SET TRANSACTION READ ONLY runs before any query because
            // PostgreSQL accepts it only then.
            srcTx = await src.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
            await using (var ro = new NpgsqlCommand("SET TRANSACTION READ ONLY", src, srcTx))
                await ro.ExecuteNonQueryAsync(ct);
        }
        catch (Exception ex) when (ex is NpgsqlException or SocketException or TimeoutException)
        {
            // Only connection-level failures become SourceUnavailable; any other exception
            // propagates to the caller.
            Log.Warning(ex, "Eski sürümün veritabanına bağlanılamadı.");
            return Fail(result, "SourceUnavailable", "Eski sürümün veritabanına bağlanılamadı.");
        }

        // The schema is keyed by exact table name, so the ContainsKey checks below are
        // case-sensitive.
        var srcSchema = await ReadSourceSchemaAsync(src, srcTx, ct);
        // The balance check reads these two; without them the database is not the 1.0.x one.
        if (!srcSchema.ContainsKey("Customers") || !srcSchema.ContainsKey("AccountTransactions"))
            return Fail(result, "Failed", "Eski sürümün veritabanında müşteri ve cari hareket tabloları bulunamadı; hiçbir şey aktarılmadı.");
        // The target transaction is begun before the emptiness check, so the check, the clear and
        // all later writes follow one BeginAsync.
        await using var dst = await SqliteImportTarget.OpenAsync(targetConnectionString, ct);
        await dst.BeginAsync(ct);
        var nonEmpty = await dst.NonEmptyTablesAsync(ct);
        if (nonEmpty.Count > 0)
        {
            if (!o.ReplaceExisting)
                return Fail(result, "TargetNotEmpty", "Yeni veritabanında kayıt var (" + string.Join(", ", nonEmpty) + "); eski sürüm verisi üzerine yazılmadı.");
            // The clear happens only when the caller allowed replacement, and before any table is
            // copied.
            await dst.ClearAsync(includeSeedPaymentMethods: false, ct);
        }

        // BuildFills, TableWriter.Convert and CopyTableAsync all append to this list. Once it is
        // non-empty, later tables are still read and converted but not inserted, so one pass
        // collects every problem.
        var problems = new List<string>();
        // Both lists are filled during the copy and read back by VerifyAsync for the two tables
        // whose target rows cannot simply be counted.
        var settingsKeys = new List<string>();
        var paymentMethodIds = new List<string>();
        // Rows read per table; VerifyAsync compares these against a fresh count from the snapshot.
        var read = new Dictionary<string, long>(StringComparer.Ordinal);
        int emptyNormalized = 0, unknownPaymentMethods = 0, duplicates = 0;
        // Tables are copied in Order's sequence, for example Customers before AccountTransactions
        // and CustomerTagLinks.
        foreach (var table in Order)
        {
            // A table in Order that is missing from the source is skipped silently; one that is
            // missing from the target is reported as unmapped.
            if (!srcSchema.TryGetValue(table, out var scols)) continue;
            if (!dst.Schema.TryGetValue(table, out var dcols))
            {
                result.Unmapped.Add($"tablo {table}: yeni sürümde karşılığı yok, aktarılmadı");
                continue;
            }
            var map = BuildMap(table, scols, dcols, result);
            var fills = BuildFills(table, scols, dcols, map, result, problems);
            // A table counts as a sync table when its target has a SyncDirty column. Only sync
            // tables get empty-text normalization.
            var writer = new TableWriter(table, map, fills, dcols, IsSyncTable(dcols));
            var (r, w, d) = await CopyTableAsync(src, srcTx, dst, writer, scols, result, problems, settingsKeys, paymentMethodIds, ct);
            read[table] = r;
            result.Tables.Add(new LegacyTableCount(table, r, w));
            emptyNormalized += writer.EmptyNormalized;
            unknownPaymentMethods += writer.UnknownPaymentMethods;
            duplicates += d;
        }
        // Source tables that are neither copied nor internal are reported as unmapped. NeverImport
        // ignores case, while Order.Contains matches the exact name.
        foreach (var table in srcSchema.Keys.Where(t => !Order.Contains(t) && !NeverImport.Contains(t)))
            result.Unmapped.Add($"tablo {table}: yeni sürümde karşılığı yok, aktarılmadı");

        // Only the first ten problems go into the message. With 13 problems, for example, the text
        // ends with " (+3 sorun)".
        if (problems.Count > 0)
        {
            await dst.RollbackAsync();
            return Fail(result, "Failed", "Eski sürüm verisi yeni yapıya uymuyor; hiçbir şey aktarılmadı: " + string.Join("; ", problems.Take(10))
                + (problems.Count > 10 ? $" (+{problems.Count - 10} sorun)" : ""));
        }

        // Audit rows for clamped values are inserted before verification, and VerifyAsync
        // subtracts their count from the AuditLogs total.
        await WriteClampAuditAsync(dst, result.Clamped, ct);
        await WriteMarkerAsync(dst, o.SourceKind, ct);
        if (o.BeforeVerify is not null) await o.BeforeVerify(dst, ct);
        // Verification reuses srcTx, so the counts and balances come from the same snapshot that
        // was copied.
        var mismatches = await VerifyAsync(src, srcTx, dst, srcSchema, read, settingsKeys, paymentMethodIds, result, ct);
        if (mismatches.Count > 0)
        {
            await dst.RollbackAsync();
            return Fail(result, "Failed", "Aktarılan veri kaynakla doğrulanamadı; hiçbir şey aktarılmadı: " + string.Join("; ", mismatches));
        }
        await dst.CommitAsync(ct);

        // These counters and notes are set only after a successful commit.
        result.EmptyTextNormalized = emptyNormalized;
        if (unknownPaymentMethods > 0)
            result.Notes.Add($"{unknownPaymentMethods} hareketin ödeme yöntemi kodu tanınmadı; ödeme yöntemi boş bırakıldı.");
        if (duplicates > 0)
            result.Notes.Add($"PaymentMethods: {duplicates} ödeme yöntemi yeni veritabanında zaten vardı; mevcut kayıt korundu.");
        result.IsSuccess = true;
        Log.Information("Eski sürüm verisi aktarıldı ({Source}): {Tables}", o.SourceKind,
            string.Join(", ", result.Tables.Select(t => $"{t.Table} {t.Imported}/{t.Source}")));
        return result;
    }

    /// <summary>Hedef veritabanında veri bulunan tablolar.</summary>
    public static async Task<List<string>> NonEmptyTablesAsync(string targetConnectionString, CancellationToken ct)
    {
        // Opens its own target connection without beginning a transaction, and always disposes it
        // through the finally block.
        var dst = await SqliteImportTarget.OpenAsync(targetConnectionString, ct);
        try { return await dst.NonEmptyTablesAsync(ct); }
        finally { await dst.DisposeAsync(); }
    }

    /// <summary>Sözleşme üst sınırına çekilen değerler denetim kaydına yazılır; eski değer OldValuesJson, yeni değer NewValuesJson içinde izlenebilir.</summary>
    public const string ClampAuditAction = "LegacyValueClamped";

    /// <summary>
    /// Copy order, and also the set of tables considered importable. The same list decides which
    /// source tables get reported as unmapped.
    /// </summary>
    internal static readonly string[] Order =
        ["AppUsers", "BusinessProfiles", "ApplicationSettings", "PaymentMethods", "Customers", "CustomerTags", "Products",
         "AccountTransactions", "CustomerTagLinks", "StockMovements", "InstallmentPlans", "Installments", "Expenses",
         "NotificationLogs", "AuditLogs", "BackupHistories"];

    /// <summary>Aktarılmayan dahili tablolar.</summary>
    internal static readonly HashSet<string> NeverImport = new(StringComparer.OrdinalIgnoreCase)
    {
        "__EFMigrationsHistory", "SyncQuarantine", "SyncConflictLog", "WebUserSnapshots"
    };

    /// <summary>
    /// Swaps legacy backup type values 5 and 6; any other value passes through unchanged.
    /// </summary>
    private static readonly Dictionary<long, long> BackupTypeMap = new() { [5] = 6, [6] = 5 };

    /// <summary>
    /// One source column as read from information_schema; Nullable comes from is_nullable being
    /// "YES".
    /// </summary>
    private sealed record SrcCol(string Name, string DataType, bool Nullable, int? Scale);
    /// <summary>
    /// Kind selects the conversion in ConvertValue: "same", "backupType", "paymentMethod" or
    /// "isDeleted".
    /// </summary>
    private sealed record ColumnMap(string Source, DstCol Target, string Kind);

    /// <summary>
    /// Wraps one raw source row. A column absent from the row reads as null, exactly like a SQL
    /// NULL.
    /// </summary>
    private sealed class SourceRow(Dictionary<string, object?> values)
    {
        public object? Get(string column) => values.TryGetValue(column, out var v) ? v : null;
    }

    /// <summary>
    /// Turns source rows into value arrays for one target table. Each array follows the order of
    /// Columns, and the writer counts empty-text normalizations and unknown payment codes along the
    /// way.
    /// </summary>
    private sealed class TableWriter(
        string table, List<ColumnMap> map, Dictionary<string, Func<SourceRow, object?>> fills,
        Dictionary<string, DstCol> dcols, bool syncTable)
    {
        public string Table { get; } = table;
        public int EmptyNormalized { get; private set; }
        public int UnknownPaymentMethods { get; private set; }
        /// <summary>
        /// Mapped target columns come first, then fill-only columns, with duplicates removed
        /// ignoring case. InsertAsync receives this list, and every row from Convert follows its
        /// order.
        /// </summary>
        public List<string> Columns { get; } = map.Select(m => m.Target.Name)
            .Concat(fills.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        public object?[] Convert(SourceRow row, Dictionary<string, SrcCol> scols, LegacyImportResult result,
            List<string> problems, int rowNo)
        {
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            // The map is built from scols, so every m.Source has an entry in scols.
            foreach (var m in map) values[m.Target.Name] = ConvertValue(m, row.Get(m.Source), scols[m.Source], problems, rowNo);
            foreach (var (col, fill) in fills)
                if (!values.ContainsKey(col) || values[col] is null) values[col] = fill(row);

            // A credit limit of 150000000, for example, is stored as 100000000, and the old value
            // goes into result.Clamped for the audit rows. Id has already been turned into Guid
            // text by ConvertValue.
            if (Table == "Customers" && values.TryGetValue("CreditLimit", out var cl) && cl is decimal v && v > 100000000m)
            {
                values["CreditLimit"] = 100000000m;
                result.Clamped.Add(new ClampedValue("customers", Guid.Parse((string)values["Id"]!),
                    "creditLimit", "Kredi limiti", v, 100000000m));
            }
            // A low-stock threshold of 2500000, for example, becomes 1000000 and is recorded the
            // same way.
            if (Table == "Products" && values.TryGetValue("LowStockThreshold", out var lst) && lst is long l && l > 1000000)
            {
                values["LowStockThreshold"] = 1000000L;
                result.Clamped.Add(new ClampedValue("products", Guid.Parse((string)values["Id"]!),
                    "lowStockThreshold", "Düşük stok eşiği", l, 1000000m));
            }

            // In sync tables, an empty string becomes null only in nullable text columns; anywhere
            // else it stays empty.
            if (syncTable)
                foreach (var col in values.Keys.ToList())
                {
                    var val = values[col] as string;
                    if (val is { Length: 0 } && dcols.TryGetValue(col, out var dc) && dc.Nullable && dc.IsText)
                    {
                        values[col] = null;
                        EmptyNormalized++;
                    }
                }

            // Hedef şemaya göre uzunluk, ondalık, hassasiyet ve zorunlu alan denetimi.
            foreach (var (col, val) in values)
            {
                if (!dcols.TryGetValue(col, out var dc)) continue;
                switch (val)
                {
                    // Text longer than the target column's maximum length is reported, not
                    // truncated.
                    case string s when dc.MaxLength is { } ml && s.Length > ml:
                        problems.Add($"{Table}.{col} satır {rowNo}: {s.Length} karakter > {ml}");
                        break;
                    // With scale 2, 12.345 rounds to 12.35, differs from the original and is
                    // reported; 12.30 passes.
                    case decimal d when dc.Scale is { } sc && decimal.Round(d, sc) != d:
                        problems.Add($"{Table}.{col} satır {rowNo}: {sc} ondalıktan fazla");
                        break;
                    // With precision 5 and scale 2, the limit is 10^3, so 999.99 passes and
                    // 1000.00 is reported.
                    case decimal d when dc.Precision is { } p && dc.Scale is { } sc2 && Math.Abs(d) >= (decimal)Math.Pow(10, p - sc2):
                        problems.Add($"{Table}.{col} satır {rowNo}: sayı sütun hassasiyetini aşıyor");
                        break;
                    // Null is a problem only for a non-nullable column with no default and no auto
                    // value. The string and decimal cases are tested first.
                    case null when !dc.Nullable && !dc.HasDefault && !dc.Auto:
                        problems.Add($"{Table}.{col} satır {rowNo}: zorunlu alan boş");
                        break;
                }
            }

            // Target columns that received no value are written as null.
            return Columns.Select(c => values.TryGetValue(c, out var v) ? v : null).ToArray();
        }

        private object? ConvertValue(ColumnMap m, object? value, SrcCol src, List<string> problems, int rowNo)
        {
            // Both null and DBNull stay null, whatever the Kind.
            if (value is null or DBNull) return null;
            switch (m.Kind)
            {
                // Codes outside 1–4 give null and are counted in UnknownPaymentMethods. The Guid
                // is stored as its "D" text, like every other Guid here.
                case "paymentMethod":
                    // 1 Nakit, 2 Havale/EFT, 3 Kredi Kartı, 4 Diğer
                    Guid? guid = System.Convert.ToInt64(value, CultureInfo.InvariantCulture) switch
                    {
                        1 => GarmeVan.Domain.Constants.PaymentMethodSeedIds.Cash,
                        2 => GarmeVan.Domain.Constants.PaymentMethodSeedIds.BankTransfer,
                        3 => GarmeVan.Domain.Constants.PaymentMethodSeedIds.CreditCard,
                        4 => GarmeVan.Domain.Constants.PaymentMethodSeedIds.Other,
                        _ => null,
                    };
                    if (guid is null) UnknownPaymentMethods++;
                    return guid?.ToString("D");
                // For example, 5 becomes 6, 6 becomes 5 and 3 stays 3.
                case "backupType":
                    var bt = System.Convert.ToInt64(value, CultureInfo.InvariantCulture);
                    return BackupTypeMap.GetValueOrDefault(bt, bt);
                // The meaning is inverted: a source true (deleted) gives RowStatus 0, and any
                // other value gives 1.
                case "isDeleted":
                    return value is true ? 0 : 1;
            }
            switch (value)
            {
                case Guid g: return g.ToString("D");
                // Values from "timestamp with time zone" columns are converted to UTC. Values from
                // other columns keep their clock time and are only marked as UTC.
                case DateTime dt: return src.DataType == "timestamp with time zone"
                    ? DateTime.SpecifyKind(dt.ToUniversalTime(), DateTimeKind.Utc)
                    : DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                case DateTimeOffset dtOff: return dtOff.UtcDateTime;
                case DateOnly d: return d;
                // Integers are widened to long, and double or float values become decimal, so the
                // scale and precision checks apply to them.
                case short or int or long: return System.Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case bool or decimal or string: return value;
                case double or float: return System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                // Any other CLR type is recorded as a problem and written as null.
                default: return UnsupportedValue(src, problems, rowNo);
            }
        }

        private object? UnsupportedValue(SrcCol src, List<string> problems, int rowNo)
        {
            problems.Add($"{Table}.{src.Name} satır {rowNo}: desteklenmeyen tip {src.DataType}");
            return null;
        }
    }

    /// <summary>Kaynak sütunları hedef sütunlara eşler; ad ve anlam değişikliklerini not olarak kaydeder.</summary>
    private static List<ColumnMap> BuildMap(string table, List<SrcCol> scols, Dictionary<string, DstCol> dcols, LegacyImportResult result)
    {
        // Renames apply only when the source does not also have the new column name.
        var srcNames = scols.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var map = new List<ColumnMap>();
        foreach (var src in scols)
        {
            ColumnMap? m = null;
            // A target column with the same name always wins; the renames below are tried only
            // when there is none.
            if (dcols.TryGetValue(src.Name, out var same))
            {
                var kind = table == "BackupHistories" && src.Name == "BackupType" ? "backupType" : "same";
                m = new ColumnMap(src.Name, same, kind);

                // Added to the notes once for each table whose map contains this column.
                if (kind == "backupType") result.Notes.Add("BackupHistories.BackupType: enum yeniden numaralandı (eski 5 OnExit → 6, eski 6 BeforeMigration → 5).");
            }
            else if (src.Name == "UpdatedAt" && dcols.TryGetValue("Modified", out var mod) && !srcNames.Contains("Modified"))
            {
                m = new ColumnMap(src.Name, mod, "same");
                result.Notes.Add(table + ".UpdatedAt → Modified (ad değişikliği).");
            }
            else if (src.Name == "PaymentMethod" && dcols.TryGetValue("PaymentMethodId", out var pid) && !srcNames.Contains("PaymentMethodId"))
            {
                m = new ColumnMap(src.Name, pid, "paymentMethod");
                result.Notes.Add(table + ".PaymentMethod (1 Nakit, 2 Havale/EFT, 3 Kredi Kartı, 4 Diğer) → PaymentMethodId (tohum kimlikleri).");
            }
            else if (src.Name == "IsDeleted" && dcols.TryGetValue("RowStatus", out var rs) && !srcNames.Contains("RowStatus"))
            {
                m = new ColumnMap(src.Name, rs, "isDeleted");
                result.Notes.Add(table + ".IsDeleted → RowStatus (silinmiş 0, etkin 1).");
            }
            // Every source column without a target is listed as unmapped; its values are dropped.
            if (m is null) result.Unmapped.Add($"sütun {table}.{src.Name} ({src.DataType}): yeni sürümde karşılığı yok, aktarılmadı");
            else map.Add(m);
        }
        return map;
    }

    /// <summary>
    /// Hedefte eşlenmeyen sütunların doldurulması:
    /// - RowStatus → 1, SyncDirty → false, ServerVersion boş bırakılır,
    /// - CreatedAt: kaynakta UpdatedAt varsa ondan doldurulur,
    /// - diğer zorunlu alanlar (boş olamayan, varsayılanı olmayan, otomatik üretilmeyen) sorun olarak yazılır.
    /// </summary>
    private static Dictionary<string, Func<SourceRow, object?>> BuildFills(
        string table, List<SrcCol> scols, Dictionary<string, DstCol> dcols, List<ColumnMap> map,
        LegacyImportResult result, List<string> problems)
    {
        // Only target columns that no source column maps to are considered for fills.
        var mapped = map.Select(m => m.Target.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var src = scols.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var fills = new Dictionary<string, Func<SourceRow, object?>>(StringComparer.OrdinalIgnoreCase);
        foreach (var dc in dcols.Values.Where(d => !mapped.Contains(d.Name)))
        {
            switch (dc.Name)
            {
                case "RowStatus": fills[dc.Name] = _ => 1; break;
                case "SyncDirty": fills[dc.Name] = _ => false; break;
                // ServerVersion gets no fill and is never reported as a missing required column.
                case "ServerVersion": continue;
                case "CreatedAt"
                    when src.Contains("UpdatedAt"):
                    fills[dc.Name] = r => r.Get("UpdatedAt") ?? DateTime.UtcNow;
                    result.Notes.Add($"{table}.CreatedAt kaynakta yok → kaynak UpdatedAt ile dolduruldu.");
                    break;
                default:
                    // Reported once per table, before any row is read.
                    if (!dc.Nullable && !dc.HasDefault && !dc.Auto)
                        problems.Add($"{table}.{dc.Name} zorunlu ama kaynakta karşılığı yok");
                    break;
            }
        }
        // IsDeleted → RowStatus eşlendiyse silinmiş kayıtların DeletedAt'ı UpdatedAt (yoksa CreatedAt) ile doldurulur.
        if (map.Any(m => m.Kind == "isDeleted") && dcols.ContainsKey("DeletedAt"))
            fills["DeletedAt"] = r => r.Get("IsDeleted") is bool d && d ? r.Get("UpdatedAt") ?? r.Get("CreatedAt") : null;
        return fills;
    }

    /// <summary>
    /// Only sync tables get empty-text normalization in Convert.
    /// </summary>
    private static bool IsSyncTable(Dictionary<string, DstCol> dcols) => dcols.ContainsKey("SyncDirty");

    /// <summary>
    /// The whole table is read into memory, and all rows go to a single InsertAsync at the end.
    /// </summary>
    private static async Task<(long Read, long Written, int Duplicates)> CopyTableAsync(
        NpgsqlConnection src, NpgsqlTransaction srcTx, SqliteImportTarget dst, TableWriter writer,
        List<SrcCol> scols, LegacyImportResult result, List<string> problems, List<string> settingsKeys, List<string> paymentMethodIds,
        CancellationToken ct)
    {
        var scolsByName = scols.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
        long read = 0, written = 0;
        var duplicates = 0;
        var batch = new List<object?[]>();
        // Payment method ids already in the target, for example the seeded ones, so matching
        // source rows can be skipped.
        var existingIds = writer.Table == "PaymentMethods"
            ? (await dst.ReadPaymentMethodIdsAsync(ct)).Select(g => g.ToString("D")).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>();
        // The table name comes from Order and is quoted, which preserves its case in PostgreSQL.
        await using (var cmd = new NpgsqlCommand($"SELECT * FROM public.\"{writer.Table}\"", src, srcTx))
        await using (var rd = await cmd.ExecuteReaderAsync(ct))
        {
            var fieldNames = Enumerable.Range(0, rd.FieldCount).Select(rd.GetName).ToArray();
            while (await rd.ReadAsync(ct))
            {
                read++;
                var raw = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < fieldNames.Length; i++) raw[fieldNames[i]] = rd.IsDBNull(i) ? null : rd.GetValue(i);

                // rowNo is the 1-based position of the row in the read, used in problem messages.
                var row = writer.Convert(new SourceRow(raw), scolsByName, result, problems, (int)read);
                // Every source payment method id is recorded, including the duplicates skipped
                // below, so VerifyAsync can check that each of them exists in the target.
                if (writer.Table == "PaymentMethods" && row[writer.Columns.IndexOf("Id")] is string guid)
                    paymentMethodIds.Add(guid);
                // A row whose Id already exists in the target is not inserted; the existing row is
                // kept and counted as a duplicate.
                if (writer.Table == "PaymentMethods" && row[writer.Columns.IndexOf("Id")] is string idStr && existingIds.Contains(idStr))
                {
                    duplicates++;
                    continue;
                }

                if (writer.Table == "ApplicationSettings" && row[writer.Columns.FindIndex(c => c.Equals("Key", StringComparison.OrdinalIgnoreCase))] is string key)
                    settingsKeys.Add(key);
                batch.Add(row);
            }
        }

        // For each imported key, existing global (TenantId null) rows are deleted, so the legacy
        // value replaces them instead of sitting beside them.
        if (writer.Table == "ApplicationSettings" && settingsKeys.Count > 0)
        {
            var removed = 0;
            foreach (var key in settingsKeys)
            {
                var existing = await dst.ScalarLongAsync("SELECT COUNT(*) FROM \"ApplicationSettings\" WHERE \"TenantId\" IS NULL AND \"Key\" = @k", ct, ("@k", key));
                if (existing == 0) continue;
                await dst.ExecAsync("DELETE FROM \"ApplicationSettings\" WHERE \"TenantId\" IS NULL AND \"Key\" = @k", ct, ("@k", key));
                removed += (int)existing;
            }
            if (removed > 0) result.Notes.Add($"ApplicationSettings: {removed} anahtar yeni veritabanında vardı, eski sürümün değeri yazıldı.");
        }

        // Inserts are skipped once any problem exists, from this table or an earlier one; written
        // then stays 0.
        if (problems.Count == 0) written += await dst.InsertAsync(writer.Table, writer.Columns, batch, ct);
        return (read, written, duplicates);
    }

    private static async Task WriteClampAuditAsync(SqliteImportTarget dst, IReadOnlyList<ClampedValue> clamped, CancellationToken ct)
    {
        // Nothing is written when no value was clamped or the target has no AuditLogs table.
        if (clamped.Count == 0 || !dst.Schema.ContainsKey("AuditLogs")) return;
        var now = DateTime.UtcNow;
        // One audit row per clamped value. OldValuesJson and NewValuesJson hold a single field
        // each, for example {"creditLimit":150000000} and {"creditLimit":100000000}.
        var rows = clamped.Select(c => new object?[]
        {
            Guid.NewGuid().ToString("D"),
            ClampAuditAction,
            c.Entity == "customers" ? "Customer" : "Product",
            c.Id.ToString("D"),
            $"{c.Label} sözleşme üst sınırına çekildi (eski sürüm verisi aktarımı). Eski değer OldValuesJson'da.",
            JsonSerializer.Serialize(new Dictionary<string, decimal> { [c.Field] = c.OldValue }),
            JsonSerializer.Serialize(new Dictionary<string, decimal> { [c.Field] = c.NewValue }),
            now, 1,
        }).ToList();
        await dst.InsertAsync("AuditLogs",
            new[] { "Id", "ActionType", "EntityName", "EntityId", "Description", "OldValuesJson", "NewValuesJson", "CreatedAt", "RowStatus" },
            rows, ct);
    }

    /// <summary>
    /// Deletes any earlier global marker keys, then inserts two settings: the completion time in
    /// round-trip "O" format and the source kind name.
    /// </summary>
    internal static async Task WriteMarkerAsync(SqliteImportTarget dst, LegacySourceKind kind, CancellationToken ct)
    {
        await dst.ExecAsync("DELETE FROM \"ApplicationSettings\" WHERE \"TenantId\" IS NULL AND \"Key\" IN (@a,@b)", ct,
            ("@a", "LegacyImport.CompletedAt"), ("@b", "LegacyImport.Source"));
        var now = DateTime.UtcNow;
        await dst.InsertAsync("ApplicationSettings",
            new[] { "Id", "Key", "Value", "ValueType", "IsEncrypted", "CreatedAt", "RowStatus" },
            new List<object?[]>
            {
                new object?[] { Guid.NewGuid().ToString("D"), "LegacyImport.CompletedAt", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture), "System.String", false, now, 1 },
                new object?[] { Guid.NewGuid().ToString("D"), "LegacyImport.Source", kind.ToString(), "System.String", false, now, 1 },
            }, ct);
    }

    /// <summary>
    /// Doğrulama: her tablo için kaynaktaki satır sayısı, okunan ve hedefe yazılan sayıyla karşılaştırılır;
    /// ardından yetim kayıtlar ve müşteri bakiyeleri denetlenir.
    ///
    /// Kaynak müşteri bakiyesi:
    ///   OpeningBalanceType = 1 → + OpeningBalance;  2 → - OpeningBalance;  diğer → 0
    ///   + toplam(işlem tipi 1,3 → + Amount; 2,4 → - Amount; 5,6 hariç)
    /// Sadece Status = 1 olan işlemler sayılır.
    /// </summary>
    private static async Task<List<string>> VerifyAsync(NpgsqlConnection src, NpgsqlTransaction srcTx, SqliteImportTarget dst,
        Dictionary<string, List<SrcCol>> srcSchema, Dictionary<string, long> read,
        List<string> settingsKeys, List<string> paymentMethodIds, LegacyImportResult result, CancellationToken ct)
    {
        // Each message names the table and the two counts, for example "kaynak 120, aktarılan
        // 118".
        var mismatches = new List<string>();
        foreach (var t in result.Tables)
        {
            // Recounted inside the snapshot, so it must equal the number of rows read.
            var sourceNow = await CountAsync(src, srcTx, t.Table, ct);
            long target;
            if (t.Table == "ApplicationSettings")
            {
                // Counts the target rows carrying each imported key, under any tenant.
                target = 0;
                foreach (var key in settingsKeys)
                    target += await dst.ScalarLongAsync("SELECT COUNT(*) FROM \"ApplicationSettings\" WHERE \"Key\" = @k", ct, ("@k", key));
            }
            else if (t.Table == "PaymentMethods")
            {
                // Counts how many source ids exist in the target, so skipped duplicates still
                // count as present.
                var ids = await dst.ReadPaymentMethodIdsAsync(ct);
                target = paymentMethodIds.Count(id => ids.Contains(Guid.Parse(id)));
            }
            else
            {
                target = await dst.CountAsync(t.Table, ct);
                // The clamp audit rows were added on top of the copied logs, so they are
                // subtracted before comparing.
                if (t.Table == "AuditLogs") target -= result.Clamped.Count;
            }
            // A mismatch is reported if the snapshot count differs from the rows read, or the
            // target count differs from the snapshot.
            if (sourceNow != read.GetValueOrDefault(t.Table) || target != sourceNow)
                mismatches.Add($"{t.Table}: kaynak {sourceNow}, aktarılan {target}");
        }

        // Balances are computed last, on the same snapshot, and compared customer by customer.
        await VerifyTargetAsync(dst, await SourceBalancesAsync(src, srcTx, srcSchema, ct), mismatches, result, ct);
        return mismatches;
    }

    /// <summary>
    /// The checks every legacy import (PostgreSQL or MariaDB) ends with: no dangling reference in
    /// the target, and every customer's balance the same as in the source. Sets CustomersVerified
    /// and TotalBalance.
    /// </summary>
    internal static async Task VerifyTargetAsync(SqliteImportTarget dst, Dictionary<Guid, decimal> sourceBalances,
        List<string> mismatches, LegacyImportResult result, CancellationToken ct)
    {
        // Each dangling reference found in the target becomes a mismatch message as it is
        // returned.
        mismatches.AddRange(await dst.OrphansAsync(ct));

        var targetBalances = await dst.BalancesAsync(ct);
        // Counts source customers missing or differing in the target, plus target customers absent
        // from the source. With 100 source customers, 2 differing and 1 extra in the target, diff
        // is 3 and CustomersVerified is 97.
        var diff = sourceBalances.Count(kv => !targetBalances.TryGetValue(kv.Key, out var v) || v != kv.Value)
                 + targetBalances.Keys.Count(key => !sourceBalances.ContainsKey(key));
        if (diff > 0) mismatches.Add($"müşteri bakiyesi {diff} müşteride kaynaktan farklı");
        // Math.Min keeps the count at zero or above; 5 source customers with a diff of 8 give 0.
        result.CustomersVerified = sourceBalances.Count - Math.Min(diff, sourceBalances.Count);
        // The total is taken from target balances, even when they did not match.
        result.TotalBalance = targetBalances.Values.Sum();
    }

    private static async Task<Dictionary<Guid, decimal>> SourceBalancesAsync(NpgsqlConnection src, NpgsqlTransaction srcTx,
        Dictionary<string, List<SrcCol>> schema, CancellationToken ct)
    {
        // Soft-deleted transactions are excluded by RowStatus = 1 if that column exists, otherwise
        // by NOT IsDeleted, otherwise not at all.
        var columns = schema["AccountTransactions"].Select(c => c.Name).ToHashSet(StringComparer.Ordinal);
        var filter = columns.Contains("RowStatus") ? " AND t.\"RowStatus\" = 1"
            : columns.Contains("IsDeleted") ? " AND NOT t.\"IsDeleted\"" : string.Empty;
        // Example: opening type 2 with 500, plus a type 1 of 300 and a type 4 of 100, gives
        // -500+300-100 = -300. COALESCE gives a customer with no counted transactions only the
        // opening amount.
        var sql = $"""
SELECT c."Id",
       (CASE c."OpeningBalanceType" WHEN 1 THEN c."OpeningBalance" WHEN 2 THEN -c."OpeningBalance" ELSE 0 END)
       + COALESCE((SELECT SUM(CASE WHEN t."TransactionType" IN (1,3) THEN t."Amount" WHEN t."TransactionType" IN (2,4) THEN -t."Amount" ELSE 0 END)
                   FROM public."AccountTransactions" t
                   WHERE t."CustomerId" = c."Id" AND t."Status" = 1 AND t."TransactionType" NOT IN (5,6){filter}), 0)
FROM public."Customers" c
""";
        var result = new Dictionary<Guid, decimal>();
        await using var cmd = new NpgsqlCommand(sql, src, srcTx);
        await using var rd = await cmd.ExecuteReaderAsync(ct);
        while (await rd.ReadAsync(ct)) result[rd.GetGuid(0)] = rd.GetDecimal(1);
        return result;
    }

    private static async Task<Dictionary<string, List<SrcCol>>> ReadSourceSchemaAsync(NpgsqlConnection src, NpgsqlTransaction tx, CancellationToken ct)
    {
        var result = new Dictionary<string, List<SrcCol>>(StringComparer.Ordinal);
        // Only base tables in the public schema are read, so views are ignored; columns keep their
        // ordinal order.
        await using var cmd = new NpgsqlCommand("""
SELECT c.table_name, c.column_name, c.data_type, c.is_nullable, c.numeric_scale
FROM information_schema.columns c JOIN information_schema.tables t ON t.table_schema = c.table_schema AND t.table_name = c.table_name
WHERE c.table_schema = 'public' AND t.table_type = 'BASE TABLE'
ORDER BY c.table_name, c.ordinal_position
""", src, tx);
        await using var rd = await cmd.ExecuteReaderAsync(ct);
        while (await rd.ReadAsync(ct))
        {
            var name = rd.GetString(0);
            if (!result.TryGetValue(name, out var cols)) result[name] = cols = [];
            cols.Add(new SrcCol(rd.GetString(1), rd.GetString(2), rd.GetString(3) == "YES", rd.IsDBNull(4) ? null : rd.GetInt32(4)));
        }
        return result;
    }

    private static async Task<long> CountAsync(NpgsqlConnection src, NpgsqlTransaction tx, string table, CancellationToken ct)
    {
        // Runs inside the snapshot transaction, so repeated counts agree with each other.
        await using var cmd = new NpgsqlCommand($"SELECT COUNT(*) FROM public.\"{table}\"", src, tx);
        var v = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt64(v, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Marks the result as failed and returns it with whatever was collected so far.
    /// </summary>
    internal static LegacyImportResult Fail(LegacyImportResult result, string code, string message)
    {
        result.IsSuccess = false;
        result.ErrorCode = code;
        result.ErrorMessage = message;
        return result;
    }
}
