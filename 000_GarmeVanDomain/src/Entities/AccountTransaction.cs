/*
 * A customer's ledger entry: type, date, amount, optional due date and payment method, reference
 * number, and a status with cancellation stamps and users. Through its interfaces it also carries
 * the sync server version, the pending-push flag and the creating installation.
 */
using GarmeVan.Domain.Entities.Base;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Domain.Entities;

public class AccountTransaction : BaseEntity, IServerVersioned, ISyncTracked, IDeviceScoped
{
    public long? ServerVersion { get; set; }
    public bool SyncDirty { get; set; }
    public Guid CustomerId { get; set; }
    /// <summary>
    /// Customer is nullable while CustomerId is not, so the navigation can be unset even though the
    /// key always holds a value.
    /// </summary>
    public Customer? Customer { get; set; }
    public string TransactionNumber { get; set; } = string.Empty;
    public TransactionType TransactionType { get; set; }
    /// <summary>
    /// TransactionDate keeps a time and an offset; DueDate below is a bare calendar day with no
    /// time zone.
    /// </summary>
    public DateTimeOffset TransactionDate { get; set; }
    public DateOnly? DueDate { get; set; }
    public decimal Amount { get; set; }
    public string Description { get; set; } = string.Empty;
    public Guid? PaymentMethodId { get; set; }
    public PaymentMethod? PaymentMethod { get; set; }
    public string? ReferenceNumber { get; set; }
    public TransactionStatus Status { get; set; }
    public DateTimeOffset? CancelledAt { get; set; }
    public string? CancellationReason { get; set; }
    public Guid? CancelledByUserId { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public Guid? RelatedTransactionId { get; set; }
    public AppUser? CreatedByUser { get; set; }
    public AppUser? CancelledByUser { get; set; }
    public Guid? AppInstallationId { get; set; }
}
