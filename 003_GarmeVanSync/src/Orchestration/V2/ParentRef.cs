/*
 * Value-equal record pairing an entity name and row id with a field name.
 */
namespace GarmeVan.Sync.Orchestration.V2;

internal sealed record ParentRef(string Entity, Guid Id, string Field);
