/*
 * V2 sync row for an installment plan tied to a customer and a debt transaction.
 */
using GarmeVan.Domain.Enums;

namespace GarmeVan.Sync.Dtos.V2;

public sealed class InstallmentPlanV2Dto : SyncRowV2
{
    public Guid CustomerId { get; set; }
    public Guid DebtTransactionId { get; set; }
    public decimal TotalAmount { get; set; }
    public int InstallmentCount { get; set; }
    public DateOnly StartDate { get; set; }
    /// <summary>
    /// No initializer, so an omitted value reads as 0, not 1 as in InstallmentPlanSyncDto.
    /// </summary>
    public int IntervalMonths { get; set; }
    public InstallmentPlanStatus Status { get; set; }
    public string? Description { get; set; }
}
