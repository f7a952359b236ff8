/*
 * The business's own details: name, owner, contact data, tax office and number, currency code and
 * logo path; only BusinessName and CurrencyCode are non-nullable strings.
 */
using GarmeVan.Domain.Entities.Base;

namespace GarmeVan.Domain.Entities;

public class BusinessProfile : BaseEntity
{
    public string BusinessName { get; set; } = string.Empty;
    public string? OwnerName { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? TaxOffice { get; set; }
    public string? TaxNumber { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
    public string? LogoPath { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
}
