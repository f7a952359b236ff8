/*
 * V2 sync row for a customer with code, name, contact fields, notes, optional credit limit, active
 * flag and an opening balance qualified by OpeningBalanceType.
 */
using GarmeVan.Domain.Enums;

namespace GarmeVan.Sync.Dtos.V2;

public sealed class CustomerV2Dto : SyncRowV2
{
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
}
