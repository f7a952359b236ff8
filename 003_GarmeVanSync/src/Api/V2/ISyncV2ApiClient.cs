/*
 * Declares the v2 sync client contract that SyncV2ApiClient implements: token authentication with
 * explicit invalidation, a capabilities query, cursor-paged pulls, tenant-bound pushes, lookups by
 * id, and reads of payment methods and users. SyncFailureKind classifies the errors that client
 * raises through SyncV2Exception.
 */
using GarmeVan.Sync.Dtos;
using GarmeVan.Sync.Dtos.V2;

namespace GarmeVan.Sync.Api.V2;

/// <summary>
/// v2 senkron API istemcisi sözleşmesi. <c>AuthenticateAsync</c> sunucu saatini,
/// tenant ve kurulum kimliğini ve protokol sürümünü taşıyan token'ı döndürür.
/// </summary>
public interface ISyncV2ApiClient
{
    Task<SyncV2Token> AuthenticateAsync(CancellationToken cancellationToken = default);
    void InvalidateToken();

    Task<CapabilitiesV2Dto> GetCapabilitiesAsync(CancellationToken cancellationToken = default);

    Task<PullPageV2> PullAsync(string entity, string? cursor, int limit, long? upTo,
        CancellationToken cancellationToken = default);

    Task<PushResultV2> PushAsync(string entity, Guid boundTenantId, IReadOnlyList<SyncRowV2> rows,
        CancellationToken cancellationToken = default);

    Task<LookupResultV2> LookupAsync(string entity, IReadOnlyCollection<Guid> ids,
        CancellationToken cancellationToken = default);

    Task<List<PaymentMethodV2Dto>> GetPaymentMethodsAsync(CancellationToken cancellationToken = default);
    Task<List<UserSyncDto>> GetUsersAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// SendAsync and AuthenticateAsync choose a kind from the HTTP status and error code; for example,
/// a 409 with error code TenantMismatch becomes TenantMismatch.
/// </summary>
public enum SyncFailureKind
{
    Offline = 0,
    Retryable = 1,
    Bug = 2,
    AuthRejected = 3,
    ServerNotV2 = 4,
    TenantMismatch = 5,
    CursorInvalid = 6,
    UpToInvalid = 7,
    PayloadTooLarge = 8,
    ServerDataMissing = 9,
}
