/*
 * Immutable records that describe sync conflicts, with one row per conflict that holds the local
 * and server JSON snapshots and an optional list of field-by-field differences.
 */
using System;
using System.Collections.Generic;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Sync.Orchestration.V2;

/// <summary>
/// Either value may be null.
/// </summary>
public sealed record SyncFieldDifference(
    string Field,
    string Label,
    string? LocalValue,
    string? ServerValue);

/// <summary>
/// The last four members have defaults, so a row can be built without them, and Differences then
/// stays null rather than an empty list.
/// </summary>
public sealed record SyncConflictRow(
    Guid Id,
    string Entity,
    string EntityLabel,
    Guid EntityId,
    SyncConflictKind Kind,
    string KindLabel,
    DateTimeOffset OccurredAt,
    bool Seen,
    bool CanReapply,
    string? LocalJson,
    string? ServerJson,
    string Title = "",
    IReadOnlyList<SyncFieldDifference>? Differences = null,
    string Summary = "",
    string? ReapplyBlockedReason = null);
