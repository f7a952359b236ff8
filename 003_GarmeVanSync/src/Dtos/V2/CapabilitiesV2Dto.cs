/*
 * Server capability descriptor for the V2 sync protocol: which entities can be pulled or pushed,
 * and the size limits for push batches, pull pages, lookups and request bodies.
 */
using System.Text.Json.Serialization;
using GarmeVan.Sync.Api.V2;

namespace GarmeVan.Sync.Dtos.V2;

public sealed class CapabilitiesV2Dto
{
    public int Protocol { get; set; }
    public List<string> PullEntities { get; set; } = new();
    public List<string> PushEntities { get; set; } = new();
    /// <summary>
    /// Each default here stands whenever the server's JSON omits that field.
    /// </summary>
    public int MaxPushBatch { get; set; } = 500;
    public int MaxPullLimit { get; set; } = 1000;
    public int DefaultPullLimit { get; set; } = 500;
    public int MaxLookupIds { get; set; } = 500;
    /// <summary>
    /// 5 * 1024 * 1024 is 5,242,880 bytes.
    /// </summary>
    public long MaxBodyBytes { get; set; } = 5 * 1024 * 1024;
    public DateTimeOffset? ServerTimeUtc { get; set; }

    /// <summary>
    /// Read through the named custom converters; the nullable type leaves null when the field is
    /// absent.
    /// </summary>
    [JsonConverter(typeof(LenientBoolJsonConverter))]
    public bool? HasData { get; set; }

    [JsonConverter(typeof(LenientStringJsonConverter))]
    public string? DataEpoch { get; set; }

    [JsonConverter(typeof(LenientBoolJsonConverter))]
    public bool? HasAnyRow { get; set; }
}
