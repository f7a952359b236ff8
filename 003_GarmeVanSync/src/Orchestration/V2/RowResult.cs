/*
 * Names four results for one row, numbered from zero: applied, skipped, deferred or quarantined.
 */
namespace GarmeVan.Sync.Orchestration.V2
{
    internal enum RowResult
    {
        Applied = 0,
        Skipped = 1,
        Deferred = 2,
        Quarantined = 3,
    }
}
