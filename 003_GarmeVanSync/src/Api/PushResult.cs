/*
 * Push outcome: upserted count and rejected ids; Empty has neither.
 */
namespace GarmeVan.Sync.Api;

public sealed record PushResult(int Upserted, IReadOnlyList<Guid> RejectedIds)
{
    public static readonly PushResult Empty = new(0, Array.Empty<Guid>());
}
