/*
 * V2 sync row for one installment of a plan, numbered by SequenceNo, with due date, amount, paid
 * amount, status and last payment reference.
 */
using GarmeVan.Domain.Enums;

namespace GarmeVan.Sync.Dtos.V2;

public sealed class InstallmentV2Dto : SyncRowV2
{
    public Guid InstallmentPlanId { get; set; }
    public int SequenceNo { get; set; }
    public DateOnly DueDate { get; set; }
    public decimal Amount { get; set; }
    public decimal PaidAmount { get; set; }
    public InstallmentStatus Status { get; set; }
    public Guid? LastPaymentTransactionId { get; set; }
}
