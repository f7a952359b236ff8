/*
 * Carries one customer account transaction between the local database and the sync service as a
 * JSON-serialisable shape. The properties are plain get/set values with no logic, so whatever the
 * sender sets is sent as it stands.
 */
using System.Text.Json.Serialization;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Sync.Dtos;

/// <summary>Cari hesap hareketinin senkronizasyon aktarım nesnesi.</summary>
public class AccountTransactionSyncDto
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public TransactionType TransactionType { get; set; }
    public DateTimeOffset TransactionDate { get; set; }
    public DateOnly? DueDate { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// TransactionNumber and Description default to empty strings, so they serialise as "" rather
    /// than null when never set.
    /// </summary>
    public string TransactionNumber { get; set; } = string.Empty;
    public string? ReferenceNumber { get; set; }
    public string Description { get; set; } = string.Empty;
    public TransactionStatus Status { get; set; }
    public DateTimeOffset? CancelledAt { get; set; }
    public string? CancellationReason { get; set; }
    public Guid? RelatedTransactionId { get; set; }
    public Guid? PaymentMethodId { get; set; }
    public bool IsDeleted { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }

    // Boşsa gönderilmez.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? AppInstallationId { get; set; }
}
