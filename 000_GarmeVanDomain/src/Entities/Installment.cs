/*
 * One due item of an installment plan, ordered by SequenceNo, holding its amount, the part paid so
 * far, its status and the id of the last payment transaction, if any.
 */
using GarmeVan.Domain.Entities.Base;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Domain.Entities;

public class Installment : BaseEntity, IServerVersioned, ISyncTracked
{
    public long? ServerVersion { get; set; }
    public bool SyncDirty { get; set; }
    public Guid InstallmentPlanId { get; set; }
    public int SequenceNo { get; set; }
    public DateOnly DueDate { get; set; }
    public decimal Amount { get; set; }
    public decimal PaidAmount { get; set; }
    public InstallmentStatus Status { get; set; }
    public Guid? LastPaymentTransactionId { get; set; }
}
