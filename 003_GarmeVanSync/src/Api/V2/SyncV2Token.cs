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
    DateTimeOffset? ServerTimeUtc);
