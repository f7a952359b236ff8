namespace GarmeVan.Domain.Enums;

/// <summary>What the sync did with a conflicting row (kept in SyncConflictLog).</summary>
public enum SyncConflictKind : short
{
    RemoteWins = 1,
    NumberRegenerated = 2,
    PaymentMethodRemapped = 3,
    TagMerged = 4,
    TenantMismatchPurged = 5,
    TenantMismatchUploaded = 6,
    RecoveryAdopted = 7,
}
