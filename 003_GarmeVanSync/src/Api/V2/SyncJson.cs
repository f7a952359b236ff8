using System.Text.Json;

namespace GarmeVan.Sync.Api.V2;

/// <summary>
/// Senkron sözleşmesinin JSON ayarları: camelCase adlar, büyük/küçük harfe duyarsız okuma,
/// sayı olarak enum ve <c>yyyy-MM-dd</c> biçiminde <see cref="DateOnly"/>.
/// </summary>
public static class SyncJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);
}

/// <summary>
/// Sunucunun başarılı yanıt sarmalı (<c>{"data": ...}</c>); hata gövdelerinde
/// <c>errorCode</c> kökte durur.
/// </summary>
public sealed class ApiEnvelope<T>
{
    public bool Success { get; set; }
    public T? Data { get; set; }
    public string? ErrorCode { get; set; }
    public string? Message { get; set; }
}
