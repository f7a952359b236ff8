/*
 * Two lenient System.Text.Json converters, for nullable bool and nullable string properties, that
 * turn odd or mistyped JSON values into a best-effort value or null instead of throwing. Both
 * switch on the current token, skip whole objects and arrays, and write values back plainly.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarmeVan.Sync.Api.V2;

/// <summary>
/// <c>true/false</c>, <c>"true"/"false"</c> (harf farkı gözetmeden), <c>1/0</c> ve
/// <c>"1"/"0"</c> okur; başka her değer null olur, hata fırlatılmaz.
/// </summary>
public sealed class LenientBoolJsonConverter : JsonConverter<bool?>
{
    /// <summary>
    /// With HandleNull true the serializer calls Read for a JSON null as well; it falls to the
    /// default branch and yields null.
    /// </summary>
    public override bool HandleNull => true;

    public override bool? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.True: return true;
            case JsonTokenType.False: return false;
            case JsonTokenType.Number:
                // Only integral 1 and 0 count: 2 gives null, and 1.5 fails TryGetInt64 and gives
                // null too.
                return reader.TryGetInt64(out var n) ? n switch { 1 => true, 0 => false, _ => null } : null;
            case JsonTokenType.String:
                // Trimmed and lowercased, so " TRUE " reads as true, while "yes" gives null.
                return reader.GetString()?.Trim().ToLowerInvariant() switch
                {
                    "true" or "1" => true,
                    "false" or "0" => false,
                    _ => null
                };
            case JsonTokenType.StartObject:
            case JsonTokenType.StartArray:
                // Skip moves the reader past the whole nested value, so the next property is read
                // from the right token.
                reader.Skip();
                return null;
            default:
                return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, bool? value, JsonSerializerOptions options)
    {
        if (value is null) writer.WriteNullValue();
        else writer.WriteBooleanValue(value.Value);
    }
}

/// <summary>
/// Metni olduğu gibi, sayı ya da mantıksal değeri ham metniyle okur; null, nesne ve dizi null olur.
/// </summary>
public sealed class LenientStringJsonConverter : JsonConverter<string?>
{
    public override bool HandleNull => true;

    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String: return reader.GetString();
            case JsonTokenType.Number:
            case JsonTokenType.True:
            case JsonTokenType.False:
                // The raw token text is kept, so 12.50 stays "12.50" and true becomes "true"; a
                // value split across buffer segments is first copied into one array.
                return System.Text.Encoding.UTF8.GetString(
                    reader.HasValueSequence ? System.Buffers.BuffersExtensions.ToArray(reader.ValueSequence) : reader.ValueSpan);
            case JsonTokenType.StartObject:
            case JsonTokenType.StartArray:
                reader.Skip();
                return null;
            default:
                return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
        if (value is null) writer.WriteNullValue();
        else writer.WriteStringValue(value);
    }
}
