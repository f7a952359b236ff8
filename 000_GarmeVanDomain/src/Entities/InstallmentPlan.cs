/*
 * A payment plan for a customer, tied to one debt entry by DebtTransactionId: total amount, number
 * of installments, start date, months between them, status and optional description, with the
 * installment rows in Installments.
 */
using GarmeVan.Domain.Entities.Base;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Domain.Entities;

public class InstallmentPlan : BaseEntity, IServerVersioned, ISyncTracked
{
    public long? ServerVersion { get; set; }
    public bool SyncDirty { get; set; }
    public Guid CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public Guid DebtTransactionId { get; set; }
    public decimal TotalAmount { get; set; }
    public int InstallmentCount { get; set; }
    public DateOnly StartDate { get; set; }
    public int IntervalMonths { get; set; }
    public InstallmentPlanStatus Status { get; set; }
    public string? Description { get; set; }
    public ICollection<Installment> Installments { get; set; } = new List<Installment>();
}
