/*
 * One pulled page of raw JSON rows, with a paging cursor and a HasMore flag.
 */
using System.Text.Json;

namespace GarmeVan.Sync.Dtos.V2;

public sealed class PullPageV2
{
    public string? NextCursor { get; set; }
    public bool HasMore { get; set; }
    public long UpTo { get; set; }
    public List<JsonElement> Items { get; set; } = new();
}
