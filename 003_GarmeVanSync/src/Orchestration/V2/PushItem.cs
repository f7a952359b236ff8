namespace GarmeVan.Sync.Orchestration.V2;

/// <summary>
/// One row to push: the entity, its DTO, and the snapshot time it was taken at.
/// </summary>
internal sealed record PushItem<TEntity, TDto>(TEntity Row, TDto Dto, DateTimeOffset Snapshot);
