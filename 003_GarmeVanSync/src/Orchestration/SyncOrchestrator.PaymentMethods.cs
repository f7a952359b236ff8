namespace GarmeVan.Sync.Orchestration;

public partial class SyncOrchestrator
{
    /// <summary>Hareket ve giderlerde eski ödeme yöntemini sunucudaki aynı adlı yöntemle değiştirir.</summary>
    private Task RepointPaymentMethodAsync(Guid oldId, Guid newId, CancellationToken cancellationToken)
        => V2.SyncV2Orchestrator.RepointPaymentMethodAsync(_dbContext, oldId, newId, cancellationToken);
}
