/*
 * An outbox row that has only the Guid Id from its base class.
 */
using GarmeVan.Domain.Entities.Base;

namespace GarmeVan.Domain.Entities;

public class SyncOutboxItem : BaseEntity<Guid>
{

}
