/*
 * Names three resolution choices, numbered from zero: Renumber, MergeTag and Quarantine.
 */
namespace GarmeVan.Sync.Orchestration.V2
{
    internal enum UniqueResolution
    {
        Renumber = 0,
        MergeTag = 1,
        Quarantine = 2,
    }
}
