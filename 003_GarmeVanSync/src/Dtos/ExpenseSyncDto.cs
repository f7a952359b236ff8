/*
 * Sync payload for one expense record; ExpenseDate keeps a full offset timestamp, whereas
 * ExpenseV2Dto narrows it to a DateOnly.
 */
using GarmeVan.Domain.Enums;

namespace GarmeVan.Sync.Dtos;

public class ExpenseSyncDto
{
    public Guid Id { get; set; }
    public ExpenseCategory Category { get; set; }
    public decimal Amount { get; set; }
    public DateTimeOffset ExpenseDate { get; set; }
    public string? Description { get; set; }
    public Guid? PaymentMethodId { get; set; }
    public bool IsDeleted { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}
