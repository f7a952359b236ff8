namespace GarmeVan.Sync.Orchestration.V2;

/// <summary>
/// Outcome of a tenant reset: whether it succeeded, a message, and the path of
/// the backup taken, if any.
/// </summary>
public sealed record TenantResetResult(bool IsSuccess, string Message, string? BackupPath);
