/*
 * Talks to the v2 sync HTTP API: each data call goes through SendAsync, which first gets a cached
 * bearer token from AuthenticateAsync, then sends the request and returns the envelope's data or
 * throws a SyncV2Exception with a SyncFailureKind. The token, its expiry and the parsed
 * SyncV2Token are shared state, written under a one-slot semaphore and cleared by InvalidateToken,
 * which the config provider's ConfigChanged event also calls. SendAsync does its own retrying: one
 * re-authentication after a 401, up to three waits on a 429, and up to three backoff waits shared
 * by transport errors and 5xx responses. Dispose unhooks the event and releases the HTTP client
 * and the semaphore.
 */
using System.Data;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using GarmeVan.Sync.Dtos;
using GarmeVan.Sync.Dtos.V2;
using GarmeVan.Sync.Security;

namespace GarmeVan.Sync.Api.V2;

/// <summary>
/// v2 senkron API istemcisi. Kimlik doğrulama entegrasyon anahtarıyla
/// <c>/api/Integration/Token</c> ucundan yapılır; token süresi dolana kadar önbellekte
/// tutulur ve yapılandırma değiştiğinde düşürülür.
/// </summary>
public sealed class SyncV2ApiClient : ISyncV2ApiClient, IDisposable
{
    // İstek başına zaman aşımı.
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(60);

    // Geçici hatalarda üç yeniden deneme: 2/4/8 sn.
    private static readonly TimeSpan[] Backoff =
        [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(8)];

    private readonly SyncConfigProvider _configProvider;
    private readonly HttpClient _http;
    /// <summary>
    /// Lets one authentication run at a time, so concurrent callers that find the cache stale wait
    /// here and then reuse the token the first caller stored instead of each fetching a new one.
    /// </summary>
    private readonly SemaphoreSlim _tokenGate = new(1, 1);

    /// <summary>
    /// Raw bearer string for the Authorization header; InvalidateToken clears it together with
    /// _token and _tokenExpiresAt.
    /// </summary>
    private string? _accessToken;
    /// <summary>
    /// MinValue makes the cache check in AuthenticateAsync fail until a token has been fetched.
    /// </summary>
    private DateTimeOffset _tokenExpiresAt = DateTimeOffset.MinValue;
    private SyncV2Token? _token;

    /// <summary>Testte sahte zamanlayıcı; üretimde gerçek Task.Delay.</summary>
    internal Func<TimeSpan, CancellationToken, Task> Delay { get; set; } = Task.Delay;

    public SyncV2ApiClient(SyncConfigProvider configProvider)
        : this(configProvider, new HttpClientHandler())
    {
    }

    /// <summary>Testte sahte işleyici; üretimde <see cref="HttpClientHandler"/>.</summary>
    internal SyncV2ApiClient(SyncConfigProvider configProvider, HttpMessageHandler handler)
    {
        _configProvider = configProvider;
        // The 100-second client timeout sits above the 60-second RequestTimeout applied to each
        // attempt, so the linked token normally cancels first.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(100) };

        // Yapılandırma değiştiğinde token önbelleği geçersizdir — yeni uç, yeni
        // anahtar, yeni tenant olabilir.
        _configProvider.ConfigChanged += InvalidateToken;
    }

    /// <summary>Önbellekteki token'ı düşürür; sonraki istek yeniden kimlik doğrular.</summary>
    public void InvalidateToken()
    {
        // Resetting the expiry as well as both tokens makes the cache check fail, so the next
        // AuthenticateAsync fetches a fresh token.
        _accessToken = null;
        _token = null;
        _tokenExpiresAt = DateTimeOffset.MinValue;
    }

