/*
 * Flat sync shape of a customer: identity, contact fields, an optional credit limit, an opening
 * balance with its type, active and deleted flags, and offset timestamps. Only AppInstallationId
 * is left out of serialized output when null; every other property is always written.
 */
using System.Text.Json.Serialization;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Sync.Dtos;

/// <summary>Müşterinin senkronizasyon aktarım nesnesi.</summary>
public class CustomerSyncDto
{
    public Guid Id { get; set; }
    public string CustomerCode { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? SecondaryPhone { get; set; }
    public string? Address { get; set; }
    public string? Notes { get; set; }
    public decimal? CreditLimit { get; set; }
    public decimal OpeningBalance { get; set; }
    public OpeningBalanceType OpeningBalanceType { get; set; }
    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }

    // Boşsa gönderilmez.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? AppInstallationId { get; set; }
}
