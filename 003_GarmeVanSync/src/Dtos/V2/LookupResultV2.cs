/*
 * Lookup response: found rows as raw JSON, plus the ids the server lacked.
 */
using System.Text.Json;

namespace GarmeVan.Sync.Dtos.V2;

public sealed class LookupResultV2
{
    public List<JsonElement> Items { get; set; } = new();
    public List<Guid> MissingIds { get; set; } = new();
}
