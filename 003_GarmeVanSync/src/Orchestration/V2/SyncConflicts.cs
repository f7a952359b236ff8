using Microsoft.EntityFrameworkCore;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Sync.Orchestration.V2;

/// <summary>
/// The local and server values are already formatted for display, not raw JSON.
/// </summary>
public sealed record SyncFieldDifference(string Field, string Label, string LocalValue, string ServerValue);

/// <summary>
/// Differences is empty for conflict kinds whose JSON is not a copy of the record. CanReapply: a
/// RemoteWins entry with a local copy whose reapply is not blocked.
/// </summary>
public sealed record SyncConflictRow(
    Guid Id,
    string Entity,
    string EntityLabel,
    Guid EntityId,
    string Title,
    SyncConflictKind Kind,
    string KindLabel,
    string Summary,
    IReadOnlyList<SyncFieldDifference> Differences,
    DateTimeOffset OccurredAt,
    bool Seen,
    bool CanReapply = false);
