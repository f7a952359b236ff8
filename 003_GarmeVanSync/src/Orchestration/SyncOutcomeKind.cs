namespace GarmeVan.Sync.Orchestration
{
    /// <summary>
    /// The outcome class of one sync pass.
    /// </summary>
    public enum SyncOutcomeKind
    {
        /// <summary>
        /// Values are explicit, so keep existing numbers and append new outcomes at the end.
        /// </summary>
        Success = 0,
        AlreadyRunning = 1,
        NotConfigured = 2,
        Offline = 3,
        Retryable = 4,
        Failed = 5,
        AuthRejected = 6,
        ServerNotV2 = 7,
        TenantMismatch = 8,
        ServerDataMissing = 9,
        /// <summary>
        /// The pass stops until the user picks a recovery option.
        /// </summary>
        RecoveryDecisionPending = 10,
    }
}
