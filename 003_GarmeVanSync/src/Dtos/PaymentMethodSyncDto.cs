/*
 * Plain sync shape of a payment method: identity, name, activity and ordering.
 */
namespace GarmeVan.Sync.Dtos;

public class PaymentMethodSyncDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }
}
