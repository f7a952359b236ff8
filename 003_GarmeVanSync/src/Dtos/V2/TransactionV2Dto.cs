/*
 * V2 sync row for a customer account transaction: type, date, number, description, amount,
 * optional due date, payment method and reference, and status.
 */
using GarmeVan.Domain.Enums;

namespace GarmeVan.Sync.Dtos.V2;

public sealed class TransactionV2Dto : SyncRowV2
{
    public Guid CustomerId { get; set; }
    public TransactionType TransactionType { get; set; }
    public DateTimeOffset TransactionDate { get; set; }
    public string TransactionNumber { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateOnly? DueDate { get; set; }
    public decimal Amount { get; set; }
    public Guid? PaymentMethodId { get; set; }
    public string? ReferenceNumber { get; set; }
    public TransactionStatus Status { get; set; }
    /// <summary>
    /// Nullable, so a transaction can carry no cancellation time, no reason and no related
    /// transaction.
    /// </summary>
    public DateTimeOffset? CancelledAt { get; set; }
    public string? CancellationReason { get; set; }
    public Guid? RelatedTransactionId { get; set; }
}
