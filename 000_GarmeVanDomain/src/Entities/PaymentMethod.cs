/*
 * A selectable payment method with a name, active and system flags and a sort position.
 */
using GarmeVan.Domain.Entities.Base;

namespace GarmeVan.Domain.Entities;

public class PaymentMethod : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool IsSystem { get; set; }
    public int SortOrder { get; set; }
}
