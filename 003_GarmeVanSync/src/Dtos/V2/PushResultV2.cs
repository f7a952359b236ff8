/*
 * Per-row push outcome for V2: accepted rows get a version number, and rejected rows a code plus
 * an optional field, conflicting id, message and the server's copy of the row as raw JSON.
 */
using System.Text.Json;

namespace GarmeVan.Sync.Dtos.V2;

public sealed class PushResultV2
{
    public List<PushAcceptedV2> Accepted { get; set; } = new();

    public List<PushRejectedV2> Rejected { get; set; } = new();
}

public sealed class PushAcceptedV2
{
    public Guid Id { get; set; }
    public long Version { get; set; }
}

public sealed class PushRejectedV2
{
    public Guid Id { get; set; }

    public string Code { get; set; } = string.Empty;

    public string? Field { get; set; }

    public JsonElement? ServerRow { get; set; }

    public Guid? ConflictingId { get; set; }

    public string? Message { get; set; }
}
