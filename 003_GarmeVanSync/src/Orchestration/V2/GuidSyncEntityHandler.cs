/*
 * Supplies the Guid-keyed part of the handler contract. The wire id is the entity's own Id, and
 * SameRow builds an expression tree that compares Id with a constant, so a LINQ provider can
 * translate it into a query filter.
 */
using System.Linq.Expressions;
using GarmeVan.Domain.Entities.Base;
using GarmeVan.Infrastructure.Persistence;
using GarmeVan.Sync.Api.V2;
using GarmeVan.Sync.Dtos.V2;

namespace GarmeVan.Sync.Orchestration.V2;

/// <summary>
/// Guid kimlikli yerel varlık: kimlik taban sınıf çocuğu olduğundan doğrudan okunur, eşleşme aynı kimlikle kurulur.
/// </summary>
internal abstract class GuidSyncEntityHandler<TEntity, TDto> : SyncEntityHandler<TEntity, TDto>
    where TEntity : BaseEntity, IServerVersioned
    where TDto : SyncRowV2, new()
{
    public override Guid WireIdOf(TEntity entity) => entity.Id;

    public override Expression<Func<TEntity, bool>> SameRow(TEntity entity)
    {
        // Id is read into a local before the tree is built, so the predicate holds the value and
        // not the entity.
        var id = entity.Id;
        var p = Expression.Parameter(typeof(TEntity), "e");
        return Expression.Lambda<Func<TEntity, bool>>(
            Expression.Equal(Expression.Property(p, nameof(BaseEntity<Guid>.Id)), Expression.Constant(id)), p);
    }
}
