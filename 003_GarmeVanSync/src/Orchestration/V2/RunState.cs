namespace GarmeVan.Sync.Orchestration.V2;

/// <summary>
/// The mutable, per-run state shared by the handlers of one sync run.
/// </summary>
internal sealed class RunState
{
    public RunState(IReadOnlyList<SyncEntityHandler> handlers)
    {
        Ordered = handlers;
        // ToDictionary throws on two handlers with the same Wire, so each wire must be unique;
        // Ordered keeps the given sequence for iteration.
        Handlers = handlers.ToDictionary(h => h.Wire);
    }

    /// <summary>The handlers in the order they were given.</summary>
    public IReadOnlyList<SyncEntityHandler> Ordered { get; }
    public IReadOnlyDictionary<string, SyncEntityHandler> Handlers { get; }

    public Guid TenantId { get; set; }
    public Guid? InstallationId { get; set; }
    public long? UpTo { get; set; }
    public DateTimeOffset? LegacyLastSyncedAt { get; set; }

    /// <summary>
    /// Defaults to zero, so a run that never sets it starts from version zero.
    /// </summary>
    public long LocalMaxServerVersion { get; set; }
    public bool RecoveryBaseline { get; set; }
    public bool PaymentMethodDeferred { get; set; }

    // Rows deferred during this run, keyed by entity wire and id.
    public HashSet<(string Wire, Guid Id)> DeferredKeys { get; } = new();

    // Renumbered ids, keyed per entity wire.
    public Dictionary<string, HashSet<Guid>> Renumbered { get; } = new();

    // Reconciled row identities, keyed by entity wire and id.
    public HashSet<(string Wire, Guid Id)> Reconciled { get; } = new();

    /// <summary>
    /// These counters start at zero for each run, since a new RunState is made per run.
    /// </summary>
    public int Pulled { get; set; }
    public int Pushed { get; set; }
    public int Conflicts { get; set; }
    public int Quarantined { get; set; }
    public int RenumberedCount { get; set; }
}