    public async Task<SyncV2Token> AuthenticateAsync(CancellationToken cancellationToken = default)
    {
        // The try begins after the wait, so the Release in finally runs only once the gate has
        // actually been acquired.
        await _tokenGate.WaitAsync(cancellationToken);
        try
        {
            // A token is reused only while more than one minute remains; for example, one with 50
            // seconds left is fetched again, which leaves slack for the request that follows.
            if (_accessToken is not null && _token is not null &&
                _tokenExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1))
            {
                return _token;
            }

            var config = _configProvider.GetSyncConfig();

            // A missing config or a blank base URL is reported as AuthRejected rather than
            // Offline; BuildUri needs a non-blank base URL.
            if (config is null || string.IsNullOrWhiteSpace(config.ServerBaseUrl))
            {
                throw new SyncV2Exception(SyncFailureKind.AuthRejected,
                    "Senkronizasyon anahtarı yapılandırılmamış.", errorCode: null);
            }

            HttpResponseMessage response;
            // Only the send is wrapped: network errors and timeouts become Offline, but when the
            // caller's own token is cancelled, the filter lets the cancellation exception through
            // unchanged.
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(RequestTimeout);

                // The credentials go in the JSON body, with property names shaped by
                // SyncJson.Options.
                var body = JsonSerializer.Serialize(
                    new { keyId = config.KeyId, secret = config.Secret }, SyncJson.Options);

                response = await _http.PostAsync(
                    BuildUri(config, "/api/Integration/Token"),
                    new StringContent(body, Encoding.UTF8, "application/json"),
                    cts.Token);
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) &&
                                       !cancellationToken.IsCancellationRequested)
            {
                // Zaman aşımı veya ağ hatası: çevrimdışı.
                throw new SyncV2Exception(SyncFailureKind.Offline, "Sunucuya ulaşılamadı.",
                    errorCode: null, statusCode: null, ex);
            }

            using (response)
            {
                // Every 4xx, including 429, is treated as a rejected key with no retry, and the
                // server's errorCode is kept on the exception.
                if ((int)response.StatusCode is >= 400 and < 500)
                {
                    var errorCode = await ReadErrorCodeAsync(response, cancellationToken);

                    throw new SyncV2Exception(SyncFailureKind.AuthRejected,
                        "Entegrasyon anahtarı sunucu tarafından reddedildi.", errorCode,
                        response.StatusCode);
                }

                // Other non-success statuses, such as 5xx, count as Offline; AuthenticateAsync
                // itself never retries.
                if (!response.IsSuccessStatusCode)
                {
                    throw new SyncV2Exception(SyncFailureKind.Offline,
                        "Sunucu kimlik doğrulamayı tamamlayamadı.", errorCode: null,
                        statusCode: response.StatusCode);
                }

                // An envelope that is JSON null, or one with null data, yields null here and is
                // reported as Offline.
                var payload = await ReadDataAsync<TokenPayload>(response, cancellationToken)
                              ?? throw new SyncV2Exception(SyncFailureKind.Offline,
                                  "Token yanıtı boş.", errorCode: null);

                _accessToken = payload.AccessToken;
                // If ExpiresAt is missing from the response it keeps its default value, which
                // fails the cache check, so each later call authenticates again.
                _tokenExpiresAt = payload.ExpiresAt;
                // Empty GUIDs and blank installation codes become null, and a missing protocol
                // version defaults to 1.
                _token = new SyncV2Token(
                    payload.TenantId is { } t && t != Guid.Empty ? t : null,
                    payload.InstallationId is { } i && i != Guid.Empty ? i : null,
                    string.IsNullOrWhiteSpace(payload.InstallationCode) ? null : payload.InstallationCode,
                    payload.SyncProtocol ?? 1,
                    payload.ServerTimeUtc) { AccessToken = payload.AccessToken };
                return _token;
            }
        }
        finally
        {
            _tokenGate.Release();
        }
    }

    public Task<CapabilitiesV2Dto> GetCapabilitiesAsync(CancellationToken cancellationToken = default)
        => SendAsync<CapabilitiesV2Dto>(HttpMethod.Get, "/api/v2/sync/capabilities",
            body: null, cancellationToken);

    public Task<PullPageV2> PullAsync(
        string entity, string? cursor, int limit, long? upTo, CancellationToken cancellationToken = default)
    {
        // The limit is always sent. The cursor is URL-escaped and left out when it is null or
        // empty. upTo is formatted with the invariant culture.
        var query = new StringBuilder($"/api/v2/sync/pull/{entity}?limit={limit}");

        if (!string.IsNullOrEmpty(cursor))
            query.Append("&cursor=").Append(Uri.EscapeDataString(cursor));

        if (upTo.HasValue)
            query.Append("&upTo=").Append(upTo.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));

        return SendAsync<PullPageV2>(HttpMethod.Get, query.ToString(), body: null, cancellationToken);
    }

    /// <summary>
    /// The rows are retyped as object so System.Text.Json writes each row by its runtime type, not
    /// just the members declared on SyncRowV2.
    /// </summary>
    public Task<PushResultV2> PushAsync(
        string entity, Guid boundTenantId, IReadOnlyList<SyncRowV2> rows,
        CancellationToken cancellationToken = default)
        => SendAsync<PushResultV2>(
            HttpMethod.Post,
            "/api/v2/sync/push/" + entity,
            new { boundTenantId, rows = rows.Cast<object>().ToList() },
            cancellationToken);

    public Task<LookupResultV2> LookupAsync(
        string entity, IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default)
        => SendAsync<LookupResultV2>(
            HttpMethod.Post, "/api/v2/sync/lookup/" + entity,
            new { ids }, cancellationToken);

    public async Task<List<PaymentMethodV2Dto>> GetPaymentMethodsAsync(CancellationToken cancellationToken = default)
    {
        var result = await SendAsync<ItemsPayload<PaymentMethodV2Dto>>(
            HttpMethod.Get, "/api/v2/sync/paymentMethods", body: null, cancellationToken);

        // If the response has no items property, this returns the empty list that ItemsPayload
        // starts with; missing data has already thrown Bug inside SendAsync.
        return result.Items;
    }

    public async Task<List<UserSyncDto>> GetUsersAsync(CancellationToken cancellationToken = default)
    {
        var result = await SendAsync<ItemsPayload<UserSyncDto>>(
            HttpMethod.Get, "/api/v2/sync/users", body: null, cancellationToken);
        return result.Items;
    }

    /// <summary>
    /// Bearer token ile istek gönderir ve yanıt sarmalındaki veriyi döndürür.
    /// <br/>
    /// Hata semantiği: 401'de token bir kez yenilenip yeniden denenir; 429'da Retry-After
    /// (yoksa 5 sn) kadar beklenip en çok üç kez yeniden denenir; 404, 409 TenantMismatch,
    /// 413 ve 400 CursorInvalid/UpToInvalid kendi türüyle kesilir; 5xx ve ağ/zaman aşımı
    /// 2/4/8 sn aralıkla üç kez yeniden denenir.
    /// </summary>
    private async Task<T> SendAsync<T>(
        HttpMethod method, string relativePath, object? body, CancellationToken cancellationToken)
    {
        // The base URL is read once per call, while AuthenticateAsync reads the config again on
        // each loop pass and rejects a blank base URL before BuildUri runs.
        var config = _configProvider.GetSyncConfig()
                     ?? throw new SyncV2Exception(SyncFailureKind.AuthRejected,
                         "Senkronizasyon anahtarı yapılandırılmamış.", errorCode: null);

        // The body is serialized once and reused; a new StringContent is built on each pass
        // because the request, with its content, is disposed after every attempt.
        var json = body is null ? null : JsonSerializer.Serialize(body, SyncJson.Options);
        // Three separate budgets: one re-authentication, three 429 waits, and three backoff waits
        // shared by transport errors and 5xx, so one call sends at most 8 requests (1 + 1 + 3 +
        // 3).
        var reauthenticated = false;
        var rateLimitedAttempts = 0;
        var retryAttempts = 0;

        while (true)
        {
            // Exceptions from AuthenticateAsync are raised outside the try below, so they leave
            // this method without any retry.
            await AuthenticateAsync(cancellationToken);

            HttpResponseMessage? response = null;
            Exception? transportError = null;

            try
            {
                using var request = new HttpRequestMessage(method, BuildUri(config, relativePath));
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _accessToken);

                if (json is not null)
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(RequestTimeout);

                response = await _http.SendAsync(request, cts.Token);
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) &&
                                       !cancellationToken.IsCancellationRequested)
            {
                transportError = ex;
            }

            if (transportError is not null)
            {
                // Example: a timeout, then a 503, then a 502 use all three backoff slots (2, 4 and
                // 8 seconds); the next transport error or 5xx throws.
                if (retryAttempts < Backoff.Length)
                {
                    await Delay(Backoff[retryAttempts++], cancellationToken);
                    continue;
                }

                throw new SyncV2Exception(SyncFailureKind.Offline, "Sunucuya ulaşılamadı.",
                    errorCode: null, statusCode: null, transportError);
            }

            using (response)
            {
                // response is non-null here, because transportError stays null only when SendAsync
                // returned a response.
                var status = response!.StatusCode;

                if (response.IsSuccessStatusCode)
                {
                    return await ReadDataAsync<T>(response, cancellationToken)
                               ?? throw new SyncV2Exception(SyncFailureKind.Bug,
                                   $"{relativePath}: yanıtta veri yok.", errorCode: null, statusCode: status);
                }

                var errorCode = await ReadErrorCodeAsync(response, cancellationToken);
                // Only the path is logged, so cursor and upTo values stay out of the log.
                Serilog.Log.Warning(
                    "v2 senkron isteği başarısız: {Method} {Path} → {Status} {ErrorCode}",
                    method.Method, StripQuery(relativePath), (int)status, errorCode);

                switch ((int)status)
                {
                    case 401:
                        // The token is dropped before the retry so AuthenticateAsync fetches a new
                        // one; a second 401 in the same call throws AuthRejected.
                        InvalidateToken();
                        if (!reauthenticated)
                        {
                            reauthenticated = true;
                            continue;
                        }
                        throw new SyncV2Exception(SyncFailureKind.AuthRejected,
                            "Entegrasyon anahtarı reddedildi.", errorCode, status);

                    case 429:
                        if (rateLimitedAttempts < 3)
                        {
                            rateLimitedAttempts++;
                            // The wait is the Retry-After delta, else its date minus now, else 5
                            // seconds; for example, a date 3 seconds in the past gives minus 3
                            // seconds, which the next line clamps to zero.
                            var wait = response.Headers.RetryAfter?.Delta
                                       ?? (response.Headers.RetryAfter?.Date is { } at
                                           ? at - DateTimeOffset.UtcNow
                                           : (TimeSpan?)null)
                                       ?? TimeSpan.FromSeconds(5);
                            if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;
                            await Delay(wait, cancellationToken);
                            continue;
                        }
                        // A fourth 429 within one call gives Retryable.
                        throw new SyncV2Exception(SyncFailureKind.Retryable,
                            "Sunucu hız sınırına ulaşıldı.", errorCode, status);

                    case 404:
                        // Every 404, whatever the path, is read as a server without the v2
                        // contract.
                        throw new SyncV2Exception(SyncFailureKind.ServerNotV2,
                            "Sunucu senkron sözleşmesi v2'yi desteklemiyor.", errorCode, status);

                    // A 409 or 400 whose errorCode matches none of these cases falls through to
                    // default and, being below 500, throws Bug.
                    case 409 when errorCode == "TenantMismatch":
                        throw new SyncV2Exception(SyncFailureKind.TenantMismatch,
                            "Anahtar başka bir işletmeye ait.", errorCode, status);

                    case 413:
                        throw new SyncV2Exception(SyncFailureKind.PayloadTooLarge,
                            "İstek gövdesi çok büyük.", errorCode, status);

                    case 400 when errorCode == "CursorInvalid":
                        throw new SyncV2Exception(SyncFailureKind.CursorInvalid,
                            "İmleç geçersiz.", errorCode, status);

                    case 400 when errorCode == "UpToInvalid":
                        throw new SyncV2Exception(SyncFailureKind.UpToInvalid,
                            "upTo geçersiz.", errorCode, status);

                    default:
                        // 5xx responses share the backoff budget with transport errors; any other
                        // unmatched status, including 3xx, throws Bug at once.
                        if ((int)status >= 500)
                        {
                            if (retryAttempts < Backoff.Length)
                            {
                                await Delay(Backoff[retryAttempts++], cancellationToken);
                                continue;
                            }
                            throw new SyncV2Exception(SyncFailureKind.Retryable,
                                "Sunucu geçici olarak yanıt veremiyor.", errorCode, status);
                        }
                        throw new SyncV2Exception(SyncFailureKind.Bug,
                            $"Beklenmeyen sunucu yanıtı ({(int)status}).", errorCode, status);
                }
            }
        }
    }

    /// <summary>Günlüğe yalnız yol yazılır, sorgu değil.</summary>
    private static string StripQuery(string path) => path.Split('?')[0];

    /// <summary>
    /// Reads the body as ApiEnvelope&lt;T&gt; and returns its Data; a JsonException from a
    /// malformed body is not caught here and propagates out of SendAsync.
    /// </summary>
    private static async Task<T?> ReadDataAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var envelope = await JsonSerializer.DeserializeAsync<ApiEnvelope<T>>(
            stream, SyncJson.Options, cancellationToken);
        return envelope is null ? default : envelope.Data;
    }

    /// <summary>
    /// Returns errorCode only when the body is a JSON object whose errorCode is a string; an empty
    /// body, any other shape, or unparsable JSON gives null.
    /// </summary>
    private static async Task<string?> ReadErrorCodeAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(text)) return null;

            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                   doc.RootElement.TryGetProperty("errorCode", out var code) &&
                   code.ValueKind == JsonValueKind.String
                ? code.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Follows System.Uri rules: the relative paths here start with a slash, so they replace any
    /// path segment in ServerBaseUrl instead of being appended to it.
    /// </summary>
    private static Uri BuildUri(GarmeVan.Sync.Security.SyncConfig config, string relativePath)
        => new(new Uri(config.ServerBaseUrl!), relativePath);

    /// <summary>Kimlik doğrulama yanıtındaki okunan alanlar.</summary>
    private sealed class TokenPayload
    {
        public string AccessToken { get; set; } = string.Empty;
        public DateTimeOffset ExpiresAt { get; set; }

        public DateTimeOffset? ServerTimeUtc { get; set; }

        public Guid? TenantId { get; set; }
        public Guid? InstallationId { get; set; }
        public string? InstallationCode { get; set; }
        public int? SyncProtocol { get; set; }
    }

    private sealed class ItemsPayload<TItem>
    {
        public List<TItem> Items { get; set; } = [];
    }

    /// <summary>
    /// Unsubscribes first so a later ConfigChanged does not reach a disposed client; the HttpClient
    /// also disposes the handler it was given.
    /// </summary>
    public void Dispose()
    {
        _configProvider.ConfigChanged -= InvalidateToken;
        _http.Dispose();
        _tokenGate.Dispose();
    }
}
