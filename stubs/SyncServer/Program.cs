// SyncServer: a stand-in for the GarmeVan sync server, which cannot be had. It answers the routes the
// clients in 003_GarmeVanSync call (SyncV2ApiClient, SyncApiClient, ConnectivityService), with routes
// and shapes worked out from those clients and their DTOs. Every answer is computed from what was sent;
// all state is in memory and is lost when the process stops (the data epoch then changes).
//
// Start:  dotnet run --project stubs/SyncServer -- --urls http://127.0.0.1:5080 --keyId KEY --secret SECRET
// Options (command line, or environment variables SYNCSTUB_<NAME>, e.g. SYNCSTUB_KEYID):
//   --keyId / --secret   the integration key the token route accepts (required)
//   --keys id:secret,... further keys of the same tenant (each key is its own installation)
//   --tenantId GUID      the tenant in every token (default: derived from the first key id)
//   --whatsApp false / --sms false   turn a reminder channel off (both are on by default)
// Point the program at it: ZENITH_SYNC_SERVER_URL=http://127.0.0.1:5080 (read by
// Security/SyncServerDefaults.ServerBaseUrl) and enter the same key id and secret in the sync setup.
//
// Wire rules (same as SyncV2ApiClient): JSON camelCase (JsonSerializerDefaults.Web), enums as numbers,
// DateOnly as "yyyy-MM-dd". Every success body is an envelope {"data": ...}; every error body is
// {"errorCode": "...", "message": "..."} at the root. All routes but the token, /health and /admin ones
// need "Authorization: Bearer <accessToken>"; a missing/expired token gives 401. Unknown routes give 404.
//
// Routes:
//   POST /api/Integration/Token            {keyId, secret} -> {accessToken, expiresAt, serverTimeUtc, tenantId,
//                                          installationId, installationCode, syncProtocol: 2}; else 401.
//                                          Also the route of SyncApiClient.ValidateCredentialsAsync/AuthenticateAsync.
//   GET  /health                           -> {status, serverTimeUtc} (no auth)
//   GET  /api/v2/sync/capabilities         -> {protocol, pullEntities[], pushEntities[], maxPushBatch, maxPullLimit,
//                                          defaultPullLimit, maxLookupIds, maxBodyBytes, serverTimeUtc, hasData,
//                                          hasAnyRow, dataEpoch}
//   GET  /api/v2/sync/pull/{entity}?limit=N[&cursor=C][&upTo=U] -> {nextCursor, hasMore, upTo, items[row]}
//                                          rows with cursor < version <= upTo in version order; 400 CursorInvalid /
//                                          UpToInvalid; unknown entity 404.
//   POST /api/v2/sync/push/{entity}        {boundTenantId, rows[row]} -> {accepted[{id, version}],
//                                          rejected[{id, code, field, serverRow, conflictingId, message}]};
//                                          409 TenantMismatch; 413 PayloadTooLarge (body > maxBodyBytes or
//                                          rows > maxPushBatch).
//   POST /api/v2/sync/lookup/{entity}      {ids[]} -> {items[row], missingIds[]}
//   GET  /api/v2/sync/paymentMethods       -> {items[{id, name, isActive, isSystem, sortOrder}]}
//   GET  /api/v2/sync/users                -> {items[{id, userName, email, displayName, isActive, roles[],
//                                          permissions[], updatedAtUtc, isDeleted}]}
//   POST /admin/users                      (no auth; for tests) a user as above; id/updatedAtUtc filled -> the user
//   GET  /api/Integration/License          always 401 {errorCode: "LicenseNotFound"}: the program stays Free.
//   GET  /api/Integration/Notifications/Capabilities -> {whatsAppEnabled, smsEnabled}
//   POST /api/Integration/Notifications/WhatsApp  and  .../Sms
//                                          {customerId, messageType(1..3), amount?, dueDate?} -> {id}; the log is
//                                          recorded (also as a notificationLogs row). Customer not on the server:
//                                          404 CustomerNotFound; channel off: 400 ChannelDisabled; customer without
//                                          phone: a Failed log is recorded and 422 NoPhoneNumber is returned.
//   GET  /api/Integration/Notifications/Logs[?since=ISO-8601] -> {items[{id, customerId, channel, phoneNumber,
//                                          message, messageType, status, errorMessage, sentAt}]} with sentAt >= since.
//   POST /api/Integration/Backups          multipart/form-data: file part "file" (the bytes, with its file name),
//                                          fields "sha256" (hex, any case) and "appVersion" -> {id};
//                                          400 HashMismatch when sha256 does not match the bytes.
//   GET  /api/Integration/Backups          -> {items[{id, fileName, backupType, fileSizeBytes, sha256Hash,
//                                          isSuccessful, errorMessage, startedAt, completedAt}]}, newest first.
// Push checks, in order: row id present (Validation "id"; customerTagLinks: id = LinkId of its keys);
// notificationLogs rows -> Forbidden; stored row whose version differs from baseVersion -> Conflict with
// serverRow; a parent missing on the server -> ForeignKeyMissing with field (parents in the same batch
// count); a live row sharing a unique field (case-insensitive) with another live row -> DuplicateNumber
// with field and conflictingId. Versions increase across the whole tenant.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarmeVan.Domain.Constants;
using GarmeVan.Domain.Enums;
using static Wire;

