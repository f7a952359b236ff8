/*
 * Builds a new array of ten handler instances on each call, one per synced entity kind, in a fixed
 * order, and returns it as a read-only list.
 */
using System.Collections.Generic;
using GarmeVan.Sync.Dtos.V2;

namespace GarmeVan.Sync.Orchestration.V2;

/// <summary>Tüm varlık eşleyicilerinin kayıt listesi.</summary>
internal static class SyncHandlers
{
    public static IReadOnlyList<SyncEntityHandler> Create() => new SyncEntityHandler[]
    {
        new CustomerHandler(),
        new CustomerTagHandler(),
        new ProductHandler(),
        new TransactionHandler(),
        new CustomerTagLinkHandler(),
        new StockMovementHandler(),
        new InstallmentPlanHandler(),
        new InstallmentHandler(),
        new ExpenseHandler(),
        new NotificationLogHandler(),
    };
}
