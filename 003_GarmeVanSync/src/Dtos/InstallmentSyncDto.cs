/*
 * Sync payload for one installment of a plan, numbered by SequenceNo, with due date, amount, paid
 * amount, status, an optional last payment transaction id and UTC timestamps.
 */
using GarmeVan.Domain.Enums;

namespace GarmeVan.Sync.Dtos;

public class InstallmentSyncDto
{
    public Guid Id { get; set; }
    public Guid InstallmentPlanId { get; set; }
    public int SequenceNo { get; set; }
    public DateOnly DueDate { get; set; }
    public decimal Amount { get; set; }
    public decimal PaidAmount { get; set; }
    public InstallmentStatus Status { get; set; }
    public Guid? LastPaymentTransactionId { get; set; }
    public bool IsDeleted { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}
