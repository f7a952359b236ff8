/*
 * A business expense with category, amount, date and optional description; PaymentMethodId is a
 * bare nullable id with no navigation property here.
 */
using GarmeVan.Domain.Entities.Base;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Domain.Entities;

public class Expense : BaseEntity, IServerVersioned, ISyncTracked
{
    public long? ServerVersion { get; set; }
    public bool SyncDirty { get; set; }
    public ExpenseCategory Category { get; set; }
    public decimal Amount { get; set; }
    public DateTimeOffset ExpenseDate { get; set; }
    public string? Description { get; set; }
    public Guid? PaymentMethodId { get; set; }
}
