using System.Diagnostics;

namespace GarmeVan.Sync.Api.V2;

/// <summary>
/// Kimlik doğrulama sonucu: işletme ve kurulum kimliği, kurulum kodu, sunucunun senkron
/// protokolü (yoksa 1) ve sunucu saati. Boş kimlikler ve kodlar null taşınır.
/// </summary>
public sealed record SyncV2Token(
    Guid? TenantId,
    Guid? InstallationId,
    string? InstallationCode,
    int Protocol,
    DateTimeOffset? ServerTimeUtc)
{
    /// <summary>İsteklerin <c>Authorization: Bearer</c> değeri.</summary>
    public string AccessToken { get; init; } = string.Empty;

    // Token'ın alındığı an (monoton saat).
    private readonly long _receivedAt = Stopwatch.GetTimestamp();

    /// <summary>Sunucu saati: token anında okunan, o andan beri yerel monoton saatle ilerletilen; bilinmiyorsa null.</summary>
    public DateTimeOffset? ServerNowUtc() => ServerTimeUtc is { } at ? at + Stopwatch.GetElapsedTime(_receivedAt) : null;
}