var cfg = new ConfigurationBuilder().AddEnvironmentVariables("SYNCSTUB_").AddCommandLine(args).Build();
var keys = new Dictionary<string, string>(StringComparer.Ordinal);
if (!string.IsNullOrEmpty(cfg["keyId"])) keys[cfg["keyId"]!] = cfg["secret"] ?? "";
foreach (var pair in (cfg["keys"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    if (pair.IndexOf(':') is var i and > 0) keys[pair[..i]] = pair[(i + 1)..];
if (keys.Count == 0 || keys.Values.Any(string.IsNullOrEmpty))
{
    Console.Error.WriteLine("Kullanım: --keyId KEY --secret SECRET [--keys id:secret,...] [--tenantId GUID] --urls http://127.0.0.1:5080");
    return 2;
}
var tenantId = Guid.TryParse(cfg["tenantId"], out var tid) ? tid : DerivedGuid("tenant|" + keys.Keys.First());
var whatsAppEnabled = !string.Equals(cfg["whatsApp"], "false", StringComparison.OrdinalIgnoreCase);
var smsEnabled = !string.Equals(cfg["sms"], "false", StringComparison.OrdinalIgnoreCase);

const int MaxPushBatch = 500, MaxPullLimit = 1000, DefaultPullLimit = 500, MaxLookupIds = 500;
const long MaxBodyBytes = 5 * 1024 * 1024;
string[] entities = ["customers", "customerTags", "products", "transactions", "customerTagLinks",
    "stockMovements", "installmentPlans", "installments", "expenses", "notificationLogs"];
var parents = new Dictionary<string, (string Field, string Entity, bool Required)[]>
{
    ["transactions"] = [("customerId", "customers", true), ("relatedTransactionId", "transactions", false), ("paymentMethodId", "paymentMethods", false)],
    ["customerTagLinks"] = [("customerId", "customers", true), ("customerTagId", "customerTags", true)],
    ["stockMovements"] = [("productId", "products", true)],
    ["installmentPlans"] = [("customerId", "customers", true), ("debtTransactionId", "transactions", true)],
    ["installments"] = [("installmentPlanId", "installmentPlans", true), ("lastPaymentTransactionId", "transactions", false)],
    ["expenses"] = [("paymentMethodId", "paymentMethods", false)],
    ["notificationLogs"] = [("customerId", "customers", true)],
};
var unique = new Dictionary<string, string[]>
{
    ["customers"] = ["customerCode"], ["transactions"] = ["transactionNumber"],
    ["products"] = ["sku", "barcode"], ["customerTags"] = ["name"],
};
var paymentMethods = new[] { (PaymentMethodSeedIds.Cash, "Nakit"), (PaymentMethodSeedIds.BankTransfer, "Havale/EFT"),
        (PaymentMethodSeedIds.CreditCard, "Kredi Kartı"), (PaymentMethodSeedIds.Other, "Diğer") }
    .Select((p, n) => new { id = p.Item1, name = p.Item2, isActive = true, isSystem = true, sortOrder = n + 1 }).ToArray();

// State (every read and write under `gate`).
var gate = new object();
long lastVersion = 0;
var dataEpoch = Guid.NewGuid().ToString("N");
var rows = entities.ToDictionary(e => e, _ => new Dictionary<Guid, JsonObject>(), StringComparer.Ordinal);
var sessions = new Dictionary<string, (Guid InstallationId, DateTimeOffset ExpiresAt)>(StringComparer.Ordinal);
var users = new Dictionary<Guid, WebUser>();
var backups = new List<(Guid Id, string FileName, byte[] Bytes, string Sha256, string AppVersion, DateTimeOffset StartedAt, DateTimeOffset CompletedAt)>();

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 256L * 1024 * 1024);
var app = builder.Build();
app.Logger.LogInformation("Senkron sunucusu (yedek) hazır: tenant {TenantId}, {Count} anahtar, veri dönemi {Epoch}",
    tenantId, keys.Count, dataEpoch);

Guid? Auth(HttpContext ctx)
{
    var h = ctx.Request.Headers.Authorization.ToString();
    if (!h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
    lock (gate)
        return sessions.TryGetValue(h[7..].Trim(), out var s) && s.ExpiresAt > DateTimeOffset.UtcNow ? s.InstallationId : null;
}
IResult Unauthorized() => Error(401, "InvalidToken", "Oturum geçersiz ya da süresi dolmuş.");
bool Exists(string entity, Guid id) => entity == "paymentMethods" ? paymentMethods.Any(p => p.id == id) : rows[entity].ContainsKey(id);

long Store(string entity, JsonObject row, Guid installationId)
{
    var copy = (JsonObject)row.DeepClone();
    var id = GuidOf(copy, "id")!.Value;
    var now = DateTimeOffset.UtcNow;
    copy.Remove("baseVersion");
    if (rows[entity].TryGetValue(id, out var old) && old["createdAtUtc"] is { } created) copy["createdAtUtc"] = created.DeepClone();
    copy["createdAtUtc"] ??= now;
    copy["updatedAtUtc"] ??= now;
    copy["isDeleted"] = IsDeleted(row);
    copy["lastWriterInstallationId"] = installationId;
    copy["version"] = ++lastVersion;
    rows[entity][id] = copy;
    return lastVersion;
}

Reject? Check(string entity, JsonNode? node)
{
    if (node is not JsonObject row || GuidOf(row, "id") is not { } id)
        return new(GuidOf(node as JsonObject, "id") ?? Guid.Empty, "Validation", "id", null, null, "Satır kimliği yok.");
    if (entity == "notificationLogs")
        return new(id, "Forbidden", null, null, null, "Bildirim günlüğü yalnız sunucuda yazılır.");
    if (entity == "customerTagLinks" && GuidOf(row, "customerId") is { } c && GuidOf(row, "customerTagId") is { } t && LinkId(c, t) != id)
        return new(id, "Validation", "id", null, null, "Bağlantı kimliği müşteri ve etiketten türetilmelidir.");
    if (rows[entity].TryGetValue(id, out var current) && LongOf(row, "baseVersion") != LongOf(current, "version"))
        return new(id, "Conflict", null, current, null, "Kayıt sunucuda başka bir sürümde.");
    foreach (var (field, parent, required) in parents.GetValueOrDefault(entity, []))
        if (GuidOf(row, field) is { } pid ? !Exists(parent, pid) : required)
            return new(id, "ForeignKeyMissing", field, null, null, $"Bağlı kayıt ({parent}) sunucuda yok.");
    if (!IsDeleted(row))
        foreach (var field in unique.GetValueOrDefault(entity, []))
        {
            if (Str(row, field) is not { Length: > 0 } value) continue;
            var holder = rows[entity].Values.FirstOrDefault(o => GuidOf(o, "id") != id && !IsDeleted(o)
                && string.Equals(Str(o, field), value, StringComparison.OrdinalIgnoreCase));
            if (holder is not null)
                return new(id, "DuplicateNumber", field, null, GuidOf(holder, "id"), $"'{value}' başka bir kayıtta kullanılıyor.");
        }
    return null;
}

app.MapGet("/health", () => Data(new { status = "ok", serverTimeUtc = DateTimeOffset.UtcNow }));

app.MapPost("/api/Integration/Token", async (HttpContext ctx) =>
{
    var (body, _) = await ReadBody(ctx, MaxBodyBytes);
    var keyId = Str(body as JsonObject, "keyId");
    if (keyId is null || !keys.TryGetValue(keyId, out var secret) || secret != Str(body as JsonObject, "secret"))
        return Error(401, "InvalidCredentials", "Entegrasyon anahtarı geçersiz.");
    var installationId = DerivedGuid("installation|" + keyId);
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    var expiresAt = DateTimeOffset.UtcNow.AddHours(1);
    lock (gate) sessions[token] = (installationId, expiresAt);
    return Data(new
    {
        accessToken = token, expiresAt, serverTimeUtc = DateTimeOffset.UtcNow, tenantId, installationId,
        installationCode = "KUR-" + installationId.ToString("N")[..8].ToUpperInvariant(), syncProtocol = 2,
    });
});

app.MapGet("/api/v2/sync/capabilities", (HttpContext ctx) =>
{
    if (Auth(ctx) is null) return Unauthorized();
    lock (gate)
    {
        var all = rows.Values.SelectMany(r => r.Values).ToList();
        return Data(new
        {
            protocol = 2, pullEntities = entities, pushEntities = entities.Where(e => e != "notificationLogs"),
            maxPushBatch = MaxPushBatch, maxPullLimit = MaxPullLimit, defaultPullLimit = DefaultPullLimit,
            maxLookupIds = MaxLookupIds, maxBodyBytes = MaxBodyBytes, serverTimeUtc = DateTimeOffset.UtcNow,
            hasData = all.Any(o => !IsDeleted(o)), hasAnyRow = all.Count > 0, dataEpoch,
        });
    }
});

app.MapGet("/api/v2/sync/pull/{entity}", (HttpContext ctx, string entity, string? cursor, string? limit, string? upTo) =>
{
    if (Auth(ctx) is null) return Unauthorized();
    if (!rows.TryGetValue(entity, out var store)) return Error(404, "UnknownEntity", $"Bilinmeyen varlık: {entity}");
    lock (gate)
    {
        long after = 0, top = lastVersion;
        if (!string.IsNullOrEmpty(cursor) && (!long.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out after) || after > lastVersion))
            return Error(400, "CursorInvalid", "İmleç geçersiz.");
        if (!string.IsNullOrEmpty(upTo) && (!long.TryParse(upTo, NumberStyles.None, CultureInfo.InvariantCulture, out top) || top > lastVersion))
            return Error(400, "UpToInvalid", "upTo geçersiz.");
        var take = int.TryParse(limit, out var l) && l > 0 ? Math.Min(l, MaxPullLimit) : DefaultPullLimit;
        var window = store.Values.Where(o => LongOf(o, "version") > after && LongOf(o, "version") <= top)
            .OrderBy(o => LongOf(o, "version")).Take(take + 1).ToList();
        var hasMore = window.Count > take;
        var items = window.Take(take).ToList();
        // A finished walk hands back upTo itself, so the next run starts after this snapshot.
        var next = hasMore ? LongOf(items[^1], "version")!.Value : Math.Max(after, top);
        return Data(new { nextCursor = next.ToString(CultureInfo.InvariantCulture), hasMore, upTo = top, items });
    }
});

app.MapPost("/api/v2/sync/push/{entity}", async (HttpContext ctx, string entity) =>
{
    if (Auth(ctx) is not { } installationId) return Unauthorized();
    if (!rows.ContainsKey(entity)) return Error(404, "UnknownEntity", $"Bilinmeyen varlık: {entity}");
    var (body, tooLarge) = await ReadBody(ctx, MaxBodyBytes);
    if (tooLarge || (body as JsonObject)?["rows"] is JsonArray { Count: > MaxPushBatch })
        return Error(413, "PayloadTooLarge", "İstek gövdesi çok büyük.");
    if (body is not JsonObject req || req["rows"] is not JsonArray list)
        return Error(400, "Validation", "Gövde {boundTenantId, rows} olmalıdır.");
    if (GuidOf(req, "boundTenantId") != tenantId)
        return Error(409, "TenantMismatch", "Anahtar başka bir işletmeye ait.");
    var accepted = new List<object>();
    var rejected = new List<Reject>();
    lock (gate)
    {
        // Rows whose parent is missing wait while other rows of the batch are still being accepted,
        // so a parent later in the same batch counts.
        var pending = list.ToList();
        while (true)
        {
            var waiting = new List<(JsonNode? Row, Reject Why)>();
            foreach (var node in pending)
            {
                if (Check(entity, node) is not { } why)
                    accepted.Add(new { id = GuidOf((JsonObject)node!, "id"), version = Store(entity, (JsonObject)node!, installationId) });
                else if (why.Code == "ForeignKeyMissing") waiting.Add((node, why));
                else rejected.Add(why);
            }
            if (waiting.Count == 0 || waiting.Count == pending.Count)
            {
                rejected.AddRange(waiting.Select(w => w.Why));
                break;
            }
            pending = waiting.Select(w => w.Row).ToList();
        }
    }
    return Data(new { accepted, rejected });
});

app.MapPost("/api/v2/sync/lookup/{entity}", async (HttpContext ctx, string entity) =>
{
    if (Auth(ctx) is null) return Unauthorized();
    if (!rows.TryGetValue(entity, out var store)) return Error(404, "UnknownEntity", $"Bilinmeyen varlık: {entity}");
    var (body, tooLarge) = await ReadBody(ctx, MaxBodyBytes);
    if (tooLarge) return Error(413, "PayloadTooLarge", "İstek gövdesi çok büyük.");
    if ((body as JsonObject)?["ids"] is not JsonArray idList) return Error(400, "Validation", "Gövde {ids} olmalıdır.");
    var ids = idList.Select(n => n is JsonValue v && v.TryGetValue<Guid>(out var g) ? g : Guid.Empty).Distinct().ToList();
    if (ids.Count > MaxLookupIds) return Error(400, "TooManyIds", $"En çok {MaxLookupIds} kimlik sorulabilir.");
    lock (gate)
        return Data(new
        {
            items = ids.Where(store.ContainsKey).Select(id => store[id]).ToList(),
            missingIds = ids.Where(id => !store.ContainsKey(id)).ToList(),
        });
});

app.MapGet("/api/v2/sync/paymentMethods", (HttpContext ctx) =>
    Auth(ctx) is null ? Unauthorized() : Data(new { items = paymentMethods }));

app.MapGet("/api/v2/sync/users", (HttpContext ctx) =>
{
    if (Auth(ctx) is null) return Unauthorized();
    lock (gate) return Data(new { items = users.Values.OrderBy(u => u.UserName).ToList() });
});

app.MapPost("/admin/users", (WebUser user) =>
{
    if (user.Id == Guid.Empty) user.Id = Guid.NewGuid();
    user.UpdatedAtUtc = DateTimeOffset.UtcNow;
    lock (gate) users[user.Id] = user;
    return Data(user);
});

app.MapGet("/api/Integration/License", () =>
    Error(401, "LicenseNotFound", "Bu anahtar için geçerli bir lisans bulunamadı."));

app.MapGet("/api/Integration/Notifications/Capabilities", (HttpContext ctx) =>
    Auth(ctx) is null ? Unauthorized() : Data(new { whatsAppEnabled, smsEnabled }));

app.MapPost("/api/Integration/Notifications/{channel}", async (HttpContext ctx, string channel) =>
{
    if (Auth(ctx) is not { } installationId) return Unauthorized();
    NotificationChannel kind;
    if (channel.Equals("WhatsApp", StringComparison.OrdinalIgnoreCase)) kind = NotificationChannel.WhatsApp;
    else if (channel.Equals("Sms", StringComparison.OrdinalIgnoreCase)) kind = NotificationChannel.Sms;
    else return Error(404, "UnknownChannel", $"Bilinmeyen kanal: {channel}");
    if (!(kind == NotificationChannel.WhatsApp ? whatsAppEnabled : smsEnabled))
        return Error(400, "ChannelDisabled", "Bu kanal bu hesapta kapalı.");
    var (body, _) = await ReadBody(ctx, MaxBodyBytes);
    var req = body as JsonObject;
    var type = (NotificationMessageType)(LongOf(req, "messageType") ?? 0);
    if (!Enum.IsDefined(type)) return Error(400, "Validation", "Mesaj türü geçersiz.");
    var amount = req?["amount"] is JsonValue a && a.TryGetValue<decimal>(out var am) ? am : (decimal?)null;
    var dueDate = DateOnly.TryParseExact(Str(req, "dueDate"), "yyyy-MM-dd", out var dd) ? dd : (DateOnly?)null;
    lock (gate)
    {
        if (GuidOf(req, "customerId") is not { } customerId || !rows["customers"].TryGetValue(customerId, out var customer) || IsDeleted(customer))
            return Error(404, "CustomerNotFound", "Müşteri sunucuda yok; önce senkronize edin.");
        var phone = Str(customer, "phone") is { Length: > 0 } p ? p : Str(customer, "secondaryPhone");
        var log = new JsonObject
        {
            ["id"] = Guid.NewGuid(), ["customerId"] = customerId, ["channel"] = (short)kind, ["phoneNumber"] = phone ?? "",
            ["message"] = ReminderText(type, Str(customer, "fullName") ?? "", amount, dueDate), ["messageType"] = (short)type,
            ["status"] = (short)(phone is { Length: > 0 } ? NotificationStatus.Sent : NotificationStatus.Failed),
            ["errorMessage"] = phone is { Length: > 0 } ? null : "Müşterinin telefon numarası yok.",
            ["sentAt"] = DateTimeOffset.UtcNow, ["isDeleted"] = false,
        };
        Store("notificationLogs", log, installationId);
        return phone is { Length: > 0 }
            ? Data(new { id = GuidOf(log, "id") })
            : Error(422, "NoPhoneNumber", "Müşterinin telefon numarası yok.");
    }
});

app.MapGet("/api/Integration/Notifications/Logs", (HttpContext ctx, string? since) =>
{
    if (Auth(ctx) is null) return Unauthorized();
    var from = DateTimeOffset.TryParse(since, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var s) ? s : DateTimeOffset.MinValue;
    lock (gate)
        return Data(new
        {
            items = rows["notificationLogs"].Values
                .Select(o => (Row: o, SentAt: o["sentAt"] is JsonValue v && v.TryGetValue<DateTimeOffset>(out var at) ? at : DateTimeOffset.MinValue))
                .Where(x => x.SentAt >= from).OrderBy(x => x.SentAt)
                .Select(x => new
                {
                    id = GuidOf(x.Row, "id"), customerId = GuidOf(x.Row, "customerId"), channel = LongOf(x.Row, "channel"),
                    phoneNumber = Str(x.Row, "phoneNumber"), message = Str(x.Row, "message"), messageType = LongOf(x.Row, "messageType"),
                    status = LongOf(x.Row, "status"), errorMessage = Str(x.Row, "errorMessage"), sentAt = x.SentAt,
                }).ToList(),
        });
});

app.MapPost("/api/Integration/Backups", async (HttpContext ctx) =>
{
    if (Auth(ctx) is null) return Unauthorized();
    var startedAt = DateTimeOffset.UtcNow;
    if (!ctx.Request.HasFormContentType) return Error(400, "Validation", "multipart/form-data bekleniyor.");
    var form = await ctx.Request.ReadFormAsync();
    if (form.Files.GetFile("file") is not { Length: > 0 } file) return Error(400, "Validation", "Yedek dosyası yok.");
    using var ms = new MemoryStream();
    await file.CopyToAsync(ms);
    var bytes = ms.ToArray();
    var hash = Convert.ToHexString(SHA256.HashData(bytes));
    if (form["sha256"].ToString() is { Length: > 0 } sent && !sent.Equals(hash, StringComparison.OrdinalIgnoreCase))
        return Error(400, "HashMismatch", "SHA-256 özeti gönderilen içerikle uyuşmuyor.");
    var id = Guid.NewGuid();
    lock (gate) backups.Add((id, file.FileName, bytes, hash, form["appVersion"].ToString(), startedAt, DateTimeOffset.UtcNow));
    return Data(new { id });
});

app.MapGet("/api/Integration/Backups", (HttpContext ctx) =>
{
    if (Auth(ctx) is null) return Unauthorized();
    lock (gate)
        return Data(new
        {
            items = backups.OrderByDescending(b => b.StartedAt).Select(b => new
            {
                id = b.Id, fileName = b.FileName, backupType = (short)BackupType.Manual, fileSizeBytes = (long)b.Bytes.Length,
                sha256Hash = b.Sha256, isSuccessful = true, errorMessage = (string?)null, startedAt = b.StartedAt, completedAt = b.CompletedAt,
            }).ToList(),
        });
});

app.Run();
return 0;

/// <summary>One refused push row, as PushRejectedV2 reads it.</summary>
sealed record Reject(Guid Id, string Code, string? Field, JsonObject? ServerRow, Guid? ConflictingId, string Message);

/// <summary>A web user of the account, as UserSyncDto reads it.</summary>
sealed class WebUser
{
    public Guid Id { get; set; }
    public string? UserName { get; set; }
    public string? Email { get; set; }
    public string? DisplayName { get; set; }
    public bool IsActive { get; set; } = true;
    public List<string>? Roles { get; set; } = [];
    public List<string>? Permissions { get; set; } = [];
    public DateTimeOffset UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
}

static class Wire
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly Guid LinkNamespace = Guid.Parse("b2f6c1d4-8e3a-4f5b-9a7c-1d2e3f4a5b6c");

    public static IResult Data(object? data) => Results.Json(new { data }, Json);
    public static IResult Error(int status, string code, string message) =>
        Results.Json(new { errorCode = code, message }, Json, statusCode: status);

    public static async Task<(JsonNode? Body, bool TooLarge)> ReadBody(HttpContext ctx, long max)
    {
        if (ctx.Request.ContentLength > max) return (null, true);
        using var ms = new MemoryStream();
        await ctx.Request.Body.CopyToAsync(ms);
        if (ms.Length > max) return (null, true);
        try { return (JsonNode.Parse(ms.ToArray(), NodeOptions), false); }
        catch (JsonException) { return (null, false); }
    }

    public static string? Str(JsonObject? o, string f) => o?[f] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    public static long? LongOf(JsonObject? o, string f) => o?[f] is JsonValue v && v.GetValueKind() == JsonValueKind.Number
        && long.TryParse(v.ToJsonString(), CultureInfo.InvariantCulture, out var n) ? n : null;
    public static bool IsDeleted(JsonObject o) => o["isDeleted"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    public static Guid? GuidOf(JsonObject? o, string f) =>
        o?[f] is JsonValue v && v.TryGetValue<Guid>(out var g) && g != Guid.Empty ? g : null;

    public static Guid DerivedGuid(string text) => new(SHA256.HashData(Encoding.UTF8.GetBytes(text)).AsSpan(0, 16));

    /// <summary>UUIDv5 of lower("customerId|customerTagId") in the namespace shared with the client's LinkId.</summary>
    public static Guid LinkId(Guid customerId, Guid customerTagId)
    {
        var name = Encoding.UTF8.GetBytes($"{customerId:D}|{customerTagId:D}".ToLowerInvariant());
        var buffer = new byte[16 + name.Length];
        LinkNamespace.TryWriteBytes(buffer, bigEndian: true, out _);
        name.CopyTo(buffer, 16);
        var hash = SHA1.HashData(buffer).AsSpan(0, 16).ToArray();
        hash[6] = (byte)((hash[6] & 0x0F) | 0x50);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        return new Guid(hash, bigEndian: true);
    }

    /// <summary>The reminder text the server sends (the desktop only shows a preview).</summary>
    public static string ReminderText(NotificationMessageType type, string name, decimal? amount, DateOnly? due)
    {
        var sum = amount?.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " TL";
        var date = due?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        return type switch
        {
            NotificationMessageType.PaymentConfirmation =>
                $"Sayın {name}, {(amount is null ? "" : sum + " tutarındaki ")}ödemeniz alınmıştır. Teşekkür ederiz.",
            NotificationMessageType.InstallmentDueReminder =>
                $"Sayın {name}, {(amount is null ? "" : sum + " tutarındaki ")}taksitinizin vadesi {date ?? "yaklaşmaktadır"}.",
            _ => $"Sayın {name}, hesabınızda {(amount is null ? "ödenmemiş" : sum)} borç bulunmaktadır."
                 + (date is null ? "" : $" Son ödeme tarihi: {date}."),
        };
    }
}
