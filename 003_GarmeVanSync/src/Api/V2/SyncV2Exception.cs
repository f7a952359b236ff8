using System.Net;

namespace GarmeVan.Sync.Api.V2;

/// <summary>
/// v2 senkron isteğinin sınıflandırılmış hatası; motor <see cref="Kind"/>'ı tur sonucuna çevirir.
/// </summary>
public sealed class SyncV2Exception : Exception
{
    public SyncV2Exception(
        SyncFailureKind kind,
        string message,
        string? errorCode,
        HttpStatusCode? statusCode = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Kind = kind;
        ErrorCode = errorCode;
        StatusCode = statusCode;
    }

    public SyncFailureKind Kind { get; }

    /// <summary>Sunucunun hata gövdesindeki <c>errorCode</c>; yoksa null.</summary>
    public string? ErrorCode { get; }

    public HttpStatusCode? StatusCode { get; }
}
