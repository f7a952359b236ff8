/*
 * Turns conflict log entries into display rows and carries out the user's decisions on conflicts
 * and quarantined items. GetConflictsAsync parses each entry's local and server JSON once, then
 * passes those same objects to Differences, Summarize and ReapplyBlockedReason, so a row's field
 * list, summary and reapply flag all rest on one parse. Field comparison goes through Normalize,
 * which SameValue and Display both use, so what counts as equal matches what is shown. RetryAsync,
 * ReapplyLocalAsync and MarkAllSeenAsync load tracked entities, change them and save through the
 * shared db context.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using GarmeVan.Application.Common;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Sync.Orchestration.V2;

public sealed partial class SyncIssuesService
{
    /// <summary>
    /// Bookkeeping keys that Differences skips, so a version or timestamp change alone never shows
    /// as a lost value; matching is case-sensitive.
    /// </summary>
    private static readonly HashSet<string> MetaFields = new(StringComparer.Ordinal)
    {
        "id", "version", "baseVersion", "createdAtUtc", "updatedAtUtc", "lastWriterInstallationId"
    };

    /// <summary>
    /// Builds rows for the 500 most recent conflict entries, newest first, seen or not; they are
    /// read without tracking because nothing here is saved.
    /// </summary>
    public async Task<List<SyncConflictRow>> GetConflictsAsync(CancellationToken ct = default)
    {
        var rows = await db.SyncConflictLog.AsNoTracking()
            .OrderByDescending(c => c.OccurredAt)
            .Take(500)
            .ToListAsync(ct);
        // Titles come from current local rows in one batched lookup; an entity kind
        // LocalTitlesAsync does not handle, or a record no longer in the database, gets an empty
        // title.
        var titles = await LocalTitlesAsync(rows.Select(c => (c.EntityName, c.EntityId)).ToList(), ct);
        return rows.Select(c =>
        {
            // Blank or unparsable JSON becomes null, which makes Differences empty and makes
            // ReapplyBlockedReason return null.
            var local = Parse(c.LocalJson);
            var server = Parse(c.ServerJson);
            var differences = Differences(c.EntityName, local, server);
            // Reapply is offered only for RemoteWins entries that kept a local copy and are not
            // blocked by ReapplyBlockedReason; ReapplyLocalAsync repeats these same checks before
            // acting.
            return new SyncConflictRow(
                c.Id,
                c.EntityName,
                EntityLabel(c.EntityName),
                c.EntityId,
                titles.GetValueOrDefault((c.EntityName, c.EntityId)) ?? string.Empty,
                c.Kind,
                KindLabel(c.Kind),
                Summarize(c, local, server, differences),
                differences.Count > 0 ? differences : Array.Empty<SyncFieldDifference>(),
                c.OccurredAt,
                c.SeenAt is not null,
                c.Kind == SyncConflictKind.RemoteWins && !string.IsNullOrEmpty(c.LocalJson)
                    && ReapplyBlockedReason(c.EntityName, local, server) is null);
        }).ToList();
    }

    /// <summary>
    /// Reopens a quarantined item for another round; returns false when it is missing or already
    /// resolved, and for a pull item with no stored payload, which GetOpenIssuesAsync never marks
    /// retryable either.
    /// </summary>
    public async Task<bool> RetryAsync(Guid quarantineId, CancellationToken ct = default)
    {
        var q = await db.SyncQuarantine.FirstOrDefaultAsync(x => x.Id == quarantineId && x.ResolvedAt == null, ct);
        if (q is null) return false;
        if (q.Direction == SyncDirection.Pull && q.PayloadJson is null) return false;
        // Resetting attempts drops the item below the 20-attempt NeedsAttention threshold; only
        // these two fields change and the item stays unresolved.
        q.LocalModifiedSnapshot = null;
        q.Attempts = 0;
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Pushes this device's lost copy back through the entity's handler. Returns false for a
    /// missing entry, a kind other than RemoteWins, empty local JSON, no pushable handler or a
    /// handler refusal; a blocked reapply instead throws ArgumentException carrying the Turkish
    /// reason text.
    /// </summary>
    public async Task<bool> ReapplyLocalAsync(Guid conflictId, CancellationToken ct = default)
    {
        var entry = await db.SyncConflictLog.FirstOrDefaultAsync(c => c.Id == conflictId, ct);
        if (entry is null || entry.Kind != SyncConflictKind.RemoteWins || string.IsNullOrEmpty(entry.LocalJson))
            return false;
        var blocked = ReapplyBlockedReason(entry.EntityName, Parse(entry.LocalJson), Parse(entry.ServerJson));
        if (blocked is not null) throw new ArgumentException(blocked);
        // The first handler whose Wire equals the logged entity name and that is pushable is used;
        // entities without one cannot be reapplied.
        var handler = SyncHandlers.Create().FirstOrDefault(h => h.Wire == entry.EntityName && h.Pushable);
        if (handler is null) return false;
        if (!await handler.ReapplyLocalAsync(db, entry.LocalJson, ct)) return false;
        // The entry is marked seen only after the handler succeeds, and an earlier seen time is
        // kept.
        entry.SeenAt ??= DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
        // Clearing the tracker after saving detaches everything the handler loaded, so later
        // queries on this shared context do not hand back those tracked instances.
        db.ChangeTracker.Clear();
        return true;
    }

    /// <summary>
    /// Stamps every unseen entry with one shared time; entries are loaded tracked so the change is
    /// saved, and already-seen entries keep their time.
    /// </summary>
    public async Task MarkAllSeenAsync(CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var c in await db.SyncConflictLog.Where(x => x.SeenAt == null).ToListAsync(ct))
            c.SeenAt = now;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Compares the two objects over the union of their keys, local keys first, then keys only the
    /// server has. A key missing on one side counts as null, and Normalize maps an empty string to
    /// null as well, so a missing phone against "" is no difference. Either object being null gives
    /// an empty list.
    /// </summary>
    public static IReadOnlyList<SyncFieldDifference> Differences(string entity, JsonObject? local, JsonObject? server)
    {
        if (local is null || server is null) return Array.Empty<SyncFieldDifference>();
        var result = new List<SyncFieldDifference>();
        foreach (var key in local.AsEnumerable().Select(p => p.Key).Concat(server.AsEnumerable().Select(p => p.Key)).Distinct(StringComparer.Ordinal))
        {
            if (MetaFields.Contains(key)) continue;
            local.TryGetPropertyValue(key, out var lo);
            server.TryGetPropertyValue(key, out var se);
            // Values pass through Normalize here and again inside Display, so the shown pair
            // reflects the same conversion that judged them different.
            if (SameValue(lo, se)) continue;
            result.Add(new SyncFieldDifference(key, FieldLabel(entity, key), Display(key, lo), Display(key, se)));
        }
        return result;
    }

    /// <summary>
    /// Builds the one-line Turkish summary by kind: RemoteWins lists every lost field, the other
    /// cases read field, oldValue, newValue, name or backupPath from the logged JSON, and kinds
    /// without a case get an empty string.
    /// </summary>
    private static string Summarize(SyncConflictLogEntry c, JsonObject? local, JsonObject? server, IReadOnlyList<SyncFieldDifference> differences)
    {
        switch (c.Kind)
        {
            case SyncConflictKind.RemoteWins:
                return differences.Count == 0
                    ? "Web'deki sürüm uygulandı; bu cihazdaki değerle içerik farkı yok."
                    : "Web'deki sürüm uygulandı. Bu cihazda kaybolan değer: "
                      + string.Join("; ", differences.Select(d => $"{d.Label}: bu cihazda \"{d.LocalValue}\", sunucuda \"{d.ServerValue}\""));
            case SyncConflictKind.NumberRegenerated:
                // A missing field name becomes an empty key, which FieldLabel returns unchanged,
                // so the label part of the message is empty.
                var field = Text(local, "field") ?? string.Empty;
                return $"{FieldLabel(c.EntityName, field)} çakıştığı için yeniden üretildi: \"{Text(local, "oldValue")}\" → \"{Text(local, "newValue")}\".";
            case SyncConflictKind.TagMerged:
                return $"Bu cihazdaki \"{Text(local, "name")}\" etiketi sunucudaki \"{Text(server, "name")}\" etiketiyle birleştirildi.";
            case SyncConflictKind.PaymentMethodRemapped:
            {
                var serverName = Text(server, "name");
                // A null server name means no matching method was logged, and the message says the
                // affected records were left without one.
                return serverName is null
                    ? "\"" + Text(local, "name") + "\" ödeme yöntemi sunucuda bulunamadı; ilgili kayıtlarda ödeme yöntemi boş bırakıldı."
                    : $"\"{Text(local, "name")}\" ödeme yöntemi sunucudaki \"{serverName}\" ile eşlendi.";
            }
            case SyncConflictKind.TenantMismatchPurged:
            case SyncConflictKind.TenantMismatchUploaded:
            {
                // Both tenant kinds read the backup path from the local JSON and append it only
                // when non-empty.
                var backupPath = Text(local, "backupPath");
                return c.Kind == SyncConflictKind.TenantMismatchPurged
                    ? "Bu cihazdaki veriler silindi ve yeni işletmeden indirildi."
                      + (backupPath is { Length: > 0 } ? " Önceki verinin yedeği: " + backupPath : string.Empty)
                    : "Bu cihazdaki veriler yerinde kalarak yeni işletmeye yüklendi/birleştirildi."
                      + (backupPath is { Length: > 0 } ? " İşlem öncesi yedek: " + backupPath : string.Empty);
            }
            default:
                return string.Empty;
        }
    }

    // Tür duyarlı eşitlik; tarihler saniye hassasiyetinde karşılaştırılır.
    private static bool SameValue(JsonNode? a, JsonNode? b)
    {
        // Null on one side equals only null on the other; decimals compare numerically, so 1.50
        // equals 1.5.
        var left = Normalize(a);
        var right = Normalize(b);
        if (left is null || right is null) return left is null && right is null;
        if (left is decimal x && right is decimal y) return x == y;
        // Integer division of UTC ticks truncates to whole seconds: 10:00:00.400Z and
        // 10:00:00.900Z match, while 10:00:00.900Z and 10:00:01.100Z do not, though only 200 ms
        // apart.
        if (left is DateTimeOffset p && right is DateTimeOffset q) return p.UtcTicks / TimeSpan.TicksPerSecond == q.UtcTicks / TimeSpan.TicksPerSecond;
        // What remains compares bools or strings ordinally; objects and arrays compare by their
        // serialized JSON text, so key order matters.
        return Equals(left, right);
    }

    /// <summary>
    /// Maps a node to the value used for both comparing and showing: bool, decimal, DateTimeOffset,
    /// string or raw JSON text, with null and empty strings both becoming null.
    /// </summary>
    private static object? Normalize(JsonNode? node)
    {
        if (node is not JsonValue value) return node?.ToJsonString();
        // bool is tried first so true and false never reach the numeric branch.
        if (value.TryGetValue<bool>(out var b)) return b;
        if (value.TryGetValue<decimal>(out var d)) return d;
        if (value.TryGetValue<string>(out var text))
        {
            if (text.Length == 0) return null;
            // A string becomes a timestamp only when it is longer than ten characters, parses and
            // contains 'T'; a plain yyyy-MM-dd value is exactly ten characters, stays a string and
            // is later shown as a day by Display.
            if (text.Length > 10 && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var when) && text.Contains('T'))
                return when;
            return text;
        }
        return value.ToJsonString();
    }

    /// <summary>
    /// Formats a normalized value with tr-TR rules for the conflict list; null shows as the empty
    /// placeholder and integral codes of known enum fields show their names.
    /// </summary>
    private static string Display(string field, JsonNode? node)
    {
        var value = Normalize(node);
        switch (value)
        {
            case null: return "(boş)";
            case bool b: return field == "isDeleted" ? (b ? "Silinmiş" : "Silinmemiş") : (b ? "Evet" : "Hayır");
            case decimal d:
                var named = EnumText(field, d);
                if (named is not null) return named;
                // Money fields get two decimals with Turkish separators, so 1250 becomes 1.250,00;
                // other numbers keep their own precision.
                return IsMoney(field) ? d.ToString("N2", Tr) : d.ToString(Tr);
            // Timestamps are shown in the Istanbul zone, not the device zone, to the minute.
            case DateTimeOffset moment: return TimeZoneInfo.ConvertTime(moment, GarmeVan.Application.Common.IstanbulTime.Zone).ToString("dd.MM.yyyy HH:mm", Tr);
            case string text when DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day):
                return day.ToString("dd.MM.yyyy", Tr);
            default: return value.ToString() ?? "(boş)";
        }
    }

    private static bool IsMoney(string field) => field is "amount" or "totalAmount" or "creditLimit" or "paidAmount" or "openingBalance" or "salePrice" or "costPrice";

    /// <summary>
    /// Returns a name only for a whole number that has a case under its field; 2.5 truncates to 2,
    /// fails the equality check and gets null, as does an unknown code such as transactionType 9.
    /// </summary>
    private static string? EnumText(string field, decimal value)
    {
        var i = (int)value;
        if (i != value) return null;
        return field switch
        {
            "transactionType" => i switch { 1 => "Borç", 2 => "Ödeme", 3 => "Borç düzeltme", 4 => "Alacak düzeltme", 5 => "Açılış borcu", 6 => "Açılış alacağı", _ => null },
            "openingBalanceType" => i switch { 0 => "Yok", 1 => "Borç", 2 => "Alacak", _ => null },
            "movementType" => i switch { 1 => "Giriş", 2 => "Çıkış", _ => null },
            "category" => i switch { 0 => "Kira", 1 => "Fatura", 2 => "Maaş", 3 => "Malzeme", 4 => "Vergi", 5 => "Diğer", _ => null },
            _ => null,
        };
    }

    /// <summary>
    /// Blank text, malformed JSON and JSON that is not an object, such as an array, all give null.
    /// </summary>
    private static JsonObject? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonNode.Parse(json) as JsonObject; } catch (JsonException) { return null; }
    }

    /// <summary>
    /// Only string values are read; a number or bool under the key gives null.
    /// </summary>
    private static string? Text(JsonObject? obj, string field)
        => obj is not null && obj.TryGetPropertyValue(field, out var node) && node is JsonValue v && v.TryGetValue<string>(out var value) ? value : null;

    /// <summary>
    /// Fallback title built from a quarantined payload when no local row supplies one; entities
    /// outside the switch get null.
    /// </summary>
    private static string? TitleFromJson(string entity, JsonObject? row)
    {
        if (row is null) return null;
        decimal? Money(string field) => row.TryGetPropertyValue(field, out var node) && node is JsonValue v && v.TryGetValue<decimal>(out var value) ? value : null;
        return entity switch
        {
            "customers" => JoinParts(Text(row, "customerCode"), Text(row, "fullName")),
            "customerTags" => Text(row, "name"),
            "products" => JoinParts(Text(row, "sku"), Text(row, "name")),
            "transactions" => JoinParts(Text(row, "transactionNumber"), Money("amount")?.ToString("N2", Tr)),
            "expenses" => JoinParts(Text(row, "expenseDate"), Money("amount")?.ToString("N2", Tr)),
            "installmentPlans" => Money("totalAmount")?.ToString("N2", Tr),
            _ => null,
        };
    }

    /// <summary>
    /// Synthetic row for a child held back because its parent is in push quarantine: empty Id,
    /// never retryable or flagged, attempts and times copied from the parent, and a fix link to the
    /// parent only when the parent is fixable.
    /// </summary>
    internal static SyncIssueRow HeldRow(string entity, Guid id, SyncQuarantineItem parent, string title)
    {
        var fixable = IsFixable(parent.EntityName, parent.Code, parent.Direction);
        return new SyncIssueRow(
            Guid.Empty, entity, EntityLabel(entity), id, "Gönderim",
            ParentPendingCode,
            null,
            EntityLabel(parent.EntityName) + " kaydı eşitlenemediği için gönderilmedi; üst kaydı bekliyor. Üst kayıt eşitlenince kendiliğinden gider.",
            parent.Attempts, parent.FirstSeenAt, parent.LastAttemptAt, false, title, false,
            fixable ? parent.EntityName : null,
            fixable ? parent.EntityId : null);
    }

    /// <summary>
    /// Joins the non-blank parts with a middle dot, so ("SKU1", null, "Bolt") gives "SKU1 · Bolt";
    /// all blank gives null, letting callers fall through with ??.
    /// </summary>
    internal static string? JoinParts(params string?[] parts)
    {
        var kept = parts.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        return kept.Count == 0 ? null : string.Join(" · ", kept);
    }
}
