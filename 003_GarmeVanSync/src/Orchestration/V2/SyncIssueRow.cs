/*
 * Immutable display row for one open sync issue, real or synthetic; CanFix holds only when both
 * the fix entity and the fix id are set.
 */
namespace GarmeVan.Sync.Orchestration.V2;

public sealed record SyncIssueRow(
    Guid Id,
    string Entity,
    string EntityLabel,
    Guid EntityId,
    string DirectionText,
    string Code,
    string? Field,
    string Message,
    int Attempts,
    DateTimeOffset FirstSeenAt,
    DateTimeOffset LastAttemptAt,
    bool Retryable,
    string Title,
    bool NeedsAttention,
    string? FixEntity,
    Guid? FixId)
{
    public bool CanFix => FixEntity is not null && FixId is not null;
}
