/*
 * Sync payload for an installment plan tied to a customer and a debt transaction, with total,
 * installment count, start date, interval and status.
 */
using GarmeVan.Domain.Enums;

namespace GarmeVan.Sync.Dtos;

public class InstallmentPlanSyncDto
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public Guid DebtTransactionId { get; set; }
    public decimal TotalAmount { get; set; }
    public int InstallmentCount { get; set; }
    public DateOnly StartDate { get; set; }
    /// <summary>
    /// Stays 1 when the incoming JSON omits it, unlike InstallmentPlanV2Dto, which has no
    /// initializer.
    /// </summary>
    public int IntervalMonths { get; set; } = 1;
    public InstallmentPlanStatus Status { get; set; }
    public string? Description { get; set; }
    public bool IsDeleted { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}
