/*
 * Client for the sync server's licence, WhatsApp/SMS reminder, cloud backup and older per-entity
 * pull/push endpoints. Every request goes through SendAsync, which gets a bearer token from the
 * injected auth client, builds the URL from the current sync config and retries once after a 401
 * with the cached token invalidated. GetDataAsync adds the success check and unwraps the data
 * envelope, GetItemsAsync adds the optional since filter and unwraps items, and the public methods
 * either let failures throw or turn them into null or result values.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Serilog;
using GarmeVan.Domain.Enums;
using GarmeVan.Sync.Api.V2;
using GarmeVan.Sync.Dtos;
using GarmeVan.Sync.Security;

namespace GarmeVan.Sync.Api;

/// <summary>
/// Lisans, WhatsApp/SMS hatırlatma, bulut yedek ve eski (v1) varlık uçlarının istemcisi.
/// Yanıt sarmalı ve JSON ayarları <see cref="SyncV2ApiClient"/> ile aynıdır (<c>{"data": ...}</c>,
/// <see cref="SyncJson.Options"/>); bearer token'ı da onun önbelleğinden alır.
/// </summary>
public sealed class SyncApiClient : ISyncApiClient, IDisposable
{
    /// <summary>
    /// Applies to every request through the shared HttpClient; when exceeded, the send ends with a
    /// TaskCanceledException even though the caller's token was not cancelled.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(60);

    private readonly SyncConfigProvider _configProvider;
    private readonly ISyncV2ApiClient _auth;
    private readonly HttpClient _http = new() { Timeout = RequestTimeout };

    // Son alınan token: kurulum kimliği ve sunucu saati ondan okunur.
    private SyncV2Token? _token;

    public SyncApiClient(SyncConfigProvider configProvider, ISyncV2ApiClient auth)
    {
        _configProvider = configProvider;
        _auth = auth;
    }

    /// <summary>
    /// Null until some call has stored a token, whether through authentication or through any
    /// request.
    /// </summary>
    public Guid? InstallationId => _token?.InstallationId;

    public DateTimeOffset? GetServerNowUtc() => _token?.ServerNowUtc();

    #region Kimlik doğrulama

    public async Task<SyncAuthOutcome> ValidateCredentialsAsync(CancellationToken cancellationToken = default)
    {
        // Az önce kaydedilen yapılandırma denensin diye önbellekteki token kullanılmaz.
        _auth.InvalidateToken();
        return await TryAuthenticateAsync(cancellationToken);
    }

    /// <summary>
    /// True only for Success; both rejection and unreachability give false.
    /// </summary>
    public async Task<bool> AuthenticateAsync(CancellationToken cancellationToken = default)
        => await TryAuthenticateAsync(cancellationToken) == SyncAuthOutcome.Success;

    /// <summary>
    /// Stores the token on success and maps auth failures to outcomes. The AuthRejected filter is
    /// checked first, so a rejected key is not reported as unreachable; any other exception type,
    /// such as HttpRequestException or a cancellation, is not caught and reaches the caller.
    /// </summary>
    private async Task<SyncAuthOutcome> TryAuthenticateAsync(CancellationToken cancellationToken)
    {
        try
        {
            _token = await _auth.AuthenticateAsync(cancellationToken);
            return SyncAuthOutcome.Success;
        }
        catch (SyncV2Exception ex) when (ex.Kind == SyncFailureKind.AuthRejected)
        {
            Log.Warning("Entegrasyon anahtarı reddedildi ({Status}).", (int?)ex.StatusCode);
            return SyncAuthOutcome.InvalidCredentials;
        }
        catch (Exception ex) when (ex is SyncV2Exception or JsonException or UriFormatException)
        {
            Log.Warning(ex, "Senkron sunucusuna ulaşılamadı (kimlik doğrulama).");
            return SyncAuthOutcome.ServerUnreachable;
        }
    }

    #endregion

    #region Lisans, bildirim ve bulut yedek

    /// <summary>
    /// A 401 here is the response left after SendAsync's one retry with a fresh token, so it and
    /// 403 both give Unauthorized; other failure codes and an empty data envelope give Unreachable.
    /// Exceptions thrown while the caller's token is cancelled are not caught, while a timeout with
    /// the token uncancelled is logged and gives Unreachable.
    /// </summary>
    public async Task<LicenseStatusResult> GetLicenseStatusAsync(CancellationToken cancellationToken = default)
    {
        // Hiçbir hata fırlatılmaz: ret Unauthorized, ulaşılamama ya da bozuk yanıt Unreachable olur.
        try
        {
            using var response = await SendAsync(HttpMethod.Get, "/api/Integration/License", null, cancellationToken);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                Log.Information("Lisans sunucu tarafından reddedildi ({Status}).", (int)response.StatusCode);
                return LicenseStatusResult.Unauthorized;
            }
            if (!response.IsSuccessStatusCode)
                return LicenseStatusResult.Unreachable;

            var dto = await ReadDataAsync<LicenseStatusSyncDto>(response, cancellationToken);
            return dto is null ? LicenseStatusResult.Unreachable : LicenseStatusResult.Ok(dto);
        }
        catch (SyncV2Exception ex) when (ex.Kind == SyncFailureKind.AuthRejected)
        {
            // Token alınamadı: anahtar reddedildi.
            return LicenseStatusResult.Unauthorized;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            Log.Warning(ex, "Lisans durumu alınamadı.");
            return LicenseStatusResult.Unreachable;
        }
    }

    /// <summary>
    /// Both channel methods share SendNotificationAsync; the channel name becomes the last path
    /// segment.
    /// </summary>
    public Task<Guid?> SendWhatsAppAsync(Guid customerId, NotificationMessageType messageType,
        decimal? amount, DateOnly? dueDate, CancellationToken cancellationToken = default)
        => SendNotificationAsync("WhatsApp", customerId, messageType, amount, dueDate, cancellationToken);

    public Task<Guid?> SendSmsAsync(Guid customerId, NotificationMessageType messageType,
        decimal? amount, DateOnly? dueDate, CancellationToken cancellationToken = default)
        => SendNotificationAsync("Sms", customerId, messageType, amount, dueDate, cancellationToken);

    /// <summary>Null: sunucu reddetti ya da ulaşılamadı; mesaj gönderilmedi.</summary>
    private async Task<Guid?> SendNotificationAsync(string channel, Guid customerId,
        NotificationMessageType messageType, decimal? amount, DateOnly? dueDate, CancellationToken cancellationToken)
    {
        try
        {
            // Any failure, including a failure status or a missing data envelope from
            // GetDataAsync, is logged and gives null unless the caller cancelled; the returned Id
            // itself is also null if the server leaves it out.
            var sent = await GetDataAsync<IdPayload>(HttpMethod.Post, "/api/Integration/Notifications/" + channel,
                JsonBody(new { customerId, messageType, amount, dueDate }), cancellationToken);
            return sent.Id;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            Log.Warning(ex, "{Channel} hatırlatması gönderilemedi.", channel);
            return null;
        }
    }

    public Task<List<NotificationLogSyncDto>> PullNotificationLogsAsync(
        DateTimeOffset? since, CancellationToken cancellationToken = default)
        => GetItemsAsync<NotificationLogSyncDto>("/api/Integration/Notifications/Logs", since, cancellationToken);

    /// <summary>Ulaşılamıyorsa ya da istek reddedildiyse null.</summary>
    public async Task<NotificationCapabilities> GetNotificationCapabilitiesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // A failure status or missing data throws inside GetDataAsync and is caught below.
            return await GetDataAsync<NotificationCapabilities>(HttpMethod.Get,
                "/api/Integration/Notifications/Capabilities", null, cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            Log.Warning(ex, "Bildirim yetenekleri alınamadı.");
            return null!;
        }
    }

    /// <summary>
    /// Failures are not caught: a failure status, a missing data envelope or a network error
    /// reaches the caller as an exception. The form is built inside the factory so each SendAsync
    /// attempt gets its own content.
    /// </summary>
    public async Task<Guid?> UploadBackupAsync(byte[] content, string fileName, string sha256, string appVersion,
        CancellationToken cancellationToken = default)
    {
        var uploaded = await GetDataAsync<IdPayload>(HttpMethod.Post, "/api/Integration/Backups", () =>
        {
            var form = new MultipartFormDataContent();
            var file = new ByteArrayContent(content);
            // The file part is labelled application/json; sha256 and appVersion go as plain text
            // form fields.
            file.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            form.Add(file, "file", fileName);
            form.Add(new StringContent(sha256), "sha256");
            form.Add(new StringContent(appVersion), "appVersion");
            return form;
        }, cancellationToken);
        return uploaded.Id;
    }

    public Task<List<CloudBackupInfo>> GetCloudBackupsAsync(CancellationToken cancellationToken = default)
        => GetItemsAsync<CloudBackupInfo>("/api/Integration/Backups", null, cancellationToken);

    #endregion

    #region Eski (v1) varlık uçları

    // Desteklenmeyen varlık 404 ile HttpRequestException (StatusCode = NotFound) fırlatır.
    private Task<List<T>> PullListAsync<T>(string entity, DateTimeOffset? since, CancellationToken cancellationToken)
        => GetItemsAsync<T>("/api/Integration/Sync/" + entity, since, cancellationToken);

    /// <summary>
    /// Enumerates the items once into a list; an empty list returns PushResult.Empty without any
    /// request.
    /// </summary>
    private async Task<PushResult> PushListAsync<T>(string entity, IEnumerable<T> items, CancellationToken cancellationToken)
    {
        var list = items.ToList();
        if (list.Count == 0) return PushResult.Empty;
        // The items are sent wrapped in an object with an items property, and the server's
        // PushResult is read from the data envelope.
        return await GetDataAsync<PushResult>(HttpMethod.Post, "/api/Integration/Sync/" + entity,
            JsonBody(new { items = list }), cancellationToken);
    }

    /// <summary>
    /// Payment methods are always pulled in full: since is passed as null.
    /// </summary>
    public Task<List<PaymentMethodSyncDto>> PullPaymentMethodsAsync(CancellationToken cancellationToken = default)
        => PullListAsync<PaymentMethodSyncDto>("paymentMethods", null, cancellationToken);

    public Task<List<UserSyncDto>> PullUsersAsync(DateTimeOffset? since, CancellationToken cancellationToken = default)
        => PullListAsync<UserSyncDto>("users", since, cancellationToken);

    public Task<List<CustomerSyncDto>> PullCustomersAsync(DateTimeOffset? since, CancellationToken cancellationToken = default)
        => PullListAsync<CustomerSyncDto>("customers", since, cancellationToken);

    public Task<PushResult> PushCustomersAsync(IEnumerable<CustomerSyncDto> customers, CancellationToken cancellationToken = default)
        => PushListAsync("customers", customers, cancellationToken);

    public Task<List<AccountTransactionSyncDto>> PullTransactionsAsync(DateTimeOffset? since, CancellationToken cancellationToken = default)
        => PullListAsync<AccountTransactionSyncDto>("transactions", since, cancellationToken);

    public Task<PushResult> PushTransactionsAsync(IEnumerable<AccountTransactionSyncDto> transactions, CancellationToken cancellationToken = default)
        => PushListAsync("transactions", transactions, cancellationToken);

    public Task<List<ExpenseSyncDto>> PullExpensesAsync(DateTimeOffset? since, CancellationToken cancellationToken = default)
        => PullListAsync<ExpenseSyncDto>("expenses", since, cancellationToken);

    public Task<PushResult> PushExpensesAsync(IEnumerable<ExpenseSyncDto> expenses, CancellationToken cancellationToken = default)
        => PushListAsync("expenses", expenses, cancellationToken);

    public Task<List<ProductSyncDto>> PullProductsAsync(DateTimeOffset? since, CancellationToken cancellationToken = default)
        => PullListAsync<ProductSyncDto>("products", since, cancellationToken);

    public Task<PushResult> PushProductsAsync(IEnumerable<ProductSyncDto> products, CancellationToken cancellationToken = default)
        => PushListAsync("products", products, cancellationToken);

    public Task<List<StockMovementSyncDto>> PullStockMovementsAsync(DateTimeOffset? since, CancellationToken cancellationToken = default)
        => PullListAsync<StockMovementSyncDto>("stockMovements", since, cancellationToken);

    public Task<PushResult> PushStockMovementsAsync(IEnumerable<StockMovementSyncDto> movements, CancellationToken cancellationToken = default)
        => PushListAsync("stockMovements", movements, cancellationToken);

    public Task<List<InstallmentPlanSyncDto>> PullInstallmentPlansAsync(DateTimeOffset? since, CancellationToken cancellationToken = default)
        => PullListAsync<InstallmentPlanSyncDto>("installmentPlans", since, cancellationToken);

    public Task<PushResult> PushInstallmentPlansAsync(IEnumerable<InstallmentPlanSyncDto> plans, CancellationToken cancellationToken = default)
        => PushListAsync("installmentPlans", plans, cancellationToken);

    public Task<List<InstallmentSyncDto>> PullInstallmentsAsync(DateTimeOffset? since, CancellationToken cancellationToken = default)
        => PullListAsync<InstallmentSyncDto>("installments", since, cancellationToken);

    public Task<PushResult> PushInstallmentsAsync(IEnumerable<InstallmentSyncDto> installments, CancellationToken cancellationToken = default)
        => PushListAsync("installments", installments, cancellationToken);

    public Task<List<CustomerTagSyncDto>> PullCustomerTagsAsync(DateTimeOffset? since, CancellationToken cancellationToken = default)
        => PullListAsync<CustomerTagSyncDto>("customerTags", since, cancellationToken);

    public Task<PushResult> PushCustomerTagsAsync(IEnumerable<CustomerTagSyncDto> tags, CancellationToken cancellationToken = default)
        => PushListAsync("customerTags", tags, cancellationToken);

    public Task<List<CustomerTagLinkSyncDto>> PullCustomerTagLinksAsync(DateTimeOffset? since, CancellationToken cancellationToken = default)
        => PullListAsync<CustomerTagLinkSyncDto>("customerTagLinks", since, cancellationToken);

    public Task<PushResult> PushCustomerTagLinksAsync(IEnumerable<CustomerTagLinkSyncDto> links, CancellationToken cancellationToken = default)
        => PushListAsync("customerTagLinks", links, cancellationToken);

    #endregion

    #region HTTP yardımcıları

    /// <summary>
    /// The body is serialized once here; the returned factory only wraps the same JSON string in a
    /// new StringContent on each call.
    /// </summary>
    private static Func<HttpContent> JsonBody(object body)
    {
        var json = JsonSerializer.Serialize(body, SyncJson.Options);
        return () => new StringContent(json, Encoding.UTF8, "application/json");
    }

    /// <summary>
    /// Bearer token ile gönderir; 401'de token bir kez yenilenip yeniden denenir. Token
    /// alınamazsa <see cref="SyncV2Exception"/> fırlatır (ret: <see cref="SyncFailureKind.AuthRejected"/>).
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method, string path, Func<HttpContent>? content, CancellationToken cancellationToken)
    {
        // Attempt 0 is the first send; a 401 there discards the response, invalidates the cached
        // token and loops once more. On attempt 1 any status, including a second 401, is returned
        // to the caller.
        for (var attempt = 0; ; attempt++)
        {
            // Called on every attempt, so the retry asks for a token after InvalidateToken; the
            // token is also kept for InstallationId and GetServerNowUtc.
            _token = await _auth.AuthenticateAsync(cancellationToken);

            // The config is read per attempt; without one, an HttpRequestException carrying status
            // 401 is thrown before anything is sent.
            var config = _configProvider.GetSyncConfig()
                         ?? throw new HttpRequestException("Senkronizasyon anahtarı yapılandırılmamış.", null, HttpStatusCode.Unauthorized);
            // The using scope is the loop body, so the request and its content are disposed on
            // continue as well as on return; that is why the body comes from a factory that makes
            // new content per attempt.
            using var request = new HttpRequestMessage(method, BuildUri(config, path));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token.AccessToken);
            request.Content = content?.Invoke();

            // Network errors and timeouts are not caught here and propagate; only the status code
            // drives the retry.
            var response = await _http.SendAsync(request, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                response.Dispose();
                _auth.InvalidateToken();
                continue;
            }
            // Other failure codes are only logged; the response is still returned so callers can
            // inspect the status. Only the path before '?' is logged, leaving out the since query.
            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("Senkron isteği başarısız: {Method} {Path} → {Status}",
                    method.Method, path.Split('?')[0], (int)response.StatusCode);
            }
            return response;
        }
    }

    /// <summary>Başarısız durum kodunda <see cref="HttpRequestException"/> (StatusCode dolu) fırlatır.</summary>
    private async Task<T> GetDataAsync<T>(
        HttpMethod method, string path, Func<HttpContent>? content, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(method, path, content, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A body whose envelope or data is null becomes an HttpRequestException carrying the
        // response's success status code.
        return await ReadDataAsync<T>(response, cancellationToken)
               ?? throw new HttpRequestException($"{path.Split('?')[0]}: yanıtta veri yok.", null, response.StatusCode);
    }

    /// <summary><c>{items: [...]}</c> yanıtının öğeleri; <paramref name="since"/> doluysa yalnız o andan sonrakiler.</summary>
    private async Task<List<T>> GetItemsAsync<T>(string path, DateTimeOffset? since, CancellationToken cancellationToken)
    {
        // The O format gives a round-trip timestamp with its offset, and escaping keeps the '+' of
        // an offset such as +03:00 from being read as a space in the query.
        if (since is { } s)
            path += "?since=" + Uri.EscapeDataString(s.ToString("O", CultureInfo.InvariantCulture));
        // Items starts as an empty list, so a payload without an items property yields an empty
        // list rather than null.
        return (await GetDataAsync<ItemsPayload<T>>(HttpMethod.Get, path, null, cancellationToken)).Items;
    }

    private static async Task<T?> ReadDataAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // The body is expected as {"data": ...}; a literal JSON null gives a null envelope and so
        // the default value.
        var envelope = await JsonSerializer.DeserializeAsync<ApiEnvelope<T>>(stream, SyncJson.Options, cancellationToken);
        return envelope is null ? default : envelope.Data;
    }

    /// <summary>
    /// Every path here starts with '/', so it replaces any path in the configured base URL instead
    /// of being appended to it.
    /// </summary>
    private static Uri BuildUri(SyncConfig config, string path) => new(new Uri(config.ServerBaseUrl), path);

    /// <summary>
    /// Data shape for calls that return only a new id; Id is nullable, so a missing id reads as
    /// null.
    /// </summary>
    private sealed class IdPayload
    {
        public Guid? Id { get; set; }
    }

    private sealed class ItemsPayload<TItem>
    {
        public List<TItem> Items { get; set; } = [];
    }

    #endregion

    /// <summary>
    /// Disposes only the HttpClient created here; the config provider and auth client are left
    /// alone.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
