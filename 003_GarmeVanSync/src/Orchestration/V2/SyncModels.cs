using System;

namespace GarmeVan.Sync.Orchestration.V2;

/// <summary>Eşitleme sorunları listesinde gösterilen bir satır.</summary>
public sealed record SyncIssueRow(
    Guid Id, string Entity, string EntityLabel, Guid EntityId, string Direction,
    string Code, string? Field, string Message, int Attempts,
    DateTimeOffset FirstSeenAt, DateTimeOffset LastAttemptAt, bool CanRetry,
    string Title = "", bool NeedsAttention = false, string? FixEntity = null, Guid? FixId = null);

/// <summary>Düzeltilebilecek kayıt ve bağlı olduğu müşteri anahtarı.</summary>
public sealed record SyncFixTarget(string Entity, Guid Id, Guid? CustomerId);
